/*
 * Runs HammerMerge.Apply after the local player spawns, catching any exception so that it does not
 * propagate out of the spawn call.
 */
using System;
using BepInEx;
using PrireTo;
using HarmonyLib;

namespace GarviFen;

[HarmonyPatch(typeof(Player), "OnSpawned")]
internal static class Player_OnSpawned_HammerMerge
{
    static bool Prepare()
    {
        // If OnSpawned is absent, this returns false and Harmony skips the patch.
        return AccessTools.Method(typeof(Player), "OnSpawned") != null;
    }

    static void Postfix(Player __instance)
    {
        try
        {
            // Spawns of other players are ignored.
            if (__instance == Player.m_localPlayer)
            {
                HammerMerge.Apply("Player.OnSpawned");
            }
        }
        catch (Exception e)
        {
            Quiet.Once("HammerMerge 3.3.9: Player.OnSpawned", e);
        }
    }
}
