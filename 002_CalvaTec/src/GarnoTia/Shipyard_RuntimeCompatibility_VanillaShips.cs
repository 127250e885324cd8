/*
 * Patches a method found at runtime: the first declared method named "Prefix" with two parameters
 * on the ShipRuntimeCompatibility type, when that type can be loaded. Prepare finds it and keeps
 * it in s_target, and TargetMethod hands it to Harmony. Ships that
 * VanillaShips.LookOnlyVanillaShip reports make this prefix return false, so the target method
 * does not run.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GarnoTia
{
    [HarmonyPatch]
    internal static class Shipyard_RuntimeCompatibility_VanillaShips
    {
        private static System.Reflection.MethodBase s_target;

        private static bool Prepare()
        {
            Type type = AccessTools.TypeByName("BalrondShipyard.ShipRuntimeCompatibility");
            if (type != null)
            {
                foreach (var m in AccessTools.GetDeclaredMethods(type))
                {
                    if (m.Name == "Prefix" && m.GetParameters().Length == 2)
                    {
                        s_target = m;
                        break;
                    }
                }
            }
            // Returning false makes Harmony skip this patch, so TargetMethod is only asked for
            // when a target exists.
            return s_target != null;
        }

        private static System.Reflection.MethodBase TargetMethod()
        {
            return s_target;
        }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Ship __0)
        {
            // Look-only ships skip the shipyard's runtime compatibility prefix.
            return !VanillaShips.LookOnlyVanillaShip(__0);
        }
    }
}
