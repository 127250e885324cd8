// ============================================================================
//  BalanceArchTab.cs - One build-menu tab with every architecture piece.
//
//  Every piece of the "zalnenex.architecture" family is moved into one hammer
//  tab, "ZalneNex Architecture", made with Jotunn's PieceManager (looked up
//  by reflection). While the tab is on, a piece's usage tags are cleared
//  except the doors tag, so it is not listed in a second category.
//
//  The piece's own category and usage tags are remembered the first time it
//  is seen, so switching the tab off ([pieces] architecture_tab in the
//  balance file, or Bypass) puts every piece back where it was.
//
//  The move runs in a Prefix on PieceTable.UpdateAvailable, ahead of
//  Jotunn's own patch.
// ============================================================================
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PrireTo
{
    internal static class ArchTab
    {
        internal const string TabName = "ZalneNex Architecture";

        // The old split tabs. They should hold no piece.
        internal static readonly string[] OldTabs = { "Arch", "Octagon", "Longhouse" };

        // Set by AutoTest to prove that turning the tab off puts every piece
        // back the way the stock build table has it.
        internal static bool Bypass;

        internal static bool Enabled
        {
            // Bypass overrides the balance flag, so the self-test can switch the tab off whatever
            // the balance file says.
            get { return !Bypass && BalanceExtra.Flag("pieces", "architecture_tab", true); }
        }

        // The piece's own category and usage tags, captured the first time
        // it is seen, so the tab can be switched off and the pieces put back.
        private sealed class Home
        {
            internal Piece.PieceCategory Cat;
            internal Piece.PieceCategory WroteCat;
            internal Piece.UsageTagFlags Usage;
            internal Piece.UsageTagFlags WroteUsage;
            internal bool Ours;    // the tab flags are ours; the original home is in Cat/Usage
        }
        /// <summary>
        /// Keyed by the Piece instance and never pruned, so a piece keeps its first recorded home
        /// for as long as the process runs.
        /// </summary>
        private static readonly Dictionary<Piece, Home> s_home = new Dictionary<Piece, Home>();
        private static readonly MethodInfo s_updateList =
            AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");

        // True on a headless server (no graphics device).
        private static bool Headless
        {
            get { return SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null; }
        }

        private static object s_pm;
        private static MethodInfo s_add, s_get;
        private static bool s_linked;

        private static bool Link()
        {
            // s_linked is set before the lookup, so a failed reflection lookup is never retried
            // and later calls see the same null fields.
            if (!s_linked)
            {
                s_linked = true;
                try
                {
                    Type t = Type.GetType("Jotunn.Managers.PieceManager, Jotunn");
                    PropertyInfo p = t != null ? t.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public) : null;
                    s_add = t != null ? t.GetMethod("AddPieceCategory", new[] { typeof(string) }) : null;
                    s_get = t != null ? t.GetMethod("GetPieceCategory", new[] { typeof(string) }) : null;
                    s_pm = p != null ? p.GetValue(null, null) : null;
                }
                catch (Exception e) { Quiet.Once("ArchTab: Jotunn link", e); }
            }
            // Linking needs only the instance and AddPieceCategory; GetPieceCategory may be null,
            // and Existing checks it separately.
            return s_pm != null && s_add != null;
        }

        // -- the tab -------------------------------------------------------

        private static bool s_haveTab;
        private static Piece.PieceCategory s_tab;
        private static string s_lastLog;

        private static bool AddTab(out Piece.PieceCategory cat)
        {
            // This value is what callers get when false is returned; they must check the result
            // before using it.
            cat = Piece.PieceCategory.BuildingWorkbench;
            if (Headless || !Link()) return false;
            try
            {
                cat = (Piece.PieceCategory)s_add.Invoke(s_pm, new object[] { TabName });
                return true;
            }
            catch (Exception e) { Quiet.Once("ArchTab: AddPieceCategory", e); return false; }
        }

        internal static bool Tab(out Piece.PieceCategory cat)
        {
            // A failed add leaves s_haveTab false, so it is tried again on the next call; once it
            // succeeds the category is cached.
            if (!s_haveTab) s_haveTab = AddTab(out s_tab);
            cat = s_tab;
            return s_haveTab;
        }

        internal static bool Existing(string name, out Piece.PieceCategory cat)
        {
            cat = Piece.PieceCategory.BuildingWorkbench;
            if (!Link() || s_get == null) return false;
            try
            {
                object o = s_get.Invoke(s_pm, new object[] { name });
                if (o == null) return false;
                cat = (Piece.PieceCategory)o;
                return true;
            }
            catch (Exception) { return false; }
        }

        // On or off, the family's pieces are switched. Returns how many
        // pieces actually changed.
        internal static int Apply()
        {
            ZNetScene sc = ZNetScene.instance;
            if (sc == null || Headless) return 0;

            Piece.PieceCategory cat = Piece.PieceCategory.BuildingWorkbench;
            // The && short-circuits, so the tab is never created while the switch is off or
            // bypassed.
            bool on = Enabled && Tab(out cat);
            int changed = 0, kept = 0;
            foreach (string name in ModSplit.FamilyNames("zalnenex.architecture"))
            {
                GameObject g = sc.GetPrefab(name);
                Piece p = g != null ? g.GetComponent<Piece>() : null;
                if (p == null) continue;

                Home h;
                // The first sighting records the piece's own category and tags before anything
                // here writes to it.
                if (!s_home.TryGetValue(p, out h))
                {
                    h = new Home();
                    h.Cat = p.m_category;
                    h.Usage = p.m_usage;
                    s_home[p] = h;
                }
                else
                {
                    // Anything that is not what this wrote is taken as the
                    // piece's new home value.
                    if (!h.Ours || p.m_category != h.WroteCat) h.Cat = p.m_category;
                    // A value that differs from what this last wrote was changed by someone else,
                    // so it becomes the new home instead of being overwritten on restore.
                    if (!h.Ours || p.m_usage != h.WroteUsage) h.Usage = p.m_usage;
                }

                if (on)
                {
                    // Only the doors tag survives. A piece whose home tags include LongPickup
                    // keeps just that bit; a piece without it ends with no tags.
                    Piece.UsageTagFlags u = h.Usage & Piece.UsageTagFlags.LongPickup;
                    if (p.m_category != cat || p.m_usage != u)
                    {
                        p.m_category = cat;
                        p.m_usage = u;
                        changed++;
                    }
                    // These are recorded even when nothing changed, so the next pass and the
                    // restore can tell this code's values from foreign ones.
                    h.WroteCat = cat;
                    h.WroteUsage = u;
                    h.Ours = true;
                    kept++;
                }
                else if (h.Ours)
                {
                    // A field is restored only while it still holds what this wrote, so a value
                    // set elsewhere since then is left in place.
                    if (p.m_category == h.WroteCat) p.m_category = h.Cat;
                    if (p.m_usage == h.WroteUsage) p.m_usage = h.Usage;
                    h.Ours = false;
                    // This counts as a change even if neither field was restored, which still
                    // triggers the log line and the list rebuild.
                    changed++;
                }
            }

            if (changed > 0)
            {
                Piece.PieceCategory added;
                // AddPieceCategory is invoked again with the same name on every on-switch that
                // moved pieces; its result is not used.
                if (on) AddTab(out added);

                string line = on
                    ? "ZalneNex Architecture tab: " + kept + " pieces in the \"" + TabName + "\" hammer tab (Jotunn id "
                        + (int)cat + "), other categories cleared except Doors and Windows."
                    : "ZalneNex Architecture tab: " + (Bypass ? "bypassed (AutoTest)"
                        : "[pieces] architecture_tab is false") + " - the pieces are back in their own tabs / next to their originals.";
                // Log only a change of what it is.
                if (line != s_lastLog)
                {
                    s_lastLog = line;
                    CalvaTec.QualityOfLifePlugin.Log.LogInfo(line);
                }
            }
            return changed;
        }

        // Move the pieces and, when any changed, rebuild the local player's
        // piece list so the switch shows at once.
        internal static void ApplyAndRefresh()
        {
            int changed = Apply();
            // UpdateAvailablePiecesList is private on Player and is found by reflection; it is
            // skipped when the lookup failed or no local player exists.
            if (changed > 0 && Player.m_localPlayer != null && s_updateList != null)
                try { s_updateList.Invoke(Player.m_localPlayer, null); }
                catch (Exception e) { Quiet.Once("ArchTab: UpdateAvailablePiecesList", e); }
        }

        // True when ours sits in the category it should: the tab when it is
        // on, else the original's category.
        internal static bool CategoryOk(Piece ours, Piece original)
        {
            if (ours == null || original == null) return false;
            // Apply runs first so the comparison reflects the current switch state and not a stale
            // one.
            Apply();
            Piece.PieceCategory cat;
            // When the tab cannot be made, the check falls back to the original's category even
            // though the switch is on.
            if (Enabled && Tab(out cat)) return ours.m_category == cat;
            return ours.m_category == original.m_category;
        }
    }

    // Moves the pieces before every piece table refresh, ahead of Jotunn's
    // own patch.
    [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
    internal static class PieceTable_UpdateAvailable_ArchTab
    {
        /// <summary>
        /// The high priority and HarmonyBefore make the category already moved when Jotunn's own
        /// patch reads it.
        /// </summary>
        [HarmonyPriority(800)]
        [HarmonyBefore("com.jotunn.jotunn")]
        private static void Prefix()
        {
            // A failure is logged once and swallowed, so the game's own table refresh still runs.
            try { ArchTab.Apply(); }
            catch (Exception e) { Quiet.Once("ArchTab: PieceTable.UpdateAvailable", e); }
        }
    }

    // AutoTest check of the architecture tab, including a fail-first run
    // with the tab bypassed.
    internal static class ArchTabTest
    {
        private static string J(List<string> l) { return l.Count == 0 ? "none" : string.Join(", ", l.ToArray()); }

        // The hammer's piece table.
        private static PieceTable Hammer()
        {
            GameObject o = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
            ItemDrop drop = o != null ? o.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return null;
            return drop.m_itemData.m_shared.m_buildPieces;
        }

        // The game's own usage-tag filter for the doors tag, run on a
        // throwaway table so the player's is not disturbed.
        private static HashSet<Piece> DoorsFilter(List<Piece> pieces)
        {
            HashSet<Piece> shown = new HashSet<Piece>();
            GameObject go = new GameObject("ZalneNex_ArchTabTest");
            try
            {
                PieceTable t = go.AddComponent<PieceTable>();
                foreach (Piece p in pieces) t.m_availablePieces.Add(p);
                ByUsagePieceList byUsage = new ByUsagePieceList("test");
                Piece.UsageTagFlags[] all = (Piece.UsageTagFlags[])Enum.GetValues(typeof(Piece.UsageTagFlags));
                // GetAvailablePiecesWithTag takes the tag's position in the enum's value list, not
                // the flag value itself.
                int bit = Array.IndexOf(all, Piece.UsageTagFlags.LongPickup);
                List<Piece> outList = new List<Piece>();
                byUsage.GetAvailablePiecesWithTag(bit, t, outList);
                foreach (Piece p in outList) shown.Add(p);
            }
            finally { UnityEngine.Object.Destroy(go); }
            return shown;
        }

        // A bypassed run must never be the last one, so the tab is always
        // switched back on in the finally.
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check,
                                        Action<string, string> skip)
        {
            ZNetScene scene = ZNetScene.instance;
            PieceTable hammer = Hammer();
            if (scene == null || ObjectDB.instance == null || hammer == null)
            { check("archtab", false, "needs a loaded world with the Hammer"); yield break; }
            // With the flag off there is no tab to check, so the test reports a skip and not a
            // failure.
            if (!BalanceExtra.Flag("pieces", "architecture_tab", true))
            { skip("archtab", "[pieces] architecture_tab is false in this balance file"); yield break; }

            // The tab exists and is Jotunn's custom category.
            Piece.PieceCategory cat;
            if (!check("archtab: the \"" + ArchTab.TabName + "\" tab exists (a Jotunn custom piece category)",
                       ArchTab.Tab(out cat), "Jotunn PieceManager.AddPieceCategory"))
                yield break;

            // Every path through here, including a failed check or an exception, ends in the
            // finally that switches the tab back on.
            try
            {
                ArchTab.Bypass = false;
                ArchTab.ApplyAndRefresh();

                List<string> family = ModSplit.FamilyNames("zalnenex.architecture");
                HashSet<string> famSet = new HashSet<string>(family);
                List<string> missing = new List<string>(), off = new List<string>();
                List<string> wrong = new List<string>(), tags = new List<string>(), elsewhere = new List<string>();
                List<Piece> doors = new List<Piece>();
                List<PieceTable> others = CalvaTec.DoorCategory.Tables();
                int onHammer = 0, skipped = 0;
                // A switch that is off means the piece was not built at all.
                HashSet<string> switchedOff = new HashSet<string>();
                // Pieces whose own feature switch is off are never put on the hammer, so their
                // absence counts as skipped and not as a failure.
                if (!DalriLix.OctagonRoofs.Enabled)
                    foreach (GameObject g in DalriLix.OctagonRoofs.AllPieces)
                        if (g != null) switchedOff.Add(g.name);
                if (!BralaRen.LonghousePieces.Enabled)
                    foreach (string[] p in BralaRen.LhTable.Pieces) switchedOff.Add(p[0]);
                if (!VelreVan.ArchPieces.Enabled)
                    foreach (string[] p in VelreVan.ArchTable.Pieces) switchedOff.Add(p[0]);
                if (!CalvaTec.LadderSix.Enabled) switchedOff.Add("ladder_wood_6m_dh");
                if (!CalvaTec.HeavyGateWood.Enabled) switchedOff.Add("BFP_HeavyGate_wood_dh");
                if (!CalvaTec.FenceSizes.Enabled)
                    foreach (CalvaTec.FenceSpec s in CalvaTec.FenceSizes.Specs) switchedOff.Add(s.Name);
                if (!CalvaTec.GrandGates.Enabled)
                    foreach (CalvaTec.GrandSpec s in CalvaTec.GrandGates.Specs) switchedOff.Add(s.Name);

                foreach (string name in family)
                {
                    GameObject g = scene.GetPrefab(name);
                    Piece p = g != null ? g.GetComponent<Piece>() : null;
                    if (p == null) { missing.Add(name); continue; }
                    if (!hammer.m_pieces.Contains(g))
                    {
                        if (switchedOff.Contains(name)) skipped++;
                        else off.Add(name);
                    }
                    if (p.m_category != cat) wrong.Add(name + " (" + (int)p.m_category + ")");
                    bool door = CalvaTec.DoorCategory.IsDoor(p);
                    if (door) doors.Add(p);
                    Piece.UsageTagFlags bad = p.m_usage & ~Piece.UsageTagFlags.LongPickup;
                    // A non-door must have no tags at all, while a door must keep LongPickup and
                    // nothing else.
                    if (bad != 0 || (door && (p.m_usage & Piece.UsageTagFlags.LongPickup) == 0))
                        tags.Add(name + " (" + p.m_usage + ")");
                    foreach (PieceTable t in others)
                        if (t != hammer && t.m_pieces.Contains(g)) elsewhere.Add(name + " on " + t.name);
                    if (hammer.m_pieces.Contains(g) && p.m_category == cat) onHammer++;
                }
                check("archtab: every ZalneNex Architecture prefab is registered", missing.Count == 0
                      && family.Count > 0, family.Count + " names; missing: " + J(missing));
                check("archtab: every one whose family is switched on is on the hammer", off.Count == 0,
                      onHammer + " in the tab on the hammer, " + skipped + " off the menu by their own switch "
                      + "([qol] octagon_roofs / longhouse_pieces / ...); not on the hammer: " + J(off));
                check("archtab: every one is in the \"" + ArchTab.TabName + "\" tab (Jotunn id "
                      + (int)cat + ")", wrong.Count == 0, "outside: " + J(wrong));
                check("archtab: in no other build-menu category - usage tags cleared, Doors and Windows kept on doors / gates (" + doors.Count + ")",
                      tags.Count == 0, "wrong tags: " + J(tags));
                check("archtab: on no other build table", elsewhere.Count == 0, J(elsewhere));

                // The game's own Doors and Windows filter still lists the gates.
                HashSet<Piece> filtered = DoorsFilter(doors);
                check("archtab: the game's own Categories filter still shows every ZalneNex gate under Doors and Windows",
                      doors.Count > 0 && filtered.Count == doors.Count,
                      filtered.Count + " of " + doors.Count + " shown");

                // The tab holds only the family, and the old split tabs hold nothing
                List<string> inTab = new List<string>(), leftover = new List<string>(), used = new List<string>();
                foreach (string name in ArchTab.OldTabs)
                {
                    Piece.PieceCategory oldCat;
                    if (!ArchTab.Existing(name, out oldCat)) { used.Add(name + " never made"); continue; }
                    used.Add(name + " id " + (int)oldCat);
                    // An old tab sharing the new tab's id would put the new tab under the old
                    // name, so it is reported as a leftover.
                    if (oldCat == cat) { leftover.Add(name + " = the new tab's id"); continue; }
                    foreach (GameObject g in hammer.m_pieces)
                    {
                        Piece p = g != null ? g.GetComponent<Piece>() : null;
                        if (p != null && p.m_category == oldCat) leftover.Add(name + ": " + g.name);
                    }
                }
                foreach (GameObject g in hammer.m_pieces)
                {
                    Piece p = g != null ? g.GetComponent<Piece>() : null;
                    if (p != null && p.m_category == cat && !famSet.Contains(g.name)) inTab.Add(g.name);
                }
                check("archtab: the tab holds only ZalneNex Architecture pieces", inTab.Count == 0, J(inTab));
                check("archtab: the old Arch / Octagon / Longhouse tabs hold nothing (Jotunn hides an empty tab)",
                      leftover.Count == 0, J(used) + "; used: " + J(leftover));

                // Letting one frame pass lets the refreshed piece list settle before the bypass
                // run.
                yield return null;

                // A bypassed rebuild puts every piece back outside the tab.
                ArchTab.Bypass = true;
                ArchTab.ApplyAndRefresh();
                List<string> leaked = new List<string>();
                foreach (string name in family)
                {
                    GameObject g = scene.GetPrefab(name);
                    Piece p = g != null ? g.GetComponent<Piece>() : null;
                    if (p != null && p.m_category != cat) leaked.Add(name);
                }
                // This passes only when some pieces left the tab, proving the check can fail; with
                // no home outside the tab it would fail.
                check("archtab: fail-first - with Bypass pieces are back outside the tab (their own tabs / next to the originals)",
                      leaked.Count > 0, leaked.Count + " outside: " + J(leaked.Count > 12 ? leaked.GetRange(0, 12) : leaked)
                      + (leaked.Count > 12 ? " ..." : ""));

                ArchTab.Bypass = false;
                ArchTab.ApplyAndRefresh();
                int back = 0;
                foreach (string name in family)
                {
                    GameObject g = scene.GetPrefab(name);
                    Piece p = g != null ? g.GetComponent<Piece>() : null;
                    if (p != null && p.m_category == cat) back++;
                }
                // Missing prefabs are excluded, so e.g. 40 names with 2 missing need 38 back in
                // the tab.
                check("archtab: after the bypass every one is back in the tab", back == family.Count - missing.Count,
                      back + " of " + (family.Count - missing.Count));
            }
            finally
            {
                // Bypass is cleared again in case an exception left it set; a failure in the
                // refresh is swallowed so the finally always completes.
                ArchTab.Bypass = false;
                try { ArchTab.ApplyAndRefresh(); }
                catch (Exception) { }
            }
        }
    }
}
