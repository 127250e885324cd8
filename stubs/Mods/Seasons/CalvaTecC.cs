// Stand-in for the Seasons members that CalvaTec part C reaches: the season multipliers and gameplay flags, protected
// and ignored positions, respawn and growth times, the season status effect, the summer heat, tree variants, ice and perishing.
using System.Collections.Generic;
using UnityEngine;

namespace Seasons
{
    public partial class Seasons
    {
        // Pieces and plants in a protected or ignored position keep their vanilla behaviour.
        public static readonly List<Vector3> m_protected = new List<Vector3>();
        public static bool IsProtectedPosition(Vector3 position) { return m_protected.Exists(p => Utils.DistanceXZ(p, position) < 1f); }
        public static bool IsIgnoredPosition(Vector3 position) { return IsProtectedPosition(position); }
    }

    public partial class SeasonState
    {
        // One table of gameplay multipliers a season: growth, food and stamina, wood and meat yields.
        private static readonly float[] s_growth = { 1.25f, 1f, 0.75f, 0f };
        private static readonly float[] s_drain = { 1f, 1f, 1f, 1.25f };

        // The seasons run once the world's state is there.
        public static bool IsActive { get { return Seasons.seasonState != null; } }

        private int Index { get { return Mathf.Max(0, (int)GetCurrentSeason()); } }
        public float GetPlantsGrowthMultiplier() { return s_growth[Index]; }
        public float GetPlantsGrowthMultiplier(Seasons.Season season) { return s_growth[Mathf.Max(0, (int)season)]; }
        public float GetBeehiveProductionMultiplier() { return s_growth[Index]; }
        public float GetSapCollectingSpeedMultiplier() { return s_growth[Index]; }
        public float GetWoodFromTreesMultiplier() { return 1f; }
        public float GetMeatFromAnimalsMultiplier() { return 1f; }
        public float GetFoodDrainMultiplier() { return s_drain[Index]; }
        public float GetStaminaDrainMultiplier() { return s_drain[Index]; }
        public float GetRestedBuffDurationMultiplier() { return 1f / s_drain[Index]; }
        public float GetFireplaceDrainMultiplier() { return s_drain[Index]; }
        public float GetTorchDurabilityDrain() { return 0.1f * s_drain[Index]; }
        public float GetLivestockProcreationMultiplier() { return s_growth[Index]; }
        public float GetWindIntensityMultiplier() { return s_drain[Index]; }
        public float GetTreesReqrowthChance() { return s_growth[Index]; }
        public float GetWaterSurfaceFreezeStatus() { return GetCurrentSeason() == Seasons.Season.Winter ? 1f : 0f; }
        public bool GetRainProtection() { return GetCurrentSeason() == Seasons.Season.Winter; }
        public bool GetOverheatIn2WarmClothes() { return GetCurrentSeason() == Seasons.Season.Summer; }
        public bool GetTorchAsFiresource() { return GetCurrentSeason() == Seasons.Season.Winter; }

        // The calendar: world days from the clock, each season GetDaysInSeason days long.
        public int GetWorldDay(double seconds) { return (int)(seconds / GetDayLengthInSeconds()); }
        public int GetCurrentWorldDay() { return GetWorldDay(GetTotalSeconds()); }
        public Seasons.Season GetSeason(int worldDay) { return (Seasons.Season)(worldDay / GetDaysInSeason() % 4); }
        public int GetDayInSeason(int worldDay) { return worldDay % GetDaysInSeason() + 1; }
        public double GetStartOfCurrentSeason() { return (GetCurrentWorldDay() - GetDayInSeason(GetCurrentWorldDay()) + 1) * (double)GetDayLengthInSeconds(); }
        public bool IsPendingSeasonChange() { return false; }
        public float GetDayFractionForSeasonChange() { return DayStartFraction(); }
        public Seasons.Season GetPreviousSeason(Seasons.Season season) { return (Seasons.Season)(((int)season + 3) % 4); }
        public Seasons.Season GetNextSeason(Seasons.Season season) { return (Seasons.Season)(((int)season + 1) % 4); }
        public double GetSecondsInSeason(Seasons.Season season) { return GetDaysInSeason(season) * (double)GetDayLengthInSeconds(); }

        // Respawn and growth take longer as the season's growth multiplier falls; none in winter.
        public double GetSecondsToRespawnPickable(Pickable pickable)
        {
            float m = GetPlantsGrowthMultiplier(GetCurrentSeason());
            return m <= 0f ? double.PositiveInfinity : pickable.m_respawnTimeMinutes * 60.0 / m;
        }

        public double GetSecondsToGrowPlant(Plant plant)
        {
            float m = GetPlantsGrowthMultiplier();
            return m <= 0f ? double.PositiveInfinity : plant.GetGrowTime() / m - plant.TimeSincePlanted();
        }

        public void UpdateTorchesFireWarmth() { UpdateTorchFireWarmth("Torch"); }
    }

    // The season's own status effect: its stats come from the season.
    public partial class SE_Season : StatusEffect
    {
        public sealed class SeasonStats
        {
            public float m_staminaRegen = 1f;
            public void SetStatusEffectStats(StatusEffect se) { if (se is SE_Season s) { s.m_stats = this; } }
        }

        public static SeasonStats emptyStats = new SeasonStats();
        public SeasonStats m_stats = new SeasonStats();

        public override void Setup(Character character)
        {
            base.Setup(character);
            m_stats = new SeasonStats { m_staminaRegen = Seasons.seasonState != null ? 1f / Mathf.Max(0.01f, Seasons.seasonState.GetStaminaDrainMultiplier()) : 1f };
        }
    }

    public partial class SummerHeatController
    {
        public static SummerHeatController EnsureForPlayer(Player player)
        {
            if (player == null) { return null; }
            return player.GetComponent<SummerHeatController>() ?? player.gameObject.AddComponent<SummerHeatController>();
        }
    }

    public static partial class SeasonStatePatches
    {
        public static class Player_UpdateEnvStatusEffects_ColdStatus
        {
            public static bool removeFrostResistanceFromArmor;
        }
    }

    public static partial class EnvManPatches
    {
        public static class EnvMan_CalculateFreezing_SwimmingInWinterIsFreezing
        {
            // Swimming in winter water freezes.
            public static void Postfix(EnvMan __instance, ref bool __result)
            {
                Player p = Player.m_localPlayer;
                if (p != null && Seasons.seasonState != null && Seasons.seasonState.GetCurrentSeason() == Seasons.Season.Winter && p.transform.position.y < ZoneSystem.instance.m_waterLevel) { __result = true; }
            }
        }
    }

    public static partial class SeasonalIceFloes
    {
        public static bool PlacementSeason() { return Seasons.seasonState != null && Seasons.seasonState.GetCurrentSeason() == Seasons.Season.Winter; }
    }

    public static partial class ControlledComponentsExtentions
    {
        // A winter bush freezes and its fruit perishes.
        public static bool CheckForPerishInWinter(this Pickable pickable)
        {
            bool winter = Seasons.seasonState != null && Seasons.seasonState.GetCurrentSeason() == Seasons.Season.Winter;
            if (winter) { SetFreezing(pickable, true); }
            return winter;
        }

        // A pickable at an ignored spot is left to the game.
        public static bool IsIgnored(this Pickable pickable) { return Seasons.IsIgnoredPosition(pickable.transform.position); }

        public static void SetFreezing(this Pickable pickable, bool freezing) { pickable.m_picked = freezing || pickable.m_picked; }
    }

    public partial class ZoneSystemVariantController : MonoBehaviour
    {
        public static int m_waterUpdates;
        public static void UpdateWaterState() { m_waterUpdates++; }
    }

    // Keeps each tree's seasonal look; reverts it for trees that leave the season.
    public partial class PrefabVariantController : MonoBehaviour
    {
        public static PrefabVariantController instance { get; private set; }
        public Dictionary<GameObject, PrefabController> m_prefabVariants = new Dictionary<GameObject, PrefabController>();

        public static void AddControllerTo(GameObject gameObject, bool checkLocation, ZNetView netView, WearNTear wnt, string prefabName, MeshRenderer renderer)
        {
            if (instance == null) { instance = new GameObject("PrefabVariantController").AddComponent<PrefabVariantController>(); }
            if (!instance.m_prefabVariants.ContainsKey(gameObject)) { instance.m_prefabVariants[gameObject] = gameObject.AddComponent<PrefabController>(); }
        }
    }

    public partial class PrefabController : MonoBehaviour
    {
        public bool m_reverted;
        public int m_colorUpdates;
        public void RevertState() { m_reverted = true; }
        public void RemoveFromPrefabList() { PrefabVariantController.instance?.m_prefabVariants.Remove(gameObject); }
        public void UpdateColors() { m_reverted = false; m_colorUpdates++; }
    }
}
