// Stand-in for the engine's animation clips and animator, layers, trigger queries, asset lookups and UI text.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Collider
    {
        // How far a point lies outside the collider; at most 0 inside.
        internal virtual float Distance(Vector3 p) { return Vector3.Distance(p, transform.position); }
    }

    public partial class CapsuleCollider
    {
        internal override float Distance(Vector3 p)
        {
            Vector3 s = transform.lossyScale;
            float scale = Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            Vector3 c = transform.TransformPoint(center);
            Vector3 a = transform.TransformDirection(axis) * (Mathf.Max(0f, height * 0.5f - radius) * scale);
            float t = a.sqrMagnitude > 0f ? Mathf.Clamp(Vector3.Dot(p - c, a) / a.sqrMagnitude, -1f, 1f) : 0f;
            return Vector3.Distance(p, c + a * t) - radius * scale;
        }
    }

    public static partial class Physics
    {
        // The world's enabled colliders on the mask's layers that the sphere touches.
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
        {
            int n = 0;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (n >= results.Length) { break; }
                // Colliders other than capsules are measured from their transform position, not
                // from their shape as in the engine, and the scan stops once results is full.
                if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && c.Distance(position) <= radius) { results[n++] = c; }
            }
            return n;
        }
    }

    public static partial class Resources
    {
        internal static readonly List<Object> s_assets = new List<Object>();

        // Loaded assets, and objects in the scenes.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return s_assets.OfType<T>().Where(o => o).Concat(Object.FindObjectsOfType<T>()).ToArray();
        }
    }

    public partial class AnimationClip
    {
        public float length;
        public AnimationEvent[] events = new AnimationEvent[0];

        public AnimationClip() { Resources.s_assets.Add(this); }
    }

    public partial class AnimationEvent
    {
        public string functionName = "";
        public float floatParameter;
        public float time;
        public SendMessageOptions messageOptions;
    }

    public partial struct AnimatorStateInfo
    {
        public int tagHash;
        public float speed;
    }

    public partial class Animator
    {
        public float speed = 1f;
        public AnimatorStateInfo m_current;
        public AnimatorStateInfo m_next;
        public bool m_inTransition;

        /// <summary>
        /// layerIndex is ignored: every layer reports the same state, unlike the engine.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) { return m_current; }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) { return m_next; }
        public bool IsInTransition(int layerIndex) { return m_inTransition; }

        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name) { h = (h ^ c) * 16777619; }
                return (int)h;
            }
        }
    }
}

namespace UnityEngine.UI
{
}
