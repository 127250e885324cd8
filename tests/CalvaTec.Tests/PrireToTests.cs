using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using PrireTo;
using UnityEngine;
using Xunit;

namespace CalvaTec.Tests
{
    // The log lines written while it is open.
    public sealed class LogCapture : ILogListener
    {
        public readonly List<string> Lines = new List<string>();
        public LogCapture() { lock (BepInEx.Logging.Logger.Listeners) { BepInEx.Logging.Logger.Listeners.Add(this); } }
        public void LogEvent(object sender, LogEventArgs e) { Lines.Add(e.Data + ""); }
        public void Dispose() { lock (BepInEx.Logging.Logger.Listeners) { BepInEx.Logging.Logger.Listeners.Remove(this); } }
    }

    [Collection("world")]
    public class PrireToTests
    {
        private static PieceTable Hammer()
        {
            return ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        }

        private static GameObject AddPrefab(string name)
        {
            var go = new GameObject(name);
            ZNetScene.instance.m_prefabs.Add(go);
            ZNetScene.instance.m_namedPrefabs[name.GetStableHashCode()] = go;
            return go;
        }

        private static void RemovePrefab(GameObject go)
        {
            ZNetScene.instance.m_prefabs.Remove(go);
            ZNetScene.instance.m_namedPrefabs.Remove(go.name.GetStableHashCode());
            UnityEngine.Object.Destroy(go);
        }

        // Bad numbers, blank values, unknown sections and keys are skipped by line; comments go; the
        // [qol] and [cleanup] keys reach the fields their readers use.
        [Fact]
        public void ParseRules()
        {
            Balance b = Balance.Parse("radius = 1\n[torch]\n  # only a comment\nradius =\nsmall_radius = 0.25 # inline\nheld_summer_heat = NaN\n"
                + "[no_such]\nx = 1\n[qol]\nright_click_split = true\nauto_repair = maybe\n"
                + "[cleanup]\nhashes = 12, none, -34\ncount_hashes = 5\ncount_mods = Odin's Hares, none\nallow_local_host = true\nhashes = 7, 8x\n", "test");
            Assert.Equal(new[]
            {
                "line 1 []: radius = 1", "line 4 [torch]: radius =", "line 6 [torch]: held_summer_heat = NaN",
                "line 8 [no_such]: x = 1", "line 11 [qol]: auto_repair = maybe", "line 17 [cleanup]: hashes = 7, 8x",
            }, b.Problems);
            Assert.Equal(1.5f, b.TorchRadius);
            Assert.Equal(0.25f, b.SmallRadius);
            Assert.True(b.RightClickSplit);
            Assert.Equal(new[] { 12, -34 }, b.CleanupHashes);
            Assert.Equal(new[] { 5 }, b.CountHashes);
            Assert.Equal(new[] { "Odin's Hares" }, b.CountMods);
            Assert.True(b.CleanupLocalHost);
            Assert.False(Balance.Parse("", "test").RightClickSplit);
            Assert.Empty(Balance.Parse(DefaultBalance.Text, "test").Problems);

            var ids = new HashSet<long>();
            Balance.PlayerIds("1, none, 2", ids);
            Assert.Equal(new long[] { 1, 2 }, ids.OrderBy(i => i));
            Assert.Throws<FormatException>(() => Balance.PlayerIds("12a", ids));
        }

        // A complete file is handed back as it is; an old one gets only what it lacks, opt-in lines left off.
        [Fact]
        public void SectionMergeRules()
        {
            List<string> added;
            Assert.Same(DefaultBalance.Text, Balance.WithMissingSections(DefaultBalance.Text, out added));
            Assert.Empty(added);
            string merged = Balance.WithMissingSections("[anchor]\nblunt = 40\n", out added);
            Assert.DoesNotContain("anchor", added);
            Assert.Contains("qol", added);
            Assert.DoesNotContain("support_loss", added);
            Balance b = Balance.Parse(merged, "test");
            Assert.Empty(b.Problems);
            Assert.Equal(40f, b.Blunt);
            Assert.False(b.HarvestRadius);
            Assert.True(b.AutoRepair);
        }

        // A client in a server's world uses the server's file, Local stays as it was; leaving the world
        // (its ZNet going, where SellaVia resets) goes back to the local file.
        [Fact]
        public void ServerFileIsUsedAndDroppedOnLeaving()
        {
            Balance local = Balance.Local;
            float radius = local.TorchRadius;
            ZNet world = ZNet.instance;
            try
            {
                Balance.UseServer("[torch]\nradius = 3\n");
                Assert.Equal(3f, Balance.Current.TorchRadius);
                Assert.Equal("Server", Balance.Current.Source);
                Assert.Same(local, Balance.Local);
                Assert.Equal(radius, Balance.Local.TorchRadius);
                UnityEngine.Object.DestroyImmediate(new GameObject("left").AddComponent<ZNet>().gameObject);
                Assert.Same(local, Balance.Current);
            }
            finally { Balance.ResetToLocal(); ZNet.instance = world; }
        }

        // Raw sections (the new ones too) keep their strings for BalanceExtra; bad or blank values fall back.
        [Fact]
        public void RawSectionSettings()
        {
            try
            {
                Balance.UseServer("[clock]\nenabled = off\nmode = maybe\n[pieces]\nnote =\n[climbing]\nspeed = 1.5\nstep = fast\n");
                Assert.Empty(Balance.Current.Problems);
                Assert.False(BalanceExtra.Flag("clock", "enabled", true));
                Assert.True(BalanceExtra.Flag("clock", "mode", true));
                Assert.Equal("fb", BalanceExtra.Str("pieces", "note", "fb"));
                Assert.Equal("", BalanceExtra.StrList("pieces", "note", "fb"));
                Assert.Equal("fb", BalanceExtra.StrList("pieces", "absent", "fb"));
                Assert.Equal(1.5f, BalanceExtra.Num("climbing", "speed", 1f));
                Assert.Equal(7f, BalanceExtra.Num("climbing", "step", 7f));
            }
            finally { Balance.ResetToLocal(); }
        }

        // What a host added, but its own mod did not register, is registered and warned about once, next
        // frame (a name no host registers, so the world's own prefabs stay).
        [Fact]
        public void SafetyNetRegistersAndWarnsOnce()
        {
            int before = SafetyNet.Warnings("zalnenex.tools");
            GameObject made = null;
            using (var log = new LogCapture())
            {
                try
                {
                    SafetyNet.Run("zalnenex.tools", null, () => { made = AddPrefab("zalnenex_probe_tool"); });
                    Assert.Contains("zalnenex_probe_tool", SafetyNet.Session("zalnenex.tools"));
                    Assert.Same(made, ZNetScene.instance.GetPrefab("zalnenex_probe_tool"));
                    StubEngine.Run(0.1f);
                    StubEngine.Run(0.1f);
                    Assert.Equal(before + 1, SafetyNet.Warnings("zalnenex.tools"));
                    Assert.Single(log.Lines, l => l.StartsWith("ZalneNex Tools did not register 1 prefab for this world - QuanoVel registered them so built pieces keep loading (it is not loaded: ")
                        && l.EndsWith("): zalnenex_probe_tool."));
                }
                finally { if (made != null) { RemovePrefab(made); } }
            }
        }

        // The self-tests of the kill switch's hiding and of the piece fallback, as the runner's script
        // words: each passes, fail-first included, and leaves the build tools as they were.
        [Fact]
        public void KillHideAndPieceFallbackSelfTestsPass()
        {
            var pieces = new List<GameObject>(Hammer().m_pieces);
            int recipes = ObjectDB.instance.m_recipes.Count;
            List<string> lines = SelvaVoTests.RunScript("killhide\npiecefallback\n", () => SelvaVo.AutoTest.World(Player.m_localPlayer),
                () => (bool)typeof(SelvaVo.AutoTest).GetField("s_worldDone", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null), 60f);
            Assert.Contains(lines, l => l.StartsWith("PASS killhide A FAIL-FIRST: host on - "));
            Assert.Contains(lines, l => l.StartsWith("PASS killhide B: host off - ") && l.EndsWith("on a tool False, registered True"));
            Assert.Contains(lines, l => l.StartsWith("PASS piecefallback B: registered (GetPrefab), the template's piece untouched, on no build tool"));
            Assert.Equal("script done, 0 FAIL, 4 PASS, 0 SKIP", lines.Last());
            Assert.Equal(pieces, Hammer().m_pieces);
            Assert.Equal(recipes, ObjectDB.instance.m_recipes.Count);
            Assert.Null(ZNetScene.instance.GetPrefab("dh_test_piece_fallback"));
        }

        // A piece that could not be built is registered as one inactive, untouched copy on no tool;
        // a name that another prefab holds is left to it.
        [Fact]
        public void PieceFallbackIsOneUntouchedCopy()
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject wall = scene.GetPrefab("woodwall");
            try
            {
                GameObject a = PieceRegistry.Fallback(scene, wall, "lh_x", "Longhouse pieces", "why");
                Assert.NotSame(wall, a);
                Assert.Same(a, scene.GetPrefab("lh_x"));
                Assert.Contains(a, scene.m_prefabs);
                Assert.False(a.activeInHierarchy);
                Assert.Equal("$piece_woodwall", a.GetComponent<Piece>().m_name);
                Assert.Equal("woodwall", wall.name);
                Assert.DoesNotContain(a, Hammer().m_pieces);
                Assert.True(PieceRegistry.IsFallback(a));
                Assert.Same(a, PieceRegistry.Fallback(scene, wall, "lh_x", "Longhouse pieces", "why"));
                Assert.Null(PieceRegistry.Fallback(scene, wall, "Wood", "Longhouse pieces", "why"));
                Assert.NotNull(scene.GetPrefab("Wood").GetComponent<ItemDrop>());
            }
            finally { PieceRegistry.TestRemove(scene, "lh_x"); }
            Assert.Null(scene.GetPrefab("lh_x"));
        }

        // The architecture family sits in its own Jotunn tab once the hammer's table updates, keeping
        // only the Doors and Windows tag (the half walls also Walls); switched off in the balance file,
        // each piece goes back to its own category and tags, a change made elsewhere becoming its new
        // home; a headless run touches nothing.
        [Fact]
        public void ArchitectureTabMovesTheFamilyAndPutsItBack()
        {
            Player player = Player.m_localPlayer;
            PieceTable hammer = Hammer();
            Action update = () => hammer.UpdateAvailable(player.m_knownRecipes, player, false, false);
            Action off = () => { Balance.UseServer("[pieces]\narchitecture_tab = false\n"); update(); };
            Piece ladder = ZNetScene.instance.GetPrefab("ladder_wood_6m_dh").GetComponent<Piece>();
            Piece half = ZNetScene.instance.GetPrefab("zalnenex_darkwood_wall_half").GetComponent<Piece>();
            const Piece.UsageTagFlags both = Piece.UsageTagFlags.GateDoor | Piece.UsageTagFlags.Wall;
            off();
            Piece.PieceCategory home = ladder.m_category;
            Piece.UsageTagFlags homeUsage = ladder.m_usage;
            Assert.Equal(Piece.UsageTagFlags.None, half.m_usage & Piece.UsageTagFlags.Wall);
            try
            {
                Balance.ResetToLocal();
                update();
                Piece.PieceCategory tab;
                Assert.True(ArchTab.Existing(ArchTab.TabName, out tab));
                Assert.True(tab > Piece.PieceCategory.Max);
                Assert.Equal(tab, ladder.m_category);
                Assert.Equal(tab, half.m_category);
                Assert.Equal(Piece.UsageTagFlags.Wall, half.m_usage & Piece.UsageTagFlags.Wall);

                ladder.m_category = Piece.PieceCategory.Furniture;
                ladder.m_usage = both;
                update();
                Assert.Equal(tab, ladder.m_category);
                Assert.Equal(Piece.UsageTagFlags.GateDoor, ladder.m_usage);

                off();
                Assert.Equal(Piece.PieceCategory.Furniture, ladder.m_category);
                Assert.Equal(both, ladder.m_usage);
                Assert.Equal(Piece.UsageTagFlags.None, half.m_usage & Piece.UsageTagFlags.Wall);

                Balance.ResetToLocal();
                Application.isBatchMode = true;
                update();
                Assert.Equal(Piece.PieceCategory.Furniture, ladder.m_category);
            }
            finally
            {
                Application.isBatchMode = false;
                off();
                ladder.m_category = home;
                ladder.m_usage = homeUsage;
                Balance.ResetToLocal();
                update();
            }
        }

        // A place that keeps failing is logged once, with the exception Harmony wrapped.
        [Fact]
        public void RepeatedFailuresAreLoggedOnce()
        {
            string where = "PrireToTests " + Guid.NewGuid().ToString("N");
            using (var log = new LogCapture())
            {
                Quiet.Once(where, new TargetInvocationException(new InvalidOperationException("boom")));
                Quiet.Once(where, new InvalidOperationException("again"));
                Assert.Single(log.Lines, l => l.StartsWith(where + " failed (first time; later failures here are not logged): InvalidOperationException: boom"));
                Assert.DoesNotContain(log.Lines, l => l.Contains("again"));
            }
        }

        // Restore puts back the value before the first change, last change first, and skips destroyed objects.
        [Fact]
        public void UndoRestoresFirstValuesLastFirst()
        {
            var order = new List<string>();
            var gone = new GameObject("gone");
            int value = 1;
            Undo.Remember("PrireToTests", order, "a", () => { value = 1; order.Add("a"); });
            value = 2;
            Undo.Remember("PrireToTests", order, "a", () => { value = 2; order.Add("a again"); });
            Undo.Remember("PrireToTests", order, "b", () => order.Add("b"));
            Undo.Remember("PrireToTests", gone, "name", () => order.Add("gone"));
            UnityEngine.Object.DestroyImmediate(gone);
            Undo.Restore("PrireToTests");
            Assert.Equal(new[] { "b", "a" }, order);
            Assert.Equal(1, value);
            Undo.Restore("PrireToTests");
            Assert.Equal(2, order.Count);
        }

        // The Seasons mod's types are found by name in the loaded mod, and kept.
        [Fact]
        public void SeasonsTypesAreFoundInTheLoadedMod()
        {
            Assert.True(Chainloader.PluginInfos.ContainsKey("shudnal.Seasons"));
            Type seasons = SeasonsApi.SeasonsType;
            Assert.Equal("Seasons.Seasons", seasons.FullName);
            Assert.Equal("Seasons", seasons.Assembly.GetName().Name);
            Assert.Same(seasons, SeasonsApi.SeasonsType);
            Assert.Equal("Seasons.SeasonState", SeasonsApi.StateType.FullName);
            Assert.True(SeasonsApi.SeasonEnum.IsEnum);
            Assert.Same(seasons, SeasonsApi.SeasonEnum.DeclaringType);
        }
    }

    public class PrireToStartTests
    {
        // Switched off in the kill file, QoL patches only its registration hooks (ModSplit.Pairs): its
        // pieces and drinks stay registered, so built ones keep loading, but leave the build tools
        // and the recipe list; none of its other features runs.
        [Fact]
        public void SwitchedOffHostsPiecesAreHiddenButRegistered()
        {
            string root = HostRun.NewRoot();
            File.WriteAllText(Path.Combine(root, "config", "QuanoVel.disable.txt"), "zalnenex.qualityoflife\n");
            File.WriteAllText(Path.Combine(root, "config", "QuanoVel.autotest.txt"), "killhide\npiecedump ladder_wood_6m_dh\n");
            string log = HostRun.Run(root, "help\nhelp\nhelp\n");
            // The 29 host classes that ModSplit.Pairs gives QoL: octagon, longhouse and arch pieces,
            // ladder, gates, fences, grand gates, beams, map item and drinks.
            Assert.Contains("Quality of Life (registration only): 29 patch classes, 29 hooks attached, 0 patched nothing", log);
            Assert.Contains("zalnenex.qualityoflife is switched OFF by QuanoVel.disable.txt: only its prefab registration runs (29 hook classes)", log);
            Assert.DoesNotMatch("Quality of Life: [0-9]+ patch classes", log);
            Assert.DoesNotContain("ZalneNex Architecture tab:", log);
            Assert.Contains("Wood Ladder 6m: built ladder_wood_6m_dh", log);
            Assert.Matches("zalnenex.qualityoflife is switched off in QuanoVel.disable.txt: its [0-9]+ prefab\\(s\\) stay REGISTERED \\(placed pieces keep loading\\) but hidden - [0-9]+ build-tool entr(y|ies) and [1-9][0-9]* recipe\\(s\\) removed.", log);
            Assert.Contains("AUTOTEST: INFO piecedump ladder_wood_6m_dh: name Wood Ladder 6m (Wood Ladder 6m), enabled True, category Misc, station none, in tables [],", log);
            Assert.Contains("AUTOTEST: SKIP killhide: no ZalneNex Architecture piece is on any build tool in this profile", log);
            // The safety net: what QoL registered for the absent architecture mod, warned about once.
            Assert.Single(log.Split('\n'), l => l.Contains("ZalneNex Architecture did not register ")
                && l.Contains(" prefabs for this world - QuanoVel registered them so built pieces keep loading (it is not loaded: "));
            Directory.Delete(root, true);
        }
    }

    public class BalanceFileTests
    {
        // First start writes the built-in file; a user's edit is read on the next, its bad line named in
        // the log, and the sections it lacks appended once (opt-in ones left off).
        [Fact]
        public void BalanceFileIsWrittenThenAnEditIsReadAndCompleted()
        {
            string root = HostRun.NewRoot();
            string path = Path.Combine(root, "config", "QuanoVel.balance.txt");
            string first = HostRun.Run(root);
            Assert.Contains("Wrote the built-in balance file " + path, first);
            Assert.Equal(DefaultBalance.Text, File.ReadAllText(path));
            Assert.DoesNotContain(": skipped line", first);

            File.WriteAllText(path, "[Torch] # mine\nradius = 2 # brighter\nsmall_radius = x\n");
            string second = HostRun.Run(root);
            Assert.Contains(path + ": skipped line 3 [torch]: small_radius = x (to switch this section off: radius = 0", second);
            Assert.Single(second.Split('\n'), l => l.Contains(": skipped line"));
            Assert.Matches("Added [0-9]+ missing sections from the built-in defaults: .*qol", second);
            string merged = File.ReadAllText(path);
            Assert.StartsWith("[Torch] # mine\nradius = 2 # brighter\nsmall_radius = x\n\n# ---- added from the built-in defaults", merged);
            Assert.DoesNotContain("\n[torch]", merged);
            Assert.DoesNotContain("harvest_radius = true", merged);
            Assert.DoesNotContain("[support_loss]", merged);

            string third = HostRun.Run(root);
            Assert.DoesNotContain("missing sections", third);
            Assert.Equal(merged, File.ReadAllText(path));
        }
    }
}
