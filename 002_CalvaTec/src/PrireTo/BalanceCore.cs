using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PrireTo
{
	internal class Req
	{
		public string Item;
		public int    Amount;
		public int    PerLevel;
	}

	// One line of a drop table for a mined node.
	internal class MiningDrop
	{
		public string Item;
		public float  Percent;
		public int    Tier;
		public float  NearWater;
	}

	// Per-patch kill switches: QuanoVel.disable.txt in the config
	// folder, one guid per line, # comments. Read once, on first use.
	internal static class Kill
	{
		/// <summary>
		/// Null until first use. Load sets it before reading the file, so a failed read leaves it
		/// empty and is not retried.
		/// </summary>
		private static HashSet<string> s_off;

		// The test harness's own switch-off, kept in memory, not in the file.
		internal static readonly HashSet<string> TestOff =
			new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		internal static bool IsOff(string guid)
		{
			if (s_off == null) { Load(); }
			// TestOff is honoured here but not by Off, which warns only for the file.
			return s_off.Contains(guid) || TestOff.Contains(guid);
		}

		internal static bool Off(string guid, ManualLogSource log)
		{
			if (s_off == null) { Load(); }
			if (!s_off.Contains(guid)) { return false; }
			log.LogWarning(guid +
						   " is switched OFF by QuanoVel.disable.txt (troubleshooting).");
			return true;
		}

		private static void Load()
		{
			if (s_off != null) { return; }
			s_off = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			try
			{
				string p = System.IO.Path.Combine(Paths.ConfigPath,
												  "QuanoVel.disable.txt");
				if (System.IO.File.Exists(p))
				{
					foreach (string ln in System.IO.File.ReadAllLines(p))
					{
						string t = ln.Trim();
						// Lines are trimmed first, so indented # lines are comments too. Guids
						// match case-insensitively.
						if (t.Length > 0 && !t.StartsWith("#")) { s_off.Add(t); }
					}
				}
			}
			catch (Exception e) { Quiet.Once("Balance: Kill.Off", e); }
		}
	}

	// A Harmony patch class that matched no method is often not an error -
	// its `Prepare()` may have declined - but attaching zero hooks is the
	// most silent way for a feature to "do nothing". `Patch` drops in where
	// a plain `.Patch()` stood and names every class that attached nothing.
	internal sealed class HookReport
	{
		private readonly ManualLogSource m_log;
		private readonly string          m_plugin;
		private readonly List<string>    m_empty  = new List<string>();
		private readonly List<string>    m_failed = new List<string>();

		internal int Classes;
		internal int Hooks;

		internal HookReport(ManualLogSource log, string plugin)
		{
			m_log    = log;
			m_plugin = plugin;
		}

		internal int Patch(Harmony h, Type patch)
		{
			++Classes;
			// A null result from Harmony counts as zero hooks.
			int n = h.CreateClassProcessor(patch).Patch()?.Count ?? 0;
			if (n == 0)
			{
				m_empty.Add(patch.Name);
				// Whether Prepare exists changes only the wording of the warning.
				bool guarded = AccessTools.DeclaredMethod(patch, "Prepare") != null;
				m_log.LogWarning(patch.Name +
					" patched NOTHING - that part of " + m_plugin + " is inactive" +
					(guarded
						? " (its Prepare() declined: the mod or game method it hooks " +
						  "is missing or changed)."
						: "."));
			}
			Hooks += n;
			return n;
		}

		internal void Failed(Type patch, Exception ex)
		{
			m_failed.Add(patch.Name);
			m_log.LogWarning("Feature patch " + patch.Name + " skipped: " +
				(ex.InnerException != null ? ex.InnerException.Message : ex.Message));
		}

		internal int Empty { get { return m_empty.Count; } }

		// One line with the totals; a warning when anything attached nothing
		// or failed.
		internal void Summary()
		{
			string line = m_plugin + ": " + Classes + " patch classes, " + Hooks +
				" hooks attached, " + m_empty.Count + " patched nothing" +
				(m_empty.Count > 0 ? " (" + string.Join(", ", m_empty.ToArray()) + ")" : "") +
				(m_failed.Count > 0
					? ", " + m_failed.Count + " failed (" + string.Join(", ", m_failed.ToArray()) + ")"
					: "");
			if (m_empty.Count > 0 || m_failed.Count > 0) { m_log.LogWarning(line); }
			else { m_log.LogInfo(line); }
		}
	}

	// One catch path for every field patch and feature prefix: the first
	// failure at each place is logged once, with its stack trace; later
	// failures there are not. Logging itself never throws out of here.
	internal static class Quiet
	{
		private static readonly HashSet<string> s_seen = new HashSet<string>();
		private static ManualLogSource          s_log;

		internal static void Once(string where, Exception e)
		{
			try
			{
				lock (s_seen)
				{
					// The place is marked seen before logging, so a failure while logging is not
					// retried.
					if (!s_seen.Add(where)) { return; }
				}
				if (s_log == null) { s_log = BepInEx.Logging.Logger.CreateLogSource("QuanoVel"); }
				// Harmony hands patch-method exceptions over wrapped; log the
				// inner one.
				Exception inner = e != null && e.InnerException != null
					? e.InnerException : e;
				s_log.LogWarning(where + " failed (first time; later failures here "
					+ "are not logged): " + (inner != null
						? inner.GetType().Name + ": " + inner.Message
							+ (string.IsNullOrEmpty(inner.StackTrace)
								? "" : "\n" + inner.StackTrace)
						: "?"));
			}
			catch (Exception) { }
		}
	}

	// Changes made for a probe run are recorded here before being made;
	// Restore puts them back, last first.
	internal static class Undo
	{
		private static readonly Dictionary<string, List<Action>> s_restore =
			new Dictionary<string, List<Action>>();
		private static readonly Dictionary<string, HashSet<string>> s_seen =
			new Dictionary<string, HashSet<string>>();

		internal static void Remember(string group, object target, string field,
			Action restore)
		{
			HashSet<string> seen;
			// A group is created on first use; Restore on an unknown group does nothing.
			if (!s_seen.TryGetValue(group, out seen))
			{
				seen = new HashSet<string>();
				s_seen[group] = seen;
				s_restore[group] = new List<Action>();
			}
			// The target may be destroyed before the restore runs; a
			// destroyed object is skipped.
			UnityEngine.Object uo = target as UnityEngine.Object;
			if (uo != null)
			{
				Action inner = restore;
				// Unity's bool conversion is false for a destroyed object.
				restore = () => { if (uo) { inner(); } };
			}
			string key = (uo != null
				? uo.GetInstanceID().ToString()
				: System.Runtime.CompilerServices.RuntimeHelpers
					.GetHashCode(target).ToString()) + ":" + field;
			// Only the first record per target and field is kept, so restore returns to the value
			// before the first change.
			if (!seen.Add(key)) { return; }
			s_restore[group].Add(restore);
		}

		internal static void Restore(string group)
		{
			List<Action> fns;
			if (!s_restore.TryGetValue(group, out fns)) { return; }
			// Last first, so when changes stack, each restore sees the state that came before it.
			for (int i = fns.Count - 1; i >= 0; --i)
			{
				try { fns[i](); }
				catch (Exception e) { Balance.Log.LogWarning("Undo failed (" + group + "): " + e.Message); }
			}
			// Clearing both lets the group record afresh on the next run.
			fns.Clear();
			s_seen[group].Clear();
		}
	}
}
