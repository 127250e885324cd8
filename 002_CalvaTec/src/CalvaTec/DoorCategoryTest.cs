/*
 * Runs as a coroutine for a test harness that supplies log, check and skip callbacks, and drives
 * DoorCategory on the loaded world. With the switch on, it lists each door piece with its owning
 * mod and its tags before and after. It checks that every door has Door, lost none of its earlier
 * bits, and is returned by the game's own ByUsagePieceList filter. It then sets Bypass to see at
 * least one piece fall out, clears it to see all return, and rewrites one piece's tags to confirm
 * that removal respects the rewrite.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    /// <summary>
    /// Checks the door category with the switch on, bypassed and on again, so a modded piece is seen
    /// leaving the filter and coming back. Every piece is put back as it was at the end.
    /// </summary>
    internal static class DoorCategoryTest
    {
        /// <summary>Two unrelated usage bits, flipped to stand in for another plugin rewriting a piece's tags.</summary>
        private const Piece.UsageTagFlags Rewrite = (Piece.UsageTagFlags)(1 | 512);

        /// <summary>
        /// Names the mod that registered a prefab through Jotunn's ModQuery, reached by reflection
        /// so no Jotunn reference is needed. It returns "?" when the types are not found or the
        /// call throws, and "vanilla" when no mod prefab comes back or its SourceMod is not a
        /// BepInPlugin.
        /// </summary>
        private static string Owner(string prefab)
        {
            if (!s_modLookup)
            {
                // Set before the lookup, so a failed lookup is not retried on later calls.
                s_modLookup = true;
                var q = AccessTools.TypeByName("Jotunn.Utils.ModQuery");
                s_getPrefab = q != null ? AccessTools.Method(q, "GetPrefab", new[] { typeof(string) }) : null;
                // The interface is looked up under two namespaces; either one is enough.
                var i = AccessTools.TypeByName("Jotunn.Utils.IModPrefab") ?? AccessTools.TypeByName("Jotunn.Entities.IModPrefab");
                s_sourceMod = i != null ? i.GetProperty("SourceMod") : null;
            }

            if (s_getPrefab == null || s_sourceMod == null)
                return "?";
            try
            {
                var mod = s_getPrefab.Invoke(null, new object[] { prefab });
                var info = mod != null ? s_sourceMod.GetValue(mod, null) as BepInPlugin : null;
                return info != null ? info.Name : "vanilla";
            }
            catch (Exception)
            {
                return "?";
            }
        }

        /// <summary>
        /// Reflection results cached by Owner; they stay null when the Jotunn types are not found.
        /// </summary>
        private static MethodInfo s_getPrefab;
        private static PropertyInfo s_sourceMod;
        private static bool s_modLookup;

        /// <summary>
        /// Formats flags for the log: zero reads "(none)", and Enum.ToString output such as "A, B"
        /// becomes "A+B".
        /// </summary>
        private static string Tags(Piece.UsageTagFlags f) => f == 0 ? "(none)" : f.ToString().Replace(", ", "+");

        /// <summary>
        /// Collects each door piece once across all tables and reports through tables how many
        /// tables were walked.
        /// </summary>
        private static List<Piece> Doors(out int tables)
        {
            var found = new List<Piece>();
            var all = DoorCategory.Tables();
            tables = all.Count;
            foreach (var t in all)
            foreach (var go in t.m_pieces)
            {
                var p = go != null ? go.GetComponent<Piece>() : null;
                if (p != null && DoorCategory.IsDoor(p) && !found.Contains(p)) found.Add(p);
            }

            return found;
        }

        /// <summary>What the build menu offers when the query is the Door tag, which is exactly what its category dropdown asks for.</summary>
        private static HashSet<Piece> Filter(List<Piece> pieces)
        {
            var got = new HashSet<Piece>();
            // Host for a throwaway PieceTable, destroyed in finally even if the query throws.
            var host = new GameObject("ZalneNex_DoorCategoryTest");
            try
            {
                var fake = host.AddComponent<PieceTable>();
                foreach (var p in pieces) fake.m_availablePieces.Add(p);
                var list = new ByUsagePieceList("test");
                // The query is given Door's index in Enum.GetValues rather than its bit value.
                // Enum.GetValues sorts by value, so with flags 1, 2, 4, 8 and Door = 8 the index
                // is 3.
                var tag = Array.IndexOf((Piece.UsageTagFlags[])Enum.GetValues(typeof(Piece.UsageTagFlags)),
                    DoorCategory.Tag);
                var available = new List<Piece>();
                list.GetAvailablePiecesWithTag(tag, fake, available);
                foreach (var p in available) got.Add(p);
            }
            finally
            {
                UnityEngine.Object.Destroy(host);
            }

            return got;
        }

        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            // Without ObjectDB and ZNetScene there are no tables to inspect, so this is a failed
            // check rather than a skip.
            if (ObjectDB.instance == null || ZNetScene.instance == null)
            {
                check("doorcategory", false, "needs a loaded world (ObjectDB / ZNetScene)");
                yield break;
            }

            // With the flag off there is no on state to compare against a bypassed one, so the
            // test skips.
            if (!PrireTo.BalanceExtra.Flag("pieces", "doors_category", true))
            {
                skip("doorcategory", "[pieces] doors_category is false in this balance file - nothing to check");
                yield break;
            }

            try
            {
                DoorCategory.Bypass = false;
                DoorCategory.ApplyAll();
                int tables;
                var doors = Doors(out tables);
                check("doorcategory: pieces with a Door component found on the build tables", doors.Count > 0,
                    doors.Count + " pieces on " + tables + " tables");
                // The yield break inside the try still runs the finally at the end.
                if (doors.Count == 0) yield break;

                var shown = Filter(doors);
                var missing = new List<string>();
                var lost = new List<string>();
                var hidden = new List<string>();
                var moved = 0;
                foreach (var p in doors)
                {
                    var name = p.gameObject.name;
                    // Read while the recorded value still matches, so it shows the piece's own
                    // tags without the bit we added.
                    var before = DoorCategory.Before(p);
                    if (DoorCategory.WeAdded(p)) moved++;
                    var label = Localization.instance != null ? Localization.instance.Localize(p.m_name) : p.m_name;
                    // No Door on the root means IsDoor found it on a child.
                    var onChild = p.GetComponent<Door>() == null;
                    log("doorcategory | " + name + " | " + label + " | " + Owner(name) + " | " + Tags(before) + " | " + Tags(p.m_usage)
                        + (DoorCategory.WeAdded(p) ? " | MOVED" : " | already there") + (onChild ? " | Door on a child" : ""));
                    if ((p.m_usage & DoorCategory.Tag) == 0) missing.Add(name);
                    // Flags the piece if any bit of its earlier tags is missing now.
                    if ((p.m_usage & before) != before) lost.Add(name);
                    if (!shown.Contains(p)) hidden.Add(name);
                }

                check("doorcategory: every door / gate has Doors and Windows (switch on)", missing.Count == 0,
                    doors.Count + " pieces, " + moved + " moved by us"
                    + (missing.Count > 0 ? "; MISSING: " + string.Join(", ", missing.ToArray()) : ""));
                check("doorcategory: no piece lost a category it had", lost.Count == 0,
                    lost.Count == 0 ? "all kept" : string.Join(", ", lost.ToArray()));
                check("doorcategory: the game's own Categories filter shows every one under Doors and Windows", hidden.Count == 0,
                    shown.Count + " of " + doors.Count + " shown"
                    + (hidden.Count > 0 ? "; not shown: " + string.Join(", ", hidden.ToArray()) : ""));

                // Bypass makes Enabled false, so ApplyAll takes the off path and strips the bit
                // from every piece still holding the value we recorded.
                DoorCategory.Bypass = true;
                DoorCategory.ApplyAll();
                var outside = new List<string>();
                foreach (var p in doors)
                {
                    if ((p.m_usage & DoorCategory.Tag) == 0)
                        outside.Add(p.gameObject.name + " (" + Owner(p.gameObject.name) + ")");
                }

                var bypassed = Filter(doors);
                // Passes only if some piece lacked Door on its own, which shows the earlier checks
                // could fail; a set where every door already has Door fails here.
                check("doorcategory: fail-first - bypassed, at least one modded gate is NOT in Doors and Windows (and the game's filter leaves it out)",
                    outside.Count > 0 && bypassed.Count < doors.Count,
                    outside.Count + " outside: " + string.Join(", ", outside.ToArray()) + "; filter shows " + bypassed.Count + " of " + doors.Count);

                DoorCategory.Bypass = false;
                DoorCategory.ApplyAll();
                var back = 0;
                foreach (var p in doors)
                {
                    if ((p.m_usage & DoorCategory.Tag) != 0) back++;
                }

                check("doorcategory: after the bypass every one is back in Doors and Windows", back == doors.Count,
                    back + " of " + doors.Count);

                // Picks the first piece we tagged to stand in for a piece another plugin rewrites.
                Piece ours = null;
                foreach (var p in doors)
                {
                    if (DoorCategory.WeAdded(p))
                    {
                        ours = p;
                        break;
                    }
                }

                if (ours == null)
                {
                    skip("doorcategory: rewrite regression", "no piece got the bit from us - nothing to rewrite");
                }
                else
                {
                    var first = DoorCategory.Before(ours);
                    // Flips both Rewrite bits and drops Door. Example: if first has bit 1 and not
                    // 512, rewritten has 512 and not 1.
                    var rewritten = (first ^ Rewrite) & ~DoorCategory.Tag;
                    try
                    {
                        // With Door gone, the on pass re-adds it and records rewritten|Door, and
                        // the bypass pass then finds that exact value and strips Door again,
                        // leaving rewritten.
                        ours.m_usage = rewritten;
                        DoorCategory.ApplyAll();
                        var onTags = ours.m_usage;
                        DoorCategory.Bypass = true;
                        DoorCategory.ApplyAll();
                        var offTags = ours.m_usage;
                        DoorCategory.Bypass = false;
                        check("doorcategory: rewrite regression - re-added on the rewritten tags, and off/Bypass restores the rewritten tags without Doors",
                            onTags == (rewritten | DoorCategory.Tag) && offTags == rewritten,
                            ours.gameObject.name + ": first " + Tags(first) + ", rewritten " + Tags(rewritten)
                            + ", on " + Tags(onTags) + ", off " + Tags(offTags));
                    }
                    finally
                    {
                        // Restores the piece's own tags and reapplies with the switch on, so the
                        // piece ends with Door again.
                        DoorCategory.Bypass = false;
                        ours.m_usage = first;
                        DoorCategory.ApplyAll();
                    }
                }
            }
            finally
            {
                // Runs however the coroutine ends, and any exception from ApplyAll here is
                // swallowed, so cleanup cannot end the run with an error.
                DoorCategory.Bypass = false;
                try
                {
                    DoorCategory.ApplyAll();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
