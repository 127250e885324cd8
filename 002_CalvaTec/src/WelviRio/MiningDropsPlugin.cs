/*
 * Registers the mining drop hooks at start-up. Unless Kill.Off reports the plugin switched off, it
 * applies each patch class through a HookReport and logs a summary. The start-up time is logged
 * even if patching throws.
 */
using System;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using BepInEx.Logging;
using PrireTo;

namespace WelviRio
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class MiningDropsPlugin : BaseUnityPlugin
    {
        public const string GUID = "zalnenex.miningdrops";
        public const string NAME = "Mining Drops";
        public const string VERSION = "1.0.1";

        internal static BepInEx.Logging.ManualLogSource Log;

        void Awake()
        {
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            try { AwakeBody(); }
            finally { Logger.LogInfo("start-up took " + sw.ElapsedMilliseconds + " ms"); }
        }

        void AwakeBody()
        {
            Log = Logger;
            if (Kill.Off(GUID, Logger))
            {
                enabled = false;
                return;
            }

            Harmony harmony = new Harmony(GUID);
            HookReport report = new HookReport(Logger, NAME);
            report.Patch(harmony, typeof(ZNetScene_Awake_Rocks));
            report.Patch(harmony, typeof(MineRock5_DamageArea));
            report.Patch(harmony, typeof(MineRock5_UpdateSupport));
            report.Patch(harmony, typeof(MineRock_RPC_Hit));
            report.Patch(harmony, typeof(Destructible_Destroy));
            report.Patch(harmony, typeof(TerrainOp_OnPlaced));
            report.Patch(harmony, typeof(TerrainOp_Awake_DigStone));
            // For these two classes, an exception thrown out of report.Patch is caught and handed
            // to report.Failed, so start-up carries on to the summary.
            Type[] mercyOnly = { typeof(MineRock5_RPC_Damage_Buried), typeof(MineRock5_Awake_Buried) };
            foreach (Type t in mercyOnly)
            {
                try { report.Patch(harmony, t); }
                catch (Exception e) { report.Failed(t, e); }
            }
            report.Summary();

            Log.LogInfo(NAME + " " + VERSION + " loaded (rates from the [mining] section of the balance file).");
        }
    }
}
