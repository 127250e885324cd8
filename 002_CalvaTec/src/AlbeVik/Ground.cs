using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using PrireTo;

namespace AlbeVik
{
    // Ground health: digging costs stone by depth, and hard ground changes less under a stamp.
    internal static class Ground
    {
        // Stone per swing at the vanilla rate.
        internal const float VanillaStonePerSwing = 0.33f;
        // When set, stone is charged at the vanilla rate at any depth.
        [ThreadStatic] internal static bool Vanilla;

        // Hardness of ground at pos, looked up by biome name in the balance file's hardness table;
        // 1 when there is no world generator, no entry or no positive value.
        internal static float Hardness(Vector3 pos)
        {
            var b = PrireTo.Balance.Current;
            if (WorldGenerator.instance == null) { return 1f; }
            string name = WorldGenerator.instance.GetBiome(pos).ToString();
            float v;
            // Zero or negative hardness falls back to 1, so CraterScale never divides by zero.
            return b.Hardness.TryGetValue(name, out v) && v > 0f ? v : 1f;
        }

        // Horizontal scale of a raise/level stamp at pos: the cube root of 1 / hardness.
        internal static float CraterScale(Vector3 pos)
        {
            // Hardness is always positive here. For example hardness 8 gives scale 0.5 and 1/8 the
            // volume, while hardness 1 leaves the stamp as it is.
            float hardness = Hardness(pos);
            return Mathf.Pow(1f / hardness, 2f / 6f); // linear scale, volume changes as scale^3
        }

        /// <summary>
        /// Stone per m³ at the given depth; negative depth counts as 0. For example with
        /// StonePerMetreBonus 0.1, at 5 m the rate is 1.5 times the base.
        /// </summary>
        internal static float StoneRate(float depth)
        {
            if (Vanilla) { return VanillaStonePerSwing / VanillaSwingVolume; } // the vanilla rate, at any level
            // the rate ramps up with depth (StonePerMetreBonus a metre)
            var b = PrireTo.Balance.Current;
            return b.DigStonePerSwing / VanillaSwingVolume * (1f + b.StonePerMetreBonus * Mathf.Max(0f, depth));
        }

        /// <summary>
        /// Stone for a column of ground from depth a down to b: area × k × ((b - a) + bonus × (b² -
        /// a²) / 2). For example area 1, a 0, b 2 and bonus 0.1 gives 2.2 × k. Vanilla ignores
        /// depth.
        /// </summary>
        internal static float StoneBetween(float area, float a, float b)
        {
            if (Vanilla) { return area * (VanillaStonePerSwing / VanillaSwingVolume) * (b - a); }
            var bal = PrireTo.Balance.Current;
            float k = bal.DigStonePerSwing / VanillaSwingVolume;
            return area * k * (b - a + bal.StonePerMetreBonus * (b * b - a * a) * 0.5f); // the integral of the depth-ramped rate from a to b
        }

        // Stone one downward swing lifts at pos with the tool's settings: for every vertex the swing's level pass lowers,
        // the ground above base level at the base rate plus the ground below it down to the dig floor at the ramped rate.
        // Comes out 0 when the swing raises or the fields are missing.
        internal static float DigStone(Vector3 pos, TerrainOp.Settings s)
        {
            // Only lowering swings cost stone. A missing reflected field gives 0 rather than a
            // guess.
            if (s == null || !s.m_raise || s.m_raiseDelta >= 0f
                || s_lvl == null || s_smo == null || s_hm == null || s_w == null) { return 0f; }
            float total = 0f;
            float floor = DigDepth.Depth(); // the server's dig floor, in metres below the seabed
            var hms = new List<Heightmap>();
            // The search radius is padded by 1 m so heightmaps just past the stamp's edge are
            // still included.
            Heightmap.FindHeightmap(pos, s.m_raiseRadius + 1f, hms);
            foreach (Heightmap hm in hms)
            {
                TerrainComp comp = TerrainComp.FindTerrainCompiler(hm.transform.position);
                float[] lvl = comp != null ? s_lvl.GetValue(comp) as float[] : null;
                float[] smo = comp != null ? s_smo.GetValue(comp) as float[] : null;
                int width = hm.m_width;
                // The delta arrays hold (width + 1) vertices per row, so a vertex sits at vy ×
                // cells + vx.
                int cells = width + 1;
                // The radius in vertices: radius 1.5 at scale 1 gives 1.5, so nc = 2.
                float rCells = s.m_raiseRadius / hm.m_scale;
                hm.WorldToVertex(pos, out int cornerX, out int cornerY);
                int nc = Mathf.CeilToInt(rCells);
                float area = hm.m_scale * hm.m_scale;
                float centreDelta = pos.y - hm.transform.position.y; // the delta the pass's world-space Raise formula targets at the swing centre
                for (int vy = Mathf.Max(0, cornerY - nc); vy <= Mathf.Min(width - 1, cornerY + nc); vy++)
                {
                    for (int vx = Mathf.Max(0, cornerX - nc); vx <= Mathf.Min(width - 1, cornerX + nc); vx++)
                    {
                        float rate = 1f;
                        if (!s.m_square)
                        {
                            float d = Vector2.Distance(new Vector2(cornerX, cornerY), new Vector2(vx, vy));
                            if (d > rCells) { continue; } // outside the raised cylinder
                            if (s.m_raisePower > 0f) // shaped falloff; with power 0 the tools in use run it flat
                            {
                                // Linear falloff to 0 at the rim, then shaped by the power. For
                                // example d 0.75 of 1.5 gives 0.5, and with power 2 that becomes
                                // 0.25.
                                rate = 1f - d / rCells;
                                if (s.m_raisePower != 1f) { rate = Mathf.Pow(rate, s.m_raisePower); }
                            }
                        }
                        float baseH = hm.GetHeight(vx, vy);
                        float targetH = centreDelta + s.m_raiseDelta * rate; // the world height the pass writes here this swing
                        if (targetH >= baseH) { continue; } // not lowered here, no stone
                        int idx = vy * cells + vx;
                        float delta = lvl != null && smo != null && idx < lvl.Length && idx < smo.Length
                            ? lvl[idx] + smo[idx] : 0f; // the tool's own level/smooth deltas in this height field, metres
                        // Example: delta +0.3 and a swing lowering 1.0 gives toBase 0.3 at the
                        // base rate, then 0.7 charged from depth 0. Delta -2 gives toBase 0, and
                        // the whole drop is charged from depth 2.
                        float under = Mathf.Max(0f, -delta); // ground below base level the swing reaches first, on the way down
                        float toBase = Mathf.Min(Mathf.Max(0f, delta), baseH - targetH); // the ground above base level it removes on the way, at the base rate
                        total += toBase * area * StoneRate(0f);
                        float remainder = baseH - targetH - toBase; // ground below base level it still has to reach
                        if (remainder > 0f && under < floor) // the server's dig floor caps the hole: ground already there takes none
                        {
                            // Charging stops at the floor, so ground the swing would lower past it
                            // costs nothing.
                            total += StoneBetween(area, under, Mathf.Min(floor, under + remainder));
                        }
                    }
                }
            }
            return total;
        }

        // Depth below base level of the ground under pos: the level and smooth deltas in the terrain
        // compiler at the vertex pos snaps to.
        internal static float DepthAt(Vector3 pos)
        {
            // Any reflection error is reported once through Quiet.Once and gives 0. Raised ground
            // also gives 0, since only depth below base level counts.
            try
            {
                TerrainComp comp = TerrainComp.FindTerrainCompiler(pos);
                if (comp == null || s_lvl == null || s_smo == null || s_hm == null || s_w == null) { return 0f; }
                float[] lvl = s_lvl.GetValue(comp) as float[];
                float[] smo = s_smo.GetValue(comp) as float[];
                Heightmap hm = s_hm.GetValue(comp) as Heightmap;
                if (lvl == null || smo == null || hm == null) { return 0f; }
                int width = (int)s_w.GetValue(comp);
                hm.WorldToVertex(pos, out int cx, out int cy);
                // Bounds allow cx and cy up to width, since each row holds width + 1 vertices.
                if (cx < 0 || cy < 0 || cx > width || cy > width) { return 0f; }
                int idx = cy * (width + 1) + cx;
                return idx < lvl.Length && idx < smo.Length ? Mathf.Max(0f, -(lvl[idx] + smo[idx])) : 0f; // m below base level now
            }
            catch (Exception e) { Quiet.Once("TerrainHealth: Ground.DepthAt", e); return 0f; }
        }

        // m³ of ground a swing of this shape moves: 2π × radius² × depth ÷ ((power+1) × (power+2))
        internal static float DigVolume(float radius, float depth, float power)
        {
            // Negative power is treated as 0, a flat stamp.
            float p = power > 0f ? power : 0f;
            // This is the falloff (1 - ρ/r)^p integrated over the disc. For power 0 it reduces to
            // π × r² × depth.
            return (float)Math.PI * 2f * radius * radius * depth / ((p + 1f) * (p + 2f));
        }

        /// <summary>
        /// 2π × 2.25 × 0.5 / (1.5 × 2.5) ≈ 1.885 m³, so the vanilla 0.33 stone a swing works out to
        /// about 0.175 per m³.
        /// </summary>
        internal static readonly float VanillaSwingVolume = DigVolume(1.5f, 0.5f, 0.5f); // radius 1.5, depth 0.5, power 0.5
        /// <summary>
        /// Looked up once by name. If any is null, DigStone and DepthAt return 0.
        /// </summary>
        static readonly FieldInfo s_lvl = AccessTools.Field(typeof(TerrainComp), "m_levelDelta");
        static readonly FieldInfo s_smo = AccessTools.Field(typeof(TerrainComp), "m_smoothDelta");
        static readonly FieldInfo s_hm = AccessTools.Field(typeof(TerrainComp), "m_hmap");
        static readonly FieldInfo s_w = AccessTools.Field(typeof(TerrainComp), "m_width");
    }
}
