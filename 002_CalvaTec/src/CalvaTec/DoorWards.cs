/*
 * Lifts a door's ward check for the length of one hover, interact or use-item call and puts it
 * back afterwards, but only when ward_locks_doors is false. Each Door patch's Prefix calls Lift,
 * which clears m_checkGuardStone only if it was set, and hands the result through Harmony's
 * __state to the Finalizer, which calls Restore. A Harmony finalizer runs even when the patched
 * method throws, so a lifted flag is still put back. A late ZNetScene.Awake postfix runs Census
 * over the prefab list and logs how many door prefabs are warded and how many also hold a
 * container.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // ---------------------------------------------------------------------
    // Wards stop locking doors. With [qol] ward_locks_doors = false the
    // door's m_checkGuardStone flag is lifted while one of the Door
    // behaviours runs - interact, use item, hover text - and put back
    // afterwards.
    //
    // ward_locks_doors = true keeps the game as it is: the flag is never
    // touched.
    // ---------------------------------------------------------------------
    internal static class DoorWards
    {
        /// <summary>
        /// True only when a balance config is loaded and it turns WardLocksDoors off; with no
        /// config loaded, doors keep the game's behaviour.
        /// </summary>
        internal static bool Off
        {
            get { return PrireTo.Balance.Current != null && !PrireTo.Balance.Current.WardLocksDoors; }
        }

        internal static bool Lift(Door d)
        {
            // Returns false without touching a door that has no ward check, so Restore never sets
            // a flag that was false before the call.
            if (d == null || !d.m_checkGuardStone || !Off) return false;
            d.m_checkGuardStone = false;
            return true;
        }

        internal static void Restore(Door d, bool lifted)
        {
            // Only a true from Lift sets the flag again; false leaves the door as it was.
            if (lifted && d != null) d.m_checkGuardStone = true;
        }

        // Census over the prefab list: door prefabs that ask a ward, and door
        // prefabs that are also a container.
        internal static List<string> Census(ZNetScene scene, out int doorPrefabs, out List<string> withContainer)
        {
            List<string> warded = new List<string>();
            withContainer = new List<string>();
            doorPrefabs = 0;
            // With no scene or prefab list, the result is two empty lists and a count of zero.
            if (scene == null || scene.m_prefabs == null) return warded;
            foreach (GameObject p in scene.m_prefabs)
            {
                if (p == null) continue;
                // The true argument includes inactive children, so doors on disabled child objects
                // are counted too.
                Door[] ds = p.GetComponentsInChildren<Door>(true);
                if (ds.Length == 0) continue;
                doorPrefabs++;
                bool w = false;
                // A prefab with several Door components counts once in doorPrefabs, and is warded
                // if any one of them asks a ward.
                foreach (Door d in ds) if (d.m_checkGuardStone) w = true;
                if (w) warded.Add(p.name);
                // Containers are listed for every door prefab, warded or not.
                if (p.GetComponentInChildren<Container>(true) != null) withContainer.Add(p.name);
            }
            return warded;
        }
    }

    [HarmonyPatch(typeof(Door), "GetHoverText")]
    internal static class Door_GetHoverText_NoWard
    {
        /// <summary>
        /// __state carries Lift's result from this Prefix to the Finalizer of the same call.
        /// </summary>
        private static void Prefix(Door __instance, out bool __state) { __state = DoorWards.Lift(__instance); }
        private static void Finalizer(Door __instance, bool __state) { DoorWards.Restore(__instance, __state); }
    }

    [HarmonyPatch(typeof(Door), "Interact")]
    internal static class Door_Interact_NoWard
    {
        private static void Prefix(Door __instance, out bool __state) { __state = DoorWards.Lift(__instance); }
        private static void Finalizer(Door __instance, bool __state) { DoorWards.Restore(__instance, __state); }
    }

    [HarmonyPatch(typeof(Door), "UseItem")]
    internal static class Door_UseItem_NoWard
    {
        private static void Prefix(Door __instance, out bool __state) { __state = DoorWards.Lift(__instance); }
        private static void Finalizer(Door __instance, bool __state) { DoorWards.Restore(__instance, __state); }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_DoorWards
    {
        // Runs after the other postfixes.
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ZNetScene __instance)
        {
            try
            {
                int ndoor; List<string> withCont;
                List<string> warded = DoorWards.Census(__instance, out ndoor, out withCont);
                // The message reflects Off at the moment the scene wakes; a later config change is
                // not shown here.
                QualityOfLifePlugin.Log.LogInfo(DoorWards.Off
                    ? "Wards no longer lock doors: " + warded.Count + " of " + ndoor + " door prefabs had a ward check - lifted for open / close / hover (key locks kept; chests, building and removal still warded)" + (withCont.Count > 0 ? "; NOTE " + withCont.Count + " of them also hold a chest, which keeps its ward check" : "") + "."
                    : "Wards lock doors (vanilla): [qol] ward_locks_doors = true; " + warded.Count + " of " + ndoor + " door prefabs ask a ward.");
            }
            catch (Exception e) { PrireTo.Quiet.Once("QoL: ZNetScene_Awake_DoorWards", e); }
        }
    }
}
