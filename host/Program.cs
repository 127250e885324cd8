using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    // The host's part and no more: a loader root, the plugins, the world boot, frames and the console.
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                System.Console.Error.WriteLine("usage: host.exe ROOT [--dedicated [SECONDS]] [< commands.txt]");
                return 2;
            }
            if (args.Length > 1 && args[1] == "--dedicated")
            {
                // A dedicated server: standard input is left to the plugins, and the world runs in real time.
                double seconds = args.Length > 2 ? double.Parse(args[2], System.Globalization.CultureInfo.InvariantCulture) : double.MaxValue;
                Start(args[0], true);
                var clock = System.Diagnostics.Stopwatch.StartNew();
                while (clock.Elapsed.TotalSeconds < seconds) { StubEngine.Frame(); System.Threading.Thread.Sleep(20); }
                System.Console.WriteLine("[host] dedicated server stopped.");
                return 0;
            }
            Start(args[0]);
            string line;
            while ((line = System.Console.In.ReadLine()) != null)
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) { continue; }
                global::Console.instance.TryRunCommand(line);
                StubEngine.Run(1f);
                // The game's Application.Quit ends the program.
                if (Application.isQuitting) { break; }
            }
            // Time for work that plugins leave for later (coroutines, Invokes).
            StubEngine.Run(30f);
            System.Console.WriteLine("[host] input ended, quitting.");
            return 0;
        }

        // Lays out ROOT (config/, plugins/ with the built DLLs, cache/), starts the loader, boots the world.
        public static void Start(string root, bool dedicated = false)
        {
            Paths.SetRoot(root);
            // Save data goes into the root, as the game's goes into the user's own data folder.
            Application.persistentDataPath = Path.GetFullPath(root);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            Directory.CreateDirectory(Paths.CachePath);
            string mods = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "mods");
            // Other mods' stand-ins come with a new root only, so that one taken out of plugins/ stays out.
            bool fresh = !File.Exists(Path.Combine(Paths.PluginPath, "CalvaTec.dll"));
            foreach (string dll in Directory.GetFiles(mods, "*.dll", SearchOption.AllDirectories))
            {
                string to = Path.Combine(Paths.PluginPath, Path.GetFileName(dll));
                if (!fresh && Path.GetDirectoryName(dll) != mods) { continue; }
                if (!File.Exists(to) || File.GetLastWriteTimeUtc(to) != File.GetLastWriteTimeUtc(dll)) { File.Copy(dll, to, true); }
            }
            Chainloader.Start();
            BootWorld(dedicated);
        }

        // As the game does: the menu scene, then the world with its registries, then the local player (none on a dedicated server).
        public static void BootWorld(bool dedicated = false)
        {
            SceneManager.LoadScene("start");
            new GameObject("FejdStartup").AddComponent<FejdStartup>();
            StubEngine.Run(1f);
            SceneManager.LoadScene("main");
            var main = new GameObject("_GameMain");
            main.AddComponent<ZNet>().m_dedicated = dedicated;
            main.AddComponent<ZoneSystem>();
            main.AddComponent<ZNetScene>();
            main.AddComponent<ObjectDB>();
            main.AddComponent<EnvMan>();
            main.AddComponent<MessageHud>();
            main.AddComponent<RandEventSystem>();
            main.AddComponent<Minimap>();
            main.AddComponent<Pathfinding>();
            main.AddComponent<global::Console>();
            if (!dedicated) { new GameObject("Main Camera").AddComponent<GameCamera>().gameObject.AddComponent<CameraEffects>(); }
            if (!dedicated) { main.AddComponent<Hud>(); main.AddComponent<InventoryGui>(); main.AddComponent<EnemyHud>(); main.AddComponent<MusicMan>(); }
            main.AddComponent<Game>();
            StubEngine.Run(1f);
        }
    }
}
