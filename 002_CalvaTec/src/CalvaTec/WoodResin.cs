/*
 * Scales the Resin count in drop lists built while tree-related code runs. Patches on
 * TreeBase.RPC_Damage, TreeLog.Destroy and DropOnDestroyed.OnDestroyed (for tree-type
 * destructibles only) bracket those calls with Enter and Leave on a shared depth counter. The
 * DropTable.GetDropList postfix acts only while that counter is above zero and rewrites the Resin
 * entries in place. Finalizers call Leave even if the patched method throws, so the counter
 * returns to zero after each outermost call and other drop tables are left alone.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // Scales the Resin in drops of felled trees and logs. 1 keeps vanilla,
    // 2 = double, 1.5 = half chance of one extra, 10 = ten times, 0 = none.
    internal static class WoodResin
    {
        internal const string ResinName = "Resin";

        internal static float Mult
        {
            get
            {
                if (TestMult >= 0f) { return TestMult; }
                float v = PrireTo.BalanceExtra.Num("drop_rates",
                    "wood_resin_mult", 2f);
                // A TestMult of 0 or more overrides the config. Negative values become 0 and
                // values above 10 become 10.
                return v < 0f ? 0f : (v > 10f ? 10f : v);
            }
        }

        /// <summary>
        /// A depth count, so nested bracketed calls stay active until the outermost one leaves.
        /// Leave never takes it below 0.
        /// </summary>
        private static int s_depth;
        internal static bool Active { get { return s_depth > 0; } }

        internal static void Enter() { s_depth++; }
        internal static void Leave() { if (s_depth > 0) { s_depth--; } }

        internal static bool IsTreeStump(Component c)
        {
            var d = c != null ? c.GetComponent<Destructible>() : null;
            return d != null && d.m_destructibleType == DestructibleType.Tree;
        }

        internal static int Count(List<GameObject> list)
        {
            int n = 0;
            if (list != null)
            {
                // Entries match the name Resin exactly, and null entries are skipped.
                foreach (GameObject g in list) { if (g != null && g.name == ResinName) { n++; } }
            }
            return n;
        }

        // Adjusts the Resin entries to factor*count, unbiased; returns the new count.
        internal static int Scale(List<GameObject> list, float mult)
        {
            if (list == null) { return 0; }
            GameObject template = null; int n = 0;
            foreach (GameObject g in list)
            {
                if (g != null && g.name == ResinName) { n++; if (template == null) { template = g; } }
            }
            // Nothing changes without Resin or when the factor is within 0.0001 of 1.
            if (n == 0 || Mathf.Abs(mult - 1f) < 0.0001f) { return n; }
            float expect = n * mult;
            // With n = 2 and mult 1.5, expect is 3 and target is 3. With n = 1 at 1.5, target is 1
            // with a 0.5 chance of becoming 2. The epsilon keeps float error from dropping a whole
            // unit.
            int target = (int)Mathf.Floor(expect + 0.0001f);
            float frac = expect - target;
            if (frac > 0.0001f && UnityEngine.Random.value < frac) { target++; }
            if (target > n)
            {
                // Added entries all reference the first Resin object found.
                for (int i = n; i < target; i++) { list.Add(template); }       // 1→2, 1→3
            }
            else
            {
                // Walks backwards so removals don't shift unvisited indices, and stops once only
                // target Resin remain. A mult of 0 removes them all.
                for (int i = list.Count - 1; i >= 0 && n > target; i--)       // 2→0, 2/3→1
                {
                    if (list[i] != null && list[i].name == ResinName) { list.RemoveAt(i); n--; }
                }
            }
            return target;
        }

        internal static float TestMult = -1f;                                   // in-game unit-test hook (-1 = use config)
    }

    // Drop lists built while a tree takes damage, a log is destroyed or a
    // destructible tree breaks get their Resin scaled.
    [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
    internal static class TreeBase_RPC_Damage_WoodResin
    {
        /// <summary>
        /// The finalizer runs even if RPC_Damage throws, keeping Enter and Leave balanced.
        /// </summary>
        private static void Prefix() { WoodResin.Enter(); }
        private static void Finalizer() { WoodResin.Leave(); }
    }

    [HarmonyPatch(typeof(TreeLog), "Destroy", new Type[] { typeof(HitData), typeof(bool) })]
    internal static class TreeLog_Destroy_WoodResin
    {
        private static void Prefix() { WoodResin.Enter(); }
        private static void Finalizer() { WoodResin.Leave(); }
    }

    [HarmonyPatch(typeof(DropOnDestroyed), "OnDestroyed")]
    internal static class DropOnDestroyed_OnDestroyed_WoodResin
    {
        private static void Prefix(DropOnDestroyed __instance, out bool __state)
        {
            __state = false;                                                    // only a tree may enter WoodResin's branch
            try
            {
                // __state records whether Enter ran, so Finalizer calls Leave only then. A failing
                // check leaves it false and the counter untouched.
                __state = WoodResin.IsTreeStump(__instance);
            }
            catch (Exception e)
            {
                PrireTo.Quiet.Once("WoodResin: DropOnDestroyed prefix", e);
            }

            if (__state)
            {
                WoodResin.Enter();
            }
        }

        private static void Finalizer(bool __state)
        {
            if (__state)
            {
                WoodResin.Leave();
            }
        }
    }

    [HarmonyPatch(typeof(DropTable), "GetDropList", new Type[] { })]
    internal static class DropTable_GetDropList_WoodResin
    {
        private static void Postfix(List<GameObject> __result)
        {
            // Outside a bracketed call, or with a null result, the list is left as is.
            if (!WoodResin.Active || __result == null) { return; }
            try
            {
                WoodResin.Scale(__result, WoodResin.Mult);
            }
            catch (Exception e)
            {
                PrireTo.Quiet.Once("WoodResin: GetDropList postfix", e);
            }
        }
    }
}
