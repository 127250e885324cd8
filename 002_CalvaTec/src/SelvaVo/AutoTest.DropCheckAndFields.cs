/*
 * Checks creature drops with a coroutine that spawns a creature and works out each drop line's
 * expected amount per kill and its variance, once under the game's own rule and once under the
 * [drop_rates] rule. It then rolls the drop table n times and judges the measured means against
 * the chosen rule within a statistical tolerance. Option words can turn on test switches in
 * CalvaTec.CharacterDrop_DropRates or remove the judged item from fixed_items, so that a run
 * instead confirms the drops stop matching. A finally block resets all of that, kills the spawn
 * and restores god mode. The rest declares reflection handles for private game members and small
 * record classes shared with other test routines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
#pragma warning disable 618
#pragma warning disable 612

namespace SelvaVo
{
    internal static partial class AutoTest
    {
        private static float s_scriptLimit = 14400f;
        /// <summary>
        /// Declares no members of its own, so a component of this type carries only what
        /// MonoBehaviour itself provides.
        /// </summary>
        private sealed class RunnerHost : MonoBehaviour
        {
        }

        /// <summary>
        /// Plain holder with public mutable fields; both lists and Env start non-null, so readers
        /// can append or concatenate without null checks.
        /// </summary>
        private sealed class FireEnv
        {
            public bool FireKey;
            public System.Collections.Generic.List<string> Keys = new System.Collections.Generic.List<string>();
            public System.Collections.Generic.List<string> All = new System.Collections.Generic.List<string>();
            public string Env = "";
            public bool Applied;
        }

        // Dropchecks: one expected item line
        private sealed class DropExpect
        {
            public string Name;           // exact item, or the prefix for a wild line
            public string Raw;
            public bool Wild;
            public bool Percent;
            public float Min, Max, Sum;
            public int Hits;
            public bool HitThisKill;
            public float AmountThisKill;
            /// <summary>
            /// Both modes ignore case: a wild line with Name "Trophy" matches "TrophyDeer" and
            /// "trophyboar", while an exact line matches only the whole name.
            /// </summary>
            public bool Matches(string item)
            {
                return Wild ? item.StartsWith(Name, StringComparison.OrdinalIgnoreCase)
                            : string.Equals(item, Name, StringComparison.OrdinalIgnoreCase);
            }
        }

        // Spawns the creature, rolls its drop table n times and compares each item's
        // amount per kill with the vanilla rule or the [drop_rates] rule
        private static IEnumerator DropCheck(string prefab, string mode, int n, string[] opts)
        {
            Player player = Player.m_localPlayer;
            // Options are matched as whole array entries, in any order, so "raid" is not found
            // inside "failfirst-item".
            bool raid = Array.IndexOf(opts, "raid") >= 0;
            bool quest = Array.IndexOf(opts, "quest") >= 0;
            bool failFirst = Array.IndexOf(opts, "failfirst") >= 0;
            int itemAt = Array.IndexOf(opts, "item");
            // The item name is the entry right after "item"; if "item" is the last entry there is
            // no value, item stays null, and that also turns off both item-only fail-first modes
            // below.
            string item = itemAt >= 0 && itemAt + 1 < opts.Length ? opts[itemAt + 1] : null;
            bool failFirstItem = item != null && Array.IndexOf(opts, "failfirst-item") >= 0;
            bool failFirstMult = item != null && Array.IndexOf(opts, "failfirst-itemmult") >= 0;
            // failfirst-itemmult always implies the tight tolerance, whether or not "tight" is
            // given.
            bool tight = failFirstMult || Array.IndexOf(opts, "tight") >= 0;
            // The run name repeats every option in effect, so each logged line and check shows
            // which variant produced it.
            string name = "dropcheck " + prefab + " " + mode + (raid ? " raid" : "") + (quest ? " quest" : "")
                + (failFirst ? " failfirst" : "") + (item != null ? " item " + item : "")
                + (failFirstItem ? " failfirst-item" : "") + (failFirstMult ? " failfirst-itemmult" : tight ? " tight" : "");
            // Nothing has been changed yet, so leaving here needs no cleanup beyond what finally
            // does with its still-null state.
            if (player == null || ZNetScene.instance == null || Game.instance == null)
            {
                Fail(name, "no player / ZNetScene / Game");
                yield break;
            }
            // Any mode other than "vanilla" is judged against the [drop_rates] rule.
            bool wantVanilla = mode == "vanilla";
            // Kept so finally can put god mode back to what it was before the run.
            bool wasGod = player.InGodMode();
            GameObject go = null;
            Dictionary<string, string> dropRates = null;
            string exemptItems = null;
            try
            {
                if (failFirstItem)
                {
                    // Removes the judged item from the live fixed_items value so the mod treats
                    // it as non-exempt; the original string is kept in exemptItems and put back in
                    // finally. Failing here ends the run before god mode or any spawn.
                    if (PrireTo.Balance.Current.Extra.TryGetValue("drop_rates", out dropRates)
                        && dropRates.TryGetValue("fixed_items", out exemptItems) && exemptItems != null)
                    {
                        List<string> kept = new List<string>();
                        foreach (string part in exemptItems.Split(','))
                        {
                            // Entries are trimmed and compared case-sensitively, so only an exact
                            // match of item is removed; empty entries from doubled commas are
                            // dropped, and the rest are rejoined with ", ".
                            if (part.Trim().Length > 0 && !string.Equals(part.Trim(), item, StringComparison.Ordinal))
                                kept.Add(part.Trim());
                        }
                        dropRates["fixed_items"] = string.Join(", ", kept.ToArray());
                    }
                    else
                    {
                        Fail(name, "no [drop_rates] fixed_items line to bypass");
                        yield break;
                    }
                }
                // God mode goes on before the spawn and stays on until finally resets it.
                player.SetGodMode(true);
                // The creature is placed 300 units straight above the player.
                go = SpawnAt(prefab, player.transform.position + Vector3.up * 300f);
                if (go == null)
                {
                    Fail(name, "no such prefab");
                    yield break;
                }
                FreezeAi(go);
                Character character = go.GetComponent<Character>();
                // Forcing level 1 matches the expectation below, which uses only the star-0
                // factors CommonFactor(0) and RareFactor(0).
                if (character != null)
                    character.SetLevel(1);
                CharacterDrop drop = go.GetComponent<CharacterDrop>();
                if (drop == null || drop.m_drops == null)
                {
                    Fail(name, "no CharacterDrop");
                    yield break;
                }
                // Waits before the creature is marked or its table is rolled.
                yield return Rt(0.5f);
                if (raid || quest)
                {
                    MonsterAI ai = go.GetComponent<MonsterAI>();
                    if (ai == null)
                    {
                        Fail(name, "no MonsterAI to mark as a raid creature");
                        yield break;
                    }
                    // Every raid or quest run sets the event-creature mark; only quest runs also
                    // write the quest flag to the ZDO, and only when the network view is valid.
                    ai.SetEventCreature(true);
                    ZNetView nview = go.GetComponent<ZNetView>();
                    if (quest && nview != null && nview.IsValid())
                        nview.GetZDO().Set("zalnenex_questspawn", true);
                    yield return Rt(0.2f);
                    // Check returns false on failure and the run stops here; as with every yield
                    // break inside this try, the finally block still runs.
                    if (!Check(name + ": precondition - the creature carries the raid mark" + (quest ? " and the quest mark" : ""),
                        CalvaTec.CharacterDrop_RaidDrops.IsRaidCreature(go) && CalvaTec.CharacterDrop_RaidDrops.IsRaidNotQuest(go) == !quest,
                        "raid " + CalvaTec.CharacterDrop_RaidDrops.IsRaidCreature(go) + ", raid-not-quest " + CalvaTec.CharacterDrop_RaidDrops.IsRaidNotQuest(go)))
                        yield break;
                }
                // The raid variant sets the switch that ignores the raid mark, and the plain
                // variant sets the switch that ignores the list; only one is set per run.
                if (failFirst)
                {
                    if (raid)
                        CalvaTec.CharacterDrop_DropRates.TestIgnoreRaidMark = true;
                    else
                        CalvaTec.CharacterDrop_DropRates.TestIgnoreList = true;
                }
                if (failFirstMult)
                    CalvaTec.CharacterDrop_DropRates.TestNoItemMult = true;

                string creature = Utils.GetPrefabName(go);
                // This decision is logged here and judged after the roll, either against the
                // wanted mode or, in fail-first runs, as required to differ from it.
                bool isVanilla = CalvaTec.CharacterDrop_DropRates.VanillaCreature(go);
                Log(name + ": " + go.name + " vanilla creature (exempt_creatures / vanilla_unless_raid, raid "
                    + CalvaTec.CharacterDrop_RaidDrops.IsRaidNotQuest(go) + ") " + isVanilla
                    + " ([drop_rates] exempt_creatures = \"" + PrireTo.BalanceExtra.StrList("drop_rates", "exempt_creatures", "")
                    + "\", vanilla_unless_raid = \"" + PrireTo.BalanceExtra.StrList("drop_rates", "vanilla_unless_raid", "") + "\")");
                // Lines with a chance under this value count as rare; 0.5 applies when the key is
                // absent.
                float rareBelow = PrireTo.BalanceExtra.Num("drop_rates", "rare_below", 0.5f);
                float commonMult = CalvaTec.CharacterDrop_DropRates.CommonFactor(0);
                float rareStar0 = CalvaTec.CharacterDrop_DropRates.RareFactor(0);
                float summonMult = PrireTo.BalanceExtra.Num("drop_rates", "summon_mult", 1f);
                // Spaces are removed and commas added at both ends so a ",Name," lookup matches
                // whole entries only; the default becomes ",TrophyDeer,AncientSeed,GoblinTotem,".
                string summonList = "," + PrireTo.BalanceExtra.StrList("drop_rates", "summon_items", "TrophyDeer,AncientSeed,GoblinTotem").Replace(" ", "") + ",";
                // Read once and passed to DropsRate for both rules, so the two expectations always
                // use the same key state.
                bool globalKey = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey((GlobalKeys)36);

                // All four maps are keyed by prefab name; two table lines with the same prefab add
                // their means and variances, as independent lines.
                Dictionary<string, float> vanillaMean = new Dictionary<string, float>();
                Dictionary<string, float> ruleMean = new Dictionary<string, float>();
                Dictionary<string, float> vanillaVar = new Dictionary<string, float>();
                Dictionary<string, float> ruleVar = new Dictionary<string, float>();
                foreach (CharacterDrop.Drop d in drop.m_drops)
                {
                    if (d == null || d.m_prefab == null)
                        continue;
                    string dropName = d.m_prefab.name;
                    double sum = 0d;
                    double sumSq = 0d;
                    // Samples the amount distribution 20000 times, using the same scaling branch
                    // the table line declares.
                    for (int i = 0; i < 20000; i++)
                    {
                        int amount = d.m_dontScale ? UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax)
                                                   : Game.instance.ScaleDrops(d.m_prefab, d.m_amountMin, d.m_amountMax);
                        // A one-per-player line always yields the current player count, whatever
                        // the sampled value was.
                        if (d.m_onePerPlayer && ZNet.instance != null)
                            amount = ZNet.instance.GetNrOfPlayers();
                        if (amount > 100)
                            amount = 100;
                        sum += amount;
                        sumSq += (double)amount * amount;
                    }
                    // mean is E[amount] and meanSq is E[amount squared]; both feed the variance
                    // terms below.
                    float mean = (float)(sum / 20000d);
                    float meanSq = (float)(sumSq / 20000d);
                    float chance = d.m_chance;
                    // A drop prefab without an ItemDrop is exempt as well as anything in
                    // fixed_items, so the rule never changes it.
                    bool exempt = d.m_prefab.GetComponent<ItemDrop>() == null || CalvaTec.CharacterDrop_DropRates.IsFixed(dropName);
                    bool summon = summonList.IndexOf("," + dropName + ",") >= 0;
                    // A line is rare if it is a summon item, if its chance is below rare_below, or
                    // if its name starts with "Trophy" (case-sensitive).
                    bool rare = summon || chance < rareBelow || dropName.StartsWith("Trophy");
                    float itemMult = exempt ? 1f : CalvaTec.CharacterDrop_DropRates.ItemMultConfigured(creature, dropName);
                    // Exempt and common lines keep their chance; rare lines have it scaled by
                    // star_rare_0, by summon_mult if a summon item, and by item_mult. Example:
                    // chance 0.1, star_rare_0 0.2, item_mult 1 gives 0.02.
                    float ruleChance = exempt ? chance : rare ? chance * rareStar0 * (summon ? summonMult : 1f) * itemMult : chance;
                    float mult = commonMult * itemMult;
                    // Common lines keep their chance but have the amount scaled by star_common_0 *
                    // item_mult; rare and exempt lines keep the sampled amount.
                    float ruleAmount = exempt || rare ? mean : mean * mult;
                    // For common lines the second moment scales by mult squared, plus a term that
                    // is zero when mult is 1 or more. Example: mult 0.5, mean 2, meanSq 4 gives 4
                    // * 0.25 + 2 * 0.5 * 0.5 * 0.25 = 1.125.
                    float ruleAmountSq = exempt || rare ? meanSq : meanSq * mult * mult + mean * mult * (1f - Mathf.Min(mult, 1f)) * 0.25f;
                    if (Mathf.Abs(itemMult - 1f) > 0.0001f)
                        Log(name + ": " + creature + " " + dropName + " x " + N(itemMult, "0.###") + " ([drop_rates] item_mult) on the ZalneNex rule, chance "
                            + N(chance, "0.###") + (rare ? " (rare)" : " (common)"));
                    // DropsRate gives each line's per-kill rate from its chance, once for the
                    // game's chance and once for the rule's chance.
                    float vanillaRate = DropsRate(chance, globalKey);
                    float ruleRate = DropsRate(ruleChance, globalKey);
                    float prevMean;
                    vanillaMean.TryGetValue(dropName, out prevMean);
                    // A line adds rate * mean amount to the expected total for its prefab.
                    vanillaMean[dropName] = prevMean + vanillaRate * mean;
                    ruleMean.TryGetValue(dropName, out prevMean);
                    ruleMean[dropName] = prevMean + ruleRate * ruleAmount;
                    float prevVar;
                    vanillaVar.TryGetValue(dropName, out prevVar);
                    // Variance of an amount gated by rate p is p*E[X^2] - p^2*E[X]^2. Example: p
                    // 0.5 with an amount always 1 gives 0.5 - 0.25 = 0.25.
                    vanillaVar[dropName] = prevVar + vanillaRate * meanSq - vanillaRate * vanillaRate * mean * mean;
                    ruleVar.TryGetValue(dropName, out prevVar);
                    ruleVar[dropName] = prevVar + ruleRate * ruleAmountSq - ruleRate * ruleRate * ruleAmount * ruleAmount;
                }

                Dictionary<string, int> counted = new Dictionary<string, int>();
                for (int kill = 0; kill < n; kill++)
                {
                    // Each GenerateDropList call counts as one kill; its amounts are summed per
                    // prefab name across all n kills.
                    foreach (KeyValuePair<GameObject, int> pair in drop.GenerateDropList())
                    {
                        int have;
                        counted.TryGetValue(pair.Key.name, out have);
                        counted[pair.Key.name] = have + pair.Value;
                    }
                }

                double offOwn = 0d;
                double offOther = 0d;
                List<string> table = new List<string>();
                // Only names from the drop table are judged; anything else GenerateDropList yields
                // is ignored, and a table name never produced counts as 0.
                foreach (string dropName in vanillaMean.Keys)
                {
                    int total;
                    counted.TryGetValue(dropName, out total);
                    float measured = (float)total / (float)n;
                    float expected = wantVanilla ? vanillaMean[dropName] : ruleMean[dropName];
                    float other = wantVanilla ? ruleMean[dropName] : vanillaMean[dropName];
                    float variance = Mathf.Max(wantVanilla ? vanillaVar[dropName] : ruleVar[dropName], 0f);
                    // Three standard errors, floored at a share of the expectation and at a small
                    // absolute value. Example: expected 1.0, variance 0.25, n 1000 gives 3 *
                    // sqrt(0.00025) = 0.047, so the loose tolerance is 0.1 and the tight one 0.05.
                    float tolerance = tight
                        ? Mathf.Max(0.05f * expected, Mathf.Max(3f * Mathf.Sqrt(variance / n), 0.002f))
                        : Mathf.Max(0.1f * expected, Mathf.Max(3f * Mathf.Sqrt(variance / n), 0.02f));
                    bool meat = dropName.IndexOf("Meat", StringComparison.OrdinalIgnoreCase) >= 0;
                    string line = dropName + ": measured " + N(measured, "0.000") + " per kill, " + mode + " expectation "
                        + N(expected, "0.000") + " (+-" + N(tolerance, "0.000") + "), the other rule " + N(other, "0.000");
                    table.Add(line);
                    // With an item given, only the line whose name equals item exactly is judged;
                    // other lines are logged for information, and meat is not set aside.
                    if (item != null)
                    {
                        if (dropName != item)
                            Log(name + " (info, not the item judged) " + line);
                        else if (failFirstItem)
                            Check(name + ": fail-first - with " + dropName + " out of fixed_items it does NOT follow the " + mode + " rule",
                                Mathf.Abs(measured - expected) > tolerance, line + " over " + n + " kills");
                        else if (failFirstMult)
                            Check(name + ": fail-first - with [drop_rates] item_mult ignored, " + dropName + " does NOT follow the " + mode + " rule",
                                Mathf.Abs(measured - expected) > tolerance, line + " over " + n + " kills");
                        else
                            Check(name + " " + dropName, Mathf.Abs(measured - expected) <= tolerance, line + " over " + n + " kills");
                    }
                    else if (meat)
                    {
                        // Without an item, meat lines are left out of both offset sums and are
                        // never checked.
                        Log(name + " (info, Seasons scales meat) " + line);
                    }
                    else
                    {
                        // The offsets against both rules build up over every judged line and feed
                        // the overall checks after the loop.
                        offOwn += Math.Abs(measured - expected);
                        offOther += Math.Abs(measured - other);
                        // In fail-first runs single lines are only logged; the pass or fail comes
                        // from the sums after the loop.
                        if (failFirst)
                            Log(name + " (fail-first, info) " + line);
                        else
                            Check(name + " " + dropName, Mathf.Abs(measured - expected) <= tolerance, line + " over " + n + " kills");
                    }
                }
                Log(name + " table: " + string.Join(" | ", table.ToArray()));
                if (item != null)
                {
                    // The lookup is case-sensitive, like the comparison that picks the judged
                    // line.
                    if (!vanillaMean.ContainsKey(item))
                        Fail(name, go.name + " has no " + item + " in its drop table");
                }
                else if (failFirst)
                {
                    // Passes only when the measured drops sit closer to the other rule and the
                    // vanilla decision differs from the wanted mode.
                    Check(name + ": fail-first - with the fix bypassed the drops do NOT follow the " + mode + " rule (closer to the other one, and the decision differs)",
                        offOther < offOwn && isVanilla != wantVanilla,
                        "sum of |measured - expected| " + N((float)offOwn, "0.000") + " for " + mode + " vs " + N((float)offOther, "0.000")
                        + " for the other rule; vanilla decision " + isVanilla);
                }
                else
                {
                    // The second clause passes a run where both sums are within 1e-6 of zero, for
                    // example when every line was meat and nothing was summed.
                    Check(name + ": closer to its own rule than to the other",
                        offOwn < offOther || Math.Abs(offOther - offOwn) < 1e-06 && offOwn < 1e-06,
                        "sum of |measured - expected| " + N((float)offOwn, "0.000") + " vs " + N((float)offOther, "0.000")
                        + " for the other rule; vanilla decision " + isVanilla + " (want " + wantVanilla + ")");
                    // Confirms that exempt_creatures and vanilla_unless_raid put the creature on
                    // the side the mode expects.
                    Check(name + ": vanilla decision (exempt_creatures / vanilla_unless_raid)", isVanilla == wantVanilla,
                        go.name + " vanilla " + isVanilla);
                }
            }
            finally
            {
                // Restores fixed_items only when it was read; both stay null unless
                // failfirst-item was given.
                if (dropRates != null && exemptItems != null)
                    dropRates["fixed_items"] = exemptItems;
                // All three switches are cleared whether or not they were set, so a run that stops
                // early leaves none of them on.
                CalvaTec.CharacterDrop_DropRates.TestIgnoreList = false;
                CalvaTec.CharacterDrop_DropRates.TestIgnoreRaidMark = false;
                CalvaTec.CharacterDrop_DropRates.TestNoItemMult = false;
                // The spawned creature is killed on every exit path once it exists.
                if (go != null)
                    Kill(go);
                // God mode is restored only while the player is still alive.
                if (Alive(player))
                    player.SetGodMode(wasGod);
            }
        }

        /// <summary>
        /// The readonly modifier fixes only the reference; the list's contents can change and
        /// persist between runs.
        /// </summary>
        private static readonly List<string> s_hearthHits = new List<string>();

        /// <summary>
        /// These handles are looked up once, when the class initialises, and reused by the routines
        /// that reach private Player members.
        /// </summary>
        private static readonly FieldInfo F_ghost = AccessTools.Field(typeof(Player), "m_placementGhost");
        private static readonly FieldInfo F_pressed = AccessTools.Field(typeof(Player), "m_placePressedTime");
        private static readonly FieldInfo F_lastUse = AccessTools.Field(typeof(Player), "m_lastToolUseTime");
        private static readonly FieldInfo F_pitch = AccessTools.Field(typeof(Player), "m_lookPitch");
        private static readonly MethodInfo M_buildStamina = AccessTools.Method(typeof(Player), "GetBuildStamina");
        private static readonly MethodInfo M_placeDur = AccessTools.Method(typeof(Player), "GetPlaceDurability");
        private static readonly MethodInfo M_takeInput = AccessTools.Method(typeof(Player), "TakeInput");

        /// <summary>
        /// The Save overload is picked by its single bool parameter.
        /// </summary>
        private static readonly MethodInfo M_tcSave = AccessTools.Method(typeof(TerrainComp), "Save", new Type[] { typeof(bool) });

        private static readonly HashSet<int> s_oldPools = new HashSet<int>();
        /// <summary>
        /// Three tool prefabs named for the tests that use them.
        /// </summary>
        private static readonly string[] TestToolPrefabs = new string[] { "Hoe", "HoeBronze", "Cultivator" };

        // Fire/zoom/combat tests
        private static readonly FieldInfo F_camDistance = AccessTools.Field(typeof(GameCamera), "m_distance");

        // Private areas
        private static readonly FieldInfo F_invContainer = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        private static readonly FieldInfo F_areaPiece = AccessTools.Field(typeof(PrivateArea), "m_piece");
        /// <summary>
        /// The IsPermitted overload is picked by its single long parameter.
        /// </summary>
        private static readonly MethodInfo M_areaPermitted = AccessTools.Method(typeof(PrivateArea), "IsPermitted", new Type[] { typeof(long) });

        // Two armour sets
        private static readonly string[] AsSetA = { "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs" };
        /// <summary>
        /// Each set names three pieces: a helmet, a chest piece and leg armour.
        /// </summary>
        private static readonly string[] AsSetB = { "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs" };
        /// <summary>
        /// Groups seven flags with a text field, which starts non-null.
        /// </summary>
        private sealed class AtmGhost
        {
            internal bool Ov, OvEnabled, Primary, Box, Ring, Hover, Active;
            internal string Text = "";
        }

        // Terrain operations
        private static readonly FieldInfo F_tcHmap = AccessTools.Field(typeof(TerrainComp), "m_hmap");
        /// <summary>
        /// Pairs a TerrainComp and its Heightmap with a width and per-cell arrays of the kinds held
        /// by the m_levelDelta, m_smoothDelta, m_modifiedHeight, m_modifiedPaint and m_paintMask
        /// fields reached below.
        /// </summary>
        private sealed class TerrSnap
        {
            internal TerrainComp Tc;
            internal Heightmap Hm;
            internal int Width;
            internal float[] Lv, Sm;
            internal bool[] Mod, Paint;
            internal Color[] Mask;
        }
        /// <summary>
        /// Counts ground points inside and outside a square; the In fields cover the square and
        /// OutOff counts disturbed points outside it.
        /// </summary>
        private class GroundState
        {
            public int InPts, InOff, InMod, InPaint, InDug, InRaised, OutOff;
            public float InMaxAbs;
            /// <summary>
            /// The maximum offset uses the invariant culture, so the decimal separator is a dot on
            /// any system locale.
            /// </summary>
            public override string ToString()
            {
                return InPts + " points in the square: " + InOff + " off the world's height (max |offset| "
                    + InMaxAbs.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)
                    + " m; dug " + InDug + ", raised " + InRaised + "), " + InMod
                    + " marked modified, " + InPaint + " painted cells; " + OutOff
                    + " disturbed points outside it";
            }
        }
        private static readonly FieldInfo F_tcWidth = AccessTools.Field(typeof(TerrainComp), "m_width");
        private static readonly FieldInfo F_tcLevel = AccessTools.Field(typeof(TerrainComp), "m_levelDelta");
        private static readonly FieldInfo F_tcSmooth = AccessTools.Field(typeof(TerrainComp), "m_smoothDelta");
        private static readonly FieldInfo F_tcMod = AccessTools.Field(typeof(TerrainComp), "m_modifiedHeight");
        private static readonly FieldInfo F_tcPaint = AccessTools.Field(typeof(TerrainComp), "m_modifiedPaint");
        private static readonly FieldInfo F_tcMask = AccessTools.Field(typeof(TerrainComp), "m_paintMask");
        /// <summary>
        /// Together with the fields above, these give reflection access to the private heightmap
        /// arrays, the width and the operations of TerrainComp.
        /// </summary>
        private static readonly FieldInfo F_tcOps = AccessTools.Field(typeof(TerrainComp), "m_operations");

        // A ship's sail run
        private sealed class SailRun
        {
            /// <summary>
            /// Groups one sail run: the ship, mode, a reason text, a pass flag, measured load and
            /// speed figures, and a count of speed resets.
            /// </summary>
            internal string Ship, Mode, Why;
            internal bool Ok;
            internal float LoadKg, Factor, Mps, CargoKg, BagKg, MeanGetSpeed, YawDrift, MinV, MaxV, Settle;
            internal int SpeedResets;
        }
        /// <summary>
        /// Gives reflection access to the ship's private m_speed field.
        /// </summary>
        private static readonly FieldInfo F_shipSpeed = AccessTools.Field(typeof(Ship), "m_speed");
        /// <summary>
        /// Handle for the private Player method StopDoodadControl.
        /// </summary>
        private static readonly MethodInfo M_stopDoodad = AccessTools.Method(typeof(Player), "StopDoodadControl");

        // A farming test plant and its network view
        private sealed class CsPlant
        {
            internal string Label;
            internal Plant P;
            internal ZNetView Nv;
            internal double X0, Xa;
        }
        /// <summary>
        /// Shared between calls, so any int added here stays in the set for the rest of the
        /// session.
        /// </summary>
        private static readonly HashSet<int> s_csGoneLogged = new HashSet<int>();
    }
}
