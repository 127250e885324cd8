/*
 * Harmony patches that read the shared balance settings in PrireTo.Balance.Current and apply them
 * to the game: taming time and breeding limit when creatures wake, a death skill penalty that can
 * differ for non-combat and stamina skills, the soft-death effect duration together with the
 * player's death cooldown, and door interactions that skip the ward check. Most settings treat
 * zero or a negative value as unset and keep the game's value. The skill-loss prefix records the
 * rates it used in static fields. A coroutine test drives that prefix through four setting
 * combinations and then restores the settings and skill levels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // =====================================================================
    //  SHARED CONFIG
    // =====================================================================

    [HarmonyPatch(typeof(Tameable), "Awake")]
    internal static class Tameable_Awake
    {
        /// <summary>
        /// Runs after each Tameable's Awake, so a positive configured time in seconds replaces the
        /// prefab's value; zero or below leaves the game's taming time.
        /// </summary>
        private static void Postfix(ref float ___m_tamingTime)
        {
            float seconds = PrireTo.Balance.Current.TamingTime;
            if (seconds > 0f) ___m_tamingTime = seconds;
        }
    }

    [HarmonyPatch(typeof(Procreation), "Awake")]
    internal static class Procreation_Awake
    {
        /// <summary>
        /// Same pattern as taming: a positive limit replaces m_maxCreatures after Awake, and zero
        /// or below keeps the prefab value.
        /// </summary>
        private static void Postfix(ref int ___m_maxCreatures)
        {
            int limit = PrireTo.Balance.Current.BreedingLimit;
            if (limit > 0) ___m_maxCreatures = limit;
        }
    }

    // =====================================================================
    //  DEATH SKILL LOSS - with optional per-rule override
    // =====================================================================

    [HarmonyPatch(typeof(Skills), "OnDeath")]
    internal static class DeathSkillLoss
    {
        /// <summary>
        /// Private Skills members reached by reflection. If the player field or LowerAllSkills is
        /// not found, the prefix lets the game's OnDeath run. If only the skill dictionary is
        /// missing, it falls back to one uniform LowerAllSkills call.
        /// </summary>
        private static readonly FieldInfo s_player = AccessTools.Field(typeof(Skills), "m_player");
        private static readonly MethodInfo s_lower = AccessTools.Method(typeof(Skills), "LowerAllSkills");
        private static readonly FieldInfo s_skillData = AccessTools.Field(typeof(Skills), "m_skillData");

        // Last applied factors.
        internal static float LastFactor = -1f;
        /// <summary>
        /// All three start at -1 until OnDeath has run. After a death they hold the rates used, or
        /// 0 when the loss was skipped.
        /// </summary>
        internal static float LastNonCombat = -1f;     // DeathSkillLossNonCombat rule
        internal static float LastStamina = -1f;       // DeathSkillLossStamina rule

        /// <summary>
        /// Gives the overall loss fraction for this player: the configured DeathSkillLoss when it
        /// is positive and the player is not on the vanilla list. Otherwise, including for a null
        /// player, it gives this Skills instance's own m_DeathLowerFactor.
        /// </summary>
        internal static float FactorFor(Skills s, Player p)
        {
            var balance = PrireTo.Balance.Current;
            if (balance == null || balance.DeathSkillLoss <= 0f ||   // shared setting unset
                p == null || balance.DeathSkillLossVanillaPlayers.Contains(p.GetPlayerID()))
                return s.m_DeathLowerFactor;
            return balance.DeathSkillLoss;
        }

        /// <summary>
        /// Group membership is matched on the lowercase enum name, so the configured list must hold
        /// names such as "cooking". With no balance loaded, no skill counts as non-combat.
        /// </summary>
        internal static bool IsNonCombat(Skills.SkillType t)
        {
            var balance = PrireTo.Balance.Current;
            return balance != null && balance.DeathSkillLossNonCombatSkills.Contains(t.ToString().ToLowerInvariant());
        }
        /// <summary>
        /// Non-combat takes precedence: a skill listed in both groups counts only as non-combat and
        /// never gets the stamina rate.
        /// </summary>
        internal static bool IsStamina(Skills.SkillType t)
        {
            var balance = PrireTo.Balance.Current;
            return balance != null && !IsNonCombat(t) &&
                   balance.DeathSkillLossStaminaSkills.Contains(t.ToString().ToLowerInvariant());
        }

        /// <summary>
        /// Replaces the game's death penalty. Returning false skips the original OnDeath; returning
        /// true lets it run unchanged.
        /// </summary>
        private static bool Prefix(Skills __instance)
        {
            try
            {
                if (s_player == null || s_lower == null) return true;
                var p = s_player.GetValue(__instance) as Player;
                // When BlissfulDeath asks to skip the loss, no skill is lowered and the recorded
                // rates are all 0.
                if (DorveDex.BlissfulDeath.SkipSkillLoss(p))
                {
                    LastFactor = LastNonCombat = LastStamina = 0f;
                    return false;
                }
                var balance = PrireTo.Balance.Current;
                // With the shared setting unset, the game handles the death itself, and the
                // recorded rates mirror its single uniform factor.
                if (balance == null || balance.DeathSkillLoss <= 0f)
                {
                    LastFactor = LastNonCombat = LastStamina = __instance.m_DeathLowerFactor;
                    return true;
                }
                float f = FactorFor(__instance, p);
                LastFactor = f;
                // When the game's own factor applies to this player, the per-group rates are
                // ignored, so a player on the vanilla list loses at one uniform rate.
                bool old = p == null || balance.DeathSkillLossVanillaPlayers.Contains(p.GetPlayerID());
                // Each group rate falls back to f when its own setting is unset. Example:
                // DeathSkillLoss 0.25, NonCombat 0.1 and Stamina 0 give nonCombat 0.1 and stamina
                // 0.25.
                float nonCombat = old || balance.DeathSkillLossNonCombat <= 0f ? f : balance.DeathSkillLossNonCombat;
                float stamina = old || balance.DeathSkillLossStamina <= 0f ? f : balance.DeathSkillLossStamina;
                LastNonCombat = nonCombat; LastStamina = stamina;
                // && binds tighter than ||. So the uniform call is used when both group rates
                // match f, or when the dictionary field could not be found. The world's
                // m_skillReductionRate scales the factor, as in the per-skill path.
                if (Mathf.Approximately(nonCombat, f) && Mathf.Approximately(stamina, f) ||
                    s_skillData == null)
                {
                    s_lower.Invoke(__instance, new object[] { f * Game.m_skillReductionRate });
                    return false;
                }
                // Per-skill path: each level drops by its group's rate times the world rate, and
                // its accumulator is cleared. Example: level 40, non-combat rate 0.1 and world
                // rate 1 give 40 - 4 = 36.
                var dict = s_skillData.GetValue(__instance) as System.Collections.IDictionary;
                // If the dictionary cannot be read, the game's own OnDeath runs instead.
                if (dict == null) return true;
                foreach (System.Collections.DictionaryEntry e in dict)
                {
                    var s = e.Value as Skills.Skill;
                    if (s == null) continue;
                    // The dictionary is read untyped through IDictionary, so the key is cast back
                    // to SkillType before the group lookup.
                    var t = (Skills.SkillType)e.Key;
                    float factor = (IsNonCombat(t) ? nonCombat : IsStamina(t) ? stamina : f) * Game.m_skillReductionRate;
                    s.m_level -= s.m_level * factor;
                    s.m_accumulator = 0f;
                }
                // Shows the center-screen skills-lowered message, since this path returns false
                // and the original method is skipped.
                if (p != null) p.Message(MessageHud.MessageType.Center, "$msg_skills_lowered");
                return false;
            }
            catch (Exception e)
            {
                // Any failure is reported once under this key, and the game's own OnDeath then
                // runs.
                PrireTo.Quiet.Once("QualityOfLife: DeathSkillLoss", e);
                return true;
            }
        }
    }

    /// <summary>
    /// In-game self-test for the death-loss prefix. It runs as a coroutine, with callbacks for
    /// logging, for pass/fail checks and for skipping the test.
    /// </summary>
    internal static class DeathSkillLossTest
    {
        /// <summary>
        /// Reads a skill's raw level by type from the skill list, or returns -1 when the player
        /// does not have that skill.
        /// </summary>
        private static float Raw(Skills sk, Skills.SkillType t)
        {
            foreach (Skills.Skill s in sk.GetSkillList())
                if (s != null && s.m_info != null && s.m_info.m_skill == t) return s.m_level;
            return -1f;
        }

        internal static System.Collections.IEnumerator Run(Action<string> log,
                                                           Func<string, bool, string, bool> check,
                                                           Action<string, string> skip)
        {
            var player = Player.m_localPlayer;
            var balance = PrireTo.Balance.Current;
            if (player == null || balance == null) { skip("deathloss", "no player / balance"); yield break; }
            var skills = player.GetSkills();
            // Each tested skill is raised with CheatRaiseSkill when below 10, so a fractional loss
            // gives a measurable change.
            if (Raw(skills, Skills.SkillType.Run) < 10f)
                skills.CheatRaiseSkill("run", 20f, false);
            if (Raw(skills, Skills.SkillType.Swords) < 10f)
                skills.CheatRaiseSkill("swords", 20f, false);
            if (Raw(skills, Skills.SkillType.Cooking) < 10f)
                skills.CheatRaiseSkill("cooking", 20f, false);
            // The skill state is saved as bytes. Each step then starts from the same levels, and
            // the finally block can put them back.
            var saved = new ZPackage();
            skills.Save(saved);
            byte[] snapshot = saved.GetArray();
            float savedLoss = balance.DeathSkillLoss, savedNonCombat = balance.DeathSkillLossNonCombat,
                  savedStamina = balance.DeathSkillLossStamina,
                  savedRate = Game.m_skillReductionRate, savedFactor = skills.m_DeathLowerFactor;
            bool savedVanilla = balance.DeathSkillLossVanillaPlayers.Contains(player.GetPlayerID());
            var names = new[] { "as set", "player listed as vanilla", "fail-first: non-combat + stamina settings 0", "fail-first: setting 0" };
            // Expected rates per step mirror the prefix. Step 0 uses a group rate only when both
            // it and the shared setting are positive. Steps 1 and 3 expect the game's factor. Step
            // 2 expects the overall factor for every group. Example: loss 0.3 and stamina 0.1
            // expect Run 0.1 and Swords 0.3 at step 0.
            float overallFactor = savedLoss > 0f ? savedLoss : savedFactor;
            var expectedStamina = new[] { savedLoss > 0f && savedStamina > 0f ? savedStamina : overallFactor, savedFactor, overallFactor, savedFactor };
            var expectedNonCombat = new[] { savedLoss > 0f && savedNonCombat > 0f ? savedNonCombat : overallFactor, savedFactor, overallFactor, savedFactor };
            var expectedCombat = new[] { overallFactor, savedFactor, overallFactor, savedFactor };
            log("deathloss: Cooking non-combat " + DeathSkillLoss.IsNonCombat(Skills.SkillType.Cooking) +
                ", Run stamina " + DeathSkillLoss.IsStamina(Skills.SkillType.Run) +
                ", Swords non-combat " + DeathSkillLoss.IsNonCombat(Skills.SkillType.Swords) + " / stamina " +
                DeathSkillLoss.IsStamina(Skills.SkillType.Swords));
            try
            {
                for (int step = 0; step < 4; step++)
                {
                    // Reloading the snapshot first keeps losses from compounding across steps.
                    skills.Load(new ZPackage(snapshot));
                    // Step 1 puts the player on the vanilla list. The other steps take them off,
                    // unless they were listed before the test began.
                    if (step == 1) balance.DeathSkillLossVanillaPlayers.Add(player.GetPlayerID());
                    else if (!savedVanilla) balance.DeathSkillLossVanillaPlayers.Remove(player.GetPlayerID());
                    balance.DeathSkillLoss = step == 3 ? 0f : savedLoss;
                    balance.DeathSkillLossNonCombat = step == 2 ? 0f : savedNonCombat;
                    balance.DeathSkillLossStamina = step == 2 ? 0f : savedStamina;
                    float runBefore = Raw(skills, Skills.SkillType.Run);
                    float swordsBefore = Raw(skills, Skills.SkillType.Swords);
                    float cookingBefore = Raw(skills, Skills.SkillType.Cooking);
                    skills.OnDeath();                                            // the production Harmony prefix
                    // Loss as a fraction of the level before death. A skill with no level gives
                    // -1, which fails the check.
                    float runPct = runBefore > 0f ? (runBefore - Raw(skills, Skills.SkillType.Run)) / runBefore : -1f;
                    float swordsPct = swordsBefore > 0f ? (swordsBefore - Raw(skills, Skills.SkillType.Swords)) / swordsBefore : -1f;
                    float cookingPct = cookingBefore > 0f ? (cookingBefore - Raw(skills, Skills.SkillType.Cooking)) / cookingBefore : -1f;
                    // Passes when all three measured fractions are within 0.0005 of the expected
                    // rate times the world rate. The detail text shows levels before and after,
                    // plus the settings active for that step.
                    check("deathloss " + names[step] + ": Cooking (non-combat) lost " +
                          (expectedNonCombat[step] * savedRate * 100f).ToString("0.0") + "%, Run (stamina) " +
                          (expectedStamina[step] * savedRate * 100f).ToString("0.0") + "%, Swords (combat) " +
                          (expectedCombat[step] * savedRate * 100f).ToString("0.0") + "%",
                          Mathf.Abs(runPct - expectedStamina[step] * savedRate) < 0.0005f
                          && Mathf.Abs(swordsPct - expectedCombat[step] * savedRate) < 0.0005f
                          && Mathf.Abs(cookingPct - expectedNonCombat[step] * savedRate) < 0.0005f,
                          "Cooking " + cookingBefore.ToString("0.00") + " -> " + Raw(skills, Skills.SkillType.Cooking).ToString("0.00") +
                          " = " + (cookingPct * 100f).ToString("0.00") + "%, Run " + runBefore.ToString("0.00") + " -> " +
                          Raw(skills, Skills.SkillType.Run).ToString("0.00") + " = " + (runPct * 100f).ToString("0.00") +
                          "%, Swords " + swordsBefore.ToString("0.00") + " -> " + Raw(skills, Skills.SkillType.Swords).ToString("0.00") +
                          " = " + (swordsPct * 100f).ToString("0.00") + "% (setting " + balance.DeathSkillLoss +
                          ", non-combat " + balance.DeathSkillLossNonCombat + ", stamina " + balance.DeathSkillLossStamina +
                          ", world rate " + savedRate + ")");
                    // Waits one frame between steps.
                    yield return null;
                }
            }
            finally
            {
                // Restores the settings, vanilla-list membership and skill levels whether a step
                // throws, the loop ends or the enumerator is disposed early.
                balance.DeathSkillLoss = savedLoss;
                balance.DeathSkillLossNonCombat = savedNonCombat;
                balance.DeathSkillLossStamina = savedStamina;
                if (savedVanilla) balance.DeathSkillLossVanillaPlayers.Add(player.GetPlayerID());
                else balance.DeathSkillLossVanillaPlayers.Remove(player.GetPlayerID());
                skills.Load(new ZPackage(snapshot));                                  // put the skills back
            }
            log("deathloss: skills put back (Run " + Raw(skills, Skills.SkillType.Run).ToString("0.00") +
                ", Swords " + Raw(skills, Skills.SkillType.Swords).ToString("0.00") + ")");
        }
    }

    // =====================================================================
    //  NO SKILL DRAIN AFTER RESPAWN
    // =====================================================================

    // Sets the SoftDeath status effect's duration and the player's death cooldown
    // to the configured minutes; unset or 0 keeps the game's own values.
    internal static class NoSkillDrain
    {
        /// <summary>
        /// The name is hashed with GetStableHashCode to find the effect in ObjectDB; the diagnostic
        /// patch below hashes the same string.
        /// </summary>
        internal const string EffectName = "SoftDeath";
        /// <summary>
        /// Last text logged by ApplyDb, so repeated calls log only when the text changes. The value
        /// "missing" records that the not-found warning was already given.
        /// </summary>
        private static string s_logged;
        /// <summary>
        /// The game's values, captured the first time they are seen (-1 until then), are used to
        /// restore the game's behaviour when the setting is unset.
        /// </summary>
        private static float s_vanillaTtl = -1f;
        private static float s_vanillaCooldown = -1f;

        /// <summary>
        /// Configured minutes converted to seconds: 5 minutes gives 300. Returns 0 when the setting
        /// is unset or non-positive, or when no balance is loaded.
        /// </summary>
        internal static float Seconds()
        {
            float minutes = PrireTo.Balance.Current != null ? PrireTo.Balance.Current.NoSkillDrainMinutes : 0f;
            return minutes > 0f ? minutes * 60f : 0f;
        }

        /// <summary>
        /// Applies both halves to whichever ObjectDB and local player exist at the time of the
        /// call.
        /// </summary>
        internal static void ApplyAll()
        {
            if (ObjectDB.instance != null) ApplyDb(ObjectDB.instance);
            if (Player.m_localPlayer != null) ApplyPlayer(Player.m_localPlayer);
        }

        internal static void ApplyDb(ObjectDB db)
        {
            // A missing or empty effect list is skipped before any lookup, so no TTL is captured
            // from it.
            if (db == null || db.m_StatusEffects == null || db.m_StatusEffects.Count == 0) return;
            var se = db.GetStatusEffect(EffectName.GetStableHashCode());
            if (se == null)
            {
                if (s_logged != "missing")
                {
                    s_logged = "missing";
                    QualityOfLifePlugin.Log.LogWarning("No skill drain: status effect " + EffectName + " not found - left as the game has it.");
                }
                return;
            }
            // Captured only on the first successful lookup, so later calls restore that value even
            // after this method has changed m_ttl.
            if (s_vanillaTtl < 0f) s_vanillaTtl = se.m_ttl;
            float ttl = Seconds() > 0f ? Seconds() : s_vanillaTtl;       // unset/0: back to vanilla
            se.m_ttl = ttl;
            string message = Seconds() > 0f
                ? "No skill drain after respawning: " + (ttl / 60f).ToString("0.##", CultureInfo.InvariantCulture) + " min - " +
                  EffectName + " ttl " + ttl.ToString("0", CultureInfo.InvariantCulture) + " s and every player's death cooldown " +
                  ttl.ToString("0", CultureInfo.InvariantCulture) + " s (vanilla ttl " + s_vanillaTtl.ToString("0", CultureInfo.InvariantCulture) + " s)."
                : "No skill drain after respawning: the game's own (" + EffectName + " ttl " + ttl.ToString("0", CultureInfo.InvariantCulture) +
                  " s; [qol] no_skill_drain_minutes 0 or absent).";
            // Logs only when the text changes, so repeated Awake and CopyOtherDB calls stay quiet.
            if (message != s_logged) { s_logged = message; QualityOfLifePlugin.Log.LogInfo(message); }
        }

        internal static void ApplyPlayer(Player p)
        {
            if (p == null) return;
            // Captured from the first Player seen; while the setting is unset, every later player
            // gets that value.
            if (s_vanillaCooldown < 0f) s_vanillaCooldown = p.m_hardDeathCooldown;
            float cooldown = Seconds() > 0f ? Seconds() : s_vanillaCooldown;     // unset/0: back to vanilla
            if (p.m_hardDeathCooldown != cooldown) p.m_hardDeathCooldown = cooldown;
        }
    }

    /// <summary>
    /// Diagnostic for the local player: logs a warning when SoftDeath is newly added. The warning
    /// gives the time since death, the cooldown, the dead flag and a trimmed call stack.
    /// </summary>
    [HarmonyPatch]
    internal static class SEMan_AddStatusEffect_SoftDeathLog
    {
        private static readonly int s_hash = "SoftDeath".GetStableHashCode();
        private static readonly FieldInfo f_char = AccessTools.Field(typeof(SEMan), "m_character");
        private static readonly FieldInfo f_since = AccessTools.Field(typeof(Player), "m_timeSinceDeath");

        /// <summary>
        /// Patches every public instance overload named AddStatusEffect.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var m in typeof(SEMan).GetMethods(BindingFlags.Instance | BindingFlags.Public))
                if (m.Name == "AddStatusEffect") yield return m;
        }

        /// <summary>
        /// The prefix records whether the effect was already present, so the postfix logs only a
        /// fresh addition. A failing check counts as present, which suppresses the log.
        /// </summary>
        private static bool s_had;
        private static void Prefix(SEMan __instance)
        {
            try { s_had = __instance.HaveStatusEffect(s_hash); }
            catch (Exception) { s_had = true; }
        }

        private static void Postfix(SEMan __instance, StatusEffect __result)
        {
            try
            {
                if (__result == null || s_had || __result.NameHash() != s_hash || f_char == null) return;
                var p = f_char.GetValue(__instance) as Player;
                if (p == null || p != Player.m_localPlayer) return;
                // Without the reflected field, time since death is logged as -1.
                float since = f_since != null ? (float)f_since.GetValue(p) : -1f;
                // Skips two stack frames, joins the rest onto one line with " | " and cuts the
                // result to 600 characters.
                string stack = new System.Diagnostics.StackTrace(2, false).ToString().Replace("\r", "").Replace("\n", " | ");
                if (stack.Length > 600) stack = stack.Substring(0, 600);
                QualityOfLifePlugin.Log.LogWarning("No skill drain diagnostic: " + NoSkillDrain.EffectName + " added to " + p.GetPlayerName() +
                    " - time since death " + since.ToString("0", CultureInfo.InvariantCulture) + " s, death cooldown " +
                    p.m_hardDeathCooldown.ToString("0", CultureInfo.InvariantCulture) + " s, dead " + p.IsDead() + "; called from: " + stack);
            }
            catch (Exception) { /* diagnostics never break AddStatusEffect */ }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_NoSkillDrain
    {
        /// <summary>
        /// The lowest priority orders this postfix after higher-priority postfixes on the same
        /// method, so its TTL is written after theirs.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ObjectDB __instance)
        {
            try { NoSkillDrain.ApplyDb(__instance); }
            catch (Exception e) { QualityOfLifePlugin.Log.LogWarning("No skill drain not applied: " + e.Message); }
        }
    }
    /// <summary>
    /// Also applied after CopyOtherDB, so a database filled that way gets the configured duration
    /// too.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDB_CopyOtherDB_NoSkillDrain
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ObjectDB __instance)
        {
            try { NoSkillDrain.ApplyDb(__instance); }
            catch (Exception e) { QualityOfLifePlugin.Log.LogWarning("No skill drain not applied: " + e.Message); }
        }
    }
    /// <summary>
    /// Each Player gets the cooldown as it wakes, and the first one seen supplies the vanilla
    /// value.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class Player_Awake_NoSkillDrain
    {
        private static void Postfix(Player __instance)
        {
            try { NoSkillDrain.ApplyPlayer(__instance); }
            catch (Exception e) { PrireTo.Quiet.Once("QoL: Player_Awake_NoSkillDrain", e); }
        }
    }

    // =====================================================================
    //  WARDS DON'T LOCK DOORS
    // =====================================================================

    internal static class DoorWards
    {
        /// <summary>
        /// True only when a balance is loaded and WardLocksDoors is false; with no balance loaded,
        /// doors keep their ward check.
        /// </summary>
        internal static bool Off
        {
            get { return PrireTo.Balance.Current != null && !PrireTo.Balance.Current.WardLocksDoors; }
        }

        /// <summary>
        /// Turns off the door's ward check for one call and reports whether it did. Restore then
        /// turns back on only what Lift turned off, and never touches doors that had no check.
        /// </summary>
        internal static bool Lift(Door d)
        {
            if (d == null || !d.m_checkGuardStone || !Off) return false;
            d.m_checkGuardStone = false;
            return true;
        }

        internal static void Restore(Door d, bool lifted)
        {
            if (lifted && d != null) d.m_checkGuardStone = true;
        }

        // Door prefab names that ask the ward; withContainer gets the door prefabs
        // that also hold a chest.
        internal static List<string> Census(ZNetScene scene, out int doorPrefabs, out List<string> withContainer)
        {
            // Counts prefabs holding any Door, including doors on inactive children. A prefab with
            // several doors counts once, and it is listed as asking if any of its doors checks the
            // ward.
            var asking = new List<string>();
            withContainer = new List<string>();
            doorPrefabs = 0;
            if (scene == null || scene.m_prefabs == null) return asking;
            foreach (var prefab in scene.m_prefabs)
            {
                if (prefab == null) continue;
                var doors = prefab.GetComponentsInChildren<Door>(true);
                if (doors.Length == 0) continue;
                doorPrefabs++;
                bool ward = false;
                foreach (var d in doors) if (d.m_checkGuardStone) ward = true;
                if (ward) asking.Add(prefab.name);
                // Door prefabs that also hold a Container are listed separately for the startup
                // log.
                if (prefab.GetComponentInChildren<Container>(true) != null) withContainer.Add(prefab.name);
            }
            return asking;
        }
    }

    [HarmonyPatch(typeof(Door), "GetHoverText")]
    internal static class Door_GetHoverText_NoWard
    {
        /// <summary>
        /// The prefix result travels in __state. The Finalizer runs whether or not the original
        /// throws, so a lifted ward check is put back after hover text.
        /// </summary>
        private static void Prefix(Door __instance, out bool __state) { __state = DoorWards.Lift(__instance); }
        private static void Finalizer(Door __instance, bool __state) { DoorWards.Restore(__instance, __state); }
    }
    [HarmonyPatch(typeof(Door), "Interact")]
    internal static class Door_Interact_NoWard
    {
        /// <summary>
        /// Same lift-and-restore around Interact, so opening and closing skip the ward only during
        /// that call.
        /// </summary>
        private static void Prefix(Door __instance, out bool __state) { __state = DoorWards.Lift(__instance); }
        private static void Finalizer(Door __instance, bool __state) { DoorWards.Restore(__instance, __state); }
    }
    [HarmonyPatch(typeof(Door), "UseItem")]
    internal static class Door_UseItem_NoWard
    {
        /// <summary>
        /// Same lift-and-restore around UseItem, the path for using an item on a door.
        /// </summary>
        private static void Prefix(Door __instance, out bool __state) { __state = DoorWards.Lift(__instance); }
        private static void Finalizer(Door __instance, bool __state) { DoorWards.Restore(__instance, __state); }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_DoorWards
    {
        /// <summary>
        /// Once the scene's prefab list exists, runs the door census and logs it. The wording
        /// follows DoorWards.Off at that moment, and any failure is reported once.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ZNetScene __instance)
        {
            try
            {
                int doorPrefabs;
                List<string> withContainer;
                List<string> asking = DoorWards.Census(__instance, out doorPrefabs, out withContainer);
                QualityOfLifePlugin.Log.LogInfo(DoorWards.Off
                    ? "Wards no longer lock doors: " + asking.Count + " of " + doorPrefabs +
                      " door prefabs had a ward check - lifted for open / close / hover (key locks kept; chests, building and removal still warded)" +
                      (withContainer.Count > 0 ? "; NOTE " + withContainer.Count + " of them also hold a chest, which keeps its ward check" : "") + "."
                    : "Wards lock doors (vanilla): [qol] ward_locks_doors = true; " + asking.Count + " of " + doorPrefabs + " door prefabs ask a ward.");
            }
            catch (Exception e) { PrireTo.Quiet.Once("QoL: ZNetScene_Awake_DoorWards", e); }
        }
    }
}
