/*
 * Removes, on the hosting server, world objects whose prefab hashes are listed for cleanup, and
 * counts listed prefabs, by hooking each ZDOMan update. The postfix does its work once per ZDOMan
 * instance. It waits for ZNet and ZNetScene, runs WorldCount (a read-only per-zone tally built
 * from CountCell accumulators), then runs the removal pass and schedules a re-count three seconds
 * later. State shared across frames lives in static fields: the instance already handled, the
 * instance awaiting a re-count, its due time and the removal target set. Zero, the Player hash and
 * prefabs the game still resolves are refused, and player characters are protected.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // World cleanup on the hosting server: removes every loaded object whose
    // prefab hash is listed under [cleanup], once per world session, then
    // re-counts the listed hashes a few seconds later.
    [HarmonyPatch(typeof(ZDOMan), "Update")]
    internal static class ZDOMan_Update_WorldCleanup
    {
        /// <summary>
        /// Delay in real seconds between the removal pass and the re-count; used both for
        /// scheduling and in the summary log.
        /// </summary>
        private const float RecountAfterSeconds = 3f;
        /// <summary>
        /// The ZDOMan instance already handled, compared by reference, so any other instance is
        /// treated as not yet handled.
        /// </summary>
        private static object s_doneFor;
        /// <summary>
        /// ZDOMan awaiting a re-count, or null when none is pending; set only at the end of a
        /// removal pass that reached its end.
        /// </summary>
        private static object s_recountFor;
        /// <summary>
        /// realtimeSinceStartup value at or after which the re-count runs; a removal at 120.0 s
        /// gives 123.0 s.
        /// </summary>
        private static float s_recountAt;
        /// <summary>
        /// Hashes accepted for removal in the last pass, kept so Recount checks exactly the same
        /// set.
        /// </summary>
        private static HashSet<int> s_targets;

        /// <summary>
        /// Reflection handles to private game fields; read with GetValue and cast to the dictionary
        /// types used below.
        /// </summary>
        private static readonly FieldInfo s_objectsByID = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
        private static readonly FieldInfo s_instances = AccessTools.Field(typeof(ZNetScene), "m_instances");

        private static void Postfix(ZDOMan __instance)
        {
            // A handled instance only reaches the re-count check, so the full scan never repeats
            // for the same instance.
            if (object.ReferenceEquals(s_doneFor, __instance))
            {
                if (s_recountFor != null && object.ReferenceEquals(s_recountFor, __instance) && Time.realtimeSinceStartup >= s_recountAt)
                {
                    // Cleared before Recount, so a throwing re-count is not retried every frame.
                    s_recountFor = null;
                    try
                    {
                        Recount(__instance);
                    }
                    catch (Exception ex)
                    {
                        QualityOfLifePlugin.Log.LogError("ZalneNex cleanup: re-count failed: " + ex);
                    }
                }
                return;
            }
            try
            {
                // Returning without setting s_doneFor makes the next Update try again until the
                // network and scene exist.
                if (ZNet.instance == null) return;
                if (!ZNet.instance.IsServer())
                {
                    // A client marks itself done at once and never cleans up or counts.
                    s_doneFor = __instance;
                    return;
                }
                if (ZNetScene.instance == null) return;
                // Marked before any work, so a failure part-way through cannot repeat the removal
                // on the next frame.
                s_doneFor = __instance;
                s_recountFor = null;
                PrireTo.Balance bal = PrireTo.Balance.Local;
                // isServer is passed as true because the client case returned above; for a
                // non-dedicated host the result depends on CleanupLocalHost.
                if (!ShouldRun(true, ZNet.instance.IsDedicated(), bal))
                {
                    // Logs only when something is configured, so an empty [cleanup] section stays
                    // silent on a local host.
                    if (HasWork(bal))
                    {
                        QualityOfLifePlugin.Log.LogInfo("ZalneNex cleanup: world '" + ZNet.instance.GetWorldName() + "' is hosted on this PC, not on a dedicated server - [cleanup] is ignored here: nothing removed, nothing counted (to test on a local host add 'allow_local_host = true' under [cleanup]).");
                    }
                    return;
                }
                // The count runs before removal with its own catch, so it sees the world as loaded
                // and a count failure still lets the cleanup go ahead.
                try
                {
                    WorldCount.Run(__instance, s_objectsByID);
                }
                catch (Exception ex)
                {
                    QualityOfLifePlugin.Log.LogError("ZalneNex count: stopped by an error (the count removes nothing): " + ex);
                }
                Run(__instance);
            }
            catch (Exception ex)
            {
                s_doneFor = __instance;
                QualityOfLifePlugin.Log.LogError("ZalneNex cleanup: stopped by an error, nothing more is removed this session: " + ex);
            }
        }

        /// <summary>
        /// A dedicated server always runs; a local host runs only with CleanupLocalHost set; a
        /// client or a null balance never runs.
        /// </summary>
        internal static bool ShouldRun(bool isServer, bool isDedicated, PrireTo.Balance bal)
        {
            if (!isServer) return false;
            if (isDedicated) return true;
            return bal != null && bal.CleanupLocalHost;
        }

        /// <summary>
        /// True when any of the three lists (removal hashes, count hashes, count mods) has an
        /// entry; null lists count as empty.
        /// </summary>
        internal static bool HasWork(PrireTo.Balance bal)
        {
            if (bal == null) return false;
            if (bal.CleanupHashes != null && bal.CleanupHashes.Count > 0) return true;
            if (bal.CountHashes != null && bal.CountHashes.Count > 0) return true;
            return bal.CountMods != null && bal.CountMods.Count > 0;
        }

        private static void Run(ZDOMan man)
        {
            PrireTo.Balance bal = PrireTo.Balance.Local;
            if (bal == null || bal.CleanupHashes == null || bal.CleanupHashes.Count == 0) return;

            // Copied so the per-hash report below walks the hashes in their configured order.
            List<int> listed = new List<int>(bal.CleanupHashes);
            int playerHash = StringExtensionMethods.GetStableHashCode("Player");
            HashSet<int> targets = new HashSet<int>();
            int refused = 0;
            foreach (int hash in listed)
            {
                // Zero and the Player hash are never targets, whatever the configuration says.
                if (hash == 0 || hash == playerHash)
                {
                    refused++;
                    QualityOfLifePlugin.Log.LogWarning("ZalneNex cleanup: hash " + hash + " refused (0 / Player) - never removed.");
                    continue;
                }
                // A hash that ZNetScene resolves belongs to an installed prefab and is refused;
                // only unresolved hashes become targets.
                GameObject prefab = ZNetScene.instance.GetPrefab(hash);
                if ((object)prefab != null)
                {
                    refused++;
                    QualityOfLifePlugin.Log.LogWarning("ZalneNex cleanup: hash " + hash + " is a prefab this game HAS (" + prefab.name + ") - refused, never removed. Only objects of mods that are no longer installed can be listed.");
                }
                else
                {
                    targets.Add(hash);
                }
            }

            // Matches are gathered into a list first, so the destruction in Remove never runs
            // while this dictionary is being enumerated.
            Dictionary<ZDOID, ZDO> objects = (Dictionary<ZDOID, ZDO>)s_objectsByID.GetValue(man);
            int totalBefore = objects.Count;
            List<ZDO> found = new List<ZDO>();
            Dictionary<int, int> foundBy = new Dictionary<int, int>();
            foreach (ZDO zdo in objects.Values)
            {
                int hash = zdo.GetPrefab();
                if (targets.Contains(hash))
                {
                    found.Add(zdo);
                    // A missing key leaves n at 0 from TryGetValue, so the first match stores 1.
                    int n; foundBy.TryGetValue(hash, out n); foundBy[hash] = n + 1;
                }
            }
            QualityOfLifePlugin.Log.LogInfo("ZalneNex cleanup: [cleanup] lists " + listed.Count + " prefab hashes; this machine hosts world '" + ZNet.instance.GetWorldName() + "' (" + (ZNet.instance.IsDedicated() ? "dedicated server" : "local host") + "), " + totalBefore + " objects loaded, " + found.Count + " of them listed - removing those.");

            // player characters are never removed
            HashSet<ZDOID> protectedIds = new HashSet<ZDOID>();
            // Collects the character IDs of the local player and of every connected peer; Remove
            // skips any of these and logs an error.
            if (Player.m_localPlayer != null)
                protectedIds.Add(Player.m_localPlayer.GetZDOID());
            ZDOID localCharacter = ZNet.instance.LocalPlayerCharacterID;
            if (!localCharacter.IsNone())
                protectedIds.Add(ZNet.instance.LocalPlayerCharacterID);
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer != null && !peer.m_characterID.IsNone())
                    protectedIds.Add(peer.m_characterID);
            }

            // Spawned views keyed by ZDO, letting Remove destroy a live GameObject through the
            // scene instead of only its ZDO.
            Dictionary<ZDO, ZNetView> instances = (Dictionary<ZDO, ZNetView>)s_instances.GetValue(ZNetScene.instance);
            HashSet<ZDOID> removedIds = new HashSet<ZDOID>();
            Dictionary<int, int> removedBy = new Dictionary<int, int>();
            int keptLinked = 0;
            int skippedPlayers = 0;
            // An object already removed as another object's link is skipped inside Remove through
            // removedIds.
            foreach (ZDO zdo in found)
                Remove(man, zdo, targets, protectedIds, instances, removedIds, removedBy, ref keptLinked, ref skippedPlayers);

            int removedTotal = 0;
            int notInWorld = 0;
            foreach (int hash in listed)
            {
                // Refused hashes are left out of this report because they were already warned
                // about above.
                if (!targets.Contains(hash)) continue;
                int foundCount; foundBy.TryGetValue(hash, out foundCount);
                int removedCount; removedBy.TryGetValue(hash, out removedCount);
                removedTotal += removedCount;
                // A target with no loaded object (found 0, removed 0) counts as not in the world.
                if (foundCount == 0) notInWorld++;
                QualityOfLifePlugin.Log.LogInfo("ZalneNex cleanup: " + ZNetScene_CreateObject_MissingPrefab.Label(hash) + " x " + removedCount + " removed (found " + foundCount + ").");
            }
            QualityOfLifePlugin.Log.LogInfo("ZalneNex cleanup: total " + removedTotal + " of " + found.Count + " listed objects removed (" + listed.Count + " hashes listed, " + notInWorld + " not in the world, " + refused + " refused; " + totalBefore + " objects in the world before; linked objects kept because their hash is not listed: " + keptLinked + "; player characters skipped: " + skippedPlayers + "). Re-count in " + RecountAfterSeconds + " s.");

            // Setting these three arms the re-count in Postfix for this same ZDOMan.
            s_targets = targets;
            s_recountFor = man;
            s_recountAt = Time.realtimeSinceStartup + RecountAfterSeconds;
        }

        /// <summary>
        /// Removes one ZDO and, recursively, its Target-linked ZDO when that one's hash is also a
        /// target; counts removals per hash, and tallies kept links and skipped player characters
        /// through the ref counters.
        /// </summary>
        private static void Remove(ZDOMan man, ZDO zdo, HashSet<int> targets, HashSet<ZDOID> protectedIds, Dictionary<ZDO, ZNetView> instances, HashSet<ZDOID> removedIds, Dictionary<int, int> removedBy, ref int keptLinked, ref int skippedPlayers)
        {
            if (zdo == null || !zdo.IsValid()) return;
            // Guards against a second removal, whether the object is reached from the found list
            // or as a link.
            if (removedIds.Contains(zdo.m_uid)) return;
            if (protectedIds.Contains(zdo.m_uid))
            {
                skippedPlayers++;
                QualityOfLifePlugin.Log.LogError("ZalneNex cleanup: ASSERT - a listed object " + zdo.m_uid + " (hash " + zdo.GetPrefab() + ") is a player's character; skipped.");
                return;
            }
            int hash = zdo.GetPrefab();
            // Linked objects reached by recursion are checked again here, so only targeted hashes
            // are destroyed.
            if (!targets.Contains(hash)) return;

            // Recorded before following the link, so two objects linked to each other end the
            // recursion instead of looping.
            removedIds.Add(zdo.m_uid);
            // Takes ownership with this session's ID before destroying.
            zdo.SetOwnerInternal(ZDOMan.GetSessionID());

            // a linked object goes too, but only when its own hash is listed
            ZDOID linkedId = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Target);
            if (!linkedId.IsNone())
            {
                ZDO linked = man.GetZDO(linkedId);
                // A link back to the object itself is ignored.
                if (linked != null && !object.ReferenceEquals(linked, zdo))
                {
                    if (targets.Contains(linked.GetPrefab()))
                        Remove(man, linked, targets, protectedIds, instances, removedIds, removedBy, ref keptLinked, ref skippedPlayers);
                    else
                        keptLinked++;
                }
            }

            ZNetView view;
            // With a spawned view the scene destroys the GameObject; an object without an instance
            // has its ZDO destroyed directly.
            if (instances != null && instances.TryGetValue(zdo, out view) && view != null)
                ZNetScene.instance.Destroy(view.gameObject);
            else
                man.DestroyZDO(zdo);

            // Counted only after the destroy call, so removedBy holds the hashes actually sent to
            // be destroyed.
            int n; removedBy.TryGetValue(hash, out n); removedBy[hash] = n + 1;
        }

        /// <summary>
        /// Scans the current world for the hashes stored by the last Run and logs either an OK line
        /// or an error listing what is left per hash.
        /// </summary>
        private static void Recount(ZDOMan man)
        {
            // Null when Run returned before storing targets.
            if (s_targets == null) return;
            Dictionary<ZDOID, ZDO> objects = (Dictionary<ZDOID, ZDO>)s_objectsByID.GetValue(man);
            Dictionary<int, int> leftBy = new Dictionary<int, int>();
            int left = 0;
            foreach (ZDO zdo in objects.Values)
            {
                int hash = zdo.GetPrefab();
                if (s_targets.Contains(hash))
                {
                    int n; leftBy.TryGetValue(hash, out n); leftBy[hash] = n + 1;
                    left++;
                }
            }
            if (left == 0)
            {
                QualityOfLifePlugin.Log.LogInfo("ZalneNex cleanup: re-count after removal: 0 listed objects left (" + objects.Count + " objects in the world now). OK.");
                return;
            }
            List<string> parts = new List<string>();
            foreach (KeyValuePair<int, int> kv in leftBy)
                parts.Add(ZNetScene_CreateObject_MissingPrefab.Label(kv.Key) + " x " + kv.Value);
            QualityOfLifePlugin.Log.LogError("ZalneNex cleanup: re-count after removal: " + left + " listed objects LEFT: " + string.Join(", ", parts.ToArray()));
        }
    }

    /// <summary>
    /// Accumulator for one prefab in one zone, or, after Merge, one prefab across all zones: count,
    /// built count, coordinate sums for means, x/z bounds, and counts per prefab and per creator.
    /// </summary>
    sealed class CountCell
    {
        public int Zx, Zz;
        public int N, Pieces, Zones;
        public double Sx, Sy, Sz;
        /// <summary>
        /// Bounds start at opposite extremes, so the first Add sets them all to that point.
        /// </summary>
        public float MinX = float.MaxValue, MaxX = float.MinValue, MinZ = float.MaxValue, MaxZ = float.MinValue;
        public Dictionary<int, int> ByPrefab = new Dictionary<int, int>(); // prefab hash -> count
        public Dictionary<long, int> ByCreator = new Dictionary<long, int>(); // creator UID -> count
        public void Add(float x, float y, float z, int hash, bool piece, long creator)
        {
            ++N;
            // The caller passes piece as creator != 0.
            if (piece) ++Pieces;
            Sx += x; Sy += y; Sz += z;
            if (x < MinX) MinX = x;
            if (x > MaxX) MaxX = x;
            if (z < MinZ) MinZ = z;
            if (z > MaxZ) MaxZ = z;
            int n; ByPrefab.TryGetValue(hash, out n); ByPrefab[hash] = n + 1;
            // A creator of 0 is not tallied.
            if (creator != 0) { ByCreator.TryGetValue(creator, out n); ByCreator[creator] = n + 1; }
        }
        public void Merge(CountCell o)
        {
            // Zones is 1 in each per-zone cell and 0 in a new total, so merged Zones equals the
            // number of zones; three zone cells give 3.
            N += o.N; Pieces += o.Pieces; Zones += o.Zones;
            Sx += o.Sx; Sy += o.Sy; Sz += o.Sz;
            if (o.MinX < MinX) MinX = o.MinX; if (o.MaxX > MaxX) MaxX = o.MaxX;
            if (o.MinZ < MinZ) MinZ = o.MinZ; if (o.MaxZ > MaxZ) MaxZ = o.MaxZ;
            int n;
            foreach (KeyValuePair<int, int> kv in o.ByPrefab)
            {
                ByPrefab.TryGetValue(kv.Key, out n); ByPrefab[kv.Key] = n + kv.Value;
            }
            foreach (KeyValuePair<long, int> kv in o.ByCreator)
            {
                ByCreator.TryGetValue(kv.Key, out n); ByCreator[kv.Key] = n + kv.Value;
            }
        }
    }
    /// <summary>
    /// The [cleanup] count lists: every object whose prefab hash is listed (count_hashes) or belongs to a listed
    /// mod's prefabs (count_mods) is counted per zone, and one log line per prefab gives the total, the zones,
    /// the mean position and the top creators. Nothing is removed.
    /// </summary>
    internal static class WorldCount
    {
        /// <summary>
        /// Per-hash totals of the last count, cleared on every Run so an early return leaves it
        /// empty rather than stale.
        /// </summary>
        internal static readonly Dictionary<int, CountCell> Totals = new Dictionary<int, CountCell>();

        internal static void Run(ZDOMan man, FieldInfo objectsByID)
        {
            Totals.Clear();
            PrireTo.Balance bal = PrireTo.Balance.Local;
            if (bal == null || man == null || objectsByID == null) return;
            // Keyed by hash, so a hash in both lists or in several mods is counted once, under the
            // label assigned last.
            Dictionary<int, string> want = new Dictionary<int, string>();
            if (bal.CountHashes != null)
                foreach (int hash in bal.CountHashes) want[hash] = ZNetScene_CreateObject_MissingPrefab.Label(hash);
            if (bal.CountMods != null)
                foreach (string mod in bal.CountMods)
                    foreach (string name in PrireTo.ModSplit.FamilyNames(mod)) want[name.GetStableHashCode()] = name + " (" + mod + ")";
            if (want.Count == 0) return;
            Dictionary<ZDOID, ZDO> objects = (Dictionary<ZDOID, ZDO>)objectsByID.GetValue(man);
            // Maps hash to zone to cell, with the zone taken from ZoneSystem.GetZone of the object
            // position.
            Dictionary<int, Dictionary<Vector2i, CountCell>> cells = new Dictionary<int, Dictionary<Vector2i, CountCell>>();
            foreach (ZDO zdo in objects.Values)
            {
                int hash = zdo.GetPrefab();
                if (!want.ContainsKey(hash)) continue;
                Vector3 p = zdo.GetPosition();
                Vector2i zone = ZoneSystem.GetZone(p);
                Dictionary<Vector2i, CountCell> byZone;
                if (!cells.TryGetValue(hash, out byZone)) cells[hash] = byZone = new Dictionary<Vector2i, CountCell>();
                CountCell cell;
                // A new cell is seeded with Zones = 1 so that merging yields the zone count.
                if (!byZone.TryGetValue(zone, out cell)) byZone[zone] = cell = new CountCell { Zx = zone.x, Zz = zone.y, Zones = 1 };
                long creator = zdo.GetLong(ZDOVars.s_creator, 0L);
                cell.Add(p.x, p.y, p.z, hash, creator != 0L, creator);
            }
            int all = 0;
            foreach (KeyValuePair<int, string> kv in want)
            {
                CountCell total = new CountCell();
                Dictionary<Vector2i, CountCell> byZone;
                if (cells.TryGetValue(kv.Key, out byZone))
                    foreach (CountCell c in byZone.Values) total.Merge(c);
                Totals[kv.Key] = total;
                all += total.N;
                // A hash with no objects logs x 0 and skips the mean, which would divide by zero.
                if (total.N == 0)
                {
                    QualityOfLifePlugin.Log.LogInfo("ZalneNex count: " + kv.Value + " x 0.");
                    continue;
                }
                List<KeyValuePair<long, int>> creators = new List<KeyValuePair<long, int>>(total.ByCreator);
                // Sorted by count, highest first; the first three are logged.
                creators.Sort((a, b) => b.Value.CompareTo(a.Value));
                List<string> top = new List<string>();
                for (int i = 0; i < creators.Count && i < 3; i++) top.Add(creators[i].Key + " x " + creators[i].Value);
                // Mean x and z are the sums divided by N, rounded to whole units; Sx 300 over N 3
                // gives 100.
                QualityOfLifePlugin.Log.LogInfo("ZalneNex count: " + kv.Value + " x " + total.N + " (" + total.Pieces + " built) in " + total.Zones + " zones, mean at "
                    + (total.Sx / total.N).ToString("0") + ", " + (total.Sz / total.N).ToString("0") + ", x " + total.MinX.ToString("0") + ".." + total.MaxX.ToString("0")
                    + ", z " + total.MinZ.ToString("0") + ".." + total.MaxZ.ToString("0") + (top.Count > 0 ? "; creators " + string.Join(", ", top.ToArray()) : "") + ".");
            }
            QualityOfLifePlugin.Log.LogInfo("ZalneNex count: " + all + " listed objects of " + objects.Count + " in the world (" + want.Count + " prefabs listed).");
        }
    }
}
