// Stand-in for the Riverheim world-generator plug-in: answers the game's per-point world queries.
using System;
using Riverheim.Util.Random;
using Riverheim.World;

namespace Riverheim.Rendering
{
    public struct WorldPoint
    {
        public Biome biome;
        public float height;
        public float fertility;
        public float lava;
        public float snow;
    }

    public class WorldRenderer
    {
        readonly RandomDirectory random;
        readonly CommonConfig common;
        readonly RendererConfig config;
        readonly WorldState state;
        readonly HeightMap heights;

        public WorldRenderer(RandomDirectory random, CommonConfig common, RendererConfig config, WorldState state, HeightMap heights)
        {
            this.random = random;
            this.common = common;
            this.config = config;
            this.state = state;
            this.heights = heights;
        }

        public WorldPoint RenderPoint(Rfloat2 p)
        {
            var pt = new WorldPoint { height = heights.Sample(p) };
            pt.biome = Biome(p, pt.height);
            pt.fertility = Fertility(p);
            if (pt.biome == World.Biome.Ashlands) pt.lava = (float)Math.Clamp(random.Sub("Lava").Noise(p.x / 300, p.y / 300) * 2 - 1, 0, 1);
            if (pt.biome == World.Biome.Mountain || pt.biome == World.Biome.DeepNorth)
                pt.snow = Math.Clamp((pt.height - config.snowLine) / config.snowFade, 0f, 1f);
            return pt;
        }

        public Biome GetBiome(Rfloat2 p) => Biome(p, heights.Sample(p));

        public float GetForestation(Rfloat2 p)
        {
            switch (GetBiome(p))
            {
                case World.Biome.BlackForest: case World.Biome.Mistlands: return Fertility(p);
                case World.Biome.Meadows: case World.Biome.Swamp: case World.Biome.Plains: return Fertility(p) * 0.5f;
                default: return 0f;
            }
        }

        Biome Biome(Rfloat2 p, float height)
        {
            if (height < 0 || p.Length > common.worldRadius) return World.Biome.Ocean;
            var b = state.BiomeAt(p);
            return b == World.Biome.Ocean ? World.Biome.Meadows : b;
        }

        float Fertility(Rfloat2 p) => (float)random.Noise(p.x * config.fertilityScale, p.y * config.fertilityScale);
    }
}
