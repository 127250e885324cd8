/*
 * Runs an in-game check of the 6 m ladder as one Unity coroutine, in numbered stages. It checks
 * registration, build-menu order, cost, model geometry, snap points and climb target. It then
 * places the ladder with the hammer and climbs rigs built next to a 4 m control. Most stages flip
 * one of the `CalvaTec.LadderSix` bypass flags to show that the check fails without the feature.
 * The player's modes, health, position, inventory, camera and weather are saved before the `try`
 * and restored in the `finally`, so a run that stops part way still cleans up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using PrireTo;

namespace SelvaVo
{
    internal static partial class AutoTest
    {
        /// <summary>
        /// Each stage logs its result through `Check`, `Skip` or `Fail` and then moves on; only the
        /// first two registration checks end the run. Waits are yielded as `Rt(seconds)` so physics
        /// and the game react between steps.
        /// </summary>
        static IEnumerator Ladder6Test()
        {
                // `S` is the prefix for every `Skip` and `Fail` label, so those results group
                // under one test name.
                string S = "ladder6test";
                // Declared before the `try` so the `finally` can still put back the weather
                // override even if stage 7 never finishes.
                string savedEnv = "";
                bool usingEnv = false;
                Player pl0 = Player.m_localPlayer;
                // The test spawns objects, reads terrain and drives the local player, so it needs
                // a loaded world and an existing local player.
                if (pl0 == null || ZNetScene.instance == null || ObjectDB.instance == null || ZoneSystem.instance == null) { Fail(S, "needs a world with a player"); yield break; }
                GameObject tpl = ZNetScene.instance.GetPrefab("ladder_wood_4m_bal");
                GameObject dh = ZNetScene.instance.GetPrefab("ladder_wood_6m_dh");
                // `Check` returns its verdict. The two registration checks end the coroutine when
                // they fail, because everything after them dereferences `tpl`, `dh`, `p6` and
                // `l6`.
                if (!Check("ladder6test: the template ladder_wood_4m_bal (Balrond Furniture Reborn) is registered",
                    tpl != null, tpl != null ? "found" : "MISSING - template missing / registered after us (LadderSix.TemplateMissing = " + CalvaTec.LadderSix.TemplateMissing + ")"))
                    yield break;
                Piece p4 = tpl.GetComponent<Piece>();
                Piece p6 = dh != null ? dh.GetComponent<Piece>() : null;
                Ladder l4 = tpl.GetComponent<Ladder>();
                Ladder l6 = dh != null ? dh.GetComponent<Ladder>() : null;
                // Looking the prefab up again by `GetStableHashCode()` proves it is stored under
                // its hash as well as its name. Piece and Ladder components are required because
                // later stages read their fields without null checks.
                if (!Check("ladder6test: ladder_wood_6m_dh is registered by name and by hash, with a Piece and a Ladder",
                    dh != null && ZNetScene.instance.GetPrefab(("ladder_wood_6m_dh").GetStableHashCode()) == dh && p6 != null && l6 != null,
                    dh != null ? "hash " + (ZNetScene.instance.GetPrefab(("ladder_wood_6m_dh").GetStableHashCode()) == dh) + ", Piece " + (p6 != null) + ", Ladder " + (l6 != null) : "not registered"))
                    yield break;

                // The template's cost text and climb-target position are taken now so the last
                // climbing check can prove they did not change after everything the test did.
                string tcost = CostText(p4 != null ? p4.m_resources : null);
                // The target is stored in the template's local space, so the later comparison does
                // not depend on where the template sits. It falls back to zero when the Ladder or
                // its target is missing.
                Vector3 tTarget = l4 != null && l4.m_targetPos != null ? tpl.transform.InverseTransformPoint(l4.m_targetPos.position) : Vector3.zero;
                Log("INFO ladder6test: 4 m cost " + tcost + ", health " + (tpl.GetComponent<WearNTear>() != null ? N(tpl.GetComponent<WearNTear>().m_health, "0") : "?") +
                    "; 6 m cost " + CostText(p6.m_resources) + ", health " + (dh.GetComponent<WearNTear>() != null ? N(dh.GetComponent<WearNTear>().m_health, "0") : "?") +
                    ", name '" + p6.m_name + "', v2 mesh " + (!CalvaTec.LadderSix.Fallback));

                // Created before the `try` so the `finally` can undo them. `extras` holds every
                // spawned object, `spent` the items granted by `Ensure`, and `held` the items
                // stashed away from the inventory.
                List<GameObject> extras = new List<GameObject>();
                Dictionary<string, int> spent = new Dictionary<string, int>();
                List<ItemDrop.ItemData> held = new List<ItemDrop.ItemData>();
                List<string> names = new List<string>();
                Vector3 homePos = pl0.transform.position;
                Quaternion homeRot = pl0.transform.rotation;
                // `m_noPlacementCost` is read and written through reflection. `wasNoCost` is false
                // when the field cannot be found, and the restore in the `finally` is skipped in
                // that case.
                FieldInfo nopcField = AccessTools.Field(typeof(Player), "m_noPlacementCost");
                bool wasNoCost = nopcField != null && (bool)nopcField.GetValue(pl0);
                bool wasGod = pl0.InGodMode();
                bool wasGhost = pl0.InGhostMode();
                float wasHealth = pl0.GetHealth();
                ItemDrop.ItemData tool = null;
                try
                {
                // 1. the build menu shows the 6 m right after the 4 m, same category
                PieceTable tabStation = CalvaTec.LadderSix.TableOf(tpl);
                // The menu is rebuilt twice. First it is rebuilt with the bypass on, which should
                // leave the 6 m off the 4 m's table (`leaks` true). Then it is rebuilt with the
                // bypass off, so the rest of the test sees the normal menu. `leaks` is also true
                // when the 4 m is on no table.
                CalvaTec.LadderSix.Bypass = true; CalvaTec.LadderSix.SyncHammer(); bool leaks = tabStation == null || !tabStation.m_pieces.Contains(dh); CalvaTec.LadderSix.Bypass = false; CalvaTec.LadderSix.SyncHammer();
                if (CalvaTec.LadderSix.Enabled) {
                    // Placement right after the 4 m means the index of the 6 m is exactly the 4 m
                    // index plus one. For example, a 4 m at 12 needs the 6 m at 13.
                    Check("ladder6test: on the build menu right after the 4 m, same category (and off it with the fix bypassed: fail-first)",
                        tabStation != null && tabStation.m_pieces.IndexOf(dh) == tabStation.m_pieces.IndexOf(tpl) + 1 && ArchTab.CategoryOk(p6, p4) && leaks,
                        tabStation == null ? "the 4 m is on no build table" : "4 m at " + tabStation.m_pieces.IndexOf(tpl) + ", 6 m at " + tabStation.m_pieces.IndexOf(dh) + ", category " + p6.m_category + " / " + p4.m_category + ", off when bypassed " + leaks);
                } else Skip(S + ": build menu", "[pieces] ladder_6m is false in this balance file - not on the menu by design");

                // 2. cost: the balance file's [cost] line, or the 4 m's x1.75 rounded up; recoverable
                {
                    // When the balance file has a `[cost]` line for the 6 m, only the refund flags
                    // and item order are compared. Without one, each amount must also equal the 4
                    // m amount times 1.75, rounded up.
                    bool inCfg = Balance.Current != null && Balance.Current.Costs.ContainsKey("ladder_wood_6m_dh");
                    // Both lists must be non-empty and the same length, because they are compared
                    // line by line by index.
                    bool matches = p4.m_resources != null && p4.m_resources.Length > 0 && p6.m_resources != null && p6.m_resources.Length == p4.m_resources.Length;
                    if (matches) for (int i = 0; i < p4.m_resources.Length; i++) {
                        Piece.Requirement a = p4.m_resources[i], b = p6.m_resources[i];
                        // Worked example of the rounding: 4 × 1.75 = 7.0 gives 7, and 3 × 1.75 =
                        // 5.25 gives 6. A missing `m_recover` on any 6 m line also fails, since
                        // every line must be refunded.
                        if (a == null || b == null || a.m_resItem != b.m_resItem || !b.m_recover || (!inCfg && b.m_amount != Mathf.CeilToInt(a.m_amount * 1.75f))) matches = false;
                    }
                    // This pins the common default exactly: a 4 m costing only `Wood 4` must
                    // produce a 6 m costing only `Wood 7`.
                    if (!inCfg && tcost == "Wood 4") matches &= CostText(p6.m_resources) == "Wood 7";
                    // With a `[cost]` line, any non-empty 6 m cost passes even if the per-line
                    // comparison failed, because the file can set items the 4 m does not use.
                    Check("ladder6test: cost - " + (inCfg ? "the [cost] line" : "the 4 m's x1.75 rounded up (Wood 4 -> Wood 7, Tomas 2026-10-16)") + ", every line refunded",
                        matches || (inCfg && p6.m_resources != null && p6.m_resources.Length > 0), "4 m " + CostText(p4.m_resources) + " -> 6 m " + CostText(p6.m_resources));
                }

                // 3. three copies side by side: the 4 m, the 6 m and the 2.0.1 stretch
                Vector3 fwd = Fwd(pl0);
                // With `fwd` flat, `Cross(up, fwd)` is the player's right in Unity's left-handed
                // axes; for `fwd` = (0,0,1) it gives (1,0,0). The three copies sit 10 m ahead, at
                // 3 m left, centre and 3 m right.
                Vector3 right = Vector3.Cross(Vector3.up, fwd);
                Vector3 s4 = homePos + fwd * 10f - right * 3f, s6 = homePos + fwd * 10f, s2 = homePos + fwd * 10f + right * 3f;
                // Each spawn point is dropped onto the ground height at its own x/z, so uneven
                // terrain does not leave a copy floating or buried.
                s4.y = ZoneSystem.instance.GetGroundHeight(s4); s6.y = ZoneSystem.instance.GetGroundHeight(s6); s2.y = ZoneSystem.instance.GetGroundHeight(s2);
                GameObject rig4 = UnityEngine.Object.Instantiate(tpl, s4, Quaternion.identity); extras.Add(rig4); CsArmour(rig4);
                GameObject rig6 = UnityEngine.Object.Instantiate(dh, s6, Quaternion.identity); extras.Add(rig6); CsArmour(rig6);
                GameObject rigV2 = LdMake201(tpl, s2, extras);

                // 4. the model: 8 rungs, the same pitches and spans as the 4 m; the 2.0.1 fallback's stretch has neither
                yield return null;
                // After the one-frame wait, `SyncTransforms` pushes the new transforms into
                // physics before rung heights and collider bounds are measured.
                Physics.SyncTransforms();
                List<float> ys4 = LdRungs(rig4), ys6 = LdRungs(rig6), ys2 = LdRungs(rigV2);
                List<float> pit4 = new List<float>(), pit6 = new List<float>();
                // Pitches are the gaps between consecutive rung heights. With n rungs there are n
                // − 1 pitches, and the list is empty for fewer than two rungs.
                for (int i = 0; i + 1 < ys4.Count; i++) pit4.Add(ys4[i + 1] - ys4[i]);
                for (int i = 0; i + 1 < ys6.Count; i++) pit6.Add(ys6[i + 1] - ys6[i]);
                // The check passes only if the 6 m passes the pitch rule and both the 4 m and the
                // 2.0.1 stretch fail it. That proves the rule can tell the shapes apart.
                Check("ladder6test: rungs - 8, rungs 0-4 at the 4 m's heights, every pitch = the 4 m's pitch sequence within 1 cm (the 4 m and the 2.0.1 stretch fail it: the check bites)",
                    LdPitchOk(ys6, ys4) && !LdPitchOk(ys2, ys4) && !LdPitchOk(ys4, ys4), "6 m " + LdList(ys6) + " pitches " + LdList(pit6) + "; 4 m " + LdList(ys4) + " pitches " + LdList(pit4) + "; 2.0.1 " + LdList(ys2));
                float r6lo, r6hi, c6lo, c6hi, r4lo, r4hi, r2lo, r2hi, c2lo, c2hi;
                // The false and true flags select renderer or collider spans (the first and second
                // `LdSpan` calls on `rig6`). Both come back as low and high heights relative to
                // the root.
                LdSpan(rig6, false, out r6lo, out r6hi); LdSpan(rig6, true, out c6lo, out c6hi);
                LdSpan(rig4, false, out r4lo, out r4hi); LdSpan(rigV2, false, out r2lo, out r2hi); LdSpan(rigV2, true, out c2lo, out c2hi);
                // A top passes at 5.90–6.05, with the foot within 0.02 of −1.084 and a collider
                // top at least 0.8 above the 5.10 upper floor. Example: a collider top at 5.95 is
                // 0.85 above the floor and passes.
                Func<float, float, float, bool> six = (lo, hi, chi) => hi >= 5.9f && hi <= 6.05f && Math.Abs(lo + 1.084f) <= 0.02f && chi >= 5.9f && chi <= 6.05f && chi - 5.1f >= 0.8f;
                // The 4 m is tested with its renderer top standing in for its collider top.
                Check("ladder6test: top - renderer and collider tops 5.90-6.05 above the root, >= 0.8 m above the upper walking surface (5.10), foot -1.084 (the 2.0.1 stretch and the 4 m fail it)",
                    six(r6lo, r6hi, c6hi) && !six(r2lo, r2hi, c2hi) && !six(r4lo, r4hi, r4hi), "6 m renderer " + N(r6lo,"0.000") + " .. " + N(r6hi,"0.000") + ", collider top " + N(c6hi,"0.000") + " (" + N(c6hi - 5.1f, "0.00") + " m above the floor); 2.0.1 " + N(r2lo,"0.000") + " .. " + N(r2hi,"0.000") + "; 4 m " + N(r4lo,"0.000") + " .. " + N(r4hi,"0.000"));
                // the Worn copy: same mesh, colliders on the renderer's mesh
                Mesh mesh6 = null; bool oneMesh = true;
                // `mesh6` takes the first filter's shared mesh. `oneMesh` turns false as soon as
                // any other filter, inactive ones included, uses a different mesh.
                foreach (MeshFilter mf in rig6.GetComponentsInChildren<MeshFilter>(true)) { if (mesh6 == null) mesh6 = mf.sharedMesh; else if (mf.sharedMesh != mesh6) oneMesh = false; }
                // `col6` is overwritten by each enabled MeshCollider in turn, so the last enabled
                // one found decides the result.
                bool col6 = false; foreach (MeshCollider mc in rig6.GetComponentsInChildren<MeshCollider>()) if (mc.enabled) col6 = mc.sharedMesh == mesh6 && mc.convex;
                Check("ladder6test: the Worn copy has the same mesh; the collider is the renderer's mesh, convex",
                    mesh6 != null && oneMesh && col6, "mesh " + (mesh6 != null ? mesh6.name + " (" + mesh6.vertexCount + " vertices)" : "none") + ", all the same " + oneMesh + ", collider " + col6);
                // snap points
                List<Vector3> snap6 = LdSnaps(rig6), snap4 = LdSnaps(rig4), snapV2 = LdSnaps(rigV2);
                // The 4 m is checked against a top row at 3 and must pass. The stretch is checked
                // against 5 and must fail, which shows the 6 m moved its top snaps rather than
                // keeping the template's.
                Check("ladder6test: snap points by tag - top (0,5,0) (-1,5,0), bottom (0,-1,0) (-1,-1,0) (the 2.0.1 stretch keeps (-1,3,0): fails)",
                    LdSnapsAre(snap6, 5f) && !LdSnapsAre(snapV2, 5f) && LdSnapsAre(snap4, 3f),
                    "6 m " + LdSnapText(snap6) + "; 2.0.1 " + LdSnapText(snapV2) + "; 4 m " + LdSnapText(snap4));
                // the climb target rides the child, not the post
                Ladder rigLadder = rig6.GetComponent<Ladder>();
                // The target is read in the 6 m root's local space. It must be a child of this
                // instance, so it moves with the placed ladder rather than pointing back into the
                // prefab.
                Vector3 atTeleportTgt = rigLadder != null && rigLadder.m_targetPos != null ? rig6.transform.InverseTransformPoint(rigLadder.m_targetPos.position) : Vector3.zero;
                Check("ladder6test: climb target - its own child at (-0.5, 5.0, 0.60)",
                    rigLadder != null && rigLadder.m_targetPos != null && rigLadder.m_targetPos.IsChildOf(rig6.transform) && (atTeleportTgt - new Vector3(-0.5f, 5f, 0.6f)).magnitude < 0.05f,
                    "6 m " + LdV(atTeleportTgt) + ", own child " + (rigLadder != null && rigLadder.m_targetPos != null && rigLadder.m_targetPos.IsChildOf(rig6.transform)));

                // 5. placement with the hammer: refused without the resources, exactly the cost taken with them
                if (tabStation == null || !CalvaTec.LadderSix.Enabled) Skip(S + ": placement", "not on a build menu");
                else {
                    // God and ghost mode keep the player unharmed while placing. The
                    // no-placement-cost flag is cleared so the hammer really charges the cost, and
                    // the `finally` restores the saved value.
                    pl0.SetGodMode(true); pl0.SetGhostMode(true); if (wasNoCost) nopcField.SetValue(pl0, false);
                    // the crafting station the piece needs, beside the start
                    CraftingStation withStation = p6.m_craftingStation;
                    // A copy of the piece's crafting station is spawned 4 m to the left of the
                    // start on the ground, and the test waits 0.5 s, so placement is not refused
                    // for lack of a station.
                    if (withStation != null) {
                        Vector3 spot = homePos - right * 4f; spot.y = ZoneSystem.instance.GetGroundHeight(spot);
                        GameObject st = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(withStation.gameObject));
                        if (st != null) { GameObject stObj = UnityEngine.Object.Instantiate(st, spot, Quaternion.identity); extras.Add(stObj); CsArmour(stObj); }
                        yield return Rt(0.5f);
                    }
                    // Every requirement's item is stashed out of the inventory once per name
                    // (`names` removes duplicates). This makes the first placement attempt run
                    // with none of the resources.
                    foreach (Piece.Requirement r in p6.m_resources) if (r != null && r.m_resItem != null) { string nm = r.m_resItem.m_itemData.m_shared.m_name; if (!names.Contains(nm)) { names.Add(nm); CalvaTec.CraftyBoxTest.Stash(pl0.GetInventory(), nm, held); } }
                    tool = GetTool(pl0, "Hammer");
                    string why = null;
                    // `EquipAndSelect` reports a failure reason through the callback. It is driven
                    // step by step, with each yielded value passed on so its waits run inside this
                    // coroutine.
                    IEnumerator ready = EquipAndSelect(pl0, tool, "ladder_wood_6m_dh", reason => why = reason);
                    while (ready.MoveNext()) yield return ready.Current;
                    if (!string.IsNullOrEmpty(why)) Fail(S + ": placement", "could not get a valid ghost: " + why);
                    else {
                        Vector3 ghost = GhostPos(pl0);
                        // Placement is judged by counting 6 m ladders within 15 m of the ghost
                        // before and after the press, not by what the press callback reports.
                        int sixesBefore = SixesNear(ghost, 15f).Count;
                        bool pressed = false;
                        IEnumerator press = PressPlace(pl0, 3f, ok => pressed = ok);
                        while (press.MoveNext()) yield return press.Current;
                        yield return Rt(0.5f);
                        int sixesAfter = SixesNear(ghost, 15f).Count;
                        // With the resources stashed, the count must not change. `pressed` is
                        // shown only to tell a refusal apart from a press that never reached
                        // placement.
                        Check("ladder6test: placement without the resources is refused", sixesAfter == sixesBefore,
                            "6 m ladders near the ghost " + sixesBefore + " -> " + sixesAfter + " (press reached the placement " + pressed + ")");
                        // `Ensure` grants each requirement's amount and records what it added in
                        // `spent`, which `Unstock` takes back in the `finally`.
                        foreach (Piece.Requirement r in p6.m_resources) if (r != null && r.m_resItem != null) Ensure(pl0, r.m_resItem.gameObject.name, r.m_amount, spent);
                        Dictionary<string, int> had = new Dictionary<string, int>();
                        // `had` snapshots each resource count just before the second press. The
                        // amount taken is computed as `had` minus the count afterwards.
                        foreach (Piece.Requirement r in p6.m_resources) if (r != null && r.m_resItem != null) had[r.m_resItem.m_itemData.m_shared.m_name] = pl0.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name, -1, true);
                        // The piece is selected again and the ghost position re-read, because the
                        // inventory changes may have moved or reset the ghost.
                        pl0.SetSelectedPiece(p6);
                        yield return Rt(0.5f);
                        ghost = GhostPos(pl0);
                        sixesBefore = SixesNear(ghost, 15f).Count;
                        press = PressPlace(pl0, 3f, ok => pressed = ok);
                        while (press.MoveNext()) yield return press.Current;
                        yield return Rt(0.5f);
                        List<Ladder> sixes = SixesNear(ghost, 15f);
                        List<string> takenText = new List<string>();
                        bool exact = true;
                        foreach (Piece.Requirement r in p6.m_resources) if (r != null && r.m_resItem != null) {
                            string nm = r.m_resItem.m_itemData.m_shared.m_name;
                            // Worked example: 9 wood before and 2 after gives `got` = 7, which
                            // must equal the requirement's amount for `exact` to stay true.
                            int got = had[nm] - pl0.GetInventory().CountItems(nm, -1, true);
                            takenText.Add(r.m_resItem.gameObject.name + " " + got + "/" + r.m_amount);
                            if (got != r.m_amount) exact = false;
                        }
                        Ladder placed = null;
                        // Of the 6 m ladders near the ghost, the closest one is taken as the
                        // placed one.
                        foreach (Ladder p in sixes) if (placed == null || Vector3.Distance(p.transform.position, ghost) < Vector3.Distance(placed.transform.position, ghost)) placed = p;
                        ZNetView nview = placed != null ? placed.GetComponent<ZNetView>() : null;
                        // Exactly one new ladder must appear, with a valid and persistent network
                        // view, and every requirement must be charged exactly.
                        Check("ladder6test: placement with the resources - one 6 m ladder placed (persistent ZDO), exactly the cost taken",
                            sixes.Count == sixesBefore + 1 && nview != null && nview.IsValid() && nview.m_persistent && exact,
                            "ladders " + sixesBefore + " -> " + sixes.Count + ", taken " + string.Join(", ", takenText.ToArray()) + ", ZDO " + (nview != null && nview.IsValid()));
                        // Added to `extras` so the placed ladder is removed with the other test
                        // objects.
                        if (placed != null) extras.Add(placed.gameObject);
                    }
                    if (tool != null && pl0.IsItemEquiped(tool)) pl0.UnequipItem(tool, false);
                }
                // Stage 3–5 objects are removed before the climbing rigs are built, so they cannot
                // get in the way of the new rigs.
                foreach (GameObject b in extras) if (b != null) Kill(b); extras.Clear();
                yield return null;

                // 6. climbing: the 6 m with both floors, the 4 m control, and a 6 m placed on the ground
                int trees, cleared;
                // `LdSpot` returns the rig spot, reporting trees found within 14 m and how many it
                // cleared. The three rigs are lined up along `fwd`, 7 m apart.
                Vector3 pivot = LdSpot(homePos + fwd * 14f, fwd, 60f, out trees, out cleared);
                GameObject go6 = LdRigLadder(dh, pivot, fwd, 1.2f, extras);
                GameObject go4 = LdRigLadder(tpl, pivot + fwd * 7f, fwd, 1.2f, extras);
                GameObject goGround = LdRigLadder(dh, pivot - fwd * 7f, fwd, 0f, extras);
                Transform rt6 = go6.transform, rt4 = go4.transform, rtG = goGround.transform;
                // Each elevated rig gets two lower floors at local y −1 (z −1 and +1) and an upper
                // floor at the landing height: 5 for the 6 m and 3 for the 4 m. The ground-placed
                // 6 m gets only the upper floor, so its foot lands on terrain.
                LdPiece("wood_floor", rt6, new Vector3(-1f, -1f, -1f), extras); LdPiece("wood_floor", rt6, new Vector3(-1f, -1f, 1f), extras); LdPiece("wood_floor", rt6, new Vector3(-1f, 5f, 1f), extras);
                LdPiece("wood_floor", rt4, new Vector3(-1f, -1f, -1f), extras); LdPiece("wood_floor", rt4, new Vector3(-1f, -1f, 1f), extras); LdPiece("wood_floor", rt4, new Vector3(-1f, 3f, 1f), extras);
                LdPiece("wood_floor", rtG, new Vector3(-1f, 5f, 1f), extras);
                CsClearMonsters(pivot, 40f);
                // God mode is turned off so any fall damage shows up in health. Health is filled,
                // and later damage checks allow a 0.5 margin.
                pl0.SetGodMode(false); pl0.SetGhostMode(true); pl0.SetHealth(pl0.GetMaxHealth());
                Ladder l6r = go6.GetComponent<Ladder>(), l4r = go4.GetComponent<Ladder>(), lG = goGround.GetComponent<Ladder>();
                Collider markerSix = LdColliderObject(go6), markerFour = LdColliderObject(go4), markerGround = LdColliderObject(goGround);
                CapsuleCollider cap = pl0.GetCollider();
                // The capsule radius is scaled by the larger of the x/z world scales to give the
                // real world radius. It is NaN when the player has no capsule.
                float radius = cap != null ? cap.radius * Mathf.Max(Mathf.Abs(cap.transform.lossyScale.x), Mathf.Abs(cap.transform.lossyScale.z)) : float.NaN;
                float face, mid;
                LdSlab(go6, out face, out mid);
                // The expected landing line is the ladder face pulled back by the radius plus
                // 0.15. Example: face −0.20 and radius 0.40 give −0.75.
                float side = face - (radius + 0.15f);
                Log("INFO ladder6test: rig at " + pivot.ToString("F1") + " (trees within 14 m " + trees + ", cleared " + cleared + "); 6 m root " + N(rt6.position.y - pivot.y, "0.00") + " m above the spot's ground; player capsule radius " + N(radius, "0.000") + ", height " + (cap != null ? N(cap.height * Mathf.Abs(cap.transform.lossyScale.y), "0.00") + ", centre " + LdV(cap.center) : "?") + "; ladder face z " + N(face, "0.000") + ", centre x " + N(mid, "0.000") + " -> landing z " + N(side, "0.00"));
                yield return Rt(1f);
                // E from the foot
                Vector3 footA = rt6.TransformPoint(new Vector3(-0.5f, -0.85f, -0.9f));
                LdPlace(pl0, footA, rt6.forward);
                yield return Rt(0.8f);
                float healthBefore = pl0.GetHealth();
                LdInteract(pl0, markerSix);
                yield return Rt(1.0f);
                Vector3 got6 = rt6.InverseTransformPoint(pl0.transform.position);
                bool penetrates = LdPenetrates(pl0, go6);
                // Landing on the upper floor means local y 5.10 within 0.15, standing on ground,
                // not overlapping the ladder, and losing at most 0.5 health.
                Check("ladder6test: E from the foot - on the upper floor (root + 5.10), on the ground, not inside the ladder, no damage",
                    Math.Abs(got6.y - 5.1f) <= 0.15f && pl0.IsOnGround() && !penetrates && pl0.GetHealth() >= healthBefore - 0.5f,
                    "player at " + LdV(got6) + " (root-local), on ground " + pl0.IsOnGround() + ", overlaps the ladder " + penetrates + ", health " + N(healthBefore, "0.0") + " -> " + N(pl0.GetHealth(), "0.0"));
                // Kept as the reference top spot for the round-trip check further down.
                Vector3 upperSpot = pl0.transform.position;
                LdPlace(pl0, rt4.TransformPoint(new Vector3(-0.5f, -0.85f, -0.9f)), rt4.forward);
                yield return Rt(0.8f);
                LdInteract(pl0, markerFour);
                yield return Rt(1.0f);
                Vector3 gis4Upper = rt4.InverseTransformPoint(pl0.transform.position);
                Check("ladder6test: the 4 m control - E from the foot puts the player on its upper floor (root + 3.10)",
                    Math.Abs(gis4Upper.y - 3.1f) <= 0.15f, "player at " + LdV(gis4Upper) + " (4 m root-local)");
                // hover from the upper floor, with the camera aimed at the rail above the landing
                string tooFarText = Localization.instance.Localize("<color=#888888>$piece_toofar</color>");
                Collider hoverCol = null;
                Ladder hover6 = null, hover4 = null;
                string hover6Text = "", hover4Text = "";
                try {
                    // The 6 m and the 4 m control are run in turn with the same relative aim: from
                    // 0.15 above the climb target, facing away from the ladder.
                    foreach (int target in new[] { 6, 4 }) {
                        Transform rt = target == 6 ? rt6 : rt4;
                        Ladder ladder = target == 6 ? l6r : l4r;
                        float landing = target == 6 ? 5f : 3f;
                        LdPlace(pl0, ladder.m_targetPos.position + Vector3.up * 0.15f, -rt.forward);
                        yield return Rt(0.8f);
                        Vector3 eye = pl0.m_eye != null ? pl0.m_eye.position : pl0.transform.position + Vector3.up * 1.6f;
                        // The camera is set 1.5 m along the ladder's forward from the eye and 0.5
                        // m up, aimed 0.6 above the landing height on the rail.
                        Vector3 camPos = eye + rt.forward * 1.5f + Vector3.up * 0.5f;
                        Vector3 aim = rt.TransformPoint(new Vector3(-0.5f, landing + 0.6f, 0.12f));
                        Vector3 dir = (aim - camPos).normalized;
                        // Yaw is `atan2(x, z)` in degrees. Pitch is the negative arcsine of the
                        // vertical part, so a downward aim gives a positive pitch. For example,
                        // dir.y = −0.5 gives 30°.
                        SetCam(camPos, Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg, -Mathf.Asin(dir.y) * Mathf.Rad2Deg);
                        yield return Rt(0.5f);
                        Collider hovered = LdHover(pl0);
                        Ladder on = hovered != null ? hovered.GetComponentInParent<Ladder>() : null;
                        string text = ladder.GetHoverText();
                        Log("INFO ladder6test: hover " + target + " m rig: camera " + LdV(rt.InverseTransformPoint(camPos)) + " -> aim " + LdV(rt.InverseTransformPoint(aim)) + " (eye to aim " + N(Vector3.Distance(eye, aim), "0.00") + " m): " + (hovered != null ? hovered.name + " (" + (on != null ? Utils.GetPrefabName(on.gameObject) : "no ladder") + ")" : "nothing") + ", text '" + text.Replace("\n", " | ") + "'");
                        // The collider hit on the 6 m pass is kept so the climb-down below
                        // interacts through the same collider the player would be aiming at.
                        if (target == 6) { hoverCol = hovered; hover6 = on; hover6Text = text; }
                        else { hover4 = on; hover4Text = text; }
                        CamOff();
                    }
                } finally {
                    // The `finally` also runs when the coroutine is disposed part way, because C#
                    // iterators run pending `finally` blocks on `Dispose`. That way the camera
                    // override is always released.
                    CamOff();
                }
                // The 4 m with the same aim must hover no 4 m ladder and offer no "Climb down".
                // This shows the 6 m result comes from its own geometry, not from the aim.
                Check("ladder6test: hover from the upper floor - the camera ray finds THIS 6 m ladder within reach and it says \"Climb down\" (the 4 m rig with the same aim hovers no ladder: the check bites)",
                    hover6 == l6r && hover6Text.Contains("Climb down") && hover4 != l4r && !hover4Text.Contains("Climb down"),
                    "6 m: hovered " + (hover6 == l6r) + ", text '" + hover6Text.Replace("\n", " | ") + "'; 4 m: hovered " + (hover4 == l4r) + ", text '" + hover4Text.Replace("\n", " | ") + "'");
                // from the top, on the climbing side only
                if (hoverCol == null) hoverCol = markerSix;
                LdPlace(pl0, l6r.m_targetPos.position + Vector3.up * 0.15f, -rt6.forward);
                yield return Rt(0.8f);
                // Health is refilled so the no-fall-damage check starts from a known value.
                pl0.SetHealth(pl0.GetMaxHealth());
                healthBefore = pl0.GetHealth();
                LdInteract(pl0, hoverCol);
                yield return Rt(0.3f);
                got6 = rt6.InverseTransformPoint(pl0.transform.position);
                float facing = Vector3.Dot(pl0.transform.forward, rt6.forward);
                penetrates = LdPenetrates(pl0, go6);
                float surface = LdSurface(pl0, rt6, mid, side);
                // Tolerances: 0.1 along z from the landing line, 0.3 across x from the centre,
                // 0.07 in height from the surface found under the foot, and that surface within
                // 0.05 of −0.90. The player must also face the ladder (dot above 0.9) and not
                // overlap it.
                bool climbOk = Math.Abs(got6.z - side) <= 0.1f && Math.Abs(got6.x - mid) <= 0.3f && Math.Abs(got6.y - surface) <= 0.07f && Math.Abs(surface + 0.9f) <= 0.05f
                    && facing > 0.9f && !penetrates;
                Check("ladder6test: E from the top - at the foot on the climbing side (z " + N(side, "0.00") + "), on the lower floor's walking surface (root - 0.90) within 5 cm, facing the ladder, not inside it",
                    climbOk, "player at " + LdV(got6) + " (root-local), surface under the foot " + N(surface,"0.00") + ", landing ray: " + CalvaTec.LadderSix.LastLanding + ", facing " + N(facing,"0.00") + ", overlaps the ladder " + penetrates + ", refusal " + (CalvaTec.LadderSix.LastRefusal ?? "none"));
                Vector3 footSpot = pl0.transform.position;
                // and no fall damage when coming down
                yield return Rt(1.5f);
                // The 0.3 s wait before and the 1.5 s here add up to the 1.8 s named in the label.
                Check("ladder6test: no fall damage after climbing down (health unchanged 1.8 s later)", pl0.GetHealth() >= healthBefore - 0.5f, "health " + N(healthBefore,"0.0") + " -> " + N(pl0.GetHealth(),"0.0"));
                // fail-first: with the climb-down bypassed, E at the top does nothing
                LdPlace(pl0, l6r.m_targetPos.position + Vector3.up * 0.15f, -rt6.forward);
                yield return Rt(0.8f);
                Vector3 before = pl0.transform.position;
                // The bypass is on only around the hover-text read and the interact call, both
                // synchronous, so no frame passes with the climb-down disabled.
                CalvaTec.LadderSix.DownBypass = true;
                string topText = l6r.GetHoverText();
                LdInteract(pl0, markerSix);
                CalvaTec.LadderSix.DownBypass = false;
                yield return Rt(0.3f);
                // With the bypass on, both the position and the hover text must match the stock
                // too-far case.
                Check("ladder6test: fail-first - with the climb-down bypassed E at the top does nothing (vanilla: too far), so the landing check above would fail",
                    Vector3.Distance(pl0.transform.position, before) < 0.2f && topText == tooFarText,
                    "moved " + N(Vector3.Distance(pl0.transform.position, before),"0.00") + " m, text '" + topText + "'");
                // the fall-damage reset bites: without it the same climb down costs health
                pl0.SetHealth(pl0.GetMaxHealth());
                healthBefore = pl0.GetHealth();
                // The player is still at the top, because the previous interact did nothing. The
                // same climb down is made with the fall reset bypassed and must cost more than 0.5
                // health.
                CalvaTec.LadderSix.FallResetBypass = true;
                LdInteract(pl0, markerSix);
                CalvaTec.LadderSix.FallResetBypass = false;
                yield return Rt(1.8f);
                float lostFwd = healthBefore - pl0.GetHealth();
                Check("ladder6test: fail-first - without the fall-damage reset the same climb down costs health (the health check bites)",
                    lostFwd > 0.5f, "health " + N(healthBefore,"0.0") + " -> " + N(pl0.GetHealth(),"0.0") + " (lost " + N(lostFwd, "0.0") + ")");
                pl0.SetHealth(pl0.GetMaxHealth());
                // Starting from the recorded foot spot, three interacts go foot → top → foot →
                // top. Each arrival is compared with the first recorded spot of the same kind.
                LdPlace(pl0, footSpot, rt6.forward); yield return Rt(0.8f);
                LdInteract(pl0, markerSix); yield return Rt(1.0f);
                Vector3 pos3 = pl0.transform.position;
                LdInteract(pl0, markerSix); yield return Rt(0.8f);
                Vector3 pos4 = pl0.transform.position;
                LdInteract(pl0, markerSix); yield return Rt(1.0f);
                Vector3 pos5 = pl0.transform.position;
                Check("ladder6test: round trip foot -> top -> foot -> top - the same spots every time (within 0.1 m)",
                    Vector3.Distance(upperSpot, pos3) < 0.1f && Vector3.Distance(pos3, pos5) < 0.1f && Vector3.Distance(footSpot, pos4) < 0.1f,
                    "top " + N(Vector3.Distance(upperSpot, pos3), "0.000") + " / " + N(Vector3.Distance(pos3, pos5), "0.000") + " m apart, foot " + N(Vector3.Distance(footSpot, pos4), "0.000") + " m apart");
                // use distance at the top and at the foot
                string useText = Localization.instance.Localize(l6r.m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
                Vector3 atPos2 = pl0.transform.position;
                // The transform is moved directly, with no physics step, because `GetHoverText` is
                // read on the spot. 2.4 m and 2.6 m sit on either side of the reach the check
                // expects.
                pl0.transform.position = l6r.m_targetPos.position + rt6.forward * 2.4f;                    // 2.4 m from the top: climb-down text
                string textClose = l6r.GetHoverText();
                pl0.transform.position = l6r.m_targetPos.position + rt6.forward * 2.6f;                    // 2.6 m: out of reach
                string textFar = l6r.GetHoverText();
                pl0.transform.position = rt6.position - rt6.forward * 2.4f;                                // 2.4 m from the root: climb-up text
                string textUpClose = l6r.GetHoverText();
                pl0.transform.position = rt6.position - rt6.forward * 2.6f;                                // 2.6 m: out of reach
                string textUpFar = l6r.GetHoverText();
                // `SyncTransforms` after moving back keeps physics consistent with the restored
                // position.
                pl0.transform.position = atPos2; Physics.SyncTransforms();
                Check("ladder6test: use distance - top 2.4 m \"Climb down\", 2.6 m too far; foot 2.4 m Use, 2.6 m too far",
                    textClose.Contains("Climb down") && textFar == tooFarText && textUpClose == useText && textUpFar == tooFarText,
                    "top 2.4 '" + textClose.Replace("\n", " | ") + "', 2.6 '" + textFar + "'; foot 2.4 '" + textUpClose.Replace("\n", " | ") + "', 2.6 '" + textUpFar + "'");

                // the vertical rule lives in the height, not the distance: with the distance rule removed, a target 2 m below
                // is still refused, and AT the target and beside it the climb-down is offered
                Vector3 upperHome = pl0.transform.position;
                // A point 2 m straight below the climb target. A distance-only rule would offer
                // climb-down here, because the point is within use distance and nearer the target
                // than the root. `distanceRuleAlone` confirms that precondition.
                Vector3 localAtRoot = l6r.m_targetPos.position - Vector3.up * 2f;
                bool distanceRuleAlone = Vector3.Distance(localAtRoot, l6r.m_targetPos.position) < l6r.m_useDistance && Vector3.Distance(localAtRoot, l6r.m_targetPos.position) < Vector3.Distance(localAtRoot, rt6.position);
                pl0.transform.position = localAtRoot;
                string textLocalLow = l6r.GetHoverText();
                LdInteract(pl0, markerSix);
                // The interact at the low point must move the player less than 0.05, which shows
                // the height rule refuses it.
                float movedLow = Vector3.Distance(pl0.transform.position, localAtRoot);
                pl0.transform.position = l6r.m_targetPos.position;
                string textLocalAt = l6r.GetHoverText();
                // 1.5 m to the side at target height must still offer climb-down, so the rule is
                // not a tight horizontal radius.
                Vector3 localSide = l6r.m_targetPos.position + rt6.right * 1.5f;
                pl0.transform.position = localSide;
                string textLocalSide = l6r.GetHoverText();
                pl0.transform.position = upperHome; Physics.SyncTransforms();
                Check("ladder6test: top needs the height - 2 m below the target: no climb-down, E does nothing (the distance rule alone would say top); at the target and 1.5 m to its side: \"Climb down\"",
                    distanceRuleAlone && !textLocalLow.Contains("Climb down") && movedLow < 0.05f && textLocalAt.Contains("Climb down") && textLocalSide.Contains("Climb down"),
                    "distance rule alone " + distanceRuleAlone + "; below '" + textLocalLow.Replace("\n", " | ") + "', moved " + N(movedLow, "0.00") + " m; target '" + textLocalAt.Replace("\n", " | ") + "'; side '" + textLocalSide.Replace("\n", " | ") + "'");
                // safety: a pole or a wall on the landing
                List<GameObject> blockers = new List<GameObject>();
                // Two poles stand on the landing line, at the landing point and 0.35 further back,
                // so any landing spot on that line is blocked.
                blockers.Add(LdPiece("wood_pole2", rt6, new Vector3(mid, 0.1f, side), extras));
                blockers.Add(LdPiece("wood_pole2", rt6, new Vector3(mid, 0.1f, side - 0.35f), extras));
                yield return Rt(0.3f);
                LdPlace(pl0, l6r.m_targetPos.position + Vector3.up * 0.15f, -rt6.forward);
                yield return Rt(0.8f);
                before = pl0.transform.position;
                LdInteract(pl0, markerSix);
                yield return Rt(0.3f);
                // A refusal must both keep the player in place and leave a reason in
                // `LastRefusal`.
                Check("ladder6test: safety - a pole on the landing: refused, the player stays at the top",
                    blockers[0] != null && Vector3.Distance(pl0.transform.position, before) < 0.2f && CalvaTec.LadderSix.LastRefusal != null,
                    "moved " + N(Vector3.Distance(pl0.transform.position, before),"0.00") + " m, refusal '" + (CalvaTec.LadderSix.LastRefusal ?? "none") + "'");
                foreach (GameObject b in blockers) if (b != null) Kill(b); blockers.Clear();
                // A wall across the foot at local z −0.4. The bypassed run must land past it (z
                // below −0.5, y near −0.9), which shows that only the wall check stopped the first
                // attempt.
                GameObject wall = LdPiece("woodwall", rt6, new Vector3(-1f, 0.1f, -0.4f), extras);
                yield return Rt(0.3f);
                LdPlace(pl0, l6r.m_targetPos.position + Vector3.up * 0.15f, -rt6.forward);
                yield return Rt(0.8f);
                before = pl0.transform.position;
                LdInteract(pl0, markerSix);
                yield return Rt(0.3f);
                bool noLanding = Vector3.Distance(pl0.transform.position, before) < 0.2f;
                string wallRefusal = CalvaTec.LadderSix.LastRefusal;
                CalvaTec.LadderSix.LinecastBypass = true;
                LdInteract(pl0, markerSix);
                CalvaTec.LadderSix.LinecastBypass = false;
                yield return Rt(0.3f);
                Vector3 atAfter = rt6.InverseTransformPoint(pl0.transform.position);
                Check("ladder6test: safety - a wall across the foot: refused (the far side is free; fail-first: without the wall check the player lands behind the wall)",
                    wall != null && noLanding && wallRefusal != null && atAfter.z < -0.5f && Math.Abs(atAfter.y + 0.9f) < 0.3f,
                    "stayed " + noLanding + ", refusal '" + (wallRefusal ?? "none") + "'; bypassed: player at " + LdV(atAfter));
                if (wall != null) Kill(wall);
                // a 6 m placed on the ground: the landing is the terrain
                pl0.SetHealth(pl0.GetMaxHealth());
                LdPlace(pl0, lG.m_targetPos.position + Vector3.up * 0.15f, -rtG.forward);
                yield return Rt(0.8f);
                healthBefore = pl0.GetHealth();
                LdInteract(pl0, markerGround);
                yield return Rt(1.8f);
                Vector3 atFoot6 = rtG.InverseTransformPoint(pl0.transform.position);
                Vector3 atFoot6world = pl0.transform.position;
                // The terrain height under the player is turned into the rig's local y so it can
                // be compared with the player's local y.
                float groundHere = rtG.InverseTransformPoint(new Vector3(atFoot6world.x, ZoneSystem.instance.GetGroundHeight(atFoot6world), atFoot6world.z)).y;
                Check("ladder6test: ground-placed 6 m - lands on the terrain at the foot (the terrain height there within 5 cm), no damage",
                    Math.Abs(atFoot6.y - groundHere) <= 0.07f && atFoot6.z < 0f && pl0.GetHealth() >= healthBefore - 0.5f,
                    "player at " + LdV(atFoot6) + " (root-local), terrain there " + N(groundHere, "0.00") + ", landing ray: " + CalvaTec.LadderSix.LastLanding + ", refusal '" + (CalvaTec.LadderSix.LastRefusal ?? "none") + "', health " + N(healthBefore, "0.0") + " -> " + N(pl0.GetHealth(), "0.0"));
                // the 4 m template is unchanged
                MeshFilter fil4 = null; foreach (MeshFilter mf in tpl.GetComponentsInChildren<MeshFilter>(true)) if (mf.sharedMesh != null) { fil4 = mf; break; }
                Vector3 tTargetAfter = l4 != null && l4.m_targetPos != null ? tpl.transform.InverseTransformPoint(l4.m_targetPos.position) : Vector3.zero;
                // ...and E at the 4 m's top stays vanilla
                LdPlace(pl0, l4r.m_targetPos.position + Vector3.up * 0.15f, -rt4.forward);
                yield return Rt(0.5f);
                string topText4 = l4r.GetHoverText();
                before = pl0.transform.position;
                LdInteract(pl0, markerFour);
                yield return Rt(0.3f);
                // The template must still have its original mesh, target, snaps and cost, no
                // climb-down component, and stock too-far behaviour at its top. This proves the 6
                // m work did not change the shared 4 m prefab.
                Check("ladder6test: the 4 m is unchanged - mesh 86 vertices (y extent 1.077), target (-0.5, 3, 0.353), 4 snaps at -1 / 3, cost as at the start, no climb-down marker, E at its top is vanilla (too far)",
                    fil4 != null && fil4.sharedMesh.vertexCount == 86 && Math.Abs(fil4.sharedMesh.bounds.extents.y - 1.077f) < 0.005f
                    && (tTargetAfter - new Vector3(-0.5f, 3f, 0.353f)).magnitude < 0.02f
                    && (tTargetAfter - tTarget).magnitude < 0.001f && LdSnapsAre(LdSnaps(tpl), 3f) && CostText(p4.m_resources) == tcost
                    && tpl.GetComponent<CalvaTec.LadderSixDown>() == null && topText4 == tooFarText
                    && Vector3.Distance(pl0.transform.position, before) < 0.2f,
                    "mesh " + (fil4 != null ? fil4.sharedMesh.vertexCount + " vertices, y extent " + N(fil4.sharedMesh.bounds.extents.y, "0.000") : "none") + ", target " + LdV(tTargetAfter) +
                     ", snaps " + LdSnapText(LdSnaps(tpl)) + ", cost " + CostText(p4.m_resources) + " (was " + tcost + "), marker " + (tpl.GetComponent<CalvaTec.LadderSixDown>() != null) + ", top text '" + topText4 + "', moved " + N(Vector3.Distance(pl0.transform.position, before), "0.00") + " m");
                // The climbing rigs are removed before the player is teleported to the sea.
                foreach (GameObject b in extras) if (b != null) Kill(b); extras.Clear();
                // 7. water at the landing: a deep landing is refused, a shallow one is fine
                float seaLevel = ZoneSystem.instance.m_waterLevel;
                Vector3 sea = Vector3.zero; bool gotSeaPoint = false;
                // The search runs outward in 50 m rings from 100 m to 2000 m, over 16 bearings
                // 22.5° apart (16 × 22.5 = 360). It stops at the first point whose generated
                // height is more than 3 m below the water level.
                for (float d = 100f; d <= 2000f && !gotSeaPoint; d += 50f)
                    for (int k = 0; k < 16 && !gotSeaPoint; k++) {
                        Vector3 c = homePos + Quaternion.Euler(0f, 22.5f * k, 0f) * Vector3.forward * d;
                        if (WorldGenerator.instance != null && WorldGenerator.instance.GetHeight(c.x, c.z) < seaLevel - 3f) { sea = c; gotSeaPoint = true; }
                    }
                if (!gotSeaPoint) { Skip(S + ": liquid at the landing", "no sea within 2 km of the start"); }
                else {
                    pl0.SetGodMode(true);
                    // God mode is turned on again for the teleport. The player arrives 6 m above
                    // the water level, and the wait then allows up to 40 s in 0.5 s steps for the
                    // teleport to finish.
                    pl0.TeleportTo(new Vector3(sea.x, seaLevel + 6f, sea.z), pl0.transform.rotation, true);
                    yield return Rt(1f);
                    float waited = 0f;
                    while (pl0.IsTeleporting() && waited < 40f) { waited += 0.5f; yield return Rt(0.5f); }
                    yield return Rt(2.0f);
                    // `bed` is the same list as `extras`, so anything added to it is also removed
                    // by the `finally`.
                    List<GameObject> bed = extras;
                    Quaternion rot = Quaternion.LookRotation(fwd);
                    Vector3 litA = sea + right * 8f;
                    float ground0 = ZoneSystem.instance.GetGroundHeight(sea), ground1 = ZoneSystem.instance.GetGroundHeight(litA);
                    // The floor must be at least 1.5 m below the water at the deep spot and 1.2 m
                    // below at the shallow spot, or the rigs cannot be set to the wanted depths.
                    if (ground0 > seaLevel - 1.5f || ground1 > seaLevel - 1.2f) { Skip(S + ": liquid at the landing", "the sea floor at " + sea.ToString("F0") + " is too high (" + N(ground0 - seaLevel, "0.0") + " / " + N(ground1 - seaLevel, "0.0") + " m vs the water)"); }
                    else {
                        // the game's water level at the landing spots
                        Type liquid = AccessTools.TypeByName("LiquidType");
                        // `Floating.GetLiquidLevel` is looked up through reflection with a
                        // `LiquidType` argument. If either lookup fails, both water heights fall
                        // back to the world water level.
                        MethodInfo levelAt = liquid == null ? null : AccessTools.Method(typeof(global::Floating), "GetLiquidLevel", new[] { typeof(Vector3), typeof(float), liquid });
                        // The weather is forced to "Clear" while the water is sampled. `usingEnv`
                        // records that the saved value has to be put back.
                        if (EnvMan.instance != null) { savedEnv = EnvMan.instance.m_debugEnv; usingEnv = true; EnvMan.instance.m_debugEnv = "Clear"; }
                        yield return Rt(3.0f);
                        Vector3 dLoc0 = rot * new Vector3(mid, -0.9f, side);
                        // The water is sampled 0.1 m above the sea floor at the landing offset,
                        // rotated to the rigs' facing.
                        Vector3 deep0 = new Vector3(sea.x + dLoc0.x, ground0 + 0.1f, sea.z + dLoc0.z);
                        Vector3 deep1 = new Vector3(litA.x + dLoc0.x, ground1 + 0.1f, litA.z + dLoc0.z);
                        float waterDeep = seaLevel, waterPuddle = seaLevel;
                        if (levelAt != null) {
                            float d0 = 0f, d1 = 0f; int good = 0, taken = 0;
                            for (int s = 0; s < 6; s++) {
                                float a0 = (float)levelAt.Invoke(null, new object[] { deep0, 0f, Enum.Parse(liquid, "All") }), a1 = (float)levelAt.Invoke(null, new object[] { deep1, 0f, Enum.Parse(liquid, "All") });
                                // Readings at or below −9000 are left out of the average. If none
                                // are kept, the water level stays at the world value.
                                if (a0 > -9000f) { d0 += a0; good++; } if (a1 > -9000f) { d1 += a1; taken++; }
                                yield return Rt(0.2f);
                            }
                            if (good > 0) waterDeep = d0 / good; if (taken > 0) waterPuddle = d1 / taken;
                        }
                        Log("INFO ladder6test: sea surface at the landing spots " + N(waterDeep - seaLevel, "+0.00;-0.00") + " / " + N(waterPuddle - seaLevel, "+0.00;-0.00") + " m vs the world water level (Clear, 6 samples)");
                        // two 6 m rigs over the sea, their lower floors in deep and in shallow water
                        GameObject rigDeep = UnityEngine.Object.Instantiate(dh, new Vector3(sea.x, waterDeep - 1f + 0.9f, sea.z), rot); bed.Add(rigDeep); CsArmour(rigDeep);
                        GameObject rigPuddle = UnityEngine.Object.Instantiate(dh, new Vector3(litA.x, waterPuddle - 0.25f + 0.9f, litA.z), rot); bed.Add(rigPuddle); CsArmour(rigPuddle);
                        foreach (GameObject rigX in new[] { rigDeep, rigPuddle })
                            foreach (Vector3 c in new[] { new Vector3(-1f, -1f, -1f), new Vector3(-1f, -1f, 1f), new Vector3(-1f, 5f, 1f) })
                                LdPiece("wood_floor", rigX.transform, c, bed);
                        yield return Rt(1.0f);
                        Ladder ladDeep = rigDeep.GetComponent<Ladder>(), ladPuddle = rigPuddle.GetComponent<Ladder>();
                        liquid = AccessTools.TypeByName("LiquidType");
                        levelAt = liquid == null ? null : AccessTools.Method(typeof(global::Floating), "GetLiquidLevel", new[] { typeof(Vector3), typeof(float), liquid });
                        Vector3 landDeep = rigDeep.transform.TransformPoint(new Vector3(mid, -0.9f, side));
                        Vector3 landPuddle = rigPuddle.transform.TransformPoint(new Vector3(mid, -0.9f, side));
                        yield return null;
                        float gotLevel0 = float.NaN, gotLevel1 = float.NaN;
                        if (levelAt != null) {
                            float sum0 = 0f, sum1 = 0f;
                            for (int s = 0; s < 5; s++) {
                                sum0 += (float)levelAt.Invoke(null, new object[] { landDeep + Vector3.up * 0.05f, 0f, Enum.Parse(liquid, "All") });
                                sum1 += (float)levelAt.Invoke(null, new object[] { landPuddle + Vector3.up * 0.05f, 0f, Enum.Parse(liquid, "All") });
                                yield return Rt(0.2f);
                            }
                            // Each landing level is the mean of five samples taken 0.2 s apart.
                            // The values stay NaN without the reflected method, which makes the
                            // precondition fail.
                            gotLevel0 = sum0 / 5f; gotLevel1 = sum1 / 5f;
                        }
                        Log("INFO ladder6test: sea rigs at " + sea.ToString("F0") + ": water above the landing floor " + N(gotLevel0 - landDeep.y, "0.00") + " m (deep) / " + N(gotLevel1 - landPuddle.y, "0.00") + " m (puddle)");
                        // The liquid checks run only if the measured depths match the setup: over
                        // 0.6 m at the deep landing, and above 0 but under 0.5 m at the shallow
                        // one.
                        if (Check("ladder6test: liquid precondition - the game's water level stands 0.6+ m over the deep landing and under 0.5 m over the puddle one",
                            gotLevel0 - landDeep.y > 0.6f && gotLevel1 - landPuddle.y < 0.5f && gotLevel1 - landPuddle.y > 0f,
                            "deep " + N(gotLevel0 - landDeep.y, "0.00") + " m, puddle " + N(gotLevel1 - landPuddle.y, "0.00") + " m")) {
                            Collider markerDeep = LdColliderObject(rigDeep), markerPuddle = LdColliderObject(rigPuddle);
                            LdPlace(pl0, ladDeep.m_targetPos.position + Vector3.up * 0.15f, -rigDeep.transform.forward);
                            yield return Rt(0.8f);
                            before = pl0.transform.position;
                            LdInteract(pl0, markerDeep);
                            yield return Rt(0.3f);
                            bool stayedDeep = Vector3.Distance(pl0.transform.position, before) < 0.2f;
                            string deepRefusal = CalvaTec.LadderSix.LastRefusal;
                            CalvaTec.LadderSix.LiquidBypass = true;
                            LdInteract(pl0, markerDeep);
                            CalvaTec.LadderSix.LiquidBypass = false;
                            yield return Rt(0.3f);
                            Vector3 bypassedAt = rigDeep.transform.InverseTransformPoint(pl0.transform.position);
                            // The refusal reason must start with "water". The bypassed run must
                            // end below local y −0.5 on the landing side, in the water.
                            Check("ladder6test: liquid - deep water at the foot: refused, the player stays at the top (fail-first: without the check the player lands in the water)",
                                stayedDeep && deepRefusal != null && deepRefusal.StartsWith("water") && bypassedAt.z < 0f && bypassedAt.y < -0.5f,
                                "stayed " + stayedDeep + ", refusal '" + (deepRefusal ?? "none") + "'; bypassed: player at " + LdV(bypassedAt));
                            // the shallow one lands you on the floor
                            LdPlace(pl0, ladPuddle.m_targetPos.position + Vector3.up * 0.15f, -rigPuddle.transform.forward);
                            yield return Rt(0.8f);
                            LdInteract(pl0, markerPuddle);
                            yield return Rt(0.3f);
                            Vector3 dry = rigPuddle.transform.InverseTransformPoint(pl0.transform.position);
                            // The shallow landing must come within 0.2 of the −0.9 floor, on the
                            // landing side, with no refusal recorded.
                            Check("ladder6test: liquid - a 0.3 m puddle at the foot is fine: lands on the floor",
                                Math.Abs(dry.y + 0.9f) <= 0.2f && dry.z < 0f && CalvaTec.LadderSix.LastRefusal == null,
                                "player at " + LdV(dry) + ", refusal '" + (CalvaTec.LadderSix.LastRefusal ?? "none") + "'");
                        }
                    }
                    foreach (GameObject c in bed) if (c != null) Kill(c);
                    // The weather is put back here, and `usingEnv` is cleared so the `finally`
                    // does not restore it a second time.
                    bed.Clear(); if (usingEnv && EnvMan.instance != null) { EnvMan.instance.m_debugEnv = savedEnv; usingEnv = false; }
                    yield return null;
                    // The player is teleported back to the start, with the same bounded wait as
                    // the trip out.
                    pl0.TeleportTo(homePos, homeRot, true); yield return Rt(1.0f);
                    waited = 0f; while (pl0.IsTeleporting() && waited < 40f) { waited += 0.5f; yield return Rt(0.5f); }
                    yield return Rt(1.0f);
                }
                Log("INFO ladder6test: NOT covered here (manual): lava at the foot (Ashlands ground paint, Heightmap.IsLava); save + reload with a 2.0.1-placed 6 m ladder (it must load in the v2 shape), the dedicated server keeping it, and the look of the stretched rail texture (ladderview)");
                }
                finally
                {
                    // The bypasses are cleared first, so a test that stopped part way cannot leave
                    // the fix switched off for normal play.
                    CalvaTec.LadderSix.Bypass = false;
                    CalvaTec.LadderSix.DownBypass = false;
                    CalvaTec.LadderSix.FallResetBypass = false;
                    CalvaTec.LadderSix.LinecastBypass = false;
                    CalvaTec.LadderSix.LiquidBypass = false;
                    // `SyncHammer` is wrapped so an exception there cannot stop the rest of the
                    // restore.
                    try { CalvaTec.LadderSix.SyncHammer(); } catch (Exception) { }
                    CamOff();
                    foreach (GameObject go in extras) if (go != null) Kill(go);
                    // Inventory and position are restored only if the local player is still the
                    // one the test started with.
                    if (Player.m_localPlayer == pl0)
                    {
                        // Unstock runs before the Hammer goes and the stashed items come back, so
                        // those have room in the bag.
                        Unstock(pl0, spent);
                        if (tool != null)
                        {
                            if (pl0.IsItemEquiped(tool)) pl0.UnequipItem(tool, false);
                            // The Hammer handed out by `GetTool` is unequipped if needed and then
                            // removed.
                            pl0.GetInventory().RemoveItem(tool);
                        }
                        // The items stashed during stage 5 are returned, and the unstash result is
                        // logged.
                        if (held.Count > 0) Log("ladder6test: " + CalvaTec.CraftyBoxTest.Unstash(pl0.GetInventory(), held));
                        LdPlace(pl0, homePos, homeRot * Vector3.forward);
                    }
                    Log("ladder6test: cleaned up (" + extras.Count + " test object(s) removed)");
                    if (usingEnv && EnvMan.instance != null) EnvMan.instance.m_debugEnv = savedEnv;
                    // Finally the placement-cost flag, god and ghost modes and health go back to
                    // the values saved before the `try`.
                    if (nopcField != null) nopcField.SetValue(pl0, wasNoCost);
                    pl0.SetGodMode(wasGod);
                    pl0.SetGhostMode(wasGhost);
                    pl0.SetHealth(wasHealth);
                }
        }
    }
}
