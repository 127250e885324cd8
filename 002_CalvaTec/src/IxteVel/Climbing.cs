/*
 * Helps non-player characters climb terrain steps in two ways. ApplyStep runs after
 * Pathfinding.SetupAgents, raises each non-fish agent's navmesh climb height and records the old
 * and new heights per agent type. FixedStep runs on every physics step for each character and
 * keeps a Track per instance. When Wants finds a rising path, a steep terrain wall ahead and a
 * reachable ledge, FixedStep pushes the rigidbody up and forward for a limited time. StepOf
 * connects the two by scaling the ledge limit from the stored climb heights, and Read refreshes
 * the push settings at most every three seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using PrireTo;
using HarmonyLib;
using UnityEngine;

namespace IxteVel
{
	internal static class Climbing
	{
		internal const string Sec = "climbing";

		/// <summary>
		/// Counts push starts. A push that continues over several steps adds only one.
		/// </summary>
		internal static int Pushes;

		/// <summary>
		/// Overrides the config when it is zero or more: 1 forces pushing on, and any other
		/// non-negative value forces it off. At -1 the config decides.
		/// </summary>
		internal static int TestPush = -1;

		/// <summary>
		/// Both maps are keyed by agent type, are filled by ApplyStep, and are cleared at the start
		/// of each run.
		/// </summary>
		internal static readonly Dictionary<int, float> VanillaClimb = new Dictionary<int, float>();

		internal static readonly Dictionary<int, float> NewClimb = new Dictionary<int, float>();

		internal static string AgentLine = "(Pathfinding.SetupAgents not run yet)";

		/// <summary>
		/// Unscaled time of the next allowed refresh; starting at -1 makes the first Read load the
		/// settings.
		/// </summary>
		private static float s_next = -1f;

		private static bool s_enabled = true;

		private static bool s_push = true;

		private static float s_speed = 2f;

		private static float s_maxTime = 1.5f;

		private static float s_riseMult = 2f;

		private static readonly Dictionary<int, Track> s_tracks = new Dictionary<int, Track>();

		/// <summary>
		/// Looked up once; Wants reads the AI's current path through it.
		/// </summary>
		private static readonly FieldInfo s_path = AccessTools.Field(typeof(BaseAI), "m_path");

		private static int s_terrainMask = -1;

		private static int s_pieceMask = -1;

		private sealed class Track
		{
			internal BaseAI Ai;

			internal Tameable Tame;

			internal Rigidbody Body;

			internal CapsuleCollider Col;

			internal ZNetView Nv;

			internal float NextCheck;

			internal bool Pushing;

			internal float PushStart = -1f;

			/// <summary>
			/// Starting at -10 keeps the 0.8 s cooldown from blocking the first check.
			/// </summary>
			internal float LastPush = -10f;

			internal float LastGround = -10f;
		}

		private static void Read()
		{
			// Throttles config reads to one every 3 s. Each value is clamped, so push_speed 10
			// becomes 5.
			if (!(Time.unscaledTime < s_next))
			{
				s_next = Time.unscaledTime + 3f;
				s_enabled = BalanceExtra.Flag("climbing", "enabled", fallback: true);
				s_push = BalanceExtra.Flag("climbing", "push", fallback: true);
				s_speed = Mathf.Clamp(BalanceExtra.Num("climbing", "push_speed", 2f), 0.5f, 5f);
				s_maxTime = Mathf.Clamp(BalanceExtra.Num("climbing", "push_max_time", 1.5f), 0.2f, 5f);
				s_riseMult = Mathf.Clamp(BalanceExtra.Num("climbing", "max_rise_mult", 2f), 1f, 6f);
			}
		}

		internal static bool PushOn
		{
			get
			{
				Read();
				if (TestPush >= 0)
				{
					return TestPush == 1;
				}
				return s_enabled && s_push;
			}
		}

		internal static float PushSpeed
		{
			get
			{
				Read();
				return s_speed;
			}
		}

		/// <summary>
		/// Only agent types 7 and 9 count as fish. Both ApplyStep and FixedStep skip them.
		/// </summary>
		internal static bool IsFishAgent(int t)
		{
			if (t != 7)
			{
				return t == 9;
			}
			return true;
		}

		internal static void ApplyStep(Pathfinding pf)
		{
			VanillaClimb.Clear();
			NewClimb.Clear();
			FieldInfo settingsField = AccessTools.Field(typeof(Pathfinding), "m_agentSettings");
			IList settings = (settingsField != null) ? (settingsField.GetValue(pf) as IList) : null;
			if (settings == null)
			{
				AgentLine = "m_agentSettings not found - step heights unchanged";
				return;
			}
			bool enabled = BalanceExtra.Flag("climbing", "enabled", fallback: true);
			// With a vanilla climb of 0.4, step_mult 2 gives 0.8, but an agent height of 0.8 caps
			// it at 0.76.
			float stepMult = Mathf.Clamp(BalanceExtra.Num("climbing", "step_mult", 2f), 1f, 4f);
			string line = "";
			foreach (object item in settings)
			{
				if (item == null)
				{
					continue;
				}
				Type type = item.GetType();
				FieldInfo typeField = AccessTools.Field(type, "m_agentType");
				FieldInfo buildField = AccessTools.Field(type, "m_build");
				if (typeField == null || buildField == null)
				{
					continue;
				}
				int agentType = Convert.ToInt32(typeField.GetValue(item));
				object build = buildField.GetValue(item);
				PropertyInfo climbProp = build.GetType().GetProperty("agentClimb");
				PropertyInfo heightProp = build.GetType().GetProperty("agentHeight");
				if (climbProp == null)
				{
					continue;
				}
				float vanilla = (float)climbProp.GetValue(build, null);
				// If the build has no agentHeight, 99 is used, which leaves the height cap
				// effectively off.
				float height = ((heightProp != null) ? ((float)heightProp.GetValue(build, null)) : 99f);
				VanillaClimb[agentType] = vanilla;
				float climb = vanilla;
				if (enabled && !IsFishAgent(agentType))
				{
					climb = Mathf.Min(vanilla * stepMult, height * 0.95f);
				}
				if (climb != vanilla)
				{
					climbProp.SetValue(build, climb, null);
					// Writes the build back into the item so that the new climb is kept even when
					// the build is a value type, because GetValue would then hand out only a boxed
					// copy.
					buildField.SetValue(item, build);
				}
				NewClimb[agentType] = climb;
				line = line + ((line.Length > 0) ? ", " : "") + (Pathfinding.AgentType)agentType + " " + vanilla.ToString("0.0#", CultureInfo.InvariantCulture) + "->" + climb.ToString("0.0#", CultureInfo.InvariantCulture);
			}
			AgentLine = line;
			CalvaTec.QualityOfLifePlugin.Log.LogInfo("Climbing: navmesh step heights (m) " + line + " ([climbing] enabled " + enabled + ", step_mult " + stepMult.ToString("0.##", CultureInfo.InvariantCulture) + ")");
		}

		internal static float StepOf(int agentType)
		{
			if (NewClimb.TryGetValue(agentType, out var value))
			{
				return value;
			}
			// Agent types that ApplyStep has not recorded fall back to 0.6.
			return 0.6f;
		}

		internal static void FixedStep(Character c, float dt)
		{
			if (c == null || c.IsPlayer() || !PushOn)
			{
				return;
			}
			int instanceID = c.GetInstanceID();
			if (!s_tracks.TryGetValue(instanceID, out var t))
			{
				// Clears the whole cache once it passes 4096 entries, so entries for destroyed
				// characters cannot build up forever.
				if (s_tracks.Count > 4096)
				{
					s_tracks.Clear();
				}
				t = new Track();
				t.Ai = c.GetComponent<BaseAI>();
				t.Tame = c.GetComponent<Tameable>();
				t.Body = c.GetComponent<Rigidbody>();
				t.Col = c.GetComponent<CapsuleCollider>();
				t.Nv = c.GetComponent<ZNetView>();
				s_tracks[instanceID] = t;
			}
			if (t.Ai == null || t.Body == null)
			{
				return;
			}
			// Only the owner of the network view pushes; on other peers the step ends here.
			if (t.Nv == null || !t.Nv.IsValid() || !t.Nv.IsOwner())
			{
				return;
			}
			if (c.IsFlying() || c.IsSwimming() || c.IsDead() || IsFishAgent((int)t.Ai.m_pathAgentType))
			{
				t.Pushing = false;
				return;
			}
			if (t.Tame != null && t.Tame.HaveRider())
			{
				t.Pushing = false;
				return;
			}
			float time = Time.time;
			if (c.IsOnGround())
			{
				t.LastGround = time;
			}
			if (t.Pushing)
			{
				// Ends a push after push_max_time, or once the character has been off the ground
				// for 0.8 s. Ending it starts the cooldown.
				if (time - t.PushStart > s_maxTime || time - t.LastGround > 0.8f)
				{
					t.Pushing = false;
					t.LastPush = time;
					return;
				}
			}
			else
			{
				// While idle, checks at most every 0.2 s and not within 0.8 s of the last push.
				// While pushing, Wants runs on every step.
				if (time < t.NextCheck || time - t.LastPush < 0.8f)
				{
					return;
				}
				t.NextCheck = time + 0.2f;
			}
			Vector3 dir;
			float ledge;
			bool wants = Wants(c, t, out dir, out ledge);
			if (!wants)
			{
				if (t.Pushing)
				{
					t.Pushing = false;
					t.LastPush = time;
				}
			}
			else
			{
				if (!t.Pushing)
				{
					t.Pushing = true;
					t.PushStart = time;
					Pushes++;
				}
				Vector3 velocity = t.Body.linearVelocity;
				float pushSpeed = PushSpeed;
				// Raises upward speed to at least push_speed without slowing a faster rise.
				if (velocity.y < pushSpeed)
				{
					velocity.y = pushSpeed;
				}
				Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
				float along = Vector3.Dot(flat, dir);
				// Tops up the horizontal speed along dir to 1.5. A current 0.5 along dir adds 1.0
				// × dir, and sideways speed is kept.
				if (along < 1.5f)
				{
					flat += dir * (1.5f - along);
				}
				t.Body.linearVelocity = new Vector3(flat.x, velocity.y, flat.z);
			}
		}

		private static bool Wants(Character c, Track t, out Vector3 dir, out float ledge)
		{
			dir = Vector3.zero;
			ledge = 0f;
			Vector3 moveDir = c.GetMoveDir();
			moveDir.y = 0f;
			// Ignores move input shorter than 0.2.
			if (moveDir.sqrMagnitude < 0.04f)
			{
				return false;
			}
			dir = moveDir.normalized;
			Vector3 position = c.transform.position;
			List<Vector3> path = ((s_path != null) ? (s_path.GetValue(t.Ai) as List<Vector3>) : null);
			if (path == null || path.Count == 0)
			{
				return false;
			}
			bool rising = false;
			int i = 0;
			// Only the first four path points count. One of them must be more than 0.25 above the
			// character and within 15 m horizontally.
			while (i < path.Count && i < 4)
			{
				if (path[i].y > position.y + 0.25f && Utils.DistanceXZ(path[i], position) < 15f)
				{
					rising = true;
					break;
				}
				i++;
			}
			if (!rising)
			{
				return false;
			}
			if (s_terrainMask == -1)
			{
				s_terrainMask = LayerMask.GetMask("terrain");
				s_pieceMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid", "vehicle");
			}
			// Scales the capsule radius by the larger horizontal scale; without a capsule it uses
			// 0.5.
			float radius = ((t.Col != null) ? (t.Col.radius * Mathf.Max(Mathf.Abs(c.transform.lossyScale.x), Mathf.Abs(c.transform.lossyScale.z))) : 0.5f);
			float reach = radius + 0.6f;
			Vector3 origin = position + Vector3.up * 0.3f;
			// Casts from 0.3 above the feet to one radius plus 0.6 ahead. Only Heightmap terrain
			// with a slope of at least 40° counts as a wall.
			if (!Physics.Raycast(origin, dir, out var wallHit, reach, s_terrainMask, QueryTriggerInteraction.Ignore))
			{
				return false;
			}
			if (wallHit.collider == null || wallHit.collider.GetComponent<Heightmap>() == null)
			{
				return false;
			}
			if (Vector3.Angle(wallHit.normal, Vector3.up) < 40f)
			{
				return false;
			}
			// Any building piece or other solid between the character and just past the wall
			// cancels the push.
			if (Physics.Raycast(origin, dir, out var _, wallHit.distance + 0.3f, s_pieceMask, QueryTriggerInteraction.Ignore))
			{
				return false;
			}
			float step = StepOf((int)t.Ai.m_pathAgentType);
			float maxRise = step * s_riseMult;
			// With step 0.8 and max_rise_mult 2, maxRise is 1.6. The probe starts 2.6 above the
			// feet just beyond the wall and casts 4.6 down.
			Vector3 probe = position + dir * (wallHit.distance + radius + 0.3f) + Vector3.up * (maxRise + 1f);
			if (!Physics.Raycast(probe, Vector3.down, out var ledgeHit, maxRise + 3f, s_terrainMask, QueryTriggerInteraction.Ignore))
			{
				return false;
			}
			ledge = ledgeHit.point.y - position.y;
			// The terrain top must sit between 0.25 and maxRise above the character.
			if (ledge < 0.25f || ledge > maxRise)
			{
				return false;
			}
			// A piece at or above the terrain top at that spot blocks the climb.
			if (Physics.Raycast(probe, Vector3.down, out var pieceHit, maxRise + 3f, s_pieceMask, QueryTriggerInteraction.Ignore) && pieceHit.point.y > ledgeHit.point.y - 0.05f)
			{
				return false;
			}
			return true;
		}
	}
}
