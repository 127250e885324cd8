/*
 * Builds the meshes for a triangular roof facet and its trim. In the facet's local space the apex
 * lies at z = -a, the eave corners at (±h, 0), the overhang reaches z = e, and k is the rise per
 * unit of horizontal run. Facet lays either deck boards under shingles or straw, or a
 * board-and-batten cover, then adds a snow sheet and a collision prism. Hip, Eave and Cap add trim
 * along a hip, the eave and the apex. Each piece passes through Quad or Tri3 into ClippedPoly,
 * which cuts it against the facet's vertical hip planes and hands what remains to MeshBuild.Poly.
 * All of this shares static scratch lists, so one call must finish before the next begins.
 */
using UnityEngine;
using System.Collections.Generic;

namespace DalriLix
{
    internal static class RoofGeo
    {
        // Sutherland–Hodgman clip of one polygon against one vertical plane (keeps Eval<=0).
        static void Clip(List<Vector3> pts, List<Vector2> uvs, Plane2 plane, List<Vector3> outPts, List<Vector2> outUvs)
        {
            // Both output lists are cleared first, so each plane's pass starts from empty.
            outPts.Clear(); outUvs.Clear();
            int n = pts.Count;
            for (int i = 0; i < n; i++)
            {
                // The modulo wraps the last vertex back to the first, so the closing edge is
                // tested too.
                Vector3 cur = pts[i], nxt = pts[(i + 1) % n];
                float dc = plane.Eval(cur), dn = plane.Eval(nxt);
                // Vertices on the kept side (Eval <= 0) pass through with their UVs.
                if (dc <= 0f) { outPts.Add(cur); outUvs.Add(uvs[i]); }
                if ((dc <= 0f) != (dn <= 0f))
                {
                    // When the edge crosses the plane, f is the fraction along it where Eval
                    // reaches zero. Example: dc = -1, dn = 3 gives f = 0.25. The two signs differ
                    // here, so dc - dn is never zero.
                    float f = dc / (dc - dn);
                    outPts.Add(Vector3.Lerp(cur, nxt, f));
                    outUvs.Add(Vector2.Lerp(uvs[i], uvs[(i + 1) % n], f));
                }
            }
        }

        /// <summary>
        /// Copies the input into s_p1/s_u1 first, which lets Quad and Tri3 pass their own scratch
        /// lists. Each plane then clips s_p1 into s_p2, and the result is copied back. Null planes
        /// skip clipping. Fewer than three vertices left means nothing is emitted.
        /// </summary>
        internal static void ClippedPoly(MeshBuild mb, List<Vector3> p, List<Vector2> uv, Plane2[] planes, Vector3 want, int chunk)
        {
            s_p1.Clear(); s_u1.Clear();
            s_p1.AddRange(p); s_u1.AddRange(uv);
            if (planes != null)
            {
                foreach (Plane2 pl in planes)
                {
                    Clip(s_p1, s_u1, pl, s_p2, s_u2);
                    s_p1.Clear(); s_u1.Clear();
                    s_p1.AddRange(s_p2); s_u1.AddRange(s_u2);
                    // Stops early once a plane has removed the polygon.
                    if (s_p1.Count < 3) return;
                }
            }
            if (s_p1.Count >= 3) mb.Poly(s_p1, s_u1, want, chunk);
        }

        /// <summary>
        /// Corners a, b, c, d go in that winding order, each with its UV. Tri3 below does the same
        /// for three corners.
        /// </summary>
        static void Quad(MeshBuild mb, Vector3 a, Vector2 ua, Vector3 b, Vector2 ub, Vector3 c, Vector2 uc, Vector3 d, Vector2 ud, Plane2[] planes, Vector3 want, int chunk)
        {
            s_qp.Clear(); s_qu.Clear();
            s_qp.Add(a); s_qp.Add(b); s_qp.Add(c); s_qp.Add(d);
            s_qu.Add(ua); s_qu.Add(ub); s_qu.Add(uc); s_qu.Add(ud);
            ClippedPoly(mb, s_qp, s_qu, planes, want, chunk);
        }

        static void Tri3(MeshBuild mb, Vector3 a, Vector2 ua, Vector3 b, Vector2 ub, Vector3 c, Vector2 uc, Plane2[] planes, Vector3 want, int chunk)
        {
            s_qp.Clear(); s_qu.Clear();
            s_qp.Add(a); s_qp.Add(b); s_qp.Add(c);
            s_qu.Add(ua); s_qu.Add(ub); s_qu.Add(uc);
            ClippedPoly(mb, s_qp, s_qu, planes, want, chunk);
        }

        /// <summary>
        /// Across is divided by WoodMA and along by WoodML. The low three bits of var pick one of
        /// eight texture rows spaced WoodVStep from WoodV0. Example: var = 10 gives 10 &amp; 7 = 2,
        /// so row = WoodV0 + 2·WoodVStep.
        /// </summary>
        internal static Vector2 WoodUV(Style st, float across, float along, int @var)
        {
            float u = across / st.WoodMA;
            float v = along / st.WoodML;
            float row = st.WoodV0 + (@var & 7) * st.WoodVStep;
            if (!st.WoodGrainU) return new Vector2(st.WoodU0 + u, row + v);
            // With WoodGrainU set the axes swap: along becomes U, and across is added to the row
            // offset.
            return new Vector2(v, row + u);
        }

        internal static Vector2 StrawUV(float across, float along)
        {
            // One UV unit per 2 units of length, so across = 3 gives u = 1.5.
            return new Vector2(across / 2f, along / 2f);
        }

        static Vector2 TrimUV(Style st, float across, float along, int @var)
        {
            // Thatch styles take the straw mapping; all others take wood.
            if (!st.Thatch) return WoodUV(st, across, along, @var);
            return StrawUV(across, along);
        }

        // One triangular roof facet: visible cover, snow sheet and a closed collision prism.
        internal static float Facet(MeshBuild look, MeshBuild snow, MeshBuild col, float h, float a, float k, float e, Style st, out Vector3 com)
        {
            // Returns the facet's area on the slope and, through com, its surface centroid, both
            // taken from Frame.
            Frame fr = new Frame(h, a, k, e);
            // The hip planes are built once and shared by every cover piece of this facet.
            Plane2[] hips = fr.Hips;
            Vector3 up = fr.Up;
            Vector3 down = -fr.Up;

            if (st.Plank)
            {
                PlankCover(look, fr, hips, st);
            }
            else
            {
                // deck boards under the shingles / straw
                float tDeck = fr.TE - 0.25f;
                // Deck boards are 0.5 wide. cols reaches one spare column past ±HwE, and columns
                // wholly outside are skipped below. tDeck stops the deck 0.25 up the slope from
                // the eave edge.
                int cols = Mathf.CeilToInt(fr.HwE / 0.5f) + 1;
                // Rows are 2.828 long and counted from tDeck up to the apex. The -0.0001 avoids an
                // extra row at an exact multiple: a span of 5.656 gives 2 rows, not 3.
                int rows = Mathf.CeilToInt((tDeck - fr.TA) / 2.828f - 0.0001f);
                // Slot 0 takes the deck and slot 1 the covering; the slot is reset to 0
                // afterwards.
                look.CurSlot = 0;
                for (int i = -cols; i < cols; i++)
                {
                    float x0 = i * 0.5f, x1 = x0 + 0.5f;
                    if (x1 <= -fr.HwE || x0 >= fr.HwE) continue;
                    for (int r = 0; r < rows; r++)
                    {
                        float t1 = tDeck - r * 2.828f;
                        // The topmost row is clamped at the apex line TA, so it can be shorter.
                        float t0 = Mathf.Max(fr.TA, t1 - 2.828f);
                        // Boards sit from 0.06 below the surface up to it. i + cols is a
                        // non-negative column index used as the wood variant.
                        Board(look, fr, hips, st, x0, x1, t0, t1, -0.06f, 0f, i + cols, 1000 + (i + cols) * 8 + r);
                    }
                }

                look.CurSlot = 1;
                if (st.Thatch)
                {
                    StrawCourses(look, fr, hips, tDeck);
                }
                else
                {
                    // Each shingle spans two steps down the slope, so consecutive courses overlap
                    // by one step.
                    float width = 0.6667f, step = 0.7071f, span = 2f * step;
                    // Course 0 lies at the eave and courses climb toward the apex. The loop
                    // normally ends at the break on TA; 1000 only caps it.
                    for (int c = 0; c < 1000; c++)
                    {
                        float tTop = fr.TE - c * step;
                        if (tTop <= fr.TA + 0.0001f) break;
                        // Odd courses shift by half a width so the diamonds interlock.
                        float off = (c & 1) == 1 ? width * 0.5f : 0f;
                        // half is the facet's half-width at z = tTop·CosT. Example: a = 4, h = 4,
                        // z = -2 gives half = 2.
                        float half = h * (a + tTop * fr.CosT) / a;
                        int n = Mathf.CeilToInt(half / width) + 1;
                        for (int j = -n; j <= n; j++)
                        {
                            float xc = j * width + off;
                            // Columns whose nearest edge lies more than 0.01 beyond half are
                            // dropped; the hips trim the rest.
                            if (Mathf.Abs(xc) - width * 0.5f > half + 0.01f) continue;
                            // The shingle spans tTop - span (up the slope) to tTop. The chunk
                            // groups pairs of courses (×64) with pairs of columns; j + 64 keeps
                            // the column term non-negative.
                            Shingle(look, fr, hips, st, c, j, xc, tTop - span, tTop - step, tTop, tDeck, c / 2 * 64 + (j + 64) / 2);
                        }
                    }
                }
                look.CurSlot = 0;
            }

            // snow sheet
            Vector3 sL = fr.P(-fr.HwE, fr.TE, st.SnowD);
            // The snow is one unclipped triangle at depth SnowD through both overhang corners and
            // the apex, with one UV unit per 4 units.
            Vector3 sR = fr.P(fr.HwE, fr.TE, st.SnowD);
            Vector3 sA = fr.P(0f, fr.TA, st.SnowD);
            snow.Tri(sL, new Vector2(-fr.HwE / 4f, fr.TE / 4f), sR, new Vector2(fr.HwE / 4f, fr.TE / 4f), sA, new Vector2(0f, fr.TA / 4f), up, 0);

            // collision prism
            Vector3[] lo = { fr.P(-fr.HwE, fr.TE, st.ColD0), fr.P(fr.HwE, fr.TE, st.ColD0), fr.P(0f, fr.TA, st.ColD0) };
            // The prism runs between depths ColD0 and ColD1 over the same triangle.
            Vector3[] hi = { fr.P(-fr.HwE, fr.TE, st.ColD1), fr.P(fr.HwE, fr.TE, st.ColD1), fr.P(0f, fr.TA, st.ColD1) };
            Vector2 uv0 = Vector2.zero;
            col.Tri(hi[0], uv0, hi[1], uv0, hi[2], uv0, up, 0);
            col.Tri(lo[0], uv0, lo[1], uv0, lo[2], uv0, down, 0);
            // The prism's centre orients each side normal outward.
            Vector3 mid = (lo[0] + lo[1] + lo[2] + hi[0] + hi[1] + hi[2]) / 6f;
            for (int i = 0; i < 3; i++)
            {
                int j = (i + 1) % 3;
                Vector3 side = (lo[i] + lo[j]) * 0.5f - mid;
                // Zeroing y keeps the side normals horizontal.
                side.y = 0f;
                col.Tri(lo[i], uv0, lo[j], uv0, hi[j], uv0, side, 0);
                col.Tri(lo[i], uv0, hi[j], uv0, hi[i], uv0, side, 0);
            }

            com = fr.Centroid;
            return fr.Area;
        }

        static void Board(MeshBuild mb, Frame f, Plane2[] hips, Style st, float x0, float x1, float t0, float t1, float d0, float d1, int @var, int chunk)
        {
            // Emits a box spanning x0..x1, t0..t1 and d0..d1 in frame coordinates, with all six
            // faces clipped by the hips.
            Vector3 up = f.Up;
            float w = x1 - x0, len = t1 - t0, th = d1 - d0;
            for (int s = 0; s < 2; s++)
            {
                float d = s == 0 ? d1 : d0;
                // The top face (d1) faces up and the bottom (d0) down. Along runs from len at t0
                // to 0 at t1, so v grows up the slope.
                Quad(mb, f.P(x0, t0, d), WoodUV(st, 0f, len, @var), f.P(x1, t0, d), WoodUV(st, w, len, @var),
                         f.P(x1, t1, d), WoodUV(st, w, 0f, @var), f.P(x0, t1, d), WoodUV(st, 0f, 0f, @var),
                         hips, s == 0 ? up : -up, chunk);
            }
            for (int s = 0; s < 2; s++)
            {
                float x = s == 0 ? x0 : x1;
                // The two x-end faces use ±x normals, with board thickness as the across
                // coordinate.
                Quad(mb, f.P(x, t0, d0), WoodUV(st, 0f, len, @var), f.P(x, t1, d0), WoodUV(st, 0f, 0f, @var),
                         f.P(x, t1, d1), WoodUV(st, th, 0f, @var), f.P(x, t0, d1), WoodUV(st, th, len, @var),
                         hips, new Vector3(s == 0 ? -1f : 1f, 0f, 0f), chunk);
            }
            for (int s = 0; s < 2; s++)
            {
                float t = s == 0 ? t0 : t1;
                // The t0 end faces up the slope (-Down) and the t1 end faces down it.
                Quad(mb, f.P(x0, t, d0), WoodUV(st, 0f, 0f, @var), f.P(x1, t, d0), WoodUV(st, w, 0f, @var),
                         f.P(x1, t, d1), WoodUV(st, w, th, @var), f.P(x0, t, d1), WoodUV(st, 0f, th, @var),
                         hips, s == 0 ? -f.Down : f.Down, chunk);
            }
        }

        // Diamond shingle: a low pyramid over four corners, with skirt quads down to the deck.
        static void Shingle(MeshBuild mb, Frame f, Plane2[] hips, Style st, int c, int j, float xc, float tU, float tM, float tD, float tDeck, int chunk)
        {
            // This must equal the 0.6667 column spacing used in Facet.
            float width = 0.6667f;
            float half = width * 0.5f;
            // Bits 0–1 of hash pick the U tile and bits 2–3 the V tile, out of a 4×4 set.
            int hash = (c * 7 + (j + 64) * 13) & 15;
            float u0 = st.ShU0 + (hash & 3) * st.ShUStep;
            float v0 = st.ShV0 + ((hash >> 2) & 3) * st.ShVStep;
            float xLeft = xc - half;
            // The corners are the up-slope tip, right, the down-slope tip and left. ds thickens
            // toward the down-slope tip so the shingle tilts out of the roof.
            float[] xs = { xc, xc + half, xc, xc - half };
            float[] ts = { tU, tM, tD, tM };
            float[] ds = { 0.06f, 0.12f, 0.22f, 0.12f };
            Vector3[] top = new Vector3[4];
            Vector3[] bot = new Vector3[4];
            Vector2[] topUv = new Vector2[4];
            Vector2[] botUv = new Vector2[4];
            for (int q = 0; q < 4; q++)
            {
                top[q] = f.P(xs[q], ts[q], ds[q]);
                bot[q] = f.P(xs[q], ts[q], 0f);
                // UVs take one unit per 6 across from the left edge and one per 6.4 up the slope
                // from tD.
                topUv[q] = new Vector2(u0 + (xs[q] - xLeft) / 6f, v0 + (tD - ts[q]) / 6.4f);
                // Bottom UVs shift by each corner's depth, so the skirt texture continues the top.
                botUv[q] = new Vector2(topUv[q].x, topUv[q].y + ds[q] / 6.4f);
            }
            // The peak sits at the centre, 0.24 off the slope.
            Vector3 peak = f.P(xc, tM, 0.24f);
            Vector2 peakUv = new Vector2(u0 + half / 6f, v0 + (tD - tM) / 6.4f);
            Vector3 up = f.Up;
            for (int q = 0; q < 4; q++)
            {
                int n = (q + 1) % 4;
                Tri3(mb, peak, peakUv, top[q], topUv[q], top[n], topUv[n], hips, up, chunk);
                Vector3 side = (top[q] + top[n]) * 0.5f - peak;
                side.y = 0f;
                Quad(mb, top[q], topUv[q], top[n], topUv[n], bot[n], botUv[n], bot[q], botUv[q], hips, side, chunk);
            }
            // The underside is drawn only where the shingle reaches past the deck's end, the one
            // place it can be seen.
            if (tD > tDeck)
                Quad(mb, bot[0], botUv[0], bot[1], botUv[1], bot[2], botUv[2], bot[3], botUv[3], hips, -up, chunk);
        }

        // Thatch: one full-width tapered course per metre, clipped at the hips.
        static void StrawCourses(MeshBuild mb, Frame f, Plane2[] hips, float tDeck)
        {
            Vector3 up = f.Up;
            Vector3 dn = f.Down;
            // w reaches 1 past HwE so the hips, not the course ends, shape the edges.
            float w = f.HwE + 1f;
            for (int c = 0; c < 1000; c++)
            {
                // Courses start 1 apart and are 1.5 long, so each overlaps the next by 0.5.
                float tTop = f.TE - c * 1f;
                if (tTop <= f.TA + 0.0001f) return;
                float tLow = Mathf.Max(f.TA, tTop - 1.5f);
                // c % 3 varies the butt thickness: 0.245, 0.26, 0.275.
                float dTop = 0.26f + (c % 3 - 1) * 0.015f;
                // The course tapers from dTop at its down-slope butt by 0.14 over a full 1.5
                // length, less on a clamped course. Example: c = 0 gives 0.245 → 0.105.
                float dLow = dTop - 0.13999999f * (tTop - tLow) / 1.5f;
                // Shifting v by 0.37 per course keeps neighbouring courses' textures from lining
                // up.
                float v = c * 0.37f;
                float len = tTop - tLow;
                Quad(mb, f.P(-w, tLow, dLow), StrawUV(-w, v + len), f.P(w, tLow, dLow), StrawUV(w, v + len),
                         f.P(w, tTop, dTop), StrawUV(w, v), f.P(-w, tTop, dTop), StrawUV(-w, v), hips, up, 3000 + c);
                // The butt face rises from the slope to dTop and faces down the slope.
                Quad(mb, f.P(-w, tTop, 0f), StrawUV(-w, v - dTop), f.P(w, tTop, 0f), StrawUV(w, v - dTop),
                         f.P(w, tTop, dTop), StrawUV(w, v), f.P(-w, tTop, dTop), StrawUV(-w, v), hips, dn, 3000 + c);
                // An underside is added only over the band past the deck's end.
                if (tTop > tDeck)
                {
                    float tBase = Mathf.Max(tLow, tDeck);
                    Quad(mb, f.P(-w, tBase, 0f), StrawUV(-w, v + tTop - tBase), f.P(w, tBase, 0f), StrawUV(w, v + tTop - tBase),
                             f.P(w, tTop, 0f), StrawUV(w, v), f.P(-w, tTop, 0f), StrawUV(-w, v), hips, -up, 3000 + c);
                }
            }
        }

        // Board-and-batten cover: staggered boards, then narrow battens over the seams.
        static void PlankCover(MeshBuild mb, Frame f, Plane2[] hips, Style st)
        {
            float bw = 0.5f;
            float bl = 2.828f;
            // Boards measure 0.5 × 2.828, with one spare column each side.
            int cols = Mathf.CeilToInt(f.HwE / bw) + 1;
            mb.CurSlot = 0;
            for (int i = -cols; i < cols; i++)
            {
                float x0 = i * bw, x1 = x0 + bw;
                if (x1 <= -f.HwE || x0 >= f.HwE) continue;
                // Odd columns start half a length (1.414) higher, so their eave board is half
                // length: t1 = TE and t0 = TE - 1.414.
                float stagger = (i & 1) == 1 ? bl * 0.5f : 0f;
                for (int r = 0; r < 1000; r++)
                {
                    float t1 = Mathf.Min(f.TE, f.TE + stagger - r * bl);
                    float t0 = Mathf.Max(f.TA, f.TE + stagger - (r + 1) * bl);
                    if (t1 <= f.TA + 0.0001f) break;
                    // Slivers shorter than 0.0001 are skipped.
                    if (t1 - t0 < 0.0001f) continue;
                    // Boards sit between ColD0 and ColD0 + 0.06.
                    Board(mb, f, hips, st, x0, x1, t0, t1, st.ColD0, st.ColD0 + 0.06f, i + cols, 1000 + (i + cols) * 8 + r);
                }
            }
            // Battens are 0.12 wide, centred on each seam i·bw with i inclusive at both ends, and
            // rest on the boards from ColD0 + 0.06 to + 0.11. They are not staggered. var + 3
            // gives them other wood rows.
            for (int i = -cols; i <= cols; i++)
            {
                float x = i * bw;
                if (x - 0.06f >= f.HwE || x + 0.06f <= -f.HwE) continue;
                for (int r = 0; r < 1000; r++)
                {
                    float t1 = f.TE - r * bl;
                    float t0 = Mathf.Max(f.TA, t1 - bl);
                    if (t1 <= f.TA + 0.0001f) break;
                    Board(mb, f, hips, st, x - 0.06f, x + 0.06f, t0, t1, st.ColD0 + 0.06f, st.ColD0 + 0.06f + 0.05f, i + cols + 3, 2000 + (i + cols) * 8 + r);
                }
            }
        }

        // Hip cap: two boards along the hip, one on this facet's slope, one on the turned neighbour's.
        internal static void Hip(MeshBuild look, float h, float a, float k, float e, float h2, float a2, float k2, float turnDeg, Style st, float vScale, out Vector3 com, out float length)
        {
            // 2D vectors here are plan-view (x, z).
            Vector2 corner = new Vector2(h, 0f);
            Vector2 apex = new Vector2(0f, -a);
            float turn = turnDeg * Mathf.Deg2Rad;
            Vector2 turnDir = new Vector2(Mathf.Sin(turn), Mathf.Cos(turn));
            // Extending corner - apex by (a + e)/a moves start out to the overhang corner: z = e,
            // x = h(a + e)/a.
            Vector2 start = apex + (corner - apex) * ((a + e) / a);
            Vector2 dir = (apex - start).normalized;
            float full = (apex - start).magnitude;
            // run stops 0.45 short of the apex.
            float run = full - 0.45f;
            float rise = k * (a + e);
            // slope converts horizontal run to true length along the hip, where rise/full is the
            // drop per unit run.
            float slope = Mathf.Sqrt(1f + rise / full * (rise / full));
            // side is perpendicular in plan to the hip direction (h, a).
            Vector2 side = new Vector2(a, -h).normalized;
            // Segments are at most 2.6 long in true length, with at least one. Example: 5.2 gives
            // 2.
            int segs = Mathf.Max(1, Mathf.CeilToInt(run * slope / 2.6f - 0.0001f));
            float d0 = st.HipD0 * vScale;
            float d1 = st.HipD1 * vScale;
            float w = st.HipW;
            look.CurSlot = st.Thatch ? 1 : 0;
            for (int s = 0; s < segs; s++)
            {
                float u0 = run * s / segs;
                float u1 = run * (s + 1) / segs;
                for (int half = 0; half < 2; half++)
                {
                    // half 0 extends toward -side on this facet's plane; half 1 extends toward
                    // +side on the neighbour's plane.
                    Vector2 outDir = half == 0 ? -side : side;
                    Vector2 p0 = start + dir * u0;
                    Vector2 p1 = start + dir * u1;
                    Vector2[] pts = { p0, p1, p1 + outDir * w, p0 + outDir * w };
                    float[] across = { 0f, 0f, w, w };
                    float[] along = { 0f, (u1 - u0) * slope, (u1 - u0) * slope, 0f };
                    Vector3[] top = new Vector3[4];
                    Vector3[] bot = new Vector3[4];
                    Vector2[] topUv = new Vector2[4];
                    Vector2[] botUv = new Vector2[4];
                    int @var = s * 2 + half;
                    for (int q = 0; q < 4; q++)
                    {
                        // For half 1 the height is measured down the neighbour's slope k2 along
                        // turnDir, starting from the corner (h, 0).
                        float y = half == 0 ? -k * pts[q].y : -k2 * (turnDir.x * (pts[q].x - h) + turnDir.y * pts[q].y);
                        top[q] = new Vector3(pts[q].x, y + d1, pts[q].y);
                        bot[q] = new Vector3(pts[q].x, y + d0, pts[q].y);
                        topUv[q] = TrimUV(st, across[q], along[q], @var);
                        // Bottom UVs shift across by the board's thickness.
                        botUv[q] = TrimUV(st, across[q] + (d1 - d0), along[q], @var);
                    }
                    int chunk = s * 2 + half;
                    // Hip boards are not clipped.
                    Quad(look, top[0], topUv[0], top[1], topUv[1], top[2], topUv[2], top[3], topUv[3], null, Vector3.up, chunk);
                    Quad(look, bot[0], botUv[0], bot[1], botUv[1], bot[2], botUv[2], bot[3], botUv[3], null, Vector3.down, chunk);
                    Vector3 outN = new Vector3(outDir.x, 0f, outDir.y);
                    Vector3 alongN = new Vector3(dir.x, 0f, dir.y);
                    // The outer edge and both ends get faces; edge 0–1 on the hip line, where the
                    // halves meet, gets none.
                    Quad(look, top[3], topUv[3], top[2], topUv[2], bot[2], botUv[2], bot[3], botUv[3], null, outN, chunk);
                    Quad(look, top[0], topUv[0], top[3], topUv[3], bot[3], botUv[3], bot[0], botUv[0], null, -alongN, chunk);
                    Quad(look, top[1], topUv[1], top[2], topUv[2], bot[2], botUv[2], bot[1], botUv[1], null, alongN, chunk);
                }
            }
            look.CurSlot = 0;
            Vector2 mid = start + dir * (run * 0.5f);
            // com is at mid-run, on this facet's plane, at mean board depth.
            com = new Vector3(mid.x, -k * mid.y + (d0 + d1) * 0.5f, mid.y);
            length = run * slope;
        }

        // Eave trim: fascia board with a soffit return, in 2m lengths, clipped at the hips.
        internal static void Eave(MeshBuild look, float h, float a, float k, float e, Style st, float vLo, float vHi, out Vector3 com, out float length)
        {
            Frame fr = new Frame(h, a, k, e);
            Plane2[] hips = fr.Hips;
            // Sizes scale with the overhang relative to 0.5. Example: e = 1 gives scale 2, a
            // 0.1-thick fascia and zBack = -0.2.
            float scale = e / 0.5f;
            float zOut = e * 0.55f;
            float zIn = zOut - 0.05f * scale;
            float zBack = -0.1f * scale;
            // The fascia top follows the roof surface at zOut plus ColD0 scaled by vLo when ColD0
            // ≥ 0, else by vHi, then drops 0.01.
            float yTop = -k * zOut + st.ColD0 * (st.ColD0 >= 0f ? vLo : vHi) - 0.01f;
            // The fascia is 0.24 tall; the soffit sits 0.04 above its bottom.
            float yBot = yTop - 0.24f;
            float ySoffit = yBot + 0.04f;
            float half = fr.HwE + 1f;
            // 2 m pieces span 2·half. Example: half = 3.5 gives 4 pieces, the last 1 m long
            // through the Min below.
            int segs = Mathf.CeilToInt(2f * half / 2f - 0.0001f);
            look.CurSlot = 0;
            for (int p = 0; p < segs; p++)
            {
                float x0 = -half + p * 2f;
                float x1 = Mathf.Min(half, x0 + 2f);
                // s0/s1 measure from the left end, so the grain runs on across pieces.
                float s0 = x0 + half;
                float s1 = x1 + half;
                // Faces, in order: fascia front, fascia back, fascia top, soffit underside, soffit
                // top, soffit back end. Soffit faces use var p + 3 for other wood rows.
                Quad(look, new Vector3(x0, yBot, zOut), WoodUV(st, yTop - yBot, s0, p), new Vector3(x1, yBot, zOut), WoodUV(st, yTop - yBot, s1, p),
                           new Vector3(x1, yTop, zOut), WoodUV(st, 0f, s1, p), new Vector3(x0, yTop, zOut), WoodUV(st, 0f, s0, p), hips, Vector3.forward, p);
                Quad(look, new Vector3(x0, ySoffit, zIn), WoodUV(st, yTop - ySoffit, s0, p), new Vector3(x1, ySoffit, zIn), WoodUV(st, yTop - ySoffit, s1, p),
                           new Vector3(x1, yTop, zIn), WoodUV(st, 0f, s1, p), new Vector3(x0, yTop, zIn), WoodUV(st, 0f, s0, p), hips, Vector3.back, p);
                Quad(look, new Vector3(x0, yTop, zIn), WoodUV(st, 0f, s0, p), new Vector3(x1, yTop, zIn), WoodUV(st, 0f, s1, p),
                           new Vector3(x1, yTop, zOut), WoodUV(st, zOut - zIn, s1, p), new Vector3(x0, yTop, zOut), WoodUV(st, zOut - zIn, s0, p), hips, Vector3.up, p);
                Quad(look, new Vector3(x0, yBot, zBack), WoodUV(st, 0f, s0, p + 3), new Vector3(x1, yBot, zBack), WoodUV(st, 0f, s1, p + 3),
                           new Vector3(x1, yBot, zOut), WoodUV(st, zOut - zBack, s1, p + 3), new Vector3(x0, yBot, zOut), WoodUV(st, zOut - zBack, s0, p + 3), hips, Vector3.down, p);
                Quad(look, new Vector3(x0, ySoffit, zBack), WoodUV(st, 0f, s0, p + 3), new Vector3(x1, ySoffit, zBack), WoodUV(st, 0f, s1, p + 3),
                           new Vector3(x1, ySoffit, zIn), WoodUV(st, zIn - zBack, s1, p + 3), new Vector3(x0, ySoffit, zIn), WoodUV(st, zIn - zBack, s0, p + 3), hips, Vector3.up, p);
                Quad(look, new Vector3(x0, yBot, zBack), WoodUV(st, 0f, s0, p + 3), new Vector3(x1, yBot, zBack), WoodUV(st, 0f, s1, p + 3),
                           new Vector3(x1, ySoffit, zBack), WoodUV(st, ySoffit - yBot, s1, p + 3), new Vector3(x0, ySoffit, zBack), WoodUV(st, ySoffit - yBot, s0, p + 3), hips, Vector3.back, p);
            }
            com = new Vector3(0f, (yTop + yBot) * 0.5f, zOut * 0.5f);
            // length is the facet's width at z = zOut.
            length = 2f * h * (a + zOut) / a;
        }

        // Apex cap: one wedge per facet direction, then an octagonal finial post.
        internal static void Cap(MeshBuild look, float[] hs, float[] aps, float[] ks, float[] angles, float capR, Style st, float vScale)
        {
            // Every facet's triangle is scaled so the first facet's apex distance becomes capR.
            // aps[0] must be nonzero.
            float scale = capR / aps[0];
            float d0 = st.CapD0 * vScale;
            float d1 = st.CapD1 * vScale;
            for (int i = 0; i < angles.Length; i++)
            {
                float ang = angles[i] * Mathf.Deg2Rad;
                Vector2 fwd = new Vector2(Mathf.Sin(ang), Mathf.Cos(ang));
                Vector2 right = new Vector2(Mathf.Cos(ang), -Mathf.Sin(ang));
                // cl and cr are the scaled base corners of facet i, each a half-width hs[i] either
                // side of its centre line.
                Vector2 cl = (fwd * aps[i] - right * hs[i]) * scale;
                Vector2 cr = (fwd * aps[i] + right * hs[i]) * scale;
                float k = ks[i];
                float hw = scale * hs[i];
                Vector2[] pts = { Vector2.zero, cl, cr };
                Vector3[] top = new Vector3[3];
                Vector3[] bot = new Vector3[3];
                Vector2[] uvs = new Vector2[3];
                float[] across = new float[3];
                float[] along = new float[3];
                for (int r = 0; r < 3; r++)
                {
                    // Height falls by k per unit of distance along fwd from the apex.
                    float y = -k * Vector2.Dot(fwd, pts[r]);
                    top[r] = new Vector3(pts[r].x, y + d1, pts[r].y);
                    bot[r] = new Vector3(pts[r].x, y + d0, pts[r].y);
                    // Thatch measures across in length units from the left edge; wood normalises
                    // it to 0..0.5 over the wedge width.
                    across[r] = st.Thatch ? Vector2.Dot(pts[r], right) + hw : (Vector2.Dot(pts[r], right) + hw) / (2f * hw) * 0.5f;
                    along[r] = Vector2.Dot(pts[r], fwd);
                    uvs[r] = TrimUV(st, across[r], along[r], i);
                }
                Vector3 fwdN = new Vector3(fwd.x, 0f, fwd.y);
                look.CurSlot = st.Thatch ? 1 : 0;
                Tri3(look, top[0], uvs[0], top[1], uvs[1], top[2], uvs[2], null, Vector3.up, i);
                Tri3(look, bot[0], uvs[0], bot[1], uvs[1], bot[2], uvs[2], null, Vector3.down, i);
                // A skirt drops 0.16 below the wedge's outer edge.
                Vector3 dropL = top[1] - new Vector3(0f, 0.16f, 0f);
                Vector3 dropR = top[2] - new Vector3(0f, 0.16f, 0f);
                Vector2 dropLUv = TrimUV(st, across[1], along[1] + 0.16f, i);
                Vector2 dropRUv = TrimUV(st, across[2], along[2] + 0.16f, i);
                // The same quad is emitted twice with opposite normals, so the skirt shows from
                // both sides.
                Quad(look, top[1], uvs[1], top[2], uvs[2], dropR, dropRUv, dropL, dropLUv, null, fwdN, i);
                Quad(look, top[1], uvs[1], top[2], uvs[2], dropR, dropRUv, dropL, dropLUv, null, -fwdN, i);
            }
            look.CurSlot = 0;

            // The post's chunk follows the facet chunks 0..angles.Length - 1.
            int chunk = angles.Length;
            float yBase = d0;
            float yTop = d1 + 0.45f;
            float yTip = yTop + 0.22f;
            // Dividing by cos(π/8) puts the octagon's flat faces 0.07 (and 0.12 for the top) from
            // the axis.
            float rPost = 0.07f / Mathf.Cos(Mathf.PI / 8f);
            float rCap = 0.12f / Mathf.Cos(Mathf.PI / 8f);
            for (int s = 0; s < 8; s++)
            {
                // The 22.5° offset makes a flat face, not a vertex, face each axis.
                float a0 = (s * 45f + 22.5f) * Mathf.Deg2Rad;
                float a1 = ((s + 1) * 45f + 22.5f) * Mathf.Deg2Rad;
                Vector3 p0 = new Vector3(Mathf.Sin(a0) * rPost, 0f, Mathf.Cos(a0) * rPost);
                Vector3 p1 = new Vector3(Mathf.Sin(a1) * rPost, 0f, Mathf.Cos(a1) * rPost);
                Vector3 c0 = new Vector3(Mathf.Sin(a0) * rCap, yTop, Mathf.Cos(a0) * rCap);
                Vector3 c1 = new Vector3(Mathf.Sin(a1) * rCap, yTop, Mathf.Cos(a1) * rCap);
                Vector3 outN = (p0 + p1) * 0.5f;
                // U wraps 0..0.5 around the octagon.
                float u0 = 0.5f * s / 8f;
                float u1 = 0.5f * (s + 1) / 8f;
                Quad(look, p0 + Vector3.up * yBase, WoodUV(st, u0, 0f, 0), p1 + Vector3.up * yBase, WoodUV(st, u1, 0f, 0),
                           p1 + Vector3.up * yTop, WoodUV(st, u1, yTop - yBase, 0), p0 + Vector3.up * yTop, WoodUV(st, u0, yTop - yBase, 0), null, outN, chunk);
                // The pyramid top overhangs the post, rising 0.22 to a tip, and a downward
                // triangle fan closes its underside.
                Tri3(look, c0, WoodUV(st, u0, 0f, 0), c1, WoodUV(st, u1, 0f, 0), new Vector3(0f, yTip, 0f), WoodUV(st, (u0 + u1) * 0.5f, 0.22f, 0), null, outN + Vector3.up * 0.05f, chunk);
                Tri3(look, c0, WoodUV(st, u0, 0f, 0), c1, WoodUV(st, u1, 0f, 0), new Vector3(0f, yTop, 0f), WoodUV(st, (u0 + u1) * 0.5f, 0.12f, 0), null, Vector3.down, chunk);
            }
        }

        /// <summary>
        /// s_p1/s_u1 hold the polygon being clipped, s_p2/s_u2 take each clip's output, and
        /// s_qp/s_qu carry Quad and Tri3 input.
        /// </summary>
        static readonly List<Vector3> s_p1 = new List<Vector3>();
        static readonly List<Vector3> s_p2 = new List<Vector3>();
        static readonly List<Vector2> s_u1 = new List<Vector2>();
        static readonly List<Vector2> s_u2 = new List<Vector2>();
        static readonly List<Vector3> s_qp = new List<Vector3>();
        static readonly List<Vector2> s_qu = new List<Vector2>();

        /// <summary>
        /// A vertical plane in plan view: Eval is Nx·x + Nz·z + C, and Clip keeps the side where it
        /// is ≤ 0.
        /// </summary>
        internal struct Plane2
        {
            internal float Nx;
            internal float Nz;
            internal float C;

            internal Plane2(float nx, float nz, float c)
            {
                Nx = nx; Nz = nz; C = c;
            }

            internal float Eval(Vector3 p)
            {
                return Nx * p.x + Nz * p.z + C;
            }
        }

        // Facet frame: x across, t down the slope, d off the slope surface.
        sealed class Frame
        {
            internal float H;
            internal float A;
            internal float K;
            internal float E;
            /// <summary>
            /// For slope k, CosT = 1/√(1 + k²) and SinT = k·CosT. Example: k = 1 gives 0.7071 for
            /// both.
            /// </summary>
            internal float CosT;
            internal float SinT;
            /// <summary>
            /// TA and TE are slope distances to the apex (negative) and to the overhang edge.
            /// </summary>
            internal float TA;
            internal float TE;
            /// <summary>
            /// HwE is the half-width at the overhang edge z = e.
            /// </summary>
            internal float HwE;

            internal Frame(float h, float a, float k, float e)
            {
                H = h; A = a; K = k; E = e;
                CosT = 1f / Mathf.Sqrt(1f + k * k);
                SinT = k * CosT;
                TA = -a / CosT;
                TE = e / CosT;
                HwE = h * (a + e) / a;
            }

            internal Vector3 P(float x, float t, float d)
            {
                // z = t·CosT and y = -k·z + d/CosT, so d is an offset measured across the slope,
                // applied as a vertical lift.
                return new Vector3(x, -t * SinT + d / CosT, t * CosT);
            }

            /// <summary>
            /// Up is the slope's outward normal; Down points down the slope, the +t direction.
            /// </summary>
            internal Vector3 Up { get { return new Vector3(0f, CosT, SinT); } }

            internal Vector3 Down { get { return new Vector3(0f, -SinT, CosT); } }

            internal Plane2[] Hips
            {
                // These planes keep -H(z + A)/A ≤ x ≤ H(z + A)/A: zero width at the apex and ±H at
                // z = 0.
                get { return new[] { new Plane2(A, -H, -H * A), new Plane2(-A, -H, -H * A) }; }
            }

            /// <summary>
            /// This equals the triangle's true area: half of (2·HwE × slope length).
            /// </summary>
            internal float Area { get { return HwE * (TE - TA); } }

            internal Vector3 Centroid
            {
                // The centroid averages the two overhang corners (y = -EK, z = E) with the apex (y
                // = AK, z = -A).
                get { return new Vector3(0f, (2f * (-E * K) + A * K) / 3f, (2f * E - A) / 3f); }
            }
        }
    }
}
