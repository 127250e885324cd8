/*
 * Harmony patches on Aoe.OnHit can turn off an area effect's self-damage for one hit when the
 * effect sits under a Fireplace and strikes a character that the spare mode protects. The mode
 * comes from ForceSpare or the "fire_wear" balance section. The prefix saves m_damageSelf in
 * __state and zeroes it, and the finalizer puts it back even if OnHit throws. The postfix counts
 * hits on the local player in the shared static counters.
 */
using System;
using PrireTo;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    internal static class FireWear
    {
        internal const string Section = "fire_wear";
        internal const string DefaultSpare = "players";

        /// <summary>
        /// When non-null, this overrides the configured "spare" value.
        /// </summary>
        internal static string ForceSpare;
        internal static int LocalPlayerHits;
        internal static int DrivenHits;
        internal static int SparedHits;
        /// <summary>
        /// While true, each counted local-player hit also increments DrivenHits.
        /// </summary>
        internal static bool DrivenHit;

        internal static string Spare()
        {
            // A null value becomes "", and the value is trimmed and lowercased, so " Off " maps to
            // "vanilla". Unknown or empty values fall back to "players".
            var v = (ForceSpare ?? BalanceExtra.Str(Section, "spare", DefaultSpare))?.Trim().ToLowerInvariant() ?? "";
            if (v == "vanilla" || v == "none" || v == "off") return "vanilla";
            if (v == "characters" || v == "all") return "characters";
            return DefaultSpare;
        }

        /// <summary>
        /// Returns false at the first failed check. hitChar stays null unless a Character was
        /// found. In "players" mode only Player instances are spared.
        /// </summary>
        internal static bool ShouldSpare(Aoe aoe, Collider collider, out Character hitChar)
        {
            hitChar = null;
            if (aoe == null || collider == null || aoe.m_damageSelf <= 0f) return false;
            var fp = aoe.GetComponentInParent<Fireplace>();
            if (fp == null) return false;
            var hitObj = Projectile.FindHitObject(collider);
            if (hitObj == null) return false;
            hitChar = hitObj.GetComponent<Character>();
            if (hitChar == null) return false;
            var s = Spare();
            if (s == "vanilla") return false;
            if (s == "characters") return true;
            return hitChar is Player;
        }
    }

    [HarmonyPatch(typeof(Aoe), "OnHit", new Type[] { typeof(Collider), typeof(Vector3) })]
    internal static class Aoe_OnHit_FireWear
    {
        // Skip the patch if the target method or field is missing.
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(Aoe), "OnHit", new Type[] { typeof(Collider), typeof(Vector3) }) != null &&
                   AccessTools.Field(typeof(Aoe), "m_damageSelf") != null;
        }

        // High priority lets this prefix run before lower-priority prefixes, so they already see
        // the zeroed value.
        [HarmonyPriority(Priority.High)]
        private static void Prefix(Aoe __instance, Collider collider, out float __state)
        {
            // -1 means nothing was changed, so the postfix and finalizer leave damage untouched.
            __state = -1f;
            try
            {
                if (__instance == null || __instance.m_damageSelf <= 0f) return;
                if (!FireWear.ShouldSpare(__instance, collider, out _)) return;
                // The value is saved before zeroing so that Finalizer can restore it.
                __state = __instance.m_damageSelf;
                __instance.m_damageSelf = 0f;
            }
            catch (Exception e)
            {
                Quiet.Once("FireWear338: Aoe.OnHit prefix", e);
            }
        }

        private static void Postfix(Aoe __instance, Collider collider, bool __result, float __state)
        {
            // Only hits that OnHit reports as landed are counted.
            if (!__result || __instance == null || collider == null) return;
            try
            {
                var lp = Player.m_localPlayer;
                if (lp == null) return;
                if (__instance.GetComponentInParent<Fireplace>() == null) return;
                var hitObj = Projectile.FindHitObject(collider);
                if (hitObj == null || hitObj != lp.gameObject) return;
                FireWear.LocalPlayerHits++;
                if (FireWear.DrivenHit) FireWear.DrivenHits++;
                // __state is positive only when the prefix actually zeroed the self-damage.
                if (__state > 0f) FireWear.SparedHits++;
            }
            catch (Exception e)
            {
                Quiet.Once("FireWear338: Aoe.OnHit postfix", e);
            }
        }

        // Always restore damageSelf so the change does not outlive this hit.
        private static Exception Finalizer(Aoe __instance, float __state, Exception __exception)
        {
            if (__state > 0f && __instance != null) __instance.m_damageSelf = __state;
            // Returning the exception unchanged lets Harmony rethrow it after the restore.
            return __exception;
        }
    }
}
