/*
 * Holds one settings profile as plain public fields grouped by area: weapon damage, lights and
 * smoke, fishnets, fire fuel, crops and seasons, snow and winter cold, digging and mining, piece
 * costs and support, ships, and cleanup of prefab hashes. Static members give shared access. Local
 * builds a profile through LoadLocal on first read and caches it. Current reads Local until
 * another profile is stored in s_current. Case-insensitive static lookup sets, a default fuel
 * table and a fixed config file path are also kept here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;

namespace PrireTo
{
    internal partial class Balance
    {
        public float Blunt, BluntPerLevel;
        public float Pierce, PiercePerLevel;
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
        /// <summary>
        /// Values are float arrays whose length the type does not fix, so each key can carry a
        /// different number of values.
        /// </summary>
        public Dictionary<string, float[]> Craters;
        public Dictionary<string, string> CraterSettings;

        public float FishnetSecondsPerFish;
        public int FishnetMaxFish;
        public bool FishnetCatchUp;
        // Fish ids that never fill into the net.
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
        public float DeathSkillLoss;
        public HashSet<long> DeathSkillLossVanillaPlayers;
        public float DeathSkillLossNonCombat;
        public HashSet<string> DeathSkillLossNonCombatSkills;
        public float DeathSkillLossStamina;
        public HashSet<string> DeathSkillLossStaminaSkills;
        public bool WardLocksDoors;

        public bool WardProtectsTerrain;
        public bool NoFly;
        public bool VanillaRecipes;
        public bool KingdomAleDrunk;
        public bool FunDrinks;
        public List<string> AlwaysKnownPieces;
        public HashSet<string> WardFreeUse;
        public HashSet<long> SeasonsLookOnlyPlayers;
        public bool DepositSupportBelow;
        public bool SeasonsKeepBreeding;
        public bool ImmersionEnabled;
        public HashSet<long> ImmersionExcludePlayers;
        public float WardRadius;
        public Dictionary<long, float> WardRadiusPlayers;
        public bool BuildingHealth;
        public bool RightClickSplit;
        public bool SeasonExemptOwnPickables;
        public float SeasonExemptGrowth;
        public static readonly string[] ExtraSections;
        /// <summary>
        /// Two-level map from a section name to that section's keys and values. Readonly only fixes
        /// the outer dictionary reference, so sections and entries can still be added or removed.
        /// </summary>
        public readonly Dictionary<string, Dictionary<string, string>> Extra;
        /// <summary>
        /// Readonly fixes only the list reference; its entries can still be added and removed.
        /// </summary>
        public readonly List<long> SeasonExempt;

        public bool ShareMapPins;
        public bool TorchRainOut;
        public bool TimerInDays;
        public Dictionary<string, float> CropBiomeSpeed;
        public readonly List<long> CropVanillaGrowth;
        public float CropVanillaGrowthSpeed;
        public bool CropNoAshlands;
        public float CropOffSpeed;
        public string CropWinterWarmSeason;
        public HashSet<string> CropGreenhousePieces;
        /// <summary>
        /// Shared array of prefab names. Readonly stops the field being pointed at a new array, but
        /// any code can overwrite an element in place, and every reader would then see the change.
        /// </summary>
        internal static readonly string[] DefaultGreenhousePieces = { "piece_workbench", "piece_cookingstation", "piece_cookingstation_iron", "piece_forge", "piece_artisanstation", "piece_stonecutter", "piece_magetable", "piece_blackforge", "piece_preptable", "piece_MeadCauldron", "piece_MeadCauldron_large", "piece_windmill", "piece_spinningwheel", "piece_oven", "piece_toolstation", "piece_sharpeningstation", "piece_beehive", "piece_groundtorch_torchbundle" };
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

        public float DmComboA, DmComboB, DmComboC, DmSpecial, DmChainAfterHit, DmMaxTailSpeed;

        /// <summary>
        /// Each entry is its own string array, so rows can differ in length.
        /// </summary>
        public List<string[]> ModSettings;

        public float WinterNightMinutes;

        public float GroundHealth;
        public float DigDepth;
        public float MaxDig;
        public float CraterWallBand;
        public bool SeamFix;
        public Dictionary<string, float> Hardness;
        /// <summary>
        /// Each string key holds its own list, so one key can yield several MiningDrop entries.
        /// </summary>
        public Dictionary<string, List<MiningDrop>> Mining;
        public float DigStonePerSwing;
        public float StonePerMetreBonus;
        public float VeinRadius, VeinMultiplier;
        public float DistanceMinMultiplier;
        public float DistanceMaxMultiplier;

        public Dictionary<string, List<Req>> Costs;
        public Dictionary<string, float> Health;
        public List<string> StoneSupport;
        public HashSet<string> HiddenPieces;

        public Dictionary<string, string> UnlockAfter;
        /// <summary>
        /// Values are the game's WearNTear.MaterialType enum, so each entry can only name a
        /// material type the game defines.
        /// </summary>
        public Dictionary<string, WearNTear.MaterialType> Support;
        public Dictionary<string, float[]> SupportLoss;
        public HashSet<string> SupportFineWood;
        public int RetiredCleanupLines;
        // [cleanup] (opt-in, hosting server only): prefab hashes removed, hashes and mods counted, and
        // whether a local host runs it too.
        public List<int> CleanupHashes;
        public List<int> CountHashes;
        public List<string> CountMods;
        public bool CleanupLocalHost;

        public float ShipLightMax;
        public string ShipLampHeat;
        public bool ShipPassengerHud;
        public bool ShipPassengerZoom;
        public bool ShipWindSpeedHud;
        public bool ShipPlayerDamage;
        public HashSet<long> ShipStormCameraPlayers;

        public Dictionary<string, string> Names;
        public Dictionary<string, Dictionary<string, float>> RaidDrops;

        public Dictionary<string, KeyValuePair<string, int>> Comfort;

        public Dictionary<string, float[]> Fire;
        public Dictionary<string, KeyValuePair<string, float>> Warmth;
        public Dictionary<string, KeyValuePair<string, float>> FuelSystem;
        public Dictionary<string, float[]> Durability;

        public List<string> Problems;
        public string Text;
        public string Source;

        /// <summary>
        /// Recomputed on every read by joining BepInEx's config folder with a fixed file name, so
        /// it follows Paths.ConfigPath rather than capturing it once.
        /// </summary>
        public static string FilePath { get { return Path.Combine(Paths.ConfigPath, "QuanoVel.balance.txt"); } }
        /// <summary>
        /// Builds a new dictionary on each call, so a caller that edits its copy leaves later
        /// defaults untouched. The OrdinalIgnoreCase comparer means a lookup of "wood" or "WOOD"
        /// finds the Wood entry and returns 1.
        /// </summary>
        internal static Dictionary<string, float> DefaultLightkeeperFuelValues() { var r = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase); r["FineWood"] = 0.75f; r["Wood"] = 1f; r["RoundLog"] = 1.5f; r["ElderBark"] = 1.75f; r["YggdrasilWood"] = 2f; r["Blackwood"] = 2.25f; return r; }


        /// <summary>
        /// Created once when the type initialises and shared by every instance and static method;
        /// its source name labels each log line it writes.
        /// </summary>
        internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("ZalneNex.Balance");

        // Local client config profile; loaded once.
        static Balance s_local;
        /// <summary>
        /// The first read calls LoadLocal and stores the result, and later reads return that same
        /// instance. If LoadLocal returned null, the next read would call it again, because ?? only
        /// keeps a non-null value.
        /// </summary>
        public static Balance Local { get { return s_local ?? (s_local = LoadLocal()); } }

        // The active settings; falls back to the local profile until one is set.
        static Balance s_current;
        /// <summary>
        /// On first read with nothing stored, s_current is set to the very Local instance, not a
        /// copy. Until s_current is replaced, changes made through Current show up in Local and the
        /// reverse.
        /// </summary>
        public static Balance Current { get { return s_current ?? (s_current = Local); } }

        /// <summary>
        /// Static and shared by all profiles. Keys compare ordinally without case, so "Fire" and
        /// "fire" address one entry.
        /// </summary>
        static readonly Dictionary<string, string> OffSwitch = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Static flag, false until set, held once for the type rather than per profile.
        /// </summary>
        static bool s_serverApplied;

        /// <summary>
        /// Both sets are static, shared by all profiles, and ignore case when checking membership.
        /// Readonly keeps the set references fixed but not their contents.
        /// </summary>
        internal static readonly HashSet<string> OptInSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal static readonly HashSet<string> OptInKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    }
}
