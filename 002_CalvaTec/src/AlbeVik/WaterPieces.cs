using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AlbeVik
{
    // ---------------------------------------------------------------------------
    // The three water build pieces: copies of the map tile's own water, cloned when the pieces
    // are registered. Same mesh, same shader, same settings - the pieces cannot drift from it.
    // A piece follows no terrain and is persistent. Sizes 2, 4 and 8 scale along x and z.
    // ---------------------------------------------------------------------------
    internal static class WaterPieces
    {
        /// <summary>
        /// This is measured in world units along y. Remove in PoolClear uses it to test the band.
        /// </summary>
        internal const float Depth = 4f;          // metres the trigger reaches below the level
        internal const float Headroom = 1f;       // and above it
        /// <summary>
        /// IndexOf checks a placed object against these names. Entries here pair with Sizes by
        /// index.
        /// </summary>
        internal static readonly string[] Names = { "zalnenex_water_2", "zalnenex_water_4", "zalnenex_water_8" };
        internal static readonly float[] Sizes = { 2f, 4f, 8f };

        private static readonly GameObject[] s_prefabs = new GameObject[3];
        private static GameObject s_holder;
        private static bool s_logged;
        private static bool s_warned;
        /// <summary>
        /// If the private field is not found, the pieces are still added to m_prefabs, but
        /// name-hash lookup will not find them.
        /// </summary>
        private static readonly FieldInfo s_named = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");

        internal static GameObject Prefab(int i) { return i >= 0 && i < s_prefabs.Length ? s_prefabs[i] : null; }
        internal static int IndexOf(string prefabName)
        {
            for (int i = 0; i < Names.Length; i++) if (Names[i] == prefabName) return i;
            return -1;
        }

        // Called from ZNetScene.Awake: adds the pieces to the scene's prefab list and name lookup.
        internal static void Register(ZNetScene scene)
        {
            if (scene == null) return;
            // The templates are built once and reused by every later scene. If Build failed,
            // s_prefabs[0] stays null and Build is tried again here.
            if (s_prefabs[0] == null) Build();
            var named = s_named != null ? s_named.GetValue(scene) as Dictionary<int, GameObject> : null;
            for (int i = 0; i < s_prefabs.Length; i++)
            {
                var p = s_prefabs[i];
                if (p == null) continue;
                // Keys use the game's stable name hash. An existing key is left alone, so a second
                // registration adds nothing twice.
                int hash = StringExtensionMethods.GetStableHashCode(p.name);
                if (named != null && !named.ContainsKey(hash)) named.Add(hash, p);
                if (!scene.m_prefabs.Contains(p)) scene.m_prefabs.Add(p);
            }
        }

        private static void Build()
        {
            // ZoneSystem.instance may not be set yet during ZNetScene.Awake, so the scene is
            // searched as a fallback.
            var zs = ZoneSystem.instance != null ? ZoneSystem.instance : UnityEngine.Object.FindObjectOfType<ZoneSystem>();
            var srcWater = zs != null && zs.m_zonePrefab != null ? zs.m_zonePrefab.GetComponentInChildren<WaterVolume>(true) : null;
            if (srcWater == null)
            {
                // s_warned keeps repeated scene loads from logging the same warning again.
                if (!s_warned) { s_warned = true; TerrainSmoothPlugin.Log.LogWarning("Water tools: the map tile's water was not found - water pieces off."); }
                return;
            }
            var box = srcWater.GetComponent<BoxCollider>();
            if (box == null)
            {
                if (!s_warned) { s_warned = true; TerrainSmoothPlugin.Log.LogWarning("Water tools: the map tile's water has no box collider - water pieces off."); }
                return;
            }
            if (!s_logged) { s_logged = true; LogLayout(srcWater.transform, box); }

            if (s_holder == null)
            {
                s_holder = new GameObject("ZalneNex_WaterPieces");
                // The holder is inactive, so the clones are inactive templates. Instances made
                // from them start active.
                s_holder.SetActive(false);                 // the clones inside become templates
                UnityEngine.Object.DontDestroyOnLoad(s_holder);
            }

            float baseX = box.size.x, baseZ = box.size.z;
            float surfOffset = srcWater.m_surfaceOffset;
            for (int i = 0; i < Names.Length; i++)
            {
                var go = UnityEngine.Object.Instantiate(srcWater.gameObject, s_holder.transform);
                go.name = Names[i];
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
                // match the square parent's square footprint: scale x and z per size, keep height and y
                var ls = srcWater.transform.localScale;
                // Example: box size 64 at scale 1 for the 4 m piece gives fx = 4/64 = 0.0625, so
                // the world width is 4. The 0.01 floor avoids dividing by zero.
                float fx = Sizes[i] / Mathf.Max(0.01f, baseX * ls.x);
                float fz = Sizes[i] / Mathf.Max(0.01f, baseZ * ls.z);
                go.transform.localScale = new Vector3(ls.x * fx, ls.y, ls.z * fz);

                var clone = go.GetComponent<WaterVolume>();
                // When the surface mesh lives outside the volume, a copy of it is re-parented under
                // the clone, so the clone and its surface live in one tree.
                if (srcWater.m_waterSurface != null && !srcWater.m_waterSurface.transform.IsChildOf(srcWater.transform))
                {
                    var srcSurf = srcWater.m_waterSurface.transform;
                    var surf = UnityEngine.Object.Instantiate(srcSurf.gameObject, go.transform);
                    surf.name = "WaterSurface";
                    // The children are cleared in reverse so the indexes stay valid while
                    // destroying. DestroyImmediate is used because templates are never rendered
                    // for a frame.
                    for (int s = surf.transform.childCount - 1; s >= 0; s--)
                        UnityEngine.Object.DestroyImmediate(surf.transform.GetChild(s).gameObject);
                    // The local pose is taken from the unscaled source volume and not from the
                    // scaled clone. The clone's x/z scale therefore stretches the surface to the
                    // piece size.
                    surf.transform.localPosition = srcWater.transform.InverseTransformPoint(srcSurf.position);
                    surf.transform.localRotation = Quaternion.Inverse(srcWater.transform.rotation) * srcSurf.rotation;
                    var ws = srcSurf.lossyScale;
                    var wb = srcWater.transform.lossyScale;
                    // World scale divided by parent world scale gives the local scale the surface
                    // had in world terms. The 0.0001 floor avoids division by zero.
                    surf.transform.localScale = new Vector3(ws.x / Mathf.Max(0.0001f, wb.x),
                                                            ws.y / Mathf.Max(0.0001f, wb.y),
                                                            ws.z / Mathf.Max(0.0001f, wb.z));
                    clone.m_waterSurface = surf.GetComponent<MeshRenderer>();
                }
                clone.m_heightmap = null;                  // the piece follows no terrain
                // These values are the same on all three pieces; only the footprint differs.
                clone.m_forceDepth = 0.25f;
                clone.m_useGlobalWind = false;
                clone.m_surfaceOffset = surfOffset;
                var c = go.GetComponent<BoxCollider>();
                // The trigger reaches Depth below the level and Headroom above it. The box keeps
                // this instance's y scale, so size the local box to make the world levels come out right.
                float localScaleY = Mathf.Max(0.0001f, ls.y);
                // Example: with surfOffset 0 and y scale 1, the box runs from -4 to +1, so size y
                // is 5 and centre y is -1.5.
                float topY = (surfOffset + Headroom) / localScaleY;
                float botY = (surfOffset - Depth) / localScaleY;
                c.center = new Vector3(box.center.x, (topY + botY) * 0.5f, box.center.z);
                c.size = new Vector3(box.size.x, topY - botY, box.size.z);
                // A trigger lets players stand in the water. Because of this, the removal patch
                // must raycast with Collide.
                c.isTrigger = true;
                var nview = go.GetComponent<ZNetView>();
                if (nview == null) nview = go.AddComponent<ZNetView>();
                // Sizes set on the template are kept by instances, since Instantiate copies
                // components.
                nview.m_persistent = true;                 // a placed pond stays across relogs
                s_prefabs[i] = go;
            }
            TerrainSmoothPlugin.Log.LogInfo("Water pieces made from the map tile's water (" + srcWater.name + ", box "
                        + baseX + " x " + baseZ + ").");
        }

        // The source water's layout, logged once when the pieces are first built.
        private static void LogLayout(Transform root, BoxCollider box)
        {
            try
            {
                var rows = new List<string>();
                rows.Add("Water tools - source water layout: " + root.name
                    + " localPos " + root.localPosition + " scale " + root.localScale
                    + " box center " + box.center + " size " + box.size
                    + " trigger " + box.isTrigger + " layer " + LayerMask.LayerToName(root.gameObject.layer));
                var wv = root.GetComponent<WaterVolume>();
                if (wv != null && wv.m_waterSurface != null)
                {
                    var s = wv.m_waterSurface.transform;
                    var mf = s.GetComponent<MeshFilter>();
                    string path = s.name;
                    for (var p = s.parent; p != null; p = p.parent) path = p.name + "/" + path;
                    rows.Add("  surface " + path
                        + " localPos " + s.localPosition + " world " + s.position
                        + " scale " + s.lossyScale + " child of volume " + s.IsChildOf(root)
                        + (mf != null && mf.sharedMesh != null ? " mesh bounds " + mf.sharedMesh.bounds : "")
                        + " | volume world " + root.position + " surfaceOffset " + wv.m_surfaceOffset);
                }
                foreach (var tr in root.GetComponentsInChildren<Transform>(true))
                {
                    if (tr == root) continue;
                    var mf = tr.GetComponent<MeshFilter>();
                    rows.Add("  child " + tr.name + " localPos " + tr.localPosition + " scale " + tr.localScale
                        + (mf != null && mf.sharedMesh != null ? " mesh bounds " + mf.sharedMesh.bounds.size : ""));
                }
                foreach (var row in rows) TerrainSmoothPlugin.Log.LogInfo(row);
            }
            catch (Exception e) { PrireTo.Quiet.Once("WaterTool: WaterPieces.LogLayout", e); }
        }

        // Places a piece of the given size at the given centre.
        internal static bool Place(int index, Vector3 centre)
        {
            // An index outside 0..2, or pieces not built yet, returns false.
            var prefab = Prefab(index);
            if (prefab == null) return false;
            var piece = UnityEngine.Object.Instantiate(prefab, centre, Quaternion.identity);
            return piece != null;
        }
    }
}
