/*
 * Levels a square of terrain to one absolute height. Send packs the request into the
 * "ZalneNex_TerrainOp" RPC as a position, a zero vector, a zero int and a zero float, then Marker,
 * the version, the half-width and the height. Handle reads what follows Marker, drops a mismatched
 * version or non-finite input, clamps the half-width and calls Apply. Apply reads the component's
 * private layers by reflection and rewrites the vertices in the square. Only when something
 * changed does it bump the op counter, save, and refresh the mesh and grass.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AlbeVik
{
    // Leveling to an absolute height. Every vertex in the square is moved toward the one
    // absolute height, bounded by the dig floor below and a fixed ceiling above. A vertex that
    // already sits at its target no longer counts as a change, so against a cursor that does not
    // move the op settles where it is.
    //
    // A client asks the server over RPC; the server writes the height layers.
    internal static class LevelOp
    {
        /// <summary>
        /// Sent in the op slot of the shared RPC; each op here has its own negative value (restore
        /// -7002, level -7003, pool paint -7005).
        /// </summary>
        internal const int Marker = -7003;
        private const int Version = 1;
        /// <summary>
        /// Set on the first mismatch, so the warning is logged once per process rather than once
        /// per message.
        /// </summary>
        private static bool s_warned;

        internal static bool Send(TerrainComp comp, Vector3 pos, float half, float height)
        {
            // Returns false without sending when the remote path is not ready or the view is
            // invalid, so the caller knows nothing went out.
            ZNetView view = RemoteOp.ViewOf(comp);
            if (!RemoteOp.Ready || view == null || !view.IsValid()) return false;

            ZPackage pkg = new ZPackage();
            pkg.Write(pos);
            pkg.Write(Vector3.zero);
            pkg.Write(0);
            pkg.Write(0f);
            pkg.Write(Marker);
            pkg.Write(Version);
            pkg.Write(half);
            pkg.Write(height);
            view.InvokeRPC("ZalneNex_TerrainOp", pkg);
            return true;
        }

        internal static void Handle(TerrainComp comp, ZPackage p, Vector3 pos)
        {
            // The reader sits just past Marker, so the first value is the version Send wrote next.
            int ver = p.ReadInt();
            if (ver != Version)
            {
                if (!s_warned)
                {
                    s_warned = true;
                    Debug.LogWarning("[ZalneNex] Level message from a different plugin version ignored.");
                }
                return;
            }
            float half = p.ReadSingle();
            float height = p.ReadSingle();
            // Non-finite input is dropped silently. Only x and z of pos are tested, since those
            // alone place the square.
            if (float.IsNaN(half) || float.IsInfinity(half) || float.IsNaN(height) || float.IsInfinity(height)
                || float.IsNaN(pos.x) || float.IsNaN(pos.z) || float.IsInfinity(pos.x) || float.IsInfinity(pos.z)) return;
            // For example, a half-width of 25 becomes 10 and one of 0.1 becomes 0.5. The result of
            // Apply is ignored here.
            Apply(comp, pos, Mathf.Clamp(half, 0.5f, 10f), height);
        }

        /// <summary>
        /// Looked up once by name. A field that is not found stays null, and Apply then returns
        /// false without touching the terrain.
        /// </summary>
        private static readonly FieldInfo f_hmap   = AccessTools.Field(typeof(TerrainComp), "m_hmap");
        private static readonly FieldInfo f_width  = AccessTools.Field(typeof(TerrainComp), "m_width");
        private static readonly FieldInfo f_level  = AccessTools.Field(typeof(TerrainComp), "m_levelDelta");
        private static readonly FieldInfo f_smooth = AccessTools.Field(typeof(TerrainComp), "m_smoothDelta");
        private static readonly FieldInfo f_mod    = AccessTools.Field(typeof(TerrainComp), "m_modifiedHeight");
        private static readonly FieldInfo f_paint  = AccessTools.Field(typeof(TerrainComp), "m_modifiedPaint");
        private static readonly FieldInfo f_mask   = AccessTools.Field(typeof(TerrainComp), "m_paintMask");
        private static readonly FieldInfo f_ops    = AccessTools.Field(typeof(TerrainComp), "m_operations");
        private static readonly FieldInfo f_lastPoint = AccessTools.Field(typeof(TerrainComp), "m_lastOpPoint");
        private static readonly FieldInfo f_lastRadius = AccessTools.Field(typeof(TerrainComp), "m_lastOpRadius");
        private static readonly MethodInfo m_save = AccessTools.Method(typeof(TerrainComp), "Save", new System.Type[] { typeof(bool) });

        // Shaped like RestoreOp.ApplyHere: the result lands in the level layer and the smooth
        // layer is emptied. The paint under the square is reset and the grass regenerated.
        private static bool Apply(TerrainComp comp, Vector3 pos, float half, float height)
        {
            if (f_hmap == null || f_width == null || f_level == null || f_smooth == null || f_mod == null ||
                f_paint == null || f_mask == null || f_ops == null || f_lastPoint == null || f_lastRadius == null || m_save == null) return false;
            Heightmap hmap = f_hmap.GetValue(comp) as Heightmap;
            float[] level  = f_level.GetValue(comp) as float[];
            float[] smooth = f_smooth.GetValue(comp) as float[];
            bool[] mod     = f_mod.GetValue(comp) as bool[];
            bool[] paint   = f_paint.GetValue(comp) as bool[];
            Color[] mask   = f_mask.GetValue(comp) as Color[];
            if (hmap == null || level == null || smooth == null || mod == null || paint == null || mask == null) return false;
            int width      = (int)f_width.GetValue(comp);
            int edge       = width + 1;
            // The layers hold edge × edge vertices, row by row. A width of 64 gives edge 65 and
            // 4225 entries. A shorter array stops the op before any write.
            if (level.Length < edge * edge || smooth.Length < edge * edge || mod.Length < edge * edge || paint.Length < edge * edge || mask.Length < edge * edge) return false;

            int offset     = width / 2;
            Vector3 hpos   = hmap.transform.position;
            // The target as an offset from the heightmap's own height.
            float target   = height - hpos.y;
            float floor    = DigDepth.Floor();
            int count      = 0;
            for (int iy = 0; iy <= width; iy++)
            {
                for (int ix = 0; ix <= width; ix++)
                {
                    int i = iy * edge + ix;
                    // Column width/2 sits at the heightmap origin. With width 64 and scale 1, ix
                    // 32 maps to hpos.x and ix 0 to 32 units below it.
                    float x = hpos.x + (ix - offset) * hmap.m_scale;
                    float z = hpos.z + (iy - offset) * hmap.m_scale;
                    // The 0.01 slack keeps vertices that lie exactly on the square's border
                    // despite float error.
                    if (Mathf.Abs(x - pos.x) <= half + 0.01f && Mathf.Abs(z - pos.z) <= half + 0.01f)
                    {
                        // Example: height 40 with hpos.y 30 gives a target of 10. If GetHeight
                        // returns 7, ground is 3; with level 1 and smooth 0.5, v is 4.5 before the
                        // clamp.
                        float ground = target - hmap.GetHeight(ix, iy);
                        float v = Mathf.Clamp(level[i] + smooth[i] + ground, floor, 8f);
                        // A leftover smooth value still counts as a change, because it is folded
                        // into level and then cleared.
                        if (Mathf.Abs(v - level[i]) > 0.0005f || smooth[i] != 0f)
                        {
                            level[i]  = v;
                            smooth[i] = 0f;
                            mod[i]    = true;
                            count++;
                        }
                    }
                    Vector3 vp = hmap.VertexMaskToWorld(ix, iy);
                    // Paint uses the mask's own vertex positions and a strict bound, so its border
                    // can differ from the height test's.
                    if (Mathf.Abs(vp.x - pos.x) < half && Mathf.Abs(vp.z - pos.z) < half)
                    {
                        Color c = mask[i];
                        Color unpainted = new Color(1f, 0f, 0f, c.a);
                        // Writes red 1 with green and blue 0 and keeps the existing alpha. Skipped
                        // when the vertex is already flagged with that colour.
                        if (!paint[i] || c != unpainted) { mask[i] = unpainted; paint[i] = true; count++; }
                    }
                }
            }
            // Nothing changed, so the counter, the save and the grass reset are all skipped.
            if (count == 0) return false;

            // half × 1.42 is just over the square's half-diagonal, and the extra 1 widens the
            // circle. Half 10 gives 15.2.
            float r = half * 1.42f + 1f;
            f_ops.SetValue(comp, (int)f_ops.GetValue(comp) + 1);
            f_lastPoint.SetValue(comp, pos);
            f_lastRadius.SetValue(comp, r);
            // The counter and last-op fields are set before Save runs, so the save sees them.
            m_save.Invoke(comp, new object[] { false });
            hmap.Poke(1, false);
            if (ClutterSystem.instance != null) ClutterSystem.instance.ResetGrass(pos, r);
            return true;
        }
    }
}
