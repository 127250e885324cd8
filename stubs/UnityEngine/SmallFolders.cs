// Stand-in for the engine members that the small folders (ships, ocean, flowing water, senses) reach.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Collider
    {
        public bool isTrigger;
        public bool enabled = true;
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }
    }

    public partial class BoxCollider
    {
        public Vector3 size = Vector3.one;
        public Vector3 center;
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh;
    }

    public partial class Rigidbody
    {
        public float mass = 1f;
        public bool isKinematic;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public Vector3 linearVelocity { get { return velocity; } set { velocity = value; } }
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
    }

    public partial struct RaycastHit
    {
        public Collider collider { get; set; }
        public float distance { get; set; }
        public Vector3 point { get; set; }
    }

    public partial struct ContactPoint
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
    }

    public partial class Collision
    {
        public Collider collider;
        public Rigidbody rigidbody;
        public Vector3 relativeVelocity;
        public ContactPoint[] m_contacts = new ContactPoint[0];
        public int contactCount { get { return m_contacts.Length; } }
        public ContactPoint GetContact(int i) { return m_contacts[i]; }
    }

    public partial struct Bounds
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
    }

    public partial class Transform
    {
        public bool IsChildOf(Transform parent) { for (Transform t = this; t != null; t = t.parent) { if (t == parent) { return true; } } return false; }
    }

    public partial struct Rect
    {
        public float width { get; set; }
        public float height { get; set; }
    }

    public partial class RectTransform
    {
        public Vector2 sizeDelta, anchorMin, anchorMax, pivot, anchoredPosition;
        public Rect rect { get { return new Rect { width = sizeDelta.x, height = sizeDelta.y }; } }
    }

    public static partial class Random
    {
        private static readonly System.Random s_rng = new System.Random();
        public static float Range(float min, float max) { return min + (float)s_rng.NextDouble() * (max - min); }
        public static int Range(int min, int max) { return max <= min ? min : s_rng.Next(min, max); }
        public static float value { get { return (float)s_rng.NextDouble(); } }
    }

    public static partial class Mathf
    {
        // Critically damped spring towards the target, as the engine's.
        public static float SmoothDamp(float current, float target, ref float currentVelocity, float smoothTime, float maxSpeed, float deltaTime)
        {
            smoothTime = Max(0.0001f, smoothTime);
            float omega = 2f / smoothTime;
            float x = omega * deltaTime;
            float exp = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
            float change = Clamp(current - target, -maxSpeed * smoothTime, maxSpeed * smoothTime);
            float temp = (currentVelocity + omega * change) * deltaTime;
            currentVelocity = (currentVelocity - omega * temp) * exp;
            return current - change + (change + temp) * exp;
        }
    }

    public static partial class LayerMask
    {
        private static readonly string[] s_layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "Default_small", "character_net", "WaterVolume", "vehicle" };
        public static int NameToLayer(string name) { return Array.IndexOf(s_layers, name); }
        public static int GetMask(params string[] names) { int m = 0; foreach (string n in names) { int l = NameToLayer(n); if (l >= 0) { m |= 1 << l; } } return m; }
    }

    // Queries report the colliders that the world holds, by the position of their object.
    public static partial class Physics
    {
        private static IEnumerable<Collider> All(int mask)
        {
            return Object.FindObjectsOfType<Collider>().Where(c => c.enabled && c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0);
        }

        private static bool InBox(Vector3 p, Vector3 center, Vector3 half, Quaternion q)
        {
            Vector3 l = Quaternion.Inverse(q) * (p - center);
            return Mathf.Abs(l.x) <= half.x && Mathf.Abs(l.y) <= half.y && Mathf.Abs(l.z) <= half.z;
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction q)
        {
            int n = 0;
            foreach (Collider c in All(mask))
            {
                if (n >= results.Length) { break; }
                if ((q == QueryTriggerInteraction.Ignore && c.isTrigger) || !InBox(c.transform.position, center, halfExtents, orientation)) { continue; }
                results[n++] = c;
            }
            return n;
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int mask, QueryTriggerInteraction q)
        {
            var one = new Collider[1];
            return OverlapBoxNonAlloc(center, halfExtents, one, orientation, mask, q) > 0;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            foreach (Collider c in All(~0))
            {
                Vector3 to = c.transform.position - origin;
                float along = Vector3.Dot(to, d);
                if (along < 0f || along > maxDistance || (to - d * along).magnitude > 0.5f) { continue; }
                hits.Add(new RaycastHit { collider = c, distance = along, point = origin + d * along });
            }
            return hits.ToArray();
        }
    }

    public partial class Mesh
    {
        public Bounds bounds;
        public IndexFormat indexFormat;
        public int vertexCount { get { return m_vertices.Count; } }
        public List<Vector3> m_vertices = new List<Vector3>();
        public void SetVertices(List<Vector3> v) { m_vertices = new List<Vector3>(v); }
        public void SetNormals(List<Vector3> n) { }
        public void SetUVs(int channel, List<Vector2> uvs) { }
        public void SetColors(List<Color> c) { }
        public void SetTriangles(List<int> t, int submesh) { }
        public void RecalculateBounds() { }
    }

    public partial class MeshFilter
    {
        public Mesh sharedMesh;
        public Mesh mesh { get { return sharedMesh; } set { sharedMesh = value; } }
    }

    public partial class Renderer : Component
    {
        public Material sharedMaterial;
        public Material material { get { return sharedMaterial; } set { sharedMaterial = value; } }
        public ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;
        public bool enabled = true;
    }

    public partial class MeshRenderer : Renderer { }

    public partial class Shader : Object
    {
        public static Shader Find(string name) { return new Shader { name = name }; }
        public static int PropertyToID(string name) { return name.GetHashCode(); }
    }

    public partial class Material
    {
        public Shader shader;
        public int renderQueue = 2000;
        public Color color;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; renderQueue = source.renderQueue; color = source.color; }
        public void SetFloat(int id, float v) { }
        public void SetFloatArray(int id, float[] v) { }
    }

    public static partial class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType { get { return GraphicsDeviceType.Null; } }
    }

    public partial class AudioSource
    {
        public AudioClip clip;
        public float volume = 1f, spatialBlend, maxDistance = 500f;
        public bool loop, isPlaying;
    }

    public partial class AudioListener : Behaviour
    {
        public static float volume = 1f;
        public void GetOutputData(float[] samples, int channel) { }
    }

    public static partial class AudioSettings
    {
        public static int outputSampleRate { get { return 48000; } }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine.UI
{
    public partial class Text : Behaviour
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
    }

    public partial class Image : Behaviour
    {
        public Color color { get; set; }
    }
}
