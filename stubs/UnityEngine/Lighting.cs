// Stand-in for the engine's lights and shadow distance: where a light is and how far it reaches, and how far
// shadows are drawn (nothing is lit or drawn).
namespace UnityEngine
{
    public partial class Light : Behaviour
    {
        public float range { get; set; } = 10f;
    }

    public partial class QualitySettings
    {
        public static float shadowDistance { get; set; } = 150f;
    }
}
