/*
 * Runs a coroutine test in a loaded game: it checks that Quick Stack Store's area quick stack and
 * restock leave a Lightkeeper container untouched while manual stacking into it still works. It
 * finds the mod's types and members by reflection and sets five of its settings, saving their old
 * values. It moves to a spot with no nearby containers, sets the player's Wood aside and places
 * the Lightkeeper and later a chest. It then runs each scenario from a fixed Wood count and
 * reports through the caller's callbacks. The finally block puts back the settings, objects, Wood
 * and god and ghost modes.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CalvaTec
{
    /// <summary>
    /// Loaded-game test for Quick Stack Store's Sort Trash Restock: area quick stack and restock must leave the
    /// Lightkeeper's container alone, while manual stacking into it still works. `LightkeeperQuickStack` is the carve-out.
    /// </summary>
    internal static class LightkeeperQuickStackTest
    {
        /// <summary>
        /// Pairs a configuration entry with the value it held before the test, so the finally block
        /// can restore it.
        /// </summary>
        private sealed class Cfg { internal ConfigEntryBase Entry; internal object Old; }

        /// <summary>
        /// The "+" joins a nested class to its outer class in a reflection type name. A missing
        /// type, field or non-config value gives null instead of throwing.
        /// </summary>
        private static ConfigEntryBase Entry(string nested, string field)
        {
            var cfg = AccessTools.TypeByName("QuickStackStore.QSSConfig+" + nested);
            var f = cfg != null ? AccessTools.Field(cfg, field) : null;
            return f != null ? f.GetValue(null) as ConfigEntryBase : null;
        }

        /// <summary>Sets one configuration entry to a value and remembers the old one.</summary>
        private static bool Set(List<Cfg> kept, string nested, string field, object value)
        {
            // The old value is recorded before it is overwritten, and only for entries that were
            // found.
            var entry = Entry(nested, field);
            if (entry == null) return false;
            kept.Add(new Cfg { Entry = entry, Old = entry.BoxedValue });
            entry.BoxedValue = value;
            return true;
        }

        /// <summary>Gives the player a fresh stack of wood back in the grid, return whether it fits.</summary>
        private static bool GiveGrid(Inventory inv, ItemDrop wood, int amount)
        {
            // Starts at row 1, so row 0 never receives the stack. Only the first empty slot is
            // tried. The method returns false when every slot from row 1 down is occupied.
            for (var y = 1; y < inv.GetHeight(); y++)
            for (var x = 0; x < inv.GetWidth(); x++)
            {
                if (inv.GetItemAt(x, y) != null) continue;
                // A clone of the prefab's item data, so the prefab's own data is not changed by
                // the stack size or world level.
                var item = wood.m_itemData.Clone();
                item.m_stack = amount;
                item.m_dropPrefab = wood.gameObject;
                item.m_worldLevel = Game.m_worldLevel;
                return inv.AddItem(item, new Vector2i(x, y));
            }
            return false;
        }

        /// <summary>Removes every loose wood stack from the player, so the next give and the count are exact.</summary>
        private static void TakeAll(Inventory inv, string item)
        {
            // Matches are gathered first and removed afterwards, so the inventory is not changed
            // while it is being enumerated. Equipped items are kept.
            var items = new List<ItemDrop.ItemData>();
            foreach (var it in inv.GetAllItems())
                if (it != null && it.m_shared != null && it.m_shared.m_name == item && !it.m_equipped) items.Add(it);
            foreach (var it in items) inv.RemoveItem(it);
        }

        private static void Fill(Container c, GameObject woodPf, int amount)
        {
            // Clears every item, not only Wood, so each scenario starts from a known count. An
            // amount of 0 leaves the container empty.
            c.GetInventory().RemoveAll();
            if (amount > 0) c.GetInventory().AddItem(woodPf, amount);
        }

        /// <summary>
        /// check takes a name, a pass flag and a detail. Its result is used to end the run early.
        /// hop returns a movement coroutine that this method steps through itself.
        /// </summary>
        internal static IEnumerator Run(
            Action<string> log,
            Func<string, bool, string, bool> check,
            Action<string, string> skip,
            Func<float, IEnumerator> hop)
        {
            var player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null || ObjectDB.instance == null)
            {
                check("quickstacklk", false, "no local player / scene");
                yield break;
            }
            // Any missing Quick Stack Store type is reported as a skip rather than a failure.
            var moduleType = AccessTools.TypeByName("QuickStackStore.QuickStackModule");
            var restockType = AccessTools.TypeByName("QuickStackStore.RestockModule");
            var finderType = AccessTools.TypeByName("QuickStackStore.ContainerFinder");
            if (LightkeeperQuickStack.HelperType == null || moduleType == null || restockType == null || finderType == null)
            {
                skip("quickstacklk", "Quick Stack Store Sort Trash Restock is not loaded");
                yield break;
            }
            var quickStack = AccessTools.Method(moduleType, "DoQuickStack", new[] { typeof(Player), typeof(bool), typeof(Container) });
            var restock = AccessTools.Method(restockType, "DoRestock", new[] { typeof(Player), typeof(bool) });
            var intoThis = AccessTools.Method(moduleType, "QuickStackIntoThisContainer");
            var skips = AccessTools.Method(LightkeeperQuickStack.HelperType, "ShouldAffectNonOwnerContainer", new[] { typeof(Container), typeof(long), typeof(bool) });
            var find = AccessTools.Method(finderType, "FindContainersInRange", new[] { typeof(Vector3), typeof(float) });
            if (quickStack == null || restock == null || intoThis == null || skips == null || find == null)
            {
                check("quickstacklk", false, "a Quick Stack member is missing (DoQuickStack / DoRestock / QuickStackIntoThisContainer / ShouldAffectNonOwnerContainer / FindContainersInRange)");
                yield break;
            }
            var flameSpitterPf = ZNetScene.instance.GetPrefab("FireController");
            var woodChestPf = ZNetScene.instance.GetPrefab("piece_chest_wood");
            var woodPf = ObjectDB.instance.GetItemPrefab("Wood");
            var wood = woodPf != null ? woodPf.GetComponent<ItemDrop>() : null;
            if (flameSpitterPf == null || woodChestPf == null || wood == null)
            {
                skip("quickstacklk", "no FireController (Balrond Lightkeeper) / piece_chest_wood / Wood prefab");
                yield break;
            }
            var name = wood.m_itemData.m_shared.m_name;
            // Only a warning, because step 1's bypassed check can still pass while the later
            // checks are expected to fail.
            if (!LightkeeperQuickStack.On)
                log("quickstacklk: WARN [lightkeeper] no_area_stack is false in this balance file - the fixed checks will FAIL");
            var kept = new List<Cfg>();
            var inventory = player.GetInventory();
            var before = inventory.CountItems(name);
            var carried = new List<ItemDrop.ItemData>();
            GameObject flameSpitter = null;
            GameObject woodChest = null;
            Container lightkeeper = null;
            Container chest = null;
            // Saved here so the finally block can restore the player's own god and ghost modes.
            var god = player.InGodMode();
            var ghost = player.InGhostMode();
            var hid = false;
            try
            {
                // Uses "&" rather than "&&" so all five settings are attempted and recorded in
                // kept even after one is missing. kept.Count then shows how many were found.
                var configSet =
                    Set(kept, "QuickStackConfig", "QuickStackToNearbyRange", 10f)
                    & Set(kept, "RestockConfig", "RestockFromNearbyRange", 10f)
                    & Set(kept, "RestockConfig", "RestockOnlyAmmoAndConsumables", false)
                    & Set(kept, "RestockConfig", "RestockOnlyFavoritedItems", false)
                    & Set(kept, "QuickStackRestockConfig", "AllowAreaStackingInMultiplayerWithoutMUC", true);
                // The yield break still runs the finally block, so any settings already changed
                // are put back.
                if (!check("quickstacklk: precondition - Quick Stack's range / restock / multiplayer settings could be set for the test",
                        configSet, kept.Count + " of 5 settings found"))
                    yield break;
                IList neighbours = null;
                // Up to six tries. Each waits a frame and then searches 12 m, wider than the 10 m
                // range set above, so no container can sit just outside the search but inside
                // stacking range. A null result is logged as -1.
                for (var attempt = 0; attempt < 6; attempt++)
                {
                    yield return null;
                    neighbours = find.Invoke(null, new object[] { player.transform.position, 12f }) as IList;
                    if (neighbours != null && neighbours.Count == 0) break;
                    log("quickstacklk: " + (neighbours != null ? neighbours.Count : -1) + " container(s) within 12 m here - moving on");
                    var move = hop(150f);
                    while (move.MoveNext()) yield return move.Current;
                    yield return new WaitForSecondsRealtime(0.5f);
                }
                if (!check("quickstacklk: precondition - a spot with no other container within 12 m",
                        neighbours != null && neighbours.Count == 0, (neighbours != null ? neighbours.Count : -1) + " found")) yield break;
                player.SetGodMode(true);
                player.SetGhostMode(true);
                var movedToStash = CraftyBoxTest.Stash(inventory, name, carried);
                // From here on, the finally block removes test Wood and returns the set-aside
                // stacks.
                hid = true;
                log("quickstacklk: moved " + carried.Count + " stack(s) (" + before + " in all) of the player's " + name + " aside"
                    + (movedToStash > 0 ? ", " + movedToStash + " equipped left" : ""));

                // Flattens the facing direction to the ground plane. A near-vertical look leaves
                // almost nothing after this, so world forward is used instead.
                var facing = player.transform.forward;
                facing.y = 0f;
                facing = facing.sqrMagnitude < 0.01f ? Vector3.forward : facing.normalized;
                // A 90° turn around the vertical axis. The Lightkeeper goes 3 m ahead and 2 m to
                // one side, and the chest later goes 2 m to the other side, which keeps both
                // inside the 10 m range.
                var side = Quaternion.Euler(0f, 90f, 0f) * facing;
                flameSpitter = CraftyBoxTest.Place(flameSpitterPf, player.transform.position + facing * 3f + side * 2f, player);
                lightkeeper = flameSpitter.GetComponent<Container>();
                if (!check("quickstacklk: the Lightkeeper has a container and is recognised",
                        lightkeeper != null && lightkeeper.GetInventory() != null && LightkeeperQuickStack.IsLightkeeper(lightkeeper),
                        "container " + (lightkeeper != null) + ", recognised " + LightkeeperQuickStack.IsLightkeeper(lightkeeper))) yield break;
                CraftyBoxTest.Quiet(flameSpitter);
                yield return new WaitForSecondsRealtime(0.5f);

                // 1. Fail-first: with the carve-out bypassed the patch stashes into it again.
                Fill(lightkeeper, woodPf, 20);
                TakeAll(inventory, name);
                GiveGrid(inventory, wood, 10);
                // The bypass is on only for this one call and is turned off at once, so no later
                // step runs with it.
                LightkeeperQuickStack.Bypass = true;
                quickStack.Invoke(null, new object[] { player, false, null });
                LightkeeperQuickStack.Bypass = false;
                yield return null;
                var held = CraftyBoxTest.Held(lightkeeper, name);
                var left = inventory.CountItems(name);
                // Wood is conserved: 20 + 10 = 30. Held above 20 proves some Wood went into the
                // Lightkeeper.
                check("quickstacklk: fail-first - with the fix bypassed quick stack (P) puts the player's Wood into the Lightkeeper",
                    held > 20 && held + left == 30, "Lightkeeper " + held + " (was 20), player " + left + " (was 10)");

                // 2. With the carve-out on, quick stack leaves the Lightkeeper alone and the player keeps his wood.
                Fill(lightkeeper, woodPf, 20);
                TakeAll(inventory, name);
                GiveGrid(inventory, wood, 10);
                // Same setup as step 1 but without the bypass. The expected result is no movement:
                // 20 and 10.
                quickStack.Invoke(null, new object[] { player, false, null });
                yield return null;
                check("quickstacklk: quick stack (P) with only the Lightkeeper in range - it keeps exactly 20 Wood, the player keeps his 10",
                    CraftyBoxTest.Held(lightkeeper, name) == 20 && inventory.CountItems(name) == 10,
                    "Lightkeeper " + CraftyBoxTest.Held(lightkeeper, name) + ", player " + inventory.CountItems(name));

                // 3. An ordinary chest beside it next, so "stops there" is really the gate and not an empty area.
                woodChest = CraftyBoxTest.Place(woodChestPf, player.transform.position + facing * 3f - side * 2f, player);
                chest = woodChest.GetComponent<Container>();
                if (!check("quickstacklk: the wood chest has a container", chest != null && chest.GetInventory() != null,
                        "container " + (chest != null))) yield break;
                yield return new WaitForSecondsRealtime(0.5f);
                // Expected result: the chest's 5 grows by the player's 10 to 15, the Lightkeeper
                // stays at 20 and the player is left with 0.
                Fill(chest, woodPf, 5);
                Fill(lightkeeper, woodPf, 20);
                TakeAll(inventory, name);
                GiveGrid(inventory, wood, 10);
                quickStack.Invoke(null, new object[] { player, false, null });
                yield return null;
                var heldA = CraftyBoxTest.Held(lightkeeper, name);
                var heldB = CraftyBoxTest.Held(chest, name);
                var leftA = inventory.CountItems(name);
                check("quickstacklk: quick stack (P) with a plain chest too - the chest gets the Wood (15), the Lightkeeper stays at 20, the player has 0",
                    heldA == 20 && heldB == 15 && leftA == 0, "Lightkeeper " + heldA + ", chest " + heldB + ", player " + leftA);

                // 4. The gate itself, then manual stacking into the opened Lightkeeper must still work.
                var skipsLightkeeper = (bool)skips.Invoke(null, new object[] { lightkeeper, player.GetPlayerID(), false });
                var skipsChest = (bool)skips.Invoke(null, new object[] { chest, player.GetPlayerID(), false });
                check("quickstacklk: the gate (ShouldAffectNonOwnerContainer) says no for the Lightkeeper and yes for the plain chest",
                    !skipsLightkeeper && skipsChest, "Lightkeeper " + skipsLightkeeper + ", chest " + skipsChest);
                // The chest is removed before manual stacking so only the Lightkeeper can take the
                // Wood. The references are nulled, so the finally block's second Remove gets
                // nulls.
                Remove(ref woodChest, ref chest);
                Fill(lightkeeper, woodPf, 20);
                TakeAll(inventory, name);
                GiveGrid(inventory, wood, 10);
                var carry = new List<ItemDrop.ItemData>();
                // Every Wood stack in the inventory is passed as the set to move.
                foreach (var it in inventory.GetAllItems()) if (it.m_shared.m_name == name) carry.Add(it);
                var moved = -1;
                string threw = null;
                // A failure inside a reflected method arrives wrapped, so the inner exception's
                // message is shown when present. moved stays -1 if the call throws.
                try { moved = (int)intoThis.Invoke(null, new object[] { new List<ItemDrop.ItemData>(), carry, inventory, lightkeeper.GetInventory(), false }); }
                catch (Exception e) { threw = e.InnerException != null ? e.InnerException.Message : e.Message; }
                yield return null;
                var into = CraftyBoxTest.Held(lightkeeper, name);
                var playerLeft = inventory.CountItems(name);
                // Expected result: the Lightkeeper's 20 plus the player's 10 gives 30, and the
                // player has none left.
                check("quickstacklk: manual stacking into the opened Lightkeeper still works (QuickStackIntoThisContainer: 30 in it)",
                    threw == null && into == 30 && playerLeft == 0,
                    "moved " + moved + ", Lightkeeper " + into + ", player " + playerLeft + (threw != null ? ", error " + threw : ""));

                // 5. The Restock Lightkeeper test: restock still works, it just never takes from the Lightkeeper.
                for (var fail = 0; fail < 2; fail++)
                {
                    Fill(lightkeeper, woodPf, 20);
                    TakeAll(inventory, name);
                    GiveGrid(inventory, wood, 5);
                    LightkeeperQuickStack.Bypass = fail == 0;
                    restock.Invoke(null, new object[] { player, false });
                    LightkeeperQuickStack.Bypass = false;
                    yield return null;
                    var heldR = CraftyBoxTest.Held(lightkeeper, name);
                    var leftR = inventory.CountItems(name);
                    if (fail == 0)
                        check("quickstacklk: restock fail-first - with the fix bypassed restock (K) takes Wood out of the Lightkeeper",
                            heldR < 20 && leftR > 5 && heldR + leftR == 25, "Lightkeeper " + heldR + " (was 20), player " + leftR + " (was 5)");
                    else
                        check("quickstacklk: restock (K) takes nothing out of the Lightkeeper",
                            heldR == 20 && leftR == 5, "Lightkeeper " + heldR + ", player " + leftR);
                }
            }
            finally
            {
                // Repeated here so that an exception or early exit during a bypassed call cannot
                // leave the bypass on.
                LightkeeperQuickStack.Bypass = false;
                foreach (var c in kept)
                {
                    // Each restore is guarded on its own, so one failing entry does not stop the
                    // others from being put back.
                    try { c.Entry.BoxedValue = c.Old; } catch (Exception) { }
                }
                try
                {
                    // Removes the test's Wood before the saved stacks are returned, so the player
                    // ends with only their own. It is skipped if the local player changed during
                    // the run.
                    if (hid && player != null && Player.m_localPlayer == player) TakeAll(inventory, name);
                }
                catch (Exception) { }
                Remove(ref flameSpitter, ref lightkeeper);
                Remove(ref woodChest, ref chest);
                if (hid && player != null && Player.m_localPlayer == player)
                {
                    try
                    {
                        // Runs only when stacks were set aside and the same player is still local.
                        // The god and ghost modes are restored in the same guarded block.
                        var back = CraftyBoxTest.Unstash(inventory, carried);
                        log("quickstacklk: " + back + " (player " + name + " now " + inventory.CountItems(name) + ", was " + before + ")");
                        player.SetGodMode(god);
                        player.SetGhostMode(ghost);
                    }
                    catch (Exception) { }
                }
                log("quickstacklk: cleaned up (Lightkeeper and chest removed, " + kept.Count + " Quick Stack setting(s) put back)");
            }
        }

        /// <summary>
        /// Removes the object and nulls both references held by the caller, so a later call with
        /// the same variables passes nulls.
        /// </summary>
        private static void Remove(ref GameObject go, ref Container c)
        {
            CraftyBoxTest.Remove(go);
            go = null;
            c = null;
        }
    }
}
