/*
 * Runs Climbing.FixedStep after each Character.CustomFixedUpdate and passes any exception to
 * PrireTo.Quiet.Once instead of letting it propagate.
 */
using System;
using HarmonyLib;

namespace IxteVel
{
	[HarmonyPatch(typeof(Character), "CustomFixedUpdate", new Type[] { typeof(float) })]
	internal static class Character_CustomFixedUpdate_Climb
	{
		private static void Postfix(Character __instance, float dt)
		{
			try
			{
				Climbing.FixedStep(__instance, dt);
			}
			catch (Exception ex)
			{
				PrireTo.Quiet.Once("Climbing: push", ex);
			}
		}
	}
}
