/*
 * Run performs a registration body under ModSplit.Track for a sibling mod's guid. When that adds
 * prefabs, it stores their names in the guid's Net and calls ModSplit.Schedule. ModSplit.Flush
 * later calls FlushWarnings with its location phrase, which turns each non-empty Pending list into
 * one warning and updates the counters that Warnings and WarnedPrefabs expose.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;

namespace PrireTo {
    // Registers prefabs a sibling mod did not register, so built pieces keep loading,
    // and warns about each such batch once per frame.
    internal static class SafetyNet {
        private static readonly Dictionary<string, Net> s_net = new Dictionary<string, Net>();

        /// <summary>
        /// Fetches or creates the guid's record; the getters below therefore add an empty entry for
        /// an unknown guid.
        /// </summary>
        private static Net Get(string guid) {
            Net net;
            if (!s_net.TryGetValue(guid, out net)) {
                net = new Net();
                s_net[guid] = net;
            }
            return net;
        }

        internal static void Run(string guid, ObjectDB db, Action body) {
            List<string> added = ModSplit.Track(guid, db, body);
            if (added.Count == 0) {
                return;
            }
            Net net = Get(guid);
            foreach (string name in added) {
                net.Session.Add(name);
                net.Pending.Add(name);
            }
            ModSplit.Schedule();
        }

        internal static HashSet<string> Session(string guid) {
            return new HashSet<string>(Get(guid).Session);
        }

        internal static int Warnings(string guid) {
            return Get(guid).Warnings;
        }

        internal static int WarnedPrefabs(string guid) {
            return Get(guid).WarnedPrefabs;
        }

        internal static void FlushWarnings(string where) {
            foreach (KeyValuePair<string, Net> pair in s_net) {
                Net net = pair.Value;
                if (net.Pending.Count == 0) {
                    continue;
                }
                string guid = pair.Key;
                PluginInfo info;
                string reason;
                // The reason is chosen in order: absent from the BepInEx plugin table, switched
                // off according to Kill.IsOff, or otherwise loaded but not registering.
                if (!Chainloader.PluginInfos.TryGetValue(guid, out info) || info == null) {
                    reason = "it is not loaded: not installed, or BepInEx refused it - see the BepInEx log";
                } else if (Kill.IsOff(guid)) {
                    reason = "it is switched off in QuanoVel.disable.txt";
                } else {
                    reason = "it is loaded, but its registration did not run or failed - see its warnings";
                }
                // At most six names are listed: with 8 pending, the warning shows the first 6
                // followed by ", ..." but still reports the full count of 8.
                List<string> shown = net.Pending.Count > 6 ? net.Pending.GetRange(0, 6) : net.Pending;
                ModSplit.Logger().LogWarning(ModSplit.NameOf(guid) + " did not register " + net.Pending.Count + " prefab" + (net.Pending.Count == 1 ? "" : "s") + " " + where + " - QuanoVel registered them so built pieces keep loading (" + reason + "): " + string.Join(", ", shown.ToArray()) + (net.Pending.Count > 6 ? ", ..." : "") + ".");
                // Warnings counts warning lines and WarnedPrefabs the names they covered; both
                // keep growing for the life of the process.
                net.Warnings++;
                net.WarnedPrefabs += net.Pending.Count;
                net.Pending.Clear();
            }
        }

        private sealed class Net {
            internal int Warnings;
            internal int WarnedPrefabs;
            internal readonly HashSet<string> Session = new HashSet<string>();
            internal readonly List<string> Pending = new List<string>();
        }
    }
}
