/*
 * Hooks four game lifecycle points with Harmony postfixes so fence size registration runs once the
 * scene exists, then again after the object database is built or copied and when the local player
 * spawns. Each call goes through PrireTo.SafetyNet.Run under the same id, and exceptions are
 * caught so they never escape into the patched game method.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_FenceSizes
    {
        /// <summary>
        /// Priority.Last and the HarmonyAfter list put this postfix behind the listed patchers'
        /// postfixes, while HarmonyBefore keeps it ahead of the piece balance one.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("balrond.astafaraios.BalrondConstructions", "zalnenex.architecture")]
        [HarmonyBefore("zalnenex.piecebalance")]
        private static void Postfix(ZNetScene __instance)
        {
            System.Action od = null;
            {
                // The lambda captures this local, which holds the scene instance passed to
                // Register.
                var scene = __instance;
                try { PrireTo.SafetyNet.Run("zalnenex.architecture", null, od ?? (od = () => { FenceSizes.Register(scene); })); }
                catch (Exception ex) { QualityOfLifePlugin.Log.LogWarning("Fence sizes could not be registered: " + ex); }
            }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_FenceSizes
    {
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("balrond.astafaraios.BalrondConstructions", "zalnenex.architecture")]
        private static void Postfix()
            { try { PrireTo.SafetyNet.Run("zalnenex.architecture", null, () => { FenceSizes.Again(); }); }
              catch (Exception ex) { PrireTo.Quiet.Once("FenceSizes: ObjectDB.Awake", ex); } }
    }

    /// <summary>
    /// Repeats the Awake re-run after a database copy, reporting failures under a separate key.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDB_CopyOtherDB_FenceSizes
    {
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("balrond.astafaraios.BalrondConstructions", "zalnenex.architecture")]
        private static void Postfix()
            { try { PrireTo.SafetyNet.Run("zalnenex.architecture", null, () => { FenceSizes.Again(); }); }
              catch (Exception ex) { PrireTo.Quiet.Once("FenceSizes: CopyOtherDB", ex); } }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_FenceSizes
    {
        [HarmonyAfter("zalnenex.architecture")]
        private static void Postfix(Player __instance)
        {
            // Spawns of other players return early, so only the local player's spawn triggers the
            // re-run.
            if (__instance != Player.m_localPlayer) return;
            System.Action of = null;
            try { PrireTo.SafetyNet.Run("zalnenex.architecture", null, of ?? (of = () => { FenceSizes.Again(); })); }
            catch (Exception ex) { PrireTo.Quiet.Once("FenceSizes: OnSpawned", ex); }
        }
    }
}
