/*
 * Builds the 3D meshes and data for decorative longhouse building pieces. LhTable holds the size,
 * tint and texture-scale constants and one string row per piece. Flat 2D polygons are made with
 * Rect, trimmed with Clip, then extruded by Prism into an LhMesh, which uses Grain to give each
 * point its texture coordinates. LhMesh collects loose triangles, each tagged with a material slot
 * and a chunk, and ToMesh turns one chunk, or all of them, into a Unity Mesh with one submesh per
 * slot. LhGeo gathers one piece's look, collider boxes, snap points and centre of mass.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using PrireTo;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace BralaRen
{
    internal static class LhTable
    {
        internal const float PlankU0 = 0.62f, PlankU1 = 0.86f, DarkU0 = 0.06f, DarkU1 = 0.38f, AtlasV0 = 0.035f;
        // texture scale: U advances by one per MetresU across the grain, V by one per MetresV along it
        internal const float MetresU = 3.1f, MetresV = 4.2f;
        // red tint
        internal const float RedR = 1.6f, RedG = 0.48f, RedB = 0.34f;
        // barge boards: a pierced red crossed pair on each end gable
        internal const float BargeD0 = -0.04f, BargeD1 = 0.28f, BargeZ0 = 0.2f, BargeT = 0.08f, BargePast = 1.2f;
        internal const float BargeHole0 = 0.07f, BargeHole1 = 0.17f, BargeSlot = 0.28f, BargeSquare = 0.1f, BargeGap = 0.08f, BargeEndKeep = 0.3f;
        // valance: red scalloped eave boards under the roof panels
        internal const float ValZ45 = 0.64f, ValY45 = -0.30f, ValZ26 = 0.56f, ValY26 = -0.03f;
        internal const float ValT = 0.06f, ValBand = 0.15f, ValLobeR = 0.25f;
        // lattice: frame, slats and pitch
        internal const float LatFrame = 0.15f, LatFrameD = 0.07f, LatSlat = 0.08f, LatSlatD = 0.04f, LatPitch = 0.5f;
        // gate frame
        internal const float GateW = 1f, GateH = 4f, GateJamb = 0.3f, GateDepth = 0.33f, GateBead = 0.03f, GateTymp = 0.08f;
        // triangle: gable filler in dark boards
        internal const float TriPlank = 0.25f, TriPlankD = 0.08f, TriRakeW = 0.3f, TriRakeD = 0.12f, TriRakePast45 = 0.13f, TriRakePast26 = 0.06f;
        // finial – an ornament for a gable apex or a ridge cap end
        internal const float FinH = 1.5f, FinBaseY = -0.1f, FinOut = 0.24f, FinNeckHalfDepth = 0.13f;

        // name, template, label, description, health, supports, recipe
        internal static readonly string[][] Pieces =
        {
            new string[] { "zalnenex_finial_dragon",    "darkwood_raven", "Dragon Finial",
                "A carved dragon head for a gable apex or the end of a ridge cap. Snaps to the apex; faces the way you aim it.", "400", "1", "FineWood:5,Tar:1" },
            new string[] { "zalnenex_bargeboard_x45",   "darkwood_beam_45",       "Crossed Bargeboards 45°",
                "Two pierced red boards crossing at the top of a 45° gable. Snaps to the apex and to the top roof row's lower corners.", "400", "1", "Wood:4,Tar:2" },
            new string[] { "zalnenex_bargeboard_x26",   "darkwood_beam_26",       "Crossed Bargeboards 26°",
                "Two pierced red boards crossing at the top of a 26° gable. Snaps to the apex and to the top roof row's lower corners.", "400", "1", "Wood:4,Tar:2" },
            new string[] { "zalnenex_bargeboard_45_r", "darkwood_beam_45", "Bargeboard 45° (right)",
                "One pierced red board along the RIGHT edge of a 45° gable (as seen from outside), one roof row long. Continues the crossed pair down to the eave.", "400", "1", "Wood:2,Tar:1" },
            new string[] { "zalnenex_bargeboard_45_l", "darkwood_beam_45", "Bargeboard 45° (left)",
                "One pierced red board along the LEFT edge of a 45° gable (as seen from outside), one roof row long. Continues the crossed pair down to the eave.", "400", "1", "Wood:2,Tar:1" },
            new string[] { "zalnenex_bargeboard_26_r", "darkwood_beam_26", "Bargeboard 26° (right)",
                "One pierced red board along the RIGHT edge of a 26° gable (as seen from outside), one roof row long. Continues the crossed pair down to the eave.", "400", "1", "Wood:2,Tar:1" },
            new string[] { "zalnenex_bargeboard_26_l", "darkwood_beam_26", "Bargeboard 26° (left)",
                "One pierced red board along the LEFT edge of a 26° gable (as seen from outside), one roof row long. Continues the crossed pair down to the eave.", "400", "1", "Wood:2,Tar:1" },
            new string[] { "zalnenex_valance_45",       "wood_beam",              "Scalloped Valance 45°",
                "A red scalloped eave board under a 45° darkwood shingle roof. Snaps to the two eave corners of a roof panel.", "200", "0", "Wood:2" },
            new string[] { "zalnenex_valance_26",       "wood_beam",              "Scalloped Valance 26°",
                "A red scalloped eave board under a 26° darkwood shingle roof. Snaps to the two eave corners of a roof panel.", "200", "0", "Wood:2" },
            new string[] { "zalnenex_lattice_2x2",      "woodwall",               "Lattice Panel 2x2",
                "An open diamond lattice in a red frame. Smoke and light pass through; only the frame is solid.", "300", "1", "Wood:3,Tar:1" },
            new string[] { "zalnenex_gateframe",        "darkwood_arch",          "Carved Gate Frame",
                "A carved round-headed portal for the Darkwood Gate. Snaps to the gate's four corners.", "400", "1", "Wood:6,Tar:3" },
            new string[] { "zalnenex_darkwood_wall_45", "wood_wall_roof_45",      "Darkwood Wall 45°",
                "A dark-plank gable triangle, 2 x 2 m, with the same snaps as the Wood Wall 45°.", "400", "1", "Wood:2,Tar:1" },
            new string[] { "zalnenex_darkwood_wall_26", "wood_wall_roof",         "Darkwood Wall 26°",
                "A dark-plank gable triangle, 2 x 1 m, with the same snaps as the Wood Wall 26°.", "400", "1", "Wood:2,Tar:1" },
            new string[] { "zalnenex_darkwood_wall_half", "wood_wall_half",      "Darkwood Half Wall",
                "A dark-plank panel, 2 x 1 m, of upright planks, with the same snaps as the Wood Half Wall.", "400", "1", "Wood:2,Tar:1" },
            new string[] { "zalnenex_darkwood_wall_half_h", "wood_wall_half",    "Darkwood Half Wall (boards)",
                "A dark-plank panel, 2 x 1 m, of four level boards, with the same snaps as the Wood Half Wall.", "400", "1", "Wood:2,Tar:1" }
        };

        /// <summary>
        /// Scans Pieces in order and compares column 0 with exact, case-sensitive string equality,
        /// so a name that differs only in case is rejected.
        /// </summary>
        internal static bool IsLonghouse(string name)
        {
            foreach (string[] row in Pieces) if (row[0] == name) return true;
            return false;
        }
    }

    // ------------------------------------------------------------ mesh assembly

    internal sealed class LhMesh
    {
        /// <summary>
        /// V and U run in parallel, one entry per vertex. Tri never shares vertices, so T is just
        /// 0, 1, 2, 3 and so on. Chunk and Slot hold one entry per triangle, and triangle i uses
        /// T[3i] to T[3i+2].
        /// </summary>
        internal readonly List<Vector3> V = new List<Vector3>();
        internal readonly List<Vector2> U = new List<Vector2>();
        internal readonly List<int> T = new List<int>();
        internal readonly List<int> Chunk = new List<int>();
        internal readonly List<int> Slot = new List<int>();

        // Triangle with the winding flipped so its normal points along `want`; degenerate triangles are skipped.
        internal void Tri(Vector3 a, Vector2 ua, Vector3 b, Vector2 ub, Vector3 c, Vector2 uc, Vector3 want, int slot, int chunk)
        {
            // The cross product of two edges is the face normal. A near-zero length means the
            // three points are collinear or coincide, and such a triangle is dropped without
            // adding anything.
            Vector3 n = Vector3.Cross(b - a, c - a);
            if (n.sqrMagnitude < 1e-12f) return;
            // Swapping b and c reverses the winding. Their UVs are swapped with them so the
            // texture stays pinned to the same corners.
            if (Vector3.Dot(n, want) < 0f)
            {
                Vector3 tv = b; b = c; c = tv;
                Vector2 tu = ub; ub = uc; uc = tu;
            }
            int i0 = V.Count;
            V.Add(a); V.Add(b); V.Add(c);
            U.Add(ua); U.Add(ub); U.Add(uc);
            T.Add(i0); T.Add(i0 + 1); T.Add(i0 + 2);
            Chunk.Add(chunk); Slot.Add(slot);
        }

        internal int Triangles { get { return T.Count / 3; } }

        /// <summary>
        /// Returns the distinct slot ids in ascending order, and that order fixes the submesh
        /// order. For example, triangle slots {3, 0, 3} give [0, 3], so submesh 0 is slot 0 and
        /// submesh 1 is slot 3. Contains is a linear search, so the cost grows with the square of
        /// the triangle count.
        /// </summary>
        internal List<int> Slots()
        {
            List<int> slots = new List<int>();
            foreach (int s in Slot) if (!slots.Contains(s)) slots.Add(s);
            slots.Sort();
            return slots;
        }

        /// <summary>
        /// Returns the distinct chunk ids in ascending order, found the same way as Slots.
        /// </summary>
        internal List<int> Chunks()
        {
            List<int> chunks = new List<int>();
            foreach (int c in Chunk) if (!chunks.Contains(c)) chunks.Add(c);
            chunks.Sort();
            return chunks;
        }

        /// <summary>
        /// A negative chunk takes triangles from every chunk. Submeshes are always made for every
        /// slot in the whole mesh, even if this chunk has no triangles in some of them. That keeps
        /// the submesh count and material order the same for every chunk.
        /// </summary>
        internal Mesh ToMesh(string name, int chunk)
        {
            List<int> slots = Slots();
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<List<int>> tris = new List<List<int>>();
            foreach (int s in slots) tris.Add(new List<int>());
            for (int i = 0; i < Slot.Count; i++)
            {
                if (chunk >= 0 && Chunk[i] != chunk) continue;
                // IndexOf maps the triangle's slot id to its submesh position in the sorted list.
                List<int> sub = tris[slots.IndexOf(Slot[i])];
                for (int k = 0; k < 3; k++)
                {
                    int src = T[i * 3 + k];
                    // Every triangle gets three fresh vertices in the output, so no output vertex
                    // is shared between faces.
                    sub.Add(verts.Count);
                    verts.Add(V[src]);
                    uvs.Add(U[src]);
                }
            }
            Mesh mesh = new Mesh();
            mesh.name = name;
            // Above 65000 vertices the mesh switches to 32-bit indices, because 16-bit indices
            // only reach 65535.
            if (verts.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.subMeshCount = tris.Count;
            for (int s = 0; s < tris.Count; s++) mesh.SetTriangles(tris[s], s);
            // No vertex is shared, so the recalculated normals are per face and every face comes
            // out flat-shaded.
            mesh.RecalculateNormals();
            // Tangents are computed after the normals because they depend on both the normals and
            // the UVs already set.
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    /// <summary>
    /// Maps a 2D point to UVs. U grows by the distance across the grain divided by MetresU, and V
    /// by the distance along it divided by MetresV, both starting from U0 and V0. For example, with
    /// O=(0,0), along=(0,1), across=(1,0), u0=0.62 and v0=0.035, the point (3.1, 4.2) maps to
    /// (1.62, 1.035). The directions are normalized, so their input lengths do not matter.
    /// </summary>
    internal struct Grain
    {
        internal Vector2 O, Along, Across;
        internal float U0, V0;
        internal Grain(Vector2 o, Vector2 along, Vector2 across, float u0, float v0)
        {
            O = o;
            Along = along.normalized;
            Across = across.normalized;
            U0 = u0; V0 = v0;
        }
        internal Vector2 Uv(Vector2 p)
        {
            Vector2 d = p - O;
            return new Vector2(U0 + Vector2.Dot(d, Across) / LhTable.MetresU, V0 + Vector2.Dot(d, Along) / LhTable.MetresV);
        }
    }

    internal static class LhPoly
    {
        // keep the part of the polygon where dot(n, p) + c <= 0
        internal static List<Vector2> Clip(List<Vector2> p, Vector2 n, float c)
        {
            // Makes one pass against a single line. Each vertex on the kept side is copied, and a
            // crossing point is added wherever an edge crosses the line. For example, with n=(1,0)
            // and c=-1 the side x<=1 is kept. The edge (0,0)-(2,0) has da=-1 and db=1, so t=0.5
            // and the added point is (1,0). If the whole polygon lies outside, the result is
            // empty.
            List<Vector2> r = new List<Vector2>();
            int m = p.Count;
            for (int i = 0; i < m; i++)
            {
                Vector2 a = p[i], b = p[(i + 1) % m];
                float da = Vector2.Dot(n, a) + c;
                float db = Vector2.Dot(n, b) + c;
                if (da <= 0f) r.Add(a);
                if ((da <= 0f) != (db <= 0f)) r.Add(Vector2.Lerp(a, b, da / (da - db)));
            }
            return r;
        }

        /// <summary>
        /// Uses the shoelace formula, so the result is signed: positive for counter-clockwise
        /// order. A unit square listed counter-clockwise gives 1.
        /// </summary>
        internal static float Area(List<Vector2> p)
        {
            float a = 0f;
            for (int i = 0; i < p.Count; i++)
            {
                Vector2 s = p[i], e = p[(i + 1) % p.Count];
                a += s.x * e.y - e.x * s.y;
            }
            return a * 0.5f;
        }

        /// <summary>
        /// The corners go in the order (t0,d0), (t1,d0), (t1,d1), (t0,d1). along and across are not
        /// normalized here, so t and d are multiples of those vectors' lengths.
        /// </summary>
        internal static List<Vector2> Rect(Vector2 o, Vector2 along, Vector2 across, float t0, float t1, float d0, float d1)
        {
            return new List<Vector2> { o + along * t0 + across * d0, o + along * t1 + across * d0, o + along * t1 + across * d1, o + along * t0 + across * d1 };
        }

        // A planar polygon extruded over [z0, z1] - front and back caps plus sides, the side UVs running across the depth.
        internal static void Prism(LhMesh m, List<Vector2> p, float z0, float z1, Grain g, int slot, int chunk)
        {
            // Polygons with fewer than three points, such as a fully clipped one, or with
            // near-zero area add nothing.
            if (p.Count < 3 || Mathf.Abs(Area(p)) < 1e-6f) return;
            // The vertex average gives each side face a direction pointing away from the middle,
            // which Tri uses to choose the winding.
            Vector3 c = Vector3.zero;
            foreach (Vector2 v in p) c += new Vector3(v.x, v.y, 0f);
            c /= p.Count;
            for (int side = 0; side < 2; side++)
            {
                // Side 0 is the front cap at z1 facing +z, and side 1 is the back cap at z0 facing
                // -z. The caps are triangulated as a fan from p[0]. Tri corrects the winding, so
                // the polygon's own vertex order does not matter.
                float z = side == 0 ? z1 : z0;
                Vector3 n = new Vector3(0f, 0f, side == 0 ? 1f : -1f);
                for (int k = 1; k + 1 < p.Count; k++)
                    m.Tri(new Vector3(p[0].x, p[0].y, z), g.Uv(p[0]), new Vector3(p[k].x, p[k].y, z), g.Uv(p[k]), new Vector3(p[k + 1].x, p[k + 1].y, z), g.Uv(p[k + 1]), n, slot, chunk);
            }
            // Side faces shift U by the depth over MetresU so the texture runs across the
            // thickness. A 0.08 m depth gives a shift of about 0.026.
            float du = (z1 - z0) / LhTable.MetresU;
            for (int i = 0; i < p.Count; i++)
            {
                Vector2 a = p[i], b = p[(i + 1) % p.Count];
                // Zero-length edges, from repeated consecutive points, are skipped.
                if ((b - a).sqrMagnitude < 1e-10f) continue;
                Vector2 ta = g.Uv(a), tb = g.Uv(b);
                Vector2 mid = (a + b) * 0.5f;
                Vector3 n = new Vector3(mid.x - c.x, mid.y - c.y, 0f);
                Vector3 a0 = new Vector3(a.x, a.y, z0), b0 = new Vector3(b.x, b.y, z0);
                Vector3 a1 = new Vector3(a.x, a.y, z1), b1 = new Vector3(b.x, b.y, z1);
                Vector2 ta1 = new Vector2(ta.x + du, ta.y), tb1 = new Vector2(tb.x + du, tb.y);
                // Each side quad is split into two triangles. Both are pushed to face away from
                // the polygon's middle.
                m.Tri(a0, ta, b0, tb, b1, tb1, n, slot, chunk);
                m.Tri(a0, ta, b1, tb1, a1, ta1, n, slot, chunk);
            }
        }
    }

    // ------------------------------------------------------------ the piece table

    internal struct LhBox
    {
        internal Vector3 Center, Size;
        internal float AngleZ;
        internal LhBox(Vector3 c, Vector3 s, float a) { Center = c; Size = s; AngleZ = a; }
    }

    internal sealed class LhGeo
    {
        internal string Name;
        internal string Template;
        internal string Label;
        internal string Description;
        /// <summary>
        /// Notes starts as an empty string. The other string fields stay null until they are
        /// assigned.
        /// </summary>
        internal string Notes = "";
        internal string Recipe;
        internal float Health;
        internal bool Supports;
        internal LhMesh Look;
        internal List<LhBox> Boxes;
        internal Vector3[] Snaps;
        internal Vector3 Com;
    }
}
