// Stand-in for the game's terrain edits, projectiles, chests and mist volumes that the Lean fixes patch.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZDO
{
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => ZDOExtraData.GetByteArray(m_uid, name.GetStableHashCode(), defaultValue);
    public void Set(string name, byte[] value) { if (ZDOExtraData.Set(m_uid, name.GetStableHashCode(), value)) DataRevision++; }
}

public static partial class ZDOExtraData
{
    public static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_byteArrays = new Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>();

    public static bool Set(ZDOID zid, int hash, byte[] value)
    {
        if (!s_byteArrays.TryGetValue(zid, out var d)) { d = new BinarySearchDictionary<int, byte[]>(); s_byteArrays[zid] = d; }
        d[hash] = value;
        return true;
    }

    public static byte[] GetByteArray(ZDOID zid, int hash, byte[] defaultValue = null)
        => s_byteArrays.TryGetValue(zid, out var d) && d.TryGetValue(hash, out byte[] v) ? v : defaultValue;
}

public partial class ZDOMan
{
    /// <summary>The ZDOs of one zone.</summary>
    public void FindObjects(Vector2s sector, List<ZDO> objects)
    {
        foreach (ZDO z in m_objectsByID.Values)
            if (z.GetSector() == sector) objects.Add(z);
    }
}

/// <summary>A tile's terrain edits (dig, raise, level), kept as a height change per sample in its ZDO.</summary>
public partial class TerrainComp : MonoBehaviour
{
    public static List<TerrainComp> s_instances = new List<TerrainComp>();
    public ZNetView m_nview;
    public Heightmap m_hmap;
    public int m_width;
    public float[] m_levelDelta;
    public bool[] m_modifiedHeight;
    public uint m_lastDataRevision = uint.MaxValue;
    public int m_operations;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_hmap = Heightmap.FindHeightmap(transform.position);
        if (m_hmap == null) return;
        s_instances.Add(this);
        m_width = m_hmap.m_width;
        int n = (m_width + 1) * (m_width + 1);
        m_levelDelta = new float[n];
        m_modifiedHeight = new bool[n];
        PollData();
    }

    public void Update() => PollData();

    // Loads again whenever the ZDO's data changed (another client's edit, or the first load).
    public void PollData()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null || m_hmap == null || zdo.DataRevision == m_lastDataRevision) return;
        m_lastDataRevision = zdo.DataRevision;
        if (Load()) m_hmap.Regenerate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (!s_instances.Remove(this)) return;
        if (m_hmap != null) m_hmap.Regenerate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Load()
    {
        byte[] data = m_nview.GetZDO().GetByteArray("TCData");
        if (data == null) return false;
        var pkg = new ZPackage(data);
        m_operations = pkg.ReadInt();
        int n = pkg.ReadInt();
        if (n != m_levelDelta.Length) return false;
        for (int i = 0; i < n; i++)
        {
            m_modifiedHeight[i] = pkg.ReadBool();
            m_levelDelta[i] = m_modifiedHeight[i] ? pkg.ReadSingle() : 0f;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        var pkg = new ZPackage();
        pkg.Write(m_operations);
        pkg.Write(m_levelDelta.Length);
        for (int i = 0; i < m_levelDelta.Length; i++)
        {
            pkg.Write(m_modifiedHeight[i]);
            if (m_modifiedHeight[i]) pkg.Write(m_levelDelta[i]);
        }
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("TCData", pkg.GetArray());
        // our own save is not loaded back
        m_lastDataRevision = zdo.DataRevision;
    }

    /// <summary>Raises (delta &gt; 0) or digs every sample within radius of pos, then saves and rebuilds the tile.</summary>
    public void DoOperation(Vector3 pos, float radius, float delta)
    {
        Vector3 origin = m_hmap.transform.position;
        float half = m_width * m_hmap.m_scale * 0.5f;
        for (int y = 0; y <= m_width; y++)
            for (int x = 0; x <= m_width; x++)
            {
                float dx = origin.x - half + x * m_hmap.m_scale - pos.x, dz = origin.z - half + y * m_hmap.m_scale - pos.z;
                if (dx * dx + dz * dz > radius * radius) continue;
                int i = y * (m_width + 1) + x;
                m_levelDelta[i] += delta;
                m_modifiedHeight[i] = true;
            }
        m_operations++;
        Save();
        m_hmap.Regenerate();
    }

    /// <summary>The created terrain-edit object of the tile at pos, or null.</summary>
    public static TerrainComp FindTerrainCompiler(Vector3 pos)
    {
        Heightmap hm = Heightmap.FindHeightmap(pos);
        if (hm == null) return null;
        foreach (TerrainComp tc in s_instances) if (tc.m_hmap == hm) return tc;
        return null;
    }
}

/// <summary>The older single terrain modifiers (a flattened or painted spot).</summary>
public partial class TerrainModifier : MonoBehaviour { }

public partial class Heightmap
{
    public GameObject m_terrainCompilerPrefab;

    /// <summary>Adds the tile's terrain edits to its heights; part of every build.</summary>
    public void ApplyTerrainEdits()
    {
        TerrainComp tc = null;
        foreach (TerrainComp c in TerrainComp.s_instances) if (c.m_hmap == this) { tc = c; break; }
        if (tc == null || m_heights == null || tc.m_levelDelta.Length != m_heights.Length) return;
        for (int i = 0; i < m_heights.Length; i++)
            if (tc.m_modifiedHeight[i]) m_heights[i] += tc.m_levelDelta[i];
    }

    /// <summary>The tile's terrain-edit object; a new one (new ZDO) is made when the tile has none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerrainComp GetAndCreateTerrainCompiler()
    {
        TerrainComp tc = TerrainComp.FindTerrainCompiler(transform.position);
        if (tc != null) return tc;
        GameObject go = UnityEngine.Object.Instantiate(m_terrainCompilerPrefab, transform.position, Quaternion.identity);
        return go.GetComponent<TerrainComp>();
    }
}

/// <summary>An arrow or bolt in flight.</summary>
public partial class Projectile : MonoBehaviour
{
    public Vector3 m_vel;
    public float m_gravity;
    public float m_ttl = 4f;
    public bool m_didHit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (m_didHit) return;
        float dt = Time.fixedDeltaTime;
        m_vel += Vector3.down * (m_gravity * dt);
        transform.position += m_vel * dt;
        transform.rotation = Quaternion.LookRotation(m_vel);
        m_ttl -= dt;
        if (m_ttl <= 0f) UnityEngine.Object.Destroy(gameObject);
    }
}

/// <summary>A chest; other clients ask its owner to open it, stack into it or take everything out.</summary>
public partial class Container : MonoBehaviour
{
    public List<string> m_items = new List<string>();
    public bool m_inUse;
    public long m_user;
    /// <summary>The answer sent back to the asking player.</summary>
    public string m_lastResponse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestOpen(long uid, long playerID)
    {
        ZLog.Log("Player " + uid + " wants to open " + gameObject.name);
        bool ok = !m_inUse || m_user == playerID;
        if (ok) { m_inUse = true; m_user = playerID; }
        m_lastResponse = ok ? "open granted" : "open denied";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestStack(long uid, long playerID)
    {
        ZLog.Log("Player " + uid + " wants to stack into " + gameObject.name);
        bool ok = !m_inUse || m_user == playerID;
        m_lastResponse = ok ? "stack granted" : "stack denied";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestTakeAll(long uid, long playerID)
    {
        ZLog.Log("Player " + uid + " wants to take all from " + gameObject.name);
        bool ok = !m_inUse || m_user == playerID;
        m_lastResponse = ok ? "took " + m_items.Count : "take all denied";
        if (ok) m_items.Clear();
    }
}

/// <summary>A mist volume: a vertical cylinder mist emitters test their particles against.</summary>
public partial class Mister : MonoBehaviour
{
    public static List<Mister> m_instances = new List<Mister>();
    public float m_radius = 20f;
    public float m_height = 10f;

    public void Awake() => m_instances.Add(this);
    public void OnDestroy() => m_instances.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InsideMister(Vector3 p, float radius)
    {
        foreach (Mister m in m_instances)
        {
            Vector3 c = m.transform.position;
            float dy = p.y - c.y;
            if (dy < -radius || dy > m.m_height + radius) continue;
            float dx = p.x - c.x, dz = p.z - c.z, r = m.m_radius + radius;
            if (dx * dx + dz * dz <= r * r) return true;
        }
        return false;
    }
}
