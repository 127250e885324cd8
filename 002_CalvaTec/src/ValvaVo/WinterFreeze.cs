using System;
using System.Diagnostics;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using PrireTo;

namespace ValvaVo
{
[BepInDependency("shudnal.Seasons", BepInDependency.DependencyFlags.SoftDependency)]
[BepInPlugin(GUID, NAME, VERSION)]
public class WinterFreezePlugin : BaseUnityPlugin
{
    public const string GUID = "zalnenex.winterfreeze";
    public const string NAME = "Winter Freeze";
    public const string VERSION = "1.2.1";
    internal const string SeasonsGUID = "shudnal.Seasons";
    internal static BepInEx.Logging.ManualLogSource Log;

    void Awake()
    {
        // The time is logged even when start-up throws, through the finally block.
        var stopwatch = Stopwatch.StartNew();
        try { AwakeBody(); }
        finally { Logger.LogInfo("start-up took " + stopwatch.ElapsedMilliseconds + " ms"); }
    }

    void AwakeBody()
    {
        Log = Logger;
        if (Kill.Off(GUID, Logger)) { enabled = false; return; }
        // Without Seasons there is no winter - do nothing.
        if (!Chainloader.PluginInfos.ContainsKey(SeasonsGUID))
        {
            Log.LogInfo(NAME + " " + VERSION + ": Seasons not installed - nothing to do.");
            return;
        }
        // If the season and day can't be read, no patches are applied and winter Freezing stays
        // off.
        if (!SeasonReader.Init()) return;

        var harmony = new Harmony(GUID);
        var report = new HookReport(Logger, NAME);
        report.Patch(harmony, typeof(Player_UpdateEnvStatusEffects_Winter));
        report.Patch(harmony, typeof(SEMan_RemoveStatusEffect_Winter));
        report.Patch(harmony, typeof(SEMan_AddStatusEffect_Winter));
        report.Summary();
        Log.LogInfo(NAME + " " + VERSION + " loaded: winter Freezing (numbers from [winter] in the balance file).");
    }
}

// Seasons is optional: it is declared as a soft dependency, so it is read by name
// through reflection and the values are cached for a second at a time.
static class SeasonReader
{
    static FieldInfo s_state;
    static MethodInfo s_season, s_day, s_dayStart;
    static float s_nextRead;
    static int s_season0 = -1, s_day0;
    static float s_dayStart0 = 0.15f;

    internal static bool Init()
    {
        var seasonsType = AccessTools.TypeByName("Seasons.Seasons");
        var stateType = AccessTools.TypeByName("Seasons.SeasonState");
        s_state = seasonsType != null ? AccessTools.Field(seasonsType, "seasonState") : null;
        s_season = stateType != null ? AccessTools.Method(stateType, "GetCurrentSeason", Type.EmptyTypes) : null;
        s_day = stateType != null ? AccessTools.Method(stateType, "GetCurrentDay", Type.EmptyTypes) : null;
        s_dayStart = stateType != null ? AccessTools.Method(stateType, "DayStartFraction", Type.EmptyTypes) : null;
        if (s_state == null || s_season == null || s_day == null)
        {
            WinterFreezePlugin.Log.LogWarning(
                "This Seasons version doesn't expose the season and day - winter Freezing off.");
            return false;
        }
        if (s_dayStart == null)
            WinterFreezePlugin.Log.LogWarning(
                "Seasons night length not found - the night rule assumes a vanilla night.");
        return true;
    }

    // season is -1 when Seasons' state isn't loaded yet
    internal static bool Read(out int season, out int day, out float dayStart)
    {
        // Seasons is asked at most once a second of unscaled time, so pausing or time scaling
        // doesn't change the rate.
        if (Time.unscaledTime >= s_nextRead)
        {
            s_nextRead = Time.unscaledTime + 1f;
            // A failed or empty read leaves season at -1, so winter is off until a later read
            // works.
            s_season0 = -1;
            try
            {
                var state = s_state.GetValue(null);
                if (state != null && EnvMan.instance != null)
                {
                    s_season0 = Convert.ToInt32(s_season.Invoke(state, null));
                    s_day0 = Convert.ToInt32(s_day.Invoke(state, null));
                    // 0.15 is used as the night length whenever Seasons doesn't provide it.
                    s_dayStart0 = s_dayStart != null ? Convert.ToSingle(s_dayStart.Invoke(state, null)) : 0.15f;
                }
            }
            catch (Exception ex) { Quiet.Once("WinterFreeze: SeasonReader.Read", ex); s_season0 = -1; }
        }
        season = s_season0;
        day = s_day0;
        dayStart = s_dayStart0;
        return s_season0 >= 0;
    }
}

// In winter, exposure to freezing weather, cold or wetness first runs a grace
// period and then forces Freezing or Cold on the local player and takes Resting
// away. A placed warm area, a fire under a roof or a fire on a ship clears it,
// and fire resistance takes the weather part out.
[HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects")]
static class Player_UpdateEnvStatusEffects_Winter
{
    const int Winter = 3;

    internal const int ModeNone = 0, ModeFreezing = 1, ModeCold = 2, ModeNoRest = 3,
        ModeGrace = 4, ModeShip = 5;

    // Set in Prefix for the local player and applied in Postfix; while set, the
    // SEMan patches below keep vanilla from undoing the chosen mode. The
    // Finalizer resets it on every exit, including an exception.
    internal static bool s_hold;
    internal static SEMan s_holdMan;
    internal static int s_mode;
    static float s_coldTimer, s_freezeTimer, s_exposure;
    static bool s_grace, s_coldPhase, s_shipWarm;
    // Exposure restarts when the local player changes, e.g. after a re-login.
    static Player s_lastPlayer;
    internal static bool s_lookOnlySkipped;
    internal static bool s_isWinter;

    /// <summary>
    /// Runs after Seasons' own patch on the same method, so the mode chosen here is based on its
    /// effects.
    /// </summary>
    [HarmonyAfter("shudnal.Seasons")]
    static void Prefix(Player __instance, float dt, float ___m_nearFireTimer)
    {
        // The hold is cleared for every player first, so a remote player's update never sees the
        // local player's mode.
        s_hold = false;
        s_holdMan = null;
        s_mode = ModeNone;
        s_lookOnlySkipped = false;
        if (__instance != Player.m_localPlayer) return;
        // look without the rules: vanilla decides alone
        if (CalvaTec.SeasonsLookOnly.Active) { s_lookOnlySkipped = true; return; }
        // exempt players keep vanilla behaviour
        if (CalvaTec.SeasonExempt.LocalExempt) return;

        if (__instance != s_lastPlayer)
        {
            s_lastPlayer = __instance;
            s_exposure = 0f;
            s_coldTimer = 0f;
            s_freezeTimer = 0f;
        }

        string why = Decide(__instance, dt, ___m_nearFireTimer);
        // The fire counts as warm only when the near-fire timer, counted on by dt, stays under
        // 0.25 s.
        bool fireWarm = ___m_nearFireTimer + dt < 0.25f;
        bool sheltered = __instance.InShelter();
        // Under a roof with no fire, a Freezing verdict is weakened to Cold.
        if (why.Length > 0) s_mode = sheltered && !fireWarm ? ModeCold : ModeFreezing;
        else if (s_shipWarm) s_mode = ModeShip;
        else if (s_grace) s_mode = ModeGrace;
        else if (s_coldPhase) s_mode = ModeCold;
        else if (s_isWinter && __instance.GetStandingOnShip() == null &&
            (!sheltered || !fireWarm)) s_mode = ModeNoRest;

        if (s_mode != ModeNone)
        {
            s_hold = true;
            s_holdMan = __instance.GetSEMan();
        }

        if (s_mode == ModeCold && why.Length > 0) why = "cold only (roof, no fire): " + why;
        string reason = why.Length > 0 ? "Freezing (" + why + ")" : s_mode == ModeGrace ? "grace"
            : s_mode == ModeCold ? "Cold" : s_mode == ModeShip ? "ship lamp" : "off";
        // A line is logged only when the reason changes, not every frame.
        if (reason != s_lastReason)
        {
            WinterFreezePlugin.Log.LogInfo("Winter cold: " + reason);
            s_lastReason = reason;
        }
    }

    // Applies the mode chosen in Prefix after vanilla has set its own effects.
    static void Postfix(Player __instance)
    {
        // Clearing the hold before adding effects lets this postfix's own changes through the
        // SEMan patches.
        if (!s_hold || __instance != Player.m_localPlayer || s_holdMan == null) return;
        var man = s_holdMan;
        s_hold = false;
        // Resting is taken away in every held mode except on a warm ship.
        if (s_mode != ModeShip)
            man.RemoveStatusEffect(SEMan.s_statusEffectResting, false);
        if (s_mode == ModeFreezing)
        {
            man.RemoveStatusEffect(SEMan.s_statusEffectCold, true);
            man.AddStatusEffect(SEMan.s_statusEffectFreezing, false, 0, 0f, -1);
            return;
        }
        if (s_mode == ModeGrace || s_mode == ModeShip)
        {
            man.RemoveStatusEffect(SEMan.s_statusEffectCold, true);
            man.RemoveStatusEffect(SEMan.s_statusEffectFreezing, true);
            return;
        }
        if (s_mode == ModeCold)
        {
            man.RemoveStatusEffect(SEMan.s_statusEffectFreezing, true);
            man.AddStatusEffect(SEMan.s_statusEffectCold, false, 0, 0f, -1);
        }
    }

    // Runs whether UpdateEnvStatusEffects returned normally or threw.
    static void Finalizer()
    {
        s_hold = false;
        s_holdMan = null;
        s_mode = ModeNone;
    }

    // True inside a warm cozy area; an area the player is carrying doesn't count.
    static bool InPlacedWarmZone(Player p)
    {
        // The layer mask is looked up once; -1 marks it as not yet looked up.
        if (s_mask < 0) // character_trigger
            s_mask = LayerMask.GetMask("character_trigger");
        // Hits past the 64-slot buffer are not seen.
        for (int n = Physics.OverlapSphereNonAlloc(p.transform.position, 1f, s_hits, s_mask), i = 0; i < n; i++)
        {
            var area = s_hits[i] != null ? s_hits[i].GetComponent<EffectArea>() : null;
            if (area != null && (area.m_type & EffectArea.Type.WarmCozyArea) != 0 &&
                !GalraDex.HeldItem.IsHeld(p, area.transform)) return true;
        }
        return false;
    }

    // Resistant in any degree.
    static bool Resists(HitData.DamageModifier m)
    {
        switch (m)
        {
            case HitData.DamageModifier.Resistant:
            case HitData.DamageModifier.VeryResistant:
            case HitData.DamageModifier.SlightlyResistant:
                return true;
            default:
                return false;
        }
    }

    static string Decide(Player p, float dt, float nearFireTimer)
    {
        var b = Balance.Current;

        int season = 0; int day = 0; float dayStart = 0f;
        s_grace = false;
        s_coldPhase = false;
        s_shipWarm = false;
        // Day 0 of winter doesn't count; the rule starts on day 1.
        s_isWinter = b.WinterFreeze && SeasonReader.Read(out season, out day, out dayStart) &&
            season == Winter && day >= 1;
        if (!s_isWinter)
        {
            s_coldTimer = 0f;
            s_freezeTimer = 0f;
            s_exposure = 0f;
            return "";
        }

        var biome = p.GetCurrentBiome();
        // No winter rule in the Ashlands or indoors.
        if (biome == Heightmap.Biome.AshLands || p.InInterior())
        {
            // s_isWinter is cleared here too, so Prefix doesn't choose the no-Resting mode in
            // these places.
            s_isWinter = false;
            s_coldTimer = 0f;
            s_freezeTimer = 0f;
            s_exposure = 0f;
            return "";
        }

        bool fireWarm = nearFireTimer + dt < 0.25f;
        bool sheltered = p.InShelter();
        bool fireResist = Resists(p.GetDamageModifiers().GetModifier(HitData.DamageType.Fire));
        var fx = new HitData.DamageModifiers();
        p.GetSEMan().ApplyDamageMods(ref fx);
        bool fxFireResist = Resists(fx.GetModifier(HitData.DamageType.Fire));

        // A placed warm area, a fire under a roof or a fire on a ship ends exposure.
        bool placedWarm = InPlacedWarmZone(p);
        bool onShip = fireWarm && p.GetStandingOnShip() != null;
        if (placedWarm || (sheltered && fireWarm) || onShip)
        {
            s_coldTimer = 0f;
            s_freezeTimer = 0f;
            s_exposure = 0f;
            // s_shipWarm is set only when the ship fire alone gave the warmth, not a roof or a
            // placed warm area.
            s_shipWarm = onShip && (!fireWarm || !sheltered) && !placedWarm;
            return "";
        }

        var man = p.GetSEMan();
        bool armorFreezing = EnvMan.IsFreezing();
        bool armorCold = EnvMan.IsCold();
        // cave means freezing weather with no fire and no roof.
        bool cave = armorFreezing && !fireWarm && !sheltered;
        bool coldExposed = armorCold && !fireWarm ||
            armorFreezing && fireWarm && !sheltered ||
            armorFreezing && !fireWarm && sheltered;
        // Fire resistance from gear removes the weather exposure but not wetness.
        if (fireResist)
        {
            cave = false;
            coldExposed = false;
        }
        // Wetness counts unless a status effect grants fire resistance.
        bool wet = !fxFireResist && man.HaveStatusEffect(SEMan.s_statusEffectWet);

        // Around midnight, without fire resistance, Freezing applies at once.
        if (!fireResist && b.WinterNightMinutes > 0f && InNightWindow(b.WinterNightMinutes, dayStart))
        {
            // MaxValue marks exposure as used up, so the grace period is skipped until exposure
            // ends.
            s_exposure = float.MaxValue;
            s_coldTimer = 0f;
            s_freezeTimer = 0f;
            return "midnight";
        }

        // Mountains and the Deep North skip the grace period.
        if (biome == Heightmap.Biome.Mountain || biome == Heightmap.Biome.DeepNorth)
        {
            if (cave)
            {
                s_exposure = float.MaxValue;
                s_coldTimer = 0f;
                s_freezeTimer = 0f;
                return "";
            }
            // Cold exposure here also skips the grace period but still goes through the cold
            // timers below.
            if (coldExposed) s_exposure = float.MaxValue;
        }

        bool exposed = cave || coldExposed || wet;
        if (!exposed)
        {
            s_exposure = 0f;
            s_coldTimer = 0f;
            s_freezeTimer = 0f;
            return "";
        }

        // Being Rested stretches both grace periods, never below their normal length.
        float mult = man.HaveStatusEffect(SEMan.s_statusEffectRested)
            ? Math.Max(1f, b.WinterRestedGraceMultiplier) : 1f;

        // Exposure stops growing at MaxValue so adding dt can't change the marker.
        if (s_exposure < float.MaxValue)
            s_exposure += dt;
        if (s_exposure < b.WinterColdGrace * mult)
        {
            s_coldTimer = 0f;
            s_freezeTimer = 0f;
            s_grace = true;
            return "";
        }

        // The cold timer runs only between WinterStartDay and WinterEndDay.
        bool cDay = !fireResist && !fireWarm && day >= b.WinterStartDay && day <= b.WinterEndDay &&
            (cave || coldExposed);
        bool fDay = cave || wet;
        // Each timer restarts at zero as soon as its condition lapses.
        s_coldTimer = cDay ? s_coldTimer + dt : 0f;
        s_freezeTimer = fDay ? s_freezeTimer + dt : 0f;

        string reason = "";
        // Freezing from cave or wet takes priority over the day-ranged cold rule.
        if (fDay && s_freezeTimer >= b.WinterFreezeGrace * mult)
            reason = (cave ? "freezing weather" : "wet") + " for " +
                (b.WinterFreezeGrace * mult).ToString("0") + " s";
        else if (cDay && s_coldTimer >= b.WinterColdSeconds)
            reason = "cold for " + b.WinterColdSeconds.ToString("0") + " s, day " + day;
        else
        {
            s_coldPhase = true; // grace spent, between cadences
        }
        return reason;
    }

    // True within the configured window around midnight, never wider than the night.
    static bool InNightWindow(float minutes, float dayStart)
    {
        if (EnvMan.instance == null || ZNet.instance == null) return false;
        double dayLen = EnvMan.instance.m_dayLengthSec;
        if (dayLen < 1) return false;
        // t is the time of day in seconds, with 0 at midnight.
        double t = ZNet.instance.GetTimeSeconds() % dayLen;
        double night = Math.Min(t, dayLen - t); // 0 right at midnight, up to half the day
        // The window is half the minutes on each side of midnight, capped by dayStart of the day
        // length; with a 1800 s day, dayStart 0.15 and 10 minutes, it is min(300, 270) = 270 s.
        return night <= Math.Min(minutes * 30.0, dayStart * dayLen);
    }

    static string s_lastReason = "";
    static int s_mask = -1; // character_trigger
    static readonly Collider[] s_hits = new Collider[64];
}

// While the mode is held, vanilla may not remove the effect the mode forces on.
[HarmonyPatch(typeof(SEMan), nameof(SEMan.RemoveStatusEffect), new[] { typeof(int), typeof(bool) })]
static class SEMan_RemoveStatusEffect_Winter
{
    static bool Prefix(SEMan __instance, int nameHash, ref bool __result)
    {
        // Only the player's SEMan chosen in Prefix is affected, and only while the hold lasts.
        if (Player_UpdateEnvStatusEffects_Winter.s_hold && __instance == Player_UpdateEnvStatusEffects_Winter.s_holdMan)
        {
            int mode = Player_UpdateEnvStatusEffects_Winter.s_mode;
            if ((mode == Player_UpdateEnvStatusEffects_Winter.ModeFreezing && nameHash == SEMan.s_statusEffectFreezing) ||
                (mode == Player_UpdateEnvStatusEffects_Winter.ModeCold && nameHash == SEMan.s_statusEffectCold))
            { __result = false; return false; }
        }
        return true;
    }
}

// While the mode is held, vanilla may not add Resting (except on a warm ship)
// or the cold effect the mode rules out.
[HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), new[]
    { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
static class SEMan_AddStatusEffect_Winter
{
    static bool Prefix(SEMan __instance, int nameHash, ref StatusEffect __result)
    {
        int mode = Player_UpdateEnvStatusEffects_Winter.s_mode;
        // Resting is blocked except on a ship; the mode's opposite effect is blocked; in grace and
        // ship modes both cold effects are blocked.
        if (Player_UpdateEnvStatusEffects_Winter.s_hold && __instance == Player_UpdateEnvStatusEffects_Winter.s_holdMan &&
            (nameHash == SEMan.s_statusEffectResting &&
                    mode != Player_UpdateEnvStatusEffects_Winter.ModeShip
                || (mode == Player_UpdateEnvStatusEffects_Winter.ModeFreezing && nameHash == SEMan.s_statusEffectCold) ||
                (mode == Player_UpdateEnvStatusEffects_Winter.ModeCold && nameHash == SEMan.s_statusEffectFreezing) ||
                (mode == Player_UpdateEnvStatusEffects_Winter.ModeGrace ||
                        mode == Player_UpdateEnvStatusEffects_Winter.ModeShip) &&
                    (nameHash == SEMan.s_statusEffectCold || nameHash == SEMan.s_statusEffectFreezing)))
        { __result = null; return false; }
        return true;
    }
}
}
