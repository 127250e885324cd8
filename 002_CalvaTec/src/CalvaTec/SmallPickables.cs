/*
 * Tracks listed small ground pickables and removes them in two cases: when a level, raise or
 * smooth terrain operation moves the ground under them, and when they sit too far above or below
 * the surface once their area has loaded. Harmony patches feed the shared static queues.
 * Pickable.Awake marks each pickable, gives it a one-hit Destructible and queues a floating check.
 * Player.OnSpawned sweeps the scene once per ZNetScene, TerrainComp.DoOperation snapshots ground
 * heights, and Heightmap.Regenerate compares them afterwards. A persistent Ticker object drains
 * s_pending and s_float every frame, and the melee and damage patches let swings reach the added
 * hit capsule.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using PrireTo;
using UnityEngine;

namespace CalvaTec
{
    // Removes ground pickables that the new nearby ground covers, but keeps the ones that
    // still sit properly on whatever is there afterwards.
    internal sealed class SmallPickableMark : MonoBehaviour
    {
        /// <summary>
        /// Set once in Setup when the heightmap height is within FootLimit of the pickable's
        /// position; AfterRebuild then also destroys such a pickable when the ground ends up more
        /// than FootLimit from its foot.
        /// </summary>
        internal bool OnTerrain;
    }

    internal static class SmallPickables
    {
        /// <summary>
        /// Comma-separated prefab names passed as the last argument to BalanceExtra.StrList; Listed
        /// splits the text on commas and trims each entry.
        /// </summary>
        internal const string Default =
            "Pickable_Mushroom, Pickable_Mushroom_yellow, Pickable_Mushroom_blue, " +
            "Pickable_Mushroom_JotunPuffs, Pickable_Mushroom_Magecap, Pickable_SmokePuff, " +
            "Pickable_Thistle, Pickable_Dandelion";

        // The prefab whose Destructible supplies the hit and destroy effects.
        internal const string BushTemplate = "RaspberryBush";
        /// <summary>
        /// Name of the child object that carries the added hit capsule.
        /// </summary>
        internal const string HitName = "dh_hit";
        /// <summary>
        /// Metres the heightmap height under a pickable may change between the operation and a
        /// rebuild; for example 10.00 before and 10.07 after gives 0.07 &gt; 0.05, so it is
        /// destroyed.
        /// </summary>
        internal const float MoveLimit = 0.05f;
        /// <summary>
        /// Floating entries are not judged until this many seconds after they were queued.
        /// </summary>
        internal const float SettleSeconds = 2f;
        /// <summary>
        /// A floating entry whose area is still not ready after this long is kept and dropped from
        /// the queue.
        /// </summary>
        internal const float GiveUpSeconds = 90f;
        /// <summary>
        /// How long a pending entry stays under watch across rebuilds; a kept entry is only dropped
        /// once this has passed.
        /// </summary>
        internal const float WindowSeconds = 4f;
        /// <summary>
        /// Vertical tolerance in metres, used for OnTerrain, the foot test after rebuilds and as
        /// the fallback floating limit.
        /// </summary>
        internal const float FootLimit = 0.1f;

        /// <summary>
        /// Either bypass flag turns off both Active and FloatActive; QueueFloat also stores the
        /// state on each entry so that entry is later kept.
        /// </summary>
        internal static bool Bypass;
        internal static bool FloatBypass;
        /// <summary>
        /// Counts only the destructions made after terrain operations, not the floating removals.
        /// </summary>
        internal static int Destroyed;

        /// <summary>
        /// Text that s_set was last built from, so the set is only rebuilt when the setting
        /// changes.
        /// </summary>
        private static string s_built;
        private static readonly HashSet<string> s_set =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Pickables registered by Setup; BeforeOperation drops entries whose objects have been
        /// destroyed.
        /// </summary>
        private static readonly List<Pickable> s_live = new List<Pickable>();
        /// <summary>
        /// -2 means not looked up yet, which keeps it apart from the -1 that NameToLayer returns
        /// for an unknown layer.
        /// </summary>
        private static int s_layer = -2;
        private static GameObject s_ticker;
        /// <summary>
        /// Increasing id given to each terrain operation, shown in decision texts.
        /// </summary>
        private static int s_op;
        private static readonly List<Pending> s_pending = new List<Pending>();
        private static readonly Dictionary<int, string> s_decisions = new Dictionary<int, string>();

        private static readonly List<FloatEntry> s_float = new List<FloatEntry>();
        /// <summary>
        /// Instance ids already queued, so repeated Awake calls and sweeps don't queue a pickable
        /// twice.
        /// </summary>
        private static readonly HashSet<int> s_floatSeen = new HashSet<int>();
        private static readonly Dictionary<int, string> s_floatDecisions = new Dictionary<int, string>();
        /// <summary>
        /// Removal counts per prefab name, used only for the periodic log line.
        /// </summary>
        private static readonly Dictionary<string, int> s_floatByPrefab = new Dictionary<string, int>();
        /// <summary>
        /// Stays null until built lazily, once the ZoneSystem vegetation list exists.
        /// </summary>
        private static Dictionary<string, List<float>> s_vegOffsets;
        /// <summary>
        /// Round-robin position in s_float, carried over between ticks.
        /// </summary>
        private static int s_floatCursor;
        private static int s_floatRemoved;
        private static int s_floatKept;
        /// <summary>
        /// The removal count at the last log line and the time the next one may be written, so the
        /// log repeats at most every 30 s.
        /// </summary>
        private static int s_floatLoggedRemoved;
        private static float s_floatNextLog;
        /// <summary>
        /// -1 means the mask has not been built yet.
        /// </summary>
        private static int s_terrainMask = -1;
        private static int s_solidMask = -1;

        /// <summary>
        /// True only when neither bypass is set and the destroy_small_pickables flag is on.
        /// </summary>
        internal static bool Active
        {
            get
            {
                return !Bypass && !FloatBypass && BalanceExtra.Flag("pickables", "destroy_small_pickables", true);
            }
        }

        internal static string ListText
        {
            get
            {
                return BalanceExtra.StrList("pickables", "small_pickables", Default);
            }
        }

        /// <summary>
        /// Ordinal, case-sensitive lookup; empty parts and "none" entries are skipped. For example
        /// " Pickable_Thistle , none," builds the set {"Pickable_Thistle"}. A null or empty prefab
        /// name is never listed.
        /// </summary>
        internal static bool Listed(string prefab)
        {
            string t = ListText ?? "";
            if (t != s_built)
            {
                s_built = t;
                s_set.Clear();
                foreach (string part in t.Split(','))
                {
                    string p = part.Trim();
                    if (p.Length == 0 || p.ToLowerInvariant() == "none")
                    {
                        continue;
                    }
                    s_set.Add(p);
                }
            }
            return !String.IsNullOrEmpty(prefab) && s_set.Contains(prefab);
        }

        /// <summary>
        /// Cached piece_nonsolid layer index; it is -1 when that layer doesn't exist.
        /// </summary>
        internal static int HitLayer
        {
            get
            {
                if (s_layer == -2)
                {
                    s_layer = LayerMask.NameToLayer("piece_nonsolid");
                }
                return s_layer;
            }
        }

        /// <summary>
        /// Acts only on valid networked pickables that are listed and not yet marked, so repeated
        /// calls on one object do nothing. It marks the pickable, records OnTerrain, adds it to
        /// s_live and gives it a Destructible when it has no IDestructible.
        /// </summary>
        internal static void Setup(Pickable p)
        {
            if (p == null || !Active)
            {
                return;
            }
            ZNetView nv = p.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid())
            {
                return;
            }
            if (!Listed(Utils.GetPrefabName(p.gameObject.name)))
            {
                return;
            }
            if (p.GetComponent<SmallPickableMark>() != null)
            {
                return;
            }
            SmallPickableMark m = p.gameObject.AddComponent<SmallPickableMark>();
            {
                float gh;
                // When no heightmap answers, OnTerrain is false. With ground at 20.00 and the
                // pickable at 20.08, the 0.08 gap is within 0.1, so it is true.
                m.OnTerrain = Heightmap.GetHeight(p.transform.position, out gh) &&
                              Mathf.Abs(gh - p.transform.position.y) <= FootLimit;
            }
            s_live.Add(p);

            if (p.GetComponent<IDestructible>() == null)
            {
                AddDestructible(p);
            }

        }

        /// <summary>
        /// Builds a one-health Destructible with no damage modifiers and tool tier 0. Effects and
        /// noises are copied from the bush prefab only when it and its Destructible are found;
        /// otherwise they stay unset.
        /// </summary>
        private static void AddDestructible(Pickable p)
        {
            Destructible d = p.gameObject.AddComponent<Destructible>();
            d.m_health = 1f;
            d.m_destructibleType = DestructibleType.Default;
            d.m_damages = new HitData.DamageModifiers();
            d.m_minToolTier = 0;
            d.m_minDamageTreshold = 0f;
            d.m_spawnWhenDestroyed = null;

            GameObject bush = ZNetScene.instance != null ?
                              ZNetScene.instance.GetPrefab(BushTemplate) : null;
            Destructible b = bush != null ? bush.GetComponent<Destructible>() : null;
            if (b != null)
            {
                d.m_hitEffect = b.m_hitEffect;
                d.m_destroyedEffect = b.m_destroyedEffect;
                d.m_hitNoise = b.m_hitNoise;
                d.m_destroyNoise = b.m_destroyNoise;
            }

            // Hit volume over the union of the pickable's non-trigger colliders, parented
            // under the transform that is hidden when picked.
            Transform anchor = p.m_hideWhenPicked != null ?
                               p.m_hideWhenPicked.transform : p.transform;
            // Fallback box used when there are no non-trigger colliders: 0.4 m on each side,
            // centred 0.2 m above the pivot.
            Bounds ub = new Bounds(p.transform.position + Vector3.up * 0.2f,
                                   new Vector3(0.4f, 0.4f, 0.4f));
            bool any = false;
            foreach (Collider c in p.GetComponentsInChildren<Collider>(true))
            {
                if (c.isTrigger)
                {
                    continue;
                }
                if (!any)
                {
                    ub = c.bounds;
                    any = true;
                }
                else
                {
                    ub.Encapsulate(c.bounds);
                }
            }
            GameObject hit = new GameObject(HitName);
            // Falls back to layer 16 when piece_nonsolid is missing.
            hit.layer = HitLayer >= 0 ? HitLayer : 16;
            // Parented without keeping its world pose, then placed at the bounds centre with world
            // rotation reset.
            hit.transform.SetParent(anchor, false);
            hit.transform.position = ub.center;
            hit.transform.rotation = Quaternion.identity;
            {
                // Capsule sizes are local, so each is divided by the anchor's largest absolute
                // scale axis, kept at 0.01 or more. The world radius is clamped to 0.15–0.5 m and
                // the height is at least the diameter. With extents x 0.3, z 0.2, height 0.5 and
                // scale 2, the radius is 0.3/2 = 0.15 and the height is max(0.5, 0.6)/2 = 0.3,
                // giving 0.3 m and 0.6 m in the world.
                Vector3 gs = anchor.lossyScale;
                float ga = Mathf.Max(0.01f, Mathf.Max(Mathf.Abs(gs.x),
                           Mathf.Max(Mathf.Abs(gs.y), Mathf.Abs(gs.z))));
                CapsuleCollider cc = hit.AddComponent<CapsuleCollider>();
                cc.direction = 1;
                cc.radius = Mathf.Clamp(Mathf.Max(ub.extents.x, ub.extents.z), 0.15f, 0.5f) / ga;
                cc.height = Mathf.Max(ub.size.y, cc.radius * ga * 2f) / ga;
                cc.isTrigger = false;
            }

        }

        /// <summary>
        /// Creates the single persistent object whose Ticker drains both queues; it is created
        /// again if Unity has destroyed the old one.
        /// </summary>
        private static void EnsureTicker()
        {
            if (s_ticker != null)
            {
                return;
            }
            s_ticker = new GameObject("ZalneNex_SmallPickables");
            UnityEngine.Object.DontDestroyOnLoad(s_ticker);
            s_ticker.AddComponent<Ticker>();
        }

        internal static bool FloatActive
        {
            get
            {
                return !FloatBypass && !Bypass && BalanceExtra.Flag("pickables", "remove_floating", true);
            }
        }

        /// <summary>
        /// Setting clamped to 0.02–2 m, with FootLimit as the fallback argument.
        /// </summary>
        internal static float FloatLimit
        {
            get
            {
                return Mathf.Clamp(BalanceExtra.Num("pickables", "floating_limit", FootLimit), 0.02f, 2f);
            }
        }

        internal static int FloatRemoved
        {
            get
            {
                return s_floatRemoved;
            }
        }

        /// <summary>
        /// Returns null when no floating decision is stored for the id, including after the store
        /// was cleared.
        /// </summary>
        internal static string FloatDecision(int instanceId)
        {
            string text;
            if (!s_floatDecisions.TryGetValue(instanceId, out text))
            {
                return null;
            }
            return text;
        }

        /// <summary>
        /// Queues even when FloatActive is off; the bypass state is captured now, and FloatDecide
        /// reads it later.
        /// </summary>
        internal static void QueueFloat(Pickable p)
        {
            if (p == null)
            {
                return;
            }
            ZNetView nv = p.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid())
            {
                return;
            }
            if (!Listed(Utils.GetPrefabName(p.gameObject.name)))
            {
                return;
            }
            int id = p.gameObject.GetInstanceID();
            if (!s_floatSeen.Add(id))
            {
                return;
            }
            // After the clear, ids queued earlier can be queued again.
            if (s_floatSeen.Count > 200000)
            {
                s_floatSeen.Clear();
            }
            FloatEntry e = new FloatEntry();
            e.P = p;
            e.Nv = nv;
            e.Id = id;
            e.Since = Time.time;
            e.Bypassed = Bypass || FloatBypass;
            s_float.Add(e);
            EnsureTicker();
        }

        /// <summary>
        /// Queues every Pickable that FindObjectsOfType returns and that is not already queued.
        /// With forget set, it first removes each id from the seen set so it is checked again.
        /// Returns how many entries were added.
        /// </summary>
        internal static int Sweep(bool forget)
        {
            int queued = 0;
            foreach (Pickable p in UnityEngine.Object.FindObjectsOfType<Pickable>())
            {
                if (p == null)
                {
                    continue;
                }
                if (forget)
                {
                    s_floatSeen.Remove(p.gameObject.GetInstanceID());
                }
                int before = s_float.Count;
                QueueFloat(p);
                if (s_float.Count > before)
                {
                    queued++;
                }
            }
            return queued;
        }

        /// <summary>
        /// Built only once, on the first call after ZoneSystem vegetation exists. It collects, for
        /// each listed prefab, the distinct world-generation ground offsets larger than 0.001 m and
        /// logs them once. Returns null for unlisted prefabs or before the build, and may return an
        /// empty list.
        /// </summary>
        private static List<float> VegOffsets(string prefab)
        {
            if (s_vegOffsets == null && ZoneSystem.instance != null && ZoneSystem.instance.m_vegetation != null)
            {
                s_vegOffsets = new Dictionary<string, List<float>>();
                List<string> seen = new List<string>();
                foreach (ZoneSystem.ZoneVegetation veg in ZoneSystem.instance.m_vegetation)
                {
                    if (veg == null || veg.m_prefab == null || !Listed(veg.m_prefab.name))
                    {
                        continue;
                    }
                    List<float> list;
                    if (!s_vegOffsets.TryGetValue(veg.m_prefab.name, out list))
                    {
                        list = new List<float>();
                        s_vegOffsets[veg.m_prefab.name] = list;
                    }
                    if (Mathf.Abs(veg.m_groundOffset) > 0.001f && !list.Contains(veg.m_groundOffset))
                    {
                        list.Add(veg.m_groundOffset);
                        seen.Add(veg.m_prefab.name + " " +
                                 veg.m_groundOffset.ToString("0.00", CultureInfo.InvariantCulture) + " m");
                    }
                }
                QualityOfLifePlugin.Log.LogInfo("Floating pickables: world-generation ground offsets of the listed pickables: " +
                                                (seen.Count > 0 ? String.Join(", ", seen.ToArray()) : "all 0") + ".");
            }
            List<float> offsets;
            if (s_vegOffsets == null || !s_vegOffsets.TryGetValue(prefab, out offsets))
            {
                return null;
            }
            return offsets;
        }

        /// <summary>
        /// Casts down 1500 m from 500 m above, against terrain only, and returns false when nothing
        /// is hit; the gap is positive when the pickable is above. A second cast runs from 0.6 m
        /// above to 0.6 m below against solid layers and skips rigidbodies, the pickable's own
        /// children and other pickables. The hit with the smallest absolute gap wins, so terrain at
        /// 0.8 m loses to a rock top at 0.03 m.
        /// </summary>
        internal static bool SurfaceGap(Pickable p, out float gap, out string what)
        {
            gap = float.MaxValue;
            what = "nothing";
            if (s_terrainMask < 0)
            {
                s_terrainMask = LayerMask.GetMask(new string[] { "terrain" });
            }
            if (s_solidMask < 0)
            {
                s_solidMask = LayerMask.GetMask(new string[] { "Default", "static_solid", "Default_small", "piece", "vehicle" });
            }
            Vector3 pos = p.transform.position;
            RaycastHit ground;
            if (!Physics.Raycast(pos + Vector3.up * 500f, Vector3.down, out ground, 1500f,
                                 s_terrainMask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            gap = pos.y - ground.point.y;
            what = "terrain";
            foreach (RaycastHit h in Physics.RaycastAll(pos + Vector3.up * 0.6f, Vector3.down, 1.2f,
                                                         s_solidMask, QueryTriggerInteraction.Ignore))
            {
                if (h.collider == null || h.collider.attachedRigidbody != null ||
                    h.collider.transform.IsChildOf(p.transform) ||
                    h.collider.GetComponentInParent<Pickable>() != null)
                {
                    continue;
                }
                float g = pos.y - h.point.y;
                if (Mathf.Abs(g) < Mathf.Abs(gap))
                {
                    gap = g;
                    what = h.collider.name + " (" + LayerMask.LayerToName(h.collider.gameObject.layer) + ")";
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true when the entry is finished and should leave the queue, and false to retry
        /// later. The checks run in order: a gone object finishes, a young entry waits, an entry
        /// past GiveUpSeconds is kept, and an unready area, a queued rebuild within 2 m or a failed
        /// terrain cast waits.
        /// </summary>
        private static bool FloatDecide(FloatEntry e)
        {
            if (e.P == null || e.Nv == null || !e.Nv.IsValid())
            {
                return true;
            }
            float age = Time.time - e.Since;
            if (age < SettleSeconds)
            {
                return false;
            }
            Vector3 pos = e.P.transform.position;
            string name = Utils.GetPrefabName(e.P.gameObject.name);
            if (age > GiveUpSeconds)
            {
                FloatNote(e, name + ": area never settled in " +
                             GiveUpSeconds.ToString("0", CultureInfo.InvariantCulture) + " s - kept");
                return true;
            }
            if (ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(pos))
            {
                return false;
            }
            if (Heightmap.HaveQueuedRebuild(pos, 2f))
            {
                return false;
            }
            float gap;
            string what;
            if (!SurfaceGap(e.P, out gap, out what))
            {
                return false;
            }
            float limit = FloatLimit;
            bool fits = Mathf.Abs(gap) <= limit;
            List<float> offsets = VegOffsets(name);
            // A world-generation offset can excuse a gap; for example, a gap of 0.45 with an
            // offset of 0.5 and a limit of 0.1 leaves 0.05, so the pickable fits.
            if (!fits && offsets != null)
            {
                foreach (float off in offsets)
                {
                    if (Mathf.Abs(gap - off) <= limit)
                    {
                        fits = true;
                    }
                }
            }
            string desc = (gap >= 0f ? "+" : "") + gap.ToString("0.00", CultureInfo.InvariantCulture) +
                          " m from " + what;
            // The kept count also includes pickables kept because the feature was off or bypassed.
            if (fits || !FloatActive || e.Bypassed)
            {
                s_floatKept++;
                FloatNote(e, name + ": " + desc + " - kept" + (fits ? "" : " (switched off / bypassed)"));
                return true;
            }
            // A non-owner drops the entry without destroying; only the owner's own check can
            // remove the pickable.
            if (!e.Nv.IsOwner())
            {
                FloatNote(e, name + ": " + desc + " - not the owner, left to the owner");
                return true;
            }
            try
            {
                ZNetScene.instance.Destroy(e.P.gameObject);
                s_floatRemoved++;
                int n;
                s_floatByPrefab.TryGetValue(name, out n);
                s_floatByPrefab[name] = n + 1;
                FloatNote(e, name + ": " + desc + " - " + (gap > 0f ? "floating" : "buried") + ", destroyed");
            }
            catch (Exception ex)
            {
                Quiet.Once("SmallPickables: destroy floating", ex);
            }
            return true;
        }

        /// <summary>
        /// Stores the text by instance id; at more than 5000 entries the whole store is cleared.
        /// </summary>
        private static void FloatNote(FloatEntry e, string text)
        {
            if (s_floatDecisions.Count > 5000)
            {
                s_floatDecisions.Clear();
            }
            s_floatDecisions[e.Id] = text;
        }

        /// <summary>
        /// Checks at most 64 entries per call, round-robin from the cursor. A removed entry leaves
        /// the cursor in place so the next one moves into that slot, which means 100 queued entries
        /// take at least two calls to cover. It logs only when the removal count has changed and 30
        /// s have passed.
        /// </summary>
        private static void FloatTick()
        {
            int budget = Mathf.Min(64, s_float.Count);
            for (int i = 0; i < budget && s_float.Count > 0; i++)
            {
                if (s_floatCursor >= s_float.Count)
                {
                    s_floatCursor = 0;
                }
                FloatEntry e = s_float[s_floatCursor];
                // The age check here repeats FloatDecide's, but it skips the call for young
                // entries.
                if (Time.time - e.Since >= SettleSeconds && FloatDecide(e))
                {
                    s_float.RemoveAt(s_floatCursor);
                }
                else
                {
                    s_floatCursor++;
                }
            }
            if (s_floatRemoved != s_floatLoggedRemoved && Time.time >= s_floatNextLog)
            {
                s_floatNextLog = Time.time + 30f;
                s_floatLoggedRemoved = s_floatRemoved;
                List<string> parts = new List<string>();
                foreach (KeyValuePair<string, int> kv in s_floatByPrefab)
                {
                    parts.Add(kv.Key + " " + kv.Value);
                }
                QualityOfLifePlugin.Log.LogInfo("Floating pickables: removed " + s_floatRemoved +
                                                " so far this session (" + String.Join(", ", parts.ToArray()) +
                                                "), " + s_floatKept + " checked and kept.");
            }
        }

        internal static int FloatQueued
        {
            get
            {
                return s_float.Count;
            }
        }

        internal static int PendingCount
        {
            get
            {
                return s_pending.Count;
            }
        }

        /// <summary>
        /// Returns null when no decision is stored for the id.
        /// </summary>
        internal static string Decision(int instanceId)
        {
            string text;
            if (!s_decisions.TryGetValue(instanceId, out text))
            {
                return null;
            }
            return text;
        }

        /// <summary>
        /// Prefixes the text with the prefab name and operation id; at more than 2000 entries the
        /// store is cleared.
        /// </summary>
        private static void Decide(Pending e, string text)
        {
            if (s_decisions.Count > 2000)
            {
                s_decisions.Clear();
            }
            s_decisions[e.Id] = e.Name + " (op " + e.Op + "): " + text;
        }

        /// <summary>
        /// Only level, raise and smooth operations are watched. It records the heightmap height
        /// under each live pickable within the operation radius plus 0.5 m horizontally. With
        /// radius 3 the limit is 3.5, so a pickable at dx 2, dz 3 has 13 &gt; 12.25 and is skipped.
        /// One pickable can be pending for several operations.
        /// </summary>
        internal static void BeforeOperation(Vector3 pos, TerrainOp.Settings op)
        {
            if (!Active || op == null)
            {
                return;
            }
            if (!op.m_level && !op.m_raise && !op.m_smooth)
            {
                return;
            }
            int opId = ++s_op;
            float radius = op.GetRadius() + 0.5f;
            for (int i = s_live.Count - 1; i >= 0; i--)
            {
                Pickable p = s_live[i];
                if (p == null)
                {
                    s_live.RemoveAt(i);
                    continue;
                }
                Vector3 at = p.transform.position;
                float dx = at.x - pos.x;
                float dz = at.z - pos.z;
                if (dx * dx + dz * dz > radius * radius)
                {
                    continue;
                }
                float before;
                if (!Heightmap.GetHeight(at, out before))
                {
                    continue;
                }
                Pending e = new Pending();
                e.Op = opId;
                e.P = p;
                e.Nv = p.GetComponent<ZNetView>();
                e.Id = p.gameObject.GetInstanceID();
                e.Name = Utils.GetPrefabName(p.gameObject.name);
                e.At = at;
                e.Before = before;
                e.Since = Time.time;
                SmallPickableMark m = p.GetComponent<SmallPickableMark>();
                e.OnTerrain = m != null && m.OnTerrain;
                s_pending.Add(e);
            }
            if (s_ticker == null)
            {
                s_ticker = new GameObject("ZalneNex_SmallPickables");
                UnityEngine.Object.DontDestroyOnLoad(s_ticker);
                s_ticker.AddComponent<Ticker>();
            }
        }

        /// <summary>
        /// Runs after each heightmap regenerate and on every Ticker frame until the list empties.
        /// It walks backwards because it removes entries, and the guard at the top skips indices
        /// left past the end after the inner loop removes several entries.
        /// </summary>
        internal static void AfterRebuild()
        {
            if (s_pending.Count == 0)
            {
                return;
            }
            for (int i = s_pending.Count - 1; i >= 0; i--)
            {
                if (i >= s_pending.Count)
                {
                    continue;
                }
                Pending e = s_pending[i];
                if (e.P == null || e.Nv == null || !e.Nv.IsValid())
                {
                    s_pending.RemoveAt(i);
                    continue;
                }
                // Entries that are not gone are re-checked on each rebuild until WindowSeconds
                // have passed.
                bool expired = Time.time - e.Since > WindowSeconds;
                float now;
                if (!Heightmap.GetHeight(e.At, out now))
                {
                    if (expired)
                    {
                        Decide(e, "no ground found - kept");
                        s_pending.RemoveAt(i);
                    }
                    continue;
                }
                float moved = Mathf.Abs(now - e.Before);
                float foot = Mathf.Abs(now - e.P.transform.position.y);
                // Gone means the ground moved more than 0.05 m, or, for a pickable marked
                // OnTerrain, the foot gap is over 0.1 m. With 5.00 before, 5.02 now and the
                // pickable at 5.00, it stays; if the ground is raised to 5.30, it goes.
                bool gone = moved > MoveLimit || (e.OnTerrain && foot > FootLimit);
                // A gone pickable is not destroyed while the feature is inactive, and its entry is
                // only dropped at expiry.
                if (gone && Active)
                {
                    Decide(e, "ground moved " + moved.ToString("0.00", CultureInfo.InvariantCulture) +
                              " m since the operation, " + foot.ToString("0.00", CultureInfo.InvariantCulture) +
                              " m from its foot - destroyed");
                    // Removes every pending entry for this pickable, including entries from other
                    // operations, before destroying it.
                    for (int j = s_pending.Count - 1; j >= 0; j--)
                    {
                        if (s_pending[j].P == e.P)
                        {
                            s_pending.RemoveAt(j);
                        }
                    }
                    try
                    {
                        // Takes ownership first when it isn't the owner, then destroys through
                        // ZNetScene.
                        if (!e.Nv.IsOwner())
                        {
                            e.Nv.ClaimOwnership();
                        }
                        ZNetScene.instance.Destroy(e.P.gameObject);
                        Destroyed++;
                    }
                    catch (Exception ex)
                    {
                        Quiet.Once("SmallPickables: destroy on moved ground", ex);
                    }
                }
                else if (expired)
                {
                    Decide(e, "ground moved " + moved.ToString("0.000", CultureInfo.InvariantCulture) +
                              " m, " + foot.ToString("0.000", CultureInfo.InvariantCulture) +
                              " m from its foot - kept");
                    s_pending.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Snapshot of one pickable for one terrain operation, with the ground height taken before
        /// the change.
        /// </summary>
        private sealed class Pending
        {
            internal int Op;
            internal Pickable P;
            internal ZNetView Nv;
            internal int Id;
            internal string Name;
            internal Vector3 At;
            internal float Before;
            internal float Since;
            internal bool OnTerrain;
        }

        /// <summary>
        /// The two queues run in separate try blocks, so an exception in one does not stop the
        /// other.
        /// </summary>
        private sealed class Ticker : MonoBehaviour
        {
            private void Update()
            {
                try
                {
                    if (s_pending.Count > 0)
                    {
                        AfterRebuild();
                    }
                }
                catch (Exception ex)
                {
                    Quiet.Once("SmallPickables: tick", ex);
                }
                try
                {
                    if (s_float.Count > 0)
                    {
                        FloatTick();
                    }
                }
                catch (Exception ex)
                {
                    Quiet.Once("SmallPickables: floating tick", ex);
                }
            }
        }

        /// <summary>
        /// One floating check waiting in s_float, with the bypass state taken when it was queued.
        /// </summary>
        private sealed class FloatEntry
        {
            internal Pickable P;
            internal ZNetView Nv;
            internal int Id;
            internal float Since;
            internal bool Bypassed;
        }
    }

    [HarmonyPatch(typeof(Pickable), "Awake")]
    internal static class Pickable_Awake_SmallPickables
    {
        /// <summary>
        /// Both steps run on every Awake: Setup needs Active, while QueueFloat does not.
        /// </summary>
        private static void Postfix(Pickable __instance)
        {
            try { SmallPickables.Setup(__instance); }
            catch (Exception ex) { Quiet.Once("SmallPickables: Pickable.Awake", ex); }

            try { SmallPickables.QueueFloat(__instance); }
            catch (Exception ex) { Quiet.Once("SmallPickables: Pickable.Awake floating", ex); }

        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_FloatingPickables
    {
        /// <summary>
        /// The ZNetScene already swept, so the sweep runs once per scene instance and only for the
        /// local player.
        /// </summary>
        private static ZNetScene s_swept;

        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || ZNetScene.instance == null ||
                s_swept == ZNetScene.instance)
            {
                return;
            }
            s_swept = ZNetScene.instance;
            try { SmallPickables.Sweep(false); }
            catch (Exception ex) { Quiet.Once("SmallPickables: floating sweep", ex); }
        }
    }

    [HarmonyPatch(typeof(Destructible), "Damage")]
    internal static class Destructible_Damage_SmallPickables
    {
        /// <summary>
        /// Returning false skips Destructible.Damage; this happens only for marked pickables while
        /// the feature is inactive.
        /// </summary>
        private static bool Prefix(Destructible __instance)
        {
            try
            {
                return SmallPickables.Active ||
                       __instance.GetComponent<SmallPickableMark>() == null;
            }
            catch (Exception)
            {
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    internal static class Attack_DoMeleeAttack_SmallPickables
    {
        private static readonly System.Reflection.FieldInfo s_mask = AccessTools.Field(typeof(Attack), "m_attackMask");

        /// <summary>
        /// The patch is applied only when m_attackMask is found as a static int field.
        /// </summary>
        private static bool Prepare() { return s_mask != null && s_mask.IsStatic && s_mask.FieldType == typeof(int); }

        /// <summary>
        /// The hit capsule of a small pickable sits on piece_nonsolid, which melee swings do not
        /// reach; the layer is added to the swing's mask for this one swing.
        /// </summary>
        private static void Prefix(out int __state)
        {
            // -1 means the mask was not changed and there is nothing to restore.
            __state = -1;
            try
            {
                int layer = SmallPickables.HitLayer;
                if (!SmallPickables.Active || layer < 0) return;
                int mask = (int)s_mask.GetValue(null);
                __state = mask;
                s_mask.SetValue(null, mask | (1 << layer));
            }
            catch (Exception ex) { Quiet.Once("SmallPickables: Attack.DoMeleeAttack", ex); }
        }

        /// <summary>
        /// Harmony runs the finalizer even when the attack throws, so the mask is always put back
        /// after a change.
        /// </summary>
        private static void Finalizer(int __state)
        {
            if (__state != -1) s_mask.SetValue(null, __state);
        }
    }

    [HarmonyPatch(typeof(TerrainComp), "DoOperation")]
    internal static class TerrainComp_DoOperation_SmallPickables
    {
        /// <summary>
        /// __0 is the operation's position and __2 its settings, taken by argument position.
        /// </summary>
        private static void Prefix(Vector3 __0, TerrainOp.Settings __2)
        {
            try { SmallPickables.BeforeOperation(__0, __2); }
            catch (Exception ex) { Quiet.Once("SmallPickables: TerrainComp.DoOperation", ex); }
        }
    }

    [HarmonyPatch(typeof(Heightmap), "Regenerate")]
    internal static class Heightmap_Regenerate_SmallPickables
    {
        /// <summary>
        /// Compares the snapshots after each heightmap regenerate.
        /// </summary>
        private static void Postfix()
        {
            try { SmallPickables.AfterRebuild(); }
            catch (Exception ex) { Quiet.Once("SmallPickables: Heightmap.Regenerate", ex); }
        }
    }
}
