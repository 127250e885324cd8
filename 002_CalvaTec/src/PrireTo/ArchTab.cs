using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace PrireTo
{
    /// <summary>
    /// One tab of its own, "ZalneNex Architecture" (a Jotunn piece category), that holds every ZalneNex
    /// Architecture piece. Usage tags are cleared except Doors and Windows, and the two darkwood half
    /// walls keep their Walls tag. With the switch off, each piece goes back to the category and tags it
    /// had before.
    ///
    /// Jotunn's PieceManager is reached by reflection. Without it the pieces stay in their own tabs.
    /// The patch runs before Jotunn's own PieceTable.UpdateAvailable handling builds the tabs.
    /// </summary>
    internal static class ArchTab
    {
        /// <summary>The name the tab shows.</summary>
        internal const string TabName = "ZalneNex Architecture";

        /// <summary>The tabs the pieces left. The test asks Jotunn's PieceManager for these.</summary>
        internal static readonly string[] OldTabs = { "Arch", "Octagon", "Longhouse" };

        /// <summary>One switch for everything the tab does (the test sets it to watch the pieces snap back).</summary>
        internal static bool Bypass;

        /// <summary>Names that keep the Walls usage tag alongside the tab.</summary>
        internal static readonly HashSet<string> KeepWall = new HashSet<string> { "zalnenex_darkwood_wall_half", "zalnenex_darkwood_wall_half_h" };

        /// <summary>Each piece's own category and usage-tag flags, as first seen by the patch.
        /// The piece goes back there when the switch turns the tab off.</summary>
        private sealed class Home
        {
            internal Piece.PieceCategory Cat;
            internal Piece.PieceCategory WroteCat;
            internal Piece.UsageTagFlags Usage;
            internal Piece.UsageTagFlags WroteUsage;
            /// <summary>This class rewrote the piece since it was last put back. A later foreign
            /// value on the piece is recorded as a new home and is never written over.</summary>
            internal bool Ours;
        }

        private static readonly Dictionary<Piece, Home> s_home = new Dictionary<Piece, Home>();

        internal static bool Enabled
        {
            get { return !Bypass && BalanceExtra.Flag("pieces", "architecture_tab", true); }
        }

        private static readonly MethodInfo s_updateList = AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");
        private static bool Headless
        {
            // A null graphics device means nothing is rendered, as in batch mode. Then no tab is
            // made and no piece is touched.
            get { return SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null; }
        }

        // Jotunn's PieceManager by reflection. When it is missing, the pieces stay in their own tabs.
        private static object s_pm;
        private static MethodInfo s_add, s_get;
        private static bool s_linked;

        private static bool Link()
        {
            if (s_linked) return s_pm != null && s_add != null;
            // Set before the lookup, so a missing Jotunn or a throwing lookup is tried once and
            // never again.
            s_linked = true;
            try
            {
                Type pm = Type.GetType("Jotunn.Managers.PieceManager, Jotunn");
                var inst = pm != null ? pm.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static) : null;
                s_add = pm != null ? pm.GetMethod("AddPieceCategory", new Type[] { typeof(string) }) : null;
                s_get = pm != null ? pm.GetMethod("GetPieceCategory", new Type[] { typeof(string) }) : null;
                s_pm = inst != null ? inst.GetValue(null, null) : null;
            }
            catch (Exception ex) { Quiet.Once("ArchTab: Jotunn link", ex); }
            return s_pm != null && s_add != null;
        }

        private static bool AddTab(out Piece.PieceCategory cat)
        {
            // Placeholder only; callers must go by the return value.
            cat = Piece.PieceCategory.BuildingWorkbench;
            if (Headless || !Link()) return false;
            try
            {
                cat = (Piece.PieceCategory)s_add.Invoke(s_pm, new object[] { TabName });
                return true;
            }
            catch (Exception ex) { Quiet.Once("ArchTab: AddPieceCategory", ex); }
            return false;
        }

        private static bool s_haveTab;
        private static Piece.PieceCategory s_tab;

        /// <summary>The tab's category id (cached). Returns false when Jotunn's PieceManager is not
        /// around or the tab could not be made.</summary>
        internal static bool Tab(out Piece.PieceCategory cat)
        {
            // A success is cached for good. A failure is retried on the next call.
            if (!s_haveTab) s_haveTab = AddTab(out s_tab);
            cat = s_tab;
            return s_haveTab;
        }

        /// <summary>Looks up a category by name without making the tab.</summary>
        internal static bool Existing(string name, out Piece.PieceCategory cat)
        {
            cat = Piece.PieceCategory.BuildingWorkbench;
            if (!Link() || s_get == null) return false;
            try
            {
                object got = s_get.Invoke(s_pm, new object[] { name });
                // A null result cannot be cast to the enum, so it counts as no such category.
                if (got == null) return false;
                cat = (Piece.PieceCategory)got;
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Puts every registered ZalneNex Architecture piece in the tab. The category is the
        /// tab's Jotunn id, and usage tags are cleared except Doors and Windows, plus Walls for KeepWall.
        /// With the switch off, the pieces are put back. Returns the number of pieces changed.</summary>
        internal static int Apply()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || Headless) return 0;
            Piece.PieceCategory tab = Piece.PieceCategory.BuildingWorkbench;
            // Tab is asked only when enabled, so the tab is never made while off. If it cannot be
            // made, the pieces are put back as if switched off.
            bool on = Enabled && Tab(out tab);
            int changed = 0, moved = 0;
            foreach (string name in ModSplit.FamilyNames("zalnenex.architecture"))
            {
                GameObject prefab = scene.GetPrefab(name); Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (piece == null) continue;
                Home h;
                if (!s_home.TryGetValue(piece, out h))
                {
                    // first sweep: the piece's own category and usage flags go back when the tab is switched off
                    h = new Home();
                    h.Cat = piece.m_category; h.Usage = piece.m_usage;
                    s_home[piece] = h;
                }
                else
                {
                    // A value that differs from what this class last wrote came from elsewhere and
                    // becomes the new home. Example: home Furniture, the tab is written, then
                    // something sets Misc; Misc is now what switching off restores.
                    if (!h.Ours || piece.m_category != h.WroteCat) h.Cat = piece.m_category;
                    if (!h.Ours || piece.m_usage != h.WroteUsage) h.Usage = piece.m_usage;
                }
                if (on)
                {
                    // Built from the home flags, not the current ones, so every sweep gives the
                    // same result. Example: home Wall|GateDoor gives GateDoor, and a KeepWall
                    // piece with no home flags gets Wall.
                    Piece.UsageTagFlags usage = h.Usage & Piece.UsageTagFlags.GateDoor;
                    if (KeepWall.Contains(name)) usage |= Piece.UsageTagFlags.Wall;
                    if (piece.m_category != tab || piece.m_usage != usage)
                    { piece.m_category = tab; piece.m_usage = usage; changed++; }
                    // Recorded even when nothing changed, so the next sweep recognises these
                    // values as its own.
                    h.WroteCat = tab; h.WroteUsage = usage; h.Ours = true; moved++;
                }
                else if (h.Ours)
                {
                    // Each field is restored only while it still holds this class's own value. A
                    // field changed elsewhere in the meantime is left as it is.
                    if (piece.m_category == h.WroteCat) piece.m_category = h.Cat;
                    if (piece.m_usage == h.WroteUsage) piece.m_usage = h.Usage;
                    h.Ours = false; changed++;
                }
            }
            if (changed > 0)
            {
                // The returned id is discarded; the cached s_tab stays the id compared against.
                if (on) { Piece.PieceCategory real; AddTab(out real); }
                string log = on
                    ? "ZalneNex Architecture tab: " + moved + " pieces in the \"" + TabName + "\" hammer tab (Jotunn id " + ((int)tab).ToString() + "), other categories cleared except Doors and Windows (and Walls on the " + KeepWall.Count.ToString() + " half walls)."
                    : "ZalneNex Architecture tab: " + (Bypass ? "bypassed (AutoTest)" : "[pieces] architecture_tab is false") + " - the pieces are back in their own tabs / next to their originals.";
                // Logs only when the text differs from the last line, so repeated sweeps with the
                // same outcome stay silent.
                if (log != s_lastLog) { s_lastLog = log; CalvaTec.QualityOfLifePlugin.Log.LogInfo(log); }
            }
            return changed;
        }

        private static string s_lastLog;

        /// <summary>Runs Apply, then redraws the player's available pieces when anything changed.</summary>
        internal static void ApplyAndRefresh()
        {
            int changed = Apply();
            // UpdateAvailablePiecesList is private, so it is reached through the reflected method.
            // It is only called when something changed and a local player exists.
            if (changed > 0 && Player.m_localPlayer != null && s_updateList != null)
            {
                try { s_updateList.Invoke(Player.m_localPlayer, null); }
                catch (Exception ex) { Quiet.Once("ArchTab: UpdateAvailablePiecesList", ex); }
            }
        }

        /// <summary>True when the piece is on the tab's Jotunn id, or, with the tab off or missing,
        /// still on the original's category.</summary>
        internal static bool CategoryOk(Piece ours, Piece original)
        {
            if (ours == null || original == null) return false;
            // Apply runs first, so the check sees the current switch state.
            Apply();
            Piece.PieceCategory tab;
            if (Enabled && Tab(out tab)) return ours.m_category == tab;
            return ours.m_category == original.m_category;
        }
    }

    /// <summary>Applies the tab before Jotunn handles the piece table's update.</summary>
    [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
    internal static class PieceTable_UpdateAvailable_ArchTab
    {
        /// <summary>
        /// Runs this prefix ahead of Jotunn's patches on the same method, so Jotunn builds its tabs
        /// from the rewritten categories.
        /// </summary>
        [HarmonyBefore("com.jotunn.jotunn"), HarmonyPriority(800)]
        static void Prefix()
        {
            // Errors go to Quiet.Once and are swallowed, so the game's UpdateAvailable still runs.
            try { ArchTab.Apply(); }
            catch (Exception ex) { Quiet.Once("ArchTab: PieceTable.UpdateAvailable", ex); }
        }
    }
}
