// Stand-in for the engine members that the terrain, mining and building mods use: textures, materials,
// GUI, colliders and physics queries, particles and the newer engine's names.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum EventType { MouseDown, MouseUp, KeyDown = 4, KeyUp, Repaint = 7, Layout }

    public partial class Object
    {
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object { return FindObjectsOfType<T>(); }
    }

    public partial struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public partial struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }
        public static implicit operator Color32(Color c)
        {
            return new Color32((byte)Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f), (byte)Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f),
                (byte)Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f), (byte)Mathf.RoundToInt(Mathf.Clamp01(c.a) * 255f));
        }
    }

    public partial struct Color
    {
        public static Color operator +(Color a, Color b) { return new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a); }
        public static Color operator /(Color a, float d) { return new Color(a.r / d, a.g / d, a.b / d, a.a / d); }

        public static void RGBToHSV(Color c, out float h, out float s, out float v)
        {
            float max = Mathf.Max(c.r, Mathf.Max(c.g, c.b)), min = Mathf.Min(c.r, Mathf.Min(c.g, c.b)), d = max - min;
            v = max;
            s = max > 0f ? d / max : 0f;
            if (d <= 0f) { h = 0f; return; }
            if (max == c.r) { h = (c.g - c.b) / d; }
            else if (max == c.g) { h = 2f + (c.b - c.r) / d; }
            else { h = 4f + (c.r - c.g) / d; }
            h = Mathf.Repeat(h / 6f, 1f);
        }
    }

    public partial struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size { get { return extents * 2f; } }
        public Vector3 min { get { return center - extents; } }
        public Vector3 max { get { return center + extents; } }
        public bool Contains(Vector3 p) { return p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z; }
    }

    public partial struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public partial struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public partial struct Vector2Int
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    }

    public partial struct LayerMask
    {
        private static readonly string[] s_names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "Default_small", "character_net", "vehicle", "piece_nonsolid", "character_ghost", "hitbox", "character_noenv", "smoke", "mist", "viewblock", "WaterVolume", "pathblock", "blocker", "Hidden", "camera", "terrainVisual" };
        public static int GetMask(params string[] names) { int m = 0; foreach (string n in names) { int i = NameToLayer(n); if (i >= 0) { m |= 1 << i; } } return m; }
        public static int NameToLayer(string n) { return Array.IndexOf(s_names, n); }
        public static string LayerToName(int i) { return i >= 0 && i < s_names.Length ? s_names[i] : ""; }
    }

    public partial class Collider
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }
        public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.Scale(transform.lossyScale, Vector3.one)); } }

        // Only the ray's crossing of the bounds: the stand-in has no meshes.
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default(RaycastHit);
            Bounds b = bounds;
            float t0 = 0f, t1 = maxDistance;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(ray.direction[i]) < 1e-6f) { if (ray.origin[i] < b.min[i] || ray.origin[i] > b.max[i]) { return false; } continue; }
                float a = (b.min[i] - ray.origin[i]) / ray.direction[i], c = (b.max[i] - ray.origin[i]) / ray.direction[i];
                t0 = Mathf.Max(t0, Mathf.Min(a, c));
                t1 = Mathf.Min(t1, Mathf.Max(a, c));
            }
            if (t0 > t1) { return false; }
            hit = new RaycastHit { point = ray.origin + ray.direction * t0, distance = t0, collider = this };
            return true;
        }
    }

    public partial class BoxCollider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds { get { return new Bounds(transform.TransformPoint(center), Vector3.Scale(transform.lossyScale, size)); } }
    }

    public partial class MeshCollider : Collider { public Mesh sharedMesh { get; set; } public bool convex { get; set; } }
    public partial class Mesh { public Bounds bounds { get; set; } }
    public partial class MeshFilter { public Mesh sharedMesh { get; set; } }
    public partial class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Material material { get { return sharedMaterial; } set { sharedMaterial = value; } }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material[] materials { get { return sharedMaterials; } set { sharedMaterials = value; } }
        public Bounds bounds { get { return new Bounds(transform.position, transform.lossyScale); } }
        public void SetPropertyBlock(MaterialPropertyBlock block) { }
        public void GetPropertyBlock(MaterialPropertyBlock block) { }
    }
    public partial class MeshRenderer : Renderer { }
    public partial class SkinnedMeshRenderer : Renderer { }
    public partial class ParticleSystemRenderer : Renderer { }
    public partial class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
        public void SetColor(string name, Color c) { m_values[name] = c; }
        public void SetFloat(string name, float f) { m_values[name] = f; }
        public bool isEmpty { get { return m_values.Count == 0; } }
        public Color GetColor(string name) { return m_values.TryGetValue(name, out object v) && v is Color c ? c : Color.clear; }
        public Color GetColor(int id) { return Color.clear; }
        public void SetColor(int id, Color c) { }
        public void Clear() { m_values.Clear(); }
    }

    public partial class Rigidbody
    {
        public Vector3 linearVelocity { get; set; }
        public bool isKinematic { get; set; }
    }

    public static partial class Physics
    {
        // Every enabled collider of the world whose bounds meet the query.
        private static IEnumerable<Collider> All(int mask)
        {
            return Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0);
        }

        private static bool Meets(Bounds b, Vector3 c, Vector3 half)
        {
            return Mathf.Abs(b.center.x - c.x) <= b.extents.x + half.x && Mathf.Abs(b.center.y - c.y) <= b.extents.y + half.y && Mathf.Abs(b.center.z - c.z) <= b.extents.z + half.z;
        }

        public static Collider[] OverlapSphere(Vector3 p, float r) { return OverlapSphere(p, r, -1); }
        public static Collider[] OverlapSphere(Vector3 p, float r, int mask) { return All(mask).Where(c => Meets(c.bounds, p, Vector3.one * r)).ToArray(); }
        public static Collider[] OverlapSphere(Vector3 p, float r, int mask, QueryTriggerInteraction q) { return OverlapSphere(p, r, mask); }
        public static int OverlapSphereNonAlloc(Vector3 p, float r, Collider[] results, int mask) { return Fill(OverlapSphere(p, r, mask), results); }
        public static int OverlapSphereNonAlloc(Vector3 p, float r, Collider[] results, int mask, QueryTriggerInteraction q) { return Fill(OverlapSphere(p, r, mask), results); }
        public static Collider[] OverlapBox(Vector3 c, Vector3 half, Quaternion rot, int mask) { return All(mask).Where(x => Meets(x.bounds, c, half)).ToArray(); }
        public static Collider[] OverlapBox(Vector3 c, Vector3 half, Quaternion rot, int mask, QueryTriggerInteraction q) { return OverlapBox(c, half, rot, mask); }
        public static int OverlapBoxNonAlloc(Vector3 c, Vector3 half, Collider[] results, Quaternion rot, int mask) { return Fill(OverlapBox(c, half, rot, mask), results); }
        public static int OverlapBoxNonAlloc(Vector3 c, Vector3 half, Collider[] results, Quaternion rot, int mask, QueryTriggerInteraction q) { return Fill(OverlapBox(c, half, rot, mask), results); }

        private static int Fill(Collider[] found, Collider[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        public static bool Raycast(Vector3 o, Vector3 d, out RaycastHit hit, float max, int mask)
        {
            RaycastHit[] hits = RaycastAll(new Ray(o, d), max, mask);
            hit = hits.Length > 0 ? hits[0] : default(RaycastHit);
            return hits.Length > 0;
        }

        public static bool Raycast(Ray ray, out RaycastHit hit, float max, int mask) { return Raycast(ray.origin, ray.direction, out hit, max, mask); }

        public static RaycastHit[] RaycastAll(Ray ray, float max, int mask)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider c in All(mask)) { if (c.Raycast(ray, out RaycastHit h, max)) { hits.Add(h); } }
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float max, int mask)
        {
            RaycastHit[] hits = RaycastAll(ray, max, mask);
            int n = Math.Min(hits.Length, results.Length);
            Array.Copy(hits, results, n);
            return n;
        }

        public static int RaycastNonAlloc(Vector3 o, Vector3 d, RaycastHit[] results, float max, int mask) { return RaycastNonAlloc(new Ray(o, d), results, max, mask); }
        public static int RaycastNonAlloc(Vector3 o, Vector3 d, RaycastHit[] results, float max, int mask, QueryTriggerInteraction q) { return RaycastNonAlloc(new Ray(o, d), results, max, mask); }
        public static void SyncTransforms() { }
    }

    public partial class Texture
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public partial class Texture2D
    {
        private Color[] m_pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height, format, mipChain) { }

        public Color[] GetPixels() { return (Color[])m_pixels.Clone(); }
        public void SetPixels(Color[] px) { m_pixels = (Color[])px.Clone(); }
        public void SetPixels32(Color32[] px) { m_pixels = px.Select(p => (Color)p).ToArray(); }
        public Color GetPixel(int x, int y) { return m_pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)]; }
        public Color GetPixelBilinear(float u, float v) { return GetPixel((int)(u * width), (int)(v * height)); }
        public void SetPixel(int x, int y, Color c) { m_pixels[y * width + x] = c; }
        public void Apply() { }
        // No rendering: a read from a render target leaves blank pixels.
        public void ReadPixels(Rect source, int destX, int destY) { }
    }

    public partial class RenderTexture
    {
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite rw) { return new RenderTexture { width = width, height = height }; }
        public static void ReleaseTemporary(RenderTexture t) { }
    }

    public static partial class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public partial class Sprite
    {
        public Texture2D texture { get; set; }
        public Rect textureRect { get; set; }
        public Rect rect { get { return textureRect; } }
        public float pixelsPerUnit { get; set; } = 100f;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture, textureRect = rect, pixelsPerUnit = pixelsPerUnit };
        }
    }

    public partial class Shader : Object
    {
        public static Shader Find(string name) { return new Shader { name = name }; }
        public static int PropertyToID(string name) { return name.GetHashCode(); }
    }

    public partial class Material
    {
        private readonly Dictionary<string, object> m_props = new Dictionary<string, object>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; m_props = new Dictionary<string, object>(source.m_props); name = source.name; }
        public Shader shader { get; set; }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public bool HasProperty(string n) { return m_props.ContainsKey(n); }
        public Color GetColor(string n) { return m_props.TryGetValue(n, out object v) && v is Color c ? c : Color.white; }
        public void SetColor(string n, Color c) { m_props[n] = c; }
        public float GetFloat(string n) { return m_props.TryGetValue(n, out object v) && v is float f ? f : 0f; }
        public void SetFloat(string n, float f) { m_props[n] = f; }
        public Texture GetTexture(string n) { return m_props.TryGetValue(n, out object v) ? v as Texture : null; }
        public void SetTexture(string n, Texture t) { m_props[n] = t; }
    }

    public partial class ParticleSystem
    {
        private MainModule m_main = new MainModule();
        private SizeOverLifetimeModule m_size = new SizeOverLifetimeModule();
        public MainModule main { get { return m_main; } }
        public SizeOverLifetimeModule sizeOverLifetime { get { return m_size; } }

        internal override Component CopyFor(GameObject go)
        {
            var c = (ParticleSystem)base.CopyFor(go);
            c.m_main = new MainModule { startSize = m_main.startSize, startSizeMultiplier = m_main.startSizeMultiplier, startColor = m_main.startColor };
            c.m_size = new SizeOverLifetimeModule { enabled = m_size.enabled, size = m_size.size, sizeMultiplier = m_size.sizeMultiplier };
            return c;
        }

        // Modules are handles onto the system in the engine; here they are shared holders.
        public partial class MainModule
        {
            public MinMaxCurve startSize { get; set; } = new MinMaxCurve(1f);
            public float startSizeMultiplier { get; set; } = 1f;
            public MinMaxGradient startColor { get; set; }
            public MinMaxCurve startSpeed { get; set; }
        }

        public partial class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; } = new MinMaxCurve(1f);
            public float sizeMultiplier { get; set; } = 1f;
        }

        public partial struct MinMaxCurve
        {
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public MinMaxCurve(float constant) : this() { this.constant = constant; constantMin = constant; constantMax = constant; curveMultiplier = constant; }
            public static implicit operator MinMaxCurve(float c) { return new MinMaxCurve(c); }
        }

        public partial struct MinMaxGradient
        {
            public Color color { get; set; }
            public MinMaxGradient(Color c) : this() { color = c; }
            public static implicit operator MinMaxGradient(Color c) { return new MinMaxGradient(c); }
        }
    }

    public partial class Transform
    {
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.parent) { if (t == p) { return true; } } return false; }
    }

    public partial class RectTransform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    public static partial class Random
    {
        private static readonly System.Random s_rng = new System.Random(1234);
        public static float value { get { return (float)s_rng.NextDouble(); } }
        public static float Range(float min, float max) { return min + (max - min) * value; }
        public static int Range(int min, int max) { return max <= min ? min : s_rng.Next(min, max); }
        public static Vector2 insideUnitCircle { get { float a = value * Mathf.PI * 2f, r = Mathf.Sqrt(value); return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r); } }
        public static Vector3 insideUnitSphere { get { Vector2 c = insideUnitCircle; return new Vector3(c.x, value * 2f - 1f, c.y) * value; } }
    }

    public static partial class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static partial class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get { return Rendering.GraphicsDeviceType.Null; } }
    }

    public partial class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
    }

    public partial class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public partial class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle; normal = new GUIStyleState { textColor = other.normal.textColor }; }
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public partial class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    public static partial class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();
        // No screen: labels drawn are kept so a caller can read them back.
        public static readonly List<string> Drawn = new List<string>();
        public static void Label(Rect r, string text, GUIStyle style) { Drawn.Add(text); }
    }
}

namespace TMPro
{
    // The text-mesh label that the game's HUD uses: its text and size are kept.
    public partial class TMP_Text : UnityEngine.Behaviour
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; }
        public int maxVisibleCharacters { get; set; }
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}
