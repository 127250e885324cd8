using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using PrireTo;

namespace AlbeVik
{
    // Cue for the dig floor (local only): a swing onto ground already at DigDepth.Floor() gets a dull thud.
    internal static class DigFloor
    {
        internal static ConfigEntry<bool> SoundOn, TintOn;
        // a swing onto ground within 0.05 m of the floor line already gets the cue
        internal static float FloorLevelDelta { get { return DigDepth.Floor() + 0.05f; } }
        /// <summary>
        /// Resolved lazily on the first AtFloor call rather than at load.
        /// </summary>
        static FieldInfo s_delta, s_hmap, s_width;
        static bool s_fieldsFailed;
        internal const float TINT_RADIUS = 1f;
        internal const float TINT_STRENGTH = 1f;

        /// <summary>
        /// After a failed lookup it never retries, so the warning is logged once and the cue stays
        /// off.
        /// </summary>
        static bool InitFields()
        {
            if (s_delta != null && s_hmap != null && s_width != null) { return true; }
            if (s_fieldsFailed) { return false; }
            s_delta = AccessTools.Field(typeof(TerrainComp), "m_levelDelta");
            s_hmap = AccessTools.Field(typeof(TerrainComp), "m_hmap");
            s_width = AccessTools.Field(typeof(TerrainComp), "m_width");
            if (s_delta == null || s_hmap == null || s_width == null)
            {
                s_fieldsFailed = true;
                TerrainHealthPlugin.Log.LogWarning("Dig floor cue: TerrainComp fields not found - the cue is off.");
                return false;
            }
            return true;
        }

        // True when pos is at or below the height the server floors at - a swing there leaves nothing to mine.
        internal static bool AtFloor(Vector3 pos)
        {
            try
            {
                if (!InitFields()) { return false; }
                TerrainComp comp = TerrainComp.FindTerrainCompiler(pos);
                if (comp == null) { return false; }
                float[] delta = s_delta.GetValue(comp) as float[];
                Heightmap hm = s_hmap.GetValue(comp) as Heightmap;
                if (delta == null || hm == null) { return false; }
                int width = (int)s_width.GetValue(comp);
                hm.WorldToVertex(pos, out int cx, out int cy);
                int cells = width + 1;
                // cells = width + 1 per row; any vertex outside the array counts as not at the
                // floor.
                if (cx < 0 || cy < 0 || cx >= cells || cy >= cells || cy * cells + cx >= delta.Length) { return false; }
                // Only the level delta is compared here, not the smooth delta.
                return delta[cy * cells + cx] <= FloorLevelDelta; // level delta - more negative means deeper
            }
            catch (Exception e) { Quiet.Once("TerrainHealth: DigFloor.AtFloor", e); return false; }
        }

        // A dull local thud at pos, at most once every 0.4 s: the first of SoundNames the scene holds as a plain
        // (non-networked) prefab, played at full volume and low pitch.
        internal static void PlayThud(Vector3 pos)
        {
            try
            {
                // unscaledTime keeps the 0.4 s gap independent of time scale. The gap is set
                // before the prefab lookup, so a failed lookup is throttled too.
                if (Time.unscaledTime < s_nextSound || ZNetScene.instance == null) { return; }
                s_nextSound = Time.unscaledTime + 0.4f;
                // The cached prefab is looked up again whenever a different ZNetScene is active.
                if (s_sfx == null || s_sfxScene != ZNetScene.instance)
                {
                    s_sfxScene = ZNetScene.instance;
                    s_sfx = null;
                    for (int a = 0; a < SoundNames.Length && s_sfx == null; a++)
                    {
                        GameObject cand = ZNetScene.instance.GetPrefab(SoundNames[a]);
                        if (cand != null && cand.GetComponent<ZNetView>() == null) { s_sfx = cand; } // no ZNetView: a plain effect, safe to instantiate locally
                    }
                }
                if (s_sfx == null) { return; }
                // A plain local Instantiate, so only this client hears it.
                GameObject impact = UnityEngine.Object.Instantiate(s_sfx, pos, Quaternion.identity);
                ZSFX zsfx = impact.GetComponentInChildren<ZSFX>();
                if (zsfx != null) { zsfx.m_minVol = 1f; zsfx.m_maxVol = 1f; zsfx.m_minPitch = 0.4f; zsfx.m_maxPitch = 0.45f; } // dull: low pitch
                if (impact.GetComponent<TimedDestruction>() == null) { UnityEngine.Object.Destroy(impact, 3f); } // safety net beyond its own self-destruct
            }
            catch (Exception e) { Quiet.Once("TerrainHealth: DigFloor.PlayThud", e); }
        }


        /// <summary>
        /// Tried in order; the first found without a ZNetView is used.
        /// </summary>
        static readonly string[] SoundNames = { "sfx_rock_hit", "sfx_build_hammer_stone", "sfx_wood_hit" };
        static float s_nextSound;
        static GameObject s_sfx;
        static ZNetScene s_sfxScene;
    }
}
