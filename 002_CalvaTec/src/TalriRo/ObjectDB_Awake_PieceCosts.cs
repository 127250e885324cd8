/*
 * Runs after ObjectDB.Awake, puts the configured [cost] values back on ZNetScene's pieces through
 * ZNetScene_Awake_PieceBalance.ReassertCosts, and logs how many had been changed.
 */
using System;
using PrireTo;
using HarmonyLib;

namespace TalriRo
{
    /// <summary>ObjectDB.Awake's end - [cost] lines that a mod rewrote there are put back.</summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    static class ObjectDB_Awake_PieceCosts
    {
        /// <summary>
        /// Last priority lets other Awake postfixes that edit costs run first, so their changes are
        /// the ones undone here.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            try {
                if (ZNetScene.instance == null) {
                    return;
                }
                int restored = ZNetScene_Awake_PieceBalance.ReassertCosts(ZNetScene.instance);
                PieceBalancePlugin.Log.LogInfo("Piece costs re-checked after ObjectDB.Awake: " + restored + " of " + ZNetScene_Awake_PieceBalance.s_costSet.Count +
                                               " [cost] lines had been rewritten by their mod and were put back.");
            } catch (Exception e) {
                Quiet.Once("PieceBalance: ObjectDB.Awake costs", e);
            }
        }
    }
}
