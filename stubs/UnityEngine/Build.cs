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
        // The rotation and scale of a TRS matrix, read back from its columns.
        public Quaternion rotation { get { return Quaternion.LookRotation(GetColumn(2), GetColumn(1)); } }
        public Vector3 lossyScale { get { return new Vector3(((Vector3)GetColumn(0)).magnitude, ((Vector3)GetColumn(1)).magnitude, ((Vector3)GetColumn(2)).magnitude); } }
        public static Matrix4x4 Translate(Vector3 t) { return TRS(t, Quaternion.identity, Vector3.one); }

        // Column 3 is the translation; the others are the scaled axes.
        public Vector4 GetColumn(int c) { return new Vector4(this[0, c], this[1, c], this[2, c], this[3, c]); }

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
    }

    public partial struct Vector2Int { }
}
