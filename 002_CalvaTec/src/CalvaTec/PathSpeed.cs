using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
	// Path movement, from the ground under you: dirt, paved ground and built floors make
	// moving a touch faster and running a touch cheaper on stamina.
	internal sealed class PathSpeedCfg
	{
		public bool Enabled = true;
		public float DirtSpeed = 1.04f, DirtStamina = 0.96f;
		public float PavedSpeed = 1.08f, PavedStamina = 0.92f;
		public float FloorSpeed = 1.08f, FloorStamina = 0.92f;
	}

	internal static class PathSpeed
	{
		internal const string Sec = "path_speed";

		// The single seam tests drive: no ground probe, no player, no balance file.
		internal static bool TestOn;
		internal static Collider TestCollider;
		internal static Vector3 TestPoint;
		internal static PathSpeedCfg TestCfg;
		internal static System.Collections.Generic.HashSet<long> TestListed;

		private static PathSpeedCfg s_cfg;
		private static float s_nextCfg = -1f;
		private static int s_pieceLayer = -1;

		private static float s_speed = 1f;
		private static float s_stamina = 1f;
		private static float s_next;
		internal static PathGround LastGround;

		// The recipe, as PURE math. Enabled + not exempt -> ground factors, else 1.00/1.00.
		// No engine, no player: the patch only feeds this and writes the result.
		internal static void Factors(PathSpeedCfg c, PathGround g, bool exempt, out float speed, out float stamina)
		{
			speed = 1f; stamina = 1f;
			if (!c.Enabled || exempt) return;

			switch (g)
			{
				case PathGround.Dirt:
					speed = c.DirtSpeed; stamina = c.DirtStamina;
					break;
				case PathGround.Paved:
					speed = c.PavedSpeed; stamina = c.PavedStamina;
					break;
				case PathGround.Floor:
					speed = c.FloorSpeed; stamina = c.FloorStamina;
					break;
				default:
					break;
			}
		}

		// MaterialType is WearNTear's; every built material reads as floor.
		internal static PathGround OfMaterial(WearNTear.MaterialType m)
		{
			switch (m)
			{
				case WearNTear.MaterialType.Wood:
				case WearNTear.MaterialType.Stone:
				case WearNTear.MaterialType.Iron:
				case WearNTear.MaterialType.HardWood:
				case WearNTear.MaterialType.Marble:
				case WearNTear.MaterialType.Ashstone:
					return PathGround.Floor;
				default:
					return PathGround.Untamed;
			}
		}

		// All three channels high reads as cleared; otherwise blue wins over red, red over green.
		internal static PathGround OfPaint(Color c)
		{
			// The cleared test must come before the single-channel tests. Example: (0.5, 0.5, 0.5)
			// gives Untamed, not Paved.
			if (c.r > 0.4f && c.g > 0.4f && c.b > 0.4f) return PathGround.Untamed; // cleared
			if (c.b > 0.4f) return PathGround.Paved;
			if (c.r > 0.4f) return PathGround.Dirt;
			if (c.g > 0.4f) return PathGround.Cultivated;
			return PathGround.Untamed;
		}

		// The collider you stand on: a zone heightmap (painted) or a built piece.
		internal static PathGround Classify(Collider ground, Vector3 point)
		{
			if (ground == null) return PathGround.Untamed;
			var go = ground.gameObject;
			// NameToLayer gives -1 for a missing layer. No object layer equals -1, so built pieces
			// are then never matched and the lookup repeats.
			if (s_pieceLayer < 0) s_pieceLayer = LayerMask.NameToLayer("piece");
			if (go.layer == s_pieceLayer)
			{
				var wnt = go.GetComponentInParent<WearNTear>();
				// A piece without WearNTear falls through to the heightmap check.
				if (wnt != null) return OfMaterial(wnt.m_materialType);
			}
			var hm = go.GetComponent<Heightmap>();
			// No heightmap or no paint mask reads as untamed ground.
			if (hm == null || hm.GetPaintMask() == null) return PathGround.Untamed;
			return OfPaint(hm.GetPaintMask(point));
		}

		// Safe read: every value is clamped to a sane range.
		internal static PathSpeedCfg ReadCfg()
		{
			var c = new PathSpeedCfg();
			// With no balance loaded, the built-in defaults apply.
			if (PrireTo.Balance.Current == null) return c;
			c.Enabled = PrireTo.BalanceExtra.Flag(Sec, "enabled", true);
			// Out-of-range values are pulled in. Example: a dirt_speed of 3 becomes 2.
			c.DirtSpeed = Mathf.Clamp(PrireTo.BalanceExtra.Num(Sec, "dirt_speed", 1.04f), 0.5f, 2f);
			c.DirtStamina = Mathf.Clamp(PrireTo.BalanceExtra.Num(Sec, "dirt_stamina", 0.96f), 0.1f, 2f);
			c.PavedSpeed = Mathf.Clamp(PrireTo.BalanceExtra.Num(Sec, "paved_speed", 1.08f), 0.5f, 2f);
			c.PavedStamina = Mathf.Clamp(PrireTo.BalanceExtra.Num(Sec, "paved_stamina", 0.92f), 0.1f, 2f);
			c.FloorSpeed = Mathf.Clamp(PrireTo.BalanceExtra.Num(Sec, "floor_speed", 1.08f), 0.5f, 2f);
			c.FloorStamina = Mathf.Clamp(PrireTo.BalanceExtra.Num(Sec, "floor_stamina", 0.92f), 0.1f, 2f);
			return c;
		}

		private static PathSpeedCfg GetCfg()
		{
			if (TestOn && TestCfg != null) return TestCfg;
			float realtime = Time.unscaledTime;
			// A null cache forces the first read. After that the file is re-read at most once a
			// second.
			if (s_cfg == null || realtime >= s_nextCfg)
			{
				s_cfg = ReadCfg();
				s_nextCfg = realtime + 1f;
			}
			return s_cfg;
		}

		// Exempt: the test list or the balance file's look-only players.
		internal static bool IsExempt(Player p)
		{
			long id = p.GetPlayerID();
			if (TestListed != null && TestListed.Contains(id)) return true;
			var b = PrireTo.Balance.Current;
			return b != null && b.SeasonsLookOnlyPlayers.Count > 0 && b.SeasonsLookOnlyPlayers.Contains(id);
		}

		// Ground only: dead, swimming, indoors, riding, sitting or on a ship gets no path bonus.
		private static bool NotOnFoot(Player p)
		{
			return p.IsDead() || p.IsSwimming() || p.InInterior() || p.IsRiding() ||
			       p.IsAttached() || p.IsAttachedToShip() || p.GetControlledShip() != null ||
			       p.GetStandingOnShip() != null;
		}

		// Shared by the speed postfixes and the stamina prefix; re-read at most four times a second.
		// LOCAL player only.
		private static void Refresh(Player p)
		{
			float realtime = Time.unscaledTime;
			if (!TestOn)
			{
				// Skip only while inside the 0.25 s window. If the clock sits more than a second
				// before s_next, recompute anyway. Example: s_next 10.25 skips at 10.1 but
				// recomputes at 9.0.
				if (realtime < s_next && realtime >= s_next - 1f) return;
				s_next = realtime + 0.25f;
			}

			float speed = 1f, stamina = 1f;
			var g = PathGround.Untamed;
			try
			{
				var c = GetCfg();
				// Tests skip the on-foot check, since they have no real player state.
				if (c.Enabled && !IsExempt(p) && (TestOn || !NotOnFoot(p)))
				{
					g = TestOn ? Classify(TestCollider, TestPoint)
					           : Classify(p.GetLastGroundCollider(), p.transform.position);
					// Exemption was already checked above, so false is passed here.
					Factors(c, g, false, out speed, out stamina);
				}
			}
			catch (System.Exception e) { PrireTo.Quiet.Once("PathSpeed: Refresh", e); speed = 1f; stamina = 1f; g = PathGround.Untamed; }

			s_speed = speed;
			s_stamina = stamina;
			LastGround = g;
		}

		internal static float SpeedFor(Player p)
		{
			// The cached factors belong to the local player, so every other player gets 1.
			if (p == null || p != Player.m_localPlayer) return 1f;
			Refresh(p);
			return s_speed;
		}

		internal static float StaminaFor(Player p)
		{
			if (p == null || p != Player.m_localPlayer) return 1f;
			Refresh(p);
			return s_stamina;
		}

		/// <summary>
		/// s_next = 0 makes the next Refresh recompute at once.
		/// </summary>
		internal static void ResetCache()
		{
			s_next = 0f;
			s_speed = 1f;
			s_stamina = 1f;
			LastGround = PathGround.Untamed;
		}
	}

	// Jog speed.
	[HarmonyPatch(typeof(Player), "GetJogSpeedFactor")]
	internal static class Player_GetJogSpeedFactor_PathSpeed
	{
		private static void Postfix(Player __instance, ref float __result)
		{
			try
			{
				float f = PathSpeed.SpeedFor(__instance);
				if (f != 1f) __result *= f;
			}
			catch (System.Exception e) { PrireTo.Quiet.Once("PathSpeed: GetJogSpeedFactor", e); }
		}
	}

	// Run speed.
	[HarmonyPatch(typeof(Player), "GetRunSpeedFactor")]
	internal static class Player_GetRunSpeedFactor_PathSpeed
	{
		private static void Postfix(Player __instance, ref float __result)
		{
			try
			{
				float f = PathSpeed.SpeedFor(__instance);
				if (f != 1f) __result *= f;
			}
			catch (System.Exception e) { PrireTo.Quiet.Once("PathSpeed: GetRunSpeedFactor", e); }
		}
	}

	// The patch multiplies the run stamina drain for the call and the Finalizer puts it back.
	[HarmonyPatch(typeof(Player), "CheckRun")]
	internal static class Player_CheckRun_PathSpeed
	{
		internal static void Prefix(Player __instance, out float __state)
		{
			// NaN marks "drain untouched", so the Finalizer restores only what this Prefix
			// changed.
			__state = float.NaN;
			try
			{
				float f = PathSpeed.StaminaFor(__instance);
				if (f != 1f)
				{
					// Keep the unscaled drain for the Finalizer. Example: 10 × 0.92 gives 9.2 for
					// this call only.
					__state = __instance.m_runStaminaDrain;
					__instance.m_runStaminaDrain = __state * f;
				}
			}
			catch (System.Exception e) { PrireTo.Quiet.Once("PathSpeed: CheckRun", e); }
		}

		internal static void Finalizer(Player __instance, float __state)
		{
			// A Finalizer runs even when CheckRun throws, so the scaled drain never outlives the
			// call.
			if (!float.IsNaN(__state)) __instance.m_runStaminaDrain = __state;
		}
	}
}
