// Stand-in for the Advanced Terrain Modifiers mod: its brush radius and sharpness modifiers (the
// Shift / Ctrl + scroll offsets), its precise ground tools and its overlay, plain.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TerrainTools
{
    [BepInPlugin("Searica.Valheim.TerrainTools", "AdvancedTerrainModifiers", "1.6.0")]
    public class TerrainTools : BaseUnityPlugin
    {
        public static TerrainTools Instance;
        public float MaxRadius { get; set; } = 10f;
        public KeyboardShortcut RadiusKey { get; set; } = new KeyboardShortcut(KeyCode.LeftShift);
        public KeyboardShortcut SharpnessKey { get; set; } = new KeyboardShortcut(KeyCode.LeftControl);
        public bool IsEnableRadiusModifier { get; set; } = true;
        public bool IsEnableSharpnessModifier { get; set; } = true;

        // Ops are resized as they wake, by the radius modifier's prefix on TerrainOp.Awake.
        private void Awake()
        {
            Instance = this;
            new Harmony("Searica.Valheim.TerrainTools").Patch(AccessTools.Method(typeof(TerrainOp), "Awake"),
                new HarmonyMethod(typeof(Core.RadiusModifier), nameof(Core.RadiusModifier.TerrainOpAwakeModifyRadius)));
        }
    }
}

namespace TerrainTools.Core
{
    // The brush radius offset the player sets, added to a tool's own radius.
    public static class RadiusModifier
    {
        public static bool RadiusToolIsInUse;
        public static float lastModdedRadius;
        public static float lastOriginalRadius;
        public static float lastTotalDelta;

        public static bool IsValidSelectedPiece(Player player, out TerrainOp terrainOp)
        {
            Piece piece = player != null ? player.GetSelectedPiece() : null;
            terrainOp = piece != null ? piece.GetComponent<TerrainOp>() : null;
            return terrainOp != null;
        }

        public static void SetRadius(TerrainOp op, float delta)
        {
            lastTotalDelta += delta;
            float r = op.m_settings.GetRadius() + delta;
            lastOriginalRadius = op.m_settings.GetRadius();
            lastModdedRadius = Mathf.Clamp(r, 0.5f, TerrainTools.Instance != null ? TerrainTools.Instance.MaxRadius : 10f);
            RadiusToolIsInUse = true;
        }

        // A waking op gets the offset on its radii.
        public static void TerrainOpAwakeModifyRadius(TerrainOp __instance)
        {
            if (__instance == null || lastTotalDelta == 0f) { return; }
            TerrainOp.Settings s = __instance.m_settings;
            float max = TerrainTools.Instance != null ? TerrainTools.Instance.MaxRadius : 10f;
            s.m_levelRadius = Mathf.Clamp(s.m_levelRadius + lastTotalDelta, 0.5f, max);
            s.m_raiseRadius = Mathf.Clamp(s.m_raiseRadius + lastTotalDelta, 0.5f, max);
            s.m_smoothRadius = Mathf.Clamp(s.m_smoothRadius + lastTotalDelta, 0.5f, max);
            s.m_paintRadius = Mathf.Clamp(s.m_paintRadius + lastTotalDelta, 0.5f, max);
        }
    }

    // The sharpness offsets of the smooth and raise tools.
    public static class SharpnessModifier
    {
        public static bool SmoothToolIsInUse;
        public static bool RaiseToolIsInUse;
        public static float lastModdedSmoothPwr;
        public static float lastModdedRaisePwr;
        public static float lastTotalSmoothDelta;
        public static float lastTotalRaiseDelta;
        public static float lastDisplayedSmoothSharpness;
        public static float lastDisplayedRaiseSharpness;

        public static void SetPower(Player player, float delta) { lastTotalSmoothDelta += delta; }
    }

    // The precise tools' own handling of an op on a ground patch.
    public static class PreciseTerrainModifier
    {
        public static int Handled;

        public static bool ApplyOperationPrefix(TerrainComp __instance, TerrainOp modifier)
        {
            Handled++;
            return true;
        }
    }

    public static class TerrainOperations
    {
        // One vertex raised by delta, kept within the game's 8 m either way.
        public static float PreciseRaiseTerrain(float level, float delta)
        {
            return Mathf.Clamp(level + delta, -8f, 8f);
        }
    }
}

namespace TerrainTools.Visualization
{
    public class OverlayVisualizer : MonoBehaviour { }
}
