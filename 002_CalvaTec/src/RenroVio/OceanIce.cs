/*
 * Enlarges and adds ice floes in deep ocean by patching another mod's floe and zone-variant types.
 * Those types are found by name through reflection, and the patches are skipped when they are
 * absent. IceCfg holds the throttled settings and the cached reflection handles.
 * OceanIce_MoreFloes raises a zone's remaining floe count after random initialization when most of
 * the zone is deep. OceanIce_BiggerFloes raises the depth size factor at deep spots, capped so the
 * final scale stays within the configured maximum.
 */
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using PrireTo;
using UnityEngine;

namespace RenroVio
{
    internal static class IceCfg
    {
        private const string SECTION = "ocean";

        internal static bool Enabled;
        /// <summary>
        /// These defaults are also the fallback when Refresh reads an out-of-range value.
        /// </summary>
        internal static float DeepDepth = 30f, CountMult = 1f, SizeMult = 1.5f, MaxScale = 5f;

        private static bool s_looked;
        private static Type s_floes;
        private static Type s_zoneWork;
        private static Type s_controller;
        private static Type s_settings;
        private static FieldInfo s_fZone;
        private static FieldInfo s_fRemaining;
        private static PropertyInfo s_pScale;

        /// <summary>
        /// Rereads config at most every 5 seconds of real time, and s_at starts at -100 so the
        /// first call reads. A read error disables the features until the next successful refresh.
        /// </summary>
        internal static void Refresh()
        {
            float now = Time.realtimeSinceStartup;
            if (now - s_at < 5f) return;
            s_at = now;
            try
            {
                Enabled = BalanceExtra.Flag(SECTION, "icebergs_enabled", true);
                DeepDepth = BalanceExtra.Num(SECTION, "iceberg_deep_depth", 30f);
                CountMult = BalanceExtra.Num(SECTION, "iceberg_count_mult", 1f);
                SizeMult = BalanceExtra.Num(SECTION, "iceberg_size_mult", 1.5f);
                MaxScale = BalanceExtra.Num(SECTION, "iceberg_max_scale", 5f);
                // Out-of-range values revert to defaults; for example, a count multiplier of 12
                // becomes 1 and a size multiplier of 0.5 becomes 1.5.
                if (DeepDepth < 0f) DeepDepth = 30f;
                if (CountMult < 1f || CountMult > 10f) CountMult = 1f;
                if (SizeMult < 1f || SizeMult > 4f) SizeMult = 1.5f;
                if (MaxScale < 1f) MaxScale = 5f;
            }
            catch (Exception e) { Quiet.Once("OceanIce: IceCfg.Refresh", e); Enabled = false; }
        }

        internal static Type FloesType { get { Look(); return s_floes; } }
        internal static Type ControllerType { get { Look(); return s_controller; } }

        /// <summary>
        /// Resolves all handles once. s_looked is set before the try, so a failed lookup is not
        /// retried and the remaining handles stay null.
        /// </summary>
        private static void Look()
        {
            if (s_looked) return;
            s_looked = true;
            try
            {
                s_floes = AccessTools.TypeByName("Seasons.SeasonalIceFloes");
                s_controller = AccessTools.TypeByName("Seasons.ZoneSystemVariantController");
                s_settings = AccessTools.TypeByName("Seasons.SeasonalIceFloeSettings");
                if (s_floes != null) s_zoneWork = s_floes.GetNestedType("ZoneWork", BindingFlags.Public | BindingFlags.NonPublic);
                if (s_zoneWork != null)
                {
                    BindingFlags f = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                    s_fZone = s_zoneWork.GetField("Zone", f);
                    s_fRemaining = s_zoneWork.GetField("Remaining", f);
                }
                if (s_settings != null) s_pScale = s_settings.GetProperty("Scale", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            }
            catch (Exception e) { Quiet.Once("OceanIce: IceCfg.Look", e); }
        }

        internal static bool HaveZoneWork()
        {
            Look();
            // Field types are checked here so the casts in ZoneIsDeep, GetRemaining and
            // SetRemaining can rely on them.
            return s_zoneWork != null && s_fZone != null && s_fZone.FieldType == typeof(Vector2s)
                && s_fRemaining != null && s_fRemaining.FieldType == typeof(int);
        }

        /// <summary>
        /// Top scale from the other mod's static Scale property (its y value); falls back to 2.5
        /// when the property is missing, of another type, or below 0.5.
        /// </summary>
        internal static float SeasonsMaxScale()
        {
            Look();
            try
            {
                if (s_pScale != null && s_pScale.PropertyType == typeof(Vector2))
                {
                    Vector2 v = (Vector2)s_pScale.GetValue(null, null);
                    if (v.y >= 0.5f) return v.y;
                }
            }
            catch (Exception e) { Quiet.Once("OceanIce: IceCfg.SeasonsMaxScale", e); }
            return 2.5f;
        }

        /// <summary>
        /// Samples a 5×5 grid of cell centers across the zone and calls it deep when water level
        /// minus terrain height reaches DeepDepth at half or more of them, so at least 13 of 25.
        /// With a zone size of 64, samples sit 12.8 apart, starting 6.4 inside the edge. Needs
        /// HaveZoneWork to have passed.
        /// </summary>
        internal static bool ZoneIsDeep(object zoneWork)
        {
            if (WorldGenerator.instance == null || ZoneSystem.instance == null) return false;
            Vector2s z = (Vector2s)s_fZone.GetValue(zoneWork);
            Vector3 c = ZoneSystem.GetZonePos(z);
            float half = ZoneSystem.instance.m_zoneSize * 0.5f;
            float water = ZoneSystem.instance.m_waterLevel;
            int deep = 0, total = 0;
            for (int i = 0; i < 5; i++)
                for (int k = 0; k < 5; k++)
                {
                    float x = c.x - half + (i + 0.5f) * (half * 2f / 5f);
                    float zz = c.z - half + (k + 0.5f) * (half * 2f / 5f);
                    total++;
                    if (water - WorldGenerator.instance.GetHeight(x, zz) >= DeepDepth) deep++;
                }
            return deep * 2 >= total;
        }

        internal static void SetRemaining(object zoneWork, int v) { s_fRemaining.SetValue(zoneWork, v); }
        internal static int GetRemaining(object zoneWork) { return (int)s_fRemaining.GetValue(zoneWork); }

        private static float s_at = -100f;
    }

    [HarmonyPatch]
    public static class OceanIce_MoreFloes
    {
        /// <summary>
        /// The patch applies only when the floe type, the ZoneWork fields and the target method all
        /// resolve.
        /// </summary>
        private static bool Prepare()
        {
            try { return IceCfg.FloesType != null && IceCfg.HaveZoneWork() && TargetMethod() != null; }
            catch (Exception e) { Quiet.Once("OceanIce: OceanIce_MoreFloes.Prepare", e); return false; }
        }

        private static MethodBase TargetMethod()
        {
            Type t = IceCfg.FloesType;
            if (t == null) return null;
            MethodInfo m = AccessTools.Method(t, "InitializeRandom");
            // Only the one-parameter overload is accepted; its argument reaches the Postfix as
            // __0.
            if (m == null || m.GetParameters().Length != 1) return null;
            return m;
        }

        private static void Postfix(object __0)
        {
            try
            {
                IceCfg.Refresh();
                if (!IceCfg.Enabled || __0 == null || IceCfg.CountMult <= 1f) return;
                if (!IceCfg.ZoneIsDeep(__0)) return;
                int r = IceCfg.GetRemaining(__0);
                // Max keeps the count from ever dropping; for example, 6 remaining with multiplier
                // 1.5 becomes 9.
                IceCfg.SetRemaining(__0, Mathf.Max(r, Mathf.RoundToInt(r * IceCfg.CountMult)));
            }
            catch (Exception e) { Quiet.Once("OceanIce: OceanIce_MoreFloes.Postfix", e); }
        }
    }

    [HarmonyPatch]
    public static class OceanIce_BiggerFloes
    {
        private static bool Prepare()
        {
            try { return TargetMethod() != null; }
            catch (Exception e) { Quiet.Once("OceanIce: OceanIce_BiggerFloes.Prepare", e); return false; }
        }

        private static MethodBase TargetMethod()
        {
            Type c = IceCfg.ControllerType;
            if (c == null) return null;
            MethodInfo m = AccessTools.Method(c, "GetOceanDepthFactor");
            // The signature is checked so the Postfix's float value and ref float result bind
            // correctly.
            if (m == null || m.ReturnType != typeof(float)) return null;
            ParameterInfo[] pr = m.GetParameters();
            if (pr.Length != 1 || pr[0].ParameterType != typeof(float)) return null;
            return m;
        }

        /// <summary>
        /// value is the ocean depth passed to the target, and only depths at or beyond DeepDepth
        /// grow.
        /// </summary>
        private static void Postfix(float value, ref float __result)
        {
            try
            {
                IceCfg.Refresh();
                if (!IceCfg.Enabled || value < IceCfg.DeepDepth || IceCfg.SizeMult <= 1f) return;
                // The cap is MaxScale divided by the other mod's top scale, for example 5 / 2.5 =
                // 2. A factor of 1.6 × 1.5 = 2.4 is clipped to 2, and the factor is only ever
                // raised.
                float cap = IceCfg.MaxScale / IceCfg.SeasonsMaxScale();
                float grown = Mathf.Min(__result * IceCfg.SizeMult, cap);
                if (grown > __result) __result = grown;
            }
            catch (Exception e) { Quiet.Once("OceanIce: OceanIce_BiggerFloes.Postfix", e); }
        }
    }
}
