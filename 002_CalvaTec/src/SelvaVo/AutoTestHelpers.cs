/*
 * Drives one sail-speed measurement for a named ship, speed setting and load level, writing the
 * results or a failure reason into the SailRun. It first removes the previous boat kept in
 * s_sailShip and teleports the player near the start if they are more than 40 m away. It then
 * spawns the ship, takes the helm, weighs it through FentaRix.ShipLoadCore and fills cargo toward
 * a configured limit. With debug wind held on the ship's heading and the speed setting held, it
 * waits for the speed to settle and then measures over a 25 s window. The ship stays in s_sailShip
 * afterwards, so the next call removes it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SelvaVo
{
    internal static partial class AutoTest
    {
        /// <summary>
        /// loadKind 0 is empty, 1 fills to the first configured limit and 2 to the second. Every
        /// early exit sets r.Why, and r.Ok is set only at the very end, once the ship has moved.
        /// </summary>
        private static IEnumerator SailRunCo(Player p, string shipName, Ship.Speed want, int loadKind,
            Vector3 start, Vector3 heading, Dictionary<string, int> bag, SailRun r)
        {
            r.Ship = shipName;
            r.Mode = (want == Ship.Speed.Full ? "Full sail" : "Slow (rowing)") +
                (loadKind == 0 ? ", empty" : loadKind == 1 ? ", normal load" : ", max load");
            EnvMan env = EnvMan.instance;

            LeaveHelm(p);
            // Empty the backpack into the bag before the measured boat exists.
            Unstock(p, bag);
            // The previous run's boat must be gone before this one spawns.
            if (s_sailShip != null)
            {
                Kill(s_sailShip);
                s_sailShip = null;
            }
            yield return Rt(0.5f);   // let the removal apply

            // (z, 0, -x) is the heading turned 90 degrees in the horizontal plane. E.g. a heading
            // of (0, 0, 1) gives (1, 0, 0), so the player lands 12 m beside the spawn point rather
            // than on it.
            Vector3 dir = new Vector3(heading.z, 0f, -heading.x);   // perpendicular to the heading
            float wl = ZoneSystem.instance.m_waterLevel;
            if (HDist(p.transform.position, start) > 40f)
            {
                p.TeleportTo(new Vector3(start.x, wl + 1f, start.z) + dir * 12f, Quaternion.LookRotation(heading), true);
                yield return Rt(1f);
                float waited = 0f;
                // Waits in 0.5 s steps while the teleport runs, giving up after 30 s counted.
                while (p.IsTeleporting() && waited < 30f) { waited += 0.5f; yield return Rt(0.5f); }
                yield return Rt(2f);   // let the teleport settle
            }

            // Spawn, then take the helm.
            GameObject pref = ZNetScene.instance.GetPrefab(shipName);
            if (pref == null) { r.Why = "no prefab " + shipName; yield break; }
            s_sailShip = UnityEngine.Object.Instantiate(pref, new Vector3(start.x, wl + 0.5f, start.z), Quaternion.LookRotation(heading));
            Ship ship = s_sailShip.GetComponent<Ship>();
            ShipControlls helm = s_sailShip.GetComponentInChildren<ShipControlls>();
            if (ship == null || helm == null) { r.Why = shipName + " has no Ship / ShipControlls"; yield break; }
            yield return Rt(3f);   // let the ship initialise

            // Stand at the helm and use it until the ship is controlled.
            for (int attempt = 0; attempt < 6 && p.GetControlledShip() != ship; attempt++)
            {
                p.transform.position = helm.transform.position + Vector3.up * 0.5f;
                yield return Rt(1f);
                helm.Interact(p, false, false);
                for (float w = 0; w < 2f && p.GetControlledShip() != ship; w += 0.25f) yield return Rt(0.25f);
            }
            if (p.GetControlledShip() != ship)
            {
                r.Why = "the helm was not taken (standing on ship " + (p.GetStandingOnShip() == ship) +
                    ", encumbered " + p.IsEncumbered() + ")";
                yield break;
            }

            // Mass before cargo.
            FentaRix.Cfg sl = FentaRix.ShipLoadCore.GetCfg();
            // Stops when the config is missing, disabled or has no limits for this ship name.
            // wantLimits[0] and wantLimits[1] are the targets for load kinds 1 and 2.
            if (sl == null || !sl.Enabled || !sl.Limits.TryGetValue(shipName, out float[] wantLimits))
            { r.Why = "ShipLoad is off or has no limits for " + shipName; yield break; }
            yield return Rt(2.5f);   // let the ship settle before weighing it
            FentaRix.ShipLoadCore.State mass = FentaRix.ShipLoadCore.Evaluate(ship);
            // If Evaluate returns null, it is retried once after another 2.5 s.
            if (mass == null)
            {
                yield return Rt(2.5f);
                mass = FentaRix.ShipLoadCore.Evaluate(ship);
            }
            if (mass == null) { r.Why = "ShipLoadCore.Evaluate returned nothing for " + shipName; yield break; }
            float target = loadKind == 1 ? wantLimits[0] : loadKind == 2 ? wantLimits[1] : 0f;
            if (loadKind > 0)
            {
                // need is the weight still missing. E.g. a target of 1000 with a current load of
                // 300 needs 700; if the container takes 500, the remaining 200 goes to the
                // character's inventory. Any remainder of 1 kg or less is left out.
                float need = target - mass.Load;
                // The ship's own container first; what it will not hold goes in the character's inventory.
                Inventory cargoInv = null;
                // Uses the first Container, inactive ones included, whose inventory is not null.
                foreach (Container c in s_sailShip.GetComponentsInChildren<Container>(true))
                {
                    cargoInv = c.GetInventory();
                    if (cargoInv != null) break;
                }
                if (cargoInv != null && need > 0f)
                    r.CargoKg = FillWeight(cargoInv, need);
                need -= r.CargoKg;
                if (need > 1f)
                    r.BagKg = FillWeight(p.GetInventory(), need, bag);
                yield return Rt(2.5f);   // let the load settle
                mass = FentaRix.ShipLoadCore.Evaluate(ship);
                if (mass == null)
                {
                    yield return Rt(2.5f);
                    mass = FentaRix.ShipLoadCore.Evaluate(ship);
                }
                if (mass == null) { r.Why = "ShipLoadCore.Evaluate returned nothing after loading"; yield break; }
            }
            r.LoadKg = mass.Load;
            r.Factor = mass.Factor;

            // Wind along the ship's own heading.
            float fromWind = s_sailShip.transform.eulerAngles.y;
            // Wind is set from the ship's yaw. Both timed loops reset it whenever the yaw drifts
            // more than 2 degrees from the last value used.
            env.SetDebugWind(fromWind, 0.5f);
            // Step the speed setting up until it is the one wanted.
            for (int tries = 0; tries < 8 && ship.GetSpeedSetting() != want; tries++)
            {
                ship.Forward();
                yield return Rt(0.3f);
            }
            if (ship.GetSpeedSetting() != want && F_shipSpeed != null)
                F_shipSpeed.SetValue(ship, want);
            if (ship.GetSpeedSetting() != want) { r.Why = "the speed setting stayed " + ship.GetSpeedSetting(); yield break; }

            // Settle: 5 s blocks until the speed stops changing (at least 15 s, at most 60 s),
            // then measure the path length over the measuring window.
            float t0 = Time.time, prev = -1f;
            float prevWind = fromWind;
            // Each pass takes ten 0.5 s steps and works out horizontal speed over them. It stops
            // once at least 15 s have passed and the speed is within 2% of the previous block,
            // e.g. 4.00 then 4.05 m/s passes against a limit of 0.08. It also stops after 60 s
            // regardless. Speeds below 0.1 use 0.1 for the tolerance, and the first block can
            // never stop the loop because prev is still -1.
            while (true)
            {
                Vector3 before = s_sailShip.transform.position;
                float tNow = Time.time;
                for (int i = 0; i < 10; i++)
                {
                    yield return Rt(0.5f);
                    float w = s_sailShip.transform.eulerAngles.y;
                    if (Mathf.Abs(Mathf.DeltaAngle(w, prevWind)) > 2f) { prevWind = w; env.SetDebugWind(w, 0.5f); }
                    if (ship.GetSpeedSetting() != want) { r.SpeedResets++; if (F_shipSpeed != null) F_shipSpeed.SetValue(ship, want); }
                    if (p.GetControlledShip() != ship) { r.Why = "lost the helm while settling"; yield break; }
                }
                float at = Time.time - tNow;
                float speedNow = at > 0f ? HDist(s_sailShip.transform.position, before) / at : 0f;
                float elapsed = Time.time - t0;
                if (elapsed >= 15f && prev > 0f
                    && Mathf.Abs(speedNow - prev) <= 0.02f * Mathf.Max(prev, 0.1f)) break;
                if (elapsed >= 60f)
                {
                    Log("sailtest: " + shipName + " " + r.Mode + " - still changing after 60 s (" +
                        N(prev) + " -> " + N(speedNow) + " m/s); measuring anyway");
                    break;
                }
                prev = speedNow;
            }
            r.Settle = Time.time - t0;
            Vector3 mStart = s_sailShip.transform.position;
            float yaw0 = s_sailShip.transform.eulerAngles.y;
            float tStart = Time.time;
            // integrated adds up the horizontal steps taken every 0.5 s, so it follows the path
            // rather than the straight line from start to end. getSum averages the ship's own
            // GetSpeed over the same samples.
            float integrated = 0f, getSum = 0f;
            int getSamples = 0;
            r.MinV = float.MaxValue; r.MaxV = 0f;
            while (Time.time - tStart < 25f)
            {
                yield return Rt(0.5f);
                Vector3 at = s_sailShip.transform.position;
                integrated += HDist(at, mStart);
                mStart = at;
                float v = ship.GetSpeed();
                getSum += v;
                getSamples++;
                r.MinV = Mathf.Min(r.MinV, v);
                r.MaxV = Mathf.Max(r.MaxV, v);
                // Keep the wind on the ship's heading and the speed setting held the whole way.
                float w = s_sailShip.transform.eulerAngles.y;
                if (Mathf.Abs(Mathf.DeltaAngle(w, prevWind)) > 2f) { prevWind = w; env.SetDebugWind(w, 0.5f); }
                if (ship.GetSpeedSetting() != want)
                {
                    r.SpeedResets++;
                    if (F_shipSpeed != null) F_shipSpeed.SetValue(ship, want);
                }
                if (p.GetControlledShip() != ship) { r.Why = "lost the helm while measuring"; yield break; }
            }
            float el = Time.time - tStart;
            // E.g. 100 m of path over 25.2 s gives about 3.97 m/s.
            r.Mps = el > 0f ? integrated / el : 0f;   // path length / window
            r.MeanGetSpeed = getSamples > 0 ? getSum / getSamples : 0f;
            r.YawDrift = Mathf.Abs(Mathf.DeltaAngle(s_sailShip.transform.eulerAngles.y, yaw0));
            FentaRix.ShipLoadCore.State endCargo = FentaRix.ShipLoadCore.Evaluate(ship);
            // A load change of more than 5 kg during the run is only logged; it does not fail the
            // run.
            if (endCargo != null && Mathf.Abs(endCargo.Load - r.LoadKg) > 5f)
                Log("sailtest: " + shipName + " " + r.Mode + " - load changed while sailing: " +
                    N(r.LoadKg, "0") + " -> " + N(endCargo.Load, "0") + " kg");
            // Anything below 0.3 m/s counts as not moving and leaves Ok unset.
            if (r.Mps < 0.3f) r.Why = "the ship did not move (" + N(r.Mps) + " m/s)";
            else r.Ok = true;
        }
    }
}
