using System;
using System.Reflection;
using HarmonyLib;
using CalvaTec;
using UnityEngine;

namespace AlbeVik
{
    // Placing a square patch as one normal TerrainComp operation per grid point would mean
    // hundreds of RPCs on a big square. Instead the whole square travels as ONE message
    // carrying a square marker, and the recipient applies it the same way.
    internal static class SquareOp
    {
        internal const int Marker = -7006;
        private const int Version = 1;
        internal const int Dirt = 0, PavedPaint = 1, PavedRoad = 2;
        private static bool s_warned;

        private static readonly FieldInfo f_hmap      = AccessTools.Field(typeof(TerrainComp), "m_hmap");
        private static readonly FieldInfo f_width     = AccessTools.Field(typeof(TerrainComp), "m_width");
        private static readonly FieldInfo f_smooth    = AccessTools.Field(typeof(TerrainComp), "m_smoothDelta");
        private static readonly FieldInfo f_mod       = AccessTools.Field(typeof(TerrainComp), "m_modifiedHeight");
        private static readonly FieldInfo f_paint     = AccessTools.Field(typeof(TerrainComp), "m_modifiedPaint");
        private static readonly FieldInfo f_mask      = AccessTools.Field(typeof(TerrainComp), "m_paintMask");
        private static readonly FieldInfo f_ops       = AccessTools.Field(typeof(TerrainComp), "m_operations");
        private static readonly FieldInfo f_lastPoint = AccessTools.Field(typeof(TerrainComp), "m_lastOpPoint");
        private static readonly FieldInfo f_lastRadius= AccessTools.Field(typeof(TerrainComp), "m_lastOpRadius");
        private static readonly MethodInfo m_save     = AccessTools.Method(typeof(TerrainComp), "Save", new[] { typeof(bool) });

        // Every square patch goes as ONE message. Returns false if the RPC or the ZDO can't be
        // reached, so the caller can fall back.
        internal static bool Send(TerrainComp comp, Vector3 pos, float half, int kind, float height)
        {
            ZNetView view = RemoteOp.ViewOf(comp);
            if (!RemoteOp.Ready || view == null || !view.IsValid()) return false;
            var pkg = new ZPackage();
            pkg.Write(pos);
            // These four fields fill the head of a normal op message; Marker in the fifth slot
            // tells the receiver a square follows.
            pkg.Write(Vector3.zero);
            pkg.Write(0);
            pkg.Write(0f);
            pkg.Write(Marker);
            pkg.Write(Version);
            pkg.Write(half);
            pkg.Write(kind);
            pkg.Write(height);
            view.InvokeRPC("ZalneNex_TerrainOp", pkg);
            return true;
        }

        internal static void Handle(TerrainComp comp, ZPackage p, Vector3 pos)
        {
            int v = p.ReadInt();
            // A different layout would misread the rest of the package, so it is dropped. The
            // warning shows once, shared with the half-width warning.
            if (v != Version)
            {
                if (!s_warned) { s_warned = true; Debug.LogWarning("[ZalneNex] Square tool message from a different plugin version ignored."); }
                return;
            }
            float half = p.ReadSingle();
            int kind = p.ReadInt();
            float height = p.ReadSingle();
            // Non-finite numbers and unknown kinds are dropped without a warning.
            if (float.IsNaN(half) || float.IsInfinity(half) || float.IsNaN(height) || float.IsInfinity(height) || kind < Dirt || kind > PavedRoad ||
                float.IsNaN(pos.x) || float.IsNaN(pos.z) || float.IsInfinity(pos.x) || float.IsInfinity(pos.z)) return;
            if (!SenderCheck.SquareHalf(half))
            {
                if (!s_warned) { s_warned = true; Debug.LogWarning("[ZalneNex] Square tool message with a half-width of " + half + " m ignored."); }
                return;
            }
            Apply(comp, pos, half, kind, height);
        }

        // True if anything was actually changed - a heightmap already in the right state is
        // left alone entirely.
        private static bool Apply(TerrainComp comp, Vector3 pos, float half, int kind, float height)
        {
            if (f_hmap == null || f_width == null || f_smooth == null || f_mod == null || f_paint == null || f_mask == null ||
                f_ops == null || f_lastPoint == null || f_lastRadius == null || m_save == null) return false;
            Heightmap hm = f_hmap.GetValue(comp) as Heightmap;
            // "level" here is the smooth-delta array: the road writes height into the smooth
            // layer, not m_levelDelta.
            float[] level = f_smooth.GetValue(comp) as float[];
            bool[] mod = f_mod.GetValue(comp) as bool[];
            bool[] paint = f_paint.GetValue(comp) as bool[];
            Color[] mask = f_mask.GetValue(comp) as Color[];
            if (hm == null || level == null || mod == null || paint == null || mask == null) return false;
            int width = (int)f_width.GetValue(comp);
            int w = width + 1;
            if (level.Length < w * w || mod.Length < w * w || paint.Length < w * w || mask.Length < w * w) return false;
            int c = width / 2;
            Vector3 org = hm.transform.position;
            float cy = height - org.y;     // the target height in this heightmap

            int changed = 0;
            for (int y = 0; y <= width; y++)
            {
                for (int x = 0; x <= width; x++)
                {
                    int i = y * w + x;
                    if (kind == PavedRoad)
                    {
                        // Height first: the road levels the ground under the square
                        float wx = org.x + (x - c) * hm.m_scale;
                        float wz = org.z + (y - c) * hm.m_scale;
                        if (Mathf.Abs(wx - pos.x) <= half + 0.01f && Mathf.Abs(wz - pos.z) <= half + 0.01f)
                        {
                            // Held to ±1 m, the smooth layer's range, so tall differences are only
                            // partly levelled.
                            float target = Mathf.Clamp(level[i] + (cy - hm.GetHeight(x, y)), -1f, 1f);
                            if (Mathf.Abs(target - level[i]) > 0.0005f) { level[i] = target; mod[i] = true; changed++; }
                        }
                    }
                    // Vertex world position via the heightmap's own conversion
                    Vector3 vp = hm.VertexMaskToWorld(x, y);
                    // Painting uses strict < half on the mask position, so it can cover a slightly
                    // different vertex set than the height step above.
                    if (Mathf.Abs(vp.x - pos.x) >= half || Mathf.Abs(vp.z - pos.z) >= half) continue;
                    Color before = mask[i];
                    // Dirt paints red, paving paints blue; the mask's alpha is left alone.
                    Color after = kind == Dirt ? new Color(1f, 0f, 0f, before.a) : new Color(0f, 0f, 1f, before.a);
                    // An unchanged vertex doesn't count, so a square repeated on the same ground
                    // changes nothing and saves nothing.
                    if (paint[i] && before == after) continue;    // already exactly this
                    mask[i] = after;
                    paint[i] = true;
                    changed++;
                }
            }
            if (changed == 0) return false;
            // Reach out to the square's corners plus a margin
            float reach = half * 1.42f + 1f;
            // Counter, last point and radius are bumped as an op would bump them before Save, so
            // the saved state and neighbouring updates match.
            f_ops.SetValue(comp, (int)f_ops.GetValue(comp) + 1);
            f_lastPoint.SetValue(comp, pos);
            f_lastRadius.SetValue(comp, reach);
            m_save.Invoke(comp, new object[] { false });
            // The heightmap has to be rebuilt so the change shows on this client.
            hm.Poke(1, false);
            if (ClutterSystem.instance != null) ClutterSystem.instance.ResetGrass(pos, reach);
            return true;
        }
    }
}
