/*
 * Extends DirectFire's ignition of building pieces to every fire-dealing enemy. FireAllCfg rereads
 * the [enemy_fire_all] section at most every 5 s, and FireAll decides for each hit whether to pass
 * it to DirectFire.TryIgnite. Projectile hits are caught by a delegate chained onto m_onHit at
 * Setup, and Aoe hits by an OnHit postfix. Melee hits are caught by marking the attacker in the
 * swing prefixes and matching it in the WearNTear.Damage prefix in the same frame. Each path
 * checks network-view ownership, so only the owning instance ignites, and HandledNow lets other
 * code skip its sparks for that attacker and frame.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PrireTo;
using UnityEngine;

namespace AlroVel
{
    // Settings for [enemy_fire_all]: which enemies' fire lights a piece, and by which kinds of hit.
    internal static class FireAllCfg
    {
        internal const string Sec = "enemy_fire_all";
        /// <summary>
        /// -1 is earlier than any real time, so the first Refresh always reads the settings.
        /// </summary>
        private static float s_next = -1f;

        /// <summary>
        /// Defaults in force until the first Refresh; they match the defaults Refresh itself uses.
        /// </summary>
        internal static bool Enabled = true;
        internal static bool AllFireEnemies = true;
        internal static HashSet<string> Prefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal static HashSet<string> Exclude = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal static HashSet<string> OwnerlessAoe = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal static bool Projectiles = true, Aoes = true, Melee = true, ExplosionCounts = true, InAshlands = true;

        /// <summary>
        /// Resets the timer so the read happens now instead of waiting out the 5 s.
        /// </summary>
        internal static void ForceRefresh() { s_next = -1f; Refresh(); }

        // Re-read at most every 5 s of real time, like EFCfg.
        internal static void Refresh()
        {
            float now = Time.realtimeSinceStartup;
            if (now < s_next) return;
            // The timer is moved forward before reading, so a failed read is not retried for
            // another 5 s.
            s_next = now + 5f;
            // On an exception, the fields already assigned keep their new values and the rest keep
            // their old ones.
            try
            {
                Enabled = BalanceExtra.Flag(Sec, "enabled", true);
                AllFireEnemies = BalanceExtra.Flag(Sec, "all_fire_enemies", true);
                // Both lists are joined with a comma; when both are empty, the lone comma leaves
                // an empty set.
                Prefabs = Names(BalanceExtra.StrList(Sec, "prefabs", "") + "," + BalanceExtra.StrList(Sec, "extra_prefabs", ""));
                Exclude = Names(BalanceExtra.StrList(Sec, "exclude_prefabs", ""));
                OwnerlessAoe = Names(BalanceExtra.StrList(Sec, "ownerless_aoe_prefabs", "BlobLava_explosion,Fader_Fissure_AOE,Fader_WallOfFire_AOE,Fader_DroppedFire_AOE,aspect_Fader_Fissure_AOE,aspect_Fader_WallOfFire_AOE"));
                Projectiles = BalanceExtra.Flag(Sec, "projectiles", true);
                Aoes = BalanceExtra.Flag(Sec, "aoes", true);
                Melee = BalanceExtra.Flag(Sec, "melee", true);
                ExplosionCounts = BalanceExtra.Flag(Sec, "explosion_counts", true);
                InAshlands = BalanceExtra.Flag(Sec, "in_ashlands", true);
            }
            catch (Exception e) { Quiet.Once("EnemyFire: FireAllCfg.Refresh", e); }
        }

        // A comma list; empty entries and "none" are dropped.
        private static HashSet<string> Names(string list)
        {
            // Case-insensitive, unlike the lists in TerrainCost, so "beech1" and "Beech1" count as
            // one name.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string p in list.Split(','))
            {
                string t = p.Trim();
                if (t.Length > 0 && !t.Equals("none", StringComparison.OrdinalIgnoreCase)) set.Add(t);
            }
            return set;
        }
    }

    // The Surtling rule (DirectFire) for every fire enemy and for ownerless fire Aoes.
    internal static class FireAll
    {
        /// <summary>
        /// Running totals for reports: ignitions asked for, ignitions refused as wet, and
        /// projectiles given a hook.
        /// </summary>
        internal static int Requested, WetRefused, Hooked;
        internal static string LastWhy = "";

        /// <summary>
        /// The attacker of the swing in progress and the frame it started; OnMeleeHit accepts hits
        /// only from this pair.
        /// </summary>
        private static Character s_meleeBy;
        private static int s_meleeFrame = -1;
        /// <summary>
        /// The last attacker whose hit was passed on and DirectFire reported as handled, with its
        /// frame, for HandledNow.
        /// </summary>
        private static Character s_handledBy;
        private static int s_handledFrame = -1;

        /// <summary>
        /// Clears counters and state but leaves s_meleeFrame and s_handledFrame; with the attackers
        /// null, HandledNow and OnMeleeHit fail anyway.
        /// </summary>
        internal static void Reset()
        {
            Requested = 0; WetRefused = 0; Hooked = 0; LastWhy = "";
            s_meleeBy = null; s_handledBy = null;
        }

        // True when a fire hit by this attacker was handled here this frame, so Sparks throws none.
        internal static bool HandledNow(Character c)
        {
            return c != null && ReferenceEquals(c, s_handledBy) && s_handledFrame == Time.frameCount;
        }

        // The rule is on, and in the Ashlands (or with the Fire key) only when in_ashlands allows it.
        private static bool On(Transform at)
        {
            // Both config classes refresh here, so every hook sees settings at most 5 s old.
            EFCfg.Refresh();
            FireAllCfg.Refresh();
            if (!EFCfg.Enabled || !FireAllCfg.Enabled) return false;
            Heightmap.Biome biome = Heightmap.Biome.None;
            // Passes when in_ashlands is on or there is no transform; otherwise only where
            // CanSpawnCinder says no. The biome it fills in is not used.
            return FireAllCfg.InAshlands || at == null || !CinderSpawner.CanSpawnCinder(at, ref biome);
        }

        internal static bool IsFireEnemy(Character c)
        {
            // Exclusion beats both the all-enemies switch and the prefab list.
            if (!EF.IsEnemy(c)) return false;
            string name = Utils.GetPrefabName(c.gameObject);
            if (FireAllCfg.Exclude.Contains(name)) return false;
            return FireAllCfg.AllFireEnemies || FireAllCfg.Prefabs.Contains(name);
        }

        // Goes through DirectFire's rules; its counters and reason are mirrored here.
        private static void Ignite(Projectile p, Character owner, Collider col, Vector3 point)
        {
            // Snapshots DirectFire's counters so only this call's change is added: if Requested
            // goes from 10 to 11, this class's Requested rises by 1.
            int req = DirectFire.Requested, wet = DirectFire.WetRefused;
            bool handled = DirectFire.TryIgnite(p, owner, null, col, point);
            Requested += DirectFire.Requested - req;
            WetRefused += DirectFire.WetRefused - wet;
            LastWhy = DirectFire.LastWhy;
            // Recorded only when DirectFire reports the hit handled and an attacker is known.
            if (handled && owner != null) { s_handledBy = owner; s_handledFrame = Time.frameCount; }
        }

        // Fire the projectile carries, or the fire explosion it bursts into.
        private static bool CarriesFire(Projectile p)
        {
            // The projectile counts when its own fire damage, or that of an Aoe it spawns on hit,
            // reaches EFCfg.SparkMinFire; the spawned one counts only with explosion_counts on.
            if (p.m_damage.m_fire >= EFCfg.SparkMinFire) return true;
            Aoe boom = FireAllCfg.ExplosionCounts && p.m_spawnOnHit != null ? p.m_spawnOnHit.GetComponentInChildren<Aoe>(true) : null;
            return boom != null && boom.m_damage.m_fire >= EFCfg.SparkMinFire;
        }

        internal static void OnProjectileSetup(Projectile p, Character owner)
        {
            if (p == null || !On(p.transform) || !FireAllCfg.Projectiles) return;
            // The Surtling rule already handles its own attackers.
            if (EFCfg.DirectFor(owner) || !IsFireEnemy(owner) || !CarriesFire(p)) return;
            // Delegate.Combine keeps the handlers already set. The lambda captures p and owner
            // from setup, so a hit later uses those same objects.
            p.m_onHit = (OnProjectileHit)Delegate.Combine(p.m_onHit, new OnProjectileHit((Collider col, Vector3 hitPoint, bool water) =>
            {
                try
                {
                    ZNetView pv = p.GetComponent<ZNetView>();
                    // Water hits are dropped, and so are hits on an invalid or non-owned view; a
                    // projectile with no ZNetView goes ahead.
                    if (water || (pv != null && (!pv.IsValid() || !pv.IsOwner()))) return;
                    Ignite(p, owner, col, hitPoint);
                }
                catch (Exception e) { EF.Warn("fire-all projectile", e); }
            }));
            Hooked++;
        }

        internal static void OnAoeHit(Aoe a, Collider col, Vector3 hitPoint)
        {
            // Only hits the original OnHit accepted reach here, and only when the Aoe's own fire
            // reaches the spark minimum.
            if (a == null || !On(a.transform) || !FireAllCfg.Aoes || a.m_damage.m_fire < EFCfg.SparkMinFire) return;
            Character owner = EF.OwnerOf(a);
            // With no owner, only prefabs in ownerless_aoe_prefabs go on; with an owner, the same
            // owner rules as projectiles apply.
            if (owner == null ? !FireAllCfg.OwnerlessAoe.Contains(Utils.GetPrefabName(a.gameObject)) : EFCfg.DirectFor(owner) || !IsFireEnemy(owner)) return;
            // Looked up in the parents, so an Aoe on a child object uses its root's view.
            ZNetView av = a.GetComponentInParent<ZNetView>();
            if (av != null && (!av.IsValid() || !av.IsOwner())) return;
            Ignite(null, owner, col, hitPoint);
        }

        internal static void EnterMelee(Attack a)
        {
            // Cleared first, so a swing that fails a check leaves no stale attacker behind.
            s_meleeBy = null;
            Character c = a != null ? a.m_character : null;
            if (c == null || !On(c.transform) || !FireAllCfg.Melee || !IsFireEnemy(c)) return;
            s_meleeBy = c;
            s_meleeFrame = Time.frameCount;
        }

        // A self-test's stand-in for a swing by this attacker, so its hit is judged as a melee hit.
        internal static void TestMeleeContext(Character c)
        {
            // Skips the checks in EnterMelee, so a test can force any character as the attacker
            // for this frame.
            s_meleeBy = c;
            s_meleeFrame = Time.frameCount;
        }

        internal static void ExitMelee() { s_meleeBy = null; }

        internal static void OnMeleeHit(WearNTear piece, HitData hit)
        {
            Character by = s_meleeBy;
            // The frame check drops hits that arrive in a later frame than the swing.
            if (by == null || s_meleeFrame != Time.frameCount || piece == null || hit == null) return;
            if (!On(piece.transform) || !FireAllCfg.Melee || hit.m_damage.m_fire < EFCfg.SparkMinFire) return;
            // The hit must come from the marked attacker, and that attacker's object must be owned
            // here, so one instance ignites.
            if (hit.m_attacker != by.GetZDOID() || !by.IsOwner()) return;
            // Without a hit collider or point, the piece's first collider and its own position are
            // used.
            Collider col = hit.m_hitCollider != null ? hit.m_hitCollider : piece.GetComponentInChildren<Collider>();
            Vector3 at = hit.m_point == Vector3.zero ? piece.transform.position : hit.m_point;
            Ignite(null, by, col, at);
        }
    }

    // The five hooks mirror the EnemyFire_* ones: projectile setup, Aoe hit, the two swings and the melee hit.
    [HarmonyPatch(typeof(Projectile), "Setup")]
    internal static class FireAll_ProjectileSetup
    {
        /// <summary>
        /// Postfix: the projectile's damage and spawn-on-hit are read after Setup has run.
        /// </summary>
        private static void Postfix(Projectile __instance, Character owner)
        {
            try { FireAll.OnProjectileSetup(__instance, owner); }
            catch (Exception e) { EF.Warn("fire-all setup", e); }
        }
    }

    [HarmonyPatch(typeof(Aoe), "OnHit", new Type[] { typeof(Collider), typeof(Vector3) })]
    internal static class FireAll_AoeHit
    {
        private static void Postfix(Aoe __instance, Collider collider, Vector3 hitPoint, bool __result)
        {
            // __result false means the original rejected the hit, so nothing is ignited.
            if (!__result) return;
            try { FireAll.OnAoeHit(__instance, collider, hitPoint); }
            catch (Exception e) { EF.Warn("fire-all aoe", e); }
        }
    }

    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    internal static class FireAll_MeleeSwing
    {
        /// <summary>
        /// Prefix and finalizer bracket the swing, so the attacker is marked only while
        /// DoMeleeAttack runs and cleared even on an exception.
        /// </summary>
        private static void Prefix(Attack __instance) { try { FireAll.EnterMelee(__instance); } catch (Exception e) { EF.Warn("fire-all swing", e); } }
        private static void Finalizer() { FireAll.ExitMelee(); }
    }

    [HarmonyPatch(typeof(Attack), "DoAreaAttack")]
    internal static class FireAll_AreaSwing
    {
        /// <summary>
        /// Same bracketing as the melee swing, for area attacks.
        /// </summary>
        private static void Prefix(Attack __instance) { try { FireAll.EnterMelee(__instance); } catch (Exception e) { EF.Warn("fire-all swing", e); } }
        private static void Finalizer() { FireAll.ExitMelee(); }
    }

    [HarmonyPatch(typeof(WearNTear), "Damage", new Type[] { typeof(HitData) })]
    internal static class FireAll_MeleeHit
    {
        // Runs before Damage applies the hit, so ignition is judged whatever the hit then does to
        // the piece.
        private static void Prefix(WearNTear __instance, HitData hit)
        {
            try { FireAll.OnMeleeHit(__instance, hit); }
            catch (Exception e) { EF.Warn("fire-all melee", e); }
        }
    }
}
