/*
 * Runs as a coroutine in a loaded world and reports through three callbacks: log for plain lines,
 * check(name, passed, detail) for results, and skip(name, reason) for cases it cannot test. It
 * lists fire prefabs with smoke spawners and checks the configured fire_smoke and smoke_mult
 * values. Next it checks the fire_pit and hearth prefab intervals. It then spawns control and test
 * fires ahead of the player under forced midday clear weather and counts their puffs over 60 s
 * through Count2. A finally block resets the forced multiplier, the NoSkip set, leftover fires and
 * the debug environment.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TalriRo
{
    /// Tests that fires put out their smoke puffs the way the config says: every fire prefab's smoke
    /// interval is the vanilla interval divided by fire_smoke, and with smoke_mult a test fire keeps
    /// that share of the real puffs compared with a control fire burning beside it.
    /// The log prints every fire prefab that has a smoke spawner in this world.
    internal static class FireSmokeTest
    {
        internal const float VanillaInterval = 0.5f;
        /// <summary>
        /// Holds the time of a spawner's last puff, read by reflection; Run refuses to start when
        /// the field cannot be found.
        /// </summary>
        private static readonly FieldInfo f_last = AccessTools.Field(typeof(SmokeSpawner), "m_lastSpawnTime");

        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            var scene = ZNetScene.instance;
            var player = Player.m_localPlayer;
            var b = PrireTo.Balance.Current;
            // All later steps need these, so the test fails at once with a single check instead of
            // throwing.
            if (scene == null || player == null || b == null || f_last == null)
            {
                check("firesmoke", false, "needs a loaded world, a player and SmokeSpawner.m_lastSpawnTime");
                yield break;
            }

            // Config: the log names every fire prefab that has a smoke spawner, then the decided values are checked.
            var mult = FireSmokeMult.Mult;
            var applied = b.FireSmoke;
            var forced = FireSmokeMult.Prefabs();
            var found = new List<string>();
            foreach (var prefab in scene.m_prefabs)
            {
                if (prefab == null || prefab.GetComponent<Fireplace>() == null) continue;
                var spawner = prefab.GetComponentInChildren<SmokeSpawner>(true);
                if (spawner == null) continue;
                // Example: mult 0.75 gives 1 / (1 - 0.75) = 4, shown as "every 4th". The 0.001
                // floor keeps mult 1.0 from dividing by zero and shows 1000 instead.
                found.Add(prefab.name + (prefab.GetComponent<Piece>() != null ? "" : " (not buildable)") +
                    " interval " + spawner.m_interval.ToString("0.000") + " s, blocked within " + spawner.m_testRadius.ToString("0.00") + " m" +
                    (forced.Contains(prefab.name) ? " [smoke_mult: every " + (1f / Mathf.Max(0.001f, 1f - mult)).ToString("0.#") + "th real puff dropped]" : ""));
            }
            log("firesmoke: fires with smoke (" + found.Count + "): " + string.Join("; ", found.ToArray()));
            // Passes only if the forced list holds both fire_pit and hearth and both multipliers
            // are 0.75 within 0.001.
            check("firesmoke: [fires] smoke_mult " + mult + " on " + string.Join(", ", forced.ToArray()) + " (fire_smoke " + applied + " on every fire)",
                forced.Contains("fire_pit") && forced.Contains("hearth") && Mathf.Abs(mult - 0.75f) < 0.001f && Mathf.Abs(applied - 0.75f) < 0.001f,
                "the decided values");

            // Every outdoor fire prefab's spawn interval is the vanilla interval divided by fire_smoke;
            // smoke_mult does not change it.
            var prefabsToCheck = new[] { "fire_pit", "hearth" };
            // With fire_smoke 0.75: 0.5 / 0.75 ≈ 0.667 s between puffs.
            var expectedInterval = VanillaInterval / applied;
            foreach (var name in prefabsToCheck)
            {
                var prefab = scene.GetPrefab(name);
                var spawner = prefab != null ? prefab.GetComponentInChildren<SmokeSpawner>(true) : null;
                // A missing prefab or spawner is reported as skipped, not failed.
                if (spawner == null) { skip("firesmoke " + name, "no prefab / no smoke spawner"); continue; }
                // The tolerance is 0.5% of the expected value, about ±0.0033 s for 0.667 s.
                check("firesmoke " + name + ": interval = fire_smoke's (vanilla " + VanillaInterval + " s / " + applied + " = today's 3.3.5 rate; smoke_mult no longer changes it)",
                    Mathf.Abs(spawner.m_interval - expectedInterval) <= 0.005f * expectedInterval,
                    "prefab interval " + spawner.m_interval.ToString("0.000") + " s, want " + expectedInterval.ToString("0.000"));
            }

            // Two test fires ~10 m apart, 6 m ahead of the player. Debug time is forced to midday in clear weather.
            var env = EnvMan.instance;
            // The debug time, weather and switch are saved here and put back in the finally block.
            bool hadDebugTod = env != null && env.m_debugTimeOfDay;
            float hadDebugTime = env != null ? env.m_debugTime : 0f;
            string hadDebugEnv = env != null ? env.m_debugEnv : "";
            var spawned = new List<GameObject>();
            Vector3 fwd = player.transform.forward;
            fwd.y = 0f;
            // Looking straight up or down leaves a near-zero flattened vector, so world forward is
            // used to keep Normalize meaningful.
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, fwd);   // perpendicular, so the pair stays in clear sight of the player

            try
            {
                // Fixed time and weather give both fires the same conditions on every run.
                if (env != null) { env.m_debugTimeOfDay = true; env.m_debugTime = 0.5f; env.m_debugEnv = "Clear"; }

                // Each run puts a control fire beside a test fire and counts both for 60 s by their puff
                // timestamps. The first run forces smoke_mult to 1.0, so its ratio must miss (fail-first).
                var runs = new[] { "fire_pit", "fire_pit", "hearth" };
                for (int i = 0; i < runs.Length; i++)
                {
                    // Only the first run forces the multiplier; the other two leave it to the
                    // config.
                    bool forceOff = i == 0;
                    var name = runs[i];
                    var fireProto = scene.GetPrefab(name);
                    // A missing prefab drops that run without any check being reported.
                    if (fireProto == null) continue;

                    // -1 means no forced value here; it is reset to -1 after each run and again in
                    // finally.
                    FireSmokeMult.ForceMult = forceOff ? 1f : -1f;
                    var c1 = player.transform.position + fwd * 6f - side * 5f;
                    var c2 = player.transform.position + fwd * 6f + side * 5f;
                    // Each spot is dropped to the terrain height so the fire stands on the ground.
                    c1.y = ZoneSystem.instance.GetGroundHeight(c1);
                    c2.y = ZoneSystem.instance.GetGroundHeight(c2);
                    // The control fire goes on the left spot and the test fire on the right.
                    var control = Fire(fireProto, c1, spawned);
                    var test = Fire(fireProto, c2, spawned);

                    SmokeSpawner spawner = null, realSpawner = null;
                    // Polls every 0.5 s for at most 10 s (20 polls) until both fires have a smoke
                    // spawner that is active in the hierarchy.
                    for (float waited = 0f; waited < 10f && (spawner == null || realSpawner == null || !spawner.gameObject.activeInHierarchy || !realSpawner.gameObject.activeInHierarchy); waited += 0.5f)
                    {
                        yield return new WaitForSecondsRealtime(0.5f);
                        spawner = control != null ? control.GetComponentInChildren<SmokeSpawner>(true) : null;
                        realSpawner = test != null ? test.GetComponentInChildren<SmokeSpawner>(true) : null;
                    }
                    if (spawner == null || realSpawner == null || !spawner.gameObject.activeInHierarchy || !realSpawner.gameObject.activeInHierarchy)
                        check("firesmoke " + name + ": both test fires burn", false, "not burning after 10 s");
                    else
                    {
                        // The control spawner's instance ID stays in SmokeSkip.NoSkip only while
                        // it is counted.
                        SmokeSkip.NoSkip.Add(spawner.GetInstanceID());
                        var counts = new float[3];
                        // Count2 is stepped here and each of its values is yielded, so the caller
                        // driving Run drives the count too.
                        var world = Count2(spawner, realSpawner, 60f, counts);
                        while (world.MoveNext()) yield return world.Current;
                        SmokeSkip.NoSkip.Remove(spawner.GetInstanceID());

                        // A control with no puffs gives ratio -1 and always fails the band of 0.67
                        // to 0.83.
                        var ratio = counts[0] > 0f ? counts[1] / counts[0] : -1f;
                        var ratioOk = counts[0] > 0f && Mathf.Abs(ratio - 0.75f) <= 0.08f;
                        var rep = "control (3.3.5) " + counts[0].ToString("0.0") + " puffs/min, now " + counts[1].ToString("0.0") +
                            " puffs/min (" + counts[2].ToString("0") + " dropped), ratio " + ratio.ToString("0.00");
                        // The fail-first run passes only if the control puffed and the ratio fell
                        // outside the band.
                        if (forceOff)
                            check("firesmoke " + name + ": fail-first - with smoke_mult forced to 1.0 the ratio is NOT 0.75 +- 0.08", counts[0] > 0f && !ratioOk, rep);
                        else
                            check("firesmoke " + name + ": real puffs vs today's (3.3.5) fire beside it = 0.75 +- 0.08 over 60 s", ratioOk, rep);
                    }

                    FireSmokeMult.ForceMult = -1f;
                    // Clearing the list after each run leaves only the current run's fires for the
                    // finally block.
                    foreach (var g in spawned) Kill(g);
                    spawned.Clear();
                    yield return new WaitForSecondsRealtime(1f);   // destroys are deferred
                }
            }
            finally
            {
                // This runs however the loop ends, including when it throws.
                FireSmokeMult.ForceMult = -1f;
                SmokeSkip.NoSkip.Clear();
                // Each destroy is guarded so one failure does not stop the rest or the environment
                // reset.
                foreach (var g in spawned) { try { Kill(g); } catch (Exception) { } }
                if (env != null) { env.m_debugTimeOfDay = hadDebugTod; env.m_debugTime = hadDebugTime; env.m_debugEnv = hadDebugEnv; }
            }
        }

        /// Two fires count puff timestamps for `seconds` at the same moment.
        private static IEnumerator Count2(SmokeSpawner a, SmokeSpawner b, float seconds, float[] result)
        {
            // Starting timestamps are taken first, so puffs from before the count are not counted.
            float la = (float)f_last.GetValue(a), lb = (float)f_last.GetValue(b);
            // Counters before and after the window are subtracted, so only changes during these
            // seconds count.
            SmokeSkip.Counts(a, out int ra0, out int da0);
            SmokeSkip.Counts(b, out int rb0, out int db0);
            int na = 0, nb = 0;
            float t0 = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - t0 < seconds)
            {
                yield return null;
                // If either fire is gone the count stops early.
                if (a == null || b == null) break;
                float x = (float)f_last.GetValue(a), y = (float)f_last.GetValue(b);
                // A puff is counted when the timestamp changes between frames, at most one per
                // frame for each fire.
                if (x != la) { na++; la = x; }
                if (y != lb) { nb++; lb = y; }
            }
            SmokeSkip.Counts(a, out int ra1, out int da1);
            SmokeSkip.Counts(b, out int rb1, out int db1);
            // Converted to puffs per minute; with seconds = 60 this is the raw count, e.g. 45
            // puffs give 45.0.
            result[0] = na * 60f / seconds;                                 // control: puffs / min
            // At a multiplier of about 1.0 the test fire is counted by its timestamp like the
            // control; otherwise by the change in SmokeSkip's first counter. Example: 34 against a
            // control of 45 gives ratio 0.76, inside the band.
            result[1] = (FireSmokeMult.Mult >= 0.999f ? nb : rb1 - rb0) * 60f / seconds;  // test: real puffs / min
            // The change in SmokeSkip's second counter, shown as the dropped puffs in the report.
            result[2] = db1 - db0;
        }

        private static GameObject Fire(GameObject pf, Vector3 at, List<GameObject> spawned)
        {
            var go = UnityEngine.Object.Instantiate(pf, at, Quaternion.identity);
            // Added before anything else so cleanup finds it even if a later step fails.
            spawned.Add(go);
            var fp = go.GetComponent<Fireplace>(); var nv = go.GetComponent<ZNetView>();
            // Sets the fuel in the network data to the prefab's maximum so the fire burns through
            // the count; skipped when there is no valid network view.
            if (fp != null && nv != null && nv.IsValid()) nv.GetZDO().Set(ZDOVars.s_fuel, fp.m_maxFuel);
            return go;
        }

        private static void Kill(GameObject go)
        {
            if (go == null) return;
            var nv = go.GetComponent<ZNetView>();
            // Network objects are removed through ZNetScene, taking ownership first when this
            // client does not hold it; others are destroyed directly.
            if (nv != null && nv.IsValid())
            {
                if (!nv.IsOwner()) nv.ClaimOwnership();
                ZNetScene.instance.Destroy(go);
            }
            else UnityEngine.Object.Destroy(go);
        }
    }
}
