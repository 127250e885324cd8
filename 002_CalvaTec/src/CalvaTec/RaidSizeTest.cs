/*
 * Exercises RaidSize and WarStars in a loaded world as two coroutines that report through the
 * caller's log, check and skip callbacks. Run checks the counting methods and the factor table on
 * fixed numbers and logs every raid's size. It then spawns a boar while a dummy raid stands in as
 * the active event, checks the stamp, and compares the boar's seeded drops with the size factor on
 * and off. RunWar finds a war raid whose sides have differing star rules and spawns each
 * non-captain side with star rolls forced, once with war_even_stars off and once on. Both set test
 * overrides on RaidSize, WarStars, StarCore and CharacterDrop_DropRates and clear them in finally
 * blocks, so an early exit leaves the config in charge again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using PrireTo;
using TalsaVan;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace CalvaTec
{
    // Run     - size counting and the factor table, every raid's size and factor, the stamp
    //           on a spawned raid creature and its drops with the factor on and off
    // RunWar  - a war raid's sides spawned with every star roll forced, war_even_stars off and on
    internal static class RaidSizeTest
    {
        /// <summary>
        /// SpawnSystem.Spawn is reached through reflection with its (SpawnData, Vector3, bool)
        /// overload; SpawnOne always passes true as the bool.
        /// </summary>
        static readonly MethodInfo s_ssSpawn = AccessTools.Method(typeof(SpawnSystem), "Spawn",
            new[] { typeof(SpawnSystem.SpawnData), typeof(Vector3), typeof(bool) });
        /// <summary>
        /// The static list of spawn systems read by FindSpawnSystem; if this field isn't found it
        /// is null and the scene search is used instead.
        /// </summary>
        static readonly FieldInfo s_ssInstances = AccessTools.Field(typeof(SpawnSystem), "m_instances");

        static string N(float f) { return RaidSize.N(f); }

        /// <summary>
        /// Builds a throwaway spawn block, enabled day and night so RaidSize.Counts includes it;
        /// max is the cap, gmin and gmax the group range, chance a percent, e.g. chance 80 gives a
        /// fill of 0.8 in first_tick counting.
        /// </summary>
        static SpawnSystem.SpawnData Block(string prefab, int max, int gmin, int gmax, float chance, int minL, int maxL)
        {
            SpawnSystem.SpawnData d = new SpawnSystem.SpawnData();
            d.m_name = "zalnenex_test_" + prefab;
            d.m_enabled = true;
            // An unknown prefab name leaves m_prefab null, and RaidSize.Counts then skips the
            // block.
            d.m_prefab = ZNetScene.instance.GetPrefab(prefab);
            d.m_maxSpawned = max;
            d.m_groupSizeMin = gmin;
            d.m_groupSizeMax = gmax;
            d.m_spawnChance = chance;
            d.m_minLevel = minL;
            d.m_maxLevel = maxL;
            d.m_overrideLevelupChance = -1f;
            d.m_spawnAtDay = true;
            d.m_spawnAtNight = true;
            d.m_huntPlayer = false;
            return d;
        }

        static SpawnSystem FindSpawnSystem()
        {
            List<SpawnSystem> inst = s_ssInstances != null ? s_ssInstances.GetValue(null) as List<SpawnSystem> : null;
            // Prefers the first registered instance and falls back to a search of the loaded
            // scene; null when neither finds one, which both runners treat as a skip.
            return (inst != null && inst.Count > 0) ? inst[0] : UnityEngine.Object.FindAnyObjectByType<SpawnSystem>();
        }

        /// <summary>
        /// Returns the creature the block spawned, found by diffing the character list around the
        /// call: every newcomer is frozen, the first whose prefab name matches the block's is kept,
        /// every other newcomer, e.g. further group members, is killed; null if none matches.
        /// </summary>
        internal static Character SpawnOne(SpawnSystem ss, SpawnSystem.SpawnData d, Vector3 pos)
        {
            // The snapshot must be taken before the spawn call, since only characters absent from
            // it count as new.
            HashSet<Character> before = new HashSet<Character>(Character.GetAllCharacters());
            s_ssSpawn.Invoke(ss, new object[] { d, pos, true });
            Character newbie = null;
            // Iterates a copy of the live list, so the loop is unaffected by the kills it makes.
            foreach (Character c in new List<Character>(Character.GetAllCharacters()))
            {
                if (c == null || before.Contains(c)) continue;
                StarTestUtil.Freeze(c.gameObject);
                if (newbie == null && Utils.GetPrefabName(c.gameObject) == d.m_prefab.name)
                    newbie = c;
                else
                    StarTestUtil.Kill(c.gameObject);
            }
            return newbie;
        }

        // items dropped over the given kills from a fixed seed, with the random state restored afterwards
        static int Sum(CharacterDrop cd, int seed, int kills)
        {
            // Restoring Random.state keeps the fixed seed out of the game's later rolls, and the
            // finally restores it even if GenerateDropList throws.
            Random.State keep = Random.state;
            int items = 0;
            try
            {
                // Both calls with seed 4242 replay the same roll sequence, so the off and on runs
                // start from the same rolls.
                Random.InitState(seed);
                for (int i = 0; i < kills; i++)
                    foreach (KeyValuePair<GameObject, int> kv in cd.GenerateDropList())
                        items += kv.Value;
            }
            finally { Random.state = keep; }
            return items;
        }

        static string Describe(Dictionary<string, int> d)
        {
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, int> kv in d) parts.Add(kv.Key + " L" + kv.Value);
            // e.g. Greydwarf at level 2 and Boar at level 1 give "Greydwarf L2, Boar L1".
            return parts.Count == 0 ? "none spawned" : string.Join(", ", parts.ToArray());
        }

        // ---------------------------------------------------------------
        // raid size: counting, factor, stamp and drops
        // ---------------------------------------------------------------

        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check,
            Action<string, string> skip)
        {
            Player p = Player.m_localPlayer;
            if (p == null || ZNetScene.instance == null || RandEventSystem.instance == null)
            {
                skip("raidsize", "needs a loaded world");
                yield break;
            }
            // The factor check below assumes base 6, step 0.04 and floor 0.2, so this line shows
            // the config it ran against.
            log("raidsize: raid_size_count " + RaidSize.Method +
                ", base " + N(BalanceExtra.Num(RaidSize.Sec, "raid_size_base", 6f)) +
                ", step " + N(BalanceExtra.Num(RaidSize.Sec, "raid_size_step", 0.04f)) +
                ", floor " + N(BalanceExtra.Num(RaidSize.Sec, "raid_size_floor", 0.2f)));

            // counting methods on a throwaway list
            List<SpawnSystem.SpawnData> horde = new List<SpawnSystem.SpawnData>();
            horde.Add(Block("Greydwarf", 12, 2, 4, 100f, 1, 3));
            horde.Add(Block("Greyling", 8, 2, 3, 80f, 1, 1));
            horde.Add(Block("Greydwarf_Elite", 2, 1, 1, 60f, 1, 1));
            // first_tick trace: Greydwarf adds 3 per tick (mean of 2..4, fill 1) until the running
            // total meets its cap, 3, 6, 9, 12; the Greyling and elite loops stop at once since
            // the total 12 already meets their caps of 8 and 2, so 12.
            int tick = RaidSize.Count(horde, "first_tick");
            // max_sum adds the caps, 12 + 8 + 2 = 22.
            int stream = RaidSize.Count(horde, "max_sum");
            // first_groups adds the mean groups 3 + 2.5 + 1 = 6.5, which Mathf.RoundToInt rounds
            // to the even 6.
            int wave = RaidSize.Count(horde, "first_groups");
            check("raidsize: Horde_T0's list - first_tick 12, max_sum 22, first_groups 6",
                tick == 12 && stream == 22 && wave == 6,
                tick + " / " + stream + " / " + wave);
            // With base 6 and step 0.04 the factor is 1 + 0.04 × (6 − size): size 1 gives 1.2,
            // under the 1.24 ceiling, 12 gives 0.76, 26 lands exactly on the 0.2 floor, and 40's
            // −0.36 is clamped up to 0.2.
            check("raidsize: factor table - size 1 x1.2, 6 x1, 12 x0.76, 26 x0.2 (floor), 40 x0.2",
                Mathf.Abs(RaidSize.Factor(1) - 1.2f) < 0.001f && Mathf.Abs(RaidSize.Factor(6) - 1f) < 0.001f &&
                Mathf.Abs(RaidSize.Factor(12) - 0.76f) < 0.001f && Mathf.Abs(RaidSize.Factor(26) - 0.2f) < 0.001f &&
                Mathf.Abs(RaidSize.Factor(40) - 0.2f) < 0.001f,
                N(RaidSize.Factor(1)) + " / " + N(RaidSize.Factor(6)) + " / " + N(RaidSize.Factor(12)) +
                    " / " + N(RaidSize.Factor(26)) + " / " + N(RaidSize.Factor(40)));

            int listed = 0;
            // Disabled and non-random raids are listed too, only marked, so the log covers the
            // whole table.
            foreach (RandomEvent ev in RandEventSystem.instance.m_events)
            {
                if (ev == null) continue;
                listed++;
                int c = RaidSize.Count(ev);
                log("raidsize | " + ev.m_name + (ev.m_enabled ? "" : " (disabled)") +
                    (ev.m_random ? "" : " (not random)") + ": initial " + c +
                    " (max_sum " + RaidSize.Count(ev.m_spawn, "max_sum") + ") -> loot x" +
                    N(RaidSize.Factor(c)) + (WarStars.IsWar(ev.m_name) ? " [war raid]" : ""));
            }
            check("raidsize: raids listed", listed > 0, listed + " raid(s) in RandEventSystem.m_events");
            yield return null;

            SpawnSystem ss = FindSpawnSystem();
            if (ss == null)
            {
                skip("raidsize stamp/drops", "no SpawnSystem in the scene");
                yield break;
            }
            // a dummy raid with a single boar block stands in as the active raid
            RandomEvent dummy = new RandomEvent();
            dummy.m_name = "zalnenex_raidsize_test";
            dummy.m_spawn = new List<SpawnSystem.SpawnData>();
            // The lone block has cap 2, groups of 1 and chance 100, so first_tick counts 1 then 2
            // and stops at the cap; max_sum also gives 2.
            dummy.m_spawn.Add(Block("Boar", 2, 1, 1, 100f, 1, 1));
            Character boar = null;
            // Read so the finally can put god mode back as it was found.
            bool godWas = p.InGodMode();
            try
            {
                // the stamp goes to whichever creature SetEventCreature registers while the dummy runs
                RaidSize.TestEvent = dummy;
                Vector3 pos = p.transform.position + p.transform.forward * 8f + Vector3.up;
                boar = SpawnOne(ss, dummy.m_spawn[0], pos);
                yield return null;
                ZNetView newView = boar != null ? boar.GetComponent<ZNetView>() : null;
                // −1 marks a missing or invalid net view, apart from 0, which means the creature
                // carries no stamp.
                int znv = newView != null && newView.IsValid() ? newView.GetZDO().GetInt(RaidSize.SizeKey, 0) : -1;
                check("raidsize: a raid spawn is stamped with its raid's initial count (2)",
                    znv == 2, "zalnenex_raidsize " + znv);
                // Cleared right after the stamp check so nothing after it sees the dummy as the
                // active raid.
                RaidSize.TestEvent = null;

                if (boar == null) yield break;
                CharacterDrop cd = boar.GetComponent<CharacterDrop>();
                if (cd == null)
                {
                    skip("raidsize drops", "Boar has no CharacterDrop");
                    yield break;
                }
                // TestSize 12 makes RaidSize.LootFactor return Factor(12) whatever the boar's
                // stamp says.
                CharacterDrop_DropRates.TestRaid = true;
                RaidSize.TestSize = 12;
                // With step forced to 0, Factor returns 1 for any size, so the first run is the
                // baseline; undo restores the configured step before the second run.
                Action undo = StarTestUtil.Force(RaidSize.Sec, "raid_size_step", "0");
                int off;
                int on;
                try
                {
                    off = Sum(cd, 4242, 300);
                    undo();
                    on = Sum(cd, 4242, 300);
                }
                finally
                {
                    RaidSize.TestSize = -1;
                    CharacterDrop_DropRates.TestRaid = false;
                }
                // Computed after undo, so it uses the configured step; under defaults it is 0.76,
                // e.g. 300 items off would be expected near 228 on.
                float want = RaidSize.Factor(12);
                // A zero baseline yields a ratio of 0 and fails the check instead of dividing by
                // zero.
                float got = off > 0 ? (float)on / off : 0f;
                check("raidsize: fail-first - drops of a size-12 raid boar x" + N(want) + " vs the factor off",
                    off > 0 && Mathf.Abs(got - want) < 0.08f,
                    "items over 300 seeded kills: off " + off + ", on " + on + " (ratio " + N(got) + ")");
            }
            finally
            {
                // Repeats the resets so a yield break or exception anywhere in the try leaves no
                // override set and the boar removed.
                RaidSize.TestEvent = null;
                RaidSize.TestSize = -1;
                CharacterDrop_DropRates.TestRaid = false;
                if (boar != null) StarTestUtil.Kill(boar.gameObject);
                p.SetGodMode(godWas);
            }
        }

        // ---------------------------------------------------------------
        // war stars: every side of a war raid gets the lead's star rules
        // ---------------------------------------------------------------

        internal static IEnumerator RunWar(Action<string> log, Func<string, bool, string, bool> check,
            Action<string, string> skip)
        {
            Player p = Player.m_localPlayer;
            if (p == null || ZNetScene.instance == null || RandEventSystem.instance == null)
            {
                skip("warstars", "needs a loaded world");
                yield break;
            }
            StarCfg cfg = StarCore.Cfg();
            if (!cfg.Enabled) { skip("warstars", "[star_scaling] enabled = false"); yield break; }
            Vector3 pos = p.transform.position + p.transform.forward * 8f + Vector3.up;

            RandomEvent raid = null;
            int wars = 0;
            foreach (RandomEvent ev in RandEventSystem.instance.m_events)
            {
                // Only raids named in [star_scaling] war_raids count, matched case-insensitively.
                if (ev == null || !WarStars.IsWar(ev.m_name)) continue;
                wars++;
                SpawnSystem.SpawnData lead = WarStars.Lead(ev.m_spawn);
                List<string> rows = new List<string>();
                bool diverges = false;
                // The lead's own rule is what war_even_stars hands every non-captain side; null
                // when the raid has no lead.
                WarStars.Rule mine = lead != null ? WarStars.Own(cfg, lead, pos) : null;
                foreach (SpawnSystem.SpawnData d in ev.m_spawn)
                {
                    if (d == null || !d.m_enabled || d.m_prefab == null) continue;
                    WarStars.Rule o = WarStars.Own(cfg, d, pos);
                    rows.Add(Utils.GetPrefabName(d.m_prefab) + " L" + o.Min + "-" + o.Max + " +" + N(o.Bonus) + "%");
                    // A side diverges when its Min or Max differs from the lead's or its Bonus
                    // differs by more than 0.01.
                    if (mine != null && (o.Max != mine.Max || o.Min != mine.Min ||
                                         Mathf.Abs(o.Bonus - mine.Bonus) > 0.01f))
                        diverges = true;
                }
                log("warstars | " + ev.m_name + ": own rules " + string.Join(", ", rows.ToArray()) +
                    (mine != null ? " -> all as " + mine.From + " L" + mine.Min + "-" + mine.Max + " +" + N(mine.Bonus) + "%" : ""));
                // The first war raid with at least two blocks and a diverging side is picked; if
                // all sides already match at this spot, turning the option on could change
                // nothing, so that is a skip.
                if (raid == null && diverges && ev.m_spawn.Count >= 2) raid = ev;
            }
            check("warstars: war raids from [star_scaling] war_raids found among this world's raids",
                wars > 0, wars + " war raid(s)");
            if (raid == null) { skip("warstars spawns", "no war raid whose sides' own rules differ here (they may all match at this spot)"); yield break; }

            SpawnSystem ss = FindSpawnSystem();
            if (ss == null) { skip("warstars spawns", "no SpawnSystem"); yield break; }

            bool godWas = p.InGodMode();
            p.SetGodMode(true);
            List<Character> spawned = new List<Character>();
            try
            {
                // Makes the war raid the active event that WarStars.TryApply reads;
                // TestForceChance 100 forces every star roll.
                RaidSize.TestEvent = raid;
                StarCore.TestForceChance = 100f;
                Dictionary<string, int>[] byMode = new Dictionary<string, int>[] {
                    new Dictionary<string, int>(), new Dictionary<string, int>() };
                // Pass 0 forces war_even_stars off, pass 1 on.
                for (int mode = 0; mode < 2; mode++)
                {
                    WarStars.TestOn = mode;
                    foreach (SpawnSystem.SpawnData d in raid.m_spawn)
                    {
                        // Captains are skipped because WarStars.For never gives them the lead's
                        // rule.
                        if (d == null || !d.m_enabled || d.m_prefab == null || WarStars.IsCaptain(d)) continue;
                        Character c = SpawnOne(ss, d, pos);
                        if (c == null) continue;
                        // Keyed by prefab name, so two blocks of one prefab keep only the later
                        // level.
                        byMode[mode][d.m_prefab.name] = c.GetLevel();
                        spawned.Add(c);
                    }
                    // one frame per pass
                    yield return null;
                }
                // off: the sides' levels differ; on: every side has the same level
                List<int> offL = new List<int>(byMode[0].Values), onL = new List<int>(byMode[1].Values);
                // Off passes when at least two sides spawned and some level differs from the
                // first.
                bool mixedOff = offL.Count >= 2 && offL.Exists(delegate (int x) { return x != offL[0]; });
                // On passes when at least two sides spawned and every level equals the first; e.g.
                // levels 3, 3, 3 pass and 3, 2 fail.
                bool mixedOn = onL.Count >= 2 && !onL.Exists(delegate (int x) { return x != onL[0]; });
                log("warstars: " + raid.m_name + " with every star roll forced: off " + Describe(byMode[0]) +
                    " / on " + Describe(byMode[1]));
                check("warstars: fail-first - war_even_stars OFF: the sides top out at different levels",
                    mixedOff, Describe(byMode[0]));
                check("warstars: war_even_stars ON: every side tops out at the lead's level",
                    mixedOn, Describe(byMode[1]));
            }
            finally
            {
                RaidSize.TestEvent = null;
                // −1 hands both switches back to the config.
                WarStars.TestOn = -1;
                StarCore.TestForceChance = -1f;
                // Kills every creature from both passes, including those of a pass cut short.
                foreach (Character c in spawned) if (c != null) StarTestUtil.Kill(c.gameObject);
                p.SetGodMode(godWas);
            }
        }
    }
}
