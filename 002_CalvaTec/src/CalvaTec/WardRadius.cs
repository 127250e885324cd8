/*
 * Works out ward radii from ward_radius and ward_radius_player and writes them into PrivateArea
 * components and their area markers. ApplyScene, run late in ZNetScene.Awake, sets every ward
 * prefab's radius and records each prefab's own radius in s_own. A PrivateArea.Awake prefix sets
 * each new ward's radius, an UpdateStatus postfix reapplies per-creator radii, and ApplyLive walks
 * the game's list of existing areas through reflection. Order matters: s_own keeps whatever radius
 * For first sees for a prefab name, so that first call must see the unmodified value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // ---------------------------------------------------------------------
    // Ward radius: [qol] ward_radius overrides the radius of every ward
    // prefab; [qol] ward_radius_player overrides it per creator. Each
    // prefab's own radius is remembered the first time it is seen, and is
    // used when no override is set.
    // ---------------------------------------------------------------------
    internal static class WardRadius
    {
        /// <summary>
        /// Maps a prefab name to the radius For saw on first sight; entries are never replaced.
        /// </summary>
        private static readonly Dictionary<string, float> s_own = new Dictionary<string, float>(StringComparer.Ordinal);
        private static string s_logged;
        /// <summary>
        /// Holds "name radius" entries from the last ApplyScene.
        /// </summary>
        internal static List<string> LastPrefabs = new List<string>();

        internal static float Setting
        {
            get { return PrireTo.Balance.Current != null ? PrireTo.Balance.Current.WardRadius : 0f; }
        }

        // The configured radius when set, otherwise the prefab's own radius
        // (remembered on first sight).
        internal static float For(string prefab, float current)
        {
            float b;
            // Only the first sighting is stored. Example: a prefab first seen at 10 with a setting
            // of 20 returns 20; if the setting later becomes 0, it returns 10 even though the
            // prefab now carries 20.
            if (!s_own.TryGetValue(prefab, out b)) { b = current; s_own[prefab] = b; }
            if (Setting > 0f) return Setting;
            return b;
        }

        // Per-area override: the creator's tailored radius wins over the
        // global ward_radius.
        internal static float ForArea(PrivateArea a)
        {
            // Keys by prefab name from Utils.GetPrefabName, so built wards share the entry their
            // prefab recorded.
            float r = For(Utils.GetPrefabName(a.gameObject), a.m_radius);
            PrireTo.Balance b = PrireTo.Balance.Current;
            if (b == null || b.WardRadiusPlayers.Count == 0) return r;
            ZNetView ztv = a.GetComponent<ZNetView>();
            ZDO zdo = ztv != null ? ztv.GetZDO() : null;
            float p;
            // The creator id comes from the ZDO's s_creator value, default 0; the per-creator
            // radius wins only if found and above zero.
            return zdo != null && b.WardRadiusPlayers.TryGetValue(zdo.GetLong(ZDOVars.s_creator, 0L), out p) && p > 0f ? p : r;
        }

        /// <summary>
        /// -1 means the prefab was never seen.
        /// </summary>
        internal static float Own(string prefab) { float b; return s_own.TryGetValue(prefab, out b) ? b : -1f; }

        internal static void Set(PrivateArea a, float r)
        {
            if (a == null) return;
            a.m_radius = r;
            // Keeps the area marker in step with the ward's radius.
            if (a.m_areaMarker != null) a.m_areaMarker.m_radius = r;
        }

        internal static void ApplyScene(ZNetScene scene)
        {
            if (scene == null || scene.m_prefabs == null) return;
            List<string> names = new List<string>();
            foreach (GameObject p in scene.m_prefabs)
            {
                if (p == null) continue;
                PrivateArea[] pas = p.GetComponentsInChildren<PrivateArea>(true);
                if (pas.Length == 0) continue;
                // Every PrivateArea on a prefab shares the prefab's name as key, so only the first
                // component's radius is recorded.
                foreach (PrivateArea pa in pas) Set(pa, For(p.name, pa.m_radius));
                names.Add(p.name + " " + Own(p.name).ToString("0.##", CultureInfo.InvariantCulture));
            }
            LastPrefabs = names;
            string line = Setting > 0f
                ? "Ward radius: " + Setting.ToString("0.##", CultureInfo.InvariantCulture) + " m on " + names.Count + " ward prefab(s) (their own radius: " + string.Join(", ", names.ToArray()) + "); wards already built follow."
                : "Ward radius: the game's own ([qol] ward_radius 0 or absent) - " + names.Count + " ward prefab(s): " + string.Join(", ", names.ToArray()) + ".";
            if (line != s_logged) { s_logged = line; QualityOfLifePlugin.Log.LogInfo(line); }
        }

        // The wards already built, with their area markers. Returns the count.
        internal static int ApplyLive()
        {
            // Reads the static m_allAreas list; if the field is missing or not an IList, nothing
            // is changed and 0 is returned.
            IList all = s_all != null ? s_all.GetValue(null) as IList : null;
            if (all == null) return 0;
            int n = 0;
            foreach (object o in all)
            {
                PrivateArea pa = o as PrivateArea;
                if (pa == null) continue;
                Set(pa, ForArea(pa));
                n++;
            }
            return n;
        }

        internal static void ApplyAll()
        {
            if (ZNetScene.instance != null) ApplyScene(ZNetScene.instance);
            // ApplyScene runs first so s_own is filled from prefabs before built wards look up
            // their own radius.
            ApplyLive();
        }

        private static readonly FieldInfo s_all = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_WardRadius
    {
        // Runs after the other postfixes.
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ZNetScene __instance) { try { WardRadius.ApplyScene(__instance); } catch (Exception e) { QualityOfLifePlugin.Log.LogWarning("Ward radius not applied: " + e.Message); } }
    }

    [HarmonyPatch(typeof(PrivateArea), "Awake")]
    internal static class PrivateArea_Awake_WardRadius
    {
        /// <summary>
        /// As a prefix, this sets the radius before the game's Awake runs; the marker is not
        /// touched here.
        /// </summary>
        private static void Prefix(PrivateArea __instance) { try { __instance.m_radius = WardRadius.ForArea(__instance); } catch (Exception e) { PrireTo.Quiet.Once("QoL: PrivateArea_Awake_WardRadius", e); } }
    }

    // When per-creator radii are set, every status update puts the area's
    // radius back if it differs.
    [HarmonyPatch(typeof(PrivateArea), "UpdateStatus")]
    internal static class PrivateArea_UpdateStatus_WardRadius
    {
        private static void Postfix(PrivateArea __instance)
        {
            try
            {
                // Without per-creator radii, UpdateStatus leaves the radius alone.
                if (PrireTo.Balance.Current == null || PrireTo.Balance.Current.WardRadiusPlayers.Count == 0) return;
                float r = WardRadius.ForArea(__instance);
                // Rewrites the radius and marker only when they differ, so an unchanged ward is
                // not touched on each update.
                if (__instance.m_radius != r) WardRadius.Set(__instance, r);
            }
            catch (Exception e) { PrireTo.Quiet.Once("QoL: PrivateArea_UpdateStatus_WardRadius", e); }
        }
    }
}
