using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CalvaTec
{
    // /dh_test gategap: the gaps a gate leaves open. Closed, its leaf must meet the posts beside it,
    // and the posts' outer faces must reach the outermost snap points, where a snapped wall starts;
    // a gap wider than 1 cm lets light through. gatescan [r]: the same for the gates built within
    // r metres of the player, and the gap to each piece snapped to them.
    internal static class GateGapTest
    {
        // Wider than this, a gap shows light (grandgateview's detector trips at 3 cm).
        private const float MaxGap = 0.01f;

        private static string M(float f)
        {
            return f.ToString("0.000", CultureInfo.InvariantCulture);
        }

        // The x-ranges (min, max) of the visible parts of the gate in its own space, scale folded
        // in: the leaf's parts, or the frame's (every part outside the leaf).
        private static List<Vector2> Parts(GameObject go, Transform leaf, bool ofLeaf)
        {
            Transform root = go.transform;
            List<Vector2> l = new List<Vector2>();
            foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = mf.sharedMesh;
                if (mesh == null || !mesh.isReadable || mf.GetComponent<Renderer>() == null)
                {
                    continue;
                }
                if ((leaf != null && mf.transform.IsChildOf(leaf)) != ofLeaf)
                {
                    continue;
                }
                Matrix4x4 m = root.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                Vector3[] vv = mesh.vertices;
                int[] part = FenceSizes.Parts(mesh, vv);
                Dictionary<int, Vector2> ranges = new Dictionary<int, Vector2>();
                for (int i = 0; i < vv.Length; i++)
                {
                    float x = m.MultiplyPoint3x4(vv[i]).x * root.localScale.x;
                    Vector2 r;
                    ranges[part[i]] = ranges.TryGetValue(part[i], out r) ? new Vector2(Mathf.Min(r.x, x), Mathf.Max(r.y, x)) : new Vector2(x, x);
                }
                l.AddRange(ranges.Values);
            }
            return l;
        }

        // The four gaps in metres (negative: the parts overlap): leaf edge to the post on its left
        // and right, and the left and right snap point to the post's outer face. False with the
        // reason when the gate has no leaf, no model or no snap points to measure.
        internal static bool Gaps(GameObject go, float[] gaps, out string why)
        {
            Transform leaf = FenceSizes.Leaf(go);
            List<Vector2> frame = Parts(go, leaf, false);
            List<Vector2> leafParts = leaf != null ? Parts(go, leaf, true) : new List<Vector2>();
            List<Vector3> snaps = GrandGatesTest.Snaps(go);
            if (leafParts.Count == 0 || frame.Count == 0 || snaps.Count == 0)
            {
                why = "leaf " + (leaf != null) + ", leaf parts " + leafParts.Count + ", frame parts " + frame.Count + ", snap points " + snaps.Count;
                return false;
            }
            float a = float.MaxValue, b = float.MinValue, fa = float.MaxValue, fb = float.MinValue;
            foreach (Vector2 p in leafParts)
            {
                a = Mathf.Min(a, p.x);
                b = Mathf.Max(b, p.y);
            }
            // The posts: of the frame parts on each side, the face nearest the leaf; a header or a
            // sill across the whole opening is neither.
            float left = float.NaN, right = float.NaN;
            foreach (Vector2 p in frame)
            {
                fa = Mathf.Min(fa, p.x);
                fb = Mathf.Max(fb, p.y);
                if (p.x < a && p.y > b)
                {
                    continue;
                }
                if (p.x < a && !(p.y <= left))
                {
                    left = p.y;
                }
                if (p.y > b && !(p.x >= right))
                {
                    right = p.x;
                }
            }
            // Snaps are sorted by x: the first is the leftmost, the last the rightmost.
            gaps[0] = a - left;
            gaps[1] = right - b;
            gaps[2] = fa - snaps[0].x;
            gaps[3] = snaps[snaps.Count - 1].x - fb;
            why = "leaf to posts " + M(gaps[0]) + " / " + M(gaps[1]) + " m, snap points to the posts' faces " + M(gaps[2]) + " / " + M(gaps[3]) + " m";
            return true;
        }

        // Every gap measured and none wider than 1 cm (a missing post gives NaN: not ok).
        private static bool Tight(float[] gaps, int n)
        {
            for (int i = 0; i < n; i++)
            {
                if (!(gaps[i] <= MaxGap))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool IsGate(GameObject go)
        {
            return go != null && go.name.IndexOf("gate", StringComparison.OrdinalIgnoreCase) >= 0 && go.GetComponent<Piece>() != null &&
                   go.GetComponentInChildren<Door>(true) != null && FenceSizes.Leaf(go) != null;
        }

        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                check("gategap", false, "needs a loaded world");
                yield break;
            }
            GameObject probe = null;
            float[] gaps = new float[4];
            foreach (GameObject prefab in scene.m_prefabs)
            {
                if (!IsGate(prefab))
                {
                    continue;
                }
                string why;
                bool measured = Gaps(prefab, gaps, out why);
                if (measured && probe == null)
                {
                    probe = prefab;
                }
                check("gategap " + prefab.name + ": closed, the leaf meets its posts and the posts reach the snap points (no gap over 1 cm)",
                    measured && Tight(gaps, 4), why);
            }
            if (probe == null)
            {
                skip("gategap: fail-first", "no gate with a measurable leaf, frame and snap points");
                yield break;
            }
            // Fail-first: the leaf moved 3 cm towards the hinge side opens a 3 cm gap on the other.
            Transform leaf = FenceSizes.Leaf(probe);
            Vector3 was = leaf.localPosition;
            leaf.localPosition = was - Vector3.right * (0.03f / probe.transform.localScale.x);
            string shifted;
            Gaps(probe, gaps, out shifted);
            leaf.localPosition = was;
            check("gategap: fail-first - " + probe.name + "'s leaf moved 3 cm to the left leaves a gap the measure sees",
                !Tight(gaps, 2) && gaps[1] >= 0.029f, shifted);
        }

        internal static IEnumerator Scan(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip, float r)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                skip("gatescan", "no local player");
                yield break;
            }
            List<Piece> near = new List<Piece>();
            Piece.GetAllPiecesInRadius(player.transform.position, r, near);
            int gates = 0;
            float[] gaps = new float[4];
            foreach (Piece p in near)
            {
                if (!IsGate(p.gameObject))
                {
                    continue;
                }
                gates++;
                // An open leaf has turned out of its frame: only the posts are measured then.
                ZNetView nview = p.GetComponent<ZNetView>();
                bool open = nview != null && nview.IsValid() && nview.GetZDO().GetInt(ZDOVars.s_state, 0) != 0;
                string why;
                bool measured = Gaps(p.gameObject, gaps, out why);
                // A piece counts as snapped to the gate when one of its snap points is within 10 cm
                // of one of the gate's; the distance between the two is the gap it leaves.
                List<Piece> around = new List<Piece>();
                Piece.GetAllPiecesInRadius(p.transform.position, 10f, around);
                int snapped = 0;
                float worst = 0f;
                Transform root = p.transform;
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                {
                    if (!FenceSizes.IsSnap(root, t))
                    {
                        continue;
                    }
                    foreach (Piece o in around)
                    {
                        if (o == p)
                        {
                            continue;
                        }
                        foreach (Transform s in o.GetComponentsInChildren<Transform>(true))
                        {
                            float d = Vector3.Distance(t.position, s.position);
                            if (FenceSizes.IsSnap(o.transform, s) && d < 0.1f)
                            {
                                snapped++;
                                worst = Mathf.Max(worst, d);
                            }
                        }
                    }
                }
                check("gatescan " + p.gameObject.name + " at " + p.transform.position.ToString("F1") + ": no gap over 1 cm at its " +
                      (open ? "posts (open)" : "leaf and posts") + " or to the pieces snapped to it",
                    measured && (open ? gaps[2] <= MaxGap && gaps[3] <= MaxGap : Tight(gaps, 4)) && worst <= MaxGap,
                    why + "; " + snapped + " snap point(s) of other pieces on it, widest " + M(worst) + " m");
            }
            if (gates == 0)
            {
                skip("gatescan", "no gate built within " + r.ToString("0", CultureInfo.InvariantCulture) + " m");
            }
            log("gatescan: " + gates + " gate(s) within " + r.ToString("0", CultureInfo.InvariantCulture) + " m");
        }
    }
}
