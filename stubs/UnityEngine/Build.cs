// Stand-in for the engine's members that the building-piece, fire and star code reaches: meshes, renderers,
// colliders, lights, physics queries over the world's colliders, matrices, textures and sprites (no rendering).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    // A mesh holds the vertices, UVs and per-submesh triangles it is given; bounds are computed from them.
    public partial class Mesh
    {
        public List<Vector3> m_vertices = new List<Vector3>();
        public List<Vector2> m_uvs = new List<Vector2>();
        public List<List<int>> m_triangles = new List<List<int>> { new List<int>() };
        public Rendering.IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }

        public int subMeshCount
        {
            get { return m_triangles.Count; }
            set { while (m_triangles.Count < value) { m_triangles.Add(new List<int>()); } if (m_triangles.Count > value) { m_triangles.RemoveRange(value, m_triangles.Count - value); } }
        }

        public Vector3[] vertices { get { return m_vertices.ToArray(); } }
        public void SetVertices(List<Vector3> v) { m_vertices = new List<Vector3>(v); }
        public void SetUVs(int channel, List<Vector2> uvs) { m_uvs = new List<Vector2>(uvs); }
        public void SetTriangles(List<int> tris, int submesh) { subMeshCount = Math.Max(subMeshCount, submesh + 1); m_triangles[submesh] = new List<int>(tris); }
        public int[] GetTriangles(int submesh) { return m_triangles[submesh].ToArray(); }

        public void RecalculateBounds()
        {
            if (m_vertices.Count == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) { b.Encapsulate(v); }
            bounds = b;
        }

        public void RecalculateNormals() { }
        public void RecalculateTangents() { }
    }

    public partial class Shader : Object { }

    public partial class Material
    {
        private readonly Dictionary<string, Vector2> m_scales = new Dictionary<string, Vector2>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { name = source.name; shader = source.shader; color = source.color; mainTextureScale = source.mainTextureScale; mainTextureOffset = source.mainTextureOffset; m_scales = new Dictionary<string, Vector2>(source.m_scales); }

        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public Vector2 mainTextureOffset { get; set; }
        public bool HasProperty(string name) { return name == "_MainTex" || m_scales.ContainsKey(name); }
        public Vector2 GetTextureScale(string name) { return name == "_MainTex" ? mainTextureScale : m_scales.TryGetValue(name, out Vector2 s) ? s : Vector2.one; }
        public void SetTextureScale(string name, Vector2 scale) { if (name == "_MainTex") { mainTextureScale = scale; } else { m_scales[name] = scale; } }
    }

    public partial class Texture2D
    {
        public byte[] m_data;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        public int width { get; set; }
        public int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public static partial class ImageConversion
    {
        // No image decoding: the bytes are kept; the size stays what the texture was made with.
        public static bool LoadImage(Texture2D tex, byte[] data) { tex.m_data = data; return data != null && data.Length > 0; }
    }

    public partial class Sprite
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture, rect = rect, name = texture != null ? texture.name : "" };
        }
    }

    public static partial class SystemInfo
    {
        // The host plays a client, which has a graphics device; a headless server would report Null.
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Direct3D11;
    }

    public partial class MeshFilter
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get { return sharedMesh; } set { sharedMesh = value; } }
    }

    public partial class Renderer
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial
        {
            get { return sharedMaterials.Length > 0 ? sharedMaterials[0] : null; }
            set { sharedMaterials = new[] { value }; }
        }
        public Bounds bounds
        {
            get
            {
                MeshFilter f = GetComponent<MeshFilter>();
                return f != null && f.sharedMesh != null ? BoundsMath.World(transform, f.sharedMesh.bounds) : new Bounds(transform.position, Vector3.zero);
            }
        }
    }

    public partial struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float height, Renderer[] renderers) { screenRelativeTransitionHeight = height; this.renderers = renderers; }
    }

    public partial class LODGroup
    {
        public LOD[] m_lods = new LOD[0];
        public LOD[] GetLODs() { return m_lods; }
        public void SetLODs(LOD[] lods) { m_lods = lods; }
        public void RecalculateBounds() { }
    }

    public partial class Light
    {
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public Color color { get; set; } = Color.white;
    }

    public partial class AudioSource
    {
        public float volume { get; set; } = 1f;
    }

    // Colliders: a local shape, world bounds from the transform.
    public partial class Collider
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        internal virtual Bounds LocalBounds { get { return new Bounds(Vector3.zero, Vector3.zero); } }
        public Bounds bounds { get { return BoundsMath.World(transform, LocalBounds); } }
    }

    public partial class BoxCollider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds { get { return new Bounds(center, size); } }
    }

    public partial class SphereCollider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds { get { return new Bounds(center, Vector3.one * radius * 2f); } }
    }

    public partial class CapsuleCollider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        internal override Bounds LocalBounds { get { return new Bounds(center, new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f)); } }
    }

    public partial class MeshCollider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalBounds { get { return sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero); } }
    }

    internal static class BoundsMath
    {
        // World bounds of a local box: its eight corners through the transform.
        internal static Bounds World(Transform t, Bounds local)
        {
            var b = new Bounds(t.TransformPoint(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 c = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                b.Encapsulate(t.TransformPoint(c));
            }
            return b;
        }
    }

    public partial struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;

        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

        public Vector3 size { get { return extents * 2f; } set { extents = value * 0.5f; } }
        public Vector3 min { get { return center - extents; } }
        public Vector3 max { get { return center + extents; } }

        public void SetMinMax(Vector3 min, Vector3 max) { extents = (max - min) * 0.5f; center = min + extents; }
        public void Encapsulate(Vector3 p) { SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p)); }
        public void Encapsulate(Bounds b) { Encapsulate(b.center - b.extents); Encapsulate(b.center + b.extents); }
        public bool Contains(Vector3 p) { return p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z; }
        public Vector3 ClosestPoint(Vector3 p) { return Vector3.Max(min, Vector3.Min(max, p)); }
        public float SqrDistance(Vector3 p) { return (ClosestPoint(p) - p).sqrMagnitude; }
    }

    public partial struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static implicit operator Vector3(Vector4 v) { return new Vector3(v.x, v.y, v.z); }
    }

    public partial struct Vector2
    {
        public static Vector2 up { get { return new Vector2(0f, 1f); } }
        public static Vector2 right { get { return new Vector2(1f, 0f); } }
    }

    public partial struct Vector2Int
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    }

    public partial struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    // Column-major 4x4 matrix, as the engine keeps it.
    public partial struct Matrix4x4
    {
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;

        public float this[int row, int col]
        {
            get { return GetColumn(col)[row]; }
        }

        public static Matrix4x4 identity { get { return new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f }; } }

        public Vector4 GetColumn(int i)
        {
            switch (i)
            {
                case 0: return new Vector4(m00, m10, m20, m30);
                case 1: return new Vector4(m01, m11, m21, m31);
                case 2: return new Vector4(m02, m12, m22, m32);
                default: return new Vector4(m03, m13, m23, m33);
            }
        }

        public static Matrix4x4 TRS(Vector3 t, Quaternion r, Vector3 s)
        {
            Vector3 x = r * new Vector3(s.x, 0f, 0f), y = r * new Vector3(0f, s.y, 0f), z = r * new Vector3(0f, 0f, s.z);
            return new Matrix4x4
            {
                m00 = x.x, m10 = x.y, m20 = x.z, m01 = y.x, m11 = y.y, m21 = y.z, m02 = z.x, m12 = z.y, m22 = z.z,
                m03 = t.x, m13 = t.y, m23 = t.z, m33 = 1f,
            };
        }

        public static Matrix4x4 Translate(Vector3 t) { return TRS(t, Quaternion.identity, Vector3.one); }

        public Vector3 MultiplyPoint3x4(Vector3 p)
        {
            return new Vector3(m00 * p.x + m01 * p.y + m02 * p.z + m03, m10 * p.x + m11 * p.y + m12 * p.z + m13, m20 * p.x + m21 * p.y + m22 * p.z + m23);
        }

        public Vector3 MultiplyVector(Vector3 v)
        {
            return new Vector3(m00 * v.x + m01 * v.y + m02 * v.z, m10 * v.x + m11 * v.y + m12 * v.z, m20 * v.x + m21 * v.y + m22 * v.z);
        }

        public Vector3 lossyScale
        {
            get { return new Vector3(((Vector3)GetColumn(0)).magnitude, ((Vector3)GetColumn(1)).magnitude, ((Vector3)GetColumn(2)).magnitude); }
        }

        public Quaternion rotation
        {
            get
            {
                Vector3 s = lossyScale;
                Vector3 f = (Vector3)GetColumn(2) / (s.z == 0f ? 1f : s.z), u = (Vector3)GetColumn(1) / (s.y == 0f ? 1f : s.y);
                return Quaternion.LookRotation(f, u);
            }
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new Matrix4x4();
            var cols = new Vector4[4];
            for (int c = 0; c < 4; c++)
            {
                Vector4 bc = b.GetColumn(c);
                float[] v = new float[4];
                for (int row = 0; row < 4; row++)
                {
                    v[row] = a[row, 0] * bc.x + a[row, 1] * bc.y + a[row, 2] * bc.z + a[row, 3] * bc.w;
                }
                cols[c] = new Vector4(v[0], v[1], v[2], v[3]);
            }
            r.m00 = cols[0].x; r.m10 = cols[0].y; r.m20 = cols[0].z; r.m30 = cols[0].w;
            r.m01 = cols[1].x; r.m11 = cols[1].y; r.m21 = cols[1].z; r.m31 = cols[1].w;
            r.m02 = cols[2].x; r.m12 = cols[2].y; r.m22 = cols[2].z; r.m32 = cols[2].w;
            r.m03 = cols[3].x; r.m13 = cols[3].y; r.m23 = cols[3].z; r.m33 = cols[3].w;
            return r;
        }
    }

    public partial struct Vector4
    {
        public float this[int i] { get { return i == 0 ? x : i == 1 ? y : i == 2 ? z : w; } }
    }

    public partial class Transform
    {
        public Vector3 TransformVector(Vector3 v) { return rotation * Vector3.Scale(lossyScale, v); }

        public Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 s = lossyScale;
            Vector3 l = Quaternion.Inverse(rotation) * v;
            return new Vector3(s.x == 0f ? 0f : l.x / s.x, s.y == 0f ? 0f : l.y / s.y, s.z == 0f ? 0f : l.z / s.z);
        }

        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.parent) { if (t == p) { return true; } } return false; }
        public Matrix4x4 localToWorldMatrix { get { Matrix4x4 m = Matrix4x4.TRS(localPosition, localRotation, localScale); return parent == null ? m : parent.localToWorldMatrix * m; } }

        // Inverse of a rotation-and-scale frame: undo the position, the rotation, then the scale.
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Vector3 s = lossyScale;
                var inv = new Vector3(s.x == 0f ? 0f : 1f / s.x, s.y == 0f ? 0f : 1f / s.y, s.z == 0f ? 0f : 1f / s.z);
                Matrix4x4 scale = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, inv);
                return scale * Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(rotation), Vector3.one) * Matrix4x4.Translate(-position);
            }
        }
    }

    public partial struct LayerMask
    {
        private static readonly string[] s_layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "Default_small", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle", "piece_nonsolid", "viewblock", "WaterVolume", "weapon", "blocker", "pathblocker", "smoke", "leaf", "", "" };
        public int value;
        public static implicit operator int(LayerMask m) { return m.value; }
        public static implicit operator LayerMask(int v) { return new LayerMask { value = v }; }
        public static int NameToLayer(string name) { return Array.IndexOf(s_layers, name); }
    }

    public partial struct RaycastHit
    {
        public Collider collider { get; set; }
        public float distance { get; set; }
        public Vector3 point { get; set; }
    }

    // Physics queries report the colliders that the world holds, by their world bounds.
    public static partial class Physics
    {
        private static IEnumerable<Collider> All(int mask, QueryTriggerInteraction q)
        {
            return Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));
        }

        public static void SyncTransforms() { }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask)
        {
            return All(layerMask, QueryTriggerInteraction.UseGlobal).Any(c => c.bounds.SqrDistance(position) <= radius * radius);
        }

        // The sphere's centre line, stepped; each collider is reported once, at the first step that touches it.
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            foreach (Collider c in All(layerMask, q))
            {
                Bounds b = c.bounds;
                for (float t = 0f; t <= maxDistance; t += 0.05f)
                {
                    Vector3 p = origin + d * t;
                    if (b.SqrDistance(p) <= radius * radius) { hits.Add(new RaycastHit { collider = c, distance = t, point = b.ClosestPoint(p) }); break; }
                }
            }
            return hits.ToArray();
        }
    }

    public static partial class Random
    {
        private static System.Random s_rng = new System.Random(1);
        public static void InitState(int seed) { s_rng = new System.Random(seed); }
        public static float value { get { return (float)s_rng.NextDouble(); } }
        public static float Range(float min, float max) { return min + (float)s_rng.NextDouble() * (max - min); }
        public static int Range(int min, int max) { return max <= min ? min : s_rng.Next(min, max); }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) { return v; }
                }
            }
        }
    }

    public partial class Object
    {
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object { return FindObjectsOfType<T>(); }
    }

    public partial class Renderer : Component { }
    public partial class MeshRenderer : Renderer { }
    public partial class MeshCollider : Collider { }
    public partial class SphereCollider : Collider { }
    public partial class LODGroup : Component { }
    public partial class Light : Behaviour { }
    public partial struct Vector2Int { }
    public partial struct LayerMask { }
    public static partial class Physics { }
    public static partial class SystemInfo { }
    public static partial class ImageConversion { }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FindObjectsSortMode { None, InstanceID }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}
