/*
 * Adds four cosmetic drinks to the game at runtime. Each drink is a pair of cloned mead items (an
 * unfermented base and the finished drink), a status effect carried by the drink, a crafting
 * recipe for the base at the mead ketill, and a fermenter conversion in the ale keg that turns the
 * base into the drink. Make builds the prefabs and effects once, from the vanilla tasty mead
 * items, under an inactive holder object. Apply registers them in an ObjectDB, and RegisterScene
 * registers them in ZNetScene and the keg; both call Make first, so they can run in either order
 * and repeat without adding duplicates. Recipes exist whenever the items do, but are enabled only
 * while Enabled is true, and ApplyRecipes re-evaluates them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TelveTra
{
    internal static class FunDrinks
    {
        /// <summary>
        /// Every drink's status effect gets this category and lasts Ttl seconds, which is 120, the
        /// two minutes the item descriptions promise.
        /// </summary>
        internal const string Category = "zalnenex_drunk";
        internal const float Ttl = 120f;
        internal const string KegName = "GB_Kingdom_Ale_Keg";
        internal const string AleName = "GB_Kingdom_Ale";
        internal const string AleBaseName = "GB_Kingdom_Ale_Base";
        internal const string KetillName = "piece_MeadCauldron";
        private const string SrcBase = "MeadBaseTasty";
        private const string SrcDrink = "MeadTasty";

        internal static bool Enabled
        {
            get
            {
                // s_testOverride of -1 means no override, 1 forces the drinks on and 0 forces them
                // off; otherwise the balance setting decides, and a missing balance object counts
                // as off.
                if (s_testOverride >= 0) return s_testOverride == 1;
                PrireTo.Balance reg = PrireTo.Balance.Current;
                return reg != null && reg.FunDrinks;
            }
        }

        internal static void SetTestOverride(int value)
        {
            // Clamps any int to -1, 0 or 1, so 5 becomes 1 and -3 becomes -1, then re-runs the
            // recipes so the change reaches the live ObjectDB at once (only after Make has
            // succeeded).
            s_testOverride = value < 0 ? -1 : value > 0 ? 1 : 0;
            ApplyRecipes();
        }

        internal static DrinkDef ByLook(DrinkLook look)
        {
            // Linear search over the four definitions; returns null when no drink has that look.
            foreach (DrinkDef d in Drinks) if (d.Look == look) return d;
            return null;
        }

        /// <summary>
        /// Tries the ObjectDB passed in, then the global ObjectDB, then the scene passed in, then
        /// the global scene; the first hit wins, and the result is null if all four fail.
        /// </summary>
        private static GameObject FindItem(string name, ObjectDB db, ZNetScene scene)
        {
            // Every lookup route we know, most likely first.
            GameObject go = db != null ? db.GetItemPrefab(name) : null;
            if (go == null && ObjectDB.instance != null) go = ObjectDB.instance.GetItemPrefab(name);
            if (go == null && scene != null) go = scene.GetPrefab(name);
            if (go == null && ZNetScene.instance != null) go = ZNetScene.instance.GetPrefab(name);
            return go;
        }

        // Once, when ObjectDB and ZNetScene can both answer. Returns false if
        // the sources are not there yet - the caller will try again later.
        private static bool Make(ObjectDB db, ZNetScene scene)
        {
            // Once s_made is set, later calls return at once, so the prefabs, effects and holder
            // keep one identity; Apply, AddItem and RegisterScene compare against them by
            // reference.
            if (s_made) return true;

            GameObject vanilla = FindItem(SrcBase, db, scene);
            GameObject vanillaDrink = FindItem(SrcDrink, db, scene);
            // Both sources need an ItemDrop, because Clone and the shared-data edits below read it
            // unchecked.
            if (vanilla == null || vanillaDrink == null
                || vanilla.GetComponent<ItemDrop>() == null
                || vanillaDrink.GetComponent<ItemDrop>() == null)
            {
                MakeNote = "vanilla MeadBaseTasty / MeadTasty not found yet";
                return false;
            }

            // Clones are parented to an inactive object that survives scene loads, so they never
            // act in the world but stay alive for use as prefabs.
            if (s_holder == null)
            {
                s_holder = new GameObject("ZalneNex_FunDrinks");
                s_holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(s_holder);
            }

            // With no graphics device, Blit and ReadPixels cannot run, so tinting is skipped and
            // the items keep copies of the vanilla icon arrays.
            bool graphics = SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;
            int iconsTinted = 0;
            for (int i = 0; i < Drinks.Length; i++)
            {
                DrinkDef d = Drinks[i];
                // Bases are blended 60% toward the tint and drinks 80%, so the finished drink's
                // icon is more strongly coloured than its base.
                d.BasePrefab = Clone(vanilla, d.BaseName, d.BaseLabel, d.BaseDesc,
                    graphics, d.Tint, 0.6f, ref iconsTinted);
                d.DrinkPrefab = Clone(vanillaDrink, d.DrinkName, d.DrinkLabel, d.DrinkDesc,
                    graphics, d.Tint, 0.8f, ref iconsTinted);

                ItemDrop.ItemData.SharedData drinkShared = d.DrinkPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                // Each drink gets its own effect named SeName; that name's hash is what Apply
                // checks when looking for a clashing effect.
                StatusEffect se = ScriptableObject.CreateInstance<StatusEffect>();
                se.name = d.SeName;
                se.m_name = d.DrinkLabel;
                se.m_category = Category;
                se.m_ttl = Ttl;
                // Uses the drink's first icon, which is the tinted one if tinting worked, or no
                // icon when the array is empty.
                se.m_icon = drinkShared.m_icons != null && drinkShared.m_icons.Length > 0 ? drinkShared.m_icons[0] : null;
                se.m_tooltip = "Looks and sounds only - no other effect.";
                se.m_startMessage = d.StartMessage;
                se.m_startMessageType = MessageHud.MessageType.TopLeft;
                // Keeps Unity's unused-asset sweep from unloading this runtime effect, which no
                // scene object references.
                se.hideFlags = HideFlags.DontUnloadUnusedAsset;
                d.Se = se;

                // The effect rides on the drink; the base has none.
                drinkShared.m_consumeStatusEffect = se;
                drinkShared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;

                ItemDrop.ItemData.SharedData baseShared = d.BasePrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                // Cleared explicitly, so the base carries no effect whatever its copied shared
                // data held.
                baseShared.m_consumeStatusEffect = null;
            }

            s_made = true;
            // The count of eight is the four drinks times a base and a drink each.
            IconNote = graphics ? iconsTinted + " of 8 icons tinted (MeadBaseTasty / MeadTasty icons)"
                                : "no graphics (dedicated server) - icons untouched";
            MakeNote = "8 items made from MeadBaseTasty (bases) and MeadTasty (drinks); " + IconNote;
            DrinkLog.Info("Fun drinks: " + MakeNote + ".");
            return true;
        }

        /// <summary>
        /// MemberwiseClone is protected, so it is fetched by reflection to make the shallow
        /// SharedData copies in Clone.
        /// </summary>
        private static readonly MethodInfo s_memberwise =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        // One copy of a vanilla item, under its own name and label. The item
        // data and its shared data are copied so the vanilla item is left as
        // it was. Icons are tinted on a copy; where that cannot be done, the
        // item keeps the vanilla icon.
        private static GameObject Clone(GameObject src, string name, string label, string desc,
            bool gfx, Color tint, float strength, ref int tinted)
        {
            ItemDrop srcDrop = src.GetComponent<ItemDrop>();
            GameObject go = UnityEngine.Object.Instantiate(src, s_holder.transform);
            go.name = name; // before it is ever registered
            ItemDrop drop = go.GetComponent<ItemDrop>();

            // Whether Instantiate gave the copy its own ItemData and SharedData depends on Unity
            // serialisation. These reference checks cover both cases; if they were skipped, the
            // renaming and stat changes below would also change the vanilla mead.
            if (object.ReferenceEquals(drop.m_itemData, srcDrop.m_itemData))
                drop.m_itemData = srcDrop.m_itemData.Clone();
            if (object.ReferenceEquals(drop.m_itemData.m_shared, srcDrop.m_itemData.m_shared))
                drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)s_memberwise.Invoke(srcDrop.m_itemData.m_shared, null);

            // The copy is shallow, so arrays inside still point at the source's objects; that is
            // why m_icons gets a new array below rather than being written in place.
            ItemDrop.ItemData.SharedData sd = drop.m_itemData.m_shared;
            sd.m_name = label;
            sd.m_description = desc;
            // Both items weigh 1, stack to 10 and are worth nothing, and with every food value
            // zeroed neither item feeds the player.
            sd.m_weight = 1f;
            sd.m_maxStackSize = 10;
            sd.m_value = 0;
            sd.m_teleportable = true;
            sd.m_food = 0f; sd.m_foodStamina = 0f; sd.m_foodEitr = 0f;
            sd.m_foodBurnTime = 0f; sd.m_foodRegen = 0f;

            Sprite[] src_icons = srcDrop.m_itemData.m_shared.m_icons;
            // The sprite array is copied before tinting; a source with no icons gives an empty
            // array and nothing is tinted.
            sd.m_icons = src_icons != null ? (Sprite[])src_icons.Clone() : new Sprite[0];
            if (gfx)
            {
                for (int i = 0; i < sd.m_icons.Length; i++)
                {
                    Sprite spr = TintIcon(sd.m_icons[i], tint, strength, name);
                    // A failed tint leaves the vanilla sprite in that slot, and only successes are
                    // counted.
                    if (spr != null) { sd.m_icons[i] = spr; tinted++; }
                }
            }

            // The item data's drop prefab is pointed at the clone rather than at the vanilla mead.
            drop.m_itemData.m_dropPrefab = go;
            drop.m_itemData.m_stack = 1;
            return go;
        }

        internal static void Apply(ObjectDB db)
        {
            // An empty or missing ObjectDB is skipped, and so is one whose source meads cannot be
            // found yet; a later call tries again.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            if (!Make(db, ZNetScene.instance)) return;

            bool added = false;
            foreach (DrinkDef d in Drinks)
            {
                if (AddItem(db, d.BasePrefab)) added = true;
                if (AddItem(db, d.DrinkPrefab)) added = true;
                // An effect is added only when the list lacks this exact object and no effect with
                // the same name hash exists; a different effect under that name is kept and a
                // warning is logged.
                if (db.m_StatusEffects != null && !db.m_StatusEffects.Contains(d.Se))
                {
                    StatusEffect other = db.GetStatusEffect(d.Se.NameHash());
                    if (other == null) db.m_StatusEffects.Add(d.Se);
                    else if (other != d.Se)
                        DrinkLog.Warn("Fun drinks: another mod already has a status effect called " + d.SeName + " - left alone.");
                }
            }
            // UpdateRegisters runs only when an item was actually appended; it is skipped when
            // everything was already present or the method was not found.
            if (added && s_updateRegisters != null) s_updateRegisters.Invoke(db, null);

            ApplyRecipesTo(db);

            // Scene registration is done here as well, for a scene that already exists when the
            // ObjectDB is filled.
            if (ZNetScene.instance != null) RegisterScene(ZNetScene.instance);
        }

        /// <summary>
        /// Items are matched by name. The same object already present returns false quietly; a
        /// different object with that name logs a warning and returns false. True only when the
        /// prefab was appended.
        /// </summary>
        private static bool AddItem(ObjectDB db, GameObject prefab)
        {
            foreach (GameObject existing in db.m_items)
            {
                if (existing != null && existing.name == prefab.name)
                {
                    if (existing != prefab)
                        DrinkLog.Warn("Fun drinks: another mod already has an item called " + prefab.name + " - left alone.");
                    return false;
                }
            }
            db.m_items.Add(prefab);
            return true;
        }

        /// <summary>
        /// m_namedPrefabs is private; if the field is not found, only the m_prefabs list is
        /// updated.
        /// </summary>
        private static readonly FieldInfo s_named = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");

        // Scene-side registration: the named-prefab table as well as the
        // prefab list, and the fermenter conversions.
        internal static void RegisterScene(ZNetScene scene)
        {
            if (scene == null || !Make(ObjectDB.instance, scene)) return;

            // The table is keyed by the stable hash of the prefab name, the same hash computed
            // below.
            Dictionary<int, GameObject> named = s_named != null
                ? s_named.GetValue(scene) as Dictionary<int, GameObject> : null;
            foreach (DrinkDef d in Drinks)
            {
                foreach (GameObject go in new GameObject[] { d.BasePrefab, d.DrinkPrefab })
                {
                    int hash = go.name.GetStableHashCode();
                    if (named != null)
                    {
                        GameObject have;
                        // When the hash belongs to another live prefab, that item is skipped in
                        // both the table and the prefab list.
                        if (named.TryGetValue(hash, out have) && have != null && have != go)
                            continue; // another prefab already owns this hash - left alone
                        named[hash] = go;
                    }
                    if (!scene.m_prefabs.Contains(go)) scene.m_prefabs.Add(go);
                }
            }

            // Conversions come last, once the bases and drinks are registered in the scene.
            AddConversions(scene);
        }

        private static void AddConversions(ZNetScene scene)
        {
            // The keg is another mod's prefab; each of the three failure paths below sets KegNote,
            // logs a warning and adds nothing.
            GameObject keg = scene.GetPrefab(KegName);
            if (keg == null)
            {
                KegNote = "GB_Kingdom_Ale_Keg not found (Odin's Kingdom not loaded?) - the drinks cannot be fermented";
                DrinkLog.Warn("Fun drinks: " + KegNote + ".");
                return;
            }

            Fermenter f = keg.GetComponentInChildren<Fermenter>(true);
            if (f == null || f.m_conversion == null)
            {
                KegNote = "GB_Kingdom_Ale_Keg has no Fermenter - the drinks cannot be fermented";
                DrinkLog.Warn("Fun drinks: " + KegNote + ".");
                return;
            }

            // Kingdom Ale as the example; the batch size comes from it.
            Fermenter.ItemConversion ale = null;
            // The existing ale conversion is the template; its m_producedItems is copied to every
            // drink row.
            foreach (Fermenter.ItemConversion c in f.m_conversion)
                if (c != null && c.m_to != null && c.m_to.gameObject.name == AleName) { ale = c; break; }
            if (ale == null)
            {
                KegNote = "GB_Kingdom_Ale_Keg has no Kingdom Ale conversion - nothing added (the keg is not what this was made for)";
                DrinkLog.Warn("Fun drinks: " + KegNote + ".");
                return;
            }

            int added = 0;
            foreach (DrinkDef d in Drinks)
            {
                ItemDrop from = d.BasePrefab.GetComponent<ItemDrop>();
                ItemDrop to = d.DrinkPrefab.GetComponent<ItemDrop>();
                Fermenter.ItemConversion row = null;
                // Rows are matched by base name, so a repeated call rewrites the existing rows in
                // place; added counts only new rows.
                foreach (Fermenter.ItemConversion c in f.m_conversion)
                    if (c != null && c.m_from != null && c.m_from.gameObject.name == d.BaseName) { row = c; break; }
                if (row == null) { row = new Fermenter.ItemConversion(); f.m_conversion.Add(row); added++; }
                row.m_from = from;
                row.m_to = to;
                row.m_producedItems = ale.m_producedItems;
            }

            // For example, a keg holding only the ale conversion reports 5 conversions after the
            // first run (1 plus 4 drinks).
            string line = "GB_Kingdom_Ale_Keg: " + f.m_conversion.Count + " conversions (Kingdom Ale + "
                + Drinks.Length + " fun drinks), " + ale.m_producedItems + " per batch, "
                + f.m_fermentationDuration.ToString("0", CultureInfo.InvariantCulture) + " s";
            // Logs only when rows were added or the summary changed, so identical repeat calls
            // stay quiet.
            if (added > 0 || line != KegNote)
                DrinkLog.Info("Fun drinks: " + line + (added > 0 ? " (" + added + " added)" : "") + ".");
            KegNote = line;
        }

        internal static void ApplyRecipes()
        {
            // Needs s_made, because the recipes point at the cloned base prefabs.
            if (ObjectDB.instance != null && s_made) ApplyRecipesTo(ObjectDB.instance);
        }

        /// <summary>
        /// Text of the last recipe log, kept so that an unchanged state is not logged again.
        /// </summary>
        private static string s_lastRecipeLog;

        // The base recipes are always kept in the list: each turns on only
        // when the setting is on, all its ingredients exist, and the mead's
        // own ketill (the vanilla recipe's station) is found.
        private static void ApplyRecipesTo(ObjectDB db)
        {
            if (db == null || db.m_recipes == null || !s_made) return;
            Recipe vanilla = null;
            foreach (Recipe r in db.m_recipes)
                if (r != null && r.m_item != null && r.m_item.gameObject.name == SrcBase) { vanilla = r; break; }

            // One ketill is resolved for all four recipes.
            CraftingStation ketill = Ketill(vanilla);
            bool on = Enabled;

            List<string> done = new List<string>();
            foreach (DrinkDef d in Drinks)
            {
                Recipe r = null;
                // A recipe already in the list for this base name, whoever made it, is taken over
                // and rewritten; otherwise the cached Recipe object (created only once) is added.
                foreach (Recipe q in db.m_recipes)
                    if (q != null && q.m_item != null && q.m_item.gameObject.name == d.BaseName) { r = q; break; }
                if (r == null)
                {
                    if (d.Recipe == null)
                    {
                        d.Recipe = ScriptableObject.CreateInstance<Recipe>();
                        d.Recipe.name = "Recipe_" + d.BaseName;
                        d.Recipe.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    }
                    r = d.Recipe;
                    db.m_recipes.Add(r);
                }
                d.Recipe = r;
                r.m_item = d.BasePrefab.GetComponent<ItemDrop>();
                // Each craft gives one base at station level 1 and needs every ingredient.
                r.m_amount = 1;
                r.m_craftingStation = ketill;
                r.m_repairStation = null;
                r.m_minStationLevel = 1;
                r.m_requireOnlyOneIngredient = false;
                if (vanilla != null) r.m_listSortWeight = vanilla.m_listSortWeight;
                bool ok;
                r.m_resources = Requirements(db, d.Cost, out ok);
                // Setting on, every ingredient found and a ketill found: the recipe is enabled. If
                // any of these is false, the recipe stays in the list but is disabled.
                r.m_enabled = on && ok && ketill != null;
                done.Add(d.BaseLabel + (ok ? "" : " (ingredient missing)"));
            }

            StationNote = ketill != null
                ? "Mead ketill '" + ketill.m_name + "' (" + Utils.GetPrefabName(ketill.gameObject) + ")"
                : "Mead ketill NOT found - recipes off";
            string log = "Fun drinks: base recipes " + (on ? "ON" : "off ([qol] fun_drinks is false or missing)")
                + " at the " + StationNote + ": " + string.Join(", ", done.ToArray()) + ".";
            if (log != s_lastRecipeLog) { s_lastRecipeLog = log; DrinkLog.Info(log); }
        }

        // The ketill this lot is made at: the MeadBaseTasty vanilla recipe's
        // station, else the ketill prefab itself.
        private static CraftingStation Ketill(Recipe vanilla)
        {
            // Falls back to the CraftingStation on the prefab named KetillName in the current
            // scene; returns null if neither is found.
            if (vanilla != null && vanilla.m_craftingStation != null) return vanilla.m_craftingStation;
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(KetillName) : null;
            return go != null ? go.GetComponent<CraftingStation>() : null;
        }

        /// <summary>
        /// Parses "Name:amount" pairs split by commas; for example "Barley:10,Crystal:4,Honey:6"
        /// gives three requirements of 10, 4 and 6. A malformed pair or an unknown item sets ok to
        /// false and is skipped, but the other pairs still become requirements.
        /// </summary>
        private static Piece.Requirement[] Requirements(ObjectDB db, string cost, out bool ok)
        {
            ok = true;
            List<Piece.Requirement> reqs = new List<Piece.Requirement>();
            string[] parts = cost.Split(',');
            foreach (string part in parts)
            {
                string[] kv = part.Trim().Split(':');
                int amount;
                if (kv.Length != 2 || !int.TryParse(kv[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out amount)) { ok = false; continue; }
                GameObject go = db.GetItemPrefab(kv[0]);
                ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    ok = false;
                    DrinkLog.Warn("Fun drinks: ingredient '" + kv[0] + "' not found - that recipe stays off.");
                    continue;
                }
                Piece.Requirement r = new Piece.Requirement();
                r.m_resItem = drop;
                r.m_amount = amount;
                r.m_amountPerLevel = 0;
                r.m_recover = true;
                reqs.Add(r);
            }
            return reqs.ToArray();
        }

        // --- item icon: the shape, in this drink's colour -----------------
        // Each visible pixel is blended toward the tint, scaled by its own
        // brightness so the shading stays. Returns null on failure.
        private static Sprite TintIcon(Sprite s, Color tint, float strength, string name)
        {
            // Worked example for Surtling Spritz (tint 1.00, 0.50, 0.14, strength 0.8) on a grey
            // pixel of 0.5: lum is 0.5 and lamb is 0.875, so the targets are 0.875, 0.4375 and
            // 0.1225, and the result is about 0.80, 0.45 and 0.20.
            if (s == null || s.texture == null) return null;
            try
            {
                Rect r = s.textureRect;
                int w = Mathf.RoundToInt(r.width), h = Mathf.RoundToInt(r.height);
                // Pixels are read through a GPU copy, because GetPixels on the source texture
                // works only if that texture is readable.
                Color[] px = ReadBack(s.texture, r);
                if (px == null) return null;

                for (int i = 0; i < px.Length; i++)
                {
                    Color c = px[i];
                    // Nearly transparent pixels (alpha up to 0.01) are left as they are, so the
                    // icon's outline does not change.
                    if (c.a <= 0.01f) continue;
                    float lum = 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
                    // The 0.30 offset keeps dark pixels from turning fully black, and the 1.15
                    // factor lets bright pixels overshoot before Clamp01 caps them.
                    float lamb = 0.30f + 1.15f * lum;
                    px[i] = new Color(
                        Mathf.Lerp(c.r, Mathf.Clamp01(tint.r * lamb), strength),
                        Mathf.Lerp(c.g, Mathf.Clamp01(tint.g * lamb), strength),
                        Mathf.Lerp(c.b, Mathf.Clamp01(tint.b * lamb), strength),
                        c.a);
                }

                // The new texture holds only the sprite's rect, so the new sprite covers the whole
                // texture, with a centred pivot and the source's pixels per unit.
                Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                tex.name = name + "_icon";
                tex.SetPixels(px);
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.Apply();
                tex.hideFlags = HideFlags.DontUnloadUnusedAsset;

                Sprite sp = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), s.pixelsPerUnit);
                sp.name = name + "_icon";
                sp.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return sp;
            }
            catch (Exception e)
            {
                DrinkLog.Warn("Fun drinks: icon for " + name + " not tinted (the mead's own icon is used): " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Blits the whole texture into a temporary render texture, then reads back only the
        /// sprite's rect. The finally block restores the previous active render texture, releases
        /// the temporary one and destroys the intermediate texture, whose pixels have already been
        /// returned as an array.
        /// </summary>
        private static Color[] ReadBack(Texture tex, Rect r)
        {
            int w = Mathf.RoundToInt(r.width), h = Mathf.RoundToInt(r.height);
            if (tex == null || w < 1 || h < 1) return null;
            RenderTexture rt = null;
            RenderTexture prev = RenderTexture.active;
            Texture2D read = null;
            try
            {
                rt = RenderTexture.GetTemporary(tex.width, tex.height, 0,
                    RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(tex, rt);
                RenderTexture.active = rt;
                read = new Texture2D(w, h, TextureFormat.RGBA32, false, false);
                // The rect's origin is rounded to whole pixels to match the rounded width and
                // height.
                read.ReadPixels(new Rect(Mathf.Round(r.x), Mathf.Round(r.y), w, h), 0, 0);
                read.Apply();
                return read.GetPixels();
            }
            finally
            {
                RenderTexture.active = prev;
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
                if (read != null) UnityEngine.Object.Destroy(read);
            }
        }

        // --- the four drinks ------------------------------------------------
        // Icon colours are this mod's choice.
        internal static readonly DrinkDef[] Drinks = new DrinkDef[]
        {
            new DrinkDef("SurtlingSpritz", DrinkLook.Spritz, "Surtling Spritz",
                "Barley:10,SurtlingCore:4,Raspberry:6,Honey:4",
                new Color(1.00f, 0.50f, 0.14f),
                "Barley, surtling cores, raspberries and honey, stirred into a fizzing mash. Ferment it in a Kingdom Ale Keg.",
                "A fizzy, fiery brew. For two minutes you burp harmless little flames and glow a faint orange. Looks and sounds only.",
                "Your belly is warm and fizzing.", "spritz"),
            new DrinkDef("WraithGin", DrinkLook.Wraith, "Wraith Gin",
                "Barley:10,Ectoplasm:4,Guck:4,MushroomBlue:2",
                new Color(0.42f, 0.95f, 0.92f),
                "Barley, ectoplasm, guck and blue mushrooms, steeped cold. Ferment it in a Kingdom Ale Keg.",
                "A cold, ghostly spirit. For two minutes you shimmer like a ghost and hear whispers. Looks and sounds only.",
                "You feel a chill, and hear whispering.", "wraith"),
            new DrinkDef("GreydwarfGrog", DrinkLook.Grog, "Greydwarf Grog",
                "Barley:10,GreydwarfEye:6,Resin:4,Honey:4",
                new Color(0.45f, 0.78f, 0.24f),
                "Barley, greydwarf eyes, resin and honey, mashed together. Ferment it in a Kingdom Ale Keg.",
                "A thick, mossy grog. For two minutes the edges of your sight go green, leaves drift round you and you grunt. Looks and sounds only.",
                "Something mossy stirs in you.", "grog"),
            new DrinkDef("Moonshine", DrinkLook.Moonshine, "Moonshine",
                "Barley:10,Crystal:4,Honey:6",
                new Color(0.82f, 0.78f, 1.00f),
                "Barley, crystal and honey, left out under the moon. Ferment it in a Kingdom Ale Keg.",
                "Moonlight in a bottle. For two minutes the world looks pale and moonlit, and your footprints glow. Looks and sounds only.",
                "The world turns pale and moonlit.", "moonshine"),
        };

        // --- state ----------------------------------------------------------
        private static GameObject s_holder;
        /// <summary>
        /// Set only by Make, after all four drinks are built; it gates recipes and makes later Make
        /// calls return at once.
        /// </summary>
        private static bool s_made;
        /// <summary>
        /// -1 means no test override; see SetTestOverride for the clamping.
        /// </summary>
        private static int s_testOverride = -1;
        /// <summary>
        /// Readable outcome strings, overwritten by Make, AddConversions and ApplyRecipesTo.
        /// </summary>
        internal static string MakeNote = "not made yet";
        internal static string IconNote = "not made yet";
        internal static string KegNote = "keg not looked at yet";
        internal static string StationNote = "no recipe made yet";
        /// <summary>
        /// Null if the method is not found, and Apply then skips the call.
        /// </summary>
        private static readonly MethodInfo s_updateRegisters =
            AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
    }
}
