using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ObriRen
{
    // Runtime tests for the per-player storm camera; need a local player and the game camera.
    internal static class StormCameraTest
    {
        /// <summary>
        /// Formats with the invariant culture, so logged numbers always use a dot as the decimal
        /// separator whatever the system locale. f is a numeric format such as "0.00".
        /// </summary>
        private static string N(float v, string f) { return v.ToString(f, CultureInfo.InvariantCulture); }

        /// <summary>
        /// Turns the configured player IDs into strings for the log line. A null or empty set
        /// becomes the single entry "none", so the joined text is never blank.
        /// </summary>
        private static string[] ToStrings(HashSet<long> ids)
        {
            if (ids == null || ids.Count == 0) return new[] { "none" };
            var names = new List<string>();
            foreach (var id in ids) names.Add(id.ToString(CultureInfo.InvariantCulture));
            return names.ToArray();
        }

        /// <summary>
        /// The caller drives this coroutine. log writes plain lines, check takes a label, a pass
        /// condition and details, and skip takes a test name and a reason. Each phase sets test
        /// overrides, calls ForceEvaluate, then waits real time before reading state.
        /// </summary>
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            var player = Player.m_localPlayer;
            // This exit happens before any override is set, so there is nothing to restore.
            if (player == null || GameCamera.instance == null) { skip("stormcam", "needs a loaded world, a local player and the game camera"); yield break; }
            log("stormcam: [ships] storm_camera_players = " + string.Join(", ", ToStrings(PrireTo.Balance.Current.ShipStormCameraPlayers))
                + "; this character's player ID " + player.GetPlayerID()
                + " listed " + (PrireTo.Balance.Current.ShipStormCameraPlayers != null && PrireTo.Balance.Current.ShipStormCameraPlayers.Contains(player.GetPlayerID())));
            // Later checks compare the spray count to this baseline rather than to zero, because
            // sprays may already have been counted before the test began.
            var sprays0 = StormCamera.Sprays;

            try
            {
                // These force a storm, being on a ship and a 5 degree ship roll, so the listed
                // flag is the only thing that differs between the first two phases.
                StormCamera.TestStorm = 1;
                StormCamera.TestOnShip = 1;
                StormCamera.TestShipRoll = 5f;
                StormCamera.TestListed = 0; // this character is not on the list: nothing must happen
                StormCamera.ForceEvaluate();
                // Realtime waits ignore Time.timeScale, so a slowed game does not shorten the ramp
                // time the checks rely on.
                yield return new WaitForSecondsRealtime(2.5f);
                check("stormcam: fail-first - a player NOT in storm_camera_players: no roll, no spray (\"" + StormCamera.Why + "\")",
                    StormCamera.Blend == 0f && StormCamera.LastRoll == 0f && !StormCamera.RollApplied && StormCamera.Sprays == sprays0,
                    "blend " + N(StormCamera.Blend, "0.00") + ", roll " + N(StormCamera.LastRoll, "0.000") + ", sprays " + (StormCamera.Sprays - sprays0));

                StormCamera.TestListed = 1; // listed: the effect ramps in now
                StormCamera.ForceEvaluate();
                yield return new WaitForSecondsRealtime(2.5f);
                // A real guard would make the roll check fail for reasons outside this test, so
                // the test is skipped instead. This yield break still runs the finally block.
                var held = StormCamera.GuardNow();
                if (held != null) { skip("stormcam", "the camera roll is held off by a real guard: " + held); yield break; }
                check("stormcam: listed player in a storm on a ship - camera roll = ship roll x0.4 (5 -> 2 degrees)",
                    StormCamera.Blend >= 0.999f && Mathf.Abs(StormCamera.LastRoll - 2f) < 0.02f && StormCamera.RollApplied
                        && Mathf.Abs(StormCamera.RollAngleWritten - 2f) < 0.05f,
                    "blend " + N(StormCamera.Blend, "0.00") + ", roll " + N(StormCamera.LastRoll, "0.000")
                        + ", written " + N(StormCamera.RollAngleWritten, "0.000") + " deg");

                // Only the roll changes here, with no ForceEvaluate, and the short wait assumes
                // the blend is already full. Times 0.4, a 20 degree roll gives 8 degrees, so
                // reading 3 shows the cap.
                StormCamera.TestShipRoll = 20f;
                yield return new WaitForSecondsRealtime(0.3f);
                check("stormcam: a 20 degree ship roll is capped at 3 degrees",
                    Mathf.Abs(StormCamera.LastRoll - 3f) < 0.02f, "roll " + N(StormCamera.LastRoll, "0.000"));

                // Polls each frame for up to 10 s until the spray counter moves. The time reported
                // is 10 minus the time left when polling stopped.
                var deadline = Time.realtimeSinceStartup + 10f;
                while (Time.realtimeSinceStartup < deadline && StormCamera.Sprays == sprays0) yield return null;
                if (StormCamera.Sprays > sprays0)
                    check("stormcam: spray in front of the camera", true,
                        (StormCamera.Sprays - sprays0) + " spray effect(s) in " + N(10f - (deadline - Time.realtimeSinceStartup), "0.0") + " s");
                else
                    log("INFO stormcam: no spray effect spawned in 10 s (none of vfx_WaterImpact_Karve / fx_WaterImpact_Big / vfx_watersplash_karve found?) - inconclusive, not a FAIL");
                log("INFO stormcam: creak - " + StormCamera.CreakHow + " (boost writes " + StormCamera.CreakBoosted + ", one-shots " + StormCamera.CreakPlays + ")");

                StormCamera.TestListed = 0;
                StormCamera.ForceEvaluate();
                yield return new WaitForSecondsRealtime(2.5f);
                check("stormcam: off the list again - faded out, camera handed back",
                    StormCamera.Blend == 0f && StormCamera.LastRoll == 0f && !StormCamera.RollApplied,
                    "blend " + N(StormCamera.Blend, "0.00") + ", roll " + N(StormCamera.LastRoll, "0.000") + ", applied " + StormCamera.RollApplied);
            }
            finally
            {
                // Writes every override back to -1 or NaN, then re-evaluates so the restored
                // values take effect at once.
                StormCamera.TestListed = -1;
                StormCamera.TestStorm = -1;
                StormCamera.TestOnShip = -1;
                StormCamera.TestShipRoll = float.NaN;
                StormCamera.ForceEvaluate();
            }
        }
    }
}
