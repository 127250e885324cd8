/*
 * Sets the minimap's exploration radius for the local player on every explore update, and lets the
 * map zoom in closer. A Harmony prefix on Minimap.UpdateExplore calls MapReveal.Apply. Apply gets
 * a radius from Compute at most four times a second and writes it into Minimap before vanilla
 * reads it. Compute takes a config that is reread once a second, the player's height, whether they
 * are on a ship, night, and a weather class found from the current sky's name. Sky names are
 * matched against storm, weather and neutral lists, with a wet/wind fallback, and the Wisplight
 * can clear misty skies. Test hooks can replace every live input.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CalvaTec
{
    // Wisplight clears fog skies, Map reveal tunes the exploration radius.
    internal sealed class MapRevealCfg
    {
        /// <summary>
        /// Defaults match the fallbacks in ReadCfg. VanillaRadius of 0 means the radius captured
        /// from the minimap is used instead.
        /// </summary>
        public bool Enabled = true, MinVanilla;
        public float Base = 50f, Max = 250f, ShipRadius = 175f, VanillaRadius;
        public float LookOnlyScale = 1f, LookOnlyShipScale = 1f;
        /// <summary>
        /// The cuts are fractions that add up and are then capped by MaxCut: night 0.3 plus storm
        /// 0.4 gives 0.7, capped to 0.6, so the radius is multiplied by 0.4.
        /// </summary>
        public float NightCut = 0.3f, WeatherCut = 0.3f, StormCut = 0.4f, MaxCut = 0.6f;
        public float ShipNightCut = 0.6f, ShipWeatherCut = 0.6f, ShipStormCut = 0.8f, ShipMaxCut = 0.8f;
        /// <summary>
        /// ReadCfg replaces SeaY with the zone system's water level whenever one exists.
        /// </summary>
        public float SeaY = MapReveal.DefaultSeaY, TopY = MapReveal.DefaultTopY;
        /// <summary>
        /// Empty strings make Build fall back to the DefWeather and DefStorm lists.
        /// </summary>
        public string WeatherEnvs = "", StormEnvs = "";
        /// <summary>
        /// Listed player IDs get the vanilla radius from Radius, and IsLookOnly never treats them
        /// as look-only.
        /// </summary>
        public HashSet<long> VanillaPlayers = new HashSet<long>();
    }

    /// <summary>
    /// Static home of the radius formula, the cached config, the sky classification sets and the
    /// per-frame apply step. All its state is shared process-wide.
    /// </summary>
    internal static class MapReveal
    {
        internal const string Sec = "map_reveal";
        internal const float DefaultTopY = 400f;
        internal const float DefaultSeaY = 30f;
        internal const string DefaultVanillaPlayers = "1000000001";
        internal const string DefWispEnvs = "Misty, Mistlands_clear, Ashlands_misty";

        // Test hooks: drive the radius formula directly.
        internal static bool TestOn; internal static float TestY;
        internal static bool TestShip, TestNight, TestInterior;
        internal static int TestWeather;
        /// <summary>
        /// When TestOn is set and TestCfg is not null, GetCfg returns this object instead of
        /// reading config.
        /// </summary>
        internal static MapRevealCfg TestCfg;
        internal static HashSet<long> TestListed;
        internal static bool TestWisp;

        /// <summary>
        /// s_cfg is null until the first GetCfg. s_nextCfg is the unscaled time after which it is
        /// reread.
        /// </summary>
        private static MapRevealCfg s_cfg;
        private static float s_nextCfg = -1f;
        /// <summary>
        /// The sets are rebuilt only when s_listW or s_listS differ from the config strings.
        /// s_lastEnv holds the sky name that was logged last.
        /// </summary>
        private static HashSet<string> s_weatherSet, s_stormSet, s_neutralSet;
        private static string s_listW, s_listS, s_lastEnv;
        /// <summary>
        /// Caches each env name's class, including heuristic results. It is cleared whenever the
        /// lists are rebuilt.
        /// </summary>
        private static readonly Dictionary<string, int> s_cls = new Dictionary<string, int>(StringComparer.Ordinal);

        // ---------- pure formulas ----------

        internal static HashSet<long> ParseIds(string csv)
        {
            var ids = new HashSet<long>();
            if (string.IsNullOrEmpty(csv)) return ids;
            // Blank entries, "none", unparsable text and zero are all skipped, and duplicates
            // collapse: " 12, none,abc,0,12" gives {12}.
            foreach (var part in csv.Split(','))
            {
                var t = part.Trim();
                if (t.Length == 0 || string.Equals(t, "none", StringComparison.OrdinalIgnoreCase)) continue;
                long id;
                if (long.TryParse(t, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out id) && id != 0) ids.Add(id);
            }
            return ids;
        }

        internal static float Radius(MapRevealCfg c, float vanilla, float y, bool ship, bool night, int weather, bool exempt)
        {
            // Outdoor overload, with interior passed as false.
            return Radius(c, vanilla, y, ship, night, weather, exempt, false);
        }

        internal static float Radius(MapRevealCfg c, float vanilla, float y, bool ship, bool night, int weather, bool exempt, bool interior)
        {
            // Disabled or exempt returns vanilla untouched, without the 10-unit floor.
            if (!c.Enabled || exempt) return vanilla;
            // Indoors skips height, ship and weather entirely. It only applies while InteriorGuard
            // is true.
            if (interior && InteriorGuard) return Mathf.Max(10f, c.Base); // indoors = base exploration
            // linear in height between sea level and the top height:
            float span = Mathf.Max(1f, c.TopY - c.SeaY);
            // Span is at least 1, so the division never hits zero. With SeaY 30, TopY 400 and y
            // 215, f is 0.5 and r is 50 + 200 × 0.5 = 150. Below sea level, f clamps to 0.
            float f = Mathf.Clamp01((y - c.SeaY) / span);
            float r = c.Base + (c.Max - c.Base) * f;
            // The ship floor is applied before the cuts, so weather still shrinks it.
            if (ship) r = Mathf.Max(r, c.ShipRadius);
            float cut = 0f;
            if (night) cut += ship ? c.ShipNightCut : c.NightCut;
            // Storm and weather are exclusive, and night adds on top. On a ship at night in a
            // storm: 0.6 + 0.8 = 1.4, capped at 0.8, so 175 becomes 35.
            if (weather >= 2) cut += ship ? c.ShipStormCut : c.StormCut;
            else if (weather == 1) cut += ship ? c.ShipWeatherCut : c.WeatherCut;
            // ReadCfg clamps MaxCut to 0.9 and ShipMaxCut to 0.95, so a read config always keeps
            // at least 10% or 5% of the radius.
            r *= 1f - Mathf.Min(ship ? c.ShipMaxCut : c.MaxCut, cut);
            if (c.MinVanilla) r = Mathf.Max(r, vanilla); // never below vanilla
            return Mathf.Max(10f, r); // never under 10
        }

        // ---------- config + live state ----------

        internal static MapRevealCfg ReadCfg()
        {
            // Builds a fresh config from the map_reveal section on every call. The clamps keep
            // each value in range whatever the config holds.
            var c = new MapRevealCfg();
            c.Enabled = PrireTo.BalanceExtra.Flag(Sec, "enabled", true);
            c.MinVanilla = PrireTo.BalanceExtra.Flag(Sec, "min_vanilla", false);
            c.Base = Mathf.Clamp(PrireTo.BalanceExtra.Num(Sec, "base_radius", 50f), 10f, 1000f);
            c.VanillaRadius = Mathf.Clamp(PrireTo.BalanceExtra.Num(Sec, "vanilla_radius", 0f), 0f, 1000f);
            // Max is clamped to at least Base, so the height ramp never shrinks with altitude.
            c.Max = Mathf.Clamp(PrireTo.BalanceExtra.Num(Sec, "max_radius", 250f), c.Base, 2000f);
            c.ShipRadius = Mathf.Clamp(PrireTo.BalanceExtra.Num(Sec, "ship_radius", 175f), 0f, 2000f);
            c.LookOnlyScale = Mathf.Clamp(PrireTo.BalanceExtra.Num(Sec, "look_only_scale", 1f), 0.1f, 5f);
            c.LookOnlyShipScale = Mathf.Clamp(PrireTo.BalanceExtra.Num(Sec, "look_only_ship_scale", 1f), 0.1f, 5f);
            c.NightCut = Mathf.Clamp01(PrireTo.BalanceExtra.Num(Sec, "night_cut", 0.3f));
            c.WeatherCut = Mathf.Clamp01(PrireTo.BalanceExtra.Num(Sec, "weather_cut", 0.3f));
            c.StormCut = Mathf.Clamp01(PrireTo.BalanceExtra.Num(Sec, "storm_cut", 0.4f));
            c.MaxCut = Mathf.Clamp(PrireTo.BalanceExtra.Num(Sec, "max_cut", 0.6f), 0f, 0.9f);
            c.ShipNightCut = Mathf.Clamp01(PrireTo.BalanceExtra.Num(Sec, "ship_night_cut", 0.6f));
            c.ShipWeatherCut = Mathf.Clamp01(PrireTo.BalanceExtra.Num(Sec, "ship_weather_cut", 0.6f));
            c.ShipStormCut = Mathf.Clamp01(PrireTo.BalanceExtra.Num(Sec, "ship_storm_cut", 0.8f));
            c.ShipMaxCut = Mathf.Clamp(PrireTo.BalanceExtra.Num(Sec, "ship_max_cut", 0.8f), 0f, 0.95f);
            // max_height is not clamped here. The check after SeaY is known keeps TopY at least 1
            // above sea level.
            c.TopY = PrireTo.BalanceExtra.Num(Sec, "max_height", DefaultTopY);
            var zs = ZoneSystem.instance;
            c.SeaY = zs != null ? zs.m_waterLevel : DefaultSeaY;
            if (c.TopY < c.SeaY + 1f) c.TopY = c.SeaY + 1f;
            c.WeatherEnvs = PrireTo.BalanceExtra.StrList(Sec, "weather_envs", "");
            c.StormEnvs = PrireTo.BalanceExtra.StrList(Sec, "storm_envs", "");
            // An empty or "none"-only list yields an empty set, meaning no one is exempt this way.
            c.VanillaPlayers = ParseIds(PrireTo.BalanceExtra.StrList(Sec, "vanilla_players", DefaultVanillaPlayers));
            return c;
        }

        private static MapRevealCfg GetCfg()
        {
            // The test config skips the once-a-second timer but still gets its lists built.
            if (TestOn && TestCfg != null) { EnsureLists(TestCfg); return TestCfg; } // TEST
            float now = Time.unscaledTime;
            // Config is reread at most once per second of unscaled time. EnsureLists then rebuilds
            // the sets only if the env strings changed.
            if (s_cfg == null || now >= s_nextCfg) { s_cfg = ReadCfg(); s_nextCfg = now + 1f; EnsureLists(s_cfg); }
            return s_cfg;
        }

        private static void EnsureLists(MapRevealCfg c)
        {
            // Compares against the strings the sets were last built from, so an unchanged config
            // costs two string compares.
            if (s_weatherSet != null && string.Equals(s_listW, c.WeatherEnvs, StringComparison.Ordinal)
                && string.Equals(s_listS, c.StormEnvs, StringComparison.Ordinal)) return;
            s_listW = c.WeatherEnvs; s_listS = c.StormEnvs;
            s_weatherSet = Build(c.WeatherEnvs, DefWeather);
            s_stormSet = Build(c.StormEnvs, DefStorm);
            // The neutral set has no config key, so it is built once and kept.
            if (s_neutralSet == null) s_neutralSet = Build("", DefNeutral);
            // Cached classes may be stale under new lists, so all are dropped.
            s_cls.Clear();
        }

        private static HashSet<string> Build(string csv, string[] defaults)
        {
            // Matching is case-insensitive. Any non-blank config entry replaces the defaults
            // completely, while a list like " , " falls back to them.
            var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool any = false;
            if (!string.IsNullOrEmpty(csv))
                foreach (var part in csv.Split(','))
                {
                    var t = part.Trim();
                    if (t.Length > 0) { s.Add(t); any = true; }
                }
            if (!any) for (int i = 0; i < defaults.Length; i++) s.Add(defaults[i]);
            return s;
        }

        // drops a trailing ground tag, e.g. "Misty Winter" -> "Misty", so the base names cover them too
        private static readonly string[] Suffixes = { "Winter", "Summer", "Fall", "Spring", "Sea" };

        /// <summary>
        /// Strips repeatedly from the end: "Misty Winter Sea" becomes "Misty Winter", then "Misty".
        /// It stops at the first trailing word that is not a suffix, or when no inner space is
        /// left.
        /// </summary>
        internal static string StripSuffixes(string name)
        {
            string n = name;
            while (true)
            {
                int sp = n.LastIndexOf(' ');
                if (sp <= 0) return n;
                string tail = n.Substring(sp + 1);
                bool cut = false;
                for (int i = 0; i < Suffixes.Length; i++)
                    if (string.Equals(tail, Suffixes[i], StringComparison.OrdinalIgnoreCase)) { cut = true; break; }
                if (!cut) return n;
                n = n.Substring(0, sp);
            }
        }

        /// <summary>
        /// Defaults for weather_envs and storm_envs, used when those config strings have no
        /// entries.
        /// </summary>
        internal static readonly string[] DefWeather = {
            "Rain", "LightRain", "SwampRain", "Mistlands_rain",
            "Snow", "Twilight_Snow",
            "Misty", "Mistlands_clear", "Ashlands_misty", "Ashlands_ashrain", "Ashlands_ashrain_clear", "Ashlands_CinderRain" };
        internal static readonly string[] DefStorm = {
            "ThunderStorm", "nofogts", "Mistlands_thunder", "SnowStorm", "Twilight_SnowStorm",
            "Ashlands_storm", "Ashlands_SeaStorm" };
        /// <summary>
        /// Names known to be clear skies, dungeons or boss arenas. They classify as 0 instead of
        /// falling to the wet heuristic.
        /// </summary>
        internal static readonly string[] DefNeutral = {
            "Clear", "Heath clear", "DeepForest Mist", "Darklands_dark", "Twilight_Clear", "Ashlands_meteorshower",
            "Fader", "GDKing", "Eikthyr", "Eikthyr_no_lightning", "GoblinKing", "Bonemass", "Moder", "Queen",
            "Crypt", "SunkenCrypt", "CryptHildir", "Caves", "CavesHildir", "InfectedMine", "Morkhalla", "TheHollow",
            "DN_Bossroom", "Ghosts" };

        // 0 = clear, 1 = weather, 2 = storm, -1 = unknown. StormEnvs wins over WeatherEnvs
        internal static int ClassifyName(string name)
        {
            // Null or empty counts as clear.
            if (string.IsNullOrEmpty(name)) return 0;
            // If called before any GetCfg, the sets are built from the cached config, or from a
            // default one so the defaults apply.
            if (s_weatherSet == null) EnsureLists(s_cfg != null ? s_cfg : new MapRevealCfg());
            string pretty = StripSuffixes(name);
            // Both the raw and the suffix-stripped name are tried, so listing "Misty" also covers
            // "Misty Winter".
            if (s_stormSet.Contains(name) || s_stormSet.Contains(pretty)) return 2;
            if (s_weatherSet.Contains(name) || s_weatherSet.Contains(pretty)) return 1;
            // Ashlands raid clouds all start with JotunInvasion_
            if (s_neutralSet.Contains(name) || s_neutralSet.Contains(pretty) || name.StartsWith("JotunInvasion_", StringComparison.OrdinalIgnoreCase))
                return 0;
            return -1;
        }

        // ClassifyName first, then the heuristic: a wet env is weather (storm = wind 0.75 up), a dry one
        // neutral. Cached per env name.
        internal static int ClassifyEnv(EnvSetup e)
        {
            if (e == null) return 0;
            string n = e.m_name ?? "";
            int c;
            // A cache hit returns immediately. Otherwise the name lists are tried first.
            if (s_cls.TryGetValue(n, out c)) return c; c = ClassifyName(n);
            if (c < 0) c = e.m_isWet ? (e.m_windMin >= 0.75f ? 2 : 1) : 0;
            // The first result for a name, heuristic or not, is reused until EnsureLists clears
            // the cache.
            s_cls[n] = c;
            return c;
        }

        // 0 = clear/raid sky, 1 = weather, 2 = storm. The debug line logs when the sky changes.
        internal static int WeatherNow()
        {
            var em = EnvMan.instance;
            if (em == null) return 0;
            var rs = RandEventSystem.instance;
            bool raid = rs != null && rs.GetEnvOverride() != null; // raid in progress overrides the sky
            var env = em.GetCurrentEnvironment();
            // During a raid the class is 0 whatever the sky is.
            int w = raid ? 0 : ClassifyEnv(env);
            // Only class 1 can be cleared, so storms stay storms even with the Wisplight. The
            // equipment check runs only after the cheaper name check passes.
            if (w == 1 && env != null && WispClears(env.m_name)
                && WispEquipped(Player.m_localPlayer)) w = 0; // Wisplight: mist/fog skies only
            string name = env == null ? "" : (env.m_name ?? "");
            // Logs only on a change of sky name. Since s_lastEnv starts null, the first call
            // always logs.
            if (!string.Equals(name, s_lastEnv, StringComparison.Ordinal))
            {
                s_lastEnv = name;
                var me = Player.m_localPlayer;
                UnityEngine.Debug.Log("[ZalneNex] map reveal: sky now '" + name + "' (" + StripSuffixes(name) + ") = "
                    + (raid ? "raid sky, ignored" : w == 2 ? "STORM" : w == 1 ? "weather" : "clear")
                    + (env != null && env.m_isWet ? ", wet" : "")
                    + ", on a ship " + (me != null && OnShip(me)));
            }
            return w;
        }

        // weather is checked before this, so the Wisplight only clears misty/fog skies, never rain
        internal static bool WispClears(string envName)
        {
            // The flag and the env list are read from config on every call, so changes apply at
            // once.
            if (!PrireTo.BalanceExtra.Flag(Sec, "wisp_clears_mist", true) || string.IsNullOrEmpty(envName)) return false;
            string p = StripSuffixes(envName);
            // Each entry is compared case-insensitively against both the raw and the stripped
            // name.
            foreach (var item in PrireTo.BalanceExtra.StrList(Sec, "wisp_mist_envs", DefWispEnvs).Split(','))
            {
                string e = item.Trim();
                if (e.Length > 0 && (string.Equals(e, envName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(e, p, StringComparison.OrdinalIgnoreCase))) return true;
            }
            return false;
        }

        // prefab name match against wisp_items
        internal static bool WispEquipped(Player p)
        {
            if (TestWisp) return true; // TEST
            if (p == null) return false;
            // A comma list of prefab names, with "Demister" as the default.
            var want = PrireTo.BalanceExtra.StrList(Sec, "wisp_items", "Demister");
            foreach (var it in p.GetInventory().GetEquippedItems())
            {
                // Items without a drop prefab cannot be matched by name, so they are skipped.
                if (it == null || it.m_dropPrefab == null) continue;
                string nm = it.m_dropPrefab.name;
                foreach (var w in want.Split(','))
                    if (string.Equals(w.Trim(), nm, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        internal static bool NightNow()
        {
            // Reports no night while EnvMan does not exist.
            return EnvMan.instance != null && EnvMan.IsNight();
        }

        // standing on, attached to or steering a ship
        internal static bool OnShip(Player p)
        {
            return Ship.GetLocalShip() != null
                || p.GetStandingOnShip() != null
                || p.IsAttachedToShip()
                || p.GetControlledShip() != null;
        }

        internal static bool IsExempt(Player p)
        {
            return IsExempt(p.GetPlayerID(), GetCfg());
        }

        internal static bool IsExempt(long id, MapRevealCfg c)
        {
            // The player is exempt if they appear in the test set, in vanilla_players, or in the
            // balance's seasons look-only list.
            if (TestListed != null && TestListed.Contains(id)) return true; // TEST
            if (c != null && c.VanillaPlayers.Count > 0 && c.VanillaPlayers.Contains(id)) return true;
            var b = PrireTo.Balance.Current;
            return b != null && b.SeasonsLookOnlyPlayers.Count > 0 && b.SeasonsLookOnlyPlayers.Contains(id);
        }

        // the radius for this player right now
        internal static float Compute(Player p, float vanilla)
        {
            var c = GetCfg();
            // With TestOn, each live input below is replaced by its Test field.
            float y = TestOn ? TestY : p.transform.position.y;
            bool ship = TestOn ? TestShip : OnShip(p);
            bool night = TestOn ? TestNight : NightNow();
            int weather = TestOn ? TestWeather : WeatherNow();
            bool interior = TestOn ? TestInterior : p.InInterior();
            // look-only players: scale the vanilla value
            float van = c.VanillaRadius > 0f ? c.VanillaRadius : vanilla;
            // Look-only players skip height, night and weather. The ship scale applies only when
            // they are on a ship and not indoors.
            if (c.Enabled && IsLookOnly(p.GetPlayerID(), c))
                return LookOnlyRadius(c, van, ship && !interior);
            return Radius(c, van, y, ship, night, weather, IsExempt(p.GetPlayerID(), c), interior);
        }

        internal static bool IsLookOnly(long id, MapRevealCfg c)
        {
            if (c != null && c.VanillaPlayers.Contains(id)) return false; // Map reveal wins
            if (TestListed != null && TestListed.Contains(id)) return true; // TEST
            var b = PrireTo.Balance.Current;
            return b != null && b.SeasonsLookOnlyPlayers.Contains(id);
        }

        internal static float LookOnlyRadius(MapRevealCfg c, float vanilla, bool ship)
        {
            // Vanilla 100 with scale 0.5 gives 50. The result never drops under 10.
            return Mathf.Max(10f, vanilla * (ship ? c.LookOnlyShipScale : c.LookOnlyScale));
        }

        /// <summary>
        /// s_vanilla stays -1 until the first Apply. s_cached holds the last computed radius
        /// between recomputes.
        /// </summary>
        private static float s_vanilla = -1f, s_nextCompute, s_cached;
        /// <summary>
        /// Applied counts Apply calls, and LastRadius keeps the last value written.
        /// </summary>
        internal static int Applied;
        internal static float LastRadius;

        internal static void Apply(Minimap mm, Player p)
        {
            if (s_vanilla < 0f) s_vanilla = mm.m_exploreRadius; // first time only, before our write
            float now = Time.unscaledTime;
            float r;
            if (TestOn) r = Compute(p, s_vanilla);         // test wants the instant value
            else
            {
                // Outside tests, the radius is recomputed at most every 0.25 s of unscaled time.
                // Between recomputes the cached value is reused.
                if (now >= s_nextCompute) { s_nextCompute = now + 0.25f; s_cached = Compute(p, s_vanilla); }
                r = s_cached;
            }
            // The minimap field is written only when the value differs.
            if (mm.m_exploreRadius != r) mm.m_exploreRadius = r;
            LastRadius = r;
            Applied++;
        }

        /// <summary>
        /// Returns -1 until Apply has captured the minimap's own radius.
        /// </summary>
        internal static float VanillaRadius { get { return s_vanilla; } }
        /// <summary>
        /// When false, Radius treats interiors like the outdoors.
        /// </summary>
        internal static bool InteriorGuard = true; // TEST hook

        // Tests the Wisplight mist exemption. Mist envs must clear, and rain alongside them must stay
        // untouched; with the Wisplight simulated the equipped check must say yes.
        internal static System.Collections.IEnumerator WispTest(Action<string> log, Func<string, bool, string, bool> check,
                                                                Action<string, string> skip)
        {
            // The suffixed names exercise StripSuffixes. The results depend on the live
            // wisp_mist_envs and wisp_clears_mist config.
            var mist = new[] { "Misty", "Misty Winter", "Mistlands_clear", "Mistlands_clear Winter", "Ashlands_misty" };
            var rain = new[] { "Rain", "Mistlands_rain", "ThunderStorm", "Mistlands_thunder", "SnowStorm", "Clear" };
            bool allMist = true; string bad = "";
            foreach (var m in mist) if (!WispClears(m)) { allMist = false; bad += m + " "; }
            // Rain, storm and clear skies must not be cleared. Any wrong name is collected in bad.
            foreach (var r in rain) if (WispClears(r)) { allMist = false; bad += r + " "; }
            check("wispmap: the Wisplight clears mist / fog skies only (rain, storms untouched)", allMist,
                allMist ? "all " + (mist.Length + rain.Length) + " skies right" : "wrong: " + bad);
            var lp = Player.m_localPlayer;
            if (lp == null) skip("wispmap gear", "no player");
            else
            {
                // Reads the real equipment first, then forces TestWisp on for the check. TestWisp
                // is left false afterward.
                TestWisp = false;
                bool real = WispEquipped(lp);
                log("wispmap: local player has the Wisplight equipped now: " + real);
                TestWisp = true;
                check("wispmap: with the Wisplight the check says equipped", WispEquipped(lp), "TestWisp");
                TestWisp = false;
            }
            // The routine yields nothing, so all checks run on the first MoveNext.
            yield break;
        }
    }

    // Sets the explore radius before vanilla's explore update reads it.
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdateExplore))]
    static class Minimap_UpdateExplore_MapReveal
    {
        static void Prefix(Minimap __instance, Player player)
        {
            try
            {
                // Apply runs before vanilla, which then explores with the new radius. Exceptions
                // go to PrireTo.Quiet.Once and vanilla still runs.
                if (__instance != null && player != null) MapReveal.Apply(__instance, player);
            }
            catch (Exception e) { PrireTo.Quiet.Once("MapReveal: UpdateExplore", e); }
        }
    }

    // Zoom in closer: divides the minimap's original minimum zoom by zoom_in_closer (1 to 8).
    [HarmonyPatch(typeof(Minimap), "UpdateMap")]
    static class Minimap_UpdateMap_ZoomCloser
    {
        internal static float Factor
        {
            get
            {
                // Falls back to 1 (no change) while no balance is loaded. Otherwise the value is
                // clamped to the 1–8 range.
                return PrireTo.Balance.Current == null
                    ? 1f
                    : Mathf.Clamp(PrireTo.BalanceExtra.Num("map_reveal", "zoom_in_closer", 1f), 1f, 8f);
            }
        }

        // remembers the original min zoom once, then applies the factor to it
        internal static void Apply(Minimap mm)
        {
            if (mm == null) return;
            // Captured once and shared by every Minimap. Dividing the stored original rather than
            // the current value keeps the factor from compounding each frame: 0.02 with factor 4
            // stays at 0.005.
            if (Original < 0f) Original = mm.m_minZoom;
            mm.m_minZoom = Original / Factor;
        }

        // run before UpdateMap, which reads m_minZoom every frame
        private static void Prefix(Minimap __instance)
        {
            try { Apply(__instance); }
            catch (Exception e) { PrireTo.Quiet.Once("MapReveal: ZoomCloser", e); }
        }

        /// <summary>
        /// -1 means not captured yet.
        /// </summary>
        internal static float Original = -1f;
    }
}
