/*
 * Drives the pack's small plugins through a separate host run and through an in-process world. The
 * first class starts the host in a fresh root, feeds console lines on standard input and checks
 * the start-up log, then runs it again after two mod DLLs are removed. The second class shares the
 * "world" collection, so its tests run one at a time against the same player, ZNet, ZoneSystem and
 * EnvMan singletons. Each test sets what it needs through Balance.UseServer, SetSeason or direct
 * fields, and puts it back in a finally block with Balance.ResetToLocal or ClearWeather, because
 * anything left behind leaks into the next test.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using PrireTo;
using UnityEngine;
using Xunit;

namespace CalvaTec.Tests
{
    // The small plugins started from the host: server console, load speed, mod settings, version gate, winter, torches, dual mastery.
    public class SmallPluginsStartTests
    {
        [Fact]
        public void EveryPluginStartsWithItsHooksAndTheConsoleTakesCommands()
        {
            // Each run gets its own root folder, so the file deletions further down touch only
            // this copy.
            string root = HostRun.NewRoot();
            // The second argument is fed to the host's standard input, one command per line.
            string output = HostRun.Run(root, "give Tester Wood 120\nannounce Storm\n");
            // Each plugin logs its patch-class and hook counts on start. "0 patched nothing" means
            // every hook found its target method.
            foreach (string summary in new[] { "Server Console: 3 patch classes, 3 hooks", "Load Speed: 3 patch classes, 3 hooks", "Mod Settings: 1 patch classes, 1 hooks",
                "ZalneNex Tweaks: 2 patch classes, 4 hooks", "Winter Freeze: 3 patch classes, 3 hooks", "Torch Warmth: 4 patch classes, 4 hooks" })
            {
                // This is a substring check, so a summary line with any text after "patched
                // nothing" still passes.
                Assert.Contains(summary + " attached, 0 patched nothing", output);
            }
            Assert.Contains("Dual Mastery Fix 1.0.4 loaded", output);
            Assert.Contains("Tuned bdm_pair_combo_c", output);
            // Only the opening of the line is fixed; the text after the parenthesis varies between
            // runs.
            Assert.Contains("OdinArchitect config saves suppressed: 50 (", output);
            Assert.Contains("Custom Raids raid files read in", output);
            // The console echoes the normalised player name, so "Tester" matches even when the
            // typed name differs in case.
            Assert.Contains("[Console] Gave 120 Wood to Tester.", output);
            Assert.Contains("[Console] Announced: Storm", output);

            // Another mod taken out of plugins/ stays out; the parts that need it stand aside.
            File.Delete(Path.Combine(root, "plugins", "Seasons.dll"));
            // Removing the dual mastery DLL makes that fix report itself inactive instead of
            // failing on start.
            File.Delete(Path.Combine(root, "plugins", "BalrondDualMastery.dll"));
            // The same root is reused with no input, so only the start-up log is checked.
            string without = HostRun.Run(root);
            Assert.Contains("Winter Freeze 1.2.1: Seasons not installed - nothing to do.", without);
            // With Seasons gone, two of the four torch hooks have no target; they are counted as
            // patched nothing rather than breaking start-up.
            Assert.Contains("Torch Warmth: 4 patch classes, 2 hooks attached, 2 patched nothing", without);
            // The console's offset hook is named in the log when its target is missing.
            Assert.Contains("Server Console: 3 patch classes, 2 hooks attached, 1 patched nothing (Seasons_DayOfYear_Offset)", without);
            Assert.Contains("Balrond DualMastery is not loaded - doing nothing.", without);
        }

        // A dedicated server reads the lines typed into its window; at most 20 wait, the rest are dropped.
        [Fact]
        public void DedicatedServerRunsItsStandardInputAndDropsPastTheQueueCap()
        {
            // 25 commands are queued, five more than the 20-line cap.
            string input = string.Concat(Enumerable.Range(1, 25).Select(i => "announce n" + i + "\n"));
            string output = HostRun.Run(HostRun.NewRoot(), input, "--dedicated 3");
            Assert.Contains("[Server console] > announce n1", output);
            Assert.Contains("[Server console] Announced: n1", output);
            // Every command that got in echoes itself with "> ", so this counts how many were run.
            int ran = Regex.Matches(output, @"\[Server console\] > announce").Count;
            int dropped = Regex.Matches(output, "20 commands are already waiting for the console - dropped").Count;
            // Each line is either run or dropped; none is lost silently.
            Assert.Equal(25, ran + dropped);
            // How many are dropped depends on how fast the console drains the queue while input
            // arrives. If all 25 arrive before any runs, five are dropped; at least one always is.
            Assert.InRange(dropped, 1, 5);
            // Reaching end of input must be reported, not treated as an error.
            Assert.Contains("Server console: input closed", output);
        }
    }

    /// <summary>
    /// xUnit never runs tests of one collection in parallel. These tests all change the same world
    /// singletons, so they must run one after another.
    /// </summary>
    [Collection("world")]
    public class SmallPluginsTests
    {
        /// <summary>
        /// The shared test player; most tests read or change its status effects, position or held
        /// item.
        /// </summary>
        private static Player Me { get { return Player.m_localPlayer; } }

        /// <summary>
        /// Commands go through the game's console exactly as if typed, so the plugins' console
        /// hooks run.
        /// </summary>
        private static void Run(string line) { global::Console.instance.TryRunCommand(line); }

        // The objects of that type that the lines made.
        private static T[] Made<T>(params string[] lines) where T : Object
        {
            // Objects that already exist are snapshotted so only those made by the commands are
            // returned. A command that makes nothing yields an empty array.
            T[] before = Object.FindObjectsOfType<T>();
            foreach (string line in lines) { Run(line); }
            return Object.FindObjectsOfType<T>().Except(before).ToArray();
        }

        /// <summary>
        /// Reaches Seasons' static seasonState object by reflection and calls the named method on
        /// it; the return value is boxed.
        /// </summary>
        private static object Seasons(string member, params object[] args)
        {
            // seasonState is static, so GetValue takes null. A missing Seasons type would fail
            // here, which is why only tests with Seasons loaded call this.
            object state = AccessTools.Field(AccessTools.TypeByName("Seasons.Seasons"), "seasonState").GetValue(null);
            return AccessTools.Method(state.GetType(), member).Invoke(state, args);
        }

        // The world clock at noon of that day of the Seasons calendar (10 days a season), with no offset.
        private static void SetSeason(int season, int day)
        {
            // The offset key is set to 0 first, so a value left over from another test cannot
            // shift the calendar.
            ZoneSystem.instance.SetGlobalKey("zalnenex_seasonoffset 0");
            long len = EnvMan.instance.m_dayLengthSec;
            // For season 0, day 5 the clock lands on day 40 + 0 + 5 - 1 = 44, plus half a day. For
            // season 3, day 2 it lands on day 71 at noon.
            ZNet.instance.SetNetTime((40 + season * 10 + day - 1) * len + len / 2);
            // Just over a second of frames lets Seasons and the hooks see the new time before any
            // asserts.
            StubEngine.Run(1.1f);
        }

        /// <summary>
        /// Status effects are keyed by the stable hash of their name, not by the name itself.
        /// </summary>
        private static bool Has(string effect) { return Me.GetSEMan().HaveStatusEffect(effect.GetStableHashCode()); }

        private static void ClearWeather()
        {
            // Resets every input the winter and torch rules read — freezing weather, shelter,
            // biome and status effects — and then runs a short tick so the hooks see the cleared
            // state.
            EnvMan.s_isFreezing = false;
            Me.m_inShelter = false;
            Me.m_currentBiome = Heightmap.Biome.None;
            Me.GetSEMan().m_statusEffects.Clear();
            StubEngine.Run(0.1f);
        }

        /// <summary>
        /// Collects every BepInEx log message as text while alive. It is used in a using block, so
        /// the listener is removed again before the next test logs.
        /// </summary>
        private sealed class LogLines : ILogListener
        {
            public readonly List<string> Lines = new List<string>();
            public LogLines() { BepInEx.Logging.Logger.Listeners.Add(this); }
            public void LogEvent(object sender, LogEventArgs e) { Lines.Add(e.Data.ToString()); }
            public void Dispose() { BepInEx.Logging.Logger.Listeners.Remove(this); }
        }

        [Fact]
        public void GiveSummonAndAnnounceFromTheConsole()
        {
            Vector3 at = Me.transform.position;
            Run("announce Storm at sea");
            Assert.Contains("Storm at sea", MessageHud.instance.m_shown);
            // 120 Wood asserts as stacks of 20, 50 and 50, so the plugin splits the amount into
            // stacks of at most 50. The player name "tester" is given in lower case.
            ItemDrop[] drops = Made<ItemDrop>("give tester Wood 120");
            // "tes" is only a prefix of the player name, so this also checks prefix lookup. It
            // asks for two boars at level 3.
            Character[] boars = Made<Character>("summon tes Boar 2 3");
            try
            {
                Assert.Equal(new[] { 20, 50, 50 }, drops.Select(d => d.m_itemData.m_stack).OrderBy(n => n));
                // Drops appear within half a unit of a point half a unit above the player.
                Assert.All(drops, d => Assert.InRange(Vector3.Distance(d.transform.position, at + Vector3.up * 0.5f), 0f, 0.5f));
                Assert.Equal(2, boars.Length);
                Assert.All(boars, b => Assert.Equal(3, b.GetLevel()));
                // Only horizontal distance is checked: each boar is placed 3 to 5 units from the
                // player, with a small tolerance either side.
                Assert.All(boars, b => Assert.InRange(Vector2.Distance(new Vector2(b.transform.position.x, b.transform.position.z), new Vector2(at.x, at.z)), 2.99f, 5.01f));
            }
            finally
            {
                // The spawned objects are removed whatever the asserts did, so later tests' Made
                // snapshots start clean.
                foreach (Component c in drops.Concat<Component>(boars)) { Object.Destroy(c.gameObject); }
            }
        }

        // Names match exactly first, then by prefix; a peer without a position and unknown items give nothing.
        [Fact]
        public void PlayersAreFoundByExactNameBeforePrefix()
        {
            // Adds a ready remote peer with a chosen name and reference position to the server's
            // peer list.
            ZNetPeer Peer(string name, Vector3 pos)
            {
                // m_ready is set so the console treats this peer as an online player.
                var p = new ZNetPeer(new ZLoopbackSocket(name), false) { m_playerName = name, m_refPos = pos, m_ready = true };
                ZNet.instance.m_peers.Add(p);
                return p;
            }
            Peer("Bobby", new Vector3(200f, 0f, 0f));
            Peer("Bob", new Vector3(100f, 0f, 0f));
            // Carl has a zero position, which the command treats as no position, so nothing is
            // given to him.
            Peer("Carl", Vector3.zero);
            try
            {
                // Four commands run but only two drops are expected. "bob" is an exact name and
                // beats the longer Bobby, "bo" only matches by prefix, and Carl and the unknown
                // item give nothing.
                ItemDrop[] drops = Made<ItemDrop>("give bob Wood 1", "give bo Stone 1", "give carl Wood 1", "give bob NoSuchItem 1");
                Assert.Equal(2, drops.Length);
                // Wood must land at Bob's x of 100, not at Bobby's 200.
                Assert.InRange(drops.Single(d => d.name == "Wood(Clone)").transform.position.x, 99.4f, 100.6f);
                Assert.InRange(drops.Single(d => d.name == "Stone(Clone)").transform.position.x, 199.4f, 200.6f);
                foreach (ItemDrop d in drops) { Object.Destroy(d.gameObject); }
            }
            finally { ZNet.instance.m_peers.Clear(); }
        }

        [Fact]
        public void SkipSeasonMovesTheSeasonsCalendarToTheNextSeason()
        {
            // Spring is season 0; this starts on day 5.
            SetSeason(0, 5);
            try
            {
                Run("skipseason");
                // From day 5, six days forward gives day 1 of the next season, so the stored
                // offset is "6".
                Assert.Equal("6", ZoneSystem.instance.m_globalKeysValues["zalnenex_seasonoffset"]);
                // Seasons reads the offset key on its own update, so time must pass before the
                // calendar shows the change.
                StubEngine.Run(0.2f);
                Assert.Equal("Summer", Seasons("GetCurrentSeason").ToString());
                Assert.Equal(1, Seasons("GetCurrentDay"));
                Assert.Contains("Season skipped: it is now Summer.", MessageHud.instance.m_shown);
                // Setting the offset back to 0 must return the calendar to the same day 5 of
                // Spring.
                Run("seasonoffset 0");
                StubEngine.Run(0.2f);
                Assert.Equal("Spring", Seasons("GetCurrentSeason").ToString());
                Assert.Equal(5, Seasons("GetCurrentDay"));
            }
            finally { ZoneSystem.instance.SetGlobalKey("zalnenex_seasonoffset 0"); }
        }

        // With Seasons' override on, or a bad count, nothing is stored.
        [Fact]
        public void SeasonCommandsRefuseWhatWouldNotTake()
        {
            // Seasons' own override setting is reached by reflection as a config entry, so it can
            // be switched on and then restored.
            var overrideSeason = (ConfigEntry<bool>)AccessTools.Field(AccessTools.TypeByName("Seasons.Seasons"), "overrideSeason").GetValue(null);
            // SetSeason also resets the stored offset to "0", which is the value the assert
            // expects to stay.
            SetSeason(2, 3);
            overrideSeason.Value = true;
            try
            {
                // While the override is on, skipping is refused. The next two lines try a negative
                // count and a word, which are refused too.
                Run("skipseason 2");
                Run("seasonoffset -4");
                Run("seasonoffset lots");
                Assert.Equal("0", ZoneSystem.instance.m_globalKeysValues["zalnenex_seasonoffset"]);
            }
            finally { overrideSeason.Value = false; }
        }

        // Custom Raids' own files lose their change subscriptions while the raids load; others made later keep theirs.
        [Fact]
        public void CustomRaidsLoadsWithoutChangeSubscriptions()
        {
            // The manager type is looked up by name, since this test has no compile-time reference
            // to it.
            System.Type manager = AccessTools.TypeByName("Valheim.CustomRaids.Configuration.ConfigurationManager");
            // Single requires exactly one raid file to be loaded; zero or several fail the test.
            var file = ((List<ConfigFile>)AccessTools.Field(manager, "RaidFiles").GetValue(null)).Single();
            int later = 0;
            // This handler is added after loading, so it must still fire.
            file.SettingChanged += (s, e) => later++;
            file.TryGetEntry("Raid.Wolves", "Duration", out ConfigEntry<float> duration);
            // Changing one entry raises SettingChanged on the file once.
            duration.Value += 10f;
            // The manager's reload counter stays 0, because its own subscription was removed while
            // the raids loaded.
            Assert.Equal(0, (int)AccessTools.Field(manager, "Reloads").GetValue(null));
            Assert.Equal(1, later);
        }

        /// <summary>
        /// The attribute gives this component the GUID, name and version that the plugin table and
        /// the mod settings allow-list are keyed on.
        /// </summary>
        [BepInPlugin("shudnal.ExtraSlots", "Extra Slots", "1.2.24")]
        public class ExtraSlotsMod : BaseUnityPlugin { }

        // A listed mod's setting is set and its file saved once; a mod off the allow-list is skipped.
        [Fact]
        public void ModSettingsFromTheBalanceFileReachOtherMods()
        {
            var go = new GameObject("Extra Slots");
            // Adding the component creates the plugin and its Config file from the attribute's
            // GUID.
            var mod = go.AddComponent<ExtraSlotsMod>();
            // X starts at 1, so seeing 5 later proves the balance file changed it.
            ConfigEntry<int> x = mod.Config.Bind("General", "X", 1, "");
            // An installed plugin with the same GUID is kept here so the finally block can put it
            // back.
            Chainloader.PluginInfos.TryGetValue("shudnal.ExtraSlots", out PluginInfo installed);
            // The test plugin is registered under that GUID so the mod settings code can find it.
            Chainloader.PluginInfos["shudnal.ExtraSlots"] = mod.Info;
            ZNetScene scene = ZNetScene.instance;
            using (var log = new LogLines())
            {
                try
                {
                    // Each line names a plugin GUID, a section and a key. foo.bar is not on the
                    // allow-list, so it is counted as skipped.
                    Balance.UseServer("[mod_settings]\nshudnal.ExtraSlots | General | X = 5\nfoo.bar | General | X = 2\n");
                    // The settings are applied when a ZNetScene starts, so a new one is created to
                    // trigger them.
                    new GameObject("scene").AddComponent<ZNetScene>();
                    Assert.Equal(5, x.Value);
                    // The changed value must also be saved to the plugin's config file, not only
                    // set in memory.
                    Assert.Contains("X = 5", File.ReadAllText(mod.Config.ConfigFilePath));
                    Assert.Contains("Mod settings from Server: 1 changed, 0 already matched, 1 skipped.", log.Lines);
                    Assert.Contains(log.Lines, l => l.StartsWith("foo.bar is not on the Mod Settings allow-list"));
                }
                finally
                {
                    // The new ZNetScene became the instance, so it is destroyed and the earlier
                    // scene is restored.
                    Object.Destroy(ZNetScene.instance.gameObject);
                    ZNetScene.instance = scene;
                    Chainloader.PluginInfos.Remove("shudnal.ExtraSlots");
                    // The earlier plugin entry comes back only if there was one; otherwise the
                    // GUID stays removed.
                    if (installed != null) { Chainloader.PluginInfos["shudnal.ExtraSlots"] = installed; }
                    Object.Destroy(go);
                    Balance.ResetToLocal();
                }
            }
        }

        /// <summary>
        /// Connects a loopback peer to net and records, in order, every call the far end receives
        /// as "name: value". The far end's rpc is returned so the test can call net as a remote
        /// client.
        /// </summary>
        private static ZRpc Connect(ZNet net, out ZNetPeer peer, out List<object> got)
        {
            // pair[0] is net's side of the link; pair[1] plays the remote machine.
            ZNetPeer[] pair = ZLoopbackSocket.Connect("client:2456");
            peer = pair[0];
            var calls = new List<object>();
            foreach (string rpc in new[] { "QuanoVel_Balance", "QuanoVel_Refuse", "QuanoVel_Version", "QuanoVel_Mods" })
            {
                // Each handler captures its own rpc name, so the recorded line says which call
                // arrived.
                pair[1].m_rpc.Register<string>(rpc, (r, v) => calls.Add(rpc + ": " + v));
            }
            // The error code arrives as an int, so it has its own handler.
            pair[1].m_rpc.Register<int>("Error", (r, v) => calls.Add("Error " + v));
            got = calls;
            // Opening the connection lets net start its handshake before the caller sends
            // anything.
            net.OnNewConnection(peer);
            return pair[1].m_rpc;
        }

        // The client's full list: every pinned mod, then every plugin the server runs at the server's version (a repeated GUID keeps the last).
        private static string MatchingList()
        {
            string list = "";
            // PackPins.List is flat, three strings per pin. The condition stops before an
            // incomplete last triple, so an array of 7 gives two lines.
            for (int i = 0; i + 2 < SellaVia.PackPins.List.Length; i += 3)
            {
                // Each pin becomes three tab-separated fields and a newline — the same layout as
                // BuildLocalList.
                list += SellaVia.PackPins.List[i] + "\t" + SellaVia.PackPins.List[i + 1] + "\t" + SellaVia.PackPins.List[i + 2] + "\n";
            }
            // The server's own list comes last, so for a repeated GUID its entry is the one that
            // counts.
            return list + SellaVia.JoinGuard.BuildLocalList();
        }

        // A connection without the hello is refused with a version error; a matching one gets the server's settings and joins.
        [Fact]
        public void VersionGateRefusesClientsWithoutTheHello()
        {
            ZRpc client = Connect(ZNet.instance, out ZNetPeer plain, out List<object> toPlain);
            // PeerInfo without the version hello first is answered with error 3 only, and the peer
            // is not made ready.
            client.Invoke("PeerInfo", new ZPackage());
            Assert.Equal(new object[] { "Error 3" }, toPlain);
            Assert.False(plain.IsReady());

            ZRpc good = Connect(ZNet.instance, out ZNetPeer verified, out List<object> toVerified);
            // The version must match the text "2.0.9" exactly.
            good.Invoke("QuanoVel_Version", "2.0.9");
            good.Invoke("QuanoVel_Mods", MatchingList());
            good.Invoke("PeerInfo", new ZPackage());
            // The only call the verified client receives is the server's local balance text.
            Assert.Equal(new object[] { "QuanoVel_Balance: " + Balance.Local.Text }, toVerified);
            Assert.True(verified.IsReady());

            ZRpc older = Connect(ZNet.instance, out ZNetPeer stale, out List<object> toStale);
            // "2.0.09" is numerically the same as 2.0.9 but is still refused, so the version is
            // compared as text.
            older.Invoke("QuanoVel_Version", "2.0.09");
            older.Invoke("PeerInfo", new ZPackage());
            Assert.Equal(new object[] { "Error 3" }, toStale);
            // The three test peers were added to the live server, so they are removed.
            ZNet.instance.m_peers.Clear();
        }

        // A verified client whose mods differ from the server's, or from a pin the server lacks, is refused with a readable
        // list: three lines, then how many more; the log has them all.
        [Fact]
        public void JoinGuardRefusesDifferentModVersions()
        {
            // The pack's pinned version of that mod is lowered by one, so the client's list
            // differs from the pin.
            string list = MatchingList().Replace("_shudnal.ConditionalConfigSync\t1.0.11", "_shudnal.ConditionalConfigSync\t1.0.10");
            foreach (string guid in new[] { "zalnenex.tweaks", "zalnenex.loadspeed", "zalnenex.modsettings", "zalnenex.winterfreeze", "zalnenex.torchwarmth" })
            {
                // These lines come after the server's own entries, so the repeated GUIDs keep
                // 0.0.1. That gives five more differences, six in all.
                list += guid + "\t0.0.1\t" + guid + "\n";
            }
            ZRpc client = Connect(ZNet.instance, out ZNetPeer peer, out List<object> got);
            client.Invoke("QuanoVel_Version", "2.0.9");
            client.Invoke("QuanoVel_Mods", list);
            // The log gets the full list; its last entry must be the pinned mod, showing the
            // client's version and then the pack's.
            using (var log = new LogLines()) { client.Invoke("PeerInfo", new ZPackage()); Assert.Contains(log.Lines, l => l.EndsWith("; Conditional Config Sync 1.0.10 (pack 1.0.11)")); }
            ZNet.instance.m_peers.Clear();
            // Three calls arrive; the refusal text is the second, and error 3 the third.
            Assert.Equal(3, got.Count);
            // The refusal is one string of lines split on newlines: a heading, up to three
            // differences, then a count.
            string[] lines = ((string)got[1]).Split('\n');
            Assert.Equal("QuanoVel_Refuse: Your mods don't match the server:", lines[0]);
            // Each difference reads as a plain mod name, the client's version, and the server's
            // version in parentheses.
            Assert.All(lines.Skip(1).Take(3), l => Assert.Matches(@"^[A-Za-z ]+ 0\.0\.1 \(server \d+\.\d+\.\d+\)$", l));
            // Six differences minus the three shown leaves "and 3 more".
            Assert.Equal("and 3 more", lines[4]);
            Assert.Equal("Error 3", got[2]);
            Assert.False(peer.IsReady());
        }

        // On a client: the hello and mod list go out, the server's settings apply, a refusal shows on the error panel,
        // and leaving the world goes back to the local settings.
        [Fact]
        public void ClientTakesTheServersSettingsUntilItLeaves()
        {
            // The server ZNet is kept because adding a new ZNet replaces the static instance.
            ZNet server = ZNet.instance;
            var go = new GameObject("client world");
            ZNet net = go.AddComponent<ZNet>();
            // This ZNet acts as a client, so on connecting it sends its hello and mod list instead
            // of waiting for them.
            net.m_isServer = false;
            // A FejdStartup is needed for the connect-error panel that the refusal text is shown
            // on.
            var fejd = new GameObject("FejdStartup").AddComponent<FejdStartup>();
            try
            {
                ZRpc host = Connect(net, out ZNetPeer peer, out List<object> sent);
                // The hello is the first call sent; the mod list follows.
                Assert.Equal("QuanoVel_Version: 2.0.9", sent[0]);
                Assert.Contains("zalnenex.tweaks\t2.0.9\tZalneNex Tweaks\n", (string)sent[1]);
                // A balance text from the host replaces the current settings; here the torch
                // radius becomes 4.
                host.Invoke("QuanoVel_Balance", "[torch]\nradius = 4\n");
                Assert.Equal("Server", Balance.Current.Source);
                Assert.Equal(4f, Balance.Current.TorchRadius);

                host.Invoke("QuanoVel_Refuse", "Your mods don't match the server:\nX 0.9.0 (server 1.0.0)\n");
                // Error 3 alone would give the game's stock message; the refusal received just
                // before must replace it.
                host.Invoke("Error", 3);
                fejd.ShowConnectError();
                Assert.Equal("Your mods don't match the server:\nX 0.9.0 (server 1.0.0)\n", fejd.m_connectionFailedError.text);

                // Leaving the world is simulated by destroying the client ZNet. After one frame
                // the local settings must be current again.
                Object.Destroy(go);
                StubEngine.Frame();
                Assert.Same(Balance.Local, Balance.Current);
            }
            finally
            {
                // DestroyImmediate makes sure both objects are gone before the static instance and
                // the connection status are restored.
                Object.DestroyImmediate(go);
                Object.DestroyImmediate(fejd.gameObject);
                ZNet.instance = server;
                ZNet.m_connectionStatus = ZNet.ConnectionStatus.None;
                Balance.ResetToLocal();
            }
        }

        [Fact]
        public void WinterColdTurnsToFreezingAfterTheGracePeriods()
        {
            using (var log = new LogLines())
            {
                try
                {
                    // Grace periods of 3 s each: Cold should come after 3 s of freezing weather,
                    // and Freezing 3 s after that.
                    Balance.UseServer("[winter]\ncold_grace_seconds = 3\nfreeze_grace_seconds = 3\n");
                    SetSeason(3, 2);
                    // Winter alone is not enough; the weather must also be freezing.
                    EnvMan.s_isFreezing = true;
                    // After 2 s the first 3 s grace has not run out, so there is no effect yet.
                    StubEngine.Run(2f);
                    Assert.False(Has("Cold") || Has("Freezing"));
                    // By 4 s the first grace has passed, so Cold is on.
                    StubEngine.Run(2f);
                    Assert.True(Has("Cold") && !Has("Freezing"));
                    // By 7 s the second grace has passed, and Freezing replaces Cold rather than
                    // joining it.
                    StubEngine.Run(3f);
                    Assert.True(Has("Freezing") && !Has("Cold"));
                    Assert.Contains("Winter cold: Freezing (freezing weather for 3 s)", log.Lines);
                }
                finally
                {
                    ClearWeather();
                    Balance.ResetToLocal();
                }
            }
        }

        /// <summary>
        /// Builds a minimal fireplace: a named object at a position, an optional network view, and
        /// an "_enabled" child used as the lit part. One frame runs so the torch plugin can add its
        /// warm area.
        /// </summary>
        private static GameObject Torch(string name, Vector3 at, bool withView = true)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            if (withView) { go.AddComponent<ZNetView>(); }
            var lit = new GameObject("_enabled");
            // The child keeps its local position, so it sits exactly on the torch.
            lit.transform.SetParent(go.transform, false);
            go.AddComponent<Fireplace>().m_enabledObject = lit;
            StubEngine.Frame();
            return go;
        }

        /// <summary>
        /// Finds the warm area the plugin adds under the lit part; returns null when none was
        /// added.
        /// </summary>
        private static CapsuleCollider Warmth(GameObject torch)
        {
            Transform t = torch.GetComponent<Fireplace>().m_enabledObject.transform.Find("ZalneNex_TorchWarmth");
            return t != null ? t.GetComponent<CapsuleCollider>() : null;
        }

        // Wetness freezes in winter; a placed warm area clears it, a roof without fire only lets it get Cold, the Ashlands have no winter rule.
        [Fact]
        public void WinterExposureRules()
        {
            GameObject torch = null;
            try
            {
                // One-second graces keep each case within the 2.5 s runs; the torch radius of 4 is
                // enough to reach 3.5 units away.
                Balance.UseServer("[winter]\ncold_grace_seconds = 1\nfreeze_grace_seconds = 1\n[torch]\nradius = 4\n");
                SetSeason(3, 2);
                // Being wet in winter is enough to freeze, even without freezing weather.
                Me.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet);
                StubEngine.Run(2.5f);
                Assert.True(Has("Freezing"));

                ClearWeather();
                // A lit torch 3.5 units away puts the player inside its warm area, which clears
                // the wet-in-winter rule.
                torch = Torch("piece_groundtorch", Me.transform.position + new Vector3(3.5f, 0f, 0f));
                Me.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet);
                StubEngine.Run(2.5f);
                Assert.False(Has("Freezing") || Has("Cold"));
                // The torch is destroyed here so its warmth does not reach the shelter case.
                Object.Destroy(torch);

                ClearWeather();
                // In shelter without fire, freezing weather still gives Cold but never Freezing.
                Me.m_inShelter = true;
                EnvMan.s_isFreezing = true;
                StubEngine.Run(2.5f);
                Assert.True(Has("Cold") && !Has("Freezing"));

                ClearWeather();
                // In the Ashlands being wet in winter gives neither effect.
                Me.m_currentBiome = Heightmap.Biome.AshLands;
                Me.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet);
                StubEngine.Run(2.5f);
                Assert.False(Has("Freezing") || Has("Cold"));
            }
            finally
            {
                // torch is already destroyed if the test got past that step; this covers an early
                // failure.
                if (torch != null) { Object.Destroy(torch); }
                ClearWeather();
                Balance.ResetToLocal();
            }
        }

        [Fact]
        public void LitTorchesGetAWarmArea()
        {
            // The name ends in "(Clone)" as a placed piece's does, and must still be recognised.
            GameObject torch = Torch("piece_groundtorch(Clone)", new Vector3(50f, 0f, 0f));
            try
            {
                CapsuleCollider col = Warmth(torch);
                Assert.True(col.isTrigger);
                // With the local settings the area is 0.5 wide and 4.5 tall, sitting 0.75 below
                // the torch. It is a trigger, so it warms without blocking.
                Assert.Equal(0.5f, col.radius, 4);
                Assert.Equal(4.5f, col.height, 4);
                Assert.Equal(-0.75f, col.center.y, 4);
                Assert.Equal(EffectArea.Type.WarmCozyArea, col.GetComponent<EffectArea>().m_type);
            }
            finally { Object.Destroy(torch); }
        }

        // A new radius reaches torches already burning; candles get the small radius; crystal lights, fires with their own
        // heat and fires without a network view get none.
        [Fact]
        public void WarmAreaRules()
        {
            // Four lit pieces are made; unsynced is the only one without a network view.
            GameObject torch = Torch("piece_groundtorch", new Vector3(50f, 0f, 0f));
            GameObject candle = Torch("Candle_resin", new Vector3(60f, 0f, 0f));
            GameObject crystal = Torch("piece_brazier_crystal", new Vector3(70f, 0f, 0f));
            GameObject unsynced = Torch("piece_sconce", new Vector3(80f, 0f, 0f), false);
            // hot carries its own Heat area, so it must not get a second, warm-only area.
            var hot = new GameObject("piece_brazierfloor01");
            hot.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat;
            hot.AddComponent<ZNetView>();
            var lit = new GameObject("_enabled");
            lit.transform.SetParent(hot.transform, false);
            hot.AddComponent<Fireplace>().m_enabledObject = lit;
            try
            {
                Balance.UseServer("[torch]\nradius = 4\nsmall_radius = 2\n");
                // One frame carries the new radius to torches that are already burning.
                StubEngine.Frame();
                // A radius of 4 gives a collider radius of 3, and small_radius 2 gives the candle
                // 1 — one less in each case. The height 9.5 is 2 × 3 + 3.5, just as the default
                // 4.5 is 2 × 0.5 + 3.5.
                Assert.Equal(3f, Warmth(torch).radius, 4);
                Assert.Equal(9.5f, Warmth(torch).height, 4);
                Assert.Equal(1f, Warmth(candle).radius, 4);
                Assert.Null(Warmth(crystal));
                Assert.Null(Warmth(unsynced));
                Assert.Null(Warmth(hot));
                // Going back to the local settings must also shrink burning torches after one
                // frame.
                Balance.ResetToLocal();
                StubEngine.Frame();
                Assert.Equal(0.5f, Warmth(torch).radius, 4);
            }
            finally
            {
                Balance.ResetToLocal();
                foreach (GameObject go in new[] { torch, candle, crystal, unsynced, hot }) { Object.Destroy(go); }
            }
        }

        // When Seasons makes the torch item heat in winter, its area only warms.
        [Fact]
        public void SeasonsTorchHeatBecomesWarmOnly()
        {
            // A summer day first, then winter, so Seasons applies a change into winter to the
            // torch item.
            SetSeason(1, 2);
            SetSeason(3, 2);
            // The held torch's effect area lives on the item prefab, so the change shows there.
            EffectArea area = ObjectDB.instance.GetItemPrefab("Torch").GetComponent<EffectArea>();
            Assert.Equal(EffectArea.Type.WarmCozyArea, area.m_type);
            Assert.False(area.m_isHeatType);
        }

        // A torch in hand by a summer day fills Seasons' heat meter at held_summer_heat x 100 / time-to-max per second.
        [Fact]
        public void HeldTorchAddsSummerHeat()
        {
            // Season 1 is Summer, so the heat meter is active.
            SetSeason(1, 3);
            Component meter = Me.GetComponent(AccessTools.TypeByName("Seasons.SummerHeatController"));
            // The meter's heat field is private, so it is read and written through reflection.
            FieldInfoHeat heat = new FieldInfoHeat(meter);
            try
            {
                float before = heat.Value;
                // Without a torch held, a second of summer adds no heat.
                StubEngine.Run(1f);
                Assert.Equal(before, heat.Value);
                // A clone of the torch item is held, so the prefab's own item data is not changed.
                Me.m_rightItem = ObjectDB.instance.GetItemPrefab("Torch").GetComponent<ItemDrop>().m_itemData.Clone();
                // Frames are counted because the heat is added once per frame.
                int frames = Time.frameCount;
                StubEngine.Run(1f);
                frames = Time.frameCount - frames;
                // Each frame adds 0.02 × held_summer_heat × 100 / 20. For example, with
                // held_summer_heat 1 and 50 frames, the meter rises by 5.
                Assert.Equal(before + frames * 0.02f * Balance.Current.HeldSummerHeat * 100f / 20f, heat.Value, 3);
            }
            finally
            {
                Me.m_rightItem = null;
                // The meter belongs to the shared player, so it is emptied for later tests.
                heat.Value = 0f;
            }
        }

        /// <summary>
        /// Wraps the meter's private m_heat field. The field is found on the component's runtime
        /// type on every get and set.
        /// </summary>
        private sealed class FieldInfoHeat
        {
            private readonly Component m_meter;
            public FieldInfoHeat(Component meter) { m_meter = meter; }
            public float Value
            {
                get { return (float)AccessTools.Field(m_meter.GetType(), "m_heat").GetValue(m_meter); }
                set { AccessTools.Field(m_meter.GetType(), "m_heat").SetValue(m_meter, value); }
            }
        }

        /// <summary>
        /// An animator state tagged "attack" at normal speed; the dual mastery code only acts while
        /// this tag is current.
        /// </summary>
        private static readonly AnimatorStateInfo Attack = new AnimatorStateInfo { tagHash = Animator.StringToHash("attack"), speed = 1f };

        /// <summary>
        /// Builds a "Visual" child under the player with an Animator already in the attack state,
        /// and an animation event component tied to both.
        /// </summary>
        private static CharacterAnimEvent Rig()
        {
            var model = new GameObject("Visual");
            model.transform.SetParent(Me.transform, false);
            var anim = model.AddComponent<Animator>();
            anim.m_current = Attack;
            var ev = model.AddComponent<CharacterAnimEvent>();
            ev.m_character = Me;
            ev.m_animator = anim;
            return ev;
        }

        /// <summary>
        /// Balance text for the dual mastery section: a combo_3 factor, a tail speed limit and a
        /// chain timing after the hit.
        /// </summary>
        private const string DualMastery = "[dualmastery]\ncombo_3 = 0.9\nmax_tail_speed = 2\nchain_after_hit = 0.25\n";

        [Fact]
        public void DualMasterySwingsGetATailSpeedUpAndAChain()
        {
            CharacterAnimEvent ev = Rig();
            try
            {
                Balance.UseServer(DualMastery);
                // Just over a second lets the plugin tune the combo clip with the new settings.
                StubEngine.Run(1.1f);
                AnimationClip clip = Resources.FindObjectsOfTypeAll<AnimationClip>().Single(c => c.name == "bdm_pair_combo_c");
                // The tuned clip must carry these events at these times, in this order: speed
                // marks around the hit, and a chain after it.
                Assert.Equal(new[] { "Speed 102 @0.02", "Hit 0 @0.50", "Speed 202 @0.60", "Chain 0 @0.84", "Speed 302 @1.17" },
                    clip.events.Select(e => e.functionName + " " + e.floatParameter + " @" + e.time.ToString("0.00")));
                // After the hit, the 202 mark speeds the swing up to 1.6; the final 302 mark
                // brings it back to 1.
                ev.Speed(202f);
                Assert.Equal(1.6f, ev.m_animator.speed, 3);
                ev.Speed(302f);
                Assert.Equal(1f, ev.m_animator.speed, 3);
            }
            finally
            {
                Object.DestroyImmediate(ev.gameObject);
                Balance.ResetToLocal();
            }
        }

        // A speed set during a hit pause waits for its end; the watchdog and leaving the attack restore 1.0; a new swing
        // starts at 1/state speed.
        [Fact]
        public void DualMasterySpeedIsHeldRestoredAndReset()
        {
            CharacterAnimEvent ev = Rig();
            Animator anim = ev.m_animator;
            try
            {
                Balance.UseServer(DualMastery);
                StubEngine.Run(1.1f);
                // A hit pause is running, so a speed mark must wait until it ends.
                ev.m_pauseTimer = 0.1f;
                ev.Speed(202f);
                Assert.Equal(1f, anim.speed);
                // After 0.2 s the pause is over and the delayed 1.6 is applied.
                StubEngine.Run(0.2f);
                Assert.Equal(1.6f, anim.speed, 3);
                // Left at 1.6, the speed is put back to 1 by the watchdog within the next 4.2 s.
                StubEngine.Run(4.2f);
                Assert.Equal(1f, anim.speed);

                ev.Speed(202f);
                // An empty state means the player has left the attack, which must restore speed 1
                // at once.
                anim.m_current = new AnimatorStateInfo();
                StubEngine.Run(0.1f);
                Assert.Equal(1f, anim.speed);

                // A new attack state with a state speed of 2, with the animator still at 1.6 from
                // before.
                anim.m_current = new AnimatorStateInfo { tagHash = Attack.tagHash, speed = 2f };
                anim.speed = 1.6f;
                Assert.True(Me.StartAttack(null, false));
                // Starting the swing sets the animator to 1 / 2 = 0.5, so the state's own speed of
                // 2 plays at an overall rate of 1.
                Assert.Equal(0.5f, anim.speed, 3);
            }
            finally
            {
                // The rig hangs under the shared player, so it is removed immediately rather than
                // at the end of the frame.
                Object.DestroyImmediate(ev.gameObject);
                Balance.ResetToLocal();
            }
        }
    }
}
