/*
 * Runs an in-world test coroutine over the grand gate prefabs, reporting each finding through the
 * caller's log, check and skip callbacks. Run confirms a loaded world and the feature switch, then
 * sets GrandGates.Bypass on and back off around SyncHammer to see the menu without them. It then
 * compares each spec's prefab with its source for scale, menu slot, measured size, depth, snaps,
 * cost, health and materials. Next it spawns four gates in front of the local player and opens and
 * closes each through Door.Interact while watching leaf angle, ZDO state and leaf-frame
 * penetration. The static helpers measure mesh bounds, snaps and overlap, and keep no state
 * between calls.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CalvaTec
{
    // /dh_test grandgates: feature coverage for the two grand heavy gates. Both grand gates are
    // children of GrandGates.Specs and live behind [pieces] grand_gates; the original heavy gates
    // stay untouched beside them.
    internal static class GrandGatesTest
    {
        /// <summary>
        /// Three decimals with the invariant culture, so the log uses a dot separator on every
        /// locale; 1.5f prints as "1.500".
        /// </summary>
        private static string M(float f)
        {
            return f.ToString("0.000", CultureInfo.InvariantCulture);
        }

        // Mesh bounds of the whole built piece, in parent-local metres with the root scale folded
        // in, so the ratio between two prefabs is a direct size comparison. Only X and Y are read.
        internal static Vector2 Size(GameObject go)
        {
            Transform root = go.transform;
            Vector3 s = root.localScale;
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            // The true argument includes inactive children, so a prefab measures the same whether
            // or not parts of it are switched off.
            foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null)
                {
                    continue;
                }
                if (mf.GetComponent<Renderer>() == null)
                {
                    continue;   // visible model pieces only
                }
                // Maps mesh-local points into the root's local space; worldToLocal removes the
                // root's own scale, which is multiplied back in below so the result is in metres.
                Matrix4x4 m = root.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                Bounds b = mf.sharedMesh.bounds;
                // Walks the 8 bounding-box corners by bit pattern: bit 1 picks x, bit 2 picks y,
                // bit 4 picks z, so i = 5 (binary 101) gives (max.x, min.y, max.z).
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = new Vector3((i & 1) == 0 ? b.min.x : b.max.x,
                        (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z);
                    Vector3 k = Vector3.Scale(m.MultiplyPoint3x4(c), s);
                    minX = Mathf.Min(minX, k.x);
                    maxX = Mathf.Max(maxX, k.x);
                    minY = Mathf.Min(minY, k.y);
                    maxY = Mathf.Max(maxY, k.y);
                }
            }
            // With no renderer-backed mesh the sentinels stay at MaxValue and MinValue, so maxX >
            // minX is false and zero comes back; a mesh with zero width also returns zero.
            return maxX > minX ? new Vector2(maxX - minX, maxY - minY) : Vector2.zero;
        }

        // Depth of the built piece: the mesh bounds' Z extent in parent-local metres.
        internal static float Depth(GameObject go)
        {
            // Uses the same corner walk and scale folding as Size but keeps only Z, so the two
            // results share one frame; Run compares this against the source's depth x1.25.
            Transform root = go.transform;
            Vector3 s = root.localScale;
            float minZ = float.MaxValue;
            float maxZ = float.MinValue;
            foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null)
                {
                    continue;
                }
                if (mf.GetComponent<Renderer>() == null)
                {
                    continue;
                }
                Matrix4x4 m = root.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                Bounds b = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = new Vector3((i & 1) == 0 ? b.min.x : b.max.x,
                        (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z);
                    Vector3 k = Vector3.Scale(m.MultiplyPoint3x4(c), s);
                    minZ = Mathf.Min(minZ, k.z);
                    maxZ = Mathf.Max(maxZ, k.z);
                }
            }
            // Zero when nothing was measured, the same as the empty case in Size.
            return maxZ > minZ ? maxZ - minZ : 0f;
        }

        // Given a snap list: the lowest y among them, 0 for an empty list.
        internal static float MinY(List<Vector3> l)
        {
            // Starts from MaxValue; the Count test below keeps that sentinel from being returned
            // for an empty list.
            float m = float.MaxValue;
            foreach (Vector3 p in l)
            {
                m = Mathf.Min(m, p.y);
            }
            return l.Count > 0 ? m : 0f;
        }

        // Every snap transform's position in the root's local space, scale folded in,
        // sorted by (x, y) for a stable comparison.
        internal static List<Vector3> Snaps(GameObject go)
        {
            Transform root = go.transform;
            List<Vector3> l = new List<Vector3>();
            // Scans every transform, inactive ones included; FenceSizes.IsSnap decides which of
            // them count as snaps relative to the root.
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                if (!FenceSizes.IsSnap(root, t))
                {
                    continue;
                }
                // InverseTransformPoint divides out the root scale, and the Scale call puts it
                // back: with root scale 1.5, a snap 3 m out along x comes back as 2 and is scaled
                // to 3 m again, the same frame Size uses.
                l.Add(Vector3.Scale(root.InverseTransformPoint(t.position), root.localScale));
            }
            // Ordering by x, then y, gives the same sequence on each call; z is ignored, and
            // because List.Sort is not stable, snaps that differ only in z keep no fixed order
            // between them.
            l.Sort((Vector3 a, Vector3 b) =>
            {
                int c = a.x.CompareTo(b.x);
                return c != 0 ? c : a.y.CompareTo(b.y);
            });
            return l;
        }

        // How deeply the gate leaf cuts into the frame right now: the deepest
        // Physics.ComputePenetration over pairs of an active leaf collider and an active
        // collider outside the leaf, in metres; -1 when the gate has no leaf.
        internal static float Clip(GameObject g, out string why)
        {
            // An out parameter must be assigned on every path, including the early return below.
            why = "";
            Transform leaf = FenceSizes.Leaf(g);
            if (leaf == null)
            {
                why = "no leaf";
                return -1f;
            }
            // Pushes pending transform changes, such as the rotated leaf, into the physics scene
            // before the penetration queries.
            Physics.SyncTransforms();
            float deepest = 0f;
            int pairs = 0;
            // Every active leaf collider is paired with every active collider outside the leaf, so
            // 2 leaf colliders and 3 frame colliders give pairs = 6.
            foreach (Collider la in leaf.GetComponentsInChildren<Collider>(true))
            {
                if (!la.enabled || !la.gameObject.activeInHierarchy)
                {
                    continue;
                }
                foreach (Collider lb in g.GetComponentsInChildren<Collider>(true))
                {
                    // IsChildOf is also true for the leaf transform itself, so leaf colliders are
                    // never tested against one another.
                    if (lb.transform.IsChildOf(leaf))
                    {
                        continue;
                    }
                    if (!lb.enabled || !lb.gameObject.activeInHierarchy)
                    {
                        continue;
                    }
                    pairs++;
                    Vector3 d;
                    float dist;
                    // A pair replaces the current record only when it overlaps and is strictly
                    // deeper, so on equal depths the first pair found keeps the label.
                    if (Physics.ComputePenetration(la, la.transform.position, la.transform.rotation,
                            lb, lb.transform.position, lb.transform.rotation, out d, out dist) && dist > deepest)
                    {
                        deepest = dist;
                        why = la.name + " into " + lb.name;
                    }
                }
            }
            // The per-pair label is folded into a summary; the return is 0 for no overlap, which
            // keeps it apart from the -1 meaning no leaf.
            why = pairs + " leaf/frame collider pair(s)" +
                  (deepest > 0f ? ", deepest " + M(deepest) + " m (" + why + ")" : ", no overlap");
            return deepest;
        }

        // The spawned probe leaves nothing behind: a networked instance is destroyed through
        // ZNetScene after claiming ownership; anything else is a plain Destroy.
        private static void Kill(GameObject go)
        {
            // A null is accepted because a failed spawn still passes its result here.
            if (go == null)
            {
                return;
            }
            ZNetView nview = go.GetComponent<ZNetView>();
            // Only an instance with a valid ZNetView takes the networked path; ownership is
            // claimed before it is handed to ZNetScene.Destroy.
            if (nview != null && nview.IsValid())
            {
                if (!nview.IsOwner())
                {
                    nview.ClaimOwnership();
                }
                ZNetScene.instance.Destroy(go);
                return;
            }
            // Objects with no view, or an invalid one, are removed locally.
            Object.Destroy(go);
        }

        /// <summary>
        /// The bool that check returns is used to stop the run or skip the rest of a spec when a
        /// prerequisite fails, and skip records a test left out with its reason. Real-time waits
        /// are yielded, so this must be driven as a coroutine.
        /// </summary>
        internal static IEnumerator Run(System.Action<string> log, System.Func<string, bool, string, bool> check,
            System.Action<string, string> skip)
        {
            ZNetScene scene = ZNetScene.instance;
            // Both ZNetScene and ObjectDB must exist; without them a failed check ends the run.
            if (scene == null || ObjectDB.instance == null)
            {
                check("grandgates", false, "needs a loaded world");
                yield break;
            }
            if (!GrandGates.Enabled)
            {
                skip("grandgates", "[pieces] grand_gates is false in this balance file");
                yield break;
            }
            // GrandGates.Again runs before any grand prefab is looked up or the menu is read.
            GrandGates.Again();

            GameObject heavyPrefab = scene.GetPrefab("BFP_HeavyGate");
            // Both originals must be loaded; the message names which of the two is present.
            if (!check("grandgates: FineWood's BFP_HeavyGate and the BFP_HeavyGate_wood_dh are loaded",
                heavyPrefab != null && scene.GetPrefab("BFP_HeavyGate_wood_dh") != null,
                "FineWood " + (heavyPrefab != null) + ", wood " +
                (scene.GetPrefab("BFP_HeavyGate_wood_dh") != null)))
            {
                yield break;
            }

            // The hammer table is taken from the FineWood gate; each check that reads it tolerates
            // null.
            PieceTable table = LadderSix.TableOf(heavyPrefab);

            // ---- Fail-first: with Bypass the grand gates are absent from the menu ----
            {
                // Bypass is reset and SyncHammer called again before the check is reported, so the
                // later menu checks see the normal menu.
                GrandGates.Bypass = true;
                GrandGates.SyncHammer();
                bool absent = true;
                // A spec whose Clone is null counts as absent.
                foreach (GrandSpec s in GrandGates.Specs)
                {
                    if (s.Clone != null && table != null && table.m_pieces.Contains(s.Clone))
                    {
                        absent = false;
                    }
                }
                GrandGates.Bypass = false;
                GrandGates.SyncHammer();                           // back
                check("grandgates: fail-first - with Bypass neither grand gate is on the menu",
                    absent, "off " + absent);
            }

            PrireTo.Balance bal = PrireTo.Balance.Current;
            // On a failed registration check, continue skips the remaining checks of that spec
            // only.
            foreach (GrandSpec spec in GrandGates.Specs)
            {
                string pfx = "grandgates " + spec.Name;
                GameObject source = scene.GetPrefab(spec.Source);
                GameObject grand = scene.GetPrefab(spec.Name);
                // The grand X scale must be exactly 1.5 times the source X within 0.0001, with Y
                // and Z equal to X; a source at scale 1 needs (1.5, 1.5, 1.5).
                if (!check(pfx + ": registered in ZNetScene, scale x1.5",
                    grand != null && grand == spec.Clone && Mathf.Abs(grand.transform.localScale.x - 1.5f * source.transform.localScale.x) < 0.0001f &&
                    Mathf.Abs(grand.transform.localScale.y - grand.transform.localScale.x) < 0.0001f &&
                    Mathf.Abs(grand.transform.localScale.z - grand.transform.localScale.x) < 0.0001f,
                    grand != null ? "scale " + grand.transform.localScale.ToString("F3") : "missing"))
                {
                    continue;
                }

                Piece p = source.GetComponent<Piece>();
                Piece gp = grand.GetComponent<Piece>();
                Door doorC = grand.GetComponentInChildren<Door>(true);
                // The grand piece must sit at the source's index + 1 (source at 12 needs grand at
                // 13). Its usage mask must include the Door flag, and both the piece name and the
                // door name must equal DisplayName.
                check(pfx + ": right after " + spec.Source + " on the menu, same category, Doors and Windows, name / hover \"" + spec.DisplayName + "\"",
                    table != null && table.m_pieces.IndexOf(grand) == table.m_pieces.IndexOf(source) + 1 &&
                    PrireTo.ArchTab.CategoryOk(gp, p) &&
                    (gp.m_usage & Piece.PieceUsage.Door) != 0 &&
                    gp.m_name == spec.DisplayName && doorC != null && doorC.m_name == spec.DisplayName,
                    table == null ? "no table" :
                    spec.Source + " at " + table.m_pieces.IndexOf(source) + ", grand at " + table.m_pieces.IndexOf(grand) +
                    ", category " + gp.m_category + " / " + p.m_category + ", tags " +
                    gp.m_usage + ", door name " + (doorC != null ? doorC.m_name : "none"));

                // Both sizes are root-local metres with scale folded in, so an original of 2.0 x
                // 4.0 must give a grand of 3.0 x 6.0 within 1 cm on each axis.
                Vector2 sb = Size(source);
                Vector2 gb = Size(grand);
                check(pfx + ": measured = the original's x1.5 within 1 cm (about 3 m x 6 m)",
                    Mathf.Abs(gb.x - sb.x * 1.5f) <= 0.01f && Mathf.Abs(gb.y - sb.y * 1.5f) <= 0.01f,
                    "grand " + M(gb.x) + " x " + M(gb.y) + " m, original " + M(sb.x) + " x " + M(sb.y) + " m");

                // Depth: the original's x1.25 read off the built meshes.
                float sd = Depth(source);
                float gd = Depth(grand);
                // The root scale was checked as a uniform x1.5 above, so a x1.25 depth means the
                // meshes themselves are thinner in Z: a 0.4 m original needs a 0.5 m grand. The
                // message shows the x1.5 value and spec.Rebuild to help diagnosis.
                check(pfx + ": depth = the original's x1.25 within 1 cm (baked into the meshes; root scale uniform)",
                    Mathf.Abs(gd - sd * 1.25f) <= 0.01f,
                    "grand " + M(gd) + " m, original " + M(sd) + " m (x1.5 would be " + M(sd * 1.5f) + "); rebuild: " + spec.Rebuild);

                // The nesting snaps: one snap per GateRebuild.SnapHeights entry on each side, at
                // the original's outermost x scaled x1.5, heights measured from the lowest snap.
                List<Vector3> ssn = Snaps(source);
                List<Vector3> gsn = Snaps(grand);
                // ox is the widest |x| among the source's snaps; a source without snaps leaves it
                // at 0, which fails the ladder.
                float ox = 0f;
                foreach (Vector3 s in ssn)
                {
                    ox = Mathf.Max(ox, Mathf.Abs(s.x));
                }
                // The grand piece needs exactly two snaps per height, one on each side, and no
                // extra snaps.
                bool ladder = gsn.Count == 2 * GateRebuild.SnapHeights.Length && ox > 0f;
                foreach (float hg in GateRebuild.SnapHeights)
                {
                    float h = hg;
                    foreach (float sgn in new float[] { 1f, -1f })
                    {
                        float sx = sgn;
                        bool found = false;
                        foreach (Vector3 g in gsn)
                        {
                            // A match needs x within 1 cm of +-1.5 x ox and a height above the
                            // lowest grand snap within 1 cm of h: with ox 1.0 and h 2, snaps are
                            // needed at x 1.5 and x -1.5, each 2 m up.
                            if (Mathf.Abs(g.x - sx * ox * 1.5f) < 0.01f &&
                                Mathf.Abs(g.y - MinY(gsn) - h) < 0.01f)
                            {
                                found = true;
                            }
                        }
                        if (!found)
                        {
                            ladder = false;
                        }
                    }
                }
                // Builds the readable snap list for the message, with heights relative to the
                // lowest snap as in the match above.
                List<string> gw = new List<string>();
                foreach (Vector3 s in gsn)
                {
                    gw.Add("(" + N1(s.x) + ", " + N1(s.y - MinY(gsn)) + ")");
                }
                check(pfx + ": snap points on the 2 m wall grid (y 0 / 2 / 4 / 6 at x +-" + N1(ox * 1.5f) + ")",
                    ladder, gsn.Count + " snap(s) " + string.Join(" ", gw.ToArray()) + "; original " + ssn.Count);

                // Cost: the balanced cost map wins if it names this prefab; otherwise it is
                // the original's cost x2.25 rounded up per unit (FenceSizes.ScaledCost).
                bool owned = bal != null && bal.Costs != null && bal.Costs.ContainsKey(spec.Name);
                // A Costs entry for this prefab passes the check outright. Otherwise the grand
                // resources must be non-empty, and their CostText must equal that of the source
                // cost scaled by 2.25, which is 1.5 squared.
                check(pfx + ": cost = " + spec.Source + "'s x2.25 rounded up (" +
                      FenceSizes.CostText(FenceSizes.ScaledCost(p.m_resources, 2.25f)) + ")",
                    owned || (gp.m_resources.Length > 0 && FenceSizes.CostText(gp.m_resources) == FenceSizes.CostText(FenceSizes.ScaledCost(p.m_resources, 2.25f))),
                    "grand " + FenceSizes.CostText(gp.m_resources) + ", original " + FenceSizes.CostText(p.m_resources) +
                    (owned ? " ([cost] line owns it)" : ""));

                // Health: the balanced value if [health] names the prefab, else the original's
                // x2.25 rounded up.
                WearNTear sw = source.GetComponent<WearNTear>();
                WearNTear gw2 = grand.GetComponent<WearNTear>();
                // Without a Health entry, the expected value is ceil(source x 2.25 - 0.001): 1000
                // gives 2250. The small subtraction stops float noise just above a whole number
                // from adding one.
                float want = bal != null && bal.Health != null && bal.Health.ContainsKey(spec.Name) ?
                    bal.Health[spec.Name] : Mathf.Ceil((float)sw.m_health * 2.25f - 0.001f);
                // Health must be within 0.5 of the expected value, and the material type must
                // equal the source's.
                check(pfx + ": health " + want.ToString("0", CultureInfo.InvariantCulture) + " (" +
                      spec.Source + "'s " + sw.m_health.ToString("0", CultureInfo.InvariantCulture) + " x2.25 rounded up), same material",
                    gw2 != null && Mathf.Abs(gw2.m_health - want) < 0.5f && gw2.m_materialType == sw.m_materialType,
                    gw2 != null ? "health " + gw2.m_health + ", material " + gw2.m_materialType : "no WearNTear");

                // Graphics: same materials on the same renderers; the wood recolour also
                // needs at least one _wood_dh material.
                Renderer[] sr = source.GetComponentsInChildren<Renderer>(true);
                Renderer[] gr = grand.GetComponentsInChildren<Renderer>(true);
                // Renderers are paired by their index in GetComponentsInChildren order; the counts
                // must match and be non-zero.
                bool mats = sr.Length == gr.Length && sr.Length > 0;
                for (int i = 0; mats && i < sr.Length; i++)
                {
                    Material[] a = sr[i].sharedMaterials;
                    Material[] b = gr[i].sharedMaterials;
                    if (a.Length != b.Length) { mats = false; }
                    for (int j = 0; mats && j < a.Length; j++)
                    {
                        // Each material slot is compared by reference, so two null slots match.
                        if (a[j] != b[j]) { mats = false; }
                    }
                }
                // The _wood_dh requirement applies only to the wood grand gate, and only when
                // HeavyGateWood has graphics and at least one material; otherwise it counts as
                // met.
                bool recoloured = spec.Name != "BFP_HeavyGate_wood_grand_dh" || !HeavyGateWood.HasGraphics ||
                    HeavyGateWood.Materials.Count == 0;
                if (!recoloured)
                {
                    foreach (Renderer r in gr)
                    {
                        foreach (Material m in r.sharedMaterials)
                        {
                            // A single material whose name ends in _wood_dh on any renderer is
                            // enough.
                            if (m != null && m.name.EndsWith("_wood_dh"))
                            {
                                recoloured = true;
                            }
                        }
                    }
                }
                check(pfx + ": wears its original's materials" +
                      (spec.Name == "BFP_HeavyGate_wood_grand_dh" ? " (the regular-wood recolour)" : ""),
                    mats && recoloured, "same materials " + mats + ", wood recolour " + recoloured);
            }

            // ---- The gates open and close: each gate is spawned, opened through Door.Interact,
            // read for its leaf angle and door state, then closed again and removed.
            Player pl = Player.m_localPlayer;
            // Without a local player the spawn tests are skipped, and the checks on the originals
            // below still run.
            if (pl == null)
            {
                skip("grandgates: gates open / close", "no local player");
            }
            else
            {
                // Spawned in a row 7 m in front of the player, spaced 5 m apart along the
                // player's right, on the ground height.
                Vector3 dir = pl.transform.forward;
                dir.y = 0f;
                // When the player looks almost straight up or down, the flattened forward vector
                // is near zero, so world forward is used instead of normalising it.
                if (dir.sqrMagnitude < 0.01f)
                {
                    dir = Vector3.forward;
                }
                dir.Normalize();
                // The cross product of up with the flat direction is horizontal and perpendicular
                // to it: for dir (0,0,1) it gives (1,0,0).
                Vector3 line = Vector3.Cross(Vector3.up, dir);   // pl->right
                string[] gNames = new string[]
                {
                    "BFP_HeavyGate", "BFP_HeavyGate_grand_dh", "BFP_HeavyGate_wood_dh",
                    "BFP_HeavyGate_wood_grand_dh"
                };
                // Indexed like gNames (original, grand, original, grand); -1 marks a gate that
                // could not be measured and fails its depth check.
                float[] leafDepth = new float[4];                // deepest leaf cut into the frame, fully open
                for (int gi = 0; gi < gNames.Length; gi++)
                {
                    GameObject prefab = scene.GetPrefab(gNames[gi]);
                    if (prefab == null)
                    {
                        check("grandgates: " + gNames[gi] + " opens and closes", false, "no prefab");
                        leafDepth[gi] = -1f;
                        continue;
                    }
                    // gi x 5 - 7.5 gives offsets of -7.5, -2.5, 2.5 and 7.5 m, a row centred on
                    // the player's line of sight.
                    Vector3 pos = pl.transform.position + dir * 7f + line * (gi * 5f - 7.5f);
                    // Uses the ground height where ZoneSystem exists and otherwise keeps the
                    // player's own y.
                    pos.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(pos) : pos.y;
                    // LookRotation(-dir) turns each gate to face the player.
                    GameObject wall = Object.Instantiate(prefab, pos, Quaternion.LookRotation(-dir));
                    // The wait uses real time, so it does not depend on the game's time scale.
                    yield return new WaitForSecondsRealtime(1f);

                    Door door = wall != null ? wall.GetComponentInChildren<Door>() : null;
                    ZNetView wview = wall != null ? wall.GetComponent<ZNetView>() : null;
                    Transform leaf = wall != null ? FenceSizes.Leaf(wall) : null;
                    // The door, a valid view and a leaf are all required; a partial spawn is still
                    // removed.
                    if (door == null || wview == null || !wview.IsValid() || leaf == null)
                    {
                        check("grandgates: " + gNames[gi] + " opens and closes", false, "spawn failed");
                        leafDepth[gi] = -1f;
                        Kill(wall);
                        continue;
                    }
                    // Read from the spawned instance, then compared with the prefab scale to show
                    // that spawning kept it.
                    float scaleX = wall.transform.localScale.x;
                    // Captured before the first Interact; every angle below is measured from this
                    // closed pose.
                    Quaternion closedRot = leaf.localRotation;
                    // The ZDO state before interacting, expected to be 0.
                    int before = wview.GetZDO().GetInt(ZDOVars.s_state, 0);
                    door.Interact(pl, false, false);
                    float openAngle = 0f;
                    float lastAngle = -1f;
                    float waited = 0f;
                    // Polls every 0.5 s for at most 15 s. Because lastAngle starts at -1, the
                    // first poll can never count as settled, so two polls within 0.2 degrees are
                    // needed. On timeout the last reading stands.
                    while (waited < 15f)
                    {
                        yield return new WaitForSecondsRealtime(0.5f);
                        openAngle = Quaternion.Angle(closedRot, leaf.localRotation);
                        if (openAngle >= 80f && Mathf.Abs(openAngle - lastAngle) < 0.2f)
                        {
                            break;                                   // open and settled
                        }
                        lastAngle = openAngle;
                        waited += 0.5f;
                    }
                    // State and penetration are read once the leaf has stopped moving, or after
                    // the wait has run out.
                    int open = wview.GetZDO().GetInt(ZDOVars.s_state, 0);
                    leafDepth[gi] = Clip(wall, out string openClip);
                    float openPeak = openAngle;
                    // Interacts at most six times, 0.5 s apart, and stops as soon as the state is
                    // back to 0; a door already at 0 is not touched.
                    for (int a = 0; a < 6 && wview.GetZDO().GetInt(ZDOVars.s_state, 0) != 0; a++)
                    {
                        door.Interact(pl, false, false);             // while open only
                        yield return new WaitForSecondsRealtime(0.5f);
                    }
                    // Reset for the same two-poll settling rule as the opening wait.
                    lastAngle = -1f;
                    float closeWaited = 0f;
                    while (closeWaited < 15f)
                    {
                        yield return new WaitForSecondsRealtime(0.5f);
                        openAngle = Quaternion.Angle(closedRot, leaf.localRotation);
                        if (openAngle < 5f && Mathf.Abs(openAngle - lastAngle) < 0.2f)
                        {
                            break;                                   // closed and settled
                        }
                        lastAngle = openAngle;
                        closeWaited += 0.5f;
                    }
                    int shut = wview.GetZDO().GetInt(ZDOVars.s_state, 0);
                    // Passes only when the state went 0, then non-zero, then 0, the peak angle
                    // reached 80, the final angle is under 5 and the instance kept the prefab's X
                    // scale.
                    check("grandgates: " + gNames[gi] + " opens and closes (state 0 -> open -> 0, leaf >= 80 and back < 5 degrees; spawned at scale " + N1(scaleX) + ")",
                        before == 0 && open != 0 && openPeak >= 80f && shut == 0 && openAngle < 5f &&
                        Mathf.Abs(scaleX - prefab.transform.localScale.x) < 0.0001f,
                        "state " + before + " -> " + open + " -> " + shut + ", leaf " + openPeak.ToString("0", CultureInfo.InvariantCulture) +
                        " -> " + openAngle.ToString("0", CultureInfo.InvariantCulture) + " deg; open: " + openClip);
                    // The gate is removed whether the check passed or not.
                    Kill(wall);
                }

                // The depth fence, asserted once all four gates have been seen: each grand
                // leaf, fully open, cuts into its frame no deeper than its original's x1.5 + 1 cm.
                for (int cz = 1; cz < 4; cz += 2)
                {
                    // cz takes 1 and 3, pairing each grand gate with the original just before it.
                    // If either is -1 the check fails. An original at 0.02 m allows the grand up
                    // to 0.02 x 1.5 + 0.01 = 0.04 m.
                    check("grandgates: open (both fully open), the " + gNames[cz] +
                        " leaf does not cut into its frame deeper than the original's x1.5 + 1 cm (uniform scale: depths scale x1.5)",
                        leafDepth[cz] >= 0f && leafDepth[cz - 1] >= 0f && leafDepth[cz] <= leafDepth[cz - 1] * 1.5f + 0.01f,
                        "grand " + M(leafDepth[cz]) + " m, original " + M(leafDepth[cz - 1]) + " m");
                }
            }

            // ---- The originals stay as they were: scale 1, their own names, their balanced
            // health (1000 when unbalanced) and still on the menu; then the menu order is logged.
            {
                // Each original's expected health is its Health entry if there is one, else 1000.
                float hG = bal != null && bal.Health != null && bal.Health.ContainsKey("BFP_HeavyGate") ? bal.Health["BFP_HeavyGate"] : 1000f;
                float hW = bal != null && bal.Health != null && bal.Health.ContainsKey("BFP_HeavyGate_wood_dh") ? bal.Health["BFP_HeavyGate_wood_dh"] : 1000f;
                GameObject[] originals = new GameObject[] { heavyPrefab, scene.GetPrefab("BFP_HeavyGate_wood_dh") };
                foreach (GameObject orig in originals)
                {
                    Piece op = orig.GetComponent<Piece>();
                    WearNTear ow = orig.GetComponent<WearNTear>();
                    float wantHp = orig == heavyPrefab ? hG : hW;
                    Door origDoor = orig.GetComponentInChildren<Door>(true);
                    // An original passes when its X scale is 1, neither its piece name nor its
                    // door name starts with "Grand", its health is within 0.5 of the expected
                    // value and it is on the menu.
                    check("grandgates: the original " + orig.name + " unchanged (scale 1, its own name, health " + wantHp.ToString("0", CultureInfo.InvariantCulture) + ", still on the menu)",
                        Mathf.Abs(orig.transform.localScale.x - 1f) < 0.0001f && !op.m_name.StartsWith("Grand") &&
                        (origDoor == null || !origDoor.m_name.StartsWith("Grand")) &&
                        (ow != null && Mathf.Abs(ow.m_health - wantHp) < 0.5f && table != null && table.m_pieces.Contains(orig)),
                        "scale " + orig.transform.localScale.ToString("F3") + ", name " + op.m_name + ", health " +
                        (ow != null ? ow.m_health.ToString("0", CultureInfo.InvariantCulture) : "?"));
                }
                // The order is only logged, not checked; a piece missing from the table shows as
                // -1.
                if (table != null)
                {
                    GameObject wood = scene.GetPrefab("BFP_HeavyGate_wood_dh");
                    log("grandgates: menu order: BFP_HeavyGate " + table.m_pieces.IndexOf(heavyPrefab) +
                        ", BFP_HeavyGate_grand_dh " + table.m_pieces.IndexOf(scene.GetPrefab("BFP_HeavyGate_grand_dh")) +
                        ", BFP_HeavyGate_wood_dh " + table.m_pieces.IndexOf(wood) +
                        ", BFP_HeavyGate_wood_grand_dh " + table.m_pieces.IndexOf(scene.GetPrefab("BFP_HeavyGate_wood_grand_dh")));
                }
            }
        }

        /// <summary>
        /// Two decimals with the invariant culture; 1.5f prints as "1.50".
        /// </summary>
        private static string N1(float f)
        {
            return f.ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
