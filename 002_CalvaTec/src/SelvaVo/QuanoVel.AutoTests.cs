/*
 * Runs two in-game checks as enumerators that a caller steps through. Each MoveNext advances a
 * numbered state, puts a wait object in Current and returns true while more steps remain. The
 * hidden-piece check makes sure the local player has a hammer, turns on free placement and
 * rebuilds the available pieces list. It then checks that FishnetTrap and food_smelter are not
 * offered while fishnet_wall still is. The ward crater check hops the player away from nearby
 * wards and places an enabled guard_stone and a Troll, then calls the crater hooks of
 * CreatureTerrainDamage.AttackHooks by reflection and measures the ground. In both, Dispose runs
 * Cleanup only in states that changed the player, and Cleanup sets the state to -1 so later
 * Dispose calls do nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SelvaVo
{
    internal static partial class AutoTest
    {
        private sealed partial class HiddenCheckRun : System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
        {
            /// <summary>
            /// State 0 sets the check up, state 5 resumes after an equip attempt, and state 6
            /// resumes after the pieces list was rebuilt and runs the checks; any other state ends
            /// the run. The proceed flag hands control to the shared block below, which picks the
            /// next wait and state. A true return tells the caller to wait on Current and call
            /// again.
            /// </summary>
            bool System.Collections.IEnumerator.MoveNext()
            {
                // ok becomes true only when the body finishes without throwing; the finally block
                // reads it to decide whether to clean up.
                bool ok = false;
                bool more = false;
                try
                {
                    bool proceed = true;
                    switch (this.state)
                    {
                        case 0:
                            // The state is -1 during setup, so an early failure leaves Dispose
                            // with nothing to undo; nothing on the player has been changed yet at
                            // that point.
                            this.state = -1;
                            this.player = Player.m_localPlayer;
                            this.label = "hiddencheck";
                            if ((UnityEngine.Object) this.player == (UnityEngine.Object) null || (UnityEngine.Object) ObjectDB.instance == (UnityEngine.Object) null)
                            {
                                AutoTest.Fail(this.label, "no player / ObjectDB");
                                proceed = false;
                                break;
                            }
                            // These private member lookups can come back null. Every later use
                            // checks for null, so a missing member only skips that step instead of
                            // throwing.
                            this.noPlacementCostField = AccessTools.Field(typeof (Player), "m_noPlacementCost");
                            this.updateAvailablePieces = AccessTools.Method(typeof (Player), "UpdateAvailablePiecesList", (System.Type[]) null, (System.Type[]) null);
                            this.buildPiecesField = AccessTools.Field(typeof (Player), "m_buildPieces");
                            // The player's current no-placement-cost value is saved so Cleanup can
                            // put it back after the check forces it on; with the field missing it
                            // is saved as false.
                            this.wasNoPlacementCost = this.noPlacementCostField != (FieldInfo) null && (bool) this.noPlacementCostField.GetValue((object) this.player);
                            this.hammer = (ItemDrop.ItemData) null;
                            this.addedHammer = false;
                            // From state 1 on, Dispose runs Cleanup, so the saved flag and any
                            // added hammer are restored even if the run stops early.
                            this.state = 1;
                            // Takes the first inventory item whose shared name is "$item_hammer";
                            // later matches are ignored.
                            using (System.Collections.Generic.IEnumerator<ItemDrop.ItemData> enumerator = ((Humanoid) this.player).GetInventory().GetAllItems().GetEnumerator())
                            {
                                while (((System.Collections.IEnumerator) enumerator).MoveNext())
                                {
                                    ItemDrop.ItemData current = enumerator.Current;
                                    if (current != null && current.m_shared != null && current.m_shared.m_name == "$item_hammer")
                                    {
                                        this.hammer = current;
                                        break;
                                    }
                                }
                            }
                            if (this.hammer == null)
                            {
                                // A hammer is added only when none is found. addedHammer records that this
                                // run owns it, so Cleanup removes only an added hammer and never
                                // the player's own.
                                this.hammer = ((Humanoid) this.player).GetInventory().AddItem("Hammer", 1, 1, 0, 0L, "", false, false);
                                this.addedHammer = this.hammer != null;
                            }
                            // Reached when the search found no hammer and AddItem returned null
                            // too. State is already 1, so Dispose runs Cleanup, which writes back
                            // the unchanged flag and rebuilds the pieces list.
                            if (this.hammer == null)
                            {
                                AutoTest.Fail(this.label, "no hammer");
                                ((System.IDisposable) this).Dispose();
                                proceed = false;
                                break;
                            }
                            // equipTries counts equip attempts; the shared block allows three
                            // before moving on.
                            this.equipTries = 0;
                            break;
                        // Resumes after the one-second wait that followed EquipItem; the count
                        // goes up and the shared block tests the equip again.
                        case 5:
                            this.state = 1;
                            ++this.equipTries;
                            break;
                        case 6:
                            this.state = 1;
                            // Reads the player's current build table when that field exists,
                            // otherwise falls back to the hammer's own shared table.
                            this.table = this.buildPiecesField != (FieldInfo) null ? this.buildPiecesField.GetValue((object) this.player) as PieceTable : this.hammer.m_shared.m_buildPieces;
                            this.availablePiecesField = AccessTools.Field(typeof (PieceTable), "m_availablePieces");
                            // m_availablePieces is read as a list of lists, one inner list per
                            // category, each holding Piece objects. Entries of any other type are
                            // skipped by the as casts, and a null table or field leaves the list
                            // null.
                            this.availablePieces = (UnityEngine.Object) this.table != (UnityEngine.Object) null && this.availablePiecesField != (FieldInfo) null ? this.availablePiecesField.GetValue((object) this.table) as System.Collections.IList : (System.Collections.IList) null;
                            // A set of gameObject names, so a piece listed in more than one
                            // category counts once.
                            this.availableNames = new System.Collections.Generic.HashSet<string>();
                            if (this.availablePieces != null)
                            {
                                foreach (object category in (System.Collections.IEnumerable) this.availablePieces)
                                {
                                    System.Collections.IList list = category as System.Collections.IList;
                                    if (list != null)
                                    {
                                        foreach (object entry in (System.Collections.IEnumerable) list)
                                        {
                                            Piece piece = entry as Piece;
                                            if ((UnityEngine.Object) piece != (UnityEngine.Object) null)
                                                this.availableNames.Add(((UnityEngine.Object) ((Component) piece).gameObject).name);
                                        }
                                    }
                                }
                            }
                            // These flags only record whether each prefab is in the table at all;
                            // they go into the messages and decide no result.
                            this.tableHasFishnetTrap = false;
                            this.tableHasFoodSmelter = false;
                            this.tableHasFishnetWall = false;
                            if ((UnityEngine.Object) this.table != (UnityEngine.Object) null && this.table.m_pieces != null)
                            {
                                using (List<GameObject>.Enumerator enumerator = this.table.m_pieces.GetEnumerator())
                                {
                                    while (enumerator.MoveNext())
                                    {
                                        GameObject current = enumerator.Current;
                                        if (!((UnityEngine.Object) current == (UnityEngine.Object) null))
                                        {
                                            if (current.name == "FishnetTrap")
                                                this.tableHasFishnetTrap = true;
                                            if (current.name == "food_smelter")
                                                this.tableHasFoodSmelter = true;
                                            if (current.name == "fishnet_wall")
                                                this.tableHasFishnetWall = true;
                                        }
                                    }
                                }
                            }
                            // Count > 50 guards the "absent" checks, since an empty or unread list
                            // would otherwise pass just because nothing is in it. Example: 0 names
                            // found makes this false even though FishnetTrap is missing.
                            AutoTest.Check(this.label + ": FishnetTrap off the hammer", this.availableNames.Count > 50 && !this.availableNames.Contains("FishnetTrap"), string.Concat(new object[4]
                            {
                                (object) this.availableNames.Count,
                                (object) " pieces available; FishnetTrap available ",
                                (object) this.availableNames.Contains("FishnetTrap"),
                                (object) " (in the hammer's table "
                            }) + this.tableHasFishnetTrap + ", hidden by [hidden_pieces])");
                            AutoTest.Check(this.label + ": Food Smelter (food_smelter) off the hammer", this.availableNames.Count > 50 && !this.availableNames.Contains("food_smelter"), string.Concat(new object[3]
                            {
                                (object) "food_smelter available ",
                                (object) this.availableNames.Contains("food_smelter"),
                                (object) " (in the hammer's table "
                            }) + this.tableHasFoodSmelter + ", Odin's Architect [Food Smelter] Enabled = false)");
                            // Control check: fishnet_wall must still be offered, showing the list
                            // was read and only the named pieces are gone.
                            AutoTest.Check(this.label + ": fishnet_wall still on the hammer", this.availableNames.Contains("fishnet_wall"), "fishnet_wall available " + (object) this.availableNames.Contains("fishnet_wall") + " (in the table " + this.tableHasFishnetWall + ")");
                            // Cleanup runs directly here; with proceed false and state -1 this
                            // MoveNext returns false and the run is over.
                            this.Cleanup();
                            proceed = false;
                            break;
                        default:
                            proceed = false;
                            break;
                    }
                    // Shared step after setup or after an equip wait.
                    if (proceed)
                    {
                        // Equips while the hammer isn't equipped and fewer than three attempts
                        // were made, waiting a second after each. Example: if the equip never
                        // takes, attempts run with equipTries 0, 1 and 2, and at 3 the run goes on
                        // to the pieces step anyway.
                        if (this.equipTries < 3 && !((Humanoid) this.player).IsItemEquiped(this.hammer))
                        {
                            ((Humanoid) this.player).EquipItem(this.hammer, false);
                            this.current = (object) AutoTest.Rt(1f);
                            this.state = 5;
                        }
                        else
                        {
                            // Free placement is switched on before UpdateAvailablePiecesList is
                            // called, and half a second passes before state 6 reads the list.
                            if (this.noPlacementCostField != (FieldInfo) null)
                                this.noPlacementCostField.SetValue((object) this.player, (object) true);
                            if (this.updateAvailablePieces != (MethodInfo) null)
                                this.updateAvailablePieces.Invoke((object) this.player, (object[]) null);
                            this.current = (object) AutoTest.Rt(0.5f);
                            this.state = 6;
                        }
                        // more tells the caller that Current holds a wait object.
                        more = true;
                    }
                    ok = true;
                }
                finally
                {
                    // Any exception leaves ok false. Dispose then restores the player before the
                    // exception goes on.
                    if (!ok)
                        ((System.IDisposable) this).Dispose();
                }
                return more;
            }
            /// <summary>
            /// Returns the wait object set by the last MoveNext that returned true.
            /// </summary>
            object IEnumerator<object>.Current
            {
                [DebuggerHidden] get
                {
                    return this.current;
                }
            }
            /// <summary>
            /// A run can't be restarted; a new instance is needed.
            /// </summary>
            [DebuggerHidden]
            void System.Collections.IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }
            /// <summary>
            /// Only states 1, 5 and 6 come after the player was touched, so only they run Cleanup;
            /// states 0 and -1 skip it.
            /// </summary>
            void System.IDisposable.Dispose()
            {
                switch (this.state)
                {
                    case 1:
                    case 5:
                    case 6:
                        try
                        {
                        }
                        finally
                        {
                            this.Cleanup();
                        }
                        break;
                }
            }
            object System.Collections.IEnumerator.Current
            {
                [DebuggerHidden] get
                {
                    return this.current;
                }
            }
            /// <summary>
            /// The starting state is given by the caller; 0 runs the check from setup.
            /// </summary>
            [DebuggerHidden]
            public HiddenCheckRun(int initialState)
            {
                this.state = initialState;
            }
            /// <summary>
            /// Restores in two independent parts, each in its own try, so a failure in the flag
            /// restore doesn't stop hammer removal. Exceptions are swallowed because Cleanup runs
            /// from Dispose and from finally blocks.
            /// </summary>
            private void Cleanup()
            {
                // Set first so a Dispose called again, or from a finally, won't run Cleanup twice.
                this.state = -1;
                try
                {
                    if (this.noPlacementCostField != (FieldInfo) null)
                        this.noPlacementCostField.SetValue((object) this.player, (object) this.wasNoPlacementCost);
                    // Rebuilds the pieces list after the restore so the list matches the restored
                    // flag.
                    if (this.updateAvailablePieces != (MethodInfo) null)
                        this.updateAvailablePieces.Invoke((object) this.player, (object[]) null);
                }
                catch (Exception ex)
                {
                }
                try
                {
                    // Only a hammer this run added is removed, and only while the player is alive;
                    // it is unequipped first when equipped.
                    if (this.addedHammer && this.hammer != null && AutoTest.Alive(this.player))
                    {
                        if (((Humanoid) this.player).IsItemEquiped(this.hammer))
                            ((Humanoid) this.player).UnequipItem(this.hammer, false);
                        ((Humanoid) this.player).GetInventory().RemoveItem(this.hammer);
                    }
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Checks that the crater hooks ignore wards under the current settings. It looks at a spot
        /// 4 m from a freshly placed ward: InsideWard must say outside as set and inside with
        /// respect_wards forced on, and a Troll dig there must lower the ground.
        /// </summary>
        private sealed class WardCraterRun : System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
        {
            private object current;
            private int state;
            public Player player;
            public string testName;
            public System.Type hooksType;
            public System.Reflection.MethodInfo insideWard;
            public System.Reflection.MethodInfo digFor;
            public System.Reflection.MethodInfo nearProtectedBed;
            public System.Reflection.FieldInfo lastDig;
            /// <summary>
            /// The respect_wards text saved before the test, or "(no line)" when the setting was
            /// absent, so it can be put back the same way.
            /// </summary>
            public string respectWards;
            public bool wasGod;
            public bool wasGhost;
            /// <summary>
            /// Every object this run created; Cleanup kills each one still present.
            /// </summary>
            public System.Collections.Generic.List<UnityEngine.GameObject> spawned;
            public System.Reflection.FieldInfo allAreas;
            /// <summary>
            /// Completed hops; the search loop stops after six.
            /// </summary>
            public int hops;
            public bool wardNear;
            public System.Collections.IList areas;
            /// <summary>
            /// The running inner enumerator from AutoTest.Hop, whose waits are passed through as
            /// this run's own.
            /// </summary>
            public System.Collections.IEnumerator hop;
            public Vector3 forward;
            public Vector3 side;
            public Vector3 wardPos;
            public GameObject ward;
            public ZNetView wardView;
            public Vector3 trollPos;
            public GameObject troll;
            public Character trollCharacter;
            public Vector3 spot;
            public float heightBefore;
            public bool insideNow;
            public bool insideWithRespect;
            public bool bedNear;
            public float heightAfter;
            /// <summary>
            /// State 0 sets up; state 4 resumes a hop in progress; state 5, after the spawn wait,
            /// runs the ward checks and starts the dig; state 6, after the dig wait, measures the
            /// ground. The search flag sends states 0 and 4 to the shared hop-and-spawn block, and
            /// resumeHop skips the nearby-ward test so the same hop continues.
            /// </summary>
            bool System.Collections.IEnumerator.MoveNext()
            {
                bool ok = false;
                PrivateArea privateArea;
                bool more = false;
                try
                {
                    bool search = false;
                    bool resumeHop = false;
                    switch (this.state)
                    {
                        case 0:
                            // The state is -1 during setup, so early failures leave Dispose with
                            // nothing to undo.
                            this.state = -1;
                            this.player = Player.m_localPlayer;
                            this.testName = "wardcrater";
                            if ((UnityEngine.Object) this.player == (UnityEngine.Object) null || (UnityEngine.Object) ZNetScene.instance == (UnityEngine.Object) null || (UnityEngine.Object) ZoneSystem.instance == (UnityEngine.Object) null)
                            {
                                AutoTest.Fail(this.testName, "no player / ZNetScene / ZoneSystem");
                                break;
                            }
                            this.hooksType = AccessTools.TypeByName("CreatureTerrainDamage.AttackHooks");
                            this.insideWard = this.hooksType != (Type) null ? AccessTools.Method(this.hooksType, "InsideWard", (System.Type[]) null, (System.Type[]) null) : (MethodInfo) null;
                            this.digFor = this.hooksType != (Type) null ? AccessTools.Method(this.hooksType, "DigFor", (System.Type[]) null, (System.Type[]) null) : (MethodInfo) null;
                            this.nearProtectedBed = this.hooksType != (Type) null ? AccessTools.Method(this.hooksType, "NearProtectedBed", (System.Type[]) null, (System.Type[]) null) : (MethodInfo) null;
                            this.lastDig = this.hooksType != (Type) null ? AccessTools.Field(this.hooksType, "_lastDig") : (FieldInfo) null;
                            // NearProtectedBed is optional and counts as false when missing; the
                            // other three members are required.
                            if (this.insideWard == (MethodInfo) null || this.digFor == (MethodInfo) null || this.lastDig == (FieldInfo) null)
                            {
                                AutoTest.Fail(this.testName, "CreatureTerrainDamage.AttackHooks InsideWard / DigFor / _lastDig not found");
                                break;
                            }
                            // "(no line)" marks that the setting did not exist, so state 5 removes
                            // it again instead of writing a value back.
                            if (!PrireTo.Balance.Current.CraterSettings.TryGetValue("respect_wards", out this.respectWards))
                                this.respectWards = "(no line)";
                            this.wasGod = this.player.InGodMode();
                            this.wasGhost = this.player.InGhostMode();
                            this.spawned = new System.Collections.Generic.List<UnityEngine.GameObject>();
                            // State 1 is set before god and ghost mode go on, so any stop from
                            // here runs Cleanup, which puts both back.
                            this.state = 1;
                            this.player.SetGodMode(true);
                            this.player.SetGhostMode(true);
                            this.allAreas = AccessTools.Field(typeof (PrivateArea), "m_allAreas");
                            this.hops = 0;
                            search = true;
                            break;
                        case 4:
                            // Resuming after a hop wait: resumeHop makes the loop call MoveNext on
                            // the same hop instead of starting a new one.
                            this.state = 1;
                            search = true;
                            resumeHop = true;
                            break;
                        case 5:
                            this.state = 1;
                            this.trollCharacter = this.troll.GetComponent<Character>();
                            // The spot lies 4 m along forward from the ward, one metre past the
                            // Troll, which stands 3 m out.
                            this.spot = this.wardPos + this.forward * 4f;
                            // Without a terrain height the dig can't be measured; state is 1, so
                            // Dispose runs Cleanup and the run ends.
                            if (!Heightmap.GetHeight(this.spot, out this.heightBefore))
                            {
                                AutoTest.Fail(this.testName, "no ground at the test spot");
                                ((System.IDisposable) this).Dispose();
                                break;
                            }
                            this.spot.y = this.heightBefore;
                            // The first call uses the settings as they are, with radius 2. The
                            // second, with respect_wards forced to "true", is the control showing
                            // the ward is seen when respected.
                            this.insideNow = (bool) this.insideWard.Invoke((object) null, new object[2]
                            {
                                (object) this.spot,
                                (object) 2f
                            });
                            PrireTo.Balance.Current.CraterSettings["respect_wards"] = "true";
                            this.insideWithRespect = (bool) this.insideWard.Invoke((object) null, new object[2]
                            {
                                (object) this.spot,
                                (object) 2f
                            });
                            // Restores respect_wards exactly: removed when it was absent,
                            // otherwise set back to the saved text.
                            if (this.respectWards == "(no line)")
                                PrireTo.Balance.Current.CraterSettings.Remove("respect_wards");
                            else
                                PrireTo.Balance.Current.CraterSettings["respect_wards"] = this.respectWards;
                            this.bedNear = this.nearProtectedBed != (MethodInfo) null && (bool) this.nearProtectedBed.Invoke((object) null, new object[2]
                            {
                                (object) this.spot,
                                (object) 2f
                            });
                            // Passes only when the saved value is exactly "false", the current
                            // call says outside, the control says inside and no protected bed is
                            // near. Example: a saved value of "False" or "(no line)" fails even
                            // when InsideWard returns false.
                            AutoTest.Check(this.testName + ": the crater code no longer stops at a ward", this.respectWards == "false" && !this.insideNow && this.insideWithRespect && !this.bedNear, string.Concat(new object[9]
                            {
                                (object) "[craters] respect_wards = ",
                                (object) this.respectWards,
                                (object) "; InsideWard at a spot ",
                                (object) AutoTest.N((float) Utils.DistanceXZ(this.wardPos, this.spot), "0.0"),
                                (object) " m from an enabled ward of id 7777777: ",
                                (object) this.insideNow,
                                (object) " (with respect_wards = true it would be ",
                                (object) this.insideWithRespect,
                                (object) " - the control); protected bed near "
                            }) + (object) this.bedNear);
                            this.lastDig.SetValue((object) null, (object) -999f);
                            // DigFor is invoked as a static method with the Troll's Character,
                            // true, the spot and a tag; its effect is judged only by the ground
                            // height after the 1.5 s wait.
                            this.digFor.Invoke((object) null, new object[4]
                            {
                                (object) this.trollCharacter,
                                (object) true,
                                (object) this.spot,
                                (object) "autotest"
                            });
                            this.current = (object) AutoTest.Rt(1.5f);
                            this.state = 6;
                            more = true;
                            break;
                        case 6:
                            this.state = 1;
                            Heightmap.GetHeight(this.spot, out this.heightAfter);
                            // Passes when the ground dropped by more than 0.05 m. Example: 31.200
                            // before and 31.120 after is 0.080 m down and passes; a 0.030 m drop
                            // fails.
                            AutoTest.Check(this.testName + ": a Troll crater inside the ward digs", this.heightBefore - this.heightAfter > 0.05f, "ground at the spot " + AutoTest.N(this.heightBefore, "0.000") + " -> " + AutoTest.N(this.heightAfter, "0.000") + " m (" + AutoTest.N(this.heightBefore - this.heightAfter, "0.000") + " m down)");
                            this.Cleanup();
                            break;
                    }
                    // Shared search-and-spawn block, entered from setup and from each hop resume.
                    if (search)
                    {
                        bool yielded = false;
                        // Each pass first looks for a ward within 60 m (XZ) of the player. When
                        // one is near, it starts Hop(150f) and passes its waits up through state
                        // 4; a finished hop counts one and the test repeats. The loop ends when no
                        // ward is near or after six hops, and spawning goes ahead in both cases.
                        while (!yielded)
                        {
                            if (!resumeHop)
                            {
                                if (this.hops >= 6)
                                    break;
                                this.wardNear = false;
                                // m_allAreas is read as a static list; a missing field or value
                                // counts as no ward near.
                                this.areas = this.allAreas != (FieldInfo) null ? this.allAreas.GetValue((object) null) as System.Collections.IList : (System.Collections.IList) null;
                                if (this.areas != null)
                                {
                                    foreach (object obj in (System.Collections.IEnumerable) this.areas)
                                    {
                                        privateArea = obj as PrivateArea;
                                        if ((UnityEngine.Object) privateArea != (UnityEngine.Object) null && Utils.DistanceXZ(((Component) privateArea).transform.position, ((Component) this.player).transform.position) < 60f)
                                            this.wardNear = true;
                                    }
                                }
                                if (!this.wardNear)
                                    break;
                                this.hop = AutoTest.Hop(150f);
                            }
                            resumeHop = false;
                            if (this.hop.MoveNext())
                            {
                                this.current = this.hop.Current;
                                this.state = 4;
                                yielded = true;
                            }
                            else
                                ++this.hops;
                        }
                        if (yielded)
                        {
                            more = true;
                        }
                        else
                        {
                            // The ward goes 6 m to the player's side, along the cross of up and
                            // forward, at ground height, so it is off the player's forward line.
                            this.forward = AutoTest.Fwd(this.player);
                            this.side = Vector3.Cross(Vector3.up, this.forward).normalized;
                            this.wardPos = ((Component) this.player).transform.position + this.side * 6f;
                            this.wardPos.y = ZoneSystem.instance.GetGroundHeight(this.wardPos);
                            this.ward = AutoTest.SpawnAt("guard_stone", this.wardPos);
                            if ((UnityEngine.Object) this.ward == (UnityEngine.Object) null)
                            {
                                AutoTest.Fail(this.testName, "no guard_stone");
                                ((System.IDisposable) this).Dispose();
                            }
                            else
                            {
                                this.spawned.Add(this.ward);
                                this.wardView = this.ward.GetComponent<ZNetView>();
                                // Creator 7777777 and the enabled flag are written to the ward's
                                // ZDO; the check message quotes the same id.
                                this.wardView.GetZDO().Set(ZDOVars.s_creator, 7777777L);
                                this.wardView.GetZDO().Set(ZDOVars.s_enabled, true);
                                this.trollPos = this.wardPos + this.forward * 3f;
                                // The Troll stands 3 m forward of the ward, half a metre above
                                // ground height.
                                this.trollPos.y = ZoneSystem.instance.GetGroundHeight(this.trollPos) + 0.5f;
                                this.troll = AutoTest.SpawnAt("Troll", this.trollPos);
                                if ((UnityEngine.Object) this.troll == (UnityEngine.Object) null)
                                {
                                    AutoTest.Fail(this.testName, "no Troll");
                                    ((System.IDisposable) this).Dispose();
                                }
                                else
                                {
                                    this.spawned.Add(this.troll);
                                    AutoTest.FreezeAi(this.troll);
                                    // Waits two seconds before state 5 reads the Troll's Character
                                    // and runs the ward checks.
                                    this.current = (object) AutoTest.Rt(2f);
                                    this.state = 5;
                                    more = true;
                                }
                            }
                        }
                    }
                    ok = true;
                }
                finally
                {
                    // Any exception leaves ok false, so Dispose runs Cleanup before the exception
                    // goes on.
                    if (!ok)
                        ((System.IDisposable) this).Dispose();
                }
                return more;
            }
            object IEnumerator<object>.Current
            {
                [DebuggerHidden] get
                {
                    return this.current;
                }
            }
            [DebuggerHidden]
            void System.Collections.IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }
            /// <summary>
            /// States 1, 4, 5 and 6 come after god and ghost mode were set, so they run Cleanup; -1
            /// and 0 skip it.
            /// </summary>
            void System.IDisposable.Dispose()
            {
                switch (this.state)
                {
                    case 1:
                    case 4:
                    case 5:
                    case 6:
                        try
                        {
                        }
                        finally
                        {
                            this.Cleanup();
                        }
                        break;
                }
            }
            object System.Collections.IEnumerator.Current
            {
                [DebuggerHidden] get
                {
                    return this.current;
                }
            }
            [DebuggerHidden]
            public WardCraterRun(int initialState)
            {
                this.state = initialState;
            }
            /// <summary>
            /// Kills every spawned object still present and, only while the player is alive,
            /// restores god and ghost mode; respect_wards is restored in state 5, not here.
            /// </summary>
            private void Cleanup()
            {
                // Set first so a later Dispose does nothing.
                this.state = -1;
                using (List<GameObject>.Enumerator enumerator = this.spawned.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        GameObject item = enumerator.Current;
                        if ((UnityEngine.Object) item != (UnityEngine.Object) null)
                            AutoTest.Kill(item);
                    }
                }
                if (!AutoTest.Alive(this.player))
                    return;
                this.player.SetGodMode(this.wasGod);
                this.player.SetGhostMode(this.wasGhost);
            }
        }
    }
}
