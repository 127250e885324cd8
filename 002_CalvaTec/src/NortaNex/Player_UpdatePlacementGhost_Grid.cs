using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace NortaNex
{
    // --- Smart rotation + grid-centred placement ghost -------------------------------------------

    [HarmonyPriority(HarmonyLib.Priority.Last)]
    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
    internal static class Player_UpdatePlacementGhost_Grid
    {
        // Set true while our snap is active and the placement system is in its snap path.
        internal static bool Applicable;

        // Ghost-instance tracking: forget the last offset whenever the preview changes instance.
        private static GameObject s_lastGhost;

        // Rotation-step tracking.
        private static int  s_lastRot;
        /// <summary>
        /// False until a snapped rotation has been written, so the first applicable frame re-snaps
        /// instead of treating the stock value as a step.
        /// </summary>
        private static bool s_rotValid;

        // Cached reflection for Player.FindClosestSnapPoints.
        private static System.Reflection.MethodInfo   s_findSnap;
        /// <summary>
        /// Reused argument array for the reflected call; slots 0, 2 and 3 are cleared after each
        /// call so the ghost transform and out values are not held between frames.
        /// </summary>
        private static object[]                       s_snapArgs;
        private static readonly List<Piece>           s_tmpPieces = new List<Piece>();

        private static void Prefix(Player __instance,
                                   GameObject ___m_placementGhost,
                                   PieceTable ___m_buildPieces,
                                   ref int ___m_placeRotation,
                                   float ___m_placeRotationDegrees)
        {
            // Cleared before the ray test runs so a shift flag from an earlier frame can never
            // move this frame's ghost.
            Player_PieceRayTest_Grid.DidShift = false;
            Applicable = GridState.Enabled && Applies(__instance, ___m_buildPieces);
            if (!Applicable) { s_rotValid = false; return; }

            // New ghost instance (selection changed or the old one was dropped): forget
            // the last offset so its first frame can't bridge across from the previous piece.
            if (___m_placementGhost != s_lastGhost)
            {
                s_lastGhost = ___m_placementGhost;
                Player_PieceRayTest_Grid.HaveOffset = false;
            }

            // With rotation snapping off, the tracking is dropped so turning it back on re-snaps
            // once instead of stepping from a stale value.
            if (!GridState.SnapRotation.Value) { s_rotValid = false; return; }

            // Snap each single rotate step to the 90-degree grid.
            int step = Mathf.Max(1, Mathf.RoundToInt(90f / Mathf.Max(1f, ___m_placeRotationDegrees)));
            int cur  = ___m_placeRotation;

            // Only a change of exactly one notch counts as a single rotate step; larger jumps fall
            // through to the re-snap below.
            if (s_rotValid && cur != s_lastRot && (cur - s_lastRot == 1 || cur - s_lastRot == -1))
            {
                // A step in either direction: advance one whole grid cell from the snapped state.
                cur = s_lastRot + (cur > s_lastRot ? step : -step);
            }
            else if (!s_rotValid || cur != s_lastRot)
            {
                // Rotation changed some other way: re-snap to the nearest grid cell once.
                cur = Mathf.RoundToInt((float)cur / step) * step;
            }

            // Written back through the ref field so the stock placement code uses the snapped
            // rotation this frame.
            ___m_placeRotation = cur;
            s_lastRot  = cur;
            s_rotValid = true;
        }

        private static void Postfix(Player __instance, GameObject ___m_placementGhost)
        {
            if (!Applicable || !GridState.SnapPlacement.Value || !Player_PieceRayTest_Grid.DidShift)
                return;
            // Consumed here so a shift is acted on at most once.
            Player_PieceRayTest_Grid.DidShift = false;

            GameObject ghost = ___m_placementGhost;
            if (ghost == null || !ghost.activeInHierarchy) return;

            // A snap point found in the same frame wins - never bypass precision snapping.
            if (SnappedToPiece(__instance, ghost)) return;

            Vector3 pos = ghost.transform.position;

            // Record this frame's cursor->ghost offset before we replace the XZ; offsets of 4 m
            // or more are not stored.
            Vector2 off = new Vector2(pos.x - Player_PieceRayTest_Grid.RayXZ.x,
                                      pos.z - Player_PieceRayTest_Grid.RayXZ.y);
            // The offset is taken before the XZ is replaced, so it reflects stock placement;
            // offsets of 4 m or more are left out of LastOffset.
            if (off.magnitude < 4f)
            {
                Player_PieceRayTest_Grid.LastOffset = off;
                Player_PieceRayTest_Grid.HaveOffset = true;
            }

            Vector2 delta = Player_PieceRayTest_Grid.TargetXZ - new Vector2(pos.x, pos.z);
            float mag = delta.magnitude;
            // Only move when a useful adjustment (0.02 .. 0.3 m); Y untouched, so slope validity
            // keeps the bottom-centre height. Zero delta = no move triggered.
            if (mag > 0.02f && mag < 0.3f)
                ghost.transform.position = new Vector3(Player_PieceRayTest_Grid.TargetXZ.x, pos.y, Player_PieceRayTest_Grid.TargetXZ.y);
        }

        // ---------------------------------------------------------------------------------------

        // Plants always apply; otherwise any build selection except from a hoe or cultivator,
        // and never terrain pieces. Any error enables nothing, so a game update can only cost
        // the feature, never the pieces the player picked.
        private static bool Applies(Player player, PieceTable table)
        {
            try
            {
                ItemDrop.ItemData leftItem = null;
                // The first equipped Tool in inventory order is taken as the held build tool.
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                {
                    if (item != null && item.m_equipped && item.m_shared != null &&
                        item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool)
                    {
                        leftItem = item;
                        break;
                    }
                }

                GameObject selected = table != null ? table.GetSelectedPrefab() : null;
                // Plants apply even while a hoe or cultivator is held, because this check comes
                // before the tool check; a plant that also carries a TerrainOp goes on to the
                // later checks.
                if (selected != null && selected.GetComponent<Plant>() != null && selected.GetComponent<TerrainOp>() == null)
                    return true;

                // Hoes and cultivators leave stock placement alone.
                if (leftItem != null && leftItem.m_shared != null)
                {
                    string toolName = leftItem.m_shared.m_name;
                    // Checked by both the localisation token and the drop prefab name, so either
                    // one matching is enough.
                    if (toolName == "$item_hoe" || toolName == "$item_cultivator")
                        return false;
                    if (leftItem.m_dropPrefab != null)
                    {
                        string prefabName = leftItem.m_dropPrefab.name;
                        if (prefabName == "Hoe" || prefabName == "Cultivator")
                            return false;
                    }
                }

                // TerrainOp and TerrainModifier pieces keep terrain placement.
                GameObject piece = table != null ? table.GetSelectedPrefab() : null;
                if (piece != null && (piece.GetComponent<TerrainOp>() != null || piece.GetComponent<TerrainModifier>() != null))
                    return false;

                return true;
            }
            catch (System.Exception ex)
            {
                PrireTo.Quiet.Once("GridTool: Player_UpdatePlacementGhost_Grid.Applies", ex);
                return false;
            }
        }

        // If any snap point sits within 0.5 m of the ghost, defer to the stock snap.
        private static bool SnappedToPiece(Player player, GameObject ghost)
        {
            try
            {
                // Gamepad in non-classic mode reads the player's alternative-placement state;
                // otherwise the AltPlace buttons are read, with the joystick one ignored while
                // JoyRotate is held.
                bool alt = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive()
                    ? player.AlternativePlacementActive
                    : ZInput.GetButton("AltPlace") || (ZInput.GetButton("JoyAltPlace") && !ZInput.GetButton("JoyRotate"));
                if (alt) return false;             // alt-placement skips snap points: always grid-centre

                if (s_findSnap == null)
                    s_findSnap = AccessTools.Method(typeof(Player), "FindClosestSnapPoints");
                // Returning true makes the caller leave the ghost where stock placement put it.
                if (s_findSnap == null) return true; // signature changed: be conservative

                if (s_snapArgs == null)
                {
                    s_snapArgs = new object[5];
                    // Search radius in metres; set once, since it never changes between calls.
                    s_snapArgs[1] = 0.5f;
                }
                s_snapArgs[0] = ghost.transform;
                s_snapArgs[2] = null; // out ZNetView
                s_snapArgs[3] = null; // out Transform
                s_snapArgs[4] = s_tmpPieces; // out list
                // Argument order is transform, radius, then the three out values; a change to the
                // reflected signature throws here and the catch below reports a hit.
                bool hit = (bool)s_findSnap.Invoke(player, s_snapArgs);
                s_snapArgs[0] = null; s_snapArgs[2] = null; s_snapArgs[3] = null;
                return hit;
            }
            catch (System.Exception ex)
            {
                PrireTo.Quiet.Once("GridTool: Player_UpdatePlacementGhost_Grid.SnappedToPiece", ex);
                return true; // conservative: never step in while we can't tell
            }
        }
    }
}
