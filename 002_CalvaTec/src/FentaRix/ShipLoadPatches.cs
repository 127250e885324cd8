using System;
using BepInEx.Configuration;
using PrireTo;
using HarmonyLib;
using UnityEngine;

namespace FentaRix
{
    // The ship through its physics step: its balance numbers set from the load on it just
    // before, and put back just after, so nothing else sees them changed.
    [HarmonyPatch(typeof(Ship), "CustomFixedUpdate", new Type[] { typeof(float) })]
    internal static class ShipLoad_Physics
    {
        [HarmonyPrefix, HarmonyPriority(900)]
        private static void Prefix(Ship __instance, ref ShipLoadCore.Saved __state)
        {
            // The state is cleared first so the finalizer sees Applied false when Apply never ran
            // or threw.
            __state = default(ShipLoadCore.Saved);
            // Carry is published here because this runs every physics step while a ship is alive.
            try { ShipLoadCore.PublishCarry(__instance); ShipLoadCore.Apply(__instance, ref __state); }
            catch (Exception e) { Quiet.Once("ShipLoad: ShipLoad_Physics.Prefix", e); }
        }

        // A finalizer runs even when the step or another patch throws, so the changed values are
        // always put back; priority 0 makes it run after the other finalizers.
        [HarmonyPriority(0), HarmonyFinalizer]
        private static Exception Finalizer(Ship __instance, ref ShipLoadCore.Saved __state, Exception __exception)
        {
            ShipLoadCore.Restore(__instance, ref __state);
            // The exception is handed back unchanged, so this patch never swallows it.
            return __exception;
        }
    }

    // Damage to the ship itself: more load, more damage. Applied only by the ship's owner.
    [HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
    internal static class ShipLoad_Damage
    {
        private static void Prefix(WearNTear __instance, ref float damage)
        {
            try
            {
                // Zero or negative damage, such as a repair, is left as it is.
                if (damage <= 0f) return;
                Ship ship = __instance.GetComponent<Ship>();
                if (ship == null || !ship.IsOwner()) return;
                ShipLoadCore.State st = ShipLoadCore.Evaluate(ship);
                // Only overloaded-past-normal ships change damage; below the normal load the
                // multiplier would be 1 anyway.
                if (st == null || st.Strain <= 0f) return;
                damage *= ShipLoadCore.DamageMultiplier(st, ShipLoadCore.GetCfg());
            }
            catch (Exception e) { Quiet.Once("ShipLoad: ShipLoad_Damage.Prefix", e); }
        }
    }

    // Tells the local player, once a second at most, when the ship they stand on becomes
    // overloaded.
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class ShipLoad_OverloadNotice
    {
        private static float s_next;
        private static Ship s_ship; private static bool s_over;
        // ships_look_only players get no overload notice.
        internal static bool Suppressed { get { return ObriRen.ShipsLookOnly.HideLoadHud; } }
        private static void Postfix(Player __instance)
        {
            // The throttle is checked before the try, so a throw still waits a second before the
            // next try.
            if (__instance != Player.m_localPlayer || Time.time < s_next) return;
            s_next = Time.time + 1f;
            try
            {
                if (Suppressed) return;
                Ship ship = __instance.GetStandingOnShip();
                if (ship == null) { s_ship = null; s_over = false; return; }
                ShipLoadCore.State st = ShipLoadCore.Evaluate(ship);
                bool over = st != null && st.Strain > 1f;
                // Boarding a ship that is already overloaded gives no message; only a change from
                // under to over does.
                if (ship != s_ship) { s_ship = ship; s_over = over; return; }
                if (over && !s_over) __instance.Message(MessageHud.MessageType.TopLeft, "The ship is overloaded");
                s_over = over;
            }
            catch (Exception e) { Quiet.Once("ShipLoad: ShipLoad_OverloadNotice.Postfix", e); }
        }
    }
}
