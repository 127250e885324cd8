/*
 * Builds the mesh and table data for octagonal hip roof pieces, for every size, pitch and style in
 * RoofTable. Make works out slope values from the pitch and passes each section kind to RoofGeo's
 * Facet, Hip and Eave builders, then builds one Cap. Each result is wrapped in a PieceGeo with its
 * name, label, snap points and cost scale. All runs Make over every combination. For a size that
 * is not regular, the two side kinds get different slopes so that every section reaches the same
 * apex height.
 */
using BepInEx;
using HarmonyLib;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace DalriLix {
    // ---- one generated piece, plus its presentation text for the table ----
    internal sealed class PieceGeo {
        internal string Name;
        internal string PieceName;
        internal string Description;
        internal string Template;
        /// <summary>
        /// Only roof sections get separate Snow and Col meshes. Hips, eaves and the cap leave Snow
        /// null and reuse the Look mesh as Col.
        /// </summary>
        internal MeshBuild Look, Snow, Col;
        internal Vector3[] Snaps;
        internal Vector3 Com;
        /// <summary>
        /// Measure is the panel value from Facet for sections, the length for hips and eaves, and 0
        /// for the cap. CostScale is derived from Measure, except for the cap's fixed value.
        /// </summary>
        internal float CostScale, Measure;
    }

    internal static class RoofSet {

        internal static string BaseName(Size z, float pitch, Style st) {
            // Make adds the suffixes _a/_b, _hip, _eave and _cap to this name. A regular size's
            // section uses the bare base name.
            return "zalnenex_" + z.Id + "_roof" + RoofTable.PitchLabel(pitch) + "_" + st.Id;
        }

        // Every piece that one size, pitch and style gives.
        internal static List<PieceGeo> Make(Size z, float pitch, Style st) {
            var list = new List<PieceGeo>();
            bool reg = z.Regular;
            // The test is strict: a pitch of exactly 35 still uses the 26 materials and area.
            bool steep = pitch > 35f;
            float rise = Mathf.Tan(pitch * Mathf.Deg2Rad);
            // Scales the B slope so that both kinds meet at one apex height, since ApothemB*rA =
            // ApothemA*rise. Example: pitch 45 gives rise 1; with ApothemA 3 and ApothemB 2, rA is
            // 1.5 and both apexes sit at 3.
            float rA = rise * z.ApothemA / z.ApothemB;
            float nxA = 1f / 2f;
            float nxB = 0.5f * z.ApothemB / z.ApothemA;
            // sMax and sMin are slope length per unit of run for the steeper and shallower kind.
            // For example, rise 1 gives about 1.414.
            float rMax = Mathf.Max(rise, rA), sMax = Mathf.Sqrt(1f + rMax * rMax);
            float rMin = Mathf.Min(rise, rA), sMin = Mathf.Sqrt(1f + rMin * rMin);
            string pfx = BaseName(z, pitch, st);
            string facetMat = steep ? st.Facet45 : st.Facet26;
            string ridgeMat = steep ? st.Ridge45 : st.Ridge26;
            float area = steep ? st.Area45 : st.Area26;
            // A regular size gives 4 pieces (section, hip, eave, cap). Any other size gives 7.
            int nfac = reg ? 1 : 2;
            string szDesc = st.Name + ", " + z.Label;

            // --- the roof sections: one kind when regular, one per side length otherwise ---
            for (int fi = 0; fi < nfac; fi++) {
                bool sB = fi == 1;
                float h = sB ? z.HalfB : z.HalfA;
                float a = sB ? z.ApothemB : z.ApothemA;
                float k = sB ? rA : rise, nx = sB ? nxB : nxA;
                string idx = reg ? "" : (sB ? "_b" : "_a");
                // The side length 2h is rounded to whole metres with InvariantCulture, so the
                // label text does not depend on the locale.
                string desc = reg ? "" : ": " + (2f * h).ToString("0", CultureInfo.InvariantCulture) + " m side";
                Vector3 com; var look = new MeshBuild(); var snow = new MeshBuild(); var col = new MeshBuild();
                float panel = RoofGeo.Facet(look, snow, col, h, a, k, nx, st, out com);
                var pg = new PieceGeo();
                pg.Name = pfx + idx; pg.Template = facetMat;
                pg.Look = look; pg.Snow = snow; pg.Col = col; pg.Com = com; pg.Measure = panel;
                // The angle label uses Atan(k) and not the nominal pitch, so a B section shows its
                // real slope. In the example above, rA 1.5 reads about 56 degrees.
                pg.PieceName = "Octagon Roof " + RoofTable.Deg(Mathf.Atan(k) * Mathf.Rad2Deg) + " (" + szDesc + desc + ")";
                pg.Description = "One of 8 roof sections that close an octagon at a point. Snaps to the wall tops "
                    + "(corners or the middle of the side) and to the apex."
                    + (reg ? "" : " 2/3 octagon (sides of 2 and 3 walls alternate): this one goes on the " + (2f * h).ToString("0", CultureInfo.InvariantCulture) + " m sides.");
                pg.Snaps = Snaps(h, a, k);
                // Divides the panel value by the style's reference area, so the cost follows the
                // real panel size.
                pg.CostScale = panel / area;
                list.Add(pg);
            }

            // --- hip ridges ---
            for (int fi = 0; fi < nfac; fi++) {
                bool sB = fi == 1;
                float h = sB ? z.HalfB : z.HalfA, a = sB ? z.ApothemB : z.ApothemA;
                float k = sB ? rA : rise, nx = sB ? nxB : nxA;
                // The hip also needs the neighbouring side kind's half-length, apothem and slope,
                // because it joins two different sections.
                float hw = sB ? z.HalfA : z.HalfB, aw = sB ? z.ApothemA : z.ApothemB;
                float kw = sB ? rise : rA;
                string idx = reg ? "" : (sB ? "_b" : "_a");
                Vector3 com; float len;
                var hipm = new MeshBuild();
                // sMax is passed to Hip, Eave and Cap alike, so all trim pieces scale with the
                // steeper slope.
                RoofGeo.Hip(hipm, h, a, k, nx, hw, aw, kw, 45f, st, sMax, out com, out len);
                var pg = new PieceGeo();
                pg.Name = pfx + idx + "_hip"; pg.Template = ridgeMat;
                pg.Look = hipm; pg.Snow = null; pg.Col = hipm; pg.Com = com; pg.Measure = len;
                pg.PieceName = "Octagon Roof Hip " + RoofTable.Deg(pitch) + " (" + szDesc
                    + (reg ? "" : ": with the " + (2f * h).ToString("0", CultureInfo.InvariantCulture) + " m section") + ")";
                pg.Description = "Covers one hip line. Use the same rotation as the roof section: it sits on that section's right-hand hip.";
                pg.Snaps = Snaps(h, a, k); // same anchors as its section
                // Hips and eaves cost a quarter per unit of their length.
                pg.CostScale = len * 0.25f;
                list.Add(pg);
            }

            // --- eave trims (fascia + soffit under one section's eave, mitred at the hips) ---
            for (int fi = 0; fi < nfac; fi++) {
                bool sB = fi == 1;
                float h = sB ? z.HalfB : z.HalfA, a = sB ? z.ApothemB : z.ApothemA;
                float k = sB ? rA : rise, nx = sB ? nxB : nxA;
                string idx = reg ? "" : (sB ? "_b" : "_a");
                Vector3 com; float len;
                var m = new MeshBuild();
                // Eave is the only builder given both secants, sMin and sMax.
                RoofGeo.Eave(m, h, a, k, nx, st, sMin, sMax, out com, out len);
                var pg = new PieceGeo();
                pg.Name = pfx + idx + "_eave"; pg.Template = ridgeMat;
                pg.Look = m; pg.Snow = null; pg.Col = m; pg.Com = com; pg.Measure = len;
                pg.PieceName = "Octagon Roof Eave Trim " + RoofTable.Deg(pitch) + " (" + szDesc
                    + (reg ? "" : ": " + (2f * h).ToString("0", CultureInfo.InvariantCulture) + " m side") + ")";
                pg.Description = "Fascia board and soffit under one section's eave, mitred at the hips. "
                    + "Use the same rotation as the roof section.";
                pg.Snaps = Snaps(h, a, k);
                pg.CostScale = len * 0.25f;
                list.Add(pg);
            }

            // --- the cap at the apex ---
            {
                var m = new MeshBuild();
                float[] hs = new float[8], as_ = new float[8], ks = new float[8], yaw = new float[8];
                // The sides alternate A, B, A, B around the octagon. Each side turns 45 degrees
                // further, so the B slopes fall on the odd sides.
                for (int i = 0; i < 8; i++) {
                    bool oddB = (i & 1) == 1;
                    hs[i] = oddB ? z.HalfB : z.HalfA;
                    as_[i] = oddB ? z.ApothemB : z.ApothemA;
                    ks[i] = oddB ? rA : rise;
                    yaw[i] = 45f * i;
                }
                RoofGeo.Cap(m, hs, as_, ks, yaw, z.CapR, st, sMax);
                var pg = new PieceGeo();
                pg.Name = pfx + "_cap"; pg.Template = ridgeMat;
                pg.Look = m; pg.Snow = null; pg.Col = m; pg.Measure = 0;
                // The cap's centre of mass sits on the apex axis, at the style's CapD1 depth
                // scaled by sMax.
                pg.Com = new Vector3(0, st.CapD1 * sMax, 0);
                pg.PieceName = "Octagon Roof Cap " + RoofTable.Deg(pitch) + " (" + szDesc + ")";
                pg.Description = "Covers the point where the 8 roof sections meet. Snaps to the apex."
                    + (reg ? "" : " Turn it until its edges line up with the hips (2/3 octagon: it fits in 2 of the 8 turns).");
                // The cap's only anchor is its own origin, which goes on the apex.
                pg.Snaps = new[] { Vector3.zero };
                pg.CostScale = 0.5f;
                list.Add(pg);
            }
            return list;
        }

        // snap points of a section (h,A,k): both eave corners, the middle of
        // the eave and the apex
        private static Vector3[] Snaps(float h, float a, float k) {
            return new[] {
                new Vector3(-h, 0, 0), new Vector3(h, 0, 0),
                Vector3.zero, new Vector3(0, a * k, -a)
            };
        }

        internal static List<PieceGeo> All() {
            // The list is grouped by size, then pitch, then style, following the loop nesting.
            var all = new List<PieceGeo>();
            foreach (var z in RoofTable.Sizes)
                foreach (float p in RoofTable.Pitches)
                    foreach (var st in RoofTable.Styles)
                        all.AddRange(Make(z, p, st));
            return all;
        }
    }
}
