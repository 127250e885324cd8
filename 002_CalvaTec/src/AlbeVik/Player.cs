/*
 * Adjusts the local player's building through Harmony patches on Player. The TryPlacePiece and
 * PlacePiece prefixes swap a merged hoe piece for the piece on the object SizedTools.Variant
 * returns. FromLevel carries the "zalnenex_level" case from the first patch into the second, where
 * a level placement of an IsAtmSquare piece is raised by LevelOffset unless AltPlace is held.
 * LevelStone's Refused and Placing flags are reset by finalizers, so they hold only for one call.
 * Other patches snap the square-tool ghost to its grid, allow rotation while SizedTools' size key
 * is held, and make RadiusModifier.IsValidSelectedPiece report false for square tools.
 */
using HarmonyLib;
using UnityEngine;

namespace AlbeVik
{
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    static class Player_TryPlacePiece_SizedTools
    {
        /// <summary>
        /// Set by the TryPlacePiece prefix and read by the PlacePiece prefix. The finalizer clears
        /// it when TryPlacePiece ends, so PlacePiece sees true only when it runs inside that call.
        /// </summary>
        internal static bool FromLevel;
        /// <summary>
        /// Counts local-player TryPlacePiece calls. LastTry keeps the final result, after the
        /// Refused override.
        /// </summary>
        internal static int TryCalls;
        internal static bool LastTry;

        [HarmonyPriority(Priority.First)]
        static bool Prefix(Player __instance, ref Piece piece, ref bool __result)
        {
            // Reset on every call, so a flag left by an earlier placement cannot refuse this one.
            FromLevel = false;
            LevelStone.Refused = false;
            // Returning true runs the original with the piece unchanged.
            if (piece == null || __instance != Player.m_localPlayer) return true;
            var held = piece.gameObject.name;
            if (!SizedTools.IsMerged(held)) return true;

            // The merged hoe may only ever place a variant; a missing one is refused outright.
            var variant = SizedTools.Variant(held);
            // A variant object without a Piece component counts as missing.
            var vp = variant != null ? variant.GetComponent<Piece>() : null;
            if (vp == null)
            {
                __instance.Message(MessageHud.MessageType.Center, "This size is not available.");
                __result = false;
                // Returning false skips the original, so the caller receives the false result.
                return false;
            }
            FromLevel = held == "zalnenex_level";
            // The ref assignment makes the original and any later prefixes place the variant
            // instead of the merged piece.
            piece = vp;
            return true;
        }

        static void Postfix(Player __instance, ref bool __result)
        {
            // Refused can be set while the original runs; a success is then reported as false.
            if (LevelStone.Refused) __result = false;
            if (__instance != null && __instance == Player.m_localPlayer)
            { TryCalls++; LastTry = __result; }
        }

        /// <summary>
        /// Runs even when the original throws, so neither flag stays set.
        /// </summary>
        static void Finalizer()
        {
            FromLevel = false;
            LevelStone.Refused = false;
        }
    }

    [HarmonyPatch(typeof(Player), "PlacePiece")]
    static class Player_PlacePiece_SizedTools
    {
        [HarmonyPriority(Priority.First)]
        static void Prefix(Player __instance, ref Piece piece, ref Vector3 pos)
        {
            // Set before the try and cleared only by the finalizer, so early returns leave it set
            // until PlacePiece ends.
            LevelStone.Placing = __instance != null && __instance == Player.m_localPlayer;
            try
            {
                if (piece == null || __instance != Player.m_localPlayer) return;
                // Defaults to the flag from the surrounding TryPlacePiece, whose prefix has
                // already swapped the piece.
                var from = Player_TryPlacePiece_SizedTools.FromLevel;
                // The piece is still merged only when PlacePiece was reached without that earlier
                // swap, so the check is repeated here.
                if (SizedTools.IsMerged(piece.gameObject.name))
                {
                    var variant = SizedTools.Variant(piece.gameObject.name);
                    var vp = variant != null ? variant.GetComponent<Piece>() : null;
                    if (vp == null) return;
                    from = piece.gameObject.name == "zalnenex_level";
                    piece = vp;
                }
                if (from && SizedTools.IsAtmSquare(piece.gameObject) && !SizedTools.AltPlace(__instance))
                    pos.y += SizedTools.LevelOffset;
            }
            catch (System.Exception e)
            {
                // Only logged; the placement continues with whatever piece and position were set
                // before the error.
                TerrainSmoothPlugin.Log.LogWarning("Sized tools: placement swap failed: " + e.Message);
            }
        }

        static void Finalizer() { LevelStone.Placing = false; }
    }

    // Snaps the square tools' placement ghost to the grid for its size.
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    static class Player_UpdatePlacementGhost_SquareSnap
    {
        /// <summary>
        /// Shared by the postfix and the finalizer of the same call. s_have marks whether s_aim is
        /// valid.
        /// </summary>
        static UnityEngine.Vector3 s_aim;
        static bool s_have;

        [HarmonyPriority(Priority.Last)]
        static void Postfix(Player __instance)
        {
            // Cleared first so that an aim from an earlier frame is never reused.
            s_have = false;
            try
            {
                var ghost = Ghost(__instance);
                if (ghost != null) { s_aim = ghost.transform.position; s_have = true; }
            }
            catch (System.Exception e) { PrireTo.Quiet.Once("SizedTools: Player_UpdatePlacementGhost_SquareSnap.Postfix", e); }
        }

        [HarmonyPriority(Priority.Last)]
        static void Finalizer(Player __instance)
        {
            try
            {
                var ghost = Ghost(__instance);
                if (ghost == null || !s_have) return;
                int size = SquareSizes.Size(ghost.name);
                var p = ghost.transform.position;
                // Only x and z are snapped; the ghost's current y is kept.
                p.x = SquareSizes.Snap(s_aim.x, size);
                p.z = SquareSizes.Snap(s_aim.z, size);
                ghost.transform.position = p;
            }
            catch (System.Exception e) { PrireTo.Quiet.Once("SizedTools: Player_UpdatePlacementGhost_SquareSnap.Finalizer", e); }
            finally { s_have = false; }
        }

        static GameObject Ghost(Player p)
        {
            // s_ghost is null if the field lookup failed, and the snap is then never applied.
            if (p == null || p != Player.m_localPlayer || s_ghost == null) return null;
            var ghost = s_ghost.GetValue(p) as GameObject;
            return ghost != null && SquareSizes.IsAtm(ghost.name) ? ghost : null;
        }

        static readonly System.Reflection.FieldInfo s_ghost =
            AccessTools.Field(typeof(Player), "m_placementGhost");
    }

    [HarmonyPatch(typeof(Player), "CanRotatePiece")]
    static class Player_CanRotatePiece_SquareSizes
    {
        static void Postfix(Player __instance, ref bool __result)
        {
            try
            {
                // Only widens the result: a true result or another player's call is left alone.
                if (__result || __instance == null || __instance != Player.m_localPlayer) return;
                if (!CalvaTec.PackKeys.SizeHeld()) return;
                var piece = __instance.GetSelectedPiece();
                if (piece != null && SquareSizes.Is(piece.gameObject.name)) __result = true;
            }
            catch (System.Exception e) { PrireTo.Quiet.Once("SizedTools: Player_CanRotatePiece_SquareSizes.Postfix", e); }
        }
    }

    // ATM's RadiusModifier.IsValidSelectedPiece reports "invalid" while a square tool is held.
    // Resolved by name, so the patch is skipped when ATM is not installed.
    [HarmonyPatch]
    static class AtmRadiusGuard
    {
        static System.Reflection.MethodBase s_target;

        /// <summary>
        /// Returning false from Prepare makes Harmony skip this class. TargetMethod then hands back
        /// the method found here.
        /// </summary>
        static bool Prepare()
        {
            var t = AccessTools.TypeByName("TerrainTools.Core.RadiusModifier");
            s_target = t != null
                ? AccessTools.Method(t, "IsValidSelectedPiece", null, null)
                : null;
            return s_target != null;
        }

        static System.Reflection.MethodBase TargetMethod() { return s_target; }

        static void Postfix(ref bool __result)
        {
            try
            {
                // Only turns true into false.
                if (!__result) return;
                var p = Player.m_localPlayer;
                var piece = p != null ? p.GetSelectedPiece() : null;
                if (piece != null && SquareSizes.Is(piece.gameObject.name)) __result = false;
            }
            catch (System.Exception e) { PrireTo.Quiet.Once("SizedTools: AtmRadiusGuard.Postfix", e); }
        }
    }
}
