/*
 * Adds storm, wave-direction and collision damage to ships, drift and roll changes to empty ships,
 * and extra serpent spawns, all driven by one config that OceanCore.GetCfg reloads at most every
 * five seconds. Harmony patches on Ship.Awake, UpdateWaterForce and CustomFixedUpdate call the
 * OceanCore helpers, and a SpawnSystem.Awake patch adds serpent entries. UpdateWaterForce's prefix
 * scales m_waterImpactDamage, and its finalizer puts it back and hurts an empty ship directly when
 * a slam happened. CustomFixedUpdate's prefixes snapshot values that their postfix or finalizer
 * compare against after the original runs. Each ship gets an OceanShipImpact component, which
 * turns hull collisions into blunt damage through OceanCore.OnCollision.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using PrireTo;
using CalvaTec;
using FentaRix;

namespace WelvoTec
{
    internal static class OceanCore
    {
        internal const string SECTION = "ocean";
        /// <summary>
        /// Comma-separated environment names; GetCfg splits the configured list on commas, trims
        /// each entry and drops empty ones.
        /// </summary>
        internal const string DefaultStormEnvs = "Rain,ThunderStorm,ThunderStorm Fall,Rain Winter,ThunderStorm Winter,Rain Sea,ThunderStorm Sea,ThunderStorm Fall Sea,Rain Winter Sea,ThunderStorm Winter Sea,Ashlands_SeaStorm";
        /// <summary>
        /// A contact normal with |y| at or above this counts as flat ground, which OnCollision
        /// ignores.
        /// </summary>
        private const float GroundFlatNormalY = 0.7f;

        private static readonly int KeyAnchorDown = StringExtensionMethods.GetStableHashCode("enabledAnchor");
        /// <summary>
        /// Parallel to MassDefaults by index; GetCfg reads one "&lt;prefab&gt;_mass" key per entry
        /// and keeps it only if it is positive.
        /// </summary>
        private static readonly string[] MassPrefabs = new string[] { "Raft", "Karve", "Snekke", "Knarr", "VikingShip", "Holk", "VikingShip_Ashlands", "Trailership" };
        private static readonly float[] MassDefaults = new float[] { 1000f, 1000f, 1100f, 1100f, 2000f, 3000f, 3000f, 1000f };

        /// <summary>
        /// Last good config, shared by every caller until the five-second refresh replaces it.
        /// </summary>
        private static OceanCfg s_cfg;
        private static float s_cfgAt = -100f;
        /// <summary>
        /// First-seen rigidbody mass for each ship; the weak table lets an entry go away when its
        /// Ship is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Ship, MassBox> s_watched = new ConditionalWeakTable<Ship, MassBox>();
        /// <summary>
        /// -2 means the layer has not been looked up yet; -1 after lookup means no "terrain" layer
        /// exists.
        /// </summary>
        private static int s_terrainLayer = -2;

        internal sealed class MassBox
        {
            internal float Mass;
        }

        /// <summary>
        /// Returns the cached config for five seconds of real time; otherwise it rebuilds it, then
        /// resets out-of-range values to defaults. The timestamp is set before the try, so a failed
        /// load is also not retried for five seconds. On failure the previous config stays in
        /// place, and if there was none a disabled config with no serpent environments is used.
        /// </summary>
        internal static OceanCfg GetCfg()
        {
            float now = Time.realtimeSinceStartup;
            if (s_cfg != null && now - s_cfgAt < 5f) return s_cfg;
            s_cfgAt = now;

            try
            {
                OceanCfg c = new OceanCfg();
                c.Enabled = F("enabled", true);

                c.StormSlams = F("storm_slams", true);
                c.StormStart = N("storm_wind_start", 0.6f);
                c.StormFull = N("storm_wind_full", 1.0f);
                c.SlamExtra = N("storm_slam_extra", 1f);
                c.CombinedCap = N("combined_cap", 2.5f);
                c.WaveDir = F("wave_direction", true);
                c.WaveFront = N("wave_front", 0.75f);
                c.WaveSide = N("wave_side", 1.25f);
                c.WaveBack = N("wave_back", 0.5f);
                c.WaveSideRoll = N("wave_side_roll", 0.2f);
                c.WaveBackCalm = N("wave_back_calm", 0.1f);
                c.WaveDirWind = N("wave_dir_wind", 0.3f);
                c.UnmannedSlams = F("unmanned_slams", true);
                c.DeepDepth = N("deep_depth", 10f);
                c.UnmannedSailShare = N("unmanned_sail_share", 0f);
                c.Drift = F("storm_drift", true);
                c.DriftMax = N("drift_max", 0.4f);
                c.DriftSpeed = N("drift_speed", 1.5f);

                c.Impact = F("impact", true);
                c.ImpactBase = N("impact_base", 15f);
                c.ImpactRefSpeed = N("impact_ref_speed", 3f);
                c.ImpactRefMass = N("impact_ref_mass", 1000f);
                c.ImpactMinSpeed = N("impact_min_speed", 1f);
                c.ImpactCap = N("impact_cap", 400f);
                c.ImpactInterval = N("impact_interval", 2f);
                c.ImpactBow = N("impact_bow", 1.25f);
                c.ImpactSide = N("impact_side", 0.75f);
                c.ImpactStern = N("impact_stern", 1f);
                for (int i = 0; i < MassPrefabs.Length; i++)
                {
                    float m = N(MassPrefabs[i] + "_mass", MassDefaults[i]);
                    if (m > 0f) c.Masses[MassPrefabs[i]] = m;
                }

                c.Serpents = F("serpents", true);
                c.SerpentMinDepth = N("serpent_min_depth", 20f);
                c.SerpentInterval = N("serpent_interval", 600f);
                c.SerpentChance = N("serpent_chance", 15f);
                c.SerpentMax = N("serpent_max", 1f);
                c.SerpentMaxLevel = N("serpent_max_level", 2f);
                c.SerpentStarDistance = N("serpent_star_distance", 3000f);
                string envs = BalanceExtra.StrList(SECTION, "serpent_storm_envs", DefaultStormEnvs);
                List<string> list = new List<string>();
                foreach (string part in envs.Split(','))
                {
                    string name = part.Trim();
                    if (name.Length > 0) list.Add(name);
                }
                c.SerpentEnvs = list.ToArray();

                c.NightCold = F("night_cold", true);
                c.NightColdWind = N("night_cold_wind", 0.4f);

                if (c.StormStart < 0f || c.StormStart > 0.95f) c.StormStart = 0.6f;
                // Keeps at least 0.05 between start and full so Storm never divides by zero; e.g.
                // start 0.9 and full 0.92 become full = 1.
                if (c.StormFull < c.StormStart + 0.05f) c.StormFull = Mathf.Max(1f, c.StormStart + 0.05f);
                if (c.SlamExtra < 0f || c.SlamExtra > 5f) c.SlamExtra = 1f;
                if (c.CombinedCap < 1f) c.CombinedCap = 1f;
                if (c.WaveFront < 0f || c.WaveFront > 3f) c.WaveFront = 0.75f;
                if (c.WaveSide < 0f || c.WaveSide > 3f) c.WaveSide = 1.25f;
                if (c.WaveBack < 0f || c.WaveBack > 3f) c.WaveBack = 0.5f;
                if (c.WaveSideRoll < 0f || c.WaveSideRoll > 0.6f) c.WaveSideRoll = 0.2f;
                if (c.WaveBackCalm < 0f || c.WaveBackCalm > 0.5f) c.WaveBackCalm = 0.1f;
                if (c.WaveDirWind < 0.05f) c.WaveDirWind = 0.3f;
                if (c.DeepDepth < 0f) c.DeepDepth = 10f;
                if (c.UnmannedSailShare < 0f || c.UnmannedSailShare > 1f) c.UnmannedSailShare = 0f;
                if (c.DriftMax < 0.1f || c.DriftMax > 0.9f) c.DriftMax = 0.4f;
                if (c.DriftSpeed < 0f || c.DriftSpeed > 6f) c.DriftSpeed = 1.5f;

                if (c.ImpactBase < 0f) c.ImpactBase = 15f;
                if (c.ImpactRefSpeed < 0.5f) c.ImpactRefSpeed = 3f;
                if (c.ImpactRefMass < 1f) c.ImpactRefMass = 1000f;
                if (c.ImpactMinSpeed < 0f) c.ImpactMinSpeed = 1f;
                if (c.ImpactCap < 0f) c.ImpactCap = 400f;
                if (c.ImpactInterval < 0.1f) c.ImpactInterval = 2f;
                if (c.ImpactBow < 0f || c.ImpactBow > 4f) c.ImpactBow = 1.25f;
                if (c.ImpactSide < 0f || c.ImpactSide > 4f) c.ImpactSide = 0.75f;
                if (c.ImpactStern < 0f || c.ImpactStern > 4f) c.ImpactStern = 1f;

                if (c.SerpentInterval < 10f) c.SerpentInterval = 600f;
                if (c.SerpentChance < 0f || c.SerpentChance > 100f) c.SerpentChance = 15f;
                if (c.SerpentMax < 1f) c.SerpentMax = 1f;
                if (c.SerpentMaxLevel < 1f) c.SerpentMaxLevel = 2f;

                s_cfg = c;
            }
            catch (Exception ex)
            {
                Quiet.Once("OceanStorm: OceanCore.GetCfg", ex);
                if (s_cfg == null)
                {
                    s_cfg = new OceanCfg();
                    s_cfg.Enabled = false;
                    s_cfg.SerpentEnvs = new string[0];
                }
            }
            return s_cfg;
        }

        /// <summary>
        /// Both helpers pass SECTION with the key and default; range checks happen afterwards in
        /// GetCfg.
        /// </summary>
        private static float N(string key, float def) { return BalanceExtra.Num(SECTION, key, def); }
        private static bool F(string key, bool def) { return BalanceExtra.Flag(SECTION, key, def); }

        // 0 below the start wind, 1 at full wind.
        internal static float Storm(OceanCfg c)
        {
            if (ObriRen.ShipsLookOnly.StormsOff) return 0f;

            try
            {
                EnvMan e = EnvMan.instance;
                if (e == null) return 0f;
                float w = e.GetWindIntensity();
                // Linear between the two wind levels; e.g. start 0.6, full 1.0 and wind 0.8 give
                // 0.5. Any exception also yields 0.
                return Mathf.Clamp01((w - c.StormStart) / (c.StormFull - c.StormStart));
            }
            catch (Exception ex) { Quiet.Once("OceanStorm: OceanCore.Storm", ex); return 0f; }
        }

        /// <summary>
        /// Full sail gives 1 and half gives 0.5; every other speed setting, including reverse and
        /// stopped, gives 0.
        /// </summary>
        internal static float SailShare(Ship ship)
        {
            Ship.Speed s = ship.GetSpeedSetting();
            if (s == Ship.Speed.Full) return 1f;
            if (s == Ship.Speed.Half) return 0.5f;
            return 0f;
        }

        internal static float LoadMultiplier(Ship ship)
        {
            try
            {
                ShipLoadCore.State st = ShipLoadCore.Evaluate(ship);
                // Returns 1 when there is no state or no strain; otherwise the result is never
                // below 1, so it can only raise damage.
                if (st == null || st.Strain <= 0f) return 1f;
                return Mathf.Max(1f, ShipLoadCore.DamageMultiplier(st, ShipLoadCore.GetCfg()));
            }
            catch (Exception ex) { Quiet.Once("OceanStorm: OceanCore.LoadMultiplier", ex); return 1f; }
        }

        /// <summary>
        /// Values at or below 1 pass through uncapped. Larger values are limited so that m times
        /// the load factor stays within cap, and never below 1; e.g. m 2, load 1.5, cap 2.5 gives
        /// limit 1.667 and a result of 1.667.
        /// </summary>
        internal static float CappedMultiplier(float m, float load, float cap)
        {
            if (m <= 1f) return m;
            float limit = cap / Mathf.Max(load, 1f);
            return Mathf.Max(1f, Mathf.Min(m, limit));
        }

        /// <summary>
        /// cosA 1 gives front, -1 gives back, and 0 gives side. In between it lerps from the end
        /// value toward side by sin(angle); e.g. cosA 0.6 has across 0.8, so lerp(0.75, 1.25, 0.8)
        /// = 1.15.
        /// </summary>
        internal static float Blend(float cosA, float front, float side, float back)
        {
            cosA = Mathf.Clamp(cosA, -1f, 1f);
            float across = Mathf.Sqrt(Mathf.Max(0f, 1f - cosA * cosA));
            float end = cosA >= 0f ? front : back;
            return Mathf.Lerp(end, side, across);
        }

        /// <summary>
        /// Works in the horizontal plane only. It returns false when either vector is nearly zero
        /// or the wind is too weak to give any weight.
        /// </summary>
        internal static bool WaveAngle(Ship ship, OceanCfg c, out float cosA, out float weight)
        {
            cosA = 0f;
            weight = 0f;
            EnvMan env = EnvMan.instance;
            if (env == null) return false;

            Vector3 wind = env.GetWindDir();
            wind.y = 0f;
            Vector3 fwd = ship.transform.forward;
            fwd.y = 0f;
            if (wind.sqrMagnitude < 0.0001f || fwd.sqrMagnitude < 0.0001f) return false;
            wind.Normalize();
            fwd.Normalize();

            // Negated so a bow pointing straight into the wind, forward = -wind, gives cosA = 1,
            // and sailing with the wind gives -1.
            cosA = -Vector3.Dot(fwd, wind);
            // The direction effect fades in with wind; e.g. intensity 0.15 with WaveDirWind 0.3
            // gives weight 0.5.
            weight = Mathf.Clamp01(env.GetWindIntensity() / c.WaveDirWind);
            return weight > 0f;
        }

        /// <summary>
        /// Returns 1 (no change) when disabled, when there is no usable angle, or on error.
        /// Otherwise it moves from 1 toward the blended front/side/back factor by the wind weight.
        /// </summary>
        internal static float WaveSlamFactor(Ship ship, OceanCfg c)
        {
            if (ObriRen.ShipsLookOnly.StormsOff) return 1f;
            if (!c.WaveDir) return 1f;

            try
            {
                float cosA, weight;
                if (!WaveAngle(ship, c, out cosA, out weight)) return 1f;
                float f = Blend(cosA, c.WaveFront, c.WaveSide, c.WaveBack);
                return Mathf.Lerp(1f, f, weight);
            }
            catch (Exception ex) { Quiet.Once("OceanStorm: OceanCore.WaveSlamFactor", ex); return 1f; }
        }

        internal static bool IsDeep(Ship ship, OceanCfg c)
        {
            try
            {
                Vector3 pos = ship.transform.position;
                Heightmap hm = Heightmap.FindHeightmap(pos);
                if (hm == null) return false;
                // Ships away from any heightmap count as shallow.
                return hm.GetOceanDepth(pos) >= c.DeepDepth;
            }
            catch (Exception ex) { Quiet.Once("OceanStorm: OceanCore.IsDeep", ex); return false; }
        }

        /// <summary>
        /// Reads the anchor flag from the ship's synced ZDO; without a valid network view it
        /// reports the anchor as up.
        /// </summary>
        internal static bool AnchorDown(Ship ship)
        {
            try
            {
                ZNetView nview = ship.GetComponent<ZNetView>();
                ZDO zdo = null;
                if (nview != null && nview.IsValid()) zdo = nview.GetZDO();
                return zdo != null && zdo.GetBool(KeyAnchorDown, false);
            }
            catch (Exception ex) { Quiet.Once("OceanStorm: OceanCore.AnchorDown", ex); return false; }
        }

        internal static void Hurt(Ship ship, float damage, Vector3 point, bool noLoadFactor)
        {
            if (ObriRen.ShipsLookOnly.ImpactOff) return;
            // When noLoadFactor is set, damage is divided by the load multiplier (always at least
            // 1), so the result is never raised.
            if (noLoadFactor) damage /= LoadMultiplier(ship);
            if (damage <= 0f) return;

            WearNTear wnt = ship.GetComponent<WearNTear>();
            if (wnt == null) return;

            HitData hit = new HitData();
            hit.m_damage.m_blunt = damage;
            hit.m_point = point;
            // Applied as blunt damage at the given point through the hull's WearNTear; ships
            // without one take nothing.
            hit.m_dir = Vector3.up;
            wnt.Damage(hit);
        }

        /// <summary>
        /// Called from Ship.Awake and again on every water-force update; the table lookup makes
        /// repeat calls return early. The mass is only recorded on the first call.
        /// </summary>
        internal static void Watch(Ship ship)
        {
            if (ship == null) return;

            MassBox known;
            if (s_watched.TryGetValue(ship, out known)) return;

            MassBox box = new MassBox();
            Rigidbody body = ship.GetComponent<Rigidbody>();
            box.Mass = body != null ? body.mass : 0f;
            s_watched.Add(ship, box);

            if (ship.GetComponent<OceanShipImpact>() == null)
                ship.gameObject.AddComponent<OceanShipImpact>();
        }

        /// <summary>
        /// Strips "(Clone)" so "Karve(Clone)" matches the configured "Karve" mass. If no entry
        /// matches, it falls back to the recorded first mass, then the current body mass, then
        /// ImpactRefMass.
        /// </summary>
        internal static float BaseMass(Ship ship, OceanCfg c)
        {
            string name = ship.gameObject.name;
            int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
            if (clone >= 0) name = name.Substring(0, clone);

            float mass;
            if (c.Masses.TryGetValue(name.Trim(), out mass)) return mass;

            MassBox box;
            if (s_watched.TryGetValue(ship, out box) && box.Mass > 0f) return box.Mass;

            Rigidbody body = ship.GetComponent<Rigidbody>();
            return body != null ? body.mass : c.ImpactRefMass;
        }

        /// <summary>
        /// Ice counts either by an "ice1" name prefix or by any attached behaviour whose type is
        /// named IceFloe, matched by name string.
        /// </summary>
        internal static bool IsFloe(GameObject go)
        {
            if (go == null) return false;
            if (go.name.StartsWith("ice1", StringComparison.Ordinal)) return true;

            MonoBehaviour[] parts = go.GetComponents<MonoBehaviour>();
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i] != null && parts[i].GetType().Name == "IceFloe") return true;
            }
            return false;
        }

        internal static bool IsGround(Collider col)
        {
            if (col == null) return false;
            // The layer lookup is cached once; if no terrain layer exists, only a Heightmap
            // component marks ground.
            if (s_terrainLayer == -2) s_terrainLayer = LayerMask.NameToLayer("terrain");
            if (s_terrainLayer >= 0 && col.gameObject.layer == s_terrainLayer) return true;
            return col.GetComponent<Heightmap>() != null;
        }

        /// <summary>
        /// Turns one collision into hull damage, scaled by the square of closing speed and by mass
        /// plus load. next is the per-ship cooldown; it only advances when damage is actually
        /// dealt. Only the ship's owner applies damage.
        /// </summary>
        internal static void OnCollision(Ship ship, Collision col, ref float next)
        {
            if (ObriRen.ShipsLookOnly.ImpactOff) return;

            OceanCfg c = GetCfg();
            if (c == null || !c.Enabled || !c.Impact || ship == null || col == null) return;
            if (Time.time < next || !ship.IsOwner()) return;

            // Moving bodies are left alone, except drifting ice.
            Rigidbody other = col.rigidbody;
            if (other != null && !other.isKinematic && !IsFloe(other.gameObject)) return;

            // Averages at most eight contacts to get a single point and normal.
            int count = Mathf.Min(col.contactCount, 8);
            if (count <= 0) return;

            Vector3 point = Vector3.zero;
            Vector3 normal = Vector3.zero;
            for (int i = 0; i < count; i++)
            {
                ContactPoint cp = col.GetContact(i);
                point += cp.point;
                normal += cp.normal;
            }
            point /= count;
            if (normal.sqrMagnitude < 0.0001f) return;
            normal.Normalize();

            Vector3 rel = col.relativeVelocity;
            if (IsGround(col.collider))
            {
                // Nearly flat ground (such as resting on a beach) does no harm; against sloped
                // terrain only horizontal motion counts, so bobbing up and down does not build
                // damage.
                if (Mathf.Abs(normal.y) >= GroundFlatNormalY) return;
                rel.y = 0f;
            }

            // Only the velocity along the contact normal counts, so glancing scrapes stay below
            // ImpactMinSpeed.
            float speed = Mathf.Abs(Vector3.Dot(rel, normal));
            if (speed < c.ImpactMinSpeed) return;

            float load = 0f;
            try
            {
                ShipLoadCore.State st = ShipLoadCore.Evaluate(ship);
                // A failed load read leaves load at 0, so damage then uses hull mass alone.
                if (st != null) load = Mathf.Max(0f, st.Load);
            }
            catch (Exception ex) { Quiet.Once("OceanStorm: OceanCore.OnCollision", ex); }

            float ratio = speed / c.ImpactRefSpeed;
            // Example with defaults: speed 6 gives ratio 2, so 15 * 4 * (1000 + 0) / 1000 = 60,
            // before the bow/side/stern factor and the cap.
            float damage = c.ImpactBase * ratio * ratio * (BaseMass(ship, c) + load) / c.ImpactRefMass;

            Vector3 offset = point - ship.transform.position;
            offset.y = 0f;
            // When the contact is at the ship's center horizontally, the inverted normal is used
            // to tell bow from stern.
            if (offset.sqrMagnitude < 0.01f)
            {
                offset = -normal;
                offset.y = 0f;
            }
            Vector3 fwd = ship.transform.forward;
            fwd.y = 0f;
            if (offset.sqrMagnitude > 0.0001f && fwd.sqrMagnitude > 0.0001f)
                damage *= Blend(Vector3.Dot(fwd.normalized, offset.normalized), c.ImpactBow, c.ImpactSide, c.ImpactStern);

            damage = Mathf.Min(damage, c.ImpactCap);
            if (damage <= 0f) return;

            next = Time.time + c.ImpactInterval;
            // Passes noLoadFactor = true, so the load multiplier is divided back out of a value
            // that already includes the load mass.
            Hurt(ship, damage, point, true);
        }
    }

    /// <summary>
    /// Added by OceanCore.Watch; holds each ship's own collision cooldown, so one ship's hits do
    /// not throttle another's.
    /// </summary>
    public sealed class OceanShipImpact : MonoBehaviour
    {
        private Ship m_ship;
        private float m_next;

        private void Awake()
        {
            m_ship = GetComponent<Ship>();
        }

        private void OnCollisionEnter(Collision col)
        {
            try { OceanCore.OnCollision(m_ship, col, ref m_next); }
            catch (Exception ex) { Quiet.Once("OceanStorm: OceanShipImpact.OnCollisionEnter", ex); }
        }
    }

    [HarmonyPatch(typeof(Ship), "Awake")]
    internal static class OceanStorm_ShipAwake
    {
        private static void Postfix(Ship __instance)
        {
            try { OceanCore.Watch(__instance); }
            catch (Exception ex) { Quiet.Once("OceanStorm: OceanStorm_ShipAwake.Postfix", ex); }
        }
    }

    [HarmonyPatch(typeof(Ship), "UpdateWaterForce")]
    internal static class OceanStorm_Slam
    {
        internal struct Slam
        {
            internal bool Applied;
            internal float Orig;
            internal float Scaled;
            internal float LastImpact;
        }

        /// <summary>
        /// Orig and LastImpact are recorded before any early return, because the finalizer always
        /// reads them. The multiplier is storm strength times sail share, scaled by wave direction
        /// and capped against the load factor. Example: storm 1, full sail, SlamExtra 1 and a side
        /// wave 1.25 give 2.5; with a load factor of 1.5 that is capped to 2.5 / 1.5 = 1.667.
        /// </summary>
        private static void Prefix(Ship __instance, ref Slam __state, float ___m_lastWaterImpactTime)
        {
            __state = new Slam();
            try
            {
                __state.Orig = __instance.m_waterImpactDamage;
                __state.LastImpact = ___m_lastWaterImpactTime;

                if (ObriRen.ShipsLookOnly.ImpactOff && ObriRen.ShipsLookOnly.StormsOff) return;

                OceanCfg c = OceanCore.GetCfg();
                if (c == null || !c.Enabled) return;

                // Watch runs even when storm slams are off, so impact tracking still gets
                // attached.
                OceanCore.Watch(__instance);
                if (!c.StormSlams || ObriRen.ShipsLookOnly.StormsOff) return;

                float storm = OceanCore.Storm(c);
                float share = OceanCore.SailShare(__instance);
                float wave = OceanCore.WaveSlamFactor(__instance, c);
                float m = (1f + storm * share * c.SlamExtra) * wave;
                m = OceanCore.CappedMultiplier(m, OceanCore.LoadMultiplier(__instance), c.CombinedCap);
                // A near-1 multiplier leaves the field untouched and Applied false, so the
                // finalizer has nothing to restore.
                if (Mathf.Abs(m - 1f) < 0.001f) return;

                __instance.m_waterImpactDamage = __state.Orig * m;
                __state.Scaled = __instance.m_waterImpactDamage;
                __state.Applied = true;
            }
            catch (Exception ex) { Quiet.Once("OceanStorm: OceanStorm_Slam.Prefix", ex); }
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(Ship __instance, ref Slam __state, Exception __exception,
                                           List<Player> ___m_players, float ___m_lastWaterImpactTime)
        {
            try
            {
                if (__state.Applied && __instance.m_waterImpactDamage == __state.Scaled)
                    __instance.m_waterImpactDamage = __state.Orig;

                if (ObriRen.ShipsLookOnly.UnmannedOff) return __exception;

                // A slam on a ship with nobody aboard is applied to the hull here.
                if (___m_lastWaterImpactTime != __state.LastImpact && ___m_players != null && ___m_players.Count == 0)
                {
                    OceanCfg c = OceanCore.GetCfg();
                    if (c != null && c.Enabled && c.UnmannedSlams && __instance.IsOwner())
                    {
                        float storm = OceanCore.Storm(c);
                        if (storm > 0f && OceanCore.IsDeep(__instance, c))
                        {
                            float wave = OceanCore.WaveSlamFactor(__instance, c);
                            // Uses UnmannedSailShare in place of the real sail setting; at its
                            // default of 0 the multiplier is just the wave factor.
                            float m = (1f + storm * c.UnmannedSailShare * c.SlamExtra) * wave;
                            m = OceanCore.CappedMultiplier(m, OceanCore.LoadMultiplier(__instance), c.CombinedCap);
                            // Starts from the unscaled Orig damage and passes noLoadFactor =
                            // false.
                            OceanCore.Hurt(__instance, __state.Orig * m, __instance.transform.position, false);
                        }
                    }
                }
            }
            catch (Exception ex) { Quiet.Once("OceanStorm: OceanStorm_Slam.Finalizer", ex); }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Ship), "CustomFixedUpdate", new Type[] { typeof(float) })]
    internal static class OceanStorm_Drift
    {
        // Saves the water-force timestamp so the postfix can tell whether a water-force update ran
        // during this step.
        private static void Prefix(float ___m_lastUpdateWaterForceTime, ref float __state)
        {
            __state = ___m_lastUpdateWaterForceTime;
        }

        // Pushes an empty, unanchored ship along the wind while a storm blows, only on steps where
        // the water force was updated and only on the owner. Vertical velocity is left alone.
        private static void Postfix(Ship __instance, float __state, float ___m_lastUpdateWaterForceTime,
                                      List<Player> ___m_players, Rigidbody ___m_body)
        {
            try
            {
                if (ObriRen.ShipsLookOnly.UnmannedOff) return;
                if (___m_lastUpdateWaterForceTime == __state) return;
                if (___m_players == null || ___m_players.Count != 0 || ___m_body == null) return;

                OceanCfg c = OceanCore.GetCfg();
                if (c == null || !c.Enabled || !c.Drift) return;

                float storm = OceanCore.Storm(c);
                if (storm <= 0f) return;
                if (!__instance.IsOwner() || OceanCore.AnchorDown(__instance)) return;

                EnvMan env = EnvMan.instance;
                if (env == null) return;

                // stall runs from 0.1 at no storm to DriftMax at full storm; e.g. storm 0.5 with
                // DriftMax 0.4 gives stall 0.25, retain 2.5 and push 1.5 * 0.5 * 0.75 = 0.5625.
                float stall = 0.1f + (c.DriftMax - 0.1f) * storm;
                float retain = stall / 0.1f;
                Vector3 w = env.GetWindDir();
                w.y = 0f;
                if (w.sqrMagnitude > 0.0001f) w.Normalize();
                float push = c.DriftSpeed * storm * (1f - stall);

                Vector3 v = ___m_body.linearVelocity;
                v.x = v.x * retain + w.x * push;
                v.z = v.z * retain + w.z * push;
                ___m_body.linearVelocity = v;
            }
            catch (Exception ex) { Quiet.Once("OceanStorm: OceanStorm_Drift.Postfix", ex); }
        }
    }

    [HarmonyPatch(typeof(Ship), "CustomFixedUpdate", new Type[] { typeof(float) })]
    internal static class OceanStorm_Roll
    {
        internal struct Roll
        {
            internal bool Applied;
            internal float Before;
            internal float After;
        }

        // Low priority runs this prefix after higher-priority ones. The damping multiplier drops
        // for waves from the side and rises for waves from astern.
        [HarmonyPriority(Priority.Low)]
        private static void Prefix(Ship __instance, ref Roll __state)
        {
            __state = new Roll();
            try
            {
                if (ObriRen.ShipsLookOnly.StormsOff) return;

                OceanCfg c = OceanCore.GetCfg();
                if (c == null || !c.Enabled || !c.WaveDir) return;
                if (!__instance.IsOwner()) return;

                float storm = OceanCore.Storm(c);
                if (storm <= 0f) return;

                float cosA, weight;
                if (!OceanCore.WaveAngle(__instance, c, out cosA, out weight)) return;

                float side = Mathf.Sqrt(Mathf.Max(0f, 1f - cosA * cosA));
                float stern = Mathf.Max(0f, -cosA);
                // Example with storm 1 and weight 1: a beam wave (cosA 0) gives 1 - 0.2 = 0.8, and
                // a wave from dead astern (cosA -1) gives 1 + 0.1 = 1.1.
                float m = 1f - c.WaveSideRoll * side * storm * weight + c.WaveBackCalm * stern * storm * weight;
                // Near-1 values and values at or below 0.05 are skipped, so damping is never
                // driven to almost nothing.
                if (Mathf.Abs(m - 1f) < 0.001f || m <= 0.05f) return;

                __state.Before = __instance.m_angularDamping;
                __state.After = __state.Before * m;
                __instance.m_angularDamping = __state.After;
                __state.Applied = true;
            }
            catch (Exception ex) { Quiet.Once("OceanStorm: OceanStorm_Roll.Prefix", ex); }
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(Ship __instance, ref Roll __state, Exception __exception)
        {
            if (__state.Applied)
            {
                try
                {
                    float now = __instance.m_angularDamping;
                    if (now == __state.After) __instance.m_angularDamping = __state.Before;
                    else if (now != __state.Before && __state.Before != 0f && __state.After != 0f)
                        __instance.m_angularDamping = now / (__state.After / __state.Before);
                }
                catch (Exception ex) { Quiet.Once("OceanStorm: OceanStorm_Roll.Finalizer", ex); }
                __state.Applied = false;
            }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), "Awake")]
    internal static class OceanStorm_Serpents
    {
        private const string NightName = "ZalneNex Serpent Night";
        private const string StormName = "ZalneNex Serpent Storm";
        private static bool s_warned;

        // Adds a night entry and a storm entry cloned from the stock Serpent spawn.
        private static void Postfix(SpawnSystem __instance)
        {
            try
            {
                OceanCfg c = OceanCore.GetCfg();
                if (c == null || __instance == null || __instance.m_spawnLists == null) return;

                for (int i = 0; i < __instance.m_spawnLists.Count; i++)
                {
                    SpawnSystemList list = __instance.m_spawnLists[i];
                    if (list == null || list.m_spawners == null) continue;

                    SpawnSystem.SpawnData vanilla = null;
                    SpawnSystem.SpawnData n = null;
                    SpawnSystem.SpawnData s = null;
                    for (int j = 0; j < list.m_spawners.Count; j++)
                    {
                        SpawnSystem.SpawnData d = list.m_spawners[j];
                        if (d == null) continue;
                        if (d.m_name == NightName) { n = d; continue; }
                        if (d.m_name == StormName) { s = d; continue; }
                        if (vanilla == null && d.m_prefab != null && d.m_prefab.name == "Serpent") vanilla = d;
                    }

                    if (vanilla == null) continue;
                    if (n == null) { n = vanilla.Clone(); n.m_name = NightName; list.m_spawners.Add(n); }
                    if (s == null) { s = vanilla.Clone(); s.m_name = StormName; list.m_spawners.Add(s); }
                    Apply(n, c, false);
                    Apply(s, c, true);
                }
            }
            catch (Exception ex)
            {
                if (!s_warned) { s_warned = true; Debug.LogWarning("[ZalneNex] ocean serpents: " + ex.Message); }
            }
        }

        /// <summary>
        /// Serpents being off or the config being disabled leaves both entries present but
        /// disabled. The float settings are truncated to int, e.g. a SerpentMax of 1.9 becomes 1.
        /// </summary>
        private static void Apply(SpawnSystem.SpawnData d, OceanCfg c, bool storm)
        {
            d.m_enabled = c.Enabled && c.Serpents;
            d.m_devDisabled = false;
            d.m_biome = Heightmap.Biome.Ocean;
            d.m_biomeArea = Heightmap.BiomeArea.Everything;
            d.m_maxSpawned = (int)c.SerpentMax;
            d.m_spawnInterval = c.SerpentInterval;
            d.m_spawnChance = c.SerpentChance;
            d.m_minOceanDepth = c.SerpentMinDepth;
            d.m_maxOceanDepth = 10000f;
            d.m_huntPlayer = true;
            d.m_groupSizeMin = 1;
            d.m_groupSizeMax = 1;
            d.m_minLevel = 1;
            d.m_maxLevel = (int)c.SerpentMaxLevel;
            d.m_levelUpMinCenterDistance = c.SerpentStarDistance;

            // The storm entry spawns day or night but needs one of the configured environments;
            // the night entry spawns only at night, with an empty environment list.
            if (storm)
            {
                d.m_spawnAtDay = true;
                d.m_spawnAtNight = true;
                d.m_requiredEnvironments = new List<string>(c.SerpentEnvs);
            }
            else
            {
                d.m_spawnAtDay = false;
                d.m_spawnAtNight = true;
                d.m_requiredEnvironments = new List<string>();
            }
        }
    }
}
