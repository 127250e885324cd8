// Stand-in for the engine's camera, render settings, image codec, UI switch and layout members that the CalvaTec map, photo map, ladder and settings-row parts reach.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public partial class Camera
    {
        public bool allowHDR, allowMSAA, orthographic, useOcclusionCulling = true;
        public float aspect = 1f, nearClipPlane = 0.3f, farClipPlane = 1000f, orthographicSize = 5f;
        public Color backgroundColor;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public int cullingMask = -1;
        public DepthTextureMode depthTextureMode;
        public float[] layerCullDistances = new float[32];
        public RenderTexture targetTexture;
        // No renderer: a render leaves the target as it is.
        public void Render() { }
    }

    public partial class Light
    {
        public LightShadows shadows;
        public float shadowStrength = 1f;
    }

    public static partial class RenderSettings
    {
        public static bool fog;
        public static float fogDensity;
        public static Rendering.AmbientMode ambientMode;
        public static Color ambientLight;
    }

    public partial class Shader
    {
        private static readonly Dictionary<int, object> s_byId = new Dictionary<int, object>();
        public static void SetGlobalFloat(int id, float value) { s_byId[id] = value; }
        public static void SetGlobalVector(int id, Vector4 value) { s_byId[id] = value; }
        public static void SetGlobalColor(int id, Color value) { s_byId[id] = value; }
        public static float GetGlobalFloat(int id) { return s_byId.TryGetValue(id, out object v) && v is float f ? f : 0f; }
        public static Vector4 GetGlobalVector(int id) { return s_byId.TryGetValue(id, out object v) && v is Vector4 f ? f : default(Vector4); }
        public static Color GetGlobalColor(int id) { return s_byId.TryGetValue(id, out object v) && v is Color f ? f : default(Color); }
    }

    public static partial class Application
    {
        // The host points it into the root it was given.
        public static string persistentDataPath { get; set; } = Environment.CurrentDirectory;
    }

    public static partial class SystemInfo
    {
        /// <summary>
        /// This is always false here. Unity reports whether the graphics device in use supports it.
        /// </summary>
        public static bool supportsAsyncGPUReadback { get { return false; } }
    }

    public static partial class QualitySettings
    {
        public static float lodBias = 1f;
    }

    public partial struct Vector4
    {
        public static Vector4 zero { get { return new Vector4(0f, 0f, 0f, 0f); } }
    }

    public static partial class Physics
    {
        /// <summary>
        /// This is always false here, so no layer pair reads as ignored. Unity returns the
        /// project's layer collision setting.
        /// </summary>
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) { return false; }
    }

    public partial class Transform
    {
        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }
    }

    public partial class RectTransform
    {
        public Vector2 offsetMin, offsetMax;
    }

    public partial class Component
    {
        public Component GetComponentInChildren(Type t, bool includeInactive) { return gameObject.GetComponentsInChildren(t, includeInactive).Length > 0 ? gameObject.GetComponentsInChildren(t, includeInactive)[0] : null; }
    }

    public partial class RenderTexture
    {
        public int antiAliasing = 1;
        /// <summary>
        /// Only the size is kept here. Unity also uses depth, format and readWrite.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) { this.width = width; this.height = height; }
        public RenderTexture() { }
        /// <summary>
        /// This allocates nothing and always reports success, and Release frees nothing. Unity
        /// creates and frees the GPU resource.
        /// </summary>
        public bool Create() { return true; }
        public void Release() { }
    }

    public partial class Texture2D
    {
        public int anisoLevel = 1;
        /// <summary>
        /// recalculateMipMaps is ignored here. Unity rebuilds the mip levels when it is true.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) { ReadPixels(source, destX, destY); }

        public byte[] GetRawTextureData()
        {
            Color32[] px = GetPixels32();
            var raw = new byte[px.Length * 4];
            for (int i = 0; i < px.Length; i++) { raw[i * 4] = px[i].r; raw[i * 4 + 1] = px[i].g; raw[i * 4 + 2] = px[i].b; raw[i * 4 + 3] = px[i].a; }
            return raw;
        }
    }

    // The engine's codec is not rebuilt: a JPG is written and read through Mono's System.Drawing; a PNG is kept as a marker, the size and the raw pixels.
    public static partial class ImageConversion
    {
        public static byte[] EncodeToJPG(Texture2D tex, int quality)
        {
            int w = tex.width, h = tex.height;
            Color32[] px = tex.GetPixels32();
            var argb = new int[w * h];
            // Texture rows run bottom up, image rows top down.
            for (int y = 0; y < h; y++) { for (int x = 0; x < w; x++) { Color32 c = px[(h - 1 - y) * w + x]; argb[y * w + x] = (255 << 24) | (c.r << 16) | (c.g << 8) | c.b; } }
            using (var bmp = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            using (var ms = new System.IO.MemoryStream())
            {
                System.Drawing.Imaging.BitmapData bits = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.WriteOnly, bmp.PixelFormat);
                System.Runtime.InteropServices.Marshal.Copy(argb, 0, bits.Scan0, argb.Length);
                bmp.UnlockBits(bits);
                var codec = Array.Find(System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders(), e => e.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
                var ps = new System.Drawing.Imaging.EncoderParameters(1);
                ps.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
                bmp.Save(ms, codec, ps);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// These bytes are no real PNG. When LoadImage is given them, the bitmap read fails and it
        /// returns false, unlike Unity.
        /// </summary>
        public static byte[] EncodeToPNG(Texture2D tex) { return Encode(tex, new byte[] { 0x89, 0x50 }); }

        // Reads an image file into the texture's pixels, resized to the image.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // markNonReadable is ignored, so the pixels stay readable. Unity drops the CPU copy
            // when it is true.
            if (tex == null || data == null || data.Length == 0) { return false; }
            try
            {
                using (var ms = new System.IO.MemoryStream(data))
                using (var bmp = new System.Drawing.Bitmap(ms))
                {
                    int w = bmp.Width, h = bmp.Height;
                    var argb = new int[w * h];
                    System.Drawing.Imaging.BitmapData bits = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    System.Runtime.InteropServices.Marshal.Copy(bits.Scan0, argb, 0, argb.Length);
                    bmp.UnlockBits(bits);
                    var px = new Color32[w * h];
                    for (int y = 0; y < h; y++) { for (int x = 0; x < w; x++) { int c = argb[y * w + x]; px[(h - 1 - y) * w + x] = new Color32((byte)(c >> 16), (byte)(c >> 8), (byte)c, (byte)(c >> 24)); } }
                    tex.Reinitialize(w, h);
                    tex.SetPixels32(px);
                    return true;
                }
            }
            catch (ArgumentException) { return false; }
        }

        private static byte[] Encode(Texture2D tex, byte[] marker)
        {
            byte[] raw = tex.GetRawTextureData();
            var all = new List<byte>(marker);
            all.AddRange(BitConverter.GetBytes(tex.width));
            all.AddRange(BitConverter.GetBytes(tex.height));
            all.AddRange(raw);
            return all.ToArray();
        }
    }

    public partial class LODGroup : Component { }

    public partial class ParticleSystemRenderer : Renderer { }

    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
    }

    public partial class CanvasRenderer : Component { }

    public static partial class RectTransformUtility
    {
        /// <summary>
        /// The camera is ignored and x and y pass through. Unity projects the point through a given
        /// camera.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) { return new Vector2(worldPoint.x, worldPoint.y); }
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }

    public partial struct AsyncGPUReadbackRequest
    {
        // No graphics device: every read-back reports an error.
        public bool hasError { get { return true; } }
        public Unity.Collections.NativeArray<T> GetData<T>(int layer = 0) where T : struct { return new Unity.Collections.NativeArray<T>(new T[0]); }
    }

    public static partial class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            // The callback runs before Request returns, and mipIndex and dstFormat are ignored.
            // Unity calls the callback later.
            var req = new AsyncGPUReadbackRequest();
            if (callback != null) { callback(req); }
            return req;
        }
    }
}

namespace Unity.Collections
{
    public partial struct NativeArray<T> where T : struct
    {
        private readonly T[] m_items;
        public NativeArray(T[] items) { m_items = items; }
        public T[] ToArray() { return (T[])m_items.Clone(); }
    }
}

namespace UnityEngine.Events
{
    public partial class UnityEvent<T0>
    {
        private readonly List<Action<T0>> m_calls = new List<Action<T0>>();
        public void AddListener(Action<T0> call) { m_calls.Add(call); }
        public void Invoke(T0 arg) { foreach (Action<T0> c in m_calls.ToArray()) { c(arg); } }
    }
}

namespace UnityEngine.UI
{
    public partial class RawImage
    {
        public bool raycastTarget = true;
    }

    public partial class Toggle
    {
        public class ToggleEvent : Events.UnityEvent<bool> { }

        private bool m_isOn;
        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn
        {
            get { return m_isOn; }
            set { if (m_isOn == value) { return; } m_isOn = value; onValueChanged.Invoke(value); }
        }

        public void SetIsOnWithoutNotify(bool value) { m_isOn = value; }
    }

    public partial class LayoutGroup : Behaviour { }
    public partial class RectMask2D : Behaviour { }
}
