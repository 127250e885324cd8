/*
 * Turns the text values of a balance file into typed settings, and supplies the defaults and fixed
 * tables behind them. Split breaks a value into tokens and Num checks each number. Pair, Reqs and
 * Drops build on those two, and any bad token throws FormatException, so the whole value is
 * rejected rather than half read. The static constructor fills the shared tables and the log
 * source once for the type, and the instance constructor gives each new Balance its own defaults.
 * BalanceExtra reads raw strings from Balance.Current.Extra (section, then key) and falls back
 * when an entry is absent or unreadable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PrireTo
{
    internal partial class Balance
    {
        // a player-id list: "123, 456, none" style - split on commas only
        internal static void PlayerIds(string val, HashSet<long> into)
        {
            // A null value is treated as empty, so it adds nothing. Only commas split the value,
            // so "123 456" is a single token and fails to parse.
            foreach (var tok in (val ?? "").Split(','))
            {
                var t = tok.Trim();
                // Blank tokens from "1,,2" or a trailing comma are skipped, as is "none" in any
                // case. So "none" on its own adds nothing.
                if (t.Length == 0 || t.ToLowerInvariant() == "none") continue;
                long id;
                // NumberStyles.Integer allows surrounding whitespace and a leading sign, so "-5"
                // is accepted but "1,000" is not. A bad token throws, but ids parsed earlier in
                // the same call stay in the set.
                if (!long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                    throw new FormatException();
                // The target is a HashSet, so repeated ids collapse to one entry.
                into.Add(id);
            }
        }
        // a validated float: nonempty, non-NaN, finite.
        private static float Num(string s)
        {
            // Null and empty text are rejected here, before parsing.
            if (string.IsNullOrEmpty(s)) throw new FormatException();
            // NumberStyles.Float with the invariant culture accepts "1.5", "-2" and "3e2". It
            // rejects "1,5" because no thousands separator is allowed, and float.Parse throws
            // FormatException for text that does not parse.
            float v = float.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            // Text such as "NaN" or "Infinity" can parse under the invariant culture. It is
            // rejected here so that later casts and range checks only ever see finite values.
            if (float.IsNaN(v) || float.IsInfinity(v)) throw new FormatException();
            return v;
        }
        private static void Pair(string s, out float a, out float perLevel)
        {
            var p = Split(s);
            // Takes one or two tokens. "42" gives 42 with a per-level value of 0, "42 +4" gives 42
            // and 4, and three tokens throw.
            if (p.Length < 1 || p.Length > 2) throw new FormatException();
            a = Num(p[0]);
            // The leading '+' is stripped, so "+4" and "4" read the same, while "-1" stays
            // negative.
            perLevel = p.Length == 2 ? Num(p[1].TrimStart('+')) : 0f;
        }
        private static List<Req> Reqs(string s)
        {
            // malformed entries fail the whole value (Num/Split throw FormatException)
            if (string.IsNullOrEmpty(s)) throw new FormatException();
            var list = new List<Req>();
            // Each comma segment is "<item> <amount> [<perLevel>]". For example, "Wood 10, Stone 4
            // +2" gives Wood 10/0 and Stone 4/2.
            foreach (var seg in s.Split(','))
            {
                var p = Split(seg);
                if (p.Length < 2 || p.Length > 3) throw new FormatException();
                var r = new Req();
                r.Item = p[0];
                r.Amount = (int)Num(p[1]); // (int) of NaN/Inf is UB: Num rejects non-finite
                r.PerLevel = p.Length == 3 ? (int)Num(p[2].TrimStart('+')) : 0;
                // The check runs after the cast truncates. "0.5" becomes 0 and is rejected, while
                // "1.9" becomes 1 and is kept. PerLevel has no lower bound.
                if (r.Amount < 1) throw new FormatException();
                list.Add(r);
            }
            return list;
        }
        private static List<MiningDrop> Drops(string s)
        {
            // <item> <pct> [tier <n>] [water <m>], comma separated; all-or-nothing like Reqs
            if (string.IsNullOrEmpty(s)) throw new FormatException();
            var list = new List<MiningDrop>();
            foreach (var seg in s.Split(','))
            {
                var p = Split(seg);
                // Each segment is item and percent, then key/value pairs, so the token count must
                // be even and at least 2. "CopperOre 25% tier 2 water 10" has 6 tokens and passes,
                // while "CopperOre 25% tier" has 3 and throws.
                if (p.Length < 2 || (p.Length % 2) != 0) throw new FormatException();
                var d = new MiningDrop();
                d.Item = p[0];
                // The trailing '%' is optional, so "25%" and "25" both give 25. The range check
                // then allows 0 through 100 inclusive.
                d.Percent = Num(p[1].TrimEnd('%'));
                if (d.Percent < 0f || d.Percent > 100f) throw new FormatException();
                // Walks the pairs from index 2 in steps of two. A repeated key overwrites the
                // earlier value.
                for (int i = 2; i < p.Length; i += 2)
                {
                    // Keys are matched without regard to case, and any key other than tier or
                    // water throws.
                    var key = p[i].ToLowerInvariant();
                    float v = Num(p[i + 1]);
                    if (key == "tier")
                    {
                        // Tier must be a whole number of at least zero. "2" is kept, while "2.5"
                        // or "-1" throw.
                        if (v < 0f || v != Math.Floor(v)) throw new FormatException();
                        d.Tier = (int)v;
                    }
                    else if (key == "water")
                    {
                        // Water must be above 0 and at most 200. "0" throws and "200" is kept.
                        if (v <= 0f || v > 200f) throw new FormatException();
                        d.NearWater = v;
                    }
                    else throw new FormatException();
                }
                list.Add(d);
            }
            return list;
        }
        /// <summary>
        /// Splits on spaces and tabs and drops empty entries, so "  Wood   10 " gives
        /// ["Wood","10"]. An all-blank segment gives zero tokens, which each caller's length check
        /// rejects.
        /// </summary>
        private static string[] Split(string s) { return s.Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries); }

        /// <summary>
        /// Runs once, before the first use of Balance. The tables it fills are static and shared by
        /// every instance.
        /// </summary>
        static Balance()
        {
            // optional per-server features and the settings that turn each of them off
            OffSwitch = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Matches section names without regard to case, so "Craters" finds this entry. The
            // values are readable text for people and are not parsed here.
            OffSwitch["craters"] = "enabled = false";
            OffSwitch["winter"] = "enabled = false";
            OffSwitch["snow"] = "curve = false";
            OffSwitch["drop_rates"] = "enabled = false";
            OffSwitch["bosses"] = "enabled = false";
            OffSwitch["water"] = "enabled = false";
            OffSwitch["scythe"] = "enabled = false";
            OffSwitch["clock"] = "enabled = false";
            OffSwitch["hoe_tiers"] = "enabled = false";
            OffSwitch["terrain_cost"] = "enabled = false";
            OffSwitch["ocean"] = "enabled = false, icebergs_enabled = false";
            OffSwitch["ship_load"] = "enabled = false";
            OffSwitch["enemy_fire"] = "enabled = false";
            OffSwitch["join_guard"] = "enabled = false";
            OffSwitch["weather"] = "snow_is_dry = false";
            // Some entries name several settings or conditions in parentheses. Each entry is one
            // string that describes how to switch the section off.
            OffSwitch["crops"] = "rain_growth_multiplier = 1, timer_in_days = false, off_crop_speed = 1, greenhouse_pieces = none, no_ashlands_crops = false (and no biome_ lines)";
            OffSwitch["torch"] = "radius = 0, small_radius = 0, held_summer_heat = 0";
            OffSwitch["terrain"] = "ground_health = 0, dig_depth = 8, crater_wall_band = 0 (and no hardness. lines)";
            OffSwitch["stations"] = "build_range = 1, upgrade_distance = 1";
            OffSwitch["creatures"] = "taming_time = 0, breeding_limit = 0";
            OffSwitch["fishnet"] = "sec_per_fish = 0, max_fish = 0, catch_up = true, banned_fish = none";
            OffSwitch["lightkeeper"] = "wood_substitutes = none, wood_fuel_values = none, cover_all_fires = false, no_area_stack = false, keep_open_ownership = false, tar_torch_fuel = false";
            OffSwitch["seasons_look_only"] = "players = none";
            OffSwitch["raids"] = "multiple_raids = false, event_range_mult = 1";
            OffSwitch["raid_ai"] = "breach = false, one_direction = false, faster_paths = false";
            OffSwitch["pickables"] = "no_respawn = none, destroy_small_pickables = false";
            OffSwitch["pieces"] = "ladder_6m = false, doors_category = false, heavy_gate_wood = false, fence_sizes = false, grand_gates = false, beam_67 = false, beams_1m = false";
            OffSwitch["armorstand"] = "cape_always_swaps = false, finish_queue_on_swap = false";
            OffSwitch["warmth"] = "heat_zone_scale = 1 (and no piece lines)";
            OffSwitch["ships"] = "light_intensity_max = 0, lamp_heat = heat, passenger_hud = false, passenger_zoom = false, wind_speed_hud = false";
            OffSwitch["qol"] = "<feature> = false for each feature (harvest_radius, longhouse_pieces, arch_pieces, vanilla_recipes, kingdom_ale_drunk and fun_drinks stay OFF until the file says = true); no_skill_drain_minutes = 0, ward_radius = 0";
            ExtraSections = new[] { "ship_load", "join_guard", "enemy_fire", "ocean", "drop_rates", "bosses", "clock", "water", "terrain_cost", "scythe", "hoe_tiers", "weather", "raids", "pickables", "pieces", "armorstand", "fires", "raid_ai", "map_reveal", "raid_persist", "path_speed", "planbuild", "map_item", "black_cultivator", "cultivator_block", "weapon_sets", "enemy_fire_all", "fire_wear", "hammer_merge", "auto_feed", "portals", "ship_zoom", "star_scaling", "star_home", "ship_wind", "tar_map", "photo_map", "forge", "size_meads", "idol_recipes", "extra_slots", "ships_look_only", "pet_portals", "pet_ships", "climbing" };
            // default greenhouse pieces
            DefaultGreenhousePieces = new[] { "crystal_wall_1x1", "wood_window", "gabro_oriel4m_bal", "crystal_wall_2x2_bal", "crystal_tile_floor_2x2_bal", "gabro_window_glass_3m_bal", "gabro_window1m_bal", "gabro_window2m_bal", "gabro_window_large2m_bal", "gabro_window_round2m_bal", "gabro_window_triangle2m_bal", "blackmarble_Wall_Window_2x2_bal", "stone_window_bal", "wood_frame_window_bal", "wood_frame_window_half_bal", "wood_window2m_bal", "wood_windowiron_bal", "GB_Castle_Glass_Roof_26", "GB_Castle_Glass_Roof_45", "GB_Castle_Glass_Roof_67", "GB_Glass_Door", "GB_Glass_Door_OdinPlus", "GB_Large_Window", "GB_Large_Window_OdinPlus", "GB_StoneWindow", "GB_StoneWindow_OdinPlus", "GB_Stone_Circle_Window", "GB_Stone_RoundWall_Window", "GB_Stone_RoundWall_Window_OP", "GB_WoodWindow", "GB_WoodWindow_OdinPlus", "GB_Wood_Circle_Window", "GB_Wood_RoundWall_Window", "GB_Wood_RoundWall_Window_OP", "rae_bigcrystal_w", "rae_crystal_floorslab", "piece_crystalbeam_25_thin", "piece_crystalbeam_45_thin", "rae_crystal_beam_long", "rae_crystal_beam_short", "rae_crystal_pole_long", "rae_crystal_pole_short", "thin_rae_crystal_beam_1", "thin_rae_crystal_beam_2", "thin_rae_crystal_pole_1", "thin_rae_crystal_pole_2", "stone_window_big", "stone_window_small", "wooden_window_big", "wooden_window_small", "bcw_corewood_window1", "bcw_corewood_windowhalf", "bfp_glasswindow1", "BFP_GlassWindow3", "bfp_window", "bfp_window_half", "bfp_window_quarter" };
            // One named log source is created for the whole type, not one per instance.
            Log = BepInEx.Logging.Logger.CreateLogSource("ZalneNex Balance");
            // = true only: these stay off until the file turns them on
            OptInKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Entries have the form "section.key" and match without regard to case.
            OptInKeys.Add("qol.harvest_radius"); OptInKeys.Add("qol.longhouse_pieces"); OptInKeys.Add("qol.arch_pieces");
            OptInKeys.Add("qol.vanilla_recipes"); OptInKeys.Add("qol.kingdom_ale_drunk"); OptInKeys.Add("qol.fun_drinks");
            OptInSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Unlike OptInKeys, these entries are whole section names with no key part.
            OptInSections.Add("unlock_after"); OptInSections.Add("support_loss"); OptInSections.Add("support_fine_wood"); OptInSections.Add("cleanup");
        }

        /// <summary>
        /// Each collection is created fresh here, so two Balance instances never share a mutable
        /// map or list built in this constructor.
        /// </summary>
        public Balance()
        {
            Blunt = 42f;
            BluntPerLevel = 4f;
            Pierce = 10f;
            PiercePerLevel = 1f;
            Pickaxe = 30f;
            PickaxePerLevel = 4f;
            AnchorRecipe = new List<Req>();
            TorchRadius = 1.5f;
            SmallRadius = 0.5f;
            HeatZoneScale = 1.15f;
            TorchSoundVolume = 1f;
            FireSmoke = 1f;
            TorchSmokeInterval = 24f;
            HeldSummerHeat = 1f;
            StationBuildRange = 1.25f;
            StationUpgradeDistance = 1.25f;
            // Maps built with StringComparer.Ordinal match keys with case sensitivity. Those built
            // with OrdinalIgnoreCase (Craters, Mining, Hardness, SupportLoss, Extra and others)
            // ignore case.
            LightRange = new Dictionary<string, float>(StringComparer.Ordinal);
            LightIntensity = new Dictionary<string, float>(StringComparer.Ordinal);
            Smoke = new Dictionary<string, KeyValuePair<string, string>>(StringComparer.Ordinal);
            Craters = new Dictionary<string, float[]>(StringComparer.OrdinalIgnoreCase);
            CraterSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            FishnetCatchUp = true;
            FishnetBannedFish = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            LightkeeperWoods = new List<string>();
            LightkeeperFuelValues = DefaultLightkeeperFuelValues();
            TarTorchFuel = true;
            TarFuelValue = 2f;
            LightkeeperCoverAllFires = true;
            LightkeeperNoAreaStack = true;
            LightkeeperKeepOwnership = true;
            AutoRepair = true;
            ChestNames = true;
            ChestNameNeedsTool = true;
            BuildSearchByMod = true;
            HarvestRadiusMeters = 1.125f;
            AlwaysKnownPieces = new List<string>();
            WardFreeUse = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            SeasonsLookOnlyPlayers = new HashSet<long>();
            SeasonsKeepBreeding = true;
            ImmersionEnabled = true;
            ImmersionExcludePlayers = new HashSet<long> { 1723951585L, -357758456L };
            DeathSkillLossVanillaPlayers = new HashSet<long>();
            DeathSkillLossNonCombatSkills = new HashSet<string>();
            DeathSkillLossStaminaSkills = new HashSet<string>();
            ShipStormCameraPlayers = new HashSet<long>();
            WardRadiusPlayers = new Dictionary<long, float>();
            BuildingHealth = true;
            SeasonExemptGrowth = 1.4f;
            Extra = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            SeasonExempt = new List<long>();
            ShareMapPins = true;
            TorchRainOut = true;
            TimerInDays = true;
            CropBiomeSpeed = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            CropVanillaGrowth = new List<long>();
            CropVanillaGrowthSpeed = 1f;
            CropNoAshlands = true;
            CropOffSpeed = 0.241f;
            CropWinterWarmSeason = "Fall";
            // The defaults are copied into a new set, so changes to one instance's set leave
            // DefaultGreenhousePieces and other instances untouched. Lookups in the set ignore
            // case.
            CropGreenhousePieces = new HashSet<string>(DefaultGreenhousePieces, StringComparer.OrdinalIgnoreCase);
            WinterBerryBushes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            BerryOtherSeasonScale = 1f;
            RainGrowthMultiplier = 1.5f;
            SnowCurve = true;
            SnowStartCeiling = 0.4f;
            SnowPeakFrom = 11;
            SnowPeakTo = 17;
            SnowBareOn = 20;
            SnowSweep = true;
            SnowFreshClean = true;
            WinterFreeze = true;
            WinterStartDay = 7;
            WinterEndDay = 13;
            WinterColdGrace = 60f;
            WinterFreezeGrace = 60f;
            WinterRestedGraceMultiplier = 2f;
            WinterColdSeconds = 60f;
            DmComboA = 1.43f;
            DmComboB = 1f;
            DmComboC = 1.1f;
            DmSpecial = 1.65f;
            DmChainAfterHit = 0.5f;
            DmMaxTailSpeed = 1.5f;
            ModSettings = new List<string[]>();
            WinterNightMinutes = 8f;
            GroundHealth = 17.5f;
            DigDepth = 8f;
            MaxDig = 2f;
            CraterWallBand = 1f;
            SeamFix = true;
            Hardness = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            DigStonePerSwing = 0.43f;
            StonePerMetreBonus = 0.1f;
            VeinRadius = 30f;
            VeinMultiplier = 2f;
            DistanceMinMultiplier = 0.5f;
            DistanceMaxMultiplier = 1.5f;
            Mining = new Dictionary<string, List<MiningDrop>>(StringComparer.OrdinalIgnoreCase);
            Costs = new Dictionary<string, List<Req>>(StringComparer.Ordinal);
            Health = new Dictionary<string, float>(StringComparer.Ordinal);
            StoneSupport = new List<string>();
            HiddenPieces = new HashSet<string>(StringComparer.Ordinal);
            UnlockAfter = new Dictionary<string, string>(StringComparer.Ordinal);
            Support = new Dictionary<string, WearNTear.MaterialType>(StringComparer.Ordinal);
            SupportLoss = new Dictionary<string, float[]>(StringComparer.OrdinalIgnoreCase);
            SupportFineWood = new HashSet<string>(StringComparer.Ordinal);
            CleanupHashes = new List<int>();
            CountHashes = new List<int>();
            CountMods = new List<string>();
            ShipLightMax = 1.5f;
            ShipLampHeat = "warm";
            ShipPassengerHud = true;
            ShipPassengerZoom = true;
            ShipWindSpeedHud = true;
            Names = new Dictionary<string, string>(StringComparer.Ordinal);
            RaidDrops = new Dictionary<string, Dictionary<string, float>>(StringComparer.OrdinalIgnoreCase);
            Comfort = new Dictionary<string, KeyValuePair<string, int>>(StringComparer.Ordinal);
            Fire = new Dictionary<string, float[]>(StringComparer.Ordinal);
            Warmth = new Dictionary<string, KeyValuePair<string, float>>(StringComparer.Ordinal);
            FuelSystem = new Dictionary<string, KeyValuePair<string, float>>(StringComparer.Ordinal);
            Durability = new Dictionary<string, float[]>(StringComparer.Ordinal);
            Problems = new List<string>();
        }
    }

    // Read access to the extra sections of the balance file.
    public static class BalanceExtra
    {
        // a raw string field, or the fallback when its line is missing or blank
        public static string Str(string section, string key, string fallback)
        {
            Dictionary<string, string> sec;
            string v;
            // Returns the fallback when the section is absent, the key is absent, or the stored
            // value is an empty string. Otherwise it returns the raw text untrimmed.
            return Balance.Current.Extra.TryGetValue(section, out sec) && sec.TryGetValue(key, out v) && v.Length > 0 ? v : fallback;
        }

        // string-list fields: "absent" and "blank" are different answers
        public static string StrList(string section, string key, string fallback)
        {
            Dictionary<string, string> sec;
            string v;
            // Unlike Str, an empty string is returned as it is. A line present but left blank
            // gives "", while a missing line gives the fallback.
            return Balance.Current.Extra.TryGetValue(section, out sec) && sec.TryGetValue(key, out v) && v != null ? v : fallback;
        }

        public static float Num(string section, string key, float fallback)
        {
            float v;
            string s = Str(section, key, null);
            // Reads through Str with a null fallback, so a missing, blank or unparseable value
            // gives the fallback. "2.5" gives 2.5, but "2,5" fails under the invariant culture and
            // gives the fallback.
            return s != null && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }

        public static bool Flag(string section, string key, bool fallback)
        {
            string s = Str(section, key, null);
            // A missing or blank line keeps the default.
            if (s == null) return fallback;
            // The value is lower-cased first, so "TRUE", "Yes" and "On" match the words below.
            // Surrounding spaces are not trimmed, so " true" matches nothing.
            s = s.ToLowerInvariant();
            if (s == "true" || s == "1" || s == "yes" || s == "on") return true;
            if (s == "false" || s == "0" || s == "no" || s == "off") return false;
            return fallback; // an unreadable value keeps the default rather than guessing
        }
    }
}
