/*
 * Builds the geometry records for every octagon roof piece. All walks each size, pitch and style
 * in RoofTable and calls Make for each combination. Make works out the slope of each section type
 * from the pitch and passes the numbers to the RoofGeo builders for the facet, hip, eave and cap.
 * It wraps each result in a PieceGeo with its name, label, template, snap points and cost scale.
 * Make yields three pieces per section type plus one cap: four pieces for a regular octagon and
 * seven for a 2/3 octagon.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using UnityEngine;

namespace DalriLix
{
    // One roof variant: the look mesh, optional snow cap, collider mesh and snap points.
    internal sealed class PieceGeo
    {
        /// <summary>
        /// Template holds the style's facet or ridge string, chosen in Make by pitch.
        /// </summary>
        internal string Name, PieceName, Description, Template;
        /// <summary>
        /// Snow is null for hips, eaves and the cap, and for those pieces Col is the same mesh as
        /// Look.
        /// </summary>
        internal MeshBuild Look, Snow, Col;
        internal Vector3[] Snaps;
        internal Vector3 Com;
        /// <summary>
        /// Measure is the area RoofGeo reports, or 0 for the cap; CostScale is derived from it
        /// except for the cap's fixed 0.5.
        /// </summary>
        internal float CostScale, Measure;
    }

    // The roof kit for one size and pitch: a roof section, a hip piece and an eave trim per section type, plus one
    // top cap. A regular octagon has one section type; a 2/3 octagon has two, one for each side length.
    internal static class RoofSet
    {
        internal static string BaseName(Size z, float pitch, Style st)
        {
            return "zalnenex_" + z.Id + "_roof" + RoofTable.PitchLabel(pitch) + "_" + st.Id;
        }

        internal static List<PieceGeo> Make(Size z, float pitch, Style st)
        {
            List<PieceGeo> all = new List<PieceGeo>();
            bool reg = z.Regular;
            // Pitches above 35 degrees take the style's 45 templates and reference area; all
            // others take the 26 ones.
            bool steep = pitch > 35f;
            float tanA = Mathf.Tan(pitch * Mathf.Deg2Rad);
            // Scaling by the apothem ratio makes both section types rise to the same apex height,
            // ApothemA·tanA = ApothemB·tanB. For example, with apothems 4 and 3 and tanA 0.75,
            // tanB is 1.0, and both reach 3 m.
            float tanB = tanA * z.ApothemA / z.ApothemB;
            float normA = 0.5f, normB = 0.5f * z.ApothemB / z.ApothemA;
            float peak = Mathf.Max(tanA, tanB);
            // kMax and kMin equal 1/cos of the steeper and the shallower slope, the slope-length
            // factors; a tangent of 0.75 gives 1.25.
            float kMax = Mathf.Sqrt(1f + peak * peak), kMin = Mathf.Sqrt(1f + Mathf.Min(tanA, tanB) * Mathf.Min(tanA, tanB));
            string baseName = BaseName(z, pitch, st);
            string facet = steep ? st.Facet45 : st.Facet26, ridge = steep ? st.Ridge45 : st.Ridge26;
            float baseArea = steep ? st.Area45 : st.Area26;
            int nType = reg ? 1 : 2;                                       // one section type, or two (2 / 3)
            string tag = st.Name + ", " + z.Label;

            // The roof sections, one per section type.
            for (int t = 0; t < nType; t++)
            {
                bool b3 = t == 1;
                // For t == 1 the B half side, apothem, tangent and norm are used; otherwise the A
                // values are used.
                float bHalf = b3 ? z.HalfB : z.HalfA, bAp = b3 ? z.ApothemB : z.ApothemA;
                float bTan = b3 ? tanB : tanA, bNorm = b3 ? normB : normA;
                string sfx = reg ? "" : (b3 ? "_b" : "_a");
                string sizeNote = reg ? "" : ": " + (2f * bHalf).ToString("0", CultureInfo.InvariantCulture) + " m side";

                // The roof face, the snow above it, and the collider.
                float baseDeg = Mathf.Atan(bTan) * Mathf.Rad2Deg;
                MeshBuild look = new MeshBuild(), snow = new MeshBuild(), col = new MeshBuild();
                Vector3 com;
                // Facet fills all three meshes and returns the face area. Dividing that area by
                // the template's reference area makes a section of the template's size cost a
                // scale of 1.
                float area = RoofGeo.Facet(look, snow, col, bHalf, bAp, bTan, bNorm, st, out com);
                all.Add(new PieceGeo
                {
                    Name = baseName + sfx,
                    PieceName = "Octagon Roof " + RoofTable.Deg(baseDeg) + " (" + tag + sizeNote + ")",
                    Description = "One of 8 roof sections that close an octagon at a point. Snaps to the wall tops (corners or the middle of the side) and to the apex."
                        + (reg ? "" : " 2/3 octagon (sides of 2 and 3 walls alternate): this one goes on the " + (2f * bHalf).ToString("0", CultureInfo.InvariantCulture) + " m sides."),
                    Template = facet, Look = look, Snow = snow, Col = col, Com = com, Measure = area,
                    Snaps = Snaps(bHalf, bAp, bTan), CostScale = area / baseArea,
                });
            }

            // Hip pieces, one per section type.
            for (int t = 0; t < nType; t++)
            {
                bool b3 = t == 1;
                float bHalf = b3 ? z.HalfB : z.HalfA, bAp = b3 ? z.ApothemB : z.ApothemA;
                float bTan = b3 ? tanB : tanA, bNorm = b3 ? normB : normA;
                // The o-values belong to the other section type, which is the neighbour on a 2/3
                // octagon because A and B sides alternate.
                float oHalf = b3 ? z.HalfA : z.HalfB, oAp = b3 ? z.ApothemA : z.ApothemB;
                float oTan = b3 ? tanA : tanB;
                string sfx = reg ? "" : (b3 ? "_b" : "_a");

                {
                    MeshBuild hip = new MeshBuild();
                    Vector3 com;
                    float area;
                    // The 45 matches the 45-degree step between adjacent section directions that
                    // the cap also uses.
                    RoofGeo.Hip(hip, bHalf, bAp, bTan, bNorm, oHalf, oAp, oTan, 45f, st, kMax, out com, out area);
                    all.Add(new PieceGeo
                    {
                        Name = baseName + sfx + "_hip",
                        PieceName = "Octagon Roof Hip " + RoofTable.Deg(pitch) + " (" + tag + (reg ? "" : ": with the " + (2f * bHalf).ToString("0", CultureInfo.InvariantCulture) + " m section") + ")",
                        Description = "Covers one hip line. Use the same rotation as the roof section: it sits on that section's right-hand hip.",
                        Template = ridge, Look = hip, Snow = null, Col = hip, Com = com, Measure = area,
                        Snaps = Snaps(bHalf, bAp, bTan), CostScale = area * 0.25f,
                    });
                }
            }

            // Fascia board and soffit under one section's eave, one per section type.
            for (int t = 0; t < nType; t++)
            {
                bool b3 = t == 1;
                float bHalf = b3 ? z.HalfB : z.HalfA, bAp = b3 ? z.ApothemB : z.ApothemA;
                float bTan = b3 ? tanB : tanA, bNorm = b3 ? normB : normA;
                string sfx = reg ? "" : (b3 ? "_b" : "_a");

                {
                    MeshBuild eave = new MeshBuild();
                    Vector3 com;
                    float area;
                    // The eave is the only builder given both slope factors, kMin and kMax.
                    RoofGeo.Eave(eave, bHalf, bAp, bTan, bNorm, st, kMin, kMax, out com, out area);
                    all.Add(new PieceGeo
                    {
                        Name = baseName + sfx + "_eave",
                        PieceName = "Octagon Roof Eave Trim " + RoofTable.Deg(pitch) + " (" + tag + (reg ? "" : ": " + (2f * bHalf).ToString("0", CultureInfo.InvariantCulture) + " m side") + ")",
                        Description = "Fascia board and soffit under one section's eave, mitred at the hips. Use the same rotation as the roof section.",
                        Template = ridge, Look = eave, Snow = null, Col = eave, Com = com, Measure = area,
                        Snaps = Snaps(bHalf, bAp, bTan), CostScale = area * 0.25f,
                    });
                }
            }

            // The top cap over the apex, built from all 8 sections around it.
            MeshBuild cap = new MeshBuild();
            float[] capHalf = new float[8], capAp = new float[8], capTan = new float[8], capDeg = new float[8];
            for (int i = 0; i < 8; i++)
            {
                // Odd indices take the B dimensions, so the types alternate around the ring,
                // starting with an A section at 0 degrees.
                bool b3 = (i & 1) == 1;
                capHalf[i] = b3 ? z.HalfB : z.HalfA;
                capAp[i] = b3 ? z.ApothemB : z.ApothemA;
                capTan[i] = b3 ? tanB : tanA;
                capDeg[i] = 45f * i;
            }
            // The cap is built around the apex with CapR as its size, so its snap point is the
            // origin.
            RoofGeo.Cap(cap, capHalf, capAp, capTan, capDeg, z.CapR, st, kMax);
            all.Add(new PieceGeo
            {
                Name = baseName + "_cap",
                PieceName = "Octagon Roof Cap " + RoofTable.Deg(pitch) + " (" + tag + ")",
                Description = "Covers the point where the 8 roof sections meet. Snaps to the apex." + (reg ? "" : " Turn it until its edges line up with the hips (2/3 octagon: it fits in 2 of the 8 turns)."),
                Template = ridge, Look = cap, Snow = null, Col = cap, Com = new Vector3(0f, st.CapD1 * kMax, 0f), Measure = 0f,
                Snaps = new[] { Vector3.zero }, CostScale = 0.5f,
            });
            return all;
        }

        /// <summary>
        /// k is the section's tangent. The fourth point lies at the apex, a inward and a·k up; for
        /// example, a = 4 and k = 0.75 give (0, 3, −4). Because a·k is equal for A and B, the apex
        /// snaps of both section types meet.
        /// </summary>
        private static Vector3[] Snaps(float h, float a, float k)
        {
            return new[]
            {
                new Vector3(-h, 0f, 0f),   // its left corner on either wall top
                new Vector3(h, 0f, 0f),    // its right corner on either wall top
                Vector3.zero,              // centred above the wall top
                new Vector3(0f, a * k, -a),
            };
        }

        // Every roof piece.
        internal static List<PieceGeo> All()
        {
            List<PieceGeo> list = new List<PieceGeo>();
            // Each size, pitch and style combination adds its own full kit from Make.
            foreach (Size z in RoofTable.Sizes)
                foreach (float deg in RoofTable.Pitches)
                    foreach (Style st in RoofTable.Styles)
                        list.AddRange(Make(z, deg, st));
            return list;
        }
    }
}
