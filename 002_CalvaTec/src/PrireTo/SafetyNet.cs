using System;
using System.Collections.Generic;

namespace PrireTo
{
    /// <summary>
    /// Safety net registration. The shared body is ModSplit.cs: ModSplit.Track,
    /// ModSplit.AfterRegistration, ModSplit.Schedule, ModSplit.HostOf. This file gives each mod
    /// its own guid and warns in its own voice.
    /// </summary>
    internal static class SafetyNet
    {
        private static readonly Dictionary<string, Net> s_net = new Dictionary<string, Net>();

        /// <summary>A mod's own recovery state: what it registered, what is still to be reported, and how often it was warned about.</summary>
        private sealed class Net
        {
            internal int Warnings;
            internal int WarnedPrefabs;
            internal readonly HashSet<string> Session = new HashSet<string>();
            internal readonly List<string> Pending = new List<string>();
        }

        /// <summary>
        /// The first lookup creates an empty entry, even from the read-only accessors.
        /// FlushWarnings skips such entries because their Pending is empty.
        /// </summary>
        private static Net Get(string guid)
        {
            Net n;
            if (!s_net.TryGetValue(guid, out n)) { n = new Net(); s_net[guid] = n; }
            return n;
        }

        /// <summary>
        /// Run a mod's registration inside the safety net, with the hosting mod derived from the guid.
        /// When <paramref name="db"/> is null, ObjectDB.instance is used.
        /// </summary>
        internal static void Run(string guid, ObjectDB db, Action body)
        {
            Run(guid, ModSplit.HostOf(guid), db, body);
        }

        /// <summary>Run a registration under a given host, crediting the recovered prefabs to the given guid.</summary>
        internal static void Run(string guid, string host, ObjectDB db, Action body)
        {
            var session = ModSplit.Track(guid, db, body);
            // Only AfterRegistration gets the ObjectDB.instance fallback; Track receives db
            // exactly as passed, null included.
            ModSplit.AfterRegistration(host, session, db != null ? db : ObjectDB.instance);
            // When nothing was recovered, no state is recorded and no flush is scheduled.
            if (session.Count == 0) return;

            Net n = Get(guid);
            // Session is a set, so repeats collapse. Pending is a list, so a prefab recovered by
            // two runs before a flush is listed twice.
            foreach (var p in session) { n.Session.Add(p); n.Pending.Add(p); }
            ModSplit.Schedule();
        }

        /// <summary>Prefab names recovered for this mod.</summary>
        internal static HashSet<string> Session(string guid) { return new HashSet<string>(Get(guid).Session); }

        /// <summary>How many times a warning was issued for this mod.</summary>
        internal static int Warnings(string guid) { return Get(guid).Warnings; }

        /// <summary>How many prefab names were reported for this mod across all of its warnings.</summary>
        internal static int WarnedPrefabs(string guid) { return Get(guid).WarnedPrefabs; }

        /// <summary>Warn once per mod that has pending recovered prefabs, then forget them.</summary>
        internal static void FlushWarnings(string where)
        {
            foreach (var kv in s_net)
            {
                var n = kv.Value;
                if (n.Pending.Count == 0) continue;
                string keep = kv.Key;
                BepInEx.PluginInfo info;
                // Loading is checked before the switch-off list, so a mod that is both absent and
                // listed is reported as not loaded.
                string reason = !BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(keep, out info) || info == null
                    ? "it is not loaded: not installed, or BepInEx refused it - see the BepInEx log"
                    : Kill.IsOff(keep) ? "it is switched off in QuanoVel.disable.txt"
                    : "it is loaded, but its registration did not run or failed - see its warnings";
                // Say what was recovered.
                var n_ = n.Pending.Count > 6 ? n.Pending.GetRange(0, 6) : n.Pending;
                // At most six names are printed. With 9 pending, six names and ", ..." follow the
                // count of 9.
                ModSplit.Logger().LogWarning(ModSplit.NameOf(keep) + " did not register " + n.Pending.Count + " prefab" + (n.Pending.Count == 1 ? "" : "s")
                    + " " + where + " - QuanoVel registered them so built pieces keep loading (" + reason + "): " + string.Join(", ", n_.ToArray())
                    + (n.Pending.Count > 6 ? ", ..." : "") + ".");
                n.Warnings++;
                n.WarnedPrefabs += n.Pending.Count;
                // Clearing Pending makes each recovery warn once, while Session keeps every name.
                n.Pending.Clear();
            }
        }
    }
}
