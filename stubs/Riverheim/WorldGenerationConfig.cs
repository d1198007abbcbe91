// Stand-in for the Riverheim world-generator plug-in: the generation settings (the pipeline's master config).
namespace Riverheim
{
    public class WorldGenerationConfig
    {
        public CommonConfig common = new CommonConfig();
        public WorldConfig world = new WorldConfig();
        public HeightConfig heights = new HeightConfig();
        public RenderingConfig rendering = new RenderingConfig();
    }

    public class CommonConfig
    {
        public float worldRadius = 10000f;
        public float oceanDepth = 40f;
    }

    public class WorldConfig
    {
        public int gridSize = 64;
        public int continents = 5;
        public int rivers = 6;
        public int riverSteps = 12;
    }

    public class HeightConfig
    {
        public int resolution = 129;
        public float landHeight = 60f;
        public float noiseHeight = 30f;
        public float noiseScale = 0.0015f;
        public float riverWidth = 120f;
        public float riverDepth = 20f;
    }

    public class RenderingConfig
    {
        public RendererConfig renderer = new RendererConfig();
    }

    public class RendererConfig
    {
        public float snowLine = 70f;
        public float snowFade = 20f;
        public float fertilityScale = 0.004f;
    }
}
