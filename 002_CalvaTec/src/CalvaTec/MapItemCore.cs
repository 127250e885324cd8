/*
 * Builds a one-slot utility item named ZalneNexMap by cloning a base item prefab (JuteRed unless
 * [map_item] base_item names another). The clone is registered with ZNetScene and ObjectDB, and a
 * recipe is kept whose station, level and cost are re-read from the same section on every Apply.
 * This PC's opt-in is read from and written to a small text file. MapOn combines the opt-in with
 * the section's enabled flag, and Gated and OpenOnKey then ask whether the local player has a Map
 * equipped, an answer cached for one frame. The Test fields override the saved choice,
 * keep_on_death, the key press and the file path. TakeOut and PutBack lift Maps out of the
 * inventory and return them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    /// <summary>
    /// The map item: the ZalneNexMap utility item and its recipe from [map_item], this PC's switch
    /// (saved in BepInEx/config/ZalneNex.mapitem.txt), and the equipped checks the map patches gate on.
    /// </summary>
    internal static class MapItem
    {
        internal const string ItemName = "ZalneNexMap";
        private const string Sec = "map_item";

        /// <summary>
        /// Resolved once when the class is first used, as a handle to Minimap's non-public
        /// m_exploreTimer field.
        /// </summary>
        internal static readonly FieldInfo s_exploreTimer = AccessTools.Field(typeof(Minimap), "m_exploreTimer");

        // -1 = this PC's saved choice; 0 / 1 = forced off / on by a test.
        internal static int TestOptIn = -1;
        /// <summary>
        /// Same -1/0/1 convention as TestOptIn, overriding the keep_on_death flag.
        /// </summary>
        internal static int TestKeep = -1;
        /// <summary>
        /// A one-shot fake Map key press, consumed by the next MapKeyPressed call.
        /// </summary>
        internal static bool TestKey;
        internal static int TestCloseRequests;
        /// <summary>
        /// When set, this replaces the file under the BepInEx config folder for both Load and
        /// SetOptIn.
        /// </summary>
        internal static string TestFilePath;

        /// <summary>
        /// Status strings for reports: Prefab fills LookNote and BaseUsed, and Apply fills
        /// RecipeNote. Their defaults stand until then.
        /// </summary>
        internal static string LookNote = "linen (not made yet)";
        internal static string RecipeNote = "not made yet";
        internal static string BaseUsed = "";

        private static bool s_optIn;
        /// <summary>
        /// Built once and reused, so ZNetScene and ObjectDB both hold the very same prefab object.
        /// </summary>
        private static GameObject s_prefab;
        private static Recipe s_recipe;
        /// <summary>
        /// Time.frameCount is never negative, so -1 forces the next Equipped call to recount.
        /// </summary>
        private static int s_cacheFrame = -1;
        private static bool s_cacheEquipped;
        /// <summary>
        /// The earliest Time.time at which Hint may show another message.
        /// </summary>
        private static float s_nextHint;

        internal static bool Enabled { get { return PrireTo.BalanceExtra.Flag(Sec, "enabled", true); } }
        internal static bool HasGraphics { get { return SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null; } }
        internal static bool OptIn { get { return TestOptIn >= 0 ? TestOptIn == 1 : s_optIn; } }
        internal static string BaseItem { get { return PrireTo.BalanceExtra.Str(Sec, "base_item", "JuteRed"); } }
        internal static string Cost { get { return PrireTo.BalanceExtra.Str(Sec, "cost", "DeerHide:2,Resin:2"); } }
        private static string FilePath { get { return TestFilePath ?? Path.Combine(Paths.ConfigPath, "ZalneNex.mapitem.txt"); } }

        internal static void Log(string msg) { Debug.Log("[ZalneNex] " + msg); }
        internal static void Warn(string msg) { Debug.LogWarning("[ZalneNex] " + msg); }

        // The map rules apply: the item is on for everyone and this PC opted in.
        internal static bool MapOn() { return Enabled && OptIn; }

        // The map rules apply and no Map is in the local player's hand.
        internal static bool Gated() { return MapOn() && !Equipped(Player.m_localPlayer); }

        /// <summary>
        /// s_optIn is reset to false first, so a missing file, an unreadable file or no map_item
        /// line all mean off.
        /// </summary>
        internal static void Load()
        {
            s_optIn = false;
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    string[] kv = line.Split('=');
                    // Only lines with exactly one '=' count, and the last map_item line wins. For
                    // example, "map_item = TRUE" gives on, while "map_item = yes" gives off.
                    if (kv.Length == 2 && kv[0].Trim() == "map_item") s_optIn = kv[1].Trim().ToLowerInvariant() == "true";
                }
            }
            catch (Exception ex) { PrireTo.Quiet.Once("MapItem: read " + FilePath, ex); }
        }

        internal static void SetOptIn(bool on)
        {
            s_optIn = on;
            // The in-memory value is already set, so a failed write still changes this session and
            // only the saved file stays stale.
            try { File.WriteAllText(FilePath, "# ZalneNex: Map needs the map item (this PC only)\nmap_item = " + (on ? "true" : "false") + "\n"); }
            catch (Exception ex) { PrireTo.Quiet.Once("MapItem: write " + FilePath, ex); }
            InvalidateCache();
            // The recipe's visibility depends on OptIn, so it is refreshed right after the switch.
            RefreshRecipe();
        }

        internal static void InvalidateCache() { s_cacheFrame = -1; }

        internal static bool IsMap(ItemDrop.ItemData item)
        {
            // Matching is by drop prefab name, so any item whose m_dropPrefab is named ZalneNexMap
            // counts as a Map.
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == ItemName;
        }

        internal static List<ItemDrop.ItemData> EquippedMaps(Player p)
        {
            var maps = new List<ItemDrop.ItemData>();
            // A missing player or inventory gives an empty list, which Equipped reads as not
            // equipped.
            if (p == null || p.GetInventory() == null) return maps;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
            {
                if (IsMap(it) && p.IsItemEquiped(it)) maps.Add(it);
            }
            return maps;
        }

        // Cached for the frame; equip changes call InvalidateCache.
        internal static bool Equipped(Player p)
        {
            if (p == null) return false;
            // Only the local player's answer is cached. Other players are always recounted and
            // never touch the cache.
            if (s_cacheFrame == Time.frameCount && p == Player.m_localPlayer) return s_cacheEquipped;
            bool eq = EquippedMaps(p).Count > 0;
            if (p == Player.m_localPlayer) { s_cacheFrame = Time.frameCount; s_cacheEquipped = eq; }
            return eq;
        }

        internal static bool MapKeyPressed()
        {
            // The test's key press counts once, like the game's own key-down.
            if (TestKey) { TestKey = false; return true; }
            return ZInput.GetButtonDown("Map");
        }

        internal static bool InputFree()
        {
            // Input counts as free only while the console, text input, menu and inventory are all
            // hidden.
            return !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible();
        }

        internal static bool OpenOnKey(Minimap mm)
        {
            if (mm == null || !MapOn()) return false;
            if (!Equipped(Player.m_localPlayer))
            {
                Hint("Equip your Map to open it.");
                return false;
            }
            mm.SetMapMode(Minimap.MapMode.Large);
            // Returns true only if the minimap actually ended up in Large mode after the request.
            return mm.m_mode == Minimap.MapMode.Large;
        }

        internal static void Hint(string msg)
        {
            Player p = Player.m_localPlayer;
            if (p == null || Time.time < s_nextHint) return;
            // Hints are throttled to one every 2 seconds. A hint at Time.time 10 blocks the next
            // until 12, and a blocked hint is dropped, not queued.
            s_nextHint = Time.time + 2f;
            p.Message(MessageHud.MessageType.Center, msg);
        }

        // The Maps that stay with the player on death; null when keep_on_death is off.
        internal static List<ItemDrop.ItemData> TakeOut(Player p)
        {
            // TestKeep at 0 or 1 overrides the config, and -1 reads keep_on_death, which defaults
            // to off.
            bool keep = TestKeep >= 0 ? TestKeep == 1 : PrireTo.BalanceExtra.Flag(Sec, "keep_on_death", false);
            if (!keep || p == null) return null;
            var kept = new List<ItemDrop.ItemData>();
            // The loop walks a copy because RemoveItem changes the inventory's own list.
            foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(p.GetInventory().GetAllItems()))
            {
                if (!IsMap(it)) continue;
                // Each Map is unequipped before removal, so the player holds no equipped item that
                // has left the inventory.
                if (p.IsItemEquiped(it)) p.UnequipItem(it, false);
                p.GetInventory().RemoveItem(it);
                kept.Add(it);
            }
            return kept;
        }

        internal static void PutBack(Player p, List<ItemDrop.ItemData> kept)
        {
            if (p == null || kept == null) return;
            // Items go back in the order they were taken. The cache is cleared because equip state
            // changed while they were out.
            foreach (ItemDrop.ItemData it in kept) p.GetInventory().AddItem(it);
            InvalidateCache();
        }

        internal static void OnCommand(Terminal.ConsoleEventArgs args)
        {
            string arg = args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : "";
            // Only "on" or "off" (any case) change the setting. Anything else, or no argument,
            // just reports the current state.
            if (arg == "on" || arg == "off") SetOptIn(arg == "on");
            args.Context.AddString("mapitem: Map needs the map item is " + (OptIn ? "ON" : "OFF") + " on this PC"
                + (Enabled ? "" : " ([map_item] enabled = false - the normal map for everyone)"));
        }

        // The recipe is shown only to players who opted in.
        internal static void RefreshRecipe()
        {
            // Does nothing before Apply has created the recipe. Otherwise the recipe is shown only
            // when enabled, craftable and this PC's opt-in are all true.
            if (s_recipe != null) s_recipe.m_enabled = Enabled && PrireTo.BalanceExtra.Flag(Sec, "craftable", true) && OptIn;
        }

        /// <summary>
        /// Parses "Name:count" pairs separated by commas. "DeerHide:2,Resin:2" gives two
        /// recoverable requirements. A pair without exactly one ':' or with a non-integer count is
        /// skipped silently. A name with no ItemDrop prefab is added to unknown instead, so
        /// "Foo:1,Resin:x" leaves unknown as "Foo" and no requirements.
        /// </summary>
        internal static List<Piece.Requirement> Requirements(ObjectDB db, string cost, out string unknown)
        {
            unknown = "";
            var reqs = new List<Piece.Requirement>();
            foreach (string part in (cost ?? "").Split(','))
            {
                string[] kv = part.Split(':');
                int amount;
                if (kv.Length != 2 || !int.TryParse(kv[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out amount)) continue;
                GameObject go = db != null ? db.GetItemPrefab(kv[0].Trim()) : null;
                ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop == null) { unknown += (unknown.Length > 0 ? ", " : "") + kv[0].Trim(); continue; }
                reqs.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_recover = true });
            }
            return reqs;
        }

        /// <summary>
        /// Writes requirements back in the cost format, such as "DeerHide:2,Resin:2", skipping null
        /// entries. A null array gives an empty string.
        /// </summary>
        internal static string Describe(Piece.Requirement[] reqs)
        {
            var parts = new List<string>();
            foreach (Piece.Requirement r in reqs ?? new Piece.Requirement[0])
                if (r != null && r.m_resItem != null) parts.Add(r.m_resItem.gameObject.name + ":" + r.m_amount);
            return string.Join(",", parts.ToArray());
        }

        internal static List<Mesh> GroundMeshes(GameObject go)
        {
            var meshes = new List<Mesh>();
            if (go == null) return meshes;
            // Includes inactive children, since the prefab clone sits under an inactive holder.
            foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(true))
                if (mf.sharedMesh != null) meshes.Add(mf.sharedMesh);
            return meshes;
        }

        // The item prefab: a copy of the base item with its own shared data, named and shaped as the Map.
        private static GameObject Prefab(GameObject basePrefab)
        {
            // Once built, every later call returns the cached prefab, whatever base is passed in.
            if (s_prefab != null) return s_prefab;
            if (basePrefab == null || basePrefab.GetComponent<ItemDrop>() == null) return null;
            GameObject holder = new GameObject("ZalneNexMapHolder");
            // The holder is inactive, so the clone is inactive in the hierarchy and its components
            // get no Awake or Update as a world object. DontDestroyOnLoad keeps it across scene
            // loads.
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            GameObject go = UnityEngine.Object.Instantiate(basePrefab, holder.transform);
            go.name = ItemName;
            ItemDrop drop = go.GetComponent<ItemDrop>();
            drop.m_itemData = drop.m_itemData.Clone();
            // m_shared is replaced by a shallow copy made through the protected MemberwiseClone.
            // The renaming and retyping below therefore write to the copy, not to the object the
            // base item's data held.
            var shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(drop.m_itemData.m_shared, null);
            shared.m_name = "Map";
            shared.m_description = "Equip it to use the map.";
            shared.m_itemType = ItemDrop.ItemData.ItemType.Utility;
            shared.m_maxStackSize = 1;
            shared.m_weight = PrireTo.BalanceExtra.Num(Sec, "weight", 0.5f);
            drop.m_itemData.m_shared = shared;
            // The drop prefab points at the clone itself, which is what IsMap checks by name.
            drop.m_itemData.m_dropPrefab = go;
            BaseUsed = basePrefab.name;
            // Only a machine that draws recolours the cloth.
            if (HasGraphics)
            {
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                {
                    if (r.sharedMaterial == null) continue;
                    // Each renderer gets a new Material, so the recolour does not change materials
                    // shared with the base item.
                    r.sharedMaterial = new Material(r.sharedMaterial) { color = new Color(0.93f, 0.89f, 0.80f) };
                }
            }
            LookNote = "linen, " + basePrefab.name + "'s model" + (HasGraphics ? " recoloured" : " (no graphics - colour kept)");
            s_prefab = go;
            return go;
        }

        internal static void RegisterScene(ZNetScene zs)
        {
            if (zs == null || !Enabled) return;
            // Falls back to JuteRed when base_item is not a scene prefab. Because Prefab caches,
            // the base only matters on the first successful call.
            GameObject go = Prefab(zs.GetPrefab(BaseItem) ?? zs.GetPrefab("JuteRed"));
            if (go == null) { Warn("Map item: base_item '" + BaseItem + "' not found - no Map."); return; }
            if (!zs.m_prefabs.Contains(go)) zs.m_prefabs.Add(go);
            // The prefab is stored under the stable hash of its name, next to the list, so lookups
            // by name find it.
            zs.m_namedPrefabs[ItemName.GetStableHashCode()] = go;
        }

        internal static void Apply(ObjectDB db)
        {
            if (db == null || !Enabled) return;
            GameObject go = Prefab(db.GetItemPrefab(BaseItem) ?? db.GetItemPrefab("JuteRed"));
            if (go == null) return;
            if (!db.m_items.Contains(go)) db.m_items.Add(go);
            // Registering with the scene here as well means the item exists in both registries,
            // whichever of RegisterScene or Apply runs first.
            if (ZNetScene.instance != null) RegisterScene(ZNetScene.instance);
            // The recipe object is made once. Station, level and cost below are re-read on every
            // Apply, so config changes land on the next call.
            if (s_recipe == null)
            {
                s_recipe = ScriptableObject.CreateInstance<Recipe>();
                s_recipe.name = "Recipe_" + ItemName;
                s_recipe.m_item = go.GetComponent<ItemDrop>();
            }
            string station = PrireTo.BalanceExtra.Str(Sec, "station", "$piece_workbench");
            s_recipe.m_craftingStation = Station(station);
            // The level is truncated toward zero, so a configured 1.9 gives level 1.
            s_recipe.m_minStationLevel = (int)PrireTo.BalanceExtra.Num(Sec, "station_level", 1f);
            s_recipe.m_resources = Requirements(db, Cost, out string unknown).ToArray();
            if (!db.m_recipes.Contains(s_recipe)) db.m_recipes.Add(s_recipe);
            RefreshRecipe();
            // Reads, for example, "at $piece_workbench level 1 (found), cost DeerHide:2,Resin:2,
            // shown". NOT FOUND means the recipe has no crafting station set.
            RecipeNote = "at " + station + " level " + s_recipe.m_minStationLevel + " (" + (s_recipe.m_craftingStation != null ? "found" : "NOT FOUND")
                + "), cost " + Describe(s_recipe.m_resources) + (unknown.Length > 0 ? ", unknown items " + unknown : "")
                + ", " + (s_recipe.m_enabled ? "shown" : "hidden");
        }

        /// <summary>
        /// Matches by the station's m_name token among the scene's prefabs. Without a scene or a
        /// match it returns null.
        /// </summary>
        private static CraftingStation Station(string name)
        {
            if (ZNetScene.instance == null) return null;
            foreach (GameObject go in ZNetScene.instance.m_prefabs)
            {
                CraftingStation cs = go != null ? go.GetComponent<CraftingStation>() : null;
                if (cs != null && cs.m_name == name) return cs;
            }
            return null;
        }
    }
}
