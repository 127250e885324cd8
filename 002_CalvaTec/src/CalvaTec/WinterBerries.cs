using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // [qol] winter_berry_bushes: bushes in this list get their own growth
    // multiplier from Seasons' 'State.GetPlantsGrowthMultiplier' while their
    // respawn time is asked.  Seasons is optional: 'BerryWinter.StateType'
    // is null without it, and nothing is patched.
    internal static class BerryWinter
    {
        // The listed bush whose respawn time is being asked on this thread.
        [ThreadStatic] internal static Pickable s_current;

        /// <summary>
        /// False with no balance file loaded. An empty list answers false before any name lookup.
        /// </summary>
        internal static bool Listed(Pickable p)
        {
            var d = PrireTo.Balance.Current;
            return p != null && d != null && d.WinterBerryBushes.Count > 0
                   && d.WinterBerryBushes.Contains(Utils.GetPrefabName(p.gameObject));
        }

        // null without Seasons; the patch classes then carry no target.
        internal static readonly Type StateType = PrireTo.SeasonsApi.StateType;
    }

    // The asked bush is recorded while it is listed, and the previous value
    // restored after, also when the call throws.
    [HarmonyPatch]
    internal static class Seasons_GetSecondsToRespawnPickable_Berry
    {
        private static MethodBase s_target;
        /// <summary>
        /// Returning false makes Harmony skip this class when Seasons or the method is absent.
        /// </summary>
        private static bool Prepare()
        {
            s_target = BerryWinter.StateType != null ? AccessTools.Method(
                BerryWinter.StateType, "GetSecondsToRespawnPickable",
                new[] { typeof(Pickable) }) : null;
            return s_target != null;
        }
        private static MethodBase TargetMethod() { return s_target; }
        private static void Prefix(Pickable __0, out Pickable __state)
        {
            // The outer value is saved, so a nested call restores the outer bush afterwards.
            __state = BerryWinter.s_current;
            // An unlisted bush sets null, so an outer listed bush cannot leak into its multiplier.
            BerryWinter.s_current = BerryWinter.Listed(__0) ? __0 : null;
        }
        private static void Finalizer(Pickable __state) { BerryWinter.s_current = __state; }
    }

    // For a listed bush: in Winter the multiplier becomes [qol]
    // winter_berry_speed when that is above zero; in the other seasons it
    // is scaled by the balance file's other-season scale.
    [HarmonyPatch]
    internal static class Seasons_GetPlantsGrowthMultiplier_Berry
    {
        // The overload that takes one parameter (the season).
        private static MethodBase s_target;
        private static bool Prepare()
        {
            if (BerryWinter.StateType == null) { return false; }
            foreach (var m in AccessTools.GetDeclaredMethods(BerryWinter.StateType))
            {
                // The first declared overload with one parameter is taken.
                if (m.Name == "GetPlantsGrowthMultiplier"
                    && m.GetParameters().Length == 1) { s_target = m; break; }
            }
            return s_target != null;
        }
        private static MethodBase TargetMethod() { return s_target; }

        private static void Postfix(object __0, ref float __result)
        {
            // Acts only while a listed bush's respawn time is being computed on this thread.
            if (BerryWinter.s_current == null || __0 == null) { return; }
            var d = PrireTo.Balance.Current;
            if (d == null) { return; }
            // The season is compared by name, so its type needs no reference.
            if (__0.ToString() == "Winter")
            {
                // A speed of zero or below leaves the Seasons winter multiplier as it is.
                if (d.WinterBerrySpeed > 0f) { __result = d.WinterBerrySpeed; }
            }
            else
            {
                // For example, a multiplier of 1.5 with a scale of 0.5 gives 0.75.
                __result = __result * d.BerryOtherSeasonScale;
            }
        }
    }
}
