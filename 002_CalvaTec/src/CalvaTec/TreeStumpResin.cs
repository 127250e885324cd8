/*
 * Scales the Resin that woodcutting drops and scales boss fire, poison and spirit damage against
 * players. Three Harmony hooks, on a tree taking damage, a log being destroyed and a tree stump
 * being destroyed, raise a shared depth counter for the length of the original call, and their
 * finalizers lower it again. While the counter is above zero, a postfix on DropTable.GetDropList
 * rewrites each returned list's Resin entries in place through WoodResin.Scale. WoodResinTest is a
 * coroutine harness that lists the game's woodcutting tables, confirms the patches are registered
 * and compares seeded vanilla and scaled rolls. A separate Character.RPC_Damage prefix multiplies
 * three damage types on boss hits against players.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using PrireTo;

namespace CalvaTec
{
    // Wood Resin from woodcutting. While a tree (TreeBase.RPC_Damage), a log (TreeLog.Destroy) or a
    // tree stump (DropOnDestroyed.OnDestroyed on a Tree-type Destructible) is being destroyed, every
    // DropTable.GetDropList result has its Resin count scaled by [drop_rates] wood_resin_mult
    // (default 2.0, clamped to 0-10). The drop table stays the only place the amount is rolled.
    internal static class WoodResin
    {
        internal const string ResinName = "Resin";   // prefab name of the Resin item
        /// <summary>
        /// Nesting depth of the active woodcutting hooks, so an inner hook finishing does not end
        /// scaling while an outer one is still running.
        /// </summary>
        private static int s_depth;

        // multiplier from the balance config: 2.0 by default, clamped to 0-10
        internal static float Mult
        {
            get
            {
                // A negative TestMult means no override; zero and every positive value are
                // honoured as they are.
                if (TestMult >= 0f) return TestMult;   // the test harness forces its own multiplier
                float m = BalanceExtra.Num("drop_rates", "wood_resin_mult", 2f);
                // For example a configured 12 becomes 10 and -1 becomes 0.
                return m < 0f ? 0f : (m > 10f ? 10f : m);
            }
        }
        /// <summary>
        /// True only while at least one woodcutting hook is inside its original method.
        /// </summary>
        internal static bool Active { get { return s_depth > 0; } }
        internal static float TestMult = -1f;
        internal static void Enter() { s_depth++; }
        /// <summary>
        /// An unmatched Leave leaves the depth at zero instead of making it negative.
        /// </summary>
        internal static void Leave() { if (s_depth > 0) s_depth--; }

        // a Destructible of the Tree type (tree stumps)
        internal static bool IsTreeStump(Component c)
        {
            // A null component or one without a Destructible counts as not a stump.
            Destructible d = (c != null) ? c.GetComponent<Destructible>() : null;
            return d != null && d.m_destructibleType == DestructibleType.Tree;
        }

        /// <summary>
        /// Counts entries whose GameObject name is exactly the Resin prefab name; a null list
        /// counts as zero.
        /// </summary>
        internal static int Count(List<GameObject> list)
        {
            int n = 0;
            if (list != null)
                foreach (GameObject g in list)
                    if (g != null && g.name == ResinName) n++;
            return n;
        }

        // scales the Resin entries by mult: the whole part exactly, the fraction by chance. Extra
        // entries are copies of the first Resin entry; surplus ones are removed from the end.
        internal static int Scale(List<GameObject> list, float mult)
        {
            if (list == null) return 0;
            GameObject proto = null;
            int n = 0;
            foreach (GameObject g in list)
                if (g != null && g.name == ResinName) { n++; if (proto == null) proto = g; }
            // With no Resin or a multiplier of about 1 the list is left untouched, so no random
            // number is drawn either.
            if (n == 0 || Mathf.Abs(mult - 1f) < 0.0001f) return n;
            float want = n * mult;
            // Example: 3 Resin at x2.5 gives want 7.5, base 7 and frac 0.5, so a 50% roll makes it
            // 8. The 0.0001 nudge keeps a product like 5.99999 from flooring to 5.
            int base_ = (int)Mathf.Floor(want + 0.0001f);
            float frac = want - base_;
            if (frac > 0.0001f && UnityEngine.Random.value < frac) base_++;
            // Added entries are references to the same first Resin object. Removal walks from the
            // end and skips other items, so a multiplier of 0 strips every Resin entry and keeps
            // the rest.
            if (base_ > n)
                for (int i = n; i < base_; i++) list.Add(proto);
            else if (n > base_)
                for (int i = list.Count - 1; i >= 0 && n > base_; i--)
                    if (list[i] != null && list[i].name == ResinName) { list.RemoveAt(i); n--; }
            // Returns the new Resin count; the postfix ignores it.
            return base_;
        }
    }

    // a tree being cut down
    [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
    internal static class TreeBase_RPC_Damage_WoodResin
    {
        /// <summary>
        /// The finalizer runs even when the original method throws, so the depth always returns to
        /// its earlier value.
        /// </summary>
        private static void Prefix() { WoodResin.Enter(); }
        private static void Finalizer() { WoodResin.Leave(); }
    }

    // a log being destroyed
    [HarmonyPatch(typeof(TreeLog), "Destroy", new Type[] { typeof(HitData), typeof(bool) })]
    internal static class TreeLog_Destroy_WoodResin
    {
        private static void Prefix() { WoodResin.Enter(); }
        private static void Finalizer() { WoodResin.Leave(); }
    }

    // tree stumps only
    [HarmonyPatch(typeof(DropOnDestroyed), "OnDestroyed")]
    internal static class DropOnDestroyed_OnDestroyed_WoodResin
    {
        /// <summary>
        /// __state records whether Enter was called, so the finalizer calls Leave only for a
        /// matching Enter.
        /// </summary>
        private static void Prefix(DropOnDestroyed __instance, out bool __state)
        {
            __state = false;
            // If the stump check throws, the call is treated as not a stump and no scaling
            // happens.
            try { __state = WoodResin.IsTreeStump(__instance); }
            catch (Exception e) { Quiet.Once("WoodResin: DropOnDestroyed prefix", e); }
            if (__state) WoodResin.Enter();
        }
        private static void Finalizer(bool __state) { if (__state) WoodResin.Leave(); }
    }

    /// <summary>
    /// Only the parameterless GetDropList overload is patched.
    /// </summary>
    [HarmonyPatch(typeof(DropTable), "GetDropList", new Type[] { })]
    internal static class DropTable_GetDropList_WoodResin
    {
        private static void Postfix(List<GameObject> __result)
        {
            // Outside the woodcutting hooks the list passes through unchanged.
            if (!WoodResin.Active || __result == null) return;
            try
            {
                float m = WoodResin.Mult;
                WoodResin.Scale(__result, m);
            }
            catch (Exception e) { Quiet.Once("WoodResin: GetDropList postfix", e); }   // the game still gets the unscaled list
        }
    }

    /// <summary>
    /// Test harness that reports the woodcutting drop tables and checks the scaling against seeded
    /// vanilla rolls.
    /// </summary>
    internal static class WoodResinTest
    {
        private sealed class Table { internal string Prefab, Kind, Line; internal DropTable T; }

        // "Resin <min>-<max> weight <w>/<total>, table drops <dropMin>-<dropMax> chance <c>" for the Resin row
        private static string ResinLine(DropTable t)
        {
            // Describes only the first Resin row; returns null when the table has none, which is
            // how the scan picks its tables.
            if (t == null || t.m_drops == null) return null;
            float total = 0f;
            // The total weight is summed over all rows, not only the Resin row.
            foreach (DropTable.DropData d in t.m_drops) total += d.m_weight;
            foreach (DropTable.DropData d in t.m_drops)
                if (d.m_item != null && d.m_item.name == WoodResin.ResinName)
                    return "Resin " + d.m_stackMin + "-" + d.m_stackMax + " weight " + d.m_weight.ToString("0.##", CultureInfo.InvariantCulture) + "/" + total.ToString("0.##", CultureInfo.InvariantCulture) +
                        ", table drops " + t.m_dropMin + "-" + t.m_dropMax + " chance " + t.m_dropChance.ToString("0.##", CultureInfo.InvariantCulture) + (t.m_oneOfEach ? " one-of-each" : "");
            return null;
        }

        /// <summary>
        /// True when cls supplied a prefix or postfix on m; finalizers are not inspected, so the
        /// hook classes are found through their prefixes.
        /// </summary>
        private static bool OurPatch(MethodBase m, Type cls)
        {
            if (m == null) return false;
            Patches info = Harmony.GetPatchInfo(m);
            if (info == null) return false;
            foreach (Patch p in info.Prefixes) if (p.PatchMethod.DeclaringType == cls) return true;
            foreach (Patch p in info.Postfixes) if (p.PatchMethod.DeclaringType == cls) return true;
            return false;
        }

        // n GetDropList calls on a fixed seed, Resin summed over every result
        private static int Run(DropTable t, int seed, int n, float mult, bool wood)
        {
            int r = 0;
            // Seeding from a fixed value lets calls made with the same seed see the same roll
            // sequence.
            UnityEngine.Random.InitState(seed);
            WoodResin.TestMult = mult;
            // Entering makes WoodResin.Active true, so the real postfix scales every GetDropList
            // result in the loop.
            if (wood) WoodResin.Enter();
            try { for (int i = 0; i < n; i++) r += WoodResin.Count(t.GetDropList()); }
            finally { if (wood) WoodResin.Leave(); WoodResin.TestMult = -1f; }
            return r;
        }

        /// <summary>
        /// check receives a test name, a pass flag and a detail string; skip is never called here.
        /// </summary>
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            ZNetScene zs = ZNetScene.instance;
            // Prefabs come from ZNetScene, so a world must be loaded.
            if (zs == null) { check("woodresin", false, "needs a loaded world"); yield break; }
            float mult = WoodResin.Mult;
            log("woodresin: [drop_rates] wood_resin_mult = " + mult.ToString("0.###", CultureInfo.InvariantCulture));

            List<Table> tables = new List<Table>();
            List<string> deferred = new List<string>();
            int nTrees = 0, nLogs = 0, nStumps = 0;
            foreach (GameObject prefab in zs.m_prefabs)
            {
                if (prefab == null) continue;
                TreeBase tb = prefab.GetComponent<TreeBase>();
                TreeLog lg = prefab.GetComponent<TreeLog>();
                DropOnDestroyed d = prefab.GetComponent<DropOnDestroyed>();
                // A prefab carrying more than one of these components is listed once for each
                // kind.
                if (tb != null) { string ln = ResinLine(tb.m_dropWhenDestroyed); if (ln != null) { Table t = new Table(); t.Prefab = prefab.name; t.Kind = "tree"; t.Line = ln; t.T = tb.m_dropWhenDestroyed; tables.Add(t); nTrees++; } }
                if (lg != null) { string ln = ResinLine(lg.m_dropWhenDestroyed); if (ln != null) { Table t = new Table(); t.Prefab = prefab.name; t.Kind = "log"; t.Line = ln; t.T = lg.m_dropWhenDestroyed; tables.Add(t); nLogs++; } }
                if (d != null)
                {
                    string ln = ResinLine(d.m_dropWhenDestroyed);
                    if (ln != null)
                    {
                        // Destructibles with Resin that are not tree stumps are only logged, since
                        // the stump hook ignores them.
                        if (WoodResin.IsTreeStump(d)) { Table t = new Table(); t.Prefab = prefab.name; t.Kind = "stump"; t.Line = ln; t.T = d.m_dropWhenDestroyed; tables.Add(t); nStumps++; }
                        else deferred.Add(prefab.name + " (" + ln + ")");
                    }
                }
            }
            foreach (Table t in tables) log("woodresin | " + t.Kind + " " + t.Prefab + ": " + t.Line);
            log("woodresin | left vanilla (DropOnDestroyed with Resin, not a tree): " + (deferred.Count == 0 ? "none" : string.Join("; ", deferred.ToArray())));
            check("woodresin: woodcutting tables with Resin found (trees + stumps)", nTrees + nStumps > 0, nTrees + " tree(s), " + nStumps + " stump(s)");
            log("woodresin: INFO " + nLogs + " log table(s) with Resin (the game's logs drop none)");

            check("woodresin: the three woodcutting hooks and the GetDropList postfix are live",
                OurPatch(AccessTools.Method(typeof(TreeBase), "RPC_Damage"), typeof(TreeBase_RPC_Damage_WoodResin)) &&
                OurPatch(AccessTools.Method(typeof(TreeLog), "Destroy", new Type[] { typeof(HitData), typeof(bool) }), typeof(TreeLog_Destroy_WoodResin)) &&
                OurPatch(AccessTools.Method(typeof(DropOnDestroyed), "OnDestroyed"), typeof(DropOnDestroyed_OnDestroyed_WoodResin)) &&
                OurPatch(AccessTools.Method(typeof(DropTable), "GetDropList", new Type[] { }), typeof(DropTable_GetDropList_WoodResin)),
                "Harmony patch info");

            // Wrapping the list in commas and stripping spaces lets ",Resin," match only a whole
            // entry: "a, Resin" becomes ",a,Resin,".
            string except = "," + BalanceExtra.StrList("drop_rates", "exempt_items", "chest_hildir1,chest_hildir2,chest_hildir3,DyrnwynHiltFragment,KnifeVoid,MemorialCoal,BloodGoldKey,MoldKeys,MoldArmorGoldChest,MoldArmorGoldHelmet,MoldArmorGoldLegs,MoldArmorMageChest,MoldArmorMageHelmet,MoldArmorMageLegs,MoldArmorMediumHelmet,MoldArmorMediumLegs,MoldArmormediumChest,TrophyDeerWhite,TrophyCultist_Hildir,TrophySkeletonHildir,TrophyGoblinBruteBrosBrute,TrophyGoblinBruteBrosShaman,TrophyKvastur,RawMeat,DeerMeat,NeckTail,WolfMeat,LoxMeat,ChickenMeat,HareMeat,SerpentMeat,BugMeat,AsksvinMeat,VoltureMeat,BoneMawSerpentMeat,BjornMeat,MooseMeat,SealBlubber,Resin").Replace(" ", "") + ",";
            check("woodresin: creatures stay vanilla (Resin in [drop_rates] exempt_items)", except.IndexOf(",Resin,") >= 0,
                "exempt_items " + (except.IndexOf(",Resin,") >= 0 ? "has" : "LACKS") + " Resin");

            // Yields one frame between the static checks and the roll runs.
            yield return null;

            // the harness drives the rolls directly on fixed seeds and restores the random state afterwards
            UnityEngine.Random.State rngBefore = UnityEngine.Random.state;
            int n = 0;
            int totalVanilla = 0, totalWood = 0;
            // integer multipliers must match exactly; fractional ones within 10% (at least 3) of vanilla x mult
            bool fullStack = Mathf.Abs(mult - Mathf.Round(mult)) < 0.0001f;
            try
            {
                foreach (Table t in tables)
                {
                    int seed = 70000 + n++;
                    // All three runs reuse the seed, so they roll the same base drops.
                    int vanilla = Run(t.T, seed, 400, -1f, false);     // Scale never runs
                    int wood = Run(t.T, seed, 400, -1f, true);
                    // A forced multiplier of 1 makes Scale return early, so this run must equal
                    // vanilla.
                    int full = Run(t.T, seed, 400, 1f, true);    // multiplier 1 must equal vanilla
                    totalVanilla += vanilla; totalWood += wood;
                    // Example: x1.5 with vanilla 200 expects 300 within max(3, 30) = 30; x2 with
                    // vanilla 37 needs exactly 74.
                    bool ok = fullStack ? wood == Mathf.RoundToInt(vanilla * mult)
                                        : Mathf.Abs(wood - vanilla * mult) <= Mathf.Max(3f, vanilla * mult * 0.10f);
                    check("woodresin " + t.Kind + " " + t.Prefab + ": Resin per " + 400 + " drops = vanilla x " + mult.ToString("0.###", CultureInfo.InvariantCulture) +
                            " (fail-first: multiplier 1 = vanilla" + (vanilla > 0 ? " and differs" : "") + ")",
                        ok && full == vanilla && (vanilla == 0 || Mathf.Abs(mult - 1f) < 0.0001f || full != wood),
                        "vanilla " + vanilla + ", woodcutting " + wood + ", forced x1 " + full + " (" + (vanilla / 400f).ToString("0.###", CultureInfo.InvariantCulture) + " -> " + (wood / 400f).ToString("0.###", CultureInfo.InvariantCulture) + " per drop)");
                }
            }
            finally
            {
                // Puts back the game's random state consumed by the seeded runs.
                UnityEngine.Random.state = rngBefore;
            }
            log("woodresin: total Resin over " + tables.Count + " table(s) x " + 400 + " drops: vanilla " + totalVanilla + ", woodcutting " + totalWood);
        }
    }

    /// <summary>
    /// Patches RPC_Damage for the local player skip and the fire, poison and spirit scaling of boss
    /// hits.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class Character_RPC_Damage_BossDots
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (hit == null) return;
                // Only players are affected; boss hits on other characters keep their damage.
                if (!(__instance is Player)) return;
                if (!BalanceExtra.Flag("bosses", "enabled", true)) return;
                Character att = hit.GetAttacker();
                if (att == null || !att.IsBoss()) return;   // only hits from bosses
                // The local player is left unscaled only when SeasonExempt marks them exempt and
                // exempt_vanilla_hits is on.
                if (__instance == Player.m_localPlayer && SeasonExempt.LocalExempt && BalanceExtra.Flag("bosses", "exempt_vanilla_hits", false)) return;
                // boss fire, poison and spirit damage against players scaled by [bosses] damage_mult
                float x = Mathf.Max(0f, BalanceExtra.Num("bosses", "damage_mult", 1.25f));
                // The HitData is changed in place before the original RPC_Damage reads it; a
                // multiplier of 0 removes these three damage types.
                hit.m_damage.m_fire *= x;
                hit.m_damage.m_poison *= x;
                hit.m_damage.m_spirit *= x;
            }
            catch (Exception e) { Quiet.Once("BossDifficulty: Character_RPC_Damage_BossDots.Prefix", e); }
        }
    }
}
