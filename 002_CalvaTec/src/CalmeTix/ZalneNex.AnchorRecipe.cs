/*
 * Rewrites one item's damage values and crafting ingredients from the current Balance settings
 * each time the item database or the scene loads. The three postfixes all call Apply. Apply first
 * rolls back what was recorded under the shared undo tag, then overwrites the stats and the
 * recipe, recording a restore action just before each overwrite. Stats and recipe are independent:
 * either can be skipped by its own guards while the other is still applied.
 */
using System.Collections.Generic;
using BepInEx;
using PrireTo;
using HarmonyLib;
using UnityEngine;

namespace CalmeTix;

/// <summary>
///     Re-applies the Sledge Anchor's stats and recipe.
///     <para>
///         Hooks the load points <c>ObjectDB.Awake</c>, <c>ObjectDB.CopyOtherDB</c> and
///         <c>ZNetScene.Awake</c>, runs at priority 0 and after the Shipyard, and first undoes its
///         own previous write so each run starts from what the Shipyard set.
///     </para>
/// </summary>
[HarmonyPatch]
internal static class AnchorRecipePatch
{
    /// <summary>The <c>SledgeAnchor</c> prefab / item name.</summary>
    private const string ItemName = "SledgeAnchor";

    /// <summary>
    /// Key under which every restore action is recorded, so a later Apply can roll back what the
    /// earlier one wrote before writing again.
    /// </summary>
    private const string Tag = "anchor";

    [HarmonyPriority(Priority.Last)]
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    [HarmonyAfter("balrond.astafaraios.BalrondShipyard")]
    private static void AfterAwake(ObjectDB __instance)
    {
        Apply(__instance);
    }

    [HarmonyPriority(Priority.Last)]
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    [HarmonyAfter("balrond.astafaraios.BalrondShipyard")]
    private static void AfterCopy(ObjectDB __instance)
    {
        Apply(__instance);
    }

    [HarmonyPriority(Priority.Last)]
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    [HarmonyAfter("balrond.astafaraios.BalrondShipyard")]
    private static void AfterScene()
    {
        // This hook has no database passed in, so it uses the global one, which may still be null;
        // the null checks in ApplyStats and ApplyRecipe cover that, while the restore step still
        // runs.
        Apply(ObjectDB.instance);
    }

    /// <summary>Re-applies the stats and the recipe. Safe to call repeatedly.</summary>
    internal static void Apply(ObjectDB db)
    {
        // Rolling back first means the values captured below are the ones from before this patch
        // wrote, not its own earlier output.
        Undo.Restore(Tag);
        ApplyStats(db);
        ApplyRecipe(db);
    }

    private static void ApplyStats(ObjectDB db)
    {
        if (db == null || db.m_items == null || db.m_items.Count == 0)
        {
            return;
        }

        GameObject prefab = db.GetItemPrefab(ItemName);
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
        {
            return;
        }

        Balance b = Balance.Current;

        // With no anchor stats configured, the damage is left untouched and nothing is recorded,
        // but the recipe step still runs.
        if (!b.HasAnchorStats)
        {
            return;
        }

        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        HitData.DamageTypes oldD = shared.m_damages;
        HitData.DamageTypes oldL = shared.m_damagesPerLevel;
        // The old values are captured before any edit, so the restore puts back exactly what was
        // here when this run began.
        Undo.Remember(Tag, shared, "damage", delegate
        {
            shared.m_damages = oldD;
            shared.m_damagesPerLevel = oldL;
        });

        // Only blunt, pierce and pickaxe are replaced; every other damage field keeps the value
        // just read, and the edited value is assigned back as a whole.
        HitData.DamageTypes d = shared.m_damages;
        d.m_blunt = b.Blunt;
        d.m_pierce = b.Pierce;
        d.m_pickaxe = b.Pickaxe;
        shared.m_damages = d;

        HitData.DamageTypes l = shared.m_damagesPerLevel;
        l.m_blunt = b.BluntPerLevel;
        l.m_pierce = b.PiercePerLevel;
        l.m_pickaxe = b.PickaxePerLevel;
        shared.m_damagesPerLevel = l;
    }

    private static void ApplyRecipe(ObjectDB db)
    {
        if (db == null || db.m_recipes == null || db.m_recipes.Count == 0)
        {
            return;
        }

        Recipe recipe = null;
        // The first recipe whose result object is named SledgeAnchor wins; later matches are
        // ignored.
        foreach (Recipe r in db.m_recipes)
        {
            if (r != null && r.m_item != null && r.m_item.gameObject.name == ItemName)
            {
                recipe = r;
                break;
            }
        }

        if (recipe == null)
        {
            return;
        }

        List<Req> want = Balance.Current.AnchorRecipe;
        if (want.Count == 0)
        {
            return;
        }

        List<Piece.Requirement> resources = new List<Piece.Requirement>();
        // All or nothing: if any ingredient's prefab is missing, the method returns before
        // touching the recipe or recording a restore. A two-item list whose second item is unknown
        // therefore leaves the existing recipe in place.
        foreach (Req r in want)
        {
            string item = r.Item;
            GameObject prefab = db.GetItemPrefab(item);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                AnchorRecipePlugin.Log.LogWarning("Item '" + item + "' not found - Anchor recipe left as Shipyard set it.");
                return;
            }

            resources.Add(new Piece.Requirement
            {
                m_resItem = drop,
                m_amount = r.Amount,
                m_amountPerLevel = r.PerLevel,
                m_recover = true
            });
        }

        Piece.Requirement[] old = recipe.m_resources;
        Recipe rcp = recipe;
        // The old array is recorded only here, after every ingredient has resolved, and the recipe
        // reference is held in its own local for the restore delegate.
        Undo.Remember(Tag, rcp, "recipe", delegate { rcp.m_resources = old; });
        recipe.m_resources = resources.ToArray();

        AnchorRecipePlugin.Log.LogInfo("Anchor recipe set from " + Balance.Current.Source + " (" + resources.Count + " ingredients).");
    }
}
