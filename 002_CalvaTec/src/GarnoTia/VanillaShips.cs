/*
 * Keeps listed vanilla hulls at their captured vanilla stats while ShipsLookOnly.ShipyardOff is
 * set, and restores the upgraded values when it clears. GetState builds a cached ShipState per
 * ship and pairs its containers with the captured cargo layout. Refresh tracks switch changes,
 * reapplies stats on every call, and once per second rescales ZDO health and settles cargo. The
 * cargo code grows a hold before a ZDO load so stored items survive, then moves stacks outside the
 * vanilla grid onto the deck and shrinks the grid. The manager component is found and driven only
 * through reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using PrireTo;
using FentaRix;
using ObriRen;
using HarmonyLib;
using UnityEngine;

namespace GarnoTia
{
    internal static partial class VanillaShips
    {
        /// <summary>
        /// Custom-data key that marks items created by the cargo test.
        /// </summary>
        private const string CargoTag = "zalnenex_cargotest";

        /// <summary>
        /// Only these prefab names are managed; matching is case-sensitive.
        /// </summary>
        private static readonly HashSet<string> s_names = new HashSet<string>(new[] { "Raft", "Karve", "VikingShip", "VikingShip_Ashlands" }, StringComparer.Ordinal);
        /// <summary>
        /// Vanilla snapshot per prefab name. Capture keeps the first one and ignores later calls.
        /// </summary>
        private static readonly Dictionary<string, ShipSnapshot> s_vanilla = new Dictionary<string, ShipSnapshot>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by the Ship component. Sweep removes entries whose Ship has been destroyed.
        /// </summary>
        private static readonly Dictionary<Ship, ShipState> s_states = new Dictionary<Ship, ShipState>();
        /// <summary>
        /// Also holds null values for containers checked and found not to be managed, so they are
        /// not looked up again.
        /// </summary>
        private static readonly Dictionary<Container, CargoState> s_cargo = new Dictionary<Container, CargoState>();
        /// <summary>
        /// Time of the next cleanup pass, which runs at most every 60 s.
        /// </summary>
        private static float s_nextSweep;
        /// <summary>
        /// The reflection lookup runs once per session, even when the manager type is not found.
        /// </summary>
        private static bool s_shipyardTried;
        private static Type s_managerType;
        private static MethodInfo s_refreshBase, s_invalidate, s_applySaved;
        internal static MethodInfo ShipyardSetExtension;
        /// <summary>
        /// Raised only while RestoreConfigured invokes the manager methods.
        /// </summary>
        internal static bool BypassShipyardBlock;
        internal static ShipSnapshot TestVanillaOverride;
        /// <summary>
        /// Counters that the tests read to show how many drops and health conversions happened.
        /// </summary>
        internal static int CargoDrops, HealthConversions;
        /// <summary>
        /// Reflected private fields. SetInvSize resizes an inventory in place, and Loaded compares
        /// revisions.
        /// </summary>
        private static readonly FieldInfo s_invWidth = AccessTools.Field(typeof(Inventory), "m_width");
        private static readonly FieldInfo s_invHeight = AccessTools.Field(typeof(Inventory), "m_height");
        private static readonly FieldInfo s_lastRevision = AccessTools.Field(typeof(Container), "m_lastRevision");

        /// <summary>
        /// ZDO key for the max the stored health is currently scaled to; 0 means the configured
        /// max.
        /// </summary>
        internal static readonly int HealthScaleHash = "zalnenex_vship_health_scale".GetStableHashCode();

        internal static int CapturedCount { get { return s_vanilla.Count; } }
        internal static int StateCount { get { return s_states.Count; } }
        internal static int CargoStateCount { get { return s_cargo.Count; } }
        internal static bool IsVanillaShipName(string name) { return name != null && s_names.Contains(name); }
        /// <summary>
        /// A cached state answers first. Without one, the prefab name alone decides, with no
        /// snapshot needed.
        /// </summary>
        internal static bool IsVanillaShip(Ship ship) { if (ship == null) return false; ShipState st; if (s_states.TryGetValue(ship, out st)) return st.Vanilla; return IsVanillaShipName(VanillaRecipes.PrefabName(ship.gameObject)); }
        internal static bool LookOnlyVanillaShip(Ship ship) { return ShipsLookOnly.ShipyardOff && IsVanillaShip(ship); }

        /// <summary>
        /// cargo is true here, so the container layout is captured for GetState's pairing.
        /// </summary>
        internal static void Capture(string name, Ship ship) { if (!s_vanilla.ContainsKey(name)) s_vanilla[name] = new ShipSnapshot(ship, true); }
        internal static ShipSnapshot VanillaFor(string name) { ShipSnapshot v; return s_vanilla.TryGetValue(name, out v) ? v : null; }

        /// <summary>
        /// Each found method is kept only if it has the expected parameter count. Any of them may
        /// stay null, and callers check each one.
        /// </summary>
        private static void EnsureShipyard()
        {
            if (s_shipyardTried) return; s_shipyardTried = true;
            s_managerType = AccessTools.TypeByName("BalrondShipyard.ShipExtensionManager");
            if (s_managerType == null) return;
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(s_managerType))
            {
                int n = m.GetParameters().Length;
                if (m.Name == "RefreshConfiguredBaseStats" && n == 0) s_refreshBase = m;
                else if (m.Name == "InvalidateLocalVisualCache" && n == 0) s_invalidate = m;
                else if (m.Name == "ApplySavedState" && n == 0) s_applySaved = m;
                else if (m.Name == "RPC_ShipyardSetExtension" && n == 2) ShipyardSetExtension = m;
            }
        }

        /// <summary>
        /// Builds the state once per ship and caches it, including non-vanilla ships, so later
        /// calls are cheap.
        /// </summary>
        internal static ShipState GetState(Ship ship)
        {
            if (ship == null) return null;
            ShipState st;
            if (s_states.TryGetValue(ship, out st)) return st;
            EnsureShipyard();
            st = new ShipState();
            st.Ship = ship;
            st.Name = VanillaRecipes.PrefabName(ship.gameObject);
            ShipSnapshot snap;
            // A listed name without a captured snapshot is treated as non-vanilla and left alone.
            st.Vanilla = IsVanillaShipName(st.Name) && s_vanilla.TryGetValue(st.Name, out snap);
            if (st.Vanilla)
            {
                s_vanilla.TryGetValue(st.Name, out snap);
                st.Snap = snap;
                st.W = ship.GetComponent<WearNTear>();
                st.B = ship.GetComponent<Rigidbody>();
                st.NV = ship.GetComponent<ZNetView>();
                if (s_managerType != null) st.Manager = ship.GetComponent(s_managerType);
                // Pair this ship's containers with the captured layout by name,
                // falling back to the same index when no name matches.
                Container[] cs = ship.GetComponentsInChildren<Container>(true);
                // The prefab's containers give a size floor for FullW/FullH. A live hold whose
                // grid is already small still grows back to at least the prefab size.
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(st.Name) : null;
                Container[] pcs = prefab != null ? prefab.GetComponentsInChildren<Container>(true) : new Container[0];
                for (int i = 0; i < snap.Cargo.Count; i++)
                {
                    Container match = null;
                    for (int j = 0; j < cs.Length; j++) if (cs[j] != null && cs[j].name == snap.Cargo[i].Name) { match = cs[j]; break; }
                    // Falls back to the same index. With two containers and no name match, entry 1
                    // pairs with cs[1].
                    if (match == null && i < cs.Length) match = cs[i];
                    if (match == null) continue;
                    CargoState existing;
                    // A container already managed for another state is skipped. A cached null
                    // entry, meaning not ours, is replaced.
                    if (s_cargo.TryGetValue(match, out existing) && existing != null) continue;
                    CargoState cs2 = new CargoState();
                    cs2.C = match;
                    cs2.Owner = st;
                    cs2.W = snap.Cargo[i].Width;
                    cs2.H = snap.Cargo[i].Height;
                    cs2.FullW = match.m_width;
                    cs2.FullH = match.m_height;
                    for (int j = 0; j < pcs.Length; j++) if (pcs[j] != null && pcs[j].name == match.name) { cs2.FullW = Math.Max(cs2.FullW, pcs[j].m_width); cs2.FullH = Math.Max(cs2.FullH, pcs[j].m_height); break; }
                    st.Cargo.Add(cs2);
                    s_cargo[match] = cs2;
                }
            }
            s_states[ship] = st;
            return st;
        }

        /// <summary>
        /// Drops the ship's state and its container entries, so the next GetState rebuilds both.
        /// </summary>
        internal static void Forget(Ship ship)
        {
            ShipState st;
            if (ship == null || !s_states.TryGetValue(ship, out st)) return;
            foreach (CargoState cs in st.Cargo) if (cs.C != null) s_cargo.Remove(cs.C);
            s_states.Remove(ship);
        }

        /// <summary>
        /// Unity's == treats destroyed objects as null, so dead keys are found this way and removed
        /// by the same reference.
        /// </summary>
        private static void Sweep()
        {
            if (Time.time < s_nextSweep) return; s_nextSweep = Time.time + 60f;
            List<Ship> dead = null;
            // The keys are collected first, because a dictionary cannot be changed while it is
            // enumerated.
            foreach (KeyValuePair<Ship, ShipState> kv in s_states) if (kv.Key == null) { if (dead == null) dead = new List<Ship>(); dead.Add(kv.Key); }
            if (dead != null) foreach (Ship d in dead) s_states.Remove(d);
            List<Container> dead2 = null;
            foreach (KeyValuePair<Container, CargoState> kv in s_cargo) if (kv.Key == null) { if (dead2 == null) dead2 = new List<Container>(); dead2.Add(kv.Key); }
            if (dead2 != null) foreach (Container d in dead2) s_cargo.Remove(d);
        }

        /// <summary>
        /// Creates the cached state ahead of the first Refresh.
        /// </summary>
        internal static void Track(Ship ship)
        {
            GetState(ship);
        }

        // ---------------------------------------------------------------- refresh
        internal static void Refresh(Ship ship)
        {
            // Non-vanilla ships return right after GetState, so only listed and captured hulls are
            // changed.
            Sweep();
            ShipState st = GetState(ship);
            if (st == null || !st.Vanilla) return;
            bool look = ShipsLookOnly.ShipyardOff;
            // Enter and leave run only on an actual change of the switch, tracked per ship in
            // Applied.
            if (look != st.Applied)
            {
                if (look) EnterVanilla(st); else LeaveVanilla(st);
                st.Applied = look;
            }
            // Rewritten on every call while ON, so any code that writes these fields in between is
            // overruled.
            if (look) st.Vanillas.ApplyStats(st.Ship, st.W, st.B);
            // Health rescaling and cargo settling run at most once per second per ship.
            if (Time.time >= st.NextSlow)
            {
                st.NextSlow = Time.time + 1f;
                EnsureHealthScale(st, look);
                for (int i = 0; i < st.Cargo.Count; i++) Settle(st.Cargo[i]);
            }
        }

        /// <summary>
        /// Prefab stats are applied first, then the manager recomputes its upgrades on top. The
        /// result is the configured state whether the ship is entering or leaving vanilla.
        /// </summary>
        internal static void RestoreConfigured(ShipState st)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(st.Name) : null;
            Ship prefabShip = prefab != null ? prefab.GetComponent<Ship>() : null;
            // A fresh snapshot without cargo, applied through the same path as the vanilla stats.
            if (prefabShip != null) new ShipSnapshot(prefabShip, false).ApplyStats(st.Ship, st.W, st.B);
            if (st.Manager == null || s_refreshBase == null) return;
            // An exception in any invoke is reported once, and the flag is still cleared in
            // finally.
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
            catch (Exception e) { Quiet.Once("Vanilla ships: Shipyard recompute", e); }
            finally { BypassShipyardBlock = false; }
        }

        /// <summary>
        /// Restore runs first so ConfiguredMax holds the upgraded max, not a vanilla value left
        /// over from earlier. Only then are vanilla stats applied and health rescaled.
        /// </summary>
        private static void EnterVanilla(ShipState st)
        {
            RestoreConfigured(st);
            st.ConfiguredMax = st.W != null ? st.W.m_health : 0f;
            st.Vanillas.ApplyStats(st.Ship, st.W, st.B);
            EnsureHealthScale(st, true);
        }

        /// <summary>
        /// Restoring sets the upgraded max again. That max, including upgrades made while ON,
        /// becomes the target for scaling health back.
        /// </summary>
        private static void LeaveVanilla(ShipState st)
        {
            RestoreConfigured(st);
            st.ConfiguredMax = st.W != null ? st.W.m_health : 0f;
            EnsureHealthScale(st, false);
        }

        // The ZDO health is Shipyard-scale while we read a vanilla max. Converting
        // the fraction keeps the damage: same percentage, bigger number the day the
        // switch goes back on, and vice versa. ~1 Hz only, owner-written.
        private static void EnsureHealthScale(ShipState st, bool on)
        {
            // Only the owner writes, and only with a WearNTear, because newMax may come from it.
            ZNetView nv = st.NV;
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || st.W == null) return;
            ZDO zdo = nv.GetZDO(); if (zdo == null) return;
            float target = st.Vanillas.Health;
            // A marker of 0 means health is on the configured scale. A positive marker is the
            // vanilla max it was scaled to.
            float scale = zdo.GetFloat(HealthScaleHash, 0f);
            float want = on ? target : 0f;
            if (Mathf.Abs(scale - want) < 0.01f) return;
            // Example entering: marker 0, so oldMax is the configured 1000. With vanilla 500 and a
            // stored 600, f is 0.6 and 300 is written. Leaving, oldMax is 500 and 300 becomes 600.
            float oldMax = scale > 0f ? scale : st.ConfiguredMax;
            float newMax = on ? target : st.W.m_health;
            // -1 means health was never written, which means undamaged. Nothing is converted, but
            // the marker is still updated.
            float h = zdo.GetFloat(ZDOVars.s_health, -1f);
            if (h >= 0f && oldMax > 0f && newMax > 0f)
            {
                float f = Mathf.Clamp01(h / oldMax);
                // Stays at least 1, so a damaged hull never becomes 0 through rescaling.
                float nh = Mathf.Max(1f, newMax * f);
                zdo.Set(ZDOVars.s_health, nh);
                HealthConversions++;
                Debug.Log("[ZalneNex] vanilla ships: " + st.Name + " health " + h.ToString("0.#") + "/" + oldMax.ToString("0.#") + " -> " + nh.ToString("0.#") + "/" + newMax.ToString("0.#") + " (" + (f * 100f).ToString("0.#") + "%).");
            }
            // Writing the marker makes repeated calls do nothing until the switch changes.
            zdo.Set(HealthScaleHash, want);
        }

        /// <summary>
        /// Returns 1 when the load code gives no state.
        /// </summary>
        internal static float LoadFactor(Ship ship)
        {
            ShipLoadCore.State s = ShipLoadCore.Evaluate(ship);
            return s != null ? s.Factor : 1f;
        }

        // ------------------------------------------------------------- cargo grid
        private static CargoState CargoFor(Container c)
        {
            // Unknown containers under a Ship build that ship's state first and are then looked up
            // again.
            CargoState cs;
            if (s_cargo.TryGetValue(c, out cs)) return cs;
            Ship ship = c.GetComponentInParent<Ship>();
            if (ship != null) { GetState(ship); if (s_cargo.TryGetValue(c, out cs)) return cs; }
            // Caches "not ours", so CargoFor skips the parent search next time.
            s_cargo[c] = null; // not ours
            return null;
        }

        /// <summary>
        /// Before the shrink, the container's own size may raise the full grid. The inventory's
        /// size always may.
        /// </summary>
        private static void UpdateFull(CargoState cs, Inventory inv)
        {
            if (!cs.Shrunk) { cs.FullW = Math.Max(cs.FullW, cs.C.m_width); cs.FullH = Math.Max(cs.FullH, cs.C.m_height); }
            if (inv != null) { cs.FullW = Math.Max(cs.FullW, inv.GetWidth()); cs.FullH = Math.Max(cs.FullH, inv.GetHeight()); }
        }

        /// <summary>
        /// Sets the private size fields in place, so items keep their grid positions.
        /// </summary>
        private static void SetInvSize(Inventory inv, int w, int h)
        {
            if (inv == null) return;
            if (s_invWidth != null) s_invWidth.SetValue(inv, w);
            if (s_invHeight != null) s_invHeight.SetValue(inv, h);
        }

        /// <summary>
        /// True when the container has loaded the ZDO's current data revision.
        /// </summary>
        private static bool Loaded(Container c, ZNetView nv)
        {
            if (s_lastRevision == null || nv == null || !nv.IsValid() || nv.GetZDO() == null) return false;
            return (uint)s_lastRevision.GetValue(c) == nv.GetZDO().DataRevision;
        }

        /// <summary>
        /// Runs before a load of new data. It grows the hold to its full size so stacks outside the
        /// vanilla grid survive, and returns the state for AfterLoad. It returns null to skip when
        /// the data is already loaded or the container is open.
        /// </summary>
        internal static CargoState BeforeLoad(Container c)
        {
            if (c == null) return null;
            CargoState cs = CargoFor(c);
            if (cs == null) return null;
            ZNetView nv = cs.Owner.NV;
            Inventory inv = c.GetInventory();
            if (inv == null || nv == null || !nv.IsValid() || nv.GetZDO() == null || s_lastRevision == null) return null;
            if ((uint)s_lastRevision.GetValue(c) == nv.GetZDO().DataRevision || c.IsInUse()) return null;
            UpdateFull(cs, inv);
            // Only grows, never shrinks. Example: a 6x3 hold with full 8x4 becomes 8x4.
            if (inv.GetWidth() < cs.FullW || inv.GetHeight() < cs.FullH) SetInvSize(inv, Math.Max(inv.GetWidth(), cs.FullW), Math.Max(inv.GetHeight(), cs.FullH));
            return cs;
        }

        /// <summary>
        /// Settles right after a load instead of waiting for the next one-second pass.
        /// </summary>
        internal static void AfterLoad(CargoState cs)
        {
            if (cs != null) Settle(cs);
        }

        /// <summary>
        /// Moves any stack outside the W x H grid onto the deck, then cuts the grid to W x H. If
        /// the data is not yet loaded or the container is open, it does nothing and Refresh
        /// retries.
        /// </summary>
        internal static void Settle(CargoState cs)
        {
            Container c = cs.C;
            // A failed drop stops settling for this container for the rest of the session, and the
            // grid stays large.
            if (c == null || cs.Failed) return;
            Inventory inv = c.GetInventory();
            ZNetView nv = cs.Owner.NV;
            if (inv == null || !Loaded(c, nv)) return;
            if (c.IsInUse()) return;
            UpdateFull(cs, inv);
            List<ItemDrop.ItemData> outside = new List<ItemDrop.ItemData>();
            // Negative positions count as outside as well.
            foreach (ItemDrop.ItemData d in inv.GetAllItems())
                if (d != null && (d.m_gridPos.x < 0 || d.m_gridPos.y < 0 || d.m_gridPos.x >= cs.W || d.m_gridPos.y >= cs.H)) outside.Add(d);
            if (outside.Count > 0)
            {
                if (!nv.IsOwner()) return; // retry next tick, the owner spawns the drops
                if (!DropOnDeck(cs, inv, outside)) return; // drop failed: nothing shrunk
            }
            // When the grid already has the vanilla size, only the flag is set.
            if (inv.GetWidth() == cs.W && inv.GetHeight() == cs.H && c.m_width == cs.W && c.m_height == cs.H) { cs.Shrunk = true; return; }
            c.m_width = cs.W;
            c.m_height = cs.H;
            SetInvSize(inv, cs.W, cs.H);
            cs.Shrunk = true;
        }

        /// <summary>
        /// Drops each stack above the deck and takes it out of the hold. It stops at the first
        /// failure with Failed set, so stacks already dropped stay dropped and the rest stay in the
        /// hold.
        /// </summary>
        private static bool DropOnDeck(CargoState cs, Inventory inv, List<ItemDrop.ItemData> items)
        {
            Ship ship = cs.Owner.Ship;
            Transform t = ship.transform;
            Rigidbody rb = cs.Owner.B;
            Vector3 origin = rb != null ? rb.worldCenterOfMass : t.position;
            // Height along the ship's up axis from the centre of mass to the container, plus 0.8
            // m.
            float lift = Vector3.Dot(cs.C.transform.position - origin, t.up) + 0.8f;
            Vector3 m = origin + t.up * lift;
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData d = items[i];
                int n = d.m_stack;
                // A 3x3 grid with 0.25 m spacing, then layers 0.35 m up. i=4 lands at the centre;
                // i=10 lands 0.25 m back, one layer up.
                Vector3 pos = m + t.right * ((i % 3 - 1) * 0.25f) + t.forward * ((i / 3 % 3 - 1) * 0.25f) + t.up * (0.35f * (i / 9));
                ItemDrop drop;
                try { drop = ItemDrop.DropItem(d, n, pos, t.rotation); }
                catch (Exception e) { Quiet.Once("Vanilla cargo: drop item", e); cs.Failed = true; return false; }
                if (drop == null) { cs.Failed = true; return false; }
                // DropItem does not remove from the source inventory.
                if (!inv.RemoveItem(d)) { Debug.LogWarning("[ZalneNex] vanilla cargo: could not take " + d.m_shared.m_name + " out of the hold after dropping it."); cs.Failed = true; return false; }
                try
                {
                    Rigidbody prb = drop.GetComponent<Rigidbody>();
                    // The drop takes the hull's velocity at its spawn point, so it does not slide
                    // off a moving ship.
                    if (prb != null && rb != null) prb.linearVelocity = rb.GetPointVelocity(pos);
                }
                catch (Exception e) { Quiet.Once("Vanilla cargo: drop velocity", e); }
                CargoDrops++;
                Debug.Log("[ZalneNex] vanilla cargo dropped " + cs.Owner.Name + " / " + (d.m_dropPrefab != null ? d.m_dropPrefab.name : d.m_shared.m_name) + " x" + n + " from removed slot " + d.m_gridPos.x + "," + d.m_gridPos.y + " onto deck.");
            }
            return true;
        }

        /// <summary>
        /// Text of the live values compared by MatchesForces and MatchesStats, for check messages.
        /// </summary>
        internal static string Live(Ship ship)
        {
            if (ship == null) return "null";
            WearNTear w = ship.GetComponent<WearNTear>();
            Rigidbody b = ship.GetComponent<Rigidbody>();
            return "health " + (w != null ? w.m_health : 0f) + ", mass " + (b != null ? b.mass : 0f) + ", sail " + ship.m_sailForceFactor + "/" + ship.m_sailForceOffset +
                   ", paddle " + ship.m_backwardForce + ", steer " + ship.m_rudderSpeed + "/" + ship.m_stearForce + "/" + ship.m_stearVelForceFactor;
        }

        /// <summary>
        /// Absolute tolerance 0.001 or relative 0.01 %, whichever is larger. For b=1000 the allowed
        /// gap is 0.1; for b=5 it is 0.001.
        /// </summary>
        internal static bool Near(float a, float b) { return Mathf.Abs(a - b) <= Mathf.Max(0.001f, Mathf.Abs(b) * 0.0001f); }
    }
}
