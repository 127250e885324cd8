// Stand-in for the engine members that the terrain, mining and building mods use: textures, materials,
// GUI, colliders and physics queries, particles and the newer engine's names.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, KeyDown = 4, KeyUp, Repaint = 7, Layout }

    public partial struct Color
    {

        public static void RGBToHSV(Color c, out float h, out float s, out float v)
        {
            float max = Mathf.Max(c.r, Mathf.Max(c.g, c.b)), min = Mathf.Min(c.r, Mathf.Min(c.g, c.b)), d = max - min;
            v = max;
            s = max > 0f ? d / max : 0f;
            if (d <= 0f) { h = 0f; return; }
            if (max == c.r) { h = (c.g - c.b) / d; }
            else if (max == c.g) { h = 2f + (c.b - c.r) / d; }
            else { h = 4f + (c.r - c.g) / d; }
            h = Mathf.Repeat(h / 6f, 1f);
        }
    }

    public partial class Collider
    {
        // Only the ray's crossing of the bounds: the stand-in has no meshes.
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default(RaycastHit);
            Bounds b = bounds;
            float t0 = 0f, t1 = maxDistance;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(ray.direction[i]) < 1e-6f) { if (ray.origin[i] < b.min[i] || ray.origin[i] > b.max[i]) { return false; } continue; }
                float a = (b.min[i] - ray.origin[i]) / ray.direction[i], c = (b.max[i] - ray.origin[i]) / ray.direction[i];
                t0 = Mathf.Max(t0, Mathf.Min(a, c));
                t1 = Mathf.Min(t1, Mathf.Max(a, c));
            }
            if (t0 > t1) { return false; }
            hit = new RaycastHit { point = ray.origin + ray.direction * t0, distance = t0, collider = this };
            return true;
        }
    }

    public partial class Renderer : Component
    {
        /// <summary>
        /// Leaves the block untouched, unlike the engine, which fills it with the renderer's
        /// current values.
        /// </summary>
        public void GetPropertyBlock(MaterialPropertyBlock block) { }
    }
    public partial class MeshRenderer : Renderer { }
    public partial class SkinnedMeshRenderer : Renderer { }
    public partial class ParticleSystemRenderer : Renderer { }
    public partial class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
        public void SetColor(string name, Color c) { m_values[name] = c; }
        public void SetFloat(string name, float f) { m_values[name] = f; }
        public bool isEmpty { get { return m_values.Count == 0; } }
        public Color GetColor(string name) { return m_values.TryGetValue(name, out object v) && v is Color c ? c : Color.clear; }
        /// <summary>
        /// Integer ids never reach the named values: GetColor by id gives clear and SetColor by id
        /// is ignored, while in the engine an id and its name address the same property.
        /// </summary>
        public Color GetColor(int id) { return Color.clear; }
        public void SetColor(int id, Color c) { }
        public void Clear() { m_values.Clear(); }
    }

    public partial class ParticleSystem
    {
        internal MinMaxCurve m_startSize = new MinMaxCurve(1f);
        internal float m_startSizeMultiplier = 1f;
        internal MinMaxGradient m_startColor;
        internal MinMaxCurve m_startSpeed = new MinMaxCurve(5f);
        private SizeOverLifetimeModule m_size = new SizeOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get { return m_size; } }

        internal override Component CopyFor(GameObject go)
        {
            var c = (ParticleSystem)base.CopyFor(go);
            c.m_size = new SizeOverLifetimeModule { enabled = m_size.enabled, size = m_size.size, sizeMultiplier = m_size.sizeMultiplier };
            return c;
        }

        public partial struct MainModule
        {
            public MinMaxCurve startSize { get { return m_ps.m_startSize; } set { m_ps.m_startSize = value; } }
            public MinMaxCurve startSpeed { get { return m_ps.m_startSpeed; } set { m_ps.m_startSpeed = value; } }
        }

        public partial class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; } = new MinMaxCurve(1f);
            public float sizeMultiplier { get; set; } = 1f;
        }

        public partial struct MinMaxCurve
        {
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public MinMaxCurve(float constant) : this() { this.constant = constant; constantMin = constant; constantMax = constant; curveMultiplier = constant; }
            public static implicit operator MinMaxCurve(float c) { return new MinMaxCurve(c); }
        }

        public partial struct MinMaxGradient
        {
            public Color color { get; set; }
            public MinMaxGradient(Color c) : this() { color = c; }
            public static implicit operator MinMaxGradient(Color c) { return new MinMaxGradient(c); }
        }
    }

    public static partial class Physics
    {
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask) { return RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask); }
    }

    public static partial class Screen
    {
        /// <summary>
        /// Fixed, settable values here; the engine's are read-only and give the real screen size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public partial class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
    }

    public partial class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public partial class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Copies only alignment, size, style and the normal text colour, where the engine copies
        /// every setting.
        /// </summary>
        public GUIStyle(GUIStyle other) { alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle; normal = new GUIStyleState { textColor = other.normal.textColor }; }
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public partial class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    public static partial class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();
        // No screen: labels drawn are kept so a caller can read them back.
        public static readonly List<string> Drawn = new List<string>();
        public static void Label(Rect r, string text, GUIStyle style) { Drawn.Add(text); }
    }
}

namespace TMPro
{
    // The text-mesh label that the game's HUD uses: its text and size are kept.
    public partial class TMP_Text : UnityEngine.Behaviour
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; }
        public int maxVisibleCharacters { get; set; }
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}
