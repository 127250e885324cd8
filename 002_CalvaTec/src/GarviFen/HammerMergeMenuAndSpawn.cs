/*
 * Two Harmony patches feed game events into HammerMerge: Reassert runs before a piece table
 * refreshes its available pieces, and Apply runs after the local player spawns. Exceptions are
 * caught and passed to PrireTo.Quiet.Once rather than escaping into the game's method.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace GarviFen
{
    [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
    internal static class PieceTable_UpdateAvailable_HammerMerge
    {
        /// <summary>
        /// When the target method isn't found, Prepare returns false and Harmony skips this patch
        /// instead of failing.
        /// </summary>
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(PieceTable), "UpdateAvailable") != null;
        }

        /// <summary>
        /// These attributes order this prefix ahead of other prefixes, including Jotunn's.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        [HarmonyBefore("com.jotunn.jotunn")]
        private static void Prefix(PieceTable __instance)
        {
            try { HammerMerge.Reassert(__instance); }
            catch (Exception e) { PrireTo.Quiet.Once("HammerMerge 3.3.9: hammer menu", e); }
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_HammerMerge
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(Player), "OnSpawned") != null;
        }

        private static void Postfix(Player __instance)
        {
            try
            {
                // OnSpawned runs for every Player instance, so only the local player triggers
                // Apply.
                if (__instance == Player.m_localPlayer)
                {
                    HammerMerge.Apply("Player.OnSpawned");
                }
            }
            catch (Exception e) { PrireTo.Quiet.Once("HammerMerge 3.3.9: Player.OnSpawned", e); }
        }
    }
}
