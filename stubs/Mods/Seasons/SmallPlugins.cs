// Stand-in for the Seasons mod: its plugin and settings, the calendar state, torch warmth and the summer heat meter.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Seasons
{
    [BepInPlugin("shudnal.Seasons", "Seasons", "1.10.5")]
    public partial class Seasons : BaseUnityPlugin
    {
        public enum Season { Spring = 0, Summer = 1, Fall = 2, Winter = 3 }

        public static SeasonState seasonState;
        public static ConfigEntry<bool> overrideSeason;
        public static ConfigEntry<int> daysInSeason;
        public static ConfigEntry<float> summerHeatTimeToMax;

        private void Awake()
        {
            overrideSeason = Config.Bind("Season - Override", "Override", false, "The season stays as it is.");
            daysInSeason = Config.Bind("Season", "Days in season", 10, "Days each season lasts.");
            summerHeatTimeToMax = Config.Bind("Summer heat", "Time to max", 20f, "Minutes of summer daytime heat that fill the meter.");
            seasonState = new SeasonState();
        }

        // The calendar follows its clock; new zones get their ice; the local player carries the heat meter.
        private void Update()
        {
            if (ZNet.instance == null) { return; }
            seasonState.UpdateState(false, false);
            if (ZoneSystem.instance != null) { SeasonalIceFloes.LayOutNewZones(); }
            Player p = Player.m_localPlayer;
            if (p != null && p.GetComponent<SummerHeatController>() == null) { p.gameObject.AddComponent<SummerHeatController>(); }
        }
    }

    public partial class SeasonState
    {
        private Seasons.Season m_season = (Seasons.Season)(-1);
        private int m_day = 1;

        public double GetTotalSeconds() { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0; }
        public long GetDayLengthInSeconds() { return EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800L; }
        public int GetDaysInSeason() { return GetDaysInSeason(m_season); }
        public int GetDaysInSeason(Seasons.Season season) { return Mathf.Max(1, Seasons.daysInSeason.Value); }
        public Seasons.Season GetCurrentSeason() { return m_season; }
        public int GetCurrentDay() { return m_day; }
        public float DayStartFraction() { return 0.15f; }

        // The day and season from the clock's day count; a new season updates the torches' warmth.
        public void UpdateState(bool timeForSeasonChange, bool forceSeasonChange)
        {
            if (Seasons.overrideSeason.Value && m_season >= 0) { return; }
            long day = (long)(GetTotalSeconds() / GetDayLengthInSeconds());
            int per = GetDaysInSeason(m_season);
            var season = (Seasons.Season)(day / per % 4);
            m_day = (int)(day % per) + 1;
            if (season == m_season && !forceSeasonChange) { return; }
            m_season = season;
            UpdateTorchFireWarmth("Torch");
        }

        // A torch heats its holder in winter only.
        public void UpdateTorchFireWarmth(string prefabName)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            EffectArea area = prefab != null ? prefab.GetComponentInChildren<EffectArea>(true) : null;
            if (area == null) { return; }
            bool heat = m_season == Seasons.Season.Winter;
            area.m_type = heat ? EffectArea.Type.Heat : EffectArea.Type.None;
            area.m_isHeatType = heat;
        }
    }

    // The summer heat meter of the player it sits on.
    public partial class SummerHeatController : MonoBehaviour
    {
        public partial class HeatState
        {
            public bool SeasonHeatWindowActive;
        }

        public HeatState _state = new HeatState();
        public bool _isDaytime;
        public float m_heat;

        private void Update() { UpdateHeat(Time.deltaTime); }

        // Summer days are the heat window.
        public void UpdateHeat(float dt)
        {
            double dayLength = Seasons.seasonState.GetDayLengthInSeconds();
            double fraction = Seasons.seasonState.GetTotalSeconds() % dayLength / dayLength;
            float start = Seasons.seasonState.DayStartFraction();
            _isDaytime = fraction >= start && fraction <= 1f - start;
            _state.SeasonHeatWindowActive = Seasons.seasonState.GetCurrentSeason() == Seasons.Season.Summer;
        }

        public float GetCurrentHeatCap() { return 100f; }
        public void ApplyHeatDelta(float delta, float cap) { m_heat = Mathf.Clamp(m_heat + delta, 0f, cap); }
    }
}
