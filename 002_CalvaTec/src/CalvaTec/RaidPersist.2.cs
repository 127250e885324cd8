/*
 * Applies raid-persistence rules to event creatures and runs the server-side raid housekeeping,
 * together with a coroutine that exercises both. Settings come from the raid_persist section
 * through BalanceExtra at most every two seconds, and most gates (Enabled, Chase, CapOn, the cap
 * count and the timeout minutes) let a Test* toggle replace the setting. Per-creature entry points
 * such as AfterAwakeOrMark, ApplyLateChase, KeepInDay and ShouldKeepHunt are called from outside,
 * and they act on raid creatures only while RulesActive holds. ServerTick drives the timeout pass
 * over running raids and the periodic cap sweep over all ZDOs, each in its own guard so one
 * failure leaves the other running. Run sets the Test* toggles, spawns creatures and copies of
 * raids, reports outcomes through the supplied delegates and restores every toggle in its finally
 * block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using PrireTo;
using ZalneNexStardew;
using GarnoTia;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // Raid persistence: raid creatures are marked persistent, hunt with multiplied ranges and keep
    // fighting; a periodic sweep caps their number (farthest first) and raids time out after a
    // maximum running time or when nobody is in their circle.  Everything stands down while
    // Persistent Raids is loaded.
    internal static class RaidPersist
    {
        /// <summary>
        /// Section name handed to every BalanceExtra lookup in Read.
        /// </summary>
        private const string Sec = "raid_persist";

        /// <summary>
        /// Unscaled time before which Read returns without re-reading; -1 makes the very first call
        /// read.
        /// </summary>
        private static float s_nextRead = -1f;
        /// <summary>
        /// Cached settings: Read assigns every one of these fields on its first call, so these
        /// initial values only show before that.
        /// </summary>
        private static bool s_enabled = true;
        private static bool s_online = true;
        private static bool s_monsters = true;
        private static bool s_bosses = true;
        private static bool s_night = true;
        private static bool s_survive = false;
        private static bool s_chase = true;
        private static bool s_cap = true;
        private static bool s_logCap = true;
        /// <summary>
        /// Chase multiplier, kept at 1 or more by Read.
        /// </summary>
        private static float s_mult = 3f;
        /// <summary>
        /// Upper bound on the multiplied chase distance; 0 or less leaves the chase uncapped.
        /// </summary>
        private static float s_maxChase = 200f;
        /// <summary>
        /// Minutes between cap sweeps; TickCap turns this into seconds, and 0 or less stops the
        /// sweeps.
        /// </summary>
        private static float s_capInterval = 2f;
        /// <summary>
        /// Minutes with nobody in a raid's circle before it is ended; 0 or less turns this limit
        /// off.
        /// </summary>
        private static float s_noPlayers = 25f;
        /// <summary>
        /// Longest running time of a raid in minutes; 0 or less turns this limit off.
        /// </summary>
        private static float s_maxRaid = 90f;
        private static int s_capMax = 60;
        /// <summary>
        /// Only 0 is tested: 0 logs a cap hit without removing anything, any other value removes.
        /// </summary>
        private static int s_capBehavior = 2;

        // Test toggles: -1 = settings, 0 = original behaviour, 1 = the mod's way.
        // Only the verify press sets them.
        internal static int TestEnabled = -1;
        /// <summary>
        /// TestChase 0 also forces Survive off, so chase and survive both fall back to the plain
        /// behaviour.
        /// </summary>
        internal static int TestChase = -1;
        internal static int TestCap = -1;
        /// <summary>
        /// Overrides PrPresent entirely, ahead of the cached s_pr detection.
        /// </summary>
        internal static int TestPrPresent = -1;
        /// <summary>
        /// Cap count override, truncated to int; a negative value defers to cap_max.
        /// </summary>
        internal static float TestCapMax = -1f;
        /// <summary>
        /// Minute overrides for the two timeouts; a negative value defers to the setting, 0 turns
        /// that limit off.
        /// </summary>
        internal static float TestNoPlayersMin = -1f;
        internal static float TestMaxMin = -1f;
        /// <summary>
        /// When set, EnforceCap counts only ZDOs this filter accepts, so a check can confine a
        /// sweep to its own creatures.
        /// </summary>
        internal static Func<ZDO, bool> TestCapFilter;
        /// <summary>
        /// When set, replaces the character scan in InArea.
        /// </summary>
        internal static Func<RandomEvent, bool> TestInArea;

        /// <summary>
        /// Running counters; Run reads several of them before and after a step and checks the
        /// difference.
        /// </summary>
        internal static int Persisted;
        internal static int DespawnBlocked;
        internal static int ChaseApplied;
        internal static int CapSweeps;
        internal static int CapRemoved;
        internal static int CapBlocked;
        internal static int TimedOut;
        internal static int PrStandDowns;
        internal static int LateChaseApplied;

        /// <summary>
        /// Cached plugin detection: -1 not decided yet, 0 absent, 1 loaded.
        /// </summary>
        private static int s_pr = -1;

        /// <summary>
        /// Reflection handles on non-public game members; each is null if the member is not found,
        /// which the accessors tolerate and Run reports as a setup failure.
        /// </summary>
        private static readonly FieldInfo f_character = AccessTools.Field(typeof(BaseAI), "m_character");
        private static readonly FieldInfo f_nview = AccessTools.Field(typeof(BaseAI), "m_nview");
        private static readonly MethodInfo m_setAlerted = AccessTools.Method(typeof(BaseAI), "SetAlerted", new Type[] { typeof(bool) });
        /// <summary>
        /// ZDOMan's private dictionary of ZDOs by id, walked by EnforceCap.
        /// </summary>
        private static readonly FieldInfo f_objects = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
        private static readonly MethodInfo m_moveAway = AccessTools.Method(typeof(BaseAI), "MoveAwayAndDespawn", new Type[] { typeof(float), typeof(bool) });
        private static readonly MethodInfo m_flee = AccessTools.Method(typeof(BaseAI), "Flee", new Type[] { typeof(float), typeof(Vector3) });
        /// <summary>
        /// Written directly by Run to make a creature look like a raid creature loaded from a save.
        /// </summary>
        private static readonly FieldInfo f_eventCreature = AccessTools.Field(typeof(MonsterAI), "m_eventCreature");

        private static void Read()
        {
            // Throttles reads to one every 2 seconds of unscaled time, so the many property calls
            // per frame cost a time compare.
            if (Time.unscaledTime < s_nextRead)
            {
                return;
            }
            s_nextRead = Time.unscaledTime + 2f;
            // The third argument is the default given to BalanceExtra for each key.
            s_enabled = BalanceExtra.Flag(Sec, "enabled", true);
            s_online = BalanceExtra.Flag(Sec, "only_while_players_online", true);
            s_monsters = BalanceExtra.Flag(Sec, "never_despawn_monsters", true);
            s_bosses = BalanceExtra.Flag(Sec, "never_despawn_bosses", true);
            s_night = BalanceExtra.Flag(Sec, "never_despawn_night_monsters", true);
            s_survive = BalanceExtra.Flag(Sec, "survive_raid_end", false);
            s_chase = BalanceExtra.Flag(Sec, "chase", true);
            // Clamped to at least 1 so the chase can never shrink ranges; a setting of 0.5 becomes
            // 1.
            s_mult = Mathf.Max(1f, BalanceExtra.Num(Sec, "chase_range_mult", 3f));
            s_maxChase = BalanceExtra.Num(Sec, "max_chase_distance", 200f);
            s_cap = BalanceExtra.Flag(Sec, "cap", true);
            // Truncated then clamped at 0: 59.9 gives 59, and -3.7 gives -3 and then 0.
            s_capMax = Mathf.Max(0, (int)BalanceExtra.Num(Sec, "cap_max", 100f));
            s_capBehavior = (int)BalanceExtra.Num(Sec, "cap_behavior", 2f);
            s_capInterval = BalanceExtra.Num(Sec, "cap_interval", 2f);
            s_logCap = BalanceExtra.Flag(Sec, "log_cap", true);
            s_noPlayers = BalanceExtra.Num(Sec, "timeout_no_players", 25f);
            s_maxRaid = BalanceExtra.Num(Sec, "timeout_max", 90f);
        }

        /// <summary>
        /// Each property calls Read first; a Test value of 0 or more replaces the setting, with 1
        /// meaning on and 0 off.
        /// </summary>
        private static bool Enabled { get { Read(); return TestEnabled < 0 ? s_enabled : TestEnabled == 1; } }
        private static bool Chase { get { Read(); return TestChase < 0 ? s_chase : TestChase == 1; } }
        /// <summary>
        /// TestChase 1 keeps survive_raid_end as set; only TestChase 0 overrides it.
        /// </summary>
        private static bool Survive { get { Read(); return TestChase == 0 ? false : s_survive; } }
        private static bool CapOn { get { Read(); return TestCap < 0 ? s_cap : TestCap == 1; } }
        /// <summary>
        /// A plain switch, not a setting; Run turns it off for one step to show that the late chase
        /// is what multiplies the ranges.
        /// </summary>
        internal static bool LateChase = true;
        /// <summary>
        /// Has no test override; always the never_despawn_night_monsters setting.
        /// </summary>
        internal static bool NightMonstersKept { get { Read(); return s_night; } }
        /// <summary>
        /// TestCap 1 forces 2 so a forced-on sweep really removes creatures.
        /// </summary>
        private static int CapBehavior { get { Read(); return TestCap == 1 ? 2 : s_capBehavior; } }
        private static int CapMax { get { Read(); return TestCapMax >= 0f ? (int)TestCapMax : s_capMax; } }
        private static float NoPlayersMin { get { Read(); return TestNoPlayersMin >= 0f ? TestNoPlayersMin : s_noPlayers; } }
        private static float MaxMin { get { Read(); return TestMaxMin >= 0f ? TestMaxMin : s_maxRaid; } }

        internal const string PrGuid = "examplemodder.persistentraids";

        /// <summary>
        /// True while the plugin with GUID PrGuid is loaded; every rule in this class stands down
        /// then.
        /// </summary>
        internal static bool PrPresent
        {
            get
            {
                if (TestPrPresent >= 0)
                {
                    return TestPrPresent == 1;
                }
                // Once decided, the cached answer is returned without asking the chainloader
                // again.
                if (s_pr >= 0)
                {
                    return s_pr == 1;
                }
                PluginInfo info;
                bool loaded = Chainloader.PluginInfos.TryGetValue(PrGuid, out info) && info != null && info.Instance != null;
                // Before a world exists an absent plugin is not cached, so detection repeats until
                // ZNet is up; a loaded plugin is cached at once.
                if (!loaded && ZNet.instance == null)
                {
                    return false;
                }
                s_pr = loaded ? 1 : 0;
                if (loaded)
                {
                    // Logged a single time per run, because s_pr answers every later call.
                    Debug.LogWarning("[ZalneNex] Persistent Raids still installed - ZalneNex raid persistence off; remove the old mod (examplemodder-PersistentRaids).");
                }
                return loaded;
            }
        }

        /// <summary>
        /// True when someone can be raided: on a server a connected peer or the host's own player,
        /// on a client only the local player; false with no ZNet.
        /// </summary>
        private static bool PlayersOnline()
        {
            if (ZNet.instance == null)
            {
                return false;
            }
            if (ZNet.instance.IsServer())
            {
                return ZNet.instance.GetPeers().Count > 0 || Player.m_localPlayer != null;
            }
            return Player.m_localPlayer != null;
        }

        /// <summary>
        /// The shared gate for every rule: enabled, the other plugin absent, and, when
        /// only_while_players_online is set, players online.
        /// </summary>
        internal static bool RulesActive()
        {
            if (!Enabled)
            {
                return false;
            }
            if (PrPresent)
            {
                // Counts each call that stands down, so it keeps growing with every check while
                // that plugin is loaded.
                PrStandDowns++;
                return false;
            }
            if (s_online && !PlayersOnline())
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads BaseAI's private character field; null when the AI or the handle is null or the
        /// value is not a Character.
        /// </summary>
        internal static Character CharacterOf(BaseAI ai)
        {
            return ai != null && f_character != null ? f_character.GetValue(ai) as Character : null;
        }

        /// <summary>
        /// Same pattern for the AI's ZNetView.
        /// </summary>
        internal static ZNetView ViewOf(BaseAI ai)
        {
            return ai != null && f_nview != null ? f_nview.GetValue(ai) as ZNetView : null;
        }

        /// <summary>
        /// Any non-null creature that is not a player.
        /// </summary>
        private static bool Passes(Character ch)
        {
            return ch != null && !ch.IsPlayer();
        }

        /// <summary>
        /// A non-player whose faction is neither Players nor Dverger.
        /// </summary>
        private static bool IsEnemy(Character ch)
        {
            if (ch == null || ch.IsPlayer())
            {
                return false;
            }
            Character.Faction f = ch.GetFaction();
            return f != Character.Faction.Players && f != Character.Faction.Dverger;
        }

        /// <summary>
        /// A raid creature here has a valid view, the event-creature mark and a RaidAI mode other
        /// than 2 or -1.
        /// </summary>
        private static bool IsRaidCreature(MonsterAI m, ZNetView nv)
        {
            if (m == null || nv == null || !nv.IsValid() || !m.IsEventCreature())
            {
                return false;
            }
            int mode = RaidAI.Mode(m);
            return mode != 2 && mode != -1;
        }

        // A raid creature not yet marked persistent gets the persistence mark here.
        internal static void LatePersist(MonsterAI m, ZNetView nv)
        {
            // Without a valid view there is no ZDO to mark.
            if (nv == null || !nv.IsValid())
            {
                return;
            }
            ZDO mz = nv.GetZDO();
            // Already persistent means nothing to do; otherwise ApplyPersistence runs its full
            // ShouldPersist checks.
            if (mz == null || mz.Persistent)
            {
                return;
            }
            ApplyPersistence(m);
        }

        // Keeps a raid creature's day despawn off while the rules hold.
        internal static bool KeepInDay(MonsterAI m, Character ch, ZNetView nv)
        {
            // Read is needed because s_night is read as a field, not through a property.
            Read();
            if (!s_night || !Passes(ch) || !IsRaidCreature(m, nv))
            {
                return false;
            }
            return RulesActive();
        }

        /// <summary>
        /// Whether a creature's ZDO should be made persistent: non-player enemies only, then the
        /// role setting, then the shared rules.
        /// </summary>
        internal static bool ShouldPersist(Character ch, MonsterAI m, ZNetView nv)
        {
            if (!Passes(ch) || !IsEnemy(ch))
            {
                return false;
            }
            Read();
            // Precedence makes this IsBoss ? s_bosses : (s_monsters && IsRaidCreature), so a boss
            // needs only never_despawn_bosses and no raid mark.
            bool role = ch.IsBoss() ? s_bosses : s_monsters && IsRaidCreature(m, nv);
            return role && RulesActive();
        }

        /// <summary>
        /// Only MonsterAI raid creatures qualify, only when chase or survive is on, and only while
        /// the rules hold.
        /// </summary>
        internal static bool ShouldKeepHunt(BaseAI ai, Character ch, ZNetView nv)
        {
            MonsterAI m = ai as MonsterAI;
            if (m == null || !Passes(ch) || !IsRaidCreature(m, nv))
            {
                return false;
            }
            if (!Chase && !Survive)
            {
                return false;
            }
            return RulesActive();
        }

        // Keeps a raid creature fighting: no fleeing, hunting players and alerted.
        internal static void EnforceFightAi(MonsterAI m)
        {
            if (m == null)
            {
                return;
            }
            m.m_fleeIfNotAlerted = false;
            m.m_fleeIfHurtWhenTargetCantBeReached = false;
            m.m_fleeIfLowHealth = 0f;
            m.m_enableHuntPlayer = true;
            m.SetHuntPlayer(true);
            // SetAlerted is invoked only when not yet alerted, and skipped when the reflection
            // handle is null.
            if (!m.IsAlerted() && m_setAlerted != null)
            {
                m_setAlerted.Invoke(m, new object[] { true });
            }
        }

        // For a raid creature while the rules hold: enforces the fight AI and, with chase on,
        // multiplies its chase, view and alert ranges once, capping the chase at max_chase_distance
        // (0 = no cap).
        internal static void ApplyRaidChase(MonsterAI m)
        {
            if (m == null)
            {
                return;
            }
            ZNetView nv = ViewOf(m);
            if (!IsRaidCreature(m, nv) || !Passes(CharacterOf(m)))
            {
                return;
            }
            // With survive on and chase off, the creature still gets the fight AI below but keeps
            // its ranges.
            if (!Chase && !Survive)
            {
                return;
            }
            if (!RulesActive())
            {
                return;
            }
            EnforceFightAi(m);
            // Chase off stops here, after the fight AI was applied.
            if (!Chase)
            {
                return;
            }
            MultiplyRanges(m);
        }

        /// <summary>
        /// Multiplies view, alert and chase ranges once per GameObject and returns true only on
        /// that first call.
        /// </summary>
        private static bool MultiplyRanges(MonsterAI m)
        {
            // The RaidPersistChased marker stays on the GameObject, so a second mark, an Awake
            // pass or a late call cannot stack the multiplier.
            if (m.GetComponent<RaidPersistChased>() != null)
            {
                return false;
            }
            m.gameObject.AddComponent<RaidPersistChased>();
            // TestChase 1 ignores the settings so checks can expect fixed numbers.
            float mult = TestChase == 1 ? 3f : s_mult;
            m.m_maxChaseDistance *= mult;
            m.m_viewRange *= mult;
            m.m_alertRange *= mult;
            float max = TestChase == 1 ? 200f : s_maxChase;
            // Example: view 30, alert 20, chase 100 at x3 give 90, 60 and 300, and the 200 cap
            // brings the chase to 200; a chase of 0 stays 0.
            if (max > 0f)
            {
                m.m_maxChaseDistance = Mathf.Min(m.m_maxChaseDistance, max);
            }
            ChaseApplied++;
            return true;
        }

        // A late chase for a creature whose ranges were not multiplied at its mark; applied once.
        internal static void ApplyLateChase(MonsterAI m)
        {
            // Checks only LateChase and Chase; the raid-creature and rule checks are left to the
            // caller.
            if (!LateChase || m == null || !Chase)
            {
                return;
            }
            // Counted only when MultiplyRanges really applied, so a creature chased at its mark
            // adds nothing here.
            if (MultiplyRanges(m))
            {
                LateChaseApplied++;
            }
        }

        /// <summary>
        /// Marks the creature's ZDO persistent when ShouldPersist agrees; the ZDO is what keeps the
        /// creature across saves.
        /// </summary>
        internal static void ApplyPersistence(MonsterAI m)
        {
            if (m == null)
            {
                return;
            }
            Character ch = CharacterOf(m);
            ZNetView nv = ViewOf(m);
            if (ch == null || nv == null || !nv.IsValid() || !ShouldPersist(ch, m, nv))
            {
                return;
            }
            ZDO z = nv.GetZDO();
            // Counts only the change from not persistent to persistent, so repeated calls do not
            // inflate Persisted.
            if (z != null && !z.Persistent)
            {
                z.Persistent = true;
                Persisted++;
            }
        }

        /// <summary>
        /// Chase and fight AI first, then persistence; each re-checks the rules on its own, so
        /// either can apply without the other.
        /// </summary>
        internal static void AfterAwakeOrMark(MonsterAI m)
        {
            ApplyRaidChase(m);
            ApplyPersistence(m);
        }

        /// <summary>
        /// Per prefab hash: whether a ZDO of that prefab is counted by the cap sweep.
        /// </summary>
        private static readonly Dictionary<int, bool> s_countable = new Dictionary<int, bool>();

        private static bool IsCountable(int prefab)
        {
            bool cached;
            if (s_countable.TryGetValue(prefab, out cached))
            {
                return cached;
            }
            // Not cached when the scene is missing, so the prefab is looked up again once it
            // exists.
            if (ZNetScene.instance == null)
            {
                return false;
            }
            GameObject go = ZNetScene.instance.GetPrefab(prefab);
            cached = false;
            if (go != null && go.GetComponent<MonsterAI>() != null)
            {
                Character c = go.GetComponent<Character>();
                // Counted only for MonsterAI prefabs whose Character is not a boss and not a
                // player.
                cached = c != null && !c.m_boss && Passes(c);
            }
            s_countable[prefab] = cached;
            return cached;
        }

        /// <summary>
        /// Positions of ready peers plus the local player, used to rank raid creatures by distance.
        /// </summary>
        private static List<Vector3> PlayerPositions()
        {
            List<Vector3> list = new List<Vector3>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer != null && peer.IsReady())
                {
                    list.Add(peer.m_refPos);
                }
            }
            if (Player.m_localPlayer != null)
            {
                list.Add(Player.m_localPlayer.transform.position);
            }
            return list;
        }

        /// <summary>
        /// Squared distance to the nearest position; with an empty list every creature gets
        /// float.MaxValue.
        /// </summary>
        private static float NearestSqr(Vector3 pos, List<Vector3> players)
        {
            float best = float.MaxValue;
            foreach (Vector3 p in players)
            {
                float d = (p - pos).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                }
            }
            return best;
        }

        /// <summary>
        /// Game time of the next sweep; starting at 60 keeps the first sweep out of the first
        /// minute of game time.
        /// </summary>
        private static float s_nextCap = 60f;

        /// <summary>
        /// Server-only sweep: collects raid creatures from all ZDOs, and when there are more than
        /// the cap removes the surplus farthest from players first; returns how many were
        /// destroyed.
        /// </summary>
        internal static int EnforceCap()
        {
            if (!Enabled || !CapOn || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || f_objects == null)
            {
                return 0;
            }
            // Stands down while the other plugin is loaded, counted like RulesActive.
            if (PrPresent)
            {
                PrStandDowns++;
                return 0;
            }
            Dictionary<ZDOID, ZDO> objects = f_objects.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO>;
            if (objects == null)
            {
                return 0;
            }
            CapSweeps++;
            List<ZDO> list = new List<ZDO>();
            foreach (ZDO z in objects.Values)
            {
                // Kept: countable prefabs with the event-creature flag, not tamed, and a RaidAI
                // mode other than 2.
                if (z == null || !IsCountable(z.GetPrefab()) || !z.GetBool(ZDOVars.s_eventCreature, false) || z.GetBool(ZDOVars.s_tamed, false) || z.GetInt(RaidAI.ModeHash, 0) == 2)
                {
                    continue;
                }
                if (TestCapFilter != null && !TestCapFilter(z))
                {
                    continue;
                }
                list.Add(z);
            }
            int max = CapMax;
            // At or under the cap nothing is removed or logged.
            if (list.Count <= max)
            {
                return 0;
            }
            List<Vector3> players = PlayerPositions();
            Dictionary<ZDO, float> dist = new Dictionary<ZDO, float>();
            foreach (ZDO z in list)
            {
                dist[z] = NearestSqr(z.GetPosition(), players);
            }
            // Sorted descending by squared distance, so index 0 is the farthest; squaring keeps
            // the same order without a root, and List.Sort leaves ties in no fixed order.
            list.Sort(delegate (ZDO a, ZDO b) { return dist[b].CompareTo(dist[a]); });
            // Example: 5 creatures with a cap of 3 give over = 2, so indexes 0 and 1, the two
            // farthest, go.
            int over = list.Count - max;
            if (s_logCap)
            {
                Debug.Log("[ZalneNex] raid persistence: raid creature cap hit - " + list.Count + " raid creatures on the server (cap " + max + ").");
            }
            // Behaviour 0 still logs the cap hit above but removes nothing.
            if (CapBehavior == 0)
            {
                return 0;
            }
            long session = ZDOMan.GetSessionID();
            int removed = 0;
            for (int i = 0; i < over && i < list.Count; i++)
            {
                // Claims ownership for this session first so the destroy is issued as the ZDO's
                // owner.
                list[i].SetOwner(session);
                ZDOMan.instance.DestroyZDO(list[i]);
                removed++;
            }
            CapRemoved += removed;
            if (s_logCap)
            {
                Debug.Log("[ZalneNex] raid persistence: removed " + removed + " raid creatures, farthest first.");
            }
            return removed;
        }

        /// <summary>
        /// Runs EnforceCap once per cap_interval minutes of game time.
        /// </summary>
        private static void TickCap()
        {
            Read();
            float interval = s_capInterval;
            if (interval <= 0f)
            {
                return;
            }
            float now = Time.time;
            if (now < s_nextCap)
            {
                return;
            }
            float step = interval * 60f;
            // Skips every missed slot: interval 2 gives 120 s, and with s_nextCap at 60 and now at
            // 300 it steps to 180, 300, 420, so one sweep runs and the next waits until 420.
            while (s_nextCap <= now)
            {
                s_nextCap += step;
            }
            EnforceCap();
        }

        // The running raids, via RaidSpread.Running when it is available, else the current slot raid.
        private static List<RandomEvent> Running(RandEventSystem rs)
        {
            // RaidSpread is consulted first; without it only the current slot raid counts.
            if (RaidSpread.Resolve())
            {
                return RaidSpread.Running(rs);
            }
            List<RandomEvent> list = new List<RandomEvent>();
            RandomEvent current = rs.GetCurrentRandomEvent();
            if (current != null)
            {
                list.Add(current);
            }
            return list;
        }

        // A player is within the raid's circle.
        private static bool InArea(RandomEvent r)
        {
            if (TestInArea != null)
            {
                return TestInArea(r);
            }
            if (ZNet.instance == null || r == null)
            {
                return false;
            }
            foreach (ZDO z in ZNet.instance.GetAllCharacterZDOS())
            {
                Vector3 p = z.GetPosition();
                // Height is ignored except that characters above 3000 are skipped.
                if (p.y <= 3000f && Utils.DistanceXZ(p, r.m_pos) < r.m_eventRange)
                {
                    return true;
                }
            }
            return false;
        }

        // The verify press switches the legacy end (ResetRandomEvent) back on here.
        internal static bool TestLegacyEnd;

        /// <summary>
        /// Timing of one raid in Time.time seconds: Start is the first tick that saw it, LastSeen
        /// the last tick a character was in its circle.
        /// </summary>
        private sealed class Track
        {
            public float Start;
            public float LastSeen;
        }

        // By reference: two raids can look alike.
        private sealed class RefEq : IEqualityComparer<RandomEvent>
        {
            public bool Equals(RandomEvent a, RandomEvent b)
            {
                return object.ReferenceEquals(a, b);
            }
            public int GetHashCode(RandomEvent e)
            {
                return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(e);
            }
        }
        /// <summary>
        /// Keyed by reference through RefEq, so the two look-alike copies in Run get separate
        /// timers.
        /// </summary>
        private static readonly Dictionary<RandomEvent, Track> s_track = new Dictionary<RandomEvent, Track>(new RefEq());

        /// <summary>
        /// Server pass over running raids that ends those past the running-time limit or without
        /// anyone in their circle for too long.
        /// </summary>
        internal static void TickTimeout(RandEventSystem rs)
        {
            if (rs == null)
            {
                return;
            }
            // Cheap exit when nothing is tracked and no raid, slot or extra, is running.
            if (s_track.Count == 0 && rs.GetCurrentRandomEvent() == null && RaidSpread.Extras.Count == 0)
            {
                return;
            }
            // While the rules are inactive the tracks keep their absolute times, so that time
            // still counts toward the limits once the rules hold again.
            if (!RulesActive())
            {
                return;
            }
            List<RandomEvent> running = Running(rs);
            if (s_track.Count > 0)
            {
                // Drops tracks of raids that are no longer running; collected first because the
                // dictionary cannot change while enumerated.
                List<RandomEvent> gone = new List<RandomEvent>();
                foreach (RandomEvent r in s_track.Keys)
                {
                    if (!running.Contains(r))
                    {
                        gone.Add(r);
                    }
                }
                foreach (RandomEvent r in gone)
                {
                    s_track.Remove(r);
                }
            }
            if (running.Count == 0)
            {
                return;
            }
            float noPlayers = NoPlayersMin;
            float max = MaxMin;
            // Both limits off means no raid can time out.
            if (noPlayers <= 0f && max <= 0f)
            {
                return;
            }
            float now = Time.time;
            foreach (RandomEvent r in running)
            {
                if (r == null)
                {
                    continue;
                }
                RaidRec rec = RaidCircle.Rec(r, true);
                // Raids whose RaidCircle record is Vanilla are untracked and never timed out here.
                if (rec != null && rec.Vanilla)
                {
                    s_track.Remove(r);
                    continue;
                }
                Track t;
                // First sighting starts both clocks now, so limits count from this tick, not from
                // the raid's own start.
                if (!s_track.TryGetValue(r, out t))
                {
                    t = new Track();
                    t.Start = now;
                    t.LastSeen = now;
                    s_track[r] = t;
                }
                string why = null;
                // Running time is checked first, so it ends a raid even with players inside; 90
                // min means 5400 s after Start.
                if (max > 0f && now - t.Start >= max * 60f)
                {
                    why = "ran " + max + " min";
                }
                else if (InArea(r))
                {
                    // Someone inside resets the no-player clock and the raid stays.
                    t.LastSeen = now;
                    continue;
                }
                else if (noPlayers > 0f && now - t.LastSeen >= noPlayers * 60f)
                {
                    why = "nobody in its circle for " + noPlayers + " min";
                }
                // The legacy end resets every running raid at once, so the loop stops after the
                // first such end.
                if (why != null && End(rs, r, why) && TestLegacyEnd)
                {
                    return;
                }
            }
        }

        // Ends one timed-out raid through RaidSpread.EndOne, or with the legacy ResetRandomEvent
        // when the verify press switches it on.
        private static bool End(RandEventSystem rs, RandomEvent r, string why)
        {
            // Removed before ending; if the end fails, the next tick starts a fresh track with new
            // clocks.
            s_track.Remove(r);
            // Count before the end, used only in the log line.
            int before = Running(rs).Count;
            bool ended;
            if (TestLegacyEnd)
            {
                rs.ResetRandomEvent();
                ended = true;
            }
            else
            {
                ended = RaidSpread.EndOne(rs, r);
            }
            if (!ended)
            {
                return false;
            }
            TimedOut++;
            Debug.Log("[ZalneNex] raid persistence: raid '" + r.m_name + "' at " + r.m_pos.ToString("F0") + " timed out (" + why + ") and ended; " + Running(rs).Count + " of " + before + " raid(s) still running.");
            return true;
        }

        /// <summary>
        /// Called with the event system; only a server runs the timeout and cap passes.
        /// </summary>
        internal static void ServerTick(RandEventSystem rs)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            // Each pass has its own try, so a throw in the timeout still lets the cap sweep run;
            // failures are passed to Quiet.Once.
            try { TickTimeout(rs); } catch (Exception ex) { Quiet.Once("Raid persist: timeout", ex); }
            try { TickCap(); } catch (Exception ex) { Quiet.Once("Raid persist: cap", ex); }
        }

        // ---------------------------------------------------------------- the verify press

        private static GameObject Spawn(GameObject prefab, Vector3 at, List<GameObject> list)
        {
            // Places a copy of the prefab on the ground near a point and records it for cleanup.
            float ground;
            Vector3 p = at;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out ground))
            {
                // Lifted 0.3 above the ground height; without a height the given point is used as
                // is.
                p.y = ground + 0.3f;
            }
            GameObject go = UnityEngine.Object.Instantiate(prefab, p, Quaternion.identity);
            list.Add(go);
            return go;
        }

        private static void Kill(GameObject go)
        {
            if (go == null)
            {
                return;
            }
            // Removes a spawned creature, networked or not; a null or already destroyed object is
            // ignored.
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                if (!nv.IsOwner())
                {
                    // Ownership is claimed first so ZNetScene destroys it as owner.
                    nv.ClaimOwnership();
                }
                ZNetScene.instance.Destroy(go);
            }
            else
            {
                UnityEngine.Object.Destroy(go);
            }
        }

        /// <summary>
        /// Sets known ranges so the multiplied results are predictable, and allows alerting so the
        /// alert checks mean something.
        /// </summary>
        private static void Ranges(MonsterAI m, float view, float alert, float chase)
        {
            m.m_viewRange = view;
            m.m_alertRange = alert;
            m.m_maxChaseDistance = chase;
            m.m_canBeAlerted = true;
        }

        /// <summary>
        /// Short text of the three ranges for check details.
        /// </summary>
        private static string R(MonsterAI m)
        {
            return m == null ? "null" : ("view " + m.m_viewRange.ToString("0.#") + ", alert " + m.m_alertRange.ToString("0.#") + ", chase " + m.m_maxChaseDistance.ToString("0.#"));
        }

        private static bool Is(MonsterAI m, float view, float alert, float chase)
        {
            // Compares all three ranges within 0.01 to allow for float rounding after
            // multiplication.
            return m != null && Mathf.Abs(m.m_viewRange - view) < 0.01f && Mathf.Abs(m.m_alertRange - alert) < 0.01f && Mathf.Abs(m.m_maxChaseDistance - chase) < 0.01f;
        }

        private static void Alert(MonsterAI m, bool on)
        {
            // Invokes the private SetAlerted directly, bypassing the public state.
            if (m_setAlerted != null)
            {
                m_setAlerted.Invoke(m, new object[] { on });
            }
        }

        // A copy of a real raid event, renamed and on its own time.
        private static RandomEvent TestRaid(RandomEvent template, string name)
        {
            // Key and item requirements are cleared, the biome set to All, messages and effects
            // blanked and the spawn list emptied; the event range of 96 is the circle InArea
            // measures.
            RandomEvent r = RaidGuard.CopyEvent(template);
            r.m_name = name;
            r.m_enabled = true;
            r.m_random = false;
            r.m_nearBaseOnly = false;
            r.m_biome = Heightmap.Biome.All;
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

        private static RandomEvent FindRun(RandEventSystem rs, string name)
        {
            // First running raid with that name, or null.
            foreach (RandomEvent r in Running(rs))
            {
                if (r.m_name == name)
                {
                    return r;
                }
            }
            return null;
        }

        private static string Names(RandEventSystem rs)
        {
            // Count plus each running raid's name, labelled slot when it is RaidSpread's slot raid
            // and parked otherwise.
            List<string> list = new List<string>();
            foreach (RandomEvent r in Running(rs))
            {
                list.Add(r.m_name + (r == RaidSpread.SlotRaid(rs) ? "(slot)" : "(parked)"));
            }
            return list.Count + " [" + string.Join(", ", list.ToArray()) + "]";
        }

        /// <summary>
        /// Polls every 0.25 s of real time until cond holds or about seconds have passed; yields
        /// nothing when cond is already true.
        /// </summary>
        private static IEnumerator Until(Func<bool> cond, float seconds)
        {
            for (float t = 0f; t < seconds && !cond(); t += 0.25f)
            {
                yield return new WaitForSecondsRealtime(0.25f);
            }
        }

        /// <summary>
        /// The verify routine: log takes free text, check takes a name, a pass flag and detail,
        /// skip takes a name and a reason.
        /// </summary>
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            RandEventSystem rs = RandEventSystem.instance;
            Player pl = Player.m_localPlayer;
            // Needs a hosted world where this process is the server and has a local player.
            if (rs == null || pl == null || ZNet.instance == null || !ZNet.instance.IsServer() || ZNetScene.instance == null || ZDOMan.instance == null)
            {
                check("raidpersist setup", false, "needs a local world (host = server) with a player");
                yield break;
            }
            // All reflection handles must resolve, since the steps call those members directly.
            if (m_moveAway == null || m_flee == null || m_setAlerted == null || f_character == null || f_nview == null || f_objects == null || f_eventCreature == null)
            {
                check("raidpersist setup", false, "game members missing (MoveAwayAndDespawn / Flee / SetAlerted / m_character / m_nview / m_objectsByID)");
                yield break;
            }

            // A Greydwarf raider, falling back to a Boar when that prefab or its MonsterAI is
            // missing.
            GameObject raider = ZNetScene.instance.GetPrefab("Greydwarf");
            if (raider == null || raider.GetComponent<MonsterAI>() == null)
            {
                raider = ZNetScene.instance.GetPrefab("Boar");
            }
            if (raider == null || raider.GetComponent<MonsterAI>() == null)
            {
                skip("raidpersist", "no Greydwarf or Boar prefab with a MonsterAI");
                yield break;
            }
            RandomEvent realRaid = null;
            // The first non-null raid is used only as the template for the test copies.
            foreach (RandomEvent r in rs.m_events)
            {
                if (r != null)
                {
                    realRaid = r;
                    break;
                }
            }
            Read();
            PluginInfo pr;
            bool prBefore = Chainloader.PluginInfos.TryGetValue(PrGuid, out pr) && pr != null && pr.Instance != null;
            log("raidpersist: balance [raid_persist] enabled=" + s_enabled + " chase=" + s_chase + " x" + s_mult + " max " + s_maxChase + ", cap " + s_cap + " " + s_capMax + " every " + s_capInterval + " min, timeout " + s_noPlayers + "/" + s_maxRaid + " min; Persistent Raids loaded: " + prBefore);
            // Passes only when the other plugin is absent, since with it loaded every later step
            // would stand down.
            check("raidpersist Persistent Raids is NOT loaded in this profile (3.3.7 removes it)", !prBefore, prBefore ? "examplemodder.persistentraids is still loaded - ZalneNex raid persistence stands down" : "not loaded");

            List<GameObject> spawned = new List<GameObject>();
            List<RandomEvent> added = new List<RandomEvent>();
            // Saved so finally can restore the chance of random raids.
            float chance = rs.m_eventChance;
            Vector3 surface = pl.transform.position;
            // Offsets along world x and z; the spawn spots below are built from these.
            Vector3 northish = Vector3.right;
            Vector3 westish = Vector3.forward;
            try
            {
                // From here on the toggles force the rules on and the other plugin absent; finally
                // puts them back.
                TestPrPresent = 0;
                TestEnabled = 1;
                // A yield break inside try still runs finally, so the toggles are restored on this
                // failure too.
                if (!SeasonsLookOnly.ForceForTest(0))
                {
                    check("raidpersist look-only force OFF", false, "server override failed");
                    yield break;
                }
                // Chance 0 and a reset stop random raids from starting or running during the
                // checks.
                rs.m_eventChance = 0f;
                rs.ResetRandomEvent();
                yield return null;

                // ---- Persistence: off and on ------------------------------------------------------

                TestEnabled = 0;
                GameObject g1 = Spawn(raider, surface + northish * 70f, spawned);
                MonsterAI a1 = g1.GetComponent<MonsterAI>();
                ZNetView nv1 = g1.GetComponent<ZNetView>();
                // Cleared first so the check sees whether marking set it.
                nv1.GetZDO().Persistent = false;
                a1.SetEventCreature(true);
                bool persist1 = nv1.GetZDO().Persistent;
                MethodInfo moveAway = m_moveAway;
                // Two frames are waited so the despawn can take effect before the check.
                moveAway.Invoke(a1, new object[] { 0.02f, false });
                yield return null;
                yield return null;
                bool gone1 = g1 == null || nv1 == null || !nv1.IsValid();
                check("raidpersist OFF (old): raid creature not persistent and deleted by MoveAwayAndDespawn (fail-first)", !persist1 && gone1, "persistent " + persist1 + ", deleted " + gone1);

                // With the rules on, the same steps must leave a persistent creature alive and
                // raise DespawnBlocked.
                TestEnabled = 1;
                int blocked0 = DespawnBlocked;
                GameObject g2 = Spawn(raider, surface + northish * 70f, spawned);
                MonsterAI a2 = g2.GetComponent<MonsterAI>();
                ZNetView nv2 = g2.GetComponent<ZNetView>();
                nv2.GetZDO().Persistent = false;
                a2.SetEventCreature(true);
                bool persist2 = nv2.GetZDO().Persistent;
                moveAway.Invoke(a2, new object[] { 0.02f, false });
                yield return null;
                yield return null;
                bool alive2 = g2 != null && nv2 != null && nv2.IsValid();
                check("raidpersist ON: raid creature persistent (saved) and survives the raid end (MoveAwayAndDespawn blocked)", persist2 && alive2 && DespawnBlocked > blocked0, "persistent " + persist2 + ", alive " + alive2 + ", despawns blocked +" + (DespawnBlocked - blocked0));
                Kill(g2);

                // ---- Chase: off and on -------------------------------------------------------------

                TestChase = 0;
                GameObject g3 = Spawn(raider, surface + westish * 30f, spawned);
                MonsterAI a3 = g3.GetComponent<MonsterAI>();
                Ranges(a3, 30f, 20f, 100f);
                a3.SetEventCreature(true);
                bool hunt3 = a3.HuntPlayer();
                Alert(a3, true);
                Alert(a3, false);
                bool alert3 = a3.IsAlerted();
                check("raidpersist chase OFF (old): ranges unchanged, no forced hunt without a raid, alert can drop (fail-first)", Is(a3, 30f, 20f, 100f) && !hunt3 && !alert3, R(a3) + ", hunt " + hunt3 + ", alerted after SetAlerted(false) " + alert3);

                // Chase forced on: 30, 20 and 100 times 3 give 90, 60 and 300, with the chase
                // capped at 200.
                TestChase = 1;
                GameObject g4 = Spawn(raider, surface + westish * 30f + northish * 5f, spawned);
                MonsterAI a4 = g4.GetComponent<MonsterAI>();
                Ranges(a4, 30f, 20f, 100f);
                a4.SetEventCreature(true);
                bool chasedA = Is(a4, 90f, 60f, 200f);
                string chasedAlt = R(a4);
                a4.SetEventCreature(true);                                     // a second mark must not stack
                bool chasedAB = Is(a4, 90f, 60f, 200f);
                bool forced = a4.HuntPlayer();
                Alert(a4, false);
                bool stayAlert = a4.IsAlerted();
                a4.SetHuntPlayer(false);
                bool stillHunt = a4.HuntPlayer();
                // Flee must report false because a raid creature is meant to keep fighting.
                bool flee = (bool)m_flee.Invoke(a4, new object[] { 0.02f, surface });
                bool flags = !a4.m_fleeIfNotAlerted && !a4.m_fleeIfHurtWhenTargetCantBeReached && a4.m_fleeIfLowHealth == 0f && a4.m_enableHuntPlayer;
                check("raidpersist chase ON: ranges x3 with max chase capped at 200, applied once", chasedA && chasedAB, "after mark " + chasedAlt + "; after a second mark " + R(a4) + " (want 90 / 60 / 200)");
                check("raidpersist chase ON: hunts with no raid, SetAlerted(false) / SetHuntPlayer(false) / Flee swallowed, flee flags cleared", forced && stayAlert && stillHunt && !flee && flags, "hunt " + forced + ", alerted " + stayAlert + ", hunt after SetHuntPlayer(false) " + stillHunt + ", Flee " + flee + ", flags cleared " + flags);

                // Chase 0 stays 0 after x3 and the min with 200; a wild copy of the prefab must
                // keep the prefab's ranges.
                GameObject g5 = Spawn(raider, surface + westish * 30f - northish * 5f, spawned);
                MonsterAI a5 = g5.GetComponent<MonsterAI>();
                Ranges(a5, 30f, 20f, 0f);
                a5.SetEventCreature(true);
                MonsterAI wild = raider.GetComponent<MonsterAI>();               // untouched reference
                GameObject g6 = Spawn(raider, surface + westish * 35f, spawned);
                MonsterAI wildMark = g6.GetComponent<MonsterAI>();
                bool wildClean = Is(wildMark, wild.m_viewRange, wild.m_alertRange, wild.m_maxChaseDistance) && !wildMark.IsEventCreature();
                check("raidpersist chase ON: max chase 0 (unlimited) stays 0 as in the mod; a wild creature is untouched", Is(a5, 90f, 60f, 0f) && wildClean, "raider with chase 0: " + R(a5) + "; wild: " + R(wildMark) + " (prefab view " + wild.m_viewRange + ")");

                // A saved raid creature, met fresh: the Awake pass picks it up.
                GameObject g7 = Spawn(raider, surface + westish * 35f + northish * 5f, spawned);
                MonsterAI a7 = g7.GetComponent<MonsterAI>();
                ZNetView nv7 = g7.GetComponent<ZNetView>();
                // Mimics a creature loaded from a save: event flag on the ZDO, persistent, and the
                // private field set directly before the Awake path runs.
                nv7.GetZDO().Set(ZDOVars.s_eventCreature, true);
                nv7.GetZDO().Persistent = true;
                f_eventCreature.SetValue(a7, true);
                Ranges(a7, 30f, 20f, 100f);
                AfterAwakeOrMark(a7);
                check("raidpersist a raider kept by Persistent Raids is picked up (load = Awake): chase x3 and hunting", Is(a7, 90f, 60f, 200f) && a7.HuntPlayer() && nv7.GetZDO().Persistent, R(a7) + ", hunt " + a7.HuntPlayer() + ", persistent " + nv7.GetZDO().Persistent);
                foreach (GameObject go in new GameObject[] { g3, g4, g5, g6, g7 })
                {
                    Kill(go);
                }
                yield return null;

                // ---- The late-chase call: a creature made while the rules are inactive ------------

                TestEnabled = 0;
                GameObject gN = Spawn(raider, surface + westish * 30f + northish * 10f, spawned);
                MonsterAI mN = gN.GetComponent<MonsterAI>();
                Ranges(mN, 30f, 20f, 100f);
                mN.SetEventCreature(true);
                bool inactiveAtMark = Is(mN, 30f, 20f, 100f);
                TestEnabled = 1;
                // For one second the rules hold but the late call is off, so the ranges must still
                // read 30/20/100.
                LateChase = false;
                int late0 = LateChaseApplied;
                yield return new WaitForSecondsRealtime(1f);
                bool notChasedYet = Is(mN, 30f, 20f, 100f);
                string beforeRules = R(mN);
                LateChase = true;
                // With the late call on, the ranges should reach 90/60/200 within about 3 seconds.
                IEnumerator watch = Until(delegate { return Is(mN, 90f, 60f, 200f); }, 3f);
                while (watch.MoveNext())
                {
                    yield return watch.Current;
                }
                bool nowChased = Is(mN, 90f, 60f, 200f);
                string afterRules = R(mN);
                yield return new WaitForSecondsRealtime(1f);
                // Another second must change nothing, and LateChaseApplied must have risen by
                // exactly 1.
                bool once = Is(mN, 90f, 60f, 200f) && LateChaseApplied - late0 == 1;
                check("raidpersist late chase: a raider made while the rules were inactive gets x3 once they are active (old: never), applied once", inactiveAtMark && notChasedYet && nowChased && once, "rules inactive at its mark: " + inactiveAtMark + "; rules active, late call off (fail-first): " + beforeRules + " (want 30 / 20 / 100); late call on: " + afterRules + " (want 90 / 60 / 200); 1 s later " + R(mN) + ", late applies +" + (LateChaseApplied - late0) + " (want 1)");
                Kill(gN);
                yield return null;

                // ---- Cap --------------------------------------------------------------------------

                List<GameObject> five = new List<GameObject>();
                HashSet<ZDOID> filterIds = new HashSet<ZDOID>();
                for (int i = 0; i < 5; i++)
                {
                    GameObject g = Spawn(raider, surface + northish * (20f + 15f * i) + westish * 10f, spawned);
                    g.GetComponent<MonsterAI>().SetEventCreature(true);
                    five.Add(g);
                    filterIds.Add(g.GetComponent<ZNetView>().GetZDO().m_uid);
                }
                TestCapFilter = delegate (ZDO z) { return filterIds.Contains(z.m_uid); };
                // A cap of 3 over 5 creatures leaves 2 to remove.
                TestCapMax = 3f;
                List<GameObject> byDist = new List<GameObject>(five);
                Vector3 pp = pl.transform.position;
                // Sorted farthest first from the player, the same order EnforceCap uses, so
                // byDist[0] and byDist[1] are expected to go.
                byDist.Sort(delegate (GameObject a, GameObject b)
                {
                    Vector3 da = a.GetComponent<ZNetView>().GetZDO().GetPosition() - pp;
                    Vector3 db = b.GetComponent<ZNetView>().GetZDO().GetPosition() - pp;
                    return db.sqrMagnitude.CompareTo(da.sqrMagnitude);
                });

                // TestCap 0 turns CapOn off, so the first sweep must remove nothing; TestCap 1
                // forces removal.
                TestCap = 0;
                int removedOff = EnforceCap();
                TestCap = 1;
                int removedOn = EnforceCap();
                // Waits up to 4 s for the two farthest objects to be destroyed.
                IEnumerator untilGone = Until(delegate { return byDist[0] == null && byDist[1] == null; }, 4f);
                while (untilGone.MoveNext())
                {
                    yield return untilGone.Current;
                }
                int alive5 = 0;
                foreach (GameObject g in five)
                {
                    if (g != null)
                    {
                        alive5++;
                    }
                }
                check("raidpersist cap OFF (old): 5 raid creatures over a cap of 3 - none removed (fail-first)", removedOff == 0, "removed " + removedOff);
                check("raidpersist cap ON: the 2 farthest of 5 removed, the 3 nearest kept", removedOn == 2 && byDist[0] == null && byDist[1] == null && alive5 == 3, "removed " + removedOn + ", farthest gone " + (byDist[0] == null) + "/" + (byDist[1] == null) + ", alive " + alive5);

                // ---- Timeout: raids without players -------------------------------------------------

                if (realRaid == null)
                {
                    skip("raidpersist timeout", "no raid in RandEventSystem.m_events to copy");
                }
                else
                {
                    // Two copies of one real raid, told apart only by name and reference.
                    RandomEvent pa = TestRaid(realRaid, "ZalneNexPersistRaidA");
                    RandomEvent pb = TestRaid(realRaid, "ZalneNexPersistRaidB");
                    rs.m_events.Add(pa);
                    rs.m_events.Add(pb);
                    added.Add(pa);
                    added.Add(pb);
                    // Nothing but the two test raids may start.
                    HashSet<string> allowed = new HashSet<string>(StringComparer.Ordinal);
                    allowed.Add(pa.m_name);
                    allowed.Add(pb.m_name);
                    // Only the two copies may start; the other RaidSpread test values are set for
                    // the run and reset in finally.
                    RaidSpread.TestGate = delegate (string n) { return n != null && allowed.Contains(n); };
                    RaidSpread.TestMulti = 1;

                    RaidSpread.TestMinDistance = 300f;
                    RaidSpread.TestMax = 2;
                    // The two raids start 1000 and 1400 along x, 400 apart.
                    Vector3 posA = surface + northish * 1000f;
                    Vector3 posB = surface + northish * 1400f;
                    // No-player limit of 0.05 min, 3 s; the running-time limit off.
                    TestNoPlayersMin = 0.05f;
                    TestMaxMin = 0f;
                    RandomEvent inArea = null;                               // null: every raid has players
                    // With inArea null every raid counts as occupied, otherwise only that one
                    // raid.
                    TestInArea = delegate (RandomEvent r) { return inArea == null || object.ReferenceEquals(r, inArea); };

                    // The legacy end: ResetRandomEvent ends every running raid at once.
                    TestLegacyEnd = true;
                    inArea = null;
                    rs.SetRandomEventByName(pa.m_name, posA);
                    rs.SetRandomEventByName(pb.m_name, posB);
                    yield return new WaitForSecondsRealtime(0.5f);
                    int started = Running(rs).Count;
                    inArea = FindRun(rs, pb.m_name);
                    IEnumerator until0 = Until(delegate { return Running(rs).Count == 0; }, 10f);
                    while (until0.MoveNext())
                    {
                        yield return until0.Current;
                    }
                    check("raidpersist timeout the mod's way (ResetRandomEvent): A times out and B ends with it (fail-first)", started == 2 && Running(rs).Count == 0, "running at start " + started + ", now " + Names(rs));

                    // The mod's way: the slot raid with nobody in it ends alone, the parked raid goes on.
                    TestLegacyEnd = false;
                    inArea = null;
                    rs.SetRandomEventByName(pa.m_name, posA);
                    rs.SetRandomEventByName(pb.m_name, posB);
                    yield return new WaitForSecondsRealtime(1f);
                    RandomEvent slot = RaidSpread.SlotRaid(rs);
                    RandomEvent parked = null;
                    foreach (RandomEvent r in Running(rs))
                    {
                        if (r != slot)
                        {
                            parked = r;
                        }
                    }
                    string beforeNames = Names(rs);
                    // Only the parked raid is occupied, so the slot raid's no-player clock runs
                    // out.
                    inArea = parked;
                    int left0 = TimedOut;
                    IEnumerator until1 = Until(delegate { return Running(rs).Contains(slot) == false; }, 10f);
                    while (until1.MoveNext())
                    {
                        yield return until1.Current;
                    }
                    List<RandomEvent> afterEnd = Running(rs);
                    check("raidpersist timeout: the slot raid with nobody in it ends ALONE, the parked raid goes on", slot != null && parked != null && afterEnd.Count == 1 && afterEnd.Contains(parked) && TimedOut == left0 + 1, "before " + beforeNames + ", after " + Names(rs) + ", timed out +" + (TimedOut - left0));

                    // A parked raid with nobody in it times out and ends alone.
                    inArea = null;
                    // Restarts the raid that just ended at its own position so two run again.
                    string slotName = slot != null ? slot.m_name : pa.m_name;
                    rs.SetRandomEventByName(slotName, slotName == pa.m_name ? posA : posB);
                    yield return new WaitForSecondsRealtime(1f);
                    RandomEvent slot2 = RaidSpread.SlotRaid(rs);
                    RandomEvent parked2 = null;
                    foreach (RandomEvent r in Running(rs))
                    {
                        if (r != slot2)
                        {
                            parked2 = r;
                        }
                    }
                    string beforeNames2 = Names(rs);
                    // Only the slot raid is occupied, so the parked one must time out, counted by
                    // RaidSpread.EndedExtra.
                    inArea = slot2;
                    int left1 = RaidSpread.EndedExtra;
                    IEnumerator until2 = Until(delegate { return Running(rs).Contains(parked2) == false; }, 10f);
                    while (until2.MoveNext())
                    {
                        yield return until2.Current;
                    }
                    List<RandomEvent> afterEnd2 = Running(rs);
                    check("raidpersist timeout: a PARKED raid with nobody in it times out alone, the slot raid goes on", slot2 != null && parked2 != null && afterEnd2.Count == 1 && afterEnd2.Contains(slot2) && RaidSpread.EndedExtra == left1 + 1, "before " + beforeNames2 + ", after " + Names(rs) + ", parked ends +" + (RaidSpread.EndedExtra - left1));

                    // The running-time limit ends a raid even with players in it.
                    inArea = null;
                    TestMaxMin = 0.05f;
                    IEnumerator until3 = Until(delegate { return Running(rs).Count == 0; }, 8f);
                    while (until3.MoveNext())
                    {
                        yield return until3.Current;
                    }
                    check("raidpersist timeout: the running-time limit ends a raid with players in it", Running(rs).Count == 0, "now " + Names(rs));
                    TestMaxMin = 0f;

                    // ---- PR present: everything stands down --------------------------------------------

                    TestPrPresent = 1;
                    TestMaxMin = 0.05f;
                    rs.SetRandomEventByName(pa.m_name, posA);
                    yield return new WaitForSecondsRealtime(5f);
                    bool notEnded = FindRun(rs, pa.m_name) != null;
                    TestMaxMin = 0f;
                    TestPrPresent = 0;
                    check("raidpersist Persistent Raids loaded: our timeout stands down (raid not ended after the limit)", notEnded, "now " + Names(rs));
                    rs.ResetRandomEvent();
                }

                // With the other plugin reported loaded a fresh raider must stay as vanilla: not
                // persistent, ranges unchanged, no forced hunt.
                TestPrPresent = 1;
                GameObject gP = Spawn(raider, surface + northish * 70f + westish * 20f, spawned);
                MonsterAI mP = gP.GetComponent<MonsterAI>();
                ZNetView nvP = gP.GetComponent<ZNetView>();
                nvP.GetZDO().Persistent = false;
                Ranges(mP, 30f, 20f, 100f);
                mP.SetEventCreature(true);
                bool persistP = nvP.GetZDO().Persistent;
                bool vanillaP = Is(mP, 30f, 20f, 100f);
                bool huntP = mP.HuntPlayer();
                HashSet<ZDOID> filterP = new HashSet<ZDOID>();
                filterP.Add(nvP.GetZDO().m_uid);
                TestCapFilter = delegate (ZDO z) { return filterP.Contains(z.m_uid); };
                // A cap of 0 would remove this creature if the sweep ran, so removing none shows
                // the stand-down.
                TestCapMax = 0f;
                TestCap = 1;
                int removedP = EnforceCap();
                bool playersP = RulesActive();
                // Rules checked again with the plugin reported absent; they must hold.
                TestPrPresent = 0;                      // back: with the mod alone the rules hold again
                bool againP = RulesActive();
                check("raidpersist Persistent Raids loaded: everything stands down (not persistent, ranges vanilla, no forced hunt, no cap), back when it is gone", !persistP && vanillaP && !huntP && removedP == 0 && !playersP && againP, "persistent " + persistP + ", " + R(mP) + ", hunt " + huntP + ", cap removed " + removedP + ", rules with mod " + playersP + " / without " + againP);
            }
            finally
            {
                // Every toggle goes back to its deferring value whether the steps passed, failed
                // or stopped early.
                TestEnabled = -1;
                TestChase = -1;
                TestCap = -1;
                TestPrPresent = -1;
                LateChase = true;
                TestCapMax = -1f;
                TestNoPlayersMin = -1f;
                TestMaxMin = -1f;
                TestCapFilter = null;
                TestInArea = null;
                TestLegacyEnd = false;
                // Own try so a failing reset still lets the rest of the cleanup run.
                try { rs.ResetRandomEvent(); } catch (Exception ex) { log("raidpersist cleanup: " + ex.Message); }
                foreach (RandomEvent r in added)
                {
                    // Removes the test copies from the event list so they cannot start later.
                    rs.m_events.Remove(r);
                }
                RaidSpread.TestGate = null;
                RaidSpread.TestMulti = -1;
                RaidSpread.TestMinDistance = -1f;
                RaidSpread.TestMax = -1;
                rs.m_eventChance = chance;
                // Kill ignores creatures already destroyed during the steps.
                foreach (GameObject go in spawned)
                {
                    Kill(go);
                }
                SeasonsLookOnly.ForceForTest(-1);
            }
        }
    }
}
