/*
 * Two test coroutines for the AutoTest class. BreedingLimitTest spawns a few animal prefabs with
 * breeding_limit 0 and then with a raised value, and compares each instance's
 * Procreation.m_maxCreatures with the prefab's own value. It then reads the Seasons livestock
 * multiplier through reflection while it flips the look-only switch, keep_breeding_seasons and the
 * breeding bypass in a fixed order. A finally block hands every changed value to
 * BreedingLimitCleanup, so even an early yield break restores them. LadderViewTest looks for a
 * dry, flat spot with few trees near the player, clears trees there, spawns two ladders and takes
 * two or three screenshots, then removes what it spawned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SelvaVo
{
    internal static partial class AutoTest
    {
        // ------------------------------------------------------------------
        // Breeding limit x Seasons: if the [creatures] breeding limit is 0
        // (each animal's own game value), is the breeding cap = the prefab's
        // own m_maxCreatures, and that's it?
        // Fail-first: a raised breeding limit must show up on a fresh
        // instance, so the check proves it actually sees the setting.
        // ------------------------------------------------------------------

        internal static IEnumerator BreedingLimitTest()
        {
            var player = Player.m_localPlayer;
            // All of these are needed before anything is changed; an early exit here happens
            // before the try, so there is nothing to restore.
            if (player == null || ZNetScene.instance == null || ZNet.instance == null ||
                PrireTo.Balance.Current == null)
            {
                Fail("breedingseasons", "needs a world with a player");
                yield break;
            }
            // Both values are captured before any change, so the finally block can write back the
            // originals.
            var limit = PrireTo.Balance.Current.BreedingLimit;
            var seasonsKeepBreeding = PrireTo.Balance.Current.SeasonsKeepBreeding;
            // Null and NaN defaults tell the cleanup that the Seasons multiplier was never
            // touched, so it skips writing it back.
            object seasonSettings = null;
            FieldInfo multiplierField = null;
            var storedMultiplier = float.NaN;
            var multiplierForced = false;
            // Scaled by 1000 and rounded to a whole number; the cleanup compares the timestamp
            // prefix of look-only global keys against it.
            var started = (long)Math.Round(LookNow() * 1000.0);
            try
            {
                // Check only records the result, so the test goes on even when the precondition
                // fails.
                Check("breedingseasons: precondition - [creatures] breeding_limit = 0 (each animal's own game value) in this balance file",
                    limit == 0, "breeding_limit " + limit);
                // Spawning into the world and immediately destroying it runs
                // the component itself, so this checks the actual instance
                // rather than prefab-field reads.
                var targets = new[] { "Boar", "Wolf", "Lox", "Hen" };
                foreach (var prefab in targets)
                {
                    var goPrefab = ZNetScene.instance.GetPrefab(prefab);
                    var px = goPrefab != null ? goPrefab.GetComponent<Procreation>() : null;
                    // A missing prefab or component logs a failure for that animal and moves on to
                    // the next one.
                    if (px == null) { Fail("breedingseasons " + prefab, goPrefab == null ? "no such prefab" : "the prefab has no Procreation"); continue; }
                    var game = px.m_maxCreatures;
                    int spawnedZero = -1, spawnedPositive = -1;
                    // The raised limit always differs from the game value: a prefab value of 4
                    // gives 10, and a prefab value of 10 gives 7, so the second pass cannot match
                    // by chance.
                    var cappedValue = game == 10 ? 7 : 10;
                    for (var pass = 0; pass < 2; pass++)
                    {
                        // New instance per pass, each with its own limit.
                        PrireTo.Balance.Current.BreedingLimit = pass == 0 ? 0 : cappedValue;
                        // Each pass spawns 300 m above the player and 3 or 4 m to the side, so the
                        // two instances never share a position.
                        var go = SpawnAt(prefab, player.transform.position + Vector3.up * 300f + Vector3.right * (3f + pass));
                        // A failed spawn leaves the -1 sentinel in place, which makes the check
                        // below fail.
                        if (go == null) continue;
                        FreezeAi(go);
                        var pc = go.GetComponent<Procreation>();
                        if (pc != null)
                        {
                            if (pass == 0) spawnedZero = pc.m_maxCreatures;
                            else spawnedPositive = pc.m_maxCreatures;
                        }
                        // The instance is removed as soon as its cap has been read.
                        Kill(go);
                    }
                    // A raised BreedingLimit (10/7 here) is what proves the
                    // instance-level cap binds, instead of a check passing even
                    // if the setting were never read.
                    PrireTo.Balance.Current.BreedingLimit = limit;
                    // All three conditions must hold: the limit 0 instance equals the prefab, the
                    // raised instance equals cappedValue, and cappedValue differs from the prefab
                    // value.
                    Check("breedingseasons " + prefab + ": breeding cap = the prefab's own value " +
                        "(fail-first: breeding_limit " + cappedValue + " gives " + cappedValue + ", so the check sees the setting)",
                        spawnedZero == game && spawnedPositive == cappedValue && cappedValue != game,
                        "prefab " + game + " (count radius " + N(px.m_totalCheckRange, "0.#") +
                        " m, partner " + N(px.m_partnerCheckRange, "0.#") +
                        " m, chance " + N(px.m_pregnancyChance, "0.##") + ", " +
                        N(px.m_pregnancyDuration, "0") + " s), spawned " + spawnedZero +
                        ", with breeding_limit " + cappedValue + ": " + spawnedPositive);
                    // Waits one frame between animals.
                    yield return null;
                }
                // Seasons' multiplier, read straight off its state object.
                var seasonStateType = AccessTools.TypeByName("Seasons.SeasonState");
                var seasonsType = AccessTools.TypeByName("Seasons.Seasons");
                var seasonsSettingsType = AccessTools.TypeByName("Seasons.SeasonSettings");
                var stateField = seasonsType != null ? AccessTools.Field(seasonsType, "seasonState") : null;
                var seasonState = stateField != null ? stateField.GetValue(null) : null;
                var getMultiplier = seasonStateType != null
                    ? AccessTools.Method(seasonStateType, "GetLivestockProcreationMultiplier", Type.EmptyTypes) : null;
                var getFoodDrain = seasonStateType != null
                    ? AccessTools.Method(seasonStateType, "GetFoodDrainMultiplier", Type.EmptyTypes) : null;
                var getSettings = seasonStateType != null
                    ? AccessTools.PropertyGetter(seasonStateType, "settings") : null;
                multiplierField = seasonsSettingsType != null
                    ? AccessTools.Field(seasonsSettingsType, "m_livestockProcreationMultiplier") : null;
                // The Skip exits inside the try, so the finally block still restores the breeding
                // limit.
                if (seasonState == null || getMultiplier == null || getSettings == null || multiplierField == null)
                {
                    Skip("breedingseasons: Seasons breeding rhythm", "Seasons not loaded or its members are missing (state " +
                        (seasonState != null) + ", getter " + (getMultiplier != null) +
                        ", settings " + (getSettings != null) + ", field " + (multiplierField != null) + ")");
                    yield break;
                }
                // Forcing the switch is only attempted on the server; a client skips this step.
                if (!ZNet.instance.IsServer())
                {
                    Skip("breedingseasons: Seasons breeding rhythm", "the look-only switch can only be forced on the server / a local world");
                    yield break;
                }
                // The multiplier is read from the settings object that the state's settings
                // property returns, and it is stored for the cleanup.
                seasonSettings = getSettings.Invoke(seasonState, null);
                var gameValue = Convert.ToSingle(multiplierField.GetValue(seasonSettings), CultureInfo.InvariantCulture);
                storedMultiplier = gameValue;
                // A value within 0.01 of 1 would make ON and OFF look the same, so 1.5 is written
                // in for this step; for example, 1.005 gets replaced.
                if (Math.Abs(gameValue - 1f) < 0.01f)
                {
                    multiplierField.SetValue(seasonSettings, 1.5f);
                    multiplierForced = true;
                    gameValue = 1.5f;
                    Log("INFO breedingseasons: this season's livestock multiplier is 1 (ON and OFF would look alike) " +
                        "- test value 1.5 on Seasons' settings for this step");
                }
                // The getter is invoked on every read, so each call sees the switch and flag
                // states of that moment.
                Func<float> read = () => Convert.ToSingle(getMultiplier.Invoke(seasonState, null), CultureInfo.InvariantCulture);
                Func<float> readFood = () => Convert.ToSingle(getFoodDrain.Invoke(seasonState, null), CultureInfo.InvariantCulture);
                // The argument is 0 here, 1 below and -1 in the cleanup; a false return ends the
                // test with a failure.
                if (!CalvaTec.SeasonsLookOnly.ForceForTest(0))
                {
                    Fail("breedingseasons", "could not force the look-only switch OFF");
                    yield break;
                }
                // Waits a frame after forcing the switch before reading.
                yield return null;
                var offValue = read();
                if (!CalvaTec.SeasonsLookOnly.ForceForTest(1))
                {
                    Fail("breedingseasons", "could not force the look-only switch ON");
                    yield break;
                }
                yield return null;
                // Three readings with the switch ON follow: with keep_breeding_seasons true the
                // season value is expected, with the bypass set the expected value is 1, and with
                // keep_breeding_seasons false it is 1 again. The flag is then put back at once.
                PrireTo.Balance.Current.SeasonsKeepBreeding = true;
                var onOurValue = read();
                var onFoodOurValue = readFood();
                CalvaTec.SeasonState_GameplayFloats_LookOnly.BreedingBypass = true;
                var onGameValue = read();
                CalvaTec.SeasonState_GameplayFloats_LookOnly.BreedingBypass = false;
                PrireTo.Balance.Current.SeasonsKeepBreeding = false;
                var keepOffValue = read();
                PrireTo.Balance.Current.SeasonsKeepBreeding = seasonsKeepBreeding;
                // The final term fails the check if the season value is itself about 1; the
                // food-drain reading is only reported in the details and is not part of the pass
                // condition.
                Check("breedingseasons: Seasons' breeding multiplier stays live while the look-only switch is ON (keep_breeding_seasons = true); " +
                    "fail-first: bypassed / switch false = 1",
                    Math.Abs(offValue - gameValue) < 0.001f && Math.Abs(onOurValue - gameValue) < 0.001f &&
                        Math.Abs(onGameValue - 1f) < 0.001f && Math.Abs(keepOffValue - 1f) < 0.001f &&
                        Math.Abs(gameValue - 1f) > 0.01f,
                        "season value " + N(gameValue, "0.###") + (multiplierForced ? " (test value)" : "") + "; OFF " +
                        N(offValue, "0.###") + ", ON " + N(onOurValue, "0.###") + ", ON bypassed " +
                        N(onGameValue, "0.###") + ", ON with keep_breeding_seasons = false " + N(keepOffValue, "0.###") +
                        " (control: food drain while ON " + N(onFoodOurValue, "0.###") + ", still neutral)");
            }
            finally
            {
                // Put the balance values, the Seasons settings and the
                // look-only switch back, so later tests start unchanged.
                BreedingLimitCleanup(limit, seasonsKeepBreeding, multiplierField, seasonSettings, storedMultiplier, multiplierForced, started);
            }
        }

        /// <summary>
        /// Called from the finally block, so it runs after a normal finish and after every yield
        /// break inside the try; it puts the balance fields, the bypass flag, the forced multiplier
        /// and the switch back, then removes newer look-only keys.
        /// </summary>
        private static void BreedingLimitCleanup(int breedingLimit, bool seasonsKeepBreeding, FieldInfo multiplierField, object seasonSettings, float storedMultiplier, bool multiplierForced, long suiteStarted)
        {
            PrireTo.Balance.Current.BreedingLimit = breedingLimit;
            PrireTo.Balance.Current.SeasonsKeepBreeding = seasonsKeepBreeding;
            CalvaTec.SeasonState_GameplayFloats_LookOnly.BreedingBypass = false;
            // The multiplier is written back only if the test forced it, because storedMultiplier
            // is still NaN otherwise.
            if (multiplierForced && seasonSettings != null && multiplierField != null)
            {
                // Any exception here is swallowed, so the switch reset and key removal that follow
                // still run.
                try
                {
                    multiplierField.SetValue(seasonSettings, storedMultiplier);
                }
                catch (Exception)
                {
                }
            }
            // -1 hands the switch back, as the log line below describes.
            CalvaTec.SeasonsLookOnly.ForceForTest(-1);
            // Remove the look-only keys set during this pass (timestamp
            // prefix at or after the start), leaving older ones alone.
            if (ZoneSystem.instance != null && ZNet.instance != null && ZNet.instance.IsServer())
            {
                // A key qualifies only if it has the prefix, exactly two underscore-separated
                // parts after it, and a first part that parses as an integer; for example, prefix
                // + "12345_x" is removed when 12345 >= suiteStarted.
                foreach (var key in ZoneSystem.instance.GetGlobalKeys())
                {
                    if (!key.StartsWith("zalnenex_seasons_look_i_", StringComparison.Ordinal)) continue;
                    var parts = key.Substring("zalnenex_seasons_look_i_".Length).Split('_');
                    if (parts.Length != 2) continue;
                    if (!long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var t)) continue;
                    if (t >= suiteStarted) ZoneSystem.instance.RemoveGlobalKey(key);
                }
            }
            // This is logged whether or not any keys were removed.
            Log("breedingseasons: cleaned up (breeding_limit " + breedingLimit + ", keep_breeding_seasons " + seasonsKeepBreeding +
                ", look-only switch back to the player list)");
        }

        // ------------------------------------------------------------------
        // Ladder screenshots: a 4 m and a 6 m ladder side by side on a flat,
        // tree-free spot, shot from the front, at an angle, and from above
        // over a wooden floor placed at the 6 m ladder's top.
        // ------------------------------------------------------------------

        internal static IEnumerator LadderViewTest()
        {
            // Nothing has been changed yet, so it just logs and stops.
            var p = Player.m_localPlayer;
            if (p == null)
            {
                Log("ladderview: no player");
                yield break;
            }
            var gos = new List<GameObject>();
            // Forward is flattened to the ground plane, with world forward as a fallback when the
            // player looks nearly straight up or down; axis is the horizontal right-hand side
            // (forward (0,0,1) gives (1,0,0)).
            var fwd = p.transform.forward; fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();
            var axis = Vector3.Cross(Vector3.up, fwd);
            // Saved so the weather override can be put back at the end.
            var savedDebugEnv = EnvMan.instance != null ? EnvMan.instance.m_debugEnv : "";
            // Tree positions are gathered once and used for scoring every candidate.
            var trees = new List<Vector3>();
            foreach (var tree in UnityEngine.Object.FindObjectsOfType<TreeBase>())
            {
                trees.Add(tree.transform.position);
            }
            var water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // Used as the spot if no candidate passes the water and slope tests.
            var spot = p.transform.position + fwd * 8f;
            // Above water, only a slight tilt over the ladders' footprint,
            // and as few trees as possible within 14 m.
            var bestScore = int.MaxValue;
            // Rings of radius 0 to 90 m in 10 m steps around a point 8 m ahead; radius 0 takes one
            // sample and every other ring takes 12 samples at 30 degree steps, for 109 candidates
            // at most.
            for (var r = 0f; r <= 90f; r += 10f)
            {
                for (var a = 0; a < (r == 0f ? 1 : 12); a++)
                {
                    var pt = p.transform.position + fwd * 8f + new Vector3(
                        Mathf.Sin(a * 30f * Mathf.Deg2Rad), 0f, Mathf.Cos(a * 30f * Mathf.Deg2Rad)) * r;
                    var g = ZoneSystem.instance.GetGroundHeight(pt);
                    // A candidate must have ground at least 1 m above the water level.
                    if (g < water + 1f) continue;
                    var slope = 0f;
                    // Height is sampled 9 m ahead and behind and 4 m to each side; a difference
                    // above 1.5 m rejects the candidate.
                    foreach (var off in new[] { fwd * 9f, -fwd * 9f, axis * 4f, -axis * 4f })
                    {
                        slope = Mathf.Max(slope, Mathf.Abs(ZoneSystem.instance.GetGroundHeight(pt + off) - g));
                    }
                    if (slope > 1.5f) continue;
                    // The score counts the trees within 14 m, measured horizontally.
                    var score = 0;
                    foreach (var tp in trees)
                    {
                        var d = tp - pt; d.y = 0f;
                        if (d.magnitude < 14f) score++;
                    }
                    // The strict less-than keeps the first candidate among ties, so nearer rings
                    // win; the spot takes the ground height at that point.
                    if (score < bestScore)
                    {
                        bestScore = score;
                        spot = new Vector3(pt.x, g, pt.z);
                    }
                    // This only leaves the angle loop; later rings still test one point each, but
                    // with a score of 0 already found they can no longer replace the spot.
                    if (bestScore == 0) break;
                }
            }
            // A setup error is logged and the screenshots are still taken.
            try
            {
                // Destroy through ZNetScene, not Object.Destroy: ZNetView requires it.
                var cleared = 0;
                // Trees are searched again around the chosen spot with the same 14 m radius;
                // ownership is claimed before the destroy.
                foreach (var tree in UnityEngine.Object.FindObjectsOfType<TreeBase>())
                {
                    var d = tree.transform.position - spot; d.y = 0f;
                    var nv = tree.GetComponent<ZNetView>();
                    if (d.magnitude > 14f || nv == null || !nv.IsValid()) continue;
                    if (!nv.IsOwner()) nv.ClaimOwnership();
                    ZNetScene.instance.Destroy(tree.gameObject);
                    cleared++;
                }
                if (EnvMan.instance != null)
                {
                    // Time of day and weather are forced for the shots; the end of the test clears
                    // the time flag and restores the saved environment.
                    EnvMan.instance.m_debugTimeOfDay = true;
                    EnvMan.instance.m_debugTime = 0.5f;
                    EnvMan.instance.m_debugEnv = "Clear";
                }
                // The player is placed 16 m to the side of the spot, 0.5 m above the ground there.
                var playerPos = spot + axis * 16f;
                playerPos.y = ZoneSystem.instance.GetGroundHeight(playerPos) + 0.5f;
                p.transform.position = playerPos;
                // The ladders stand 3.2 m apart, each on its own ground height.
                var baseA = spot - axis * 1.6f;
                var baseB = spot + axis * 1.6f;
                baseA.y = ZoneSystem.instance.GetGroundHeight(baseA);
                baseB.y = ZoneSystem.instance.GetGroundHeight(baseB);
                // Both ladders face back along -fwd, toward the front camera position.
                var rot = Quaternion.LookRotation(-fwd);
                // A failed spawn is logged as false and is not added to gos.
                var shortLadder = SpawnAt("ladder_wood_4m_bal", baseA);
                var longLadder = SpawnAt("ladder_wood_6m_dh", baseB);
                if (shortLadder != null)
                {
                    shortLadder.transform.rotation = rot;
                    gos.Add(shortLadder);
                }
                if (longLadder != null)
                {
                    longLadder.transform.rotation = rot;
                    gos.Add(longLadder);
                }
                // bestScore is the tree count from the search, taken before clearing.
                Log("ladderview: spot " + spot + " (trees within 14 m before clearing " + bestScore + ", cleared " + cleared +
                    "); 4 m " + (shortLadder != null) + ", 6 m " + (longLadder != null) +
                    " (left = 4 m, right = 6 m from the camera)");
            }
            catch (Exception e)
            {
                Log("ladderview: setup failed " + e.Message);
            }
            yield return AutoTest.Rt(5f);
            Directory.CreateDirectory(OutDir);
            // The camera sits 9 m in front, 2.4 m above the higher of its own ground and the spot,
            // so terrain does not hide it; the yaw is the heading of fwd, for example (1,0,0)
            // gives 90 degrees.
            var viewFromFront = spot - fwd * 9f;
            viewFromFront.y = Mathf.Max(ZoneSystem.instance.GetGroundHeight(viewFromFront), spot.y) + 2.4f;
            SetCam(viewFromFront, Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg, 0f);
            yield return AutoTest.Rt(2.5f);
            var frontView = Path.Combine(OutDir, "ladders_front.png");
            // Unity writes the screenshot at the end of the frame, so there is a wait after each
            // capture before the camera moves.
            ScreenCapture.CaptureScreenshot(frontView);
            yield return AutoTest.Rt(1.5f);
            // The second view is 6.5 m back and 6.5 m to the side, turned horizontally toward the
            // spot.
            var viewFromAngle = spot - fwd * 6.5f + axis * 6.5f;
            viewFromAngle.y = Mathf.Max(ZoneSystem.instance.GetGroundHeight(viewFromAngle), spot.y) + 2.4f;
            var angleDir = spot - viewFromAngle;
            angleDir.y = 0f;
            SetCam(viewFromAngle, Mathf.Atan2(angleDir.x, angleDir.z) * Mathf.Rad2Deg, 0f);
            yield return AutoTest.Rt(2.5f);
            var angleView = Path.Combine(OutDir, "ladders_angle.png");
            ScreenCapture.CaptureScreenshot(angleView);
            yield return AutoTest.Rt(1.5f);
            var topView = Path.Combine(OutDir, "ladder_top_view.png");
            // The 6 m ladder is found among the spawned objects by its prefab name.
            Ladder placed = null;
            foreach (var go in gos)
            {
                if (go != null && Utils.GetPrefabName(go) == "ladder_wood_6m_dh") placed = go.GetComponent<Ladder>();
            }
            if (placed != null && placed.m_targetPos != null)
            {
                // A floor at the top of the 6 m ladder, then a look down at
                // the part above it from over the ladder's target point.
                var floorParent = placed.transform;
                // The floor goes at local (-1, 5, 1) in the ladder's frame and takes the ladder's
                // rotation.
                var deck = SpawnAt("wood_floor", floorParent.TransformPoint(new Vector3(-1f, 5f, 1f)));
                if (deck != null)
                {
                    deck.transform.rotation = floorParent.rotation;
                    CsArmour(deck);
                    gos.Add(deck);
                }
                yield return AutoTest.Rt(1f);
                // The camera uses the target point's local x and z at a local height of 6.7 and
                // looks at local (-0.5, 5.5, 0); the pitch is -asin(dir.y), so a dir.y of -0.5
                // gives 30 degrees down.
                var lp = floorParent.InverseTransformPoint(placed.m_targetPos.position);
                var camPos = floorParent.TransformPoint(new Vector3(lp.x, 6.7f, lp.z));
                var dir = (floorParent.TransformPoint(new Vector3(-0.5f, 5.5f, 0f)) - camPos).normalized;
                SetCam(camPos, Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg, -Mathf.Asin(dir.y) * Mathf.Rad2Deg);
                yield return AutoTest.Rt(2.5f);
                ScreenCapture.CaptureScreenshot(topView);
                yield return AutoTest.Rt(1.5f);
                Log("ladderview: screenshots " + frontView + ", " + angleView + " and " + topView + " (top view: camera at " +
                    camPos.ToString("F2") + ", looking " + N(-Mathf.Asin(dir.y) * Mathf.Rad2Deg, "0") +
                    " deg down at the part above the floor)");
            }
            else
            {
                Log("ladderview: screenshots " + frontView + " and " + angleView + "; NO top view (no 6 m ladder spawned)");
            }
            // Each removal is wrapped on its own, so one failure does not stop the rest.
            foreach (var go in gos)
            {
                try { Kill(go); }
                catch (Exception) { }
            }
            CamOff();
            // The environment override is undone only when EnvMan exists.
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = false;
                EnvMan.instance.m_debugEnv = savedDebugEnv;
            }
        }
    }
}
