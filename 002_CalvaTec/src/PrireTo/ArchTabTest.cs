/*
 * Two in-game test coroutines that each get a log callback, a check callback whose bool result can
 * end the run early, and a skip callback. ArchTabTest.Run makes ArchTab apply the tab and then
 * checks the architecture family's prefabs against the hammer, the tab's category id, their usage
 * tags, the game's own ByUsagePieceList filter and the other build tables. It then turns
 * ArchTab.Bypass on and off to see the pieces leave the tab and come back. KillHideTest.Run copies
 * every build tool's piece list and the recipe list, runs ModSplit.AfterRegistration with the host
 * on and then marked off, and puts the copies back. Both reset the static state they touched
 * (Bypass, Kill.TestOff) in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PrireTo
{
    /// <summary>Tab checks. The filter checks go through the game's own listing filter
    /// (ByUsagePieceList), never a copy of it.</summary>
    internal static class ArchTabTest
    {
        /// <summary>
        /// Follows the Hammer item prefab through ItemDrop, item data and shared data to its build
        /// PieceTable, and gives null when any link in that chain is missing, which Run reports as
        /// a failed check.
        /// </summary>
        private static PieceTable Hammer()
        {
            GameObject h = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
            ItemDrop d = h != null ? h.GetComponent<ItemDrop>() : null;
            return d != null && d.m_itemData != null && d.m_itemData.m_shared != null ? d.m_itemData.m_shared.m_buildPieces : null;
        }

        /// <summary>
        /// Gives "none" for an empty list so a check message never ends in a blank.
        /// </summary>
        private static string J(List<string> l) { return l.Count == 0 ? "none" : string.Join(", ", l.ToArray()); }

        /// <summary>The game's own Doors and Windows listing (ByUsagePieceList, GateDoor flag).</summary>
        private static HashSet<Piece> DoorsFilter(List<Piece> pieces)
        {
            return UsageFilter(pieces, Piece.UsageTagFlags.GateDoor);
        }

        /// <summary>The game's own listing (the same ByUsagePieceList the hammer filters on), run over a
        /// throwaway PieceTable. Returns the pieces it shows for the flag.</summary>
        private static HashSet<Piece> UsageFilter(List<Piece> pieces, Piece.UsageTagFlags flag)
        {
            HashSet<Piece> result = new HashSet<Piece>();
            // The GameObject only carries the PieceTable that the filter needs, and the finally
            // block destroys it even when the filter throws.
            GameObject host = new GameObject("ZalneNex_ArchTabTest");
            try
            {
                PieceTable table = host.AddComponent<PieceTable>();
                foreach (Piece p in pieces) table.m_availablePieces.Add(p);
                ByUsagePieceList filter = new ByUsagePieceList("test");
                // The code passes the flag's position among the declared values (Enum.GetValues
                // sorts them by unsigned value), not the flag bits, as the selection.
                Piece.UsageTagFlags[] values = (Piece.UsageTagFlags[])Enum.GetValues(typeof(Piece.UsageTagFlags));
                int selected = Array.IndexOf(values, flag);
                List<Piece> hits = new List<Piece>();
                filter.GetAvailablePiecesWithTag(selected, table, hits);
                foreach (Piece p in hits) result.Add(p);
            }
            finally { UnityEngine.Object.Destroy(host); }
            return result;
        }

        /// <summary>
        /// Needs a loaded world. Every later step records its result through check and goes on, and
        /// the pieces are put back in the tab on the way out.
        /// </summary>
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            ZNetScene scene = ZNetScene.instance;
            PieceTable hammer = Hammer();
            // A missing world or Hammer is a failure, not a skip, since nothing else here can be
            // checked without them.
            if (scene == null || ObjectDB.instance == null || hammer == null)
            { check("archtab", false, "needs a loaded world with the Hammer"); yield break; }
            // With the tab switched off in the balance file ArchTab.Enabled is false and nothing
            // would be in the tab, so the run is skipped.
            if (!BalanceExtra.Flag("pieces", "architecture_tab", true))
            { skip("archtab", "[pieces] architecture_tab is false in this balance file"); yield break; }
            Piece.PieceCategory tabValue;
            // Tab makes the Jotunn category when it is not there yet. Without it there is no id to
            // compare against, so the run stops.
            if (!check("archtab: the \"" + ArchTab.TabName + "\" tab exists (a Jotunn custom piece category)", ArchTab.Tab(out tabValue), "Jotunn PieceManager.AddPieceCategory")) yield break;
            try
            {
                Piece.PieceCategory tab = tabValue;
                // Clears a Bypass that might have been left true, so the first Apply really moves
                // the pieces into the tab.
                ArchTab.Bypass = false;
                ArchTab.ApplyAndRefresh(); // every later assertion observes the current tab
                List<string> names = ModSplit.FamilyNames("zalnenex.architecture");
                HashSet<string> ours = new HashSet<string>(names);
                List<string> missing = new List<string>(), hidden = new List<string>(), outside = new List<string>();
                List<string> wrongTags = new List<string>();
                List<Piece> doors = new List<Piece>();
                List<Piece> walls = new List<Piece>();
                List<string> noGateWall = new List<string>();
                List<string> abroad = new List<string>();
                // These tables are searched at the foot of the loop for any family prefab on a
                // table other than the hammer.
                List<PieceTable> others = CalvaTec.DoorCategory.Tables();
                int inTab = 0, hiddenOk = 0;
                HashSet<string> switchedOff = new HashSet<string>();
                // Pieces whose own family switch is off are expected to be missing from the
                // hammer. They are counted in hiddenOk rather than listed as hidden.
                if (!DalriLix.OctagonRoofs.Enabled) foreach (GameObject g in DalriLix.OctagonRoofs.AllPieces) if (g != null) switchedOff.Add(g.name);
                if (!BralaRen.LonghousePieces.Enabled) foreach (string[] s in BralaRen.LhTable.Pieces) switchedOff.Add(s[0]);
                if (!VelreVan.ArchPieces.Enabled) foreach (string[] s in VelreVan.ArchTable.Pieces) switchedOff.Add(s[0]);
                if (!CalvaTec.LadderSix.Enabled) switchedOff.Add("ladder_wood_6m_dh");
                if (!CalvaTec.HeavyGateWood.Enabled) switchedOff.Add("BFP_HeavyGate_wood_dh");
                if (!CalvaTec.FenceSizes.Enabled) foreach (CalvaTec.FenceSpec s in CalvaTec.FenceSizes.Specs) switchedOff.Add(s.Name);
                if (!CalvaTec.GrandGates.Enabled) foreach (CalvaTec.GrandSpec s in CalvaTec.GrandGates.Specs) switchedOff.Add(s.Name);
                foreach (string name in names)
                {
                    GameObject prefab = scene.GetPrefab(name); Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                    if (piece == null) { missing.Add(name); continue; }
                    // Being absent from the hammer is a failure only for a piece whose family is
                    // switched on.
                    if (!hammer.m_pieces.Contains(prefab)) { if (switchedOff.Contains(name)) hiddenOk++; else hidden.Add(name); }
                    if (piece.m_category != tab) outside.Add(name + " (" + ((int)piece.m_category).ToString() + ")");
                    bool door = CalvaTec.DoorCategory.IsDoor(piece);
                    if (door) doors.Add(piece);
                    bool wall = ArchTab.KeepWall.Contains(name);
                    // Same mask as Apply. For example a gate holding GateDoor and Wall that is not
                    // in KeepWall leaves Wall as stray. A door that has lost GateDoor is also
                    // wrong.
                    Piece.UsageTagFlags stray = piece.m_usage & ~Piece.UsageTagFlags.GateDoor & ~(wall ? Piece.UsageTagFlags.Wall : 0);
                    if (stray != 0 || (door && (piece.m_usage & Piece.UsageTagFlags.GateDoor) == 0)) wrongTags.Add(name + " (" + piece.m_usage + ")");
                    if (wall)
                    {
                        walls.Add(piece);
                        // A KeepWall half wall without the Wall flag goes into noGateWall.
                        if ((piece.m_usage & Piece.UsageTagFlags.Wall) == 0) noGateWall.Add(name + " (" + piece.m_usage + ")");
                    }
                    // The hammer may appear among these tables, so it is skipped here.
                    foreach (PieceTable t in others) if (t != hammer && t.m_pieces.Contains(prefab)) abroad.Add(name + " on " + t.name);
                    // inTab only feeds the message of the next hammer check.
                    if (hammer.m_pieces.Contains(prefab) && piece.m_category == tab) inTab++;
                }
                // names.Count > 0 keeps an empty family from passing with nothing checked.
                check("archtab: every ZalneNex Architecture prefab is registered", missing.Count == 0 && names.Count > 0, names.Count.ToString() + " names; missing: " + J(missing));
                check("archtab: every one whose family is switched on is on the hammer", hidden.Count == 0, inTab.ToString() + " in the tab on the hammer, " + hiddenOk.ToString() + " off the menu by their own switch ([qol] octagon_roofs / longhouse_pieces / ...); not on the hammer: " + J(hidden));
                check("archtab: every one is in the \"" + ArchTab.TabName + "\" tab (Jotunn id " + ((int)tab).ToString() + ")", outside.Count == 0, "outside: " + J(outside));
                check("archtab: in no other build-menu category - usage tags cleared, Doors and Windows kept on doors / gates (" + doors.Count.ToString() + "), Walls only on the half walls", wrongTags.Count == 0, "wrong tags: " + J(wrongTags));
                check("archtab: the " + ArchTab.KeepWall.Count.ToString() + " darkwood half walls carry the Walls tag", walls.Count == ArchTab.KeepWall.Count && noGateWall.Count == 0, walls.Count.ToString() + " found; without Walls: " + J(noGateWall));
                // Runs the game's own listing over just the half walls. Both must show under Wall,
                // so a tag that reads right but is not honoured by the filter still fails.
                HashSet<Piece> shown = UsageFilter(walls, Piece.UsageTagFlags.Wall);
                check("archtab: the game's own Categories filter shows both half walls under Walls", walls.Count == ArchTab.KeepWall.Count && shown.Count == walls.Count, shown.Count.ToString() + " of " + walls.Count.ToString() + " shown");
                check("archtab: on no other build table", abroad.Count == 0, J(abroad));
                HashSet<Piece> pickable = DoorsFilter(doors);
                // doors.Count > 0 makes the check fail when no door or gate was found at all.
                check("archtab: the game's own Categories filter still shows every ZalneNex gate under Doors and Windows", doors.Count > 0 && pickable.Count == doors.Count, pickable.Count.ToString() + " of " + doors.Count.ToString() + " shown");

                // only ZalneNex Architecture pieces in the tab, and nothing left in the old tabs
                List<string> notZalneNex = new List<string>();
                // Works in the other direction: any hammer piece in the tab's category whose name
                // is not in the family fails the check.
                foreach (GameObject p in hammer.m_pieces) { Piece k = p != null ? p.GetComponent<Piece>() : null; if (k != null && k.m_category == tab && !ours.Contains(p.name)) notZalneNex.Add(p.name); }
                check("archtab: the tab holds only ZalneNex Architecture pieces", notZalneNex.Count == 0, J(notZalneNex));
                List<string> stuck = new List<string>(), seen = new List<string>();
                foreach (string n in ArchTab.OldTabs)
                {
                    Piece.PieceCategory cat;
                    // Existing only looks the name up and never creates a category, so an old tab
                    // that was never made counts as empty and is noted in seen.
                    if (!ArchTab.Existing(n, out cat)) { seen.Add(n + " never made"); continue; }
                    seen.Add(n + " id " + ((int)cat).ToString());
                    // An old name that resolves to the new tab's id is treated as stuck, since
                    // that id holds all the pieces.
                    if (cat == tab) { stuck.Add(n + " = the new tab's id"); continue; }
                    foreach (GameObject g in hammer.m_pieces)
                    {
                        Piece p = g != null ? g.GetComponent<Piece>() : null;
                        if (p != null && p.m_category == cat) stuck.Add(n + ": " + g.name);
                    }
                }
                check("archtab: the old Arch / Octagon / Longhouse tabs hold nothing (Jotunn hides an empty tab)", stuck.Count == 0, J(seen) + "; used: " + J(stuck));

                // with Bypass the pieces go back where they were
                yield return null;
                // Bypass makes Enabled false, so Apply puts back each value it wrote that nothing
                // else has changed since.
                ArchTab.Bypass = true;
                ArchTab.ApplyAndRefresh();
                List<string> stillOurs = new List<string>();
                foreach (string name in names)
                {
                    GameObject prefab = scene.GetPrefab(name); Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                    if (piece != null && piece.m_category != tab) stillOurs.Add(name);
                }
                // Passes when at least one piece has left the tab, which shows the earlier checks
                // could fail. The message lists at most the first 12 names and adds " ..." when
                // there are more.
                check("archtab: fail-first - with Bypass pieces are back outside the tab (their own tabs / next to the originals)", (stillOurs.Count > 0), stillOurs.Count.ToString() + " outside: " + J(stillOurs.Count > 12 ? stillOurs.GetRange(0, 12) : stillOurs) + (stillOurs.Count > 12 ? " ..." : ""));
                ArchTab.Bypass = false;
                // Switching back on makes Apply record the restored values as the homes and write
                // the tab again.
                ArchTab.ApplyAndRefresh();
                int back = 0;
                foreach (string name in names)
                {
                    GameObject prefab = scene.GetPrefab(name); Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                    if (piece != null && piece.m_category == tab) back++;
                }
                // The expected count leaves out the missing prefabs, since they have no Piece to
                // move.
                check("archtab: after the bypass every one is back in the tab", back == names.Count - missing.Count, back.ToString() + " of " + (names.Count - missing.Count).ToString());
            }
            finally { ArchTab.Bypass = false; try { ArchTab.ApplyAndRefresh(); } catch (Exception) { } }
            yield break;
        }
    }

    /// <summary>
    /// With its host switched off, a piece must leave every build tool but stay a registered prefab.
    /// The build tools and recipes are restored afterwards.
    /// </summary>
    internal static class KillHideTest
    {
        /// <summary>
        /// Scans every item's build PieceTable by prefab name and returns true at the first match
        /// on any tool.
        /// </summary>
        private static bool OnATool(ObjectDB db, string piece)
        {
            foreach (GameObject item in db.m_items)
            {
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                PieceTable table = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null ? drop.m_itemData.m_shared.m_buildPieces : null;
                if (table == null || table.m_pieces == null) continue;
                foreach (GameObject p in table.m_pieces) if (p != null && p.name == piece) return true;
            }
            return false;
        }

        /// <summary>
        /// Needs a loaded world and a family piece that is on some build tool, and puts back every
        /// tool's list and the recipes whatever happens.
        /// </summary>
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            ObjectDB db = ObjectDB.instance;
            if (ZNetScene.instance == null || db == null) { check("killhide", false, "needs a loaded world"); yield break; }
            // Keyed by table, so a PieceTable shared by several items is copied only once. The
            // finally block writes these copies back.
            Dictionary<PieceTable, List<GameObject>> tools = new Dictionary<PieceTable, List<GameObject>>();
            foreach (GameObject item in db.m_items)
            {
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                PieceTable table = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null ? drop.m_itemData.m_shared.m_buildPieces : null;
                if (table != null && table.m_pieces != null && !tools.ContainsKey(table)) tools[table] = new List<GameObject>(table.m_pieces);
            }
            List<Recipe> recipes = new List<Recipe>(db.m_recipes);
            string sample = null;
            // The break only leaves the loop over one tool's pieces, and the check after the tool
            // loop ends the search.
            foreach (string n in ModSplit.FamilyNames("zalnenex.architecture"))
            {
                foreach (KeyValuePair<PieceTable, List<GameObject>> tool in tools)
                    foreach (GameObject p in tool.Value) if (p != null && p.name == n) { sample = n; break; }
                if (sample != null) break;
            }
            // Skipped rather than failed, since with no family piece on a tool there is nothing to
            // hide.
            if (sample == null) { skip("killhide", "no ZalneNex Architecture piece is on any build tool in this profile"); yield break; }
            try
            {
                // Host still on: the sample must stay on its tool, so a pass in B can't come from
                // the piece never having been listed.
                ModSplit.AfterRegistration("zalnenex.qualityoflife", null, db);
                check("killhide A FAIL-FIRST: host on - " + sample + " stays on its build tool", OnATool(db, sample), "removed");
                Kill.TestOff.Add("zalnenex.qualityoflife");
                // HiddenPieces is read before the second run. For example 40 before and 52 after
                // reports 12 entries removed.
                int removed = ModSplit.HiddenPieces;
                ModSplit.AfterRegistration("zalnenex.qualityoflife", null, db);
                // The piece must leave every tool and still resolve as a prefab in ZNetScene.
                check("killhide B: host off - " + sample + " is off every build tool (" + (ModSplit.HiddenPieces - removed).ToString() + " entries removed) but still a registered prefab", !OnATool(db, sample) && ZNetScene.instance.GetPrefab(sample) != null,
                    "on a tool " + OnATool(db, sample) + ", registered " + (ZNetScene.instance.GetPrefab(sample) != null));
            }
            finally
            {
                // Lists are refilled in place with Clear and AddRange, so the same PieceTable and
                // recipe list objects get back their earlier contents.
                Kill.TestOff.Remove("zalnenex.qualityoflife");
                foreach (KeyValuePair<PieceTable, List<GameObject>> tool in tools) { tool.Key.m_pieces.Clear(); tool.Key.m_pieces.AddRange(tool.Value); }
                db.m_recipes.Clear(); db.m_recipes.AddRange(recipes);
            }
            // Logged only after the restore, with the counts of tools and recipes put back.
            log("killhide: build tools and recipes restored (" + tools.Count.ToString() + " tools, " + recipes.Count.ToString() + " recipes)");
            yield break;
        }
    }
}
