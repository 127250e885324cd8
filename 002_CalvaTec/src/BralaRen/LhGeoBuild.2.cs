/*
 * Builds the geometry records for a set of building pieces. All calls one builder per piece. Each
 * builder fetches the piece's table row through New, then fills in a render mesh (Look), collider
 * boxes, snap points and a centre of mass in the piece's local frame. Shapes are laid out as 2D
 * outlines, cut with LhPoly.Clip and extruded between two depths by LhPoly.Prism, each prism
 * tagged with a Grain and a chunk index. The builders share no state, so their order in All only
 * sets the order of the returned list.
 */
using System.Collections.Generic;
using UnityEngine;
namespace BralaRen
{
    internal static class LhGeoBuild
    {
        /// <summary>
        /// Builds every piece afresh on each call. The bargeboard arguments are name, k (half the
        /// rise over a 2-wide span), crossed, and side, where -1 mirrors the board left to right.
        /// Because New throws on a missing table row, one missing name makes the whole call fail.
        /// </summary>
        internal static List<LhGeo> All()
        {
            return new List<LhGeo>
            {
                Finial(),
                Bargeboard("zalnenex_bargeboard_x45", 1.0f, true, 1f),
                Bargeboard("zalnenex_bargeboard_x26", 0.5f, true, 1f),
                Bargeboard("zalnenex_bargeboard_45_r", 1.0f, false, 1f),
                Bargeboard("zalnenex_bargeboard_45_l", 1.0f, false, -1f),
                Bargeboard("zalnenex_bargeboard_26_r", 0.5f, false, 1f),
                Bargeboard("zalnenex_bargeboard_26_l", 0.5f, false, -1f),
                Valance("zalnenex_valance_45", 0.64f, -0.30f),
                Valance("zalnenex_valance_26", 0.56f, -0.03f),
                Lattice(),
                GateFrame(),
                WallTri("zalnenex_darkwood_wall_45", 2.0f),
                WallTri("zalnenex_darkwood_wall_26", 1.0f)
            };
        }

        /// <summary>
        /// Returns the first row of LhTable.Pieces whose column 0 equals name exactly, so later
        /// duplicates are never reached. Health is parsed with the invariant culture so "1.5" reads
        /// the same on any locale, and Supports is true only for the exact text "1". Geometry
        /// fields are left for the caller.
        /// </summary>
        private static LhGeo New(string name)
        {
            foreach (string[] row in LhTable.Pieces)
                if (row[0] == name)
                    return new LhGeo { Name = row[0], Template = row[1], Label = row[2],
                        Description = row[3], Health = float.Parse(row[4], System.Globalization.CultureInfo.InvariantCulture),
                        Supports = row[5] == "1", Recipe = row[6] };
            // Reached only when no row matches, so a builder fails at once rather than returning a
            // piece without table data.
            throw new System.Exception("no table row for " + name);
        }

        // dragon finial at the gable peak
        internal static LhGeo Finial()
        {
            // Only snaps, centre of mass and notes are set here; Look and Boxes are not assigned.
            LhGeo g = New("zalnenex_finial_dragon");
            g.Snaps = new Vector3[] { Vector3.zero };
            g.Com = new Vector3(0f, 0.725f, 0.54f);
            // The height is formatted with the invariant culture so the note text does not change
            // with locale.
            g.Notes = "mesh: VikingShip ship/visual/unused/dragon_head, height " +
                1.5f.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return g;
        }

        // gable bargeboard: k = rise/2 (1 or 1/2); crossed = both gable sides on one piece
        internal static LhGeo Bargeboard(string name, float k, bool crossed, float side)
        {
            LhGeo g = New(name);
            LhMesh look = new LhMesh();
            // inv and cs are the cosine and sine of the slope angle, so along = (inv, cs) is a
            // unit vector rising k per unit run. For k = 1 both are 0.7071 (45 degrees); for k =
            // 0.5, inv is 0.8944 and cs is 0.4472 (about 26.6 degrees).
            float inv = 1f / Mathf.Sqrt(1f + k * k);
            float cs = k * inv;
            // tMin and tMax are the board's edges measured across it and match fA and fB in
            // BoardParts; zA to zB is its 0.08 depth.
            const float tMin = -0.04f, tMax = 0.28f, zA = 0.2f, zB = 0.28f;
            List<LhBox> boxes = new List<LhBox>();
            // chunkBase advances once per prism request, and AddBoardPrism divides it by 4 to get
            // the chunk index.
            int chunkBase = 0;
            if (crossed)
            {
                // Worked: the eave point (-2gs, -2k) lies 2·sqrt(1 + k²) from the ridge at the
                // origin, so halfE is 2.828 for k = 1.
                float halfE = 2f / inv;  // t at which the board reaches the ridge
                for (int g2 = 0; g2 < 2; g2++)
                {
                    float gs = g2 == 0 ? 1f : -1f;  // which side
                    // Each side starts at its eave, (-2, -2k) or (2, -2k), and runs toward the
                    // ridge at the origin; gs mirrors along and above so both sides share the
                    // code.
                    Vector2 fOrigin = new Vector2(-2f * gs, -2f * k);
                    Vector2 along = new Vector2(inv * gs, cs);
                    Vector2 above = new Vector2(-cs * gs, inv);
                    // The board runs 1.2 past the ridge so the two sides cross above it.
                    float tEnd = halfE + 1.2f;
                    Vector2 tipIn = fOrigin + along * tEnd;
                    Vector2[] capNorms = new Vector2[] { new Vector2(-gs, 0f), new Vector2(gs, 0f) };
                    // The two cap lines are x = -2gs at the eave and x = tipIn.x at the tip.
                    float[] capD = new float[] { gs * fOrigin.x, -gs * tipIn.x };
                    // gableNorm equals the other side's above vector, and that board's reference
                    // line passes through the origin. So gableNorm·p = tMin and gableNorm·p = tMax
                    // are the two edges of the other board.
                    Vector2 gableNorm = new Vector2(cs * gs, inv);
                    // Joints are laid out only up to 0.3 short of the ridge (tp1 = halfE - 0.3),
                    // while the outline extends 0.6 past both ends before the caps trim it.
                    var parts = BoardParts(fOrigin, along, above, -0.6f, tEnd + 0.6f, 0f, halfE - 0.3f);
                    foreach (var fp in parts)
                    {
                        // trim at the eave end and at the board tip
                        var bp = LhPoly.Clip(LhPoly.Clip(fp, capNorms[0], capD[0]), capNorms[1], capD[1]);
                        // Only the first side is split. Its pieces are cut at the other board's
                        // two edges into an inner and an outer part, so the boards do not overlap
                        // where they cross; the second side stays whole.
                        if (g2 == 0)
                        {
                            var inner = LhPoly.Clip(bp, gableNorm, -tMin);
                            var outer = LhPoly.Clip(bp, -gableNorm, tMax);
                            AddBoardPrism(look, inner, fOrigin, along, above, zA, zB, chunkBase++);
                            AddBoardPrism(look, outer, fOrigin, along, above, zA, zB, chunkBase++);
                        }
                        else
                        {
                            AddBoardPrism(look, bp, fOrigin, along, above, zA, zB, chunkBase++);
                        }
                    }
                    // The box is centred halfway along the full length tEnd and halfway between
                    // tMin and tMax, turned to the board's angle: 45 degrees for gs = 1, k = 1,
                    // and 135 for gs = -1.
                    Vector2 cen = fOrigin + along * (tEnd * 0.5f) + above * ((tMin + tMax) * 0.5f);
                    boxes.Add(new LhBox(new Vector3(cen.x, cen.y, (zA + zB) * 0.5f),
                        new Vector3(tEnd, tMax - tMin, zB - zA), Mathf.Atan2(along.y, along.x) * Mathf.Rad2Deg));
                }
                // Snaps sit at the ridge and at both eaves; the centre of mass is halfway down the
                // rise.
                g.Snaps = new Vector3[] { Vector3.zero, new Vector3(-2f, -2f * k, 0f), new Vector3(2f, -2f * k, 0f) };
                g.Com = new Vector3(0f, -k, (zA + zB) * 0.5f);
            }
            else
            {
                // A single board runs from (-side, -k) to (side, k), so its midpoint is the
                // origin; side = -1 runs it from the right.
                Vector2 foot = new Vector2(-side, -k);
                Vector2 along = new Vector2(inv * side, cs);
                Vector2 above = new Vector2(-cs * side, inv);
                // t0 is the board's length over the 2-wide span, 2·sqrt(1 + k²): 2.828 for k = 1,
                // 2.236 for k = 0.5.
                float t0 = 2f / inv;
                var parts = BoardParts(foot, along, above, -0.6f, t0 + 0.6f, 0f, t0);
                foreach (var fp0 in parts)
                {
                    // Cuts at the vertical lines x = -1 and x = 1, trimming the 0.6 overrun so the
                    // board ends flush with the span.
                    var fp = LhPoly.Clip(LhPoly.Clip(fp0, new Vector2(-1f, 0f), -1f), new Vector2(1f, 0f), -1f);
                    AddBoardPrism(look, fp, foot, along, above, zA, zB, chunkBase++);
                }
                // Since the midpoint is the origin, the box and centre of mass need only the 0.12
                // offset along above to the middle of the board's width.
                Vector2 cen = above * ((tMin + tMax) * 0.5f);
                boxes.Add(new LhBox(new Vector3(cen.x, cen.y, (zA + zB) * 0.5f),
                    new Vector3(t0, tMax - tMin, zB - zA), Mathf.Atan2(along.y, along.x) * Mathf.Rad2Deg));
                g.Snaps = new Vector3[] { new Vector3(-side, -k, 0f), new Vector3(side, k, 0f) };
                g.Com = new Vector3(cen.x, cen.y, (zA + zB) * 0.5f);
            }
            g.Look = look;
            g.Boxes = boxes;
            return g;
        }

        // board outline split along t: a lower strip, an upper strip, and a middle band broken by joint gaps
        // (runs of 0.28 and 0.1 with 0.08 gaps, centred between tp0 + 0.3 and tp1 - 0.3)
        private static List<List<Vector2>> BoardParts(Vector2 foot, Vector2 along, Vector2 above, float t0, float t1, float tp0, float tp1)
        {
            // fA to jw is the lower strip (-0.04 to 0.07), jl to fB the upper strip (0.17 to
            // 0.28), and jw to jl the middle band.
            const float fA = -0.04f, fB = 0.28f, jw = 0.07f, jl = 0.17f;
            List<List<Vector2>> parts = new List<List<Vector2>>();
            List<float> joints = new List<float>();
            // Joints are placed only between a and b; when that span is 0.28 or less, no joints
            // are made and the middle band stays one piece.
            float a = tp0 + 0.3f, b = tp1 - 0.3f;
            if (b - a > 0.28f)
            {
                float[] pattern = new float[] { 0.28f, 0.1f };
                List<float> runs = new List<float>();
                float used = 0f; int i = 0;
                // Alternates runs of 0.28 and 0.1, each after the first preceded by a 0.08 space,
                // until the next would pass b - a (with 0.0001 slack for float error). runs holds
                // each run's start and end relative to a.
                while (true)
                {
                    float run = pattern[i % 2];
                    float need = (runs.Count == 0 ? 0f : 0.08f) + run;
                    if (used + need > b - a + 0.0001f) break;
                    if (runs.Count > 0) used += 0.08f;
                    runs.Add(used); runs.Add(used + run);
                    used += run; i++;
                }
                // An even run count of two or more drops its last run, so the sequence starts and
                // ends with a 0.28 run. Worked for k = 1, unsplit: a = 0.3, b = 2.528, eight runs
                // fit, the eighth is dropped, used becomes 1.9 and shift = 0.3 + (2.228 - 1.9) / 2
                // ≈ 0.464.
                if (runs.Count >= 4 && runs.Count / 2 % 2 == 0) { runs.RemoveAt(runs.Count - 1); runs.RemoveAt(runs.Count - 1); used = runs[runs.Count - 1]; }
                float shift = a + (b - a - used) * 0.5f;
                foreach (float r in runs) joints.Add(r + shift);
            }
            parts.Add(LhPoly.Rect(foot, along, above, t0, t1, fA, jw));                 // lower strip
            parts.Add(LhPoly.Rect(foot, along, above, t0, t1, jl, fB));                 // upper strip
            // The middle band is filled up to each run's start and resumes at its end. Each run
            // interval is left open across jw to jl, and material remains only in the 0.08 spaces
            // and the two end pieces.
            float c = t0;
            // Steps over start and end pairs; with no joints the loop is skipped and the final
            // piece fills the whole band.
            for (int j = 0; j + 1 < joints.Count; j += 2)
            {
                parts.Add(LhPoly.Rect(foot, along, above, c, joints[j], jw, jl));
                c = joints[j + 1];
            }
            parts.Add(LhPoly.Rect(foot, along, above, c, t1, jw, jl));
            return parts;
        }

        private static void AddBoardPrism(LhMesh m, List<Vector2> p, Vector2 foot, Vector2 along, Vector2 above,
            float z0, float z1, int chunk)
        {
            // A cut can leave fewer than three points when a piece lies wholly on the removed
            // side; such pieces are skipped, but the caller's chunkBase has already advanced.
            if (p.Count < 3) return;
            // The grain frame starts at the board's lower edge, 0.04 below the reference line, and
            // chunk / 4 puts every four consecutive pieces in one chunk.
            Grain g = new Grain(foot + above * -0.04f, along, above, 0.62f, 0.035f);
            LhPoly.Prism(m, p, z0, z1, g, 0, chunk / 4);
        }

        // valance: flat fascia 0.06 thick at depth zb, with four half-round scallops along the lower edge
        internal static LhGeo Valance(string name, float zb, float yt)
        {
            LhGeo g = New(name);
            LhMesh look = new LhMesh();
            // The fascia spans 2 wide and 0.15 tall, from ylo up to yt; zA to zB is its 0.06
            // depth.
            float zA = zb, zB = zb + 0.06f, ylo = yt - 0.15f;
            const float r = 0.25f;
            Grain grain = new Grain(new Vector2(-1f, yt), new Vector2(1f, 0f), new Vector2(0f, -1f), 0.62f, 0.035f);
            List<Vector2> fascia = new List<Vector2>();
            fascia.Add(new Vector2(-1f, ylo)); fascia.Add(new Vector2(1f, ylo));
            fascia.Add(new Vector2(1f, yt)); fascia.Add(new Vector2(-1f, yt));
            LhPoly.Prism(look, fascia, zA, zB, grain, 0, 0);
            for (int i = 0; i < 4; i++)
            {
                // Centres are -0.75, -0.25, 0.25 and 0.75 with r = 0.25, so the four half-discs
                // touch each other and reach x = ±1.
                float cx = -0.75f + 0.5f * i;
                List<Vector2> notch = new List<Vector2>();
                for (int k = 0; k <= 10; k++)
                {
                    // Eleven points sweep 0 to pi, and subtracting r·sin puts the arc below ylo,
                    // so each half-disc hangs from the fascia's lower edge.
                    float ang = Mathf.PI * k / 10f;
                    notch.Add(new Vector2(cx + r * Mathf.Cos(ang), ylo - r * Mathf.Sin(ang)));
                }
                LhPoly.Prism(look, notch, zA, zB, grain, 0, 1 + i);
            }
            g.Look = look;
            // One box covers fascia and scallops from yt down to ylo - r, 0.40 tall; for yt =
            // -0.30 it spans -0.30 to -0.70, centred at -0.50.
            g.Boxes = new List<LhBox> { new LhBox(new Vector3(0f, yt - (0.15f + r) * 0.5f, (zA + zB) * 0.5f),
                new Vector3(2f, 0.15f + r, zB - zA), 0f) };
            g.Snaps = new Vector3[] { new Vector3(-1f, 0f, 0f), new Vector3(1f, 0f, 0f) };
            g.Com = new Vector3(0f, yt - 0.2f, (zA + zB) * 0.5f);
            return g;
        }

        // balcony lattice: four edge rails 0.15 wide around a 2x2 panel, two crossing sets of diagonal slats
        // clipped to the frame; colliders on the rails, snaps at the corners
        internal static LhGeo Lattice()
        {
            LhGeo g = New("zalnenex_lattice_2x2");
            LhMesh look = new LhMesh();
            // L is the rail width and t half the panel depth, so rails and their colliders are
            // 0.14 deep.
            const float L = 0.15f, t = 0.07f;
            const float q = 1f - L;  // inner edge of the rails
            // top and bottom rails full width, side rails between them
            LhPoly.Prism(look, Box2(-1f, -1f, 1f, -q), -t, t, new Grain(new Vector2(-1f, -1f), new Vector2(1f, 0f), new Vector2(0f, 1f), 0.62f, 0.035f), 0, 0);
            LhPoly.Prism(look, Box2(-1f, q, 1f, 1f), -t, t, new Grain(new Vector2(-1f, q), new Vector2(1f, 0f), new Vector2(0f, 1f), 0.62f, 0.335f), 0, 1);
            // Side rails span only -q to q in y, so they do not overlap the full-width rails. The
            // four rails take chunks 0 to 3.
            LhPoly.Prism(look, Box2(-1f, -q, -q, q), -t, t, new Grain(new Vector2(-1f, -q), new Vector2(0f, 1f), new Vector2(1f, 0f), 0.68f, 0.035f), 0, 2);
            LhPoly.Prism(look, Box2(q, -q, 1f, q), -t, t, new Grain(new Vector2(q, -q), new Vector2(0f, 1f), new Vector2(1f, 0f), 0.74f, 0.035f), 0, 3);

            // two crossing sets of diagonal slats, 0.5 apart
            float half = q + 0.03f;  // slat ends tuck under the rails
            // sh is half a slat's width (0.08 wide) and also each set's depth, 0.04.
            float sh = 0.04f;
            int chunk = 4;
            for (int s = 0; s < 2; s++)
            {
                float dir = s == 0 ? 1f : -1f;
                // dh runs at +45 or -45 degrees; centres 0.5 apart in y are 0.354 apart measured
                // across the slats.
                Vector2 dh = new Vector2(1f, dir).normalized;
                Vector2 dv = new Vector2(-dh.y, dh.x);
                float zA = s == 0 ? 0f : -sh, zB = s == 0 ? sh : 0f;  // the two sets sit on opposite sides of the mid-plane
                // Thirteen candidate slats per set, each 6 long, are centred from y = -3 to 3.
                // Ones whose band misses the frame are left with fewer than three points and
                // skipped.
                for (int i = -6; i <= 6; i++)
                {
                    float uc = i * 0.5f;
                    Vector2 center = new Vector2(0f, uc);
                    var p = LhPoly.Rect(center, dh, dv, -3f, 3f, -sh, sh);
                    // The four cuts are at x = ±0.88 and y = ±0.88.
                    p = LhPoly.Clip(p, new Vector2(1f, 0f), -half);
                    p = LhPoly.Clip(p, new Vector2(-1f, 0f), -half);
                    p = LhPoly.Clip(p, new Vector2(0f, 1f), -half);
                    p = LhPoly.Clip(p, new Vector2(0f, -1f), -half);
                    if (p.Count < 3) continue;
                    Grain gr = new Grain(center - dv * sh, dh, dv, 0.06f + 0.04f * ((i + 6) % 6), 0.035f);
                    // (i + 6) / 4 maps i = -6..6 to 0..3, so the first set uses chunks 4 to 7 and
                    // the second 8 to 11.
                    LhPoly.Prism(look, p, zA, zB, gr, 1, chunk + (i + 6) / 4 + s * 4);
                }
            }

            g.Look = look;
            g.Boxes = new List<LhBox>();
            // The colliders match the rail prisms: full-width top and bottom boxes and 1.7-tall
            // side boxes between them. The slats get no collider.
            g.Boxes.Add(new LhBox(new Vector3(0f, -1f + L * 0.5f, 0f), new Vector3(2f, L, 2f * t), 0f));
            g.Boxes.Add(new LhBox(new Vector3(0f, 1f - L * 0.5f, 0f), new Vector3(2f, L, 2f * t), 0f));
            g.Boxes.Add(new LhBox(new Vector3(-1f + L * 0.5f, 0f, 0f), new Vector3(L, 2f - 2f * L, 2f * t), 0f));
            g.Boxes.Add(new LhBox(new Vector3(1f - L * 0.5f, 0f, 0f), new Vector3(L, 2f - 2f * L, 2f * t), 0f));
            g.Snaps = new Vector3[] { new Vector3(1f, 1f, 0f), new Vector3(-1f, 1f, 0f),
                new Vector3(1f, -1f, 0f), new Vector3(-1f, -1f, 0f) };
            g.Com = Vector3.zero;
            return g;
        }

        private static List<Vector2> Box2(float x0, float y0, float x1, float y1)
        {
            return new List<Vector2> { new Vector2(x0, y0), new Vector2(x1, y0), new Vector2(x1, y1), new Vector2(x0, y1) };
        }

        // balcony doorway frame: two jambs 0.3 wide and 4 high, a semicircular arch over them, strap bands on both faces,
        // a board infill under the arch and a cap at the crown
        internal static LhGeo GateFrame()
        {
            LhGeo g = New("zalnenex_gateframe");
            LhMesh look = new LhMesh();
            // D is the opening's half-width, H the jamb height, U the jamb and arch width, T half
            // the frame depth and L the strap thickness. The arch ring runs from radius 1 to 1.3,
            // and R = 1.15 is its centre line, where the straps run.
            const float D = 1f, H = 4f, U = 0.3f, T = 0.33f, L = 0.03f;
            const float rIn = D, rOut = D + U, R = D + U * 0.5f;
            int chunk = 0;
            // jambs, each with a row of strap bands on both faces
            for (int s = 0; s < 2; s++)
            {
                // s = 0 builds the left jamb (x from -1.3 to -1) and s = 1 the right; Min and Max
                // order the corners because xo and xi change sign.
                float sgn = s == 0 ? -1f : 1f, xo = sgn * D, xi = sgn * (D + U);
                Grain gr = new Grain(new Vector2(Mathf.Min(xo, xi), 0f), new Vector2(0f, 1f), new Vector2(1f, 0f), 0.62f + 0.05f * s, 0.035f);
                LhPoly.Prism(look, Box2(Mathf.Min(xo, xi), 0f, Mathf.Max(xo, xi), H), -T, T, gr, 0, chunk++);
                float xm = sgn * R;
                for (int face = 0; face < 2; face++)
                {
                    // Face 0 puts the straps just in front of +T and face 1 just behind -T, each
                    // 0.03 thick.
                    float z0 = face == 0 ? T : -T - L, z1 = face == 0 ? T + L : -T;
                    Grain half = new Grain(new Vector2(xm - 0.1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 0f), 0.06f, 0.035f);
                    for (int a = 0; a < 8; a++)
                    {
                        // Eight 0.5-long segments run from y = 0.25 to 4.25, the last reaching
                        // past H. Each has a 0.07-wide vertical strip inset 0.07 at both ends, and
                        // a 0.2-wide crossbar on t0 made 0.01 thicker on its outer side.
                        float t0 = 0.25f + a * 0.5f, t1 = t0 + 0.5f;
                        LhPoly.Prism(look, Box2(xm - 0.035f, t0 + 0.07f, xm + 0.035f, t1 - 0.07f), z0, z1, half, 1, chunk);
                        LhPoly.Prism(look, Box2(xm - 0.1f, t0 - 0.035f, xm + 0.1f, t0 + 0.035f), face == 0 ? z0 : z0 - 0.01f, face == 0 ? z1 + 0.01f : z1, half, 1, chunk);
                    }
                    // Each jamb body and each of its two faces take one chunk, so the jambs use
                    // chunks 0 to 5.
                    chunk++;
                }
            }
            // arch segments with a strap ring on both faces
            const int sg = 12;
            for (int a = 0; a < sg; a++)
            {
                // Twelve 15-degree segments sweep the half ring around (0, H) from angle 0 on the
                // right to pi on the left.
                float th0 = Mathf.PI * a / sg, th1 = Mathf.PI * (a + 1) / sg;
                Vector2 u0 = new Vector2(Mathf.Cos(th0), Mathf.Sin(th0)), u1 = new Vector2(Mathf.Cos(th1), Mathf.Sin(th1)), cen = new Vector2(0f, H);
                List<Vector2> p = new List<Vector2> { cen + u0 * rIn, cen + u0 * rOut, cen + u1 * rOut, cen + u1 * rIn };
                Vector2 cross = new Vector2(-(u0.y + u1.y), u0.x + u1.x), outm = (u0 + u1).normalized;
                Grain gr = new Grain(cen + u0 * rIn, cross, outm, 0.62f, 0.035f + 0.1f * a);
                // a / 3 groups three segments per chunk, so the arch uses four chunks, matched by
                // chunk += 4 after the loop.
                LhPoly.Prism(look, p, -T, T, gr, 0, chunk + a / 3);
                for (int face = 0; face < 2; face++)
                {
                    float z0 = face == 0 ? T : -T - L, z1 = face == 0 ? T + L : -T;
                    List<Vector2> box = new List<Vector2> { cen + u0 * (R - 0.035f), cen + u0 * (R + 0.035f), cen + u1 * (R + 0.035f), cen + u1 * (R - 0.035f) };
                    Grain ag = new Grain(cen + u0 * (R - 0.035f), cross, outm, 0.06f, 0.035f);
                    LhPoly.Prism(look, box, z0, z1, ag, 1, chunk + a / 3);
                }
            }
            chunk += 4;
            // infill under the arch, in vertical boards 0.25 wide
            List<Vector2> key = new List<Vector2>();
            // key is the half-disc of radius rIn above H, 25 points from angle 0 to pi. Vertical
            // lines then slice it into eight 0.25-wide boards across x = -1 to 1.
            for (int k = 0; k <= sg * 2; k++)
            {
                float th = Mathf.PI * k / (sg * 2);
                key.Add(new Vector2(rIn * Mathf.Cos(th), H + rIn * Mathf.Sin(th)));
            }
            for (int s = 0; s < 8; s++)
            {
                float ax0 = -rIn + s * 0.25f, ax1 = ax0 + 0.25f;
                List<Vector2> band = LhPoly.Clip(LhPoly.Clip(key, new Vector2(-1f, 0f), ax0), new Vector2(1f, 0f), -ax1);
                Grain kgr = new Grain(new Vector2(ax0, H), new Vector2(0f, 1f), new Vector2(1f, 0f), 0.06f + 0.08f * (s % 4), 0.035f);
                // The infill is ±0.08 deep against the frame's ±0.33, and its boards take two
                // chunks of four.
                LhPoly.Prism(look, band, -0.08f, 0.08f, kgr, 1, chunk + s / 4);
            }
            chunk += 2;
            // cap at the crown
            Grain bk = new Grain(new Vector2(-0.13f, H + rIn), new Vector2(0f, 1f), new Vector2(1f, 0f), 0.06f, 0.035f);
            // The cap runs 0.26 wide from just inside the arch (y 4.96) to above its outer edge
            // (5.38), and its ±0.37 depth reaches 0.01 past the straps on both faces.
            LhPoly.Prism(look, Box2(-0.13f, H + rIn - 0.04f, 0.13f, H + rOut + 0.08f), -T - L - 0.01f, T + L + 0.01f, bk, 1, chunk);

            g.Look = look;
            List<LhBox> boxes = new List<LhBox>();
            // Each jamb box is centred on its jamb, 0.3 by 4 by 0.66.
            boxes.Add(new LhBox(new Vector3(-(D + U * 0.5f), H * 0.5f, 0f), new Vector3(U, H, 2f * T), 0f));
            boxes.Add(new LhBox(new Vector3(D + U * 0.5f, H * 0.5f, 0f), new Vector3(U, H, 2f * T), 0f));
            const int fan = 3;
            for (int i = 0; i < fan; i++)
            {
                float a = Mathf.PI * (i + 0.5f) / fan; // arch covered by three chord boxes
                Vector2 p = new Vector2(0f, H) + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * R;
                // Chords sit at 30, 90 and 150 degrees on radius R, each 2·1.3·sin(30°) = 1.3
                // long. They are rotated a - 90 degrees (-60, 0 and 60) so each lies tangent to
                // the arch.
                float sl = 2f * rOut * Mathf.Sin(Mathf.PI / (2f * fan));
                boxes.Add(new LhBox(new Vector3(p.x, p.y, 0f), new Vector3(sl, U, 2f * T), a * Mathf.Rad2Deg - 90f));
            }
            // This box covers the infill from y = 4 to 4.7 and x = -0.8 to 0.8, at the infill's
            // ±0.08 depth.
            boxes.Add(new LhBox(new Vector3(0f, H + 0.35f, 0f), new Vector3(1.6f, 0.7f, 0.16f), 0f));
            g.Boxes = boxes;
            // Snaps are at the opening's inner corners at the floor and at jamb top; the centre of
            // mass is 0.6 of the jamb height up.
            g.Snaps = new Vector3[] { new Vector3(-D, 0f, 0f), new Vector3(D, 0f, 0f), new Vector3(-D, H, 0f), new Vector3(D, H, 0f) };
            g.Com = new Vector3(0f, H * 0.6f, 0f);
            return g;
        }

        // sloped wall wedge, 2 wide: bottom edge Y=0, sloped top edge from (-1,0) to (1,rise), built from vertical
        // boards cut at the slope and a slanted top board along it
        internal static LhGeo WallTri(string name, float rise)
        {
            LhGeo g = New(name);
            LhMesh look = new LhMesh();
            // k feeds only the Notes text.
            float k = rise / 2f;
            Vector2 P = new Vector2(-1f, 0f), B = new Vector2(1f, rise);
            Vector2 back = B - P;
            Vector2 along = back.normalized, above = new Vector2(-along.y, along.x);
            // bw = -above·P, so above·p + bw = 0 is the slope line through P and B, where the
            // boards are cut.
            float bw = -Vector2.Dot(above, P);

            // vertical boards 0.25 wide, cut at the slope
            int bands = Mathf.RoundToInt(8f);
            for (int i = 0; i < bands; i++)
            {
                float x0 = -1f + i * 0.25f, x1 = x0 + 0.25f;
                var band = Box2(x0, 0f, x1, rise + 0.1f);
                band = LhPoly.Clip(band, above, bw);
                Grain gr = new Grain(new Vector2(x0, 0f), new Vector2(0f, 1f), new Vector2(1f, 0f), 0.06f + 0.08f * (i * 3 % 4), 0.035f + 0.13f * (i % 3));
                // i / 2 pairs the boards into chunks 0 to 3; the top board takes chunk 8.
                LhPoly.Prism(look, band, -0.08f, 0.08f, gr, 1, i / 2);
            }

            // slanted top board along the slope, overhanging both ends
            float span = (B - P).magnitude;
            float over = rise > 1.5f ? 0.13f : 0.06f;
            // The top board is 0.3 across, centred on the slope line, and ±0.12 deep, so it stands
            // out from the ±0.08 boards on both faces.
            var slab = LhPoly.Rect(P, along, above, -over, span + over, -0.15f, 0.15f);
            Grain sgr = new Grain(P - above * 0.15f, along, above, 0.26f, 0.035f);
            LhPoly.Prism(look, slab, -0.12f, 0.12f, sgr, 1, 8);

            g.Look = look;
            // No collider boxes are set; Boxes is null rather than an empty list.
            g.Boxes = null;
            // Snaps are at the bottom right, bottom left and upper right corners. The centre of
            // mass is the triangle's centroid: x = (-1 + 1 + 1) / 3, y = (0 + 0 + rise) / 3.
            g.Snaps = new Vector3[] { new Vector3(1f, 0f, 0f), new Vector3(-1f, 0f, 0f), new Vector3(1f, rise, 0f) };
            g.Com = new Vector3(1f / 3f, rise / 3f, 0f);
            g.Notes = "k=" + k.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return g;
        }
    }
}
