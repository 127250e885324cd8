/*
 * Thins the smoke of chosen fireplaces by letting SmokeSpawner.Spawn skip a share of its spawns.
 * FireSmokeMult reads the multiplier and prefab list from the [fires] section, and the Harmony
 * prefix hands each call to SmokeSkip. SmokeSkip keeps per-spawner state keyed by instance id,
 * decides once whether the spawner's parent Fireplace is listed, then drops spawns with a
 * fractional accumulator. A drop writes the current time into the spawner's private
 * m_lastSpawnTime and holds off further tries for about one measured cycle less half the spawner's
 * interval. Any exception falls back to the game's normal spawn.
 */
using System;
using System.Collections.Generic;
using PrireTo;
using HarmonyLib;
using UnityEngine;

namespace TalriRo
{
    /// <summary>[fires] smoke_mult - thins the smoke of listed fireplaces near the player.</summary>
    static class FireSmokeMult
    {
        /// <summary>Above 0 it overrides the file.</summary>
        internal static float ForceMult = -1f;

        internal const string DefaultPrefabs = "fire_pit, hearth";

        internal static float Mult
        {
            get
            {
                if (ForceMult > 0f) {
                    return ForceMult;
                }
                // Default 0.75 keeps about three spawns in four; at 0.999 or more SmokeSkip.Prefix
                // lets every spawn through.
                return Mathf.Clamp(BalanceExtra.Num("fires", "smoke_mult", 0.75f), 0.05f, 4f);
            }
        }

        /// <summary>Comma list from the file. "none" or empty matches nothing.</summary>
        internal static List<string> Prefabs()
        {
            var l = new List<string>();
            foreach (var s in (BalanceExtra.StrList("fires", "smoke_prefabs", DefaultPrefabs) ?? "").Split(',')) {
                var p = s.Trim();
                // Only "none" is compared without case; other names keep theirs and a repeated
                // name is added once.
                if (p.Length > 0 && p.ToLowerInvariant() != "none" && !l.Contains(p)) {
                    l.Add(p);
                }
            }
            return l;
        }
    }

    /// <summary>
    /// Affects listed smoke emitters only.
    /// </summary>
    [HarmonyPatch(typeof(SmokeSpawner), "Spawn")]
    static class SmokeSpawner_Spawn_FireSmokeMult
    {
        private static bool Prefix(SmokeSpawner __instance, float time)
        {
            try {
                return SmokeSkip.Prefix(__instance, time);
            } catch (Exception e) {
                Quiet.Once("FireSmoke: SmokeSpawner.Spawn", e);
                // True lets the game's own Spawn run, so a failure leaves smoke as it was.
                return true;
            }
        }
    }

    static class SmokeSkip
    {
        private static readonly Dictionary<int, State> s_state = new Dictionary<int, State>();
        private static readonly System.Reflection.FieldInfo f_last = AccessTools.Field(typeof(SmokeSpawner), "m_lastSpawnTime");

        /// <summary>SmokeSpawner instance ids that are never thinned.</summary>
        internal static readonly HashSet<int> NoSkip = new HashSet<int>();

        private sealed class State
        {
            internal bool Listed;
            internal float Acc;
            internal float HoldUntil;
            internal bool SkippedSinceReal;
            internal int Real;
            internal int Dropped;
            internal float LastReal = -1f;
            internal float AvgCycle = -1f;
        }

        internal static void Counts(SmokeSpawner s, out int real, out int dropped)
        {
            real = 0; dropped = 0;
            State st;
            if (s != null && s_state.TryGetValue(s.GetInstanceID(), out st)) {
                real = st.Real;
                dropped = st.Dropped;
            }
        }

        internal static bool Prefix(SmokeSpawner s, float time)
        {
            float mult = FireSmokeMult.Mult;
            if (s == null || mult >= 0.999f) {
                return true;
            }
            int id = s.GetInstanceID();
            State st;
            if (!s_state.TryGetValue(id, out st)) {
                if (s_state.Count > 2048) {
                    s_state.Clear(); // pooled spawners come and go, ids do not repeat, not worth an eviction
                }
                st = new State();
                var fire = s.GetComponentInParent<Fireplace>();
                // Listing is decided on a spawner's first call and kept, so a changed
                // smoke_prefabs reaches only spawners not seen yet.
                st.Listed = fire != null && FireSmokeMult.Prefabs().Contains(Utils.GetPrefabName(fire.gameObject.name));
                s_state[id] = st;
            }
            if (!st.Listed || NoSkip.Contains(id)) {
                return true;
            }
            var player = Player.m_localPlayer;
            if (player == null || Vector3.Distance(player.transform.position, s.transform.position) > 64f) {
                return true;
            }
            if (time < st.HoldUntil) {
                f_last.SetValue(s, time);
                return false;
            }
            // A blocked spot is left to the original pass and not counted here.
            if (Physics.CheckSphere(s.transform.position, s.m_testRadius, s.m_testMask.value)) {
                return true;
            }
            // Average interval between real spawns, only when nothing was skipped in between.
            if (st.LastReal >= 0f && !st.SkippedSinceReal) {
                float cycle = time - st.LastReal;
                // Gaps of 30 s or more are ignored, and Lerp 0.25 moves the average a quarter of
                // the way to each new cycle.
                if (cycle > 0f && cycle < 30f) {
                    st.AvgCycle = st.AvgCycle < 0f ? cycle : Mathf.Lerp(st.AvgCycle, cycle, 0.25f);
                }
            }
            // With mult 0.4 Acc goes 0.6 real, 1.2 dropped then 0.2, 0.8 real, 1.4 dropped then
            // 0.4; the 0.9999 threshold absorbs rounding in repeated additions, and 0.75 drops
            // every fourth spawn.
            st.Acc += 1f - mult;
            if (st.Acc >= 0.9999f) {
                st.Acc -= 1f;
                st.Dropped++;
                st.SkippedSinceReal = true;
                // With AvgCycle 2 s and m_interval 1 s the next try waits 1.5 s; before a cycle is
                // measured there is no hold.
                float hold = st.AvgCycle > 0f ? st.AvgCycle - s.m_interval * 0.5f : 0f;
                st.HoldUntil = time + Mathf.Max(0f, hold);
                f_last.SetValue(s, time);
                return false;
            }
            st.Real++;
            st.LastReal = time;
            st.SkippedSinceReal = false;
            return true;
        }
    }
}
