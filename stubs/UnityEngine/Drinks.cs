// Stand-in for the engine's audio, light, particle, texture read-back and effect members that the drinks, ships, pets and size-mead parts reach.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum WrapMode { Default = 0, Once = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    public partial class AudioSource
    {
        public AudioClip clip;
        public bool loop, playOnAwake;
        public float volume = 1f, pitch = 1f, spatialBlend, dopplerLevel = 1f, minDistance = 1f, maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Only sets the flag: nothing plays, and isPlaying stays true until Stop, whereas the
        /// engine clears it when a non-looping clip ends.
        /// </summary>
        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }
    }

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

    public partial class ParticleSystem
    {
        internal ParticleSystemScalingMode m_scalingMode = ParticleSystemScalingMode.Local;
        public MainModule main { get { return new MainModule(this); } }

        public partial struct MainModule
        {
            private readonly ParticleSystem m_ps;
            public MainModule(ParticleSystem ps) { m_ps = ps; }
            public ParticleSystemScalingMode scalingMode { get { return m_ps.m_scalingMode; } set { m_ps.m_scalingMode = value; } }
        }
    }

    public partial struct Vector3
    {
        // A critically damped spring toward the target.
        public static Vector3 SmoothDamp(Vector3 current, Vector3 target, ref Vector3 currentVelocity, float smoothTime, float maxSpeed, float deltaTime)
        {
            // maxSpeed is ignored and nothing stops overshoot, unlike the engine's, which clamps
            // the change by maxSpeed times smoothTime and stops at the target.
            smoothTime = Mathf.Max(0.0001f, smoothTime);
            float omega = 2f / smoothTime, x = omega * deltaTime;
            float exp = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
            Vector3 change = current - target;
            Vector3 temp = (currentVelocity + change * omega) * deltaTime;
            currentVelocity = (currentVelocity - temp * omega) * exp;
            return target + (change + temp) * exp;
        }
    }

    public partial class Texture2D
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height, format, mipChain) { }

        // Copies the rect of the active render target into this texture at (x, y).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Texture2D src = RenderTexture.active != null ? RenderTexture.active.m_copy : null;
            if (src == null) { return; }
            Color[] from = src.GetPixels(), to = GetPixels();
            for (int j = 0; j < (int)source.height; j++)
            {
                for (int i = 0; i < (int)source.width; i++)
                {
                    int sx = (int)source.x + i, sy = (int)source.y + j, dx = destX + i, dy = destY + j;
                    if (sx < src.width && sy < src.height && dx < width && dy < height) { to[dy * width + dx] = from[sy * src.width + sx]; }
                }
            }
            SetPixels(to);
        }
    }

    public partial class RenderTexture
    {
        internal Texture2D m_copy;
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Depth, format and read-write mode are ignored; each call makes a new texture.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) { return new RenderTexture { width = width, height = height }; }
        public static void ReleaseTemporary(RenderTexture rt) { }
    }

    public static partial class Graphics
    {
        /// <summary>
        /// Only stores a Texture2D source for ReadPixels, with no shader pass; any other texture
        /// leaves nothing to read.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { dest.m_copy = source as Texture2D; }
    }

    public static partial class ScreenCapture
    {
        // No renderer: there is nothing to capture.
        public static void CaptureScreenshot(string filename) { }
    }

    public partial class Sprite
    {
        /// <summary>
        /// Always 100, whatever the sprite was made with.
        /// </summary>
        public float pixelsPerUnit { get { return 100f; } }
    }

    public sealed partial class GameObject
    {
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(GetComponentsInChildren<T>(includeInactive)); }
    }

    public partial class Rigidbody
    {
        /// <summary>
        /// The transform's position, ignoring any centre-of-mass offset.
        /// </summary>
        public Vector3 worldCenterOfMass { get { return transform.position; } }
        public Vector3 GetPointVelocity(Vector3 worldPoint) { return linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass); }
    }

    public partial class Collider
    {
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }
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
