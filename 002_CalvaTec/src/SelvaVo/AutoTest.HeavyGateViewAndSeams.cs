/*
 * Two screenshot and terrain tests run as coroutines, plus a shared terrain-restore helper.
 * HeavyGateView searches rings ahead of the player for dry, gently sloped ground with the fewest
 * trees. It clears the trees there, forces clear midday weather, spawns two gate prefabs side by
 * side, captures two screenshots, then removes the gates and puts the weather back. SeamTest hops
 * until it finds a usable spot beside a line at x = 32 + 64k, then checks terrain seams there
 * under the SeamFix balance flag and the AtmSet offset, restoring both in a finally block.
 * Sub-coroutines such as Hop, LowerClicks and RestoreArea are stepped in place through MoveNext.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SelvaVo
{
    internal static partial class AutoTest
    {
        // Places the FineWood and the wood heavy gate side by side and takes
        // screenshots of them from the front and at an angle.
        static IEnumerator HeavyGateView()
        {
            var player = Player.m_localPlayer;
            if (player == null) { Log("heavygateview: no player"); yield break; }
            var spawned = new List<GameObject>();
            // Flattening forward keeps the layout level. If the player looks almost straight up or
            // down, the horizontal length is under 0.1 and world +z is used instead.
            var fwd = player.transform.forward; fwd.y = 0;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();
            // Crossing up with forward gives the rightward horizontal axis: for fwd = (0,0,1) this
            // is (1,0,0).
            var right = Vector3.Cross(Vector3.up, fwd);
            // Saved so that the final cleanup can put back the debug environment that was active
            // before this run.
            var oldEnv = EnvMan.instance != null ? EnvMan.instance.m_debugEnv : "";
            // Flat, dry and clear of trees: making room for the gates and for
            // the camera destroys whatever trees are in the way.
            var trees = new List<Vector3>();
            foreach (var t in UnityEngine.Object.FindObjectsOfType<TreeBase>())
                trees.Add(t.transform.position);
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            var spot = player.transform.position + fwd * 8f;
            int bestScore = int.MaxValue;
            // This searches rings of radius 0, 10, …, 90 m around a point 8 m ahead, with one
            // probe at R = 0 and twelve per ring after that, so there are at most 109 probes. The
            // break only leaves the current ring. After a zero score is found, no later probe can
            // win, because it would need a score below 0.
            for (float R = 0f; R <= 90f; R += 10f)
                for (int i = 0; i < (R == 0f ? 1 : 12); i++)
                {
                    // The ring angle is measured from world +z (sin gives x, cos gives z), not
                    // from the player's heading.
                    var a = i * 30f * Mathf.Deg2Rad;
                    var probe = player.transform.position + fwd * 8f
                        + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * R;
                    float h = ZoneSystem.instance.GetGroundHeight(probe);
                    if (h < water + 1f) continue;
                    float slope = 0f;
                    // The slope is the largest height difference from the probe at ±9 m along the
                    // heading and ±4 m sideways. This covers the gate footprint and the camera
                    // positions. Anything above 1.5 m is rejected.
                    foreach (var d in new[]{fwd*9f, -fwd*9f, right*4f, -right*4f})
                        slope = Mathf.Max(slope,
                            Mathf.Abs(ZoneSystem.instance.GetGroundHeight(probe + d) - h));
                    if (slope > 1.5f) continue;
                    // The score counts trees within 14 m horizontally, from the positions taken
                    // before any clearing. A tie keeps the earlier, nearer probe because the
                    // comparison is strict.
                    int score = 0;
                    foreach (var tp in trees)
                    {
                        var v = tp - probe; v.y = 0f;
                        if (v.magnitude < 14f) score++;
                    }
                    // If no probe passes the water and slope checks, spot stays 8 m ahead at the
                    // player's own height.
                    if (score < bestScore) { bestScore = score; spot = new Vector3(probe.x, h, probe.z); }
                    if (bestScore == 0) break;
                }
            // The catch covers only the setup, which has no yield. C# does not allow yield return
            // inside a try that has a catch. After a failure the coroutine still goes on to take
            // the screenshots.
            try
            {
                int cleared = 0;
                // The search kept only positions, so trees are looked up again here. Ownership is
                // claimed before the networked destroy, and invalid views are skipped.
                foreach (var t in UnityEngine.Object.FindObjectsOfType<TreeBase>())
                {
                    var d = t.transform.position - spot; d.y = 0f;
                    var v = t.GetComponent<ZNetView>();
                    if (d.magnitude > 14f || v == null || !v.IsValid()) continue;
                    if (!v.IsOwner()) v.ClaimOwnership();
                    ZNetScene.instance.Destroy(t.gameObject);
                    cleared++;
                }
                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugTimeOfDay = true;
                    EnvMan.instance.m_debugTime = 0.5f;
                    EnvMan.instance.m_debugEnv = "Clear";
                }
                // The player is moved 16 m to the right of the spot, half a metre above the ground
                // there.
                var cp = spot + right * 16f;
                cp.y = ZoneSystem.instance.GetGroundHeight(cp) + 0.5f;
                player.transform.position = cp;
                // The gate centres are 2.8 m apart and each sits on its own ground height. The
                // FineWood gate goes on the -right side, so it shows on the left from the front
                // camera. Both gates face back along -fwd.
                var a2 = spot - right * 1.4f;
                var b2 = spot + right * 1.4f;
                a2.y = ZoneSystem.instance.GetGroundHeight(a2);
                b2.y = ZoneSystem.instance.GetGroundHeight(b2);
                var rot = Quaternion.LookRotation(-fwd);
                var g1 = SpawnAt("BFP_HeavyGate", a2);
                var g2 = SpawnAt("BFP_HeavyGate_wood_dh", b2);
                if (g1 != null) { g1.transform.rotation = rot; spawned.Add(g1); }
                if (g2 != null) { g2.transform.rotation = rot; spawned.Add(g2); }
                Log("heavygateview: spot " + spot + " (trees within 14 m before clearing "
                    + bestScore + ", cleared " + cleared + "); FineWood " + (g1 != null)
                    + ", wood " + (g2 != null) + " (left = FineWood, right = wood from the camera)");
            }
            catch (Exception e) { Log("heavygateview: setup failed " + e.Message); }
            // This pause lets the spawned gates and the forced weather settle before the camera
            // moves.
            yield return Rt(5f);
            Directory.CreateDirectory(OutDir);
            // The camera is 8 m back along the heading and 2.2 m above whichever is higher, the
            // ground there or the spot. The yaw atan2(fwd.x, fwd.z) points it along the heading at
            // the gates, level, with pitch 0.
            var front = spot - fwd * 8f;
            front.y = Mathf.Max(ZoneSystem.instance.GetGroundHeight(front), spot.y) + 2.2f;
            SetCam(front, Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg, 0f);
            yield return Rt(2.5f);
            var shot = Path.Combine(OutDir, "heavygates.png");
            ScreenCapture.CaptureScreenshot(shot);
            yield return Rt(1.5f);
            // From the front, to the side of the opening.
            var angle = spot - fwd * 6f + right * 5f;
            angle.y = Mathf.Max(ZoneSystem.instance.GetGroundHeight(angle), spot.y) + 2.2f;
            // The yaw is taken from the horizontal vector toward the spot, so the angled camera
            // looks straight at the gates.
            var lookT = spot - angle; lookT.y = 0f;
            SetCam(angle, Mathf.Atan2(lookT.x, lookT.z) * Mathf.Rad2Deg, 0f);
            yield return Rt(2.5f);
            var shot2 = Path.Combine(OutDir, "heavygates_angle.png");
            ScreenCapture.CaptureScreenshot(shot2);
            yield return Rt(1.5f);
            Log("heavygateview: screenshots " + shot + " and " + shot2);
            // Each Kill is guarded on its own so that one failure does not leave the other gate
            // standing.
            foreach (var g in spawned)
                try { Kill(g); } catch (Exception) { }
            CamOff();
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = false;
                EnvMan.instance.m_debugEnv = oldEnv;
            }
        }
        // Puts the terrain of the test area back: two restore passes over a
        // 20 m grid, each followed by a pause.
        static IEnumerator RestoreArea(Vector3 c, float reach)
        {
            // Two passes over the same grid. Grid points run from -reach + 10 in 20 m steps: reach
            // 22 gives offsets -12 and 8 (four points), and reach 12 gives only -2 (one point). x
            // and z are rounded to whole metres, and y stays at the centre's height.
            for (int pass = 0; pass < 2; pass++)
            {
                for (float x = -reach + 10f; x <= reach; x += 20f)
                    for (float z = -reach + 10f; z <= reach; z += 20f)
                    {
                        var p = new Vector3(Mathf.Round(c.x + x), c.y, Mathf.Round(c.z + z));
                        foreach (var tc in CompsNear(p, 15.2f))
                            AlbeVik.RestoreOp.ApplyHere(tc, p, 10f, 1f);
                    }
                yield return Rt(1.5f);
            }
        }
        // Terrain seams along a zone line: a control scan, a deep pit near the
        // line, then (with AdvancedTerrainModifiers) the rip reproduced with
        // seam_fix off and checked again with it on, another player's edit,
        // and a repair by levelling across the line.
        static IEnumerator SeamTest()
        {
            // Needs a player, the lower_v2 prefab and a current balance. Without these the test
            // fails at once, before any state is changed.
            var player = Player.m_localPlayer;
            var scene = ZNetScene.instance;
            var lower = scene != null ? scene.GetPrefab("lower_v2") : null;
            if (player == null || lower == null || PrireTo.Balance.Current == null)
            {
                Fail("seamtest", "needs a player, the lower_v2 prefab and a balance");
                yield break;
            }
            // Restored in the finally block at the end. AtmSet(0f) both zeroes the offset and
            // reports whether AdvancedTerrainModifiers is loaded.
            bool oldSeamFix = PrireTo.Balance.Current.SeamFix;
            bool atm = AtmSet(0f);
            float water = ZoneSystem.instance.m_waterLevel;
            float lineX = 0f;
            float lineZ = 0f;
            bool found = false;
            var trees = new List<Vector3>();
            // Up to 16 attempts. Each one reloads trees and building pieces at the current
            // position, tries candidate spots, and hops 90 m if none passes.
            for (int hop = 0; hop < 16 && !found; hop++)
            {
                var pos = player.transform.position;
                trees.Clear();
                foreach (var t in UnityEngine.Object.FindObjectsOfType<TreeBase>())
                    trees.Add(t.transform.position);
                var pieces = new List<Piece>(UnityEngine.Object.FindObjectsOfType<Piece>());
                // Nearest line of the form 32 + 64k. For example, pos.x = 100 gives round(68/64) =
                // 1, so 96. The second candidate is then 160, the next line on the player's side.
                float nearest = 32f + 64f * Mathf.Round((pos.x - 32f) / 64f);
                foreach (var x in new[]{ nearest, nearest + (pos.x > nearest ? 64f : -64f) })
                {
                    // Candidate z values are tried in the order 0, ±20 and ±40 m from the rounded
                    // player z.
                    foreach (var dz in new[]{ 0f, 20f, -20f, 40f, -40f })
                    {
                        float z = Mathf.Round(pos.z + dz);
                        // The reference height is taken 4 m west of the line, where the Lower
                        // ground clicks later dig.
                        float ground = ZoneSystem.instance.GetGroundHeight(new Vector3(x - 4f, 0f, z));
                        // The reference must be over 2 m above water. Every point on a 5 × 5 grid
                        // (±14 m, 7 m steps) must be over 1 m above water and within 6 m of the
                        // reference.
                        bool ok = ground > water + 2f;
                        for (float ox = -14f; ox <= 14f && ok; ox += 7f)
                            for (float oz = -14f; oz <= 14f && ok; oz += 7f)
                            {
                                float h = ZoneSystem.instance.GetGroundHeight(new Vector3(x + ox, 0f, z + oz));
                                if (h < water + 1f || Mathf.Abs(h - ground) > 6f) ok = false;
                            }
                        if (ok)
                            foreach (var pc in pieces)
                            {
                                if (pc == null) continue;
                                // Any building piece within 25 m horizontally of the line point
                                // rejects the spot.
                                var v = pc.transform.position - new Vector3(x, ground, z); v.y = 0f;
                                if (v.magnitude < 25f) { ok = false; break; }
                            }
                        if (ok)
                            foreach (var tp in trees)
                            {
                                // Any tree within 6 m of the dig point rejects the spot.
                                var v = tp - new Vector3(x - 4f, ground, z); v.y = 0f;
                                if (v.magnitude < 6f) { ok = false; break; }
                            }
                        if (ok) { found = true; lineX = x; lineZ = z; break; }
                    }
                    if (found) break;
                }
                if (found) break;
                var hopRun = Hop(90f);
                while (hopRun.MoveNext()) yield return hopRun.Current;
                yield return Rt(3f);
            }
            if (!found)
            {
                Skip("seamtest", "no flat, dry, unbuilt spot by a zone line (no tree within 6 m of the dig) found in 16 hops");
                yield break;
            }
            var line = new Vector3(lineX, ZoneSystem.instance.GetGroundHeight(new Vector3(lineX, 0f, lineZ)), lineZ);
            Log("seamtest: zone line x = " + N(lineX, "0") + ", z " + N(lineZ, "0") + ", ground "
                + N(line.y, "0.0") + "; ATM " + (atm ? "loaded" : "NOT loaded"));
            try
            {
                // The player stands 18 m west of and 18 m along +z from the line point, so they
                // are clear of the dig.
                var stand = new Vector3(lineX - 18f, 0f, lineZ + 18f);
                stand.y = ZoneSystem.instance.GetGroundHeight(stand) + 0.5f;
                player.transform.position = stand;
            }
            catch (Exception ex) { Log("seamtest: setup " + ex.Message); }
            yield return Rt(2f);
            var control = AlbeVik.SeamScan.Scan(line, 20f);
            SeamLog("seamtest control", control);
            // The control scan needs at least one scanned point and gaps under 1 cm in both the
            // drawn and the saved heights.
            Check("seamtest: control - no seam gap within 20 m (< 0.01 m drawn and saved)",
                control.Points > 0 && control.MaxDrawn < 0.01f && control.MaxSaved < 0.01f, control.Text());
            // The pit is 6 m west of the line, levelled to 12 m below the local ground.
            var pit = new Vector3(lineX - 6f, 0f, lineZ);
            pit.y = ZoneSystem.instance.GetGroundHeight(pit);
            foreach (var tc in CompsNear(pit, 4f))
                AlbeVik.LevelOp.Send(tc, pit, 2f, pit.y - 12f);
            yield return Rt(2.5f);
            var pitScan = AlbeVik.SeamScan.Scan(line, 20f);
            SeamLog("seamtest pit", pitScan);
            Check("seamtest: a 12 m deep 4 x 4 m pit 6 m from the line leaves no seam gap",
                pitScan.MaxDrawn < 0.01f && pitScan.MaxSaved < 0.01f, pitScan.Text());
            // Without the mod only the area is restored. SeamFix has not been touched yet, so
            // leaving early here skips nothing that needs restoring.
            if (!atm)
            {
                Skip("seamtest: cause A / B (fail-first and fixed)",
                    "AdvancedTerrainModifiers is not loaded - its scroll offset is the cause; nothing to reproduce");
                var skipRestore = RestoreArea(line, 22f);
                while (skipRestore.MoveNext()) yield return skipRestore.Current;
                yield break;
            }
            // The east patch's operation count is read before and after the clicks to see whether
            // it received the edits.
            var east = TerrainComp.FindTerrainCompiler(new Vector3(lineX + 4f, line.y, lineZ));
            TerrainComp.FindTerrainCompiler(new Vector3(lineX - 4f, line.y, lineZ));
            try
            {
                // Fail-first A: with the fix off and an 8.5 m offset, ten Lower ground clicks 4 m
                // west must tear the seam by more than 0.5 m in both the drawn and the saved data.
                PrireTo.Balance.Current.SeamFix = false;
                AtmSet(8.5f);
                int opsBefore = AlbeVik.SeamScan.Operations(east);
                var clicks = LowerClicks(lower, lineX - 4f, lineZ, 10);
                while (clicks.MoveNext()) yield return clicks.Current;
                var rip = AlbeVik.SeamScan.Scan(line, 20f);
                SeamLog("seamtest rip (fix off)", rip);
                bool reproduced = rip.MaxDrawn > 0.5f && rip.MaxSaved > 0.5f;
                Check("seamtest: fail-first A - seam_fix OFF, ATM +8.5 m, 10 Lower ground 4 m from the line: a rip > 0.5 m (drawn AND saved)"
                    + (reproduced ? "" : " - INVALID: the bug was not reproduced, so the fixed pass proves nothing"),
                    reproduced,
                    rip.Text() + "; east patch operations " + opsBefore + " -> " + AlbeVik.SeamScan.Operations(east));
                // The camera is 1.5 m west of the line, 9 m back along -z and 1.5 m above the dig
                // ground. It looks along +z, tilted by 10.
                SetCam(new Vector3(lineX - 1.5f,
                    ZoneSystem.instance.GetGroundHeight(new Vector3(lineX - 4f, 0f, lineZ)) + 1.5f, lineZ - 9f), 0f, 10f);
                yield return Rt(2f);
                Directory.CreateDirectory(OutDir);
                ScreenCapture.CaptureScreenshot(Path.Combine(OutDir, "rip_before.png"));
                yield return Rt(1.5f);
                CamOff();
                // The offset goes back to 0 before each restore, so every restore runs without the
                // offset.
                AtmSet(0f);
                var restore = RestoreArea(line, 22f);
                while (restore.MoveNext()) yield return restore.Current;
                var restored = AlbeVik.SeamScan.Scan(line, 20f);
                Log("seamtest: after restoring the area: " + restored.Text());

                PrireTo.Balance.Current.SeamFix = true;
                AtmSet(8.5f);
                int fixedBefore = AlbeVik.SeamScan.Operations(east);
                clicks = LowerClicks(lower, lineX - 4f, lineZ, 10);
                while (clicks.MoveNext()) yield return clicks.Current;
                int fixedAfter = AlbeVik.SeamScan.Operations(east);
                var fixedScan = AlbeVik.SeamScan.Scan(line, 20f);
                SeamLog("seamtest fixed", fixedScan);
                // This only passes if the rip was reproduced, so a fix cannot pass when the bug
                // never appeared. The east patch must also gain at least 10 operations.
                Check("seamtest: FIXED A - the same 10 clicks with seam_fix ON: no seam gap (< 0.01 m drawn and saved) and the east patch got the 10 operations",
                    reproduced && fixedScan.MaxDrawn < 0.01f && fixedScan.MaxSaved < 0.01f && fixedAfter - fixedBefore >= 10,
                    fixedScan.Text() + "; east patch operations " + fixedBefore + " -> " + fixedAfter);
                SetCam(new Vector3(lineX - 1.5f,
                    ZoneSystem.instance.GetGroundHeight(new Vector3(lineX - 4f, 0f, lineZ)) + 1.5f, lineZ - 9f), 0f, 10f);
                yield return Rt(2f);
                ScreenCapture.CaptureScreenshot(Path.Combine(OutDir, "rip_after.png"));
                yield return Rt(1.5f);
                CamOff();
                AtmSet(0f);
                restore = RestoreArea(line, 22f);
                while (restore.MoveNext()) yield return restore.Current;

                // Another player's Lower ground: seam_fix off, on, and a plain one.
                var foreign = new Vector3(lineX - 20f, 0f, lineZ);
                foreign.y = ZoneSystem.instance.GetGroundHeight(foreign);
                var comp = TerrainComp.FindTerrainCompiler(foreign);
                var footprints = new float[3];
                bool called = true;
                // k = 0: fix off with an 8.5 m offset. k = 1: fix on with the offset. k = 2: fix
                // on with no offset, the plain baseline. Each run snapshots the saved data, sends
                // one foreign Lower ground, measures the footprint against the snapshot, then
                // restores the area.
                for (int k = 0; k < 3; k++)
                {
                    PrireTo.Balance.Current.SeamFix = k != 0;
                    AtmSet(k == 2 ? 0f : 8.5f);
                    var saved = SavedCopy(comp);
                    foreign.y = ZoneSystem.instance.GetGroundHeight(foreign);
                    // If the compiler is missing or ForeignLower returns false, the loop stops and
                    // section B is reported as failed rather than checked.
                    if (comp == null || !ForeignLower(comp, foreign)) { called = false; break; }
                    yield return Rt(1.5f);
                    footprints[k] = Footprint(comp, saved, foreign);
                    AtmSet(0f);
                    restore = RestoreArea(foreign, 12f);
                    while (restore.MoveNext()) yield return restore.Current;
                }
                if (!called)
                    Fail("seamtest: B (another player's edit)", "TerrainComp.RPC_ApplyOperation could not be called");
                else
                {
                    Check("seamtest: fail-first B - seam_fix OFF: our ATM offset resizes another player's Lower ground (footprint about 10 m)",
                        footprints[0] >= 8f, "footprint " + N(footprints[0], "0.0") + " m");
                    // With the fix on, the footprint must be non-zero, at most 2.2 m, and within
                    // 0.5 m of the plain baseline.
                    Check("seamtest: FIXED B - seam_fix ON: another player's Lower ground keeps its own size (<= 1.5 m + grid, = a plain one within 0.5 m)",
                        footprints[1] > 0f && footprints[1] <= 2.2f && Mathf.Abs(footprints[1] - footprints[2]) <= 0.5f,
                        "footprint " + N(footprints[1], "0.0") + " m, plain lower_v2 " + N(footprints[2], "0.0") + " m");
                }

                // Repair: the rip is recreated with the fix off, the offset is cleared, and then
                // the line is levelled to the trench floor.
                PrireTo.Balance.Current.SeamFix = false;
                AtmSet(8.5f);
                clicks = LowerClicks(lower, lineX - 4f, lineZ, 10);
                while (clicks.MoveNext()) yield return clicks.Current;
                AtmSet(0f);
                var ripped = AlbeVik.SeamScan.Scan(line, 20f);
                float floor = ZoneSystem.instance.GetGroundHeight(new Vector3(lineX - 4f, 0f, lineZ));
                // Seven level points run along the line at dz = -12, -8, …, 12. Each one sets
                // height to the floor measured 4 m west.
                for (float dz = -12f; dz <= 12f; dz += 4f)
                {
                    var p = new Vector3(lineX, floor, lineZ + dz);
                    foreach (var tc in CompsNear(p, 3f))
                        AlbeVik.LevelOp.Send(tc, p, 2f, floor);
                }
                yield return Rt(2.5f);
                var repaired = AlbeVik.SeamScan.Scan(line, 20f);
                SeamLog("seamtest repaired", repaired);
                Check("seamtest: REPAIR - a rip (" + N(ripped.MaxDrawn, "0.00")
                    + " m) levelled across the line at the trench floor with the 4 x 4 Level message: no gap, saved data agrees",
                    ripped.MaxDrawn > 0.5f && repaired.MaxDrawn < 0.01f && repaired.MaxSaved < 0.01f, repaired.Text());
            }
            finally
            {
                // Runs whether the phases finish or throw: puts back the saved SeamFix, zeroes the
                // offset and releases the camera.
                PrireTo.Balance.Current.SeamFix = oldSeamFix;
                AtmSet(0f);
                CamOff();
            }
            // Runs after the finally block, so the area is also restored when section B stopped
            // early.
            var finalRestore = RestoreArea(line, 22f);
            while (finalRestore.MoveNext()) yield return finalRestore.Current;
            var afterScan = AlbeVik.SeamScan.Scan(line, 20f);
            Log("seamtest: area restored: " + afterScan.Text());
        }
    }
}
