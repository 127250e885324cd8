using System.Reflection.Emit;
using System.Xml.Serialization;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CalvaTec
{
    // Guard-stone terrain lock. Off when Balance.WardProtectsTerrain is false.
    internal static class WardTerrain
    {
        internal static int s_lift;
        internal static int s_liftUse;

        /// <summary>
        /// Stays false while no balance config is loaded, so the lock keeps working by default.
        /// </summary>
        internal static bool Off { get { return PrireTo.Balance.Current != null && !PrireTo.Balance.Current.WardProtectsTerrain; } }

        // True when the piece carries a terrain operation or terrain modifier.
        internal static bool IsGroundPiece(Piece p)
        {
            // Searches inactive children too, so disabled terrain components still count.
            return p != null && (p.GetComponentInChildren<TerrainOp>(true) != null || p.GetComponentInChildren<TerrainModifier>(true) != null);
        }
    }
}
