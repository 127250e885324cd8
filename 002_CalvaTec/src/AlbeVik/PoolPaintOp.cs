/*
 * Paints the mask of a square of terrain red through the same "ZalneNex_TerrainOp" RPC the other
 * ops use. Send writes the common head, then Marker, the version and the half-width. Handle checks
 * and clamps these, then calls Apply. Apply reaches the paint arrays by reflection. When at least
 * one vertex changes, it bumps the op counter, saves, and refreshes the mesh and grass.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AlbeVik
{
    // "Set pools" paints the red mask over every vertex in the square. A vertex that already
    // carries that paint is skipped, so a repeated pass over the same spot changes nothing.
    internal static class PoolPaintOp
    {
        /// <summary>
        /// Distinct from the other ops' markers so the receiver can route the message here.
        /// </summary>
        internal const int Marker = -7005;
        private const int Version = 1;
        /// <summary>
        /// Makes the version warning appear only once per process.
        /// </summary>
        private static bool s_warned;

        internal static bool Send(TerrainComp comp, Vector3 pos, float half)
        {
            ZNetView view = RemoteOp.ViewOf(comp);
            // False means nothing was sent: the remote path is not ready or the view is invalid.
            if (!RemoteOp.Ready || view == null || !view.IsValid()) return false;

            ZPackage pkg = new ZPackage();
            pkg.Write(pos);
            pkg.Write(Vector3.zero);
            pkg.Write(0);
            pkg.Write(0f);
            pkg.Write(Marker);
            pkg.Write(Version);
            pkg.Write(half);
            view.InvokeRPC("ZalneNex_TerrainOp", pkg);
            return true;
        }

        internal static void Handle(TerrainComp comp, ZPackage p, Vector3 pos)
        {
            // The reader sits right after Marker, so the version comes first, as Send wrote it.
            int ver = p.ReadInt();
            if (ver != Version)
            {
                if (!s_warned)
                {
                    s_warned = true;
                    Debug.LogWarning("[ZalneNex] Pool paint message from a different plugin version ignored.");
                }
                return;
            }
            float half = p.ReadSingle();
            // A non-finite half-width or x/z position drops the message without a log.
            if (float.IsNaN(half) || float.IsInfinity(half) || float.IsNaN(pos.x)
                || float.IsNaN(pos.z) || float.IsInfinity(pos.x) || float.IsInfinity(pos.z)) return;
            // The clamp keeps the half-width between 0.5 and 10.
            Apply(comp, pos, Mathf.Clamp(half, 0.5f, 10f));
        }

        /// <summary>
        /// Resolved once; any null field makes Apply return false.
        /// </summary>
        private static readonly FieldInfo f_hmap   = AccessTools.Field(typeof(TerrainComp), "m_hmap");
        private static readonly FieldInfo f_width  = AccessTools.Field(typeof(TerrainComp), "m_width");
        private static readonly FieldInfo f_paint  = AccessTools.Field(typeof(TerrainComp), "m_modifiedPaint");
        private static readonly FieldInfo f_mask   = AccessTools.Field(typeof(TerrainComp), "m_paintMask");
        private static readonly FieldInfo f_ops    = AccessTools.Field(typeof(TerrainComp), "m_operations");
        private static readonly FieldInfo f_lastPoint = AccessTools.Field(typeof(TerrainComp), "m_lastOpPoint");
        private static readonly FieldInfo f_lastRadius = AccessTools.Field(typeof(TerrainComp), "m_lastOpRadius");
        private static readonly MethodInfo m_save = AccessTools.Method(typeof(TerrainComp), "Save", new System.Type[] { typeof(bool) });

        private static bool Apply(TerrainComp comp, Vector3 pos, float half)
        {
            if (f_hmap == null || f_width == null || f_paint == null || f_mask == null || f_ops == null
                || f_lastPoint == null || f_lastRadius == null || m_save == null) return false;
            Heightmap hmap = f_hmap.GetValue(comp) as Heightmap;
            bool[] paint   = f_paint.GetValue(comp) as bool[];
            Color[] mask   = f_mask.GetValue(comp) as Color[];
            if (hmap == null || paint == null || mask == null) return false;
            int width      = (int)f_width.GetValue(comp);
            int edge       = width + 1;
            // Both arrays must cover edge × edge vertices. A width of 64 needs 4225 entries.
            if (paint.Length < edge * edge || mask.Length < edge * edge) return false;

            int count = 0;
            for (int iy = 0; iy <= width; iy++)
            {
                for (int ix = 0; ix <= width; ix++)
                {
                    Vector3 vp = hmap.VertexMaskToWorld(ix, iy);
                    // The bound is strict, so a vertex exactly half away from pos on either axis
                    // is left unpainted.
                    if (Mathf.Abs(vp.x - pos.x) >= half || Mathf.Abs(vp.z - pos.z) >= half) continue;
                    int i = iy * edge + ix;
                    Color c = mask[i];
                    // Red 1, green and blue 0, keeping the vertex's existing alpha.
                    Color painted = new Color(1f, 0f, 0f, c.a);
                    // Only a vertex already flagged and holding this exact colour is skipped.
                    if (paint[i] && c == painted) continue;
                    mask[i] = painted;
                    paint[i] = true;
                    count++;
                }
            }
            // With no change, nothing is saved and the counter stays put.
            if (count == 0) return false;

            // Just over the half-diagonal plus 1, so the grass reset covers the square's corners.
            // Half 5 gives 8.1.
            float r = half * 1.42f + 1f;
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
