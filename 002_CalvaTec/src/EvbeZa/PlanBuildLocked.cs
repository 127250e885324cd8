/*
 * Drops blueprint entries the local player can't place while PlanBuild places a blueprint, then
 * puts the blueprint back as it was. A Harmony prefix on the resolved PlaceBlueprint method calls
 * Filter. Filter finds the blueprint by reflection, replaces its PieceEntries array with a
 * filtered copy, clears its mirrored list and returns a Swap holding the originals. The finalizer
 * hands that Swap to Restore, which writes both lists back and, only when placement raised no
 * exception, reports the skip count. The Last* fields and counters record what the most recent
 * call did.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using PrireTo;
using CalvaTec;
using HarmonyLib;
using UnityEngine;

namespace EvbeZa
{
    // 3.3.8 - When PlanBuild places a blueprint, the pieces the local player has not unlocked are left out.
    // The skip is reported on the screen and in the BepInEx log.

    [HarmonyPatch]
    internal static class PlacementComponent_PlaceBlueprint_Locked
    {
        /// <summary>
        /// Leaves the patch unapplied when the PlacementComponent type or its PlaceBlueprint method
        /// can't be found, such as when PlanBuild isn't loaded.
        /// </summary>
        private static bool Prepare()
        {
            return PlanBuildLocked.PlaceMethod() != null;
        }

        private static MethodBase TargetMethod()
        {
            return PlanBuildLocked.PlaceMethod();
        }

        /// <summary>
        /// Low priority lets this run after most other prefixes, so __runOriginal shows whether one
        /// of them already cancelled placement; in that case nothing is swapped and __state stays
        /// null.
        /// </summary>
        [HarmonyPriority(HarmonyLib.Priority.Low)]
        private static void Prefix(Piece piece, bool __runOriginal, out PlanBuildLocked.Swap __state)
        {
            __state = null;
            if (!__runOriginal)
            {
                return;
            }

            // A failure while filtering is logged once and leaves __state null, so placement goes
            // ahead with the untouched blueprint.
            try
            {
                __state = PlanBuildLocked.Filter(piece);
            }
            catch (Exception error)
            {
                Quiet.Once("PlanBuild 3.3.8: blueprint locked-piece filter", error);
                __state = null;
            }
        }

        /// <summary>
        /// Runs whether or not the original threw. It restores only when Filter actually swapped
        /// the lists, reports only on success, and passes the original exception on unchanged by
        /// returning it.
        /// </summary>
        private static Exception Finalizer(Exception __exception, PlanBuildLocked.Swap __state)
        {
            if (__state != null)
            {
                try
                {
                    PlanBuildLocked.Restore(__state, __exception == null);
                }
                catch (Exception error)
                {
                    Quiet.Once("PlanBuild 3.3.8: blueprint locked-piece restore", error);
                }
            }

            return __exception;
        }
    }

    internal static class PlanBuildLocked
    {
        // -1 = use the config setting.
        internal static int TestMode = -1;

        /// <summary>
        /// TestMode 1 forces skipping and 0 forces placing everything; otherwise the setting is
        /// trimmed and lowercased, so any value except "place", including a misspelling, turns
        /// skipping on.
        /// </summary>
        internal static bool SkipLocked
        {
            get
            {
                if (TestMode >= 0)
                {
                    return TestMode == 1;
                }

                string mode = BalanceExtra.Str("planbuild", "blueprint_locked", "skip")
                    .Trim().ToLowerInvariant();
                return mode != "place";
            }
        }

        /// <summary>What the last filter did.</summary>
        internal static int LastSkipped;
        internal static int LastNotOnHammer;
        internal static int LastTotal;
        internal static string LastReason = "never called";
        /// <summary>
        /// Filtered counts only calls that swapped lists, while Entered counts every Filter call,
        /// including ones that return early.
        /// </summary>
        internal static int Filtered;
        internal static int Entered;
        /// <summary>
        /// Cleared at the start of each Filter call and set only by Restore after a placement that
        /// did not throw.
        /// </summary>
        internal static string LastMessage;

        /// <summary>
        /// Looked up again on every call; Prepare, TargetMethod and Resolve all use it.
        /// </summary>
        internal static MethodInfo PlaceMethod()
        {
            Type component = AccessTools.TypeByName("PlanBuild.Blueprints.Components.PlacementComponent");
            return component == null
                ? null
                : AccessTools.Method(component, "PlaceBlueprint");
        }

        /// <summary>
        /// Reflection members filled in by Resolve; s_done and s_ok cache the outcome so the
        /// lookups and the warning happen at most once.
        /// </summary>
        private static bool s_done;
        private static bool s_ok;
        private static MethodInfo s_place;
        private static MethodInfo s_tryGet;
        private static FieldInfo s_entries;
        private static FieldInfo s_mirrored;
        private static FieldInfo s_name;
        private static readonly FieldInfo f_known =
            AccessTools.Field(typeof(Player), "m_knownRecipes");

        /// <summary>
        /// When PbApi reports PlanBuild is not installed it returns false without setting s_done,
        /// so a later call tries again; once the lookups run, even a failed result is cached.
        /// </summary>
        private static bool Resolve()
        {
            if (s_done)
            {
                return s_ok;
            }

            if (!PbApi.Installed)
            {
                return false;
            }

            s_done = true;
            Type manager = AccessTools.TypeByName("PlanBuild.Blueprints.BlueprintManager");
            Type blueprint = AccessTools.TypeByName("PlanBuild.Blueprints.Blueprint");
            Type entry = AccessTools.TypeByName("PlanBuild.Blueprints.PieceEntry");
            s_tryGet = manager == null
                ? null
                : AccessTools.Method(manager, "TryGetBlueprint");
            s_entries = blueprint == null
                ? null
                : AccessTools.Field(blueprint, "PieceEntries");
            s_mirrored = blueprint == null
                ? null
                : AccessTools.Field(blueprint, "MirroredPieceEntries");
            s_name = entry == null
                ? null
                : AccessTools.Field(entry, "name");
            s_place = PlaceMethod();
            s_ok = s_tryGet != null && s_entries != null && s_mirrored != null && s_name != null
                   && f_known != null;
            if (!s_ok)
            {
                Debug.LogWarning(
                    "[ZalneNex] PlanBuild 3.3.8: blueprint members not found (written against PlanBuild 0.20.0) - " +
                    "locked pieces in blueprints are NOT blocked.");
            }

            return s_ok;
        }

        /// <summary>
        /// Carries the blueprint and its original entry and mirrored lists from Filter to Restore,
        /// plus the counts used in the report.
        /// </summary>
        internal sealed class Swap
        {
            internal object Blueprint;
            internal object Entries;
            internal object Mirrored;
            internal int Skipped;
            internal int NotOnHammer;
            internal int Total;
        }

        /// <summary>Swap the blueprint's entry lists for a filtered copy of the same element type.</summary>
        internal static Swap Filter(Piece bpPiece)
        {
            // Every early return gives null, which means the blueprint is placed unchanged, and
            // LastReason records why.
            Entered++;
            LastSkipped = 0;
            LastNotOnHammer = 0;
            LastTotal = 0;
            LastMessage = null;
            if (!SkipLocked)
            {
                LastReason = "[planbuild] blueprint_locked = place";
                return null;
            }

            if (bpPiece == null)
            {
                LastReason = "no blueprint piece";
                return null;
            }

            if (!Resolve())
            {
                LastReason = "PlanBuild blueprint members not found";
                return null;
            }

            Player player = Player.m_localPlayer;
            HashSet<string> known = (player != null) ? f_known.GetValue(player) as HashSet<string> : null;
            PieceTable table = PbApi.HammerTable();
            if (known == null || table == null || ZNetScene.instance == null)
            {
                LastReason = "no local player / hammer table / scene";
                return null;
            }

            // The blueprint is looked up by the blueprint piece's GameObject name and comes back
            // through the out argument in args[1].
            object[] args = { bpPiece.gameObject.name, null };
            if (!(s_tryGet.Invoke(null, args) is bool found) || !found || args[1] == null)
            {
                LastReason = "TryGetBlueprint(" + bpPiece.gameObject.name + ") found nothing";
                return null;
            }

            object bp = args[1];
            var entries = s_entries.GetValue(bp) as Array;
            if (entries == null || entries.Length == 0)
            {
                LastReason = "the blueprint has no entries";
                return null;
            }

            // If placement cost is off, the AllPiecesUnlocked key is set, or PbApi.ShowAll is
            // true, UpdateAvailable is told to ignore placement cost; filtering still runs
            // afterwards against whatever m_availablePieces then holds.
            bool noCost = player.PlacementCostDisabled;
            bool allUnlocked = ZoneSystem.instance != null
                               && ZoneSystem.instance.GetGlobalKey(GlobalKeys.AllPiecesUnlocked);
            bool showAll = PbApi.ShowAll();
            bool unlocked = noCost || allUnlocked || showAll;
            LastReason = unlocked
                ? "everything counts as unlocked (no-cost " + noCost + ", AllPiecesUnlocked key " + allUnlocked
                  + ", Plan unknown pieces " + showAll + ")"
                : "filtered";

            // Refresh known + Plan + no-cost into m_availablePieces, then read back what is really there.
            table.UpdateAvailable(known, player, hideUnknown: false, noPlacementCost: unlocked);
            // Names are compared ordinally with PbApi.PrefabName of each available piece, matching
            // the name field stored on the entries.
            var available = new HashSet<string>(StringComparer.Ordinal);
            foreach (Piece candidate in table.m_availablePieces)
            {
                if (candidate != null)
                {
                    available.Add(PbApi.PrefabName(candidate.gameObject));
                }
            }

            var hammerPrefabs = new HashSet<GameObject>(table.m_pieces);
            var kept = new List<object>(entries.Length);
            int skipped = 0;
            int notOnHammer = 0;
            foreach (object raw in entries)
            {
                string name = raw != null ? s_name.GetValue(raw) as string : null;
                // Entries with no name and the blueprint piece itself are kept in every case.
                if (string.IsNullOrEmpty(name) || name == "piece_blueprint" || available.Contains(name))
                {
                    kept.Add(raw);
                    continue;
                }

                // An entry is skipped only when its prefab exists in the scene but is not
                // available; a skipped prefab that is missing from the hammer's m_pieces is also
                // counted in notOnHammer. Example: 10 entries with 3 unavailable prefabs, 1 of
                // them not on the hammer, gives skipped 3 and notOnHammer 1.
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null)
                {
                    kept.Add(raw); // unknown prefab - let the game decide
                    continue;
                }

                skipped++;
                if (!hammerPrefabs.Contains(prefab))
                {
                    notOnHammer++;
                }
            }

            LastTotal = entries.Length;
            LastSkipped = skipped;
            LastNotOnHammer = notOnHammer;
            LastMessage = null;
            if (skipped == 0)
            {
                // Nothing to skip - place untouched.
                return null;
            }

            // The new array uses the original element type so the reflected field accepts it, and
            // kept entries stay in their original order.
            Array filtered = Array.CreateInstance(entries.GetType().GetElementType(), kept.Count);
            for (int i = 0; i < kept.Count; i++)
            {
                filtered.SetValue(kept[i], i);
            }

            // The mirrored list is captured here before it is set to null below, so Restore can
            // write it back.
            var swap = new Swap
            {
                Blueprint = bp,
                Entries = entries,
                Mirrored = s_mirrored.GetValue(bp),
                Skipped = skipped,
                NotOnHammer = notOnHammer,
                Total = entries.Length
            };
            s_entries.SetValue(bp, filtered);
            s_mirrored.SetValue(bp, null);
            Filtered++;
            return swap;
        }

        internal static void Restore(Swap s, bool ran)
        {
            // Both lists are written back before the ran check, so the blueprint is restored even
            // when placement threw.
            s_entries.SetValue(s.Blueprint, s.Entries);
            s_mirrored.SetValue(s.Blueprint, s.Mirrored);
            if (!ran)
            {
                return;
            }

            // Example: Skipped 3 and NotOnHammer 1 give unlockedOnly 2 and the message "Blueprint:
            // 3 of 10 pieces skipped (2 not unlocked yet, 1 not hammer pieces)". When every
            // skipped piece is off the hammer, the reason reads "not hammer pieces".
            int unlockedOnly = s.Skipped - s.NotOnHammer;
            string why = unlockedOnly > 0 && s.NotOnHammer > 0
                ? unlockedOnly + " not unlocked yet, " + s.NotOnHammer + " not hammer pieces"
                : unlockedOnly > 0
                    ? "not unlocked yet"
                    : "not hammer pieces";
            LastMessage = "Blueprint: " + s.Skipped + " of " + s.Total + " pieces skipped (" + why + ")";
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, LastMessage);
            }

            var log = QualityOfLifePlugin.Log;
            if (log != null)
            {
                log.LogInfo(LastMessage + ".");
            }
        }
    }
}
