/*
 * Adds a bronze hoe by cloning the vanilla hoe prefab into a single cached object with its own
 * item and shared data. It gets configurable durability and quality cap, a recipe built from
 * config strings, and a bronze look taken from the Cultivator's material and icon. Apply registers
 * the clone in the ObjectDB and, through RegisterScene, in the ZNetScene; both go through Prefab,
 * which builds the clone only on the first successful call, so later calls only re-apply stats and
 * recipe fields. Allowed decides from the item in the right hand whether lowering and water tools
 * are offered, and Filter applies that rule to the build menu the vanilla and bronze hoes share.
 * Report and Case print diagnostics by equipping test hoes, then put the player's previous
 * equipment back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using PrireTo;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlbeVik
{
    /// <summary>
    /// Hoe tiers: a bronze hoe is cloned from the vanilla Hoe with its own name, durability, quality
    /// cap, bronze look and recipe. It shares the vanilla hoe's build menu. Which hoes may lower
    /// ground or use the water tools is decided by Allowed, and the menu filter hides the tools the
    /// hoe in hand does not qualify for.
    ///
    /// Balance (one section, [hoe_tiers]):
    ///    enabled                  = true     -- master switch for all of this
    ///    lower_min_quality        = 99       -- non-bronze hoes at or above this quality can lower
    ///    bronze_hoe               = false    -- enables the bronze hoe recipe
    ///    bronze_station           = $piece_forge  -- crafting station name
    ///    bronze_station_level     = 1        -- station level needed
    ///    bronze_cost              = Wood:5,Bronze:5   -- base cost ("Item:amount,...")
    ///    bronze_upgrade           = Wood:1,Bronze:2   -- extra cost per level
    ///    bronze_durability        = 300      -- bronze hoe durability
    ///    bronze_durability_per_level = 150   -- extra durability per level
    ///    bronze_max_quality       = 3        -- bronze hoe quality cap; 1 disables upgrading
    ///</summary>
    static class HoeTiers
    {
        /// <summary>
        /// Game object name of the clone; it is the key for finding the item in the ObjectDB, the
        /// scene tables and recipes, and IsBronze matches it first.
        /// </summary>
        internal const string PrefabName = "HoeBronze";
        internal const string VanillaName = "Hoe";
        /// <summary>
        /// Also compared by IsBronze when an item has no drop prefab, so changing this text changes
        /// which items count as bronze.
        /// </summary>
        internal const string BronzeName = "Bronze hoe";
        internal const string BronzeDesc =
            "A bronze-shod hoe. Shapes the ground like the wooden hoe, and can also lower ground and " +
            "lay water pools.";

        /// <summary>
        /// Section name passed to every BalanceExtra lookup below.
        /// </summary>
        const string Sec = "hoe_tiers";

        // name of the hoe's blade model part
        const string BladeName = "blade";

        /// <summary>Colour multiplier for the whole-hoe fallback tint.</summary>
        static readonly Color MatTint = new Color(1.05f, 0.66f, 0.34f, 1f);

        /// <summary>Icon fallback tint - the same bronze family as MatTint.</summary>
        static readonly Color IconBronze = new Color(0.86f, 0.56f, 0.26f, 1f);

        /// <summary>Bronze tool recipes whose upgrader ingredients the bronze hoe's recipe copies.</summary>
        static readonly string[] BronzeTierRecipes =
            { "PickaxeBronze", "AxeBronze", "MaceBronze", "SwordBronze", "AtgeirBronze", "SpearBronze" };

        /// <summary>UV area of the hoe's blade, and the bronze band of the Cultivator's textures.</summary>
        static readonly Rect BladeUV = new Rect(0.004f, 0.024f, 0.588f, 0.645f);
        /// <summary>
        /// Normalized (0 to 1) rectangle; BronzeTip uses it to tile the Cultivator material onto
        /// the blade, and PatchAverage turns it into pixels to sample that area.
        /// </summary>
        static readonly Rect BronzePatch = new Rect(0.2578125f, 0.1328125f, 0.109375f, 0.2421875f);

        /// <summary>
        /// Private members reached through Harmony's AccessTools; a missing member gives null, and
        /// the code checks s_named and s_updateRegisters for null before using them.
        /// </summary>
        static readonly FieldInfo s_named =
            AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        static readonly MethodInfo s_updateRegisters =
            AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
        /// <summary>
        /// MemberwiseClone gives a shallow copy of SharedData, so the clone's name and stats can
        /// change apart from the vanilla hoe while references inside, such as the icon array, stay
        /// shared until replaced.
        /// </summary>
        static readonly MethodInfo s_memberwise = typeof(object).GetMethod(
            "MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Parent of the clone; it is inactive and marked DontDestroyOnLoad, so the clone sits
        /// inactive in the hierarchy and survives scene loads.
        /// </summary>
        static GameObject s_holder;
        /// <summary>
        /// The one bronze clone; once set, Prefab returns it unchanged, whichever hoe, ObjectDB or
        /// scene later callers pass.
        /// </summary>
        static GameObject s_prefab;
        /// <summary>
        /// Recipe object made once and added again to any ObjectDB whose recipe list lacks a
        /// HoeBronze recipe.
        /// </summary>
        static Recipe s_recipe;
        /// <summary>
        /// Keeps Filter from logging the same failure every time the menu is rebuilt.
        /// </summary>
        static bool s_filterWarned;

        /// <summary>
        /// Status texts written by the look, icon and upgrader steps; Prefab logs the first two and
        /// Report prints all three.
        /// </summary>
        static string s_look = "untouched";
        static string s_iconLook = "vanilla";
        static string s_upgraderNote = "not checked yet";   // how the upgrader ingredient was found

        // ---- settings ------------------------------------------------------

        internal static bool Enabled
        {
            // Read on every access; when false, Allowed permits everything and ApplyRecipe
            // disables the recipe.
            get { return BalanceExtra.Flag(Sec, "enabled", true); }
        }

        /// <summary>Non-bronze hoes at or above this quality can LOWER ground. Bronze hoes always
        /// lower.</summary>
        internal static int LowerMinQuality
        {
            // The value is rounded, so a configured 2.6 becomes 3 and hoes of quality 3 or more
            // may lower ground.
            get { return Mathf.RoundToInt(BalanceExtra.Num(Sec, "lower_min_quality", 99f)); }
        }

        static bool BronzeOn
        {
            // Only gates the recipe's m_enabled; Apply clones and registers the item whether or
            // not this is on.
            get { return BalanceExtra.Flag(Sec, "bronze_hoe", false); }
        }

        /// <summary>
        /// FindStation compares this with CraftingStation.m_name, so it must be the station's name
        /// token, like the default "$piece_forge", not its prefab name.
        /// </summary>
        static string Station { get { return BalanceExtra.Str(Sec, "bronze_station", "$piece_forge"); } }

        static int StationLevel
        {
            // Rounded and clamped to at least 1, so 0 or a negative value still needs station
            // level 1.
            get { return Mathf.Max(1, Mathf.RoundToInt(BalanceExtra.Num(Sec, "bronze_station_level", 1f))); }
        }

        /// <summary>
        /// Both strings use the "Item:amount,..." form read by Pairs; Requirements merges them per
        /// item name.
        /// </summary>
        static string Cost { get { return BalanceExtra.Str(Sec, "bronze_cost", "Wood:5,Bronze:5"); } }
        static string Upgrade { get { return BalanceExtra.Str(Sec, "bronze_upgrade", "Wood:1,Bronze:2"); } }

        static float Durability
        {
            // Clamped to at least 1, so the item never gets zero or negative maximum durability.
            get { return Mathf.Max(1f, BalanceExtra.Num(Sec, "bronze_durability", 300f)); }
        }

        static float DurabilityPerLevel
        {
            // Clamped to zero or more, so upgrades never lower durability.
            get { return Mathf.Max(0f, BalanceExtra.Num(Sec, "bronze_durability_per_level", 150f)); }
        }

        static int MaxQuality
        {
            // Rounded and clamped to at least 1; 2.4 becomes 2, and 1 leaves no level to upgrade
            // to.
            get { return Mathf.Max(1, Mathf.RoundToInt(BalanceExtra.Num(Sec, "bronze_max_quality", 3f))); }
        }

        // ---- wiring --------------------------------------------------------

        /// <summary>Clones the vanilla hoe as the bronze item, registers it in the ObjectDB and sets up
        /// its stats and recipe.</summary>
        internal static void Apply(ObjectDB db)
        {
            // An ObjectDB with no items yet returns without changes, so this has to run again once
            // items are loaded.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;

            GameObject hoe = db.GetItemPrefab(VanillaName);
            // Builds the clone from the vanilla hoe on the first call and returns the cached one
            // afterwards; null means the vanilla hoe or its item data was not available.
            GameObject go = Prefab(hoe, db, ZNetScene.instance);
            if (go == null) return;

            GameObject dbGo = db.GetItemPrefab(PrefabName);
            // The name lookup missed the item, so m_items is scanned directly to add the clone
            // only once, then ObjectDB's private UpdateRegisters is invoked after the list change
            // when that method exists.
            if (dbGo == null)
            {
                bool present = false;
                foreach (GameObject it in db.m_items)
                {
                    if (it != null && it.name == PrefabName)
                    {
                        present = true;
                        break;
                    }
                }
                if (!present) db.m_items.Add(go);
                if (s_updateRegisters != null) s_updateRegisters.Invoke(db, null);
            }
            else if (!ReferenceEquals(dbGo, go))
            {
                // A different object already answers to HoeBronze, so stats, recipe and scene
                // registration are all skipped to leave it untouched.
                TerrainSmoothPlugin.Log.LogWarning("Bronze hoe: another mod already has an item " +
                    "called HoeBronze - left alone.");
                return;
            }

            // Stats are written on every Apply, so changed balance values reach the prefab the
            // next time Apply runs.
            ApplyStats(go);
            ApplyRecipe(db, hoe);

            if (ZNetScene.instance != null) RegisterScene(ZNetScene.instance);
        }

        /// <summary>Registers the bronze hoe in the scene's named-prefab table and prefab list.</summary>
        internal static void RegisterScene(ZNetScene scene)
        {
            // The vanilla hoe is taken from the current ObjectDB if possible and otherwise from
            // the scene; it is only used when the clone has not been made yet.
            if (scene == null) return;
            GameObject hoe = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(VanillaName) : null;
            if (hoe == null) hoe = scene.GetPrefab(VanillaName);
            GameObject go = Prefab(hoe, ObjectDB.instance, scene);
            if (go == null) return;

            // Stats are also set here so the clone has its tier numbers even when the scene is
            // registered before Apply has run.
            ApplyStats(go);

            // The named-prefab table is keyed by the stable hash of the object name.
            int h = StringExtensionMethods.GetStableHashCode(go.name);
            Dictionary<int, GameObject> named = s_named != null
                ? s_named.GetValue(scene) as Dictionary<int, GameObject>
                : null;
            if (named != null)
            {
                GameObject held;
                // Another object already holds this hash, so the method returns before touching
                // m_prefabs; when the entry is already the clone nothing is rewritten.
                if (named.TryGetValue(h, out held) && held != go) return;
                if (held == null) named[h] = go;
            }
            // The Contains check keeps repeated registrations from adding duplicates.
            if (!scene.m_prefabs.Contains(go)) scene.m_prefabs.Add(go);
        }

        /// <summary>Creates the bronze clone of the vanilla hoe once, with its own item data, name,
        /// icons and bronze look.</summary>
        static GameObject Prefab(GameObject hoe, ObjectDB db, ZNetScene scene)
        {
            // The clone is made only once per game session; every later call returns the same
            // object.
            if (s_prefab != null) return s_prefab;

            ItemDrop slot = hoe != null ? hoe.GetComponent<ItemDrop>() : null;
            // Without the vanilla hoe's ItemDrop and shared data there is nothing to copy, and
            // callers stop on the null result.
            if (slot == null || slot.m_itemData == null || slot.m_itemData.m_shared == null) return null;

            if (s_holder == null)
            {
                // The holder is created once and reused for the clone.
                s_holder = new GameObject("ZalneNex_HoeTiers");
                s_holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(s_holder);
            }

            // Instantiate copies the whole hoe hierarchy, including renderers that TintModel later
            // recolours.
            GameObject go = UnityEngine.Object.Instantiate(hoe, s_holder.transform);
            go.name = PrefabName;

            ItemDrop drop = go.GetComponent<ItemDrop>();
            // Make sure the clone has its own item data and shared data.
            if (ReferenceEquals(drop.m_itemData, slot.m_itemData))
                drop.m_itemData = slot.m_itemData.Clone();
            // Shared data is checked apart from the item data because the cloned item data may
            // still point at the vanilla SharedData; only then is a shallow copy made.
            if (ReferenceEquals(drop.m_itemData.m_shared, slot.m_itemData.m_shared))
                drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)s_memberwise.Invoke(
                    slot.m_itemData.m_shared, null);

            ItemDrop.ItemData.SharedData sh = drop.m_itemData.m_shared;
            sh.m_name = BronzeName;
            sh.m_description = BronzeDesc;

            // The same build menu object the vanilla hoe points to.
            sh.m_buildPieces = slot.m_itemData.m_shared.m_buildPieces;

            // The icon array is copied so that swapping in bronze sprites below leaves the vanilla
            // hoe's icons alone; no icons gives an empty array and the loop does nothing.
            Sprite[] vanilla = slot.m_itemData.m_shared.m_icons;
            sh.m_icons = vanilla != null ? (Sprite[])vanilla.Clone() : new Sprite[0];

            // Recolour the model and icons unless running without a graphics device.
            if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
            {
                // The Cultivator may be missing; TintModel then tints the whole model and a null
                // ramp makes every icon use the whole-icon tint.
                GameObject cult = FindItem(CultivatorName, db, scene);
                TintModel(go, cult);

                Color[] ramp = CultivatorRamp(cult);
                for (int i = 0; i < sh.m_icons.Length; i++)
                {
                    Sprite ts = BronzeIcon(sh.m_icons[i], ramp);
                    // A null result keeps the vanilla sprite at that index.
                    if (ts != null) sh.m_icons[i] = ts;
                }
            }

            // Cached only after the clone is fully set up, and this is the object ApplyRecipe and
            // IsHoeTable refer to.
            s_prefab = go;
            TerrainSmoothPlugin.Log.LogInfo("Bronze hoe made from the vanilla hoe (look: " + s_look +
                                            "; icon: " + s_iconLook + ").");
            return go;
        }

        /// <summary>Own tier numbers: durability + quality cap as configured; the prefab's item starts
        /// at quality 1 with full durability.</summary>
        static void ApplyStats(GameObject prefab)
        {
            // Missing prefab or ItemDrop makes this a no-op.
            ItemDrop d = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (d == null) return;
            ItemDrop.ItemData.SharedData s = d.m_itemData.m_shared;
            s.m_maxQuality = MaxQuality;
            s.m_maxDurability = Durability;
            s.m_durabilityPerLevel = DurabilityPerLevel;
            // The prefab's own item is reset to quality 1 and full durability; with default values
            // it gets 300 of 300, plus 150 per level above 1.
            d.m_itemData.m_quality = 1;
            d.m_itemData.m_durability = s.m_maxDurability;
        }

        /// <summary>Recipe for the bronze hoe.</summary>
        static void ApplyRecipe(ObjectDB db, GameObject hoe)
        {
            // No recipe list means nothing to add to, so the bronze hoe stays uncraftable.
            if (db.m_recipes == null) return;

            // An existing recipe for an item named HoeBronze is reused and its fields overwritten
            // below, so repeated Apply calls do not add a second recipe.
            Recipe r = null;
            foreach (Recipe x in db.m_recipes)
            {
                if (x != null && x.m_item != null && x.m_item.gameObject.name == PrefabName)
                {
                    r = x;
                    break;
                }
            }
            if (r == null)
            {
                if (s_recipe == null)
                {
                    // DontUnloadUnusedAsset keeps Unity's unused-asset sweep from destroying this
                    // runtime recipe while no list holds it.
                    s_recipe = ScriptableObject.CreateInstance<Recipe>();
                    s_recipe.name = "Recipe_HoeBronze";
                    s_recipe.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }
                r = s_recipe;
                db.m_recipes.Add(r);
            }

            // Points the recipe at the cached clone, which Apply has just ensured exists.
            r.m_item = s_prefab.GetComponent<ItemDrop>();
            r.m_amount = 1;
            r.m_minStationLevel = StationLevel;
            r.m_repairStation = null;
            r.m_requireOnlyOneIngredient = false;

            // The vanilla hoe recipe supplies the list sort weight and decides in Upgrader whether
            // upgrader ingredients are copied.
            Recipe vanilla = null;
            foreach (Recipe x in db.m_recipes)
            {
                if (x != null && x.m_item != null && x.m_item.gameObject.name == VanillaName)
                {
                    vanilla = x;
                    break;
                }
            }
            if (vanilla != null) r.m_listSortWeight = vanilla.m_listSortWeight;

            // Null when no recipe or scene prefab has a station with that exact name; the recipe
            // is then kept but disabled.
            CraftingStation station = FindStation(db, Station);
            r.m_craftingStation = station;

            // Null when any configured item name is unknown.
            List<Piece.Requirement> reqs = Requirements(db);
            // Decided before upgrader ingredients are appended, so the recipe needs at least one
            // configured ingredient and a found station; copied upgraders alone never enable it.
            bool ok = reqs != null && reqs.Count > 0 && station != null;
            // Upgrader ingredients are only appended to a valid list; a null list leaves the
            // recipe with no resources.
            if (reqs != null) reqs.AddRange(Upgrader(db, vanilla));
            r.m_resources = reqs != null ? reqs.ToArray() : new Piece.Requirement[0];

            // All of these must hold; with bronze_hoe = false the recipe is registered but not
            // craftable.
            r.m_enabled = ok && Enabled && BronzeOn;
            if (station == null)
                TerrainSmoothPlugin.Log.LogWarning("Bronze hoe: crafting station '" + Station +
                    "' not found - recipe off.");
        }

        /// <summary>
        /// One requirement per distinct item name across both strings. Defaults give Wood 5
        /// +1/level and Bronze 5 +2/level; a name only in bronze_upgrade gets base 0, and a name
        /// listed twice uses its first amount.
        /// </summary>
        static List<Piece.Requirement> Requirements(ObjectDB db)
        {
            List<KeyValuePair<string, int>> cost = Pairs(Cost);
            List<KeyValuePair<string, int>> up = Pairs(Upgrade);
            List<string> names = new List<string>();
            foreach (KeyValuePair<string, int> p in cost) if (!names.Contains(p.Key)) names.Add(p.Key);
            foreach (KeyValuePair<string, int> p in up) if (!names.Contains(p.Key)) names.Add(p.Key);

            List<Piece.Requirement> reqs = new List<Piece.Requirement>();
            foreach (string name in names)
            {
                // A single unknown item name makes the whole list null, which turns the recipe
                // off.
                GameObject it = db.GetItemPrefab(name);
                ItemDrop d = it != null ? it.GetComponent<ItemDrop>() : null;
                if (d == null)
                {
                    TerrainSmoothPlugin.Log.LogWarning("Bronze hoe: ingredient '" + name +
                        "' not found - recipe off.");
                    return null;
                }
                Piece.Requirement r = new Piece.Requirement();
                r.m_resItem = d;
                r.m_amount = Amount(cost, name);
                r.m_amountPerLevel = Amount(up, name);
                r.m_recover = true;
                reqs.Add(r);
            }
            return reqs;
        }

        /// <summary>Upgrader ingredients for the bronze hoe's recipe, copied from the first bronze tool
        /// recipe that has any - only when the vanilla Hoe's recipe has an upgrader ingredient
        /// itself.</summary>
        static List<Piece.Requirement> Upgrader(ObjectDB db, Recipe vanilla)
        {
            // Returns an empty list, never null, so ApplyRecipe can always AddRange it.
            List<Piece.Requirement> list = new List<Piece.Requirement>();
            bool own = false;
            // Upgrader ingredients are added only when the vanilla hoe's own recipe has one;
            // otherwise the note records why nothing was added.
            if (vanilla != null && vanilla.m_resources != null)
                foreach (Piece.Requirement q in vanilla.m_resources)
                    if (q != null && q.m_upgraderResource) { own = true; break; }
            if (!own)
            {
                s_upgraderNote = vanilla == null
                    ? "vanilla Hoe recipe not found - none added"
                    : "vanilla Hoe recipe has no upgrader ingredient - none added";
                return list;
            }

            // Recipe names are tried in array order, and for each name every recipe producing that
            // item is checked; the first one with upgrader entries supplies them all.
            foreach (string recipeName in BronzeTierRecipes)
                foreach (Recipe r in db.m_recipes)
                {
                    if (r == null || r.m_item == null || r.m_item.gameObject.name != recipeName
                        || r.m_resources == null) continue;
                    foreach (Piece.Requirement q in r.m_resources)
                    {
                        if (q == null || !q.m_upgraderResource || q.m_resItem == null) continue;
                        // New Requirement objects are built so later edits to the bronze recipe
                        // cannot change the source recipe.
                        Piece.Requirement c = new Piece.Requirement();
                        c.m_resItem = q.m_resItem;
                        c.m_amount = q.m_amount;
                        c.m_amountPerLevel = q.m_amountPerLevel;
                        c.m_extraAmountOnlyOneIngredient = q.m_extraAmountOnlyOneIngredient;
                        c.m_upgraderResource = true;
                        c.m_recover = q.m_recover;
                        list.Add(c);
                    }
                    // Checked after each recipe, so a matching recipe without upgrader entries
                    // lets the search move on.
                    if (list.Count > 0)
                    {
                        s_upgraderNote = "copied from " + recipeName + ": " + Describe(list.ToArray());
                        return list;
                    }
                }

            // Reached when the vanilla recipe has an upgrader but none of the listed bronze
            // recipes exists with one.
            s_upgraderNote = "vanilla Hoe has an upgrader ingredient but no bronze-tier recipe has one - " +
                             "none added";
            return list;
        }

        /// <summary>
        /// Stations already used by recipes are searched first, then scene prefabs; names must
        /// match exactly, including case.
        /// </summary>
        static CraftingStation FindStation(ObjectDB db, string name)
        {
            foreach (Recipe r in db.m_recipes)
                if (r != null && r.m_craftingStation != null && r.m_craftingStation.m_name == name)
                    return r.m_craftingStation;
            if (ZNetScene.instance != null)
                foreach (GameObject p in ZNetScene.instance.m_prefabs)
                {
                    CraftingStation s = p != null ? p.GetComponent<CraftingStation>() : null;
                    if (s != null && s.m_name == name) return s;
                }
            return null;
        }

        /// <summary>
        /// Splits on commas, then each entry on colons, spaces and tabs with empty pieces dropped;
        /// "Bronze : 5" gives Bronze and 5 and is kept, while "Wood:5:2", "Wood:-1" or "Wood:2.5"
        /// are logged and skipped.
        /// </summary>
        static List<KeyValuePair<string, int>> Pairs(string s)
        {
            List<KeyValuePair<string, int>> r = new List<KeyValuePair<string, int>>();
            // Null or empty text gives an empty list; for bronze_cost that leaves the recipe
            // without base ingredients and disabled.
            if (string.IsNullOrEmpty(s)) return r;
            foreach (string part in s.Split(','))
            {
                string t = part.Trim();
                if (t.Length == 0) continue;
                string[] kv = t.Split(new char[] { ':', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                int n;
                if (kv.Length == 2 && int.TryParse(kv[1], NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out n) && n >= 0)
                    r.Add(new KeyValuePair<string, int>(kv[0], n));
                else
                    TerrainSmoothPlugin.Log.LogWarning("[hoe_tiers]: could not read '" + t +
                        "' (write Item:amount).");
            }
            return r;
        }

        /// <summary>
        /// First entry with that name wins; names not listed give 0.
        /// </summary>
        static int Amount(List<KeyValuePair<string, int>> l, string name)
        {
            foreach (KeyValuePair<string, int> p in l) if (p.Key == name) return p.Value;
            return 0;
        }

        // ---- visual tier (blade tip only) ----------------------------------

        const string CultivatorName = "Cultivator";
        /// <summary>
        /// Bins in the Cultivator colour ramp; TipIcon interpolates between neighbouring bins, so
        /// at least two are needed.
        /// </summary>
        const int RampSteps = 8;

        /// <summary>Item prefab by name from the given ObjectDB, the current ObjectDB, the given scene
        /// or the current scene, whichever has it first.</summary>
        static GameObject FindItem(string name, ObjectDB db, ZNetScene scene)
        {
            // Sources are tried in this order and the first hit is returned; null when none has
            // the item.
            GameObject go = db != null ? db.GetItemPrefab(name) : null;
            if (go == null && ObjectDB.instance != null) go = ObjectDB.instance.GetItemPrefab(name);
            if (go == null && scene != null) go = scene.GetPrefab(name);
            if (go == null && ZNetScene.instance != null) go = ZNetScene.instance.GetPrefab(name);
            return go;
        }

        /// <summary>The hoe's blade model part gets a copy of the Cultivator's metal material, mapped
        /// so that its bronze band covers the blade; the handle keeps its own materials. When that is
        /// not possible the whole hoe is tinted bronze instead.</summary>
        static void TintModel(GameObject go, GameObject cultivator)
        {
            // BronzeTip returns null on success or a reason; thrown exceptions become reasons too,
            // so any failure ends in WholeTint.
            string why;
            try
            {
                why = BronzeTip(go, cultivator);
            }
            catch (Exception ex)
            {
                why = ex.Message;
            }
            if (why == null) return;

            TerrainSmoothPlugin.Log.LogWarning("Bronze hoe: bronze tip not possible (" + why +
                                               ") - the whole hoe is tinted bronze instead.");
            WholeTint(go);
        }

        static string BronzeTip(GameObject go, GameObject cultivator)
        {
            Renderer blade = null;
            // Only MeshRenderers named exactly "blade" count, inactive children included.
            foreach (Renderer rend in go.GetComponentsInChildren<Renderer>(true))
                if ((rend as MeshRenderer) != null && rend.name == BladeName)
                {
                    // Two candidates make the target ambiguous, so the blade approach is
                    // abandoned.
                    if (blade != null) return "two hoe parts called 'blade'";
                    blade = rend;
                }
            if (blade == null) return "the hoe model has no part called 'blade'";
            // Exactly one material is required because the blade is given a one-element material
            // array below.
            if (blade.sharedMaterials.Length != 1)
                return "the blade has " + blade.sharedMaterials.Length + " materials, not 1";
            if (cultivator == null) return "vanilla Cultivator not found";

            Material src = null;
            // Takes the first material on the Cultivator's mesh renderers that has both a main
            // texture and a metallic gloss map.
            foreach (Renderer rend in cultivator.GetComponentsInChildren<Renderer>(true))
                if (rend as MeshRenderer != null)
                {
                    foreach (Material m in rend.sharedMaterials)
                        if (m != null && m.HasProperty("_MainTex") && m.HasProperty("_MetallicGlossMap")
                            && m.mainTexture != null && m.GetTexture("_MetallicGlossMap") != null)
                        {
                            src = m;
                            break;
                        }
                    if (src != null) break;
                }
            if (src == null) return "the Cultivator has no textured metal material";

            Color pm;
            // The metal map is read in linear space, and the average red channel of the patch must
            // reach 0.9 before the patch is treated as metal.
            if (!PatchAverage(src.GetTexture("_MetallicGlossMap"), true, out pm))
                return "could not read the Cultivator's metal map";
            if (pm.r < 0.9f) return "the bronze patch is not metal in the Cultivator's metal map (" + F2(pm.r) + ")";

            Color sc;
            // The average colour is only shown in s_look; failing to read the texture still aborts
            // the blade approach.
            if (!PatchAverage(src.mainTexture, false, out sc))
                return "could not read the Cultivator's texture";

            // A copy of the material, so the Cultivator's own material is not changed.
            Material mat = new Material(src);
            mat.name = src.name + " (bronze hoe tip)";
            mat.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // Map the bronze band onto the blade's UV area
            Vector2 s = new Vector2(BronzePatch.width / BladeUV.width, BronzePatch.height / BladeUV.height);
            // With u' = u * scale + offset, the blade's left edge BladeUV.x maps to BronzePatch.x
            // and its right edge maps to BronzePatch.x + BronzePatch.width; the same holds
            // vertically.
            mat.mainTextureScale = s;
            mat.mainTextureOffset = new Vector2(
                BronzePatch.x - BladeUV.x * s.x,
                BronzePatch.y - BladeUV.y * s.y);

            // Only the blade renderer is changed; the handle's renderers keep their materials.
            blade.sharedMaterials = new Material[] { mat };
            s_look = "bronze tip - blade uses the Cultivator's material '" + src.name + "' (patch metal " +
                     F2(pm.r) + ", colour sRGB " + Rgb(sc) + "), handle left wooden";
            return null;
        }

        /// <summary>Per-MATERIAL tint of the whole hoe - fallback for when the blade cannot be
        /// retextured. New instances so the shared materials stay untouched.</summary>
        static void WholeTint(GameObject go)
        {
            try
            {
                int mats = 0;
                // Each distinct source material is copied once and the copy is reused wherever
                // that material appears; mats counts these copies.
                Dictionary<Material, Material> seen = new Dictionary<Material, Material>();
                foreach (Renderer rend in go.GetComponentsInChildren<Renderer>(true))
                {
                    // Only mesh and skinned mesh renderers are tinted; other renderer types are
                    // left as they are.
                    if (!(rend is MeshRenderer || rend is SkinnedMeshRenderer)) continue;
                    Material[] shared = rend.sharedMaterials;
                    Material[] tinted = new Material[shared.Length];
                    for (int i = 0; i < shared.Length; i++)
                    {
                        Material src = shared[i];
                        if (src == null)
                        {
                            // Empty material slots stay empty so slot order matches the mesh's
                            // submeshes.
                            tinted[i] = null;
                            continue;
                        }
                        Material t;
                        if (!seen.TryGetValue(src, out t))
                        {
                            t = new Material(src);
                            t.name = src.name + " (bronze)";
                            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
                            if (t.HasProperty("_Color"))
                            {
                                Color c = t.GetColor("_Color");
                                // RGB is multiplied by MatTint and alpha is kept; for example a
                                // grey of 0.5 becomes about 0.53, 0.33, 0.17.
                                t.SetColor("_Color", new Color(
                                    c.r * MatTint.r, c.g * MatTint.g, c.b * MatTint.b, c.a));
                            }
                            if (t.HasProperty("_Metallic"))
                                t.SetFloat("_Metallic", Mathf.Max(t.GetFloat("_Metallic"), 0.55f));
                            if (t.HasProperty("_Glossiness"))
                                t.SetFloat("_Glossiness", Mathf.Max(t.GetFloat("_Glossiness"), 0.45f));
                            seen[src] = t;
                            mats++;
                        }
                        tinted[i] = t;
                    }
                    rend.sharedMaterials = tinted;
                }
                s_look = "whole hoe tinted (fallback), " + mats + " materials";
            }
            catch (Exception e)
            {
                s_look = "untinted (fallback failed)";
                TerrainSmoothPlugin.Log.LogWarning("Bronze hoe: tint not applied (the hoe keeps the " +
                                                  "wooden look): " + e.Message);
            }
        }

        /// <summary>Reads the pixels of a rectangle of any (possibly non-readable) texture by blitting
        /// it to a temporary render texture. Returns null when there is nothing to read.</summary>
        static Color[] ReadBack(Texture tex, Rect r, bool linear)
        {
            // Rounds the rectangle size; a rectangle under half a pixel in either direction gives
            // null.
            int w = Mathf.RoundToInt(r.width);
            int h = Mathf.RoundToInt(r.height);
            if (tex == null || w < 1 || h < 1) return null;
            RenderTexture rt = null;
            RenderTexture prev = RenderTexture.active;
            Texture2D on = null;
            try
            {
                // The temporary render texture is the full source size, and Blit copies the
                // texture into it so its pixels can be read back; linear selects the colour space
                // so metal values are read without sRGB conversion.
                rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32,
                    linear ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB);
                Graphics.Blit(tex, rt);
                RenderTexture.active = rt;
                on = new Texture2D(w, h, TextureFormat.RGBA32, false, linear);
                // Copies the rounded sub-rectangle of the active render texture to the origin of
                // the small readable texture.
                on.ReadPixels(new Rect(Mathf.Round(r.x), Mathf.Round(r.y), w, h), 0, 0);
                on.Apply();
                return on.GetPixels();
            }
            finally
            {
                // Runs even after an exception, restoring the previous active render texture and
                // freeing the temporaries.
                RenderTexture.active = prev;
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
                if (on != null) UnityEngine.Object.Destroy(on);
            }
        }

        /// <summary>Average colour of the BronzePatch area of a texture.</summary>
        static bool PatchAverage(Texture tex, bool linear, out Color avg)
        {
            // The output is black whenever false is returned.
            avg = Color.black;
            if (tex == null) return false;
            // Converts the normalized patch to pixels; on a 1024x1024 texture it starts at x 264,
            // y 136 and covers 112 by 248 pixels.
            Rect r = new Rect(
                    BronzePatch.x * tex.width,
                    BronzePatch.y * tex.height,
                    BronzePatch.width * tex.width,
                    BronzePatch.height * tex.height);
            Color[] p = ReadBack(tex, r, linear);
            if (p == null || p.Length == 0) return false;
            Color a = new Color(0, 0, 0, 0);
            // Plain mean of all channels, alpha included.
            foreach (Color c in p) a += c;
            avg = a / p.Length;
            return true;
        }

        /// <summary>Bronze colour ramp from the Cultivator's icon: opaque pixels with a hue within
        /// 0.11-0.20 and enough saturation, sorted dark->light and averaged into RampSteps bins,
        /// darkest first. Null when too few such pixels are found.</summary>
        static Color[] CultivatorRamp(GameObject cultivator)
        {
            try
            {
                // The Cultivator's first icon is the source; any missing link logs and returns
                // null.
                ItemDrop drop = cultivator != null ? cultivator.GetComponent<ItemDrop>() : null;
                Sprite[] icons = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                    ? drop.m_itemData.m_shared.m_icons : null;
                Sprite s = icons != null && icons.Length > 0 ? icons[0] : null;
                if (s == null || s.texture == null)
                {
                    TerrainSmoothPlugin.Log.LogWarning("Bronze hoe: no Cultivator icon to copy the bronze from.");
                    return null;
                }

                // Reads only the sprite's own rectangle within its texture.
                Color[] px = ReadBack(s.texture, s.textureRect, false);
                List<Color> bronze = new List<Color>();
                if (px != null)
                    foreach (Color p in px)
                    {
                        // Pixels under half opacity are skipped so edge blending does not darken
                        // the ramp.
                        if (p.a < 0.5f) continue;
                        float h, sat, v;
                        Color.RGBToHSV(p, out h, out sat, out v);
                        // Hue is on Unity's 0 to 1 scale; only saturated pixels in this
                        // yellow-orange band count as bronze.
                        if (h >= 0.11f && h <= 0.20f && sat > 0.15f) bronze.Add(p);
                    }
                // Fewer than 64 pixels gives null, and BronzeIcon then tints the whole icon.
                if (bronze.Count < 64)
                {
                    TerrainSmoothPlugin.Log.LogWarning("Bronze hoe: only " + bronze.Count +
                        " bronze pixels found in the Cultivator icon.");
                    return null;
                }
                // Sorted by luminance so the bins run from darkest to lightest.
                bronze.Sort(delegate(Color a, Color b) { return Lum(a).CompareTo(Lum(b)); });
                Color[] ramp = new Color[RampSteps];
                int n = bronze.Count;
                for (int i = 0; i < RampSteps; i++)
                {
                    // Bin bounds split the sorted pixels evenly; with 100 pixels and 8 bins the
                    // starts are 0, 12, 25, 37, 50, 62, 75, 87 and the last bin ends at 100. The
                    // Max keeps every bin at least one pixel wide.
                    int lo = i * n / RampSteps;
                    int hi = Mathf.Max(lo + 1, (i + 1) * n / RampSteps);
                    Color acc = new Color(0, 0, 0, 0);
                    for (int k = lo; k < hi; k++) acc += bronze[k];
                    ramp[i] = acc / (hi - lo);
                    // Ramp colours are forced opaque; TipIcon copies only their RGB anyway.
                    ramp[i].a = 1f;
                }
                return ramp;
            }
            catch (Exception ex)
            {
                TerrainSmoothPlugin.Log.LogWarning("Bronze hoe: could not read the Cultivator icon's bronze: " +
                                                  ex.Message);
                return null;
            }
        }

        /// <summary>Icon recolored: the hoe's own bitmap with the blade tip replaced by
        /// the darkest->lightest ramp of the Cultivator's own icon bronze, handle left wooden.
        /// Fallback when the tip cannot be found either: the whole icon warmed to bronze.
        /// Returns null on error.</summary>
        static Sprite BronzeIcon(Sprite s, Color[] ramp)
        {
            // Missing sprite or texture returns null, and Prefab keeps the vanilla icon.
            if (s == null || s.texture == null) return null;
            try
            {
                Rect sr = s.textureRect;
                int w = Mathf.RoundToInt(sr.width);
                int h = Mathf.RoundToInt(sr.height);
                Color[] px = ReadBack(s.texture, sr, false);
                if (px == null) return null;

                // A null ramp becomes a reason string so the whole-icon fallback runs.
                string why = ramp == null ? "no Cultivator bronze to copy" : TipIcon(px, w, h, ramp);
                if (why == null)
                {
                    s_iconLook = "bronze tip, handle left wooden";
                }
                else
                {
                    TerrainSmoothPlugin.Log.LogWarning("Bronze hoe: icon tip not possible (" + why +
                                                       ") - the whole icon is tinted bronze instead.");
                    // TipIcon returns its reason before changing any pixel, so the fallback tints
                    // untouched pixels.
                    WholeIcon(px);
                    s_iconLook = "whole icon tinted (fallback)";
                }

                // The new texture is exactly the sprite's size, so the new sprite covers it fully,
                // with a centred pivot and the original pixels-per-unit.
                Texture2D t2 = new Texture2D(w, h, TextureFormat.RGBA32, false);
                t2.name = "HoeBronze_icon";
                t2.SetPixels(px);
                t2.filterMode = FilterMode.Bilinear;
                t2.wrapMode = TextureWrapMode.Clamp;
                t2.Apply();
                t2.hideFlags = HideFlags.DontUnloadUnusedAsset;

                Sprite ti = Sprite.Create(t2, new Rect(0, 0, w, h),
                    new Vector2(0.5f, 0.5f), s.pixelsPerUnit);
                ti.name = "HoeBronze_icon";
                ti.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return ti;
            }
            catch (Exception ex)
            {
                // On failure null is returned and the vanilla icon stays in that slot.
                s_iconLook = "vanilla (failed)";
                TerrainSmoothPlugin.Log.LogWarning("Bronze hoe: icon not tinted (the vanilla hoe icon is " +
                                                  "used): " + ex.Message);
                return null;
            }
        }

        /// <summary>Recolors the hoe's blade tip in the icon: opaque pixels in the blade area that are
        /// not wood or have fewer than two wood neighbours, ranked by luminance and mapped onto the
        /// ramp. Returns a reason when the found area is implausible.</summary>
        static string TipIcon(Color[] px, int w, int h, Color[] ramp)
        {
            // Only pixels above 0.02 alpha are counted and classified as wood.
            bool[] wood = new bool[px.Length];
            int total = 0;
            for (int i = 0; i < px.Length; i++)
                if (px[i].a > 0.02f)
                {
                    total++;
                    wood[i] = IsWood(px[i]);
                }

            List<int> blade = new List<int>();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Pixels are row-major with row 0 at the bottom; on a 64x64 icon only x 36 and
                    // up with y 10 and up are considered.
                    int i = y * w + x;
                    if (px[i].a <= 0.02f) continue;
                    if (x < w * 0.56f || y < h * 0.15f) continue;   // outside the blade area
                    // A pixel joins the blade when it is not wood-coloured or is wood with fewer
                    // than two wood neighbours.
                    if (!wood[i] || WoodNeighbours(wood, w, h, x, y) < 2) blade.Add(i);
                }
            // The found area must be between a fifth and four fifths of the opaque pixels (integer
            // division); with 1000 opaque pixels that is 200 to 800.
            if (total == 0 || blade.Count < total / 5 || blade.Count > total * 4 / 5)
                return "blade found in " + blade.Count + " of " + total + " icon pixels";

            // Ties in luminance are broken by pixel index so the ordering is deterministic.
            blade.Sort(delegate(int a, int b)
            {
                int c = Lum(px[a]).CompareTo(Lum(px[b]));
                return c != 0 ? c : a.CompareTo(b);
            });

            int n = blade.Count;
            int bins = ramp.Length;
            for (int rank = 0; rank < n; rank++)
            {
                // Rank is spread over the ramp; with 5 blade pixels and 8 bins, rank 0 takes
                // ramp[0], rank 2 sits at 3.5 and mixes ramp[3] and ramp[4] equally, and rank 4
                // uses lo 6 with weight 1, giving ramp[7].
                float pos = (n > 1 ? rank / (float)(n - 1) : 0.5f) * (bins - 1);
                int lo = Mathf.Min((int)pos, bins - 2);
                Color c = Color.Lerp(ramp[lo], ramp[lo + 1], pos - lo);
                int i = blade[rank];
                // Only RGB changes; each pixel keeps its own alpha.
                px[i] = new Color(c.r, c.g, c.b, px[i].a);
            }
            return null;
        }

        /// <summary>
        /// Each pixel moves 75% toward a bronze tint scaled by its luminance; a black pixel targets
        /// 0.35 times IconBronze and a pixel of luminance 0.5 targets IconBronze itself, with
        /// clamping on brighter pixels.
        /// </summary>
        static void WholeIcon(Color[] px)
        {
            for (int i = 0; i < px.Length; i++)
            {
                Color p = px[i];
                float l = 0.35f + 1.3f * Lum(p);
                Color tint = new Color(
                    Mathf.Clamp01(IconBronze.r * l), Mathf.Clamp01(IconBronze.g * l), Mathf.Clamp01(IconBronze.b * l), p.a);
                px[i] = new Color(
                    Mathf.Lerp(p.r, tint.r, 0.75f),
                    Mathf.Lerp(p.g, tint.g, 0.75f),
                    Mathf.Lerp(p.b, tint.b, 0.75f), p.a);
            }
        }

        /// <summary>
        /// Wood means saturation above 0.3 with hue below 0.11 or above 0.95, the red-orange ends
        /// of the hue circle.
        /// </summary>
        static bool IsWood(Color p)
        {
            float h, s, v;
            Color.RGBToHSV(p, out h, out s, out v);
            return (h < 0.11f || h > 0.95f) && s > 0.3f;
        }

        /// <summary>
        /// Counts wood pixels among the eight neighbours; positions outside the icon are ignored,
        /// so edge pixels have fewer possible neighbours.
        /// </summary>
        static int WoodNeighbours(bool[] wood, int w, int h, int x, int y)
        {
            int n = 0;
            for (int j = -1; j <= 1; j++)
                for (int i = -1; i <= 1; i++)
                {
                    int xx = x + i, yy = y + j;
                    if ((i != 0 || j != 0) && xx >= 0 && xx < w && yy >= 0 && yy < h && wood[yy * w + xx]) n++;
                }
            return n;
        }

        /// <summary>
        /// Luma weighting of the RGB channels, used for every dark-to-light ordering here.
        /// </summary>
        static float Lum(Color p)
        {
            return 0.299f * p.r + 0.587f * p.g + 0.114f * p.b;
        }

        /// <summary>
        /// Two decimals with invariant culture, so log text does not depend on the system locale.
        /// </summary>
        static string F2(float f)
        {
            return f.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Channels shown as 0 to 255 integers.
        /// </summary>
        static string Rgb(Color c)
        {
            return Mathf.RoundToInt(c.r * 255) + "," + Mathf.RoundToInt(c.g * 255) + "," +
                   Mathf.RoundToInt(c.b * 255);
        }

        // ---- menu + console visibility -------------------------------------

        static readonly FieldInfo s_rightItem = AccessTools.Field(typeof(Humanoid), "m_rightItem");
        /// <summary>
        /// Private hand slots of Humanoid; if the fields are missing, RightItem returns null and
        /// Report skips the left hand.
        /// </summary>
        static readonly FieldInfo s_leftItem = AccessTools.Field(typeof(Humanoid), "m_leftItem");

        internal static ItemDrop.ItemData RightItem(Humanoid h)
        {
            return h != null && s_rightItem != null ? s_rightItem.GetValue(h) as ItemDrop.ItemData : null;
        }

        /// <summary>
        /// The drop prefab's name is checked first; items without one fall back to the display
        /// name.
        /// </summary>
        internal static bool IsBronze(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            if (item.m_dropPrefab != null && item.m_dropPrefab.name == PrefabName) return true;
            return item.m_shared.m_name == BronzeName;
        }

        /// <summary>Whether a piece is one of the water tools.</summary>
        static bool IsWaterTool(string name)
        {
            return SizedTools.IsWater(name);
        }

        /// <summary>
        /// Private set of recipe names the player knows; Case treats a missing set as knowing every
        /// piece.
        /// </summary>
        static readonly FieldInfo s_known = AccessTools.Field(typeof(Player), "m_knownRecipes");

        /// <summary>
        /// Compares by reference with the build menu of the vanilla hoe and of the bronze clone;
        /// they are the same object because Prefab copied the reference.
        /// </summary>
        static bool IsHoeTable(PieceTable table)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return false;
            GameObject hoe = db.GetItemPrefab(VanillaName);
            ItemDrop vanilla = hoe != null ? hoe.GetComponent<ItemDrop>() : null;
            if (vanilla != null && vanilla.m_itemData != null && vanilla.m_itemData.m_shared != null
                && vanilla.m_itemData.m_shared.m_buildPieces == table) return true;
            ItemDrop bronze = s_prefab != null ? s_prefab.GetComponent<ItemDrop>() : null;
            return bronze != null && bronze.m_itemData.m_shared.m_buildPieces == table;
        }

        /// <summary>Which modes an item qualifies for (the single rule both hooks use). Bronze hoes:
        /// both. Every other hoe: lowering at or above LowerMinQuality, water never. Everything is
        /// allowed when the feature is off.</summary>
        internal static void Allowed(ItemDrop.ItemData hoe, out bool lower, out bool water)
        {
            // A null item counts as quality 1. With lower_min_quality 3, a wooden hoe of quality 3
            // may lower but never gets water tools; with the feature off both are allowed.
            bool isBronze = IsBronze(hoe);
            int q = hoe != null ? hoe.m_quality : 1;
            lower = !Enabled || isBronze || q >= LowerMinQuality;
            water = !Enabled || isBronze;
        }

        /// <summary>Hoe build menu filter: hides lower_v2 and the water tools when the hoe in hand does
        /// not qualify, and the replaced tools always; keeps each category's selection in range.</summary>
        internal static void Filter(PieceTable table, Player player, List<List<Piece>> byCategory)
        {
            try
            {
                // Anything other than the hoe menu is left alone.
                if (table == null || player == null || !IsHoeTable(table)) return;

                bool lower, water;
                // The rule follows the item in the right hand, so any item reaching
                // LowerMinQuality would allow lowering.
                Allowed(RightItem(player), out lower, out water);

                HashSet<Piece> hide = new HashSet<Piece>();
                foreach (Piece piece in table.m_availablePieces)
                {
                    if (piece == null) continue;
                    string name = piece.gameObject.name;
                    // Replaced tools are hidden regardless of the hoe in hand.
                    if ((!lower && name == "lower_v2") || (!water && IsWaterTool(name)) ||
                        SizedTools.IsReplaced(name))
                        hide.Add(piece);
                }
                // Nothing to hide leaves the menu lists unchanged.
                if (hide.Count == 0) return;

                foreach (Piece piece in hide)
                {
                    // Changes the shared table's lists directly, so the result lasts until they
                    // are rebuilt.
                    table.m_availablePieces.Remove(piece);
                    table.m_enabledPieces.Remove(piece);
                }
                if (byCategory == null) return;

                // Category lists are matched by index to m_selectedPiece entries.
                for (int i = 0; i < byCategory.Count; i++)
                {
                    byCategory[i].RemoveAll(delegate(Piece p) { return hide.Contains(p); });
                    int count = byCategory[i].Count;
                    if (i < table.m_selectedPiece.Length && count > 0)
                    {
                        Vector2Int sel = table.m_selectedPiece[i];
                        // Selections are a 15-column grid, index y * 15 + x; with 20 pieces left,
                        // (7,1) is index 22, so it becomes the last piece at (4,1).
                        if (sel.y * 15 + sel.x >= count)
                            table.m_selectedPiece[i] = new Vector2Int((count - 1) % 15, (count - 1) / 15);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the first failure is logged; later ones are swallowed quietly.
                if (!s_filterWarned)
                {
                    s_filterWarned = true;
                    TerrainSmoothPlugin.Log.LogWarning("Hoe tiers: menu filter failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// One-line summary of requirements for logs; skips null entries and shows "?" for a
        /// missing item.
        /// </summary>
        static string Describe(Piece.Requirement[] reqs)
        {
            if (reqs == null || reqs.Length == 0) return "(none)";
            List<string> parts = new List<string>();
            foreach (Piece.Requirement r in reqs)
            {
                if (r == null) continue;
                parts.Add((r.m_resItem != null ? r.m_resItem.name : "?") + " " +
                          r.m_amount + " +" + r.m_amountPerLevel + "/level" +
                          (r.m_upgraderResource ? " [upgrader]" : ""));
            }
            return string.Join(", ", parts.ToArray());
        }

        /// <summary>Console diagnostics: settings, registration, stats, recipes and an equip test with
        /// each hoe.</summary>
        internal static void Report(Action<string> log)
        {
            // Reads the current ObjectDB and scene and reports whether each holds the clone and
            // whether both hold the same object.
            ObjectDB db = ObjectDB.instance;
            ZNetScene scene = ZNetScene.instance;
            GameObject go = db != null ? db.GetItemPrefab(PrefabName) : null;
            GameObject n = scene != null ? scene.GetPrefab(PrefabName) : null;
            log("HOETIERS settings: enabled " + Enabled + ", lower_min_quality " + LowerMinQuality +
                ", bronze_hoe " + BronzeOn + ", station " + Station + " level " + StationLevel +
                ", cost '" + Cost + "', upgrade '" + Upgrade + "', durability " + Durability + " +" +
                DurabilityPerLevel + ", max quality " + MaxQuality);
            log("HOETIERS HoeBronze: ObjectDB " + (go != null ? "YES" : "NO") +
                (go != null && db.m_items.Contains(go) ? " (in m_items)" : "") +
                ", ZNetScene " + (n != null ? "YES" : "NO") +
                (n != null && scene.m_prefabs.Contains(n) ? " (in m_prefabs)" : "") +
                ", same object " + (go != null && ReferenceEquals(go, n)));

            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            GameObject hoe = db != null ? db.GetItemPrefab(VanillaName) : null;
            ItemDrop basis = hoe != null ? hoe.GetComponent<ItemDrop>() : null;
            if (drop != null)
            {
                ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
                log("HOETIERS HoeBronze: name '" + s.m_name + "', durability " + s.m_maxDurability +
                    " +" + s.m_durabilityPerLevel + "/level, max quality " + s.m_maxQuality + ", type " +
                    s.m_itemType + ", own shared data " + (basis == null ||
                    !ReferenceEquals(s, basis.m_itemData.m_shared)) + ", same build menu as Hoe " +
                    (basis != null && ReferenceEquals(s.m_buildPieces, basis.m_itemData.m_shared.m_buildPieces)) +
                    ", look: " + s_look + ", icon: " + s_iconLook);
            }
            if (basis != null)
                log("HOETIERS Hoe (vanilla): durability " + basis.m_itemData.m_shared.m_maxDurability +
                    " +" + basis.m_itemData.m_shared.m_durabilityPerLevel + "/level, max quality " +
                    basis.m_itemData.m_shared.m_maxQuality);

            if (db != null)
                foreach (Recipe r in db.m_recipes)
                {
                    if (r == null || r.m_item == null) continue;
                    if (r.m_item.gameObject.name == PrefabName || r.m_item.gameObject.name == VanillaName)
                        log("HOETIERS recipe " + r.name + " -> " + r.m_item.gameObject.name + ": enabled " +
                            r.m_enabled +
                            ", station " + (r.m_craftingStation != null ? r.m_craftingStation.m_name : "none") +
                            " level " + r.m_minStationLevel + ", " + Describe(r.m_resources));
                }
            log("HOETIERS upgrader ingredient: " + s_upgraderNote);

            // The equip test needs a local player and the vanilla hoe, whose build menu is
            // inspected.
            Player p = Player.m_localPlayer;
            if (p == null || basis == null)
            {
                log("HOETIERS equip test skipped: no local player or no vanilla Hoe");
                return;
            }
            PieceTable table = basis.m_itemData.m_shared.m_buildPieces;
            // Both hands are saved so the finally block can re-equip them after the test hoes are
            // removed.
            ItemDrop.ItemData prevR = RightItem(p), prevL = s_leftItem != null ? s_leftItem.GetValue(p) as ItemDrop.ItemData : null;
            try
            {
                // The expectations in these labels are fixed text; the logged rule and menu state
                // depend on the current settings.
                Case(log, p, table, VanillaName, 1, "(a) wooden hoe q1   expect: lower hidden, water hidden");
                Case(log, p, table, VanillaName, 3, "(b) wooden hoe q3   expect: lower AVAILABLE, water hidden");
                Case(log, p, table, PrefabName, 1,
                    "(c) Bronze hoe q1   expect: lower AVAILABLE, water AVAILABLE (unless [water] enabled = false)");
            }
            finally
            {
                // Runs even if a case throws; items are re-equipped only if still in the inventory
                // and not already equipped.
                Inventory inv = p.GetInventory();
                if (prevR != null && inv.ContainsItem(prevR) && !p.IsItemEquiped(prevR)) p.EquipItem(prevR, false);
                if (prevL != null && inv.ContainsItem(prevL) && !p.IsItemEquiped(prevL)) p.EquipItem(prevL, false);
                ItemDrop.ItemData back = RightItem(p);
                log("HOETIERS equipment restored: right hand " + (back != null ? back.m_shared.m_name : "empty") +
                    " (was " + (prevR != null ? prevR.m_shared.m_name : "empty") + ")");
            }
        }

        /// <summary>
        /// Adds one test item, equips it, logs the rule from Allowed and the menu state of lowering
        /// and water pieces, then always unequips and removes the item.
        /// </summary>
        static void Case(Action<string> log, Player p, PieceTable table, string prefab, int quality,
                         string label)
        {
            Inventory inv = p.GetInventory();
            // A null result means the item could not be added, and the case is skipped.
            ItemDrop.ItemData item = inv.AddItem(prefab, 1, quality, 0, 0L, "", false, false);
            if (item == null)
            {
                log("HOETIERS " + label + ": could not add " + prefab + " q" + quality +
                    " (inventory full?) - skipped");
                return;
            }
            try
            {
                bool ok = p.EquipItem(item, false);
                ItemDrop.ItemData held = RightItem(p);
                bool lower, water;
                Allowed(held, out lower, out water);
                // Lets the log note pieces the character does not know, which are separate from
                // the filter's hiding.
                HashSet<string> known = s_known != null ? s_known.GetValue(p) as HashSet<string> : null;
                List<string> marks = new List<string>();
                List<string> names = new List<string>();
                names.Add("lower_v2");
                names.Add("zalnenex_watertool");
                names.AddRange(SmoothTool.WaterToolNames);
                foreach (string name in names)
                {
                    Piece piece = null;
                    // Pieces are matched by game object name in the table's full list, then
                    // checked against m_availablePieces as it stands after equipping.
                    foreach (GameObject go in table.m_pieces)
                        if (go != null && go.name == name)
                        {
                            piece = go.GetComponent<Piece>();
                            break;
                        }
                    if (piece == null)
                        marks.Add(name + " not on the hoe");
                    else
                    {
                        bool availableMark = table.m_availablePieces.Contains(piece);
                        bool knownHere = known == null || known.Contains(piece.m_name);
                        marks.Add(name + (availableMark ? " AVAILABLE" : " hidden") +
                                  (knownHere ? "" : " (piece not known by this character)"));
                    }
                }
                log("HOETIERS " + label + ": equipped " + ok + " (in hand: " +
                    (held != null ? held.m_shared.m_name + " q" + held.m_quality : "nothing") +
                    "); rule lower " + lower + " water " + water + "; menu: " + string.Join(", ", marks.ToArray()));
            }
            finally
            {
                // Cleanup runs even after an exception, so the test item never stays in the
                // inventory.
                if (p.IsItemEquiped(item)) p.UnequipItem(item, false);
                inv.RemoveItem(item);
            }
        }
    }
}
