/*
 * Changes how raid-spawned creatures choose structures to attack, where raid groups spawn, and how
 * often paths are rebuilt during a raid. Harmony patches on BaseAI, MonsterAI, SpawnSystem and
 * Pathfinding each hand off to RaidAI. The breach patches act only for event creatures whose ZDO
 * raider mode is 0 or 1 while breach is on; otherwise the game's method runs. The spawn-list patch
 * sets InEventList around UpdateSpawnList, so OneBearing redirects only event spawns, placing each
 * group on the raid's stored bearing. Every patch catches exceptions, logs them once and lets the
 * original run. The Run* coroutines place test objects in a live world and report through check
 * and skip callbacks.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CalvaTec
{
    /// <summary>
    /// For breaching raiders, replaces the game's random structure pick with WeightedRandom over
    /// the larger of maxDistance and breach_radius.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), "FindRandomStaticTarget", new Type[] { typeof(float) })]
    internal static class BaseAI_FindRandomStaticTarget_RaidAI
    {
        // The patch is applied only if the overload taking one float exists.
        static bool Prepare() { return AccessTools.Method(typeof(BaseAI), "FindRandomStaticTarget", new Type[] { typeof(float) }) != null; }
        private static bool Prefix(BaseAI __instance, float maxDistance, ref StaticTarget __result)
        {
            try
            {
                // Returning true runs the original for every creature that is not breaching.
                if (!RaidAI.BreachFor(__instance)) return true;
                __result = RaidAI.WeightedRandom(__instance as MonsterAI, maxDistance);
                return false;
            }
            catch (Exception ex)
            {
                PrireTo.Quiet.Once("Raid AI: breach pick", ex);
                return true;
            }
        }
    }

    /// <summary>
    /// For breaching raiders, the priority target becomes ClosestPriority's choice.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), "FindClosestStaticPriorityTarget")]
    internal static class BaseAI_FindClosestStaticPriorityTarget_RaidAI
    {
        static bool Prepare() { return AccessTools.Method(typeof(BaseAI), "FindClosestStaticPriorityTarget", Type.EmptyTypes) != null; }
        private static bool Prefix(BaseAI __instance, ref StaticTarget __result)
        {
            try
            {
                if (!RaidAI.BreachFor(__instance)) return true;
                __result = RaidAI.ClosestPriority(__instance as MonsterAI);
                return false;
            }
            catch (Exception ex)
            {
                PrireTo.Quiet.Once("Raid AI: priority target", ex);
                return true;
            }
        }
    }

    /// <summary>
    /// Before each target update, a breaching raider gets the stuck check, which may set its static
    /// target directly.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    internal static class MonsterAI_UpdateTarget_RaidAI
    {
        static bool Prepare() { return AccessTools.Method(typeof(MonsterAI), "UpdateTarget", null, null) != null; }
        private static void Prefix(MonsterAI __instance)
        {
            try { if (RaidAI.BreachFor(__instance)) RaidAI.StuckCheck(__instance); }
            catch (Exception ex) { PrireTo.Quiet.Once("Raid AI: stuck check", ex); }
        }
    }

    /// <summary>
    /// Marks the time UpdateSpawnList runs for event spawners. The postfix clears the mark, so
    /// FindBaseSpawnPoint calls made outside that list go to the game.
    /// </summary>
    [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
    internal static class SpawnSystem_UpdateSpawnList_RaidAI
    {
        static bool Prepare() { return AccessTools.Method(typeof(SpawnSystem), "UpdateSpawnList", null, null) != null; }
        private static void Prefix(bool eventSpawners) { RaidAI.InEventList = eventSpawners; }
        private static void Postfix() { RaidAI.InEventList = false; }
    }

    [HarmonyPatch(typeof(SpawnSystem), "FindBaseSpawnPoint")]
    internal static class SpawnSystem_FindBaseSpawnPoint_RaidAI
    {
        static bool Prepare() { return AccessTools.Method(typeof(SpawnSystem), "FindBaseSpawnPoint", null, null) != null; }
        /// <summary>
        /// OneBearing's codes map as follows: -1 runs the original; 1 returns true with the chosen
        /// centre and player; 0 returns false without running the original, so this spawn attempt
        /// has no point.
        /// </summary>
        private static bool Prefix(SpawnSystem __instance, SpawnSystem.SpawnData spawn, List<Player> allPlayers,
            ref Vector3 spawnCenter, ref Player targetPlayer, ref bool __result)
        {
            try
            {
                Vector3 c;
                Player player;
                int code = RaidAI.OneBearing(__instance, spawn, allPlayers, out c, out player);
                if (code < 0) return true;
                spawnCenter = c;
                targetPlayer = player;
                __result = code == 1;
                return false;
            }
            catch (Exception ex)
            {
                PrireTo.Quiet.Once("Raid AI: one bearing", ex);
                return true;
            }
        }
    }


    /// <summary>
    /// Adjusts the path update interval before each tile build.
    /// </summary>
    [HarmonyPatch(typeof(Pathfinding), "Buildtiles")]
    internal static class Pathfinding_Buildtiles_RaidAI
    {
        static bool Prepare() { return AccessTools.Method(typeof(Pathfinding), "Buildtiles", null, null) != null; }
        private static void Prefix(Pathfinding __instance)
        {
            try { RaidAI.BeforeBuildtiles(__instance); }
            catch (Exception ex) { PrireTo.Quiet.Once("Raid AI: path refresh", ex); }
        }
    }

    /// <summary>
    /// Times BuildTile and RebuildLinks, whichever exist. The prefix restarts one shared stopwatch,
    /// and the postfix adds its time to the tile or the link count by the original's name.
    /// </summary>
    [HarmonyPatch]
    internal static class Pathfinding_BuildCost_RaidAI
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            List<MethodBase> list = new List<MethodBase>();
            MethodInfo t = AccessTools.Method(typeof(Pathfinding), "BuildTile", null, null);
            MethodInfo l = AccessTools.Method(typeof(Pathfinding), "RebuildLinks", null, null);
            if (t != null) list.Add(t);
            if (l != null) list.Add(l);
            return list;
        }
        /// <summary>
        /// Only BuildTile is checked here. If RebuildLinks is absent, TargetMethods leaves it out
        /// and only BuildTile is patched.
        /// </summary>
        static bool Prepare() { return AccessTools.Method(typeof(Pathfinding), "BuildTile", null, null) != null; }
        private static void Prefix() { RaidAI.BuildStart(); }
        private static void Postfix(MethodBase __originalMethod)
        {
            try { RaidAI.BuildEnd(__originalMethod != null && __originalMethod.Name == "BuildTile"); }
            catch (Exception ex) { PrireTo.Quiet.Once("Raid AI: build cost", ex); }
        }
    }
    // [raid_ai]: smarter raiders. Only creatures a raid spawned under the full raid system (raider mode 0/1) are changed.
    internal static class RaidAI
    {
        private const string Sec = "raid_ai";
        // The raider mode on the creature's ZDO: 1 = full raid system, 2 = vanilla raider (a look-only raid), 0 = not stamped.
        internal static readonly int ModeHash = "zalnenex_raidmode".GetStableHashCode();
        /// <summary>
        /// True only during an event-spawner UpdateSpawnList, and during RunBearing.
        /// </summary>
        internal static bool InEventList;
        /// <summary>
        /// Diagnostic counters.
        /// </summary>
        internal static int Breaches, StuckBreaks, Bearings, BearingFallbacks, PathRefreshes;

        /// <summary>
        /// Each setting is read afresh on every access and clamped: breach radius 1 to 100, stuck
        /// time at least 0.5 s, door weight 1 to 100, spread 0 to 360.
        /// </summary>
        internal static bool BreachOn { get { return PrireTo.BalanceExtra.Flag(Sec, "breach", true); } }
        internal static float BreachRadius { get { return Mathf.Clamp(PrireTo.BalanceExtra.Num(Sec, "breach_radius", 25f), 1f, 100f); } }
        internal static float StuckSeconds { get { return Mathf.Max(0.5f, PrireTo.BalanceExtra.Num(Sec, "stuck_seconds", 4f)); } }
        internal static float DoorWeight { get { return Mathf.Clamp(PrireTo.BalanceExtra.Num(Sec, "door_weight", 4f), 1f, 100f); } }
        internal static bool OneDirection { get { return PrireTo.BalanceExtra.Flag(Sec, "one_direction", true); } }
        internal static float Spread { get { return Mathf.Clamp(PrireTo.BalanceExtra.Num(Sec, "direction_spread", 30f), 0f, 360f); } }
        /// <summary>
        /// 0 when faster_paths is off, which leaves the game's interval in place.
        /// </summary>
        internal static float PathRefresh { get { return PrireTo.BalanceExtra.Flag(Sec, "faster_paths", true) ? Mathf.Max(0f, PrireTo.BalanceExtra.Num(Sec, "path_refresh", 4f)) : 0f; } }

        // -1 = no valid ZDO (unknown), else the stamp.
        internal static int Mode(MonsterAI m)
        {
            // A valid ZDO without a stamp reads as 0.
            ZNetView nv = m != null ? m.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid()) return -1;
            return nv.GetZDO().GetInt(ModeHash, 0);
        }

        /// <summary>
        /// Modes 0 and 1 breach. Mode 2 and the unknown -1 are left to the game.
        /// </summary>
        internal static bool BreachFor(BaseAI ai)
        {
            MonsterAI m = ai as MonsterAI;
            if (m == null || !m.IsEventCreature() || !BreachOn) return false;
            int mode = Mode(m);
            return mode == 0 || mode == 1;
        }

        /// <summary>
        /// Matches by substring on the lowercased prefab name, so "torch" matches any prefab whose
        /// name contains it. Blank and "none" entries are skipped, and the list is read again on
        /// every call.
        /// </summary>
        private static bool NotPriority(Piece p)
        {
            string n = Utils.GetPrefabName(p.gameObject.name).ToLowerInvariant();
            foreach (string w in PrireTo.BalanceExtra.StrList(Sec, "not_priority", "torch, sconce").Split(','))
            {
                string t = w.Trim().ToLowerInvariant();
                if (t.Length > 0 && t != "none" && n.Contains(t)) return true;
            }
            return false;
        }

        // The pieces within breach_radius that carry a static target.
        private static List<KeyValuePair<Piece, StaticTarget>> Targets(Vector3 at, float radius)
        {
            // Only pieces whose StaticTarget has m_randomTarget set are kept.
            var pieces = new List<Piece>();
            Piece.GetAllPiecesInRadius(at, radius, pieces);
            var res = new List<KeyValuePair<Piece, StaticTarget>>();
            foreach (Piece p in pieces)
            {
                StaticTarget st = p != null ? p.GetComponent<StaticTarget>() : null;
                if (st != null && st.m_randomTarget) res.Add(new KeyValuePair<Piece, StaticTarget>(p, st));
            }
            return res;
        }

        // Doors and gates door_weight times as likely, wood before stone, the side facing the hunted player twice as likely.
        internal static StaticTarget WeightedRandom(MonsterAI m, float maxDistance)
        {
            // Roulette pick: a draw in [0, total] is reduced by each weight until it reaches zero.
            // Example with door_weight 4: a wood door on the side facing the target weighs 4 × 1.5
            // × 2 = 12, while a stone wall behind weighs 1. Returns null when no candidate is in
            // range.
            if (m == null) return null;
            Vector3 at = m.transform.position;
            List<KeyValuePair<Piece, StaticTarget>> all = Targets(at, Mathf.Max(maxDistance, BreachRadius));
            if (all.Count == 0) return null;
            Character target = m.m_targetCreature;
            // The direction is flattened to horizontal. With no target, or one within 0.1 m
            // horizontally, no side gets the facing bonus.
            Vector3 toward = target != null ? target.transform.position - at : Vector3.zero;
            toward.y = 0f;
            var weights = new List<float>();
            float total = 0f, door = DoorWeight;
            foreach (var kv in all)
            {
                float w = kv.Key.GetComponent<Door>() != null ? door : 1f;
                WearNTear wnt = kv.Key.GetComponent<WearNTear>();
                // Only Wood and HardWood get the 1.5 factor; other materials keep their weight.
                if (wnt != null && (wnt.m_materialType == WearNTear.MaterialType.Wood || wnt.m_materialType == WearNTear.MaterialType.HardWood)) w *= 1.5f;
                if (toward.sqrMagnitude > 0.01f)
                {
                    Vector3 d = kv.Key.transform.position - at;
                    d.y = 0f;
                    if (Vector3.Dot(d, toward) > 0f) w *= 2f;
                }
                weights.Add(w);
                total += w;
            }
            float r = UnityEngine.Random.value * total;
            for (int i = 0; i < all.Count; i++)
            {
                r -= weights[i];
                if (r <= 0f) { Breaches++; return all[i].Value; }
            }
            // Reached when rounding leaves the draw above zero after the loop: the last candidate
            // is taken.
            Breaches++;
            return all[all.Count - 1].Value;
        }

        // For raiders doors and gates are priority targets and the not_priority pieces are not: the closest such piece.
        internal static StaticTarget ClosestPriority(MonsterAI m)
        {
            // Uses breach_radius only. Doors qualify even without m_primaryTarget, other pieces
            // need it, and not_priority names are excluded even for doors. Returns null when
            // nothing qualifies.
            if (m == null) return null;
            Vector3 at = m.transform.position;
            StaticTarget best = null;
            float bestD = float.MaxValue;
            var pieces = new List<Piece>();
            Piece.GetAllPiecesInRadius(at, BreachRadius, pieces);
            foreach (Piece p in pieces)
            {
                StaticTarget st = p != null ? p.GetComponent<StaticTarget>() : null;
                if (st == null || NotPriority(p)) continue;
                if (p.GetComponent<Door>() == null && !st.m_primaryTarget) continue;
                float d = Vector3.Distance(at, p.transform.position);
                if (d < bestD) { bestD = d; best = st; }
            }
            return best;
        }

        /// <summary>
        /// Where a creature last stood and since when.
        /// </summary>
        private sealed class Still { public Vector3 Pos; public float Since; }
        /// <summary>
        /// Keyed by Unity instance ID. Entries are never removed one by one; the whole map is
        /// cleared once it passes 5000.
        /// </summary>
        private static readonly Dictionary<int, Still> s_still = new Dictionary<int, Still>();

        // A raider that stood still for stuck_seconds while hunting a player breaks in at once.
        internal static void StuckCheck(MonsterAI m)
        {
            if (m == null) return;
            int id = m.GetInstanceID();
            Vector3 pos = m.transform.position;
            float now = Time.time;
            // The timer restarts for a new creature, for a move of more than 1 m (squared distance
            // above 1), or when there is no target creature. So time accumulates only while a
            // creature hunts and stays within 1 m.
            if (!s_still.TryGetValue(id, out Still s) || (s.Pos - pos).sqrMagnitude > 1f || m.m_targetCreature == null)
            {
                if (s_still.Count > 5000) s_still.Clear();
                s_still[id] = new Still { Pos = pos, Since = now };
                return;
            }
            // An existing static target is kept. Resetting Since makes the next attempt wait
            // another full stuck_seconds.
            if (now - s.Since < StuckSeconds || m.m_targetStatic != null) return;
            m.m_targetStatic = WeightedRandom(m, BreachRadius);
            s.Since = now;
            if (m.m_targetStatic != null) StuckBreaks++;
        }

        // The running raid whose circle holds the point (vanilla raids excluded).
        private static RandomEvent RaidAt(Vector3 p)
        {
            RandEventSystem rs = RandEventSystem.instance;
            if (rs == null) return null;
            // Returns the first running or slotted raid that contains the point and has no record
            // or a record not marked Vanilla.
            foreach (RandomEvent r in RaidSpread.RunningOrSlot(rs))
            {
                if (r == null || !RaidSpread.Inside(r, p)) continue;
                RaidRec rec = RaidCircle.Rec(r, false);
                if (rec == null || !rec.Vanilla) return r;
            }
            return null;
        }

        /// <summary>
        /// Consecutive water misses per raid.
        /// </summary>
        private static readonly Dictionary<RandomEvent, int> s_misses = new Dictionary<RandomEvent, int>();

        // A raid's groups all come from its one bearing (within direction_spread). -1 = the game decides, 1 = found, 0 = none.
        internal static int OneBearing(SpawnSystem ss, SpawnSystem.SpawnData spawn, List<Player> allPlayers, out Vector3 spawnCenter, out Player target)
        {
            spawnCenter = Vector3.zero;
            target = null;
            // Acts only for event spawns with one_direction on and on the server; anything else
            // goes to the game.
            if (!InEventList || !OneDirection || spawn == null || allPlayers == null || ZoneSystem.instance == null || !RaidCircle.IsServer()) return -1;
            var inRaid = new List<KeyValuePair<Player, RandomEvent>>();
            foreach (Player p in allPlayers)
            {
                RandomEvent r = p != null ? RaidAt(p.transform.position) : null;
                if (r != null) inRaid.Add(new KeyValuePair<Player, RandomEvent>(p, r));
            }
            // If no player stands in a qualifying raid, the game decides.
            if (inRaid.Count == 0) return -1;
            // A random player inside a raid is chosen, and the group is placed relative to that
            // player.
            var pick = inRaid[UnityEngine.Random.Range(0, inRaid.Count)];
            RaidRec rec = RaidCircle.Rec(pick.Value, true);
            // A negative bearing means unset. The bearing is picked once and then stored on the
            // raid's record.
            if (rec.Bearing < 0f) rec.Bearing = PickBearing(pick.Value.m_pos, pick.Value.m_eventRange);
            s_misses.TryGetValue(pick.Value, out int miss);
            // Three misses running on that side: this group comes from a random side.
            if (miss >= 3) { s_misses[pick.Value] = 0; BearingFallbacks++; return -1; }
            float half = Spread * 0.5f;
            float a = rec.Bearing + UnityEngine.Random.Range(-half, half);
            // Example with bearing 90 and spread 30: a falls in [75, 105]. The point lies
            // spawn-distance metres from the player, at least 10, rotated about the vertical axis
            // from +z, so 90 points along +x.
            Vector3 at = pick.Key.transform.position + Quaternion.Euler(0f, a, 0f) * Vector3.forward * Mathf.Max(spawn.m_spawnDistance, 10f);
            float h = ZoneSystem.instance.GetGroundHeight(at);
            // Ground below the water level is a miss: no spawn this time, and the miss count
            // rises.
            if (h < ZoneSystem.instance.m_waterLevel)
            {
                s_misses[pick.Value] = miss + 1;
                return 0;
            }
            s_misses[pick.Value] = 0;
            // The spawn centre is set on the ground.
            at.y = h;
            spawnCenter = at;
            target = pick.Key;
            Bearings++;
            return 1;
        }

        // The raid's one bearing: the front of the base (RaidFront) or a random land side.
        internal static float PickBearing(Vector3 centre, float range)
        {
            var good = new List<float>();
            // Tests 16 sectors at 22.5° steps, and RaidFront.Land decides which are land.
            for (int i = 0; i < 16; i++)
            {
                float a = i * 22.5f;
                if (RaidFront.Land(centre, a)) good.Add(a);
            }
            float bearing;
            string line;
            // RaidFront.Pick's bearing wins when it succeeds, and its log line is written either
            // way.
            if (RaidFront.Pick(centre, range, a => RaidFront.Land(centre, a), good, out bearing, out line))
            {
                RaidFront.Log(line);
                return bearing;
            }
            RaidFront.Log(line);
            // A random land side, spread over its 22.5 degree sector; no land side = any side.
            float side = good.Count > 0 ? good[UnityEngine.Random.Range(0, good.Count)] : UnityEngine.Random.Range(0f, 360f);
            // The result is wrapped into [0, 360).
            return Mathf.Repeat(side + UnityEngine.Random.Range(-11.25f, 11.25f), 360f);
        }

        /// <summary>
        /// The game's interval, taken on the first call before any change.
        /// </summary>
        private static float s_gameInterval = -1f;

        // While the local player stands in a raid, paths are re-planned every path_refresh seconds; else the game's own interval.
        internal static void BeforeBuildtiles(Pathfinding pf)
        {
            if (pf == null) return;
            if (s_gameInterval < 0f) s_gameInterval = pf.m_updateInterval;
            float refresh = PathRefresh;
            Player p = Player.m_localPlayer;
            bool fast = refresh > 0f && p != null && RaidAt(p.transform.position) != null;
            // Min keeps the raid interval from being slower than the game's own. The field is
            // written only on a change, and PathRefreshes counts each switch to the fast value.
            float want = fast ? Mathf.Min(refresh, s_gameInterval) : s_gameInterval;
            if (pf.m_updateInterval != want)
            {
                pf.m_updateInterval = want;
                if (fast) PathRefreshes++;
            }
        }

        /// <summary>
        /// A single stopwatch shared by BuildStart and BuildEnd.
        /// </summary>
        private static readonly System.Diagnostics.Stopwatch s_watch = new System.Diagnostics.Stopwatch();
        internal static int Tiles, Links;
        internal static double CostMs;
        private static float s_logAt = -1f;

        internal static void BuildStart() { s_watch.Reset(); s_watch.Start(); }

        // The path build cost, written to the log once a minute while it is being spent.
        internal static void BuildEnd(bool tile)
        {
            s_watch.Stop();
            if (tile) Tiles++; else Links++;
            CostMs += s_watch.Elapsed.TotalMilliseconds;
            float now = Time.realtimeSinceStartup;
            // The first call only schedules a log a minute ahead. A line is written at the first
            // build after that time, so it can cover more than a minute; the totals then reset.
            if (s_logAt < 0f) s_logAt = now + 60f;
            if (now < s_logAt) return;
            s_logAt = now + 60f;
            Debug.Log("[ZalneNex] raid AI: path cost " + CostMs.ToString("0.0") + " ms for " + Tiles + " tiles and " + Links + " link rebuilds in the last minute ([raid_ai] path_refresh " + PathRefresh.ToString("0.#") + " s).");
            Tiles = 0; Links = 0; CostMs = 0;
        }

        // ---- live probes ----

        private static GameObject Place(string prefab, Vector3 at, long creator)
        {
            // Returns null without a scene or prefab. The piece is set on the ground and its ZDO
            // stamped with the creator ID.
            GameObject pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (pf == null) return null;
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            GameObject go = UnityEngine.Object.Instantiate(pf, at, Quaternion.identity);
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid()) nv.GetZDO().Set(ZDOVars.s_creator, creator);
            return go;
        }

        /// <summary>
        /// The creature is added to made for cleanup before any other check. Event status and mode
        /// 1 make BreachFor accept it.
        /// </summary>
        private static MonsterAI Raider(Vector3 at, List<GameObject> made)
        {
            GameObject go = Place("Greydwarf", at, 0L);
            if (go == null) return null;
            made.Add(go);
            MonsterAI m = go.GetComponent<MonsterAI>();
            if (m == null) return null;
            m.SetEventCreature(true);
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid()) nv.GetZDO().Set(ModeHash, 1);
            return m;
        }

        // Breach: a raider among six walls and a door picks the door about door_weight times as often as one wall.
        internal static IEnumerator RunBreach(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            Player p = Player.m_localPlayer;
            if (p == null || ZNetScene.instance == null || ZoneSystem.instance == null || !RaidCircle.IsServer()) { skip("raidbreach", "needs a local world (host = server) with a player"); yield break; }
            var made = new List<GameObject>();
            try
            {
                // Layout 40 m ahead of the player: the door 3 m to +x of the centre, six half
                // walls on a 3 m ring at 60° steps, and the raider at the centre.
                Vector3 c = p.transform.position + Vector3.forward * 40f;
                long pid = p.GetPlayerID();
                GameObject door = Place("wood_door", c + Vector3.right * 3f, pid);
                if (door != null) made.Add(door);
                for (int i = 0; i < 6; i++) { GameObject w = Place("wood_wall_half", c + Quaternion.Euler(0f, 60f * i, 0f) * Vector3.forward * 3f, pid); if (w != null) made.Add(w); }
                MonsterAI m = Raider(c, made);
                // 8 objects are the door, the six walls and the raider.
                if (door == null || m == null || made.Count < 8) { skip("raidbreach", "wood_door / wood_wall_half / Greydwarf prefab missing"); yield break; }
                yield return null;
                check("raidbreach: a raid creature breaches", BreachFor(m), "mode " + Mode(m));
                StaticTarget doorTarget = door.GetComponent<StaticTarget>();
                int doorHits = 0, n = 700;
                // 700 picks with maxDistance 10, which breach_radius may widen.
                for (int i = 0; i < n; i++) if (WeightedRandom(m, 10f) == doorTarget) doorHits++;
                // The door and the walls are all wood and the raider has no target, so only
                // door_weight separates them. Example with weight 4: the door expects 4/10 of 700
                // = 280 hits and each wall 70, a ratio of 4. The check accepts 0.6 to 1.5 times
                // the weight, and 99 stands for a door hit on every pick.
                float perWall = (n - doorHits) / 6f;
                float ratio = perWall > 0f ? doorHits / perWall : 99f;
                check("raidbreach: the door is picked about door_weight (" + DoorWeight.ToString("0.#") + ") times as often as a wall", ratio > DoorWeight * 0.6f && ratio < DoorWeight * 1.5f, "door " + doorHits + " of " + n + ", ratio " + ratio.ToString("0.0"));
                check("raidbreach: the door is the priority target", ClosestPriority(m) == doorTarget, "");
            }
            finally { foreach (GameObject go in made) RaidCircle.Kill(go); }
        }

        // One bearing: every group of a raid comes from within direction_spread of its bearing.
        internal static IEnumerator RunBearing(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            Player p = Player.m_localPlayer;
            RandEventSystem rs = RandEventSystem.instance;
            if (p == null || rs == null || ZoneSystem.instance == null || !RaidCircle.IsServer() || !OneDirection) { skip("raidbearing", "needs a local world (host = server) with a player and one_direction on"); yield break; }
            // A test raid at the player's position, 96 m across, is added to RaidSpread.Extras so
            // RaidAt finds it. InEventList is set as UpdateSpawnList would set it.
            var ev = new RandomEvent { m_name = "zalnenex_test_bearing", m_pos = p.transform.position, m_eventRange = 96f };
            // Creates the raid record, so the bearing OneBearing picks is stored where the check
            // can read it.
            RaidRec rec = RaidCircle.Rec(ev, true);
            RaidSpread.Extras.Add(ev);
            InEventList = true;
            try
            {
                var spawn = new SpawnSystem.SpawnData { m_spawnDistance = 30f };
                var players = new List<Player> { p };
                int inside = 0, found = 0;
                for (int i = 0; i < 100; i++)
                {
                    if (OneBearing(null, spawn, players, out Vector3 at, out Player who) != 1) continue;
                    found++;
                    float a = Quaternion.LookRotation(at - p.transform.position).eulerAngles.y;
                    // The allowed deviation is half the spread plus 1°.
                    if (Mathf.Abs(Mathf.DeltaAngle(a, rec.Bearing)) <= Spread * 0.5f + 1f) inside++;
                }
                check("raidbearing: all groups come from the raid's one bearing", found > 0 && inside == found, inside + " of " + found + " within " + Spread.ToString("0") + " deg of " + rec.Bearing.ToString("0"));
            }
            finally
            {
                // Restores the flag and removes the test raid whatever the outcome.
                InEventList = false;
                RaidSpread.Extras.Remove(ev);
            }
            yield break;
        }

        // Faster paths: inside a raid the path interval is path_refresh; outside it is the game's again.
        internal static IEnumerator RunPath(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            Player p = Player.m_localPlayer;
            Pathfinding pf = UnityEngine.Object.FindObjectOfType<Pathfinding>();
            if (p == null || pf == null || RandEventSystem.instance == null || PathRefresh <= 0f) { skip("raidpath", "needs a world with pathfinding and faster_paths on"); yield break; }
            var ev = new RandomEvent { m_name = "zalnenex_test_path", m_pos = p.transform.position, m_eventRange = 96f };
            RaidSpread.Extras.Add(ev);
            try
            {
                // The interval is read with the test raid present, then again after removing it,
                // to compare the inside and outside values.
                BeforeBuildtiles(pf);
                float inRaid = pf.m_updateInterval;
                RaidSpread.Extras.Remove(ev);
                BeforeBuildtiles(pf);
                check("raidpath: paths are re-planned every path_refresh s in a raid, at the game's pace outside", Mathf.Abs(inRaid - Mathf.Min(PathRefresh, s_gameInterval)) < 0.01f && Mathf.Abs(pf.m_updateInterval - s_gameInterval) < 0.01f, "in raid " + inRaid.ToString("0.#") + " s, outside " + pf.m_updateInterval.ToString("0.#") + " s");
            }
            finally { RaidSpread.Extras.Remove(ev); BeforeBuildtiles(pf); }
            yield break;
        }
    }
}
