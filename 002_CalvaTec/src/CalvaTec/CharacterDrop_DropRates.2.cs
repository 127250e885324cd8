/*
 * Replaces the character drop list with a rebalanced one. Rare drops are those below a chance
 * threshold, trophies or configured summon items, and their roll chance is scaled by star level
 * and per-item multipliers. Common drops keep their chance, but their amount is scaled instead.
 * The Prefix lets the original run for bosses, tamed creatures, creatures kept vanilla, and on
 * errors, then walks every drop and sends exempt items through a vanilla-style roll. Every roll
 * goes through Roll, which shares the game's pseudo-random counter table, and ItemMultConfigured
 * keeps its parsed config until the text changes.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Globalization;
using PrireTo;
using UnityEngine;

namespace CalvaTec
{
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    internal static class CharacterDrop_DropRates
    {
        /// <summary>
        /// Config section that every setting in this class is read from.
        /// </summary>
        private const string Sec = "drop_rates";

        /// <summary>
        /// Default for exempt_items: listed names skip the rebalance and drop with the vanilla
        /// chance and amount. Names are matched exactly and case-sensitively against a
        /// comma-wrapped copy of the list.
        /// </summary>
        internal const string DefaultExemptItems = "chest_hildir1,chest_hildir2,chest_hildir3,DyrnwynHiltFragment,KnifeVoid,MemorialCoal,BloodGoldKey,MoldKeys,"
            + "MoldArmorGoldChest,MoldArmorGoldHelmet,MoldArmorGoldLegs,MoldArmorMageChest,MoldArmorMageHelmet,MoldArmorMageLegs,"
            + "MoldArmorMediumHelmet,MoldArmorMediumLegs,MoldArmormediumChest,"
            + "TrophyDeerWhite,TrophyCultist_Hildir,TrophySkeletonHildir,TrophyGoblinBruteBrosBrute,TrophyGoblinBruteBrosShaman,TrophyKvastur,"
            + "RawMeat,DeerMeat,NeckTail,WolfMeat,LoxMeat,ChickenMeat,HareMeat,SerpentMeat,BugMeat,AsksvinMeat,VoltureMeat,BoneMawSerpentMeat,"
            + "BjornMeat,MooseMeat,SealBlubber,Resin";

        /// <summary>
        /// Default for item_mult: comma-separated entries of "name value", so SurtlingCore gets a
        /// 0.8 multiplier.
        /// </summary>
        internal const string DefaultItemMult = "SurtlingCore 0.8";

        /// <summary>
        /// TestBypass leaves drop generation to the original method, and TestNoItemMult forces
        /// every item multiplier to 1.
        /// </summary>
        internal static bool TestBypass, TestNoItemMult;
        /// <summary>
        /// s_itemMultText is the config text that s_itemMult was parsed from; comparing against it
        /// decides whether to reparse.
        /// </summary>
        private static string s_itemMultText;
        private static Dictionary<string, float> s_itemMult = new Dictionary<string, float>(StringComparer.Ordinal);

        /// <summary>
        /// Switches for VanillaUnlessRaid: TestIgnoreList turns off the list check, and
        /// TestIgnoreRaidMark treats a listed creature as vanilla even in a raid.
        /// </summary>
        internal static bool TestIgnoreList, TestIgnoreRaidMark;

        /// <summary>
        /// Runs after the named patch and at last priority, so this list replaces whatever earlier
        /// prefixes left. Returning true hands the work back to the original method.
        /// </summary>
        [HarmonyAfter("shudnal.Seasons")]
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result, bool __runOriginal)
        {
            try
            {
                // Another prefix already skipped the original, so keep skipping and let its result
                // stand.
                if (!__runOriginal) return false;
                if (TestBypass) return true;
                if (!BalanceExtra.Flag(Sec, "enabled", true)) return true;
                Character self = __instance.GetComponent<Character>();
                if (self != null)
                {
                    // Bosses and tamed creatures keep the original drop list.
                    if (self.IsBoss() || self.IsTamed()) return true;
                }
                if (VanillaCreature(__instance.gameObject)) return true;
                // Roll reads a global key from ZoneSystem.instance, so nothing is rolled here
                // without it.
                if (__instance.m_drops == null || ZoneSystem.instance == null) return true;

                float rareBelow = BalanceExtra.Num(Sec, "rare_below", 0.5f);
                // The set is wrapped in commas with spaces removed, so IndexOf(",Name,") matches
                // whole names only; for example, ",TrophyDeer," does not match TrophyDeerWhite.
                string summonSet = "," + BalanceExtra.StrList(Sec, "summon_items", "TrophyDeer,AncientSeed,GoblinTotem").Replace(" ", "") + ",";
                float summonMult = BalanceExtra.Num(Sec, "summon_mult", 1f);
                float commonMult = BalanceExtra.Num(Sec, "common_mult", 0.75f);
                bool stack = StackTrophyStars;
                int level = self != null ? self.GetLevel() : 1;
                // Star factor for rare chances; for example, a level-3 creature uses rare_star2,
                // which defaults to 1.
                float origin = StarFactor(level);

                List<KeyValuePair<GameObject, int>> list = new List<KeyValuePair<GameObject, int>>();
                string exemptSet = "," + BalanceExtra.StrList(Sec, "exempt_items", DefaultExemptItems).Replace(" ", "") + ",";
                // Vanilla level multiplier: level 1 gives 1, level 2 gives 2, level 3 gives 4.
                int vanillaMult = VanillaMult(level);

                // Creature prefab name, used for "Creature:Item" multiplier lookups.
                string creature = Utils.GetPrefabName(__instance.gameObject);

                foreach (CharacterDrop.Drop drop in __instance.m_drops)
                {
                    if (drop == null || drop.m_prefab == null) continue;
                    // Non-item prefabs and exempt items follow the original rules. Their chance is
                    // scaled by the level multiplier, and so is their amount unless
                    // m_levelMultiplierNotAmount is set.
                    if (drop.m_prefab.GetComponent<ItemDrop>() == null || exemptSet.IndexOf("," + drop.m_prefab.name + ",") >= 0)
                    {
                        float chance = drop.m_chance;
                        if (drop.m_levelMultiplier) chance *= vanillaMult;
                        if (Roll(drop.m_prefab.name, chance))
                        {
                            int amount = drop.m_dontScale || Game.instance == null
                                ? UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax)
                                : Game.instance.ScaleDrops(drop.m_prefab, drop.m_amountMin, drop.m_amountMax);
                            if (drop.m_levelMultiplier && !drop.m_levelMultiplierNotAmount) amount *= vanillaMult;
                            // One-per-player drops replace the rolled amount with the player count
                            // before the cap of 100.
                            if (drop.m_onePerPlayer && ZNet.instance != null) amount = ZNet.instance.GetNrOfPlayers();
                            if (amount > 100) amount = 100;
                            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
                        }
                        continue;
                    }

                    bool isSummonSet = summonSet.IndexOf("," + drop.m_prefab.name + ",") >= 0;
                    // A drop is rare when it is a summon item, its base chance is below
                    // rare_below, or its name starts with Trophy; for example, chance 0.1 with the
                    // default 0.5 threshold is rare.
                    bool rare = isSummonSet || drop.m_chance < rareBelow || drop.m_prefab.name.StartsWith("Trophy");

                    float rollChance = drop.m_chance;
                    if (rare)
                    {
                        // With stack_trophy_stars on, drops whose level multiplier affects only
                        // the chance also get the vanilla 2^(level-1) boost on top of the star
                        // factor.
                        if (stack && drop.m_levelMultiplier && drop.m_levelMultiplierNotAmount) rollChance *= vanillaMult;
                        // Example: a base of 0.1 on a level-1 creature with the default factor 0.2
                        // gives 0.02, before summon and item multipliers.
                        rollChance *= origin;
                        if (isSummonSet) rollChance *= summonMult;
                    }
                    float itemMult = ItemMult(creature, drop.m_prefab.name);
                    if (rare) rollChance *= itemMult;
                    // A zero factor or multiplier removes the drop without rolling.
                    if (rollChance <= 0f) continue;

                    if (Roll(drop.m_prefab.name, rollChance))
                    {
                        int amount = drop.m_dontScale || Game.instance == null
                            ? UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax)
                            : Game.instance.ScaleDrops(drop.m_prefab, drop.m_amountMin, drop.m_amountMax);
                        if (drop.m_onePerPlayer && ZNet.instance != null) amount = ZNet.instance.GetNrOfPlayers();
                        // Common drops keep their chance and get the amount scaled instead; for
                        // example, 3 × 0.75 = 2.25 becomes 2, or 3 with 25% probability.
                        if (!rare) amount = RandomRound(amount * commonMult * itemMult);
                        if (amount > 100) amount = 100;
                        if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
                    }
                }

                // Setting __result and returning false replaces the original list with this one.
                __result = list;
                return false;
            }
            catch (Exception e) { Quiet.Once("DropRates: CharacterDrop_DropRates.Prefix", e); return true; }
        }

        /// <summary>
        /// Source of multipliers for the Prefix; the test switch bypasses the config.
        /// </summary>
        internal static float ItemMult(string creature, string item)
        {
            if (TestNoItemMult) return 1f;
            return ItemMultConfigured(creature, item);
        }

        /// <summary>
        /// Entries are "Item value" or "Creature:Item value", and the creature-specific key wins
        /// over the plain item key; anything unlisted gets 1. Values that fail to parse or lie
        /// outside 0 to 10 are dropped, and a repeated key keeps its last value.
        /// </summary>
        internal static float ItemMultConfigured(string creature, string item)
        {
            string text = BalanceExtra.StrList(Sec, "item_mult", DefaultItemMult);
            // Reparse only when the configured text differs from the cached copy; both fields are
            // replaced together after parsing.
            if (text != s_itemMultText)
            {
                Dictionary<string, float> d = new Dictionary<string, float>(StringComparer.Ordinal);
                foreach (string part in text.Split(','))
                {
                    // Splitting on spaces or tabs with empty entries removed lets "SurtlingCore
                    // 0.8" parse. Entries with more or fewer than two tokens are skipped.
                    string[] kv = part.Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (kv.Length != 2) continue;
                    float v;
                    if (float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v >= 0f && v <= 10f)
                        d[kv[0]] = v;
                }
                s_itemMult = d;
                s_itemMultText = text;
            }
            float m;
            if (creature != null && s_itemMult.TryGetValue(creature + ":" + item, out m)) return m;
            if (s_itemMult.TryGetValue(item, out m)) return m;
            return 1f;
        }

        internal static bool StackTrophyStars
        {
            get { return BalanceExtra.Flag(Sec, "stack_trophy_stars", false); }
        }

        /// <summary>
        /// Level 1 or below counts as zero stars, and levels above 3 share one setting.
        /// </summary>
        internal static float StarFactor(int level)
        {
            if (level <= 1) return BalanceExtra.Num(Sec, "rare_star0", 0.2f);
            if (level == 2) return BalanceExtra.Num(Sec, "rare_star1", 0.55f);
            if (level == 3) return BalanceExtra.Num(Sec, "rare_star2", 1f);
            return BalanceExtra.Num(Sec, "rare_star3plus", 1f);
        }

        /// <summary>
        /// 2^(level-1), truncated and floored at 1: level 1 gives 1, 2 gives 2, 3 gives 4, and
        /// level 0 gives 0.5, which truncates to 0 and is raised to 1.
        /// </summary>
        internal static int VanillaMult(int level)
        {
            return Mathf.Max(1, (int)Mathf.Pow(2f, level - 1));
        }

        /// <summary>
        /// True when the object name, with any "(Clone)" suffix and surrounding spaces removed,
        /// matches an exempt_creatures entry ignoring case; for example, "Boar(Clone)" is checked
        /// as "Boar".
        /// </summary>
        internal static bool ExemptCreature(string objectName)
        {
            if (string.IsNullOrEmpty(objectName)) return false;
            int c = objectName.IndexOf("(Clone)", StringComparison.Ordinal);
            string name = (c >= 0 ? objectName.Substring(0, c) : objectName).Trim();
            if (name.Length == 0) return false;
            string list = BalanceExtra.StrList(Sec, "exempt_creatures", "");
            if (list.Length == 0) return false;
            foreach (string part in list.Split(','))
                if (string.Equals(part.Trim(), name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Same name matching against vanilla_unless_raid; it reports membership only, and raid
        /// handling is in VanillaCreature.
        /// </summary>
        internal static bool VanillaUnlessRaid(string objectName)
        {
            if (TestIgnoreList) return false;
            if (string.IsNullOrEmpty(objectName)) return false;
            int c = objectName.IndexOf("(Clone)", StringComparison.Ordinal);
            string name = (c >= 0 ? objectName.Substring(0, c) : objectName).Trim();
            if (name.Length == 0) return false;
            string list = BalanceExtra.StrList(Sec, "vanilla_unless_raid", "");
            foreach (string part in list.Split(','))
                if (string.Equals(part.Trim(), name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        internal static bool VanillaCreature(GameObject go)
        {
            if (go == null) return false;
            if (ExemptCreature(go.name)) return true;
            if (!VanillaUnlessRaid(go.name)) return false;
            // Listed creatures keep vanilla drops unless CharacterDrop_RaidDrops.IsRaidNotQuest
            // reports them, so raid spawns still get the rebalance.
            return TestIgnoreRaidMark || !CharacterDrop_RaidDrops.IsRaidNotQuest(go);
        }

        /// <summary>
        /// Counter key is the stable hash of the prefab name plus the chance in thousandths; for
        /// example, chance 0.05 adds 50, so one item at different chances keeps separate counters.
        /// </summary>
        internal static int PseudoKey(string prefabName, float chance)
        {
            return prefabName.GetStableHashCode() + (int)(chance * 1000);
        }

        /// <summary>
        /// Chances up to 0.3 use a countdown instead of an independent roll, unless the world's
        /// NoPlayerDropPseudoRandom key is set; higher chances compare against Random.value.
        /// </summary>
        internal static bool Roll(string prefabName, float chance)
        {
            bool pseudo = chance <= 0.3f && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPlayerDropPseudoRandom);
            if (!pseudo) return UnityEngine.Random.value <= chance;

            int key = PseudoKey(prefabName, chance);
            int value;
            int next;
            if (CharacterDrop.s_pseudoCounter.TryGetValue(key, out value)) next = value - 1;
            else
            {
                // First sight seeds the countdown; for example, chance 0.25 gives Range(0, 8), so
                // 0 to 7, and a seed of 0 drops at once.
                next = UnityEngine.Random.Range(0, (int)(1f / chance * 2f));
                CharacterDrop.s_pseudoCounter[key] = next;
            }

            // Each later call decrements the stored count, and reaching zero yields the drop. It
            // then reseeds in Range(0, 2/chance + 2), so drops come roughly once per 1/chance
            // kills.
            if (next <= 0)
            {
                int reset = UnityEngine.Random.Range(0, (int)(1f / chance * 2f) + 2);
                CharacterDrop.s_pseudoCounter[key] = reset;
                // Records the reseed in the game's pseudo history only while the "pseudo" test
                // view is on.
                if (Terminal.m_showTests && Terminal.m_testList != null && Terminal.m_testList.ContainsKey("pseudo")) AddHistory(reset);
                return true;
            }
            CharacterDrop.s_pseudoCounter[key] = next;
            return false;
        }

        /// <summary>
        /// Cached reflection handle to CharacterDrop's private s_pseudoHistory list, looked up on
        /// first use.
        /// </summary>
        private static FieldInfo s_historyField;
        private static void AddHistory(int next)
        {
            try
            {
                if (s_historyField == null) s_historyField = AccessTools.Field(typeof(CharacterDrop), "s_pseudoHistory");
                List<int> list = s_historyField != null ? s_historyField.GetValue(null) as List<int> : null;
                if (list != null) list.Add(next);
            }
            catch (Exception e) { Quiet.Once("DropRates: AddHistory", e); }
        }

        /// <summary>
        /// Rounds at random so the expected value holds: 2.25 returns 3 with 25% chance, otherwise
        /// 2.
        /// </summary>
        private static int RandomRound(float x)
        {
            int whole = (int)Mathf.Floor(x);
            float frac = x - whole;
            return whole + (UnityEngine.Random.value < frac ? 1 : 0);
        }
    }
}
