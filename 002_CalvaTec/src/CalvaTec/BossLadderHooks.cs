using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // Self-test for the woodcutting Resin multiplier: lists the live drop
    // tables that carry Resin and compares seeded drop counts with and
    // without the woodcutting context.
    internal static class WoodResinTest
    {
        // The Resin line of a drop table's listing — null when the table has
        // no Resin.
        private static string ResinLine(DropTable t)
        {
            if (t == null || t.m_drops == null) { return null; }
            float sum = 0f;
            // The sum of all weights is shown as the denominator, so a Resin weight of 1 among
            // total weights of 4 reads "weight 1/4".
            foreach (DropTable.DropData d in t.m_drops) { sum += d.m_weight; }
            foreach (DropTable.DropData d in t.m_drops)
            {
                if (d.m_item != null && d.m_item.name == "Resin")
                {
                    return "Resin " + d.m_stackMin + "-" + d.m_stackMax
                        + " weight " + d.m_weight.ToString("0.##",
                            System.Globalization.CultureInfo.InvariantCulture)
                        + "/" + sum.ToString("0.##",
                            System.Globalization.CultureInfo.InvariantCulture)
                        + ", table drops " + t.m_dropMin + "-" + t.m_dropMax
                        + " chance " + t.m_dropChance.ToString("0.##",
                            System.Globalization.CultureInfo.InvariantCulture)
                        + (t.m_oneOfEach ? " one-of-each" : "");
                }
            }
            return null;
        }

        // True when a prefix or postfix of the given class is live on the method.
        private static bool OurPatch(System.Reflection.MethodBase m, Type cls)
        {
            if (m == null) { return false; }
            Patches pi = Harmony.GetPatchInfo(m);
            if (pi == null) { return false; }
            // Only prefixes and postfixes count. A transpiler or finalizer from the class would
            // not make this true.
            foreach (Patch p in pi.Prefixes) { if (p.PatchMethod.DeclaringType == cls) { return true; } }
            foreach (Patch p in pi.Postfixes) { if (p.PatchMethod.DeclaringType == cls) { return true; } }
            return false;
        }

        // One table's Resin count over `n` GetDropList calls from a fixed
        // seed. `wood` enters the woodcutting context around the draws;
        // `mult` < 0 uses the configured multiplier.
        private static int Run(DropTable t, int seed, int n, float mult, bool wood)
        {
            int total = 0;
            // Reseeding before each run makes the vanilla, configured and forced-x1 runs draw the
            // same random sequence.
            UnityEngine.Random.InitState(seed);
            WoodResin.TestMult = mult;
            if (wood) { WoodResin.Enter(); }
            try
            {
                for (int i = 0; i < n; i++) { total += WoodResin.Count(t.GetDropList()); }
            }
            finally
            {
                if (wood) { WoodResin.Leave(); }
                // Reset in finally so a throwing draw never leaves the test multiplier or the
                // woodcutting context active for real drops.
                WoodResin.TestMult = -1f;
            }
            return total;
        }

        // Lists the Resin lines of the loaded tree, log and stump tables,
        // checks that the woodcutting hooks are patched in and inactive
        // outside them, then compares vanilla against multiplied counts on
        // the same tables and seed. The RNG state is restored afterwards.
        internal static System.Collections.IEnumerator Run(Action<string> log,
            Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            ZNetScene zs = ZNetScene.instance;
            // Without a loaded world there are no prefabs to scan, so the test records a failure
            // and stops.
            if (zs == null) { check("woodresin", false, "needs a loaded world"); yield break; }

            float configured = WoodResin.Mult;
            log("woodresin: [drop_rates] wood_resin_mult = "
                + configured.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));

            List<Table> tables = new List<Table>();
            List<string> vanilla = new List<string>();
            int trees = 0, logs = 0, stumps = 0;
            foreach (GameObject p in zs.m_prefabs)
            {
                if (p == null) { continue; }
                TreeBase tb = p.GetComponent<TreeBase>();
                TreeLog tl = p.GetComponent<TreeLog>();
                DropOnDestroyed dod = p.GetComponent<DropOnDestroyed>();
                if (tb != null)
                {
                    string line = ResinLine(tb.m_dropWhenDestroyed);
                    if (line != null) { tables.Add(new Table { Prefab = p.name, Kind = "tree", Line = line, T = tb.m_dropWhenDestroyed }); trees++; }
                }
                if (tl != null)
                {
                    string line = ResinLine(tl.m_dropWhenDestroyed);
                    if (line != null) { tables.Add(new Table { Prefab = p.name, Kind = "log", Line = line, T = tl.m_dropWhenDestroyed }); logs++; }
                }
                if (dod != null)
                {
                    string line = ResinLine(dod.m_dropWhenDestroyed);
                    if (line != null)
                    {
                        // A DropOnDestroyed table with Resin that is not a tree stump stays
                        // outside the multiplier and is only listed.
                        if (WoodResin.IsTreeStump(dod)) { tables.Add(new Table { Prefab = p.name, Kind = "stump", Line = line, T = dod.m_dropWhenDestroyed }); stumps++; }
                        else { vanilla.Add(p.name + " (" + line + ")"); }
                    }
                }
            }
            foreach (Table e in tables) { log("woodresin | " + e.Kind + " " + e.Prefab + ": " + e.Line); }
            log("woodresin | left vanilla (DropOnDestroyed with Resin, not a tree): "
                + (vanilla.Count == 0 ? "none" : string.Join("; ", vanilla.ToArray())));
            check("woodresin: woodcutting tables with Resin found (trees + stumps)",
                trees + stumps > 0, trees + " tree(s), " + stumps + " stump(s)");
            // Log tables are counted for information only and never fail the test.
            log("woodresin: INFO " + logs + " log table(s) with Resin (the game's logs drop none)");

            // The checks short-circuit, so the first missing hook ends the lookup. A method that
            // isn't found comes back null, and OurPatch treats null as not live.
            bool hooksLive = OurPatch(AccessTools.Method(typeof(TreeBase), "RPC_Damage"), typeof(TreeBase_RPC_Damage_WoodResin))
                && OurPatch(AccessTools.Method(typeof(TreeLog), "Destroy", new Type[] { typeof(HitData), typeof(bool) }), typeof(TreeLog_Destroy_WoodResin))
                && OurPatch(AccessTools.Method(typeof(DropOnDestroyed), "OnDestroyed"), typeof(DropOnDestroyed_OnDestroyed_WoodResin))
                && OurPatch(AccessTools.Method(typeof(DropTable), "GetDropList", new Type[0]), typeof(DropTable_GetDropList_WoodResin));
            check("woodresin: the three woodcutting hooks and the GetDropList postfix are live", hooksLive, "Harmony patch info");
            check("woodresin: creature drops are not woodcutting (wood_resin_mult never applies outside the three hooks)",
                !WoodResin.Active, "WoodResin.Active " + WoodResin.Active
                + " outside the hooks; creature Resin follows the [drop_rates] star curve (0 stars: amount x "
                + CharacterDrop_DropRates.CommonFactor(0).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                + ")");
            // Yields a frame after the listing and the hook checks, before the seeded draws over
            // every table.
            yield return null;

            const int N = 400;
            // The global Unity RNG is reseeded per run, so its state is saved here and restored in
            // finally so that game randomness after the test is not left on a fixed seed.
            UnityEngine.Random.State saved = UnityEngine.Random.state;
            int seedBase = 70000, total0 = 0, totalM = 0;
            int i = 0;
            // True when the configured multiplier is a whole number (within 0.0001). Then the
            // multiplied count must equal the rounded product exactly. Otherwise it may miss by
            // max(3, 10% of the expected count): vanilla 120 at x1.5 expects 180 and accepts 162
            // to 198.
            bool fractional = Mathf.Abs(configured - Mathf.Round(configured)) < 0.0001f;
            try
            {
                foreach (Table e in tables)
                {
                    // One seed per table, shared by its three runs, so the counts differ only by
                    // the multiplier and not by the draws.
                    int seed = seedBase + (i++);
                    int c0 = Run(e.T, seed, N, -1f, false);   // no wood context — vanilla
                    int cm = Run(e.T, seed, N, -1f, true);    // wood context, configured mult
                    int c1 = Run(e.T, seed, N, 1f, true);     // wood context, forced x1
                    total0 += c0; totalM += cm;
                    bool expect = fractional ? cm == Mathf.RoundToInt(c0 * configured)
                        : Mathf.Abs(cm - c0 * configured) <= Mathf.Max(3f, c0 * configured * 0.1f);
                    check("woodresin " + e.Kind + " " + e.Prefab + ": Resin per " + N
                        + " drops = vanilla x " + configured.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                        + " (fail-first: multiplier 1 = vanilla" + (c0 > 0 ? " and differs" : "") + ")",
                        expect && c1 == c0 && (c0 == 0 || Mathf.Abs(configured - 1f) < 0.0001f || c1 != cm),
                        "vanilla " + c0 + ", woodcutting " + cm + ", forced x1 " + c1
                        + " (" + (c0 / (float)N).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                        + " -> " + (cm / (float)N).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " per drop)");
                }
            }
            finally { UnityEngine.Random.state = saved; }
            log("woodresin: total Resin over " + tables.Count + " table(s) x " + N + " drops: vanilla " + total0 + ", woodcutting " + totalM);
        }

        private sealed class Table
        {
            internal string Prefab;
            internal string Kind;
            internal string Line;
            internal DropTable T;
        }
    }

    // The boss-progression ladder: bosses named in the configured order get
    // health and damage multipliers that grow with their 1-based position
    // (1 + step x position). Bosses not in the list get the flat
    // bosses.health_mult / bosses.damage_mult. Names are matched against
    // the prefab name; a trailing "*" matches the rest of the name.
    internal static class BossLadder
    {
        private const string Sec = "bosses";
        internal const string DefaultOrder =
            "Eikthyr, gd_king, Bonemass, Dragon, GoblinKing, SeekerQueen, Fader, FrozenKing*";

        internal static bool On
        {
            get
            {
                if (TestLadder < 0) { return PrireTo.BalanceExtra.Flag(Sec, "ladder", true); }
                return TestLadder == 1;
            }
        }

        // When true the ladder multiplier never drops below the flat
        // health_mult/damage_mult; false applies the ladder value as is.
        internal static bool Floor
        {
            get
            {
                if (TestFloor < 0) { return PrireTo.BalanceExtra.Flag(Sec, "ladder_floor", true); }
                return TestFloor == 1;
            }
        }

        private static string s_orderText;
        private static string[] s_order = new string[0];

        // The boss's 1-based ladder position, 0 when not listed. The order
        // (`ladder_order`, comma list) is re-parsed whenever its text
        // changes, so an edit applies without a restart.
        internal static int Step(string prefab)
        {
            string raw = PrireTo.BalanceExtra.StrList(Sec, "ladder_order", DefaultOrder);
            // Strings compare by value, and the cache starts null, so the first call always
            // parses. Blank entries from stray commas are dropped.
            if (raw != s_orderText)
            {
                List<string> names = new List<string>();
                foreach (string raw_name in raw.Split(','))
                {
                    string name = raw_name.Trim();
                    if (name.Length > 0) { names.Add(name); }
                }
                s_order = names.ToArray();
                s_orderText = raw;
            }
            // Checked after the parse so the cached order still follows config edits when a prefab
            // is missing.
            if (string.IsNullOrEmpty(prefab)) { return 0; }
            for (int i = 0; i < s_order.Length; i++)
                if (TalsaVan.StarCore.Match(s_order[i], prefab)) { return i + 1; }
            return 0;
        }

        internal static string PrefabOf(Character c)
        {
            if (c == null) { return null; }
            return Utils.GetPrefabName(c.gameObject);
        }

        internal static float Health(string prefab)
        {
            int step = On ? Step(prefab) : 0;
            // Kept at 0.1 or more because the health multiplier is a divisor in ApplyDamage; 0 or
            // a negative value would break it.
            float floor = Mathf.Max(0.1f, PrireTo.BalanceExtra.Num(Sec, "health_mult", 1.25f));
            if (step > 0)
            {
                // With the default step 0.10, Bonemass at position 3 gets 1.3, which beats the
                // flat 1.25. Eikthyr at position 1 gets 1.1, which rises to 1.25 only while Floor
                // is on.
                float ladder = Mathf.Max(0.1f, 1f + PrireTo.BalanceExtra.Num(Sec, "ladder_health_step", 0.10f) * step);
                return Floor ? Mathf.Max(floor, ladder) : ladder;     // Floor knob: off -> no cap
            }
            return floor;                                            // unwired: the floor only
        }

        internal static float Damage(string prefab)
        {
            int step = On ? Step(prefab) : 0;
            // A zero floor is allowed here because this is a plain multiplier: 0 makes boss hits
            // deal nothing.
            float floor = Mathf.Max(0f, PrireTo.BalanceExtra.Num(Sec, "damage_mult", 1.25f));
            if (step > 0)
            {
                float ladder = Mathf.Max(0f, 1f + PrireTo.BalanceExtra.Num(Sec, "ladder_damage_step", 0.05f) * step);
                return Floor ? Mathf.Max(floor, ladder) : ladder;     // Floor knob: off -> no cap
            }
            return floor;
        }

        // Test overrides: -1 reads the config, 0/1 force off/on.
        internal static int TestLadder = -1;
        internal static int TestFloor = -1;
    }

    // A boss's Fire/Poison/Spirit damage on a player is multiplied by the
    // boss's ladder damage multiplier.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class Character_RPC_Damage_BossDots
    {
        static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                // Only Fire, Poison and Spirit are scaled in this prefix. The remaining boss
                // damage on players is scaled in ApplyDamage.
                if (hit == null || !(__instance is Player)) { return; }
                if (!PrireTo.BalanceExtra.Flag("bosses", "enabled", true)) { return; }
                Character attacker = hit.GetAttacker();
                if (attacker == null || !attacker.IsBoss()) { return; }
                // The same exemption as in ApplyDamage, so an exempt player is skipped on both
                // paths.
                if (__instance == Player.m_localPlayer && SeasonExempt.LocalExempt
                    && PrireTo.BalanceExtra.Flag("bosses", "exempt_vanilla_hits", false)) { return; }

                float mult = BossLadder.Damage(BossLadder.PrefabOf(attacker));
                hit.m_damage.m_fire  *= mult;
                hit.m_damage.m_poison *= mult;
                hit.m_damage.m_spirit *= mult;
            }
            catch (Exception ex) { PrireTo.Quiet.Once("BossDifficulty: Character_RPC_Damage_BossDots.Prefix", ex); }
        }
    }

    // Boss health and damage scaling: damage dealt to a boss is scaled down
    // by its ladder health multiplier (plus per-extra-player boosts), and a
    // boss's hits on a player are scaled up by its ladder damage multiplier.
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class Character_ApplyDamage_BossDifficulty
    {
        private const string Sec = "bosses";

        static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (hit == null || __instance == null) { return; }
                if (!PrireTo.BalanceExtra.Flag(Sec, "enabled", true)) { return; }

                if (__instance.IsBoss())
                {
                    // The health multiplier grows by one `group_extras` entry per
                    // extra player nearby (the last entry repeats), and the
                    // damage is taken against the vanilla per-player health scale.
                    float healthMult = BossLadder.Health(BossLadder.PrefabOf(__instance));
                    int playerDifficulty = Game.instance != null ? Game.instance.GetPlayerDifficulty(__instance.transform.position) - 1 : 0;
                    // Zero or fewer means no extra players near the boss, so the health multiplier
                    // stays the ladder value.
                    if (playerDifficulty > 0)
                    {
                        // Entries that don't parse add nothing, and so does an empty setting. With
                        // "0.30,0.20" and 3 extra players, the boss gains 0.30 + 0.20 + 0.20 =
                        // 0.70.
                        string[] extras = PrireTo.BalanceExtra.Str(Sec, "group_extras", "0.30").Split(',');
                        for (int i = 0; i < playerDifficulty; i++)
                        {
                            float extra;
                            if (float.TryParse(extras[Mathf.Min(i, extras.Length - 1)].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out extra))
                            {
                                healthMult += extra;
                            }
                        }
                    }
                    float hpScale = 1f + (Game.instance != null ? Game.instance.m_healthScalePerPlayer : 0.3f) * playerDifficulty;
                    // Dividing by healthMult makes the boss effectively tougher. Multiplying by
                    // hpScale offsets the vanilla per-player scale. With 2 extra players, a scale
                    // of 0.3 and group_extras "0.30", healthMult is 1.25 + 0.3 + 0.3 = 1.85,
                    // hpScale is 1.6, and hits land at about 0.86x.
                    hit.ApplyModifier(hpScale / healthMult);
                    // The player branch below is skipped once a boss has been handled.
                    return;
                }

                if (__instance is Player)
                {
                    Character attacker = hit.GetAttacker();
                    if (attacker == null || !attacker.IsBoss()) { return; }
                    // An exempt local player (opt-in, default off) takes vanilla boss hits.
                    if (__instance == Player.m_localPlayer && SeasonExempt.LocalExempt && PrireTo.BalanceExtra.Flag(Sec, "exempt_vanilla_hits", false)) { return; }

                    float damageMult = BossLadder.Damage(BossLadder.PrefabOf(attacker));
                    hit.ApplyModifier(damageMult);
                }
            }
            catch (Exception ex) { PrireTo.Quiet.Once("BossDifficulty: Character_ApplyDamage_BossDifficulty.Prefix", ex); }
        }
    }
}
