/*
 * Reads one config file once, on the first query, into a case-insensitive set of plugin GUIDs or
 * patch class names, then answers membership queries from it. IsOff only answers, while Off also
 * logs a warning whenever the name is listed. The set is never reset, so edits to the file only
 * count at the next start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;

namespace PrireTo
{
    /// Switches plugins or patch classes off from the host's file QuanoVel.disable.txt - ONE
    /// file in BepInEx/config, one line per plugin or per patch class, # = comment.
    /// <summary>Patch classes switched off by that file.</summary>
    internal static class Kill
    {
        private static HashSet<string> s_off;

        internal static bool IsOff(string guid)
        {
            // The first call of either method triggers the load.
            if (s_off == null) Load();
            return s_off.Contains(guid);
        }

        internal static bool Off(string guid, ManualLogSource log)
        {
            if (s_off == null) Load();
            // Off logs on every call that finds the name, not just the first.
            if (!s_off.Contains(guid)) return false;
            log.LogWarning(guid + " is switched OFF by QuanoVel.disable.txt (troubleshooting).");
            return true;
        }

        private static void Load()
        {
            if (s_off != null) return;
            // The set is created before reading, so a missing or unreadable file leaves it empty
            // (nothing switched off), and after a failed read Load still returns at once.
            s_off = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string f = Path.Combine(Paths.ConfigPath, "QuanoVel.disable.txt");
                if (!File.Exists(f)) return;
                foreach (string ln in File.ReadAllLines(f))
                {
                    string t = ln.Trim();
                    // Lines are trimmed, so indented names still match; blank lines and lines
                    // starting with # are skipped, and duplicates collapse.
                    if (t.Length > 0 && !t.StartsWith("#")) s_off.Add(t);
                }
            }
            catch (Exception e) { Quiet.Once("Balance: Kill.Off", e); }
        }
    }
}
