/*
 * Replaces the crafting station, station level and resource cost of PlanBuild's items and pieces
 * with values read from the planbuild section, or writes PlanBuild's built-in values back. Each
 * Entry carries both sets of defaults. ApplyAll picks one set for every entry, builds
 * Piece.Requirement arrays, resolves the station by its name token and writes them onto the
 * matching recipe or piece prefab, adjusting item weight on the way. It runs after ObjectDB.Awake,
 * after ObjectDB.CopyOtherDB and on the local player's spawn; ReassertPieces redoes the pieces
 * alone. The outcome of the last run is kept as text for Summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EvbeZa
{
    // [planbuild] costs and weights: PlanBuild's hard-coded costs of its items and pieces are
    // replaced by the file's; costs = false (or the test bypass) puts PlanBuild's own back.
    internal static class PlanBuildCosts
    {
        internal const string Section = "planbuild";
        internal static bool TestBypass;

        /// <summary>
        /// One configurable thing. Key prefixes its lines in the section, the Def values stand in
        /// when a line is absent, and the Pb values are PlanBuild's own, written back when the rule
        /// is off. Several prefabs can share one entry, as the two world runes do.
        /// </summary>
        internal sealed class Entry
        {
            internal readonly string Key, Label;
            internal readonly bool IsItem;
            internal readonly string[] Prefabs;
            internal readonly string DefStation, DefCost, PbStation, PbCost;
            internal readonly int DefLevel, PbLevel;

            internal Entry(string key, string label, bool isItem, string[] prefabs, string defStation, int defLevel, string defCost,
                string pbStation, int pbLevel, string pbCost)
            {
                Key = key; Label = label; IsItem = isItem; Prefabs = prefabs;
                DefStation = defStation; DefLevel = defLevel; DefCost = defCost;
                PbStation = pbStation; PbLevel = pbLevel; PbCost = pbCost;
            }

            // The file's values, or the defaults when a line is missing.
            internal string Station { get { return PrireTo.BalanceExtra.Str(Section, Key + "_station", DefStation).Trim(); } }
            /// <summary>
            /// Pieces have no station level, so Level is always 0 for them whatever the file says.
            /// Item levels are rounded, so 2.6 becomes 3.
            /// </summary>
            internal int Level { get { return IsItem ? Mathf.RoundToInt(PrireTo.BalanceExtra.Num(Section, Key + "_level", DefLevel)) : 0; } }
            internal string Cost { get { return PrireTo.BalanceExtra.Str(Section, Key + "_cost", DefCost); } }
        }

        internal static readonly List<Entry> Entries = new List<Entry>
        {
            new Entry("hammer", "Plan Hammer", true, new[] { "PlanHammer" }, "$piece_forge", 1, "Bronze:2,FineWood:5,GreydwarfEye:5", "$piece_workbench", 1, "Wood:1"),
            new Entry("rune", "Blueprint Rune", true, new[] { "BlueprintRune" }, "$piece_forge", 1, "Bronze:2,SurtlingCore:2,GreydwarfEye:5", "$piece_workbench", 1, "Stone:1"),
            new Entry("crystal", "Plan Crystal", true, new[] { "PlanCrystal" }, "$piece_workbench", 3, "GreydwarfEye:6,SurtlingCore:1", "$piece_workbench", 1, "GreydwarfEye:1"),
            new Entry("totem", "Plan Totem", false, new[] { "piece_plan_totem" }, "$piece_workbench", 0, "FineWood:10,Bronze:2,SurtlingCore:1,GreydwarfEye:5", "$piece_workbench", 0, "Wood:1,GreydwarfEye:1"),
            new Entry("world_rune", "world Blueprint Runes", false, new[] { "piece_world_standing_blueprint_rune", "piece_world_blueprint_rune" }, "$piece_workbench", 0, "Stone:10,GreydwarfEye:5,SurtlingCore:1", "$piece_workbench", 0, "Stone:5"),
        };

        internal static bool Active { get { return PrireTo.BalanceExtra.Flag(Section, "costs", true); } }
        private static bool Weights { get { return PrireTo.BalanceExtra.Flag(Section, "weights", true); } }

        /// <summary>
        /// The weight each item had before its first change, stored per entry key, so later applies
        /// can still return to PlanBuild's weight.
        /// </summary>
        private static readonly Dictionary<string, float> s_pbWeight = new Dictionary<string, float>();
        private static string s_summary = "not applied yet";

        /// <summary>"Item: n, Item:n" -> "Item:n,Item:n".</summary>
        internal static string Normalize(string cost)
        {
            if (string.IsNullOrEmpty(cost)) return "";
            // Spaces are removed everywhere and empty parts are dropped, so "Wood: 2, ,Stone:1"
            // becomes "Wood:2,Stone:1".
            return string.Join(",", cost.Split(',').Select(p => p.Replace(" ", "")).Where(p => p.Length > 0).ToArray());
        }

        private static string CostOf(Piece.Requirement[] reqs)
        {
            // Lists the requirements in array order as item prefab name and amount, skipping null
            // rows and rows without an item. A null array gives an empty string.
            return string.Join(",", (reqs ?? new Piece.Requirement[0]).Where(r => r != null && r.m_resItem != null)
                .Select(r => r.m_resItem.gameObject.name + ":" + r.m_amount).ToArray());
        }

        private static Recipe RecipeOf(string item)
        {
            // Returns the first recipe whose output prefab has the given name, or null while there
            // is no ObjectDB.
            return ObjectDB.instance == null ? null
                : ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.gameObject.name == item);
        }

        private static Piece PieceOf(string prefab)
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            return go != null ? go.GetComponent<Piece>() : null;
        }

        /// <summary>What the game has now for the entry; a prefab that differs from the first wins, so a mismatch shows.</summary>
        internal static bool Current(Entry e, out string station, out int level, out string cost)
        {
            station = null; level = 0; cost = null;
            bool first = true;
            foreach (string prefab in e.Prefabs)
            {
                string s, c; int l;
                if (e.IsItem)
                {
                    Recipe r = RecipeOf(prefab);
                    if (r == null) return false;
                    s = r.m_craftingStation != null ? r.m_craftingStation.m_name : "none"; l = r.m_minStationLevel; c = CostOf(r.m_resources);
                }
                else
                {
                    Piece p = PieceOf(prefab);
                    if (p == null) return false;
                    s = p.m_craftingStation != null ? p.m_craftingStation.m_name : "none"; l = 0; c = CostOf(p.m_resources);
                }
                // A later prefab replaces the kept values only when it differs from them. With
                // prefabs A and B, a differing B gives B's values; when all agree, the values stay
                // those of the first. A prefab without a recipe or piece makes the whole call
                // return false.
                if (first || s != station || l != level || c != cost) { station = s; level = l; cost = c; }
                first = false;
            }
            // Also false when the entry lists no prefabs, since first is then never cleared.
            return !first;
        }

        /// <summary>
        /// Finds a station by its m_name token, such as "$piece_forge", by scanning every
        /// registered prefab; the first match wins.
        /// </summary>
        private static CraftingStation Station(string token)
        {
            if (ZNetScene.instance == null) return null;
            foreach (GameObject go in ZNetScene.instance.m_prefabs)
            {
                CraftingStation cs = go != null ? go.GetComponent<CraftingStation>() : null;
                if (cs != null && cs.m_name == token) return cs;
            }
            return null;
        }

        // Item:amount pairs; null when an item or amount is unknown.
        private static Piece.Requirement[] Requirements(string cost)
        {
            var list = new List<Piece.Requirement>();
            // Normalize runs first. An empty cost therefore yields one empty part, which fails the
            // pair test and returns null rather than an empty array. Every part must be exactly
            // name:amount with a known item prefab and a positive integer, so "Wood:0" or "Wood"
            // rejects the whole cost.
            foreach (string part in Normalize(cost).Split(','))
            {
                string[] kv = part.Split(':');
                int n;
                GameObject item = kv.Length == 2 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(kv[0]) : null;
                if (item == null || !int.TryParse(kv[1], out n) || n <= 0) return null;
                // Each requirement is a fixed amount with no per-level increase, and it is
                // recovered when the piece is taken down.
                list.Add(new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = n, m_amountPerLevel = 0, m_recover = true });
            }
            return list.ToArray();
        }

        private static bool ApplyOne(Entry e, bool own)
        {
            // own selects the file's values, otherwise PlanBuild's built-in ones. The station
            // token "none" means no crafting station at all.
            string stationName = own ? e.Station : e.PbStation;
            int level = own ? e.Level : e.PbLevel;
            Piece.Requirement[] reqs = Requirements(own ? e.Cost : e.PbCost);
            CraftingStation station = stationName == "none" ? null : Station(stationName);
            // When the file's values fail, the call recurses once with own = false, so PlanBuild's
            // values are written instead. If those fail too, it returns false and changes nothing.
            if (reqs == null || (station == null && stationName != "none"))
            {
                // An unknown item or station keeps PlanBuild's own cost for this one thing.
                if (own) { QualityOfLifePluginLog("PlanBuild costs: " + e.Label + " - unknown item or station in '" + e.Cost + " @ " + stationName + "', PlanBuild's own kept"); return ApplyOne(e, false); }
                return false;
            }
            bool any = false;
            foreach (string prefab in e.Prefabs)
            {
                if (e.IsItem)
                {
                    Recipe r = RecipeOf(prefab);
                    if (r == null) continue;
                    // All prefabs of one entry receive the same requirement array instance.
                    r.m_craftingStation = station; r.m_minStationLevel = level; r.m_resources = reqs;
                    ApplyWeight(e, r.m_item);
                }
                else
                {
                    Piece p = PieceOf(prefab);
                    if (p == null) continue;
                    p.m_craftingStation = station; p.m_resources = reqs;
                }
                any = true;
            }
            return any;
        }

        // Each item weighs the same as the vanilla item named by <key>_weight_like; weights = false puts PlanBuild's own back.
        private static void ApplyWeight(Entry e, ItemDrop item)
        {
            ItemDrop.ItemData.SharedData sd = item.m_itemData.m_shared;
            // The first call stores the untouched weight. From then on s_pbWeight is what any off
            // state returns to.
            if (!s_pbWeight.ContainsKey(e.Key)) s_pbWeight[e.Key] = sd.m_weight;
            GameObject like = ObjectDB.instance.GetItemPrefab(PrireTo.BalanceExtra.Str(Section, e.Key + "_weight_like", "").Trim());
            // With weights off, the test bypass set, or no item found for _weight_like, the stored
            // original weight is put back.
            sd.m_weight = Weights && !TestBypass && like != null ? like.GetComponent<ItemDrop>().m_itemData.m_shared.m_weight : s_pbWeight[e.Key];
        }

        internal static int ApplyAll(string reason)
        {
            // TestBypass forces PlanBuild's own values even while costs is on.
            bool own = Active && !TestBypass;
            int n = 0;
            var parts = new List<string>();
            foreach (Entry e in Entries)
            {
                if (!ApplyOne(e, own)) continue;
                n++;
                string s, c; int l;
                // The summary reads back what the game now holds rather than what was intended, so
                // a fallback or a mismatch between prefabs shows in it.
                if (Current(e, out s, out l, out c)) parts.Add(e.Label + " " + c + " @ " + s + (e.IsItem ? " " + l : ""));
            }
            s_summary = n + " applied (" + (own ? "[planbuild]" : "PlanBuild's own") + ", " + reason + "): " + string.Join("; ", parts.ToArray());
            return n;
        }

        /// <summary>The pieces again: PlanBuild may register them anew while the hammer is refreshed.</summary>
        internal static void ReassertPieces()
        {
            bool own = Active && !TestBypass;
            // Only pieces are redone; item recipes keep what the last ApplyAll set.
            foreach (Entry e in Entries) if (!e.IsItem) ApplyOne(e, own);
        }

        internal static string Summary() { return s_summary; }

        private static void QualityOfLifePluginLog(string m)
        {
            if (CalvaTec.QualityOfLifePlugin.Log != null) CalvaTec.QualityOfLifePlugin.Log.LogWarning(m);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_PlanBuildCosts
    {
        /// <summary>
        /// These patches are installed only when PbApi.Installed is true.
        /// </summary>
        private static bool Prepare() { return PbApi.Installed; }

        /// <summary>
        /// Priority.Last runs this postfix after other postfixes on the same method, so the values
        /// written here are the ones left in place.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            // Any exception is reported once through Quiet.Once under a fixed key and never
            // escapes into the game's method.
            try { PlanBuildCosts.ApplyAll("ObjectDB.Awake"); }
            catch (Exception e) { PrireTo.Quiet.Once("PlanBuild 3.3.8: costs (ObjectDB.Awake)", e); }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDB_CopyOtherDB_PlanBuildCosts
    {
        private static bool Prepare() { return PbApi.Installed; }

        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            try { PlanBuildCosts.ApplyAll("ObjectDB.CopyOtherDB"); }
            catch (Exception e) { PrireTo.Quiet.Once("PlanBuild 3.3.8: costs (ObjectDB.CopyOtherDB)", e); }
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_PlanBuildCosts
    {
        private static bool Prepare() { return PbApi.Installed; }

        private static void Postfix(Player __instance)
        {
            // Only the local player's spawn triggers a reapply; other players spawning do nothing.
            try { if (__instance == Player.m_localPlayer) PlanBuildCosts.ApplyAll("Player.OnSpawned"); }
            catch (Exception e) { PrireTo.Quiet.Once("PlanBuild 3.3.8: costs (Player.OnSpawned)", e); }
        }
    }
}
