/*
 * Runs in-game coroutine tests for drink items and the drunk status effects they apply, and
 * reports each result through the caller's log and check delegates; check returns its verdict, and
 * a false result often ends the run early. DrunkTest and FunDrinksTest are the two entry points.
 * Each first drives Settle to put the player on dry, flat Meadows ground, then sets a test
 * override, drinks, and samples DrunkLook counters over the effect's lifetime. FunDrinksTest also
 * places a cauldron, a keg and a fermenter, crafts and brews every drink through Brew and
 * FermenterPart, and removes those objects in its finally block. Nested coroutines are driven by
 * hand with MoveNext loops that yield Current, so their waits pass through to the outer runner.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TelveTra
{
    /// <summary>
    /// Holds no static state of its own. The coroutines keep their state in locals, and they use
    /// one-element arrays to hand results back, because iterator methods cannot take ref or out
    /// parameters.
    /// </summary>
    internal static class DrinksTest
    {
        /// <summary>
        /// Gives each modifier hook of one status effect a fixed baseline value and records every
        /// hook that changes it. The result is a "; "-joined list, and an empty string means every
        /// hook left its input alone. For example, a hook that scales health regen by 1.5 turns 1
        /// into 1.5 and adds "health regen x1.5". A null effect returns "no effect", which is not
        /// empty, so callers that test Length == 0 count it as a failure. The player is
        /// dereferenced without a null check, so p must be non-null.
        /// </summary>
        private static string Probe(StatusEffect se, Player p)
        {
            if (se == null) return "no effect";
            var changes = new List<string>();
            // One variable is reused for every hook, so it is reset to the baseline before each
            // call; otherwise one hook's change would carry into the next comparison.
            float value = 1f;
            se.ModifyHealthRegen(ref value);
            if (value != 1f) changes.Add("health regen x" + value);
            value = 1f;
            se.ModifyStaminaRegen(ref value);
            if (value != 1f) changes.Add("stamina regen x" + value);
            value = 1f;
            se.ModifyEitrRegen(ref value);
            if (value != 1f) changes.Add("eitr regen x" + value);
            value = 5f;
            // Speed passes 5 both as the base argument and as the starting ref value, and uses the
            // player's facing as the movement direction.
            se.ModifySpeed(5f, ref value, p, p.transform.forward);
            if (value != 5f) changes.Add("speed 5 -> " + value);
            value = 300f;
            se.ModifyMaxCarryWeight(300f, ref value);
            if (value != 300f) changes.Add("carry 300 -> " + value);
            value = 10f;
            se.ModifyArmorMods(ref value);
            if (value != 10f) changes.Add("armor 10 -> " + value);
            value = 10f;
            se.ModifyFallDamage(10f, ref value);
            if (value != 10f) changes.Add("fall damage 10 -> " + value);
            value = 1f;
            se.ModifyNoise(1f, ref value);
            if (value != 1f) changes.Add("noise 1 -> " + value);
            value = 1f;
            se.ModifyStealth(1f, ref value);
            if (value != 1f) changes.Add("stealth 1 -> " + value);
            value = 1f;
            // The run-drain hook also takes the player's forward direction, like the speed hook
            // above.
            se.ModifyRunStaminaDrain(1f, ref value, p.transform.forward);
            if (value != 1f) changes.Add("run stamina 1 -> " + value);
            value = 10f;
            se.ModifyJumpStaminaUsage(10f, ref value);
            if (value != 10f) changes.Add("jump stamina 10 -> " + value);
            value = 10f;
            se.ModifyAttackStaminaUsage(10f, ref value);
            if (value != 10f) changes.Add("attack stamina 10 -> " + value);
            value = 10f;
            se.ModifyBlockStaminaUsage(10f, ref value);
            if (value != 10f) changes.Add("block stamina 10 -> " + value);
            value = 10f;
            se.ModifyDodgeStaminaUsage(10f, ref value);
            if (value != 10f) changes.Add("dodge stamina 10 -> " + value);
            value = 10f;
            se.ModifySwimStaminaUsage(10f, ref value);
            if (value != 10f) changes.Add("swim stamina 10 -> " + value);
            value = 10f;
            se.ModifySneakStaminaUsage(10f, ref value);
            if (value != 10f) changes.Add("sneak stamina 10 -> " + value);
            value = 10f;
            se.ModifyHomeItemStaminaUsage(10f, ref value);
            if (value != 10f) changes.Add("tool stamina 10 -> " + value);
            value = 1f;
            se.ModifyTimedBlockBonus(ref value);
            if (value != 1f) changes.Add("parry bonus 1 -> " + value);
            value = 1f;
            se.ModifyAdrenaline(1f, ref value);
            if (value != 1f) changes.Add("adrenaline 1 -> " + value);
            value = 1f;
            se.ModifyStagger(1f, ref value);
            if (value != 1f) changes.Add("stagger 1 -> " + value);
            // Vector3 inequality in Unity uses an approximate comparison, so changes below its
            // tiny tolerance are not reported.
            var walk = new Vector3(1f, 0f, 1f);
            se.ModifyWalkVelocity(ref walk);
            if (walk != new Vector3(1f, 0f, 1f)) changes.Add("walk velocity " + walk);
            var jump = new Vector3(0f, 8f, 0f);
            se.ModifyJump(new Vector3(0f, 8f, 0f), ref jump);
            if (jump != new Vector3(0f, 8f, 0f)) changes.Add("jump " + jump);
            // The resistance struct starts at its default value, and any field the hook sets makes
            // Equals fail.
            HitData.DamageModifiers mods = default(HitData.DamageModifiers);
            se.ModifyDamageMods(ref mods);
            if (!mods.Equals(default(HitData.DamageModifiers))) changes.Add("damage resistances changed");
            // The test hit carries only 10 slash damage on the Swords skill, so a hook that
            // changes other damage types or other skills is not caught here.
            var hit = new HitData();
            hit.m_damage.m_slash = 10f;
            se.ModifyAttack(Skills.SkillType.Swords, ref hit);
            if (hit.m_damage.m_slash != 10f) changes.Add("attack damage 10 -> " + hit.m_damage.m_slash);
            // Every value of the skill enum is probed twice: once for the effective level starting
            // at 10, and once for the gain multiplier starting at 1.
            foreach (Skills.SkillType skill in Enum.GetValues(typeof(Skills.SkillType)))
            {
                value = 10f;
                se.ModifySkillLevel(skill, ref value);
                if (value != 10f) changes.Add("skill " + skill + " 10 -> " + value);
                value = 1f;
                se.ModifyRaiseSkill(skill, ref value);
                if (value != 1f) changes.Add("skill gain " + skill + " x" + value);
            }
            // Any attribute flag at all, not only particular ones, is reported.
            if (se.m_attributes != StatusEffect.StatusAttribute.None) changes.Add("attributes " + se.m_attributes);
            // For a non-null effect that is not SE_Stats, NoStats returns true, so this line only
            // reports SE_Stats effects whose fields are not neutral.
            if (!NoStats(se)) changes.Add("over-time stats: " + SeStats(se));
            return string.Join("; ", changes.ToArray());
        }

        /// <summary>
        /// Compares two Mods snapshots taken around a drink. If the names of the other, non-drunk
        /// effects differ between the two snapshots, the totals are not comparable: the method only
        /// logs and returns without calling check, so no pass or fail is recorded. Otherwise it
        /// passes exactly when Diff finds no change greater than 0.0001.
        /// </summary>
        private static void CheckTotals(string name, Mods before, Mods now, Action<string> log, Func<string, bool, string, bool> check)
        {
            if (before.Others != now.Others)
            {
                log(name + ": status-effect totals not compared - other effects changed [" + before.Others + "] -> [" + now.Others + "] (the drink's own probe is the proof)");
                return;
            }
            string diff = before.Diff(now);
            check(name, diff.Length == 0, diff.Length == 0 ? "all effects together unchanged: " + now : diff);
        }

        /// <summary>
        /// The names are sorted before joining, so the result depends only on which foods are eaten
        /// and not on their slot order. Entries with no item are skipped. Callers compare the
        /// string from before and after a drink to detect lost food.
        /// </summary>
        private static string FoodNames(Player p)
        {
            var names = new List<string>();
            foreach (Player.Food food in p.GetFoods())
            {
                if (food != null && food.m_item != null) names.Add(food.m_item.m_shared.m_name);
            }
            names.Sort();
            return string.Join(",", names.ToArray());
        }

        /// <summary>
        /// Removes any earlier image of the same name before capturing, so a stale picture cannot
        /// stand in for a capture that failed. Unity writes the screenshot after the current frame
        /// renders, so the returned path may not exist yet when this method returns.
        /// </summary>
        private static string Shot(string name, Action<string> log)
        {
            string dir = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "ZalneNex-autotest");
            System.IO.Directory.CreateDirectory(dir);
            string file = System.IO.Path.Combine(dir, name + ".png");
            if (System.IO.File.Exists(file)) System.IO.File.Delete(file);
            ScreenCapture.CaptureScreenshot(file);
            log("screenshot " + file);
            return file;
        }

        /// <summary>
        /// Formats with one decimal and the invariant culture, so the separator is always a dot;
        /// 12.345 becomes "12.3".
        /// </summary>
        private static string N(float f)
        {
            return f.ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Removes every active effect whose category is zalnenex_drunk, so a drink test starts
        /// with no drunk effect left over from an earlier step.
        /// </summary>
        private static void Sober(Player p)
        {
            SEMan seman = p.GetSEMan();
            var drunk = new List<int>();
            foreach (StatusEffect se in seman.GetStatusEffects())
            {
                // Hashes are collected first and removed in a second pass, so the collection being
                // enumerated is not changed inside the loop.
                if (se != null && se.m_category == "zalnenex_drunk") drunk.Add(se.NameHash());
            }
            foreach (int hash in drunk) seman.RemoveStatusEffect(hash, true);
        }

        /// <summary>
        /// Does nothing when the player already has any food. Otherwise it adds one CookedMeat and
        /// eats it. If eating fails, the meat is taken back out of the inventory so it does not
        /// stay in the bag.
        /// </summary>
        private static void Feed(Player p, Action<string> log)
        {
            if (p.GetFoods().Count > 0) return;
            ItemDrop.ItemData meat = p.GetInventory().AddItem("CookedMeat", 1, 1, 0, 0L, "", false, false);
            if (meat != null && !p.ConsumeItem(p.GetInventory(), meat, false))
                p.GetInventory().RemoveItem(meat);
            log("fed the player one CookedMeat so 'no food lost' is measured on a real food (" + p.GetFoods().Count + " foods)");
        }

        /// <summary>
        /// Builds a readable list of every stat field that NoStats examines, for use in failure
        /// messages. It returns "none" for null and only the type name for effects that are not
        /// SE_Stats.
        /// </summary>
        private static string SeStats(StatusEffect se)
        {
            SE_Stats stats = se as SE_Stats;
            if (stats == null)
            {
                if (se == null) return "none";
                return se.GetType().Name + " (no stat fields at all)";
            }
            return "health up front " + stats.m_healthUpFront + ", over time " + stats.m_healthOverTime
                + ", stamina up front " + stats.m_staminaUpFront + ", stamina over time " + stats.m_staminaOverTime
                + ", eitr up front " + stats.m_eitrUpFront + ", eitr over time " + stats.m_eitrOverTime
                + ", regen x" + stats.m_healthRegenMultiplier + "/x" + stats.m_staminaRegenMultiplier + "/x" + stats.m_eitrRegenMultiplier
                + ", speed " + stats.m_speedModifier + ", carry " + stats.m_addMaxCarryWeight + ", armor " + stats.m_addArmor
                + ", damage x" + stats.m_damageModifier + ", resistances " + (stats.m_mods != null ? stats.m_mods.Count : 0)
                + ", health per tick " + stats.m_healthPerTick;
        }

        /// <summary>
        /// Returns true for an SE_Stats effect only when all additive amounts are 0, all
        /// multipliers are 1, there are no resistance entries and health per tick is 0. A non-null
        /// effect of another type counts as having no stats, and null returns false.
        /// </summary>
        private static bool NoStats(StatusEffect se)
        {
            SE_Stats stats = se as SE_Stats;
            if (stats == null) return se != null;
            if (stats.m_healthUpFront == 0f && stats.m_healthOverTime == 0f && stats.m_staminaUpFront == 0f
                && stats.m_staminaOverTime == 0f && stats.m_eitrUpFront == 0f && stats.m_eitrOverTime == 0f
                && stats.m_healthRegenMultiplier == 1f && stats.m_staminaRegenMultiplier == 1f && stats.m_eitrRegenMultiplier == 1f
                && stats.m_speedModifier == 0f && stats.m_addMaxCarryWeight == 0f && stats.m_addArmor == 0f && stats.m_damageModifier == 1f)
            {
                // This branch is reached only when every scalar field is neutral; a non-empty
                // resistance list still makes the result false.
                if (stats.m_mods == null || stats.m_mods.Count == 0) return stats.m_healthPerTick == 0f;
            }
            return false;
        }

        /// <summary>
        /// Accepts a spot only if it is in Meadows and its terrain is between 3 and 30 m above
        /// water level. Twelve surrounding samples must then stay close in height and at least 2 m
        /// above water.
        /// </summary>
        private static bool DryFlat(float x, float z, float water)
        {
            WorldGenerator world = WorldGenerator.instance;
            if (world.GetBiome(x, z, 0.02f, false) != Heightmap.Biome.Meadows) return false;
            float height = world.GetHeight(x, z);
            if (height < water + 3f || height > water + 30f) return false;
            for (int i = 0; i < 12; i++)
            {
                // The angle is i × 30 degrees, converted to radians. The first six samples fall at
                // 0–150 degrees on a 4 m ring with a 0.8 m height tolerance; the last six fall at
                // 180–330 degrees on a 9 m ring with a 1.6 m tolerance. Each ring therefore covers
                // only half the circle.
                float angle = i * 30f * 0.017453292f;
                float radius = i < 6 ? 4f : 9f;
                float h = world.GetHeight(x + Mathf.Cos(angle) * radius, z + Mathf.Sin(angle) * radius);
                if (Mathf.Abs(h - height) > (i < 6 ? 0.8f : 1.6f) || h < water + 2f) return false;
            }
            return true;
        }

        /// <summary>
        /// For each (base prefab, drink prefab) pair, puts one base into the fermenter and moves
        /// its clock back past the fermentation time. It then taps the fermenter and counts new
        /// drinks on the ground plus new drinks in the bag against the expected yield. Before the
        /// next pair, it deletes every world drop of that drink so the next count starts from zero.
        /// </summary>
        private static IEnumerator Brew(string tag, Fermenter st, GameObject go, ZNetView nv, List<KeyValuePair<string, string>> runs, int expected, Player p, ObjectDB db, Inventory inv, Func<string, bool, string, bool> check)
        {
            // GetStatus is looked up by name with AccessTools. If it is not found, the status
            // reads "?", which fails the "Ready" condition.
            MethodInfo status = AccessTools.Method(typeof(Fermenter), "GetStatus");
            foreach (KeyValuePair<string, string> run in runs)
            {
                GameObject basePrefab = db.GetItemPrefab(run.Key);
                GameObject drinkPrefab = db.GetItemPrefab(run.Value);
                string drinkLabel = drinkPrefab != null ? drinkPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : run.Value;
                // The inventory is searched by the item's shared name rather than its prefab name.
                // A base is added only when the bag has none.
                ItemDrop.ItemData item = basePrefab != null ? inv.GetItem(basePrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name, -1, false) : null;
                if (item == null) item = inv.AddItem(run.Key, 1, 1, 0, 0L, "", false, false);
                // UseItem runs only when an item exists, so a failed add counts as not added
                // instead of throwing.
                bool added = item != null && st.UseItem(p, item);
                yield return new WaitForSecondsRealtime(0.3f);
                // The content is read after a 0.3 s real-time wait; a correct load stores the
                // stable hash of the base prefab name, which is compared below.
                int content = nv.GetZDO().GetInt(ZDOVars.s_content, 0);
                // Moves the start time back by the fermentation duration plus 5 s. For example,
                // with a 2400 s duration the start becomes now minus 2405 s, so the status should
                // read Ready without any waiting.
                nv.GetZDO().Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks - TimeSpan.FromSeconds(st.m_fermentationDuration + 5f).Ticks);
                string s = status != null ? status.Invoke(st, null).ToString() : "?";
                int worldBefore = CountDrops(run.Value);
                int invBefore = inv.CountItems(drinkLabel, -1, true);
                // Counts taken just before the tap are the baseline; the drink may drop into the
                // world or be picked up straight away, so both are measured.
                bool tapped = st.Interact(p, false, false);
                yield return new WaitForSecondsRealtime(0.2f);
                // The content after the tap appears only in the report and is not part of the pass
                // condition.
                int contentAfterTap = nv.GetZDO().GetInt(ZDOVars.s_content, 0);
                // Waits the fermenter's tap delay plus 1.5 s of real time, so the dropped items
                // have time to spawn before they are counted.
                yield return new WaitForSecondsRealtime(st.m_tapDelay + 1.5f);
                int worldNew = CountDrops(run.Value) - worldBefore;
                int invNew = inv.CountItems(drinkLabel, -1, true) - invBefore;
                // The distances are measured from the output point when one is set, and from the
                // fermenter object otherwise.
                string near = NearestDrops(run.Value, st.m_outputPoint != null ? st.m_outputPoint.position : go.transform.position);
                int baseHash = run.Key.GetStableHashCode();
                check("funDrinks " + tag + " ferments " + run.Key,
                    added && content == baseHash && s == "Ready" && worldNew + invNew == expected,
                    "added " + added + ", content " + (content == baseHash ? run.Key : content.ToString())
                    + ", status after the clock skip " + s + ", tap " + tapped + " (content after tap " + contentAfterTap + "), "
                    + worldNew + " new " + run.Value + " on the ground + " + invNew + " picked up (want " + expected + "); " + near);
                // Each matching drop is claimed and destroyed through the network scene. A drop
                // without a valid view is left in place.
                foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                {
                    if (drop == null || Utils.GetPrefabName(drop.gameObject) != run.Value) continue;
                    ZNetView view = drop.GetComponent<ZNetView>();
                    if (view != null && view.IsValid())
                    {
                        view.ClaimOwnership();
                        ZNetScene.instance.Destroy(drop.gameObject);
                    }
                }
            }
        }

        /// <summary>
        /// Sums the stack size of every world drop whose prefab name matches, counting a drop with
        /// a stack of 0 or less as 1. For example, drops with stacks 3 and 0 give 4.
        /// </summary>
        private static int CountDrops(string prefab)
        {
            int count = 0;
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (drop != null && Utils.GetPrefabName(drop.gameObject) == prefab)
                    count += Mathf.Max(1, drop.m_itemData.m_stack);
            }
            return count;
        }

        /// <summary>
        /// Lists the distance of every matching world drop, in no particular order, for failure
        /// messages; it returns a fixed phrase when there are none.
        /// </summary>
        private static string NearestDrops(string prefab, Vector3 at)
        {
            var distances = new List<string>();
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (drop != null && Utils.GetPrefabName(drop.gameObject) == prefab)
                    distances.Add(N(Vector3.Distance(drop.transform.position, at)) + " m");
            }
            if (distances.Count != 0)
                return prefab + " in the world at " + string.Join(", ", distances.ToArray()) + " from the output point";
            return "none of them in the world";
        }

        /// <summary>
        /// A snapshot of the modifier totals from all of the player's active effects together, plus
        /// the sorted names of effects outside the drunk category. Two snapshots are compared with
        /// Diff.
        /// </summary>
        private sealed class Mods
        {
            internal float RegenH;
            internal float RegenS;
            internal float RegenE;
            internal float Carry;
            internal float Noise;
            internal float Stealth;
            internal float Run;
            internal float Jump;
            internal float Fall;
            /// <summary>
            /// Sorted, comma-joined names of the non-drunk effects. CheckTotals uses it to decide
            /// whether the totals can be compared at all.
            /// </summary>
            internal string Others;

            /// <summary>
            /// Each total starts from the same baseline that Probe uses for the matching hook. A
            /// neutral set of effects leaves regen at 1, carry at 300, noise and stealth at 1, run
            /// drain at 1, jump stamina at 10 and fall damage at 10.
            /// </summary>
            internal static Mods Of(Player p)
            {
                SEMan seman = p.GetSEMan();
                var mods = new Mods();
                mods.RegenH = 1f;
                seman.ModifyHealthRegen(ref mods.RegenH);
                mods.RegenS = 1f;
                seman.ModifyStaminaRegen(ref mods.RegenS);
                mods.RegenE = 1f;
                seman.ModifyEitrRegen(ref mods.RegenE);
                mods.Carry = 300f;
                seman.ModifyMaxCarryWeight(300f, ref mods.Carry);
                mods.Noise = 1f;
                seman.ModifyNoise(1f, ref mods.Noise);
                mods.Stealth = 1f;
                seman.ModifyStealth(1f, ref mods.Stealth);
                mods.Run = 1f;
                // The run-drain and jump-stamina calls pass an extra true argument that the
                // single-effect calls in Probe do not pass.
                seman.ModifyRunStaminaDrain(1f, ref mods.Run, p.transform.forward, true);
                mods.Jump = 10f;
                seman.ModifyJumpStaminaUsage(10f, ref mods.Jump, true);
                mods.Fall = 10f;
                seman.ModifyFallDamage(10f, ref mods.Fall);
                var others = new List<string>();
                foreach (StatusEffect se in seman.GetStatusEffects())
                {
                    // Drunk-category effects are left out, so the drink under test does not change
                    // Others; a Wet effect or any other effect that starts or ends does change it.
                    if (se != null && se.m_category != "zalnenex_drunk") others.Add(se.name);
                }
                others.Sort();
                mods.Others = string.Join(",", others.ToArray());
                return mods;
            }

            /// <summary>
            /// Returns an empty string when all nine totals match within 0.0001. Otherwise it
            /// returns one "name before -&gt; now" entry for each total that moved.
            /// </summary>
            internal string Diff(Mods now)
            {
                var diffs = new List<string>();
                Cmp(diffs, "health regen", RegenH, now.RegenH);
                Cmp(diffs, "stamina regen", RegenS, now.RegenS);
                Cmp(diffs, "eitr regen", RegenE, now.RegenE);
                Cmp(diffs, "carry", Carry, now.Carry);
                Cmp(diffs, "noise", Noise, now.Noise);
                Cmp(diffs, "stealth", Stealth, now.Stealth);
                Cmp(diffs, "run stamina", Run, now.Run);
                Cmp(diffs, "jump stamina", Jump, now.Jump);
                Cmp(diffs, "fall damage", Fall, now.Fall);
                return string.Join("; ", diffs.ToArray());
            }

            private static void Cmp(List<string> diffs, string name, float before, float now)
            {
                // The tolerance absorbs float noise: 1 against 1.00005 adds nothing, while 1
                // against 1.5 adds "health regen 1 -> 1.5".
                if (Mathf.Abs(before - now) > 0.0001f) diffs.Add(name + " " + before + " -> " + now);
            }

            /// <summary>
            /// Prints only regen, carry and run stamina together with the other-effects list;
            /// noise, stealth, jump and fall appear only through Diff.
            /// </summary>
            public override string ToString()
            {
                return "regen x" + RegenH + "/x" + RegenS + "/x" + RegenE + ", carry " + Carry + ", run stamina x" + Run
                    + " [other effects: " + (Others.Length > 0 ? Others : "none") + "]";
            }
        }

        /// <summary>
        /// Gets the player onto dry, flat Meadows ground in clear weather with no Wet effect. It
        /// writes the outcome into ok[0], which callers read after the loop because iterators
        /// cannot have out parameters. ok[0] is cleared first, so any early exit leaves it false.
        /// </summary>
        private static IEnumerator Settle(Action<string> log, Func<string, bool, string, bool> check, bool[] ok)
        {
            ok[0] = false;
            Player p = Player.m_localPlayer;
            if (p == null || WorldGenerator.instance == null || ZoneSystem.instance == null)
            {
                check("test place", false, "no player / world");
                yield break;
            }
            float water = ZoneSystem.instance.m_waterLevel;
            // Forces the weather to Clear through the debug environment setting; the callers save
            // the old value and restore it in their finally blocks.
            if (EnvMan.instance != null) EnvMan.instance.m_debugEnv = "Clear";
            Vector3 start = p.transform.position;
            // The current spot is kept only if the player is free, grounded, dry, and standing
            // within 1.5 m of the generated terrain height at a spot DryFlat accepts. The height
            // test rules out standing on a built structure.
            bool already = !p.IsAttached() && p.IsOnGround() && !p.InWater() && DryFlat(start.x, start.z, water)
                && Mathf.Abs(start.y - WorldGenerator.instance.GetHeight(start.x, start.z)) < 1.5f;
            if (!already)
            {
                if (p.IsAttached()) p.AttachStop();
                Vector3 target = Vector3.zero;
                bool found = false;
                // Searches outward in rings 40 m apart, up to 4 km. Each ring has about one sample
                // every 40 m of circumference, with at least 8; the radius-0 ring tests only the
                // starting point.
                for (float radius = 0f; radius <= 4000f && !found; radius += 40f)
                {
                    // 6.2831855 is 2π. For radius 400, this gives 2π × 400 / 40 ≈ 62.8, rounded to
                    // 63 points. For radius 40, it gives 6.28, raised to the minimum of 8.
                    int steps = radius < 1f ? 1 : Mathf.Max(8, Mathf.RoundToInt(6.2831855f * radius / 40f));
                    for (int i = 0; i < steps && !found; i++)
                    {
                        float angle = i * 2f * 3.1415927f / steps;
                        float x = start.x + Mathf.Cos(angle) * radius;
                        float z = start.z + Mathf.Sin(angle) * radius;
                        if (DryFlat(x, z, water))
                        {
                            target = new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z);
                            found = true;
                        }
                    }
                }
                // Stops the whole setup if no spot was found; the message gives the target and its
                // distance.
                if (!check("test place found", found, found
                    ? "dry flat Meadows ground at " + target.ToString("F0") + ", " + N(Vector3.Distance(start, target)) + " m from " + start.ToString("F0") + (p.IsAttached() ? " (was attached)" : "")
                    : "no dry flat Meadows ground within 4 km"))
                    yield break;
                // The player is placed 1.5 m above the ground so the teleport does not put them
                // inside the terrain.
                p.TeleportTo(target + Vector3.up * 1.5f, p.transform.rotation, true);
                yield return new WaitForSecondsRealtime(1f);
                float waited = 0f;
                // Waits in 0.5 s steps while the teleport is still running, for at most 60 s; the
                // wait ends without failing even if the teleport has not finished.
                while (p != null && p.IsTeleporting() && waited < 60f)
                {
                    waited += 0.5f;
                    yield return new WaitForSecondsRealtime(0.5f);
                }
                yield return new WaitForSecondsRealtime(2f);
                waited = 0f;
                // Then waits up to 10 s for the player to land.
                while (p != null && !p.IsOnGround() && waited < 10f)
                {
                    waited += 0.25f;
                    yield return new WaitForSecondsRealtime(0.25f);
                }
                // The local player is read again after the waits, and the test stops if there is
                // none.
                p = Player.m_localPlayer;
                if (p == null)
                {
                    check("test place", false, "player gone after the teleport");
                    yield break;
                }
            }
            yield return new WaitForSecondsRealtime(2f);
            // Any Wet effect is removed, then the state is checked again 1 s later.
            if (p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet))
                p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);
            yield return new WaitForSecondsRealtime(1f);
            bool wet = p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet);
            // The final pass requires the player to be grounded, not in water, not attached and
            // not wet; only this result is written to ok[0].
            ok[0] = check("test place ready", p.IsOnGround() && !p.InWater() && !p.IsAttached() && !wet,
                "at " + p.transform.position.ToString("F0") + " (" + (already ? "already there" : "teleported") + "), on ground " + p.IsOnGround()
                + ", in water " + p.InWater() + ", wet " + wet + ", weather " + (EnvMan.instance != null ? EnvMan.instance.m_debugEnv : "?"));
        }

        /// <summary>
        /// Walks the player straight ahead for the given real-time seconds by feeding forward input
        /// every physics step. It stops early when the terrain 2 m ahead is within 1.5 m of water
        /// level.
        /// </summary>
        private static IEnumerator Walk(Player p, float seconds, Action<string> log)
        {
            PlayerController controller = p.GetComponent<PlayerController>();
            bool wasEnabled = controller != null && controller.enabled;
            Vector3 start = p.transform.position;
            // The controller is disabled so it cannot overwrite the controls set here. Its earlier
            // enabled state is saved and restored afterwards.
            if (controller != null) controller.enabled = false;
            try
            {
                // If there is no ZoneSystem, a water level of 30 is used.
                float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
                float until = Time.realtimeSinceStartup + seconds;
                while (p != null && Time.realtimeSinceStartup < until)
                {
                    Vector3 ahead = p.transform.position + p.transform.forward * 2f;
                    if (WorldGenerator.instance != null && WorldGenerator.instance.GetHeight(ahead.x, ahead.z) < water + 1.5f)
                    {
                        log("walk stopped: water ahead");
                        break;
                    }
                    // The forward input must be set again every physics step, which is why the
                    // loop waits for each fixed update.
                    p.SetControls(new Vector3(0f, 0f, 1f), false, false, false, false, false, false, false, false, false, false, false);
                    yield return new WaitForFixedUpdate();
                }
            }
            finally
            {
                // Movement input is cleared and the controller restored whenever the loop ends or
                // breaks, so the player does not keep walking after the test.
                if (p != null) p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
                if (controller != null) controller.enabled = wasEnabled;
            }
            if (p != null)
                log("walked " + N(Vector3.Distance(start, p.transform.position)) + " m in " + N(seconds) + " s");
        }

        /// <summary>
        /// Tests Kingdom Ale from the moment it is drunk until its effect ends. It checks that the
        /// sway, blur and heat looks start, that hiccups and burps occur, and that exactly one puke
        /// fires. It also checks that no modifier, food or health changes, and that every look is
        /// turned off once the effect ends.
        /// </summary>
        internal static IEnumerator DrunkTest(Action<string> log, Func<string, bool, string, bool> check)
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                check("drunk", false, "no local player");
                yield break;
            }
            string weather = EnvMan.instance != null ? EnvMan.instance.m_debugEnv : "";
            // The override set here is undone with -1 in the finally block, together with the
            // saved weather.
            DrunkLook.SetAleTestOverride(1);
            try
            {
                var placed = new bool[1];
                IEnumerator settle = Settle(log, check, placed);
                while (settle.MoveNext()) yield return settle.Current;
                p = Player.m_localPlayer;
                if (!placed[0] || p == null) yield break;
                int aleHash = DrunkLook.AleHash();
                // An ale hash of 0 means the ale effect was not found, and the test stops.
                if (!check("drunk ale effect found", aleHash != 0, DrunkLook.AleSeNote)) yield break;
                StatusEffect aleSe = DrunkLook.AleSe;
                float ttl = aleSe.m_ttl;
                // The config counts as live only when the running effect's ttl is within 0.1 s of
                // 120, its category is zalnenex_drunk and it has no stats. If it is not live, the
                // test continues and times everything against the ttl the effect actually has.
                bool live = Mathf.Abs(ttl - 120f) < 0.1f && aleSe.m_category == "zalnenex_drunk" && NoStats(aleSe);
                check("drunk ale config is live (ttl 120, category zalnenex_drunk, no stats)", live, live
                    ? "live: " + DrunkLook.AleSeNote + "; " + SeStats(aleSe)
                    : "STALE - the running ale effect has " + DrunkLook.AleSeNote + "; " + SeStats(aleSe)
                      + ". [mod_settings] wrote Odin's cfg at this game start after Odin had read it - launch once more and rerun. The rest of this step uses the LIVE ttl "
                      + N(ttl) + " s.");
                // Leftover drunk effects are cleared and food is made sure before the baseline
                // snapshot, so the later checks compare against a known state.
                Sober(p);
                Feed(p, log);
                yield return new WaitForSecondsRealtime(1f);

                Mods before = Mods.Of(p);
                string foods = FoodNames(p);
                float health = p.GetHealth();
                log("drunk: before - " + before + ", foods [" + foods + "], health " + N(health) + "/" + N(p.GetMaxHealth()));
                // The counters are reset just before drinking, so all later counts belong to this
                // one drink.
                DrunkLook.ResetCounters();
                ItemDrop.ItemData ale = p.GetInventory().AddItem("GB_Kingdom_Ale", 1, 1, 0, 0L, "", false, false);
                bool drunk = ale != null && p.ConsumeItem(p.GetInventory(), ale, false);
                // Game time is used for every timing check on the effect; the real-time stamp is
                // only reported alongside it.
                float drankAt = Time.time;
                float drankAtReal = Time.realtimeSinceStartup;
                if (!check("drunk consume", drunk && p.GetSEMan().HaveStatusEffect(aleHash), "Kingdom Ale given and drunk: " + drunk))
                    yield break;
                // Waits 2 s of real time, so that the looks have run for a number of frames before
                // they are checked.
                yield return new WaitForSecondsRealtime(2f);

                log("drunk: look uses - " + DrunkLook.Uses);
                check("drunk 1 sway starts", DrunkLook.SwayFrames > 0,
                    DrunkLook.SwayFrames + " frames swayed, roll now " + N(DrunkLook.LastRoll) + " deg (GameCamera.LateUpdate postfix, roll + bob)");
                check("drunk 2 blur starts", DrunkLook.BlurFrames > 0, DrunkLook.BlurFrames + " frames; " + DrunkLook.BlurHow);
                HeatDistortImageEffect heat = GameCamera.instance != null ? GameCamera.instance.m_heatDistortImageEffect : null;
                bool heatOn;
                float heatValue = DrunkLook.HeatScreenValue(out heatOn);
                Heightmap.Biome biome = WorldGenerator.instance == null
                    ? Heightmap.Biome.None
                    : WorldGenerator.instance.GetBiome(p.transform.position.x, p.transform.position.z, 0.02f, false);
                string heatState = heat == null
                    ? "missing"
                    : (heat.enabled ? "on" : "off") + " field " + heat.m_intensity.ToString("0.000", CultureInfo.InvariantCulture);
                // The heat look is required to be on outside Ash Lands, with frames counted, the
                // camera's heat effect enabled, and a positive shader intensity.
                check("drunk 3 heat starts",
                    biome != Heightmap.Biome.AshLands && DrunkLook.HeatFrames > 0 && heat != null && heat.enabled && heatOn && heatValue > 0f,
                    DrunkLook.HeatFrames + " frames; biome " + biome + "; heat image effect " + heatState
                    + "; rendered shader _Intensity " + heatValue.ToString("0.000", CultureInfo.InvariantCulture));
                // The running instance of the effect is probed rather than the template, so any
                // change applied at run time is caught as well.
                StatusEffect running = p.GetSEMan().GetStatusEffect(aleHash);
                string probe = Probe(running, p);
                check("drunk the ale's effect changes no modifier", probe.Length == 0, probe.Length != 0
                    ? probe
                    : "every status-effect modifier neutral (regen, speed, carry, armor, stamina uses, resistances, attack, skills, over-time)");

                while (Time.time - drankAt < 5f) yield return new WaitForSecondsRealtime(0.1f);
                // The first screenshot is taken 5 s after drinking; the loop above polls game time
                // every 0.1 s.
                Shot("drunk5", log);
                // The first span is min(60, ttl − 2), so it ends before the effect does. A ttl of
                // 120 gives 60; a ttl of 30 gives 28.
                float firstSpan = Mathf.Min(60f, ttl - 2f);
                while (Time.time - drankAt < firstSpan) yield return new WaitForSecondsRealtime(0.5f);
                if (ttl > 60.5f) Shot("drunk60", log);
                else log("drunk: no drunk60 shot - the live effect lasts only " + N(ttl) + " s (stale config, see above)");
                // Requires at least one sound every 15 s of the span: floor((60 − 0.5) / 15) = 3
                // for a 60 s span. The "at most" figure, floor(span / 6), appears only in the
                // message.
                int atLeast = Mathf.FloorToInt((firstSpan - 0.5f) / 15f);
                check("drunk 4 hiccups/burps happen", DrunkLook.Burps + DrunkLook.Hiccups >= atLeast,
                    DrunkLook.Burps + " burps + " + DrunkLook.Hiccups + " hiccups in the first " + N(firstSpan)
                    + " s (at least " + atLeast + ", at most " + Mathf.FloorToInt(firstSpan / 6f) + ")");
                CheckTotals("drunk all effects together unchanged while drunk", before, Mods.Of(p), log, check);

                // Waits until the effect is gone, or until 20 s past the ttl, so a stuck effect
                // cannot hold the test forever.
                while (p != null && p.GetSEMan().HaveStatusEffect(aleHash) && Time.time - drankAt < ttl + 20f)
                    yield return new WaitForSecondsRealtime(0.1f);
                float lasted = Time.time - drankAt;
                yield return new WaitForSecondsRealtime(0.5f);

                p = Player.m_localPlayer;
                if (p == null)
                {
                    check("drunk", false, "player gone");
                    yield break;
                }
                // Passes if the effect is gone and it lasted within 3 s of the ttl.
                check("drunk ends at the effect's time to live",
                    !p.GetSEMan().HaveStatusEffect(aleHash) && Mathf.Abs(lasted - ttl) <= 3f,
                    "effect gone after " + N(lasted) + " s game time (" + N(Time.realtimeSinceStartup - drankAtReal)
                    + " s real); live ttl " + N(ttl) + " s" + (live ? "" : " (STALE - expected 120)"));
                // Every look must be back to its off state: no active look, nothing left saved or
                // touched, and a camera roll of exactly 0.
                check("drunk all looks off",
                    DrunkLook.Active == DrinkLook.None && !DrunkLook.DofSaved && !DrunkLook.HeatTouched && !DrunkLook.PostSaved && DrunkLook.LastRoll == 0f,
                    "active " + DrunkLook.Active + ", depth of field restored " + !DrunkLook.DofSaved + ", heat restored " + !DrunkLook.HeatTouched
                    + ", post-processing restored " + !DrunkLook.PostSaved + ", roll " + DrunkLook.LastRoll);
                check("drunk 5 puke fired once", DrunkLook.Pukes == 1, DrunkLook.Pukes + " puke(s): " + DrunkLook.PukeUses);
                // The puke count is checked again 3 s later to catch a second puke fired after the
                // effect ended.
                yield return new WaitForSecondsRealtime(3f);

                check("drunk 5 puke not repeated", DrunkLook.Pukes == 1, DrunkLook.Pukes + " puke(s) 3 s later");
                // With lasted = 120, the minimum is floor(119.5 / 15) = 7. Once the minimum
                // reaches 4, both burps and hiccups must have occurred at least once.
                int wholeLeast = Mathf.FloorToInt((lasted - 0.5f) / 15f);
                bool enough = DrunkLook.Burps + DrunkLook.Hiccups >= wholeLeast
                    && (wholeLeast < 4 || (DrunkLook.Burps > 0 && DrunkLook.Hiccups > 0));
                check("drunk 4 hiccups/burps over the whole effect", enough,
                    DrunkLook.Burps + " burps + " + DrunkLook.Hiccups + " hiccups in " + N(lasted) + " s (at least " + wholeLeast
                    + ", at most " + Mathf.FloorToInt(lasted / 6f) + "; both kinds once there are 4 or more - never more than 3 of a kind in a row)");
                string foodsAfter = FoodNames(p);
                check("drunk no food lost (the puke is look and sound only)", foodsAfter == foods,
                    "foods [" + foods + "] -> [" + foodsAfter + "] (their timers decay naturally)");
                // Health may not fall by more than 0.5 below min(starting health, current max).
                // Max health can drop as food decays, so health 80 with a later max of 75 needs at
                // least 74.5.
                check("drunk no damage", p.GetHealth() >= Mathf.Min(health, p.GetMaxHealth()) - 0.5f,
                    "health " + N(health) + " -> " + N(p.GetHealth()) + " (max now " + N(p.GetMaxHealth()) + ", falls with food decay)");
                CheckTotals("drunk all effects together unchanged after", before, Mods.Of(p), log, check);
                log("drunk: totals - " + DrunkLook.Burps + " burps, " + DrunkLook.Hiccups + " hiccups, sway frames " + DrunkLook.SwayFrames
                    + ", blur frames " + DrunkLook.BlurFrames + ", heat frames " + DrunkLook.HeatFrames);
            }
            finally
            {
                DrunkLook.SetAleTestOverride(-1);
                if (EnvMan.instance != null) EnvMan.instance.m_debugEnv = weather;
            }
        }

        /// <summary>
        /// Tests the added drinks end to end. It checks their registration, crafts each base at a
        /// placed mead cauldron, and checks the keg's conversions. It brews in the keg and then in
        /// a vanilla fermenter through FermenterPart. Finally it drinks each drink and follows its
        /// look for the whole 120 s effect.
        /// </summary>
        internal static IEnumerator FunDrinksTest(Action<string> log, Func<string, bool, string, bool> check)
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                check("funDrinks", false, "no local player");
                yield break;
            }
            string weather = EnvMan.instance != null ? EnvMan.instance.m_debugEnv : "";
            FunDrinks.SetTestOverride(1);
            GameObject cauldron = null;
            GameObject keg = null;
            // A one-element array lets FermenterPart return the fermenter it places, so the
            // finally block here can remove it together with the cauldron and the keg.
            var fermenter = new GameObject[1];
            try
            {
                var placed = new bool[1];
                IEnumerator settle = Settle(log, check, placed);
                while (settle.MoveNext()) yield return settle.Current;
                p = Player.m_localPlayer;
                if (!placed[0] || p == null) yield break;
                ObjectDB db = ObjectDB.instance;
                ZNetScene scene = ZNetScene.instance;
                log("funDrinks: " + FunDrinks.MakeNote + "; " + FunDrinks.StationNote + "; " + FunDrinks.KegNote);

                foreach (DrinkDef drink in FunDrinks.Drinks)
                {
                    // Registered means the base and drink prefabs exist and are the same objects
                    // in both ObjectDB and ZNetScene, and that ObjectDB returns this drink's own
                    // status effect.
                    bool registered = drink.BasePrefab != null && drink.DrinkPrefab != null
                        && db.GetItemPrefab(drink.BaseName) == drink.BasePrefab && db.GetItemPrefab(drink.DrinkName) == drink.DrinkPrefab
                        && scene.GetPrefab(drink.BaseName) == drink.BasePrefab && scene.GetPrefab(drink.DrinkName) == drink.DrinkPrefab
                        && db.GetStatusEffect(drink.Se.NameHash()) == drink.Se;
                    ItemDrop.ItemData.SharedData shared = drink.DrinkPrefab != null ? drink.DrinkPrefab.GetComponent<ItemDrop>().m_itemData.m_shared : null;
                    // The item data must also match fixed values: weight 1, stack 10, ttl 120, the
                    // drunk category, and the effect icon equal to the drink's first icon.
                    check("funDrinks registered " + drink.Key,
                        registered && shared != null && shared.m_weight == 1f && shared.m_maxStackSize == 10
                        && shared.m_consumeStatusEffect == drink.Se && drink.Se.m_ttl == 120f && drink.Se.m_category == "zalnenex_drunk"
                        && shared.m_icons.Length > 0 && drink.Se.m_icon == shared.m_icons[0],
                        drink.BaseLabel + " / " + drink.DrinkLabel + ": ObjectDB + ZNetScene + status effect '" + drink.SeName
                        + "' (ttl 120, zalnenex_drunk, icon = drink icon), weight 1, stack 10");
                }

                GameObject cauldronPrefab = scene.GetPrefab("piece_MeadCauldron");
                if (!check("funDrinks Mead ketill prefab", cauldronPrefab != null && cauldronPrefab.GetComponent<CraftingStation>() != null, "piece_MeadCauldron"))
                    yield break;
                // The cauldron is instantiated directly 2.5 m in front of the player, not built,
                // and then gets 1 s to initialise.
                cauldron = UnityEngine.Object.Instantiate(cauldronPrefab, p.transform.position + p.transform.forward * 2.5f, p.transform.rotation);
                yield return new WaitForSecondsRealtime(1f);

                CraftingStation station = cauldron.GetComponent<CraftingStation>();
                // Setting the crafting station makes the requirement checks below count this
                // cauldron as the nearby station.
                p.SetCraftingStation(station);
                Inventory inv = p.GetInventory();
                foreach (DrinkDef drink in FunDrinks.Drinks)
                {
                    Recipe recipe = drink.Recipe;
                    // Only a recipe that is enabled and bound to a station with the cauldron's
                    // name is tested further; any other recipe fails and is skipped.
                    bool atStation = recipe != null && recipe.m_enabled && recipe.m_craftingStation != null && recipe.m_craftingStation.m_name == station.m_name;
                    string detail = recipe == null
                        ? "no recipe"
                        : "station " + (recipe.m_craftingStation != null ? recipe.m_craftingStation.m_name : "none") + ", enabled " + recipe.m_enabled + ", cost " + drink.Cost;
                    if (!check("funDrinks recipe " + drink.Key, atStation, detail)) continue;
                    bool hadBefore = p.HaveRequirements(recipe, false, 1, 1);
                    var counts = new Dictionary<string, int>();
                    // Each ingredient is added in its recipe amount, and its count is recorded
                    // after the add, so the later drop measures only what crafting took.
                    foreach (Piece.Requirement req in recipe.m_resources)
                    {
                        string name = req.m_resItem.m_itemData.m_shared.m_name;
                        inv.AddItem(req.m_resItem.gameObject.name, req.m_amount, 1, 0, 0L, "", false, false);
                        counts[name] = inv.CountItems(name, -1, true);
                    }
                    bool canCraft = p.HaveRequirements(recipe, false, 1, 1);
                    int basesBefore = inv.CountItems(drink.BaseLabel, -1, true);
                    if (canCraft)
                    {
                        // Crafting is done without the UI: the resources are consumed and then the
                        // recipe's amount of base is added, tagged with the player's ID and name.
                        p.ConsumeResources(recipe.m_resources, 1, -1, 1);
                        inv.AddItem(drink.BaseName, recipe.m_amount, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
                    }
                    var used = new List<string>();
                    bool allUsed = true;
                    foreach (Piece.Requirement req in recipe.m_resources)
                    {
                        string name = req.m_resItem.m_itemData.m_shared.m_name;
                        int left = inv.CountItems(name, -1, true);
                        // Every ingredient must drop by exactly its recipe amount, and the base
                        // count must rise by exactly 1.
                        if (counts[name] - left != req.m_amount) allUsed = false;
                        used.Add(req.m_resItem.gameObject.name + " " + (counts[name] - left) + "/" + req.m_amount);
                    }
                    check("funDrinks craft " + drink.Key,
                        canCraft && allUsed && inv.CountItems(drink.BaseLabel, -1, true) == basesBefore + 1,
                        "at the Mead ketill: requirements met " + canCraft + " (before giving the ingredients: " + hadBefore + "), used "
                        + string.Join(", ", used.ToArray()) + ", " + drink.BaseLabel + " " + basesBefore + " -> " + inv.CountItems(drink.BaseLabel, -1, true));
                }
                // The crafting station is cleared after the crafting loop.
                p.SetCraftingStation(null);

                GameObject kegPrefab = scene.GetPrefab("GB_Kingdom_Ale_Keg");
                Fermenter kegFermenter = kegPrefab != null ? kegPrefab.GetComponentInChildren<Fermenter>(true) : null;
                if (!check("funDrinks keg prefab", kegFermenter != null, FunDrinks.KegNote)) yield break;
                var listed = new List<string>();
                // All conversions on the keg prefab are listed for the report, whether or not they
                // are checked.
                foreach (Fermenter.ItemConversion conversion in kegFermenter.m_conversion)
                {
                    listed.Add((conversion.m_from != null ? conversion.m_from.gameObject.name : "?") + " -> "
                        + (conversion.m_to != null ? conversion.m_to.gameObject.name : "?") + " x" + conversion.m_producedItems);
                }
                var bases = new List<string>();
                bases.Add("GB_Kingdom_Ale_Base");
                foreach (DrinkDef drink in FunDrinks.Drinks) bases.Add(drink.BaseName);
                // found counts the bases, the ale base plus one per drink, that have a conversion
                // on the keg; each one must produce the same number of items as the conversion to
                // Kingdom Ale. Only the first matching conversion for each base is checked.
                int found = 0;
                int aleYield = -1;
                foreach (Fermenter.ItemConversion conversion in kegFermenter.m_conversion)
                {
                    if (conversion.m_to != null && conversion.m_to.gameObject.name == "GB_Kingdom_Ale")
                        aleYield = conversion.m_producedItems;
                }
                bool sameYield = true;
                foreach (string baseName in bases)
                {
                    foreach (Fermenter.ItemConversion conversion in kegFermenter.m_conversion)
                    {
                        if (conversion.m_from != null && conversion.m_from.gameObject.name == baseName)
                        {
                            found++;
                            if (conversion.m_producedItems != aleYield) sameYield = false;
                            break;
                        }
                    }
                }
                // The check requires exactly five matched bases with the same yield.
                check("funDrinks keg lists 5 conversions", found == 5 && sameYield,
                    kegFermenter.m_conversion.Count + " conversions: " + string.Join("; ", listed.ToArray())
                    + "; fermentation " + kegFermenter.m_fermentationDuration + " s");

                // The keg goes 5 m to the player's right, at ground height, and then gets 1.5 s to
                // start up.
                Vector3 kegAt = p.transform.position + p.transform.right * 5f;
                kegAt.y = ZoneSystem.instance.GetGroundHeight(kegAt);
                keg = UnityEngine.Object.Instantiate(kegPrefab, kegAt, p.transform.rotation);
                yield return new WaitForSecondsRealtime(1.5f);

                Fermenter placedKeg = keg != null ? keg.GetComponentInChildren<Fermenter>() : null;
                ZNetView kegView = placedKeg != null ? placedKeg.GetComponent<ZNetView>() : null;
                string kegDetail = placedKeg == null
                    ? "no Fermenter"
                    : placedKeg.m_conversion.Count + " conversions on the placed keg at " + keg.transform.position.ToString("F1")
                      + ", owner " + (kegView != null && kegView.IsValid() && kegView.IsOwner())
                      + ", output point " + (placedKeg.m_outputPoint != null ? placedKeg.m_outputPoint.position.ToString("F1") : "MISSING");
                // The placed keg must have a valid view that this client owns, and the same number
                // of conversions as the prefab, before brewing starts.
                if (!check("funDrinks keg placed",
                    placedKeg != null && kegView != null && kegView.IsValid() && kegView.IsOwner() && placedKeg.m_conversion.Count == kegFermenter.m_conversion.Count,
                    kegDetail))
                    yield break;

                // Brewing runs the ale base first and then each drink's base, each paired with the
                // drink prefab it should produce. The same list is reused for the fermenter.
                var runs = new List<KeyValuePair<string, string>>();
                runs.Add(new KeyValuePair<string, string>("GB_Kingdom_Ale_Base", "GB_Kingdom_Ale"));
                foreach (DrinkDef drink in FunDrinks.Drinks)
                    runs.Add(new KeyValuePair<string, string>(drink.BaseName, drink.DrinkName));
                // Each keg run must produce the ale's yield; -1 means no ale conversion was found,
                // which cannot match any count.
                IEnumerator brew = Brew("keg", placedKeg, keg, kegView, runs, aleYield, p, db, inv, check);
                while (brew.MoveNext()) yield return brew.Current;
                IEnumerator fermenterPart = FermenterPart(p, db, scene, inv, runs, check, log, fermenter);
                while (fermenterPart.MoveNext()) yield return fermenterPart.Current;

                foreach (DrinkDef drink in FunDrinks.Drinks)
                {
                    p = Player.m_localPlayer;
                    if (p == null)
                    {
                        check("funDrinks", false, "player gone");
                        yield break;
                    }
                    // Each drink starts from the same state: no drunk effect, food eaten, no Wet
                    // effect, and 1 s to settle.
                    Sober(p);
                    Feed(p, log);
                    if (p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet))
                        p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);
                    yield return new WaitForSecondsRealtime(1f);

                    Mods before = Mods.Of(p);
                    string foods = FoodNames(p);
                    float health = p.GetHealth();
                    // Records whether the player is already inside a heat area, so the later check
                    // can only fail if the drink changes that.
                    bool inHeat = EffectArea.IsPointInsideArea(p.transform.position, EffectArea.Type.Heat, 0.5f) != null;
                    DrunkLook.ResetCounters();
                    ItemDrop.ItemData item = p.GetInventory().AddItem(drink.DrinkName, 1, 1, 0, 0L, "", false, false);
                    bool drunk = item != null && p.ConsumeItem(p.GetInventory(), item, false);
                    float drankAt = Time.time;
                    int hash = drink.Se.NameHash();
                    StatusEffect se = p.GetSEMan().GetStatusEffect(hash);
                    // A failed drink check skips to the next drink instead of stopping the whole
                    // test.
                    if (!check("funDrinks drink " + drink.Key,
                        drunk && se != null && se.m_ttl == 120f && se.m_icon == drink.Se.m_icon,
                        "drunk " + drunk + ", effect " + (se != null ? se.name + " ttl " + se.m_ttl + " category " + se.m_category : "missing")))
                        continue;
                    string probe = Probe(se, p);
                    check("funDrinks " + drink.Key + " changes no modifier", probe.Length == 0, probe.Length != 0 ? probe : "every status-effect modifier neutral");
                    // Moonshine gets a 4 s walk first, since its look check below requires at
                    // least one footprint.
                    if (drink.Look == DrinkLook.Moonshine)
                    {
                        yield return new WaitForSecondsRealtime(1f);
                        IEnumerator walk = Walk(p, 4f, log);
                        while (walk.MoveNext()) yield return walk.Current;
                    }
                    while (Time.time - drankAt < 10f) yield return new WaitForSecondsRealtime(0.1f);

                    Shot(drink.Shot, log);
                    log("funDrinks " + drink.Key + ": look uses - " + DrunkLook.Uses);
                    bool lookOn = false;
                    string lookDetail = "";
                    // Each look has its own start condition built from its own DrunkLook counters;
                    // any other look value leaves lookOn false.
                    switch (drink.Look)
                    {
                        case DrinkLook.Spritz:
                            lookOn = DrunkLook.GlowSpawns > 0;
                            lookDetail = DrunkLook.GlowSpawns + " glow sets, " + DrunkLook.FireBurps + " fire burps so far";
                            break;
                        case DrinkLook.Wraith:
                            lookOn = DrunkLook.OverlayCount > 0 || DrunkLook.OverlayFrames > 0;
                            lookDetail = DrunkLook.OverlayCount + " renderers shimmering (" + DrunkLook.GhostNote + "), " + DrunkLook.Whispers + " whispers so far";
                            break;
                        case DrinkLook.Grog:
                            lookOn = DrunkLook.VignetteFrames > 0 && DrunkLook.LeafPuffs > 0;
                            lookDetail = "vignette frames " + DrunkLook.VignetteFrames + " (" + DrunkLook.VignetteModel.Note + "), "
                                + DrunkLook.LeafPuffs + " leaf puffs, " + DrunkLook.Grunts + " grunts so far";
                            break;
                        case DrinkLook.Moonshine:
                            lookOn = DrunkLook.VignetteFrames > 0 && DrunkLook.Footprints > 0;
                            lookDetail = "tint frames " + DrunkLook.VignetteFrames + " (" + DrunkLook.VignetteModel.Note + "), " + DrunkLook.Footprints + " footprints";
                            break;
                    }
                    check("funDrinks " + drink.Key + " look starts", lookOn && DrunkLook.Active == drink.Look, lookDetail);
                    bool inHeatNow = EffectArea.IsPointInsideArea(p.transform.position, EffectArea.Type.Heat, 0.5f) != null;
                    // The look must not leave any light switched on or any harmful area active,
                    // and must not change the heat-area state at the player.
                    check("funDrinks " + drink.Key + " no light / heat / harm",
                        DrunkLook.LiveLightsOn() == 0 && DrunkLook.LiveHarmful() == 0 && inHeatNow == inHeat,
                        DrunkLook.LiveCount + " live effects, " + DrunkLook.LiveLightsOn() + " lights on, " + DrunkLook.LiveHarmful()
                        + " Aoe/EffectArea, heat area at the player " + inHeat + " -> " + inHeatNow);
                    CheckTotals("funDrinks " + drink.Key + " all effects together unchanged while drunk", before, Mods.Of(p), log, check);

                    // Waits until the effect is gone, with a cap at 140 s of game time.
                    while (p != null && p.GetSEMan().HaveStatusEffect(hash) && Time.time - drankAt < 140f)
                        yield return new WaitForSecondsRealtime(0.2f);
                    float lasted = Time.time - drankAt;
                    yield return new WaitForSecondsRealtime(1f);

                    p = Player.m_localPlayer;
                    if (p == null)
                    {
                        check("funDrinks", false, "player gone");
                        yield break;
                    }
                    // The effect must end within 3 s of 120 s, leaving no live effects, no
                    // shimmering renderers and no saved post-processing.
                    check("funDrinks " + drink.Key + " ends at ~120 s",
                        Mathf.Abs(lasted - 120f) <= 3f && DrunkLook.Active == DrinkLook.None && DrunkLook.LiveCount == 0
                        && DrunkLook.OverlayCount == 0 && !DrunkLook.PostSaved,
                        "gone after " + N(lasted) + " s; live effects " + DrunkLook.LiveCount + ", shimmering renderers " + DrunkLook.OverlayCount
                        + ", post-processing restored " + !DrunkLook.PostSaved + "; totals: fire burps " + DrunkLook.FireBurps
                        + ", glow sets " + DrunkLook.GlowSpawns + ", whispers " + DrunkLook.Whispers + ", leaves " + DrunkLook.LeafPuffs
                        + ", grunts " + DrunkLook.Grunts + ", footprints " + DrunkLook.Footprints);
                    // Each look must reach its own minimum number of repeats over the whole
                    // effect; these counts are not checked anywhere else.
                    bool repeats = false;
                    switch (drink.Look)
                    {
                        case DrinkLook.Spritz:
                            repeats = DrunkLook.FireBurps >= 4 && DrunkLook.GlowSpawns >= 12;
                            break;
                        case DrinkLook.Wraith:
                            repeats = DrunkLook.Whispers >= 6;
                            break;
                        case DrinkLook.Grog:
                            repeats = DrunkLook.LeafPuffs >= 40 && DrunkLook.Grunts >= 3;
                            break;
                        case DrinkLook.Moonshine:
                            repeats = DrunkLook.Footprints >= 2;
                            break;
                    }
                    check("funDrinks " + drink.Key + " repeats over the 120 s", repeats,
                        "fire burps " + DrunkLook.FireBurps + ", glow sets " + DrunkLook.GlowSpawns + ", whispers " + DrunkLook.Whispers
                        + ", leaves " + DrunkLook.LeafPuffs + ", grunts " + DrunkLook.Grunts + ", footprints " + DrunkLook.Footprints);
                    string foodsAfter = FoodNames(p);
                    // Unlike the ale, which must puke exactly once, these drinks must not puke at
                    // all; the health rule is the same as in DrunkTest.
                    check("funDrinks " + drink.Key + " no food lost, no damage, no puke",
                        foodsAfter == foods && p.GetHealth() >= Mathf.Min(health, p.GetMaxHealth()) - 0.5f && DrunkLook.Pukes == 0,
                        "foods [" + foods + "] -> [" + foodsAfter + "], health " + N(health) + " -> " + N(p.GetHealth())
                        + " (max now " + N(p.GetMaxHealth()) + "), pukes " + DrunkLook.Pukes);
                    CheckTotals("funDrinks " + drink.Key + " all effects together unchanged after", before, Mods.Of(p), log, check);
                }
            }
            finally
            {
                // Runs on every exit path. It clears the override, restores the weather and the
                // crafting station, and removes the placed cauldron, keg and fermenter.
                FunDrinks.SetTestOverride(-1);
                if (EnvMan.instance != null) EnvMan.instance.m_debugEnv = weather;
                Player local = Player.m_localPlayer;
                if (local != null) local.SetCraftingStation(null);
                // Objects with a valid network view are claimed and destroyed through the network
                // scene; all others are destroyed directly by Unity. A null entry is skipped, for
                // example an object that was never placed.
                foreach (GameObject go in new[] { cauldron, keg, fermenter[0] })
                {
                    if (go == null) continue;
                    ZNetView view = go.GetComponent<ZNetView>();
                    if (view != null && view.IsValid())
                    {
                        view.ClaimOwnership();
                        ZNetScene.instance.Destroy(go);
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(go);
                    }
                }
            }
        }

        /// <summary>
        /// Checks two things. First, the keg is hidden from its tool's build menu by the
        /// [hidden_pieces] entry, and it reappears in the menu when that entry is taken out.
        /// Second, a vanilla fermenter lists and brews all drinks at mead yield, and refuses
        /// Kingdom Ale base once that conversion is removed. The placed fermenter is written to
        /// fermGo[0] so the caller can remove it.
        /// </summary>
        private static IEnumerator FermenterPart(Player p, ObjectDB db, ZNetScene scene, Inventory inv, List<KeyValuePair<string, string>> runs, Func<string, bool, string, bool> check, Action<string> log, GameObject[] fermGo)
        {
            log("funDrinks: " + FunDrinks.FermenterNote);
            PrireTo.Balance balance = PrireTo.Balance.Current;
            GameObject kegPrefab = scene.GetPrefab("GB_Kingdom_Ale_Keg");
            Piece kegPiece = kegPrefab != null ? kegPrefab.GetComponent<Piece>() : null;
            ItemDrop tool = null;
            // The tool is the first item whose build-piece table contains the keg prefab.
            foreach (GameObject prefab in db.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                PieceTable table = drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
                if (table != null && kegPrefab != null && table.m_pieces.Contains(kegPrefab))
                {
                    tool = drop;
                    break;
                }
            }
            // These members are private, so they are reached through AccessTools; if any one
            // needed below is missing, the menu check fails outright.
            MethodInfo updatePieces = AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");
            MethodInfo addKnownPiece = AccessTools.Method(typeof(Player), "AddKnownPiece");
            FieldInfo buildPieces = AccessTools.Field(typeof(Player), "m_buildPieces");
            bool hiddenListed = balance != null && balance.HiddenPieces.Contains("GB_Kingdom_Ale_Keg");
            if (tool == null || kegPiece == null || updatePieces == null || buildPieces == null)
            {
                check("funDrinks keg hidden from the build menu", false,
                    "keg prefab " + (kegPrefab != null) + ", tool " + (tool != null) + ", UpdateAvailablePiecesList " + (updatePieces != null));
            }
            else
            {
                ItemDrop.ItemData toolItem = inv.GetItem(tool.m_itemData.m_shared.m_name, -1, false);
                if (toolItem == null) toolItem = inv.AddItem(tool.gameObject.name, 1, 1, 0, 0L, "", false, false);
                if (addKnownPiece != null)
                {
                    // Any exception from AddKnownPiece is ignored, so the menu check still runs.
                    try { addKnownPiece.Invoke(p, new object[] { kegPiece }); }
                    catch (Exception) { }
                }
                // The tool is equipped so that its piece table becomes the player's build list,
                // and the list is refreshed after a 0.5 s wait.
                p.EquipItem(toolItem, true);
                yield return new WaitForSecondsRealtime(0.5f);

                // inMenu starts true, so if reading the list throws, the hidden-piece check still
                // fails.
                bool inMenu = true;
                bool inMenuWithout = false;
                try
                {
                    updatePieces.Invoke(p, null);
                    PieceTable table = buildPieces.GetValue(p) as PieceTable;
                    inMenu = table != null && table.m_availablePieces.Contains(kegPiece);
                    // Removing the entry for a moment is the fail-first step: with the entry gone,
                    // the keg must show up in the menu.
                    if (balance != null) balance.HiddenPieces.Remove("GB_Kingdom_Ale_Keg");
                    updatePieces.Invoke(p, null);
                    table = buildPieces.GetValue(p) as PieceTable;
                    inMenuWithout = table != null && table.m_availablePieces.Contains(kegPiece);
                }
                finally
                {
                    // The entry is added back only if it was listed before. The list is then
                    // refreshed again, with any error ignored.
                    if (balance != null && hiddenListed) balance.HiddenPieces.Add("GB_Kingdom_Ale_Keg");
                    try { updatePieces.Invoke(p, null); }
                    catch (Exception) { }
                }
                check("funDrinks keg hidden from the " + tool.gameObject.name + "'s build menu ([hidden_pieces])", hiddenListed && !inMenu,
                    "[hidden_pieces] lists it " + hiddenListed + ", in the menu " + inMenu);
                check("funDrinks keg: fail-first - without the [hidden_pieces] line it is in the menu", inMenuWithout,
                    "in the menu with the line taken out: " + inMenuWithout);
                p.UnequipItem(toolItem, false);
            }

            GameObject fermenterPrefab = scene.GetPrefab("fermenter");
            Fermenter prefabFermenter = fermenterPrefab != null ? fermenterPrefab.GetComponentInChildren<Fermenter>(true) : null;
            if (!check("funDrinks Fermenter prefab", prefabFermenter != null, FunDrinks.FermenterNote)) yield break;
            int meadYield = -1;
            foreach (Fermenter.ItemConversion conversion in prefabFermenter.m_conversion)
            {
                // The mead yield comes from the first conversion whose source name starts with
                // MeadBase; if none matches, it stays -1 and the check below fails.
                if (conversion.m_from != null && conversion.m_from.gameObject.name.StartsWith("MeadBase", StringComparison.Ordinal))
                {
                    meadYield = conversion.m_producedItems;
                    break;
                }
            }
            int found = 0;
            bool sameYield = true;
            foreach (KeyValuePair<string, string> run in runs)
            {
                foreach (Fermenter.ItemConversion conversion in prefabFermenter.m_conversion)
                {
                    if (conversion.m_from != null && conversion.m_from.gameObject.name == run.Key)
                    {
                        found++;
                        // Each run must also produce exactly the paired drink prefab, not only the
                        // right number of items.
                        if (conversion.m_producedItems != meadYield || conversion.m_to == null || conversion.m_to.gameObject.name != run.Value)
                            sameYield = false;
                        break;
                    }
                }
            }
            check("funDrinks Fermenter lists the 5 drinks at the mead yield", found == runs.Count && sameYield && meadYield > 0,
                found + " of " + runs.Count + " found, mead yield " + meadYield + ", " + prefabFermenter.m_conversion.Count
                + " conversions in all, fermentation " + prefabFermenter.m_fermentationDuration + " s");

            // The floor pieces are tracked so the finally block can remove them. The original
            // conversion is kept so the finally block can put it back.
            var roof = new List<GameObject>();
            Fermenter.ItemConversion takenOut = null;
            Fermenter placedFermenter = null;
            try
            {
                Vector3 at = p.transform.position - p.transform.right * 5f;
                at.y = ZoneSystem.instance.GetGroundHeight(at);
                GameObject floor = scene.GetPrefab("wood_floor");
                if (floor != null)
                {
                    // Nine wood_floor pieces form a 3×3 grid with 2 m spacing, centred 3 m above
                    // the fermenter spot, 5 m to the player's left.
                    for (int x = -1; x <= 1; x++)
                    {
                        for (int z = -1; z <= 1; z++)
                            roof.Add(UnityEngine.Object.Instantiate(floor, new Vector3(at.x + 2f * x, at.y + 3f, at.z + 2f * z), Quaternion.identity));
                    }
                }
                fermGo[0] = UnityEngine.Object.Instantiate(fermenterPrefab, at, p.transform.rotation);
                yield return new WaitForSecondsRealtime(3f);

                placedFermenter = fermGo[0] != null ? fermGo[0].GetComponentInChildren<Fermenter>() : null;
                ZNetView view = placedFermenter != null ? placedFermenter.GetComponent<ZNetView>() : null;
                string detail = placedFermenter == null
                    ? "no Fermenter"
                    : placedFermenter.m_conversion.Count + " conversions on the placed Fermenter at " + fermGo[0].transform.position.ToString("F1")
                      + ", roof pieces " + roof.Count;
                // The fermenter must be owned by this client and have as many conversions as the
                // prefab, just like the keg.
                if (!check("funDrinks Fermenter placed",
                    placedFermenter != null && view != null && view.IsValid() && view.IsOwner() && placedFermenter.m_conversion.Count == prefabFermenter.m_conversion.Count,
                    detail))
                    yield break;
                // Brewing in the fermenter uses the mead yield as the expected count.
                IEnumerator brew = Brew("Fermenter", placedFermenter, fermGo[0], view, runs, meadYield, p, db, inv, check);
                while (brew.MoveNext()) yield return brew.Current;

                foreach (Fermenter.ItemConversion conversion in placedFermenter.m_conversion)
                {
                    if (conversion.m_from != null && conversion.m_from.gameObject.name == "GB_Kingdom_Ale_Base")
                    {
                        takenOut = conversion;
                        break;
                    }
                }
                // The fail-first step: with the Kingdom Ale base conversion taken out of the
                // placed fermenter, UseItem must refuse the base.
                if (takenOut != null) placedFermenter.m_conversion.Remove(takenOut);
                GameObject basePrefab = db.GetItemPrefab("GB_Kingdom_Ale_Base");
                ItemDrop.ItemData baseItem = basePrefab != null ? inv.GetItem(basePrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name, -1, false) : null;
                if (baseItem == null) baseItem = inv.AddItem("GB_Kingdom_Ale_Base", 1, 1, 0, 0L, "", false, false);
                bool took = baseItem != null && placedFermenter.UseItem(p, baseItem);
                check("funDrinks Fermenter: fail-first - without its conversion it refuses Kingdom Ale base",
                    takenOut != null && baseItem != null && !took,
                    "conversion taken out " + (takenOut != null) + ", base in the bag " + (baseItem != null) + ", Fermenter took it " + took);
            }
            finally
            {
                // The conversion is put back only if it was taken out and is not already in the
                // list, so it is never added twice.
                if (takenOut != null && placedFermenter != null && !placedFermenter.m_conversion.Contains(takenOut))
                    placedFermenter.m_conversion.Add(takenOut);
                // Each roof piece is removed the same way as the objects in FunDrinksTest: through
                // the network scene when its view is valid, otherwise directly by Unity.
                foreach (GameObject piece in roof)
                {
                    if (piece == null) continue;
                    ZNetView view = piece.GetComponent<ZNetView>();
                    if (view != null && view.IsValid())
                    {
                        view.ClaimOwnership();
                        ZNetScene.instance.Destroy(piece);
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(piece);
                    }
                }
            }
        }
    }
}
