/*
 * Scales the minimap's exploration radius with the local player's height above sea level, whether
 * they are on a ship, night, and the weather class of the current sky. A Harmony prefix on
 * Minimap.UpdateExplore calls Apply, which outside tests calls Compute at most every 0.25 s.
 * Compute gathers the live inputs, or the Test* overrides when TestOn is set, and hands them to
 * Radius, which holds the formula. GetCfg rereads the configuration at most once a second, and
 * EnsureLists rebuilds the storm, weather and neutral name sets and clears the per-name class
 * cache only when the configured lists change. A sky is classified by its exact name or its
 * suffix-stripped stem, falling back on its wetness and wind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    /// <summary>
    /// Settings from one config read. A config built directly, as the ClassifyName fallback does,
    /// gets the defaults below. Cuts are fractions taken off the radius, and while on a ship the
    /// Ship* cuts replace the foot ones.
    /// </summary>
    internal sealed class MapRevealCfg
    {
        /// <summary>
        /// When above 0, Compute passes this instead of the game's radius, so disabled or exempt
        /// players get it.
        /// </summary>
        public float VanillaRadius;
        public bool Enabled = true;
        public float Base = 50f;
        public float Max = 250f;
        public float ShipRadius = 175f;
        public float NightCut = 0.30f;
        public float WeatherCut = 0.30f;
        public float StormCut = 0.40f;
        public float MaxCut = 0.60f;
        public float ShipNightCut = 0.60f, ShipWeatherCut = 0.60f, ShipStormCut = 0.80f, ShipMaxCut = 0.80f;
        public float SeaY = 30.0f;          // m_waterLevel fallback if no ZoneSystem
        /// <summary>
        /// Height at which the radius reaches Max; the ramp from Base runs linearly between SeaY
        /// and this.
        /// </summary>
        public float TopY = 400.0f;
        public string WeatherEnvs = "";
        public string StormEnvs = "";
        /// <summary>
        /// Player IDs that keep the unscaled radius.
        /// </summary>
        public HashSet<long> VanillaPlayers = new HashSet<long>();
    }

    internal static class MapReveal
    {
        internal const string Sec = "map_reveal";
        internal const float DefaultTopY = 400.0f;
        internal const float DefaultSeaY = 30.0f;
        internal const string DefaultVanillaPlayers = "1000000001";
        /// <summary>
        /// When TestOn is set, Compute uses these fields instead of the player and world, and Apply
        /// recomputes on every call rather than every 0.25 s. TestCfg replaces the read config and
        /// TestListed adds exempt IDs.
        /// </summary>
        internal static bool TestOn;
        internal static float TestY;
        internal static bool TestShip, TestNight, TestInterior;
        internal static int TestWeather;
        internal static MapRevealCfg TestCfg;
        internal static HashSet<long> TestListed;

        /// <summary>
        /// Blank entries, "none" in any case, non-integers and 0 are dropped, and duplicates
        /// collapse in the set. Example: " 5, none, x, 0, 5" gives {5}. Null or empty input gives
        /// an empty set.
        /// </summary>
        internal static HashSet<long> ParseIds(string csv)
        {
            HashSet<long> ids = new HashSet<long>();
            if (string.IsNullOrEmpty(csv)) return ids;
            foreach (string p in csv.Split(','))
            {
                string t = p.Trim();
                long id;
                if (t.Length != 0
                    && !string.Equals(t, "none", StringComparison.OrdinalIgnoreCase)
                    && long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out id)
                    && id != 0L)
                    ids.Add(id);
            }
            return ids;
        }

        /// <summary>
        /// For callers without an interior flag: the player counts as outdoors.
        /// </summary>
        internal static float Radius(MapRevealCfg c, float vanilla, float y, bool ship, bool night, int weather, bool exempt)
        {
            return Radius(c, vanilla, y, ship, night, weather, exempt, false);
        }

        /// <summary>
        /// Worked example with Base 50, Max 250, SeaY 30, TopY 400 and y 215: t = 185 / 370 = 0.5
        /// and r = 150. On foot at night in a storm, cut = 0.3 + 0.4 = 0.7, capped at MaxCut 0.6,
        /// so the result is 150 × 0.4 = 60.
        /// </summary>
        internal static float Radius(MapRevealCfg c, float vanilla, float y, bool ship, bool night, int weather, bool exempt, bool interior)
        {
            // Disabled or exempt players get the unscaled radius unchanged, without the floor of
            // 10.
            if (!c.Enabled || exempt) return vanilla;
            // While InteriorGuard is set, an interior ignores height, ship and weather and uses
            // Base, floored at 10.
            if (interior && InteriorGuard) return Mathf.Max(10f, c.Base);
            // The span is at least 1, so a TopY at or below SeaY cannot divide by zero or flip the
            // ramp.
            float span = Mathf.Max(1f, c.TopY - c.SeaY);
            float t = Mathf.Clamp01((y - c.SeaY) / span);
            float r = c.Base + (c.Max - c.Base) * t;
            // A ship raises the radius to at least ShipRadius before any cut applies.
            if (ship) r = Mathf.Max(r, c.ShipRadius);
            float cut = 0f;
            if (night) cut += ship ? c.ShipNightCut : c.NightCut;
            // Storm (2 or more) and weather (1) are exclusive. Class 0 and the unknown class -1
            // add no cut.
            if (weather >= 2) cut += ship ? c.ShipStormCut : c.StormCut;
            else if (weather == 1) cut += ship ? c.ShipWeatherCut : c.WeatherCut;
            // The summed cut is capped by MaxCut or ShipMaxCut. ReadCfg clamps those to 0.9 and
            // 0.95, so the factor stays positive.
            r *= 1f - Mathf.Min(ship ? c.ShipMaxCut : c.MaxCut, cut);
            // A floor of 10 applies after the cuts.
            return Mathf.Max(10f, r);
        }

        /// <summary>
        /// Each value is clamped; Max cannot go below Base, so the ramp never slopes down. SeaY is
        /// the world's water level when a ZoneSystem exists, else the fallback constant.
        /// </summary>
        internal static MapRevealCfg ReadCfg()
        {
            MapRevealCfg c = new MapRevealCfg();
            c.Enabled = PrireTo.BalanceExtra.Flag(Sec, "enabled", true);
            c.Base = Mathf.Clamp(PrireTo.BalanceExtra.Num(Sec, "base_radius", 50.0f), 10.0f, 1000.0f);
            c.VanillaRadius = Mathf.Clamp(PrireTo.BalanceExtra.Num(Sec, "vanilla_radius", 0f), 0f, 1000f);
            c.Max = Mathf.Clamp(PrireTo.BalanceExtra.Num(Sec, "max_radius", 250.0f), c.Base, 2000.0f);
            c.ShipRadius = Mathf.Clamp(PrireTo.BalanceExtra.Num(Sec, "ship_radius", 175.0f), 0.0f, 2000.0f);
            c.NightCut = Mathf.Clamp01(PrireTo.BalanceExtra.Num(Sec, "night_cut", 0.3f));
            c.WeatherCut = Mathf.Clamp01(PrireTo.BalanceExtra.Num(Sec, "weather_cut", 0.3f));
            c.StormCut = Mathf.Clamp01(PrireTo.BalanceExtra.Num(Sec, "storm_cut", 0.4f));
            c.MaxCut = Mathf.Clamp(PrireTo.BalanceExtra.Num(Sec, "max_cut", 0.6f), 0.0f, 0.9f);
            c.ShipNightCut = Mathf.Clamp01(PrireTo.BalanceExtra.Num(Sec, "ship_night_cut", 0.6f));
            c.ShipWeatherCut = Mathf.Clamp01(PrireTo.BalanceExtra.Num(Sec, "ship_weather_cut", 0.6f));
            c.ShipStormCut = Mathf.Clamp01(PrireTo.BalanceExtra.Num(Sec, "ship_storm_cut", 0.8f));
            c.ShipMaxCut = Mathf.Clamp(PrireTo.BalanceExtra.Num(Sec, "ship_max_cut", 0.8f), 0.0f, 0.95f);
            c.TopY = PrireTo.BalanceExtra.Num(Sec, "max_height", DefaultTopY);
            ZoneSystem zs = ZoneSystem.instance;
            c.SeaY = (zs != null) ? zs.m_waterLevel : DefaultSeaY;
            // Keeps TopY at least 1 above SeaY.
            if (c.TopY < c.SeaY + 1.0f) c.TopY = c.SeaY + 1.0f;
            c.WeatherEnvs = PrireTo.BalanceExtra.StrList(Sec, "weather_envs", "");
            c.StormEnvs = PrireTo.BalanceExtra.StrList(Sec, "storm_envs", "");
            c.VanillaPlayers = ParseIds(PrireTo.BalanceExtra.StrList(Sec, "vanilla_players", DefaultVanillaPlayers));
            return c;
        }

        /// <summary>
        /// s_nextCfg starts at -1, so the first call always reads. After each read, EnsureLists
        /// brings the name sets in line with the new lists.
        /// </summary>
        private static MapRevealCfg GetCfg()
        {
            if (TestOn && TestCfg != null) { EnsureLists(TestCfg); return TestCfg; }
            float now = Time.unscaledTime;
            if (s_cfg == null || now >= s_nextCfg)
            {
                s_cfg = ReadCfg();
                // 1 s read cap
                s_nextCfg = now + 1.0f;
                EnsureLists(s_cfg);
            }
            return s_cfg;
        }

        /// <summary>
        /// Rebuilds only when the list strings differ, by ordinal comparison, from those last
        /// built. It then clears the class cache, since old classifications may no longer match.
        /// The neutral set has no config entry and is built once from its defaults.
        /// </summary>
        private static void EnsureLists(MapRevealCfg c)
        {
            if (s_weatherSet != null
                && string.Equals(s_listW, c.WeatherEnvs, StringComparison.Ordinal)
                && string.Equals(s_listS, c.StormEnvs, StringComparison.Ordinal))
                return;
            s_listW = c.WeatherEnvs;
            s_listS = c.StormEnvs;
            s_weatherSet = Build(c.WeatherEnvs, DefWeather);
            s_stormSet = Build(c.StormEnvs, DefStorm);
            if (s_neutralSet == null) s_neutralSet = Build("", DefNeutral);
            s_cls.Clear();
        }

        /// <summary>
        /// Builds a case-insensitive set. If the list holds no non-blank entry the defaults are
        /// used instead, so a configured list replaces the defaults rather than adding to them.
        /// </summary>
        private static HashSet<string> Build(string csv, string[] defaults)
        {
            HashSet<string> s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool any = false;
            if (!string.IsNullOrEmpty(csv))
                foreach (string p in csv.Split(','))
                {
                    string t = p.Trim();
                    if (t.Length > 0) { s.Add(t); any = true; }
                }
            if (!any) for (int i = 0; i < defaults.Length; i++) s.Add(defaults[i]);
            return s;
        }

        /// <summary>"ThunderStorm Winter" is looked up as ThunderStorm.</summary>
        private static readonly string[] Suffixes = { "Winter", "Summer", "Fall", "Spring", "Sea" };

        /// <summary>
        /// Repeatedly removes a trailing space-separated word that matches a suffix in any case.
        /// Example: "Rain Winter Sea" becomes "Rain Winter", then "Rain". A name with no space, or
        /// whose only space is at index 0, is returned unchanged.
        /// </summary>
        internal static string StripSuffixes(string name)
        {
            string s = name;
            while (true)
            {
                int sp = s.LastIndexOf(' ');
                if (sp <= 0) return s;
                string last = s.Substring(sp + 1);
                bool suffix = false;
                for (int i = 0; i < Suffixes.Length; i++)
                    if (string.Equals(last, Suffixes[i], StringComparison.OrdinalIgnoreCase)) { suffix = true; break; }
                if (!suffix) return s;
                s = s.Substring(0, sp);
            }
        }

        /// <summary>
        /// Returns 2 for storm, 1 for weather, 0 for neutral and -1 for unknown. Storm is tested
        /// first, so a name in both lists counts as storm, and the full name and its stem are both
        /// tried.
        /// </summary>
        internal static int ClassifyName(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            // If no sets exist yet, builds them from the cached config or from a fresh default
            // config, whose empty lists select the default names.
            if (s_weatherSet == null) EnsureLists(s_cfg ?? new MapRevealCfg());
            string stem = StripSuffixes(name);
            if (s_stormSet.Contains(name) || s_stormSet.Contains(stem)) return 2;
            if (s_weatherSet.Contains(name) || s_weatherSet.Contains(stem)) return 1;
            if (s_neutralSet.Contains(name) || s_neutralSet.Contains(stem)) return 0;
            if (name.StartsWith("JotunInvasion_", StringComparison.OrdinalIgnoreCase)) return 0;
            return -1;
        }

        /// <summary>
        /// Caches each result by name, so the first environment seen with a given name decides for
        /// later ones until the lists change. For an unknown name, a wet sky with minimum wind of
        /// at least 0.75 is a storm, any other wet sky is weather, and a dry sky is clear. A null
        /// environment is clear and is not cached.
        /// </summary>
        internal static int ClassifyEnv(EnvSetup e)
        {
            if (e == null) return 0;
            string nm = e.m_name ?? "";
            int cls;
            if (s_cls.TryGetValue(nm, out cls)) return cls;
            cls = ClassifyName(nm);
            if (cls < 0)
            {
                if (e.m_isWet)
                    cls = (e.m_windMin >= 0.75f) ? 2 : 1;
                else
                    cls = 0;
            }
            s_cls[nm] = cls;
            return cls;
        }

        /// <summary>
        /// Returns 0 with no EnvMan. While the random event system reports an environment override,
        /// the sky counts as clear and is not classified. One log line is written each time the sky
        /// name changes.
        /// </summary>
        internal static int WeatherNow()
        {
            EnvMan em = EnvMan.instance;
            if (em == null) return 0;
            RandEventSystem re = RandEventSystem.instance;
            bool raid = (re != null && re.GetEnvOverride() != null);
            EnvSetup env = em.GetCurrentEnvironment();
            int cls = raid ? 0 : ClassifyEnv(env);
            string nm = (env == null) ? "" : (env.m_name ?? "");
            if (!string.Equals(nm, s_lastEnv, StringComparison.Ordinal))
            {
                s_lastEnv = nm;
                Player lp = Player.m_localPlayer;
                UnityEngine.Debug.Log("[ZalneNex] map reveal: sky now '" + nm + "' (" + StripSuffixes(nm) + ") = "
                    + (raid ? "raid sky, ignored" : cls == 2 ? "STORM" : cls == 1 ? "weather" : "clear")
                    + ((env != null && env.m_isWet) ? ", wet" : "")
                    + ", on a ship " + (lp != null && OnShip(lp)));
            }
            return cls;
        }

        /// <summary>
        /// Not night when EnvMan does not exist.
        /// </summary>
        internal static bool NightNow()
        {
            EnvMan em = EnvMan.instance;
            return em != null && EnvMan.IsNight();
        }

        /// <summary>
        /// Any one of the four checks counts as being on a ship.
        /// </summary>
        internal static bool OnShip(Player p)
        {
            return Ship.GetLocalShip() != null
                || p.GetStandingOnShip() != null
                || ((Character)p).IsAttachedToShip()
                || p.GetControlledShip() != null;
        }

        internal static bool IsExempt(Player p) { return IsExempt(p.GetPlayerID(), GetCfg()); }
        /// <summary>
        /// Exempt if the ID is in the test list, the config's vanilla_players, or the balance's
        /// SeasonsLookOnlyPlayers.
        /// </summary>
        internal static bool IsExempt(long id, MapRevealCfg c)
        {
            if (TestListed != null && TestListed.Contains(id)) return true;
            if (c != null && c.VanillaPlayers.Count > 0 && c.VanillaPlayers.Contains(id)) return true;
            PrireTo.Balance b = PrireTo.Balance.Current;
            return b != null && b.SeasonsLookOnlyPlayers.Count > 0
                && b.SeasonsLookOnlyPlayers.Contains(id);
        }

        /// <summary>
        /// A configured vanilla_radius above 0 replaces the game's radius passed in.
        /// </summary>
        internal static float Compute(Player p, float vanilla)
        {
            MapRevealCfg c = GetCfg();
            float y = TestOn ? TestY : ((Component)p).transform.position.y;
            bool ship = TestOn ? TestShip : OnShip(p);
            bool night = TestOn ? TestNight : NightNow();
            int wx = TestOn ? TestWeather : WeatherNow();
            bool interior = TestOn ? TestInterior : ((Character)p).InInterior();
            float scale = (c.VanillaRadius > 0f) ? c.VanillaRadius : vanilla;
            return Radius(c, scale, y, ship, night, wx,
                IsExempt(p.GetPlayerID(), c), interior);
        }

        /// <summary>
        /// s_vanilla is taken from the minimap on the first call, before this code changes it, and
        /// is reused as the game's radius from then on. Between recomputes the cached radius is
        /// written again. The field is written only when it differs, and LastRadius and Applied
        /// record the last result and the call count.
        /// </summary>
        internal static void Apply(Minimap mm, Player p)
        {
            if (s_vanilla < 0f) s_vanilla = mm.m_exploreRadius;
            float now = Time.unscaledTime;
            float r;
            if (TestOn)
            {
                r = Compute(p, s_vanilla);
            }
            else
            {
                if (now >= s_nextCompute)
                {
                    s_nextCompute = now + 0.25f;
                    s_cached = Compute(p, s_vanilla);
                }
                r = s_cached;
            }
            if (mm.m_exploreRadius != r) mm.m_exploreRadius = r;
            LastRadius = r;
            Applied++;
        }

        /// <summary>
        /// Stays -1 until Apply first runs.
        /// </summary>
        internal static float VanillaRadius { get { return s_vanilla; } }

        /// <summary>
        /// Defaults used when the matching config list is empty; the neutral list is always the
        /// defaults.
        /// </summary>
        internal static readonly string[] DefWeather = { "Rain", "LightRain", "SwampRain", "Mistlands_rain", "Snow", "Twilight_Snow", "Misty", "Mistlands_clear", "Ashlands_misty", "Ashlands_ashrain", "Ashlands_ashrain_clear", "Ashlands_CinderRain" };
        internal static readonly string[] DefStorm   = { "ThunderStorm", "nofogts", "Mistlands_thunder", "SnowStorm", "Twilight_SnowStorm", "Ashlands_storm", "Ashlands_SeaStorm" };
        internal static readonly string[] DefNeutral = { "Clear", "Heath clear", "DeepForest Mist", "Darklands_dark", "Twilight_Clear", "Ashlands_meteorshower", "Fader", "GDKing", "Eikthyr", "Eikthyr_no_lightning", "GoblinKing", "Bonemass", "Moder", "Queen", "Crypt", "SunkenCrypt", "CryptHildir", "Caves", "CavesHildir", "InfectedMine", "Morkhalla", "TheHollow", "DN_Bossroom", "Ghosts" };
        /// <summary>
        /// When false, Radius ignores the interior flag.
        /// </summary>
        internal static bool InteriorGuard = true;

        private static HashSet<string> s_weatherSet, s_stormSet, s_neutralSet;
        private static MapRevealCfg s_cfg;
        private static float s_nextCfg = -1f, s_nextCompute, s_cached;
        private static string s_lastEnv, s_listW, s_listS;
        /// <summary>
        /// Class per sky name, cleared whenever the name lists change.
        /// </summary>
        private static readonly Dictionary<string, int> s_cls = new Dictionary<string, int>(StringComparer.Ordinal);
        private static float s_vanilla = -1f;
        internal static int Applied;
        internal static float LastRadius;
    }

    /// <summary>
    /// Sets the radius before Minimap.UpdateExplore uses it. Any exception is logged once and
    /// swallowed, so the original method still runs.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
    internal static class Minimap_UpdateExplore_MapReveal
    {
        private static void Prefix(Minimap __instance, Player player)
        {
            try
            {
                if (__instance != null && player != null) MapReveal.Apply(__instance, player);
            }
            catch (Exception ex)
            {
                PrireTo.Quiet.Once("MapReveal: UpdateExplore", ex);
            }
        }
    }

}
