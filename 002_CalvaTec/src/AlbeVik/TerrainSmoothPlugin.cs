/*
 * Plugin entry point. Awake times start-up and, unless Kill.Off returns true, binds the readout
 * option and applies each Harmony patch class through HookReport, which then prints a summary.
 * When Kill.Off returns true, it runs only ModSplit.RegisterOnly and disables itself. OnGUI draws
 * the one-line readout from ReadoutText, with a drop shadow, and only for the two Smooth tools.
 */
using System.Diagnostics;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using PrireTo;
using SelvaVo;
using HarmonyLib;
using UnityEngine;

namespace AlbeVik
{
    // Adds the Smooth, Restore ground, Level and Water tools to the hoe, and shows the
    // Smooth tools' size and strength on screen while one is selected.
    [BepInDependency("Searica.Valheim.TerrainTools", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(GUID, NAME, VERSION)]
    public class TerrainSmoothPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the Harmony id and the key passed to Kill.Off.
        /// </summary>
        public const string GUID = "zalnenex.terrainsmooth";
        public const string NAME = "Terrain Smooth";
        public const string VERSION = "1.0.7";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> ShowReadout;
        /// <summary>
        /// Built once, on the first readout drawn. The shadow copies the main style and changes
        /// only its colour.
        /// </summary>
        private GUIStyle m_style;
        private GUIStyle m_shadow;

        private void Awake()
        {
            // The finally block logs the elapsed time even when AwakeBody throws.
            Stopwatch clock = Stopwatch.StartNew();
            try { AwakeBody(); }
            finally { Logger.LogInfo("start-up took " + clock.ElapsedMilliseconds + " ms"); }
        }

        private void AwakeBody()
        {
            // Set first because SmoothTool and the patch classes write through this shared logger.
            Log = Logger;
            if (Kill.Off(GUID, Logger))
            {
                // The tools' pieces stay registered, so placed ones keep loading.
                try { ModSplit.RegisterOnly(new Harmony(GUID), Logger, NAME, GUID); }
                catch (System.Exception e) { Logger.LogWarning("registration-only mode failed: " + e); }
                // A disabled behaviour gets no OnGUI calls from Unity, so the readout never shows
                // in this mode.
                enabled = false;
                return;
            }

            // Bound only on the normal path, so ShowReadout can stay null, and OnGUI checks for
            // that.
            ShowReadout = Config.Bind("Display", "show_readout", true,
                "While a Smooth tool is selected, show its size and strength at the bottom of " +
                "the screen.");

            Harmony harmony = new Harmony(GUID);
            HookReport report = new HookReport(Logger, NAME);
            report.Patch(harmony, typeof(ZNetScene_Awake_Smooth));
            report.Patch(harmony, typeof(ObjectDB_Awake_Smooth));
            report.Patch(harmony, typeof(Player_OnSpawned_Smooth));
            report.Patch(harmony, typeof(TerrainComp_ApplyOperation_Smooth));
            report.Patch(harmony, typeof(Player_UpdatePlacementGhost_Smooth));
            report.Patch(harmony, typeof(Player_Update_HoeSharpness));
            report.Patch(harmony, typeof(PieceTable_UpdateAvailable_HoeOrder));
            report.Patch(harmony, typeof(ObjectDB_Awake_HoeTiers));
            report.Patch(harmony, typeof(ObjectDB_CopyOtherDB_HoeTiers));
            report.Patch(harmony, typeof(ZNetScene_Awake_HoeTiers));
            report.Patch(harmony, typeof(PieceTable_UpdateAvailable_HoeTiers));
            report.Patch(harmony, typeof(RenbeNo.ObjectDB_Awake_BlackCult338));
            report.Patch(harmony, typeof(RenbeNo.ObjectDB_CopyOtherDB_BlackCult338));
            report.Patch(harmony, typeof(RenbeNo.ZNetScene_Awake_BlackCult338));
            report.Patch(harmony, typeof(RenbeNo.Player_TryPlacePiece_CultBlock));
            report.Patch(harmony, typeof(RenbeNo.Player_UpdatePlacement_CultBlock));
            report.Patch(harmony, typeof(RenbeNo.Player_UpdatePlacementGhost_CultBlock));
            report.Patch(harmony, typeof(ZNetScene_Awake_Water));
            report.Patch(harmony, typeof(Player_RemovePiece_Water));
            // The two AutoTest hooks are applied only when AutoTest.Enabled is true.
            if (AutoTest.Enabled)
            {
                report.Patch(harmony, typeof(FejdStartup_Start_AutoTest));
                report.Patch(harmony, typeof(Player_OnSpawned_AutoTest));
            }
            report.Patch(harmony, typeof(Player_Update_SizedTools));
            report.Patch(harmony, typeof(Player_UpdatePlacement_SizedTools));
            report.Patch(harmony, typeof(Player_SetupPlacementGhost_SizedTools));
            report.Patch(harmony, typeof(Player_TryPlacePiece_SizedTools));
            report.Patch(harmony, typeof(Player_PlacePiece_SizedTools));
            report.Patch(harmony, typeof(Player_UpdatePlacementGhost_SquareSnap));
            report.Patch(harmony, typeof(Player_CanRotatePiece_SquareSizes));
            report.Patch(harmony, typeof(AtmRadiusGuard));
            report.Patch(harmony, typeof(TerrainComp_Awake_RemoteOp));
            report.Patch(harmony, typeof(ObraTec.TerrainOp_Awake_Flow));
            report.Patch(harmony, typeof(ObraTec.Player_PlacePiece_Flow));
            report.Patch(harmony, typeof(ObraTec.Player_RemovePiece_Flow));
            report.Summary();

            Log.LogInfo("Terrain Smooth " + VERSION + " loaded (Smooth (round), Smooth (square) and Restore " +
                        "ground (square), Level (2x2 / 4x4 / 8x8) and Water (2x2 / 4x4 / 8x8) hoe " +
                        "tools; square tools 1 / 2 / 4 / 8 m; Level ground stone; hoe sharpness " +
                        "memory; size and strength from AdvancedTerrainModifiers' scroll keys).");
        }

        // A thin line above the hotbar while a Smooth tool is selected, and only then.
        private void OnGUI()
        {
            if (ShowReadout == null || !ShowReadout.Value) { return; }
            // OnGUI runs for several event types each frame, and drawing only on Repaint does the
            // work once.
            if (Event.current == null || Event.current.type != EventType.Repaint) { return; }

            Player player = Player.m_localPlayer;
            if (player == null || !player.InPlaceMode() || Hud.IsPieceSelectionVisible() || Hud.IsUserHidden())
            {
                return;
            }
            string text = ReadoutText(player.GetSelectedPiece());
            if (text == null) { return; }

            // Created here and not in Awake, because GUI.skin can only be read inside OnGUI.
            if (m_style == null)
            {
                m_style = new GUIStyle(GUI.skin.label);
                m_style.alignment = TextAnchor.MiddleCenter;
                m_style.fontStyle = FontStyle.Bold;
                m_style.normal.textColor = new Color(1f, 1f, 1f, 0.92f);
                m_shadow = new GUIStyle(m_style);
                m_shadow.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
            }
            // Example: a 1080 px screen gives 1080/66 ≈ 16.4, rounded to 16. A 2160 px screen
            // gives about 32.7, which is clamped to 26.
            int font = Mathf.Clamp(Mathf.RoundToInt(Screen.height / 66f), 12, 26);
            m_style.fontSize = font;
            m_shadow.fontSize = font;
            // A 900 px wide box centred horizontally. With font 16 on a 1080 px screen it starts
            // at y = 960 and is 25.6 px high.
            Rect box = new Rect(Screen.width * 0.5f - 450f, Screen.height - font * 7.5f, 900f, font * 1.6f);
            // The shadow is drawn one pixel down and right, before the text, so the text sits on
            // top of it.
            Rect shifted = new Rect(box.x + 1f, box.y + 1f, box.width, box.height);
            GUI.Label(shifted, text, m_shadow);
            GUI.Label(box, text, m_style);
        }

        internal static string ReadoutText(Piece sel)
        {
            if (sel == null) { return null; }
            // Strips the instance suffix so the selected piece's name can be compared with the
            // prefab name constants.
            string name = Utils.GetPrefabName(sel.gameObject.name);
            bool square = name == SmoothTool.SquareName;
            if (!square && name != SmoothTool.RoundName) { return null; }
            string size;
            if (square)
            {
                string n = SquareSizes.Size(name).ToString(CultureInfo.InvariantCulture);
                size = n + " x " + n + " m";
            }
            else { size = AtmLink.CurrentRadius().ToString("0.#", CultureInfo.InvariantCulture) + " m radius"; }
            // Example output: "4 x 4 m  -  strength 50%" for a current strength of 0.5. A round
            // tool shows its radius with at most one decimal, such as "4 m radius".
            return size + "  -  strength " + Mathf.RoundToInt(AtmLink.CurrentStrength() * 100f).ToString(CultureInfo.InvariantCulture) + "%";
        }
    }
}
