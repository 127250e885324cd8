using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AlbeVik
{
    // Optional link to the Advanced Terrain Modifiers mod. Its own tools read its persistent
    // size and sharpness settings; when it is installed those settings drive this mod's
    // remover and smooth tool, the same values its own tools use.
    internal static class AtmLink
    {
        static bool s_init;
        static FieldInfo f_radUse, f_radMod, f_radOrig, f_radTotal, f_smUse, f_smMod, f_instance;
        static PropertyInfo p_maxRadius, p_radKey, p_sharpKey;

        internal static bool Present { get { Init(); return f_instance != null; } }

        static void Init()
        {
            // Runs the lookup once; a failed or absent link stays unlinked for the session.
            if (s_init) return;
            s_init = true;
            try
            {
                Type rm = AccessTools.TypeByName("TerrainTools.Core.RadiusModifier");
                Type sm = AccessTools.TypeByName("TerrainTools.Core.SharpnessModifier");
                Type tt = AccessTools.TypeByName("TerrainTools.TerrainTools");
                if (rm != null)
                {
                    f_radUse = AccessTools.Field(rm, "RadiusToolIsInUse");
                    f_radMod = AccessTools.Field(rm, "lastModdedRadius");
                    f_radOrig = AccessTools.Field(rm, "lastOriginalRadius");
                    f_radTotal = AccessTools.Field(rm, "lastTotalDelta");
                }
                if (sm != null)
                {
                    f_smUse = AccessTools.Field(sm, "SmoothToolIsInUse");
                    f_smMod = AccessTools.Field(sm, "lastModdedSmoothPwr");
                }
                if (tt != null)
                {
                    f_instance = AccessTools.Field(tt, "Instance");
                    p_maxRadius = AccessTools.Property(tt, "MaxRadius");
                    p_radKey = AccessTools.Property(tt, "RadiusKey");
                    p_sharpKey = AccessTools.Property(tt, "SharpnessKey");
                }
                TerrainSmoothPlugin.Log.LogInfo("AdvancedTerrainModifiers " + (tt != null ? "found" : "NOT found")
                    + "; size/strength fields " + (f_radUse != null && f_radMod != null && f_radOrig != null && f_radTotal != null
                    && f_smUse != null && f_smMod != null ? "linked." : "NOT all linked (defaults will be used)."));
            }
            catch (Exception e) { TerrainSmoothPlugin.Log.LogWarning("AdvancedTerrainModifiers link failed: " + e.Message); }
        }

        internal static float MaxRadius()
        {
            try
            {
                object inst = f_instance != null ? f_instance.GetValue(null) : null;
                // Never below 4, so the default radius always fits.
                if (inst != null && p_maxRadius != null) return Mathf.Max(4f, (float)p_maxRadius.GetValue(inst, null));
            }
            catch (Exception e) { PrireTo.Quiet.Once("TerrainSmooth: AtmLink.MaxRadius", e); }
            // Used when the terrain tools are absent or their maximum cannot be read.
            return 10f;
        }

        // The radius the terrain tools' settings resolve to: when its tool is in use, the
        // value put on the tool wins; otherwise base 4 plus the summed bonus. Clamped to
        // the tools' own minimum and maximum radius, so the terrain remover can never reach
        // further than its native tools. Fallback 4 = the vanilla / default-ATM tool.
        internal static float CurrentRadius()
        {
            Init();
            float r = 4f;
            try
            {
                if (f_radUse != null && f_radMod != null && f_radOrig != null && f_radTotal != null && (bool)f_radUse.GetValue(null))
                {
                    float m = (float)f_radMod.GetValue(null);
                    float o = (float)f_radOrig.GetValue(null);
                    // With the base radius at 4, the slider value is used directly; e.g. m 6, o 4
                    // gives r 6.
                    if (m >= 0.5f && Mathf.Abs(o - 4f) < 0.05f) r = m; // default-base tool -> the slider value
                    else r = 4f + (float)f_radTotal.GetValue(null);    // otherwise base + bonus
                }
            }
            catch (Exception e) { PrireTo.Quiet.Once("TerrainSmooth: AtmLink.CurrentRadius", e); }
            // Also at least 0.5, matching the lowest radius the smooth handler accepts.
            return Mathf.Clamp(r, 0.5f, MaxRadius());
        }

        // The strength the terrain tools' settings resolve to: when its tool is in use, the
        // value put on the tool serves; otherwise the selected piece's own smooth power
        // serves. Mapped into the 0.05-1 range the smooth tool uses. Fallback 15.5 maps to
        // half strength.
        internal static float CurrentStrength()
        {
            Init();
            float s = 15.5f; // a default-strength smooth
            try
            {
                if (f_smUse != null && f_smMod != null && (bool)f_smUse.GetValue(null)) s = (float)f_smMod.GetValue(null);
                else
                {
                    Player p = Player.m_localPlayer;
                    Piece sel = p != null ? p.GetSelectedPiece() : null;
                    TerrainOp op = sel != null ? sel.GetComponent<TerrainOp>() : null;
                    if (op != null && op.m_settings != null && op.m_settings.m_smooth) s = op.m_settings.m_smoothPower;
                }
            }
            catch (Exception e) { PrireTo.Quiet.Once("TerrainSmooth: AtmLink.CurrentStrength", e); }
            // Maps power 1..30 onto 0..1, e.g. 15.5 gives 0.5; very low powers still get 0.05.
            return Mathf.Clamp((s - 1f) / 29f, 0.05f, 1f);
        }

        // Shown on the tool's description: the tools' own settings keys, or the stock ones.
        internal static string RadiusKeyName() { return KeyName(p_radKey, "Shift"); }
        internal static string SharpnessKeyName() { return KeyName(p_sharpKey, "Ctrl"); }

        static string KeyName(PropertyInfo p, string fallback)
        {
            try
            {
                object inst = f_instance != null ? f_instance.GetValue(null) : null;
                // Shows the key as the linked mod itself prints it.
                if (inst != null && p != null) return p.GetValue(inst, null).ToString();
            }
            catch (Exception e) { PrireTo.Quiet.Once("TerrainSmooth: AtmLink.KeyName", e); }
            return fallback;
        }
    }
}
