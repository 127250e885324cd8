/*
 * Adds hoe tiers to the game's object database and filters the build pieces a piece table offers.
 * Three postfixes run HoeTiers.Apply inside PrireTo.SafetyNet.Run: when the object database wakes,
 * when it copies another database, and when the scene wakes. Each wraps that call in a try/catch
 * that only logs a warning, so a failed registration stays out of the game's own setup. The scene
 * postfix registers the scene before applying, which covers whichever of the two starts first.
 */
using BepInEx;
using BepInEx.Configuration;
using AlbeVik;
using HarmonyLib;
using UnityEngine;

namespace AlbeVik
{
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_HoeTiers
    {
        /// <summary>
        /// Low priority plus running after zalnenex.tools lets that mod's own postfix add its items
        /// first, so the tiers are applied on top of them.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        [HarmonyAfter("zalnenex.tools")]
        private static void Postfix(ObjectDB __instance)
        {
            try
            {
                PrireTo.SafetyNet.Run("zalnenex.tools", __instance,
                    () => HoeTiers.Apply(__instance));
            }
            catch (System.Exception e)
            {
                TerrainSmoothPlugin.Log.LogWarning("Bronze hoe could not be registered: " + e);
            }
        }
    }

    /// <summary>
    /// Applies the tiers again after CopyOtherDB has run on the database.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDB_CopyOtherDB_HoeTiers
    {
        [HarmonyPriority(Priority.Low)]
        [HarmonyAfter("zalnenex.tools")]
        private static void Postfix(ObjectDB __instance)
        {
            try
            {
                PrireTo.SafetyNet.Run("zalnenex.tools", __instance,
                    () => HoeTiers.Apply(__instance));
            }
            catch (System.Exception e)
            {
                TerrainSmoothPlugin.Log.LogWarning("Bronze hoe could not be registered: " + e);
            }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_HoeTiers
    {
        [HarmonyPriority(Priority.Low)]
        [HarmonyAfter("zalnenex.tools")]
        private static void Postfix(ZNetScene __instance)
        {
            try
            {
                // Unlike the database postfixes, this passes null where they pass the database
                // instance.
                PrireTo.SafetyNet.Run("zalnenex.tools", null, () =>
                {
                    HoeTiers.RegisterScene(__instance);
                    // If the scene wakes before any database exists, Apply is skipped here and
                    // left to the ObjectDB postfixes.
                    if (ObjectDB.instance != null)
                        HoeTiers.Apply(ObjectDB.instance);
                });
            }
            catch (System.Exception e)
            {
                TerrainSmoothPlugin.Log.LogWarning("Bronze hoe could not be registered: " + e);
            }
        }
    }

    [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
    internal static class PieceTable_UpdateAvailable_HoeTiers
    {
        /// <summary>
        /// The triple-underscore parameter is filled by Harmony with the private
        /// m_availablePiecesByCategory field. Unlike the other postfixes, this call is not wrapped
        /// in a try/catch.
        /// </summary>
        private static void Postfix(PieceTable __instance, Player player,
            System.Collections.Generic.List<System.Collections.Generic.List<Piece>> ___m_availablePiecesByCategory)
        {
            HoeTiers.Filter(__instance, player, ___m_availablePiecesByCategory);
        }
    }
}
