// Stand-in for the Custom Raids mod: its plugin and the loader that reads its raid files and reloads them when they change.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;

namespace Valheim.CustomRaids
{
    [BepInPlugin("asharppen.valheim.custom_raids", "Custom Raids", "1.8.2")]
    public partial class CustomRaidPlugin : BaseUnityPlugin
    {
        // The raid files are read once every plugin has woken.
        private void Start() { Configuration.ConfigurationManager.LoadRaidConfigurations(); }
    }
}

namespace Valheim.CustomRaids.Configuration
{
    public static partial class ConfigurationManager
    {
        public static readonly List<ConfigFile> RaidFiles = new List<ConfigFile>();
        public static int Reloads;

        // Each raid file is read and watched: a changed setting reloads the raids.
        public static void LoadRaidConfigurations()
        {
            RaidFiles.Clear();
            var file = new ConfigFile(Path.Combine(Paths.ConfigPath, "custom_raids.raids.cfg"), true);
            file.Bind("Raid.Wolves", "Enabled", true, "The raid may start.");
            file.Bind("Raid.Wolves", "Duration", 90f, "Seconds the raid lasts.");
            file.SettingChanged += (s, e) => Reloads++;
            RaidFiles.Add(file);
        }
    }
}
