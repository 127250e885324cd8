using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using PrireTo;
using UnityEngine;

namespace CalvaTec
{
    // Fence widths: the clones of the plot fences and gates are checked against their originals
    // (width, end posts, snap points, cost, health, place on the build menu). Two gates are
    // spawned next to the player, opened and closed, and removed again.
    internal static class FenceSizesTest
    {
        // The width and the heights in numbers, invariant culture.
        private static string M(float f)
        {
            return f.ToString("0.000", CultureInfo.InvariantCulture);
        }

        // The model's width: the x-range over all its meshes in the piece's own space, the leaf
        // left aside.
        internal static float MeshSpan(GameObject go)
        {
            Transform root = go.transform;
            Transform leaf = FenceSizes.Leaf(go);
            float min = float.MaxValue, max = float.MinValue;
            foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                if (leaf != null && mf.transform.IsChildOf(leaf)) continue;
                FenceSizes.RangeX(mf.sharedMesh, root.worldToLocalMatrix * mf.transform.localToWorldMatrix,
                    out float a, out float b);
                min = Mathf.Min(min, a);
                max = Mathf.Max(max, b);
            }
            // With no usable mesh the sentinels stay at MaxValue/MinValue; max > min is then false
            // and the span is 0, never a huge negative number.
            return max > min ? max - min : 0f;
        }

        // The span between the two outermost box-collider corners along x. A leaf collider of a
        // gate is left aside: it does not belong to the fence's width.
        internal static float ColliderSpan(GameObject go)
        {
            Transform root = go.transform;
            // Which BoxCollider is the leaf (the door's), so it does not count towards the width.
            Transform leaf = FenceSizes.Leaf(go);
            float min = float.MaxValue, max = float.MinValue;
            foreach (BoxCollider bc in go.GetComponentsInChildren<BoxCollider>(true))
            {
                if (leaf != null && bc.transform.IsChildOf(leaf)) continue;
                // Each corner is taken into the root's space, so a rotated or scaled child
                // collider still counts with its true x-extent.
                Matrix4x4 local = root.worldToLocalMatrix * bc.transform.localToWorldMatrix;
                // Bits 0, 1 and 2 of i pick the sign on x, y and z, so the eight values of i cover
                // the eight corners of the box. For example, i = 5 gives (+, -, +).
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = bc.center + Vector3.Scale(bc.size * 0.5f, new Vector3(
                        (i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    float x = local.MultiplyPoint3x4(corner).x;
                    min = Mathf.Min(min, x);
                    max = Mathf.Max(max, x);
                }
            }
            // No colliders, or only leaf colliders, give 0.
            return max > min ? max - min : 0f;
        }

        // Widths of the post parts: per mesh and per part id, the x-range and the height over
        // that part's vertices. The parts at least 0.8 of the tallest part's height count as
        // posts, their x-extent is the width. Leaf meshes are left aside, each mesh counts once.
        internal static List<float> PostWidths(GameObject go)
        {
            Transform root = go.transform;
            Transform leaf = FenceSizes.Leaf(go);
            List<float> posts = new List<float>();
            HashSet<Mesh> done = new HashSet<Mesh>();
            foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = mf.sharedMesh;
                if (mesh == null || !mesh.isReadable) continue;
                if (leaf != null && mf.transform.IsChildOf(leaf)) continue;
                // A mesh shared by several filters adds its posts only once. Without this, a post
                // drawn twice would double in the list and the count comparison would fail.
                if (!done.Add(mesh)) continue;

                // The same local space as MeshSpan: the piece's own, so the sizes of the original
                // and the clone can be compared in metres.
                Matrix4x4 m = root.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                Vector3[] vv = mesh.vertices;
                int[] part = FenceSizes.Parts(mesh, vv);
                Dictionary<int, Vector4> boxes = new Dictionary<int, Vector4>(); // min x, max x, min y, max y, per id
                for (int i = 0; i < vv.Length; i++)
                {
                    Vector3 p = m.MultiplyPoint3x4(vv[i]);
                    // The first vertex of a part id seeds that part's box. Later vertices only
                    // widen it.
                    if (!boxes.TryGetValue(part[i], out Vector4 box))
                        box = new Vector4(p.x, p.x, p.y, p.y);
                    box.x = Mathf.Min(box.x, p.x);
                    box.y = Mathf.Max(box.y, p.x);
                    box.z = Mathf.Min(box.z, p.y);
                    box.w = Mathf.Max(box.w, p.y);
                    boxes[part[i]] = box;
                }
                // The tallest part's height sets the post threshold. For example, if the tallest
                // part is 2.0 m high, parts of 1.6 m or more count as posts, and lower rails and
                // boards do not.
                float depth = 0f;
                foreach (Vector4 box in boxes.Values) depth = Mathf.Max(depth, box.w - box.z);
                foreach (Vector4 box in boxes.Values)
                    if (box.w - box.z >= 0.8f * depth) posts.Add(box.y - box.x);
            }
            // The list is sorted so SameList can compare the original and the clone index by
            // index, whatever order the parts came in.
            posts.Sort();
            return posts;
        }

        // Two sorted lists equal within tol; empty lists never match.
        private static bool SameList(List<float> a, List<float> b, float tol)
        {
            // An empty list means nothing was measured, for instance an unreadable mesh. Treating
            // it as a mismatch keeps a failed measurement from passing the check.
            if (a.Count != b.Count || a.Count == 0) return false;
            for (int i = 0; i < a.Count; i++)
                if (Mathf.Abs(a[i] - b[i]) > tol) return false;
            return true;
        }

        private static string L(List<float> a)
        {
            List<string> parts = new List<string>();
            foreach (float f in a) parts.Add(M(f));
            return "[" + string.Join(", ", parts.ToArray()) + "]";
        }

        // Every snap point of the clone at an end at +-width/2, with the same count and heights
        // as the original's.
        private static bool SnapsAtEnds(GameObject clone, GameObject orig, float width, out string why)
        {
            Transform root = clone.transform;
            Transform oroot = orig.transform;
            List<string> at = new List<string>();
            List<float> heights = new List<float>();
            List<float> origHeights = new List<float>();
            bool ends = true;
            foreach (Transform t in clone.GetComponentsInChildren<Transform>(true))
            {
                if (!FenceSizes.IsSnap(root, t)) continue;
                Vector3 p = root.InverseTransformPoint(t.position);
                // Heights are rounded to millimetres so that tiny float noise does not reorder
                // equal heights after sorting.
                heights.Add((float)Math.Round(p.y, 3));
                at.Add("(" + M(p.x) + ", " + M(p.y) + ")");
                // Each point must lie within 1 cm of either end. With a width of 3, |x| must fall
                // between 1.49 and 1.51.
                if (Mathf.Abs(Mathf.Abs(p.x) - width * 0.5f) > 0.01f) ends = false;
            }
            foreach (Transform t in orig.GetComponentsInChildren<Transform>(true))
                if (FenceSizes.IsSnap(oroot, t))
                    origHeights.Add((float)Math.Round(oroot.InverseTransformPoint(t.position).y, 3));
            heights.Sort();
            origHeights.Sort();
            why = at.Count + " snap point(s) " + string.Join(" ", at.ToArray()) + " (original: "
                + origHeights.Count + ")";
            // The count and the heights must both match: SameList fails when one side has an extra
            // or missing snap point.
            return ends && SameList(heights, origHeights, 0.002f);
        }

        // The leaf length: the x-range of the leaf's meshes in the piece's own space.
        private static float LeafLength(GameObject go)
        {
            Transform root = go.transform;
            Transform leaf = FenceSizes.Leaf(go);
            // A piece without a leaf has a leaf length of 0.
            if (leaf == null) return 0f;
            float min = float.MaxValue, max = float.MinValue;
            foreach (MeshFilter mf in leaf.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                FenceSizes.RangeX(mf.sharedMesh, root.worldToLocalMatrix * mf.transform.localToWorldMatrix,
                    out float a, out float b);
                min = Mathf.Min(min, a);
                max = Mathf.Max(max, b);
            }
            return max > min ? max - min : 0f;
        }

        // How far the lowest snap point sits below the piece's own origin: a spawned test gate
        // is raised by this much, so it stands on the ground and not in it.
        internal static float Lift(GameObject prefab)
        {
            if (prefab == null) return 0f;
            Transform root = prefab.transform;
            // Starting at 0 means the lift is never negative: a piece whose snap points are all
            // above its origin is not lowered.
            float lowest = 0f;
            foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true))
                if (FenceSizes.IsSnap(root, t))
                    lowest = Mathf.Min(lowest, root.InverseTransformPoint(t.position).y);
            return -lowest;
        }

        // A world object removed through ZNetScene when it is networked, else destroyed.
        private static void Kill(GameObject go)
        {
            if (go == null) return;
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                // The scene destroy is done by the owner, so ownership is claimed first on a piece
                // owned elsewhere.
                if (!nv.IsOwner()) nv.ClaimOwnership();
                ZNetScene.instance.Destroy(go);
            }
            else UnityEngine.Object.Destroy(go);
        }
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check,
            Action<string, string> skip)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || ObjectDB.instance == null)
            {
                check("fencesizes", false, "needs a loaded world");
                yield break;
            }
            if (!FenceSizes.Enabled)
            {
                skip("fencesizes", "[pieces] fence_sizes is false in this balance file");
                yield break;
            }
            // The files may have been written since the last scan: the cost and health lines are
            // read at this point.
            FenceSizes.Again();
            GameObject p1 = scene.GetPrefab("wood_plot_1m_bal");
            GameObject p3 = scene.GetPrefab("wood_plot_3m_bal");
            GameObject pg = scene.GetPrefab("wood_plot_gate_bal");
            if (!check("fencesizes: Balrond's Plot Fence 1m / 3m / Gate are loaded",
                p1 != null && p3 != null && pg != null,
                "1m " + (p1 != null) + ", 3m " + (p3 != null) + ", gate " + (pg != null)
                + " (Balrond Constructions missing?)"))
                yield break;

            PieceTable table = LadderSix.TableOf(p3);
            check("fencesizes: Balrond's own Plot Fence 1m is on the build menu (the 1 m size already exists)",
                table != null && table.m_pieces.Contains(p1),
                table != null ? "1m at " + table.m_pieces.IndexOf(p1) + ", 3m at " + table.m_pieces.IndexOf(p3)
                    + ", gate at " + table.m_pieces.IndexOf(pg) : "the 3 m is on no build table");

            // Fail-first for the build gate: the very same pieces are off the menu while the
            // bypass is on (forced here, not waited for) - without it they are on, so the gate in
            // front of them is what the test below is about.
            FenceSizes.Bypass = true;
            FenceSizes.SyncHammer();
            bool hiddenWhileBypassed = true;
            foreach (FenceSpec spec in FenceSizes.Specs)
                if (spec.Clone != null && table != null && table.m_pieces.Contains(spec.Clone))
                    hiddenWhileBypassed = false;
            FenceSizes.Bypass = false;
            FenceSizes.SyncHammer();
            check("fencesizes: fail-first - with Bypass none of the new pieces is on the menu",
                hiddenWhileBypassed, "off " + hiddenWhileBypassed);

            PrireTo.Balance bal = PrireTo.Balance.Current;
            foreach (FenceSpec spec in FenceSizes.Specs)
            {
                string tag = "fencesizes " + spec.Name;
                GameObject orig = scene.GetPrefab(spec.Template);
                GameObject clone = scene.GetPrefab(spec.Name);
                bool registered = check(tag + ": registered in ZNetScene", clone != null && clone == spec.Clone,
                    clone != null ? "found (" + spec.Info + ")" : "missing");
                // An unregistered clone is skipped. All the later checks for it need the prefab.
                if (!registered) continue;
                // A clone scale of exactly 1 on x tells the rebuilt clone apart from a stretched
                // one.
                check(tag + ": built from rebuilt meshes (not the fallback stretch)",
                    !spec.Fallback && spec.Meshes.Count > 0 && Mathf.Abs(clone.transform.localScale.x - 1f) < 0.0001f,
                    spec.Info);

                Piece cp = clone.GetComponent<Piece>();
                Piece op = orig.GetComponent<Piece>();

                // The menu position, and that it did not leave its build category.
                GameObject after = scene.GetPrefab(spec.After);
                // When the spec's neighbour is absent or off the menu, the clone is expected right
                // after its template.
                if (after == null || table == null || !table.m_pieces.Contains(after)) after = orig;
                check(tag + ": on the build menu right after " + after.name + ", same category as "
                    + spec.Template + ", name \"" + spec.DisplayName + "\"",
                    table != null && table.m_pieces.IndexOf(clone) == table.m_pieces.IndexOf(after) + 1
                    && ArchTab.CategoryOk(cp, op) && cp.m_name == spec.DisplayName,
                    table != null ? after.name + " at " + table.m_pieces.IndexOf(after) + ", " + spec.Name
                        + " at " + table.m_pieces.IndexOf(clone) + ", category " + cp.m_category + " / "
                        + op.m_category + ", name " + cp.m_name : "no table");

                // The width: the snap span and the collider span within 2 cm of it, the model the
                // width plus the original's own overhang outside its snap points.
                float width = FenceSizes.SnapSpan(orig, out _, out _);
                float cloneWidth = FenceSizes.SnapSpan(clone, out _, out _);
                float origCol = ColliderSpan(orig);
                float cloneCol = ColliderSpan(clone);
                // The original's overhang is its model width minus its snap width. With a model of
                // 2.1 m and a snap span of 2.0 m, a 3 m clone's model should measure 3.1 m.
                float origExtra = MeshSpan(orig) - width;
                float cloneMesh = MeshSpan(clone);
                check(tag + ": width " + spec.Width.ToString("0", CultureInfo.InvariantCulture)
                    + " m (snap points and colliders within 2 cm; the model = the width + the original's own"
                    + " overhang " + M(origExtra) + " m, within 5 mm)",
                    Mathf.Abs(cloneWidth - spec.Width) <= 0.02f && Mathf.Abs(cloneCol - spec.Width) <= 0.02f
                    && Mathf.Abs(cloneMesh - (spec.Width + origExtra)) <= 0.005f,
                    "snap span " + M(cloneWidth) + ", collider span " + M(cloneCol) + ", model " + M(cloneMesh)
                    + " (original " + spec.Template + ": snap " + M(width) + ", collider " + M(origCol)
                    + ", model " + M(MeshSpan(orig)) + ")");

                // The clone's end posts against the original's; a copy of the original stretched
                // along x by the spec's scale must fail the same comparison.
                List<float> origPosts = PostWidths(orig);
                List<float> clonePosts = PostWidths(clone);
                GameObject holder = new GameObject("ZalneNex_FenceTest");
                // The holder is inactive, so the copy is created inactive and its game components
                // do not start up while it is measured.
                holder.SetActive(false);
                GameObject copy = UnityEngine.Object.Instantiate(orig, holder.transform);
                Vector3 scale = copy.transform.localScale;
                scale.x *= spec.Scale;
                copy.transform.localScale = scale;
                List<float> stretched = new List<float>();
                // PostWidths measures in the copy's own space, which cancels the root's x-scale.
                // Multiplying by Scale gives the stretched widths in metres.
                foreach (float f in PostWidths(copy))
                    stretched.Add(f * spec.Scale);
                // DestroyImmediate removes the holder and the copy before the next frame, so no
                // test object is left in the scene.
                UnityEngine.Object.DestroyImmediate(holder);
                check(tag + ": end posts as thick as the original's (fail-first: a plain x-stretch of the"
                    + " original is not)",
                    SameList(clonePosts, origPosts, 0.002f) && !SameList(stretched, origPosts, 0.002f),
                    "posts " + L(clonePosts) + ", original " + L(origPosts) + ", x-stretched " + L(stretched));

                // The snap points are at both ends.
                check(tag + ": snap points at the new ends (+-" + M(spec.Width * 0.5f)
                    + "), same count and heights as the original's",
                    SnapsAtEnds(clone, orig, spec.Width, out string snaps), snaps);

                // The cost: by the metre, unless a [cost] line owns it.
                bool managed = bal != null && bal.Costs != null && bal.Costs.ContainsKey(spec.Name);
                string want = FenceSizes.CostText(FenceSizes.MetreCost(spec, op.m_resources));
                string setting = spec.Gate ? (FenceSizes.GatesVanilla ? "the vanilla gate's Wood 2 / m + 1 nail / m" : "Wood 0.5 / m + 1 nail / m ([pieces] fence_gates_vanilla false)") : "Wood 0.5 / m";
                check(tag + ": cost = " + spec.Width.ToString("0", CultureInfo.InvariantCulture) + " m by the metre ("
                      + setting + ", rounded up: " + want + "), refunded",
                    managed || FenceSizes.CostText(cp.m_resources) == want && cp.m_resources.Length > 0,
                    "cost " + FenceSizes.CostText(cp.m_resources) + ", original " + FenceSizes.CostText(op.m_resources)
                    + (managed ? " ([cost] line owns it)" : ""));

                // The health: by the metre at the rate, or a [health] line's; the material is the
                // original's.
                WearNTear cw = clone.GetComponent<WearNTear>();
                WearNTear ow = orig.GetComponent<WearNTear>();
                float rate = FenceSizes.HealthRate(spec.Gate);
                float hp = bal != null && bal.Health != null && bal.Health.ContainsKey(spec.Name)
                         ? bal.Health[spec.Name] : Mathf.Ceil(spec.Width * rate - 0.001f);
                check(tag + ": health " + hp.ToString("0", CultureInfo.InvariantCulture) + " ("
                    + spec.Width.ToString("0", CultureInfo.InvariantCulture) + " m x "
                    + rate.ToString("0", CultureInfo.InvariantCulture) + " per metre)",
                    cw != null && Mathf.Abs(cw.m_health - hp) < 0.5f && cw.m_materialType == ow.m_materialType,
                    cw != null ? "health " + cw.m_health + ", material " + cw.m_materialType + " / "
                        + ow.m_materialType : "no WearNTear");

                // A gate: its door name, the hinge moved out by half the added width and the leaf
                // longer by the added width.
                if (spec.Gate)
                {
                    Door door = clone.GetComponentInChildren<Door>(true);
                    Transform leaf = FenceSizes.Leaf(clone);
                    Transform origLeaf = FenceSizes.Leaf(orig);
                    // The added width is the difference in size. A 2 m template widened to 3 m
                    // gives 1 m more leaf, and the hinge moves out by 0.5 m on its own side.
                    float pairs = spec.Width - spec.TemplateWidth;
                    // The sign of the original hinge's x gives the side the hinge moves out to.
                    float hinge = origLeaf != null ? FenceSizes.RootX(orig.transform, origLeaf.position) : 0f;
                    float hingeClone = leaf != null ? FenceSizes.RootX(clone.transform, leaf.position) : 0f;
                    float leafLen = LeafLength(orig);
                    float leafClone = LeafLength(clone);
                    check(tag + ": Doors and Windows, hover name \"" + spec.DisplayName + "\", hinge moved "
                        + M(Mathf.Sign(hinge) * pairs * 0.5f) + " m, leaf " + M(pairs) + " m longer",
                        (cp.m_usage & Piece.PieceUsage.Door) != 0 && door != null && door.m_name == spec.DisplayName
                        && leaf != null
                        && Mathf.Abs(hingeClone - (hinge + Mathf.Sign(hinge) * pairs * 0.5f)) < 0.01f
                        && Mathf.Abs(leafClone - (leafLen + pairs)) < 0.01f,
                        "tags " + cp.m_usage + ", door name " + (door != null ? door.m_name : "none")
                        + ", hinge " + M(hingeClone) + " (original " + M(hinge) + "), leaf " + M(leafClone)
                        + " (original " + M(leafLen) + ")");
                }
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                skip("fencesizes: gates open / close", "no local player");
            }
            else
            {
                // The gates are spawned five metres in front of the player, four metres apart side
                // by side, facing the player.
                Vector3 wforward = player.transform.forward;
                wforward.y = 0f;
                // When the player looks nearly straight up or down, the flattened forward vector
                // is too short to normalise, so world forward is used instead.
                if (wforward.sqrMagnitude < 0.01f) wforward = Vector3.forward;
                wforward.Normalize();
                Vector3 wright = Vector3.Cross(Vector3.up, wforward);
                int slot = 0;

                // The gates: the leaf opens and closes.
                foreach (string name in new[] { "wood_plot_gate_bal", "wood_plot_gate_3m_dh" })
                {
                    GameObject prefab = scene.GetPrefab(name);
                    if (prefab == null)
                    {
                        check("fencesizes: " + name + " opens and closes", false, "no prefab");
                        continue;
                    }
                    // Slot 0 sits 4 m to the left and slot 1 straight ahead, which puts the two
                    // gates 4 m apart.
                    Vector3 fpos = player.transform.position + wforward * 5f
                                 + wright * (slot * 4f - 4f);
                    ++slot;
                    fpos.y = (ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(fpos)
                                                          : fpos.y) + Lift(prefab);
                    // LookRotation(-wforward) turns the gate's front towards the player.
                    GameObject go = UnityEngine.Object.Instantiate(prefab, fpos,
                        Quaternion.LookRotation(-wforward));
                    // The wait gives the spawned object time to get its ZDO and door before they
                    // are read.
                    yield return new WaitForSecondsRealtime(1f);
                    Door door = go != null ? go.GetComponentInChildren<Door>() : null;
                    ZNetView znv = go != null ? go.GetComponent<ZNetView>() : null;
                    Transform leaf = go != null ? FenceSizes.Leaf(go) : null;
                    if (door == null || znv == null || !znv.IsValid() || leaf == null)
                    {
                        check("fencesizes: " + name + " opens and closes", false,
                            "spawn failed (door " + (door != null) + ", leaf " + (leaf != null) + ")");
                        Kill(go);
                        continue;
                    }
                    // The closed rotation and state are captured before the first interaction.
                    // Both turn angles are measured from this closed rotation.
                    Quaternion closed = leaf.localRotation;
                    string closedText = door.GetHoverText();
                    // A state of 0 means closed. The check expects 0, then non-zero, then 0 again.
                    int stateClosed = znv.GetZDO().GetInt(ZDOVars.s_state, 0);
                    door.Interact(player, false, false);
                    yield return new WaitForSecondsRealtime(2f);
                    int stateOpen = znv.GetZDO().GetInt(ZDOVars.s_state, 0);
                    float openedBy = Quaternion.Angle(closed, leaf.localRotation);
                    door.Interact(player, false, false);
                    yield return new WaitForSecondsRealtime(2f);
                    int stateBack = znv.GetZDO().GetInt(ZDOVars.s_state, 0);
                    float closedBy = Quaternion.Angle(closed, leaf.localRotation);
                    MeshCollider leafCol = leaf.GetComponentInChildren<MeshCollider>(true);
                    FenceSpec spec = FenceSizes.Spec(name);
                    // Gates without a spec have no rebuilt meshes to check, so the collider part
                    // passes for them.
                    bool rebuiltCollider = spec == null || (leafCol != null && spec.Meshes.Contains(
                        leafCol.sharedMesh));
                    check("fencesizes: " + name + " opens and closes (state 0 -> open -> 0, leaf turns >= 80 and"
                        + " back < 5 degrees" + (spec != null ? ", leaf collider on the rebuilt mesh" : "") + ")",
                        stateClosed == 0 && stateOpen != 0 && openedBy >= 80f && stateBack == 0 && closedBy < 5f
                        && rebuiltCollider,
                        "state " + stateClosed + " -> " + stateOpen + " -> " + stateBack
                        + ", leaf " + openedBy.ToString("0", CultureInfo.InvariantCulture) + " -> "
                        + closedBy.ToString("0", CultureInfo.InvariantCulture) + " deg, hover \""
                        + closedText.Replace("\n", " | ") + "\", leaf collider "
                        + (leafCol != null && leafCol.sharedMesh != null ? leafCol.sharedMesh.name : "none"));
                    Kill(go);
                }
            }

            // The plot fence mod's own pieces, balanced by the metre: Wood (and the gate's nails)
            // by the width, health at 100 per metre for the fences and 200 for the gate.
            GameObject[] fences = { p1, p3, pg };
            foreach (GameObject fence in fences)
            {
                // Spans are fixed per piece: the 1 m fence is 1, the 3 m fence is 3, and the gate
                // is 2.
                float span = fence == p1 ? 1f : fence == p3 ? 3f : 2f;
                Piece cp = fence.GetComponent<Piece>();
                WearNTear cw = fence.GetComponent<WearNTear>();
                bool balanced = bal != null && bal.Costs != null && bal.Costs.ContainsKey(fence.name)
                             && bal.Health != null && bal.Health.ContainsKey(fence.name);
                int metres = 0, nails = 0;
                foreach (Piece.Requirement r in cp.m_resources)
                {
                    if (r == null || r.m_resItem == null) continue;
                    // Every requirement other than Wood counts as nails.
                    if (r.m_resItem.gameObject.name == "Wood") metres += r.m_amount;
                    else nails += r.m_amount;
                }
                bool gate = fence == pg;
                float woodPerM = gate ? 2f : 0.5f;
                float hpPerM = gate ? 200f : 100f;
                check("fencesizes: " + fence.name + " balanced by the metre (" + span.ToString("0", CultureInfo.InvariantCulture)
                    + " m: Wood " + Mathf.CeilToInt(span * woodPerM - 0.001f)
                    + (gate ? " + nails " + Mathf.CeilToInt(span * (1f) - 0.001f) : "")
                    + ", health " + (span * hpPerM).ToString("0", CultureInfo.InvariantCulture) + ")",
                    balanced && metres == Mathf.CeilToInt(span * woodPerM - 0.001f)
                    && (!gate || nails == Mathf.CeilToInt(span * 1f - 0.001f))
                    && cw != null && Mathf.Abs(cw.m_health - span * hpPerM) < 0.5f,
                    "balance lines " + balanced + ", cost " + FenceSizes.CostText(cp.m_resources) + ", health "
                    + (cw != null ? cw.m_health.ToString("0", CultureInfo.InvariantCulture) : "?"));
            }

            // The gate rate is the vanilla wood_fence_gate's: Wood and health per metre of its
            // snap span (taken as 2 m when none can be measured).
            GameObject vanilla = scene.GetPrefab("wood_fence_gate");
            if (vanilla == null)
            {
                skip("fencesizes: vanilla wood_fence_gate rate", "wood_fence_gate is not in this scene");
            }
            else
            {
                Piece vp = vanilla.GetComponent<Piece>();
                WearNTear vw = vanilla.GetComponent<WearNTear>();
                int vanillaWood = 0;
                if (vp != null && vp.m_resources != null)
                    foreach (Piece.Requirement r in vp.m_resources)
                        if (r != null && r.m_resItem != null && r.m_resItem.gameObject.name == "Wood")
                            vanillaWood += r.m_amount;
                float vwidth = FenceSizes.SnapSpan(vanilla, out _, out int vpts);
                // A snap span under 0.5 m counts as unmeasured, and the gate is then taken as 2 m
                // wide.
                bool measured = vwidth >= 0.5f;
                if (!measured) vwidth = 2f;
                check("fencesizes: the gate rate = vanilla wood_fence_gate's (Wood "
                    + 2f.ToString("0.##", CultureInfo.InvariantCulture)
                    + " / health " + 200f.ToString("0", CultureInfo.InvariantCulture) + " per metre)",
                    vw != null && Mathf.Abs((float)vanillaWood / vwidth - 2f) < 0.01f
                    && Mathf.Abs(vw.m_health / vwidth - 200f) < 0.5f,
                    "wood_fence_gate " + FenceSizes.CostText(vp != null ? vp.m_resources : null) + ", health "
                    + (vw != null ? vw.m_health.ToString("0", CultureInfo.InvariantCulture) : "?")
                    + ", width " + M(vwidth) + " m (" + vpts + " snap points)"
                    + (measured ? "" : " (no usable snap span: taken as 2 m)"));
            }

            // Fail-first for the gate rate: with GateBypass the 3 m gate is on the fence rate
            // (Wood 2 / health 300), without it on the vanilla gate's (Wood 6 / health 600) -
            // only while no [cost] or [health] line owns it.
            FenceSpec gateSpec = FenceSizes.Spec("wood_plot_gate_3m_dh");
            if (gateSpec != null && gateSpec.Clone != null)
            {
                // The fail-first runs only when no [cost] or [health] line owns the 3 m gate. An
                // owned line would hide the rate being switched.
                if (bal == null || !((bal.Costs != null && bal.Costs.ContainsKey(gateSpec.Name))
                    || (bal.Health != null && bal.Health.ContainsKey(gateSpec.Name))))
                {
                    GameObject gtemplate = scene.GetPrefab(gateSpec.Template);
                    Piece gp = gateSpec.Clone.GetComponent<Piece>();
                    WearNTear gw = gateSpec.Clone.GetComponent<WearNTear>();
                    FenceSizes.GateBypass = true;
                    // Refresh rebuilds the clone's cost and health in place, so gp and gw show the
                    // rate in force.
                    FenceSizes.Refresh(gateSpec, gtemplate);
                    int bypassed = 0;
                    foreach (Piece.Requirement r in gp.m_resources)
                        if (r != null && r.m_resItem != null && r.m_resItem.gameObject.name == "Wood")
                            bypassed += r.m_amount;
                    float bypassedHealth = gw != null ? gw.m_health : 0f;

                    // GateBypass goes off before the second refresh, so the clone ends up on its
                    // live values.
                    FenceSizes.GateBypass = false;
                    FenceSizes.Refresh(gateSpec, gtemplate);
                    int live = 0;
                    foreach (Piece.Requirement r in gp.m_resources)
                        if (r != null && r.m_resItem != null && r.m_resItem.gameObject.name == "Wood")
                            live += r.m_amount;
                    float liveHealth = gw != null ? gw.m_health : 0f;
                    bool gatesFlag = FenceSizes.GatesVanilla;
                    check("fencesizes: fail-first - the 3 m gate on the fence rate with GateBypass"
                        + " (Wood 2 / health 300), the vanilla gate rate without (Wood 6 / health 600)",
                        bypassed == 2 && Mathf.Abs(bypassedHealth - 2f * 150f) < 0.5f
                        && (!gatesFlag || (live == 6 && Mathf.Abs(liveHealth - 2f * 300f) < 0.5f)),
                        "bypassed Wood " + bypassed + " / health " + bypassedHealth.ToString("0", CultureInfo.InvariantCulture)
                        + ", live Wood " + live + " / health " + liveHealth.ToString("0", CultureInfo.InvariantCulture)
                        + (gatesFlag ? "" : " ([pieces] fence_gates_vanilla is false)"));
                }
                else
                    skip("fencesizes: gate-rate fail-first", "the 3 m gate is missing or has its own [cost] / [health] line");
            }
            else
                skip("fencesizes: gate-rate fail-first", "the 3 m gate is missing or has its own [cost] / [health] line");

            // The originals untouched: name, health (a [health] line's or 500), none of the new
            // meshes, snap span, not stretched, still on the build menu.
            foreach (GameObject orig in new[] { p1, p3, pg })
            {
                Piece op = orig.GetComponent<Piece>();
                WearNTear ow = orig.GetComponent<WearNTear>();
                float expectHp = bal != null && bal.Health != null && bal.Health.ContainsKey(orig.name)
                               ? bal.Health[orig.name] : 500f;
                bool ownMeshes = true;
                foreach (MeshFilter mf in orig.GetComponentsInChildren<MeshFilter>(true))
                    if (mf.sharedMesh != null && mf.sharedMesh.name.EndsWith("_dh")) ownMeshes = false;
                foreach (FenceSpec spec in FenceSizes.Specs)
                    foreach (MeshFilter mf in orig.GetComponentsInChildren<MeshFilter>(true))
                        if (spec.Meshes.Contains(mf.sharedMesh)) ownMeshes = false;
                float span = FenceSizes.SnapSpan(orig, out _, out _);
                // The originals keep their nominal widths, and their snap spans must match these
                // within 1 cm.
                float width = orig == p1 ? 1f : orig == p3 ? 3f : 2f;
                Door door = orig.GetComponentInChildren<Door>(true);
                check("fencesizes: the original " + orig.name + " untouched (name, health, own meshes, snap"
                    + " points, still on the menu)",
                    op.m_name.StartsWith("$") && ow != null && Mathf.Abs(ow.m_health - expectHp) < 0.5f
                    && ownMeshes != false && Mathf.Abs(span - width) < 0.01f
                    && table != null && table.m_pieces.Contains(orig)
                    && Mathf.Abs(orig.transform.localScale.x - 1f) < 0.0001f
                    && (door == null || door.m_name == "$piece_wooddoor"),
                    "name " + op.m_name + ", health " + (ow != null ? ow.m_health.ToString("0", CultureInfo.InvariantCulture) : "?")
                    + " (expected " + expectHp.ToString("0", CultureInfo.InvariantCulture) + "), own meshes " + ownMeshes
                    + ", snap span " + M(span) + (door != null ? ", door name " + door.m_name : ""));
            }
        }
    }
}
