/*
 * Takes over the timing of two named serpent spawners and adds night cold at sea.
 * OceanStorm_SerpentClock disables both spawners on each non-event spawn update. Once the
 * configured interval has passed with a player over deep enough water nearby, it re-enables one of
 * them for that update with a near-zero interval and the configured chance. Its Finalizer then
 * restores every changed field through a shared Touched record. OceanStorm_NightCold forces the
 * environment's wet and cold flags for the local player aboard a ship at night in strong wind, and
 * restores them after the status update.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using PrireTo;
using UnityEngine;

namespace WelvoTec
{
    [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
    internal static class OceanStorm_SerpentClock
    {
        private const string NightName = "ZalneNex Serpent Night";
        private const string StormName = "ZalneNex Serpent Storm";
        /// <summary>
        /// s_lastRoll is the time of the last roll the Finalizer confirmed; -1 means the clock has
        /// not started.
        /// </summary>
        private static bool s_warned;
        private static float s_lastRoll = -1f;

        /// <summary>
        /// State saved by the Prefix and read and cleared by the Finalizer of the same call. There
        /// is one shared instance, so it holds one update at a time.
        /// </summary>
        internal sealed class Touched
        {
            internal SpawnSystem.SpawnData Night;
            internal SpawnSystem.SpawnData Storm;
            internal SpawnSystem.SpawnData Rolled;
            internal bool NightEnabled;
            internal bool StormEnabled;
            internal float RolledInterval;
            internal float RolledChance;
            internal int Hash;
        }

        private static readonly Touched s_touched = new Touched();

        private static void Prefix(SpawnSystem __instance, List<SpawnSystem.SpawnData> spawners,
            bool eventSpawners, ZNetView ___m_nview, Heightmap ___m_heightmap, ref bool __state)
        {
            // __state tells the Finalizer whether anything changed and needs restoring.
            __state = false;
            try
            {
                if (eventSpawners || spawners == null) return;
                int night = -1, storm = -1;
                for (int i = 0; i < spawners.Count; i++)
                {
                    SpawnSystem.SpawnData d = spawners[i];
                    if (d == null) continue;
                    if (d.m_name == NightName) night = i;
                    else if (d.m_name == StormName) storm = i;
                }
                // Nothing to manage when neither named spawner is in this list.
                if (night < 0 && storm < 0) return;

                Touched t = s_touched;
                t.Night = night >= 0 ? spawners[night] : null;
                t.Storm = storm >= 0 ? spawners[storm] : null;
                t.NightEnabled = t.Night != null && t.Night.m_enabled;
                t.StormEnabled = t.Storm != null && t.Storm.m_enabled;
                t.Rolled = null;
                __state = true;
                // Both stay disabled for the update unless one is re-enabled below, so the
                // original never spawns them on its own schedule.
                if (t.Night != null) t.Night.m_enabled = false;
                if (t.Storm != null) t.Storm.m_enabled = false;

                if (ObriRen.ShipsLookOnly.SerpentsOff) return;
                OceanCfg c = OceanCore.GetCfg();
                if (c == null || !c.Enabled || !c.Serpents) return;

                // The first call only starts the clock, so the first roll waits a full
                // SerpentInterval.
                if (s_lastRoll < 0f) { s_lastRoll = Time.time; return; }
                if (Time.time - s_lastRoll < c.SerpentInterval) return;

                if (___m_nview == null || !___m_nview.IsValid() || ___m_heightmap == null) return;
                if (!___m_heightmap.HaveBiome(Heightmap.Biome.Ocean)) return;
                if (!PlayerAtSea(__instance, ___m_heightmap, c)) return;

                SpawnSystem.SpawnData pick = null;
                int pickHash = -1;
                // Storm is preferred over night when both are enabled and eligible.
                if (t.StormEnabled && Eligible(t.Storm, true))
                {
                    pick = t.Storm;
                    pickHash = storm;
                }
                else if (t.NightEnabled && Eligible(t.Night, false))
                {
                    pick = t.Night;
                    pickHash = night;
                }
                if (pick == null || pick.m_prefab == null) return;

                t.Rolled = pick;
                t.RolledInterval = pick.m_spawnInterval;
                t.RolledChance = pick.m_spawnChance;
                // Key built from "b_", the prefab name and the list index plus one. The Finalizer
                // compares the ZDO long under this key with the update time to tell whether the
                // roll went through.
                t.Hash = (("b_" + pick.m_prefab.name) + (pickHash + 1)).GetStableHashCode();

                pick.m_enabled = true;
                // A near-zero interval with the configured chance makes the original consider this
                // spawner on this very update.
                pick.m_spawnInterval = 0.01f;
                pick.m_spawnChance = c.SerpentChance;
            }
            catch (Exception e)
            {
                if (!s_warned) { s_warned = true; Debug.LogWarning("[ZalneNex] serpent clock: " + e.Message); }
            }
        }

        /// <summary>
        /// Runs even when the original throws, so enabled flags, interval and chance are always put
        /// back; the exception is returned unchanged.
        /// </summary>
        private static Exception Finalizer(Exception __exception, DateTime currentTime, ZNetView ___m_nview, bool __state)
        {
            if (!__state) return __exception;
            try
            {
                Touched t = s_touched;
                if (t.Night != null) t.Night.m_enabled = t.NightEnabled;
                if (t.Storm != null) t.Storm.m_enabled = t.StormEnabled;
                if (t.Rolled != null)
                {
                    t.Rolled.m_spawnInterval = t.RolledInterval;
                    t.Rolled.m_spawnChance = t.RolledChance;
                    // Restarts the clock only when the ZDO records this update's time under the
                    // key, so an update that never reached the spawner leaves the next attempt
                    // due.
                    if (___m_nview != null && ___m_nview.IsValid() && ___m_nview.GetZDO().GetLong(t.Hash, 0L) == currentTime.Ticks)
                        s_lastRoll = Time.time;
                }
                t.Night = null; t.Storm = null; t.Rolled = null;
            }
            catch (Exception ex) { Quiet.Once("OceanStorm: OceanStorm_SerpentClock.Finalizer", ex); }
            return __exception;
        }

        /// <summary>
        /// The required global key must be set. A storm also needs a non-empty environment list
        /// matching the current environment, and night needs it not to be day.
        /// </summary>
        private static bool Eligible(SpawnSystem.SpawnData d, bool storm)
        {
            if (!string.IsNullOrEmpty(d.m_requiredGlobalKey) && !ZoneSystem.instance.GetGlobalKey(d.m_requiredGlobalKey)) return false;
            if (storm) return EnvMan.instance != null && d.m_requiredEnvironments != null
                && d.m_requiredEnvironments.Count > 0 && EnvMan.instance.IsEnvironment(d.m_requiredEnvironments);
            return !EnvMan.IsDay();
        }

        /// <summary>
        /// Looks for any player within 32 units of the spawn system on both x and z whose ocean
        /// depth there is at least SerpentMinDepth.
        /// </summary>
        private static bool PlayerAtSea(SpawnSystem ss, Heightmap hm, OceanCfg c)
        {
            Vector3 sp = ss.transform.position;
            List<Player> all = Player.GetAllPlayers();
            for (int i = 0; i < all.Count; i++)
            {
                Player p = all[i];
                if (p == null) continue;
                Vector3 pp = p.transform.position;
                if (Mathf.Abs(pp.x - sp.x) > 32f || Mathf.Abs(pp.z - sp.z) > 32f) continue;
                if (hm.GetOceanDepth(pp) >= c.SerpentMinDepth) return true;
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects")]
    internal static class OceanStorm_NightCold
    {
        /// <summary>
        /// Static flags on EnvMan read through reflection; if either is missing, the patch does
        /// nothing.
        /// </summary>
        private static readonly FieldInfo s_wet = AccessTools.Field(typeof(EnvMan), "s_isWet");
        private static readonly FieldInfo s_cold = AccessTools.Field(typeof(EnvMan), "s_isCold");
        internal struct Flags { internal bool Applied, Wet, Cold; }

        /// <summary>
        /// Conditions in order: local player, feature on, not exempt, not under a roof, night,
        /// ocean biome, aboard the local ship, wind above NightColdWind.
        /// </summary>
        private static void Prefix(Player __instance, ref Flags __state, bool ___m_underRoof)
        {
            __state = default;
            try
            {
                if (s_wet == null || s_cold == null) return;
                if (__instance == null || __instance != Player.m_localPlayer) return;
                if (ObriRen.ShipsLookOnly.NightColdOff) return;
                OceanCfg c = OceanCore.GetCfg();
                if (c == null || !c.Enabled || !c.NightCold) return;
                if (CalvaTec.SeasonExempt.LocalExempt) return;
                if (___m_underRoof) return;
                if (!EnvMan.IsNight()) return;
                if (__instance.GetCurrentBiome() != Heightmap.Biome.Ocean) return;
                Ship ship = Ship.GetLocalShip();
                if (ship == null || !ship.IsPlayerInBoat(__instance)) return;
                EnvMan em = EnvMan.instance;
                if (em == null || em.GetWindIntensity() <= c.NightColdWind) return;

                // The original flag values are saved so the Finalizer can put them back after the
                // status update.
                __state.Wet = (bool)s_wet.GetValue(null);
                __state.Cold = (bool)s_cold.GetValue(null);
                // While it snows and snow_is_dry is on, only cold is forced and wet is left as it
                // was.
                bool dryRain = BalanceExtra.Flag("weather", "snow_is_dry", true) && CalvaTec.TorchRain.IsSnowing();
                if (!dryRain) s_wet.SetValue(null, true);
                s_cold.SetValue(null, true);
                __state.Applied = true;
            }
            catch (Exception e) { Quiet.Once("OceanStorm: OceanStorm_NightCold.Prefix", e); }
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(ref Flags __state, Exception __exception)
        {
            // Restores only if the Prefix changed the flags, including when the original threw.
            if (__state.Applied)
            {
                try { s_wet.SetValue(null, __state.Wet); s_cold.SetValue(null, __state.Cold); }
                catch (Exception e) { Quiet.Once("OceanStorm: OceanStorm_NightCold.Finalizer", e); }
                __state.Applied = false;
            }
            return __exception;
        }
    }
}
