using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // cover_all_fires - fires that other mods register after Balrond's Lightkeeper looked for fires get its
    // enabler too, so the Lightkeeper fuels them instead of leaving them at Fuel 0.
    internal static class LightkeeperCoverage
    {
        internal static readonly Type EnablerType = AccessTools.TypeByName("LightController.LightEnabler");
        private static readonly List<string> s_added = new List<string>();

        // The Lightkeeper is loaded.
        internal static bool Available { get { return EnablerType != null; } }

        // Prefab names this pass gave the enabler.
        internal static IEnumerable<string> Added { get { return s_added; } }

        internal static bool HasEnabler(GameObject go) { return go != null && EnablerType != null && go.GetComponent(EnablerType) != null; }

        // A placed, fuel-burning fire with a finite fuel store.
        private static bool Wants(GameObject go)
        {
            Fireplace fire = go != null ? go.GetComponent<Fireplace>() : null;
            return fire != null && !fire.m_infiniteFuel && fire.m_fuelItem != null
                && go.GetComponent<Piece>() != null && go.GetComponent<ZNetView>() != null && !HasEnabler(go);
        }

        // The scene's fire prefabs, and the fires already standing, that still lack the enabler.
        internal static void SpawnPass()
        {
            PrireTo.Balance b = PrireTo.Balance.Current;
            if (!Available || b == null || !b.LightkeeperCoverAllFires || ZNetScene.instance == null) return;
            try
            {
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    if (!Wants(prefab)) continue;
                    prefab.AddComponent(EnablerType);
                    if (!s_added.Contains(prefab.name)) s_added.Add(prefab.name);
                }
                foreach (Fireplace fire in UnityEngine.Object.FindObjectsOfType<Fireplace>())
                {
                    if (Wants(fire.gameObject)) fire.gameObject.AddComponent(EnablerType);
                }
            }
            catch (Exception ex) { PrireTo.Quiet.Once("LightkeeperCoverage: pass", ex); }
        }
    }

    [HarmonyPriority(Priority.Last)]
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_LightkeeperCoverage
    {
        private static bool Prepare() { return LightkeeperCoverage.Available; }
        private static void Postfix() { LightkeeperCoverage.SpawnPass(); }
    }

    [HarmonyPriority(Priority.Last)]
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class Game_Start_LightkeeperCoverage
    {
        private static bool Prepare() { return LightkeeperCoverage.Available; }
        private static void Postfix() { LightkeeperCoverage.SpawnPass(); }
    }
}
