/*
 * Builds a set of arch building pieces once per launch by cloning template prefabs from the scene
 * and reshaping each clone by its kind (beam, wall/tri/sill or pole) from generator data. Register
 * runs the build, enters the clones into ZNetScene's prefab list and name-hash table, and then
 * calls SyncHammer. SyncHammer adds the pieces to the Hammer's build table or removes them from it
 * according to the config switch, and the Harmony postfixes on ObjectDB.Awake and Player.OnSpawned
 * call it again. All state is static: the built list, an inactive holder that parents every clone,
 * flags that let the build run at most once, and a cache of stretched pole materials.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using PrireTo;
using HarmonyLib;
using UnityEngine;
using static CalvaTec.QualityOfLifePlugin;

namespace VelreVan
{
    // Arch construction pieces, made at load time from vanilla template pieces.
    static class ArchPieces
    {
        // Name of the hammer tab created through Jotunn's PieceManager.
        // Without Jotunn the pieces stay on the Building tab.
        internal const string Category = "Arch";

        /// <summary>
        /// Reflection handles for a private dictionary and a private method; when a lookup fails
        /// the handle is null, so Register skips the hash table and SyncHammer skips the menu
        /// refresh.
        /// </summary>
        private static readonly FieldInfo s_named = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        private static readonly MethodInfo s_updateList = AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");

        /// <summary>
        /// Every clone that was built, in build order; Build fills it once, and Register,
        /// SyncHammer and CostText read it.
        /// </summary>
        private static readonly List<GameObject> s_pieces = new List<GameObject>();

        /// <summary>
        /// An inactive parent kept across scene loads; clones under it stay inactive as prefab
        /// templates instead of acting as live objects.
        /// </summary>
        private static GameObject s_holder;

        /// <summary>
        /// s_built and s_failed together let Build run at most once; after a failure there is no
        /// retry this launch.
        /// </summary>
        private static bool s_built;
        private static bool s_failed;

        /// <summary>
        /// Makes sure the first SyncHammer call logs the status even when it changed nothing.
        /// </summary>
        private static bool s_loggedHammer;
        /// <summary>
        /// Describes which menu tab the pieces use; FindCategory sets it, and the log lines include
        /// it.
        /// </summary>
        private static string s_categoryNote = "not set yet";

        internal static bool Enabled
        {
            get
            {
                // A missing Balance.Current counts as off.
                return Balance.Current != null && Balance.Current.ArchPieces;
            }
        }

        internal static void Register(ZNetScene scene)
        {
            if (scene == null) return;

            // On later calls Build returns at once, so repeated Register calls only re-enter the
            // existing list.
            Build(scene);

            // When the field is missing or is not this dictionary type, named is null and only
            // m_prefabs is updated.
            var named = s_named != null ? s_named.GetValue(scene) as Dictionary<int, GameObject> : null;
            foreach (var piece in s_pieces)
            {
                if (piece == null) continue;

                int hash = piece.name.GetStableHashCode();
                if (named != null)
                {
                    // ZNetScene looks prefabs up by the hash of their name.
                    if (named.TryGetValue(hash, out GameObject existing) && existing != null && existing != piece)
                    {
                        // Another mod's prefab already uses this name; leave it alone.
                        Log.LogWarning("Arch pieces: another mod already has a prefab called " + piece.name + " - left alone.");
                        // A piece whose name is taken is also kept out of m_prefabs.
                        continue;
                    }
                    // On later Register calls this overwrites the entry with the same piece.
                    named[hash] = piece;
                }

                // The Contains check keeps the list free of duplicates when Register runs again
                // for a new ZNetScene.
                if (!scene.m_prefabs.Contains(piece))
                {
                    scene.m_prefabs.Add(piece);
                }
            }
            // Syncs here as well, because the ObjectDB postfix may have run while the list was
            // still empty.
            SyncHammer();
        }

        // Present in the Hammer's piece list if and only if the 'arch_pieces' config is on.
        internal static void SyncHammer()
        {
            // Does nothing before ObjectDB exists or before Build has produced pieces; a later
            // call from Register or from a spawn does the work.
            if (ObjectDB.instance == null || s_pieces.Count == 0) return;

            var hammer = ObjectDB.instance.GetItemPrefab("Hammer");
            var item = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
            // A null anywhere along this chain means there is no table to edit.
            var table = item != null && item.m_itemData != null && item.m_itemData.m_shared != null ? item.m_itemData.m_shared.m_buildPieces : null;
            if (table == null) return;

            bool want = Enabled;
            bool changed = false;
            foreach (var piece in s_pieces)
            {
                if (piece == null) continue;
                // The per-piece membership check makes the sync idempotent, so a second call with
                // the same setting changes nothing.
                bool on = table.m_pieces.Contains(piece);
                if (want && !on) { table.m_pieces.Add(piece); changed = true; }
                else if (!want && on) { table.m_pieces.Remove(piece); changed = true; }
            }

            // Logs on the first call and after each change, not on every spawn.
            if (changed || !s_loggedHammer)
            {
                s_loggedHammer = true;
                Log.LogInfo("Arch pieces: " + s_pieces.Count + " pieces "
                    + (want ? "ON the hammer (" + s_categoryNote + ")" : "registered, NOT on the hammer ([qol] arch_pieces is false or missing)") + ".");
            }

            // Refresh the local player's build menu only when the piece table changed.
            if (changed && Player.m_localPlayer != null && s_updateList != null)
            {
                // A failed refresh goes to Quiet.Once instead of propagating, so the caller
                // carries on.
                try { s_updateList.Invoke(Player.m_localPlayer, null); }
                catch (Exception e) { Quiet.Once("ArchPieces: UpdateAvailablePiecesList", e); }
            }
        }

        private static void Build(ZNetScene scene)
        {
            if (s_built || s_failed) return;

            // Times the whole build for the summary log.
            var sw = Stopwatch.StartNew();
            // Collects each definition that produced no piece, with its reason, for the summary
            // log.
            var skipped = new List<string>();
            try
            {
                if (s_holder == null)
                {
                    s_holder = new GameObject("ZalneNex_ArchPieces");
                    s_holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(s_holder);
                }

                // The category is resolved once and shared by every piece.
                var category = FindCategory();
                foreach (var g in ArchGeoBuild.All())
                {
                    try
                    {
                        var template = scene.GetPrefab(g.Template);
                        // A missing template skips only this definition.
                        if (template == null) { skipped.Add(g.Name + " (template " + g.Template + " missing)"); continue; }

                        // The Kind string picks the builder: "beam" goes to MakeBeam; "wall",
                        // "tri" and "sill" go to MakeWall; any other value goes to MakePole.
                        var go = g.Kind == "beam" ? MakeBeam(scene, template, g, category)
                            : g.Kind == "wall" || g.Kind == "tri" || g.Kind == "sill" ? MakeWall(scene, template, g, category)
                            : MakePole(scene, template, g, category);
                        if (go != null) s_pieces.Add(go); else skipped.Add(g.Name);
                    }
                    catch (Exception e)
                    {
                        // This per-definition catch skips one bad definition while the rest still
                        // build.
                        skipped.Add(g.Name + " (" + e.Message + ")");
                        Quiet.Once("ArchPieces: " + g.Name, e);
                    }
                }

                // The build counts as done even if some or all definitions were skipped, so an
                // empty result is not retried.
                s_built = true;
                Log.LogInfo("Arch pieces: built " + s_pieces.Count + " pieces in " + sw.ElapsedMilliseconds + " ms"
                    + "; menu tab: " + s_categoryNote + "; costs " + CostText() + (skipped.Count > 0 ? "; SKIPPED " + string.Join(", ", skipped.ToArray()) : "") + ".");
            }
            catch (Exception e)
            {
                // The outer catch covers failures outside the per-definition catch; everything
                // built so far is destroyed so that no partial set is registered.
                s_failed = true;
                Log.LogWarning("Arch pieces could not be built (none this launch): " + e);
                foreach (var go in s_pieces) if (go != null) UnityEngine.Object.Destroy(go);
                s_pieces.Clear();
            }
        }

        /// <summary>
        /// Produces "name = Item n, Item n" for each piece, joined with "; ", for example "A =
        /// Stone 6, Wood 2; B = Stone 4".
        /// </summary>
        private static string CostText()
        {
            var parts = new List<string>();
            foreach (var go in s_pieces)
            {
                var p = go != null ? go.GetComponent<Piece>() : null;
                if (p == null) continue;
                var items = new List<string>();
                foreach (var r in p.m_resources)
                    if (r != null && r.m_resItem != null) items.Add(r.m_resItem.name + " " + r.m_amount.ToString(System.Globalization.CultureInfo.InvariantCulture));
                parts.Add(go.name + " = " + string.Join(", ", items.ToArray()));
            }
            return string.Join("; ", parts.ToArray());
        }

        // Jotunn's PieceManager puts the pieces on their own tab in the hammer.
        // If Jotunn is not installed, the pieces stay on the Building tab.
        private static Piece.PieceCategory FindCategory()
        {
            // A Null graphics device means a headless process with no build menu, so Jotunn is not
            // asked for a tab.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                s_categoryNote = "server: no menu";
                return Piece.PieceCategory.BuildingWorkbench;
            }
            try
            {
                // Jotunn is looked up by reflection so the mod has no hard dependency;
                // Type.GetType returns null when the assembly is not loaded.
                var type = Type.GetType("Jotunn.Managers.PieceManager, Jotunn");
                var instance = type != null ? type.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static) : null;
                var add = type != null ? type.GetMethod("AddPieceCategory", new[] { typeof(string) }) : null;
                var obj = instance != null ? instance.GetValue(null, null) : null;
                if (obj != null && add != null)
                {
                    // The value Jotunn returns is cast to PieceCategory and used for every piece.
                    var category = (Piece.PieceCategory)add.Invoke(obj, new object[] { Category });
                    s_categoryNote = "\"" + Category + "\" tab (Jotunn id " + ((int)category).ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
                    return category;
                }
                s_categoryNote = "Building tab (Jotunn not found)";
            }
            catch (Exception e)
            {
                // Exceptions thrown inside Invoke arrive wrapped, so the inner message is the
                // informative one when there is one.
                s_categoryNote = "Building tab (Jotunn category failed: " + (e.InnerException != null ? e.InnerException.Message : e.Message) + ")";
            }
            return Piece.PieceCategory.BuildingWorkbench;
        }

        // Clones live under the inactive holder, placed at its origin.
        private static GameObject Clone(GameObject template, string name, out Piece piece, out WearNTear wnt)
        {
            // Instantiated under the inactive holder, so the clone's scripts do not wake as if
            // they were live.
            var go = UnityEngine.Object.Instantiate(template, s_holder.transform);
            go.name = name;
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            piece = go.GetComponent<Piece>();
            wnt = go.GetComponent<WearNTear>();
            // Every builder needs both components; the half-made clone is destroyed before
            // throwing so it does not stay under the holder.
            if (piece == null || wnt == null) { UnityEngine.Object.DestroyImmediate(go); throw new Exception(template.name + " has no Piece / WearNTear"); }
            return go;
        }

        // Replaces the template's snap points with the generator's.
        private static void SetSnaps(GameObject go, ArchGeo g)
        {
            var root = go.transform;
            var old = new List<GameObject>();
            // Collects the children first and destroys them afterwards, because destroying during
            // the enumeration would change the set of children.
            foreach (Transform t in root)
                if (t.CompareTag("snappoint")) old.Add(t.gameObject);
            foreach (var t in old)
                UnityEngine.Object.DestroyImmediate(t);

            // Snaps and SnapNames are read at the same index, so SnapNames must be at least as
            // long as Snaps.
            for (int i = 0; i < g.Snaps.Length; i++)
            {
                var snap = new GameObject(g.SnapNames[i]);
                snap.transform.SetParent(root, false);
                snap.transform.localPosition = g.Snaps[i];
                snap.layer = go.layer;
                snap.tag = "snappoint";
                snap.SetActive(false);
            }
        }

        private static void SetPieceData(ZNetScene scene, Piece piece, ArchGeo g, Piece.PieceCategory cat)
        {
            piece.m_name = g.Label;
            piece.m_description = g.Description;
            piece.m_category = cat;
            var icon = ArchIcons.Get(g.Name);
            if (icon != null) piece.m_icon = icon;

            var reqs = new List<Piece.Requirement>();
            // The recipe format is "Item:count,Item:count"; for example "Stone:6, Wood:2" gives
            // the requirements Stone 6 and Wood 2, with spaces trimmed. An unknown item, a missing
            // ':' or a non-integer count throws, and that piece is skipped.
            foreach (var part in g.Recipe.Split(','))
            {
                var kv = part.Split(':');
                var item = scene.GetPrefab(kv[0].Trim());
                var drop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (drop == null) throw new Exception("recipe item " + kv[0] + " not found");
                var r = new Piece.Requirement();
                r.m_resItem = drop;
                r.m_amount = int.Parse(kv[1].Trim(), System.Globalization.CultureInfo.InvariantCulture);
                // Resources are returned when the piece is removed.
                r.m_recover = true;
                reqs.Add(r);
            }
            piece.m_resources = reqs.ToArray();
        }

        private static void RecalcLods(GameObject go)
        {
            // Bounds are recomputed after the meshes moved or stretched, including LOD groups on
            // inactive children.
            foreach (var lod in go.GetComponentsInChildren<LODGroup>(true)) lod.RecalculateBounds();
        }

        // Beam: the template's look moves under a stretched group and an unrotating group beneath it;
        // each box collider stays where it is and is mapped onto the beam as an unskewed box.
        private static GameObject MakeBeam(ZNetScene scene, GameObject template, ArchGeo g, Piece.PieceCategory cat)
        {
            Piece piece; WearNTear wnt;
            var go = Clone(template, g.Name, out piece, out wnt);
            var root = go.transform;
            var look = new List<Transform>();
            var cols = new List<BoxCollider>();
            // Sorts root's direct children: a child with colliders must carry only box colliders,
            // and children without colliders form the look that moves into the new groups. Snap
            // points are left out.
            foreach (Transform t in root)
            {
                if (t.CompareTag("snappoint")) continue;
                var colliders = t.GetComponents<Collider>();
                if (colliders.Length > 0)
                {
                    foreach (var c in colliders)
                    {
                        var box = c as BoxCollider;
                        if (box == null) throw new Exception(template.name + ": collider " + t.name + " is not a box");
                        cols.Add(box);
                    }
                }
                else
                {
                    look.Add(t);
                }
            }
            if (root.GetComponent<Collider>() != null) throw new Exception(template.name + " has a collider on its root");
            if (cols.Count == 0) throw new Exception(template.name + " has no box collider");

            // The look ends up first turned by UnrotateDeg, then scaled along X by StretchK, then
            // turned by StretchDeg about Z and moved to (Tx, Ty).
            var stretch = new GameObject("arch_stretch");
            stretch.layer = go.layer;
            stretch.transform.SetParent(root, false);
            stretch.transform.localPosition = new Vector3(g.Tx, g.Ty, 0f);
            stretch.transform.localRotation = Quaternion.Euler(0f, 0f, g.StretchDeg);
            stretch.transform.localScale = new Vector3(g.StretchK, 1f, 1f);

            var un = new GameObject("arch_unrotate");
            un.layer = go.layer;
            un.transform.SetParent(stretch.transform, false);
            un.transform.localRotation = Quaternion.Euler(0f, 0f, g.UnrotateDeg);
            // Passing worldPositionStays false keeps each child's local pose, now inside the
            // stretch chain.
            foreach (var t in look) t.SetParent(un.transform, false);

            // Colliders stay out of the scaled chain. Each box's centre and three edge vectors are
            // expressed in root space, and MapBox returns the new centre and rewrites the edges.
            foreach (var c in cols)
            {
                var co = c.transform;
                Vector3 center = root.InverseTransformPoint(co.TransformPoint(c.center));
                Vector3 ax = root.InverseTransformVector(co.TransformVector(new Vector3(c.size.x, 0f, 0f)));
                Vector3 ay = root.InverseTransformVector(co.TransformVector(new Vector3(0f, c.size.y, 0f)));
                Vector3 az = root.InverseTransformVector(co.TransformVector(new Vector3(0f, 0f, c.size.z)));
                Vector3 eval = ArchGeoBuild.MapBox(g, center, ref ax, ref ay, ref az);
                // Collider owners are direct children of root, so their local values are
                // root-space values.
                co.localPosition = eval;
                // The orientation comes from the mapped Z and Y edges, the size comes from the
                // lengths of all three edges, and scale and centre are reset so those lengths
                // apply directly.
                co.localRotation = Quaternion.LookRotation(az.normalized, ay.normalized);
                co.localScale = Vector3.one;
                c.center = Vector3.zero;
                c.size = new Vector3(ax.magnitude, ay.magnitude, az.magnitude);
            }

            SetSnaps(go, g);
            RecalcLods(go);
            SetPieceData(scene, piece, g, cat);
            return go;
        }

        // Wall/tri/sill: every mesh under m_new / m_worn / m_broken shows the generated look at
        // the piece's own transform. Colliders are convex prisms through the generator's hulls
        // plus its boxes, and the destruction fragments are cut from the look's chunks.
        private static GameObject MakeWall(ZNetScene scene, GameObject template, ArchGeo g, Piece.PieceCategory cat)
        {
            Piece piece; WearNTear wnt;
            var go = Clone(template, g.Name, out piece, out wnt);
            var root = go.transform;
            // One generated mesh is shared by every look renderer.
            var mesh = g.Look.ToMesh(g.Name, null);

            var looks = new[] { wnt.m_new, wnt.m_worn, wnt.m_broken };
            Material stone = null;
            int shown = 0;
            foreach (var look in looks)
            {
                if (look == null) continue;
                foreach (var mf in look.GetComponentsInChildren<MeshFilter>(true))
                {
                    var mr = mf.GetComponent<MeshRenderer>();
                    // Renderers without a material are left alone, and the others are reduced to
                    // their first material.
                    if (mr == null || mr.sharedMaterial == null) continue;
                    mf.sharedMesh = mesh;
                    // Each mesh sits at root's world pose, so the mesh coordinates are piece-local
                    // wherever the template nested the renderer.
                    mf.transform.SetPositionAndRotation(root.position, root.rotation);
                    mf.transform.localScale = Vector3.one;
                    mr.sharedMaterials = new[] { mr.sharedMaterial };
                    // Counts replacements under m_new; the first material found under worn or
                    // broken becomes the fragment material.
                    if (look == wnt.m_new) shown++; else if (stone == null) stone = mr.sharedMaterial;
                }
            }
            // At least one mesh in the new state is required, or the piece would be invisible.
            if (shown == 0)
            {
                UnityEngine.Object.DestroyImmediate(go);
                throw new Exception(template.name + " has no look object (WearNTear.m_new) to show the new mesh");
            }
            RecalcLods(go);

            // The template's snow does not fit the new look.
            if (wnt.m_snow != null)
            {
                UnityEngine.Object.DestroyImmediate(wnt.m_snow.gameObject);
                wnt.m_snow = null;
            }

            // The "piece" layer is the default when the template has no collider on a child
            // object.
            int layer = LayerMask.NameToLayer("piece");
            string tag = null;
            // Removes every collider, including one on root; an owner left with only its Transform
            // and no children is deleted too.
            foreach (var old in go.GetComponentsInChildren<Collider>(true))
            {
                if (tag == null && old.gameObject != go)
                {
                    // New colliders take the layer and tag of the template's first child collider.
                    layer = old.gameObject.layer;
                    tag = old.gameObject.tag;
                }
                var owner = old.gameObject;
                UnityEngine.Object.DestroyImmediate(old);
                if (owner != go && owner.GetComponents<Component>().Length == 1 && owner.transform.childCount == 0)
                    UnityEngine.Object.DestroyImmediate(owner);
            }

            // A null Hulls list counts as zero hulls; HullZ is read at the same index as Hulls.
            int hulls = g.Hulls != null ? g.Hulls.Count : 0;
            for (int i = 0; i < hulls; i++)
            {
                var col = new GameObject(i == 0 ? "collider" : "collider (" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");
                col.transform.SetParent(root, false);
                col.layer = layer;
                if (!string.IsNullOrEmpty(tag)) col.tag = tag;
                var m = new ArchMesh();
                // Each hull outline is extruded along Z from -HullZ[i] to +HullZ[i] into a prism
                // mesh, using a copy of the outline.
                ArchGeoBuild.Prism(m, new List<Vector2>(g.Hulls[i]), -g.HullZ[i], g.HullZ[i], Vector2.zero, Vector2.up, Vector2.right, 0f, 0f, 0);
                var mc = col.AddComponent<MeshCollider>();
                mc.sharedMesh = m.ToMesh(g.Name + "_collider" + i.ToString(System.Globalization.CultureInfo.InvariantCulture), null);
                // Marked convex so each hull acts as one convex volume.
                mc.convex = true;
            }
            for (int i = 0; i < g.Boxes.Count; i++)
            {
                // Box numbers continue after the hulls; with 2 hulls and 1 box the names are
                // "collider", "collider (1)" and "collider (2)".
                int k = hulls + i;
                var col = new GameObject(k == 0 ? "collider" : "collider (" + k.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");
                col.transform.SetParent(root, false);
                col.layer = layer;
                if (!string.IsNullOrEmpty(tag)) col.tag = tag;
                col.transform.localPosition = g.Boxes[i].Center;
                // Each box is turned about Z by AngleZ degrees.
                col.transform.localRotation = Quaternion.AngleAxis(g.Boxes[i].AngleZ, Vector3.forward);
                var box = col.AddComponent<BoxCollider>();
                box.size = g.Boxes[i].Size;
            }

            SetSnaps(go, g);

            // Destruction fragments: each one holds two chunks of the look.
            {
                // The fragment root is the first m_fragmentRoots entry if there is one, otherwise
                // a direct child whose name contains "destruction" in any case, otherwise a new
                // inactive "Destruction" child; only that one root is kept.
                var pieceRoots = wnt.m_fragmentRoots;
                GameObject frag = null;
                if (pieceRoots != null && pieceRoots.Length > 0)
                    frag = pieceRoots[0];
                if (frag == null)
                {
                    foreach (Transform t in root)
                        if (t.name.IndexOf("destruction", StringComparison.OrdinalIgnoreCase) >= 0) { frag = t.gameObject; break; }
                }
                if (frag == null)
                {
                    frag = new GameObject("Destruction");
                    frag.transform.SetParent(root, false);
                    frag.SetActive(false);
                }
                wnt.m_fragmentRoots = new[] { frag };
                {
                    var old = new List<GameObject>();
                    foreach (Transform t in frag.transform) old.Add(t.gameObject);
                    foreach (var t in old) UnityEngine.Object.DestroyImmediate(t);
                }
                // Aligned with root so the piece-local fragment meshes line up with the look.
                frag.transform.SetPositionAndRotation(root.position, root.rotation);
                frag.transform.localScale = Vector3.one;
                var chunks = g.Look.Chunks();
                // Pairs chunks in order; with 5 chunks, fragment0 holds chunks 0 and 1, fragment1
                // holds 2 and 3, and fragment2 holds 4 alone.
                for (int i = 0; i < chunks.Count; i += 2)
                {
                    var v = new List<int>();
                    v.Add(chunks[i]);
                    if (i + 1 < chunks.Count) v.Add(chunks[i + 1]);
                    var f = new GameObject("fragment" + (i / 2).ToString(System.Globalization.CultureInfo.InvariantCulture));
                    f.transform.SetParent(frag.transform, false);
                    f.AddComponent<MeshFilter>().sharedMesh = g.Look.ToMesh(g.Name + "_frag" + (i / 2).ToString(System.Globalization.CultureInfo.InvariantCulture), v);
                    f.AddComponent<MeshRenderer>().sharedMaterial = stone;
                }
            }

            SetPieceData(scene, piece, g, cat);
            return go;
        }

        // Pole: the template's meshes and colliders are stretched along the pole's axis,
        // and the snow moves up with the top.
        private static GameObject MakePole(ZNetScene scene, GameObject template, ArchGeo g, Piece.PieceCategory cat)
        {
            Piece piece; WearNTear wnt;
            var go = Clone(template, g.Name, out piece, out wnt);
            var root = go.transform;

            var snow = wnt.m_snow;
            int stretched = 0;
            foreach (Transform t in root)
            {
                if (t.CompareTag("snappoint")) continue;

                // && binds tighter than ||, so a child counts as snow if it is the WearNTear snow
                // object or its name contains "snow". It moves up by SnowUp and is not stretched.
                if (snow != null && t == snow.transform || t.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    t.localPosition += new Vector3(0f, g.SnowUp, 0f);
                    continue;
                }

                // Only children that carry a mesh or a collider are stretched.
                if (t.GetComponent<MeshFilter>() == null && t.GetComponent<Collider>() == null) continue;

                var rot = t.localRotation;
                // Finds the child's local axis that points most nearly along root Y. For example,
                // a child turned 90 degrees about X has its forward axis at (0, -1, 0), so ax
                // becomes 2.
                var axes = new[] { rot * Vector3.right, rot * Vector3.up, rot * Vector3.forward };
                int ax = 0;
                for (int i = 1; i < 3; i++) if (Mathf.Abs(axes[i].y) > Mathf.Abs(axes[ax].y)) ax = i;
                // An axis more than about 2.6 degrees off vertical rejects the template.
                if (Mathf.Abs(axes[ax].y) < 0.999f) throw new Exception(template.name + ": " + t.name + " is not aligned with the pole");

                var k = t.localScale;
                if (ax == 0) k.x *= g.StretchY;
                else if (ax == 1) k.y *= g.StretchY;
                else k.z *= g.StretchY;
                t.localScale = k;
                // Heights scale with the stretch, so a part at y = 1 with StretchY 2 moves to y =
                // 2 and parts keep their relative placement.
                t.localPosition = new Vector3(t.localPosition.x, t.localPosition.y * g.StretchY, t.localPosition.z);

                var mr = t.GetComponent<MeshRenderer>();
                if (mr != null && mr.sharedMaterial != null) mr.sharedMaterial = LongMaterial(mr.sharedMaterial, g.StretchY);
                stretched++;
            }
            // Needs at least two stretched children, a look and a collider.
            if (stretched < 2) throw new Exception(template.name + ": expected a look and a collider to stretch, found " + stretched);
            if (root.GetComponent<Collider>() != null) throw new Exception(template.name + " has a collider on its root");

            SetSnaps(go, g);
            RecalcLods(go);
            SetPieceData(scene, piece, g, cat);
            return go;
        }

        // One stretched copy per source material, its textures tiled by the stretch factor.
        private static readonly Dictionary<Material, Material> s_poleMats = new Dictionary<Material, Material>();

        private static Material LongMaterial(Material src, float f)
        {
            Material dst;
            if (s_poleMats.TryGetValue(src, out dst)) return dst;
            dst = new Material(src);
            dst.name = src.name + "_zalnenex_4m";
            // Only X tiling is multiplied; a scale of (1, 1) with f = 2 becomes (2, 1). Materials
            // that lack a property skip it.
            foreach (var n in new[] { "_MainTex", "_BumpMap" })
            {
                if (dst.HasProperty(n))
                {
                    var scale = dst.GetTextureScale(n);
                    dst.SetTextureScale(n, new Vector2(scale.x * f, scale.y));
                }
            }
            s_poleMats[src] = dst;
            return dst;
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    static class ObjectDB_Awake_ArchPieces
    {
        /// <summary>
        /// Runs late among ObjectDB.Awake postfixes; if nothing is built yet, SyncHammer returns at
        /// once.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            // Failures are logged through Quiet.Once so they do not break ObjectDB.Awake.
            try { ArchPieces.SyncHammer(); }
            catch (Exception e) { Quiet.Once("ArchPieces: ObjectDB.Awake", e); }
        }
    }

    // Re-syncs the hammer when the local player spawns.
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    static class Player_OnSpawned_ArchPieces
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player's spawn matters, since the build menu belongs to that player.
            if (__instance != Player.m_localPlayer) return;

            try { ArchPieces.SyncHammer(); }
            catch (Exception e) { Quiet.Once("ArchPieces: Player.OnSpawned", e); }
        }
    }
}
