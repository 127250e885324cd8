/*
 * Reads the forge odds from the [forge] config section and writes them into the shared data of
 * every item that recipes use as an upgrade resource, keeping each item's game values the first
 * time it is seen. A Harmony patch on InventoryGui.DoCrafting re-applies the odds before each
 * craft. While the all-levels refund is on, the prefix also zeroes the game's own break return and
 * snapshots the inventory. The postfix then compares the inventory to tell a success from a break,
 * and on a break pays back a random share of every level's materials up to the target level. A
 * test coroutine checks the bands, their difference from the game's numbers, and the refund
 * totals.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ElmeTix
{
    // ----------------------------------------------------------------
    /// <summary>
    /// forge: the odds of upgrading an item at the forge, read from the [forge]
    /// section. A refinement succeeds, breaks the item, or falls back a level.
    /// </summary>
    internal static class ForgeOdds
    {
        internal const string Sec = "forge";

        internal static bool Enabled
        {
            get { return PrireTo.BalanceExtra.Flag(Sec, "enabled", true); }
        }

        internal static float BreakChance
        {
            // Clamped to 0..1 with a default of 0.05; ApplyTo further caps it at 1 minus the
            // success chance.
            get { return Mathf.Clamp01(PrireTo.BalanceExtra.Num(Sec, "break_chance", 0.05f)); }
        }

        /// <summary>Success chance per refining as a fraction; negative leaves the game's value.</summary>
        internal static float SuccessChance
        {
            // Not clamped here; ApplyTo clamps a non-negative value to 0..1 and treats any
            // negative value as "keep the game's success chance".
            get { return PrireTo.BalanceExtra.Num(Sec, "success_chance", -1f); }
        }

        /// <summary>Which band a roll <c>r</c> falls in for the given success and break chances.</summary>
        internal static string Outcome(float r, float up, float brk)
        {
            // Success takes the low end [0, up], break the high end [1-brk, 1], and downgrade
            // whatever lies between. For example, with up 0.5 and brk 0.05, r 0.3 is a success, r
            // 0.97 is a break (0.05 >= 0.03) and r 0.7 is a downgrade. The bands do not overlap
            // only while up+brk <= 1, which ApplyTo enforces.
            if (up >= r) return "success";
            if (brk >= 1f - r) return "break";
            return "downgrade";
        }

        // Written into the shared data rather than patched over.
        internal static void ApplyTo(Recipe recipe)
        {
            if (recipe == null || recipe.m_resources == null) return;
            foreach (Piece.Requirement r in recipe.m_resources)
            {
                // Only requirements flagged as upgrader resources are touched; ordinary materials
                // keep their shared data.
                if (r == null || !r.m_upgraderResource || r.m_resItem == null || r.m_resItem.m_itemData == null) continue;
                ApplyTo(r.m_resItem.m_itemData.m_shared, r.m_resItem.name);
            }
        }

        /// <summary>
        /// Sets the success and break chances on one upgrade item, keeping the game's
        /// own values the first time it is seen.
        /// </summary>
        internal static void ApplyTo(ItemDrop.ItemData.SharedData sd, string name)
        {
            if (sd == null) return;
            Orig orig;
            // The originals are cached per SharedData reference, so every later call starts from
            // the game's values rather than from values written earlier. A changed config is
            // therefore recomputed cleanly, and turning the feature off restores the game's
            // numbers.
            if (!s_orig.TryGetValue(sd, out orig))
            {
                orig = new Orig();
                orig.Up = sd.m_upgradeChance;
                orig.Break = sd.m_breakChance;
                s_orig[sd] = orig;
            }
            float up = orig.Up;
            float brk = orig.Break;
            if (Enabled)
            {
                float success = SuccessChance;
                if (success >= 0f) up = Mathf.Clamp01(success);
                // The break chance is capped so the three bands fit in 1. For example, success
                // 0.97 with break_chance 0.05 gives break 0.03 and a downgrade share of 0.
                brk = Mathf.Min(BreakChance, 1f - up);
            }
            sd.m_upgradeChance = up;
            sd.m_breakChance = brk;
            // The key includes the values, so the same item is logged again only when its odds
            // change.
            if (s_logged.Add(name + "|" + up + "|" + brk))
                Debug.Log("[ZalneNex] Forge of Potential: " + name
                    + " - game's success " + orig.Up.ToString("0.###") + " / break " + orig.Break.ToString("0.###")
                    + " -> success " + up.ToString("0.###")
                    + " / downgrade " + Mathf.Max(0f, 1f - up - brk).ToString("0.###")
                    + " / break " + brk.ToString("0.###")
                    + " (a break returns " + sd.m_breakReturnIngreientsAmount.ToString("0.###")
                    + " of the craft + one level's materials)");
        }

        /// <summary>Every item any recipe uses as an upgrade resource.</summary>
        internal static List<ItemDrop> AllIdols()
        {
            List<ItemDrop> idols = new List<ItemDrop>();
            // Returns an empty list when the ObjectDB is not loaded yet.
            if (ObjectDB.instance == null) return idols;
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe == null || recipe.m_resources == null) continue;
                foreach (Piece.Requirement r in recipe.m_resources)
                {
                    // Duplicates are filtered by reference, so an item used by several recipes
                    // appears once.
                    if (r != null && r.m_upgraderResource && r.m_resItem != null && !idols.Contains(r.m_resItem))
                        idols.Add(r.m_resItem);
                }
            }
            return idols;
        }

        /// <summary>
        /// Keyed by SharedData reference, which is the object ApplyTo writes into.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, Orig> s_orig
            = new Dictionary<ItemDrop.ItemData.SharedData, Orig>();
        private static readonly HashSet<string> s_logged = new HashSet<string>();

        private sealed class Orig
        {
            internal float Up;
            internal float Break;
        }

        internal static IEnumerator Test(
            Action<string> log,
            Func<string, bool, string, bool> check,
            Action<string, string> skip)
        {
            List<ItemDrop> idols = AllIdols();
            if (idols.Count == 0)
            {
                skip("forgeodds", "no recipe uses an Idol (m_upgraderResource) in this ObjectDB");
                yield break;
            }
            // Reaching this point already means the count is non-zero; the check records how many
            // were found.
            check("forgeodds: Idols found in the recipes", idols.Count > 0, idols.Count + " Idols");

            ItemDrop.ItemData.SharedData sd = idols[0].m_itemData.m_shared;
            ApplyTo(sd, idols[0].name);
            // The entry exists because the ApplyTo call just above stores it on first sight.
            Orig orig = s_orig[sd];
            log("forgeodds: " + idols[0].name + " game's success " + orig.Up + " break " + orig.Break);

            float up = sd.m_upgradeChance;
            float brk = sd.m_breakChance;
            check("forgeodds: break chance set from [forge] break_chance",
                Mathf.Abs(brk - Mathf.Min(BreakChance, 1f - up)) < 0.0001f, "break " + brk);

            int success = 0, down = 0, broke = 0;
            // Rolls are stratified at the midpoints (i+0.5)/10000 rather than random, so the
            // counts match the band widths to within the 0.002 tolerance. For example, with up
            // 0.5, indexes 0..4999 are successes, giving 5000.
            for (int i = 0; i < 10000; i++)
            {
                string outcome = Outcome((i + 0.5f) / 10000f, up, brk);
                if (outcome == "success") success++;
                else if (outcome == "break") broke++;
                else down++;
            }
            float downShare = Mathf.Max(0f, 1f - up - brk);
            check("forgeodds: bands = success " + up.ToString("0.##") + " / downgrade " + downShare.ToString("0.##")
                    + " / break " + brk.ToString("0.##"),
                Mathf.Abs(success / 10000f - up) < 0.002f
                    && Mathf.Abs(broke / 10000f - brk) < 0.002f
                    && Mathf.Abs(down / 10000f - downShare) < 0.002f,
                success + " / " + down + " / " + broke + " of 10000");

            // The configured values are saved here so they can be written back after the game's
            // own values are put in place.
            float setUp = sd.m_upgradeChance;
            float setBreak = sd.m_breakChance;
            sd.m_upgradeChance = orig.Up;
            sd.m_breakChance = orig.Break;
            int gameDown = 0;
            for (int i = 0; i < 10000; i++)
            {
                if (Outcome((i + 0.5f) / 10000f, orig.Up, orig.Break) == "downgrade") gameDown++;
            }
            // This expects the configured downgrade share to differ from the game's by more than
            // 0.01, so it fails when the config reproduces the game's odds.
            check("forgeodds: fail-first - the game's own numbers give a different downgrade share",
                Mathf.Abs(gameDown / 10000f - downShare) > 0.01f, gameDown + " of 10000 downgrade");
            sd.m_upgradeChance = setUp;
            sd.m_breakChance = setBreak;

            Recipe recipe = null;
            // The first recipe that has any upgrader resource is used for the refund checks.
            foreach (Recipe q in ObjectDB.instance.m_recipes)
            {
                if (q == null || q.m_resources == null) continue;
                foreach (Piece.Requirement r in q.m_resources)
                {
                    if (r != null && r.m_upgraderResource)
                    {
                        recipe = q;
                        break;
                    }
                }
                if (recipe != null) break;
            }
            if (recipe == null)
            {
                skip("forgeodds refund", "no refinement recipe");
                yield break;
            }

            const int level = 4;
            int full = 0;
            int idolsBack = 0;
            // The expected total sums GetAmount for levels 1 to 4 of every non-upgrader
            // requirement, with negative amounts floored at 0, in the same way Amounts does.
            foreach (Piece.Requirement r in recipe.m_resources)
            {
                if (r == null || r.m_resItem == null || r.m_upgraderResource) continue;
                for (int lv = 1; lv <= level; lv++)
                    full += Mathf.Max(0, r.GetAmount(lv));
            }
            int back = 0;
            foreach (KeyValuePair<ItemDrop, int> kv in ForgeRefund.Amounts(recipe, level, 1f))
            {
                back += kv.Value;
                foreach (Piece.Requirement r in recipe.m_resources)
                {
                    // Any returned entry whose item is one of the recipe's upgrader resources
                    // counts as a returned Idol; Amounts skips those requirements, so the expected
                    // count is 0.
                    if (r != null && r.m_upgraderResource && r.m_resItem == kv.Key) idolsBack += kv.Value;
                }
            }
            check("forgeodds: a break at level " + level + " of " + recipe.name + " counts every level's materials (share 1.0)",
                back == full && full > 0, back + " of " + full);
            check("forgeodds: the Idol itself is never returned", idolsBack == 0, idolsBack + " Idols");

            int part = 0;
            foreach (KeyValuePair<ItemDrop, int> kv in ForgeRefund.Amounts(recipe, level, 0.7f))
                part += kv.Value;
            // Each requirement is rounded on its own, so the total can drift by up to half a unit
            // per requirement; the requirement count bounds that drift.
            check("forgeodds: at a 70% share about 70% comes back",
                Mathf.Abs(part - full * 0.7f) <= recipe.m_resources.Length, part + " of " + full);
        }
    }

    // ----------------------------------------------------------------
    /// <summary>
    /// What a break at the forge returns: a random share between
    /// break_refund_min and break_refund_max of every material the refinements
    /// up to the broken level consumed, in place of the game's own return.
    /// </summary>
    internal static class ForgeRefund
    {
        internal static bool On
        {
            get
            {
                // The refund needs the forge feature enabled as well as its own flag.
                return ForgeOdds.Enabled
                    && PrireTo.BalanceExtra.Flag("forge", "break_refund_all_levels", true);
            }
        }

        internal static float Min
        {
            get { return Mathf.Clamp01(PrireTo.BalanceExtra.Num("forge", "break_refund_min", 0.6f)); }
        }

        internal static float Max
        {
            get { return Mathf.Clamp01(PrireTo.BalanceExtra.Num("forge", "break_refund_max", 0.8f)); }
        }

        /// <summary>Every material the refinement to level <c>target</c> consumed.</summary>
        internal static List<KeyValuePair<ItemDrop, int>> Amounts(Recipe recipe, int target, float f)
        {
            // Returns an empty list for a missing recipe or resource array.
            List<KeyValuePair<ItemDrop, int>> outList = new List<KeyValuePair<ItemDrop, int>>();
            if (recipe == null || recipe.m_resources == null) return outList;
            foreach (Piece.Requirement r in recipe.m_resources)
            {
                if (r == null || r.m_resItem == null || r.m_upgraderResource) continue;
                int full = 0;
                for (int level = 1; level <= target; level++)
                    full += Mathf.Max(0, r.GetAmount(level));
                // For example, 3 per level up to target 4 gives full 12; a share of 0.7 gives 8.4,
                // which rounds to 8. A requirement that rounds to 0 is left out of the list.
                int back = Mathf.RoundToInt(full * f);
                if (back > 0) outList.Add(new KeyValuePair<ItemDrop, int>(r.m_resItem, back));
            }
            return outList;
        }

        /// <summary>
        /// Puts the materials back into the player's inventory; what does not fit is
        /// dropped in front of the player.
        /// </summary>
        internal static void Pay(Player p, Recipe recipe, int target, string itemName)
        {
            // If the configured max is below the min, the range collapses to the min.
            float lo = Min, hi = Mathf.Max(Min, Max);
            float f = UnityEngine.Random.Range(lo, hi);
            List<KeyValuePair<ItemDrop, int>> got = Amounts(recipe, target, f);

            string paid = "";
            foreach (KeyValuePair<ItemDrop, int> kv in got)
            {
                string pf = kv.Key.gameObject.name;
                int left = kv.Value;
                // The stack size is floored at 1 so the loop always makes progress, even when the
                // max stack size is 0.
                int stack = Mathf.Max(1, kv.Key.m_itemData.m_shared.m_maxStackSize);
                while (left > 0)
                {
                    int take = Mathf.Min(left, stack);
                    // No room: the rest is dropped instead of lost.
                    if (p.GetInventory().AddItem(pf, take, 1, 0, 0L, "", new Vector2i(-1, -1), false, true, true) == null)
                    {
                        // The dropped copy appears one unit in front of the player and one unit
                        // up, with its stack set to the amount that did not fit.
                        GameObject rest = UnityEngine.Object.Instantiate(kv.Key.gameObject,
                            p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
                        ItemDrop rd = rest.GetComponent<ItemDrop>();
                        if (rd != null) rd.SetStack(take);
                    }
                    left -= take;
                }
                // The summary lists the full amount per item, including any part that was dropped.
                paid += (paid.Length > 0 ? ", " : "") + kv.Value + " " + Localization.instance.Localize(kv.Key.m_itemData.m_shared.m_name);
            }

            // The logged percentage is the rolled share rounded to a whole percent.
            Debug.Log("[ZalneNex] Forge of Potential: " + itemName + " broke at level " + target
                + " - returned " + Mathf.RoundToInt(f * 100f)
                + "%: " + paid);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class InventoryGui_DoCrafting_Forge
    {
        /// <summary>
        /// The patch is applied only when the m_craftRecipe field was found by reflection.
        /// </summary>
        private static bool Prepare() { return s_recipe != null; }

        /// <summary>
        /// This carries the item being upgraded from the prefix to the postfix through Harmony's
        /// __state.
        /// </summary>
        private sealed class State
        {
            internal Recipe Recipe;
            internal ItemDrop.ItemData Item;
            internal string Name;
            internal int Target;
            internal HashSet<ItemDrop.ItemData> Before;
        }

        private static readonly System.Reflection.FieldInfo s_recipe
            = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
        private static readonly System.Reflection.FieldInfo s_upItem
            = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
        /// <summary>
        /// This keeps the game's break return for each upgrade item the first time it is seen, so
        /// it can be restored when the refund is switched off.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, float> s_vanillaReturn
            = new Dictionary<ItemDrop.ItemData.SharedData, float>();

        /// <summary>
        /// Re-applies the odds before every craft, and while the refund is on sets the
        /// upgrade item's own break return to 0 (restored to the game's value when the
        /// refund is off). Remembers the item being upgraded for the postfix.
        /// </summary>
        private static void Prefix(InventoryGui __instance, Player player, out State __state)
        {
            // The out parameter is assigned before the try, so an exception leaves it null and the
            // postfix does nothing.
            __state = null;
            try
            {
                Recipe recipe = s_recipe.GetValue(__instance) as Recipe;

                // Written on every craft, with or without a player.
                ForgeOdds.ApplyTo(recipe);

                bool refund = ForgeRefund.On;
                if (recipe != null && recipe.m_resources != null)
                {
                    foreach (Piece.Requirement r in recipe.m_resources)
                    {
                        if (r == null || !r.m_upgraderResource || r.m_resItem == null) continue;
                        ItemDrop.ItemData.SharedData sd = r.m_resItem.m_itemData.m_shared;
                        float real;
                        if (!s_vanillaReturn.TryGetValue(sd, out real))
                        {
                            real = sd.m_breakReturnIngreientsAmount;
                            s_vanillaReturn[sd] = real;
                        }
                        // While the refund is on, the game's own return is zeroed so that a break
                        // is not paid both by the game and by ForgeRefund.
                        sd.m_breakReturnIngreientsAmount = refund ? 0f : real;
                    }
                }

                // No state is recorded, and so nothing is refunded, unless the refund is on, there
                // is a player and the upgrade-item field was found.
                if (!refund || player == null || s_upItem == null) return;
                CraftingStation station = player.GetCurrentCraftingStation();
                ItemDrop.ItemData up = s_upItem.GetValue(__instance) as ItemDrop.ItemData;
                // The craft must be at an upgrader station with an item being upgraded.
                if (station == null || !station.m_upgrader || up == null || recipe == null) return;

                State st = new State();
                st.Recipe = recipe;
                st.Item = up;
                st.Name = up.m_shared.m_name;
                // This is the level the refinement aims for, and it is the level whose materials a
                // break refunds.
                st.Target = up.m_quality + 1;
                // The snapshot holds the item instances that existed before the craft, so the
                // postfix can spot newly created ones.
                st.Before = new HashSet<ItemDrop.ItemData>(player.GetInventory().GetAllItems());
                __state = st;
            }
            catch (Exception e) { PrireTo.Quiet.Once("Forge: DoCrafting", e); }
        }

        private static void Postfix(Player player, State __state)
        {
            if (__state == null || player == null) return;
            try
            {
                List<ItemDrop.ItemData> all = player.GetInventory().GetAllItems();
                // If the same instance is still in the inventory, it was neither replaced nor
                // deleted, so there is no break to refund.
                if (all.Contains(__state.Item)) return;

                // A success replaces the item, a break deletes it. A different instance
                // with the old name is the success; it keeps at least quality 1.
                foreach (ItemDrop.ItemData it in all)
                {
                    if (__state.Before.Contains(it)) continue;
                    if (it.m_shared.m_name != __state.Name) continue;
                    if (it.m_quality < 1) it.m_quality = 1;
                    return;
                }

                // Nothing was charged, so nothing is refunded.
                if (player.NoCostCheat() || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)))
                    return;

                ForgeRefund.Pay(player, __state.Recipe, __state.Target, Localization.instance.Localize(__state.Name));
            }
            catch (Exception e) { PrireTo.Quiet.Once("Forge: refund", e); }
        }
    }
}
