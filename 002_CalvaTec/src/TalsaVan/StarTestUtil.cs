/*
 * Shared helpers for the star self-tests. Some spawn, freeze and remove test creatures. Others put
 * world global keys and balance settings into exact states and then restore them. Force and
 * KeySnapshot both hand back a way to undo: Force returns a closure, and KeySnapshot records
 * values as keys are added and puts them back in Restore. DropsRate and OurPatch give expected
 * values and patch checks for test assertions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TalsaVan
{
    // Restore/format helpers shared by the F8 star self-tests.
    internal static class StarTestUtil
    {
        /// <summary>
        /// Up to three decimals, invariant culture: 1.5f gives "1.5", 0.12345f gives "0.123".
        /// </summary>
        internal static string N(float f) { return f.ToString("0.###", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Returns null when there is no ZNetScene or the prefab name is unknown, so callers must
        /// check.
        /// </summary>
        internal static UnityEngine.GameObject Spawn(string prefab, Vector3 pos)
        {
            var p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            return p != null ? UnityEngine.Object.Instantiate(p, pos, Quaternion.identity) : null;
        }

        internal static void Freeze(UnityEngine.GameObject go)
        {
            if (go == null) { return; }
            try
            {
                // Disables each BaseAI in the object's children so the creature stays where it was
                // spawned. Failures are ignored.
                foreach (var a in go.GetComponentsInChildren<BaseAI>()) { a.enabled = false; }
            }
            catch (Exception) { }
        }

        internal static void Kill(UnityEngine.GameObject go)
        {
            if (go == null) { return; }
            try
            {
                // A networked object is removed through ZNetScene after claiming ownership.
                // Anything else gets a plain Unity Destroy.
                var zn = go.GetComponent<ZNetView>();
                if (zn != null && zn.IsValid())
                {
                    if (!zn.IsOwner()) { zn.ClaimOwnership(); }
                    ZNetScene.instance.Destroy(go);
                }
                else { UnityEngine.Object.Destroy(go); }
            }
            catch (Exception) { }
        }

        // Put the world's globals into an exact state for a probe.
        internal static void SetOnly(string[] all, ICollection<string> on)
        {
            // Removal runs first, then setting. Keys in on but not in all are still set.
            foreach (var k in all) { if (ZoneSystem.instance.GetGlobalKey(k) && !on.Contains(k)) { ZoneSystem.instance.RemoveGlobalKey(k); } }
            foreach (var k in on) { if (!ZoneSystem.instance.GetGlobalKey(k)) { ZoneSystem.instance.SetGlobalKey(k); } }
        }

        internal static bool KeysAre(string[] all, ICollection<string> on)
        {
            // Only keys named in all are compared; extra keys in the world are ignored.
            foreach (var k in all) { if (ZoneSystem.instance.GetGlobalKey(k) != on.Contains(k)) { return false; } }
            return true;
        }

        // "key N" counter global; a negative N removes the key.
        internal static void SetCounter(string key, int n)
        {
            // Clears the old key before writing the new one; SetCounter("k", 3) leaves "k 3", and
            // SetCounter("k", -1) leaves none.
            if (ZoneSystem.instance.GetGlobalKey(key)) { ZoneSystem.instance.RemoveGlobalKey(key); }
            if (n >= 0) { ZoneSystem.instance.SetGlobalKey(key + " " + n.ToString(CultureInfo.InvariantCulture)); }
        }

        // Set a balance key, invalidate the star cache, return the restore.
        internal static Action Force(string section, string key, string value)
        {
            Dictionary<string, string> sec;
            // A missing section is created with a case-insensitive comparer and stays in place
            // after the restore.
            if (!PrireTo.Balance.Current.Extra.TryGetValue(section, out sec))
            {
                sec = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                PrireTo.Balance.Current.Extra[section] = sec;
            }
            string before;
            bool had = sec.TryGetValue(key, out before);
            // A null value removes the key instead of storing null.
            if (value == null) { sec.Remove(key); }
            else { sec[key] = value; }
            // Invalidated after every change, including the restore, so star values are read again
            // from the new settings.
            StarCore.Invalidate();
            var d = sec;
            return () =>
            {
                if (had) { d[key] = before; } else { d.Remove(key); }
                StarCore.Invalidate();
            };
        }

        // Expected drop rate: chances above 0.3 (or with noPseudo) pass through,
        // capped at 1; lower ones follow the pseudo-random step formula.
        internal static float DropsRate(float chance, bool noPseudo)
        {
            if (chance <= 0f) { return 0f; }
            if (chance > 0.3f || noPseudo) { return Mathf.Min(chance, 1f); }
            // step = floor(2 / chance) + 2 and norm = 1 + step(step-1)/2. For chance 0.25: step
            // 10, norm 46, rate 10/46 ≈ 0.217.
            int step = (int)(1f / chance * 2f) + 2;
            double norm = 1d;
            for (int i = 1; i < step; i++) { norm += i; }
            return (float)(step / norm);
        }

        // True only when one of the patches on m comes from the given class,
        // unlike Harmony.HasAnyPatches, which also counts other mods' patches.
        internal static bool OurPatch(MethodBase m, Type cls)
        {
            // Only prefixes, postfixes and finalizers are compared against cls.
            if (m == null) { return false; }
            var info = Harmony.GetPatchInfo(m);
            if (info == null) { return false; }
            foreach (var p in info.Prefixes) { if (p.PatchMethod.DeclaringType == cls) { return true; } }
            foreach (var p in info.Postfixes) { if (p.PatchMethod.DeclaringType == cls) { return true; } }
            foreach (var p in info.Finalizers) { if (p.PatchMethod.DeclaringType == cls) { return true; } }
            return false;
        }

        // A self-test forces world globals; this puts back exactly what was
        // there, value and all (keys the test created are removed).
        internal sealed class KeySnapshot
        {
            /// <summary>
            /// m_had holds only keys that existed when added, with their value ("" for a bare key).
            /// m_keys holds every added key once.
            /// </summary>
            private readonly Dictionary<string, string> m_had = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            private readonly List<string> m_keys = new List<string>();

            internal void Add(string k)
            {
                if (string.IsNullOrEmpty(k) || m_keys.Contains(k)) { return; }
                m_keys.Add(k);
                string v;
                if (ZoneSystem.instance.GetGlobalKey(k, out v)) { m_had[k] = v ?? ""; }
            }

            internal string Describe()
            {
                var words = new List<string>();
                // Lists only keys that existed at snapshot time, or "none".
                foreach (var kv in m_had) { words.Add(kv.Key + (kv.Value.Length > 0 ? " " + kv.Value : "")); }
                return words.Count == 0 ? "none" : string.Join(", ", words.ToArray());
            }

            internal void Restore()
            {
                foreach (var k in m_keys)
                {
                    try
                    {
                        string cur;
                        bool has = ZoneSystem.instance.GetGlobalKey(k, out cur);
                        string old;
                        if (m_had.TryGetValue(k, out old))
                        {
                            // Rewrites only when the key is missing or its value differs. An empty
                            // old value is written back as the bare key; a key absent at snapshot
                            // time is removed.
                            if (!has || (cur ?? "") != old)
                            {
                                if (has) { ZoneSystem.instance.RemoveGlobalKey(k); }
                                ZoneSystem.instance.SetGlobalKey(old.Length > 0 ? (k + " " + old) : k);
                            }
                        }
                        else if (has) { ZoneSystem.instance.RemoveGlobalKey(k); }
                    }
                    catch (Exception) { }
                }
            }
        }
    }
}
