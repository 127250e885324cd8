/*
 * Two Harmony postfixes drive PhotoMap: after Game.Start it resets client state and then registers
 * the RPC, and after each Minimap.Update it calls Tick. Exceptions go to Quiet.Once with a label
 * instead of escaping the game's methods.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using PrireTo;

namespace CalvaTec
{
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class Game_Start_PhotoMap
    {
        private static void Postfix()
        {
            try { PhotoMap.ResetClient(); PhotoMap.RegisterRpc(); }
            catch (Exception ex) { Quiet.Once("PhotoMap: register", ex); }
        }
    }

    [HarmonyPatch(typeof(Minimap), "Update")]
    internal static class Minimap_Update_PhotoMap
    {
        private static void Postfix(Minimap __instance)
        {
            // Unity calls Update every frame, so the cost of Tick is paid on each frame.
            try { PhotoMap.Tick(__instance); }
            catch (Exception ex) { Quiet.Once("PhotoMap: tick", ex); }
        }
    }
}
