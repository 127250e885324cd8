/*
 * Steps the hoe's brush radius and sharpness from controller input by calling into
 * AdvancedTerrainModifiers through reflection. Init binds the mod's types and members the first
 * time any entry point runs. Each entry point then checks the members it needs and the mod's
 * enable flag, and returns quietly if any of them is missing.
 */
using System;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using PrireTo;
using AlbeVik;
using UnityEngine;

namespace AlbeVo
{
    /// <summary>The hoe's brush radius and brush sharpness on the controller, through
    /// AdvancedTerrainModifiers' own SetRadius / SetPower, bound by reflection; any
    /// missing member turns the controller steps off.</summary>
    internal static class AtmPad
    {
        /// <summary>
        /// StepRadius passes dir times this value to SetRadius: dir -1 gives -0.5 and dir 1 gives
        /// 0.5.
        /// </summary>
        internal const float RadiusStep = 0.5f;      // radius change per controller step
        internal const float SharpnessStep = 1.45f;  // sharpness change per controller step

        // The mod's types, bound by type name.
        private static bool s_init;
        private static MethodInfo s_setPower, s_setRadius, s_valid;
        private static FieldInfo f_instance, f_radMod;  // TerrainTools.Instance / RadiusModifier.lastModdedRadius
        private static PropertyInfo p_radOn, p_sharpOn;

        private static void Init()
        {
            if (s_init) return;
            // Set before binding, so a failed lookup is not retried on later calls.
            s_init = true;
            var shar = AccessTools.TypeByName("TerrainTools.Core.SharpnessModifier");
            var radm = AccessTools.TypeByName("TerrainTools.Core.RadiusModifier");
            var ttt = AccessTools.TypeByName("TerrainTools.TerrainTools");
            if (shar != null) s_setPower = AccessTools.Method(shar, "SetPower", new[] { typeof(Player), typeof(float) });
            if (radm != null)
            {
                s_setRadius = AccessTools.Method(radm, "SetRadius", new[] { typeof(TerrainOp), typeof(float) });
                s_valid = AccessTools.Method(radm, "IsValidSelectedPiece", new[] { typeof(Player), typeof(TerrainOp).MakeByRefType() });
                f_radMod = AccessTools.Field(radm, "lastModdedRadius");
            }
            if (ttt != null)
            {
                f_instance = AccessTools.Field(ttt, "Instance");
                p_radOn = AccessTools.Property(ttt, "IsEnableRadiusModifier");
                p_sharpOn = AccessTools.Property(ttt, "IsEnableSharpnessModifier");
            }
            // The warning is raised only when the mod's main type exists but a required member is
            // missing; when the mod is absent, the steps simply stay off.
            if (ttt != null && (s_setPower == null || s_setRadius == null || s_valid == null || f_instance == null))
                PrireTo.Quiet.Once("Pad: AdvancedTerrainModifiers found but its SetPower / SetRadius / IsValidSelectedPiece changed - pad radius / sharpness off",
                    new MissingMethodException("TerrainTools", "SetPower/SetRadius"));
        }

        /// <summary>
        /// True only when the mod's static Instance exists and the given bool property on it reads
        /// true; a missing field, instance or property gives false.
        /// </summary>
        private static bool On(PropertyInfo p)
        {
            var i = f_instance != null ? f_instance.GetValue(null) : null;
            return i != null && p != null && (bool)p.GetValue(i, null);
        }

        /// <summary>One sharpness step down/up.</summary>
        internal static bool StepSharpness(Player p, int dir)
        {
            Init();
            if (s_setPower == null || !On(p_sharpOn)) return false;
            // dir -1 passes -1.45 to SetPower, and dir 1 passes 1.45.
            try { s_setPower.Invoke(null, new object[] { p, dir * SharpnessStep }); }
            catch (Exception e) { Quiet.Once("Pad: ATM SetPower (controller sharpness step)", e); return false; }
            return true;
        }

        /// <summary>True when the selected piece is one the mod's radius acts on; false
        /// on any mod mismatch.</summary>
        internal static bool IsRoundTool(Player p)
        {
            Init();
            if (s_valid == null || s_setRadius == null) return false;
            try
            {
                // The second slot holds the by-ref TerrainOp; reflection writes the value the
                // method sets back into args[1].
                var args = new object[] { p, null };
                // Needs both a true answer and an actual TerrainOp in the by-ref slot.
                return (bool)s_valid.Invoke(null, args) && args[1] is TerrainOp;
            }
            catch (Exception e) { Quiet.Once("Pad: ATM IsValidSelectedPiece", e); return false; }
        }

        /// <summary>One radius step down/up, then a "Brush radius N m" message.</summary>
        internal static void StepRadius(Player p, int dir)
        {
            Init();
            if (s_valid == null || s_setRadius == null || !On(p_radOn)) return;
            var args = new object[] { p, null };
            // The same by-ref lookup as in IsRoundTool supplies the TerrainOp that SetRadius
            // changes.
            var op = (bool)s_valid.Invoke(null, args) ? args[1] as TerrainOp : null;
            if (op == null) return;
            s_setRadius.Invoke(null, new object[] { op, dir * RadiusStep });
            if (f_radMod != null)
            {
                // Read back after the change and printed with at most one decimal, so 2.5 shows as
                // 2.5 and 3 as 3; nothing is shown for zero or below.
                float r = (float)f_radMod.GetValue(null);
                if (r > 0f) AlbeVik.SizedTools.Say("Brush radius " + r.ToString("0.#", CultureInfo.InvariantCulture) + " m");
            }
        }
    }
}
