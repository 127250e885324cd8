using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using PrireTo;
using CalvaTec;
using HarmonyLib;
using UnityEngine;

namespace FentaRix
{
    // Ship load and crew, evaluated from live state.
    //
    // A ship is measured by the load in it against the normal and maximum load for its type,
    // and that load decides:
    //   - speed: a small bonus below the normal load, falling linearly between the normal and
    //     maximum load, never below a floor
    //   - damage taken: more load, more damage
    //   - roll damping and how far the sail leans the ship over
    // Oars, ropes and extra crew add speed and steering on top.
    //
    // Speed, steering and lean are changed through five of the game's own numbers, set around
    // Ship.CustomFixedUpdate and put back straight after it.
    internal static class ShipLoadCore
    {
        internal const string SECTION = "ship_load";
        internal static readonly int CarryHash = StringExtensionMethods.GetStableHashCode("zalnenex_carry");
        private static readonly int KeyBag1 = StringExtensionMethods.GetStableHashCode("Inventory"), KeyBag2 = StringExtensionMethods.GetStableHashCode("ResistBlunt");
        private static readonly int KeyCrate1 = StringExtensionMethods.GetStableHashCode("Inventory2"), KeyCrate2 = StringExtensionMethods.GetStableHashCode("ResistSlash");
        private static readonly int KeyAnchor = StringExtensionMethods.GetStableHashCode("Anchor"), KeyOars = StringExtensionMethods.GetStableHashCode("Oars"), KeyRopes = StringExtensionMethods.GetStableHashCode("Ropes");
        private static readonly int KeyArmor = StringExtensionMethods.GetStableHashCode("Armor"), KeyShields = StringExtensionMethods.GetStableHashCode("Health"), KeyTent = StringExtensionMethods.GetStableHashCode("Shelter");

        private static readonly FieldInfo s_players = AccessTools.Field(typeof(Ship), "m_players");

        // The hulls whose balance numbers are known. Anything else is left entirely to the game.
        private static readonly string[] Prefabs = { "Raft", "Karve", "Snekke", "Knarr", "VikingShip", "Holk", "VikingShip_Ashlands", "Trailership" };

        // Default normal load and default maximum load for each prefab, in kilograms.
        private static readonly float[] DefNormal = { 150f, 300f, 450f, 450f, 600f, 750f, 900f, 450f };
        private static readonly float[] DefMax = { 910f, 2560f, 7010f, 4870f, 9320f, 12380f, 15350f, 7010f };

        // Evaluated state for each ship, recomputed every couple of seconds.
        private static readonly ConditionalWeakTable<Ship, State> s_states = new ConditionalWeakTable<Ship, State>();
        private const float HeelCompCap = 9f;
        private static Cfg s_cfg; private static float s_cfgAt = -100f;
        internal static Cfg GetCfg()
        {
            float now = Time.realtimeSinceStartup;
            // The settings are reread at most every five seconds of real time, so edits take
            // effect without a restart and a paused game still refreshes.
            if (s_cfg != null && now - s_cfgAt < 5f) return s_cfg;
            s_cfgAt = now;
            try { s_cfg = ReadCfg(); }
            catch (Exception e) { Quiet.Once("ShipLoad: ShipLoadCore.GetCfg", e); if (s_cfg == null) { s_cfg = new Cfg(); s_cfg.Enabled = false; } }
            return s_cfg;
        }

        internal static Cfg ReadCfg()
        {
            Cfg c = new Cfg();
            c.Enabled = BalanceExtra.Flag(SECTION, "enabled", true);
            c.DeckItems = BalanceExtra.Flag(SECTION, "deck_items", true);
            c.EmptyBonus = N("empty_bonus", 0.05f);
            c.MaxFactor = N("max_factor", 0.40f);
            c.Floor = N("floor", 0.3333f);
            c.ArmorShare = N("armor_share", 0.15f); c.ShieldsShare = N("shields_share", 0.08f); c.TentShare = N("tent_share", 0.08f);
            c.CargoShare = N("cargo_share", 0.05f); c.AnchorShare = N("anchor_share", 0.03f);
            c.OarsRowSpeed = N("oars_row_speed", 0.10f); c.OarsRowSteer = N("oars_row_steer", 0.10f); c.OarsCrewSteer = N("oars_crew_steer", 0.05f);
            c.OarsCrewCap = N("oars_crew_cap", 8f);
            c.CrewRowSpeed = N("crew_row_speed", 0.08f); c.CrewSailSpeed = N("crew_sail_speed", 0.04f); c.CrewSteer = N("crew_steer", 0.04f);
            c.RopesSailSpeed = N("ropes_sail_speed", 0.05f); c.RopesSailSteer = N("ropes_sail_steer", 0.05f);
            c.SpeedPower = N("speed_force_power", 2f); c.SteerPower = N("steer_power", 1f);
            c.DamageAtMax = N("damage_at_max", 0.25f); c.DamageOverload = N("damage_overload", 0.75f); c.DamageCap = N("damage_cap", 2f);
            c.StabAtMax = N("stability_at_max", 0.25f); c.StabOverload = N("stability_overload", 0.25f); c.StabMaxCut = N("stability_max_cut", 0.60f);
            c.HeelAtMax = N("heel_at_max", 0.10f); c.HeelOverload = N("heel_overload", 0.15f); c.HeelMaxRise = N("heel_max_rise", 0.40f);
            // Out-of-range values fall back to their defaults instead of being clamped, so a typo
            // gives the stock behaviour rather than an extreme one.
            if (c.MaxFactor < 0.05f || c.MaxFactor > 1f) c.MaxFactor = 0.40f;
            if (c.Floor < 0.05f || c.Floor > 1f) c.Floor = 0.3333f;
            if (c.OarsCrewCap < 1f) c.OarsCrewCap = 1f;
            if (c.SpeedPower < 0f || c.SpeedPower > 4f) c.SpeedPower = 2f;
            if (c.SteerPower < 0f || c.SteerPower > 4f) c.SteerPower = 1f;
            if (c.DamageCap < 1f) c.DamageCap = 1f;
            if (c.StabMaxCut < 0f || c.StabMaxCut > 0.95f) c.StabMaxCut = 0.6f;
            for (int i = 0; i < Prefabs.Length; i++)
            {
                float nl = N(Prefabs[i] + "_normal", DefNormal[i]);
                float ml = N(Prefabs[i] + "_max", DefMax[i]);
                if (nl < 0f) nl = 0f;
                // The maximum load is kept at least one kilogram above the normal load, so the
                // strain division never meets a zero or negative range.
                if (ml < nl + 1f) ml = nl + 1f;
                c.Limits[Prefabs[i]] = new float[] { nl, ml };
            }
            return c;
        }

        // Crew above the minimum of one, up to the limit on how many count.
        internal static float ExtraCrew(int crew, Cfg c) { return Mathf.Max(Mathf.Min(crew, c.OarsCrewCap) - 1f, 0f); }

        // The speed and steering multipliers for the rowing/sailing/oars/ropes/crew state.
        //
        // Rowing and sailing get separate speed bonuses because they drive separate forces;
        // steering takes the oars bonus while rowing, otherwise the ropes bonus while sailing.
        internal static void Multipliers(float f, bool rowing, bool sailing, bool oars, bool ropes, int crew, Cfg c,
            out float sailMul, out float rowMul, out float steerMul)
        {
            float ec = ExtraCrew(crew, c);
            // Every multiplier starts from the load factor, so the bonuses scale a loaded ship's
            // speed rather than add a fixed amount to it.
            sailMul = f * (sailing && ropes ? 1f + c.RopesSailSpeed : 1f);
            if (sailing) sailMul *= 1f + ec * c.CrewSailSpeed;
            rowMul = f * (rowing && oars ? 1f + c.OarsRowSpeed : 1f);
            if (rowing) rowMul *= 1f + ec * c.CrewRowSpeed;
            steerMul = f;
            // Oars and ropes never both apply to steering: rowing with oars wins, and ropes only
            // count when sailing.
            if (rowing && oars) steerMul *= 1f + c.OarsRowSteer + ec * c.OarsCrewSteer;
            else if (sailing && ropes) steerMul *= 1f + c.RopesSailSteer;
            steerMul *= 1f + ec * c.CrewSteer;
        }

        private static float N(string key, float def) { return BalanceExtra.Num(SECTION, key, def); }

        /// <summary>
        /// Instances are named like "Karve(Clone)", and only the bare prefab name matches the
        /// limits table; null gives an empty key, which matches no hull.
        /// </summary>
        private static string StripClone(string n)
        {
            if (n == null) return "";
            int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
            return (i >= 0 ? n.Substring(0, i) : n).Trim();
        }

        // Speed factor for a load: below the normal load the ship can go up to EmptyBonus faster;
        // above it, it goes linearly slower until MaxFactor at the maximum load, and never below
        // Floor.
        internal static float SpeedFactor(float load, float normal, float max, Cfg c)
        {
            if (load <= normal)
            {
                // With a normal load of zero nothing can be below it, so the factor stays at 1
                // rather than dividing by zero.
                if (normal <= 0f) return 1f;
                // Example with the Karve defaults and a bonus of 0.05: 150 kg of 300 gives 1.025,
                // and an empty ship gives 1.05.
                return 1f + c.EmptyBonus * (1f - Mathf.Max(load, 0f) / normal);
            }
            float range = Mathf.Max(max - normal, 1f);
            float strain = (load - normal) / range;
            // Example for the Karve (300 to 2560 kg) with max factor 0.40: 1430 kg is strain 0.5,
            // giving 0.70; at 2560 kg it is 0.40, and past about 3690 kg the floor of 0.3333
            // holds.
            return Mathf.Max(1f - (1f - c.MaxFactor) * strain, c.Floor);
        }

        // Load on a ship, measured in kilograms from the things that are on it and in it.
        internal sealed class State
        {
            internal float Next;
            internal string Key;
            internal bool Known;
            internal float Normal;
            internal float Max;
            // Everything measured, for the tooltip. All kilograms.
            internal float Load, Strain, Factor;
            internal float CargoKg, CarryKg, UpgradeKg, DeckKg, CartKg, PetKg;
            internal BoxCollider Hull;      // the ship's own deck space
            internal bool HullIsFloat;      // the deck space is the float collider, not a trigger
            internal bool Oars, Ropes;
            internal int Crew;
            // Containers on this ship, found again every half minute rather than every
            // evaluation, because searching the hierarchy for them is the costly part.
            internal List<Container> Containers;
            internal float ContainersNext;
            // The smoothed heel compensation (see Apply).
            internal bool HeelInit;
            internal float HeelScale;
            internal float HeelVel;
            internal float HeelAt;
            // The ship's body, for the roll damping.
            internal Rigidbody Body;
        }

        // Called on every physics frame, so the full measurement runs at most every two seconds
        // and the cached state is returned in between.
        internal static State Evaluate(Ship ship)
        {
            if (ship == null) return null;
            if (ObriRen.ShipsLookOnly.LoadOff) return null;
            Cfg c = GetCfg();
            if (c == null || !c.Enabled) return null;
            State st = s_states.GetOrCreateValue(ship);
            // Between measurements the cached state is returned, or null for an unknown hull, so
            // an unknown hull is looked up once every two seconds at most.
            if (Time.time < st.Next) return st.Known ? st : null;
            // The next time is set before the measurement, so a measurement that throws still
            // waits two seconds before it is tried again.
            st.Next = Time.time + 2f;
            try
            {
                // The key is worked out once per ship and kept, since the instance name does not
                // change.
                if (st.Key == null) st.Key = StripClone(ship.gameObject.name);
                float[] lim;
                // Unknown hulls get null, and every caller then leaves the ship to the game.
                if (!c.Limits.TryGetValue(st.Key, out lim)) { st.Known = false; return null; }
                st.Known = true;
                st.Normal = lim[0]; st.Max = lim[1];

                // Every container on the ship counts as cargo. The containers only change when
                // something is moved, so they are found again from time to time rather than
                // every couple of seconds.
                if (st.Containers == null || Time.time >= st.ContainersNext)
                {
                    // Inactive children are included, so containers that are switched off still
                    // count as cargo.
                    st.Containers = new List<Container>(ship.GetComponentsInChildren<Container>(true));
                    st.ContainersNext = Time.time + 30f;
                }
                float cargo = 0f;
                for (int i = 0; i < st.Containers.Count; i++)
                {
                    Container ct = st.Containers[i];
                    if (ct == null) continue;
                    Inventory inv = ct.GetInventory();
                    if (inv != null) cargo += inv.GetTotalWeight();
                }

                // People are carried load, and what they carry counts too. Other players' weight
                // is taken from the load they publish on their own player data, so nothing has
                // to read anyone else's inventory; the local player's is read directly.
                float carries = 0f;
                int crew = 0;
                // The list of players aboard is the ship's own private field, read by reflection;
                // if it cannot be read, crew and carried weight stay at zero.
                List<Player> onBoard = s_players != null ? s_players.GetValue(ship) as List<Player> : null;
                if (onBoard != null)
                {
                    Player local = Player.m_localPlayer;
                    for (int i = 0; i < onBoard.Count; i++)
                    {
                        Player p = onBoard[i];
                        if (p == null) continue;
                        // Crew is everyone aboard, the local player included, so a lone sailor
                        // counts as 1 and gets no extra-crew bonus.
                        crew++;
                        if (p == local) { Inventory inv = p.GetInventory(); if (inv != null) carries += inv.GetTotalWeight(); }
                        else if (ZDOMan.instance != null)
                        {
                            ZDO zdo = ZDOMan.instance.GetZDO(p.GetZDOID());
                            // A player who has never published counts as carrying nothing.
                            if (zdo != null) carries += zdo.GetFloat(CarryHash, 0f);
                        }
                    }
                }

                // Fitted upgrades, read from the ship's data, each weighing a share of its
                // maximum load; oars and ropes are read the same way.
                float upgrades = 0f;
                bool oars = false, ropes = false;
                ZNetView nv = ship.GetComponent<ZNetView>();
                ZDO data = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                if (data != null)
                {
                    if (data.GetBool(KeyArmor, false)) upgrades += c.ArmorShare;
                    if (data.GetBool(KeyShields, false)) upgrades += c.ShieldsShare;
                    if (data.GetBool(KeyTent, false)) upgrades += c.TentShare;
                    // Either of the two keys fits the same upgrade, and it is counted once even
                    // when both are set.
                    if (data.GetBool(KeyBag1, false) || data.GetBool(KeyBag2, false)) upgrades += c.CargoShare;
                    if (data.GetBool(KeyCrate1, false) || data.GetBool(KeyCrate2, false)) upgrades += c.CargoShare;
                    if (data.GetBool(KeyAnchor, false)) upgrades += c.AnchorShare;
                    oars = data.GetBool(KeyOars, false);
                    ropes = data.GetBool(KeyRopes, false);
                }
                // The shares are fractions of the maximum load: armour at 0.15 on a Karve (2560
                // kg) weighs 384 kg.
                upgrades *= st.Max;

                float deckKg = 0f, cartKg = 0f;
                if (c.DeckItems) ScanDeck(ship, st, out deckKg, out cartKg);
                // Pets settled on the deck weigh what their ZDO says (zalnenex_pet_kg).
                float petKg = IxteVel.PetShips.KgOn(ship);
                st.CargoKg = cargo; st.CarryKg = carries; st.UpgradeKg = upgrades; st.DeckKg = deckKg; st.CartKg = cartKg; st.PetKg = petKg;
                st.Load = cargo + carries + upgrades + deckKg + cartKg + petKg;
                st.Crew = crew;
                st.Oars = oars;
                // Ropes only count on these two hulls; elsewhere the flag is read but has no
                // effect.
                st.Ropes = ropes && (st.Key == "Holk" || st.Key == "VikingShip_Ashlands");
                st.Factor = SpeedFactor(st.Load, st.Normal, st.Max, c);
                // Strain is 0 at or below the normal load, 1 at the maximum, and more when
                // overloaded; the damage, roll and notice all read it.
                st.Strain = Mathf.Max(0f, (st.Load - st.Normal) / Mathf.Max(st.Max - st.Normal, 1f));
            }
            catch (Exception e) { Quiet.Once("ShipLoad: ShipLoadCore.Evaluate", e); }
            return st.Known ? st : null;
        }

        // The ship's own deck space: a trigger box whose name contains "onboard" if there is one,
        // otherwise the largest trigger box by volume, otherwise the float collider.
        private static void FindHull(Ship ship, State st)
        {
            st.Hull = null; st.HullIsFloat = false;
            BoxCollider biggest = null, onboard = null;
            float bestBoard = 0f;
            BoxCollider[] all = ship.GetComponentsInChildren<BoxCollider>(true);
            for (int k = 0; k < all.Length; k++)
            {
                BoxCollider bc = all[k];
                if (bc == null || !bc.isTrigger) continue;
                // The first trigger with "onboard" in its name wins over a larger box; the largest
                // box is only kept as the fallback.
                if (onboard == null && bc.gameObject.name.IndexOf("onboard", StringComparison.OrdinalIgnoreCase) >= 0)
                    onboard = bc;
                Vector3 s = Vector3.Scale(bc.size, bc.transform.lossyScale);
                float bv = Mathf.Abs(s.x * s.y * s.z);
                if (bv > bestBoard) { bestBoard = bv; biggest = bc; }
            }
            st.Hull = onboard != null ? onboard : biggest;

            if (st.Hull == null && ship.m_floatCollider != null) { st.Hull = ship.m_floatCollider; st.HullIsFloat = true; }

            // Log once per hull which deck box was found, so a wrong measurement can be spotted.
            string prefab = Utils.GetPrefabName(ship.gameObject);
            if (st.Hull != null && s_hullLogged.Add(prefab))
                QualityOfLifePlugin.Log.LogInfo("Ship load: " + prefab + " deck box = " + st.Hull.gameObject.name + (onboard != null ? " (onboard trigger)" : st.HullIsFloat ? " (float collider)" : " (largest trigger)") + ", size " + Vector3.Scale(st.Hull.size, st.Hull.transform.lossyScale));
        }

        // Loose items lying on the deck and carts standing on it, measured inside the deck box.
        // Items at or below the water level are not counted. A cart counts its own mass, plus
        // its container's contents unless the cart is part of the ship, whose containers are
        // already counted as cargo.
        private static void ScanDeck(Ship ship, State st, out float deckKg, out float cartKg)
        {
            deckKg = 0f; cartKg = 0f;
            // The deck box is found once and kept; a ship with no box searches again at every
            // scan.
            if (st.Hull == null) FindHull(ship, st);
            BoxCollider bc = st.Hull;
            if (bc == null) return;
            Transform t = bc.transform;
            Vector3 up = t.up;
            Quaternion q = t.rotation;
            Vector3 half = Vector3.Scale(bc.size, t.lossyScale) * 0.5f;
            half = new Vector3(Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z));
            Vector3 center = t.TransformPoint(bc.center);
            // The float collider sits low in the hull, so its box is raised and made taller by 1.5
            // m to take in the deck above it.
            if (st.HullIsFloat) { center += up * 1.5f; half.y += 1.5f; }
            // The box is lowered and grown by 0.2 m so items resting right on the deck floor are
            // still inside it.
            center -= up * 0.2f;
            half.y += 0.2f;

            // Items on the item layer inside the box, each counted once. With no item layer
            // there is nothing to find, so the scan is skipped.
            if (s_itemMask == -1) s_itemMask = LayerMask.GetMask("item");
            if (s_itemMask != 0)
            {
                // At most 512 colliders are returned per scan; any beyond that are not counted.
                int n = Physics.OverlapBoxNonAlloc(center, half, s_hits, q, s_itemMask, QueryTriggerInteraction.Ignore);
                s_seen.Clear();
                for (int k = 0; k < n; k++)
                {
                    Collider col = s_hits[k];
                    // The shared buffer is cleared as it is read, so no collider is held from one
                    // scan to the next.
                    s_hits[k] = null;
                    if (col == null) continue;
                    ItemDrop drop = col.GetComponentInParent<ItemDrop>();
                    // An item with several colliders is hit more than once, so its instance ID is
                    // kept to count it only once.
                    if (drop == null || !s_seen.Add(drop.GetInstanceID())) continue;
                    if (drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                    Vector3 p = drop.transform.position;
                    // Items less than 0.1 m above the water are taken to be floating beside the
                    // ship rather than lying on it.
                    if (p.y < Floating.GetLiquidLevel(p, 1f, LiquidType.All) + 0.1f) continue;
                    deckKg += drop.m_itemData.GetWeight(-1);
                }
            }

            // Carts, counted separately so the tooltip can name them: a scan of the cart
            // instances rather than a second overlap query.
            List<Vagon> carts = s_vagons != null ? s_vagons.GetValue(null) as List<Vagon> : null;
            if (carts != null)
            {
                Quaternion inv = Quaternion.Inverse(q);
                for (int i = 0; i < carts.Count; i++)
                {
                    Vagon v = carts[i];
                    if (v == null) continue;
                    // Each cart's position is turned into the deck box's own frame, so the box
                    // test works whatever the ship's roll and heading.
                    Vector3 local = inv * (v.transform.position - center);
                    if (Mathf.Abs(local.x) > half.x || Mathf.Abs(local.y) > half.y || Mathf.Abs(local.z) > half.z) continue;
                    float total = v.m_baseMass;
                    // A cart that is a child of the ship has its container found by the cargo
                    // search already, so only its own mass is added here.
                    if (v.m_container != null && !v.transform.IsChildOf(ship.transform))
                    {
                        Inventory cInv = v.m_container.GetInventory();
                        if (cInv != null) total += cInv.GetTotalWeight();
                    }
                    cartKg += total;
                }
            }
        }

        private static readonly Collider[] s_hits = new Collider[512];
        private static readonly HashSet<int> s_seen = new HashSet<int>();
        private static int s_itemMask = -1;

        // Instances of the cart, for the scan above.
        private static readonly FieldInfo s_vagons = AccessTools.Field(typeof(Vagon), "m_instances");

        // The hulls whose deck box has been logged, so each lands in the log once.
        private static readonly HashSet<string> s_hullLogged = new HashSet<string>();

        // Damage multiplier for the ship's load: unchanged at or below the normal load, more
        // above it, up to DamageCap.
        internal static float DamageMultiplier(State st, Cfg c)
        {
            float strain = st.Strain;
            // Example with the defaults: strain 0.5 gives 1.125, strain 1 gives 1.25, strain 2
            // gives 2.0, which is the default cap.
            float m = 1f + c.DamageAtMax * Mathf.Min(strain, 1f) + c.DamageOverload * Mathf.Max(strain - 1f, 0f);
            return Mathf.Clamp(m, 1f, c.DamageCap);
        }

        // What the local player is carrying, published on their own player data so that other
        // clients can count it. Only the owner of the player's data publishes, at most once a
        // second, and only when the weight changed by more than a kilogram.
        private static ZDOID s_lastId = ZDOID.None; private static float s_nextCarry, s_lastCarry = -1f;
        internal static void PublishCarry(Ship ship)
        {
            // The one-second wait starts only once the player is aboard a ship, so there is no
            // throttling while ashore.
            if (Time.time < s_nextCarry) return;
            Player p = Player.m_localPlayer;
            if (p == null || ZDOMan.instance == null || !ship.IsPlayerInBoat(p)) return;
            s_nextCarry = Time.time + 1f;
            ZDOID id = p.GetZDOID();
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null || !zdo.IsOwner()) return;
            // A new player object, after a respawn or a new session, publishes at once instead of
            // comparing against the old weight.
            if (id != s_lastId) { s_lastId = id; s_lastCarry = -1f; }
            Inventory inv = p.GetInventory();
            if (inv == null) return;
            float w = inv.GetTotalWeight();
            if (s_lastCarry < 0f || Mathf.Abs(w - s_lastCarry) > 1f)
            {
                zdo.Set(CarryHash, w);
                s_lastCarry = w;
            }
        }

        /// <summary>
        /// Each value is kept twice, as it was and as set, so Restore can tell whether something
        /// else changed it during the step.
        /// </summary>
        internal struct Saved
        {
            internal bool Applied;
            internal float SailForce0, SailForce1, Back0, Back1, SteerVel0, SteerVel1, Steer0, Steer1, SailOff0, SailOff1;
            // Only set when this frame has roll damping to apply.
            internal bool Damp; internal float Cut; internal Vector3 Omega0; internal Rigidbody Body;
        }

        // Set the ship's numbers from its load, before CustomFixedUpdate runs.
        internal static void Apply(Ship ship, ref Saved s)
        {
            s.Applied = false;
            try
            {
                // Only the owner of the ship simulates its physics, so the other clients leave
                // their copy alone.
                if (ship == null || !ship.IsOwner()) return;
                State st = Evaluate(ship);
                if (st == null) return;
                // Evaluate has just called GetCfg, so the cached settings are there to use.
                Cfg c = s_cfg;
                Ship.Speed setting = ship.GetSpeedSetting();
                // Slow and Back use the oars and Half and Full the sail; Stop is neither, so it
                // gets the load factor with no bonuses.
                bool rowing = setting == Ship.Speed.Slow || setting == Ship.Speed.Back;
                bool sailing = setting == Ship.Speed.Half || setting == Ship.Speed.Full;
                float f = st.Factor;
                float sailF, rowF, steerF;
                Multipliers(f, rowing, sailing, st.Oars, st.Ropes, st.Crew, c, out sailF, out rowF, out steerF);

                float strain = st.Strain;
                float stabCut = Mathf.Min(c.StabMaxCut, c.StabAtMax * Mathf.Min(strain, 1f) + c.StabOverload * Mathf.Max(strain - 1f, 0f));
                float heelRise = Mathf.Min(c.HeelMaxRise, c.HeelAtMax * Mathf.Min(strain, 1f) + c.HeelOverload * Mathf.Max(strain - 1f, 0f));
                // The sail force is scaled by this factor, and with it the lean; the sail offset is
                // divided by a smoothed copy of it so that the lean follows the load rather than
                // the speed change. The smoothing restarts after a second without updates.
                float heelFac = Mathf.Pow(Mathf.Max(sailF, 0.01f), c.SpeedPower);
                // After a second without an update the smoothing starts again at the current
                // value, so an old value does not ease in from afar.
                if (!st.HeelInit || Time.time - st.HeelAt > 1f) { st.HeelScale = heelFac; st.HeelVel = 0f; st.HeelInit = true; }
                else st.HeelScale = Mathf.SmoothDamp(st.HeelScale, heelFac, ref st.HeelVel, 1f, 99f, Time.fixedDeltaTime);
                st.HeelAt = Time.time;
                // Example: a sail factor of 0.7 with power 2 gives 0.49, so the offset is made
                // about 2.04 times larger; the cap of 9 stops the lean from blowing up when the
                // force is near zero.
                float pitchMul = Mathf.Min(1f / Mathf.Max(st.HeelScale, 0.0001f), HeelCompCap);

                s.SailForce0 = ship.m_sailForceFactor;
                // The factor is kept at 0.01 or above before the power, so a force is never set to
                // zero or made negative.
                s.SailForce1 = s.SailForce0 * Mathf.Pow(Mathf.Max(sailF, 0.01f), c.SpeedPower);
                s.Back0 = ship.m_backwardForce;
                s.Back1 = s.Back0 * Mathf.Pow(Mathf.Max(rowF, 0.01f), c.SpeedPower);
                s.SteerVel0 = ship.m_stearVelForceFactor;
                s.SteerVel1 = s.SteerVel0 * Mathf.Pow(Mathf.Max(steerF, 0.01f), c.SteerPower);
                s.Steer0 = ship.m_stearForce;
                s.Steer1 = s.Steer0 * Mathf.Pow(Mathf.Max(steerF, 0.01f), c.SteerPower);
                s.SailOff0 = ship.m_sailForceOffset;
                s.SailOff1 = s.SailOff0 * (1f + heelRise) * pitchMul;

                // Roll damping is reduced after the physics step (see LoosenRollPitch); here only
                // the angular velocity before the step is remembered.
                s.Damp = false;
                if (stabCut > 0f)
                {
                    if (st.Body == null) st.Body = ship.GetComponent<Rigidbody>();
                    if (st.Body != null)
                    {
                        s.Body = st.Body; s.Omega0 = st.Body.angularVelocity;
                        s.Cut = stabCut; s.Damp = true;
                    }
                }

                // The changed values are written only after every one has been worked out, so a
                // throw part way through leaves the ship as it was.
                ship.m_sailForceFactor = s.SailForce1;
                ship.m_backwardForce = s.Back1;
                ship.m_stearVelForceFactor = s.SteerVel1;
                ship.m_stearForce = s.Steer1;
                ship.m_sailForceOffset = s.SailOff1;
                s.Applied = true;
            }
            catch (Exception e) { Quiet.Once("ShipLoad: ShipLoadCore.Apply", e); }
        }

        // Restore a value: the scaled value goes back to the original, an unchanged original
        // stays, and anything else is scaled back by the same ratio unless that ratio is undefined.
        private static float Back(float cur, float orig, float scaled)
        {
            // The value is back at the set value, so the original goes back exactly, with no
            // rounding from a division.
            if (cur == scaled) return orig;
            if (cur == orig) return cur;
            // Example: original 10 set to 5 and then 6 during the step gives back 12, keeping the
            // other change.
            return orig != 0f && scaled != 0f ? cur / (scaled / orig) : cur;
        }

        internal static void Restore(Ship ship, ref Saved s)
        {
            if (!s.Applied || ship == null) return;
            // Applied is cleared first so a second Restore, or one after a throw, cannot undo the
            // values twice.
            s.Applied = false;
            try
            {
                ship.m_sailForceFactor = Back(ship.m_sailForceFactor, s.SailForce0, s.SailForce1);
                ship.m_backwardForce = Back(ship.m_backwardForce, s.Back0, s.Back1);
                ship.m_stearVelForceFactor = Back(ship.m_stearVelForceFactor, s.SteerVel0, s.SteerVel1);
                ship.m_stearForce = Back(ship.m_stearForce, s.Steer0, s.Steer1);
                ship.m_sailForceOffset = Back(ship.m_sailForceOffset, s.SailOff0, s.SailOff1);
            }
            catch (Exception e) { Quiet.Once("ShipLoad: ShipLoadCore.Restore", e); }
            // Roll damping is kept apart from the values, so a throw while putting them back still
            // lets it run.
            try
            {
                if (s.Damp) LoosenRollPitch(ship, ref s);
            }
            catch (Exception e) { Quiet.Once("ShipLoad: ShipLoadCore.Restore", e); }
        }

        // When the physics step only damped the angular velocity (slowed it along its own
        // direction), part of what was taken away in the roll and pitch plane is given back,
        // by the fraction Cut.
        private static void LoosenRollPitch(Ship ship, ref Saved s)
        {
            s.Damp = false;
            Rigidbody rb = s.Body;
            if (rb == null) return;
            Vector3 omega0 = s.Omega0;
            float orig = omega0.sqrMagnitude;
            if (orig < 1e-10f) return;
            // The fraction of the original spin that was removed.
            Vector3 cur = rb.angularVelocity;
            Vector3 diff = omega0 - cur;
            float e = Vector3.Dot(diff, omega0) / orig;
            // Only a loss of between 0 and all of the spin counts as damping; a spin that grew or
            // reversed is left alone.
            if (e <= 0f || e > 1f) return;
            // Only when the change lies along the original spin, i.e. it was pure damping.
            Vector3 dir = diff - omega0 * e;
            // Any turn in the spin's direction means other torques acted during the step, and then
            // nothing is given back.
            if (dir.sqrMagnitude > 1e-6f * orig + 1e-10f) return;
            Vector3 up = ship.transform.up;
            // The spin about the ship's own up axis is taken out, so turning the ship stays as
            // damped as the game made it.
            Vector3 roll = omega0 - up * Vector3.Dot(omega0, up);
            rb.angularVelocity = cur + roll * (e * s.Cut);
        }
    }
}
