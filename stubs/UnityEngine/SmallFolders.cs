// Stand-in for the engine members that the small folders (ships, ocean, flowing water, senses) reach.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Collider
    {
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }
    }

    public partial class BoxCollider
    {
    }

    public partial class MeshCollider : Collider
    {
    }

    public partial class Rigidbody
    {
    }

    public partial struct RaycastHit
    {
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
    }

    public partial class Transform
    {
    }

    public partial struct Rect
    {
    }

    public partial class RectTransform
    {
        public Vector2 sizeDelta, anchorMin, anchorMax, pivot, anchoredPosition;
        public Rect rect { get { return new Rect { width = sizeDelta.x, height = sizeDelta.y }; } }
    }

    public static partial class Random
    {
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
        public void SetColors(List<Color> c) { }
    }

    public partial class MeshFilter
    {
    }

    public partial class Renderer : Component
    {
        public bool receiveShadows;
    }

    public partial class MeshRenderer : Renderer { }

    public partial class Shader : Object
    {
    }

    public partial class Material
    {
        public void SetFloat(int id, float v) { }
        public void SetFloatArray(int id, float[] v) { }
    }

    public static partial class SystemInfo
    {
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
}

namespace UnityEngine.UI
{
    public partial class Text : Behaviour
    {
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
    }

    public partial class Image : Behaviour
    {
        public Color color { get; set; }
    }
}
