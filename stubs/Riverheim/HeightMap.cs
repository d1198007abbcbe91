// Stand-in for the Riverheim world-generator plug-in: the world's height grid.
using System;
using System.Runtime.CompilerServices;
using Riverheim.Util.Random;

namespace Riverheim.World
{
    public class HeightMap
    {
        public int resolution;
        public float radius;
        public float cellSize;
        // resolution x resolution heights, row by row from (-radius, -radius).
        public float[] heights;

        public float Sample(Rfloat2 p)
        {
            double fx = Math.Clamp((p.x + radius) / cellSize, 0, resolution - 1), fy = Math.Clamp((p.y + radius) / cellSize, 0, resolution - 1);
            int x0 = Math.Min((int)fx, resolution - 2), y0 = Math.Min((int)fy, resolution - 2);
            float tx = (float)(fx - x0), ty = (float)(fy - y0);
            int i = y0 * resolution + x0;
            float a = heights[i] + (heights[i + 1] - heights[i]) * tx;
            float b = heights[i + resolution] + (heights[i + resolution + 1] - heights[i + resolution]) * tx;
            return a + (b - a) * ty;
        }
    }

    public class HeightMapBuilder
    {
        readonly RandomDirectory random;
        readonly CommonConfig common;
        readonly HeightConfig config;
        readonly WorldState state;

        public HeightMapBuilder(RandomDirectory random, CommonConfig common, HeightConfig config, WorldState state)
        {
            this.random = random;
            this.common = common;
            this.config = config;
            this.state = state;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public HeightMap Compute()
        {
            int n = config.resolution;
            var hm = new HeightMap { resolution = n, radius = common.worldRadius, cellSize = 2 * common.worldRadius / (n - 1), heights = new float[n * n] };
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    var p = new Rfloat2(-hm.radius + x * hm.cellSize, -hm.radius + y * hm.cellSize);
                    double land = state.Land(p);
                    double h = land > 0
                        ? land * config.landHeight + (random.Noise(p.x * config.noiseScale, p.y * config.noiseScale) * 0.7
                            + random.Noise(p.x * config.noiseScale * 4, p.y * config.noiseScale * 4) * 0.3) * config.noiseHeight * land
                        : land * common.oceanDepth;
                    if (land > 0) h -= config.riverDepth * RiverCut(p);
                    hm.heights[y * n + x] = (float)h;
                }
            return hm;
        }

        // 1 on a river's course, falling to 0 at its bank.
        double RiverCut(Rfloat2 p)
        {
            double cut = 0;
            foreach (var r in state.rivers)
            {
                double w = config.riverWidth * r.width;
                for (int i = 1; i < r.points.Length; i++)
                    cut = Math.Max(cut, 1 - Distance(p, r.points[i - 1], r.points[i]) / w);
            }
            return cut;
        }

        static double Distance(Rfloat2 p, Rfloat2 a, Rfloat2 b)
        {
            double dx = b.x - a.x, dy = b.y - a.y, len = dx * dx + dy * dy;
            double t = len > 0 ? Math.Clamp(((p.x - a.x) * dx + (p.y - a.y) * dy) / len, 0, 1) : 0;
            double ex = p.x - a.x - t * dx, ey = p.y - a.y - t * dy;
            return Math.Sqrt(ex * ex + ey * ey);
        }
    }
}
