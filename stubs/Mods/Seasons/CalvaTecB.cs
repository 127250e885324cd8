// Stand-in for the Seasons mod's plant growth: seconds to grow, the seasonal multiplier, the winter perish check and its heat and position rules.
using UnityEngine;

namespace Seasons
{
    public partial class Seasons
    {
        // A fire's heat (an EffectArea of heat type) protects a plant from the cold.
        public static bool ProtectedWithHeat(Vector3 position) { return EffectArea.IsPointInsideArea(position, EffectArea.Type.Heat) != null; }
        public static bool ControlPlantGrowth(GameObject gameObject) { return gameObject != null && (gameObject.GetComponent<Plant>() != null || gameObject.GetComponent<Pickable>() != null); }
    }

    public partial class SeasonState
    {
        // Winter stops growth; the other seasons grow at the game's own speed.
        public double GetSecondsLeftWithSeasonalMultiplier(double secondsLeft)
        {
            return m_season == Seasons.Season.Winter ? double.PositiveInfinity : secondsLeft;
        }
    }

    public static partial class SeasonStatePatches
    {
        // In winter a plant that is not warmed by a fire perishes.
        public static partial class Pickable_UpdateHealth_PlantsPerishInWinter
        {
            public static void Postfix(Plant __instance)
            {
                if (__instance == null || Seasons.seasonState == null || Seasons.seasonState.GetCurrentSeason() != Seasons.Season.Winter) { return; }
                if (!Seasons.ProtectedWithHeat(__instance.transform.position)) { __instance.m_status = Plant.Status.TooCold; }
            }
        }
    }
}
