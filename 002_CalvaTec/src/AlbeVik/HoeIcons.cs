/*
 * Builds 64 x 64 button sprites for the building hoe by resampling a piece icon, recolouring a
 * copy and painting vector marks over it. Make asks Base for the cached pixel grid, clones it,
 * runs Filter for the tint, and strokes or fills polylines from Wave, Arc and Digit through Blend,
 * which composites each covered pixel. Shapes use y-down coordinates with 0 at the top, while the
 * pixel array is bottom row first, so Stroke and Fill flip the row. Any failure inside Make yields
 * null, so the caller can keep the piece's current icon.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlbeVik
{
    /// <summary>
    /// Paints symbols onto the building hoe's tool buttons. The base icon is read back from the hoe's own piece art through a scratch
    /// RenderTexture, optionally recoloured, and the marks are composited over it. Every failure path returns null, so the hoe simply
    /// keeps its existing icon.
    /// </summary>
    internal static class HoeIcons
    {
        /// <summary>
        /// Aliases share values, so Water and Round are Wave and Restore is Undo; comparisons
        /// against Wave also match them.
        /// </summary>
        internal enum Mark { None, Wave, Undo, Level, Water = Wave, Round = Wave, Restore = Undo }
        internal enum Tint { None, Green, Blue, Default = None, Water = Blue, Restore = Green }

        /// <summary>
        /// Side length of every base grid, shape space and output texture.
        /// </summary>
        const int N = 64;
        static readonly Color Cream = new Color(0.937f, 0.890f, 0.761f, 1f);
        static readonly Color Gold = new Color(0.949f, 0.757f, 0.306f, 1f);
        /// <summary>
        /// Resampled base grids keyed by the requested art name, shared by all calls and never
        /// modified after insertion.
        /// </summary>
        static readonly Dictionary<string, Color[]> s_bases = new Dictionary<string, Color[]>();

        /// <summary>
        /// Returns a new sprite on every call, or null when there is no graphics device, no hoe, no
        /// base art or an exception.
        /// </summary>
        internal static Sprite Make(PieceTable hoe, bool square, Mark mark, int number, Tint tint)
        {
            try
            {
                // A Null device type means no GPU, so the Blit and ReadPixels readback in Base
                // cannot run.
                if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null || hoe == null)
                    return null;
                Color[] px = Base(hoe, square);
                if (px == null)
                    return null;
                // Filter and Stroke write in place, so the cached base must be copied first.
                px = (Color[])px.Clone();
                if (tint == Tint.Green)
                    Filter(px, 35f, 1.9f, 1.1f);
                else if (tint == Tint.Blue)
                    Filter(px, 165f, 2.6f, 1.15f);

                // Only Wave, Undo and Level add a line, so None leaves the list empty and Stroke
                // returns at once.
                var lines = new List<Vector2[]>();
                if (mark == Mark.Wave)
                    lines.Add(Wave());
                else if (mark == Mark.Undo)
                    lines.Add(Arc(new Vector2(35.02f, 32.74f), 14f, -50.1f, -337.9f, 40));
                else if (mark == Mark.Level)
                    lines.Add(new[] { new Vector2(12, 36), new Vector2(52, 36) });

                // Black beneath, warm line over it.
                Stroke(px, lines, 7f, new Color(0, 0, 0, 0.55f));
                // Drawing the 7 px dark line first and the 4 px cream line over it leaves about
                // 1.5 px of shadow on each side.
                Stroke(px, lines, 4f, Cream);
                // The tick pair crosses the level bar's ends at x 14 and 50, from y 30 to 42.
                if (mark == Mark.Level)
                {
                    var ticks = new List<Vector2[]>();
                    ticks.Add(new[] { new Vector2(14, 30), new Vector2(14, 42) });
                    ticks.Add(new[] { new Vector2(50, 30), new Vector2(50, 42) });
                    Stroke(px, ticks, 3f, Cream);
                }

                // The triangle is the undo arrowhead, filled cream and then outlined with a thin
                // black closed path (head repeated at the end).
                if (mark == Mark.Undo)
                {
                    var head = new Vector2(37, 14);
                    var tail = new Vector2(49, 21);
                    var chin = new Vector2(39, 30);
                    Fill(px, head, tail, chin, Cream);
                    var outline = new List<Vector2[]>();
                    outline.Add(new[] { head, tail, chin, head });
                    Stroke(px, outline, 1.5f, Color.black);
                }

                if (number > 0)
                {
                    // Digit returns null for numbers other than 1, 2, 4 and 8, and those numbers
                    // then get no badge.
                    var digit = Digit(number, new Vector2(51, 46), 1f);
                    if (digit != null)
                    {
                        Stroke(px, digit, 6f, new Color(0, 0, 0, 0.9f));
                        Stroke(px, digit, 3.2f, Gold);
                    }
                }

                // SetPixels reads the array bottom row first, matching Base and the row flip used
                // by the painters.
                var tex = new Texture2D(N, N, TextureFormat.RGBA32, false);
                tex.SetPixels(px);
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.Apply();
                // Pivot at the centre and 100 pixels per unit give a 0.64 unit sprite.
                return Sprite.Create(tex, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception ex)
            {
                TerrainSmoothPlugin.Log.LogWarning("Hoe icons: painting failed, the drawn icon is used instead: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The hoe's mud_road_v2 art (or mud_road_v2_sq for the square variant), 64 x 64, bottom row first, read back through a scratch
        /// RenderTexture and cached.
        /// </summary>
        static Color[] Base(PieceTable hoe, bool square)
        {
            // On the square fallback, plain art ends up cached under the square key, so the lookup
            // is not repeated.
            string key = square ? "mud_road_v2_sq" : "mud_road_v2";
            Color[] cached;
            if (s_bases.TryGetValue(key, out cached))
                return cached;
            Sprite icon = null;
            // Square requests try the square art first and then the plain art, while plain
            // requests try only the plain art.
            foreach (var name in square ? new[] { "mud_road_v2_sq", "mud_road_v2" } : new[] { "mud_road_v2" })
            {
                foreach (var prefab in hoe.m_pieces)
                {
                    var p = prefab != null && prefab.name == name ? prefab.GetComponent<Piece>() : null;
                    if (p != null && p.m_icon != null)
                    {
                        icon = p.m_icon;
                        break;
                    }
                }
                if (icon != null)
                    break;
            }
            // Returns null without caching, so a later call searches again.
            if (icon == null || icon.texture == null)
                return null;

            Texture src = icon.texture;
            Rect r = icon.textureRect;
            // The whole texture is copied because the icon may be a sub-rectangle of an atlas, and
            // that rectangle is read back next.
            RenderTexture tmp = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture old = RenderTexture.active;
            Texture2D scratch = null;
            try
            {
                // Blit copies the source into the readable temporary target, so this works even
                // when the source texture is not CPU readable.
                Graphics.Blit(src, tmp);
                RenderTexture.active = tmp;
                int w = Mathf.RoundToInt(r.width), h = Mathf.RoundToInt(r.height);
                scratch = new Texture2D(w, h, TextureFormat.RGBA32, false);
                // ReadPixels reads from RenderTexture.active, which is why the active target is
                // switched just above.
                scratch.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
                scratch.Apply();
                scratch.filterMode = FilterMode.Bilinear;

                var px = new Color[N * N];
                for (int y = 0; y < N; y++)
                {
                    for (int x = 0; x < N; x++)
                        px[y * N + x] = scratch.GetPixelBilinear((x + 0.5f) / N, (y + 0.5f) / N);
                }
                s_bases[key] = px;
                return px;
            }
            finally
            {
                // Restores the previous target and frees the temporaries even when a read throws;
                // only the px grid survives.
                RenderTexture.active = old;
                RenderTexture.ReleaseTemporary(tmp);
                if (scratch != null)
                    UnityEngine.Object.Destroy(scratch);
            }
        }

        /// <summary>Rotates the hue by deg, then scales saturation and brightness.</summary>
        static void Filter(Color[] px, float deg, float sat, float bright)
        {
            // Green uses 35 degrees, saturation 1.9 and brightness 1.1, and Blue uses 165 degrees,
            // 2.6 and 1.15.
            float a = deg * Mathf.Deg2Rad, c = Mathf.Cos(a), s = Mathf.Sin(a);
            // Rotation about the white axis, then saturation about the same axis.
            float r0 = 0.213f + c * 0.787f - s * 0.213f, r1 = 0.715f - c * 0.715f - s * 0.715f, r2 = 0.072f - c * 0.072f + s * 0.928f;
            float g0 = 0.213f - c * 0.213f + s * 0.143f, g1 = 0.715f + c * 0.285f + s * 0.140f, g2 = 0.072f - c * 0.072f - s * 0.283f;
            float b0 = 0.213f - c * 0.213f - s * 0.787f, b1 = 0.715f - c * 0.715f + s * 0.715f, b2 = 0.072f + c * 0.928f + s * 0.072f;
            // Each channel is clamped after the hue step and again after saturation and
            // brightness, while alpha is kept.
            for (int i = 0; i < px.Length; i++)
            {
                Color p = px[i];
                float rr = Mathf.Clamp01(r0 * p.r + r1 * p.g + r2 * p.b);
                float gg = Mathf.Clamp01(g0 * p.r + g1 * p.g + g2 * p.b);
                float bb = Mathf.Clamp01(b0 * p.r + b1 * p.g + b2 * p.b);
                float lum = Mathf.Clamp01((0.213f + 0.787f * sat) * rr + (0.715f - 0.715f * sat) * gg + (0.072f - 0.072f * sat) * bb);
                float lum2 = Mathf.Clamp01((0.213f - 0.213f * sat) * rr + (0.715f + 0.285f * sat) * gg + (0.072f - 0.072f * sat) * bb);
                float lum3 = Mathf.Clamp01((0.213f - 0.213f * sat) * rr + (0.715f - 0.715f * sat) * gg + (0.072f + 0.928f * sat) * bb);
                px[i] = new Color(Mathf.Clamp01(lum * bright), Mathf.Clamp01(lum2 * bright), Mathf.Clamp01(lum3 * bright), p.a);
            }
        }

        /// <summary>Strokes each segment with a one pixel feathered edge, alpha compositing over what is already there.</summary>
        static void Stroke(Color[] px, List<Vector2[]> lines, float width, Color col)
        {
            // With no lines, d would stay at float.MaxValue and nothing would be drawn, so the
            // full 64 x 64 scan is skipped.
            if (lines.Count == 0)
                return;
            float half = width * 0.5f;
            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    // Flips array row y into y-down shape space; for row 0, the bottom row, p.y is
                    // 63.5.
                    var p = new Vector2(x + 0.5f, (N - 1) - y + 0.5f);
                    float d = float.MaxValue;
                    foreach (var pts in lines)
                    {
                        for (int i = 0; i + 1 < pts.Length; i++)
                            d = Mathf.Min(d, SegDist(p, pts[i], pts[i + 1]));
                    }
                    // Coverage ramps over one pixel: with width 4 (half 2), d of 1.5 or less gives
                    // 1, d = 2 gives 0.5 and d of 2.5 or more gives 0.
                    float cover = Mathf.Clamp01(half + 0.5f - d);
                    if (cover > 0f)
                        Blend(px, y * N + x, col, cover);
                }
            }
        }

        /// <summary>
        /// Antialiased triangle fill that takes its winding from the sign of the cross product, so
        /// either vertex order works.
        /// </summary>
        static void Fill(Color[] px, Vector2 a, Vector2 b, Vector2 c, Color col)
        {
            float sign = Cross(b - a, c - a) >= 0f ? 1f : -1f;
            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    var p = new Vector2(x + 0.5f, (N - 1) - y + 0.5f);
                    // The smallest signed edge distance is positive inside, and a pixel centre on
                    // an edge gets 0.5 coverage.
                    float d = Mathf.Min(EdgeIn(p, a, b, sign), Mathf.Min(EdgeIn(p, b, c, sign), EdgeIn(p, c, a, sign)));
                    float cover = Mathf.Clamp01(d + 0.5f);
                    if (cover > 0f)
                        Blend(px, y * N + x, col, cover);
                }
            }
        }

        static float EdgeIn(Vector2 p, Vector2 a, Vector2 b, float sign)
        {
            Vector2 e = b - a;
            // Signed distance from p to the line through a and b, with the length guarded so a
            // degenerate edge does not divide by zero.
            return sign * Cross(e, p - a) / Mathf.Max(0.0001f, e.magnitude);
        }

        static float Cross(Vector2 u, Vector2 v) { return u.x * v.y - u.y * v.x; }

        static float SegDist(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 e = b - a;
            // Projects p onto the segment and clamps t to the ends, so points beyond an end
            // measure to the endpoint.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, e) / Mathf.Max(0.0001f, e.sqrMagnitude));
            return Vector2.Distance(p, a + e * t);
        }

        /// <summary>
        /// Standard "over" compositing of a straight-alpha colour scaled by coverage; for example,
        /// black at 0.55 over an opaque pixel gives oa = 0.55 + 1 x 0.45 = 1.
        /// </summary>
        static void Blend(Color[] px, int i, Color col, float cover)
        {
            float a = col.a * cover;
            Color d = px[i];
            float oa = a + d.a * (1f - a);
            // Skips pixels that stay fully transparent, avoiding a divide by near zero.
            if (oa <= 0.0001f)
                return;
            px[i] = new Color(
                (col.r * a + d.r * d.a * (1f - a)) / oa,
                (col.g * a + d.g * d.a * (1f - a)) / oa,
                (col.b * a + d.b * d.a * (1f - a)) / oa,
                oa);
        }

        /// <summary>
        /// Three quadratic Bézier segments, where anchors at even indices are the ends and the odd
        /// ones are control points.
        /// </summary>
        static Vector2[] Wave()
        {
            var pts = new List<Vector2>();
            var anchors = new Vector2[] { new Vector2(10, 34), new Vector2(18, 24), new Vector2(26, 34), new Vector2(34, 44), new Vector2(42, 34), new Vector2(50, 24), new Vector2(58, 34) };
            for (int seg = 0; seg < 3; seg++)
            {
                Vector2 a = anchors[seg * 2], c = anchors[seg * 2 + 1], b = anchors[seg * 2 + 2];
                // Later segments start at i = 1 so the shared joint is not added twice, giving 13
                // + 12 + 12 = 37 points.
                for (int i = seg == 0 ? 0 : 1; i <= 12; i++)
                {
                    float t = i / 12f;
                    pts.Add((1 - t) * (1 - t) * a + 2 * (1 - t) * t * c + t * t * b);
                }
            }
            return pts.ToArray();
        }

        static Vector2[] Arc(Vector2 c, float r, float fromDeg, float toDeg, int steps)
        {
            // steps + 1 points from fromDeg to toDeg; the undo arc sweeps 287.8 degrees in 41
            // points.
            var pts = new Vector2[steps + 1];
            for (int i = 0; i <= steps; i++)
            {
                float ang = Mathf.Lerp(fromDeg, toDeg, i / (float)steps) * Mathf.Deg2Rad;
                pts[i] = new Vector2(c.x + r * Mathf.Cos(ang), c.y + r * Mathf.Sin(ang));
            }
            return pts;
        }

        /// <summary>Strokes for 1, 2, 4 or 8, scaled by s and offset to "at"; null for any other number.</summary>
        static List<Vector2[]> Digit(int n, Vector2 at, float s)
        {
            // Glyphs sit in a cell about 10 wide and 16 tall with y down, and at (51, 46) with s =
            // 1 they land in the lower-right corner.
            var r = new List<Vector2[]>();
            if (n == 1)
                r.Add(new[] { new Vector2(2, 4.5f), new Vector2(6.5f, 1), new Vector2(6.5f, 15.5f) });
            else if (n == 2)
            {
                // Top curve of the 2, 17 points from 190 to 390 degrees, followed by the diagonal
                // to the base and the base line.
                var pts = new List<Vector2>(Arc(new Vector2(5, 5), 4f, 190f, 390f, 16));
                pts.Add(new Vector2(1, 15.5f));
                pts.Add(new Vector2(9.5f, 15.5f));
                r.Add(pts.ToArray());
            }
            else if (n == 4)
                r.Add(new[] { new Vector2(7.5f, 15.5f), new Vector2(7.5f, 1), new Vector2(0.8f, 11), new Vector2(9.8f, 11) });
            else if (n == 8)
            {
                r.Add(Arc(new Vector2(5, 4.4f), 3.6f, 0f, 360f, 20));
                r.Add(Arc(new Vector2(5, 11.4f), 4.3f, 0f, 360f, 22));
            }
            else
                return null;
            // Offsets each point in place on arrays that were built new in this call.
            foreach (var pts in r)
            {
                for (int i = 0; i < pts.Length; i++)
                    pts[i] = at + pts[i] * s;
            }
            return r;
        }
    }
}
