/*
 * Registers longhouse building pieces once the network scene wakes, and syncs the hammer after the
 * object database wakes and again when the local player spawns. Registration runs through
 * SafetyNet.Run and logs a warning on failure, while sync errors go to Quiet.Once.
 */
using System;
using PrireTo;
using CalvaTec;
using HarmonyLib;
using UnityEngine;

namespace BralaRen
{
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_LonghousePieces
    {
        /// <summary>
        /// Orders this postfix after the "zalnenex.architecture" patch and before the
        /// "zalnenex.piecebalance" patch on the same method.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        [HarmonyAfter("zalnenex.architecture")]
        [HarmonyBefore("zalnenex.piecebalance")]
        private static void Postfix(ZNetScene __instance)
        {
            ZNetScene scene = __instance;
            try
            {
                // Any exception escaping SafetyNet.Run is caught below, so ZNetScene.Awake's
                // remaining postfixes still run.
                SafetyNet.Run("zalnenex.architecture", null,
                    () => LonghousePieces.Register(scene));
            }
            catch (Exception ex)
            {
                QualityOfLifePlugin.Log.LogWarning("Longhouse pieces could not be registered: " + ex);
            }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_LonghousePieces
    {
        /// <summary>
        /// Priority.Last places this postfix after higher-priority postfixes on ObjectDB.Awake.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            try { LonghousePieces.SyncHammer(); }
            catch (Exception ex) { Quiet.Once("LonghousePieces: ObjectDB.Awake", ex); }
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_LonghousePieces
    {
        private static void Postfix(Player __instance)
        {
            // Spawns of remote players return here without syncing.
            if (__instance != Player.m_localPlayer) return;
            try { LonghousePieces.SyncHammer(); }
            catch (Exception ex) { Quiet.Once("LonghousePieces: Player.OnSpawned", ex); }
        }
    }
}
