/*
 * Keeps raid creatures saved, aggressive and in bounds, and ends raids that run too long or sit
 * empty. The internal per-creature entry points each take a MonsterAI and re-check the
 * configuration and RulesActive themselves before changing the creature's ZDO or AI fields.
 * ServerTick drives two server-side loops: a timeout pass over the running raids about once a
 * second, tracked by reference in s_track, and a cap sweep over the whole ZDO table every
 * cap_interval minutes. Settings come from the raid_persist balance section and are reread at most
 * every two seconds. The Test* statics override them for the in-game self-test in Run, which
 * resets them all in its finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using PrireTo;

namespace CalvaTec
{
    // Keeps random-raid creatures around and fighting:
    //  - persistent ZDO for raid creatures (never_despawn_monsters) and bosses
    //    (never_despawn_bosses); night raiders may stay in daylight (KeepInDay).
    //  - chase: forced hunt, flee flags cleared, alert held by the zone owner,
    //    view/alert/chase ranges multiplied once (max chase capped).
    //  - chase_exempt_tameable: raid creatures that can be tamed are left alone.
    //  - cap: every cap_interval minutes, while a player is online, the raid
    //    creatures on the server are counted; above cap_max the ones farthest
    //    from any player are removed.
    //  - timeout: a raid with nobody in its circle for timeout_no_players
    //    minutes, or running longer than timeout_max minutes, is ended.
    //  - While Persistent Raids is loaded, all of the above stands down.
    internal static class RaidPersist
    {
        /// <summary>
        /// Plugin GUID looked up in the BepInEx Chainloader; if a loaded plugin with this GUID is
        /// found, PrPresent turns true and every rule here stands down.
        /// </summary>
        internal const string PrGuid = "cjayride.persistentraids";

        /// <summary>
        /// Balance section name passed to every BalanceExtra lookup in Read.
        /// </summary>
        private const string Sec = "raid_persist";
        /// <summary>
        /// Unscaled time at which Read may next reload settings; starting at -1 makes the very
        /// first call read.
        /// </summary>
        private static float s_nextRead = -1f;
        /// <summary>
        /// Cached settings from Read; the initializers only hold until the first Read runs and
        /// replaces them.
        /// </summary>
        private static bool s_enabled = true, s_online = true, s_monsters = true, s_bosses = true;
        private static bool s_night = true, s_survive = false, s_chase = true, s_exemptTame = true;
        private static bool s_cap = true, s_logCap = true;
        private static float s_mult = 3f, s_maxChase = 200f, s_capInterval = 2f;
        private static float s_noPlayers = 25f, s_maxRaid = 90f;
        private static int s_capMax = 60, s_capBehavior = 2;
        /// <summary>
        /// Cached result of the PrPresent probe, so the plugin table is searched only until a
        /// definite answer is stored.
        /// </summary>
        private static int s_pr = -1; // -1 unknown, 0 absent, 1 present
        /// <summary>
        /// Time.time at which ServerTick next runs the timeout pass.
        /// </summary>
        private static float s_nextTimeoutAt;
        /// <summary>
        /// Time.time in seconds of the next cap sweep, so no sweep runs before 60 s of game time
        /// have passed.
        /// </summary>
        private static float s_nextCap = 60f;

        // Test seams.
        internal static int TestEnabled = -1, TestChase = -1, TestCap = -1, TestPrPresent = -1, TestExempt = -1;
        /// <summary>
        /// A negative value means no override and the balance setting is used; the int overrides
        /// use 1 for on and 0 for off.
        /// </summary>
        internal static float TestCapMax = -1f, TestNoPlayersMin = -1f, TestMaxMin = -1f;
        /// <summary>
        /// When set, EnforceCap counts only the ZDOs this filter accepts.
        /// </summary>
        internal static Func<ZDO, bool> TestCapFilter;
        /// <summary>
        /// When set, InArea asks this instead of scanning character positions.
        /// </summary>
        internal static Func<RandomEvent, bool> TestInArea;
        /// <summary>
        /// When true, a timed-out raid is ended with ResetRandomEvent, which ends every running
        /// raid at once.
        /// </summary>
        internal static bool TestLegacyEnd;
        /// <summary>
        /// When false, ApplyLateChase does nothing.
        /// </summary>
        internal static bool LateChase = true;
        /// <summary>
        /// Running counters read by the self-test to see that a path was taken; nothing here resets
        /// them.
        /// </summary>
        internal static int Persisted, DespawnBlocked, ChaseApplied, CapSweeps, CapRemoved, CapBlocked, TimedOut;
        internal static int PrStandDowns, NotOwnerSkips, LateChaseApplied;

        /// <summary>
        /// Reflection handles to game members that are not public; AccessTools returns null for a
        /// missing member, so each use checks for null first.
        /// </summary>
        private static readonly FieldInfo f_character = AccessTools.Field(typeof(BaseAI), "m_character");
        private static readonly FieldInfo f_nview = AccessTools.Field(typeof(BaseAI), "m_nview");
        private static readonly MethodInfo m_setAlerted = AccessTools.Method(typeof(BaseAI), "SetAlerted", new[] { typeof(bool) });
        private static readonly MethodInfo m_moveAway = AccessTools.Method(typeof(BaseAI), "MoveAwayAndDespawn", new[] { typeof(float), typeof(bool) });
        private static readonly MethodInfo m_flee = AccessTools.Method(typeof(BaseAI), "Flee", new[] { typeof(float), typeof(Vector3) });
        private static readonly FieldInfo f_objects = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
        private static readonly FieldInfo f_eventCreature = AccessTools.Field(typeof(MonsterAI), "m_eventCreature");

        /// <summary>
        /// Tameable-or-not per MonsterAI instance ID, filled by ChaseExempt and cleared once it
        /// passes 20000 entries.
        /// </summary>
        private static readonly Dictionary<int, bool> s_tameable = new Dictionary<int, bool>();
        /// <summary>
        /// Countable-or-not per prefab hash, filled by IsCountable for the cap sweep.
        /// </summary>
        private static readonly Dictionary<int, bool> s_countable = new Dictionary<int, bool>();
        /// <summary>
        /// Start and last-occupied times of each running raid, keyed by object reference through
        /// RefEq.
        /// </summary>
        private static readonly Dictionary<RandomEvent, Track> s_track = new Dictionary<RandomEvent, Track>(new RefEq());

        /// <summary>
        /// Times in Time.time seconds: Start is when the timeout pass first saw the raid, LastSeen
        /// the last pass that found a character inside its circle.
        /// </summary>
        private sealed class Track
        {
            public float Start;
            public float LastSeen;
        }

        /// <summary>
        /// Compares RandomEvent keys by reference, so two raids copied from the same template stay
        /// separate entries whatever equality RandomEvent itself defines.
        /// </summary>
        private sealed class RefEq : IEqualityComparer<RandomEvent>
        {
            public bool Equals(RandomEvent a, RandomEvent b) => ReferenceEquals(a, b);
            public int GetHashCode(RandomEvent e) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(e);
        }

        /// <summary>
        /// Reloads every setting from the balance section at most once per two seconds of unscaled
        /// time, so the gate properties can call it on every use.
        /// </summary>
        private static void Read()
        {
            if (Time.unscaledTime < s_nextRead) return;
            // The next read is scheduled before the lookups, so a lookup that throws does not
            // trigger a reread on every call.
            s_nextRead = Time.unscaledTime + 2f;
            s_enabled = BalanceExtra.Flag(Sec, "enabled", true);
            s_online = BalanceExtra.Flag(Sec, "only_while_players_online", true);
            s_monsters = BalanceExtra.Flag(Sec, "never_despawn_monsters", true);
            s_bosses = BalanceExtra.Flag(Sec, "never_despawn_bosses", true);
            s_night = BalanceExtra.Flag(Sec, "never_despawn_night_monsters", true);
            s_survive = BalanceExtra.Flag(Sec, "survive_raid_end", false);
            s_chase = BalanceExtra.Flag(Sec, "chase", true);
            s_exemptTame = BalanceExtra.Flag(Sec, "chase_exempt_tameable", true);
            // The multiplier is clamped to at least 1, so ranges are never shrunk.
            s_mult = Mathf.Max(1f, BalanceExtra.Num(Sec, "chase_range_mult", 3f));
            s_maxChase = BalanceExtra.Num(Sec, "max_chase_distance", 200f);
            s_cap = BalanceExtra.Flag(Sec, "cap", true);
            // Cap read as a whole number and clamped to 0 or more; 0 means any counted raider is
            // over the cap.
            s_capMax = Mathf.Max(0, (int)BalanceExtra.Num(Sec, "cap_max", 100f));
            // 0 only logs the overflow in EnforceCap; any other value removes raiders.
            s_capBehavior = (int)BalanceExtra.Num(Sec, "cap_behavior", 2f);
            // Minutes between sweeps; TickCap skips the sweep entirely when this is 0 or less.
            s_capInterval = BalanceExtra.Num(Sec, "cap_interval", 2f);
            s_logCap = BalanceExtra.Flag(Sec, "log_cap", true);
            // Both timeouts are in minutes, and a value of 0 or less switches that limit off in
            // TickTimeout.
            s_noPlayers = BalanceExtra.Num(Sec, "timeout_no_players", 25f);
            s_maxRaid = BalanceExtra.Num(Sec, "timeout_max", 90f);
        }

        // ----- gates -----
        internal static bool NightMonstersKept { get { Read(); return s_night; } }

        /// <summary>
        /// Each gate reads settings first, then lets a test override win when it is 0 or more.
        /// </summary>
        private static bool Enabled { get { Read(); return TestEnabled >= 0 ? TestEnabled == 1 : s_enabled; } }
        private static bool Chase { get { Read(); return TestChase >= 0 ? TestChase == 1 : s_chase; } }
        /// <summary>
        /// Survive follows survive_raid_end, but a chase override of 0 forces it off, so a
        /// chase-off test cannot keep hunting through it.
        /// </summary>
        private static bool Survive { get { Read(); return TestChase != 0 && s_survive; } }
        private static bool CapOn { get { Read(); return TestCap >= 0 ? TestCap == 1 : s_cap; } }
        /// <summary>
        /// A forced cap override of 1 also forces removal mode 2, so the cap test always deletes.
        /// </summary>
        private static int CapBehavior { get { Read(); return TestCap == 1 ? 2 : s_capBehavior; } }
        private static int CapMax { get { Read(); return TestCapMax >= 0f ? (int)TestCapMax : s_capMax; } }
        private static float NoPlayersMin { get { Read(); return TestNoPlayersMin >= 0f ? TestNoPlayersMin : s_noPlayers; } }
        private static float MaxMin { get { Read(); return TestMaxMin >= 0f ? TestMaxMin : s_maxRaid; } }

        /// <summary>
        /// True while the plugin named by PrGuid is loaded; once known, the answer is cached in
        /// s_pr for the session.
        /// </summary>
        internal static bool PrPresent
        {
            get
            {
                if (TestPrPresent >= 0) return TestPrPresent == 1;
                if (s_pr >= 0) return s_pr == 1;
                // Counts as present only when the plugin is listed and its instance has been
                // created.
                bool has = Chainloader.PluginInfos.TryGetValue(PrGuid, out PluginInfo info) && info != null && info.Instance != null;
                if (!has && ZNet.instance == null) return false; // probe after world load
                // Caching here also means the warning below is logged once per session.
                s_pr = has ? 1 : 0;
                if (has) Debug.LogWarning("[ZalneNex] Persistent Raids still installed - ZalneNex raid persistence off; remove the old mod (cjayride-PersistentRaids).");
                return has;
            }
        }

        /// <summary>
        /// On a server, someone counts as online when a peer is connected or the host has a local
        /// player; on a client, when its local player exists.
        /// </summary>
        private static bool PlayersOnline()
        {
            if (ZNet.instance == null) return false;
            if (ZNet.instance.IsServer())
                return ZNet.instance.GetPeers().Count > 0 || Player.m_localPlayer != null; // server has no peers alone
            return Player.m_localPlayer != null;
        }

        /// <summary>
        /// Shared gate for every rule: enabled, no plugin from PrGuid, and a player online unless
        /// only_while_players_online is off.
        /// </summary>
        internal static bool RulesActive()
        {
            if (!Enabled) return false;
            if (PrPresent) { PrStandDowns++; return false; } // Persistent Raids loaded: stand down
            if (s_online && !PlayersOnline()) return false;
            return true;
        }

        // A night raider of a running raid stays out in daylight.
        internal static bool KeepInDay(MonsterAI m, Character ch, ZNetView nv)
        {
            // Read comes first because s_night is read directly below rather than through a gate
            // property.
            Read();
            // The cheap flag and creature checks run before RulesActive, so ordinary creatures
            // never reach the PrStandDowns counter.
            if (!s_night || !Passes(ch) || !IsRaidCreature(m, nv)) return false;
            return RulesActive();
        }

        // ----- per-creature rules -----
        internal static Character CharacterOf(BaseAI ai) => ai != null && f_character != null ? f_character.GetValue(ai) as Character : null;
        internal static ZNetView ViewOf(BaseAI ai) => ai != null && f_nview != null ? f_nview.GetValue(ai) as ZNetView : null;

        /// <summary>
        /// Any non-null character that is not a player passes.
        /// </summary>
        private static bool Passes(Character ch) => ch != null && !ch.IsPlayer();

        /// <summary>
        /// Non-player characters count as enemies unless their faction is Players or Dverger, so
        /// bosses and raiders of those factions are never persisted.
        /// </summary>
        private static bool IsEnemy(Character ch)
        {
            if (ch == null || ch.IsPlayer()) return false;
            Character.Faction f = ch.GetFaction();
            return f != Character.Faction.Players && f != Character.Faction.Dverger;
        }

        // An event creature whose raid mode is known and not parked.
        private static bool IsRaidCreature(MonsterAI m, ZNetView nv)
        {
            if (m == null || nv == null || !nv.IsValid() || !m.IsEventCreature()) return false;
            // RaidAI.Mode values 2 and -1 are excluded; any other value counts as an active raid
            // creature.
            int mode = RaidAI.Mode(m);
            return mode != 2 && mode != -1;
        }

        /// <summary>
        /// Persists only when the ZDO is not yet persistent, so repeated calls cost one flag check;
        /// ApplyPersistence still applies the full rules.
        /// </summary>
        internal static void LatePersist(MonsterAI m, ZNetView nv)
        {
            if (nv == null || !nv.IsValid()) return;
            ZDO zdo = nv.GetZDO();
            if (zdo == null || zdo.Persistent) return;
            ApplyPersistence(m);
        }

        /// <summary>
        /// Bosses need only never_despawn_bosses, raid or not; other enemies also need
        /// never_despawn_monsters and must be active raid creatures. RulesActive is checked last.
        /// </summary>
        internal static bool ShouldPersist(Character ch, MonsterAI m, ZNetView nv)
        {
            if (!Passes(ch) || !IsEnemy(ch)) return false;
            Read();
            bool want = ch.IsBoss() ? s_bosses : (s_monsters && IsRaidCreature(m, nv));
            return want && RulesActive();
        }

        /// <summary>
        /// A raider is exempt when the exemption is on and its GameObject has a Tameable component;
        /// the answer is cached per instance ID.
        /// </summary>
        private static bool ChaseExempt(MonsterAI m)
        {
            Read();
            bool exempt = TestExempt >= 0 ? TestExempt == 1 : s_exemptTame;
            if (!exempt || m == null) return false;
            int id = m.GetInstanceID();
            if (!s_tameable.TryGetValue(id, out bool tame))
            {
                tame = m.GetComponent<Tameable>() != null;
                // Clearing the whole cache past 20000 entries bounds its size; entries are simply
                // recomputed on the next call.
                if (s_tameable.Count > 20000) s_tameable.Clear();
                s_tameable[id] = tame;
            }
            return tame;
        }

        /// <summary>
        /// Either chase or survive_raid_end keeps a raider hunting; exempt tameables and inactive
        /// rules return false.
        /// </summary>
        internal static bool ShouldKeepHunt(BaseAI ai, Character ch, ZNetView nv)
        {
            MonsterAI m = ai as MonsterAI;
            if (m == null || !Passes(ch) || !IsRaidCreature(m, nv)) return false;
            if (!Chase && !Survive) return false;
            if (ChaseExempt(m)) return false;
            return RulesActive();
        }

        // Flee flags off and hunting on everywhere; only the owner re-alerts.
        internal static void EnforceFightAi(MonsterAI m)
        {
            // The flee settings are cleared on every machine so any copy of the AI stops fleeing;
            // a flee-at-low-health threshold of 0 turns that flee off.
            if (m == null) return;
            m.m_fleeIfNotAlerted = false;
            m.m_fleeIfHurtWhenTargetCantBeReached = false;
            m.m_fleeIfLowHealth = 0f;
            m.m_enableHuntPlayer = true;
            m.SetHuntPlayer(true);
            ZNetView nv = ViewOf(m);
            // Alerting is left to the machine that owns the creature's ZDO; every other machine
            // counts a skip and stops here.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) { NotOwnerSkips++; return; }
            // SetAlerted is private, so it is invoked through reflection, and only when the
            // creature is not already alerted.
            if (!m.IsAlerted() && m_setAlerted != null) m_setAlerted.Invoke(m, new object[] { true });
        }

        /// <summary>
        /// Sets the fight AI for a qualifying raider; with only survive_raid_end on, the creature
        /// fights but its ranges are not multiplied.
        /// </summary>
        internal static void ApplyRaidChase(MonsterAI m)
        {
            if (m == null) return;
            ZNetView nv = ViewOf(m);
            if (!IsRaidCreature(m, nv) || !Passes(CharacterOf(m)) || ChaseExempt(m)) return;
            // Chase is read once so the decision to enforce and the decision to multiply agree
            // even if Read reloads in between.
            bool chase = Chase;
            if (!chase && !Survive) return;
            if (!RulesActive()) return;
            EnforceFightAi(m);
            if (!chase) return;
            MultiplyRanges(m);
        }

        // Ranges multiplied once per creature (marked with RaidPersistChased);
        // max chase capped, 0 (unlimited) stays 0.
        private static bool MultiplyRanges(MonsterAI m)
        {
            // The marker component is added before the fields change, so a second call, from a
            // later mark or a late pass, finds it and leaves the ranges alone.
            if (m.GetComponent<RaidPersistChased>() != null) return false;
            m.gameObject.AddComponent<RaidPersistChased>();
            // A chase override of 1 fixes the multiplier at 3 and the cap at 200 so the self-test
            // can expect exact numbers.
            float mult = TestChase == 1 ? 3f : s_mult;
            m.m_maxChaseDistance *= mult;
            m.m_viewRange *= mult;
            m.m_alertRange *= mult;
            float cap = TestChase == 1 ? 200f : s_maxChase;
            // Example: view 30, alert 20, chase 100 with x3 gives 90, 60, 300, and the 200 cap
            // brings chase to 200. A chase of 0 stays 0, since 0 x 3 is 0 and min(0, 200) is 0. A
            // cap of 0 or less leaves chase uncapped.
            if (cap > 0f) m.m_maxChaseDistance = Mathf.Min(m.m_maxChaseDistance, cap);
            ChaseApplied++;
            return true;
        }

        // Ranges only, for a raider marked while the rules were inactive.
        internal static void ApplyLateChase(MonsterAI m)
        {
            // Skips the raid, exemption and RulesActive checks and only multiplies ranges; the
            // marker keeps this to one application per creature, so LateChaseApplied rises once.
            if (!LateChase || m == null || !Chase) return;
            if (MultiplyRanges(m)) LateChaseApplied++;
        }

        // ----- persistence: persistent ZDO -----
        internal static void ApplyPersistence(MonsterAI m)
        {
            if (m == null) return;
            Character ch = CharacterOf(m);
            ZNetView nv = ViewOf(m);
            if (ch == null || nv == null || !nv.IsValid()) return;
            if (!ShouldPersist(ch, m, nv)) return;
            ZDO zdo = nv.GetZDO();
            if (zdo != null && !zdo.Persistent)
            {
                zdo.Persistent = true;
                Persisted++;
            }
        }

        /// <summary>
        /// Chase is applied before persistence; each call checks its own rules, so one can act
        /// while the other declines.
        /// </summary>
        internal static void AfterAwakeOrMark(MonsterAI m)
        {
            ApplyRaidChase(m);
            ApplyPersistence(m);
        }

        // ----- cap -----
        private static bool IsCountable(int prefab)
        {
            if (s_countable.TryGetValue(prefab, out bool countable)) return countable;
            // Without a ZNetScene the prefab cannot be inspected, and false is returned without
            // caching so a later call can decide properly.
            if (ZNetScene.instance == null) return false;
            GameObject go = ZNetScene.instance.GetPrefab(prefab);
            countable = false;
            if (go != null && go.GetComponent<MonsterAI>() != null)
            {
                Character ch = go.GetComponent<Character>();
                countable = ch != null && !ch.m_boss && Passes(ch);
            }
            s_countable[prefab] = countable;
            return countable;
        }

        /// <summary>
        /// Positions of all ready peers from their reference points, plus the host's own player
        /// when one exists.
        /// </summary>
        private static List<Vector3> PlayerPositions()
        {
            List<Vector3> list = new List<Vector3>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer != null && peer.IsReady()) list.Add(peer.m_refPos);
            }
            if (Player.m_localPlayer != null) list.Add(Player.m_localPlayer.transform.position);
            return list;
        }

        /// <summary>
        /// Smallest squared distance from pos to any listed player, or float.MaxValue for an empty
        /// list; squared values are enough to rank by distance.
        /// </summary>
        private static float NearestSqr(Vector3 pos, List<Vector3> players)
        {
            float best = float.MaxValue;
            foreach (Vector3 p in players)
            {
                float d = (p - pos).sqrMagnitude;
                if (d < best) best = d;
            }
            return best;
        }

        /// <summary>
        /// Server-side sweep: counts raid creatures across the whole ZDO table and, over the cap,
        /// destroys the ones farthest from every player; returns how many were removed.
        /// </summary>
        internal static int EnforceCap()
        {
            if (!Enabled || !CapOn || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || f_objects == null) return 0;
            if (PrPresent) { PrStandDowns++; return 0; }
            // The ZDO table is private to ZDOMan and read through reflection, so unloaded,
            // far-away raiders are counted too.
            Dictionary<ZDOID, ZDO> objects = f_objects.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO>;
            if (objects == null) return 0;
            CapSweeps++;
            List<ZDO> raiders = new List<ZDO>();
            foreach (ZDO zdo in objects.Values)
            {
                // A ZDO counts when its prefab is countable, it is flagged as an event creature,
                // it is not tamed, and its stored raid mode is not 2.
                if (zdo == null || !IsCountable(zdo.GetPrefab()) || !zdo.GetBool(ZDOVars.s_eventCreature, false)
                    || zdo.GetBool(ZDOVars.s_tamed, false) || zdo.GetInt(RaidAI.ModeHash, 0) == 2) continue;
                if (TestCapFilter == null || TestCapFilter(zdo)) raiders.Add(zdo);
            }
            int max = CapMax;
            // At or under the cap nothing is sorted or logged.
            if (raiders.Count <= max) return 0;
            List<Vector3> players = PlayerPositions();
            Dictionary<ZDO, float> dist = new Dictionary<ZDO, float>();
            foreach (ZDO zdo in raiders) dist[zdo] = NearestSqr(zdo.GetPosition(), players);
            // Sorting farthest first puts the removal candidates at the front; with no players
            // listed, every distance is float.MaxValue and the order among them is left to the
            // sort.
            raiders.Sort((a, b) => dist[b].CompareTo(dist[a])); // farthest first
            // Example: 5 raiders and a cap of 3 give over = 2, so the two farthest are destroyed
            // and the three nearest stay.
            int over = raiders.Count - max;
            if (s_logCap) Debug.Log("[ZalneNex] raid persistence: raid creature cap hit - " + raiders.Count + " raid creatures on the server (cap " + max + ").");
            // Behavior 0 reports the overflow without removing anything.
            if (CapBehavior == 0) return 0;
            long session = ZDOMan.GetSessionID();
            int removed = 0;
            for (int i = 0; i < over && i < raiders.Count; i++)
            {
                // Ownership is taken for this session first so this machine acts as the ZDO's
                // owner when it destroys it.
                raiders[i].SetOwner(session);
                ZDOMan.instance.DestroyZDO(raiders[i]);
                removed++;
            }
            CapRemoved += removed;
            if (s_logCap) Debug.Log("[ZalneNex] raid persistence: removed " + removed + " raid creatures, farthest first.");
            return removed;
        }

        /// <summary>
        /// Runs EnforceCap once each cap_interval minutes of game time; an interval of 0 or less
        /// switches the sweep off.
        /// </summary>
        private static void TickCap()
        {
            Read();
            float interval = s_capInterval;
            if (interval <= 0f) return;
            float now = Time.time;
            if (now < s_nextCap) return;
            float step = interval * 60f;
            while (s_nextCap <= now) s_nextCap += step;
            EnforceCap();
        }

        // ----- timeout -----
        private static List<RandomEvent> Running(RandEventSystem rs) => RaidSpread.RunningOrSlot(rs);

        /// <summary>
        /// A raid counts as occupied when any ZDO from GetAllCharacterZDOS lies within its event
        /// range on the XZ plane; positions above 3000 in height are ignored.
        /// </summary>
        private static bool InArea(RandomEvent r)
        {
            if (TestInArea != null) return TestInArea(r);
            if (ZNet.instance == null || r == null) return false;
            foreach (ZDO zdo in ZNet.instance.GetAllCharacterZDOS())
            {
                Vector3 p = zdo.GetPosition();
                if (p.y <= 3000f && Utils.DistanceXZ(p, r.m_pos) < r.m_eventRange) return true;
            }
            return false;
        }

        /// <summary>
        /// Ends raids that pass the running-time limit or have had nobody in their circle for the
        /// no-players limit; called from ServerTick about once a second.
        /// </summary>
        internal static void TickTimeout(RandEventSystem rs)
        {
            if (rs == null) return;
            // Nothing tracked, no current event and no extra raids means there is nothing to time
            // out, and the rule gates are not even checked.
            if (s_track.Count == 0 && rs.GetCurrentRandomEvent() == null && RaidSpread.Extras.Count == 0) return;
            if (!RulesActive()) return;
            List<RandomEvent> running = Running(rs);
            // Tracked raids that are no longer running are dropped first, so a raid started again
            // later begins with fresh times.
            if (s_track.Count > 0)
            {
                List<RandomEvent> gone = new List<RandomEvent>();
                foreach (RandomEvent r in s_track.Keys)
                    if (!running.Contains(r)) gone.Add(r);
                foreach (RandomEvent r in gone) s_track.Remove(r);
            }
            if (running.Count == 0) return;
            float noPlayers = NoPlayersMin;
            float max = MaxMin;
            // With both limits at 0 or less the pass stops after pruning.
            if (noPlayers <= 0f && max <= 0f) return;
            float now = Time.time;
            foreach (RandomEvent r in running)
            {
                if (r == null) continue;
                RaidRec rec = RaidCircle.Rec(r, true);
                // Raids RaidCircle marks as vanilla are never timed out and are untracked.
                if (rec != null && rec.Vanilla) { s_track.Remove(r); continue; }
                if (!s_track.TryGetValue(r, out Track t))
                {
                    // A raid first seen now starts both of its clocks now, so the limits count
                    // from the first pass that saw it, not from when it began.
                    t = new Track { Start = now, LastSeen = now };
                    s_track[r] = t;
                }
                string why = null;
                // The running-time limit is checked first and applies even with players inside.
                // Example: timeout_max 90 ends a raid 5400 s after its Start.
                if (max > 0f && now - t.Start >= max * 60f)
                    why = "ran " + max + " min";
                else
                {
                    // An occupied raid refreshes LastSeen and skips the no-players check. Example:
                    // timeout_no_players 25 ends a raid once 1500 s pass with no occupied pass.
                    if (InArea(r)) { t.LastSeen = now; continue; }
                    if (noPlayers > 0f && now - t.LastSeen >= noPlayers * 60f)
                        why = "nobody in its circle for " + noPlayers + " min";
                }
                // In the legacy mode one end clears every raid, so the loop stops after the first
                // successful end.
                if (why != null && End(rs, r, why) && TestLegacyEnd) break;
            }
        }

        /// <summary>
        /// Ends one raid and returns whether it ended; the tracking entry is removed first, so a
        /// raid that fails to end is tracked afresh on the next pass.
        /// </summary>
        private static bool End(RandEventSystem rs, RandomEvent r, string why)
        {
            s_track.Remove(r);
            // The running count before ending is kept only for the log line.
            int before = Running(rs).Count;
            bool ended;
            if (TestLegacyEnd)
            {
                rs.ResetRandomEvent();
                ended = true;
            }
            else ended = RaidSpread.EndOne(rs, r);
            if (!ended) return false;
            TimedOut++;
            Debug.Log("[ZalneNex] raid persistence: raid '" + r.m_name + "' at " + r.m_pos.ToString("F0") + " timed out (" + why + ") and ended; "
                + Running(rs).Count + " of " + before + " raid(s) still running.");
            return true;
        }

        /// <summary>
        /// Runs only on the server: the timeout pass about once a second, then the cap tick while
        /// someone is online.
        /// </summary>
        internal static void ServerTick(RandEventSystem rs)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            float now = Time.time;
            // The second condition reruns and reschedules the pass when the clock is more than 2 s
            // behind the schedule, as when Time.time starts over.
            if (now >= s_nextTimeoutAt || now < s_nextTimeoutAt - 2f)
            {
                s_nextTimeoutAt = now + 1f;
                // Exceptions are caught and reported through Quiet.Once, so one failing pass does
                // not stop the cap tick or later ticks.
                try { TickTimeout(rs); }
                catch (Exception e) { Quiet.Once("Raid persist: timeout", e); }
            }
            // With no peers and no local player the cap sweep is skipped, since there is nobody to
            // measure distance from.
            if (ZNet.instance.GetPeers().Count == 0 && Player.m_localPlayer == null) return;
            try { TickCap(); }
            catch (Exception e) { Quiet.Once("Raid persist: cap", e); }
        }

        // ----- self-test helpers -----
        private static GameObject Spawn(GameObject prefab, Vector3 at, List<GameObject> list)
        {
            Vector3 pos = at;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float height)) pos.y = height + 0.3f;
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            list.Add(go);
            return go;
        }

        private static void Kill(GameObject go) => RaidCircle.Kill(go);

        /// <summary>
        /// Sets known ranges on a test creature and lets it be alerted, so the checks can compare
        /// exact values afterwards.
        /// </summary>
        private static void Ranges(MonsterAI m, float view, float alert, float chase)
        {
            m.m_viewRange = view;
            m.m_alertRange = alert;
            m.m_maxChaseDistance = chase;
            m.m_canBeAlerted = true;
        }

        /// <summary>
        /// Formats the three ranges for check messages, one decimal place at most.
        /// </summary>
        private static string R(MonsterAI m)
        {
            if (m == null) return "null";
            return "view " + m.m_viewRange.ToString("0.#") + ", alert " + m.m_alertRange.ToString("0.#") + ", chase " + m.m_maxChaseDistance.ToString("0.#");
        }

        /// <summary>
        /// True when all three ranges match within 0.01, which absorbs float error from the
        /// multiply.
        /// </summary>
        private static bool Is(MonsterAI m, float view, float alert, float chase) =>
            m != null && Mathf.Abs(m.m_viewRange - view) < 0.01f && Mathf.Abs(m.m_alertRange - alert) < 0.01f && Mathf.Abs(m.m_maxChaseDistance - chase) < 0.01f;

        /// <summary>
        /// Calls the private SetAlerted through reflection; does nothing when the handle is
        /// missing.
        /// </summary>
        private static void Alert(MonsterAI m, bool on)
        {
            if (m_setAlerted != null) m_setAlerted.Invoke(m, new object[] { on });
        }

        /// <summary>
        /// Copies a template raid and sets it to start anywhere, by name only, for 900 s within a
        /// 96 m circle, with no spawns, messages, effects or key and item requirements.
        /// </summary>
        private static RandomEvent TestRaid(RandomEvent template, string name)
        {
            RandomEvent r = GarnoTia.RaidGuard.CopyEvent(template);
            r.m_name = name;
            r.m_enabled = true;
            r.m_random = false;
            r.m_nearBaseOnly = false;
            r.m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain | Heightmap.Biome.BlackForest
                | Heightmap.Biome.Plains | Heightmap.Biome.AshLands | Heightmap.Biome.DeepNorth | Heightmap.Biome.Ocean | Heightmap.Biome.Mistlands;
            r.m_standaloneInterval = 0f;
            r.m_pauseIfNoPlayerInArea = false;
            r.m_duration = 900f;
            r.m_spawnerDelay = 0f;
            r.m_eventRange = 96f;
            r.m_requiredGlobalKeys.Clear();
            r.m_notRequiredGlobalKeys.Clear();
            r.m_altRequiredKnownItems.Clear();
            r.m_altRequiredNotKnownItems.Clear();
            r.m_altRequiredPlayerKeysAny.Clear();
            r.m_altRequiredPlayerKeysAll.Clear();
            r.m_altNotRequiredPlayerKeys.Clear();
            r.m_startMessage = "";
            r.m_endMessage = "";
            r.m_forceEnvironment = "";
            r.m_forceMusic = "";
            r.m_cameraShakeCurve = new AnimationCurve();
            r.m_spawn = new List<SpawnSystem.SpawnData>();
            return r;
        }

        /// <summary>
        /// First running raid with the given name, or null.
        /// </summary>
        private static RandomEvent FindRun(RandEventSystem rs, string name)
        {
            foreach (RandomEvent r in Running(rs))
                if (r.m_name == name) return r;
            return null;
        }

        /// <summary>
        /// Count and names of the running raids, each tagged slot or parked by comparing with
        /// RaidSpread.SlotRaid.
        /// </summary>
        private static string Names(RandEventSystem rs)
        {
            List<string> names = new List<string>();
            foreach (RandomEvent r in Running(rs))
                names.Add(r.m_name + (r == RaidSpread.SlotRaid(rs) ? "(slot)" : "(parked)"));
            return names.Count + " [" + string.Join(", ", names.ToArray()) + "]";
        }

        /// <summary>
        /// Yields 0.25 s realtime waits until cond holds or the time is used up; callers step it
        /// with MoveNext and pass each wait on.
        /// </summary>
        private static IEnumerator Until(Func<bool> cond, float seconds)
        {
            for (float t = 0f; t < seconds && !cond(); t += 0.25f)
                yield return new WaitForSecondsRealtime(0.25f);
        }

        // In-game self-test (needs a local world where the host is the server).
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            // In-game self-test; each step sets test overrides, exercises the game or these
            // methods, and reports through check, log or skip.
            RandEventSystem rs = RandEventSystem.instance;
            Player player = Player.m_localPlayer;
            if (rs == null || player == null || ZNet.instance == null || !ZNet.instance.IsServer() || ZNetScene.instance == null || ZDOMan.instance == null)
            {
                check("raidpersist setup", false, "needs a local world (host = server) with a player");
                yield break;
            }
            // Every reflection handle the test uses must resolve, or it stops with a failed setup
            // check.
            if (m_moveAway == null || m_flee == null || m_setAlerted == null || f_character == null || f_nview == null || f_objects == null || f_eventCreature == null)
            {
                check("raidpersist setup", false, "game members missing (MoveAwayAndDespawn / Flee / SetAlerted / m_character / m_nview / m_objectsByID)");
                yield break;
            }
            // Tries one prefab with a MonsterAI, then a second, and skips the whole test when
            // neither has one.
            GameObject prefab = ZNetScene.instance.GetPrefab("Greydwarf");
            if (prefab == null || prefab.GetComponent<MonsterAI>() == null) prefab = ZNetScene.instance.GetPrefab("Boar");
            if (prefab == null || prefab.GetComponent<MonsterAI>() == null)
            {
                skip("raidpersist", "no Greydwarf or Boar prefab with a MonsterAI");
                yield break;
            }
            // The first non-null configured raid serves as the template for the timeout test
            // raids.
            RandomEvent template = null;
            foreach (RandomEvent e in rs.m_events)
            {
                if (e != null) { template = e; break; }
            }
            Read();
            // Looks at the plugin table directly, since PrPresent may be cached or overridden.
            bool prLoaded = Chainloader.PluginInfos.TryGetValue(PrGuid, out PluginInfo prInfo) && prInfo != null && prInfo.Instance != null;
            log("raidpersist: balance [raid_persist] enabled=" + s_enabled + " chase=" + s_chase + " x" + s_mult + " max " + s_maxChase
                + ", cap " + s_cap + " " + s_capMax + " every " + s_capInterval + " min, timeout " + s_noPlayers + "/" + s_maxRaid
                + " min; Persistent Raids loaded: " + prLoaded);
            check("raidpersist Persistent Raids is NOT loaded in this profile (3.3.7 removes it)", !prLoaded,
                prLoaded ? PrGuid + " is still loaded - ZalneNex raid persistence stands down" : "not loaded");
            List<GameObject> spawned = new List<GameObject>();
            List<RandomEvent> testRaids = new List<RandomEvent>();
            // The event chance, player position and axes are captured before any change, so the
            // finally block can restore the chance and spawns are placed around a fixed origin.
            float oldChance = rs.m_eventChance;
            Vector3 origin = player.transform.position;
            Vector3 right = Vector3.right;
            Vector3 fwd = Vector3.forward;
            try
            {
                // Overrides make the plugin absent and the rules enabled regardless of balance
                // settings for the rest of the test.
                TestPrPresent = 0;
                TestEnabled = 1;
                if (!SeasonsLookOnly.ForceForTest(0))
                {
                    check("raidpersist look-only force OFF", false, "server override failed");
                    yield break;
                }
                // Event chance 0 and a reset leave no raid running and none starting on its own
                // during the test.
                rs.m_eventChance = 0f;
                rs.ResetRandomEvent();
                yield return null;

                // persistence off / on
                TestEnabled = 0;
                GameObject oldGo = Spawn(prefab, origin + right * 70f, spawned);
                MonsterAI oldAi = oldGo.GetComponent<MonsterAI>();
                ZNetView oldNv = oldGo.GetComponent<ZNetView>();
                // Persistence is cleared by hand so the value read after marking reflects only
                // what marking did.
                oldNv.GetZDO().Persistent = false;
                oldAi.SetEventCreature(true);
                bool oldPersistent = oldNv.GetZDO().Persistent;
                // A near-zero distance makes MoveAwayAndDespawn act right away; two frames are
                // then allowed for the deletion.
                m_moveAway.Invoke(oldAi, new object[] { 0.02f, false });
                yield return null;
                yield return null;
                bool oldGone = oldGo == null || oldNv == null || !oldNv.IsValid();
                check("raidpersist OFF (old): raid creature not persistent and deleted by MoveAwayAndDespawn (fail-first)", !oldPersistent && oldGone,
                    "persistent " + oldPersistent + ", deleted " + oldGone);

                // Rules enabled: the same sequence should leave the raider persistent and alive,
                // and DespawnBlocked should rise.
                TestEnabled = 1;
                int blocked = DespawnBlocked;
                GameObject keptGo = Spawn(prefab, origin + right * 70f, spawned);
                MonsterAI keptAi = keptGo.GetComponent<MonsterAI>();
                ZNetView keptNv = keptGo.GetComponent<ZNetView>();
                keptNv.GetZDO().Persistent = false;
                keptAi.SetEventCreature(true);
                bool keptPersistent = keptNv.GetZDO().Persistent;
                m_moveAway.Invoke(keptAi, new object[] { 0.02f, false });
                yield return null;
                yield return null;
                bool keptAlive = keptGo != null && keptNv != null && keptNv.IsValid();
                check("raidpersist ON: raid creature persistent (saved) and survives the raid end (MoveAwayAndDespawn blocked)",
                    keptPersistent && keptAlive && DespawnBlocked > blocked,
                    "persistent " + keptPersistent + ", alive " + keptAlive + ", despawns blocked +" + (DespawnBlocked - blocked));
                Kill(keptGo);

                // chase off / on
                TestChase = 0;
                GameObject offGo = Spawn(prefab, origin + fwd * 30f, spawned);
                MonsterAI offAi = offGo.GetComponent<MonsterAI>();
                Ranges(offAi, 30f, 20f, 100f);
                offAi.SetEventCreature(true);
                bool offHunt = offAi.HuntPlayer();
                Alert(offAi, true);
                Alert(offAi, false);
                bool offAlerted = offAi.IsAlerted();
                check("raidpersist chase OFF (old): ranges unchanged, no forced hunt without a raid, alert can drop (fail-first)",
                    Is(offAi, 30f, 20f, 100f) && !offHunt && !offAlerted,
                    R(offAi) + ", hunt " + offHunt + ", alerted after SetAlerted(false) " + offAlerted);

                // Chase forced on: marking should give 90, 60, 200 from 30, 20, 100, and a second
                // mark should change nothing.
                TestChase = 1;
                GameObject onGo = Spawn(prefab, origin + fwd * 30f + right * 5f, spawned);
                MonsterAI onAi = onGo.GetComponent<MonsterAI>();
                Ranges(onAi, 30f, 20f, 100f);
                onAi.SetEventCreature(true);
                bool onceOk = Is(onAi, 90f, 60f, 200f);
                string afterMark = R(onAi);
                onAi.SetEventCreature(true);
                bool twiceOk = Is(onAi, 90f, 60f, 200f);
                bool onHunt = onAi.HuntPlayer();
                Alert(onAi, false);
                bool onAlerted = onAi.IsAlerted();
                // After marking, SetHuntPlayer(false), SetAlerted(false) and Flee are all expected
                // to have no effect, and Flee should report false.
                onAi.SetHuntPlayer(false);
                bool huntAfter = onAi.HuntPlayer();
                bool fled = (bool)m_flee.Invoke(onAi, new object[] { 0.02f, origin });
                bool flagsCleared = !onAi.m_fleeIfNotAlerted && !onAi.m_fleeIfHurtWhenTargetCantBeReached && onAi.m_fleeIfLowHealth == 0f && onAi.m_enableHuntPlayer;
                check("raidpersist chase ON: ranges x3 with max chase capped at 200, applied once", onceOk && twiceOk,
                    "after mark " + afterMark + "; after a second mark " + R(onAi) + " (want 90 / 60 / 200)");
                check("raidpersist chase ON: hunts with no raid, SetAlerted(false) / SetHuntPlayer(false) / Flee swallowed, flee flags cleared",
                    onHunt && onAlerted && huntAfter && !fled && flagsCleared,
                    "hunt " + onHunt + ", alerted " + onAlerted + ", hunt after SetHuntPlayer(false) " + huntAfter + ", Flee " + fled + ", flags cleared " + flagsCleared);

                // Clears the private alerted flag, then calls EnforceFightAi as owner and again
                // with the ZDO owned by another session id; only the owned call should re-alert.
                FieldInfo alertedField = AccessTools.Field(typeof(BaseAI), "m_alerted");
                ZNetView onNv = ViewOf(onAi);
                if (alertedField != null && onNv != null && onNv.IsValid())
                {
                    alertedField.SetValue(onAi, false);
                    EnforceFightAi(onAi);
                    bool ownedAlerted = onAi.IsAlerted();
                    long owner = onNv.GetZDO().GetOwner();
                    onNv.GetZDO().SetOwner(424242424242L);
                    alertedField.SetValue(onAi, false);
                    int skips = NotOwnerSkips;
                    EnforceFightAi(onAi);
                    bool otherAlerted = onAi.IsAlerted();
                    // The real owner is restored so the creature can be killed normally.
                    onNv.GetZDO().SetOwner(owner);
                    check("raidpersist chase ON: only the owner alerts a raider (owned: re-alerted; another machine's: left alone)",
                        ownedAlerted && !otherAlerted && NotOwnerSkips > skips,
                        "owned " + ownedAlerted + ", not owned " + otherAlerted + ", skips +" + (NotOwnerSkips - skips));
                }

                // A raider with max chase 0 should come out 90, 60, 0, and an unmarked spawn
                // should keep the prefab's ranges and stay a non-event creature.
                GameObject zeroGo = Spawn(prefab, origin + fwd * 30f - right * 5f, spawned);
                MonsterAI zeroAi = zeroGo.GetComponent<MonsterAI>();
                Ranges(zeroAi, 30f, 20f, 0f);
                zeroAi.SetEventCreature(true);
                MonsterAI prefabAi = prefab.GetComponent<MonsterAI>();
                GameObject wildGo = Spawn(prefab, origin + fwd * 35f, spawned);
                MonsterAI wildAi = wildGo.GetComponent<MonsterAI>();
                bool wildOk = Is(wildAi, prefabAi.m_viewRange, prefabAi.m_alertRange, prefabAi.m_maxChaseDistance) && !wildAi.IsEventCreature();
                check("raidpersist chase ON: max chase 0 (unlimited) stays 0 as in the mod; a wild creature is untouched",
                    Is(zeroAi, 90f, 60f, 0f) && wildOk,
                    "raider with chase 0: " + R(zeroAi) + "; wild: " + R(wildAi) + " (prefab view " + prefabAi.m_viewRange + ")");

                // Simulates a raider loaded from a save: the ZDO flag and the private field are
                // set without SetEventCreature, then AfterAwakeOrMark should give ranges, hunting
                // and persistence.
                GameObject loadGo = Spawn(prefab, origin + fwd * 35f + right * 5f, spawned);
                MonsterAI loadAi = loadGo.GetComponent<MonsterAI>();
                ZNetView loadNv = loadGo.GetComponent<ZNetView>();
                loadNv.GetZDO().Set(ZDOVars.s_eventCreature, true);
                loadNv.GetZDO().Persistent = true;
                f_eventCreature.SetValue(loadAi, true);
                Ranges(loadAi, 30f, 20f, 100f);
                AfterAwakeOrMark(loadAi);
                check("raidpersist a raider kept by Persistent Raids is picked up (load = Awake): chase x3 and hunting",
                    Is(loadAi, 90f, 60f, 200f) && loadAi.HuntPlayer() && loadNv.GetZDO().Persistent,
                    R(loadAi) + ", hunt " + loadAi.HuntPlayer() + ", persistent " + loadNv.GetZDO().Persistent);
                foreach (GameObject go in new[] { offGo, onGo, zeroGo, wildGo, loadGo }) Kill(go);
                yield return null;

                // tameable exemption
                GameObject wolf = ZNetScene.instance.GetPrefab("Wolf");
                if (wolf == null || wolf.GetComponent<MonsterAI>() == null || wolf.GetComponent<Tameable>() == null)
                {
                    skip("raidpersist tameable exemption", "no Wolf prefab with a MonsterAI and a Tameable");
                }
                else
                {
                    // Exemption off: a tameable raider is treated like any other and should be
                    // forced to hunt and hold its alert.
                    TestExempt = 0;
                    GameObject forcedGo = Spawn(wolf, origin + fwd * 30f + right * 15f, spawned);
                    MonsterAI forcedAi = forcedGo.GetComponent<MonsterAI>();
                    Ranges(forcedAi, 30f, 20f, 100f);
                    forcedAi.SetEventCreature(true);
                    bool forced = Is(forcedAi, 90f, 60f, 200f) && forcedAi.HuntPlayer();
                    Alert(forcedAi, false);
                    bool forcedAlerted = forcedAi.IsAlerted();
                    check("raidpersist exemption OFF: a raid wolf is forced to hunt and cannot drop its alert (fail-first)", forced && forcedAlerted,
                        R(forcedAi) + ", hunt " + forcedAi.HuntPlayer() + ", alerted after SetAlerted(false) " + forcedAlerted);

                    // Exemption on: the tameable raider keeps its ranges and its own alert and
                    // hunt state, but is still made persistent.
                    TestExempt = 1;
                    GameObject tameGo = Spawn(wolf, origin + fwd * 30f + right * 20f, spawned);
                    MonsterAI tameAi = tameGo.GetComponent<MonsterAI>();
                    ZNetView tameNv = tameGo.GetComponent<ZNetView>();
                    tameNv.GetZDO().Persistent = false;
                    Ranges(tameAi, 30f, 20f, 100f);
                    tameAi.SetEventCreature(true);
                    bool tameHunt = tameAi.HuntPlayer();
                    Alert(tameAi, true);
                    Alert(tameAi, false);
                    bool tameAlerted = tameAi.IsAlerted();
                    check("raidpersist exemption ON: a raid wolf keeps its ranges, is not forced to hunt, can drop its alert, and is still saved",
                        Is(tameAi, 30f, 20f, 100f) && !tameHunt && !tameAlerted && tameNv.GetZDO().Persistent,
                        R(tameAi) + ", hunt " + tameHunt + ", alerted after SetAlerted(false) " + tameAlerted + ", persistent " + tameNv.GetZDO().Persistent);

                    // A raider of the test prefab is the control: with the exemption on it should
                    // still hunt, unless that prefab is tameable too.
                    GameObject controlGo = Spawn(prefab, origin + fwd * 35f + right * 15f, spawned);
                    MonsterAI controlAi = controlGo.GetComponent<MonsterAI>();
                    if (controlGo.GetComponent<Tameable>() != null)
                        skip("raidpersist exemption control", prefab.name + " can be tamed");
                    else
                    {
                        controlAi.SetEventCreature(true);
                        check("raidpersist exemption ON: a raider that cannot be tamed still hunts", controlAi.HuntPlayer(),
                            prefab.name + ", hunt " + controlAi.HuntPlayer());
                    }
                    TestExempt = -1;
                    foreach (GameObject go in new[] { forcedGo, tameGo, controlGo }) Kill(go);
                    yield return null;
                }

                // late chase
                TestEnabled = 0;
                GameObject lateGo = Spawn(prefab, origin + fwd * 30f + right * 10f, spawned);
                MonsterAI late = lateGo.GetComponent<MonsterAI>();
                Ranges(late, 30f, 20f, 100f);
                late.SetEventCreature(true);
                bool inactiveKept = Is(late, 30f, 20f, 100f);
                TestEnabled = 1;
                LateChase = false;
                int lateApplied = LateChaseApplied;
                yield return new WaitForSecondsRealtime(1f);
                bool lateOff = Is(late, 30f, 20f, 100f);
                string lateOffRanges = R(late);
                LateChase = true;
                IEnumerator wait = Until(() => Is(late, 90f, 60f, 200f), 3f);
                while (wait.MoveNext()) yield return wait.Current;
                bool lateOn = Is(late, 90f, 60f, 200f);
                string lateOnRanges = R(late);
                yield return new WaitForSecondsRealtime(1f);
                bool lateOnce = Is(late, 90f, 60f, 200f) && LateChaseApplied - lateApplied == 1;
                check("raidpersist late chase: a raider made while the rules were inactive gets x3 once they are active (old: never), applied once",
                    inactiveKept && lateOff && lateOn && lateOnce,
                    "rules inactive at its mark: " + inactiveKept + "; rules active, late call off (fail-first): " + lateOffRanges
                    + " (want 30 / 20 / 100); late call on: " + lateOnRanges + " (want 90 / 60 / 200); 1 s later " + R(late)
                    + ", late applies +" + (LateChaseApplied - lateApplied) + " (want 1)");
                Kill(lateGo);
                yield return null;

                // cap
                List<GameObject> capped = new List<GameObject>();
                // Five raiders at 20, 35, 50, 65 and 80 m along one axis; the filter limits
                // counting to their ZDO ids and the cap is set to 3.
                HashSet<ZDOID> ids = new HashSet<ZDOID>();
                for (int i = 0; i < 5; i++)
                {
                    GameObject go = Spawn(prefab, origin + right * (20f + 15f * i) + fwd * 10f, spawned);
                    go.GetComponent<MonsterAI>().SetEventCreature(true);
                    capped.Add(go);
                    ids.Add(go.GetComponent<ZNetView>().GetZDO().m_uid);
                }
                TestCapFilter = z => ids.Contains(z.m_uid);
                TestCapMax = 3f;
                List<GameObject> byDist = new List<GameObject>(capped);
                Vector3 here = player.transform.position;
                // Sorted farthest first from the player, matching EnforceCap's order, so the first
                // two entries are the ones expected to be removed.
                byDist.Sort((a, b) => (b.GetComponent<ZNetView>().GetZDO().GetPosition() - here).sqrMagnitude
                    .CompareTo((a.GetComponent<ZNetView>().GetZDO().GetPosition() - here).sqrMagnitude));
                // Cap off must remove none; cap forced on must remove exactly the two farthest,
                // then up to 4 s are allowed for the objects to disappear.
                TestCap = 0;
                int removedOff = EnforceCap();
                TestCap = 1;
                int removedOn = EnforceCap();
                wait = Until(() => byDist[0] == null && byDist[1] == null, 4f);
                while (wait.MoveNext()) yield return wait.Current;
                int alive = 0;
                foreach (GameObject go in capped)
                    if (go != null) alive++;
                check("raidpersist cap OFF (old): 5 raid creatures over a cap of 3 - none removed (fail-first)", removedOff == 0, "removed " + removedOff);
                check("raidpersist cap ON: the 2 farthest of 5 removed, the 3 nearest kept",
                    removedOn == 2 && byDist[0] == null && byDist[1] == null && alive == 3,
                    "removed " + removedOn + ", farthest gone " + (byDist[0] == null) + "/" + (byDist[1] == null) + ", alive " + alive);

                // timeout
                if (template == null)
                {
                    skip("raidpersist timeout", "no raid in RandEventSystem.m_events to copy");
                }
                else
                {
                    RandomEvent raidA = TestRaid(template, "ZalneNexPersistRaidA");
                    RandomEvent raidB = TestRaid(template, "ZalneNexPersistRaidB");
                    rs.m_events.Add(raidA);
                    rs.m_events.Add(raidB);
                    testRaids.Add(raidA);
                    testRaids.Add(raidB);
                    // Only the two test raids pass the RaidSpread gate, with two raids allowed at
                    // once at least 300 m apart; the positions 1000 and 1400 m out keep them 400 m
                    // apart.
                    HashSet<string> allowed = new HashSet<string>(StringComparer.Ordinal) { raidA.m_name, raidB.m_name };
                    RaidSpread.TestGate = n => n != null && allowed.Contains(n);
                    RaidSpread.TestMulti = 1;
                    RaidSpread.TestMinDistance = 300f;
                    RaidSpread.TestMax = 2;
                    Vector3 posA = origin + right * 1000f;
                    Vector3 posB = origin + right * 1400f;
                    // A no-players limit of 0.05 min, 3 s, with the running-time limit off.
                    TestNoPlayersMin = 0.05f;
                    TestMaxMin = 0f;
                    RandomEvent inArea = null;
                    // With inArea null every raid counts as occupied; otherwise only that raid
                    // does.
                    TestInArea = r => inArea == null || r == inArea;
                    // Legacy end: raid A has nobody inside and times out, and the ResetRandomEvent
                    // end should take raid B with it.
                    TestLegacyEnd = true;
                    inArea = null;
                    rs.SetRandomEventByName(raidA.m_name, posA);
                    rs.SetRandomEventByName(raidB.m_name, posB);
                    yield return new WaitForSecondsRealtime(0.5f);
                    int runningAtStart = Running(rs).Count;
                    inArea = FindRun(rs, raidB.m_name);
                    wait = Until(() => Running(rs).Count == 0, 10f);
                    while (wait.MoveNext()) yield return wait.Current;
                    check("raidpersist timeout the mod's way (ResetRandomEvent): A times out and B ends with it (fail-first)",
                        runningAtStart == 2 && Running(rs).Count == 0, "running at start " + runningAtStart + ", now " + Names(rs));

                    // Normal end: with only the parked raid occupied, the slot raid should time
                    // out alone and TimedOut should rise by one.
                    TestLegacyEnd = false;
                    inArea = null;
                    rs.SetRandomEventByName(raidA.m_name, posA);
                    rs.SetRandomEventByName(raidB.m_name, posB);
                    yield return new WaitForSecondsRealtime(1f);
                    RandomEvent slot = RaidSpread.SlotRaid(rs);
                    RandomEvent parked = null;
                    foreach (RandomEvent r in Running(rs))
                        if (r != slot) parked = r;
                    string before = Names(rs);
                    inArea = parked;
                    int timedOut = TimedOut;
                    wait = Until(() => !Running(rs).Contains(slot), 10f);
                    while (wait.MoveNext()) yield return wait.Current;
                    List<RandomEvent> left = Running(rs);
                    check("raidpersist timeout: the slot raid with nobody in it ends ALONE, the parked raid goes on",
                        slot != null && parked != null && left.Count == 1 && left.Contains(parked) && TimedOut == timedOut + 1,
                        "before " + before + ", after " + Names(rs) + ", timed out +" + (TimedOut - timedOut));

                    // Restarts the ended raid; with only the slot raid occupied, the parked raid
                    // should time out alone and RaidSpread.EndedExtra should rise by one.
                    inArea = null;
                    string again = slot != null ? slot.m_name : raidA.m_name;
                    rs.SetRandomEventByName(again, again == raidA.m_name ? posA : posB);
                    yield return new WaitForSecondsRealtime(1f);
                    RandomEvent slot2 = RaidSpread.SlotRaid(rs);
                    RandomEvent parked2 = null;
                    foreach (RandomEvent r in Running(rs))
                        if (r != slot2) parked2 = r;
                    string before2 = Names(rs);
                    inArea = slot2;
                    int endedExtra = RaidSpread.EndedExtra;
                    wait = Until(() => !Running(rs).Contains(parked2), 10f);
                    while (wait.MoveNext()) yield return wait.Current;
                    List<RandomEvent> left2 = Running(rs);
                    check("raidpersist timeout: a PARKED raid with nobody in it times out alone, the slot raid goes on",
                        slot2 != null && parked2 != null && left2.Count == 1 && left2.Contains(slot2) && RaidSpread.EndedExtra == endedExtra + 1,
                        "before " + before2 + ", after " + Names(rs) + ", parked ends +" + (RaidSpread.EndedExtra - endedExtra));

                    // Every raid occupied with a running limit of 0.05 min: each should end within
                    // 8 s through the running-time limit alone.
                    inArea = null;
                    TestMaxMin = 0.05f;
                    wait = Until(() => Running(rs).Count == 0, 8f);
                    while (wait.MoveNext()) yield return wait.Current;
                    check("raidpersist timeout: the running-time limit ends a raid with players in it", Running(rs).Count == 0, "now " + Names(rs));

                    TestMaxMin = 0f;
                    // With the plugin marked present, RulesActive fails, so a raid past the 3 s
                    // limit should still be running 5 s later.
                    TestPrPresent = 1;
                    TestMaxMin = 0.05f;
                    rs.SetRandomEventByName(raidA.m_name, posA);
                    yield return new WaitForSecondsRealtime(5f);
                    bool stillRunning = FindRun(rs, raidA.m_name) != null;
                    TestMaxMin = 0f;
                    TestPrPresent = 0;
                    check("raidpersist Persistent Raids loaded: our timeout stands down (raid not ended after the limit)", stillRunning, "now " + Names(rs));
                    rs.ResetRandomEvent();
                }

                // Persistent Raids loaded: everything stands down
                TestPrPresent = 1;
                GameObject prGo = Spawn(prefab, origin + right * 70f + fwd * 20f, spawned);
                MonsterAI prAi = prGo.GetComponent<MonsterAI>();
                ZNetView prNv = prGo.GetComponent<ZNetView>();
                prNv.GetZDO().Persistent = false;
                Ranges(prAi, 30f, 20f, 100f);
                prAi.SetEventCreature(true);
                bool prPersistent = prNv.GetZDO().Persistent;
                bool prRanges = Is(prAi, 30f, 20f, 100f);
                bool prHunt = prAi.HuntPlayer();
                HashSet<ZDOID> prIds = new HashSet<ZDOID> { prNv.GetZDO().m_uid };
                TestCapFilter = z => prIds.Contains(z.m_uid);
                TestCapMax = 0f;
                TestCap = 1;
                int prRemoved = EnforceCap();
                bool rulesWith = RulesActive();
                TestPrPresent = 0;
                bool rulesWithout = RulesActive();
                check("raidpersist Persistent Raids loaded: everything stands down (not persistent, ranges vanilla, no forced hunt, no cap), back when it is gone",
                    !prPersistent && prRanges && !prHunt && prRemoved == 0 && !rulesWith && rulesWithout,
                    "persistent " + prPersistent + ", " + R(prAi) + ", hunt " + prHunt + ", cap removed " + prRemoved
                    + ", rules with mod " + rulesWith + " / without " + rulesWithout);
            }
            finally
            {
                // Every override is cleared, events ended, test raids removed, the event chance
                // restored and all spawned objects killed, even when a check stops the test early.
                TestEnabled = -1;
                TestChase = -1;
                TestCap = -1;
                TestPrPresent = -1;
                TestExempt = -1;
                LateChase = true;
                TestCapMax = -1f;
                TestNoPlayersMin = -1f;
                TestMaxMin = -1f;
                TestCapFilter = null;
                TestInArea = null;
                TestLegacyEnd = false;
                // A failing reset is only logged, so the rest of the cleanup still runs.
                try { rs.ResetRandomEvent(); }
                catch (Exception e) { log("raidpersist cleanup: " + e.Message); }
                foreach (RandomEvent r in testRaids) rs.m_events.Remove(r);
                RaidSpread.TestGate = null;
                RaidSpread.TestMulti = -1;
                RaidSpread.TestMinDistance = -1f;
                RaidSpread.TestMax = -1;
                rs.m_eventChance = oldChance;
                foreach (GameObject go in spawned) Kill(go);
                // Releases the forced setting taken at the start of the test.
                SeasonsLookOnly.ForceForTest(-1);
            }
        }
    }

    // Marks a raid creature whose ranges were already multiplied, so they are multiplied once.
    internal sealed class RaidPersistChased : MonoBehaviour { }
}
