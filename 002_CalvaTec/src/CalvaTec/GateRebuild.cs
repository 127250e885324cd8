/*
 * Thins a gate prefab along its root-space depth (z). Apply first records each child's root-space
 * position and the root-space matrix of every mesh filter, box collider and mesh collider. It then
 * moves the children and re-bakes every readable mesh, so each vertex ends up where its old
 * root-space point was, with z scaled by k. Frame meshes outside the FenceSizes.Leaf subtree go
 * through Frame first, which swaps four recognised header boards for five generated ones; when
 * Frame returns null, Bake is used instead. Baked meshes are shared through a static cache, Snaps
 * then replaces the snap points, and Apply returns one log line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace CalvaTec
{
    /// <summary>
    /// Makes the gate thinner by scaling the depth coordinate of every child, mesh,
    /// box collider and mesh collider. On the frame meshes the four old header boards
    /// are taken out and rebuilt as five boards, textured from the gate's own column
    /// mapping. The snap points are recreated at fixed heights.
    /// </summary>
    internal static class GateRebuild
    {
        /// <summary>
        /// Only used in the returned log line; the scaling itself uses the factor k in Apply.
        /// </summary>
        internal const float DepthScale = 1.25f;

        /// <summary>Width of one rebuilt header board.</summary>
        internal const float BoardWidth = 0.5f;
        /// <summary>Half the depth of the rebuilt header boards.</summary>
        internal const float WallHalfDepth = 0.15f;

        /// <summary>
        /// What texV advances per metre when the frame mesh has no column to measure it from.
        /// </summary>
        internal const float FallbackTexPerM = 0.186f;

        /// <summary>
        /// Lives across calls and is keyed by Key; entries are only added or overwritten in the
        /// shown code.
        /// </summary>
        private static readonly Dictionary<string, Mesh> s_cache = new Dictionary<string, Mesh>();

        /// <summary>
        /// Matrices are written with four decimals, so two placements that differ only below that
        /// precision share one entry. The frame flag keeps a Frame result from being handed to a
        /// mesh that should only get Bake.
        /// </summary>
        private static string Key(Mesh m, Matrix4x4 a, Matrix4x4 b, bool frame)
        {
            return m.GetInstanceID() + "|" + frame + "|" + a.ToString("F4") + "|" + b.ToString("F4");
        }

        /// <returns>A line for the log.</returns>
        internal static string Apply(GameObject go)
        {
            var root = go.transform;
            // Multiplies every root-space z; example: a point at z = 0.18 goes to 0.18 * 0.8333 =
            // 0.15.
            float k = 0.8333333f;
            var notes = new List<string>();

            // Every child's position against the root, taken before anything moves.
            var nodes = go.GetComponentsInChildren<Transform>(true);
            // The whole root-space point is stored, not only z; only its z is changed later.
            var localZ = new Dictionary<Transform, Vector3>();
            foreach (var t in nodes)
            {
                if (t == root)
                {
                    continue;
                }

                localZ[t] = root.InverseTransformPoint(t.position);
            }

            var meshes = go.GetComponentsInChildren<MeshFilter>(true);
            var mOrig = new Matrix4x4[meshes.Length];
            for (int i = 0; i < meshes.Length; i++)
            {
                // Captured before any node moves, because the bake needs the old mesh-to-root
                // matrix to find where each vertex was, and it is gone once the transforms are
                // rewritten.
                mOrig[i] = root.worldToLocalMatrix * meshes[i].transform.localToWorldMatrix;
            }

            // Same before-move snapshot for box colliders, and below for mesh colliders, for the
            // same reason.
            var boxes = go.GetComponentsInChildren<BoxCollider>(true);
            var mOrigBox = new Matrix4x4[boxes.Length];
            for (int i = 0; i < boxes.Length; i++)
            {
                mOrigBox[i] = root.worldToLocalMatrix * boxes[i].transform.localToWorldMatrix;
            }

            var meshCols = go.GetComponentsInChildren<MeshCollider>(true);
            var mOrigCol = new Matrix4x4[meshCols.Length];
            for (int i = 0; i < meshCols.Length; i++)
            {
                mOrigCol[i] = root.worldToLocalMatrix * meshCols[i].transform.localToWorldMatrix;
            }

            // Meshes under this transform are never tried as frame meshes; when it is null, every
            // mesh is tried.
            var fFrame = FenceSizes.Leaf(go);

            // sphere and capsule colliders are not trimmed
            int circles = go.GetComponentsInChildren<SphereCollider>(true).Length
                          + go.GetComponentsInChildren<CapsuleCollider>(true).Length;
            if (circles > 0)
            {
                notes.Add(circles + " sphere / capsule collider(s) left as they are");
            }

            // Node depth coordinates first, before any mesh baking, so that every
            // transform a mesh depends on is final before the mesh is written.
            foreach (var t in nodes)
            {
                if (t == root)
                {
                    continue;
                }

                // Only root-space z changes; x, y and every rotation and scale stay as they are.
                // Nodes on the z = 0 plane need no move.
                float z = localZ[t].z;
                if (Mathf.Abs(z) < 1e-6f)
                {
                    continue;
                }

                z *= k;
                var p = localZ[t];
                p.z = z;
                // The target is absolute, computed from the point recorded before any move, not an
                // offset from the node's current place.
                t.position = root.TransformPoint(p);
            }

            int baked = 0, reused = 0;
            for (int m = 0; m < meshes.Length; m++)
            {
                Mesh src = meshes[m].sharedMesh;
                if (src == null)
                {
                    continue;
                }

                // An unreadable mesh keeps its old vertices even though its node may have moved;
                // it is only reported.
                if (!src.isReadable)
                {
                    notes.Add(meshes[m].name + ": mesh " + src.name + " not readable - left at x1.5");
                    continue;
                }

                // Taken after the node moved, so the bake cancels that move: vertices go to root
                // space through mOrig, get z scaled, then come back through the inverse of this
                // matrix.
                var mNew = root.worldToLocalMatrix * meshes[m].transform.localToWorldMatrix;

                // The baked output is keyed by the source mesh and the two transforms,
                // so identical meshes in the same place share one bake.
                bool outsideLeaf = fFrame == null || !meshes[m].transform.IsChildOf(fFrame);
                var k2 = Key(src, mOrig[m], mNew, outsideLeaf);
                // Unity's null check also catches a cached mesh that has been destroyed, which is
                // then rebuilt.
                if (!s_cache.TryGetValue(k2, out var baked_) || baked_ == null)
                {
                    string note = null;
                    // Frame returns null for anything it does not recognise as a header frame, and
                    // Bake then does the plain depth scale; reused counts only meshes whose boards
                    // were rebuilt.
                    baked_ = outsideLeaf ? Frame(src, mOrig[m], mNew, k, out note) : null;
                    if (baked_ == null)
                    {
                        baked_ = Bake(src, mOrig[m], mNew, k);
                    }
                    else
                    {
                        reused++;
                    }
                    if (note != null)
                    {
                        notes.Add(note);
                    }
                    s_cache[k2] = baked_;
                }
                else if (outsideLeaf && baked_.name.EndsWith("_boards"))
                {
                    // A cached Frame result is recognised by the _boards suffix Frame gives its
                    // mesh, so the rebuilt-boards count stays right on cache hits.
                    reused++;
                }

                // Every mesh filter with a readable mesh gets a baked mesh, so baked counts frame
                // meshes too.
                meshes[m].sharedMesh = baked_;
                baked++;
            }

            int fit = 0;
            for (int bi = 0; bi < boxes.Length; bi++)
            {
                var box = boxes[bi];
                var mOld = mOrigBox[bi];
                var mNew = root.worldToLocalMatrix * box.transform.localToWorldMatrix;
                // The centre goes to root space through the old matrix, is scaled in z and comes
                // back through the new one, the same path Bake uses for vertices.
                var c = mOld.MultiplyPoint3x4(box.center);
                c.z *= k;
                box.center = mNew.inverse.MultiplyPoint3x4(c);

                // size axis that follows the depth: the one most parallel to z
                int axis = 0;
                // For each local axis, f is the share of its root-space direction that lies along
                // z; example: a box turned 90 degrees about y has its local x along z, so axis 0
                // gets f = 1 and size.x is scaled.
                float best = -1f;
                for (int a = 0; a < 3; a++)
                {
                    var col = (Vector3)mOld.GetColumn(a);
                    float f = col.magnitude > 1e-6f ? Mathf.Abs(col.z) / col.magnitude : 0f;
                    if (f > best)
                    {
                        best = f;
                        axis = a;
                    }
                }
                var s = box.size;
                s[axis] *= k;
                box.size = s;

                // A tilted box cannot be thinned exactly through one size axis, so only the
                // closest axis is scaled and the box is reported.
                if (best < 0.999f)
                {
                    notes.Add("box " + box.name + " is not square to the depth ("
                              + best.ToString("0.000", CultureInfo.InvariantCulture) + ") - approximated");
                }
                fit++;
            }
            for (int i = 0; i < meshCols.Length; i++)
            {
                var mc = meshCols[i];
                var src = mc.sharedMesh;
                if (src == null || !src.isReadable)
                {
                    if (src != null)
                    {
                        notes.Add("mesh collider " + src.name + " not readable");
                    }
                    continue;
                }
                var mNew = root.worldToLocalMatrix * mc.transform.localToWorldMatrix;
                // Passed false, so colliders never go through Frame; a collider whose mesh and
                // matrices match a mesh filter's non-frame key shares that Bake result.
                var key = Key(src, mOrigCol[i], mNew, false);
                if (!s_cache.TryGetValue(key, out var colMesh) || colMesh == null)
                {
                    colMesh = Bake(src, mOrigCol[i], mNew, k);
                    s_cache[key] = colMesh;
                }
                mc.sharedMesh = colMesh;
            }

            // Runs after all nodes have moved; LOD bounds are recalculated last so they see the
            // baked meshes.
            var snaps = Snaps(go);
            foreach (var g in go.GetComponentsInChildren<LODGroup>(true))
            {
                g.RecalculateBounds();
            }

            return "depth x" + DepthScale.ToString("0.00", CultureInfo.InvariantCulture)
                   + " baked into " + baked + " mesh(es), " + fit + " box collider(s), "
                   + meshCols.Length + " mesh collider(s); header boards rebuilt in " + reused
                   + " frame mesh(es); " + snaps
                   + (notes.Count > 0 ? "; " + string.Join("; ", notes.ToArray()) : "");
        }

        /// <summary>
        /// Copies the source so the shared original is not edited, then moves each vertex through
        /// mOrig into root space, scales z by k and returns it through the inverse of mNew. Normals
        /// take 1/k on z instead, the inverse-transpose of that scale, so they stay perpendicular
        /// to the thinned surfaces. They are only rewritten when there is one per vertex; tangents
        /// and bounds are recomputed from the new data.
        /// </summary>
        internal static Mesh Bake(Mesh src, Matrix4x4 mOrig, Matrix4x4 mNew, float k)
        {
            var m = UnityEngine.Object.Instantiate(src);
            m.name = src.name + "_dh_grand";

            var verts = src.vertices;
            var normals = src.normals;
            var inv = mNew.inverse;

            for (int i = 0; i < verts.Length; i++)
            {
                var p = mOrig.MultiplyPoint3x4(verts[i]);
                p.z *= k;
                verts[i] = inv.MultiplyPoint3x4(p);
            }
            if (normals != null && normals.Length == verts.Length)
            {
                for (int i = 0; i < normals.Length; i++)
                {
                    // Example: with k = 0.8333, a root-space normal (0, 0.6, 0.8) becomes (0, 0.6,
                    // 0.96) before it is normalised.
                    var n = mOrig.MultiplyVector(normals[i]);
                    n.z /= k; // inverse-transpose scaling, normalised below
                    normals[i] = inv.MultiplyVector(n).normalized;
                }
            }

            m.vertices = verts;
            if (normals != null && normals.Length == verts.Length)
            {
                m.normals = normals;
            }
            m.RecalculateTangents();
            m.RecalculateBounds();
            return m;
        }

        // ==================================================================
        // header boards
        // ==================================================================

        /// <summary>Where in the free v range each rebuilt board starts, per board.</summary>
        private static readonly float[] VFrac = { 0.15f, 0.75f, 0.40f, 0.95f, 0.55f };

        /// <summary>
        /// One pass over the frame mesh: the four 38-triangle header boards are cut out
        /// and five new boards are added under the beam.
        /// </summary>
        /// <returns>The board mesh, or nothing when this frame has no header.</returns>
        internal static Mesh Frame(Mesh src, Matrix4x4 mOrig, Matrix4x4 mNew, float k, out string note)
        {
            note = null;
            var verts = src.vertices;
            var tris = src.triangles;
            // Frames with more than one submesh fall back to Bake, because the rebuilt mesh puts
            // all triangles into submesh 0.
            if (src.subMeshCount != 1)
            {
                return null; // only single-submesh frames are rebuilt
            }

            // Root space before scaling; every board and column test below uses these coordinates,
            // so the thresholds are in root-space metres.
            var world = new Vector3[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                world[i] = mOrig.MultiplyPoint3x4(verts[i]);
            }

            // Each part is a group of triangle indices. A board is a 38-triangle part at y 2.6 or
            // higher, left of x 0.95, with depth 0.105 to 0.125. The column is the largest part
            // starting right of x 0.6, running from below 0.1 to above 3.9 in height, with depth
            // 0.17 to 0.2.
            var parts = GateGeo.Parts(world, tris);
            var boards = new List<List<int>>();
            List<int> tallest = null;
            foreach (var p in parts)
            {
                var b = GateGeo.PartBounds(world, tris, p);
                float depth = Mathf.Max(Mathf.Abs(b.min.z), Mathf.Abs(b.max.z));
                bool board = depth >= 0.105f && depth <= 0.125f && b.min.y >= 2.6f
                             && b.max.x <= 0.95f && p.Count == 38;
                if (board)
                {
                    boards.Add(p);
                }
                // the tallest column of the frame gives the texture mapping
                if (b.min.x > 0.6f && b.min.y < 0.1f && b.max.y > 3.9f && depth > 0.170f && depth < 0.200f
                    && (tallest == null || p.Count > tallest.Count))
                {
                    tallest = p;
                }
            }
            // Anything but exactly four boards leaves the frame to Bake; the note is only written
            // when the mesh looked like a frame at all, so ordinary meshes stay silent.
            if (boards.Count != 4)
            {
                if (boards.Count > 0 || tallest != null)
                {
                    note = "frame mesh " + src.name + ": " + boards.Count
                           + " header board(s) found (expected 4) - boards NOT rebuilt (another FineWood version?)";
                }
                return null;
            }
            // The new boards are textured in uv0, so a frame without one uv per vertex is not
            // rebuilt.
            var uv = src.uv;
            if (uv == null || uv.Length != verts.Length)
            {
                note = "frame mesh " + src.name + ": no uv - boards NOT rebuilt";
                return null;
            }

            // the column's own uv range and how far v advances per metre of height
            float uMin = 0.788f, uMax = 0.889f, vMin = 0.078f, vMax = 0.826f;
            // These defaults hold unless the column yields a usable range below.
            float texPerM = FallbackTexPerM;
            if (tallest != null)
            {
                float uLo = float.MaxValue, uHi = float.MinValue, vLo = float.MaxValue, vHi = float.MinValue;
                float wLo = float.MaxValue, wHi = float.MinValue;
                foreach (int t in tallest)
                {
                    for (int c = 0; c < 3; c++)
                    {
                        int i = tris[t * 3 + c];
                        var q = uv[i];
                        // Only uvs at u 0.58 or above count toward the column's range and height.
                        if (q.x < 0.58f)
                        {
                            continue;
                        }
                        uLo = Mathf.Min(uLo, q.x);
                        uHi = Mathf.Max(uHi, q.x);
                        vLo = Mathf.Min(vLo, q.y);
                        vHi = Mathf.Max(vHi, q.y);
                        wLo = Mathf.Min(wLo, world[i].y);
                        wHi = Mathf.Max(wHi, world[i].y);
                    }
                }
                // Accepted only if both uv ranges are non-empty and the measured height exceeds
                // one metre; example: v 0.078 to 0.826 over 4 m gives texPerM = 0.748 / 4 = 0.187.
                if (uHi > uLo && vHi > vLo && wHi - wLo > 1f)
                {
                    uMin = uLo;
                    uMax = uHi;
                    vMin = vLo;
                    vMax = vHi;
                    texPerM = (vHi - vLo) / (wHi - wLo);
                }
            }

            // the underside of each old board, measured at both of its ends
            var unders = new List<Vector4>(); // minX, y at minX end, maxX, y at maxX end
            // Highest top over the four old boards; every new board reaches up to it.
            float undersAt0 = float.MinValue;
            var cut = new HashSet<int>();
            foreach (var p in boards)
            {
                var b = GateGeo.PartBounds(world, tris, p);
                undersAt0 = Mathf.Max(undersAt0, b.max.y);
                // lo and hi become the lowest y among vertices within 2 cm of the board's left and
                // right end, which is its underside at each end.
                float lo = float.MaxValue, hi = float.MaxValue;
                foreach (int t in p)
                {
                    // Every board triangle is marked so the copy loop below leaves it out.
                    cut.Add(t);
                    for (int c = 0; c < 3; c++)
                    {
                        var w = world[tris[t * 3 + c]];
                        if (w.x <= b.min.x + 0.02f)
                        {
                            lo = Mathf.Min(lo, w.y);
                        }
                        if (w.x >= b.max.x - 0.02f)
                        {
                            hi = Mathf.Min(hi, w.y);
                        }
                    }
                }
                unders.Add(new Vector4(b.min.x, lo, b.max.x, hi));
            }
            // Sorted by left end before Curve reads them.
            unders.Sort((a, c) => a.x.CompareTo(c.x));

            // the boards come off parent space through this and back through the
            // renderer's own matrix, exactly like Bake
            var inv = mNew.inverse;
            var normalsOld = src.normals;
            var uv2 = src.uv2;
            var col = src.colors;
            // Each optional channel is carried only when it has one entry per vertex; the new
            // board vertices then fill it too, so all lists stay the same length.
            bool hasN = normalsOld != null && normalsOld.Length == verts.Length;
            bool hasUv2 = uv2 != null && uv2.Length == verts.Length;
            bool hasCol = col != null && col.Length == verts.Length;

            var V = new List<Vector3>();
            var N = new List<Vector3>();
            var UV = new List<Vector2>();
            var UV2 = new List<Vector2>();
            var COL = new List<Color>();
            var T = new List<int>();

            // everything but the old boards is kept, depth-scaled like Bake
            var existing = new Dictionary<int, int>();
            // existing maps a source vertex index to its new index, so a vertex shared by several
            // kept triangles is written once, and vertices used only by cut triangles are dropped.
            for (int t = 0, n = tris.Length / 3; t < n; t++)
            {
                if (cut.Contains(t))
                {
                    continue;
                }
                for (int c = 0; c < 3; c++)
                {
                    int i = tris[t * 3 + c];
                    int o = -1;
                    if (existing.TryGetValue(i, out o))
                    {
                        T.Add(o);
                        continue;
                    }
                    o = V.Count;
                    existing[i] = o;

                    var w = world[i];
                    // Same depth scale and return path as Bake, so the kept frame matches what
                    // Bake would have produced.
                    w.z *= k;
                    V.Add(inv.MultiplyPoint3x4(w));
                    if (hasN)
                    {
                        var n2 = mOrig.MultiplyVector(normalsOld[i]);
                        n2.z /= k;
                        N.Add(inv.MultiplyVector(n2).normalized);
                    }
                    UV.Add(uv[i]);
                    if (hasUv2)
                    {
                        UV2.Add(uv2[i]);
                    }
                    if (hasCol)
                    {
                        COL.Add(col[i]);
                    }
                    T.Add(o);
                }
            }

            // ------------------------------------------------------------------
            // five boards along the beam, each with its lower ends on the measured
            // underside of the old boards
            // ------------------------------------------------------------------
            float span = 1.5f;
            // Board coordinates are divided by span: each board is 0.5 / 1.5 = 0.333 long and 0.1
            // deep on each side of z = 0. The row starts at x = -1, so board 0 runs from -1 to
            // -0.667 and board 4 from 0.333 to 0.673, the last one widened by 0.0067.
            float step = 0.5f / span;
            float thick = WallHalfDepth / span;
            // du is uv per board-local unit of length; with the fallback 0.186 it is 0.279, so one
            // board spans 0.093 in u.
            float du = texPerM * span;
            float depthLocal = -1.5f / span;
            for (int b = 0; b < 5; b++)
            {
                float x0 = depthLocal + b * step;
                float x1 = x0 + step + (b == 4 ? 0.01f / span : 0f);
                // Lower ends follow the old boards' underside through Curve, so a board bottom can
                // slope; every board's top is at undersAt0.
                float y0 = GateGeo.Curve(unders, x0);
                float y1 = GateGeo.Curve(unders, x1);
                float minUnderLocal = Mathf.Min(y0, y1);
                float du_ = (x1 - x0) * du;
                float dv = (undersAt0 - minUnderLocal) * du;
                // The board's u slice is centred in the column range when it fits: with u 0.788 to
                // 0.889 and du_ 0.093, u0 = 0.788 + 0.004 = 0.792.
                float u0 = uMin + Mathf.Max(0f, uMax - uMin - du_) * 0.5f;
                // v0 sits at a per-board fraction of the free v range, so boards show different
                // parts of the texture; the free range drops to zero when the board is taller than
                // the column's v span.
                float v0 = vMin + Mathf.Max(0f, vMax - vMin - dv) * VFrac[b % VFrac.Length];
                bool flip = (b & 1) == 1; // every second board is mirrored

                // corners: 0 = front-low-left, ... 7 = back-high-left
                var q = new[]
                {
                    new Vector3(x0, y0, thick), new Vector3(x1, y1, thick), new Vector3(x1, undersAt0, thick), new Vector3(x0, undersAt0, thick),            // front
                    new Vector3(x0, y0, -thick), new Vector3(x1, y1, -thick), new Vector3(x1, undersAt0, -thick), new Vector3(x0, undersAt0, -thick),        // back
                };
                // Front and back faces, the two end faces (kind 1) and the top (kind 2) are added
                // in this corner order, and AddQuad's winding test corrects each one; the back
                // face takes the opposite flip from the front.
                AddQuad(V, N, UV, UV2, COL, T, hasN, hasUv2, hasCol, inv, new Vector3(0f, 0f, 1f), q[0], q[1], q[2], q[3], x0, x1, minUnderLocal, u0, du_, v0, du, flip, 0);
                AddQuad(V, N, UV, UV2, COL, T, hasN, hasUv2, hasCol, inv, new Vector3(0f, 0f, -1f), q[5], q[4], q[7], q[6], x0, x1, minUnderLocal, u0, du_, v0, du, !flip, 0);
                AddQuad(V, N, UV, UV2, COL, T, hasN, hasUv2, hasCol, inv, new Vector3(-1f, 0f, 0f), q[4], q[0], q[3], q[7], x0, x1, minUnderLocal, u0, du_, v0, du, flip, 1);
                AddQuad(V, N, UV, UV2, COL, T, hasN, hasUv2, hasCol, inv, new Vector3(1f, 0f, 0f), q[1], q[5], q[6], q[2], x0, x1, minUnderLocal, u0, du_, v0, du, flip, 1);
                AddQuad(V, N, UV, UV2, COL, T, hasN, hasUv2, hasCol, inv, new Vector3(0f, 1f, 0f), q[3], q[2], q[6], q[7], x0, x1, minUnderLocal, u0, du_, v0, du, flip, 2);
                // The bottom slopes from y0 to y1, so its normal is the edge direction turned a
                // quarter turn in the x-y plane; for an edge running toward +x it points downward.
                var dir = q[1] - q[0];
                var side = new Vector3(dir.y, -dir.x, 0f).normalized;
                AddQuad(V, N, UV, UV2, COL, T, hasN, hasUv2, hasCol, inv, side, q[4], q[5], q[1], q[0], x0, x1, minUnderLocal, u0, du_, v0, du, flip, 2);
            }

            var m = new Mesh();
            // Apply's _boards suffix test relies on this name.
            m.name = src.name + "_dh_grand_boards";
            m.SetVertices(V);
            if (hasN)
            {
                m.SetNormals(N);
            }
            m.SetUVs(0, UV);
            if (hasUv2)
            {
                m.SetUVs(1, UV2);
            }
            if (hasCol)
            {
                m.SetColors(COL);
            }
            m.SetTriangles(T, 0);
            // Without source normals, the whole mesh, kept and new parts alike, gets computed
            // normals.
            if (!hasN)
            {
                m.RecalculateNormals();
            }
            m.RecalculateTangents();
            m.RecalculateBounds();

            note = "frame " + src.name + ": 4 boards (" + cut.Count + " triangles) -> 5 boards "
                   + BoardWidth.ToString("0.00", CultureInfo.InvariantCulture) + " m x " + (2f * WallHalfDepth).ToString("0.00", CultureInfo.InvariantCulture)
                   + " m thick, texture " + texPerM.ToString("0.000", CultureInfo.InvariantCulture)
                   + " uv/m from the column (u " + uMin.ToString("0.000", CultureInfo.InvariantCulture) + "-" + uMax.ToString("0.000", CultureInfo.InvariantCulture)
                   + ", v " + vMin.ToString("0.000", CultureInfo.InvariantCulture) + "-" + vMax.ToString("0.000", CultureInfo.InvariantCulture) + "), "
                   + T.Count / 3 + " triangles";
            return m;
        }

        /// <summary>
        /// One board face. The four corners are given in board-local space with
        /// z = +/- thick; u follows the board length (or its depth for the end faces),
        /// v follows the height (or the depth for the top and bottom faces).
        /// </summary>
        private static void AddQuad(List<Vector3> V, List<Vector3> N, List<Vector2> UV, List<Vector2> UV2, List<Color> COL, List<int> T,
                                    bool hasN, bool hasUv2, bool hasCol, Matrix4x4 inv, Vector3 n,
                                    Vector3 a, Vector3 b, Vector3 c, Vector3 d,
                                    float xa, float xb, float bmin, float ua, float du, float va, float uvPer, bool flip,
                                    int kind)
        {
            // Corners stay in board-local space for the uv math and are moved through inv only
            // when stored; the normal is moved the same way and shared by all four corners, giving
            // a flat face.
            var corners = new[] { a, b, c, d };
            var touv = inv.MultiplyVector(n).normalized;
            int o = V.Count;
            // Every corner lies at +thick or -thick, so any corner's |z| gives the half depth; the
            // floor keeps the division below from dividing by zero.
            float thick = Mathf.Max(Mathf.Abs(a.z), 0.0001f);
            for (int i = 0; i < 4; i++)
            {
                var p = corners[i];
                // t runs from 0 to 1 along the board and is reversed on mirrored boards; example:
                // on board 0 (x -1 to -0.667), a corner at -0.667 gets t = 1, or 0 when flipped.
                float t = Mathf.Clamp01((p.x - xa) / Mathf.Max(0.0001f, xb - xa));
                if (flip)
                {
                    t = 1f - t;
                }
                float s = Mathf.Clamp01((p.z + thick) / (2f * thick)); // 0 back / 1 front

                // End faces take a 0.01-wide u strip across the depth and top and bottom faces a
                // 0.01-tall v strip; front and back faces map length to u and height above bmin to
                // v at uvPer per unit.
                float u = kind == 1 ? ua + s * 0.01f : ua + t * du;
                float v = kind == 2 ? va + s * 0.01f : va + (p.y - bmin) * uvPer;

                V.Add(inv.MultiplyPoint3x4(p));
                if (hasN)
                {
                    N.Add(touv);
                }
                UV.Add(new Vector2(u, v));
                if (hasUv2)
                {
                    // New vertices get zero uv2 and white colour only so those channels stay as
                    // long as the vertex list.
                    UV2.Add(Vector2.zero);
                }
                if (hasCol)
                {
                    COL.Add(Color.white);
                }
            }

            // keep the faces toward the outside
            var face = Vector3.Cross(V[o + 1] - V[o], V[o + 2] - V[o]);
            // The face normal is measured on the stored vertices, after inv; if it points away
            // from the shared normal, both triangles are wound the other way.
            if (Vector3.Dot(face, touv) >= 0f)
            {
                T.Add(o); T.Add(o + 1); T.Add(o + 2);
                T.Add(o); T.Add(o + 2); T.Add(o + 3);
            }
            else
            {
                T.Add(o); T.Add(o + 2); T.Add(o + 1);
                T.Add(o); T.Add(o + 3); T.Add(o + 2);
            }
        }

        /// <summary>
        /// Heights in metres; Snaps places them at bottom + h / 1.5 in root space.
        /// </summary>
        internal static readonly float[] SnapHeights = { 0f, 2f, 4f, 6f };

        /// <summary>
        /// Replaces the direct snap point children with new ones at SnapHeights on both
        /// sides, reusing the old names per side and height.
        /// </summary>
        internal static string Snaps(GameObject go)
        {
            var root = go.transform;
            var old = new List<Transform>();
            // Only direct children are searched; a tagged grandchild is neither counted nor
            // removed.
            foreach (Transform child in root)
            {
                if (child.CompareTag("snappoint"))
                {
                    old.Add(child);
                }
            }
            if (old.Count == 0)
            {
                return "no snap points found - left alone";
            }

            // spanR and spanL start at 0, so a side with no old snap point gets its new ones at x
            // = 0.
            float bottom = float.MaxValue, top = float.MinValue, spanR = 0f, spanL = 0f;
            foreach (var s in old)
            {
                bottom = Mathf.Min(bottom, s.localPosition.y);
                top = Mathf.Max(top, s.localPosition.y);
                if (s.localPosition.x > spanR)
                {
                    spanR = s.localPosition.x;
                }
                if (s.localPosition.x < spanL)
                {
                    spanL = s.localPosition.x;
                }
            }
            // The new points copy the first old point's layer.
            int layer = old[0].gameObject.layer;

            // the first name seen per side (right / left) and height (bottom / middle / top)
            var names = new string[2, 3];
            foreach (var s in old)
            {
                int sx = s.localPosition.x >= 0 ? 0 : 1;
                float sy = s.localPosition.y;
                // Row 0 is within 1 cm of the lowest point and row 2 within 1 cm of the highest,
                // else row 1; when all old points share one height, they all fall into row 0.
                int sh = Mathf.Abs(sy - bottom) < 0.01f ? 0 : Mathf.Abs(sy - top) < 0.01f ? 2 : 1;
                if (names[sx, sh] == null)
                {
                    names[sx, sh] = s.name;
                }
            }
            foreach (var s in old)
            {
                // The old points are removed only after their names and extents have been read,
                // and before the new ones are added.
                UnityEngine.Object.DestroyImmediate(s.gameObject);
            }

            var made = new List<string>();
            for (int h = 0; h < SnapHeights.Length; h++)
            {
                // The first height is the bottom row, the last the top row, and the ones between
                // the middle row.
                int row = h == 0 ? 0 : h == SnapHeights.Length - 1 ? 2 : 1;
                for (int sd = 0; sd < 2; sd++)
                {
                    // The name falls back to the same side's middle name, then to a fixed token
                    // for the row.
                    string label = names[sd, row] ?? names[sd, 1]
                                   ?? (row == 2 ? "$hud_snappoint_top" : row == 0 ? "$hud_snappoint_bottom" : "$hud_snappoint_mid");
                    var go2 = new GameObject(label);
                    go2.transform.SetParent(root, false);
                    // Example: with bottom 0, heights 0, 2, 4 and 6 give y 0, 1.333, 2.667 and 4;
                    // z is 0 on both sides, and each new point is left inactive.
                    go2.transform.localPosition = new Vector3(sd == 0 ? spanR : spanL, bottom + SnapHeights[h] / 1.5f, 0f);
                    go2.layer = layer;
                    go2.tag = "snappoint";
                    go2.SetActive(false);
                }
                made.Add(SnapHeights[h].ToString("0", CultureInfo.InvariantCulture));
            }
            // The reported x is spanR times 1.5, and the count in brackets is the number of old
            // points removed; eight new points are made whenever any old ones existed.
            return "snap points y " + string.Join(" / ", made.ToArray()) + " m at x +-"
                   + (spanR * 1.5f).ToString("0.00", CultureInfo.InvariantCulture) + " (was " + old.Count + ")";
        }
    }
}
