/*
 * When the local player enters place mode with the piece table named "_PlanHammerPieceTable", a
 * Harmony prefix asks PlanBuildMirror to rescan if entries are missing. Other players and tables
 * are ignored, and errors are logged once without interrupting the mode switch.
 */
using System;
using PrireTo;
using HarmonyLib;
using UnityEngine;

namespace EvbeZa
{
    // 3.3.8 - Switching the local player into the planner's piece table rescans the plan palette.

    [HarmonyPatch(typeof(Player), "SetPlaceMode")]
    internal static class Player_SetPlaceMode_PlanBuildRescan
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(Player), "SetPlaceMode") != null;
        }

        private static void Prefix(Player __instance, PieceTable buildPieces)
        {
            try
            {
                if (__instance != Player.m_localPlayer || buildPieces == null
                    || buildPieces.name != "_PlanHammerPieceTable")
                {
                    return;
                }

                PlanBuildMirror.RescanIfMissing();
            }
            catch (Exception error)
            {
                Quiet.Once("PlanBuild 3.3.8: plan rescan", error);
            }
        }
    }
}
