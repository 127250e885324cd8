/*
 * Builds a throwaway PlanBuild blueprint through reflection and checks how PlanBuildLocked.Filter
 * treats it. Three PieceEntry objects get only their name set. They are stored as the blueprint's
 * entries, with a clone as its mirrored entries, and registered in
 * BlueprintManager.LocalBlueprints under a fixed key, matched by an empty GameObject of that name
 * carrying a Piece. With TestMode 1 the filter must drop the locked entry and Restore must bring
 * all three back; with TestMode 0 it must return null. The finally block restores TestMode, the
 * known set and the registry, and destroys the GameObject.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EvbeZa
{
    // The locked-piece filter on a blueprint of three entries: a known piece, a locked hammer
    // piece and a name with no prefab. Only the locked one may be left out, and the lists come back.
    internal static class PlanBuildLockedTest
    {
        internal static IEnumerator Run(string tag, Action<string> log, Func<string, bool, string, bool> check,
            Action<string, string> skip, Player player, HashSet<string> known, Piece knownPiece, Piece lockedPiece)
        {
            Type bpType = AccessTools.TypeByName("PlanBuild.Blueprints.Blueprint");
            Type entryType = AccessTools.TypeByName("PlanBuild.Blueprints.PieceEntry");
            Type manager = AccessTools.TypeByName("PlanBuild.Blueprints.BlueprintManager");
            // Reads the static LocalBlueprints field. A missing type or field leaves local null,
            // and the test is skipped.
            IDictionary local = manager != null ? AccessTools.Field(manager, "LocalBlueprints")?.GetValue(null) as IDictionary : null;
            if (bpType == null || entryType == null || local == null || knownPiece == null || lockedPiece == null)
            {
                skip(tag + " locked blueprint", "needs PlanBuild's Blueprint, PieceEntry and LocalBlueprints, and a locked hammer piece");
                yield break;
            }
            yield return null;
            string key = "ZalneNexAutoTest_locked338";
            string[] names = { knownPiece.gameObject.name, lockedPiece.gameObject.name, "zalnenex_no_such_piece" };
            Array entries = Array.CreateInstance(entryType, names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                object e = Activator.CreateInstance(entryType);
                AccessTools.Field(entryType, "name").SetValue(e, names[i]);
                entries.SetValue(e, i);
            }
            object bp = Activator.CreateInstance(bpType);
            FieldInfo fEntries = AccessTools.Field(bpType, "PieceEntries");
            fEntries.SetValue(bp, entries);
            // Clone gives the mirrored list a separate array holding the same entry objects, so
            // replacing one list does not replace the other.
            AccessTools.Field(bpType, "MirroredPieceEntries").SetValue(bp, entries.Clone());
            GameObject bpPiece = new GameObject(key);
            bpPiece.AddComponent<Piece>();
            // The original membership of both piece names is saved so the known set can be put
            // back exactly as found.
            bool wasKnown = known.Contains(lockedPiece.m_name), knewFirst = known.Contains(knownPiece.m_name);
            int mode = PlanBuildLocked.TestMode;
            local[key] = bp;
            try
            {
                // With the locked piece unknown and the other one known, the expected filtered
                // list keeps two entries: the known piece and the name with no prefab.
                known.Remove(lockedPiece.m_name);
                known.Add(knownPiece.m_name);
                PlanBuildLocked.TestMode = 1;
                PlanBuildLocked.Swap swap = PlanBuildLocked.Filter(bpPiece.GetComponent<Piece>());
                Array during = fEntries.GetValue(bp) as Array;
                // Passing requires a swap object, exactly two entries while placing, and the
                // locked prefab's name absent from them.
                bool filtered = swap != null && during != null && during.Length == 2 && Array.IndexOf(NamesOf(during), lockedPiece.gameObject.name) < 0;
                // Restore runs before the check, so a failing check does not leave the blueprint
                // shortened.
                if (swap != null) PlanBuildLocked.Restore(swap, true);
                Array after = fEntries.GetValue(bp) as Array;
                check(tag + " locked blueprint: the locked " + lockedPiece.gameObject.name + " is left out while placing, the lists come back",
                    filtered && after != null && after.Length == 3 && PlanBuildLocked.LastMessage == "Blueprint: 1 of 3 pieces skipped (not unlocked yet)",
                    "during " + (during != null ? string.Join(", ", NamesOf(during)) : "none") + "; after " + (after != null ? after.Length : 0)
                    + " entries; message " + (PlanBuildLocked.LastMessage ?? "none") + "; " + PlanBuildLocked.LastReason);
                PlanBuildLocked.TestMode = 0;
                check(tag + " locked blueprint: blueprint_locked = place leaves the blueprint whole", PlanBuildLocked.Filter(bpPiece.GetComponent<Piece>()) == null,
                    PlanBuildLocked.LastReason);
            }
            finally
            {
                PlanBuildLocked.TestMode = mode;
                local.Remove(key);
                UnityEngine.Object.Destroy(bpPiece);
                if (wasKnown) known.Add(lockedPiece.m_name);
                if (!knewFirst) known.Remove(knownPiece.m_name);
            }
            log(tag + ": locked blueprint test done");
        }

        private static string[] NamesOf(Array entries)
        {
            var res = new string[entries.Length];
            // The name field is looked up on each element's runtime type rather than on
            // PieceEntry.
            for (int i = 0; i < entries.Length; i++) res[i] = AccessTools.Field(entries.GetValue(i).GetType(), "name").GetValue(entries.GetValue(i)) as string;
            return res;
        }
    }
}
