/*
 * Runs LightkeeperCoverage.SpawnPass after Player.OnSpawned, only for the local player.
 */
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
    [HarmonyPriority(Priority.Last)]
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    internal static class Player_OnSpawned_LightkeeperCoverage
    {
        /// <summary>
        /// Harmony skips applying this patch when Prepare returns false.
        /// </summary>
        private static bool Prepare() { return LightkeeperCoverage.Available; }
        private static void Postfix(Player __instance)
        {
            // Other players also spawn through OnSpawned, so this check keeps the pass to the
            // local player.
            if (__instance != null && __instance == Player.m_localPlayer)
                LightkeeperCoverage.SpawnPass();
        }
    }
}
