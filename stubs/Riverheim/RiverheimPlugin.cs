// Stand-in for the Riverheim world-generator plug-in: the plug-in class, which generates the world for a seed
// when the game makes the world generator of a world.
using BepInEx;
using HarmonyLib;
using Riverheim.Pipeline;
using Riverheim.Rendering;

namespace Riverheim
{
    [BepInPlugin("dev.gurebu.riverheim.stable", "Riverheim", "1.0.0")]
    public class RiverheimPlugin : BaseUnityPlugin
    {
        public static RiverheimPlugin Instance;

        public WorldGenerationConfig generationConfig = new WorldGenerationConfig();
        public WorldRenderer renderer;

        private void Awake()
        {
            Instance = this;
            new Harmony(Info.Metadata.GUID).Patch(AccessTools.Constructor(typeof(WorldGenerator), new[] { typeof(global::World) }),
                postfix: new HarmonyMethod(typeof(RiverheimPlugin), nameof(WorldGeneratorMade)));
        }

        // the game made the generator of a world: that world is generated for its seed
        private static void WorldGeneratorMade(global::World world) => Instance.Generate(world.m_seed);

        // What a world load runs: the whole pipeline for the world's seed.
        public WorldRenderer Generate(int seed)
        {
            var pipeline = new GeneratorPipeline();
            pipeline.Compute(seed, generationConfig);
            return renderer = pipeline.GetResult<WorldRenderer>("Rendering/WorldRenderer");
        }
    }
}
