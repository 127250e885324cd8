using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // Drop rates, stars instead of level.
    //   common  = amount * star_common_N  (chance at or above rare_below)
    //   rare    = chance * star_rare_N    (chance below rare_below, and every trophy)
    //   bosses and fixed items keep their own chance and amount.
    // Raid creatures get a cut per star on both factors. Low chances use the
    // game's pseudo-drop countdown, as CharacterDrop.GenerateDropList does.
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    internal static class CharacterDrop_DropRates
    {
        /// <summary>
        /// Every config key in this file is read from this section, and WoodResin reads its factor
        /// from it too.
        /// </summary>
        private const string Sec = "drop_rates";

        /// <summary>
        /// Level 1 is zero stars, so level 3 gives 2 stars. Levels above 5 stay at 4 stars, which
        /// matches the five-entry default tables.
        /// </summary>
        internal static int Stars(int level)
        {
            return Mathf.Clamp(level - 1, 0, 4);
        }

        /// <summary>
        /// These tables are indexed by star count 0..4, so each must keep exactly five entries.
        /// </summary>
        internal static readonly float[] DefaultCommon = { 1f, 1.5f, 2f, 3f, 4f };
        internal static readonly float[] DefaultRare = { 0.5f, 0.75f, 1f, 1.5f, 2f };

        // Below this chance = rare.
        internal static float RareBelow
        {
            get { return PrireTo.BalanceExtra.Num(Sec, "rare_below", 0.5f); }
        }

        internal static float CommonFactor(int stars)
        {
            // The clamp keeps both the key name (star_common_0..4) and the table index in range.
            // The factor itself is held to 0..20.
            int s = Mathf.Clamp(stars, 0, 4);
            return Mathf.Clamp(
                PrireTo.BalanceExtra.Num(Sec, "star_common_" + s, DefaultCommon[s]), 0f, 20f);
        }

        internal static float RareFactor(int stars)
        {
            int s = Mathf.Clamp(stars, 0, 4);
            return Mathf.Clamp(
                PrireTo.BalanceExtra.Num(Sec, "star_rare_" + s, DefaultRare[s]), 0f, 20f);
        }

        internal static float RaidCutPerStar
        {
            get
            {
                return Mathf.Clamp(PrireTo.BalanceExtra.Num(Sec, "raid_star_cut", 0.15f),
                    0f, 1f);
            }
        }

        /// <summary>
        /// Example: a cut of 0.15 at 4 stars gives 1 - 0.6 = 0.4. A cut of 1 gives 0 from one star
        /// up, and Max stops the result going negative.
        /// </summary>
        internal static float RaidCut(int stars)
        {
            return Mathf.Max(0f, 1f - RaidCutPerStar * Mathf.Clamp(stars, 0, 4));
        }

        /// <summary>
        /// If the raid check fails, it is logged once and the creature counts as not a raid, so
        /// drops go unreduced rather than aborting.
        /// </summary>
        private static bool RaidDrops_Is(GameObject go)
        {
            if (TestRaid) { return true; }
            try { return CharacterDrop_RaidDrops.IsRaidNotQuest(go); }
            catch (Exception e) { PrireTo.Quiet.Once("DropRates: raid check", e); return false; }
        }

        // Rare group (chance < rareBelow), plus every trophy at any level.
        internal static bool IsRare(CharacterDrop.Drop d, float rareBelow)
        {
            // Trophies count as rare at any chance, so their chance scales and their amount never
            // does.
            return d.m_chance < rareBelow || d.m_prefab.name.StartsWith("Trophy");
        }

        // Fixed items keep their own chance and amount, unscaled. Matches by
        // prefab name; "none" in the list is ignored.
        internal const string DefaultFixedItems =
            "chest_hildir1, chest_hildir2, chest_hildir3, DyrnwynHiltFragment, KnifeVoid, " +
            "MemorialCoal, BloodGoldKey, MoldKeys, MoldArmor*, TrophyDeerWhite, " +
            "TrophyCultist_Hildir, TrophySkeletonHildir, TrophyGoblinBruteBros*, " +
            "TrophyKvastur, TrophyDeer, AncientSeed, WitheredBone, DragonEgg, " +
            "GoblinTotem, DvergrKeyFragment, BellFragment, Bell, HatefulBlood";

        private static string[] s_fixed = new string[0];
        private static string s_fixedText;

        internal static bool IsFixed(string item)
        {
            string v = PrireTo.BalanceExtra.StrList(Sec, "fixed_items", DefaultFixedItems);
            // The list is reparsed only when the config text changes; unchanged text reuses the
            // cached array.
            if (v != s_fixedText)
            {
                List<string> l = new List<string>();
                foreach (string t in v.Split(',')) { string n = t.Trim(); if (n.Length > 0 && n != "none") l.Add(n); }
                s_fixed = l.ToArray(); s_fixedText = v;
            }
            foreach (string f in s_fixed) if (TalsaVan.StarCore.Match(f, item)) return true;
            return false;
        }

        // Runs after Seasons and last of all, so our list replaces the vanilla one.
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("shudnal.Seasons")]
        private static bool Prefix(CharacterDrop __instance,
            ref List<KeyValuePair<GameObject, int>> __result, bool __runOriginal)
        {
            try
            {
                // Another prefix has already skipped the original, so its result is kept
                // untouched.
                if (!__runOriginal) { return false; }
                if (TestBypass) { return true; }
                if (!PrireTo.BalanceExtra.Flag(Sec, "enabled", true)) { return true; }
                // Roll reads a global key through ZoneSystem.instance, so without it vanilla runs
                // instead.
                if (__instance.m_drops == null || ZoneSystem.instance == null) { return true; }

                Character chr = __instance.GetComponent<Character>();
                bool boss = chr != null && chr.IsBoss();
                // Without a Character, the drop is treated as level 1, which is zero stars.
                int lvl = chr != null ? chr.GetLevel() : 1;
                int stars = Stars(lvl);
                float rareBelow = RareBelow;
                float cF = CommonFactor(stars);
                float rF = RareFactor(stars);
                // Bosses never take the raid cut. For everyone else, the cut and the raid loot
                // factor multiply both star factors.
                if (!boss && RaidDrops_Is(__instance.gameObject))
                {
                    float raid = RaidCut(stars) * RaidSize.LootFactor(__instance.gameObject);
                    cF *= raid; rF *= raid;
                }
                int mult = VanillaMult(lvl);
                string creatureName = Utils.GetPrefabName(__instance.gameObject);
                List<KeyValuePair<GameObject, int>> list = new List<KeyValuePair<GameObject, int>>();
                foreach (CharacterDrop.Drop drop in __instance.m_drops)
                {
                    if (drop == null || drop.m_prefab == null) { continue; }
                    // Prefabs without ItemDrop skip star scaling and keep vanilla level rules.
                    if (drop.m_prefab.GetComponent<ItemDrop>() == null)
                    {
                        float ch = drop.m_chance;                               // non-item: vanilla rules
                        if (drop.m_levelMultiplier) { ch *= mult; }             // vanilla scaling...
                        if (Roll(drop.m_prefab.name, ch, drop.m_chance))        // ...coin and pity
                        {
                            int na = BaseAmount(drop);
                            if (drop.m_levelMultiplier && !drop.m_levelMultiplierNotAmount)
                            {
                                na *= mult;
                            }
                            // One-per-player drops replace the amount with the player count. Every
                            // branch does this, then caps at 100 and skips zero amounts.
                            if (drop.m_onePerPlayer && ZNet.instance != null)
                            {
                                na = ZNet.instance.GetNrOfPlayers();
                            }
                            if (na > 100) { na = 100; }
                            if (na > 0) { list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, na)); }
                        }
                        continue;
                    }
                    // Bosses and fixed items use neither the level multiplier nor the star
                    // factors.
                    if (boss || IsFixed(drop.m_prefab.name))                    // own coin at full amount
                    {
                        if (Roll(drop.m_prefab.name, drop.m_chance, drop.m_chance))
                        {
                            int fa = BaseAmount(drop);
                            if (drop.m_onePerPlayer && ZNet.instance != null) { fa = ZNet.instance.GetNrOfPlayers(); }
                            if (fa > 100) { fa = 100; }
                            if (fa > 0) { list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, fa)); }
                        }
                        continue;
                    }
                    bool rare = IsRare(drop, rareBelow);
                    float im = ItemMult(creatureName, drop.m_prefab.name);  // configurable per item
                    float chance = drop.m_chance;
                    // Common items keep their base chance here; only their amount scales, further
                    // down.
                    if (rare) { chance *= rF * im; }
                    if (chance <= 0f) { continue; } // disabled item
                    if (!Roll(drop.m_prefab.name, chance, drop.m_chance)) { continue; }
                    int amt = BaseAmount(drop);
                    if (drop.m_onePerPlayer && ZNet.instance != null) { amt = ZNet.instance.GetNrOfPlayers(); }
                    else if (!rare) { amt = RandomRound(amt * cF * im); } // common: scale the amount
                    if (amt > 100) { amt = 100; }
                    if (amt > 0) { list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amt)); }
                }

                // Returning false skips vanilla, so this list is the whole drop.
                __result = list;
                return false;
            }
            catch (Exception e)
            {
                PrireTo.Quiet.Once("DropRates: CharacterDrop_DropRates.Prefix", e);
                return true;                                                  // pristine vanilla on any error
            }
        }

        // Vanilla amount draw for one drop (Game.ScaleDrops, sans the level
        // multiplier): amountMin..max, scaled unless m_dontScale.
        private static int BaseAmount(CharacterDrop.Drop drop)
        {
            if (!drop.m_dontScale && Game.instance != null)
            {
                return Game.instance.ScaleDrops(drop.m_prefab, drop.m_amountMin, drop.m_amountMax);
            }
            return UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax);
        }
        internal const string DefaultItemMult = "SurtlingCore 0.8";
        internal static bool TestBypass;
        internal static bool TestRaid;
        internal static bool TestNoItemMult;

        // Per-item multiplier on a rare item's chance or a common item's amount.
        // Two key forms: "Item" (any creature) or "Creature:Item" (that creature
        // only, prefab names), each followed by the factor (0 to 10).
        private static Dictionary<string, float> s_itemMult = new Dictionary<string, float>(StringComparer.Ordinal);
        private static string s_itemMultText;

        internal static float ItemMult(string creature, string item)
        {
            return TestNoItemMult ? 1f : ItemMultConfigured(creature, item);
        }

        internal static float ItemMultConfigured(string creature, string item)
        {
            string txt = PrireTo.BalanceExtra.StrList(Sec, "item_mult", DefaultItemMult);
            if (txt != s_itemMultText)
            {
                Dictionary<string, float> fresh = new Dictionary<string, float>(StringComparer.Ordinal);
                foreach (string part in txt.Split(','))
                {
                    string[] kv = part.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    float m;
                    // Invariant culture makes "0.8" parse the same under any locale. Entries not
                    // in "key factor" form, or outside 0..10, are dropped without notice. A
                    // repeated key keeps its last factor.
                    if (kv.Length == 2 && float.TryParse(kv[1],
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture, out m) && m >= 0f && m <= 10f)
                    {
                        fresh[kv[0]] = m;
                    }
                }
                // The new table replaces the old one whole, so it is never seen half-filled.
                s_itemMult = fresh;
                s_itemMultText = txt;
            }
            float v;
            // A creature-specific entry wins over the plain item entry. Keys are case-sensitive.
            if (creature != null && s_itemMult.TryGetValue(creature + ":" + item, out v)) { return v; }
            return s_itemMult.TryGetValue(item, out v) ? v : 1f;
        }

        internal static int VanillaMult(int level)
        {
            // Example: level 1 gives 1, level 2 gives 2, level 3 gives 4. Level 0 or below gives
            // 0.5, which truncates to 0, so Max holds it at 1.
            return Mathf.Max(1, (int)Mathf.Pow(2f, level - 1));
        }

        // Counter key of the game's pseudo-drop countdown.
        internal static int PseudoKey(string prefabName, float chance)
        {
            // Example: chance 0.05 adds 50 to the name hash. The same item at another chance gets
            // its own counter.
            return StringExtensionMethods.GetStableHashCode(prefabName) + (int)(chance * 1000f);
        }

        internal static bool Roll(string prefabName, float chance)
        {
            // The countdown applies only at chances up to 0.3, and only while the NoPseudoDrops
            // global key is unset.
            bool Pity = chance <= 0.3f && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPseudoDrops);
            if (!Pity)
            {
                return UnityEngine.Random.value <= chance;
            }
            int key = PseudoKey(prefabName, chance);
            int num;
            if (CharacterDrop.s_pseudoCounter.TryGetValue(key, out num))
            {
                num--;
            }
            else
            {
                // The first sighting starts the counter at 0..19 for chance 0.1. A start of 0
                // drops at once.
                num = UnityEngine.Random.Range(0, (int)(1f / chance * 2f));
                CharacterDrop.s_pseudoCounter[key] = num;
            }
            if (num <= 0)
            {
                // After a drop, the next countdown for chance 0.1 is 0..21, about ten kills on
                // average.
                int next = UnityEngine.Random.Range(0, (int)(1f / chance * 2f) + 2);
                CharacterDrop.s_pseudoCounter[key] = next;
                if (Terminal.m_showTests && Terminal.m_testList != null &&
                    Terminal.m_testList.ContainsKey("pseudo"))
                {
                    AddHistory(next);
                }
                return true;
            }
            CharacterDrop.s_pseudoCounter[key] = num;
            return false;
        }

        // Shared pity roll: the counter key carries the BASE chance, so a scaled
        // chance shares the item's countdown, while the draw uses the scaled
        // chance. Falls back to the plain roll otherwise.
        internal static bool Roll(string prefabName, float chance, float baseChance)
        {
            // baseChance > 0 keeps RollShared from dividing by zero. Otherwise the plain roll runs
            // on the scaled chance, and its counter key then differs from the base one.
            if (baseChance > 0f && baseChance <= 0.3f && SharedCountdown() &&
                !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPseudoDrops))
            {
                return RollShared(prefabName, chance, baseChance);
            }
            return Roll(prefabName, chance);                                 // vanilla path
        }

        // Config toggle; off when certain other drop mods are loaded.
        internal static bool SharedCountdown()
        {
            if (!PrireTo.BalanceExtra.Flag(Sec, "shared_rare_countdown", true)) { return false; }
            var infos = Chainloader.PluginInfos;
            if (infos.ContainsKey("vapok.mods.SaveYourLuckBruh")) { return false; }
            PluginInfo pci;
            if (infos.TryGetValue("MidnightsFX.ValheimCommunityPatch", out pci) && pci != null && pci.Instance != null)
            {
                ConfigEntry<bool> pity;
                // The listed plugin turns this off only when its pity-fix entry exists and is set
                // to false.
                if (pci.Instance.Config.TryGetEntry("Fixes - Correctness", "Fix Rare Drop Pity", out pity) && pity != null && !pity.Value)
                {
                    return false;
                }
            }
            return true;
        }

        // Countdown on the base chance's key; each roll counts down by the
        // whole number of kills the scaled chance is worth.
        internal static bool RollShared(string prefabName, float chance, float baseChance)
        {
            // This is the same key as PseudoKey(prefabName, baseChance), so vanilla rolls of this
            // item at its base chance share the counter.
            int key = StringExtensionMethods.GetStableHashCode(prefabName) + (int)(baseChance * 1000f);
            // Example: a base chance of 0.05 gives a period of 40 kills.
            int period = (int)(1f / baseChance * 2f);
            // Example: a factor of 1.5 takes 1 or 2 kills off per roll, 1.5 on average; a factor
            // of 0.5 takes off 0 or 1.
            int whole = WholeKills(chance / baseChance);
            int v;
            if (!CharacterDrop.s_pseudoCounter.TryGetValue(key, out v))
            {
                // The lower of two draws, plus one, starts a new counter early in 1..period, never
                // at 0.
                v = Mathf.Min(UnityEngine.Random.Range(0, period),
                              UnityEngine.Random.Range(0, period)) + 1;
            }
            v -= whole;
            if (chance > 0.3f)                                   // plain coin, no history
            {
                bool hit = UnityEngine.Random.value <= chance;
                CharacterDrop.s_pseudoCounter[key] = hit ? UnityEngine.Random.Range(0, period + 2)
                                                         : Mathf.Max(v, 1);
                return hit;
            }
            if (v > 0) { CharacterDrop.s_pseudoCounter[key] = v; return false; } // not due; keep the timer
            // Overshoot past zero carries into the next countdown, capped at whole-1 kills.
            // Example: counter 0 with whole 2 gives v = -2, so the new countdown is one kill
            // shorter.
            CharacterDrop.s_pseudoCounter[key] = UnityEngine.Random.Range(0, period + 2) + Mathf.Max(v, 1 - Mathf.Max(whole, 1));
            return true;
        }

        private static int WholeKills(float x)
        {
            int f = (int)x;
            // This rounds up with a chance equal to the fraction, so the mean is x. Example: 2.3
            // gives 3 about 30% of the time.
            return UnityEngine.Random.value >= x - f ? f : f + 1;
        }

        private static FieldInfo s_historyField;

        // Adds the new countdown to CharacterDrop.s_pseudoHistory for the
        // `pseudo` test view.
        private static void AddHistory(int next)
        {
            try
            {
                // The reflection lookup is cached. If the field is not found, nothing is added.
                if (s_historyField == null)
                {
                    s_historyField = AccessTools.Field(typeof(CharacterDrop), "s_pseudoHistory");
                }
                List<int> hist = s_historyField != null
                    ? s_historyField.GetValue(null) as List<int> : null;
                if (hist != null)
                {
                    hist.Add(next);
                }
            }
            catch (Exception e)
            {
                PrireTo.Quiet.Once("DropRates: AddHistory", e);
            }
        }

        // Unbiased round of a possibly-fractional amount.
        internal static int RandomRound(float x)
        {
            int fl = (int)Mathf.Floor(x);
            float frac = x - fl;
            // Example: 2.4 gives 3 with 40% chance, otherwise 2.
            return fl + (UnityEngine.Random.value < frac ? 1 : 0);
        }
    }
}
