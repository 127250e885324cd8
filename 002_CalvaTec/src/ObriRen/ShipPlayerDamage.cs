using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObriRen
{
    /// <summary>
    /// [ships] player_damage = false: a hit on a SHIP piece whose attacker is a player, or a tame
    /// creature, does nothing. Other creatures and world hits still damage ships. Default on (vanilla).
    /// </summary>
    internal static class ShipPlayerDamage
    {
        internal static int Blocked;
        private static bool s_logged;

        internal static bool Allowed
        {
            get
            {
                if (TestAllow >= 0) return TestAllow == 1;
                // With no balance loaded, damage stays allowed as in vanilla.
                return PrireTo.Balance.Current == null || PrireTo.Balance.Current.ShipPlayerDamage;
            }
        }

        private static readonly int PlayerHash = StringExtensionMethods.GetStableHashCode("Player");

        // ship-membership cache per piece instance:
        private static readonly Dictionary<int, bool> s_onShip = new Dictionary<int, bool>();
        internal static Ship ShipOf(WearNTear w)
        {
            if (w == null) return null;
            int id = w.GetInstanceID();
            bool known;
            // Only a negative result short-cuts. A known ship piece still looks its Ship up, since
            // the reference is not stored.
            if (s_onShip.TryGetValue(id, out known) && !known) return null;
            var s = w.GetComponent<Ship>();
            // Ship pieces can sit below the Ship object, so parents are searched too.
            if (s == null) s = w.GetComponentInParent<Ship>();
            // The whole cache is dropped past 20000 entries to bound its size.
            if (s_onShip.Count > 20000) s_onShip.Clear();
            s_onShip[id] = s != null;
            return s;
        }

        /// <summary>the attacker is a player or a tame creature; who = a short log label</summary>
        internal static bool FromPlayer(HitData hit, out string who)
        {
            who = null;
            if (hit == null) return false;
            var c = hit.GetAttacker();
            if (c != null)
            {
                if (c.IsPlayer()) { who = "player " + c.GetHoverName(); return true; }
                if (c.IsTamed()) { who = "tame " + Utils.GetPrefabName(c.gameObject); return true; }
                return false;
            }
            // attacker not loaded near this client: look at its ZDO instead
            if (hit.m_attacker.IsNone() || ZDOMan.instance == null) return false;
            var z = ZDOMan.instance.GetZDO(hit.m_attacker);
            if (z == null) return false;
            // The ZDO's prefab hash is compared with the stable hash of "Player".
            if (z.GetPrefab() == PlayerHash) { who = "player (not loaded here)"; return true; }
            if (z.GetBool(ZDOVars.s_tamed, false)) { who = "tame (not loaded here)"; return true; }
            return false;
        }

        /// <summary>int override for tests: -1 real balance, else force</summary>
        internal static int TestAllow = -1;

        internal static bool Allow(WearNTear w, HitData hit)
        {
            if (Allowed) return true;
            if (ShipOf(w) == null) return true; // not a ship piece
            string who;
            if (!FromPlayer(hit, out who)) return true; // other creatures and world hits still damage ships
            // Blocked counts every stopped hit; only the first is logged.
            Blocked++;
            if (!s_logged)
            {
                s_logged = true;
                CalvaTec.QualityOfLifePlugin.Log.LogInfo(
                    "Ship friendly fire: a hit on " + Utils.GetPrefabName(w.gameObject) + " from " + who
                    + " did nothing ([ships] player_damage = false; logged once).");
            }
            return false;
        }
    }

    /// <summary>
    /// The gate for ship damage: a prefix on WearNTear.RPC_Damage(long sender, HitData hit). Prepare
    /// skips the patch if the method is not found.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
    internal static class WearNTear_RPC_Damage_ShipFF
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(WearNTear), "RPC_Damage",
                       new[] { typeof(long), typeof(HitData) }) != null;
        }

        /// <summary>
        /// Runs first so later prefixes never see a blocked hit.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(WearNTear __instance, HitData hit)
        {
            // Returning false skips vanilla RPC_Damage, so the hit has no effect.
            try { return ShipPlayerDamage.Allow(__instance, hit); }
            catch (Exception ex)
            {
                PrireTo.Quiet.Once("Ship friendly fire: RPC_Damage", ex);
                // On any error the hit goes through to vanilla damage.
                return true;
            }
        }
    }
}
