/*
 * Runs in-game checks of the vanilla-ship switch and holds the snapshot and state types it relies
 * on. ShipSnapshot copies a hull's stats and can write them back or compare them with a tolerance.
 * ShipState and CargoState keep the per-ship and per-container data for the refresh and cargo code
 * in the other half of this class. AutoTest, BoostTest and CargoTest each spawn hulls near the
 * local player, flip the look-only switch through SeasonsLookOnly.ForceForTest (1 for ON, 0 for
 * OFF, -1 on exit), wait for physics frames and report through the check callback. Each test
 * undoes its global overrides and destroys its hulls in a finally block, so an aborted run leaves
 * no test state behind.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using PrireTo;
using CalvaTec;
using FentaRix;
using ObriRen;
using PrileDor;
using HarmonyLib;
using UnityEngine;

namespace GarnoTia
{
    internal static partial class VanillaShips
    {
        /// <summary>
        /// Two-argument form with no skip callback. A missing-water case is then written to the log
        /// instead of being reported as a skip.
        /// </summary>
        internal static IEnumerator AutoTest(Action<string> log, Func<string, bool, string, bool> check) { return AutoTest(log, check, null); }

        /// <summary>
        /// Immutable copy of a hull's stats. Capture builds one per vanilla prefab, and the refresh
        /// code writes it back onto live ships.
        /// </summary>
        internal sealed class ShipSnapshot
        {
            internal readonly float Health, Mass, ForceDistance, Force, Damping, Side, Forward, Angular, DisableLevel, SailOffset, SailFactor;
            internal readonly float Rudder, StearOffset, Stear, StearVel, Paddle, RudderMax;
            internal readonly float MinImpact, MinImpactInterval, Impact, UpsideInterval, Upside;
            internal readonly bool AshlandsReady, NoRoofWear;
            internal readonly HitData.DamageModifiers Damages;
            internal readonly List<CargoSnapshot> Cargo = new List<CargoSnapshot>();
            /// <summary>
            /// Health, damage modifiers and mass are read even when ship is null, so a null ship
            /// gives a snapshot of zeros. The cargo flag is true only when capturing a prefab's
            /// layout; live comparisons pass false.
            /// </summary>
            internal ShipSnapshot(Ship ship, bool cargo)
            {
                WearNTear w = ship != null ? ship.GetComponent<WearNTear>() : null;
                Rigidbody b = ship != null ? ship.GetComponent<Rigidbody>() : null;
                Health = w != null ? w.m_health : 0f;
                Damages = w != null ? w.m_damages : default(HitData.DamageModifiers);
                NoRoofWear = w != null && w.m_noRoofWear;
                Mass = b != null ? b.mass : 0f;
                // All ship-specific fields stay 0 or false when there is no ship.
                if (ship == null) return;
                ForceDistance = ship.m_forceDistance; Force = ship.m_force; Damping = ship.m_damping; Side = ship.m_dampingSideway; Forward = ship.m_dampingForward;
                Angular = ship.m_angularDamping; DisableLevel = ship.m_disableLevel; SailOffset = ship.m_sailForceOffset; SailFactor = ship.m_sailForceFactor;
                Rudder = ship.m_rudderSpeed; StearOffset = ship.m_stearForceOffset; Stear = ship.m_stearForce; StearVel = ship.m_stearVelForceFactor;
                Paddle = ship.m_backwardForce; RudderMax = ship.m_rudderRotationMax; MinImpact = ship.m_minWaterImpactForce; MinImpactInterval = ship.m_minWaterImpactInterval;
                Impact = ship.m_waterImpactDamage; UpsideInterval = ship.m_upsideDownDmgInterval; Upside = ship.m_upsideDownDmg; AshlandsReady = ship.m_ashlandsReady;
                // The inactive flag of GetComponentsInChildren is true, so disabled containers are
                // captured as well. Their order sets the index fallback used by GetState.
                if (cargo) foreach (Container c in ship.GetComponentsInChildren<Container>(true)) Cargo.Add(new CargoSnapshot(c));
            }
            /// <summary>
            /// Copy with only the sail, steer and paddle forces multiplied. With scale 0.5 a sail
            /// factor of 0.04 becomes 0.02. Cargo stays empty in this copy.
            /// </summary>
            internal ShipSnapshot(ShipSnapshot s, float scale)
            {
                Health = s.Health;
                Mass = s.Mass;
                ForceDistance = s.ForceDistance;
                Force = s.Force;
                Damping = s.Damping;
                Side = s.Side;
                Forward = s.Forward;
                Angular = s.Angular;
                DisableLevel = s.DisableLevel;
                SailOffset = s.SailOffset * scale;
                SailFactor = s.SailFactor * scale;
                Rudder = s.Rudder;
                StearOffset = s.StearOffset;
                Stear = s.Stear * scale;
                StearVel = s.StearVel * scale;
                Paddle = s.Paddle * scale;
                RudderMax = s.RudderMax;
                MinImpact = s.MinImpact;
                MinImpactInterval = s.MinImpactInterval;
                Impact = s.Impact;
                UpsideInterval = s.UpsideInterval;
                Upside = s.Upside;
                AshlandsReady = s.AshlandsReady;
                NoRoofWear = s.NoRoofWear;
                Damages = s.Damages;
            }
            /// <summary>
            /// Writes every stored stat back. Health, damages and roof wear are skipped without a
            /// WearNTear, and mass without a Rigidbody, but the Ship fields are always written once
            /// ship is non-null.
            /// </summary>
            internal void ApplyStats(Ship ship, WearNTear w, Rigidbody b)
            {
                if (ship == null) return;
                if (w != null) { w.m_health = Health; w.m_damages = Damages; w.m_noRoofWear = NoRoofWear; }
                if (b != null) b.mass = Mass;
                ship.m_forceDistance = ForceDistance; ship.m_force = Force; ship.m_damping = Damping; ship.m_dampingSideway = Side;
                ship.m_dampingForward = Forward; ship.m_angularDamping = Angular; ship.m_disableLevel = DisableLevel; ship.m_sailForceOffset = SailOffset;
                ship.m_sailForceFactor = SailFactor; ship.m_rudderSpeed = Rudder; ship.m_stearForceOffset = StearOffset; ship.m_stearForce = Stear;
                ship.m_stearVelForceFactor = StearVel; ship.m_backwardForce = Paddle; ship.m_rudderRotationMax = RudderMax; ship.m_minWaterImpactForce = MinImpact;
                ship.m_minWaterImpactInterval = MinImpactInterval; ship.m_waterImpactDamage = Impact; ship.m_upsideDownDmgInterval = UpsideInterval;
                ship.m_upsideDownDmg = Upside; ship.m_ashlandsReady = AshlandsReady;
            }
            /// <summary>
            /// Checks a subset of the stats: health, mass, forces, dampings, rudder, steer and
            /// impact damage. Force distance, disable level, sail offset and the upside-down values
            /// are not compared. It is false whenever the WearNTear or Rigidbody is missing.
            /// </summary>
            internal bool MatchesStats(Ship ship)
            {
                WearNTear w = ship != null ? ship.GetComponent<WearNTear>() : null;
                Rigidbody b = ship != null ? ship.GetComponent<Rigidbody>() : null;
                return ship != null && w != null && b != null && Near(w.m_health, Health) && Near(b.mass, Mass) && Near(ship.m_force, Force) && Near(ship.m_damping, Damping) &&
                       Near(ship.m_dampingSideway, Side) && Near(ship.m_dampingForward, Forward) && Near(ship.m_angularDamping, Angular) && Near(ship.m_sailForceFactor, SailFactor) &&
                       Near(ship.m_backwardForce, Paddle) && Near(ship.m_rudderSpeed, Rudder) && Near(ship.m_stearForce, Stear) && Near(ship.m_stearVelForceFactor, StearVel) &&
                       Near(ship.m_waterImpactDamage, Impact);
            }
            /// <summary>
            /// Checks only the five values the scaling constructor changes, so a scaled override
            /// can be told apart from the unscaled stats.
            /// </summary>
            internal bool MatchesForces(Ship ship)
            {
                return ship != null && Near(ship.m_sailForceFactor, SailFactor) && Near(ship.m_backwardForce, Paddle) && Near(ship.m_stearForce, Stear) &&
                       Near(ship.m_stearVelForceFactor, StearVel) && Near(ship.m_sailForceOffset, SailOffset);
            }
            /// <summary>
            /// Text for check messages. It lists the same fields as Live does, plus damping and
            /// impact.
            /// </summary>
            internal string Summary()
            {
                return "health " + Health + ", mass " + Mass + ", sail " + SailFactor + "/" + SailOffset + ", paddle " + Paddle + ", steer " + Rudder + "/" + Stear + "/" + StearVel +
                       ", damping " + Forward + "/" + Side + "/" + Angular + ", impact " + Impact;
            }
        }

        /// <summary>
        /// Name and grid size of one container as captured. A null container gives an empty name
        /// and a 0x0 grid.
        /// </summary>
        internal sealed class CargoSnapshot
        {
            internal readonly string Name;
            internal readonly int Width, Height;
            internal CargoSnapshot(Container c) { Name = c != null ? c.name : ""; Width = c != null ? c.m_width : 0; Height = c != null ? c.m_height : 0; }
        }

        /// <summary>
        /// Cached per-ship data built once by GetState. Applied records whether vanilla stats are
        /// currently in force, so the enter and leave steps run only on a change.
        /// </summary>
        internal sealed class ShipState
        {
            internal Ship Ship;
            internal string Name;
            /// <summary>
            /// Vanilla is true only for a listed prefab name that also has a captured snapshot.
            /// Every other field is filled only in that case.
            /// </summary>
            internal bool Vanilla, Applied;
            internal ShipSnapshot Snap;
            /// <summary>
            /// NextSlow is the time of the next once-per-second pass. ConfiguredMax is the upgraded
            /// max health read just before the last flip.
            /// </summary>
            internal float NextSlow, ConfiguredMax;
            internal WearNTear W;
            internal Rigidbody B;
            internal ZNetView NV;
            /// <summary>
            /// Instance of the manager type found by reflection, or null when that type is absent.
            /// </summary>
            internal Component Manager;
            /// <summary>
            /// A non-null TestVanillaOverride replaces the captured snapshot for every ship at
            /// once. Only the tests set it.
            /// </summary>
            internal ShipSnapshot Vanillas { get { return TestVanillaOverride ?? Snap; } }
            internal readonly List<CargoState> Cargo = new List<CargoState>();
        }

        /// <summary>
        /// Links one managed container to its ship. W and H are the vanilla grid; FullW and FullH
        /// are the largest grid seen for it.
        /// </summary>
        internal sealed class CargoState
        {
            internal Container C;
            internal ShipState Owner;
            internal int W, H, FullW, FullH;
            /// <summary>
            /// Shrunk is set once the grid has been cut to W x H. Failed stops all further settling
            /// after a drop or removal fails.
            /// </summary>
            internal bool Shrunk, Failed;
        }

        /// <summary>
        /// Uses three Karves and a Snekke on open water. k1 and k2 are upgraded before ON, k3 while
        /// ON, and k2 holds 60 % health. The test checks that ON gives vanilla Karve stats and
        /// keeps the damage fraction, that the Snekke is untouched, and that OFF brings back the
        /// upgraded values. It then checks patch order and the forces on the frame of a flip.
        /// </summary>
        internal static IEnumerator AutoTest(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            Player player = Player.m_localPlayer;
            GameObject boatA = null, boatB = null, boatC = null, boatS = null;
            Vector3 spot = Vector3.zero;
            // setup fails outright, before any state is changed, so the finally block has nothing
            // to undo.
            if (player == null || ZNetScene.instance == null) { check("vanillaships setup", false, "no player/ZNetScene"); yield break; }
            spot = player.transform.position;
            // Without open water the run is reported as a skip rather than a failure, since the
            // hulls need to float.
            if (!ShipZoomTest.FindSea(spot, out Vector3 sea, out string why))
            {
                if (skip != null) skip("vanillaships", "needs open water for the test hulls: " + why); else log("SKIP vanillaships: needs open water for the test hulls: " + why);
                yield break;
            }
            // Every listed key is forced to false for the run. Only the switch itself decides the
            // stats, and side effects such as load or storms stay off.
            ShipsLookOnly.TestKeys = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (string k in new[] { "load", "storms", "impact", "serpents", "night_cold", "shipyard_boosts", "unmanned" }) ShipsLookOnly.TestKeys[k] = false;
            EnvMan env = EnvMan.instance;
            // The debug weather and wind are saved here and restored in finally.
            string oldEnv = env != null ? env.m_debugEnv : null;
            bool oldWind = env != null && env.m_debugWind;
            float oldAngle = env != null ? env.m_debugWindAngle : 0f, oldIntensity = env != null ? env.m_debugWindIntensity : 0f;
            bool oldGod = player.InGodMode();
            // showm is true while the player is away from the starting spot. It tells finally
            // whether a teleport back is still needed.
            bool showm = false;
            try
            {
                // A failed OFF force aborts the run. The following yield gives the switch a frame
                // to take effect.
                if (!SeasonsLookOnly.ForceForTest(0)) { check("vanillaships force OFF", false, "server override failed"); yield break; }
                yield return null;
                GameObject karve = ZNetScene.instance.GetPrefab("Karve"), snekke = ZNetScene.instance.GetPrefab("Snekke");
                if (karve == null || snekke == null) { check("vanillaships prefabs", false, "Karve or Snekke missing"); yield break; }
                // Clear weather and light wind keep the hulls steady for the position and velocity
                // lines of the log.
                if (env != null) { env.m_debugEnv = "Clear"; env.SetDebugWind(0f, 0.1f); }
                float waterY = ZoneSystem.instance.m_waterLevel;
                Vector3 f = Vector3.forward, le = Vector3.right * 20f;
                player.SetGodMode(true);
                showm = true;
                // Puts the player 25 m behind the sea spot, 1 m above water, facing +z, so the
                // hulls spawn in view and in his zone.
                SelvaVo.AutoTest.TeleportNow(player, new Vector3(sea.x, waterY + 1f, sea.z) - f * 25f, Quaternion.LookRotation(f), true);
                yield return new WaitForSeconds(1f);
                float wait = 0f;
                // Waits for the teleport to end, polling every 0.5 s for up to 40 s.
                while (player.IsTeleporting() && wait < 40f) { wait += 0.5f; yield return new WaitForSeconds(0.5f); }
                yield return new WaitForSeconds(2f);
                // At more than 40 m the hulls may not belong to this machine. If a skip callback
                // exists the run is skipped, otherwise the check fails.
                if (Utils.DistanceXZ(player.transform.position, new Vector3(sea.x, 0f, sea.z)) > 40f)
                {
                    if (skip != null) skip("vanillaships", "the player is " + Utils.DistanceXZ(player.transform.position, new Vector3(sea.x, 0f, sea.z)).ToString("0", CultureInfo.InvariantCulture) + " m from the sea spot after the teleport - the hulls would not be his"); else check("vanillaships: player at the sea spot", false, Utils.DistanceXZ(player.transform.position, new Vector3(sea.x, 0f, sea.z)).ToString("0") + " m away");
                    yield break;
                }
                // Hulls sit 0.5 m above water level. The Karves are 20 m apart along x, and the
                // Snekke is 40 m to the right.
                Vector3 center = new Vector3(sea.x, waterY + 0.5f, sea.z);
                Quaternion rot = Quaternion.LookRotation(f);
                boatA = UnityEngine.Object.Instantiate(karve, center, rot);
                boatB = UnityEngine.Object.Instantiate(karve, center + le, rot);
                boatC = UnityEngine.Object.Instantiate(karve, center - le, rot);
                boatS = UnityEngine.Object.Instantiate(snekke, center + le * 2f, rot);
                Ship k1 = boatA.GetComponent<Ship>(), k2 = boatB.GetComponent<Ship>(), k3 = boatC.GetComponent<Ship>(), k4 = boatS.GetComponent<Ship>();
                // Ownership matters because only the owner writes ZDO health and cargo drops.
                foreach (GameObject b in new[] { boatA, boatB, boatC, boatS }) { ZNetView n = b != null ? b.GetComponent<ZNetView>() : null; if (n != null && n.IsValid() && !n.IsOwner()) n.ClaimOwnership(); }
                for (int i = 0; i < 3; i++) yield return new WaitForFixedUpdate();
                // Re-claims every 0.25 s for up to 5 s, which is 20 attempts, and stops as soon as
                // all four hulls are owned here.
                for (float t = 0f; t < 5f; t += 0.25f)
                {
                    bool mine = true;
                    foreach (GameObject b in new[] { boatA, boatB, boatC, boatS })
                    {
                        ZNetView n = b != null ? b.GetComponent<ZNetView>() : null;
                        if (n == null || !n.IsValid() || !n.IsOwner()) { mine = false; if (n != null && n.IsValid()) n.ClaimOwnership(); }
                    }
                    if (mine) break;
                    yield return new WaitForSeconds(0.25f);
                }
                // Only k2's ownership is required, because its damaged ZDO health carries the
                // fraction checks.
                ZNetView kn = boatB != null ? boatB.GetComponent<ZNetView>() : null;
                if (kn == null || !kn.IsValid() || !kn.IsOwner()) { check("vanillaships: the test hulls are owned by this machine", false, "k2 owner here False after 5 s, player " + Utils.DistanceXZ(player.transform.position, center).ToString("0", CultureInfo.InvariantCulture) + " m from the hulls"); yield break; }
                yield return new WaitForSeconds(2f);
                log("vanillaships: hulls on open water at (" + sea.x.ToString("0", CultureInfo.InvariantCulture) + ", " + sea.z.ToString("0", CultureInfo.InvariantCulture) + "), weather " +
                    (env != null ? (env.GetCurrentEnvironment() != null ? env.GetCurrentEnvironment().m_name : "?") : "?") + ", wind " +
                    (env != null ? env.GetWindIntensity().ToString("0.00", CultureInfo.InvariantCulture) : "?") + " | " + Where("k1", k1) + " | " + Where("k2", k2) + " | " + Where("k3", k3));
                // The vanilla snapshot is the reference all ON checks compare against.
                ShipSnapshot vanilla = VanillaFor("Karve");
                if (vanilla == null) { check("vanillaships capture", false, "no vanilla Karve capture"); yield break; }
                // baseMax is read before the upgrade, so the message shows the rise.
                float baseMax = MaxHealth(k1);
                bool inst1 = InstallShipyardHealth(k1), inst2 = InstallShipyardHealth(k2);
                for (int i = 0; i < 2; i++) yield return new WaitForFixedUpdate();
                float k2max = MaxHealth(k2);
                // Precondition: both upgrades installed, k2's max at least 1 above vanilla, and k1
                // matching k2. Without it the later comparisons could not tell configured from
                // vanilla.
                check("vanillaships Shipyard Health upgrade raises configured max (precondition)", inst1 && inst2 && k2max > vanilla.Health + 1f && Near(MaxHealth(k1), k2max), "base " + baseMax + " -> upgraded " + k2max + " (k1 " + MaxHealth(k1) + "), vanilla " + vanilla.Health);
                // Owner-written damage fraction that survives both flips.
                ZNetView k2n = boatB.GetComponent<ZNetView>();
                // k2 is set to 60 % of its upgraded max. If that max is 1000, the ZDO holds 600,
                // and after ON it should read 0.6 x vanilla health.
                k2n.GetZDO().Set(ZDOVars.s_health, k2max * 0.6f);
                // Where health was already written, it is set to the full max, so k1 and k3 count
                // as undamaged in the checks below.
                if (ZdoHealth(k1) >= 0f) k1.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_health, k1.GetComponent<WearNTear>().m_health);
                if (ZdoHealth(k3) >= 0f) k3.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_health, k3.GetComponent<WearNTear>().m_health);
                // Configured stats and load factors are recorded before ON, so OFF can be compared
                // against them.
                ShipSnapshot k1OnBefore = new ShipSnapshot(k1, false), k3OnBefore = new ShipSnapshot(k3, false), kSOnBefore = new ShipSnapshot(k4, false);
                float k1Load = LoadFactor(k1), kSLoad = LoadFactor(k4);
                string before = Where("k1", k1) + " | " + Where("k3", k3);
                // The switch goes ON here. k3 is upgraded only after vanilla stats apply, to test
                // that an upgrade made while ON counts after OFF.
                SeasonsLookOnly.ForceForTest(1);
                for (int i = 0; i < 3; i++) yield return new WaitForFixedUpdate();
                InstallShipyardHealth(k3);
                for (int i = 0; i < 3; i++) yield return new WaitForFixedUpdate();
                // Under ON, both Karves must match the vanilla snapshot and show a load factor of
                // 1.
                check("vanillaships Karve vanilla while ON", vanilla.MatchesStats(k1) && vanilla.MatchesStats(k3) && Near(LoadFactor(k1), 1f),
                    vanilla.Summary() + " | live k1 " + Live(k1) + " | k3 " + Live(k3) + ", load " + LoadFactor(k1));
                // Health values below 0 mean the key was never written or there is no valid view.
                // The undamaged checks accept those.
                float z1 = ZdoHealth(k1), z2 = ZdoHealth(k2), z3 = ZdoHealth(k3);
                ZNetView k2live = boatB.GetComponent<ZNetView>();
                string emitted = "k2 owner here " + (k2live != null && k2live.IsValid() && k2live.IsOwner()) + ", scale mark " + (k2live != null && k2live.IsValid() ? k2live.GetZDO().GetFloat(HealthScaleHash, 0f).ToString("0.#", CultureInfo.InvariantCulture) : "-") + ", conversions this session " + HealthConversions + ", " + Where("k2", k2);
                check("vanillaships ON: undamaged stays undamaged", (z1 < 0f || Near(z1, k1.GetComponent<WearNTear>().m_health)) && (z3 < 0f || Near(z3, k3.GetComponent<WearNTear>().m_health)), "k1 zdo health " + z1 + " / max " + k1.GetComponent<WearNTear>().m_health + ", k3 " + z3 + " / " + k3.GetComponent<WearNTear>().m_health + " (-1 = never written = undamaged) | before the flip: " + before + " | now: " + Where("k1", k1) + " | " + Where("k3", k3));
                // The fraction may differ by up to 0.6 in health, which covers rounding. The live
                // max must equal vanilla health.
                check("vanillaships ON: damaged keeps its fraction", Mathf.Abs(z2 - vanilla.Health * 0.6f) < 0.6f && Near(k2.GetComponent<WearNTear>().m_health, vanilla.Health), "k2 " + z2 + " / " + k2.GetComponent<WearNTear>().m_health + " (want " + vanilla.Health * 0.6f + "); " + emitted);
                // The Snekke is not in the vanilla name list, so it must keep its pre-ON stats and
                // load factor.
                check("vanillaships Snekke keeps Shipyard stats while ON", kSOnBefore.MatchesStats(k4) && Near(LoadFactor(k4), 1f), kSOnBefore.Summary() + ", off/on load " + kSLoad + "/" + LoadFactor(k4));
                string vanillaOn = Where("k1", k1) + " | " + Where("k3", k3);
                SeasonsLookOnly.ForceForTest(0);
                for (int i = 0; i < 3; i++) yield return new WaitForFixedUpdate();
                // After OFF, k1 must match its pre-ON snapshot. Its load factor before ON must not
                // be 1, otherwise ON and OFF could not be told apart by load.
                check("vanillaships OFF restores configured Karve (upgraded before ON)", k1OnBefore.MatchesStats(k1) && !Near(k1Load, 1f), k1OnBefore.Summary() + " | live " + Live(k1) + ", load " + k1Load + " -> " + LoadFactor(k1));
                z1 = ZdoHealth(k1); z2 = ZdoHealth(k2); z3 = ZdoHealth(k3);
                check("vanillaships OFF: undamaged stays undamaged", (z1 < 0f || Near(z1, k1.GetComponent<WearNTear>().m_health)) && (z3 < 0f || Near(z3, k3.GetComponent<WearNTear>().m_health)), "k1 zdo health " + z1 + " / max " + k1.GetComponent<WearNTear>().m_health + ", k3 " + z3 + " / " + k3.GetComponent<WearNTear>().m_health + " (-1 = never written = undamaged) | before the flip: " + vanillaOn + " | now: " + Where("k1", k1) + " | " + Where("k3", k3));
                // The fraction must scale back, so 0.6 x the upgraded max returns, within 0.6.
                check("vanillaships OFF: damaged fraction back on the configured max", Mathf.Abs(z2 - k2max * 0.6f) < 0.6f && Near(k2.GetComponent<WearNTear>().m_health, k2max), "k2 " + z2 + " / " + k2.GetComponent<WearNTear>().m_health + " (want " + k2max * 0.6f + " / " + k2max + ")");
                // k3's max must equal the upgraded Karve's and exceed its own pre-ON max by more
                // than 1.
                check("vanillaships OFF: upgrade installed while ON counts (Shipyard recompute)", Near(k3.GetComponent<WearNTear>().m_health, k2max) && k3.GetComponent<WearNTear>().m_health > k3OnBefore.Health + 1f, "k3 max " + k3.GetComponent<WearNTear>().m_health + " (before ON " + k3OnBefore.Health + ", upgraded Karve " + k2max + ")");
                // Harmony runs prefixes of higher priority first. The refresh prefix therefore
                // needs a priority above the load prefix so the stats are set before the load code
                // reads them.
                System.Reflection.MethodBase flip = AccessTools.Method(typeof(Ship), "CustomFixedUpdate", new[] { typeof(float) });
                int pOurs = PatchPriority(flip, typeof(Ship_CustomFixedUpdate_VanillaShips)), pShipLoad = PatchPriority(flip, typeof(ShipLoad_Physics));
                // int.MinValue means the prefix was not found. It fails the check even when the
                // comparison holds.
                check("vanillaships refresh prefix runs before ShipLoad's capture", pOurs > pShipLoad && pShipLoad != int.MinValue, "priority ours " + pOurs + " vs ShipLoad " + pShipLoad);
                ShipSnapshot kOnBefore = new ShipSnapshot(k1, false);
                float loadOnBefore = LoadFactor(k1);
                // The override halves the sail, steer and paddle forces. ON values then differ
                // from both the vanilla and the configured ones, and a stale frame would show.
                TestVanillaOverride = new ShipSnapshot(vanilla, 0.5f);
                SeasonsLookOnly.ForceForTest(1);
                for (int i = 0; i < 4; i++) yield return new WaitForFixedUpdate();
                // The ON result is read before OFF, because the next flip overwrites the forces.
                bool movedOn = TestVanillaOverride.MatchesForces(k1);
                string onText = Live(k1);
                SeasonsLookOnly.ForceForTest(0);
                for (int i = 0; i < 4; i++) yield return new WaitForFixedUpdate();
                // Passes only if ON applied the halved forces exactly and OFF restored the
                // configured ones exactly, while load was active.
                check("vanillaships flip frame: forces exact after OFF (ShipLoad active)", movedOn && kOnBefore.MatchesForces(k1) && !Near(loadOnBefore, 1f), "ON " + onText + " | OFF " + Live(k1) + " | configured " + kOnBefore.Summary() + ", load factor " + loadOnBefore + " (must not be 1 for the test to bite)");
                // The references are cleared so finally does not destroy the hulls a second time.
                DestroyTest(boatA); DestroyTest(boatB); DestroyTest(boatC); DestroyTest(boatS); boatA = boatB = boatC = boatS = null;
                SelvaVo.AutoTest.TeleportNow(player, spot + Vector3.up * 0.5f, player.transform.rotation, true);
                // The player is home once the teleport starts, so finally must not teleport him
                // again.
                showm = false;
                yield return new WaitForSeconds(1f);
                wait = 0f;
                while (player.IsTeleporting() && wait < 40f) { wait += 0.5f; yield return new WaitForSeconds(0.5f); }
            }
            finally
            {
                // Resets the override, the forced keys and the forced switch first, so later
                // frames use normal settings even if the rest of the cleanup throws.
                TestVanillaOverride = null;
                ShipsLookOnly.TestKeys = null;
                SeasonsLookOnly.ForceForTest(-1);
                DestroyTest(boatA); DestroyTest(boatB); DestroyTest(boatC); DestroyTest(boatS);
                // The debug wind is restored only if it was on before; otherwise it is reset.
                if (env != null) { env.m_debugEnv = oldEnv; if (oldWind) env.SetDebugWind(oldAngle, oldIntensity); else env.ResetDebugWind(); }
                // Teleports back only when the run ended between the two teleports.
                if (showm) SelvaVo.AutoTest.TeleportNow(player, spot + Vector3.up * 0.5f, player.transform.rotation, true);
                // God mode is restored only if the same player object is still the local one.
                if (Player.m_localPlayer == player) player.SetGodMode(oldGod);
            }
        }

        /// <summary>
        /// A valid networked object is claimed and then destroyed through ZNetScene, so the removal
        /// covers its ZDO. Anything else is destroyed as a plain Unity object.
        /// </summary>
        private static void DestroyTest(GameObject go)
        {
            if (go == null) return;
            ZNetView nv = go.GetComponent<ZNetView>();
            if (ZNetScene.instance != null && nv != null && nv.IsValid()) { if (!nv.IsOwner()) nv.ClaimOwnership(); ZNetScene.instance.Destroy(go); }
            else UnityEngine.Object.Destroy(go);
        }

        /// <summary>
        /// Returns -1 when the ZDO has no health entry, which the tests treat as undamaged, and -2
        /// when there is no valid view.
        /// </summary>
        private static float ZdoHealth(Ship ship)
        {
            ZNetView nv = ship != null ? ship.GetComponent<ZNetView>() : null;
            return nv != null && nv.IsValid() ? nv.GetZDO().GetFloat(ZDOVars.s_health, -1f) : -2f;
        }

        /// <summary>
        /// On these ships the WearNTear max is read straight from m_health; 0 means there is no
        /// component.
        /// </summary>
        private static float MaxHealth(Ship ship) { WearNTear w = ship != null ? ship.GetComponent<WearNTear>() : null; return w != null ? w.m_health : 0f; }
        /// <summary>
        /// Upgrades a ship's health through the manager's RPC method, invoked by reflection.
        /// Returns false when the manager type, the component or the method is missing, so callers
        /// can fail their precondition.
        /// </summary>
        private static bool InstallShipyardHealth(Ship ship)
        {
            EnsureShipyard();
            Component m = s_managerType != null && ship != null ? ship.GetComponent(s_managerType) : null;
            if (m == null || ShipyardSetExtension == null) return false;
            // The arguments follow the two-parameter signature that EnsureShipyard requires: a
            // long of 0 and the extension name.
            ShipyardSetExtension.Invoke(m, new object[] { 0L, "Health" });
            return true;
        }

        /// <summary>
        /// Returns the priority of the first prefix on target declared by patchClass. int.MinValue
        /// means there is no patch info or no such prefix.
        /// </summary>
        private static int PatchPriority(System.Reflection.MethodBase target, Type patchClass)
        {
            Patches p = Harmony.GetPatchInfo(target);
            if (p == null) return int.MinValue;
            foreach (Patch pre in p.Prefixes) if (pre.PatchMethod != null && pre.PatchMethod.DeclaringType == patchClass) return pre.priority;
            return int.MinValue;
        }

        /// <summary>
        /// One-line status for the log: ZDO health over max, height above water, how upright the
        /// hull is, and speed.
        /// </summary>
        private static string Where(string tag, Ship s)
        {
            if (s == null) return tag + " gone";
            // 30 is used as the water level when ZoneSystem is gone.
            float w = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            Rigidbody b = s.GetComponent<Rigidbody>();
            return tag + " zdo " + ZdoHealth(s).ToString("0.0", CultureInfo.InvariantCulture) + "/" + MaxHealth(s).ToString("0", CultureInfo.InvariantCulture) +
                   " y-water " + (s.transform.position.y - w).ToString("0.0", CultureInfo.InvariantCulture) + " up " + s.transform.up.y.ToString("0.00", CultureInfo.InvariantCulture) +
                   " v " + (b != null ? b.linearVelocity.magnitude : 0f).ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds a loose item tagged with tag in its custom data. Returns null when the prefab is
        /// not found, and the cargo test fails on that.
        /// </summary>
        private static ItemDrop.ItemData TestItem(string prefab, int stack, string tag)
        {
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (go == null) return null;
            // Clone keeps the prefab's own item data unchanged while the stack and custom data are
            // set below.
            ItemDrop.ItemData d = go.GetComponent<ItemDrop>().m_itemData.Clone();
            d.m_dropPrefab = go;
            d.m_stack = stack;
            if (d.m_customData == null) d.m_customData = new Dictionary<string, string>();
            d.m_customData[CargoTag] = tag;
            return d;
        }

        /// <summary>
        /// Returns null for items without the tag, so the counts in CargoTest skip foreign items.
        /// </summary>
        private static string TagOf(ItemDrop.ItemData d)
        {
            string t;
            return d != null && d.m_customData != null && d.m_customData.TryGetValue(CargoTag, out t) ? t : null;
        }

        /// <summary>
        /// Checks the shipyard_boosts key. With the key false, an upgraded Karve reverts to vanilla
        /// under ON; with it true, the Karve keeps its configured stats and is not treated as a
        /// look-only vanilla ship.
        /// </summary>
        internal static IEnumerator BoostTest(Action<string> log, Func<string, bool, string, bool> check)
        {
            Player player = Player.m_localPlayer;
            GameObject boat = null;
            if (player == null || ZNetScene.instance == null || ZNet.instance == null) { check("shipyardlookonly setup", false, "no player/ZNetScene"); yield break; }
            // Runs only on a server or local world, where the switch can be forced. Anywhere else
            // it is logged as a skip.
            if (!ZNet.instance.IsServer()) { log("SKIP shipyardlookonly: the look-only switch can only be forced on the server / a local world"); yield break; }
            ShipsLookOnly.TestKeys = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!SeasonsLookOnly.ForceForTest(0)) { check("shipyardlookonly force OFF", false, "server override failed"); yield break; }
                yield return null;
                GameObject karve = ZNetScene.instance.GetPrefab("Karve");
                ShipSnapshot vanilla = VanillaFor("Karve");
                if (karve == null || vanilla == null) { check("shipyardlookonly capture", false, "no Karve prefab / vanilla capture"); yield break; }
                // Spawned 15 m ahead and 2 m up; this test does not need open water.
                boat = UnityEngine.Object.Instantiate(karve, player.transform.position + player.transform.forward * 15f + Vector3.up * 2f, Quaternion.identity);
                Ship ship = boat.GetComponent<Ship>();
                for (int i = 0; i < 3; i++) yield return new WaitForFixedUpdate();
                bool installed = InstallShipyardHealth(ship);
                for (int i = 0; i < 3; i++) yield return new WaitForFixedUpdate();
                ShipSnapshot configured = new ShipSnapshot(ship, false);
                // Stops early unless the upgrade made the Karve differ from vanilla. Otherwise
                // both later checks would pass trivially.
                if (!check("shipyardlookonly precondition: Shipyard-configured Karve differs from vanilla", installed && MaxHealth(ship) > vanilla.Health + 1f && !vanilla.MatchesStats(ship), "upgrade " + installed + ", max " + MaxHealth(ship) + " vs vanilla " + vanilla.Health))
                    yield break;
                // The key is set before ON, so the first ON frames use the blocking case.
                ShipsLookOnly.TestKeys["shipyard_boosts"] = false;
                SeasonsLookOnly.ForceForTest(1);
                for (int i = 0; i < 4; i++) yield return new WaitForFixedUpdate();
                check("shipyardlookonly fail-first: ON + shipyard_boosts = false - the Karve reverts to vanilla (3.4.x)", vanilla.MatchesStats(ship) && LookOnlyVanillaShip(ship), vanilla.Summary() + " | live " + Live(ship));
                // Only the key changes, and the switch stays ON. Four frames must then bring the
                // configured stats back.
                ShipsLookOnly.TestKeys["shipyard_boosts"] = true;
                for (int i = 0; i < 4; i++) yield return new WaitForFixedUpdate();
                check("shipyardlookonly: ON + shipyard_boosts = true - the Karve keeps its Shipyard stats and upgrade, nothing blocked", configured.MatchesStats(ship) && !LookOnlyVanillaShip(ship) && Near(MaxHealth(ship), configured.Health), configured.Summary() + " | live " + Live(ship) + ", max " + MaxHealth(ship));
            }
            finally
            {
                ShipsLookOnly.TestKeys = null;
                SeasonsLookOnly.ForceForTest(-1);
                DestroyTest(boat);
            }
        }

        /// <summary>
        /// Tests the cargo-grid handling. A Karve's hold is grown, four tagged stacks are written
        /// into its ZDO with one inside the vanilla grid and three outside, and the test waits for
        /// the shrink. It checks that the grid is vanilla again, that the three stacks lie on deck
        /// near the ship, and that the quantity is exact.
        /// </summary>
        internal static IEnumerator CargoTest(Action<string> log, Func<string, bool, string, bool> check)
        {
            Player player = Player.m_localPlayer;
            GameObject boat = null;
            List<GameObject> logged = new List<GameObject>();
            if (player == null || ZNetScene.instance == null || ObjectDB.instance == null) { check("vanillacargo setup", false, "no player/ZNetScene/ObjectDB"); yield break; }
            try
            {
                ShipSnapshot vanilla = VanillaFor("Karve");
                GameObject karve = ZNetScene.instance.GetPrefab("Karve");
                if (vanilla == null || vanilla.Cargo.Count == 0 || karve == null) { check("vanillacargo capture", false, "no captured Karve cargo"); yield break; }
                // The first captured container gives the vanilla grid. GetState matches the same
                // entry to cs, so the two agree.
                int W = vanilla.Cargo[0].Width, H = vanilla.Cargo[0].Height;
                // A random six-digit suffix keeps items from other runs or the world out of the
                // counts.
                string tag = "t" + UnityEngine.Random.Range(100000, 999999);
                boat = UnityEngine.Object.Instantiate(karve, player.transform.position + player.transform.forward * 12f + Vector3.up * 1.5f, Quaternion.identity);
                Ship ship = boat.GetComponent<Ship>();
                ShipState ss = GetState(ship);
                CargoState cs = ss != null && ss.Cargo.Count > 0 ? ss.Cargo[0] : null;
                if (cs == null || cs.C == null || cs.C.GetInventory() == null) { check("vanillacargo container", false, "no managed cargo container on the test Karve"); yield break; }
                Container c = cs.C;
                // At least W+1 by H+1, so the corner slot (W, H) exists.
                int sizeW = Math.Max(c.m_width, W + 1), sizeH = Math.Max(c.m_height, H + 1);
                c.m_width = sizeW; c.m_height = sizeH; SetInvSize(c.GetInventory(), sizeW, sizeH);
                // A separate inventory builds the save data, so the container's own inventory is
                // not filled directly.
                Inventory inv = new Inventory("zalnenex cargo test", null, sizeW, sizeH);
                ItemDrop.ItemData[] items = new[] { TestItem("Wood", 7, tag), TestItem("Stone", 5, tag), TestItem("Resin", 3, tag), TestItem("Flint", 2, tag) };
                // Only (0,0) lies inside the W x H grid. Stone 5, Resin 3 and Flint 2 lie outside
                // and add up to 10 on deck; Wood 7 stays in the hold, for 17 in total.
                Vector2i[] pos = new[] { new Vector2i(0, 0), new Vector2i(W, 0), new Vector2i(0, H), new Vector2i(W, H) };
                int total = 0, stacks = 0;
                for (int i = 0; i < items.Length; i++)
                {
                    if (items[i] == null) { check("vanillacargo items", false, "item prefab missing"); yield break; }
                    total += items[i].m_stack; stacks++;
                    if (!inv.AddItem(items[i], pos[i])) { check("vanillacargo items", false, "could not place test item at " + pos[i].x + "," + pos[i].y); yield break; }
                }
                // Control: the grown inventory loaded into a vanilla-sized grid
                // loses the stacks outside it.
                ZPackage grown = new ZPackage();
                inv.Save(grown);
                byte[] data = grown.GetArray();
                Inventory shrinkInv = new Inventory("control", null, W, H);
                shrinkInv.Load(new ZPackage(data));
                int kept = 0;
                foreach (ItemDrop.ItemData d in shrinkInv.GetAllItems()) kept += d.m_stack;
                // Shows the loss the grow-before-load step exists to prevent. Loading into W x H
                // keeps fewer than 17.
                check("vanillacargo control: a pre-shrunk grid would lose items", kept < total, "vanilla " + W + "x" + H + " grid keeps " + kept + " of " + total);
                // Write the grown inventory straight into the test Karve's ZDO.
                ss.NV.GetZDO().Set(ZDOVars.s_items, data);
                // Counters are read before the write, so the log shows the drops of this run only.
                int baseDrops = CargoDrops;
                float giveUp = Time.realtimeSinceStartup + 6f;
                while (Time.realtimeSinceStartup < giveUp && !(cs.Shrunk && Loaded(c, ss.NV))) yield return null;
                // An extra 1.5 s lets the dropped items spawn before they are counted.
                yield return new WaitForSecondsRealtime(1.5f);
                Inventory live = c.GetInventory();
                int heldQty = 0, heldStacks = 0, heldOutside = 0;
                // Counts tagged stacks left in the hold and any at or beyond the vanilla edge,
                // which must be zero.
                foreach (ItemDrop.ItemData d in live.GetAllItems()) if (TagOf(d) == tag) { heldQty += d.m_stack; heldStacks++; if (d.m_gridPos.x >= W || d.m_gridPos.y >= H) heldOutside++; }
                int deckQty = 0, deckStacks = 0;
                float farthest = 0f;
                // Every tagged ItemDrop in the scene counts as deck. They are collected in logged
                // for cleanup and their farthest XZ distance from the hull is tracked.
                foreach (ItemDrop d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    if (d != null && TagOf(d.m_itemData) == tag) { deckQty += d.m_itemData.m_stack; deckStacks++; logged.Add(d.gameObject); farthest = Mathf.Max(farthest, Utils.DistanceXZ(d.transform.position, ship.transform.position)); }
                log("vanillacargo hold " + heldStacks + " stacks / " + heldQty + ", deck " + deckStacks + " stacks / " + deckQty + ", grid " + live.GetWidth() + "x" + live.GetHeight() + " (vanilla " + W + "x" + H + ", full " + sizeW + "x" + sizeH + "), drops logged " + (CargoDrops - baseDrops));
                check("vanillacargo shrunk to vanilla only after load", cs.Shrunk && live.GetWidth() == W && live.GetHeight() == H && c.m_width == W && c.m_height == H && heldOutside == 0, "grid " + live.GetWidth() + "x" + live.GetHeight() + ", outside items " + heldOutside);
                check("vanillacargo nothing lost (exact)", heldQty + deckQty == total && heldStacks + deckStacks == stacks, "hold " + heldQty + " + deck " + deckQty + " = " + (heldQty + deckQty) + " of " + total + "; stacks " + (heldStacks + deckStacks) + " of " + stacks);
                // Expected split: Wood 1 stack of 7 in the hold, and 3 stacks totalling 10 on
                // deck.
                check("vanillacargo exactly the 3 outside stacks went to the deck", heldStacks == 1 && heldQty == 7 && deckStacks == 3 && deckQty == 10, "hold " + heldStacks + "/" + heldQty + ", deck " + deckStacks + "/" + deckQty);
                // 3 m from the hull centre, counted on XZ only, still counts as on the ship. The
                // check passes with no deck stacks.
                check("vanillacargo deck items clustered on the ship", deckStacks == 0 || farthest < 3f, "farthest " + farthest.ToString("0.00") + " m from the ship centre");
            }
            finally
            {
                // The dropped items are destroyed before the hull.
                foreach (GameObject d in logged) DestroyTest(d);
                DestroyTest(boat);
            }
        }
    }
}
