/*
 * Builds novelty drink items at runtime by cloning two stock mead item prefabs, then registers
 * them with the item database and the network prefab scene and sets up crafting and fermentation.
 * Make clones each DrinkDef's base and drink once into a hidden holder, tints their icons through
 * a GPU read-back and creates one status effect per drink; s_made then gates every later step.
 * Apply adds the items and effects to ObjectDB, rebuilds the recipes and calls RegisterScene,
 * which fills the scene's name map and prefab list and adds the keg and fermenter conversions.
 * ApplyRecipesTo reruns whenever the enabled state may have changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TelveTra
{
    // Novelty drinks. Each one is a clone of the vanilla mead items
    // (MeadBaseTasty as the base, MeadTasty as the finished drink), with a
    // tinted icon and its own status effect. The effect changes only looks
    // and sounds. The bases are made at the mead cauldron and fermented into
    // the drinks in the vanilla fermenter and, when present, the Kingdom Ale keg.
    internal static class FunDrinks
    {
        /// <summary>
        /// Every drink's status effect gets this one category value.
        /// </summary>
        internal const string Category = "zalnenex_drunk";
        /// <summary>
        /// Lifetime given to each status effect; 120 matches the two minutes promised in the drink
        /// descriptions.
        /// </summary>
        internal const float Ttl = 120f;
        /// <summary>
        /// Looked up in ZNetScene by AddKeg; when it is absent, the keg step only logs a warning
        /// and stops.
        /// </summary>
        internal const string KegName = "GB_Kingdom_Ale_Keg";
        /// <summary>
        /// AddKeg copies the batch size from the keg conversion whose output has this name;
        /// AddFermenter also pairs it with AleBaseName.
        /// </summary>
        internal const string AleName = "GB_Kingdom_Ale";
        internal const string AleBaseName = "GB_Kingdom_Ale_Base";
        /// <summary>
        /// Fallback station prefab that Ketill uses when the stock base recipe has no station.
        /// </summary>
        internal const string KetillName = "piece_MeadCauldron";

        // The vanilla mead items the drinks are made from.
        const string SrcBase = "MeadBaseTasty";   // the mead base
        const string SrcDrink = "MeadTasty";       // the finished mead

        /// <summary>
        /// Stock fermenter prefab; its first conversion from an item named MeadBase… sets the batch
        /// size for every pair AddFermenter writes.
        /// </summary>
        internal const string FermenterName = "fermenter";

        /// <summary>
        /// Inactive parent of every clone, kept across scene loads, so the clones sit inactive in
        /// the hierarchy and serve only as templates.
        /// </summary>
        static GameObject s_holder;
        /// <summary>
        /// Set once Make has built every clone and effect and never reset, so later Make calls
        /// return at once and reuse the same prefab objects.
        /// </summary>
        static bool s_made;

        internal static bool Enabled
        {
            get
            {
                // An override of 1 or 0 wins; otherwise the FunDrinks flag of the current balance
                // settings decides, and it reads false when no settings are loaded.
                if (s_testOverride >= 0) return s_testOverride == 1;
                var b = PrireTo.Balance.Current;
                return b != null && b.FunDrinks;
            }
        }

        /// <summary>
        /// -1 means no override, 0 forces off, 1 forces on.
        /// </summary>
        static int s_testOverride = -1;

        internal static void SetTestOverride(int v)
        {
            // Any input is clamped to -1, 0 or 1 (5 becomes 1, -3 becomes -1); the recipes are
            // then rebuilt so their m_enabled follows at once.
            s_testOverride = v < 0 ? -1 : (v > 0 ? 1 : 0);
            ApplyRecipes();
        }

        internal static DrinkDef ByLook(DrinkLook look)
        {
            // Linear search; returns the first DrinkDef with a matching look, or null when none
            // matches.
            foreach (var d in Drinks)
                if (d.Look == look) return d;
            return null;
        }

        static GameObject FindItem(string name, ObjectDB db, ZNetScene scene)
        {
            // Tries the given database, then the live ObjectDB, then the given scene, then the
            // live scene, stopping at the first hit, so Make can run before either global instance
            // exists.
            var p = db != null ? db.GetItemPrefab(name) : null;
            if (p == null && ObjectDB.instance != null) p = ObjectDB.instance.GetItemPrefab(name);
            if (p == null && scene != null) p = scene.GetPrefab(name);
            if (p == null && ZNetScene.instance != null) p = ZNetScene.instance.GetPrefab(name);
            return p;
        }

        // Clones the mead items, tints their icons, and makes the status
        // effects. Safe to call repeatedly.
        static bool Make(ObjectDB db, ZNetScene scene)
        {
            // Once made, clones are never rebuilt, so the prefabs given to ObjectDB and ZNetScene
            // stay the same objects across calls.
            if (s_made) return true;

            var src = FindItem(SrcBase, db, scene);    // MeadBaseTasty
            var srcDrink = FindItem(SrcDrink, db, scene); // MeadTasty
            // Both sources need an ItemDrop; otherwise nothing is built, s_made stays false and a
            // later call tries again.
            if (src == null || srcDrink == null
                || src.GetComponent<ItemDrop>() == null || srcDrink.GetComponent<ItemDrop>() == null)
            {
                MakeNote = "vanilla MeadBaseTasty / MeadTasty not found yet";
                return false;
            }

            if (s_holder == null)
            {
                s_holder = new GameObject("ZalneNex_FunDrinks");
                // Keeping the holder inactive is what keeps its cloned children inactive;
                // DontDestroyOnLoad keeps them through scene changes.
                s_holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(s_holder);
            }

            // A Null device means there is no GPU, so read-back tinting is impossible and the
            // clones keep untinted copies of the source icons.
            bool gfx = SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;
            int tinted = 0;
            foreach (var d in Drinks)
            {
                // the base and the finished drink
                d.BasePrefab = Clone(src, d.BaseName, d.BaseLabel, d.BaseDesc, gfx, d.Tint, 0.6f, ref tinted);
                // The base is tinted at 0.6 strength and the drink at 0.8, so the finished drink
                // shows the colour more strongly.
                d.DrinkPrefab = Clone(srcDrink, d.DrinkName, d.DrinkLabel, d.DrinkDesc, gfx, d.Tint, 0.8f, ref tinted);
                // Shared data of the drink clone, already detached from the source by Clone, so
                // the edits below reach only this drink.
                var i = d.DrinkPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;

                // The effect carries only a name, icon, lifetime, tooltip and start message and
                // changes no stats.
                var se = ScriptableObject.CreateInstance<StatusEffect>();
                se.name = d.SeName;
                se.m_name = d.DrinkLabel;
                se.m_category = Category;
                se.m_ttl = Ttl;
                // Uses the drink's first icon, tinted if tinting worked, or null when the clone
                // has no icons.
                se.m_icon = i.m_icons != null && i.m_icons.Length > 0 ? i.m_icons[0] : null;
                se.m_tooltip = "Looks and sounds only - no other effect.";
                se.m_startMessage = d.StartMessage;
                se.m_startMessageType = MessageHud.MessageType.TopLeft;
                // Flags the runtime object so an unused-asset sweep does not unload it while no
                // scene object refers to it.
                se.hideFlags = HideFlags.DontUnloadUnusedAsset;
                d.Se = se;

                i.m_consumeStatusEffect = se;
                i.m_itemType = ItemDrop.ItemData.ItemType.Consumable;

                // the base has no effect of its own
                var bi = d.BasePrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                bi.m_consumeStatusEffect = null;
            }
            // Set only after every drink has been built.
            s_made = true;

            // tinted counts replaced sprites and is compared with two per drink; with one icon per
            // source, four drinks give "8 of 8".
            IconNote = gfx
                ? tinted + " of " + (Drinks.Length * 2) + " icons tinted (MeadBaseTasty / MeadTasty icons)"
                : "no graphics (dedicated server) - icons untouched";
            MakeNote = "8 items made from MeadBaseTasty (bases) and MeadTasty (drinks); " + IconNote;
            DrinkLog.Info("Fun drinks: " + MakeNote + ".");
            return true;
        }

        static GameObject Clone(GameObject src, string name, string label, string desc,
            bool gfx, Color tint, float strength, ref int tinted)
        {
            // Instantiates src under the holder, gives the copy its own item and shared data,
            // rewrites its text and stats and tints copied icons, adding one to tinted per
            // replaced sprite.
            var srcDrop = src.GetComponent<ItemDrop>();
            var go = UnityEngine.Object.Instantiate(src, s_holder.transform);
            go.name = name;
            var drop = go.GetComponent<ItemDrop>();

            // When the clone still points at the source's ItemData object, it gets its own copy so
            // later edits leave the stock mead alone.
            if (ReferenceEquals(drop.m_itemData, srcDrop.m_itemData))
                drop.m_itemData = srcDrop.m_itemData.Clone();
            // SharedData is copied through object.MemberwiseClone via reflection, a shallow copy,
            // so arrays such as m_icons stay shared until replaced below.
            if (ReferenceEquals(drop.m_itemData.m_shared, srcDrop.m_itemData.m_shared))
                drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)s_memberwise.Invoke(
                    srcDrop.m_itemData.m_shared, null);

            var shared = drop.m_itemData.m_shared;
            shared.m_name = label;
            shared.m_description = desc;
            // Zero food values and zero value make the clones feed nothing and sell for nothing;
            // weight 1 and stacks of 10 apply to bases and drinks alike.
            shared.m_weight = 1f;
            shared.m_maxStackSize = 10;
            shared.m_value = 0;
            shared.m_teleportable = true;
            shared.m_food = 0f;
            shared.m_foodStamina = 0f;
            shared.m_foodEitr = 0f;
            shared.m_foodBurnTime = 0f;
            shared.m_foodRegen = 0f;

            var icons = srcDrop.m_itemData.m_shared.m_icons;
            // Array.Clone gives a new array of the same sprites, so replacing entries does not
            // touch the source icons; a missing array becomes an empty one.
            shared.m_icons = icons != null ? (Sprite[])icons.Clone() : new Sprite[0];
            if (gfx)
            {
                for (var i = 0; i < shared.m_icons.Length; i++)
                {
                    var t = TintIcon(shared.m_icons[i], tint, strength, name);
                    // A null result leaves the untinted sprite in place and is not counted.
                    if (t != null) { shared.m_icons[i] = t; tinted++; }
                }
            }

            // the item drops as its own prefab
            drop.m_itemData.m_dropPrefab = go;
            // The template item carries a single-item stack.
            drop.m_itemData.m_stack = 1;
            return go;
        }

        // Adds the items, the status effects and the conversions to ObjectDB.
        // Idempotent.
        internal static void Apply(ObjectDB db)
        {
            // An empty item list means the database is not filled yet; nothing happens and a later
            // call can try again.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            // If Make fails, no item, effect, recipe or conversion is added on this call.
            if (!Make(db, ZNetScene.instance)) return;

            bool any = false;
            foreach (var d in Drinks)
            {
                // AddItem returns true only when it appended, so any shows whether the registers
                // need refreshing.
                if (AddItem(db, d.BasePrefab)) any = true;
                if (AddItem(db, d.DrinkPrefab)) any = true;
                // An effect already in the list is skipped; otherwise a name-hash lookup keeps an
                // unrelated effect of the same name and leaves ours out.
                if (db.m_StatusEffects != null && !db.m_StatusEffects.Contains(d.Se))
                {
                    var existing = db.GetStatusEffect(d.Se.NameHash());
                    if (existing == null) { db.m_StatusEffects.Add(d.Se); }
                    else if (!ReferenceEquals(existing, d.Se))
                        DrinkLog.Warn("Fun drinks: another mod already has a status effect called " + d.SeName + " - left alone.");
                }
            }
            // The private UpdateRegisters is invoked by reflection only when at least one item was
            // appended and only if the method was found.
            if (any && s_updateRegisters != null) s_updateRegisters.Invoke(db, null);

            // Recipes refer to the clones, so they are set up after Make.
            ApplyRecipesTo(db);

            // In case ObjectDB was rebuilt after ZNetScene already loaded.
            if (ZNetScene.instance != null) RegisterScene(ZNetScene.instance);
        }

        static bool AddItem(ObjectDB db, GameObject prefab)
        {
            // Matches by prefab name: the same object means already added, while a different
            // same-named object is kept and warned about; both cases return false.
            foreach (var p in db.m_items)
                if (p != null && p.name == prefab.name)
                {
                    if (!ReferenceEquals(p, prefab))
                        DrinkLog.Warn("Fun drinks: another mod already has an item called " + prefab.name + " - left alone.");
                    return false;
                }
            db.m_items.Add(prefab);
            return true;
        }

        // Adds the items to ZNetScene: the prefab list and the name lookup.
        // A name already taken by another prefab is left alone.
        internal static void RegisterScene(ZNetScene scene)
        {
            // Make gets the live ObjectDB, which may be null; FindItem then falls back to the
            // scene.
            if (scene == null || !Make(ObjectDB.instance, scene)) return;

            // The scene's private name-hash map, read by reflection; when it cannot be read, only
            // m_prefabs is updated.
            var named = s_named != null ? s_named.GetValue(scene) as Dictionary<int, GameObject> : null;
            foreach (var d in Drinks)
                foreach (var pre in new[] { d.BasePrefab, d.DrinkPrefab })
                {
                    // The stable hash of the clone's name is the map key.
                    int hash = pre.name.GetStableHashCode();
                    if (named != null)
                    {
                        GameObject existing;
                        // A slot held by another live object is left, and so is the prefab list
                        // entry; an empty, destroyed or own entry is written.
                        if (named.TryGetValue(hash, out existing) && existing != null
                            && !ReferenceEquals(existing, pre)) continue;
                        named[hash] = pre;
                    }
                    // The Contains check keeps repeated calls from adding duplicates.
                    if (!scene.m_prefabs.Contains(pre)) scene.m_prefabs.Add(pre);
                }

            // Conversions are re-applied on every call, since the keg or fermenter prefab may
            // appear later.
            AddConversions(scene);
        }

        // Adds the base -> drink conversions to the Kingdom Ale keg and the
        // vanilla fermenter. Safe to call repeatedly.
        static void AddConversions(ZNetScene scene)
        {
            // Each step logs and returns on its own when its target is missing, so a missing keg
            // does not stop the fermenter step.
            AddKeg(scene);
            AddFermenter(scene);
        }

        // The vanilla fermenter: each base becomes its drink, with the same
        // amount per batch as the vanilla mead.
        static void AddFermenter(ZNetScene scene)
        {
            var keg = scene.GetPrefab(FermenterName);
            // The Fermenter may be on a child, including an inactive one, so inactive children are
            // searched too.
            var fer = keg != null ? keg.GetComponentInChildren<Fermenter>(true) : null;
            if (fer == null || fer.m_conversion == null)
            {
                FermenterNote = "fermenter has no Fermenter - the drinks cannot be fermented there";
                DrinkLog.Warn("Fermenter drinks: " + FermenterNote + ".");
                return;
            }

            // The batch size comes from the first conversion whose input name starts with
            // MeadBase; if it yields 6, every pair below yields 6.
            var vanillaProduces = 0;
            foreach (var c in fer.m_conversion)
                if (c != null && c.m_from != null && c.m_from.gameObject.name.StartsWith("MeadBase", StringComparison.Ordinal))
                { vanillaProduces = c.m_producedItems; break; }
            // Zero or less means no such conversion was found, so nothing is added.
            if (vanillaProduces <= 0)
            {
                FermenterNote = "fermenter has no vanilla mead conversion - nothing added";
                DrinkLog.Warn("Fermenter drinks: " + FermenterNote + ".");
                return;
            }

            var pairs = new List<KeyValuePair<GameObject, GameObject>>();
            var aleBase = scene.GetPrefab(AleBaseName);
            var ale = scene.GetPrefab(AleName);
            // Each ale item is looked up in the scene and then in ObjectDB; the ale pair is added
            // only when both exist.
            if (aleBase == null && ObjectDB.instance != null) aleBase = ObjectDB.instance.GetItemPrefab(AleBaseName);
            if (ale == null && ObjectDB.instance != null) ale = ObjectDB.instance.GetItemPrefab(AleName);
            if (aleBase != null && ale != null)
                pairs.Add(new KeyValuePair<GameObject, GameObject>(aleBase, ale));
            foreach (var d in Drinks)
                pairs.Add(new KeyValuePair<GameObject, GameObject>(d.BasePrefab, d.DrinkPrefab));

            int added = 0, already = 0;
            foreach (var p in pairs)
            {
                var from = p.Key != null ? p.Key.GetComponent<ItemDrop>() : null;
                var to = p.Value != null ? p.Value.GetComponent<ItemDrop>() : null;
                if (from == null || to == null) continue;
                Fermenter.ItemConversion conv = null;
                foreach (var c in fer.m_conversion)
                    if (c != null && c.m_from != null && c.m_from.gameObject.name == p.Key.name) { conv = c; break; }
                if (conv == null)
                {
                    conv = new Fermenter.ItemConversion();
                    fer.m_conversion.Add(conv);
                    added++;
                }
                else already++;
                conv.m_from = from;
                conv.m_to = to;
                conv.m_producedItems = vanillaProduces;
            }

            var note = "fermenter: " + (added + already) + " ZalneNex drinks ("
                + (aleBase != null ? "Kingdom Ale + " : "no Kingdom Ale (Odin's Kingdom not loaded) + ")
                + Drinks.Length + " fun drinks), " + vanillaProduces + " per batch, "
                + fer.m_fermentationDuration.ToString("0", CultureInfo.InvariantCulture) + " s";
            // Logs only when something was added or the summary text changed, so repeated calls
            // stay quiet.
            if (added > 0 || note != FermenterNote)
                DrinkLog.Info("Fermenter drinks: " + note + (added > 0 ? " (" + added + " added)" : "") + ".");
            FermenterNote = note;
        }

        static void AddKeg(ZNetScene scene)
        {
            var keg = scene.GetPrefab(KegName);
            if (keg == null)
            {
                KegNote = "GB_Kingdom_Ale_Keg not found (Odin's Kingdom not loaded?) - the drinks cannot be fermented";
                DrinkLog.Warn("Fun drinks: " + KegNote + ".");
                return;
            }
            // As in the fermenter step, the Fermenter may be on an inactive child.
            var fer = keg.GetComponentInChildren<Fermenter>(true);
            if (fer == null || fer.m_conversion == null)
            {
                KegNote = "GB_Kingdom_Ale_Keg has no Fermenter - the drinks cannot be fermented";
                DrinkLog.Warn("Fun drinks: " + KegNote + ".");
                return;
            }
            // Mirror the Kingdom Ale conversion (same amount per batch).
            Fermenter.ItemConversion vanilla = null;
            // The batch size is copied from the conversion that outputs AleName; without it no
            // drink is added.
            foreach (var c in fer.m_conversion)
                if (c != null && c.m_to != null && c.m_to.gameObject.name == AleName) { vanilla = c; break; }
            if (vanilla == null)
            {
                KegNote = "GB_Kingdom_Ale_Keg has no Kingdom Ale conversion - nothing added (the keg is not what this was made for)";
                DrinkLog.Warn("Fun drinks: " + KegNote + ".");
                return;
            }

            int added = 0;
            foreach (var d in Drinks)
            {
                var from = d.BasePrefab.GetComponent<ItemDrop>();
                var to = d.DrinkPrefab.GetComponent<ItemDrop>();
                Fermenter.ItemConversion exists = null;
                foreach (var c in fer.m_conversion)
                    if (c != null && c.m_from != null && c.m_from.gameObject.name == d.BaseName) { exists = c; break; }
                if (exists == null)
                {
                    exists = new Fermenter.ItemConversion();
                    fer.m_conversion.Add(exists);
                    added++;
                }
                exists.m_from = from;
                exists.m_to = to;
                exists.m_producedItems = vanilla.m_producedItems;
            }

            // The count covers every conversion on the keg, including ones added by other code.
            var note = "GB_Kingdom_Ale_Keg: " + fer.m_conversion.Count + " conversions (Kingdom Ale + "
                + Drinks.Length + " fun drinks), " + vanilla.m_producedItems + " per batch, "
                + fer.m_fermentationDuration.ToString("0", CultureInfo.InvariantCulture) + " s";
            if (added > 0 || note != KegNote)
                DrinkLog.Info("Fun drinks: " + note + (added > 0 ? " (" + added + " added)" : "") + ".");
            KegNote = note;
        }

        // ------------------------------------------------------------
        // The drinks. Each cost is the recipe for its base; the base is then
        // fermented into the drink.
        // ------------------------------------------------------------
        internal static readonly DrinkDef[] Drinks =
        {
            new DrinkDef("SurtlingSpritz", DrinkLook.Spritz, "Surtling Spritz",
                "Barley:10,SurtlingCore:4,Raspberry:6,Honey:4",
                new Color(1f, 0.50f, 0.14f),
                "Barley, surtling cores, raspberries and honey, stirred into a fizzing mash. Ferment it in a Fermenter.",
                "A fizzy, fiery brew. For two minutes you burp harmless little flames and glow a faint orange. Looks and sounds only.",
                "Your belly is warm and fizzing.",
                "spritz"),
            new DrinkDef("WraithGin", DrinkLook.Wraith, "Wraith Gin",
                "Barley:10,Ectoplasm:4,Guck:4,MushroomBlue:2",
                new Color(0.42f, 0.95f, 0.92f),
                "Barley, ectoplasm, guck and blue mushrooms, steeped cold. Ferment it in a Fermenter.",
                "A cold, ghostly spirit. For two minutes you shimmer like a ghost and hear whispers. Looks and sounds only.",
                "You feel a chill, and hear whispering.",
                "wraith"),
            new DrinkDef("GreydwarfGrog", DrinkLook.Grog, "Greydwarf Grog",
                "Barley:10,GreydwarfEye:6,Resin:4,Honey:4",
                new Color(0.45f, 0.78f, 0.24f),
                "Barley, greydwarf eyes, resin and honey, mashed together. Ferment it in a Fermenter.",
                "A thick, mossy grog. For two minutes the edges of your sight go green, leaves drift round you and you grunt. Looks and sounds only.",
                "Something mossy stirs in you.",
                "grog"),
            new DrinkDef("Moonshine", DrinkLook.Moonshine, "Moonshine",
                "Barley:10,Crystal:4,Honey:6",
                new Color(0.82f, 0.78f, 1f),
                "Barley, crystal and honey, left out under the moon. Ferment it in a Fermenter.",
                "Moonlight in a bottle. For two minutes the world looks pale and moonlit, and your footprints glow. Looks and sounds only.",
                "The world turns pale and moonlit.",
                "moonshine"),
        };

        /// <summary>
        /// Status texts for the last outcome of each step; KegNote and FermenterNote also hold the
        /// previous summary so unchanged results are not logged again.
        /// </summary>
        internal static string MakeNote = "not made yet";
        internal static string IconNote = "not made yet";
        internal static string KegNote = "keg not looked at yet";
        internal static string StationNote = "no recipe made yet";
        internal static string FermenterNote = "fermenter not looked at yet";

        // Keep the log quiet: only when the set of recipes or the state changes.
        static string s_lastRecipeLog;

        // The station of the vanilla MeadBaseTasty recipe, otherwise the
        // CraftingStation on "piece_MeadCauldron".
        internal static CraftingStation Ketill(Recipe vanilla)
        {
            // The stock base recipe's station is preferred; otherwise the cauldron prefab's
            // CraftingStation, or null, which keeps all recipes disabled.
            if (vanilla != null && vanilla.m_craftingStation != null) return vanilla.m_craftingStation;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(KetillName) : null;
            return prefab != null ? prefab.GetComponent<CraftingStation>() : null;
        }

        internal static Piece.Requirement[] Requirements(ObjectDB db, string cost, out bool ok)
        {
            // Parses comma-separated "Item:count" pairs; "Barley:10,Honey:4" gives two
            // requirements of 10 and 4. A bad pair or unknown item sets ok false and is skipped,
            // so only valid entries are returned.
            ok = true;
            var list = new List<Piece.Requirement>();
            foreach (var part in cost.Split(','))
            {
                var kv = part.Trim().Split(':');
                int n;
                // The count must be an invariant-culture integer, so "Honey:x" or a bare "Honey"
                // fails.
                if (kv.Length != 2 || !int.TryParse(kv[1], NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out n)) { ok = false; continue; }
                var item = db.GetItemPrefab(kv[0]);
                var drop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (drop == null) { ok = false; DrinkLog.Warn("Fun drinks: ingredient '" + kv[0] + "' not found - that recipe stays off."); continue; }
                // A fixed amount at every station level, recoverable.
                list.Add(new Piece.Requirement { m_resItem = drop, m_amount = n, m_amountPerLevel = 0, m_recover = true });
            }
            return list.ToArray();
        }

        // One recipe per drink base, at the mead cauldron. Enabled only when
        // the setting is on, every ingredient exists and the station is found.
        internal static void ApplyRecipes()
        {
            // Does nothing before Make has run or while there is no ObjectDB; Apply calls
            // ApplyRecipesTo itself once the clones exist.
            if (ObjectDB.instance != null && s_made) ApplyRecipesTo(ObjectDB.instance);
        }

        static void ApplyRecipesTo(ObjectDB db)
        {
            if (db == null || db.m_recipes == null || !s_made) return;

            Recipe vanilla = null;
            // The stock base recipe, found by its output prefab name, supplies the station and the
            // list sort weight.
            foreach (var r in db.m_recipes)
                if (r != null && r.m_item != null && r.m_item.gameObject.name == SrcBase) { vanilla = r; break; }

            var station = Ketill(vanilla);
            var on = Enabled;
            var names = new List<string>();

            foreach (var d in Drinks)
            {
                Recipe rec = null;
                foreach (var r in db.m_recipes)
                    if (r != null && r.m_item != null && r.m_item.gameObject.name == d.BaseName) { rec = r; break; }
                if (rec == null)
                {
                    // The Recipe object is created once per drink and kept on the DrinkDef, so a
                    // rebuilt database gets the same instance back.
                    if (d.Recipe == null) { d.Recipe = ScriptableObject.CreateInstance<Recipe>(); d.Recipe.name = "Recipe_" + d.BaseName; d.Recipe.hideFlags = HideFlags.DontUnloadUnusedAsset; }
                    rec = d.Recipe;
                    db.m_recipes.Add(rec);
                }
                d.Recipe = rec;

                rec.m_item = d.BasePrefab.GetComponent<ItemDrop>();
                rec.m_amount = 1;
                rec.m_craftingStation = station;
                rec.m_repairStation = null;
                rec.m_minStationLevel = 1;
                rec.m_requireOnlyOneIngredient = false;
                if (vanilla != null) rec.m_listSortWeight = vanilla.m_listSortWeight;

                bool ok;
                rec.m_resources = Requirements(db, d.Cost, out ok);
                // All three are needed: setting on, every ingredient found, station found. If
                // Crystal were missing, Moonshine's recipe would keep its other ingredients but
                // stay disabled.
                rec.m_enabled = on && ok && station != null;

                names.Add(d.BaseLabel + (ok ? "" : " (ingredient missing)"));
            }

            StationNote = station != null
                ? "Mead ketill '" + station.m_name + "' (" + Utils.GetPrefabName(station.gameObject) + ")"
                : "Mead ketill NOT found - recipes off";
            var log = "Fun drinks: base recipes " + (on ? "ON" : "off ([qol] fun_drinks is false or missing)")
                + " at the " + StationNote + ": " + string.Join(", ", names.ToArray()) + ".";
            // Logged only when the text differs from the last logged one.
            if (log != s_lastRecipeLog) { s_lastRecipeLog = log; DrinkLog.Info(log); }
        }

        // Reads the sprite's image back from the GPU (works for non-readable
        // and compressed textures), tints it and makes a new sprite.
        internal static Sprite TintIcon(Sprite s, Color tint, float strength, string name)
        {
            // No sprite or no texture returns null, and the caller keeps the original.
            if (s == null || s.texture == null) return null;
            try
            {
                var r = s.textureRect;
                var w = Mathf.RoundToInt(r.width);
                var h = Mathf.RoundToInt(r.height);
                var px = ReadBack(s.texture, r);
                if (px == null) return null;
                for (var i = 0; i < px.Length; i++)
                {
                    var c = px[i];
                    // Near-transparent pixels stay as they are so the edges pick up no colour.
                    if (c.a <= 0.01f) continue;
                    // keeps most of the lightness so the tinted icon stays readable
                    var lum = 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
                    // light runs from 0.30 for black to 1.45 for white; products above 1 are
                    // clamped.
                    var light = 0.30f + 1.15f * lum;
                    px[i] = new Color(
                        Mathf.Lerp(c.r, Mathf.Clamp01(tint.r * light), strength),
                        Mathf.Lerp(c.g, Mathf.Clamp01(tint.g * light), strength),
                        Mathf.Lerp(c.b, Mathf.Clamp01(tint.b * light), strength),
                        c.a);
                }
                // A new RGBA32 texture the size of the icon rect; the new sprite covers all of it.
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                tex.name = name + "_icon";
                tex.SetPixels(px);
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.Apply();
                tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
                // Keeps the source's pixels per unit so the new sprite has the same size as the
                // original.
                var sp = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), s.pixelsPerUnit);
                sp.name = name + "_icon";
                sp.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return sp;
            }
            catch (Exception ex)
            {
                // Any failure during read-back or texture creation leaves the original sprite in
                // use.
                DrinkLog.Warn("Fun drinks: icon for " + name + " not tinted (the mead's own icon is used): " + ex.Message);
                return null;
            }
        }

        // The rect of a texture, read back from the GPU as RGBA32.
        static Color[] ReadBack(Texture tex, Rect r)
        {
            var w = Mathf.RoundToInt(r.width);
            var h = Mathf.RoundToInt(r.height);
            // An empty or sub-pixel rect returns null.
            if (tex == null || w < 1 || h < 1) return null;
            RenderTexture rt = null;
            var prev = RenderTexture.active;
            Texture2D back = null;
            try
            {
                // Temporary target the size of the whole texture; Blit draws the texture into it
                // on the GPU, so its own readability or compression does not matter.
                rt = RenderTexture.GetTemporary(tex.width, tex.height, 0,
                    RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(tex, rt);
                RenderTexture.active = rt;
                back = new Texture2D(w, h, TextureFormat.RGBA32, false, false);
                // ReadPixels reads from the active render texture; only the sprite's rect is
                // copied, at its rounded position.
                back.ReadPixels(new Rect(Mathf.Round(r.x), Mathf.Round(r.y), w, h), 0, 0);
                back.Apply();
                return back.GetPixels();
            }
            finally
            {
                // Restores the previous render target and releases the temporary texture even when
                // a step throws.
                RenderTexture.active = prev;
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
                // GetPixels has already returned its colour array, so the readback texture can go.
                if (back != null) UnityEngine.Object.Destroy(back);
            }
        }

        /// <summary>
        /// Shallow-copy method taken from object, which Clone uses for SharedData.
        /// </summary>
        static readonly MethodInfo s_memberwise = typeof(object).GetMethod("MemberwiseClone",
            BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Null when the field is not found; RegisterScene then updates only m_prefabs.
        /// </summary>
        static readonly FieldInfo s_named = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        /// <summary>
        /// Null when the method is not found; Apply then skips the call.
        /// </summary>
        static readonly MethodInfo s_updateRegisters = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
    }
}
