/*
 * Runs an in-game coroutine test of how an exempt planter's pickables regrow under the look-only
 * switch, compared with identical pickables owned by a control planter. It finds the Seasons types
 * and members by reflection. It checks that the chosen planter is exempt and the local character
 * is not. It then spawns a row of two bushes and two timed spawners in exempt/control pairs,
 * stamps their creator and picked times, and compares the regrow seconds Seasons reports with the
 * switch forced OFF and ON. Later steps cover a mixed ON/OFF history, a live UpdateRespawn, hover
 * text, and marked crops and trees, and a finally block undoes every spawn and forced setting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using PrireTo;
using CalvaTec;
using HarmonyLib;
using UnityEngine;

namespace SelvaVo
{
    internal static partial class AutoTest
    {
        /// <summary>
        /// Yields frames to the caller and reports each result through Check, Skip or Fail; a
        /// failed precondition ends the run with yield break.
        /// </summary>
        internal static IEnumerator berryswitch()
        {
            // Player id of the exempt planter; the run stops unless SeasonExempt lists it as
            // exempt.
            const long exemptPlanter = 1723951585L;
            // Creator id stamped on the control pickables, which are the baseline every exempt
            // reading is compared against.
            const long controlPlanter = 7777777L;

            Player player = Player.m_localPlayer;
            // A server-side world is required because creator ids, picked times and global keys
            // are written directly on it.
            if (player == null || ZNet.instance == null || !ZNet.instance.IsServer() ||
                ZoneSystem.instance == null || ZNetScene.instance == null)
            {
                Fail("berryswitch", "needs a local/server world with player, ZNet, ZoneSystem and ZNetScene");
                yield break;
            }

            // Looking the Seasons types up by name lets the test skip, rather than fail, when that
            // mod is not loaded.
            Type seasonState = AccessTools.TypeByName("Seasons.SeasonState");
            Type seasons = AccessTools.TypeByName("Seasons.Seasons");
            Type ccx = AccessTools.TypeByName("Seasons.ControlledComponentsExtentions");
            if (seasonState == null || seasons == null || ccx == null || !SeasonsLookOnly.ReflectionReady())
            {
                Skip("berryswitch", "Seasons is not loaded");
                yield break;
            }
            // seasonState is read as a static field, and GetSecondsToRespawnPickable is later
            // invoked on that instance.
            FieldInfo seasonStateField = AccessTools.Field(seasons, "seasonState");
            object stateObj = seasonStateField != null ? seasonStateField.GetValue(null) : null;
            MethodInfo respawnSecondsMethod = AccessTools.Method(seasonState, "GetSecondsToRespawnPickable", new Type[] { typeof(Pickable) });
            MethodInfo protectedMethod = AccessTools.Method(seasons, "IsProtectedPosition", new Type[] { typeof(Vector3) });
            MethodInfo controlMethod = AccessTools.Method(seasons, "ControlPlantGrowth", new Type[] { typeof(GameObject) });
            MethodInfo ccxIsIgnored = AccessTools.Method(ccx, "IsIgnored", new Type[] { typeof(Pickable) });
            MethodInfo updateRespawn = AccessTools.Method(typeof(Pickable), "UpdateRespawn");
            FieldInfo pickedTimeField = AccessTools.Field(typeof(Pickable), "m_pickedTime");
            // Once Seasons is found, any missing member counts as a failure rather than a skip.
            if (stateObj == null || respawnSecondsMethod == null || protectedMethod == null ||
                controlMethod == null || ccxIsIgnored == null || updateRespawn == null || pickedTimeField == null)
            {
                Fail("berryswitch", "a required Seasons 1.10.4 / Pickable test member is missing");
                yield break;
            }

            // The planter under test has to be in the exempt list, the local character must not be.
            if (!SeasonExempt.IsExempt(exemptPlanter))
            {
                Fail("berryswitch", "precondition: Tamsin (" + exemptPlanter + ") is not in [seasons] exempt_players - nothing to test");
                yield break;
            }
            if (SeasonExempt.LocalExempt)
            {
                Fail("berryswitch", "precondition: run it as a character that is NOT in [seasons] exempt_players");
                yield break;
            }

            // Passed to each LookSpawn call; the finally block removes whatever ends up in it and
            // logs the count.
            List<GameObject> spawned = new List<GameObject>();
            // The debug weather and the exempt_own_pickables option are captured before anything
            // changes so the finally block can put them back.
            string savedEnv = EnvMan.instance != null ? EnvMan.instance.m_debugEnv : null;
            bool savedOwnPickables = Balance.Current.SeasonExemptOwnPickables;
            // Start time scaled by 1000; cleanup removes only look-only global keys stamped at or
            // after it, so keys from before the run are kept.
            long earliest = (long)Math.Round(LookNow() * 1000d);
            // A yield break inside this try, an exception, or disposal of the enumerator all still
            // run the finally block.
            try
            {
                // 1. Start with the look-only switch forced OFF, a cleared area and dry weather.
                if (!SeasonsLookOnly.ForceForTest(0))
                {
                    Fail("berryswitch", "could not force the look-only switch OFF");
                    yield break;
                }
                CsClearMonsters(player.transform.position, 80f);
                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugEnv = "Clear";
                }

                int spin = 0;
                // Waits at most 60 passes for wet weather to clear, then continues even if it is
                // still wet.
                while (spin < 60 && EnvMan.IsWet())
                {
                    yield return Rt(1f);
                    spin++;
                }

                // One timed, Seasons-controlled spawner prefab next to the bushes.
                string spawnerPrefab = null;
                // The first candidate with a positive respawn time that ControlPlantGrowth accepts
                // is used, so list order decides between several that qualify.
                string[] candidates = { "Pickable_Mushroom", "Pickable_Dandelion", "Pickable_Thistle", "Pickable_Mushroom_yellow" };
                foreach (string c in candidates)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(c);
                    Pickable pick = prefab != null ? prefab.GetComponent<Pickable>() : null;
                    if (pick != null && pick.m_respawnTimeMinutes > 0f && (bool)controlMethod.Invoke(null, new object[] { prefab }))
                    {
                        spawnerPrefab = c;
                        break;
                    }
                }
                if (spawnerPrefab == null)
                {
                    Fail("berryswitch", "precondition: no controlled spawner prefab (mushroom / dandelion / thistle) with a respawn time");
                    yield break;
                }

                // Four pickables: the exempt planter's and a control planter's, of each kind.
                Vector3 fwd = Fwd(player);
                // side is perpendicular to forward on the ground plane, so the spawns form a row
                // across the player's view.
                Vector3 side = Vector3.Cross(Vector3.up, fwd);
                Vector3 home = player.transform.position + fwd * 4f;
                string[] prefabs = { "RaspberryBush", "RaspberryBush", spawnerPrefab, spawnerPrefab };
                // Pairs sit at indices 0/1 and 2/3, exempt first and control second, each pair of
                // the same prefab; later loops step by two on this layout.
                long[] planters = { exemptPlanter, controlPlanter, exemptPlanter, controlPlanter };
                string[] labels = { "Tamsin's bush", "control bush", "Tamsin's " + spawnerPrefab, "control " + spawnerPrefab };
                Pickable[] picks = new Pickable[4];
                for (int i = 0; i < 4; i++)
                {
                    // Offsets -3.75, -1.25, 1.25 and 3.75 m along side place the four spawns 2.5 m
                    // apart, centred 4 m in front of the player.
                    Vector3 p = home + side * (2.5f * i - 3.75f);
                    p.y = ZoneSystem.instance.GetGroundHeight(p);
                    // A spot Seasons treats as protected would make every comparison meaningless,
                    // so the test stops there instead.
                    if ((bool)protectedMethod.Invoke(null, new object[] { p }))
                    {
                        Fail("berryswitch", "precondition: test spot " + p + " is protected/ignored for Seasons - move the player");
                        yield break;
                    }
                    GameObject bush = LookSpawn(prefabs[i], p, spawned);
                    CsArmour(bush);
                    picks[i] = bush != null ? bush.GetComponent<Pickable>() : null;
                    ZNetView view = bush != null ? bush.GetComponent<ZNetView>() : null;
                    // The respawn-time check rejects a prefab that spawned without timed regrowth,
                    // since every later comparison needs a plain time above zero.
                    if (picks[i] == null || view == null || !view.IsValid() || picks[i].m_respawnTimeMinutes <= 0f)
                    {
                        Fail("berryswitch", "could not spawn a timed " + prefabs[i]);
                        yield break;
                    }
                    // The creator id is written into the network object before Register runs for
                    // the pickable.
                    view.GetZDO().Set(ZDOVars.s_creator, planters[i]);
                    SeasonExempt.Register(picks[i]);
                }

                // One frame passes before ControlPlantGrowth is asked about the live objects.
                yield return null;

                // Only the exempt objects are asked, because each control uses the same prefab.
                if (!Check("berryswitch: precondition - Seasons controls RaspberryBush and " + spawnerPrefab,
                    (bool)controlMethod.Invoke(null, new object[] { picks[0].gameObject }) && (bool)controlMethod.Invoke(null, new object[] { picks[2].gameObject }),
                    "ControlPlantGrowth"))
                {
                    yield break;
                }

                // 2. Fail-first: with exempt_own_pickables = true the exempt planter's bush is
                //    Seasons-ignored and regrows at the plain time, the control's does not.
                PrireTo.Balance.Current.SeasonExemptOwnPickables = true;
                SeasonExempt.Register(picks[0]);
                bool oldRuleIgnores = (bool)ccxIsIgnored.Invoke(null, new object[] { picks[0] });
                // Both bushes are marked picked at the same server tick, so any difference in
                // reported seconds comes from ownership alone.
                picks[0].GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
                picks[1].GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
                double oldSecondsRid = Dbl(respawnSecondsMethod.Invoke(stateObj, new object[] { picks[0] }));
                double oldSecondsControl = Dbl(respawnSecondsMethod.Invoke(stateObj, new object[] { picks[1] }));
                // Plain regrow time in seconds, e.g. 5 respawn minutes give 300 s.
                double plainSeconds = picks[0].m_respawnTimeMinutes * 60d;
                // The option is put back and the bush registered again right after the reads, so
                // later steps run under the saved setting.
                PrireTo.Balance.Current.SeasonExemptOwnPickables = savedOwnPickables;
                SeasonExempt.Register(picks[0]);
                // When the control also regrows at the plain time, ignored and not-ignored bushes
                // read the same, so the check is skipped.
                if (Math.Abs(oldSecondsControl - plainSeconds) < 1d)
                {
                    Skip("berryswitch: fail-first", "this season's bush speed is x1 (control " + N((float)oldSecondsControl, "0.0") + " s = plain) - the old bug cannot show");
                }
                else
                {
                    // Passes only when the exempt bush is ignored and within 1 s of plain while
                    // the control differs from plain by at least 1 s.
                    Check("berryswitch: fail-first - with exempt_own_pickables = true (the 3.3.1 rule) Tamsin's bush is Seasons-ignored at the plain time while the control's differs",
                        oldRuleIgnores && Math.Abs(oldSecondsRid - plainSeconds) < 1d && Math.Abs(oldSecondsControl - plainSeconds) >= 1d,
                        "ignored " + oldRuleIgnores + ", Tamsin " + N((float)oldSecondsRid, "0.0") + " s, control " + N((float)oldSecondsControl, "0.0") + " s, plain " + N((float)plainSeconds, "0.0") + " s");
                }

                // 3. The exempt planter's pickables are not Seasons-ignored and their spots are not exempt.
                for (int i = 0; i < 4; i += 2)
                {
                    Check("berryswitch: " + labels[i] + " is not Seasons-ignored and its spot is not exempt",
                        !(bool)ccxIsIgnored.Invoke(null, new object[] { picks[i] }) && !SeasonExempt.IsExemptPosition(picks[i].transform.position),
                        "IsIgnored " + ccxIsIgnored.Invoke(null, new object[] { picks[i] }) + ", exempt spot " + SeasonExempt.IsExemptPosition(picks[i].transform.position));
                }

                // 4. Regrow duration against the control, once per switch position.
                int[] optionsForSwitch = { 0, 1 };
                // Runs the regrow comparison first with the switch forced OFF (0), then ON (1).
                foreach (int option in optionsForSwitch)
                {
                    if (!SeasonsLookOnly.ForceForTest(option))
                    {
                        Fail("berryswitch", "could not force the look-only switch to " + option);
                        yield break;
                    }
                    // One frame passes after each switch change before the respawn seconds are
                    // read.
                    yield return null;
                    for (int i = 0; i < 4; i += 2)
                    {
                        // One tick value is shared so the exempt and control picks start from the
                        // same moment.
                        long now = ZNet.instance.GetTime().Ticks;
                        picks[i].GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_pickedTime, now);
                        picks[i + 1].GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_pickedTime, now);
                        double ridSeconds = Dbl(respawnSecondsMethod.Invoke(stateObj, new object[] { picks[i] }));
                        double controlSeconds = Dbl(respawnSecondsMethod.Invoke(stateObj, new object[] { picks[i + 1] }));
                        double plain = picks[i].m_respawnTimeMinutes * 60d;
                        string reading = labels[i] + " " + N((float)ridSeconds, "0.0") + " s, " + labels[i + 1] + " " + N((float)controlSeconds, "0.0") + " s, plain " + N((float)plain, "0.0") + " s";
                        // With the switch ON, both the exempt pickable and its control are
                        // expected within 1 s of the plain time.
                        if (option == 1)
                        {
                            Check("berryswitch: ON, picked now - " + labels[i] + " and its control regrow in the plain time",
                                Math.Abs(ridSeconds - plain) < 1d && Math.Abs(controlSeconds - plain) < 1d, reading);
                        }
                        else
                        {
                            // With the switch OFF, ownership must not matter: exempt and control
                            // agree within 1 s.
                            Check("berryswitch: OFF, picked now - " + labels[i] + " regrows exactly like its control", (Math.Abs(ridSeconds - controlSeconds) < 1d), reading);

                            // OFF = the season speed; a season at x1 cannot tell OFF from ON.
                            if (Math.Abs(controlSeconds - plain) < 1d)
                            {
                                Skip("berryswitch: OFF season speed (" + labels[i] + ")", "this season regrows it at x1 - OFF and ON look the same: " + reading);
                            }
                            else
                            {
                                // Confirms the season speed is really applied to the exempt
                                // pickable, not just matched by a control that happens to be
                                // plain.
                                Check("berryswitch: OFF - " + labels[i] + " is not at the plain time (the season speed applies)", (Math.Abs(ridSeconds - plain) >= 1d), reading);
                            }
                        }
                    }
                }

                // 5. Mixed history and the regrow itself, with the switch OFF again.
                if (!SeasonsLookOnly.ForceForTest(0))
                {
                    Fail("berryswitch", "could not force the look-only switch OFF");
                    yield break;
                }
                yield return null;

                // Picked 600 s ago, ON from + 100 s to + 300 s, OFF otherwise.
                double yesterday = LookNow() - 600d;
                List<SeasonsLookOnly.Interval> onWindows = new List<SeasonsLookOnly.Interval>();
                onWindows.Add(new SeasonsLookOnly.Interval(yesterday + 100d, yesterday + 300d));
                List<SeasonsLookOnly.Interval> noOops = new List<SeasonsLookOnly.Interval>();
                for (int i = 0; i < 4; i += 2)
                {
                    picks[i].GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_pickedTime, (long)(yesterday * 1e7));
                    picks[i + 1].GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_pickedTime, (long)(yesterday * 1e7));
                    double plain = picks[i].m_respawnTimeMinutes * 60d;
                    // With an empty window list, the control's result is taken as the all-OFF
                    // seasonal regrow duration.
                    double fullPath = SeasonsLookOnly.Respawn(picks[i + 1], -1d, noOops, true);
                    string seasonAt0 = SeasonsLookOnly.SeasonAtForTest(yesterday);
                    string seasonAtFull = fullPath > 0d ? SeasonsLookOnly.SeasonAtForTest(yesterday + fullPath) : null;
                    // The speed derived below holds only if one season covers the whole regrow, so
                    // a season change or a non-positive duration skips this pair.
                    if (fullPath <= 0d || seasonAt0 == null || seasonAt0 != seasonAtFull)
                    {
                        Skip("berryswitch: mixed history (" + labels[i] + ")", "the regrow crosses a season change (" + seasonAt0 + " -> " + seasonAtFull + ") or has no season walk (" + N((float)fullPath, "0.0") + ")");
                        continue;
                    }
                    // Season speed as a fraction of plain, e.g. plain 3000 s over a 6000 s
                    // seasonal path gives 0.5.
                    double speed = plain / fullPath;
                    // Skips when the regrow would be done by the end of the ON window, or when the
                    // speed is within 0.01 of 1 so ON and OFF look alike.
                    if (plain - 200d - 100d * speed <= 0d || Math.Abs(speed - 1d) < 0.01)
                    {
                        Skip("berryswitch: mixed history (" + labels[i] + ")", "season speed x" + N((float)speed, "0.###") + " - the ON stretch cannot be told apart");
                        continue;
                    }
                    // 100 s OFF gives 100·speed of progress, 200 s ON gives 200, and the rest runs
                    // at speed; with plain 3000 and speed 0.5 that is 300 + 2750 / 0.5 = 5800 s.
                    double expectedMixed = 300d + (plain - 200d - 100d * speed) / speed;
                    // Both pickables get the same ON window, so they must match the expected value
                    // and each other.
                    double mixedRid = SeasonsLookOnly.Respawn(picks[i], -1d, onWindows, true);
                    double mixedControl = SeasonsLookOnly.Respawn(picks[i + 1], -1d, onWindows, true);
                    Check("berryswitch: mixed history - " + labels[i] + " picked 600 s ago with 200 s of ON regrows like its control, piece by piece",
                        Math.Abs(mixedRid - expectedMixed) < 1d && Math.Abs(mixedControl - expectedMixed) < 1d,
                        labels[i] + " " + N((float)mixedRid, "0.0") + " s, control " + N((float)mixedControl, "0.0") + " s, want " + N((float)expectedMixed, "0.0") + " s (season x" + N((float)speed, "0.###") + ")");
                }

                // UpdateRespawn: both bushes picked halfway between the seasonal and the plain time.
                Pickable exemptBush = picks[0];
                Pickable controlBush = picks[1];
                long pickNow = ZNet.instance.GetTime().Ticks;
                controlBush.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_pickedTime, pickNow);
                double plainTime = controlBush.m_respawnTimeMinutes * 60d;
                double seasonalTime = Dbl(respawnSecondsMethod.Invoke(stateObj, new object[] { controlBush }));
                // Halfway between two times under 60 s apart leaves too little margin to tell them
                // apart, so this step is skipped.
                if (Math.Abs(plainTime - seasonalTime) < 60d)
                {
                    Skip("berryswitch: UpdateRespawn", "plain " + N((float)plainTime, "0") + " s and seasonal " + N((float)seasonalTime, "0") + " s are within 60 s");
                }
                else
                {
                    // E.g. plain 3000 s and seasonal 6000 s give a pick 4500 s ago, past plain but
                    // short of seasonal, so neither bush should respawn yet.
                    double pickedAgo = (plainTime + seasonalTime) / 2d;
                    // DateTime ticks are 1e7 per second, so the age in seconds is converted before
                    // subtracting from now.
                    long pickedAt = pickNow - (long)(pickedAgo * 1e7);
                    foreach (Pickable pick in new Pickable[] { exemptBush, controlBush })
                    {
                        pick.SetPicked(true);
                        pick.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_pickedTime, pickedAt);
                        // The component's m_pickedTime field is set to the same value as the ZDO
                        // entry, so both sources agree when UpdateRespawn runs.
                        pickedTimeField.SetValue(pick, pickedAt);
                    }
                    // Seasonal time is read again after the new picked time, and the expectation
                    // below uses this value.
                    double seasonalAfter = Dbl(respawnSecondsMethod.Invoke(stateObj, new object[] { controlBush }));
                    updateRespawn.Invoke(exemptBush, null);
                    updateRespawn.Invoke(controlBush, null);
                    // Two frames pass before GetPicked is read.
                    yield return null;
                    yield return null;

                    bool exemptRespawned = !exemptBush.GetPicked();
                    bool controlRespawned = !controlBush.GetPicked();
                    string respawnReading = "picked " + N((float)pickedAgo, "0") + " s ago; plain " + N((float)plainTime, "0") + " s, seasonal " + N((float)seasonalAfter, "0") + " s; Tamsin's respawned " + exemptRespawned + ", control's " + controlRespawned;
                    Check("berryswitch: UpdateRespawn (OFF) - Tamsin's bush respawns exactly when the control's does", exemptRespawned == controlRespawned, respawnReading);
                    // A bush counts as correct when it respawned exactly if the pick age exceeds
                    // the seasonal time.
                    Check("berryswitch: UpdateRespawn (OFF) - both follow the seasonal time, not the plain one",
                        exemptRespawned == (pickedAgo > seasonalAfter) && controlRespawned == (pickedAgo > seasonalAfter), respawnReading);
                }

                // Hover text of freshly picked bushes.
                foreach (Pickable pick in new Pickable[] { picks[0], picks[1] })
                {
                    // SetPicked is called only on a bush that is not already picked, and the
                    // picked time is refreshed either way.
                    if (!pick.GetPicked())
                    {
                        pick.SetPicked(true);
                    }
                    pick.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
                }
                // An empty string stands in for a null hover text so Contains cannot throw.
                string hoverOwn = picks[0].GetHoverText() ?? "";
                string hoverControl = picks[1].GetHoverText() ?? "";
                // "egrowing" matches the word with either a capital or a lowercase first letter.
                Check("berryswitch: hover - a picked bush of Tamsin's shows the regrow line like the control's",
                    hoverOwn.Contains("egrowing") && hoverControl.Contains("egrowing"), "Tamsin's: '" + hoverOwn.Replace("\n", " | ") + "' control: '" + hoverControl.Replace("\n", " | ") + "'");

                // 6. A ripe crop follows the switch and keeps its mark; a grown tree stays exempt.
                Vector3 ripeSpot = home + fwd * 3f;
                ripeSpot.y = ZoneSystem.instance.GetGroundHeight(ripeSpot);
                GameObject ripe = LookSpawn("Pickable_Turnip", ripeSpot, spawned);
                yield return null;
                if (ripe == null)
                {
                    Skip("berryswitch: ripe crop", "no Pickable_Turnip prefab");
                }
                else
                {
                    // The mark records the exempt planter on the crop; the check expects the spot
                    // to stay non-exempt while PlanterOf still returns that id.
                    SeasonExempt.Mark(ripe, exemptPlanter);
                    Check("berryswitch: a ripe crop grown from Tamsin's seed follows the switch (not exempt) and still carries the mark",
                        !SeasonExempt.IsExemptPosition(ripe.transform.position) && SeasonExempt.PlanterOf(ripe.GetComponent<ZNetView>()) == exemptPlanter,
                        "exempt spot " + SeasonExempt.IsExemptPosition(ripe.transform.position) + ", planter " + SeasonExempt.PlanterOf(ripe.GetComponent<ZNetView>()));
                }
                Vector3 treeSpot = home + fwd * 8f;
                treeSpot.y = ZoneSystem.instance.GetGroundHeight(treeSpot);
                GameObject tree = LookSpawn("Beech1", treeSpot, spawned);
                yield return null;
                if (tree == null || tree.GetComponent<TreeBase>() == null)
                {
                    Skip("berryswitch: grown tree", "no Beech1 tree prefab");
                }
                else
                {
                    SeasonExempt.Mark(tree, exemptPlanter);
                    // Unlike the crop, a tree marked by the exempt planter is expected to leave
                    // its position exempt.
                    Check("berryswitch: control - a tree grown by Tamsin is still left out of the seasons (trees unchanged)",
                        SeasonExempt.IsExemptPosition(tree.transform.position), "exempt spot " + SeasonExempt.IsExemptPosition(tree.transform.position));
                }
            }
            finally
            {
                // Restored again here because an exit between setting and restoring the option in
                // step 2 would otherwise leave it changed.
                PrireTo.Balance.Current.SeasonExemptOwnPickables = savedOwnPickables;
                foreach (GameObject go in spawned)
                {
                    if (go != null)
                    {
                        try
                        {
                            // Errors from Forget are swallowed so Kill still removes the object.
                            SeasonExempt.Forget(go.transform.position);
                        }
                        catch (Exception)
                        {
                        }
                        Kill(go);
                    }
                }
                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugEnv = savedEnv;
                }
                // -1 releases the forced value; the log line below reports this as the switch
                // going back to the player list.
                SeasonsLookOnly.ForceForTest(-1);
                if (ZoneSystem.instance != null && ZNet.instance != null && ZNet.instance.IsServer())
                {
                    // Removes look-only global keys written during the run, matched by prefix.
                    foreach (string key in ZoneSystem.instance.GetGlobalKeys())
                    {
                        if (key.StartsWith("zalnenex_seasons_look_i_", StringComparison.Ordinal))
                        {
                            // Only keys with exactly two underscore-separated parts after the
                            // prefix, whose first part parses as an invariant-culture integer, are
                            // compared and removed.
                            string[] parts = key.Substring("zalnenex_seasons_look_i_".Length).Split(new char[] { '_' }, StringSplitOptions.None);
                            long stamp;
                            if (parts.Length == 2 && long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out stamp) && stamp >= earliest)
                            {
                                ZoneSystem.instance.RemoveGlobalKey(key);
                            }
                        }
                    }
                }
                // The count is the number of entries collected in spawned, null ones included.
                Log("berryswitch: cleaned up (" + spawned.Count + " test object(s) removed, look-only switch back to the player list)");
            }
        }
    }
}
