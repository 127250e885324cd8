/*
 * Gives each terrain tool its own remembered sharpness by reading and writing the static fields of
 * another mod's sharpness modifier through reflection, once per local-player frame before
 * Player.Update. Init resolves those fields once, and Load reads the saved percentages once. Each
 * frame then checks whether the selected piece is a smooth or raise tool. On a switch to a
 * different tool, its remembered power is written into the tool settings and the mod's running
 * totals are zeroed. While the same tool stays selected, any nonzero delta from the mod is taken
 * over as the new remembered value. Flush writes the table back to disk, and SessionOnly disables
 * both reading and writing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using PrireTo;
using HarmonyLib;
using UnityEngine;

namespace AlbeVik
{
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class Player_Update_HoeSharpness
    {
        /// <summary>
        /// Used for both the smooth and the raise percentage of a prefab with no saved entry.
        /// </summary>
        const float Start = 50f;   // % every tool starts at, first time
        /// <summary>
        /// Load only accepts a file whose first trimmed line equals this string exactly; any other
        /// file is ignored and rewritten on the next Flush.
        /// </summary>
        const string Marker = "# zalnenex-hoe-sharpness v2 (start 50%)";
        /// <summary>
        /// s_ok is also cleared by the Prefix catch; since s_init is already true by then, Init
        /// keeps returning false and the feature stays off.
        /// </summary>
        static bool s_init, s_ok;
        /// <summary>
        /// Per tool: in-use flag, modded power, running delta and displayed percent; only the two
        /// displayed-percent fields may be missing.
        /// </summary>
        static System.Reflection.FieldInfo f_smUse, f_smMod, f_smTotal, f_smShown,
                                           f_rsUse, f_rsMod, f_rsTotal, f_rsShown;
        /// <summary>
        /// Marks the pipette piece; when neither type name resolves this stays null and no piece is
        /// excluded.
        /// </summary>
        static Type s_overlay;
        // -- what is remembered, per tool -- (name, smooth %, raise %; 100 = sharpest each way)
        static readonly Dictionary<string, float[]> s_saved = new Dictionary<string, float[]>();
        /// <summary>
        /// Prefab of the tool active on the previous frame; reset to null when no tool is active,
        /// so reselecting the same tool counts as a switch.
        /// </summary>
        static string s_key;
        /// <summary>
        /// s_loaded is set once a load is attempted, even if the file is missing or unreadable.
        /// </summary>
        static bool s_loaded, s_dirty;
        /// <summary>
        /// Time.time before which throttled flushes are skipped.
        /// </summary>
        static float s_nextSave;
        internal static int FileReads, FileWrites;

        internal static string FilePath
        {
            get { return Path.Combine(BepInEx.Paths.ConfigPath, "QuanoVel.hoe-sharpness.txt"); }
        }

        internal static bool SessionOnly
        {
            get
            {
                // Any exception from the flag lookup is treated as session-only, so nothing is
                // read or written.
                try { return PrireTo.BalanceExtra.Flag("terrain", "sharpness_session_only", true); }
                catch (Exception) { return true; }
            }
        }

        internal static float[] Remembered(string prefab)
        {
            float[] v;
            // Returns a copy so callers cannot change the stored array; unknown prefabs give null.
            return s_saved.TryGetValue(prefab, out v) ? new[] { v[0], v[1] } : null;
        }

        static bool Init()
        {
            if (s_init) return s_ok;
            s_init = true;
            var t = AccessTools.TypeByName("TerrainTools.Core.SharpnessModifier");
            // Leaves s_ok false without logging a warning.
            if (t == null) return false;                                  // the mod is not installed
            f_smUse   = AccessTools.Field(t, "SmoothToolIsInUse");
            f_smMod   = AccessTools.Field(t, "lastModdedSmoothPwr");
            f_smTotal = AccessTools.Field(t, "lastTotalSmoothDelta");
            f_smShown = AccessTools.Field(t, "lastDisplayedSmoothSharpness");
            f_rsUse   = AccessTools.Field(t, "RaiseToolIsInUse");
            f_rsMod   = AccessTools.Field(t, "lastModdedRaisePwr");
            f_rsTotal = AccessTools.Field(t, "lastTotalRaiseDelta");
            f_rsShown = AccessTools.Field(t, "lastDisplayedRaiseSharpness");
            s_overlay = AccessTools.TypeByName("TerrainTools.Visualization.OverlayVisualizer")
                        ?? AccessTools.TypeByName("TerrainTools.OverlayVisualizer");
            // The displayed-percent fields are not required; ZeroSmooth and ZeroRaise skip them
            // when null.
            s_ok = f_smUse != null && f_smMod != null && f_smTotal != null
                && f_rsUse != null && f_rsMod != null && f_rsTotal != null;
            if (!s_ok) TerrainSmoothPlugin.Log.LogWarning("Hoe sharpness memory: AdvancedTerrainModifiers' sharpness fields not found - off.");
            return s_ok;
        }

        // % <-> field values: smooth power 1..30 (30 = sharpest), raise power 0.05..1 (0.05 = sharpest)
        static float SmoothPct(float p) { return Mathf.Clamp((p - 1f) / 29f * 100f, 0f, 100f); }
        /// <summary>
        /// Inverse of SmoothPct inside the range: SmoothPwr(50) = 1 + 29 * 0.5 = 15.5, and
        /// SmoothPct(15.5) = 50.
        /// </summary>
        static float SmoothPwr(float pct) { return 1f + 29f * Mathf.Clamp(pct, 0f, 100f) / 100f; }
        /// <summary>
        /// RaisePwr(50) = 1 - 0.475 = 0.525, and RaisePct(0.525) = 0.475 / 0.95 * 100 = 50.
        /// </summary>
        static float RaisePct(float p) { return Mathf.Clamp((1f - p) / 0.95f * 100f, 0f, 100f); }
        static float RaisePwr(float pct) { return 1f - 0.95f * Mathf.Clamp(pct, 0f, 100f) / 100f; }

        // Each terrain tool keeps its own sharpness: on a switch to another tool the remembered
        // power is written back and the mod's running totals are zeroed; while the tool is in use
        // the mod's changes are taken over and remembered.
        [HarmonyPriority(Priority.Low)]
        static void Prefix(Player __instance)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || !Init()) return;
                Load();
                // No piece counts while the build menu is open or outside place mode.
                var piece = __instance.InPlaceMode() && !Hud.IsPieceSelectionVisible()
                    ? __instance.GetSelectedPiece() : null;
                var op = piece != null ? piece.GetComponent<TerrainOp>() : null;
                bool active = op != null && op.m_settings != null
                    && (op.m_settings.m_smooth || op.m_settings.m_raise)
                    && (s_overlay == null || piece.GetComponent(s_overlay) == null);               // not the pipette
                // An unthrottled flush here saves any pending change as soon as the tool is put
                // away.
                if (!active) { s_key = null; Flush(false); return; }

                string prefab = Utils.GetPrefabName(piece.gameObject.name);
                float[] v;
                // A new prefab gets a 50/50 entry without marking the table dirty.
                if (!s_saved.TryGetValue(prefab, out v)) s_saved[prefab] = v = new[] { Start, Start };
                var o = op.m_settings;

                // The switch frame applies the remembered powers and returns early, and zeroing
                // discards any delta left over from the previous tool.
                if (prefab != s_key)                                // a different tool this time
                {
                    s_key = prefab;
                    if (o.m_smooth) { o.m_smoothPower = SmoothPwr(v[0]); ZeroSmooth(o.m_smoothPower); }
                    if (o.m_raise) { o.m_raisePower = RaisePwr(v[1]); ZeroRaise(o.m_raisePower); }
                    return;
                }

                // Gamepad: LT + D-pad steps the sharpness.
                int dir = AlbeVo.Pad.LtDpad();
                if (dir != 0 && AlbeVo.Pad.GameInputFree())
                    AlbeVo.AtmPad.StepSharpness(__instance, dir);

                // The delta is taken over only when its magnitude exceeds 0.0001; zeroing
                // afterwards stops the same change from being read again on the next frame.
                if (o.m_smooth && (bool)f_smUse.GetValue(null) && Mathf.Abs((float)f_smTotal.GetValue(null)) > 0.0001f)
                {
                    float p = (float)f_smMod.GetValue(null); o.m_smoothPower = p; ZeroSmooth(p);
                    // For example, a modded power of 15.5 is stored as 50%.
                    v[0] = SmoothPct(p); s_dirty = true;
                }
                if (o.m_raise && (bool)f_rsUse.GetValue(null) && Mathf.Abs((float)f_rsTotal.GetValue(null)) > 0.0001f)
                {
                    float p = (float)f_rsMod.GetValue(null); o.m_raisePower = p; ZeroRaise(p);
                    v[1] = RaisePct(p); s_dirty = true;
                }
                // Throttled, so at most one write per second while the tool is in use.
                Flush(true);
            }
            catch (Exception e)
            {
                s_ok = false;                                       // never again - it runs every frame
                TerrainSmoothPlugin.Log.LogWarning("Hoe sharpness memory off: " + e.Message);
            }
        }

        // Whether the selected piece is a terrain tool whose sharpness this memory handles.
        internal static bool PadSharpnessTool(Player p)
        {
            // Gives false until Prefix has run Init successfully, and after any Prefix failure.
            if (p == null || !s_ok || !p.InPlaceMode() || Hud.IsPieceSelectionVisible()) return false;
            var piece = p.GetSelectedPiece();
            var op = piece != null ? piece.GetComponent<TerrainOp>() : null;
            // Same tool test as in Prefix, so stepping only happens on tools this memory tracks.
            return op != null && op.m_settings != null
                && (op.m_settings.m_smooth || op.m_settings.m_raise)
                && (s_overlay == null || piece.GetComponent(s_overlay) == null);               // not the pipette
        }

        static void ZeroSmooth(float power)
        {
            f_smTotal.SetValue(null, 0f);
            f_smMod.SetValue(null, power);
            f_smUse.SetValue(null, true);
            // The display gets a whole percent, for example a power of 15.5 shows as 50.
            if (f_smShown != null) f_smShown.SetValue(null, Mathf.Round(SmoothPct(power)));
        }

        static void ZeroRaise(float power)
        {
            f_rsTotal.SetValue(null, 0f);
            f_rsMod.SetValue(null, power);
            f_rsUse.SetValue(null, true);
            if (f_rsShown != null) f_rsShown.SetValue(null, Mathf.Round(RaisePct(power)));
        }

        static void Load()
        {
            // SessionOnly is checked before s_loaded is set, so if the flag turns off later, one
            // load can still happen.
            if (s_loaded || SessionOnly) return;
            s_loaded = true;
            try
            {
                if (!File.Exists(FilePath)) return;
                FileReads++;
                string[] lines = File.ReadAllLines(FilePath);
                // a file without the current marker is from before the 50% start
                if (lines.Length == 0 || lines[0].Trim() != Marker)
                {
                    s_dirty = true;                                 // rewrite with the new marker
                    TerrainSmoothPlugin.Log.LogInfo("Hoe sharpness memory: old file (before the 50% start) - every tool starts at 50% again.");
                    return;                                         // and start from the defaults
                }
                foreach (string raw in lines)
                {
                    var p = raw.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // A valid line has exactly three tokens, so the marker and header lines are
                    // skipped and prefab names containing spaces cannot round-trip.
                    if (p.Length != 3 || p[0].StartsWith("#")) continue;
                    float a, b;
                    // Parsing uses the invariant culture, matching Flush; unparsable lines are
                    // dropped, and a repeated prefab keeps its last line.
                    if (float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out a)
                        && float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out b))
                        s_saved[p[0]] = new[] { Mathf.Clamp(a, 0f, 100f), Mathf.Clamp(b, 0f, 100f) };
                }
            }
            catch (Exception e) { TerrainSmoothPlugin.Log.LogWarning("Hoe sharpness memory: could not read " + FilePath + ": " + e.Message); }
        }

        // while the player is working, writes are throttled to one a second
        static void Flush(bool throttled)
        {
            // An unthrottled call still needs dirty data and persistence turned on.
            if (!s_dirty || (throttled && Time.time < s_nextSave) || SessionOnly) return;
            // Cleared before writing, so a failed write is not retried until the next change.
            s_dirty = false;
            FileWrites++;
            // The next allowed time is moved forward even if the write below fails.
            s_nextSave = Time.time + 1f;
            try
            {
                var lines = new List<string>();
                lines.Add(Marker);
                lines.Add("# ZalneNex: last sharpness per terrain tool - prefab  smooth%  raise/dig%  (100 = sharpest). Delete to reset.");
                // The "0.#" format keeps one decimal, so 33.33 is saved as 33.3.
                foreach (var kv in s_saved)
                    lines.Add(kv.Key + " " + kv.Value[0].ToString("0.#", CultureInfo.InvariantCulture)
                                     + " " + kv.Value[1].ToString("0.#", CultureInfo.InvariantCulture));
                // The whole file is replaced each time.
                File.WriteAllLines(FilePath, lines.ToArray());
            }
            catch (Exception e) { TerrainSmoothPlugin.Log.LogWarning("Hoe sharpness memory: could not save: " + e.Message); }
        }
    }
}
