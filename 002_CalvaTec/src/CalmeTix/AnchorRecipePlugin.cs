using System.Diagnostics;
using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace CalmeTix
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("balrond.astafaraios.BalrondShipyard", BepInDependency.DependencyFlags.SoftDependency)]
    public class AnchorRecipePlugin : BaseUnityPlugin
    {
        public const string GUID = "zalnenex.anchorrecipe";
        public const string NAME = "Anchor Balance";
        public const string VERSION = "1.2.1";
        public const string ShipyardGUID = "balrond.astafaraios.BalrondShipyard";

        internal static BepInEx.Logging.ManualLogSource Log;

        void Awake()
        {
            var _su = Stopwatch.StartNew();
            try { AwakeBody(); } finally { base.Logger.LogInfo("start-up took " + _su.ElapsedMilliseconds + " ms"); }
        }

        void AwakeBody()
        {
            Log = Logger;
            if (PrireTo.Kill.Off(GUID, Logger)) { enabled = false; return; }
            var harmony = new Harmony(GUID);
            var report = new PrireTo.HookReport(Logger, NAME);
            report.Patch(harmony, typeof(AnchorRecipePatch));
            report.Patch(harmony, typeof(AnchorAfterShipyardSync));
            report.Summary();
            Log.LogInfo(NAME + " " + VERSION + " loaded.");
        }
    }

    /// <summary>
    /// Applies the anchor recipe again after the shipyard mod has applied its synchronized
    /// configuration. Skipped when that mod is not installed.
    /// </summary>
    [HarmonyPatch]
    static class AnchorAfterShipyardSync
    {
        static MethodBase s_target;
        /// <summary>
        /// Returning false skips this patch, so the add-on works without the shipyard mod.
        /// </summary>
        static bool Prepare()
        {
            var launch = AccessTools.TypeByName("BalrondShipyard.Launch");
            s_target = launch != null ? AccessTools.Method(launch, "ApplySynchronizedConfiguration") : null;
            return s_target != null;
        }
        static MethodBase TargetMethod() { return s_target; }
        /// <summary>
        /// Runs after the shipyard has written its synced values, so the anchor recipe set here is
        /// the one that stays.
        /// </summary>
        static void Postfix() { AnchorRecipePatch.Apply(ObjectDB.instance); }
    }
}
