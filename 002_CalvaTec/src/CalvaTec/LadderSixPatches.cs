/*
 * Harmony hooks for the six-metre wood ladder handled by LadderSix. Registration runs once
 * ZNetScene has woken, and LadderSix.Again reruns after ObjectDB.Awake, ObjectDB.CopyOtherDB and
 * the local player's spawn, each call going through PrireTo.SafetyNet.Run with the same id string.
 * Two Ladder prefixes change only ladders that LadderSix.Ours accepts: near the top, use calls
 * LadderSix.ClimbDown and the hover text offers climbing down. Everywhere else the game's own
 * methods run.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    internal static class ZNetScene_Awake_LadderSix
    {
        /// <summary>
        /// HarmonyAfter and HarmonyBefore order this postfix by Harmony id: it runs after the first
        /// two listed ids and before the last one.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("balrond.astafaraios.BalrondFurnitureReborn", "zalnenex.architecture")]
        [HarmonyBefore("zalnenex.piecebalance")]
        private static void Postfix(ZNetScene __instance)
        {
            var scene = __instance;
            try
            {
                // A failure that escapes SafetyNet.Run is logged as a warning instead of being
                // thrown into ZNetScene.Awake.
                PrireTo.SafetyNet.Run("zalnenex.architecture", null, () => LadderSix.Register(scene));
            }
            catch (Exception e)
            {
                QualityOfLifePlugin.Log.LogWarning("Wood Ladder 6m could not be registered: " + e);
            }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    internal static class ObjectDB_Awake_LadderSix
    {
        [HarmonyAfter("balrond.astafaraios.BalrondFurnitureReborn", "zalnenex.architecture")]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            try
            {
                PrireTo.SafetyNet.Run("zalnenex.architecture", null, () => LadderSix.Again());
            }
            catch (Exception e)
            {
                PrireTo.Quiet.Once("LadderSix: ObjectDB.Awake", e);
            }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    internal static class ObjectDB_CopyOtherDB_LadderSix
    {
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("balrond.astafaraios.BalrondFurnitureReborn", "zalnenex.architecture")]
        private static void Postfix()
        {
            try
            {
                PrireTo.SafetyNet.Run("zalnenex.architecture", null, () => LadderSix.Again());
            }
            catch (Exception e)
            {
                PrireTo.Quiet.Once("LadderSix: ObjectDB.CopyOtherDB", e);
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    internal static class Player_OnSpawned_LadderSix
    {
        [HarmonyAfter("zalnenex.architecture")]
        private static void Postfix(Player __instance)
        {
            // Only the local player's spawn triggers a rerun.
            if (__instance != Player.m_localPlayer) return;
            try
            {
                PrireTo.SafetyNet.Run("zalnenex.architecture", null, () => LadderSix.Again());
            }
            catch (Exception e)
            {
                PrireTo.Quiet.Once("LadderSix: Player.OnSpawned", e);
            }
        }
    }

    /// <summary>Near the top of our ladder, use climbs down instead of up.</summary>
    [HarmonyPatch(typeof(Ladder), nameof(Ladder.Interact))]
    internal static class Ladder_Interact_LadderSix
    {
        private static bool Prefix(Ladder __instance, Humanoid __0, bool __1, ref bool __result)
        {
            try
            {
                // The game's Interact runs unchanged when __1 is true or the ladder is not ours.
                if (__1 || !LadderSix.Ours(__instance)) return true;
                var player = __0 as Player;
                // Only a Player near the top is redirected; other humanoids, and players lower
                // down, climb as usual.
                if (player == null || !LadderSix.NearTop(__instance, player)) return true;
                LadderSix.ClimbDown(player, __instance);
                // Returning false skips the game's Interact, and the caller gets false as the
                // result.
                __result = false;
                return false;
            }
            catch (Exception e)
            {
                PrireTo.Quiet.Once("LadderSix: Ladder.Interact", e);
                // On error the game's Interact still runs, so the ladder keeps working.
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(Ladder), nameof(Ladder.GetHoverText))]
    internal static class Ladder_GetHoverText_LadderSix
    {
        private static bool Prefix(Ladder __instance, ref string __result)
        {
            try
            {
                if (!LadderSix.Ours(__instance) || Localization.instance == null
                    || !LadderSix.NearTop(__instance, Player.m_localPlayer))
                    return true;
                // The whole string, the ladder's name and the $KEY_Use token included, goes
                // through Localize in one call.
                __result = Localization.instance.Localize(__instance.m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] Climb down");
                return false;
            }
            catch (Exception e)
            {
                PrireTo.Quiet.Once("LadderSix: Ladder.GetHoverText", e);
                return true;
            }
        }
    }
}
