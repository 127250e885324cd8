/*
 * Moves the pieces of other tools' piece tables onto the vanilla hammer's table and remaps their
 * categories, following rows in the hammer_merge section. s_moved records each moved piece's table
 * and tab, and s_hidden records each disabled recipe's former state. Every Apply first undoes the
 * previous merge from these records and then merges again if enabled, so Apply can run any number
 * of times and switching off always returns to the original layout. It runs before PlanBuild scans
 * piece tables and after DungeonDB.Start. Reassert reapplies when a source table holds pieces not
 * yet moved.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GarviFen
{
    // [hammer_merge]: other mods' piece tables move onto the vanilla hammer, their tabs mapped by
    // the section's rows; enabled = false puts every piece back on its own tool and in its own tab.
    internal static class HammerMerge
    {
        internal const string Section = "hammer_merge";
        internal const string Hammer = "_HammerPieceTable";
        /// <summary>
        /// -1 follows the file; 0 or 1 overrides it, as the test does.
        /// </summary>
        internal static int TestEnabled = -1;
        internal static int Moved;
        internal static string LastReason = "never applied";

        private sealed class Origin
        {
            internal PieceTable Table;
            internal Piece.PieceCategory Category;
        }

        private static readonly Dictionary<GameObject, Origin> s_moved = new Dictionary<GameObject, Origin>();
        private static readonly Dictionary<Recipe, bool> s_hidden = new Dictionary<Recipe, bool>();

        internal static bool Enabled { get { return TestEnabled >= 0 ? TestEnabled == 1 : PrireTo.BalanceExtra.Flag(Section, "enabled", true); } }

        internal static PieceTable Table(string name)
        {
            if (ObjectDB.instance == null) return null;
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                ItemDrop d = item != null ? item.GetComponent<ItemDrop>() : null;
                // Tables are found through the items that carry them, by the table object's name;
                // the first item holding a matching table wins.
                PieceTable t = d != null ? d.m_itemData.m_shared.m_buildPieces : null;
                if (t != null && t.name == name) return t;
            }
            return null;
        }

        private static IEnumerable<KeyValuePair<string, string>> Rows()
        {
            // order lists the row keys, and each row reads "table name|tab map". A row with no
            // bar, a bar at position 0, or an empty key is skipped; "_HammerPieceTable2|Pieces >
            // BuildingWorkbench" yields that table with its map text.
            foreach (string key in PrireTo.BalanceExtra.StrList(Section, "order", "odins_kingdom, odin_architect, food_barrels").Split(','))
            {
                string row = PrireTo.BalanceExtra.Str(Section, key.Trim(), "");
                int bar = row.IndexOf('|');
                if (key.Trim().Length > 0 && bar > 0) yield return new KeyValuePair<string, string>(row.Substring(0, bar).Trim(), row.Substring(bar + 1));
            }
        }

        // A tab by name: the hammer's own by their enum names, any other through Jotunn's categories.
        private static bool Tab(string name, out Piece.PieceCategory cat)
        {
            // Enum.TryParse also accepts numeric strings, so IsDefined rejects a number that names
            // no tab before ArchTab.Existing is tried.
            if (Enum.TryParse(name, true, out cat) && Enum.IsDefined(typeof(Piece.PieceCategory), cat)) return true;
            return PrireTo.ArchTab.Existing(name, out cat);
        }

        // "Pieces > BuildingWorkbench, Decors > Furniture" -> tab to tab.
        private static Dictionary<Piece.PieceCategory, Piece.PieceCategory> Map(string tabs)
        {
            var map = new Dictionary<Piece.PieceCategory, Piece.PieceCategory>();
            foreach (string pair in tabs.Split(','))
            {
                string[] ft = pair.Split('>');
                Piece.PieceCategory from, to;
                // A pair with a missing side or an unknown tab is dropped. A repeated source tab
                // keeps its last target.
                if (ft.Length == 2 && Tab(ft[0].Trim(), out from) && Tab(ft[1].Trim(), out to)) map[from] = to;
            }
            return map;
        }

        internal static void Apply(string reason)
        {
            PieceTable hammer = Table(Hammer);
            if (hammer == null) return;
            // Undo always runs first, using this call's hammer table. LastReason is set even when
            // the merge is off.
            Undo(hammer);
            LastReason = reason;
            if (!Enabled) return;
            bool hide = PrireTo.BalanceExtra.Flag(Section, "hide_recipes", true);
            foreach (KeyValuePair<string, string> row in Rows())
            {
                PieceTable src = Table(row.Key);
                if (src == null) continue;
                Dictionary<Piece.PieceCategory, Piece.PieceCategory> map = Map(row.Value);
                // ToList iterates over a copy, because pieces are removed from src inside the
                // loop.
                foreach (GameObject go in src.m_pieces.ToList())
                {
                    Piece p = go != null ? go.GetComponent<Piece>() : null;
                    Piece.PieceCategory to;
                    bool mapped = p != null && map.TryGetValue(p.m_category, out to);
                    // On the hammer itself only the listed tabs change.
                    if (p == null || (src == hammer && !mapped)) continue;
                    // The origin is recorded before the category changes, so Undo gets the
                    // original tab back.
                    s_moved[go] = new Origin { Table = src, Category = p.m_category };
                    if (map.TryGetValue(p.m_category, out to)) p.m_category = to;
                    // Pieces on the hammer's own table are only retabbed and never moved. Pieces
                    // from other tables move whether or not their tab is mapped.
                    if (src == hammer) continue;
                    src.m_pieces.Remove(go);
                    // Contains keeps a piece from being listed twice on the hammer.
                    if (!hammer.m_pieces.Contains(go)) hammer.m_pieces.Add(go);
                }
                if (hide && src != hammer) HideRecipes(src);
            }
            // Moved counts every recorded piece, including hammer pieces that were only retabbed.
            Moved = s_moved.Count;
        }

        // Every moved piece back on its own tool and tab, every hidden recipe back on.
        private static void Undo(PieceTable hammer)
        {
            foreach (KeyValuePair<GameObject, Origin> kv in s_moved)
            {
                if (kv.Key == null) continue;
                Piece p = kv.Key.GetComponent<Piece>();
                if (p != null) p.m_category = kv.Value.Category;
                // Pieces that came from the hammer, or whose table is gone, only get their tab
                // back.
                if (kv.Value.Table == hammer || kv.Value.Table == null) continue;
                hammer.m_pieces.Remove(kv.Key);
                if (!kv.Value.Table.m_pieces.Contains(kv.Key)) kv.Value.Table.m_pieces.Add(kv.Key);
            }
            s_moved.Clear();
            foreach (KeyValuePair<Recipe, bool> kv in s_hidden) if (kv.Key != null) kv.Key.m_enabled = kv.Value;
            s_hidden.Clear();
            Moved = 0;
        }

        // The tool that carries the table can no longer be crafted.
        private static void HideRecipes(PieceTable src)
        {
            foreach (Recipe r in ObjectDB.instance.m_recipes)
            {
                // A recipe whose item carries the source table is disabled once. Its first saved
                // m_enabled value is the one Undo restores.
                if (r == null || r.m_item == null || r.m_item.m_itemData.m_shared.m_buildPieces != src || s_hidden.ContainsKey(r)) continue;
                s_hidden[r] = r.m_enabled;
                r.m_enabled = false;
            }
        }

        /// <summary>Before a menu refresh: merges again when a mod has put pieces back on its own table.</summary>
        internal static void Reassert(PieceTable table)
        {
            // Only the hammer or a table named by a row starts the check.
            if (table == null || !Enabled || (table.name != Hammer && Rows().All(r => r.Key != table.name))) return;
            foreach (KeyValuePair<string, string> row in Rows())
            {
                PieceTable src = row.Key == Hammer ? null : Table(row.Key);
                // A source table holding any piece absent from s_moved has been refilled, so the
                // whole merge reruns once and the loop stops.
                if (src != null && src.m_pieces.Any(go => go != null && go.GetComponent<Piece>() != null && !s_moved.ContainsKey(go)))
                {
                    Apply("PieceTable.UpdateAvailable");
                    return;
                }
            }
        }
    }

    // PlanBuild scans the piece tables for its plans: the merge goes first, so the plans follow the hammer.
    [HarmonyPatch]
    internal static class PlanDB_ScanPieceTables_HammerMerge
    {
        private static MethodBase Target()
        {
            Type db = AccessTools.TypeByName("PlanBuild.Plans.PlanDB");
            return db != null ? AccessTools.Method(db, "ScanPieceTables") : null;
        }

        private static bool Prepare() { return Target() != null; }
        private static MethodBase TargetMethod() { return Target(); }

        /// <summary>
        /// A prefix, so the merge is in place before the scan starts.
        /// </summary>
        private static void Prefix()
        {
            try { HammerMerge.Apply("PlanDB.ScanPieceTables"); }
            catch (Exception e) { PrireTo.Quiet.Once("HammerMerge 3.3.9: PlanDB.ScanPieceTables", e); }
        }
    }

    // The other mods' tables are complete once the world's locations have loaded.
    [HarmonyPatch(typeof(DungeonDB), "Start")]
    internal static class DungeonDB_Start_HammerMerge
    {
        private static void Postfix()
        {
            try { HammerMerge.Apply("DungeonDB.Start"); }
            catch (Exception e) { PrireTo.Quiet.Once("HammerMerge 3.3.9: DungeonDB.Start", e); }
        }
    }

    internal static class HammerMergeTest
    {
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            PieceTable hammer = HammerMerge.Table(HammerMerge.Hammer);
            PieceTable odin = HammerMerge.Table("_HammerPieceTable2");
            if (hammer == null || odin == null)
            {
                skip("hammermerge", "needs the hammer and Odin Architect's table (_HammerPieceTable2)");
                yield break;
            }
            yield return null;
            int saved = HammerMerge.TestEnabled;
            try
            {
                // Applying with merging off first gives the other table's unmerged piece count.
                HammerMerge.TestEnabled = 0;
                HammerMerge.Apply("AutoTest off");
                int own = odin.m_pieces.Count;
                HammerMerge.TestEnabled = 1;
                HammerMerge.Apply("AutoTest on");
                check("hammermerge: Odin Architect's pieces are on the hammer and off its own table",
                    own > 0 && odin.m_pieces.Count == 0 && HammerMerge.Moved >= own, own + " own pieces, " + odin.m_pieces.Count + " left, " + HammerMerge.Moved + " moved");
                HammerMerge.TestEnabled = 0;
                HammerMerge.Apply("AutoTest off");
                check("hammermerge: enabled = false puts them back", odin.m_pieces.Count == own, odin.m_pieces.Count + " of " + own);
            }
            finally
            {
                HammerMerge.TestEnabled = saved;
                // Cleanup reapplies with the saved override, so the layout matches the setting in
                // force before the test.
                HammerMerge.Apply("AutoTest cleanup");
            }
            log("hammermerge: done");
        }
    }
}
