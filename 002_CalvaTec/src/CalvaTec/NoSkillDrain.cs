/*
 * Sets the SoftDeath status duration and each player's m_hardDeathCooldown to
 * no_skill_drain_minutes in seconds. When that setting is 0 or absent, it falls back to the values
 * captured the first time each was seen. Postfixes on ObjectDB.Awake and ObjectDB.CopyOtherDB call
 * ApplyDb, a Player.Awake postfix calls ApplyPlayer, and ApplyAll runs both for the current
 * ObjectDB and the local player. ApplyDb logs only when its message differs from the last one. A
 * separate diagnostic patch on every public AddStatusEffect overload logs a stack trace when
 * SoftDeath newly lands on the local player.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // ---------------------------------------------------------------------
    // No skill drain after a death: [qol] no_skill_drain_minutes sets how
    // long the SoftDeath status lasts, and every player's death cooldown is
    // set to the same time. 0 or absent keeps the game's own values.
    // ---------------------------------------------------------------------
    internal static class NoSkillDrain
    {
        internal static float Seconds()
        {
            float m = PrireTo.Balance.Current != null ? PrireTo.Balance.Current.NoSkillDrainMinutes : 0f;
            // Example: 2.5 minutes gives 150 s; zero or a negative value gives 0, which callers
            // read as "use the game's own value".
            return m > 0f ? m * 60f : 0f;
        }

        internal const string EffectName = "SoftDeath";

        /// <summary>
        /// -1 means not captured yet; the first ApplyDb records the game's ttl before overwriting
        /// it, so setting the option back to 0 later restores it.
        /// </summary>
        private static float s_vanillaTtl = -1f;
        private static string s_logged;

        internal static void ApplyAll()
        {
            if (ObjectDB.instance != null) ApplyDb(ObjectDB.instance);
            if (Player.m_localPlayer != null) ApplyPlayer(Player.m_localPlayer);
        }

        internal static void ApplyDb(ObjectDB db)
        {
            // An ObjectDB with no status effects is left alone, so the vanilla ttl is never
            // captured from an empty list.
            if (db == null || db.m_StatusEffects == null || db.m_StatusEffects.Count == 0) return;
            StatusEffect se = db.GetStatusEffect(EffectName.GetStableHashCode());
            if (se == null)
            {
                // s_logged holds "missing" here, so the warning repeats only after some other line
                // has been logged in between.
                if (s_logged != "missing") { s_logged = "missing"; QualityOfLifePlugin.Log.LogWarning("No skill drain: status effect SoftDeath not found - left as the game has it."); }
                return;
            }
            if (s_vanillaTtl < 0f) s_vanillaTtl = se.m_ttl;
            float sec = Seconds() > 0f ? Seconds() : s_vanillaTtl;
            se.m_ttl = sec;

            // Example: sec 150 logs "2.5 min - SoftDeath ttl 150 s".
            string line = Seconds() > 0f
                ? "No skill drain after respawning: " + (sec / 60f).ToString("0.##", CultureInfo.InvariantCulture) + " min - SoftDeath ttl " + sec.ToString("0", CultureInfo.InvariantCulture) + " s and every player's death cooldown " + sec.ToString("0", CultureInfo.InvariantCulture) + " s (vanilla ttl " + s_vanillaTtl.ToString("0", CultureInfo.InvariantCulture) + " s)."
                : "No skill drain after respawning: the game's own (SoftDeath ttl " + sec.ToString("0", CultureInfo.InvariantCulture) + " s; [qol] no_skill_drain_minutes 0 or absent).";
            if (line != s_logged) { s_logged = line; QualityOfLifePlugin.Log.LogInfo(line); }
        }

        // Called from Player.Awake: the player's death cooldown follows the
        // same setting.
        private static float s_vanillaCooldown = -1f;

        internal static void ApplyPlayer(Player p)
        {
            if (p == null) return;
            // The cooldown of the first player seen is taken as the game's value and used for
            // every later player when the setting is off.
            if (s_vanillaCooldown < 0f) s_vanillaCooldown = p.m_hardDeathCooldown;
            float sec = Seconds() > 0f ? Seconds() : s_vanillaCooldown;
            // Writes only when the value differs.
            if (p.m_hardDeathCooldown != sec) p.m_hardDeathCooldown = sec;
        }
    }

    // Diagnostics: when SoftDeath newly lands on the local player, this
    // names the caller.
    [HarmonyPatch]
    internal static class SEMan_AddStatusEffect_SoftDeathLog
    {
        private static readonly int s_hash = "SoftDeath".GetStableHashCode();
        private static readonly FieldInfo f_char = AccessTools.Field(typeof(SEMan), "m_character");
        private static readonly FieldInfo f_since = AccessTools.Field(typeof(Player), "m_timeSinceDeath");

        /// <summary>
        /// Returns every public instance overload named AddStatusEffect, so all of them share this
        /// Prefix and Postfix.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (MethodInfo m in typeof(SEMan).GetMethods(BindingFlags.Public | BindingFlags.Instance))
                if (m.Name == "AddStatusEffect") yield return m;
        }

        private static bool s_had;

        private static void Prefix(SEMan __instance)
        {
            // Records whether SoftDeath was already present, so only a new addition is logged; if
            // the check throws, it counts as present and nothing is logged.
            try { s_had = __instance.HaveStatusEffect(s_hash); } catch (Exception) { s_had = true; }
        }

        private static void Postfix(SEMan __instance, StatusEffect __result)
        {
            try
            {
                // Skips failed adds, effects already present, other effects, and the case where
                // the SEMan character field cannot be found.
                if (__result == null || s_had || __result.NameHash() != s_hash || f_char == null) return;
                Player p = f_char.GetValue(__instance) as Player;
                if (p == null || p != Player.m_localPlayer) return;
                // -1 stands in the log when the m_timeSinceDeath field cannot be found.
                float since = f_since != null ? (float)f_since.GetValue(p) : -1f;
                // Skipping two frames leaves out this postfix's own frames; line breaks are joined
                // with " | " and the text is cut to 600 characters.
                string stack = new System.Diagnostics.StackTrace(2, false).ToString().Replace("\r", "").Replace("\n", " | ");
                if (stack.Length > 600) stack = stack.Substring(0, 600);
                // Any failure while building this diagnostic is swallowed, so it never disturbs
                // adding the effect.
                QualityOfLifePlugin.Log.LogWarning("No skill drain diagnostic: SoftDeath added to " + p.GetPlayerName() + " - time since death " + since.ToString("0", CultureInfo.InvariantCulture) + " s, death cooldown " + p.m_hardDeathCooldown.ToString("0", CultureInfo.InvariantCulture) + " s, dead " + p.IsDead() + "; called from: " + stack);
            }
            catch (Exception) { }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_NoSkillDrain
    {
        // Runs after the other postfixes.
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ObjectDB __instance) { try { NoSkillDrain.ApplyDb(__instance); } catch (Exception e) { QualityOfLifePlugin.Log.LogWarning("No skill drain not applied: " + e.Message); } }
    }

    /// <summary>
    /// CopyOtherDB can bring in a different status list, so the ttl is applied again afterwards.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDB_CopyOtherDB_NoSkillDrain
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ObjectDB __instance) { try { NoSkillDrain.ApplyDb(__instance); } catch (Exception e) { QualityOfLifePlugin.Log.LogWarning("No skill drain not applied: " + e.Message); } }
    }

    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class Player_Awake_NoSkillDrain
    {
        /// <summary>
        /// Failures are handed to PrireTo.Quiet.Once under this patch's key.
        /// </summary>
        private static void Postfix(Player __instance) { try { NoSkillDrain.ApplyPlayer(__instance); } catch (Exception e) { PrireTo.Quiet.Once("QoL: Player_Awake_NoSkillDrain", e); } }
    }
}
