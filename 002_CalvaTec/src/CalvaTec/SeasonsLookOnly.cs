/*
 * Keeps a world-wide latch in ZoneSystem global keys and turns its on/off history into time
 * intervals that plant and pickable timing code can read. On the server, Tick re-evaluates the
 * latch every 3 seconds, prunes old interval keys every 60 seconds and drives a debounced world
 * save after each latch change. On any machine, Tick watches Active and runs OnFlip when it
 * changes. The key set is parsed into a sorted, merged list of world-second intervals, which is
 * cached until the key count, the latch or a hash signature changes. Seasons' state is reached by
 * reflection once, and Walk, PlantCorrection, Respawn and SecondsToGrow step season by season
 * through it using each season's growth multiplier, with time inside an interval counted at rate
 * 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // look_only for the Seasons mod. While a listed player is online the server sets the look-only latch key
    // and records the open start; when it goes off the stretch is stored as a closed interval key. Plant
    // growth and pickable respawn use those intervals to undo Seasons' slowdown for the time the latch was on,
    // and Seasons' own IsProtectedPosition decides which spots it never touched.
    internal static class SeasonsLookOnly
    {
        /// <summary>
        /// The latch itself: Active reads it, and only ApplyServer sets or removes it.
        /// </summary>
        internal const string Key = "zalnenex_seasons_look";
        /// <summary>
        /// Prefix filter for Signature and RefreshIntervals. Because the start, interval and ledger
        /// prefixes all begin with this same text, all of those keys and the latch key count toward
        /// the signature.
        /// </summary>
        internal const string KeyFamily = "zalnenex_seasons_look";
        /// <summary>
        /// An open stretch is stored as this prefix followed by its start in milliseconds, for
        /// example the prefix then "12000".
        /// </summary>
        internal const string StartPrefix = "zalnenex_seasons_look_s_";
        /// <summary>
        /// A closed stretch is this prefix, then the start, then "_", then the end, both in
        /// milliseconds.
        /// </summary>
        internal const string IntervalPrefix = "zalnenex_seasons_look_i_";
        /// <summary>
        /// Keys with this prefix are never written here; PruneClosedIntervals deletes any it finds.
        /// </summary>
        internal const string LedgerPrefix = "zalnenex_seasons_look_d_";
        /// <summary>
        /// ServerScan deletes this key, checking once per session.
        /// </summary>
        internal const string OldNoIceKey = "zalnenex_noice";
        internal const string SeasonsGuid = "shudnal.Seasons";
        /// <summary>
        /// Unscaled seconds the latch stays on after a listed player was last seen. With a last
        /// sighting at 100 and scans every 3 s, the scan at 127 keeps the latch on and the scan at
        /// 130 turns it off, because 130 - 100 is not below 30.
        /// </summary>
        internal const float OffDelay = 30f;
        // 50 days in world-seconds; interval keys store milliseconds.
        internal const long RetentionSeconds = 4320000L;
        /// <summary>
        /// Measured on SaveClock, which gives real unscaled seconds, not world time.
        /// </summary>
        private const float SaveDebounceSeconds = 300f;
        /// <summary>
        /// Unscaled time at which the next server scan is due; 0 at start, so the first server Tick
        /// scans at once.
        /// </summary>
        private static float s_next;
        /// <summary>
        /// Unscaled time at which the next prune is due.
        /// </summary>
        private static float s_nextPrune;
        /// <summary>
        /// Last value of Active that Tick or ForceForTest saw; only meaningful once s_seen is true.
        /// </summary>
        private static bool s_last;
        /// <summary>
        /// False until the first observation, so the first Tick always runs OnFlip, even when the
        /// latch is off.
        /// </summary>
        private static bool s_seen;
        /// <summary>
        /// Makes the old-key removal in ServerScan happen once per session.
        /// </summary>
        private static bool s_oldKeyChecked;
        /// <summary>
        /// The ZNet the debounce state belongs to. ResetSaveOwner clears the state when
        /// ZNet.instance is a different object.
        /// </summary>
        private static ZNet s_saveOwner;
        private static float s_saveDue;
        private static bool s_savePending;
        /// <summary>
        /// -1 means no override; 0 or 1 forces the server's wanted latch state.
        /// </summary>
        private static int s_testOverride = -1;
        /// <summary>
        /// -1 means no listed player has been seen yet, which keeps the OffDelay grace window
        /// closed.
        /// </summary>
        private static float s_lastListed = -1f;
        /// <summary>
        /// When set, ForceWorldSave calls this instead of ZNet.Save.
        /// </summary>
        internal static Action TestSaveSpy;
        internal static bool TestSavePending { get { return s_savePending; } }
        /// <summary>
        /// When true, PickableRespawnSeconds also records the original value and the results with
        /// and without intervals in the three fields below.
        /// </summary>
        internal static bool TestRecordPickable;
        internal static double TestPickOriginal;
        internal static double TestPickOurs;
        internal static double TestPickNoIntervals;

        /// <summary>
        /// False when there is no ZoneSystem. Otherwise it only reads the latch key, so it can be
        /// used on any machine.
        /// </summary>
        internal static bool Active { get { return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(Key); } }

        /// <summary>
        /// Rebuilds the cached intervals first if the keys have changed.
        /// </summary>
        internal static bool HasIntervals
        {
            get
            {
                EnsureIntervals();
                return s_intervals.Count > 0;
            }
        }

        // Looks up Seasons' state field and methods by name once; true only when all of them were found.
        internal static bool ReflectionReady()
        {
            // The lookups run only once, even if they fail, so a missing member leaves this false
            // for the rest of the session.
            if (!s_reflectionTried)
            {
                s_reflectionTried = true;
                Type seasons = AccessTools.TypeByName("Seasons.Seasons");
                Type state = AccessTools.TypeByName("Seasons.SeasonState");
                // The nested Season enum; it is needed both as a parameter type and for Enum.Parse
                // and Enum.GetValues.
                s_seasonType = AccessTools.TypeByName("Seasons.Seasons+Season");
                // Parameter list shared by every lookup that takes a Season; null when the enum
                // was not found, which skips those lookups.
                Type[] season = s_seasonType != null ? new Type[] { s_seasonType } : null;
                s_stateField = seasons != null ? AccessTools.Field(seasons, "seasonState") : null;
                s_protected = seasons != null ? AccessTools.Method(seasons, "IsProtectedPosition", new Type[] { typeof(Vector3) }) : null;
                if (state != null)
                {
                    s_totalSeconds = AccessTools.Method(state, "GetTotalSeconds", Type.EmptyTypes);
                    s_worldDay = AccessTools.Method(state, "GetWorldDay", new Type[] { typeof(double) });
                    s_season = AccessTools.Method(state, "GetSeason", new Type[] { typeof(int) });
                    s_dayLength = AccessTools.Method(state, "GetDayLengthInSeconds", Type.EmptyTypes);
                    s_currentSeason = AccessTools.Method(state, "GetCurrentSeason", Type.EmptyTypes);
                    s_startOfSeason = AccessTools.Method(state, "GetStartOfCurrentSeason", Type.EmptyTypes);
                    s_dayInSeason = AccessTools.Method(state, "GetDayInSeason", new Type[] { typeof(int) });
                    s_currentWorldDay = AccessTools.Method(state, "GetCurrentWorldDay", Type.EmptyTypes);
                    s_pending = AccessTools.Method(state, "IsPendingSeasonChange", Type.EmptyTypes);
                    s_dayStartFraction = AccessTools.Method(state, "DayStartFraction", Type.EmptyTypes);
                    s_dayFractionForChange = AccessTools.Method(state, "GetDayFractionForSeasonChange", Type.EmptyTypes);
                    if (season != null)
                    {
                        s_growthForSeason = AccessTools.Method(state, "GetPlantsGrowthMultiplier", season);
                        s_prevSeason = AccessTools.Method(state, "GetPreviousSeason", season);
                        s_nextSeason = AccessTools.Method(state, "GetNextSeason", season);
                        s_daysInSeason = AccessTools.Method(state, "GetDaysInSeason", season);
                        s_secondsInSeason = AccessTools.Method(state, "GetSecondsInSeason", season);
                    }
                }
            }
            // Checked again on each call from the cached fields, so callers can use this as a
            // cheap guard.
            return s_stateField != null && s_totalSeconds != null && s_worldDay != null && s_season != null && s_dayLength != null
                && s_growthForSeason != null && s_protected != null && s_currentSeason != null && s_prevSeason != null
                && s_nextSeason != null && s_daysInSeason != null && s_secondsInSeason != null && s_startOfSeason != null
                && s_dayInSeason != null && s_currentWorldDay != null && s_pending != null && s_dayStartFraction != null
                && s_dayFractionForChange != null;
        }

        /// <summary>
        /// Wraps everything in a catch, so a failure here is logged once and never escapes to the
        /// caller.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                // Needs ZNet, ZoneSystem and ZRoutedRpc; before these exist nothing runs, not even
                // flip detection.
                if (ZNet.instance == null || ZoneSystem.instance == null || ZRoutedRpc.instance == null) { return; }
                if (ZNet.instance.IsServer())
                {
                    // Throttles ServerScan to one run per 3 unscaled seconds.
                    if (Time.unscaledTime >= s_next)
                    {
                        s_next = Time.unscaledTime + 3f;
                        ServerScan();
                    }
                    if (Time.unscaledTime >= s_nextPrune)
                    {
                        s_nextPrune = Time.unscaledTime + 60f;
                        // Pruning runs on its own 60-second schedule and uses world time, not
                        // unscaled time.
                        PruneClosedIntervals(NowMs());
                    }
                    // Runs on every server Tick, so a pending save fires on the first Tick at or
                    // after its due time.
                    ProcessScheduledSave();
                }
                // Runs on clients and server alike; clients only see the latch the server sets.
                bool on = Active;
                if (!s_seen || on != s_last)
                {
                    s_seen = true;
                    s_last = on;
                    // The intervals are rebuilt for the new latch state before OnFlip's callbacks
                    // can ask for them.
                    EnsureIntervals();
                    OnFlip(on);
                }
            }
            catch (Exception ex) { PrireTo.Quiet.Once("SeasonsLookOnly: Tick", ex); }
        }

        /// <summary>
        /// The wanted state comes from the first rule that applies: the test override, then a
        /// listed player online (which also refreshes the last-seen time), then the OffDelay grace
        /// window, which applies only while the latch is still on.
        /// </summary>
        private static void ServerScan()
        {
            bool want;
            if (s_testOverride >= 0) { want = s_testOverride == 1; }
            else if (AnyListedOnline()) { s_lastListed = Time.unscaledTime; want = true; }
            else { want = Active && s_lastListed >= 0f && Time.unscaledTime - s_lastListed < OffDelay; }
            // World time in milliseconds goes into ApplyServer, so any key written here uses the
            // same clock as NowMs.
            ApplyServer(want, NowMs());
            // The old key is removed once per session, whatever the latch state.
            if (!s_oldKeyChecked)
            {
                s_oldKeyChecked = true;
                if (ZoneSystem.instance.GetGlobalKey(OldNoIceKey)) { ZoneSystem.instance.RemoveGlobalKey(OldNoIceKey); }
            }
        }

        // -1 returns to the listed-player check, 0 and 1 force the latch off or on.
        internal static bool ForceForTest(int value)
        {
            // Accepts only -1, 0 or 1, and only on a server; otherwise nothing changes and the
            // call returns false.
            if (value < -1 || value > 1 || ZNet.instance == null || ZoneSystem.instance == null || !ZNet.instance.IsServer()) { return false; }
            s_testOverride = value;
            // Repeats ServerScan's choice, but without the grace window, so -1 with nobody listed
            // online turns the latch off at once.
            bool want = value >= 0 ? value == 1 : AnyListedOnline();
            if (want && value < 0) { s_lastListed = Time.unscaledTime; }
            ApplyServer(want, NowMs());
            EnsureIntervals();
            bool on = Active;
            // Uses the same flip check as Tick, so OnFlip runs now rather than on the next Tick.
            if (!s_seen || on != s_last)
            {
                s_seen = true;
                s_last = on;
                OnFlip(on);
            }
            // True when the latch ended up in the requested state.
            return on == want;
        }

        /// <summary>
        /// World seconds to milliseconds. For example, 12.3456 s becomes Math.Round(12345.6), which
        /// is 12346 ms.
        /// </summary>
        private static long NowMs()
        {
            // Rounded, never truncated.
            return (long)Math.Round(ZNet.instance.GetTimeSeconds() * 1000);
        }

        // ZoneSystem's key set is read directly; when the field is missing the keys come from GetGlobalKeys.
        private static readonly FieldInfo s_globalKeysField = AccessTools.Field(typeof(ZoneSystem), "m_globalKeys");
        /// <summary>
        /// The ZoneSystem that s_keySet was read from; a new instance triggers a fresh reflection
        /// read.
        /// </summary>
        private static ZoneSystem s_keysOwner;
        private static HashSet<string> s_keySet;
        /// <summary>
        /// Prefers the field's set and falls back to GetGlobalKeys when the field cannot be read.
        /// </summary>
        private static IEnumerable<string> Keys(ZoneSystem zs)
        {
            HashSet<string> set = KeySet(zs);
            if (set != null) { return set; }
            return zs.GetGlobalKeys();
        }

        /// <summary>
        /// The field is read once per ZoneSystem instance and the set reference is kept. If the
        /// field is missing or not a HashSet&lt;string&gt;, this stays null until the instance
        /// changes.
        /// </summary>
        private static HashSet<string> KeySet(ZoneSystem zs)
        {
            if (zs != s_keysOwner)
            {
                s_keysOwner = zs;
                s_keySet = null;
                try { s_keySet = s_globalKeysField != null ? s_globalKeysField.GetValue(zs) as HashSet<string> : null; }
                catch (Exception ex) { PrireTo.Quiet.Once("SeasonsLookOnly: m_globalKeys", ex); }
            }
            return s_keySet;
        }

        // Parses every START key; keys that do not parse are collected in bad.
        private static List<long> StartValues(List<string> bad)
        {
            // The result can be empty, or hold several values when more than one start key exists.
            List<long> starts = new List<long>();
            foreach (string k in Keys(ZoneSystem.instance))
            {
                if (!k.StartsWith(StartPrefix, StringComparison.Ordinal)) { continue; }
                long t;
                // Only whole integers after the prefix count: "…_s_12000" gives 12000, while
                // "…_s_12a" goes into bad.
                if (long.TryParse(k.Substring(StartPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out t)) { starts.Add(t); }
                else { bad.Add(k); }
            }
            return starts;
        }

        /// <summary>
        /// With want on, this leaves exactly one start key (the lowest) and sets the latch. With
        /// want off, it turns the lowest start into a closed interval ending now, removes all start
        /// keys and clears the latch.
        /// </summary>
        private static void ApplyServer(bool want, long now)
        {
            // Only the look_only latch, its start keys and the closed interval keys are changed here.
            bool latchOn = ZoneSystem.instance.GetGlobalKey(Key);

            // Bad keys are collected during enumeration and removed afterwards, so the key set is
            // never changed while it is being enumerated.
            List<string> bad = new List<string>();
            List<long> starts = StartValues(bad);
            foreach (string b in bad) { ZoneSystem.instance.RemoveGlobalKey(b); }
            {
                // Keep the lowest open timestamp, never the last one in key order.
                long lowest = long.MaxValue;
                // Stays long.MaxValue when there is no start key.
                foreach (long t in starts) { if (t < lowest) { lowest = t; } }
                if (want)
                {
                    // A start key is written only when none exists, so an open stretch keeps its
                    // first timestamp across repeated scans.
                    if (starts.Count == 0) { ZoneSystem.instance.SetGlobalKey(StartPrefix + now.ToString(CultureInfo.InvariantCulture)); }
                    else if (starts.Count > 1) { foreach (long t in starts) { if (t != lowest) { ZoneSystem.instance.RemoveGlobalKey(StartPrefix + t.ToString(CultureInfo.InvariantCulture)); } } }
                    // Checked before setting, so the latch key is written only once per stretch.
                    if (!ZoneSystem.instance.GetGlobalKey(Key))
                    {
                        ZoneSystem.instance.SetGlobalKey(Key);
                    }
                }
                else
                {
                    // A closed key needs now > lowest. For example, lowest 5000 and now 65000 give
                    // the interval prefix followed by "5000_65000"; a start equal to or after now
                    // leaves no record.
                    if (starts.Count > 0 && now > lowest) { ZoneSystem.instance.SetGlobalKey(IntervalPrefix + lowest.ToString(CultureInfo.InvariantCulture) + "_" + now.ToString(CultureInfo.InvariantCulture)); }
                    // Every start key is removed, including any duplicates above the lowest.
                    foreach (long t in starts) { ZoneSystem.instance.RemoveGlobalKey(StartPrefix + t.ToString(CultureInfo.InvariantCulture)); }
                    if (ZoneSystem.instance.GetGlobalKey(Key))
                    {
                        ZoneSystem.instance.RemoveGlobalKey(Key);
                    }
                }
                // A save is requested only when the latch actually flipped, not when only start
                // keys were tidied.
                if (latchOn != ZoneSystem.instance.GetGlobalKey(Key))
                {
                    RequestTransitionSave();
                }
            }
        }

        // Real time, or the test's fixed clock while a test sets it.
        private static float SaveClock()
        {
            // A negative TestSaveTime means no test clock is set.
            return TestSaveTime >= 0f ? TestSaveTime : Time.unscaledTime;
        }

        /// <summary>
        /// Negative infinity means the next transition saves at once.
        /// </summary>
        private static float s_lastForcedSave = float.NegativeInfinity;
        /// <summary>
        /// Set by KeysAutoTest; any value of zero or more replaces Time.unscaledTime in SaveClock.
        /// </summary>
        internal static float TestSaveTime = -1f;

        /// <summary>
        /// A new world session has a new ZNet, so the old debounce window and any pending save are
        /// dropped.
        /// </summary>
        private static void ResetSaveOwner()
        {
            if (s_saveOwner == ZNet.instance) { return; }
            s_saveOwner = ZNet.instance;
            s_lastForcedSave = float.NegativeInfinity;
            s_savePending = false;
            s_saveDue = 0f;
        }

        // A latch change saves the world at once, at most once per SaveDebounceSeconds; a change inside that
        // window schedules the save for its end.
        private static void RequestTransitionSave()
        {
            // Only a server saves; clients return without changing the debounce state.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) { return; }
            ResetSaveOwner();
            float now = SaveClock();
            // For example, with the last save at 1000, allowed is 1300: a request at 1010 sets a
            // pending save due at 1300, while a request at 1300 or later saves immediately.
            float allowed = s_lastForcedSave + SaveDebounceSeconds;
            if (now >= allowed) { ForceWorldSave(now); }
            else { s_savePending = true; s_saveDue = allowed; }
        }

        /// <summary>
        /// Called every server Tick, and by SaveTickForTest in tests.
        /// </summary>
        private static void ProcessScheduledSave()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) { return; }
            ResetSaveOwner();
            float now = SaveClock();
            // A pending save waits until the clock reaches s_saveDue.
            if (s_savePending && now >= s_saveDue) { ForceWorldSave(now); }
        }

        private static void ForceWorldSave(float now)
        {
            try
            {
                // While a test spy is set, ZNet.Save is never called.
                if (TestSaveSpy != null) { TestSaveSpy(); }
                else
                {
                    // s_save comes from a reflection lookup; if it is missing, this throws into
                    // the catch below, which reschedules.
                    if (s_save == null) { throw new MissingMethodException("ZNet.Save(bool,bool,bool)"); }
                    // The third argument is true only on a non-dedicated host.
                    s_save.Invoke(ZNet.instance, new object[] { false, false, !ZNet.instance.IsDedicated() });
                }
                // Only a successful save starts a new debounce window.
                s_lastForcedSave = now;
                s_savePending = false;
                Debug.Log("[ZalneNex] seasons_look_only: forced world save after transition");
            }
            catch (Exception ex)
            {
                // A failed save is retried after a minute.
                s_savePending = true;
                // s_lastForcedSave is left unchanged on failure, so a new transition request can
                // still save at once if the last success was long enough ago.
                s_saveDue = now + 60f;
                PrireTo.Quiet.Once("SeasonsLookOnly: transition save", ex);
            }
        }

        // Exactly one positive-length closed interval; anything else is not one.
        private static bool ClosedInterval(string key, out long start, out long end)
        {
            // Both outputs are 0 whenever the key is rejected.
            start = end = 0L;
            if (key == null || !key.StartsWith(IntervalPrefix, StringComparison.Ordinal)) { return false; }
            // An extra underscore makes more than two parts and fails. For example,
            // "…_i_1000_5000" gives start 1000 and end 5000; "…_i_5000_5000" fails because end
            // must exceed start.
            string[] w = key.Substring(IntervalPrefix.Length).Split('_');
            return w.Length == 2
                && long.TryParse(w[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out start)
                && long.TryParse(w[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out end)
                && end > start;
        }

        // Removes closed intervals whose END is older than the retention, and every old ledger key.
        private static int PruneClosedIntervals(long nowMs)
        {
            // Only the server prunes; elsewhere it returns 0.
            if (ZNet.instance == null || ZoneSystem.instance == null || !ZNet.instance.IsServer()) { return 0; }
            // For example, nowMs 5,000,000,000 minus 4,320,000,000 gives a cutoff of 680,000,000.
            // An interval ending before that is removed.
            long cutoff = nowMs - RetentionSeconds * 1000L;
            List<string> expired = new List<string>();
            List<string> legacy = new List<string>();
            // Start keys never match either test, so open stretches survive however old they are.
            foreach (string k in Keys(ZoneSystem.instance))
            {
                long t, e;
                if (ClosedInterval(k, out t, out e) && e < cutoff) { expired.Add(k); }
                else if (k.StartsWith(LedgerPrefix, StringComparison.Ordinal)) { legacy.Add(k); }
            }
            // Keys are removed only after enumeration, since Keys may hand back the live set.
            foreach (string k in expired) { ZoneSystem.instance.RemoveGlobalKey(k); }
            foreach (string k in legacy) { ZoneSystem.instance.RemoveGlobalKey(k); }
            if (expired.Count > 0 || legacy.Count > 0) { Debug.Log("[ZalneNex] seasons_look_only: pruned " + expired.Count + " expired interval key(s), removed " + legacy.Count + " old ledger key(s)"); }
            // Counts expired intervals only; removed ledger keys are not included.
            return expired.Count;
        }

        internal static int PruneForTest(long nowMs) { return PruneClosedIntervals(nowMs); }
        internal static void SaveTickForTest() { ProcessScheduledSave(); }
        internal static void ResetSaveTestState()
        {
            // Unlike ResetSaveOwner, this resets every time, whichever ZNet is current.
            s_saveOwner = ZNet.instance;
            s_lastForcedSave = float.NegativeInfinity;
            s_savePending = false;
            s_saveDue = 0f;
        }

        // Peers are resolved through their character ZDO; the local player is checked last.
        private static bool AnyListedOnline()
        {
            // Returns false when there is no Balance, no listed player IDs or no ZDOMan.
            PrireTo.Balance b = PrireTo.Balance.Current;
            if (b == null || b.SeasonsLookOnlyPlayers.Count == 0 || ZDOMan.instance == null) { return false; }
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
            {
                // Peers without a character yet cannot be matched and are skipped.
                if (p == null || p.m_characterID.IsNone()) { continue; }
                ZDO z = ZDOMan.instance.GetZDO(p.m_characterID);
                // The player ID is read from the character ZDO, defaulting to 0 when the value is
                // missing.
                if (z != null && b.SeasonsLookOnlyPlayers.Contains(z.GetLong(ZDOVars.s_playerID, 0L))) { return true; }
            }
            // Covers the player on a hosting machine, who does not appear among the peers.
            Player self = Player.m_localPlayer;
            return self != null && b.SeasonsLookOnlyPlayers.Contains(self.GetPlayerID());
        }

        // Sum of the string hashes and count of every key in the family.
        private static long Signature(IEnumerable<string> keys)
        {
            // The sum does not depend on order, so the set's enumeration order does not matter.
            // The final formula must stay equal to the one RefreshIntervals stores in s_builtSig.
            long h = 0;
            long n = 0;
            foreach (string k in keys)
            {
                if (!k.StartsWith(KeyFamily, StringComparison.Ordinal)) { continue; }
                n++;
                h += k.GetHashCode();
            }
            return h * 1000003L + n;
        }

        /// <summary>
        /// Mutable on purpose: the merge in RefreshIntervals widens End in place.
        /// </summary>
        internal sealed class Interval
        {
            internal double Start;
            internal double End;
            internal Interval(double start, double end)
            {
                Start = start;
                End = end;
            }
        }

        // [open, close) world-seconds, derived from the world keys, merged and sorted. While the latch is on,
        // the lowest open start adds an interval without an end. Rebuilt only when the key set changes.
        private static readonly List<Interval> s_intervals = new List<Interval>();
        /// <summary>
        /// Always empty; used only for the no-interval comparison when recording test values.
        /// </summary>
        private static readonly List<Interval> s_noIntervals = new List<Interval>();
        /// <summary>
        /// The ZoneSystem, latch state, key count and signature that the current s_intervals was
        /// built from.
        /// </summary>
        private static ZoneSystem s_builtFor;
        private static int s_builtCount = -1;
        private static bool s_builtActive;
        private static long s_builtSig;
        /// <summary>
        /// The frame in which the signature was last compared or built.
        /// </summary>
        private static int s_sigFrame = -1;

        // The signature is checked at most once per frame.
        internal static void EnsureIntervals()
        {
            ZoneSystem zs = ZoneSystem.instance;
            // Without a ZoneSystem the cache is cleared and marked unbuilt, so the next call with
            // a ZoneSystem rebuilds.
            if (zs == null) { s_intervals.Clear(); s_builtFor = null; return; }
            HashSet<string> keys = KeySet(zs);
            bool active = Active;
            // -1 when the key set field cannot be read, so only the latch and the signature can
            // reveal a change.
            int n = keys != null ? keys.Count : -1;
            bool stale = zs != s_builtFor || active != s_builtActive || n != s_builtCount;
            // same object and same count can still be a changed key set; the signature catches that.
            if (!stale && Time.frameCount != s_sigFrame)
            {
                // Recorded before computing, so repeated calls in the same frame reuse this check.
                s_sigFrame = Time.frameCount;
                // Costs a full pass over the keys, which is why it runs at most once per frame.
                stale = Signature(Keys(zs)) != s_builtSig;
            }
            if (!stale) { return; }
            RefreshIntervals(zs, active, n);
        }

        /// <summary>
        /// Counts the key family in the same pass that parses the keys, then adds the open
        /// interval, sorts and merges, and finally records what the cache was built from.
        /// </summary>
        private static void RefreshIntervals(ZoneSystem zs, bool active, int count)
        {
            s_intervals.Clear();
            // The signature is computed in the same pass as the intervals.
            HashSet<long> closed = new HashSet<long>();
            List<long> opens = new List<long>();
            long sigH = 0;
            long sigN = 0;
            foreach (string k in Keys(zs))
            {
                if (!k.StartsWith(KeyFamily, StringComparison.Ordinal)) { continue; }
                sigN++;
                sigH += k.GetHashCode();
                if (k.StartsWith(IntervalPrefix, StringComparison.Ordinal))
                {
                    string[] w = k.Substring(IntervalPrefix.Length).Split('_');
                    long s, e;
                    if (w.Length == 2 && long.TryParse(w[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out s) && long.TryParse(w[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out e) && e > s)
                    {
                        // Milliseconds to world seconds: 5000 ms becomes 5.0 s.
                        s_intervals.Add(new Interval(s / 1000.0, e / 1000.0));
                        closed.Add(s);
                    }
                }
                else if (k.StartsWith(StartPrefix, StringComparison.Ordinal))
                {
                    long s;
                    if (long.TryParse(k.Substring(StartPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out s)) { opens.Add(s); }
                }
            }
            // An open interval exists only while the latch is on, and starts at the smallest start
            // value not already closed.
            if (active)
            {
                long latest = long.MaxValue;
                foreach (long s in opens)
                {
                    if (!closed.Contains(s) && s < latest) { latest = s; }
                }
                // With no usable start key, no open interval is added, even if the latch is on.
                if (latest != long.MaxValue) { s_intervals.Add(new Interval(latest / 1000.0, double.PositiveInfinity)); }
            }
            // Sorted by start, which the merge below requires.
            s_intervals.Sort((Interval x, Interval y) => x.Start.CompareTo(y.Start));
            // Walks backwards, so RemoveAt never shifts an index still to be visited. Overlapping
            // or touching spans merge: [10,20), [15,30) and [40,∞) become [10,30) and [40,∞).
            for (int i = s_intervals.Count - 1; i > 0; i--)
            {
                Interval a = s_intervals[i - 1];
                Interval b = s_intervals[i];
                if (b.Start <= a.End)
                {
                    a.End = Math.Max(a.End, b.End);
                    s_intervals.RemoveAt(i);
                }
            }
            s_builtFor = zs;
            s_builtActive = active;
            s_builtCount = count;
            // Must use the same formula as Signature, since EnsureIntervals compares the two.
            s_builtSig = sigH * 1000003L + sigN;
            // Marks the signature as checked this frame, so EnsureIntervals does not recompute it
            // right away.
            s_sigFrame = Time.frameCount;
        }

        /// <summary>
        /// Returns copies, so callers cannot change the cached intervals.
        /// </summary>
        internal static List<Interval> TestIntervals()
        {
            EnsureIntervals();
            List<Interval> r = new List<Interval>();
            foreach (Interval iv in s_intervals) { r.Add(new Interval(iv.Start, iv.End)); }
            return r;
        }

        // Server-only functional check for the persisted key system: pruning and the transition save debounce.
        internal static IEnumerator KeysAutoTest(Action<string> log, Func<string, bool, string, bool> check)
        {
            // Outside a server world it reports one failed check and stops.
            if (ZNet.instance == null || ZoneSystem.instance == null || !ZNet.instance.IsServer()) { check("seasonslookkeys", false, "needs a server world with ZNet and ZoneSystem"); yield break; }
            ZoneSystem zs = ZoneSystem.instance;
            long now = NowMs();
            // This interval ends 10 s past the retention limit, so pruning must remove it; the
            // recent one ends 10 s ago and must stay.
            long oldEnd = now - RetentionSeconds * 1000L - 10000L;
            long oldStart = oldEnd - 1000L;
            long recentEnd = now - 10000L;
            long recentStart = recentEnd - 1000L;
            string oldKey = IntervalPrefix + oldStart.ToString(CultureInfo.InvariantCulture) + "_" + oldEnd.ToString(CultureInfo.InvariantCulture);
            // Each test key is shifted 2 ms at a time until it is unused, so the test never adopts
            // or later removes a real key.
            while (zs.GetGlobalKey(oldKey)) { oldStart -= 2L; oldEnd -= 2L; oldKey = IntervalPrefix + oldStart.ToString(CultureInfo.InvariantCulture) + "_" + oldEnd.ToString(CultureInfo.InvariantCulture); }
            string recentKey = IntervalPrefix + recentStart.ToString(CultureInfo.InvariantCulture) + "_" + recentEnd.ToString(CultureInfo.InvariantCulture);
            while (zs.GetGlobalKey(recentKey)) { recentStart -= 2L; recentEnd -= 2L; recentKey = IntervalPrefix + recentStart.ToString(CultureInfo.InvariantCulture) + "_" + recentEnd.ToString(CultureInfo.InvariantCulture); }
            // This open start is older than the old interval, to show that start keys are never
            // pruned.
            long openStart = oldStart - 1000L;
            string openKey = StartPrefix + openStart.ToString(CultureInfo.InvariantCulture);
            while (zs.GetGlobalKey(openKey)) { openStart -= 2L; openKey = StartPrefix + openStart.ToString(CultureInfo.InvariantCulture); }
            int saves = 0;
            long testStart = now;
            // A ledger-prefixed key that pruning must delete.
            string oldLedger = LedgerPrefix + "1800_1800_1000";
            // A fixed clock makes the debounce timing in this test exact.
            TestSaveTime = 1000f;
            TestSaveSpy = delegate { saves++; };
            try
            {
                // The latch is forced off first, which may save through the spy; the reset and
                // saves = 0 then start the count from zero.
                ForceForTest(0);
                ResetSaveTestState();
                saves = 0;
                zs.SetGlobalKey(oldKey);
                zs.SetGlobalKey(recentKey);
                zs.SetGlobalKey(openKey);
                zs.SetGlobalKey(oldLedger);
                int pruned = PruneForTest(now);
                check("seasonslookkeys: old closed interval pruned", pruned >= 1 && !zs.GetGlobalKey(oldKey), "pruned " + pruned + "; old END was " + (RetentionSeconds + 10L) + " world-seconds ago; retention " + RetentionSeconds);
                check("seasonslookkeys: recent closed interval kept", zs.GetGlobalKey(recentKey), "recent END was 10 world-seconds ago");
                check("seasonslookkeys: open interval never pruned", zs.GetGlobalKey(openKey), "open start is older than retention but has no END");
                check("seasonslookkeys: retention is 50 world-days and a round-1 ledger key is removed", RetentionSeconds == 4320000L && !zs.GetGlobalKey(oldLedger), "RetentionSeconds " + RetentionSeconds + ", ledger key still there " + zs.GetGlobalKey(oldLedger));
                // Removed before the latch tests; otherwise ApplyServer would keep this old start
                // as the lowest and close it into a huge interval.
                zs.RemoveGlobalKey(openKey);

                // Closed intervals starting at or after this moment were created by this test and
                // are removed in the cleanup.
                testStart = NowMs();
                TestSaveTime = 1000f;
                // Off to on at clock 1000, with s_lastForcedSave at negative infinity, must save
                // at once.
                bool onDone = ForceForTest(1);
                check("seasonslookkeys: first transition requests exactly one save", onDone && saves == 1 && !TestSavePending, "save requests " + saves + ", pending " + TestSavePending);
                TestSaveTime = 1010f;
                // On to off at 1010 falls inside the 300 s window, so a save is left pending for
                // 1300.
                bool offDone = ForceForTest(0);
                check("seasonslookkeys: second transition inside 5 min is scheduled", offDone && saves == 1 && TestSavePending, "save requests " + saves + ", pending " + TestSavePending);
                // At 1299 the pending save must not fire yet; at 1300 it must.
                TestSaveTime = 1299f;
                SaveTickForTest();
                check("seasonslookkeys: scheduled save does not run early", saves == 1 && TestSavePending, "at 299 s: save requests " + saves + ", pending " + TestSavePending);
                TestSaveTime = 1300f;
                SaveTickForTest();
                check("seasonslookkeys: scheduled save runs at 5 min", saves == 2 && !TestSavePending, "at 300 s: save requests " + saves + ", pending " + TestSavePending);
                log("INFO seasonslookkeys: retention is " + RetentionSeconds + " world-seconds; save debounce is " + SaveDebounceSeconds + " real seconds");
            }
            finally
            {
                // Cleanup runs even if a check throws, removing only the keys this test made.
                if (zs != null)
                {
                    if (zs.GetGlobalKey(oldKey)) { zs.RemoveGlobalKey(oldKey); }
                    if (zs.GetGlobalKey(recentKey)) { zs.RemoveGlobalKey(recentKey); }
                    if (zs.GetGlobalKey(openKey)) { zs.RemoveGlobalKey(openKey); }
                    foreach (string k in zs.GetGlobalKeys())
                    {
                        long s, e;
                        // Matches the closed interval that the off transition wrote.
                        if (ClosedInterval(k, out s, out e) && s >= testStart) { zs.RemoveGlobalKey(k); }
                    }
                }
                TestSaveSpy = null;
                TestSaveTime = -1f;
                ResetSaveTestState();
                if (zs != null && zs.GetGlobalKey(oldLedger)) { zs.RemoveGlobalKey(oldLedger); }
                // Gives control back to the listed-player check and updates the latch right away.
                ForceForTest(-1);
            }
        }

        /// <summary>
        /// Resolved once when the class initialises; null when the Seasons type or method is
        /// absent, which skips the water refresh.
        /// </summary>
        private static readonly MethodInfo s_updateWater = AccessTools.Method(AccessTools.TypeByName("Seasons.ZoneSystemVariantController"), "UpdateWaterState");
        /// <summary>
        /// The three-bool ZNet.Save overload; ForceWorldSave throws MissingMethodException when it
        /// is null.
        /// </summary>
        private static readonly MethodInfo s_save = AccessTools.Method(typeof(ZNet), "Save", new Type[] { typeof(bool), typeof(bool), typeof(bool) });

        private static void OnFlip(bool on)
        {
            // refresh the water look right away on clients.
            if (s_updateWater != null && ZNet.instance != null && !ZNet.instance.IsDedicated())
            {
                try { s_updateWater.Invoke(null, null); } catch (Exception) { }
            }
            // Each of the three callbacks has its own try, so one failure does not stop the
            // others.
            try { SeasonExempt.RefreshLookOnlyPlayer(); }
            catch (Exception ex) { PrireTo.Quiet.Once("SeasonsLookOnly: RefreshLookOnlyPlayer", ex); }
            // Recompute torch warmth once on the flip.
            try
            {
                object state = State();
                // Looked up again on every flip, on the runtime type of the state object.
                MethodInfo torch = state != null ? AccessTools.Method(state.GetType(), "UpdateTorchesFireWarmth", Type.EmptyTypes) : null;
                if (torch != null) { torch.Invoke(state, null); }
            }
            catch (Exception ex) { PrireTo.Quiet.Once("SeasonsLookOnly: UpdateTorchesFireWarmth", ex); }
            Debug.Log("[ZalneNex] seasons_look_only: " + (on
                ? "listed player online - Seasons gameplay neutral, ice off"
                : "no listed player online - Seasons gameplay restored"));
        }

        // Seasons' static seasonState, or null when the reflection lookups failed.
        private static object State()
        {
            // Null when any reflection lookup failed, even if the field itself was found.
            if (!ReflectionReady()) { return null; }
            return s_stateField.GetValue(null);
        }

        /// <summary>
        /// The reflected Seasons methods return boxed values; these helpers convert them with the
        /// invariant culture.
        /// </summary>
        private static double D(object o) { return Convert.ToDouble(o, CultureInfo.InvariantCulture); }
        private static int I(object o) { return Convert.ToInt32(o, CultureInfo.InvariantCulture); }
        private static long L(object o) { return Convert.ToInt64(o, CultureInfo.InvariantCulture); }

        /// <summary>
        /// Needs ReflectionReady to have succeeded, because s_growthForSeason is called without a
        /// null check.
        /// </summary>
        private static float Growth(object state, object season)
        {
            return Convert.ToSingle(s_growthForSeason.Invoke(state, new object[] { season }), CultureInfo.InvariantCulture);
        }

        private static bool Protected(UnityEngine.Component c)
        {
            // IsProtectedPosition is called as a static method on the component's world position;
            // a null component counts as unprotected.
            return c != null && (bool)s_protected.Invoke(null, new object[] { c.transform.position });
        }

        /// <summary>
        /// Intervals are half-open, so a time exactly at an End is outside that interval.
        /// </summary>
        private static bool LookAt(List<Interval> intervals, double time)
        {
            foreach (Interval iv in intervals)
            {
                if (time >= iv.Start && time < iv.End) { return true; }
            }
            return false;
        }

        // The nearest interval edge after time, or infinity.
        private static double NextIntervalBoundary(List<Interval> intervals, double time)
        {
            // For intervals [10,20) and [30,∞): time 15 gives 20, time 20 gives 30, and time 35
            // gives infinity.
            double next = double.PositiveInfinity;
            foreach (Interval iv in intervals)
            {
                if (iv.Start > time && iv.Start < next) { next = iv.Start; }
                if (iv.End > time && iv.End < next) { next = iv.End; }
            }
            return next;
        }

        /// <summary>
        /// Uses the cached intervals after refreshing them.
        /// </summary>
        internal static double PlantCorrection(Plant plant)
        {
            EnsureIntervals();
            return PlantCorrection(plant, s_intervals);
        }

        // seconds of [from, to) that fall inside a lookable interval, clipped and summed.
        internal static double OnSeconds(double from, double to)
        {
            EnsureIntervals();
            return OnSeconds(s_intervals, from, to);
        }

        // The same, never more than the span itself.
        internal static double OnSecondsAll(double from, double to)
        {
            EnsureIntervals();
            // When to is less than from the cap is 0, so the result is never negative and never
            // longer than the span.
            return Math.Min(OnSeconds(s_intervals, from, to), Math.Max(0d, to - from));
        }

        // Walks [from, to) backwards through Seasons' seasons, summing the seconds outside lookable intervals
        // times weight(season); onSeconds gets the lookable seconds. Without Seasons' state the whole span is
        // weighted with weight(null).
        internal static double Walk(double from, double to, Func<string, double> weight, out double onSeconds)
        {
            // Returns 0 with onSeconds 0 for an empty or reversed span, or when there is no ZNet.
            onSeconds = 0d;
            if (to <= from || ZNet.instance == null) { return 0d; }
            object state = ReflectionReady() ? State() : null;
            // Without Seasons' state every non-lookable second gets weight(null).
            if (state == null) { onSeconds = OnSecondsAll(from, to); return (to - from - onSeconds) * weight(null); }
            double now = ZNet.instance.GetTimeSeconds();
            // The gap between Seasons' total seconds and world seconds; subtracting it converts
            // Seasons times to world times.
            double offset = D(s_totalSeconds.Invoke(state, null)) - now;
            long dayLength = L(s_dayLength.Invoke(state, null));
            // The first pass covers the current season up to the end of the span, even when the
            // span ends after now.
            double to0 = Math.Max(now, to);
            double season = D(s_startOfSeason.Invoke(state, null)) - offset;
            object cur = s_currentSeason.Invoke(state, null);
            double total = 0d;
            // Example: from 5000, to 12000, current season starting at world 9000, previous season
            // of 10 days of 1800 s. Pass 1 weights [9000,12000) with the current season; pass 2
            // weights [5000,9000) with the previous one, since it started at -9000. Then to0 is at
            // most from and the loop stops.
            for (int guard = 0; guard < 4096 && to0 > from; guard++)
            {
                double lo = Math.Max(season, from), hi = Math.Min(to0, to);
                if (hi > lo)
                {
                    double on = OnSecondsAll(lo, hi);
                    onSeconds += on;
                    total += (hi - lo - on) * weight(cur.ToString());
                }
                // With a non-positive day length the seasons cannot be stepped back, so only the
                // current season is counted.
                if (dayLength <= 0L) { break; }
                to0 = season;
                cur = s_prevSeason.Invoke(state, new object[] { cur });
                // The previous season's start is its day count times the day length before the
                // current start.
                season -= I(s_daysInSeason.Invoke(state, new object[] { cur })) * dayLength;
            }
            return total;
        }

        /// <summary>
        /// Assumes intervals do not overlap, as after the merge; overlapping input would count the
        /// same seconds twice.
        /// </summary>
        internal static double OnSeconds(List<Interval> intervals, double from, double to)
        {
            double total = 0d;
            if (to <= from) { return 0d; }
            foreach (Interval iv in intervals)
            {
                double lo = Math.Max(from, iv.Start), hi = Math.Min(to, iv.End);
                if (hi > lo) { total += hi - lo; }
            }
            return total;
        }

        /// <summary>
        /// World seconds at which the plant went in: now minus the plant's age from its stored
        /// ticks. A plant with no stored time reads as planted now; no plant or no valid ZNetView
        /// gives NaN.
        /// </summary>
        internal static double PlantBorn(Plant plant)
        {
            if (plant == null || ZNet.instance == null) { return double.NaN; }
            ZNetView nview = plant.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) { return double.NaN; }
            long ticks = nview.GetZDO().GetLong(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
            return ZNet.instance.GetTimeSeconds() - (ZNet.instance.GetTime() - new DateTime(ticks)).TotalSeconds;
        }

        // Lookable seconds since the plant went in.
        internal static double PlantOnSeconds(Plant plant)
        {
            double born = PlantBorn(plant);
            if (double.IsNaN(born)) { return 0d; }
            double now = ZNet.instance.GetTimeSeconds();
            // The negated test also returns 0 for NaN and for a planting time now or in the
            // future.
            if (!(born < now)) { return 0d; }
            return OnSeconds(born, now);
        }

        internal static int TestProtectedId;

        internal static bool IsProtected(UnityEngine.Component c)
        {
            // A test can mark one component instance as protected without Seasons.
            if (c != null && TestProtectedId != 0 && c.GetInstanceID() == TestProtectedId) { return true; }
            return ReflectionReady() && Protected(c);
        }

        // the mod's own multiplier for one season, -1 where it cannot be read.
        internal static float SeasonGrowth(string season)
        {
            // Enum.Parse ignores case; an unknown name throws and returns -1.
            if (string.IsNullOrEmpty(season) || !ReflectionReady()) { return -1f; }
            object state = State();
            if (state == null) { return -1f; }
            try { return Growth(state, Enum.Parse(s_seasonType, season, true)); }
            catch (Exception) { return -1f; }
        }

        internal static string SeasonAtForTest(double worldTime)
        {
            if (!ReflectionReady() || ZNet.instance == null) { return null; }
            object state = State();
            if (state == null) { return null; }
            // Same offset as in Walk; adding it turns a world time into Seasons' time before the
            // day is looked up.
            double value = D(s_totalSeconds.Invoke(state, null)) - ZNet.instance.GetTimeSeconds();
            int day = I(s_worldDay.Invoke(state, new object[] { worldTime + value }));
            object season = s_season.Invoke(state, new object[] { day });
            return season != null ? season.ToString() : null;
        }

        internal static string CurrentSeason()
        {
            if (!ReflectionReady()) { return null; }
            object state = State();
            object season = state != null ? s_currentSeason.Invoke(state, null) : null;
            return season != null ? season.ToString() : null;
        }

        // arithmetic mean of every season's growth multiplier, 1 when it cannot be read.
        internal static float MeanGrowth()
        {
            // Returns 1 when Seasons cannot be read.
            if (!ReflectionReady()) { return 1f; }
            object state = State();
            if (state == null) { return 1f; }
            double sum = 0d;
            int n = 0;
            // Every value of the Season enum counts once.
            foreach (object season in Enum.GetValues(s_seasonType)) { sum += Growth(state, season); n++; }
            return n > 0 ? (float)(sum / n) : 1f;
        }

        // Seasons seconds of [from, to) spent in exactly this season.
        internal static double SeasonOffSeconds(double from, double to, string season)
        {
            double snow;
            // Weight 1 for the named season and 0 for all others, so the result is the
            // non-lookable seconds spent in that season; the lookable total is discarded.
            return Walk(from, to, (string s) => string.Equals(s, season, StringComparison.OrdinalIgnoreCase) ? 1d : 0d, out snow);
        }

        // Seconds until work is done at rate(season) per second, walking forward through the seasons;
        // -1 when it cannot be told.
        internal static double SecondsToGrow(double work, Func<string, double> rate)
        {
            // Walks forward from now season by season, spending work at that season's rate. For
            // example, 600 work at rate 0.5 with 1000 s left needs more than the 500 available,
            // leaving 100 and a total of 1000; at rate 1 next season the result is 1100.
            if (work <= 0d) { return 0d; }
            if (!ReflectionReady() || ZNet.instance == null) { return -1d; }
            object state = State();
            if (state == null) { return -1d; }
            double now = ZNet.instance.GetTimeSeconds();
            double offset = D(s_totalSeconds.Invoke(state, null)) - now;
            long dayLength = L(s_dayLength.Invoke(state, null));
            object season = s_currentSeason.Invoke(state, null);
            // World time at which the current season ends: its start plus its days times the day
            // length.
            double end = D(s_startOfSeason.Invoke(state, null)) - offset + I(s_daysInSeason.Invoke(state, new object[] { season })) * dayLength;
            double t = now, total = 0d;
            int none = 0;
            for (int guard = 0; guard < 64; guard++)
            {
                double length = Math.Max(0d, end - t);
                double k = rate(season.ToString());
                if (k > 0d)
                {
                    none = 0;
                    // Enough work fits in this season, so it returns the time used so far plus the
                    // part of this season needed.
                    if (work <= k * length) { return total + work / k; }
                    work -= k * length;
                }
                else if (++none >= 4) { return -1d; }
                total += length;
                // If the season end is already past, time does not move backwards.
                t = Math.Max(t, end);
                season = s_nextSeason.Invoke(state, new object[] { season });
                end = t + I(s_daysInSeason.Invoke(state, new object[] { season })) * dayLength;
            }
            return -1d;
        }

        // Growth seconds Seasons withheld from an unprotected plant inside lookable intervals since it was
        // planted; 0 where nothing applies.
        internal static double PlantCorrection(Plant plant, List<Interval> intervals)
        {
            // Returns 0 when there are no intervals, Seasons is missing, or the plant, its
            // ZNetView or ZNet is missing or invalid, or the plant is protected.
            if (intervals.Count == 0 || !ReflectionReady() || plant == null || ZNet.instance == null) { return 0d; }
            ZNetView nview = plant.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) { return 0d; }
            if (Protected(plant)) { return 0d; }
            long ticks = nview.GetZDO().GetLong(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
            double age = (ZNet.instance.GetTime() - new DateTime(ticks)).TotalSeconds;
            double finish = ZNet.instance.GetTimeSeconds();
            double born = finish - age;
            bool any = false;
            // A quick check before the season walk: only intervals overlapping [born, now) matter.
            foreach (Interval iv in intervals) { if (iv.End > born && iv.Start < finish) { any = true; break; } }
            if (!any || age <= 0d) { return 0d; }
            object state = State();
            if (state == null) { return 0d; }
            // Walk back from now one season at a time, each at its own growth multiplier.
            double offset = D(s_totalSeconds.Invoke(state, null)) - finish;
            long dayLength = L(s_dayLength.Invoke(state, null));
            double to = finish;
            double season = D(s_startOfSeason.Invoke(state, null)) - offset;
            object cur = s_currentSeason.Invoke(state, null);
            double portion = 0d;
            // Walks back from now through the seasons until it reaches the planting time, with the
            // same per-season stepping as Walk.
            for (int guard = 0; guard < 4096 && to > born; guard++)
            {
                double lo = Math.Max(season, born), hi = to;
                if (hi > lo)
                {
                    double k = Growth(state, cur);
                    // A season with a multiplier of exactly 1 adds nothing.
                    if (k != 1f)
                    {
                        // Only the lookable part of a season with a multiplier other than 1 counts.
                        foreach (Interval iv in intervals)
                        {
                            double a = Math.Max(lo, iv.Start), b = Math.Min(hi, iv.End);
                            // Adds the lookable overlap times (1 - k). For example, k 0.5 over 100
                            // lookable seconds adds 50; a k above 1 makes the addition negative.
                            if (b > a) { portion += (b - a) * (1d - k); }
                        }
                    }
                }
                to = season;
                cur = s_prevSeason.Invoke(state, new object[] { cur });
                season -= I(s_daysInSeason.Invoke(state, new object[] { cur })) * dayLength;
            }
            return portion;
        }

        /// <summary>
        /// Filled once by ReflectionReady; any member may stay null if its lookup failed.
        /// </summary>
        private static FieldInfo s_stateField;
        private static MethodInfo s_totalSeconds, s_worldDay, s_season, s_dayLength, s_growthForSeason;
        private static MethodInfo s_protected, s_currentSeason, s_prevSeason, s_nextSeason, s_daysInSeason, s_secondsInSeason;
        private static MethodInfo s_startOfSeason, s_dayInSeason, s_currentWorldDay, s_pending, s_dayStartFraction, s_dayFractionForChange;
        private static Type s_seasonType;
        private static bool s_reflectionTried;

        /// <summary>
        /// The value returned is always the non-forced result with the live intervals; the test
        /// fields only record extra results computed with force.
        /// </summary>
        internal static double PickableRespawnSeconds(Pickable pickable, double original)
        {
            EnsureIntervals();
            if (TestRecordPickable)
            {
                TestPickOriginal = original;
                TestPickOurs = Respawn(pickable, original, s_intervals, true);
                TestPickNoIntervals = Respawn(pickable, original, s_noIntervals, true);
            }
            return Respawn(pickable, original, s_intervals, false);
        }

        /// <summary>
        /// Returns the world seconds from the pick until respawn, spending m_respawnTimeMinutes *
        /// 60 of work at each season's rate and at rate 1 inside intervals. It returns original
        /// unchanged whenever Seasons, the pickable, its view or a positive respawn time is
        /// missing, or the position is protected.
        /// </summary>
        internal static double Respawn(Pickable pickable, double original, List<Interval> intervals, bool force)
        {
            if (!ReflectionReady() || pickable == null || ZNet.instance == null) { return original; }
            ZNetView nview = pickable.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) { return original; }
            double remaining = pickable.m_respawnTimeMinutes * 60f;
            if (remaining <= 0d || Protected(pickable)) { return original; }
            object state = State();
            if (state == null) { return original; }
            long dayLength = L(s_dayLength.Invoke(state, null));
            // Walk Seasons' forward schedule from the pick time; lookable stretches count at rate 1.
            double pickedGlobal = TimeSpan.FromTicks(nview.GetZDO().GetLong(ZDOVars.s_pickedTime, 0L)).TotalSeconds;
            if (!force)
            {
                // While the latch is on, the schedule is always recomputed, even before any
                // interval reaches the pick time.
                bool hasInterval = Active;
                foreach (Interval iv in intervals)
                {
                    // An interval that ended before this pick cannot change the schedule.
                    if (iv.End > pickedGlobal) { hasInterval = true; break; }
                }
                if (!hasInterval) { return original; }
            }
            int worldDay = I(s_worldDay.Invoke(state, new object[] { pickedGlobal }));
            object season = s_season.Invoke(state, new object[] { worldDay });
            // Start of the day containing the pick. For example, with day length 1800 and a pick
            // at 10000, this gives 9000.
            double dayStart = pickedGlobal - pickedGlobal % dayLength;
            int currentWorldDay = I(s_currentWorldDay.Invoke(state, null));
            int dayInSeason = I(s_dayInSeason.Invoke(state, new object[] { worldDay }));
            // One day less, unless the pick is on the current day with a season change pending.
            if (!(worldDay == currentWorldDay && (bool)s_pending.Invoke(state, null))) { dayInSeason--; }
            // Day start, minus the days already spent in the season, plus the season's length.
            double roundEnd = dayStart - dayInSeason * dayLength + L(s_secondsInSeason.Invoke(state, new object[] { season }));
            float rise = Convert.ToSingle(s_dayStartFraction.Invoke(state, null), CultureInfo.InvariantCulture);
            float transition = Convert.ToSingle(s_dayFractionForChange.Invoke(state, null), CultureInfo.InvariantCulture);
            // Seconds from the pick to the computed season change, shifted by a fraction of a day
            // built from the two day fractions Seasons reports.
            double seasonChange = roundEnd + rise * (1f - (0.25f - transition) * rise / 0.25f) * dayLength - pickedGlobal;
            double end = 0d;
            double rate = Convert.ToSingle(s_growthForSeason.Invoke(state, new object[] { season }), CultureInfo.InvariantCulture);
            // Each pass covers one season, starting with the remainder of the picked season; after
            // 256 seasons it gives up and returns original.
            for (int guard = 0; guard < 256; guard++)
            {
                bool affected = false;
                foreach (Interval iv in intervals)
                {
                    if (iv.Start < pickedGlobal + seasonChange && iv.End > pickedGlobal) { affected = true; break; }
                }
                if (!affected)
                {
                    // For example, 600 remaining at rate 0.5 with 2000 s to the change uses 1200 s
                    // and finishes. At rate 0 the whole season passes with no progress.
                    double wall = rate != 0d ? Math.Min(remaining / rate, seasonChange) : seasonChange;
                    end += wall;
                    remaining -= wall * rate;
                }
                else
                {
                    // Split the season at interval edges; inside a lookable interval the rate is 1.
                    double segmentStart = pickedGlobal, segmentEnd = pickedGlobal + seasonChange;
                    while (segmentStart < segmentEnd && remaining > 0d)
                    {
                        double boundary = Math.Min(segmentEnd, NextIntervalBoundary(intervals, segmentStart));
                        // Guards against a boundary that does not move forward, which would
                        // otherwise loop without progress.
                        if (boundary <= segmentStart) { boundary = segmentEnd; }
                        bool look = LookAt(intervals, segmentStart);
                        double segmentRate = look ? 1d : rate;
                        double wall = segmentRate != 0d ? Math.Min(remaining / segmentRate, boundary - segmentStart) : boundary - segmentStart;
                        end += wall;
                        remaining -= wall * segmentRate;
                        segmentStart = boundary;
                    }
                }
                if (remaining <= 0d) { return end; }
                // The next season starts where this one ended and runs its full day count.
                pickedGlobal += seasonChange;
                season = s_nextSeason.Invoke(state, new object[] { season });
                rate = Convert.ToSingle(s_growthForSeason.Invoke(state, new object[] { season }), CultureInfo.InvariantCulture);
                seasonChange = I(s_daysInSeason.Invoke(state, new object[] { season })) * dayLength;
            }
            return original;
        }
    }
}
