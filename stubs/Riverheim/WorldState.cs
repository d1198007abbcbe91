// Stand-in for the Riverheim world-generator plug-in: the world's layout (continents, biome grid, rivers).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Riverheim.Util.Random;

namespace Riverheim.World
{
    public enum Biome
    {
        Ocean,
        Meadows,
        BlackForest,
        Swamp,
        Mountain,
        Plains,
        Mistlands,
        Ashlands,
        DeepNorth
    }

    public class Continent
    {
        public Rfloat2 center;
        public double radius;
    }

    public class River
    {
        public Rfloat2[] points;
        public float width;
    }

    public class WorldState
    {
        public float radius;
        public int gridSize;
        public float cellSize;
        public List<Continent> continents = new List<Continent>();
        public List<River> rivers = new List<River>();
        // gridSize x gridSize cells, row by row from (-radius, -radius).
        public Biome[] biomes;

        // How far inside the nearest continent a point lies: 1 at a centre, 0 at its coast, below 0 at sea.
        public double Land(Rfloat2 p)
        {
            double best = -1;
            foreach (var c in continents)
            {
                double dx = p.x - c.center.x, dy = p.y - c.center.y;
                best = Math.Max(best, 1 - Math.Sqrt(dx * dx + dy * dy) / c.radius);
            }
            return best;
        }

        public Biome BiomeAt(Rfloat2 p)
        {
            int gx = (int)Math.Floor((p.x + radius) / cellSize), gy = (int)Math.Floor((p.y + radius) / cellSize);
            if (gx < 0 || gy < 0 || gx >= gridSize || gy >= gridSize) return Biome.Ocean;
            return biomes[gy * gridSize + gx];
        }
    }

    public class WorldStateCompiler
    {
        readonly RandomDirectory random;
        readonly CommonConfig common;
        readonly WorldConfig config;

        public WorldStateCompiler(RandomDirectory random, CommonConfig common, WorldConfig config)
        {
            this.random = random;
            this.common = common;
            this.config = config;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public WorldState Compute()
        {
            var rng = random.Sub("Continents").Rng();
            float r = common.worldRadius;
            var ws = new WorldState { radius = r, gridSize = config.gridSize, cellSize = 2 * r / config.gridSize };
            ws.continents.Add(new Continent { center = new Rfloat2(0, 0), radius = r * 0.35 });
            for (int i = 1; i < config.continents; i++)
            {
                double a = rng.Range(0, 2 * Math.PI), d = rng.Range(0.3, 0.7) * r;
                ws.continents.Add(new Continent { center = new Rfloat2(Math.Cos(a) * d, Math.Sin(a) * d), radius = rng.Range(0.15, 0.3) * r });
            }

            var noise = random.Sub("Biomes");
            ws.biomes = new Biome[config.gridSize * config.gridSize];
            for (int gy = 0; gy < config.gridSize; gy++)
                for (int gx = 0; gx < config.gridSize; gx++)
                {
                    var p = new Rfloat2(-r + (gx + 0.5) * ws.cellSize, -r + (gy + 0.5) * ws.cellSize);
                    ws.biomes[gy * config.gridSize + gx] = Classify(ws, p, noise.Noise(p.x / 1500, p.y / 1500));
                }

            // Rivers run from inland sources downhill (away from the continent's centre) until they reach the sea.
            rng = random.Sub("Rivers").Rng();
            for (int i = 0; i < config.rivers; i++)
            {
                var c = ws.continents[i % ws.continents.Count];
                double a = rng.Range(0, 2 * Math.PI), step = c.radius / config.riverSteps * 1.5;
                var pts = new List<Rfloat2> { new Rfloat2(c.center.x + Math.Cos(a) * c.radius * 0.2, c.center.y + Math.Sin(a) * c.radius * 0.2) };
                while (pts.Count < config.riverSteps * 2 && ws.Land(pts[pts.Count - 1]) > 0)
                {
                    a += rng.Range(-0.4, 0.4);
                    var last = pts[pts.Count - 1];
                    pts.Add(new Rfloat2(last.x + Math.Cos(a) * step, last.y + Math.Sin(a) * step));
                }
                ws.rivers.Add(new River { points = pts.ToArray(), width = (float)rng.Range(0.6, 1.4) });
            }
            return ws;
        }

        static Biome Classify(WorldState ws, Rfloat2 p, double n)
        {
            if (ws.Land(p) <= 0) return Biome.Ocean;
            double d = p.Length / ws.radius;
            if (p.y > ws.radius * 0.75) return Biome.DeepNorth;
            if (p.y < -ws.radius * 0.75) return Biome.Ashlands;
            if (d < 0.2) return Biome.Meadows;
            if (d < 0.4) return n < 0.55 ? Biome.BlackForest : Biome.Swamp;
            if (d < 0.6) return n < 0.5 ? Biome.Plains : Biome.Mountain;
            return n < 0.6 ? Biome.Mistlands : Biome.Mountain;
        }
    }
}
