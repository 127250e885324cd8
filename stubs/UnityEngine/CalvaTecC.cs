// Stand-in for the engine's colliders, bounds, physics queries, layers, random state, textures and UI rects that CalvaTec part C reaches.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size { get { return extents * 2f; } set { extents = value * 0.5f; } }
        public Vector3 min { get { return center - extents; } }
        public Vector3 max { get { return center + extents; } }

        public void Encapsulate(Bounds b)
        {
            Vector3 lo = Vector3.Min(min, b.min), hi = Vector3.Max(max, b.max);
            center = (lo + hi) * 0.5f;
            extents = (hi - lo) * 0.5f;
        }

        // Slab test: the distance along the ray to the box, if it meets it.
        public bool IntersectRay(Ray ray, out float distance)
        {
            float lo = float.NegativeInfinity, hi = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float o = ray.origin[i], d = ray.direction[i], a = min[i], b = max[i];
                if (Mathf.Abs(d) < 1e-8f) { if (o < a || o > b) { distance = 0f; return false; } continue; }
                float t1 = (a - o) / d, t2 = (b - o) / d;
                lo = Math.Max(lo, Math.Min(t1, t2));
                hi = Math.Min(hi, Math.Max(t1, t2));
            }
            distance = Math.Max(lo, 0f);
            return hi >= lo && hi >= 0f;
        }
    }

    public partial struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public partial class Collider
    {
        public bool isTrigger;
        public bool enabled = true;
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }
        // The shape in local space; each collider kind gives its own.
        internal virtual Bounds LocalBounds() { return new Bounds(Vector3.zero, Vector3.zero); }

        public Bounds bounds
        {
            get
            {
                Bounds l = LocalBounds();
                return new Bounds(transform.TransformPoint(l.center), Vector3.Scale(l.size, transform.lossyScale));
            }
        }
    }

    public partial class BoxCollider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override Bounds LocalBounds() { return new Bounds(center, size); }
    }

    public partial class CapsuleCollider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;
        internal override Bounds LocalBounds()
        {
            var s = new Vector3(radius * 2f, radius * 2f, radius * 2f);
            s[direction] = Mathf.Max(height, radius * 2f);
            return new Bounds(center, s);
        }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override Bounds LocalBounds() { return new Bounds(center, Vector3.one * radius * 2f); }
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        internal override Bounds LocalBounds() { return sharedMesh != null ? sharedMesh.bounds : base.LocalBounds(); }
    }

    public partial class Mesh
    {
        public Bounds bounds;
    }

    public partial class MeshFilter
    {
        public Mesh sharedMesh;
    }

    public partial class Renderer : Component { }
    public partial class MeshRenderer : Renderer { }

    public partial struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public float distance { get; set; }
    }

    public static partial class LayerMask
    {
        private static readonly string[] s_names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "character_noenv", "vehicle", "Default_small", "smoke", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_net", "skybox", "", "" };
        public static int NameToLayer(string name) { return Array.IndexOf(s_names, name); }
        public static string LayerToName(int layer) { return layer >= 0 && layer < s_names.Length ? s_names[layer] : ""; }
        public static int GetMask(params string[] names)
        {
            int m = 0;
            foreach (string n in names) { int l = NameToLayer(n); if (l >= 0) { m |= 1 << l; } }
            return m;
        }
    }

    // Queries against the colliders the world holds, by their bounds.
    public static partial class Physics
    {
        private static IEnumerable<Collider> Live(int mask, QueryTriggerInteraction q)
        {
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (mask & (1 << c.gameObject.layer)) == 0) { continue; }
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) { continue; }
                yield return c;
            }
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var ray = new Ray(origin, direction);
            var hits = new List<RaycastHit>();
            foreach (Collider c in Live(layerMask, q))
            {
                if (c.bounds.IntersectRay(ray, out float d) && d <= maxDistance)
                {
                    hits.Add(new RaycastHit { collider = c, distance = d, point = origin + ray.direction * d });
                }
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] all = RaycastAll(origin, direction, maxDistance, layerMask, q);
            hit = all.Length > 0 ? all[0] : default(RaycastHit);
            return all.Length > 0;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            return Live(~0, QueryTriggerInteraction.Collide).Where(c =>
            {
                Bounds b = c.bounds;
                Vector3 p = Vector3.Max(b.min, Vector3.Min(position, b.max));
                return (p - position).sqrMagnitude <= radius * radius;
            }).ToArray();
        }
    }

    public static partial class Random
    {
        private static System.Random s_rng = new System.Random(1);

        [Serializable]
        public partial struct State { internal System.Random m_rng; }

        public static State state
        {
            get { return new State { m_rng = Clone(s_rng) }; }
            set { s_rng = Clone(value.m_rng ?? new System.Random(1)); }
        }

        private static System.Random Clone(System.Random r)
        {
            var f = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            using (var ms = new System.IO.MemoryStream()) { f.Serialize(ms, r); ms.Position = 0; return (System.Random)f.Deserialize(ms); }
        }

        public static void InitState(int seed) { s_rng = new System.Random(seed); }
        public static float value { get { return (float)s_rng.NextDouble(); } }
        public static float Range(float min, float max) { return min + (float)s_rng.NextDouble() * (max - min); }
        public static int Range(int min, int max) { return max <= min ? min : s_rng.Next(min, max); }
    }

    public partial struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin { get { return x; } }
        public float yMin { get { return y; } }
        public float xMax { get { return x + width; } }
        public float yMax { get { return y + height; } }
        public Vector2 center { get { return new Vector2(x + width * 0.5f, y + height * 0.5f); } }
        public bool Contains(Vector2 p) { return p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax; }
    }

    // Anchors at one point of the parent's rect: the local position follows from the anchored position.
    public partial class RectTransform
    {
        private Vector2 m_anchored;
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; }
        public Rect rect { get { return new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y); } }

        public Vector2 anchoredPosition
        {
            get { return m_anchored; }
            set
            {
                m_anchored = value;
                Rect pr = parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);
                Vector2 a = new Vector2(pr.xMin + pr.width * anchorMin.x, pr.yMin + pr.height * anchorMin.y);
                localPosition = new Vector3(a.x + value.x, a.y + value.y, localPosition.z);
            }
        }
    }

    public partial class Transform
    {
        public int GetSiblingIndex() { return parent == null ? 0 : parent.m_children.IndexOf(this); }
        public void SetSiblingIndex(int index)
        {
            if (parent == null) { return; }
            parent.m_children.Remove(this);
            parent.m_children.Insert(Math.Max(0, Math.Min(index, parent.m_children.Count)), this);
        }
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.parent) { if (t == p) { return true; } } return false; }
    }

    public enum TextureWrapMode { Repeat, Clamp }
    public enum FindObjectsSortMode { None, InstanceID }

    public partial class Texture
    {
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public float mipMapBias { get; set; }
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    // Pixels are kept in memory only; nothing is drawn.
    public partial class Texture2D
    {
        internal Color32[] m_px;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            m_px = new Color32[width * height];
        }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false, false) { }

        public void SetPixelData<T>(T[] data, int mipLevel)
        {
            if (data is Color32[] c) { Array.Copy(c, m_px, Math.Min(c.Length, m_px.Length)); }
        }

        public Color32[] GetPixels32() { return (Color32[])m_px.Clone(); }
        public void SetPixels32(Color32[] px) { Array.Copy(px, m_px, Math.Min(px.Length, m_px.Length)); }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public partial class Sprite
    {
        public Texture2D texture { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return new Sprite { texture = texture }; }
    }

    public partial class Canvas : Behaviour { public float scaleFactor = 1f; }

    public static partial class ScreenCapture
    {
        // No renderer: the shot is not taken.
        public static void CaptureScreenshot(string filename) { }
    }

    public static partial class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get { return Rendering.GraphicsDeviceType.Null; } }
    }

    public partial class AnimationCurve { }

    public partial class Object
    {
        public static T FindAnyObjectByType<T>() where T : Object { return FindObjectOfType<T>(); }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object { return FindObjectsOfType<T>(); }
    }
}

namespace UnityEngine.UI
{
    public partial class RawImage
    {
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public Texture texture { get; set; }
        public RectTransform rectTransform { get { return transform as RectTransform; } }
        public Canvas canvas { get { return GetComponentInParent<Canvas>(); } }
    }
}

namespace UnityEngine
{
    public partial struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }
}
