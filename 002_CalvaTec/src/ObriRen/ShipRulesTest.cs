namespace ObriRen
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Reflection;
    using PrireTo;
    using WelvoTec;
    using CalvaTec;
    using FentaRix;
    using GarnoTia;
    using HarmonyLib;
    using UnityEngine;

    /// <summary>
    /// The ship gameplay rules as in-game checks:
    ///
    ///   * runtests shiplookonly — [seasons_look_only] "ships = true": the ship half of the
    ///     look-only switch — the [ship_load] load state, the storm slams / wave direction, the
    ///     impact add-on, the serpent / cold-night loads, the Shipyard boosts and the unmanned
    ///     rules go neutral while the switch is on with the keys false. Forced with
    ///     CalvaTec.SeasonsLookOnly.ForceForTest and put back afterwards.
    ///   * runtests shipnoff — [ships] "player_damage": with a player as the hit's attacker a
    ///     ship takes nothing; hits with no attacker or from a wild creature still land.
    ///   * runtests shipwind — [ship_wind]: the sail force is multiplied by the curve's force
    ///     factor for the wind that is blowing, and the heel lever follows it.
    ///   * runtests shiphideload — [seasons_look_only] hide_load_hud: a listed player's helm
    ///     panel, wheel hover line and overload notice show no load.
    /// </summary>
    internal static class ShipRulesTest
    {
        private static string N(float v, string f)
        {
            // The invariant culture keeps '.' as the decimal mark in the log whatever the
            // machine's locale.
            return v.ToString(f, CultureInfo.InvariantCulture);
        }

        private static bool Near(float a, float b, float tol)
        {
            return Mathf.Abs(a - b) <= tol;
        }

        /// <summary>Names the prefix / postfix / transpiler / finalizer owners on a method, for
        /// the shipwind log line.</summary>
        private static string PatchOwners(MethodBase m)
        {
            // A null method, or one without patches, gives "(none)".
            Patches pi = m != null ? Harmony.GetPatchInfo(m) : null;
            if (pi == null)
            {
                return "(none)";
            }

            var outp = new List<string>();
            foreach (Patch p in pi.Prefixes)
            {
                // A patch whose method is unknown is listed with "?".
                outp.Add("prefix " + p.owner + " " + (p.PatchMethod != null ? p.PatchMethod.DeclaringType.Name : "?"));
            }

            foreach (Patch p in pi.Postfixes)
            {
                outp.Add("postfix " + p.owner + " " + (p.PatchMethod != null ? p.PatchMethod.DeclaringType.Name : "?"));
            }

            foreach (Patch p in pi.Transpilers)
            {
                outp.Add("transpiler " + p.owner + " " + (p.PatchMethod != null ? p.PatchMethod.DeclaringType.Name : "?"));
            }

            foreach (Patch p in pi.Finalizers)
            {
                outp.Add("finalizer " + p.owner + " " + (p.PatchMethod != null ? p.PatchMethod.DeclaringType.Name : "?"));
            }

            return outp.Count > 0 ? string.Join("; ", outp.ToArray()) : "(none)";
        }

        private static GameObject SpawnShip(Player p, string prefab, float ahead)
        {
            GameObject pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (pf == null)
            {
                return null;
            }

            Vector3 fwd = p.transform.forward;
            fwd.y = 0f;
            // The flattened forward vector is near zero when the player looks straight up or down
            // (a length below 0.1), so world forward is used instead of normalizing a zero vector.
            if (fwd.sqrMagnitude < 0.01f)
            {
                fwd = Vector3.forward;
            }

            // The ship is placed `ahead` metres in front at head height plus 2 m, unrotated.
            return UnityEngine.Object.Instantiate(pf, p.transform.position + (fwd.normalized * ahead) + (Vector3.up * 2f), Quaternion.identity);
        }

        private static void Kill(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            var nv = go.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                // Ownership is claimed first so this peer may remove the networked object.
                if (!nv.IsOwner())
                {
                    nv.ClaimOwnership();
                }

                ZNetScene.instance.Destroy(go);
                return;
            }

            // An object without a valid ZNetView is a plain local object and is destroyed
            // directly.
            UnityEngine.Object.Destroy(go);
        }

        private static long NowMs()
        {
            if (ZNet.instance == null)
            {
                // Callers check ZNet.instance first; 0 is returned only without it.
                return 0L;
            }

            // Seconds become rounded milliseconds; for example, 123.4567 s gives 123457.
            return (long)Math.Round(ZNet.instance.GetTimeSeconds() * 1000d);
        }

        /// <summary>Removes the look-only interval keys the test run wrote (server only).</summary>
        private static void CleanIntervals(long fromMs)
        {
            // Global keys are changed only on the server; elsewhere this does nothing.
            if (ZoneSystem.instance == null || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            const string prefix = "zalnenex_seasons_look_i_";
            var drop = new List<string>();
            foreach (string key in ZoneSystem.instance.GetGlobalKeys())
            {
                if (!key.StartsWith(prefix, StringComparison.Ordinal))
                {
                    continue;
                }

                // A key is only dropped when it has exactly two underscore-separated fields after
                // the prefix and the first one parses as a time in ms that is not earlier than
                // fromMs. Keys from before the run stay.
                string[] parts = key.Substring(prefix.Length).Split('_');
                long ms;
                if (parts.Length == 2
                    && long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out ms)
                    && ms >= fromMs)
                {
                    drop.Add(key);
                }
            }

            // Keys are removed only after the scan, so the collection being enumerated is never
            // changed inside the loop.
            foreach (string key in drop)
            {
                ZoneSystem.instance.RemoveGlobalKey(key);
            }
        }

        /// <summary>
        /// These lookups are null when the member does not exist; RunWind checks the ones Sail
        /// needs before calling it.
        /// </summary>
        private static readonly FieldInfo F_speed = AccessTools.Field(typeof(Ship), "m_speed");

        /// <summary>The sail force magnitude after 400 GetSailForce(1, 1) calls, with
        /// m_sailForce and m_windChangeVelocity zeroed before and after.</summary>
        private static float Sail(Ship ship)
        {
            // Both fields are zeroed first so each reading starts from the same state whatever the
            // previous reading left. They are zeroed again afterwards so the test does not leave
            // force on the ship.
            if (F_sailForce != null)
            {
                F_sailForce.SetValue(ship, Vector3.zero);
            }

            if (F_windVel != null)
            {
                F_windVel.SetValue(ship, Vector3.zero);
            }

            Vector3 f = Vector3.zero;
            // Repeated calls let the smoothed force, which has a velocity field of its own, settle
            // at its target. A single call would read only the first step toward it.
            for (var k = 0; k < 400; k++)
            {
                f = (Vector3)M_sailForce.Invoke(ship, new object[] { 1f, 1f });
            }

            if (F_sailForce != null)
            {
                F_sailForce.SetValue(ship, Vector3.zero);
            }

            if (F_windVel != null)
            {
                F_windVel.SetValue(ship, Vector3.zero);
            }

            return f.magnitude;
        }

        /// <summary>A synthetic 25 blunt + 25 slash hit at a point, from the given attacker.</summary>
        private static HitData Hit(ZDOID attacker, Vector3 at)
        {
            var hit = new HitData();
            // 25 blunt + 25 slash is 50 raw damage; the checks only ask for a drop of more than 1,
            // which leaves room for resistances.
            hit.m_damage.m_blunt = 25f;
            hit.m_damage.m_slash = 25f;
            hit.m_point = at;
            hit.m_dir = Vector3.down;
            // A tool tier of 100 keeps the hit from being refused for tier.
            hit.m_toolTier = 100;
            hit.m_attacker = attacker;
            return hit;
        }

        private static readonly MethodInfo M_sailForce = AccessTools.Method(
            typeof(Ship),
            "GetSailForce",
            new[] { typeof(float), typeof(float) });

        private static readonly FieldInfo F_sailForce = AccessTools.Field(typeof(Ship), "m_sailForce");

        private static readonly FieldInfo F_windVel = AccessTools.Field(typeof(Ship), "m_windChangeVelocity");

        private static readonly FieldInfo F_wind = AccessTools.Field(typeof(EnvMan), "m_wind");

        private static readonly FieldInfo F_wind1 = AccessTools.Field(typeof(EnvMan), "m_windDir1");

        private static readonly FieldInfo F_wind2 = AccessTools.Field(typeof(EnvMan), "m_windDir2");

        private static readonly FieldInfo F_windTimer = AccessTools.Field(typeof(EnvMan), "m_windTransitionTimer");

        // Sets the debug wind and waits (at most 25 s) until the wind intensity holds still for
        // a second; result[0] gets the intensity that landed. With snap the values EnvMan draws
        // m_wind from (m_wind / m_windDir1 / m_windDir2 = (sin, 0, cos, w)) are written too and
        // the transition timer is pinned at -1, so the wind lands without the transition.
        private static IEnumerator Wind(float angle, float intensity, float[] result)
        {
            return Wind(angle, intensity, result, false);
        }

        private static IEnumerator Wind(float angle, float intensity, float[] result, bool snap)
        {
            EnvMan env = EnvMan.instance;
            env.SetDebugWind(angle, intensity);

            if (snap && F_wind != null && F_wind1 != null && F_wind2 != null && F_windTimer != null)
            {
                float a = angle * Mathf.Deg2Rad;
                // The w component is the intensity clamped to 0.05..1, and the direction is (sin,
                // 0, cos) of the angle. For example, angle 90 and intensity 0.2 give (1, 0, 0,
                // 0.2), while intensity 0 gives w = 0.05.
                var wind = new Vector4(Mathf.Sin(a), 0f, Mathf.Cos(a), Mathf.Clamp(intensity, 0.05f, 1f));
                F_wind1.SetValue(env, wind);
                F_wind2.SetValue(env, wind);
                F_wind.SetValue(env, wind);
                // Writing the same vector to both directions and the current wind, and pinning the
                // timer at -1, keeps a blend from pulling the wind back toward a previous
                // direction.
                F_windTimer.SetValue(env, -1f);
            }

            // The wind is polled every 0.25 s, and any change above 0.002 restarts the one-second
            // stillness window. The first poll always counts as a change because last starts at
            // -1. After 25 s the wait gives up and reads whatever landed.
            float end = Time.realtimeSinceStartup + 25f;
            float last = -1f;
            float still = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup < end)
            {
                yield return new WaitForSecondsRealtime(0.25f);
                float now = env.GetWindIntensity();

                if (Mathf.Abs(now - last) > 0.002f)
                {
                    last = now;
                    still = Time.realtimeSinceStartup;
                }
                else if (Time.realtimeSinceStartup - still > 1f)
                {
                    break;
                }
            }

            // The result comes back through an array because an iterator cannot have out
            // parameters.
            result[0] = env.GetWindIntensity();
        }

        // shiplookonly ------------------------------------------------------------------------

        /// <summary>The allow-key set the test forces (ShipsLookOnly.TestKeys — the keys only act
        /// while the look-only switch is ON).</summary>
        private static Dictionary<string, bool> Keys(
            bool load, bool storms, bool impact, bool serpents, bool nightCold, bool shipyard,
            bool unmanned)
        {
            // Keys are case-insensitive, so later lookups such as "unmanned" do not depend on
            // spelling.
            var d = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            d["load"] = load;
            d["storms"] = storms;
            d["impact"] = impact;
            d["serpents"] = serpents;
            d["night_cold"] = nightCold;
            d["shipyard_boosts"] = shipyard;
            d["unmanned"] = unmanned;
            return d;
        }

        /// <summary>[seasons_look_only] "ships = true" — the ship half of the look-only switch.
        /// Each check forces the switch through CalvaTec.SeasonsLookOnly.ForceForTest with its
        /// own key set (ShipsLookOnly.TestKeys) on a forced storm wind, and calls the same helpers
        /// the ship systems call (OceanCore, ShipLoadCore, ShipsLookOnly, VanillaShips.LookOnlyVanillaShip):
        ///   1. the switch OFF with every key false -> the ship systems are unchanged (the keys
        ///      only act while the switch is on); this is the baseline;
        ///   2. the switch ON with every ship key false -> no load state, no storm, a neutral
        ///      wave factor, impact / serpents / cold nights / Shipyard boosts / unmanned off and
        ///      the Karve reverted to vanilla;
        ///   3. the switch ON with the defaults (unmanned = false) -> load, storm and wave
        ///      direction are back exactly at the baseline; the unmanned rules stay off until
        ///      their key is set true.
        /// Impact, serpents, cold nights and unmanned are checked at their gate only.</summary>
        internal static IEnumerator RunLookOnly(
            Action<string> log,
            Func<string, bool, string, bool> check,
            Action<string, string> skip)
        {
            Player p = Player.m_localPlayer;
            if (p == null || ZNetScene.instance == null || EnvMan.instance == null || ZNet.instance == null)
            {
                skip("shiplookonly", "needs a loaded world and a local player");
                yield break;
            }

            // The switch can only be forced on the server; a freshly loaded world is a local
            // (server) world, but say so plainly if not.
            if (!ZNet.instance.IsServer())
            {
                skip("shiplookonly", "the look-only switch can only be forced on the server / a local world");
                yield break;
            }

            OceanCfg ocfg = OceanCore.GetCfg();
            Cfg lcfg = ShipLoadCore.GetCfg();
            // Storm slams and wave direction are what the steps compare; with either off, or with
            // no load, the ON and OFF states look the same.
            if (ocfg == null || !ocfg.Enabled || !ocfg.StormSlams || !ocfg.WaveDir
                || lcfg == null || !lcfg.Enabled)
            {
                skip("shiplookonly", "[ocean] / [ship_load] switched off in this balance file - nothing to compare");
                yield break;
            }

            log("shiplookonly: balance file [ships_look_only] = " + ShipsLookOnly.Summary());
            EnvMan env = EnvMan.instance;
            // The debug wind state is captured here so the finally block can put back exactly what
            // was set, or reset it if none was.
            bool windOn = env.m_debugWind;
            float windAngle = env.m_debugWindAngle;
            float windIntensity = env.m_debugWindIntensity;
            // Taken before anything is forced, so every interval key the run writes is at or after
            // fromMs and is dropped in the finally block.
            long fromMs = ShipRulesTest.NowMs();

            // One dummy ship.
            GameObject ship = ShipRulesTest.SpawnShip(p, "Karve", 15f);
            if (ship == null)
            {
                skip("shiplookonly", "no Karve prefab");
                yield break;
            }

            try
            {
                var sh = ship.GetComponent<Ship>();
                // The spawned ship runs a few physics steps before anything is read from it.
                for (var w = 0; w < 3; w++)
                {
                    yield return new WaitForFixedUpdate();
                }

                // ---- the baseline: a storm wind, the switch OFF, every key false.
                var off = new float[1];
                // A full-strength wind across the beam (+90 degrees from the heading) is asked for
                // so that a storm builds.
                yield return Wind(sh.transform.eulerAngles.y + 90f, 1f, off);
                // Below StormStart + 0.05 the storm would read 0 with the switch off as well, and
                // the neutral step would prove nothing.
                if (off[0] < (ocfg.StormStart + 0.05f))
                {
                    skip("shiplookonly", "the forced wind settled at " + N(off[0], "0.00") + " (no storm) - Seasons / another mod holds it down");
                    yield break;
                }

                // ForceForTest takes 0 for off, 1 for on, and -1 to return to the player list; a
                // false return means the override did not take.
                if (!SeasonsLookOnly.ForceForTest(0))
                {
                    check("shiplookonly: force OFF", false, "server override failed");
                    yield break;
                }

                ShipsLookOnly.TestKeys = ShipRulesTest.Keys(false, false, false, false, false, false, false);
                yield return new WaitForSecondsRealtime(2.2f);
                ShipLoadCore.State loadOff = ShipLoadCore.Evaluate(sh);
                float stormOff = OceanCore.Storm(ocfg);
                float ffOff = OceanCore.WaveSlamFactor(sh, ocfg);
                // -1 stands for "no load state", so the step-3 comparison with Near fails if the
                // baseline had none.
                float factorOff = loadOff != null ? loadOff.Factor : -1f;
                // The baseline needs a load state, a storm above zero and a wave factor at least
                // 0.05 away from 1; otherwise the neutral step could pass without the switch doing
                // anything.
                check(
                    "shiplookonly: switch OFF, every key false - ship systems unchanged (the keys only act while the switch is on)",
                    loadOff != null && stormOff > 0f && Mathf.Abs(ffOff - 1f) > 0.05f
                        && !ShipsLookOnly.LoadOff && !ShipsLookOnly.StormsOff && !ShipsLookOnly.ImpactOff
                        && !ShipsLookOnly.SerpentsOff && !ShipsLookOnly.ShipyardOff && !ShipsLookOnly.UnmannedOff
                        && !ShipsLookOnly.NightColdOff,
                    "load state " + (loadOff != null) + " (factor " + N(factorOff, "0.000") + "), storm " + N(stormOff, "0.00") + ", wave factor " + N(ffOff, "0.00") + ", wind " + N(off[0], "0.00"));

                if (!SeasonsLookOnly.ForceForTest(1))
                {
                    check("shiplookonly: force ON", false, "server override failed");
                    yield break;
                }

                for (var w = 0; w < 3; w++)
                {
                    yield return new WaitForFixedUpdate();
                }

                ShipLoadCore.State loadNeutral = ShipLoadCore.Evaluate(sh);
                float stormNeutral = OceanCore.Storm(ocfg);
                float ffNeutral = OceanCore.WaveSlamFactor(sh, ocfg);
                bool vanillaNeutral = VanillaShips.LookOnlyVanillaShip(sh);
                // Neutral means no load state, a storm of exactly 0 and a wave factor within
                // 0.0001 of 1.
                check(
                    "shiplookonly: fail-first - switch ON + every key false = the 3.4.x look-only (load, storm, wave, impact, serpents, cold nights, Shipyard boosts, unmanned all neutral)",
                    loadNeutral == null && stormNeutral == 0f && Mathf.Abs(ffNeutral - 1f) < 0.0001f
                        && ShipsLookOnly.ImpactOff && ShipsLookOnly.SerpentsOff && ShipsLookOnly.NightColdOff
                        && ShipsLookOnly.ShipyardOff && vanillaNeutral && ShipsLookOnly.UnmannedOff,
                    "load state " + (loadNeutral != null) + ", storm " + N(stormNeutral, "0.00") + ", wave " + N(ffNeutral, "0.00") + ", impact off " + ShipsLookOnly.ImpactOff + ", serpents off " + ShipsLookOnly.SerpentsOff + ", cold off " + ShipsLookOnly.NightColdOff + ", Karve vanilla " + vanillaNeutral + ", unmanned off " + ShipsLookOnly.UnmannedOff);

                // Every key true except unmanned matches the defaults described above.
                ShipsLookOnly.TestKeys = ShipRulesTest.Keys(true, true, true, true, true, true, false);
                for (var w = 0; w < 3; w++)
                {
                    yield return new WaitForFixedUpdate();
                }

                ShipLoadCore.State loadOn = ShipLoadCore.Evaluate(sh);
                float stormOn = OceanCore.Storm(ocfg);
                float ffOn = OceanCore.WaveSlamFactor(sh, ocfg);
                bool vanillaLook = VanillaShips.LookOnlyVanillaShip(sh);
                check(
                    "shiplookonly: switch ON + the defaults - load, storm slams, wave direction, impact, serpents, cold nights and Shipyard boosts work exactly as with the switch OFF",
                    loadOn != null && Near(loadOn.Factor, factorOff, 0.0005f) && Near(stormOn, stormOff, 0.0001f)
                        && Near(ffOn, ffOff, 0.01f) && !ShipsLookOnly.ImpactOff && !ShipsLookOnly.SerpentsOff
                        && !ShipsLookOnly.NightColdOff && !ShipsLookOnly.ShipyardOff && !vanillaLook,
                    "load factor " + (loadOn != null ? N(loadOn.Factor, "0.000") : "none") + " (OFF " + N(factorOff, "0.000") + "), storm " + N(stormOn, "0.00") + " (OFF " + N(stormOff, "0.00") + "), wave " + N(ffOn, "0.00") + " (OFF " + N(ffOff, "0.00") + "), Karve reverted to vanilla " + vanillaLook);

                // unmanned = false: no storm slams / storm drift; = true: the rules come back
                check(
                    "shiplookonly: switch ON + unmanned = false - unmanned storm slams and storm drift stay OFF (Harlan: \"Turn off empty ships drifting\")",
                    ShipsLookOnly.UnmannedOff,
                    "unmanned off " + ShipsLookOnly.UnmannedOff);
                // The key set was built case-insensitive, so "unmanned" matches however the key is
                // spelled.
                ShipsLookOnly.TestKeys["unmanned"] = true;
                check(
                    "shiplookonly: switch ON + unmanned = true - the unmanned rules come back (the key works)",
                    !ShipsLookOnly.UnmannedOff,
                    "unmanned off " + ShipsLookOnly.UnmannedOff);
                log("INFO shiplookonly: impact, serpents, cold nights and unmanned slams / drift are checked at their gate (OceanStorm.cs asks ShipsLookOnly first); a real crash / serpent roll / drifting hull is not staged here");
            }
            finally
            {
                // The keys and the forced switch are released before the interval keys are
                // cleaned. The wind is restored and the ship removed last.
                ShipsLookOnly.TestKeys = null;
                SeasonsLookOnly.ForceForTest(-1);
                ShipRulesTest.CleanIntervals(fromMs);
                if (windOn)
                {
                    env.SetDebugWind(windAngle, windIntensity);
                }
                else
                {
                    env.ResetDebugWind();
                }

                ShipRulesTest.Kill(ship);
                log("shiplookonly: cleaned up (keys back to the file, look-only switch back to the player list, wind back)");
            }
        }

        // shiphideload --------------------------------------------------------------------------

        /// <summary>[seasons_look_only] hide_load_hud, checked on the text the helm panel / wheel
        /// hover / overload notice would show, with the test keys and the listed-player flag
        /// forced:
        ///   1. a player NOT in [seasons_look_only] "ships" sees the load in the panel and the
        ///      wheel hover (fail-first);
        ///   2. a listed player + hide_load_hud = false still sees the load;
        ///   3. a listed player + hide_load_hud = true sees no "Load", no "kg", no "speed" and no
        ///      hover load line, the overload notice is suppressed, and the hull line (and the
        ///      wind line when the wind speed HUD is on) stays.</summary>
        internal static IEnumerator RunHideHud(
            Action<string> log,
            Func<string, bool, string, bool> check,
            Action<string, string> skip)
        {
            Player p = Player.m_localPlayer;
            if (p == null || ZNetScene.instance == null)
            {
                skip("shiphideload", "needs a loaded world and a local player");
                yield break;
            }

            Cfg lcfg = ShipLoadCore.GetCfg();
            if (lcfg == null || !lcfg.Enabled)
            {
                skip("shiphideload", "[ship_load] enabled = false - there is no load text to hide");
                yield break;
            }

            // one dummy ship for the panel / hover text
            GameObject ship = ShipRulesTest.SpawnShip(p, "Karve", 15f);
            if (ship == null)
            {
                skip("shiphideload", "no Karve prefab");
                yield break;
            }

            try
            {
                var sh = ship.GetComponent<Ship>();
                for (var w = 0; w < 3; w++)
                {
                    yield return new WaitForFixedUpdate();
                }

                // An empty key set, together with TestLocalListed 0 (not listed), gives the
                // fail-first case. 1 forces listed and -1 returns to normal.
                ShipsLookOnly.TestKeys = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                ShipsLookOnly.TestLocalListed = 0;
                string blockOff = ShipLoad_HelmHud.PanelText(sh);
                string hoverOff = ShipLoad_Hover.LoadLine(sh);
                check(
                    "shiphideload: fail-first - a player NOT in [seasons_look_only] sees the load (panel + wheel hover)",
                    blockOff.Contains("Load ") && hoverOff != null && hoverOff.Contains("Load "),
                    "panel \"" + blockOff.Replace("\n", " | ") + "\", hover \"" + (hoverOff ?? "(none)") + "\"");

                ShipsLookOnly.TestLocalListed = 1;
                ShipsLookOnly.TestKeys["hide_load_hud"] = false;
                string blockOn = ShipLoad_HelmHud.PanelText(sh);
                check(
                    "shiphideload: listed player + hide_load_hud = false - the load is shown",
                    blockOn.Contains("Load ") && !ShipsLookOnly.HideLoadHud,
                    "panel \"" + blockOn.Replace("\n", " | ") + "\"");

                ShipsLookOnly.TestKeys["hide_load_hud"] = true;
                string blockHid = ShipLoad_HelmHud.PanelText(sh);
                string hoverHid = ShipLoad_Hover.LoadLine(sh);
                // The wind line is required only when the wind speed HUD is on; with it off, this
                // condition always holds.
                bool speedLineHidden = !PrireTo.Balance.Current.ShipWindSpeedHud
                    || blockHid.Contains("Wind: ");
                check(
                    "shiphideload: listed player (Tamsin / Corvin) - no load, weight, overload or % speed on his screen; wind and hull stay",
                    !blockHid.Contains("Load ") && !blockHid.Contains("kg") && !blockHid.Contains("speed") && hoverHid == null
                        && blockHid.Contains("Hull ") && speedLineHidden
                        && ShipLoad_OverloadNotice.Suppressed,
                    "panel \"" + blockHid.Replace("\n", " | ") + "\", hover "
                        + (hoverHid == null ? "(none)" : "\"" + hoverHid + "\"") + ", overload notice suppressed "
                        + ShipLoad_OverloadNotice.Suppressed);
                log("INFO shiphideload: checked on the text the panel / hover / notice would show; in a real join Tamsin's log has the line \"Ship load HUD hidden for this player\"");
            }
            finally
            {
                ShipsLookOnly.TestKeys = null;
                ShipsLookOnly.TestLocalListed = -1;
                ShipRulesTest.Kill(ship);
            }
        }

        // shipwind ------------------------------------------------------------------------------

        /// <summary>[ship_wind] — wind strength as a sail-force curve:
        ///   1. the curve: at the reference wind the target speed and the force factor are
        ///      exactly 1 (the rows are logged through ShipWind.Row);
        ///   2. the sail force ratio: for a 20% and a 90% debug wind (asked again once when the
        ///      wind angle factor is below 0.5), the sail force with ShipWind.TestEnabled = 0
        ///      against = 1 must be the curve's force factor for the wind that landed, within 1%;
        ///   3. the heel part: with heel_follows_wind = false the sail lever is divided by the
        ///      force factor for the step and restored exactly; with true it is only logged.
        /// Skips on an empty world. Needs Ship.GetSailForce + m_speed.</summary>
        internal static IEnumerator RunWind(
            Action<string> log,
            Func<string, bool, string, bool> check,
            Action<string, string> skip)
        {
            Player p = Player.m_localPlayer;
            if (p == null || ZNetScene.instance == null || EnvMan.instance == null)
            {
                skip("shipwind", "needs a loaded world and a local player");
                yield break;
            }

            if (M_sailForce == null || F_speed == null)
            {
                check("shipwind: Ship.GetSailForce / m_speed", false, "not found in this game version");
                yield break;
            }

            ShipWind.Cfg cw = ShipWind.Get();
            log("shipwind: [ship_wind] enabled " + cw.Enabled + ", ref_wind " + N(cw.RefWind, "0.00")
                + ", speed_power " + N(cw.Power, "0.00") + ", min " + N(cw.Min, "0.00") + ", max "
                + N(cw.Max, "0.00") + ", heel_follows_wind " + cw.HeelFollows
                + ", speed_force_power " + N(ShipWind.ForcePower(), "0.##"));
            // The curve is logged for winds 0 to 1 in steps of 0.1.
            foreach (float wind in new[] { 0f, 0.1f, 0.2f, 0.3f, 0.4f, 0.5f, 0.6f, 0.7f, 0.8f, 0.9f, 1f })
            {
                log("  " + ShipWind.Row(wind, cw));
            }

            // Enabled is forced true so the curve can be checked even when the file switches
            // [ship_wind] off. HeelFollows is not copied, so it stays at its default.
            var refCfg = new ShipWind.Cfg
            {
                Enabled = true,
                RefWind = cw.RefWind,
                Power = cw.Power,
                Min = cw.Min,
                Max = cw.Max
            };
            // At the reference wind, both the target speed and the force factor must be 1 within
            // 0.0001.
            check(
                "shipwind: 50% wind (ref) = today's speed exactly",
                Near(ShipWind.TargetSpeed(refCfg.RefWind, refCfg), 1f, 0.0001f)
                    && Near(ShipWind.ForceFactor(refCfg.RefWind, refCfg), 1f, 0.0001f),
                ShipWind.Row(refCfg.RefWind, refCfg));

            EnvMan env = EnvMan.instance;
            bool windOn = env.m_debugWind;
            float windAngle = env.m_debugWindAngle;
            float windIntensity = env.m_debugWindIntensity;

            GameObject ship = ShipRulesTest.SpawnShip(p, "Karve", 15f);
            if (ship == null)
            {
                skip("shipwind", "no Karve prefab");
                yield break;
            }

            try
            {
                var sh = ship.GetComponent<Ship>();
                for (var w = 0; w < 3; w++)
                {
                    yield return new WaitForFixedUpdate();
                }

                yield return new WaitForSecondsRealtime(2.5f);

                // ---- the sail force ratio, per wind. The wind is set along the ship's heading;
                // when the wind angle factor comes back below 0.5 the wind is asked for once more.
                var off = new float[] { 0.2f, 0.9f };
                int si = 0;
                for (; si < off.Length; si++)
                {
                    float wt = off[si];
                    var wnd = new float[1];
                    // The wind is set along the ship's heading so that the sail gets a following
                    // wind.
                    float angle = sh.transform.eulerAngles.y;
                    yield return Wind(angle, wt, wnd, true);
                    float angleFactor = sh.GetWindAngleFactor();
                    Vector3 windDir = EnvMan.instance.GetWindDir();
                    // A wind angle factor below 0.5 means the wind is not behind the ship, so the
                    // heading is read again and the wind asked for once more.
                    if (angleFactor < 0.5f)
                    {
                        angle = sh.transform.eulerAngles.y;
                        yield return Wind(angle, wt, wnd, true);
                        angleFactor = sh.GetWindAngleFactor();
                        windDir = EnvMan.instance.GetWindDir();
                    }

                    float wnow = wnd[0];
                    // 0 forces the curve off, 1 forces it on, and -1 hands the switch back to the
                    // file. The same ship and wind are measured both ways.
                    ShipWind.TestEnabled = 0;
                    float fixWOff = ShipRulesTest.Sail(sh);
                    ShipWind.TestEnabled = 1;
                    float fixWOn = ShipRulesTest.Sail(sh);
                    ShipWind.TestEnabled = -1;
                    float ff = ShipWind.ForceFactor(wnow, refCfg);
                    // -1 marks a zero vanilla force; it avoids dividing by zero, and the check
                    // fails on the first condition anyway.
                    float expect = fixWOff > 0.000001f ? fixWOn / fixWOff : -1f;
                    // The ratio must be within 1% of the curve's factor for the wind that actually
                    // landed (wnow), not the wind that was asked for. For example, a factor of
                    // 1.40 accepts 1.386 to 1.414. The factor must also be more than 0.05 away
                    // from 1, so a curve that does nothing cannot pass.
                    check(
                        "shipwind: wind " + N(wnow * 100f, "0") + "% - real sail force: off = vanilla, on = x the curve (speed " + N(ShipWind.VanillaSpeed(wnow, refCfg.RefWind), "0.00") + " -> " + N(ShipWind.TargetSpeed(wnow, refCfg), "0.00") + ")",
                        fixWOff > 0.000001f && Mathf.Abs(expect - ff) <= (0.01f * ff)
                            && Mathf.Abs(ff - 1f) > 0.05f,
                        "force off " + N(fixWOff, "0.000000") + ", on " + N(fixWOn, "0.000000") + ", ratio " + N(expect, "0.000") + " (want " + N(ff, "0.000") + ") | asked " + N(wt * 100f, "0") + "%, raw wind " + (F_wind != null ? N(((Vector4)F_wind.GetValue(EnvMan.instance)).w, "0.000") : "?") + ", read (Seasons-scaled) " + N(ShipWind.WindNow(), "0.000") + ", wind angle factor " + N(angleFactor, "0.00") + " (0.7 = from astern, 0 = head wind), wind dir (" + N(windDir.x, "0.00") + ", " + N(windDir.z, "0.00") + ") vs ship forward (" + N(sh.transform.forward.x, "0.00") + ", " + N(sh.transform.forward.z, "0.00") + "), deltaTime " + N(Time.deltaTime, "0.0000") + " s, sail factor " + N(sh.m_sailForceFactor, "0.0000") + ", GetSailForce patches: " + ShipRulesTest.PatchOwners(M_sailForce));
                }

                // ---- the heel part: with heel_follows_wind = false the sail lever is divided by
                // the force factor for the step and restored exactly; with heel_follows_wind =
                // true the lever is left alone. The speed is set to Full for the read and back
                // to Stop afterwards.
                F_speed.SetValue(sh, Ship.Speed.Full);
                float lever0 = sh.m_sailForceOffset;
                float factor0 = ShipWind.ForceFactor(ShipWind.WindNow(), refCfg);
                var heel0 = default(ShipWind.Heel);
                ShipWind.TestEnabled = 1;
                // heel0 carries what HeelApply changed over to HeelRestore, so the two calls must
                // stay paired on the same struct.
                ShipWind.HeelApply(sh, ref heel0);
                float lever1 = sh.m_sailForceOffset;
                ShipWind.HeelRestore(sh, ref heel0);
                ShipWind.TestEnabled = -1;
                if (cw.HeelFollows)
                {
                    log("INFO shipwind: heel_follows_wind = true in this file - the lever is left alone (lever " + N(lever0, "0.000") + " -> " + N(lever1, "0.000") + ")");
                }
                else
                {
                    // The expected lever is lever0 / factor0; for example, 2.0 / 1.25 = 1.6, with
                    // a tolerance of 0.0001 + 0.0001 * 2.0 = 0.0003. The restore must give back
                    // the exact original float, so it is compared with ==.
                    check(
                        "shipwind: heel_follows_wind = false - the sail lever is divided by the force multiplier for the step, then exactly restored",
                        ShipRulesTest.Near(lever1, lever0 / factor0, 0.0001f + (0.0001f * Mathf.Abs(lever0)))
                        && sh.m_sailForceOffset == lever0,
                        "lever " + N(lever0, "0.0000") + " -> " + N(lever1, "0.0000") + " (want " + N(lever0 / factor0, "0.0000") + ", multiplier " + N(factor0, "0.000") + ") -> " + N(sh.m_sailForceOffset, "0.0000"));
                }
                // Speed goes back to Stop only on the normal path; the finally block removes the
                // ship in every case.
                F_speed.SetValue(sh, Ship.Speed.Stop);
            }
            finally
            {
                ShipWind.TestEnabled = -1;
                if (windOn)
                {
                    env.SetDebugWind(windAngle, windIntensity);
                }
                else
                {
                    env.ResetDebugWind();
                }

                ShipRulesTest.Kill(ship);
            }
        }

        // shipnoff ------------------------------------------------------------------------------

        /// <summary>[ships] "player_damage", forced through ShipPlayerDamage.TestAllow on a
        /// spawned Karve:
        ///   1. allowed: a player's hit damages the ship (fail-first);
        ///   2. refused: the same player's hit does nothing (Blocked ticks); a hit with no
        ///      attacker (a storm slam / crash) still damages;
        ///   3. a wild creature's hit still damages; once tamed its hit does nothing;
        ///   4. a player still damages a non-ship piece (a wood half wall).</summary>
        internal static IEnumerator RunPlayerDamage(
            Action<string> log,
            Func<string, bool, string, bool> check,
            Action<string, string> skip)
        {
            Player p = Player.m_localPlayer;
            if (p == null || ZNetScene.instance == null)
            {
                skip("shipnoff", "needs a loaded world and a local player");
                yield break;
            }

            log("shipnoff: [ships] player_damage in this file = "
                + PrireTo.Balance.Current.ShipPlayerDamage);

            GameObject ship = ShipRulesTest.SpawnShip(p, "Karve", 15f);
            GameObject wall = null;
            GameObject pet = null;
            if (ship == null)
            {
                skip("shipnoff", "no Karve prefab");
                yield break;
            }

            try
            {
                yield return new WaitForSecondsRealtime(2.5f);
                var w = ship.GetComponent<WearNTear>();
                var nv = ship.GetComponent<ZNetView>();
                if (w == null || nv == null || !nv.IsValid())
                {
                    check("shipnoff: ship WearNTear", false, "the Karve has no WearNTear / ZNetView");
                    yield break;
                }

                // Owning the ship lets each hit be applied here, so its health can be read back
                // two frames later.
                if (!nv.IsOwner())
                {
                    nv.ClaimOwnership();
                }

                // Health is read from the ZDO, with the component's m_health as the value while
                // none has been stored yet.
                Func<float> health = () => nv.GetZDO().GetFloat(ZDOVars.s_health, w.m_health);
                var hp = ship.transform.position;

                // 1. player_damage forced on
                ShipPlayerDamage.TestAllow = 1;
                float hBefore = health();
                w.Damage(ShipRulesTest.Hit(p.GetZDOID(), hp));
                yield return null;
                yield return null;
                float hAfter = health();
                check(
                    "shipnoff: fail-first - player_damage = true: a player's hit damages the ship",
                    hAfter < hBefore - 1f,
                    "health " + N(hBefore, "0.0") + " -> " + N(hAfter, "0.0"));

                ShipPlayerDamage.TestAllow = 0;
                // Exactly one refusal must be counted for the one blocked hit.
                int blockedBefore = ShipPlayerDamage.Blocked;
                w.Damage(ShipRulesTest.Hit(p.GetZDOID(), hp));
                yield return null;
                yield return null;
                float hAfter2 = health();
                check(
                    "shipnoff: player_damage = false - a player's hit does nothing",
                    Near(hAfter2, hAfter, 0.01f) && ShipPlayerDamage.Blocked == blockedBefore + 1,
                    "health " + N(hAfter, "0.0") + " -> " + N(hAfter2, "0.0") + ", refused "
                        + (ShipPlayerDamage.Blocked - blockedBefore));

                // no attacker (a storm slam / crash / ash): damages even with the rule off
                w.Damage(ShipRulesTest.Hit(ZDOID.None, hp));
                yield return null;
                yield return null;
                float hAfter3 = health();
                check(
                    "shipnoff: player_damage = false - a hit with no attacker (storm slam / crash / ash) still damages",
                    hAfter3 < hAfter2 - 1f,
                    "health " + N(hAfter2, "0.0") + " -> " + N(hAfter3, "0.0"));

                // 3. a wild creature's hit, then the same Wolf tamed
                GameObject wolf = ZNetScene.instance.GetPrefab("Wolf");
                if (wolf == null)
                {
                    log("INFO shipnoff: no Wolf prefab - creature / tame part skipped");
                }
                else
                {
                    pet = UnityEngine.Object.Instantiate(
                        wolf,
                        hp + (Vector3.right * 12f) + (Vector3.up * 3f),
                        Quaternion.identity);
                    // The AI is switched off so the wolf neither moves nor attacks while it is
                    // used as an attacker ID.
                    foreach (BaseAI ai in pet.GetComponentsInChildren<BaseAI>())
                    {
                        ai.enabled = false;
                    }

                    yield return null;
                    yield return null;
                    var cr = pet.GetComponent<Character>();
                    w.Damage(ShipRulesTest.Hit(cr.GetZDOID(), hp));
                    yield return null;
                    yield return null;
                    float hWild = health();
                    check(
                        "shipnoff: player_damage = false - a wild creature's hit still damages",
                        hWild < hAfter3 - 1f,
                        "health " + N(hAfter3, "0.0") + " -> " + N(hWild, "0.0") + " (Wolf, tamed " + cr.IsTamed() + ")");
                    // The same creature is tamed, so only the tamed state differs between the two
                    // hits.
                    cr.SetTamed(true);
                    yield return null;
                    w.Damage(ShipRulesTest.Hit(cr.GetZDOID(), hp));
                    yield return null;
                    yield return null;
                    float hTame = health();
                    check(
                        "shipnoff: player_damage = false - a player's TAME's hit does nothing",
                        cr.IsTamed() && Near(hTame, hWild, 0.01f),
                        "health " + N(hWild, "0.0") + " -> " + N(hTame, "0.0") + " (Wolf, tamed " + cr.IsTamed() + ")");
                }

                // a NON-ship piece still takes a player hit (the rule scopes ships only)
                GameObject prefab = ZNetScene.instance.GetPrefab("wood_wall_half");
                if (prefab != null)
                {
                    Vector3 wp = hp + (Vector3.left * 10f);
                    if (ZoneSystem.instance != null)
                    {
                        // The wall is set on the ground so it has support; without support it may
                        // break before the hit.
                        wp.y = ZoneSystem.instance.GetGroundHeight(wp);
                    }

                    wall = UnityEngine.Object.Instantiate(prefab, wp, Quaternion.identity);
                    yield return null;
                    yield return null;
                    var wl = wall != null ? wall.GetComponent<WearNTear>() : null;
                    var wlNv = wall != null ? wall.GetComponent<ZNetView>() : null;
                    // The wall may already be gone or invalid, so the non-ship control is logged
                    // as skipped rather than failed.
                    if (wl == null || wlNv == null || !wlNv.IsValid())
                    {
                        log("INFO shipnoff: the test wall did not stay (no support?) - non-ship control skipped");
                    }
                    else
                    {
                        float wBefore = wlNv.GetZDO().GetFloat(ZDOVars.s_health, wl.m_health);
                        wl.Damage(ShipRulesTest.Hit(p.GetZDOID(), wall.transform.position));
                        yield return null;
                        yield return null;
                        float wAfter = wlNv.GetZDO().GetFloat(ZDOVars.s_health, wl.m_health);
                        check(
                            "shipnoff: player_damage = false - a player still damages a non-ship piece (a wood half wall)",
                            wAfter < wBefore - 1f,
                            "health " + N(wBefore, "0.0") + " -> " + N(wAfter, "0.0"));
                    }
                }

                log("INFO shipnoff: the hammer's Remove (Shipyard \"Allow Ships To Be Destroyed Using Hammer\") is not a damage path - untouched by this rule, not staged here");
            }
            finally
            {
                // TestAllow -1 hands the rule back to the file; Kill ignores a null pet or wall.
                ShipPlayerDamage.TestAllow = -1;
                ShipRulesTest.Kill(pet);
                ShipRulesTest.Kill(wall);
                ShipRulesTest.Kill(ship);
            }
        }
    }
}
