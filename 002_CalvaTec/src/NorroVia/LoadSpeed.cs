/*
 * Keeps config change handling quiet while Custom Raids reads its raid files, and does nothing
 * when that mod is absent. The plugin's Awake patches LoadRaidConfigurations, found by name, so
 * that a per-thread Loading flag is set around it and the load time is logged. While the flag is
 * set, ConfigFile's setting-changed notification is skipped, and new SettingChanged subscriptions
 * on config files whose path names custom_raids are dropped. Both config patches return Found from
 * Prepare, so neither is applied when Custom Raids isn't found.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using PrireTo;

namespace NorroVia
{
[BepInDependency("asharppen.valheim.custom_raids", BepInDependency.DependencyFlags.SoftDependency)]
[BepInPlugin(GUID, NAME, VERSION)]
public class LoadSpeedPlugin : BaseUnityPlugin
{
    public const string GUID = "zalnenex.loadspeed";
    public const string NAME = "Load Speed";
    public const string VERSION = "1.1.0";
    internal const string CustomRaidsGUID = "asharppen.valheim.custom_raids";
    internal static BepInEx.Logging.ManualLogSource Log;

    void Awake()
    {
        var stopwatch = Stopwatch.StartNew();
        // The finally logs the elapsed time even when AwakeBody throws or returns early.
        try { AwakeBody(); }
        finally { Logger.LogInfo("start-up took " + stopwatch.ElapsedMilliseconds + " ms"); }
    }

    void AwakeBody()
    {
        Log = Logger;
        // When Kill.Off returns true, the plugin disables itself before any patch is applied.
        if (Kill.Off(GUID, Logger)) { enabled = false; return; }
        var harmony = new Harmony(GUID);
        var report = new HookReport(Logger, NAME);
        // This must be patched before the two config patches. Their Prepare reads Found, and only
        // this patch's Prepare sets it.
        report.Patch(harmony, typeof(CustomRaids_LoadRaids_Fast));
        report.Patch(harmony, typeof(ConfigFile_OnSettingChanged_Quiet));
        report.Patch(harmony, typeof(ConfigFile_AddSettingChanged_Quiet));
        OdinArchitect_ConfigSaves.Arm(harmony);
        report.Summary();
        Log.LogInfo(NAME + " " + VERSION + " loaded" +
            (CustomRaids_LoadRaids_Fast.Found ? " (fast Custom Raids file loading)." :
                " - Custom Raids not found, nothing to do."));
    }
}

// Marks Custom Raids' LoadRaidConfigurations as running, so the config-change
// patches below stay quiet while it reads its files, and logs how long it took.
// The mod's type is looked up by name under both known namespaces; nothing is
// patched when it isn't found.
[HarmonyPatch]
static class CustomRaids_LoadRaids_Fast
{
    /// <summary>
    /// Because the flag is ThreadStatic, only the thread running LoadRaidConfigurations sees true,
    /// and config events on other threads go through.
    /// </summary>
    [ThreadStatic] internal static bool Loading;
    internal static bool Found;
    static MethodBase s_target;
    static Stopwatch s_watch;

    static bool Prepare()
    {
        var t = AccessTools.TypeByName("Valheim.CustomRaids.Configuration.ConfigurationManager") ??
            AccessTools.TypeByName("Valheim.CustomRaids.Core.Configuration.ConfigurationManager");
        s_target = t != null ? AccessTools.Method(t, "LoadRaidConfigurations") : null;
        return (Found = s_target != null);
    }
    static MethodBase TargetMethod() => s_target;
    static void Prefix() { Loading = true; s_watch = Stopwatch.StartNew(); }
    /// <summary>
    /// A Harmony finalizer runs whether the original returns or throws, so Loading cannot stay true
    /// after a failed load.
    /// </summary>
    static void Finalizer()
    {
        Loading = false;
        if (s_watch != null)
        {
            LoadSpeedPlugin.Log.LogInfo("Custom Raids raid files read in " +
                s_watch.Elapsed.TotalSeconds.ToString("0.00") + " s.");
            s_watch = null;
        }
    }
}

// Skips the config file's setting-changed notification while the raid files load.
[HarmonyPatch(typeof(BepInEx.Configuration.ConfigFile), "OnSettingChanged")]
static class ConfigFile_OnSettingChanged_Quiet
{
    static bool Prepare() => CustomRaids_LoadRaids_Fast.Found;
    /// <summary>
    /// Returning false skips the original, so no setting-changed notification is raised for any
    /// config file during the load.
    /// </summary>
    static bool Prefix() => !CustomRaids_LoadRaids_Fast.Loading;
}

// While the raid files load, new SettingChanged subscriptions on Custom Raids'
// own config files are skipped.
[HarmonyPatch]
static class ConfigFile_AddSettingChanged_Quiet
{
    static MethodBase s_target;
    static bool Prepare()
    {
        var ev = CustomRaids_LoadRaids_Fast.Found
            ? typeof(BepInEx.Configuration.ConfigFile).GetEvent("SettingChanged") : null;
        s_target = ev != null ? ev.GetAddMethod(true) : null;
        return s_target != null;
    }
    static MethodBase TargetMethod() => s_target;
    static bool Prefix(BepInEx.Configuration.ConfigFile __instance)
    {
        if (!CustomRaids_LoadRaids_Fast.Loading) return true;
        try
        {
            var p = __instance?.ConfigFilePath;
            // The match ignores case, so a path containing "Custom_Raids" also counts. A skipped
            // subscription never attaches its handler, which has effect beyond the load itself.
            if (p != null && p.IndexOf("custom_raids", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;
        }
        catch (Exception ex) { Quiet.Once("LoadSpeed: ConfigFile_AddSettingChanged_Quiet.Prefix", ex); }
        // A null path, or an exception caught above, ends up here and lets the subscription go
        // ahead.
        return true;
    }
}
}
