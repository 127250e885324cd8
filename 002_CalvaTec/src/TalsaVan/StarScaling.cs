/*
 * Raises how many extra levels (stars) hostile creatures can spawn with, and the chance of each
 * level-up, from three inputs: the creature's home biome, which bosses the world has defeated, and
 * the spawn point's distance from the world origin. It also levels summoned bosses by a per-world
 * kill count. StarCore rebuilds a StarCfg from settings at most every five seconds and caches one
 * StarInfo per prefab inside it. Harmony prefixes on each spawner type raise a max-level value and
 * put a bonus into the static StarCtx, which the level-up-chance postfixes read. Each prefix hands
 * a StarCtx.Saved to its finalizer, which undoes the edits and the context, so nested spawns
 * unwind in order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TalsaVan
{
    /// <summary>
    /// Cached verdict for one prefab name: whether it scales, its home biome, its star cap, and for
    /// left-out prefabs the reason, in the order Info tests them.
    /// </summary>
    internal sealed class StarInfo
    {
        internal string Prefab;
        internal bool Included;
        internal string Home;
        internal int Cap;
        internal string Why;
    }

    /// <summary>
    /// Settings snapshot built by StarCore.Cfg; the chance and step values are percentage points on
    /// a 0 to 100 scale, clamped there.
    /// </summary>
    internal sealed class StarCfg
    {
        internal bool Enabled;
        internal float MaxChance;

        /// <summary>
        /// BossStep is added once per counted boss key from the biome's home boss onward;
        /// OceanBossStep is added once per defeated boss in BossOrder, with no start index.
        /// </summary>
        internal float BossStep;
        internal float OceanBossStep;

        /// <summary>
        /// The distance part reaches DistanceStep at DistanceFullM metres from the origin and stays
        /// there beyond it; DistanceCurve is the exponent shaping the rise.
        /// </summary>
        internal float DistanceStep;
        internal float DistanceFullM;
        internal float DistanceCurve = 1f;

        internal string[] BossOrder;
        /// <summary>
        /// Index into BossOrder of the boss that opens boss scaling for the biome; -1 when the
        /// setting is "none" or names a key absent from BossOrder, which makes BossPart return 0.
        /// </summary>
        internal readonly Dictionary<string, int> HomeBoss = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Star cap per canonical biome name, rounded and clamped to 0..10.
        /// </summary>
        internal readonly Dictionary<string, int> Caps = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        internal string OceanGate;
        internal int OtherCap;

        /// <summary>
        /// Global key that, once set, lets the SpawnSystem patch zero the spawn data's minimum
        /// level-up distance from the centre.
        /// </summary>
        internal string CutoffKey;

        internal string[] Exclude;
        /// <summary>
        /// Exact prefab names; checked before HomeWild.
        /// </summary>
        internal readonly Dictionary<string, string> HomeExact = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Patterns containing '*', sorted longest first after loading.
        /// </summary>
        internal readonly List<KeyValuePair<string, string>> HomeWild = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Per-prefab cache; it belongs to this config object, so every rebuild starts it empty and
        /// prefabs are reclassified.
        /// </summary>
        internal readonly Dictionary<string, StarInfo> Infos = new Dictionary<string, StarInfo>(StringComparer.Ordinal);

        /// <summary>
        /// Boss leveling switch, the most stars a boss can gain, and the prefix of the per-boss
        /// kill-count global key.
        /// </summary>
        internal bool BossLevels;
        internal int BossMaxStars;
        internal string KillKey;
    }

    internal static class StarCore
    {
        internal const string Sec              = "star_scaling";
        internal const string HomeSec          = "star_home";
        internal const string DefaultBossOrder = "defeated_eikthyr, defeated_gdking, defeated_bonemass, defeated_dragon, defeated_goblinking, defeated_queen, defeated_fader";
        internal const string DefaultExclude   =
            "Fenring_Cultist_Hildir*, Skeleton_Hildir*, GoblinBruteBros*, GoblinShaman_Hildir*, GoblinBrute_Hildir, " +
            "Charred_Melee_Dyrnwyn, BogWitchKvastur, *_Fader, Charred_Twitcher_Summoned, Troll_Summoned, *spiritcaller, " +
            "Skeleton_Friendly, staff_greenroots_tentaroot, TentaRoot, Tendril*, Aspect_*, BlobAspect, Skeleton_aspect, " +
            "Mistile, *TrainingDummy*, Hive, TheHive";

        /// <summary>
        /// Canonical biome spellings; index i lines up with DefaultCaps[i] and DefaultHomeBoss[i].
        /// </summary>
        internal static readonly string[] Biomes = { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth", "Ocean" };

        internal static readonly int[]    DefaultCaps       = { 4, 4, 3, 3, 3, 2, 2, 2, 2 };
        internal static readonly string[] DefaultHomeBoss   = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader", "none", "none" };

        /// <summary>
        /// Flat pairs: a prefab name or pattern, then its home biome. Used only when the settings
        /// have no [star_home] section.
        /// </summary>
        internal static readonly string[] DefaultHome =
        {
            "Greyling","Meadows", "Neck","Meadows", "Skeleton_Meadows*","Meadows",
            "Greydwarf","BlackForest", "Greydwarf_Elite","BlackForest", "Greydwarf_Shaman","BlackForest",
            "Troll","BlackForest", "Troll_sleeping","BlackForest", "Skeleton","BlackForest",
            "Skeleton_NoArcher","BlackForest", "Skeleton_Poison","BlackForest", "Ghost","BlackForest",
            "Ghost_sleeping","BlackForest", "Ghost_old","BlackForest", "Bjorn","BlackForest",
            "Bjorn_sleeping","BlackForest", "TentaRoot_wild","BlackForest",
            "Draugr*","Swamp",
            "Blob","Swamp", "BlobElite","Swamp", "Leech","Swamp", "Leech_cave","Swamp",
            "Wraith","Swamp", "Abomination","Swamp", "Surtling","Swamp", "Skeleton_Swamps*","Swamp", "Bat_Swamp","Swamp",
            "Fenring","Mountain", "Fenring_Cultist","Mountain", "Ulv","Mountain",
            "Hatchling","Mountain", "StoneGolem","Mountain", "BlobFrost","Mountain", "Bat","Mountain",
            "Skeleton_Mountains*","Mountain",
            "Goblin","Plains", "GoblinArcher","Plains", "GoblinBrute","Plains", "GoblinShaman","Plains",
            "Deathsquito","Plains", "Unbjorn","Plains", "BlobTar","Plains",
            "Seeker","Mistlands", "SeekerBrood","Mistlands", "SeekerBrute","Mistlands", "Tick","Mistlands",
            "Gjall","Mistlands", "Dverger","Mistlands", "DvergerMage*","Mistlands",
            "Charred_Melee","AshLands", "Charred_Archer","AshLands", "Charred_Mage","AshLands", "Charred_Twitcher","AshLands",
            "Morgen*","AshLands", "FallenValkyrie","AshLands", "FallenWarrior","AshLands", "Volture","AshLands",
            "BlobLava","AshLands", "BonemawSerpent","AshLands", "DvergerAshlands","AshLands",
            "Asksvin_hatchling","AshLands",
            "Barka","DeepNorth", "Elaking*","DeepNorth", "JotunWarrior*","DeepNorth", "JotunWitch","DeepNorth",
            "ShadowPerson","DeepNorth", "Skeleton_DeepNorth","DeepNorth", "Greydwarf_Frozen","DeepNorth",
            "Greydwarf_Shaman_Frozen","DeepNorth", "TrollFrost","DeepNorth", "BlobMork*","DeepNorth",
            "DvergerDeepNorth","DeepNorth", "GoblinDeepNorth","DeepNorth",
            "Writhan","Swamp", "Serpent","Ocean"
        };

        private static StarCfg s_cfg;
        /// <summary>
        /// Starts far in the past so the first Cfg call always builds a config.
        /// </summary>
        private static float s_cfgAt = -100f;
        /// <summary>
        /// Names already reported as lacking a home biome; it outlives config rebuilds, so each
        /// name is logged once per process.
        /// </summary>
        private static readonly HashSet<string> s_loggedUnknown = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// When zero or more, both chance postfixes return this value for every roll, ignoring the
        /// vanilla chance, the bonus and StarCtx. A negative value turns the override off.
        /// </summary>
        internal static float TestForceChance = -1f;

        /// <summary>
        /// Makes the cached timestamp look stale so the next Cfg call rebuilds.
        /// </summary>
        internal static void Invalidate() { s_cfgAt = -100f; }

        private static float N(string key, float def) { return PrireTo.BalanceExtra.Num(Sec, key, def); }

        /// <summary>
        /// Uses unscaled real time. Within five seconds of the last attempt it returns the same
        /// object, keeping the Infos cache. The timestamp is set before building, so a failed build
        /// is not retried for five seconds. On failure the previous config stays; with none, a
        /// disabled config with empty lists is stored, so the result is never null.
        /// </summary>
        internal static StarCfg Cfg()
        {
            float now = Time.realtimeSinceStartup;
            if (s_cfg != null && now - s_cfgAt < 5f) return s_cfg;
            s_cfgAt = now;

            try
            {
                StarCfg c = new StarCfg();
                c.Enabled       = PrireTo.BalanceExtra.Flag(Sec, "enabled", true);
                c.MaxChance     = Mathf.Clamp(N("max_chance", 95f), 0f, 100f);
                c.BossStep      = Mathf.Clamp(N("boss_step", 5f), 0f, 100f);
                c.OceanBossStep = Mathf.Clamp(N("ocean_boss_step", 2.5f), 0f, 100f);
                c.DistanceStep  = Mathf.Clamp(N("distance_step", 18f), 0f, 100f);
                c.DistanceFullM = N("distance_full_m", 10000f);
                // Values under 100 m fall back to 10000, keeping DistancePart's divisor well above
                // zero.
                if (c.DistanceFullM < 100f) c.DistanceFullM = 10000f;
                c.DistanceCurve = Mathf.Clamp(N("distance_curve", 1f), 0.25f, 4f);

                c.BossOrder = List(PrireTo.BalanceExtra.StrList(Sec, "boss_order", DefaultBossOrder));
                for (int i = 0; i < Biomes.Length; i++)
                {
                    string b = Biomes[i];
                    string hb = PrireTo.BalanceExtra.Str(Sec, "home_boss_" + b.ToLowerInvariant(), DefaultHomeBoss[i]).Trim();
                    // Example: home_boss_swamp = defeated_bonemass with the default order gives
                    // index 2.
                    c.HomeBoss[b] = Array.FindIndex(c.BossOrder, k => string.Equals(k, hb, StringComparison.OrdinalIgnoreCase));
                    int cap = Mathf.RoundToInt(N("cap_" + b.ToLowerInvariant(), DefaultCaps[i]));
                    c.Caps[b] = Mathf.Clamp(cap, 0, 10);
                }
                c.OceanGate = PrireTo.BalanceExtra.Str(Sec, "ocean_gate", "defeated_eikthyr").Trim();
                c.OtherCap  = Mathf.Clamp(Mathf.RoundToInt(N("other_cap", 2f)), 0, 10);

                c.CutoffKey = PrireTo.BalanceExtra.Str(Sec, "cutoff_off_after", "defeated_eikthyr").Trim();

                c.Exclude   = List(PrireTo.BalanceExtra.StrList(Sec, "exclude", DefaultExclude));
                c.BossLevels    = PrireTo.BalanceExtra.Flag(Sec, "boss_levels", true);
                c.BossMaxStars  = Mathf.Clamp(Mathf.RoundToInt(N("boss_max_stars", 4f)), 0, 10);
                c.KillKey       = PrireTo.BalanceExtra.Str(Sec, "boss_kill_key", "zalnenex_bosskills_").Trim().ToLowerInvariant();

                Dictionary<string, string> home;
                // A [star_home] section replaces the built-in table entirely rather than adding to
                // it.
                if (PrireTo.Balance.Current != null && PrireTo.Balance.Current.Extra.TryGetValue(HomeSec, out home))
                {
                    foreach (KeyValuePair<string, string> line in home) AddHome(c, line.Key, line.Value);
                }
                else
                {
                    // Walks the table two entries at a time; a trailing unpaired entry would be
                    // skipped by the i + 1 bound.
                    for (int i = 0; i + 1 < DefaultHome.Length; i += 2) AddHome(c, DefaultHome[i], DefaultHome[i + 1]);
                }

                // HomeOf takes the first wildcard hit, so longer, more specific patterns are tried
                // before shorter ones that may also match.
                c.HomeWild.Sort((a, b) => b.Key.Length.CompareTo(a.Key.Length));

                s_cfg = c;
            }
            catch (Exception e) { PrireTo.Quiet.Once("StarScaling: Cfg", e); if (s_cfg == null) { s_cfg = new StarCfg(); s_cfg.Enabled = false; s_cfg.BossOrder = new string[0]; s_cfg.Exclude = new string[0]; } }

            return s_cfg;
        }

        /// <summary>
        /// Splits on commas, trims, and drops blank entries and "none" in any case; null gives an
        /// empty array. Example: "a, none, ,b" gives [a, b].
        /// </summary>
        private static string[] List(string text)
        {
            List<string> o = new List<string>();
            string[] raw = (text ?? "").Split(',');
            for (int i = 0; i < raw.Length; i++)
            {
                string t = raw[i].Trim();
                if (t.Length == 0 || string.Equals(t, "none", StringComparison.OrdinalIgnoreCase)) continue;
                o.Add(t);
            }
            return o.ToArray();
        }

        /// <summary>
        /// Case-insensitive and trimmed; returns the spelling from Biomes, or null for null or
        /// unknown input.
        /// </summary>
        internal static string Canon(string biome)
        {
            if (biome == null) return null;
            string t = biome.Trim();
            for (int i = 0; i < Biomes.Length; i++) if (string.Equals(Biomes[i], t, StringComparison.OrdinalIgnoreCase)) return Biomes[i];
            return null;
        }

        /// <summary>
        /// A line with an unknown biome or blank prefab is reported once and skipped. A repeated
        /// exact prefab keeps the last biome; repeated patterns are all kept.
        /// </summary>
        private static void AddHome(StarCfg c, string prefab, string biome)
        {
            string b = Canon(biome);
            string p = (prefab ?? "").Trim();
            if (b == null || p.Length == 0) { PrireTo.Quiet.Once("StarScaling: [star_home] bad line '" + prefab + " = " + biome + "'", null); return; }
            if (p.IndexOf('*') >= 0) c.HomeWild.Add(new KeyValuePair<string, string>(p, b));
            else c.HomeExact[p] = b;
        }

        /// <summary>
        /// Case-insensitive; '*' counts only at the ends. "*_Fader" tests the suffix, "Draugr*" the
        /// prefix, "*TrainingDummy*" containment. A pattern of only stars, or an empty pattern or
        /// name, matches nothing.
        /// </summary>
        internal static bool Match(string pattern, string name)
        {
            if (string.IsNullOrEmpty(pattern) || string.IsNullOrEmpty(name)) return false;
            bool lead = pattern.StartsWith("*"), trail = pattern.EndsWith("*");
            string core = pattern.Trim('*');
            if (core.Length == 0) return false;
            if (lead && trail) return name.IndexOf(core, StringComparison.OrdinalIgnoreCase) >= 0;
            if (lead) return name.EndsWith(core, StringComparison.OrdinalIgnoreCase);
            if (trail) return name.StartsWith(core, StringComparison.OrdinalIgnoreCase);
            return string.Equals(name, core, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null when neither table matches; Info then gives the prefab OtherCap and no boss
        /// part.
        /// </summary>
        internal static string HomeOf(StarCfg c, string prefab)
        {
            string b;
            if (c.HomeExact.TryGetValue(prefab, out b)) return b;
            foreach (KeyValuePair<string, string> w in c.HomeWild) if (Match(w.Key, prefab)) return w.Value;
            return null;
        }

        /// <summary>
        /// True when any exclude pattern matches; a null list excludes nothing.
        /// </summary>
        internal static bool Excluded(StarCfg c, string prefab)
        {
            if (c.Exclude == null) return false;
            for (int i = 0; i < c.Exclude.Length; i++) if (Match(c.Exclude[i], prefab)) return true;
            return false;
        }

        // ---- hostile filter, evaluated against prefab data only ----

        internal static StarInfo Info(GameObject prefab)
        {
            // The cache is keyed by prefab name and returns early, so each name is classified once
            // per config object.
            StarCfg c = Cfg();
            string name = Utils.GetPrefabName(prefab);
            StarInfo info;
            if (c.Infos.TryGetValue(name, out info)) return info;

            info = new StarInfo();
            info.Prefab = name;

            Character ch = prefab.GetComponent<Character>();
            // The first failing test sets Why. Prefabs without a Character or MonsterAI,
            // tameables, fish, bosses and exclude-list matches are never included.
            if (ch == null) info.Why = "no Character";
            else if (prefab.GetComponent<MonsterAI>() == null) info.Why = prefab.GetComponent<AnimalAI>() != null ? "AnimalAI" : "no MonsterAI";
            else if (prefab.GetComponent<Tameable>() != null) info.Why = "Tameable";
            else if (prefab.GetComponent<Fish>() != null) info.Why = "fish";
            else if (ch.m_boss) info.Why = "boss";
            else if (Excluded(c, name)) info.Why = "exclude list";
            else
            {
                info.Included = true;
                info.Home = HomeOf(c, name);
                int cap;
                // Example: a Swamp creature with default caps gets Cap 3; a creature with no home
                // biome gets OtherCap, 2 by default.
                info.Cap = info.Home != null && c.Caps.TryGetValue(info.Home, out cap) ? cap : c.OtherCap;
                if (info.Home == null)
                {
                    bool first;
                    // The set is shared across config rebuilds and guarded by a lock; only the
                    // first caller for a name logs.
                    lock (s_loggedUnknown) first = s_loggedUnknown.Add(name);
                    if (first && CalvaTec.QualityOfLifePlugin.Log != null)
                        CalvaTec.QualityOfLifePlugin.Log.LogInfo("Star scaling: hostile creature " + name + " has no home biome in [star_home] - distance part only, at most " + c.OtherCap + " star(s).");
                }
            }

            // Excluded verdicts are cached too, so the tests above run once per name per config.
            c.Infos[name] = info;
            return info;
        }

        /// <summary>
        /// False for a null or empty key or when no ZoneSystem exists, so boss and cutoff parts are
        /// zero then.
        /// </summary>
        internal static bool Key(string k) { return !string.IsNullOrEmpty(k) && ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(k); }

        /// <summary>
        /// Null home or no BossOrder gives 0; Ocean and the other biomes take separate paths below.
        /// </summary>
        internal static float BossPart(StarCfg c, string home)
        {
            if (home == null || c.BossOrder == null) return 0f;

            // Ocean needs the gate key, then counts every set key in BossOrder. Example: three set
            // keys with the default 2.5 step give 7.5.
            if (home == "Ocean")
            {
                if (!Key(c.OceanGate)) return 0f;
                int n = 0;
                for (int i = 0; i < c.BossOrder.Length; i++) if (Key(c.BossOrder[i])) n++;
                return c.OceanBossStep * n;
            }

            int idx;
            // An unknown biome or a -1 or out-of-range index gives 0, as does an unset home boss
            // key on the next line.
            if (!c.HomeBoss.TryGetValue(home, out idx) || idx < 0 || idx >= c.BossOrder.Length) return 0f;
            if (!Key(c.BossOrder[idx])) return 0f;
            int killed = 0;
            // Counts set keys from the home boss to the end, so earlier bosses add nothing.
            // Example: Swamp (index 2) with bonemass and dragon defeated gives 2 × 5 = 10.
            for (int i = idx; i < c.BossOrder.Length; i++) if (Key(c.BossOrder[i])) killed++;
            return c.BossStep * killed;
        }

        internal static float DistancePart(StarCfg c, Vector3 pos)
        {
            // Horizontal distance only. Example: x 6000, z 8000 is 10000 m, p = 1, giving 18. At
            // 5000 m, p = 0.5 gives 9 with curve 1 and 4.5 with curve 2.
            float p = Mathf.Clamp01(new Vector2(pos.x, pos.z).magnitude / c.DistanceFullM);
            return c.DistanceStep * Mathf.Pow(p, c.DistanceCurve);
        }

        /// <summary>
        /// Excluded or null info gets no bonus; otherwise the boss and distance parts are summed
        /// without a cap, and Combine applies MaxChance.
        /// </summary>
        internal static float Bonus(StarCfg c, StarInfo i, Vector3 pos)
        {
            if (i == null || !i.Included) return 0f;
            return BossPart(c, i.Home) + DistancePart(c, pos);
        }

        /// <summary>
        /// Level 1 carries no star, so a cap of N stars needs a max level of N + 1. It never lowers
        /// the existing max: a cap of 3 over a vanilla max of 3 gives 4.
        /// </summary>
        internal static int MaxLevel(StarInfo i, int vanillaMax)
        {
            return Mathf.Max(vanillaMax, i.Cap + 1);
        }

        /// <summary>
        /// A zero or negative bonus leaves the vanilla chance unchanged. The sum is capped at
        /// MaxChance but never drops below vanilla. Example: 10 + 20 gives 30; 90 + 20 gives 95; a
        /// vanilla 98 stays 98.
        /// </summary>
        internal static float Combine(StarCfg c, float vanilla, float bonus)
        {
            if (bonus <= 0f) return vanilla;
            return Mathf.Max(vanilla, Mathf.Min(c.MaxChance, vanilla + bonus));
        }

        internal static bool CutoffOff(StarCfg c) { return Key(c.CutoffKey); }
    }

    /// <summary>
    /// Ambient state read by the chance postfixes while a spawn runs. Owner null marks a
    /// SpawnSystem or CreatureSpawner context; a SpawnArea context sets Owner to the area.
    /// </summary>
    internal static class StarCtx
    {
        internal static bool Active;
        internal static float Bonus;
        internal static object Owner;

        /// <summary>
        /// Snapshot of the outer context plus the undo action for the edits made by the frame that
        /// pushed it.
        /// </summary>
        internal sealed class Saved
        {
            internal bool Active;
            internal float Bonus;
            internal object Owner;
            internal Action Restore;
        }

        /// <summary>
        /// Only snapshots the current values; the caller sets Restore and later passes the result
        /// to Pop.
        /// </summary>
        internal static Saved Push() { return new Saved { Active = Active, Bonus = Bonus, Owner = Owner }; }

        /// <summary>
        /// Null is ignored, so prefixes that changed nothing can leave __state null.
        /// </summary>
        internal static void Pop(Saved s)
        {
            if (s == null) return;
            try { if (s.Restore != null) s.Restore(); }
            catch (Exception e) { PrireTo.Quiet.Once("StarScaling: restore", e); }
            // Runs after Restore, and still runs if Restore throws, so an outer spawn gets its own
            // context back.
            Active = s.Active; Bonus = s.Bonus; Owner = s.Owner;
        }
    }

    // ---------------------------------------------------------------------------------------------------

    [HarmonyPatch(typeof(SpawnSystem), "Spawn", new Type[] { typeof(SpawnSystem.SpawnData), typeof(Vector3), typeof(bool) })]
    internal static class StarScaling_SpawnSystem
    {
        // __0 is the spawn data, __1 the spawn position, __2 the third argument. The spawn data is
        // edited in place, so every change is paired with a Restore the finalizer runs.
        private static void Prefix(SpawnSystem.SpawnData __0, Vector3 __1, bool __2, out StarCtx.Saved __state)
        {
            __state = null;
            try
            {
                StarCfg c = StarCore.Cfg();
                if (!c.Enabled || __0 == null || __0.m_prefab == null) return;

                // When __2 is true and CalvaTec.WarStars.TryApply returns true, that call's
                // handling and any __state it set replace the rest of this prefix.
                if (__2 && CalvaTec.WarStars.TryApply(c, __0, __1, ref __state)) return;

                StarInfo info = StarCore.Info(__0.m_prefab);
                if (!info.Included) return;

                StarCtx.Saved s = StarCtx.Push();
                SpawnSystem.SpawnData sd = __0;
                int max = sd.m_maxLevel;
                float cut = sd.m_levelUpMinCenterDistance;
                // The closure keeps the original values, captured before the edits below.
                s.Restore = () => { sd.m_maxLevel = max; sd.m_levelUpMinCenterDistance = cut; };
                __state = s;

                sd.m_maxLevel = StarCore.MaxLevel(info, max);
                // The minimum distance is zeroed only when it was positive and the cutoff key is
                // set.
                if (cut > 0f && StarCore.CutoffOff(c)) sd.m_levelUpMinCenterDistance = 0f;

                StarCtx.Active = true;
                StarCtx.Bonus  = StarCore.Bonus(c, info, __1);
                StarCtx.Owner  = null;
            }
            catch (Exception e) { PrireTo.Quiet.Once("StarScaling: SpawnSystem prefix", e); }
        }

        // A finalizer runs even when Spawn throws, so the data and context are always restored.
        private static void Finalizer(StarCtx.Saved __state) { StarCtx.Pop(__state); }
    }

    [HarmonyPatch(typeof(SpawnSystem), "GetLevelUpChance", new Type[] { typeof(Vector3), typeof(float) })]
    internal static class StarScaling_Chance
    {
        // Applies the bonus only in contexts whose Owner is null; SpawnArea contexts are handled
        // by their own postfix.
        private static void Postfix(ref float __result)
        {
            if (StarCore.TestForceChance >= 0f) { __result = StarCore.TestForceChance; return; }
            if (!StarCtx.Active || StarCtx.Owner != null) return;
            try { __result = StarCore.Combine(StarCore.Cfg(), __result, StarCtx.Bonus); }
            catch (Exception e) { PrireTo.Quiet.Once("StarScaling: chance postfix", e); }
        }
    }

    // ---------------------------------------------------------------------------------------------------

    [HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
    internal static class StarScaling_CreatureSpawner
    {
        /// <summary>
        /// Read through reflection; if the field is not found, the spawner's own m_maxLevel is
        /// always the value raised.
        /// </summary>
        private static readonly FieldInfo s_location = AccessTools.Field(typeof(CreatureSpawner), "m_location");

        private static void Prefix(CreatureSpawner __instance, out StarCtx.Saved __state)
        {
            __state = null;
            try
            {
                StarCfg c = StarCore.Cfg();
                if (!c.Enabled || __instance == null || __instance.m_creaturePrefab == null) return;

                StarInfo info = StarCore.Info(__instance.m_creaturePrefab);
                if (!info.Included) return;

                StarCtx.Saved s = StarCtx.Push();
                CreatureSpawner sp = __instance;
                Location loc = s_location != null ? s_location.GetValue(sp) as Location : null;
                // The location's override is raised when the location exists, does not exclude
                // this spawn group, and has a non-negative override; otherwise the spawner's own
                // m_maxLevel is raised.
                bool viaLoc = loc != null
                           && (loc.m_excludeEnemyLevelOverrideGroups == null || !loc.m_excludeEnemyLevelOverrideGroups.Contains(sp.m_spawnGroupID))
                           && loc.m_enemyMaxLevelOverride >= 0;

                if (viaLoc)
                {
                    int lmax = loc.m_enemyMaxLevelOverride;
                    s.Restore = () => loc.m_enemyMaxLevelOverride = lmax;
                    loc.m_enemyMaxLevelOverride = StarCore.MaxLevel(info, lmax);
                }
                else
                {
                    int max = sp.m_maxLevel;
                    s.Restore = () => sp.m_maxLevel = max;
                    sp.m_maxLevel = StarCore.MaxLevel(info, max);
                }
                __state = s;

                StarCtx.Active = true;
                // The bonus is taken at the spawner's position, not at the creature's eventual
                // position.
                StarCtx.Bonus  = StarCore.Bonus(c, info, sp.transform.position);
                StarCtx.Owner  = null;
            }
            catch (Exception e) { PrireTo.Quiet.Once("StarScaling: CreatureSpawner prefix", e); }
        }

        private static void Finalizer(StarCtx.Saved __state) { StarCtx.Pop(__state); }
    }

    [HarmonyPatch(typeof(SpawnArea), "SpawnOne")]
    internal static class StarScaling_SpawnArea
    {
        /// <summary>
        /// The SpawnArea now inside SpawnOne and its saved frame, which the pick postfix uses to
        /// attach its undo to the right call.
        /// </summary>
        internal static SpawnArea s_area;
        internal static StarCtx.Saved s_saved;

        /// <summary>
        /// The prefab is not known yet, so this only pushes a frame and records the area. Its
        /// Restore puts the outer area and frame back, so nested SpawnOne calls unwind correctly.
        /// </summary>
        private static void Prefix(SpawnArea __instance, out StarCtx.Saved __state)
        {
            __state = null;
            try
            {
                if (!StarCore.Cfg().Enabled) return;
                __state = StarCtx.Push();
                __state.Restore = null;
                SpawnArea outerArea = s_area;
                StarCtx.Saved outerSaved = s_saved;
                StarCtx.Saved s = __state;
                s.Restore = () => { s_area = outerArea; s_saved = outerSaved; };
                s_area  = __instance;
                s_saved = s;
            }
            catch (Exception e) { PrireTo.Quiet.Once("StarScaling: SpawnArea prefix", e); }
        }

        private static void Finalizer(StarCtx.Saved __state) { StarCtx.Pop(__state); }
    }

    [HarmonyPatch(typeof(SpawnArea), "SelectWeightedPrefab")]
    internal static class StarScaling_SpawnAreaPick
    {
        /// <summary>
        /// Acts only when the pick comes from the area currently inside SpawnOne and has a frame,
        /// so picks made outside SpawnOne change nothing.
        /// </summary>
        private static void Postfix(SpawnArea __instance, SpawnArea.SpawnData __result)
        {
            try
            {
                if (__result == null || __result.m_prefab == null) return;
                if (StarScaling_SpawnArea.s_area != __instance || StarScaling_SpawnArea.s_saved == null) return;

                StarCfg c = StarCore.Cfg();
                if (!c.Enabled) return;
                StarInfo info = StarCore.Info(__result.m_prefab);
                if (!info.Included) return;

                SpawnArea.SpawnData sd = __result;
                int max = sd.m_maxLevel;
                Action before = StarScaling_SpawnArea.s_saved.Restore;
                // Chains the undo: the new Restore resets this SpawnData's max level, then runs
                // the earlier Restore that puts back the outer area and frame.
                StarScaling_SpawnArea.s_saved.Restore = () => { sd.m_maxLevel = max; if (before != null) before(); };

                sd.m_maxLevel = StarCore.MaxLevel(info, max);

                StarCtx.Active = true;
                StarCtx.Bonus  = StarCore.Bonus(c, info, __instance.transform.position);
                // Owner set to this area, so only this area's chance postfix uses the bonus and
                // the SpawnSystem postfix skips it.
                StarCtx.Owner  = __instance;
            }
            catch (Exception e) { PrireTo.Quiet.Once("StarScaling: SpawnArea pick", e); }
        }
    }

    [HarmonyPatch(typeof(SpawnArea), "GetLevelUpChance")]
    internal static class StarScaling_SpawnAreaChance
    {
        private static void Postfix(SpawnArea __instance, ref float __result)
        {
            if (StarCore.TestForceChance >= 0f) { __result = StarCore.TestForceChance; return; }
            // A reference comparison, so another area's rolls during this spawn are left alone.
            if (!StarCtx.Active || !object.ReferenceEquals(StarCtx.Owner, __instance)) return;
            try { __result = StarCore.Combine(StarCore.Cfg(), __result, StarCtx.Bonus); }
            catch (Exception e) { PrireTo.Quiet.Once("StarScaling: SpawnArea chance", e); }
        }
    }

    // ---------------------------------------------------------------------------------------------------

    [HarmonyPatch(typeof(TriggerSpawner), "Spawn")]
    internal static class StarScaling_TriggerSpawner
    {
        /// <summary>
        /// Uses the smallest cap and smallest bonus over all prefabs; a null or non-included prefab
        /// cancels scaling for the whole call. Example: caps 3 and 2 with bonuses 10 and 4 give a
        /// max level of at least 3 and a bonus of 4.
        /// </summary>
        private static void Prefix(TriggerSpawner __instance, out StarCtx.Saved __state)
        {
            __state = null;
            try
            {
                StarCfg c = StarCore.Cfg();
                if (!c.Enabled || __instance == null || __instance.m_creaturePrefabs == null || __instance.m_creaturePrefabs.Length == 0) return;

                int cap = int.MaxValue;
                float bonus = float.MaxValue;
                Vector3 pos = __instance.transform.position;
                for (int i = 0; i < __instance.m_creaturePrefabs.Length; i++)
                {
                    GameObject pf = __instance.m_creaturePrefabs[i];
                    if (pf == null) return;
                    StarInfo info = StarCore.Info(pf);
                    if (!info.Included) return;
                    cap   = Math.Min(cap, info.Cap);
                    bonus = Mathf.Min(bonus, StarCore.Bonus(c, info, pos));
                }

                TriggerSpawner sp = __instance;
                int max = sp.m_maxLevel;
                float ch = sp.m_levelupChance;
                StarCtx.Saved s = StarCtx.Push();
                s.Restore = () => { sp.m_maxLevel = max; sp.m_levelupChance = ch; };
                __state = s;

                // Fields are edited directly instead of through StarCtx; the pushed frame exists
                // to carry the Restore.
                sp.m_maxLevel      = Mathf.Max(max, cap + 1);
                sp.m_levelupChance = StarCore.Combine(c, ch, bonus);
            }
            catch (Exception e) { PrireTo.Quiet.Once("StarScaling: TriggerSpawner prefix", e); }
        }

        /// <summary>
        /// Restores the level fields and chance even when Spawn throws.
        /// </summary>
        private static void Finalizer(StarCtx.Saved __state) { StarCtx.Pop(__state); }
    }

    // ---------------------------------------------------------------------------------------------------

    internal static class StarBoss
    {
        /// <summary>
        /// ZDO flag marking a boss death already counted; it travels with the object, while
        /// s_counted covers this process.
        /// </summary>
        internal const string CountedMark = "zalnenex_bosscounted";

        internal static string Capturing;
        internal static Character Captured;

        private static readonly HashSet<ZDOID> s_counted = new HashSet<ZDOID>();

        /// <summary>
        /// Example: the prefix plus the lowercased prefab name, such as KillKey + "eikthyr".
        /// </summary>
        internal static string KillKey(StarCfg c, string prefab) { return c.KillKey + prefab.ToLowerInvariant(); }

        /// <summary>
        /// A parsed stored count wins, with negative values treated as 0. With no count, or one
        /// that does not parse, a set defeat key counts as one kill, so the first recorded kill in
        /// such a world becomes 2.
        /// </summary>
        internal static int Kills(StarCfg c, string prefab, string defeatKey)
        {
            if (ZoneSystem.instance == null || string.IsNullOrEmpty(prefab)) return 0;
            string raw;
            if (ZoneSystem.instance.GetGlobalKey(KillKey(c, prefab), out raw))
            {
                int n;
                if (int.TryParse((raw ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return Math.Max(0, n);
            }
            return StarCore.Key(defeatKey) ? 1 : 0;
        }

        /// <summary>
        /// Returns 1 when disabled, for a null prefab, or for a non-boss. Example: 3 kills with the
        /// default 4-star cap gives level 4; 7 kills gives level 5.
        /// </summary>
        internal static int Level(GameObject bossPrefab)
        {
            StarCfg c = StarCore.Cfg();
            if (!c.Enabled || !c.BossLevels || bossPrefab == null) return 1;
            Character ch = bossPrefab.GetComponent<Character>();
            if (ch == null || !ch.m_boss) return 1;
            return 1 + Math.Min(Kills(c, Utils.GetPrefabName(bossPrefab), ch.m_defeatSetGlobalKey), c.BossMaxStars);
        }

        /// <summary>
        /// Returns the new count, or 0 when the death is not counted. Only the owner of a valid
        /// network view counts, and it sets both marks first, so a repeated call for the same
        /// object adds nothing.
        /// </summary>
        internal static int CountDeath(Character ch)
        {
            if (ch == null || !ch.IsBoss() || ZoneSystem.instance == null) return 0;
            ZNetView nview = ch.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return 0;

            ZDO z = nview.GetZDO();
            if (z.GetBool(CountedMark, false) || s_counted.Contains(z.m_uid)) return 0;
            z.Set(CountedMark, true);
            s_counted.Add(z.m_uid);

            StarCfg c = StarCore.Cfg();
            string prefab = Utils.GetPrefabName(ch.gameObject);
            int n = Kills(c, prefab, ch.m_defeatSetGlobalKey) + 1;
            // Stores the count after a space following the key; Kills reads it back through the
            // value overload of GetGlobalKey.
            ZoneSystem.instance.SetGlobalKey(KillKey(c, prefab) + " " + n.ToString(CultureInfo.InvariantCulture));
            if (CalvaTec.QualityOfLifePlugin.Log != null) CalvaTec.QualityOfLifePlugin.Log.LogInfo("Star scaling: " + prefab + " killed - this world's kill count is now " + n + " (next summon " + Math.Min(n, c.BossMaxStars) + " star(s)).");
            return n;
        }
    }
}
