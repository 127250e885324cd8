using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace GarnoTia
{
    // No two raids of the same type one after the other: Raids rolls a type at random from the active raid configs, and once in a
    // while the same one comes twice running - two Elder armies back to back, nothing else. This filters the recently run raids
    // out of the roll ([raids] no_repeat_last in the balance file: the last N types, default 2), leaving the list unfiltered
    // if nothing would be left. "Recently run" is counted by type, so variants of one raid count as one: the type is the raid name with
    // its endless-mode/star/time suffixes dropped (Vanilla_army_theelder_Hard_S5_2, _3, *_T2, *_T2b and spring/summer are all "army_theelder";
    // Horde_T0-T3, Horde_T0b-T3b and Horde_T0c are all "horde"; GiantsMarch is its own type).
    internal static class RaidNoRepeat
    {
        // raid candidates left out of rolls so far
        internal static int Dropped;

        // The types of the most recent raids, newest first - recorded when a raid starts, at most 10.
        private static readonly List<string> s_recent = new List<string>();
        // the suffixes Valheim puts on: _2/_3 (endless), _T0…_T3/_T0b.../ _T2b, _S5_1 (5 regular stars), _VeryHard for the endless variants,
        // _Spring/_Summer/_Fall, and some worlds end in a plain _4
        private static readonly Regex s_end = new Regex(
            @"(_(Hard|VeryHard)_S\d+_\d+|_VeryHard_T\d+|_T\d+[a-z]?|_(Spring|Summer|Fall|Winter|WinterLowland)|_\d+)$",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// TestLast wins whenever it is 0 or more. Otherwise the balance value is truncated and
        /// clamped to 0..10, the same 10 that Started keeps, so the filter never asks for more
        /// types than are stored. For example 3.7 gives 3, 25 gives 10, and -1 gives 0.
        /// </summary>
        internal static int Last
        {
            get
            {
                return TestLast >= 0 ? TestLast
                    : Mathf.Clamp((int)PrireTo.BalanceExtra.Num("raids", "no_repeat_last", 2f), 0, 10);
            }
        }

        /// <summary>
        /// Maps a raid name to its type: drop a leading "Vanilla_" (8 characters), strip trailing
        /// suffixes one per pass, then lower-case. Null or empty gives "".
        /// </summary>
        internal static string TypeOf(string name)
        {
            if (string.IsNullOrEmpty(name)) { return ""; }
            // RandomEventSystem.m_events names carry their prefab mod's own name prefix, e.g. Vanilla_army_theelder_4
            string n = name.StartsWith("Vanilla_", StringComparison.Ordinal) ? name.Substring(8) : name;
            // Each pass removes one trailing match, and a pass that changes nothing ends the loop.
            // For example "army_theelder_Hard_S5_2" loses "_Hard_S5_2" in a single pass.
            for (int i = 0; i < 4; i++) // a name has at most two suffixes (_Hard_S5_2, _T2b, _VeryHard_T3)
            {
                string strip = s_end.Replace(n, "");
                // A name made only of a suffix keeps its last non-empty form, so a type is never
                // reduced to "".
                if (strip == n || strip.Length == 0) { break; }
                n = strip;
            }
            // Lower-casing makes names that differ only in case one type, matching the
            // case-insensitive suffix pattern.
            return n.ToLowerInvariant();
        }

        internal static int TestLast = -1; // test hook: override the live `no_repeat_last` read (-1 = read it from the balance file)

        // "?repeat=list": the recently-run types, newest first - empty when none have run yet (nothing is filtered until then).
        internal static string Recent { get { return string.Join(", ", s_recent.ToArray()); } }

        /// <summary>
        /// With the history empty, Filter does nothing until the next raid starts.
        /// </summary>
        internal static void Clear() { s_recent.Clear(); }

        // A raid has started: its type moves to the front of the recent list.
        internal static void Started(string name)
        {
            // Each type appears in the list at most once: a repeat is moved to the front, not
            // added again.
            string t = TypeOf(name);
            if (t.Length == 0) { return; }
            // The same type starting again while already newest leaves the order as it is.
            if (s_recent.Count > 0 && s_recent[0] == t) { return; }
            s_recent.Remove(t);
            s_recent.Insert(0, t);
            // Trimmed to 10, the highest value Last can take.
            while (s_recent.Count > 10) { s_recent.RemoveAt(s_recent.Count - 1); }
        }

        // Leaves the candidates of the last N types out of the roll; the list stays as it is when that would drop all or none.
        internal static void Filter(ref List<KeyValuePair<RandomEvent, Vector3>> list)
        {
            int last = Last;
            // Off (0), an empty roll, or no history yet: the list is left untouched.
            if (last <= 0 || list == null || list.Count == 0 || s_recent.Count == 0) { return; }
            var skip = new HashSet<string>();
            // The newest `last` entries, or fewer if fewer are recorded. For example with recent
            // [wolves, army_theelder, horde] and last 2, the skip set is {wolves, army_theelder}.
            for (int i = 0; i < last && i < s_recent.Count; i++) { skip.Add(s_recent[i]); }
            var kept = new List<KeyValuePair<RandomEvent, Vector3>>();
            foreach (var e in list)
            {
                // An entry with no event is always kept.
                if (e.Key == null || !skip.Contains(TypeOf(e.Key.m_name))) { kept.Add(e); }
            }
            // Nothing left means the roll would get no candidate. Nothing dropped means there is
            // no reason to swap the list. Either way the caller's list is kept.
            if (kept.Count == 0 || kept.Count == list.Count) { return; }
            // Counts dropped entries, not types.
            Dropped += list.Count - kept.Count;
            // The caller gets a new list through ref; the list passed in is not modified.
            list = kept;
        }

        /// <summary>
        /// Saves the history and TestLast and restores both in finally, so a run leaves the live
        /// filter as it found it. Being an iterator, the body only runs once it is enumerated.
        /// </summary>
        internal static IEnumerator RunTest(Action<string> log, Func<string, bool, string, bool> check)
        {
            var saveRecent = new List<string>(s_recent);
            var saveLast = TestLast;
            try
            {
                // 1. names -> types. Variants of one raid are one type.
                string[][] names = {
                    new[] { "Vanilla_army_theelder_Hard_S5_2", "army_theelder" },
                    new[] { "army_theelder", "army_theelder" },
                    new[] { "Vanilla_army_theelder_4", "army_theelder" },
                    new[] { "Vanilla_wolves_WinterLowland", "wolves" },
                    new[] { "Vanilla_foresttrolls_VeryHard_T2", "foresttrolls" },
                    new[] { "Horde_T0c", "horde" },
                    new[] { "LoxStampede_T3", "loxstampede" } };
                bool typesOk = true;
                var shown = new List<string>();
                foreach (string[] p in names)
                {
                    string t = TypeOf(p[0]);
                    shown.Add(p[0] + " -> " + t);
                    if (t != p[1]) { typesOk = false; }
                }
                check("norepeat: raid type names", typesOk, string.Join("; ", shown.ToArray()));
                // 2. the filter itself, built on a pool of made-up entries (no live raid configs)
                Func<string[], List<KeyValuePair<RandomEvent, Vector3>>> pool = ns =>
                {
                    var l = new List<KeyValuePair<RandomEvent, Vector3>>();
                    foreach (string n in ns) { var e = new RandomEvent(); e.m_name = n; l.Add(new KeyValuePair<RandomEvent, Vector3>(e, Vector3.zero)); }
                    return l;
                };
                Func<List<KeyValuePair<RandomEvent, Vector3>>, string> left = l =>
                {
                    var n = new List<string>();
                    foreach (var e in l) { n.Add(e.Key.m_name); }
                    return string.Join(", ", n.ToArray());
                };
                // Starts from an empty history with Last fixed at 2, whatever the balance file
                // says.
                s_recent.Clear();
                TestLast = 2;
                Started("Vanilla_army_theelder_Hard_S5_2"); // most recent first
                Started("Vanilla_wolves_VeryHard_S5_1");
                // The history is now [wolves, army_theelder], so both types are skipped and only
                // Horde_T1 and GiantsMarch_T2 should remain.
                var cand = pool(new[] { "Vanilla_army_theelder_3", "army_theelder", "Vanilla_wolves_Hard_S5_1", "Horde_T1", "GiantsMarch_T2" });
                Filter(ref cand);
                check("norepeat: after the Elder army and wolves, both types are out of the next roll",
                    left(cand) == "Horde_T1, GiantsMarch_T2", "left: " + left(cand) + " (recent " + Recent + ")");
                // only the last N: a third different raid pushes the oldest one out
                Started("Horde_T1");
                // The history is now [horde, wolves, army_theelder]. With Last 2 only horde and
                // wolves are skipped.
                var cand2 = pool(new[] { "Vanilla_army_theelder_3", "army_theelder", "Vanilla_wolves_Hard_S5_1", "Horde_T1", "GiantsMarch_T2" });
                Filter(ref cand2);
                check("norepeat: only the last 2 count - the Elder army is back once two others ran",
                    left(cand2) == "Vanilla_army_theelder_3, army_theelder, GiantsMarch_T2", "left: " + left(cand2) + " (recent " + Recent + ")");
                // an all-repeat pool is never emptied (the roll must still get a candidate) - the filter keeps it whole
                var odd = pool(new[] { "Horde_T1", "Vanilla_wolves_3" });
                // Both entries are recent types, so kept would be empty and the list must stay
                // whole.
                Filter(ref odd);
                check("norepeat: a list of only repeats is kept whole (the roll never gets nothing)", odd.Count == 2, "left: " + left(odd));
                // fail-first: with the option off the filter does nothing
                TestLast = 0;
                var cand3 = pool(new[] { "Vanilla_army_theelder_3", "army_theelder", "Vanilla_wolves_Hard_S5_1", "Horde_T1", "GiantsMarch_T2" });
                Filter(ref cand3);
                check("norepeat: fail-first - no_repeat_last 0 drops nothing", cand3.Count == 5, "left: " + left(cand3));
                // Shows the saved hook value if one was set, otherwise the raw balance number
                // before clamping.
                log("norepeat: the live setting is no_repeat_last = " + (saveLast >= 0 ? saveLast : (int)PrireTo.BalanceExtra.Num("raids", "no_repeat_last", 2f)));
            }
            finally
            {
                s_recent.Clear(); s_recent.AddRange(saveRecent); TestLast = saveLast;
            }
            yield break;
        }

        // live: starts an Elder army at 5 stars and checks the star levels of the raiders it spawns
        internal static IEnumerator RaidMixTest(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            var player = Player.m_localPlayer;
            var es = RandEventSystem.instance;
            if (player == null || es == null) { skip("raidmix", "no player / RandEventSystem"); yield break; }
            // Records every character present now, so only creatures spawned after the raid starts
            // are counted.
            var before = new HashSet<int>();
            foreach (var c in Character.GetAllCharacters()) { if (c != null) { before.Add(c.GetInstanceID()); } }
            es.SetRandomEventByName("Vanilla_army_theelder_Hard_S5_1", player.transform.position);
            // Stops if the named event did not become the current one.
            if (es.GetCurrentRandomEvent() == null || es.GetCurrentRandomEvent().m_name != "Vanilla_army_theelder_Hard_S5_1")
            {
                check("raidmix: the raid Vanilla_army_theelder_Hard_S5_1 starts", false, "current event: " + (es.GetCurrentRandomEvent() != null ? es.GetCurrentRandomEvent().m_name : "none"));
                yield break;
            }
            // give the waves time to spawn
            yield return new WaitForSecondsRealtime(75f);
            var list = new List<string>();
            int cats = 0, others = 0, low = 0;
            var otherLevels = new HashSet<int>(); // the different star levels among the non-captain raiders
            var born = new List<Character>();
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || before.Contains(c.GetInstanceID())) { continue; }
                var ai = c.GetComponent<MonsterAI>();
                // Only event creatures within 120 m of the player count as this raid's spawns.
                if (ai == null || !ai.IsEventCreature() || Vector3.Distance(c.transform.position, player.transform.position) > 120f) { continue; }
                born.Add(c);
                string prefab = Utils.GetPrefabName(c.gameObject.name);
                int lvl = c.GetLevel();
                list.Add(prefab + " L" + lvl);
                // the captain: a greydwarf at level 5
                if (prefab == "Greydwarf" && lvl == 5) { cats++; }
                else
                {
                    others++;
                    otherLevels.Add(lvl);
                    // Level is stars + 1, so level 1 is a 0-star raider.
                    if (lvl < 2) { low++; } // below the floor
                }
            }
            list.Sort();
            log("raidmix: " + born.Count + " raid creatures: " + string.Join(", ", list.ToArray()));
            check("raidmix: at least one Greydwarf at 4 stars (level 5) - the captain", cats >= 1, cats + " at level 5 (captains are 1-2; more = regular raiders that rolled 4 stars)");
            check("raidmix: every other raider at the floor (1 star) or higher", others > 0 && low == 0, others + " others, " + low + " below level 2");
            if (others >= 12) { check("raidmix: the others are mixed (more than one star level)", otherLevels.Count > 1, "levels among the others: " + otherLevels.Count); }
            else { skip("raidmix mix", "only " + others + " other raiders after 75 s - the mix check needs 12+"); }
            // tidy up
            es.ResetRandomEvent();
            foreach (var c in born)
            {
                if (c == null) { continue; }
                var nv = c.GetComponent<ZNetView>();
                // Raiders no longer valid on the network are skipped. The rest are claimed before
                // the network-side destroy.
                if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(c.gameObject); }
            }
        }
    }

    // A raid that starts is recorded, so the next rolls leave its type out (RaidNoRepeat.Filter,
    // joined to the roll in RandEventSystem_GetPossible_VanillaRaids).
    [HarmonyPatch(typeof(RandEventSystem), "SetRandomEvent", new Type[] { typeof(RandomEvent), typeof(Vector3) })]
    internal static class RandEventSystem_SetRandomEvent_NoRepeat
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(RandEventSystem), "SetRandomEvent", new Type[] { typeof(RandomEvent), typeof(Vector3) }) != null;
        }

        // A raid blocked by a prefix never started, so it is not recorded.
        private static void Postfix(RandomEvent ev, bool __runOriginal)
        {
            try { if (__runOriginal && ev != null) { RaidNoRepeat.Started(ev.m_name); } }
            catch (Exception e) { PrireTo.Quiet.Once("Raid no-repeat: SetRandomEvent", e); }
        }
    }
}
