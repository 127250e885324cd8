using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using PrireTo;
using HarmonyLib;
using UnityEngine;

namespace QuadaRa
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class BuildingHealthPlugin : BaseUnityPlugin
    {
        // Hover info only, zero gameplay effect.
        public const string GUID = "zalnenex.buildinghealth";
        public const string NAME = "Building Health";
        public const string VERSION = "1.0.1";
        internal const string OldGuid = "oldauthor.BuildingHealthDisplay"; // the standalone it replaces

        internal static BepInEx.Logging.ManualLogSource Log;

        private void Awake()
        {
            // The finally block logs the time even when AwakeBody throws.
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                AwakeBody();
            }
            finally
            {
                // Covers Awake()'s whole duration.
                Logger.LogInfo("start-up took " + sw.ElapsedMilliseconds + " ms");
            }
        }

        private void AwakeBody()
        {
            Log = Logger; // before Kill.Off so ITS banner reaches the log
            // When Kill.Off reports true, the component is disabled and no patches are applied.
            if (Kill.Off(GUID, Logger))
            {
                enabled = false;
                return;
            }
            // Returns before any Harmony patching, so with the older mod present none of this
            // mod's hooks run.
            if (Chainloader.PluginInfos.ContainsKey(OldGuid))
            {
                // Running both would show two health displays. Stand aside, say so plainly once.
                BuildingHealthHud.OldModPresent = true;
                Log.LogInfo(NAME + " " + VERSION + ": the old Building Health Display mod is installed - standing aside. Remove that mod to use this one.");
                return;
            }

            var harmony = new Harmony(GUID);
            var hooks = new PrireTo.HookReport(Logger, NAME);
            hooks.Patch(harmony, typeof(BuildingHealthHud));
            hooks.Summary();
            Log.LogInfo(NAME + " " + VERSION + " loaded.");
        }
    }

    // Health and integrity rows under the crosshair while aiming at a build piece: HP text, then
    // Integrity. HideTexts hides both rows when the display is turned off, so they are never stranded.
    //
    // Runs LAST (lowest priority) so other mods' UpdateCrosshair postfixes run first.
    [HarmonyPriority(Priority.Last)]
    [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
    internal static class BuildingHealthHud
    {
        // Set true when the old standalone mod is also installed - this mod's rows stay hidden then.
        internal static bool OldModPresent;

        private static bool s_checked;
        private static bool s_off; // vanilla member missing on this build - standing down (logged once)

        // Vanilla's health text component is cloned for our rows; support values come from private
        // WearNTear methods.
        private static readonly FieldInfo s_healthTextField = AccessTools.Field(typeof(Hud), "m_healthText");
        private static readonly MethodInfo s_getSupport = AccessTools.Method(typeof(WearNTear), "GetSupport");
        private static readonly MethodInfo s_getMaxSupport = AccessTools.Method(typeof(WearNTear), "GetMaxSupport");
        private static System.Reflection.PropertyInfo s_text;
        private static System.Reflection.PropertyInfo s_fontSize;
        private static System.Reflection.PropertyInfo s_maxChars;
        private static bool s_shown; // rows currently shown - HideTexts bails when false

        // One row per line, instantiated from vanilla's own text component under m_pieceHealthRoot:
        // health at +40 and integrity at -40.
        private sealed class Line
        {
            internal readonly string Name;               // child name under m_pieceHealthRoot (HideText also finds strays by this)
            internal Transform T;
            internal Component Label;
            internal int A = int.MinValue, B, C;         // cached text key
            internal string Text;                        // cached text, null = repaint next show
            internal Line(string name) { Name = name; }
        }
        private static readonly Line s_health = new Line("_HealthText");
        private static readonly Line s_integrity = new Line("_IntegrityText");

        private static void Postfix(Hud __instance, Player player)
        {
            // This runs every frame while off, and stays cheap because HideTexts returns at once
            // unless a row is shown.
            if (Disabled() || !Balance.Current.BuildingHealth)
            {
                HideTexts(__instance);
                return;
            }
            if (player == null || __instance.m_pieceHealthBar == null || __instance.m_pieceHealthRoot == null)
                return;
            Piece piece = player.GetHoveringPiece();
            // The Unity bool conversion also rejects a destroyed piece.
            if (!(bool)piece)
                return;
            WearNTear wnt = piece.GetComponent<WearNTear>();
            ZNetView viewNtv = piece.GetComponent<ZNetView>();
            if (!(bool)wnt || viewNtv == null || !viewNtv.IsValid())
                return; // ghost/invalid view - reading health would null-ref
            // Fill = WearNTear's own percentage math, red -> yellow -> green.
            float frac = wnt.GetHealthPercentage();
            __instance.m_pieceHealthBar.SetValue(frac);
            // At 0.25 the bar is halfway from red to yellow. At 0.75 it is halfway from yellow to
            // green.
            if (frac < 0.5f) { __instance.m_pieceHealthBar.SetColor(Color.Lerp(Color.red, Color.yellow, frac * 2f)); }
            else { __instance.m_pieceHealthBar.SetColor(Color.Lerp(Color.yellow, Color.green, (frac - 0.5f) * 2f)); }
            // Current HP from the ZDO, falling back to the prefab value.
            ZDO zdoHp = viewNtv.GetZDO();
            // The ZDO holds the live networked health. The prefab's m_health is used when the key
            // or ZDO is missing.
            float hp = zdoHp != null ? zdoHp.GetFloat(ZDOVars.s_health, wnt.m_health) : wnt.m_health;
            ShowText(__instance, s_health, Mathf.RoundToInt(hp), Mathf.RoundToInt(wnt.m_health), Mathf.RoundToInt(frac * 100f), 40f);
            // Disabled has already confirmed that both methods resolved. Their float results are
            // unboxed directly.
            float sup = (float)s_getSupport.Invoke(wnt, null), max = (float)s_getMaxSupport.Invoke(wnt, null);
            // Shown only when max is positive and not below the current support, which also keeps
            // the division safe. For example, 50 of 200 reads "50/200 (25%)".
            if (max >= sup && max > 0f) { ShowText(__instance, s_integrity, Mathf.RoundToInt(sup), Mathf.RoundToInt(max), Mathf.RoundToInt(sup / max * 100f), -40f); }
            else HideText(__instance, s_integrity);
        }

        // Toggle-off cleanup: if a row is still on screen, hide both.
        private static void HideTexts(Hud hud)
        {
            if (!s_shown || hud == null)
                return;
            // The flag is cleared first. The next ShowText sets it again.
            s_shown = false;
            HideText(hud, s_health);
            HideText(hud, s_integrity);
        }

        // Direct-transform fast path when the cached row is still parented here; otherwise the row
        // is looked up by name.
        private static void HideText(Hud hud, Line line)
        {
            try
            {
                Transform root = hud.m_pieceHealthRoot;
                Transform t = line.T != null && root != null && line.T.parent == root ? line.T : root != null ? root.Find(line.Name) : null;
                if (t != null && t.gameObject.activeSelf)
                    t.gameObject.SetActive(false);
            }
            catch (Exception e) { PrireTo.Quiet.Once("BuildingHealth: BuildingHealthHud.HideText", e); } // cosmetic
        }

        // Creates the row if needed, then paints and positions it.
        private static void ShowText(Hud hud, Line line, int a, int b, int c, float x)
        {
            Transform root = hud.m_pieceHealthRoot;
            Transform row = line.T;
            // The row is rebuilt when it was never made or no longer sits under the current root.
            if (row == null || row.parent != root)
            {
                Component src = s_healthTextField.GetValue(hud) as Component;
                if (src == null)
                    return; // vanilla text component missing - retried next frame

                // Finding the row by name picks up a row already under the root instead of cloning
                // a second one.
                row = root.Find(line.Name); // reuse an existing row, never double-instantiate
                if (row == null)
                {
                    Component clone = UnityEngine.Object.Instantiate(src, root);
                    row = clone.transform;
                    row.name = line.Name;
                    row.GetComponent<RectTransform>().localEulerAngles = new Vector3(0f, 0f, -90f);
                }

                // The new row needs its own label lookup and a repaint.
                line.T = row; line.Label = null; line.Text = null; // re-cache next show
            }

            Type type = s_healthTextField.FieldType; // text/fontSize/maxVisibleCharacters are properties of this type
            // If any property is missing, s_off is set, and Disabled turns the display off from
            // the next frame on.
            if (s_text == null) { s_text = type.GetProperty("text"); s_fontSize = type.GetProperty("fontSize"); s_maxChars = type.GetProperty("maxVisibleCharacters"); if (s_text == null || s_fontSize == null || s_maxChars == null) { s_off = true; BuildingHealthPlugin.Log.LogWarning("TMP_Text properties not found - building health display off."); return; } }
            Component label = line.Label; // the row's own component, cached
            // A row without a component of this type paints nothing this frame.
            if (label == null) { label = row.GetComponent(type); line.Label = label; if (label == null) return; }

            if (!row.gameObject.activeSelf) row.gameObject.SetActive(true);
            s_shown = true; // row live on screen - HideTexts bails at zero when false
            // Text is only rebuilt when one of the values changes.
            if (line.Text == null || a != line.A || b != line.B || c != line.C)
            {
                string text = string.Format("{0}/{1} ({2}%)", a, b, c);
                line.A = a; line.B = b; line.C = c; line.Text = text;
                s_text.SetValue(label, text, null);
                // Keeps every character of the new text visible.
                s_maxChars.SetValue(label, text.Length, null);
            }
            s_fontSize.SetValue(label, 18f, null);
            RectTransform rect = row as RectTransform ?? row.GetComponent<RectTransform>();
            Vector2 p = new Vector2(x, 0f);
            if (rect.anchoredPosition != p) rect.anchoredPosition = p;
        }

        private static bool Disabled()
        {
            // These checks run only on the first call. The result is latched after that.
            if (!s_checked)
            {
                s_checked = true;
                if (!OldModPresent && Chainloader.PluginInfos.ContainsKey("oldauthor.BuildingHealthDisplay"))
                {
                    OldModPresent = true;
                    BuildingHealthPlugin.Log.LogInfo("Old Building Health Display mod found - standing aside.");
                }
                if (s_healthTextField == null || s_getSupport == null || s_getMaxSupport == null)
                {
                    s_off = true;
                    BuildingHealthPlugin.Log.LogWarning("Hud.m_healthText or WearNTear.GetSupport/GetMaxSupport not found - building health display off.");
                }
            }
            return OldModPresent || s_off;
        }
    }
}
