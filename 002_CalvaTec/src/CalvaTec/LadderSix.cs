/*
 * Creates, registers and keeps current an extra ladder build piece made from an existing 4 m
 * ladder prefab, and moves a player from the top of that ladder down to its foot. Register and
 * Again are the entry points: they build the clone once, add it to the scene's prefab lookups,
 * copy menu data and a scaled cost from the template, then place it on the template's build table.
 * Build records the ladder's front face position (s_slabMinZ, s_slabX), which ClimbDown later
 * reads to find landing spots. NearTop, Ours, LandingHit and LiquidAt are the checks around
 * ClimbDown, and the Bypass flags turn individual steps off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // "Wood Ladder 6m" - a new BUILD PIECE cloned from Balrond Furniture Reborn's 4 m wood
    // ladder. Its mesh gets three extra rungs (the rails' upper halves are lifted to match);
    // if the model is not the expected 86-vertex one, its parts are stretched x1.5 instead.
    // The climb target and the snap points move up to y 5, and E near the top climbs down
    // to the floor at the foot when there is room and no water or lava there.
    internal static class LadderSix
    {
        internal const string Template = "ladder_wood_4m_bal";   // Balrond Furniture Reborn's 4 m wood ladder
        internal const string Name = "ladder_wood_6m_dh";
        internal const string DisplayName = "Wood Ladder 6m";
        internal const string BfrGuid = "balrond.astafaraios.BalrondFurnitureReborn";
        internal const float Scale = 1.5f;     // stretch of the fallback shape's heights
        internal const float Foot = -1f;           // pivot's y the fallback stretch scales about
        internal const float Health = 600f;
        internal const float CostScale = 1.75f;    // cost = the 4 m's x this, rounded up
        internal const float TopY = 5f;            // climb target height in the piece's own space
        internal const float TargetZ = 0.6f;       // climb target's z in the piece's space (8-rung mesh only)
        internal const string SnapTag = "snappoint"; // every child tagged with it is a snap point
        internal const string DownText = "Climb down";
        internal const string BlockedText = "Something is in the way at the foot of the ladder";
        internal const string WetText = "Too deep to climb down into here";
        /// <summary>
        /// Vertex counts that SixMesh requires of each rail and each rung; any other layout makes
        /// it give up and Build use the stretch fallback.
        /// </summary>
        private const int RailVerts = 18;
        private const int RungVerts = 10;
        /// <summary>
        /// Total vertex count of the expected model: 2 rails x 18 plus 5 rungs x 10 = 86.
        /// </summary>
        private const int ModelVerts = 86;
        /// <summary>
        /// Water deeper than this above the landing point, in metres, refuses a climb down.
        /// </summary>
        internal const float KneeDepth = 0.5f;
        /// <summary>
        /// How far below the climb target's height, in the ladder's own space, a player may stand
        /// and still count as near the top.
        /// </summary>
        internal const float TopSlack = 0.3f;
        /// <summary>
        /// Landing hits higher than this in the ladder's own space are ignored, so the upper floor
        /// or the ladder itself is never chosen as the foot.
        /// </summary>
        internal const float LandTop = 0.6f;
        /// <summary>
        /// Height above the landing at which the terrain-only room check starts, so ground rising
        /// gently beside the foot does not block the player.
        /// </summary>
        internal const float StepUp = 0.5f;
        private static GameObject s_holder;      // inactive parent keeps the clone from waking up
        private static GameObject s_clone;
        /// <summary>
        /// Scene the clone was last added to; a different ZNetScene means the clone must be
        /// registered again.
        /// </summary>
        private static ZNetScene s_scene;
        private static Mesh s_mesh;
        /// <summary>
        /// s_buildFailed stops Build from being retried after one failure; s_loggedHammer makes
        /// SyncHammer log its state at least once.
        /// </summary>
        private static bool s_buildFailed, s_loggedHammer;
        private static string s_lastCost;        // change-detect for the log
        /// <summary>
        /// When set, SyncHammer takes the piece off every build table even if the config flag is
        /// on.
        /// </summary>
        internal static bool Bypass;
        /// <summary>
        /// When set, Ours returns false for every ladder, so the climb-down behaviour is switched
        /// off.
        /// </summary>
        internal static bool DownBypass;
        internal static bool FallResetBypass;
        internal static bool LinecastBypass;
        internal static bool LiquidBypass;
        /// <summary>
        /// Set while the template prefab is absent from the scene, which makes Again run a full
        /// Register.
        /// </summary>
        internal static bool TemplateMissing;
        /// <summary>
        /// True when Build used the stretched fallback shape instead of the 8-rung mesh.
        /// </summary>
        internal static bool Fallback;
        internal static string LastRefusal;  // the last ClimbDown's reason
        internal static GameObject Clone { get { return s_clone; } }
        /// <summary>
        /// Front face z and centre x of the ladder in its own space; ClimbDown aims its floor
        /// probes from these.
        /// </summary>
        internal static float SlabMinZ { get { return s_slabMinZ; } }
        internal static float SlabX { get { return s_slabX; } }
        internal static bool Enabled
        {
            // Read on every SyncHammer call, so a config change takes effect on the next Register
            // or Again.
            get { return PrireTo.BalanceExtra.Flag("pieces", "ladder_6m", true); }
        }

        /// <summary>
        /// Scales a height about Foot: with Foot -1 and Scale 1.5, y 1 maps to -1 + 1.5 x (1 - -1)
        /// = 2, while y -1 stays at -1.
        /// </summary>
        internal static float MapY(float y)
        {
            return Foot + Scale * (y - Foot);
        }

        /// <summary>
        /// Layer mask built lazily on first use and cached; -1 in s_mask means not yet built.
        /// WalkMask falls back to it.
        /// </summary>
        internal static int Mask
        {
            get
            {
                if (s_mask == -1)
                    s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                return s_mask;
            }
        }

        /// <summary>
        /// Safe to call repeatedly: the clone is built once, re-added when the scene changes or has
        /// lost it, and cost and build-table placement are refreshed each call.
        /// </summary>
        internal static void Register(ZNetScene scene)
        {
            if (scene == null) return;
            GameObject orig = scene.GetPrefab(Template);
            if (orig == null)
            {
                // Warns only once per scene while the template stays absent, and remembers the
                // scene so the next call can see it changed.
                if (!TemplateMissing || s_scene != scene)
                    QualityOfLifePlugin.Log.LogWarning("Wood Ladder 6m: Balrond Furniture Reborn's " + Template
                        + " is NOT in this scene (BFR missing, renamed, or registered after us) - no 6 m ladder until it is.");
                TemplateMissing = true;
                s_scene = scene;
                return;
            }
            TemplateMissing = false;
            // After a failed build nothing is retried, so every later call returns at the next
            // line.
            if (s_clone == null && !s_buildFailed) Build(orig);
            if (s_clone == null) return;
            // The clone goes into both the prefab list and the name-hash dictionary, which is read
            // by reflection; if that field cannot be found, only the list is updated.
            if (s_scene != scene || !scene.m_prefabs.Contains(s_clone))
            {
                Dictionary<int, GameObject> named = s_named != null
                    ? s_named.GetValue(scene) as Dictionary<int, GameObject> : null;
                int hash = Name.GetStableHashCode();
                GameObject other;
                // A different prefab already stored under the same name hash wins; the clone is
                // then left out of this scene entirely.
                if (named != null && named.TryGetValue(hash, out other) && other != null && other != s_clone)
                {
                    QualityOfLifePlugin.Log.LogWarning("Wood Ladder 6m: another mod already has a prefab called "
                        + Name + " - left alone.");
                    return;
                }
                if (named != null) named[hash] = s_clone;
                if (!scene.m_prefabs.Contains(s_clone)) scene.m_prefabs.Add(s_clone);
                s_scene = scene;
            }
            // Runs on every successful call, including when the clone was already registered, so
            // template changes made later are picked up.
            Refresh(orig);
            SyncHammer();
        }

        /// <summary>
        /// Clones the template, swaps in the taller mesh or stretches the parts, raises the climb
        /// target and upper snap points, and records the front face; any exception marks the build
        /// as failed for good.
        /// </summary>
        private static void Build(GameObject orig)
        {
            try
            {
                // The holder is made once and kept across scene loads, so the clone parented under
                // it survives a scene change and stays inactive.
                if (s_holder == null)
                {
                    s_holder = new GameObject("ZalneNex_LadderSix");
                    s_holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(s_holder);
                }
                // Parenting under the already inactive holder means the clone is never active
                // while it is being changed.
                GameObject clone = UnityEngine.Object.Instantiate(orig, s_holder.transform);
                clone.name = Name;
                Piece piece = clone.GetComponent<Piece>();
                WearNTear wear = clone.GetComponent<WearNTear>();
                Ladder ladder = clone.GetComponent<Ladder>();
                // The climb target must sit inside the clone; otherwise moving it would move a
                // transform outside the clone and not the clone's own.
                if (piece == null || ladder == null || ladder.m_targetPos == null
                    || !ladder.m_targetPos.IsChildOf(clone.transform))
                {
                    UnityEngine.Object.DestroyImmediate(clone);
                    s_buildFailed = true;
                    QualityOfLifePlugin.Log.LogWarning("Wood Ladder 6m: " + Template
                        + " has no Piece / Ladder / climb target of its own - not built.");
                    return;
                }
                Transform root = clone.transform;
                int parts = 0, moved = 0, snaps = 0;

                // Only filters sharing the first non-null mesh found are collected; parts with any
                // other mesh are left unchanged.
                Mesh shared = null;
                List<MeshFilter> filters = new List<MeshFilter>();
                foreach (MeshFilter mf in clone.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf.sharedMesh == null) continue;
                    if (shared == null) shared = mf.sharedMesh;
                    // The first mesh found decides which filters get the new mesh and which
                    // MeshColliders are switched to it.
                    if (mf.sharedMesh == shared) filters.Add(mf);
                }

                string why = shared == null ? "no mesh" : null;
                // s_mesh is built once and reused; if SixMesh returns null, why carries its reason
                // into the warning below.
                if (shared != null && s_mesh == null) s_mesh = SixMesh(shared, out why);
                if (s_mesh != null)
                {
                    Fallback = false;
                    foreach (MeshFilter mf in filters)
                    {
                        mf.sharedMesh = s_mesh;
                        parts++;
                    }
                    // Colliders using the same mesh get the taller one too, so the collision shape
                    // matches what is drawn.
                    foreach (MeshCollider mc in clone.GetComponentsInChildren<MeshCollider>(true))
                        if (mc.sharedMesh == shared) mc.sharedMesh = s_mesh;
                }
                else
                {
                    // In the fallback, Stretch moves and scales each top-level mesh or collider
                    // part by Scale about Foot.
                    Fallback = true;
                    QualityOfLifePlugin.Log.LogWarning("Wood Ladder 6m: Balrond's ladder model is not the one this was made for ("
                        + why + ") - using the 2.0.1 shape (stretched x1.5, no part above the upper floor).");
                    parts = Stretch(root);
                }

                // The climb target's height is set in the ladder's own space, so the piece's
                // rotation and position do not matter; x is kept from the template.
                Vector3 target = root.InverseTransformPoint(ladder.m_targetPos.position);
                target.y = TopY;
                if (!Fallback) target.z = TargetZ;
                ladder.m_targetPos.position = root.TransformPoint(target);

                // Snap points inside the climb target are skipped; the others are counted, and
                // only those above y -0.5 are lifted, so foot snap points stay at the floor.
                foreach (Transform t in clone.GetComponentsInChildren<Transform>(true))
                {
                    if (t == root || !t.gameObject.CompareTag(SnapTag) || t.IsChildOf(ladder.m_targetPos)) continue;
                    snaps++;
                    Vector3 local = root.InverseTransformPoint(t.position);
                    if (local.y <= -0.5f) continue;
                    local.y = TopY;
                    t.position = root.TransformPoint(local);
                    moved++;
                }
                // Mesh and transform changes above alter the renderers' extents, so each
                // LODGroup's bounds are recomputed.
                foreach (LODGroup lod in clone.GetComponentsInChildren<LODGroup>(true))
                    lod.RecalculateBounds();

                // Besides returning the highest point for the log, Slab stores the front face
                // values ClimbDown probes from.
                float top = Slab(root, filters);
                piece.m_name = DisplayName;
                piece.m_description = "";
                if (wear != null) wear.m_health = Health;
                // This component marks a ladder as one of these clones; Ours checks for it.
                clone.AddComponent<LadderSixDown>();
                s_clone = clone;

                Vector3 tp = root.InverseTransformPoint(ladder.m_targetPos.position);
                CultureInfo ci = CultureInfo.InvariantCulture;
                QualityOfLifePlugin.Log.LogInfo("Wood Ladder 6m: built " + Name + " from " + Template + " ("
                    + (Fallback
                        ? parts + " part(s) stretched x" + Scale.ToString("0.0", ci)
                        : parts + " part(s) given the 8-rung mesh (" + s_mesh.vertexCount + " vertices)")
                    + ", top y " + top.ToString("0.000", ci)
                    + ", climb target (" + tp.x.ToString("0.00", ci) + ", " + tp.y.ToString("0.00", ci)
                    + ", " + tp.z.ToString("0.00", ci) + "), " + moved + " of " + snaps
                    + " snap point(s) moved to y " + TopY.ToString("0", ci) + "; E near the top climbs down).");
            }
            catch (Exception e)
            {
                // A failed build is never retried, so a broken template is reported once instead
                // of on every Register.
                s_buildFailed = true;
                QualityOfLifePlugin.Log.LogWarning("Wood Ladder 6m could not be built: " + e);
            }
        }

        /// <summary>
        /// Height of t above the root, measured along the root's own up axis.
        /// </summary>
        internal static float Rel(Transform root, Transform t)
        {
            return root.InverseTransformPoint(t.position).y;
        }

        /// <summary>
        /// Converts all eight corners of each filter's mesh bounds into root space and takes the
        /// overall front-most z, the x extent and the highest y.
        /// </summary>
        private static float Slab(Transform root, List<MeshFilter> filters)
        {
            float minZ = float.MaxValue, minX = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue;
            foreach (MeshFilter mf in filters)
            {
                if (mf == null || mf.sharedMesh == null) continue;
                Bounds b = mf.sharedMesh.bounds;
                // Bits 0, 1 and 2 of corner choose min or max for x, y and z, so the eight values
                // cover every corner of the box.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 c = new Vector3((corner & 1) == 0 ? b.min.x : b.max.x,
                        (corner & 2) == 0 ? b.min.y : b.max.y,
                        (corner & 4) == 0 ? b.min.z : b.max.z);
                    Vector3 p = root.InverseTransformPoint(mf.transform.TransformPoint(c));
                    minZ = Mathf.Min(minZ, p.z);
                    minX = Mathf.Min(minX, p.x);
                    maxX = Mathf.Max(maxX, p.x);
                    maxY = Mathf.Max(maxY, p.y);
                }
            }
            // The front face is stored only when it lies between -1 and 0 in root space; otherwise
            // the defaults or an earlier value stay in use.
            if (minZ < float.MaxValue && minZ < 0f && minZ > -1f)
            {
                s_slabMinZ = minZ;
                s_slabX = (minX + maxX) * 0.5f;
            }
            return maxY;
        }

        /// <summary>
        /// Moves each part's position and stretches its y scale by Scale, returning how many parts
        /// changed. Parts are only those holding a MeshFilter or Collider.
        /// </summary>
        private static int Stretch(Transform root)
        {
            int count = 0;
            List<Transform> done = new List<Transform>();
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t == root) continue;
                if (t.GetComponent<MeshFilter>() == null && t.GetComponent<Collider>() == null) continue;
                bool underDone = false;
                // A part whose ancestor was already stretched is skipped, because the parent's
                // change already carries it and changing it again would double the stretch.
                for (Transform up = t.parent; up != null && up != root; up = up.parent)
                {
                    if (done.Contains(up))
                    {
                        underDone = true;
                        break;
                    }
                }
                if (underDone) continue;
                // The new height is computed in root space through MapY and written back as a
                // world position, so the root's own rotation and scale are allowed for.
                Vector3 local = root.InverseTransformPoint(t.position);
                local.y = MapY(local.y);
                t.position = root.TransformPoint(local);
                Vector3 scale = t.localScale;
                scale.y *= Scale;
                t.localScale = scale;
                done.Add(t);
                count++;
            }
            return count;
        }

        /// <summary>
        /// Union-find root lookup with path halving: each step points a node at its grandparent,
        /// which keeps later lookups short.
        /// </summary>
        private static int Find(int[] parent, int a)
        {
            while (parent[a] != a)
            {
                // This rewrite only shortens paths; every node in the chain still reaches the same
                // root.
                parent[a] = parent[parent[a]];
                a = parent[a];
            }
            return a;
        }

        /// <summary>
        /// Merges the two sets by pointing a's root at b's root; calling it on vertices that are
        /// already joined does nothing.
        /// </summary>
        private static void Union(int[] parent, int a, int b)
        {
            int ra = Find(parent, a);
            int rb = Find(parent, b);
            if (ra != rb) parent[ra] = rb;
        }

        /// <summary>
        /// Builds an 8-rung mesh from the 5-rung model by copying rungs 1 to 3 one span higher and
        /// lifting the rails' upper halves. It returns null and sets why unless the mesh matches
        /// the expected layout exactly.
        /// </summary>
        private static Mesh SixMesh(Mesh src, out string why)
        {
            why = null;
            // Vertex and triangle arrays can only be read from a mesh marked readable.
            if (!src.isReadable)
            {
                why = "mesh '" + src.name + "' is not readable";
                return null;
            }
            // All triangles are read as one list and written back as one, so a mesh with more
            // submeshes is refused.
            if (src.subMeshCount != 1)
            {
                why = "mesh '" + src.name + "' has " + src.subMeshCount + " submeshes";
                return null;
            }
            Vector3[] verts = src.vertices;
            int[] tris = src.triangles;
            int count = verts.Length;

            // group the vertices into connected parts (shared triangles or equal positions)
            int[] parent = new int[count];
            for (int v = 0; v < count; v++) parent[v] = v;
            // Each triangle joins its three vertices, so every piece of geometry built from
            // connected triangles becomes one part.
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                Union(parent, tris[t], tris[t + 1]);
                Union(parent, tris[t], tris[t + 2]);
            }
            // Vertices at the same rounded position are also joined; rounding to 1/10000 of a unit
            // joins split vertices whose floats differ slightly.
            Dictionary<Vector3, int> seen = new Dictionary<Vector3, int>();
            for (int v = 0; v < count; v++)
            {
                Vector3 key = new Vector3(Mathf.Round(verts[v].x * 10000f), Mathf.Round(verts[v].y * 10000f),
                    Mathf.Round(verts[v].z * 10000f));
                int first;
                if (seen.TryGetValue(key, out first)) Union(parent, v, first);
                else seen[key] = v;
            }
            // Each part collects its vertex indices and its lowest and highest y in mesh space.
            Dictionary<int, Part> byRoot = new Dictionary<int, Part>();
            for (int v = 0; v < count; v++)
            {
                int r = Find(parent, v);
                Part part;
                if (!byRoot.TryGetValue(r, out part))
                {
                    part = new Part();
                    byRoot[r] = part;
                }
                part.Verts.Add(v);
                part.Lo = Mathf.Min(part.Lo, verts[v].y);
                part.Hi = Mathf.Max(part.Hi, verts[v].y);
            }

            // A part more than 1 unit tall counts as a rail; anything shorter counts as a rung.
            List<Part> rails = new List<Part>();
            List<Part> rungs = new List<Part>();
            foreach (Part part in byRoot.Values)
            {
                if (part.Hi - part.Lo > 1f) rails.Add(part);
                else rungs.Add(part);
            }
            // The mesh counts as expected only with 86 vertices in 2 rails of 18 and 5 rungs of
            // 10.
            bool expected = count == ModelVerts && rails.Count == 2 && rungs.Count == 5;
            foreach (Part rail in rails)
                if (rail.Verts.Count != RailVerts) expected = false;
            foreach (Part rung in rungs)
                if (rung.Verts.Count != RungVerts) expected = false;
            if (!expected)
            {
                why = "mesh '" + src.name + "': " + count + " vertices, " + rails.Count + " rail(s), "
                    + rungs.Count + " rung(s); expected 86 = 2 x 18 + 5 x 10";
                return null;
            }
            // After sorting, index 0 is the lowest rung and index 4 the highest.
            rungs.Sort((a, b) => a.Mid.CompareTo(b.Mid));
            // Example with rungs at 0, 0.5, 1.0, 1.5 and 2.0: span is 2.0, so copies of rungs 1 to
            // 3 land at 2.5, 3.0 and 3.5, and lift is 1.5 + 2.0 - 2.0 = 1.5, the rise from the old
            // top rung to the new one at 3.5.
            float span = rungs[4].Mid - rungs[0].Mid;
            float lift = rungs[3].Mid + span - rungs[4].Mid;
            if (span <= 0f || lift <= 0f)
            {
                why = "rung order";
                return null;
            }

            // Maps each vertex to its rung index after sorting, or -1 for rail vertices.
            int[] rungOf = new int[count];
            for (int v = 0; v < count; v++) rungOf[v] = -1;
            for (int r = 0; r < rungs.Count; r++)
                foreach (int v in rungs[r].Verts) rungOf[v] = r;

            Vector3[] normals = src.normals;
            Vector4[] tangents = src.tangents;
            Vector2[] uv = src.uv;
            Vector2[] uv2 = src.uv2;
            Color[] colors = src.colors;
            // Three rungs of 10 vertices are added, so the expected model grows from 86 to 116
            // vertices.
            int total = count + 3 * RungVerts;
            Vector3[] newVerts = new Vector3[total];
            // An attribute is carried over only if the source has one value per vertex; otherwise
            // the new mesh leaves it out.
            Vector3[] newNormals = normals != null && normals.Length == count ? new Vector3[total] : null;
            Vector4[] newTangents = tangents != null && tangents.Length == count ? new Vector4[total] : null;
            Vector2[] newUv = uv != null && uv.Length == count ? new Vector2[total] : null;
            Vector2[] newUv2 = uv2 != null && uv2.Length == count ? new Vector2[total] : null;
            Color[] newColors = colors != null && colors.Length == count ? new Color[total] : null;

            // The original vertices keep their indices, so the source triangle list stays valid
            // for the new mesh.
            for (int v = 0; v < count; v++)
            {
                newVerts[v] = verts[v];
                if (newNormals != null) newNormals[v] = normals[v];
                if (newTangents != null) newTangents[v] = tangents[v];
                if (newUv != null) newUv[v] = uv[v];
                if (newUv2 != null) newUv2[v] = uv2[v];
                if (newColors != null) newColors[v] = colors[v];
            }

            // the rails' upper halves go up so the top rung lands one span higher
            foreach (Part rail in rails)
                foreach (int v in rail.Verts)
                    if (verts[v].y > rail.Mid) newVerts[v].y += lift;

            // rungs 1..3 are copied one span up
            int next = count;
            Dictionary<int, int> copyOf = new Dictionary<int, int>();
            // Rung 4 keeps its place; rungs 1 to 3 are copied, so the new mesh has 8 rungs.
            for (int r = 1; r <= 3; r++)
            {
                foreach (int v in rungs[r].Verts)
                {
                    copyOf[v] = next;
                    newVerts[next] = verts[v] + new Vector3(0f, span, 0f);
                    if (newNormals != null) newNormals[next] = normals[v];
                    if (newTangents != null) newTangents[next] = tangents[v];
                    if (newUv != null) newUv[next] = uv[v];
                    if (newUv2 != null) newUv2[next] = uv2[v];
                    if (newColors != null) newColors[next] = colors[v];
                    next++;
                }
            }
            // The new triangle list starts with every original triangle and then adds the copies.
            List<int> newTris = new List<int>(tris);
            // The first vertex alone decides whether a triangle belongs to a copied rung; all
            // three are in the same part, since triangles joined their vertices.
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int r = rungOf[tris[t]];
                if (r < 1 || r > 3) continue;
                newTris.Add(copyOf[tris[t]]);
                newTris.Add(copyOf[tris[t + 1]]);
                newTris.Add(copyOf[tris[t + 2]]);
            }

            // Triangles are assigned after vertices because Unity checks triangle indices against
            // the vertex count already set.
            Mesh mesh = new Mesh();
            mesh.name = "ladder_6m_dh";
            mesh.vertices = newVerts;
            if (newNormals != null) mesh.normals = newNormals;
            if (newTangents != null) mesh.tangents = newTangents;
            if (newUv != null) mesh.uv = newUv;
            if (newUv2 != null) mesh.uv2 = newUv2;
            if (newColors != null) mesh.colors = newColors;
            mesh.triangles = newTris.ToArray();
            mesh.RecalculateBounds();
            // This flag stops Unity from unloading the mesh as unused, because it lives only in
            // code and in the inactive clone.
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return mesh;
        }

        /// <summary>
        /// Casts straight down 3.2 m from from and picks the highest hit that faces mostly upward
        /// (normal y above 0.7) and lies no higher than LandTop in root space.
        /// </summary>
        internal static bool LandingHit(Transform root, Vector3 from, int mask, out RaycastHit best)
        {
            best = default(RaycastHit);
            bool found = false;
            foreach (RaycastHit hit in Physics.RaycastAll(from, Vector3.down, 3.2f, mask, QueryTriggerInteraction.Ignore))
            {
                // The upward-normal check rejects walls and steep faces, and the LandTop check
                // rejects hits on the upper floor.
                if (hit.normal.y <= 0.7f || root.InverseTransformPoint(hit.point).y > LandTop) continue;
                if (!found || hit.point.y > best.point.y)
                {
                    best = hit;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// True when the character is at or above the climb target's height minus TopSlack, in the
        /// ladder's own space, and is within use distance of the target and nearer to it than to
        /// the ladder's root.
        /// </summary>
        internal static bool NearTop(Ladder l, Character c)
        {
            if (l == null || c == null || l.m_targetPos == null) return false;
            Vector3 pos = c.transform.position;
            Transform root = l.transform;
            // Comparing heights in root space keeps the check correct whatever way the ladder
            // faces.
            if (root.InverseTransformPoint(pos).y < root.InverseTransformPoint(l.m_targetPos.position).y - TopSlack)
                return false;
            float toTop = Vector3.Distance(pos, l.m_targetPos.position);
            float toFoot = Vector3.Distance(pos, root.position);
            // Requiring the top to be nearer than the root separates standing at the top from
            // standing at the foot.
            return toTop < l.m_useDistance && toTop < toFoot;
        }

        /// <summary>
        /// Each distinct message is logged only the first time, because s_warned remembers it.
        /// </summary>
        private static void WarnOnce(string message)
        {
            if (s_warned.Add(message))
                QualityOfLifePlugin.Log.LogWarning("Wood Ladder 6m: " + message);
        }

        /// <summary>
        /// Returns a refusal text starting with "water" or "lava" when the landing is too deep in
        /// liquid or is on lava, or null otherwise. ClimbDown relies on those first words to choose
        /// its message.
        /// </summary>
        internal static string LiquidAt(RaycastHit hit)
        {
            if (LiquidBypass) return null;
            try
            {
                if (s_liquidLevel != null && s_liquidAll != null)
                {
                    float level = (float)s_liquidLevel.Invoke(null,
                        new object[] { hit.point + Vector3.up * 0.05f, 0f, s_liquidAll });
                    // Levels at or below -9000 mean no liquid here; example: a level 0.8 above the
                    // hit point is 0.8 m deep, over KneeDepth 0.5, so it refuses.
                    if (level > -9000f && level - hit.point.y > KneeDepth)
                        return "water " + (level - hit.point.y).ToString("0.0", CultureInfo.InvariantCulture)
                            + " m deep at the foot of the ladder";
                }
                else
                    WarnOnce("Floating.GetLiquidLevel(Vector3, float, LiquidType) not found in this game version - climbing down does not check for water / tar.");

                // The lava check only applies when the floor that was hit is terrain carrying a
                // Heightmap.
                Heightmap hm = hit.collider != null ? hit.collider.GetComponent<Heightmap>() : null;
                if (hm != null && s_isLava != null && (bool)s_isLava.Invoke(hm, new object[] { hit.point, 0.6f }))
                    return "lava at the foot of the ladder";
                if (hm != null && s_isLava == null)
                    WarnOnce("Heightmap.IsLava(Vector3, float) not found in this game version - climbing down does not check for lava.");
            }
            catch (Exception e) { PrireTo.Quiet.Once("LadderSix: liquid check", e); }
            return null;
        }

        /// <summary>
        /// True only for clones carrying LadderSixDown, and never while DownBypass is set.
        /// </summary>
        internal static bool Ours(Ladder l) { return l != null && !DownBypass && l.GetComponent<LadderSixDown>() != null; }

        /// <summary>
        /// Builds a mask of the listed layers that the player's collider layer actually collides
        /// with, so the checks match what blocks the player. It falls back to Mask without a player
        /// or when no listed layer applies.
        /// </summary>
        internal static int WalkMask(Player p)
        {
            int layer = p != null ? p.gameObject.layer : -1;
            CapsuleCollider cap = p != null ? p.GetCollider() : null;
            if (cap != null) layer = cap.gameObject.layer;
            if (layer < 0) return Mask;
            int mask = 0;
            foreach (string name in new string[] { "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "blocker" })
            {
                int other = LayerMask.NameToLayer(name);
                // A layer whose collisions with the player's layer are ignored cannot block the
                // player, so it is left out.
                if (other >= 0 && !Physics.GetIgnoreLayerCollision(layer, other)) mask |= 1 << other;
            }
            return mask == 0 ? Mask : mask;
        }

        /// <summary>
        /// Tries two landing spots in front of the ladder foot, nearer first, and moves the player
        /// to the first that passes every check. On failure it stores the last reason in
        /// LastRefusal and shows a message.
        /// </summary>
        internal static bool ClimbDown(Player p, Ladder l)
        {
            LastRefusal = null;
            Transform root = l.transform;
            float radius = 0.4f;
            float height = 1.85f;
            float bottom = 0f;
            // The defaults cover a player without a capsule; with one, size comes from its radius
            // and height times the transform's world scale.
            CapsuleCollider cap = p.GetCollider();
            if (cap != null)
            {
                Vector3 scale = cap.transform.lossyScale;
                radius = cap.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
                height = Mathf.Max(cap.height * Mathf.Abs(scale.y), 2f * radius);
                // bottom is how far the capsule's lowest point sits above the player's position;
                // it is negative if the capsule reaches below it.
                bottom = cap.transform.TransformPoint(cap.center).y - p.transform.position.y - height * 0.5f;
            }
            int mask = WalkMask(p);
            // Example with the default front face z -0.122 and radius 0.4: the nearer probe is at
            // z -0.672 and the second at -1.022, so the player clears the ladder.
            float near = s_slabMinZ - (radius + 0.15f);
            string why = "no floor at the foot of the ladder";
            // Each failure records its reason and moves on, so the message shows why the last spot
            // tried failed.
            foreach (float z in new float[] { near, near - 0.35f })
            {
                RaycastHit hit;
                // Probing from y 1.2 in root space searches down to about y -2.0, finding floors a
                // little above or below the ladder's base.
                if (!LandingHit(root, root.TransformPoint(new Vector3(s_slabX, 1.2f, z)), mask, out hit))
                {
                    why = "no floor at the foot of the ladder";
                    continue;
                }
                Vector3 floor = hit.point;
                LastLanding = (hit.collider != null
                        ? hit.collider.name + " (layer " + LayerMask.LayerToName(hit.collider.gameObject.layer) + ")"
                        : "?")
                    + " at root y " + root.InverseTransformPoint(floor).y.ToString("0.00", CultureInfo.InvariantCulture);

                // Non-terrain layers are checked from 0.05 above the floor; terrain is checked
                // from StepUp higher, so a slope rising beside the landing is not counted as an
                // obstacle.
                int terrain = LayerMask.GetMask("terrain");
                // radius - 0.02 leaves a small margin so a capsule just touching a wall does not
                // count as blocked.
                if (Physics.CheckCapsule(floor + Vector3.up * (bottom + radius + 0.05f),
                        floor + Vector3.up * Mathf.Max(bottom + height - radius, bottom + radius + 0.05f),
                        radius - 0.02f, mask & ~terrain, QueryTriggerInteraction.Ignore)
                    || (mask & terrain) != 0 && Physics.CheckCapsule(floor + Vector3.up * (bottom + radius + StepUp),
                        floor + Vector3.up * Mathf.Max(bottom + height - radius, bottom + radius + StepUp),
                        radius - 0.02f, terrain, QueryTriggerInteraction.Ignore))
                {
                    why = "no room for the player at the foot of the ladder";
                    continue;
                }
                // The line check runs 1 m above the landing, from just in front of the ladder's
                // face out to the probe's z, so a wall or rail between them refuses the spot.
                float floorY = root.InverseTransformPoint(floor).y;
                Vector3 from = root.TransformPoint(new Vector3(s_slabX, floorY + 1f, s_slabMinZ - 0.06f));
                Vector3 to = root.TransformPoint(new Vector3(s_slabX, floorY + 1f, z));
                if (!LinecastBypass && Physics.Linecast(from, to, mask, QueryTriggerInteraction.Ignore))
                {
                    why = "something between the ladder and the landing";
                    continue;
                }
                string wet = LiquidAt(hit);
                if (wet != null)
                {
                    why = wet;
                    continue;
                }

                // The player is placed 0.02 above the hit point so the feet do not start inside
                // the floor.
                Vector3 spot = floor + Vector3.up * 0.02f;
                Vector3 dir = root.forward;
                dir.y = 0f;
                dir = dir.sqrMagnitude < 0.01f ? Vector3.forward : dir.normalized;
                p.transform.position = spot;
                p.transform.rotation = Quaternion.LookRotation(dir);
                p.SetLookDir(dir, 0f);
                // Colliders are synced right away so physics queries in this frame see the player
                // at the new spot.
                Physics.SyncTransforms();
                Rigidbody body = s_body != null ? s_body.GetValue(p) as Rigidbody : null;
                if (body != null) body.linearVelocity = Vector3.zero;
                // The reflected field is written to the landing height unless FallResetBypass is
                // set or the field was not found.
                if (!FallResetBypass && s_maxAir != null) s_maxAir.SetValue(p, spot.y);
                return true;
            }
            // Only reached when both probes failed; why holds the last reason, or the no-floor
            // text.
            LastRefusal = why;
            p.Message(MessageHud.MessageType.Center,
                why.StartsWith("water") || why.StartsWith("lava") ? WetText : BlockedText, 0, null, false);
            return false;
        }

        /// <summary>
        /// Copies category, icon and crafting station from the template to the clone, and builds a
        /// cost unless the balance data names its own cost for this piece.
        /// </summary>
        internal static void Refresh(GameObject orig)
        {
            if (s_clone == null || orig == null) return;
            Piece src = orig.GetComponent<Piece>();
            Piece dst = s_clone.GetComponent<Piece>();
            if (src == null || dst == null) return;
            dst.m_category = src.m_category;
            if (src.m_icon != null) dst.m_icon = src.m_icon;
            dst.m_craftingStation = src.m_craftingStation;
            PrireTo.Balance balance = PrireTo.Balance.Current;
            // Returning here leaves the cost to the balance data; category, icon and station are
            // still copied.
            if (balance != null && balance.Costs != null && balance.Costs.ContainsKey(Name)) return;
            if (src.m_resources == null || src.m_resources.Length == 0) return;
            List<Piece.Requirement> reqs = new List<Piece.Requirement>();
            List<string> notes = new List<string>();
            foreach (Piece.Requirement r in src.m_resources)
            {
                if (r == null || r.m_resItem == null) continue;
                Piece.Requirement req = new Piece.Requirement();
                req.m_resItem = r.m_resItem;
                // Example: a template amount of 10 becomes ceil(10 x 1.75) = ceil(17.5) = 18;
                // per-level amounts are copied unchanged.
                req.m_amount = Mathf.CeilToInt(r.m_amount * CostScale);
                req.m_amountPerLevel = r.m_amountPerLevel;
                req.m_recover = true;
                reqs.Add(req);
                notes.Add(r.m_resItem.gameObject.name + " " + r.m_amount + " -> " + req.m_amount);
            }
            dst.m_resources = reqs.ToArray();
            string cost = string.Join(", ", notes.ToArray());
            // The cost is logged only when its text changes, so repeated Refresh calls do not fill
            // the log.
            if (cost != s_lastCost)
            {
                s_lastCost = cost;
                QualityOfLifePlugin.Log.LogInfo("Wood Ladder 6m: cost = the 4 m's x"
                    + CostScale.ToString("0.00", CultureInfo.InvariantCulture) + " rounded up: " + cost + ".");
            }
        }

        /// <summary>
        /// Looks in the Hammer's table first, then in each item's table, and returns the first that
        /// lists the template, or null if none does.
        /// </summary>
        internal static PieceTable TableOf(GameObject orig)
        {
            if (ObjectDB.instance == null || orig == null) return null;
            PieceTable hammer = TableOfItem(ObjectDB.instance.GetItemPrefab("Hammer"));
            if (hammer != null && hammer.m_pieces != null && hammer.m_pieces.Contains(orig)) return hammer;
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                PieceTable table = TableOfItem(item);
                if (table != null && table.m_pieces != null && table.m_pieces.Contains(orig)) return table;
            }
            return null;
        }

        /// <summary>
        /// Returns the piece table of an item prefab, or null when the object is not an item or has
        /// no shared data.
        /// </summary>
        private static PieceTable TableOfItem(GameObject g)
        {
            ItemDrop drop = g != null ? g.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return null;
            return drop.m_itemData.m_shared.m_buildPieces;
        }

        /// <summary>
        /// Places the clone right after the template on the template's build table when enabled,
        /// and removes it from every table when disabled or when the template is on none.
        /// </summary>
        internal static void SyncHammer()
        {
            if (ObjectDB.instance == null || s_clone == null || ZNetScene.instance == null) return;
            GameObject orig = ZNetScene.instance.GetPrefab(Template);
            PieceTable table = TableOf(orig);
            bool want = Enabled && !Bypass;
            bool changed = false;
            if (table != null && want)
            {
                // The wanted index is one past the template; if the clone is somewhere else it is
                // removed first, and the insert re-reads the template's index because removal may
                // have shifted it.
                int wanted = table.m_pieces.IndexOf(orig) + 1;
                int at = table.m_pieces.IndexOf(s_clone);
                if (at != wanted)
                {
                    if (at >= 0) table.m_pieces.RemoveAt(at);
                    table.m_pieces.Insert(table.m_pieces.IndexOf(orig) + 1, s_clone);
                    changed = true;
                }
            }
            // Removal runs on every table, so the clone leaves all build menus it was added to.
            if (!want || table == null)
            {
                foreach (GameObject item in ObjectDB.instance.m_items)
                {
                    PieceTable t = TableOfItem(item);
                    if (t != null && t.m_pieces != null && t.m_pieces.Remove(s_clone)) changed = true;
                }
            }
            // Logs on the first call and after each change, so a steady state is not logged again.
            if (changed || !s_loggedHammer)
            {
                s_loggedHammer = true;
                QualityOfLifePlugin.Log.LogInfo("Wood Ladder 6m: "
                    + (want
                        ? table != null ? "on the build menu right after the 4 m" : "registered, NOT on a build menu (the 4 m is on none)"
                        : "registered, NOT on the build menu ([pieces] ladder_6m is false)") + ".");
            }
            // The local player's list of available pieces is refreshed only when a table changed,
            // so the menu shows the update straight away.
            if (changed && Player.m_localPlayer != null && s_updateList != null)
            {
                try { s_updateList.Invoke(Player.m_localPlayer, null); }
                catch (Exception e) { PrireTo.Quiet.Once("LadderSix: UpdateAvailablePiecesList", e); }
            }
        }

        /// <summary>
        /// Runs a full Register when the clone is missing, the scene has changed or the template
        /// was absent; otherwise it only refreshes cost and build-table placement.
        /// </summary>
        internal static void Again()
        {
            if (ZNetScene.instance == null) return;
            if (s_clone == null || s_scene != ZNetScene.instance || TemplateMissing)
            {
                Register(ZNetScene.instance);
                return;
            }
            Refresh(ZNetScene.instance.GetPrefab(Template));
            SyncHammer();
        }

        /// <summary>
        /// Members found by reflection; each may be null, and every use checks for that first.
        /// </summary>
        private static readonly FieldInfo s_named = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        private static readonly MethodInfo s_updateList = AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");
        private static readonly FieldInfo s_maxAir = AccessTools.Field(typeof(Character), "m_maxAirAltitude");
        private static readonly FieldInfo s_body = AccessTools.Field(typeof(Character), "m_body");
        /// <summary>
        /// Front face defaults, used by ClimbDown until Slab stores measured values.
        /// </summary>
        private static float s_slabMinZ = -0.122f;
        private static float s_slabX = -0.51f;
        private static int s_mask = -1;
        /// <summary>
        /// Looked up by name at type load; when absent, s_liquidLevel and s_liquidAll stay null and
        /// the liquid check is skipped with a warning.
        /// </summary>
        private static readonly Type s_liquidType = AccessTools.TypeByName("LiquidType");
        private static readonly MethodInfo s_liquidLevel = s_liquidType != null
            ? AccessTools.Method(typeof(Floating), "GetLiquidLevel", new Type[] { typeof(Vector3), typeof(float), s_liquidType })
            : null;
        /// <summary>
        /// The "All" value is parsed only if the enum defines it; otherwise the depth check is
        /// skipped.
        /// </summary>
        private static readonly object s_liquidAll = s_liquidType != null && Enum.IsDefined(s_liquidType, "All")
            ? Enum.Parse(s_liquidType, "All") : null;
        private static readonly MethodInfo s_isLava = AccessTools.Method(typeof(Heightmap), "IsLava",
            new Type[] { typeof(Vector3), typeof(float) });
        /// <summary>
        /// Holds each warning already logged by WarnOnce.
        /// </summary>
        private static readonly HashSet<string> s_warned = new HashSet<string>();
        /// <summary>
        /// Describes the last floor ClimbDown found: collider name, layer and height in root space.
        /// </summary>
        internal static string LastLanding = "";

        /// <summary>
        /// One connected piece of the mesh: its vertex indices and y range in mesh space. Lo and Hi
        /// start at the extremes so the first vertex sets both.
        /// </summary>
        private sealed class Part
        {
            internal float Mid { get { return (Lo + Hi) * 0.5f; } }
            internal readonly List<int> Verts = new List<int>();
            internal float Lo = float.MaxValue;
            internal float Hi = float.MinValue;
        }
    }
}
