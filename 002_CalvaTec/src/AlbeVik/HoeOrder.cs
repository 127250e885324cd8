/*
 * Rearranges the building hoe's piece list into a fixed order, makes sure the lower piece is
 * present, gives the reset piece a painted undo icon once and rewrites the text of selected
 * pieces. The Harmony prefix on PieceTable.UpdateAvailable runs Apply on every such call. Apply
 * first confirms that the table holds mud_road_v2 and treats other tables as untouched.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace AlbeVik
{
    /// <summary>
    /// Reorders the building hoe's pieces into a fixed order, paints an undo icon onto the reset piece and sets the descriptions of
    /// several pieces.
    /// </summary>
    static class HoeOrder
    {
        internal const string ResetName = "remove_terrain_mods";
        internal const string LowerName = "lower_v2";
        /// <summary>
        /// Appended to the descriptions of the grid-sized pieces.
        /// </summary>
        const string SizeHint = " Hold Shift and scroll to pick the size (1x1, 2x2, 4x4 or 8x8 m).";

        /// <summary>Known pieces in this order; any others follow in their current order.</summary>
        internal static readonly string[] Order = new string[] {
            "mud_road_v2",
            "zalnenex_level",
            "mud_road_v2_sq",
            "zalnenex_level_4",
            "zalnenex_level_8",
            "raise_v2",
            "raise_v2_precise",
            "lower_v2",
            "zalnenex_smooth_round",
            "zalnenex_smooth_square",
            "path_v2",
            "path_v2_square",
            "paved_road_v2",
            "paved_road_v2_square",
            "paved_road_v2_path",
            "paved_road_v2_path_square",
            "remove_terrain_mods",
            "zalnenex_restore_square",
        };

        /// <summary>
        /// Name to index in Order, built lazily on the first Apply.
        /// </summary>
        static Dictionary<string, int> s_rank;
        /// <summary>
        /// Set once the reset piece is found, even if painting returned null, so painting is
        /// attempted only once.
        /// </summary>
        static bool s_iconDone;

        internal static void Apply(PieceTable table)
        {
            // Tables with fewer than two pieces have nothing to reorder and are skipped.
            if (table == null || table.m_pieces == null || table.m_pieces.Count < 2)
                return;
            if (s_rank == null)
            {
                s_rank = new Dictionary<string, int>();
                for (int i = 0; i < Order.Length; i++)
                    s_rank[Order[i]] = i;
            }

            var pieces = table.m_pieces;
            bool hoeMenu = false;
            for (int i = 0; i < pieces.Count && !hoeMenu; i++)
            {
                if (pieces[i] != null && pieces[i].name == "mud_road_v2")
                    hoeMenu = true;
            }
            if (!hoeMenu)
                return;

            // Add the lower piece when it is missing; the sort below puts it in place.
            bool hasLower = false;
            for (int i = 0; i < pieces.Count && !hasLower; i++)
            {
                if (pieces[i] != null && pieces[i].name == LowerName)
                    hasLower = true;
            }
            // Needs the scene's prefab registry, and the prefab is added only if it carries a
            // Piece component.
            if (!hasLower && ZNetScene.instance != null)
            {
                var lower = ZNetScene.instance.GetPrefab(LowerName);
                if (lower != null && lower.GetComponent<Piece>() != null)
                    pieces.Add(lower);
            }

            // Sort by key, only when the pieces are out of order.
            var keyed = new List<KeyValuePair<int, GameObject>>(pieces.Count);
            for (int i = 0; i < pieces.Count; i++)
            {
                var prefab = pieces[i];
                int rank;
                // Unknown or null entries get Order.Length + i (18 + i) and so stay after all
                // known pieces in their current relative order; one at index 3 gets 21.
                int key = prefab != null && s_rank.TryGetValue(prefab.name, out rank) ? rank : Order.Length + i;
                keyed.Add(new KeyValuePair<int, GameObject>(key, prefab));
            }
            // Repeated calls on an already ordered list therefore leave it untouched.
            bool sorted = true;
            for (int i = 1; i < keyed.Count && sorted; i++)
            {
                if (keyed[i].Key < keyed[i - 1].Key)
                    sorted = false;
            }
            if (!sorted)
            {
                // Entries with equal keys, such as a name listed twice, may swap, because
                // List.Sort is not stable.
                keyed.Sort((a, b) => a.Key.CompareTo(b.Key));
                pieces.Clear();
                foreach (var pair in keyed)
                    pieces.Add(pair.Value);
            }

            if (!s_iconDone)
            {
                foreach (var prefab in pieces)
                {
                    if (prefab == null || prefab.name != ResetName)
                        continue;
                    var p = prefab.GetComponent<Piece>();
                    // Uses the square road art, the undo mark, digit 1 and the green tint, and
                    // keeps the old icon if Make returns null.
                    var icon = p != null ? HoeIcons.Make(table, true, HoeIcons.Mark.Undo, 1, HoeIcons.Tint.Green) : null;
                    if (icon != null)
                        p.m_icon = icon;
                    s_iconDone = true;
                    break;
                }
            }

            // Descriptions are reassigned on every call, and only names that Description knows are
            // changed.
            foreach (var prefab in pieces)
            {
                var p = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (p == null)
                    continue;
                string text = Description(prefab.name);
                if (text != null)
                    p.m_description = text;
            }
        }

        /// <summary>
        /// Returns the custom text for a piece name, or null to keep the piece's own.
        /// </summary>
        static string Description(string name)
        {
            if (name == ResetName)
                return TerrainCost.RestoreDescription(false);
            if (name == "zalnenex_restore_square")
                return TerrainCost.RestoreDescription(true);
            if (name == "path_v2_square")
                return "Paints a dirt path on the world grid without changing the ground's height." + SizeHint;
            if (name == "paved_road_v2_square")
                return "Paves a square on the world grid and smooths it toward your feet (Shift + click: the spot you point at), at most 1 m." + SizeHint + " Flint by size.";
            if (name == "paved_road_v2_path_square")
                return "Paves a square on the world grid without changing the ground's height." + SizeHint + " Flint by size.";
            if (name == "mud_road_v2")
                return "Levels ground to your feet (Shift + click: the spot you point at). Raising ground more than 0.25 m uses stone; cutting more than 0.25 m into the world's own ground gives back a quarter of what digging it would.";
            return null;
        }
    }

    [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
    static class PieceTable_UpdateAvailable_HoeOrder
    {
        /// <summary>
        /// Runs before the game's own update, so the availability logic sees the reordered list.
        /// </summary>
        static void Prefix(PieceTable __instance)
        {
            try
            {
                HoeOrder.Apply(__instance);
            }
            catch (Exception ex)
            {
                // Logs and swallows the error so UpdateAvailable still runs.
                TerrainSmoothPlugin.Log.LogWarning("Hoe order failed: " + ex.Message);
            }
        }
    }
}
