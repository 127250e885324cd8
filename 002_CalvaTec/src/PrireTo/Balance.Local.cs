using System;
using System.Collections.Generic;
using System.IO;

namespace PrireTo
{
    // The built-in balance file: written where the config folder has none, and the source of
    // sections an older file lacks.
    internal static class CfgTemplate
    {
        internal const string Body = DefaultBalance.Text;
    }

    internal partial class Balance
    {
        // Reads QuanoVel.balance.txt; a missing file is written from the built-in text, and an
        // older one gets the sections it lacks appended and written back.
        static Balance LoadLocal()
        {
            string text = CfgTemplate.Body;
            try
            {
                if (!File.Exists(FilePath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.WriteAllText(FilePath, text);
                    Log.LogInfo("Wrote the built-in balance file " + FilePath);
                }
                else
                {
                    List<string> added;
                    text = WithMissingSections(File.ReadAllText(FilePath), out added);
                    if (added.Count > 0)
                    {
                        File.WriteAllText(FilePath, text);
                        Log.LogInfo("Added " + added.Count + " missing sections from the built-in defaults: " + string.Join(", ", added.ToArray()));
                    }
                }
            }
            catch (Exception e) { Quiet.Once("Balance: LoadLocal", e); }
            return Report(Parse(text, FilePath));
        }

        // Each skipped line is logged, with the way to switch its section off where one is known.
        static Balance Report(Balance b)
        {
            foreach (string p in b.Problems)
            {
                int a = p.IndexOf('['), z = p.IndexOf(']');
                string hint;
                if (a < 0 || z <= a || !OffSwitch.TryGetValue(p.Substring(a + 1, z - a - 1), out hint)) { hint = null; }
                Log.LogWarning(b.Source + ": skipped " + p + (hint != null ? " (to switch this section off: " + hint + ")" : ""));
            }
            return b;
        }

        // True for a "key = ..." line whose section.key only takes effect when the file sets it.
        static bool IsOptInLine(string section, string trimmedLine)
        {
            int eq = trimmedLine.IndexOf('=');
            return eq > 0 && OptInKeys.Contains(section + "." + trimmedLine.Substring(0, eq).Trim());
        }

        // A client in a server's world uses the server's file; Local stays as it was.
        internal static void UseServer(string text)
        {
            s_current = Report(Parse(text, "Server"));
            s_serverApplied = true;
            Log.LogInfo("Using the server's balance file (" + s_current.Problems.Count + " lines skipped).");
        }

        internal static void ResetToLocal()
        {
            if (s_serverApplied) { Log.LogInfo("Left the server: back to the local balance file."); }
            s_current = Local;
            s_serverApplied = false;
        }
    }
}
