// Stand-in for the engine's meshes, renderers, materials, shaders and textures: they hold what is put in
// them; nothing is drawn.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private readonly List<int[]> m_submeshes = new List<int[]> { new int[0] };

        public Vector3[] vertices { get { return (Vector3[])m_vertices.Clone(); } set { m_vertices = (Vector3[])value.Clone(); } }
        public int vertexCount { get { return m_vertices.Length; } }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector2[] uv2 { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public Bounds bounds { get; set; }
        /// <summary>
        /// Always true here; in Unity a mesh whose read/write access is turned off reports false,
        /// and its data can't be read from script.
        /// </summary>
        public bool isReadable { get { return true; } }
        public Rendering.IndexFormat indexFormat { get; set; }

        public int subMeshCount
        {
            get { return m_submeshes.Count; }
            set { while (m_submeshes.Count < value) { m_submeshes.Add(new int[0]); } while (m_submeshes.Count > value) { m_submeshes.RemoveAt(m_submeshes.Count - 1); } }
        }

        public int[] triangles
        {
            get { return m_submeshes.SelectMany(t => t).ToArray(); }
            set { m_submeshes.Clear(); m_submeshes.Add((int[])value.Clone()); }
        }

        public int[] GetTriangles(int submesh) { return (int[])m_submeshes[submesh].Clone(); }
        public void SetTriangles(int[] tris, int submesh) { subMeshCount = Mathf.Max(subMeshCount, submesh + 1); m_submeshes[submesh] = (int[])tris.Clone(); }
        public void SetTriangles(List<int> tris, int submesh) { SetTriangles(tris.ToArray(), submesh); }
        public void SetVertices(List<Vector3> v) { vertices = v.ToArray(); }
        public void SetNormals(List<Vector3> n) { normals = n.ToArray(); }
        /// <summary>
        /// Every channel other than 0 lands in uv2, whereas Unity puts channel 1 in uv2, channel 2
        /// in uv3 and so on.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) { uv = uvs.ToArray(); } else { uv2 = uvs.ToArray(); } }
        public void Clear() { m_vertices = new Vector3[0]; m_submeshes.Clear(); m_submeshes.Add(new int[0]); }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) { b.Encapsulate(v); }
            bounds = b;
        }

        /// <summary>
        /// Fills zero vectors, one per vertex, while Unity computes normals from the triangles;
        /// RecalculateTangents likewise leaves zeros where Unity derives tangents from normals and
        /// UVs.
        /// </summary>
        public void RecalculateNormals() { normals = new Vector3[m_vertices.Length]; }
        public void RecalculateTangents() { tangents = new Vector4[m_vertices.Length]; }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Gives back the shared mesh itself; Unity's mesh getter hands out a per-object copy of a
        /// shared mesh on first use.
        /// </summary>
        public Mesh mesh { get { return sharedMesh; } set { sharedMesh = value; } }
    }

    public partial class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get { return sharedMaterials.FirstOrDefault(); } set { sharedMaterials = new[] { value }; } }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        /// <summary>
        /// Reads and writes the shared material, unlike Unity, where material and materials
        /// instance a copy on first access.
        /// </summary>
        public Material material { get { return sharedMaterial; } set { sharedMaterial = value; } }
        public Material[] materials { get { return sharedMaterials; } set { sharedMaterials = value; } }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }

        /// <summary>
        /// Only the centre and the two opposite corners are transformed, so under rotation this box
        /// can be smaller than Unity's world box, which encloses all eight corners.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                MeshFilter f = GetComponent<MeshFilter>();
                Bounds local = f != null && f.sharedMesh != null ? f.sharedMesh.bounds : new Bounds();
                var b = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                b.Encapsulate(transform.TransformPoint(local.min));
                b.Encapsulate(transform.TransformPoint(local.max));
                return b;
            }
        }
    }

    public partial class MeshRenderer : Renderer { }

    public partial class Shader : Object
    {
        private static readonly Dictionary<string, object> s_globals = new Dictionary<string, object>();

        /// <summary>
        /// Always returns a new shader, even for a name that matches none, where Unity returns
        /// null.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
        public static int PropertyToID(string name) { return name.GetHashCode(); }
        public static void SetGlobalFloat(string name, float value) { s_globals[name] = value; }
        public static void SetGlobalVector(string name, Vector4 value) { s_globals[name] = value; }
        public static void SetGlobalColor(string name, Color value) { s_globals[name] = value; }
        public static float GetGlobalFloat(string name) { return s_globals.TryGetValue(name, out object v) && v is float f ? f : 0f; }
        public static Vector4 GetGlobalVector(string name) { return s_globals.TryGetValue(name, out object v) && v is Vector4 f ? f : default(Vector4); }
        public static Color GetGlobalColor(string name) { return s_globals.TryGetValue(name, out object v) && v is Color f ? f : default(Color); }
    }

    public partial class Material : Object
    {
        private readonly Dictionary<string, object> m_props = new Dictionary<string, object>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; foreach (KeyValuePair<string, object> kv in source.m_props) { m_props[kv.Key] = kv.Value; } name = source.name; }

        public Shader shader { get; set; }
        public int renderQueue { get; set; }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public bool HasProperty(string name) { return m_props.ContainsKey(name); }
        public void SetFloat(string name, float value) { m_props[name] = value; }
        public float GetFloat(string name) { return m_props.TryGetValue(name, out object v) && v is float f ? f : 0f; }
        public void SetColor(string name, Color value) { m_props[name] = value; }
        public Color GetColor(string name) { return m_props.TryGetValue(name, out object v) && v is Color c ? c : Color.white; }
        public void SetTexture(string name, Texture value) { m_props[name] = value; }
        public Texture GetTexture(string name) { return m_props.TryGetValue(name, out object v) ? v as Texture : null; }
    }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public partial class Texture2D : Texture
    {
        private Color[] m_pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }

        public Color GetPixel(int x, int y) { return m_pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)]; }
        /// <summary>
        /// No filtering: u and v are scaled and truncated to one pixel, while Unity blends the four
        /// nearest pixels.
        /// </summary>
        public Color GetPixelBilinear(float u, float v) { return GetPixel((int)(u * (width - 1)), (int)(v * (height - 1))); }
        public Color[] GetPixels() { return (Color[])m_pixels.Clone(); }
        public void SetPixels(Color[] colors) { m_pixels = (Color[])colors.Clone(); }
        public Color32[] GetPixels32() { return m_pixels.Select(c => (Color32)c).ToArray(); }
        public void SetPixels32(Color32[] colors) { m_pixels = colors.Select(c => (Color)c).ToArray(); }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        public bool Reinitialize(int w, int h) { width = w; height = h; m_pixels = new Color[w * h]; return true; }
    }

    public partial struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }
        public static implicit operator Color32(Color c) { return new Color32((byte)Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f), (byte)Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f), (byte)Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f), (byte)Mathf.RoundToInt(Mathf.Clamp01(c.a) * 255f)); }
    }

    public partial struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static implicit operator Vector4(Vector3 v) { return new Vector4(v.x, v.y, v.z, 0f); }
        public static implicit operator Vector3(Vector4 v) { return new Vector3(v.x, v.y, v.z); }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public Rect rect { get { return textureRect; } }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, textureRect = rect };
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) { return Create(texture, rect, pivot); }
    }

    public partial struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin { get { return x; } }
        public float yMin { get { return y; } }
        public float xMax { get { return x + width; } }
        public float yMax { get { return y + height; } }
        public Vector2 center { get { return new Vector2(x + width / 2f, y + height / 2f); } }
        public bool Contains(Vector2 p) { return p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax; }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}
