// Stand-in for the engine members that the small folders (ship HUD, collisions, flowing water, senses) reach.
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Mathf
    {
        // A critically damped spring towards the target, as the engine's.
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

    public partial class RectTransform
    {
        public Vector2 sizeDelta, anchorMin, anchorMax, pivot, anchoredPosition;
        public Rect rect { get { return new Rect(0f, 0f, sizeDelta.x, sizeDelta.y); } }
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

    public partial class Material
    {
        public void SetFloat(int id, float value) { m_props["#" + id] = value; }
        public void SetFloatArray(int id, float[] values) { m_props["#" + id] = values; }
    }

    public partial class Mesh
    {
        public void SetColors(List<Color> c) { colors = c.ToArray(); }
    }

    public partial class AudioSource
    {
    }

    public partial class AudioListener : Behaviour
    {
        public static float volume = 1f;
    }

    public static partial class AudioSettings
    {
        public static int outputSampleRate { get { return 48000; } }
    }
}
