using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace CalvaTec
{
    /// <summary>Jotunn's ModQuery, through reflection: no hard dependency can be assumed. Prefabs
    /// with no known source mod are tagged as the base game.</summary>
    internal static class ModSource
    {
        private static MethodInfo s_getPrefab;
        private static PropertyInfo s_sourceMod;
        private static bool s_ready;

        /// <summary>prefab name -> the source mod's name, lower-cased without spaces</summary>
        private static readonly Dictionary<string, string> s_cache = new Dictionary<string, string>();
        /// <summary>prefab names that came back with no source mod. Cleared when the scene
        /// changes.</summary>
        private static readonly HashSet<string> s_misses = new HashSet<string>();
        private static UnityEngine.Object s_missesFor;

        internal static void Enable()
        {
            Type t = AccessTools.TypeByName("Jotunn.Utils.ModQuery");
            if (t == null)
            {
                QualityOfLifePlugin.Log.LogWarning("Jotunn not found - build menu search by mod is off.");
                return;
            }

            MethodInfo enable = AccessTools.Method(t, "Enable");
            s_getPrefab = AccessTools.Method(t, "GetPrefab", new[] { typeof(string) });
            // the interface's namespace differs between Jotunn releases
            Type modPrefab = AccessTools.TypeByName("Jotunn.Utils.IModPrefab") ?? AccessTools.TypeByName("Jotunn.Entities.IModPrefab");
            s_sourceMod = modPrefab != null ? modPrefab.GetProperty("SourceMod") : null;
            if (enable == null || s_getPrefab == null || s_sourceMod == null)
            {
                QualityOfLifePlugin.Log.LogWarning("Jotunn found, but its ModQuery.Enable / GetPrefab / IModPrefab.SourceMod changed - build menu search by mod is off.");
                return;
            }

            try
            {
                enable.Invoke(null, null);
                s_ready = true;
            }
            catch (Exception ex)
            {
                QualityOfLifePlugin.Log.LogWarning("Build menu search by mod is off: " + ex.Message);
            }
        }

        /// <summary>The tags for a prefab: its owning mod's name, or "valheim" and "vanilla" when
        /// no source mod is known.</summary>
        internal static string[] Terms(string prefabName)
        {
            // A new ZNetScene instance means a new scene, so earlier misses are thrown away and
            // looked up again.
            if (!ReferenceEquals(s_missesFor, ZNetScene.instance)) { s_misses.Clear(); s_missesFor = ZNetScene.instance; }
            // An empty key marks a known miss and skips the lookup; null means the cache still has
            // to be checked.
            string key = s_misses.Contains(prefabName) ? "" : null;
            if (key == null && !s_cache.TryGetValue(prefabName, out key))
            {
                key = "";
                if (s_ready)
                {
                    try
                    {
                        object prefab = s_getPrefab.Invoke(null, new object[] { prefabName });
                        BepInPlugin meta = prefab == null ? null : s_sourceMod.GetValue(prefab, null) as BepInPlugin;
                        if (meta != null && !string.IsNullOrEmpty(meta.Name))
                            key = meta.Name.ToLowerInvariant().Replace(" ", "");
                    }
                    catch (Exception ex) { PrireTo.Quiet.Once("BuildSearchByMod: ModSource.Terms", ex); key = ""; }
                }
                // Misses are recorded only while the lookup works, so an unavailable ModQuery does
                // not fill the miss set.
                if (key.Length > 0) s_cache[prefabName] = key; else if (s_ready) s_misses.Add(prefabName);
            }
            return key.Length == 0 ? new[] { "valheim", "vanilla" } : new[] { key };
        }
    }

    /// <summary>Adds the source mod's name (or the base-game tags) to a build menu button's
    /// search terms.</summary>
    [HarmonyPatch(typeof(BuildUiPieceButton), "Setup")]
    internal static class BuildUiPieceButton_Setup_ModTerm
    {
        private static void Postfix(BuildUiPieceButton __instance, Piece pieceInfo)
        {
            if (pieceInfo == null) return;
            if (!PrireTo.Balance.Current.BuildSearchByMod) return;
            string[] terms = ModSource.Terms(Utils.GetPrefabName(pieceInfo.gameObject));
            for (int i = 0; i < terms.Length; i++)
                if (!__instance.LocalizedSearchTerms.Contains(terms[i]))
                    __instance.LocalizedSearchTerms.Add(terms[i]);
        }
    }
}
