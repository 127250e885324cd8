using System;
using HarmonyLib;
using BepInEx;
using UnityEngine;

namespace CalvaTec
{
    // -------------------------------------------------------------------------
    // Game_Start_TarMap - resets the client store on world entry and registers RPCs.
    // -------------------------------------------------------------------------
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class Game_Start_TarMap
    {
        private static void Postfix()
        {
            // An exception escaping a patch would surface in the game's own Start, so failures are
            // caught and logged instead.
            try
            {
                // Clears state left over from a previous world before this session's messages are
                // registered.
                TarMap.ResetClient();
                TarMap.RegisterRpc();
            }
            catch (Exception e) { PrireTo.Quiet.Once("TarMap: register", e); }
        }
    }

    // -------------------------------------------------------------------------
    // LiquidVolume_Awake_TarMap - picks up liquid volumes as they're built.
    // -------------------------------------------------------------------------
    [HarmonyPatch(typeof(LiquidVolume), "Awake")]
    internal static class LiquidVolume_Awake_TarMap
    {
        private static void Postfix(LiquidVolume __instance)
        {
            try { TarMap.OnVolumeAwake(__instance); }
            catch (Exception e) { PrireTo.Quiet.Once("TarMap: volume awake", e); }
        }
    }

    // -------------------------------------------------------------------------
    // LiquidVolume_OnDestroy_TarMap - prunes destroyed volumes out of the tracked lists.
    // -------------------------------------------------------------------------
    [HarmonyPatch(typeof(LiquidVolume), "OnDestroy")]
    internal static class LiquidVolume_OnDestroy_TarMap
    {
        /// <summary>
        /// As a prefix this runs before the game's OnDestroy body, while the volume is still
        /// intact, so it can be pruned from tracking.
        /// </summary>
        private static void Prefix(LiquidVolume __instance)
        {
            try { TarMap.OnVolumeDestroy(__instance); }
            catch (Exception e) { PrireTo.Quiet.Once("TarMap: volume destroy", e); }
        }
    }

    // -------------------------------------------------------------------------
    // Minimap_Update_TarMap - the once-per-frame driver.
    // -------------------------------------------------------------------------
    [HarmonyPatch(typeof(Minimap), "Update")]
    internal static class Minimap_Update_TarMap
    {
        /// <summary>
        /// Runs every frame, so a repeating failure goes through the once-per-key log under a fixed
        /// tag.
        /// </summary>
        private static void Postfix(Minimap __instance)
        {
            try { TarMap.Tick(__instance); }
            catch (Exception e) { PrireTo.Quiet.Once("TarMap: draw", e); }
        }
    }

}
