/*
 * Keeps the four listed vanilla ship prefabs on their captured base stats while
 * CalvaTec.SeasonsLookOnly is active, and puts configured stats back when it turns off. Capture
 * stores one ShipSnapshot per prefab name, and GetState builds a cached ShipState per live ship
 * that pairs its containers with the captured cargo sizes. Refresh drives the mode switch and
 * reapplies vanilla stats on every call while on; once a second it also rescales stored health by
 * its fraction of max and settles cargo. BeforeLoad widens an inventory before saved items load,
 * and Settle drops items outside the vanilla grid onto the deck before shrinking it. AutoTest and
 * CargoTest are coroutines that spawn ships and check these paths.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace GarnoTia
{
    /// <summary>
    /// All state is static and keyed by live Unity objects; keys whose object was destroyed are
    /// pruned by Sweep at most once a minute.
    /// </summary>
    internal static class VanillaShips
    {
        /// <summary>
        /// Per-ship cache built once by GetState and reused until Forget or Sweep drops it. Vanilla
        /// is fixed when the state is created: it is true only when the prefab name is listed and a
        /// snapshot for it was already captured. A ship first seen before its capture therefore
        /// stays non-vanilla for as long as its state lives.
        /// </summary>
        internal sealed class ShipState
        {
            internal Ship Ship;
            internal string Name;
            internal bool Vanilla;
            /// <summary>
            /// Whether the vanilla stats are in force for this ship; Refresh compares it with the
            /// current mode to detect a switch.
            /// </summary>
            internal bool Applied;
            internal ShipSnapshot Snap;
            /// <summary>
            /// Time.time at which Refresh next runs the once-a-second health and cargo pass; it
            /// starts at 0, so the first Refresh runs that pass at once.
            /// </summary>
            internal float NextSlow;
            /// <summary>
            /// Max health read right after RestoreConfigured on the last switch; EnsureHealthScale
            /// uses it as the old max when the ZDO holds no marker.
            /// </summary>
            internal float ConfiguredMax;
            /// <summary>
            /// W, B and NV are fetched once, and only for vanilla ships; for other ships they stay
            /// null.
            /// </summary>
            internal WearNTear W;
            internal Rigidbody B;
            internal ZNetView NV;
            /// <summary>
            /// Component of the shipyard manager type found by EnsureShipyard, or null when that
            /// type or component is absent, in which case RestoreConfigured only copies prefab
            /// stats.
            /// </summary>
            internal Component Manager;

            /// <summary>
            /// When set, the test override replaces the captured snapshot for every tracked ship at
            /// once, which is how AutoTest runs a half-strength pass.
            /// </summary>
            internal ShipSnapshot Vanillas => TestVanillaOverride ?? Snap;

            /// <summary>
            /// One entry per captured cargo container that could be matched on this ship; the same
            /// objects are also indexed by container in s_cargo.
            /// </summary>
            internal readonly List<CargoState> Cargo = new List<CargoState>();
        }

        /// <summary>
        /// Cargo state for one container on a vanilla ship, shared between GetState, BeforeLoad and
        /// Settle.
        /// </summary>
        internal sealed class CargoState
        {
            internal Container C;
            internal ShipState Owner;
            /// <summary>
            /// Vanilla grid size from the snapshot, the size Settle shrinks to.
            /// </summary>
            internal int W;
            internal int H;
            /// <summary>
            /// Largest size seen for this container from the live object, the prefab or the
            /// inventory; BeforeLoad widens the inventory to it before a load, and these values
            /// only ever grow.
            /// </summary>
            internal int FullW;
            internal int FullH;
            /// <summary>
            /// Set once Settle has brought both container and inventory to W×H; from then on
            /// UpdateFull stops reading the container's own size, since it now holds the vanilla
            /// numbers.
            /// </summary>
            internal bool Shrunk;
            /// <summary>
            /// Set when a deck drop fails; Settle then skips this container for good and leaves its
            /// grid as it is.
            /// </summary>
            internal bool Failed;
        }

        /// <summary>
        /// Name and grid size of one container as captured; a null container is recorded with an
        /// empty name and a 0×0 grid.
        /// </summary>
        internal sealed class CargoSnapshot
        {
            internal readonly string Name;
            internal readonly int Width;
            internal readonly int Height;

            internal CargoSnapshot(Container c)
            {
                Name = c != null ? c.name : "";
                Width = c != null ? c.m_width : 0;
                Height = c != null ? c.m_height : 0;
            }
        }

        /// <summary>
        /// Copy of a ship's tunable fields plus the WearNTear max health, damage modifiers and
        /// roof-wear flag and the rigidbody mass. Fields use short names for the Ship fields they
        /// mirror, for example Side for m_dampingSideway and Paddle for m_backwardForce.
        /// </summary>
        internal sealed class ShipSnapshot
        {
            internal readonly float Health;
            internal readonly float Mass;
            internal readonly float ForceDistance;
            internal readonly float Force;
            internal readonly float Damping;
            internal readonly float Side;
            internal readonly float Forward;
            internal readonly float Angular;
            internal readonly float DisableLevel;
            internal readonly float SailOffset;
            internal readonly float SailFactor;
            internal readonly float Rudder;
            internal readonly float StearOffset;
            internal readonly float Stear;
            internal readonly float StearVel;
            internal readonly float Paddle;
            internal readonly float RudderMax;
            internal readonly float MinImpact;
            internal readonly float MinImpactInterval;
            internal readonly float Impact;
            internal readonly float UpsideInterval;
            internal readonly float Upside;
            internal readonly bool AshlandsReady;
            internal readonly bool NoRoofWear;
            internal readonly HitData.DamageModifiers Damages;
            internal readonly List<CargoSnapshot> Cargo = new List<CargoSnapshot>();

            /// <summary>
            /// Reads from a live ship or a prefab. With a null ship every value stays at its
            /// default and the cargo list stays empty, because the Ship fields are read only after
            /// the null check. Passing cargo as false skips the container walk when only stats are
            /// compared or reapplied.
            /// </summary>
            internal ShipSnapshot(Ship ship, bool cargo)
            {
                WearNTear w = ship != null ? ship.GetComponent<WearNTear>() : null;
                Rigidbody b = ship != null ? ship.GetComponent<Rigidbody>() : null;
                Health = w != null ? w.m_health : 0f;
                Damages = w != null ? w.m_damages : default(HitData.DamageModifiers);
                NoRoofWear = w != null && w.m_noRoofWear;
                Mass = b != null ? b.mass : 0f;
                if (ship == null)
                {
                    return;
                }

                ForceDistance = ship.m_forceDistance;
                Force = ship.m_force;
                Damping = ship.m_damping;
                Side = ship.m_dampingSideway;
                Forward = ship.m_dampingForward;
                Angular = ship.m_angularDamping;
                DisableLevel = ship.m_disableLevel;
                SailOffset = ship.m_sailForceOffset;
                SailFactor = ship.m_sailForceFactor;
                Rudder = ship.m_rudderSpeed;
                StearOffset = ship.m_stearForceOffset;
                Stear = ship.m_stearForce;
                StearVel = ship.m_stearVelForceFactor;
                Paddle = ship.m_backwardForce;
                RudderMax = ship.m_rudderRotationMax;
                MinImpact = ship.m_minWaterImpactForce;
                MinImpactInterval = ship.m_minWaterImpactInterval;
                Impact = ship.m_waterImpactDamage;
                UpsideInterval = ship.m_upsideDownDmgInterval;
                Upside = ship.m_upsideDownDmg;
                AshlandsReady = ship.m_ashlandsReady;

                if (cargo)
                {
                    // Inactive children are included so disabled containers are still recorded;
                    // the order found here is the fallback pairing order in GetState.
                    Container[] containers = ship.GetComponentsInChildren<Container>(true);
                    for (int i = 0; i < containers.Length; i++)
                    {
                        Cargo.Add(new CargoSnapshot(containers[i]));
                    }
                }
            }

            /// <summary>
            /// Derived copy with the five propulsion values multiplied by scale and everything else
            /// copied; for example, scale 0.5 on a SailFactor of 0.04 gives 0.02. The cargo list is
            /// not copied, so a derived snapshot carries no cargo sizes.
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
            /// Writes every captured value onto the ship. Health, damages and roof wear are skipped
            /// without a WearNTear, and mass is skipped without a rigidbody, while a null ship
            /// changes nothing. Health here is the maximum; the current value kept in the ZDO is
            /// left to EnsureHealthScale.
            /// </summary>
            internal void ApplyStats(Ship ship, WearNTear w, Rigidbody b)
            {
                if (ship == null)
                {
                    return;
                }

                if (w != null)
                {
                    w.m_health = Health;
                    w.m_damages = Damages;
                    w.m_noRoofWear = NoRoofWear;
                }
                if (b != null)
                {
                    b.mass = Mass;
                }

                ship.m_forceDistance = ForceDistance;
                ship.m_force = Force;
                ship.m_damping = Damping;
                ship.m_dampingSideway = Side;
                ship.m_dampingForward = Forward;
                ship.m_angularDamping = Angular;
                ship.m_disableLevel = DisableLevel;
                ship.m_sailForceOffset = SailOffset;
                ship.m_sailForceFactor = SailFactor;
                ship.m_rudderSpeed = Rudder;
                ship.m_stearForceOffset = StearOffset;
                ship.m_stearForce = Stear;
                ship.m_stearVelForceFactor = StearVel;
                ship.m_backwardForce = Paddle;
                ship.m_rudderRotationMax = RudderMax;
                ship.m_minWaterImpactForce = MinImpact;
                ship.m_minWaterImpactInterval = MinImpactInterval;
                ship.m_waterImpactDamage = Impact;
                ship.m_upsideDownDmgInterval = UpsideInterval;
                ship.m_upsideDownDmg = Upside;
                ship.m_ashlandsReady = AshlandsReady;
            }

            /// <summary>
            /// True only when the ship, its WearNTear and its rigidbody all exist and each listed
            /// value is Near the snapshot's. Offsets, rudder limit, disable level and the other
            /// impact and upside-down fields are not compared.
            /// </summary>
            internal bool MatchesStats(Ship ship)
            {
                WearNTear w = ship != null ? ship.GetComponent<WearNTear>() : null;
                Rigidbody b = ship != null ? ship.GetComponent<Rigidbody>() : null;
                return ship != null
                    && w != null
                    && b != null
                    && Near(w.m_health, Health)
                    && Near(b.mass, Mass)
                    && Near(ship.m_force, Force)
                    && Near(ship.m_damping, Damping)
                    && Near(ship.m_dampingSideway, Side)
                    && Near(ship.m_dampingForward, Forward)
                    && Near(ship.m_angularDamping, Angular)
                    && Near(ship.m_sailForceFactor, SailFactor)
                    && Near(ship.m_backwardForce, Paddle)
                    && Near(ship.m_rudderSpeed, Rudder)
                    && Near(ship.m_stearForce, Stear)
                    && Near(ship.m_stearVelForceFactor, StearVel)
                    && Near(ship.m_waterImpactDamage, Impact);
            }

            /// <summary>
            /// Narrower check on only the sail, paddle and steering forces plus the sail offset,
            /// needing no WearNTear or rigidbody; the flip-frame test uses it.
            /// </summary>
            internal bool MatchesForces(Ship ship)
            {
                return ship != null
                    && Near(ship.m_sailForceFactor, SailFactor)
                    && Near(ship.m_backwardForce, Paddle)
                    && Near(ship.m_stearForce, Stear)
                    && Near(ship.m_stearVelForceFactor, StearVel)
                    && Near(ship.m_sailForceOffset, SailOffset);
            }

            /// <summary>
            /// One-line text for test failure messages; Live prints the same fields read from a
            /// live ship.
            /// </summary>
            internal string Summary()
            {
                return "health " + Health
                    + ", mass " + Mass
                    + ", sail " + SailFactor + "/" + SailOffset
                    + ", paddle " + Paddle
                    + ", steer " + Rudder + "/" + Stear + "/" + StearVel
                    + ", damping " + Forward + "/" + Side + "/" + Angular
                    + ", impact " + Impact;
            }
        }

        /// <summary>
        /// Key in item custom data marking items made by CargoTest, so its counts ignore every
        /// other item.
        /// </summary>
        private const string CargoTag = "zalnenex_cargotest";
        /// <summary>
        /// ZDO key holding the max health that the stored current health is relative to: the
        /// vanilla max while on, and 0 while it is relative to the configured max.
        /// </summary>
        internal static readonly int HealthScaleHash = StringExtensionMethods.GetStableHashCode("zalnenex_vship_health_scale");

        /// <summary>
        /// Prefab names treated as vanilla ships; matching is exact and case-sensitive.
        /// </summary>
        private static readonly HashSet<string> s_names = new HashSet<string>(new[]
        {
            "Raft", "Karve", "VikingShip", "VikingShip_Ashlands",
        }, StringComparer.Ordinal);

        /// <summary>
        /// First snapshot per prefab name, filled by Capture and never replaced.
        /// </summary>
        private static readonly Dictionary<string, ShipSnapshot> s_vanilla =
            new Dictionary<string, ShipSnapshot>(StringComparer.Ordinal);
        private static readonly Dictionary<Ship, ShipState> s_states = new Dictionary<Ship, ShipState>();
        /// <summary>
        /// Maps each container to its cargo state; a null value is a negative cache written by
        /// CargoFor for containers that belong to no managed ship.
        /// </summary>
        private static readonly Dictionary<Container, CargoState> s_cargo = new Dictionary<Container, CargoState>();
        /// <summary>
        /// Private Inventory and Container fields reached by reflection; a null FieldInfo makes
        /// SetInvSize do nothing and makes Loaded and BeforeLoad give up.
        /// </summary>
        private static readonly FieldInfo s_invWidth = AccessTools.Field(typeof(Inventory), "m_width");
        private static readonly FieldInfo s_invHeight = AccessTools.Field(typeof(Inventory), "m_height");
        private static readonly FieldInfo s_lastRevision = AccessTools.Field(typeof(Container), "m_lastRevision");

        /// <summary>
        /// Time.time of the next allowed Sweep.
        /// </summary>
        private static float s_nextSweep;

        internal static int CapturedCount { get { return s_vanilla.Count; } }
        internal static int StateCount { get { return s_states.Count; } }
        internal static int CargoStateCount { get { return s_cargo.Count; } }

        internal static bool IsVanillaShipName(string name)
        {
            return name != null && s_names.Contains(name);
        }

        /// <summary>
        /// Tracked ships answer from their cached state, which also requires a capture; untracked
        /// ships fall back to the name alone, so the two answers can differ for a listed prefab
        /// that has not been captured yet.
        /// </summary>
        internal static bool IsVanillaShip(Ship ship)
        {
            if (ship == null)
            {
                return false;
            }
            ShipState st;
            if (s_states.TryGetValue(ship, out st))
            {
                return st.Vanilla;
            }
            return IsVanillaShipName(VanillaRecipes.PrefabName(ship.gameObject));
        }

        internal static bool LookOnlyVanillaShip(Ship ship)
        {
            return CalvaTec.SeasonsLookOnly.Active && IsVanillaShip(ship);
        }

        /// <summary>
        /// Keeps the first capture for a name and ignores later ones, so whatever was captured
        /// first stays the vanilla baseline.
        /// </summary>
        internal static void Capture(string name, Ship ship)
        {
            if (!s_vanilla.ContainsKey(name))
            {
                s_vanilla[name] = new ShipSnapshot(ship, true);
            }
        }

        /// <summary>
        /// Returns null when nothing was captured under that name.
        /// </summary>
        internal static ShipSnapshot VanillaFor(string name)
        {
            ShipSnapshot v;
            return s_vanilla.TryGetValue(name, out v) ? v : null;
        }

        /// <summary>
        /// Shipyard reflection handles, resolved once by EnsureShipyard; they all stay null when
        /// the manager type is not loaded. ShipyardSetExtension is also used by the tests.
        /// </summary>
        private static bool s_shipyardTried;
        private static Type s_managerType;
        private static MethodInfo s_refreshBase;
        private static MethodInfo s_invalidate;
        private static MethodInfo s_applySaved;
        internal static MethodInfo ShipyardSetExtension;
        /// <summary>
        /// Raised only around RestoreConfigured's calls into the manager and lowered in its finally
        /// block, even when those calls throw.
        /// </summary>
        internal static bool BypassShipyardBlock;
        internal static ShipSnapshot TestVanillaOverride;
        /// <summary>
        /// Counters for successful deck drops and health conversions; CargoTest compares CargoDrops
        /// before and after its run.
        /// </summary>
        internal static int CargoDrops;
        internal static int HealthConversions;

        /// <summary>
        /// Runs the lookup at most once, because the flag is set before the type search, so a
        /// missing type is never searched for again. Methods are matched by name and parameter
        /// count, and a later match with the same name and count replaces an earlier one.
        /// </summary>
        private static void EnsureShipyard()
        {
            if (s_shipyardTried)
            {
                return;
            }
            s_shipyardTried = true;
            s_managerType = AccessTools.TypeByName("BalrondShipyard.ShipExtensionManager");
            if (s_managerType == null)
            {
                return;
            }
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(s_managerType))
            {
                int arity = m.GetParameters().Length;
                if (m.Name == "RefreshConfiguredBaseStats" && arity == 0)
                {
                    s_refreshBase = m;
                }
                else if (m.Name == "InvalidateLocalVisualCache" && arity == 0)
                {
                    s_invalidate = m;
                }
                else if (m.Name == "ApplySavedState" && arity == 0)
                {
                    s_applySaved = m;
                }
                else if (m.Name == "RPC_ShipyardSetExtension" && arity == 2)
                {
                    ShipyardSetExtension = m;
                }
            }
        }

        /// <summary>
        /// Returns the cached state, or builds and caches a new one. For a vanilla ship it pairs
        /// each captured cargo entry with a live container, first by name and then by the same
        /// index. A container already held by a non-null cargo state is skipped, so a repeated name
        /// cannot be claimed twice. Non-vanilla ships are cached too, with no cargo.
        /// </summary>
        internal static ShipState GetState(Ship ship)
        {
            if (ship == null)
            {
                return null;
            }
            ShipState st;
            if (s_states.TryGetValue(ship, out st))
            {
                return st;
            }

            EnsureShipyard();
            st = new ShipState();
            st.Ship = ship;
            st.Name = VanillaRecipes.PrefabName(ship.gameObject);
            ShipSnapshot snap;
            st.Vanilla = IsVanillaShipName(st.Name) && s_vanilla.TryGetValue(st.Name, out snap);
            if (st.Vanilla)
            {
                // Under C#'s definite-assignment rules the earlier out value does not count as set
                // after the short-circuiting &&, so the lookup is repeated to fill snap.
                s_vanilla.TryGetValue(st.Name, out snap);
                st.Snap = snap;
                st.W = ship.GetComponent<WearNTear>();
                st.B = ship.GetComponent<Rigidbody>();
                st.NV = ship.GetComponent<ZNetView>();
                if (s_managerType != null)
                {
                    st.Manager = ship.GetComponent(s_managerType);
                }

                Container[] have = ship.GetComponentsInChildren<Container>(true);
                // Prefab containers give a second size source: FullW and FullH take the larger of
                // the live size and the prefab size for the same container name, so a live
                // container already at a smaller grid still records the prefab's full size.
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(st.Name) : null;
                // With no scene or no prefab this array is empty, and only the live size counts.
                Container[] def = prefab != null ? prefab.GetComponentsInChildren<Container>(true) : new Container[0];
                for (int i = 0; i < snap.Cargo.Count; i++)
                {
                    Container c = null;
                    for (int j = 0; j < have.Length; j++)
                    {
                        if (have[j] != null && have[j].name == snap.Cargo[i].Name)
                        {
                            c = have[j];
                            break;
                        }
                    }
                    // Fallback pairing by position when no name matches; for example, captured
                    // entry 1 with no name match takes have[1].
                    if (c == null && i < have.Length)
                    {
                        c = have[i];
                    }
                    if (c == null || (s_cargo.ContainsKey(c) && s_cargo[c] != null))
                    {
                        continue;
                    }
                    CargoState cs = new CargoState();
                    cs.C = c;
                    cs.Owner = st;
                    cs.W = snap.Cargo[i].Width;
                    cs.H = snap.Cargo[i].Height;
                    cs.FullW = c.m_width;
                    cs.FullH = c.m_height;
                    for (int j = 0; j < def.Length; j++)
                    {
                        if (def[j] != null && def[j].name == c.name)
                        {
                            cs.FullW = Math.Max(cs.FullW, def[j].m_width);
                            cs.FullH = Math.Max(cs.FullH, def[j].m_height);
                            break;
                        }
                    }
                    st.Cargo.Add(cs);
                    s_cargo[c] = cs;
                }
            }

            s_states[ship] = st;
            return st;
        }

        /// <summary>
        /// Removes the ship and its cargo entries, and ignores a null or untracked ship. The next
        /// GetState rebuilds everything, including the Vanilla decision.
        /// </summary>
        internal static void Forget(Ship ship)
        {
            ShipState st;
            if (ship == null || !s_states.TryGetValue(ship, out st))
            {
                return;
            }
            for (int i = 0; i < st.Cargo.Count; i++)
            {
                if (st.Cargo[i].C != null)
                {
                    s_cargo.Remove(st.Cargo[i].C);
                }
            }
            s_states.Remove(ship);
        }

        /// <summary>
        /// Prunes entries whose ship or container has been destroyed, at most once per 60 s of game
        /// time. Destroyed Unity objects compare equal to null but still hash as the same
        /// reference, so they are collected first and removed after the loop, because a dictionary
        /// cannot change while it is being enumerated.
        /// </summary>
        private static void Sweep()
        {
            if (Time.time < s_nextSweep)
            {
                return;
            }
            s_nextSweep = Time.time + 60f;
            List<Ship> deadShips = null;
            foreach (KeyValuePair<Ship, ShipState> kv in s_states)
            {
                if (kv.Key == null)
                {
                    if (deadShips == null)
                    {
                        deadShips = new List<Ship>();
                    }
                    deadShips.Add(kv.Key);
                }
            }
            if (deadShips != null)
            {
                foreach (Ship s in deadShips)
                {
                    s_states.Remove(s);
                }
            }

            List<Container> deadCargo = null;
            foreach (KeyValuePair<Container, CargoState> kv in s_cargo)
            {
                if (kv.Key == null)
                {
                    if (deadCargo == null)
                    {
                        deadCargo = new List<Container>();
                    }
                    deadCargo.Add(kv.Key);
                }
            }
            if (deadCargo != null)
            {
                foreach (Container c in deadCargo)
                {
                    s_cargo.Remove(c);
                }
            }
        }

        /// <summary>
        /// Creates the state ahead of the first Refresh without applying anything.
        /// </summary>
        internal static void Track(Ship ship)
        {
            GetState(ship);
        }

        /// <summary>
        /// Per-call driver. A mode switch goes through EnterVanilla or LeaveVanilla once; while on,
        /// the vanilla stats are then written again on every call, overwriting any other change to
        /// these fields since the last call. The health and cargo pass runs at most once a second
        /// and in both modes, so cargo is kept at the vanilla grid whether or not the look-only
        /// mode is on.
        /// </summary>
        internal static void Refresh(Ship ship)
        {
            Sweep();
            ShipState st = GetState(ship);
            if (st == null || !st.Vanilla)
            {
                return;
            }

            bool look = CalvaTec.SeasonsLookOnly.Active;
            if (look != st.Applied)
            {
                if (look)
                {
                    EnterVanilla(st);
                }
                else
                {
                    LeaveVanilla(st);
                }
                // Recorded after the switch, so if the switch throws, Applied keeps its old value
                // and the switch is tried again on the next call.
                st.Applied = look;
            }

            if (look)
            {
                st.Vanillas.ApplyStats(st.Ship, st.W, st.B);
            }

            if (Time.time >= st.NextSlow)
            {
                st.NextSlow = Time.time + 1f;
                EnsureHealthScale(st, look);
                for (int i = 0; i < st.Cargo.Count; i++)
                {
                    Settle(st.Cargo[i]);
                }
            }
        }

        /// <summary>
        /// Puts the configured stats back by copying them from the scene prefab's Ship onto this
        /// instance. When the shipyard manager is present, it then lets the manager recompute its
        /// base stats and, if both helpers exist, clear its cache and reapply its saved state, so
        /// upgrades installed while vanilla was on are counted. A manager exception is logged once
        /// and swallowed.
        /// </summary>
        internal static void RestoreConfigured(ShipState st)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(st.Name) : null;
            Ship def = prefab != null ? prefab.GetComponent<Ship>() : null;
            if (def != null)
            {
                new ShipSnapshot(def, false).ApplyStats(st.Ship, st.W, st.B);
            }
            if (st.Manager == null || s_refreshBase == null)
            {
                return;
            }
            BypassShipyardBlock = true;
            try
            {
                s_refreshBase.Invoke(st.Manager, null);
                if (s_invalidate != null && s_applySaved != null)
                {
                    s_invalidate.Invoke(st.Manager, null);
                    s_applySaved.Invoke(st.Manager, null);
                }
            }
            catch (Exception err)
            {
                PrireTo.Quiet.Once("Vanilla ships: Shipyard recompute", err);
            }
            finally
            {
                BypassShipyardBlock = false;
            }
        }

        /// <summary>
        /// Configured stats are restored first so ConfiguredMax records the configured max before
        /// vanilla values overwrite it; health is then rescaled from that max onto the vanilla one.
        /// </summary>
        private static void EnterVanilla(ShipState st)
        {
            RestoreConfigured(st);
            st.ConfiguredMax = st.W != null ? st.W.m_health : 0f;
            st.Vanillas.ApplyStats(st.Ship, st.W, st.B);
            EnsureHealthScale(st, true);
        }

        /// <summary>
        /// Restores and records the configured max, which EnsureHealthScale uses as the new max
        /// when converting back.
        /// </summary>
        private static void LeaveVanilla(ShipState st)
        {
            RestoreConfigured(st);
            st.ConfiguredMax = st.W != null ? st.W.m_health : 0f;
            EnsureHealthScale(st, false);
        }

        /// <summary>
        /// Moves the stored current health onto a different max while keeping its fraction. Only
        /// the owner with a valid view and a WearNTear writes; the others retry on the
        /// once-a-second pass and return early once the marker matches. For example, with a
        /// configured max of 1500, 900 stored and a vanilla max of 1000, switching on gives factor
        /// 0.6 and writes 600. Switching off reads marker 1000, gets factor 0.6 again and writes
        /// 900 against the restored 1500.
        /// </summary>
        private static void EnsureHealthScale(ShipState st, bool on)
        {
            ZNetView nv = st.NV;
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || st.W == null)
            {
                return;
            }
            ZDO zdo = nv.GetZDO();
            if (zdo == null)
            {
                return;
            }

            float vmax = st.Vanillas.Health;
            float stored = zdo.GetFloat(HealthScaleHash, 0f);
            float want = on ? vmax : 0f;
            // The marker already names the wanted max, so the stored health is already relative to
            // it.
            if (Mathf.Abs(stored - want) < 0.01f)
            {
                return;
            }

            // Old max: the marker value when one is set, otherwise the configured max recorded on
            // the last switch.
            float scale = stored > 0f ? stored : st.ConfiguredMax;
            float max = on ? vmax : st.W.m_health;
            float health = zdo.GetFloat(ZDOVars.s_health, -1f);
            // With no stored health (-1), or without a positive old and new max, nothing is
            // converted, yet the marker is still written below.
            if (health >= 0f && scale > 0f && max > 0f)
            {
                // Health above the old max counts as full, and the result is at least 1, so a
                // nearly destroyed ship is not written as 0.
                float factor = Mathf.Clamp01(health / scale);
                float converted = Mathf.Max(1f, max * factor);
                zdo.Set(ZDOVars.s_health, converted);
                HealthConversions++;
                UnityEngine.Debug.Log("[ZalneNex] vanilla ships: " + st.Name +
                    " health " + health.ToString("0.#") + "/" + scale.ToString("0.#") +
                    " -> " + converted.ToString("0.#") + "/" + max.ToString("0.#") +
                    " (" + (factor * 100f).ToString("0.#") + "%).");
            }
            // Written after any conversion, so the next call finds the marker matching and returns
            // early.
            zdo.Set(HealthScaleHash, want);
        }

        /// <summary>
        /// Load factor from FentaRix.ShipLoadCore, or 1 when it returns no state; the tests treat 1
        /// as no load effect.
        /// </summary>
        internal static float LoadFactor(Ship ship)
        {
            FentaRix.ShipLoadCore.State s = FentaRix.ShipLoadCore.Evaluate(ship);
            return s != null ? s.Factor : 1f;
        }

        /// <summary>
        /// Looks up a container's cargo state and builds its parent ship's state on a miss; a
        /// container that still has none is cached as null, so later calls skip the parent search.
        /// </summary>
        private static CargoState CargoFor(Container c)
        {
            CargoState cs;
            if (s_cargo.TryGetValue(c, out cs))
            {
                return cs;
            }
            Ship ship = c.GetComponentInParent<Ship>();
            if (ship != null)
            {
                GetState(ship);
                if (s_cargo.TryGetValue(c, out cs))
                {
                    return cs;
                }
            }
            s_cargo[c] = null;
            return null;
        }

        /// <summary>
        /// Only grows FullW and FullH. Before shrinking, the container's own fields still hold the
        /// full size and count; afterwards they hold the vanilla size and are ignored. The
        /// inventory size counts either way, since BeforeLoad may have widened it.
        /// </summary>
        private static void UpdateFull(CargoState cs, Inventory inv)
        {
            if (!cs.Shrunk)
            {
                cs.FullW = Math.Max(cs.FullW, cs.C.m_width);
                cs.FullH = Math.Max(cs.FullH, cs.C.m_height);
            }
            if (inv != null)
            {
                cs.FullW = Math.Max(cs.FullW, inv.GetWidth());
                cs.FullH = Math.Max(cs.FullH, inv.GetHeight());
            }
        }

        /// <summary>
        /// Sets the inventory's private size fields directly; the caller changes the container's
        /// own fields separately.
        /// </summary>
        private static void SetInvSize(Inventory inv, int w, int h)
        {
            if (inv == null)
            {
                return;
            }
            if (s_invWidth != null)
            {
                s_invWidth.SetValue(inv, w);
            }
            if (s_invHeight != null)
            {
                s_invHeight.SetValue(inv, h);
            }
        }

        /// <summary>
        /// True when the container's last loaded revision equals the ZDO's current data revision,
        /// meaning its inventory reflects the latest stored items. The field is unboxed as uint, so
        /// its value must be exactly that type.
        /// </summary>
        private static bool Loaded(Container c, ZNetView nv)
        {
            if (s_lastRevision == null || nv == null || !nv.IsValid() || nv.GetZDO() == null)
            {
                return false;
            }
            return (uint)s_lastRevision.GetValue(c) == nv.GetZDO().DataRevision;
        }

        /// <summary>
        /// Called before a container reloads its items. It returns null and does nothing for an
        /// unmanaged container, a missing view or reflection field, a revision already loaded, or a
        /// container in use. Otherwise it widens the inventory to the full size so saved items in
        /// slots beyond the vanilla grid have room when loaded, and returns the state for
        /// AfterLoad. CargoTest's control check shows that a vanilla-sized grid keeps fewer items.
        /// </summary>
        internal static CargoState BeforeLoad(Container c)
        {
            if (c == null)
            {
                return null;
            }
            CargoState cs = CargoFor(c);
            if (cs == null)
            {
                return null;
            }
            ZNetView nv = cs.Owner.NV;
            Inventory inv = c.GetInventory();
            if (inv == null || nv == null || !nv.IsValid() || nv.GetZDO() == null || s_lastRevision == null)
            {
                return null;
            }
            if ((uint)s_lastRevision.GetValue(c) == nv.GetZDO().DataRevision || c.IsInUse())
            {
                return null;
            }
            UpdateFull(cs, inv);
            if (inv.GetWidth() < cs.FullW || inv.GetHeight() < cs.FullH)
            {
                // Each side only grows, and separately; for example, 6×2 with a full size of 8×3
                // becomes 8×3, and 9×2 becomes 9×3.
                SetInvSize(inv, Math.Max(inv.GetWidth(), cs.FullW), Math.Max(inv.GetHeight(), cs.FullH));
            }
            return cs;
        }

        internal static void AfterLoad(CargoState cs)
        {
            if (cs != null)
            {
                Settle(cs);
            }
        }

        /// <summary>
        /// Shrinks a loaded container to its vanilla grid. It waits while the container is not
        /// loaded or is in use, and the owner first drops items at negative positions or at x ≥ W
        /// or y ≥ H onto the deck. A non-owner, or a failed drop, leaves the grid unshrunk, and
        /// after a failure the Failed flag blocks every later attempt.
        /// </summary>
        internal static void Settle(CargoState cs)
        {
            Container c = cs.C;
            if (c == null || cs.Failed)
            {
                return;
            }
            Inventory inv = c.GetInventory();
            ZNetView nv = cs.Owner.NV;
            if (inv == null || !Loaded(c, nv))
            {
                return;
            }
            if (c.IsInUse())
            {
                return;
            }
            UpdateFull(cs, inv);

            // Collected first because DropOnDeck removes items from the inventory, which would
            // change the collection being iterated here.
            List<ItemDrop.ItemData> outside = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item == null)
                {
                    continue;
                }
                if (item.m_gridPos.x < 0 || item.m_gridPos.y < 0
                    || item.m_gridPos.x >= cs.W || item.m_gridPos.y >= cs.H)
                {
                    outside.Add(item);
                }
            }
            if (outside.Count > 0)
            {
                if (!nv.IsOwner())
                {
                    return;
                }
                if (!DropOnDeck(cs, inv, outside))
                {
                    return;
                }
            }

            // Container and inventory are already at the vanilla size, so only the flag is set.
            if (inv.GetWidth() == cs.W && inv.GetHeight() == cs.H && c.m_width == cs.W && c.m_height == cs.H)
            {
                cs.Shrunk = true;
                return;
            }
            c.m_width = cs.W;
            c.m_height = cs.H;
            SetInvSize(inv, cs.W, cs.H);
            cs.Shrunk = true;
        }

        /// <summary>
        /// Drops each listed stack near the container, removes it from the inventory and gives it
        /// the ship's velocity at that point. Any drop or removal failure sets Failed and returns
        /// false; stacks already handled stay on deck, and stacks not yet reached stay in the hold.
        /// An empty list returns true.
        /// </summary>
        private static bool DropOnDeck(CargoState cs, Inventory inv, List<ItemDrop.ItemData> items)
        {
            // Get Ship and Boat Info
            Ship ship = cs.Owner.Ship;
            Transform t = ship.transform;
            Rigidbody rb = cs.Owner.B;

            Vector3 centre = rb != null ? rb.worldCenterOfMass : t.position;
            // Drop height is the container's height above the centre of mass along the ship's up
            // axis, plus 0.8.
            float lift = Vector3.Dot(cs.C.transform.position - centre, t.up) + 0.8f;
            Vector3 origin = centre + t.up * lift;
            // Handle Drop Location
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                // The stack size is read before dropping so the log reports the count that was
                // moved.
                int stack = item.m_stack;
                // Stacks fan out on a 3×3 grid 0.25 apart, and every ninth stack starts a layer
                // 0.35 higher; for example, i = 10 gives right offset 0, forward offset −0.25 and
                // one layer up.
                Vector3 at = origin + t.right * ((i % 3 - 1) * 0.25f)
                    + t.forward * (((i / 3) % 3 - 1) * 0.25f)
                    + t.up * (0.35f * (i / 9));
                ItemDrop drop;
                try
                {
                    drop = ItemDrop.DropItem(item, stack, at, t.rotation);
                }
                catch (Exception err)
                {
                    PrireTo.Quiet.Once("Vanilla cargo: drop item", err);
                    cs.Failed = true;
                    return false;
                }
                if (drop == null)
                {
                     // Fail
                    cs.Failed = true;
                    return false;
                }
                // The item is removed only after its drop exists, so a failed drop leaves it in
                // the hold.
                if (!inv.RemoveItem(item))
                {
                    // Fail
                    UnityEngine.Debug.LogWarning("[ZalneNex] vanilla cargo: could not take " + item.m_shared.m_name + " out of the hold after dropping it.");
                    cs.Failed = true;
                    return false;
                }
                try
                {
                    Rigidbody r = drop.GetComponent<Rigidbody>();
                    if (r != null && rb != null)
                    {
                        // Matching the deck's point velocity keeps the dropped stack moving with a
                        // sailing ship; a failure here is only logged, and the drop still counts.
                        r.linearVelocity = rb.GetPointVelocity(at);
                    }
                }
                catch (Exception err)
                {
                    PrireTo.Quiet.Once("Vanilla cargo: drop velocity", err);
                }
                CargoDrops++;
                UnityEngine.Debug.Log("[ZalneNex] vanilla cargo dropped " + cs.Owner.Name + " / " +
                    (item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name) +
                    " x" + stack + " from removed slot " + item.m_gridPos.x + "," + item.m_gridPos.y + " onto deck.");
            }
            return true;
        }

        /// <summary>
        /// Reads the fields straight from the live components, using 0 for a missing WearNTear or
        /// rigidbody.
        /// </summary>
        internal static string Live(Ship ship)
        {
            if (ship == null)
            {
                return "null";
            }
            WearNTear w = ship.GetComponent<WearNTear>();
            Rigidbody b = ship.GetComponent<Rigidbody>();
            return "health " + (w != null ? w.m_health : 0f) +
                ", mass " + (b != null ? b.mass : 0f) +
                ", sail " + ship.m_sailForceFactor + "/" + ship.m_sailForceOffset +
                ", paddle " + ship.m_backwardForce +
                ", steer " + ship.m_rudderSpeed + "/" + ship.m_stearForce + "/" + ship.m_stearVelForceFactor;
        }

        /// <summary>
        /// The tolerance scales with b: it is the larger of 0.001 and 0.01 % of |b|. For example, b
        /// = 5 allows 0.001 and b = 3000 allows 0.3. Because only b sets the scale, Near(a, b) and
        /// Near(b, a) can differ.
        /// </summary>
        internal static bool Near(float a, float b)
        {
            return Mathf.Abs(a - b) <= Mathf.Max(0.001f, Mathf.Abs(b) * 0.0001f);
        }

        /// <summary>
        /// Test cleanup: networked objects are removed through ZNetScene, after claiming ownership
        /// when needed, and other objects with a plain Unity Destroy.
        /// </summary>
        private static void DestroyTest(GameObject go)
        {
            if (go == null)
            {
                return;
            }
            ZNetView nv = go.GetComponent<ZNetView>();
            if (ZNetScene.instance != null && nv != null && nv.IsValid())
            {
                if (!nv.IsOwner())
                {
                    nv.ClaimOwnership();
                }
                ZNetScene.instance.Destroy(go);
                return;
            }
            UnityEngine.Object.Destroy(go);
        }

        /// <summary>
        /// Current health from the ZDO: −1 when none is stored and −2 without a valid view; the
        /// tests treat any negative value as nothing to compare.
        /// </summary>
        private static float ZdoHealth(Ship ship)
        {
            ZNetView nv = ship != null ? ship.GetComponent<ZNetView>() : null;
            return nv != null && nv.IsValid() ? nv.GetZDO().GetFloat(ZDOVars.s_health, -1f) : -2f;
        }

        /// <summary>
        /// The WearNTear max health, or 0 without a WearNTear.
        /// </summary>
        private static float MaxHealth(Ship ship)
        {
            WearNTear w = ship != null ? ship.GetComponent<WearNTear>() : null;
            return w != null ? w.m_health : 0f;
        }

        /// <summary>
        /// Invokes the manager's extension RPC handler directly with 0L and "Health"; returns false
        /// when the manager type, its component on this ship, or the handler is missing.
        /// </summary>
        private static bool InstallShipyardHealth(Ship ship)
        {
            EnsureShipyard();
            Component m = s_managerType != null && ship != null ? ship.GetComponent(s_managerType) : null;
            if (m == null || ShipyardSetExtension == null)
            {
                return false;
            }
            ShipyardSetExtension.Invoke(m, new object[] { 0L, "Health" });
            return true;
        }

        /// <summary>
        /// Priority of the first prefix on target declared by patchClass, or int.MinValue when the
        /// method has no patches or none from that class. Harmony runs prefixes with higher
        /// priority first.
        /// </summary>
        private static int PatchPriority(MethodBase target, Type patchClass)
        {
            Patches info = Harmony.GetPatchInfo(target);
            if (info == null)
            {
                return int.MinValue;
            }
            foreach (Patch p in info.Prefixes)
            {
                if (p.PatchMethod != null && p.PatchMethod.DeclaringType == patchClass)
                {
                    return p.priority;
                }
            }
            return int.MinValue;
        }

        /// <summary>
        /// Coroutine test of stat and health switching. It forces the mode off, spawns three Karves
        /// and one Snekke ahead of the player, upgrades k1 and k2 while off and k3 while on, and
        /// damages k2 to 60 %. It then flips on and off, checking stats, health fractions and load
        /// factors at each step. The Snekke is not a listed name and must keep its configured
        /// stats. The finally block clears the override and the forced mode and destroys every
        /// spawned ship, however the coroutine ends.
        /// </summary>
        internal static IEnumerator AutoTest(Action<string> log, Func<string, bool, string, bool> check)
        {
            Player player = Player.m_localPlayer;
            GameObject placed = null;
            GameObject placed2 = null;
            GameObject placed3 = null;
            GameObject placed4 = null;
            if (player == null || ZNetScene.instance == null)
            {
                check("vanillaships setup", false, "no player/ZNetScene");
                yield break;
            }

            try
            {
                if (!CalvaTec.SeasonsLookOnly.ForceForTest(0))
                {
                    check("vanillaships force OFF", false, "server override failed");
                    yield break;
                }
                yield return null;

                GameObject karvePrefab = ZNetScene.instance.GetPrefab("Karve");
                GameObject snekkePrefab = ZNetScene.instance.GetPrefab("Snekke");
                if (karvePrefab == null || snekkePrefab == null)
                {
                    check("vanillaships prefabs", false, "Karve or Snekke missing");
                    yield break;
                }
                // Spawn forward and to the side, so the falling ships cannot land on top of the player.
                Vector3 pos = player.transform.position + player.transform.forward * 15f + Vector3.up * 2f;
                Vector3 side = player.transform.right * 9f;
                placed = UnityEngine.Object.Instantiate<GameObject>(karvePrefab, pos, Quaternion.identity);
                placed2 = UnityEngine.Object.Instantiate<GameObject>(karvePrefab, pos + side, Quaternion.identity);
                placed3 = UnityEngine.Object.Instantiate<GameObject>(karvePrefab, pos - side, Quaternion.identity);
                placed4 = UnityEngine.Object.Instantiate<GameObject>(snekkePrefab, pos + side * 2f, Quaternion.identity);
                Ship k1 = placed.GetComponent<Ship>();
                Ship k2 = placed2.GetComponent<Ship>();
                Ship k3 = placed3.GetComponent<Ship>();
                Ship snekke = placed4.GetComponent<Ship>();

                for (int i = 0; i < 3; i++)
                {
                    yield return new WaitForFixedUpdate();
                }

                ShipSnapshot vanilla = VanillaFor("Karve");
                if (vanilla == null)
                {
                    check("vanillaships capture", false, "no vanilla Karve capture");
                    yield break;
                }

                // Install the Shipyard Health upgrade on k1 and k2.
                float baseMax = MaxHealth(k1);
                bool up1 = InstallShipyardHealth(k1);
                bool up2 = InstallShipyardHealth(k2);
                for (int i = 0; i < 2; i++)
                {
                    yield return new WaitForFixedUpdate();
                }
                float upgradMax = MaxHealth(k2);
                // Precondition: the upgrade must raise the max more than 1 above vanilla, or the
                // later fraction checks could not tell the two maxima apart.
                check("vanillaships Shipyard Health upgrade raises configured max (precondition)",
                    up1 && up2 && upgradMax > vanilla.Health + 1f && Near(MaxHealth(k1), upgradMax),
                    "base " + baseMax + " -> upgraded " + upgradMax + " (k1 " + MaxHealth(k1) + "), vanilla " + vanilla.Health);

                // Deal enough damage so that the percentage preservation becomes necessary
                ZNetView nv2 = k2.GetComponent<ZNetView>();
                // k2 gets 60 % of its upgraded max, while k1 and k3 are set to full, but only when
                // a ZDO health exists.
                nv2.GetZDO().Set(ZDOVars.s_health, upgradMax * 0.6f);
                if (ZdoHealth(k1) >= 0f)
                {
                    k1.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_health, MaxHealth(k1));
                }
                if (ZdoHealth(k3) >= 0f)
                {
                    k3.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_health, MaxHealth(k3));
                }

                // Configured values recorded before switching on, compared again after switching
                // back off.
                ShipSnapshot preConfigured1 = new ShipSnapshot(k1, false);
                ShipSnapshot preConfigured3 = new ShipSnapshot(k3, false);
                ShipSnapshot preConfiguredN = new ShipSnapshot(snekke, false);
                float preLoad1 = LoadFactor(k1);
                float preLoadN = LoadFactor(snekke);

                CalvaTec.SeasonsLookOnly.ForceForTest(1);
                for (int i = 0; i < 3; i++)
                {
                    yield return new WaitForFixedUpdate();
                }

                // Install the Shipyard Health upgrade on k3 while ON.
                InstallShipyardHealth(k3);
                for (int i = 0; i < 3; i++)
                {
                    yield return new WaitForFixedUpdate();
                }

                // Besides exact vanilla stats, the check requires a load factor of 1 on k1 while
                // on.
                check("vanillaships Karve vanilla while ON",
                    vanilla.MatchesStats(k1) && vanilla.MatchesStats(k3) && Near(LoadFactor(k1), 1f),
                    vanilla.Summary() + " | live k1 " + Live(k1) + " | k3 " + Live(k3) +
                    ", load " + LoadFactor(k1));

                float h1 = ZdoHealth(k1);
                float h2 = ZdoHealth(k2);
                float h3 = ZdoHealth(k3);
                check("vanillaships ON: undamaged stays undamaged",
                    (h1 < 0f || Near(h1, MaxHealth(k1))) && (h3 < 0f || Near(h3, MaxHealth(k3))),
                    "k1 zdo health " + h1 + " / max " + MaxHealth(k1) + ", k3 " + h3 + " / " + MaxHealth(k3));
                // After switching on, k2 must hold 60 % of the vanilla max within 0.6 absolute,
                // and its max must equal the vanilla health.
                check("vanillaships ON: damaged keeps its fraction",
                    Mathf.Abs(h2 - vanilla.Health * 0.6f) < 0.6f && Near(MaxHealth(k2), vanilla.Health),
                    "k2 " + h2 + " / " + MaxHealth(k2) + " (want " + (vanilla.Health * 0.6f) + ")");

                check("vanillaships Snekke keeps Shipyard stats while ON",
                    preConfiguredN.MatchesStats(snekke) && Near(LoadFactor(snekke), 1f),
                    preConfiguredN.Summary() + ", off/on load " + preLoadN + "/" + LoadFactor(snekke));

                // Flip back off.
                CalvaTec.SeasonsLookOnly.ForceForTest(0);
                for (int i = 0; i < 3; i++)
                {
                    yield return new WaitForFixedUpdate();
                }

                // The load-factor clause guards against a pass that proves nothing: the upgraded
                // Karve must show a load factor other than 1 while off.
                check("vanillaships OFF restores configured Karve (upgraded before ON)",
                    preConfigured1.MatchesStats(k1) && !Near(preLoad1, 1f),
                    preConfigured1.Summary() + " | live " + Live(k1) + ", load " + preLoad1 + " -> " + LoadFactor(k1));

                h1 = ZdoHealth(k1);
                h2 = ZdoHealth(k2);
                h3 = ZdoHealth(k3);
                check("vanillaships OFF: undamaged stays undamaged",
                    (h1 < 0f || Near(h1, MaxHealth(k1))) && (h3 < 0f || Near(h3, MaxHealth(k3))),
                    "k1 zdo health " + h1 + " / max " + MaxHealth(k1) + ", k3 " + h3 + " / " + MaxHealth(k3));
                check("vanillaships OFF: damaged fraction back on the configured max",
                    Mathf.Abs(h2 - upgradMax * 0.6f) < 0.6f && Near(MaxHealth(k2), upgradMax),
                    "k2 " + h2 + " / " + MaxHealth(k2) + " (want " + (upgradMax * 0.6f) + " / " + upgradMax + ")");
                // k3 was upgraded while on, so its max can reach the upgraded Karve's only through
                // RestoreConfigured's manager recompute.
                check("vanillaships OFF: upgrade installed while ON counts (Shipyard recompute)",
                    Near(MaxHealth(k3), upgradMax) && MaxHealth(k3) > preConfigured3.Health + 1f,
                    "k3 max " + MaxHealth(k3) + " (before ON " + preConfigured3.Health + ", upgraded Karve " + upgradMax + ")");

                // The refresh prefix must outrank ShipLoad's prefix on Ship.CustomFixedUpdate; if
                // ShipLoad's prefix is not found it reports int.MinValue, and the check fails.
                MethodBase refresh = AccessTools.Method(typeof(Ship), "CustomFixedUpdate", new Type[] { typeof(float) });
                int oursPriority = PatchPriority(refresh, typeof(Ship_CustomFixedUpdate_VanillaShips));
                int loadPriority = PatchPriority(refresh, typeof(FentaRix.ShipLoad_Physics));
                check("vanillaships refresh prefix runs before ShipLoad's capture",
                    oursPriority > loadPriority && loadPriority != int.MinValue,
                    "priority ours " + oursPriority + " vs ShipLoad " + loadPriority);

                // Swap the vanilla stats for half-strength ones and flip while ShipLoad is also deciding.
                ShipSnapshot preConfigured = new ShipSnapshot(k1, false);
                float configuredLoad = LoadFactor(k1);

                // Half-strength forces differ from both the real vanilla and the configured
                // values, so an exact match proves which set is live on each side of the flip.
                TestVanillaOverride = new ShipSnapshot(vanilla, 0.5f);
                CalvaTec.SeasonsLookOnly.ForceForTest(1);
                for (int i = 0; i < 4; i++)
                {
                    yield return new WaitForFixedUpdate();
                }

                // Read while still on, before the flip back off.
                bool onExact = TestVanillaOverride.MatchesForces(k1);
                string onLive = Live(k1);

                CalvaTec.SeasonsLookOnly.ForceForTest(0);
                for (int i = 0; i < 4; i++)
                {
                    yield return new WaitForFixedUpdate();
                }

                check("vanillaships flip frame: forces exact after OFF (ShipLoad active)",
                    onExact && preConfigured.MatchesForces(k1) && !Near(configuredLoad, 1f),
                    "ON " + onLive + " | OFF " + Live(k1) + " | configured " + preConfigured.Summary() +
                    ", load factor " + configuredLoad + " (must not be 1 for the test to bite)");
            }
            finally
            {
                TestVanillaOverride = null;
                CalvaTec.SeasonsLookOnly.ForceForTest(-1);
                DestroyTest(placed);
                DestroyTest(placed2);
                DestroyTest(placed3);
                DestroyTest(placed4);
            }
        }

        /// <summary>
        /// Clones the prefab's item data and sets its drop prefab, stack and tag; returns null when
        /// ObjectDB or the prefab is missing.
        /// </summary>
        private static ItemDrop.ItemData TestItem(string prefab, int stack, string tag)
        {
            GameObject p = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (p == null)
            {
                return null;
            }
            ItemDrop.ItemData d = p.GetComponent<ItemDrop>().m_itemData.Clone();
            d.m_dropPrefab = p;
            d.m_stack = stack;
            if (d.m_customData == null)
            {
                d.m_customData = new Dictionary<string, string>();
            }
            d.m_customData[CargoTag] = tag;
            return d;
        }

        /// <summary>
        /// The tag value, or null for a null or untagged item.
        /// </summary>
        private static string TagOf(ItemDrop.ItemData d)
        {
            string v;
            return d != null && d.m_customData != null && d.m_customData.TryGetValue(CargoTag, out v) ? v : null;
        }

        /// <summary>
        /// Coroutine test of cargo shrinking. It widens a fresh Karve's first managed container to
        /// at least one cell past the vanilla grid each way. It then writes an item list with one
        /// stack inside and three outside that grid straight into the ship's ZDO, waits for the
        /// reload and settle, and counts tagged stacks in the hold and as world drops. The finally
        /// block destroys the spawned drops and the ship.
        /// </summary>
        internal static IEnumerator CargoTest(Action<string> log, Func<string, bool, string, bool> check)
        {
            Player player = Player.m_localPlayer;
            GameObject placed = null;
            List<GameObject> spawned = new List<GameObject>();
            if (player == null || ZNetScene.instance == null || ObjectDB.instance == null)
            {
                check("vanillacargo setup", false, "no player/ZNetScene/ObjectDB");
                yield break;
            }

            ShipSnapshot vanilla = VanillaFor("Karve");
            GameObject prefab = ZNetScene.instance.GetPrefab("Karve");
            if (vanilla == null || vanilla.Cargo.Count == 0 || prefab == null)
            {
                check("vanillacargo capture", false, "no captured Karve cargo");
                yield break;
            }

            int vw = vanilla.Cargo[0].Width;
            int vh = vanilla.Cargo[0].Height;
            // A random tag per run keeps items from earlier runs out of the counts.
            string tag = "t" + UnityEngine.Random.Range(100000, 999999);
            try
            {
                placed = UnityEngine.Object.Instantiate<GameObject>(prefab,
                    player.transform.position + player.transform.forward * 12f + Vector3.up * 1.5f, Quaternion.identity);
                Ship ship1 = placed.GetComponent<Ship>();
                ShipState st = GetState(ship1);
                CargoState cs = st != null && st.Cargo.Count > 0 ? st.Cargo[0] : null;
                if (cs == null || cs.C == null || cs.C.GetInventory() == null)
                {
                    check("vanillacargo container", false, "no managed cargo container on the test Karve");
                    yield break;
                }

                Container c = cs.C;
                // At least vanilla + 1 each way, so the slots (vw,0), (0,vh) and (vw,vh) exist.
                int szW = Math.Max(c.m_width, vw + 1);
                int szH = Math.Max(c.m_height, vh + 1);
                c.m_width = szW;
                c.m_height = szH;
                SetInvSize(c.GetInventory(), szW, szH);

                Inventory full = new Inventory("zalnenex cargo test", null, szW, szH);
                ItemDrop.ItemData[] items = new ItemDrop.ItemData[]
                {
                    TestItem("Wood", 7, tag),
                    TestItem("Stone", 5, tag),
                    TestItem("Resin", 3, tag),
                    TestItem("Flint", 2, tag),
                };
                // Only (0,0) is inside the vanilla grid: Wood 7 stays, while Stone 5, Resin 3 and
                // Flint 2, 10 items over 3 stacks, must go on deck.
                Vector2i[] spots = new Vector2i[]
                {
                    new Vector2i(0, 0), new Vector2i(vw, 0), new Vector2i(0, vh), new Vector2i(vw, vh),
                };
                int wanted = 0;
                int wantStacks = 0;
                for (int i = 0; i < items.Length; i++)
                {
                    if (items[i] == null)
                    {
                        check("vanillacargo items", false, "item prefab missing");
                        yield break;
                    }
                    wanted += items[i].m_stack;
                    wantStacks++;
                    if (!full.AddItem(items[i], spots[i]))
                    {
                        check("vanillacargo items", false, "could not place test item at " + spots[i].x + "," + spots[i].y);
                        yield break;
                    }
                }
                ZPackage pkg = new ZPackage();
                full.Save(pkg);
                byte[] bytes = pkg.GetArray();
                // Control: the same bytes loaded into a vanilla-sized inventory, showing the loss
                // that BeforeLoad's widening avoids.
                Inventory control = new Inventory("control", null, vw, vh);
                control.Load(new ZPackage(bytes));
                int cHave = 0;
                foreach (ItemDrop.ItemData item in control.GetAllItems())
                {
                    cHave += item.m_stack;
                }
                check("vanillacargo control: a pre-shrunk grid would lose items", cHave < wanted,
                    "vanilla " + vw + "x" + vh + " grid keeps " + cHave + " of " + wanted);

                st.NV.GetZDO().Set(ZDOVars.s_items, bytes);
                int beforeDrops = CargoDrops;
                // Waits until the container reports Shrunk and Loaded, or until 6 s of real time
                // pass; the extra 1.5 s gives dropped stacks time to appear.
                float deadline = Time.realtimeSinceStartup + 6f;
                while (Time.realtimeSinceStartup < deadline && (!cs.Shrunk || !Loaded(c, st.NV)))
                {
                    yield return null;
                }
                yield return new WaitForSecondsRealtime(1.5f);

                Inventory inv = c.GetInventory();
                int held = 0;
                int heldStacks = 0;
                int outside = 0;
                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                {
                    if (TagOf(item) == tag)
                    {
                        held += item.m_stack;
                        heldStacks++;
                        if (item.m_gridPos.x >= vw || item.m_gridPos.y >= vh)
                        {
                            outside++;
                        }
                    }
                }
                int onDeck = 0;
                int deckStacks = 0;
                float deckSpread = 0f;
                // Drops are found by tag anywhere in the scene and queued for cleanup; the spread
                // is the largest horizontal distance from the ship.
                ItemDrop[] here = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
                for (int i = 0; i < here.Length; i++)
                {
                    if (here[i] != null && TagOf(here[i].m_itemData) == tag)
                    {
                        onDeck += here[i].m_itemData.m_stack;
                        deckStacks++;
                        spawned.Add(here[i].gameObject);
                        deckSpread = Mathf.Max(deckSpread, Utils.DistanceXZ(here[i].transform.position, ship1.transform.position));
                    }
                }

                log("vanillacargo hold " + heldStacks + " stacks / " + held + ", deck " + deckStacks + " stacks / " + onDeck +
                    ", grid " + inv.GetWidth() + "x" + inv.GetHeight() + " (vanilla " + vw + "x" + vh + ", full " + szW + "x" + szH + ")" +
                    ", drops logged " + (CargoDrops - beforeDrops));
                check("vanillacargo shrunk to vanilla only after load",
                    cs.Shrunk && inv.GetWidth() == vw && inv.GetHeight() == vh && c.m_width == vw && c.m_height == vh && outside == 0,
                    "grid " + inv.GetWidth() + "x" + inv.GetHeight() + ", outside items " + outside);
                check("vanillacargo nothing lost (exact)",
                    held + onDeck == wanted && heldStacks + deckStacks == wantStacks,
                    "hold " + held + " + deck " + onDeck + " = " + (held + onDeck) + " of " + wanted + "; stacks " + (heldStacks + deckStacks) + " of " + wantStacks);
                // Expected split from the spots above: one stack of 7 in the hold and three stacks
                // totalling 10 on deck.
                check("vanillacargo exactly the 3 outside stacks went to the deck",
                    heldStacks == 1 && held == 7 && deckStacks == 3 && onDeck == 10,
                    "hold " + heldStacks + "/" + held + ", deck " + deckStacks + "/" + onDeck);
                check("vanillacargo deck items clustered on the ship", deckStacks == 0 || deckSpread < 3f,
                    "farthest " + deckSpread.ToString("0.00") + " m from the ship centre");
            }
            finally
            {
                for (int i = 0; i < spawned.Count; i++)
                {
                    DestroyTest(spawned[i]);
                }
                DestroyTest(placed);
            }
        }
    }
}
