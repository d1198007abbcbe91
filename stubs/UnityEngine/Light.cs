// Stand-in for the engine's light component: where a light is and how far it reaches (nothing is lit).
namespace UnityEngine
{
    public partial class Light : Behaviour
    {
        public float range { get; set; } = 10f;
    }
}
