/*
 * Adds a Harmony postfix to ZNetScene.Awake that registers the arch pieces against the newly
 * awakened scene, and turns any failure into a logged warning.
 */
using System;
using BepInEx.Configuration;
using PrireTo;
using CalvaTec;
using HarmonyLib;
using UnityEngine;

namespace VelreVan
{
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    static class ZNetScene_Awake_ArchPieces
    {
        /// <summary>
        /// Runs after "zalnenex.architecture" and before "zalnenex.piecebalance" patches; priority
        /// 600 beats Harmony's default 400.
        /// </summary>
        [HarmonyPriority(600),
         HarmonyAfter("zalnenex.architecture"),
         HarmonyBefore("zalnenex.piecebalance")]
        static void Postfix(ZNetScene __instance)
        {
            try
            {
                // The lambda captures the patched scene instance so that registration runs against
                // that scene.
                PrireTo.SafetyNet.Run("zalnenex.architecture", null, () => ArchPieces.Register(__instance));
            }
            catch (Exception e)
            {
                // Exceptions are logged rather than rethrown, so a registration failure does not
                // abort the rest of Awake.
                QualityOfLifePlugin.Log.LogWarning("Arch pieces could not be registered: " + e);
            }
        }
    }
}
