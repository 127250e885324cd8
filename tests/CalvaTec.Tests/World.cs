using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Xunit;

namespace CalvaTec.Tests
{
    // The plugins started through the host's own start, once for the run, in a fresh root.
    public sealed class WorldFixture
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "calvatec-tests-" + Process.GetCurrentProcess().Id);
        // Where the start put the local player, before any test moves them.
        public static Vector3 Spawned;

        public WorldFixture()
        {
            // The plugin assembly is loaded here first, so the loader starts this copy and the tests see its state.
            GC.KeepAlive(typeof(PrireTo.Kill).Assembly);
            // A root left by an earlier run under the same process id would keep its old plugins.
            if (Directory.Exists(Root)) { Directory.Delete(Root, true); }
            Host.Program.Start(Root);
            Spawned = Player.m_localPlayer.transform.position;
        }
    }

    [CollectionDefinition("world")]
    public sealed class WorldCollection : ICollectionFixture<WorldFixture> { }

    // A separate launch of the host on a root folder, as a user starts it; returns what it printed.
    public static class HostRun
    {
        public static string Bin { get { return Path.GetDirectoryName(typeof(HostRun).Assembly.Location); } }

        public static string NewRoot()
        {
            string root = Path.Combine(Path.GetTempPath(), "calvatec-run-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "config"));
            Directory.CreateDirectory(Path.Combine(root, "plugins"));
            return root;
        }

        public static string Run(string root, string input = "", string args = "")
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "host.exe") + "\" \"" + root + "\" " + args)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            psi.EnvironmentVariables["MONO_ENV_OPTIONS"] = "-O=-inline";
            using (Process p = Process.Start(psi))
            {
                p.StandardInput.Write(input);
                p.StandardInput.Close();
                string err = null;
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) { err += e.Data + "\n"; } };
                p.BeginErrorReadLine();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output + err;
            }
        }
    }
}
