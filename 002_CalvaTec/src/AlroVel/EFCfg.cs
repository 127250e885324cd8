/*
 * Keeps the enemy_fire settings in static fields that other code reads directly. Refresh fills
 * them from PrireTo.BalanceExtra, rounds and clamps the numbers into range, and splits the comma
 * lists into trimmed arrays. The field initializers apply only until a Refresh first gets through.
 * ForceRefresh skips the time limit so the next read happens at once. DirectFor matches a
 * character's prefab name against the DirectIgnite list.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace AlroVel
{
    // The enemy_fire settings, read again at most once every five seconds.
    internal static class EFCfg
    {
        /// <summary>
        /// The realtime before which Refresh returns early; -1 lets the first call through, since
        /// realtimeSinceStartup is never negative.
        /// </summary>
        private static float s_next = -1f;
        internal static bool Enabled = true;
        internal static string FirstKey = "defeated_gdking";
        internal static string[] BossKeys = new string[] { "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };
        internal static int FirstTier = 4;
        internal static int PerBoss = 2;
        internal static int MaxBudget = 14;
        internal static float SpreadSeconds = 0f;
        internal static float HammerRadius = 1f;
        internal static float BurnSeconds = 0f;
        internal static int NatureHops = 4;
        internal static bool FireproofStorage = true;
        internal static bool FireproofStations = true;
        internal static bool EnemySparks = true;
        internal static float SparkMinFire = 1f;
        internal static float SparkChance = 0.5f;
        internal static float SparkCooldown = 10f;
        internal static int SparkCount = 1;
        internal static float ChainTimeout = 600f;
        internal static string[] DirectIgnite = new string[] { "Surtling" };

        internal const string Sec = "enemy_fire";

        internal static void ForceRefresh()
        {
            // With s_next at -1 the time check in Refresh passes whatever the clock reads, so
            // changed settings apply now instead of up to five seconds later.
            s_next = -1f;
            Refresh();
        }

        internal static bool DirectFor(Character owner)
        {
            // A null owner or an empty list gives false without looking up the prefab name.
            if (owner == null || DirectIgnite.Length == 0) return false;
            string pn = Utils.GetPrefabName(owner.gameObject);
            for (int i = 0; i < DirectIgnite.Length; i++)
                if (string.Equals(DirectIgnite[i], pn, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        internal static void Refresh()
        {
            float now = Time.realtimeSinceStartup;
            if (now < s_next) return;
            // The next allowed time is set before reading, so a read that throws is not tried
            // again for five seconds either.
            s_next = now + 5f;
            try
            {
                Enabled = PrireTo.BalanceExtra.Flag(Sec, "enabled", true);
                FirstKey = PrireTo.BalanceExtra.Str(Sec, "first_boss_key", "defeated_gdking").Trim();
                string keys = PrireTo.BalanceExtra.Str(Sec, "boss_keys", "defeated_gdking,defeated_bonemass,defeated_dragon,defeated_goblinking,defeated_queen,defeated_fader,defeated_frozenking_p3");
                List<string> khold = new List<string>();
                // Entries are trimmed and blanks dropped: "a, ,b" gives ["a","b"], and an empty
                // setting gives an empty BossKeys.
                string[] bparts = keys.Split(',');
                foreach (string kp in bparts)
                {
                    string ks = kp.Trim();
                    if (ks.Length > 0) khold.Add(ks);
                }
                BossKeys = khold.ToArray();
                // Counts are rounded and then floored at 0: 3.6 becomes 4 and -2 becomes 0.
                FirstTier = Mathf.Max(0, Mathf.RoundToInt(PrireTo.BalanceExtra.Num(Sec, "first_tier", 4f)));
                PerBoss = Mathf.Max(0, Mathf.RoundToInt(PrireTo.BalanceExtra.Num(Sec, "per_boss", 2f)));
                MaxBudget = Mathf.Max(0, Mathf.RoundToInt(PrireTo.BalanceExtra.Num(Sec, "max_budget", 16f)));
                SpreadSeconds = Mathf.Max(0f, PrireTo.BalanceExtra.Num(Sec, "spread_seconds", 0f));
                NatureHops = Mathf.Max(0, Mathf.RoundToInt(PrireTo.BalanceExtra.Num(Sec, "nature_hops", 4f)));
                HammerRadius = Mathf.Max(0f, PrireTo.BalanceExtra.Num(Sec, "hammer_radius", 1f));
                BurnSeconds = Mathf.Max(0f, PrireTo.BalanceExtra.Num(Sec, "burn_seconds", 0f));
                FireproofStorage = PrireTo.BalanceExtra.Flag(Sec, "fireproof_storage", true);
                FireproofStations = PrireTo.BalanceExtra.Flag(Sec, "fireproof_stations", true);
                EnemySparks = PrireTo.BalanceExtra.Flag(Sec, "enemy_sparks", true);
                SparkMinFire = Mathf.Max(0f, PrireTo.BalanceExtra.Num(Sec, "spark_min_fire", 1f));
                // The chance is clamped to 0..1, and the count is rounded then clamped to 0..20,
                // so 25 becomes 20.
                SparkChance = Mathf.Clamp01(PrireTo.BalanceExtra.Num(Sec, "spark_chance", 0.5f));
                SparkCount = Mathf.Clamp(Mathf.RoundToInt(PrireTo.BalanceExtra.Num(Sec, "spark_count", 1f)), 0, 20);
                SparkCooldown = Mathf.Max(0f, PrireTo.BalanceExtra.Num(Sec, "spark_cooldown", 10f));
                ChainTimeout = Mathf.Max(0f, PrireTo.BalanceExtra.Num(Sec, "chain_timeout_seconds", 600f));
                List<string> din = new List<string>();
                string[] dip = PrireTo.BalanceExtra.StrList(Sec, "direct_ignite_prefabs", "Surtling").Split(',');
                foreach (string dp in dip)
                {
                    string dt = dp.Trim();
                    // "none", in any case, is skipped, so a setting of "none" leaves DirectIgnite
                    // empty and DirectFor false for every owner.
                    if (dt.Length > 0 && !string.Equals(dt, "none", StringComparison.OrdinalIgnoreCase)) din.Add(dt);
                }
                DirectIgnite = din.ToArray();
            }
            catch (Exception ex)
            {
                // Fields assigned before the exception keep their new values, and the rest keep
                // their earlier ones.
                PrireTo.Quiet.Once("EnemyFire: EFCfg.Refresh", ex);
            }
        }
    }
}
