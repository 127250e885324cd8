/*
 * Harmony patch on PieceTable.UpdateAvailable that acts only when PbApi reports installed. For the
 * table named _PlanHammerPieceTable, PlanBuildMirror works before and after the update; for the
 * hammer table, PlanBuildCosts reasserts pieces first. The prefix's result reaches the postfix
 * through __state, and exceptions are logged once and swallowed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EvbeZa
{
    [HarmonyPatch(typeof(PieceTable), nameof(PieceTable.UpdateAvailable))]
    internal static class PieceTable_UpdateAvailable_PlanBuildMirror
    {
        /// <summary>
        /// If the method can't be resolved, Prepare returns false and Harmony skips the whole
        /// class.
        /// </summary>
        private static bool Prepare()
        {
            // Harmless when Planbuild 3.3.8 is absent.
            return AccessTools.Method(typeof(PieceTable), nameof(PieceTable.UpdateAvailable)) != null;
        }

        private static void Prefix(PieceTable __instance, HashSet<string> knownRecipies, Player player, bool noPlacementCost, out HashSet<Piece> __state)
        {
            // Assigned first so the out parameter is set on every exit path, including early
            // returns and the catch block; null makes Postfix do nothing.
            __state = null;
            try
            {
                if (__instance == null || !PbApi.Installed) return;
                if (__instance.name == "_PlanHammerPieceTable")
                    __state = PlanBuildMirror.Before(__instance, knownRecipies, player, noPlacementCost);
                else if (__instance == PbApi.HammerTable())
                    PlanBuildCosts.ReassertPieces();
            }
            catch (Exception ex) { PrireTo.Quiet.Once("PlanBuild 3.3.8: plan hammer menu (prefix)", ex); __state = null; }
        }

        // Lower priority = later; run after Jötunn's UpdateAvailable postfix.
        [HarmonyAfter("com.jotunn.jotunn")]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(PieceTable __instance, HashSet<Piece> __state, List<List<Piece>> ___m_availablePiecesByCategory)
        {
            if (__state == null) return;
            // Harmony injects the table's private m_availablePiecesByCategory field through the
            // triple-underscore parameter name.
            try { PlanBuildMirror.After(__instance, __state, ___m_availablePiecesByCategory); }
            catch (Exception ex) { PrireTo.Quiet.Once("PlanBuild 3.3.8: plan hammer menu (postfix)", ex); }
        }
    }
}
