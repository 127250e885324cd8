using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using SelvaVo;
using UnityEngine;
using Xunit;

namespace CalvaTec.Tests
{
    [Collection("world")]
    public class SelvaVoTests
    {
        private static readonly Type T = typeof(AutoTest);

        private static object Get(string field) { return T.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }
        private static void Set(string field, object v) { T.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, v); }
        private static object Call(string method, params object[] args) { return T.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }

        // A runner run with the counters and the once-guards cleared, and the script file removed after.
        internal static List<string> RunScript(string script, Func<IEnumerator> start, Func<bool> done, float maxSeconds)
        {
            foreach (string f in new[] { "s_pass", "s_fail", "s_skip" }) { Set(f, 0); }
            Set("s_worldStarted", false);
            Set("s_worldDone", false);
            File.WriteAllText(AutoTest.ScriptPath, script);
            try
            {
                using (var log = new LogCapture())
                {
                    AutoTest.Host().StartCoroutine(start());
                    for (float t = 0f; t < maxSeconds && !done(); t += 0.5f) { StubEngine.Run(0.5f, 0.1f); }
                    return log.Lines.Where(l => l.StartsWith("AUTOTEST: ")).Select(l => l.Substring(10)).ToList();
                }
            }
            finally
            {
                File.Delete(AutoTest.ScriptPath);
                Set("s_stepLimit", 0f);
            }
        }

        // The job: the runner runs each script step on the host, comments aside, fails an unknown word
        // through RunBasic and an overrunning step as timed out, and closes with the counts it logged.
        [Fact]
        public void WorldRunsTheScriptAndClosesWithTheCounts()
        {
            string script = "# a comment: not a step\n\n  nosuchword 1\nsteplimit 1\npit 0 0 1 1\nexemptcheck\nweaponsets\nautoshield\ntarfuel\nexempttrees\ngategap\nwait 1\n";
            List<string> lines = RunScript(script, () => AutoTest.World(Player.m_localPlayer), () => (bool)Get("s_worldDone"), 120f);

            Assert.Contains("phase world: 10 step(s)", lines);
            Assert.Contains("FAIL step nosuchword: unknown command", lines);
            Assert.Contains(lines, l => l.StartsWith("FAIL pit 0 0 1 1: step pit timed out after 1 s"));
            Assert.Contains(lines, l => l.StartsWith("PASS exemptcheck: fail-first"));
            // Self-tests written for the dispatcher, through their script words.
            Assert.Contains(lines, l => l.StartsWith("PASS tarfuel: a resin fire takes one tar"));
            Assert.Contains(lines, l => l.StartsWith("PASS exempttrees: the exempt player's tree is out of the seasons while they are online"));
            Assert.Contains(lines, l => l.StartsWith("PASS weaponsets: a tap puts the back weapon in the hand"));
            Assert.Contains(lines, l => l.StartsWith("PASS autoshield: a one-handed weapon with a free left hand takes the remembered shield back"));
            Assert.Contains(lines, l => l.StartsWith("PASS gategap wood_plot_gate_bal: closed, the leaf meets its posts"));
            Assert.Contains(lines, l => l.StartsWith("PASS gategap: fail-first - wood_plot_gate_bal's leaf moved 3 cm"));
            Assert.DoesNotContain(lines, l => l.Contains("step #"));
            int fail = lines.Count(l => l.StartsWith("FAIL ")), pass = lines.Count(l => l.StartsWith("PASS ")), skip = lines.Count(l => l.StartsWith("SKIP "));
            Assert.Equal("script done, " + fail + " FAIL, " + pass + " PASS, " + skip + " SKIP", lines.Last());
            Assert.True(Application.isQuitting);

            // Once a game: the next spawn does not start the script again.
            Set("s_worldDone", false);
            IEnumerator again = AutoTest.World(Player.m_localPlayer);
            Assert.False(again.MoveNext());
        }

        // gatescan: the gates built near the player, each with the gap to the pieces snapped to it;
        // a gate set 3 cm off its neighbour's snap point fails, the pair snapped exactly passes.
        [Fact]
        public void GateScanFindsTheGapToASnappedNeighbour()
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("wood_plot_gate_bal");
            Vector3 at = Player.m_localPlayer.transform.position + Vector3.forward * 3f;
            var gates = new[] { 0f, 2f, 4.03f }.Select(x => UnityEngine.Object.Instantiate(prefab, at + Vector3.right * x, Quaternion.identity)).ToList();
            try
            {
                List<string> lines = RunScript("gatescan 8\n", () => AutoTest.World(Player.m_localPlayer), () => (bool)Get("s_worldDone"), 30f);
                Assert.Single(lines, l => l.StartsWith("PASS gatescan wood_plot_gate_bal") && l.EndsWith("widest 0.000 m"));
                Assert.Equal(2, lines.Count(l => l.StartsWith("FAIL gatescan wood_plot_gate_bal") && l.EndsWith("widest 0.030 m")));
            }
            finally { gates.ForEach(g => UnityEngine.Object.Destroy(g)); }
        }

        // A step that throws fails with the exception, and the script goes on to its end.
        [Fact]
        public void AThrowingStepFailsAndTheScriptGoesOn()
        {
            // "wait" without its seconds throws inside the step.
            List<string> lines = RunScript("wait\nsteplimit 2\n", () => AutoTest.World(Player.m_localPlayer), () => (bool)Get("s_worldDone"), 60f);
            Assert.Contains(lines, l => l.StartsWith("FAIL wait: IndexOutOfRangeException"));
            Assert.Contains("default step limit 2 s of real time", lines);
            Assert.StartsWith("script done, 1 FAIL", lines.Last());
        }

        // The script limit: the watchdog fails the script and quits once the real-time budget is spent.
        [Fact]
        public void WatchdogQuitsPastTheScriptLimit()
        {
            float limit = (float)Get("s_scriptLimit");
            Set("s_scriptStart", Time.realtimeSinceStartup);
            Set("s_scriptLimit", 3f);
            try
            {
                var wd = (IEnumerator)Call("Watchdog");
                bool over = false;
                List<string> lines = RunScript("", () => wd, () => over, 10f);
                Assert.Contains("FAIL script: ran longer than the 3 s real-time limit - quitting", lines);
                Assert.StartsWith("script done, 1 FAIL", lines.Last());
                Assert.Single(lines, l => l.StartsWith("FAIL script"));
            }
            finally { Set("s_scriptLimit", limit); }
        }

        // Every self-test word of the dispatcher: each step ends in its own PASS, FAIL or SKIP
        // lines. Views and diagnostics log only.
        private const string Words =
            "archtab archtabshot armorstandmulti armorstandswap atm16offset atmsquare autofeed autoshield beam67 beamview berryswitch " +
            "bossladder bosstest breedingseasons brushmemory buriedhere buriedrock climbtest craftybox cropswitch cultivator4x4 darkwoodwalls " +
            "deathmead deathskill doorcategory doorwards dropcheck drops drunk exempttrees fencesizes fenceview fireall firesmoke " +
            "floatingobjects floatingpickables forgeodds fundrinks gategap gatescan grandgates grandgateview gridcam hammermerge " +
            "harvestradius hearthdump hearthwear heavygateview heavygatewood hiddencheck hop idolrecipes keybinds killhide " +
            "ladder6test ladderview lightkeeperfires lkfuel lkhover lkopen loadingart loganraids mapitem mappins mapreveal minizoom " +
            "modlabel modlabels multiraid noashcrops norepeat norespawn orecheck orefresh passengertest pathspeed petportal petship " +
            "photobase photomap piecedump piecefallback piecepush placetest planbuild planbuildtiers portalblock quickstacklk " +
            "raidbearing raidbreach raidcircle raidcustom raidfront raidgroup raidmix raidpath raidpersist raidsize raidwar " +
            "restoretest sailtest seamflat seamtest seasonslook seasonslookkeys shiphideload shiplookonly shipnoff shipwind " +
            "shipyardlookonly shipzoom sizemead smallpickables sparknokey sparkproj sparkrate sparktest sparkwall squaremarker " +
            "squareview stardrops starhud stormcam surtlingfire tarfuel targetdump tarmap vanillacargo vanillagrowth vanillarecipes " +
            "vanillaships wardcrater wardradius wardterrain watercost weaponsets wispmap woodresin xsammo xsquick";
        private static readonly string[] Silent = "beamview fenceview heavygateview ladderview piecedump hop sparktest buriedhere".Split(' ');

        // The job from the program's start: a config folder holding QuanoVel.autotest.txt with every
        // word; the Terrain Smooth plugin's start patches run it in the host to its closing line.
        [Fact]
        public void HostRunsEveryWordToTheClosingLine()
        {
            string root = HostRun.NewRoot();
            string[] words = Words.Split(' ');
            var args = new Dictionary<string, string> { { "bosstest", " Eikthyr" }, { "sparktest", " woodwall 10" }, { "dropcheck", " Boar 1 10" } };
            // "steplimit 0" after each word logs a line that marks where the next step begins.
            File.WriteAllText(Path.Combine(root, "config", "QuanoVel.autotest.txt"),
                "# every word\n" + string.Join("", words.Select(w => w + (args.ContainsKey(w) ? args[w] : "") + "\nsteplimit 0\n")));
            // Each line of input runs a second of frames; the script needs about 950, and quits at its end.
            string output = HostRun.Run(root, string.Concat(Enumerable.Repeat("help\n", 2000)));
            List<string> lines = output.Split('\n').Where(l => l.Contains("AUTOTEST: ")).Select(l => l.Substring(l.IndexOf("AUTOTEST: ") + 10).TrimEnd('\r')).ToList();

            Assert.Contains("phase world: " + 2 * words.Length + " step(s)", lines);
            var steps = new List<List<string>> { new List<string>() };
            foreach (string l in lines)
            {
                if (l == "default step limit 0 s of real time") steps.Add(new List<string>());
                else steps.Last().Add(l);
            }
            Func<string, bool> verdict = l => l.StartsWith("PASS ") || l.StartsWith("FAIL ") || l.StartsWith("SKIP ");
            var none = words.Where((w, i) => !steps[i].Any(verdict) && !Silent.Contains(w)).ToList();
            Assert.Empty(none);
            Assert.StartsWith("script done, ", lines.Last());
            Directory.Delete(root, true);
        }

        // The menu part starts the watchdog and the menu watch once; a world script that never
        // starts within 420 s of the menu fails the script and quits.
        [Fact]
        public void MenuWatchQuitsWhenTheWorldScriptNeverStarts()
        {
            Set("s_menuDone", false);
            try
            {
                List<string> lines = RunScript("", () => AutoTest.Menu(FejdStartup.instance), () => false, 2f);
                Assert.Contains(lines, l => l.StartsWith("phase menu: script "));
                Assert.False(AutoTest.Menu(FejdStartup.instance).MoveNext());
                Set("s_worldStarted", false);
                using (var log = new LogCapture())
                {
                    StubEngine.Run(421f, 0.05f);
                    Assert.Contains("AUTOTEST: FAIL script: the world script never started within 420 s of the main menu - quitting", log.Lines);
                    Assert.StartsWith("AUTOTEST: script done, 1 FAIL", log.Lines.Last(l => l.StartsWith("AUTOTEST: script done")));
                }
            }
            finally { AutoTest.Host().StopAllCoroutines(); }
        }

        // The file switch and the script's lines: blank and '#' lines are no steps, words split on spaces and tabs.
        [Fact]
        public void ScriptFileSwitchesTheRunnerAndHoldsItsSteps()
        {
            Assert.False(AutoTest.Enabled);
            File.WriteAllText(AutoTest.ScriptPath, "# header\n\n   \ndroptest  Boar\t1 50\n  #indented comment\nquit\n");
            try
            {
                Assert.True(AutoTest.Enabled);
                var steps = (List<string[]>)Call("Script");
                Assert.Equal(2, steps.Count);
                Assert.Equal(new[] { "droptest", "Boar", "1", "50" }, steps[0]);
                Assert.Equal(new[] { "quit" }, steps[1]);
            }
            finally { File.Delete(AutoTest.ScriptPath); }
            Assert.False(AutoTest.Enabled);
        }

        // Step deadlines: per word, a wait's own length plus 30 s, a bare sailtest longer, the steplimit
        // default for other words, and 120 s without one.
        [Fact]
        public void StepLimitsByWord()
        {
            Func<string, float> limit = s => (float)Call("StepLimit", new object[] { s.Split(' ') });
            Assert.Equal(35f, limit("wait 5"));
            Assert.Equal(1800f, limit("sailtest"));
            Assert.Equal(900f, limit("sailtest Karve"));
            Assert.Equal(120f, limit("cam 1 2 3 4 5"));
            Assert.Equal(120f, limit("wait soon"));
            Set("s_stepLimit", 7f);
            try
            {
                Assert.Equal(7f, limit("cam 1 2 3 4 5"));
                Assert.Equal(240f, limit("droptest Boar 1 10"));
            }
            finally { Set("s_stepLimit", 0f); }
        }
    }
}
