/*
 * Runs in-game drink tests as coroutines that report through two callbacks: a log for plain text
 * and a check taking a name, a pass flag and a detail text. DrunkTest and FunDrinksTest each start
 * by running Settle, which moves the player to dry, flat Meadows ground under clear weather. Each
 * drink then follows the same cycle: sober and feed the player, snapshot the summed modifiers with
 * Mods.Of, and give the drink. Its own effect is then measured with Probe and the totals with
 * CheckTotals, while DrunkLook counters are watched until the effect expires. FunDrinksTest also
 * checks item registration, crafts each base at a spawned Mead ketill and ferments each base in a
 * spawned keg. Both tests set a test override on entry and undo it, the forced weather and any
 * spawned objects in finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace TelveTra
{
    /// <summary>
    /// Keeps no state of its own; results go out through the callbacks, and helpers hand values
    /// back by return or, for Settle, through a one-element array.
    /// </summary>
    internal static class DrinksTest
    {
        /// <summary>
        /// Feeds one status effect a fixed baseline for each modifier hook and lists every hook
        /// that moved its value, so an empty string means fully neutral. A null effect returns "no
        /// effect", which is non-empty, so callers that test Length == 0 count a missing effect as
        /// a failure.
        /// </summary>
        private static string Probe(StatusEffect se, Player p)
        {
            if (se == null)
            {
                return "no effect";
            }
            // Each entry reads "what 10 -> what now"; for example an effect adding 50 carry weight
            // gives "carry 300 -> 350".
            List<string> changed = new List<string>();
            // One variable is reused for every float hook, so it is reset to that hook's baseline
            // right before each call; without the reset one hook's change would leak into the next
            // comparison.
            float value = 1f;
            se.ModifyHealthRegen(ref value);
            if (value != 1f) { changed.Add("health regen x" + value); }
            value = 1f;
            se.ModifyStaminaRegen(ref value);
            if (value != 1f) { changed.Add("stamina regen x" + value); }
            value = 1f;
            se.ModifyEitrRegen(ref value);
            if (value != 1f) { changed.Add("eitr regen x" + value); }
            // Speed is probed from a base of 5 with the player's own facing, because the hook
            // takes the player and a direction as well as the value.
            value = 5f;
            se.ModifySpeed(5f, ref value, p, p.transform.forward);
            if (value != 5f) { changed.Add("speed 5 -> " + value); }
            value = 300f;
            se.ModifyMaxCarryWeight(300f, ref value);
            if (value != 300f) { changed.Add("carry 300 -> " + value); }
            value = 10f;
            se.ModifyArmorMods(ref value);
            if (value != 10f) { changed.Add("armor 10 -> " + value); }
            value = 10f;
            se.ModifyFallDamage(10f, ref value);
            if (value != 10f) { changed.Add("fall damage 10 -> " + value); }
            value = 1f;
            se.ModifyNoise(1f, ref value);
            if (value != 1f) { changed.Add("noise 1 -> " + value); }
            value = 1f;
            se.ModifyStealth(1f, ref value);
            if (value != 1f) { changed.Add("stealth 1 -> " + value); }
            value = 1f;
            se.ModifyRunStaminaDrain(1f, ref value, p.transform.forward);
            if (value != 1f) { changed.Add("run stamina 1 -> " + value); }
            value = 10f;
            se.ModifyJumpStaminaUsage(10f, ref value);
            if (value != 10f) { changed.Add("jump stamina 10 -> " + value); }
            value = 10f;
            se.ModifyAttackStaminaUsage(10f, ref value);
            if (value != 10f) { changed.Add("attack stamina 10 -> " + value); }
            value = 10f;
            se.ModifyBlockStaminaUsage(10f, ref value);
            if (value != 10f) { changed.Add("block stamina 10 -> " + value); }
            value = 10f;
            se.ModifyDodgeStaminaUsage(10f, ref value);
            if (value != 10f) { changed.Add("dodge stamina 10 -> " + value); }
            value = 10f;
            se.ModifySwimStaminaUsage(10f, ref value);
            if (value != 10f) { changed.Add("swim stamina 10 -> " + value); }
            value = 10f;
            se.ModifySneakStaminaUsage(10f, ref value);
            if (value != 10f) { changed.Add("sneak stamina 10 -> " + value); }
            value = 10f;
            se.ModifyHomeItemStaminaUsage(10f, ref value);
            if (value != 10f) { changed.Add("tool stamina 10 -> " + value); }
            value = 1f;
            se.ModifyTimedBlockBonus(ref value);
            if (value != 1f) { changed.Add("parry bonus 1 -> " + value); }
            value = 1f;
            se.ModifyAdrenaline(1f, ref value);
            if (value != 1f) { changed.Add("adrenaline 1 -> " + value); }
            value = 1f;
            se.ModifyStagger(1f, ref value);
            if (value != 1f) { changed.Add("stagger 1 -> " + value); }
            // Vectors are compared exactly against a fresh copy of the starting value, so any
            // change, even a tiny one, is reported.
            Vector3 velocity = new Vector3(1f, 0f, 1f);
            se.ModifyWalkVelocity(ref velocity);
            if (velocity != new Vector3(1f, 0f, 1f)) { changed.Add("walk velocity " + velocity); }
            Vector3 jump = new Vector3(0f, 8f, 0f);
            se.ModifyJump(new Vector3(0f, 8f, 0f), ref jump);
            if (jump != new Vector3(0f, 8f, 0f)) { changed.Add("jump " + jump); }
            // The resistance struct starts at its default and is compared by Equals, so a change
            // to any single damage type counts.
            HitData.DamageModifiers damage = default(HitData.DamageModifiers);
            se.ModifyDamageMods(ref damage);
            if (!damage.Equals(default(HitData.DamageModifiers))) { changed.Add("damage resistances changed"); }
            // A 10-slash hit with the Swords skill is the only attack sample, so a modifier that
            // touches other damage types or skills only is not seen here.
            HitData hit = new HitData();
            hit.m_damage.m_slash = 10f;
            se.ModifyAttack(Skills.SkillType.Swords, ref hit);
            if (hit.m_damage.m_slash != 10f) { changed.Add("attack damage 10 -> " + hit.m_damage.m_slash); }
            // Every value of the skill enum is tried for both level and gain, so a skill-specific
            // bonus shows up under its own name.
            foreach (Skills.SkillType skill in Enum.GetValues(typeof(Skills.SkillType)))
            {
                value = 10f;
                se.ModifySkillLevel(skill, ref value);
                if (value != 10f) { changed.Add("skill " + skill + " 10 -> " + value); }
                value = 1f;
                se.ModifyRaiseSkill(skill, ref value);
                if (value != 1f) { changed.Add("skill gain " + skill + " x" + value); }
            }
            // Attributes are flags on the effect itself rather than a hook, so any non-None value
            // is listed.
            if (se.m_attributes != StatusEffect.StatusAttribute.None)
            {
                changed.Add("attributes " + se.m_attributes);
            }
            // For a non-SE_Stats effect NoStats is true, so only an SE_Stats with a non-neutral
            // field adds the over-time line.
            if (!NoStats(se))
            {
                changed.Add("over-time stats: " + SeStats(se));
            }
            // Entries are joined with "; "; with nothing changed the result is "".
            return string.Join("; ", changed.ToArray());
        }

        // Compares the player's modifier totals before and after. When other status effects came or
        // went in between, the totals are not compared - the drink's own probe is the proof then.
        private static void CheckTotals(string name, Mods before, Mods now, Action<string> log, Func<string, bool, string, bool> check)
        {
            // Others is the sorted comma list of non-drink effect names, so any string difference
            // means some effect came or went, e.g. "A" before and "A,B" now skips the comparison
            // and only logs.
            if (before.Others != now.Others)
            {
                log(name + ": status-effect totals not compared - other effects changed [" + before.Others + "] -> [" + now.Others + "] (the drink's own probe is the proof)");
                return;
            }
            // Diff returns "" when all nine totals agree within its tolerance, which the check
            // treats as a pass.
            string diff = before.Diff(now);
            check(name, diff.Length == 0, diff.Length == 0 ? "all effects together unchanged: " + now : diff);
        }

        /// <summary>
        /// Returns the consumed foods' names sorted and comma-joined, so two snapshots compare
        /// equal regardless of slot order; entries without an item are skipped.
        /// </summary>
        private static string FoodNames(Player p)
        {
            List<string> names = new List<string>();
            foreach (Player.Food f in p.GetFoods())
            {
                if (f != null && f.m_item != null)
                {
                    names.Add(f.m_item.m_shared.m_name);
                }
            }
            // Sorting makes "a,b" and "b,a" one string, which lets the food-lost checks use plain
            // string equality.
            names.Sort();
            return string.Join(",", names.ToArray());
        }

        /// <summary>
        /// Saves a screenshot as name.png in an autotest folder under the BepInEx config path and
        /// returns that path.
        /// </summary>
        private static string Shot(string name, Action<string> log)
        {
            // CreateDirectory does nothing when the folder already exists, so this is harmless on
            // later runs.
            string dir = Path.Combine(Paths.ConfigPath, "ZalneNex-autotest");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name + ".png");
            // An older file with the same name is removed first, so a file found afterwards comes
            // from this run.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            // Unity queues the capture, so the file may not be on disk yet when the path is logged
            // and returned.
            ScreenCapture.CaptureScreenshot(path);
            log("screenshot " + path);
            return path;
        }

        /// <summary>
        /// Formats with one decimal and the invariant culture, so 2.25 becomes "2.2" or "2.3" by
        /// rounding and always uses a dot regardless of the system locale.
        /// </summary>
        private static string N(float f)
        {
            return f.ToString("0.0", CultureInfo.InvariantCulture);
        }

        // Removes every drink effect, so each step starts sober.
        private static void Sober(Player p)
        {
            // Hashes are gathered in a first pass and removed in a second, so the collection being
            // enumerated is not changed during the loop.
            SEMan se = p.GetSEMan();
            List<int> drunk = new List<int>();
            foreach (StatusEffect e in se.GetStatusEffects())
            {
                // Only the zalnenex_drunk category is removed. Other effects stay, and CheckTotals
                // keeps track of those.
                if (e != null && e.m_category == "zalnenex_drunk")
                {
                    drunk.Add(e.NameHash());
                }
            }
            foreach (int h in drunk)
            {
                se.RemoveStatusEffect(h, true);
            }
        }

        // Without any food the "no food lost" checks would measure nothing, so a player with no
        // food eats one CookedMeat first.
        private static void Feed(Player p, Action<string> log)
        {
            // Any existing food, whatever it is, is enough, so this only acts on an empty food
            // list.
            if (p.GetFoods().Count > 0)
            {
                return;
            }
            // The meat is added to the inventory and then eaten through the normal consume path.
            ItemDrop.ItemData meat = p.GetInventory().AddItem("CookedMeat", 1, 1, 0, 0L, "", false, false);
            // When eating fails, for instance because the player cannot eat it, the added meat is
            // taken back out so the inventory is not left with a stray item.
            if (meat != null && !p.ConsumeItem(p.GetInventory(), meat, false))
            {
                p.GetInventory().RemoveItem(meat);
            }
            // The logged count shows whether eating worked: 0 here means the food checks later
            // compare two empty lists.
            log("fed the player one CookedMeat so 'no food lost' is measured on a real food (" + p.GetFoods().Count + " foods)");
        }

        // What an effect does over time - or an explanation when it is not a SE_Stats at all.
        private static string SeStats(StatusEffect se)
        {
            // Only SE_Stats carries the stat fields listed below; any other type is described by
            // its class name instead.
            SE_Stats s = se as SE_Stats;
            if (s == null)
            {
                // A null effect reads "none".
                return se == null ? "none" : se.GetType().Name + " (no stat fields at all)";
            }
            return "health up front " + s.m_healthUpFront + ", over time " + s.m_healthOverTime +
                ", stamina up front " + s.m_staminaUpFront + ", stamina over time " + s.m_staminaOverTime +
                ", eitr up front " + s.m_eitrUpFront + ", eitr over time " + s.m_eitrOverTime +
                ", regen x" + s.m_healthRegenMultiplier + "/x" + s.m_staminaRegenMultiplier + "/x" + s.m_eitrRegenMultiplier +
                ", speed " + s.m_speedModifier + ", carry " + s.m_addMaxCarryWeight + ", armor " + s.m_addArmor +
                ", damage x" + s.m_damageModifier + ", resistances " + (s.m_mods != null ? s.m_mods.Count : 0) +
                ", health per tick " + s.m_healthPerTick;
        }

        /// <summary>
        /// True when the effect changes no stat over time; a non-SE_Stats effect counts as having
        /// none, while null returns false.
        /// </summary>
        private static bool NoStats(StatusEffect se)
        {
            SE_Stats s = se as SE_Stats;
            if (s == null)
            {
                return se != null;
            }
            // Additive fields must be 0 and multipliers 1, and the resistance list must be null or
            // empty; a single 1.1 regen multiplier makes this false.
            return s.m_healthUpFront == 0f && s.m_healthOverTime == 0f && s.m_staminaUpFront == 0f && s.m_staminaOverTime == 0f &&
                s.m_eitrUpFront == 0f && s.m_eitrOverTime == 0f && s.m_healthRegenMultiplier == 1f && s.m_staminaRegenMultiplier == 1f &&
                s.m_eitrRegenMultiplier == 1f && s.m_speedModifier == 0f && s.m_addMaxCarryWeight == 0f && s.m_addArmor == 0f &&
                s.m_damageModifier == 1f && (s.m_mods == null || s.m_mods.Count == 0) && s.m_healthPerTick == 0f;
        }

        // True when the point is Meadows ground well above the water, and two rings around it
        // (4 m and 9 m) are about as high and dry too.
        private static bool DryFlat(float x, float z, float water)
        {
            // Uses the world generator's terrain, not the loaded scene, so the test works on zones
            // that are not loaded yet.
            WorldGenerator g = WorldGenerator.instance;
            if (g.GetBiome(x, z, 0.02f, false) != Heightmap.Biome.Meadows)
            {
                return false;
            }
            // The centre must be 3 to 30 m above sea level; with water at 30 that is generated
            // height 33 to 60.
            float h = g.GetHeight(x, z);
            if (h < water + 3f || h > water + 30f)
            {
                return false;
            }
            // Twelve samples 30° apart: samples 0–5 (0° to 150°) sit 4 m out and may differ by 0.8
            // m, samples 6–11 (180° to 330°) sit 9 m out and may differ by 1.6 m.
            for (int ring = 0; ring < 12; ring++)
            {
                float ang = ring * 30f * Mathf.Deg2Rad;
                float dist = ring < 6 ? 4f : 9f;
                float hh = g.GetHeight(x + Mathf.Cos(ang) * dist, z + Mathf.Sin(ang) * dist);
                // Each sample must also stay at least 2 m above water, so a flat shore strip
                // fails.
                if (Mathf.Abs(hh - h) > (ring < 6 ? 0.8f : 1.6f) || hh < water + 2f)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Gets the player onto dry flat ground, dry and grounded, and stores the result in ok[0],
        /// since an iterator method cannot take out or ref parameters.
        /// </summary>
        private static IEnumerator Settle(Action<string> log, Func<string, bool, string, bool> check, bool[] ok)
        {
            // Reset first, so every early exit leaves the caller with false.
            ok[0] = false;
            Player p = Player.m_localPlayer;
            // Without the world generator or zone system neither DryFlat nor the water level can
            // be read.
            if (p == null || WorldGenerator.instance == null || ZoneSystem.instance == null)
            {
                check("test place", false, "no player / world");
                yield break;
            }
            float water = ZoneSystem.instance.m_waterLevel;

            // A clear sky for the screenshots; the tests put the weather back when they end.
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugEnv = "Clear";
            }

            // Keep this spot when it is on dry flat Meadows ground; otherwise search outward from
            // here for the nearest such ground and teleport there.
            Vector3 start = p.transform.position;
            // The current spot is kept only when the player is free, grounded, not in water, on
            // DryFlat ground, and within 1.5 m of the generated terrain height there.
            bool inPlace = !p.IsAttached() && p.IsOnGround() && !p.InWater() && DryFlat(start.x, start.z, water) &&
                Mathf.Abs(start.y - WorldGenerator.instance.GetHeight(start.x, start.z)) < 1.5f;
            if (!inPlace)
            {
                if (p.IsAttached())
                {
                    p.AttachStop();
                }
                // Rings 40 m apart out to 4 km; the first dry flat spot wins.
                Vector3 spot = Vector3.zero;
                bool found = false;
                // Radius 0 comes first, then 40, 80 … 4000 m, which gives 101 rings; the loops
                // stop at the first hit, so the nearest ring wins.
                for (float radius = 0f; radius <= 4000f && !found; radius += 40f)
                {
                    // About one sample per 40 m of circumference with a floor of 8: radius 0 gives
                    // 1, 40 gives 8 (6.28 rounded is 6), 400 gives 63.
                    int n = radius < 1f ? 1 : Mathf.Max(8, Mathf.RoundToInt(2f * Mathf.PI * radius / 40f));
                    for (int i = 0; i < n && !found; i++)
                    {
                        float a = i * 2f * Mathf.PI / n;
                        float x = start.x + Mathf.Cos(a) * radius, z = start.z + Mathf.Sin(a) * radius;
                        if (DryFlat(x, z, water))
                        {
                            spot = new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z);
                            found = true;
                        }
                    }
                }
                // When nothing is found the check fails and the step ends here; the detail
                // includes the distance travelled for a found spot.
                if (!check("test place found", found, found ? "dry flat Meadows ground at " + spot.ToString("F0") + ", " + N(Vector3.Distance(start, spot)) + " m from " + start.ToString("F0") + (p.IsAttached() ? " (was attached)" : "") : "no dry flat Meadows ground within 4 km"))
                {
                    yield break;
                }
                // The player lands 1.5 m above the ground height so they do not spawn inside the
                // terrain.
                p.TeleportTo(spot + Vector3.up * 1.5f, p.transform.rotation, true);
                yield return new WaitForSecondsRealtime(1f);
                // Waits in 0.5 s steps while the teleport is in progress, for at most 60 s.
                for (float w = 0f; p != null && p.IsTeleporting() && w < 60f; w += 0.5f)
                {
                    yield return new WaitForSecondsRealtime(0.5f);
                }
                // The 2 s pause, then up to 10 s waiting to touch ground, covers the fall from 1.5
                // m up.
                yield return new WaitForSecondsRealtime(2f);
                for (float w = 0f; p != null && !p.IsOnGround() && w < 10f; w += 0.25f)
                {
                    yield return new WaitForSecondsRealtime(0.25f);
                }
                // The local player is fetched again because the old reference may no longer be
                // valid after the teleport.
                p = Player.m_localPlayer;
                if (p == null)
                {
                    check("test place", false, "player gone after the teleport");
                    yield break;
                }
            }

            // Let the player settle and dry off before the place is checked.
            yield return new WaitForSecondsRealtime(2f);
            // Removing Wet here gives the 1 s wait below a chance to show whether it comes back,
            // for instance from rain.
            if (p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet))
            {
                p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);
            }
            yield return new WaitForSecondsRealtime(1f);
            bool wet = p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet);
            // Every condition is read again after the waits; the detail records position, whether
            // a teleport happened, the flags and the weather.
            ok[0] = check("test place ready", p.IsOnGround() && !p.InWater() && !p.IsAttached() && !wet,
                "at " + p.transform.position.ToString("F0") + " (" + (inPlace ? "already there" : "teleported") + "), on ground " + p.IsOnGround() + ", in water " + p.InWater() + ", wet " + wet + ", weather " + (EnvMan.instance != null ? EnvMan.instance.m_debugEnv : "?"));
        }

        // A bounded forward walk with the player controller off; the controls are released and the
        // controller restored afterwards.
        private static IEnumerator Walk(Player p, float seconds, Action<string> log)
        {
            // The controller is switched off so that SetControls is the only input; otherwise the
            // real player input would drive the character at the same time.
            PlayerController c = p.GetComponent<PlayerController>();
            // The prior enabled state is remembered so the finally block puts back exactly what
            // was there.
            bool enabled = c != null && c.enabled;
            Vector3 before = p.transform.position;
            // The 30 fallback is used only when no zone system exists.
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // The deadline uses real time, so the walk length does not depend on game time scale.
            float until = Time.realtimeSinceStartup + seconds;
            try
            {
                if (c != null)
                {
                    // The check two metres ahead runs each physics step, so the walk stops before
                    // the player steps off toward the sea.
                    c.enabled = false;
                }
                while (p != null && Time.realtimeSinceStartup < until)
                {
                    // Stop before wading into water.
                    Vector3 ahead = p.transform.position + p.transform.forward * 2f;
                    if (WorldGenerator.instance != null && WorldGenerator.instance.GetHeight(ahead.x, ahead.z) < sea + 1.5f)
                    {
                        log("walk stopped: water ahead");
                        break;
                    }
                    // Only forward movement is sent; every action flag is false.
                    p.SetControls(new Vector3(0f, 0f, 1f), false, false, false, false, false, false, false, false, false, false, false);
                    // Waits one physics step, so one control input is sent per step.
                    yield return new WaitForFixedUpdate();
                }
            }
            finally
            {
                // The finally block also runs when the caller stops iterating early, so the player
                // is never left walking forward.
                if (p != null)
                {
                    p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
                }
                if (c != null)
                {
                    c.enabled = enabled;
                }
            }
            if (p != null)
            {
                log("walked " + N(Vector3.Distance(before, p.transform.position)) + " m in " + N(seconds) + " s");
            }
        }

        // The Kingdom Ale drink test: administer the drink, measure every modifier with and without
        // it, watch the screen effects over the effect's lifetime, and make sure it ends on its own.
        internal static IEnumerator DrunkTest(Action<string> log, Func<string, bool, string, bool> check)
        {
            // Each early exit reports through check with the step name "drunk".
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                check("drunk", false, "no local player");
                yield break;
            }
            // The forced weather name in use now, so the finally block can restore it after Settle
            // sets "Clear".
            string envBefore = EnvMan.instance != null ? EnvMan.instance.m_debugEnv : "";
            // The override goes to 1 here and to -1 in finally.
            DrunkLook.SetAleTestOverride(1);
            try
            {
                bool[] ok = new bool[1];
                // Settle is stepped by hand and each value it yields is passed on, so its waits
                // run inside this coroutine.
                IEnumerator settle = Settle(log, check, ok);
                while (settle.MoveNext())
                {
                    yield return settle.Current;
                }
                // The player is looked up again, since Settle may have teleported them.
                p = Player.m_localPlayer;
                if (!ok[0] || p == null)
                {
                    yield break;
                }

                // A hash of 0 means the ale effect was not found.
                int ale = DrunkLook.AleHash();
                if (!check("drunk ale effect found", ale != 0, DrunkLook.AleSeNote))
                {
                    yield break;
                }
                // The registered ale effect; its ttl is the one the drink gets.
                StatusEffect se = DrunkLook.AleSe;
                // From here on the measured ttl is used for every wait and limit, even when it
                // differs from the expected 120 s.
                float ttl = se.m_ttl;
                // A live config needs a ttl within 0.1 s of 120, the drink category and no
                // over-time stats.
                bool liveConfig = Mathf.Abs(ttl - 120f) < 0.1f && se.m_category == "zalnenex_drunk" && NoStats(se);
                check("drunk ale config is live (ttl 120, category zalnenex_drunk, no stats)", liveConfig,
                    liveConfig ? "live: " + DrunkLook.AleSeNote + "; " + SeStats(se) : "STALE - the running ale effect has " + DrunkLook.AleSeNote + "; " + SeStats(se) + ". [mod_settings] wrote Odin's cfg at this game start after Odin had read it - launch once more and rerun. The rest of this step uses the LIVE ttl " + N(ttl) + " s.");

                // Sober then Feed gives a baseline without drink effects and with at least one
                // food, and the 1 s wait lets their changes settle before the snapshot.
                Sober(p);
                Feed(p, log);
                yield return new WaitForSecondsRealtime(1f);
                Mods before = Mods.Of(p);
                string foodsBefore = FoodNames(p);
                float healthBefore = p.GetHealth();
                log("drunk: before - " + before + ", foods [" + foodsBefore + "], health " + N(healthBefore) + "/" + N(p.GetMaxHealth()));

                DrunkLook.ResetCounters();
                // One mug is added and drunk through the normal consume path, so the drink's own
                // consume effect applies.
                ItemDrop.ItemData mug = p.GetInventory().AddItem("GB_Kingdom_Ale", 1, 1, 0, 0L, "", false, false);
                bool taken = mug != null && p.ConsumeItem(p.GetInventory(), mug, false);
                // Game time marks the start for every later timing; real time is kept only for the
                // final log.
                float drinkTime = Time.time;
                float drinkReal = Time.realtimeSinceStartup;
                // The step needs both a successful consume and the ale effect present on the
                // player.
                if (!check("drunk consume", taken && p.GetSEMan().HaveStatusEffect(ale), "Kingdom Ale given and drunk: " + taken))
                {
                    yield break;
                }
                yield return new WaitForSecondsRealtime(2f);
                log("drunk: look uses - " + DrunkLook.Uses);
                check("drunk 1 sway starts", DrunkLook.SwayFrames > 0, DrunkLook.SwayFrames + " frames swayed, roll now " + N(DrunkLook.LastRoll) + " deg (GameCamera.LateUpdate postfix, roll + bob)");
                check("drunk 2 blur starts", DrunkLook.BlurFrames > 0, DrunkLook.BlurFrames + " frames; " + DrunkLook.BlurHow);
                HeatDistortImageEffect heat = GameCamera.instance != null ? GameCamera.instance.m_heatDistortImageEffect : null;
                // The out flag reports the material status; the returned value is the rendered
                // _Intensity, and the check below needs both.
                float heatAmount = DrunkLook.HeatScreenValue(out bool heatMaterial);
                Heightmap.Biome biome = WorldGenerator.instance == null ? Heightmap.Biome.None
                    : WorldGenerator.instance.GetBiome(p.transform.position.x, p.transform.position.z, 0.02f, false);
                // The heat distortion is expected on screen everywhere but the Ashlands.
                check("drunk 3 heat starts", biome != Heightmap.Biome.AshLands && DrunkLook.HeatFrames > 0 && heat != null && heat.enabled && heatMaterial && heatAmount > 0f,
                    DrunkLook.HeatFrames + " frames; biome " + biome + "; heat image effect " + (heat != null ? (heat.enabled ? "on" : "off") + " field " + heat.m_intensity.ToString("0.000", CultureInfo.InvariantCulture) : "missing") + "; rendered shader _Intensity " + heatAmount.ToString("0.000", CultureInfo.InvariantCulture));
                // The copy on the player is probed, not the registered one, so any change made at
                // apply time is seen.
                StatusEffect deployed = p.GetSEMan().GetStatusEffect(ale);
                string changed = Probe(deployed, p);
                // Probe returns "" only for a present and neutral effect; a null effect yields "no
                // effect" and fails.
                check("drunk the ale's effect changes no modifier", changed.Length == 0, changed.Length == 0 ? "every status-effect modifier neutral (regen, speed, carry, armor, stamina uses, resistances, attack, skills, over-time)" : changed);
                // Waits until 5 s of game time have passed since drinking, polling every 0.1 s
                // real time.
                while (Time.time - drinkTime < 5f) { yield return new WaitForSecondsRealtime(0.1f); }
                Shot("drunk5", log);
                // The second shot at 60 s, or just before the end when the live effect is shorter.
                float shotAt = Mathf.Min(60f, ttl - 2f);
                while (Time.time - drinkTime < shotAt) { yield return new WaitForSecondsRealtime(0.5f); }
                // With ttl 120 the shot is taken at 60 s; with a ttl of 50 shotAt is 48 and this
                // branch is skipped.
                if (ttl > 60.5f)
                {
                    Shot("drunk60", log);
                }
                else
                {
                    log("drunk: no drunk60 shot - the live effect lasts only " + N(ttl) + " s (stale config, see above)");
                }
                // A burp or hiccup every 6 to 15 s, the first after 0.5 s.
                int burpsFloor = Mathf.FloorToInt((shotAt - 0.5f) / 15f);
                // With shotAt 60 the floor is (60 − 0.5) / 15 = 3.97, so 3; the 10 in the detail
                // (60 / 6) is only printed, not checked.
                check("drunk 4 hiccups/burps happen", DrunkLook.Burps + DrunkLook.Hiccups >= burpsFloor, DrunkLook.Burps + " burps + " + DrunkLook.Hiccups + " hiccups in the first " + N(shotAt) + " s (at least " + burpsFloor + ", at most " + Mathf.FloorToInt(shotAt / 6f) + ")");
                CheckTotals("drunk all effects together unchanged while drunk", before, Mods.Of(p), log, check);
                // Waits until the ale is gone, with a cap of ttl + 20 s of game time so a stuck
                // effect cannot hang the test.
                while (p != null && p.GetSEMan().HaveStatusEffect(ale) && Time.time - drinkTime < ttl + 20f)
                {
                    yield return new WaitForSecondsRealtime(0.1f);
                }
                // drunkFor holds the game time taken; the extra 0.5 s afterwards gives the look
                // time to shut down before it is checked.
                float drunkFor = Time.time - drinkTime;
                yield return new WaitForSecondsRealtime(0.5f);

                p = Player.m_localPlayer;
                if (p == null)
                {
                    check("drunk", false, "player gone");
                    yield break;
                }
                // Passes when the effect is gone and lasted within 3 s of the ttl, e.g. 118.5 s
                // against 120.
                check("drunk ends at the effect's time to live", !p.GetSEMan().HaveStatusEffect(ale) && Mathf.Abs(drunkFor - ttl) <= 3f,
                    "effect gone after " + N(drunkFor) + " s game time (" + N(Time.realtimeSinceStartup - drinkReal) + " s real); live ttl " + N(ttl) + " s" + (liveConfig ? "" : " (STALE - expected 120)"));
                // Every look flag must show its state was put back and the camera roll must be
                // exactly 0.
                check("drunk all looks off", DrunkLook.Active == DrinkLook.None && !DrunkLook.DofSaved && !DrunkLook.HeatTouched && !DrunkLook.PostSaved && DrunkLook.LastRoll == 0f,
                    "active " + DrunkLook.Active + ", depth of field restored " + !DrunkLook.DofSaved + ", heat restored " + !DrunkLook.HeatTouched + ", post-processing restored " + !DrunkLook.PostSaved + ", roll " + DrunkLook.LastRoll);
                check("drunk 5 puke fired once", DrunkLook.Pukes == 1, DrunkLook.Pukes + " puke(s): " + DrunkLook.PukeUses);
                yield return new WaitForSecondsRealtime(3f);

                // Checked again 3 s later, so a second puke fired after the end is caught.
                check("drunk 5 puke not repeated", DrunkLook.Pukes == 1, DrunkLook.Pukes + " puke(s) 3 s later");
                // For 120 s the floor is (119.5) / 15 = 7.97, so 7; since that is 4 or more, at
                // least one burp and one hiccup are also needed.
                int burpsFloor2 = Mathf.FloorToInt((drunkFor - 0.5f) / 15f);
                // From 4 on, both kinds are expected.
                bool sometimes = DrunkLook.Burps + DrunkLook.Hiccups >= burpsFloor2 && (burpsFloor2 < 4 || (DrunkLook.Burps > 0 && DrunkLook.Hiccups > 0));
                check("drunk 4 hiccups/burps over the whole effect", sometimes,
                    DrunkLook.Burps + " burps + " + DrunkLook.Hiccups + " hiccups in " + N(drunkFor) + " s (at least " + burpsFloor2 + ", at most " + Mathf.FloorToInt(drunkFor / 6f) + "; both kinds once there are 4 or more - never more than 3 of a kind in a row)");
                string foodsAfter = FoodNames(p);
                // Food names are compared before and after; a food that expired naturally during
                // the effect would also change this list.
                check("drunk no food lost (the puke is look and sound only)", foodsAfter == foodsBefore,
                    "foods [" + foodsBefore + "] -> [" + foodsAfter + "] (their timers decay naturally)");
                // The lower bound follows a shrinking max: with health 80 before and max 75 now,
                // at least 74.5 is required.
                check("drunk no damage", p.GetHealth() >= Mathf.Min(healthBefore, p.GetMaxHealth()) - 0.5f,
                    "health " + N(healthBefore) + " -> " + N(p.GetHealth()) + " (max now " + N(p.GetMaxHealth()) + ", falls with food decay)");
                // Compared a second time after the effect ends, so a modifier left behind after
                // the drink is gone is caught.
                CheckTotals("drunk all effects together unchanged after", before, Mods.Of(p), log, check);
                log("drunk: totals - " + DrunkLook.Burps + " burps, " + DrunkLook.Hiccups + " hiccups, sway frames " + DrunkLook.SwayFrames + ", blur frames " + DrunkLook.BlurFrames + ", heat frames " + DrunkLook.HeatFrames);
            }
            finally
            {
                // The finally block runs on every early yield break and when the caller stops the
                // coroutine, so the override is always reset.
                DrunkLook.SetAleTestOverride(-1);
                // The forced weather does not clear itself, so the one from before the test is put back.
                if (EnvMan.instance != null) { EnvMan.instance.m_debugEnv = envBefore; }
            }
        }

        // The fun-drinks drink test, drink by drink: administer, measure every modifier, watch the
        // look over the ~120 s, and check the per-drink effect. Crafting at the Mead ketill and
        // fermenting in the keg live here too, since they are part of the same pass.
        internal static IEnumerator FunDrinksTest(Action<string> log, Func<string, bool, string, bool> check)
        {
            // Every early exit reports through check with the step name "funDrinks".
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                check("funDrinks", false, "no local player");
                yield break;
            }
            // Saved before Settle forces clear weather, and restored in finally.
            string envBefore = EnvMan.instance != null ? EnvMan.instance.m_debugEnv : "";
            FunDrinks.SetTestOverride(1);
            // Kept outside the try so finally can destroy whatever was spawned, including when the
            // test stops halfway.
            GameObject cauldron = null;
            GameObject keg = null;
            try
            {
                // Settle writes its result into this array, and the step stops when it reports
                // false.
                bool[] ok = new bool[1];
                IEnumerator settle = Settle(log, check, ok);
                while (settle.MoveNext())
                {
                    yield return settle.Current;
                }
                p = Player.m_localPlayer;
                if (!ok[0] || p == null)
                {
                    yield break;
                }
                ObjectDB db = ObjectDB.instance;
                ZNetScene scene = ZNetScene.instance;
                log("funDrinks: " + FunDrinks.MakeNote + "; " + FunDrinks.StationNote + "; " + FunDrinks.KegNote);
                foreach (DrinkDef d in FunDrinks.Drinks)
                {
                    // The base and drink prefabs must be found by name both in ObjectDB and in
                    // ZNetScene, and ObjectDB must return the drink's own status effect instance
                    // for its hash.
                    bool registered = d.BasePrefab != null && d.DrinkPrefab != null &&
                        db.GetItemPrefab(d.BaseName) == d.BasePrefab && db.GetItemPrefab(d.DrinkName) == d.DrinkPrefab &&
                        scene.GetPrefab(d.BaseName) == d.BasePrefab && scene.GetPrefab(d.DrinkName) == d.DrinkPrefab &&
                        db.GetStatusEffect(d.Se.NameHash()) == d.Se;
                    ItemDrop.ItemData.SharedData stats = d.DrinkPrefab != null ? d.DrinkPrefab.GetComponent<ItemDrop>().m_itemData.m_shared : null;
                    // The drink item must weigh 1, stack to 10 and consume this exact effect, with
                    // a 120 s ttl, the drink category and the item's first icon.
                    check("funDrinks registered " + d.Key, registered && stats != null && stats.m_weight == 1f && stats.m_maxStackSize == 10 && stats.m_consumeStatusEffect == d.Se && d.Se.m_ttl == 120f && d.Se.m_category == "zalnenex_drunk" && stats.m_icons.Length > 0 && d.Se.m_icon == stats.m_icons[0],
                        d.BaseLabel + " / " + d.DrinkLabel + ": ObjectDB + ZNetScene + status effect '" + d.SeName + "' (ttl 120, zalnenex_drunk, icon = drink icon), weight 1, stack 10");
                }

                // The Mead ketill as crafting station, and every drink base crafted at it.
                GameObject kettle = scene.GetPrefab("piece_MeadCauldron");
                if (!check("funDrinks Mead ketill prefab", kettle != null && kettle.GetComponent<CraftingStation>() != null, "piece_MeadCauldron"))
                {
                    yield break;
                }
                // The ketill is placed 2.5 m in front of the player, and the 1 s wait gives it
                // time to start up before it is used.
                cauldron = Object.Instantiate(kettle, p.transform.position + p.transform.forward * 2.5f, p.transform.rotation);
                yield return new WaitForSecondsRealtime(1f);
                CraftingStation station = cauldron.GetComponent<CraftingStation>();
                // Setting the station lets HaveRequirements count the recipe's station as present.
                p.SetCraftingStation(station);
                Inventory inv = p.GetInventory();
                foreach (DrinkDef d in FunDrinks.Drinks)
                {
                    Recipe r = d.Recipe;
                    if (!check("funDrinks recipe " + d.Key, r != null && r.m_enabled && r.m_craftingStation != null && r.m_craftingStation.m_name == station.m_name,
                        r != null ? "station " + (r.m_craftingStation != null ? r.m_craftingStation.m_name : "none") + ", enabled " + r.m_enabled + ", cost " + d.Cost : "no recipe"))
                    {
                        continue;
                    }
                    // had records whether the player could already craft before being given
                    // anything; it is only logged.
                    bool had = p.HaveRequirements(r, false, 1, 1);
                    Dictionary<string, int> before = new Dictionary<string, int>();
                    foreach (Piece.Requirement req in r.m_resources)
                    {
                        // Given by prefab name, counted by item name.
                        string resource = req.m_resItem.m_itemData.m_shared.m_name;
                        // Items are given by prefab name, but counts are taken by the shared
                        // display name, which is also what CountItems expects.
                        inv.AddItem(req.m_resItem.gameObject.name, req.m_amount, 1, 0, 0L, "", false, false);
                        // The count taken after giving is the baseline for checking that crafting
                        // takes exactly the recipe amount.
                        before[resource] = inv.CountItems(resource, -1);
                    }
                    // Rechecked after giving, so a missing ingredient, a wrong station or a
                    // disabled recipe shows up as false.
                    bool crafted = p.HaveRequirements(r, false, 1, 1);
                    int had_bases = inv.CountItems(d.BaseLabel, -1);
                    if (crafted)
                    {
                        // Crafting is done by hand: the resources are consumed and the recipe's
                        // output amount is added, stamped with the player's id and name.
                        p.ConsumeResources(r.m_resources, 1, -1, 1);
                        inv.AddItem(d.BaseName, r.m_amount, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
                    }
                    List<string> used = new List<string>();
                    bool costOk = true;
                    foreach (Piece.Requirement req in r.m_resources)
                    {
                        string resource = req.m_resItem.m_itemData.m_shared.m_name;
                        int after = inv.CountItems(resource, -1);
                        // Each ingredient must drop by exactly its recipe amount; 3 given and 3
                        // taken passes, 3 given and 0 taken fails.
                        if (before[resource] - after != req.m_amount) { costOk = false; }
                        used.Add(req.m_resItem.gameObject.name + " " + (before[resource] - after) + "/" + req.m_amount);
                    }
                    // The base count by label must go up by exactly one.
                    check("funDrinks craft " + d.Key, crafted && costOk && inv.CountItems(d.BaseLabel, -1) == had_bases + 1,
                        "at the Mead ketill: requirements met " + crafted + " (before giving the ingredients: " + had + "), used " + string.Join(", ", used.ToArray()) + ", " + d.BaseLabel + " " + had_bases + " -> " + inv.CountItems(d.BaseLabel, -1));
                }
                // The station is cleared so it does not affect later recipe or consume calls.
                p.SetCraftingStation(null);

                GameObject kegPrefab = scene.GetPrefab("GB_Kingdom_Ale_Keg");
                // Inactive children are searched too, since the Fermenter may sit on a disabled
                // child of the prefab.
                Fermenter deploy = kegPrefab != null ? kegPrefab.GetComponentInChildren<Fermenter>(true) : null;
                if (!check("funDrinks keg prefab", deploy != null, FunDrinks.KegNote))
                {
                    yield break;
                }
                List<string> lines = new List<string>();
                foreach (Fermenter.ItemConversion c in deploy.m_conversion)
                {
                    lines.Add((c.m_from != null ? c.m_from.gameObject.name : "?") + " -> " + (c.m_to != null ? c.m_to.gameObject.name : "?") + " x" + c.m_producedItems);
                }
                List<string> expectedFrom = new List<string>();
                expectedFrom.Add("GB_Kingdom_Ale_Base");
                foreach (DrinkDef d in FunDrinks.Drinks)
                {
                    expectedFrom.Add(d.BaseName);
                }
                // ale_amount stays −1 when no conversion produces GB_Kingdom_Ale; if several do,
                // the last one counts.
                int matches = 0; int ale_amount = -1;
                foreach (Fermenter.ItemConversion c in deploy.m_conversion)
                {
                    if (c.m_to != null && c.m_to.gameObject.name == "GB_Kingdom_Ale") { ale_amount = c.m_producedItems; }
                }
                bool allRecipes = true;
                // Each expected source counts once, at its first matching conversion, and its
                // yield must equal the ale's.
                foreach (string from in expectedFrom)
                {
                    foreach (Fermenter.ItemConversion c in deploy.m_conversion)
                    {
                        if (c.m_from != null && c.m_from.gameObject.name == from) { matches++; if (c.m_producedItems != ale_amount) { allRecipes = false; } break; }
                    }
                }
                // Passes only when five of the expected sources are matched and every yield
                // agrees.
                check("funDrinks keg lists 5 conversions", matches == 5 && allRecipes, deploy.m_conversion.Count + " conversions: " + string.Join("; ", lines.ToArray()) + "; fermentation " + deploy.m_fermentationDuration + " s");

                // One keg beside the player ferments every base in turn; it and the ketill are
                // removed at the end.
                Vector3 kegSpot = p.transform.position + p.transform.right * 5f;
                // The keg is set on the ground height 5 m to the player's right, away from the
                // ketill in front.
                kegSpot.y = ZoneSystem.instance.GetGroundHeight(kegSpot);
                keg = Object.Instantiate(kegPrefab, kegSpot, p.transform.rotation);
                yield return new WaitForSecondsRealtime(1.5f);

                Fermenter placed = keg != null ? keg.GetComponentInChildren<Fermenter>() : null;
                ZNetView kegView = placed != null ? placed.GetComponent<ZNetView>() : null;
                // GetStatus is not public, so it is looked up by reflection; when it is not found
                // the status reads "?" and every ferment check fails.
                MethodInfo getStatus = AccessTools.Method(typeof(Fermenter), "GetStatus");
                // The placed keg must have a valid view owned by this client, and the same number
                // of conversions as the prefab.
                if (!check("funDrinks keg placed", placed != null && kegView != null && kegView.IsValid() && kegView.IsOwner() && placed.m_conversion.Count == deploy.m_conversion.Count,
                    placed == null ? "no Fermenter" : placed.m_conversion.Count + " conversions on the placed keg at " + keg.transform.position.ToString("F1") + ", owner " + (kegView != null && kegView.IsValid() && kegView.IsOwner()) + ", output point " + (placed.m_outputPoint != null ? placed.m_outputPoint.position.ToString("F1") : "MISSING")))
                {
                    yield break;
                }
                List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
                pairs.Add(new KeyValuePair<string, string>("GB_Kingdom_Ale_Base", "GB_Kingdom_Ale"));
                foreach (DrinkDef d in FunDrinks.Drinks)
                {
                    pairs.Add(new KeyValuePair<string, string>(d.BaseName, d.DrinkName));
                }
                foreach (KeyValuePair<string, string> pair in pairs)
                {
                    // Pairs are looked up by prefab name and matched in the inventory by shared
                    // name.
                    GameObject fromPrefab = db.GetItemPrefab(pair.Key);
                    GameObject toPrefab = db.GetItemPrefab(pair.Value);
                    string toName = toPrefab != null ? toPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : pair.Value;
                    // A base already in the inventory is used first, for example one crafted
                    // above; otherwise one is added by prefab name.
                    ItemDrop.ItemData item = fromPrefab != null ? inv.GetItem(fromPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name, -1, false) : null;
                    if (item == null)
                    {
                        item = inv.AddItem(pair.Key, 1, 1, 0, 0L, "", false, false);
                    }
                    // The base is put into the keg as if the player inserted it; the 0.3 s wait
                    // gives the keg time to write its state.
                    bool added = item != null && placed.UseItem(p, item);
                    yield return new WaitForSecondsRealtime(0.3f);
                    // The keg stores its content as the stable hash of the base's prefab name,
                    // which is what the check compares against.
                    int content = kegView.GetZDO().GetInt(ZDOVars.s_content, 0);
                    // Move the keg's start time back past the fermentation duration.
                    kegView.GetZDO().Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks - TimeSpan.FromSeconds(placed.m_fermentationDuration + 5f).Ticks);
                    // After the clock skip the expected status string is "Ready".
                    string status = getStatus != null ? getStatus.Invoke(placed, null).ToString() : "?";
                    int dropsBefore = CountDrops(pair.Value);
                    int heldBefore = inv.CountItems(toName, -1);
                    // Tapping as the player; drops already on the ground and items already held
                    // are counted first, so only new output is measured.
                    bool tapped = placed.Interact(p, false, false);
                    yield return new WaitForSecondsRealtime(0.2f);
                    int contentAfter = kegView.GetZDO().GetInt(ZDOVars.s_content, 0);
                    // Waits the keg's tap delay plus 1.5 s so the output has appeared, and may
                    // have been picked up, before counting.
                    yield return new WaitForSecondsRealtime(placed.m_tapDelay + 1.5f);
                    int dropped = CountDrops(pair.Value) - dropsBefore;
                    int picked = inv.CountItems(toName, -1) - heldBefore;
                    string near = NearestDrops(pair.Value, placed.m_outputPoint != null ? placed.m_outputPoint.position : keg.transform.position);
                    // The output may land on the ground or in the inventory, so the two are
                    // summed; with an ale yield of 6, four dropped plus two picked up passes.
                    check("funDrinks keg ferments " + pair.Key, added && content == pair.Key.GetStableHashCode() && status == "Ready" && dropped + picked == ale_amount,
                        "added " + added + ", keg content " + (content == pair.Key.GetStableHashCode() ? pair.Key : content.ToString()) + ", status after the clock skip " + status + ", tap " + tapped + " (content after tap " + contentAfter + "), " + dropped + " new " + pair.Value + " on the ground + " + picked + " picked up (ale yield " + ale_amount + "); " + near);
                    // Every ground drop of this output is destroyed after ownership is claimed, so
                    // the next pair's count starts clean.
                    foreach (ItemDrop drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    {
                        if (drop == null || Utils.GetPrefabName(drop.gameObject) != pair.Value)
                        {
                            continue;
                        }
                        ZNetView view = drop.GetComponent<ZNetView>();
                        if (view != null && view.IsValid())
                        {
                            view.ClaimOwnership();
                            ZNetScene.instance.Destroy(drop.gameObject);
                        }
                    }
                }

                // The player is looked up again on each drink, because they may have died or left
                // during the previous drink's wait.
                foreach (DrinkDef d in FunDrinks.Drinks)
                {
                    p = Player.m_localPlayer;
                    if (p == null)
                    {
                        check("funDrinks", false, "player gone");
                        yield break;
                    }
                    // Each drink starts with no drink effect, at least one food and no Wet, and
                    // the 1 s wait lets those changes settle before the snapshot.
                    Sober(p);
                    Feed(p, log);
                    if (p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet))
                    {
                        p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);
                    }
                    yield return new WaitForSecondsRealtime(1f);
                    Mods before = Mods.Of(p);
                    string foodsBefore = FoodNames(p);
                    float healthBefore = p.GetHealth();
                    // Heat-area presence at the player is noted before drinking, so the check
                    // afterwards can tell whether the drink added a heat area.
                    bool heatBefore = EffectArea.IsPointInsideArea(p.transform.position, EffectArea.Type.Heat, 0.5f) != null;
                    DrunkLook.ResetCounters();
                    ItemDrop.ItemData mug = p.GetInventory().AddItem(d.DrinkName, 1, 1, 0, 0L, "", false, false);
                    bool taken = mug != null && p.ConsumeItem(p.GetInventory(), mug, false);
                    float drinkTime = Time.time;
                    // The player's own copy of the effect is looked up by the registered effect's
                    // hash.
                    int hash = d.Se.NameHash();
                    StatusEffect se = p.GetSEMan().GetStatusEffect(hash);
                    // A failed drink skips this drink only, and the loop goes on with the next.
                    if (!check("funDrinks drink " + d.Key, taken && se != null && se.m_ttl == 120f && se.m_icon == d.Se.m_icon,
                        "drunk " + taken + ", effect " + (se != null ? se.name + " ttl " + se.m_ttl + " category " + se.m_category : "missing")))
                    {
                        continue;
                    }
                    string changed = Probe(se, p);
                    check("funDrinks " + d.Key + " changes no modifier", changed.Length == 0, changed.Length == 0 ? "every status-effect modifier neutral" : changed);
                    // Only the moonshine drink makes the player walk for 4 s, which gives the
                    // footprint check below something to count.
                    if (d.Look == DrinkLook.Moonshine)
                    {
                        yield return new WaitForSecondsRealtime(1f);
                        IEnumerator walk = Walk(p, 4f, log);
                        while (walk.MoveNext())
                        {
                            yield return walk.Current;
                        }
                    }
                    // Every drink is shot at 10 s of game time, after the walk when there is one.
                    while (Time.time - drinkTime < 10f) { yield return new WaitForSecondsRealtime(0.1f); }
                    Shot(d.Shot, log);
                    log("funDrinks " + d.Key + ": look uses - " + DrunkLook.Uses);
                    bool started = false;
                    string note = "";
                    // Each look has its own start evidence, and the active look must also match
                    // this drink's.
                    switch (d.Look)
                    {
                        case DrinkLook.Fire:
                            started = DrunkLook.GlowSpawns > 0;
                            note = DrunkLook.GlowSpawns + " glow sets, " + DrunkLook.FireBurps + " fire burps so far";
                            break;
                        case DrinkLook.Ghost:
                            started = DrunkLook.OverlayCount > 0 || DrunkLook.OverlayFrames > 0;
                            note = DrunkLook.OverlayCount + " renderers shimmering (" + DrunkLook.GhostNote + "), " + DrunkLook.Whispers + " whispers so far";
                            break;
                        case DrinkLook.Forest:
                            started = DrunkLook.VignetteFrames > 0 && DrunkLook.LeafPuffs > 0;
                            note = "vignette frames " + DrunkLook.VignetteFrames + " (" + DrunkLook.VignetteModel.Note + "), " + DrunkLook.LeafPuffs + " leaf puffs, " + DrunkLook.Grunts + " grunts so far";
                            break;
                        case DrinkLook.Moonshine:
                            started = DrunkLook.VignetteFrames > 0 && DrunkLook.Footprints > 0;
                            note = "tint frames " + DrunkLook.VignetteFrames + " (" + DrunkLook.VignetteModel.Note + "), " + DrunkLook.Footprints + " footprints";
                            break;
                    }
                    check("funDrinks " + d.Key + " look starts", started && DrunkLook.Active == d.Look, note);
                    bool heatAfter = EffectArea.IsPointInsideArea(p.transform.position, EffectArea.Type.Heat, 0.5f) != null;
                    // The drink must leave no light switched on and no Aoe or EffectArea alive,
                    // and must not change whether the player stands in a heat area.
                    check("funDrinks " + d.Key + " no light / heat / harm", DrunkLook.LiveLightsOn() == 0 && DrunkLook.LiveHarmful() == 0 && heatAfter == heatBefore,
                        DrunkLook.LiveCount + " live effects, " + DrunkLook.LiveLightsOn() + " lights on, " + DrunkLook.LiveHarmful() + " Aoe/EffectArea, heat area at the player " + heatBefore + " -> " + heatAfter);
                    CheckTotals("funDrinks " + d.Key + " all effects together unchanged while drunk", before, Mods.Of(p), log, check);
                    // The effect is awaited with a cap of 140 s of game time, 20 s past the
                    // expected 120.
                    while (p != null && p.GetSEMan().HaveStatusEffect(hash) && Time.time - drinkTime < 140f)
                    {
                        yield return new WaitForSecondsRealtime(0.2f);
                    }
                    float drunkFor = Time.time - drinkTime;
                    yield return new WaitForSecondsRealtime(1f);
                    p = Player.m_localPlayer;
                    if (p == null)
                    {
                        check("funDrinks", false, "player gone");
                        yield break;
                    }
                    // Passes when the effect lasted 117 to 123 s and every live effect, overlay
                    // and post-processing change is gone.
                    check("funDrinks " + d.Key + " ends at ~120 s", Mathf.Abs(drunkFor - 120f) <= 3f && DrunkLook.Active == DrinkLook.None && DrunkLook.LiveCount == 0 && DrunkLook.OverlayCount == 0 && !DrunkLook.PostSaved,
                        "gone after " + N(drunkFor) + " s; live effects " + DrunkLook.LiveCount + ", shimmering renderers " + DrunkLook.OverlayCount + ", post-processing restored " + !DrunkLook.PostSaved +
                        "; totals: fire burps " + DrunkLook.FireBurps + ", glow sets " + DrunkLook.GlowSpawns + ", whispers " + DrunkLook.Whispers + ", leaves " + DrunkLook.LeafPuffs + ", grunts " + DrunkLook.Grunts + ", footprints " + DrunkLook.Footprints);
                    bool repeated = false;
                    switch (d.Look)
                    {
                        case DrinkLook.Fire:
                            // Minimum counts over the full 120 s, one pair for each look.
                            repeated = DrunkLook.FireBurps >= 4 && DrunkLook.GlowSpawns >= 12;
                            break;
                        case DrinkLook.Ghost:
                            repeated = DrunkLook.Whispers >= 6;
                            break;
                        case DrinkLook.Forest:
                            repeated = DrunkLook.LeafPuffs >= 40 && DrunkLook.Grunts >= 3;
                            break;
                        case DrinkLook.Moonshine:
                            repeated = DrunkLook.Footprints >= 2;
                            break;
                    }
                    check("funDrinks " + d.Key + " repeats over the 120 s", repeated,
                        "fire burps " + DrunkLook.FireBurps + ", glow sets " + DrunkLook.GlowSpawns + ", whispers " + DrunkLook.Whispers + ", leaves " + DrunkLook.LeafPuffs + ", grunts " + DrunkLook.Grunts + ", footprints " + DrunkLook.Footprints);
                    string foodsAfter = FoodNames(p);
                    // Fun drinks must not puke at all, unlike the ale.
                    check("funDrinks " + d.Key + " no food lost, no damage, no puke", foodsAfter == foodsBefore && p.GetHealth() >= Mathf.Min(healthBefore, p.GetMaxHealth()) - 0.5f && DrunkLook.Pukes == 0,
                        "foods [" + foodsBefore + "] -> [" + foodsAfter + "], health " + N(healthBefore) + " -> " + N(p.GetHealth()) + " (max now " + N(p.GetMaxHealth()) + "), pukes " + DrunkLook.Pukes);
                    CheckTotals("funDrinks " + d.Key + " all effects together unchanged after", before, Mods.Of(p), log, check);
                }
            }
            finally
            {
                // Undoes the override and the forced weather, clears the crafting station and
                // destroys the ketill and keg, all on any exit path.
                FunDrinks.SetTestOverride(-1);
                if (EnvMan.instance != null) { EnvMan.instance.m_debugEnv = envBefore; }
                Player local = Player.m_localPlayer;
                if (local != null)
                {
                    local.SetCraftingStation(null);
                }
                // Either object may still be null when the test stopped before spawning it.
                foreach (GameObject spawned in new GameObject[] { cauldron, keg })
                {
                    if (spawned == null)
                    {
                        continue;
                    }
                    // A networked object is claimed and destroyed through ZNetScene; one without a
                    // valid view is destroyed locally.
                    ZNetView view = spawned.GetComponent<ZNetView>();
                    if (view != null && view.IsValid())
                    {
                        view.ClaimOwnership();
                        ZNetScene.instance.Destroy(spawned);
                    }
                    else
                    {
                        Object.Destroy(spawned);
                    }
                }
            }
        }

        /// <summary>
        /// Counts items on the ground with this prefab name by stack size, counting a stack of 0 or
        /// less as 1.
        /// </summary>
        private static int CountDrops(string prefab)
        {
            int count = 0;
            foreach (ItemDrop drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (drop != null && Utils.GetPrefabName(drop.gameObject) == prefab)
                {
                    // A drop holding a stack of 3 adds 3, so the total matches the keg's produced
                    // item count.
                    count += Mathf.Max(1, drop.m_itemData.m_stack);
                }
            }
            return count;
        }

        /// <summary>
        /// Lists each matching drop's distance to the given point, for the detail text of the
        /// ferment check.
        /// </summary>
        private static string NearestDrops(string prefab, Vector3 at)
        {
            List<string> distances = new List<string>();
            foreach (ItemDrop drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (drop != null && Utils.GetPrefabName(drop.gameObject) == prefab)
                {
                    distances.Add(N(Vector3.Distance(drop.transform.position, at)) + " m");
                }
            }
            if (distances.Count != 0)
            {
                return prefab + " in the world at " + string.Join(", ", distances.ToArray()) + " from the output point";
            }
            return "none of them in the world";
        }

        /// <summary>
        /// A snapshot of the player's summed modifiers, taken with SEMan across all status effects,
        /// plus the names of the effects not in the drink category.
        /// </summary>
        private sealed class Mods
        {
            /// <summary>
            /// Each field holds the result of one hook applied to a fixed base, so a change comes
            /// from some effect; e.g. Carry becomes 350 when the effects add 50.
            /// </summary>
            internal float RegenH, RegenS, RegenE, Carry, Noise, Stealth, Run, Jump, Fall;
            internal string Others;
            /// <summary>
            /// Uses the same baselines as Probe for the shared hooks, but through SEMan, so every
            /// active effect's contribution is summed.
            /// </summary>
            internal static Mods Of(Player p)
            {
                SEMan m = p.GetSEMan();
                Mods mods = new Mods();
                mods.RegenH = 1f;
                m.ModifyHealthRegen(ref mods.RegenH);
                mods.RegenS = 1f;
                m.ModifyStaminaRegen(ref mods.RegenS);
                mods.RegenE = 1f;
                m.ModifyEitrRegen(ref mods.RegenE);
                mods.Carry = 300f;
                m.ModifyMaxCarryWeight(300f, ref mods.Carry);
                mods.Noise = 1f;
                m.ModifyNoise(1f, ref mods.Noise);
                mods.Stealth = 1f;
                m.ModifyStealth(1f, ref mods.Stealth);
                mods.Run = 1f;
                // The run and jump hooks take an extra true argument here that Probe's per-effect
                // calls do not.
                m.ModifyRunStaminaDrain(1f, ref mods.Run, p.transform.forward, true);
                mods.Jump = 10f;
                m.ModifyJumpStaminaUsage(10f, ref mods.Jump, true);
                mods.Fall = 10f;
                m.ModifyFallDamage(10f, ref mods.Fall);
                // The status effects the drinks did not make, so a change by them is told apart
                // from one by the drink.
                List<string> names = new List<string>();
                // Effects in the zalnenex_drunk category are left out, so drinking itself never
                // changes Others. Only other effects coming or going do.
                foreach (StatusEffect se in m.GetStatusEffects())
                {
                    if (se != null && se.m_category != "zalnenex_drunk")
                    {
                        names.Add(se.name);
                    }
                }
                // Sorting makes the string independent of effect order, so CheckTotals can compare
                // it directly.
                names.Sort();
                mods.Others = string.Join(",", names.ToArray());
                return mods;
            }
            /// <summary>
            /// Compares this snapshot, the earlier one, against b field by field and lists each
            /// difference as "name old -&gt; new"; "" means none.
            /// </summary>
            internal string Diff(Mods b)
            {
                List<string> changed = new List<string>();
                Cmp(changed, "health regen", RegenH, b.RegenH);
                Cmp(changed, "stamina regen", RegenS, b.RegenS);
                Cmp(changed, "eitr regen", RegenE, b.RegenE);
                Cmp(changed, "carry", Carry, b.Carry);
                Cmp(changed, "noise", Noise, b.Noise);
                Cmp(changed, "stealth", Stealth, b.Stealth);
                Cmp(changed, "run stamina", Run, b.Run);
                Cmp(changed, "jump stamina", Jump, b.Jump);
                Cmp(changed, "fall damage", Fall, b.Fall);
                return string.Join("; ", changed.ToArray());
            }
            /// <summary>
            /// Float noise below 0.0001 is ignored, so 1 and 1.00005 count as equal.
            /// </summary>
            private static void Cmp(List<string> d, string n, float a, float b) { if (Mathf.Abs(a - b) > 0.0001f) { d.Add(n + " " + a + " -> " + b); } }
            public override string ToString()
            {
                // Shows only regen, carry and run stamina besides the other effects, which reads
                // "none" when the list is empty.
                return "regen x" + RegenH + "/x" + RegenS + "/x" + RegenE + ", carry " + Carry + ", run stamina x" + Run + " [other effects: " + (Others.Length > 0 ? Others : "none") + "]";
            }
        }
    }
}
