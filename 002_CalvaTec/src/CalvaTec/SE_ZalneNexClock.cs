/*
 * A status effect whose icon is a dial image and whose icon text is the game clock as HH:MM. Frac
 * turns server time into a fraction of the current day, and UpdateStatusEffect asks Icon to redraw
 * only when that fraction enters a new quarter-hour step or crosses sunrise or sunset. Icon
 * creates one shared texture, sprite and pixel buffer on first use, then waits for SkyforgeDial to
 * be ready. After that it paints into the buffer with sunrise and sunset from SunTimes, which
 * bisects EnvMan's RescaleDayFraction through reflection. All state is static, so every instance
 * shares one texture.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    /// The status-bar sun clock: its icon is the dial drawn by SkyforgeDial.Paint.
    internal class SE_ZalneNexClock : StatusEffect
    {
        internal const string Name = "SE_ZalneNexClock";

        private static Texture2D s_tex;
        private static Sprite s_sprite;
        private static byte[] s_px;
        private static int s_drawnStep = -1;                 // coarse clock tick of the strip
        private static bool s_drawnDay;
        /// <summary>
        /// Defaults until the first real paint; UpdateStatusEffect compares against these to notice
        /// a day/night flip.
        /// </summary>
        private static float s_rise = 0.15f, s_set = 0.85f;
        private static string[] s_hhmm;                      // HUD tooltips at minute resolution
        private static bool s_warned;
        private static MethodInfo s_rescale;
        /// <summary>
        /// One argument array reused by every reflective call in Cross.
        /// </summary>
        private static readonly object[] s_arg = new object[1];

        /// <summary>
        /// For example, 0 gives "Midnight", 12 gives "Noon", 13 gives "1 PM" and 9 gives "9 AM".
        /// </summary>
        internal static string Label(int h) =>
            h == 0 ? "Midnight" : h == 12 ? "Noon" : h > 12 ? (h - 12) + " PM" : h + " AM";

        internal static SE_ZalneNexClock Make()
        {
            SE_ZalneNexClock s = ScriptableObject.CreateInstance<SE_ZalneNexClock>();
            s.name      = Name;
            s.m_name    = "Sundial";
            s.m_tooltip = "A sundial at Paris's latitude: the shadow shows the time of day, and the time under it is the 24-hour game clock. The two bright lines through the centre are today's sunrise and sunset; the starry band below them is the night, which shrinks in summer and grows in winter.";
            s.m_ttl     = 0f;
            s.m_icon    = Icon(Frac());
            return s;
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            float f = Frac();
            bool day = f >= s_rise && f < s_set;
            // f * 96 splits the day into 96 fifteen-minute steps; for example f = 0.5 is step 48.
            if ((int) (f * 96f) != s_drawnStep || day != s_drawnDay)
                m_icon = Icon(f);
        }

        /// "HH:MM" on the icon itself.
        public override string GetIconText()
        {
            // A day has 1440 minutes; the clamp keeps f = 1.0 on minute 1439. For example f = 0.5
            // gives 720, shown as "12:00".
            int m = Mathf.Clamp((int) (Frac() * 1440f), 0, 1439);
            if (s_hhmm == null) s_hhmm = new string[1440];
            string s = s_hhmm[m];
            if (s == null)
            {
                int h = m / 60, n = m % 60;
                // Digits are built by hand, and the cache means each minute's string is built only
                // once.
                s = new string(new char[] { (char) ('0' + h / 10), (char) ('0' + h % 10), ':', (char) ('0' + n / 10), (char) ('0' + n % 10) });
                s_hhmm[m] = s;
            }
            return s;
        }

        internal static int Hour() => Mathf.Clamp((int) Mathf.Floor(Frac() * 24f), 0, 23);

        internal static float Frac()
        {
            // Falls back to midday when the environment or network is missing or the day length is
            // not positive.
            if (EnvMan.instance == null || ZNet.instance == null || EnvMan.instance.m_dayLengthSec <= 0L) return 0.5f;
            double len = EnvMan.instance.m_dayLengthSec;
            // For example, with len 1800 and time 2250: 2250 % 1800 = 450, and 450 / 1800 = 0.25.
            return Mathf.Clamp01((float) (ZNet.instance.GetTimeSeconds() % len / len));
        }

        /// Today's sunrise and sunset as game day-fractions, found by bisecting
        /// EnvMan.RescaleDayFraction for the points where it reaches 0.25 and 0.75.
        internal static void SunTimes(out float sunrise, out float sunset)
        {
            // Defaults stay in place when EnvMan is absent or the method cannot be found.
            sunrise = 0.15f; sunset = 0.85f;
            try
            {
                if (EnvMan.instance == null) return;
                if (s_rescale == null) s_rescale = AccessTools.Method(typeof(EnvMan), "RescaleDayFraction");
                if (s_rescale == null) return;
                // Bisection raises lo whenever the value is below target, so it finds the crossing
                // only if RescaleDayFraction increases over each half-day interval.
                sunrise = Cross(0f,   0.5f, 0.25f);
                sunset  = Cross(0.5f, 1f,   0.75f);
            }
            catch (Exception ex) { PrireTo.Quiet.Once("Clock: SE_ZalneNexClock.SunTimes", ex); sunrise = 0.15f; sunset = 0.85f; }
        }

        private static float Cross(float lo, float hi, float target)
        {
            // Twenty halvings narrow a 0.5-wide interval to about 0.5 / 2^20, roughly 5e-7 of a
            // day.
            for (int i = 0; i < 20; i++)
            {
                float m = (lo + hi) * 0.5f;
                s_arg[0] = m;
                float v = (float) s_rescale.Invoke(EnvMan.instance, s_arg);
                if (v < target) lo = m; else hi = m;
            }
            return (lo + hi) * 0.5f;
        }

        /// The dial image, drawn into a 128x128 texture. Until the dial finishes its
        /// background build, the blank texture is returned.
        private static Sprite Icon(float frac)
        {
            if (s_tex == null)
            {
                s_tex = new Texture2D(128, 128, TextureFormat.RGBA32, true, false);
                s_tex.filterMode = FilterMode.Bilinear;
                s_tex.wrapMode   = TextureWrapMode.Clamp;
                // The rim is one texel against a mostly-empty icon; the mip blend otherwise
                // loses it when drawn small.
                s_tex.mipMapBias = -0.75f;
                s_sprite = Sprite.Create(s_tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));
                // A zeroed buffer, so the first upload is a fully transparent icon.
                s_px = new byte[128 * 128 * 4];
                s_tex.SetPixelData(s_px, 0);
                s_tex.Apply(true, false);
            }
            if (!SkyforgeDial.Ready)
            {
                // This is called on every Icon call until Ready.
                SkyforgeDial.BuildAsync();
                if (SkyforgeDial.BuildError != null && !s_warned)
                {
                    s_warned = true;
                    Debug.LogWarning("[ZalneNex] sundial: could not build the dial: " + SkyforgeDial.BuildError);
                }
                // A computed step is never negative, so -2 forces the next UpdateStatusEffect to
                // redraw.
                s_drawnStep = -2;
                return s_sprite;
            }
            float rise, set;
            SunTimes(out rise, out set);
            SkyforgeDial.Paint(frac, rise, set, s_px);
            s_tex.SetPixelData(s_px, 0);
            // Apply(true) rebuilds the mip chain from the freshly painted level 0.
            s_tex.Apply(true, false);
            s_drawnStep = (int) (frac * 96f);
            // These store the thresholds used for this paint, so the day check in
            // UpdateStatusEffect matches what is drawn.
            s_rise = rise; s_set = set;
            s_drawnDay = frac >= rise && frac < set;
            return s_sprite;
        }
    }
}
