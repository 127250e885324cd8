// Stand-in for the engine's members that the building-piece, fire and star code reaches beyond the shared ones:
// texture scales, image loading, LOD groups and matrix columns (no rendering).
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Material
    {
        public Vector2 mainTextureScale { get { return GetTextureScale("_MainTex"); } set { SetTextureScale("_MainTex", value); } }
        public Vector2 mainTextureOffset { get { return m_props.TryGetValue("_MainTex@offset", out object v) ? (Vector2)v : Vector2.zero; } set { m_props["_MainTex@offset"] = value; } }
        public Vector2 GetTextureScale(string name) { return m_props.TryGetValue(name + "@scale", out object v) ? (Vector2)v : Vector2.one; }
        public void SetTextureScale(string name, Vector2 scale) { m_props[name + "@scale"] = scale; }
    }

    public partial class Texture2D
    {
        public byte[] m_encoded;
    }

    public static partial class ImageConversion
    {
        // No image decoding: the bytes are kept; the size stays what the texture was made with.
        public static bool LoadImage(Texture2D tex, byte[] data) { tex.m_encoded = data; return data != null && data.Length > 0; }
    }

    public partial struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float height, Renderer[] renderers) { screenRelativeTransitionHeight = height; this.renderers = renderers; }
    }

    public partial class LODGroup : Component
    {
        public LOD[] m_lods = new LOD[0];
        public LOD[] GetLODs() { return m_lods; }
        public void SetLODs(LOD[] lods) { m_lods = lods; }
        public void RecalculateBounds() { }
    }

    public partial struct Bounds
    {
        public float SqrDistance(Vector3 p) { return (ClosestPoint(p) - p).sqrMagnitude; }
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

    public partial struct Matrix4x4
    {
        public Quaternion rotation { get { return m_rot; } }
        public Vector3 lossyScale { get { return m_scale; } }
        public static Matrix4x4 Translate(Vector3 t) { return TRS(t, Quaternion.identity, Vector3.one); }

        // Column 3 is the translation; the others are the scaled axes.
        public Vector4 GetColumn(int i)
        {
            if (i == 3) { return new Vector4(m_pos.x, m_pos.y, m_pos.z, 1f); }
            Vector3 axis = MultiplyVector(i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);
            return new Vector4(axis.x, axis.y, axis.z, 0f);
        }

        // Composition of two frames; exact for uniform scale, as the frames here keep.
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            return TRS(a.MultiplyPoint3x4(b.m_pos), a.m_rot * b.m_rot, Vector3.Scale(a.m_scale, b.m_scale));
        }
    }

    public partial struct Vector2Int { }
}
