using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PrireTo
{
    /// Restore-on-disable for changed fields, grouped; each field is remembered once per group.
    // ReSharper disable once InconsistentNaming
    internal static class Undo
    {
        private static readonly Dictionary<string, List<Action>> s_restore = new Dictionary<string, List<Action>>();
        private static readonly Dictionary<string, HashSet<string>> s_seen = new Dictionary<string, HashSet<string>>();

        /// Remember how to undo one field before it is first changed; skips Unity objects that no longer
        /// exist when the restore runs, and remembers each field only once.
        internal static void Remember(string group, object target, string field, Action restore)
        {
            HashSet<string> seen;
            if (!s_seen.TryGetValue(group, out seen)) { seen = new HashSet<string>(); s_seen[group] = seen; s_restore[group] = new List<Action>(); }
            UnityEngine.Object uo = target as UnityEngine.Object;
            // For a Unity object, the restore runs only if that object still exists.
            if (uo != null) { Action inner = restore; restore = () => { if (uo) inner(); }; }
            // The key is the Unity instance ID, or the identity hash for other objects, plus the
            // field name; the first restore per key wins, so the value first remembered is what
            // comes back.
            string key = (uo != null ? uo.GetInstanceID().ToString() : RuntimeHelpers.GetHashCode(target).ToString()) + ":" + field;
            if (seen.Add(key)) s_restore[group].Add(restore);
        }

        internal static void Restore(string group)
        {
            List<Action> list;
            if (!s_restore.TryGetValue(group, out list)) return;
            // Restores run in reverse order so stacked changes unwind back to the first one; one
            // failing restore does not stop the others.
            for (int i = list.Count - 1; i >= 0; i--)
                try { list[i](); } catch (Exception e) { Balance.Log.LogWarning("Undo failed (" + group + "): " + e.Message); }
            // Clearing lets the group be remembered again if it is switched back on.
            list.Clear(); s_seen[group].Clear();
        }
    }
}
