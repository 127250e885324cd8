using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // ------------------------------------------------------------------
    //  Season immunity and our own look-only client option
    // ------------------------------------------------------------------
    //  An exempt player, or any player while "Seasons: look only" is on, is treated as if
    //  the season had no power over them:
    //    - heat / overheat status effects are removed at spawn,
    //    - any summer-heat controller Seasons put on them is destroyed at spawn,
    //    - a season status effect's stats are emptied at setup,
    //    - armour keeps its frost resistance,
    //    - cold and freezing are judged by the base weather, not the season-renamed one.
    //
    //  This file depends only on Harmony - every Seasons type is looked up, never
    //  referenced, and everything degrades silently when the mod is absent.

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_SeasonExempt
    {
        private static void Postfix(Player __instance)
        {
            try
            {
                // Only the local player is cleaned; other players' effects are left to their own
                // clients.
                if (__instance != Player.m_localPlayer)
                    return;
                if (!SeasonExempt.LocalExempt && !SeasonsLookOnly.Active)
                    return;
                SEMan se = __instance.GetSEMan();
                // Removes effects already applied before spawn finished; the EnsureForPlayer and
                // Setup patches block later ones.
                se.RemoveStatusEffect(SEMan_AddStatusEffect_SeasonExempt.SummerHeatHash, true);
                se.RemoveStatusEffect(SEMan_AddStatusEffect_SeasonExempt.OverheatHash, true);
                // Looked up by name so the patch has no hard reference to Seasons; a missing type
                // leaves nothing to destroy.
                Type healthType = AccessTools.TypeByName("Seasons.SummerHeatController");
                Component heat = healthType != null ? __instance.GetComponent(healthType) : null;
                if (heat != null)
                    UnityEngine.Object.Destroy(heat);
            }
            catch (Exception ex) { PrireTo.Quiet.Once("SeasonExempt: Player_OnSpawned_SeasonExempt.Postfix", ex); }
        }
    }

    // Target: Seasons.SE_Season.Setup(Character). After setup, a player's season status
    // effect gets Seasons' own empty stats while the exemption or look-only mode is on.
    [HarmonyPatch]
    internal static class SE_Season_Stats_SeasonExempt
    {
        private static FieldInfo s_empty;
        private static MethodInfo s_set;

        private static MethodBase TargetMethod()
        {
            Type season = AccessTools.TypeByName("Seasons.SE_Season");
            return season == null
                ? null
                : AccessTools.Method(season, "Setup", new[] { typeof(Character) });
        }

        private static bool Prepare()
        {
            Type season = AccessTools.TypeByName("Seasons.SE_Season");
            s_empty = season != null ? AccessTools.Field(season, "emptyStats") : null;
            s_set = s_empty != null
                ? AccessTools.Method(s_empty.FieldType, "SetStatusEffectStats")
                : null;
            // The patch is skipped unless both the Setup target and the SetStatusEffectStats
            // method on the emptyStats type exist.
            return TargetMethod() != null && s_set != null;
        }

        private static void Postfix(StatusEffect __instance, Character character)
        {
            try
            {
                // Applies to any Player, not only the local one, but the exemption checked is
                // ProfileExempt rather than LocalExempt.
                if (!(character is Player) || !(SeasonExempt.ProfileExempt || SeasonsLookOnly.Active))
                    return;
                // emptyStats is read as a static field; the status effect is handed to that
                // object's SetStatusEffectStats so its stats are emptied.
                s_set.Invoke(s_empty.GetValue(null), new object[] { __instance });
            }
            catch (Exception ex) { PrireTo.Quiet.Once("SeasonExempt: SE_Season_Stats_SeasonExempt.Postfix", ex); }
        }
    }

    // Seasons attaches a SummerHeatController to a player through EnsureForPlayer; the
    // local player is skipped while exempt.
    [HarmonyPatch]
    internal static class SummerHeat_EnsureForPlayer_SeasonExempt
    {
        private static MethodBase TargetMethod()
        {
            Type heat = AccessTools.TypeByName("Seasons.SummerHeatController");
            return heat == null
                ? null
                : AccessTools.Method(heat, "EnsureForPlayer", new[] { typeof(Player) });
        }

        private static bool Prepare()
        {
            return TargetMethod() != null;
        }

        private static bool Prefix(Player player)
        {
            // Other players and a null argument are passed through, so Seasons keeps managing
            // their heat.
            if (player == null || player != Player.m_localPlayer)
                return true;
            // Returning false skips EnsureForPlayer, so no heat controller is attached while
            // exempt or look-only.
            return !SeasonExempt.LocalExempt && !SeasonsLookOnly.Active;
        }
    }

    // Seasons can make armour lose its frost resistance during the cold season through the
    // removeFrostResistanceFromArmor flag of its cold-status patch. The flag is cleared for
    // the local player while exempt.
    [HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects")]
    internal static class Player_UpdateEnvStatusEffects_SeasonExempt
    {
        private static FieldInfo s_flag;
        internal static bool LastLookOnlyCleared;

        private static bool Prepare()
        {
            Type box = AccessTools.TypeByName(
                "Seasons.SeasonStatePatches+Player_UpdateEnvStatusEffects_ColdStatus");
            s_flag = box != null ? AccessTools.Field(box, "removeFrostResistanceFromArmor") : null;
            // A warning is logged only when Seasons is loaded but the field cannot be found;
            // without Seasons this stays silent.
            if (s_flag == null && AccessTools.TypeByName("Seasons.Seasons") != null)
            {
                QualityOfLifePlugin.Log.LogWarning(
                    "Seasons found, but its cold-status patch " +
                    "(removeFrostResistanceFromArmor) changed - exempt players' armour " +
                    "frost resistance follows Seasons.");
            }
            // Always returns true, so the prefix is applied even without the field and then does
            // nothing.
            return true;
        }

        /// <summary>
        /// Ordered after Seasons' prefix so the flag is cleared after Seasons may have set it for
        /// this update.
        /// </summary>
        [HarmonyAfter("shudnal.Seasons")]
        [HarmonyPriority(Priority.Low)]
        private static void Prefix(Player __instance)
        {
            if (s_flag == null || __instance != Player.m_localPlayer)
                return;
            if (!SeasonExempt.LocalExempt && !SeasonsLookOnly.Active)
                return;
            // The flag is static and is not restored here, so it stays false until Seasons sets it
            // again.
            s_flag.SetValue(null, false);
            if (SeasonsLookOnly.Active)
            {
                LastLookOnlyCleared = true;
            }
        }
    }

    // Cold and freezing are evaluated against the base environment of a season-renamed
    // one while the local player is exempt.
    [HarmonyPatch]
    internal static class EnvMan_Cold_SeasonExempt
    {
        private static readonly string[] Suffixes = { " Winter", " Summer", " Spring", " Fall", " Autumn" };
        private static readonly Dictionary<string, EnvSetup> s_base =
            new Dictionary<string, EnvSetup>();
        // Snow environments: outside Mountain and DeepNorth they are replaced by Clear.
        private static readonly HashSet<string> s_snow = new HashSet<string>
        {
            "Snow", "SnowStorm", "Twilight_Snow", "Twilight_SnowStorm"
        };
        private static Dictionary<string, string> s_cloneFrom;
        private static EnvMan s_cacheFor;
        private static EnvSetup s_clear;

        private static IEnumerable<MethodBase> TargetMethods()
        {
            var list = new List<MethodBase>();
            MethodInfo cold = AccessTools.Method(typeof(EnvMan), "CalculateCold");
            MethodInfo freezing = AccessTools.Method(typeof(EnvMan), "CalculateFreezing");
            if (cold != null) list.Add(cold);
            if (freezing != null) list.Add(freezing);
            return list;
        }

        // Reads Seasons' custom environment file once and maps each environment name to
        // the m_cloneFrom it was cloned from.
        private static Dictionary<string, string> CloneMap()
        {
            // The map is built on first use and never rebuilt; if the file is missing or
            // unreadable, an empty map stays for the session.
            if (s_cloneFrom != null) return s_cloneFrom;
            s_cloneFrom = new Dictionary<string, string>();
            try
            {
                string p = Path.Combine(BepInEx.Paths.ConfigPath, "shudnal.Seasons");
                p = Path.Combine(p, "Custom environments.json");
                if (!File.Exists(p)) return s_cloneFrom;
                string json = File.ReadAllText(p);
                // Only innermost brace pairs are scanned, so an object holding nested braces is
                // never matched and its names are not mapped.
                foreach (Match m in Regex.Matches(json, @"\{[^{}]*\}"))
                {
                    Match nm = Regex.Match(m.Value, "\"m_name\"\\s*:\\s*\"([^\"]*)\"");
                    Match cf = Regex.Match(m.Value, "\"m_cloneFrom\"\\s*:\\s*\"([^\"]*)\"");
                    // An empty m_cloneFrom is skipped; on duplicate m_name entries the last one in
                    // the file wins.
                    if (nm.Success && cf.Success && cf.Groups[1].Value.Length > 0)
                        s_cloneFrom[nm.Groups[1].Value] = cf.Groups[1].Value;
                }
            }
            catch (Exception ex) { PrireTo.Quiet.Once("SeasonExempt: EnvMan_Cold_SeasonExempt.CloneMap", ex); }
            return s_cloneFrom;
        }

        /// <summary>
        /// Both caches belong to one EnvMan; a new instance, for example after a world reload,
        /// drops the base and Clear lookups found for the old one.
        /// </summary>
        private static void CacheFor(EnvMan em)
        {
            if (ReferenceEquals(em, s_cacheFor))
                return;
            s_cacheFor = em;
            s_base.Clear();
            s_clear = null;
        }

        private static EnvSetup Clear(EnvMan em)
        {
            CacheFor(em);
            if (s_clear == null)
                s_clear = em.m_environments.Find(e => e.m_name == "Clear");

            return s_clear;
        }

        internal static EnvSetup Base(EnvMan em, EnvSetup env)
        {
            if (env == null || em == null)
                return env;
            CacheFor(em);
            if (s_base.TryGetValue(env.m_name, out EnvSetup hit))
                return hit;

            // Follows the m_cloneFrom chain at most 6 steps, so a cycle in the file cannot loop
            // forever; a self-reference or unknown name stops early.
            EnvSetup env2 = env;
            string target;
            for (int depth = 0;
                 depth < 6 && CloneMap().TryGetValue(env2.m_name, out target);
                 depth++)
            {
                string want = target;
                EnvSetup dest = em.m_environments.Find(
                    e => e.m_name == want);
                if (dest == null || ReferenceEquals(dest, env2))
                    break;
                env2 = dest;
            }
            // Only the first matching suffix is tried; if the stripped name has no environment,
            // env2 stays as the clone-chain result.
            foreach (string suffix in Suffixes)
            {
                if (!env2.m_name.EndsWith(suffix, StringComparison.Ordinal))
                    continue;
                string baseName = env2.m_name.Substring(0, env2.m_name.Length - suffix.Length);
                EnvSetup baseEnv = em.m_environments.Find(e => e.m_name == baseName);
                if (baseEnv == null)
                    break;
                env2 = baseEnv;
                break;
            }
            // The result is cached under the original name, so later calls for the same EnvMan
            // skip both the chain walk and the suffix search.
            s_base[env.m_name] = env2;
            return env2;
        }

        /// <summary>
        /// Runs after Seasons' own postfix at low priority, so this result overrides the
        /// season-renamed verdict.
        /// </summary>
        [HarmonyAfter("shudnal.Seasons")]
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(EnvMan __instance, MethodBase __originalMethod, ref bool __result)
        {
            try
            {
                if (!SeasonExempt.LocalExempt && !SeasonsLookOnly.Active)
                    return;
                // When the current environment is null, Base returns null and __result keeps the
                // value from the original method.
                EnvSetup current = Base(__instance, __instance.GetCurrentEnvironment());
                // A snow environment outside Mountain and DeepNorth is felt as Clear.
                if (current != null && s_snow.Contains(current.m_name) &&
                    Player.m_localPlayer != null)
                {
                    switch (Player.m_localPlayer.GetCurrentBiome())
                    {
                        case Heightmap.Biome.Mountain:
                        case Heightmap.Biome.DeepNorth:
                            break;
                        default:
                            EnvSetup clear = Clear(__instance);
                            // With no Clear environment, a snow environment outside Mountain and
                            // DeepNorth counts as neither cold nor freezing.
                            if (clear == null)
                            {
                                __result = false;
                                return;
                            }
                            current = clear;
                            break;
                    }
                }
                if (current == null)
                    return;

                // Mirrors the original rule: an environment is cold if always cold, or cold at
                // night while it is night; freezing works the same way.
                bool night = !EnvMan.IsDay();
                // One postfix serves both targets, so the original method name picks which pair of
                // flags is read.
                __result = __originalMethod.Name == "CalculateCold"
                    ? current.m_isCold || (current.m_isColdAtNight && night)
                    : current.m_isFreezing || (current.m_isFreezingAtNight && night);
            }
            catch (Exception ex) { PrireTo.Quiet.Once("SeasonExempt: EnvMan_Cold_SeasonExempt.Postfix", ex); }
        }
    }
}
