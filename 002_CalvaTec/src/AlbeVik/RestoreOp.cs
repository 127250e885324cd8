using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AlbeVik
{
    // The client -> server restore request. The height layers live in the terrain delta, so the
    // restore runs where that delta is written: the client sends the request and the server
    // rewrites the vertices in the square.
    internal static class RestoreOp
    {
        /// <summary>
        /// Tells this op apart from others arriving on the shared RPC; it is written right after
        /// the placeholder fields and must not collide with the markers of the level and pool paint
        /// ops.
        /// </summary>
        internal const int Marker = -7002;
        // 2: +fill for the proportional level.
        private const int Version = 2;
        private static bool s_warned;

        // Manual sends always go to the server: the restore op is client -> server only.
        internal static bool Send(TerrainComp comp, Vector3 pos, float half, float fill)
        {
            // Sending needs a valid view of this terrain component; without one nothing is sent
            // and the caller gets false.
            ZNetView view = RemoteOp.ViewOf(comp);
            if (!RemoteOp.Ready || view == null || !view.IsValid()) return false;

            ZPackage pkg = new ZPackage();
            pkg.Write(pos);
            // The direction, int and float written ahead of the marker are placeholders that keep
            // the packet's leading layout, so a handler can read position and marker the same way
            // for every op.
            pkg.Write(Vector3.zero);
            pkg.Write(0);
            pkg.Write(0f);
            pkg.Write(Marker);
            // Any change to the payload after the marker must raise Version, or a peer on the
            // other layout would read the fields misaligned.
            pkg.Write(Version);
            pkg.Write(half);
            pkg.Write(fill);
            view.InvokeRPC("ZalneNex_TerrainOp", pkg);
            return true;
        }

        /// <summary>
        /// Reads what follows the marker; pos has already been read from the packet by the caller.
        /// </summary>
        internal static void Handle(TerrainComp comp, ZPackage p, Vector3 pos)
        {
            int ver = p.ReadInt();
            if (ver != Version)
            {
                // Warns only once so a peer on another build cannot flood the log.
                if (!s_warned)
                {
                    s_warned = true;
                    Debug.LogWarning("[ZalneNex] Restore message from a different plugin version ignored.");
                }
                return;
            }
            float half = p.ReadSingle();
            float fill = p.ReadSingle();
            // Payload values come from the network, so NaN or infinite ones are dropped before any
            // vertex is touched.
            if (float.IsNaN(half) || float.IsInfinity(half) || float.IsNaN(fill) || float.IsInfinity(fill)
                || float.IsNaN(pos.x) || float.IsNaN(pos.z) || float.IsInfinity(pos.x) || float.IsInfinity(pos.z)) return;
            // The same clamps as ApplyHere, so the server never works on a square wider than 10
            // units per side from the centre or a fill outside 0..1.
            Apply(comp, pos, Mathf.Clamp(half, 0.5f, 10f), Mathf.Clamp01(fill));
        }

        /// <summary>
        /// Private TerrainComp members reached by reflection; if a name no longer resolves, the
        /// field is null and every method here returns without editing.
        /// </summary>
        private static readonly FieldInfo f_hmap   = AccessTools.Field(typeof(TerrainComp), "m_hmap");
        private static readonly FieldInfo f_width  = AccessTools.Field(typeof(TerrainComp), "m_width");
        private static readonly FieldInfo f_level  = AccessTools.Field(typeof(TerrainComp), "m_levelDelta");
        private static readonly FieldInfo f_smooth = AccessTools.Field(typeof(TerrainComp), "m_smoothDelta");
        private static readonly FieldInfo f_mod    = AccessTools.Field(typeof(TerrainComp), "m_modifiedHeight");
        private static readonly FieldInfo f_paint  = AccessTools.Field(typeof(TerrainComp), "m_modifiedPaint");
        private static readonly FieldInfo f_ops    = AccessTools.Field(typeof(TerrainComp), "m_operations");
        private static readonly FieldInfo f_lastPoint = AccessTools.Field(typeof(TerrainComp), "m_lastOpPoint");
        private static readonly FieldInfo f_lastRadius = AccessTools.Field(typeof(TerrainComp), "m_lastOpRadius");
        private static readonly MethodInfo m_save = AccessTools.Method(typeof(TerrainComp), "Save", new System.Type[] { typeof(bool) });

        // Within the square: the volume raised above natural terrain is added to raised, and every
        // dug vertex is listed as { area, depth }.
        internal static void Measure(TerrainComp comp, Vector3 pos, float half, ref float raised, List<float[]> dug)
        {
            // On missing reflection handles, raised and dug are left as they were.
            if (f_hmap == null || f_width == null || f_level == null || f_smooth == null) return;
            Heightmap hmap = f_hmap.GetValue(comp) as Heightmap;
            float[] level  = f_level.GetValue(comp) as float[];
            float[] smooth = f_smooth.GetValue(comp) as float[];
            if (hmap == null || level == null || smooth == null) return;
            int width      = (int)f_width.GetValue(comp);
            int edge       = width + 1;
            // The layers hold (width+1)^2 vertices; shorter arrays would overrun the index below.
            if (level.Length < edge * edge || smooth.Length < edge * edge) return;
            int offset     = width / 2;
            Vector3 hpos   = hmap.transform.position;
            float area     = hmap.m_scale * hmap.m_scale;
            // Runs over width cells, not width+1 vertices, so the last row and column are not
            // measured, unlike Apply.
            for (int iy = 0; iy < width; iy++)
            {
                for (int ix = 0; ix < width; ix++)
                {
                    float x = hpos.x + (ix - offset) * hmap.m_scale;
                    float z = hpos.z + (iy - offset) * hmap.m_scale;
                    // The 0.01 slack keeps a vertex lying exactly on the square's edge in despite
                    // float error.
                    if (Mathf.Abs(x - pos.x) > half + 0.01f || Mathf.Abs(z - pos.z) > half + 0.01f) continue;
                    int i   = iy * edge + ix;
                    float d = level[i] + smooth[i];
                    // Example: scale 1 and an offset of 0.5 adds 0.5 to raised; an offset of -0.3
                    // lists {1, 0.3}.
                    if (d > 0f) raised += d * area;
                    else if (d < 0f) dug.Add(new float[] { area, -d });
                }
            }
        }

        // The height offset of the vertex nearest to pos.
        internal static bool OffsetAt(TerrainComp comp, Vector3 pos, out float d)
        {
            // d stays 0 whenever false is returned.
            d = 0f;
            if (comp == null || f_hmap == null || f_width == null || f_level == null || f_smooth == null) return false;
            Heightmap hmap = f_hmap.GetValue(comp) as Heightmap;
            float[] level  = f_level.GetValue(comp) as float[];
            float[] smooth = f_smooth.GetValue(comp) as float[];
            if (hmap == null || level == null || smooth == null || hmap.m_scale <= 0f) return false;
            int width      = (int)f_width.GetValue(comp);
            int edge       = width + 1;
            Vector3 hpos   = hmap.transform.position;
            // Rounds to the nearest vertex; width/2 moves the heightmap centre to grid index
            // 0-based.
            int ix         = Mathf.RoundToInt((pos.x - hpos.x) / hmap.m_scale) + width / 2;
            int iy         = Mathf.RoundToInt((pos.z - hpos.z) / hmap.m_scale) + width / 2;
            // ix and iy may equal width, since the grid has width+1 vertices per side.
            if (ix < 0 || iy < 0 || ix > width || iy > width) return false;
            int i          = iy * edge + ix;
            if (i >= level.Length || i >= smooth.Length) return false;
            d = level[i] + smooth[i];
            return true;
        }

        // The local path into the same restore the server runs:
        //   - every edited vertex in the square is rewritten into the level layer
        //   - a pit is filled by the given share of its depth, anything else is erased,
        //     landing on natural terrain
        //   - the paint under the square is cleared and the grass there regenerated
        //   - the op counter moves, which marks the terrain as changed
        internal static bool ApplyHere(TerrainComp comp, Vector3 pos, float half, float fill)
        {
            return Apply(comp, pos, Mathf.Clamp(half, 0.5f, 10f), Mathf.Clamp01(fill));
        }

        /// <summary>
        /// Callers clamp half and fill first. Returns false when nothing in the square changed, and
        /// then nothing is saved or marked.
        /// </summary>
        private static bool Apply(TerrainComp comp, Vector3 pos, float half, float fill)
        {
            if (f_hmap == null || f_width == null || f_level == null || f_smooth == null || f_mod == null ||
                f_paint == null || f_ops == null || f_lastPoint == null || f_lastRadius == null || m_save == null) return false;
            Heightmap hmap = f_hmap.GetValue(comp) as Heightmap;
            float[] level  = f_level.GetValue(comp) as float[];
            float[] smooth = f_smooth.GetValue(comp) as float[];
            bool[] mod     = f_mod.GetValue(comp) as bool[];
            bool[] paint   = f_paint.GetValue(comp) as bool[];
            if (hmap == null || level == null || smooth == null || mod == null || paint == null) return false;
            int width      = (int)f_width.GetValue(comp);
            int edge       = width + 1;
            if (level.Length < edge * edge || smooth.Length < edge * edge || mod.Length < edge * edge || paint.Length < edge * edge) return false;

            int offset     = width / 2;
            Vector3 hpos   = hmap.transform.position;
            int count      = 0;
            for (int iy = 0; iy <= width; iy++)
            {
                for (int ix = 0; ix <= width; ix++)
                {
                    int i = iy * edge + ix;
                    float x = hpos.x + (ix - offset) * hmap.m_scale;
                    float z = hpos.z + (iy - offset) * hmap.m_scale;
                    // Only vertices that already carry an edit are rewritten, so untouched ground
                    // keeps no delta.
                    if (Mathf.Abs(x - pos.x) <= half + 0.01f && Mathf.Abs(z - pos.z) <= half + 0.01f &&
                        (mod[i] || level[i] != 0f || smooth[i] != 0f))
                    {
                        float d = level[i] + smooth[i];
                        // The fill is proportional to what was taken AT THIS VERTEX, so the
                        // ground re-levels uniformly. A fill of 0 erases the edit, landing on
                        // natural terrain.
                        float target = d < 0f ? d * (1f - fill) : 0f;
                        // Drops float residue so a near-zero vertex counts as unmodified.
                        if (Mathf.Abs(target) < 0.0005f) target = 0f;
                        level[i]  = target;
                        smooth[i] = 0f;
                        // The vertex counts as modified only if part of the pit stays, e.g. depth
                        // -2 with fill 0.25 keeps -1.5.
                        mod[i]    = target != 0f;
                        count++;
                    }
                    if (paint[i])
                    {
                        Vector3 vp = hmap.VertexMaskToWorld(ix, iy);
                        // Paint uses the mask's own vertex positions and a strict bound, unlike
                        // the height test.
                        if (Mathf.Abs(vp.x - pos.x) < half && Mathf.Abs(vp.z - pos.z) < half) { paint[i] = false; count++; }
                    }
                }
            }
            if (count == 0) return false;

            // 1.42 is a bit over the square's half-diagonal factor, so the radius covers the
            // square's corners plus one unit: half 2 gives 3.84.
            float r = half * 1.42f + 1f;
            // The counter must move before Save so the change is seen as new.
            f_ops.SetValue(comp, (int)f_ops.GetValue(comp) + 1);
            f_lastPoint.SetValue(comp, pos);
            f_lastRadius.SetValue(comp, r);
            m_save.Invoke(comp, new object[] { false });
            hmap.Poke(1, false);
            if (ClutterSystem.instance != null) ClutterSystem.instance.ResetGrass(pos, r);
            return true;
        }
    }
}
