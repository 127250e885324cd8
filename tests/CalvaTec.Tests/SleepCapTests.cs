/*
 * Drives the stub engine through getting in and out of bed to check the sleep cap plugin. It also
 * starts the host on fresh roots to check how plugins are switched off and configured at start.
 * SleepState.BlockUntil is static and carries over between tests, and creating a ZNet clears it,
 * which each sleep test uses to begin from a clean state.
 */
using System.IO;
using UnityEngine;
using Xunit;
using ZalveVo;

namespace CalvaTec.Tests
{
    [Collection("world")]
    public class SleepCapTests
    {
        /// <summary>
        /// Half a second in bed starts the skip, then 20 s out of bed lets the skip run to its end.
        /// </summary>
        private static void SleepUntilAwake()
        {
            Player.m_localPlayer.m_inBed = true;
            StubEngine.Run(0.5f);
            Player.m_localPlayer.m_inBed = false;
            StubEngine.Run(20f);
        }

        // A night's sleep skips at most Max Sleep minutes, and nobody sleeps again before that morning.
        [Fact]
        public void SleepIsCappedAndOnlyOncePerNight()
        {
            new GameObject("reset").AddComponent<ZNet>();
            // Ten days plus 900 s of net time. The measured jump may be the 8-minute cap plus at
            // most 21 s, which covers the 20 s waking run.
            ZNet.instance.SetNetTime(EnvMan.instance.m_dayLengthSec * 10 + 900);
            double before = ZNet.instance.GetTimeSeconds();
            SleepUntilAwake();
            double slept = ZNet.instance.GetTimeSeconds() - before;
            Assert.InRange(slept, 8 * 60, 8 * 60 + 21);
            // A block lasting past the current time marks this night's sleep as spent.
            Assert.True(SleepState.BlockUntil > ZNet.instance.GetTimeSeconds());

            double again = ZNet.instance.GetTimeSeconds();
            Player.m_localPlayer.m_inBed = true;
            StubEngine.Run(1f);
            Player.m_localPlayer.m_inBed = false;
            Assert.False(EnvMan.instance.IsTimeSkipping());
            Assert.InRange(ZNet.instance.GetTimeSeconds() - again, 0, 1.1);
            // The second try must not skip time: the clock moves only by about the 1 s run, and
            // the rested-enough message is shown.
            Assert.Contains(SleepCapPlugin.RestedEnoughMessage.Value, MessageHud.instance.m_shown);
        }

        [Fact]
        public void ShortNightSleepsThroughAndANewWorldClearsTheBlock()
        {
            SleepState.BlockUntil = 1e9;
            new GameObject("new world").AddComponent<ZNet>();
            // Creating a ZNet, as a world load does, resets BlockUntil to 0.
            Assert.Equal(0, SleepState.BlockUntil);

            long day = EnvMan.instance.m_dayLengthSec;
            // One minute before day 21 begins. The skip targets a quarter of a day into day 21,
            // and a night this short leaves BlockUntil at 0.
            ZNet.instance.SetNetTime(day * 20 + day - 60);
            SleepUntilAwake();
            Assert.Equal(day * 21 + day * 0.25, EnvMan.instance.m_skipToTime, 3);
            Assert.Equal(0, SleepState.BlockUntil);
        }
    }

    public class PluginStartTests
    {
        // The kill file switches a plugin off by GUID, # lines are comments, and a user's .cfg edit is read.
        [Fact]
        public void KillFileAndConfigEditsAreRead()
        {
            string root = HostRun.NewRoot();
            // The kill file names the GUID only after #, so the line is a comment and the plugin
            // still loads. The cfg sets the cap to 4 minutes.
            File.WriteAllText(Path.Combine(root, "config", "QuanoVel.disable.txt"), "  # zalnenex.sleepcap\n");
            File.WriteAllText(Path.Combine(root, "config", "zalnenex.sleepcap.cfg"), "[General]\nMax Sleep (minutes) = 4\n");
            string on = HostRun.Run(root);
            Assert.Contains("Sleep Cap: 3 patch classes, 3 hooks attached, 0 patched nothing", on);
            Assert.Contains("loaded: max 4 min per sleep", on);
            // Saving the cfg at start keeps the user's 4 instead of writing the default over it.
            Assert.Contains("Max Sleep (minutes) = 4", File.ReadAllText(Path.Combine(root, "config", "zalnenex.sleepcap.cfg")));

            // The GUID is written here in a different case from the cfg file name and still
            // switches the plugin off, so the kill file match ignores case.
            File.WriteAllText(Path.Combine(root, "config", "QuanoVel.disable.txt"), "ZalneNex.SleepCap\n");
            string off = HostRun.Run(root);
            Assert.Contains("zalnenex.sleepcap is switched OFF by QuanoVel.disable.txt", off);
            Assert.DoesNotContain("Sleep Cap: 3 patch classes", off);
        }
    }
}
