// Stand-in for the Unity engine: small namespaces and marker types src names.
namespace UnityEngine.EventSystems
{
    public partial class EventSystem : UnityEngine.MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public static partial class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(UnityEngine.RectTransform layoutRoot) { }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum TextureCreationFlags { None = 0, MipChain = 1 }
    public enum GraphicsFormat { None = 0, R8G8B8A8_UNorm = 8, R8G8B8A8_SRGB = 4 }
}
