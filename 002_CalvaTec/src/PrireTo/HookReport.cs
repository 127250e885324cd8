using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace PrireTo
{
    /// Patch-count reporter: attaches the patches itself instead of PatchAll, so per class we can tell
    /// "attached N hooks" from "Prepare() declined so nothing patched". The startup log says which
    /// classes patched nothing, and one summary line shows every class's patch count at a glance.
    internal sealed class HookReport
    {
        private readonly ManualLogSource m_log;
        private readonly string m_plugin;
        internal int Classes, Hooks;
        private readonly List<string> m_empty = new List<string>();
        private readonly List<string> m_failed = new List<string>();

        internal HookReport(ManualLogSource log, string plugin) { m_log = log; m_plugin = plugin; }

        /// Attach one patch class, report whether it attached anything; returns its hook count.
        internal int Patch(Harmony h, Type patch)
        {
            Classes++;
            // Patching goes through the class processor so the number of hooked methods for each
            // class can be counted; a null result counts as 0.
            List<MethodInfo> got = h.CreateClassProcessor(patch).Patch();
            int n = got != null ? got.Count : 0;
            if (n == 0)
            {
                m_empty.Add(patch.Name);
                // This only checks whether a Prepare method exists, not what it returned, so the
                // wording only suggests why nothing was patched.
                bool declined = AccessTools.DeclaredMethod(patch, "Prepare") != null;
                m_log.LogWarning(patch.Name + " patched NOTHING - that part of " + m_plugin + " is inactive" +
                    (declined ? " (its Prepare() declined: the mod or game method it hooks is missing or changed)." : "."));
            }
            Hooks += n;
            return n;
        }

        internal void Failed(Type patch, Exception ex)
        {
            m_failed.Add(patch.Name);
            // When there is an inner exception, its message is logged, since it usually carries
            // the real cause.
            m_log.LogWarning("Feature patch " + patch.Name + " skipped: " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
        }

        internal int Empty { get { return m_empty.Count; } }

        internal void Summary()
        {
            string line = m_plugin + ": " + Classes + " patch classes, " + Hooks + " hooks attached, " +
                m_empty.Count + " patched nothing" + (m_empty.Count > 0 ? " (" + string.Join(", ", m_empty.ToArray()) + ")" : "") +
                (m_failed.Count > 0 ? ", " + m_failed.Count + " failed (" + string.Join(", ", m_failed.ToArray()) + ")" : "");
            // If any class patched nothing or failed, the summary is a warning so it stands out;
            // otherwise it is info.
            if (m_empty.Count > 0 || m_failed.Count > 0) m_log.LogWarning(line);
            else m_log.LogInfo(line);
        }
    }
}
