/*
 * Generates octagonal roof pieces for every size, pitch and style combination in RoofTable by
 * cloning vanilla roof prefabs and swapping in generated meshes, materials, snow, a collider, snap
 * points, destruction fragments and scaled costs. Register is handed a ZNetScene; it builds the
 * pieces the first time, then adds each one to the scene's named-prefab dictionary and prefab
 * list. SyncHammer then adds the pieces to the hammer's build table or removes them, depending on
 * Enabled. Harmony postfixes on ObjectDB.Awake and Player.OnSpawned call SyncHammer again. All
 * state is static and shared: the inactive holder object, the piece list, the build flags and the
 * category note used in log lines. SyncHammer does nothing until Register has built at least one
 * piece.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using BepInEx;
using PrireTo;
using CalvaTec;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace DalriLix
{
    /// <summary>
    /// Octagonal roof pieces, built once when the world loads from vanilla roof templates and
    /// generated geometry, registered with the ZNetScene and put on the hammer while the option
    /// is on. With the option off the pieces are still registered, just not on the hammer.
    /// </summary>
    internal static class OctagonRoofs
    {
        /// <summary>The category the pieces are filed under: the Jotunn name the hammer tab button shows.</summary>
        internal const string Category = "Octagon";

        // zNetScene.m_namedPrefabs, a Dictionary<int, GameObject> keyed by name hash.
        private static readonly FieldInfo s_named =
            AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");

        // The player's private piece refresh, called when the hammer's table changed while a
        // local player is up.
        private static readonly MethodInfo s_updateList =
            AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");

        /// <summary>
        /// Inactive parent of every generated piece; it is created once and kept across scene
        /// loads.
        /// </summary>
        private static GameObject s_holder;
        /// <summary>
        /// Neither flag is cleared anywhere here, so Build runs its loop at most once per process.
        /// s_failed is set only when that single run produced no pieces at all.
        /// </summary>
        private static bool s_built, s_failed;
        private static readonly List<GameObject> s_pieces = new List<GameObject>();
        /// <summary>
        /// Human-readable note on where the pieces were filed, set by FindCategory and quoted in
        /// the log lines of Build and SyncHammer.
        /// </summary>
        private static string s_categoryNote = "not set yet";
        /// <summary>
        /// Makes SyncHammer log on its first call even when nothing changed; after that it logs
        /// only on real changes.
        /// </summary>
        private static bool s_loggedHammer;

        /// <summary>The registered pieces.</summary>
        internal static List<GameObject> AllPieces { get { return s_pieces; } }

        internal static bool Enabled
        {
            // False while no Balance settings are loaded, so the pieces stay off the hammer until
            // settings exist and the flag is set.
            get { return PrireTo.Balance.Current != null && PrireTo.Balance.Current.OctagonRoofs; }
        }

        /// <summary>Add the pieces to the zNetScene.</summary>
        internal static void Register(ZNetScene scene)
        {
            // Build uses the scene to find vanilla templates, so it cannot run without one.
            if (scene == null) return;
            // On later calls, such as a new scene on a new world load, this returns at once and
            // the same pieces are registered again.
            Build(scene);
            // If the private field cannot be found by reflection, named stays null and the pieces
            // go only into m_prefabs.
            var named = s_named != null ? s_named.GetValue(scene) as Dictionary<int, GameObject> : null;
            foreach (var piece in s_pieces)
            {
                if (piece == null) continue;
                // The key is the stable hash of the piece name, matching how m_namedPrefabs is
                // keyed.
                int hash = piece.name.GetStableHashCode();
                if (named != null)
                {
                    GameObject existing;
                    // A different prefab already under this hash wins. The piece is then skipped
                    // entirely, left out of both the dictionary and m_prefabs. Finding the same
                    // piece again is fine, so repeat registration just overwrites it with itself.
                    if (named.TryGetValue(hash, out existing) && existing != null && !ReferenceEquals(existing, piece))
                    {
                        QualityOfLifePlugin.Log.LogWarning("Octagon roofs: another mod already has a prefab called " + piece.name
                                       + " - left alone.");
                        continue;
                    }
                    named[hash] = piece;
                }
                // The Contains check keeps repeated Register calls from adding duplicates to the
                // list.
                if (!scene.m_prefabs.Contains(piece)) scene.m_prefabs.Add(piece);
            }
            // Runs after registration so the hammer reflects the current option as soon as pieces
            // exist.
            SyncHammer();
        }

        /// <summary>
        /// Make the hammer show the octagon roof pieces, or take them off when the option is off.
        /// Safe to call any number of times.
        /// </summary>
        internal static void SyncHammer()
        {
            // Before ObjectDB exists or before any piece is built there is nothing to sync. The
            // postfixes and Register call this again later.
            if (ObjectDB.instance == null || s_pieces.Count == 0) return;
            // The hammer is looked up by its prefab name; any missing link in the chain down to
            // m_buildPieces ends the call quietly.
            var prefab = ObjectDB.instance.GetItemPrefab("Hammer");
            var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            var table = item != null && item.m_itemData != null && item.m_itemData.m_shared != null
                        ? item.m_itemData.m_shared.m_buildPieces : null;
            if (table == null) return;
            // The option is read once, so one call either adds all pieces or removes all of them.
            bool show = Enabled;
            bool changed = false;
            foreach (var piece in s_pieces)
            {
                if (piece == null) continue;
                if (show)
                {
                    // Adding only when absent, and removing only when present, keeps repeat calls
                    // harmless. changed is true only when the table was really edited.
                    if (!table.m_pieces.Contains(piece)) { table.m_pieces.Add(piece); changed = true; }
                }
                else if (table.m_pieces.Contains(piece))
                {
                    table.m_pieces.Remove(piece);
                    changed = true;
                }
            }
            // Logs on the first call and on every real change, not on every no-op call.
            if (changed || !s_loggedHammer)
            {
                s_loggedHammer = true;
                QualityOfLifePlugin.Log.LogInfo("Octagon roofs: " + s_pieces.Count + " pieces " +
                            (show ? "ON the hammer (" + s_categoryNote + ")"
                                  : "registered, NOT on the hammer ([qol] octagon_roofs = false)") + ".");
            }
            // The player's list is what the build menu shows; refresh it straight away when the
            // table changed while a local player is up.
            if (changed && Player.m_localPlayer != null && s_updateList != null)
            {
                // The refresh is a private method called by reflection; Invoke wraps any exception
                // it throws, and that is passed to Quiet.Once.
                try { s_updateList.Invoke(Player.m_localPlayer, null); }
                catch (Exception ex) { Quiet.Once("OctagonRoofs: UpdateAvailablePiecesList", ex); }
            }
        }

        /// <summary>Build and register every piece, once per game session.</summary>
        private static void Build(ZNetScene scene)
        {
            // Any later call returns here, including after a run that built nothing.
            if (s_built || s_failed) return;
            var sw = Stopwatch.StartNew();
            if (s_holder == null)
            {
                s_holder = new GameObject("ZalneNex_OctagonRoofs");
                // The holder is inactive, so clones parented to it stay inactive in the hierarchy
                // and behave as dormant prefabs rather than live objects. DontDestroyOnLoad keeps
                // them alive across scene changes.
                s_holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(s_holder);
            }
            // The category is resolved once, before the loop, so every piece gets the same one.
            Piece.PieceCategory cat = FindCategory();
            int built = 0, failed = 0, triangles = 0;
            var failedNames = new List<string>();
            // Nested loops visit every size × pitch × style combination; each combination is one
            // set whose pieces RoofSet.Make returns.
            foreach (Size size in RoofTable.Sizes)
            foreach (float pitch in RoofTable.Pitches)
            {
                float pitchDeg = pitch;
                foreach (Style style in RoofTable.Styles)
                {
                    string set = RoofSet.BaseName(size, pitchDeg, style);
                    var made = new List<GameObject>();
                    // A set is all-or-nothing. Pieces are collected in made and only added to
                    // s_pieces once the whole set succeeded.
                    try
                    {
                        List<PieceGeo> pieces = RoofSet.Make(size, pitchDeg, style);
                        foreach (var g in pieces)
                        {
                            GameObject template = scene.GetPrefab(g.Template);
                            // Throwing here aborts only this set; the catch below logs it and the
                            // loop moves on to the next combination.
                            if (template == null) throw new Exception("vanilla template " + g.Template + " not found");
                            made.Add(MakePiece(template, g, cat));
                            triangles += g.Look.Triangles;
                        }
                        s_pieces.AddRange(made);
                        // built counts sets, not pieces; the piece count comes from s_pieces.
                        built++;
                    }
                    catch (Exception err)
                    {
                        failed++;
                        failedNames.Add(set);
                        QualityOfLifePlugin.Log.LogWarning("Octagon roofs: " + set + " could not be built (left out): " + err);
                        // Clones from a half-built set are destroyed so nothing partial stays
                        // under the holder.
                        foreach (var go in made) if (go != null) UnityEngine.Object.Destroy(go);
                    }
                }
            }
            s_built = true;
            // s_failed marks a run that produced no pieces at all.
            if (s_pieces.Count == 0) s_failed = true;
            QualityOfLifePlugin.Log.LogInfo("Octagon roofs: built " + s_pieces.Count + " pieces (" + built + " sets" +
                        (failed > 0 ? ", " + failed + " FAILED: " + string.Join(", ", failedNames.ToArray()) : "") +
                        ") in " + sw.ElapsedMilliseconds + " ms, " + triangles + " triangles; menu tab: " +
                        s_categoryNote + "; costs " + CostText() + ".");
        }

        /// <summary>The built costs as text: "name = item amount, ...; ...".</summary>
        private static string CostText()
        {
            // Example of the output: "RoofA = Wood 2, Straw 3; RoofB = Wood 1". Pieces with no
            // Piece component and null requirements are skipped.
            var lines = new List<string>();
            foreach (var piece in s_pieces)
            {
                var p = piece != null ? piece.GetComponent<Piece>() : null;
                if (p == null) continue;
                var parts = new List<string>();
                foreach (var r in p.m_resources)
                    if (r != null && r.m_resItem != null)
                        parts.Add(r.m_resItem.gameObject.name + " " + r.m_amount.ToString(CultureInfo.InvariantCulture));
                lines.Add(piece.name + " = " + string.Join(", ", parts.ToArray()));
            }
            return string.Join("; ", lines.ToArray());
        }

        // ---- category ------------------------------------------------------------------------

        private static Piece.PieceCategory FindCategory()
        {
            // A null graphics device means a headless server: no build menu exists, so Jotunn is
            // skipped and the vanilla Building category is used.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                s_categoryNote = "server: no menu"; return Piece.PieceCategory.BuildingWorkbench;
            }
            try
            {
                // Jotunn's PieceManager is looked up by name, so the Building category is used
                // when Jotunn is not installed.
                Type pm = Type.GetType("Jotunn.Managers.PieceManager, Jotunn");
                // Jotunn is reached only through reflection, so there is no compile-time
                // dependency. Each lookup yields null when the type or member is absent.
                var instance = pm != null ? pm.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static) : null;
                var add = pm != null ? pm.GetMethod("AddPieceCategory", new[] { typeof(string) }) : null;
                var pmObj = instance != null ? instance.GetValue(null, null) : null;
                if (pmObj != null && add != null)
                {
                    // AddPieceCategory is called with the "Octagon" name, and the boxed value it
                    // returns is cast straight to the game's category enum.
                    var cat = (Piece.PieceCategory)add.Invoke(pmObj, new object[] { Category });
                    s_categoryNote = "\"" + Category + "\" tab (Jotunn id " +
                                     ((int)cat).ToString(CultureInfo.InvariantCulture) + ")";
                    return cat;
                }
                s_categoryNote = "Building tab (Jotunn not found)";
            }
            catch (Exception ex) { s_categoryNote = "Building tab (Jotunn category failed: " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message) + ")"; }
            // Fallback for a missing Jotunn and for a failed reflective call. In the catch, the
            // inner exception's message is preferred because Invoke wraps errors.
            return Piece.PieceCategory.BuildingWorkbench;
        }

        // ---- materials -----------------------------------------------------------------------

        /// <summary>
        /// The wood or thatch material a state uses, matched by name; the thatch lookup falls back
        /// to the state's first material, the wood lookup to the thatch lookup.
        /// </summary>
        private static Material FindMaterial(GameObject root, GameObject state, bool wood, bool worn)
        {
            // Every material any renderer of this state uses, LOD levels included, in order of
            // first appearance.
            var mats = new List<Material>();
            // The true argument includes renderers on inactive children, such as LOD levels that
            // are switched off.
            foreach (var r in state.GetComponentsInChildren<Renderer>(true))
                foreach (var m in r.sharedMaterials)
                    if (m != null && !mats.Contains(m)) mats.Add(m);
            // first is null when the state has no materials; the thatch lookup can then return
            // null.
            Material first = mats.Count > 0 ? mats[0] : null;
            if (!wood)
            {
                // Thatch search order: a name containing "straw" (but not "alpha"), then
                // "roofshingles", then a "woodwall" name that is not a "lowlod" one, then the
                // first material. Names are lowercased, so matching ignores case.
                foreach (string k in new[] { "straw", "roofshingles" })
                    foreach (var m in mats)
                    {
                        string name = m.name.ToLowerInvariant();
                        if (name.Contains(k) && !(k == "straw" && name.Contains("alpha"))) return m;
                    }
                foreach (var m in mats)
                {
                    string name = m.name.ToLowerInvariant();
                    if (name.StartsWith("woodwall") && !name.Contains("lowlod")) return m;
                }
                return first;
            }
            // Wood needs an exact lowercased name. For example, a worn state asks for
            // "woodwall_worn", and a material named "WoodWall_Worn" matches.
            string want = (worn ? "woodwall_worn" : "woodwall");
            foreach (var m in mats)
                if (m.name.ToLowerInvariant() == want) return m;
            // then anywhere in the piece
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                foreach (var m in r.sharedMaterials)
                    if (m != null && m.name.ToLowerInvariant() == want) return m;
            foreach (var m in mats)
                if (m.name.ToLowerInvariant().Contains("roofshingles")) return m;
            // The last wood fallback runs the thatch search. It passes wood = false, so the
            // recursion stops after one level.
            return FindMaterial(root, state, false, worn);
        }

        // ---- the piece -----------------------------------------------------------------------

        private static bool ActiveUnder(Transform t, Transform stop)
        {
            // Walks from t up to, but not including, stop. Any self-inactive object on the way
            // makes the result false; stop's own active flag is not checked.
            for (Transform p = t; p != null && p != stop; p = p.parent)
                if (!p.gameObject.activeSelf) return false;
            return true;
        }

        /// <summary>
        /// Packs the main texture scale into xy and the offset into zw. A missing material or
        /// _MainTex gives the identity (1, 1, 0, 0). These are the values handed to ToMesh for each
        /// material slot.
        /// </summary>
        private static Vector4 TexST(Material m)
        {
            if (m == null || !m.HasProperty("_MainTex")) return new Vector4(1f, 1f, 0f, 0f);
            Vector2 s = m.mainTextureScale, o = m.mainTextureOffset;
            return new Vector4(s.x, s.y, o.x, o.y);
        }

        /// <summary>
        /// Turn a vanilla piece into one of the new ones: its state renderers, snow, collider, snap
        /// points, destruction fragments and costs come from the generated geometry; everything
        /// else is inherited from the template.
        /// </summary>
        private static GameObject MakePiece(GameObject template, PieceGeo g, Piece.PieceCategory cat)
        {
            string name = g.Name;
            // Cloned under the inactive holder, so the copy never runs as a live piece while it is
            // being rebuilt.
            var go = UnityEngine.Object.Instantiate(template, s_holder.transform);
            go.name = name;
            var root = go.transform;
            Piece piece = go.GetComponent<Piece>();
            WearNTear wear = go.GetComponent<WearNTear>();
            // Throwing aborts the whole set in Build, which then destroys this clone along with
            // the rest of the set.
            if (piece == null || wear == null) throw new Exception(template.name + " has no Piece / WearNTear");

            // 1) state LODs: the generated mesh on every non-snow renderer, with the state's materials
            GameObject[] states = { wear.m_new, wear.m_worn, wear.m_broken };
            // Pieces without a m_new state take their reference materials from the root object.
            GameObject stateNew = wear.m_new != null ? wear.m_new : go;
            // One look mesh is built from the new-state materials and shared by every state; only
            // the materials differ per state.
            Material matTH = FindMaterial(go, stateNew, true, false), matTK = FindMaterial(go, stateNew, false, false);
            Mesh looks = g.Look.ToMesh(name, -1, TexST(matTH), TexST(matTK), true);
            // These start as the new-state materials and are replaced by the broken-state pair
            // when a broken state exists. They end up on the destruction fragments.
            Material matTL = matTH, matTS = matTK;
            foreach (var state in states)
            {
                if (state == null) continue;
                // The worn and broken states look for "woodwall_worn" instead of "woodwall".
                bool weathered = !ReferenceEquals(state, wear.m_new);
                Material matTHState = FindMaterial(go, state, true, weathered), matTKState = FindMaterial(go, state, false, weathered);
                if (ReferenceEquals(state, wear.m_broken)) { matTL = matTHState; matTS = matTKState; }
                var found = new List<Renderer>();
                // Renderers listed in any LOD group of this state are always kept enabled.
                foreach (var lg in state.GetComponentsInChildren<LODGroup>(true))
                    foreach (var lod in lg.GetLODs())
                        if (lod.renderers != null) found.AddRange(lod.renderers);
                bool first = true;
                foreach (var mf in state.GetComponentsInChildren<MeshFilter>(true))
                {
                    var mr = mf.GetComponent<MeshRenderer>();
                    if (mr == null) continue;
                    Material mat = mr.sharedMaterial;
                    // Snow-shader renderers are skipped here and handled in step 2.
                    if (mat != null && mat.shader != null && mat.shader.name.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    mf.sharedMesh = looks;
                    // The generated mesh lies in the root's space, so each filter is moved onto
                    // the root's pose at unit scale.
                    mf.transform.SetPositionAndRotation(root.position, root.rotation);
                    mf.transform.localScale = Vector3.one;
                    // Two material slots, wood then thatch, in the same order as the texture
                    // values given to ToMesh.
                    mr.sharedMaterials = new[] { matTHState, matTKState };
                    // renderers outside the LOD groups: only the first active one stays enabled
                    bool active = ActiveUnder(mf.transform, state.transform);
                    // For renderers outside LOD groups, only the first active one in each state
                    // stays enabled. With loose renderers A inactive, B active and C active, A and
                    // C are disabled and B is kept.
                    bool keep = found.Contains(mr) || (first && active);
                    if (!found.Contains(mr) && first && active) first = false;
                    if (!keep) mr.enabled = false;
                }
                // The meshes changed, so the LOD bounds are recomputed.
                foreach (var lg in state.GetComponentsInChildren<LODGroup>(true)) lg.RecalculateBounds();
            }

            // 2) snow renderers: the generated snow mesh, or removed when the piece has none
            MeshRenderer usedSnow = wear.m_snow;
            // Built lazily, at most once, and shared by every snow renderer of this piece.
            Mesh imitation = null;
            foreach (var mr in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                Material mat = mr.sharedMaterial;
                // A renderer counts as snow if WearNTear references it or its shader name contains
                // "Snow", ignoring case.
                bool pile = ReferenceEquals(mr, usedSnow) || ReferenceEquals(mr, wear.m_snowWorn)
                            || ReferenceEquals(mr, wear.m_snowBroken)
                            || (mat != null && mat.shader != null && mat.shader.name.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) >= 0);
                if (!pile) continue;
                if (g.Snow != null)
                {
                    var mf = mr.GetComponent<MeshFilter>();
                    if (imitation == null) imitation = g.Snow.ToMesh(name + "_snow", -1, new Vector4(1f, 1f, 0f, 0f), new Vector4(1f, 1f, 0f, 0f), false);
                    if (mf != null) mf.sharedMesh = imitation;
                    mr.transform.SetPositionAndRotation(root.position, root.rotation);
                    mr.transform.localScale = Vector3.one;
                    var lg = mr.GetComponent<LODGroup>();
                    if (lg != null) lg.RecalculateBounds();
                }
                else
                {
                    // No snow geometry: drop the object and the references to it.
                    if (ReferenceEquals(mr, usedSnow)) wear.m_snow = null;
                    if (ReferenceEquals(mr, wear.m_snowWorn)) wear.m_snowWorn = null;
                    if (ReferenceEquals(mr, wear.m_snowBroken)) wear.m_snowBroken = null;
                    // Immediate destruction, and clearing the WearNTear references first, leaves
                    // no field pointing at the removed object.
                    UnityEngine.Object.DestroyImmediate(mr.gameObject);
                }
            }

            // 3) colliders: every old collider goes, and so does any child object left with nothing
            //    but its transform; the first child that had one gets the new mesh collider.
            GameObject firstCollider = null;
            // Colliders on the root object are removed too, but the root is never chosen to hold
            // the new collider.
            foreach (var col in go.GetComponentsInChildren<Collider>(true))
            {
                if (firstCollider == null && col.gameObject != go) firstCollider = col.gameObject;
                var extra = col.gameObject;
                UnityEngine.Object.DestroyImmediate(col);
                // A child left with only its Transform is removed, unless it is the chosen
                // collider holder.
                if (extra != firstCollider && extra != go && extra.GetComponents<Component>().Length == 1)
                    UnityEngine.Object.DestroyImmediate(extra);
            }
            // Templates with no child collider get a new child on the "piece" layer.
            if (firstCollider == null)
            {
                firstCollider = new GameObject("collider");
                firstCollider.transform.SetParent(root, false);
                firstCollider.layer = LayerMask.NameToLayer("piece");
            }
            // The collider object is always tagged "roof".
            if (!firstCollider.CompareTag("roof")) firstCollider.tag = "roof";
            firstCollider.transform.SetPositionAndRotation(root.position, root.rotation);
            firstCollider.transform.localScale = Vector3.one;
            var mc = firstCollider.AddComponent<MeshCollider>();
            // The look mesh is reused when the collider geometry is the look itself.
            mc.sharedMesh = g.Col == g.Look ? looks : g.Col.ToMesh(name + "_collider", -1, new Vector4(1f, 1f, 0f, 0f), new Vector4(1f, 1f, 0f, 0f), false);
            // Set convex for every piece, whether the mesh is the look mesh or a separate collider
            // mesh.
            mc.convex = true;

            // 4) snap points and destruction fragments (at most 16 fragment meshes)
            var snaps = new List<GameObject>();
            // Only direct children tagged snappoint are replaced; deeper ones are left as they
            // are.
            foreach (Transform t in root)
                if (t.CompareTag("snappoint")) snaps.Add(t.gameObject);
            foreach (var s in snaps) UnityEngine.Object.DestroyImmediate(s);
            for (int i = 0; i < g.Snaps.Length; i++)
            {
                // New snap points are numbered from 1, placed at the generated local positions,
                // and left inactive on the root's layer.
                var sp = new GameObject("$hud_snappoint_" + (i + 1).ToString(CultureInfo.InvariantCulture));
                sp.transform.SetParent(root, false);
                sp.transform.localPosition = g.Snaps[i];
                sp.layer = go.layer; sp.tag = "snappoint"; sp.SetActive(false);
            }
            // The first existing fragment root is reused. If there is none, an inactive
            // "Destruction" child is created and made the only root.
            var dest = wear.m_fragmentRoots != null && wear.m_fragmentRoots.Length > 0 ? wear.m_fragmentRoots[0] : null;
            if (dest == null)
            {
                dest = new GameObject("Destruction");
                dest.transform.SetParent(root, false);
                dest.SetActive(false);
                wear.m_fragmentRoots = new[] { dest };
            }
            var oldFrags = new List<GameObject>();
            foreach (Transform t in dest.transform) oldFrags.Add(t.gameObject);
            foreach (var t in oldFrags) UnityEngine.Object.DestroyImmediate(t);
            dest.transform.SetPositionAndRotation(root.position, root.rotation);
            dest.transform.localScale = Vector3.one;
            var look = g.Look;
            var chunkToFile = new Dictionary<int, int>();
            var chunks = look.Chunks();
            // Groups chunks so there are at most 16 fragment meshes. With 40 chunks, perFile =
            // ceil(2.5) = 3, giving 14 files with chunk i going to file i / 3. With 10 chunks,
            // perFile = 1 and there are 10 files.
            int perFile = Mathf.Max(1, Mathf.CeilToInt(chunks.Count / 16f));
            for (int i = 0; i < chunks.Count; i++) chunkToFile[chunks[i]] = i / perFile;
            var files = new MeshBuild[(chunks.Count + perFile - 1) / perFile];
            for (int i = 0; i < files.Length; i++) files[i] = new MeshBuild();
            // Each entry of Chunk and its three corners go to the MeshBuild of its file with fresh
            // consecutive indices, so each fragment mesh holds only its own corners. Every entry
            // is written as chunk 0.
            for (int i = 0; i < look.Chunk.Count; i++)
            {
                var f = files[chunkToFile[look.Chunk[i]]];
                int a = look.T[i * 3], b = look.T[i * 3 + 1], c = look.T[i * 3 + 2];
                int baseIndex = f.V.Count;
                f.V.Add(look.V[a]); f.V.Add(look.V[b]); f.V.Add(look.V[c]);
                f.U.Add(look.U[a]); f.U.Add(look.U[b]); f.U.Add(look.U[c]);
                f.T.Add(baseIndex); f.T.Add(baseIndex + 1); f.T.Add(baseIndex + 2);
                f.Chunk.Add(0);
                f.Slot.Add(look.Slot[i]);
            }
            // Fragments use the texture values of the new-state materials but are drawn with matTL
            // and matTS.
            Vector4 fragsTH = TexST(matTH), fragsTK = TexST(matTK);
            for (int i = 0; i < files.Length; i++)
            {
                var fo = new GameObject("fragment" + i.ToString(CultureInfo.InvariantCulture));
                fo.transform.SetParent(dest.transform, false);
                fo.AddComponent<MeshFilter>().sharedMesh = files[i].ToMesh(name + "_frag" + i.ToString(CultureInfo.InvariantCulture), -1, fragsTH, fragsTK, true);
                var m = fo.AddComponent<MeshRenderer>();
                m.sharedMaterials = new[] { matTL, matTS };
            }

            // 5) name, description, category, icon, costs scaled by the piece's cost factor, and
            //    the centre of mass offset
            piece.m_name = g.PieceName;
            piece.m_description = g.Description;
            piece.m_category = cat;
            var icon = OctagonRoofIcons.Get(name);
            if (icon != null) piece.m_icon = icon;
            // Requirements are rebuilt with only four fields set. The amount is scaled, rounded
            // and kept at least 1, and m_recover is always true. For example, 4 × 0.5 gives 2, and
            // 1 × 0.3 rounds to 0 and is raised to 1. Null entries are dropped, and a null list
            // becomes an empty array.
            var costs = new List<Piece.Requirement>();
            if (piece.m_resources != null)
                foreach (var r in piece.m_resources)
                    if (r != null && r.m_resItem != null)
                        costs.Add(new Piece.Requirement { m_resItem = r.m_resItem, m_amount = Mathf.Max(1, Mathf.RoundToInt(r.m_amount * g.CostScale)), m_amountPerLevel = r.m_amountPerLevel, m_recover = true });
            piece.m_resources = costs.ToArray();
            // The centre of mass offset comes from the generated geometry, replacing the
            // template's.
            wear.m_comOffset = g.Com;
            return go;
        }
    }

    // Puts the pieces on the hammer whenever the ObjectDB wakes up and whenever the local
    // player spawns; both calls are idempotent.
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_OctagonRoofs
    {
        // runs after the other ObjectDB.Awake postfixes
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            // Any exception is caught here, so a failed sync does not escape the ObjectDB.Awake
            // postfix.
            try { OctagonRoofs.SyncHammer(); }
            catch (Exception ex) { Quiet.Once("OctagonRoofs: ObjectDB.Awake", ex); }
        }
    }

    /// <summary>
    /// A postfix on Player.OnSpawned, so the player's piece list is refreshed once the hammer table
    /// can be edited.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_OctagonRoofs
    {
        private static void Postfix(Player __instance)
        {
            // Postfixes for other Player instances return at once; only the local player triggers
            // a sync.
            if (!ReferenceEquals(__instance, Player.m_localPlayer)) return;
            try { OctagonRoofs.SyncHammer(); }
            catch (Exception ex) { Quiet.Once("OctagonRoofs: Player.OnSpawned", ex); }
        }
    }
}
