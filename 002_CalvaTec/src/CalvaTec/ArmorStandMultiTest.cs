/*
 * Runs as a coroutine that places a spawned armour stand near the local player, opens the stand's
 * window through its first slot switch and moves bronze armour pieces in with reflected calls to
 * InventoryGui's private click and drag handlers. Each of the two passes sets the override and
 * gives every piece a durability that changes across an inventory save/load. It then equips the
 * chest and counts how many pieces reach their expected cells, alongside the lines the stand mod
 * logged. RunicLog gathers those lines, and Take is called between phases so each check sees only
 * its own phase. A failed check ends the coroutine, and the finally block restores the override,
 * gear, set-aside items, player modes and spawned objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // Regression test for putting several pieces into a Runic ArmorStand window that stays open.
    // It runs twice. The first pass has the [armorstand] multi_item_fix override off. That pass is
    // fail-first: a piece is expected to be lost, with a Runic log line, and the run logs INVALID
    // when that does not happen. The second pass has the override on. There every piece must land
    // in its cell and keep its durability. The helmet must come out and go back in while the
    // window stays open, and a reopen must show all pieces.
    //
    // Each test piece gets a durability that does not survive a save/load round trip unchanged.
    // Durabilities on the stand are compared within 0.01.
    //
    // The test needs a world with a player, the stand prefab and the four item prefabs registered
    // in ObjectDB, and is skipped otherwise. Worn armour and the player's own copies of the test
    // items are set aside and put back afterwards.
    internal static class ArmorStandMultiTest
    {
        // Four DISTINCT, so landing is checked by looking each one up - each its own prefab at
        // its own cell.
        static readonly string[] Items =
        {
            "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "CapeDeerHide"
        };
        /// <summary>
        /// Target cell index for each entry of Items, by position; an index becomes x = index % 5
        /// and y = index / 5, so index 3 maps to cell (3, 0).
        /// </summary>
        static readonly int[] Slots = { 0, 1, 2, 3 };

        /// <summary>
        /// Resolved once through Harmony's AccessTools by exact parameter list; a null result is
        /// caught by the precondition check in Run before any click is attempted.
        /// </summary>
        static readonly MethodInfo s_onSelected = AccessTools.Method(typeof(InventoryGui),
            "OnSelectedItem", new Type[] { typeof(InventoryGrid), typeof(ItemDrop.ItemData),
                typeof(Vector2i), typeof(InventoryGrid.Modifier) });

        // SetupDragItem(item, fromInventory, amount); called with no item it drops the held drag.
        static readonly MethodInfo s_setupDrag = AccessTools.Method(typeof(InventoryGui),
            "SetupDragItem", new Type[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) });

        // Collects what Runic logs under its own source name; the test checks whether anything
        // arrived while the pieces went in.
        sealed class RunicLog : ILogListener
        {
            /// <summary>
            /// Filled from the logging side and emptied by Take, so both paths lock on this list.
            /// </summary>
            internal readonly List<string> Lines = new List<string>();

            /// <summary>
            /// Keeps only events whose source name matches the stand mod's log source and stores
            /// them as "Level: data". Everything else is ignored. The empty catch keeps a
            /// formatting error from escaping into BepInEx's logging loop.
            /// </summary>
            public void LogEvent(object sender, LogEventArgs e)
            {
                try
                {
                    if (e == null || e.Source == null || e.Source.SourceName != "RunicDisplayStands")
                    {
                        return;
                    }

                    lock (Lines)
                    {
                        Lines.Add(e.Level + ": " + e.Data);
                    }
                }
                catch (Exception) { }
            }

            /// <summary>
            /// Nothing to release; the listener is removed from Logger.Listeners in Run's finally
            /// block.
            /// </summary>
            public void Dispose() { }

            /// <summary>
            /// Returns a snapshot and clears the list in one locked step. Run calls it once and
            /// drops the result to discard earlier lines. It calls it again to collect the lines of
            /// the phase that just ended.
            /// </summary>
            internal List<string> Take()
            {
                lock (Lines)
                {
                    List<string> res = new List<string>(Lines);
                    Lines.Clear();
                    return res;
                }
            }
        }

        /// <summary>
        /// Prefab name of an item, or null when the item or its drop prefab is missing; a null
        /// never equals any name in Items, so such items are skipped by every lookup below.
        /// </summary>
        static string Name(ItemDrop.ItemData it)
        {
            return (it != null && it.m_dropPrefab != null) ? Utils.GetPrefabName(it.m_dropPrefab) : null;
        }

        /// <summary>
        /// Linear scan returning the first bag item whose prefab name matches; with stacks or
        /// duplicates, later matches are ignored.
        /// </summary>
        static ItemDrop.ItemData Find(Inventory inv, string prefab)
        {
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (Name(it) == prefab)
                {
                    return it;
                }
            }

            return null;
        }

        /// <summary>
        /// Horizontal facing of the player. When the player looks almost straight up or down the
        /// flattened vector is near zero; for example, a forward of (0, 1, 0) gives (0, 0, 0),
        /// which falls below 0.01 and yields world forward instead.
        /// </summary>
        static Vector3 Fwd(Player p)
        {
            Vector3 f = p.transform.forward;
            f.y = 0f;
            return f.sqrMagnitude < 0.01f ? Vector3.forward : f.normalized;
        }

        /// <summary>
        /// Networked objects are claimed if needed and removed through ZNetScene so the removal
        /// goes through the network view. Objects without a valid view fall back to a local
        /// Destroy; null input does nothing.
        /// </summary>
        static void Kill(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            ZNetView z = go.GetComponent<ZNetView>();
            if (z != null && z.IsValid())
            {
                if (!z.IsOwner())
                {
                    z.ClaimOwnership();
                }

                ZNetScene.instance.Destroy(go);
            }
            else
            {
                UnityEngine.Object.Destroy(go);
            }
        }

        // A spawned stand must not wear down or be destroyed mid-test: its WearNTear and
        // Destructible components go.
        static void Armour(GameObject go)
        {
            // Each component is disabled before Destroy because Unity only destroys it at the end
            // of the frame, and disabling stops its updates at once.
            foreach (WearNTear wnt in go.GetComponentsInChildren<WearNTear>(true))
            {
                wnt.enabled = false;
                UnityEngine.Object.Destroy(wnt);
            }

            foreach (Destructible d in go.GetComponentsInChildren<Destructible>(true))
            {
                d.enabled = false;
                UnityEngine.Object.Destroy(d);
            }
        }

        // Packed form of a clone with stack, position and equip state cleared - the test's one
        // way to compare two items by value.
        static string Packed(ItemDrop.ItemData it)
        {
            // Normalising stack, cell and equipped state means two items that differ only in where
            // or how they sit still pack to the same string.
            ItemDrop.ItemData c = it.Clone();
            c.m_stack = 1;
            c.m_gridPos = new Vector2i(0, 0);
            c.m_equipped = false;
            ZPackage z = new ZPackage();
            c.Save(z);
            return z.GetBase64();
        }

        // True when `it` does not survive a save/load through an inventory unchanged.
        static bool Drifts(ItemDrop.ItemData it)
        {
            // The clone goes straight into the item list, so AddItem's placement and stacking
            // rules do not touch it.
            Inventory fresh0 = new Inventory("dh_rt", null, 1, 1);
            ItemDrop.ItemData c = it.Clone();
            c.m_stack = 1;
            c.m_gridPos = new Vector2i(0, 0);
            c.m_equipped = false;
            fresh0.GetAllItems().Add(c);

            ZPackage saved = new ZPackage();
            fresh0.Save(saved);

            Inventory fresh = new Inventory("dh_rt", null, 1, 1);
            // Loading from the raw saved bytes gives the same path a real save/load would take.
            fresh.Load(new ZPackage(saved.GetArray()));

            // Drift counts only when exactly one item comes back. An empty or doubled load returns
            // false rather than being treated as drift.
            return fresh.GetAllItems().Count == 1 &&
                Packed(c) != Packed(fresh.GetAllItems()[0]);
        }

        // Finds a durability below the maximum that drifts across a save/load on this runtime.
        // Candidates are a fixed formula.
        static bool MakeDrift(ItemDrop.ItemData it)
        {
            // Tries up to 600 candidates, m * 0.55 + i * 0.0173. For a maximum of 1000 they run
            // from 550 upward in steps of 0.0173, ending near 560.37. The first candidate below
            // the maximum that drifts is kept on the item. When none drifts, the item keeps the
            // last candidate tried and false is returned.
            float m = it.GetMaxDurability();
            for (int i = 0; i < 600; i++)
            {
                it.m_durability = m * 0.55f + i * 0.0173f;
                // Candidates at or above the maximum are skipped, since a full-durability piece
                // would not show wear.
                if (it.m_durability < m && Drifts(it))
                {
                    return true;
                }
            }

            return false;
        }

        // The stand's placed items, read through Runic's ArmorStandAdapter.GetPlacedItems.
        static IList Stand(ArmorStand s, out string error)
        {
            error = null;
            try
            {
                // The adapter type and method are looked up on every call. A missing type or
                // method, or a non-IList result, leaves res null and gives an empty list plus an
                // error text.
                Type a = AccessTools.TypeByName("RunicDisplayStands.ArmorStandAdapter");
                MethodInfo gp = a != null ? AccessTools.Method(a, "GetPlacedItems",
                    new Type[] { typeof(ArmorStand) }) : null;
                IList res = gp != null ? gp.Invoke(null, new object[] { s }) as IList : null;
                if (res == null)
                {
                    error = "ArmorStandAdapter.GetPlacedItems not found";
                }

                return res ?? new List<ItemDrop.ItemData>();
            }
            catch (Exception ex)
            {
                // Reflection wraps the callee's exception in a TargetInvocationException, so the
                // inner message is the useful one when present.
                error = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                return new List<ItemDrop.ItemData>();
            }
        }

        // The entry whose prefab is `prefab` (the ItemData objects can be replaced, so they are
        // looked up by prefab, never trusted from before).
        static ItemDrop.ItemData OnStand(IList st, string prefab)
        {
            // Returns the first entry with that prefab name; non-ItemData entries become null
            // under the cast and are never matched.
            foreach (object o in st)
            {
                ItemDrop.ItemData it = o as ItemDrop.ItemData;
                if (Name(it) == prefab)
                {
                    return it;
                }
            }

            return null;
        }

        // A left click on a grid: InventoryGui.OnSelectedItem, the same handler the game's own
        // UI click reaches.
        static string Click(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
        {
            // Returns the exception text instead of throwing, so the put-in loop can keep clicking
            // and report every failed step together.
            try
            {
                s_onSelected.Invoke(InventoryGui.instance, new object[]
                    { grid, item, pos, InventoryGrid.Modifier.Select });
                return null;
            }
            catch (Exception ex)
            {
                // Same unwrapping of the reflection wrapper as in Stand.
                return ex.InnerException != null ? ex.InnerException.Message : ex.Message;
            }
        }

        // Drops whatever is still held as a drag, so it does not stand in the way of the next
        // click.
        static void ClearDrag()
        {
            try
            {
                // Passing a null item and null inventory clears the held drag; any exception is
                // swallowed because this also runs during cleanup.
                if (InventoryGui.instance != null)
                {
                    s_setupDrag.Invoke(InventoryGui.instance, new object[] { null, null, 1 });
                }
            }
            catch (Exception) { }
        }

        // The first cell of the inventory that holds no item (Vector2i(-1, -1) when none).
        static Vector2i FreeCell(Inventory inv)
        {
            // Row-major scan, rows outer. In a bag whose cells (0,0) and (1,0) are taken, the
            // result is (2,0).
            for (int y = 0; y < inv.GetHeight(); y++)
            {
                for (int x = 0; x < inv.GetWidth(); x++)
                {
                    if (inv.GetItemAt(x, y) == null)
                    {
                        return new Vector2i(x, y);
                    }
                }
            }

            return new Vector2i(-1, -1);
        }

        // Sets the [armorstand] multi_item_fix override, and remembers nothing - the caller
        // restores the override it found.
        static void SetFix(bool on)
        {
            Dictionary<string, string> cfg;
            // When the section is missing it is created with a case-insensitive key comparer; an
            // existing section keeps its own comparer.
            if (!PrireTo.Balance.Current.Extra.TryGetValue("armorstand", out cfg))
            {
                cfg = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                PrireTo.Balance.Current.Extra["armorstand"] = cfg;
            }

            // The override is stored as the text "true" or "false", not as a bool.
            cfg["multi_item_fix"] = on ? "true" : "false";
        }

        // Makes sure nothing was lost or doubled. Each test piece must be exactly once in the bag
        // or on the stand, and none may lie on the ground near the stand. Returns null when all
        // of them are accounted for. An error from the stand read is reported, not skipped.
        static string Conserve(Player p, ArmorStand s, List<string> used)
        {
            string err;
            // When the stand read fails, st is an empty list, so every piece on the stand counts
            // zero; err is still carried into the result.
            IList st = Stand(s, out err);
            List<string> bad = new List<string>();
            foreach (string pfab in used)
            {
                int n = 0;
                // Bag copies add their full stack count, so a stack of two reads as two.
                foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                {
                    if (Name(it) == pfab)
                    {
                        n += it.m_stack;
                    }
                }

                // Each stand entry adds exactly one, whatever its stack.
                foreach (object o in st)
                {
                    if (Name(o as ItemDrop.ItemData) == pfab)
                    {
                        n++;
                    }
                }

                // Any count other than one is reported. A lost piece shows as "x0" and a doubled
                // one as "x2".
                if (n != 1)
                {
                    bad.Add(pfab + " x" + n);
                }
            }

            int ground = 0;
            foreach (ItemDrop d in UnityEngine.Object.FindObjectsOfType<ItemDrop>())
            {
                // Only dropped copies of pieces used in this pass, within 10 units of the stand,
                // count as on the ground.
                if (d != null && used.Contains(Utils.GetPrefabName(d.gameObject)) &&
                    Vector3.Distance(d.transform.position, s.transform.position) < 10f)
                {
                    ground++;
                }
            }

            // Example failure text: "WRONG: HelmetBronze x0; 0 on the ground". The ground count is
            // always appended once anything is wrong.
            return bad.Count == 0 && ground == 0 && err == null
                ? null
                : (err != null ? "stand read error: " + err + "; " : "") +
                  (bad.Count > 0 ? "WRONG: " + string.Join(", ", bad.ToArray()) + "; " : "") +
                  ground + " on the ground";
        }

        // Removes every test piece from the bag, unequipping it first.
        static void RemoveTestItems(Player p)
        {
            Inventory inv = p.GetInventory();
            List<ItemDrop.ItemData> kill = new List<ItemDrop.ItemData>();
            // Matches are collected first and removed in a second loop, because removing inside
            // the enumeration of GetAllItems would change the list being walked.
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (Array.IndexOf(Items, Name(it)) >= 0)
                {
                    kill.Add(it);
                }
            }

            foreach (ItemDrop.ItemData it in kill)
            {
                // Unequipping before removal keeps the player from holding an equipped reference
                // to an item no longer in the bag.
                if (p.IsItemEquiped(it))
                {
                    p.UnequipItem(it, false);
                }

                inv.RemoveItem(it);
            }
        }

        /// <summary>
        /// log writes a line, check records a named result and returns whether it passed, and skip
        /// records a skipped test. A false check or any skip ends the coroutine through yield
        /// break.
        /// </summary>
        internal static IEnumerator Run(Action<string> log,
            Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null || ObjectDB.instance == null ||
                InventoryGui.instance == null)
            {
                // A missing world is reported as a failed check, not a skip; a missing stand mod
                // is reported as a skip.
                check("armorstandmulti: needs a world with a player and the inventory UI",
                    false, "no player / scene / ObjectDB / InventoryGui");
                yield break;
            }

            if (!RunicLink.Init())
            {
                skip("armorstandmulti", "Runic Display Stands is not loaded");
                yield break;
            }

            // Runic's ContainerBridge: the open stand window and its inventory.
            Type bridge = AccessTools.TypeByName("RunicDisplayStands.ContainerBridge");
            // Both properties are read as statics with GetValue(null, null). Opened holds the open
            // window object, and StandInventory is read from that object.
            PropertyInfo win = bridge != null ? AccessTools.Property(bridge, "Opened") : null;
            PropertyInfo xfer = bridge != null ? AccessTools.Property(bridge, "StandInventory") : null;
            if (!check("armorstandmulti: precondition - the fix's hook (Runic Transfer.Finish) "
                    + "and the window's click handler are found",
                RunicTransfer_Finish_Rebaseline.Ready && win != null && xfer != null &&
                    s_onSelected != null && s_setupDrag != null,
                "hook " + RunicTransfer_Finish_Rebaseline.Ready + ", Opened " + (win != null) +
                    ", StandInventory " + (xfer != null) + ", OnSelectedItem " + (s_onSelected != null) +
                    ", SetupDragItem " + (s_setupDrag != null)))
            {
                yield break;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab("ArmorStand");
            if (prefab == null)
            {
                skip("armorstandmulti", "no ArmorStand prefab");
                yield break;
            }

            foreach (string n in Items)
            {
                if (ObjectDB.instance.GetItemPrefab(n) == null)
                {
                    skip("armorstandmulti", "no item prefab " + n);
                    yield break;
                }
            }

            // An already open stand window would make the polling below see the wrong window, so
            // the test skips.
            if (win.GetValue(null, null) != null)
            {
                skip("armorstandmulti", "a stand window is already open");
                yield break;
            }

            // Real-time waits are used throughout so a changed Time.timeScale does not stretch or
            // shrink them.
            if (InventoryGui.IsVisible())
            {
                InventoryGui.instance.Hide();
                yield return new WaitForSecondsRealtime(0.3f);
            }

            // Everything captured from here to the listener is what the finally block needs to put
            // the player and config back.
            Inventory bag = player.GetInventory();
            List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();
            List<ItemDrop.ItemData> stashed = new List<ItemDrop.ItemData>();
            List<GameObject> spawns = new List<GameObject>();
            Vector3 origin = player.transform.position;
            bool god = player.InGodMode();
            bool ghost = player.InGhostMode();
            string restore = null;
            bool hadOverride = false;
            // hadOverride separates "no override set" from "set to some value", so the finally
            // block can either remove the key or restore the old text.
            if (PrireTo.Balance.Current.Extra.TryGetValue("armorstand", out var cfg) &&
                cfg.TryGetValue("multi_item_fix", out restore))
            {
                hadOverride = true;
            }

            RunicLog listener = new RunicLog();
            // The listener is added just before the try, so the finally block always removes it.
            BepInEx.Logging.Logger.Listeners.Add(listener);
            try
            {
                // Both modes are switched on for the run and reset in the finally block to the
                // values saved in god and ghost.
                player.SetGodMode(true);
                player.SetGhostMode(true);

                // Worn armour comes off for the test and goes back on afterwards.
                foreach (ItemDrop.ItemData q in bag.GetEquippedItems())
                {
                    int t = (int)q.m_shared.m_itemType;
                    if (t == (int)ItemDrop.ItemData.ItemType.Chest ||
                        t == (int)ItemDrop.ItemData.ItemType.Legs ||
                        t == (int)ItemDrop.ItemData.ItemType.Helmet ||
                        t == (int)ItemDrop.ItemData.ItemType.Shoulder)
                    {
                        worn.Add(q);
                    }
                }

                foreach (ItemDrop.ItemData it in worn)
                {
                    player.UnequipItem(it, false);
                }

                // Any own copy of a test item is set aside and put back afterwards: the
                // conservation check counts the test pieces.
                foreach (string n in Items)
                {
                    // Set-aside matching uses the shared item name from each prefab's ItemData,
                    // not the prefab name.
                    CraftyBoxTest.Stash(bag, ObjectDB.instance.GetItemPrefab(n).GetComponent<ItemDrop>().m_itemData
                        .m_shared.m_name, stashed);
                }

                log("armorstandmulti: took off " + worn.Count + " worn piece(s), put " +
                    stashed.Count + " own item(s) with the test names aside");

                for (int pass = 0; pass < 2; pass++)
                {
                    // pass 0 = fail-first, fix off; pass 1 = fix on.
                    bool fix = pass == 1;
                    string tag = fix ? "fix on" : "fail-first, fix off";
                    SetFix(fix);

                    // Pass 0 places the stand 2.5 units ahead. Pass 1 adds 2 units along Cross(up,
                    // forward), which in Unity's left-handed axes is the player's right. That puts
                    // the second stand about 3.2 units away horizontally.
                    Vector3 pos = origin + Fwd(player) * 2.5f +
                        (fix ? Vector3.Cross(Vector3.up, Fwd(player)) * 2f : Vector3.zero);
                    // Only the height is replaced, so the stand stands on the terrain below the
                    // chosen point.
                    pos.y = ZoneSystem.instance.GetGroundHeight(pos);
                    if (!PrivateArea.CheckAccess(pos, 0f, false, false))
                    {
                        skip("armorstandmulti", "a ward blocks the test spot");
                        yield break;
                    }

                    // The stand is turned to face back toward the player.
                    GameObject go = UnityEngine.Object.Instantiate(prefab, pos,
                        Quaternion.LookRotation(-Fwd(player)));
                    spawns.Add(go);
                    Armour(go);

                    ArmorStand sBrace = go.GetComponent<ArmorStand>();
                    // The half-second wait comes before the cape-slot query and the managed check
                    // on the new stand.
                    yield return new WaitForSecondsRealtime(0.5f);
                    bool cape = RunicStand_SwapEquip_Timed.HasCapeSlot(sBrace);
                    // Without a cape slot the last entry, CapeDeerHide, is left out, so three
                    // pieces are used.
                    int testPieces = cape ? 4 : 3;
                    if (!check("armorstandmulti: " + tag + " - precondition: Runic manages "
                            + "the spawned ArmorStand", sBrace != null && RunicLink.Managed(go),
                        "managed " + (sBrace != null && RunicLink.Managed(go)) + ", cape slot " +
                            cape))
                    {
                        yield break;
                    }

                    // Each test piece gets a durability that changes on a save/load round trip.
                    List<string> mine = new List<string>();
                    List<float> durs = new List<float>();
                    bool valid = true;
                    for (int i = 0; i < testPieces; i++)
                    {
                        // A null result means the bag has no room; the test skips, and cleanup
                        // still runs in the finally block.
                        ItemDrop.ItemData add = bag.AddItem(Items[i], 1, 1, 0, 0L, "", false, false);
                        if (add == null)
                        {
                            skip("armorstandmulti", "no room in the bag for " + Items[i]);
                            yield break;
                        }

                        mine.Add(Items[i]);
                        if (!MakeDrift(add))
                        {
                            // The loop keeps going after a failure so durs holds every value for
                            // the report.
                            valid = false;
                        }

                        durs.Add(add.m_durability);
                    }

                    if (!valid)
                    {
                        log("INVALID armorstandmulti: no durability with an unstable save/load "
                            + "round trip was found in this runtime - the bug cannot be "
                            + "reproduced this way");
                        check("armorstandmulti: " + tag + " - INVALID: could not build a "
                            + "drifting (worn) test piece", false,
                            "durabilities " + string.Join(", ",
                                durs.ConvertAll<string>(delegate (float x)
                                { return x.ToString("0.0000"); }).ToArray()));
                        yield break;
                    }

                    // One piece is worn, so it is picked up from an equipped state.
                    player.EquipItem(Find(bag, Items[1]), false);
                    log("armorstandmulti: " + tag + ": test durabilities " +
                        string.Join(", ", durs.ConvertAll<string>(delegate (float x)
                        { return x.ToString("0.0000"); }).ToArray()) + " (each drifts on a save/load)");

                    SelvaVo.AutoTest.KeepInventory = true;
                    // Lines logged before opening are thrown away.
                    listener.Take();

                    // Open the stand the way the game's own prompt does: Interact on the switch
                    // of its first slot.
                    bool sw = false;
                    string swThrow = null;
                    try
                    {
                        // Interact is wrapped so an exception becomes part of the check's detail
                        // text instead of ending the coroutine.
                        sw = sBrace.m_slots[0].m_switch.Interact(player, false, false);
                    }
                    catch (Exception ex)
                    {
                        swThrow = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                    }

                    object shown = null;
                    Inventory linv = null;
                    InventoryGrid lgrid = null;
                    // Polls once per frame for up to 1.5 seconds. It stops only when the window
                    // exists, the inventory UI is visible and the container grid is bound to the
                    // window's own inventory.
                    float w = Time.realtimeSinceStartup;
                    while (Time.realtimeSinceStartup - w < 1.5f)
                    {
                        yield return null;
                        shown = win.GetValue(null, null);
                        linv = shown != null ? xfer.GetValue(shown, null) as Inventory : null;
                        lgrid = InventoryGui.instance.ContainerGrid;
                        if (linv != null && InventoryGui.IsVisible() && lgrid != null &&
                            ReferenceEquals(lgrid.GetInventory(), linv))
                        {
                            break;
                        }
                    }

                    List<string> openLog = listener.Take();
                    if (!check("armorstandmulti: " + tag + " - the stand window opened through "
                            + "the stand's own interact",
                        shown != null && linv != null && InventoryGui.IsVisible() && lgrid != null &&
                            ReferenceEquals(lgrid.GetInventory(), linv),
                        "Switch.Interact returned " + sw +
                            (swThrow != null ? " (threw: " + swThrow + ")" : "") +
                            ", Runic window " + (shown != null) +
                            ", inventory UI " + InventoryGui.IsVisible() +
                            ", container grid bound " +
                            (lgrid != null && linv != null && ReferenceEquals(lgrid.GetInventory(), linv)) +
                            ", ward access " + PrivateArea.CheckAccess(sBrace.transform.position,
                                0f, false, false) +
                            "; Runic said: " + (openLog.Count > 0 ? string.Join(" | ", openLog.ToArray()) : "nothing")))
                    {
                        yield break;
                    }

                    // Discards anything logged after the open check, so the put-in lines start
                    // empty.
                    listener.Take();

                    // The rebaseline count before the put-in, so the detail shows how often it
                    // happened during the put-in.
                    int rebased0 = RunicTransfer_Finish_Rebaseline.Rebased;
                    float t0 = Time.realtimeSinceStartup;
                    List<string> clickErrs = new List<string>();

                    // The pieces go into the SAME open window, one after another. Each is picked
                    // up from the bag and dropped by a click on its cell in the window.
                    for (int c = 0; c < testPieces; c++)
                    {
                        // If the piece is missing from the bag, the pick-up click goes to cell
                        // (0,0) with no item.
                        ItemDrop.ItemData bit = Find(bag, Items[c]);
                        Vector2i from = bit != null ? bit.m_gridPos : new Vector2i(0, 0);
                        string e1 = Click(InventoryGui.instance.m_playerGrid, bit, from);
                        // One frame passes between pick-up and drop, and another before the drag
                        // is cleared.
                        yield return null;

                        // For the third piece, index 2 gives cell (2, 0).
                        Vector2i dst = new Vector2i(Slots[c] % 5, Slots[c] / 5);
                        // The drop click passes whatever already sits in the target cell, which is
                        // null when it is empty.
                        string e2 = Click(lgrid, linv.GetItemAt(dst.x, dst.y), dst);
                        yield return null;
                        ClearDrag();
                        if (e1 != null)
                        {
                            clickErrs.Add(Items[c] + " pick up: " + e1);
                        }

                        if (e2 != null)
                        {
                            clickErrs.Add(Items[c] + " drop: " + e2);
                        }
                    }

                    // Elapsed real time for all clicks, including the yielded frames.
                    float rebaseWait = Time.realtimeSinceStartup - t0;
                    List<string> wLog = listener.Take();
                    string rErr;
                    IList rst = Stand(sBrace, out rErr);
                    int onStand = 0;
                    List<string> where = new List<string>();
                    for (int i = 0; i < testPieces; i++)
                    {
                        ItemDrop.ItemData br = OnStand(rst, Items[i]);
                        // A piece counts as landed only when it is on the stand and at its exact
                        // expected cell.
                        if (br != null && br.m_gridPos.x == Slots[i] % 5 &&
                            br.m_gridPos.y == Slots[i] / 5)
                        {
                            onStand++;
                        }

                        where.Add(Items[i] + (br != null ? " on the stand" : " NOT on the stand"));
                    }

                    string detail = onStand + "/" + testPieces + " landed in " + rebaseWait.ToString("0.00") +
                        " s (" + string.Join(", ", where.ToArray()) + "); Runic said: " +
                        (wLog.Count > 0 ? string.Join(" | ", wLog.ToArray()) : "nothing") +
                        (clickErrs.Count > 0 ? "; click errors: " + string.Join(" | ", clickErrs.ToArray()) : "") +
                        (rErr != null ? "; stand read error: " + rErr : "") +
                        "; baselines re-read " + (RunicTransfer_Finish_Rebaseline.Rebased - rebased0);

                    if (!fix)
                    {
                        // The bug under test is present when a piece is lost AND Runic logged
                        // something while the pieces went in.
                        bool reproduced = onStand < testPieces && wLog.Count > 0;
                        if (!reproduced)
                        {
                            log("INVALID armorstandmulti: the failure was NOT reproduced with "
                                + "multi_item_fix off - the root cause found in Runic's IL is not "
                                + "what happens here");
                        }

                        check("armorstandmulti: fail-first - with multi_item_fix off a 2nd piece "
                            + "into the open window fails with a Runic warning (" +
                            (reproduced ? "reproduced" : "INVALID: not reproduced") + ")",
                            reproduced, detail);
                    }
                    else
                    {
                        check("armorstandmulti: every piece lands in the open window, no Runic "
                            + "warning", onStand == testPieces && wLog.Count == 0 && clickErrs.Count == 0,
                            detail);

                        // Durability on the stand must match what each piece was given, within
                        // 0.01.
                        List<string> drifted = new List<string>();
                        for (int i = 0; i < testPieces; i++)
                        {
                            ItemDrop.ItemData br = OnStand(rst, Items[i]);
                            // The comparison tolerance is 0.011; a missing piece is always listed,
                            // shown with "-".
                            if (br == null || Mathf.Abs(br.m_durability - durs[i]) > 0.011f)
                            {
                                drifted.Add(Items[i] + " " + durs[i].ToString("0.0000") + " -> " +
                                    (br != null ? br.m_durability.ToString("0.0000") : "-"));
                            }
                        }

                        check("armorstandmulti: the pieces keep their durability on the stand "
                            + "(within 0.01)",
                            drifted.Count == 0, drifted.Count == 0
                                ? testPieces + " pieces checked"
                                : string.Join(", ", drifted.ToArray()));

                        // The window stays open while the helmet comes out into a free bag cell
                        // and then goes back into its stand cell.
                        Vector2i home = new Vector2i(0, 0);
                        // The free cell is taken before the helmet leaves the window. It is (-1,
                        // -1) when the bag is full, and then the drop click gets no item.
                        Vector2i free = FreeCell(bag);
                        string e3 = Click(lgrid, linv.GetItemAt(home.x, home.y), home);
                        yield return null;
                        string e4 = Click(InventoryGui.instance.m_playerGrid,
                            free.x >= 0 ? bag.GetItemAt(free.x, free.y) : null, free);
                        yield return null;
                        ClearDrag();
                        // back records whether the helmet reached the bag before it is sent back;
                        // the final check then requires it on the stand and gone from the bag.
                        bool back = Find(bag, Items[0]) != null;
                        // The helmet is looked up again by prefab, because its ItemData may have
                        // been replaced on the way out.
                        ItemDrop.ItemData helmet = Find(bag, Items[0]);
                        string e5 = Click(InventoryGui.instance.m_playerGrid, helmet,
                            helmet != null ? helmet.m_gridPos : home);
                        yield return null;
                        string e6 = Click(lgrid, linv.GetItemAt(home.x, home.y), home);
                        yield return null;
                        ClearDrag();
                        List<string> backLog = listener.Take();
                        IList afterIn = Stand(sBrace, out rErr);
                        check("armorstandmulti: with the window still open the helmet comes out and "
                            + "goes back in, no Runic warning", back && OnStand(afterIn, Items[0]) != null &&
                            Find(bag, Items[0]) == null && backLog.Count == 0 && e3 == null &&
                            e4 == null && e5 == null && e6 == null, "out " + back + ", back on the stand " +
                            (OnStand(afterIn, Items[0]) != null) + "; Runic said: " +
                            (backLog.Count > 0 ? string.Join(" | ", backLog.ToArray()) : "nothing") +
                            (rErr != null ? "; stand read error: " + rErr : ""));
                    }

                    // Runs in both passes, after the stand-side checks and before the window
                    // closes.
                    string cons = Conserve(player, sBrace, mine);
                    check("armorstandmulti: " + tag + " - nothing lost or duplicated (each test "
                        + "piece exactly once, bag + stand, none on the ground)", cons == null,
                        cons ?? mine.Count + " pieces once each");

                    InventoryGui.instance.Hide();
                    yield return new WaitForSecondsRealtime(0.3f);

                    if (fix)
                    {
                        // Reopened through the same switch, the window shows every piece the
                        // stand holds.
                        sBrace.m_slots[0].m_switch.Interact(player, false, false);
                        shown = null;
                        w = Time.realtimeSinceStartup;
                        while (Time.realtimeSinceStartup - w < 1.5f)
                        {
                            yield return null;
                            shown = win.GetValue(null, null);
                            if (shown != null && InventoryGui.IsVisible())
                            {
                                break;
                            }
                        }

                        linv = shown != null ? xfer.GetValue(shown, null) as Inventory : null;
                        // -1 marks a window or inventory that never appeared, so it can never
                        // equal the piece count.
                        int shownN = linv != null ? linv.GetAllItems().Count : -1;
                        List<string> reopenLog = listener.Take();
                        check("armorstandmulti: reopened, the window shows all " + testPieces
                            + " pieces", shownN == testPieces && reopenLog.Count == 0,
                            shownN + " shown; Runic said: " +
                            (reopenLog.Count > 0 ? string.Join(" | ", reopenLog.ToArray()) : "nothing"));
                        InventoryGui.instance.Hide();
                        yield return new WaitForSecondsRealtime(0.3f);
                    }

                    // Per-pass cleanup. The stand is taken out of spawns, so the finally block
                    // does not destroy it a second time.
                    RemoveTestItems(player);
                    Kill(go);
                    spawns.Remove(go);
                    yield return new WaitForSecondsRealtime(0.2f);
                }
            }
            finally
            {
                try
                {
                    Dictionary<string, string> now;
                    // Nothing is restored when the section has vanished.
                    if (PrireTo.Balance.Current.Extra.TryGetValue("armorstand", out now))
                    {
                        if (hadOverride)
                        {
                            // A section that was created by SetFix during the run stays in place;
                            // only its key is removed.
                            now["multi_item_fix"] = restore;
                        }
                        else
                        {
                            now.Remove("multi_item_fix");
                        }
                    }
                }
                catch (Exception ex)
                {
                    log("WARN armorstandmulti: restoring [armorstand] multi_item_fix: " + ex.Message);
                }

                try
                {
                    BepInEx.Logging.Logger.Listeners.Remove(listener);
                }
                catch (Exception) { }

                // Cleared here as the counterpart of setting it before the window opened.
                SelvaVo.AutoTest.KeepInventory = false;
                ClearDrag();
                try
                {
                    // Hides when either the inventory UI or the stand window is still open, which
                    // covers an exit in the middle of a pass.
                    if (InventoryGui.instance != null &&
                        (InventoryGui.IsVisible() || (win != null && win.GetValue(null, null) != null)))
                    {
                        InventoryGui.instance.Hide();
                    }
                }
                catch (Exception ex)
                {
                    log("WARN armorstandmulti: closing the window: " + ex.Message);
                }

                try
                {
                    // Player state is touched only when the same local player is still present.
                    if (player != null && Player.m_localPlayer == player)
                    {
                        RemoveTestItems(player);
                        if (stashed.Count > 0)
                        {
                            log("armorstandmulti: " + CraftyBoxTest.Unstash(bag, stashed));
                        }

                        foreach (ItemDrop.ItemData it in worn)
                        {
                            // Worn pieces are equipped again only if they are still in the bag and
                            // not already worn.
                            if (bag.ContainsItem(it) && !player.IsItemEquiped(it))
                            {
                                player.EquipItem(it, false);
                            }
                        }

                        player.SetGodMode(god);
                        player.SetGhostMode(ghost);
                    }
                }
                catch (Exception ex)
                {
                    log("WARN armorstandmulti: cleanup: " + ex.Message);
                }

                // Only stands left by an early exit are still in this list.
                foreach (GameObject go in spawns)
                {
                    Kill(go);
                }

                // Last-resort sweep for any test piece lying on the ground near the start.
                try
                {
                    // The 15-unit radius around the start covers the 10-unit radius around either
                    // stand, which sits at most about 3.2 units from the start horizontally.
                    foreach (ItemDrop d in UnityEngine.Object.FindObjectsOfType<ItemDrop>())
                    {
                        if (d != null && Array.IndexOf(Items, Utils.GetPrefabName(d.gameObject)) >= 0 &&
                            Vector3.Distance(d.transform.position, origin) < 15f)
                        {
                            Kill(d.gameObject);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log("WARN armorstandmulti: ground cleanup: " + ex.Message);
                }

                log("armorstandmulti: cleaned up");
            }
        }
    }
}
