/*
 * Runs in-game test steps as hand-built enumerators, each advanced by repeated MoveNext calls,
 * with the yielded Current handed back between steps. DropsRun spawns each named creature at
 * levels 1 to 3 above the local player. For each one it computes per-item drop chances under four
 * rules, samples the drop list many times, and checks the observed rate against the expected rule
 * inside a statistical band. HearthDumpRun places and fuels a hearth, hooks WearNTear.RPC_Damage
 * through Harmony, puts the player on it with god and ghost mode off, and logs up to ten health
 * samples. PieceDumpRun logs one piece prefab's tables, recipe and materials in a single call. In
 * the two multi-step runs, the integer state both picks the next step and records what is held, so
 * Dispose, which MoveNext also calls on an exception, knows what to undo.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SelvaVo
{
    internal static partial class AutoTest
    {
        // Drops: 2000 calls per creature and star by default, with a 4-sigma band on the
        // observed drop percent. Each result is set against the expected rule, the 1.0.17
        // rule, the stacked rule and vanilla 1.0.20.
        private sealed partial class DropsRun : IEnumerator<object>, IEnumerator, IDisposable
        {
            // The state of the "drops" step (see the MoveNext below).
            public string[] args;
            /// <summary>
            /// Value returned by both Current properties; every yielding step in this run sets it
            /// to null.
            /// </summary>
            private object current;
            /// <summary>
            /// 0 starts a run and -1 means finished with nothing held. 2 means the pseudo counters
            /// are saved, 4 means the name enumerator is also open, and 5 means a creature is
            /// alive. 6 and 7 are the two yields after a spawn, and 10 is a pause inside the
            /// trials. KillCreature, DisposeNames and RestoreDropState step it down to 4, 2 and -1.
            /// </summary>
            private int state;
            private Player player;
            /// <summary>
            /// callIndex counts DropsOnce calls for the current creature and level and survives the
            /// yields; level runs 1 to 3, and levelMultiplier is 1, 2 or 4 for those levels.
            /// </summary>
            private int callCount, level, levelMultiplier, callIndex;
            private List<string> creatureNames, tableLines;
            private bool noPseudoDrops, exemptCreature, stackTrophyStars;
            /// <summary>
            /// Copy of CharacterDrop.s_pseudoCounter taken in Begin and written back by
            /// RestoreDropState, so the run leaves the counters as it found them.
            /// </summary>
            private Dictionary<int, int> savedPseudoCounters;
            private string creatureName, starLabel, summonItems, dropError;
            private GameObject creature;
            private Character character;
            private CharacterDrop characterDrop;
            private float rareBelow, summonMult, rareFactor;
            /// <summary>
            /// Per prefab name, the probability that one call drops none of that prefab under each
            /// rule; the percent shown in Report is one minus the stored value.
            /// </summary>
            private Dictionary<string, float> expectedMiss, oldRuleMiss, vanillaMiss, stackedMiss;
            /// <summary>
            /// True for a name only when every entry with that name is rare and has a minimum
            /// amount of at least 1; only those names get the band check in Report.
            /// </summary>
            private Dictionary<string, bool> bandCheck;
            /// <summary>
            /// Number of calls in which a name appeared at least once, not the number of items
            /// dropped.
            /// </summary>
            private Dictionary<string, int> hitCounts;
            private List<KeyValuePair<GameObject, int>> dropList;
            /// <summary>
            /// List&lt;T&gt;.Enumerator is a struct, so this field is the single live cursor,
            /// advanced in place and disposed through DisposeNames.
            /// </summary>
            private List<string>.Enumerator names;
            /// <summary>
            /// The caller passes 0 to start a run; Advance treats 0 as a fresh start and returns
            /// false for any state it does not handle.
            /// </summary>
            public DropsRun(int state)
            {
                this.state = state;
            }

            object IEnumerator<object>.Current
            {
                get { return current; }
            }

            object IEnumerator.Current
            {
                get { return current; }
            }

            /// <summary>
            /// A run cannot be restarted; a new instance is needed.
            /// </summary>
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// An exception from Advance skips ok = true, so the finally block runs Dispose to kill
            /// the creature and restore drop state before the exception reaches the caller.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                bool ok = false;
                try
                {
                    bool more = Advance();
                    ok = true;
                    return more;
                }
                finally
                {
                    if (!ok)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
            }

            /// <summary>
            /// The cleanup is nested so each layer runs even if an inner one throws. State 2 only
            /// restores drop state, state 4 also disposes the name enumerator, and states 5, 6, 7
            /// and 10 also kill the creature. RestoreDropState ends at -1, so a second Dispose
            /// returns at once.
            /// </summary>
            void IDisposable.Dispose()
            {
                int state = this.state;
                if (state != 2 && state != 4 && state != 5 && state != 6 && state != 7 && state != 10)
                {
                    return;
                }
                try
                {
                    if (state != 2)
                    {
                        try
                        {
                            if (state != 4)
                            {
                                KillCreature();
                            }
                        }
                        finally
                        {
                            DisposeNames();
                        }
                    }
                }
                finally
                {
                    RestoreDropState();
                }
            }

            /// <summary>
            /// Resumes at the step recorded in state and runs until the next yield. State 7
            /// computes expectations and then runs trials, and state 10 resumes trials. It returns
            /// false once the names run out, after disposing them and restoring drop state.
            /// </summary>
            private bool Advance()
            {
                bool trials = false;
                switch (state)
                {
                    case 0:
                        if (!Begin())
                        {
                            return false;
                        }
                        break;
                    case 6:
                        // Second null yield after the spawn; the expectations are read only on the
                        // following MoveNext.
                        current = null;
                        state = 7;
                        return true;
                    case 7:
                        state = 5;
                        PrepareExpectations();
                        trials = true;
                        break;
                    case 10:
                        state = 5;
                        // The yield in RunTrials returned from inside the for body and skipped its
                        // increment, so it is done here: a pause at callIndex 499 resumes at 500.
                        callIndex++;
                        trials = true;
                        break;
                    default:
                        return false;
                }

                // True on the pass right after Begin, so the first name is fetched. False after
                // trials, so the same creature is respawned at the next level.
                bool nextCreature = !trials;
                while (true)
                {
                    if (trials)
                    {
                        trials = false;
                        if (RunTrials())
                        {
                            return true;
                        }
                        // Each creature runs levels 1, 2 and 3; reaching 4 moves on to the next
                        // name.
                        level++;
                        nextCreature = level > 3;
                    }
                    if (nextCreature)
                    {
                        if (!names.MoveNext())
                        {
                            DisposeNames();
                            RestoreDropState();
                            return false;
                        }
                        creatureName = names.Current;
                        level = 1;
                    }
                    // Set before spawning so that a failed spawn moves on to the next name instead
                    // of retrying the same creature and level.
                    nextCreature = true;
                    // A fresh creature is spawned for every level, because Report kills the
                    // previous one on both of its paths.
                    if (SpawnCreature())
                    {
                        current = null;
                        state = 6;
                        return true;
                    }
                }
            }

            /// <summary>
            /// Validates the scene, parses args, saves the pseudo counters, calls DropsExact and
            /// opens the name enumerator. State stays -1 during the checks, so a failure returns
            /// with nothing to undo. It then rises to 2 and 4 as each thing is acquired. args must
            /// be set before the first MoveNext.
            /// </summary>
            private bool Begin()
            {
                state = -1;
                player = Player.m_localPlayer;
                if (player == null || ZNetScene.instance == null || ZoneSystem.instance == null || Game.instance == null)
                {
                    AutoTest.Fail("drops", "no player / ZNetScene / ZoneSystem / Game");
                    return false;
                }
                callCount = 2000;
                creatureNames = new List<string>();
                // A numeric argument sets the call count, clamped to at least 100, so "50" gives
                // 100 and "5000" gives 5000; the last numeric argument wins. Any other argument is
                // taken as a creature prefab name.
                foreach (string arg in args)
                {
                    int count;
                    if (int.TryParse(arg, out count))
                    {
                        callCount = Math.Max(100, count);
                    }
                    else
                    {
                        creatureNames.Add(arg);
                    }
                }
                if (creatureNames.Count == 0)
                {
                    creatureNames.AddRange(new string[] { "Boar", "Neck", "Deer", "Troll", "Skeleton", "Greydwarf" });
                }
                noPseudoDrops = ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPseudoDrops);
                savedPseudoCounters = new Dictionary<int, int>(CharacterDrop.s_pseudoCounter);
                AutoTest.Log("drops: NoPseudoDrops " + noPseudoDrops + ", " + savedPseudoCounters.Count + " pseudo counters before, stack_trophy_stars "
                    + CalvaTec.CharacterDrop_DropRates.StackTrophyStars
                    + " (expected = " + (CalvaTec.CharacterDrop_DropRates.StackTrophyStars ? "stacked" : "1.0.17")
                    + " rule), star_rare_0/1/2 " + AutoTest.N(CalvaTec.CharacterDrop_DropRates.RareFactor(CalvaTec.CharacterDrop_DropRates.Stars(1)), "0.###")
                    + "/" + AutoTest.N(CalvaTec.CharacterDrop_DropRates.RareFactor(CalvaTec.CharacterDrop_DropRates.Stars(2)), "0.###")
                    + "/" + AutoTest.N(CalvaTec.CharacterDrop_DropRates.RareFactor(CalvaTec.CharacterDrop_DropRates.Stars(3)), "0.###"));
                // State 2 is set before DropsExact, so an exception from it still restores the
                // pseudo counters and clears TestBypass.
                state = 2;
                AutoTest.DropsExact("drops", noPseudoDrops);
                names = creatureNames.GetEnumerator();
                state = 4;
                return true;
            }

            /// <summary>
            /// Spawns the creature 300 units above the player, freezes its AI and sets its level.
            /// Returns false when the prefab is missing or has no usable CharacterDrop. In that
            /// second case the creature is killed again, leaving state at 4.
            /// </summary>
            private bool SpawnCreature()
            {
                creature = AutoTest.SpawnAt(creatureName, player.transform.position + Vector3.up * 300f);
                if (creature == null)
                {
                    AutoTest.Fail("drops " + creatureName, "no such prefab");
                    return false;
                }
                // From here a live creature exists, so Dispose must kill it.
                state = 5;
                AutoTest.FreezeAi(creature);
                character = creature.GetComponent<Character>();
                if (character != null)
                {
                    character.SetLevel(level);
                }
                characterDrop = creature.GetComponent<CharacterDrop>();
                if (characterDrop == null || characterDrop.m_drops == null)
                {
                    AutoTest.Fail("drops " + creatureName, "no CharacterDrop");
                    KillCreature();
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Builds the four miss tables and the band flags from the creature's drop entries,
            /// then resets hits, error and callIndex for a new batch of trials.
            /// </summary>
            private void PrepareExpectations()
            {
                // level is 1-based, so level 1 is labelled "0-star" and level 3 is labelled
                // "2-star".
                starLabel = (level - 1) + "-star";
                // Creatures matched by VanillaCreature, bosses and tamed creatures are expected at
                // the vanilla rate for every entry. So is every creature when drop_rates enabled
                // is false.
                exemptCreature = CalvaTec.CharacterDrop_DropRates.VanillaCreature(creature)
                    || character != null && (character.IsBoss() || character.IsTamed())
                    || !PrireTo.BalanceExtra.Flag("drop_rates", "enabled", true);
                rareBelow = PrireTo.BalanceExtra.Num("drop_rates", "rare_below", 0.5f);
                summonMult = PrireTo.BalanceExtra.Num("drop_rates", "summon_mult", 1f);
                // The list is wrapped in commas with spaces removed, so IndexOf on ",name,"
                // matches whole entries only: TrophyDeer matches but Deer does not.
                summonItems = "," + PrireTo.BalanceExtra.StrList("drop_rates", "summon_items", "TrophyDeer,AncientSeed,GoblinTotem").Replace(" ", "") + ",";
                stackTrophyStars = CalvaTec.CharacterDrop_DropRates.StackTrophyStars;
                // Level 1 gives 1, level 2 gives 2, level 3 gives 4.
                levelMultiplier = level <= 1 ? 1 : level == 2 ? 2 : 4;
                rareFactor = CalvaTec.CharacterDrop_DropRates.RareFactor(CalvaTec.CharacterDrop_DropRates.Stars(level));
                expectedMiss = new Dictionary<string, float>();
                oldRuleMiss = new Dictionary<string, float>();
                vanillaMiss = new Dictionary<string, float>();
                stackedMiss = new Dictionary<string, float>();
                bandCheck = new Dictionary<string, bool>();
                foreach (CharacterDrop.Drop drop in characterDrop.m_drops)
                {
                    if (drop == null || drop.m_prefab == null)
                    {
                        continue;
                    }
                    string name = drop.m_prefab.name;
                    // A drop whose prefab has no ItemDrop is treated as exempt, the same as the
                    // items in the configured fixed list.
                    bool exempt = drop.m_prefab.GetComponent<ItemDrop>() == null || CalvaTec.CharacterDrop_DropRates.IsFixed(name);
                    bool summon = summonItems.IndexOf("," + name + ",") >= 0;
                    // An entry is rare when it is a summon item, when its chance is below
                    // rare_below (0.5 by default) or when its name starts with Trophy.
                    bool rare = summon || drop.m_chance < rareBelow || name.StartsWith("Trophy");
                    // The vanilla chance scales with the level multiplier only when the entry's
                    // m_levelMultiplier is set: a 0.1 entry at level 3 gives 0.4.
                    float vanilla = drop.m_chance * (drop.m_levelMultiplier ? levelMultiplier : 1);
                    float expected;
                    float oldRule;
                    float stacked;
                    if (exemptCreature || exempt)
                    {
                        expected = vanilla;
                        oldRule = vanilla;
                        stacked = vanilla;
                    }
                    else if (rare)
                    {
                        // Example: chance 0.1 at level 3, both level flags set, not a summon item,
                        // rare factor r. Expected is 0.4r with StackTrophyStars on and 0.1r with
                        // it off. The 1.0.17 rule gives 0.1r and the stacked rule gives 0.4r.
                        float levels = drop.m_levelMultiplier && drop.m_levelMultiplierNotAmount ? levelMultiplier : 1;
                        float mult = summon ? summonMult : 1f;
                        expected = drop.m_chance * (stackTrophyStars ? levels : 1f) * rareFactor * mult;
                        oldRule = drop.m_chance * rareFactor * mult;
                        stacked = drop.m_chance * levels * rareFactor * mult;
                    }
                    else
                    {
                        // Non-rare entries keep the base chance under all three modded rules, with
                        // no level scaling, while the vanilla figure still carries it.
                        expected = drop.m_chance;
                        oldRule = drop.m_chance;
                        stacked = drop.m_chance;
                    }
                    // Entries sharing a prefab name fold into one miss probability, so each name
                    // is checked by whether it appears at all, not entry by entry.
                    AddMiss(expectedMiss, name, expected);
                    AddMiss(oldRuleMiss, name, oldRule);
                    AddMiss(vanillaMiss, name, vanilla);
                    AddMiss(stackedMiss, name, stacked);
                    bool checkable = rare && drop.m_amountMin >= 1;
                    bool before;
                    // Duplicate names are combined with AND, so one uncheckable entry turns the
                    // band check off for that name.
                    bandCheck[name] = bandCheck.TryGetValue(name, out before) ? before && checkable : checkable;
                }
                hitCounts = new Dictionary<string, int>();
                dropError = null;
                callIndex = 0;
            }

            /// <summary>
            /// Multiplies the running miss probability for the name, starting from 1, by one minus
            /// the rate DropsRate gives for this entry. Two entries each at rate 0.5 leave 0.25, an
            /// expected appearance of 75 percent.
            /// </summary>
            private void AddMiss(Dictionary<string, float> misses, string name, float chance)
            {
                float miss;
                if (!misses.TryGetValue(name, out miss))
                {
                    miss = 1f;
                }
                misses[name] = miss * (1f - AutoTest.DropsRate(chance, noPseudoDrops));
            }

            /// <summary>
            /// Calls DropsOnce until callCount calls are made or an error string comes back,
            /// yielding every 500 calls. Returns true on a yield, and false after Report once the
            /// batch ends.
            /// </summary>
            private bool RunTrials()
            {
                for (; callIndex < callCount && dropError == null; callIndex++)
                {
                    dropList = AutoTest.DropsOnce(characterDrop, out dropError);
                    if (dropList != null)
                    {
                        // Counts each prefab at most once per call, so hits match the per-name
                        // miss probability built in PrepareExpectations.
                        Dictionary<string, bool> seen = new Dictionary<string, bool>();
                        foreach (KeyValuePair<GameObject, int> dropped in dropList)
                        {
                            if (dropped.Key == null || seen.ContainsKey(dropped.Key.name))
                            {
                                continue;
                            }
                            seen[dropped.Key.name] = true;
                            int count;
                            hitCounts.TryGetValue(dropped.Key.name, out count);
                            hitCounts[dropped.Key.name] = count + 1;
                        }
                    }
                    // With 2000 calls this yields after calls 499, 999, 1499 and 1999; the last
                    // resume finds callIndex at 2000 and goes straight to Report.
                    if (callIndex % 500 == 499)
                    {
                        current = null;
                        state = 10;
                        return true;
                    }
                }
                Report();
                return false;
            }

            /// <summary>
            /// On an error it logs a failure and skips the table. Otherwise, for each name in
            /// expectedMiss, it sets the observed rate against the expected one and logs the other
            /// rules beside it. Names found only in hitCounts are not reported.
            /// </summary>
            private void Report()
            {
                if (dropError != null)
                {
                    AutoTest.Fail("drops " + creatureName + " " + starLabel, "GenerateDropList threw: " + dropError);
                    KillCreature();
                    return;
                }
                tableLines = new List<string>();
                foreach (KeyValuePair<string, float> miss in expectedMiss)
                {
                    int hits;
                    hitCounts.TryGetValue(miss.Key, out hits);
                    // Divides by the full callCount, which is the number of calls made whenever
                    // dropError stayed null.
                    float observed = (float)hits / (float)callCount;
                    float expected = 1f - miss.Value;
                    string line = miss.Key + " " + AutoTest.N(100f * observed, "0.0") + "% (expected " + AutoTest.N(100f * expected, "0.0")
                        + "% = " + (stackTrophyStars ? "stacked" : "1.0.17") + " rule; 1.0.17 rule " + AutoTest.N(100f * (1f - oldRuleMiss[miss.Key]), "0.0")
                        + "%, stacked rule " + AutoTest.N(100f * (1f - stackedMiss[miss.Key]), "0.0")
                        + "%, vanilla 1.0.20 " + AutoTest.N(100f * (1f - vanillaMiss[miss.Key]), "0.0") + "%)";
                    tableLines.Add(line);
                    if (bandCheck[miss.Key])
                    {
                        // The band is the larger of four binomial standard errors and 12 percent
                        // of expected, with a floor of 0.006. For expected 0.1 over 2000 calls, 4
                        // times sqrt(0.09 / 2000) is about 0.0268 against 0.012, so about 2.7
                        // points. For expected 0.01 it is about 0.0089 against the 0.006 floor.
                        float band = Mathf.Max(4f * Mathf.Sqrt(Mathf.Max(expected * (1f - expected), 0f) / callCount), Mathf.Max(0.12f * expected, 0.006f));
                        AutoTest.Check("drops " + creatureName + " " + starLabel + " " + miss.Key, Mathf.Abs(observed - expected) <= band,
                            line + " +-" + AutoTest.N(100f * band, "0.0") + " over " + callCount + " calls" + (exemptCreature ? " (exempt creature: vanilla)" : ""));
                    }
                }
                AutoTest.Log("drops " + creatureName + " " + starLabel + " table: " + string.Join(" | ", tableLines.ToArray()));
                KillCreature();
            }

            /// <summary>
            /// Clears TestBypass and replaces s_pseudoCounter with the copy taken in Begin; state
            /// goes to -1 first, so a Dispose after a normal end does nothing.
            /// </summary>
            private void RestoreDropState()
            {
                state = -1;
                CalvaTec.CharacterDrop_DropRates.TestBypass = false;
                CharacterDrop.s_pseudoCounter.Clear();
                foreach (KeyValuePair<int, int> pair in savedPseudoCounters)
                {
                    CharacterDrop.s_pseudoCounter[pair.Key] = pair.Value;
                }
            }

            /// <summary>
            /// State drops to 2 before disposing, so the enumerator is not disposed twice while
            /// RestoreDropState is still owed.
            /// </summary>
            private void DisposeNames()
            {
                state = 2;
                names.Dispose();
            }

            /// <summary>
            /// State drops to 4 before the kill, so a later Dispose only closes the names and
            /// restores drop state.
            /// </summary>
            private void KillCreature()
            {
                state = 4;
                AutoTest.Kill(creature);
            }
        }

        /// <summary>
        /// Reads the hearth's health from its ZDO, falling back to the WearNTear's m_health when
        /// the ZDO has no value. HearthDumpRun fills nv and wnt in at separate steps.
        /// </summary>
        private sealed class HearthProbe
        {
            public ZNetView nv;
            public WearNTear wnt;

            // -1 when either is gone.
            public float Health()
            {
                return wnt != null && nv != null && nv.IsValid()
                    ? nv.GetZDO().GetFloat(ZDOVars.s_health, wnt.m_health) : -1f;
            }
        }

        private sealed class HearthDumpRun : IEnumerator<object>, IEnumerator, IDisposable
        {
            private object current;
            /// <summary>
            /// 0 starts the run and -1 means done or nothing held. 1 marks a step in progress, so
            /// an exception there still reaches Cleanup. 4 to 7 wait on a yield. Every case sets 1
            /// first and sets the next state just before yielding.
            /// </summary>
            private int state;
            public Player player;
            public string label;
            public GameObject hearthPrefab;
            /// <summary>
            /// God and ghost mode as they were before the run, put back by Cleanup.
            /// </summary>
            public bool wasGod;
            public bool wasGhost;
            public GameObject placed;
            public Harmony harmony;
            public Vector3 spot;
            public Fireplace fireplace;
            public MethodInfo rpcDamage;
            /// <summary>
            /// Bound to probe.Health in state 5, so it returns -1 once the hearth or its ZNetView
            /// is gone.
            /// </summary>
            public Func<float> hearthHealth;
            public float playerHealthBefore;
            public float hearthHealthBefore;
            public List<string> samples;
            /// <summary>
            /// Sample counter, running from 1 to 10.
            /// </summary>
            public int second;
            public float playerHealthAfter;
            public float hearthHealthAfter;
            public HearthProbe probe;

            public HearthDumpRun(int state)
            {
                this.state = state;
            }

            object IEnumerator<object>.Current
            {
                get { return current; }
            }

            object IEnumerator.Current
            {
                get { return current; }
            }

            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            bool IEnumerator.MoveNext()
            {
                bool ok = false;
                try
                {
                    bool more = Advance();
                    ok = true;
                    return more;
                }
                finally
                {
                    if (!ok)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
            }

            /// <summary>
            /// Calls Cleanup only for states in which the hearth may be placed or the player
            /// altered; Cleanup sets -1, so a second call does nothing.
            /// </summary>
            void IDisposable.Dispose()
            {
                if (state == 1 || state == 4 || state == 5 || state == 6 || state == 7)
                {
                    Cleanup();
                }
            }

            private bool Advance()
            {
                switch (state)
                {
                    case 0:
                        // Stays -1 through the checks, so a failure returns with nothing to clean
                        // up.
                        state = -1;
                        player = Player.m_localPlayer;
                        label = "hearthdump";
                        if (player == null || ZNetScene.instance == null || ZoneSystem.instance == null)
                        {
                            AutoTest.Fail(label, "no player / ZNetScene / ZoneSystem");
                            return false;
                        }
                        hearthPrefab = ZNetScene.instance.GetPrefab("hearth");
                        if (hearthPrefab == null)
                        {
                            AutoTest.Fail(label, "no hearth prefab");
                            return false;
                        }
                        wasGod = player.InGodMode();
                        wasGhost = player.InGhostMode();
                        placed = null;
                        harmony = null;
                        // From here the run owns changes that Cleanup must undo; placed and
                        // harmony stay null until created, and Cleanup checks both.
                        state = 1;
                        probe = new HearthProbe();
                        AutoTest.Log("hearthdump: balance [warmth] heat_zone_scale " + PrireTo.BalanceExtra.Num("warmth", "heat_zone_scale", 1f)
                            + " (the only ZalneNex changes that touch hearth: [warmth] heat_zone_scale and [smoke] fire_smoke)");
                        AutoTest.DumpHearth(hearthPrefab, "PREFAB");
                        // Four units in front of the player, snapped to ground height.
                        spot = player.transform.position + AutoTest.Fwd(player) * 4f;
                        spot.y = ZoneSystem.instance.GetGroundHeight(spot);
                        placed = UnityEngine.Object.Instantiate<GameObject>(hearthPrefab, spot, Quaternion.identity);
                        // Yields Rt(2f) and resumes in state 4 with the hearth placed.
                        current = AutoTest.Rt(2f);
                        state = 4;
                        return true;
                    case 4:
                        state = 1;
                        AutoTest.DumpHearth(placed, "PLACED (unlit)");
                        fireplace = placed.GetComponent<Fireplace>();
                        probe.nv = placed.GetComponent<ZNetView>();
                        if (fireplace != null && probe.nv != null && probe.nv.IsValid())
                        {
                            // Writes the maximum fuel into the hearth's ZDO; skipped when the
                            // Fireplace or a valid ZNetView is missing.
                            probe.nv.GetZDO().Set(ZDOVars.s_fuel, fireplace.m_maxFuel);
                        }
                        current = AutoTest.Rt(3f);
                        state = 5;
                        return true;
                    case 5:
                        state = 1;
                        AutoTest.DumpHearth(placed, "PLACED (lit, fuel " + (fireplace != null ? AutoTest.N(fireplace.m_maxFuel, "0") : "?") + ")");
                        // The watched object and an empty hit list are set before the patch, so
                        // HearthDamageObserver records into a fresh list.
                        AutoTest.s_hearthWatched = placed;
                        AutoTest.s_hearthHits.Clear();
                        harmony = new Harmony("zalnenex.autotest.hearthobserver");
                        rpcDamage = AccessTools.Method(typeof(WearNTear), "RPC_Damage");
                        if (rpcDamage != null)
                        {
                            // Harmony.Patch takes this HarmonyMethod as a prefix, so the observer
                            // runs before each RPC_Damage call. If the method is not found, no
                            // hits are recorded and the run goes on.
                            harmony.Patch(rpcDamage, new HarmonyMethod(AccessTools.Method(typeof(AutoTest), "HearthDamageObserver")));
                        }
                        probe.wnt = placed.GetComponent<WearNTear>();
                        hearthHealth = probe.Health;
                        // God and ghost mode are turned off so the player can take damage; Cleanup
                        // restores the recorded values.
                        player.SetGodMode(false);
                        player.SetGhostMode(false);
                        AutoTest.Feed(player);
                        current = AutoTest.Rt(1f);
                        state = 6;
                        return true;
                    case 6:
                        state = 1;
                        // Health starts at 100, or at the maximum if that is lower, so each run
                        // starts from a known value.
                        player.SetHealth(Mathf.Min(100f, player.GetMaxHealth()));
                        playerHealthBefore = player.GetHealth();
                        hearthHealthBefore = hearthHealth();
                        // Moves the player onto the hearth, 0.3 above the ground point.
                        player.transform.position = spot + Vector3.up * 0.3f;
                        samples = new List<string>();
                        second = 1;
                        return NextSample();
                    case 7:
                        state = 1;
                        samples.Add(second + "s: player " + AutoTest.N(player.GetHealth(), "0.0")
                            + " at " + player.transform.position.ToString("F1")
                            + " (" + AutoTest.N(Utils.DistanceXZ(player.transform.position, spot), "0.0")
                            + " m from the hearth), hearth " + AutoTest.N(hearthHealth(), "0.0"));
                        // Ends before the ten samples once health falls below 20.
                        if (player.GetHealth() < 20f)
                        {
                            samples.Add("stopped early: player health under 20");
                            Finish();
                            return false;
                        }
                        second++;
                        return NextSample();
                    default:
                        return false;
                }
            }

            /// <summary>
            /// Yields Rt(1f) while second is at most 10. After the sample for second 10, second
            /// becomes 11 and the run finishes, giving at most ten samples.
            /// </summary>
            private bool NextSample()
            {
                if (second <= 10)
                {
                    current = AutoTest.Rt(1f);
                    state = 7;
                    return true;
                }
                Finish();
                return false;
            }

            /// <summary>
            /// Logs the before and after health of player and hearth, the burning flag, every
            /// sample and every recorded hit, then runs Cleanup.
            /// </summary>
            private void Finish()
            {
                playerHealthAfter = player.GetHealth();
                hearthHealthAfter = hearthHealth();
                AutoTest.Log("hearthdump STAND-IN (god OFF, ghost OFF): player health " + AutoTest.N(playerHealthBefore, "0.0")
                    + " -> " + AutoTest.N(playerHealthAfter, "0.0") + " (max " + AutoTest.N(player.GetMaxHealth(), "0")
                    + "); hearth WearNTear health " + AutoTest.N(hearthHealthBefore, "0.0") + " -> " + AutoTest.N(hearthHealthAfter, "0.0")
                    + " (m_health " + (probe.wnt != null ? AutoTest.N(probe.wnt.m_health, "0") : "?")
                    + "); burning status " + (player.GetSEMan() != null && player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning)));
                foreach (string sample in samples)
                {
                    AutoTest.Log("hearthdump sample " + sample);
                }
                AutoTest.Log("hearthdump: " + AutoTest.s_hearthHits.Count + " HitData reached the hearth's WearNTear.RPC_Damage during the stand-in"
                    + (AutoTest.s_hearthHits.Count > 0 ? ":" : "."));
                foreach (string hit in AutoTest.s_hearthHits)
                {
                    AutoTest.Log("hearthdump hit " + hit);
                }
                AutoTest.Log("hearthdump INFO (no verdict): player lost " + AutoTest.N(playerHealthBefore - playerHealthAfter, "0.0")
                    + " HP, the hearth lost " + AutoTest.N(hearthHealthBefore - hearthHealthAfter, "0.0") + " HP in the 10 s");
                Cleanup();
            }

            /// <summary>
            /// Sets state to -1 first so it runs once. UnpatchAll with this instance's id removes
            /// only patches made under that id. Exceptions there and when removing the burning
            /// effect are caught, so the player is still restored and the hearth still removed.
            /// </summary>
            private void Cleanup()
            {
                state = -1;
                AutoTest.s_hearthWatched = null;
                try
                {
                    if (harmony != null)
                    {
                        harmony.UnpatchAll(harmony.Id);
                    }
                }
                catch (Exception)
                {
                }
                // God and ghost flags, full health and the burning effect are reset only while
                // AutoTest.Alive reports the player alive.
                if (AutoTest.Alive(player))
                {
                    player.SetGodMode(wasGod);
                    player.SetGhostMode(wasGhost);
                    player.SetHealth(player.GetMaxHealth());
                    try
                    {
                        player.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, false);
                    }
                    catch (Exception)
                    {
                    }
                }
                if (placed != null)
                {
                    AutoTest.Kill(placed);
                }
            }
        }

        // Piece-table dump for one placeable.
        private sealed class PieceDumpRun : IEnumerator<object>, IEnumerator, IDisposable
        {
            private object current;
            private int state;
            /// <summary>
            /// Prefab name looked up in ZNetScene; must be set before MoveNext.
            /// </summary>
            public string prefab;

            public PieceDumpRun(int state)
            {
                this.state = state;
            }

            object IEnumerator<object>.Current
            {
                get { return current; }
            }

            object IEnumerator.Current
            {
                get { return current; }
            }

            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Nothing to undo, since the run changes no game state.
            /// </summary>
            void IDisposable.Dispose()
            {
            }

            /// <summary>
            /// Does all the work in one call and returns false, so the enumerator never yields;
            /// later calls return false at once because state is -1.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                if (state != 0)
                {
                    return false;
                }
                state = -1;
                Player player = Player.m_localPlayer;
                if (player == null || ZNetScene.instance == null || ObjectDB.instance == null)
                {
                    AutoTest.Fail("piecedump", "no player / scene");
                    return false;
                }
                // Known recipes and materials are read by reflection from the player. Either set
                // is null when its field is missing or not a HashSet<string>, and the matching log
                // flag then reads false.
                FieldInfo recipesField = AccessTools.Field(typeof(Player), "m_knownRecipes");
                FieldInfo materialField = AccessTools.Field(typeof(Player), "m_knownMaterial");
                HashSet<string> knownRecipes = recipesField != null ? recipesField.GetValue(player) as HashSet<string> : null;
                HashSet<string> knownMaterials = materialField != null ? materialField.GetValue(player) as HashSet<string> : null;
                List<PieceTable> tables = new List<PieceTable>();
                // Piece tables are gathered from every item that has build pieces, each table
                // added once by reference.
                foreach (GameObject item in ObjectDB.instance.m_items)
                {
                    ItemDrop itemDrop = item != null ? item.GetComponent<ItemDrop>() : null;
                    if (itemDrop != null && itemDrop.m_itemData.m_shared.m_buildPieces != null && !tables.Contains(itemDrop.m_itemData.m_shared.m_buildPieces))
                    {
                        tables.Add(itemDrop.m_itemData.m_shared.m_buildPieces);
                    }
                }
                GameObject go = ZNetScene.instance.GetPrefab(prefab);
                Piece piece = go != null ? go.GetComponent<Piece>() : null;
                if (piece == null)
                {
                    AutoTest.Log("INFO piecedump " + prefab + ": NOT a registered piece prefab");
                }
                else
                {
                    List<string> inTables = new List<string>();
                    foreach (PieceTable table in tables)
                    {
                        // Records the names of tables that contain this exact prefab object.
                        if (table.m_pieces != null && table.m_pieces.Contains(go))
                        {
                            inTables.Add(table.name);
                        }
                    }
                    // The known-recipe flag is looked up by the piece's m_name, and the hidden
                    // flag by the prefab name.
                    AutoTest.Log("INFO piecedump " + prefab + ": name " + piece.m_name + " (" + Localization.instance.Localize(piece.m_name)
                        + "), enabled " + piece.m_enabled + ", category " + piece.m_category
                        + ", station " + (piece.m_craftingStation != null ? piece.m_craftingStation.name : "none")
                        + ", in tables [" + string.Join(", ", inTables.ToArray())
                        + "], known recipe " + (knownRecipes != null && knownRecipes.Contains(piece.m_name))
                        + ", our hidden list " + PrireTo.Balance.Current.HiddenPieces.Contains(prefab));
                    foreach (Piece.Requirement requirement in piece.m_resources)
                    {
                        // Material knowledge is checked by the item's shared name, not its prefab
                        // name.
                        string itemName = requirement.m_resItem != null ? requirement.m_resItem.m_itemData.m_shared.m_name : "(null item)";
                        AutoTest.Log("INFO piecedump " + prefab + " needs " + requirement.m_amount + " x "
                            + (requirement.m_resItem != null ? requirement.m_resItem.name : "?") + " (" + itemName
                            + "): known material " + (knownMaterials != null && knownMaterials.Contains(itemName)));
                    }
                }
                // Independent of the requested prefab: for every table, logs the pieces that carry
                // a Ship component and marks disabled ones.
                foreach (PieceTable table in tables)
                {
                    if (table.m_pieces == null)
                    {
                        continue;
                    }
                    List<string> ships = new List<string>();
                    foreach (GameObject candidate in table.m_pieces)
                    {
                        if (candidate != null && candidate.GetComponent<Ship>() != null)
                        {
                            Piece shipPiece = candidate.GetComponent<Piece>();
                            ships.Add(candidate.name + "=" + (shipPiece != null ? Localization.instance.Localize(shipPiece.m_name) : "?")
                                + (shipPiece != null && !shipPiece.m_enabled ? "(disabled)" : ""));
                        }
                    }
                    if (ships.Count > 0)
                    {
                        AutoTest.Log("INFO piecedump table " + table.name + " ships: " + string.Join(", ", ships.ToArray()));
                    }
                }
                return false;
            }
        }

        private sealed partial class HiddenCheckRun : IEnumerator<object>, IEnumerator, IDisposable
        {
            private object current;
            private int state;
            /// <summary>
            /// Every field besides current and state is public, so other code in AutoTest can set
            /// and read them between steps.
            /// </summary>
            public Player player;
            public string label;
            public FieldInfo noPlacementCostField;
            public MethodInfo updateAvailablePieces;
            public FieldInfo buildPiecesField;
            public bool wasNoPlacementCost;
            public ItemDrop.ItemData hammer;
            public bool addedHammer;
            public int equipTries;
            public PieceTable table;
            public FieldInfo availablePiecesField;
            public IList availablePieces;
            public HashSet<string> availableNames;
            public bool tableHasFishnetTrap;
            public bool tableHasFoodSmelter;
            public bool tableHasFishnetWall;
        }
    }
}
