// Stand-in for the engine members that CalvaTec part C reaches beyond the core: sibling order, UI images, texture data.
using System;
using System.Linq;

namespace UnityEngine
{
    public partial class Transform
    {
        public void SetSiblingIndex(int index)
        {
            if (m_parent == null) { return; }
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(Math.Max(0, Math.Min(index, m_parent.m_children.Count)), this);
        }
    }

    public partial class Texture
    {
        public float mipMapBias { get; set; }
    }

    public partial class Texture2D
    {
        public void SetPixelData<T>(T[] data, int mipLevel)
        {
            // Only a Color32 array is taken, and mipLevel is ignored. Unity copies data of any
            // element type into that mip level.
            if (data is Color32[] c) { SetPixels32(c); }
        }
    }

    public partial class Canvas : Behaviour
    {
        public float scaleFactor = 1f;
    }

    public partial class Object
    {
        public static T FindAnyObjectByType<T>() where T : Object { return FindObjectsOfType<T>().FirstOrDefault(); }
    }
}

namespace UnityEngine.UI
{
    public partial class RawImage
    {
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public Texture texture { get; set; }
        public RectTransform rectTransform { get { return transform as RectTransform; } }
        public Canvas canvas { get { return GetComponentInParent<Canvas>(); } }
    }
}
