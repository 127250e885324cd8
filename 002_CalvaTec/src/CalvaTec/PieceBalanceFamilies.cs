using System;
using HarmonyLib;
using PrireTo;

namespace CalvaTec
{
    // After Piece Balance changes the vanilla pieces, the pieces derived from them (the 6 m ladder, the
    // fence sizes, the 67-degree beams, the heavy wooden gate) take the new health and costs again.
    [HarmonyPatch(typeof(TalriRo.ZNetScene_Awake_PieceBalance), "ApplyTo")]
    internal static class PieceBalance_ApplyTo_Derived
    {
        private static void Postfix()
        {
            try
            {
                LadderSix.Again();
                FenceSizes.Again();
                Beam67.Again();
                HeavyGateWood.Again();
            }
            catch (Exception e) { Quiet.Once("Derived pieces: after Piece Balance", e); }
        }
    }

    // The standing pieces of the pack's families get their prefab's new health and costs too, as Piece
    // Balance does for the vanilla pieces it lists.
    [HarmonyPatch(typeof(TalriRo.ZNetScene_Awake_PieceBalance), "ApplyTo")]
    [HarmonyAfter("zalnenex.qualityoflife")]
    [HarmonyPriority(Priority.Low)]
    internal static class PieceBalance_ApplyTo_PushFamilies
    {
        private static void Postfix(ZNetScene scene)
        {
            try
            {
                foreach (string guid in new[] { "zalnenex.architecture", "zalnenex.tools", "zalnenex.drinks" })
                {
                    TalriRo.ZNetScene_Awake_PieceBalance.PushToStanding(scene, ModSplit.FamilyNames(guid));
                }
            }
            catch (Exception e) { Quiet.Once("Families: push to standing pieces", e); }
        }
    }
}
