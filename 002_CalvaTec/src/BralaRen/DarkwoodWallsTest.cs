/*
 * Runs a coroutine test showing that the darkwood_walls entry works apart from longhouse_pieces on
 * the Hammer's build piece table. It copies the "pieces" map from Balance.Current.Extra, turns the
 * longhouse set off, removes darkwood_walls, syncs the hammer and sorts the zalnenex_ pieces into
 * standalone walls and other longhouse pieces. It then sets darkwood_walls to "false", syncs again
 * and expects no standalone piece to remain. The finally block restores the earlier flag and map
 * and syncs once more, so the hammer ends as it began.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PrireTo;
using UnityEngine;

namespace BralaRen
{
    // darkwood_walls is its own key: with longhouse_pieces off the walls stay
    // on the hammer, and only darkwood_walls = false takes them off.
    internal static class DarkwoodWallsTest
    {
        /// <summary>
        /// check receives a label, a pass flag and a detail text.
        /// </summary>
        internal static IEnumerator Run(System.Action<string> log,
            System.Func<string, bool, string, bool> check)
        {
            var b = Balance.Current;
            var hammer = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
            var drop = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
            var pt = (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                ? drop.m_itemData.m_shared.m_buildPieces : null;
            // Without the balance or the piece table nothing can be tested, so one failed check is
            // reported and the coroutine ends.
            if (b == null || pt == null) { check("darkwoodwalls: balance + hammer", false, "missing"); yield break; }

            var oldLh = b.LonghousePieces;
            var had = b.Extra.TryGetValue("pieces", out var prev);
            // A case-insensitive copy is edited, so the saved prev map stays untouched for the
            // restore.
            var cur = had
                ? new Dictionary<string, string>(prev, System.StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            try
            {
                b.LonghousePieces = false;
                // Removing the key leaves darkwood_walls with no line at all.
                cur.Remove("darkwood_walls");
                b.Extra["pieces"] = cur;
                LonghousePieces.SyncHammer();

                // Ours only.
                var names = new List<string>();
                var others = new List<string>();
                foreach (var o in pt.m_pieces)
                {
                    // Skip null entries and any piece without the zalnenex_ prefix, so pieces from
                    // the base game or other mods are never counted.
                    if (o == null || !o.name.StartsWith("zalnenex_", System.StringComparison.Ordinal)) continue;
                    // A name in Standalone counts as a wall before the longhouse test, so no piece
                    // lands in both lists.
                    if (LonghousePieces.Standalone.Contains(o.name)) names.Add(o.name);
                    else if (LhTable.IsLonghouse(o.name)) others.Add(o.name);
                }
                log("darkwoodwalls: longhouse_pieces off, darkwood_walls (no line): on the hammer "
                    + string.Join(", ", names.ToArray()));
                check("darkwoodwalls: the 4 darkwood walls are on the hammer with the longhouse set off",
                    names.Count == 4, names.Count + " of 4");
                check("darkwoodwalls: no other longhouse piece is on the hammer",
                    others.Count == 0, others.Count == 0 ? "none" : string.Join(", ", others.ToArray()));

                var one = new Dictionary<string, string>(cur, System.StringComparer.OrdinalIgnoreCase);
                one["darkwood_walls"] = "false";
                b.Extra["pieces"] = one;
                LonghousePieces.SyncHammer();
                var still = 0;
                foreach (var o in pt.m_pieces)
                    if (o != null && LonghousePieces.Standalone.Contains(o.name)) still++;
                check("darkwoodwalls: fail-first - darkwood_walls = false takes them off",
                    still == 0, still + " still on");
            }
            finally
            {
                b.LonghousePieces = oldLh;
                // With no earlier map, the key is removed rather than leaving the test's copy
                // behind.
                if (had) b.Extra["pieces"] = prev; else b.Extra.Remove("pieces");
                LonghousePieces.SyncHammer();
            }
        }
    }
}
