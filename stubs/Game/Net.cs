// Stand-in for the game's network and object-data classes (ZDO, ZDOMan, ZNet, ZNetScene, ZNetView, ZPackage, ZLog, Version).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>A sorted-array map, the game's store for the typed values of one ZDO.</summary>
public partial class BinarySearchDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>> where TKey : IComparable<TKey>
{
    private readonly List<TKey> m_keys = new List<TKey>();
    private readonly List<TValue> m_values = new List<TValue>();

    public int Count => m_keys.Count;

    private int Find(TKey key) => m_keys.BinarySearch(key);

    public bool TryGetValue(TKey key, out TValue value)
    {
        int i = Find(key);
        if (i >= 0) { value = m_values[i]; return true; }
        value = default(TValue);
        return false;
    }

    public bool ContainsKey(TKey key) => Find(key) >= 0;

    public TValue this[TKey key]
    {
        get { int i = Find(key); if (i < 0) throw new KeyNotFoundException(); return m_values[i]; }
        set
        {
            int i = Find(key);
            if (i >= 0) m_values[i] = value;
            else { i = ~i; m_keys.Insert(i, key); m_values.Insert(i, value); }
        }
    }

    public bool Remove(TKey key)
    {
        int i = Find(key);
        if (i < 0) return false;
        m_keys.RemoveAt(i); m_values.RemoveAt(i);
        return true;
    }

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
    {
        for (int i = 0; i < m_keys.Count; i++) yield return new KeyValuePair<TKey, TValue>(m_keys[i], m_values[i]);
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Typed values of every ZDO, keyed by id and then by name hash.</summary>
public static partial class ZDOExtraData
{
    public static Dictionary<ZDOID, BinarySearchDictionary<int, float>> s_floats = new Dictionary<ZDOID, BinarySearchDictionary<int, float>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>> s_vec3 = new Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>> s_quats = new Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, int>> s_ints = new Dictionary<ZDOID, BinarySearchDictionary<int, int>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, long>> s_longs = new Dictionary<ZDOID, BinarySearchDictionary<int, long>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, string>> s_strings = new Dictionary<ZDOID, BinarySearchDictionary<int, string>>();

    private static bool Store<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> all, ZDOID zid, int hash, T value)
    {
        if (!all.TryGetValue(zid, out var d)) { d = new BinarySearchDictionary<int, T>(); all[zid] = d; }
        if (d.TryGetValue(hash, out T cur) && EqualityComparer<T>.Default.Equals(cur, value)) return false;
        d[hash] = value;
        return true;
    }

    private static T Read<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> all, ZDOID zid, int hash, T defaultValue)
    {
        return all.TryGetValue(zid, out var d) && d.TryGetValue(hash, out T v) ? v : defaultValue;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Set(ZDOID zid, int hash, float value) => Store(s_floats, zid, hash, value);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Set(ZDOID zid, int hash, Vector3 value) => Store(s_vec3, zid, hash, value);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Update(ZDOID zid, int hash, Vector3 value) => Store(s_vec3, zid, hash, value);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Set(ZDOID zid, int hash, Quaternion value) => Store(s_quats, zid, hash, value);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Set(ZDOID zid, int hash, int value) => Store(s_ints, zid, hash, value);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Set(ZDOID zid, int hash, long value) => Store(s_longs, zid, hash, value);
    public static bool Set(ZDOID zid, int hash, string value) => Store(s_strings, zid, hash, value);

    public static float GetFloat(ZDOID zid, int hash, float defaultValue = 0f) => Read(s_floats, zid, hash, defaultValue);
    public static int GetInt(ZDOID zid, int hash, int defaultValue = 0) => Read(s_ints, zid, hash, defaultValue);
    public static long GetLong(ZDOID zid, int hash, long defaultValue = 0L) => Read(s_longs, zid, hash, defaultValue);
    public static string GetString(ZDOID zid, int hash, string defaultValue = "") => Read(s_strings, zid, hash, defaultValue);

    public static void Release(ZDOID zid)
    {
        s_floats.Remove(zid); s_vec3.Remove(zid); s_quats.Remove(zid);
        s_ints.Remove(zid); s_longs.Remove(zid); s_strings.Remove(zid);
    }
}

/// <summary>Name hashes of the ZDO values the files read.</summary>
public static partial class ZDOVars
{
    public static readonly int s_location = "location".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_seed = "seed".GetStableHashCode();
}

public partial class ZDO
{
    public enum ObjectType : sbyte { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid = ZDOID.None;
    public float m_tempSortValue;
    public bool Created;
    public ObjectType Type;
    public byte TempRemoveEarmark;
    public bool Persistent;
    public bool Distant;
    public uint DataRevision;
    public long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;

    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public int GetPrefab() => m_prefab;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPrefab(int prefab) { if (m_prefab != prefab) { m_prefab = prefab; DataRevision++; } }
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) { if (m_position != pos) { m_position = pos; DataRevision++; } }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) { if (m_rotation != rot) { m_rotation = rot; DataRevision++; } }
    public Vector2s GetSector() => ZoneSystem.GetZone(m_position);

    public int GetInt(int hash, int defaultValue = 0) => ZDOExtraData.GetInt(m_uid, hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => ZDOExtraData.GetFloat(m_uid, hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => ZDOExtraData.GetLong(m_uid, hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => ZDOExtraData.GetString(m_uid, hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);

    public void Set(int hash, int value) { if (ZDOExtraData.Set(m_uid, hash, value)) DataRevision++; }
    public void Set(int hash, float value) { if (ZDOExtraData.Set(m_uid, hash, value)) DataRevision++; }
    public void Set(int hash, long value) { if (ZDOExtraData.Set(m_uid, hash, value)) DataRevision++; }
    public void Set(int hash, string value) { if (ZDOExtraData.Set(m_uid, hash, value)) DataRevision++; }
    public void Set(int hash, Vector3 value) { if (ZDOExtraData.Set(m_uid, hash, value)) DataRevision++; }
    public void Set(int hash, Quaternion value) { if (ZDOExtraData.Set(m_uid, hash, value)) DataRevision++; }
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    public override string ToString() => m_uid.ToString();
}

/// <summary>Owns every ZDO of the session by id.</summary>
public partial class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private uint m_nextUid = 1;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID) { instance = this; s_sessionID = sessionID; }

    public static long GetSessionID() => s_sessionID;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(s_sessionID, m_nextUid++), m_owner = s_sessionID };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out var z) ? z : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner()) return;
        m_objectsByID.Remove(zdo.m_uid);
        ZDOExtraData.Release(zdo.m_uid);
    }

    /// <summary>Splits the ZDOs around a point into near (within the active area) and distant ones.</summary>
    public void FindSectorObjects(Vector2s sector, int area, int distantArea, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        foreach (ZDO z in m_objectsByID.Values)
        {
            Vector2s s = z.GetSector();
            int d = Math.Max(Math.Abs(s.x - sector.x), Math.Abs(s.y - sector.y));
            if (d <= area) sectorObjects.Add(z);
            else if (distantSectorObjects != null && d <= distantArea && z.Distant) distantSectorObjects.Add(z);
        }
    }
}

/// <summary>The game's binary package: little-endian values, length-prefixed strings.</summary>
public partial class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }

    /// <summary>Writes the package's bytes GZip-compressed, prefixed with the compressed length.</summary>
    public void WriteCompressed(ZPackage pkg)
    {
        var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, System.IO.Compression.CompressionLevel.Fastest, true)) { byte[] raw = pkg.GetArray(); gz.Write(raw, 0, raw.Length); }
        Write(ms.ToArray());
    }

    public ZPackage ReadCompressedPackage()
    {
        byte[] data = ReadByteArray();
        using (var gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
        using (var outMs = new MemoryStream()) { gz.CopyTo(outMs); return new ZPackage(outMs.ToArray()); }
    }
}

public static partial class ZLog
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Log(object o) => Debug.Log(o);
    public static void LogWarning(object o) => Debug.LogWarning(o);
    public static void LogError(object o) => Debug.LogError(o);
}

public static partial class StringExtensionMethods
{
    /// <summary>A hash of the characters that stays the same across runs and platforms.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

/// <summary>The game's version numbers; it lives in the global namespace so it wins over System.Version.</summary>
public static partial class Version
{
    public enum World { Current = 42 }

    public static int m_major = 0, m_minor = 220, m_patch = 3;

    /// <summary>
    /// This stub ignores the hash flag and always returns major.minor.patch. The game's version
    /// adds its build hash when the flag is true.
    /// </summary>
    public static string GetVersionString(bool includeMercurialHash = false) => m_major + "." + m_minor + "." + m_patch;
}

public partial class World
{
    public string m_name = "world";
    public int m_seed;
    public string m_seedName = "";
    public Version.World m_worldVersion = Version.World.Current;

    public World() { }
    public World(string name, string seedName) { m_name = name; m_seedName = seedName; m_seed = seedName.GetStableHashCode(); }
}

/// <summary>The session: server or client, the reference position, saving.</summary>
public partial class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed }

    public struct SimulationDistance
    {
        public int TotalSimulationDistance;
        public int NearSimulationDistance;
        public bool IsClassic;
    }

    public static ZNet instance;
    public static World World;
    public static ConnectionStatus m_connectionStatus = ConnectionStatus.None;
    public bool m_isServer = true;
    public bool m_isDedicated;
    public bool m_publicReferencePosition;
    public Vector3 m_referencePosition;
    public int m_activeArea = 2;
    public int m_distantArea = 4;
    public float m_saveTimer;
    public int m_saveCount;
    public ZDOMan m_zdoMan;

    public void Awake()
    {
        instance = this;
        m_zdoMan = new ZDOMan(UnityEngine.Random.Range(1, int.MaxValue));
        if (World == null) World = new World("world", "seed");
        if (WorldGenerator.instance == null) WorldGenerator.Initialize(World);
        m_connectionStatus = ConnectionStatus.Connected;
    }

    // leaving the world: its session and its world generator end
    public void OnDestroy() { if (instance == this) { instance = null; m_connectionStatus = ConnectionStatus.None; WorldGenerator.Deitialize(); } }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public bool IsReferencePositionPublic() => m_publicReferencePosition;
    public static ConnectionStatus GetConnectionStatus() => instance != null && instance.m_isServer ? ConnectionStatus.Connected : m_connectionStatus;

    public Vector3 GetReferencePosition()
    {
        // while teleporting, the reference point is the destination the teleport set
        if (Player.m_localPlayer != null && !Player.m_localPlayer.IsTeleporting()) m_referencePosition = Player.m_localPlayer.transform.position;
        return m_referencePosition;
    }

    public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;

    public SimulationDistance GetSyncedSimulationDistance()
        => new SimulationDistance { TotalSimulationDistance = m_activeArea, NearSimulationDistance = m_activeArea, IsClassic = true };

    public void Update()
    {
        if (!m_isServer) return;
        m_saveTimer += Time.deltaTime;
        if (m_saveTimer > 1200f) { m_saveTimer = 0f; Save(false); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(bool sync)
    {
        if (!m_isServer) return;
        if (ZoneSystem.instance != null) ZoneSystem.instance.PrepareSave();
        SaveWorld(sync);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveWorld(bool sync)
    {
        // Saving in this stub only counts and logs. The game's SaveWorld writes the world data to
        // disk.
        m_saveCount++;
        ZLog.Log("World saved (" + m_saveCount + ")");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        ZLog.Log("ZNet Shutdown");
        Save(true);
        m_connectionStatus = ConnectionStatus.None;
    }
}

/// <summary>Keeps one instance for each ZDO near the reference point and removes those that left.</summary>
public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    public List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    public List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();
    public float m_createDestroyTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject p in m_prefabs) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
        foreach (GameObject p in m_nonNetViewPrefabs) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public void AddPrefab(GameObject prefab)
    {
        m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var go) ? go : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public int NrOfInstances() => m_instances.Count;
    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var v) ? v : null;

    public void Update()
    {
        m_createDestroyTimer += Time.deltaTime;
        if (m_createDestroyTimer >= 1f / 30f) { m_createDestroyTimer = 0f; CreateDestroyObjects(); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateDestroyObjects()
    {
        if (ZNet.instance == null || ZDOMan.instance == null) return;
        Vector2s zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        ZDOMan.instance.FindSectorObjects(zone, ZNet.instance.m_activeArea, ZNet.instance.m_distantArea, m_tempCurrentObjects, m_tempCurrentDistantObjects);
        CreateObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
        // the objects CreateObjects made with new ZDOs (a location's dungeon generator) are in the area too: they stay
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        ZDOMan.instance.FindSectorObjects(zone, ZNet.instance.m_activeArea, ZNet.instance.m_distantArea, m_tempCurrentObjects, m_tempCurrentDistantObjects);
        RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        int frame = Time.frameCount;
        foreach (ZDO z in currentDistantObjects) { if (!z.Created) CreateObject(z); }
        foreach (ZDO z in currentNearObjects)
        {
            if (z.Created) continue;
            if (ZoneSystem.instance != null && !ZoneSystem.instance.IsZoneReadyForType(z.GetSector(), z.Type)) continue;
            CreateObject(z);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_useInitZDO = true;
        ZNetView.m_initZDO = zdo;
        GameObject go;
        try { go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.m_useInitZDO = false; ZNetView.m_initZDO = null; }
        zdo.Created = true;
        ZNetView nv = go.GetComponent<ZNetView>();
        if (nv != null && nv.GetZDO() == null) nv.SetZDO(zdo);
        if (nv != null) m_instances[zdo] = nv;
        return go;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        byte mark = (byte)(Time.frameCount & 0xff);
        foreach (ZDO z in currentNearObjects) z.TempRemoveEarmark = mark;
        foreach (ZDO z in currentDistantObjects) z.TempRemoveEarmark = mark;
        var remove = new List<ZNetView>();
        foreach (var kv in m_instances)
        {
            ZDO z = kv.Value != null ? kv.Value.GetZDO() : null;
            if (z == null || z.TempRemoveEarmark != mark) remove.Add(kv.Value);
        }
        foreach (ZNetView v in remove)
        {
            if (v == null) continue;
            ZDO z = v.GetZDO();
            if (z == null) continue;
            v.ResetZDO();
            UnityEngine.Object.Destroy(v.gameObject);
            if (!z.Persistent && z.IsOwner()) ZDOMan.instance.DestroyZDO(z);
            m_instances.Remove(z);
        }
    }

    public void Destroy(GameObject go)
    {
        ZNetView nv = go.GetComponent<ZNetView>();
        if (nv != null && nv.GetZDO() != null)
        {
            ZDO z = nv.GetZDO();
            m_instances.Remove(z);
            nv.ResetZDO();
            if (z.IsOwner()) ZDOMan.instance?.DestroyZDO(z);
        }
        UnityEngine.Object.Destroy(go);
    }
}

/// <summary>Links a GameObject to its ZDO.</summary>
public partial class ZNetView : MonoBehaviour
{
    public static bool m_useInitZDO;
    public static ZDO m_initZDO;
    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public ZDO m_zdo;

    public void Awake()
    {
        if (m_useInitZDO) { m_zdo = m_initZDO; m_initZDO = null; m_useInitZDO = false; }
        else if (ZDOMan.instance != null && ZNetScene.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
            m_zdo.Created = true;
            ZNetScene.instance.m_instances[m_zdo] = this;
        }
    }

    public string GetPrefabName()
    {
        string n = gameObject.name;
        int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
        return i >= 0 ? n.Substring(0, i) : n;
    }

    public void SetZDO(ZDO zdo) => m_zdo = zdo;
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ResetZDO() { if (m_zdo != null) m_zdo.Created = false; m_zdo = null; }
}

public static partial class Utils
{
    public static int RoundToInt(float v) => (int)Math.Round(v, MidpointRounding.ToEven);
}
