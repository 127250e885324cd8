using System;
using System.Globalization;
using PrireTo;
using FentaRix;
using HarmonyLib;
using UnityEngine;

namespace ObriRen
{
    /// <summary>
    /// [ship_wind] keys:
    ///   enabled           = true
    ///   heel_follows_wind = false       false: the sail force offset is scaled back while the sail
    ///                                   force is rescaled, so the heel stays as in vanilla
    ///   ref_wind          = 0.50        wind intensity that gives factor 1.00 (0.05..1)
    ///   speed_power       = 1.00        0 = wind ignored; 1 = linear (0..4)
    ///   min_factor        = 0.30        lowest speed factor (0.05..1)
    ///   max_factor        = 1.50        highest speed factor (1..3)
    /// </summary>
    internal static class ShipWind
    {
        internal const string Sec = "ship_wind";

        /// <summary>calm-wind base of the vanilla speed factor</summary>
        internal const float VanillaCalm = 0.25f;

        internal sealed class Cfg
        {
            internal bool Enabled;
            internal bool HeelFollows;
            internal float RefWind, Power, Min, Max;
        }

        // tests: -1 = real config, 1/0 = enabled / disabled
        internal static int TestEnabled = -1;

        internal static Cfg Get()
        {
            float now = Time.realtimeSinceStartup;
            // The config is re-read at most every 5 seconds of real time; s_at starts at -100 so
            // the first call reads.
            if (s_cfg != null && now - s_at < 5f) return s_cfg;
            // s_at is set before the read, so a failing read is not retried for 5 seconds either.
            s_at = now;
            try
            {
                var c = new Cfg();
                c.Enabled = BalanceExtra.Flag(Sec, "enabled", true);
                c.HeelFollows = BalanceExtra.Flag(Sec, "heel_follows_wind", false);
                c.RefWind = BalanceExtra.Num(Sec, "ref_wind", 0.50f);
                c.Power = BalanceExtra.Num(Sec, "speed_power", 1f);
                c.Min = BalanceExtra.Num(Sec, "min_factor", 0.30f);
                c.Max = BalanceExtra.Num(Sec, "max_factor", 1.50f);
                // clamp the side channel (no Validator): an absurd value must not break the speed math
                if (c.RefWind < 0.05f || c.RefWind > 1f) c.RefWind = 0.50f;
                if (c.Power < 0f || c.Power > 4f) c.Power = 1f;
                if (c.Min < 0.05f || c.Min > 1f) c.Min = 0.30f;
                if (c.Max < 1f || c.Max > 3f) c.Max = 1.50f;
                s_cfg = c;
            }
            catch (Exception ex)
            {
                Quiet.Once("ShipWind: Get", ex);
                // A failed read keeps the last good config; with none yet, a disabled Cfg leaves
                // the sail force at vanilla.
                if (s_cfg == null) { s_cfg = new Cfg(); s_cfg.Enabled = false; }
            }
            return s_cfg;
        }

        internal static bool Enabled(Cfg c)
        {
            if (TestEnabled >= 0) return TestEnabled == 1;
            return c != null && c.Enabled;
        }

        /// <summary>vanilla speed at this wind relative to the reference wind: sqrt of the ratio of
        /// the wind factors 0.25 + 0.75 * windIntensity.</summary>
        internal static float VanillaSpeed(float w, float refWind)
        {
            // Example: w = 1, refWind = 0.5 gives sqrt(1.0 / 0.625) = 1.265.
            float wantFactor = VanillaCalm + 0.75f * Mathf.Clamp01(w);
            float refFactor = VanillaCalm + 0.75f * Mathf.Clamp01(refWind);
            return Mathf.Sqrt(wantFactor / refFactor);
        }

        internal static float TargetSpeed(float w, Cfg c)
        {
            // RefWind is at least 0.05 after Get, so this never divides by zero. Negative wind
            // counts as calm; at power 0 every wind gives 1 before clamping.
            float ratio = Mathf.Max(0f, w) / c.RefWind;
            float speed = Mathf.Pow(ratio, c.Power);
            // Example with defaults at w = 1: ratio 2, clamped to max 1.5.
            return Mathf.Clamp(speed, c.Min, c.Max);
        }

        internal static float ForcePower()
        {
            try
            {
                var lc = ShipLoadCore.GetCfg();
                // A zero or negative [ship_load] speed_power falls back to the force law 2.
                if (lc != null && lc.SpeedPower > 0f) return lc.SpeedPower;
            }
            catch (Exception ex) { Quiet.Once("ShipWind: ForcePower", ex); }
            return 2f; // vanilla force law
        }

        /// <summary>the multiplier applied to GetSailForce's sail size: (target speed / vanilla speed)
        /// raised to the [ship_load] speed_power.</summary>
        internal static float ForceFactor(float w, Cfg c)
        {
            if (!Enabled(c)) return 1f;
            float target = TargetSpeed(w, c);
            float before = VanillaSpeed(w, c.RefWind);
            // Example with defaults at w = 1: target 1.5, vanilla sqrt(1.0 / 0.625) = 1.265, ratio
            // 1.186, squared by force power 2 gives about 1.41.
            return Mathf.Pow(target / Mathf.Max(before, 0.01f), ForcePower());
        }

        /// <summary>the world's current wind intensity</summary>
        internal static float WindNow()
        {
            var em = EnvMan.instance;
            // With no EnvMan, half wind is assumed.
            return em != null ? em.GetWindIntensity() : 0.5f;
        }

        private static float s_at = -100f;
        private static Cfg s_cfg;

        /// <summary>Validator-log row: the curve point at w.</summary>
        internal static string Row(float w, Cfg c)
        {
            var inv = CultureInfo.InvariantCulture;
            return "wind " + Mathf.RoundToInt(w * 100f) + "%: vanilla " + VanillaSpeed(w, c.RefWind).ToString("0.00", inv)
                   + " -> new " + TargetSpeed(w, c).ToString("0.00", inv) + " (sail force x" + ForceFactor(w, c).ToString("0.00", inv) + ")";
        }

        internal struct Heel { internal bool Applied; internal float Before, After; }

        // narrow per-instance override of Ship.m_sailForceOffset around vanilla CustomFixedUpdate
        // (owned ships at half or full sail only)
        internal static void HeelApply(Ship ship, ref Heel h)
        {
            h = default(Heel);
            var c = Get();
            // Only the owner's simulation is adjusted.
            if (!Enabled(c) || c.HeelFollows || ship == null || !ship.IsOwner()) return;
            var sp = ship.GetSpeedSetting();
            if (sp != Ship.Speed.Half && sp != Ship.Speed.Full) return;
            float f = ForceFactor(WindNow(), c);
            // Skipped near 1, where there is nothing to undo, and near 0, where the division would
            // blow up.
            if (f <= 0.0001f || Mathf.Abs(f - 1f) < 0.001f) return;
            h.Before = ship.m_sailForceOffset;
            // The offset is divided by the same factor that multiplies the sail force, so their
            // product stays as it was without the rescale.
            h.After = h.Before / f;
            ship.m_sailForceOffset = h.After;
            h.Applied = true;
        }

        // restore AFTER the vanilla body (it can rewrite m_sailForceOffset), and never fight a rewrite
        // this mod does not know about: only undo the value we can still see
        internal static void HeelRestore(Ship ship, ref ShipWind.Heel h)
        {
            if (!h.Applied || ship == null) return;
            // Cleared first so a second restore does nothing.
            h.Applied = false;
            float now = ship.m_sailForceOffset;
            // Exact float compare: if the body left our value alone, the original goes back.
            if (now == h.After) { ship.m_sailForceOffset = h.Before; return; }
            // If the body rewrote the offset, its new value is kept and only our scale is undone.
            // Skipped if it is back at Before, or a zero would make the ratio undefined.
            if (now != h.Before && h.Before != 0f && h.After != 0f)
                ship.m_sailForceOffset = now / (h.After / h.Before);
        }
    }

    /// <summary>
    /// Sail-force rescale: Ship.GetSailForce gets its sailSize multiplied by ShipWind.ForceFactor at
    /// the world's current wind intensity.
    /// </summary>
    [HarmonyPatch(typeof(Ship), "GetSailForce")]
    internal static class Ship_GetSailForce_Wind
    {
        private static bool Prepare()
        {
            // Skips the patch if the (float, float) overload is not found.
            return AccessTools.Method(typeof(Ship), "GetSailForce", new[] { typeof(float), typeof(float) }) != null;
        }

        private static void Prefix(ref float sailSize)
        {
            try
            {
                if (sailSize <= 0f) return; // sail down: nothing to scale
                var c = ShipWind.Get();
                if (!ShipWind.Enabled(c)) return;
                sailSize *= ShipWind.ForceFactor(ShipWind.WindNow(), c);
            }
            catch (Exception ex) { Quiet.Once("ShipWind: GetSailForce", ex); }
        }
    }

    /// <summary>
    /// Around the vanilla CustomFixedUpdate body the sail force offset is scaled down by the force
    /// factor and restored afterwards; the restore runs in a finalizer so it also happens if the
    /// vanilla body throws. heel_follows_wind = true leaves the offset alone.
    /// </summary>
    [HarmonyPatch(typeof(Ship), "CustomFixedUpdate", new[] { typeof(float) })]
    internal static class Ship_CustomFixedUpdate_WindHeel
    {
        // 850 is above Priority.First (800), so this prefix runs before other prefixes.
        [HarmonyPriority(850)]
        private static void Prefix(Ship __instance, ref ShipWind.Heel __state)
        {
            __state = default(ShipWind.Heel);
            try { ShipWind.HeelApply(__instance, ref __state); }
            catch (Exception ex) { Quiet.Once("ShipWind: heel prefix", ex); }
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(Ship __instance, ref ShipWind.Heel __state, Exception __exception)
        {
            try { ShipWind.HeelRestore(__instance, ref __state); }
            catch (Exception ex) { Quiet.Once("ShipWind: heel finalizer", ex); }
            // The vanilla exception, if any, is passed on unchanged.
            return __exception;
        }
    }
}
