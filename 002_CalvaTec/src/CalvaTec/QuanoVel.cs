/*
 * Harmony patches on creature AI and the random event system keep a creature in a raid when
 * RaidPersist says it should stay. For such a creature they block despawning, keep the alert and
 * hunt flags from being cleared, stop fleeing, and cancel despawn-in-day, and after each AI update
 * they re-apply fight behaviour. Creature setup (Awake and SetEventCreature) goes through
 * AfterAwakeOrMark, and each RandEventSystem FixedUpdate drives ServerTick. Each Prepare checks
 * that the target overload exists, so a missing method leaves that patch out. Each prefix catches
 * its own exceptions, reports them once through Quiet.Once, and then lets the game's method run.
 */
using System;
using HarmonyLib;
using UnityEngine;
using PrireTo;

namespace CalvaTec
{
    // --------------------------------------------------------------------- persistent raid over the day
    [HarmonyPatch(typeof(BaseAI), "MoveAwayAndDespawn", new Type[] { typeof(float), typeof(bool) })]
    internal static class BaseAI_MoveAwayAndDespawn_RaidPersist
    {
        // Harmony skips the whole patch when Prepare returns false, so a game build without this
        // overload stays unpatched instead of failing at load.
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(BaseAI), "MoveAwayAndDespawn", new Type[] { typeof(float), typeof(bool) }) != null;
        }

        // ___m_character and ___m_nview are the instance's private fields, injected by Harmony;
        // returning false skips the original, so the creature neither moves away nor despawns.
        private static bool Prefix(BaseAI __instance, Character ___m_character, ZNetView ___m_nview)
        {
            try
            {
                // A missing character, or a creature RaidPersist does not keep, falls through to
                // the game's own despawn.
                if (___m_character == null || !RaidPersist.ShouldPersist(___m_character, __instance as MonsterAI, ___m_nview)) return true;
                // Counts each despawn this patch has cancelled.
                RaidPersist.DespawnBlocked++;
                return false;
            }
            catch (Exception ex)
            {
                Quiet.Once("Raid persist: keep", ex);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "HuntPlayer")]
    internal static class MonsterAI_HuntPlayer_RaidPersist
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(MonsterAI), "HuntPlayer", Type.EmptyTypes) != null;
        }

        private static bool Prefix(MonsterAI __instance, ref bool __result, Character ___m_character, ZNetView ___m_nview)
        {
            try
            {
                if (!RaidPersist.ShouldKeepHunt(__instance, ___m_character, ___m_nview)) return true;
                // A hunt may be kept and still be left to the game: a creature set to despawn in
                // day, during daytime, goes to the original HuntPlayer unless NightMonstersKept is
                // set. For example, a night creature at noon with NightMonstersKept false runs the
                // original.
                if (__instance.DespawnInDay() && EnvMan.IsDay() && !RaidPersist.NightMonstersKept) return true;
                // Reports that the creature is hunting and skips the original, so the game cannot
                // decide otherwise.
                __result = true;
                return false;
            }
            catch (Exception ex)
            {
                Quiet.Once("Raid persist: hunt", ex);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(BaseAI), "SetAlerted", new Type[] { typeof(bool) })]
    internal static class BaseAI_SetAlerted_RaidPersist
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(BaseAI), "SetAlerted", new Type[] { typeof(bool) }) != null;
        }

        private static bool Prefix(BaseAI __instance, bool alert, Character ___m_character, ZNetView ___m_nview)
        {
            // Only requests that clear the alert are checked; setting it always passes through.
            if (alert) return true;
            try
            {
                // Returning false drops the clear, so a kept creature stays alerted.
                return !RaidPersist.ShouldKeepHunt(__instance, ___m_character, ___m_nview);
            }
            catch (Exception ex)
            {
                Quiet.Once("Raid persist: alert", ex);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(BaseAI), "SetHuntPlayer", new Type[] { typeof(bool) })]
    internal static class BaseAI_SetHuntPlayer_RaidPersist
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(BaseAI), "SetHuntPlayer", new Type[] { typeof(bool) }) != null;
        }

        private static bool Prefix(BaseAI __instance, bool hunt, Character ___m_character, ZNetView ___m_nview)
        {
            // As with the alert, only clearing the hunt flag is intercepted.
            if (hunt) return true;
            try
            {
                return !RaidPersist.ShouldKeepHunt(__instance, ___m_character, ___m_nview);
            }
            catch (Exception ex)
            {
                Quiet.Once("Raid persist: hunt flag", ex);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(BaseAI), "Flee", new Type[] { typeof(float), typeof(Vector3) })]
    internal static class BaseAI_Flee_RaidPersist
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(BaseAI), "Flee", new Type[] { typeof(float), typeof(Vector3) }) != null;
        }

        private static bool Prefix(BaseAI __instance, ref bool __result, Character ___m_character, ZNetView ___m_nview)
        {
            try
            {
                if (!RaidPersist.ShouldKeepHunt(__instance, ___m_character, ___m_nview)) return true;
                // Flee reports that no flee happened, and the original never runs, so a kept
                // creature holds its ground.
                __result = false;
                return false;
            }
            catch (Exception ex)
            {
                Quiet.Once("Raid persist: flee", ex);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI", new Type[] { typeof(float) })]
    internal static class MonsterAI_UpdateAI_RaidPersist
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(MonsterAI), "UpdateAI", new Type[] { typeof(float) }) != null;
        }

        // Runs after the game's own AI tick, so these steps override whatever that tick decided.
        // They run in a fixed order: fight settings, then chase, then persistence.
        private static void Postfix(MonsterAI __instance, Character ___m_character, ZNetView ___m_nview)
        {
            try
            {
                if (!RaidPersist.ShouldKeepHunt(__instance, ___m_character, ___m_nview)) return;
                RaidPersist.EnforceFightAi(__instance);
                RaidPersist.ApplyLateChase(__instance);
                RaidPersist.LatePersist(__instance, ___m_nview);
            }
            catch (Exception ex)
            {
                Quiet.Once("Raid persist: fight AI", ex);
            }
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "Awake")]
    internal static class MonsterAI_Awake_RaidPersist
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(MonsterAI), "Awake") != null;
        }

        private static void Postfix(MonsterAI __instance)
        {
            try
            {
                // Awake and SetEventCreature both end here, so a creature is handled when it is
                // created and again when it is marked as an event creature.
                RaidPersist.AfterAwakeOrMark(__instance);
            }
            catch (Exception ex)
            {
                Quiet.Once("Raid persist: awake", ex);
            }
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "SetEventCreature", new Type[] { typeof(bool) })]
    internal static class MonsterAI_SetEventCreature_RaidPersist
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(MonsterAI), "SetEventCreature", new Type[] { typeof(bool) }) != null;
        }

        private static void Postfix(MonsterAI __instance)
        {
            try
            {
                RaidPersist.AfterAwakeOrMark(__instance);
            }
            catch (Exception ex)
            {
                Quiet.Once("Raid persist: mark", ex);
            }
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "SetDespawnInDay", new Type[] { typeof(bool) })]
    internal static class MonsterAI_SetDespawnInDay_RaidPersist
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(MonsterAI), "SetDespawnInDay", new Type[] { typeof(bool) }) != null;
        }

        private static void Prefix(MonsterAI __instance, ref bool despawn, Character ___m_character, ZNetView ___m_nview)
        {
            // Only a request to turn despawn-in-day on is reconsidered; turning it off is left
            // alone.
            if (!despawn) return;
            try
            {
                // despawn is passed by ref, so setting it to false before the original runs makes
                // the game store "no day despawn" for this creature.
                if (RaidPersist.KeepInDay(__instance, ___m_character, ___m_nview)) despawn = false;
            }
            catch (Exception ex)
            {
                Quiet.Once("Raid persist: day despawn", ex);
            }
        }
    }

    [HarmonyPatch(typeof(RandEventSystem), "FixedUpdate")]
    internal static class RandEventSystem_FixedUpdate_RaidPersist
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(RandEventSystem), "FixedUpdate") != null;
        }

        private static void Postfix(RandEventSystem __instance)
        {
            try
            {
                // Called once per RandEventSystem fixed update, after the game's own event logic
                // for that step.
                RaidPersist.ServerTick(__instance);
            }
            catch (Exception ex)
            {
                Quiet.Once("Raid persist: server tick", ex);
            }
        }
    }
}
