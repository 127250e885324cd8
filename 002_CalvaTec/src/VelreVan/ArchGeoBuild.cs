using System;
using System.Collections.Generic;
using UnityEngine;

namespace VelreVan
{
    /// <summary>
    /// Builds each arch piece's geometry from ArchTable: the beam map onto the vanilla 67° beam,
    /// the plank look and hulls of the walls, triangles and sills, and the stretched pole.
    /// Everything is in the piece's own space, x across the hall, y up, z through the wall.
    /// </summary>
    internal static class ArchGeoBuild
    {
        // The vanilla 67° beam template runs 1 m across and 2 m up, centred on its root.
        private static readonly Vector2 TemplateBottom = new Vector2(-0.5f, -1f), TemplateTop = new Vector2(0.5f, 1f);

        internal static List<ArchGeo> All()
        {
            var list = new List<ArchGeo>();
            for (int i = 0; i < ArchTable.Pieces.Length; i++)
            {
                string[] row = ArchTable.Pieces[i];
                int k = int.Parse(row[6], System.Globalization.CultureInfo.InvariantCulture);
                var g = new ArchGeo
                {
                    Name = row[0], Template = row[1], Label = row[2], Description = row[3], Recipe = row[4], Kind = row[5], Index = i,
                    Lxx = 1f, Lyy = 1f, StretchK = 1f, StretchY = 1f,
                };
                if (g.Kind == "beam") Beam(g, k);
                else if (g.Kind == "pole") Pole(g);
                else Wall(g, k);
                list.Add(g);
            }
            return list;
        }

        // The template beam is turned flat (unrotate), stretched to the new length and turned to the
        // new slope: L = R(slope) * Scale(stretch, 1) * R(-template slope), centre kept at the root.
        private static void Beam(ArchGeo g, int k)
        {
            g.Run = (float)ArchTable.Runs[k];
            g.Rise = (float)ArchTable.Rise(k);
            Vector2 span = TemplateTop - TemplateBottom;
            double roll = Math.Atan2(span.y, span.x), tilt = ArchTable.Slope(k);
            double stretch = Math.Sqrt(g.Run * g.Run + g.Rise * g.Rise) / span.magnitude;
            double ct = Math.Cos(tilt), st = Math.Sin(tilt), cr = Math.Cos(roll), sr = Math.Sin(roll);
            g.Lxx = (float)(stretch * ct * cr + st * sr);
            g.Lxy = (float)(stretch * ct * sr - st * cr);
            g.Lyx = (float)(stretch * st * cr - ct * sr);
            g.Lyy = (float)(stretch * st * sr + ct * cr);
            g.StretchDeg = (float)(tilt * 180.0 / Math.PI);
            g.StretchK = (float)stretch;
            g.UnrotateDeg = (float)(-roll * 180.0 / Math.PI);
            Vector2 bottom = g.Map(TemplateBottom), top = g.Map(TemplateTop);
            g.Snaps = new[] { (Vector3)bottom, (Vector3)top };
            g.SnapNames = new[] { "snappoint_bottom", "snappoint_top" };
            g.Notes = "slope " + g.StretchDeg.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " deg, x" + g.StretchK.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
        }

        // The 2 m pole template is stretched to 4 m about its centre; its snow cap rides up with the top.
        private static void Pole(ArchGeo g)
        {
            float half = ArchTable.PoleLen * 0.5f;
            g.StretchY = ArchTable.PoleLen / ArchTable.Pole2Len;
            g.SnowUp = half - ArchTable.Pole2Len * 0.5f;
            g.Snaps = new[] { new Vector3(0f, -half, 0f), Vector3.zero, new Vector3(0f, half, 0f) };
            g.SnapNames = new[] { "snappoint_bottom", "snappoint_middle", "snappoint_top" };
        }

        // Wall: the gable under beam k, from the eave line; tri: only the part above the wall top
        // under it; sill: the strip between that wall top and the tri. Low side at x = 0.
        private static void Wall(ArchGeo g, int k)
        {
            float run = (float)ArchTable.Runs[k];
            float low = (float)(ArchTable.JointY(k) - ArchTable.EaveRise), high = (float)(ArchTable.JointY(k + 1) - ArchTable.EaveRise);
            float wallTop = Mathf.Floor(low + 1e-4f);
            List<Vector2> outline;
            if (g.Kind == "sill")
            {
                outline = new List<Vector2> { new Vector2(0f, 0f), new Vector2(run, 0f), new Vector2(run, low - wallTop), new Vector2(0f, low - wallTop) };
                g.BaseY = wallTop;
            }
            else
            {
                float b = g.Kind == "tri" ? low : 0f;
                outline = new List<Vector2> { new Vector2(0f, 0f), new Vector2(run, 0f), new Vector2(run, high - b) };
                if (low - b > 1e-4f) outline.Add(new Vector2(0f, low - b));
                g.BaseY = b;
            }
            g.Run = run;
            g.Rise = high - low;
            g.Outline = outline.ToArray();
            g.Hulls = new List<Vector2[]> { g.Outline };
            g.HullZ = new List<float> { ArchTable.PlankT * 0.5f };
            g.Boxes = new List<ArchBox>();

            // Upright planks, each its own chunk, cut to the outline.
            g.Look = new ArchMesh();
            int planks = Mathf.CeilToInt(run / ArchTable.PlankW - 1e-4f);
            for (int i = 0; i < planks; i++)
            {
                float x0 = i * ArchTable.PlankW, x1 = Mathf.Min(run, x0 + ArchTable.PlankW);
                List<Vector2> plank = ClipX(ClipX(outline, x0, 1f), x1, -1f);
                if (plank.Count < 3) continue;
                int f = i % ArchTable.PlankUf.Length;
                Prism(g.Look, plank, -ArchTable.PlankT * 0.5f, ArchTable.PlankT * 0.5f, new Vector2(x0, 0f), Vector2.up, Vector2.right, ArchTable.PlankUf[f], ArchTable.PlankVf[f], i);
            }

            // Snaps every 1 m along the bottom, and along the top for a sill.
            var snaps = new List<Vector3>();
            var names = new List<string>();
            for (int x = 0; x <= Mathf.RoundToInt(run); x++)
            {
                snaps.Add(new Vector3(x, 0f, 0f)); names.Add("snappoint_bottom_" + x);
                if (g.Kind == "sill") { snaps.Add(new Vector3(x, low - wallTop, 0f)); names.Add("snappoint_top_" + x); }
            }
            if (g.Kind != "sill") { snaps.Add(new Vector3(run, high - g.BaseY, 0f)); names.Add("snappoint_apex"); }
            g.Snaps = snaps.ToArray();
            g.SnapNames = names.ToArray();
        }

        // Keeps the part of a convex polygon where side * (x - at) >= 0.
        private static List<Vector2> ClipX(List<Vector2> poly, float at, float side)
        {
            var r = new List<Vector2>();
            for (int i = 0; i < poly.Count; i++)
            {
                Vector2 a = poly[i], b = poly[(i + 1) % poly.Count];
                float da = side * (a.x - at), db = side * (b.x - at);
                if (da >= 0f) r.Add(a);
                if ((da >= 0f) != (db >= 0f)) r.Add(a + (b - a) * (da / (da - db)));
            }
            return r;
        }

        /// <summary>
        /// Maps a box, given by its centre and three edge vectors in the template's root space,
        /// through the piece's affine map: the centre by Map, the edges by MapVector; z passes through.
        /// </summary>
        internal static Vector3 MapBox(ArchGeo g, Vector3 centre, ref Vector3 ax, ref Vector3 ay, ref Vector3 az)
        {
            Vector2 c = g.Map(new Vector2(centre.x, centre.y));
            ax = g.MapVector(ax);
            ay = g.MapVector(ay);
            az = g.MapVector(az);
            return new Vector3(c.x, c.y, centre.z);
        }

        /// <summary>
        /// Extrudes a convex polygon from z0 to z1: both faces and the sides, wound outwards. UVs run
        /// TexPerM per metre, u across and v along the grain from origin, offset by (u0, v0).
        /// </summary>
        internal static void Prism(ArchMesh m, List<Vector2> poly, float z0, float z1, Vector2 origin, Vector2 along, Vector2 across, float u0, float v0, int chunk)
        {
            if (poly.Count < 3) return;
            Vector2 mid = Vector2.zero;
            foreach (Vector2 p in poly) mid += p;
            mid /= poly.Count;
            Func<Vector2, Vector2> uv = p => new Vector2(u0 + Vector2.Dot(p - origin, across) * ArchTable.TexPerM, v0 + Vector2.Dot(p - origin, along) * ArchTable.TexPerM);
            for (int i = 1; i + 1 < poly.Count; i++)
            {
                Vector2 a = poly[0], b = poly[i], c = poly[i + 1];
                m.Tri(new Vector3(a.x, a.y, z1), uv(a), new Vector3(b.x, b.y, z1), uv(b), new Vector3(c.x, c.y, z1), uv(c), Vector3.forward, chunk);
                m.Tri(new Vector3(a.x, a.y, z0), uv(a), new Vector3(b.x, b.y, z0), uv(b), new Vector3(c.x, c.y, z0), uv(c), Vector3.back, chunk);
            }
            float run = 0f;
            for (int i = 0; i < poly.Count; i++)
            {
                Vector2 a = poly[i], b = poly[(i + 1) % poly.Count];
                Vector2 e = (a + b) * 0.5f - mid;
                Vector3 want = new Vector3(e.x, e.y, 0f);
                float len = (b - a).magnitude;
                Vector2 ua0 = new Vector2(u0 + run * ArchTable.TexPerM, v0), ua1 = new Vector2(u0 + (run + len) * ArchTable.TexPerM, v0);
                Vector2 ub0 = ua0 + new Vector2(0f, ArchTable.TexSide), ub1 = ua1 + new Vector2(0f, ArchTable.TexSide);
                Vector3 a0 = new Vector3(a.x, a.y, z0), a1 = new Vector3(a.x, a.y, z1), b0 = new Vector3(b.x, b.y, z0), b1 = new Vector3(b.x, b.y, z1);
                m.Tri(a0, ua0, b0, ua1, b1, ub1, want, chunk);
                m.Tri(a0, ua0, b1, ub1, a1, ub0, want, chunk);
                run += len;
            }
        }
    }
}
