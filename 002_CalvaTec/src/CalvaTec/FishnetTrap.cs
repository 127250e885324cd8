using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // [fishnet]: Balrond Shipyard's fishnet trap fishes slower, holds less, catches up on no time away and
    // never gives the banned fish. 0 / no line keeps Balrond's own value.
    internal static class FishnetTrapBalance
    {
        internal static readonly Type Trap = AccessTools.TypeByName("BalrondShipyard.FishnetTrap");

        // Balrond's values per trap, kept the first time a trap is seen, so a 0 gives them back.
        private static readonly Dictionary<int, KeyValuePair<float, int>> s_own = new Dictionary<int, KeyValuePair<float, int>>();

        internal static void Apply(Component trap, ref float secPerFish, ref int maxFish)
        {
            KeyValuePair<float, int> own;
            if (!s_own.TryGetValue(trap.GetInstanceID(), out own))
            {
                own = new KeyValuePair<float, int>(secPerFish, maxFish);
                s_own[trap.GetInstanceID()] = own;
            }
            PrireTo.Balance b = PrireTo.Balance.Current;
            secPerFish = b.FishnetSecondsPerFish > 0f ? b.FishnetSecondsPerFish : own.Key;
            maxFish = b.FishnetMaxFish > 0 ? b.FishnetMaxFish : own.Value;
        }
    }

    [HarmonyPatch]
    internal static class FishnetTrap_Update_Nerf
    {
        private static bool Prepare() { return FishnetTrapBalance.Trap != null; }
        private static MethodBase TargetMethod() { return AccessTools.Method(FishnetTrapBalance.Trap, "Update"); }

        private static void Prefix(Component __instance, ref float ___m_secPerFish, ref int ___m_maxFish)
        {
            try { FishnetTrapBalance.Apply(__instance, ref ___m_secPerFish, ref ___m_maxFish); }
            catch (Exception e) { PrireTo.Quiet.Once("Fishnet: Update", e); }
        }
    }

    // catch_up = false: only the time of this frame counts, so the trap fishes only while someone is near.
    [HarmonyPatch]
    internal static class FishnetTrap_GetDeltaTime_NoCatchUp
    {
        private static bool Prepare() { return FishnetTrapBalance.Trap != null; }
        private static MethodBase TargetMethod() { return AccessTools.Method(FishnetTrapBalance.Trap, "GetDeltaTime"); }

        private static void Postfix(ref float __result)
        {
            try
            {
                if (!PrireTo.Balance.Current.FishnetCatchUp) { __result = Mathf.Min(__result, Time.deltaTime); }
            }
            catch (Exception e) { PrireTo.Quiet.Once("Fishnet: GetDeltaTime", e); }
        }
    }

    // A banned fish becomes the first fish of the bait's list that is not banned.
    [HarmonyPatch]
    internal static class FishnetTrap_RollFish_Banned
    {
        private static bool Prepare() { return FishnetTrapBalance.Trap != null; }
        private static MethodBase TargetMethod() { return AccessTools.Method(FishnetTrapBalance.Trap, "RollFish"); }

        private static void Postfix(List<string> ___m_baitFish, ref string __result)
        {
            try
            {
                HashSet<string> banned = PrireTo.Balance.Current.FishnetBannedFish;
                if (!banned.Contains(__result)) { return; }
                foreach (string fish in ___m_baitFish)
                {
                    if (!banned.Contains(fish)) { __result = fish; return; }
                }
            }
            catch (Exception e) { PrireTo.Quiet.Once("Fishnet: RollFish", e); }
        }
    }
}
