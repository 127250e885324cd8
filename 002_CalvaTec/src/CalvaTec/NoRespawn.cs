using System;
using System.Collections.Generic;
using PrireTo;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // Pickables whose prefab name is listed do not respawn.
    internal static class NoRespawn
    {
        /// <summary>
        /// This is used when the pickables setting is absent; entries are separated by commas.
        /// </summary>
        internal const string Default = "Pickable_Branch, Pickable_Flint";

        internal static string TestListOverride;

        // While set, no pickable counts as listed.
        internal static bool Bypass;

        /// <summary>
        /// A non-null test override replaces the configured list completely, including the default.
        /// </summary>
        internal static string ListText => TestListOverride ?? BalanceExtra.StrList("pickables", "no_respawn", Default);

        private static readonly HashSet<string> s_set = new HashSet<string>(StringComparer.Ordinal);
        private static string s_built;
        private static HashSet<string> Set()
        {
            string text = ListText ?? "";
            // The set is rebuilt only when the text differs from the last build, so an unchanged
            // setting costs one string compare per call.
            if (text != s_built)
            {
                s_built = text;
                s_set.Clear();
                foreach (string raw in text.Split(','))
                {
                    string id = raw.Trim();
                    // Entries are trimmed and empty ones skipped; "none" in any case is dropped,
                    // so "none" alone gives an empty set and nothing is listed. Names are compared
                    // case-sensitively.
                    if (id.Length > 0 && id.ToLowerInvariant() != "none") s_set.Add(id);
                }
            }
            return s_set;
        }

        // True when the prefab name is in the configured list; the list is rebuilt whenever its text changes.
        internal static bool ListedName(string prefab)
        {
            if (Bypass || string.IsNullOrEmpty(prefab)) return false;
            var set = Set();
            return set.Count > 0 && set.Contains(prefab);
        }
        /// <summary>
        /// The prefab name is taken from the instance's game object, so names match the prefab and
        /// not the clone.
        /// </summary>
        internal static bool Listed(Pickable p) =>
            (UnityEngine.Object)p != (UnityEngine.Object)null && !Bypass
            && ListedName(Utils.GetPrefabName(p.gameObject));
    }

    // Listed pickables get a respawn time of zero.
    [HarmonyPatch(typeof(Pickable), "Awake")]
    internal static class Pickable_Awake_NoRespawn
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Pickable __instance)
        {
            // This runs first so that the zero respawn time is already in place when Awake and
            // other patches read it.
            try { if (NoRespawn.Listed(__instance)) __instance.m_respawnTimeMinutes = 0f; }
            catch (Exception ex) { PrireTo.Quiet.Once("NoRespawn: Pickable.Awake", ex); }
        }
    }

    // Listed pickables never report that they should respawn.
    [HarmonyPatch(typeof(Pickable), "ShouldRespawn")]
    internal static class Pickable_ShouldRespawn_NoRespawn
    {
        /// <summary>
        /// This runs last so that a true set by another patch can still be turned to false.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Pickable __instance, ref bool __result)
        {
            try { if (__result && NoRespawn.Listed(__instance)) __result = false; }
            catch (Exception ex) { PrireTo.Quiet.Once("NoRespawn: Pickable.ShouldRespawn", ex); }
        }
    }
}
