using System;
using System.Collections.Generic;
using System.Reflection;
using AlbeVik;
using HarmonyLib;
using UnityEngine;

namespace ObraTec
{
    // The lake body: boxes cloned from a vanilla water piece. The template has its
    // network view removed and its surface renderer switched off, so every box is a
    // local water volume.
    internal static class FlowLocalWater
    {
        private static GameObject s_holder;   // inactive parking spot; the template lives here
        private static GameObject s_template; // hollow clone of the donor, never visible by itself
        private static Material s_surface;
        private static bool Ready()
        {
            // The template is built once and reused; a failed attempt returns false and is retried
            // on the next call.
            if (s_template != null) return true;
            GameObject donor = AlbeVik.WaterPieces.Prefab(0);
            if (donor == null) return false;
            // The holder stays inactive, so the template parked under it never runs or renders,
            // while clones made from it under an active parent do.
            if (s_holder == null)
            {
                s_holder = new GameObject("ZalneNex_FlowTemplates");
                s_holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(s_holder);
            }
            GameObject t = UnityEngine.Object.Instantiate(donor, s_holder.transform);
            t.name = "zalnenex_flow_water";
            ZNetView zv = t.GetComponent<ZNetView>();
            // Without a network view the clone stays a purely local object that the network layer
            // never syncs or tracks.
            if (zv != null) UnityEngine.Object.DestroyImmediate(zv);
            WaterVolume wv = t.GetComponent<WaterVolume>();
            // A half-built clone stays under the holder and s_template stays null, so the next
            // call builds another.
            if (wv == null || wv.m_waterSurface == null) return false;
            s_surface = wv.m_waterSurface.sharedMaterial;
            // Only the template's surface renderer is turned off; callers get the material through
            // SurfaceMaterial to draw the surface themselves.
            wv.m_waterSurface.enabled = false;
            s_template = t;
            return true;
        }

        internal static Material SurfaceMaterial() { return Ready() ? s_surface : null; }

        // One collider box spanning w x h cells at local centre (cx, cz). depth
        // decides both the bottom of the collider and how deep the volume reads,
        // so every piece gets its own numbers.
        internal static GameObject MakeBox(Transform parent, float cx, float cz,
            int w, int h, float depth)
        {
            if (!Ready()) return null;
            GameObject g = UnityEngine.Object.Instantiate(s_template, parent);
            g.name = "lake_box";
            Vector3 s = s_template.transform.localScale;
            float cell = WaterPieces.Sizes[0];
            // Scale is the donor scale times cells per donor size. With a donor size of 4 and a 6
            // x 2 box, x grows by 1.5 and z shrinks by 0.5.
            g.transform.localScale = new Vector3(s.x * w / cell, s.y, s.z * h / cell);
            g.transform.localPosition = new Vector3(cx, 0f, cz);
            g.transform.localRotation = Quaternion.identity;

            // The clone inherits the donor's collider. Re-cut it from one unit above
            // the surface offset down to the depth: the collider sits in local space,
            // so the box's own scale applies.
            BoxCollider bc = g.GetComponent<BoxCollider>();
            WaterVolume wv = g.GetComponent<WaterVolume>();
            if (bc != null && wv != null)
            {
                // Guards against a zero y scale, which would divide the collider heights by zero.
                float yScale = Mathf.Max(0.0001f, s.y);
                // Example: surface offset 0, depth 3, y scale 1 gives a collider from +1 down to
                // -3, so size 4 with its centre at -1.
                float topY = (wv.m_surfaceOffset + 1f) / yScale;
                float botY = (wv.m_surfaceOffset - depth) / yScale;
                bc.center = new Vector3(bc.center.x, (topY + botY) * 0.5f, bc.center.z);
                bc.size = new Vector3(bc.size.x, topY - botY, bc.size.z);
                // Depth saturates at 10: depth 3 reads as 0.3, and anything 10 or deeper reads as
                // 1.
                wv.m_forceDepth = Mathf.Clamp01(depth / 10f);
            }
            // Clones of a template under an inactive parent may carry its active flag, so the box
            // is switched on explicitly.
            if (!g.activeSelf) g.SetActive(true);
            return g;
        }
    }

    // Paints the vertices around every lake cell as cleared ground, so the lake bed
    // shows no vegetation and no grass.
    internal static class FlowPaint
    {
        internal const int Marker = -7004;
        private const int Version = 1;
        private const int Chunk = 500;

        // Sends every cell not yet in sent, grouped by terrain compiler. Cells without
        // a heightmap or a valid view stay out of sent and are left for a later pass.
        internal static void Send(IEnumerable<long> cells, HashSet<long> sent)
        {
            // Nothing is added to sent here, so a later call with the same cells sends them all
            // again.
            if (!AlbeVik.RemoteOp.Ready) return;
            Dictionary<TerrainComp, List<long>> buckets = new Dictionary<TerrainComp, List<long>>();
            foreach (long key in cells)
            {
                if (sent.Contains(key)) continue;
                Heightmap hm = Heightmap.FindHeightmap(new Vector3(FlowSolver.KeyX(key), 0f, FlowSolver.KeyZ(key)));
                if (hm == null) continue;
                TerrainComp comp = hm.GetAndCreateTerrainCompiler();
                if (comp == null) continue;
                List<long> list;
                // Cells are grouped per compiler so each RPC carries only cells owned by that
                // terrain chunk.
                if (!buckets.TryGetValue(comp, out list)) { list = new List<long>(); buckets[comp] = list; }
                list.Add(key);
            }
            foreach (KeyValuePair<TerrainComp, List<long>> kv in buckets)
            {
                ZNetView zv = AlbeVik.RemoteOp.ViewOf(kv.Key);
                if (zv == null || !zv.IsValid()) continue;
                // Batches stay at 500 cells at most, the same cap Handle enforces when reading.
                // For example, 1200 cells go out as 500, 500 and 200.
                for (int i = 0; i < kv.Value.Count; i += Chunk)
                {
                    int n = Math.Min(Chunk, kv.Value.Count - i);
                    ZPackage w = new ZPackage();
                    long first = kv.Value[i];
                    // Header: the first cell's position, a zero vector, two zeros,
                    // then the marker, the version and the cell count.
                    w.Write(new Vector3(FlowSolver.KeyX(first), 0f, FlowSolver.KeyZ(first)));
                    w.Write(Vector3.zero);
                    w.Write(0);
                    w.Write(0f);
                    w.Write(Marker);
                    w.Write(Version);
                    w.Write(n);
                    for (int j = i; j < i + n; j++)
                    {
                        w.Write(FlowSolver.KeyX(kv.Value[j]));
                        w.Write(FlowSolver.KeyZ(kv.Value[j]));
                    }
                    zv.InvokeRPC("ZalneNex_TerrainOp", w);
                    // Cells count as sent only after their batch is invoked; a skipped invalid
                    // view leaves them for a later pass.
                    for (int j = i; j < i + n; j++) sent.Add(kv.Value[j]);
                }
            }
        }

        private static readonly FieldInfo f_hmap = AccessTools.Field(typeof(TerrainComp), "m_hmap");
        private static readonly FieldInfo f_width = AccessTools.Field(typeof(TerrainComp), "m_width");
        private static readonly FieldInfo f_paint = AccessTools.Field(typeof(TerrainComp), "m_modifiedPaint");
        private static readonly FieldInfo f_mask = AccessTools.Field(typeof(TerrainComp), "m_paintMask");
        private static readonly FieldInfo f_ops = AccessTools.Field(typeof(TerrainComp), "m_operations");
        private static readonly FieldInfo f_lastPoint = AccessTools.Field(typeof(TerrainComp), "m_lastOpPoint");
        private static readonly FieldInfo f_lastRadius = AccessTools.Field(typeof(TerrainComp), "m_lastOpRadius");
        private static readonly MethodInfo m_save = AccessTools.Method(typeof(TerrainComp), "Save", new Type[] { typeof(bool) });

        // Marks every paint vertex on a corner of a received cell as cleared, then
        // saves the compiler and rebuilds the heightmap and the grass.
        internal static void Handle(TerrainComp comp, ZPackage p, Vector3 pos)
        {
            int ver = p.ReadInt();
            if (ver != Version) return;
            int n = p.ReadInt();
            // Rejects counts that are negative or above the sender's batch size, so a bad package
            // cannot force a huge loop.
            if (n < 0 || n > Chunk) return;
            HashSet<long> cells = new HashSet<long>();
            for (int i = 0; i < n; i++)
            {
                int cx = p.ReadInt();
                int cz = p.ReadInt();
                cells.Add(FlowSolver.Key(cx, cz));
            }
            if (f_hmap == null || f_width == null || f_paint == null || f_mask == null
                || f_ops == null || m_save == null) return;
            Heightmap hm = f_hmap.GetValue(comp) as Heightmap;
            bool[] modified = f_paint.GetValue(comp) as bool[];
            Color[] mask = f_mask.GetValue(comp) as Color[];
            if (hm == null || modified == null || mask == null) return;
            int w = (int)f_width.GetValue(comp);
            // The paint grid has w+1 vertices per side, so the arrays are indexed ay*side + ax.
            int side = w + 1;
            if (modified.Length < side * side || mask.Length < side * side) return;

            int touched = 0;
            for (int ay = 0; ay <= w; ay++)
            {
                for (int ax = 0; ax <= w; ax++)
                {
                    Vector3 v = hm.VertexMaskToWorld(ax, ay);
                    // Rounding puts the vertex on the nearest integer corner. A corner touches the
                    // four cells whose keys are (cx,cz), (cx-1,cz), (cx,cz-1) and (cx-1,cz-1).
                    int cx = Mathf.FloorToInt(v.x + 0.5f);
                    int cz = Mathf.FloorToInt(v.z + 0.5f);
                    if (!(cells.Contains(FlowSolver.Key(cx, cz))
                        || cells.Contains(FlowSolver.Key(cx - 1, cz))
                        || cells.Contains(FlowSolver.Key(cx, cz - 1))
                        || cells.Contains(FlowSolver.Key(cx - 1, cz - 1)))) continue;
                    int idx = ay * side + ax;
                    Color c = mask[idx];
                    // Red paint with alpha kept as is; vertices already in this state are skipped,
                    // so repeats do not dirty the chunk.
                    Color want = new Color(1f, 0f, 0f, c.a);
                    if (modified[idx] && c == want) continue;
                    mask[idx] = want;
                    modified[idx] = true;
                    touched++;
                }
            }
            // Nothing changed, so saving and rebuilding are skipped entirely.
            if (touched == 0) return;
            // Count one more operation and record where it happened before saving.
            f_ops.SetValue(comp, (int)f_ops.GetValue(comp) + 1);
            if (f_lastPoint != null) f_lastPoint.SetValue(comp, pos);
            if (f_lastRadius != null) f_lastRadius.SetValue(comp, 40f);
            // The false argument is passed through to the game's Save as it stands.
            m_save.Invoke(comp, new object[] { false });
            hm.Poke(true, false);
            if (ClutterSystem.instance != null)
                foreach (long key in cells) ClutterSystem.instance.ResetGrass(
                    new Vector3(FlowSolver.KeyX(key), 0f, FlowSolver.KeyZ(key)), 1f);
        }
    }

    // Logging with a guard: each warning is written once, and at most 50 of them.
    internal static class FlowLog
    {
        private static readonly HashSet<string> s_seen = new HashSet<string>();
        internal static void Info(string m) { TerrainSmoothPlugin.Log.LogInfo(m); }
        internal static void Warn(string m)
        {
            // The set fills with distinct messages only; once 50 are seen, even new warnings are
            // dropped for the rest of the session.
            if (s_seen.Count < 50 && s_seen.Add(m)) TerrainSmoothPlugin.Log.LogWarning(m);
        }
    }

    // A terrain edit changes where the water runs: the springs around it are marked dirty.
    [HarmonyPatch(typeof(TerrainOp), "Awake")]
    internal static class TerrainOp_Awake_Flow
    {
        private static void Postfix(TerrainOp __instance)
        {
            // The check skips all work when no springs exist.
            if (__instance != null && FlowSpring.s_all.Count > 0)
                FlowSpring.MarkDirty(__instance.transform.position);
        }
    }

    // A placed or removed piece changes where the water runs: the springs around the
    // player are marked dirty.
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class Player_PlacePiece_Flow
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != null && FlowSpring.s_all.Count > 0)
                FlowSpring.MarkDirty(__instance.transform.position);
        }
    }
    [HarmonyPatch(typeof(Player), "RemovePiece")]
    internal static class Player_RemovePiece_Flow
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != null && FlowSpring.s_all.Count > 0)
                FlowSpring.MarkDirty(__instance.transform.position);
        }
    }
}
