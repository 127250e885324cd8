using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    [HarmonyPatch(typeof(RandEventSystem), "Awake")]
    internal static class RandEventSystem_Awake_RaidCircle
    {
        /// <summary>
        /// Prepare returns false when the target method is missing, and Harmony then skips this
        /// patch instead of failing.
        /// </summary>
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(RandEventSystem), "Awake") != null;
        }

        private static void Postfix()
        {
            // Each failure is logged once under its own key, and the exception never reaches the
            // game's own call.
            try { RaidCircle.Reset(); }
            catch (Exception ex) { PrireTo.Quiet.Once("Raid circle: reset", ex); }
        }
    }

    [HarmonyPatch(typeof(RandEventSystem), "Start")]
    internal static class RandEventSystem_Start_RaidCircle
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(RandEventSystem), "Start") != null;
        }

        private static void Postfix()
        {
            try { RaidCircle.Register(); }
            catch (Exception ex) { PrireTo.Quiet.Once("Raid circle: register", ex); }
        }
    }

    [HarmonyPatch(typeof(RandEventSystem), "SetRandomEvent", new Type[] { typeof(RandomEvent), typeof(Vector3) })]
    internal static class RandEventSystem_SetRandomEvent_RaidCircle
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(RandEventSystem), "SetRandomEvent",
                new Type[] { typeof(RandomEvent), typeof(Vector3) }) != null;
        }

        // Low priority lets other prefixes run first and possibly cancel the start before this one
        // sees it.
        [HarmonyPriority(Priority.Low)]
        private static void Prefix(RandomEvent ev, Vector3 pos, bool __runOriginal)
        {
            // Skip when an earlier prefix has already cancelled the original call, so no raid
            // decision is made for an event that will not start.
            if (!__runOriginal)
                return;
            try { RaidCircle.BeforeStart(ev, pos); }
            catch (Exception ex) { PrireTo.Quiet.Once("Raid circle: decide", ex); }
        }

        // Runs last and after the named raid mods, so state is read once their changes to the
        // started event are in place.
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("examplemodder.valheim.custom_raids", "othermodder.persistentraids")]
        private static void Postfix(RandEventSystem __instance)
        {
            try
            {
                // Only the server records the started raid; other peers just refresh their local
                // view.
                if (RaidCircle.IsServer())
                    RaidCircle.AfterStart(__instance);
                else
                    RaidCircle.ClientRefresh(__instance);
            }
            catch (Exception ex) { PrireTo.Quiet.Once("Raid circle: start", ex); }
        }
    }

    [HarmonyPatch(typeof(RandEventSystem), "SendCurrentRandomEvent")]
    internal static class RandEventSystem_SendCurrent_RaidCircle
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(RandEventSystem), "SendCurrentRandomEvent") != null;
        }

        private static void Postfix(RandEventSystem __instance)
        {
            try { RaidCircle.OnSend(__instance); }
            catch (Exception ex) { PrireTo.Quiet.Once("Raid circle: send", ex); }
        }
    }

    [HarmonyPatch(typeof(RandEventSystem), "RPC_SetEvent")]
    internal static class RandEventSystem_RPCSetEvent_RaidCircle
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(RandEventSystem), "RPC_SetEvent") != null;
        }

        private static void Postfix(RandEventSystem __instance)
        {
            try { RaidCircle.ClientRefresh(__instance); }
            catch (Exception ex) { PrireTo.Quiet.Once("Raid circle: client", ex); }
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "SetEventCreature")]
    internal static class MonsterAI_SetEventCreature_RaidCircle
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(MonsterAI), "SetEventCreature") != null;
        }

        [HarmonyPriority(Priority.First)]
        private static void Postfix(MonsterAI __instance, bool despawn)
        {
            // Only event creatures flagged to despawn are stamped; a false flag leaves the ZDO
            // untouched.
            if (!despawn)
                return;
            try
            {
                ZNetView nv = __instance.GetComponent<ZNetView>();
                // Writing to a ZDO needs a valid view owned by this peer, so non-owners skip and
                // leave the stamp to the owner.
                if (nv == null || !nv.IsValid() || !nv.IsOwner())
                    return;
                RaidCircle.Stamp(nv.GetZDO());
            }
            catch (Exception ex) { PrireTo.Quiet.Once("Raid circle: raider stamp", ex); }
        }
    }
}
