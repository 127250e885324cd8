using System;
using System.Diagnostics;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace NorroVia
{
    // OdinArchitect saves its config file again and again while its Awake runs. While that Awake runs,
    // ConfigFile.Save is skipped for the plugin's own config file and the skipped saves are counted; once
    // Awake returns or throws, the file is saved once if any save was skipped, and the Save patch is removed.
    //
    // Armed only when OdinArchitect is not loaded before Load Speed.
    internal static class OdinArchitect_ConfigSaves
    {
        private const string TypeName = "OdinArchitect.OdinArchitect";

        private static Harmony s_h;
        private static bool s_armed, s_patched;
        private static ConfigFile s_quiet;
        private static int s_skipped;
        private static Stopwatch s_watch;
        private static MethodInfo s_save, s_savePrefix;

        internal static void Arm(Harmony h)
        {
            try
            {
                s_h = h;
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    if (FindType(a) != null)
                    {
                        LoadSpeedPlugin.Log.LogInfo("OdinArchitect loaded before Load Speed - config save fix not applied.");
                        return;
                    }
                s_armed = true;
                AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
            }
            catch (Exception e) { LoadSpeedPlugin.Log.LogWarning("OdinArchitect config save fix not armed: " + e.Message); }
        }

        private static Type FindType(Assembly a)
        {
            try { return a.GetType(TypeName, false); } catch (Exception) { return null; }
        }

        private static void OnAssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            if (!s_armed) return;
            Type t = FindType(args.LoadedAssembly);
            if (t == null) return;
            s_armed = false;
            AppDomain.CurrentDomain.AssemblyLoad -= OnAssemblyLoad;
            try
            {
                MethodInfo awake = AccessTools.Method(t, "Awake");
                s_save = AccessTools.Method(typeof(ConfigFile), "Save");
                s_savePrefix = AccessTools.Method(typeof(OdinArchitect_ConfigSaves), "SavePrefix");
                if (awake == null || s_save == null || s_savePrefix == null)
                {
                    LoadSpeedPlugin.Log.LogWarning("OdinArchitect config save fix: Awake or ConfigFile.Save not found - not applied.");
                    return;
                }
                s_h.Patch(s_save, prefix: new HarmonyMethod(s_savePrefix));
                s_h.Patch(awake, prefix: new HarmonyMethod(AccessTools.Method(typeof(OdinArchitect_ConfigSaves), "AwakePrefix")),
                                 finalizer: new HarmonyMethod(AccessTools.Method(typeof(OdinArchitect_ConfigSaves), "AwakeFinalizer")));
                s_patched = true;
            }
            catch (Exception e)
            {
                LoadSpeedPlugin.Log.LogWarning("OdinArchitect config save fix not applied: " + e.Message);
                Unpatch();
            }
        }

        // ---- per-Awake bracket ----
        private static void AwakePrefix(BaseUnityPlugin __instance)
        {
            if (!s_patched || __instance == null) return;
            s_skipped = 0;
            s_watch = Stopwatch.StartNew();
            s_quiet = __instance.Config;
        }

        private static void AwakeFinalizer()
        {
            ConfigFile q = s_quiet;
            s_quiet = null;
            if (q == null) return;   // the prefix did not run for this Awake
            long headMs = s_watch != null ? s_watch.ElapsedMilliseconds : 0;
            Stopwatch fs = Stopwatch.StartNew();
            string how = s_skipped > 0 ? "saved once" : "nothing to save";
            try { if (s_skipped > 0) q.Save(); }
            catch (Exception e) { how = "final save FAILED: " + e.Message; }
            LoadSpeedPlugin.Log.LogInfo("OdinArchitect config saves suppressed: " + s_skipped
                + " (its start-up took " + headMs + " ms; " + how + " in " + fs.ElapsedMilliseconds + " ms).");
            s_watch = null;
            Unpatch();
        }

        // Only saves of the plugin's own config file are suppressed; every other ConfigFile saves as usual.
        private static bool SavePrefix(ConfigFile __instance)
        {
            if (s_quiet == null || !ReferenceEquals(__instance, s_quiet)) return true;
            s_skipped++;
            return false;
        }

        private static void Unpatch()
        {
            try { if (s_h != null && s_save != null && s_savePrefix != null) s_h.Unpatch(s_save, s_savePrefix); }
            catch (Exception e) { PrireTo.Quiet.Once("LoadSpeed: OdinArchitect_ConfigSaves.Unpatch", e); }
        }
    }
}
