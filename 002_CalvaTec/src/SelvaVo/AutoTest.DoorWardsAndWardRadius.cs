/*
 * Runs two in-game coroutine tests that spawn real pieces near the local player and check how
 * wards grant or refuse access. TestDoorWards counts the door and container prefabs that ask for a
 * ward and confirms the three door patch classes target Door alone. It then places a ward, whose
 * ZDO and Piece both carry a fixed creator id, next to a door and a chest: the door must open, the
 * chest must stay shut, and switching the ward off must let the chest open. TestWardRadius probes
 * PrivateArea.CheckAccess at set distances from a freshly built ward, sets the balance radius to 0
 * and back, and expects every radius to follow. Both tests add the same priority-0 Harmony postfix
 * on HaveLocalAccess, and their finally blocks undo it, remove spawned objects and restore player
 * modes, also on every early yield break.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SelvaVo
{
    internal static partial class AutoTest
    {
        /// <summary>
        /// A coroutine, so nothing runs until it is iterated. Each Check reports one result and the
        /// test goes on, while each Fail is followed by yield break, which ends the run but still
        /// runs the finally block.
        /// </summary>
        private static IEnumerator TestDoorWards()
        {
            Player me = Player.m_localPlayer;
            // Stays null until the patch step, so the finally block only unpatches once a patch
            // was made.
            Harmony harmony = null;
            if (me == null)
            {
                Fail("doorwards", "no local player (Player.m_localPlayer is null)");
                yield break;
            }
            if (ZNetScene.instance == null || InventoryGui.instance == null || ZoneSystem.instance == null)
            {
                Fail("doorwards", "null: " + (ZNetScene.instance == null ? "ZNetScene " : "") + (InventoryGui.instance == null ? "InventoryGui " : "") + (ZoneSystem.instance == null ? "ZoneSystem" : ""));
                yield break;
            }
            // God mode is saved before it is forced on, so the finally block can put the player's
            // own setting back.
            bool wasGod = me.InGodMode();
            var spawned = new List<GameObject>();
            try
            {
                me.SetGodMode(true);
                CamOff();
                int doorCount;
                List<string> doorChests;
                // Census returns the names of door prefabs that check a ward and fills the total
                // door count and the door prefabs that also carry a chest, all used only in the
                // census log and Check below.
                List<string> warded = CalvaTec.DoorWards.Census(ZNetScene.instance, out doorCount, out doorChests);
                Log("doorwards: " + warded.Count + " of " + doorCount + " door prefabs ask a ward: " + string.Join(", ", warded.ToArray()));

                int containers = 0;
                int wardedContainers = 0;
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    // Searches inactive children too, so a Container nested under a disabled child
                    // still counts. Null prefab entries are skipped.
                    Container container = prefab != null ? prefab.GetComponentInChildren<Container>(true) : null;
                    if (container == null) continue;
                    containers++;
                    // Containers are expected to keep their ward check; at least one ward-checked
                    // container must remain for the census to pass.
                    if (container.m_checkGuardStone) wardedContainers++;
                }

                bool doorOnly = true;
                // A patch class with no HarmonyPatch attribute leaves doorOnly true; any attribute
                // naming a declaring type other than Door sets it false for good.
                Type[] patchTypes = { typeof(CalvaTec.Door_GetHoverText_NoWard), typeof(CalvaTec.Door_Interact_NoWard), typeof(CalvaTec.Door_UseItem_NoWard) };
                foreach (Type patchType in patchTypes)
                {
                    foreach (object attr in patchType.GetCustomAttributes(typeof(HarmonyPatch), false))
                    {
                        if (((HarmonyPatch)attr).info.declaringType != typeof(Door)) doorOnly = false;
                    }
                }
                // Passes only when the door-ward setting is off, at least one warded door prefab
                // exists, every patch targets Door and at least one container is still
                // ward-checked.
                Check("doorwards census", CalvaTec.DoorWards.Off && warded.Count > 0 && doorOnly && wardedContainers > 0,
                    "[qol] ward_locks_doors " + (CalvaTec.DoorWards.Off ? "false" : "true") + "; " + warded.Count + " warded door prefabs opened; patches target Door only: " + doorOnly + "; " + containers + " container prefabs, " + wardedContainers + " of them still ward-checked (untouched); " + doorChests.Count + " door prefabs also carry a chest" + (doorChests.Count > 0 ? " (" + string.Join(", ", doorChests.ToArray()) + ")" : ""));

                GameObject wardPrefab = ZNetScene.instance.GetPrefab("guard_stone");
                GameObject doorPrefab = ZNetScene.instance.GetPrefab("wood_door");
                GameObject chestPrefab = ZNetScene.instance.GetPrefab("piece_chest_wood");
                if (wardPrefab == null || doorPrefab == null || chestPrefab == null)
                {
                    Fail("doorwards in a ward", "missing prefab guard_stone / wood_door / piece_chest_wood");
                    yield break;
                }

                Vector3 fwd = Fwd(me);
                // Cross of up with forward gives a horizontal vector at right angles to the
                // player's facing; normalizing keeps it at 1 m when forward tilts up or down.
                Vector3 side = Vector3.Cross(Vector3.up, fwd).normalized;
                // Layout on flat ground: ward 4 m to the side, door 3 m ahead, chest 2.5 m ahead
                // and 2 m to the side. That puts the door sqrt(16+9) = 5 m and the chest
                // sqrt(6.25+4) ≈ 3.2 m from the ward, both well inside its radius.
                Vector3 wardPos = me.transform.position + side * 4f;
                // Each point is dropped to the terrain height so the pieces stand on the ground
                // rather than at the player's height.
                wardPos.y = ZoneSystem.instance.GetGroundHeight(wardPos);
                Vector3 doorPos = me.transform.position + fwd * 3f;
                doorPos.y = ZoneSystem.instance.GetGroundHeight(doorPos);
                Vector3 chestPos = me.transform.position + fwd * 2.5f + side * 2f;
                chestPos.y = ZoneSystem.instance.GetGroundHeight(chestPos);

                // Lists which Harmony owners already patch HaveLocalAccess, postfixes first and
                // prefixes marked, purely for the log below.
                MethodInfo haveLocalAccess = AccessTools.Method(typeof(PrivateArea), "HaveLocalAccess");
                Patches patchInfo = haveLocalAccess != null ? Harmony.GetPatchInfo(haveLocalAccess) : null;
                var owners = new List<string>();
                if (patchInfo != null)
                {
                    foreach (Patch postfix in patchInfo.Postfixes) owners.Add(postfix.owner);
                }
                if (patchInfo != null)
                {
                    foreach (Patch prefix in patchInfo.Prefixes) owners.Add(prefix.owner + " (prefix)");
                }
                // The same id is used in TestWardRadius; each test's UnpatchAll on this id also
                // removes anything else registered under it.
                harmony = new Harmony("zalnenex.autotest.wardaccess");
                var vanilla = new HarmonyMethod(AccessTools.Method(typeof(AutoTest), "VanillaWardAccess"));
                vanilla.priority = 0;
                // Other mods' postfixes on HaveLocalAccess can grant access and hide the ward.
                // This postfix runs at priority 0, after them, so the game's own answer decides
                // this step. UnpatchAll(harmony.Id) in the finally block removes only this harmony id.
                harmony.Patch(haveLocalAccess, null, vanilla);
                Log("doorwards: PrivateArea.HaveLocalAccess already patched by [" + string.Join(", ", owners.ToArray()) + "] - the game's own answer is put back for this step");

                GameObject ward = UnityEngine.Object.Instantiate(wardPrefab, wardPos, Quaternion.identity);
                spawned.Add(ward);
                ZNetView wardView = ward.GetComponent<ZNetView>();
                // The creator id is written both to the ZDO and, by reflection, to the Piece's
                // m_creator field, so GetCreator in the log reads the same id the ward uses.
                wardView.GetZDO().Set(ZDOVars.s_creator, 7777777L);
                wardView.GetZDO().Set(ZDOVars.s_enabled, true);
                Piece wardPiece = ward.GetComponent<Piece>();
                FieldInfo creatorField = AccessTools.Field(typeof(Piece), "m_creator");
                if (wardPiece != null && creatorField != null) creatorField.SetValue(wardPiece, 7777777L);
                // LookRotation(-fwd) turns the door to face back toward the player.
                GameObject doorObj = UnityEngine.Object.Instantiate(doorPrefab, doorPos, Quaternion.LookRotation(-fwd));
                spawned.Add(doorObj);
                GameObject chestObj = UnityEngine.Object.Instantiate(chestPrefab, chestPos, Quaternion.identity);
                spawned.Add(chestObj);
                // The pieces are spawned before this yield, and the component lookups and access
                // checks below run only once it resumes.
                yield return Rt(2f);

                Door door = doorObj.GetComponentInChildren<Door>();
                Container chest = chestObj.GetComponentInChildren<Container>();
                // Both checks go through PrivateArea.CheckAccess without the flash or message
                // flags. Denial at both spots is the precondition for everything after.
                bool doorDenied = !PrivateArea.CheckAccess(door.transform.position, 0f, false, false);
                bool chestDenied = !PrivateArea.CheckAccess(chest.transform.position, 0f, false, false);
                PrivateArea area = ward.GetComponent<PrivateArea>();
                string wardInfo = "ward enabled " + wardView.GetZDO().GetBool(ZDOVars.s_enabled, false)
                    + ", radius " + (area != null ? N(area.m_radius, "0.#") : "?")
                    + " m, creator " + (wardPiece != null ? wardPiece.GetCreator().ToString() : "?")
                    + " (me " + me.GetPlayerID()
                    + "), door " + N(Utils.DistanceXZ(wardPos, door.transform.position), "0.0")
                    + " m and chest " + N(Utils.DistanceXZ(wardPos, chest.transform.position), "0.0")
                    + " m from it";
                Log("doorwards: before interacting - door denied by the ward " + doorDenied + ", chest denied " + chestDenied + "; " + wardInfo);
                // If the ward does not refuse the player, a door that opens or a chest that stays
                // shut would say nothing about the patches, so the test stops here.
                if (!doorDenied || !chestDenied)
                {
                    Fail("doorwards in a ward", "the test ward does not deny the local player at the door / chest (door " + doorDenied + ", chest " + chestDenied + "); " + wardInfo + " - the door / chest checks would prove nothing");
                    yield break;
                }

                // The ZNetView may sit on the Door's object or on the spawned root, so both are
                // tried.
                ZNetView doorView = door.GetComponent<ZNetView>() ?? doorObj.GetComponent<ZNetView>();
                // State is read from the ZDO, where 0 is expected before interacting and any other
                // value means the door moved.
                int stateBefore = doorView.GetZDO().GetInt(ZDOVars.s_state, 0);
                bool doorChecksWard = door.m_checkGuardStone;
                // Hover text is captured before Interact so the check can confirm the no-access
                // message was not shown.
                string hover = door.GetHoverText();
                door.Interact(me, false, false);
                yield return Rt(1f);

                int stateAfter = doorView.GetZDO().GetInt(ZDOVars.s_state, 0);
                // The door must be inside a denying ward, keep m_checkGuardStone true before and
                // after, change state from 0 to non-zero, and show no localized $piece_noaccess
                // text in its hover.
                Check("doorwards: a door in another player's ward opens",
                    doorDenied && doorChecksWard && stateBefore == 0 && stateAfter != 0 && door.m_checkGuardStone && !hover.Contains(Localization.instance.Localize("$piece_noaccess")),
                    "door in the ward " + doorDenied + ", its own ward check " + doorChecksWard + " (still " + door.m_checkGuardStone + " after), state " + stateBefore + " -> " + stateAfter + ", hover \"" + hover.Replace("\n", " | ") + "\"");

                bool chestOpened = false;
                // Closing the inventory first means any container seen open afterwards came from
                // this Interact call.
                InventoryGui.instance.Hide();
                chest.Interact(me, false, false);
                // Polls every frame for 0.6 s of unscaled time, so a slowed or paused time scale
                // does not shorten the wait, and records whether the GUI's current container ever
                // becomes this chest.
                for (float waited = 0f; waited < 0.6f; waited += Time.unscaledDeltaTime)
                {
                    if (F_invContainer.GetValue(InventoryGui.instance) as Container == chest) chestOpened = true;
                    yield return null;
                }
                InventoryGui.instance.Hide();
                // Passes when the chest is in the denying ward, still has its own ward check, and
                // never opened during the wait.
                Check("doorwards: a chest in the same ward is refused", chestDenied && chest.m_checkGuardStone && !chestOpened,
                    "chest in the ward " + chestDenied + ", its ward check " + chest.m_checkGuardStone + ", opened " + chestOpened);

                // Disabling the ward through its ZDO serves as the control: the same chest must
                // open once the ward is off.
                wardView.GetZDO().Set(ZDOVars.s_enabled, false);
                yield return Rt(0.5f);

                // Same 0.6 s polling as above, with the ward now disabled.
                bool chestOpenedNoWard = false;
                chest.Interact(me, false, false);
                for (float waited = 0f; waited < 0.6f; waited += Time.unscaledDeltaTime)
                {
                    if (F_invContainer.GetValue(InventoryGui.instance) as Container == chest) chestOpenedNoWard = true;
                    yield return null;
                }
                InventoryGui.instance.Hide();
                Check("doorwards control: with the ward off the chest opens", chestOpenedNoWard, "opened " + chestOpenedNoWard);
            }
            finally
            {
                // Each cleanup step sits in its own try where it can throw, so one failure does
                // not stop the later steps.
                try
                {
                    if (InventoryGui.instance != null) InventoryGui.instance.Hide();
                }
                catch (Exception) { }
                foreach (GameObject go in spawned)
                {
                    // Objects already destroyed show as null in Unity and are skipped.
                    if (go != null) Kill(go);
                }
                try
                {
                    if (harmony != null) harmony.UnpatchAll(harmony.Id);
                }
                catch (Exception) { }
                // The player may have died or been removed during the test; god mode is restored
                // only while Alive(me) holds.
                if (Alive(me)) me.SetGodMode(wasGod);
            }
        }

        /// <summary>
        /// Needs a ward radius above 0 in the balance in force; with 25 the probes at 1 m and 24 m
        /// must be refused and 26 m allowed.
        /// </summary>
        private static IEnumerator TestWardRadius()
        {
            Player me = Player.m_localPlayer;
            Harmony harmony = null;
            if (me == null)
            {
                Fail("wardradius", "no local player (Player.m_localPlayer is null)");
                yield break;
            }
            if (ZNetScene.instance == null || ZoneSystem.instance == null || PrireTo.Balance.Current == null)
            {
                Fail("wardradius", "null: " + (ZNetScene.instance == null ? "ZNetScene " : "") + (ZoneSystem.instance == null ? "ZoneSystem " : "") + (PrireTo.Balance.Current == null ? "Balance" : ""));
                yield break;
            }
            bool wasGod = me.InGodMode();
            // Ghost mode is saved alongside god mode, since both are forced on and restored in the
            // finally block.
            bool wasGhost = me.InGhostMode();
            // The configured radius is kept so it can be restored after the test sets it to 0.
            float setting = PrireTo.Balance.Current.WardRadius;
            GameObject ward = null;
            try
            {
                me.SetGodMode(true);
                me.SetGhostMode(true);
                CamOff();
                // A radius of 0 or less fails the test at once.
                if (setting <= 0f)
                {
                    Fail("wardradius", "[qol] ward_radius is " + N(setting, "0.##") + " in the balance in force - the test needs the 3.2.5 staged file (ward_radius = 25)");
                    yield break;
                }
                Log("wardradius: [qol] ward_radius " + N(setting, "0.##") + "; ward prefabs (own radius): " + string.Join(", ", CalvaTec.WardRadius.LastPrefabs.ToArray()));

                GameObject wardPrefab = ZNetScene.instance.GetPrefab("guard_stone");
                PrivateArea prefabArea = wardPrefab != null ? wardPrefab.GetComponent<PrivateArea>() : null;
                if (prefabArea == null)
                {
                    Fail("wardradius", "no guard_stone prefab with a PrivateArea");
                    yield break;
                }
                // Own returns the prefab's own radius, the value every radius must fall back to
                // when the setting is 0.
                float own = CalvaTec.WardRadius.Own("guard_stone");
                // Checks the prefab itself, not just placed wards: both PrivateArea.m_radius and
                // its area marker radius must be within 0.001 of 25.
                Check("wardradius: guard_stone prefab radius and marker = 25",
                    Mathf.Abs(prefabArea.m_radius - 25f) < 0.001f && prefabArea.m_areaMarker != null && Mathf.Abs(prefabArea.m_areaMarker.m_radius - 25f) < 0.001f,
                    "prefab m_radius " + N(prefabArea.m_radius, "0.##") + ", marker " + (prefabArea.m_areaMarker != null ? N(prefabArea.m_areaMarker.m_radius, "0.##") : "none") + " (the prefab's own radius " + N(own, "0.##") + ")");
                // Reading the flash effect is informational only; any exception is logged and the
                // test continues.
                try
                {
                    var flashes = new List<string>();
                    if (prefabArea.m_flashEffect != null && prefabArea.m_flashEffect.m_effectPrefabs != null)
                    {
                        foreach (EffectList.EffectData effect in prefabArea.m_flashEffect.m_effectPrefabs)
                        {
                            if (effect != null && effect.m_prefab != null)
                                flashes.Add(effect.m_prefab.name + " scale " + effect.m_prefab.transform.localScale.ToString("F2"));
                        }
                    }
                    Log("wardradius: flash effect prefabs (fixed, not sized by the code): " + string.Join(", ", flashes.ToArray()));
                }
                catch (Exception e)
                {
                    Log("wardradius: flash effect not readable: " + e.Message);
                }

                // m_allAreas is read as a static field by reflection and treated as an IList of
                // PrivateArea.
                FieldInfo allAreasField = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
                // Up to six hops away from existing wards. After the sixth hop the loop ends
                // without a fresh check, so the test may still run near a ward.
                for (int hop = 0; hop < 6; hop++)
                {
                    bool wardNear = false;
                    IList areas = allAreasField != null ? allAreasField.GetValue(null) as IList : null;
                    if (areas != null)
                    {
                        foreach (object item in areas)
                        {
                            PrivateArea other = item as PrivateArea;
                            // 60 m keeps the farthest probe clear: a foreign ward 60 m away with
                            // radius 25 is at least 60 - 31 = 29 m from the 31 m probe point.
                            if (other != null && Utils.DistanceXZ(other.transform.position, me.transform.position) < 60f) wardNear = true;
                        }
                    }
                    if (!wardNear) break;
                    Log("wardradius: a ward within 60 m - moving on");
                    // The nested enumerator is driven by hand and each step it yields is passed
                    // up, so the hop runs inside this coroutine.
                    IEnumerator move = Hop(150f);
                    while (move.MoveNext()) yield return move.Current;
                }

                MethodInfo haveLocalAccess = AccessTools.Method(typeof(PrivateArea), "HaveLocalAccess");
                harmony = new Harmony("zalnenex.autotest.wardaccess");
                var vanilla = new HarmonyMethod(AccessTools.Method(typeof(AutoTest), "VanillaWardAccess"));
                vanilla.priority = 0;
                // Same priority-0 postfix as in TestDoorWards, so other mods' access grants do not
                // mask the ward.
                harmony.Patch(haveLocalAccess, null, vanilla);

                Vector3 center = me.transform.position;
                center.y = ZoneSystem.instance.GetGroundHeight(center);
                ward = UnityEngine.Object.Instantiate(wardPrefab, center, Quaternion.identity);
                ZNetView wardView = ward.GetComponent<ZNetView>();
                wardView.GetZDO().Set(ZDOVars.s_creator, 7777777L);
                wardView.GetZDO().Set(ZDOVars.s_enabled, true);
                Piece wardPiece = ward.GetComponent<Piece>();
                FieldInfo creatorField = AccessTools.Field(typeof(Piece), "m_creator");
                if (wardPiece != null && creatorField != null) creatorField.SetValue(wardPiece, 7777777L);
                yield return Rt(2f);

                PrivateArea builtArea = ward.GetComponent<PrivateArea>();
                Vector3 fwd = Fwd(me);
                // Probe points lie along the player's facing: 24 m and 26 m straddle the 25 m
                // edge, and 31 m is used only when the setting is 0.
                Vector3 at24 = center + fwd * 24f;
                Vector3 at26 = center + fwd * 26f;
                Vector3 at31 = center + fwd * 31f;
                bool denied24 = !PrivateArea.CheckAccess(at24, 0f, false, false);
                bool allowed26 = PrivateArea.CheckAccess(at26, 0f, false, false);
                // Denial at 1 m proves the ward refuses this player at all; without it the 26 m
                // allowance would prove nothing.
                bool denied1 = !PrivateArea.CheckAccess(center + fwd * 1f, 0f, false, false);
                string wardInfo = "ward enabled " + wardView.GetZDO().GetBool(ZDOVars.s_enabled, false)
                    + ", creator " + (wardPiece != null ? wardPiece.GetCreator().ToString() : "?")
                    + " (me " + me.GetPlayerID() + ")";
                Check("wardradius: a built ward's radius and marker = 25",
                    builtArea != null && Mathf.Abs(builtArea.m_radius - 25f) < 0.001f && builtArea.m_areaMarker != null && Mathf.Abs(builtArea.m_areaMarker.m_radius - 25f) < 0.001f,
                    "instance m_radius " + (builtArea != null ? N(builtArea.m_radius, "0.##") : "?") + ", marker " + (builtArea != null && builtArea.m_areaMarker != null ? N(builtArea.m_areaMarker.m_radius, "0.##") : "none"));
                Check("wardradius: CheckAccess denies at 24 m, allows at 26 m", denied1 && denied24 && allowed26,
                    "1 m denied " + denied1 + " (the ward works for this player), 24 m denied " + denied24 + ", 26 m allowed " + allowed26 + "; " + wardInfo);

                // Setting 0 and calling ApplyAll should return the prefab, the built ward and its
                // marker to the own radius. The values are read before the setting is restored.
                PrireTo.Balance.Current.WardRadius = 0f;
                CalvaTec.WardRadius.ApplyAll();
                bool denied26Off = !PrivateArea.CheckAccess(at26, 0f, false, false);
                bool denied31Off = !PrivateArea.CheckAccess(at31, 0f, false, false);
                float builtOff = builtArea.m_radius;
                // -1 stands for a missing marker and cannot match own, so that case fails the
                // check.
                float markerOff = builtArea.m_areaMarker != null ? builtArea.m_areaMarker.m_radius : -1f;
                float prefabOff = prefabArea.m_radius;
                // The setting is restored before the Check, so a failed check does not leave the
                // radius at 0.
                PrireTo.Balance.Current.WardRadius = setting;
                CalvaTec.WardRadius.ApplyAll();
                bool allowed26Again = PrivateArea.CheckAccess(at26, 0f, false, false);
                // With the setting at 0, 26 m must be denied, and 31 m only when own exceeds 31.
                // For example, an own radius of 32 requires 31 m to be denied, while 28 needs only
                // 26 m. After restoring, the radius must read 25 again and 26 m must be allowed.
                Check("wardradius: built wards follow the setting (0 = own radius, then 25 again)",
                    Mathf.Abs(builtOff - own) < 0.001f && Mathf.Abs(markerOff - own) < 0.001f && Mathf.Abs(prefabOff - own) < 0.001f && denied26Off && (own <= 31f || denied31Off) && Mathf.Abs(builtArea.m_radius - 25f) < 0.001f && allowed26Again,
                    "setting 0: built ward " + N(builtOff, "0.##") + " (marker " + N(markerOff, "0.##") + ", prefab " + N(prefabOff, "0.##") + "; own " + N(own, "0.##") + "), 26 m denied " + denied26Off + ", 31 m denied " + denied31Off + "; setting 25 again: built ward " + N(builtArea.m_radius, "0.##") + ", 26 m allowed " + allowed26Again);
            }
            finally
            {
                try
                {
                    // Covers an exception between setting 0 and restoring it: the setting and
                    // ApplyAll are redone only when the value still differs.
                    if (PrireTo.Balance.Current != null && PrireTo.Balance.Current.WardRadius != setting)
                    {
                        PrireTo.Balance.Current.WardRadius = setting;
                        CalvaTec.WardRadius.ApplyAll();
                    }
                }
                catch (Exception) { }
                if (ward != null) Kill(ward);
                try
                {
                    if (harmony != null) harmony.UnpatchAll(harmony.Id);
                }
                catch (Exception) { }
                // Both modes are restored only while Alive(me) holds.
                if (Alive(me))
                {
                    me.SetGodMode(wasGod);
                    me.SetGhostMode(wasGhost);
                }
            }
        }
    }
}
