/*
 * Harmony postfixes that hook three ObjectDB and ZNetScene startup methods plus
 * PieceTable.UpdateAvailable to run HoeTiers code. Three of the postfixes route their work through
 * PrireTo.SafetyNet.Run and catch anything it throws, logging a warning instead. The ZNetScene
 * postfix calls RegisterScene first, then Apply on the current ObjectDB if one exists. The
 * piece-table postfix hands the per-category available-piece lists to HoeTiers.Filter after the
 * game builds them.
 */
using HarmonyLib;

namespace AlbeVik
{
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    internal static class ObjectDB_Awake_HoeTiers
    {
        /// <summary>
        /// Runs after the "zalnenex.tools" patches on this method, with priority 200 ordering it
        /// among other postfixes, so the bronze hoe is added to the catalogue as that mod leaves
        /// it.
        /// </summary>
        [HarmonyAfter("zalnenex.tools"), HarmonyPriority(200)]
        private static void Postfix(ObjectDB __instance)
        {
            try
            {
                // A thrown exception is caught and logged here rather than propagating out of the
                // patched Awake.
                PrireTo.SafetyNet.Run("zalnenex.tools", __instance, delegate { HoeTiers.Apply(__instance); });
            }
            catch (System.Exception ex)
            {
                TerrainSmoothPlugin.Log.LogWarning("Bronze hoe could not be registered: " + ex);
            }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    internal static class ObjectDB_CopyOtherDB_HoeTiers
    {
        /// <summary>
        /// Uses the same ordering as the Awake postfix, so Apply runs on this ObjectDB only after
        /// the other mod's CopyOtherDB postfixes.
        /// </summary>
        [HarmonyAfter("zalnenex.tools"), HarmonyPriority(200)]
        private static void Postfix(ObjectDB __instance)
        {
            try
            {
                PrireTo.SafetyNet.Run("zalnenex.tools", __instance, delegate { HoeTiers.Apply(__instance); });
            }
            catch (System.Exception ex)
            {
                TerrainSmoothPlugin.Log.LogWarning("Bronze hoe could not be registered: " + ex);
            }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    internal static class ZNetScene_Awake_HoeTiers
    {
        [HarmonyPriority(200), HarmonyAfter("zalnenex.tools")]
        private static void Postfix(ZNetScene __instance)
        {
            try
            {
                // Passes null as the second argument, because this patch has a ZNetScene rather
                // than an ObjectDB instance.
                PrireTo.SafetyNet.Run("zalnenex.tools", null, delegate {
                    HoeTiers.RegisterScene(__instance);
                    // If no ObjectDB exists yet when the scene awakes, Apply is skipped here and
                    // left to the ObjectDB postfixes.
                    if (ObjectDB.instance != null)
                    {
                        HoeTiers.Apply(ObjectDB.instance);
                    }
                });
            }
            catch (System.Exception ex)
            {
                TerrainSmoothPlugin.Log.LogWarning("Bronze hoe could not be registered: " + ex);
            }
        }
    }

    [HarmonyPatch(typeof(PieceTable), nameof(PieceTable.UpdateAvailable))]
    internal static class PieceTable_UpdateAvailable_HoeTiers
    {
        /// <summary>
        /// The triple-underscore parameter is Harmony's injection of the private field
        /// m_availablePiecesByCategory, so Filter receives the live lists, not copies.
        /// </summary>
        private static void Postfix(PieceTable __instance, Player player, System.Collections.Generic.List<System.Collections.Generic.List<Piece>> ___m_availablePiecesByCategory)
        {
            HoeTiers.Filter(__instance, player, ___m_availablePiecesByCategory);
        }
    }
}
