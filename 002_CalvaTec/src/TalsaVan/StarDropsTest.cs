/*
 * Spawns creatures 300 units above the local player, sets their star level, and compares what
 * GenerateDropList really drops of one chosen item against an expectation worked out from the same
 * drop table. Run drives each case in the same order: Spawn, Freeze, SetLevel, then frame yields
 * before the table is read. After that, FirstItem picks an item, Expect computes the current-rules
 * and vanilla expectations, and Measure samples many calls. A measured value passes when it is
 * within about four standard errors of the expectation or within a relative floor. The static
 * pseudo counter, the TestNoItemMult flag, forced config values, god mode and every spawned object
 * are captured or tracked first and put back in the outer finally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace TalsaVan
{
    // The drop side of the star curve, measured, fail-first included: a 4-star
    // Eikthyr drops its unscaled base table, a fixed item keeps its base chance,
    // an ordinary creature's common amounts and rare chances follow the curve,
    // and a 0-star Surtling's SurtlingCore takes item_mult once. Rare drops are
    // measured as the share of calls that drop them across a large window,
    // against the expected share.
    internal static class StarDropsTest
    {
        /// <summary>
        /// Label used only for the loaded-world precondition check; every later check builds its
        /// own label starting with "stardrops".
        /// </summary>
        const string Name = "stardrops";

        /// <summary>
        /// Shared number formatting for log and check text, so all messages print floats the same
        /// way.
        /// </summary>
        static string N(float f) => StarTestUtil.N(f);

        /// <summary>
        /// Result of Measure: Mean is the summed amount per call, and Share is the fraction of
        /// calls, from 0 to 1, in which the item appeared at all.
        /// </summary>
        sealed class Measured { internal float Mean; internal float Share; }

        // n full GenerateDropList calls: for the item its mean amount per call
        // and the share of calls it dropped anything.
        static Measured Measure(CharacterDrop cd, string item, int n)
        {
            // total adds every matching entry's amount, while called counts a call once however
            // many entries match. Two stacks of 2 in one call add 4 to total but only 1 to called.
            int total = 0, called = 0;
            for (int i = 0; i < n; i++)
            {
                bool dropped = false;
                // Each iteration is a fresh roll of the whole table. Entries are matched by
                // GameObject name, so item must be the exact prefab name.
                foreach (KeyValuePair<GameObject, int> kv in cd.GenerateDropList())
                    if (kv.Key != null && kv.Key.name == item) { total += kv.Value; dropped = true; }
                if (dropped) called++;
            }

            var m = new Measured();
            // Both results divide by n, so callers must pass a positive count; with n of 0 the
            // float divisions give NaN.
            m.Mean = (float)total / n;
            m.Share = (float)called / n;
            return m;
        }

        // The drop arithmetic as the code runs it now (DropsRate / ScaleDrops),
        // or vanilla (vanilla_rules). item_mult is left out when noItemMult (the
        // fail-first state); sd is the per-call standard deviation.
        static void Expect(CharacterDrop cd, string creature, string item, int level, bool vanilla,
            bool noItemMult, out float mean, out float share, out float sd)
        {
            // The PowerUp global key is passed with every row chance to DropsRate, which turns a
            // row chance into the probability that the row fires.
            bool worldMult = ZoneSystem.instance.GetGlobalKey(GlobalKeys.PowerUp);
            Character ch = cd.GetComponent<Character>();
            bool boss = ch != null && ch.IsBoss();
            // level is the Character level as SetLevel received it; Run labels level L as L-1
            // stars, so level 1 is the 0-star case.
            int stars = CalvaTec.CharacterDrop_DropRates.Stars(level);
            int vmult = CalvaTec.CharacterDrop_DropRates.VanillaMult(level);
            float rareBelow = CalvaTec.CharacterDrop_DropRates.RareBelow;

            mean = 0f;
            // miss is the product of each matching row's failure probability, so share = 1 - miss.
            // mean and var simply add across rows, treating the rows as independent rolls.
            float miss = 1f;
            float var = 0f;
            foreach (CharacterDrop.Drop drop in cd.m_drops)
            {
                // Only rows whose prefab is item contribute; if none match, mean, share and sd all
                // stay 0.
                if (drop == null || drop.m_prefab == null || drop.m_prefab.name != item) continue;

                double sum = 0, sum2 = 0;
                // The amount distribution is sampled 20000 times through the same calls the game
                // uses, keeping the first and second moments. Unity's integer Random.Range
                // excludes the max, so min 1 and max 3 yields only 1 or 2.
                for (int i = 0; i < 20000; i++)
                {
                    int scaled = drop.m_dontScale
                        ? UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax)
                        : Game.instance.ScaleDrops(drop.m_prefab, drop.m_amountMin, drop.m_amountMax);
                    // One-per-player rows ignore the roll and drop the current player count.
                    if (drop.m_onePerPlayer && ZNet.instance != null) scaled = ZNet.instance.GetNrOfPlayers();
                    sum += scaled;
                    sum2 += (double)scaled * scaled;
                }
                float amount = (float)(sum / 20000);
                float amount2 = (float)(sum2 / 20000);

                // A row is priced by vanilla rules when vanilla is asked for or when its prefab
                // has no ItemDrop, so non-item rows take this branch even under the current rules.
                bool vanillaRow = vanilla || drop.m_prefab.GetComponent<ItemDrop>() == null;
                float chance, listMult;
                if (vanillaRow)
                {
                    // Vanilla multiplies the chance by the level multiplier, and the amount too
                    // unless the row is NotAmount or one-per-player. For example, chance 0.5 with
                    // vmult 3 hands 1.5 to DropsRate.
                    chance = drop.m_chance * (drop.m_levelMultiplier ? vmult : 1);
                    listMult = drop.m_levelMultiplier && !drop.m_levelMultiplierNotAmount && !drop.m_onePerPlayer
                        ? vmult : 1f;
                }
                else if (boss || CalvaTec.CharacterDrop_DropRates.IsFixed(item))
                {
                    // Boss rows and fixed items keep their base chance and an amount factor of 1
                    // at every star count.
                    chance = drop.m_chance;
                    listMult = 1f;
                }
                else
                {
                    // noItemMult replaces the configured item factor with 1, the state the
                    // fail-first checks compare against.
                    float itemMult = noItemMult ? 1f : CalvaTec.CharacterDrop_DropRates.ItemMultConfigured(creature, item);
                    if (CalvaTec.CharacterDrop_DropRates.IsRare(drop, rareBelow))
                    {
                        // Rare rows put both the star curve and item_mult on the chance, never on
                        // the amount. For example, chance 0.1 with RareFactor 2 and itemMult 0.8
                        // gives 0.16.
                        chance = drop.m_chance * CalvaTec.CharacterDrop_DropRates.RareFactor(stars) * itemMult;
                        listMult = 1f;
                    }
                    else
                    {
                        chance = drop.m_chance;
                        // Common rows keep the base chance and scale the amount by CommonFactor
                        // times itemMult. One-per-player rows are the exception and stay at x1.
                        listMult = drop.m_onePerPlayer ? 1f : CalvaTec.CharacterDrop_DropRates.CommonFactor(stars) * itemMult;
                    }
                }

                // f is the probability that this row fires on a call.
                float f = StarTestUtil.DropsRate(chance, worldMult);
                // The row adds f times its mean amount, with that amount scaled by listMult.
                mean += f * amount * listMult;
                miss *= 1f - f;
                // This is the variance of a row that fires with probability f and then drops a
                // scaled amount: f·E[X²]·L² − f²·E[X]²·L². It also adds an extra f·E[X]·L·0.25
                // term.
                var += f * amount2 * listMult * listMult + f * amount * listMult * 0.25f
                     - f * f * amount * amount * listMult * listMult;
            }

            // The variance is clamped at 0 before the square root, since float rounding can leave
            // it slightly negative.
            share = 1f - miss;
            sd = Mathf.Sqrt(Mathf.Max(var, 0f));
        }

        // The first common (or rare) item drop of a creature's table that no
        // rule pins fixed, skipping meat, NeckTail, one-per-player rows and
        // rows whose amount min is below 1; null when it has none.
        static string FirstItem(CharacterDrop cd, bool rare)
        {
            // Rows are scanned in table order, so the same table always yields the same choice.
            float rareBelow = CalvaTec.CharacterDrop_DropRates.RareBelow;
            foreach (CharacterDrop.Drop drop in cd.m_drops)
            {
                // Rows with no prefab or no ItemDrop component are not items and are passed over.
                if (drop == null || drop.m_prefab == null || drop.m_prefab.GetComponent<ItemDrop>() == null)
                    continue;
                // Rows that can roll 0 and one-per-player rows are excluded; in those rows, amount
                // scaling cannot be seen in the mean.
                if (drop.m_amountMin < 1 || drop.m_onePerPlayer) continue;
                string n = drop.m_prefab.name;
                // The Meat test ignores case and matches anywhere in the name; NeckTail is
                // excluded by exact name.
                if (n.IndexOf("Meat", StringComparison.OrdinalIgnoreCase) >= 0 || n == "NeckTail") continue;
                if (CalvaTec.CharacterDrop_DropRates.IsFixed(n)) continue;
                // Returns the first remaining row whose rarity matches the rare argument.
                if (CalvaTec.CharacterDrop_DropRates.IsRare(drop, rareBelow) == rare) return n;
            }
            return null;
        }

        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            // All checks need the local player, the scene, the zone system and the game instance;
            // without them one failing check is reported and nothing is changed.
            Player player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null || ZoneSystem.instance == null || Game.instance == null)
            {
                check(Name, false, "needs a loaded world with a player");
                yield break;
            }

            // Every change is put back in a finally, whatever happens.
            var pseudo = new Dictionary<int, int>(CharacterDrop.s_pseudoCounter);
            // Undo actions from StarTestUtil.Force collect here and are run in reverse order in
            // the finally.
            var restores = new List<Action>();
            var spawned = new List<GameObject>();
            // The previous god mode is remembered so the finally can restore it after the run
            // forces it on.
            bool godBefore = player.InGodMode();
            player.SetGodMode(true);
            try
            {
                // Forces drop_rates enabled for the whole run and keeps the action that undoes it.
                restores.Add(StarTestUtil.Force("drop_rates", "enabled", "true"));

                // Logs the configured curve: rare_below, the common and rare factors for 0 to 4
                // stars, and how many raid_drops rules exist.
                log(string.Concat(Name, ": rare_below ", N(CalvaTec.CharacterDrop_DropRates.RareBelow),
                    ", star_common_0..4 ", N(CalvaTec.CharacterDrop_DropRates.CommonFactor(0)), "/",
                    N(CalvaTec.CharacterDrop_DropRates.CommonFactor(1)), "/",
                    N(CalvaTec.CharacterDrop_DropRates.CommonFactor(2)), "/",
                    N(CalvaTec.CharacterDrop_DropRates.CommonFactor(3)), "/",
                    N(CalvaTec.CharacterDrop_DropRates.CommonFactor(4)), ", star_rare_0..4 ",
                    N(CalvaTec.CharacterDrop_DropRates.RareFactor(0)), "/",
                    N(CalvaTec.CharacterDrop_DropRates.RareFactor(1)), "/",
                    N(CalvaTec.CharacterDrop_DropRates.RareFactor(2)), "/",
                    N(CalvaTec.CharacterDrop_DropRates.RareFactor(3)), "/",
                    N(CalvaTec.CharacterDrop_DropRates.RareFactor(4)), ", [raid_drops] rules ",
                    PrireTo.Balance.Current.RaidDrops == null ? 0 : PrireTo.Balance.Current.RaidDrops.Count));

                // [raid_drops] holds no creature rules.
                check("stardrops: [raid_drops] is empty (raid thinning gone)",
                    PrireTo.Balance.Current.RaidDrops == null
                        || PrireTo.Balance.Current.RaidDrops.Count == 0,
                    string.Concat(PrireTo.Balance.Current.RaidDrops == null
                        ? 0 : PrireTo.Balance.Current.RaidDrops.Count, " creature rule(s)"));

                // Normal creatures: one rare and one common item, at every
                // level from 1 to 5.
                object[][] rows = new object[][]
                {
                    new object[] { "Troll", false, 1, 5, 1500 },
                    new object[] { "Skeleton", false, 1, 5, 1500 },
                    new object[] { "Boar", false, 1, 5, 1500 },
                    new object[] { "Troll", true, 1, 5, 3000 },
                    new object[] { "Greydwarf", true, 1, 5, 3000 },
                };
                // Each row is creature, rare flag, first level, last level and number of calls.
                // Rare rows use 3000 calls because a share is noisier than a mean amount.
                foreach (object[] row in rows)
                {
                    string creature = (string)row[0];
                    bool rare = (bool)row[1];
                    int lo = (int)row[2], hi = (int)row[3], calls = (int)row[4];
                    for (int st = lo; st <= hi; st++)
                    {
                        // Spawned high above the player and frozen, so the creature neither falls
                        // nor acts while it is sampled.
                        GameObject go = StarTestUtil.Spawn(creature,
                            player.transform.position + Vector3.up * 300f);
                        // A missing prefab skips the rest of that row's levels, not just this
                        // level.
                        if (go == null) { skip("stardrops " + creature, "no such prefab"); break; }
                        spawned.Add(go);
                        StarTestUtil.Freeze(go);

                        Character ch = go.GetComponent<Character>();
                        if (ch != null) ch.SetLevel(st);
                        // Two frames pass after SetLevel before the drop table is read.
                        yield return null;
                        yield return null;

                        CharacterDrop cd = go.GetComponent<CharacterDrop>();
                        // When the creature has no matching drop, it is reported as skipped and
                        // removed, and the remaining levels of the row are abandoned.
                        string item = cd != null ? FirstItem(cd, rare) : null;
                        if (item == null)
                        {
                            skip("stardrops " + creature + (rare ? " rare" : " common"), "no such drop in its table");
                            StarTestUtil.Kill(go);
                            break;
                        }

                        // Clearing the counter before Expect and Measure keeps earlier rolls from
                        // carrying into this sample.
                        CharacterDrop.s_pseudoCounter.Clear();
                        float mean, share, sd;
                        float vMean, vShare, vSd;
                        // Only the current-rules expectation is checked; the vanilla one appears
                        // in the message for comparison only.
                        StarDropsTest.Expect(cd, creature, item, st, false, false, out mean, out share, out sd);
                        StarDropsTest.Expect(cd, creature, item, st, true, false, out vMean, out vShare, out vSd);

                        Measured m = StarDropsTest.Measure(cd, item, calls);
                        // The label counts stars, one below the level, so level 5 prints as
                        // 4-star.
                        string label = (st - 1) + "-star";
                        if (rare)
                        {
                            // The share of drops over a large window is the
                            // statistic; the per-drop chance is the expectation.
                            float tol = Mathf.Max(
                                4f * Mathf.Sqrt(Mathf.Max(share * (1f - share), 0f) / calls),
                                Mathf.Max(0.12f * share, 0.006f));
                            // The tolerance is the larger of four binomial standard errors and 12%
                            // of the share, never under 0.006. For share 0.05 over 3000 calls,
                            // 4·√(0.0475/3000) ≈ 0.0159 beats 0.006, so 0.0159 is used.
                            check("stardrops " + creature + " " + label + " rare " + item
                                + ": chance x star_rare_" + (st - 1),
                                Mathf.Abs(m.Share - share) <= tol,
                                "dropped in " + N(100f * m.Share) + "% of " + calls + " calls, expected "
                                + N(100f * share) + "% +-" + N(100f * tol) + " (vanilla 1.0.20 "
                                + N(100f * vShare) + "%)");
                        }
                        else
                        {
                            // The tolerance is the larger of four standard errors of the mean and
                            // 5% of the mean. For sd 1.2 over 1500 calls that is about 0.124; with
                            // a mean of 3, 0.15 wins.
                            float tol = Mathf.Max(4f * sd / Mathf.Sqrt(calls), 0.05f * mean);
                            check("stardrops " + creature + " " + label + " common " + item
                                + ": amount x star_common_" + (st - 1),
                                Mathf.Abs(m.Mean - mean) <= tol,
                                "mean " + N(m.Mean) + " per call over " + calls + ", expected " + N(mean) + " +-"
                                + N(tol) + " (vanilla 1.0.20 " + N(vMean) + ")");
                        }

                        // Each creature is removed before the next level spawns, so only one is
                        // alive per case.
                        StarTestUtil.Kill(go);
                        yield return null;
                    }
                }

                // A fixed item (TrophyDeer, a boss-summon item) keeps its base
                // chance at 0 and 4 stars instead of following the rare curve.
                foreach (int st in new int[] { 1, 5 })
                {
                    // Deer is checked at levels 1 and 5, the 0-star and 4-star ends of the curve.
                    GameObject deer = StarTestUtil.Spawn("Deer",
                        player.transform.position + Vector3.up * 300f);
                    if (deer == null) { skip("stardrops fixed", "no Deer"); break; }
                    spawned.Add(deer);
                    StarTestUtil.Freeze(deer);
                    Character ch = deer.GetComponent<Character>();
                    if (ch != null) ch.SetLevel(st);
                    yield return null;
                    yield return null;

                    CharacterDrop cd = deer.GetComponent<CharacterDrop>();
                    float chance = 0f;
                    // The chance comes from the last TrophyDeer row found, or stays 0 if the table
                    // has none.
                    foreach (CharacterDrop.Drop drop in cd.m_drops)
                        if (drop != null && drop.m_prefab != null && drop.m_prefab.name == "TrophyDeer")
                            chance = drop.m_chance;

                    CharacterDrop.s_pseudoCounter.Clear();
                    Measured m = StarDropsTest.Measure(cd, "TrophyDeer", 3000);
                    bool worldMult = ZoneSystem.instance.GetGlobalKey(GlobalKeys.PowerUp);
                    // baseRate is the expectation. curveRate, what the rare curve would give, is
                    // printed only to show the two are apart.
                    float baseRate = StarTestUtil.DropsRate(chance, worldMult);
                    float curveRate = StarTestUtil.DropsRate(
                        chance * CalvaTec.CharacterDrop_DropRates.RareFactor(st - 1), worldMult);
                    float tol = Mathf.Max(
                        4f * Mathf.Sqrt(Mathf.Max(baseRate * (1f - baseRate), 0f) / 3000f),
                        Mathf.Max(0.12f * baseRate, 0.006f));
                    // Besides matching the base rate, the check requires that TrophyDeer is itself
                    // reported as fixed.
                    check("stardrops Deer " + (st - 1) + "-star fixed TrophyDeer (boss-summon item) = its base chance",
                        CalvaTec.CharacterDrop_DropRates.IsFixed("TrophyDeer") && Mathf.Abs(m.Share - baseRate) <= tol,
                        "dropped in " + N(100f * m.Share) + "% of 3000, expected base " + N(100f * baseRate)
                        + "% +-" + N(100f * tol) + " (the rare curve would give " + N(100f * curveRate) + "%)");
                    // Removes the deer before the next level, or before the boss case once both
                    // levels are done.
                    StarTestUtil.Kill(deer);
                }
                yield return null;

                // A 4-star Eikthyr: every boss drop averages the unscaled base
                // table, on the base chances.
                {
                    // Eikthyr is set to level 5, a 4-star boss.
                    GameObject boss = StarTestUtil.Spawn("Eikthyr",
                        player.transform.position + Vector3.up * 300f);
                    if (boss == null) skip("stardrops boss", "no Eikthyr");
                    else
                    {
                        spawned.Add(boss);
                        StarTestUtil.Freeze(boss);
                        Character ch = boss.GetComponent<Character>();
                        if (ch != null) ch.SetLevel(5);
                        yield return null;
                        yield return null;

                        CharacterDrop cd = boss.GetComponent<CharacterDrop>();
                        var report = new List<string>();
                        // ok starts false when the boss has no drop table or an empty one.
                        bool ok = cd != null && cd.m_drops.Count > 0;
                        // 400 full drop-list calls are tallied by item name into counts, summing
                        // amounts.
                        const int n = 400;
                        Dictionary<string, int> counts = new Dictionary<string, int>();
                        for (int i = 0; i < n; i++)
                            foreach (KeyValuePair<GameObject, int> kv in cd.GenerateDropList())
                            {
                                int cur;
                                counts.TryGetValue(kv.Key.name, out cur);
                                counts[kv.Key.name] = cur + kv.Value;
                            }
                        // Each item is checked once, even when several rows share its prefab,
                        // because Expect already sums all of its rows.
                        HashSet<string> distinct = new HashSet<string>();
                        foreach (CharacterDrop.Drop drop in cd.m_drops)
                            if (drop != null && drop.m_prefab != null) distinct.Add(drop.m_prefab.name);
                        foreach (string item in distinct)
                        {
                            float mean, share, sd;
                            float vMean, vShare, vSd;
                            // The expectation is vanilla at level 1, the unscaled base table; the
                            // vanilla level-5 figure only goes into the report.
                            StarDropsTest.Expect(cd, "Eikthyr", item, 1, true, false, out mean, out share, out sd);
                            StarDropsTest.Expect(cd, "Eikthyr", item, 5, true, false, out vMean, out vShare, out vSd);
                            int c;
                            counts.TryGetValue(item, out c);
                            float drawn = c / (float)n;
                            // The floor is at least 0.02 per call, so items with small means are
                            // not held to an unreachable margin.
                            float tol = Mathf.Max(4f * sd / Mathf.Sqrt(n), Mathf.Max(0.05f * mean, 0.02f));
                            if (Mathf.Abs(drawn - mean) > tol) ok = false;
                            report.Add(item + " " + N(drawn) + " (base " + N(mean) + ", vanilla 4-star " + N(vMean) + ")");
                        }

                        // Passing also needs the boss still at level 5, so the samples were really
                        // taken at 4 stars.
                        check("stardrops Eikthyr 4-star: every boss drop = the base table (no star effect)",
                            ok && ch != null && ch.GetLevel() == 5,
                            string.Concat("level ", ch != null ? ch.GetLevel() : 0, "; ", string.Join("; ", report.ToArray())));
                        StarTestUtil.Kill(boss);
                    }
                    yield return null;
                }

                // A 0-star Surtling: SurtlingCore takes item_mult (expected at
                // 0.8) exactly once.
                {
                    // Surtling at level 1 is the 0-star case, where only item_mult can change
                    // SurtlingCore.
                    GameObject surt = StarTestUtil.Spawn("Surtling",
                        player.transform.position + Vector3.up * 300f);
                    if (surt == null) skip("stardrops Surtling", "no Surtling");
                    else
                    {
                        spawned.Add(surt);
                        StarTestUtil.Freeze(surt);
                        Character ch = surt.GetComponent<Character>();
                        if (ch != null) ch.SetLevel(1);
                        yield return null;
                        yield return null;

                        CharacterDrop cd = surt.GetComponent<CharacterDrop>();
                        float mean, share, sd;
                        // The same rows are priced twice: once with the configured item_mult and
                        // once with it replaced by 1.
                        StarDropsTest.Expect(cd, "Surtling", "SurtlingCore", 1, false, false, out mean, out share, out sd);
                        float mean1, share1, sd1;
                        StarDropsTest.Expect(cd, "Surtling", "SurtlingCore", 1, false, true, out mean1, out share1, out sd1);

                        CharacterDrop.s_pseudoCounter.Clear();
                        Measured m = StarDropsTest.Measure(cd, "SurtlingCore", 6000);
                        // Core counts are tested over 6000 calls with a floor of 4% of the mean.
                        float tol = Mathf.Max(4f * sd / Mathf.Sqrt(6000f), 0.04f * mean);
                        float itemMult = CalvaTec.CharacterDrop_DropRates.ItemMultConfigured("Surtling", "SurtlingCore");
                        // Passing also needs the configured item_mult to be 0.8 within 0.001, so a
                        // different configuration fails here rather than passing unnoticed.
                        check("stardrops Surtling 0-star SurtlingCore x item_mult " + N(itemMult),
                            Mathf.Abs(m.Mean - mean) <= tol && Mathf.Abs(itemMult - 0.8f) < 0.001f,
                            "mean " + N(m.Mean) + " per call over 6000, expected " + N(mean) + " +-" + N(tol)
                            + " (without item_mult " + N(mean1) + ")");

                        // The fail-first: the same measurement with item_mult
                        // ignored at star 0 is x1, distinguishable from x0.8.
                        CalvaTec.CharacterDrop_DropRates.TestNoItemMult = true;
                        // The flag is set just before this try; the finally clears it even if
                        // Measure throws, so later cases run with item_mult applied.
                        Measured m1;
                        try
                        {
                            CharacterDrop.s_pseudoCounter.Clear();
                            m1 = StarDropsTest.Measure(cd, "SurtlingCore", 6000);
                        }
                        finally { CalvaTec.CharacterDrop_DropRates.TestNoItemMult = false; }
                        // Passing needs the flagged run to match the x1 expectation and to fall
                        // outside the x0.8 tolerance, so the flag must visibly change the result.
                        check("stardrops Surtling FAIL-FIRST item_mult ignored: SurtlingCore follows x1 (and"
                            + " differs from x0.8)",
                            Mathf.Abs(m1.Mean - mean1) <= Mathf.Max(4f * sd1 / Mathf.Sqrt(6000f), 0.04f * mean1)
                            && Mathf.Abs(m1.Mean - mean) > tol,
                            "mean " + N(m1.Mean) + ", x1 expectation " + N(mean1) + ", x0.8 " + N(mean));

                        StarTestUtil.Kill(surt);
                    }
                    yield return null;
                }

                // Fail-first with [drop_rates] enabled = false: a 2-star
                // Troll's common drop is vanilla again, apart from the curve.
                {
                    // Troll at level 3 is the 2-star case.
                    GameObject troll = StarTestUtil.Spawn("Troll",
                        player.transform.position + Vector3.up * 300f);
                    if (troll != null)
                    {
                        spawned.Add(troll);
                        StarTestUtil.Freeze(troll);
                        Character ch = troll.GetComponent<Character>();
                        if (ch != null) ch.SetLevel(3);
                        yield return null;
                        yield return null;

                        CharacterDrop cd = troll.GetComponent<CharacterDrop>();
                        string common = FirstItem(cd, false);
                        if (common == null)
                        {
                            skip("stardrops fail-first", "Troll has no common drop");
                        }
                        else
                        {
                            float starMean, starShare, starSd, noneMean, noneShare, noneSd;
                            // Both expectations are taken while drop_rates is still enabled:
                            // starMean under the curve and noneMean under vanilla rules.
                            StarDropsTest.Expect(cd, "Troll", common, 3, false, false, out starMean, out starShare, out starSd);
                            StarDropsTest.Expect(cd, "Troll", common, 3, true, false, out noneMean, out noneShare, out noneSd);

                            // Only this one measurement runs with drop_rates disabled; rest() puts
                            // the value back even if Measure throws.
                            Action rest = StarTestUtil.Force("drop_rates", "enabled", "false");
                            Measured m;
                            try
                            {
                                CharacterDrop.s_pseudoCounter.Clear();
                                m = StarDropsTest.Measure(cd, common, 1500);
                            }
                            finally { rest(); }

                            // The tolerance comes from the vanilla spread, since vanilla is what
                            // the disabled state is expected to show.
                            float tol = Mathf.Max(4f * noneSd / Mathf.Sqrt(1500f), 0.05f * noneMean);
                            // The check also requires the vanilla and curve expectations to differ
                            // by more than the tolerance; otherwise the measurement could not tell
                            // them apart.
                            check("stardrops FAIL-FIRST [drop_rates] enabled = false: a 2-star Troll's " + common
                                + " is vanilla 1.0.20 (not the curve)",
                                Mathf.Abs(m.Mean - noneMean) <= tol && Mathf.Abs(noneMean - starMean) > tol,
                                "mean " + N(m.Mean) + ", vanilla " + N(noneMean) + " +-" + N(tol)
                                + ", the curve " + N(starMean));
                        }
                        StarTestUtil.Kill(troll);
                    }
                    yield return null;
                }

                // A tamed and a raid 2-star Boar drop their first common item
                // as the curve's amount, raid_star_cut applying to the raid
                // spawn alone.
                string[] races = new string[] { "tamed", "raid" };
                // A tamed Boar and a raid Boar are each checked at level 3, the 2-star case.
                foreach (string kind in races)
                {
                    GameObject animal = StarTestUtil.Spawn("Boar",
                        player.transform.position + Vector3.up * 300f);
                    // A missing Boar prefab ends both cases without a check or skip message.
                    if (animal == null) break;
                    spawned.Add(animal);
                    StarTestUtil.Freeze(animal);
                    Character ch = animal.GetComponent<Character>();
                    if (ch != null) ch.SetLevel(3);
                    // One frame passes after SetLevel and two more after the tamed or raid flag is
                    // set, before anything is read.
                    yield return null;

                    if (kind == "tamed")
                    {
                        if (ch != null) ch.SetTamed(true);
                    }
                    else
                    {
                        MonsterAI ai = animal.GetComponent<MonsterAI>();
                        if (ai != null) ai.SetEventCreature(true);
                    }
                    yield return null;
                    yield return null;

                    // The tamed case reads IsTamed; the raid case asks CharacterDrop_RaidDrops
                    // whether the animal counts as a raid creature.
                    bool flagged = kind == "tamed" ? ch != null && ch.IsTamed()
                        : CalvaTec.CharacterDrop_RaidDrops.IsRaidCreature(animal);
                    CharacterDrop cd = animal.GetComponent<CharacterDrop>();
                    string item = FirstItem(cd, false);
                    // An unflagged animal or one with no common item is reported as a failed
                    // check, not a skip, and the loop moves to the next kind.
                    if (!flagged || item == null)
                    {
                        check("stardrops " + kind + " Boar", false, "precondition: " + kind + " "
                            + flagged + ", common item " + (item ?? "none"));
                        StarTestUtil.Kill(animal);
                        continue;
                    }

                    float mean, share, sd;
                    float vMean, vShare, vSd;
                    StarDropsTest.Expect(cd, "Boar", item, 3, false, false, out mean, out share, out sd);
                    StarDropsTest.Expect(cd, "Boar", item, 3, true, false, out vMean, out vShare, out vSd);
                    if (kind != "tamed")
                    {
                        // For the raid Boar, RaidCut for 2 stars scales both the expected mean and
                        // its deviation. The tamed Boar is expected to follow the plain curve.
                        float c = CalvaTec.CharacterDrop_DropRates.RaidCut(2);
                        mean *= c;
                        sd *= c;
                    }
                    CharacterDrop.s_pseudoCounter.Clear();
                    Measured m = StarDropsTest.Measure(cd, item, 1500);
                    // Same rule as the other common checks: four standard errors over 1500 calls
                    // or 5% of the mean.
                    float tol = Mathf.Max(4f * sd / Mathf.Sqrt(1500f), 0.05f * mean);
                    check("stardrops " + kind + " 2-star Boar " + item + " follows the curve (x star_common_2"
                        + (kind != "tamed" ? " x raid_star_cut for 2 stars" : "") + ")",
                        Mathf.Abs(m.Mean - mean) <= tol, "mean " + N(m.Mean) + ", expected " + N(mean)
                        + " +-" + N(tol) + " (vanilla " + N(vMean) + ")");
                    StarTestUtil.Kill(animal);
                }
            }
            finally
            {
                // Undo actions run newest first, and each one's exception is swallowed so the rest
                // still run.
                for (int i = restores.Count - 1; i >= 0; i--)
                {
                    try { restores[i](); } catch (Exception) { }
                }
                // The item_mult test flag is cleared again here in case the run stopped between
                // setting and clearing it.
                CalvaTec.CharacterDrop_DropRates.TestNoItemMult = false;
                // The counter is cleared and then refilled from the snapshot, which drops every
                // key added during the run.
                CharacterDrop.s_pseudoCounter.Clear();
                foreach (KeyValuePair<int, int> kv in pseudo) CharacterDrop.s_pseudoCounter[kv.Key] = kv.Value;
                // Every object spawned in the run is passed to Kill, including ones already killed
                // in the body.
                foreach (GameObject go in spawned) StarTestUtil.Kill(go);
                // God mode is restored only when the same player is still the local player.
                if (player != null && Player.m_localPlayer == player) player.SetGodMode(godBefore);
            }
        }
    }
}
