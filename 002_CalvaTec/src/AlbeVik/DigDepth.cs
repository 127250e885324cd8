/*
 * Replaces the game's fixed 8 m terrain limit with a configurable dig depth. DigDepth reads the
 * value from Balance.Current each time it is asked, so a changed setting applies without
 * repatching. TerrainComp_DigDepth gathers the terrain methods to patch, including an optional
 * precision tool from another mod. Its transpiler then turns each matching float constant in them
 * into a call to DigDepth.
 */
using HarmonyLib;
using PrireTo;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace AlbeVik
{
    // The configured dig depth, falling back to the game's 8 m when unset or not positive.
    internal static class DigDepth
    {
        internal const float Vanilla = 8f;

        internal static float Depth()
        {
            Balance b = Balance.Current;
            float d = b != null ? b.DigDepth : Vanilla;
            // `!(d > 0f)` also catches NaN as well as zero and negatives; e.g. a dig_depth of -3
            // gives 8.
            if (!(d > 0f)) return Vanilla;
            return d;
        }

        internal static float Floor()
        {
            // Negated because ground offsets below zero are depths; a depth of 20 gives -20 in
            // place of the literal -8.
            return -Depth();
        }

        internal static float BottomTest()
        {
            // Keeps the 0.05 m margin that 7.95 has below 8; a depth of 20 gives 19.95.
            return Depth() - 0.05f;
        }
    }

    // Replaces the game's fixed 8 m terrain limit with the configured dig_depth in the
    // terrain methods that carry it.
    [HarmonyPatch]
    internal static class TerrainComp_DigDepth
    {
        /// <summary>
        /// Resolved once when the class initialises and used as call operands by the transpiler.
        /// </summary>
        private static readonly MethodInfo s_floor  = AccessTools.Method(typeof(DigDepth), nameof(DigDepth.Floor));
        private static readonly MethodInfo s_depth  = AccessTools.Method(typeof(DigDepth), nameof(DigDepth.Depth));
        private static readonly MethodInfo s_bottom = AccessTools.Method(typeof(DigDepth), nameof(DigDepth.BottomTest));

        private static IEnumerable<MethodBase> TargetMethods()
        {
            var a = new List<MethodBase>();
            // A missing method is skipped with a warning, so the other targets are still patched.
            foreach (string m in new[] { "LevelTerrain", "RaiseTerrain", "ApplyToHeightmap" })
            {
                MethodInfo t = AccessTools.Method(typeof(TerrainComp), m);
                if (t != null) a.Add(t);
                else TerrainHealthPlugin.Log.LogWarning("Bedrock depth: TerrainComp." + m + " not found.");
            }
            MethodInfo lp = AccessTools.Method(typeof(Heightmap), "AtMaxWorldLevelDepth");
            if (lp != null) a.Add(lp);
            else TerrainHealthPlugin.Log.LogWarning("Bedrock depth: Heightmap.AtMaxWorldLevelDepth not found.");
            // Advanced Terrain Modifiers' precision tool adjusts single vertices through its own
            // code (TerrainOperations, or TerrainCompExtensions on older builds)
            MethodInfo pr = null;
            // The type names are tried in order, and the first one that has PreciseRaiseTerrain
            // wins.
            foreach (string tn in new[] { "TerrainTools.Core.TerrainOperations", "TerrainTools.Extensions.TerrainCompExtensions" })
            {
                var t = AccessTools.TypeByName(tn);
                pr = t != null ? AccessTools.Method(t, "PreciseRaiseTerrain") : null;
                if (pr != null) break;
            }
            if (pr != null) a.Add(pr);
            else if (AccessTools.TypeByName("TerrainTools.TerrainTools") != null)
                TerrainHealthPlugin.Log.LogWarning("Bedrock depth: Advanced Terrain Modifiers' PreciseRaiseTerrain not found - its precision tool keeps 8 m.");
            return a;
        }

        // In these methods the limit shows up as `-8f` (floor), `7.95f` (bottom test) or `8f`
        // followed by a subtraction (depth); each becomes a call reading the configured depth.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            var list = new List<CodeInstruction>(instructions);
            int hit = 0;
            for (int i = 0; i < list.Count; i++)
            {
                // Only float constants pushed by ldc.r4 are candidates.
                if (list[i].opcode != OpCodes.Ldc_R4 || !(list[i].operand is float f)) continue;
                if (f == -8)
                {
                    // The opcode and operand are changed in place, so labels and blocks attached
                    // to the instruction are kept. A parameterless static call returning float
                    // pushes one float, just as ldc.r4 does, so the stack stays balanced.
                    list[i].opcode = OpCodes.Call;
                    list[i].operand = s_floor;
                    hit++;
                }
                else if (f == 7.95f)
                {
                    list[i].opcode = OpCodes.Call;
                    list[i].operand = s_bottom;
                    hit++;
                }
                else if (f == 8 && i + 1 < list.Count && list[i + 1].opcode == OpCodes.Sub)
                {
                    list[i].opcode = OpCodes.Call;
                    list[i].operand = s_depth;
                    hit++;
                }
            }
            string name = original != null ? original.DeclaringType.Name + "." + original.Name : "?";
            if (hit == 0) TerrainHealthPlugin.Log.LogWarning("Bedrock depth: no 8 m limit found in " + name + " - left as is.");
            else TerrainHealthPlugin.Log.LogInfo("Bedrock depth: " + name + " now reads dig_depth (" + hit + ")");
            return list;
        }
    }
}
