// BralaRen — mesh geometry for the longhouse trim set.
//
// Each piece builds its look (LhMesh of grained prisms), its collider boxes, snap points and centre of mass.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace BralaRen
{
    internal static class LhGeoBuild
    {
        /// <summary>
        /// Builds the fifteen trim pieces in a fixed order. Each builder calls New first, so a name
        /// with no row in LhTable.Pieces throws and no list is returned.
        /// </summary>
        internal static List<LhGeo> All()
        {
            return new List<LhGeo>
            {
                Finial(),
                Bargeboard("zalnenex_bargeboard_x45", 1.0f, true, 1.0f),
                Bargeboard("zalnenex_bargeboard_x26", 0.5f, true, 1.0f),
                Bargeboard("zalnenex_bargeboard_45_r", 1.0f, false, 1.0f),
                Bargeboard("zalnenex_bargeboard_45_l", 1.0f, false, -1.0f),
                Bargeboard("zalnenex_bargeboard_26_r", 0.5f, false, 1.0f),
                Bargeboard("zalnenex_bargeboard_26_l", 0.5f, false, -1.0f),
                Valance("zalnenex_valance_45", 0.64f, -0.30f),
                Valance("zalnenex_valance_26", 0.56f, -0.03f),
                Lattice(),
                GateFrame(),
                WallTri("zalnenex_darkwood_wall_45", 2.0f),
                WallTri("zalnenex_darkwood_wall_26", 1.0f),
                WallHalf("zalnenex_darkwood_wall_half", false),
                WallHalf("zalnenex_darkwood_wall_half_h", true),
            };
        }

        /// <summary>
        /// Scans LhTable.Pieces in order and takes the first row whose column 0 matches, so later
        /// rows with the same name are ignored. A row needs at least seven columns, or indexing
        /// throws.
        /// </summary>
        private static LhGeo New(string name)
        {
            foreach (string[] row in LhTable.Pieces)
            {
                if (row[0] == name)
                {
                    // Health is parsed with the invariant culture, so "1.5" reads the same under
                    // any locale, and non-numeric text throws FormatException. Supports is true
                    // only for the exact text "1".
                    return new LhGeo
                    {
                        Name = row[0], Template = row[1], Label = row[2], Description = row[3],
                        Health = float.Parse(row[4], CultureInfo.InvariantCulture),
                        Supports = row[5] == "1", Recipe = row[6],
                    };
                }
            }
            throw new Exception("no table row for " + name);
        }

        // ---------------------------------------------------------------- shared parts
        internal static LhGeo Finial()
        {
            LhGeo g = New("zalnenex_finial_dragon");
            // The finial snaps only at its own origin. Its mesh is named in Notes, and no Look or
            // Boxes are set here.
            g.Snaps = new[] { Vector3.zero };
            g.Com = new Vector3(0f, 0.725f, 0.54f);
            g.Notes = "mesh: VikingShip ship/visual/unused/dragon_head, height " + 1.5f.ToString(CultureInfo.InvariantCulture);
            return g;
        }

        /// Slotted boards along the roof slope: k=1.0 (45 deg) or 0.5 (26 deg). Crossed = two boards meeting at
        /// the apex, otherwise a single board from one side to the other.
        internal static LhGeo Bargeboard(string name, float k, bool crossed, float side)
        {
            LhGeo g = New(name);
            LhMesh m = new LhMesh();
            const float Z0 = -0.04f, Z1 = 0.28f;                       // board band across the slope
            // These SW/SD are the prism's z extent, 8 cm thick from 0.2 to 0.28. They are not the
            // band limits with the same names inside BoardParts.
            const float SW = 0.2f, SD = 0.28f;                         // prism depth range
            // c and s are the cosine and sine of atan(k): about 0.7071 each for k = 1, and 0.8944
            // and 0.4472 for k = 0.5. above is the left normal of along and serves as the board's
            // cross-band axis.
            float c = 1f / Mathf.Sqrt(1f + k * k), s = k * c;          // unit along u = c*x + s*y, thickness z
            List<LhBox> boxes = new List<LhBox>();
            int ci = 0;
            if (crossed)
            {
                // This is the slope length from an eave at x = ±2 up to the apex at the origin:
                // 2.828 for k = 1 and 2.236 for k = 0.5.
                float len = 2f / c;
                for (int half = 0; half < 2; half++)
                {
                    // sg = 1 builds the board rising from (-2, -2k), and sg = -1 mirrors it from
                    // (2, -2k). p0 + along·len lands exactly on (0, 0), because (2/c)·s = 2k.
                    float sg = half == 0 ? 1f : -1f;
                    Vector2 p0 = new Vector2(-2f * sg, -2f * k);       // board foot
                    Vector2 along = new Vector2(c * sg, s), above = new Vector2(-s * sg, c);
                    // Each board runs 1.2 m past the apex, so the two halves cross and stick out
                    // beyond each other.
                    float t1 = len + 1.2f;
                    Vector2 foot = p0 + along * t1;                    // back end of the outer edge
                    Vector2[] nrm = { new Vector2(-sg, 0f), new Vector2(sg, 0f) };
                    // Both clip lines are vertical, one through the foot x and one through the
                    // back-end x, so each board is cut square at its ends rather than slanted.
                    float[] off = { sg * p0.x, -sg * foot.x };
                    // For sg = 1, tie equals the second half's above vector. Since tie·(2, -2k) =
                    // 2s − 2kc = 0, tie·p taken from the origin is the second board's cross-band
                    // coordinate.
                    Vector2 tie = new Vector2(s * sg, c);              // tie normal on the outer-face plane
                    List<List<Vector2>> slats = BoardParts(p0, along, above, -0.60f, t1 + 0.6f, 0f, len - 0.3f);
                    foreach (List<Vector2> s2 in slats)
                    {
                        List<Vector2> slab = LhPoly.Clip(LhPoly.Clip(s2, nrm[0], off[0]), nrm[1], off[1]);
                        if (half == 0)
                        {
                            // first half is split by the tie line into a low and a high part
                            List<Vector2> lo = LhPoly.Clip(slab, tie, -Z0);
                            // lo keeps the part below tie·p = Z0 and hi the part above tie·p = Z1.
                            // This leaves out the band where the second board lies, so the boards
                            // cross without overlapping. Either piece may come back empty.
                            List<Vector2> hi = LhPoly.Clip(slab, -tie, Z1);
                            // ci advances once per emitted part. Chunk numbers (ci/4) therefore
                            // depend on how many parts BoardParts returned and on how many were
                            // split.
                            AddBoardPrism(m, lo, p0, along, above, SW, SD, ci++);
                            AddBoardPrism(m, hi, p0, along, above, SW, SD, ci++);
                        }
                        else
                        {
                            AddBoardPrism(m, slab, p0, along, above, SW, SD, ci++);
                        }
                    }
                    Vector2 c0 = p0 + along * (t1 * 0.5f) + above * ((Z0 + Z1) * 0.5f);
                    // One collider per half: t1 long, 0.32 across and 0.08 deep, centred at z =
                    // 0.24. It is rotated by the slope angle in degrees, 45 for k = 1 and about
                    // 26.57 for k = 0.5.
                    boxes.Add(new LhBox(new Vector3(c0.x, c0.y, (SW + SD) * 0.5f), new Vector3(t1, Z1 - Z0, SD - SW), Mathf.Atan2(along.y, along.x) * Mathf.Rad2Deg));
                }
                // Snaps at the apex and at both eave feet.
                g.Snaps = new[] { Vector3.zero, new Vector3(-2f, -2f * k, 0f), new Vector3(2f, -2f * k, 0f) };
                g.Com = new Vector3(0f, -k, (SW + SD) * 0.5f);
            }
            else
            {
                // side = 1 runs the board from (-1, -k) up to (1, k), and side = -1 mirrors it. t1
                // = 2/c is exactly that length, so the board's midpoint is the origin.
                Vector2 p0 = new Vector2(-side, -k);
                Vector2 along = new Vector2(c * side, s), above = new Vector2(-s * side, c);
                float t1 = 2f / c;
                List<List<Vector2>> slats = BoardParts(p0, along, above, -0.60f, t1 + 0.6f, 0f, t1);
                foreach (List<Vector2> s2 in slats)
                {
                    // Vertical cuts at x = ±1 trim away the 0.6 m overhang that BoardParts adds at
                    // each end.
                    List<Vector2> slab = LhPoly.Clip(LhPoly.Clip(s2, new Vector2(-1f, 0f), -1f), new Vector2(1f, 0f), -1f);
                    AddBoardPrism(m, slab, p0, along, above, SW, SD, ci++);
                }
                // The midpoint is the origin, so the collider centre needs only the cross-band
                // offset.
                Vector2 c0 = above * ((Z0 + Z1) * 0.5f);
                boxes.Add(new LhBox(new Vector3(c0.x, c0.y, (SW + SD) * 0.5f), new Vector3(t1, Z1 - Z0, SD - SW), Mathf.Atan2(along.y, along.x) * Mathf.Rad2Deg));
                g.Snaps = new[] { new Vector3(-side, -k, 0f), new Vector3(side, k, 0f) };
                g.Com = new Vector3(c0.x, c0.y, (SW + SD) * 0.5f);
            }
            g.Look = m;
            g.Boxes = boxes;
            return g;
        }

        /// Board outline split into parts: two full-length edge strips, and between them a middle strip broken
        /// by alternating 0.28 / 0.10 slots with 8 cm ties, centred over [tp0+0.3, tp1-0.3].
        private static List<List<Vector2>> BoardParts(Vector2 foot, Vector2 along, Vector2 above,
            float t0, float t1, float tp0, float tp1)
        {
            const float Z0 = -0.04f, Z1 = 0.28f;
            const float SW = 0.07f, SD = 0.17f;                        // middle strip band
            List<List<Vector2>> parts = new List<List<Vector2>>();
            List<float> ts = new List<float>();
            // gs and ge add another 0.3 m margin at each end. A span of 0.28 or less gets no
            // slots, and the middle strip stays whole.
            float gs = tp0 + 0.30f, ge = tp1 - 0.30f;
            if (ge - gs > 0.28f)
            {
                float[] slots = { 0.28f, 0.10f };
                List<float> runs = new List<float>();
                float len = 0f;
                // Lays slots end to end, alternating 0.28 and 0.10 long, with a 0.08 tie before
                // every slot but the first. It stops when the next slot would overrun the span,
                // allowing a 0.0001 tolerance. runs holds each slot's start and end, measured from
                // gs.
                for (int i = 0; ; i++)
                {
                    float ln = slots[i % 2], need = (runs.Count == 0 ? 0f : 0.08f) + ln;
                    if (len + need > ge - gs + 0.0001f) break;
                    if (runs.Count > 0) len += 0.08f;
                    runs.Add(len); runs.Add(len + ln);
                    len += ln;
                }
                // An even slot count drops its last slot, so the row starts and ends on a 0.28
                // slot. Example, non-crossed k = 1: a span of 2.228 fits eight slots ending at
                // 2.08; dropping the eighth gives len 1.90 and o = 0.3 + (2.228 − 1.90)/2 = 0.464.
                if (runs.Count >= 4 && (runs.Count / 2) % 2 == 0) { runs.RemoveAt(runs.Count - 1); runs.RemoveAt(runs.Count - 1); len = runs[runs.Count - 1]; }
                // o centres the slot row inside [gs, ge].
                float o = gs + (ge - gs - len) * 0.5f;
                foreach (float t in runs) ts.Add((float)t + o);
            }
            // The two edge strips run the full length, from Z0 to SW and from SD to Z1. Only the
            // middle band SW..SD is broken, so each slot is a gap in that band alone.
            parts.Add(LhPoly.Rect(foot, along, above, t0, t1, Z0, SW));
            parts.Add(LhPoly.Rect(foot, along, above, t0, t1, SD, Z1));
            float u = t0;
            // ts holds slot start/end pairs. Each middle piece runs from the previous slot's end
            // to the next slot's start, and the final piece closes to t1. With no slots, one whole
            // piece remains.
            for (int i = 0; i + 1 < ts.Count; i += 2) { parts.Add(LhPoly.Rect(foot, along, above, u, ts[i], SW, SD)); u = ts[i + 1]; }
            parts.Add(LhPoly.Rect(foot, along, above, u, t1, SW, SD));
            return parts;
        }

        private static void AddBoardPrism(LhMesh m, List<Vector2> p, Vector2 foot, Vector2 along, Vector2 above,
            float z0, float z1, int chunk)
        {
            // Clipping can leave a part with fewer than three points. Such a part adds no
            // geometry, but it has still used up a chunk counter in the caller.
            if (p.Count < 3) return;
            // The grain starts at the band's Z0 edge (above·-0.04), so every part of one board
            // shares the same grain frame.
            Grain g = new Grain(foot + above * -0.04f, along, above, 0.62f, 0.035f);
            LhPoly.Prism(m, p, z0, z1, g, 0, chunk / 4);               // one chunk per 4 parts
        }

        internal static LhGeo Valance(string name, float zb, float yt)
        {
            LhGeo g = New(name);
            LhMesh m = new LhMesh();
            const float f = 0.25f;                                     // relief arch radius
            // The valance is 6 cm thick, from z = zb to zb + 0.06, and the strip and arches share
            // that depth.
            float za = zb, zb2 = zb + 0.06f;
            float top = yt - 0.15f;                                    // 15 cm strip below the top
            // The grain runs along x from the strip's top-left corner and steps downward.
            Grain run = new Grain(new Vector2(-1f, yt), new Vector2(1f, 0f), new Vector2(0f, -1f), 0.62f, 0.035f);
            List<UnityEngine.Vector2> cut = new List<Vector2>();
            cut.Add(new Vector2(-1f, top)); cut.Add(new Vector2(1f, top)); cut.Add(new Vector2(1f, yt));
            cut.Add(new Vector2(-1f, yt));
            LhPoly.Prism(m, cut, za, zb2, run, 0, 0);
            for (int i = 0; i < 4; i++)
            {
                // Arch centres sit at -0.75, -0.25, 0.25 and 0.75 with radius 0.25. Neighbouring
                // arches touch, and the outer ones end at x = ±1.
                float cx2 = -0.75f + 0.50f * i;
                List<UnityEngine.Vector2> c = new List<Vector2>();
                for (int j = 0; j <= 10; j++)                              // semicircular 25 cm-deep relief arch
                {
                    // Eleven points from angle 0 to π hang the half-disc below the strip. The
                    // polygon closes along y = top, which is the strip's lower edge.
                    float u = Mathf.PI * j / 10f;
                    c.Add(new Vector2(cx2 + f * Mathf.Cos(u), top - f * Mathf.Sin(u)));
                }
                // Chunk 0 is the strip, and chunks 1 to 4 are the arches.
                LhPoly.Prism(m, c, za, zb2, run, 0, 1 + i);
            }
            g.Look = m;
            g.Boxes = new List<LhBox>();
            // One box spans strip plus arch, 0.15 + 0.25 = 0.4 tall, centred 0.2 below yt. That is
            // the same height as Com.
            g.Boxes.Add(new LhBox(new Vector3(0f, yt - (0.15f + f) * 0.5f, (za + zb2) * 0.5f), new Vector3(2f, 0.15f + f, zb2 - za), 0f));
            g.Snaps = new[] { new Vector3(-1f, 0f, 0f), new Vector3(1f, 0f, 0f) };
            g.Com = new Vector3(0f, yt - 0.20f, (za + zb2) * 0.5f);
            return g;
        }

        /// 2x2 m lattice: framed border with diagonal boards in the opening.
        internal static LhGeo Lattice()
        {
            LhGeo g = New("zalnenex_lattice_2x2");
            LhMesh m = new LhMesh();
            // The frame is 15 cm wide and 14 cm thick, leaving an opening from -0.85 to 0.85.
            const float T = 0.15f, SD = 0.07f;
            float inner = 1f - T;
            // Frame border
            LhPoly.Prism(m, Box2(-1f, -1f, 1f, -inner), -SD, SD, new Grain(new Vector2(-1f, -1f), new Vector2(1f, 0f), new Vector2(0f, 1f), 0.62f, 0.035f), 0, 0);
            // The top and bottom rails span the full 2 m, and the stiles fit between them. Each
            // member has its own chunk, 0 to 3.
            LhPoly.Prism(m, Box2(-1f, inner, 1f, 1f), -SD, SD, new Grain(new Vector2(-1f, inner), new Vector2(1f, 0f), new Vector2(0f, 1f), 0.62f, 0.335f), 0, 1);
            LhPoly.Prism(m, Box2(-1f, -inner, -inner, inner), -SD, SD, new Grain(new Vector2(-1f, -inner), new Vector2(0f, 1f), new Vector2(1f, 0f), 0.68f, 0.035f), 0, 2);
            LhPoly.Prism(m, Box2(inner, -inner, 1f, inner), -SD, SD, new Grain(new Vector2(inner, -inner), new Vector2(0f, 1f), new Vector2(1f, 0f), 0.74f, 0.035f), 0, 3);
            // 0.5 m spaced, 8 cm boards at +-45 degrees, clipped to the opening.
            float cutDist = inner + 0.03f, a = 0.04f;
            // Board chunks start after the four frame chunks.
            int chBand = 4;
            for (int side = 0; side < 2; side++)
            {
                // side 0 boards rise at +45° and side 1 boards at -45°. above is the left normal,
                // used as the board's width axis.
                Vector2 along = new Vector2(1f, side == 0 ? 1f : -1f).normalized;
                Vector2 above = new Vector2(-along.y, along.x);
                float za = side == 0 ? 0f : -0.04f, zc = side == 0 ? 0.04f : 0f;   // front layer / back layer
                // Feet step 0.5 m along y, which is about 0.354 m between boards measured square
                // to them. Only offsets up to ±1.5 reach the opening; the rest clip to nothing and
                // are skipped.
                for (int i = -6; i <= 6; i++)
                {
                    float o = i * 0.5f;
                    Vector2 foot = new Vector2(0f, o);
                    List<Vector2> c = LhPoly.Rect(foot, along, above, -3f, 3f, -a, a);
                    // cutDist lies 3 cm beyond the opening, so board ends run into the frame.
                    c = LhPoly.Clip(c, new Vector2(1f, 0f), -cutDist);
                    c = LhPoly.Clip(c, new Vector2(-1f, 0f), -cutDist);
                    c = LhPoly.Clip(c, new Vector2(0f, 1f), -cutDist);
                    c = LhPoly.Clip(c, new Vector2(0f, -1f), -cutDist);
                    if (c.Count < 3) continue;
                    Grain gr = new Grain(foot - above * a, along, above, 0.06f + 0.04f * ((i + 6) % 6), 0.035f);
                    // (i + 6)/4 groups four boards to a chunk, and side 1 adds 4. Front boards
                    // therefore use chunks 4 to 7 and back boards 8 to 11.
                    LhPoly.Prism(m, c, za, zc, gr, 1, chBand + (i + 6) / 4 + side * 4);      // 4 boards per chunk
                }
            }
            g.Look = m;
            g.Boxes = new List<LhBox>();
            // Colliders cover only the four frame members; the diagonal boards have none.
            g.Boxes.Add(new LhBox(new Vector3(0f, -1f + T * 0.5f, 0f), new Vector3(2f, T, 2f * SD), 0f));
            g.Boxes.Add(new LhBox(new Vector3(0f, 1f - T * 0.5f, 0f), new Vector3(2f, T, 2f * SD), 0f));
            g.Boxes.Add(new LhBox(new Vector3(-1f + T * 0.5f, 0f, 0f), new Vector3(T, 2f - 2f * T, 2f * SD), 0f));
            g.Boxes.Add(new LhBox(new Vector3(1f - T * 0.5f, 0f, 0f), new Vector3(T, 2f - 2f * T, 2f * SD), 0f));
            g.Snaps = new[] { new Vector3(1f, 1f, 0f), new Vector3(-1f, 1f, 0f), new Vector3(1f, -1f, 0f), new Vector3(-1f, -1f, 0f) };
            g.Com = Vector3.zero;
            return g;
        }

        /// <summary>
        /// Returns the corners counter-clockwise when x0 &lt; x1 and y0 &lt; y1, which every call
        /// here passes.
        /// </summary>
        private static List<Vector2> Box2(float x0, float y0, float x1, float y1)
        {
            return new List<Vector2> { new Vector2(x0, y0), new Vector2(x1, y0), new Vector2(x1, y1), new Vector2(x0, y1) };
        }

        /// Timber gate frame: two 4 m posts with studded faces, a semicircular arch of 12 chords with a ring on
        /// both faces, a banded crown fill and a keystone.
        internal static LhGeo GateFrame()
        {
            LhGeo g = New("zalnenex_gateframe");
            LhMesh m = new LhMesh();
            // Posts occupy 1 ≤ |x| ≤ 1.3 and rise to H. SD is the half depth and G the facing
            // thickness.
            const float I = 1f, D = 0.3f, SD = 0.33f, G = 0.03f, H = 4f;
            float H0 = I, H1 = I + D, mid = I + D * 0.5f;
            int ch = 0;
            for (int k = 0; k < 2; k++)
            {
                float sg = k == 0 ? -1f : 1f;
                float fa = sg * H1, fo = sg * H0;
                // Min and Max keep x0 < x1 for the left post, where sg = -1 makes fa the smaller
                // value.
                Grain g2 = new Grain(new Vector2(Mathf.Min(fa, fo), 0f), new Vector2(0f, 1f), new Vector2(1f, 0f), 0.62f + 0.05f * k, 0.035f);
                LhPoly.Prism(m, Box2(Mathf.Min(fa, fo), 0f, Mathf.Max(fa, fo), H), -SD, SD, g2, 0, ch);
                ch++;
                // tx is the post centre, ±1.15, where the studs are centred.
                float tx = sg * mid;
                for (int s = 0; s < 2; s++)
                {
                    float sa = s == 0 ? SD : -SD - G, fb = s == 0 ? SD + G : -SD;   // 3 cm facing on front / back
                    Grain g3 = new Grain(new Vector2(tx - 0.10f, 0f), new Vector2(0f, 1f), new Vector2(1f, 0f), 0.06f, 0.035f);
                    for (int i = 0; i < 8; i++)
                    {
                        // Each of eight 0.5 m bays from a = 0.25 gets a 7 cm strip, inset 7 cm at
                        // both ends. It also gets a 20 × 7 cm stud centred on a, which stands 1 cm
                        // further out than the strip.
                        float a = 0.25f + i * 0.5f, c = a + 0.5f;
                        LhPoly.Prism(m, Box2(tx - 0.035f, a + 0.07f, tx + 0.035f, c - 0.07f), sa, fb, g3, 1, ch);
                        LhPoly.Prism(m, Box2(tx - 0.10f, a - 0.035f, tx + 0.10f, a + 0.035f), s == 0 ? sa : sa - 0.01f, s == 0 ? fb + 0.01f : fb, g3, 1, ch);
                    }
                    // Each post uses three chunks (post, front facing, back facing), so ch is 6
                    // after both posts.
                    ch++;
                }
            }
            const float cd = 0.035f;                                   // ring half width
            int qs = 12;
            for (int i = 0; i < qs; i++)                               // 15 degree chords
            {
                // Chord i spans iπ/12 to (i+1)π/12, between radii 1 and 1.3 about (0, H). The arch
                // therefore springs from the post tops at the same width.
                float th0 = Mathf.PI * i / qs, th1 = Mathf.PI * (i + 1) / qs;
                Vector2 u0 = new Vector2(Mathf.Cos(th0), Mathf.Sin(th0)), u1 = new Vector2(Mathf.Cos(th1), Mathf.Sin(th1));
                Vector2 c0 = new Vector2(0f, H);
                List<Vector2> q = new List<Vector2>();
                q.Add(c0 + u0 * H0); q.Add(c0 + u0 * H1); q.Add(c0 + u1 * H1); q.Add(c0 + u1 * H0);
                // ref0 is u0 + u1 turned a quarter turn, which is tangent at the chord's
                // mid-angle. It is not normalised.
                Vector2 ref0 = new Vector2(-(u0.y + u1.y), u0.x + u1.x);   // chord tangent
                Vector2 bis = (u0 + u1).normalized;                    // chord bisector outward
                Grain gc = new Grain(c0 + u0 * H0, ref0, bis, 0.62f, 0.035f + 0.1f * i);
                // i/3 puts three chords in each chunk, giving chunks 6 to 9, which ch += 4 then
                // skips.
                LhPoly.Prism(m, q, -SD, SD, gc, 0, ch + i / 3);
                for (int s = 0; s < 2; s++)
                {
                    float sa = s == 0 ? SD : -SD - G, fb = s == 0 ? SD + G : -SD;
                    List<Vector2> ring = new List<Vector2>();
                    // A 7 cm band on the mid radius 1.15. At angle 0 it lines up with the post
                    // strips at tx ± 0.035.
                    ring.Add(c0 + u0 * (mid - cd)); ring.Add(c0 + u0 * (mid + cd)); ring.Add(c0 + u1 * (mid + cd)); ring.Add(c0 + u1 * (mid - cd));
                    Grain g2 = new Grain(c0 + u0 * (mid - cd), ref0, bis, 0.06f, 0.035f);
                    LhPoly.Prism(m, ring, sa, fb, g2, 1, ch + i / 3);
                }
            }
            ch += 4;
            // crown fill inside the arch, in 25 cm vertical bands
            List<Vector2> amb = new List<Vector2>();
            // Twenty-five points trace a radius-1 half-disc above y = H, closed along the spring
            // line.
            for (int i = 0; i <= 24; i++)
            {
                float th = Mathf.PI * i / 24f;
                amb.Add(new Vector2(H0 * Mathf.Cos(th), H + H0 * Mathf.Sin(th)));
            }
            for (int i = 0; i < 8; i++)
            {
                // Eight 25 cm bands from x = -1 to 1 are each clipped to the half-disc and are 16
                // cm deep. i/4 gives two chunks, hence ch += 2.
                float xa = -H0 + i * 0.25f, xb = xa + 0.25f;
                List<Vector2> r = LhPoly.Clip(LhPoly.Clip(amb, new Vector2(-1f, 0f), xa), new Vector2(1f, 0f), -xb);
                Grain gb = new Grain(new Vector2(xa, H), new Vector2(0f, 1f), new Vector2(1f, 0f), 0.06f + 0.08f * (i % 4), 0.035f);
                LhPoly.Prism(m, r, -0.08f, 0.08f, gb, 1, ch + i / 4);
            }
            ch += 2;
            // The keystone is 26 cm wide, from 4 cm below the arch's inner edge to 8 cm above its
            // outer edge. It is 1 cm deeper than the facings on each side.
            List<Vector2> ield = Box2(-0.13f, H + H0 - 0.04f, 0.13f, H + H1 + 0.08f);      // long axis = along = (0, 1)
            Grain ig = new Grain(new Vector2(-0.13f, H + H0), new Vector2(0f, 1f), new Vector2(1f, 0f), 0.06f, 0.035f);
            LhPoly.Prism(m, ield, -SD - G - 0.01f, SD + G + 0.01f, ig, 1, ch);
            g.Look = m;
            g.Boxes = new List<LhBox>();
            g.Boxes.Add(new LhBox(new Vector3(-(I + D * 0.5f), H * 0.5f, 0f), new Vector3(D, H, 2f * SD), 0f));
            g.Boxes.Add(new LhBox(new Vector3(I + D * 0.5f, H * 0.5f, 0f), new Vector3(D, H, 2f * SD), 0f));
            for (int i = 0; i < 3; i++)
            {
                // Three boxes at 30°, 90° and 150° sit on the mid radius. len = 2·1.3·sin 30° =
                // 1.3 is the outer chord of a 60° sector. Subtracting 90° lays each box tangent to
                // the arch.
                float an = Mathf.PI * (i + 0.5f) / 3f;                 // arch in thirds
                Vector2 c = new Vector2(0f, H) + new Vector2(Mathf.Cos(an), Mathf.Sin(an)) * mid;
                float len = 2f * H1 * Mathf.Sin(Mathf.PI / 6f);
                g.Boxes.Add(new LhBox(new Vector3(c.x, c.y, 0f), new Vector3(len, D, 2f * SD), an * Mathf.Rad2Deg - 90f));
            }
            // The crown box is 16 cm deep like the fill and covers it from y = H up to H + 0.7.
            g.Boxes.Add(new LhBox(new Vector3(0f, H + 0.35f, 0f), new Vector3(1.6f, 0.7f, 0.16f), 0f));
            // Snaps sit at the inner post faces, at the ground and at post-top height.
            g.Snaps = new[] { new Vector3(-I, 0f, 0f), new Vector3(I, 0f, 0f), new Vector3(-I, H, 0f), new Vector3(I, H, 0f) };
            g.Com = new Vector3(0f, H * 0.6f, 0f);
            return g;
        }

        /// Thick tri panel (k=1: 1x2x2, k=0.5: 1x2x1). Vertical bands cut to the slope, plus a beam along the slope.
        internal static LhGeo WallTri(string name, float rise)
        {
            LhGeo g = New(name);
            LhMesh m = new LhMesh();
            const float W = 2f, SD = 0.08f;
            float k = rise / W;
            Vector2 aL = new Vector2(-1f, 0f), aR = new Vector2(1f, rise), ap = aR - aL;
            Vector2 ux = ap.normalized, uy = new Vector2(-ux.y, ux.x);
            // uy is the slope's upward normal. With lineY = −uy·aL, both aL and aR give uy·p +
            // lineY = 0, so that line is the clip boundary.
            float lineY = -Vector2.Dot(uy, aL);
            int n = Mathf.RoundToInt(W * 4f);                          // 25 cm vertical banding
            for (int i = 0; i < n; i++)
            {
                float x0 = -1f + i * 0.25f, x1 = x0 + 0.25f;
                // Each band is drawn 0.1 taller than the rise, then cut to the slope. For rise 2,
                // the first band ends as a triangle 0.25 high at x = -0.75.
                List<Vector2> s = Box2(x0, 0f, x1, rise + 0.1f);
                s = LhPoly.Clip(s, uy, lineY);                         // cut to the slope
                // The first grain value cycles 0.06, 0.30, 0.22, 0.14 through (3i) mod 4, and the
                // second steps by 0.13 over three, so neighbouring bands differ.
                Grain gr = new Grain(new Vector2(x0, 0f), new Vector2(0f, 1f), new Vector2(1f, 0f), 0.06f + 0.08f * ((i * 3) % 4), 0.035f + 0.13f * (i % 3));
                LhPoly.Prism(m, s, -SD, SD, gr, 1, i / 2);              // 2 bands per chunk
            }
            Vector2 sLen = aR - aL;
            // Slope length: 2.828 for rise 2 and 2.236 for rise 1.
            float w1 = sLen.magnitude;
            float ex = rise > 1.5f ? 0.13f : 0.06f;  // beam overhang: 0.13 on the steep panel, 0.06 on the low one
            // The beam follows the slope past both ends by ex and is 30 cm across. At 24 cm deep
            // against the panel's 16 cm, it stands 4 cm proud on each face.
            List<Vector2> sh = LhPoly.Rect(aL, ux, uy, -ex, w1 + ex, -0.15f, 0.15f);
            Grain gsh = new Grain(aL - uy * 0.15f, ux, uy, 0.26f, 0.035f);
            // Chunk n, which is 8, keeps the beam apart from the band chunks 0 to 3.
            LhPoly.Prism(m, sh, -0.12f, 0.12f, gsh, 1, n);             // 0.26 along the plank run
            g.Look = m;
            g.Boxes = null;
            g.Snaps = new[] { new Vector3(1f, 0f, 0f), new Vector3(-1f, 0f, 0f), new Vector3(1f, rise, 0f) };
            // This is the centroid of the triangle (-1, 0), (1, 0), (1, rise): x = (−1 + 1 + 1)/3
            // and y = rise/3.
            g.Com = new Vector3(1f / 3f, rise / 3f, 0f);
            g.Notes = "k=" + k.ToString(CultureInfo.InvariantCulture);
            return g;
        }

        /// 2x1 m panel: horizontal = 4 boards, vertical = 8 planks.
        internal static LhGeo WallHalf(string name, bool horizontal)
        {
            LhGeo g = New(name);
            LhMesh m = new LhMesh();
            const float SD = 0.08f;
            // All boards are 25 cm wide: four fill the 1 m height and eight fill the 2 m width.
            int n = horizontal ? Mathf.RoundToInt(4f) : Mathf.RoundToInt(8f);
            for (int i = 0; i < n; i++)
            {
                float st = 0.06f + 0.08f * ((i * 3) % 4), rm = 0.035f + 0.13f * (i % 3);
                List<Vector2> s;
                Grain gr;
                if (horizontal)
                {
                    float y0 = -0.5f + i * 0.25f, y1 = y0 + 0.25f;
                    s = Box2(-1f, y0, 1f, y1);
                    gr = new Grain(new Vector2(-1f, y0), new Vector2(1f, 0f), new Vector2(0f, 1f), st, rm);
                }
                else
                {
                    float x0 = -1f + i * 0.25f, x1 = x0 + 0.25f;
                    s = Box2(x0, -0.5f, x1, 0.5f);
                    gr = new Grain(new Vector2(x0, -0.5f), new Vector2(0f, 1f), new Vector2(1f, 0f), st, rm);
                }
                // Horizontal boards get one chunk each and vertical planks two per chunk, so both
                // variants use chunks 0 to 3.
                LhPoly.Prism(m, s, -SD, SD, gr, 1, horizontal ? i : i / 2);
            }
            g.Look = m;
            g.Boxes = null;
            // Snaps at the four panel corners.
            g.Snaps = new[] { new Vector3(1f, 0.5f, 0f), new Vector3(-1f, 0.5f, 0f), new Vector3(1f, -0.5f, 0f), new Vector3(-1f, -0.5f, 0f) };
            g.Com = Vector3.zero;
            g.Notes = horizontal ? "horizontal boards" : "vertical planks";
            return g;
        }
    }
}
