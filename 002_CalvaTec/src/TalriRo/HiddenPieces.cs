using System;
using System.Collections.Generic;
using PrireTo;
using HarmonyLib;
using UnityEngine;

namespace TalriRo
{
    /// <summary>Removes the listed pieces, and pieces the unlock gate still holds back, from the build menu.
    /// PieceTable.UpdateAvailable rebuilds both lists every time, so the filter runs at its end.</summary>
    static class HiddenPieces
    {
        /// <summary>Rebuilds the local player's build menu lists.</summary>
        private static readonly System.Reflection.MethodInfo s_updateList = AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");

        /// <summary>The balance the log line was printed for.</summary>
        private static Balance s_loggedFor;

        /// <summary>
        /// Set after the first failure, so later failures of the filter stay silent.
        /// </summary>
        private static bool s_warned;

        /// <summary>PieceTable.UpdateAvailable's end.</summary>
        internal static void Filter(PieceTable table, List<List<Piece>> byCategory)
        {
            try {
                if (table == null) {
                    return;
                }
                // On every rebuild, before the hiding below.
                ZNetScene_Awake_PieceBalance.ReassertCosts(table.m_availablePieces);
                // Costs are put back even when nothing is hidden, so this runs before the early
                // return below.
                var b = Balance.Current;
                // Nothing to hide or hold back: the game's lists stay as built.
                if (b == null || b.HiddenPieces.Count == 0 && b.UnlockAfter.Count == 0) {
                    return;
                }
                if (b.HiddenPieces.Count > 0) {
                    LogOnce(b);
                }
                // The keys' state is logged before the filter.
                if (b.UnlockAfter.Count > 0) {
                    // Called before Locked is asked, so a key's first state or a change is logged
                    // ahead of the pieces it hides.
                    UnlockGate.Observe(b);
                }
                // Removed from both lists.
                var hide = new HashSet<Piece>();
                foreach (var piece in table.m_availablePieces) {
                    if (piece == null) {
                        continue;
                    }
                    // Hidden pieces and locked pieces go through the same removal; the name is the
                    // object's name as it stands in the table.
                    if (b.HiddenPieces.Contains(piece.gameObject.name) || UnlockGate.Locked(b, piece.gameObject.name)) {
                        hide.Add(piece);
                    }
                }
                if (hide.Count == 0) {
                    return;
                }
                // Collected first and removed after, because the loop above walks the same list it
                // would change.
                foreach (var piece in hide) {
                    table.m_availablePieces.Remove(piece);
                    table.m_enabledPieces.Remove(piece);
                }
                // The per-category lists may be absent; the two flat lists are already filtered by
                // then.
                if (byCategory == null) {
                    return;
                }
                for (int cat = 0; cat < byCategory.Count; cat++) {
                    var list = byCategory[cat];
                    list.RemoveAll(p => hide.Contains(p));
                    int count = byCategory[cat].Count;
                    // Categories without a stored selection or left empty keep their selection as
                    // it is.
                    if (cat >= table.m_selectedPiece.Length || count <= 0) {
                        continue;
                    }
                    // selectedPiece is stored y*15+x. Clamp only when the stored slot fell off the end of the list.
                    var sel = table.m_selectedPiece[cat];
                    // With 15 per row, slot (x 3, y 2) is index 33; if only 20 pieces remain, it
                    // moves to the last one, (4, 1).
                    if (sel.y * 15 + sel.x >= count) {
                        table.m_selectedPiece[cat] = new Vector2Int((count - 1) % 15, (count - 1) / 15);
                    }
                }
            } catch (Exception e) {
                if (!s_warned) {
                    s_warned = true;
                    PieceBalancePlugin.Log.LogWarning("Hidden pieces: build menu filter failed: " + e.Message);
                }
            }
        }

        /// <summary>Once per balance, when the build menu is filtered for the first time.</summary>
        private static void LogOnce(Balance b)
        {
            // Runs once per balance object; without ObjectDB the names cannot be checked, so it
            // waits for a later rebuild.
            if (ReferenceEquals(s_loggedFor, b) || ObjectDB.instance == null) {
                return;
            }
            s_loggedFor = b;
            // What was asked for, against what is in the game.
            var resolved = new HashSet<string>(StringComparer.Ordinal);
            // A name counts as found when any item's build table lists it, whether or not this
            // table holds it.
            foreach (var go in ObjectDB.instance.m_items) {
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                var buildPieces = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null ? drop.m_itemData.m_shared.m_buildPieces : null;
                if (buildPieces == null || buildPieces.m_pieces == null) {
                    continue;
                }
                foreach (var pieceGo in buildPieces.m_pieces) {
                    if (pieceGo != null && b.HiddenPieces.Contains(pieceGo.name)) {
                        resolved.Add(pieceGo.name);
                    }
                }
            }
            // Names listed but not found in any build table.
            var missing = new List<string>();
            foreach (var name in b.HiddenPieces) {
                if (!resolved.Contains(name)) {
                    missing.Add(name);
                }
            }
            var line = "Hidden pieces: " + b.HiddenPieces.Count + " listed, " + resolved.Count + " hidden, " + missing.Count + " not found" +
                       (missing.Count > 0 ? " (" + String.Join(", ", missing.ToArray()) + ")" : "") + ".";
            if (missing.Count > 0) {
                PieceBalancePlugin.Log.LogWarning(line);
            } else {
                PieceBalancePlugin.Log.LogInfo(line);
            }
        }

        /// <summary>Resets the log so LogOnce logs against the new balance, and rebuilds the local player's build menu lists.</summary>
        internal static void Refresh()
        {
            try {
                // Cleared first, so the next rebuild logs against the new balance even if the
                // rebuild below fails.
                s_loggedFor = null;
                if (Player.m_localPlayer != null && s_updateList != null) {
                    s_updateList.Invoke(Player.m_localPlayer, null);
                }
            } catch (Exception e) {
                Quiet.Once("PieceBalance: HiddenPieces.Refresh", e);
            }
        }
    }
}
