/*
 * Hooks scene creation, both object-database setup paths and the local player's spawn to register
 * and then reapply fence sizes. ZNetScene.Awake calls FenceSizes.Register with the scene, and the
 * later hooks call FenceSizes.Again with no arguments. Each call goes through
 * PrireTo.SafetyNet.Run with the "zalnenex.architecture" id and a null ObjectDB. Any exception
 * that escapes is caught, so a failure is reported without breaking the patched game method.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace CalvaTec
{
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_FenceSizes
    {
        /// <summary>
        /// Runs late, after postfixes from the two named Harmony ids and ahead of
        /// zalnenex.piecebalance. Changing these attributes changes which pieces exist when
        /// registration runs.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("balrond.astafaraios.BalrondConstructions", "zalnenex.architecture")]
        [HarmonyBefore("zalnenex.piecebalance")]
        private static void Postfix(ZNetScene __instance)
        {
            // The delegate handed to Run captures this scene and passes it to FenceSizes.Register.
            var scene = __instance;
            try
            {
                PrireTo.SafetyNet.Run("zalnenex.architecture",(ObjectDB)null,delegate { FenceSizes.Register(scene); });
            }
            catch (System.Exception e)
            {
                // Here a failure is logged as a warning with the full exception. The other hooks
                // report through PrireTo.Quiet.Once under their own labels instead.
                QualityOfLifePlugin.Log.LogWarning("Fence sizes could not be registered: " + e);
            }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_FenceSizes
    {
        /// <summary>
        /// This hook uses the same late ordering as the scene hook but has no HarmonyBefore
        /// constraint.
        /// </summary>
        [HarmonyAfter("balrond.astafaraios.BalrondConstructions", "zalnenex.architecture")]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            try
            {
                PrireTo.SafetyNet.Run("zalnenex.architecture",(ObjectDB)null,delegate { FenceSizes.Again(); });
            }
            catch (System.Exception e)
            {
                PrireTo.Quiet.Once("FenceSizes: ObjectDB.Awake", e);
            }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDB_CopyOtherDB_FenceSizes
    {
        [HarmonyAfter("balrond.astafaraios.BalrondConstructions", "zalnenex.architecture")]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            try
            {
                PrireTo.SafetyNet.Run("zalnenex.architecture",(ObjectDB)null,delegate { FenceSizes.Again(); });
            }
            catch (System.Exception e)
            {
                PrireTo.Quiet.Once("FenceSizes: CopyOtherDB", e);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_FenceSizes
    {
        [HarmonyAfter("zalnenex.architecture")]
        private static void Postfix(Player __instance)
        {
            // Other players' spawns return early, so only the local player's spawn triggers a
            // reapply.
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            try
            {
                PrireTo.SafetyNet.Run("zalnenex.architecture",(ObjectDB)null,delegate { FenceSizes.Again(); });
            }
            catch (System.Exception e)
            {
                PrireTo.Quiet.Once("FenceSizes: OnSpawned", e);
            }
        }
    }
}
