// Stand-in for the engine members that part CalvaTecA reaches: meshes, renderers, textures, colliders and their queries.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial struct Color
    {
        public static Color operator /(Color c, float d) { return new Color(c.r / d, c.g / d, c.b / d, c.a / d); }
        public static Color operator +(Color x, Color y) { return new Color(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a); }
    }

    public partial struct Matrix4x4
    {
        public override string ToString() { return ToString("F5"); }
        public string ToString(string f) { var sb = new System.Text.StringBuilder(); for (int r = 0; r < 4; r++) { for (int c = 0; c < 4; c++) { sb.Append(this[r, c].ToString(f)).Append(c < 3 ? "\t" : "\n"); } } return sb.ToString(); }

    }

    public partial struct LayerMask
    {
        private static readonly string[] s_layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "", "", "smoke" };
    }

    // Queries over the colliders the world holds, by their world bounds; no simulation.
    public static partial class Physics
    {
        private static IEnumerable<Collider> Near(Vector3 p, float r, int mask, QueryTriggerInteraction q)
        {
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || !c.gameObject.activeInHierarchy || (mask & (1 << c.gameObject.layer)) == 0) { continue; }
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) { continue; }
                Bounds b = c.bounds;
                // A collider counts when the nearest point of its world bounds box lies within r.
                // A rotated collider, or a sphere near a box's corner, can match here where
                // Unity's shape test would not.
                Vector3 cl = Vector3.Max(b.min, Vector3.Min(b.max, p));
                if ((cl - p).sqrMagnitude <= r * r) { yield return c; }
            }
        }

        // Overlap of the two colliders' world bounds along the axis of least overlap.
        public static bool ComputePenetration(Collider a, Vector3 pa, Quaternion ra, Collider b, Vector3 pb, Quaternion rb, out Vector3 direction, out float distance)
        {
            // The position and rotation arguments are ignored here. Unity tests the true shapes at
            // the given poses.
            Bounds x = a.bounds, y = b.bounds;
            direction = Vector3.zero; distance = 0f;
            float best = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float o = Mathf.Min(x.max[i], y.max[i]) - Mathf.Max(x.min[i], y.min[i]);
                if (o <= 0f) { return false; }
                if (o < best) { best = o; direction = Vector3.zero; direction[i] = x.center[i] < y.center[i] ? -1f : 1f; }
            }
            distance = best;
            return true;
        }
    }

    public partial class Texture : Object
    {
        public int anisoLevel { get; set; } = 1;
    }

    // A pixel store; no GPU.
    public partial class Texture2D : Texture
    {
        public Color[] GetPixels(int x, int y, int w, int h) { var px = new Color[w * h]; for (int j = 0; j < h; j++) { for (int i = 0; i < w; i++) { px[j * w + i] = GetPixel(x + i, y + j); } } return px; }
    }
}
