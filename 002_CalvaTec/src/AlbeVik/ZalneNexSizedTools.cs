/*
 * Lets the hoe offer one merged tool per size family, and swaps in the real size variant when
 * placement starts, so the game's own checks and placement run on that variant. The TryPlacePiece
 * patch does the swap and records in FromLevel whether the Level tool was picked. The PlacePiece
 * patch reads that flag to raise a square Level piece by the level offset, and repeats the swap
 * when PlacePiece gets a merged piece directly. Each patched call clears its flags when it ends.
 * The other patches snap square terrain ghosts to their size grid, let the size key count as
 * rotation for square-sized pieces, and keep AdvancedTerrainModifiers' radius off those pieces.
 */
using System;
using HarmonyLib;
using SoftReferenceableAssets;
using UnityEngine;

namespace AlbeVik
{
    // --- Sized tools: a merged hoe tool stands for its size variants; the real
    // variant is swapped in before the game checks and places the piece.

    // --- Pick the size ---
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class Player_TryPlacePiece_SizedTools
    {
        /// <summary>
        /// Only the prefix below sets this, and the Finalizer clears it, so it is true only while a
        /// TryPlacePiece call that swapped the Level tool is running; the PlacePiece prefix reads
        /// it during that window.
        /// </summary>
        internal static bool FromLevel;
        /// <summary>
        /// Runs before other prefixes, so they and the original method already see the swapped
        /// variant.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Player __instance, ref Piece piece, ref bool __result)
        {
            // Both flags are cleared first, so a value left from an earlier call cannot leak into
            // this one, even when the piece turns out not to be merged.
            FromLevel = false;
            LevelStone.Refused = false;
            if (piece == null || __instance != Player.m_localPlayer || !SizedTools.IsMerged(piece.gameObject.name))
                return true;
            var pick = piece.gameObject.name;
            var variant = SizedTools.Variant(pick);
            var real = variant != null ? variant.GetComponent<Piece>() : null;
            // Returning false with __result false skips the original, so nothing is placed and the
            // caller sees a failed try.
            if (real == null)
            {
                __instance.Message(MessageHud.MessageType.Center, "This size is not available.");
                __result = false;
                return false;
            }
            FromLevel = pick == "zalnenex_level";
            // Assigning the ref parameter replaces the argument that the original receives.
            piece = real;
            return true;  // continue: the real piece's own checks and its placement
        }

        internal static int TryCalls;
        internal static bool LastTry;
        /// <summary>
        /// Runs after the original even when the prefix skipped it; a refusal that LevelStone
        /// raised during the call overrides a success.
        /// </summary>
        private static void Postfix(Player __instance, ref bool __result)
        {
            if (LevelStone.Refused)
                __result = false;
            // TryCalls counts only the local player's tries, and LastTry keeps the result as it
            // stands after the refusal check.
            if (__instance != null && __instance == Player.m_localPlayer)
            { TryCalls++; LastTry = __result; }
        }
        /// <summary>
        /// A Harmony finalizer runs even when the method throws, so neither flag stays set past
        /// this call.
        /// </summary>
        private static void Finalizer() { FromLevel = false; LevelStone.Refused = false; }
    }

    // --- Set it in the world: a Level square is raised by the level offset
    // unless the alternative placement is held ---
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class Player_PlacePiece_SizedTools
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Player __instance, ref Piece piece, ref Vector3 pos)
        {
            // Placing is true only for the local player's call, and the Finalizer clears it
            // however the method ends.
            LevelStone.Placing = __instance != null && __instance == Player.m_localPlayer;
            try
            {
                if (piece == null || __instance != Player.m_localPlayer)
                    return;
                var fromLevel = Player_TryPlacePiece_SizedTools.FromLevel;
                if (SizedTools.IsMerged(piece.gameObject.name))
                {
                    // Called directly, bypassing the TryPlacePiece swap.
                    var variant = SizedTools.Variant(piece.gameObject.name);
                    var real = variant != null ? variant.GetComponent<Piece>() : null;
                    if (real == null)
                        return;  // fail open
                    fromLevel = piece.gameObject.name == "zalnenex_level";
                    piece = real;
                }
                // The offset applies only when the Level tool was chosen, the real piece is a
                // square one and the alternative placement is not held; pos is by ref, so the
                // original uses the raised height.
                if (fromLevel && SizedTools.IsAtmSquare(piece.gameObject) && !SizedTools.AltPlace(__instance))
                    pos.y += SizedTools.LevelOffset;
            }
            catch (Exception e)
            {
                // Any failure is logged, and the original still runs with whatever piece and pos
                // were set up to that point.
                TerrainSmoothPlugin.Log.LogWarning("Sized tools: placement swap failed: " + e.Message);
            }
        }
        private static void Finalizer() { LevelStone.Placing = false; }
    }

    // A square terrain piece's ghost snaps to its own grid: the Postfix takes the
    // ghost's position, the Finalizer snaps x and z to the piece's size.
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class Player_UpdatePlacementGhost_SquareSnap
    {
        // Carried from the Postfix to the Finalizer.
        private static Vector3 s_aim;
        private static bool s_have;

        /// <summary>
        /// With last priority this postfix runs after other postfixes, so it captures the position
        /// they leave behind.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Player __instance)
        {
            s_have = false;
            try
            {
                var ghost = Ghost(__instance);
                if (ghost != null) { s_aim = ghost.transform.position; s_have = true; }
            }
            catch (Exception e) { PrireTo.Quiet.Once("SizedTools: Player_UpdatePlacementGhost_SquareSnap.Postfix", e); }
        }

        [HarmonyPriority(Priority.Last)]
        private static void Finalizer(Player __instance)
        {
            try
            {
                var ghost = Ghost(__instance);
                // Nothing is snapped without a capture from this frame's postfix.
                if (ghost == null || !s_have) return;
                var size = SquareSizes.Size(ghost.name);
                var p = ghost.transform.position;
                // x and z are snapped from the captured aim, while y keeps the ghost's height as
                // it stands when the finalizer runs.
                p.x = SquareSizes.Snap(s_aim.x, size);
                p.z = SquareSizes.Snap(s_aim.z, size);
                ghost.transform.position = p;
            }
            catch (Exception e) { PrireTo.Quiet.Once("SizedTools: Player_UpdatePlacementGhost_SquareSnap.Finalizer", e); }
            finally { s_have = false; }
        }

        /// <summary>
        /// Returns the local player's placement ghost, read through the private m_placementGhost
        /// field, only when it is a square terrain piece; in any other case it yields null, which
        /// turns both patch methods into no-ops.
        /// </summary>
        private static GameObject Ghost(Player p)
        {
            if (p == null || p != Player.m_localPlayer || s_ghost == null) return null;
            var ghost = s_ghost.GetValue(p) as GameObject;
            return ghost != null && SquareSizes.IsAtm(ghost.name) ? ghost : null;
        }

        private static readonly System.Reflection.FieldInfo s_ghost =
            AccessTools.Field(typeof(Player), "m_placementGhost");
    }

    // With the size key held, a square-sized piece counts as rotatable, so the
    // scroll reaches the size switch.
    [HarmonyPatch(typeof(Player), "CanRotatePiece")]
    internal static class Player_CanRotatePiece_SquareSizes
    {
        private static void Postfix(Player __instance, ref bool __result)
        {
            try
            {
                // Only a false answer is reconsidered, and only for the local player.
                if (__result || __instance == null || __instance != Player.m_localPlayer) return;
                if (!CalvaTec.PackKeys.SizeHeld()) return;
                var piece = __instance.GetSelectedPiece();
                if (piece != null && SquareSizes.Is(piece.gameObject.name))
                    __result = true;
            }
            catch (Exception e) { PrireTo.Quiet.Once("SizedTools: Player_CanRotatePiece_SquareSizes.Postfix", e); }
        }
    }

    // AdvancedTerrainModifiers' radius scroll leaves the square-sized pieces alone:
    // its IsValidSelectedPiece answers no while one of them is selected.
    [HarmonyPatch]
    internal static class AtmRadiusGuard
    {
        private static System.Reflection.MethodBase s_target;

        /// <summary>
        /// Harmony skips the whole patch when this returns false, so nothing is patched unless the
        /// RadiusModifier type and its method are found.
        /// </summary>
        private static bool Prepare()
        {
            var type = AccessTools.TypeByName("TerrainTools.Core.RadiusModifier");
            s_target = type != null ? AccessTools.Method(type, "IsValidSelectedPiece") : null;
            return s_target != null;
        }

        private static System.Reflection.MethodBase TargetMethod() { return s_target; }

        private static void Postfix(ref bool __result)
        {
            try
            {
                // Only turns a yes into a no; a no from the mod stays as it is.
                if (!__result) return;
                var player = Player.m_localPlayer;
                var piece = player != null ? player.GetSelectedPiece() : null;
                if (piece != null && SquareSizes.Is(piece.gameObject.name))
                    __result = false;
            }
            catch (Exception e) { PrireTo.Quiet.Once("SizedTools: AtmRadiusGuard.Postfix", e); }
        }
    }
}
