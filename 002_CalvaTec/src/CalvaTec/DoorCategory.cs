/*
 * Adds the Door usage flag to each build piece that has a Door component, on itself or on a child,
 * and is neither the repair nor the remove tool. It takes the flag back off when the switch is off
 * or bypassed. s_added holds the exact usage value each piece had just after the flag was added,
 * so removal, Before and WeAdded act only while that value is unchanged, and a later rewrite by
 * other code is left as it is. ApplyAll walks every build table reachable from ObjectDB items. The
 * Harmony postfixes rerun it after database setup, scene setup and player spawn, and a prefix tags
 * one table just before the build menu gathers its tags.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    /// <summary>
    /// Puts each door / gate piece in the Doors and Windows category as well as the ones it already has.
    /// With doors_category false the category we added is taken back off, and anything another plugin
    /// set on the piece is left alone.
    /// </summary>
    internal static class DoorCategory
    {
        /// <summary>
        /// The one flag this class adds or removes; every other bit of m_usage is left as found.
        /// </summary>
        internal const Piece.UsageTagFlags Tag = Piece.UsageTagFlags.Door;

        /// <summary>Only the test moves this, so the off state can be checked in the same run as the on state.</summary>
        internal static bool Bypass;

        /// <summary>
        /// Per piece, the whole m_usage value right after Tag was set; a later mismatch means
        /// something else changed the piece and the bit is no longer ours.
        /// </summary>
        private static readonly Dictionary<Piece, Piece.UsageTagFlags> s_added = new();
        /// <summary>
        /// Door test results cached per Piece instance and never cleared, so a Door component
        /// attached to a piece after its first check is not seen.
        /// </summary>
        private static readonly Dictionary<Piece, bool> s_isDoor = new();
        /// <summary>
        /// Prefab names already listed in the log, so repeated ApplyAll runs log only when a new
        /// name appears.
        /// </summary>
        private static readonly HashSet<string> s_logged = new();
        /// <summary>
        /// Keeps the switched-off message to one per run.
        /// </summary>
        private static bool s_loggedOff;

        internal static bool Enabled
        {
            // Bypass wins over the doors_category flag, which is read under the pieces section
            // with true passed along.
            get { return !Bypass && PrireTo.BalanceExtra.Flag("pieces", "doors_category", true); }
        }

        internal static bool IsDoor(Piece p)
        {
            if (p == null) return false;
            bool yes;
            if (s_isDoor.TryGetValue(p, out yes)) return yes;
            // The true argument lets inactive children count, so a Door on a disabled child still
            // makes the piece a door; the repair and remove tools are excluded even if they carry
            // one.
            yes = !p.m_repairPiece && !p.m_removePiece
                                   && (p.GetComponent<Door>() != null
                                       || p.GetComponentInChildren<Door>(true) != null);
            s_isDoor[p] = yes;
            return yes;
        }

        internal static Piece.UsageTagFlags Before(Piece p)
        {
            Piece.UsageTagFlags expect;
            // Returns the tags the piece had before us, stripping Tag only while m_usage still
            // equals the recorded value. Example: recorded Door|X with current Door|X gives X,
            // while a current Door|Y that was rewritten elsewhere is returned whole.
            return s_added.TryGetValue(p, out expect) && p.m_usage == expect ? (p.m_usage & ~Tag) : p.m_usage;
        }

        internal static bool WeAdded(Piece p)
        {
            Piece.UsageTagFlags expect;
            // Pieces that had Tag on their own are never recorded, so this is false for them.
            return p != null && s_added.TryGetValue(p, out expect) && p.m_usage == expect;
        }

        private static bool ApplyPiece(Piece p, bool on)
        {
            if (!IsDoor(p)) return false;
            Piece.UsageTagFlags expect;
            var had = s_added.TryGetValue(p, out expect);

            if (on)
            {
                // A piece that already carries Tag gets no record, so the off path never strips a
                // flag this class did not add. Only a new addition returns true, and ApplyTable
                // counts those.
                if ((p.m_usage & Tag) != 0) return false;
                p.m_usage |= Tag;
                // Recorded after the OR, so the stored value includes Tag and matches m_usage
                // exactly.
                s_added[p] = p.m_usage;
                return true;
            }

            if (had)
            {
                // Tag is stripped only if the piece is untouched since we set it, but the record
                // is dropped either way, so a rewritten piece is forgotten.
                if (p.m_usage == expect) p.m_usage &= ~Tag;
                s_added.Remove(p);
            }

            return false;
        }

        internal static int ApplyTable(PieceTable t, bool on)
        {
            if (t == null || t.m_pieces == null) return 0;
            var n = 0;
            for (var i = 0; i < t.m_pieces.Count; i++)
            {
                var go = t.m_pieces[i];
                // Entries without a Piece reach IsDoor as null and are skipped.
                if (go != null && ApplyPiece(go.GetComponent<Piece>(), on)) n++;
            }

            return n;
        }

        /// <summary>Every build table an item points at, deduplicated on the table instance.</summary>
        internal static List<PieceTable> Tables()
        {
            var list = new List<PieceTable>();
            // Before the object database exists this returns an empty list, so early calls change
            // nothing.
            if (ObjectDB.instance == null || ObjectDB.instance.m_items == null) return list;
            foreach (var go in ObjectDB.instance.m_items)
            {
                if (go == null) continue;
                var item = go.GetComponent<ItemDrop>();
                var t = item != null && item.m_itemData != null && item.m_itemData.m_shared != null
                    ? item.m_itemData.m_shared.m_buildPieces
                    : null;
                // Many items share one build table; List.Contains keeps each table once so it is
                // not walked twice.
                if (t != null && !list.Contains(t)) list.Add(t);
            }

            return list;
        }

        internal static void ApplyAll()
        {
            var on = Enabled;
            var n = 0;
            foreach (var t in Tables()) n += ApplyTable(t, on);
            Report(on);
        }

        internal static void Report(bool on)
        {
            if (!on)
            {
                // Logs only when an on-state list was logged earlier and the switch itself, not
                // Bypass, is off.
                if (!s_loggedOff && !Bypass && s_logged.Count > 0)
                {
                    s_loggedOff = true;
                    QualityOfLifePlugin.Log.LogInfo(
                        "Doors and Windows: [pieces] doors_category is false - the pieces we had added are back in their own categories only.");
                }

                return;
            }

            var names = new List<string>();
            var fresh = false;
            foreach (var kv in s_added)
            {
                // Skips destroyed pieces and pieces whose tags changed since we set them.
                if (kv.Key == null || kv.Key.m_usage != kv.Value) continue;
                var n = kv.Key.gameObject.name;
                names.Add(n);
                // If any name is new, the whole current list is logged again, sorted without
                // regard to case.
                if (s_logged.Add(n)) fresh = true;
            }

            if (!fresh) return;
            names.Sort(StringComparer.OrdinalIgnoreCase);
            QualityOfLifePlugin.Log.LogInfo("Doors and Windows: " + names.Count + " pieces added: " + string.Join(", ", names.ToArray()));
        }
    }

    /// <summary>Gated, so another mod's own handling of its pieces wins.</summary>
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    internal static class ObjectDB_Awake_DoorCategory
    {
        /// <summary>
        /// Priority.Last puts this postfix after other patches on the same method, so pieces they
        /// add are already in the tables.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            // Exceptions go to PrireTo.Quiet.Once under a key naming this hook instead of leaving
            // the game's Awake.
            try { DoorCategory.ApplyAll(); }
            catch (Exception e) { PrireTo.Quiet.Once("QoL: DoorCategory.ObjectDB.Awake", e); }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    internal static class ObjectDB_CopyOtherDB_DoorCategory
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            try { DoorCategory.ApplyAll(); }
            catch (Exception e) { PrireTo.Quiet.Once("QoL: DoorCategory.CopyOtherDB", e); }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    internal static class ZNetScene_Awake_DoorCategory
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            try { DoorCategory.ApplyAll(); }
            catch (Exception e) { PrireTo.Quiet.Once("QoL: DoorCategory.ZNetScene.Awake", e); }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    internal static class Player_OnSpawned_DoorCategory
    {
        private static void Postfix()
        {
            try { DoorCategory.ApplyAll(); }
            catch (Exception e) { PrireTo.Quiet.Once("QoL: DoorCategory.OnSpawned", e); }
        }
    }

    /// <summary>What the build menu's category dropdown filters on.</summary>
    [HarmonyPatch(typeof(ByUsagePieceList), nameof(ByUsagePieceList.UpdateAvailableTags))]
    internal static class ByUsagePieceList_UpdateAvailableTags_DoorCategory
    {
        /// <summary>
        /// __0 is the table the game is about to read tags from, so pieces added after the last
        /// ApplyAll are tagged before the dropdown is built.
        /// </summary>
        private static void Prefix(PieceTable __0)
        {
            try
            {
                var on = DoorCategory.Enabled;
                var n = DoorCategory.ApplyTable(__0, on);
                // A call that tagged nothing new logs nothing.
                if (n > 0) DoorCategory.Report(on);
            }
            catch (Exception e) { PrireTo.Quiet.Once("QoL: DoorCategory.UpdateAvailableTags", e); }
        }
    }
}
