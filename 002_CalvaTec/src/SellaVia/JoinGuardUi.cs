using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace SellaVia
{
    // Shows the join guard's recorded refusal on the connect error panel. When the connection
    // failed with a version error and a refusal is pending, the error label's text is replaced
    // with it and the pending refusal is cleared.
    [HarmonyPatch]
    internal static class JoinGuardUi
    {
        /// <summary>
        /// The error panel method is looked up by name, so a game build without it yields null
        /// rather than a compile error.
        /// </summary>
        private static MethodBase Target()
        {
            return AccessTools.Method(typeof(FejdStartup), "ShowConnectError");
        }

        /// <summary>
        /// Skips the whole patch when the target method is absent, instead of letting Harmony fail
        /// on a null target.
        /// </summary>
        [HarmonyPrepare]
        private static bool Prepare() { return Target() != null; }

        [HarmonyTargetMethod]
        private static MethodBase TargetMethod() { return Target(); }

        [HarmonyPostfix]
        private static void Postfix(FejdStartup __instance)
        {
            try
            {
                string text = JoinGuard.PendingRefusal;
                if (string.IsNullOrEmpty(text)) return;
                // Only a version error gets the refusal text; any other failure keeps the game's
                // own message and leaves the refusal pending.
                if (ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.ErrorVersion) return;

                FieldInfo field = AccessTools.Field(typeof(FejdStartup), "m_connectionFailedError");
                object label = field == null ? null : field.GetValue(__instance);
                if (label == null) return;

                PropertyInfo text_property = label.GetType().GetProperty("text");
                if (text_property == null) return;

                text_property.SetValue(label, text, null);
                // Cleared only after the label is set, so a failed lookup leaves the refusal for
                // the next error panel.
                JoinGuard.PendingRefusal = null;
            }
            catch (Exception e)
            {
                // A failure here only logs, so the error panel still shows with its default text.
                VersionCheckPlugin.Log.LogWarning("Join guard message not shown: " + e.Message);
            }
        }
    }
}
