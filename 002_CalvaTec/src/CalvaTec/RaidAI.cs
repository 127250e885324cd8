using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CalvaTec
{
    [HarmonyPatch(typeof(BaseAI), "FindRandomStaticTarget", new Type[] { typeof(float) })]
    internal static class BaseAI_FindRandomStaticTarget_RaidAI
    {
        static bool Prepare() { return AccessTools.Method(typeof(BaseAI), "FindRandomStaticTarget", new Type[] { typeof(float) }) != null; }
        private static bool Prefix(BaseAI __instance, float maxDistance, ref StaticTarget __result)
        {
            try
            {
                // For monsters not in breach mode the game's own search runs unchanged.
                if (!RaidAI.BreachFor(__instance)) return true;
                // The result replaces the game's pick and the original is skipped; any error falls
                // back to the original method.
                __result = RaidAI.WeightedRandom(__instance as MonsterAI, maxDistance);
                return false;
            }
            catch (Exception ex)
            {
                PrireTo.Quiet.Once("Raid AI: breach pick", ex);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(BaseAI), "FindClosestStaticPriorityTarget")]
    internal static class BaseAI_FindClosestStaticPriorityTarget_RaidAI
    {
        static bool Prepare() { return AccessTools.Method(typeof(BaseAI), "FindClosestStaticPriorityTarget", Type.EmptyTypes) != null; }
        private static bool Prefix(BaseAI __instance, ref StaticTarget __result)
        {
            try
            {
                if (!RaidAI.BreachFor(__instance)) return true;
                // Breach monsters get the priority target from RaidAI instead of the game's
                // closest search.
                __result = RaidAI.ClosestPriority(__instance as MonsterAI);
                return false;
            }
            catch (Exception ex)
            {
                PrireTo.Quiet.Once("Raid AI: priority target", ex);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    internal static class MonsterAI_UpdateTarget_RaidAI
    {
        static bool Prepare() { return AccessTools.Method(typeof(MonsterAI), "UpdateTarget", null, null) != null; }
        private static void Prefix(MonsterAI __instance)
        {
            // The stuck check runs before the target update so that update sees its result.
            try { if (RaidAI.BreachFor(__instance)) RaidAI.StuckCheck(__instance); }
            catch (Exception ex) { PrireTo.Quiet.Once("Raid AI: stuck check", ex); }
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
    internal static class SpawnSystem_UpdateSpawnList_RaidAI
    {
        static bool Prepare() { return AccessTools.Method(typeof(SpawnSystem), "UpdateSpawnList", null, null) != null; }
        /// <summary>
        /// Records whether the event spawn list is being built; the Postfix resets it so ordinary
        /// spawning never sees a stale true.
        /// </summary>
        private static void Prefix(bool eventSpawners) { RaidAI.InEventList = eventSpawners; }
        private static void Postfix() { RaidAI.InEventList = false; }
    }

    [HarmonyPatch(typeof(SpawnSystem), "FindBaseSpawnPoint")]
    internal static class SpawnSystem_FindBaseSpawnPoint_RaidAI
    {
        static bool Prepare() { return AccessTools.Method(typeof(SpawnSystem), "FindBaseSpawnPoint", null, null) != null; }
        private static bool Prefix(SpawnSystem __instance, SpawnSystem.SpawnData spawn, List<Player> allPlayers,
            ref Vector3 spawnCenter, ref Player targetPlayer, ref bool __result)
        {
            try
            {
                Vector3 c;
                Player player;
                int code = RaidAI.OneBearing(__instance, spawn, allPlayers, out c, out player);
                // A negative code leaves the spawn point to the game; otherwise 1 means success
                // and any other value means failure.
                if (code < 0) return true;
                spawnCenter = c;
                targetPlayer = player;
                __result = code == 1;
                return false;
            }
            catch (Exception ex)
            {
                PrireTo.Quiet.Once("Raid AI: one bearing", ex);
                return true;
            }
        }
    }


    [HarmonyPatch(typeof(Pathfinding), "Buildtiles")]
    internal static class Pathfinding_Buildtiles_RaidAI
    {
        static bool Prepare() { return AccessTools.Method(typeof(Pathfinding), "Buildtiles", null, null) != null; }
        private static void Prefix(Pathfinding __instance)
        {
            // Runs before tiles are rebuilt so path data can be refreshed after building; errors
            // are logged once and the game's build continues.
            try { RaidAI.BeforeBuildtiles(__instance); }
            catch (Exception ex) { PrireTo.Quiet.Once("Raid AI: path refresh", ex); }
        }
    }

    [HarmonyPatch]
    internal static class Pathfinding_BuildCost_RaidAI
    {
        /// <summary>
        /// Both tile building and link rebuilding are wrapped so the build cost is measured for
        /// each; a missing method is simply left out.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            List<MethodBase> list = new List<MethodBase>();
            MethodInfo t = AccessTools.Method(typeof(Pathfinding), "BuildTile", null, null);
            MethodInfo l = AccessTools.Method(typeof(Pathfinding), "RebuildLinks", null, null);
            if (t != null) list.Add(t);
            if (l != null) list.Add(l);
            return list;
        }
        static bool Prepare() { return AccessTools.Method(typeof(Pathfinding), "BuildTile", null, null) != null; }
        private static void Prefix() { RaidAI.BuildStart(); }
        private static void Postfix(MethodBase __originalMethod)
        {
            // Tells BuildEnd whether the finished call was BuildTile or RebuildLinks.
            try { RaidAI.BuildEnd(__originalMethod != null && __originalMethod.Name == "BuildTile"); }
            catch (Exception ex) { PrireTo.Quiet.Once("Raid AI: build cost", ex); }
        }
    }
}
