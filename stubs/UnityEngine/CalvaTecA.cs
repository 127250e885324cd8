// Stand-in for the engine members that part CalvaTecA reaches: meshes, renderers, textures, colliders and their queries.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static implicit operator Vector3(Vector4 v) { return new Vector3(v.x, v.y, v.z); }
        public static implicit operator Vector4(Vector3 v) { return new Vector4(v.x, v.y, v.z, 0f); }
    }

    public partial struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public partial struct Color
    {
        public static Color operator /(Color c, float d) { return new Color(c.r / d, c.g / d, c.b / d, c.a / d); }
        public static Color operator +(Color x, Color y) { return new Color(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a); }
    }

    public partial struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size { get { return extents * 2f; } set { extents = value * 0.5f; } }
        public Vector3 min { get { return center - extents; } }
        public Vector3 max { get { return center + extents; } }
        public void Encapsulate(Vector3 p) { Vector3 lo = Vector3.Min(min, p), hi = Vector3.Max(max, p); center = (lo + hi) * 0.5f; extents = (hi - lo) * 0.5f; }
        public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
        public bool Contains(Vector3 p) { Vector3 lo = min, hi = max; return p.x >= lo.x && p.y >= lo.y && p.z >= lo.z && p.x <= hi.x && p.y <= hi.y && p.z <= hi.z; }
    }

    // Column-major 4x4 matrix, as the engine keeps it.
    public partial struct Matrix4x4
    {
        private float[] m_m;
        private float[] M { get { return m_m ?? (m_m = new float[16]); } }
        public float this[int row, int col] { get { return M[row + col * 4]; } set { M[row + col * 4] = value; } }
        public float this[int i] { get { return M[i]; } set { M[i] = value; } }

        public static Matrix4x4 identity { get { var m = new Matrix4x4(); m[0, 0] = m[1, 1] = m[2, 2] = m[3, 3] = 1f; return m; } }

        public static Matrix4x4 TRS(Vector3 t, Quaternion r, Vector3 s)
        {
            var m = new Matrix4x4();
            Vector3 cx = r * new Vector3(s.x, 0f, 0f), cy = r * new Vector3(0f, s.y, 0f), cz = r * new Vector3(0f, 0f, s.z);
            m.SetColumn(0, new Vector4(cx.x, cx.y, cx.z, 0f));
            m.SetColumn(1, new Vector4(cy.x, cy.y, cy.z, 0f));
            m.SetColumn(2, new Vector4(cz.x, cz.y, cz.z, 0f));
            m.SetColumn(3, new Vector4(t.x, t.y, t.z, 1f));
            return m;
        }

        public override string ToString() { return ToString("F5"); }
        public string ToString(string f) { var sb = new System.Text.StringBuilder(); for (int r = 0; r < 4; r++) { for (int c = 0; c < 4; c++) { sb.Append(this[r, c].ToString(f)).Append(c < 3 ? "\t" : "\n"); } } return sb.ToString(); }
        public Vector4 GetColumn(int c) { return new Vector4(this[0, c], this[1, c], this[2, c], this[3, c]); }
        public void SetColumn(int c, Vector4 v) { this[0, c] = v.x; this[1, c] = v.y; this[2, c] = v.z; this[3, c] = v.w; }
        public Vector3 MultiplyPoint3x4(Vector3 p) { return MultiplyVector(p) + new Vector3(this[0, 3], this[1, 3], this[2, 3]); }
        public Vector3 MultiplyPoint(Vector3 p) { return MultiplyPoint3x4(p); }

        public Vector3 MultiplyVector(Vector3 v)
        {
            return new Vector3(this[0, 0] * v.x + this[0, 1] * v.y + this[0, 2] * v.z,
                               this[1, 0] * v.x + this[1, 1] * v.y + this[1, 2] * v.z,
                               this[2, 0] * v.x + this[2, 1] * v.y + this[2, 2] * v.z);
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var m = new Matrix4x4();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                {
                    float s = 0f;
                    for (int k = 0; k < 4; k++) { s += a[r, k] * b[k, c]; }
                    m[r, c] = s;
                }
            return m;
        }

        // Affine inverse (the engine's transforms have a last row of 0 0 0 1).
        public Matrix4x4 inverse
        {
            get
            {
                float a = this[0, 0], b = this[0, 1], c = this[0, 2], d = this[1, 0], e = this[1, 1], f = this[1, 2], g = this[2, 0], h = this[2, 1], i = this[2, 2];
                float det = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
                var m = identity;
                if (Mathf.Abs(det) < 1e-12f) { return m; }
                float k = 1f / det;
                m[0, 0] = (e * i - f * h) * k; m[0, 1] = (c * h - b * i) * k; m[0, 2] = (b * f - c * e) * k;
                m[1, 0] = (f * g - d * i) * k; m[1, 1] = (a * i - c * g) * k; m[1, 2] = (c * d - a * f) * k;
                m[2, 0] = (d * h - e * g) * k; m[2, 1] = (b * g - a * h) * k; m[2, 2] = (a * e - b * d) * k;
                Vector3 t = m.MultiplyVector(new Vector3(this[0, 3], this[1, 3], this[2, 3]));
                m[0, 3] = -t.x; m[1, 3] = -t.y; m[2, 3] = -t.z;
                return m;
            }
        }
    }

    public partial class Transform
    {
        public Matrix4x4 localToWorldMatrix { get { return Matrix4x4.TRS(position, rotation, lossyScale); } }
        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }
        public Vector3 TransformVector(Vector3 v) { return rotation * Vector3.Scale(lossyScale, v); }
        public Vector3 InverseTransformVector(Vector3 v) { return worldToLocalMatrix.MultiplyVector(v); }
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.parent) { if (t == p) { return true; } } return false; }
    }

    public static partial class Random
    {
        private static System.Random s_rng = new System.Random();
        private static int s_seed;

        public partial struct State { internal int Seed; internal int Draws; }

        public static State state
        {
            get { return new State { Seed = s_seed, Draws = s_draws }; }
            set { InitState(value.Seed); for (int i = 0; i < value.Draws; i++) { s_rng.NextDouble(); } s_draws = value.Draws; }
        }

        private static int s_draws;
        public static void InitState(int seed) { s_seed = seed; s_rng = new System.Random(seed); s_draws = 0; }
        private static double Next() { s_draws++; return s_rng.NextDouble(); }
        public static float value { get { return (float)Next(); } }
        public static float Range(float min, float max) { return min + (float)Next() * (max - min); }
        public static int Range(int min, int max) { return max <= min ? min : min + (int)(Next() * (max - min)); }
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // World bounds, for the queries below.
        public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds
        {
            get
            {
                var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                Vector3 e = size * 0.5f;
                for (int i = 0; i < 8; i++) { b.Encapsulate(transform.TransformPoint(center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z))); }
                return b;
            }
        }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public override Bounds bounds { get { float r = radius * Mathf.Max(transform.lossyScale.x, transform.lossyScale.y, transform.lossyScale.z); return new Bounds(transform.TransformPoint(center), Vector3.one * r * 2f); } }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        public override Bounds bounds
        {
            get
            {
                if (sharedMesh == null) { return base.bounds; }
                var b = new Bounds(transform.TransformPoint(sharedMesh.bounds.center), Vector3.zero);
                foreach (Vector3 v in sharedMesh.vertices) { b.Encapsulate(transform.TransformPoint(v)); }
                return b;
            }
        }
    }

    public partial struct LayerMask
    {
        private static readonly string[] s_layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "", "", "smoke" };
        public int value;
        public static int NameToLayer(string name) { return Array.IndexOf(s_layers, name); }
        public static string LayerToName(int layer) { return layer >= 0 && layer < s_layers.Length ? s_layers[layer] : ""; }
        public static int GetMask(params string[] names) { int m = 0; foreach (string n in names) { int l = NameToLayer(n); if (l >= 0) { m |= 1 << l; } } return m; }
        public static implicit operator int(LayerMask m) { return m.value; }
        public static implicit operator LayerMask(int v) { return new LayerMask { value = v }; }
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
                Vector3 cl = Vector3.Max(b.min, Vector3.Min(b.max, p));
                if ((cl - p).sqrMagnitude <= r * r) { yield return c; }
            }
        }

        public static Collider[] OverlapSphere(Vector3 p, float r) { return Near(p, r, -1, QueryTriggerInteraction.UseGlobal).ToArray(); }
        public static Collider[] OverlapSphere(Vector3 p, float r, int mask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return Near(p, r, mask, q).ToArray(); }

        public static int OverlapSphereNonAlloc(Vector3 p, float r, Collider[] results, int mask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (Collider c in Near(p, r, mask, q)) { if (n >= results.Length) { break; } results[n++] = c; }
            return n;
        }

        public static void SyncTransforms() { }

        // Overlap of the two colliders' world bounds along the axis of least overlap.
        public static bool ComputePenetration(Collider a, Vector3 pa, Quaternion ra, Collider b, Vector3 pb, Quaternion rb, out Vector3 direction, out float distance)
        {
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

    public enum IndexFormat { UInt16, UInt32 }

    public partial class Mesh : Object
    {
        private readonly List<int[]> m_tris = new List<int[]> { new int[0] };
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector2[] uv2 { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public IndexFormat indexFormat { get; set; }
        public bool isReadable { get; set; } = true;
        public Bounds bounds { get; set; }
        public int vertexCount { get { return vertices.Length; } }
        public int subMeshCount { get { return m_tris.Count; } set { while (m_tris.Count < value) { m_tris.Add(new int[0]); } if (m_tris.Count > value) { m_tris.RemoveRange(value, m_tris.Count - value); } } }
        public int[] triangles { get { return m_tris.SelectMany(t => t).ToArray(); } set { m_tris.Clear(); m_tris.Add(value.ToArray()); } }
        public int[] GetTriangles(int sub) { return m_tris[sub].ToArray(); }
        public void SetTriangles(int[] tris, int sub) { subMeshCount = Mathf.Max(subMeshCount, sub + 1); m_tris[sub] = tris.ToArray(); }
        public void SetTriangles(List<int> tris, int sub) { SetTriangles(tris.ToArray(), sub); }
        public void SetVertices(List<Vector3> v) { vertices = v.ToArray(); }
        public void SetNormals(List<Vector3> v) { normals = v.ToArray(); }
        public void SetColors(List<Color> v) { colors = v.ToArray(); }
        public void SetUVs(int channel, List<Vector2> v) { if (channel == 0) { uv = v.ToArray(); } else { uv2 = v.ToArray(); } }
        public void RecalculateNormals() { normals = new Vector3[vertices.Length]; }
        public void RecalculateTangents() { tangents = new Vector4[vertices.Length]; }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) { b.Encapsulate(v); }
            bounds = b;
        }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get { return sharedMesh; } set { sharedMesh = value; } }
    }

    public partial class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial { get { return sharedMaterials.Length > 0 ? sharedMaterials[0] : null; } set { sharedMaterials = new[] { value }; } }
        public Material material { get { return sharedMaterial; } set { sharedMaterial = value; } }
        public Material[] materials { get { return sharedMaterials; } set { sharedMaterials = value; } }
    }

    public partial class MeshRenderer : Renderer { }

    public partial class LODGroup : Component
    {
        public void RecalculateBounds() { }
    }

    public partial class Material : Object
    {
        private readonly Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Material() { }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { name = source.name; shader = source.shader; color = source.color; foreach (var kv in source.m_textures) { m_textures[kv.Key] = kv.Value; } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public bool HasProperty(string name) { return m_textures.ContainsKey(name); }
        public Texture GetTexture(string name) { return m_textures.TryGetValue(name, out Texture t) ? t : null; }
        public void SetTexture(string name, Texture t) { m_textures[name] = t; }
        public string[] GetTexturePropertyNames() { return m_textures.Keys.ToArray(); }
    }

    public partial class Shader : Object { }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    // A pixel store; no GPU.
    public partial class Texture2D : Texture
    {
        private Color[] m_px;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.width = width; this.height = height; m_px = new Color[width * height];
        }
        public Color[] GetPixels() { return (Color[])m_px.Clone(); }
        public Color[] GetPixels(int x, int y, int w, int h) { var px = new Color[w * h]; for (int j = 0; j < h; j++) { for (int i = 0; i < w; i++) { px[j * w + i] = GetPixel(x + i, y + j); } } return px; }
        public void SetPixels(Color[] px) { m_px = (Color[])px.Clone(); }
        public Color GetPixel(int x, int y) { return m_px.Length == 0 ? Color.clear : m_px[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)]; }
        public void SetPixel(int x, int y, Color c) { m_px[y * width + x] = c; }
        public Color GetPixelBilinear(float u, float v) { return GetPixel(Mathf.FloorToInt(u * width), Mathf.FloorToInt(v * height)); }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // Copies from the active render texture's source.
        public void ReadPixels(Rect r, int dx, int dy)
        {
            if (RenderTexture.active?.m_source is Texture2D src)
            {
                for (int y = 0; y < (int)r.height && y < height; y++)
                    for (int x = 0; x < (int)r.width && x < width; x++) { SetPixel(x, y, src.GetPixel(x + (int)r.x, y + (int)r.y)); }
            }
        }
    }

    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public partial class RenderTexture : Texture
    {
        internal Texture m_source;
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int w, int h, int depth, RenderTextureFormat format, RenderTextureReadWrite rw) { return new RenderTexture { width = w, height = h }; }
        public static void ReleaseTemporary(RenderTexture rt) { }
    }

    public static partial class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { dest.m_source = source; }
    }

    public static partial class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType { get { return GraphicsDeviceType.Null; } }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; set; }
        public Rect textureRect { get; set; }
        public float pixelsPerUnit { get; set; } = 100f;
        public static Sprite Create(Texture2D tex, Rect rect, Vector2 pivot, float pixelsPerUnit) { return new Sprite { texture = tex, textureRect = rect, pixelsPerUnit = pixelsPerUnit }; }
    }
}
