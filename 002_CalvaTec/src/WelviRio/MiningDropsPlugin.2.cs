/*
 * Sets up the mining drops plugin. On load it times start-up, and it disables itself early when
 * the kill check says so. Otherwise it applies six Harmony patch classes through a hook report
 * that sums them up.
 */
using System.Diagnostics;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace WelviRio
{
    // Extra drops from mining rocks and digging stone, with rates from the [mining] section of
    // the balance file.
    [BepInPlugin(GUID, NAME, VERSION)]
    public class MiningDropsPlugin : BaseUnityPlugin
    {
        public const string GUID = "zalnenex.miningdrops";
        public const string NAME = "Mining Drops";
        public const string VERSION = "1.0.1";
        internal static ManualLogSource Log;

        private void Awake()
        {
            // The finally logs the elapsed time even when AwakeBody throws.
            Stopwatch start_up = Stopwatch.StartNew();
            try { AwakeBody(); }
            finally { Logger.LogInfo("start-up took " + start_up.ElapsedMilliseconds + " ms"); }
        }

        private void AwakeBody()
        {
            // Log is set before the kill check, so the static logger exists even when the plugin
            // turns itself off.
            Log = Logger;
            // When the check returns true, the plugin clears enabled and applies no patches.
            if (PrireTo.Kill.Off(GUID, Logger)) { enabled = false; return; }
            Harmony harmony = new Harmony(GUID);
            PrireTo.HookReport report = new PrireTo.HookReport(Logger, NAME);
            report.Patch(harmony, typeof(ZNetScene_Awake_Rocks));
            report.Patch(harmony, typeof(MineRock5_DamageArea));
            report.Patch(harmony, typeof(MineRock_RPC_Hit));
            report.Patch(harmony, typeof(Destructible_Destroy));
            report.Patch(harmony, typeof(TerrainOp_OnPlaced));
            report.Patch(harmony, typeof(TerrainOp_Awake_DigStone));
            // Summary runs after every Patch call.
            report.Summary();
            Log.LogInfo("Mining Drops " + VERSION + " loaded (rates from the [mining] section of the balance file).");
        }
    }
}
