/*
 * Draws a 128×128 RGBA dial by compositing per-pixel layers that are mostly computed ahead of
 * time. Build fills static float arrays once: coverage, rim colour, face terms, spoke factor, ring
 * halo and markers, gnomon and sun body, each averaged from 4×4 sub-samples. It runs on a pool
 * thread via BuildAsync, or inline inside Paint. Paint turns the day fraction and sunrise/sunset
 * fractions into hour angle, declination and altitude. When the rise/set dial angles change, it
 * calls BuildSeason to redo the night mask, horizon glyphs and stars, then blends all layers into
 * the byte buffer.
 */
using System;
using System.Threading;

namespace CalvaTec
{
    // The Skyforge compass dial.
    //
    // Procedural, built once per process on a background thread; thereafter
    // Paint() is per-pixel compositing of the cached layers.
    //
    // Layered bottom-up: iron rim with lip and 12 rivets, face with 15-deg
    // spokes, ring with sun-path markers, horizon rise/set glyphs, starfield,
    // sun shadow bar, halo, gnomon, sun body.
    internal static class SkyforgeDial
    {
        /// <summary>
        /// N is the grid width and height; SS sub-samples per axis, giving 16 samples per pixel,
        /// which sumN = 1/16 in Build depends on.
        /// </summary>
        internal const int N = 128, SS = 4;
        /// <summary>
        /// 128 × PX = 2.24 = 2 × E, so pixel centres tile the square [-E, E] exactly; SPX is the
        /// sub-sample pitch and the usual anti-alias ramp width.
        /// </summary>
        private const double E = 1.12, PX = 0.0175, SPX = PX/SS;
        /// <summary>
        /// Radii are measured from the dial origin; spokes, markers, stars and the sun body radiate
        /// from the hub at (0, -OY) instead.
        /// </summary>
        private const double R_RING = 0.78, R_RIM_IN = 0.93, OY = 0.18, ORB_R = 0.075;
        private const double GLOW = 1.35, RING_HW = 0.012;
        /// <summary>
        /// Used as the latitude in radians by DialAngle and the altitude formula in Paint.
        /// </summary>
        private const double LAT = 0.8527678725244294;
        /// <summary>
        /// GNOMON turns sun altitude into shadow length (GNOMON / tan alt); SHADOW_MIN is that
        /// length's lower clamp.
        /// </summary>
        private const double GNOMON = 0.36705882352941177;
        private const double SHADOW_MIN = 0.27529411764705886;
        private const int STARS = 160;

        private static readonly Rgb Glow = new Rgb(0.8,0.92,1), White = new Rgb(1,1,1);
        private static readonly Rgb Line = new Rgb(0.07,0.11,0.21), Shadow = new Rgb(0.02,0.03,0.07);
        private static readonly Rgb Star = new Rgb(0.92,0.96,1);
        private static readonly Rgb FaceDay = new Rgb(0.26,0.38,0.58), FaceNight = new Rgb(0.09,0.13,0.23);
        private static readonly Rgb Iron = new Rgb(0.13,0.14,0.17), Lip = new Rgb(0.45,0.55,0.7);
        private static readonly Rgb Rivet = new Rgb(0.62,0.68,0.78), RivetShade = new Rgb(0.2,0.22,0.27);
        private static readonly Rgb Gnomon = new Rgb(0.84,0.92,1), GnomonShade = new Rgb(0.5,0.62,0.82);
        private static readonly Rgb Gold = new Rgb(1.0,0.88,0.6);

        /// <summary>
        /// Channels are not capped at 1: Paint lerps toward (1.9, 1.5, 0.9), and Lerp does not
        /// clamp t, so clamping happens only at the end of Paint.
        /// </summary>
        private struct Rgb
        {
            public double R, G, B;
            public Rgb(double r,double g,double b){R=r;G=g;B=b;}
            public static Rgb Lerp(Rgb a, Rgb b, double t)
            { return new Rgb(a.R+(b.R-a.R)*t, a.G+(b.G-a.G)*t, a.B+(b.B-a.B)*t); }
        }
        /// <summary>
        /// Row-major N×N layers indexed j*N + i. Each *K array is a transmittance (how much of the
        /// colour beneath survives), and the matching R/G/B arrays are premultiplied colour added
        /// on top.
        /// </summary>
        private static float[] s_a, s_rimR, s_rimG, s_rimB, s_faceT, s_faceTO, s_inner, s_linK, s_halo;
        private static float[] s_ovK, s_ovR, s_ovG, s_ovB, s_gnK, s_gnR, s_gnG, s_gnB;
        private static float[] s_orbG, s_orbCore, s_orbIn;
        // Per-pixel position cache used by the season pass.
        private static float[] s_rx, s_ry, s_pa;
        /// <summary>
        /// Horizon glyph layer, star intensity and the 0/1 night mask; BuildSeason rewrites these,
        /// while Build only allocates them.
        /// </summary>
        private static float[] s_hzK, s_hzR, s_hzG, s_hzB;
        private static float[] s_star, s_night;
        /// <summary>
        /// Angles BuildSeason last ran with; Paint compares them exactly to decide whether to
        /// rebuild.
        /// </summary>
        private static double s_seasonRise = -1, s_seasonSet = -1;
        /// <summary>
        /// Three uniform [0,1) draws per star (angle, radial position, size) drawn once at the end
        /// of Build and reused by every season rebuild.
        /// </summary>
        private static double[] s_starU, s_starV, s_starW;
        /// <summary>
        /// Set only after Build returns, so Paint's unlocked read sees fully filled arrays.
        /// </summary>
        private static volatile bool s_ready;
        /// <summary>
        /// 0/1 flag flipped by Interlocked; it is never reset, so later BuildAsync calls do nothing
        /// even after a failed build.
        /// </summary>
        private static int s_building;
        private static readonly object s_buildLock = new object();
        /// <summary>
        /// On failure s_ready stays false, so the next Paint runs Build inline under the lock.
        /// </summary>
        internal static volatile string BuildError;
        /// <summary>
        /// Mean and peak deviation of the two noise sums. The 0/1 defaults make Fbm return raw
        /// values while NoiseStats measures them.
        /// </summary>
        private static double s_fineMean, s_fineMax = 1, s_stoneMean, s_stoneMax = 1;

        internal static bool Ready { get { return s_ready; } }

        internal static void BuildAsync()
        {
            // Exchange returns the old value, so only the first caller gets past here and queues
            // the work.
            if (Interlocked.Exchange(ref s_building, 1) != 0) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                // Same lock and double check as Paint, so Build runs once even if Paint built the
                // arrays inline first.
                try { lock (s_buildLock) { if (!s_ready) { Build(); s_ready = true; } } }
                catch (Exception e) { BuildError = e.Message; }
            });
        }

        // ------------------------------------------------------------------
        // Build (background thread, once)
        // ------------------------------------------------------------------
        private static void Build()
        {
            int n16 = N * N;
            s_a = new float[n16]; s_rimR = new float[n16]; s_rimG = new float[n16]; s_rimB = new float[n16];
            s_faceT = new float[n16]; s_faceTO = new float[n16]; s_inner = new float[n16]; s_linK = new float[n16];
            s_halo = new float[n16];
            s_ovK = new float[n16]; s_ovR = new float[n16]; s_ovG = new float[n16]; s_ovB = new float[n16];
            s_gnK = new float[n16]; s_gnR = new float[n16]; s_gnG = new float[n16]; s_gnB = new float[n16];
            s_orbG = new float[n16]; s_orbCore = new float[n16]; s_orbIn = new float[n16];
            s_rx = new float[n16]; s_ry = new float[n16]; s_pa = new float[n16];
            s_hzK = new float[n16]; s_hzR = new float[n16]; s_hzG = new float[n16]; s_hzB = new float[n16];
            s_star = new float[n16]; s_night = new float[n16];
            // Must precede the pixel loop, because Fbm divides by the statistics this computes.
            NoiseStats();

            // 19 spokes, one per hour angle step of 15 deg.
            var spokeAng = new double[19];
            var spokeLen = new double[19];
            // k runs from −9 to 9, which is hour angles −135° to +135°. spokeLen is the
            // hub-to-ring distance along each dial angle.
            for (int k = -9; k <= 9; k++)
            {
                // DialAngle(0) = 0 and DialAngle(±90°) = atan2(±sin LAT, 0) = ±90°, so only the
                // in-between hours are squeezed by latitude.
                spokeAng[k + 9] = DialAngle(k * 15.0 * Math.PI / 180);
                spokeLen[k + 9] = RayToCircle(spokeAng[k + 9], R_RING);
            }

            // 17 rod markers along the ring, every third one major.
            var markX = new double[17]; var markY = new double[17];
            var dirX = new double[17]; var dirY = new double[17];
            var markLen = new double[17]; var hw = new double[17];
            // k from −8 to 8 covers −120° to +120°. In C#, −6 % 3 and −3 % 3 are 0, so the majors
            // are k = −6, −3, 0, 3, 6.
            for (int k = -8; k <= 8; k++)
            {
                double a = DialAngle(k * 15.0 * Math.PI / 180);
                bool major = (k % 3) == 0;
                // Each marker starts where the hub ray meets radius 0.81 and ends at 0.865 (major)
                // or 0.84 (minor).
                double rb = RayToCircle(a, 0.81), rt = RayToCircle(a, 0.81 + (major ? 0.055 : 0.030));
                dirX[k + 8] = Math.Sin(a); dirY[k + 8] = Math.Cos(a);
                markX[k + 8] = rb * dirX[k + 8]; markY[k + 8] = -OY + rb * dirY[k + 8];
                // Half-width is 3 or 1.5 sub-sample pitches, about 0.013 or 0.0066.
                markLen[k + 8] = rt - rb; hw[k + 8] = (major ? 3.0 : 1.5) * SPX;
            }

            // σ√2 for σ ≈ 0.014; dividing by it turns erf differences into a Gaussian blur of each
            // marker rectangle.
            double erfDen = 0.014000000000000002 * Math.Sqrt(2.0);
            Rgb glowA = Rgb.Lerp(Glow, White, 0.40), glowB = Rgb.Lerp(Glow, White, 0.35);
            // The gnomon runs from the hub (rsy = 0) to rsy = 0.96.
            double gnomonTop = 0.96;
            double sumN = 1.0/16;

            for (int j = 0; j < N; j++)
            for (int i = 0; i < N; i++)
            {
                // Pixel centre in dial units: i = 0 gives −1.11125, and i = 127 gives +1.11125.
                double x = (i + 0.5) * PX - E, y = (j + 0.5) * PX - E;
                int id = j * N + i;
                s_rx[id] = (float)x; s_ry[id] = (float)(y + OY);
                s_pa[id] = (float)Math.Atan2(x, y + OY);
                // Neutral transmittance of 1 is set before the skip below, so pixels outside the
                // disk pass colour through unchanged in Paint.
                s_linK[id] = 1f; s_ovK[id] = 1f; s_gnK[id] = 1f; s_hzK[id] = 1f;
                // 1.0175 is the rim radius plus one pixel; beyond that no sub-sample can get
                // coverage.
                if (Math.Sqrt(x * x + y * y) > 1.0175) continue;
                double A = 0, rimR = 0, rimG = 0, rimB = 0;
                double cfT = 0, cfTO = 0, inner = 0, linK = 0, halo = 0;
                double ovK = 0, ovR = 0, ovG = 0, ovB = 0, gnK = 0, gnR = 0, gnG = 0, gnB = 0;
                double orbG = 0, orbCore = 0, orbIn = 0;
                for (int ky = 0; ky < SS; ky++)
                for (int kx = 0; kx < SS; kx++)
                {
                    double off = (i + (kx + 0.5) / SS) * PX - E;
                    double offY = (j + (ky + 0.5) / SS) * PX - E;
                    // i2s is the distance from the dial origin; rs and (rsx, rsy) are relative to
                    // the hub.
                    double i2s = Math.Sqrt(off * off + offY * offY);
                    double rsx = off, rsy = offY + OY;
                    double rs = Math.Sqrt(rsx * rsx + rsy * rsy);
                    // Disk coverage of radius 1. Cov(0) = 0.5, and one half SPX inside gives 1,
                    // one half SPX outside gives 0.
                    double cov = Cov(i2s - 1.0, SPX);
                    A += cov;

                    // ---------- 1. rim ring: iron + lip + 12 rivets ----------
                    double jit = Fbm(off, offY, true);
                    double gra = Fbm(off, offY, false);
                    // Annulus mask between R_RIM_IN and the outer edge.
                    double rOut = cov * (1 - Cov(i2s - R_RIM_IN, SPX));
                    // Brightness is ±10 % fine jitter times a diagonal gradient (−x + y) that
                    // SmoothStep fades in across the rim, so one side of the rim reads lighter.
                    double iv = (1 + 0.10*jit) * (1 + 0.35 * ((-off + offY)/1.4) * SmoothStep(R_RIM_IN, 1, i2s)) * rOut;
                    double cr = Iron.R * iv, cg = Iron.G * iv, cb = Iron.B * iv;
                    // A thin lip ring at radius 0.942, 0.01 half-width, blended at 35 %.
                    double m = Cov(Math.Abs(i2s - 0.942) - 0.01, SPX) * 0.35;
                    Mix(ref cr, ref cg, ref cb, Lip, m);
                    if (i2s > 0.92)
                    for (int t = 0; t < 12; t++)
                    {
                        // Rivets sit at 15°, 45°, …, 345° on radius 0.965 with radius 0.022.
                        // Samples more than 0.05 outside a rivet skip it.
                        double tk = (t * 30 + 15) * Math.PI / 180;
                        double cx = 0.965 * Math.Sin(tk), cyy = 0.965 * Math.Cos(tk);
                        double d = Math.Sqrt((off - cx) * (off - cx) + (offY - cyy) * (offY - cyy)) - 0.022;
                        if (d > 0.05) continue;
                        m = Cov(d, SPX);
                        Mix(ref cr, ref cg, ref cb, Rivet, m);
                        // The sign of `up` picks one side of a diagonal through the rivet centre.
                        // The shade covers that half of a slightly smaller disc (d + 0.01);
                        // Sign(0) gives half strength.
                        double up = off - cx - (offY - cyy);
                        m = Cov(d + 0.01, SPX) * (0.5 + 0.5 * Math.Sign(up)) * 0.6;
                        Mix(ref cr, ref cg, ref cb, RivetShade, m);
                    }
                    // Rim is weighted by (1 − face), so rim and face split the disk with no
                    // overlap.
                    double face = Cov(i2s - R_RIM_IN, SPX);
                    rimR += cr * (1 - face); rimG += cg * (1 - face); rimB += cb * (1 - face);

                    // ---------- 2. face base + 15-deg spokes ----------
                    double band = 1 + 0.10 * gra + Math.Sin(Math.Atan2(off, offY) * 180 + jit * 6) * 0.05;
                    // Vignette: 0.295 at the hub, falling off with scale 0.45. It is kept
                    // separately in s_faceTO so Paint can tint it with sunBlend.
                    double vig = Math.Exp(-rs / 0.45) * 0.295;
                    cfT += face * band; cfTO += face * band * vig;
                    // Coverage inside radius 0.768 (ring minus RING_HW); spokes and the sun shadow
                    // are confined to it.
                    double st = Cov(i2s - 0.768, SPX);
                    inner += st;
                    double spoke = 1;
                    if (st > 0)
                    {
                        // lenC·sin(da) approximates the perpendicular distance to a spoke, so
                        // spokes more than 0.03 away, or more than 1.4 rad off in angle, skip the
                        // exact SegDist.
                        double soft = 0, hardN = 0, idAng = Math.Atan2(rsx, rsy), lenC = Math.Max(rs - 0.1, 0);
                        for (int k = 0; k < 19; k++)
                        {
                            double ra = spokeAng[k];
                            // IEEERemainder wraps the difference into [−π, π] before taking its
                            // magnitude.
                            double da = Math.Abs(Math.IEEERemainder(idAng - ra, 2 * Math.PI));
                            if (da > 1.4 || lenC * Math.Sin(da) > 0.03) continue;
                            double sa = Math.Sin(ra), ca = Math.Cos(ra);
                            double d = SegDist(off, offY, 0.12 * sa, -OY + 0.12 * ca, spokeLen[k] * sa, -OY + spokeLen[k] * ca);
                            // Indices 0, 3, …, 18 are hour angles −135°, −90°, …, +135°, so every
                            // 45° spoke is heavy (0.0075 half-width, 80 % dark); the rest are
                            // light (0.0045, 55 %).
                            if (k % 3 == 0) hardN += Cov(d - 0.0075, SPX);
                            else soft += Cov(d - 0.0045, SPX);
                        }
                        // Sums are capped at 1 so crossing spokes near the hub do not over-darken.
                        spoke = (1 - Math.Min(soft, 1) * st * 0.55) * (1 - Math.Min(hardN, 1) * st * 0.8);
                    }
                    linK += spoke;

                    // ---------- 3. ring band ----------
                    double dr = Math.Abs(i2s - R_RING);
                    // Halo falls off exponentially from the ring with scale 0.0409. Paint scales
                    // it by glowV.
                    halo += Math.Exp(-dr / 0.0409) * cov;
                    // lT/lr/lg/lb start as an empty overlay (fully transmissive, no colour) and
                    // Over stacks layers onto it.
                    double lT = 1, lr = 0, lg = 0, lb = 0;
                    Over(ref lT, ref lr, ref lg, ref lb, glowA, Cov(dr - RING_HW, SPX));

                    // ---------- 3b. sun-path markers ----------
                    if (i2s > 0.72 && i2s < 0.95)
                    {
                        double onRing = 0, rho = 0;
                        for (int k = 0; k < 17; k++)
                        {
                            double dx = off - markX[k], dz = offY - markY[k];
                            // `along` runs from marker base to tip; `perp` is across it. Samples
                            // more than 0.06 outside the rectangle are skipped.
                            double along = dx * dirX[k] + dz * dirY[k], perp = dx * dirY[k] - dz * dirX[k];
                            if (along < -0.06 || along > markLen[k] + 0.06 || Math.Abs(perp) > 0.07) continue;
                            // A box distance (largest of the overshoots past each edge) gives the
                            // hard marker coverage.
                            onRing += Cov(Math.Max(Math.Max(-along, along - markLen[k]), Math.Abs(perp) - hw[k]), SPX);
                            // Separable Gaussian-blurred box. Deep inside a wide box each erf
                            // nears ±1, so 0.25 × (1 + 1) × (1 − (−1)) = 1.
                            rho += 0.25 * (Erf((hw[k] - perp) / erfDen) + Erf((hw[k] + perp) / erfDen))
                                 * (Erf(along / erfDen) - Erf((along - markLen[k]) / erfDen));
                        }
                        double g = Math.Min(rho, 1) * 0.22 * GLOW;
                        lr += Glow.R * g; lg += Glow.G * g; lb += Glow.B * g;
                        // The hard marker body goes over its glow, which was added as pure
                        // emission.
                        Over(ref lT, ref lr, ref lg, ref lb, glowB, Math.Min(onRing, 1));
                    }
                    ovK += lT; ovR += lr; ovG += lg; ovB += lb;

                    // ---------- 4. gnomon ----------
                    lT = 1; lr = 0; lg = 0; lb = 0;
                    if (Math.Abs(rsx) < 0.25)
                    {
                        // foot is coverage between rsy = 0 and gnomonTop. body narrows it to 0.02
                        // half-width. The glow decays with scale 0.03 past the edges.
                        double foot = Cov(Math.Max(rsy - gnomonTop, -rsy), SPX);
                        double body = foot * Cov(Math.Abs(rsx) - 0.02, SPX);
                        double g = Math.Exp(-Math.Max(Math.Abs(rsx) - 0.02, 0) / 0.03) * foot * 0.35 * GLOW;
                        lr += Glow.R * g; lg += Glow.G * g; lb += Glow.B * g;
                        Over(ref lT, ref lr, ref lg, ref lb, Gnomon, body);
                        // The side with rsx < −0.006 gets a 60 % white highlight, and rsx > 0.008
                        // gets a 50 % shade. The middle band keeps the plain gnomon colour.
                        Over(ref lT, ref lr, ref lg, ref lb, White, body * (rsx < -0.006 ? 0.6 : 0));
                        Over(ref lT, ref lr, ref lg, ref lb, GnomonShade, body * (rsx > 0.008 ? 0.5 : 0));
                    }
                    gnK += lT; gnR += lr; gnG += lg; gnB += lb;

                    // ---------- 5. sun body: soft dot + glow ----------
                    orbG += Math.Exp(-rs / 0.1305) * 0.5 * GLOW;
                    orbCore += Cov(rs - ORB_R, SPX);
                    orbIn += Cov(rs - 0.04125, SPX) * 0.85;
                }
                // Stored as float averages of the 16 sub-samples.
                s_a[id] = (float)(A * sumN); s_rimR[id] = (float)(rimR * sumN); s_rimG[id] = (float)(rimG * sumN);
                s_rimB[id] = (float)(rimB * sumN); s_faceT[id] = (float)(cfT * sumN); s_faceTO[id] = (float)(cfTO * sumN);
                s_inner[id] = (float)(inner * sumN); s_linK[id] = (float)(linK * sumN); s_halo[id] = (float)(halo * sumN);
                s_ovK[id] = (float)(ovK * sumN); s_ovR[id] = (float)(ovR * sumN); s_ovG[id] = (float)(ovG * sumN); s_ovB[id] = (float)(ovB * sumN);
                s_gnK[id] = (float)(gnK * sumN); s_gnR[id] = (float)(gnR * sumN); s_gnG[id] = (float)(gnG * sumN); s_gnB[id] = (float)(gnB * sumN);
                s_orbG[id] = (float)(orbG * sumN); s_orbCore[id] = (float)(orbCore * sumN); s_orbIn[id] = (float)(orbIn * sumN);
            }

            s_starU = new double[STARS]; s_starV = new double[STARS]; s_starW = new double[STARS];
            // Fixed non-zero seed, so the star layout is identical every run.
            uint seed = 1010;
            for (int k = 0; k < STARS; k++)
            {
                s_starU[k] = Rand(ref seed); s_starV[k] = Rand(ref seed); s_starW[k] = Rand(ref seed);
            }
        }

        // Season pass: night mask, horizon rise/set glyphs and the starfield,
        // rebuilt whenever the rise/set angles change.
        private static void BuildSeason(double riseAng, double setAng)
        {
            // Recorded first so a later Paint with the same angles skips the rebuild.
            s_seasonRise = riseAng; s_seasonSet = setAng;
            // Night arc length, from set round to rise. For rise = −1.5 and set = 1.5 it is
            // Mod2Pi(−3) ≈ 3.283, so pa = π is night (1.64 < 3.283) and pa = 0 is day (4.78).
            double arc = Mod2Pi(riseAng - setAng);
            double[] rAng = { riseAng, setAng };
            double[] bx = new double[2], by = new double[2], cs = new double[2], ss = new double[2];
            for (int k = 0; k < 2; k++)
            {
                // cs holds the sine and ss the cosine, matching the (sin a, cos a) direction
                // convention.
                cs[k] = Math.Sin(rAng[k]); ss[k] = Math.Cos(rAng[k]);
                double rn = RayToCircle(rAng[k], R_RING);
                // End point where the rise/set ray from the hub meets the ring.
                bx[k] = rn * cs[k]; by[k] = -OY + rn * ss[k];
            }
            for (int id = 0; id < N * N; id++)
            {
                s_star[id] = 0;
                s_night[id] = Mod2Pi(s_pa[id] - setAng) < arc ? 1 : 0;
                s_hzK[id] = 1; s_hzR[id] = 0; s_hzG[id] = 0; s_hzB[id] = 0;
                // Pixels with no disk coverage keep cleared horizon values and a possibly set
                // night flag, which Paint never reads.
                if (s_a[id] <= 0) continue;
                // Convert back from hub-relative to dial-origin coordinates.
                double rx = s_rx[id], ry = s_ry[id] - OY;
                // Coarse distance to the nearest line, or to 0.1 around an end bead. Pixels beyond
                // 0.22 skip the 2×2 evaluation and get no glyph or glow.
                double d = 9;
                for (int k = 0; k < 2; k++)
                {
                    d = Math.Min(d, SegDist(rx, ry, 0.13 * cs[k], -OY + 0.13 * ss[k], bx[k], by[k]));
                    d = Math.Min(d, Math.Sqrt((rx - bx[k])*(rx - bx[k]) + (ry - by[k])*(ry - by[k])) - 0.1);
                }
                if (d > 0.22) continue;
                double hK = 0, hR = 0, hG = 0, hB = 0;
                for (int sy = 0; sy < 2; sy++)
                for (int sx = 0; sx < 2; sx++)
                {
                    // 2×2 sub-samples at ±PX/4 around the pixel centre, averaged by × 0.25 below.
                    double tx = rx + ((sx + 0.5) / 2 - 0.5) * PX, ty = ry + ((sy + 0.5) / 2 - 0.5) * PX;
                    // The line is masked to inside radius 0.768; 0.00875 is half a pixel, a softer
                    // ramp than SPX.
                    double inside = Cov(Math.Sqrt(tx * tx + ty * ty) - 0.768, 0.00875);
                    double lT = 1, lr = 0, lg = 0, lb = 0;
                    for (int k = 0; k < 2; k++)
                    {
                        // Line from 0.13 out from the hub to the ring, with half-width 0.0055 at
                        // 80 % and a glow of scale 0.028. The bead is a white disc of radius 0.022
                        // at the ring end with its own glow.
                        double sd = SegDist(tx, ty, 0.13 * cs[k], -OY + 0.13 * ss[k], bx[k], by[k]);
                        Over(ref lT, ref lr, ref lg, ref lb, Glow, Cov(sd - 0.0055, 0.00875) * inside * 0.8);
                        double g = Math.Exp(-sd / 0.028) * inside * 0.14 * GLOW;
                        lr += Glow.R * g; lg += Glow.G * g; lb += Glow.B * g;
                        double bd = Math.Sqrt((tx - bx[k]) * (tx - bx[k]) + (ty - by[k]) * (ty - by[k]));
                        Over(ref lT, ref lr, ref lg, ref lb, White, Cov(bd - 0.022, 0.00875));
                        g = Math.Exp(-bd / 0.05) * 0.5 * GLOW;
                        lr += Glow.R * g; lg += Glow.G * g; lb += Glow.B * g;
                    }
                    hK += lT; hR += lr; hG += lg; hB += lb;
                }
                s_hzK[id] = (float)(hK * 0.25); s_hzR[id] = (float)(hR * 0.25);
                s_hzG[id] = (float)(hG * 0.25); s_hzB[id] = (float)(hB * 0.25);
            }

            // ----- starfield: only in the night arc, away from its edges
            for (int k = 0; k < STARS; k++)
            {
                // Maps u in [0,1) to an angle in [0, 2π).
                double bas = Math.PI + (s_starU[k] - 0.5) * 2 * Math.PI;
                double bh = Mod2Pi(bas - setAng);
                // Keeps stars at least 0.05 rad inside the night arc.
                if (bh > arc - 0.05 || bh < 0.05) continue;
                // Radial distance from the hub runs from 0.22 (v = 0) up toward 0.08 short of the
                // ring.
                double bLen = 0.22 + s_starV[k] * (RayToCircle(bas, R_RING) - 0.30);
                double bx0 = bLen * Math.Sin(bas), bz = -OY + bLen * Math.Cos(bas);
                // Width runs from 0.008 to 0.020 and amplitude from 0.575 to 1.15, both driven by
                // the same draw, so bigger stars are brighter.
                double w = 0.008 + RING_HW * s_starW[k];
                double bAmp = (0.5 + 0.5 * s_starW[k]) * 1.15;
                // Inverse of the pixel mapping over ±3w, clamped to the grid; 127 is N − 1.
                int i0 = Math.Max(0, (int)((bx0 - 3 * w + E) / PX)), i1 = Math.Min(127, (int)((bx0 + 3 * w + E) / PX));
                int j0 = Math.Max(0, (int)((bz - 3 * w + E) / PX)), j1 = Math.Min(127, (int)((bz + 3 * w + E) / PX));
                for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
                {
                    double sum = 0;
                    for (int ky = 0; ky < SS; ky++)
                    for (int kx = 0; kx < SS; kx++)
                    {
                        double sxx = (i + (kx + 0.5)/SS) * PX - E - bx0;
                        double syy = (j + (ky + 0.5)/SS) * PX - E - bz;
                        sum += Math.Exp(-(sxx * sxx + syy * syy) / (w * w));
                    }
                    // Overlapping stars add; the sum is capped at 1 and masked to night
                    // afterwards.
                    s_star[j * N + i] += (float)(sum/16 * bAmp);
                }
            }
            for (int id = 0; id < N * N; id++)
                s_star[id] = Math.Min(s_star[id], 1f) * s_night[id];
        }

        // ------------------------------------------------------------------
        // Paint — per frame, single-threaded, RGBA32.
        // ------------------------------------------------------------------

        internal static double DialAngle(double H)
        {
            // Horizontal-sundial hour-line angle, tan θ = sin(LAT)·tan(H). Atan2 keeps the
            // quadrant, so |H| > 90° maps past ±90°.
            return Math.Atan2(Math.Sin(LAT) * Math.Sin(H), Math.Cos(H));
        }

        /// <summary>
        /// frac, sunrise and sunset are fractions of a day (scaled by 360 and 2π below). rgba must
        /// hold N·N·4 bytes; it gets straight-alpha RGBA, row-major.
        /// </summary>
        internal static void Paint(double frac, double sunrise, double sunset, byte[] rgba)
        {
            // If the background build has not finished, Paint waits for it, or runs the build
            // inline here, so the first frame has data to composite.
            if (!s_ready) lock (s_buildLock) { if (!s_ready) { Build(); s_ready = true; } }
            double noon = (sunrise + sunset) * 0.5;
            // For sunrise 0.25 and sunset 0.75 this is 0.25 × 2π = π/2.
            double hBite = Clamp((sunset - sunrise)*0.5, 0.01, 0.49) * Math.PI * 2; // day arc half-width in radians
            // Solves cos H0 = −tan(LAT)·tan(dec) for the declination; hBite = π/2 gives dec = 0.
            double dec = Math.Atan(-Math.Cos(hBite) / Math.Tan(LAT));
            // Hour angle wrapped to (−180°, 180°]; frac 0.375 with noon 0.5 gives −45°.
            double dhRad = DeltaAngle((frac - noon) * 360) * Math.PI/180;
            bool isDay = Math.Abs(dhRad) < hBite;
            // Standard solar altitude from latitude, declination and hour angle; the clamp keeps
            // Asin in its domain.
            double sinAlt = Math.Sin(LAT) * Math.Sin(dec) + Math.Cos(LAT) * Math.Cos(dec) * Math.Cos(dhRad);
            double alt = Math.Asin(Clamp(sinAlt, -1, 1));
            double altitude = alt * 180 / Math.PI;
            double riseAng = DialAngle(-hBite), setAng = DialAngle(hBite);
            // Exact double comparison, so any change in sunrise or sunset redoes the season
            // layers.
            if (riseAng != s_seasonRise || setAng != s_seasonSet) BuildSeason(riseAng, setAng);

            // Twilight factor: 0 at −6° altitude, 1 at +3°. At −1.5° it gives Smooth01(0.5) = 0.5.
            double tt = Smooth01((altitude + 6) / 9);
            Rgb face = Rgb.Lerp(FaceNight, FaceDay, tt);
            // Warm tint rises with altitude to at most 0.10 from 35° up; it feeds the vignette and
            // sun glow colours.
            double dawn = Smooth01(altitude / 35) * 0.10 * tt;
            Rgb sunBlend = Rgb.Lerp(White, new Rgb(1.9, 1.5, 0.9), dawn);
            Rgb glowBlend = Rgb.Lerp(Glow, Gold, dawn * 0.8);
            // In full day the night arc is darkened 22 %; halo strength runs from 0.2106 at night
            // to 0.351.
            double nightV = 0.22*tt, glowV = 0.351*(0.6 + 0.4 * tt);
            // Star brightness is 1.10 at tt = 0, falling to 0.242 at tt = 1.
            double ring = (0.22 + R_RING*(1-tt)) * 1.10;
            double sunMul = 0.72 + 0.28 * tt;

            // The shadow fades in over the first 2.5° of altitude, only between sunrise and
            // sunset.
            double shInt = isDay ? Smooth01(altitude / 2.5) : 0;
            double sux = 0, suy = 0, sunLen = 0;
            if (shInt > 0)
            {
                double ca = DialAngle(dhRad);
                sux = Math.Sin(ca); suy = Math.Cos(ca);
                // The altitude floor of 0.02 rad avoids tan(0). Length is kept between SHADOW_MIN
                // and just inside the ring along the shadow's direction.
                sunLen = Clamp(GNOMON / Math.Tan(Math.Max(alt, 0.02)), SHADOW_MIN,
                               RayToCircle(ca, R_RING) - 0.01);
            }

            for (int i = 0; i < N * N; i++)
            {
                int o = i * 4;
                double ov = s_a[i];
                // Pixels outside the disk become fully transparent black.
                if (ov <= 0) { rgba[o] = rgba[o+1] = rgba[o+2] = rgba[o+3] = 0; continue; }
                double invN = 1 - nightV*s_night[i];
                // Face colour multiplies texture plus tinted vignette, is darkened on the night
                // arc, and is added to the rim colour (which is zero inside R_RIM_IN).
                double R = s_rimR[i] + (face.R * invN) * (s_faceT[i] + sunBlend.R * s_faceTO[i]);
                double gr = s_rimG[i] + (face.G * invN) * (s_faceT[i] + sunBlend.G * s_faceTO[i]);
                double b = s_rimB[i] + (face.B * invN) * (s_faceT[i] + sunBlend.B * s_faceTO[i]);
                double lp = s_linK[i];
                R = R * lp + Line.R * (1 - lp); gr = gr * lp + Line.G * (1 - lp); b = b * lp + Line.B * (1 - lp);
                double hp = s_hzK[i];
                R = R * hp + s_hzR[i]; gr = gr * hp + s_hzG[i]; b = b * hp + s_hzB[i];
                // s_inner > 0 keeps the shadow inside the ring.
                if (shInt > 0 && s_inner[i] > 0)
                {
                    double qx = s_rx[i], qy = s_ry[i];
                    double along = qx * sux + qy * suy, perp = Math.Abs(qx * suy - qy * sux);
                    // Shadow half-width widens from 0.03 at the hub to 0.055 at full length.
                    double lenC = 0.03 + 0.025 * Clamp(along/sunLen, 0, 1);
                    // Coverage of the strip from 0.02 to sunLen along the shadow direction, at
                    // most 85 % dark.
                    double shCov = Cov(Math.Max(along - sunLen, 0.02 - along), PX)
                                   * Cov(perp - lenC, PX) * 0.85 * s_inner[i] * shInt;
                    if (shCov > 0) { R = R*(1 - shCov) + Shadow.R*shCov; gr = gr*(1 - shCov) + Shadow.G*shCov; b = b*(1 - shCov) + Shadow.B*shCov; }
                }
                double hv = s_halo[i] * glowV; R += Glow.R*hv; gr += Glow.G*hv; b += Glow.B*hv;
                lp = s_ovK[i];
                R = R * lp + s_ovR[i]; gr = gr * lp + s_ovG[i]; b = b * lp + s_ovB[i];
                double sv = s_star[i] * ring;
                R += Star.R*sv; gr += Star.G*sv; b += Star.B*sv;
                lp = s_gnK[i];
                R = R * lp + s_gnR[i]; gr = gr * lp + s_gnG[i]; b = b * lp + s_gnB[i];
                double oj = s_orbG[i], oc = s_orbCore[i], oi = s_orbIn[i];
                // Sun body: add glow, cover it with a glowBlend disc, then pull the inner disc
                // toward white (1).
                R = ((R + glowBlend.R*oj)*(1-oc) + glowBlend.R*oc) * (1-oi) + oi;
                gr = ((gr + glowBlend.G*oj)*(1-oc) + glowBlend.G*oc) * (1-oi) + oi;
                b = ((b + glowBlend.B*oj)*(1-oc) + glowBlend.B*oc) * (1-oi) + oi;
                // Overall brightness runs from 72 % at night to 100 % in day, then each channel is
                // clamped to [0, 1].
                R = Clamp(R*sunMul, 0, 1); gr = Clamp(gr*sunMul, 0, 1); b = Clamp(b*sunMul, 0, 1);
                // Un-premultiply: straight alpha at the anti-aliased edge.
                if (ov < 1) { R = Math.Min(R/ov, 1); gr = Math.Min(gr/ov, 1); b = Math.Min(b/ov, 1); }
                // +0.5 rounds; the clamps above keep every value within 0 to 255.
                rgba[o]   = (byte)(R * 255 + 0.5);
                rgba[o + 1] = (byte)(gr * 255 + 0.5);
                rgba[o + 2] = (byte)(b * 255 + 0.5);
                rgba[o + 3] = (byte)(ov * 255 + 0.5);
            }
        }

        /// <summary>
        /// k is the running transmittance. m ≤ 0 leaves everything unchanged; callers pass m ≤ 1.
        /// </summary>
        private static void Over(ref double k, ref double r, ref double g, ref double b, Rgb c, double m)
        {
            if (m <= 0) return;
            k = k * (1 - m);
            r = r * (1 - m) + c.R * m; g = g * (1 - m) + c.G * m; b = b * (1 - m) + c.B * m;
        }

        /// <summary>
        /// Same blend as Over but with no transmittance to track, since the rim colour is opaque.
        /// </summary>
        private static void Mix(ref double r, ref double g, ref double b, Rgb c, double m)
        { r = r * (1 - m) + c.R * m; g = g * (1 - m) + c.G * m; b = b * (1 - m) + c.B * m; }

        // Coverage ramp 0.5-d/px.
        private static double Cov(double sd, double px) { return Clamp(0.5 - sd / px, 0, 1); }

        private static double Clamp(double v, double lo, double hi) { return v < lo ? lo : v > hi ? hi : v; }
        /// <summary>
        /// Cubic ease: 0.5 → 0.5 and 0.25 → 0.15625.
        /// </summary>
        private static double Smooth01(double t)
        { t = Clamp(t, 0, 1); return t * t * (3 - 2 * t); }
        private static double SmoothStep(double e0, double e1, double x)
        { return Smooth01((x - e0) / (e1 - e0)); }
        /// <summary>
        /// Result lies in [0, 2π); −3 becomes about 3.283.
        /// </summary>
        private static double Mod2Pi(double a)
        { double c = 2 * Math.PI; a %= c; return a < 0 ? a + c : a; }
        /// <summary>
        /// Degrees into (−180, 180]: 270 → −90, −190 → 170, 180 stays 180.
        /// </summary>
        private static double DeltaAngle(double deg)
        { double d = deg - Math.Floor(deg/360) * 360; if (d > 180) d -= 360; return d; }
        /// <summary>
        /// Distance from the hub (0, −OY) along (sin a, cos a) to the circle of radius R about the
        /// origin. 0.0324 is OY², and must track OY. For a = 0, R = 0.78: b = −0.18, c = −0.576,
        /// giving 0.18 + 0.78 = 0.96.
        /// </summary>
        private static double RayToCircle(double ang, double R)
        { double cos = Math.Cos(ang), b = -OY * cos, c = 0.0324 - R * R; return -b + Math.Sqrt(Math.Max(b*b - c, 0)); }

        private static double SegDist(double x, double y, double x0, double y0, double x1, double y1)
        {
            // Projection onto the segment, clamped to its ends; the 1e-9 stops a zero-length
            // segment dividing by zero.
            double dx = x1 - x0, dy = y1 - y0, t = Clamp(((x - x0) * dx + (y - y0) * dy) / (dx * dx + dy * dy + 1e-9), 0, 1);
            double ex = x - (x0 + t * dx), ey = y - (y0 + t * dy);
            return Math.Sqrt(ex * ex + ey * ey);
        }

        /// <summary>
        /// Odd-symmetric rational approximation of erf. At x = 0, t = 1 and the coefficients sum to
        /// about 1, so it returns about 0.
        /// </summary>
        private static double Erf(double x)
        {
            double sg = x < 0 ? -1 : 1;
            x = Math.Abs(x);
            double t = 1 / (1 + 0.3275911 * x);
            double y = 1 - ((((1.061405429 * t - 1.453152027) * t + 1.421413741) * t - 0.284496736) * t + 0.254829592) * t * Math.Exp(-x * x);
            return sg * y;
        }

        /// <summary>
        /// Xorshift with shifts 13/17/5. A zero state would stay zero. The low 24 bits give [0, 1).
        /// </summary>
        private static double Rand(ref uint s)
        { s ^= s << 13; s ^= s >> 17; s ^= s << 5; return (s & 0xffffff) / 16777216.0; }

        /// <summary>
        /// Fine mode uses 32, 64 and 128 cell octaves; coarse uses 6 to 48. Both weight sets sum to
        /// 1, and the result is centred and scaled by NoiseStats.
        /// </summary>
        private static double Fbm(double x, double y, bool fine)
        {
            double f = fine
                ? 0.40 * VNoise(x, y, 32, 0x6f) + 0.35 * VNoise(x, y, 64, 0x76) + 0.25 * VNoise(x, y, N, 0x7d)
                : 0.50 * VNoise(x, y, 6, 11) + 0.25 * VNoise(x, y, 12, 18) + 0.15 * VNoise(x, y, 24, 25) + 0.10 * VNoise(x, y, 48, 32);
            return fine ? (f - s_fineMean) / s_fineMax : (f - s_stoneMean) / s_stoneMax;
        }

        /// <summary>
        /// Resets the statistics first so the Fbm calls below return raw sums, then samples a
        /// 256×256 grid over [−E, E]; the 1e-6 floor guards the division in Fbm.
        /// </summary>
        private static void NoiseStats()
        {
            // Normalise both noise fields to a zero mean and a unit peak deviation.
            double f = 0, m = 0, win3 = 9, wax3 = -9, win5 = 9, wax5 = -9;
            int count = 0;
            s_fineMean = 0; s_fineMax = 1; s_stoneMean = 0; s_stoneMax = 1;
            for (int j = 0; j < 256; j++)
            for (int i = 0; i < 256; i++)
            {
                double ox = (i + 0.5) / 256 * 2 * E - E, oy = (j + 0.5) / 256 * 2 * E - E;
                double f3 = Fbm(ox, oy, true), m5 = Fbm(ox, oy, false);
                f += f3; m += m5;
                count++;
                win3 = Math.Min(win3, f3); wax3 = Math.Max(wax3, f3);
                win5 = Math.Min(win5, m5); wax5 = Math.Max(wax5, m5);
            }
            s_fineMean = f / count; s_stoneMean = m / count;
            s_fineMax = Math.Max(Math.Max(wax3 - s_fineMean, s_fineMean - win3), 1e-6);
            s_stoneMax = Math.Max(Math.Max(wax5 - s_stoneMean, s_stoneMean - win5), 1e-6);
        }

        private static double VNoise(double x, double y, int cells, int seed)
        {
            // Maps [−E, E] onto [0, cells]; the −0.5 puts lattice values at cell centres.
            double u = (x + E)/(2*E) * cells - 0.5, v = (y + E)/(2*E) * cells - 0.5;
            int i0 = (int)Math.Floor(u), j0 = (int)Math.Floor(v);
            double fu = u - i0, fv = v - j0;
            // Smoothstep fade before the bilinear blend removes creases at cell borders.
            fu = fu * fu * (3 - 2 * fu); fv = fv * fv * (3 - 2 * fv);
            double n00 = Lattice(i0, j0, cells, seed), n10 = Lattice(i0 + 1, j0, cells, seed);
            double n01 = Lattice(i0, j0 + 1, cells, seed), n11 = Lattice(i0 + 1, j0 + 1, cells, seed);
            return (n00 + (n10 - n00)*fu) * (1 - fv) + (n01 + (n11 - n01)*fu) * fv;
        }

        private static double Lattice(int i, int j, int cells, int seed)
        {
            // Indices outside the grid are clamped to its edge, so values stay constant past the
            // border.
            i = i < 0 ? 0 : i >= cells ? cells - 1 : i;
            j = j < 0 ? 0 : j >= cells ? cells - 1 : j;
            // Multiplications wrap on overflow under C#'s default unchecked arithmetic; the 24-bit
            // mask gives [0, 1).
            uint h = (uint)(i * 73856093 ^ j * 19349663 ^ seed * 83492791);
            h ^= h >> 13; h *= 0x5bd1e995; h ^= h >> 15;
            return (h & 0xffffff) / 16777216.0;
        }
    }
}
