/*
 * Runs one line of a test script, with the command word in c[0] and its arguments after it.
 * MoveNext switches on that word and does most commands at once: camera placement, terrain
 * levelling, object searches, tree clearing, global keys, weather and run limits. Commands that
 * need time (wait, goto, gotofound, shot, pit) store a real-time wait from Rt in current, record a
 * numbered resume state and return true; the next call finishes the step. The statics s_found and
 * s_haveFound carry a position between steps: findowner sets it, and gotofound and camfound read
 * it. Two Harmony postfixes start the menu coroutine once the start screen has started, and the
 * world coroutine once the local player spawns; both do so only while AutoTest.Enabled is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;

namespace SelvaVo
{
    internal static partial class AutoTest
    {
        private sealed partial class BasicRun : IEnumerator<object>, IEnumerator, IDisposable
        {
            // The state of one basic command (see the MoveNext below).
            public string[] c;
            /// <summary>
            /// The value handed to the runner; only meaningful after MoveNext has returned true.
            /// </summary>
            private object current;
            /// <summary>
            /// Case 0 dispatches the command and -1 means finished; the other values are the resume
            /// points used by the timed commands. The constructor's argument picks the entry state.
            /// </summary>
            private int resumeState;
            private Player player;
            /// <summary>
            /// gotoWaited counts the polled seconds of a goto teleport; the pit fields keep the
            /// parsed pit arguments and the levelling target.
            /// </summary>
            private float gotoX, gotoZ, gotoY, gotoWaited, pitX, pitZ, pitHalfWidth, pitDepth;
            private Vector3 pitCentre;
            private float pitGround;
            private List<Heightmap> pitHeightmaps;
            private int pitPatches;
            /// <summary>
            /// Poll counter for the gotofound teleport, kept apart from gotoWaited.
            /// </summary>
            private float foundWaited;
            /// <summary>
            /// Kept as a field so state 11 can log the path after the wait.
            /// </summary>
            private string shotPath;
            /// <summary>
            /// Runs one scripted command per fresh instance; returning true hands the value in current
            /// to the coroutine runner as the wait before the next resume, and resumeState records which
            /// case to resume at. Returning false ends the step.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                // The entry state is kept in a local because resumeState is set to -1 at the top of every
                // case, so a second call with no pending wait finishes at once.
                int state = resumeState;
                switch (state)
                {
                case 0:
                    resumeState = -1;
                    // The local player is read once per step; it may be null in the menu, so
                    // commands that need a player check player before using it.
                    player = Player.m_localPlayer;
                    // Arguments are read by position from c[1] on, so a command given too few
                    // words throws when an index past the end of c is read.
                    switch (c[0])
                    {
                    case "wait":
                        // Resuming at state 3 only clears the state, so the step ends right after
                        // the wait.
                        current = Rt(F(c[1]));
                        resumeState = 3;
                        return true;
                    // Arguments are position x y z in c[1..3], then yaw in c[4] and pitch in c[5].
                    case "cam":
                    {
                        GameCamera instance = GameCamera.instance;
                        if (instance == null)
                        {
                            break;
                        }
                        // The free-fly flag is private, so it is read by reflection. It is toggled
                        // only when off, because toggling a camera that is already free-flying
                        // would turn it off.
                        FieldInfo freeFlyField = AccessTools.Field(typeof(GameCamera), "m_freeFly");
                        if (!(bool)freeFlyField.GetValue(instance))
                        {
                            instance.ToggleFreeFly();
                        }
                        AccessTools.Field(typeof(GameCamera), "m_freeFlyYaw").SetValue(instance, F(c[4]));
                        AccessTools.Field(typeof(GameCamera), "m_freeFlyPitch").SetValue(instance, F(c[5]));
                        instance.transform.position = new Vector3(F(c[1]), F(c[2]), F(c[3]));
                        // Zeroing the free-fly velocity keeps leftover motion from moving the
                        // camera off the position just set. The set is skipped if the field is
                        // missing or has another type.
                        FieldInfo velocityField = AccessTools.Field(typeof(GameCamera), "m_freeFlyVel");
                        if (velocityField != null && velocityField.FieldType == typeof(Vector3))
                        {
                            velocityField.SetValue(instance, Vector3.zero);
                        }
                        break;
                    }
                    // Like cam, but c[2] is a height above the ground at (x, z). For example,
                    // "camg 100 5 200 90 10" puts the camera at y = Ground(100, 200) + 5.
                    case "camg":
                    {
                        float x = F(c[1]);
                        float z = F(c[3]);
                        float ground = Ground(x, z);
                        SetCam(new Vector3(x, ground + F(c[2]), z), F(c[4]), F(c[5]));
                        break;
                    }
                    case "seamscan":
                    {
                        // The radius defaults to 30 m when no argument is given. The scan is
                        // centred on the player, or on the world origin when there is no player.
                        float radius = ((c.Length > 1) ? F(c[1]) : 30f);
                        AlbeVik.SeamResult seamResult = AlbeVik.SeamScan.Scan((player != null) ? player.transform.position : Vector3.zero, radius);
                        SeamLog("seamscan", seamResult);
                        Pass("seamscan (read-only report, " + N(radius, "0") + " m)", seamResult.Text());
                        break;
                    }
                    case "pit":
                    {
                        pitX = F(c[1]);
                        pitZ = F(c[2]);
                        pitHalfWidth = F(c[3]);
                        pitDepth = F(c[4]);
                        // The centre is snapped to whole metres, so pitX 10.6 becomes 11.
                        // Mathf.Round sends .5 to the even neighbour, so 10.5 becomes 10.
                        pitCentre = new Vector3(Mathf.Round(pitX), 0f, Mathf.Round(pitZ));
                        // The ground is sampled from y = 500 so that the query point sits above
                        // the terrain.
                        pitGround = ZoneSystem.instance.GetGroundHeight(new Vector3(pitCentre.x, 500f, pitCentre.z));
                        pitCentre.y = pitGround;
                        pitHeightmaps = new List<Heightmap>();
                        // The search radius is padded by 2 m so that ground patches touching the
                        // pit's edge are levelled too.
                        Heightmap.FindHeightmap(pitCentre, pitHalfWidth + 2f, pitHeightmaps);
                        pitPatches = 0;
                        foreach (Heightmap item in pitHeightmaps)
                        {
                            TerrainComp terrainComp = item.GetAndCreateTerrainCompiler();
                            // The pit is levelled to the ground height minus the depth at the
                            // centre; pitPatches counts only the patches whose send succeeded.
                            if (terrainComp != null && AlbeVik.LevelOp.Send(terrainComp, pitCentre, pitHalfWidth, pitGround - pitDepth))
                            {
                                pitPatches++;
                            }
                        }
                        // pitHalfWidth is a half-width, so "pit x z 3 1" reports a 6 m square.
                        Log("pit " + (2f * pitHalfWidth) + " m square, " + pitDepth + " m deep at " + pitCentre + " (" + pitPatches + " ground patches)");
                        // State 5 only clears the state, so the step ends 2 s of real time after
                        // the level requests are sent.
                        current = Rt(2f);
                        resumeState = 5;
                        return true;
                    }
                    case "findowner":
                    {
                        // Underscores in the argument become spaces before matching, so
                        // "Some_Name" matches "Some Name".
                        string name = c[1].Replace('_', ' ');
                        // The object table is private and is read by reflection. objects stays
                        // null if the field is missing or holds another type.
                        FieldInfo objectsField = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
                        Dictionary<ZDOID, ZDO> objects = ((objectsField != null) ? (objectsField.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO>) : null);
                        if (objects == null)
                        {
                            Log("findowner: no object list");
                            break;
                        }
                        List<string> list = new List<string>();
                        bool foundBed = false;
                        foreach (ZDO zdo in objects.Values)
                        {
                            string ownerName = zdo.GetString(ZDOVars.s_ownerName, "");
                            string creatorName = zdo.GetString(ZDOVars.s_creatorName, "");
                            // An object matches if either its owner name or its creator name
                            // equals the argument, ignoring case.
                            if (!string.Equals(ownerName, name, StringComparison.OrdinalIgnoreCase) && !string.Equals(creatorName, name, StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                            GameObject prefab = ((ZNetScene.instance != null) ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null);
                            string text = ((prefab != null) ? prefab.name : zdo.GetPrefab().ToString());
                            bool isBed = prefab != null && prefab.GetComponent<Bed>() != null;
                            // The first match sets s_found if no earlier step set it. After that,
                            // only the first bed seen in this run replaces it. foundBed starts
                            // false on each run, so a bed here overrides even a bed chosen by an
                            // earlier findowner.
                            if (!s_haveFound || (isBed && !foundBed))
                            {
                                s_found = zdo.GetPosition();
                                s_haveFound = true;
                                foundBed = isBed;
                            }
                            list.Add(text + " at " + zdo.GetPosition().ToString("F0") + " owner-id " + zdo.GetLong(ZDOVars.s_owner, 0L) + " creator-id " + zdo.GetLong(ZDOVars.s_creator, 0L));
                        }
                        Log("findowner " + name + ": " + list.Count + " objects - " + string.Join("; ", list.ToArray()));
                        if (s_haveFound)
                        {
                            Log("findowner: using " + s_found.ToString("F0"));
                        }
                        break;
                    }
                    case "listbeds":
                    {
                        FieldInfo objectsField = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
                        Dictionary<ZDOID, ZDO> objects = ((objectsField != null) ? (objectsField.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO>) : null);
                        if (objects == null)
                        {
                            break;
                        }
                        // Keys are "name / id". Each pair is logged once, with the position of the
                        // first object seen. Every object with a non-empty owner name counts, not
                        // only beds.
                        Dictionary<string, string> owners = new Dictionary<string, string>();
                        foreach (ZDO zdo in objects.Values)
                        {
                            string ownerName = zdo.GetString(ZDOVars.s_ownerName, "");
                            if (ownerName.Length != 0)
                            {
                                long ownerId = zdo.GetLong(ZDOVars.s_owner, 0L);
                                string key = ownerName + " / " + ownerId;
                                if (!owners.ContainsKey(key))
                                {
                                    owners[key] = zdo.GetPosition().ToString("F0");
                                }
                            }
                        }
                        foreach (KeyValuePair<string, string> item2 in owners)
                        {
                            Log("bed/owner: " + item2.Key + " at " + item2.Value);
                        }
                        break;
                    }
                    case "gotofound":
                        // Needs a position from an earlier findowner and a live local player.
                        if (!s_haveFound || player == null)
                        {
                            Log("gotofound: nothing found");
                            break;
                        }
                        // The target is 1 m above the found point.
                        player.TeleportTo(s_found + Vector3.up * 1f, player.transform.rotation, true);
                        current = Rt(1f);
                        // State 9 resets foundWaited and then polls until the teleport ends.
                        resumeState = 9;
                        return true;
                    case "camfound":
                    {
                        if (!s_haveFound)
                        {
                            Log("camfound: nothing found");
                            break;
                        }
                        // Arguments: c[1] is the height, c[2] the distance back, c[3] the yaw in
                        // degrees and c[4] the pitch. With yaw 0 and distance 10, direction is (0,
                        // 0, 1), so the camera stands 10 m at −z of the found point, facing it.
                        float degrees = F(c[3]);
                        Vector3 direction = Quaternion.Euler(0f, degrees, 0f) * Vector3.forward;
                        Vector3 position = s_found - direction * F(c[2]);
                        // The height is counted from the higher of the ground under the camera and
                        // the found point, so the camera does not sit inside rising terrain.
                        position.y = Mathf.Max(Ground(position.x, position.z), s_found.y) + F(c[1]);
                        SetCam(position, degrees, F(c[4]));
                        break;
                    }
                    case "camoff":
                        CamOff();
                        break;
                    case "shot":
                        // The file is named c[1] with .png under OutDir. Deleting any old file
                        // first means a file found there afterwards comes from this capture.
                        shotPath = Path.Combine(OutDir, c[1] + ".png");
                        if (File.Exists(shotPath))
                        {
                            File.Delete(shotPath);
                        }
                        ScreenCapture.CaptureScreenshot(shotPath);
                        // Unity writes the capture at the end of the frame, so the step waits 1 s
                        // before state 11 logs the path.
                        current = Rt(1f);
                        resumeState = 11;
                        return true;
                    case "day":
                        if (EnvMan.instance != null)
                        {
                            // Turns on the debug time-of-day override and pins it at 0.5; the
                            // setting stays after the step ends.
                            EnvMan.instance.m_debugTimeOfDay = true;
                            EnvMan.instance.m_debugTime = 0.5f;
                        }
                        break;
                    case "cleartrees":
                    {
                        // c[1] is the radius. With c[2] and c[3], the centre moves to that x, z
                        // but keeps the player's height. Distance is measured horizontally only.
                        float radius = F(c[1]);
                        Vector3 center = ((player != null) ? player.transform.position : Vector3.zero);
                        if (c.Length >= 4)
                        {
                            center = new Vector3(F(c[2]), center.y, F(c[3]));
                        }
                        int cleared = 0;
                        TreeBase[] trees = UnityEngine.Object.FindObjectsOfType<TreeBase>();
                        foreach (TreeBase treeBase in trees)
                        {
                            Vector3 offset = treeBase.transform.position - center;
                            offset.y = 0f;
                            ZNetView component = treeBase.GetComponent<ZNetView>();
                            // Trees without a valid network view are skipped. Ownership is claimed
                            // first when not held, so the destroy is issued as owner.
                            if (!(offset.magnitude > radius) && component != null && component.IsValid())
                            {
                                if (!component.IsOwner())
                                {
                                    component.ClaimOwnership();
                                }
                                ZNetScene.instance.Destroy(treeBase.gameObject);
                                cleared++;
                            }
                        }
                        Log("cleared " + cleared + " trees within " + radius + " m of " + center);
                        break;
                    }
                    case "key":
                        if (ZoneSystem.instance != null)
                        {
                            ZoneSystem.instance.SetGlobalKey(c[1]);
                        }
                        // The log line is written even when there is no ZoneSystem and nothing was
                        // set.
                        Log("global key set " + c[1]);
                        break;
                    case "unkey":
                        if (ZoneSystem.instance != null)
                        {
                            ZoneSystem.instance.RemoveGlobalKey(c[1]);
                        }
                        Log("global key removed " + c[1]);
                        break;
                    case "keys":
                        if (ZoneSystem.instance != null)
                        {
                            Log("global keys: " + string.Join(", ", ZoneSystem.instance.GetGlobalKeys().ToArray()));
                        }
                        break;
                    case "weather":
                        if (EnvMan.instance != null)
                        {
                            EnvMan.instance.m_debugEnv = c[1];
                        }
                        break;
                    case "droptest":
                        // c[2] and c[3] are parsed with int.Parse, which throws on non-integer
                        // text.
                        DropTest(c[1], int.Parse(c[2]), int.Parse(c[3]), TailOf(c, 4));
                        break;
                    case "dropitem":
                        DropItem(c[1], int.Parse(c[2]), int.Parse(c[3]), TailOf(c, 4));
                        break;
                    case "firelist":
                        FireList();
                        break;
                    case "harvestlist":
                        HarvestList();
                        break;
                    case "terraincost":
                        AlbeVik.TerrainCost.Report(Log);
                        break;
                    case "hoetiers":
                        AlbeVik.HoeTiers.Report(Log);
                        break;
                    case "noskilldrain":
                        NoSkillDrainCheck();
                        break;
                    case "exemptcheck":
                        ExemptCheck();
                        break;
                    case "steplimit":
                        // Stored in a static, so the new limit applies to every later step, not to
                        // this one.
                        s_stepLimit = F(c[1]);
                        Log("default step limit " + s_stepLimit + " s of real time");
                        break;
                    case "scriptlimit":
                        s_scriptLimit = F(c[1]);
                        Log("script limit " + s_scriptLimit + " s of real time");
                        break;
                    case "god":
                        if (player != null)
                        {
                            // Sets both god mode and ghost mode; nothing here turns them off
                            // again.
                            player.SetGodMode(true);
                            player.SetGhostMode(true);
                        }
                        break;
                    case "goto":
                        gotoX = F(c[1]);
                        gotoZ = F(c[2]);
                        // Targets 2 m above the generated terrain height, or a fixed y of 100 when
                        // there is no world generator.
                        gotoY = ((WorldGenerator.instance != null) ? (WorldGenerator.instance.GetHeight(gotoX, gotoZ) + 2f) : 100f);
                        if (player != null)
                        {
                            player.TeleportTo(new Vector3(gotoX, gotoY, gotoZ), player.transform.rotation, true);
                        }
                        current = Rt(1f);
                        resumeState = 1;
                        return true;
                    case "quit":
                        Log("quitting");
                        // The step still returns false normally after the quit request.
                        Application.Quit();
                        break;
                    default:
                        // An unrecognised word is recorded as a failure, and the step still ends
                        // without throwing.
                        Fail("step " + c[0], "unknown command");
                        break;
                    }
                    break;
                case 1:
                case 2:
                    resumeState = -1;
                    // State 1 is the first entry and resets the counter; state 2 is each later
                    // poll. Polls run every 0.5 s while the player is teleporting, and stop after
                    // 60 polls (30 counted seconds) even if the teleport has not finished, with no
                    // failure logged.
                    if (state == 1)
                    {
                        gotoWaited = 0f;
                    }
                    if (player != null && player.IsTeleporting() && gotoWaited < 30f)
                    {
                        gotoWaited += 0.5f;
                        current = Rt(0.5f);
                        resumeState = 2;
                        return true;
                    }
                    break;
                case 3:
                    resumeState = -1;
                    break;
                // Nothing remains to do after the pit wait.
                case 5:
                    resumeState = -1;
                    break;
                // Same polling as states 1 and 2, for the gotofound teleport, with its own counter
                // foundWaited.
                case 9:
                case 10:
                    resumeState = -1;
                    if (state == 9)
                    {
                        foundWaited = 0f;
                    }
                    if (player != null && player.IsTeleporting() && foundWaited < 30f)
                    {
                        foundWaited += 0.5f;
                        current = Rt(0.5f);
                        resumeState = 10;
                        return true;
                    }
                    break;
                // The capture has had its 1 s wait, and the path is now logged.
                case 11:
                    resumeState = -1;
                    Log("screenshot " + shotPath);
                    break;
                }
                return false;
            }

            /// <summary>
            /// Returns the wait stored by the last MoveNext that returned true.
            /// </summary>
            object IEnumerator<object>.Current
            {
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Nothing to release; the instance holds no resources.
            /// </summary>
            void IDisposable.Dispose()
            {
            }

            object IEnumerator.Current
            {
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            public BasicRun(int state)
            {
                resumeState = state;
            }
        }
    }

    /// <summary>
    /// After the start screen's Start, the menu coroutine is started on that screen's own
    /// component, so Unity stops it when that object is destroyed.
    /// </summary>
    [HarmonyPatch(typeof(FejdStartup), "Start")]
    internal static class FejdStartup_Start_AutoTest
    {
        private static void Postfix(FejdStartup __instance)
        {
            if (AutoTest.Enabled)
            {
                __instance.StartCoroutine(AutoTest.Menu(__instance));
            }
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_AutoTest
    {
        /// <summary>
        /// OnSpawned runs for every player, so the check limits the world coroutine to the local
        /// one. The coroutine is started on Host(), not on the player object.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (AutoTest.Enabled && __instance == Player.m_localPlayer)
            {
                AutoTest.Host().StartCoroutine(AutoTest.World(__instance));
            }
        }
    }
}
