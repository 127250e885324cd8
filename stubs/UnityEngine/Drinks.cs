// Stand-in for the engine's physics, audio, texture and effect members that the drinks, ships, pets and size-mead parts reach.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }

    public partial class AudioSource
    {
        public AudioClip clip;
        public bool loop, playOnAwake;
        public float volume = 1f, pitch = 1f, spatialBlend, dopplerLevel = 1f, minDistance = 1f, maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public bool isPlaying { get; private set; }
        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }
    }

    public partial class Renderer : Component { public bool enabled { get; set; } = true; }

    public partial class Light : Behaviour
    {
        public float intensity = 1f, range = 10f;
        public Color color = Color.white;
    }

    public partial class AnimationCurve
    {
        public Keyframe[] keys;
        public WrapMode preWrapMode, postWrapMode;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
    }

    public partial struct Keyframe { public float time, value; }
    public enum WrapMode { Default = 0, Once = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    public partial class ParticleSystem
    {
        public MainModule main { get { return new MainModule(this); } }

        public struct MainModule
        {
            private readonly ParticleSystem m_ps;
            public MainModule(ParticleSystem ps) { m_ps = ps; }
            public ParticleSystemScalingMode scalingMode { get { return m_ps.m_scalingMode; } set { m_ps.m_scalingMode = value; } }
        }

        internal ParticleSystemScalingMode m_scalingMode = ParticleSystemScalingMode.Local;
    }

    public partial struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public partial struct Vector3
    {
        // A critically damped spring toward the target.
        public static Vector3 SmoothDamp(Vector3 current, Vector3 target, ref Vector3 currentVelocity, float smoothTime, float maxSpeed, float deltaTime)
        {
            smoothTime = Mathf.Max(0.0001f, smoothTime);
            float omega = 2f / smoothTime, x = omega * deltaTime;
            float exp = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
            Vector3 change = current - target;
            Vector3 temp = (currentVelocity + change * omega) * deltaTime;
            currentVelocity = (currentVelocity - temp * omega) * exp;
            return target + (change + temp) * exp;
        }
    }

    public partial struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public partial class Texture
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    // Pixels are kept in memory; there is no GPU.
    public partial class Texture2D
    {
        internal Color[] m_pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; m_pixels = new Color[width * height]; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height, format, mipChain) { }
        public void SetPixels(Color[] colors) { m_pixels = (Color[])colors.Clone(); }
        public Color[] GetPixels() { return (Color[])m_pixels.Clone(); }
        public void Apply() { }

        // Copies the rect of the active render target into this texture at (x, y).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Texture2D src = RenderTexture.active != null ? RenderTexture.active.m_copy : null;
            if (src == null) { return; }
            for (int j = 0; j < (int)source.height; j++)
            {
                for (int i = 0; i < (int)source.width; i++)
                {
                    int sx = (int)source.x + i, sy = (int)source.y + j, dx = destX + i, dy = destY + j;
                    if (sx < src.width && sy < src.height && dx < width && dy < height) { m_pixels[dy * width + dx] = src.m_pixels[sy * src.width + sx]; }
                }
            }
        }
    }

    public partial class RenderTexture
    {
        internal Texture2D m_copy;
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) { return new RenderTexture { width = width, height = height }; }
        public static void ReleaseTemporary(RenderTexture rt) { }
    }

    public static partial class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { dest.m_copy = source as Texture2D; }
    }

    public static partial class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get { return Rendering.GraphicsDeviceType.Null; } }
    }

    public static partial class ScreenCapture
    {
        // No renderer: there is nothing to capture.
        public static void CaptureScreenshot(string filename) { }
    }

    public partial class Sprite
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture, textureRect = rect, pixelsPerUnit = pixelsPerUnit };
        }
    }

    public static partial class Random
    {
        private static readonly System.Random s_rng = new System.Random(12345);
        public static int Range(int min, int max) { return max <= min ? min : s_rng.Next(min, max); }
        public static float Range(float min, float max) { return min + (float)s_rng.NextDouble() * (max - min); }
        public static float value { get { return (float)s_rng.NextDouble(); } }
    }

    public partial class Object
    {
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object { return FindObjectsOfType<T>(); }
    }

    public sealed partial class GameObject
    {
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(GetComponentsInChildren<T>(includeInactive)); }
    }

    public partial class Transform
    {
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_parent) { if (t == parent) { return true; } }
            return false;
        }
    }

    public partial class Rigidbody
    {
        public float mass = 1f;
        public Vector3 linearVelocity, angularVelocity;
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
        public Vector3 worldCenterOfMass { get { return transform.position; } }
        public Vector3 GetPointVelocity(Vector3 worldPoint) { return linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass); }
    }

    // Colliders are boxes in the world's axes: a box by its size, a capsule by its radius and height.
    public partial class Collider
    {
        public bool isTrigger;
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }
        public bool enabled { get; set; } = true;
        internal virtual Vector3 HalfSize { get { return Vector3.zero; } }
        internal virtual Vector3 LocalCenter { get { return Vector3.zero; } }

        public Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale, h = HalfSize;
                return new Bounds(transform.TransformPoint(LocalCenter), new Vector3(Mathf.Abs(h.x * s.x), Mathf.Abs(h.y * s.y), Mathf.Abs(h.z * s.z)) * 2f);
            }
        }
    }

    public partial class BoxCollider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override Vector3 HalfSize { get { return size * 0.5f; } }
        internal override Vector3 LocalCenter { get { return center; } }
    }

    public partial class CapsuleCollider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        internal override Vector3 LocalCenter { get { return center; } }

        internal override Vector3 HalfSize
        {
            get
            {
                float l = Mathf.Max(height * 0.5f, radius);
                return new Vector3(direction == 0 ? l : radius, direction == 1 ? l : radius, direction == 2 ? l : radius);
            }
        }
    }

    public partial struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 min { get { return center - size * 0.5f; } }
        public Vector3 max { get { return center + size * 0.5f; } }

        public bool Intersects(Bounds b)
        {
            return min.x <= b.max.x && max.x >= b.min.x && min.y <= b.max.y && max.y >= b.min.y && min.z <= b.max.z && max.z >= b.min.z;
        }

        // Slab test: the distance along the ray to the box, or -1.
        internal float Ray(Vector3 o, Vector3 d, out Vector3 normal)
        {
            float tmin = 0f, tmax = float.MaxValue;
            normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-8f) { if (o[i] < min[i] || o[i] > max[i]) { return -1f; } continue; }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                float n = -1f;
                if (t1 > t2) { float t = t1; t1 = t2; t2 = t; n = 1f; }
                if (t1 > tmin) { tmin = t1; normal = Vector3.zero; normal[i] = n; }
                tmax = Mathf.Min(tmax, t2);
                if (tmin > tmax) { return -1f; }
            }
            return tmin;
        }
    }

    public partial struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; internal set; }
    }

    public partial struct LayerMask
    {
        // The game's layers, by number.
        internal static readonly string[] s_names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "", "", "smoke" };
        public static int NameToLayer(string name) { return Array.IndexOf(s_names, name); }

        public static int GetMask(params string[] names)
        {
            int m = 0;
            foreach (string n in names) { int i = NameToLayer(n); if (i >= 0) { m |= 1 << i; } }
            return m;
        }
    }

    // Queries over the colliders of the live world.
    public static partial class Physics
    {
        private static IEnumerable<Collider> Live(int mask, QueryTriggerInteraction q)
        {
            return Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            foreach (Collider c in Live(layerMask, q))
            {
                float t = c.bounds.Ray(origin, d, out Vector3 n);
                if (t >= 0f && t <= maxDistance) { hits.Add(new RaycastHit { point = origin + d * t, normal = n, distance = t, collider = c }); }
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            RaycastHit[] all = RaycastAll(origin, direction, maxDistance, layerMask, q);
            hit = all.FirstOrDefault();
            return all.Length > 0;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q)
        {
            return RaycastAll(start, end - start, (end - start).magnitude, layerMask, q).Length > 0;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction q)
        {
            var box = new Bounds(center, halfExtents * 2f);
            return Live(layerMask, q).Where(c => c.bounds.Intersects(box)).ToArray();
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction q)
        {
            Vector3 r = new Vector3(radius, radius, radius);
            var box = new Bounds((point0 + point1) * 0.5f, Vector3.Max(point0, point1) - Vector3.Min(point0, point1) + r * 2f);
            return Live(layerMask, q).Where(c => c.bounds.Intersects(box)).ToArray();
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction q)
        {
            return OverlapCapsule(start, end, radius, layerMask, q).Length > 0;
        }
    }
}

namespace UnityEngine.AI
{
    public partial struct NavMeshBuildSettings
    {
        public float agentClimb { get; set; }
        public float agentHeight { get; set; }
    }
}

namespace UnityEngine.PostProcessing
{
    // Stand-in for the camera's post-processing stack: a profile of models, each switched on or off with its settings.
    public partial class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile profile = new PostProcessingProfile();
    }

    public partial class PostProcessingProfile
    {
        public VignetteModel vignette = new VignetteModel();
        public DepthOfFieldModel depthOfField = new DepthOfFieldModel();
    }

    public partial class VignetteModel
    {
        public struct Settings { public Color color; public float intensity, smoothness; }
        public bool enabled { get; set; }
        public Settings settings { get; set; }
    }

    public partial class DepthOfFieldModel
    {
        public struct Settings { public float focusDistance, aperture, focalLength; }
        public bool enabled { get; set; }
        public Settings settings { get; set; } = new Settings { focusDistance = 10f, aperture = 5.6f, focalLength = 50f };
    }
}
