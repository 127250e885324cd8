using PrireTo;
using System.Collections.Generic;
using UnityEngine;

namespace IxteVel
{
    // Body size measured from a prefab's own capsule collider; lossyScale carries the object's scale
    internal static class PetSize
    {
        /// <summary>
        /// -1 means not yet measured. Only a positive size is ever cached.
        /// </summary>
        private static float s_wolf = -1f;

        // the body's footprint: capsule length along its axis x capsule radius (0 = no capsule)
        internal static float Raw(GameObject go)
        {
            if (go == null) return 0f;
            CapsuleCollider c = go.GetComponent<CapsuleCollider>();
            // With no capsule on the root, the first capsule among its children is used.
            if (c == null) c = go.GetComponentInChildren<CapsuleCollider>();
            if (c == null) return 0f;  // no capsule = no body box
            Vector3 s = c.transform.lossyScale;
            s = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            float axis = c.direction == 0 ? s.x : c.direction == 2 ? s.z : s.y;            // the direction's scale
            float cross = c.direction == 0 ? Mathf.Max(s.y, s.z) : c.direction == 2 ? Mathf.Max(s.x, s.y) : Mathf.Max(s.x, s.z);
            float radius = c.radius * cross;
            float length = Mathf.Max(c.height * axis, 2f * radius);
            return length * radius;
        }

        // The capsule's own radius and height for a mob prefab; (0.5, 1.5) when it has no capsule on its root
        internal static void Capsule(GameObject go, out float radius, out float height)
        {
            radius = 0.5f;
            height = 1.5f;
            CapsuleCollider c = go != null ? go.GetComponent<CapsuleCollider>() : null;
            if (c == null) return;
            Vector3 s = c.transform.lossyScale;
            radius = c.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
            height = Mathf.Max(c.height * Mathf.Abs(s.y), 2f * radius);
            if (c.direction != 1)  // lying capsule: the axis is the long side
            {
                float lx = c.height * (c.direction == 0 ? Mathf.Abs(s.x) : Mathf.Abs(s.z));
                radius = Mathf.Max(radius, lx * 0.5f);
                height = 2f * c.radius * Mathf.Abs(s.y);
            }
        }

        internal static float Wolf()
        {
            if (s_wolf > 0f) return s_wolf;
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Wolf") : null;
            float v = Raw(go);
            // A 0 result is not cached, so the next call measures again.
            if (v > 0f) s_wolf = v;  // 0 = ZNetScene not loaded yet: ask again later
            return v;
        }

        // body footprint as a multiple of the Wolf's footprint (0 = unknown until ZNetScene is loaded)
        internal static float Ratio(GameObject go)
        {
            float w = Wolf(), z = Raw(go);
            // Example: a Wolf footprint of 1.0 and a body of 2.5 give a ratio of 2.5.
            return w > 0f && z > 0f ? z / w : 0f;
        }

        // A config comma list as a case-insensitive set ('none' or empty entries are skipped); rebuilt when the raw
        // string changes
        private static readonly Dictionary<string, KeyValuePair<string, HashSet<string>>> s_sets = new Dictionary<string, KeyValuePair<string, HashSet<string>>>();
        internal static HashSet<string> Set(string sec, string key, string def)
        {
            // A null config value becomes empty, so Split still works and the set is empty.
            string raw = PrireTo.BalanceExtra.StrList(sec, key, def) ?? "";
            string k = sec + "/" + key;
            KeyValuePair<string, HashSet<string>> cached;
            // The cached set is shared by every caller with the same section and key.
            if (s_sets.TryGetValue(k, out cached) && cached.Key == raw) return cached.Value;
            var list = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (string n in raw.Split(','))
            {
                string t = n.Trim();
                if (t.Length > 0 && !t.Equals("none", System.StringComparison.OrdinalIgnoreCase)) list.Add(t);
            }
            s_sets[k] = new KeyValuePair<string, HashSet<string>>(raw, list);
            return list;
        }

        // The character's localized name in lower case
        internal static string Display(Character c)
        {
            string name = c != null ? c.m_name : "";
            // If localization fails, the raw m_name is kept.
            try { if (Localization.instance != null) name = Localization.instance.Localize(name); } catch (System.Exception) { }
            return (name ?? "").Trim().ToLowerInvariant();
        }

        internal static string Join(List<string> names)
        {
            // Expects at least one name. Examples: [a, b] gives "a and b", and [a, b, c] gives "a,
            // b and c".
            if (names.Count == 1) return names[0];
            return string.Join(", ", names.GetRange(0, names.Count - 1).ToArray()) + " and " + names[names.Count - 1];
        }
    }
}
