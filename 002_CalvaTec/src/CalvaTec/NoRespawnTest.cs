/*
 * Exercises the pickable no-respawn feature in a live server world with a local player. It spawns
 * test copies of stick and flint pickables, picks them, forges an old picked time and drives the
 * private respawn logic by reflection. It reads back whether each copy was destroyed, came back or
 * stayed picked. Run sequences the checks and toggles the shared NoRespawn.Bypass and
 * TestListOverride flags and the Seasons switch around individual cycles. Its finally block resets
 * those flags, removes every copy recorded in the shared list and deletes global keys written
 * since the run began.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    internal static class NoRespawnTest
    {
        // Spawn one copy of a prefab at the given spot and remember it in
        // junk so it can be removed afterwards.
        private static GameObject Spawn(string prefab, Vector3 at, List<GameObject> junk)
        {
            // Returns null without touching junk when the scene or the prefab is absent, so
            // callers must treat null as a failed spawn.
            GameObject src = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (src == null)
                return null;

            // The ground, not the player's height.
            at.y = ZoneSystem.instance.GetGroundHeight(at);

            // Instantiate runs the component's Awake, so values read right after this already
            // reflect any change made at Awake time.
            GameObject go = UnityEngine.Object.Instantiate(
                src, at, Quaternion.identity);
            // The copy is recorded before anything else can fail, so Run's cleanup removes it even
            // if a later step throws.
            junk.Add(go);
            return go;
        }

        /// <summary>
        /// Cycle reads false here as the copy having been destroyed, not as a spawn error, once it
        /// has spawned successfully.
        /// </summary>
        private static bool Alive(GameObject go)
        {
            if (go == null)
                return false;
            ZNetView view = go.GetComponent<ZNetView>();
            return view != null && view.IsValid();
        }

        // Result of one pick cycle: whether the copy was destroyed, came
        // back or stayed picked.
        private sealed class Outcome
        {
            internal bool Destroyed;
            internal bool Respawned;
            internal bool StillPicked;
            internal string Error;

            /// <summary>
            /// -1 marks that the respawn time was never read, which only happens when the spawn
            /// failed and Error is set.
            /// </summary>
            internal float Minutes = -1f;

            internal string Text()
            {
                // An error wins over every flag; after that the flags are tested in order
                // Destroyed, Respawned, StillPicked, and none set gives "not picked?".
                if (Error != null)
                    return "error: " + Error;
                return "respawn time " + Minutes.ToString("0.#",
                    CultureInfo.InvariantCulture) + " min after Awake, "
                    + (Destroyed ? "destroyed on pick"
                     : Respawned ? "RESPAWNED"
                     : StillPicked ? "still picked" : "not picked?");
            }
        }

        /// <summary>
        /// Each of these is null if the game no longer has the member; Run checks all three before
        /// any test uses them.
        /// </summary>
        private static readonly System.Reflection.FieldInfo s_pickedTime
            = AccessTools.Field(typeof(Pickable), "m_pickedTime");
        private static readonly System.Reflection.MethodInfo s_update
            = AccessTools.Method(typeof(Pickable), "UpdateRespawn");
        private static readonly System.Reflection.MethodInfo s_should
            = AccessTools.Method(typeof(Pickable), "ShouldRespawn");

        private static System.Collections.IEnumerator Cycle(
            string prefab, Vector3 at, List<GameObject> junk, Outcome o)
        {
            GameObject go = Spawn(prefab, at, junk);
            Pickable p = go != null ? go.GetComponent<Pickable>() : null;
            if (p == null || !Alive(go))
            {
                o.Error = "could not spawn " + prefab;
                yield break;
            }
            // Read after Awake, so a listed prefab is expected to show 0 here when the fix is
            // active.
            o.Minutes = p.m_respawnTimeMinutes;

            // One frame before picking.
            yield return null;

            // A yield cannot sit inside a try that has a catch, so the yield break is in the catch
            // and the frame wait comes after the block.
            try
            {
                p.SetPicked(true);
            }
            catch (Exception ex)
            {
                o.Error = "SetPicked: " + ex.Message;
                yield break;
            }
            yield return null;

            // Picking can remove the object outright, which counts as a pass for "never comes
            // back".
            if (!Alive(go))
            {
                o.Destroyed = true;
                yield break;
            }

            // The owner calls UpdateRespawn periodically in the game; done by
            // hand here, with the picked time forged 10000 minutes into the
            // past.
            try
            {
                // 10000 minutes is 10000 × 60 × 10,000,000 = 6,000,000,000,000 ticks taken off the
                // current network time, far beyond any ordinary respawn time.
                long latePicked = ZNet.instance.GetTime()
                    .Ticks - TimeSpan.FromMinutes(10000d).Ticks;
                // The forged time is written to both the synced data and the private field, so
                // UpdateRespawn sees it whichever one it reads.
                go.GetComponent<ZNetView>().GetZDO().Set(
                    ZDOVars.s_pickedTime, latePicked);
                s_pickedTime.SetValue(p, latePicked);
                s_update.Invoke(p, null);
            }
            catch (Exception ex)
            {
                // Reflection wraps an exception thrown by the invoked method in an outer one, so
                // the inner message is preferred when present.
                o.Error = "UpdateRespawn: " + (ex.InnerException != null
                    ? ex.InnerException.Message : ex.Message);
                yield break;
            }
            // Two frames let the respawn state settle before it is read back.
            yield return null;
            yield return null;

            if (!Alive(go))
                o.Destroyed = true;
            else
            {
                // Respawned and StillPicked are exact opposites here, because both come from the
                // same picked state.
                o.Respawned = !p.GetPicked();
                o.StillPicked = p.GetPicked();
            }
        }

        // Runs the no-respawn checks: the list, an audit of every pickable
        // that gives Wood or Flint, a fail-first cycle with the fix bypassed,
        // the listed prefabs, the ShouldRespawn guard, a per-prefab list and
        // the Seasons look-only switch. Every spawned copy is removed at the
        // end, also when the run is stopped early.
        internal static System.Collections.IEnumerator Run(
            Action<string> log,
            Func<string, bool, string, bool> check,
            Action<string, string> skip)
        {
            // The forged picked times and destruction through ZNetScene need the server side, so
            // any other setup fails this single check and stops.
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null || ZNet.instance == null
                || !ZNet.instance.IsServer() || ZNetScene.instance == null
                || ZoneSystem.instance == null)
            {
                check("norespawn", false,
                    "needs a local/server world with a player");
                yield break;
            }
            if (s_pickedTime == null || s_update == null || s_should == null)
            {
                check("norespawn", false,
                    "Pickable.m_pickedTime / UpdateRespawn / ShouldRespawn"
                  + " not found (game changed)");
                yield break;
            }

            List<GameObject> copies = new List<GameObject>();
            // The game time in milliseconds at the start; cleanup removes only Seasons keys
            // stamped at or after this value.
            long clock = (long)Math.Round(
                ZNet.instance.GetTimeSeconds() * 1000.0);
            bool seasonsForced = false;

            // The copies are placed in a row in front of the player.
            Vector3 forward = localPlayer.transform.forward;
            forward.y = 0f;
            // A look straight up or down leaves almost no horizontal part, so the world forward
            // axis is used instead of normalizing a near-zero vector.
            forward = forward.sqrMagnitude < 0.01f ? Vector3.forward : forward.normalized;
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            Vector3 origin = localPlayer.transform.position + forward * 3f;
            // Each cycle takes the next slot, so copies sit 2 m apart along the side axis. Slot 0
            // is 3 m ahead and slot 1 is 2 m to one side of it.
            int slot = 0;

            try
            {
                // The list string only feeds the log text; the pass or fail comes from
                // NoRespawn.ListedName.
                string listed = PrireTo.BalanceExtra.StrList(
                    "pickables", "no_respawn", "Pickable_Branch, Pickable_Flint");
                check(
                    "norespawn: [pickables] no_respawn lists Pickable_Branch and"
                    + " Pickable_Flint",
                    NoRespawn.ListedName("Pickable_Branch")
                    && NoRespawn.ListedName("Pickable_Flint"),
                    "no_respawn = '" + listed + "'");

                // Every Wood- or Flint-giving pickable in the game, mod stack
                // included, must be on the list.
                List<string> found = new List<string>();
                List<string> missing = new List<string>();
                // This covers every registered prefab, so pickables added by other mods are
                // audited as well.
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    Pickable pickable = prefab != null ? prefab.GetComponent<Pickable>() : null;
                    if (pickable == null || pickable.m_itemPrefab == null)
                        continue;
                    string item = pickable.m_itemPrefab.name;
                    if (item != "Wood" && item != "Flint")
                        continue;
                    found.Add(prefab.name + " (" + item + ", "
                        + pickable.m_respawnTimeMinutes.ToString("0.#", CultureInfo.InvariantCulture)
                        + " min, hide-object " + (pickable.m_hideWhenPicked != null) + ")");
                    if (!NoRespawn.ListedName(prefab.name))
                        missing.Add(prefab.name);
                }
                log("norespawn: pickables that give Wood or Flint: "
                    + string.Join("; ", found.ToArray()));
                check("norespawn: every pickable that gives Wood or Flint is on the list"
                    + " (a modded stick variant would be missed)",
                    missing.Count == 0,
                    missing.Count == 0 ? found.Count + " found, all listed"
                        : "NOT listed: " + string.Join(", ", missing.ToArray()));

                // Fail-first: with the fix bypassed a picked stick must respawn.
                NoRespawn.Bypass = true;
                // The bypass is cleared right after this one cycle. If the run stops early, the
                // finally block clears it instead.
                Outcome bypassed = new Outcome();
                System.Collections.IEnumerator cycle = Cycle("Pickable_Branch",
                    origin + side * (2f * slot++), copies, bypassed);
                while (cycle.MoveNext())
                    yield return cycle.Current;
                NoRespawn.Bypass = false;
                // With no respawn time at all, a stick cannot come back even without the fix, so
                // this proves nothing and is reported as skipped rather than failed.
                if (bypassed.Error == null && bypassed.Minutes <= 0f)
                    skip("norespawn: fail-first", "Pickable_Branch has no respawn time even without the fix ("
                        + bypassed.Text() + ") - PlantEverything's 240 min is not applied here");
                else
                    check("norespawn: fail-first - with the fix bypassed a picked stick respawns (else the test is blind)",
                        bypassed.Error == null && bypassed.Respawned, bypassed.Text());

                foreach (string prefab in new string[] { "Pickable_Branch", "Pickable_Flint" })
                {
                    Outcome o = new Outcome();
                    cycle = Cycle(prefab, origin + side * (2f * slot++), copies, o);
                    while (cycle.MoveNext())
                        yield return cycle.Current;
                    // A pass needs no error, a respawn time of exactly 0 and a copy that either
                    // vanished or is still picked.
                    check("norespawn: " + prefab
                        + " - respawn time 0 after Awake, and picked + 10000 min it never comes back",
                        o.Error == null && o.Minutes == 0f && !o.Respawned && (o.Destroyed || o.StillPicked),
                        o.Text());
                }

                // The guard itself: a listed stick with a real respawn time and
                // a long-past picked time must still answer false.
                GameObject guardCopy = Spawn("Pickable_Branch",
                    origin + side * (2f * slot++), copies);
                Pickable guard = guardCopy != null ? guardCopy.GetComponent<Pickable>() : null;
                if (guard == null || !Alive(guardCopy))
                {
                    check("norespawn: ShouldRespawn guard", false, "could not spawn Pickable_Branch");
                }
                else
                {
                    // Setting a real respawn time tests ShouldRespawn as a guard by itself, apart
                    // from the Awake-time zeroing.
                    guard.m_respawnTimeMinutes = 5f;
                    guardCopy.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_pickedTime,
                        ZNet.instance.GetTime().Ticks - TimeSpan.FromMinutes(10000d).Ticks);
                    // The same copy is asked twice, with the fix active and then bypassed, so only
                    // the bypass flag differs between the two answers.
                    bool withFix = (bool)s_should.Invoke(guard, null);
                    NoRespawn.Bypass = true;
                    bool withoutFix = (bool)s_should.Invoke(guard, null);
                    NoRespawn.Bypass = false;
                    check("norespawn: ShouldRespawn guard - a listed stick with its time forced to 5 min"
                        + " answers false (true with the fix bypassed)",
                        !withFix && withoutFix,
                        "with the fix " + withFix + ", bypassed " + withoutFix);
                }

                // Per prefab: only the listed prefab is kept from respawning.
                NoRespawn.TestListOverride = "Pickable_Flint";
                Outcome stick = new Outcome();
                Outcome flint = new Outcome();
                cycle = Cycle("Pickable_Branch", origin + side * (2f * slot++), copies, stick);
                while (cycle.MoveNext())
                    yield return cycle.Current;
                cycle = Cycle("Pickable_Flint", origin + side * (2f * slot++), copies, flint);
                while (cycle.MoveNext())
                    yield return cycle.Current;
                NoRespawn.TestListOverride = null;
                // As in the fail-first case, a stick that has no respawn time of its own cannot
                // show the respawn this check expects, so it is skipped.
                if (stick.Error == null && stick.Minutes <= 0f)
                    skip("norespawn: per prefab", "Pickable_Branch has no own respawn time ("
                        + stick.Text() + ")");
                else
                    check("norespawn: per prefab - list 'Pickable_Flint' only: the stick respawns, the flint does not",
                        stick.Error == null && stick.Respawned
                        && flint.Error == null && !flint.Respawned && flint.Minutes == 0f,
                        "stick: " + stick.Text() + " | flint: " + flint.Text());

                // The Seasons look-only switch, on and off.
                if (!SeasonsLookOnly.ReflectionReady())
                {
                    skip("norespawn: Seasons switch", "Seasons is not loaded");
                }
                else
                {
                    // Mode 1 runs first and mode 0 second. The finally block later passes -1 to
                    // ForceForTest.
                    foreach (int mode in new int[] { 1, 0 })
                    {
                        if (!SeasonsLookOnly.ForceForTest(mode))
                        {
                            check("norespawn: Seasons switch", false,
                                "could not force the look-only switch to " + mode);
                            break;
                        }
                        // Set only after a successful force, so cleanup resets the switch only if
                        // this run changed it.
                        seasonsForced = true;
                        // One frame lets the forced switch take effect before the next cycle.
                        yield return null;

                        Outcome o = new Outcome();
                        cycle = Cycle("Pickable_Branch", origin + side * (2f * slot++), copies, o);
                        while (cycle.MoveNext())
                            yield return cycle.Current;
                        check("norespawn: Seasons look-only switch " + (mode == 1 ? "ON" : "OFF")
                            + " - a picked stick still never comes back",
                            o.Error == null && o.Minutes == 0f && !o.Respawned && (o.Destroyed || o.StillPicked),
                            o.Text());
                    }
                }
            }
            finally
            {
                // A finally inside an iterator also runs when the iterator is disposed before it
                // finishes, so the flags are cleared even after an early stop.
                NoRespawn.Bypass = false;
                NoRespawn.TestListOverride = null;
                foreach (GameObject copy in copies)
                {
                    if (copy == null)
                        continue;
                    // Each copy has its own try, so one failed destroy does not stop the rest.
                    try
                    {
                        ZNetView view = copy.GetComponent<ZNetView>();
                        if (view != null && view.IsValid())
                        {
                            // Ownership is claimed first, so the networked destroy goes through
                            // ZNetScene from this instance.
                            if (!view.IsOwner())
                                view.ClaimOwnership();
                            ZNetScene.instance.Destroy(copy);
                        }
                        else
                        {
                            // A copy without a valid network view is destroyed only as a Unity
                            // object.
                            UnityEngine.Object.Destroy(copy);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                if (seasonsForced)
                {
                    SeasonsLookOnly.ForceForTest(-1);
                    // Global keys the forced switch wrote during this run.
                    if (ZoneSystem.instance != null && ZNet.instance != null && ZNet.instance.IsServer())
                    {
                        foreach (string key in ZoneSystem.instance.GetGlobalKeys())
                        {
                            if (!key.StartsWith("zalnenex_seasons_look_i_", StringComparison.Ordinal))
                                continue;
                            // After the prefix the key must split into exactly two parts with a
                            // numeric first part. For example, with clock 4000, a remainder
                            // "5000_1" is removed and "3000_1" is kept.
                            string[] parts = key.Substring("zalnenex_seasons_look_i_".Length).Split('_');
                            long stamp;
                            if (parts.Length == 2
                                && long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out stamp)
                                && stamp >= clock)
                                ZoneSystem.instance.RemoveGlobalKey(key);
                        }
                    }
                }

                // The count covers every copy recorded in the list, including ones already
                // destroyed during their cycle.
                log("norespawn: cleaned up (" + copies.Count + " test pickable(s) removed)");
            }
        }
    }
}
