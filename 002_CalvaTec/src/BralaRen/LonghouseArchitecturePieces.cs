/*
 * Registers longhouse building pieces once the scene's prefab registry wakes, then syncs the
 * hammer after the item database wakes and again when the local player spawns, so either order of
 * those two events ends synced. Each hook catches its own exceptions, so a failure stays out of
 * the game's Awake and spawn code.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace BralaRen
{
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_LonghousePieces
    {
        /// <summary>
        /// Runs after zalnenex.architecture's patches and before zalnenex.piecebalance's; 600 also
        /// puts it ahead of default-priority postfixes.
        /// </summary>
        [HarmonyPriority(600)]
        [HarmonyAfter("zalnenex.architecture")]
        [HarmonyBefore("zalnenex.piecebalance")]
        private static void Postfix(ZNetScene __instance)
        {
            // Register runs inside SafetyNet under the architecture id; anything escaping that is
            // logged as a warning with the full exception.
            try { PrireTo.SafetyNet.Run("zalnenex.architecture", (ObjectDB)null, () => LonghousePieces.Register(__instance)); }
            catch (Exception e) { CalvaTec.QualityOfLifePlugin.Log.LogWarning("Longhouse pieces could not be registered: " + e); }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_LonghousePieces
    {
        /// <summary>
        /// Runs after other ObjectDB.Awake postfixes.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            try { LonghousePieces.SyncHammer(); }
            catch (Exception e) { PrireTo.Quiet.Once("LonghousePieces: ObjectDB.Awake", e); }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    internal static class Player_OnSpawned_LonghousePieces
    {
        private static void Postfix(Player __instance)
        {
            // Spawns of other players are ignored.
            if (__instance != Player.m_localPlayer) return;
            try { LonghousePieces.SyncHammer(); }
            catch (Exception e) { PrireTo.Quiet.Once("LonghousePieces: Player.OnSpawned", e); }
        }
    }
}
