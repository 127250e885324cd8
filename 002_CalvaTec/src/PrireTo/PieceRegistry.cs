using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PrireTo
{
    // ================================================================
    /// <summary>
    /// In-game test: a fallback copy of a piece is registered under its name,
    /// leaves the template's piece untouched, is on no build tool, and is the
    /// same object when asked for twice.
    /// </summary>
    internal static class PieceFallbackTest
    {
        internal static System.Collections.IEnumerator Run(
            Action<string> log,
            Func<string, bool, string, bool> check,
            Action<string, string> skip)
        {
            const string Probe = "dh_test_piece_fallback";
            ZNetScene scene = ZNetScene.instance;
            GameObject template = scene != null ? scene.GetPrefab("woodwall") : null;
            if (scene == null || ObjectDB.instance == null || template == null)
            {
                check("piecefallback", false, "needs a loaded world with woodwall");
                yield break;
            }
            try
            {
                // The probe name must be free at first, or the registration check below would
                // prove nothing.
                bool cleanBefore = scene.GetPrefab(Probe) == null;
                check("piecefallback A FAIL-FIRST: before the fallback, " + Probe + " is not a prefab",
                    cleanBefore, "already registered");

                GameObject a = PieceRegistry.Fallback(scene, template, Probe, "piecefallback test", "test");
                // The second call must hand back the first copy rather than make another.
                GameObject b = PieceRegistry.Fallback(scene, template, Probe, "piecefallback test", "test");

                bool onTool = false;
                foreach (GameObject item in ObjectDB.instance.m_items)
                {
                    ItemDrop d = item != null ? item.GetComponent<ItemDrop>() : null;
                    PieceTable t = d != null && d.m_itemData != null && d.m_itemData.m_shared != null
                        ? d.m_itemData.m_shared.m_buildPieces : null;
                    if (t != null && t.m_pieces != null && a != null && t.m_pieces.Contains(a)) onTool = true;
                }
                Piece pa = a != null ? a.GetComponent<Piece>() : null;
                Piece orig = template.GetComponent<Piece>();

                // The copy keeps the template's piece name, showing it is an unchanged copy.
                check("piecefallback B: registered (GetPrefab), the template's piece untouched, on no build tool, the same object twice",
                    a != null && scene.GetPrefab(Probe) == a && b == a && pa != null && orig != null
                    && pa.m_name == orig.m_name && !onTool && PieceRegistry.IsFallback(a),
                    "prefab " + (scene.GetPrefab(Probe) != null) + ", same " + (b == a)
                    + ", on a tool " + onTool);

                List<string> everExisting = new List<string>();
                foreach (string n in PieceRegistry.FallbackNames)
                    if (n != Probe) everExisting.Add(n);
                log("piecefallback C: ZalneNex pieces registered as untouched fallbacks this launch: "
                    + (everExisting.Count == 0 ? "none (every family built)" : string.Join(", ", everExisting.ToArray())));
            }
            finally
            {
                // Runs even if a check throws or the test is stopped early, so the probe copy
                // never survives the test. The early exit above happens before anything is
                // registered.
                PieceRegistry.TestRemove(scene, Probe);
            }
        }
    }

    /// <summary>
    /// Registers a piece under a name the game can find without disturbing the
    /// name's current holder.
    /// </summary>
    internal static class PieceRegistry
    {
        /// <summary>Names registered as fallbacks this launch.</summary>
        internal static ICollection<string> FallbackNames { get { return s_fallbacks.Keys; } }

        internal static bool IsFallback(GameObject go)
        {
            if (go == null) return false;
            GameObject owned;
            // The name must map to this exact object. Another object with the same name is not a
            // fallback.
            return s_fallbacks.TryGetValue(go.name, out owned) && owned == go;
        }

        private static readonly System.Reflection.FieldInfo s_named
            = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        /// <summary>Name -> the one copy made and registered under it. Per run only.</summary>
        private static readonly Dictionary<string, GameObject> s_fallbacks
            = new Dictionary<string, GameObject>();
        private static readonly HashSet<string> s_logged = new HashSet<string>();

        /// <summary>
        /// Adds <paramref name="go"/> to the scene's prefab list and name-hash table,
        /// unless the hash it needs already belongs to another prefab.
        /// </summary>
        internal static bool AddPrefab(ZNetScene scene, GameObject go, string family)
        {
            if (scene == null || go == null) return false;
            Dictionary<int, GameObject> named = s_named != null
                ? s_named.GetValue(scene) as Dictionary<int, GameObject> : null;
            // The scene's name table is keyed by the stable hash of the name, so the object's name
            // must already be final when this runs.
            int key = go.name.GetStableHashCode();
            if (named != null)
            {
                GameObject taken;
                // A prefab holding the hash is left in place, even if only its hash collides.
                // Adding the same object again is allowed and changes nothing.
                if (named.TryGetValue(key, out taken) && taken != null && taken != go)
                {
                    if (s_logged.Add("taken|" + go.name))
                        Debug.LogWarning("[ZalneNex] " + family + ": another mod already has a prefab called "
                            + go.name + " - left alone.");
                    return false;
                }
                named[key] = go;
            }
            // If the name table cannot be reached, the object still goes into the prefab list.
            if (!scene.m_prefabs.Contains(go)) scene.m_prefabs.Add(go);
            return true;
        }
        /// <summary>
        /// Registers a plain copy of <paramref name="template"/> under
        /// <paramref name="name"/> and returns it, for a piece that could not be built.
        /// The copy sits on an inactive holder and is on no build tool.
        /// </summary>
        internal static GameObject Fallback(ZNetScene scene, GameObject template, string name, string family, string why)
        {
            if (scene == null || template == null || string.IsNullOrEmpty(name)) return null;
            if (scene.GetPrefab(name) != null)
            {
                // Somebody else already owns the name: their piece wins and ours is not made.
                GameObject have = scene.GetPrefab(name);
                GameObject ours;
                // A copy already registered as ours passes through, so a repeat call returns the
                // same object.
                if (!s_fallbacks.TryGetValue(name, out ours) || ours != have) return null;
            }
            GameObject made;
            // A destroyed copy compares equal to null in Unity and is made again.
            if (!s_fallbacks.TryGetValue(name, out made) || made == null)
            {
                try
                {
                    if (s_holder == null)
                    {
                        s_holder = new GameObject("ZalneNex_PieceFallbacks");
                        // Copies made under an inactive parent stay inactive, so their components
                        // do not start running. DontDestroyOnLoad keeps them across scene loads.
                        s_holder.SetActive(false);
                        UnityEngine.Object.DontDestroyOnLoad(s_holder);
                    }
                    made = UnityEngine.Object.Instantiate(template, s_holder.transform);
                    // The name is set before registering, because AddPrefab hashes it.
                    made.name = name;
                    made.transform.localPosition = Vector3.zero;
                    made.transform.localRotation = Quaternion.identity;
                    // The template itself is never modified.
                    s_fallbacks[name] = made;
                }
                catch (Exception e) { Quiet.Once("PieceRegistry: fallback " + name, e); return null; }
                Debug.LogWarning("[ZalneNex] " + family + ": " + name + " could not be built ("
                    + why + ") - registered as an UNTOUCHED copy of " + template.name
                    + " so pieces already built keep loading; it is NOT on any build tool.");
            }
            // The result is not checked. If the hash is taken, the copy is still returned but not
            // registered.
            AddPrefab(scene, made, family);
            return made;
        }

        /// <summary>Undoes Fallback for one name so a test does not leave its copy behind.</summary>
        internal static void TestRemove(ZNetScene scene, string name)
        {
            GameObject made;
            if (!s_fallbacks.TryGetValue(name, out made)) return;
            s_fallbacks.Remove(name);
            if (scene != null && made != null)
            {
                scene.m_prefabs.Remove(made);
                Dictionary<int, GameObject> named = s_named != null
                    ? s_named.GetValue(scene) as Dictionary<int, GameObject> : null;
                GameObject held;
                // The hash entry is removed only if it still points to our copy, so another holder
                // of the name is never dropped.
                if (named != null && named.TryGetValue(name.GetStableHashCode(), out held) && held == made)
                    named.Remove(name.GetStableHashCode());
            }
            if (made != null) UnityEngine.Object.Destroy(made);
        }

        private static GameObject s_holder;
    }
}
