/*
 * Measures the fire smoke balance in a loaded world and reports each result through the caller's
 * log, check and skip delegates. Run first lists every fire prefab with a smoke spawner, then
 * checks the configured values and the interval on the probe prefabs. It then forces noon under a
 * clear sky and spawns pairs of fueled fires beside the player. For each pair, Count2 counts both
 * fires' puffs for 180 s, with the first fire of the pair exempted from skipping as the control.
 * Spawned fires, the forced multiplier, the exemptions and the environment settings are put back
 * in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TalriRo
{
	// The fire / smoke balance, measured instead of asserted.
	//
	// Two fires of the same kind stand side by side. The first is the
	// control, counted as today's (3.3.5) fire; the second runs under the
	// balance. Over 180 s the ratio of their puffs must be 0.75 +- 0.08.
	// On the first pair smoke_mult is forced to 1.0 and the ratio must
	// NOT match, which shows that the check can fail.
	internal static class FireSmokeTest
	{
		// The vanilla smoke interval.
		internal const float VanillaInterval = 0.5f;

		/// <summary>
		/// Read by reflection, and a puff is detected whenever this time changes. If the field is
		/// not found, Run fails its precondition check.
		/// </summary>
		private static readonly FieldInfo
			f_last = AccessTools.Field(typeof(SmokeSpawner), "m_lastSpawnTime");

		// Counts the puffs of both fires for the given time, once a frame:
		// result[0] control puffs/min, result[1] balanced puffs/min,
		// result[2] puffs dropped on the balanced fire.
		private static IEnumerator Count2(SmokeSpawner a, SmokeSpawner b, float seconds, float[] result)
		{
			// Starting values are taken so that only puffs within the window count: each fire's
			// last spawn time and SmokeSkip's counters.
			float              la = (float)f_last.GetValue(a);
			float              lb = (float)f_last.GetValue(b);
			int ra0, da0; SmokeSkip.Counts(a, out ra0, out da0);
			int rb0, db0; SmokeSkip.Counts(b, out rb0, out db0);
			int                na = 0, nb = 0;
			float              t0 = Time.realtimeSinceStartup;
			// Polls once a frame. Each change in a fire's last spawn time is one puff, so two
			// spawns within the same frame count as one.
			while (Time.realtimeSinceStartup - t0 < seconds) {
				yield return null;
				if (a == null || b == null) { break; }
				float x = (float)f_last.GetValue(a);
				float y = (float)f_last.GetValue(b);
				if (x != la) { na++; la = x; }
				if (y != lb) { nb++; lb = y; }
			}
			int ra1, da1; SmokeSkip.Counts(a, out ra1, out da1);
			int rb1, db1; SmokeSkip.Counts(b, out rb1, out db1);
			// Converts the count to puffs per minute: 270 puffs over 180 s gives 270 * 60 / 180 =
			// 90.
			result[0] = na * 60f / seconds;
			// With the multiplier at 1.0 the frame-polled count is used. Otherwise the change in
			// SmokeSkip's real-puff counter is used, and the dropped-puff change goes into
			// result[2].
			result[1] = (FireSmokeMult.Mult >= 0.999f ? nb : rb1 - rb0) * 60f / seconds;
			result[2] = db1 - db0;
		}

		internal static IEnumerator Run(
			Action<string>                  log,
			Func<string, bool, string, bool> check,
			Action<string, string>          skip)
		{
			ZNetScene                  scene    = ZNetScene.instance;
			Player                     player   = Player.m_localPlayer;
			PrireTo.Balance     B        = PrireTo.Balance.Current;
			if (scene == null || player == null || B == null ||
				f_last == null) {
				check.Invoke("firesmoke", false,
					"needs a loaded world, a player and SmokeSpawner.m_lastSpawnTime");
				yield break;
			}

			float mult  = FireSmokeMult.Mult;
			float fire  = B.FireSmoke;
			List<string> fires = FireSmokeMult.Prefabs();

			// Every fire with smoke, listed.
			List<string> list = new List<string>();
			foreach (GameObject pf in scene.m_prefabs) {
				if (pf == null || pf.GetComponent<Fireplace>() == null) {
					continue;
				}
				SmokeSpawner sp = pf.GetComponentInChildren<SmokeSpawner>(true);
				if (sp == null) {
					continue;
				}
				// With smoke_mult at 0.75 this reads "every 1 / (1 - 0.75) = 4th real puff
				// dropped". The 0.001 floor keeps a multiplier of 1 from dividing by zero.
				list.Add(pf.name
					+ (pf.GetComponent<Piece>() != null ? "" : " (not buildable)")
					+ " interval " + sp.m_interval.ToString("0.000")
					+ " s, blocked within " + sp.m_testRadius.ToString("0.00") + " m"
					+ (fires.Contains(pf.name)
						? " [smoke_mult: every "
							+ (1f / Mathf.Max(0.001f, 1f - mult)).ToString("0.#")
							+ "th real puff dropped]"
						: ""));
			}
			log.Invoke("firesmoke: fires with smoke (" + list.Count + "): "
				+ string.Join("; ", list.ToArray()));
			// Passes only when fire_pit and hearth are both in the smoke_mult list and both values
			// equal 0.75 within 0.001.
			check.Invoke("firesmoke: [fires] smoke_mult " + mult + " on "
				+ string.Join(", ", fires.ToArray())
				+ " (fire_smoke " + fire + " on every fire)",
				fires.Contains("fire_pit") && fires.Contains("hearth")
				&& Mathf.Abs(mult - 0.75f) < 0.001f && Mathf.Abs(fire - 0.75f) < 0.001f,
				"the decided values");

			// The prefab's own interval is the vanilla one divided by
			// fire_smoke.
			string[] probes = { "fire_pit", "hearth" };
			// With fire_smoke at 0.75 the expected interval is 0.5 / 0.75 = 0.667 s, and the check
			// below allows 0.5 % of that, about 0.0033 s.
			float    expect = VanillaInterval / fire;
			foreach (string prefab in probes) {
				GameObject pfb =
					scene != null ? scene.GetPrefab(prefab) : null;
				SmokeSpawner analytic = pfb != null
					? pfb.GetComponentInChildren<SmokeSpawner>(true) : null;
				if (analytic == null) {
					skip.Invoke("firesmoke " + prefab, "no prefab / no smoke spawner");
					continue;
				}
				check.Invoke("firesmoke " + prefab + ": interval = fire_smoke's (vanilla 0.5 s / "
					+ fire + " = today's 3.3.5 rate; smoke_mult no longer changes it)",
					Mathf.Abs(analytic.m_interval - expect) <= 0.005f * expect,
					"prefab interval " + analytic.m_interval.ToString("0.000")
					+ " s, want " + expect.ToString("0.000"));
			}

			// Noon under a clear sky while measuring; put back afterwards.
			EnvMan env          = EnvMan.instance;
			bool   savedOverride = env != null && env.m_debugTimeOfDay;
			float  savedTime     = env != null ? env.m_debugTime : 0f;
			string savedEnv      = env != null ? env.m_debugEnv : "";

			List<GameObject> fires_ = new List<GameObject>();
			Vector3 fwd = player.transform.forward;
			fwd.y = 0f;
			// The facing is flattened onto the ground plane, and world forward is used if little
			// is left. side then points to the player's right.
			if (fwd.sqrMagnitude < 0.01f) { fwd = Vector3.forward; }
			fwd.Normalize();
			Vector3 side = Vector3.Cross(Vector3.up, fwd);

			try {
				if (env != null) {
					env.m_debugTimeOfDay = true;
					env.m_debugTime      = 0.5f;
					env.m_debugEnv       = "Clear";
				}

				// Two fires to either side in front of the player, standing
				// on the ground, full of fuel.
				string[] kinds = { "fire_pit", "fire_pit", "hearth" };
				// Three pairs are measured. The first fire_pit pair runs with smoke_mult forced to
				// 1.0 as the fail-first case; the second fire_pit pair and the hearth pair set -1
				// and run under the balance.
				for (int k = 0; k < kinds.Length; k++) {
					bool    real   = k == 0;
					string  prefab = kinds[k];
					GameObject pf = scene.GetPrefab(prefab);
					if (pf == null) {
						continue;
					}

					FireSmokeMult.ForceMult = real ? 1f : -1f;
					// Each fire stands 6 m ahead and 5 m to one side, so the two are 10 m apart,
					// and each sits at ground height.
					Vector3 a = player.transform.position + fwd * 6f - side * 5f;
					Vector3 b = player.transform.position + fwd * 6f + side * 5f;
					a.y = ZoneSystem.instance.GetGroundHeight(a);
					b.y = ZoneSystem.instance.GetGroundHeight(b);

					GameObject    go1    = Fire(pf, a, fires_);
					GameObject    go2    = Fire(pf, b, fires_);
					SmokeSpawner  s1     = null;
					SmokeSpawner  s2     = null;
					// Waits up to 10 s, in 0.5 s steps, for both fires to have an active smoke
					// spawner.
					for (float tries = 0f; tries < 10f && (s1 == null || s2 == null
						|| !s1.gameObject.activeInHierarchy
						|| !s2.gameObject.activeInHierarchy); tries += 0.5f) {
						yield return new WaitForSecondsRealtime(0.5f);
						s1 = go1 != null ? go1.GetComponentInChildren<SmokeSpawner>(true) : null;
						s2 = go2 != null ? go2.GetComponentInChildren<SmokeSpawner>(true) : null;
					}
					if (s1 == null || s2 == null
						|| !s1.gameObject.activeInHierarchy || !s2.gameObject.activeInHierarchy) {
						check.Invoke("firesmoke " + prefab + ": both test fires burn",
							false, "not burning after 10 s");
					} else {
						// The first fire is the control: no skip on it.
						SmokeSkip.NoSkip.Add(s1.GetInstanceID());

						float[] rate = new float[3];
						// Count2 is stepped by hand and its yields are passed on, so its frame
						// waits run inside this coroutine and rate is filled when it finishes.
						IEnumerator count = Count2(s1, s2, 180f, rate);
						while (count.MoveNext()) {
							yield return count.Current;
						}

						SmokeSkip.NoSkip.Remove(s1.GetInstanceID());
						float ratio = rate[0] > 0f ? rate[1] / rate[0] : -1f;
						// The band is 0.67 to 0.83: a control at 120 puffs/min against 90 gives
						// 0.75 and passes. A control with no puffs gives a ratio of -1 and fails.
						bool  good  = rate[0] > 0f && Mathf.Abs(ratio - 0.75f) <= 0.08f;
						string note = "control (3.3.5) " + rate[0].ToString("0.0")
							+ " puffs/min, now " + rate[1].ToString("0.0") + " puffs/min ("
							+ rate[2].ToString("0") + " dropped), ratio "
							+ ratio.ToString("0.00");
						if (real) {
							// The fail-first pair passes only when the control produced puffs and
							// the ratio fell outside the band.
							check.Invoke("firesmoke " + prefab + ": fail-first - with smoke_mult forced to 1.0 the ratio is NOT 0.75 +- 0.08",
								rate[0] > 0f && !good, note);
						} else {
							check.Invoke("firesmoke " + prefab + ": real puffs vs today's (3.3.5) fire beside it = 0.75 +- 0.08 over 180 s",
								good, note);
						}
					}

					// The fires are removed after each pair, and one second passes before the next
					// pair is spawned.
					FireSmokeMult.ForceMult = -1f;
					foreach (GameObject f in fires_) {
						Kill(f);
					}
					fires_.Clear();
					yield return new WaitForSecondsRealtime(1f);
				}
			} finally {
				// Runs when the measurement ends or a step throws. It removes any fires still
				// listed and clears every control exemption.
				FireSmokeMult.ForceMult = -1f;
				SmokeSkip.NoSkip.Clear();
				foreach (GameObject f in fires_) {
					try { Kill(f); } catch (Exception) { }
				}
				if (env != null) {
					env.m_debugTimeOfDay = savedOverride;
					env.m_debugTime      = savedTime;
					env.m_debugEnv       = savedEnv;
				}
			}
		}

		private static GameObject Fire(GameObject pf, Vector3 at, List<GameObject> spawned)
		{
			// The fire goes into the spawned list at once so cleanup can find it. Its fuel is then
			// set to the maximum in its network data.
			GameObject go = UnityEngine.Object.Instantiate(pf, at, Quaternion.identity);
			spawned.Add(go);
			Fireplace   fp = go.GetComponent<Fireplace>();
			ZNetView    nv = go.GetComponent<ZNetView>();
			if (fp != null && nv != null && nv.IsValid()) {
				nv.GetZDO().Set(ZDOVars.s_fuel, (float)fp.m_maxFuel);
			}
			return go;
		}

		private static void Kill(GameObject go)
		{
			if (go == null) {
				return;
			}
			ZNetView nv = go.GetComponent<ZNetView>();
			if (nv != null && nv.IsValid()) {
				// Ownership is claimed before the networked destroy. An object without a valid net
				// view is destroyed locally instead.
				if (!nv.IsOwner()) {
					nv.ClaimOwnership();
				}
				ZNetScene.instance.Destroy(go);
			} else {
				UnityEngine.Object.Destroy(go);
			}
		}
	}
}
