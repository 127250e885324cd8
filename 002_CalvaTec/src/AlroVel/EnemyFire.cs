/*
 * Holds the settings for fires started by enemies, plus two small records that carry fire-chain
 * state. EFCfg keeps its values in static fields. Refresh reads them from BalanceExtra under the
 * enemy_fire section, at most once per 5 seconds of real time, and clamps each number into range.
 * ForceRefresh skips that wait. ChainInfo copies five chain fields to and from a fire's ZDO under
 * keys defined on EF. PendingFire holds everything needed to spawn one fire at a hit point.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using PrireTo;

namespace AlroVel
{
    // Settings for fires caused by enemies, read from the enemy_fire config section.
    internal static class EFCfg
    {
        /// <summary>
        /// Real time before which Refresh returns without reading; starting at -1 means the first
        /// call always reads.
        /// </summary>
        private static float s_next = -1f;
        internal const string Sec = "enemy_fire";

        internal static bool Enabled = true;
        internal static string FirstKey = "defeated_gdking";
        internal static string[] BossKeys = new string[]
        {
            "defeated_gdking", "defeated_bonemass", "defeated_dragon",
            "defeated_goblinking", "defeated_queen", "defeated_fader"
        };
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
        internal static float ChainTimeout = 10f * 60f;
        internal static string[] DirectIgnite = new string[] { "Surtling" };

        // Settings are re-read from config at most every 5 seconds.
        internal static void ForceRefresh() { s_next = -1f; Refresh(); }

        internal static void Refresh()
        {
            // The next allowed read is set before reading, so a read that throws is not retried
            // for 5 seconds. Fields assigned before the throw keep their new values and later
            // fields keep their old ones.
            float now = Time.realtimeSinceStartup;
            if (now < s_next) return;
            s_next = now + 5f;
            try
            {
                Enabled = BalanceExtra.Flag(Sec, "enabled", true);
                FirstKey = BalanceExtra.Str(Sec, "first_boss_key", "defeated_gdking").Trim();
                string keys = BalanceExtra.Str(Sec, "boss_keys", "defeated_gdking,defeated_bonemass,defeated_dragon,defeated_goblinking,defeated_queen,defeated_fader,defeated_frozenking_p3");
                var list = new List<string>();
                // Splits on commas and drops blank entries, so "a, ,b" gives ["a","b"].
                foreach (string key in keys.Split(','))
                {
                    string t = key.Trim();
                    if (t.Length > 0) list.Add(t);
                }
                BossKeys = list.ToArray();
                // Counts are rounded and floored at zero, so 3.6 becomes 4 and -2 becomes 0.
                FirstTier = Mathf.Max(0, Mathf.RoundToInt(BalanceExtra.Num(Sec, "first_tier", 4f)));
                PerBoss = Mathf.Max(0, Mathf.RoundToInt(BalanceExtra.Num(Sec, "per_boss", 2f)));
                MaxBudget = Mathf.Max(0, Mathf.RoundToInt(BalanceExtra.Num(Sec, "max_budget", 16f)));
                SpreadSeconds = Mathf.Max(0f, BalanceExtra.Num(Sec, "spread_seconds", 0f));
                NatureHops = Mathf.Max(0, Mathf.RoundToInt(BalanceExtra.Num(Sec, "nature_hops", 4f)));
                HammerRadius = Mathf.Max(0f, BalanceExtra.Num(Sec, "hammer_radius", 1f));
                BurnSeconds = Mathf.Max(0f, BalanceExtra.Num(Sec, "burn_seconds", 0f));
                FireproofStorage = BalanceExtra.Flag(Sec, "fireproof_storage", true);
                FireproofStations = BalanceExtra.Flag(Sec, "fireproof_stations", true);
                EnemySparks = BalanceExtra.Flag(Sec, "enemy_sparks", true);
                SparkMinFire = Mathf.Max(0f, BalanceExtra.Num(Sec, "spark_min_fire", 1f));
                // The chance is clamped to 0..1 and the count to 0..20, so a configured 35 sparks
                // becomes 20.
                SparkChance = Mathf.Clamp01(BalanceExtra.Num(Sec, "spark_chance", 0.5f));
                SparkCount = Mathf.Clamp(Mathf.RoundToInt(BalanceExtra.Num(Sec, "spark_count", 1f)), 0, 20);
                SparkCooldown = Mathf.Max(0f, BalanceExtra.Num(Sec, "spark_cooldown", 10f));
                ChainTimeout = Mathf.Max(0f, BalanceExtra.Num(Sec, "chain_timeout_seconds", 600f));
                var direct = new List<string>();
                foreach (string p in BalanceExtra.StrList(Sec, "direct_ignite_prefabs", "Surtling").Split(','))
                {
                    string key = p.Trim();
                    // The word "none" in any letter case is skipped, so "none" on its own leaves
                    // the list empty.
                    if (key.Length > 0 && !key.Equals("none", StringComparison.OrdinalIgnoreCase)) direct.Add(key);
                }
                DirectIgnite = direct.ToArray();
            }
            catch (Exception e) { Quiet.Once("EnemyFire: EFCfg.Refresh", e); }
        }

        /// <summary>
        /// Returns true only when the owner's prefab name matches an entry, ignoring case. A null
        /// owner or an empty list gives false.
        /// </summary>
        internal static bool DirectFor(Character owner)
        {
            if (owner == null || DirectIgnite.Length == 0) return false;
            string name = Utils.GetPrefabName(owner.gameObject);
            for (int i = 0; i < DirectIgnite.Length; i++)
                if (String.Equals(DirectIgnite[i], name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }

    // Chain bookkeeping carried on a fire's ZDO.
    internal sealed class ChainInfo
    {
        internal string Chain = "";
        internal int Budget;
        internal int Jumps;
        internal int Depth;
        internal long T0;

        /// <summary>
        /// A ZDO with no chain string counts as not part of a chain and yields null. The other
        /// fields default to 0 when absent.
        /// </summary>
        internal static ChainInfo Read(ZDO z)
        {
            string c = z.GetString(EF.K_CHAIN, "");
            if (c.Length == 0) return null;
            return new ChainInfo { Chain = c, Budget = z.GetInt(EF.K_BUDGET, 0), Jumps = z.GetInt(EF.K_JUMPS, 0), Depth = z.GetInt(EF.K_DEPTH, 0), T0 = z.GetLong(EF.K_T0, 0) };
        }

        /// <summary>
        /// Writes all five fields, matching the keys Read uses, so a later Read returns the same
        /// values.
        /// </summary>
        internal void Write(ZDO z)
        {
            z.Set(EF.K_CHAIN, Chain);
            z.Set(EF.K_BUDGET, Budget);
            z.Set(EF.K_JUMPS, Jumps);
            z.Set(EF.K_DEPTH, Depth);
            z.Set(EF.K_T0, T0);
        }
    }

    // A fire prepared at a hit point, waiting to be spawned.
    internal sealed class PendingFire
    {
        internal GameObject Prefab;
        internal Vector3 Point;
        internal Vector3 Normal;
        internal Collider Hit;
        internal ChainInfo Info;
        internal string PieceId;
        internal float Created;
    }
}
