using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using PrireTo;
using UnityEngine;

namespace AlbeVik
{
    // [terrain] seam_fix: ground edits reach every 64 m patch that their real brush touches (+1 m),
    // and ATM never resizes an edit that is not the local player's own.
    internal static class SeamFix
    {
        internal static bool On { get { Balance b = Balance.Current; return b == null || b.SeamFix; } }

        // True while the owner applies another player's vanilla edit (RPC_ApplyOperation).
        [ThreadStatic] internal static bool Foreign;

        // atm16_double_offset_fix: ATM's Shift+scroll size is counted once in the patch search.
        internal static bool DoubleOffsetFix { get { return BalanceExtra.Flag("terrain", "atm16_double_offset_fix", true); } }
    }

    // What the last terrain op's patch search used, for the atm16offset / seamflat self-tests.
    internal static class Atm16
    {
        internal static float LastSearch;   // the radius the patches were searched with
        internal static float LastPassed;   // the radius the op carried into its Awake
        internal static float LastReal;     // the radius the edit really gets: its own + ATM's size once
        internal static bool TestRaw;       // the self-test's raw path: the game's search, no fix

        // The op being woken, read by the FindHeightmap patch.
        [ThreadStatic] internal static TerrainOp Waking;
    }

    // Remembers the op while it wakes, so its patch search can be widened.
    [HarmonyPatch(typeof(TerrainOp), "Awake")]
    internal static class TerrainOp_Awake_SeamFix
    {
        private static void Prefix(TerrainOp __instance, out TerrainOp __state)
        {
            __state = Atm16.Waking;
            if (__instance == null || __instance.m_settings == null) return;
            Atm16.Waking = __instance;
            Atm16.LastPassed = __instance.m_settings.GetRadius();
            float own = TerrainCost.BaseRadius(__instance.gameObject);
            Atm16.LastReal = own > 0f && !TerrainCost.IsFixed(__instance.gameObject)
                ? Mathf.Clamp(own + TerrainCost.AtmOffset(), 0.5f, Mathf.Max(0.5f, TerrainCost.AtmMaxRadius()))
                : Atm16.LastPassed;
        }

        private static void Finalizer(TerrainOp __state) { Atm16.Waking = __state; }
    }

    // The patch search of a waking op: the real brush + 1 m, so the edges of the neighbouring
    // patches get the edit too. The 3.3.6 margin (fix off) added ATM's size on top of the passed
    // radius, which ATM 1.6 has already widened.
    [HarmonyPatch(typeof(Heightmap), "FindHeightmap", new[] { typeof(Vector3), typeof(float), typeof(List<Heightmap>) })]
    internal static class Heightmap_FindHeightmap_SeamFix
    {
        private static void Prefix(ref float radius)
        {
            if (Atm16.Waking == null) return;
            if (Atm16.TestRaw || !SeamFix.On) { Atm16.LastSearch = radius; return; }
            float r = SeamFix.DoubleOffsetFix
                ? Mathf.Max(Atm16.LastPassed, Atm16.LastReal)
                : radius + TerrainCost.AtmOffset();
            radius = Mathf.Max(radius, r + 1f);
            Atm16.LastSearch = radius;
        }
    }

    // Another player's edit is applied as it was made: ATM's size here is not put on it.
    [HarmonyPatch(typeof(TerrainComp), "RPC_ApplyOperation")]
    internal static class TerrainComp_RPC_ApplyOperation_SeamFix
    {
        private static void Prefix(long sender, out bool __state)
        {
            __state = SeamFix.Foreign;
            if (SeamFix.On && sender != ZDOMan.GetSessionID()) SeamFix.Foreign = true;
        }

        private static void Finalizer(bool __state) { SeamFix.Foreign = __state; }
    }

    // ATM resizes an op as it wakes; not for an edit the owner applies for someone else, nor for
    // this mod's own messages (RemoteOp.Applying).
    [HarmonyPatch]
    internal static class AtmModifierGuard
    {
        private static MethodBase s_target;

        private static bool Prepare()
        {
            Type rm = AccessTools.TypeByName("TerrainTools.Core.RadiusModifier");
            s_target = rm != null ? AccessTools.Method(rm, "TerrainOpAwakeModifyRadius") : null;
            return s_target != null;
        }

        private static MethodBase TargetMethod() { return s_target; }

        private static bool Prefix()
        {
            return !(SeamFix.On && (SeamFix.Foreign || RemoteOp.Applying));
        }
    }

    // The result of a seam scan: the ground points that two 64 m patches share, and how far
    // apart the two patches hold them.
    internal sealed class SeamResult
    {
        internal int Points;
        internal float MaxSaved;     // the two patches' saved edits differ by this much
        internal float MaxDrawn;     // the drawn heights differ by this much
        internal int OverSaved;      // points whose saved edits differ by more than 1 cm
        internal readonly List<string> Worst = new List<string>();

        internal string Text()
        {
            return Points + " seam points, saved gap max " + MaxSaved.ToString("0.000", CultureInfo.InvariantCulture)
                + " m (" + OverSaved + " over 1 cm), drawn gap max " + MaxDrawn.ToString("0.000", CultureInfo.InvariantCulture) + " m";
        }
    }

    internal static class SeamScan
    {
        private static readonly FieldInfo f_lv = AccessTools.Field(typeof(TerrainComp), "m_levelDelta");
        private static readonly FieldInfo f_sm = AccessTools.Field(typeof(TerrainComp), "m_smoothDelta");
        private static readonly FieldInfo f_mod = AccessTools.Field(typeof(TerrainComp), "m_modifiedHeight");
        private static readonly FieldInfo f_ops = AccessTools.Field(typeof(TerrainComp), "m_operations");
        private static readonly FieldInfo f_w = AccessTools.Field(typeof(TerrainComp), "m_width");

        // The edit a patch has saved for one ground point (0 where it holds none).
        internal static float Saved(TerrainComp tc, int i)
        {
            bool[] mod = tc != null ? f_mod.GetValue(tc) as bool[] : null;
            if (mod == null || i < 0 || i >= mod.Length || !mod[i]) return 0f;
            return ((float[])f_lv.GetValue(tc))[i] + ((float[])f_sm.GetValue(tc))[i];
        }

        internal static int Operations(TerrainComp tc)
        {
            return tc != null && f_ops != null ? (int)f_ops.GetValue(tc) : 0;
        }

        private static Vector3 Point(Heightmap hm, int x, int y)
        {
            return hm.transform.position + new Vector3((x - hm.m_width / 2) * hm.m_scale, 0f, (y - hm.m_width / 2) * hm.m_scale);
        }

        // Every shared ground point within radius of the centre, compared patch against patch.
        internal static SeamResult Scan(Vector3 centre, float radius)
        {
            var res = new SeamResult();
            var maps = new List<Heightmap>();
            Heightmap.FindHeightmap(centre, radius, maps);
            var worst = new List<KeyValuePair<float, string>>();
            for (int a = 0; a < maps.Count; a++)
            {
                for (int b = a + 1; b < maps.Count; b++)
                {
                    Heightmap ha = maps[a], hb = maps[b];
                    TerrainComp ta = ha.GetAndCreateTerrainCompiler(), tb = hb.GetAndCreateTerrainCompiler();
                    int w = ha.m_width;
                    for (int y = 0; y <= w; y++)
                    {
                        for (int x = 0; x <= w; x++)
                        {
                            if (x != 0 && y != 0 && x != w && y != w) continue;
                            Vector3 p = Point(ha, x, y);
                            if (Utils.DistanceXZ(p, centre) > radius) continue;
                            int bx, by;
                            hb.WorldToVertex(p, out bx, out by);
                            if (bx < 0 || by < 0 || bx > w || by > w || (Point(hb, bx, by) - p).sqrMagnitude > 0.01f) continue;
                            float saved = Mathf.Abs(Saved(ta, y * (w + 1) + x) - Saved(tb, by * (w + 1) + bx));
                            float drawn = Mathf.Abs(ha.GetHeight(x, y) - hb.GetHeight(bx, by));
                            res.Points++;
                            res.MaxSaved = Mathf.Max(res.MaxSaved, saved);
                            res.MaxDrawn = Mathf.Max(res.MaxDrawn, drawn);
                            if (saved > 0.01f) res.OverSaved++;
                            if (saved > 0.01f || drawn > 0.01f)
                                worst.Add(new KeyValuePair<float, string>(Mathf.Max(saved, drawn), "at " + p.ToString("F1") + ": saved gap "
                                    + saved.ToString("0.000", CultureInfo.InvariantCulture) + " m, drawn gap " + drawn.ToString("0.000", CultureInfo.InvariantCulture) + " m"));
                        }
                    }
                }
            }
            worst.Sort((x, y) => y.Key.CompareTo(x.Key));
            for (int i = 0; i < worst.Count && i < 5; i++) res.Worst.Add(worst[i].Value);
            return res;
        }
    }
}
