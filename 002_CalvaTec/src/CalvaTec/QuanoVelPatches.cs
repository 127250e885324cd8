using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec;

// ---------------------------------------------------------------
// Ward access lift (CheckAccess). While a free-use lift is active,
// or a terrain lift is active with WardTerrain.Off set, the ward
// access check reports "allowed".
// ---------------------------------------------------------------
[HarmonyPatch(typeof(PrivateArea), nameof(PrivateArea.CheckAccess))]
internal static class PrivateArea_CheckAccess_Terrain
{
    /// <summary>
    /// Counters rather than flags, so nested or overlapping patched calls each hold the lift until
    /// their own finalizer runs.
    /// </summary>
    private static bool Prefix(ref bool __result)
    {
        // A free-use lift passes on its own; a terrain lift needs WardTerrain.Off at the time of
        // the check.
        if (WardTerrain.s_liftUse <= 0)
        {
            if (WardTerrain.s_lift <= 0 || !WardTerrain.Off)
            {
                return true;
            }
        }

        __result = true;
        // Returning false skips the original check, so the result set here is final.
        return false;
    }
}

// ---------------------------------------------------------------
// Terrain hits. While an attack spawns its on-hit-terrain effects,
// the terrain lift is raised if WardTerrain.Off is set.
// ---------------------------------------------------------------
[HarmonyPatch(typeof(Attack), nameof(Attack.SpawnOnHitTerrain))]
internal static class Attack_SpawnOnHitTerrain_Ward
{
    private static void Prefix(out bool __state)
    {
        // The raise decision is stored in the state so the finalizer lowers only what this call
        // raised, even if Off changes meanwhile.
        __state = WardTerrain.Off;
        if (__state)
        {
            WardTerrain.s_lift++;
        }
    }

    private static void Finalizer(bool __state)
    {
        // The floor at zero keeps the counter from going negative.
        if (__state && WardTerrain.s_lift > 0)
        {
            WardTerrain.s_lift--;
        }
    }
}

// ---------------------------------------------------------------
// Placement ghost. While the player's placement ghost updates with
// a ground piece selected, the terrain lift is raised if
// WardTerrain.Off is set.
// ---------------------------------------------------------------
[HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
internal static class Player_UpdatePlacementGhost_Ward
{
    private static void Prefix(Player __instance, out bool __state)
    {
        __state = WardTerrain.Off && WardTerrain.IsGroundPiece(__instance.GetSelectedPiece());
        if (__state)
        {
            WardTerrain.s_lift++;
        }
    }

    private static void Finalizer(bool __state)
    {
        if (__state && WardTerrain.s_lift > 0)
        {
            WardTerrain.s_lift--;
        }
    }
}

// ---------------------------------------------------------------
// Free site use. While one of the methods below runs on a type
// named in the balance WardFreeUse list, the free-use lift is
// raised so the ward access check passes.
// ---------------------------------------------------------------
[HarmonyPatch]
internal static class WardFreeUse_Lift
{
    //  type, then the method names to patch on it.
    private static readonly string[][] Targets =
    [
        ["Beehive", "Interact", "GetHoverText"],
        ["Fermenter", "Interact", "UseItem", "GetHoverText"],
        ["SapCollector", "Interact", "GetHoverText"],
        ["Incinerator", "OnIncinerate", "GetLeverHoverText"],
        ["Sign", "Interact", "GetHoverText", "SetText"],
        ["MapTable", "OnWrite", "OnRead", "GetReadHoverText", "GetWriteHoverText"],
    ];

    private static IEnumerable<MethodBase> TargetMethods()
    {
        var r = new List<MethodBase>();
        foreach (var row in Targets)
        {
            var t = AccessTools.TypeByName(row[0]);
            // Types not present in the running game are skipped instead of failing the whole
            // patch.
            if (t is null)
            {
                continue;
            }

            foreach (var m in AccessTools.GetDeclaredMethods(t))
            {
                // Searching from index 1 skips the type name in the first slot, so only the listed
                // method names match.
                if (!m.IsAbstract && !m.IsGenericMethodDefinition && Array.IndexOf(row, m.Name, 1) >= 1)
                {
                    r.Add(m);
                }
            }
        }

        return r;
    }

    private static void Prefix(MethodBase __originalMethod, out bool __state)
    {
        var cfg = PrireTo.Balance.Current;
        // Matched by the declaring type's short name, so the lift depends on the current balance
        // list, not on which methods were patched.
        __state = cfg is not null && __originalMethod is not null && cfg.WardFreeUse.Contains(__originalMethod.DeclaringType.Name);
        if (__state)
        {
            WardTerrain.s_liftUse = WardTerrain.s_liftUse + 1;
        }
    }

    private static void Finalizer(bool __state)
    {
        if (__state && WardTerrain.s_liftUse > 0)
        {
            WardTerrain.s_liftUse--;
        }
    }
}

// ---------------------------------------------------------------
// Winter wild berries (Seasons). While Seasons computes the respawn
// time of a configured berry bush, its growth multiplier is set to
// the configured winter speed in winter and scaled otherwise.
// ---------------------------------------------------------------
internal static class BerryWinter
{
    /// <summary>
    /// Thread-static so a respawn query on one thread never changes growth multipliers computed on
    /// another.
    /// </summary>
    [ThreadStatic] internal static Pickable s_current;

    internal static bool Listed(Pickable p)
    {
        var cfg = PrireTo.Balance.Current;
        return p != null && cfg is not null && cfg.WinterBerryBushes.Count > 0 && cfg.WinterBerryBushes.Contains(Utils.GetPrefabName(p.gameObject));
    }

    internal static readonly Type StateType = AccessTools.TypeByName("Seasons.SeasonState");
}

[HarmonyPatch]
internal static class Seasons_GetSecondsToRespawnPickable_Berry
{
    private static MethodBase s_target;

    private static bool Prepare()
    {
        // When Seasons is absent, Prepare returns false and Harmony skips this patch.
        s_target = BerryWinter.StateType != null ? AccessTools.Method(BerryWinter.StateType, "GetSecondsToRespawnPickable", [typeof(Pickable)]) : null;
        return s_target != null;
    }

    private static MethodBase TargetMethod() => s_target;

    private static void Prefix(Pickable __0, out Pickable __state)
    {
        // The previous value is kept so a nested respawn query restores the outer bush on exit
        // instead of clearing it.
        __state = BerryWinter.s_current;
        BerryWinter.s_current = BerryWinter.Listed(__0) ? __0 : null;
    }

    /// <summary>
    /// A finalizer runs even when the original throws, so the marker is always restored and never
    /// leaks to later growth queries.
    /// </summary>
    private static void Finalizer(Pickable __state) => BerryWinter.s_current = __state;
}

[HarmonyPatch]
internal static class Seasons_GetPlantsGrowthMultiplier_Berry
{
    private static MethodBase s_target;

    private static bool Prepare()
    {
        if (BerryWinter.StateType == null)
        {
            return false;
        }

        foreach (var m in AccessTools.GetDeclaredMethods(BerryWinter.StateType))
        {
            // The first one-parameter overload is taken; others are ignored.
            if (m.Name == "GetPlantsGrowthMultiplier" && m.GetParameters().Length == 1)
            {
                s_target = m;
                break;
            }
        }

        return s_target != null;
    }

    private static MethodBase TargetMethod() => s_target;

    /// <summary>
    /// Applies only between the respawn prefix and finalizer for a listed bush; other growth
    /// queries keep Seasons' value.
    /// </summary>
    private static void Postfix(object __0, ref float __result)
    {
        if (BerryWinter.s_current == null || __0 == null)
        {
            return;
        }

        var cfg = PrireTo.Balance.Current;
        if (cfg == null)
        {
            return;
        }

        // The season argument is matched by its string form because the Seasons type is only known
        // through reflection.
        if (__0.ToString() == "Winter")
        {
            // A winter speed of zero or below leaves Seasons' own winter multiplier in place.
            if (cfg.WinterBerrySpeed > 0)
            {
                __result = cfg.WinterBerrySpeed;
            }
        }
        else
        {
            // Example: a multiplier of 1.5 with a scale of 0.5 becomes 0.75.
            __result *= cfg.BerryOtherSeasonScale;
        }
    }
}
