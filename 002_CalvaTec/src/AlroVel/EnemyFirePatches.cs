/*
 * Harmony patches that let fire from enemy sources spread between building pieces through cinders,
 * and that set how fast that fire burns. A piece's fire ZDO is marked with a chain string, and
 * cinders inherit that mark. Several patches pair a Prefix that stores the calling object in
 * static fields on EF or Sparks with a Finalizer that clears it. Harmony runs the Finalizer even
 * when the original throws, so the stored object does not leak into later calls. Pieces that EF
 * reports as fireproof lose cinder ignition, Fire damage, and fire or cinder hit damage.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AlroVel
{
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class EnemyFire_Register
    {
        private static void Postfix()
        {
            try { EF.RegisterRpc(); }
            catch (Exception e) { EF.Warn("register", e); }
        }
    }

    [HarmonyPatch(typeof(CinderSpawner), "CanSpawnCinder", new Type[] { })]
    internal static class EnemyFire_CanSpawnCinder
    {
        private static void Postfix(CinderSpawner __instance, ref bool __result)
        {
            // Only a false result from the base game is reconsidered, so this patch can enable
            // cinder spawning but never turn it off.
            if (__result) return;
            try
            {
                EFCfg.Refresh();
                if (!EFCfg.Enabled) return;

                ZNetView view = EF.NViewOf(__instance);
                if (view == null) return;
                ZDO zdo = view.GetZDO();

                // A spawner with no chain string gets one tagging attempt, and the result is left
                // false if that attempt fails.
                if (zdo.GetString(EF.K_CHAIN, "").Length == 0 && !EF.TryTagRoot(__instance, view))
                    return;

                // The string is read again after the tagging attempt, and spawning is forced on
                // only when the ZDO now holds a non-empty chain string.
                if (zdo.GetString(EF.K_CHAIN, "").Length > 0)
                    __result = true;
            }
            catch (Exception e) { EF.Warn("canspawn", e); }
        }
    }

    [HarmonyPatch(typeof(CinderSpawner), "SpawnCinder")]
    internal static class EnemyFire_SpawnCinderContext
    {
        private static void Prefix(CinderSpawner __instance)
        {
            // The frame number is stored with the spawner so that Cinder.Setup can tell that it
            // ran inside this same SpawnCinder call.
            EF.CtxSpawner = __instance;
            EF.CtxFrame = Time.frameCount;
        }

        private static void Finalizer()
        {
            EF.CtxSpawner = null;
        }
    }

    [HarmonyPatch(typeof(Cinder), "Setup")]
    internal static class EnemyFire_CinderSetup
    {
        private static void Postfix(Cinder __instance)
        {
            CinderSpawner spawner = EF.CtxSpawner;
            // If the context is empty or comes from an earlier frame, the cinder was not made by a
            // tracked SpawnCinder call, so the cinder is left untagged.
            if (spawner == null || EF.CtxFrame != Time.frameCount) return;

            try
            {
                ZNetView view = EF.NViewOf(spawner);
                if (view == null) return;
                ChainInfo info = ChainInfo.Read(view.GetZDO());
                if (info == null) return;

                // The cinder receives the spawner's chain info plus the spawner's ZDO id in string
                // form.
                EF.TagCinder(__instance, info, EF.IdStr(view.GetZDO().m_uid));
            }
            catch (Exception e) { EF.Warn("cindersetup", e); }
        }
    }

    [HarmonyPatch(typeof(Cinder), "OnHit")]
    internal static class EnemyFire_CinderOnHit
    {
        private static bool Prefix(Cinder __instance, Collider collider, Vector3 point, Vector3 normal)
        {
            try
            {
                EFCfg.Refresh();
                if (!EFCfg.Enabled) return true;

                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) return true;

                ZDO zdo = view.GetZDO();
                ChainInfo info = ChainInfo.Read(zdo);
                if (info == null) return true;

                // When HandleCinderHit reports the hit as handled, the method returns false and
                // Harmony skips the original OnHit. Otherwise the original runs.
                return !EF.HandleCinderHit(__instance, zdo, info, collider, point, normal);
            }
            catch (Exception e)
            {
                EF.Warn("cinderhit", e);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(Cinder), "CanBurn")]
    internal static class EnemyFire_CanBurnFireproof
    {
        private static void Postfix(Collider collider, ref bool __result)
        {
            // Only a true result is reconsidered, so this patch can stop a burn but never start
            // one.
            if (!__result || collider == null) return;
            try
            {
                WearNTear wnt = collider.gameObject.GetComponentInParent<WearNTear>();
                if (wnt != null && EF.IsFireproof(wnt)) __result = false;
            }
            catch (Exception e) { EF.Warn("canburn", e); }
        }
    }

    [HarmonyPatch(typeof(Fire), "DoDamage")]
    internal static class EnemyFire_FireDamage
    {
        private static bool Prefix(Fire __instance, IDestructible toHit, out float[] __state)
        {
            __state = null;
            try
            {
                WearNTear wnt = toHit as WearNTear;
                if (wnt == null) return true;
                // Returning false skips the original DoDamage, so a fireproof piece takes no
                // damage from this tick at all.
                if (EF.IsFireproof(wnt)) return false;

                if (EFCfg.BurnSeconds <= 0f) return true;

                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) return true;
                if (view.GetZDO().GetString(EF.K_CHAIN, "").Length == 0) return true;

                // Fire and chop damage together make up the damage per tick that gets scaled.
                float perTick = __instance.m_fireDamage + __instance.m_chopDamage;
                if (perTick <= 0f || wnt.m_health <= 0f) return true;

                // The damage is scaled so the piece's current health is used up in about
                // BurnSeconds. For example, with health 200 and BurnSeconds 10 the target is 20
                // per second. With a dot interval of 1 and a per-tick damage of 100, the factor is
                // 0.2, so each tick deals 20. The clamp keeps the factor between 0.001 and 1,
                // which means damage can only be lowered, never raised.
                float targetPerSec = wnt.m_health / EFCfg.BurnSeconds;
                float factor = Mathf.Clamp(targetPerSec * Mathf.Max(__instance.m_dotInterval, 0.01f) / perTick, 0.001f, 1f);

                // The unscaled values are saved in __state so the Finalizer can restore them. This
                // keeps the scaling from building up over ticks and stops it from reaching other
                // targets.
                __state = new float[] { __instance.m_fireDamage, __instance.m_chopDamage };
                __instance.m_fireDamage *= factor;
                __instance.m_chopDamage *= factor;
            }
            catch (Exception e) { EF.Warn("firedamage", e); }
            return true;
        }

        private static void Finalizer(Fire __instance, float[] __state)
        {
            // A null __state means no scaling took place, so there is nothing to restore.
            if (__state == null) return;
            __instance.m_fireDamage = __state[0];
            __instance.m_chopDamage = __state[1];
        }
    }

    [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
    internal static class EnemyFire_FireproofDamage
    {
        private static void Prefix(WearNTear __instance, HitData hit)
        {
            try
            {
                if (hit == null) return;
                // A CinderFire hit has both its fire and chop damage zeroed. Any other hit is
                // handled only if it carries fire damage, and then only its fire part is cleared.
                bool chopHit = hit.m_hitType == HitData.HitType.CinderFire;
                if (!chopHit && hit.m_damage.m_fire <= 0f) return;
                if (!EF.IsFireproof(__instance)) return;

                hit.m_damage.m_fire = 0f;
                if (chopHit) hit.m_damage.m_chop = 0f;
            }
            catch (Exception e) { EF.Warn("fireproof", e); }
        }
    }

    [HarmonyPatch(typeof(Fire), "UpdateFire")]
    internal static class EnemyFire_PieceGone
    {
        private static void Postfix(Fire __instance)
        {
            try
            {
                ZNetView view = __instance.GetComponent<ZNetView>();
                // Only the ZDO owner checks the target piece, so a single client makes the destroy
                // decision.
                if (view == null || !view.IsValid() || !view.IsOwner()) return;

                ZDO zdo = view.GetZDO();
                string target = zdo.GetString(EF.K_PIECE, "");
                if (target.Length == 0) return;

                ZDOID pieceId;
                if (!EF.TryParseId(target, out pieceId)) return;

                ZDO pieceZdo = ZDOMan.instance.GetZDO(pieceId);
                // A piece counts as gone when its ZDO cannot be found or its health is 0 or less.
                // When the health value is missing it defaults to 1, so the piece counts as alive.
                if (pieceZdo == null || pieceZdo.GetFloat(ZDOVars.s_health, 1f) <= 0f)
                    ZNetScene.instance.Destroy(__instance.gameObject);
            }
            catch (Exception e) { EF.Warn("piecegone", e); }
        }
    }

    [HarmonyPatch(typeof(Player), "Repair")]
    internal static class EnemyFire_HammerPutsOut
    {
        private static void Prefix(Player __instance)
        {
            try
            {
                EFCfg.Refresh();
                // Only the local player's repair counts. This stops the fire-out message from
                // showing for other players.
                if (!EFCfg.Enabled || __instance != Player.m_localPlayer) return;

                Piece hovering = __instance.GetHoveringPiece();
                if (hovering == null) return;
                // Fire is put out only where the player has access under PrivateArea.
                if (!PrivateArea.CheckAccess(hovering.transform.position, 0f, false, false)) return;

                if (EF.ExtinguishNear(hovering) > 0)
                    __instance.Message(MessageHud.MessageType.TopLeft, "Fire put out", 0, null, false);
            }
            catch (Exception e) { EF.Warn("hammer", e); }
        }
    }

    [HarmonyPatch(typeof(Projectile), "Setup")]
    internal static class EnemyFire_ProjectileSparks
    {
        private static void Postfix(Projectile __instance, Character owner)
        {
            try
            {
                EFCfg.Refresh();
                if (!EFCfg.Enabled || __instance == null) return;
                // Sparks are added when either the global EnemySparks switch or the per-owner
                // DirectFor check allows them.
                if (!EFCfg.EnemySparks && !EFCfg.DirectFor(owner)) return;
                if (!EF.IsEnemy(owner)) return;
                if (__instance.m_damage.m_fire < EFCfg.SparkMinFire) return;
                // Projectiles that already carry a CinderSpawner are skipped, because they spread
                // fire through cinders already.
                if (__instance.GetComponentInChildren<CinderSpawner>() != null) return;

                Projectile p = __instance;
                // Delegate.Combine adds the spark handler after any existing m_onHit handlers
                // instead of replacing them. The lambda captures p so the handler knows which
                // projectile hit.
                p.m_onHit = (OnProjectileHit)Delegate.Combine(p.m_onHit,
                    new OnProjectileHit((Collider col, Vector3 hitPoint, bool water) =>
                        Sparks.OnProjectileHit(p, col, hitPoint, water)));
            }
            catch (Exception e) { EF.Warn("sparks setup", e); }
        }
    }

    [HarmonyPatch(typeof(Aoe), "OnHit", new Type[] { typeof(Collider), typeof(Vector3) })]
    internal static class EnemyFire_AoeSparks
    {
        private static void Postfix(Aoe __instance, Collider collider, Vector3 hitPoint, bool __result)
        {
            // Sparks are passed on only for hits that the original Aoe.OnHit accepted.
            if (!__result || __instance == null) return;
            Sparks.OnAoeHit(__instance, collider, hitPoint);
        }
    }

    [HarmonyPatch(typeof(Projectile), "SpawnOnHit")]
    internal static class EnemyFire_SpawnOnHitContext
    {
        private static void Prefix(Projectile __instance)
        {
            // The projectile and frame are kept so that objects spawned during SpawnOnHit, such as
            // the Aoe that JoinParentChain receives, can find their parent in the same frame.
            Sparks.SpawnParent = __instance;
            Sparks.SpawnFrame = Time.frameCount;
        }

        private static void Finalizer()
        {
            Sparks.SpawnParent = null;
        }
    }

    [HarmonyPatch(typeof(Aoe), "Setup")]
    internal static class EnemyFire_AoeJoinsChain
    {
        private static void Postfix(Aoe __instance)
        {
            Sparks.JoinParentChain(__instance);
        }
    }

    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    internal static class EnemyFire_MeleeSwing
    {
        /// <summary>
        /// Melee swing context is held from Prefix to Finalizer, which brackets the
        /// WearNTear.Damage calls that happen during the attack.
        /// </summary>
        private static void Prefix(Attack __instance) { Sparks.EnterMelee(__instance); }
        private static void Finalizer() { Sparks.ExitMelee(); }
    }

    [HarmonyPatch(typeof(Attack), "DoAreaAttack")]
    internal static class EnemyFire_AreaSwing
    {
        /// <summary>
        /// Area attacks use the same enter/exit bracket as melee attacks.
        /// </summary>
        private static void Prefix(Attack __instance) { Sparks.EnterMelee(__instance); }
        private static void Finalizer() { Sparks.ExitMelee(); }
    }

    [HarmonyPatch(typeof(WearNTear), "Damage", new Type[] { typeof(HitData) })]
    internal static class EnemyFire_MeleeSparks
    {
        // Runs before the damage is applied, so Sparks sees the HitData before WearNTear.Damage
        // processes it.
        private static void Prefix(WearNTear __instance, HitData hit)
        {
            Sparks.OnMeleeHit(__instance, hit);
        }
    }
}
