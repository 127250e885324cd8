/*
 * Builds the longhouse wall pieces and a dragon finial once per launch and keeps them on the
 * hammer. Register drives the work. Build clones each geometry's vanilla template under one
 * inactive holder and gives it meshes, darkwood or red-tinted materials, box colliders, snap
 * points, destroy fragments and a recipe. Built pieces collect in s_pieces, and failures go to
 * s_fallbacks with template, name and reason. Register hands both lists to PieceRegistry and calls
 * SyncHammer, which adds or removes each built piece to match the two toggles. s_built and
 * s_failed stop the build from running twice, while registering and syncing can repeat.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using PrireTo;
using CalvaTec;
using HarmonyLib;
using UnityEngine;

namespace BralaRen
{
    // Longhouse building pieces: wall pieces from generated frame meshes and a dragon-head corner finial.
    // Built once per launch by cloning each piece's vanilla template and giving it the new mesh and materials, simple colliders, snap points and costs.
    // Menu tab: a custom "Longhouse" category through Jotunn's PieceManager when the client has Jotunn, otherwise vanilla's Building tab.
    internal static class LonghousePieces
    {
        // ---- cfg switches ----

        internal static bool Enabled
        {
            // False until a balance config is loaded, so nothing goes on the hammer before config
            // exists.
            get { return Balance.Current != null && Balance.Current.LonghousePieces; }
        }

        // The darkwood wall pieces and the half_h block follow darkwood_walls on the [pieces] tab, not [qol] longhouse_pieces.
        internal static readonly HashSet<string> Standalone = new HashSet<string> { "zalnenex_darkwood_wall_45", "zalnenex_darkwood_wall_26", "zalnenex_darkwood_wall_half", "zalnenex_darkwood_wall_half_h" };

        internal static bool StandaloneOn
        {
            // Needs a loaded config as well, before the [pieces] flag is even read.
            get { return Balance.Current != null && BalanceExtra.Flag("pieces", "darkwood_walls", true); }
        }

        // ---- registration ----

        static readonly FieldInfo s_named = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");

        internal static void Register(ZNetScene scene)
        {
            // A null scene does nothing, not even a hammer sync.
            if (scene == null)
            {
                return;
            }
            // Build only works on its first call, so later calls re-register the same s_pieces and
            // s_fallbacks.
            Build(scene);
            foreach (GameObject p in s_pieces)
            {
                if (p != null)
                {
                    PieceRegistry.AddPrefab(scene, p, "Longhouse pieces");
                }
            }
            // Each entry is {template name, piece name, reason}; the template is looked up in this
            // scene and passed on as found, null included.
            foreach (string[] f in s_fallbacks)
            {
                PieceRegistry.Fallback(scene, scene.GetPrefab(f[0]), f[1], "Longhouse pieces", f[2]);
            }
            // Syncing last means the hammer matches the toggles as soon as the pieces exist.
            SyncHammer();
        }

        internal const string Category = "Longhouse";

        /// <summary>
        /// Fetched by reflection; null when the method can't be found, and SyncHammer then skips
        /// the refresh.
        /// </summary>
        static readonly MethodInfo s_updateList = AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");

        // The togglable pieces on the hammer: the [qol] longhouse_pieces set plus the darkwood standalones while [pieces] darkwood_walls is on.
        // Follows the toggles in both directions.
        internal static void SyncHammer()
        {
            // Nothing to do before the item database exists or when no piece was built, a failed
            // build included.
            if (ObjectDB.instance == null || s_pieces.Count == 0)
            {
                return;
            }
            GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
            ItemDrop hammerDrop = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
            // Walks Hammer prefab, ItemDrop, shared item data, build piece table, and stops at the
            // first missing link.
            PieceTable table = hammerDrop != null && hammerDrop.m_itemData != null && hammerDrop.m_itemData.m_shared != null ? hammerDrop.m_itemData.m_shared.m_buildPieces : null;
            if (table == null)
            {
                return;
            }
            bool on = Enabled;
            bool darkwood = StandaloneOn;
            bool changed = false;
            int shown = 0;
            for (int i = 0; i < s_pieces.Count; i++)
            {
                GameObject p = s_pieces[i];
                if (p == null)
                {
                    continue;
                }
                // A piece is wanted when longhouse_pieces is on, or when its name is in Standalone
                // and darkwood_walls is on. With longhouse_pieces off and darkwood_walls on, only
                // the built darkwood walls stay; with both off, every piece this class built is
                // removed.
                bool want = on || (darkwood && Standalone.Contains(p.name));
                if (want)
                {
                    shown++;
                }
                // The Contains checks keep repeated syncs from adding duplicates and only remove
                // pieces that are present.
                if (want && !table.m_pieces.Contains(p))
                {
                    table.m_pieces.Add(p);
                    changed = true;
                }
                else if (!want && table.m_pieces.Contains(p))
                {
                    table.m_pieces.Remove(p);
                    changed = true;
                }
            }
            // Logs on the first call and after any change, so repeated syncs with unchanged
            // toggles stay quiet.
            if (changed || !s_loggedHammer)
            {
                s_loggedHammer = true;
                QualityOfLifePlugin.Log.LogInfo("Longhouse pieces: " + s_pieces.Count + " pieces, " + shown + " ON the hammer (" + s_categoryNote + "; [qol] longhouse_pieces " + on + ", [pieces] darkwood_walls " + darkwood + " - the darkwood walls and half walls follow darkwood_walls).");
            }
            // Only a changed table needs the local player's available-piece list rebuilt; a
            // failure in that reflective call is reported once, not thrown.
            if (changed && Player.m_localPlayer != null && s_updateList != null)
            {
                try
                {
                    s_updateList.Invoke(Player.m_localPlayer, null);
                }
                catch (Exception e)
                {
                    Quiet.Once("LonghousePieces: UpdateAvailablePiecesList", e);
                }
            }
        }

        // ---- the build ----

        static GameObject s_holder;
        /// <summary>
        /// Every built piece in geometry order; filled by Build, read by Register, SyncHammer and
        /// CostText.
        /// </summary>
        static readonly List<GameObject> s_pieces = new List<GameObject>();
        /// <summary>
        /// Each entry is {template prefab name, piece name, reason} for a geometry that did not
        /// become a piece.
        /// </summary>
        static readonly List<string[]> s_fallbacks = new List<string[]>();
        /// <summary>
        /// s_built marks a finished build and s_failed a failed one; either stops Build from
        /// running again this launch.
        /// </summary>
        static bool s_built;
        static bool s_failed;
        static bool s_loggedHammer;
        /// <summary>
        /// Set by FindCategory and shown in the build and hammer log lines.
        /// </summary>
        static string s_categoryNote = "not set yet";

        // The materials: the vanilla darkwood_decowall new/worn materials and red-tinted copies of them.
        static Material s_red;
        static Material s_redWorn;
        static Material s_dark;
        static Material s_darkWorn;

        static void Build(ZNetScene scene)
        {
            if (s_built || s_failed)
            {
                return;
            }
            // Timed only for the log line.
            var watch = Stopwatch.StartNew();
            List<string> skipped = new List<string>();
            try
            {
                // The holder is inactive and survives scene loads, so clones parented to it stay
                // inactive in the hierarchy and outlive each load.
                if (s_holder == null)
                {
                    s_holder = new GameObject("ZalneNex_LonghousePieces");
                    s_holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(s_holder);
                }
                // Without the darkwood materials no piece can be dressed, so every geometry
                // becomes a fallback and the build is marked failed for the launch.
                if (!Materials(scene))
                {
                    QualityOfLifePlugin.Log.LogWarning("Longhouse pieces: vanilla darkwood_decowall materials not found - no longhouse pieces.");
                    s_failed = true;
                    foreach (LhGeo g0 in LhGeoBuild.All())
                    {
                        s_fallbacks.Add(new[] { g0.Template, g0.Name, "materials not found" });
                    }
                    return;
                }
                // One category is chosen and shared by every piece.
                Piece.PieceCategory cat = FindCategory();
                foreach (LhGeo g in LhGeoBuild.All())
                {
                    try
                    {
                        GameObject template = scene.GetPrefab(g.Template);
                        if (template == null)
                        {
                            skipped.Add(g.Name + " (template " + g.Template + " missing)");
                            continue;
                        }
                        // A geometry without a Look mesh is the dragon finial; all others are
                        // frame-mesh pieces. A null result, from the finial when the ship parts
                        // are gone, becomes a fallback.
                        GameObject built = g.Look == null ? MakeFinial(scene, template, g, cat) : MakePiece(scene, template, g, cat);
                        if (built != null)
                        {
                            s_pieces.Add(built);
                        }
                        else
                        {
                            skipped.Add(g.Name);
                            s_fallbacks.Add(new[] { g.Template, g.Name, "not built" });
                        }
                    }
                    catch (Exception e)
                    {
                        // A throw inside one piece only skips that piece; the loop carries on with
                        // the rest.
                        skipped.Add(g.Name + " (" + e.Message + ")");
                        s_fallbacks.Add(new[] { g.Template, g.Name, e.Message });
                        Quiet.Once("LonghousePieces: " + g.Name, e);
                    }
                }
                // Set only after the loop, so a throw outside the per-piece catch reaches the
                // outer handler with s_built still false.
                s_built = true;
                QualityOfLifePlugin.Log.LogInfo("Longhouse pieces: built " + s_pieces.Count + " pieces in " + watch.ElapsedMilliseconds + " ms; menu tab: " + s_categoryNote + "; costs " + CostText() + (skipped.Count > 0 ? "; SKIPPED " + string.Join(", ", skipped.ToArray()) : "") + ".");
            }
            catch (Exception e)
            {
                // An unexpected failure destroys every piece built so far and lists every geometry
                // as a fallback, so no longhouse piece exists this launch.
                s_failed = true;
                QualityOfLifePlugin.Log.LogWarning("Longhouse pieces could not be built (none this launch): " + e);
                foreach (GameObject p in s_pieces)
                {
                    if (p != null)
                    {
                        UnityEngine.Object.Destroy(p);
                    }
                }
                s_pieces.Clear();
                s_fallbacks.Clear();
                // Listing the geometries again could throw too; that is reported once and leaves
                // the fallback list empty.
                try
                {
                    foreach (LhGeo g in LhGeoBuild.All())
                    {
                        s_fallbacks.Add(new[] { g.Template, g.Name, e.Message });
                    }
                }
                catch (Exception e2)
                {
                    Quiet.Once("LonghousePieces: fallback list", e2);
                }
            }
        }

        // The vanilla darkwood_decowall new and worn materials, plus red-tinted copies of both.
        static bool Materials(ZNetScene scene)
        {
            // s_dark doubles as the done flag: once found, the materials are reused and the red
            // copies aren't made again.
            if (s_dark != null)
            {
                return true;
            }
            GameObject full = scene.GetPrefab("darkwood_decowall");
            WearNTear wnt = full != null ? full.GetComponent<WearNTear>() : null;
            if (wnt == null || wnt.m_new == null || wnt.m_worn == null)
            {
                return false;
            }
            // The first MeshRenderer under each stage, inactive ones included, supplies the shared
            // material.
            MeshRenderer mrNew = wnt.m_new.GetComponentInChildren<MeshRenderer>(true);
            MeshRenderer mrWorn = wnt.m_worn.GetComponentInChildren<MeshRenderer>(true);
            if (mrNew == null || mrWorn == null || mrNew.sharedMaterial == null || mrWorn.sharedMaterial == null)
            {
                return false;
            }
            s_dark = mrNew.sharedMaterial;
            s_darkWorn = mrWorn.sharedMaterial;
            // The new red material takes the tint as its colour outright, while the worn one
            // multiplies its own colour channel by channel, e.g. a worn colour of (0.5, 0.5, 0.5,
            // 1) becomes (0.8, 0.24, 0.17, 1).
            var tint = new Color(1.6f, 0.48f, 0.34f, 1f);
            // Copies, so the vanilla darkwood materials themselves keep their colour.
            s_red = new Material(s_dark);
            s_red.name = "zalnenex_longhouse_red";
            s_red.color = tint;
            s_redWorn = new Material(s_darkWorn);
            s_redWorn.name = "zalnenex_longhouse_red_worn";
            s_redWorn.color = s_darkWorn.color * tint;
            return true;
        }

        // Slot 0 gets the red material, every other slot the plain darkwood one.
        static Material Mat(int slot, bool worn)
        {
            // worn picks the weathered variant of either colour.
            if (slot == 0)
            {
                return worn ? s_redWorn : s_red;
            }
            return worn ? s_darkWorn : s_dark;
        }

        // ---- building one piece ----

        // Every longhouse piece's recipe, as one line for the log.
        static string CostText()
        {
            // Builds text like "name = item 4, item 2; name2 = ..."; objects without a Piece
            // component are left out.
            List<string> lines = new List<string>();
            foreach (GameObject j in s_pieces)
            {
                Piece pp = j != null ? j.GetComponent<Piece>() : null;
                if (pp == null)
                {
                    continue;
                }
                List<string> recipe = new List<string>();
                foreach (Piece.Requirement r in pp.m_resources)
                {
                    if (r != null && r.m_resItem != null)
                    {
                        // Amounts use the invariant culture so the log reads the same in every
                        // locale.
                        recipe.Add(r.m_resItem.gameObject.name + " " + r.m_amount.ToString(CultureInfo.InvariantCulture));
                    }
                }
                lines.Add(j.name + " = " + string.Join(", ", recipe.ToArray()));
            }
            return string.Join("; ", lines.ToArray());
        }

        static Piece.PieceCategory FindCategory()
        {
            // A Null graphics device means a headless server, which has no build menu, so Jotunn
            // isn't consulted.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                s_categoryNote = "server: no menu";
                return Piece.PieceCategory.BuildingWorkbench;
            }
            try
            {
                // Jotunn is found by assembly-qualified name and called through reflection, so it
                // stays optional: a missing type, property, method or instance falls back to the
                // Building tab.
                Type pm = Type.GetType("Jotunn.Managers.PieceManager, Jotunn");
                PropertyInfo inst = pm != null ? pm.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static) : null;
                MethodInfo add = pm != null ? pm.GetMethod("AddPieceCategory", new[] { typeof(string) }) : null;
                object manager = inst != null ? inst.GetValue(null, null) : null;
                if (manager != null && add != null)
                {
                    // AddPieceCategory returns the enum value that stands for the named tab.
                    Piece.PieceCategory c = (Piece.PieceCategory)add.Invoke(manager, new object[] { Category });
                    s_categoryNote = "\"" + Category + "\" tab (Jotunn id " + ((int)c).ToString(CultureInfo.InvariantCulture) + ")";
                    return c;
                }
                s_categoryNote = "Building tab (Jotunn not found)";
            }
            catch (Exception e)
            {
                // Reflective calls wrap the real error in a TargetInvocationException, so the
                // inner message is the useful one.
                s_categoryNote = "Building tab (Jotunn category failed: " + (e.InnerException != null ? e.InnerException.Message : e.Message) + ")";
            }
            return Piece.PieceCategory.BuildingWorkbench;
        }

        static GameObject Clone(GameObject template, string name, out Piece piece, out WearNTear wnt)
        {
            // Parented to the inactive holder so the clone is never live in the world; the given
            // name replaces the "(Clone)" name Instantiate gives.
            GameObject go = UnityEngine.Object.Instantiate(template, s_holder.transform);
            go.name = name;
            piece = go.GetComponent<Piece>();
            wnt = go.GetComponent<WearNTear>();
            // Every later step needs both components; without them the clone is removed at once,
            // and Build turns the throw into a fallback.
            if (piece == null || wnt == null)
            {
                UnityEngine.Object.DestroyImmediate(go);
                throw new Exception(template.name + " has no Piece / WearNTear");
            }
            return go;
        }

        // Remove the snow stage and every snow-shader mesh so the piece never draws snow.
        static void DropSnow(GameObject go, WearNTear wnt)
        {
            MeshRenderer snow = wnt.m_snow;
            foreach (MeshRenderer mr in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                Material m = mr.sharedMaterial;
                // A renderer counts as snow when it is the WearNTear snow stage or its shader name
                // contains "Snow" in any case; its whole GameObject is destroyed, and m_snow is
                // cleared so no reference to it remains.
                bool isSnow = mr == snow || (m != null && m.shader != null && m.shader.name.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) >= 0);
                if (isSnow)
                {
                    if (mr == snow)
                    {
                        wnt.m_snow = null;
                    }
                    UnityEngine.Object.DestroyImmediate(mr.gameObject);
                }
            }
        }

        // The solid from boxes: the template's colliders are removed and plain BoxColliders added, on the layer and tag of its first child collider.
        static void SetColliders(GameObject go, List<LhBox> boxes)
        {
            Transform parent = go.transform;
            // Layer "piece" is the default when no child collider exists; the tag then stays null
            // and isn't set on the new boxes.
            int layer = LayerMask.NameToLayer("piece");
            string tag = null;
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
            {
                // Only the first collider on a child supplies layer and tag; colliders on the root
                // itself are removed but set neither.
                if (tag == null && c.gameObject != go)
                {
                    layer = c.gameObject.layer;
                    tag = c.gameObject.tag;
                }
                GameObject col = c.gameObject;
                UnityEngine.Object.DestroyImmediate(c);
                // A child left with only its Transform and no children once its collider is gone
                // is removed too; DestroyImmediate makes the component count right at once.
                if (col != go && col.GetComponents<Component>().Length == 1 && col.transform.childCount == 0)
                {
                    UnityEngine.Object.DestroyImmediate(col);
                }
            }
            for (int i = 0; i < boxes.Count; i++)
            {
                var child = new GameObject(i == 0 ? "collider" : "collider (" + i.ToString(CultureInfo.InvariantCulture) + ")");
                child.transform.SetParent(parent, false);
                child.layer = layer;
                if (!string.IsNullOrEmpty(tag))
                {
                    child.tag = tag;
                }
                child.transform.localPosition = boxes[i].Center;
                // Each box is turned about the Z axis by AngleZ degrees; the first is named
                // "collider", the next "collider (1)", and so on.
                child.transform.localRotation = Quaternion.AngleAxis(boxes[i].AngleZ, Vector3.forward);
                var box = child.AddComponent<BoxCollider>();
                box.size = boxes[i].Size;
            }
        }

        // The snap points as children of this prefab, named and placed like vanilla ($hud_snappoint_N), without a collider or mesh.
        static void SetSnaps(GameObject go, Vector3[] snaps)
        {
            Transform parent = go.transform;
            List<GameObject> old = new List<GameObject>();
            // Only direct children tagged snappoint are replaced; they are gathered first so the
            // child list isn't changed while it is iterated.
            foreach (Transform t in parent)
            {
                if (t.CompareTag("snappoint"))
                {
                    old.Add(t.gameObject);
                }
            }
            foreach (GameObject o in old)
            {
                UnityEngine.Object.DestroyImmediate(o);
            }
            for (int i = 0; i < snaps.Length; i++)
            {
                // Numbers start at 1, e.g. three snaps give $hud_snappoint_1 to $hud_snappoint_3,
                // each on the piece's layer.
                var snap = new GameObject("$hud_snappoint_" + (i + 1).ToString(CultureInfo.InvariantCulture));
                snap.transform.SetParent(parent, false);
                snap.transform.localPosition = snaps[i];
                snap.layer = go.layer;
                snap.tag = "snappoint";
                snap.SetActive(false);
            }
        }

        static void SetPieceData(ZNetScene scene, GameObject go, Piece piece, WearNTear wnt, LhGeo g, Piece.PieceCategory cat)
        {
            piece.m_name = g.Label;
            piece.m_description = g.Description;
            piece.m_category = cat;
            // The piece's own icon when one was built; otherwise the template's icon stays.
            Sprite icon = LonghouseIcons.Get(g.Name);
            if (icon != null)
            {
                piece.m_icon = icon;
            }
            // Recipe is a comma list of item:amount pairs, e.g. "A:4, B:2" gives two requirements,
            // with names and numbers trimmed. An unknown item, a pair without ':' or a non-numeric
            // amount throws, and Build turns that into a fallback.
            List<Piece.Requirement> costs = new List<Piece.Requirement>();
            foreach (string part in g.Recipe.Split(','))
            {
                string[] kv = part.Split(':');
                GameObject item = scene.GetPrefab(kv[0].Trim());
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    throw new Exception("recipe item " + kv[0] + " not found");
                }
                var req = new Piece.Requirement();
                req.m_resItem = drop;
                req.m_amount = int.Parse(kv[1].Trim(), CultureInfo.InvariantCulture);
                // Marked recoverable, so the resources come back when the piece is taken down.
                req.m_recover = true;
                costs.Add(req);
            }
            piece.m_resources = costs.ToArray();
            // Health, supports and centre-of-mass offset come from the geometry; the material type
            // is Wood whatever the template had.
            wnt.m_health = g.Health;
            wnt.m_supports = g.Supports;
            wnt.m_materialType = WearNTear.MaterialType.Wood;
            wnt.m_comOffset = g.Com;
        }

        // A piece from a frame mesh with one material per slot.
        static GameObject MakePiece(ZNetScene scene, GameObject template, LhGeo g, Piece.PieceCategory cat)
        {
            Piece piece;
            WearNTear wnt;
            GameObject go = Clone(template, g.Name, out piece, out wnt);
            Transform mesh = go.transform;

            LhMesh lm = g.Look;
            // This one mesh serves the new, worn and broken stages; only their materials differ.
            Mesh whole = lm.ToMesh(g.Name, -1);
            // One material per listed slot, so the renderer's i-th material is Mat(slots[i]).
            List<int> slots = lm.Slots();
            GameObject[] visuals = new GameObject[] { wnt.m_new, wnt.m_worn, wnt.m_broken };
            int news = 0;
            foreach (GameObject vis in visuals)
            {
                if (vis == null)
                {
                    continue;
                }
                // The worn and broken stages both take the worn materials.
                bool worn = vis != wnt.m_new;
                Material[] mats = new Material[slots.Count];
                for (int i = 0; i < slots.Count; i++)
                {
                    mats[i] = Mat(slots[i], worn);
                }
                foreach (MeshFilter filter in vis.GetComponentsInChildren<MeshFilter>(true))
                {
                    filter.sharedMesh = whole;
                    // Each filter is moved onto the piece root with unit scale, so the mesh is
                    // placed in the root's own space, without the template's offsets.
                    filter.transform.SetPositionAndRotation(mesh.position, mesh.rotation);
                    filter.transform.localScale = Vector3.one;
                    MeshRenderer mr = filter.GetComponent<MeshRenderer>();
                    if (mr != null)
                    {
                        mr.sharedMaterials = mats;
                    }
                    if (vis == wnt.m_new)
                    {
                        news++;
                    }
                }
                foreach (LODGroup lod in vis.GetComponentsInChildren<LODGroup>(true))
                {
                    lod.RecalculateBounds();
                }
            }
            // news counts filters under m_new; with none the new piece would show nothing, so it
            // is discarded and the throw becomes a fallback.
            if (news == 0)
            {
                UnityEngine.Object.DestroyImmediate(go);
                throw new Exception(template.name + " has no look object (WearNTear.m_new) to show the new mesh");
            }
            // Geometries without boxes keep the template's colliders and snow stage.
            if (g.Boxes != null)
            {
                DropSnow(go, wnt);
            }
            if (g.Boxes != null)
            {
                SetColliders(go, g.Boxes);
            }
            SetSnaps(go, g.Snaps);

            // The destroy fragments from groups of mesh chunks (at most 16, per-triangle slots kept) under the Destruction root, with worn materials.
            GameObject root = wnt.m_fragmentRoots != null && wnt.m_fragmentRoots.Length > 0 ? wnt.m_fragmentRoots[0] : null;
            // A template without fragment roots gets an inactive "Destruction" child as its only
            // root.
            if (root == null)
            {
                root = new GameObject("Destruction");
                root.transform.SetParent(mesh, false);
                root.SetActive(false);
                wnt.m_fragmentRoots = new GameObject[] { root };
            }
            // The template's own fragments are removed, so the root holds only pieces of the new
            // mesh.
            var stale = new List<GameObject>();
            foreach (Transform t in root.transform)
            {
                stale.Add(t.gameObject);
            }
            foreach (GameObject s in stale)
            {
                UnityEngine.Object.DestroyImmediate(s);
            }
            root.transform.SetPositionAndRotation(mesh.position, mesh.rotation);
            root.transform.localScale = Vector3.one;
            List<int> chunks = lm.Chunks();
            // Chunks are grouped so there are at most 16 fragments: 40 chunks give step ceil(2.5)
            // = 3, starts 0, 3, ... 39, so 14 fragments; 10 chunks give step 1 and one fragment
            // each; no chunks give none.
            int step = Mathf.Max(1, Mathf.CeilToInt(chunks.Count / 16f));
            for (int start = 0; start < chunks.Count; start += step)
            {
                var part = new LhMesh();
                for (int t = 0; t < lm.Chunk.Count; t++)
                {
                    // A triangle joins this fragment when its chunk's position in the Chunks list
                    // falls in [start, start + step).
                    int ci = chunks.IndexOf(lm.Chunk[t]);
                    if (ci < start || ci >= start + step)
                    {
                        continue;
                    }
                    // Each triangle is copied with three fresh vertices and UVs, so fragments
                    // share no vertices; every copy gets chunk 0 and keeps its slot.
                    int a = lm.T[t * 3], b = lm.T[t * 3 + 1], c = lm.T[t * 3 + 2];
                    int atX = part.V.Count;
                    part.V.Add(lm.V[a]);
                    part.V.Add(lm.V[b]);
                    part.V.Add(lm.V[c]);
                    part.U.Add(lm.U[a]);
                    part.U.Add(lm.U[b]);
                    part.U.Add(lm.U[c]);
                    part.T.Add(atX);
                    part.T.Add(atX + 1);
                    part.T.Add(atX + 2);
                    part.Chunk.Add(0);
                    part.Slot.Add(lm.Slot[t]);
                }
                // A group with no triangles makes no fragment object.
                if (part.Triangles == 0)
                {
                    continue;
                }
                // Fragment numbers follow start / step, e.g. with step 3 the group at start 6 is
                // fragment2.
                var child = new GameObject("fragment" + (start / step).ToString(CultureInfo.InvariantCulture));
                child.transform.SetParent(root.transform, false);
                child.AddComponent<MeshFilter>().sharedMesh = part.ToMesh(g.Name + "_frag" + (start / step).ToString(CultureInfo.InvariantCulture), -1);
                List<int> partSlots = part.Slots();
                Material[] partMats = new Material[partSlots.Count];
                for (int i = 0; i < partSlots.Count; i++)
                {
                    // Fragments always use the worn materials.
                    partMats[i] = Mat(partSlots[i], true);
                }
                child.AddComponent<MeshRenderer>().sharedMaterials = partMats;
            }

            SetPieceData(scene, go, piece, wnt, g, cat);
            return go;
        }

        // The dragon finial: the VikingShip's unused dragon head mesh (ship/visual/unused/dragon_head), scaled to 1.5 units tall.
        // The materials are the ship hull's new and worn ones.
        static GameObject MakeFinial(ZNetScene scene, GameObject template, LhGeo g, Piece.PieceCategory cat)
        {
            // All three ship parts are needed; if any is missing the finial is skipped with a
            // warning and Build records a fallback.
            GameObject ship = scene.GetPrefab("VikingShip");
            Transform head = ship != null ? ship.transform.Find("ship/visual/unused/dragon_head") : null;
            Transform hullNew = ship != null ? ship.transform.Find("ship/visual/hull_new/hull") : null;
            Transform hullWorn = ship != null ? ship.transform.Find("ship/visual/hull_worn/hull") : null;
            MeshFilter src = head != null ? head.GetComponent<MeshFilter>() : null;
            MeshRenderer mrNew = hullNew != null ? hullNew.GetComponent<MeshRenderer>() : null;
            MeshRenderer mrWorn = hullWorn != null ? hullWorn.GetComponent<MeshRenderer>() : null;
            if (src == null || src.sharedMesh == null || mrNew == null || mrWorn == null)
            {
                QualityOfLifePlugin.Log.LogWarning("Longhouse pieces: the VikingShip dragon head (ship/visual/unused/dragon_head) or its materials are gone - no dragon finial.");
                return null;
            }
            Mesh source = src.sharedMesh;
            // head2root maps the head mesh's coordinates into the ship root's space, where its
            // size and placement are measured.
            Matrix4x4 head2root = ship.transform.worldToLocalMatrix * head.localToWorldMatrix;
            Bounds sb = source.bounds;
            // Min starts at +max and max at -max so the first corner sets both.
            var prb = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 pmax = -prb;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the sign on x, y and z, giving the eight corners of
                // the mesh bounds; e.g. i = 5 is (+x, -y, +z).
                var c = sb.center + Vector3.Scale(sb.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                Vector3 p = head2root.MultiplyPoint3x4(c);
                prb = Vector3.Min(prb, p);
                pmax = Vector3.Max(pmax, p);
            }
            // Scales the head's height in ship-root space to 1.5, e.g. a head 0.6 tall gets scale
            // 2.5; the 0.01 floor keeps a flat box from dividing by zero.
            float scale = 1.5f / Mathf.Max(0.01f, pmax.y - prb.y);
            // The pivot is the head's x centre, its lowest y and 0.13 past its minimum z.
            var pivot = new Vector3((prb.x + pmax.x) * 0.5f, prb.y, prb.z + 0.13f);
            // Read right to left: head space to ship root, pivot moved to the origin, scaled, then
            // shifted by (0, -0.1, 0.24), so the head's bottom ends 0.1 below the finial root.
            Matrix4x4 m = Matrix4x4.TRS(new Vector3(0f, -0.1f, 0.24f), Quaternion.identity, Vector3.one * scale) * Matrix4x4.Translate(-pivot) * head2root;

            Piece piece;
            WearNTear wnt;
            GameObject go = Clone(template, g.Name, out piece, out wnt);
            Transform finial = go.transform;
            GameObject[] visuals = new GameObject[] { wnt.m_new, wnt.m_worn, wnt.m_broken };
            int news = 0;
            foreach (GameObject vis in visuals)
            {
                if (vis == null)
                {
                    continue;
                }
                // The new stage takes the hull's new material, worn and broken the hull's worn
                // one, one material per renderer.
                Material mat = vis == wnt.m_new ? mrNew.sharedMaterial : mrWorn.sharedMaterial;
                foreach (MeshFilter filter in vis.GetComponentsInChildren<MeshFilter>(true))
                {
                    filter.sharedMesh = source;
                    // m's translation column is taken to world space through the finial root and
                    // its rotation composed with the root's, so the mesh sits where m puts it
                    // relative to the finial.
                    filter.transform.SetPositionAndRotation(finial.TransformPoint(m.GetColumn(3)), finial.rotation * m.rotation);
                    Vector3 ms = m.lossyScale;
                    Vector3 ps = filter.transform.parent != null ? filter.transform.parent.lossyScale : Vector3.one;
                    // Dividing by the parent's world scale makes the filter's world scale equal
                    // m's, e.g. 2.5 under a parent of scale 1 stays 2.5.
                    filter.transform.localScale = new Vector3(ms.x / ps.x, ms.y / ps.y, ms.z / ps.z);
                    MeshRenderer mr = filter.GetComponent<MeshRenderer>();
                    if (mr != null)
                    {
                        mr.sharedMaterials = new[] { mat };
                    }
                    if (vis == wnt.m_new)
                    {
                        news++;
                    }
                }
                foreach (LODGroup lod in vis.GetComponentsInChildren<LODGroup>(true))
                {
                    lod.RecalculateBounds();
                }
            }
            if (news == 0)
            {
                UnityEngine.Object.DestroyImmediate(go);
                throw new Exception(template.name + " has no look object (WearNTear.m_new) to show the dragon head");
            }
            // The finial always loses its snow stage, unlike frame pieces without boxes.
            DropSnow(go, wnt);

            // Collider: the dragon head's bounds in finial space - a neck lug and the head body.
            var b2 = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            // The same corner walk as above, now through m, so b2 and b2m bound the placed head in
            // finial space.
            Vector3 b2m = -b2;
            for (int i = 0; i < 8; i++)
            {
                var c = sb.center + Vector3.Scale(sb.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                Vector3 p = m.MultiplyPoint3x4(c);
                b2 = Vector3.Min(b2, p);
                b2m = Vector3.Max(b2m, p);
            }
            // The boxes split height h: the neck lug covers the bottom 60% (centre 0.3h, height
            // 0.6h) at z 0.24, 0.32 deep; the body covers 0.55h to h (centre 0.775h, height
            // 0.45h), overlapping the lug by 0.05h. Both are at least 0.2 wide.
            float h = b2m.y - b2.y;
            var boxes = new List<LhBox>();
            boxes.Add(new LhBox(new Vector3(0f, b2.y + h * 0.3f, 0.24f), new Vector3(Mathf.Max(0.2f, b2m.x - b2.x), h * 0.6f, 0.32f), 0f));
            // The body box is centred 0.1 past the head's z middle and is 0.2 shorter than the
            // head's depth.
            boxes.Add(new LhBox(new Vector3(0f, b2.y + h * 0.775f, (b2.z + b2m.z) * 0.5f + 0.1f), new Vector3(Mathf.Max(0.2f, b2m.x - b2.x), h * 0.45f, b2m.z - b2.z - 0.2f), 0f));
            SetColliders(go, boxes);
            SetSnaps(go, g.Snaps);
            SetPieceData(scene, go, piece, wnt, g, cat);
            return go;
        }
    }
}
