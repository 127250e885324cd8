/*
 * Creates three extra meads by cloning the vanilla Tasty Mead base and drink prefabs, tinting
 * their icons and giving each drink its own status effect. Apply(db) builds the clones once
 * through Make, adds items and status effects to the ObjectDB, builds recipes at the Mead ketill
 * from config cost strings, then registers the prefabs and Fermenter conversions with the scene.
 * Balance numbers come from the "size_meads" config section and are clamped; ApplyNumbers and
 * ApplyRecipes re-read them after a reload. Tick drives each player's visible scale through a ZDO
 * float that the owner writes and every client follows. The Note fields hold human-readable status
 * text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using PrireTo;
using TelveTra;
using CalvaTec;

namespace DorveDex
{
    /// <summary>
    /// Has no members of its own; its separate type lets Make create the death effect and keeps it
    /// from matching the SE_ZalneNexSize test in Active.
    /// </summary>
    public class SE_ZalneNexBlissfulDeath : StatusEffect
    {
    }

    /// <summary>
    /// The names derive from Key: "GiantMead" gives ZalneNex_GiantMeadBase, ZalneNex_GiantMead and
    /// SE_ZalneNex_GiantMead. Recipes and the Fermenter match on these names.
    /// </summary>
    internal sealed class MeadDef
    {
        /// <summary>
        /// Kind selects the balance numbers: 1 is giant, 2 is tiny, 3 is the death mead. CostKey is
        /// the config key for the recipe cost, with DefaultCost as the fallback, and Start is the
        /// message shown when the effect begins.
        /// </summary>
        internal string Key; internal string Label; internal string BaseDesc; internal string DrinkDesc; internal string Start;
        internal string CostKey; internal string DefaultCost; internal int Kind; internal Color Tint;
        internal string BaseName  { get { return "ZalneNex_" + Key + "Base"; } }
        internal string DrinkName { get { return "ZalneNex_" + Key; } }
        internal string SeName    { get { return "SE_ZalneNex_" + Key; } }
        /// <summary>
        /// Make fills the prefabs and status effect, and ApplyRecipesTo fills Recipe; until then
        /// they are null.
        /// </summary>
        internal GameObject BasePrefab; internal GameObject DrinkPrefab; internal StatusEffect Se; internal Recipe Recipe;
    }

    /// <summary>
    /// Giant Mead, Tiny Mead and the not at all blissful Blissful Death, each one made out of
    /// the vanilla Tasty Mead base + Tasty Mead. This class manufactures + registers the items.
    /// </summary>
    internal static class SizeMeads
    {
        /// <summary>
        /// Every balance and cost key below is read from this config section.
        /// </summary>
        internal const string Sec = "size_meads";
        internal const string SizeCategory = "zalnenex_size";
        internal const string DeathCategory = "zalnenex_blissfuldeath";
        /// <summary>
        /// ZDO key for the synced body scale; it has the same text as SizeCategory but is used
        /// separately.
        /// </summary>
        internal const string ScaleKey = "zalnenex_size";

        // Always derive from the vanilla Tasty Mead items.
        private const string SrcBase = "MeadBaseTasty";
        private const string SrcDrink = "MeadTasty";

        /// <summary>
        /// Cost strings are "Item:amount" pairs separated by commas; ApplyRecipesTo strips spaces
        /// before handing them to FunDrinks.Requirements.
        /// </summary>
        internal const string DefaultGiant = "Barley:10, MushroomJotunPuffs:6, Sap:4, RoyalJelly:2";
        internal const string DefaultTiny = "Barley:10, MushroomMagecap:6, Wisp:2, Sap:2";
        internal const string DefaultDeath = "Barley:10, Pukeberries:6, Bilebag:2, Ooze:4, SurtlingCore:2";

        /// <summary>
        /// The array order sets the order in which items, recipes and Fermenter entries are
        /// handled; each Kind appears once, so ByKind finds a single entry.
        /// </summary>
        internal static readonly MeadDef[] Meads = new MeadDef[]
        {
            Def("GiantMead", 1, "Giant Mead", "giant_recipe", DefaultGiant, new Color(0.62f, 0.42f, 0.95f, 1f),
                "Barley, jotun puffs, sap and royal jelly, mashed together. Ferment it in a Fermenter.",
                "You grow four times your size for four minutes: twice the health, half the stamina, and slower on your feet.",
                "You feel yourself growing..."),
            Def("TinyMead", 2, "Tiny Mead", "tiny_recipe", DefaultTiny, new Color(0.45f, 0.95f, 0.75f, 1f),
                "Barley, magecaps, wisps and sap, steeped together. Ferment it in a Fermenter.",
                "You shrink to a quarter of your size for four minutes: twice the stamina, half the health, and quick on your feet.",
                "You feel yourself shrinking..."),
            Def("BlissfulDeath", 3, "Not So Blissful Death", "blissful_death_recipe", DefaultDeath, new Color(0.35f, 0.75f, 0.12f, 1f),
                "Barley, pukeberries, a bilebag, ooze and surtling cores. It smells like regret. Ferment it in a Fermenter.",
                "Every affliction in the world at once, for a few seconds. Then you die. Do not drink.",
                "Oh no.")
        };

        private static MeadDef Def(string key, int kind, string label, string costKey, string cost, Color tint, string bd, string dd, string start)
        {
            return new MeadDef { Key = key, Kind = kind, Label = label, CostKey = costKey, DefaultCost = cost, Tint = tint, BaseDesc = bd, DrinkDesc = dd, Start = start };
        }

        /// <summary>
        /// Private members are reached through reflection; if a lookup comes back null, the step
        /// that uses it is skipped.
        /// </summary>
        private static readonly System.Reflection.FieldInfo s_named =
            AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        private static readonly System.Reflection.MethodInfo s_updateRegisters =
            AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
        /// <summary>
        /// Used in Clone to make a shallow copy of SharedData so the clones stop sharing it with
        /// vanilla Tasty Mead.
        /// </summary>
        private static readonly System.Reflection.MethodInfo s_memberwise =
            typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        /// <summary>
        /// An inactive parent that survives scene loads, so clones placed under it stay inactive
        /// templates.
        /// </summary>
        private static GameObject s_holder;
        /// <summary>
        /// Set only after a successful Make; after that the same prefabs are reused for every later
        /// ObjectDB or scene.
        /// </summary>
        private static bool s_made;
        internal static string Note = "not made yet";
        internal static string RecipeNote = "no recipe yet";
        internal static string FermenterNote = "fermenter not looked at yet";

        // ------------------------------------------------------------------
        // Balance
        // ------------------------------------------------------------------

        internal static bool Enabled { get { return PrireTo.BalanceExtra.Flag(Sec, "enabled", true); } }

        /// <summary>
        /// The value is in minutes, clamped to 0.1–60; the default of 4 gives a 240 s effect in
        /// ApplyNumbers.
        /// </summary>
        internal static float Minutes { get { return Mathf.Clamp(PrireTo.BalanceExtra.Num(Sec, "minutes", 4f), 0.1f, 60f); } }

        /// <summary>
        /// Reads a number from the section and clamps it; for example, giant_scale = 20 becomes 10.
        /// </summary>
        private static float K(string key, float def, float lo, float hi)
        {
            return Mathf.Clamp(PrireTo.BalanceExtra.Num(Sec, key, def), lo, hi);
        }

        /// <summary>
        /// Kind 1 defaults to 4x and kind 2 to 0.25x; kind 3 and unknown kinds give 1, meaning no
        /// change.
        /// </summary>
        internal static float Scale(int kind)
        {
            switch (kind)
            {
                case 2: return K("tiny_scale", 0.25f, 0.05f, 1f);
                case 1: return K("giant_scale", 4f, 1f, 10f);
                default: return 1f;
            }
        }

        internal static float Speed(int kind)
        {
            switch (kind)
            {
                case 2: return K("tiny_speed", 1.5f, 0.05f, 5f);
                // 0.6667 is about two thirds, so a giant moves at roughly 2/3 speed.
                case 1: return K("giant_speed", 0.6667f, 0.05f, 5f);
                default: return 1f;
            }
        }

        internal static float Health(int kind)
        {
            switch (kind)
            {
                case 2: return K("tiny_health", 0.5f, 0.05f, 10f);
                case 1: return K("giant_health", 2f, 0.05f, 10f);
                default: return 1f;
            }
        }

        internal static float Stamina(int kind)
        {
            switch (kind)
            {
                case 2: return K("tiny_stamina", 2f, 0.05f, 10f);
                case 1: return K("giant_stamina", 0.5f, 0.05f, 10f);
                default: return 1f;
            }
        }

        internal static MeadDef ByKind(int kind)
        {
            foreach (MeadDef d in Meads) { if (d.Kind == kind) { return d; } }
            // Gives null for a kind with no entry, such as 0.
            return null;
        }

        // ------------------------------------------------------------------
        // Items and recipes
        // ------------------------------------------------------------------

        private static GameObject FindItem(string name, ObjectDB db)
        {
            // Looks in the given db first, then the global ObjectDB, then the scene's prefab
            // table; null if none has it.
            GameObject g = (db == null) ? null : db.GetItemPrefab(name);
            if (g == null && ObjectDB.instance != null) { g = ObjectDB.instance.GetItemPrefab(name); }
            if (g == null && ZNetScene.instance != null) { g = ZNetScene.instance.GetPrefab(name); }
            return g;
        }

        private static bool Make(ObjectDB db)
        {
            // Runs only once per process.
            if (s_made) { return true; }
            GameObject srcBase = FindItem(SrcBase, db);
            GameObject srcDrink = FindItem(SrcDrink, db);
            if (srcBase == null || srcDrink == null || srcBase.GetComponent<ItemDrop>() == null || srcDrink.GetComponent<ItemDrop>() == null)
            {
                // Returns without setting s_made, so a later Apply or RegisterScene tries again.
                Note = "vanilla Tasty mead not found yet";
                return false;
            }

            if (s_holder == null)
            {
                s_holder = new GameObject("ZalneNex_SizeMeads");
                s_holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(s_holder);
            }
            // A Null graphics device means no rendering, so icon tinting is skipped.
            bool gfx = SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;

            foreach (MeadDef d in Meads)
            {
                // The base gets a lighter tint (0.6) than the drink (0.85).
                d.BasePrefab = Clone(srcBase, d.BaseName, d.Label + " base", d.BaseDesc, gfx, d.Tint, 0.6f);
                d.DrinkPrefab = Clone(srcDrink, d.DrinkName, d.Label, d.DrinkDesc, gfx, d.Tint, 0.85f);
                ItemDrop.ItemData.SharedData shared = d.DrinkPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;

                StatusEffect se;
                // Kind 3 gets the death effect; the others get a size effect carrying their kind,
                // which feeds the balance lookups.
                if (d.Kind == 3)
                {
                    se = ScriptableObject.CreateInstance<SE_ZalneNexBlissfulDeath>();
                }
                else
                {
                    SE_ZalneNexSize sized = ScriptableObject.CreateInstance<SE_ZalneNexSize>();
                    sized.m_kind = d.Kind;
                    se = sized;
                }
                se.name = d.SeName;
                se.m_name = d.Label;
                se.m_category = (d.Kind == 3) ? DeathCategory : SizeCategory;
                // Takes the drink's first icon, which Clone has already tinted.
                se.m_icon = (shared.m_icons != null && shared.m_icons.Length > 0) ? shared.m_icons[0] : null;
                se.m_startMessage = d.Start;
                se.m_startMessageType = MessageHud.MessageType.Center;
                // Keeps the status effect from being unloaded as an unused asset while only code
                // holds it.
                se.hideFlags = HideFlags.DontUnloadUnusedAsset;
                d.Se = se;

                shared.m_consumeStatusEffect = se;
                shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                // Clears any consume effect the base copied from MeadBaseTasty.
                d.BasePrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_consumeStatusEffect = null;
            }

            // Runs after the loop because it needs every d.Se to be set.
            ApplyNumbers();
            s_made = true;
            // Six items means three meads, each with a base and a drink.
            Note = "6 items made from MeadBaseTasty / MeadTasty" + (gfx ? " (icons tinted)" : " (no graphics - icons untouched)");
            DrinkLogInfo("Size meads: " + Note + ".");
            return true;
        }

        /// <summary>Refreshes the status effect ttl and tooltip so a config reload takes effect.</summary>
        internal static void ApplyNumbers()
        {
            foreach (MeadDef d in Meads)
            {
                // Entries that Make has not reached yet are skipped.
                if (d.Se == null) { continue; }
                if (d.Kind == 3)
                {
                    // The ttl is one second longer than the affliction time; for example, 5 s
                    // gives a ttl of 6.
                    d.Se.m_ttl = BlissfulDeath.Seconds + 1f;
                    d.Se.m_tooltip = "Every affliction at once for " + BlissfulDeath.Seconds.ToString("0", CultureInfo.InvariantCulture) + " s" + (BlissfulDeath.CanKill ? ", then death (no skill loss)." : ".");
                }
                else
                {
                    // With default numbers the giant tooltip reads "Size x4, speed x0.67, max
                    // health x2, max stamina x0.5".
                    d.Se.m_ttl = Minutes * 60f;
                    d.Se.m_tooltip =
                        "Size x" + Scale(d.Kind).ToString("0.##", CultureInfo.InvariantCulture) +
                        ", speed x" + Speed(d.Kind).ToString("0.##", CultureInfo.InvariantCulture) +
                        ", max health x" + Health(d.Kind).ToString("0.##", CultureInfo.InvariantCulture) +
                        ", max stamina x" + Stamina(d.Kind).ToString("0.##", CultureInfo.InvariantCulture);
                }
            }
        }

        private static GameObject Clone(GameObject src, string name, string label, string desc, bool gfx, Color tint, float strength)
        {
            ItemDrop original = src.GetComponent<ItemDrop>();
            // Instantiating under the inactive holder keeps the clone inactive.
            GameObject clone = UnityEngine.Object.Instantiate(src, s_holder.transform);
            clone.name = name;
            ItemDrop item = clone.GetComponent<ItemDrop>();
            // If the clone still shares the ItemData object with the source, it gets its own copy.
            if (object.ReferenceEquals(item.m_itemData, original.m_itemData))
            {
                item.m_itemData = original.m_itemData.Clone();
            }
            // Also copies SharedData when it is still shared, so changing the name, weight or
            // icons below leaves vanilla Tasty Mead untouched.
            if (object.ReferenceEquals(item.m_itemData.m_shared, original.m_itemData.m_shared))
            {
                item.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)s_memberwise.Invoke(original.m_itemData.m_shared, null);
            }
            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            shared.m_name = label;
            shared.m_description = desc;
            shared.m_weight = 1f;
            shared.m_maxStackSize = 10;
            shared.m_value = 0;
            shared.m_teleportable = true;
            // Zeroes all food values, so the clone gives no food stats.
            shared.m_food = 0f;
            shared.m_foodStamina = 0f;
            shared.m_foodEitr = 0f;
            shared.m_foodBurnTime = 0f;
            shared.m_foodRegen = 0f;
            Sprite[] srcIcons = original.m_itemData.m_shared.m_icons;
            // SharedData was only shallow-copied, so the icon array is copied before its entries
            // are swapped out.
            shared.m_icons = (srcIcons != null) ? (Sprite[])srcIcons.Clone() : new Sprite[0];
            if (gfx)
            {
                for (int i = 0; i < shared.m_icons.Length; i++)
                {
                    Sprite tinted = FunDrinks.TintIcon(shared.m_icons[i], tint, strength, name);
                    // If TintIcon returns null, the untinted sprite stays.
                    if (tinted != null) { shared.m_icons[i] = tinted; }
                }
            }
            // A sane world drop, in case some recipe ever hands one out.
            item.m_itemData.m_dropPrefab = clone;
            // Prefab templates hold a stack of one.
            item.m_itemData.m_stack = 1;
            return clone;
        }

        /// <summary>
        /// Both log helpers do nothing while the plugin log is null.
        /// </summary>
        internal static void DrinkLogInfo(string m) { if (CalvaTec.QualityOfLifePlugin.Log != null) { CalvaTec.QualityOfLifePlugin.Log.LogInfo(m); } }
        internal static void DrinkLogWarn(string m) { if (CalvaTec.QualityOfLifePlugin.Log != null) { CalvaTec.QualityOfLifePlugin.Log.LogWarning(m); } }

        /// <summary>Adds the items, status effects and recipes to the ObjectDB.</summary>
        internal static void Apply(ObjectDB db)
        {
            // Returns at once if the ObjectDB item list is empty.
            if (db == null || db.m_items == null || db.m_items.Count == 0) { return; }
            // If Make fails, nothing is added and a later call retries.
            if (!Make(db)) { return; }

            bool needRegisters = false;
            foreach (MeadDef d in Meads)
            {
                // needRegisters is set only when a prefab was actually added.
                if (AddItem(db, d.BasePrefab)) { needRegisters = true; }
                if (AddItem(db, d.DrinkPrefab)) { needRegisters = true; }
                if (db.m_StatusEffects != null && !db.m_StatusEffects.Contains(d.Se))
                {
                    // A different effect with the same name hash is left in place, and ours is not
                    // added.
                    StatusEffect existing = db.GetStatusEffect(d.Se.NameHash());
                    if (existing == null) { db.m_StatusEffects.Add(d.Se); }
                    else if (existing != d.Se) { DrinkLogWarn("Size meads: another mod already has a status effect called " + d.SeName + " - left alone."); }
                }
            }

            // Calls ObjectDB's private UpdateRegisters only when the item list changed and the
            // method was found.
            if (needRegisters && s_updateRegisters != null)
            {
                s_updateRegisters.Invoke(db, null);
            }
            // Recipes come after the items because they point at the base prefabs.
            ApplyRecipesTo(db);
            if (ZNetScene.instance != null) { RegisterScene(ZNetScene.instance); }
        }

        private static bool AddItem(ObjectDB db, GameObject prefab)
        {
            foreach (GameObject g in db.m_items)
            {
                // A matching name blocks adding; a different object logs a warning, and our own
                // prefab is skipped silently.
                if (g != null && g.name == prefab.name)
                {
                    if (g != prefab) { DrinkLogWarn("Size meads: another mod already has an item called " + prefab.name + " - left alone."); }
                    return false;
                }
            }
            db.m_items.Add(prefab);
            return true;
        }

        /// <summary>Registers the prefabs (and a Fermenter conversion recipe) with one ZNetScene.</summary>
        internal static void RegisterScene(ZNetScene scene)
        {
            if (scene == null) { return; }
            // Uses the global ObjectDB for Make, so it does nothing until the vanilla meads are
            // found there.
            if (!Make(ObjectDB.instance)) { return; }
            // If the private name table cannot be read, only m_prefabs is updated.
            Dictionary<int, GameObject> named = (s_named != null) ? s_named.GetValue(scene) as Dictionary<int, GameObject> : null;
            foreach (MeadDef d in Meads)
            {
                foreach (GameObject g in new GameObject[] { d.BasePrefab, d.DrinkPrefab })
                {
                    // The name's stable hash is the key in the scene's named prefab table.
                    int stable = g.name.GetStableHashCode();
                    if (named != null)
                    {
                        GameObject existing;
                        // If another object already holds this hash, our prefab is skipped,
                        // including the m_prefabs step below.
                        if (named.TryGetValue(stable, out existing) && existing != null && existing != g) { continue; }
                        named[stable] = g;
                    }
                    // The Contains check keeps repeated calls from adding duplicates.
                    if (!scene.m_prefabs.Contains(g)) { scene.m_prefabs.Add(g); }
                }
            }
            AddFermenter(scene);
        }

        /// <summary>Every mead becomes fermentable in the vanilla Fermenter, yielding as many per batch
        /// as the vanilla mead does.</summary>
        private static void AddFermenter(ZNetScene scene)
        {
            // Searches children including inactive ones, in case the Fermenter component is not on
            // the root.
            GameObject fermenterPrefab = scene.GetPrefab("fermenter");
            Fermenter fermenter = (fermenterPrefab != null) ? fermenterPrefab.GetComponentInChildren<Fermenter>(true) : null;
            if (fermenter == null || fermenter.m_conversion == null) { FermenterNote = "no Fermenter - the meads cannot be fermented"; return; }

            int yield = 0;
            foreach (Fermenter.ItemConversion c in fermenter.m_conversion)
            {
                // The yield is taken from the first mead base found. Our own bases start with
                // "ZalneNex_", not "MeadBase", so they never count as the vanilla one.
                if (c != null && c.m_from != null && c.m_from.gameObject.name.StartsWith("MeadBase", StringComparison.Ordinal))
                {
                    yield = c.m_producedItems;
                    break;
                }
            }
            // With no vanilla mead yield, no conversions are added.
            if (yield <= 0) { FermenterNote = "the Fermenter has no vanilla mead - nothing added"; return; }

            int added = 0;
            foreach (MeadDef d in Meads)
            {
                // An existing conversion for our base is reused and rewritten, so repeated calls
                // never duplicate entries.
                Fermenter.ItemConversion match = null;
                foreach (Fermenter.ItemConversion c in fermenter.m_conversion)
                {
                    if (c != null && c.m_from != null && c.m_from.gameObject.name == d.BaseName) { match = c; break; }
                }
                if (match == null)
                {
                    match = new Fermenter.ItemConversion();
                    fermenter.m_conversion.Add(match);
                    added++;
                }
                match.m_from = d.BasePrefab.GetComponent<ItemDrop>();
                match.m_to = d.DrinkPrefab.GetComponent<ItemDrop>();
                // If the first MeadBase conversion makes N drinks, each new conversion makes N
                // too.
                match.m_producedItems = yield;
            }
            FermenterNote = "Fermenter: " + Meads.Length + " meads, " + yield + " per batch";
            if (added > 0) { DrinkLogInfo("Size meads: " + FermenterNote + " (" + added + " added)."); }
        }

        /// <summary>Rebuilds all three recipes from config.</summary>
        internal static void ApplyRecipes()
        {
            // Refreshes the tooltips and ttl first; recipes are rebuilt only once Make has run and
            // an ObjectDB exists.
            ApplyNumbers();
            if (ObjectDB.instance != null && s_made) { ApplyRecipesTo(ObjectDB.instance); }
        }

        private static void ApplyRecipesTo(ObjectDB db)
        {
            if (db == null || db.m_recipes == null || !s_made) { return; }

            Recipe baseVanilla = null;
            foreach (Recipe r in db.m_recipes)
            {
                // The Tasty Mead base recipe supplies the station and sort weight for the new
                // recipes.
                if (r != null && r.m_item != null && r.m_item.gameObject.name == SrcBase) { baseVanilla = r; break; }
            }
            CraftingStation ketill = FunDrinks.Ketill(baseVanilla);
            bool on = Enabled;
            List<string> notes = new List<string>();
            foreach (MeadDef d in Meads)
            {
                // Reuses a recipe already in this db for our base. Otherwise it adds the Recipe
                // object kept from an earlier db, creating one only the first time.
                Recipe recipe = null;
                foreach (Recipe r in db.m_recipes)
                {
                    if (r != null && r.m_item != null && r.m_item.gameObject.name == d.BaseName) { recipe = r; break; }
                }
                if (recipe == null)
                {
                    if (d.Recipe == null)
                    {
                        d.Recipe = ScriptableObject.CreateInstance<Recipe>();
                        d.Recipe.name = "Recipe_" + d.BaseName;
                        d.Recipe.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    }
                    recipe = d.Recipe;
                    db.m_recipes.Add(recipe);
                }
                d.Recipe = recipe;
                // These fields are rewritten on every call, so config changes take effect.
                recipe.m_item = d.BasePrefab.GetComponent<ItemDrop>();
                recipe.m_amount = 1;
                recipe.m_craftingStation = ketill;
                recipe.m_repairStation = null;
                recipe.m_minStationLevel = 1;
                recipe.m_requireOnlyOneIngredient = false;
                if (baseVanilla != null) { recipe.m_listSortWeight = baseVanilla.m_listSortWeight; }
                string cost = PrireTo.BalanceExtra.Str(Sec, d.CostKey, d.DefaultCost).Replace(" ", "");
                bool known;
                recipe.m_resources = FunDrinks.Requirements(db, cost, out known);
                // A recipe stays in the list but is disabled when the config is off, an ingredient
                // is unknown or no station was found.
                recipe.m_enabled = on && known && ketill != null;
                notes.Add(d.Label + " base (" + cost + ")" + (known ? "" : " INGREDIENT MISSING"));
            }
            RecipeNote = (on ? "ON" : "off ([size_meads] enabled = false)") + " at " + ((ketill != null) ? "the Mead ketill" : "NO Mead ketill") + ": " + string.Join("; ", notes.ToArray());
            string log = "Size meads: recipes " + RecipeNote + ".";
            // Logs only when the text changed since the last call, so repeated rebuilds do not
            // spam the log.
            if (log != s_lastLog) { s_lastLog = log; DrinkLogInfo(log); }
        }

        private static string s_lastLog;

        // ------------------------------------------------------------------
        // Polymorph (grows/shrinks the visible model; the owner sets it, everyone follows)
        // ------------------------------------------------------------------

        private static readonly Dictionary<Player, float> s_swimBase = new Dictionary<Player, float>();

        /// <summary>
        /// Returns the first size effect found. SE_ZalneNexBlissfulDeath is not a SE_ZalneNexSize,
        /// so it never matches here.
        /// </summary>
        internal static SE_ZalneNexSize Active(Player p)
        {
            // Returns null for a null player or a missing SEMan.
            SEMan se = (p != null) ? p.GetSEMan() : null;
            if (se == null) { return null; }
            foreach (StatusEffect s in se.GetStatusEffects())
            {
                SE_ZalneNexSize sized = s as SE_ZalneNexSize;
                if (sized != null) { return sized; }
            }
            return null;
        }

        /// <summary>The size the body should be at, relative to normal. Normal size while attached
        /// or in bed.</summary>
        internal static float Wanted(Player p)
        {
            SE_ZalneNexSize sized = Active(p);
            if (sized == null) { return 1f; }
            if (p.IsAttached() || p.InBed()) { return 1f; }
            // With defaults this is 4 for Giant Mead and 0.25 for Tiny Mead.
            return Scale(sized.m_kind);
        }

        internal static void Tick(Player p)
        {
            ZNetView view = p.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) { return; }
            ZDO zdo = view.GetZDO();
            bool mine = view.IsOwner();
            if (mine)
            {
                float wanted = Wanted(p);
                // The owner writes the ZDO only when the value moves by more than 0.0005, which
                // avoids a write every frame.
                if (Mathf.Abs(zdo.GetFloat(ScaleKey, 1f) - wanted) > 0.0005f) { zdo.Set(ScaleKey, wanted); }
            }
            // Every client, including the owner, eases toward the synced value.
            float to = zdo.GetFloat(ScaleKey, 1f);
            Transform t = p.transform;
            float cur = t.localScale.y;
            if (Mathf.Abs(cur - to) < 0.0005f) { return; }
            // Grow and shrink in log space for a balloon-like change.
            if (cur <= 0.001f) { cur = 1f; }
            float a = Mathf.Log(cur);
            float b = Mathf.Log(Mathf.Max(0.01f, to));
            // Moves 1.4 log units per second: going from 1 to 4 (ln 4 ≈ 1.39) or from 1 to 0.25
            // takes about one second.
            float next = Mathf.Exp(Mathf.MoveTowards(a, b, Time.deltaTime * 1.4f));
            // Snaps to the target when close, so the check above ends further updates.
            if (Mathf.Abs(next - to) < 0.002f) { next = to; }
            t.localScale = new Vector3(next, next, next);
            if (mine)
            {
                float swim;
                if (!s_swimBase.TryGetValue(p, out swim))
                {
                    swim = p.m_swimDepth;
                    s_swimBase[p] = swim;
                }
                // Swim depth scales with the body; a base depth d becomes 4d at 4x size.
                p.m_swimDepth = swim * next;
                // The snap makes next exactly 1.0 when returning to normal, so the stored base is
                // released.
                if (next == 1f) { s_swimBase.Remove(p); }
            }
        }

        /// <summary>
        /// Simple solid-geometry check for standing at the given scale. Returns false and names the
        /// blocking object in <paramref name="what"/> when there is no room.
        /// </summary>
        internal static bool Room(Player p, float scale, out string what)
        {
            what = null;
            CapsuleCollider capsule = p.GetComponent<CapsuleCollider>();
            // Defaults to radius 0.45 and height 1.85 without a capsule, with the radius trimmed
            // by 10%. At scale 4 this gives r = 1.62 and h = 7.4.
            float r = ((capsule != null) ? capsule.radius : 0.45f) * scale * 0.9f;
            float h = ((capsule != null) ? capsule.height : 1.85f) * scale;
            Vector3 origin = p.transform.position;
            // The bottom sphere's lowest point sits 0.4 above the feet; at scale 4 its center is
            // at 2.02, and the top is at max(2.02, 5.78) = 5.78.
            Vector3 bottom = origin + Vector3.up * (r + 0.4f);
            Vector3 top = origin + Vector3.up * Mathf.Max(r + 0.4f, h - r);
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
            Collider[] hits = Physics.OverlapCapsule(bottom, top, r, mask, QueryTriggerInteraction.Ignore);
            foreach (Collider c in hits)
            {
                if (c == null) { continue; }
                // The player's own colliders are ignored.
                if (c.transform.IsChildOf(p.transform)) { continue; }
                // Reports the root name of the first other solid collider found.
                what = c.transform.root.name;
                return false;
            }
            return true;
        }
    }
}
