/*
 * Adds a per-PC switch that makes the map depend on having a Map item equipped, wired into the
 * game through Harmony patches. MapItemSettingsRow clones the Gameplay tab's key-hints switch into
 * a new row when the panel initializes, and writes its state to MapItem.SetOptIn before OK is
 * handled. The database, scene and spawn patches call MapItem.Apply and RegisterScene so the item
 * exists wherever a database is filled, and the local player's spawn reloads the setting and
 * clears MapItem's cache. With the switch on, the minimap patches drop the small map and close the
 * large one unless MapItem.Equipped is true, while MapItem.Gated blocks exploring, discovering
 * places and bare map-table use. Other patches keep one Map equipped at a time, keep Maps out of
 * the tombstone, and add the /mapitem console command.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CalvaTec
{
    /// <summary>
    /// A switch for this PC: the map needs the map item.
    ///
    /// With the switch on there is no minimap, and the big map only stays open
    /// while a Map is equipped. Exploring, discovering places and reading or
    /// writing map tables are held back until a Map is in your hand.
    /// </summary>
    internal static class MapItemSettingsRow
    {
        /// <summary>
        /// Resolved by name when the class loads; if the type is absent this is null, Available is
        /// false, and both settings patches are skipped through Prepare.
        /// </summary>
        internal static readonly Type GameplayType = AccessTools.TypeByName("Valheim.SettingsGui.GameplaySettings");
        /// <summary>
        /// The private field holding the existing key-hints Toggle, which Build uses as the
        /// template to clone.
        /// </summary>
        private static readonly FieldInfo s_src = GameplayType != null ? AccessTools.Field(GameplayType, "m_showKeyHints") : null;
        /// <summary>
        /// Build and Find locate the row by this GameObject name, so a second Build on the same
        /// panel reuses the row instead of cloning another one.
        /// </summary>
        internal const string RowName = "ZalneNexMapItemRow";
        internal const string Label = "Map needs the map item";
        /// <summary>
        /// Outcome of the last Build attempt, either the reason no row was made or a summary of
        /// where it went; only the success text is logged.
        /// </summary>
        internal static string LastBuild = "not built yet";

        internal static bool Available { get { return GameplayType != null && s_src != null; } }

        /// <summary>
        /// Depth-first search in child order that also checks t itself, returning the first match
        /// or null; it recurses once per level of the hierarchy.
        /// </summary>
        private static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform r = FindDeep(t.GetChild(i), name);
                if (r != null) return r;
            }
            return null;
        }

        /// <summary>
        /// Uses reflection so any text component type is covered without referencing it directly: a
        /// component qualifies when its type name contains "Text" and it has a writable string
        /// "text" property. Inactive children are included, so UnityEngine.UI.Text on a hidden
        /// label still counts.
        /// </summary>
        internal static List<Component> Texts(Transform t)
        {
            List<Component> found = new List<Component>();
            Component[] all = t.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < all.Length; i++)
            {
                Component c = all[i];
                if (c == null) continue;
                if (c.GetType().Name.IndexOf("Text", StringComparison.Ordinal) < 0) continue;
                PropertyInfo p = c.GetType().GetProperty("text", typeof(string));
                if (p != null && p.CanWrite) found.Add(c);
            }
            return found;
        }

        internal static string TextOf(Component c)
        {
            // Returns null for a null component, for a type with no string "text" property, or
            // when the value is not a string.
            PropertyInfo p = c != null ? c.GetType().GetProperty("text", typeof(string)) : null;
            return p == null ? null : p.GetValue(c, null) as string;
        }

        internal static Transform RowTransform(Component gameplay)
        {
            if (gameplay == null) return null;
            return FindDeep(gameplay.transform, RowName);
        }

        internal static Toggle Find(Component gameplay)
        {
            Transform row = RowTransform(gameplay);
            // Takes the first Toggle under the row, including inactive ones, which is the same
            // lookup Build uses on a fresh clone.
            return row == null ? null : row.GetComponentInChildren<Toggle>(true);
        }

        /// <summary>
        /// When the row already exists, only its state is synced; otherwise the key-hints switch is
        /// cloned once. Both paths end by setting the switch to MapItem.OptIn.
        /// </summary>
        internal static void Build(Component gameplay)
        {
            if (gameplay == null || !Available) return;
            Toggle t = Find(gameplay);
            if (t == null)
            {
                Toggle vanilla = s_src.GetValue(gameplay) as Toggle;
                if (vanilla == null)
                {
                    LastBuild = "vanilla 'Show key hints' switch not found - no row";
                    return;
                }
                // Copy the whole switch with everything on it - toggle, background,
                // check, and its labels - then rename it. When the switch carries no
                // label of its own, its wrapping parent is copied instead.
                Transform vt = vanilla.transform;
                // The parent is climbed only when it holds no Toggle but this one, because cloning
                // a parent with several switches would copy all of them into the new row.
                if (Texts(vt).Count == 0 && vt.parent != null &&
                    vt.parent.GetComponentsInChildren<Toggle>(true).Length == 1) vt = vt.parent;
                // Instantiate needs a parent to attach the clone beside the original, so a switch
                // at the root gives no row.
                if (vt.parent == null)
                {
                    LastBuild = "the switch has no parent - no row";
                    return;
                }
                // The clone goes under the same parent as the source so it inherits the same
                // layout, and it is renamed so Find can locate it later.
                GameObject row = UnityEngine.Object.Instantiate(vt.gameObject, vt.parent);
                row.name = RowName;
                // Sibling index plus one places the row directly after the source; inside a layout
                // group that makes it appear just below the key-hints switch.
                row.transform.SetSiblingIndex(vt.GetSiblingIndex() + 1);
                // the copy gets no gamepad hooks of its own
                UIGamePad[] pads = row.GetComponentsInChildren<UIGamePad>(true);
                // DestroyImmediate removes the components right away, so they are already gone for
                // the rest of this method.
                for (int i = 0; i < pads.Length; i++) UnityEngine.Object.DestroyImmediate(pads[i]);
                t = row.GetComponentInChildren<Toggle>(true);
                // Destroy is deferred to the end of the frame, so the orphan clone stays briefly;
                // t is not used after this return.
                if (t == null) { UnityEngine.Object.Destroy(row); LastBuild = "the copy has no switch - no row"; return; }
                // A fresh event drops any persistent listeners copied from the key-hints switch,
                // so flipping the new row cannot change that setting.
                t.onValueChanged = new Toggle.ToggleEvent();
                // keep the switch, new words
                List<Component> texts = Texts(row.transform);
                // Every text in the copy gets the same Label, including secondary texts such as a
                // description, so none of the old key-hints wording survives.
                for (int i = 0; i < texts.Count; i++)
                {
                    PropertyInfo p = texts[i].GetType().GetProperty("text", typeof(string));
                    p.SetValue(texts[i], Label, null);
                }
                // The child count already includes the new row. Example: "row made under 'List'
                // (VerticalLayoutGroup, 9 children) after 'KeyHints', 1 label(s)".
                LayoutGroup l = vt.parent.GetComponent<LayoutGroup>();
                LastBuild = "row made under '" + vt.parent.name + "' (" + (l != null ? l.GetType().Name : "no layout group")
                    + ", " + vt.parent.childCount + " children) after '" + vt.name + "', " + texts.Count + " label(s)";
                MapItem.Log("Map item: Settings > Gameplay row " + LastBuild + ".");
            }
            // Without notify, so syncing the switch on every panel open fires no listener.
            t.SetIsOnWithoutNotify(MapItem.OptIn);
        }

        /// <summary>
        /// Only the row's current state is compared, so pressing OK with the switch unchanged never
        /// calls SetOptIn; a panel without the row does nothing.
        /// </summary>
        internal static void Save(Component gameplay)
        {
            Toggle t = Find(gameplay);
            if (t == null) return;
            if (t.isOn != MapItem.OptIn) MapItem.SetOptIn(t.isOn);
        }
    }

    // --- the row, on the Gameplay tab, with the other switches -------------

    [HarmonyPatch]
    internal static class GameplaySettings_Initialize_MapItem338
    {
        private static MethodBase TargetMethod()
        {
            // Returns null when the type is missing, and Prepare checks the same result, so
            // Harmony never receives a null target.
            return MapItemSettingsRow.GameplayType == null ? null
                : AccessTools.Method(MapItemSettingsRow.GameplayType, "Initialize");
        }

        private static bool Prepare() { return MapItemSettingsRow.Available && TargetMethod() != null; }

        /// <summary>
        /// Runs after the panel's Initialize; the catch keeps a failed row from reaching the game's
        /// own code, so the settings panel still opens.
        /// </summary>
        private static void Postfix(Component __instance)
        {
            try { MapItemSettingsRow.Build(__instance); }
            catch (Exception ex) { PrireTo.Quiet.Once("MapItem: Settings row", ex); }
        }
    }

    [HarmonyPatch]
    internal static class GameplaySettings_OnOkAsync_MapItem338
    {
        private static MethodBase TargetMethod()
        {
            return MapItemSettingsRow.GameplayType == null ? null
                : AccessTools.Method(MapItemSettingsRow.GameplayType, "OnOkAsync");
        }

        private static bool Prepare() { return MapItemSettingsRow.Available && TargetMethod() != null; }

        /// <summary>
        /// First priority with a prefix means the switch is read before other prefixes and before
        /// the game's own OK handling.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Component __instance)
        {
            try { MapItemSettingsRow.Save(__instance); }
            catch (Exception ex) { PrireTo.Quiet.Once("MapItem: Settings OK", ex); }
        }
    }

    // --- the item, on every database ----------------------------------------

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_MapItem338
    {
        /// <summary>
        /// If the method cannot be found, Prepare returns false and the patch is skipped rather
        /// than failing to apply.
        /// </summary>
        private static bool Prepare() { return AccessTools.Method(typeof(ObjectDB), "Awake") != null; }

        [HarmonyAfter("zalnenex.tools")]
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(ObjectDB __instance)
        {
            try
            {
                // Apply runs after the other database patches from the same owner, so the item is
                // added to a database already changed by them; it runs both on Awake and on
                // CopyOtherDB, since either can fill a database. QoL hosts the map item, so its
                // switch, not the terrain host's, hides it.
                PrireTo.SafetyNet.Run("zalnenex.tools", PrireTo.ModSplit.QolGuid, __instance, () => MapItem.Apply(__instance));
            }
            catch (Exception ex) { MapItem.Warn("Map item could not be registered: " + ex); }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDB_CopyOtherDB_MapItem338
    {
        /// <summary>
        /// Same ordering as the Awake patch: after the owner's other patches, with low priority.
        /// </summary>
        private static bool Prepare() { return AccessTools.Method(typeof(ObjectDB), "CopyOtherDB") != null; }

        [HarmonyAfter("zalnenex.tools")]
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(ObjectDB __instance)
        {
            try
            {
                PrireTo.SafetyNet.Run("zalnenex.tools", PrireTo.ModSplit.QolGuid, __instance, () => MapItem.Apply(__instance));
            }
            catch (Exception ex) { MapItem.Warn("Map item could not be registered: " + ex); }
        }
    }

    // --- the scene ----------------------------------------------------------
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_MapItem338
    {
        private static bool Prepare() { return AccessTools.Method(typeof(ZNetScene), "Awake") != null; }

        [HarmonyPriority(Priority.Low)]
        [HarmonyAfter("zalnenex.tools")]
        private static void Postfix(ZNetScene __instance)
        {
            try
            {
                // No database is in hand here, so null is passed; RegisterScene runs first, then
                // Apply runs on the current database if one exists.
                PrireTo.SafetyNet.Run("zalnenex.tools", PrireTo.ModSplit.QolGuid, null, delegate
                {
                    MapItem.RegisterScene(__instance);
                    if (ObjectDB.instance != null) MapItem.Apply(ObjectDB.instance);
                });
            }
            catch (Exception ex) { MapItem.Warn("Map item could not be registered: " + ex); }
        }
    }

    // --- the local player's setting is read on spawn ------------------------
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_MapItem338
    {
        private static bool Prepare() { return AccessTools.Method(typeof(Player), "OnSpawned") != null; }

        private static void Postfix(Player __instance)
        {
            try
            {
                // The setting is loaded only for the local player, and the cache is cleared after
                // Load so later checks see the new value.
                if (__instance == Player.m_localPlayer)
                {
                    MapItem.Load();
                    MapItem.InvalidateCache();
                }
                // Runs for every spawned player, so a database that appeared after Awake and
                // CopyOtherDB still gets the item.
                if (ObjectDB.instance != null) MapItem.Apply(ObjectDB.instance); // late databases
            }
            catch (Exception ex) { PrireTo.Quiet.Once("MapItem: Player.OnSpawned", ex); }
        }
    }

    // --- no minimap; the big map only while the item is in your hand -------
    [HarmonyPatch(typeof(Minimap), "SetMapMode")]
    internal static class Minimap_SetMapMode_MapItem338
    {
        private static bool Prepare() { return AccessTools.Method(typeof(Minimap), "SetMapMode") != null; }

        [HarmonyPriority(Priority.First)]
        private static void Prefix(Minimap __instance, ref Minimap.MapMode mode)
        {
            try
            {
                // A request to close passes through unchanged, and with the switch off every
                // request does.
                if (mode == Minimap.MapMode.None || !MapItem.MapOn()) return;
                // big to small: counted as a close request
                if (mode == Minimap.MapMode.Small && __instance != null &&
                    __instance.m_mode == Minimap.MapMode.Large) MapItem.TestCloseRequests++;
                // Small always becomes None, so going from large to small closes the map
                // completely; Large becomes None unless the local player has a Map equipped.
                if (mode == Minimap.MapMode.Small || !MapItem.Equipped(Player.m_localPlayer))
                    mode = Minimap.MapMode.None;
            }
            catch (Exception ex) { PrireTo.Quiet.Once("MapItem: SetMapMode", ex); }
        }
    }

    // Every frame: close the little map, close the big map once the item is
    // no longer equipped, and open the map on the map key when it is closed.
    [HarmonyPatch(typeof(Minimap), "Update")]
    internal static class Minimap_Update_MapItem338
    {
        private static bool Prepare() { return AccessTools.Method(typeof(Minimap), "Update") != null; }

        private static void Prefix(Minimap __instance)
        {
            const string HERE = "MapItem: Minimap.Update";
            try
            {
                // Runs before every Minimap.Update; with the switch off it does nothing.
                if (__instance == null || !MapItem.MapOn()) return;
                Player p = Player.m_localPlayer;
                // With no player, or a dead one, the map is left in whatever mode it has.
                if (p == null || p.IsDead()) return;
                Minimap.MapMode mode = __instance.m_mode;
                // This SetMapMode call passes through the SetMapMode prefix too, where None is let
                // through untouched.
                if (mode == Minimap.MapMode.Small || (mode == Minimap.MapMode.Large && !MapItem.Equipped(p)))
                    __instance.SetMapMode(Minimap.MapMode.None);
                // m_mode is read again after the possible close, so a large map shut in this frame
                // can still be reopened by the map key in the same frame.
                if (__instance.m_mode == Minimap.MapMode.None && MapItem.MapKeyPressed() && MapItem.InputFree())
                    MapItem.OpenOnKey(__instance);
            }
            catch (Exception ex) { PrireTo.Quiet.Once(HERE, ex); }
        }
    }

    // --- no exploring without the item --------------------------------------
    [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
    internal static class Minimap_UpdateExplore_MapItem338
    {
        private static bool Prepare()
        {
            // The patch exists only when the explore-timer field was found by reflection, because
            // the prefix writes to it.
            return MapItem.s_exploreTimer != null && AccessTools.Method(typeof(Minimap), "UpdateExplore") != null;
        }

        [HarmonyPriority(Priority.First)]
        private static void Prefix(Minimap __instance)
        {
            try
            {
                // While gated, the explore timer is reset to 0 before every UpdateExplore call.
                if (__instance != null && MapItem.Gated()) MapItem.s_exploreTimer.SetValue(__instance, 0f);
            }
            catch (Exception ex) { PrireTo.Quiet.Once("MapItem: UpdateExplore", ex); }
        }
    }

    // --- no discovered places without the item ------------------------------
    [HarmonyPatch(typeof(Minimap), "DiscoverLocation", new Type[] { typeof(Vector3), typeof(Minimap.PinType), typeof(string), typeof(bool) })]
    internal static class Minimap_DiscoverLocation_MapItem338
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(Minimap), "DiscoverLocation",
                new Type[] { typeof(Vector3), typeof(Minimap.PinType), typeof(string), typeof(bool) }) != null;
        }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(ref bool __result)
        {
            try
            {
                if (!MapItem.Gated()) return true;
                MapItem.Hint("Equip your Map to mark this place on it.");
                __result = false;
                return false;
            }
            catch (Exception ex)
            {
                PrireTo.Quiet.Once("MapItem: DiscoverLocation", ex);
                return true;
            }
        }
    }

    // --- the map table wants the item too -----------------------------------
    [HarmonyPatch(typeof(MapTable), "OnRead", new Type[] { typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData), typeof(bool) })]
    internal static class MapTable_OnRead_MapItem338
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(MapTable), "OnRead",
                new Type[] { typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData), typeof(bool) }) != null;
        }

        [HarmonyPriority(Priority.Low)]
        private static bool Prefix(Humanoid user, ItemDrop.ItemData item, bool showMessage, ref bool __result)
        {
            try
            {
                // Only the local player's bare interaction is gated: using an item on the table, a
                // missing user or another character all pass to the original.
                if (item != null || user == null || user != Player.m_localPlayer || !MapItem.Gated()) return true;
                // The hint respects the caller's showMessage, so quiet checks stay silent while
                // still being refused.
                if (showMessage) MapItem.Hint("Equip your Map to read the table.");
                __result = false;
                return false;
            }
            catch (Exception ex)
            {
                PrireTo.Quiet.Once("MapItem: MapTable.OnRead", ex);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(MapTable), "OnWrite")]
    internal static class MapTable_OnWrite_MapItem338
    {
        private static bool Prepare() { return AccessTools.Method(typeof(MapTable), "OnWrite") != null; }

        [HarmonyPriority(Priority.Low)]
        private static bool Prefix(Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                // Same gate as reading, but writing has no showMessage argument, so the hint is
                // always shown.
                if (item != null || user == null || user != Player.m_localPlayer || !MapItem.Gated()) return true;
                MapItem.Hint("Equip your Map to write to the table.");
                __result = false;
                return false;
            }
            catch (Exception ex)
            {
                PrireTo.Quiet.Once("MapItem: MapTable.OnWrite", ex);
                return true;
            }
        }
    }

    [HarmonyPatch]
    internal static class MapTable_HoverText_MapItem338
    {
        /// <summary>
        /// Only the hover methods that exist are returned, and Prepare requires at least one, so
        /// the target list is never empty.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            List<MethodBase> targets = new List<MethodBase>();
            MethodInfo read = AccessTools.Method(typeof(MapTable), "GetReadHoverText");
            MethodInfo write = AccessTools.Method(typeof(MapTable), "GetWriteHoverText");
            if (read != null) targets.Add(read);
            if (write != null) targets.Add(write);
            return targets;
        }

        private static bool Prepare()
        {
            return AccessTools.Method(typeof(MapTable), "GetReadHoverText") != null
                || AccessTools.Method(typeof(MapTable), "GetWriteHoverText") != null;
        }

        private static void Postfix(ref string __result)
        {
            try
            {
                // A null hover text is left alone; otherwise an orange rich-text line is appended
                // while gated.
                if (__result != null && MapItem.Gated())
                    __result = __result + "\n<color=orange>Needs your Map equipped</color>";
            }
            catch (Exception ex) { PrireTo.Quiet.Once("MapItem: MapTable hover", ex); }
        }
    }

    // --- one Map equipped at a time -----------------------------------------
    [HarmonyPatch(typeof(Humanoid), "EquipItem", new Type[] { typeof(ItemDrop.ItemData), typeof(bool) })]
    internal static class Humanoid_EquipItem_MapItem338
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(Humanoid), "EquipItem", new Type[] { typeof(ItemDrop.ItemData), typeof(bool) }) != null;
        }

        // Runs before the named Harmony id and at first priority, so other Maps are already
        // unequipped before those patches see the equip.
        [HarmonyBefore("shudnal.ExtraSlots")]
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            try
            {
                Player p = __instance as Player;
                if (p == null || !MapItem.IsMap(item)) return;
                // Every Map already equipped, except the one being equipped, is unequipped, which
                // leaves at most one Map after the equip.
                foreach (ItemDrop.ItemData other in MapItem.EquippedMaps(p))
                {
                    if (other != item) p.UnequipItem(other, false);
                }
                MapItem.InvalidateCache();
            }
            catch (Exception ex) { PrireTo.Quiet.Once("MapItem: EquipItem", ex); }
        }

        private static void Postfix(ItemDrop.ItemData item)
        {
            // Cleared again once the equip has finished, because the prefix cleared the cache
            // before the new Map was actually on.
            if (MapItem.IsMap(item)) MapItem.InvalidateCache();
        }
    }

    // --- the Map is kept out of the tombstone -------------------------------
    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    internal static class Player_CreateTombStone_MapItem338
    {
        private static bool Prepare() { return AccessTools.Method(typeof(Player), "CreateTombStone") != null; }

        /// <summary>
        /// __state carries the removed Maps to the Finalizer; it stays null for other players or
        /// when taking them out fails, and then nothing is put back.
        /// </summary>
        private static void Prefix(Player __instance, out List<ItemDrop.ItemData> __state)
        {
            __state = null;
            try
            {
                if (__instance == Player.m_localPlayer) __state = MapItem.TakeOut(__instance);
            }
            catch (Exception ex) { PrireTo.Quiet.Once("MapItem: tombstone (take out)", ex); }
        }

        /// <summary>
        /// A Harmony finalizer runs even when CreateTombStone throws, so the Maps are returned
        /// either way; with a void return it does not swallow the exception.
        /// </summary>
        private static void Finalizer(Player __instance, List<ItemDrop.ItemData> __state)
        {
            try
            {
                if (__state != null) MapItem.PutBack(__instance, __state);
            }
            catch (Exception ex) { PrireTo.Quiet.Once("MapItem: tombstone (put back)", ex); }
        }
    }

    // --- /mapitem -----------------------------------------------------------
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class Terminal_InitTerminal_MapItem338
    {
        private static bool Prepare() { return AccessTools.Method(typeof(Terminal), "InitTerminal") != null; }

        private static void Postfix()
        {
            try
            {
                // Registered on every InitTerminal call, with MapItem.OnCommand handling the
                // arguments.
                new Terminal.ConsoleCommand("mapitem",
                    "on | off - ZalneNex: Map needs the map item (no minimap; equip a Map to use the map) - this PC only",
                    new Terminal.ConsoleEvent(MapItem.OnCommand),
                    false, false, false, false, false, false, null, false, false, false);
            }
            catch (Exception ex) { PrireTo.Quiet.Once("MapItem: register /mapitem", ex); }
        }
    }
}
