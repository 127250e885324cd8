using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace SellaVia
{
    // Makes the whole fleet carry one version. A player on a different version is refused
    // at the door, so everyone plays with the host's settings.
    [BepInPlugin(GUID, NAME, PACK_VERSION)]
    public class VersionCheckPlugin : BaseUnityPlugin
    {
        public const string GUID = "zalnenex.tweaks";
        public const string NAME = "ZalneNex Tweaks";
        public const string PACK_VERSION = "2.0.9";
        internal const string RpcName = "QuanoVel_Version";
        internal const string BalanceRpc = "QuanoVel_Balance";
        internal const string ModsRpc = "QuanoVel_Mods";
        internal const string RefuseRpc = "QuanoVel_Refuse";
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            // A kill switch stops the plugin before any patch is applied.
            if (PrireTo.Kill.Off(GUID, Logger)) { enabled = false; return; }
            var rep = new PrireTo.HookReport(Logger, NAME);
            rep.Patch(new Harmony(GUID), typeof(VersionCheckPatches));
            // separate Harmony instance: a failure here cannot take the version check below it
            try { rep.Patch(new Harmony("zalnenex.tweaks.joinguardui"), typeof(JoinGuardUi)); }
            catch (Exception e) { rep.Failed(typeof(JoinGuardUi), e); Log.LogWarning("Join guard message patch failed (generic refusal text will show): " + e.Message); }
            rep.Summary();
            Log.LogInfo("ZalneNex Tweaks " + PACK_VERSION + " loaded (version check active).");
        }
    }

    [HarmonyPatch]
    internal static class VersionCheckPatches
    {
        /// <summary>
        /// Server side: connections that sent the matching version and have not yet reached peer
        /// info.
        /// </summary>
        private static readonly HashSet<ZRpc> Verified = new HashSet<ZRpc>();

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        [HarmonyPostfix]
        private static void OnNewConnection(ZNet __instance, ZNetPeer peer)
        {
            if (peer == null || peer.m_rpc == null) return;
            // Both sides register these, but the handlers only act on the server.
            peer.m_rpc.Register<string>(VersionCheckPlugin.RpcName, new Action<ZRpc, string>(RPC_Version));
            peer.m_rpc.Register<string>(VersionCheckPlugin.ModsRpc, new Action<ZRpc, string>(RPC_Mods));
            if (!__instance.IsServer())
            {
                peer.m_rpc.Register<string>(VersionCheckPlugin.BalanceRpc, new Action<ZRpc, string>(RPC_Balance));
                peer.m_rpc.Register<string>(VersionCheckPlugin.RefuseRpc, new Action<ZRpc, string>(RPC_Refuse));
                // before the version hello: a refusal that arrives while the disconnect is in
                // flight still belongs to this connection
                JoinGuard.PendingRefusal = null;
                // This version hello must come before the mod list, because the server only judges
                // the list of a verified connection.
                peer.m_rpc.Invoke(VersionCheckPlugin.RpcName, new object[] { VersionCheckPlugin.PACK_VERSION });
                // send our mod list right after the hello: RPCs are ordered, so the
                // server's join guard has it by the time ZNet asks for it
                try
                {
                    peer.m_rpc.Invoke(VersionCheckPlugin.ModsRpc, new object[] { JoinGuard.BuildLocalList() });
                }
                catch (Exception e) { VersionCheckPlugin.Log.LogWarning("Could not send plugin list: " + e.Message); }
            }
        }

        private static void RPC_Version(ZRpc rpc, string version)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (version == VersionCheckPlugin.PACK_VERSION)
            {
                // Only an exact string match passes; "2.0.9" and "2.0.09" differ.
                Verified.Add(rpc);
                // push the host's settings to the verified client
                rpc.Invoke(VersionCheckPlugin.BalanceRpc, new object[] { PrireTo.Balance.Local.Text });
            }
            else
            {
                VersionCheckPlugin.Log.LogWarning("Player at " + Endpoint(rpc) + " has QuanoVel " + version + ", server has " + VersionCheckPlugin.PACK_VERSION + ". Refusing.");
            }
        }

        private static readonly Dictionary<ZRpc, string> ModLists = new Dictionary<ZRpc, string>();

        private static void RPC_Mods(ZRpc rpc, string list)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // A later list on the same connection replaces the earlier one.
            ModLists[rpc] = list;
        }

        private static void RPC_Refuse(ZRpc rpc, string text)
        {
            // Only a client keeps a refusal text; the server ignores it.
            if (ZNet.instance != null && ZNet.instance.IsServer()) return;
            JoinGuard.PendingRefusal = text;
        }

        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        [HarmonyPostfix]
        private static void OnZNetDestroy()
        {
            // forget this session's peers and go back to the local settings
            Verified.Clear();
            ModLists.Clear();
            // Settings received from a server must not outlast that session.
            PrireTo.Balance.ResetToLocal();
        }

        private static void RPC_Balance(ZRpc rpc, string text)
        {
            // A server never takes settings from a client.
            if (ZNet.instance != null && ZNet.instance.IsServer()) return;
            PrireTo.Balance.UseServer(text);
        }

        /// <summary>
        /// Priority.First lets this decide before other prefixes on the same method run.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        private static bool BeforePeerInfo(ZNet __instance, ZRpc rpc)
        {
            if (!__instance.IsServer()) return true;
            // Remove both tests and uses up the mark, so every peer info needs a fresh version
            // hello.
            if (Verified.Remove(rpc))
            {
                string list;
                // A missing list leaves list null, which Judge lets through.
                ModLists.TryGetValue(rpc, out list);
                ModLists.Remove(rpc);
                // any guard failure must fail OPEN: refusing the whole fleet is the one outcome
                // worse than an unguarded join
                string why = null;
                try { why = JoinGuard.Judge(list, Endpoint(rpc)); }
                catch (Exception e) { VersionCheckPlugin.Log.LogWarning("Join guard check failed, letting " + Endpoint(rpc) + " in: " + e.Message); }
                if (why == null) return true;
                // give them the specifics on the join screen before Error 3 drops them
                try { rpc.Invoke(VersionCheckPlugin.RefuseRpc, new object[] { why }); }
                catch (Exception e) { PrireTo.Quiet.Once("VersionCheck: VersionCheckPatches.BeforePeerInfo", e); }
                // Returning false skips the engine's handler, so the peer never joins the session.
                rpc.Invoke("Error", new object[] { 3 });
                return false;
            }
            // no version hello at all: a client without QuanoVel (or a stale copy)
            // would otherwise be invisible and could diverge. Drop by the engine's own path.
            // A Verified mark of a dead connection is dropped too, so a reused ZRpc
            // never starts life presumed verified.
            Verified.RemoveWhere(r => r == null || r.GetSocket() == null || !r.GetSocket().IsConnected());
            var deadMods = new List<ZRpc>();
            foreach (var kv in ModLists)
                if (kv.Key == null || kv.Key.GetSocket() == null || !kv.Key.GetSocket().IsConnected()) deadMods.Add(kv.Key);
            foreach (var d in deadMods) ModLists.Remove(d);
            // The refused connection's list is dropped even if its socket is still open.
            ModLists.Remove(rpc);
            VersionCheckPlugin.Log.LogWarning("Refused " + Endpoint(rpc) + ": missing or different QuanoVel (server " + VersionCheckPlugin.PACK_VERSION + "). They need the current ZalneNex pack.");
            rpc.Invoke("Error", new object[] { 3 });
            return false;
        }

        private static string Endpoint(ZRpc rpc)
        {
            // Logging must not throw over a closed or null socket.
            try { return rpc.GetSocket().GetEndPointString(); } catch { return "?"; }
        }
    }

    // Keeps the whole pack on one set of mods: a player with different plugin versions is
    // refused up front, and the message they get names which mods to change.
    internal static class JoinGuard
    {
        /// <summary>
        /// At most three differences appear in the dialog; the log gets them all.
        /// </summary>
        private const int MaxListed = 3;
        internal static string PendingRefusal;

        internal static string BuildLocalList()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var kv in BepInEx.Bootstrap.Chainloader.PluginInfos)
            {
                var info = kv.Value;
                if (info == null || info.Metadata == null) continue;
                // One line per plugin: GUID, version and name split by tabs. Tabs and newlines in
                // the name are turned into spaces so the format holds.
                sb.Append(info.Metadata.GUID).Append('\t')
                  .Append(info.Metadata.Version == null ? "" : info.Metadata.Version.ToString()).Append('\t')
                  .Append((info.Metadata.Name ?? "").Replace('\t', ' ').Replace('\n', ' ')).Append('\n');
            }
            return sb.ToString();
        }

        // null = allow the join; otherwise the refusal text for the dialog
        internal static string Judge(string clientList, string who)
        {
            // Guarding is on unless the file says off.
            if (!PrireTo.BalanceExtra.Flag("join_guard", "enabled", true)) return null;
            if (clientList == null)
            {
                VersionCheckPlugin.Log.LogWarning("Join guard: " + who + " sent no plugin list - letting them in.");
                return null;
            }
            var ignore = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ign = PrireTo.BalanceExtra.Str("join_guard", "ignore", "");
            // The list splits on commas; blank entries are skipped.
            if (ign != null) foreach (var g in ign.Split(',')) if (g.Trim().Length > 0) ignore.Add(g.Trim());
            var theirs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in clientList.Split('\n'))
            {
                var f = line.Split('\t');
                // Lines without a tab, with an empty GUID, or blank ones such as the trailing
                // newline are skipped; a repeated GUID keeps the last version.
                if (f.Length >= 2 && f[0].Length > 0) theirs[f[0]] = f[1];
            }
            var problems = new List<string>();
            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in BepInEx.Bootstrap.Chainloader.PluginInfos)
            {
                var info = kv.Value;
                if (info == null || info.Metadata == null) continue;
                var guid = info.Metadata.GUID;
                present.Add(guid);
                if (ignore.Contains(guid)) continue;
                string theirVer;
                // A server plugin the client lacks is not reported here; only differing versions
                // are.
                if (!theirs.TryGetValue(guid, out theirVer)) continue;
                var ours = info.Metadata.Version == null ? "" : info.Metadata.Version.ToString();
                if (theirVer != ours)
                {
                    var name = string.IsNullOrEmpty(info.Metadata.Name) ? guid : info.Metadata.Name;
                    problems.Add(name + " " + theirVer + " (server " + ours + ")");
                }
            }
            // pinned mods the server itself does not run: the client must have each one at its
            // pinned version, unless it is listed in `ignore`
            var missing = new List<string>();
            var pins = PackPins.List;
            // Pins are flat triples of GUID, version and name; a trailing incomplete group is
            // ignored.
            for (int i = 0; i + 2 < pins.Length; i += 3)
            {
                string pinGuid = pins[i], pinVer = pins[i + 1], pinName = pins[i + 2];
                // A mod the server runs was already checked against the server's own version
                // above.
                if (present.Contains(pinGuid) || ignore.Contains(pinGuid)) continue;
                string theirVer;
                if (theirs.TryGetValue(pinGuid, out theirVer))
                {
                    if (theirVer != pinVer) missing.Add(pinName + " " + theirVer + " (pack " + pinVer + ")");
                    continue;
                }
                missing.Add(pinName + " missing (pack " + pinVer + ")");
            }
            foreach (var m in missing) problems.Add(m);
            if (problems.Count == 0) return null;
            VersionCheckPlugin.Log.LogWarning("Refused " + who + ": mod versions differ from the server - " + string.Join("; ", problems.ToArray()));
            var sb = new System.Text.StringBuilder();
            sb.Append("Your mods don't match the server:\n");
            for (int i = 0; i < problems.Count && i < MaxListed; i++) sb.Append(problems[i]).Append('\n');
            // For example 5 problems list 3 lines, then "and 2 more".
            if (problems.Count > MaxListed) sb.Append("and ").Append(problems.Count - MaxListed).Append(" more\n");
            sb.Append("\nIn r2modman, update only the ZalneNex Valheim pack (never 'Update all'), then try again.");
            return sb.ToString();
        }
    }

}
