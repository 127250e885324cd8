/*
 * Runs several raids at once on the server while the game itself only ever holds one raid, the one
 * in RandEventSystem's slot. Hooks around the game's raid calls go through BeforeSet, BeforeStop
 * and AfterSet. These refuse new raids by count and distance, move the slot's raid into a parked
 * list, and refill the slot when it empties. Tick updates and ends the parked raids itself, and
 * swaps the host's raid into the slot. SendPerPeer then replaces the single broadcast with a
 * per-peer SetEvent, and on clients ViewSwitch swaps the shown raid without an end message.
 * Running raids are written into the save copy of the global keys and rebuilt on the first server
 * tick after Reset. Every reflected game member is resolved once by Resolve, and each path checks
 * it before touching the slot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // [raids] only while [balance_extra] is on: several raids at once. The game runs one raid in its slot;
    // further raids are parked here, updated alongside it, and each player is told the raid nearest to them.
    // Needs the game's non-public members; when one is missing the feature stays off.

    internal static class RaidSpread
    {
        /// <summary>
        /// Section name for every [raids] setting read through PrireTo.BalanceExtra below.
        /// </summary>
        private const string Sec = "raids";
        private const float EndedZoneSeconds = 300f;  // how long a raid that ended stays closed to the next one
        private const float SamePlace = 1f;

        /// <summary>
        /// SaveLines appends a running index to this prefix, so each saved raid gets its own key,
        /// for example "zalnenex_raid_0" and "zalnenex_raid_1". WriteSave and TryRestore match keys
        /// on this prefix ignoring case.
        /// </summary>
        internal const string KeyPrefix = "zalnenex_raid_";   // "<name> <x>;<y>;<z>;<time>;<duration>[;ai=<key>...]"
        /// <summary>
        /// Each of the three properties below reads its test override first; -1 (or any negative
        /// value) hands the decision back to the settings.
        /// </summary>
        internal static int TestMulti = -1;   // >=0 overrides multiple_raids (self-test only)
        internal static int TestMax = -1;     // >=0 overrides max_concurrent_raids (self-test only)
        internal static float TestMinDistance = -1f;   // >=0 overrides raid_min_distance (self-test only)
        /// <summary>
        /// Null means no gate. When set, BeforeSet asks it before any other rule, even with
        /// multiple_raids off, and a false answer refuses the raid and counts RefusedGate.
        /// </summary>
        internal static Func<string, bool> TestGate;   // a gate for a new raid (self-test only)
        internal static readonly List<string> TestLog = new List<string>();   // per-player events sent (self-test only)
        /// <summary>
        /// While this is non-null, SendPerPeer also decides a raid for each listed position under
        /// the ids -1, -2, ..., and NoteBroadcast logs the game's broadcast as an "all:" line.
        /// </summary>
        internal static List<Vector3> TestPeers;      // extra per-player send destinations (self-test only; only on a host)

        internal static bool Multi
        {
            // Defaults to on when the setting is absent; TestMulti 1 forces on, 0 forces off.
            get { return TestMulti >= 0 ? TestMulti == 1 : PrireTo.BalanceExtra.Flag(Sec, "multiple_raids", true); }
        }

        internal static float MinDistance
        {
            // A negative setting is clamped to 0. At 0 no distance is ever below the minimum, so
            // TooClose and FilterPoints refuse nothing; with the default 300, a raid 250 m from a
            // running one is refused.
            get { return TestMinDistance >= 0 ? TestMinDistance : Mathf.Max(0f, PrireTo.BalanceExtra.Num(Sec, "raid_min_distance", 300f)); }
        }

        internal static int MaxRaids
        {
            // The float setting is truncated and kept at least 1: 2.9 gives 2, and 0 or a negative
            // value gives 1. A value of 1 keeps the game's one-raid limit.
            get { return TestMax >= 0 ? TestMax : Mathf.Max(1, (int)PrireTo.BalanceExtra.Num(Sec, "max_concurrent_raids", 2f)); }
        }

        /// <summary>
        /// True only while EndExtra drives SetRandomEvent itself. BeforeSet, BeforeStop and
        /// AfterSet all return at once while it is set, so the raid that is being ended is not
        /// gated, zoned or replaced by a promotion.
        /// </summary>
        private static bool s_ending;
        private static readonly List<RandomEvent> s_extra = new List<RandomEvent>();         // raids the game has no slot for (the game's own slot holds one)
        private static readonly List<EndedZone> s_ended = new List<EndedZone>();             // where a raid ran until a moment ago
        private static readonly Dictionary<long, RandomEvent> s_sent = new Dictionary<long, RandomEvent>();   // per player: what was last announced to them
        private static readonly List<string> s_shown = new List<string>();                   // activations this client already played (view switching)
        /// <summary>
        /// Comma-separated names of the required members Resolve could not find; empty until
        /// Resolve runs and when every member was found.
        /// </summary>
        internal static string Missing = "";
        internal static readonly List<string> Activations = new List<string>();               // what became visible ([raids] self-test record; bounded)
        /// <summary>
        /// NoteActivation records nothing unless this is true; the self-test switches it on and
        /// clears it again in its finally block.
        /// </summary>
        internal static bool RecordActivations;

        /// <summary>
        /// Reflection handles filled once by Resolve. f_prStash and f_keyClone are optional and do
        /// not decide s_ok: without them the stash is just empty, and saving is skipped.
        /// </summary>
        private static FieldInfo f_random, f_active, f_forced, f_first, f_prStash, f_keyClone;
        private static MethodInfo m_set, m_send, m_anyIn, m_setActive;
        /// <summary>
        /// s_resolved makes the lookups run only once per process, so a failed lookup is not
        /// retried; s_ok holds that first result.
        /// </summary>
        private static bool s_resolved, s_ok;
        /// <summary>
        /// Starts false, so raids are only restored after a Reset has armed it; Tick clears it
        /// before trying, so a restore runs at most once per arming.
        /// </summary>
        private static bool s_restorePending;
        /// <summary>
        /// Running totals used in log lines; the self-test snapshots them before a step and
        /// compares afterwards.
        /// </summary>
        internal static int Parked, RefusedNear, RefusedMax, RefusedGate, EndedExtra, Promoted, Swapped, RollBypassed, PerPeerSends, ClientSwitches, Stops, Restored, Orphaned;

        // A member that moved or was renamed turns the whole multi-raid feature off (one raid at a time, as before), loudly.
        internal static bool Resolve()
        {
            // The second and later calls return the cached result without looking anything up.
            if (s_resolved) return s_ok;
            s_resolved = true;
            Type ty = typeof(RandEventSystem);
            f_random = AccessTools.Field(ty, "m_randomEvent");
            f_active = AccessTools.Field(ty, "m_activeEvent");
            f_forced = AccessTools.Field(ty, "m_forcedEvent");
            f_first = AccessTools.Field(typeof(RandomEvent), "m_firstActivation");
            m_set = AccessTools.Method(ty, "SetRandomEvent", new[] { typeof(RandomEvent), typeof(Vector3) });
            m_send = AccessTools.Method(ty, "SendCurrentRandomEvent", Type.EmptyTypes);
            m_anyIn = AccessTools.Method(ty, "IsAnyPlayerInEventArea", new[] { typeof(RandomEvent) });
            m_setActive = AccessTools.Method(ty, "SetActiveEvent", new[] { typeof(RandomEvent), typeof(bool) });
            f_keyClone = AccessTools.Field(typeof(ZoneSystem), "m_tempGlobalKeysSaveClone");
            // The stash list of another mod is looked up by type name. When that type is not
            // loaded, f_prStash stays null and PrStash returns null, which callers treat as no
            // stashed raids.
            Type pr = AccessTools.TypeByName("Cjayride.PersistentRaids.ExtraRaids");
            if (pr != null) f_prStash = AccessTools.Field(pr, "Stashed");
            List<string> miss = new List<string>();
            if (f_random == null) miss.Add("m_randomEvent");
            if (f_active == null) miss.Add("m_activeEvent");
            if (f_forced == null) miss.Add("m_forcedEvent");
            if (f_first == null) miss.Add("RandomEvent.m_firstActivation");
            if (m_set == null) miss.Add("SetRandomEvent");
            if (m_send == null) miss.Add("SendCurrentRandomEvent");
            if (m_anyIn == null) miss.Add("IsAnyPlayerInEventArea");
            if (m_setActive == null) miss.Add("SetActiveEvent");
            // Only the eight members checked above can make the feature fail; the key-clone and
            // stash fields are left out on purpose.
            Missing = string.Join(", ", miss.ToArray());
            s_ok = miss.Count == 0;
            if (!s_ok) Debug.LogWarning("[ZalneNex] raids: game members missing (" + Missing + ") - several raids at once is off, one raid at a time as before.");
            return s_ok;
        }

        internal static bool IsServer()
        {
            // False with no network instance at all, for example before a world is loaded, so
            // every server-only path stays idle then.
            return ZNet.instance != null && ZNet.instance.IsServer();
        }

        /// <summary>
        /// Forgets per-session raid state. The counters, Activations and the test overrides are
        /// kept.
        /// </summary>
        internal static void Reset()
        {
            s_extra.Clear();
            s_sent.Clear();
            s_ended.Clear();
            s_shown.Clear();
            s_ending = false;
            s_restorePending = true;     // the next host session re-creates whatever was saved as running
        }

        // The one raid in the game's slot.
        internal static RandomEvent SlotRaid(RandEventSystem rs)
        {
            // Null both for an empty slot and when reflection failed, so callers treat "no raid"
            // and "feature off" alike.
            if (rs == null || !Resolve()) return null;
            return f_random.GetValue(rs) as RandomEvent;
        }

        /// <summary>
        /// Hands out the live list, not a copy; changes made through it skip the counters and the
        /// hooks here.
        /// </summary>
        internal static List<RandomEvent> Extras
        {
            get { return s_extra; }
        }

        private static List<RandomEvent> PrStash()
        {
            if (f_prStash == null) return null;
            // The stash is a static field, hence GetValue(null); anything that is not a
            // List<RandomEvent> also yields null.
            return f_prStash.GetValue(null) as List<RandomEvent>;
        }

        // Everything running: the slot's raid, the parked ones and any raids another mod keeps stashed.
        internal static List<RandomEvent> Running(RandEventSystem rs)
        {
            // Order is slot raid first, then parked, then stashed; reference Contains drops a raid
            // listed twice. Example: slot A, parked [B], stash [B, C] gives [A, B, C].
            List<RandomEvent> all = new List<RandomEvent>();
            RandomEvent mine = SlotRaid(rs);
            if (mine != null) all.Add(mine);
            foreach (RandomEvent extra in s_extra)
                if (extra != null && !all.Contains(extra)) all.Add(extra);
            List<RandomEvent> stash = PrStash();
            if (stash != null)
                foreach (RandomEvent stashed in stash)
                    if (stashed != null && !all.Contains(stashed)) all.Add(stashed);
            return all;
        }

        // Every running raid; with the game's members missing, the one raid the game reports.
        internal static List<RandomEvent> RunningOrSlot(RandEventSystem rs)
        {
            // With the members resolved this is the full set; otherwise only the public
            // GetCurrentRandomEvent is available, so at most one raid is listed.
            if (Resolve()) return Running(rs);
            List<RandomEvent> list = new List<RandomEvent>();
            RandomEvent current = rs != null ? rs.GetCurrentRandomEvent() : null;
            if (current != null) list.Add(current);
            return list;
        }

        // A position inside a raid's area (not above 3000 m).
        internal static bool Inside(RandomEvent r, Vector3 p)
        {
            // Distance is measured on the ground plane only, and strictly below the range: with
            // range 96, a point 95 m from the centre is inside and one 96 m away is not. Any point
            // above 3000 m is never inside.
            return r != null && p.y <= 3000f && Utils.DistanceXZ(p, r.m_pos) < r.m_eventRange;
        }

        // Where a raid ended recently: players there are not sent to another raid.
        private static bool InEndedZone(Vector3 p)
        {
            // A linear scan that also counts zones already past their time; only PruneEnded
            // removes them.
            foreach (EndedZone z in s_ended)
                if (Utils.DistanceXZ(p, z.Pos) < z.Radius) return true;
            return false;
        }
        private static void AddEnded(RandomEvent r)
        {
            // The radius is at least half the minimum distance: range 96 with a minimum of 300
            // gives 150 m. The zone is armed at once and lapses after EndedZoneSeconds of game
            // time.
            EndedZone z;
            z.Pos = r.m_pos;
            z.Radius = Mathf.Max(r.m_eventRange, MinDistance * 0.5f);
            z.Until = Time.time + EndedZoneSeconds;
            z.Armed = true;
            s_ended.Add(z);
        }
        private static void AddOrphan(Vector3 pos, float range)
        {
            // A zone for a saved raid that could not come back: unarmed with no end time, so
            // PruneEnded keeps it until ArmEnded sees a peer standing in it.
            EndedZone z;
            z.Pos = pos;
            z.Radius = Mathf.Max(range, MinDistance * 0.5f);
            z.Until = float.MaxValue;
            z.Armed = false;
            s_ended.Add(z);
        }
        // an unarmed zone (an orphaned raid) only starts to expire once a player has stood in it
        private static void PruneEnded()
        {
            // Only armed zones whose time has passed are removed; unarmed ones are never removed
            // here.
            s_ended.RemoveAll(delegate (EndedZone z) { return z.Armed && z.Until < Time.time; });
        }
        private static void ArmEnded(Vector3 p)
        {
            // EndedZone is a struct, so each changed copy is written back into the list; already
            // armed zones are skipped, so their timer is not pushed back each pass.
            for (int i = 0; i < s_ended.Count; i++)
            {
                EndedZone z = s_ended[i];
                if (z.Armed || Utils.DistanceXZ(p, z.Pos) >= z.Radius) continue;
                z.Armed = true;
                z.Until = Time.time + EndedZoneSeconds;
                s_ended[i] = z;
            }
        }

        // The nearest running raid whose area has the player, else the nearest raid (so a player outside every area still hears one); none inside an ended zone.
        internal static RandomEvent Pick(Vector3 p, RandomEvent last, List<RandomEvent> run)
        {
            // An empty or null list gives null, which callers send as "no raid".
            if (run == null || run.Count == 0) return null;
            // Sticky choice: the raid the player was last given stays theirs while they are still
            // inside it, even if another raid's centre is nearer, so overlapping areas do not flip
            // back and forth.
            if (last != null && run.Contains(last) && Inside(last, p)) return last;
            RandomEvent inside = null;
            float best = float.MaxValue;
            // Among the raids whose area holds the player, the one with the nearest centre wins.
            foreach (RandomEvent r in run)
                if (Inside(r, p) && Utils.DistanceXZ(p, r.m_pos) < best) { inside = r; best = Utils.DistanceXZ(p, r.m_pos); }
            if (inside != null) return inside;
            // The ended-zone check only applies when the player is in no running area; someone
            // inside a running raid always keeps it.
            if (InEndedZone(p)) return null;
            // best is still float.MaxValue here, because no area held the player. Example: centres
            // 500 m and 900 m away, both out of range, gives the 500 m raid.
            RandomEvent nearest = null;
            foreach (RandomEvent r in run)
            {
                float d = Utils.DistanceXZ(p, r.m_pos);
                if (d < best) { nearest = r; best = d; }
            }
            return nearest;
        }

        // Too close to a raid that is already running - the rule that keeps a second raid from showing up on top of the first.
        internal static RandomEvent TooClose(Vector3 pos, List<RandomEvent> run)
        {
            // Returns the first running raid within the minimum, in Running order, not the nearest
            // one; the log line names that raid.
            float min = MinDistance;
            foreach (RandomEvent r in run)
                if (Utils.DistanceXZ(pos, r.m_pos) < min) return r;
            return null;
        }

        // SetRandomEvent prefix (server): false = the new raid gets no message, no weather, no music and no spawns.
        internal static bool BeforeSet(RandEventSystem rs, RandomEvent ev, Vector3 pos)
        {
            // Returning true lets the game carry on. Stop calls (ev null), clients, unresolved
            // members and EndExtra's own calls all pass through untouched.
            if (s_ending || ev == null || !IsServer() || !Resolve()) return true;
            // The test gate is checked before Multi, so it also filters raids in single-raid mode.
            if (TestGate != null && !TestGate(ev.m_name)) { RefusedGate++; return false; }
            // With multiple_raids off the game keeps its own rule, so a new raid replaces the one
            // in the slot.
            if (!Multi) return true;
            List<RandomEvent> run = Running(rs);
            // Nothing running: the new raid simply fills the empty slot.
            if (run.Count == 0) return true;
            // The count is checked before distance: with a maximum of 2 and two running, a third
            // is refused however far away it is.
            if (run.Count >= MaxRaids)
            {
                RefusedMax++;
                Debug.Log("[ZalneNex] raids: '" + ev.m_name + "' not started - " + run.Count + " raid(s) already running (max_concurrent_raids " + MaxRaids + ").");
                return false;
            }
            RandomEvent close = TooClose(pos, run);
            if (close != null)
            {
                RefusedNear++;
                Debug.Log("[ZalneNex] raids: '" + ev.m_name + "' not started - " + Utils.DistanceXZ(pos, close.m_pos).ToString("0") + " m from the running '" + close.m_name + "' (raid_min_distance " + MinDistance.ToString("0") + ").");
                return false;
            }
            // The slot can be empty while parked or stashed raids run; then nothing needs moving
            // aside.
            RandomEvent mine = SlotRaid(rs);
            if (mine != null)
            {
                // park the game's raid (it keeps running from here); the new one takes the vacated slot
                if (f_active.GetValue(rs) == mine) m_setActive.Invoke(rs, new object[] { null, false });
                s_extra.Add(mine);
                // From here the parked raid lives only in s_extra, so the game's Update no longer
                // reaches it and Tick drives it instead.
                f_random.SetValue(rs, null);
                Parked++;
                // run.Count + 1 counts the new raid together with those already running.
                Debug.Log("[ZalneNex] raids: '" + ev.m_name + "' starts at " + pos.ToString("F0") + " while '" + mine.m_name + "' at " + mine.m_pos.ToString("F0") + " goes on (" + (run.Count + 1) + " running).");
            }
            return true;
        }

        // The slot's raid is stopping while other raids still run: its place becomes an ended zone.
        internal static void BeforeStop(RandEventSystem rs, RandomEvent stopping)
        {
            // Same early-outs as BeforeSet; the stopping raid is the slot's raid the game is about
            // to end.
            if (s_ending || stopping == null || !IsServer() || !Resolve()) return;
            List<RandomEvent> stash = PrStash();
            // A zone is only made when another raid (parked or stashed) goes on, so players at the
            // stopped raid are not sent to that other raid; with none left there is no one to
            // redirect.
            if (s_extra.Count > 0 || (stash != null && stash.Count > 0))
                AddEnded(stopping);
        }

        // The game just ended its slot's raid: a parked raid (the one the local player is in, else the first) takes the slot.
        internal static void AfterSet(RandEventSystem rs, RandomEvent ev, RandomEvent before)
        {
            // Acts only after a stop call (ev null) that had a raid in the slot before, where
            // before is the slot's raid from prior to that call.
            if (s_ending || ev != null || before == null || !IsServer() || !Resolve()) return;
            if (SlotRaid(rs) != null) return;    // the game already started one this same call
            if (s_extra.Count == 0) return;
            // Defaults to the first parked raid. Pick then returns the raid the host's player
            // stands in, else the nearest, and null only in an ended zone; right after BeforeStop
            // that is the stopped raid's own place, so the first parked raid is kept.
            RandomEvent pick = s_extra[0];
            Player me = Player.m_localPlayer;
            if (me != null)
            {
                RandomEvent inside = Pick(me.transform.position, null, s_extra);
                if (inside != null) pick = inside;
            }
            s_extra.Remove(pick);
            f_random.SetValue(rs, pick);
            Promoted++;
            Debug.Log("[ZalneNex] raids: '" + before.m_name + "' ended; '" + pick.m_name + "' at " + pick.m_pos.ToString("F0") + " goes on.");
            // Calls the game's send at once, so players learn of the promoted raid without waiting
            // for the next send.
            SendNow(rs);
        }

        // Server tick: restores saved raids once, updates the parked ones (the game's Update does not), ends the ones that ran out, and moves the raid the local player is in into the slot.
        internal static void Tick(RandEventSystem rs, float dt)
        {
            // Only the server ticks; on clients the parked list stays empty.
            if (!IsServer() || !Resolve()) return;
            if (s_restorePending)
            {
                s_restorePending = false;
                // The flag is cleared before trying, so an exception is logged once and the
                // restore is not retried until the next Reset.
                try { TryRestore(rs); } catch (Exception e) { PrireTo.Quiet.Once("Raids: restore", e); }
            }
            if (s_extra.Count == 0) return;
            // Runs backwards so that removals by RemoveAt or EndExtra do not skip entries. The
            // guard below covers EndExtra changing the list by more than one entry.
            for (int i = s_extra.Count - 1; i >= 0; i--)
            {
                if (i >= s_extra.Count) continue;   // ending a raid may shrink the set mid-loop
                RandomEvent r = s_extra[i];
                if (r == null) { s_extra.RemoveAt(i); continue; }
                bool ended = false;
                try
                {
                    // The parked raid gets the same "any player in its area" input the game
                    // computes for its own raid; a true result from Update is taken to mean it ran
                    // out.
                    bool inside = (bool)m_anyIn.Invoke(rs, new object[] { r });
                    ended = r.Update(true, false, inside, dt);
                }
                catch (Exception e) { PrireTo.Quiet.Once("Raids: tick", e); }
                if (ended) EndExtra(rs, r);
            }
            // Only a host with a local player and parked raids goes on to the swap below, which
            // lets the host's own game show the raid its player stands in.
            Player me = Player.m_localPlayer;
            if (me == null || s_extra.Count == 0) return;
            RandomEvent mine = SlotRaid(rs);
            List<RandomEvent> all = new List<RandomEvent>();
            if (mine != null) all.Add(mine);
            all.AddRange(s_extra);
            // Passing the slot raid as last keeps it while the player is still inside it, so the
            // host does not flip between overlapping raids.
            RandomEvent pick = Pick(me.transform.position, mine, all);
            // No swap when the player gets no raid (ended zone), already has the slot raid, or the
            // pick is not parked.
            if (pick == null || pick == mine || !s_extra.Contains(pick)) return;
            if (mine != null && f_active.GetValue(rs) == mine) m_setActive.Invoke(rs, new object[] { null, false });
            s_extra.Remove(pick);
            // Example: slot A, parked [B], host walks into B: slot B, parked [A], Swapped + 1; A
            // keeps running through this tick.
            if (mine != null) s_extra.Add(mine);
            f_random.SetValue(rs, pick);
            Swapped++;
        }

        // A parked raid ran out: it is put in the slot just long enough for the game to end it (end message and all), then the slot's own raid goes back.
        internal static void EndExtra(RandEventSystem rs, RandomEvent ev)
        {
            // The slot's raid is remembered so it can go back once the game has ended ev.
            RandomEvent mine = SlotRaid(rs);
            s_extra.Remove(ev);
            // ev is already removed, so Running counts only the others; a zone is only made when
            // some raid goes on.
            if (Running(rs).Count > 0) AddEnded(ev);
            // Keeps BeforeSet, BeforeStop and AfterSet out of the game call below.
            s_ending = true;
            try
            {
                f_random.SetValue(rs, ev);       // m_endMessage is read from this slot
                // With ev in the slot, the game's own stop path runs for ev and not for the slot's
                // raid.
                m_set.Invoke(rs, new object[] { null, Vector3.zero });
            }
            catch (Exception e) { PrireTo.Quiet.Once("Raids: end", e); }
            finally
            {
                // Whether the game left the slot empty or still holding ev, the remembered raid
                // (possibly null) goes back.
                RandomEvent now = SlotRaid(rs);
                if (now == null || now == ev) f_random.SetValue(rs, mine);
                else if (mine != null && now != mine && !s_extra.Contains(mine)) s_extra.Add(mine);   // something else took the slot in the meantime
                s_ending = false;
            }
            EndedExtra++;
            Debug.Log("[ZalneNex] raids: '" + ev.m_name + "' at " + ev.m_pos.ToString("F0") + " ended (" + Running(rs).Count + " still running).");
            // Tells players at once, so those at ev's place hear that it ended.
            SendNow(rs);
        }

        // Ends ONE raid: the slot's own through SetRandomEvent, a parked one through EndExtra.
        // Without the game members resolved only the slot's raid can be ended.
        internal static bool EndOne(RandEventSystem rs, RandomEvent ev)
        {
            // Returns whether a raid was ended; raids held only in another mod's stash are not
            // ended here and give false.
            if (rs == null || ev == null || !IsServer()) return false;
            if (!Resolve())
            {
                // Fallback without reflection: only the raid the game reports can be ended,
                // through its public reset.
                if (rs.GetCurrentRandomEvent() != ev) return false;
                rs.ResetRandomEvent();
                return true;
            }
            // The slot's raid is ended through the game call so the usual hooks run; AfterSet may
            // then promote a parked raid into the slot.
            if (SlotRaid(rs) == ev) { m_set.Invoke(rs, new object[] { null, Vector3.zero }); return true; }
            if (s_extra.Contains(ev)) { EndExtra(rs, ev); return true; }
            return false;
        }

        // Ends every parked raid and forgets the ended zones.
        internal static void ResetAll(RandEventSystem rs)
        {
            if (!IsServer() || !Resolve()) return;
            while (s_extra.Count > 0) EndExtra(rs, s_extra[s_extra.Count - 1]);
            // Clears the zones too, so no player near a former raid is kept from a new one.
            s_ended.Clear();
        }

        internal static bool Ending { get { return s_ending; } }   // true while we call SetRandomEvent ourselves

        /// <summary>
        /// Records an "all:" line with the slot raid's name, or an empty name, only while test
        /// peers are set.
        /// </summary>
        internal static void NoteBroadcast(RandEventSystem rs)   // server: what SendCurrentRandomEvent would have announced ([raids] self-test)
        {
            if (TestPeers == null) return;
            RandomEvent c = SlotRaid(rs);
            TestLog.Add("all:" + (c != null ? c.m_name : ""));
        }

        // ---- per-player announcements ------------------------------------------------------------------------------------------------------------
        // Instead of one broadcast, each peer gets its own SetEvent with the raid nearest to it, so two players far apart each see their own raid.

        // What a player is told: the raid they were told before while still inside it, else the pick; a player whose raid ended is told no raid once.
        private static RandomEvent Decide(long uid, Vector3 pos, List<RandomEvent> run)
        {
            // stuck means the raid this peer was last given is no longer running. Such a peer is
            // told no raid once; s_sent then holds null, so the next pass picks normally. Example:
            // peer at B, B ends: first pass gives none, the next gives the nearest raid left.
            RandomEvent last;
            bool stuck = s_sent.TryGetValue(uid, out last) && last != null && !run.Contains(last);
            RandomEvent pick = stuck ? null : Pick(pos, last, run);
            s_sent[uid] = pick;
            return pick;
        }

        private static void SendNow(RandEventSystem rs)
        {
            // Failures of the game's send are logged once and otherwise ignored.
            try { m_send.Invoke(rs, null); }
            catch (Exception e) { PrireTo.Quiet.Once("Raids: send", e); }
        }

        // Host: sends every peer its own raid; false when there is nothing beyond the game's one raid (then the game's broadcast stands).
        internal static bool SendPerPeer(RandEventSystem rs)
        {
            // Returns true when per-peer sends were made, false when the game's own single
            // broadcast should stand.
            if (!Resolve()) return false;
            // Pruned first, so zones that have lapsed no longer keep per-peer sending alive.
            PruneEnded();
            List<RandomEvent> stash = PrStash();
            // Only the game's single raid and no zones: per-peer memory is dropped and the game's
            // broadcast stands.
            if (s_extra.Count == 0 && (stash == null || stash.Count == 0) && s_ended.Count == 0) { s_sent.Clear(); return false; }
            List<RandomEvent> run = Running(rs);
            // With nothing running, zones no longer matter and are dropped too, so the next raid
            // starts with a clean map.
            if (run.Count == 0) { s_ended.Clear(); s_sent.Clear(); return false; }
            if (ZRoutedRpc.instance == null) return false;
            HashSet<long> peers = new HashSet<long>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // Peers with uid 0 are skipped and get no SetEvent.
                if (peer == null || peer.m_uid == 0) continue;
                // A peer standing in an orphan's zone arms it, so the zone starts lapsing from
                // now.
                ArmEnded(peer.m_refPos);
                RandomEvent pick = Decide(peer.m_uid, peer.m_refPos, run);
                peers.Add(peer.m_uid);
                // SetEvent carries the raid's name, elapsed time and position; an empty name with
                // 0 and the origin tells the peer no raid.
                if (pick != null) ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "SetEvent", new object[] { pick.m_name, pick.m_time, pick.m_pos });
                else ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "SetEvent", new object[] { "", 0f, Vector3.zero });
            }
            if (TestPeers != null)   // self-test destinations: decided like real peers, recorded in TestLog instead of sent
                for (int i = 0; i < TestPeers.Count; i++)
                {
                    // Test destination 0 is uid -1, 1 is uid -2, and so on; TestLog lines use the
                    // index, as in "0:name" or "1:" for no raid.
                    long uid = -1 - i;
                    RandomEvent pick = Decide(uid, TestPeers[i], run);
                    peers.Add(uid);
                    TestLog.Add(i + ":" + (pick != null ? pick.m_name : ""));
                }
            // Peers that left are forgotten, so a player who rejoins is decided afresh.
            List<long> gone = new List<long>();
            foreach (long uid in s_sent.Keys) if (!peers.Contains(uid)) gone.Add(uid);
            foreach (long uid in gone) s_sent.Remove(uid);
            PerPeerSends++;
            return true;
        }

        // Candidate spots for a new raid: none within the minimum distance of a running raid.
        internal static void FilterPoints(RandEventSystem rs, List<Vector3> points)
        {
            // Edits the caller's list in place and only on a server with multiple_raids on.
            if (points == null || points.Count == 0 || !IsServer() || !Multi || !Resolve()) return;
            List<RandomEvent> run = Running(rs);
            if (run.Count == 0) return;
            float min = MinDistance;
            // Example with a minimum of 300: a spot 250 m from a running raid is removed, one 1200
            // m away stays.
            points.RemoveAll(delegate (Vector3 p)
            {
                foreach (RandomEvent r in run)
                    if (Utils.DistanceXZ(p, r.m_pos) < min) return true;
                return false;
            });
        }

        // The game's roll may go on while raids run, as long as fewer than max_concurrent_raids run and nothing is forced.
        internal static bool RollMayGoOn()
        {
            // False when nothing runs, so the game's normal roll rules apply unchanged then; a
            // forced event also ends the bypass.
            if (!IsServer() || !Multi || !Resolve()) return false;
            RandEventSystem rs = RandEventSystem.instance;
            if (rs == null || f_forced.GetValue(rs) != null) return false;
            int running = Running(rs).Count;
            // With a maximum of 2: one running gives true, two running gives false.
            return running > 0 && running < MaxRaids;
        }


        // ---- client side: switch the shown raid to the one announced for this player ----

        internal static void ClientSetEvent(RandEventSystem rs, string eventName, Vector3 pos)
        {
            // Clients only: a server or host already holds the real raids and must not have its
            // slot replaced by a copy.
            if (rs == null || ZNet.instance == null || ZNet.instance.IsServer() || !Multi || !Resolve()) return;
            ViewSwitch(rs, eventName, pos);
        }

        // "" (the announcement said no raid) clears this client's shown-once record and leaves the raid to what the game does on its own.
        internal static bool ViewSwitch(RandEventSystem rs, string eventName, Vector3 pos)
        {
            // Clearing s_shown lets a later raid with the same key show its start message again.
            if (string.IsNullOrEmpty(eventName)) { s_shown.Clear(); return false; }
            RandomEvent cur = SlotRaid(rs);
            // No raid in the slot: the game starts one itself from the announcement. The same name
            // within 1 m means this raid is already shown.
            if (cur == null || (cur.m_name == eventName && Utils.DistanceXZ(cur.m_pos, pos) <= 1f)) return false;
            RandomEvent clone = null;
            // The first enabled event with exactly this name serves as the template; an unknown
            // name leaves the view as it is.
            foreach (RandomEvent e in rs.m_events) if (e != null && e.m_enabled && e.m_name == eventName) { clone = e; break; }
            if (clone == null) return false;
            // End the old raid's local effects (weather, music), then put the announced one in its place
            if (f_active.GetValue(rs) == cur) m_setActive.Invoke(rs, new object[] { null, false });
            // Silent: SetRandomEvent(null) would print the raid's end message although the raid still runs
            RandomEvent clone2 = clone.Clone();
            // The copy is moved to the announced place and started before it takes the slot.
            clone2.m_pos = pos;
            clone2.OnStart();
            // Put straight into the slot, so no SetRandomEvent hook runs and the parked lists are
            // not involved.
            f_random.SetValue(rs, clone2);
            ClientSwitches++;
            return true;
        }

        // ---- what players were shown ----

        private static string Key(RandomEvent e)
        {
            // Positions are rounded to whole metres, so small drift keeps the same key:
            // army_eikthyr at (119.6, 30, -44.4) gives "army_eikthyr@120,-44".
            return e.m_name + "@" + Mathf.RoundToInt(e.m_pos.x) + "," + Mathf.RoundToInt(e.m_pos.z);
        }

        internal static void NoteActivation(RandomEvent e)
        {
            // Only while the self-test records activations.
            if (!RecordActivations || e == null || !Resolve()) return;
            object first = f_first.GetValue(e);
            // ":msg" when m_firstActivation is true at this point, else ":quiet"; Look accepts a
            // ":msg" entry as proof that the start message was shown.
            Activations.Add(Key(e) + ((first is bool && (bool)first) ? ":msg" : ":quiet"));
            // Capped at 64 entries; the oldest is dropped first.
            if (Activations.Count > 64) Activations.RemoveAt(0);
        }

        internal static void BeforeActivate(RandomEvent e)
        {
            // Clients only, with multiple_raids on and members resolved.
            if (e == null || ZNet.instance == null || ZNet.instance.IsServer() || !Multi || !Resolve()) return;
            if (s_shown.Contains(Key(e))) f_first.SetValue(e, false);   // a raid already shown here does not show its start message again after a view switch
        }

        // Client: remembers the raids whose activation this client already played (bounded)
        internal static void AfterActivate(RandomEvent e)
        {
            // Unlike BeforeActivate this needs no reflection, so it also records when Resolve
            // failed.
            if (e == null || ZNet.instance == null || ZNet.instance.IsServer() || !Multi) return;
            string k = Key(e);
            if (s_shown.Contains(k)) return;
            s_shown.Add(k);
            // Capped at 32 keys; the oldest is forgotten first, so a raid shown long ago may show
            // its start message again.
            if (s_shown.Count > 32) s_shown.RemoveAt(0);
        }

        // ---- server save / restore ("the host stops and comes back") ----

        private static string Fl(float f)
        {
            // Round-trip format with the invariant culture, so a saved value parses back to the
            // same float whatever the machine's decimal separator.
            return f.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One line per running raid, for example "zalnenex_raid_0 army_eikthyr;120;30;-45;60;900",
        /// with ";" plus RaidCircle's encoded record added when one exists.
        /// </summary>
        internal static List<string> SaveLines(RandEventSystem rs)
        {
            List<string> lines = new List<string>();
            if (!IsServer() || !Resolve()) return lines;
            int n = 0;
            foreach (RandomEvent r in Running(rs))
            {
                RaidRec rec = RaidCircle.Rec(r, true);
                lines.Add(KeyPrefix + (n++) + " " + r.m_name + ";" + Fl(r.m_pos.x) + ";" + Fl(r.m_pos.y) + ";" + Fl(r.m_pos.z) + ";" + Fl(r.m_time) + ";" + Fl(r.m_duration) + (rec != null ? ";" + rec.Encode() : ""));
            }
            return lines;
        }

        // Into the save copy of the global keys (never the live keys).
        internal static void WriteSave(RandEventSystem rs)
        {
            // Old raid keys are removed first, so a raid that ended since the last save does not
            // come back.
            if (!IsServer() || !Resolve() || f_keyClone == null || ZoneSystem.instance == null) return;
            HashSet<string> keys = f_keyClone.GetValue(ZoneSystem.instance) as HashSet<string>;
            if (keys == null) return;
            keys.RemoveWhere(delegate (string k) { return k != null && k.StartsWith(KeyPrefix, StringComparison.OrdinalIgnoreCase); });
            foreach (string line in SaveLines(rs)) keys.Add(line);
        }

        // ---- self-test support (settings.auto_test) ----

        // Drops every raid without end messages and forgets all state.
        internal static void TestProcessStop(RandEventSystem rs)
        {
            // Clears the slot without SetRandomEvent, so no end message is shown, then forgets all
            // session state and arms a restore.
            if (rs == null || !Resolve()) return;
            if (f_active.GetValue(rs) != null) m_setActive.Invoke(rs, new object[] { null, false });
            f_random.SetValue(rs, null);
            Reset();
        }
        /// <summary>
        /// The save copy itself, not a copy of it; null when the field or the zone system is
        /// missing.
        /// </summary>
        internal static HashSet<string> SaveCopy()
        {
            if (f_keyClone == null || ZoneSystem.instance == null) return null;
            return f_keyClone.GetValue(ZoneSystem.instance) as HashSet<string>;
        }

        // a saved line: "<key> <name>;<x>;<y>;<z>;<time>;<duration>[;ai=...]" (keys without a space)
        internal static bool ParseLine(string line, out string name, out Vector3 pos, out float time, out float duration, out RaidRec ai)
        {
            // Fields are read from the end: an optional trailing "ai=" field, then duration, time,
            // z, y, x; what is left is joined back as the name, so "a;b;1;2;3;4;5" gives the name
            // "a;b".
            name = null; pos = Vector3.zero; time = 0f; duration = 0f; ai = null;
            int sp = line.IndexOf(' ');
            if (sp < 0) return false;
            string[] f = line.Substring(sp + 1).Split(';');
            int n = f.Length;
            if (n > 0 && f[n - 1].StartsWith("ai=", StringComparison.OrdinalIgnoreCase)) { ai = RaidRec.Decode(f[n - 1]); n--; }
            // At least five numbers and one name field are needed.
            if (n < 6) return false;
            float x, y, z;
            if (!float.TryParse(f[n - 5], NumberStyles.Float, CultureInfo.InvariantCulture, out x) || !float.TryParse(f[n - 4], NumberStyles.Float, CultureInfo.InvariantCulture, out y) || !float.TryParse(f[n - 3], NumberStyles.Float, CultureInfo.InvariantCulture, out z) ||
                !float.TryParse(f[n - 2], NumberStyles.Float, CultureInfo.InvariantCulture, out time) || !float.TryParse(f[n - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out duration)) return false;
            name = string.Join(";", f, 0, n - 5);
            pos = new Vector3(x, y, z);
            // An empty name counts as unreadable.
            return name.Length > 0;
        }

        // On the first server Tick of a host session: brings back the raids saved with the world, then drops their keys.
        internal static void TryRestore(RandEventSystem rs)
        {
            if (ZoneSystem.instance == null) return;
            List<string> saved = new List<string>();
            // Reads the live global keys, where the keys saved with the world are found after
            // loading.
            foreach (string k in ZoneSystem.instance.GetGlobalKeys())
                if (k != null && k.StartsWith(KeyPrefix, StringComparison.OrdinalIgnoreCase)) saved.Add(k);
            if (saved.Count == 0) return;
            foreach (string line in saved)
            {
                string name; Vector3 pos; float time, duration; RaidRec ai;
                if (!ParseLine(line, out name, out pos, out time, out duration, out ai)) { Debug.LogWarning("[ZalneNex] raids: unreadable saved raid '" + line + "' skipped."); continue; }
                RandomEvent running = null;
                foreach (RandomEvent r in Running(rs))
                    if (string.Equals(r.m_name, name, StringComparison.OrdinalIgnoreCase) && Utils.DistanceXZ(r.m_pos, pos) < 1f) { running = r; break; }
                if (running != null)
                {
                    running.m_time = time;
                    running.m_duration = duration;
                    RaidCircle.AdoptSaved(running, ai);
                    continue;
                }
                RandomEvent clone = null;
                foreach (RandomEvent e in rs.m_events) if (e != null && e.m_enabled && string.Equals(e.m_name, name, StringComparison.OrdinalIgnoreCase)) { clone = e; break; }
                RandomEvent restored = null;
                // With multiple_raids off a saved raid is only started while the slot is empty.
                if (clone != null && (Multi || SlotRaid(rs) == null))
                {
                    // The preset is set around the start call and cleared in finally, even when
                    // the start throws.
                    RaidCircle.Preset(clone.m_name, pos, ai);
                    // This goes through BeforeSet, so the count and distance rules can refuse it;
                    // Find then returns null and the raid is treated as an orphan.
                    try { rs.SetRandomEventByName(clone.m_name, pos); }
                    finally { RaidCircle.ClearPreset(); }
                    restored = Find(rs, clone.m_name, pos);
                }
                if (restored != null)
                {
                    restored.m_time = time;
                    restored.m_duration = duration;
                    Restored++;
                    Debug.Log("[ZalneNex] raids: '" + restored.m_name + "' at " + pos.ToString("F0") + " back after the restart (" + time.ToString("0") + " of " + duration.ToString("0") + " s).");
                }
                else
                {
                    // a raid that cannot come back is treated as ended where it ran
                    Orphaned++;
                    // Without a template the range falls back to 96 m, scaled by RaidCircle.Mult
                    // but never below ×1.
                    AddOrphan(pos, (clone != null ? clone.m_eventRange : 96f) * Mathf.Max(1f, RaidCircle.Mult));
                    Debug.LogWarning("[ZalneNex] raids: RESTORE FAILED after restart - saved raid '" + name + "' at " + pos.ToString("F0") + " (" + time.ToString("0") + " of " + duration.ToString("0") + " s) could not come back (" + (clone == null ? "no such raid in the config now" : "refused by the start rules") + "). Treated as ended there: players there hear no raid. Its monsters stay like any ended raid's ([raid_persist] never_despawn_monsters).");
                }
            }
            // the keys are not needed any more once the raids are back
            foreach (string line in saved)
            {
                int sp = line.IndexOf(' ');
                // The key is the text before the first space, for example "zalnenex_raid_0"; all
                // saved lines are removed, readable or not.
                ZoneSystem.instance.RemoveGlobalKey(sp > 0 ? line.Substring(0, sp) : line);
            }
            // Tells every player about the restored raids at once.
            SendNow(rs);
        }

        // ---- Auto-test (settings.auto_test) ----
        private static System.Collections.IEnumerator Run(IEnumerator e) { while (e.MoveNext()) yield return e.Current; }

        /// <summary>
        /// Pos and Radius are on the ground plane; Until is in Time.time seconds; Armed says
        /// whether Until is counting down.
        /// </summary>
        private struct EndedZone { public Vector3 Pos; public float Radius; public float Until; public bool Armed; }

        private static Vector3 Ground(Vector3 v)
        {
            // Height from the world generator, so it works before the area's terrain is loaded.
            return new Vector3(v.x, WorldGenerator.instance.GetHeight(v.x, v.z), v.z);
        }

        // dry land on the world map: above water by the margin, not ocean, ash lands or deep north, and no water within 25 m
        private static bool DryLand(Vector3 v, float margin)
        {
            WorldGenerator wg = WorldGenerator.instance;
            float water = ZoneSystem.instance.m_waterLevel;
            // Spots more than 9000 m from the world centre, or less than the margin above water,
            // are rejected.
            if (new Vector2(v.x, v.z).magnitude > 9000f || wg.GetHeight(v.x, v.z) < water + margin) return false;
            Heightmap.Biome biome = wg.GetBiome(v);
            if (biome == Heightmap.Biome.Ocean || biome == Heightmap.Biome.AshLands || biome == Heightmap.Biome.DeepNorth) return false;
            // Eight probes 45° apart, each 25 m out; one of them lower than 1 m above the water
            // rejects the spot.
            for (int i = 0; i < 8; i++)
            {
                Vector3 around = v + Quaternion.Euler(0f, 45f * i, 0f) * Vector3.forward * 25f;
                if (wg.GetHeight(around.x, around.z) < water + 1f) return false;
            }
            return true;
        }

        // up to max spots (within 6 km) with dry land there and 400 m and 800 m on in one direction: { spot, direction }
        internal static List<Vector3[]> LandSpots(Vector3 from, int max)
        {
            // Searches rings every 50 m out to 6000 m, 24 bearings 15° apart per ring and the
            // start point once. Each dry spot is kept with the first of 12 directions, 30° apart,
            // whose 400 m and 800 m points are dry as well.
            List<Vector3[]> spots = new List<Vector3[]>();
            for (float dist = 0f; dist <= 6000f && spots.Count < max; dist += 50f)
                for (int i = 0; i < (dist == 0f ? 1 : 24) && spots.Count < max; i++)
                {
                    Vector3 p = from + Quaternion.Euler(0f, 15f * i, 0f) * Vector3.forward * dist;
                    if (!DryLand(p, 2f)) continue;
                    for (int k = 0; k < 12; k++)
                    {
                        Vector3 dir = Quaternion.Euler(0f, 30f * k, 0f) * Vector3.forward;
                        if (DryLand(p + dir * 400f, 2f) && DryLand(p + dir * 800f, 2f))
                        {
                            spots.Add(new Vector3[] { p, dir });
                            break;
                        }
                    }
                }
            return spots;
        }

        // polls ~20 s for the zone to load, then checks the loaded terrain is land above water
        private static IEnumerator LoadedLand(Vector3 at, bool[] ok, string[] why)
        {
            // Waits up to 40 × 0.5 s = 20 s of real time for the zone, then judges the terrain as
            // loaded.
            for (int i = 0; i < 40 && !ZoneSystem.instance.IsZoneLoaded(at); i++) yield return new WaitForSecondsRealtime(0.5f);
            float h;
            bool hit = ZoneSystem.instance.GetGroundHeight(at, out h);
            float water = ZoneSystem.instance.m_waterLevel;
            Heightmap.Biome biome = Heightmap.FindBiome(at);
            // Land means a loaded zone, a ground hit more than 1 m above water, and a biome that
            // is neither ocean nor none; why[0] records each part for the log.
            ok[0] = ZoneSystem.instance.IsZoneLoaded(at) && hit && h > water + 1f && biome != Heightmap.Biome.Ocean && biome != Heightmap.Biome.None;
            why[0] = "zone loaded " + ZoneSystem.instance.IsZoneLoaded(at) + ", ground " + (hit ? h.ToString("0.0") : "no hit") + " (water " + water.ToString("0.0") + "), biome " + biome;
        }

        private static IEnumerator Go(Player p, Vector3 to, Action<string> log, List<string> seen = null)
        {
            if (p == null) yield break;
            // Lands 2 m above the generated ground so the player does not end up inside the
            // terrain.
            p.TeleportTo(Ground(to) + Vector3.up * 2f, p.transform.rotation, true);
            // Waits 1 s, then up to 30 s while teleporting, then 2 s more, scanning the centre
            // message every 0.25 s throughout.
            for (float w = 0f; w < 1f; w += 0.25f) { Seen(seen); yield return new WaitForSecondsRealtime(0.25f); }
            for (float t = 0f; p != null && p.IsTeleporting() && t < 30f; t += 0.25f) { Seen(seen); yield return new WaitForSecondsRealtime(0.25f); }
            for (float w = 0f; w < 2f; w += 0.25f) { Seen(seen); yield return new WaitForSecondsRealtime(0.25f); }
            if (p != null) log("multiraid: player at " + p.transform.position.ToString("F0"));
        }
        // records each new end message shown in the middle of the screen (end messages end in " over")
        private static void Seen(List<string> seen)
        {
            if (seen == null) return;
            string m = CenterText();
            // Only messages containing " over" count, and a message equal to the last one recorded
            // is not added again.
            if (!string.IsNullOrEmpty(m) && m.Contains(" over") && (seen.Count == 0 || seen[seen.Count - 1] != m)) seen.Add(m);
        }

        private static IEnumerator Watch(float seconds, List<string> seen)
        {
            // One last scan after the loop, so a message from the final wait is not missed.
            for (float t = 0f; t < seconds; t += 0.25f) { Seen(seen); yield return new WaitForSecondsRealtime(0.25f); }
            Seen(seen);
        }

        // a vanilla raid copied for the decoys: any biome, no start requirements, boars as its only spawn
        private static RandomEvent TestRaid(RandomEvent template, string name, string tag, GameObject prefab)
        {
            // A copy of the template, so the game's own event stays unchanged.
            RandomEvent r = GarnoTia.RaidGuard.CopyEvent(template);
            r.m_name = name;
            r.m_enabled = true;
            r.m_random = false;
            r.m_nearBaseOnly = false;
            r.m_biome = Heightmap.Biome.All;
            r.m_standaloneInterval = 0f;
            r.m_pauseIfNoPlayerInArea = false;
            r.m_duration = 900f;            // long enough to outlast the test
            r.m_spawnerDelay = 0f;
            // A 96 m range keeps point X, 100 m from A, just outside A's area.
            r.m_eventRange = 96f;
            r.m_requiredGlobalKeys.Clear();
            r.m_notRequiredGlobalKeys.Clear();
            r.m_altRequiredKnownItems.Clear();
            r.m_altRequiredNotKnownItems.Clear();
            r.m_altRequiredPlayerKeysAny.Clear();
            r.m_altRequiredPlayerKeysAll.Clear();
            r.m_altNotRequiredPlayerKeys.Clear();
            r.m_startMessage = "ZalneNex test raid " + tag;
            r.m_endMessage = "ZalneNex test raid " + tag + " over";
            r.m_cameraShakeCurve = new AnimationCurve();
            SpawnSystem.SpawnData s = new SpawnSystem.SpawnData();
            s.m_name = "SelvaVoRaid" + tag;
            s.m_prefab = prefab;
            s.m_biome = Heightmap.Biome.All;
            // At most two boars at a time, tried every 2 s with certain chance, 15 to 30 m from
            // the spot, so WaitSpawn soon finds one.
            s.m_maxSpawned = 2;
            s.m_spawnInterval = 2f;
            s.m_spawnChance = 100f;
            s.m_spawnDistance = 0f;
            s.m_spawnRadiusMin = 15f;
            s.m_spawnRadiusMax = 30f;
            s.m_maxTilt = 89f;
            s.m_canSpawnCloseToPlayer = true;
            s.m_insidePlayerBase = true;
            s.m_huntPlayer = false;
            r.m_spawn = new List<SpawnSystem.SpawnData> { s };
            return r;
        }

        private static RandomEvent Find(RandEventSystem rs, string name, Vector3 pos)
        {
            // Exact name match and under 1 m apart on the ground plane.
            foreach (RandomEvent r in Running(rs))
                if (r.m_name == name && Utils.DistanceXZ(r.m_pos, pos) < 1f) return r;
            return null;
        }

        private static string Names(RandEventSystem rs)
        {
            List<string> n = new List<string>();
            foreach (RandomEvent r in Running(rs)) n.Add(r.m_name + "@" + r.m_pos.ToString("F0"));
            // Example output: "2 [A@(10, 30, 5), B@(410, 28, 5)]".
            return n.Count + " [" + string.Join(", ", n.ToArray()) + "]";
        }

        // the middle-screen message text, read through reflection
        private static string CenterText()
        {
            if (MessageHud.instance == null) return null;
            // The field is looked up again on each call; "text" is read by name from whatever
            // object the field holds.
            object m = AccessTools.Field(typeof(MessageHud), "m_messageCenterText").GetValue(MessageHud.instance);
            if (m == null) return null;
            PropertyInfo p = m.GetType().GetProperty("text");
            return p != null ? p.GetValue(m, null) as string : null;
        }
        private static void ClearCenterText()
        {
            if (MessageHud.instance == null) return;
            object m = AccessTools.Field(typeof(MessageHud), "m_messageCenterText").GetValue(MessageHud.instance);
            PropertyInfo p = m != null ? m.GetType().GetProperty("text") : null;
            // Emptied before a step, so a message seen afterwards belongs to that step.
            if (p != null) p.SetValue(m, "", null);
        }

        // what THIS (host) client shows of a raid: active event, weather, music, start message
        private sealed class View
        {
            /// <summary>
            /// Active: the wanted raid is the active event here. Env/EnvNow: environment asked for
            /// and actually current. Music: override and playing track. Msg: start message shown.
            /// </summary>
            public bool Active, Env, EnvNow, Music, Msg;
            public string Detail = "";
        }

        // polls up to 15 s until the raid is active here with its weather, music and start message
        private static IEnumerator Look(RandEventSystem rs, RandomEvent want, Vector3 at, View v)
        {
            // Polls 30 times 0.5 s apart and stops early once all five flags hold; the flags then
            // hold the last poll's result.
            FieldInfo music = AccessTools.Field(typeof(MusicMan), "m_randomEventMusic");
            for (float t = 0f; t < 15f; t += 0.5f)
            {
                RandomEvent a = rs.GetActiveEvent();
                v.Active = a != null && a.m_name == want.m_name && Utils.DistanceXZ(a.m_pos, at) < 1f;
                string env = rs.GetEnvOverride();
                v.Env = env == want.m_forceEnvironment;
                EnvSetup now = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
                string nowName = now != null ? now.m_name : "null";
                v.EnvNow = now != null && (now.m_name == want.m_forceEnvironment || now.m_name.StartsWith(want.m_forceEnvironment, StringComparison.Ordinal));   // variants of the environment count too
                string mus = MusicMan.instance != null && music != null ? music.GetValue(MusicMan.instance) as string : null;
                v.Music = rs.GetMusicOverride() == want.m_forceMusic && (MusicMan.instance == null || mus == want.m_forceMusic);
                string msg = CenterText();
                v.Msg = (msg != null && msg.Contains(want.m_startMessage)) || Activations.Contains(want.m_name + "@" + Mathf.RoundToInt(at.x) + "," + Mathf.RoundToInt(at.z) + ":msg");   // the start message, on screen or recorded as shown
                v.Detail = "active " + (a != null ? a.m_name + "@" + a.m_pos.ToString("F0") : "none") + ", env asked '" + env + "' (want '" + want.m_forceEnvironment + "'), env now '" + nowName + "', music asked '" + rs.GetMusicOverride() + "' playing '" + mus + "' (want '" + want.m_forceMusic + "'), message '" + msg + "'; want@" + at.ToString("F0") + " dXZ " + (a != null ? Utils.DistanceXZ(a.m_pos, at).ToString("F1") : "-") + ", activations [" + string.Join(", ", Activations.ToArray()) + "]; flags active " + v.Active + " env " + v.Env + " envNow " + v.EnvNow + " music " + v.Music + " msg " + v.Msg;
                // Every flag must hold in the same poll.
                if (v.Active && v.Env && v.EnvNow && v.Music && v.Msg) break;
                yield return new WaitForSecondsRealtime(0.5f);
            }
        }

        /// <summary>
        /// Counts event creatures within 140 m of the point that were not present before the test
        /// began.
        /// </summary>
        private static int Spawned(Vector3 c, HashSet<int> before)
        {
            int n = 0;
            foreach (Character ch in Character.GetAllCharacters())
            {
                if (ch == null || ch.IsPlayer() || before.Contains(ch.GetInstanceID())) continue;
                MonsterAI m = ch.GetComponent<MonsterAI>();
                if (m != null && m.IsEventCreature() && Utils.DistanceXZ(ch.transform.position, c) < 140f) n++;
            }
            return n;
        }

        private static IEnumerator WaitSpawn(Vector3 c, HashSet<int> before, int[] result)
        {
            // polls up to 25 s for a new raid creature near the spot
            for (float t = 0f; t < 25f; t += 1f)
            {
                // Up to 25 polls one second apart; stops at the first new creature.
                result[0] = Spawned(c, before);
                if (result[0] > 0) break;
                yield return new WaitForSecondsRealtime(1f);
            }
        }

        private static List<Vector3> Points(RandEventSystem rs, RandomEvent ev, Vector3[] at)
        {
            // Fake player data at each position with base value 10 and only ev as possible, as the
            // game's spot search expects.
            List<RandEventSystem.PlayerEventData> pe = new List<RandEventSystem.PlayerEventData>();
            foreach (Vector3 p in at)
            {
                RandEventSystem.PlayerEventData ped = new RandEventSystem.PlayerEventData();
                ped.position = p;
                ped.baseValue = 10;
                ped.possibleEvents = new HashSet<string> { ev.m_name };
                pe.Add(ped);
            }
            MethodInfo m = AccessTools.Method(typeof(RandEventSystem), "GetValidEventPoints");
            // A copy of the game's list, or an empty list when the call returns none; the test
            // compares how many of the given spots come back.
            List<Vector3> got = m.Invoke(rs, new object[] { ev, pe }) as List<Vector3>;
            return got != null ? new List<Vector3>(got) : new List<Vector3>();
        }

        private static int Possible(RandEventSystem rs)
        {
            MethodInfo m = AccessTools.Method(typeof(RandEventSystem), "GetPossibleRandomEvents");
            System.Collections.IList list = m.Invoke(rs, null) as System.Collections.IList;   // List<KeyValuePair<RandomEvent,float>>
            // -1 when the call returns no list, which the roll step treats as nothing possible.
            return list != null ? list.Count : -1;
        }

        // Self-test on a host with a player: decoy raids at A, B (400 m on) and C (800 m on) on dry land near the player; checks the start rules,
        // the per-player picks, save/restore, the shown raid following the player, the view switch and the raids ending one by one.
        internal static IEnumerator AutoTest(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            // check logs a named pass or fail with a detail; skip marks a step that cannot run
            // here; any setup failure ends the test.
            RandEventSystem rs = RandEventSystem.instance;
            Player me = Player.m_localPlayer;
            if (rs == null || me == null || !IsServer() || WorldGenerator.instance == null || ZoneSystem.instance == null || ZNetScene.instance == null)
            {
                check("multiraid setup", false, "needs a local world (host = server) with a player");
                yield break;
            }
            if (!Resolve()) { check("multiraid setup", false, "RandEventSystem members missing: " + Missing); yield break; }
            // decoy templates: a vanilla raid with weather + music (a second one with other weather for B), and a vanilla raid for the look-only checks
            RandomEvent tmpl = null, tmplB = null, custom = null;
            foreach (RandomEvent e in rs.m_events)
            {
                if (e == null || !e.m_enabled || !GarnoTia.RaidGuard.IsVanillaEvent(e.m_name)) continue;
                // custom is the first enabled vanilla raid, replaced by army_eikthyr once that one
                // is met.
                if (custom == null || e.m_name == "army_eikthyr") custom = e;
                if (!string.IsNullOrEmpty(e.m_forceEnvironment) && !string.IsNullOrEmpty(e.m_forceMusic))
                {
                    // tmpl is the first vanilla raid with both weather and music; tmplB the first
                    // later one whose weather differs, so at B a different environment can be
                    // checked.
                    if (tmpl == null) tmpl = e;
                    else if (tmplB == null && e.m_forceEnvironment != tmpl.m_forceEnvironment) tmplB = e;   // distinct weather for B
                }
            }
            // Without a second weather B reuses A's template, and the weather checks at B then
            // cannot tell the raids apart.
            if (tmplB == null) tmplB = tmpl;
            GameObject boar = ZNetScene.instance.GetPrefab("Boar");
            if (tmpl == null || custom == null || boar == null) { skip("multiraid", "no enabled vanilla raid with weather + music, or no Boar prefab"); yield break; }

            Vector3 start = me.transform.position;
            Vector3 A = Vector3.zero, B = Vector3.zero, C = Vector3.zero, X = Vector3.zero;
            Vector3 dir = Vector3.forward;   // along A->B->C
            List<Vector3[]> cands = LandSpots(start, 6);
            if (cands.Count == 0) { check("multiraid setup: dry land for A, B (400 m) and C (800 m)", false, "no candidate within 6 km of " + start.ToString("F0")); yield break; }
            RandomEvent a = TestRaid(tmpl, "ZalneNexMultiRaidA", "A", boar);
            RandomEvent b = TestRaid(tmplB, "ZalneNexMultiRaidB", "B", boar);
            RandomEvent c = TestRaid(tmpl, "ZalneNexMultiRaidC", "C", boar);
            // Only C is marked random, so the game's own roll can pick it in the roll steps.
            c.m_random = true;
            HashSet<string> allowed = new HashSet<string>(StringComparer.Ordinal) { a.m_name, b.m_name, c.m_name, custom.m_name };
            // The real events, chance and creature ids are snapshotted for the finally block,
            // which puts them back and removes only creatures that were not there before.
            List<RandomEvent> realEvents = new List<RandomEvent>(rs.m_events);
            float realChance = rs.m_eventChance;
            HashSet<int> realCreatures = new HashSet<int>();
            foreach (Character ch in Character.GetAllCharacters()) if (ch != null) realCreatures.Add(ch.GetInstanceID());
            try
            {
                // A zero chance keeps the game's own roll from starting raids during the test.
                rs.m_eventChance = 0f;
                RecordActivations = true;
                Activations.Clear();
                if (!SeasonsLookOnly.ForceForTest(0)) { check("multiraid look-only force OFF", false, "server override failed"); yield break; }
                rs.ResetRandomEvent();
                TestGate = delegate (string n) { return n != null && allowed.Contains(n); };   // only the decoys and the look-only raid may start
                // Minimum distance set to 300 m and maximum to 2: X at 100 m from A must be
                // refused, B at 400 m allowed, C as a third raid refused.
                TestMinDistance = EndedZoneSeconds;
                TestMax = 2;
                rs.m_events.Add(a);
                rs.m_events.Add(b);
                rs.m_events.Add(c);
                bool landed = false;
                List<string> tried = new List<string>();
                bool[] found = new bool[1];
                string[] foundWhere = new string[1];
                IEnumerator walk;
                // Each candidate is checked on the loaded terrain at A and then at B; the first
                // pair that passes is used, and the reasons for the ones that failed are kept for
                // the failure message.
                foreach (Vector3[] spot in cands)
                {
                    A = Ground(spot[0]);
                    dir = spot[1];
                    B = Ground(A + dir * 400f);
                    walk = Go(me, A, log);
                    while (walk.MoveNext()) yield return walk.Current;
                    yield return Run(LoadedLand(A, found, foundWhere));
                    if (!found[0]) { tried.Add("A " + A.ToString("F0") + ": " + foundWhere[0]); continue; }
                    string whereA = foundWhere[0];
                    walk = Go(me, B, log);
                    while (walk.MoveNext()) yield return walk.Current;
                    yield return Run(LoadedLand(B, found, foundWhere));
                    if (!found[0]) { tried.Add("B " + B.ToString("F0") + ": " + foundWhere[0]); continue; }
                    log("multiraid: land checked on the loaded terrain - A " + whereA + "; B " + foundWhere[0]);
                    landed = true;
                    break;
                }
                if (!landed)
                {
                    check("multiraid setup: dry land for A and B on the loaded terrain", false, cands.Count + " candidate(s) failed: " + string.Join(" | ", tried.ToArray()));
                    yield break;
                }
                C = Ground(A + dir * 800f);
                // X lies 100 m from A at a right angle to the A to B line, just outside A's 96 m
                // area but well inside the 300 m minimum.
                X = Ground(A + Quaternion.Euler(0f, 90f, 0f) * dir * 100f);   // 100 m from A, across the A->B line
                log("multiraid: A " + A.ToString("F0") + ", B " + B.ToString("F0") + " (400 m), C " + C.ToString("F0") + " (800 m, dry land on the world map), X " + X.ToString("F0") + " (100 m from A); start " + start.ToString("F0") + "; A uses " + tmpl.m_name + "'s weather '" + tmpl.m_forceEnvironment + "' + music '" + tmpl.m_forceMusic + "', B uses " + tmplB.m_name + "'s '" + tmplB.m_forceEnvironment + "' + '" + tmplB.m_forceMusic + "'; vanilla raid for look-only: " + custom.m_name);

                // ---- fail-first: with multiple_raids off the game's one-raid rules stand ----
                TestMulti = 0;
                // With multiple_raids off, B must replace A in the slot, nothing is parked, and
                // both spots near B come back unfiltered.
                rs.SetRandomEventByName(a.m_name, A);
                rs.SetRandomEventByName(b.m_name, B);
                bool dryOne = Running(rs).Count == 1 && SlotRaid(rs) != null && SlotRaid(rs).m_name == b.m_name && s_extra.Count == 0;
                List<Vector3> spots = Points(rs, c, new[] { B + dir * 50f, C });
                int passA = RollMayGoOn() ? 1 : 0;
                // Only C is left in the event list, so the roll can choose only C; afterwards the
                // real list and the decoys go back.
                rs.m_events.Clear();
                rs.m_events.Add(c);
                rs.StartRandomEvent();
                rs.m_events.Clear();
                rs.m_events.AddRange(realEvents);
                rs.m_events.Add(a);
                rs.m_events.Add(b);
                rs.m_events.Add(c);
                bool failFirst = Running(rs).Count == 1 && s_extra.Count == 0;
                check("multiraid fail-first: multiple_raids = false keeps one raid (2nd replaces, spots near it not filtered, roll skipped/replacing)", dryOne && spots.Count == 2 && passA == 0 && failFirst, "after A then B: " + Names(rs) + ", valid spots (50 m from B, 800 m) " + spots.Count + " of 2, roll bypass " + passA + ", after a roll " + Running(rs).Count + " running");
                rs.ResetRandomEvent();
                yield return null;

                // ---- start rules: minimum distance and maximum count ----
                TestMulti = 1;
                // Refusal counters are snapshotted so this step's refusals can be told apart from
                // earlier ones.
                int near0 = RefusedNear, max0 = RefusedMax;
                ClearCenterText();
                rs.SetRandomEventByName(a.m_name, A);
                bool aStarts = Running(rs).Count == 1;
                rs.SetRandomEventByName(b.m_name, X);
                bool xRefused = Running(rs).Count == 1 && RefusedNear == near0 + 1 && SlotRaid(rs) != null && SlotRaid(rs).m_name == a.m_name;
                rs.SetRandomEventByName(b.m_name, B);
                bool two = Running(rs).Count == 2 && Find(rs, a.m_name, A) != null && Find(rs, b.m_name, B) != null;
                rs.SetRandomEventByName(c.m_name, C);
                bool cRefused = Running(rs).Count == 2 && RefusedMax == max0 + 1 && Find(rs, c.m_name, C) == null;
                check("multiraid A starts; 100 m from A refused; 400 m started (2 running); 800 m refused at max 2", aStarts && xRefused && two && cRefused, "A " + aStarts + ", X refused " + xRefused + ", two " + two + " (" + Names(rs) + "), C refused " + cRefused);

                // ---- candidate filter: spots near a running raid are dropped ----
                List<Vector3> kept = Points(rs, c, new[] { B + dir * 50f, A + dir * 1200f });
                check("multiraid candidate spots within 300 m of a running raid are dropped", kept.Count == 1 && Utils.DistanceXZ(kept[0], A + dir * 1200f) < 1f, kept.Count + " of 2 kept (50 m from B dropped, 1200 m from A kept)");
                yield return new WaitForSecondsRealtime(2.5f);
                // Waits around the snapshot so per-peer passes have time to run while two raids
                // are up.
                int sends0 = PerPeerSends;
                yield return new WaitForSecondsRealtime(2.5f);

                // ---- per-player picks ----
                check("multiraid selection rule: a player at A is told A, at B told B, 150 m from A (outside both) the nearest (A)",
                    Pick(A, null, Running(rs)) == Find(rs, a.m_name, A) && Pick(B, null, Running(rs)) == Find(rs, b.m_name, B) && Pick(A + dir * 150f, null, Running(rs)) == Find(rs, a.m_name, A),
                    "Pick() on the running raids " + Names(rs));
                int peers = ZNet.instance.GetPeers().Count;
                if (peers == 0) skip("multiraid per-player SetEvent routing", "no remote player connected (" + (PerPeerSends - sends0) + " per-player passes ran with nobody to send to)");
                else check("multiraid per-player SetEvent routing while 2 run", PerPeerSends > sends0, (PerPeerSends - sends0) + " per-player passes in 2.5 s to " + peers + " player(s)");
                log("multiraid: a solo run (host only, no remote player) cannot prove: two clients each getting their own base's raid by RPC; a remote client's message/weather/music/spawns/event bar at its base; the client-side silent view switch on a real SetEvent RPC (only its function is run here, on the host); a client disconnecting or joining mid-raid; raid creature ownership moving between clients; a real server process restart (simulated here: save copy -> clear -> load -> first tick).");

                // ---- both raids show their message, weather, music and monsters where they run ----
                View onB = new View();
                yield return Run(Look(rs, b, B, onB));
                check("multiraid at B: B's message, weather and music", onB.Active && onB.Env && onB.EnvNow && onB.Music && onB.Msg, onB.Detail);
                int[] spawnedB = new int[1];
                yield return Run(WaitSpawn(B, realCreatures, spawnedB));
                check("multiraid at B: B's raid monsters spawn", spawnedB[0] > 0, spawnedB[0] + " raid creature(s) within 140 m of B");
                ClearCenterText();
                walk = Go(me, A, log);
                while (walk.MoveNext()) yield return walk.Current;
                View onA = new View();
                yield return Run(Look(rs, a, A, onA));
                check("multiraid at A: A's message, weather and music (A took the game's slot, B goes on)", onA.Active && onA.Env && onA.EnvNow && onA.Music && onA.Msg && SlotRaid(rs) != null && SlotRaid(rs).m_name == a.m_name && Running(rs).Count == 2, onA.Detail + "; running " + Names(rs));
                int[] spawnedA = new int[1];
                yield return Run(WaitSpawn(A, realCreatures, spawnedA));
                check("multiraid at A: A's raid monsters spawn", spawnedA[0] > 0, spawnedA[0] + " raid creature(s) within 140 m of A");

                // ---- save/restore: both raids go into the world save copy and come back after a simulated restart ----
                ZoneSystem.instance.PrepareSave();
                rs.PrepareSave();
                List<string> lines = new List<string>();
                HashSet<string> savedCopy = SaveCopy();
                if (savedCopy != null) foreach (string k in savedCopy) if (k.StartsWith(KeyPrefix, StringComparison.OrdinalIgnoreCase)) lines.Add(k);
                int liveKeys = 0;
                foreach (string k in ZoneSystem.instance.GetGlobalKeys()) if (k.StartsWith(KeyPrefix, StringComparison.OrdinalIgnoreCase)) liveKeys++;
                RandomEvent mine = SlotRaid(rs);
                RandomEvent parked = Find(rs, b.m_name, B);
                // The elapsed time of B, the raid parked at this point, which must come back
                // unchanged.
                float mineTime = parked != null ? parked.m_time : -1f;   // the parked raid restores with its OWN elapsed time
                check("multiraid save: both running raids go into the world save copy (never live keys)", lines.Count == 2 && liveKeys == 0 && mine != null && parked != null, lines.Count + " saved line(s) [" + string.Join(" | ", lines.ToArray()) + "], live keys " + liveKeys);
                if (mine == null) yield break;
                string mineName = mine.m_name;
                Vector3 minePos = mine.m_pos;
                float mineElapsed = mine.m_time;
                // restart: everything dropped, the slot's raid started again, the saved keys plus one that cannot come back put in place
                if (f_active.GetValue(rs) != null) m_setActive.Invoke(rs, new object[] { null, false });
                f_random.SetValue(rs, null);
                Reset();
                rs.SetRandomEventByName(mineName, minePos);
                if (SlotRaid(rs) != null) SlotRaid(rs).m_time = mineElapsed;
                Vector3 goneSpot = Ground(A - dir * 400f);
                foreach (string line in lines) ZoneSystem.instance.SetGlobalKey(line);
                // A key for a raid name no event has, so TryRestore finds no template and must
                // turn it into an orphan at goneSpot.
                ZoneSystem.instance.SetGlobalKey(KeyPrefix + "9 ZalneNexMultiRaidGone;" + Fl(goneSpot.x) + ";" + Fl(goneSpot.y) + ";" + Fl(goneSpot.z) + ";10;900");   // unresolvable: must become an orphan
                int restored0 = Restored, orphaned0 = Orphaned;
                bool dry2 = Running(rs).Count == 1;
                // Half a second lets at least one server tick run the armed restore.
                yield return new WaitForSecondsRealtime(0.5f);   // the first server tick restores
                RandomEvent rParked = Find(rs, b.m_name, B);
                int keysLeft = 0;
                foreach (string k in ZoneSystem.instance.GetGlobalKeys()) if (k.StartsWith(KeyPrefix, StringComparison.OrdinalIgnoreCase)) keysLeft++;
                check("multiraid restart: both raids back (B with its own elapsed time and duration); a raid that cannot come back counts as ended there; no key left", dry2 && Running(rs).Count == 2 && Find(rs, mineName, minePos) != null && rParked != null && Mathf.Abs(rParked.m_time - mineTime) < 2f && Mathf.Abs(rParked.m_duration - 900f) < 0.01f && Restored == restored0 + 1 && Orphaned == orphaned0 + 1 && Pick(goneSpot, null, Running(rs)) == null && keysLeft == 0, "running " + Names(rs) + ", B time " + (rParked != null ? rParked.m_time.ToString("0.0") : "-") + " (saved " + mineTime.ToString("0.0") + "), restored " + (Restored - restored0) + ", ended-as-orphan " + (Orphaned - orphaned0) + ", a player at the orphan's place told " + (Pick(goneSpot, null, Running(rs)) != null ? "a raid" : "no raid") + ", keys left " + keysLeft);
                yield return new WaitForSecondsRealtime(1f);

                // ---- walk A -> B -> A: the shown raid follows the player ----
                List<string> swapSeen = new List<string>();
                int swap0 = Stops, swapped0 = Swapped;
                ClearCenterText();
                walk = Go(me, B, log, swapSeen);
                while (walk.MoveNext()) yield return walk.Current;
                yield return Run(Watch(2f, swapSeen));
                RandomEvent atB = rs.GetActiveEvent();
                walk = Go(me, A, log, swapSeen);
                while (walk.MoveNext()) yield return walk.Current;
                yield return Run(Watch(2f, swapSeen));
                RandomEvent atA = rs.GetActiveEvent();
                check("multiraid walk A -> B -> A while both run: shown raid follows the player, no end message, nothing stopped",
                    atB != null && atB.m_name == b.m_name && atA != null && atA.m_name == a.m_name && swapSeen.Count == 0 && Stops == swap0 && Running(rs).Count == 2 && Swapped >= swapped0 + 2,
                    "at B '" + (atB != null ? atB.m_name : "none") + "', back at A '" + (atA != null ? atA.m_name : "none") + "', end messages seen [" + string.Join(" | ", swapSeen.ToArray()) + "], stops " + (Stops - swap0) + ", slot swaps " + (Swapped - swapped0));

                // ---- client view switch (its function, run on the host) ----
                RandomEvent slotNow = SlotRaid(rs);
                ClearCenterText();
                int stops0 = Stops;
                // Run on the host although it is client code: it must swap the slot to a B copy
                // with no active event left, no stop, and no centre message.
                bool sw = ViewSwitch(rs, b.m_name, B);
                RandomEvent swNow = SlotRaid(rs);
                bool silent = sw && f_active.GetValue(rs) == null && swNow != null && swNow != slotNow && swNow.m_name == b.m_name && Utils.DistanceXZ(swNow.m_pos, B) < 1f && Stops == stops0 && string.IsNullOrEmpty(CenterText());
                bool noChange = !ViewSwitch(rs, b.m_name, B);   // the raid it already shows: nothing to do
                bool ended = !ViewSwitch(rs, "", Vector3.zero);  // "" = no raid left for this player
                // Puts A back into the slot, since the switch above left a copy of B there.
                f_random.SetValue(rs, slotNow);                 // back to A
                check("multiraid client view switch A -> B: silent (no end message, no stop); the same raid again = nothing; 'no raid' = left to the game's own end", silent && noChange && ended, "switched " + sw + ", silent " + silent + ", same kept " + noChange + ", real end to the game " + ended);

                // ---- the parked raid (B) ends while the player is at A ----
                TestPeers = new List<Vector3> { A, B };   // decoy players at A and B
                yield return new WaitForSecondsRealtime(2.5f);
                TestLog.Clear();
                RandomEvent parkedNow = Find(rs, b.m_name, B);
                bool ledgerBefore = parkedNow != null && s_extra.Contains(parkedNow) && SlotRaid(rs) != null && SlotRaid(rs).m_name == a.m_name;
                int ef0 = EndedExtra, stops1 = Stops;
                List<string> peerSeen = new List<string>();
                ClearCenterText();
                // B's duration set just 2 s past its elapsed time, so it runs out during the 5 s
                // watch.
                if (parkedNow != null) parkedNow.m_duration = parkedNow.m_time + 2f;   // B runs out shortly
                yield return Run(Watch(5f, peerSeen));
                List<string> perPass = new List<string>(TestLog);
                TestPeers = null;
                bool aTold = true, cTold = false, sawCye = false, endHere = false;
                foreach (string l in perPass)
                {
                    // "0:" lines are the player at A and must always name A; "1:" with no name is
                    // the player at B told no raid; an empty "all:" line would be an empty game
                    // broadcast.
                    if (l.StartsWith("0:", StringComparison.Ordinal)) { sawCye = true; if (l != "0:" + a.m_name) aTold = false; }
                    if (l == "1:") cTold = true;
                    if (l == "all:") endHere = true;
                }
                check("multiraid the parked raid (B) ends while the player is at A: A goes on, a player at A is never told no raid (no end message, nothing stopped there), a player at B is",
                    ledgerBefore && Find(rs, b.m_name, B) == null && Running(rs).Count == 1 && EndedExtra == ef0 + 1 && Stops == stops1 + 1 && SlotRaid(rs) != null && SlotRaid(rs).m_name == a.m_name && rs.GetActiveEvent() == SlotRaid(rs) && peerSeen.Count == 0 && sawCye && aTold && cTold && !endHere,
                    "parked " + ledgerBefore + ", running " + Names(rs) + ", stops " + (Stops - stops1) + ", end messages at A [" + string.Join(" | ", peerSeen.ToArray()) + "], sends [" + string.Join(", ", perPass.ToArray()) + "]");

                // ---- the roll: no new raid near A, one 400 m away at B ----
                rs.m_events.Clear();
                rs.m_events.Add(c);
                int rolledB = RollMayGoOn() ? 1 : 0;
                rs.StartRandomEvent();
                bool nearRefused = Running(rs).Count == 1;
                walk = Go(me, B, log);
                while (walk.MoveNext()) yield return walk.Current;
                int possible = Possible(rs);
                int before = Running(rs).Count;
                if (possible > 0) rs.StartRandomEvent();
                RandomEvent onCslot = null;
                foreach (RandomEvent r in Running(rs)) if (r.m_name == c.m_name) onCslot = r;
                rs.m_events.Clear();
                rs.m_events.AddRange(realEvents);
                rs.m_events.Add(a);
                rs.m_events.Add(b);
                rs.m_events.Add(c);
                if (possible <= 0)
                {
                    skip("multiraid roll", "this host offers no raid spot (no possibleEvents/baseValue in its player data) - GetPossibleRandomEvents = " + possible);
                }
                else
                {
                    // The distance check reuses the 300 value, here as 300 m from A.
                    check("multiraid a running raid no longer blocks the roll: within 300 m no spot, 400 m away a 2nd raid starts", rolledB == 1 && nearRefused && before == 1 && Running(rs).Count == 2 && onCslot != null && Utils.DistanceXZ(onCslot.m_pos, A) >= EndedZoneSeconds, "roll may go on " + rolledB + ", in A " + (!nearRefused ? "STARTED" : "nothing") + ", at B " + Names(rs));
                }

                // ---- the game's slot raid (A) ends while C runs, then C ends too ----
                List<string> aSeen = new List<string>();
                walk = Go(me, A, log, aSeen);
                while (walk.MoveNext()) yield return walk.Current;
                RandomEvent swB = Find(rs, a.m_name, A);
                bool playerInA = swB != null && rs.GetActiveEvent() == swB;
                int stops2 = Stops;
                int counted = (swB != null ? 1 : 0) + (onCslot != null ? 1 : 0);
                ClearCenterText();
                aSeen.Clear();
                TestPeers = new List<Vector3> { A, B };
                yield return new WaitForSecondsRealtime(2.5f);
                TestLog.Clear();
                // A runs out about 2 s from now and C about 9 s from now, so A ends first while C
                // is still up.
                if (swB != null) swB.m_duration = swB.m_time + 2f;        // A runs out shortly
                if (onCslot != null) onCslot.m_duration = onCslot.m_time + 9f;   // the other raid a few seconds later
                yield return Run(Watch(5f, aSeen));
                List<string> aPass = new List<string>(TestLog);
                TestPeers = null;
                if (onCslot == null)
                {
                    skip("multiraid the game's-slot raid ends while another runs", "no second raid (the roll step was skipped)");
                }
                else
                {
                    bool aPerSelf = true, aTold2 = false, cTold2 = false, noneHere = false;
                    foreach (string l in aPass)
                    {
                        // "1:" lines are the player at B and must name C; "0:" with no name is the
                        // player at A told no raid.
                        if (l.StartsWith("1:", StringComparison.Ordinal)) { cTold2 = true; if (l != "1:" + c.m_name) aPerSelf = false; }
                        if (l == "0:") aTold2 = true;
                        if (l == "all:") noneHere = true;
                    }
                    check("multiraid the game's-slot raid (A) ends while C runs at B: a player at B keeps C (never told no raid), a player at A is told no raid",
                        Find(rs, a.m_name, A) == null && Find(rs, c.m_name, onCslot.m_pos) != null && cTold2 && aPerSelf && aTold2 && !noneHere,
                        "running " + Names(rs) + ", sends [" + string.Join(", ", aPass.ToArray()) + "]");
                }
                // Six more seconds let C run out too; then only A's end message should have
                // appeared where the player stands.
                yield return Run(Watch(6f, aSeen));
                check("multiraid both end on their own: nothing left running, each stopped once, one end message (A's, where the player stands)",
                    Running(rs).Count == 0 && s_extra.Count == 0 && rs.GetActiveEvent() == null && Stops == stops2 + counted && playerInA && aSeen.Count == 1 && aSeen[0].Contains(a.m_endMessage),
                    "running " + Names(rs) + ", player in A " + playerInA + ", stops " + (Stops - stops2) + " of " + counted + ", end messages [" + string.Join(" | ", aSeen.ToArray()) + "]");

                // ---- only look-only players online: custom raids refused, vanilla raids run side by side ----
                RaidGroup.SimOnlyLookOnly();
                RaidGroup.TestSwitch = 1;
                yield return null;
                rs.ResetRandomEvent();
                rs.SetRandomEventByName(custom.m_name, A);
                bool first = Running(rs).Count == 1 && GarnoTia.RaidGuard.IsVanillaEvent(SlotRaid(rs).m_name);
                RandomEvent saved1 = SlotRaid(rs);
                rs.SetRandomEventByName(b.m_name, B);
                bool customBlocked = Running(rs).Count == 1 && SlotRaid(rs) == saved1 && s_extra.Count == 0;
                rs.SetRandomEventByName(custom.m_name, B);
                bool allVanilla = true;
                foreach (RandomEvent r in Running(rs)) if (!GarnoTia.RaidGuard.IsVanillaEvent(r.m_name)) allVanilla = false;
                check("multiraid only look-only players online: a custom raid refused (nothing moved aside), two vanilla raids run", first && customBlocked && Running(rs).Count == 2 && allVanilla, "first " + first + ", custom blocked " + customBlocked + ", running " + Names(rs));
                rs.ResetRandomEvent();
                // The game's reset must end every raid, parked ones included.
                check("multiraid stopevent ends every raid", Running(rs).Count == 0, Names(rs));
                log("multiraid: counters parked " + Parked + ", refused near/max/test " + RefusedNear + "/" + RefusedMax + "/" + RefusedGate + ", ended extra " + EndedExtra + ", promoted " + Promoted + ", host swaps " + Swapped + ", roll bypasses " + RollBypassed + ", per-player sends " + PerPeerSends + ", stops " + Stops + ", restored " + Restored + ", orphaned " + Orphaned + ", client switches " + ClientSwitches);
            }
            finally
            {
                // back to the state before the test: no raids, the overrides off, the real events and chance, decoy monsters gone, the player where they started
                try { rs.ResetRandomEvent(); } catch (Exception) { }
                TestMulti = -1;
                TestMax = -1;
                TestMinDistance = -1f;
                TestGate = null;
                TestPeers = null;
                TestLog.Clear();
                RecordActivations = false;
                Activations.Clear();
                RaidGroup.SimReal();
                rs.m_events.Clear();
                rs.m_events.AddRange(realEvents);
                rs.m_eventChance = realChance;
                SeasonsLookOnly.ForceForTest(0);
                SeasonsLookOnly.ForceForTest(-1);
                // Iterates over a copy, since destroying characters may change the game's list.
                foreach (Character ch in new List<Character>(Character.GetAllCharacters()))
                    if (ch != null && !ch.IsPlayer() && !realCreatures.Contains(ch.GetInstanceID()))
                    {
                        MonsterAI m = ch.GetComponent<MonsterAI>();
                        if (m != null && m.IsEventCreature())
                        {
                            ZNetView nv = ch.GetComponent<ZNetView>();
                            if (nv != null && nv.IsValid())
                            {
                                // Ownership is claimed first, so the network destroy is done by
                                // the owner.
                                if (!nv.IsOwner()) nv.ClaimOwnership();
                                ZNetScene.instance.Destroy(ch.gameObject);
                            }
                        }
                    }
                // Returns the player 1 m above where the test started.
                if (me != null) me.TeleportTo(start + Vector3.up, me.transform.rotation, true);
            }
        }
    }
}
