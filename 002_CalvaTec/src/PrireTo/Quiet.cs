using System;
using System.Collections.Generic;
using HarmonyLib;

namespace PrireTo
{
    /// Last-resort failure logging: each call site is reported once, and logging itself never throws.
    internal static class Quiet
    {
        // One warning per call-site over the session - a recurring failure fills the log otherwise.
        private static readonly HashSet<string> s_seen = new HashSet<string>();

        internal static void Once(string where, Exception e)
        {
            try
            {
                // The lock lets callers on several threads record a site safely; a site already
                // reported is skipped before any logging.
                lock (s_seen) { if (!s_seen.Add(where)) return; }
                // The log source is made on first use, so this works before the plugin's own
                // logger exists.
                if (s_log == null) s_log = BepInEx.Logging.Logger.CreateLogSource("QuanoVel");
                Exception ex = e != null && e.InnerException != null ? e.InnerException : e;
                // A missing exception is shown as "?".
                s_log.LogWarning(where + " failed (first time; later failures here are not logged): " + (ex != null ? ex.GetType().Name + ": " + ex.Message : "?"));
            }
            catch (Exception) { }
        }

        private static BepInEx.Logging.ManualLogSource s_log;
    }
}
