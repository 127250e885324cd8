/*
 * Hooks the event system's lifecycle into RaidSpread through Harmony patches: awake and save,
 * setting or clearing an event, the fixed-step tick, the current-event send, reset, valid spawn
 * points, the client set-event RPC and event activation. Most hooks wrap their RaidSpread calls in
 * try/catch and pass errors to Quiet.Once instead of letting them reach the game method. Patches
 * on optional methods use Prepare to skip themselves when the method is absent. The SetRandomEvent
 * prefix keeps the running raid in __state so its postfix can compare it afterwards. Two more
 * patches target methods in other assemblies, found by type name, and apply only when those types
 * are loaded.
 */
using System;
using System.Collections.Generic;
using PrireTo;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // Resets the raid state when the event system wakes up and writes it when the world is saved.
    [HarmonyPatch]
    internal static class RandEventSystem_Awake_RaidSpread
    {
        /// <summary>
        /// TargetMethods lets one class patch both methods; a method that is not found is left out
        /// of the list, so Harmony patches only the ones present.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            List<System.Reflection.MethodBase> targets = new List<System.Reflection.MethodBase>();
            System.Reflection.MethodInfo awake = AccessTools.Method(typeof(RandEventSystem), "Awake");
            System.Reflection.MethodInfo save = AccessTools.Method(typeof(RandEventSystem), "PrepareSave");
            if (awake != null) targets.Add(awake);
            if (save != null) targets.Add(save);
            return targets;
        }

        /// <summary>
        /// Harmony passes __originalMethod so one postfix can tell which target ran: PrepareSave
        /// writes the raid state, and any other target, here Awake, resets it.
        /// </summary>
        private static void Postfix(RandEventSystem __instance, System.Reflection.MethodBase __originalMethod)
        {
            try
            {
                if (__originalMethod != null && __originalMethod.Name == "PrepareSave")
                    RaidSpread.WriteSave(__instance);
                else
                    RaidSpread.Reset();
            }
            catch (Exception ex) { PrireTo.Quiet.Once("Raids: awake/save", ex); }
        }
    }

    [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.SetRandomEvent),
        new[] { typeof(RandomEvent), typeof(Vector3) })]
    internal static class RandEventSystem_SetRandomEvent_RaidSpread
    {
        // Pins the overload taking a RandomEvent and a Vector3; when that overload is absent
        // Prepare returns false and the patch is skipped instead of failing.
        private static bool Prepare() =>
            AccessTools.Method(typeof(RandEventSystem), nameof(RandEventSystem.SetRandomEvent),
                new[] { typeof(RandomEvent), typeof(Vector3) }) != null;

        // Ordering after the two listed patch owners at last priority means __runOriginal already
        // reflects their decision when this prefix runs.
        [HarmonyAfter("asharppen.valheim.custom_raids", "cjayride.persistentraids")]
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(
            RandEventSystem __instance, RandomEvent ev, Vector3 pos, bool __runOriginal, out RandomEvent __state)
        {
            // __state is an out parameter, so it must be set on every path; null tells the postfix
            // there is no raid to compare.
            __state = null;
            // If another patch already skipped SetRandomEvent, leave it skipped and touch nothing.
            if (!__runOriginal) return false;

            // Fail open: an error in the raid check lets the event through.
            bool run = true;
            try { run = RaidSpread.BeforeSet(__instance, ev, pos); }
            catch (Exception ex) { PrireTo.Quiet.Once("Raids: start", ex); }
            // The current raid is captured only when the call will run; a null ev is treated as a
            // stop, so BeforeStop sees the raid that is about to end.
            if (run)
            {
                __state = RaidSpread.SlotRaid(__instance);
                if (ev == null)
                {
                    try { RaidSpread.BeforeStop(__instance, __state); }
                    catch (Exception ex) { PrireTo.Quiet.Once("Raids: stop", ex); }
                }
            }
            // Returning false skips the original SetRandomEvent, and later prefixes then see
            // __runOriginal as false.
            return run;
        }

        // Example: raid A was captured in __state; if SlotRaid now returns B or null, Stops rises
        // by one, and if it still returns A nothing is counted.
        private static void Postfix(RandEventSystem __instance, RandomEvent ev, RandomEvent __state)
        {
            try
            {
                // Count a stop when the raid that was running before the call is gone afterwards.
                if (__state != null && RaidSpread.SlotRaid(__instance) != __state) RaidSpread.Stops += 1;
                // AfterSet runs whether or not a stop was counted, including when __state is null
                // because the prefix skipped the call.
                RaidSpread.AfterSet(__instance, ev, __state);
            }
            catch (Exception ex) { PrireTo.Quiet.Once("Raids: after start/stop", ex); }
        }
    }

    // Advances the raid timers once per fixed step.
    [HarmonyPatch(typeof(RandEventSystem), "FixedUpdate")]
    internal static class RandEventSystem_FixedUpdate_RaidSpread
    {
        private static bool Prepare() => AccessTools.Method(typeof(RandEventSystem), "FixedUpdate") != null;

        private static void Prefix(RandEventSystem __instance)
        {
            // Runs before the original FixedUpdate, passing the fixed step length so the timers
            // advance by the same amount on each physics step.
            try { RaidSpread.Tick(__instance, Time.fixedDeltaTime); }
            catch (Exception ex) { PrireTo.Quiet.Once("Raids: fixed update", ex); }
        }
    }

    [HarmonyPatch(typeof(RandEventSystem), "SendCurrentRandomEvent")]
    internal static class RandEventSystem_SendCurrent_RaidSpread
    {
        private static bool Prepare() =>
            AccessTools.Method(typeof(RandEventSystem), "SendCurrentRandomEvent") != null;

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(RandEventSystem __instance)
        {
            // Clients fall through to the original send unchanged; only the server may suppress or
            // split it.
            if (!RaidSpread.IsServer()) return true;
            // While a raid is ending, send nothing.
            if (RaidSpread.Ending) return false;
            try
            {
                // When the event was sent to each player separately, the vanilla broadcast is skipped.
                if (RaidSpread.SendPerPeer(__instance)) return false;
                // Reached only when the per-peer send did not handle the event, so the broadcast
                // is noted just before the original runs.
                RaidSpread.NoteBroadcast(__instance);
                return true;
            }
            catch (Exception ex) { PrireTo.Quiet.Once("Raids: per-player send", ex); return true; }
        }
    }

    [HarmonyPatch(typeof(RandEventSystem), "ResetRandomEvent")]
    internal static class RandEventSystem_Reset_RaidSpread
    {
        private static bool Prepare() =>
            AccessTools.Method(typeof(RandEventSystem), "ResetRandomEvent") != null;

        private static void Prefix(RandEventSystem __instance)
        {
            // As a prefix, ResetAll runs while the instance still holds its state from before the
            // reset.
            try { RaidSpread.ResetAll(__instance); }
            catch (Exception ex) { PrireTo.Quiet.Once("Raids: stopevent", ex); }
        }
    }

    // Removes spots where a raid may not start from the list the event system picks from.
    [HarmonyPatch(typeof(RandEventSystem), "GetValidEventPoints")]
    internal static class RandEventSystem_ValidPoints_RaidSpread
    {
        private static bool Prepare() =>
            AccessTools.Method(typeof(RandEventSystem), "GetValidEventPoints") != null;

        private static void Postfix(RandEventSystem __instance, List<Vector3> __result)
        {
            // __result is the list the original built; filtering it in place changes what the
            // caller receives, since that same list object is returned.
            try { RaidSpread.FilterPoints(__instance, __result); }
            catch (Exception ex) { PrireTo.Quiet.Once("Raids: spots", ex); }
        }
    }

    // Custom Raids refuses to roll while an event is active; let its roll go on when the raid spread allows it.
    [HarmonyPatch]
    internal static class CustomRaids_DontStartWhileActive_RaidSpread
    {
        /// <summary>
        /// Set by Prepare and returned by TargetMethod; Harmony calls Prepare first, so the field
        /// is filled in by then.
        /// </summary>
        private static System.Reflection.MethodBase s_target;

        private static bool Prepare()
        {
            // TypeByName returns null when that assembly is not loaded, and the patch is then
            // skipped.
            Type patchType = AccessTools.TypeByName("Valheim.CustomRaids.Patches.RandEventSystem_StartRandomEvent_Patch");
            if (patchType != null)
            {
                foreach (System.Reflection.MethodInfo method in AccessTools.GetDeclaredMethods(patchType))
                {
                    // Matches by name, a bool return and no parameters, taking the first declared
                    // match.
                    if (method.Name == "DontStartWhileActive" && method.ReturnType == typeof(bool)
                        && method.GetParameters().Length == 0)
                    {
                        s_target = method;
                        break;
                    }
                }
            }
            return s_target != null;
        }

        private static System.Reflection.MethodBase TargetMethod() => s_target;

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(ref bool __result)
        {
            try
            {
                // When RollMayGoOn is false the other check runs unchanged; otherwise it is
                // skipped, its result is forced to true and the bypass is counted.
                if (!RaidSpread.RollMayGoOn()) return true;
                RaidSpread.RollBypassed++;
                __result = true;
                return false;
            }
            catch (Exception ex) { PrireTo.Quiet.Once("Raids: Custom Raids roll", ex); return true; }
        }
    }

    // Persistent Raids' start prefix is skipped on a server running several raids at once.
    [HarmonyPatch]
    internal static class PersistentRaids_Stash_RaidSpread
    {
        private static System.Reflection.MethodBase s_target;

        private static bool Prepare()
        {
            Type patchType = AccessTools.TypeByName("Cjayride.PersistentRaids.PatchStartRandomEvent");
            if (patchType != null)
            {
                foreach (System.Reflection.MethodInfo method in AccessTools.GetDeclaredMethods(patchType))
                {
                    // Takes the first declared method named Prefix that returns void.
                    if (method.Name == "Prefix" && method.ReturnType == typeof(void))
                    {
                        s_target = method;
                        break;
                    }
                }
            }
            return s_target != null;
        }

        private static System.Reflection.MethodBase TargetMethod() => s_target;

        /// <summary>
        /// Returning false skips that prefix only on a server with Multi set; clients and servers
        /// without Multi keep it.
        /// </summary>
        private static bool Prefix() => !RaidSpread.IsServer() || !RaidSpread.Multi;
    }

    [HarmonyPatch(typeof(RandEventSystem), "RPC_SetEvent")]
    internal static class RandEventSystem_RPCSetEvent_RaidSpread
    {
        private static bool Prepare() =>
            AccessTools.Method(typeof(RandEventSystem), "RPC_SetEvent") != null;

        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("asharppen.valheim.custom_raids")]
        private static void Prefix(RandEventSystem __instance, string eventName, Vector3 pos, bool __runOriginal)
        {
            // When an earlier prefix has already cancelled the RPC, the client-side switch is not
            // applied either.
            if (!__runOriginal) return;
            try { RaidSpread.ClientSetEvent(__instance, eventName, pos); }
            catch (Exception ex) { PrireTo.Quiet.Once("Raids: client switch", ex); }
        }
    }

    [HarmonyPatch(typeof(RandomEvent), "OnActivate")]
    internal static class RandomEvent_OnActivate_RaidSpread
    {
        private static bool Prepare() => AccessTools.Method(typeof(RandomEvent), "OnActivate") != null;

        private static void Prefix(RandomEvent __instance)
        {
            // Both calls share one try, so an error in BeforeActivate also skips NoteActivation.
            try { RaidSpread.BeforeActivate(__instance); RaidSpread.NoteActivation(__instance); }
            catch (Exception ex) { PrireTo.Quiet.Once("Raids: message", ex); }
        }

        private static void Postfix(RandomEvent __instance)
        {
            // Runs after the original OnActivate, pairing with BeforeActivate in the prefix.
            try { RaidSpread.AfterActivate(__instance); }
            catch (Exception ex) { PrireTo.Quiet.Once("Raids: message", ex); }
        }
    }
}
