/*
 * Builds a set of extra building pieces once per launch by cloning existing game prefabs, swapping
 * in generated meshes, colliders, snap points and recipes, and parking the clones under an
 * inactive holder object. Register drives it: it calls Build, which runs Materials, then
 * FindCategory, then MakePiece or MakeFinial for each geometry entry. Register then adds each
 * piece to the scene's prefab list and name table, and SyncHammer puts the pieces on or takes them
 * off the hammer's build table according to Enabled. The static piece list, the shared materials
 * and the built/failed flags persist across calls, so later Register calls reuse the pieces rather
 * than rebuilding them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using PrireTo;
using CalvaTec;
using HarmonyLib;
using Rendering = UnityEngine.Rendering;
using UnityEngine;

namespace BralaRen
{
    // Longhouse building pieces, cloned from vanilla pieces with new meshes and
    // registered on the ZNetScene and, when enabled, on the hammer.
    internal static class LonghousePieces
    {
        /// <summary>
        /// Private name table of the scene, keyed by the stable hash of a prefab name, read by
        /// reflection so the pieces can be found by name like the scene's own prefabs. If the field
        /// is absent this is null, and Register only updates m_prefabs.
        /// </summary>
        private static readonly FieldInfo s_named = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        /// <summary>
        /// Private method that refreshes the local player's buildable list; SyncHammer invokes it
        /// by reflection after the hammer table changes.
        /// </summary>
        private static readonly MethodInfo s_updateList = AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");
        internal const string Category = "Longhouse";

        private static GameObject s_holder;
        private static readonly List<GameObject> s_pieces = new List<GameObject>();
        /// <summary>
        /// s_built and s_failed make Build a one-shot: once either is set, later calls reuse the
        /// pieces or do nothing. s_loggedHammer makes SyncHammer log at least once even when
        /// nothing changed.
        /// </summary>
        private static bool s_built, s_failed, s_loggedHammer;
        /// <summary>
        /// Describes which menu tab FindCategory chose; it is only used in log lines.
        /// </summary>
        private static string s_categoryNote = "not set yet";
        /// <summary>
        /// Set by Materials. Slot 0 uses the red pair and any other slot uses the dark pair (see
        /// Mat).
        /// </summary>
        private static Material s_red, s_redWorn, s_dark, s_darkWorn;

        /// <summary>
        /// False while no balance settings are loaded, so the pieces stay off the hammer until a
        /// config turns them on.
        /// </summary>
        internal static bool Enabled =>
            Balance.Current != null && Balance.Current.LonghousePieces;

        /// <summary>
        /// May run for each scene. Build does work only the first time, and the name check below
        /// keeps an existing prefab of another mod from being replaced.
        /// </summary>
        internal static void Register(ZNetScene scene)
        {
            if (scene == null) return;
            Build(scene);
            var named = s_named != null
                ? s_named.GetValue(scene) as Dictionary<int, GameObject> : null;
            foreach (var go in s_pieces)
            {
                if (go == null) continue;
                // Same hash the scene uses for its name table, so a lookup by the piece's name
                // finds this object.
                int hash = StringExtensionMethods.GetStableHashCode(go.name);
                if (named != null)
                {
                    // A different object under the same name wins. This piece is then put in
                    // neither the name table nor the prefab list, so it cannot be spawned by name
                    // in this scene.
                    if (named.TryGetValue(hash, out var other) && other != null && other != go)
                    {
                        QualityOfLifePlugin.Log.LogWarning("Longhouse pieces: another mod already has a prefab called " +
                                       go.name + " - left alone.");
                        continue;
                    }
                    named[hash] = go;
                }
                // The Contains check keeps repeated Register calls on the same scene from adding
                // duplicates.
                if (!scene.m_prefabs.Contains(go)) scene.m_prefabs.Add(go);
            }
            // Returns without effect while ObjectDB is not loaded.
            SyncHammer();
        }

        // On the hammer exactly when Enabled; when that changes, the local
        // player's piece list is rebuilt on the spot.
        internal static void SyncHammer()
        {
            // Nothing to do before the item database exists, or when Build produced no pieces.
            if (ObjectDB.instance == null || s_pieces.Count == 0) return;
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer");
            var idrop = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
            // The hammer's shared item data holds the piece table that the build menu reads from.
            var table = idrop != null && idrop.m_itemData != null && idrop.m_itemData.m_shared != null
                ? idrop.m_itemData.m_shared.m_buildPieces : null;
            if (table == null) return;
            bool on = Enabled, changed = false;
            foreach (var go in s_pieces)
            {
                if (go == null) continue;
                // Only pieces whose membership differs are added or removed, so repeated calls
                // with the same setting leave the table alone and changed stays false.
                if (on && !table.m_pieces.Contains(go)) { table.m_pieces.Add(go); changed = true; }
                else if (!on && table.m_pieces.Contains(go)) { table.m_pieces.Remove(go); changed = true; }
            }
            // Logs on the first call and on each change, not on every repeat.
            if (changed || !s_loggedHammer)
            {
                s_loggedHammer = true;
                QualityOfLifePlugin.Log.LogInfo("Longhouse pieces: " + s_pieces.Count + " pieces " +
                    (on ? "ON the hammer (" + s_categoryNote + ")"
                        : "registered, NOT on the hammer ([qol] longhouse_pieces is false or missing)") + ".");
            }
            // Refreshes only when the table changed and a local player exists. An exception is
            // logged once through Quiet and otherwise swallowed.
            if (changed && Player.m_localPlayer != null && s_updateList != null)
            {
                try { s_updateList.Invoke(Player.m_localPlayer, null); }
                catch (Exception e) { Quiet.Once("LonghousePieces: UpdateAvailablePiecesList", e); }
            }
        }

        /// <summary>
        /// Creates every piece from LhGeoBuild.All() on the first call. If one entry fails, it is
        /// recorded in skipped and the rest continue. A failure outside the per-entry try marks the
        /// whole build failed and destroys what was made, so the list ends up holding the
        /// successful pieces or nothing this launch.
        /// </summary>
        private static void Build(ZNetScene scene)
        {
            if (s_built || s_failed) return;
            var sw = Stopwatch.StartNew();
            var skipped = new List<string>();
            try
            {
                if (s_holder == null)
                {
                    // Inactive parent for all clones: Instantiate under it yields inactive copies,
                    // and DontDestroyOnLoad keeps them across scene changes so the static list
                    // stays valid.
                    s_holder = new GameObject("ZalneNex_LonghousePieces");
                    s_holder.SetActive(false);           // templates must never run their own logic
                    UnityEngine.Object.DontDestroyOnLoad(s_holder);
                }
                // MakePiece needs these materials through Mat, so without them no piece is
                // attempted, and s_failed stops later retries.
                if (!Materials(scene))
                {
                    QualityOfLifePlugin.Log.LogWarning("Longhouse pieces: vanilla darkwood_decowall materials not found - no longhouse pieces.");
                    s_failed = true;
                    return;
                }
                var category = FindCategory();
                foreach (var g in LhGeoBuild.All())
                {
                    try
                    {
                        var template = scene.GetPrefab(g.Template);
                        if (template == null) { skipped.Add(g.Name + " (template " + g.Template + " missing)"); continue; }
                        // An entry with no Look has no generated mesh and is built as the dragon
                        // head finial.
                        var go = g.Look == null
                            ? MakeFinial(scene, template, g, category)
                            : MakePiece(scene, template, g, category);
                        // MakeFinial returns null when the ship parts are missing; that entry is
                        // then only listed as skipped.
                        if (go != null) s_pieces.Add(go); else skipped.Add(g.Name);
                    }
                    catch (Exception e) { skipped.Add(g.Name + " (" + e.Message + ")"); Quiet.Once("LonghousePieces: " + g.Name, e); }
                }
                s_built = true;
                QualityOfLifePlugin.Log.LogInfo("Longhouse pieces: built " + s_pieces.Count + " pieces in " + sw.ElapsedMilliseconds +
                    " ms; menu tab: " + s_categoryNote + "; costs " + CostText() +
                    (skipped.Count > 0 ? "; SKIPPED " + string.Join(", ", skipped.ToArray()) : "") + ".");
            }
            catch (Exception e)
            {
                s_failed = true;
                QualityOfLifePlugin.Log.LogWarning("Longhouse pieces could not be built (none this launch): " + e);
                // Clears partial results so Register and SyncHammer see an empty list.
                foreach (var go in s_pieces) if (go != null) UnityEngine.Object.Destroy(go);
                s_pieces.Clear();
            }
        }

        // The pieces use the vanilla dark-wood wall's materials plus red-tinted
        // copies of them, so no new surface assets.
        private static bool Materials(ZNetScene scene)
        {
            // Cached after the first success; s_dark being set means all four materials exist.
            if (s_dark != null) return true;
            var wall = scene.GetPrefab("darkwood_decowall");
            var wnt = wall != null ? wall.GetComponent<WearNTear>() : null;
            if (wnt == null || wnt.m_new == null || wnt.m_worn == null) return false;
            var mrNew = wnt.m_new.GetComponentInChildren<MeshRenderer>(true);
            var mrWorn = wnt.m_worn.GetComponentInChildren<MeshRenderer>(true);
            if (mrNew == null || mrWorn == null || mrNew.sharedMaterial == null || mrWorn.sharedMaterial == null)
                return false;
            s_dark = mrNew.sharedMaterial;
            s_darkWorn = mrWorn.sharedMaterial;
            // Components above 1 raise red relative to the source. For the worn copy, a source
            // colour of (0.5, 0.5, 0.5, 1) times this gives (0.8, 0.24, 0.17, 1). The new copy
            // takes the colour as is.
            var red = new Color(1.6f, 0.48f, 0.34f, 1f);
            s_red = new Material(s_dark) { name = "zalnenex_longhouse_red", color = red };
            s_redWorn = new Material(s_darkWorn) { name = "zalnenex_longhouse_red_worn", color = s_darkWorn.color * red };
            return true;
        }

        /// <summary>
        /// Slot 0 is the red surface and every other slot the dark one; worn picks the worn
        /// variant.
        /// </summary>
        private static Material Mat(int slot, bool worn) =>
            slot == 0 ? (worn ? s_redWorn : s_red) : (worn ? s_darkWorn : s_dark);

        /// <summary>
        /// Builds the cost summary for the build log as "piece = item amount, ..." entries joined
        /// by "; ", skipping objects without a Piece.
        /// </summary>
        private static string CostText()
        {
            var parts = new List<string>();
            foreach (var go in s_pieces)
            {
                var p = go != null ? go.GetComponent<Piece>() : null;
                if (p == null) continue;
                var reqs = new List<string>();
                foreach (var r in p.m_resources)
                    if (r != null && r.m_resItem != null)
                        reqs.Add(r.m_resItem.gameObject.name + " " + r.m_amount.ToString(CultureInfo.InvariantCulture));
                parts.Add(go.name + " = " + string.Join(", ", reqs.ToArray()));
            }
            return string.Join("; ", parts.ToArray());
        }

        // The hammer tab for these pieces: their own through Jotunn's PieceManager
        // when it is there. Headless servers and everything else get the Building tab.
        private static Piece.PieceCategory FindCategory()
        {
            // A Null graphics device means no rendering, so there is no menu to hold a tab.
            if (UnityEngine.SystemInfo.graphicsDeviceType == Rendering.GraphicsDeviceType.Null)
            {
                s_categoryNote = "server: no menu";
                return Piece.PieceCategory.Building;
            }
            try
            {
                // Looked up by assembly-qualified name so the plugin runs with or without Jotunn.
                // A missing type, property or method falls through to the Building tab.
                var pm = Type.GetType("Jotunn.Managers.PieceManager, Jotunn");
                var instance = pm != null ? pm.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static) : null;
                var add = pm != null ? pm.GetMethod("AddPieceCategory", new[] { typeof(string) }) : null;
                var mgr = instance != null ? instance.GetValue(null, null) : null;
                if (mgr != null && add != null)
                {
                    // The returned enum value can lie outside the game's own categories, which is
                    // why it is logged as a number.
                    var cat = (Piece.PieceCategory)add.Invoke(mgr, new object[] { Category });
                    s_categoryNote = "\"Longhouse\" tab (Jotunn id " + ((int)cat).ToString(CultureInfo.InvariantCulture) + ")";
                    return cat;
                }
                s_categoryNote = "Building tab (Jotunn not found)";
            }
            catch (Exception e) { s_categoryNote = "Building tab (Jotunn category failed: " + (e.InnerException != null ? e.InnerException.Message : e.Message) + ")"; }
            return Piece.PieceCategory.Building;
        }

        /// <summary>
        /// Instantiates under the inactive holder, so the copy stays inactive. A template lacking
        /// Piece or WearNTear is destroyed at once, and the exception lands in Build's per-entry
        /// catch.
        /// </summary>
        private static GameObject Clone(GameObject template, string name, out Piece piece, out WearNTear wnt)
        {
            var go = UnityEngine.Object.Instantiate(template, s_holder.transform);
            go.name = name;
            piece = go.GetComponent<Piece>();
            wnt = go.GetComponent<WearNTear>();
            if (piece == null || wnt == null)
            {
                UnityEngine.Object.DestroyImmediate(go);
                throw new Exception(template.name + " has no Piece / WearNTear");
            }
            return go;
        }

        // Removes the template's snow overlay renderers.
        private static void DropSnow(GameObject go, WearNTear wnt)
        {
            var snowMr = wnt.m_snow;
            foreach (var mr in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                var m = mr.sharedMaterial;
                // A renderer counts as snow if it is the WearNTear snow renderer, or if its shader
                // name contains "Snow" in any letter case.
                bool snow = mr == snowMr ||
                    (m != null && m.shader != null && m.shader.name.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) >= 0);
                if (!snow) continue;
                // Cleared first so WearNTear keeps no reference to the destroyed renderer.
                if (mr == snowMr) wnt.m_snow = null;
                UnityEngine.Object.DestroyImmediate(mr.gameObject);
            }
        }

        // One box collider per box, on the layer and tag of the template's own colliders.
        private static void SetColliders(GameObject go, List<LhBox> boxes)
        {
            var tr = go.transform;
            int layer = LayerMask.NameToLayer("piece");
            string tag = null;
            // Layer and tag come from the first collider on a child; colliders on the root itself
            // are removed but do not set them. With no child collider, the "piece" layer is used
            // and no tag is set.
            foreach (var c in go.GetComponentsInChildren<Collider>(true))
            {
                if (tag == null && c.gameObject != go) { layer = c.gameObject.layer; tag = c.gameObject.tag; }
                var gco = c.gameObject;
                UnityEngine.Object.DestroyImmediate(c);
                // A child left with only its Transform and no children existed just for the
                // collider, so it is removed too.
                if (gco != go && gco.GetComponents<Component>().Length == 1 && gco.transform.childCount == 0)
                    UnityEngine.Object.DestroyImmediate(gco);
            }
            for (int i = 0; i < boxes.Count; i++)
            {
                var box = new GameObject(i == 0 ? "collider" : "collider (" + i.ToString(CultureInfo.InvariantCulture) + ")");
                box.transform.SetParent(tr, false);
                box.layer = layer;
                if (!string.IsNullOrEmpty(tag)) box.tag = tag;
                box.transform.localPosition = boxes[i].Center;
                // Each box may be tilted about local Z by AngleZ degrees.
                box.transform.localRotation = Quaternion.AngleAxis(boxes[i].AngleZ, Vector3.forward);
                var col = box.AddComponent<BoxCollider>();
                col.size = boxes[i].Size;
            }
        }

        /// <summary>
        /// Replaces the direct children tagged snappoint with one inactive child per given
        /// position, numbered from 1.
        /// </summary>
        private static void SetSnaps(GameObject go, Vector3[] snaps)
        {
            var tr = go.transform;
            var old = new List<GameObject>();
            // Collected first because destroying children while walking the transform would change
            // the list being iterated.
            foreach (Transform child in tr) if (child.CompareTag("snappoint")) old.Add(child.gameObject);
            foreach (var o in old) UnityEngine.Object.DestroyImmediate(o);
            for (int i = 0; i < snaps.Length; i++)
            {
                var sp = new GameObject("$hud_snappoint_" + (i + 1).ToString(CultureInfo.InvariantCulture));
                sp.transform.SetParent(tr, false);
                sp.transform.localPosition = snaps[i];
                sp.layer = go.layer;
                sp.tag = "snappoint";
                sp.SetActive(false);
            }
        }

        /// <summary>
        /// Copies the entry's text, icon, recipe and structural values onto the clone.
        /// </summary>
        private static void SetPieceData(ZNetScene scene, GameObject go, Piece piece, WearNTear wnt, LhGeo g, Piece.PieceCategory cat)
        {
            piece.m_name = g.Label;
            piece.m_description = g.Description;
            piece.m_category = cat;
            var icon = LonghouseIcons.Get(g.Name);
            if (icon != null) piece.m_icon = icon;
            var reqs = new List<Piece.Requirement>();
            // Recipe is comma-separated "prefab:amount" pairs. For example, "A:4,B:2" gives two
            // requirements of 4 and 2, both recovered on deconstruction. An unknown prefab or an
            // unparsable amount throws, which skips the whole piece.
            foreach (var part in g.Recipe.Split(','))
            {
                var kv = part.Split(':');
                var item = scene.GetPrefab(kv[0].Trim());
                var drop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (drop == null) throw new Exception("recipe item " + kv[0] + " not found");
                reqs.Add(new Piece.Requirement
                {
                    m_resItem = drop,
                    m_amount = int.Parse(kv[1].Trim(), CultureInfo.InvariantCulture),
                    m_recover = true
                });
            }
            piece.m_resources = reqs.ToArray();
            wnt.m_health = g.Health;
            wnt.m_supports = g.Supports;
            // Material type is set to Wood whatever the template used.
            wnt.m_materialType = WearNTear.MaterialType.Wood;
            wnt.m_comOffset = g.Com;
        }

        /// <summary>
        /// Swaps the generated mesh into the new, worn and broken looks. It then replaces colliders
        /// and snow (only when the entry has boxes), snap points and destruction fragments, and
        /// sets the piece data last.
        /// </summary>
        private static GameObject MakePiece(ZNetScene scene, GameObject template, LhGeo g, Piece.PieceCategory cat)
        {
            Piece piece; WearNTear wnt;
            var go = Clone(template, g.Name, out piece, out wnt);
            var tr = go.transform;
            var mesh = g.Look.ToMesh(g.Name);
            var slots = g.Look.Slots();
            int applied = 0;
            foreach (var look in new[] { wnt.m_new, wnt.m_worn, wnt.m_broken })
            {
                if (look == null) continue;
                // Worn and broken looks both use the worn material variants.
                bool wornish = look != wnt.m_new;
                // One material per submesh slot, in the order Slots returns them.
                var mats = new Material[slots.Count];
                for (int i = 0; i < slots.Count; i++) mats[i] = Mat(slots[i], wornish);
                foreach (var mf in look.GetComponentsInChildren<MeshFilter>(true))
                {
                    mf.sharedMesh = mesh;
                    // Sit the model at the piece's own root.
                    mf.transform.SetPositionAndRotation(tr.position, tr.rotation);
                    mf.transform.localScale = Vector3.one;
                    var mr = mf.GetComponent<MeshRenderer>();
                    if (mr != null) mr.sharedMaterials = mats;
                    // Counts only filters under m_new, so a template whose new look has no mesh
                    // filter is rejected below.
                    if (look == wnt.m_new) applied++;
                }
                // LOD bounds are recomputed to follow the replaced mesh rather than the
                // template's.
                foreach (var lg in look.GetComponentsInChildren<LODGroup>(true)) lg.RecalculateBounds();
            }
            if (applied == 0) { UnityEngine.Object.DestroyImmediate(go); throw new Exception(template.name + " has no look object (WearNTear.m_new) to show the new mesh"); }
            // Without boxes, the template's colliders and snow renderers are kept.
            if (g.Boxes != null) DropSnow(go, wnt);
            if (g.Boxes != null) SetColliders(go, g.Boxes);
            SetSnaps(go, g.Snaps);
            // Destruction fragments: the mesh's chunks are split into at most 16
            // groups, one fragment mesh each, in the worn materials.
            var root = wnt.m_fragmentRoots != null && wnt.m_fragmentRoots.Length > 0 ? wnt.m_fragmentRoots[0] : null;
            if (root == null)
            {
                root = new GameObject("Destruction");
                root.transform.SetParent(tr, false);
                root.SetActive(false);
                wnt.m_fragmentRoots = new[] { root };
            }
            var old = new List<GameObject>();
            foreach (Transform child in root.transform) old.Add(child.gameObject);
            foreach (var o in old) UnityEngine.Object.DestroyImmediate(o);
            root.transform.SetPositionAndRotation(tr.position, tr.rotation);
            root.transform.localScale = Vector3.one;
            var chunks = g.Look.Chunks();
            // Chunks per fragment, rounded up so there are at most 16 groups. With 40 chunks, per
            // is 3, so groups start at 0, 3, ..., 39, giving 14 fragments.
            int per = Mathf.Max(1, Mathf.CeilToInt(chunks.Count / 16f));
            for (int start = 0; start < chunks.Count; start += per)
            {
                var part = new LhMesh();
                // Triangle i belongs to chunk Chunk[i], and its group is found from that chunk's
                // index in chunks. Its three corners are copied as new, unshared vertices.
                for (int i = 0; i < g.Look.Chunk.Count; i++)
                {
                    int c = chunks.IndexOf(g.Look.Chunk[i]);
                    if (c < start || c >= start + per) continue;
                    int a = g.Look.T[i * 3], b = g.Look.T[i * 3 + 1], d = g.Look.T[i * 3 + 2];
                    int v = part.V.Count;
                    part.V.Add(g.Look.V[a]); part.V.Add(g.Look.V[b]); part.V.Add(g.Look.V[d]);
                    part.U.Add(g.Look.U[a]); part.U.Add(g.Look.U[b]); part.U.Add(g.Look.U[d]);
                    part.T.Add(v); part.T.Add(v + 1); part.T.Add(v + 2);
                    // Each fragment is a single chunk, while the slot still picks each triangle's
                    // material.
                    part.Chunk.Add(0);
                    part.Slot.Add(g.Look.Slot[i]);
                }
                if (part.Triangles == 0) continue;
                var frag = new GameObject("fragment" + (start / per).ToString(CultureInfo.InvariantCulture));
                frag.transform.SetParent(root.transform, false);
                frag.AddComponent<MeshFilter>().sharedMesh = part.ToMesh(g.Name + "_frag" + (start / per).ToString(CultureInfo.InvariantCulture));
                var fslots = part.Slots();
                var fmats = new Material[fslots.Count];
                // Fragments always use the worn materials.
                for (int i = 0; i < fslots.Count; i++) fmats[i] = Mat(fslots[i], true);
                frag.AddComponent<MeshRenderer>().sharedMaterials = fmats;
            }
            SetPieceData(scene, go, piece, wnt, g, cat);
            return go;
        }

        // The dragon head finial reuses the VikingShip's unused dragon head mesh and
        // its hull materials, scaled to 1.5 m tall and stood on the piece's ground.
        private static GameObject MakeFinial(ZNetScene scene, GameObject template, LhGeo g, Piece.PieceCategory cat)
        {
            var ship = scene.GetPrefab("VikingShip");
            var head = ship != null ? ship.transform.Find("ship/visual/unused/dragon_head") : null;
            var hull = ship != null ? ship.transform.Find("ship/visual/hull_new/hull") : null;
            var hullWorn = ship != null ? ship.transform.Find("ship/visual/hull_worn/hull") : null;
            var headMf = head != null ? head.GetComponent<MeshFilter>() : null;
            var hullMr = hull != null ? hull.GetComponent<MeshRenderer>() : null;
            var hullWornMr = hullWorn != null ? hullWorn.GetComponent<MeshRenderer>() : null;
            if (headMf == null || headMf.sharedMesh == null || hullMr == null || hullWornMr == null)
            {
                QualityOfLifePlugin.Log.LogWarning("Longhouse pieces: the VikingShip dragon head (ship/visual/unused/dragon_head) or its materials are gone - no dragon finial.");
                return null;
            }
            var srcMesh = headMf.sharedMesh;
            // The head's bounds in ship space.
            var m = ship.transform.worldToLocalMatrix * head.localToWorldMatrix;
            var b = srcMesh.bounds;
            var lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var hi = -lo;
            // Bits 0 to 2 of i choose the sign on x, y and z for the eight corners of the mesh
            // bounds. Each corner is transformed, and the results are merged into an axis-aligned
            // lo/hi box in ship space.
            for (int i = 0; i < 8; i++)
            {
                var p = m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                lo = Vector3.Min(lo, p);
                hi = Vector3.Max(hi, p);
            }
            // Scales the box height to 1.5 m, so a height of 0.75 gives s = 2. The 0.01 floor
            // avoids dividing by zero.
            float s = 1.5f / Mathf.Max(0.01f, hi.y - lo.y);
            // Pivot sits at the centre in x, on the bottom in y, and 0.13 in from the low z side.
            var pivot = new Vector3((lo.x + hi.x) * 0.5f, lo.y, lo.z + 0.13f);
            // Maps mesh space to ship space, moves the pivot to the origin, scales by s, then
            // shifts by (0, -0.1, 0.24), so the head's bottom ends 0.1 below the piece root.
            var finalMatrix = Matrix4x4.TRS(new Vector3(0f, -0.1f, 0.24f),
                    Quaternion.identity, Vector3.one * s) * Matrix4x4.Translate(-pivot) * m;

            Piece piece; WearNTear wnt;
            var go = Clone(template, g.Name, out piece, out wnt);
            var tr = go.transform;
            int applied = 0;
            foreach (var look in new[] { wnt.m_new, wnt.m_worn, wnt.m_broken })
            {
                if (look == null) continue;
                // The new look takes the new hull material; worn and broken take the worn one.
                var mat = look == wnt.m_new ? hullMr.sharedMaterial : hullWornMr.sharedMaterial;
                foreach (var mf in look.GetComponentsInChildren<MeshFilter>(true))
                {
                    mf.sharedMesh = srcMesh;
                    // Position and rotation come from the matrix's translation column and
                    // rotation, applied in the piece's space. Scale is divided by the parent's
                    // lossy scale so the world size matches s.
                    mf.transform.SetPositionAndRotation(tr.TransformPoint(finalMatrix.GetColumn(3)), tr.rotation * finalMatrix.rotation);
                    var l = finalMatrix.lossyScale;
                    var ps = mf.transform.parent != null ? mf.transform.parent.lossyScale : Vector3.one;
                    mf.transform.localScale = new Vector3(l.x / ps.x, l.y / ps.y, l.z / ps.z);
                    var mr = mf.GetComponent<MeshRenderer>();
                    if (mr != null) mr.sharedMaterials = new[] { mat };
                    if (look == wnt.m_new) applied++;
                }
                foreach (var lg in look.GetComponentsInChildren<LODGroup>(true)) lg.RecalculateBounds();
            }
            if (applied == 0)
            { UnityEngine.Object.DestroyImmediate(go); throw new Exception(template.name + " has no look object (WearNTear.m_new) to show the dragon head"); }
            // Always runs here, unlike MakePiece where it depends on boxes.
            DropSnow(go, wnt);

            // Two boxes over the placed head: one over its lower part and one
            // over its upper part.
            var bl = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var bh = -bl;
            // Same corner sweep as above, now through finalMatrix, giving the placed head's box in
            // piece space.
            for (int i = 0; i < 8; i++)
            {
                var p = finalMatrix.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                bl = Vector3.Min(bl, p);
                bh = Vector3.Max(bh, p);
            }
            float hh = bh.y - bl.y;
            var boxes = new List<LhBox>();
            // The lower box spans 0 to 60% of the height (centre at 30%), with a fixed depth of
            // 0.32 at z 0.24. The upper box spans 55% to 100% (centre at 77.5%), covering the
            // head's depth minus 0.2, centred 0.1 forward. Both are centred at x 0 and are at
            // least 0.2 wide.
            boxes.Add(new LhBox(new Vector3(0f, bl.y + hh * 0.3f, 0.24f),
                new Vector3(Mathf.Max(0.2f, bh.x - bl.x), hh * 0.6f, 0.32f), 0f));
            boxes.Add(new LhBox(new Vector3(0f, bl.y + hh * 0.775f, (bl.z + bh.z) * 0.5f + 0.1f),
                new Vector3(Mathf.Max(0.2f, bh.x - bl.x), hh * 0.45f, bh.z - bl.z - 0.2f), 0f));
            SetColliders(go, boxes);
            SetSnaps(go, g.Snaps);
            SetPieceData(scene, go, piece, wnt, g, cat);
            return go;
        }
    }
}
