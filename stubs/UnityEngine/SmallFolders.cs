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
            // Unlike the engine's, there is no step that stops at the target when the result would
            // pass it.
            float change = Clamp(current - target, -maxSpeed * smoothTime, maxSpeed * smoothTime);
            float temp = (currentVelocity + omega * change) * deltaTime;
            currentVelocity = (currentVelocity - omega * temp) * exp;
            return current - change + (change + temp) * exp;
        }
    }

    // Anchored at one point of the parent's rect: the rect follows the pivot, the local position the anchored position.
    public partial class RectTransform
    {
        private Vector2 m_anchored;
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Rect rect { get { return new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y); } }

        public Vector2 anchoredPosition
        {
            get { return m_anchored; }
            set
            {
                // The getter returns this stored value, so setting localPosition directly leaves
                // it stale, and only anchorMin is used.
                m_anchored = value;
                Rect pr = parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);
                localPosition = new Vector3(pr.x + pr.width * anchorMin.x + value.x, pr.y + pr.height * anchorMin.y + value.y, localPosition.z);
            }
        }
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

    public partial class AudioListener : Behaviour
    {
        public static float volume = 1f;
    }

    public static partial class AudioSettings
    {
        /// <summary>
        /// Fixed here; the engine reports the output device's rate.
        /// </summary>
        public static int outputSampleRate { get { return 48000; } }
    }
}
