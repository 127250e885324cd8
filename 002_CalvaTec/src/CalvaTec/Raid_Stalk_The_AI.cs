/*
 * Hooks monster targeting, raid spawn placement and pathfinding builds into RaidAI. The targeting
 * prefixes replace vanilla's result only while RaidAI.BreachFor is true for that AI, and otherwise
 * let the original run. The spawn patches set RaidAI.InEventList around UpdateSpawnList, and let
 * RaidAI.OneBearing supply the spawn point and target player or defer to vanilla. The pathfinding
 * patches call RaidAI before tile rebuilds and around each tile or link build. Each Prepare skips
 * its patch when the target method cannot be found.
 */
using HarmonyLib;
using System;

namespace CalvaTec
{
    // ========== Weighted target pick ==========
    //
    // During a breach the random static target comes from RaidAI's weighted pick instead of vanilla's.
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.FindRandomStaticTarget), new Type[] { typeof(float) })]
    static class BaseAI_FindRandomStaticTarget_RaidAI
    {
        // Harmony skips this patch if the float overload is absent.
        static bool Prepare()
            => AccessTools.Method(typeof(BaseAI), nameof(BaseAI.FindRandomStaticTarget), new Type[] { typeof(float) }) != null;

        static bool Prefix(BaseAI __instance, float maxDistance, ref StaticTarget __result)
        {
            try
            {
                // Returning true lets vanilla pick when the monster is not breaching.
                if (!RaidAI.BreachFor(__instance)) return true;

                // RaidAI's pick becomes the result, and false skips the original.
                __result = RaidAI.WeightedRandom((MonsterAI)__instance, maxDistance);
                return false;
            }
            catch (Exception e) { PrireTo.Quiet.Once("Raid AI: breach pick", e); }

            // After an exception, vanilla picks as usual.
            return true;
        }
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.FindClosestStaticPriorityTarget))]
    static class BaseAI_FindClosestStaticPriorityTarget_RaidAI
    {
        static bool Prepare()
            => AccessTools.Method(typeof(BaseAI), nameof(BaseAI.FindClosestStaticPriorityTarget), Type.EmptyTypes) != null;

        static bool Prefix(BaseAI __instance, ref StaticTarget __result)
        {
            try
            {
                if (!RaidAI.BreachFor(__instance)) return true;

                // A breaching monster's priority target comes from RaidAI instead of vanilla.
                __result = RaidAI.ClosestPriority((MonsterAI)__instance);
                return false;
            }
            catch (Exception e) { PrireTo.Quiet.Once("Raid AI: priority target", e); }

            return true;
        }
    }

    // ========== Stuck check ==========
    //
    // Runs before every target update of a breaching monster.
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateTarget))]
    static class MonsterAI_UpdateTarget_RaidAI
    {
        static bool Prepare()
            => AccessTools.Method(typeof(MonsterAI), nameof(MonsterAI.UpdateTarget)) != null;

        static void Prefix(MonsterAI __instance)
        {
            try
            {
                // A void prefix, so UpdateTarget always runs after the stuck check.
                if (RaidAI.BreachFor(__instance)) RaidAI.StuckCheck(__instance);
            }
            catch (Exception e) { PrireTo.Quiet.Once("Raid AI: stuck check", e); }
        }
    }

    // ========== One bearing for the raid ==========
    //
    // Marks whether the spawn list being updated is the event list, and lets RaidAI pick the spawn
    // point and the target player for it.
    [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawnList))]
    static class SpawnSystem_UpdateSpawnList_RaidAI
    {
        static bool Prepare()
            => AccessTools.Method(typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawnList)) != null;

        /// <summary>
        /// The flag mirrors the eventSpawners argument for the duration of the call.
        /// </summary>
        static void Prefix(bool eventSpawners) => RaidAI.InEventList = eventSpawners;

        /// <summary>
        /// Cleared afterward so later spawn work does not see a stale true.
        /// </summary>
        static void Postfix() => RaidAI.InEventList = false;
    }
    [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.FindBaseSpawnPoint))]
    static class SpawnSystem_FindBaseSpawnPoint_RaidAI
    {
        static bool Prepare()
            => AccessTools.Method(typeof(SpawnSystem), nameof(SpawnSystem.FindBaseSpawnPoint)) != null;

        static bool Prefix(SpawnSystem __instance, SpawnSystem.SpawnData spawn,
            System.Collections.Generic.List<Player> allPlayers,
            ref UnityEngine.Vector3 spawnCenter, ref Player targetPlayer, ref bool __result)
        {
            try
            {
                UnityEngine.Vector3 at;
                Player owner;
                // A negative result defers to vanilla. Otherwise RaidAI's point and player are
                // used.
                int used = RaidAI.OneBearing(__instance, spawn, allPlayers, out at, out owner);
                if (used < 0) return true;

                spawnCenter = at;
                targetPlayer = owner;
                // Only 1 reports success. Any other non-negative value still writes spawnCenter
                // and targetPlayer but returns false.
                __result = used == 1;
                return false;
            }
            catch (Exception e) { PrireTo.Quiet.Once("Raid AI: one bearing", e); }

            return true;
        }
    }

    // ========== Path refresh ==========

    [HarmonyPatch(typeof(Pathfinding), nameof(Pathfinding.Buildtiles))]
    static class Pathfinding_Buildtiles_RaidAI
    {
        static bool Prepare()
            => AccessTools.Method(typeof(Pathfinding), nameof(Pathfinding.Buildtiles)) != null;

        static void Prefix(Pathfinding __instance)
        {
            // Runs before each Buildtiles call.
            try { RaidAI.BeforeBuildtiles(__instance); }
            catch (Exception e) { PrireTo.Quiet.Once("Raid AI: path refresh", e); }
        }
    }

    // ========== Path build cost ==========
    //
    // Brackets each tile build and link rebuild so RaidAI can measure it.

    [HarmonyPatch]
    static class Pathfinding_BuildCost_RaidAI
    {
        /// <summary>
        /// Patches BuildTile and RebuildLinks, leaving out whichever cannot be found.
        /// </summary>
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            var l = new System.Collections.Generic.List<System.Reflection.MethodBase>();
            var build = AccessTools.Method(typeof(Pathfinding), nameof(Pathfinding.BuildTile));
            var links = AccessTools.Method(typeof(Pathfinding), "RebuildLinks");
            if (build != null) l.Add(build);
            if (links != null) l.Add(links);
            return l;
        }

        /// <summary>
        /// Only BuildTile is required, so the patch still applies if RebuildLinks is missing.
        /// </summary>
        static bool Prepare()
            => AccessTools.Method(typeof(Pathfinding), nameof(Pathfinding.BuildTile)) != null;

        static void Prefix()
        {
            RaidAI.BuildStart();
        }

        static void Postfix(System.Reflection.MethodBase __originalMethod)
        {
            try
            {
                // Passes true for a tile build and false for a link rebuild.
                RaidAI.BuildEnd(__originalMethod != null && __originalMethod.Name == nameof(Pathfinding.BuildTile));
            }
            catch (Exception e) { PrireTo.Quiet.Once("Raid AI: build cost", e); }
        }
    }
}
