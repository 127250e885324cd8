/*
 * After a transfer in a display-stand mod finishes successfully, the stand is re-read and the
 * bridge's stored baseline string is replaced with its current contents. Prepare looks up the
 * types and members by name, caches them in static fields, and hands the target to Harmony through
 * TargetMethod. If any member is missing, Prepare logs a warning and returns false, which leaves
 * the patch out and keeps Ready false. Rebased counts the baselines replaced.
 */
using System;
using System.Reflection;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using PrireTo;

namespace CalvaTec
{
    [HarmonyPatch]
    internal static class RunicTransfer_Finish_Rebaseline
    {
        private static MethodBase s_target;
        private static FieldInfo s_bridge, s_baseline;
        private static MethodInfo s_read, s_contents;

        /// <summary>
        /// Read on every postfix call, so changing the flag takes effect without re-patching; it
        /// defaults to true.
        /// </summary>
        internal static bool On { get { return BalanceExtra.Flag("armorstand", "multi_item_fix", true); } }

        internal static int Rebased;
        /// <summary>
        /// True only when Prepare found every member and stored the target.
        /// </summary>
        internal static bool Ready { get { return s_target != null; } }

        private static bool Prepare()
        {
            Type bridgeType = AccessTools.TypeByName("RunicDisplayStands.ContainerBridge");
            Type transfer = bridgeType == null ? null : AccessTools.Inner(bridgeType, "Transfer");
            if (transfer == null) return false;

            MethodBase m = AccessTools.Method(transfer, "Finish", new Type[] { typeof(bool) });
            s_bridge = AccessTools.Field(transfer, "_bridge");
            s_baseline = AccessTools.Field(bridgeType, "_baseline");
            s_read = AccessTools.Method(bridgeType, "ReadStand");
            s_contents = AccessTools.Method(bridgeType, "StandContents");

            // The return type is checked because the postfix reads __result as a bool.
            if (m == null || s_bridge == null || s_baseline == null || s_read == null || s_contents == null
                || ((MethodInfo)m).ReturnType != typeof(bool))
            {
                QualityOfLifePlugin.Log.LogWarning("Runic Display Stands changed: the open-window multi-item fix is off "
                    + "(Transfer.Finish / _baseline / ReadStand / StandContents not found).");
                return false;
            }
            s_target = m;
            return true;
        }

        private static MethodBase TargetMethod() { return s_target; }

        private static void Postfix(object __instance, bool __result)
        {
            // A failed transfer, or the flag being off, leaves the stored baseline untouched.
            if (!__result || !On) return;

            try
            {
                object bridge = s_bridge.GetValue(__instance);
                if (bridge == null) return;
                // The value from ReadStand goes straight into StandContents; a result that is null
                // or not a string stops here without writing anything.
                object stand = s_read.Invoke(bridge, null);
                string fresh = s_contents.Invoke(bridge, new object[] { stand }) as string;
                if (fresh == null) return;
                s_baseline.SetValue(bridge, fresh);
                Rebased++;
            }
            catch (Exception ex)
            {
                Quiet.Once("RunicStandMulti: re-read the stand after a transfer", ex);
            }
        }
    }
}
