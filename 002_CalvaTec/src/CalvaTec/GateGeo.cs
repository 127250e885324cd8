using System.Collections.Generic;
using UnityEngine;

namespace CalvaTec
{
    // Mesh geometry the gate rebuild reads: the separate parts of a mesh, their bounds, the
    // underside line of the old header boards, and a prefab's snap points.
    internal static class GateGeo
    {
        // Triangles that share a vertex position belong to one part (split vertices at hard edges
        // still join). Each part lists its triangle numbers, in mesh order.
        internal static IEnumerable<List<int>> Parts(Vector3[] world, int[] tris)
        {
            int n = tris.Length / 3;
            var id = new Dictionary<Vector3, int>();
            var parent = new int[world.Length];
            for (int i = 0; i < world.Length; i++)
            {
                // Positions are welded at 0.1 mm, so float noise does not split a board.
                Vector3 k = new Vector3(Mathf.Round(world[i].x * 1e4f), Mathf.Round(world[i].y * 1e4f), Mathf.Round(world[i].z * 1e4f));
                int first;
                if (!id.TryGetValue(k, out first)) { first = i; id[k] = i; }
                parent[i] = first;
            }
            for (int t = 0; t < n; t++)
            {
                int a = Root(parent, tris[t * 3]);
                for (int c = 1; c < 3; c++) { int b = Root(parent, tris[t * 3 + c]); if (b != a) parent[b] = a; }
            }
            var parts = new Dictionary<int, List<int>>();
            var order = new List<List<int>>();
            for (int t = 0; t < n; t++)
            {
                int r = Root(parent, tris[t * 3]);
                List<int> p;
                if (!parts.TryGetValue(r, out p)) { p = new List<int>(); parts[r] = p; order.Add(p); }
                p.Add(t);
            }
            return order;
        }

        private static int Root(int[] parent, int i)
        {
            while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; }
            return i;
        }

        internal static Bounds PartBounds(Vector3[] world, int[] tris, List<int> part)
        {
            var b = new Bounds(world[tris[part[0] * 3]], Vector3.zero);
            foreach (int t in part)
                for (int c = 0; c < 3; c++) b.Encapsulate(world[tris[t * 3 + c]]);
            return b;
        }

        // Underside height at x from the boards' (minX, y at minX, maxX, y at maxX), sorted by
        // minX: on a board its own line, between two boards the line across the gap, beyond the
        // ends the outer board's line carried on.
        internal static float Curve(List<Vector4> unders, float x)
        {
            if (unders.Count == 0) return 0f;
            Vector4 u = unders[0];
            for (int i = 0; i < unders.Count; i++)
            {
                u = unders[i];
                if (x <= u.z) break;
                if (i + 1 < unders.Count && x < unders[i + 1].x)
                    return Line(u.z, u.w, unders[i + 1].x, unders[i + 1].y, x);
            }
            return Line(u.x, u.y, u.z, u.w, x);
        }

        private static float Line(float x0, float y0, float x1, float y1, float x)
        {
            return x1 - x0 < 1e-6f ? y0 : y0 + (y1 - y0) * (x - x0) / (x1 - x0);
        }

        // The prefab's snap points in its own space, scale folded in.
        internal static List<Vector3> Snaps(GameObject go) { return GrandGatesTest.Snaps(go); }
    }
}
