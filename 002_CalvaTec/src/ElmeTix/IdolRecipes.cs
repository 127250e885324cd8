/*
 * Builds crafting recipes for Idol items from the "idol_recipes" config section and puts them in
 * ObjectDB's recipe list. Three Harmony postfixes call Apply: on ObjectDB.Awake, on
 * ObjectDB.CopyOtherDB and on ZNetScene.Awake. Apply reads the keys through Lines, resolves the
 * station through Station, parses ingredients through Reqs, and creates or reuses one Recipe per
 * key, cached in s_ours. Because the cache outlives each ObjectDB, repeated calls update the same
 * Recipe objects in place. Test forces the feature off and then on, checks both states, and
 * finally restores the config-driven state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ElmeTix
{
    // IDOL RECIPES - one recipe per key of the "idol_recipes" section: the key is the Idol's item
    // prefab, the value its ingredients ("Item amount, Item amount"). "enabled", "station" and
    // "station_level" are settings, not Idols.
    internal static class IdolRecipes
    {
        internal const string Sec = "idol_recipes";
        /// <summary>
        /// Keyed by item prefab name with case-sensitive comparison. It holds every Recipe this
        /// class created and is never cleared. Apply uses it both to reuse recipes and to tell its
        /// own recipes apart from other mods' recipes for the same item.
        /// </summary>
        static readonly Dictionary<string, Recipe> s_ours = new Dictionary<string, Recipe>(StringComparer.Ordinal);
        /// <summary>
        /// Summary rebuilt by every Apply call; it goes into the log line and into Test's final
        /// check message.
        /// </summary>
        internal static string Note = "not applied yet";

        static readonly string[] Reserved = { "enabled", "station", "station_level" };

        internal static Dictionary<string, string> Lines()
        {
            var r = new Dictionary<string, string>(StringComparer.Ordinal);
            Dictionary<string, string> raw;
            // With no balance loaded or no section, the result is empty, so Apply only switches
            // off recipes it made earlier.
            if (PrireTo.Balance.Current == null || !PrireTo.Balance.Current.Extra.TryGetValue(Sec, out raw)) return r;
            foreach (var kv in raw)
                if (Array.IndexOf(Reserved, kv.Key.ToLowerInvariant()) < 0) r[kv.Key] = kv.Value;
            return r;
        }

        internal static Recipe Ours(string idol) { Recipe r; return s_ours.TryGetValue(idol, out r) ? r : null; }

        internal static CraftingStation Station()
        {
            // Returns null while ZNetScene is absent, when the prefab name is unknown, or when the
            // prefab has no CraftingStation. Apply then leaves every recipe off; the
            // ZNetScene.Awake postfix gives it another try.
            string name = PrireTo.BalanceExtra.Str(Sec, "station", "piece_workbench").Trim();
            GameObject pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            return pf != null ? pf.GetComponent<CraftingStation>() : null;
        }

        // One ingredient term: an item prefab name and a positive integer amount.
        internal static Piece.Requirement[] Reqs(ObjectDB db, string text, out bool ok)
        {
            ok = true;
            var list = new List<Piece.Requirement>();
            foreach (string term in (text ?? "").Split(','))
            {
                // Space, tab and colon all separate the name from the amount, so "Wood 10" and
                // "Wood:10" both give ["Wood","10"]. Blank terms such as a trailing comma are
                // skipped without failing.
                string[] p = term.Trim().Split(new[] { ' ', '\t', ':' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0) continue;
                int n; GameObject pf; ItemDrop it;
                // A bad term sets ok to false but does not stop the loop. For example, "Wood 10,
                // Stone" yields one requirement with ok false, so the array can be partial.
                if (p.Length != 2 || !int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out n) || n <= 0 ||
                    (pf = db.GetItemPrefab(p[0])) == null || (it = pf.GetComponent<ItemDrop>()) == null) { ok = false; continue; }
                list.Add(new Piece.Requirement { m_resItem = it, m_amount = n, m_amountPerLevel = 0, m_recover = true });
            }
            return list.ToArray();
        }

        // Test hook, read before `enabled`: -1 = the file's own keys, 1 = forced on and 0 = forced off.
        internal static int TestOn = -1;

        static string s_lastLog;
        /// <summary>
        /// A negative TestOn defers to the "enabled" key, which defaults to true.
        /// </summary>
        internal static bool Enabled { get { return TestOn < 0 ? PrireTo.BalanceExtra.Flag(Sec, "enabled", true) : TestOn == 1; } }

        internal static void Apply(ObjectDB db)
        {
            // Until items are loaded, every key would fail the prefab lookup, so nothing is
            // touched.
            if (db == null || db.m_recipes == null || db.m_items == null || db.m_items.Count == 0) return;
            bool on = Enabled;
            CraftingStation station = Station();                       // null = no live station: recipes off
            // The value is rounded, then clamped to 1..10. For example, 0.4 becomes 0 and then 1,
            // and 12 becomes 10.
            int lvl = Mathf.Clamp(Mathf.RoundToInt(PrireTo.BalanceExtra.Num(Sec, "station_level", 1f)), 1, 10);
            var lines = Lines();
            // Despite the name, this collects one log entry per key, including the successful
            // ones.
            var bad = new List<string>();
            int on_now = 0;
            // An Idol another mod already made craftable keeps that recipe untouched.
            foreach (var kv in lines)
            {
                GameObject pf = db.GetItemPrefab(kv.Key);
                var it = pf != null ? pf.GetComponent<ItemDrop>() : null;
                if (it == null) { bad.Add(kv.Key + ": NOT an item"); continue; }
                Recipe rec = null;
                // Our own recipes are excluded through s_ours, so only a foreign recipe for the
                // same ItemDrop matches here.
                foreach (var r in db.m_recipes)
                    if (r != null && r.m_item == it && !s_ours.ContainsValue(r)) { rec = r; break; }
                if (rec != null) { bad.Add(kv.Key + ": another mod's recipe " + rec.name + " kept"); continue; }
                bool ok;
                Recipe r2 = Ours(kv.Key);
                if (r2 == null)
                {
                    // Created only once per key; DontUnloadUnusedAsset keeps Unity from unloading
                    // the object as an unused asset.
                    r2 = ScriptableObject.CreateInstance<Recipe>();
                    r2.name = "Recipe_ZalneNex_" + kv.Key;
                    r2.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    s_ours[kv.Key] = r2;
                }
                // This guard stops repeated Apply calls on one database from adding the recipe
                // twice. A fresh database, such as the one from CopyOtherDB, gets the cached
                // object added.
                if (!db.m_recipes.Contains(r2)) db.m_recipes.Add(r2);
                r2.m_item = it;
                r2.m_amount = 1;
                r2.m_craftingStation = station;
                r2.m_repairStation = null;
                r2.m_minStationLevel = lvl;
                r2.m_requireOnlyOneIngredient = false;
                r2.m_resources = Reqs(db, kv.Value, out ok);
                // A recipe whose ingredients only partly parsed stays in the list but is switched
                // off.
                r2.m_enabled = on && ok && station != null && r2.m_resources.Length > 0;
                if (r2.m_enabled) on_now++;
                bad.Add(kv.Key + " = " + kv.Value + (ok ? "" : " (INGREDIENT MISSING - off)"));
            }
            foreach (var kv in s_ours)
                if (!lines.ContainsKey(kv.Key) && kv.Value != null) kv.Value.m_enabled = false;   // a key removed from the file turns its recipe off
            // Reads, for example, "2 Idol recipe(s) on at <station name> level 1".
            Note = on_now + " Idol recipe(s) on" + (on ? "" : " ([idol_recipes] enabled = false)") + " at " + (station != null ? station.m_name + " level " + lvl : "NO station '" + PrireTo.BalanceExtra.Str(Sec, "station", "piece_workbench") + "' (off)");
            string log = "Idol recipes: " + Note + ": " + string.Join("; ", bad.ToArray()) + ".";
            // Logs only when the text changes and ZNetScene is up, so a run of identical results
            // logs once.
            if (log != s_lastLog && ZNetScene.instance != null)
            {
                s_lastLog = log;
                if (CalvaTec.QualityOfLifePlugin.Log != null) CalvaTec.QualityOfLifePlugin.Log.LogInfo(log);
            }
        }

        /// <summary>
        /// Coroutine that reports through callbacks. It skips without a loaded world, runs a
        /// forced-off pass, then runs a forced-on pass that is checked Idol by Idol.
        /// </summary>
        internal static System.Collections.IEnumerator Test(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || ZNetScene.instance == null) { skip("idolrecipes", "needs a loaded world"); yield break; }
            var ours = ForgeOdds.AllIdols();
            try
            {
                TestOn = 0;
                Apply(db);                                              // forced off: nothing of ours may be on
                int stillOn = 0;
                foreach (Recipe r in s_ours.Values) if (r != null && r.m_enabled && db.m_recipes.Contains(r)) stillOn++;
                check("idolrecipes: fail-first - [idol_recipes] enabled = false: no Idol recipe is on", stillOn == 0, stillOn + " on");
                TestOn = 1;
                Apply(db);
                var lines = Lines();
                int onNow = 0;
                var notOk = new List<string>();
                foreach (ItemDrop it in ours)
                {
                    Recipe r = Ours(it.name);
                    string line; lines.TryGetValue(it.name, out line);
                    // The ingredient count must equal the comma-separated term count, so a dropped
                    // term or a trailing comma marks the Idol as NOT OK.
                    bool has = r != null && r.m_enabled && r.m_craftingStation != null &&
                               line != null && r.m_resources.Length == line.Split(',').Length;
                    log("idolrecipes | " + it.name + " (" + Localization.instance.Localize(it.m_itemData.m_shared.m_name) + "): " + (line ?? "no line") + (r != null && r.m_craftingStation != null ? " at " + r.m_craftingStation.m_name : "") + (has ? "" : " - NOT OK"));
                    if (has) onNow++; else notOk.Add(it.name);
                }
                // The check also fails when no Idols are found, so an empty list cannot pass.
                check("idolrecipes: every Idol has its recipe on (" + ours.Count + " Idols found in the game's recipes)", ours.Count > 0 && onNow == ours.Count, onNow + " of " + ours.Count + (notOk.Count > 0 ? " (not: " + string.Join(", ", notOk.ToArray()) + ")" : "") + "; " + Note);
            }
            finally { TestOn = -1; Apply(db); }                        // shipped default
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_IdolRecipes
    {
        /// <summary>
        /// Last priority runs Apply after the other postfixes, so recipes added there are seen and
        /// kept.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(ObjectDB __instance) { try { IdolRecipes.Apply(__instance); }
            catch (Exception e) { PrireTo.Quiet.Once("IdolRecipes: ObjectDB.Awake", e); } }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDB_CopyOtherDB_IdolRecipes
    {
        [HarmonyPriority(Priority.Last)]
        static void Postfix(ObjectDB __instance) { try { IdolRecipes.Apply(__instance); }
            catch (Exception e) { PrireTo.Quiet.Once("IdolRecipes: CopyOtherDB", e); } }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_IdolRecipes
    {
        [HarmonyPriority(Priority.Last)]
        static void Postfix() { try { IdolRecipes.Apply(ObjectDB.instance); }
            catch (Exception e) { PrireTo.Quiet.Once("IdolRecipes: ZNetScene.Awake", e); } }
    }
}
