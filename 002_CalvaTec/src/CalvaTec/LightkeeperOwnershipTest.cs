/*
 * Runs an in-game coroutine test of how the Lightkeeper controller handles container ownership and
 * auto-fuelling. It spawns a keeper beside the local player, opens its container, and hands the
 * keeper's ZDO to a made-up session id. It then calls the controller's fuel service through
 * reflection, once with LightkeeperOwnership.Bypass set and once with it cleared. Private members
 * are resolved once into static reflection handles, and Run checks them before use and reports
 * through the log, check, skip and hop delegates it is given. Its finally block clears Bypass and
 * KeepInventory, hides the GUI, destroys the spawned objects and removes surplus Wood from the
 * player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    internal static class LightkeeperOwnershipTest
    {
        /// <summary>
        /// Resolved once when the class is first used; a handle is null when the member is absent,
        /// and Run stops with a failed check if this, s_panel, s_service or s_canUse is null. After
        /// each owner change Run writes false here, so the container does not report being in use.
        /// </summary>
        private static readonly FieldInfo s_inUse = AccessTools.Field(typeof(Container), "m_inUse");
        /// <summary>
        /// Used to find a free keeper slot for the one-Wood move; when it is null the slot becomes
        /// (-1,-1) and the move is not attempted.
        /// </summary>
        private static readonly MethodInfo s_findEmpty = AccessTools.Method(typeof(Inventory), "FindEmptySlot", new[] { typeof(bool) });
        /// <summary>
        /// The inventory GUI's container panel; PanelOpen requires its GameObject to be active in
        /// addition to IsContainerOpen.
        /// </summary>
        private static readonly FieldInfo s_panel = AccessTools.Field(typeof(InventoryGui), "m_container");
        /// <summary>
        /// The controller-based handles stay null when ControllerType is not found. Run treats that
        /// case as a skip, but a missing member on a present controller as a failure.
        /// </summary>
        private static readonly FieldInfo s_service = LightkeeperOwnership.ControllerType != null
            ? AccessTools.Field(LightkeeperOwnership.ControllerType, "m_fuelService")
            : null;
        private static readonly MethodInfo s_canUse = LightkeeperWood.ServiceType != null && LightkeeperOwnership.ControllerType != null
            ? AccessTools.Method(LightkeeperWood.ServiceType, "CanUseControllerContainer", new[] { LightkeeperOwnership.ControllerType })
            : null;
        /// <summary>
        /// SetNetworkState, SetNetworkAutoFuel and GetRadius are only checked at step 5, so steps 1
        /// to 4 still run without them.
        /// </summary>
        private static readonly MethodInfo s_setState = LightkeeperOwnership.ControllerType != null
            ? AccessTools.Method(LightkeeperOwnership.ControllerType, "SetNetworkState")
            : null;
        private static readonly MethodInfo s_setAuto = LightkeeperOwnership.ControllerType != null
            ? AccessTools.Method(LightkeeperOwnership.ControllerType, "SetNetworkAutoFuel")
            : null;
        private static readonly MethodInfo s_radius = LightkeeperOwnership.ControllerType != null
            ? AccessTools.Method(LightkeeperOwnership.ControllerType, "GetRadius")
            : null;

        // a Wood-burning, finite-fuel modded fire piece that the coverage patch added
        private static GameObject MissedFire()
        {
            // Returns the first added prefab that passes every filter below, in the order of
            // LightkeeperCoverage.Added, or null when none does; Run then tests with fire_pit
            // alone.
            foreach (string name in LightkeeperCoverage.Added)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                Fireplace fire = prefab != null ? prefab.GetComponent<Fireplace>() : null;
                // Keeps only a Wood-fuelled fireplace with finite fuel and a capacity of at least
                // 1, which is also a placeable Piece, has a ZNetView and passes HasEnabler; the
                // fuel item is matched by its exact prefab name.
                if (fire == null || fire.m_infiniteFuel || fire.m_fuelItem == null || fire.m_fuelItem.name != "Wood"
                    || fire.m_maxFuel < 1f || prefab.GetComponent<Piece>() == null || prefab.GetComponent<ZNetView>() == null
                    || !LightkeeperCoverage.HasEnabler(prefab))
                {
                    continue;
                }
                return prefab;
            }
            return null;
        }

        private static GameObject EmptyFire(GameObject prefab, Vector3 at)
        {
            // Only the height is replaced, so the fire keeps the caller's XZ and sits on the
            // terrain there.
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            GameObject fire = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            ZNetView view = fire.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                // The fresh fire starts at 0 fuel so fuelling tests begin empty; this is skipped
                // when the view has no valid ZDO yet.
                view.GetZDO().Set(ZDOVars.s_fuel, 0f);
            }
            return fire;
        }

        private static float Fuel(GameObject fire)
        {
            ZNetView view = fire != null ? fire.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
            {
                // -1 marks a missing or invalid fire. MaxFuel starts at 0, so it ignores such a
                // fire, but MinFuel returns it: with fires at 0.8 and -1, MinFuel is -1 and a wait
                // loop runs to its full time limit.
                return -1f;
            }
            return view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
        }

        private static void Drain(List<GameObject> fires)
        {
            foreach (GameObject fire in fires)
            {
                ZNetView view = fire != null ? fire.GetComponent<ZNetView>() : null;
                if (view == null || !view.IsValid())
                {
                    continue;
                }
                // Ownership is claimed first, so the zero is written by this machine as the fire's
                // owner.
                if (!view.IsOwner())
                {
                    view.ClaimOwnership();
                }
                view.GetZDO().Set(ZDOVars.s_fuel, 0f);
            }
        }

        private static float MaxFuel(List<GameObject> fires)
        {
            float max = 0f;
            foreach (GameObject fire in fires)
            {
                max = Mathf.Max(max, Fuel(fire));
            }
            return max;
        }

        private static float MinFuel(List<GameObject> fires)
        {
            // Starts at float.MaxValue so the first fire sets the minimum; an empty list returns 0
            // instead, so it never passes a "> 0.5" check.
            float min = float.MaxValue;
            foreach (GameObject fire in fires)
            {
                min = Mathf.Min(min, Fuel(fire));
            }
            return fires.Count > 0 ? min : 0f;
        }

        private static string FuelText(List<GameObject> fires)
        {
            var parts = new List<string>();
            foreach (GameObject fire in fires)
            {
                // Each entry reads like "fire_pit fuel 0.5", and a null fire shows as "?" with
                // fuel -1.
                parts.Add((fire != null ? Utils.GetPrefabName(fire) : "?") + " fuel " + Fuel(fire).ToString("0.##"));
            }
            return string.Join(", ", parts.ToArray());
        }

        private static bool PanelOpen(Container c)
        {
            // Reports open only when the GUI says a container is open and its container panel is
            // active; a missing GUI or field reads as closed.
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || s_panel == null)
            {
                return false;
            }
            RectTransform panel = s_panel.GetValue(gui) as RectTransform;
            return gui.IsContainerOpen() && panel != null && panel.gameObject.activeSelf;
        }

        private static string PanelWhy(Container c, Player p)
        {
            InventoryGui gui = InventoryGui.instance;
            RectTransform panel = gui != null && s_panel != null ? s_panel.GetValue(gui) as RectTransform : null;
            // -1 stands for an unknown distance when the container or the player is null, and
            // prints as "-1.0".
            float distance = c != null && p != null ? Vector3.Distance(c.transform.position, p.transform.position) : -1f;
            // Builds the diagnostic text that is appended to failed panel checks, listing each
            // condition that can keep the panel from showing.
            return string.Concat(new object[]
            {
                "gui visible ", InventoryGui.IsVisible(),
                ", container open ", gui != null && gui.IsContainerOpen(),
                ", panel active ", panel != null && panel.gameObject.activeSelf,
                ", keeper owned here ", c != null && c.IsOwner(),
                ", in use ", c != null && c.IsInUse(),
                ", distance ", distance.ToString("0.0"),
                " m, player dead/teleporting ", p != null && (p.IsDead() || p.IsTeleporting())
            });
        }

        // interact like a player would; fall back to showing the panel directly
        private static IEnumerator Open(Container c, Player p, Action<bool, string> done)
        {
            // Collects which path opened the panel, and is passed to done together with the
            // diagnostics.
            string how = "Interact";
            try
            {
                // Goes through the same Interact call a player uses; an exception is recorded in
                // how rather than ending the coroutine.
                c.Interact(p, false, false);
            }
            catch (Exception e)
            {
                how = "Interact threw " + e.Message;
            }
            // Polls once per frame for up to 2 s of unscaled time, so time scaling does not
            // stretch or shorten the wait.
            for (float waited = 0f; waited < 2f && !PanelOpen(c); waited += Time.unscaledDeltaTime)
            {
                yield return null;
            }
            if (!PanelOpen(c))
            {
                how += " (no panel) -> InventoryGui.Show";
                // The fallback shows the GUI for this container directly and then waits up to 1 s
                // more.
                InventoryGui.instance.Show(c, 1);
                for (float waited = 0f; waited < 1f && !PanelOpen(c); waited += Time.unscaledDeltaTime)
                {
                    yield return null;
                }
            }
            // Three more frames pass before reporting, so the result reflects the panel after it
            // has settled rather than on the frame it first appeared.
            for (int frame = 0; frame < 3; frame++)
            {
                yield return null;
            }
            // An iterator cannot have out parameters, so the result goes back through the done
            // callback; Run's lambdas store it in opened and openHow.
            done(PanelOpen(c), how + "; " + PanelWhy(c, p));
        }

        /// <summary>
        /// Builds an item stack of n from a clone of the prefab's item data, with m_dropPrefab set
        /// to pf. It is used for the keeper's 10 and 30 Wood and for the player's 1 Wood.
        /// </summary>
        private static ItemDrop.ItemData Wood(GameObject pf, int n)
        {
            ItemDrop drop = pf.GetComponent<ItemDrop>();
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_stack = n;
            item.m_dropPrefab = pf;
            return item;
        }

        /// <summary>
        /// Run uses check's return value to stop on failed preconditions and calls skip when the
        /// controller is absent. Nested coroutines such as hop(150) are drained inline, with each
        /// yielded value passed through.
        /// </summary>
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip, Func<float, IEnumerator> hop)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null || ObjectDB.instance == null || InventoryGui.instance == null)
            {
                // Without a world and player this is reported as a failure, not a skip.
                check("lkopen", false, "needs a world with a player");
                yield break;
            }
            GameObject keeperPrefab = ZNetScene.instance.GetPrefab("FireController");
            GameObject woodPrefab = ObjectDB.instance.GetItemPrefab("Wood");
            if (keeperPrefab == null || LightkeeperOwnership.ControllerType == null)
            {
                skip("lkopen", "no FireController (Balrond Lightkeeper) in this profile");
                yield break;
            }
            if (s_canUse == null || s_service == null || s_inUse == null || s_panel == null || woodPrefab == null)
            {
                check("lkopen", false, "a member is missing (CanUseControllerContainer / m_fuelService / Container.m_inUse / InventoryGui.m_container / Wood)");
                yield break;
            }
            // Only a warning is logged, and the run goes on, so the later fixed checks show the
            // failures.
            if (!LightkeeperOwnership.On)
            {
                log("lkopen: WARN [lightkeeper] keep_open_ownership is false in this balance file - the fixed checks will FAIL");
            }

            Inventory inventory = player.GetInventory();
            string woodName = woodPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            // The player's Wood count before the test, which the cleanup restores by removing any
            // excess.
            int woodBefore = inventory.CountItems(woodName, -1, true);
            GameObject keeper = null;
            var fires = new List<GameObject>();
            bool addedWood = false;
            bool opened = false;
            string openHow = "";
            SelvaVo.AutoTest.KeepInventory = true;
            try
            {
                // move away from any Lightkeeper already placed, so ours is the only one in reach
                for (int hops = 0; hops < 6; hops++)
                {
                    bool near = false;
                    foreach (UnityEngine.Object obj in UnityEngine.Object.FindObjectsOfType(LightkeeperOwnership.ControllerType))
                    {
                        Component component = obj as Component;
                        if (component != null && Utils.DistanceXZ(component.transform.position, player.transform.position) < 60f)
                        {
                            near = true;
                        }
                    }
                    if (!near)
                    {
                        break;
                    }
                    log("lkopen: a Lightkeeper within 60 m - moving on");
                    IEnumerator move = hop(150f);
                    // Advances the nested coroutine by hand and forwards each yielded value, so
                    // Run pauses exactly as long as the hop does.
                    while (move.MoveNext())
                    {
                        yield return move.Current;
                    }
                }

                Vector3 forward = player.transform.forward;
                forward.y = 0f;
                // When the player looks straight up or down, the flattened forward vector is near
                // zero, for example (0,1,0) becomes (0,0,0); world forward is then used so
                // normalisation and LookRotation get a valid direction.
                forward = forward.sqrMagnitude < 0.01f ? Vector3.forward : forward.normalized;
                Vector3 spot = player.transform.position + forward * 2f;
                spot.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(spot) : spot.y;
                // The keeper is placed 2 m ahead on the ground and turned to face the player.
                keeper = UnityEngine.Object.Instantiate(keeperPrefab, spot, Quaternion.LookRotation(-forward));
                // Two frames pass before its components are read, so the new object's
                // initialisation has run.
                yield return null;
                yield return null;

                Container container = keeper.GetComponent<Container>();
                Component controller = keeper.GetComponent(LightkeeperOwnership.ControllerType);
                ZNetView view = keeper.GetComponent<ZNetView>();
                object service = controller != null ? s_service.GetValue(controller) : null;
                // A false result ends the run, and the finally block still removes the keeper.
                if (!check("lkopen: precondition - a Lightkeeper with a container, a ZDO and a fuel service",
                    container != null && controller != null && view != null && view.IsValid() && service != null,
                    string.Concat(new object[]
                    {
                        "container ", container != null,
                        ", controller ", controller != null,
                        ", ZDO ", view != null && view.IsValid(),
                        ", fuel service ", service != null
                    })))
                {
                    yield break;
                }

                ZDO zdo = view.GetZDO();
                long us = ZDOMan.GetSessionID();
                // A session id different from ours, used as a made-up owner; setting it only
                // changes the ZDO's owner field.
                long other = us + 7919L;
                // The keeper gets 10 Wood and the player 1. addedWood records whether the player's
                // Wood was actually added, so the cleanup knows to take it back.
                container.GetInventory().AddItem(Wood(woodPrefab, 10));
                addedWood = inventory.AddItem(Wood(woodPrefab, 1));
                // This machine must own the keeper before step 1, which checks that it stays the
                // owner while opening.
                if (!view.IsOwner())
                {
                    view.ClaimOwnership();
                }

                // 1: open as the owner
                opened = false;
                openHow = "";
                IEnumerator open = Open(container, player, (ok, how) => { opened = ok; openHow = how; });
                while (open.MoveNext())
                {
                    yield return open.Current;
                }
                check("lkopen: 1 the panel opens and we own the keeper", opened && view.IsOwner(),
                    "open " + opened + ", owner " + (zdo.GetOwner() == us ? "us" : zdo.GetOwner().ToString()) + "; " + openHow);

                // 2: another machine takes the keeper
                zdo.SetOwner(other);
                // In-use is cleared after the owner change; step 2 then expects the panel to be
                // hidden within two frames.
                s_inUse.SetValue(container, false);
                yield return null;
                yield return null;
                check("lkopen: 2 (vanilla mechanism) when another machine takes the keeper the panel is hidden", !PanelOpen(container),
                    string.Concat(new object[] { "open ", PanelOpen(container), ", owner other ", zdo.GetOwner() == other }));

                // 3: Balrond's fuel check, bypassed and fixed
                LightkeeperOwnership.Bypass = true;
                // With Bypass set, the fuel check is expected to answer true and make this machine
                // the owner.
                bool bypassedResult = (bool)s_canUse.Invoke(service, new object[] { controller });
                bool bypassedTook = zdo.GetOwner() == us;
                LightkeeperOwnership.Bypass = false;
                // Owner and in-use are put back to the state before the bypassed call, so the
                // fixed call starts from the same state.
                zdo.SetOwner(other);
                s_inUse.SetValue(container, false);
                bool fixedResult = (bool)s_canUse.Invoke(service, new object[] { controller });
                bool ownerKept = zdo.GetOwner() == other;
                check("lkopen: 3 fail-first - bypassed, Balrond's fuel check takes the keeper from its owner", bypassedResult && bypassedTook,
                    string.Concat(new object[] { "result ", bypassedResult, ", took it ", bypassedTook }));
                check("lkopen: 3 fixed - the fuel check answers no and the keeper stays with its owner", !fixedResult && ownerKept,
                    string.Concat(new object[] { "result ", fixedResult, ", owner kept ", ownerKept }));
                // Owner 0 means nobody owns the keeper; here the check is expected to answer true
                // and claim it for us.
                zdo.SetOwner(0L);
                bool unownedResult = (bool)s_canUse.Invoke(service, new object[] { controller });
                check("lkopen: 3 a keeper with no owner is still claimed (fuelling keeps working)", unownedResult && zdo.GetOwner() == us,
                    "result " + unownedResult + ", owner " + (zdo.GetOwner() == us ? "us" : zdo.GetOwner().ToString()));

                // 4: re-open as the owner and move Wood in
                if (!view.IsOwner())
                {
                    view.ClaimOwnership();
                }
                // The panel is hidden for one frame, so Open starts from a closed panel and step 4
                // tests a fresh open.
                InventoryGui.instance.Hide();
                yield return null;
                open = Open(container, player, (ok, how) => { opened = ok; openHow = how; });
                while (open.MoveNext())
                {
                    yield return open.Current;
                }
                if (!opened)
                {
                    log("lkopen: 4 the panel did not re-open: " + openHow);
                }
                // Called while we own the keeper and the panel is open; the step expects false.
                bool ownerCheck = (bool)s_canUse.Invoke(service, new object[] { controller });
                // Polls every frame for 3 s of real time and then for 10 more frames; a single
                // closed frame sets stayedOpen to false for good.
                float until = Time.realtimeSinceStartup + 3f;
                bool stayedOpen = true;
                while (Time.realtimeSinceStartup < until)
                {
                    if (!PanelOpen(container))
                    {
                        stayedOpen = false;
                    }
                    yield return null;
                }
                for (int frame = 0; frame < 10; frame++)
                {
                    if (!PanelOpen(container))
                    {
                        stayedOpen = false;
                    }
                    yield return null;
                }
                check("lkopen: 4 open as the owner: Balrond's check answers no, 3 s of its service and 10 frames later the panel is still open and ours",
                    !ownerCheck && stayedOpen && view.IsOwner(),
                    string.Concat(new object[]
                    {
                        "check ", ownerCheck,
                        ", stayed open ", stayedOpen,
                        ", owner us ", view.IsOwner(),
                        stayedOpen ? "" : "; " + PanelWhy(container, player)
                    }));

                int playerBefore = inventory.CountItems(woodName, -1, true);
                int keeperBefore = container.GetInventory().CountItems(woodName, -1, true);
                ItemDrop.ItemData held = null;
                // The first Wood stack in the player's inventory is the one that gets moved.
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (item.m_shared.m_name == woodName)
                    {
                        held = item;
                        break;
                    }
                }
                bool moved = false;
                // A negative x means the keeper inventory has no free slot, so the move is skipped
                // and the check fails.
                Vector2i slot = s_findEmpty != null
                    ? (Vector2i)s_findEmpty.Invoke(container.GetInventory(), new object[] { true })
                    : new Vector2i(-1, -1);
                if (held != null && slot.x >= 0)
                {
                    moved = container.GetInventory().MoveItemToThis(inventory, held, 1, slot.x, slot.y);
                }
                yield return null;
                yield return null;
                int playerAfter = inventory.CountItems(woodName, -1, true);
                int keeperAfter = container.GetInventory().CountItems(woodName, -1, true);
                check("lkopen: 4 one Wood moved into the open keeper: player -1, keeper +1, the panel still open",
                    moved && playerAfter == playerBefore - 1 && keeperAfter == keeperBefore + 1 && PanelOpen(container),
                    string.Concat(new object[]
                    {
                        "player ", playerBefore, " -> ", playerAfter,
                        ", keeper ", keeperBefore, " -> ", keeperAfter,
                        ", open ", PanelOpen(container)
                    }));
                // When the player lost one Wood, the Wood added at setup is now in the keeper, so
                // the cleanup must not remove one more. For example 5 before, 6 after setup and 5
                // after the move leaves nothing to remove.
                if (playerAfter == playerBefore - 1)
                {
                    addedWood = false;
                }

                // 5: fuelling
                if (s_setState == null || s_setAuto == null || s_radius == null)
                {
                    check("lkopen: 5 fuelling", false, "Balrond's SetNetworkState / SetNetworkAutoFuel / GetRadius not found");
                    yield break;
                }
                // 30 more Wood give auto-fuelling enough stock for every sub-step.
                container.GetInventory().AddItem(Wood(woodPrefab, 30));
                float radius = (float)s_radius.Invoke(controller, null);
                // The fires sit min(3, radius/2) from the keeper on both sides of a horizontal
                // vector perpendicular to forward. For example a 4 m radius gives 2 m and a 10 m
                // radius gives 3 m, so both stay inside the radius.
                float offset = Mathf.Min(3f, radius * 0.5f);
                Vector3 side = Vector3.Cross(Vector3.up, forward);
                GameObject pitPrefab = ZNetScene.instance.GetPrefab("fire_pit");
                GameObject missedPrefab = MissedFire();
                if (pitPrefab != null)
                {
                    fires.Add(EmptyFire(pitPrefab, keeper.transform.position + side * offset));
                }
                if (missedPrefab != null)
                {
                    fires.Add(EmptyFire(missedPrefab, keeper.transform.position - side * offset));
                }
                if (!check("lkopen: 5 precondition - empty fires inside the keeper's radius", fires.Count > 0,
                    string.Concat(new object[]
                    {
                        "radius ", radius.ToString("0.#"),
                        " m; fire_pit ", pitPrefab != null,
                        ", missed modded fire ", missedPrefab != null ? missedPrefab.name : "none in this profile"
                    })))
                {
                    yield break;
                }
                if (!view.IsOwner())
                {
                    view.ClaimOwnership();
                }
                // Turns the keeper's network state and auto-fuel on, as the owner, before the
                // fuelling sub-steps.
                s_setState.Invoke(controller, new object[] { true });
                s_setAuto.Invoke(controller, new object[] { true });
                // The panel may have closed since step 4; 5a needs it open.
                if (!PanelOpen(container))
                {
                    open = Open(container, player, (ok, how) => { opened = ok; openHow = how; });
                    while (open.MoveNext())
                    {
                        yield return open.Current;
                    }
                }

                // 5a: panel open - no fuel from an open keeper
                Drain(fires);
                yield return null;
                // The precondition guards against a drain that did not take, which would make 5a
                // pass or fail for the wrong reason.
                check("lkopen: 5a precondition - every test fire at 0 fuel", MaxFuel(fires) < 0.01f, FuelText(fires));
                // Gives the keeper 6 s of unscaled time to fuel while its panel is open; the check
                // expects every fire to stay empty.
                for (float waited = 0f; waited < 6f; waited += Time.unscaledDeltaTime)
                {
                    yield return null;
                }
                check("lkopen: 5a panel open as the owner: Balrond's own rule holds (no fuel from an OPEN keeper), the panel stays open",
                    MaxFuel(fires) < 0.01f && PanelOpen(container) && view.IsOwner(),
                    FuelText(fires) + ", open " + PanelOpen(container));
                // The panel is hidden and two frames pass, so 5b and 5c run with it closed.
                InventoryGui.instance.Hide();
                yield return null;
                yield return null;

                // 5b: auto-fuel off
                s_setAuto.Invoke(controller, new object[] { false });
                // Auto-fuel is off now; the fires are drained again, so any fuel after the wait
                // can only come from the keeper.
                Drain(fires);
                yield return null;
                check("lkopen: 5b precondition - every test fire at 0 fuel", MaxFuel(fires) < 0.01f, FuelText(fires));
                for (float waited = 0f; waited < 6f; waited += Time.unscaledDeltaTime)
                {
                    yield return null;
                }
                // Empty fires here show that the fuel seen in 5c comes from auto-fuel and not from
                // elsewhere.
                check("lkopen: 5b fail-first - auto-fuel OFF: the fires stay empty", MaxFuel(fires) < 0.01f, FuelText(fires));
                Drain(fires);
                yield return null;

                // 5c: panel closed, keeper ours
                check("lkopen: 5c precondition - every test fire at 0 fuel", MaxFuel(fires) < 0.01f, FuelText(fires));
                // The wait ends as soon as every fire has at least 0.5 fuel, or after 40 s; with
                // fuels of 0.6 and 0.2 the minimum is 0.2, so it keeps waiting.
                s_setAuto.Invoke(controller, new object[] { true });
                for (float waited = 0f; waited < 40f && MinFuel(fires) < 0.5f; waited += Time.unscaledDeltaTime)
                {
                    yield return null;
                }
                check("lkopen: 5c panel closed, keeper ours: every fire is fuelled", MinFuel(fires) > 0.5f, FuelText(fires));
                Drain(fires);
                yield return null;

                // 5d: keeper owned by another machine
                check("lkopen: 5d precondition - every test fire at 0 fuel", MaxFuel(fires) < 0.01f, FuelText(fires));
                // For 8 s the made-up owner is set again and in-use cleared every frame, so a
                // claim by this machine lasts at most one frame; fixedMax records any fuel that
                // still got through.
                for (float waited = 0f; waited < 8f; waited += Time.unscaledDeltaTime)
                {
                    zdo.SetOwner(other);
                    s_inUse.SetValue(container, false);
                    yield return null;
                }
                float fixedMax = MaxFuel(fires);
                Drain(fires);
                yield return null;
                check("lkopen: 5d fail-first precondition - every test fire at 0 fuel", MaxFuel(fires) < 0.01f, FuelText(fires));
                LightkeeperOwnership.Bypass = true;
                bool took = false;
                // With Bypass set, the owner is reset each frame; took records whether this
                // machine had become the owner in any frame before the reset.
                for (float waited = 0f; waited < 20f && MinFuel(fires) < 0.5f; waited += Time.unscaledDeltaTime)
                {
                    if (zdo.GetOwner() == us)
                    {
                        took = true;
                    }
                    zdo.SetOwner(other);
                    s_inUse.SetValue(container, false);
                    yield return null;
                }
                // The last frame's owner is checked too, since the loop may have ended on the same
                // frame a claim happened.
                took = took || zdo.GetOwner() == us;
                float bypassedMin = MinFuel(fires);
                // Bypass is cleared before the checks, so 5e and the cleanup run with the fixed
                // behaviour.
                LightkeeperOwnership.Bypass = false;
                check("lkopen: 5d keeper owned by another machine: this machine does not claim it and does not fuel (fixed)",
                    fixedMax < 0.01f, "fixed: max fuel " + fixedMax.ToString("0.##"));
                check("lkopen: 5d fail-first - bypassed, this machine takes the keeper from its owner and fuels the fires",
                    took && bypassedMin > 0.5f,
                    string.Concat(new object[] { "bypassed: took it ", took, ", ", FuelText(fires) }));
                Drain(fires);
                yield return null;

                // 5e: keeper with no owner
                check("lkopen: 5e precondition - every test fire at 0 fuel", MaxFuel(fires) < 0.01f, FuelText(fires));
                // With no owner, the keeper is expected to be claimed by this machine and to fuel
                // every fire within 40 s.
                zdo.SetOwner(0L);
                for (float waited = 0f; waited < 40f && MinFuel(fires) < 0.5f; waited += Time.unscaledDeltaTime)
                {
                    yield return null;
                }
                check("lkopen: 5e keeper with no owner: claimed by this machine and every fire fuelled",
                    MinFuel(fires) > 0.5f && zdo.GetOwner() == us,
                    FuelText(fires) + ", owner " + (zdo.GetOwner() == us ? "us" : zdo.GetOwner().ToString()));
            }
            finally
            {
                // Runs when Run finishes or leaves early by yield break, so state and spawned
                // objects do not outlive the test.
                LightkeeperOwnership.Bypass = false;
                SelvaVo.AutoTest.KeepInventory = false;
                // Each cleanup step has its own try, so one failing step does not stop the others.
                try
                {
                    if (InventoryGui.instance != null)
                    {
                        InventoryGui.instance.Hide();
                    }
                }
                catch (Exception)
                {
                }
                foreach (GameObject fire in fires)
                {
                    try
                    {
                        ZNetView fireView = fire != null ? fire.GetComponent<ZNetView>() : null;
                        if (fireView != null && fireView.IsValid())
                        {
                            // Ownership is claimed first so ZNetScene.Destroy removes the
                            // networked object as its owner; a fire without a valid view is
                            // destroyed only locally.
                            if (!fireView.IsOwner())
                            {
                                fireView.ClaimOwnership();
                            }
                            ZNetScene.instance.Destroy(fire);
                        }
                        else if (fire != null)
                        {
                            UnityEngine.Object.Destroy(fire);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                try
                {
                    if (keeper != null)
                    {
                        ZNetView keeperView = keeper.GetComponent<ZNetView>();
                        if (keeperView != null && keeperView.IsValid())
                        {
                            if (!keeperView.IsOwner())
                            {
                                keeperView.ClaimOwnership();
                            }
                            // The keeper is destroyed the same way as the fires, as owner through
                            // ZNetScene when its view is valid.
                            ZNetScene.instance.Destroy(keeper);
                        }
                        else
                        {
                            UnityEngine.Object.Destroy(keeper);
                        }
                    }
                }
                catch (Exception)
                {
                }
                try
                {
                    // Removes only the Wood above the starting count; for example 5 before and 6
                    // now removes 1.
                    int count = inventory.CountItems(woodName, -1, true);
                    if (addedWood || count > woodBefore)
                    {
                        inventory.RemoveItem(woodName, count - woodBefore, -1, true);
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
