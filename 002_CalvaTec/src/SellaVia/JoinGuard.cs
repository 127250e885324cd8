using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using PrireTo;

namespace SellaVia
{
    // Why: a client may not join until its mod list matches the server's. We stash the refusal text and
    // show it from ShowConnectError using vanilla's own error screen.
    internal static class JoinGuard
    {
        /// <summary>
        /// The screen lists at most this many mismatches. With 5 failures it shows 3 lines and then
        /// "and 2 more"; the log still gets all of them.
        /// </summary>
        private const int MaxListed = 3;
        internal static string PendingRefusal;

        // One line per loaded plugin: GUID, TAB, version, TAB, name.
        internal static string BuildLocalList()
        {
            // Judge parses this format: lines split on '\n', fields on '\t', field 0 is the GUID
            // and field 1 the version. Tabs and newlines in the name become spaces so they cannot
            // shift those fields.
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, PluginInfo> kv in Chainloader.PluginInfos)
            {
                if (kv.Value == null || kv.Value.Metadata == null)
                    continue;
                sb.Append(kv.Value.Metadata.GUID).Append('\t')
                    .Append(kv.Value.Metadata.Version == null ? "" : kv.Value.Metadata.Version.ToString()).Append('\t')
                    .Append((kv.Value.Metadata.Name ?? "").Replace('\t', ' ').Replace('\n', ' ')).Append('\n');
            }
            return sb.ToString();
        }


        // null = let them in; otherwise the refusal text.
        // Per-mod: every mod both sides carry must match exactly; a mod in one list only is let through.
        // Pack pins (GUID, version, name per entry): a pinned mod the server doesn't carry must be present
        // on the client with the pinned version. Mods in the ignore list are skipped in both checks.

        internal static string Judge(string clientList, string who)
        {
            // With the guard switched off, every client is admitted.
            if (!BalanceExtra.Flag("join_guard", "enabled", true))
                return null;
            // A client that sends no list is admitted; it only leaves a log warning.
            if (clientList == null)
            {
                VersionCheckPlugin.Log.LogWarning(
                    "Join guard: " + who + " sent no plugin list - letting them in.");
                return null;
            }

            // The ignore list is comma-separated and case-insensitive, and blank entries are
            // dropped.
            HashSet<string> ignore = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string rawIgnore = BalanceExtra.Str("join_guard", "ignore", "");
            if (rawIgnore != null)
                foreach (string g in rawIgnore.Split(','))
                    if (g.Trim().Length > 0)
                        ignore.Add(g.Trim());

            Dictionary<string, string> theirs =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The trailing newline leaves an empty last line, which the length check drops. If a
            // GUID appears twice, its last version wins.
            foreach (string line in clientList.Split('\n'))
            {
                string[] f = line.Split('\t');
                if (f.Length >= 2 && f[0].Length > 0)
                    theirs[f[0]] = f[1];
            }

            List<string> failures = new List<string>();
            HashSet<string> ourSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, PluginInfo> kv in Chainloader.PluginInfos)
            {
                if (kv.Value == null || kv.Value.Metadata == null)
                    continue;
                string guid = kv.Value.Metadata.GUID;
                ourSet.Add(guid);
                if (ignore.Contains(guid))
                    continue;
                string theirVer;
                // A mod only the server carries is not checked against the client.
                if (!theirs.TryGetValue(guid, out theirVer))
                    continue;
                string ourVer = kv.Value.Metadata.Version == null ? "" : kv.Value.Metadata.Version.ToString();
                // Versions must match as exact strings; no semantic version comparison is made.
                if (theirVer == ourVer)
                    continue;
                string label = string.IsNullOrEmpty(kv.Value.Metadata.Name) ? guid : kv.Value.Metadata.Name;
                failures.Add(label + " " + theirVer + " (server " + ourVer + ")");
            }

            string[] pins = PackPins.List;
            // Pins are flat triples of GUID, version and name. The i + 2 bound ignores an
            // incomplete group at the end.
            for (int i = 0; i + 2 < pins.Length; i += 3)
            {
                string guid = pins[i];
                // Pins the server carries were already compared against the server's own version
                // above.
                if (ourSet.Contains(guid) || ignore.Contains(guid))
                    continue;
                string theirVer;
                if (!theirs.TryGetValue(guid, out theirVer))
                    failures.Add(pins[i + 2] + " missing (pack " + pins[i + 1] + ")");
                else if (theirVer != pins[i + 1])
                    failures.Add(pins[i + 2] + " " + theirVer + " (pack " + pins[i + 1] + ")");
            }

            if (failures.Count == 0)
                return null;
            VersionCheckPlugin.Log.LogWarning(
                "Refused " + who + ": mod versions differ from the server - " + string.Join("; ", failures.ToArray()));
            StringBuilder sb = new StringBuilder();
            sb.Append("Your mods don't match the server:\n");
            for (int i = 0; i < failures.Count && i < MaxListed; i++)
                sb.Append(failures[i]).Append('\n');
            if (failures.Count > MaxListed)
                sb.Append("and ").Append(failures.Count - MaxListed).Append(" more\n");
            sb.Append("\nIn r2modman, update only the ZalneNex Valheim pack (never 'Update all'), then try again.");
            return sb.ToString();
        }
    }

    // Applied only when FejdStartup exposes ShowConnectError (Prepare gates the postfix on it).
    [HarmonyPatch]
    internal static class JoinGuardUi
    {
        private static System.Reflection.MethodBase Target()
        {
            return AccessTools.Method(typeof(FejdStartup), "ShowConnectError");
        }

        [HarmonyPrepare]
        static bool Prepare() { return Target() != null; }

        [HarmonyTargetMethod]
        static System.Reflection.MethodBase TargetMethod() { return Target(); }

        // Postfix keeps vanilla's disconnect flow; we only replace the text so the screen reads ours.
        [HarmonyPostfix]
        static void Postfix(FejdStartup __instance)
        {
            try
            {
                string line = JoinGuard.PendingRefusal;
                // The text is replaced only on a version error. Otherwise the refusal stays
                // pending for a later version-error screen.
                if (string.IsNullOrEmpty(line) || ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.ErrorVersion)
                    return;
                System.Reflection.FieldInfo field = AccessTools.Field(typeof(FejdStartup), "m_connectionFailedError");
                object panel = field == null ? null : field.GetValue(__instance);
                if (panel == null)
                    return;
                // The property is read by reflection, so any component type with a writable "text"
                // works.
                System.Reflection.PropertyInfo p = panel.GetType().GetProperty("text");
                if (p == null)
                    return;
                p.SetValue(panel, line, null);
                // Cleared only once shown, so a later unrelated error never reuses it.
                JoinGuard.PendingRefusal = null;
            }
            catch (Exception e)
            {
                // If anything here fails, vanilla's own message stays on screen.
                VersionCheckPlugin.Log.LogWarning("Join guard message not shown: " + e.Message);
            }
        }
    }
}
