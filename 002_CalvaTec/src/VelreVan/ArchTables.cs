/*
 * Defines the arch roof profile and its piece table, plus small containers for the geometry built
 * from them. ArchTable finds each section's slope from the eave rise over its run, then flattens
 * it by a fixed step per section. It sums runs and rises into joint coordinates. ArchMesh collects
 * triangles tagged with a chunk number and can turn any subset of chunks into a Unity mesh.
 * ArchGeo holds one generated piece, with a 2D affine map from profile coordinates into the
 * piece's frame, and ArchBox is a plain collider box record.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VelreVan
{
    /// <summary>
    /// The arch building set: a roof profile of an eave section followed by three runs,
    /// each 11.25 degrees flatter than the one below, and the table of the pieces that
    /// build it.
    /// </summary>
    internal static class ArchTable
    {
        /// <summary>
        /// Each section above the eave is this many degrees flatter than the one below it; see
        /// Slope.
        /// </summary>
        internal const double StepDeg = 11.25;
        internal const double EaveRun = 2.0;
        internal const double EaveRise = 4.0;

        internal const float PlankW = 0.5f;
        internal const float PlankT = 0.155f;
        internal const float Chamfer = 0.016f;
        internal const float ChamferD = 0.005f;
        internal const float TexPerM = 0.2735f;
        internal const float TexSide = 0.284f;
        internal const float SlopeBoxPad = 0.02f;
        internal const float TimberD = 0.3f;
        internal const float TimberZ = 0.2f;
        internal const float PostW = 0.2f;
        internal const float PostZ = 0.19f;
        internal const float Pole2Len = 2.0f;
        internal const float PoleLen = 4.0f;

        internal static readonly float[] PlankUf = { .58f, .72f, .733f, .94f, .65f, .83f, .47f };
        internal static readonly float[] PlankVf = { -.314f, -.312f, .534f, -.308f, .12f, .27f, -.05f };
        internal static readonly float[] PlankUb = { .80f, .66f, .455f, .39f, .57f, .71f, .92f };
        internal static readonly float[] PlankVb = { .771f, .773f, .535f, -.307f, .18f, -.12f, .41f };

        /// <summary>
        /// Returns the angle of section k in radians. atan2(4, 2) is about 63.43 degrees, so k = 1,
        /// 2 and 3 give about 52.18, 40.93 and 29.68 degrees, the 52, 41 and 30 of the piece
        /// labels.
        /// </summary>
        internal static double Slope(int k)
        {
            return Math.Atan2(EaveRise, EaveRun) - k * StepDeg * Math.PI / 180.0;
        }
        internal static double Rise(int k)
        {
            // The eave section is defined by its rise, so this returns exactly 4 rather than 2 ×
            // tan(Slope(0)), which would only round back to it.
            if (k == 0) return EaveRise;
            // Worked example: Runs[1] = 3 and tan(52.18°) ≈ 1.288 give 3.87. Section 2 gives 3 ×
            // 0.867 ≈ 2.60, and section 3 gives 4 × 0.570 ≈ 2.28. A k past the end of Runs throws.
            return Runs[k] * Math.Tan(Slope(k));
        }
        /// <summary>
        /// Returns the X of joint j as the sum of the first j runs. Joint 4 sits at 2 + 3 + 3 + 4 =
        /// 12, half of a 24 m span. Any j above Runs.Length throws.
        /// </summary>
        internal static double JointX(int j)
        {
            double s = 0; for (int i = 0; i < j; i++) s += Runs[i]; return s;
        }
        /// <summary>
        /// Returns the height of joint j: 4, 7.87, 10.47 and 12.75 for j = 1 to 4. Wall heights in
        /// the table are these values minus the eave rise, e.g. 7.87 − 4 = 3.87.
        /// </summary>
        internal static double JointY(int j)
        {
            double s = 0; for (int i = 0; i < j; i++) s += Rise(i); return s;
        }

        /// <summary>
        /// Index k lines up with Slope(k) and Rise(k); entry 0 is the eave run.
        /// </summary>
        internal static readonly double[] Runs = { EaveRun, 3.0, 3.0, 4.0 };

        /// <summary>
        /// The last column is the section index used by Slope and Rise, and 0 for the pole. Sill
        /// heights make up the gap from a whole-metre wall top to a joint: 3.87 − 3 = 0.87 and 6.47
        /// − 6 = 0.47.
        /// </summary>
        internal static readonly string[][] Pieces = new string[][]
        {
            // name, template, label, description, recipe, kind, slot.
            new string[] { "zalnenex_arch_beam_52", "wood_beam_67", "Wood beam 52\u00b0", "A wood beam at 52\u00b0, 3 m across and 3.87 m up. Snaps on the top of a 67\u00b0 beam; the next one up is the 41\u00b0 beam.",
                "Wood:2", "beam", "1" },
            new string[] { "zalnenex_arch_beam_41", "wood_beam_67", "Wood beam 41\u00b0", "A wood beam at 41\u00b0, 3 m across and 2.60 m up. Snaps on the top of the 52\u00b0 beam; the next one up is the 30\u00b0 beam.",
                "Wood:2", "beam", "2" },
            new string[] { "zalnenex_arch_beam_30", "wood_beam_67", "Wood beam 30\u00b0", "A wood beam at 30\u00b0, 4 m across and 2.28 m up. Snaps on the top of the 41\u00b0 beam; two of them meet at the ridge of a 24 m hall.",
                "Wood:2", "beam", "3" },
            new string[] { "zalnenex_arch_wall_52", "wood_wall_roof_67_a", "Wood wall arch 52\u00b0", "Gable fill under the 52\u00b0 beam: a 3 m wide triangle, 3.87 m tall at the high side. Sits on a wall top; snaps every 1 m along the bottom.",
                "Wood:2", "wall", "1" },
            new string[] { "zalnenex_arch_wall_41", "wood_wall_roof_67_a", "Wood wall arch 41\u00b0", "Gable fill under the 41\u00b0 beam: 3 m wide, 3.87 m tall at the low side and 6.47 m at the high side. Snaps every 1 m along the bottom.",
                "Wood:2", "wall", "2" },
            new string[] { "zalnenex_arch_wall_30", "wood_wall_roof_67_a", "Wood wall arch 30\u00b0", "Gable fill under the 30\u00b0 beam: 4 m wide, 6.47 m tall at the low side and 8.75 m at the high side. Snaps every 1 m along the bottom.",
                "Wood:2", "wall", "3" },
            new string[] { "zalnenex_arch_tri_41", "wood_wall_roof_67_a", "Wood wall arch 41\u00b0 triangle", "The top of the 41\u00b0 arch wall only: a 3 m wide, 2.60 m tall triangle under the 41\u00b0 beam. Sits on the Wood wall arch sill 3 m.",
                "Wood:2", "tri", "2" },
            new string[] { "zalnenex_arch_tri_30", "wood_wall_roof_67_a", "Wood wall arch 30\u00b0 triangle", "The top of the 30\u00b0 arch wall only: a 4 m wide, 2.28 m tall triangle under the 30\u00b0 beam. Sits on the Wood wall arch sill 4 m.",
                "Wood:2", "tri", "3" },
            new string[] { "zalnenex_arch_sill_3", "wood_wall_roof_67_a", "Wood wall arch sill 3 m (under 41\u00b0 triangle)", "A 3 m wide, 0.87 m tall strip: on a wall top 3 m above the eave line it lifts the Wood wall arch 41\u00b0 triangle to its height. Snaps every 1 m top and bottom.",
                "Wood:2", "sill", "2" },
            new string[] { "zalnenex_arch_sill_4", "wood_wall_roof_67_a", "Wood wall arch sill 4 m (under 30\u00b0 triangle)", "A 4 m wide, 0.47 m tall strip: on a wall top 6 m above the eave line it lifts the Wood wall arch 30\u00b0 triangle to its height. Snaps every 1 m top and bottom.",
                "Wood:2", "sill", "3" },
            new string[] { "zalnenex_arch_pole_4", "wood_pole2", "Wood pole 4 m", "A 4 m wood pole. Snaps at the bottom, the middle and the top.",
                "Wood:4", "pole", "0" }
        };
    }

    /// <summary>
    /// Triangles tagged by chunk, turned into meshes for any set of chunks.
    /// </summary>
    internal sealed class ArchMesh
    {
        /// <summary>
        /// V, U and T grow together: each triangle appends three vertices, three UVs and three
        /// consecutive indices.
        /// </summary>
        internal readonly List<Vector3> V = new List<Vector3>();
        internal readonly List<Vector2> U = new List<Vector2>();
        internal readonly List<int> T = new List<int>();
        internal readonly List<int> Chunk = new List<int>(); // which chunk each triangle belongs to
        /// <summary>
        /// Adds one triangle with its own three vertices, none shared with other triangles, so
        /// RecalculateNormals later gives flat faces.
        /// </summary>
        internal void Tri(Vector3 a, Vector2 ua, Vector3 b, Vector2 ub, Vector3 c, Vector2 uc,
                          Vector3 want, int chunk)
        {
            Vector3 nn = Vector3.Cross(b - a, c - a);
            // Drops near-zero-area triangles, whose normal is too unreliable for the winding test
            // below.
            if (nn.sqrMagnitude < 1e-12f) return;
            // Flips the winding so the face normal points toward want. The UVs swap along with
            // their vertices, so the texture mapping stays the same.
            if (Vector3.Dot(nn, want) < 0f)
            {
                Vector3 t = b; b = c; c = t;
                Vector2 tu = ub; ub = uc; uc = tu;
            }
            int i = V.Count;
            V.Add(a); V.Add(b); V.Add(c);
            U.Add(ua); U.Add(ub); U.Add(uc);
            T.Add(i); T.Add(i + 1); T.Add(i + 2);
            Chunk.Add(chunk);
        }
        /// <summary>
        /// Chunk holds one entry per triangle, so this also equals Chunk.Count.
        /// </summary>
        internal int Triangles { get { return T.Count / 3; } }
        /// <summary>
        /// Returns the distinct chunk ids in ascending order; for example, tags 3, 1, 3 give [1,
        /// 3].
        /// </summary>
        internal List<int> Chunks()
        {
            var ids = new List<int>();
            foreach (int c in Chunk) if (!ids.Contains(c)) ids.Add(c);
            ids.Sort();
            return ids;
        }
        /// <summary>Builds a mesh from the triangles of the given chunks, or of all chunks
        /// when none are given.</summary>
        internal Mesh ToMesh(string name, List<int> chunks)
        {
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tri = new List<int>();
            for (int t = 0; t < Chunk.Count; t++)
            {
                // A null list selects every triangle. An empty list selects none and yields an
                // empty mesh.
                if (chunks != null && !chunks.Contains(Chunk[t])) continue;
                for (int k = 0; k < 3; k++)
                {
                    int vi = T[t * 3 + k];
                    // Vertices are re-indexed from zero, so the new mesh holds only the vertices
                    // of the selected triangles.
                    tri.Add(verts.Count);
                    verts.Add(V[vi]);
                    uvs.Add(U[vi]);
                }
            }
            var m = new Mesh();
            m.name = name;
            m.SetVertices(verts);
            m.SetUVs(0, uvs);
            m.SetTriangles(tri, 0);
            // Normals must come before tangents, because Unity computes tangents from the normals
            // and UVs.
            m.RecalculateNormals();
            m.RecalculateTangents();
            m.RecalculateBounds();
            return m;
        }
    }
    /// <summary>
    /// A collider box record; the constructor only copies its three arguments.
    /// </summary>
    internal struct ArchBox { internal Vector3 Center, Size; internal float AngleZ; internal ArchBox(Vector3 c, Vector3 s, float a) { Center = c; Size = s; AngleZ = a; } }

    /// <summary>One generated piece: its table entry, mapping, mesh, collider boxes, hulls
    /// and snap points.</summary>
    internal sealed class ArchGeo
    {
        internal string Name, Template, Label, Description, Recipe, Kind;
        internal int Index;
        internal Vector3[] Snaps;
        internal string[] SnapNames;
        internal float Lxx, Lxy, Lyx, Lyy, Tx, Ty, StretchDeg, StretchK, UnrotateDeg;
        internal float Run, Rise;
        internal ArchMesh Look;
        internal List<ArchBox> Boxes;
        internal List<Vector2[]> Hulls;
        internal List<float> HullZ;
        internal Vector2[] Outline;
        internal float StretchY;
        internal float SnowUp;
        internal float BaseY;
        internal string Notes = "";
        /// <summary>
        /// Applies an affine 2D map: the 2x2 matrix (Lxx Lxy; Lyx Lyy) plus the offset (Tx, Ty).
        /// For example, Lxx = 1, Lyy = 2, Tx = 1 and the rest 0 map (1, 1) to (2, 2).
        /// </summary>
        internal Vector2 Map(Vector2 p)
        {
            return new Vector2(Lxx * p.x + Lxy * p.y + Tx, Lyx * p.x + Lyy * p.y + Ty);
        }
        /// <summary>
        /// Applies only the linear part, with no offset, and passes z through unchanged, which
        /// suits directions and sizes rather than positions. With the same values, (1, 1, 5) maps
        /// to (1, 2, 5).
        /// </summary>
        internal Vector3 MapVector(Vector3 v)
        {
            return new Vector3(Lxx * v.x + Lxy * v.y, Lyx * v.x + Lyy * v.y, v.z);
        }
    }
}
