/*
 * Holds the settings, the container registry and the reach checks that let tamed creatures eat
 * from nearby player-built containers. Settings come from the auto_feed config section and are
 * re-read at most every two seconds through the property getters; the Test* fields override them
 * when set. Containers enter the registry through Add and Remove, which keep only constructed
 * ones, and Nearby drops destroyed entries while collecting those in range, bumping Version
 * whenever the list changes. Ready must succeed before the reflected MoveTo and LookAt delegates
 * can be used, and CanReach asks the engine's pathfinder whether a path ends close enough to the
 * chest.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ObdeNix
{
    // Tame auto-feed from nearby containers: settings, the container registry and the reach test.
    internal static class AutoFeed
    {
        internal const string Section = "auto_feed";
        internal const string OldGuid = "vapok.mods.AutoFeedRedux";
        internal const string DefaultBanned = "SerpentMeat, BjornMeat, BoneMawSerpentMeat, GiantBloodSack";

        internal static string TestBanned; // tests
        internal static List<Container> TestOnly;
        internal static int Consumed;
        internal static int Protected;
        internal static int Unreached;
        internal static bool Trace;
        internal static int LoggedFeeds;
        /// <summary>
        /// Null until Ready binds it; both delegates are open-instance, so the BaseAI to act on is
        /// passed as the first argument.
        /// </summary>
        internal static MoveToFn MoveTo;
        internal static LookAtFn LookAt;

        private static bool s_ready;
        private static bool s_readyChecked;
        private static string s_bannedRaw, s_testBannedRaw;

        /// <summary>
        /// Each reflected handle is null when the game lacks that member, and Ready refuses to
        /// report success if any of these is null.
        /// </summary>
        internal static readonly FieldInfo f_consumeTarget = AccessTools.Field(typeof(MonsterAI), "m_consumeTarget");
        internal static readonly FieldInfo f_animator = AccessTools.Field(typeof(BaseAI), "m_animator");
        internal static readonly FieldInfo f_containerView = AccessTools.Field(typeof(Container), "m_nview");
        internal static readonly MethodInfo m_resetFeeding = AccessTools.Method(typeof(Tameable), "ResetFeedingTimer");

        internal delegate bool MoveToFn(BaseAI ai, float dt, Vector3 point, float dist, bool run);
        internal delegate void LookAtFn(BaseAI ai, Vector3 point);

        internal static bool Ready()
        {
            // The outcome is cached after the first call, so a failed lookup is never retried and
            // the warning is logged only once.
            if (s_readyChecked) return s_ready;
            s_readyChecked = true;
            try
            {
                // The game's own two steps, resolved once.
                MethodInfo move = AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
                MethodInfo look = AccessTools.Method(typeof(BaseAI), "LookAt", new[] { typeof(Vector3) });
                // The return-type check is needed because CreateDelegate would throw if the method
                // did not return bool as MoveToFn does.
                if (move != null && move.ReturnType == typeof(bool))
                    MoveTo = (MoveToFn)Delegate.CreateDelegate(typeof(MoveToFn), move);
                if (look != null)
                    LookAt = (LookAtFn)Delegate.CreateDelegate(typeof(LookAtFn), look);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[ZalneNex] auto feed: " + ex.Message);
            }
            // UpdateConsumeItem is only checked for existence here, so feeding is switched off as
            // a whole if it is missing.
            s_ready = MoveTo != null && LookAt != null
                   && f_consumeTarget != null && f_animator != null && f_containerView != null
                   && AccessTools.Method(typeof(MonsterAI), "UpdateConsumeItem", new[] { typeof(Humanoid), typeof(float) }) != null;
            if (!s_ready) Debug.LogWarning("[ZalneNex] auto feed: a game member it needs is missing (game update?) - tames will not feed from chests.");
            return s_ready;
        }

        /// <summary>
        /// Tri-state cache: -1 not yet known, 0 old mod absent, 1 present.
        /// </summary>
        private static int s_old = -1;

        internal static bool OldModPresent
        {
            get
            {
                if (TestOldMod >= 0) return TestOldMod == 1;
                if (s_old >= 0) return s_old == 1;
                PluginInfo info;
                bool found = Chainloader.PluginInfos.TryGetValue(OldGuid, out info) && info != null && info.Instance != null;
                // A negative answer before ZNet exists is not cached, so the lookup runs again
                // once plugins are loaded; a positive answer is cached at once and warned about a
                // single time.
                if (!found && ZNet.instance == null) return false; // plugins are not loaded yet
                s_old = found ? 1 : 0;
                if (found) Debug.LogWarning("[ZalneNex] AutoFeedRedux still installed - ZalneNex auto feed off; remove the old mod (Vapok-AutoFeedRedux).");
                return found;
            }
        }

        private static float s_nextRead = -1f;
        private static bool s_enabled = true, s_walk = true, s_protect = true, s_tamedOnly = false, s_mustReach = true;
        private static float s_range = 30f, s_walkDist = 1f;
        private static HashSet<string> s_banned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static HashSet<string> s_testBanned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static void Read()
        {
            float now = Time.unscaledTime;
            // Unscaled time keeps the throttle running while the game is paused; s_nextRead starts
            // at -1, so the first call always reads.
            if (now < s_nextRead) return;
            s_nextRead = now + 2f;
            try
            {
                s_enabled = PrireTo.BalanceExtra.Flag(Section, "enabled", true);
                // Clamped so range is never negative and the walk distance never drops below 0.1.
                s_range = Mathf.Max(0f, PrireTo.BalanceExtra.Num(Section, "range", 30f));
                s_walk = PrireTo.BalanceExtra.Flag(Section, "walk_to_chest", true);
                s_walkDist = Mathf.Max(0.1f, PrireTo.BalanceExtra.Num(Section, "walk_distance", 1f));
                s_protect = PrireTo.BalanceExtra.Flag(Section, "protect_chests", true);
                s_tamedOnly = PrireTo.BalanceExtra.Flag(Section, "tamed_only", false);
                s_mustReach = PrireTo.BalanceExtra.Flag(Section, "must_reach", true);
                string raw = PrireTo.BalanceExtra.StrList(Section, "banned_foods", DefaultBanned);
                // The set is rebuilt only when the raw string changes, so the two-second re-read
                // costs no parsing when the config is unchanged.
                if (raw != s_bannedRaw) { s_bannedRaw = raw; s_banned = ParseList(raw); }
            }
            catch (Exception ex) { Debug.LogWarning("[ZalneNex] auto feed settings: " + ex.Message); }
        }

        /// <summary>
        /// Splits on commas, trims each entry and drops empty ones; for example " SerpentMeat,
        /// ,bjornmeat" gives two entries, and "BjornMeat" then matches because the set ignores
        /// case. Null or empty input gives an empty set.
        /// </summary>
        internal static HashSet<string> ParseList(string raw)
        {
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(raw)) return set;
            foreach (string s in raw.Split(','))
            {
                string t = s.Trim();
                if (t.Length > 0) set.Add(t);
            }
            return set;
        }

        /// <summary>
        /// -1 means no override; for the integer flags 0 forces false and 1 forces true, and any
        /// non-negative TestRange replaces the configured range.
        /// </summary>
        internal static int TestEnabled = -1, TestProtect = -1, TestOldMod = -1, TestMustReach = -1;
        internal static float TestRange = -1f;
        internal static bool Enabled { get { Read(); return TestEnabled >= 0 ? TestEnabled == 1 : s_enabled; } }
        internal static float Range { get { Read(); return TestRange >= 0f ? TestRange : s_range; } }
        internal static bool Walk { get { Read(); return s_walk; } }
        internal static float WalkDistance { get { Read(); return s_walkDist; } }
        internal static bool Protect { get { Read(); return TestProtect >= 0 ? TestProtect == 1 : s_protect; } }
        internal static bool TamedOnly { get { Read(); return s_tamedOnly; } }
        // Only feed if the tame can get there (reads the engine's path).
        internal static bool MustReach { get { Read(); return TestMustReach >= 0 ? TestMustReach == 1 : s_mustReach; } }
        internal static HashSet<string> Banned
        {
            get
            {
                Read();
                // When TestBanned is set, it replaces the configured list and is parsed again only
                // when the string changes.
                if (TestBanned == null) return s_banned;
                if (TestBanned != s_testBannedRaw) { s_testBannedRaw = TestBanned; s_testBanned = ParseList(TestBanned); }
                return s_testBanned;
            }
        }

        internal static bool IsBanned(string prefabName)
        {
            HashSet<string> b = Banned;
            return b.Count > 0 && prefabName != null && b.Contains(prefabName);
        }

        internal static bool IsPlayerContainer(Container c)
        {
            // The loot prefixes are checked before the Piece test, so a treasure or loot container
            // is excluded even if it carries a Piece component.
            if (c == null || string.IsNullOrEmpty(c.name) || c.GetInventory() == null) return false;
            if (c.name.StartsWith("TreasureChest", StringComparison.OrdinalIgnoreCase)) return false; // dungeon loot
            if (c.name.StartsWith("loot_", StringComparison.OrdinalIgnoreCase)) return false;
            // Constructed containers: a real Piece, or a "piece_" prefab.
            if (c.GetComponent<Piece>() != null) return true;
            return c.name.StartsWith("piece_", StringComparison.OrdinalIgnoreCase);
        }

        internal static readonly List<Container> All = new List<Container>();
        internal static int Version;

        internal static void Add(Container c)
        {
            // Duplicates and rejected containers leave Version unchanged, so a changed Version
            // always means the list really changed.
            if (!IsPlayerContainer(c) || All.Contains(c)) return;
            All.Add(c);
            Version++;
        }

        internal static void Remove(Container c)
        {
            if (c == null) return;
            if (All.Remove(c)) Version++;
        }

        // Destroyed containers fall out of the list here.
        internal static void Nearby(Vector3 center, float range, List<Container> into)
        {
            into.Clear();
            float r2 = range * range;
            // Walks backwards so RemoveAt does not skip the next entry; Unity's overloaded null
            // check also catches destroyed objects.
            for (int i = All.Count - 1; i >= 0; i--)
            {
                Container c = All[i];
                if (c == null) { All.RemoveAt(i); Version++; continue; }
                if (TestOnly != null && !TestOnly.Contains(c)) continue; // tests only
                // Compares squared 3D distance to avoid a square root; with range 30 a container
                // counts if its squared distance is at most 900.
                if ((c.transform.position - center).sqrMagnitude <= r2) into.Add(c);
            }
        }

        /// <summary>
        /// Adds a fixed 0.25 and uses 0.5 as the radius when there is no body; for example a walk
        /// distance of 1 and a radius of 0.5 give 1.75.
        /// </summary>
        internal static float ReachDistance(Character body)
        {
            // walk_distance + the animal's radius.
            return WalkDistance + (body != null ? body.GetRadius() : 0.5f) + 0.25f;
        }

        internal static float DistXZ(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        internal static bool Within(Vector3 pos, Vector3 chestPoint, Character body)
        {
            // Horizontal distance against the reach plus a 2-unit height tolerance; for example
            // pos (0,0,0) and point (1,1.5,1) give 1.41 horizontally and 1.5 vertically, which
            // passes with a reach of 1.75.
            return DistXZ(pos, chestPoint) <= ReachDistance(body) && Mathf.Abs(pos.y - chestPoint.y) <= 2f;
        }

        // Would the engine's path let the animal actually get to it?
        internal static bool CanReach(BaseAI ai, Character body, Vector3 from, Container c)
        {
            if (ai == null || c == null || Pathfinding.instance == null) return false;
            // Flying creatures are not limited by the ground path, so they skip the path query.
            if (body != null && body.IsFlying()) return true;
            Vector3 targetPos = c.transform.position; // the path aims at the chest centre
            // s_path is one shared static buffer that GetPath refills on each call, so the result
            // must be read before the next CanReach call.
            if (!Pathfinding.instance.GetPath(from, targetPos, s_path, ai.m_pathAgentType, true, false, false) || s_path.Count == 0) return false;
            Vector3 end = s_path[s_path.Count - 1];
            Piece target = c.GetComponent<Piece>();
            // The path aims at the chest centre, so its end is compared with the closest point on
            // the chest's Piece; a container without a Piece falls back to its centre.
            return Within(end, target != null ? target.FindClosestPoint(end) : targetPos, body);
        }

        internal static ZNetView ViewOf(Container c)
        {
            // Reads the private view field by reflection and returns null if the value is missing
            // or is not a ZNetView.
            return c != null ? f_containerView.GetValue(c) as ZNetView : null;
        }

        /// <summary>
        /// True only on a dedicated server; false when there is no ZNet at all.
        /// </summary>
        internal static bool Headless() { return ZNet.instance != null && ZNet.instance.IsDedicated(); }
        private static readonly List<Vector3> s_path = new List<Vector3>();
        internal static float LastConsumeDistance = -1f;
        internal static string LastConsume = "";
    }
}
