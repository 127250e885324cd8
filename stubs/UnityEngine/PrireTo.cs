// Stand-in for the engine's graphics device report and a UI text label.
namespace UnityEngine
{
    public static partial class SystemInfo
    {
        // A batch-mode run has no graphics device, as in the engine.
        public static Rendering.GraphicsDeviceType graphicsDeviceType
        {
            get { return Application.isBatchMode ? Rendering.GraphicsDeviceType.Null : Rendering.GraphicsDeviceType.Vulkan; }
        }
    }
}

namespace UnityEngine.UI
{
    public partial class Text : Behaviour
    {
        public string text { get; set; } = "";
    }
}
