/*
 * Three coroutine tests set up scenes in the running game, record pass or fail results and save
 * PNG screenshots to AutoTest.OutDir. ArchTabShot equips the Hammer and opens the build menu,
 * reaching private BuildUi members through HarmonyLib reflection, then checks the Categories tab
 * names and photographs the selected tab. GrandGateViewWalls and FenceShots follow one pattern:
 * search rings of candidate points in front of the player for a dry, flat spot with few trees,
 * spawn pieces there and force clear midday through EnvMan debug fields. Each then places the
 * camera with AutoTest.SetCam, captures the shots, kills what it spawned, turns the camera off and
 * resets the EnvMan fields. GrandGateViewWalls also measures light leaking at the gate–wall
 * junction and runs a control pass that must trip that measurement.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SelvaVo
{
    internal static partial class AutoTest
    {
        /// <summary>
        /// Equips the Hammer and opens the build menu. Checks that the Categories
        /// list holds "ZalneNex Architecture" and none of the old tabs, selects that
        /// tab and takes a screenshot of it.
        /// </summary>
        private static IEnumerator ArchTabShot()
        {
            // The player is needed to equip the tool and the HUD to open the build menu; if either
            // is missing the test fails before it changes anything.
            Player player = Player.m_localPlayer;
            if (player == null || Hud.instance == null)
            {
                AutoTest.Fail("archtabshot", "no player / HUD");
                yield break;
            }
            ItemDrop.ItemData hammer = AutoTest.GetTool(player, "Hammer");
            if (hammer == null)
            {
                AutoTest.Fail("archtabshot", "no Hammer item");
                yield break;
            }
            // There are at most three equip attempts, each followed by yielding AutoTest.Rt(1f),
            // and the loop stops as soon as the Hammer shows as equipped; the check after the loop
            // catches the case where all three attempts failed.
            for (int attempt = 0; attempt < 3 && !player.IsItemEquiped(hammer); attempt++)
            {
                player.EquipItem(hammer, false);
                yield return AutoTest.Rt(1f);
            }
            if (!player.IsItemEquiped(hammer))
            {
                AutoTest.Fail("archtabshot", "could not equip the Hammer");
                yield break;
            }
            // This runs with the Hammer equipped and before the menu is opened and read, so the
            // Categories list checked below is read after it.
            PrireTo.ArchTab.ApplyAndRefresh();
            yield return AutoTest.Rt(0.5f);

            // These results are declared outside both try blocks so the second block and the Check
            // can read them even when a step throws; int.MinValue in archTagId means no matching
            // tab was found.
            object buildUi = null;
            List<string> tabNames = new List<string>();
            int archTagId = int.MinValue;
            bool oldTabFound = false;
            try
            {
                // The menu is toggled only when it is hidden, because toggling an already open
                // menu would flip its state.
                if (!Hud.IsPieceSelectionVisible())
                    Hud.instance.TogglePieceSelection();
                // m_buildUi, SelectPieceList, m_tagButtons and OnSelectTag are reached by name
                // through AccessTools; a null m_buildUi skips the selection and leaves tagButtons
                // null further down.
                buildUi = AccessTools.Field(typeof(Hud), "m_buildUi").GetValue(Hud.instance);
                if (buildUi != null)
                {
                    MethodInfo selectPieceList = AccessTools.Method(typeof(BuildUi), "SelectPieceList", new[] { typeof(int), typeof(bool) });
                    selectPieceList.Invoke(buildUi, new object[] { 0, false });
                }
            }
            catch (System.Exception openError)
            {
                // A failure here is only logged; the Categories check below still runs and fails
                // if no tab could be read.
                AutoTest.Log("archtabshot: opening the build menu failed: " + openError.Message);
            }
            yield return AutoTest.Rt(1f);

            try
            {
                IList tagButtons = buildUi != null
                    ? AccessTools.Field(typeof(BuildUi), "m_tagButtons").GetValue(buildUi) as IList
                    : null;
                if (tagButtons != null)
                {
                    // Only tag buttons active in the hierarchy are counted, so hidden tabs neither
                    // appear in the detail list nor satisfy or break the check; each label is
                    // localized when Localization exists, otherwise the raw display name is used.
                    foreach (object entry in tagButtons)
                    {
                        BuildUiTagButton button = entry as BuildUiTagButton;
                        if (button == null || !button.gameObject.activeInHierarchy)
                            continue;
                        string name = button.m_displayName ?? "";
                        string text = Localization.instance != null ? Localization.instance.Localize(name) : name;
                        tabNames.Add(text);
                        // A tab matches either on its localized text or on a raw name that
                        // contains the token in any letter case; if several buttons match, the
                        // last one's tag id is kept.
                        if (text == "ZalneNex Architecture" || name.ToLowerInvariant().Contains("zalnenex_architecture"))
                            archTagId = button.m_tagId;
                        // Only the localized text is compared, by exact match, with each entry of
                        // PrireTo.ArchTab.OldTabs; one hit anywhere in the list is enough to fail
                        // the check.
                        foreach (string oldTab in PrireTo.ArchTab.OldTabs)
                        {
                            if (text == oldTab)
                                oldTabFound = true;
                        }
                    }
                }
                // The found tab is selected so that the screenshot shows its pieces; without a
                // match nothing is selected and the menu stays on its current tab.
                if (archTagId != int.MinValue)
                {
                    MethodInfo onSelectTag = AccessTools.Method(typeof(BuildUi), "OnSelectTag");
                    onSelectTag.Invoke(buildUi, new object[] { archTagId });
                }
            }
            catch (System.Exception readError)
            {
                AutoTest.Log("archtabshot: reading the Categories list failed: " + readError.Message);
            }
            // The check passes only when the tab was found and no old tab was seen; the detail
            // text counts and joins every active label, for example "2 entries: A | B".
            AutoTest.Check("archtabshot: the build menu's Categories list has \"ZalneNex Architecture\" and no Arch / Octagon / Longhouse entry", archTagId != int.MinValue && !oldTabFound, tabNames.Count + " entries: " + string.Join(" | ", tabNames.ToArray()));
            yield return AutoTest.Rt(1.5f);

            // CreateDirectory does nothing when the folder already exists, so repeated runs
            // overwrite archtab.png.
            Directory.CreateDirectory(AutoTest.OutDir);
            string shotPath = Path.Combine(AutoTest.OutDir, "archtab.png");
            ScreenCapture.CaptureScreenshot(shotPath);
            yield return AutoTest.Rt(1.5f);

            AutoTest.Log("archtabshot: screenshot " + shotPath);
            // Cleanup errors are swallowed so that closing the menu or unequipping cannot throw
            // after the result has been recorded.
            try
            {
                Hud.HidePieceSelection();
                player.UnequipItem(hammer, false);
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Reads the snap points of the Grand Wood gate and the woodwall, finds a
        /// flat spot with as few trees as possible, spawns a pair of gates with
        /// three wall columns on each side and photographs the front and the
        /// hinge-post junction from an inside (30 deg) and a straight camera. Each
        /// junction shot is measured for light leaking between gate and wall.
        /// The fail-first control then moves the walls next to the post 3 cm away
        /// and the same shots must trip the leak detector.
        /// </summary>
        private static IEnumerator GrandGateViewWalls()
        {
            Player player = Player.m_localPlayer;
            ZNetScene scene = ZNetScene.instance;
            // A missing prefab makes the test Skip rather than Fail.
            GameObject gatePrefab = scene != null ? scene.GetPrefab("BFP_HeavyGate_wood_grand_dh") : null;
            GameObject wallPrefab = scene != null ? scene.GetPrefab("woodwall") : null;
            if (player == null || gatePrefab == null || wallPrefab == null)
            {
                AutoTest.Skip("grandgateview walls", "no player / Grand Wood Gate / woodwall");
                yield break;
            }
            List<Vector3> gateSnaps = CalvaTec.GateGeo.Snaps(gatePrefab);
            List<Vector3> wallSnaps = CalvaTec.GateGeo.Snaps(wallPrefab);
            // gateEdge and wallEdge are the largest |x| among the snap points, the half-widths
            // from the pivot; wallHeight is the vertical snap extent used to stack a second row,
            // e.g. wall snaps at x = ±1 and y = 0 and 2 give wallEdge 1 and wallHeight 2.
            float gateEdge = 0f;
            float wallEdge = 0f;
            float gateMinY = CalvaTec.GrandGatesTest.MinY(gateSnaps);
            float wallMinY = CalvaTec.GrandGatesTest.MinY(wallSnaps);
            float wallMaxY = float.MinValue;
            foreach (Vector3 snap in gateSnaps)
                gateEdge = Mathf.Max(gateEdge, Mathf.Abs(snap.x));
            foreach (Vector3 snap in wallSnaps)
            {
                wallEdge = Mathf.Max(wallEdge, Mathf.Abs(snap.x));
                wallMaxY = Mathf.Max(wallMaxY, snap.y);
            }
            float wallHeight = wallMaxY - wallMinY;
            List<GameObject> spawned = new List<GameObject>();
            List<GameObject> postWalls = new List<GameObject>();

            // Forward is flattened to the horizontal and falls back to world +Z when the player
            // looks almost straight up or down; right = Cross(up, forward) is then the horizontal
            // right of that direction.
            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.01f)
                forward = Vector3.forward;
            forward.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            // The EnvMan debug values are saved here and written back at the end.
            string oldEnv = EnvMan.instance != null ? EnvMan.instance.m_debugEnv : "";
            bool oldDebugTimeOfDay = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            float oldDebugTime = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0f;
            // Each side holds one gate 2·gateEdge wide and three walls 2·wallEdge wide each, plus
            // a 1 m margin; gateEdge 2 and wallEdge 1 give 4 + 6 + 1 = 11 m.
            float halfSpan = 2f * gateEdge + 6f * wallEdge + 1f;

            float waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            List<Vector3> trees = new List<Vector3>();
            foreach (TreeBase tree in Object.FindObjectsOfType<TreeBase>())
                trees.Add(tree.transform.position);
            // This fallback, 10 m ahead at the player's own height, is kept only when every
            // candidate is under water.
            Vector3 spot = player.transform.position + forward * 10f;
            float spread = float.MaxValue;
            int treesNear = int.MaxValue;
            // Rings of radius 0 to 100 m in 10 m steps are sampled around the point 10 m ahead:
            // radius 0 gives one candidate and every other ring gives 12 at 30° steps, converted
            // to radians, for at most 121 candidates.
            for (float radius = 0f; radius <= 100f; radius += 10f)
            {
                int step = 0;
                while (step < (radius == 0f ? 1 : 12))
                {
                    float angle = step * 30f * 0.017453292f;
                    Vector3 candidate = player.transform.position + forward * 10f + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * radius;
                    float ground = ZoneSystem.instance.GetGroundHeight(candidate);
                    // Candidates whose ground is below water level plus 1 m are skipped; the
                    // negated comparison also skips a NaN height.
                    if (!(ground < waterLevel + 1f))
                    {
                        float candidateSpread = 0f;
                        // The spread is the largest height difference between the candidate and
                        // six probes: 3 m ahead, 8 m behind, both ends of the span and both
                        // half-way points.
                        Vector3[] probes = new Vector3[6]
                        {
                            forward * 3f,
                            -forward * 8f,
                            right * halfSpan,
                            -right * halfSpan,
                            right * halfSpan * 0.5f,
                            -right * halfSpan * 0.5f
                        };
                        for (int probeIndex = 0; probeIndex < probes.Length; probeIndex++)
                        {
                            Vector3 probe = probes[probeIndex];
                            candidateSpread = Mathf.Max(candidateSpread, Mathf.Abs(ZoneSystem.instance.GetGroundHeight(candidate + probe) - ground));
                        }
                        int candidateTrees = 0;
                        foreach (Vector3 treePos in trees)
                        {
                            Vector3 toTree = treePos - candidate;
                            toTree.y = 0f;
                            // Trees are counted by horizontal distance within halfSpan + 8 m of
                            // the candidate.
                            if (toTree.magnitude < halfSpan + 8f)
                                candidateTrees++;
                        }
                        // Fewer trees wins and equal counts go to the flatter candidate; the
                        // stored spot takes the candidate's ground height as its y.
                        if (candidateTrees < treesNear || (candidateTrees == treesNear && candidateSpread < spread))
                        {
                            treesNear = candidateTrees;
                            spread = candidateSpread;
                            spot = new Vector3(candidate.x, ground, candidate.z);
                        }
                        // The break leaves only the current ring; the radius loop carries on, but
                        // later candidates replace the spot only when they beat it by the rule
                        // above.
                        if (treesNear == 0 && spread < 0.4f)
                            break;
                    }
                    step++;
                }
            }
            // groundY is copied from spot.y, so the groundY - spot.y terms below are zero.
            float groundY = spot.y;

            Quaternion facing = Quaternion.LookRotation(forward);
            // The left gate is turned 180° so the pair mirrors about the centre.
            Quaternion facingBack = facing * Quaternion.Euler(0f, 180f, 0f);
            try
            {
                // Unlike FenceShots this test only logs the nearby trees and does not remove them.
                if (treesNear > 0)
                    AutoTest.Log("grandgateview walls: " + treesNear + " tree(s) stand within reach of the best spot - left standing (they may show in the pictures)");
                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugTimeOfDay = true;
                    EnvMan.instance.m_debugTime = 0.5f;
                    EnvMan.instance.m_debugEnv = "Clear";
                }
                // The player is moved 25 m behind the spot, farther back than the 7 m front
                // camera.
                Vector3 playerSpot = spot - forward * 25f;
                playerSpot.y = ZoneSystem.instance.GetGroundHeight(playerSpot) + 0.5f;
                player.transform.position = playerSpot;
                // Each gate pivot is gateEdge to one side, so the two gates meet at the spot and
                // their outer edges lie at ±2·gateEdge; the -gateMinY lift puts the lowest snap
                // point at ground height.
                GameObject rightGate = Object.Instantiate(gatePrefab, spot + right * gateEdge + Vector3.up * (groundY - spot.y - gateMinY), facing);
                GameObject leftGate = Object.Instantiate(gatePrefab, spot - right * gateEdge + Vector3.up * (groundY - spot.y - gateMinY), facingBack);
                spawned.Add(leftGate);
                spawned.Add(rightGate);
                // Wall centres sit at 2·gateEdge + wallEdge + 2·wallEdge·column on each side, e.g.
                // 5, 7 and 9 m for gateEdge 2 and wallEdge 1, so the first wall spans 4 to 6 m and
                // touches the gate's outer edge at 4; two levels per column give 12 walls.
                for (int sideSign = -1; sideSign <= 1; sideSign += 2)
                {
                    for (int column = 0; column < 3; column++)
                    {
                        for (int level = 0; level < 2; level++)
                        {
                            Vector3 wallPos = spot + right * (sideSign * (2f * gateEdge + wallEdge + 2f * wallEdge * column)) + Vector3.up * (level * wallHeight - wallMinY);
                            GameObject wall = Object.Instantiate(wallPrefab, wallPos, facing);
                            spawned.Add(wall);
                            // The two right-side first-column walls are the ones at the measured
                            // junction and the ones shifted in the control pass.
                            if (sideSign > 0 && column == 0)
                                postWalls.Add(wall);
                        }
                    }
                }
                AutoTest.Log("grandgateview walls: spot " + spot.ToString("F1") + " (ground spread " + AutoTest.N(spread, "0.00") + " m), 2 Grand Wood Gates + " + (spawned.Count - 2) + " woodwalls, gate edge " + AutoTest.N(gateEdge, "0.000") + " m, wall edge " + AutoTest.N(wallEdge, "0.000") + " m");
            }
            catch (System.Exception setupError)
            {
                // A failed setup is only logged; the camera moves and shots still run, and the
                // Checks report whatever the detector returns.
                AutoTest.Log("grandgateview walls: setup failed " + setupError.Message);
            }
            yield return AutoTest.Rt(5f);

            Directory.CreateDirectory(AutoTest.OutDir);
            // The front camera stands 7 m behind the spot at 1.6 m above the ground there;
            // Atan2(x, z) converted to degrees turns the forward direction into a yaw, with pitch
            // 0.
            Vector3 frontCam = spot - forward * 7f;
            frontCam.y = groundY + 1.6f;
            AutoTest.SetCam(frontCam, Mathf.Atan2(forward.x, forward.z) * 57.29578f, 0f);
            yield return AutoTest.Rt(2.5f);

            ScreenCapture.CaptureScreenshot(Path.Combine(AutoTest.OutDir, "grandgates_walls_front.png"));
            yield return AutoTest.Rt(1.5f);

            // The junction is where the right gate's outer edge meets the first wall column, 1.6 m
            // above the ground at the spot.
            Vector3 junction = spot + right * (2f * gateEdge) + Vector3.up * 1.6f;
            float sin30 = Mathf.Sin(0.5235988f);
            float cos30 = Mathf.Cos(0.5235988f);
            // Both cameras sit 1.2 m from the junction: the first is turned 30° off forward toward
            // -right, the side the gates are on, and the second is straight in front.
            Vector3[] cams = new Vector3[2]
            {
                junction + (forward * cos30 - right * sin30) * 1.2f,
                junction + forward * 1.2f
            };
            string[] shotNames = new string[2]
            {
                "grandgates_walls_inside",
                "grandgates_walls_straight"
            };
            float[] leaks = new float[2];
            float[] controlLeaks = new float[2];
            // Pass 0 measures the build as placed; pass 1 is the control, taken after the post
            // walls have been shifted.
            for (int pass = 0; pass < 2; pass++)
            {
                if (pass == 1)
                {
                    // The two post walls move 3 cm along +right, away from the gate, which opens a
                    // gap at the junction.
                    foreach (GameObject wall in postWalls)
                    {
                        if (wall != null)
                            wall.transform.position += right * 0.03f;
                    }
                    yield return AutoTest.Rt(1.5f);
                }
                for (int shot = 0; shot < cams.Length; shot++)
                {
                    // The yaw is taken from the horizontal direction to the junction, so each
                    // camera looks at it level.
                    Vector3 look = junction - cams[shot];
                    look.y = 0f;
                    AutoTest.SetCam(cams[shot], Mathf.Atan2(look.x, look.z) * 57.29578f, 0f);
                    yield return AutoTest.Rt(2f);

                    if (pass == 0)
                        ScreenCapture.CaptureScreenshot(Path.Combine(AutoTest.OutDir, shotNames[shot] + ".png"));
                    else
                        ScreenCapture.CaptureScreenshot(Path.Combine(AutoTest.OutDir, shotNames[shot] + "_control3cm.png"));
                    yield return AutoTest.Rt(1f);

                    // CaptureScreenshotAsTexture reads the finished frame, so the capture waits
                    // for the end of the frame first.
                    yield return new WaitForEndOfFrame();

                    Texture2D capture = null;
                    // A leak of -1 marks a detector failure, and the Check below treats any
                    // negative value as a fail.
                    float leak = -1f;
                    try
                    {
                        capture = ScreenCapture.CaptureScreenshotAsTexture();
                        // The detector receives the junction point pushed AutoTest.GateWallFace()
                        // along forward, the right axis and the ground height.
                        leak = AutoTest.LeakFraction(capture, spot + right * (2f * gateEdge) + forward * AutoTest.GateWallFace(), right, groundY);
                    }
                    catch (System.Exception detectError)
                    {
                        AutoTest.Log("grandgateview walls: detector failed " + detectError.Message);
                    }
                    finally
                    {
                        // The captured texture is destroyed in finally, so each of the four
                        // captures is freed even when the detector throws.
                        if (capture != null)
                            Object.Destroy(capture);
                    }
                    if (pass == 0)
                        leaks[shot] = leak;
                    else
                        controlLeaks[shot] = leak;
                }
            }

            // This passes only when both baseline shots were measured and both leaks are under 5
            // %.
            AutoTest.Check("grandgateview walls: no light between the Grand Wood Gate's hinge post and the snapped walls (leak < 5 % of the junction band, inside 30 deg and straight)", leaks[0] >= 0f && leaks[1] >= 0f && leaks[0] < 0.05f && leaks[1] < 0.05f, "inside " + AutoTest.N(leaks[0] * 100f, "0.0") + " %, straight " + AutoTest.N(leaks[1] * 100f, "0.0") + " %");
            bool controlTripped = false;
            for (int index = 0; index < 2; index++)
            {
                // The control trips on a camera whose leak is at least 5 % and at least twice its
                // baseline, floored at 0.001: a baseline of 0.01 needs 0.05, a baseline of 0.04
                // needs 0.08, and a failed baseline of -1 needs 0.05.
                if (controlLeaks[index] >= 0.05f && controlLeaks[index] >= 2f * Mathf.Max(leaks[index], 0.001f))
                    controlTripped = true;
            }
            AutoTest.Check("grandgateview walls: CONTROL (fail-first for the detector) - the wall moved 3 cm away trips it on at least one camera", controlTripped, "inside " + AutoTest.N(controlLeaks[0] * 100f, "0.0") + " %, straight " + AutoTest.N(controlLeaks[1] * 100f, "0.0") + " %");
            AutoTest.Log("grandgateview walls: screenshots grandgates_walls_front / _inside / _straight (+ _control3cm) in " + AutoTest.OutDir);
            // Each kill has its own try, so one failure does not leave the remaining pieces in the
            // world.
            foreach (GameObject piece in spawned)
            {
                try
                {
                    AutoTest.Kill(piece);
                }
                catch (System.Exception)
                {
                }
            }
            AutoTest.CamOff();
            // The three EnvMan debug values saved before setup are written back.
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = oldDebugTimeOfDay;
                EnvMan.instance.m_debugTime = oldDebugTime;
                EnvMan.instance.m_debugEnv = oldEnv;
            }
        }

        /// <summary>
        /// Places the given pieces side by side on a flat spot in front of the
        /// player, clears the trees around it, and photographs the row from the
        /// front in a clear midday, then opens the doors and takes an angled shot.
        /// </summary>
        private static IEnumerator FenceShots(string step, string[] row, float[] widths, float gap, string file, float back, float up, float pitch, float sideBack, float side, float pitch2)
        {
            // Without a player the step only logs and returns, recording no Check.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                AutoTest.Log(step + ": no player");
                yield break;
            }
            // Doors are collected while spawning so they can be opened before the angle shot.
            List<GameObject> spawned = new List<GameObject>();
            List<Door> doors = new List<Door>();
            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.01f)
                forward = Vector3.forward;
            forward.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            string oldEnv = EnvMan.instance != null ? EnvMan.instance.m_debugEnv : "";
            float rowWidth = 0f;
            foreach (float width in widths)
                rowWidth += width;
            // The row width is the sum of the widths plus one gap between each pair, e.g. widths 2
            // and 3 with gap 0.5 give 5.5 m and a halfSpan of 3.75 m.
            rowWidth += gap * (float)(widths.Length - 1);
            float halfSpan = rowWidth * 0.5f + 1f;
            List<Vector3> trees = new List<Vector3>();
            foreach (TreeBase tree in Object.FindObjectsOfType<TreeBase>())
                trees.Add(tree.transform.position);
            float waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // This fallback, 8 m ahead at the player's height, stays when no candidate passes the
            // water and flatness tests.
            Vector3 spot = player.transform.position + forward * 8f;
            int treesNear = int.MaxValue;
            // Rings of radius 0 to 90 m give at most 1 + 9·12 = 109 candidates, at the same 30°
            // steps as the gate test.
            for (float radius = 0f; radius <= 90f; radius += 10f)
            {
                int stepIndex = 0;
                while (stepIndex < (radius == 0f ? 1 : 12))
                {
                    float angle = (float)stepIndex * 30f * 0.017453292f;
                    Vector3 candidate = player.transform.position + forward * 8f + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * radius;
                    float ground = ZoneSystem.instance.GetGroundHeight(candidate);
                    if (!(ground < waterLevel + 1f))
                    {
                        float spread = 0f;
                        // The probes reach 6 m ahead, the front camera distance back behind, and
                        // both ends of the row.
                        Vector3[] probes = new Vector3[4]
                        {
                            forward * 6f,
                            -forward * back,
                            right * halfSpan,
                            -right * halfSpan
                        };
                        for (int probeIndex = 0; probeIndex < probes.Length; probeIndex++)
                        {
                            Vector3 probe = probes[probeIndex];
                            spread = Mathf.Max(spread, Mathf.Abs(ZoneSystem.instance.GetGroundHeight(candidate + probe) - ground));
                        }
                        // Candidates with more than 1.5 m of spread are dropped; flatness is not a
                        // tie-break here, so the first candidate with the fewest trees is kept.
                        if (!(spread > 1.5f))
                        {
                            int candidateTrees = 0;
                            foreach (Vector3 treePos in trees)
                            {
                                Vector3 toTree = treePos - candidate;
                                toTree.y = 0f;
                                // Trees are counted within halfSpan + 7 m, the same radius the
                                // clearing below uses.
                                if (toTree.magnitude < halfSpan + 7f)
                                    candidateTrees++;
                            }
                            if (candidateTrees < treesNear)
                            {
                                treesNear = candidateTrees;
                                spot = new Vector3(candidate.x, ground, candidate.z);
                            }
                            // The break leaves only the current ring; later rings cannot replace a
                            // spot that has zero trees, because that takes strictly fewer.
                            if (treesNear == 0)
                                break;
                        }
                    }
                    stepIndex++;
                }
            }
            try
            {
                int cleared = 0;
                // Trees within halfSpan + 7 m of the chosen spot that have a valid ZNetView are
                // destroyed through ZNetScene, with ownership claimed first when this client does
                // not hold it.
                foreach (TreeBase tree in Object.FindObjectsOfType<TreeBase>())
                {
                    Vector3 toTree = tree.transform.position - spot;
                    toTree.y = 0f;
                    ZNetView view = tree.GetComponent<ZNetView>();
                    if (!(toTree.magnitude > halfSpan + 7f) && !(view == null) && view.IsValid())
                    {
                        if (!view.IsOwner())
                            view.ClaimOwnership();
                        ZNetScene.instance.Destroy(tree.gameObject);
                        cleared++;
                    }
                }
                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugTimeOfDay = true;
                    EnvMan.instance.m_debugTime = 0.5f;
                    EnvMan.instance.m_debugEnv = "Clear";
                }
                // The player is moved halfSpan + 12 m to the right, beyond the end of the row.
                Vector3 playerSpot = spot + right * (halfSpan + 12f);
                playerSpot.y = ZoneSystem.instance.GetGroundHeight(playerSpot) + 0.5f;
                player.transform.position = playerSpot;
                // offset walks the row from left to right: with the example above the first centre
                // is -2.75 + 1 = -1.75, offset moves to -0.25 and the second centre is -0.25 + 1.5
                // = 1.25.
                float offset = (0f - rowWidth) * 0.5f;
                // Pieces face -forward, toward the front camera.
                Quaternion facing = Quaternion.LookRotation(-forward);
                List<string> placed = new List<string>();
                // row and widths are indexed together, so widths needs at least as many entries as
                // row.
                for (int index = 0; index < row.Length; index++)
                {
                    Vector3 piecePos = spot + right * (offset + widths[index] * 0.5f);
                    offset += widths[index] + gap;
                    GameObject prefab = ZNetScene.instance.GetPrefab(row[index]);
                    // Each piece sits on the ground under its own position, raised by
                    // CalvaTec.FenceSizesTest.Lift for its prefab.
                    piecePos.y = ZoneSystem.instance.GetGroundHeight(piecePos) + CalvaTec.FenceSizesTest.Lift(prefab);
                    GameObject piece = AutoTest.SpawnAt(row[index], piecePos);
                    // A piece that fails to spawn is logged as MISSING but keeps its slot, since
                    // offset has already advanced, so later pieces do not shift.
                    if (piece == null)
                    {
                        placed.Add(row[index] + " MISSING");
                        continue;
                    }
                    piece.transform.rotation = facing;
                    spawned.Add(piece);
                    Door door = piece.GetComponentInChildren<Door>();
                    if (door != null)
                        doors.Add(door);
                    placed.Add(row[index]);
                }
                AutoTest.Log(step + ": spot " + spot + " (trees near it before clearing " + treesNear + ", cleared " + cleared + "); left to right from the camera: " + string.Join(", ", placed.ToArray()));
            }
            catch (System.Exception setupError)
            {
                AutoTest.Log(step + ": setup failed " + setupError.Message);
            }
            yield return AutoTest.Rt(5f);

            Directory.CreateDirectory(AutoTest.OutDir);
            // The front camera stands back metres behind the spot, up metres above the higher of
            // its own ground and the spot, so dips in front do not drop it below the row.
            Vector3 frontCam = spot - forward * back;
            frontCam.y = Mathf.Max(ZoneSystem.instance.GetGroundHeight(frontCam), spot.y) + up;
            AutoTest.SetCam(frontCam, Mathf.Atan2(forward.x, forward.z) * 57.29578f, pitch);
            yield return AutoTest.Rt(2.5f);

            string frontShot = Path.Combine(AutoTest.OutDir, file + ".png");
            ScreenCapture.CaptureScreenshot(frontShot);
            yield return AutoTest.Rt(1.5f);

            // Every collected door is interacted with as the player; failures are ignored door by
            // door so the angle shot still runs.
            foreach (Door door in doors)
            {
                try
                {
                    if (door != null)
                        door.Interact(player, false, false);
                }
                catch (System.Exception)
                {
                }
            }
            // The angle camera stands sideBack behind and side along right, turned horizontally
            // toward the spot, with its own pitch pitch2.
            Vector3 angleCam = spot - forward * sideBack + right * side;
            angleCam.y = Mathf.Max(ZoneSystem.instance.GetGroundHeight(angleCam), spot.y) + up;
            Vector3 angleLook = spot - angleCam;
            angleLook.y = 0f;
            AutoTest.SetCam(angleCam, Mathf.Atan2(angleLook.x, angleLook.z) * 57.29578f, pitch2);
            yield return AutoTest.Rt(3f);

            string angleShot = Path.Combine(AutoTest.OutDir, file + "_angle.png");
            ScreenCapture.CaptureScreenshot(angleShot);
            yield return AutoTest.Rt(1.5f);

            AutoTest.Log(step + ": screenshots " + frontShot + " and " + angleShot + " (" + doors.Count + " door(s) opened for the angle shot)");
            foreach (GameObject piece in spawned)
            {
                try
                {
                    AutoTest.Kill(piece);
                }
                catch (System.Exception)
                {
                }
            }
            AutoTest.CamOff();
            // m_debugTimeOfDay is set to false and the saved environment name is restored.
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = false;
                EnvMan.instance.m_debugEnv = oldEnv;
            }
        }
    }
}
