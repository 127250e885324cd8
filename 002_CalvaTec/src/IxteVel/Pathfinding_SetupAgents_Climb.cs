/*
 * Runs Climbing.ApplyStep after Pathfinding.SetupAgents and routes any exception to
 * PrireTo.Quiet.Once with its own label.
 */
using System;
using HarmonyLib;

namespace IxteVel
{
	[HarmonyPatch(typeof(Pathfinding), "SetupAgents")]
	internal static class Pathfinding_SetupAgents_Climb
	{
		private static void Postfix(Pathfinding __instance)
		{
			try
			{
				Climbing.ApplyStep(__instance);
			}
			catch (Exception ex)
			{
				PrireTo.Quiet.Once("Climbing: SetupAgents", ex);
			}
		}
	}
}
