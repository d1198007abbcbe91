// Stand-in for the Riverheim world-generator plug-in: seeded random streams, one per named stage.
namespace Riverheim.Util.Random
{
    // A seed with named sub-streams: Sub(name) always gives the same stream for the same seed and name.
    public class RandomDirectory
    {
        public readonly ulong seed;

        public RandomDirectory(int seed) : this(Mix((ulong)(uint)seed)) { }

        RandomDirectory(ulong seed)
        {
            this.seed = seed;
        }

        public RandomDirectory Sub(string name)
        {
            ulong h = 14695981039346656037UL;
            foreach (char c in name) { h ^= c; h *= 1099511628211UL; }
            return new RandomDirectory(Mix(seed ^ h));
        }

        public Rng Rng() => new Rng(seed);

        // A fixed value in [0, 1) for each lattice point.
        public double Lattice(long x, long y) => (Mix(seed ^ Mix((ulong)x * 0x9E3779B97F4A7C15UL ^ (ulong)y)) >> 11) * (1.0 / (1UL << 53));

        // Smooth value noise in [0, 1).
        public double Noise(double x, double y)
        {
            double fx = System.Math.Floor(x), fy = System.Math.Floor(y);
            long ix = (long)fx, iy = (long)fy;
            double tx = x - fx, ty = y - fy;
            tx = tx * tx * (3 - 2 * tx); ty = ty * ty * (3 - 2 * ty);
            double a = Lattice(ix, iy), b = Lattice(ix + 1, iy), c = Lattice(ix, iy + 1), d = Lattice(ix + 1, iy + 1);
            return (a + (b - a) * tx) + ((c + (d - c) * tx) - (a + (b - a) * tx)) * ty;
        }

        internal static ulong Mix(ulong z)
        {
            z += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }
    }

    // A splitmix64 stream.
    public class Rng
    {
        ulong state;

        public Rng(ulong seed)
        {
            state = seed;
        }

        public ulong NextULong()
        {
            state += 0x9E3779B97F4A7C15UL;
            return RandomDirectory.Mix(state);
        }

        public double NextDouble() => (NextULong() >> 11) * (1.0 / (1UL << 53));

        public double Range(double min, double max) => min + (max - min) * NextDouble();
    }
}
