/*
 * Trees and rock-like objects are caught as they wake up, through Harmony postfixes on
 * TreeBase.Awake, Destructible.Awake and MineRock.Start, and passed to Queue. Queue filters them
 * with Covered and adds them to a shared list that a persistent Ticker drains each frame.
 * Components whose ZDO is not valid yet are held and retried once on the next frame. Decide waits
 * for the object to settle, measures its height above the highest terrain or solid surface beneath
 * it, and lets only the ZDO owner move it down. Every verdict is stored per instance id, and
 * FloatingObjectsTest reads those verdicts back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    /// <summary>
    /// Trees, rocks and boulders left floating come down to the ground - one pass a
    /// little after the object wakes up, and only if the object is more than the limit
    /// (plus its prefab's own ground offset) above whatever solid lies under it.
    /// Objects resting on something solid are left alone; with the switch off nothing
    /// is moved.
    /// </summary>
    internal static class FloatingObjects
    {
        /// <summary>
        /// Minimum age of a queue entry, in seconds, before Decide measures it.
        /// </summary>
        internal const float SettleSeconds = 2f;
        /// <summary>
        /// Entries that have waited longer than this are closed with a "kept" note, even if their
        /// area or terrain never became ready.
        /// </summary>
        internal const float GiveUpSeconds = 90f;
        /// <summary>
        /// Non-terrain colliders more than this far below the object's pivot are ignored, so beyond
        /// it only the terrain counts as ground.
        /// </summary>
        internal const float SolidReach = 6f;

        // While set, objects queued are judged but never dropped.
        internal static bool Bypass;

        // Prefab name -> the ground offsets its vegetation entries carry.
        private static Dictionary<string, List<float>> s_vegOffsets;

        /// <summary>
        /// Bypass overrides the config flag, and the flag defaults to on.
        /// </summary>
        internal static bool Active { get { return !Bypass && PrireTo.BalanceExtra.Flag("pickables", "drop_floating_objects", true); } }
        /// <summary>
        /// Defaults to 1 m and is clamped, so a configured 50 becomes 20 and 0 becomes 0.2.
        /// </summary>
        internal static float Limit { get { return Mathf.Clamp(PrireTo.BalanceExtra.Num("pickables", "floating_object_limit", 1f), 0.2f, 20f); } }

        /// <summary>
        /// Anchored to the start of the prefab name and case-insensitive.
        /// </summary>
        static readonly Regex s_rock = new Regex("^(rock|stone|highstone|widestone|boulder)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches anywhere in the name, and it is tested before the TreeBase check, so it excludes
        /// trees as well as rocks.
        /// </summary>
        static readonly Regex s_never = new Regex("(copper|tin|silver|gold|iron|obsidian|root|cliff|giant|_frac)", RegexOptions.IgnoreCase);

        /// <summary>
        /// Bypassed is a snapshot of Bypass taken at queue time, so changing Bypass later does not
        /// affect entries already queued. NextAt is the earliest time Tick looks at the entry
        /// again.
        /// </summary>
        sealed class Entry
        {
            internal GameObject Go; internal ZNetView Nv; internal int Id; internal float Since;
            internal bool Bypassed; internal float NextAt;
        }

        static readonly List<Entry> s_queue = new List<Entry>();
        /// <summary>
        /// Ids already accepted by Queue, so an object woken through several patched methods
        /// (Destructible.Awake and MineRock.Start) is judged once.
        /// </summary>
        static readonly HashSet<int> s_seen = new HashSet<int>();
        static readonly Dictionary<int, string> s_decisions = new Dictionary<int, string>();
        internal static int Moved { get { return s_moved; } }
        internal static int Queued { get { return s_queue.Count; } }
        /// <summary>
        /// Returns null until a verdict is noted, and again after Note empties the map.
        /// </summary>
        internal static string Decision(int id) { string d; return s_decisions.TryGetValue(id, out d) ? d : null; }

        /// <summary>
        /// The order of the checks decides the outcome: pieces and characters are out, then
        /// excluded names, then any TreeBase is in; otherwise the object needs Destructible or
        /// MineRock, a rock-like name and no ore drops. For example, "MineRock_Tin" is rejected at
        /// the name check because it contains "tin".
        /// </summary>
        internal static bool Covered(GameObject go)
        {
            if (go == null || go.GetComponent<Piece>() != null || go.GetComponent<Character>() != null) return false;
            string name = Utils.GetPrefabName(go.name);
            if (s_never.IsMatch(name)) return false;
            // Grown trees are a TreeBase; everything else must be a rock by name.
            if (go.GetComponent<TreeBase>() != null) return true;
            if (go.GetComponent<StaticPhysics>() != null) return false;
            if (go.GetComponent<Destructible>() == null && go.GetComponent<MineRock>() == null) return false;
            if (!s_rock.IsMatch(name)) return false;
            // Rocks that drop ore, directly or through the fragment they break into, stay put.
            var mine = go.GetComponent<MineRock>();
            if (mine != null && HasOre(mine.m_dropItems)) return false;
            var d = go.GetComponent<Destructible>();
            // Searches the destroy-spawned prefab's children, including inactive ones, for a
            // MineRock5 fragment.
            var frag = d != null && d.m_spawnWhenDestroyed != null
                ? d.m_spawnWhenDestroyed.GetComponentInChildren<MineRock5>(true)
                : null;
            if (frag != null && HasOre(frag.m_dropItems)) return false;
            return true;
        }

        /// <summary>
        /// True when any drop item's name ends in "Ore", compared case-sensitively; a null table or
        /// null drop list counts as no ore.
        /// </summary>
        static bool HasOre(DropTable t)
        {
            if (t == null || t.m_drops == null) return false;
            foreach (var drop in t.m_drops)
                if (drop.m_item != null && drop.m_item.name.EndsWith("Ore", StringComparison.Ordinal)) return true;
            return false;
        }

        internal static void Queue(Component c)
        {
            if (c == null) return;
            var go = c.gameObject;
            var nv = go.GetComponent<ZNetView>();
            if (nv == null) return;
            // A component whose ZDO is not valid yet is held over to the next frame.
            // The frame's list is taken first, so nothing is added to it while iterating.
            if (!nv.IsValid())
            {
                // While Tick is retrying held components, s_pendingFrame equals the current frame,
                // so a component that is still invalid is dropped instead of held again. The held
                // list is also capped at 200000.
                if (s_pendingFrame != Time.frameCount && s_pending.Count < 200000) { s_pending.Add(c); EnsureTicker(); }
                return;
            }
            int id = go.GetInstanceID();
            if (!s_seen.Add(id)) return;
            // After the clear, an id seen earlier can be queued and judged a second time.
            if (s_seen.Count > 400000) s_seen.Clear();   // long session with streaming: forget, never grow without bound
            if (!Covered(go)) return;
            // Since is the queue time, and both SettleSeconds and GiveUpSeconds are counted from
            // it.
            s_queue.Add(new Entry { Go = go, Nv = nv, Id = id, Since = Time.time, Bypassed = Bypass });
            EnsureTicker();
        }

        /// <summary>
        /// Creates the ticker object only once. DontDestroyOnLoad keeps Tick running across scene
        /// loads, and Unity's null comparison makes a destroyed ticker get rebuilt on the next
        /// call.
        /// </summary>
        static void EnsureTicker()
        {
            if (s_ticker == null)
            {
                s_ticker = new GameObject("ZalneNexFloatingObjects");
                UnityEngine.Object.DontDestroyOnLoad(s_ticker);
                s_ticker.AddComponent<Ticker>();
            }
        }

        // Layer masks for the terrain and for solid surfaces, looked up once.
        static int s_terrainMask = -1;
        /// <summary>
        /// -1 marks a mask that has not been looked up yet.
        /// </summary>
        static int s_solidMask = -1;

        /// <summary>The top of whatever is solid right under the object, and what it is.</summary>
        internal static bool SurfaceUnder(GameObject go, out float surfaceY, out string what)
        {
            // These are the outputs when no terrain is found.
            surfaceY = float.MinValue; what = "nothing";
            if (s_terrainMask < 0) s_terrainMask = LayerMask.GetMask("terrain");
            if (s_solidMask < 0) s_solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
            Vector3 p = go.transform.position;
            // The ray starts 500 m above the object and runs 1500 m, so terrain is found even if
            // the pivot is below it. For example, an object at y 40 is tested from 540 down to
            // -960.
            if (!Physics.Raycast(p + Vector3.up * 500f, Vector3.down, out var floor, 1500f, s_terrainMask, QueryTriggerInteraction.Ignore))
                return false;                       // no terrain under it
            surfaceY = floor.point.y; what = "terrain";
            // Covers the span from 0.5 m above the pivot to SolidReach below it. The highest hit
            // above the terrain replaces the terrain as the surface.
            foreach (var h in Physics.RaycastAll(p + Vector3.up * 0.5f, Vector3.down, SolidReach + 0.5f,
                                                 s_solidMask, QueryTriggerInteraction.Ignore))
            {
                // Colliders with a rigidbody are skipped, and so are the object's own colliders;
                // otherwise the object would always find itself as the surface it rests on.
                if (h.collider == null || h.collider.attachedRigidbody != null || h.collider.transform.IsChildOf(go.transform)) continue;
                if (h.point.y > surfaceY)
                {
                    surfaceY = h.point.y;
                    // A label for the note: the root object's name without "(Clone)", plus its
                    // layer name.
                    what = h.collider.transform.root.name.Replace("(Clone)", "") + " (" + LayerMask.LayerToName(h.collider.gameObject.layer) + ")";
                }
            }
            // True whenever terrain was hit, with surfaceY possibly raised by a solid.
            return true;
        }

        /// <summary>
        /// Built lazily on the first call that finds ZoneSystem's vegetation list, and never
        /// rebuilt afterwards. Calls before that return null and try again. Duplicate offsets per
        /// prefab are stored once.
        /// </summary>
        static List<float> VegOffsets(string prefab)
        {
            if (s_vegOffsets == null && ZoneSystem.instance != null && ZoneSystem.instance.m_vegetation != null)
            {
                s_vegOffsets = new Dictionary<string, List<float>>();
                foreach (var v in ZoneSystem.instance.m_vegetation)
                {
                    if (v == null || v.m_prefab == null) continue;
                    List<float> list; if (!s_vegOffsets.TryGetValue(v.m_prefab.name, out list)) { list = new List<float>(); s_vegOffsets[v.m_prefab.name] = list; }
                    if (!list.Contains(v.m_groundOffset)) list.Add(v.m_groundOffset);
                }
            }
            List<float> l; return s_vegOffsets != null && s_vegOffsets.TryGetValue(prefab, out l) ? l : null;
        }

        /// <summary>
        /// Returns true when the entry is finished and should leave the queue, or false to look
        /// again later.
        /// </summary>
        static bool Decide(Entry e)
        {
            // Destroyed objects and invalid ZDOs finish without a note.
            if (e.Go == null || e.Nv == null || !e.Nv.IsValid()) return true;                 // went away
            float waited = Time.time - e.Since;
            if (waited < SettleSeconds) return false;

            Vector3 p = e.Go.transform.position;
            string prefab = Utils.GetPrefabName(e.Go.name);
            if (p.y > 3000f) { Note(e, prefab + ": in a dungeon - not checked"); return true; }   // no ground to measure against
            if (waited > GiveUpSeconds) { Note(e, prefab + ": area never settled - kept"); return true; }
            // Returning false retries the entry later; the GiveUpSeconds check above bounds how
            // long these retries last.
            if (ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(p)) return false;   // its area is still loading
            if (Heightmap.HaveQueuedRebuild(p, 2f)) return false;                         // terrain around it is still being made

            // When no terrain is hit, the entry is retried until it gives up.
            if (!SurfaceUnder(e.Go, out float surfaceY, out string what)) return false;
            float above = p.y - surfaceY;
            // The prefab's own vegetation ground offsets: the highest one is allowed on
            // top of the limit, the lowest one is where a dropped object is set down.
            var offs = VegOffsets(prefab);
            float builtIn = 0f;
            float sunk = 0f;
            // Both values start at 0, so only positive offsets widen the allowance and only
            // negative ones sink the object. For example, with offsets {-0.5, 0.3} and Limit 1, an
            // object up to 1.3 m above the surface is kept, and a dropped one is set 0.5 m into
            // it.
            if (offs != null) foreach (float o in offs) { if (o > builtIn) builtIn = o; if (o < sunk) sunk = o; }
            string above2 = (above >= 0f ? "+" : "") + above.ToString("0.00", CultureInfo.InvariantCulture) + " m above " + what;
            // The "switched off / bypassed" suffix appears only when the height alone would have
            // caused a drop.
            if (above <= builtIn + Limit || !Active || e.Bypassed)
            {
                Note(e, prefab + ": " + above2 + " - kept" + (above <= builtIn + Limit ? "" : " (switched off / bypassed)")); return true;
            }
            // A non-owner only records a note and leaves the object where it is.
            if (!e.Nv.IsOwner()) { Note(e, prefab + ": " + above2 + " - not the owner, left to the owner"); return true; }

            try
            {
                // X and z are kept; only the height changes.
                var pos = new Vector3(p.x, surfaceY + sunk, p.z);
                e.Go.transform.position = pos;
                // The transform and the ZDO are set together, so the stored position matches the
                // moved object.
                e.Nv.GetZDO().SetPosition(pos);
                s_moved++;
                Note(e, prefab + ": " + above2 + " - dropped " + (p.y - pos.y).ToString("0.00", CultureInfo.InvariantCulture) + " m onto " + what);
            }
            catch (Exception ex) { PrireTo.Quiet.Once("FloatingObjects: drop", ex); }
            // Returns true even after a failed move, so a failing entry is not retried.
            return true;
        }

        /// <summary>
        /// When more than 5000 verdicts are stored, the whole map is emptied before the new one is
        /// added.
        /// </summary>
        static void Note(Entry e, string text)
        {
            // Never let the list grow without bound.
            if (s_decisions.Count > 5000) s_decisions.Clear();
            s_decisions[e.Id] = text;
        }

        static readonly List<Component> s_pending = new List<Component>();
        /// <summary>
        /// s_pendingFrame holds the frame during Tick's retry of held components, and -1 otherwise.
        /// </summary>
        static int s_pendingFrame = -1;
        /// <summary>
        /// s_cursor is the round-robin position in s_queue; s_loggedMoved is the count at the last
        /// log line.
        /// </summary>
        static int s_cursor, s_moved, s_loggedMoved;
        static float s_nextLog;

        /// <summary>
        /// Held components are retried first, then up to 64 queue entries are visited, then the
        /// progress log is written.
        /// </summary>
        internal static void Tick()
        {
            if (s_pending.Count > 0)            // their ZDO may be valid by now
            {
                var held = new List<Component>(s_pending);
                s_pending.Clear();
                s_pendingFrame = Time.frameCount;      // anything still not valid is not held again
                foreach (var c in held) Queue(c);
                // Reset so that components woken later are held again.
                s_pendingFrame = -1;
            }
            // Entries skipped because of NextAt also use up the budget.
            int budget = Mathf.Min(64, s_queue.Count);
            for (int i = 0; i < budget && s_queue.Count > 0; i++)
            {
                // After RemoveAt the cursor stays in place, so the next entry moves into that
                // slot; this line wraps the cursor back to the start.
                if (s_cursor >= s_queue.Count) s_cursor = 0;
                var e = s_queue[s_cursor];
                if (Time.time < e.NextAt) { s_cursor++; continue; }
                bool done;
                // The settle check skips Decide for young entries, and an exception closes the
                // entry.
                try { done = Time.time - e.Since >= SettleSeconds && Decide(e); }
                catch (Exception ex) { PrireTo.Quiet.Once("FloatingObjects: decide", ex); done = true; }
                if (done) s_queue.RemoveAt(s_cursor);
                else { e.NextAt = Time.time + 0.3f; s_cursor++; }
            }
            // Logs at most once every 30 s, and only when the count of moved objects has changed.
            if (s_moved != s_loggedMoved && Time.time >= s_nextLog)
            { s_nextLog = Time.time + 30f; s_loggedMoved = s_moved; QualityOfLifePlugin.Log.LogInfo("Floating trees / rocks: dropped " + s_moved + " to the ground so far this session."); }
        }

        sealed class Ticker : MonoBehaviour
        {
            /// <summary>
            /// Runs Tick once per frame and catches its exceptions, so the Update loop keeps going.
            /// </summary>
            void Update() { try { Tick(); } catch (Exception ex) { PrireTo.Quiet.Once("FloatingObjects: tick", ex); } }
        }

        static GameObject s_ticker;
    }

    /// <summary>
    /// In-game proof: spawns a tree and a boulder 5 m up over bare ground, a tree on a
    /// wood floor 3 m up and a tin ore rock 5 m up, waits for the tweak to decide, and
    /// checks that the first two were dropped and the others stayed; then, with the
    /// bypass set, that a fresh tree 5 m up stays floating.
    /// </summary>
    internal static class FloatingObjectsTest
    {
        /// <summary>
        /// Returns null when the prefab is missing. Each instance is recorded in made so the
        /// cleanup can remove it.
        /// </summary>
        static GameObject Spawn(string prefab, Vector3 at, List<GameObject> made)
        {
            var src = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (src == null) return null;
            var g = UnityEngine.Object.Instantiate(src, at, Quaternion.identity);
            made.Add(g); return g;
        }

        /// <summary>
        /// Picks the first prefab that has a Destructible, has no StaticPhysics, passes Covered and
        /// has a name starting with "rock".
        /// </summary>
        static string FirstBoulder()
        {
            foreach (var p in ZNetScene.instance.m_prefabs)
                if (p != null && p.GetComponent<Destructible>() != null && p.GetComponent<StaticPhysics>() == null
                    && FloatingObjects.Covered(p) && Utils.GetPrefabName(p.name).ToLowerInvariant().StartsWith("rock", StringComparison.Ordinal))
                    return p.name;
            return null;
        }

        // An object the tweak has not judged yet.
        static bool Undecided(GameObject g) { return g != null && FloatingObjects.Decision(g.GetInstanceID()) == null; }
        /// <summary>
        /// True only when the stored verdict text contains "dropped".
        /// </summary>
        static bool Dropped(GameObject g) { var d = g != null ? FloatingObjects.Decision(g.GetInstanceID()) : null; return d != null && d.Contains("dropped"); }

        static string Say(GameObject g, float ground)
        {
            return g == null ? "not spawned" : "now y " + g.transform.position.y.ToString("0.00") + ", ground " + ground.ToString("0.00")
                + "; decision: " + (FloatingObjects.Decision(g.GetInstanceID()) ?? "none yet");
        }

        /// <summary>
        /// A coroutine that reports each result through check(name, passed, detail) or skip(name,
        /// reason).
        /// </summary>
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            var player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null || ZoneSystem.instance == null)
            { skip("floatobjects", "no player / scene"); yield break; }

            var made = new List<GameObject>();
            Vector3 fwd = player.transform.forward; fwd.y = 0f;
            // The forward direction is flattened, and falls back to world forward when the player
            // faces straight up or down.
            fwd = fwd.sqrMagnitude < 0.01f ? Vector3.forward : fwd.normalized;
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            Vector3 lineGo = player.transform.position + fwd * 10f;
            string boulder = FirstBoulder();
            log("floatobjects: boulder prefab " + (boulder ?? "none found") + ", limit " + FloatingObjects.Limit + " m, switch " + FloatingObjects.Active);
            try
            {
                Vector3 slot1 = lineGo - right * 6f, slot2 = lineGo - right * 2f, slot3 = lineGo + right * 2f, slot4 = lineGo + right * 6f;
                float y1 = ZoneSystem.instance.GetGroundHeight(slot1), y2 = ZoneSystem.instance.GetGroundHeight(slot2);
                float y3 = ZoneSystem.instance.GetGroundHeight(slot3), y4 = ZoneSystem.instance.GetGroundHeight(slot4);
                var tree = Spawn("Beech1", new Vector3(slot1.x, y1 + 5f, slot1.z), made);          // 5 m up, bare ground
                var rock = boulder != null ? Spawn(boulder, new Vector3(slot2.x, y2 + 5f, slot2.z), made) : null;
                float floorY = y3 + 3f;                                                            // a wood floor 3 m up
                // Lays a 3 by 3 grid of floor pieces, 2 m apart, centred on slot3.
                for (int gx = -1; gx <= 1; gx++) for (int gz = -1; gz <= 1; gz++)
                    Spawn("wood_floor", new Vector3(slot3.x + 2f * gx, floorY, slot3.z + 2f * gz), made);
                yield return new WaitForSecondsRealtime(0.5f);
                var stoneOnFloor = Spawn("Beech1", new Vector3(slot3.x, floorY + 0.05f, slot3.z), made);   // on the floor's surface
                var ore = Spawn("MineRock_Tin", new Vector3(slot4.x, y4 + 5f, slot4.z), made);             // 5 m up, ore drops => left alone
                // Polls in 0.5 s steps for up to 20 s. The ore rock is not waited for, because
                // Covered rejects it and it never gets a verdict.
                for (float waited = 0f; waited < 20f; waited += 0.5f)
                {
                    if (Undecided(tree) || Undecided(rock) || Undecided(stoneOnFloor)) { yield return new WaitForSecondsRealtime(0.5f); continue; }
                    break;
                }
                yield return new WaitForSecondsRealtime(1f);                                       // let a drop's ZDO writes land
                check("floatobjects: a tree 5 m in the air drops to the ground",
                    tree != null && Mathf.Abs(tree.transform.position.y - y1) < 1.2f && Dropped(tree), Say(tree, y1));
                if (rock == null) skip("floatobjects boulder", "no plain boulder prefab found");
                else check("floatobjects: a boulder (" + boulder + ") 5 m in the air drops to the ground",
                    Mathf.Abs(rock.transform.position.y - y2) < 1.6f && Dropped(rock), Say(rock, y2));
                check("floatobjects: a tree on a wood floor 3 m up stays (a solid surface counts as ground)",
                    stoneOnFloor != null && Mathf.Abs(stoneOnFloor.transform.position.y - (floorY + 0.05f)) < 0.01f, Say(stoneOnFloor, floorY));
                check("floatobjects: an ore rock (MineRock_Tin) in the air is left alone",
                    ore == null || (Mathf.Abs(ore.transform.position.y - (y4 + 5f)) < 0.01f && !FloatingObjects.Covered(ore)),
                    ore != null ? "y " + ore.transform.position.y.ToString("0.00") + " (spawned at " + (y4 + 5f).ToString("0.00") + "), covered " + FloatingObjects.Covered(ore) : "no MineRock_Tin prefab");

                // Switched off: a fresh tree still floats.
                FloatingObjects.Bypass = true;
                // A fresh slot 6 m further ahead, so the new tree is clear of the earlier objects.
                Vector3 slot5 = lineGo + fwd * 6f;
                float y5 = ZoneSystem.instance.GetGroundHeight(slot5);
                var offTree = Spawn("Beech1", new Vector3(slot5.x, y5 + 5f, slot5.z), made);
                // Polls for up to 15 s. The tree was queued with Bypassed set, so its verdict ends
                // in "kept (switched off / bypassed)".
                for (float waited = 0f; waited < 15f; waited += 0.5f)
                {
                    if (Undecided(offTree)) { yield return new WaitForSecondsRealtime(0.5f); continue; }
                    break;
                }
                check("floatobjects: fail-first - switched off, a tree 5 m in the air stays floating",
                    offTree != null && offTree.transform.position.y > y5 + 4.5f, Say(offTree, y5));
            }
            finally
            {
                // Bypass is cleared here so it does not stay set after the run.
                FloatingObjects.Bypass = false;
                foreach (var g in made)
                {
                    if (g == null) continue;
                    var nv = g.GetComponent<ZNetView>();
                    // Networked objects are claimed and destroyed through ZNetScene; the rest are
                    // removed with Object.Destroy.
                    if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(g); }
                    else UnityEngine.Object.Destroy(g);
                }
            }
        }
    }

    /// <summary>
    /// Queues each tree after its Awake; errors are passed to PrireTo.Quiet.Once, so they do not
    /// reach the caller.
    /// </summary>
    [HarmonyPatch(typeof(TreeBase), "Awake")]
    internal static class TreeBase_Awake_Floating
    {
        static void Postfix(TreeBase __instance) { try { FloatingObjects.Queue(__instance); } catch (Exception e) { PrireTo.Quiet.Once("FloatingObjects: TreeBase", e); } }
    }

    /// <summary>
    /// Queues each destructible after its Awake; Queue's seen set stops a rock that also has a
    /// MineRock from being judged twice.
    /// </summary>
    [HarmonyPatch(typeof(Destructible), "Awake")]
    internal static class Destructible_Awake_Floating
    {
        static void Postfix(Destructible __instance) { try { FloatingObjects.Queue(__instance); } catch (Exception e) { PrireTo.Quiet.Once("FloatingObjects: Destructible", e); } }
    }

    /// <summary>
    /// Runs after MineRock.Start and queues the rock, with errors caught the same way as the other
    /// patches.
    /// </summary>
    [HarmonyPatch(typeof(MineRock), "Start")]
    internal static class MineRock_Start_Floating
    {
        static void Postfix(MineRock __instance) { try { FloatingObjects.Queue(__instance); } catch (Exception e) { PrireTo.Quiet.Once("FloatingObjects: MineRock", e); } }
    }
}
