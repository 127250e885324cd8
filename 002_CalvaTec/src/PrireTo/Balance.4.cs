/*
 * Holds one set of mod settings as public fields, with static access points that share a single
 * instance. Local builds its instance on the first read by calling LoadLocal and caches it in
 * s_local. Current returns s_current, and until something assigns that field it falls back to
 * Local and caches that same object. FilePath places the settings file under the BepInEx config
 * folder, Log gives one shared logger, OffSwitch pairs setting keys with values, and
 * DefaultLightkeeperFuelValues hands out a fresh table of fuel values per wood.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace PrireTo
{
    internal partial class Balance
    {
        /// <summary>
        /// Instance fields without an initializer start at 0, false or null until something assigns
        /// them. Collection-typed fields here, such as AnchorRecipe or LightRange, therefore stay
        /// null rather than empty, unlike the initialized collections further down.
        /// </summary>
        public float Blunt;
        public float BluntPerLevel;
        public float Pierce;
        public float PiercePerLevel;
        public float Pickaxe;
        public float PickaxePerLevel;
        public bool HasAnchorStats;
        public List<Req> AnchorRecipe;
        public float TorchRadius;
        public float SmallRadius;
        public float HeatZoneScale;
        public float TorchSoundVolume;
        public float FireSmoke;
        public float TorchSmokeInterval;
        public float HeldSummerHeat;
        public float StationBuildRange;
        public float StationUpgradeDistance;
        public Dictionary<string, float> LightRange;
        public Dictionary<string, float> LightIntensity;
        public Dictionary<string, KeyValuePair<string, string>> Smoke;
        public Dictionary<string, float[]> Craters;
        public Dictionary<string, string> CraterSettings;
        public float FishnetSecondsPerFish;
        public int FishnetMaxFish;
        public bool FishnetCatchUp;
        public HashSet<string> FishnetBannedFish;
        public List<string> LightkeeperWoods;
        public Dictionary<string, float> LightkeeperFuelValues;
        public bool TarTorchFuel;
        public float TarFuelValue;
        public bool LightkeeperCoverAllFires;
        public bool LightkeeperNoAreaStack;
        public bool LightkeeperKeepOwnership;
        public float TamingTime;
        public int BreedingLimit;
        public bool AutoRepair;
        public bool ChestNames;
        public bool ChestNameNeedsTool;
        public bool BuildSearchByMod;
        public bool OctagonRoofs;
        public bool LonghousePieces;
        public bool ArchPieces;
        public bool HarvestRadius;
        public float HarvestRadiusMeters;
        public float NoSkillDrainMinutes;
        public bool WardLocksDoors;
        public bool WardProtectsTerrain;
        public bool NoFly;
        public bool VanillaRecipes;
        public bool KingdomAleDrunk;
        public bool FunDrinks;
        public List<string> AlwaysKnownPieces;
        public HashSet<string> WardFreeUse;
        public HashSet<long> SeasonsLookOnlyPlayers;
        public bool SeasonsKeepBreeding;
        public bool ImmersionEnabled;
        public HashSet<long> ImmersionExcludePlayers;
        public float WardRadius;
        public Dictionary<long, float> WardRadiusPlayers;
        public bool BuildingHealth;
        public bool SeasonExemptOwnPickables;
        public float SeasonExemptGrowth;
        /// <summary>
        /// ExtraSections is static, so all instances share it; it holds the single section name
        /// "Images". In Extra, outer lookups ignore case, so "images" and "Images" reach the same
        /// inner dictionary, while each inner dictionary compares keys by whatever comparer it was
        /// built with.
        /// </summary>
        public static readonly string[] ExtraSections = {"Images"};
        public readonly Dictionary<string, Dictionary<string, string>> Extra =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Readonly fixes only the list reference, so entries can still be added or removed. The
        /// list starts empty for every new instance.
        /// </summary>
        public readonly List<long> SeasonExempt = new List<long>();
        public bool ShareMapPins;
        public bool TorchRainOut;
        public bool TimerInDays;
        public Dictionary<string, float> CropBiomeSpeed;
        public readonly List<long> CropVanillaGrowth = new List<long>();
        public float CropVanillaGrowthSpeed;
        public bool CropNoAshlands;
        public float CropOffSpeed;
        public string CropWinterWarmSeason;
        public HashSet<string> CropGreenhousePieces;
        /// <summary>
        /// Static and shared by all instances, this array is a two-name greenhouse piece list kept
        /// apart from the per-instance CropGreenhousePieces set.
        /// </summary>
        internal static readonly string[] DefaultGreenhousePieces = {"greenhouse_roof", "greenhouse_hatch"};
        public float WinterBerrySpeed;
        public HashSet<string> WinterBerryBushes;
        public float BerryOtherSeasonScale;
        public float RainGrowthMultiplier;
        public bool SnowCurve;
        public float SnowStartCeiling;
        public int SnowPeakFrom;
        public int SnowPeakTo;
        public int SnowBareOn;
        public bool SnowSweep;
        public bool SnowFreshClean;
        public bool WinterFreeze;
        public int WinterStartDay;
        public int WinterEndDay;
        public float WinterColdGrace;
        public float WinterFreezeGrace;
        public float WinterRestedGraceMultiplier;
        public float WinterColdSeconds;
        public float DmComboA;
        public float DmComboB;
        public float DmComboC;
        public float DmSpecial;
        public float DmChainAfterHit;
        public float DmMaxTailSpeed;
        public List<string[]> ModSettings;
        public float WinterNightMinutes;
        public float GroundHealth;
        public float DigDepth;
        public float MaxDig;
        public float CraterWallBand;
        public bool SeamFix;
        public Dictionary<string, float> Hardness;
        public float DigStonePerSwing;
        public float StonePerMetreBonus;
        public float VeinRadius;
        public float VeinMultiplier;
        public float DistanceMinMultiplier;
        public float DistanceMaxMultiplier;
        public Dictionary<string, List<MiningDrop>> Mining;
        public Dictionary<string, List<Req>> Costs;
        /// <summary>
        /// These four start empty rather than null. HiddenPieces and UnlockAfter ignore case, while
        /// Health and StoneSupport use the default case-sensitive comparison, so "Stone" and
        /// "stone" are separate keys there.
        /// </summary>
        public Dictionary<string, float> Health = new Dictionary<string, float>();
        public List<string> StoneSupport = new List<string>();
        public HashSet<string> HiddenPieces = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> UnlockAfter = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, WearNTear.MaterialType> Support;
        public Dictionary<string, float[]> SupportLoss;
        public HashSet<string> SupportFineWood;
        public int RetiredCleanupLines;
        public float ShipLightMax;
        public string ShipLampHeat;
        public bool ShipPassengerHud;
        public bool ShipPassengerZoom;
        public bool ShipWindSpeedHud;
        public Dictionary<string, string> Names;
        public Dictionary<string, Dictionary<string, float>> RaidDrops;
        public Dictionary<string, KeyValuePair<string, int>> Comfort;
        public Dictionary<string, float[]> Fire;
        public Dictionary<string, KeyValuePair<string, float>> Warmth;
        public Dictionary<string, KeyValuePair<string, float>> FuelSystem;
        public Dictionary<string, float[]> Durability;
        /// <summary>
        /// Problems starts as an empty list, Text as an empty string, and Source as "Local" on
        /// every new instance.
        /// </summary>
        public List<string> Problems = new List<string>();
        public string Text = "";
        public string Source = "Local";

        /// <summary>
        /// Created once, during static initialization of the class, and shared by every instance
        /// and static member.
        /// </summary>
        internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("ZalneNex Tweaks");
        /// <summary>
        /// Static caches behind Local and Current. Both are null until the first read of the
        /// matching property.
        /// </summary>
        private static Balance s_local;
        private static Balance s_current;

        /// <summary>
        /// Recomputed on every read from Paths.ConfigPath, so it follows that path's current value.
        /// </summary>
        public static string FilePath => Path.Combine(Paths.ConfigPath, "QuanoVel.balance.txt");

        public static Balance Local
        {
            // Only the first read calls LoadLocal. Later reads return the same cached object
            // without reloading, even if the file on disk has changed.
            get
            {
                if (s_local == null) s_local = LoadLocal();
                return s_local;
            }
        }

        public static Balance Current
        {
            // Reading Current before Local still triggers LoadLocal through Local. While nothing
            // has assigned s_current, Current and Local return one object, so a change made
            // through one is seen through the other.
            get
            {
                if (s_current == null) s_current = Local;
                return s_current;
            }
        }

        /// <summary>
        /// Holds 19 keys, each paired with "off", "1.0" or "0". Lookups use the default
        /// case-sensitive comparer, unlike Extra. A duplicate key in this initializer would throw
        /// during static initialization, which would make the whole class unusable.
        /// </summary>
        private static readonly Dictionary<string, string> OffSwitch = new Dictionary<string, string>
        {
            { "AreaRefuelChestCoversAllFires", "off" },
            { "AreaRefuelFiresNeverAddUp", "off" },
            { "AreaRelightCommand", "off" },
            { "BreedingLimit", "off" },
            { "ChestNameNeedsTool", "off" },
            { "ChestNames", "off" },
            { "CropNoAshlands", "off" },
            { "CropOffSpeed", "1.0" },
            { "CropStateEveryMinutes", "0" },
            { "CropVanillaGrowth", "off" },
            { "CropVanillaGrowthSpeed", "1.0" },
            { "CropWinterWarmSeason", "off" },
            { "FunDrinks", "off" },
            { "KingdomAleDrunk", "off" },
            { "NoSkillDrainMinutes", "0" },
            { "ShareMapPins", "off" },
            { "TarFuelValue", "0" },
            { "TarTorchFuel", "off" },
            { "TorchRainOut", "off" },
        };

        /// <summary>
        /// Static, so it is shared across instances, and false until assigned.
        /// </summary>
        private static bool s_serverApplied;

        /// <summary>
        /// No initializer is given here. Because both fields are static readonly, only a static
        /// initializer or static constructor can set them; otherwise they stay null.
        /// </summary>
        internal static readonly HashSet<string> OptInSections;
        internal static readonly HashSet<string> OptInKeys;

        /// <summary>
        /// Builds a new dictionary on every call, so a caller may edit its copy without touching
        /// anyone else's. Keys ignore case: looking up "blackwood" returns 2.25 and "wood" returns
        /// 1, while a name not listed is simply absent.
        /// </summary>
        internal static Dictionary<string, float> DefaultLightkeeperFuelValues()
        {
            var d = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            d["FineWood"] = 0.75f;
            d["Wood"] = 1f;
            d["RoundLog"] = 1.5f;
            d["ElderBark"] = 1.75f;
            d["YggdrasilWood"] = 2f;
            d["Blackwood"] = 2.25f;
            return d;
        }
    }
}
