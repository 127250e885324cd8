/*
 * Entry point of the plugin. Awake times start-up while AwakeBody checks a kill switch, binds the
 * two dig-floor cue settings into DigFloor, creates one Harmony instance and hands each patch
 * class to HookReport, logging the time each step took. Log is set first so that DigFloor's
 * warnings have a logger to write through.
 */
using System;
using System.Diagnostics;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using PrireTo;

namespace AlbeVik
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("Searica.Valheim.TerrainTools", BepInDependency.DependencyFlags.SoftDependency)]
    public class TerrainHealthPlugin : BaseUnityPlugin
    {
        public const string GUID = "zalnenex.terrainhealth";
        public const string NAME = "Terrain Health";
        public const string VERSION = "1.0.8";
        internal static ManualLogSource Log;

        void Awake()
        {
            // The finally block logs even when AwakeBody throws. The gen-0 count is read before
            // the body runs so the log shows only the collections during start-up, and the heap
            // figure is whole MB, e.g. 52428800 bytes gives 50.
            Stopwatch sw = Stopwatch.StartNew();
            int gc0 = GC.CollectionCount(0);
            try
            {
                AwakeBody();
            }
            finally
            {
                Logger.LogInfo("start-up took " + sw.ElapsedMilliseconds + " ms (garbage collections during it: "
                    + (GC.CollectionCount(0) - gc0) + ", managed heap " + (GC.GetTotalMemory(false) / 1048576L) + " MB)");
            }
        }

        void AwakeBody()
        {
            Stopwatch sw = Stopwatch.StartNew();
            var t = new StringBuilder();
            Log = Logger;
            // When the switch is off, the component disables itself before any setting is bound or
            // patch applied, so DigFloor.SoundOn and TintOn stay null.
            if (PrireTo.Kill.Off(GUID, Logger)) { enabled = false; return; }
            t.Append("switch check ").Append(sw.ElapsedMilliseconds).Append(" ms; ");
            // Resetting and restarting the stopwatch makes each logged figure cover only its own
            // step.
            sw.Reset(); sw.Start();
            DigFloor.SoundOn = Config.Bind("DigFloor", "thud_sound", true,
                "Play a dull thud (local only, no message) when a pickaxe swing hits ground already at the dig-depth floor.");
            t.Append("setting 1 ").Append(sw.ElapsedMilliseconds).Append(" ms; ");
            sw.Reset(); sw.Start();
            DigFloor.TintOn = Config.Bind("DigFloor", "stone_tint", true,
                "Paint a small faint patch of stone ground where a pickaxe swing hits ground already at the dig-depth floor.");
            t.Append("setting 2 ").Append(sw.ElapsedMilliseconds).Append(" ms; ");
            sw.Reset(); sw.Start();
            var h = new Harmony(GUID);
            t.Append("patcher ").Append(sw.ElapsedMilliseconds).Append(" ms");
            Log.LogInfo("start-up before hooks: " + t);
            // These classes are patched in this order, one Patch call each, and the summary
            // follows only after all of them.
            Type[] kinds = { typeof(Attack_SpawnOnHitTerrain_Dig), typeof(TerrainComp_DigDepth), typeof(TerrainComp_ApplyOperation_Remote), typeof(TerrainComp_Awake_RemoteOp), typeof(AtmClaimGuard), typeof(AtmModifierGuard), typeof(TerrainOp_Awake_SeamFix), typeof(Heightmap_FindHeightmap_SeamFix), typeof(TerrainComp_RPC_ApplyOperation_SeamFix) };
            var eacho = new StringBuilder();
            HookReport hr = new HookReport(Logger, NAME);
            foreach (Type k in kinds)
            {
                Stopwatch one = Stopwatch.StartNew();
                hr.Patch(h, k);
                eacho.Append(k.Name).Append(' ').Append(one.ElapsedMilliseconds).Append(" ms; ");
            }
            Log.LogInfo("start-up steps: " + eacho);
            hr.Summary();
            Log.LogInfo(NAME + " " + VERSION + " loaded (ground health from the [terrain] section of the balance file; dig floor cue; bedrock depth).");
        }
    }
}
