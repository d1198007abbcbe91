// Stand-in for the game's zone system: loads the zones around the reference point and spawns their contents.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SoftReferenceableAssets;
using UnityEngine;

public partial class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode { Full, Client, Ghost }

    [Serializable]
    public class ZoneVegetation
    {
        public string m_name = "veg";
        public GameObject m_prefab;
        public bool m_enable = true;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public int m_max = 1;
    }

    [Serializable]
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public int m_quantity = 1;
        public int Hash => m_prefabName.GetStableHashCode();
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public class ZoneData
    {
        public GameObject m_root;
        public float m_ttl;
    }

    public static ZoneSystem m_instance;
    public static ZoneSystem instance => m_instance;
    public const float c_ZoneSize = 64f;
    public int m_activeArea = 2;
    public int m_activeDistantArea = 1;
    public GameObject m_zonePrefab;
    public GameObject m_zoneCtrlPrefab;
    public GameObject m_locationProxyPrefab;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<int, ZoneLocation> m_locationsByHash = new Dictionary<int, ZoneLocation>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    public HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    public HashSet<Vector2s> m_tempGeneratedZonesSaveClone;
    public List<LocationInstance> m_tempLocationsSaveClone;
    public Dictionary<Vector2s, ZoneData> m_zones = new Dictionary<Vector2s, ZoneData>();
    public Dictionary<Vector2s, List<ZDO>> m_loadingObjectsInZones = new Dictionary<Vector2s, List<ZDO>>();
    public HashSet<int> m_delayedLocations = new HashSet<int>();
    public bool m_locationsGenerated;
    public float m_updateTimer;

    public bool LocationsGenerated => m_locationsGenerated;

    public void Awake()
    {
        m_instance = this;
        foreach (ZoneLocation l in m_locations) m_locationsByHash[l.Hash] = l;
    }

    public void Start()
    {
        if ((ZNet.instance == null || ZNet.instance.IsServer()) && !m_locationsGenerated) GenerateLocations();
    }

    public void OnDestroy() { if (m_instance == this) m_instance = null; }

    public static Vector2s GetZone(Vector3 point)
    {
        int x = Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize);
        int y = Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize);
        return new Vector2s(x, y);
    }

    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);

    public void AddLocation(ZoneLocation location) { m_locations.Add(location); m_locationsByHash[location.Hash] = location; }

    public ZoneLocation GetLocation(int hash) => m_locationsByHash.TryGetValue(hash, out var l) ? l : null;

    /// <summary>Places one instance of each enabled location in a zone of its biome, from the world seed.</summary>
    public void GenerateLocations()
    {
        var rnd = new System.Random(ZNet.World != null ? ZNet.World.m_seed : 0);
        foreach (ZoneLocation l in m_locations)
        {
            if (!l.m_enable) continue;
            for (int q = 0; q < l.m_quantity; q++)
            {
                for (int tries = 0; tries < 100; tries++)
                {
                    // Candidate zones here are drawn only from -10 to 10 on each axis, and the
                    // location is put at the zone's centre. The game's zone system spreads
                    // locations over the whole world and places each one at a point it picks and
                    // tests inside the zone.
                    var zone = new Vector2s(rnd.Next(-10, 11), rnd.Next(-10, 11));
                    if (m_locationInstances.ContainsKey(zone)) continue;
                    Vector3 pos = GetZonePos(zone);
                    if (WorldGenerator.instance != null && (WorldGenerator.instance.GetBiome(pos) & l.m_biome) == 0) continue;
                    m_locationInstances[zone] = new LocationInstance { m_location = l, m_position = pos };
                    break;
                }
            }
        }
        m_locationsGenerated = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected || ZNet.instance == null) return;
        m_updateTimer += Time.deltaTime;
        if (m_updateTimer < 0.1f) return;
        m_updateTimer = 0f;
        if (ZNet.instance.IsServer() && !m_locationsGenerated) return;
        Vector3 refPoint = ZNet.instance.GetReferencePosition();
        CreateLocalZones(refPoint);
        UpdateTTL(0.1f, refPoint);
    }

    /// <summary>Loads at most one missing zone of the active area, nearest first; true when one was loaded.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CreateLocalZones(Vector3 refPoint)
    {
        Vector2s zone = GetZone(refPoint);
        if (PokeLocalZone(zone)) return true;
        for (int r = 1; r <= m_activeArea + m_activeDistantArea; r++)
            for (int y = zone.y - r; y <= zone.y + r; y++)
                for (int x = zone.x - r; x <= zone.x + r; x++)
                {
                    if (Math.Max(Math.Abs(x - zone.x), Math.Abs(y - zone.y)) != r) continue;
                    if (PokeLocalZone(new Vector2s(x, y))) return true;
                }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PokeLocalZone(Vector2s zoneID)
    {
        if (m_zones.TryGetValue(zoneID, out ZoneData z)) { z.m_ttl = 0f; return false; }
        SpawnMode mode = ZNet.instance == null || ZNet.instance.IsServer() ? SpawnMode.Full : SpawnMode.Client;
        if (!SpawnZone(zoneID, mode, out GameObject root)) return false;
        m_zones[zoneID] = new ZoneData { m_root = root };
        return true;
    }

    private void UpdateTTL(float dt, Vector3 refPoint)
    {
        Vector2s zone = GetZone(refPoint);
        var gone = new List<Vector2s>();
        foreach (var kv in m_zones)
        {
            if (ZonesWithinRadius(zone, kv.Key, m_activeArea + m_activeDistantArea, false)) { kv.Value.m_ttl = 0f; continue; }
            kv.Value.m_ttl += dt;
            if (kv.Value.m_ttl > 4f) gone.Add(kv.Key);
        }
        foreach (Vector2s id in gone) { UnityEngine.Object.Destroy(m_zones[id].m_root); m_zones.Remove(id); }
    }

    /// <summary>Builds a zone's ground; on a server the first time also its locations and vegetation.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnZone(Vector2s zoneID, SpawnMode mode, out GameObject root)
    {
        Vector3 pos = GetZonePos(zoneID);
        root = m_zonePrefab != null ? UnityEngine.Object.Instantiate(m_zonePrefab, pos, Quaternion.identity) : new GameObject("Zone " + zoneID);
        root.transform.position = pos;
        if (m_zonePrefab == null) root.AddComponent<Heightmap>().m_width = (int)c_ZoneSize;
        if ((mode == SpawnMode.Full || mode == SpawnMode.Ghost) && !m_generatedZones.Contains(zoneID))
        {
            Heightmap.ForceGenerateAll();
            PlaceLocations(zoneID, mode);
            PlaceVegetation(zoneID, mode);
            m_generatedZones.Add(zoneID);
        }
        // This stub always reports success, so PokeLocalZone always records the zone as loaded on
        // its first visit. The game's SpawnZone returns false with no root until the terrain for
        // that zone is ready, so callers there retry on later updates.
        return true;
    }

    private void PlaceLocations(Vector2s zoneID, SpawnMode mode)
    {
        if (!m_locationInstances.TryGetValue(zoneID, out LocationInstance li) || li.m_placed) return;
        Vector3 p = li.m_position;
        p.y = GetGroundHeight(p);
        int seed = (ZNet.World != null ? ZNet.World.m_seed : 0) + zoneID.x * 4271 + zoneID.y * 9187;
        if (m_locationProxyPrefab != null)
        {
            GameObject go = UnityEngine.Object.Instantiate(m_locationProxyPrefab, p, Quaternion.identity);
            LocationProxy proxy = go.GetComponent<LocationProxy>();
            if (proxy != null && proxy.m_nview != null && proxy.m_nview.GetZDO() != null) { proxy.SetLocation(li.m_location.Hash, seed); proxy.SpawnLocation(); }
        }
        else SpawnLocation(li.m_location, seed, p, Quaternion.identity, mode, null);
        li.m_placed = true;
        m_locationInstances[zoneID] = li;
    }

    private void PlaceVegetation(Vector2s zoneID, SpawnMode mode)
    {
        if (ZDOMan.instance == null) return;
        var rnd = new System.Random((ZNet.World != null ? ZNet.World.m_seed : 0) ^ zoneID.GetHashCode());
        Vector3 center = GetZonePos(zoneID);
        foreach (ZoneVegetation v in m_vegetation)
        {
            if (!v.m_enable || v.m_prefab == null) continue;
            for (int i = 0; i < v.m_max; i++)
            {
                Vector3 p = center + new Vector3((float)(rnd.NextDouble() - 0.5) * c_ZoneSize, 0f, (float)(rnd.NextDouble() - 0.5) * c_ZoneSize);
                if (WorldGenerator.instance != null && (WorldGenerator.instance.GetBiome(p) & v.m_biome) == 0) continue;
                p.y = GetGroundHeight(p);
                ZDO zdo = ZDOMan.instance.CreateNewZDO(p, v.m_prefab.name.GetStableHashCode());
                ZNetView nv = v.m_prefab.GetComponent<ZNetView>();
                if (nv != null) { zdo.Persistent = nv.m_persistent; zdo.Type = nv.m_type; zdo.Distant = nv.m_distant; }
            }
        }
    }

    /// <summary>Spawns the location a proxy stands for, as seen by a client.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject SpawnProxyLocation(int hash, int seed, Vector3 position, Quaternion rotation)
    {
        ZoneLocation location = GetLocation(hash);
        if (location == null) { ZLog.LogWarning("Missing location:" + hash); return null; }
        return SpawnLocation(location, seed, position, rotation, SpawnMode.Client, null);
    }

    /// <summary>Delays a proxy's spawn while its location's prefab is still loading (the load is started here).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ShouldDelayProxyLocationSpawning(int hash)
    {
        ZoneLocation l = GetLocation(hash);
        if (l == null || !l.m_prefab.IsValid || l.m_prefab.IsLoaded) { m_delayedLocations.Remove(hash); return false; }
        if (m_delayedLocations.Add(hash))
        {
            l.m_prefab.HoldReference();
            l.m_prefab.LoadAsync((id, res) => { m_delayedLocations.Remove(hash); });
        }
        return true;
    }

    /// <summary>Instantiates a location's prefab, activates it and snaps it to the ground.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode, List<GameObject> spawnedGhostObjects)
    {
        location.m_prefab.Load();
        GameObject go = SoftReferenceableAssets.Utils.Instantiate(location.m_prefab, pos, rot);
        go.SetActive(true);
        Location loc = go.GetComponent<Location>();
        if (loc != null && loc.m_generator != null) loc.m_generator.Generate(seed, mode);
        SnapToGround.SnappAll();
        if (mode == SpawnMode.Ghost && spawnedGhostObjects != null) spawnedGhostObjects.Add(go);
        location.m_prefab.Release();
        return go;
    }

    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));
    public bool IsZoneLoaded(Vector2s zoneID) => m_zones.ContainsKey(zoneID);

    public bool IsActiveAreaLoaded()
    {
        if (ZNet.instance == null) return false;
        Vector2s zone = GetZone(ZNet.instance.GetReferencePosition());
        for (int y = zone.y - m_activeArea; y <= zone.y + m_activeArea; y++)
            for (int x = zone.x - m_activeArea; x <= zone.x + m_activeArea; x++)
                if (!m_zones.ContainsKey(new Vector2s(x, y))) return false;
        return true;
    }

    /// <summary>A zone is ready for an object once it is loaded; while objects of the zone still load, only terrain objects are.</summary>
    public bool IsZoneReadyForType(Vector2s zoneID, ZDO.ObjectType type)
    {
        if (!IsZoneLoaded(zoneID)) return false;
        if (type == ZDO.ObjectType.Terrain) return true;
        return !m_loadingObjectsInZones.TryGetValue(zoneID, out var l) || l.Count == 0;
    }

    public void SetLoadingInZone(ZDO zdo)
    {
        Vector2s z = zdo.GetSector();
        if (!m_loadingObjectsInZones.TryGetValue(z, out var l)) m_loadingObjectsInZones[z] = l = new List<ZDO>();
        if (!l.Contains(zdo)) l.Add(zdo);
    }

    public void UnsetLoadingInZone(ZDO zdo)
    {
        if (m_loadingObjectsInZones.TryGetValue(zdo.GetSector(), out var l)) l.Remove(zdo);
    }

    /// <summary>Whether zone b lies within radius zones of a; squareArea measures square rings, else circles.</summary>
    public bool ZonesWithinRadius(Vector2s a, Vector2s b, int radius, bool squareArea)
    {
        int dx = a.x - b.x, dy = a.y - b.y;
        if (squareArea) return Math.Abs(dx) <= radius && Math.Abs(dy) <= radius;
        return dx * dx + dy * dy <= radius * radius;
    }

    /// <summary>Copies what the save writes, so the save can run on another thread.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrepareSave()
    {
        m_tempGeneratedZonesSaveClone = new HashSet<Vector2s>(m_generatedZones);
        m_tempLocationsSaveClone = new List<LocationInstance>(m_locationInstances.Values);
    }

    public float GetGroundHeight(Vector3 p)
    {
        Heightmap hm = Heightmap.FindHeightmap(p);
        if (hm != null && hm.GetWorldHeight(p, out float h)) return h;
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;
    }

    public bool GetSolidHeight(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return Heightmap.FindHeightmap(p) != null;
    }

    public bool FindFloor(Vector3 p, out float height)
    {
        Heightmap hm = Heightmap.FindHeightmap(p);
        height = hm != null && hm.GetWorldHeight(p, out float h) ? h : 0f;
        return hm != null;
    }

    public void GetGroundData(ref Vector3 p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea biomeArea, out Heightmap hmap)
    {
        hmap = Heightmap.FindHeightmap(p);
        p.y = GetGroundHeight(p);
        // The stub always gives an upward normal and a Median biome area. The game casts a ray
        // down onto the terrain and takes the height, normal, heightmap, biome and biome area from
        // what it hits. It gives an upward normal only when that ray misses.
        normal = Vector3.up;
        biome = hmap != null ? hmap.GetBiome(p) : WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(p) : Heightmap.Biome.None;
        biomeArea = Heightmap.BiomeArea.Median;
    }
}
