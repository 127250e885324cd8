using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PrireTo
{
    // =====================================================================
    // Server-owned balance. In multiplayer ONLY the server copy counts:
    // players receive it when they join. Change numbers on the server,
    // restart the server, done, no pack update needed.
    // =====================================================================
    internal partial class Balance
    {
        // File text with its "[section]" blocks added for any sections (from the
        // built-in defaults) the server file is missing; the built-in default is used for those.
        internal static string WithMissingSections(string text, out List<string> added)
        {
            added = new List<string>();
            // Section names match case-insensitively, so "[Foo]" in the file counts as having
            // "[foo]" from the defaults.
            HashSet<string> have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string l in (text ?? "").Split('\n'))
            {
                string t = l;
                // Text after '#' is dropped first, so a header followed by a comment still counts
                // as present.
                int h = t.IndexOf('#');
                if (h >= 0) t = t.Substring(0, h);
                t = t.Trim();
                if (t.StartsWith("[") && t.EndsWith("]"))
                    have.Add(t.Substring(1, t.Length - 2).Trim());
            }
            StringBuilder extra = new StringBuilder();
            string cur = null;
            foreach (string l in CfgTemplate.Body.Split('\n'))
            {
                string t = l.Trim();
                if (t.StartsWith("[") && t.EndsWith("]"))
                    cur = t.Substring(1, t.Length - 2).Trim();
                // cur stays null until the first default header, so default lines above it are
                // never copied.
                if (cur != null && !have.Contains(cur) && !OptInSections.Contains(cur))
                {
                    if (t.StartsWith("[")) added.Add(cur);
                    if (!IsOptInLine(cur, t)) extra.Append(l).Append('\n');  // opt-in lines are never merged in
                }
            }
            // With nothing added the input is returned unchanged, and a null input stays null.
            if (added.Count == 0) return text;
            return (text ?? "").TrimEnd() + "\n\n# ---- added from the built-in defaults (missing in this file) ----\n" + extra.ToString();
        }

    }
}
