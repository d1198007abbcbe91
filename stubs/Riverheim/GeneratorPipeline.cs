// Stand-in for the Riverheim world-generator plug-in: runs the generation stages and keeps their results by name.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Riverheim.Rendering;
using Riverheim.Util.Random;
using Riverheim.World;

namespace Riverheim.Pipeline
{
    public class ResultCache
    {
        readonly Dictionary<string, object> results = new Dictionary<string, object>();

        public void Put(string name, object result)
        {
            lock (results) results[name] = result;
        }

        public object Get(string name)
        {
            lock (results) return results.TryGetValue(name, out var r) ? r : null;
        }
    }

    public class GeneratorPipeline
    {
        private readonly ResultCache cache = new ResultCache();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Compute(int seed, object masterConfig)
        {
            var config = (WorldGenerationConfig)masterConfig;
            var random = new RandomDirectory(seed);
            var state = new WorldStateCompiler(random.Sub("World"), config.common, config.world).Compute();
            cache.Put("World/WorldState", state);
            var heights = new HeightMapBuilder(random.Sub("Heights"), config.common, config.heights, state).Compute();
            cache.Put("World/HeightMap", heights);
            cache.Put("Rendering/WorldRenderer", new WorldRenderer(random.Sub("Rendering"), config.common, config.rendering.renderer, state, heights));
        }

        public T GetResult<T>(string name) => (T)cache.Get(name);
    }
}
