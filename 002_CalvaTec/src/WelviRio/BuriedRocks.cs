using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using PrireTo;
using HarmonyLib;
using UnityEngine;

namespace WelviRio
{
    // Some big rocks keep standing after every part they still have has sunk under the ground. Removing such a
    // rock drops the ore its live parts would still give, so it is the same as mining it down.
    //
    // Two ways to catch them:
    //  * when the rock loads (Awake), once the area and the terrain around it are ready;
    //  * right after a hit (from the RPC_Damage postfix).
    // Both use the same check: five points under each live part's bounds have ground, the part's top is not
    // above the lowest ground plus the margin, and every live part has a live collider. No terrain data yet
    // means 'not yet': the rock waits.
    internal static class BuriedRocks
    {
        internal const float SettleSeconds = 2f;        // terrain can take a moment to arrive after load
        internal const float GiveUpSeconds = 90f;       // after this long an undecided rock is kept
        internal const float Reach = 24f;               // the area this far around the rock has to be ready

        internal static bool Bypass;
        internal static bool TestNoOre;
        internal static int Removed => s_removed;        // rocks this session (status line / log)
        internal static int OreParts;                    // live parts dropped ore from (sanity log)
        internal static int OreItems;

        private static int s_cursor, s_removed, s_byHit, s_byLoad, s_logged;
        private static float s_nextLog;
        private static GameObject s_ticker;

        internal static bool Active => !Bypass && BalanceExtra.Flag("mining", "remove_buried_remains", true);
        /// <summary>
        /// Read each time it is used and clamped to 0–5 metres.
        /// </summary>
        internal static float Margin => Mathf.Clamp(BalanceExtra.Num("mining", "buried_margin", 1f), 0f, 5f);
        internal static bool OreDrops => !TestNoOre && BalanceExtra.Flag("mining", "buried_ore_drops", true);

        private static readonly FieldInfo s_areas = AccessTools.Field(typeof(MineRock5), "m_hitAreas");
        private static readonly FieldInfo s_nview = AccessTools.Field(typeof(MineRock5), "m_nview");
        private static readonly FieldInfo s_allDestroyed = AccessTools.Field(typeof(MineRock5), "m_allDestroyed");
        private static readonly MethodInfo s_checkForUpdate = AccessTools.Method(typeof(MineRock5), "CheckForUpdate");
        private static readonly Type s_areaType = AccessTools.Inner(typeof(MineRock5), "HitArea");
        internal static readonly FieldInfo AreaHealth = s_areaType != null ? AccessTools.Field(s_areaType, "m_health") : null;
        internal static readonly FieldInfo AreaCollider = s_areaType != null ? AccessTools.Field(s_areaType, "m_collider") : null;

        /// <summary>
        /// Since is when waiting began, Hit marks a rock queued after a hit, and NextAt is the
        /// earliest time of the next look.
        /// </summary>
        private sealed class Entry { internal MineRock5 Rock; internal ZNetView Nv; internal int Id; internal float Since; internal bool Hit; internal float NextAt; }
        private static readonly List<Entry> s_queue = new List<Entry>();
        private static readonly HashSet<int> s_seen = new HashSet<int>();
        private static readonly Dictionary<int, string> s_decisions = new Dictionary<int, string>();
        private static readonly List<MineRock5> s_pending = new List<MineRock5>();   // rocks that woke before ZNetView
        private static int s_pendingFrame = -1;

        // what happened to a rock - diagnostics + the debug menu; empty until the rock has been looked at
        internal static string Decision(int id) { return s_decisions.TryGetValue(id, out var d) ? d : null; }

        // the rock's hit areas (reflection - nested class + private fields)
        internal static IList Areas(MineRock5 r)
        {
            return r != null && s_areas != null ? s_areas.GetValue(r) as IList : null;
        }

        private static ZNetView View(MineRock5 r)
        {
            return r != null && s_nview != null ? s_nview.GetValue(r) as ZNetView : null;
        }

        // the lowest ground height under a bounds (centre and four corners). false when any of the
        // five has no terrain data loaded yet - the caller waits
        internal static bool LowestGround(Bounds bd, out float g)
        {
            g = float.MaxValue;
            Vector3 c = bd.center, e = bd.extents;
            // These are the centre and the four corners of the footprint, all at the centre's
            // height. Only their x and z matter for the ground lookup.
            Vector3[] pts = { c, c + new Vector3(e.x, 0, e.z), c + new Vector3(-e.x, 0, e.z),
                c + new Vector3(e.x, 0, -e.z), c + new Vector3(-e.x, 0, -e.z) };
            foreach (var p in pts)
            {
                // The first point without terrain data ends the loop, so g is partial and must not
                // be used when this returns false.
                if (!ZoneSystem.instance.GetGroundHeight(p, out float h)) return false;
                g = Mathf.Min(g, h);
            }
            return true;
        }

        // 1 = eligible, 0 = kept, -1 = not yet decidable (something still moving / loading)
        internal static int Eligible(MineRock5 rock, out string why)
        {
            why = "";
            var nv = View(rock);
            // A rock without a valid ZNetView is kept, and Decide drops it.
            if (nv == null || !nv.IsValid()) { why = "gone"; return 0; }
            var areas = Areas(rock);
            if (areas == null || areas.Count == 0 || AreaHealth == null || AreaCollider == null)
            { why = "no parts readable"; return 0; }
            int broken = 0, live = 0;
            foreach (var a in areas)
            {
                if ((float)AreaHealth.GetValue(a) > 0f) live++; else broken++;
            }
            // With no live part left, the rock is not handled here.
            if (live == 0) { why = "every part broken (the game removes it itself)"; return 0; }
            // A rock with no broken part is never removed, however deep it sits.
            if (broken == 0) { why = "untouched (" + live + " parts) - never removed"; return 0; }
            // No world yet means the rock waits rather than being kept.
            if (ZoneSystem.instance == null) { why = "no world"; return -1; }
            // terrain around the rock still waiting for a rebuild: judge it later
            if (Heightmap.HaveQueuedRebuild(rock.transform.position, 24f)) { why = "terrain still rebuilding"; return -1; }
            float margin = Margin;
            for (int i = 0; i < areas.Count; i++)
            {
                var a = areas[i];
                if ((float)AreaHealth.GetValue(a) <= 0f) continue;
                var col = AreaCollider.GetValue(a) as Collider;
                if (col == null || !col.enabled || !col.gameObject.activeInHierarchy)
                { why = "part " + i + " has no live collider - kept"; return 0; }
                Bounds bd = col.bounds;
                if (!LowestGround(bd, out float g)) { why = "no terrain under part " + i + " yet"; return -1; }
                // Example: with margin 1 and ground 10.2, a top of 11.0 counts as buried because
                // 11.0 ≤ 11.2. A top of 11.3 keeps the rock.
                if (bd.max.y > g + margin)
                { why = live + " of " + areas.Count + " parts standing; part " + i + " is above the ground (top "
                    + bd.max.y.ToString("0.00") + ", ground " + g.ToString("0.00") + ")"; return 0; }
            }
            why = live + " of " + areas.Count + " parts standing, all buried (" + broken + " broken)";
            return 1;
        }

        internal enum Verdict { Wait, Kept, Removed }

        // looks, and on an eligible rock owned here drops ore and destroys it through ZNetView
        internal static Verdict Judge(MineRock5 rock, bool afterHit, out string why)
        {
            int e = Eligible(rock, out why);
            if (e < 0) return Verdict.Wait;
            if (e == 0) return Verdict.Kept;
            if (!Active) { why += " - kept (switched off / bypassed)"; return Verdict.Kept; }
            var nv = View(rock);
            // AfterHit only calls this on the owner, so this branch is reached from the load
            // queue. There the rock stays queued until the owner check in Decide.
            if (!nv.IsOwner()) { why += " - not the owner, left to the owner"; return Verdict.Wait; }
            int ore = DropBuriedOre(rock);
            if (ore > 0) why += " - " + ore + " ore dropped";
            nv.Destroy();
            // mark the rock as fully destroyed
            if (s_allDestroyed != null) s_allDestroyed.SetValue(rock, true);
            s_removed++;
            if (afterHit) s_byHit++; else s_byLoad++;
            why += " - removed " + (afterHit ? "after a hit" : "at load");
            return Verdict.Removed;
        }

        // ore rocks drop their drop list once for every live hit area, placed on the ground at that area
        private static int DropBuriedOre(MineRock5 rock)
        {
            if (!OreDrops || rock == null || rock.m_dropItems == null || !MineRock5_UpdateSupport.IsOreDeposit(rock)) return 0;
            var areas = Areas(rock);
            if (areas == null || AreaHealth == null) return 0;
            var wanted = new Dictionary<GameObject, int>();
            var spot = new Dictionary<GameObject, Vector3>();
            int live = 0;
            foreach (var a in areas)
            {
                if ((float)AreaHealth.GetValue(a) <= 0f) continue;
                live++;
                var col = AreaCollider != null ? AreaCollider.GetValue(a) as Collider : null;
                Vector3 p = col != null ? col.bounds.center : rock.transform.position;
                // The spot is put 0.5 above the higher of the ground and the part's centre.
                // Example: a centre at y 8 over ground at 10 gives 10.5, so ore from a buried part
                // lands above the ground.
                p.y = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float g)
                    ? Mathf.Max(g, p.y) + 0.5f : p.y + 0.5f;
                // The drop list is rolled once per live part, so three live parts give three
                // rolls. Counts are merged by prefab, and every copy of a prefab spawns at the
                // spot of the first part that rolled it.
                var list = rock.m_dropItems.GetDropList();
                foreach (var prefab in list)
                {
                    if (prefab == null) continue;
                    wanted.TryGetValue(prefab, out int c);
                    wanted[prefab] = c + 1;
                    if (!spot.ContainsKey(prefab)) spot[prefab] = p;
                }
            }
            int made = 0;
            foreach (var kv in wanted)
            {
                // spawned in stacks of at most the item's max stack size
                var idrop = kv.Key.GetComponent<ItemDrop>();
                int stack = idrop != null && idrop.m_itemData != null && idrop.m_itemData.m_shared != null
                    ? Mathf.Max(1, idrop.m_itemData.m_shared.m_maxStackSize) : 1;
                // Example: 120 items with a max stack of 50 spawn as 50, 50 and 20.
                for (int left = kv.Value; left > 0; )
                {
                    int n = Mathf.Min(left, stack);
                    var go = UnityEngine.Object.Instantiate(kv.Key, spot[kv.Key] + UnityEngine.Random.insideUnitSphere * 0.3f, Quaternion.identity);
                    ItemDrop.OnCreateNew(go);
                    var id = go.GetComponent<ItemDrop>();
                    // A single item keeps the stack the prefab spawns with.
                    if (id != null && n > 1) id.SetStack(n);
                    left -= n;
                }
                // This counts items, not spawned objects.
                made += kv.Value;
            }
            OreParts += live;
            OreItems += made;
            return made;
        }

        private static void Note(int id, string text)
        {
            // The log is kept bounded by dropping all notes once it holds more than 5000.
            if (s_decisions.Count > 5000) s_decisions.Clear();
            s_decisions[id] = text;
        }

        // checked right after a hit; only the owner acts, a rock that cannot be decided yet is queued
        internal static void AfterHit(MineRock5 rock)
        {
            var nv = View(rock);
            // Only the owner judges a rock after a hit.
            if (rock == null || nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            string why;
            Verdict v = Judge(rock, true, out why);
            int id = rock.gameObject.GetInstanceID();
            Note(id, Utils.GetPrefabName(rock.gameObject) + ": " + why);
            if (v == Verdict.Wait)
            {
                // The start time is set back by SettleSeconds so a rock queued after a hit skips
                // the settle wait and is looked at on the next tick. Its 90 s give-up is counted
                // from that earlier time, which is 88 s after the hit.
                s_queue.Add(new Entry { Rock = rock, Nv = nv, Id = id, Since = Time.time - SettleSeconds, Hit = true });
                EnsureTicker();
            }
        }

        internal static void Queue(MineRock5 rock)
        {
            if (rock == null) return;
            // The rock's own ZNetView component is used when the field gives none.
            var nv = View(rock) ?? rock.GetComponent<ZNetView>();
            if (nv == null) return;
            if (!nv.IsValid())   // not registered yet - re-check on a later frame
            {
                // This return only fires during Tick's re-queue pass, when s_pendingFrame equals
                // the current frame.
                if (s_pendingFrame == Time.frameCount) return;
                // The pending list is capped at 100000 rocks. Past that, an unregistered rock is
                // not queued.
                if (s_pending.Count < 100000) { s_pending.Add(rock); EnsureTicker(); }
                return;
            }
            int id = rock.gameObject.GetInstanceID();
            // Each rock instance is queued from load only once. Clearing the set lets rocks be
            // queued and decided again.
            if (!s_seen.Add(id)) return;
            if (s_seen.Count > 200000) s_seen.Clear();   // safety: a fresh sweep just re-decides
            s_queue.Add(new Entry { Rock = rock, Nv = nv, Id = id, Since = Time.time });
            EnsureTicker();
        }

        private static void EnsureTicker()
        {
            if (s_ticker == null)
            {
                s_ticker = new GameObject("ZalneNexBuriedRocks");
                // A single ticker is created and kept across scene loads.
                UnityEngine.Object.DontDestroyOnLoad(s_ticker);
                s_ticker.AddComponent<Ticker>();
            }
        }

        private static bool Decide(Entry e)
        {
            // A rock that is gone or no longer registered leaves the queue.
            if (e.Rock == null || e.Nv == null || !e.Nv.IsValid()) return true;
            float age = Time.time - e.Since;
            if (age < SettleSeconds) return false;
            Vector3 p = e.Rock.transform.position;
            string name = Utils.GetPrefabName(e.Rock.gameObject);
            // Rocks above y 3000 are taken to be in a dungeon and are dropped from the queue
            // unchecked.
            if (p.y > 3000f) { Note(e.Id, name + ": in a dungeon - not checked"); return true; }
            if (Time.time < e.NextAt) return false;
            string why;
            // After GiveUpSeconds, only a rock that is eligible but owned elsewhere keeps waiting.
            // It is looked at again every 10 s with no upper limit, and every other outcome ends
            // in 'kept'.
            if (age > GiveUpSeconds)
            {
                // last check: an eligible rock still needs an owner here
                if (Eligible(e.Rock, out why) == 1 && !e.Nv.IsOwner())
                { e.NextAt = Time.time + 10f; Note(e.Id, name + ": " + why + " - waiting to own it"); return false; }
                Note(e.Id, name + ": " + why + " - gave up after " + GiveUpSeconds.ToString("0") + " s, kept");
                return true;
            }
            // the area and the ground around it have to be here before the colliders and terrain are judged
            if (ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(p)) return false;
            for (int k = 0; k < 4; k++)
            {
                float dx = k == 0 ? Reach : k == 1 ? -Reach : 0f;
                float dz = k == 2 ? Reach : k == 3 ? -Reach : 0f;
                if (!ZNetScene.instance.IsAreaReady(p + new Vector3(dx, 0f, dz)))
                    return false;
            }
            // rocks found at load are brought up to date once before they are judged
            if (!e.Hit && s_checkForUpdate != null) s_checkForUpdate.Invoke(e.Rock, null);
            Verdict v = Judge(e.Rock, e.Hit, out why);
            if (v == Verdict.Wait) return false;
            Note(e.Id, name + ": " + why);
            return true;
        }

        internal static void Tick()
        {
            if (s_pending.Count > 0)
            {
                var pend = new List<MineRock5>(s_pending);   // re-queue the rocks that woke on earlier frames;
                s_pending.Clear();                           // ones still not registered wait for the next tick
                int frame = Time.frameCount;
                s_pendingFrame = frame;
                foreach (var r in pend) Queue(r);
                s_pendingFrame = -1;
            }
            // At most 32 entries are visited per frame, round robin from s_cursor. Entries skipped
            // because they are not yet due still count toward the 32.
            int n = Mathf.Min(32, s_queue.Count);
            for (int k = 0; k < n && s_queue.Count > 0; k++)
            {
                if (s_cursor >= s_queue.Count) s_cursor = 0;
                var e = s_queue[s_cursor];
                if (Time.time < e.NextAt) { s_cursor++; continue; }
                bool remove;
                // The settle check runs before Decide. An entry whose Decide throws is dropped, so
                // it is not retried and reported every frame.
                try { remove = Time.time - e.Since >= SettleSeconds && Decide(e); }
                catch (Exception ex) { Quiet.Once("MiningDrops: BuriedRocks decide", ex); remove = true; }
                // After RemoveAt the next entry slides into this index, so the cursor stays where
                // it is.
                if (remove) s_queue.RemoveAt(s_cursor);
                else
                {
                    // A later NextAt set by Decide, such as the 10 s owner wait, is left alone.
                    // Otherwise the entry is looked at again in 0.3 s.
                    if (e.NextAt <= Time.time) e.NextAt = Time.time + 0.3f;
                    s_cursor++;
                }
            }
            // The log is written at most once every 30 s, and only when the count has changed
            // since the last line.
            if (s_removed != s_logged && Time.time >= s_nextLog)
            {
                s_nextLog = Time.time + 30f;
                s_logged = s_removed;
                MiningDropsPlugin.Log.LogInfo("Buried rock remains: removed " + s_removed + " big rocks whose every remaining part was under the ground so far this session ("
                    + s_byHit + " right after a hit, " + s_byLoad + " when they loaded).");
            }
        }

        private sealed class Ticker : MonoBehaviour
        {
            /// <summary>
            /// A failing tick is reported through Quiet.Once and the ticker keeps running.
            /// </summary>
            private void Update() { try { BuriedRocks.Tick(); } catch (Exception e) { Quiet.Once("MiningDrops: BuriedRocks tick", e); } }
        }
    }

    // a hit can leave a rock whose every live part is under the ground - check right after the hit lands
    [HarmonyPatch(typeof(MineRock5), "RPC_Damage")]
    internal static class MineRock5_RPC_Damage_Buried
    {
        private static void Postfix(MineRock5 __instance)
        {
            try { BuriedRocks.AfterHit(__instance); }
            catch (Exception e) { Quiet.Once("MiningDrops: BuriedRocks after hit", e); }
        }
    }

    // a rock that is already buried when it loads on this client
    [HarmonyPatch(typeof(MineRock5), "Awake")]
    internal static class MineRock5_Awake_Buried
    {
        private static void Postfix(MineRock5 __instance)
        {
            try { BuriedRocks.Queue(__instance); }
            catch (Exception e) { Quiet.Once("MiningDrops: BuriedRocks load", e); }
        }
    }
}
