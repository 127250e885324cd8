/*
 * Undoes a ladder self-test when its enumerator is disposed. For the states listed in Dispose,
 * Cleanup restores the debug weather, clears the LadderSix bypass flags, resyncs the hammer, kills
 * the test objects and puts the player's items, place, modes and health back. Both Current getters
 * return atj, and Reset throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SelvaVo;

internal static partial class AutoTest
{
	private sealed partial class ea : IEnumerator<object>, IEnumerator, IDisposable
	{
		object IEnumerator<object>.Current
		{
			[DebuggerHidden]
			get
			{
				return this.atj;
			}
		}

		[DebuggerHidden]
		void IEnumerator.Reset()
		{
			throw new NotSupportedException();
		}

		void IDisposable.Dispose()
		{
			// Cleanup runs only for the states listed below; any other value of atl, including the
			// -1 that Cleanup sets, makes Dispose do nothing.
			switch (this.atl)
			{
			case 1:
			case 5:
			case 8:
			case 10:
			case 11:
			case 12:
			case 15:
			case 16:
			case 17:
			case 21:
			case 22:
			case 23:
			case 24:
			case 25:
			case 26:
			case 27:
			case 28:
			case 29:
			case 30:
			case 31:
			case 32:
			case 33:
			case 34:
			case 35:
			case 36:
			case 37:
			case 38:
			case 39:
			case 40:
			case 41:
			case 42:
			case 44:
			case 45:
			case 46:
			case 47:
			case 48:
			case 49:
			case 51:
			case 52:
			case 54:
			case 55:
			case 56:
			case 57:
			case 58:
			case 61:
			case 62:
			case 63:
			case 64:
			case 65:
			case 66:
			case 67:
			case 68:
			case 70:
			case 71:
			case 72:
			case 73:
				try
				{
					// States 27 to 29 pass through LeaveInnerTry before Cleanup runs in the
					// finally block.
					switch (this.atl)
					{
					case 27:
					case 28:
					case 29:
						this.LeaveInnerTry();
						break;
					}
				}
				finally
				{
					this.Cleanup();
				}
				break;
			}
		}

		object IEnumerator.Current
		{
			[DebuggerHidden]
			get
			{
				return this.atj;
			}
		}

		[DebuggerHidden]
		public ea(int initialState)
		{
			this.atl = initialState;
		}

		private void Cleanup()
		{
			// Setting -1 first means a second Dispose finds no listed state and does not clean up
			// twice.
			this.atl = -1;
			// The saved atn goes back only when ato is set.
			if (this.ato && EnvMan.instance != null)
			{
				EnvMan.instance.m_debugEnv = this.atn;
			}
			CalvaTec.LadderSix.Bypass = false;
			CalvaTec.LadderSix.DownBypass = false;
			CalvaTec.LadderSix.FallResetBypass = false;
			CalvaTec.LadderSix.LinecastBypass = false;
			CalvaTec.LadderSix.LiquidBypass = false;
			// A throw from SyncHammer is swallowed so the rest of the cleanup still runs.
			try
			{
				CalvaTec.LadderSix.SyncHammer();
			}
			catch (Exception)
			{
			}
			AutoTest.CamOff();
			foreach (GameObject test in this.aty)
			{
				if (test != null)
				{
					AutoTest.Kill(test);
				}
			}
			try
			{
				// The player is restored only while atp is still the local player.
				if (this.atp != null && Player.m_localPlayer == this.atp)
				{
					AutoTest.Unstock(this.atp, this.atz);
					if (this.auj != null)
					{
						if (this.atp.IsItemEquiped(this.auj))
						{
							this.atp.UnequipItem(this.auj, false);
						}
						this.atp.GetInventory().RemoveItem(this.auj);
					}
					if (this.aua.Count > 0)
					{
						AutoTest.Log("ladder6test: " + CalvaTec.CraftyBoxTest.Unstash(this.atp.GetInventory(), this.aua));
					}
					AutoTest.LdPlace(this.atp, this.auc, this.aud * Vector3.forward);
					this.atp.transform.rotation = this.aud;
					if (this.auf)
					{
						this.aue.SetValue(this.atp, true);
					}
					this.atp.SetGodMode(this.aug);
					this.atp.SetGhostMode(this.auh);
					if (!this.atp.IsDead())
					{
						// The saved health is capped at the current maximum, and a dead player is
						// left as is.
						this.atp.SetHealth(Mathf.Min(this.aui, this.atp.GetMaxHealth()));
					}
				}
			}
			catch (Exception ex)
			{
				AutoTest.Log("WARN ladder6test: cleanup: " + ex.Message);
			}
			AutoTest.Log("ladder6test: cleaned up (" + this.aty.Count + " test object(s) removed)");
		}

		/// <summary>
		/// Setting atl to 1 marks the inner try as left before the shared cleanup runs.
		/// </summary>
		private void LeaveInnerTry()
		{
			this.atl = 1;
		}
	}
}
