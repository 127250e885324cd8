/*
 * Postfix on ZNetScene.Awake that registers octagon roofs through PrireTo.SafetyNet.Run and logs
 * any exception that still escapes as a warning.
 */
using System;
using CalvaTec;
using HarmonyLib;
using UnityEngine;

namespace DalriLix
{
	[HarmonyPatch(typeof(ZNetScene), "Awake")]
	internal static class ZNetScene_Awake_OctagonRoofs
	{
		/// <summary>
		/// Runs this postfix after the zalnenex.architecture patch and before the
		/// zalnenex.piecebalance patch.
		/// </summary>
		[HarmonyPriority(Priority.High)]
		[HarmonyBefore("zalnenex.piecebalance"), HarmonyAfter("zalnenex.architecture")]
		private static void Postfix(ZNetScene __instance)
		{
			try
			{
				PrireTo.SafetyNet.Run("zalnenex.architecture", null, delegate { OctagonRoofs.Register(__instance); });
			}
			catch (Exception e)
			{
				// The exception is logged here, so it does not leave the Awake postfix.
				QualityOfLifePlugin.Log.LogWarning("Octagon roofs could not be registered: " + e);
			}
		}
	}
}
