/*
 * Two Harmony postfixes hook the Awake of ObjectDB and of ZNetScene to register the fun drinks,
 * running after the "zalnenex.drinks" patches. Each wraps its work in PrireTo.SafetyNet.Run and
 * logs a warning on any exception. Apply can therefore be called from both postfixes.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TelveTra
{
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_FunDrinks
    {
        /// <summary>
        /// Returns false when ObjectDB has no Awake method, so Harmony skips this patch instead of
        /// failing to apply it.
        /// </summary>
        private static bool Prepare() => AccessTools.Method(typeof(ObjectDB), "Awake") != null;

        [HarmonyAfter("zalnenex.drinks")]
        [HarmonyPriority(200)]
        private static void Postfix(ObjectDB __instance)
        {
            try { PrireTo.SafetyNet.Run("zalnenex.drinks", __instance, () => FunDrinks.Apply(__instance)); }
            catch (Exception ex) { DrinkLog.Warn("Fun drinks could not be registered: " + ex); }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_FunDrinks
    {
        private static bool Prepare() => AccessTools.Method(typeof(ZNetScene), "Awake") != null;

        [HarmonyAfter("zalnenex.drinks")]
        [HarmonyPriority(200)]
        private static void Postfix(ZNetScene __instance)
        {
            try
            {
                PrireTo.SafetyNet.Run("zalnenex.drinks", null, () =>
                {
                    FunDrinks.RegisterScene(__instance);
                    // Covers the case where ObjectDB woke before the scene: its postfix has
                    // already run, so the drinks are applied again once the scene is registered.
                    if (ObjectDB.instance != null) FunDrinks.Apply(ObjectDB.instance);
                });
            }
            catch (Exception ex) { DrinkLog.Warn("Fun drinks could not be registered: " + ex); }
        }
    }
}
