// Stand-in for the engine's types that the mods name: declared here once; members are added where the parts need them.
using System;

namespace UnityEngine
{
    public partial class Collider : Component { }
    public partial class Rigidbody : Component { }
    public partial class MeshFilter : Component { }
    public partial class ParticleSystem : Component { }
    public partial class CapsuleCollider : Collider { }
    public partial class BoxCollider : Collider { }
    public partial class Material : Object { }
    public partial class Mesh : Object { }
    public partial class Sprite : Object { }
    public partial class Texture : Object { }
    public partial class Texture2D : Texture { }
    public partial class RenderTexture : Texture { }
    public partial class AnimationClip : Object { }
    public partial class AudioClip : Object { }
    public partial class Animator : Behaviour { }
    public partial class Camera : Behaviour { }
    public partial class AudioSource : Behaviour { }
    public partial class RectTransform : Transform { }
    public partial class AnimationEvent { }
    public partial class GUIStyle { }
    public partial class Collision { }
    public partial struct Matrix4x4 { }
    public partial struct Color32 { }
    public partial struct RaycastHit { }
    public partial struct Rect { }
    public partial struct Bounds { }
    public partial struct Vector4 { }
    public partial struct AnimatorStateInfo { }
    public partial struct LayerMask { }
    public static partial class Physics { }
    public static partial class Resources { }
    public enum FindObjectsSortMode { None, InstanceID }
    public static partial class Random { }
    /// <summary>
    /// Only some of the engine's keys are declared here; the engine's KeyCode has many more.
    /// </summary>
    public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, Mouse0 = 323, Mouse1, Mouse2 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum LightShadows { None, Hard, Soft }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Vulkan = 21 }
    public partial struct AsyncGPUReadbackRequest { }
}

namespace UnityEngine.UI
{
    public partial class RawImage : Behaviour { }
    public partial class Toggle : Behaviour { }
    public partial class Text : Behaviour { }
}

namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object { }
}

namespace UnityEngine.EventSystems
{
    public partial class EventSystem : Behaviour { }
}
