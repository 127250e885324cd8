/*
 * Replaces the SledgeAnchor item's blunt, pierce and pickaxe damage and its crafting recipe with
 * values from Balance.Current. Postfixes on ObjectDB.Awake, ObjectDB.CopyOtherDB and
 * ZNetScene.Awake all call Apply, and HarmonyAfter plus Priority.Last order them behind Shipyard's
 * patches on those methods. Apply checks a kill switch, calls Undo.Restore for the "anchor" key,
 * then sets stats before the recipe. Each step registers a closure with Undo.Remember that puts
 * the prior values back before it overwrites them.
 */
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using PrireTo;

namespace CalmeTix
{
    // Sets the Anchor's stats and recipe from the balance data. Runs after Balrond Shipyard, so its own values are replaced.
    [HarmonyPatch]
    internal static class AnchorRecipePatch
    {
        /// <summary>
        /// Used both to look up the item prefab and to match a recipe by the GameObject name of its
        /// result item.
        /// </summary>
        const string ItemName = "SledgeAnchor";

        [HarmonyAfter("balrond.astafaraios.BalrondShipyard")]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPostfix]
        static void AfterAwake(ObjectDB __instance) { Apply(__instance); }

        [HarmonyAfter("balrond.astafaraios.BalrondShipyard")]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB"), HarmonyPostfix]
        static void AfterCopy(ObjectDB __instance) { Apply(__instance); }

        /// <summary>
        /// ObjectDB.instance can be null here, and then both steps return at their null checks.
        /// </summary>
        [HarmonyAfter("balrond.astafaraios.BalrondShipyard")]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix]
        static void AfterScene() { Apply(ObjectDB.instance); }

        internal static void Apply(ObjectDB db)
        {
            // When the kill switch is off, neither Undo.Restore nor any change runs.
            if (Kill.IsOff("zalnenex.anchorrecipe")) return;
            try
            {
                // Runs before either step calls Undo.Remember with the same "anchor" key.
                Undo.Restore("anchor");
                ApplyStats(db);
                ApplyRecipe(db);
            }
            catch (System.Exception e) { Quiet.Once("AnchorRecipe: Apply", e); }
        }

        static void ApplyStats(ObjectDB db)
        {
            // A missing or empty item list leaves everything unchanged.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            GameObject prefab = db.GetItemPrefab(ItemName);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return;
            Balance b = Balance.Current;
            // Without anchor stats in the balance data, the damage values stay as they are.
            if (!b.HasAnchorStats) return;
            var sh = drop.m_itemData.m_shared;
            // The values are copied out, changed and written back, so the locals captured by the
            // closure keep the prior damages.
            var oldD = sh.m_damages; var oldL = sh.m_damagesPerLevel;
            Undo.Remember("anchor", sh, "damage", () => { sh.m_damages = oldD; sh.m_damagesPerLevel = oldL; });
            var d = sh.m_damages;
            // Only these three damage types are set, and all other types keep their values.
            d.m_blunt = b.Blunt; d.m_pierce = b.Pierce; d.m_pickaxe = b.Pickaxe;
            sh.m_damages = d;
            var l = sh.m_damagesPerLevel;
            l.m_blunt = b.BluntPerLevel; l.m_pierce = b.PiercePerLevel; l.m_pickaxe = b.PickaxePerLevel;
            sh.m_damagesPerLevel = l;
        }

        static void ApplyRecipe(ObjectDB db)
        {
            if (db == null || db.m_recipes == null || db.m_recipes.Count == 0) return;
            Recipe recipe = null;
            // Takes the first recipe whose result is the anchor, and any later match is untouched.
            foreach (Recipe r in db.m_recipes)
                if (r != null && r.m_item != null && r.m_item.gameObject.name == ItemName) { recipe = r; break; }
            if (recipe == null) return;

            var list = Balance.Current.AnchorRecipe;
            // An empty balance list keeps the existing recipe.
            if (list.Count == 0) return;
            var reqs = new System.Collections.Generic.List<Piece.Requirement>();
            foreach (Req q in list)
            {
                string item = q.Item;
                GameObject prefab = db.GetItemPrefab(item);
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // One unknown ingredient aborts the whole recipe before anything is remembered, so
                // a partial recipe is never installed.
                if (drop == null)
                {
                    AnchorRecipePlugin.Log.LogWarning("Item '" + item + "' not found - Anchor recipe left as Shipyard set it.");
                    return;
                }
                var req = new Piece.Requirement();
                req.m_resItem = drop;
                req.m_amount = q.Amount;
                req.m_amountPerLevel = q.PerLevel;
                req.m_recover = true;
                reqs.Add(req);
            }
            var oldR = recipe.m_resources;
            var rcp = recipe;
            // Remembered only after every ingredient resolved. The closure captures the old array
            // so it can be put back.
            Undo.Remember("anchor", rcp, "recipe", () => { rcp.m_resources = oldR; });
            recipe.m_resources = reqs.ToArray();
            AnchorRecipePlugin.Log.LogInfo("Anchor recipe set from " + Balance.Current.Source + " (" + reqs.Count + " ingredients).");
        }
    }
}
