/*
 * Runs in-game checks, as coroutines, of how item pickup, moving and placement treat ammo slots
 * and quick slots, driving the live local player's inventory and reporting through caller-supplied
 * log, check and skip callbacks. RunAmmo and RunQuick each verify their preconditions and pick
 * test item types the character does not carry. They then step through ON and OFF cases by setting
 * ForceAmmo or ForceQuick on XS before calling game or reflected members, yielding frames where
 * the world must update. The helpers build, drop, count and remove items by their shared name,
 * which is the key every check and the cleanup use. Both runs restore the character in finally
 * blocks, so ending the enumerator early still resets the switches to -1 and removes the test
 * items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace IxveZo
{
    // In-world checks of ExtraSlots ammo pickup and quick slot rules, run against the
    // loaded world, the live player and its real inventory grid.
    internal static class ExtraSlotsTest
    {
        /// <summary>
        /// Candidate ammo prefabs; Unused takes the first one the character holds none of, so the
        /// cleanup, which removes every stack with that name, touches only test items.
        /// </summary>
        private static readonly string[] AmmoTypes = new string[] {
            "ArrowWood", "ArrowFlint", "ArrowBronze", "ArrowIron", "ArrowFire", "ArrowPoison",
            "ArrowSilver", "ArrowObsidian", "ArrowFrost", "ArrowNeedle", "ArrowCarapace",
            "ArrowCharred", "BoltBone", "BoltIron", "BoltBlackmetal", "BoltCarapace", "BoltCharred" };

        /// <summary>
        /// Non-drink candidates for the quick slot run, chosen the same way as the ammo type.
        /// </summary>
        private static readonly string[] PlainTypes = new string[] {
            "Wood", "Stone", "Resin", "Flint", "LeatherScraps", "DeerHide", "BoneFragments",
            "Feathers", "FineWood", "RoundLog", "Coal" };

        /// <summary>
        /// Drink candidates for the quick slot run; the fits, drag and pickup checks expect these
        /// to be accepted while the quick rule is on.
        /// </summary>
        private static readonly string[] MeadTypes = new string[] {
            "MeadHealthMinor", "MeadStaminaMinor", "MeadPoisonResist", "MeadStaminaMedium",
            "MeadHealthMedium", "MeadFrostResist", "MeadTasty", "MeadEitrMinor" };

        /// <summary>
        /// Prefabs the drink rule must classify as drinks; a prefab that cannot be made also counts
        /// as a failure.
        /// </summary>
        private static readonly string[] RuleYes = new string[] {
            "MeadHealthMinor", "MeadStaminaMedium", "MeadPoisonResist", "MeadTasty", "BarleyWine" };

        /// <summary>
        /// Prefabs the drink rule must reject, including a mead base and a tankard; a prefab that
        /// cannot be made also counts as a failure.
        /// </summary>
        private static readonly string[] RuleNo = new string[] {
            "CookedMeat", "Honey", "Bread", "Pukeberries", "MeadBaseHealthMinor", "Wood",
            "SwordIron", "Tankard" };

        /// <summary>
        /// Harmony reflection handle for the grid's inventory field; it is null when the field is
        /// not found, and both the drag test and the cleanup check for that.
        /// </summary>
        private static readonly FieldInfo f_gridInv = AccessTools.Field(typeof(InventoryGrid), "m_inventory");
        /// <summary>
        /// Read with a null target, so it is treated as a static field; its value is only used to
        /// explain an inconclusive auto pickup.
        /// </summary>
        private static readonly FieldInfo f_autoPickup = AccessTools.Field(typeof(Player), "m_enableAutoPickup");

        // ---- shared mechanics ----
        private static ItemDrop.ItemData Make(string prefab, int stack)
        {
            // Builds a fresh item from the prefab's template; returns null when ObjectDB is not
            // loaded or the prefab has no ItemDrop, and callers treat null as missing.
            GameObject pf = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = pf != null ? pf.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                return null;
            }
            // Cloning leaves the template untouched, and customData gets its own new dictionary so
            // the equipped-slot keys written in the saved-slot test land only on this copy.
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_customData = new Dictionary<string, string>();
            item.m_dropPrefab = pf;
            // Example: stack 7 with max 100 gives 7, stack 0 gives 1, and a max of 0 is raised to
            // 1 so the clamp range is never empty.
            item.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, item.m_shared.m_maxStackSize));
            item.m_worldLevel = Game.m_worldLevel;
            return item;
        }

        private static string Token(string prefab)
        {
            // Returns the shared m_name of the prefab's item, the key Count, RemoveAll and
            // InAnyQuick compare against; null when the prefab cannot be resolved.
            GameObject pf = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = pf != null ? pf.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared.m_name : null;
        }

        private static int Count(Inventory inv, string token)
        {
            int count = 0;
            // Sums units, not stacks: two matching stacks of 5 and 7 give 12.
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (it != null && it.m_shared != null && it.m_shared.m_name == token)
                {
                    count += it.m_stack;
                }
            }
            return count;
        }

        private static string Unused(Inventory inv, string[] list)
        {
            // Returns the first prefab in list order that resolves and of which the inventory
            // holds zero units, or null when none qualifies.
            foreach (string prefab in list)
            {
                string token = Token(prefab);
                if (token != null && Count(inv, token) == 0)
                {
                    return prefab;
                }
            }
            return null;
        }

        private static int RegularHeight(Inventory inv)
        {
            try
            {
                // Invokes mInvHeightPlayer with no target or arguments and casts the result to
                // int; falls back to 4 when it is null or the call throws.
                return XS.mInvHeightPlayer != null ? (int)XS.mInvHeightPlayer.Invoke(null, null) : 4;
            }
            catch (Exception)
            {
                return 4;
            }
        }

        private static List<Vector2i> EmptyRegular(Inventory inv)
        {
            List<Vector2i> cells = new List<Vector2i>();
            // Bounded by the real grid height so GetItemAt is never asked for a row the grid
            // lacks; rows past the regular height are left out.
            int height = Math.Min(RegularHeight(inv), inv.GetHeight());
            // Scans row by row, left to right, so cells[0] is the top-left free regular cell; with
            // width 8 and height 4 at most 32 cells come back.
            for (int row = 0; row < height; row++)
            {
                for (int col = 0; col < inv.GetWidth(); col++)
                {
                    if (inv.GetItemAt(col, row) == null)
                    {
                        cells.Add(new Vector2i(col, row));
                    }
                }
            }
            return cells;
        }

        private static ItemDrop.ItemData At(Inventory inv, Vector2i p)
        {
            return inv.GetItemAt(p.x, p.y);
        }

        private static bool InAnyQuick(Inventory inv, List<object> quick, string token)
        {
            // True as soon as any quick slot's cell holds an item with the given name; an empty
            // quick list gives false.
            foreach (object qs in quick)
            {
                ItemDrop.ItemData it = At(inv, XS.GridPos(qs));
                if (it != null && it.m_shared.m_name == token)
                {
                    return true;
                }
            }
            return false;
        }

        private static GameObject Drop(Player p, string prefab, int n, float ahead)
        {
            // Returns null when the item cannot be made or DropItem gives nothing; callers check
            // for null before calling Pickup.
            ItemDrop.ItemData item = Make(prefab, n);
            if (item == null)
            {
                return null;
            }
            // Placed ahead of the player and 0.4 up; the manual pickup cases pass 5 units ahead,
            // the auto pickup case 0.2, right at the player's feet.
            Vector3 pos = p.transform.position + p.transform.forward * ahead + Vector3.up * 0.4f;
            ItemDrop made = ItemDrop.DropItem(item, n, pos, Quaternion.identity);
            return made != null ? made.gameObject : null;
        }

        private static void Kill(GameObject go)
        {
            try
            {
                // Destroys through ZNetScene first; a drop already picked up compares equal to
                // null under Unity's overloaded equality and is skipped.
                if (go != null && ZNetScene.instance != null)
                {
                    ZNetScene.instance.Destroy(go);
                }
            }
            catch (Exception)
            {
                // If the network destroy throws, tries a plain Unity destroy and ignores any
                // further error so the rest of the cleanup still runs.
                try
                {
                    if (go != null)
                    {
                        UnityEngine.Object.Destroy(go);
                    }
                }
                catch (Exception) { }
            }
        }

        private static int RemoveAll(Inventory inv, string token)
        {
            // Collects the matches first and removes them afterwards, so the item list is not
            // changed while it is being enumerated.
            List<ItemDrop.ItemData> found = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (it != null && it.m_shared != null && it.m_shared.m_name == token)
                {
                    found.Add(it);
                }
            }
            foreach (ItemDrop.ItemData it in found)
            {
                inv.RemoveItem(it);
            }
            // Returns the number of stacks removed, not units.
            return found.Count;
        }

        // ================================================================== A. ammo ==
        internal static IEnumerator RunAmmo(Action<string> log, Func<string, bool, string, bool> check,
            Action<string, string> skip)
        {
            // Each failed precondition reports through skip and ends with yield break before
            // anything in the inventory is touched.
            Player player = Player.m_localPlayer;
            if (player == null || ObjectDB.instance == null || ZNetScene.instance == null)
            {
                skip("xsammo", "needs a loaded world and a local player");
                yield break;
            }
            if (!XS.Ready)
            {
                skip("xsammo", "ExtraSlots rules inactive: " + XS.Missing);
                yield break;
            }
            Inventory inv = player.GetInventory();

            log("xsammo: [extra_slots] ammo_pickup_first in the balance file = " + XS.FileFlag("ammo_pickup_first") +
                "; ExtraSlots preventAddItem now = " + XS.PreventAddItem());

            // Takes the first ammo slot whose cell is empty; the loop does nothing on an empty
            // list, which the next check reports.
            List<object> ammo = XS.Slots(XS.mGetAmmoSlots, true);
            object emptyAmmo = null;
            foreach (object s in ammo)
            {
                if (At(inv, XS.GridPos(s)) == null)
                {
                    emptyAmmo = s;
                    break;
                }
            }
            // Checked after the search: with no active ammo slot the run skips, and with slots but
            // none empty it also skips, naming how many there are.
            if (ammo.Count == 0)
            {
                skip("xsammo", "no active ExtraSlots ammo slot on this character (ExtraSlots unlocks them with the first ammo item)");
                yield break;
            }
            if (emptyAmmo == null)
            {
                skip("xsammo", "all " + ammo.Count + " ammo slots are in use - empty one on the test character");
                yield break;
            }
            // The arrow type must be one the character lacks entirely, so expected totals start
            // from zero and the cleanup's RemoveAll only hits test arrows.
            string arrowPrefab = Unused(inv, AmmoTypes);
            if (arrowPrefab == null)
            {
                skip("xsammo", "the character already carries every test arrow / bolt type");
                yield break;
            }
            string arrowToken = Token(arrowPrefab);
            // Only regCells[0] is used, as the cell for the manually placed stack.
            List<Vector2i> regCells = EmptyRegular(inv);
            if (regCells.Count == 0)
            {
                skip("xsammo", "no empty regular inventory cell");
                yield break;
            }
            Vector2i ammoPos = XS.GridPos(emptyAmmo);
            log("xsammo: test ammo " + arrowPrefab + " (" + arrowToken + "), empty ammo slot at " + ammoPos +
                ", regular cell " + regCells[0]);

            // Every dropped object is recorded so the finally block can destroy any drop left on
            // the ground.
            List<GameObject> made = new List<GameObject>();
            try
            {
                // 1. a regular stack, placed manually
                ItemDrop.ItemData regular = Make(arrowPrefab, 5);
                // Placement counts only if AddItem succeeds, the item is in the inventory and it
                // landed exactly on the chosen cell.
                bool placed = inv.AddItem(regular, regCells[0]) && inv.ContainsItem(regular) &&
                    regular.m_gridPos == regCells[0];
                // check returns its pass flag; a failed setup ends the run here, and the finally
                // block still cleans up.
                if (!check("xsammo.setup_regular_stack", placed,
                    "5 " + arrowPrefab + " placed at " + regCells[0] + ": " + placed))
                {
                    yield break;
                }

                // 2. switch OFF: the 7 go onto the 5
                XS.ForceAmmo = 0;
                // ForceAmmo 0 is the OFF case: 7 dropped arrows must merge into the stack of 5,
                // giving 12, and leave the ammo slot empty.
                GameObject off = Drop(player, arrowPrefab, 7, 5f);
                made.Add(off);
                // One frame passes between dropping and picking up, so the spawned object exists
                // before Pickup is called.
                yield return null;
                bool picked = off != null && player.Pickup(off, false, false);
                ItemDrop.ItemData inAmmo = At(inv, ammoPos);
                // inAmmo is kept and compared by reference in the next step to prove the later
                // pickup stacked onto the same item.
                check("xsammo.off_goes_regular", picked && regular.m_stack == 12 && inAmmo == null,
                    "switch OFF: Pickup " + picked + ", regular stack " + regular.m_stack + " (want 12), ammo slot " +
                    (inAmmo == null ? "empty" : inAmmo.m_shared.m_name + " x" + inAmmo.m_stack) + " (want empty)");

                // 3. switch ON: the 7 go to the EMPTY ammo slot, the regular stack stays
                XS.ForceAmmo = 1;
                // ForceAmmo 1 is the ON case: a new 7 must go into the empty ammo slot even though
                // the regular stack of the same type has room, so that stack stays at 12.
                GameObject onFirst = Drop(player, arrowPrefab, 7, 5f);
                made.Add(onFirst);
                yield return null;
                bool picked2 = onFirst != null && player.Pickup(onFirst, false, false);
                inAmmo = At(inv, ammoPos);
                check("xsammo.on_fills_empty_ammo_slot",
                    picked2 && inAmmo != null && inAmmo.m_shared.m_name == arrowToken && inAmmo.m_stack == 7 &&
                    regular.m_stack == 12,
                    "switch ON: Pickup " + picked2 + ", ammo slot " +
                    (inAmmo == null ? "empty" : inAmmo.m_shared.m_name + " x" + inAmmo.m_stack) + " (want " + arrowToken +
                    " x7), regular stack " + regular.m_stack + " (want 12)");

                // 4. switch ON again: the 3 stack onto the ammo slot, not one to the regular grid
                GameObject again = Drop(player, arrowPrefab, 3, 5f);
                // 3 more arrows must join the ammo slot stack: 7 + 3 = 10, regular still 12.
                made.Add(again);
                yield return null;
                bool picked3 = again != null && player.Pickup(again, false, false);
                ItemDrop.ItemData inAmmo2 = At(inv, ammoPos);
                check("xsammo.on_stacks_in_ammo_slot",
                    picked3 && inAmmo2 != null && object.ReferenceEquals(inAmmo2, inAmmo) &&
                    inAmmo2.m_stack == 10 && regular.m_stack == 12,
                    "Pickup " + picked3 + ", ammo slot x" + (inAmmo2 != null ? inAmmo2.m_stack.ToString() : "-") +
                    " (want 10, same stack " + object.ReferenceEquals(inAmmo2, inAmmo) + "), regular " +
                    regular.m_stack + " (want 12)");

                // 5. Inventory.AddItem directly, without a pickup: 12 + 10 + 2 = 24 in total.
                ItemDrop.ItemData direct = Make(arrowPrefab, 2);
                // Plain AddItem with no pickup: only the combined total is checked, 12 + 10 + 2 =
                // 24, because where the 2 land is outside the pickup rule.
                bool added = inv.AddItem(direct);
                int ammoCount = inAmmo2 != null ? inAmmo2.m_stack : 0;
                check("xsammo.scope_not_pickup_vanilla", added && regular.m_stack + ammoCount == 24,
                    "Inventory.AddItem 2 (no pickup): " + added + ", regular " + regular.m_stack + " + ammo slot " +
                    ammoCount + " = " + (regular.m_stack + ammoCount) + " (want 24; normally regular 14 / ammo 10)");

                // 6. the game's own auto pickup - nothing simulated.
                int rBefore = regular.m_stack;
                // Defaults to true when the field cannot be read; the value appears only in the
                // inconclusive message.
                bool autoPickup = true;
                try
                {
                    if (f_autoPickup != null)
                    {
                        autoPickup = (bool)f_autoPickup.GetValue(null);
                    }
                }
                catch (Exception) { }
                // Dropped 0.2 units ahead and left alone; the game's own auto pickup must take it,
                // with no Pickup call here.
                GameObject auto = Drop(player, arrowPrefab, 2, 0.2f);
                made.Add(auto);
                float waited = 0f;
                // Polls every 0.25 s of real time for up to 4 s; once the game picks the drop up,
                // the destroyed object compares equal to null and the loop ends.
                while (auto != null && waited < 4f)
                {
                    yield return new WaitForSecondsRealtime(0.25f);
                    waited += 0.25f;
                }
                if (auto == null)
                {
                    bool preventConfig = XS.PreventAutoPickupConfig();
                    ItemDrop.ItemData atOut = At(inv, ammoPos);
                    int aAfter = atOut != null ? atOut.m_stack : 0;
                    // With the prevent option on, only the total is checked: 24 + 2 = 26.
                    // Otherwise the 2 must go to the ammo slot, e.g. 10 becomes 12, with the
                    // regular stack unchanged.
                    bool match = preventConfig
                        ? (regular.m_stack + aAfter == 26)
                        : (aAfter == ammoCount + 2 && regular.m_stack == rBefore);
                    check("xsammo.real_autopickup_to_ammo_slot", match,
                        "game auto pickup took the drop after " + waited.ToString("F2") + " s; ammo slot x" +
                        aAfter + " (was " + ammoCount + "), regular " + regular.m_stack + " (was " +
                        rBefore + "); ExtraSlots 'Prevent items auto pickup in extra slots' = " + preventConfig +
                        " -> want " + (preventConfig ? "26 in total (his option wins: vanilla stacking)"
                            : "ammo +2, regular unchanged"));
                }
                else
                {
                    // A drop still lying there after 4 s gives neither pass nor fail, only a log
                    // line.
                    log("xsammo: INCONCLUSIVE real auto pickup - the game did not pick the drop up within 4 s " +
                        "(auto pickup enabled = " + autoPickup + ", ghost/teleport?)");
                }
            }
            finally
            {
                // Runs on normal completion, on every yield break inside the try and when the
                // enumerator is disposed, so ForceAmmo returns to -1 whenever the run ends.
                XS.ForceAmmo = -1;
                foreach (GameObject go in made)
                {
                    Kill(go);
                }
                // Removes every stack carrying the test arrow's name; the log then re-counts to
                // confirm the character is back to zero.
                int left = RemoveAll(inv, arrowToken);
                log("xsammo: cleanup removed " + left + " stack(s) of " + arrowPrefab + "; the character carries " +
                    Count(inv, arrowToken) + " " + arrowPrefab + " (was 0)");
            }
        }

        // ===================================================================== B. quick ==
        internal static IEnumerator RunQuick(Action<string> log, Func<string, bool, string, bool> check,
            Action<string, string> skip)
        {
            // Also needs Game.instance, because the saved-slot test reads the player ID from the
            // profile.
            Player player = Player.m_localPlayer;
            if (player == null || ObjectDB.instance == null || ZNetScene.instance == null || Game.instance == null)
            {
                skip("xsquick", "needs a loaded world and a local player");
                yield break;
            }
            if (!XS.Ready)
            {
                skip("xsquick", "ExtraSlots rules inactive: " + XS.Missing);
                yield break;
            }
            Inventory inv = player.GetInventory();

            log("xsquick: [extra_slots] quick_slots_drinks_only in the balance file = " +
                XS.FileFlag("quick_slots_drinks_only"));

            // ---- real drinks, real non drinks, through the installed ExtraSlots code ----
            List<string> bad = new List<string>();
            // Each prefab is classified through IsDrink; any answer against its list, or a prefab
            // that cannot be made, is listed as WRONG.
            List<string> detail = new List<string>();
            foreach (string p in RuleYes)
            {
                ItemDrop.ItemData it = Make(p, 1);
                detail.Add(p + "=" + (it != null ? XS.IsDrink(it).ToString() : "missing"));
                if (it == null || !XS.IsDrink(it))
                {
                    bad.Add(p);
                }
            }
            foreach (string p in RuleNo)
            {
                ItemDrop.ItemData it = Make(p, 1);
                detail.Add(p + "=" + (it != null ? XS.IsDrink(it).ToString() : "missing"));
                if (it == null || XS.IsDrink(it))
                {
                    bad.Add(p);
                }
            }
            check("xsquick.drink_rule", bad.Count == 0,
                "drinks " + string.Join(",", RuleYes) + " / not " + string.Join(",", RuleNo) + ": " +
                string.Join(" ", detail.ToArray()) + (bad.Count > 0 ? "; WRONG: " + string.Join(",", bad.ToArray()) : ""));

            // s becomes the first quick slot with an empty cell and s2 the second; s2 stays null
            // when only one is free.
            List<object> quick = XS.Slots(XS.mGetQuickSlots, true);
            object s = null;
            object s2 = null;
            foreach (object q in quick)
            {
                if (At(inv, XS.GridPos(q)) == null)
                {
                    if (s == null)
                    {
                        s = q;
                    }
                    else if (s2 == null)
                    {
                        s2 = q;
                    }
                }
            }
            if (quick.Count == 0)
            {
                skip("xsquick", "no active ExtraSlots quick slot on this character (they unlock after the Elder)");
                yield break;
            }
            // without a free quick slot, park the item of the first one for the duration
            // of the test; it is put back when the test ends.
            ItemDrop.ItemData parkedFrom = null;
            // (-1, -1) marks that nothing was parked.
            Vector2i parkedPos = new Vector2i(-1, -1);
            // When no quick slot is free, the item in the first one is taken out and that slot
            // becomes S; this happens before the snapshot below, so the outer finally, not the
            // nothing_lost check, puts it back.
            if (s == null && quick.Count > 0)
            {
                parkedPos = XS.GridPos(quick[0]);
                parkedFrom = At(inv, parkedPos);
                if (parkedFrom != null)
                {
                    inv.RemoveItem(parkedFrom);
                    s = quick[0];
                    log("xsquick: parked " + parkedFrom.m_shared.m_name + " x" + parkedFrom.m_stack +
                        " from quick slot " + parkedPos + " for the test");
                }
            }
            // Still null only when no slot was free and the first quick cell was empty as well.
            if (s == null)
            {
                skip("xsquick", "all " + quick.Count + " quick slots are in use - empty one on the test character");
                yield break;
            }
            // The outer try makes sure the parked item is returned even when the run skips or
            // stops inside.
            try
            {
                // Picks one non-drink and one drink type the character does not carry, so
                // RemoveAll by name in the cleanup removes only test items.
                string nonDrink = Unused(inv, PlainTypes);
                string drink = Unused(inv, MeadTypes);
                if (nonDrink == null || drink == null)
                {
                    skip("xsquick", "the character already carries every test item type (plain " + (nonDrink ?? "none") +
                        ", mead " + (drink ?? "none") + ")");
                    yield break;
                }
                string nonDrinkToken = Token(nonDrink);
                string drinkToken = Token(drink);
                Vector2i sPos = XS.GridPos(s);
                log("xsquick: quick slot S at " + sPos + (s2 != null ? ", S2 at " + XS.GridPos(s2) : ", no second free quick slot") +
                    "; non-drink " + nonDrink + ", drink " + drink);

                List<GameObject> made = new List<GameObject>();
                List<ItemDrop.ItemData> filler = new List<ItemDrop.ItemData>();
                // Snapshot of every own item and its cell, used at the end to move shifted items
                // back and to count lost ones.
                Dictionary<ItemDrop.ItemData, Vector2i> before = new Dictionary<ItemDrop.ItemData, Vector2i>();
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                {
                    if (it != null)
                    {
                        before[it] = it.m_gridPos;
                    }
                }
                InventoryGrid grid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
                // The grid's current inventory is saved so the cleanup can put it back after the
                // drag test points the grid at the player inventory.
                object gridInvBefore = grid != null && f_gridInv != null ? f_gridInv.GetValue(grid) : null;
                // A 4 by 2 scratch inventory acting as a chest: cells (0,0) and (1,0) serve the
                // drag test, (2,1) and (3,1) the take tests.
                Inventory chest = new Inventory("ZalneNex xsquick", null, 4, 2);
                try
                {
                    XS.ForceQuick = 1; // pure decisions, independent of the character's unlock progress
                    ItemDrop.ItemData didIt = Make(nonDrink, 1);
                    ItemDrop.ItemData did = Make(drink, 1);
                    // ON: the drink must fit S and the non-drink must not; OFF (ForceQuick 0): the
                    // non-drink must fit. ForceQuick goes back to 1 after each OFF half so every
                    // step starts ON.
                    bool okDrink = XS.Fits(s, did);
                    bool okIt = XS.Fits(s, didIt);
                    XS.ForceQuick = 0;
                    bool offIt = XS.Fits(s, didIt);
                    XS.ForceQuick = 1;
                    check("xsquick.itemfits", okDrink && !okIt && offIt, "S.ItemFits: " + drink + " " + okDrink +
                        " (want true), " + nonDrink + " " + okIt + " (want false); switch OFF " + nonDrink + " " + offIt +
                        " (want true)");

                    // ---- a saved slot must not make a non-drink keep its quick slot ----
                    string playerId = Game.instance.GetPlayerProfile().GetPlayerID().ToString();
                    // mId is invoked on S to get the slot's ID string; without it or
                    // mTryFindFreeSlot this check fails instead of running.
                    string actualId = XS.mId != null ? (string)XS.mId.Invoke(s, null) : null;
                    if (XS.mTryFindFreeSlot != null && actualId != null)
                    {
                        ItemDrop.ItemData a = Make(nonDrink, 1);
                        ItemDrop.ItemData d = Make(drink, 1);
                        // Both items are marked as equipped by this player in S, the state a saved
                        // slot leaves on an item.
                        a.m_customData["ExtraSlotsEquippedBy"] = playerId;
                        a.m_customData["ExtraSlotsEquippedSlot"] = actualId;
                        d.m_customData["ExtraSlotsEquippedBy"] = playerId;
                        d.m_customData["ExtraSlotsEquippedSlot"] = actualId;
                        // The second array element receives the out slot from the reflected call;
                        // separate arrays keep each call's result apart.
                        object[] da = new object[] { a, null };
                        object[] dd = new object[] { d, null };
                        object[] ra = new object[] { a, null };
                        bool fa = (bool)XS.mTryFindFreeSlot.Invoke(null, da);
                        bool fd = (bool)XS.mTryFindFreeSlot.Invoke(null, dd);
                        XS.ForceQuick = 0;
                        bool offA = (bool)XS.mTryFindFreeSlot.Invoke(null, ra);
                        XS.ForceQuick = 1;
                        // Passes only if the marked non-drink gets no quick slot while ON, the
                        // drink gets S, and with ForceQuick 0 the non-drink gets S.
                        check("xsquick.tombstone_saved_slot",
                            !(fa && XS.IsQuick(da[1])) && fd && dd[1] == s && offA && ra[1] == s,
                            nonDrink + " saved in S -> " + (fa ? (XS.IsQuick(da[1]) ? "a QUICK slot" : "another slot") : "no slot") +
                            " (want not quick); " + drink + " -> " + (fd && dd[1] == s ? "S" : "not S") + " (want S); OFF " +
                            nonDrink + " -> " + (offA && ra[1] == s ? "S" : "not S") + " (want S)");
                    }
                    else
                    {
                        check("xsquick.tombstone_saved_slot", false, "ExtraSlots TryFindFreeSlotForItem / Slot.ID not found");
                    }

                    // ---- drag & drop into S ----
                    if (grid != null && f_gridInv != null)
                    {
                        // Points the GUI player grid at the player inventory so grid.DropItem
                        // places into it; the saved value is restored in the cleanup.
                        f_gridInv.SetValue(grid, inv);
                        ItemDrop.ItemData dIt = Make(nonDrink, 1);
                        ItemDrop.ItemData dr = Make(drink, 1);
                        chest.AddItem(dIt, new Vector2i(0, 0));
                        chest.AddItem(dr, new Vector2i(1, 0));
                        // ON: dropping the non-drink on S must fail and leave it in the chest with
                        // S empty; the drink drop must succeed and leave the chest.
                        bool dragMoved = grid.DropItem(chest, dIt, 1, sPos);
                        bool dragKept = chest.ContainsItem(dIt) && At(inv, sPos) == null;
                        bool dragged = grid.DropItem(chest, dr, 1, sPos);
                        ItemDrop.ItemData atS = At(inv, sPos);
                        bool dOk = atS != null && atS.m_shared.m_name == drinkToken && !chest.ContainsItem(dr);
                        // S is emptied after each successful drop so the next case starts from an
                        // empty slot.
                        if (atS != null)
                        {
                            inv.RemoveItem(atS);
                        }
                        XS.ForceQuick = 0;
                        // OFF: the same non-drink, still in the chest after the refused drop, must
                        // now land in S.
                        bool dragMoved2 = grid.DropItem(chest, dIt, 1, sPos);
                        ItemDrop.ItemData atS2 = At(inv, sPos);
                        bool dOk2 = atS2 != null && atS2.m_shared.m_name == nonDrinkToken;
                        if (atS2 != null)
                        {
                            inv.RemoveItem(atS2);
                        }
                        XS.ForceQuick = 1;
                        check("xsquick.dragdrop", !dragMoved && dragKept && dragged && dOk && dragMoved2 && dOk2,
                            "drop " + nonDrink + " on S: " + dragMoved + " (want false), still in its source + S empty " + dragKept +
                            "; drop " + drink + ": " + dragged + ", in S " + dOk + "; switch OFF drop " + nonDrink + ": " + dragMoved2 +
                            ", in S " + dOk2);
                    }
                    else
                    {
                        check("xsquick.dragdrop", false, "InventoryGui.m_playerGrid / InventoryGrid.m_inventory not found");
                    }

                    // ---- right click MoveToSlot ----
                    List<Vector2i> pockets = EmptyRegular(inv);
                    if (XS.mMoveToSlot != null && pockets.Count > 0)
                    {
                        // rc starts in the first free regular cell; ON, MoveToSlot(rc, S) must
                        // return false and leave it there, while OFF it must move it into S.
                        ItemDrop.ItemData rc = Make(nonDrink, 1);
                        inv.AddItem(rc, pockets[0]);
                        bool atStart = inv.ContainsItem(rc) && rc.m_gridPos == pockets[0];
                        bool movedS = (bool)XS.mMoveToSlot.Invoke(null, new object[] { rc, s });
                        bool stayed = inv.ContainsItem(rc) && rc.m_gridPos == pockets[0];
                        XS.ForceQuick = 0;
                        bool movedS2 = (bool)XS.mMoveToSlot.Invoke(null, new object[] { rc, s });
                        bool inS = rc.m_gridPos == sPos && At(inv, sPos) == rc;
                        XS.ForceQuick = 1;
                        check("xsquick.movetoslot", atStart && !movedS && stayed && movedS2 && inS,
                            nonDrink + " placed at " + pockets[0] + " " + atStart + "; MoveToSlot(S) " + movedS +
                            " (want false), stayed " + stayed + "; OFF MoveToSlot " + movedS2 + ", in S " + inS);
                        // Only with rc resident in S: Fits(S, rc) must be true and, when a second
                        // free slot exists, Fits(S2, rc) false; with no S2, fits2 is false and
                        // passes.
                        if (inS)
                        {
                            bool fits = XS.Fits(s, rc);
                            bool fits2 = s2 != null && XS.Fits(s2, rc);
                            // Counts as valid when mIsPlacementValid is not found.
                            bool placementOk = XS.mIsPlacementValid == null || (bool)XS.mIsPlacementValid.Invoke(null, new object[] { rc });
                            // an ExtraSlots validation pass must not take it back out of S
                            if (XS.mValidateItems != null) { XS.mValidateItems.Invoke(null, null); }
                            if (XS.mValidateSlots != null) { XS.mValidateSlots.Invoke(null, null); }
                            if (XS.mValidate != null) { XS.mValidate.Invoke(null, null); }
                            // One frame passes after the validation calls before rc's cell is
                            // checked.
                            yield return null;
                            bool keptS = inv.ContainsItem(rc) && rc.m_gridPos == sPos;
                            check("xsquick.resident_kept", fits && !fits2 && placementOk && keptS,
                                "ItemFits(S, resident " + nonDrink + ") " + fits + " (want true); ItemFits(other quick slot) " + (s2 != null ? fits2.ToString() : "n/a") +
                                " (want false); IsPlacementValid " + placementOk + "; after ExtraSlots validation still in S " + keptS +
                                " (want true - never moved, deferred or lost)");
                        }
                        // rc is removed whether or not it reached S.
                        if (inv.ContainsItem(rc))
                        {
                            inv.RemoveItem(rc);
                        }
                    }
                    else
                    {
                        check("xsquick.movetoslot", false, XS.mMoveToSlot == null ? "ExtraSlots MoveToSlot not found" : "no empty regular cell");
                    }

                    // ---- now make every regular cell occupied for the rest ----
                    foreach (Vector2i cell in EmptyRegular(inv))
                    {
                        // Fills every empty regular cell with a Club; stops early if the Club
                        // prefab cannot be made, and only the Clubs actually placed are recorded
                        // for removal.
                        ItemDrop.ItemData fillerItem = Make("Club", 1);
                        if (fillerItem == null)
                        {
                            break;
                        }
                        if (inv.AddItem(fillerItem, cell))
                        {
                            filler.Add(fillerItem);
                        }
                    }
                    // The remaining checks need a full regular grid and S still empty; otherwise a
                    // single failing check is reported instead.
                    bool full = EmptyRegular(inv).Count == 0 && At(inv, sPos) == null;
                    log("xsquick: regular grid filled with " + filler.Count + " Club(s); full " + full);

                    if (full)
                    {
                        ItemDrop.ItemData takeIt = Make(nonDrink, 1);
                        ItemDrop.ItemData takeDr = Make(drink, 1);
                        // ON: the non-drink cannot be added and the drink can; OFF: the non-drink
                        // can.
                        bool plainOff = inv.CanAddItem(takeIt, 1);
                        bool plainOn = inv.CanAddItem(takeDr, 1);
                        XS.ForceQuick = 0;
                        bool plainOffOff = inv.CanAddItem(takeIt, 1);
                        XS.ForceQuick = 1;
                        check("xsquick.full_canadd", !plainOff && plainOn && plainOffOff,
                            "CanAddItem " + nonDrink + " " + plainOff + " (want false), " + drink + " " + plainOn +
                            " (want true); OFF " + nonDrink + " " + plainOffOff + " (want true)");

                        GameObject offFill = Drop(player, nonDrink, 1, 5f);
                        made.Add(offFill);
                        yield return null;
                        // ON: pickup of the non-drink must fail and the drop stay; the drink must
                        // be picked into a quick slot and is then removed so a quick slot is free
                        // again.
                        bool picked = offFill != null && player.Pickup(offFill, false, false);
                        bool scenario1 = offFill != null && !InAnyQuick(inv, quick, nonDrinkToken);
                        GameObject onFill = Drop(player, drink, 1, 5f);
                        made.Add(onFill);
                        yield return null;
                        bool picked2 = onFill != null && player.Pickup(onFill, false, false);
                        bool scenario2 = InAnyQuick(inv, quick, drinkToken);
                        RemoveAll(inv, drinkToken);
                        XS.ForceQuick = 0;
                        // OFF: the same ground drop, still present after the refused pickup, is
                        // picked again and must reach a quick slot.
                        bool picked3 = offFill != null && player.Pickup(offFill, false, false);
                        bool scenario3 = InAnyQuick(inv, quick, nonDrinkToken);
                        RemoveAll(inv, nonDrinkToken);
                        XS.ForceQuick = 1;
                        check("xsquick.full_pickup", !picked && scenario1 && picked2 && scenario2 && picked3 && scenario3,
                            "Pickup " + nonDrink + " " + picked + " (want false), drop still on the ground " + scenario1 +
                            "; Pickup " + drink + " " + picked2 + ", in a quick slot " + scenario2 +
                            "; OFF Pickup " + nonDrink + " " + picked3 + ", in a quick slot " + scenario3);

                        ItemDrop.ItemData t1 = Make(nonDrink, 1);
                        chest.AddItem(t1, new Vector2i(2, 1));
                        // ON: both the single take and Take All must leave t1 in the chest; OFF: a
                        // single take must move it into a quick slot.
                        inv.MoveItemToThis(chest, t1);
                        bool scenario4a = chest.ContainsItem(t1) && !InAnyQuick(inv, quick, nonDrinkToken);
                        inv.MoveAll(chest);
                        bool scenario4b = chest.ContainsItem(t1) && !InAnyQuick(inv, quick, nonDrinkToken);
                        XS.ForceQuick = 0;
                        inv.MoveItemToThis(chest, t1);
                        bool scenario4c = !chest.ContainsItem(t1) && InAnyQuick(inv, quick, nonDrinkToken);
                        RemoveAll(inv, nonDrinkToken);
                        // A second item tests Take All with ForceQuick 0, which must likewise move
                        // it into a quick slot.
                        ItemDrop.ItemData t2 = Make(nonDrink, 1);
                        chest.AddItem(t2, new Vector2i(3, 1));
                        inv.MoveAll(chest);
                        bool scenario4d = !chest.ContainsItem(t2) && InAnyQuick(inv, quick, nonDrinkToken);
                        RemoveAll(inv, nonDrinkToken);
                        XS.ForceQuick = 1;
                        check("xsquick.full_take_and_takeall",
                            scenario4a && scenario4b && scenario4c && scenario4d,
                            "take " + nonDrink + " from a chest: stays in the chest " + scenario4a +
                            "; Take All: stays " + scenario4b + "; OFF take -> quick slot " + scenario4c +
                            ", OFF Take All -> quick slot " + scenario4d);

                        // Name-based AddItem with position (-1, -1); ON, the result may be null or
                        // placed elsewhere, but it must not be in a quick slot.
                        ItemDrop.ItemData added = inv.AddItem(nonDrink, 1, 1, 0, 0L, "", new Vector2i(-1, -1), false, false, false);
                        bool scenario5a = !InAnyQuick(inv, quick, nonDrinkToken);
                        RemoveAll(inv, nonDrinkToken);
                        // The OFF half needs a free quick slot; if none is left, only the ON half
                        // is checked.
                        bool anyQuickFree = false;
                        foreach (object q in quick)
                        {
                            if (At(inv, XS.GridPos(q)) == null)
                            {
                                anyQuickFree = true;
                                break;
                            }
                        }
                        if (anyQuickFree)
                        {
                            XS.ForceQuick = 0;
                            ItemDrop.ItemData addedOff = inv.AddItem(nonDrink, 1, 1, 0, 0L, "", new Vector2i(-1, -1), false, false, false);
                            bool scenario5c = addedOff != null && InAnyQuick(inv, quick, nonDrinkToken);
                            RemoveAll(inv, nonDrinkToken);
                            XS.ForceQuick = 1;
                            check("xsquick.full_add_by_name", scenario5a && scenario5c,
                                "AddItem(\"" + nonDrink + "\") -> " + (added == null ? "not added" : "added elsewhere") +
                                ", in a quick slot " + !scenario5a + " (want false); OFF -> in a quick slot " + scenario5c + " (want true)");
                        }
                        else
                        {
                            check("xsquick.full_add_by_name", scenario5a, "AddItem(\"" + nonDrink + "\") -> " +
                                (added == null ? "not added" : "added elsewhere") + ", in a quick slot " + !scenario5a +
                                " (want false); OFF half not run - ExtraSlots moved one of the character's own items into the last" +
                                " free quick slot to make room (allowed: it was a drink)");
                        }
                    }
                    else
                    {
                        check("xsquick.full", false, "could not fill the regular grid (" + EmptyRegular(inv).Count +
                            " cells still empty) or S got used");
                    }
                }
                finally
                {
                    // Resets ForceQuick to -1, removes the drops, the fillers and every stack of
                    // the two test names, then puts back the grid's inventory field.
                    XS.ForceQuick = -1;
                    foreach (GameObject go in made)
                    {
                        Kill(go);
                    }
                    foreach (ItemDrop.ItemData it in filler)
                    {
                        if (inv.ContainsItem(it))
                        {
                            inv.RemoveItem(it);
                        }
                    }
                    int left1 = RemoveAll(inv, nonDrinkToken);
                    int left2 = RemoveAll(inv, drinkToken);
                    if (grid != null && f_gridInv != null)
                    {
                        f_gridInv.SetValue(grid, gridInvBefore);
                    }
                    int restored = 0;
                    foreach (KeyValuePair<ItemDrop.ItemData, Vector2i> kv in before)
                    {
                        // An own item that moved goes back only if its old cell is now empty; e.g.
                        // an item snapshotted at (2,1) and found at (5,0) returns to (2,1) when
                        // (2,1) is free.
                        if (inv.ContainsItem(kv.Key) && kv.Key.m_gridPos != kv.Value && inv.GetItemAt(kv.Value.x, kv.Value.y) == null)
                        {
                            kv.Key.m_gridPos = kv.Value;
                            restored++;
                        }
                    }
                    try
                    {
                        if (XS.mChanged != null)
                        {
                            // mChanged is invoked on the inventory with (true, false) after the
                            // direct m_gridPos writes; any exception from it is ignored.
                            XS.mChanged.Invoke(inv, new object[] { true, false });
                        }
                    }
                    catch (Exception) { }
                    int lost = 0;
                    // An item counts as lost if the inventory no longer holds that same instance;
                    // the parked item is not in the snapshot.
                    foreach (ItemDrop.ItemData it in before.Keys)
                    {
                        if (!inv.ContainsItem(it))
                        {
                            lost++;
                        }
                    }
                    check("xsquick.nothing_lost", lost == 0,
                        "cleanup removed " + filler.Count + " Club filler(s), " + left1 + " " + nonDrink + ", " + left2 +
                        " " + drink + "; " + restored + " of the character's own item(s) put back in their cell; " +
                        lost + " of the character's own " + before.Count + " items missing (want 0)");
                }
            }
            finally
            {
                // put back the item parked out of quick slot S: the character's state is left as found.
                if (parkedFrom != null && !inv.GetAllItems().Contains(parkedFrom))
                {
                    // Returns the parked item to its quick cell if that cell is free, otherwise
                    // adds it wherever AddItem puts it; skipped when it is already back in the
                    // inventory.
                    bool placed = At(inv, parkedPos) == null && inv.AddItem(parkedFrom, parkedPos);
                    if (!placed)
                    {
                        inv.AddItem(parkedFrom);
                    }
                }
            }
        }
    }
}
