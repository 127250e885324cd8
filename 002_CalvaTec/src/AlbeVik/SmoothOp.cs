/*
 * Smooths ground across a disc or square, sent to every client as one package on the named RPC.
 * Send writes the payload, and Handle checks its version, rejects non-finite numbers and clamps
 * the rest before calling Apply. Apply reaches TerrainComp's private fields and Save through
 * reflection, takes one snapshot of the heights, works out every point's correction from it, then
 * writes the corrections into the level array. It then records the operation, saves, rebuilds the
 * heightmap and resets grass over the reach.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AlbeVik
{
    // A soft smooth: each point's height is pulled towards the average of its eight
    // neighbours, fading to nothing at the edge of the disc. The whole message is
    // carried by one package on a named RPC.
    internal static class SmoothOp
    {
        // Marks the package as a smooth message; the version int guards the payload itself.
        internal const int Marker = -7001;
        /// <summary>
        /// A message with any other version is dropped, and s_warned limits the warning to the
        /// first such message.
        /// </summary>
        const int Version = 1;
        static bool s_warned;

        /// <summary>
        /// If any of these lookups comes back null, Ready is false and Apply returns false without
        /// touching the ground.
        /// </summary>
        static readonly FieldInfo f_init = AccessTools.Field(typeof(TerrainComp), "m_initialized");
        static readonly FieldInfo f_hmap = AccessTools.Field(typeof(TerrainComp), "m_hmap");
        static readonly FieldInfo f_width = AccessTools.Field(typeof(TerrainComp), "m_width");
        static readonly FieldInfo f_level = AccessTools.Field(typeof(TerrainComp), "m_levelDelta");
        static readonly FieldInfo f_smooth = AccessTools.Field(typeof(TerrainComp), "m_smoothDelta");
        static readonly FieldInfo f_mod = AccessTools.Field(typeof(TerrainComp), "m_modifiedHeight");
        static readonly FieldInfo f_ops = AccessTools.Field(typeof(TerrainComp), "m_operations");
        static readonly FieldInfo f_lastPoint = AccessTools.Field(typeof(TerrainComp), "m_lastOpPoint");
        static readonly FieldInfo f_lastRadius = AccessTools.Field(typeof(TerrainComp), "m_lastOpRadius");
        static readonly MethodInfo m_save = AccessTools.Method(typeof(TerrainComp), "Save", new Type[] { typeof(bool) });

        static bool Ready
        {
            get
            {
                return f_init != null && f_hmap != null && f_width != null && f_level != null
                    && f_smooth != null && f_mod != null && f_ops != null && f_lastPoint != null
                    && f_lastRadius != null && m_save != null;
            }
        }

        /// <summary>
        /// Returns false without sending when the RPC side is not ready or the view is invalid.
        /// True only means the RPC went out. The write order must match what is read on receipt.
        /// </summary>
        internal static bool Send(TerrainComp comp, Vector3 pos, float radius, float strength, bool square)
        {
            ZNetView view = RemoteOp.ViewOf(comp);
            if (!RemoteOp.Ready || view == null || !view.IsValid()) return false;
            ZPackage pkg = new ZPackage();
            pkg.Write(pos);
            pkg.Write(Vector3.zero);
            pkg.Write(0);          // no territory key
            pkg.Write(0f);         // no rotate offset
            pkg.Write(Marker);
            pkg.Write(Version);
            pkg.Write(radius);
            pkg.Write(strength);
            pkg.Write(square);
            view.InvokeRPC("ZalneNex_TerrainOp", new object[] { pkg });
            return true;
        }

        // Reads the payload written by Send.
        internal static void Handle(TerrainComp comp, ZPackage p, Vector3 pos)
        {
            // Handle starts at the version, so the position, zero vector, key, offset and marker
            // written ahead of it are already off the package.
            int version = p.ReadInt();
            if (version != Version)
            {
                if (!s_warned)
                {
                    s_warned = true;
                    Debug.LogWarning("[ZalneNex] Smooth message from a different plugin version ignored.");
                }
                return;
            }
            float radius = p.ReadSingle();
            float strength = p.ReadSingle();
            bool square = p.ReadBool();
            if (float.IsNaN(radius) || float.IsNaN(strength) || float.IsInfinity(radius) || float.IsInfinity(strength)
                || float.IsNaN(pos.x) || float.IsNaN(pos.z) || float.IsInfinity(pos.x) || float.IsInfinity(pos.z)) return;
            // A radius of 50 becomes 20, and a strength of 0 becomes 0.05.
            radius = Mathf.Clamp(radius, 0.5f, 20f);
            strength = Mathf.Clamp(strength, 0.05f, 1f);
            Apply(comp, pos, radius, strength, square);
        }

        // Reads height across the area borders so a point near the edge averages correctly
        // with its neighbour in the next area.
        static float HeightAt(Heightmap hm, Vector3 hp, float scale, int width, int half, int i, int j)
        {
            // Grid indices 0 to width inclusive lie on this heightmap. Outside it, the world
            // height is turned into a local height by subtracting hp.y. If no heightmap answers,
            // the nearest edge point is used.
            if (i >= 0 && j >= 0 && i <= width && j <= width) return hm.GetHeight(i, j);
            Vector3 wp = new Vector3(hp.x + (i - half) * scale, 0f, hp.z + (j - half) * scale);
            float wy;
            if (Heightmap.GetHeight(wp, out wy)) return wy - hp.y;
            return hm.GetHeight(Mathf.Clamp(i, 0, width), Mathf.Clamp(j, 0, width));
        }

        internal static bool Apply(TerrainComp comp, Vector3 pos, float radius, float strength, bool square)
        {
            if (!Ready) return false;
            if (!(bool)f_init.GetValue(comp)) return false;
            Heightmap hm = f_hmap.GetValue(comp) as Heightmap;
            float[] level = f_level.GetValue(comp) as float[];
            float[] saddle = f_smooth.GetValue(comp) as float[];
            bool[] modMask = f_mod.GetValue(comp) as bool[];
            if (hm == null || level == null || saddle == null || modMask == null) return false;

            int width = (int)f_width.GetValue(comp);
            // There are width+1 vertices per side, and the arrays are indexed z*verts+x.
            int verts = width + 1;
            if (level.Length < verts * verts || saddle.Length < verts * verts || modMask.Length < verts * verts) return false;
            int half = width / 2;
            float scale = hm.m_scale;
            Vector3 hp = hm.transform.position;

            // Example: half 32, scale 1, pos.x-hp.x 3, radius 4 gives min ceil(-1.001)+32=31 and
            // max floor(7.001)+32=39. The 0.001 keeps points lying exactly on the rim.
            int min_x = Mathf.Max(0, Mathf.CeilToInt((pos.x - radius - hp.x) / scale - 0.001f) + half);
            int max_x = Mathf.Min(width, Mathf.FloorToInt((pos.x + radius - hp.x) / scale + 0.001f) + half);
            int min_z = Mathf.Max(0, Mathf.CeilToInt((pos.z - radius - hp.z) / scale - 0.001f) + half);
            int max_z = Mathf.Min(width, Mathf.FloorToInt((pos.z + radius - hp.z) / scale + 0.001f) + half);
            // The shape lies wholly off this heightmap.
            if (min_x > max_x || min_z > max_z) return false;

            // Heights cover the patch plus a one-point ring so the eight-neighbour
            // average has something to read at every point in it.
            int pw = max_x - min_x + 3;
            int ph = max_z - min_z + 3;
            float[] h = new float[pw * ph];
            for (int j = 0; j < ph; j++)
                for (int i = 0; i < pw; i++)
                    h[j * pw + i] = HeightAt(hm, hp, scale, width, half, min_x - 1 + i, min_z - 1 + j);

            // The correction is worked out for the whole disc before anything is
            // applied, so every average is of the old ground and the operation is
            // the same on every client.
            int dw = max_x - min_x + 1;
            // A zero entry means the point is left alone.
            float[] delta = new float[dw * (max_z - min_z + 1)];
            int affected = 0;

            for (int z = min_z; z <= max_z; z++)
            {
                for (int x = min_x; x <= max_x; x++)
                {
                    float px = hp.x + (x - half) * scale;
                    float pz = hp.z + (z - half) * scale;
                    float frac;
                    if (square)
                    {
                        // The square has no fade: points are fully in or fully out, with 0.01 of
                        // slack at the sides.
                        frac = Mathf.Abs(px - pos.x) <= radius + 0.01f && Mathf.Abs(pz - pos.z) <= radius + 0.01f ? 1f : 0f;
                    }
                    else
                    {
                        // Inside 60% of the radius the full strength applies, then it eases to
                        // zero across the outer 40%. Example at radius 5: d=2 gives frac 1, d=4
                        // gives t=0.5 and frac 0.5, d=5 gives 0.
                        float dx = px - pos.x, dz = pz - pos.z;
                        float d = Mathf.Sqrt(dx * dx + dz * dz);
                        if (d > radius) frac = 0f;
                        else { float t = Mathf.Clamp01((radius - d) / (0.4f * radius)); frac = t * t * (3f - 2f * t); }
                    }
                    if (frac <= 0f) continue;

                    // The ring shifts the snapshot by one point in each direction.
                    int gi = (z - (min_z - 1)) * pw + (x - (min_x - 1));
                    float cur = h[gi];
                    // Edge neighbours weigh 2 and diagonals weigh 1, so the eight weights sum to
                    // 12.
                    float avg = (2f * (h[gi - 1] + h[gi + 1] + h[gi - pw] + h[gi + pw])
                        + (h[gi - pw - 1] + h[gi - pw + 1] + h[gi + pw - 1] + h[gi + pw + 1])) / 12f;
                    // Example: strength 0.5, frac 1, avg 1.2 and cur 1.0 give 0.1. Changes under
                    // 0.0005 are skipped.
                    float d2 = strength * frac * (avg - cur);
                    if (Mathf.Abs(d2) < 0.0005f) continue;
                    delta[(z - min_z) * dw + (x - min_x)] = d2;
                    affected++;
                }
            }

            // Nothing is saved or rebuilt when no point moves.
            if (affected == 0) return false;

            for (int z = min_z; z <= max_z; z++)
            {
                for (int x = min_x; x <= max_x; x++)
                {
                    float d2 = delta[(z - min_z) * dw + (x - min_x)];
                    if (d2 == 0f) continue;
                    int i = z * verts + x;
                    // The point's smooth delta is folded into its level delta and then cleared, so
                    // the level array alone holds the new offset. The result is kept between
                    // DigDepth.Floor() and 8.
                    float v = level[i] + saddle[i] + d2;
                    saddle[i] = 0f;
                    level[i] = Mathf.Clamp(v, DigDepth.Floor(), 8f);
                    modMask[i] = true;
                }
            }

            // A square's corners lie about radius*1.42 from its centre, and one metre is added as
            // margin. This reach serves as the last operation radius and the grass reset area.
            float reach = (square ? radius * 1.42f : radius) + 1f;
            // The operation count and last point are updated before Save(false) stores the change.
            f_ops.SetValue(comp, (int)f_ops.GetValue(comp) + 1);
            f_lastPoint.SetValue(comp, pos);
            f_lastRadius.SetValue(comp, reach);
            m_save.Invoke(comp, new object[] { false });

            // Poke makes the heightmap rebuild from the changed data.
            hm.Poke(1, false);
            if (ClutterSystem.instance != null) ClutterSystem.instance.ResetGrass(pos, reach);
            return true;
        }
    }
}
