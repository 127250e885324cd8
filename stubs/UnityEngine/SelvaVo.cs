// Stand-in for the engine members that the in-game self-test runner (SelvaVo.AutoTest) reaches.
namespace UnityEngine
{
    public partial class Camera
    {
        // No renderer or projection: a point maps to its own x/y, with the distance from the camera as z.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            return new Vector3(position.x, position.y, Vector3.Distance(position, transform.position));
        }
    }

    public partial class ParticleSystem
    {
        public int particleCount { get { return 0; } }
    }

    public sealed partial class GameObject
    {
        public Component GetComponentInChildren(System.Type t, bool includeInactive) { Component[] all = GetComponentsInChildren(t, includeInactive); return all.Length > 0 ? all[0] : null; }
    }

    public partial class Component
    {
        public Component GetComponentInChildren(System.Type t) { return gameObject.GetComponentInChildren(t, false); }
    }

    public partial struct Vector2
    {
        public void Normalize() { float m = Mathf.Sqrt(x * x + y * y); if (m > 1e-5f) { x /= m; y /= m; } else { x = 0f; y = 0f; } }
    }

    public partial class ParticleSystemRenderer : Renderer { }

    public partial class TextMesh : Component
    {
        public string text { get; set; }
    }

    public static partial class ScreenCapture
    {
        // No renderer: the capture is a blank screen-sized texture.
        public static Texture2D CaptureScreenshotAsTexture() { return new Texture2D(320, 180); }
    }
}
