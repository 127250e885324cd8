using System;
using System.Diagnostics;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using PrireTo;
using HarmonyLib;

namespace PrideLor
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class ModSettingsPlugin : BaseUnityPlugin
    {
        public const string GUID = "zalnenex.modsettings";
        public const string NAME = "Mod Settings";
        public const string VERSION = "1.0.0";

        internal static ManualLogSource Log;
        internal static bool Active;

        private void Awake()
        {
            Stopwatch sw = Stopwatch.StartNew();
            try { AwakeBody(); }
            finally { Logger.LogInfo("start-up took " + sw.ElapsedMilliseconds + " ms"); }
        }

        private void AwakeBody()
        {
            Log = Logger;
            if (Kill.Off(GUID, Logger)) { enabled = false; return; }
            Active = true;

            // The settings are applied from the ZNetScene.Awake postfix below.
            HookReport hooks = new HookReport(Logger, NAME);
            hooks.Patch(new Harmony(GUID), typeof(ZNetScene_Awake_ModSettings));
            hooks.Summary();
            Log.LogInfo(NAME + " " + VERSION + " loaded (other mods' settings from " +
                        "[mod_settings] in the balance file).");
        }
    }

    // Applies the [mod_settings] entries of the balance file: plugin GUID, section, key, value.
    internal static class ModSettingsApply
    {
        private static readonly System.Collections.Generic.HashSet<string> s_warned =
            new System.Collections.Generic.HashSet<string>();

        // The mods whose settings this tool may change. A GUID not on this list, or not among the loaded
        // plugins, is skipped and reported. Every GUID is the mod's own [BepInPlugin] identifier.
        // TO ALLOW A NEW MOD, add its GUID as an entry below.
        internal static readonly System.Collections.Generic.HashSet<string> Allowed =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            {
                "xeio.MassFarming",
                "ishid4.mods.betterarchery",
                "cjayride.persistentraids",
                "odinplus.plugins.odinskingdom",
                "gravebear.odinsfoodbarrels",
                "balrond.astafaraios.BalrondShipyard",
                "shudnal.ExtraSlots",
                "ZenDragon.ZenUI",
                "ZenDragon.Zen.ModLib",
                "goldenrevolver.quick_stack_store",
                "Searica.Valheim.TerrainTools",
            };

        internal static void Apply(Balance b)
        {
            if (!ModSettingsPlugin.Active || b == null || b.ModSettings.Count == 0) return;
            int changed = 0, same = 0, bad = 0;
            System.Collections.Generic.List<ConfigFile> saveThese = new System.Collections.Generic.List<ConfigFile>();
            foreach (string[] e in b.ModSettings)
            {
                if (!Allowed.Contains(e[0]))
                {
                    bad++;
                    Warn(e[0] + " is not on the Mod Settings allow-list - skipped " + e[1] + " / " + e[2] + ".");
                    continue;
                }
                PluginInfo pi;
                if (!Chainloader.PluginInfos.TryGetValue(e[0], out pi) || pi == null || pi.Instance == null)
                {
                    bad++;
                    Warn("mod " + e[0] + " is not installed - skipped " + e[1] + " / " + e[2] + ".");
                    continue;
                }
                try
                {
                    ConfigFile cfg = pi.Instance.Config;
                    ConfigDefinition def = new ConfigDefinition(e[1], e[2]);
                    if (cfg == null || !cfg.ContainsKey(def))
                    {
                        bad++;
                        Warn(e[0] + " has no setting [" + e[1] + "] " + e[2] + " - skipped.");
                        continue;
                    }
                    ConfigEntryBase entry = cfg[def];
                    string before = entry.GetSerializedValue();
                    // set without saving; files that save on every set are saved ONCE below
                    bool wasSave = cfg.SaveOnConfigSet;
                    cfg.SaveOnConfigSet = false;
                    try { entry.SetSerializedValue(e[3]); }
                    finally { cfg.SaveOnConfigSet = wasSave; }
                    if (entry.GetSerializedValue() != before)
                    {
                        changed++;
                        if (wasSave && !saveThese.Contains(cfg)) saveThese.Add(cfg);
                    }
                    else same++;
                }
                catch (Exception ex) { bad++; Warn("could not set " + e[0] + " [" + e[1] + "] " + e[2] + ": " + ex.Message); }
            }
            foreach (ConfigFile cfg in saveThese)
                try { cfg.Save(); }
                catch (Exception ex) { Warn("could not save " + cfg.ConfigFilePath + ": " + ex.Message); }
            ModSettingsPlugin.Log.LogInfo("Mod settings from " + b.Source + ": " + changed + " changed, " + same + " already matched" +
                                    (bad > 0 ? ", " + bad + " skipped" : "") + ".");
        }

        private static void Warn(string msg)
        {
            if (s_warned.Add(msg)) ModSettingsPlugin.Log.LogWarning(msg);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_ModSettings
    {
        private static void Postfix()
        {
            try { ModSettingsApply.Apply(Balance.Current); }
            catch (Exception ex) { ModSettingsPlugin.Log.LogWarning("Mod settings could not be applied: " + ex.Message); }
        }
    }
}
