// Stand-in for the game's world classes (zones, terrain, locations, dungeons, grass, world generator).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using SoftReferenceableAssets;
using UnityEngine;

public partial struct Vector2s : IEquatable<Vector2s>
{
    public short x;
    public short y;
    public static readonly Vector2s zero = new Vector2s(0, 0);

    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public bool Equals(Vector2s o) => x == o.x && y == o.y;
    public override bool Equals(object obj) => obj is Vector2s o && Equals(o);
    public override int GetHashCode() => (x << 16) ^ (y & 0xffff);
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public partial struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object obj) => obj is Vector2i o && Equals(o);
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

/// <summary>Heights and biomes of the world, from its seed.</summary>
public partial class WorldGenerator
{
    public static WorldGenerator m_instance;
    public static WorldGenerator instance => m_instance;
    public World m_world;
    private readonly float m_offset0, m_offset1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public WorldGenerator(World world)
    {
        m_world = world;
        var rnd = new System.Random(world.m_seed);
        m_offset0 = rnd.Next(-10000, 10000);
        m_offset1 = rnd.Next(-10000, 10000);
    }

    public static void Initialize(World world) { m_instance = new WorldGenerator(world); }
    public static void Deitialize() { m_instance = null; }

    public float GetHeight(float wx, float wy)
    {
        return Noise((wx + m_offset0) * 0.002f, (wy + m_offset1) * 0.002f) * 60f - 10f;
    }

    /// <summary>Smooth value noise in [0, 1] over a lattice of hashed corner values.</summary>
    public static float Noise(float x, float y)
    {
        int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
        float fx = x - ix, fy = y - iy;
        fx = fx * fx * (3f - 2f * fx); fy = fy * fy * (3f - 2f * fy);
        float a = Corner(ix, iy), b = Corner(ix + 1, iy), c = Corner(ix, iy + 1), d = Corner(ix + 1, iy + 1);
        return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
    }

    private static float Corner(int x, int y)
    {
        unchecked
        {
            uint h = (uint)(x * 374761393 + y * 668265263);
            h = (h ^ (h >> 13)) * 1274126177u;
            return (h ^ (h >> 16)) / (float)uint.MaxValue;
        }
    }

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        if (GetHeight(wx, wy) < oceanLevel * 100f - 8f) return Heightmap.Biome.Ocean;
        float d = Mathf.Sqrt(wx * wx + wy * wy);
        float n = Noise((wx + m_offset1) * 0.001f, (wy + m_offset0) * 0.001f);
        if (d < 1000f) return Heightmap.Biome.Meadows;
        if (d < 3000f) return n > 0.5f ? Heightmap.Biome.BlackForest : Heightmap.Biome.Swamp;
        if (d < 6000f) return n > 0.5f ? Heightmap.Biome.Plains : Heightmap.Biome.Mountain;
        return n > 0.5f ? Heightmap.Biome.Mistlands : Heightmap.Biome.AshLands;
    }
}

/// <summary>Builds heightmap data off the main thread.</summary>
public partial class HeightmapBuilder
{
    public class HMBuildData
    {
        public Vector3 m_center;
        public int m_width;
        public float m_scale;
        public bool m_distantLod;
        public WorldGenerator m_worldGen;
        public float[] m_baseHeights;
        public Heightmap.Biome[] m_cornerBiomes = new Heightmap.Biome[4];
        public long m_readyTime;

        public HMBuildData(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
        {
            m_center = center; m_width = width; m_scale = scale; m_distantLod = distantLod; m_worldGen = worldGen;
        }

        public bool IsEqual(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
            => m_center == center && m_width == width && m_scale == scale && m_distantLod == distantLod && m_worldGen == worldGen;
    }

    public static HeightmapBuilder m_instance;
    public static HeightmapBuilder instance => m_instance ?? (m_instance = new HeightmapBuilder());

    public List<HMBuildData> m_toBuild = new List<HMBuildData>();
    public List<HMBuildData> m_ready = new List<HMBuildData>();
    public readonly object m_lock = new object();
    private Thread m_builder;
    private volatile bool m_stop;

    public HeightmapBuilder()
    {
        m_builder = new Thread(BuildThread) { IsBackground = true, Name = "HeightmapBuilder" };
        m_builder.Start();
    }

    public void Dispose() { m_stop = true; if (m_instance == this) m_instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuildThread()
    {
        while (!m_stop)
        {
            HMBuildData job = null;
            lock (m_lock)
            {
                if (m_toBuild.Count > 0) { job = m_toBuild[0]; m_toBuild.RemoveAt(0); }
            }
            if (job != null)
            {
                Build(job);
                job.m_readyTime = System.Diagnostics.Stopwatch.GetTimestamp();
                // only the newest 16 finished tiles are kept
                lock (m_lock) { m_ready.Add(job); while (m_ready.Count > 16) m_ready.RemoveAt(0); }
            }
            // a pause after every tile
            Thread.Sleep(10);
        }
    }

    public static void Build(HMBuildData data)
    {
        int n = data.m_width + 1;
        data.m_baseHeights = new float[n * n];
        float half = data.m_width * data.m_scale * 0.5f;
        for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++)
            {
                float wx = data.m_center.x - half + i * data.m_scale, wz = data.m_center.z - half + j * data.m_scale;
                data.m_baseHeights[j * n + i] = data.m_worldGen != null ? data.m_worldGen.GetHeight(wx, wz) : 0f;
            }
        if (data.m_worldGen != null)
        {
            data.m_cornerBiomes[0] = data.m_worldGen.GetBiome(data.m_center.x - half, data.m_center.z - half);
            data.m_cornerBiomes[1] = data.m_worldGen.GetBiome(data.m_center.x + half, data.m_center.z - half);
            data.m_cornerBiomes[2] = data.m_worldGen.GetBiome(data.m_center.x - half, data.m_center.z + half);
            data.m_cornerBiomes[3] = data.m_worldGen.GetBiome(data.m_center.x + half, data.m_center.z + half);
        }
    }

    public HMBuildData RequestTerrainSync(Vector3 worldPos, int width, float scale, bool isDistantLod, WorldGenerator worldGen)
    {
        HMBuildData data = TakeReady(worldPos, width, scale, isDistantLod, worldGen);
        if (data != null) return data;
        data = new HMBuildData(worldPos, width, scale, isDistantLod, worldGen);
        Build(data);
        return data;
    }

    public HMBuildData RequestTerrain(Vector3 worldPos, int width, float scale, bool isDistantLod, WorldGenerator worldGen)
    {
        HMBuildData data = TakeReady(worldPos, width, scale, isDistantLod, worldGen);
        if (data != null) return data;
        Queue(worldPos, width, scale, isDistantLod, worldGen);
        return null;
    }

    /// <summary>True once the data for that tile is built; queues it when it is not.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTerrainReady(Vector3 worldPos, int width, float scale, bool isDistantLod, WorldGenerator worldGen)
    {
        lock (m_lock)
        {
            foreach (HMBuildData d in m_ready) if (d.IsEqual(worldPos, width, scale, isDistantLod, worldGen)) return true;
        }
        Queue(worldPos, width, scale, isDistantLod, worldGen);
        return false;
    }

    private void Queue(Vector3 worldPos, int width, float scale, bool isDistantLod, WorldGenerator worldGen)
    {
        lock (m_lock)
        {
            // data nobody took within 10 s belongs to a tile that is gone: it must not fill the ready list
            long stale = System.Diagnostics.Stopwatch.GetTimestamp() - 10L * System.Diagnostics.Stopwatch.Frequency;
            m_ready.RemoveAll(d => d.m_readyTime < stale);
            foreach (HMBuildData d in m_toBuild) if (d.IsEqual(worldPos, width, scale, isDistantLod, worldGen)) return;
            m_toBuild.Add(new HMBuildData(worldPos, width, scale, isDistantLod, worldGen));
        }
    }

    private HMBuildData TakeReady(Vector3 worldPos, int width, float scale, bool isDistantLod, WorldGenerator worldGen)
    {
        lock (m_lock)
        {
            for (int i = 0; i < m_ready.Count; i++)
                if (m_ready[i].IsEqual(worldPos, width, scale, isDistantLod, worldGen)) { HMBuildData d = m_ready[i]; m_ready.RemoveAt(i); return d; }
        }
        return null;
    }
}

/// <summary>One terrain tile: heights from the builder, a render mesh and a collision mesh.</summary>
public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512,
        All = 895
    }

    [Flags]
    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }

    public static List<Heightmap> s_heightmaps = new List<Heightmap>();
    public int m_width = 32;
    public float m_scale = 1f;
    public bool m_isDistantLod;
    public int m_doLateUpdate;
    public MeshCollider m_collider;
    public Mesh m_collisionMesh;
    public Mesh m_renderMesh;
    public float[] m_heights;
    public Biome[] m_cornerBiomes = new Biome[4];
    public HeightmapBuilder.HMBuildData m_buildData;

    public bool IsDistantLod { get => m_isDistantLod; set => m_isDistantLod = value; }

    public void Awake()
    {
        if (!m_isDistantLod) m_collider = GetComponent<MeshCollider>();
        s_heightmaps.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        s_heightmaps.Remove(this);
        if (m_renderMesh != null) UnityEngine.Object.Destroy(m_renderMesh);
        if (m_collisionMesh != null) UnityEngine.Object.Destroy(m_collisionMesh);
    }

    public void OnEnable()
    {
        if (m_heights == null && m_doLateUpdate == 0) m_doLateUpdate = 1;
    }

    /// <summary>Builds every tile that has no heights yet, now.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ForceGenerateAll()
    {
        foreach (Heightmap h in s_heightmaps.ToArray())
            if (h != null && h.m_heights == null) { h.m_buildData = HeightmapBuilder.instance.RequestTerrainSync(h.transform.position, h.m_width, h.m_scale, h.m_isDistantLod, WorldGenerator.instance); h.Generate(); }
    }

    /// <summary>Rebuilds the tile at once when its data is ready, else in a later late update.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Regenerate()
    {
        HeightmapBuilder.HMBuildData data = HeightmapBuilder.instance.RequestTerrain(transform.position, m_width, m_scale, m_isDistantLod, WorldGenerator.instance);
        if (data == null) { m_doLateUpdate = 1; return; }
        m_buildData = data;
        Generate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomLateUpdate(float deltaTime)
    {
        if (m_doLateUpdate == 0) return;
        m_doLateUpdate = 0;
        Regenerate();
    }

    public void Generate()
    {
        if (m_buildData == null) return;
        m_heights = (float[])m_buildData.m_baseHeights.Clone();
        Array.Copy(m_buildData.m_cornerBiomes, m_cornerBiomes, 4);
        ApplyTerrainEdits();
        if (!m_isDistantLod) RebuildCollisionMesh();
        RebuildRenderMesh();
        m_doLateUpdate = 0;
    }

    private Vector3[] Vertices()
    {
        int n = m_width + 1;
        var v = new Vector3[n * n];
        float half = m_width * m_scale * 0.5f;
        Vector3 p = transform.position;
        for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++)
                v[j * n + i] = new Vector3(i * m_scale - half, m_heights[j * n + i] - p.y, j * m_scale - half);
        return v;
    }

    private int[] Triangles()
    {
        int n = m_width + 1;
        var t = new int[m_width * m_width * 6];
        int k = 0;
        for (int j = 0; j < m_width; j++)
            for (int i = 0; i < m_width; i++)
            {
                int a = j * n + i;
                t[k++] = a; t[k++] = a + n; t[k++] = a + 1;
                t[k++] = a + 1; t[k++] = a + n; t[k++] = a + n + 1;
            }
        return t;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RebuildRenderMesh()
    {
        if (m_renderMesh == null) m_renderMesh = new Mesh { name = "___Heightmap m_renderMesh" };
        m_renderMesh.Clear();
        m_renderMesh.vertices = Vertices();
        m_renderMesh.triangles = Triangles();
        m_renderMesh.RecalculateNormals();
        m_renderMesh.RecalculateBounds();
    }

    /// <summary>Rebuilds the collision mesh; the collider cooks it when it is handed over.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RebuildCollisionMesh()
    {
        if (m_heights == null) return;
        if (m_collisionMesh == null) m_collisionMesh = new Mesh { name = "___Heightmap m_collisionMesh" };
        m_collisionMesh.Clear();
        m_collisionMesh.vertices = Vertices();
        m_collisionMesh.triangles = Triangles();
        m_collisionMesh.RecalculateBounds();
        if (m_collider != null) m_collider.sharedMesh = m_collisionMesh;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Clear()
    {
        m_heights = null;
        m_buildData = null;
        if (m_renderMesh != null) m_renderMesh.Clear();
        if (m_collisionMesh != null) m_collisionMesh.Clear();
        if (m_collider != null) m_collider.sharedMesh = null;
    }

    public void Poke(bool delayed)
    {
        if (delayed) m_doLateUpdate = 1;
        else Regenerate();
    }

    public bool IsPointInside(Vector3 point)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 p = transform.position;
        return point.x >= p.x - half && point.x <= p.x + half && point.z >= p.z - half && point.z <= p.z + half;
    }

    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        if (m_heights == null || !IsPointInside(worldPos)) return false;
        float half = m_width * m_scale * 0.5f;
        Vector3 p = transform.position;
        int i = Mathf.Clamp(Mathf.RoundToInt((worldPos.x - p.x + half) / m_scale), 0, m_width);
        int j = Mathf.Clamp(Mathf.RoundToInt((worldPos.z - p.z + half) / m_scale), 0, m_width);
        height = m_heights[j * (m_width + 1) + i];
        return true;
    }

    public Biome GetBiome(Vector3 point)
    {
        Vector3 p = transform.position;
        int i = (point.x >= p.x ? 1 : 0) + (point.z >= p.z ? 2 : 0);
        return m_cornerBiomes[i];
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap h in s_heightmaps) if (h != null && !h.m_isDistantLod && h.IsPointInside(point)) return h;
        return null;
    }
}

/// <summary>The far terrain ring: a few large tiles rebuilt as the player moves.</summary>
public partial class TerrainLod : MonoBehaviour
{
    public enum HeightmapState { NeedsRebuild, ReadyToRebuild, Done }

    public class HeightmapWithOffset
    {
        public Heightmap m_heightmap;
        public Vector3 m_offset;
        public HeightmapState m_state;

        public HeightmapWithOffset(Heightmap heightmap, Vector3 offset) { m_heightmap = heightmap; m_offset = offset; m_state = HeightmapState.NeedsRebuild; }
    }

    public float m_terrainSize = 2400f;
    public int m_regionsPerAxis = 3;
    public float m_vertexDistance = 10f;
    public List<HeightmapWithOffset> m_heightmaps = new List<HeightmapWithOffset>();
    public HeightmapState m_heightmapState = HeightmapState.NeedsRebuild;
    public Vector3 m_lastPoint = new Vector3(99999f, 0f, 99999f);

    public void Awake()
    {
        float size = m_terrainSize / m_regionsPerAxis;
        for (int y = 0; y < m_regionsPerAxis; y++)
            for (int x = 0; x < m_regionsPerAxis; x++)
            {
                var go = new GameObject("TerrainLod" + x + "_" + y);
                go.transform.SetParent(transform);
                Heightmap hm = go.AddComponent<Heightmap>();
                hm.m_isDistantLod = true;
                hm.m_scale = m_vertexDistance;
                hm.m_width = (int)(size / m_vertexDistance);
                Vector3 offset = new Vector3((x - (m_regionsPerAxis - 1) * 0.5f) * size, 0f, (y - (m_regionsPerAxis - 1) * 0.5f) * size);
                m_heightmaps.Add(new HeightmapWithOffset(hm, offset));
            }
    }

    public void Update()
    {
        Vector3 p = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        if ((p - m_lastPoint).magnitude > m_terrainSize / m_regionsPerAxis * 0.5f)
        {
            m_lastPoint = p;
            foreach (HeightmapWithOffset h in m_heightmaps) { h.m_state = HeightmapState.NeedsRebuild; h.m_heightmap.transform.position = new Vector3(p.x, 0f, p.z) + h.m_offset; }
            m_heightmapState = HeightmapState.NeedsRebuild;
        }
        if (m_heightmapState != HeightmapState.Done) RebuildAllHeightmaps();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RebuildAllHeightmaps()
    {
        foreach (HeightmapWithOffset h in m_heightmaps)
        {
            if (h.m_state == HeightmapState.Done) continue;
            if (!IsTerrainReady(h)) return;
        }
        foreach (HeightmapWithOffset h in m_heightmaps) if (h.m_state != HeightmapState.Done) RebuildHeightmap(h);
        m_heightmapState = HeightmapState.Done;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTerrainReady(HeightmapWithOffset heightmapWithOffset)
    {
        Heightmap hm = heightmapWithOffset.m_heightmap;
        if (heightmapWithOffset.m_state == HeightmapState.ReadyToRebuild) return true;
        if (!HeightmapBuilder.instance.IsTerrainReady(hm.transform.position, hm.m_width, hm.m_scale, hm.IsDistantLod, WorldGenerator.instance)) return false;
        heightmapWithOffset.m_state = HeightmapState.ReadyToRebuild;
        return true;
    }

    public void RebuildHeightmap(HeightmapWithOffset heightmapWithOffset)
    {
        Heightmap hm = heightmapWithOffset.m_heightmap;
        hm.m_buildData = HeightmapBuilder.instance.RequestTerrainSync(hm.transform.position, hm.m_width, hm.m_scale, hm.IsDistantLod, WorldGenerator.instance);
        hm.Generate();
        heightmapWithOffset.m_state = HeightmapState.Done;
    }
}

/// <summary>Runs the per-object updates of the registered objects once per frame.</summary>
public partial class MonoUpdaters : MonoBehaviour
{
    public static MonoUpdaters instance;

    public void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        Pathfinding.instance?.UpdateNavMesh();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        float dt = Time.deltaTime;
        foreach (InstanceRenderer r in InstanceRenderer.Instances.ToArray()) if (r != null) r.CustomUpdate();
        foreach (IMonoUpdater u in VisEquipment.Instances.ToArray()) if (u != null) u.CustomUpdate(dt, Time.time);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        float dt = Time.deltaTime;
        foreach (Heightmap h in Heightmap.s_heightmaps.ToArray()) if (h != null) h.CustomLateUpdate(dt);
    }
}

/// <summary>Navigation tiles, rebuilt where the ground changed.</summary>
public partial class Pathfinding : MonoBehaviour
{
    public static Pathfinding instance;
    public Queue<Vector3> m_queuedAreas = new Queue<Vector3>();
    public int m_builtTiles;

    public void Awake() { instance = this; }

    public void UpdateNavMesh()
    {
        if (m_queuedAreas.Count > 0) BuildTile(m_queuedAreas.Dequeue());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuildTile(Vector3 center)
    {
        // Builds no navigation data in this stub. It only samples the ground height at the queued
        // centre and counts the tile, whereas the game's pathfinding builds a navmesh tile for
        // that area.
        ZoneSystem.instance?.GetGroundHeight(center);
        m_builtTiles++;
    }
}

/// <summary>Drops the marked children of a spawned object onto the ground.</summary>
public partial class SnapToGround : MonoBehaviour
{
    public static List<SnapToGround> m_allSnappers = new List<SnapToGround>();
    public float m_offset;
    public bool m_inUse;

    public void Awake() { m_allSnappers.Add(this); m_inUse = true; }
    public void OnDestroy() { m_allSnappers.Remove(this); }

    public static void SnappAll()
    {
        foreach (SnapToGround s in m_allSnappers.ToArray())
            if (s != null && s.m_inUse && s.gameObject.activeInHierarchy) s.Snap();
    }

    public void Snap()
    {
        if (ZoneSystem.instance == null) return;
        Vector3 p = transform.position;
        p.y = ZoneSystem.instance.GetGroundHeight(p) + m_offset;
        transform.position = p;
        m_inUse = false;
    }
}

public partial class RandomSpawn : MonoBehaviour
{
    public GameObject m_OffObject;
    public float m_chanceToSpawn = 50f;
}

public partial class RandomObject : MonoBehaviour
{
    [Serializable]
    public class Item { public GameObject m_object; }

    public Item[] m_objects = new Item[0];
}

/// <summary>A location's root: its biome, its interior and its dungeon.</summary>
public partial class Location : MonoBehaviour
{
    public Heightmap.Biome m_biome = Heightmap.Biome.All;
    public Transform m_interiorTransform;
    public DungeonGenerator m_generator;
    public bool m_snapToGround = true;
}

/// <summary>A networked marker that spawns its location's prefab when it is near.</summary>
public partial class LocationProxy : MonoBehaviour
{
    public GameObject m_instance;
    public bool m_locationNeedsSpawn;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) SpawnLocation();
    }

    public void Update()
    {
        if (m_locationNeedsSpawn) SpawnLocation();
    }

    public void SetLocation(int hash, int seed)
    {
        m_nview.GetZDO().Set(ZDOVars.s_location, hash);
        m_nview.GetZDO().Set(ZDOVars.s_seed, seed);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnLocation()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null || ZoneSystem.instance == null) return false;
        int hash = zdo.GetInt(ZDOVars.s_location, 0);
        int seed = zdo.GetInt(ZDOVars.s_seed, 0);
        if (hash == 0) return false;
        if (ZoneSystem.instance.ShouldDelayProxyLocationSpawning(hash)) { m_locationNeedsSpawn = true; return false; }
        m_locationNeedsSpawn = false;
        if (m_instance != null) return true;
        m_instance = ZoneSystem.instance.SpawnProxyLocation(hash, seed, transform.position, transform.rotation);
        if (m_instance == null) return false;
        m_instance.transform.SetParent(transform, true);
        return true;
    }
}

/// <summary>The list of dungeon rooms.</summary>
public partial class DungeonDB : MonoBehaviour
{
    [Serializable]
    public class RoomData
    {
        public SoftReference<GameObject> m_prefab;
        public bool m_enabled = true;
        public override string ToString() => m_prefab.Name;
    }

    public static DungeonDB m_instance;
    public List<RoomData> m_rooms = new List<RoomData>();

    public static DungeonDB instance => m_instance;
    public void Awake() { m_instance = this; }
    public static List<RoomData> GetRooms() => m_instance != null ? m_instance.m_rooms : new List<RoomData>();
}

public partial class RoomConnection : MonoBehaviour
{
    public string m_type = "";
    public bool m_entrance;
}

public partial class Room : MonoBehaviour
{
    public Vector3Int m_size = new Vector3Int(8, 4, 8);
    public bool m_entrance;
}

/// <summary>Places a dungeon's rooms: plans them, loads their prefabs, then builds them.</summary>
public partial class DungeonGenerator : MonoBehaviour
{
    public class RoomPlacementData
    {
        public DungeonDB.RoomData m_roomData;
        public Vector3 m_position;
        public Quaternion m_rotation;

        public RoomPlacementData(DungeonDB.RoomData roomData, Vector3 position, Quaternion rotation) { m_roomData = roomData; m_position = position; m_rotation = rotation; }
    }

    public int m_maxRooms = 4;
    public float m_roomSpacing = 16f;
    public ZNetView m_nview;
    public List<IReferenceCounted> m_heldReferences = new List<IReferenceCounted>();
    public ZDO m_zdoSetToBeLoadingInZone;
    public int m_roomsToLoad;
    public RoomPlacementData[] m_loadedRooms;
    public List<Room> m_placedRooms = new List<Room>();
    public bool m_generated;

    public void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
    }

    /// <summary>Plans the rooms from the seed and starts their loads; they are built when the last one arrives.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Generate(int seed, ZoneSystem.SpawnMode mode)
    {
        if (m_generated) return;
        List<DungeonDB.RoomData> rooms = DungeonDB.GetRooms();
        if (rooms.Count == 0) return;
        var rnd = new System.Random(seed);
        int n = Math.Min(m_maxRooms, rooms.Count);
        m_loadedRooms = new RoomPlacementData[n];
        for (int i = 0; i < n; i++)
        {
            DungeonDB.RoomData rd = rooms[rnd.Next(rooms.Count)];
            // Rooms here are picked at random, with repeats allowed, and set in a straight line
            // spaced m_roomSpacing apart along world x from the generator's position. The game's
            // dungeon generator instead grows the dungeon outward from the open connections of
            // rooms already placed.
            m_loadedRooms[i] = new RoomPlacementData(rd, transform.position + new Vector3(i * m_roomSpacing, 0f, 0f), transform.rotation);
        }
        m_generated = true;
        if (mode == ZoneSystem.SpawnMode.Client) LoadRoomPrefabsAsync();
        else Spawn(mode);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadRoomPrefabsAsync()
    {
        ZLog.Log("Loading room prefabs asynchronously");
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (m_zdoSetToBeLoadingInZone == null && zdo != null && ZoneSystem.instance != null)
        {
            m_zdoSetToBeLoadingInZone = zdo;
            ZoneSystem.instance.SetLoadingInZone(zdo);
        }
        m_roomsToLoad = m_loadedRooms.Length;
        foreach (RoomPlacementData p in m_loadedRooms)
        {
            SoftReference<GameObject> prefab = p.m_roomData.m_prefab;
            m_heldReferences.Add(prefab);
            prefab.LoadAsync(OnRoomLoaded);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRoomLoaded(AssetID assetID, LoadResult result)
    {
        if (result != LoadResult.Success) return;
        m_roomsToLoad--;
        if (m_roomsToLoad > 0) return;
        Spawn(ZoneSystem.SpawnMode.Client);
    }

    /// <summary>Builds every planned room and lets go of the held prefabs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(ZoneSystem.SpawnMode mode)
    {
        if (m_loadedRooms == null) return;
        foreach (RoomPlacementData p in m_loadedRooms) PlaceRoom(p.m_roomData, p.m_position, p.m_rotation, null, mode);
        m_loadedRooms = null;
        SnapToGround.SnappAll();
        ReleaseHeldReferences();
        if (m_zdoSetToBeLoadingInZone != null && ZoneSystem.instance != null)
        {
            ZoneSystem.instance.UnsetLoadingInZone(m_zdoSetToBeLoadingInZone);
            m_zdoSetToBeLoadingInZone = null;
        }
    }

    /// <summary>
    /// This stub ignores fromConnection and mode and instantiates the room exactly at pos and rot.
    /// The game's generator moves and turns each new room so that one of its connections meets
    /// fromConnection.
    /// </summary>
    public Room PlaceRoom(DungeonDB.RoomData room, Vector3 pos, Quaternion rot, RoomConnection fromConnection, ZoneSystem.SpawnMode mode)
    {
        GameObject go = SoftReferenceableAssets.Utils.Instantiate(room.m_prefab, pos, rot);
        go.name = room.m_prefab.Name;
        go.transform.SetParent(transform, true);
        Room r = go.GetComponent<Room>();
        if (r != null) m_placedRooms.Add(r);
        return r;
    }

    public void ReleaseHeldReferences()
    {
        foreach (IReferenceCounted r in m_heldReferences) r.Release();
        m_heldReferences.Clear();
    }

    public void OnDestroy() { ReleaseHeldReferences(); }
}

/// <summary>The grass: a grid of patches around the camera, each drawn by an InstanceRenderer.</summary>
public partial class ClutterSystem : MonoBehaviour
{
    public class PatchData
    {
        public Vector2i m_cell;
        public GameObject m_root;
        public List<InstanceRenderer> m_renderers = new List<InstanceRenderer>();
    }

    public static ClutterSystem m_instance;
    public static ClutterSystem instance => m_instance;
    public float m_distance = 40f;
    public float m_amountScale = 1f;
    public float m_grassPatchSize = 10f;
    public int m_instancesPerPatch = 16;
    public bool m_forceRebuild;
    public bool m_menuHack;
    public Dictionary<Vector2i, PatchData> m_patches = new Dictionary<Vector2i, PatchData>();
    public Vector3 m_oldPlayerPos;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { m_instance = this; }

    public void OnDestroy() { if (m_instance == this) m_instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (!RenderGroupSystem.IsGroupActive(RenderGroup.Overworld)) return;
        Camera cam = Camera.main;
        if (cam == null && Player.m_localPlayer == null) return;
        Vector3 center = (!GameCamera.InFreeFly() && Player.m_localPlayer != null) ? Player.m_localPlayer.transform.position : cam.transform.position;
        if (m_forceRebuild)
        {
            if (IsHeightmapReady()) { m_forceRebuild = false; UpdateGrass(Time.deltaTime, true, center); }
        }
        else if (IsHeightmapReady()) UpdateGrass(Time.deltaTime, false, center);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGrass(float dt, bool rebuildAll, Vector3 center)
    {
        RemoveFar(center);
        GeneratePatches(rebuildAll, center);
        m_oldPlayerPos = center;
    }

    public bool IsHeightmapReady()
    {
        Vector3 p = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : (Camera.main != null ? Camera.main.transform.position : Vector3.zero);
        return Heightmap.FindHeightmap(p) != null || Heightmap.s_heightmaps.Count == 0;
    }

    private Vector2i Cell(Vector3 p) => new Vector2i(Mathf.FloorToInt(p.x / m_grassPatchSize), Mathf.FloorToInt(p.z / m_grassPatchSize));
    private Vector3 CellCenter(Vector2i c) => new Vector3((c.x + 0.5f) * m_grassPatchSize, 0f, (c.y + 0.5f) * m_grassPatchSize);

    /// <summary>Makes the missing patches within range: all of them on a full rebuild, else the nearest one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GeneratePatches(bool rebuildAll, Vector3 center)
    {
        Vector2i c = Cell(center);
        int r = Mathf.CeilToInt(m_distance / m_grassPatchSize);
        Vector2i best = c; float bestD = float.MaxValue; bool found = false;
        for (int y = c.y - r; y <= c.y + r; y++)
            for (int x = c.x - r; x <= c.x + r; x++)
            {
                var cell = new Vector2i(x, y);
                if (m_patches.ContainsKey(cell)) continue;
                Vector3 cc = CellCenter(cell);
                float d = (new Vector3(cc.x - center.x, 0f, cc.z - center.z)).magnitude;
                if (d > m_distance) continue;
                if (rebuildAll) { GenerateVegPatch(cell); continue; }
                if (d < bestD) { bestD = d; best = cell; found = true; }
            }
        if (found) GenerateVegPatch(best);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PatchData GenerateVegPatch(Vector2i cell)
    {
        var patch = new PatchData { m_cell = cell, m_root = new GameObject("clutter " + cell) };
        patch.m_root.transform.SetParent(transform);
        // The renderer gets no mesh or material in this stub, so its CustomUpdate returns at once
        // and the patch draws nothing. The game's clutter system draws grass meshes chosen per
        // biome.
        InstanceRenderer ir = patch.m_root.AddComponent<InstanceRenderer>();
        var rnd = new System.Random(cell.GetHashCode());
        Vector3 origin = CellCenter(cell);
        int count = Mathf.RoundToInt(m_instancesPerPatch * m_amountScale);
        for (int i = 0; i < count; i++)
        {
            Vector3 p = origin + new Vector3((float)(rnd.NextDouble() - 0.5) * m_grassPatchSize, 0f, (float)(rnd.NextDouble() - 0.5) * m_grassPatchSize);
            Heightmap hm = Heightmap.FindHeightmap(p);
            if (hm != null && hm.GetWorldHeight(p, out float h)) p.y = h;
            ir.AddInstance(p, Quaternion.identity, 1f);
        }
        patch.m_renderers.Add(ir);
        m_patches[cell] = patch;
        return patch;
    }

    private void RemoveFar(Vector3 center)
    {
        var far = new List<Vector2i>();
        foreach (var kv in m_patches)
        {
            Vector3 cc = CellCenter(kv.Key);
            if ((new Vector3(cc.x - center.x, 0f, cc.z - center.z)).magnitude > m_distance + m_grassPatchSize) far.Add(kv.Key);
        }
        foreach (Vector2i k in far) { UnityEngine.Object.Destroy(m_patches[k].m_root); m_patches.Remove(k); }
    }

    public void ClearAll()
    {
        foreach (PatchData p in m_patches.Values) UnityEngine.Object.Destroy(p.m_root);
        m_patches.Clear();
    }

    /// <summary>
    /// This stub ignores center and radius, so every patch is destroyed and all of them are
    /// regenerated on the next ready frame. The game resets only the patches within radius of
    /// center.
    /// </summary>
    public void ResetGrass(Vector3 center, float radius) { ClearAll(); m_forceRebuild = true; }
}

/// <summary>Draws many copies of one mesh from a matrix array.</summary>
public partial class InstanceRenderer : MonoBehaviour
{
    public static List<InstanceRenderer> Instances = new List<InstanceRenderer>();
    public Mesh m_mesh;
    public Material m_material;
    public Matrix4x4[] m_instances = new Matrix4x4[1024];
    public int m_instanceCount;
    public bool m_dirtyBounds = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable() { Instances.Add(this); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDisable() { Instances.Remove(this); }

    public void AddInstance(Vector3 pos, Quaternion rot, float scale)
    {
        if (m_instanceCount >= m_instances.Length) return;
        m_instances[m_instanceCount++] = Matrix4x4.TRS(pos, rot, new Vector3(scale, scale, scale));
        m_dirtyBounds = true;
    }

    public void Clear() { m_instanceCount = 0; m_dirtyBounds = true; }

    public void CustomUpdate()
    {
        if (m_mesh == null || m_material == null || m_instanceCount == 0) return;
        for (int i = 0; i < m_instanceCount; i++) Graphics.DrawMesh(m_mesh, m_instances[i], m_material, gameObject.layer, null, 0, null, true, true, true);
    }
}

/// <summary>Fades material properties in over time after it starts.</summary>
public partial class MaterialFader : MonoBehaviour
{
    public class FadeProperty
    {
        public string m_name;
        public float m_start;
        public float m_end;
        public float m_duration = 1f;
        public float m_time;
        public float m_value;
        public bool m_finished;
    }

    public List<FadeProperty> m_fadeProperties = new List<FadeProperty>();
    public bool m_started;

    public void StartFade() { m_started = true; foreach (FadeProperty p in m_fadeProperties) { p.m_time = 0f; p.m_finished = false; } }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!m_started) return;
        foreach (FadeProperty p in m_fadeProperties)
        {
            if (p.m_finished) continue;
            p.m_time += Time.deltaTime;
            float t = p.m_duration > 0f ? Mathf.Clamp01(p.m_time / p.m_duration) : 1f;
            p.m_value = Mathf.Lerp(p.m_start, p.m_end, t);
            if (t >= 1f) p.m_finished = true;
        }
    }
}

public enum RenderGroup { Always, Overworld, Interior }

public partial class RenderGroupSystem : MonoBehaviour
{
    public static RenderGroup s_activeGroup = RenderGroup.Overworld;

    public static bool IsGroupActive(RenderGroup group) => group == RenderGroup.Always || group == s_activeGroup;
}

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera m_instance;
    public static GameCamera instance => m_instance;
    public bool m_freeFly;
    public float m_distance = 4f;
    public Vector3 m_offset = new Vector3(0f, 2f, -4f);

    public void Awake() { m_instance = this; }
    public void OnDestroy() { if (m_instance == this) m_instance = null; }
    public static bool InFreeFly() => m_instance != null && m_instance.m_freeFly;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (m_freeFly || Player.m_localPlayer == null) return;
        transform.position = Player.m_localPlayer.transform.position + m_offset;
    }
}

/// <summary>Spawn tables of one zone.</summary>
public partial class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public int m_maxSpawned = 1;
    }

    private static List<SpawnSystem> m_instances = new List<SpawnSystem>();
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    /// <summary>
    /// This stub only registers and unregisters itself and never spawns anything from m_spawnLists,
    /// while the game's spawn system spawns creatures from these tables over time.
    /// </summary>
    public void Awake() { m_instances.Add(this); }
    public void OnDestroy() { m_instances.Remove(this); }
}

public partial class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

[Serializable]
public partial class EnvSetup
{
    public string m_name = "";
    public GameObject[] m_psystems = new GameObject[0];
}

[Serializable]
public partial class EnvEntry
{
    public string m_environment = "";
    public EnvSetup m_env;
    public float m_weight = 1f;
}

[Serializable]
public partial class BiomeEnvSetup
{
    public string m_name = "";
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}

/// <summary>Weather: the environment of the biome the player is in.</summary>
public partial class EnvMan : MonoBehaviour
{
    public static EnvMan s_instance;
    public static EnvMan instance => s_instance;
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();
    public EnvSetup m_currentEnv;

    public void Awake() { s_instance = this; }
    public void OnDestroy() { if (s_instance == this) s_instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        Heightmap.Biome b = p.GetCurrentBiome();
        // Takes the first environment of the first setup whose biome flags overlap the player's
        // biome, and m_weight is never read. The game chooses among a biome's environments by
        // weight and changes the weather over time.
        foreach (BiomeEnvSetup s in m_biomes)
            if ((s.m_biome & b) != 0 && s.m_environments.Count > 0) { m_currentEnv = s.m_environments[0].m_env; return; }
    }
}
