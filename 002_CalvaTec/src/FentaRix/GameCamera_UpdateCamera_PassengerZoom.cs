/*
 * Harmony patch on GameCamera.UpdateCamera. When the balance setting is on and the local player is
 * a passenger on a ship, it raises the camera's max distance to the boat limit for that one call
 * and restores it afterwards. LastLimit exposes the applied limit, or -1 when none applied.
 */
using HarmonyLib;
using UnityEngine;

namespace FentaRix
{
    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    internal static class GameCamera_UpdateCamera_PassengerZoom
    {
        internal static float LastLimit = -1f;
        private static bool s_set;
        private static float s_saved;

        /// <summary>
        /// Priority.Last makes this prefix run after other prefixes on the same method.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(GameCamera __instance)
        {
            s_set = false;
            LastLimit = -1f;
            try
            {
                if (__instance == null || !PrireTo.Balance.Current.ShipPassengerZoom) return;
                if (ShipLoad_HelmHud.PassengerShip(Player.m_localPlayer) == null) return;

                // Saved so the finalizer can restore it; a Harmony finalizer runs even if
                // UpdateCamera throws.
                s_saved = __instance.m_maxDistance;
                __instance.m_maxDistance = __instance.m_maxDistanceBoat;
                LastLimit = __instance.m_maxDistanceBoat;
                s_set = true;
            }
            catch (System.Exception ex) { PrireTo.Quiet.Once("ShipLoad: GameCamera_UpdateCamera_PassengerZoom.Prefix", ex); }
        }

        private static void Finalizer(GameCamera __instance)
        {
            // This restores only when this frame's prefix actually changed the distance.
            if (!s_set) return;
            s_set = false;
            if (__instance != null) __instance.m_maxDistance = s_saved;
        }
    }
}
