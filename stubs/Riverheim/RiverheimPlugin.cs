// Stand-in for the Riverheim world-generator plug-in: the plug-in class, which generates the world for a seed.
using BepInEx;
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
        }

        // What a world load runs: the whole pipeline for the world's seed.
        public WorldRenderer Generate(int seed)
        {
            var pipeline = new GeneratorPipeline();
            pipeline.Compute(seed, generationConfig);
            return renderer = pipeline.GetResult<WorldRenderer>("Rendering/WorldRenderer");
        }
    }
}
