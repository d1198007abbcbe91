// Stand-in for the game's session, HUD, map, inventory screen and audio classes (Game, Hud, Minimap, InventoryGui, MusicMan, ZSFX).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.Audio;

public static partial class FileHelpers
{
    public enum LocalStorageSupportType { Unknown = 0, Unsupported = 1, Supported = 2 }

    public static LocalStorageSupportType LocalStorageSupport = LocalStorageSupportType.Supported;
}

/// <summary>The play session: spawns the local player, saves on a timer and shuts down.</summary>
public partial class Game : MonoBehaviour
{
    public static Game instance;
    public static bool m_paused;
    public GameObject m_playerPrefab;
    public Vector3 m_spawnPoint;
    public bool m_firstSpawn = true;
    public bool m_shuttingDown;
    public float m_saveTimer;
    public float m_saveInterval = 1200f;
    public float m_collectTimer;
    public float m_collectResourcesInterval = 600f;
    public int m_collectCount;
    public bool m_sleeping;
    public float m_sleepTimer;
    public string m_profilePath;
    public int m_profileSaves;

    public void Awake()
    {
        instance = this;
        m_profilePath = Path.Combine(Application.persistentDataPath, "characters", "player.fch");
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsPaused() => m_paused;
    public bool IsShuttingDown() => m_shuttingDown;

    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject go = m_playerPrefab != null ? UnityEngine.Object.Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity) : new GameObject("Player");
        go.transform.position = spawnPoint;
        Player p = go.GetComponent<Player>() ?? go.AddComponent<Player>();
        p.SetLocalPlayer();
        // the map data the profile holds for this world goes into the map
        if (Minimap.instance != null && ProfileWorlds().TryGetValue(WorldName(), out var world) && world.map.Length > 0)
            Minimap.instance.LoadMapData(world.map);
        p.OnSpawned();
        return p;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_shuttingDown) return;
        // the first spawn waits until the zone at the spawn point is loaded
        if (m_firstSpawn && Player.m_localPlayer == null && ZNet.instance != null && ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(m_spawnPoint))
        {
            m_firstSpawn = false;
            m_spawnPoint.y = ZoneSystem.instance.GetGroundHeight(m_spawnPoint);
            SpawnPlayer(m_spawnPoint);
        }
        UpdateSaving(Time.deltaTime);
        CollectResourcesCheckPeriodic();
        if (m_sleeping) { m_sleepTimer += Time.deltaTime; if (m_sleepTimer > 5f) SleepStop(); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSaving(float dt)
    {
        m_saveTimer += dt;
        if (m_saveTimer < m_saveInterval) return;
        m_saveTimer = 0f;
        SavePlayerProfile(false, false);
        if (ZNet.instance != null) ZNet.instance.Save(false);
    }

    static string WorldName() => ZNet.World != null ? ZNet.World.m_name : "";

    // the profile file: the count of worlds, then for each its name, the player's position, the logout flag and the map
    Dictionary<string, (Vector3 position, bool logout, byte[] map)> ProfileWorlds()
    {
        var worlds = new Dictionary<string, (Vector3 position, bool logout, byte[] map)>();
        if (!File.Exists(m_profilePath)) return worlds;
        var profile = new ZPackage(File.ReadAllBytes(m_profilePath));
        for (int n = profile.ReadInt(); n > 0; n--) worlds[profile.ReadString()] = (profile.ReadVector3(), profile.ReadBool(), profile.ReadByteArray());
        return worlds;
    }

    /// <summary>Writes the local player's position and map in this world to the profile file, which keeps the other worlds'.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePlayerProfile(bool setLogoutPoint, bool isFromRpc)
    {
        Player p = Player.m_localPlayer;
        byte[] map = Minimap.instance != null ? Minimap.instance.GetMapData() : new byte[0];
        var worlds = ProfileWorlds();
        worlds[WorldName()] = (p != null ? p.transform.position : Vector3.zero, setLogoutPoint, map);
        var pkg = new ZPackage();
        pkg.Write(worlds.Count);
        foreach (var w in worlds) { pkg.Write(w.Key); pkg.Write(w.Value.position); pkg.Write(w.Value.logout); pkg.Write(w.Value.map); }
        Directory.CreateDirectory(Path.GetDirectoryName(m_profilePath));
        File.WriteAllBytes(m_profilePath, pkg.GetArray());
        m_profileSaves++;
        ZLog.Log("Player profile saved (" + map.Length + " map bytes)");
    }

    /// <summary>Everyone wakes up; waking saves the profile.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SleepStop()
    {
        m_sleeping = false;
        foreach (Player p in Player.s_players) p.m_sleeping = false;
        SavePlayerProfile(false, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Logout()
    {
        Shutdown();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        if (m_shuttingDown) return;
        m_shuttingDown = true;
        SavePlayerProfile(true, false);
        if (ZNet.instance != null) ZNet.instance.Shutdown();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CollectResourcesCheckPeriodic()
    {
        m_collectTimer += Time.deltaTime;
        if (m_collectTimer < m_collectResourcesInterval) return;
        m_collectTimer = 0f;
        CollectResources(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CollectResources(bool displayMessage)
    {
        m_collectCount++;
        Resources.UnloadUnusedAssets();
        GC.Collect();
        if (displayMessage) ZLog.Log("Unloaded unused resources");
    }
}

/// <summary>The HUD; its loading screen stays up while the player is missing, dead or teleporting.</summary>
public partial class Hud : MonoBehaviour
{
    public static Hud m_instance;
    public static Hud instance => m_instance;
    public CanvasGroup m_loadingScreen;
    public float m_fadeSpeed = 2f;

    // the HUD comes with its loading screen, up (the session starts behind it)
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_instance = this;
        var screen = new GameObject("LoadingScreen");
        screen.transform.SetParent(transform, false);
        m_loadingScreen = screen.AddComponent<CanvasGroup>();
        m_loadingScreen.alpha = 1f;
    }
    public void OnDestroy() { if (m_instance == this) m_instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        UpdateBlackScreen(Player.m_localPlayer, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBlackScreen(Player player, float dt)
    {
        if (m_loadingScreen == null) return;
        bool black = player == null || player.IsDead() || player.IsTeleporting() || player.IsSleeping();
        if (black)
        {
            m_loadingScreen.gameObject.SetActive(true);
            m_loadingScreen.alpha = Mathf.MoveTowards(m_loadingScreen.alpha, 1f, dt * m_fadeSpeed);
        }
        else
        {
            m_loadingScreen.alpha = Mathf.MoveTowards(m_loadingScreen.alpha, 0f, dt * m_fadeSpeed);
            if (m_loadingScreen.alpha <= 0f) m_loadingScreen.gameObject.SetActive(false);
        }
    }
}

/// <summary>The map: explored fog, pins, and the world map textures (cached on disk).</summary>
public partial class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save = true;
        public bool m_checked;
        public long m_ownerID;
        public string m_author = "";
    }

    public static Minimap m_instance;
    public static Minimap instance => m_instance;
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public float m_exploreRadius = 100f;
    public MapMode m_mode = MapMode.Small;
    public GameObject m_largeRoot;
    public GameObject m_smallRoot;
    public BitArray m_explored;
    public BitArray m_exploredOthers;
    public List<PinData> m_pins = new List<PinData>();
    public bool m_hasGenerated;
    public Texture2D m_fogTexture;
    public byte[] m_mapData;
    public byte[] m_biomeData;
    public float[] m_heightData;
    public string m_saveDirectory = "";
    public string m_cachedMinimapMaskTexturePath = "";
    public string m_cachedMinimapBiomeTexturePath = "";
    public string m_cachedMinimapHeightTexturePath = "";
    public string m_cachedMinimapMetaPath = "";
    public const int MAPVERSION = 8;
    public const int c_cacheVersion = 1;
    private static readonly Color[] s_clear = { new Color(0f, 0f, 0f, 0f) };

    public void Awake()
    {
        m_instance = this;
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new BitArray(m_textureSize * m_textureSize);
        m_fogTexture = new Texture2D(m_textureSize, m_textureSize, TextureFormat.RGBA32, false);
        m_saveDirectory = Path.Combine(Application.persistentDataPath, "worlds_local") + Path.DirectorySeparatorChar;
        m_cachedMinimapMaskTexturePath = m_saveDirectory + "cacheMinimapMask";
        m_cachedMinimapBiomeTexturePath = m_saveDirectory + "cacheMinimapBiome";
        m_cachedMinimapHeightTexturePath = m_saveDirectory + "cacheMinimapHeight";
        m_cachedMinimapMetaPath = m_saveDirectory + "cacheMinimapMeta";
    }

    public void OnDestroy() { if (m_instance == this) m_instance = null; }

    public static bool IsOpen() => m_instance != null && m_instance.m_mode == MapMode.Large;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!m_hasGenerated)
        {
            if (WorldGenerator.instance == null || ZNet.World == null) return;
            if (!TryLoadMinimapTextureData()) GenerateWorldMap();
            m_hasGenerated = true;
        }
        Player p = Player.m_localPlayer;
        if (p != null) Explore(p.transform.position, m_exploreRadius);
    }

    /// <summary>Loads the cached map textures when they were made for this world and version.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryLoadMinimapTextureData()
    {
        if (string.IsNullOrEmpty(m_cachedMinimapMaskTexturePath) || !File.Exists(m_cachedMinimapMaskTexturePath) ||
            !File.Exists(m_cachedMinimapBiomeTexturePath) || !File.Exists(m_cachedMinimapHeightTexturePath) || !File.Exists(m_cachedMinimapMetaPath))
            return false;
        byte[] meta = File.ReadAllBytes(m_cachedMinimapMetaPath);
        if (meta.Length < 8) return false;
        int seed = BitConverter.ToInt32(meta, 0), version = BitConverter.ToInt32(meta, 4);
        if (ZNet.World == null || seed != ZNet.World.m_seed || version != c_cacheVersion) return false;
        if (ZNet.World.m_worldVersion != Version.World.Current) return false;
        m_mapData = File.ReadAllBytes(m_cachedMinimapMaskTexturePath);
        m_biomeData = File.ReadAllBytes(m_cachedMinimapBiomeTexturePath);
        byte[] h = File.ReadAllBytes(m_cachedMinimapHeightTexturePath);
        int n = m_textureSize * m_textureSize;
        if (m_mapData.Length != n || m_biomeData.Length != n || h.Length != n * 4) return false;
        m_heightData = new float[n];
        Buffer.BlockCopy(h, 0, m_heightData, 0, h.Length);
        return true;
    }

    /// <summary>Computes the map textures from the world generator, and saves them when local storage allows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateWorldMap()
    {
        int size = m_textureSize, half = size / 2;
        m_mapData = new byte[size * size];
        m_biomeData = new byte[size * size];
        m_heightData = new float[size * size];
        WorldGenerator wg = WorldGenerator.instance;
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float wx = (x - half) * m_pixelSize, wy = (y - half) * m_pixelSize;
                int i = y * size + x;
                m_heightData[i] = wg.GetHeight(wx, wy);
                Heightmap.Biome b = wg.GetBiome(wx, wy);
                m_biomeData[i] = (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Log((int)b + 1, 2)), 0, 255);
                m_mapData[i] = (byte)(b == Heightmap.Biome.Ocean ? 0 : 255);
            }
        if (FileHelpers.LocalStorageSupport == FileHelpers.LocalStorageSupportType.Supported) SaveMapTextureDataToDisk();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveMapTextureDataToDisk()
    {
        if (string.IsNullOrEmpty(m_cachedMinimapMaskTexturePath) || m_mapData == null) return;
        Directory.CreateDirectory(m_saveDirectory);
        File.WriteAllBytes(m_cachedMinimapMaskTexturePath, m_mapData);
        File.WriteAllBytes(m_cachedMinimapBiomeTexturePath, m_biomeData);
        var h = new byte[m_heightData.Length * 4];
        Buffer.BlockCopy(m_heightData, 0, h, 0, h.Length);
        File.WriteAllBytes(m_cachedMinimapHeightTexturePath, h);
        var meta = new byte[8];
        BitConverter.GetBytes(ZNet.World != null ? ZNet.World.m_seed : 0).CopyTo(meta, 0);
        BitConverter.GetBytes(c_cacheVersion).CopyTo(meta, 4);
        File.WriteAllBytes(m_cachedMinimapMetaPath, meta);
    }

    /// <summary>Marks the map pixels within radius of p explored and uploads the fog texture.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explore(Vector3 p, float radius)
    {
        int cells = (int)Mathf.Ceil(radius / m_pixelSize);
        int half = m_textureSize / 2;
        int cx = Utils.RoundToInt(p.x / m_pixelSize + half);
        int cy = Utils.RoundToInt(p.z / m_pixelSize + half);
        bool changed = false;
        for (int y = cy - cells; y <= cy + cells; y++)
            for (int x = cx - cells; x <= cx + cells; x++)
            {
                if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize) continue;
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) > cells * cells) continue;
                int i = y * m_textureSize + x;
                if (m_explored[i]) continue;
                m_explored[i] = true;
                m_fogTexture.SetPixels(x, y, 1, 1, s_clear);
                changed = true;
            }
        if (changed) m_fogTexture.Apply();
    }

    /// <summary>Map version, then a compressed package: texture size, explored and shared bits, saved pins, share flag.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public byte[] GetMapData()
    {
        var pkg = new ZPackage();
        pkg.Write(MAPVERSION);
        var inner = new ZPackage();
        inner.Write(m_textureSize);
        for (int i = 0; i < m_explored.Length; i++) inner.Write(m_explored[i]);
        for (int i = 0; i < m_explored.Length; i++) inner.Write(m_exploredOthers[i]);
        int n = 0;
        foreach (PinData pin in m_pins) if (pin.m_save) n++;
        inner.Write(n);
        foreach (PinData pin in m_pins)
        {
            if (!pin.m_save) continue;
            inner.Write(pin.m_name); inner.Write(pin.m_pos); inner.Write((int)pin.m_type); inner.Write(pin.m_checked); inner.Write(pin.m_ownerID); inner.Write(pin.m_author.ToString());
        }
        inner.Write(ZNet.instance != null && ZNet.instance.IsReferencePositionPublic());
        ZLog.Log("Minimap: compressing mapData " + inner.Size() + " bytes");
        pkg.WriteCompressed(inner);
        return pkg.GetArray();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadMapData(byte[] data)
    {
        var pkg = new ZPackage(data);
        if (pkg.ReadInt() != MAPVERSION) return;
        ZPackage inner = pkg.ReadCompressedPackage();
        int size = inner.ReadInt();
        if (size != m_textureSize) return;
        int n = size * size;
        for (int i = 0; i < n; i++) m_explored[i] = inner.ReadBool();
        for (int i = 0; i < n; i++) m_exploredOthers[i] = inner.ReadBool();
        m_pins.Clear();
        int pins = inner.ReadInt();
        for (int i = 0; i < pins; i++)
            m_pins.Add(new PinData { m_name = inner.ReadString(), m_pos = inner.ReadVector3(), m_type = (PinType)inner.ReadInt(), m_checked = inner.ReadBool(), m_ownerID = inner.ReadLong(), m_author = inner.ReadString() });
        if (ZNet.instance != null) ZNet.instance.m_publicReferencePosition = inner.ReadBool();
    }

}

/// <summary>The slot grid of one inventory.</summary>
public partial class InventoryGrid : MonoBehaviour
{
    public Inventory m_inventory;
    public List<GameObject> m_elements = new List<GameObject>();

    /// <summary>
    /// This stub only makes sure there are enough empty slot objects, and ignores player and
    /// dragItem, while the game's grid fills its slots with item icons, stack counts and
    /// durability.
    /// </summary>
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        int n = inventory.m_width * inventory.m_height;
        while (m_elements.Count < n)
        {
            var go = new GameObject("slot" + m_elements.Count);
            go.transform.SetParent(transform, false);
            m_elements.Add(go);
        }
    }
}

/// <summary>The inventory screen: the player's grid, an open container, crafting and stats.</summary>
public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui m_instance;
    public static InventoryGui instance => m_instance;
    public Animator m_animator;
    public Transform m_inventoryRoot;
    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_crafting;
    public RectTransform m_info;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public EffectList m_openInventoryEffects = new EffectList();
    public EffectList m_closeInventoryEffects = new EffectList();
    public EffectList m_setActiveGroupEffects = new EffectList();
    public EffectList m_moveItemEffects = new EffectList();
    public int m_hiddenFrames = 9999;
    public int m_shownFrames;
    public Container m_currentContainer;
    public int m_activeGroup = 1;
    public bool m_visible;
    public float m_weight;
    public string m_stats = "";
    public float m_recipeTimer;

    public void Awake() { m_instance = this; }
    public void OnDestroy() { if (m_instance == this) m_instance = null; }

    public static bool IsVisible() => m_instance != null && m_instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        Player p = Player.m_localPlayer;
        if (p == null || p.IsDead() || p.IsTeleporting()) return;
        m_currentContainer = container;
        m_activeGroup = activeGroup;
        if (m_inventoryRoot != null) m_inventoryRoot.gameObject.SetActive(true);
        if (m_animator != null) m_animator.SetBool("visible", true);
        m_visible = true;
        m_hiddenFrames = 0;
        m_openInventoryEffects.Create(p.transform.position, Quaternion.identity);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        m_currentContainer = null;
        if (m_inventoryRoot != null) m_inventoryRoot.gameObject.SetActive(false);
        if (m_animator != null) m_animator.SetBool("visible", false);
        Player p = Player.m_localPlayer;
        if (p != null) m_closeInventoryEffects.Create(p.transform.position, Quaternion.identity);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (!m_visible) { m_hiddenFrames++; m_shownFrames = 0; return; }
        m_shownFrames++;
        if (player == null) return;
        UpdateGamepad();
        UpdateInventory(player);
        UpdateContainer(player);
        UpdateItemDrag();
        UpdateCharacterStats(player);
        UpdateInventoryWeight(player);
        UpdateContainerWeight();
        UpdateRecipe(player, Time.deltaTime);
        UpdateRepair();
        UpdateSplitDialog();
        UpdateCraftingPanel(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInventory(Player player)
    {
        if (m_playerGrid != null) m_playerGrid.UpdateInventory(player.GetInventory(), player, null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateContainer(Player player)
    {
        if (m_container != null) m_container.gameObject.SetActive(m_currentContainer != null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCharacterStats(Player player)
    {
        m_stats = "hp " + player.GetHealth().ToString("0");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInventoryWeight(Player player)
    {
        m_weight = 0f;
        // The game's inventory weight adds up each item's weight, while this stub adds up stack
        // counts, so here a stack of 20 items counts as 20 whatever the items weigh.
        foreach (ItemDrop.ItemData i in player.GetInventory().GetAllItems()) m_weight += i.m_stack;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateContainerWeight() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipe(Player player, float dt) { m_recipeTimer += dt; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRepair() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGamepad() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateItemDrag() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSplitDialog() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCraftingPanel(bool focusView = false)
    {
        if (m_crafting != null) m_crafting.gameObject.SetActive(m_activeGroup == 1);
    }
}

public partial class Menu : MonoBehaviour
{
    public static Menu m_instance;
    public static Menu instance => m_instance;
    public bool m_visible;

    public void Awake() { m_instance = this; }
    public static bool IsVisible() => m_instance != null && m_instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { Game.m_paused = m_visible; }
}

/// <summary>The statistics tabs; building them logs the whole text.</summary>
public partial class TextsDialog : MonoBehaviour
{
    public string m_statsText = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddStats()
    {
        var text = new StringBuilder();
        text.Append("Statistics\n");
        if (Player.m_localPlayer != null) text.Append("Position ").Append(Player.m_localPlayer.transform.position).Append('\n');
        if (ZNetScene.instance != null) text.Append("Instances ").Append(ZNetScene.instance.NrOfInstances()).Append('\n');
        m_statsText = text.ToString();
        ZLog.Log(text.ToString());
    }
}

public partial class MusicMan : MonoBehaviour
{
    public static MusicMan m_instance;
    public static MusicMan instance => m_instance;
    public float m_combatTimer;
    public string m_currentMusic = "";

    public void Awake() { m_instance = this; }
    public void OnDestroy() { if (m_instance == this) m_instance = null; }

    public string GetCurrentMusic() => m_currentMusic;

    public void Update()
    {
        Player p = Player.m_localPlayer;
        m_combatTimer = p != null && p.m_lastCombatTimer < 10f ? m_combatTimer + Time.deltaTime : 0f;
        m_currentMusic = m_combatTimer > 0f ? "combat" : "ambient";
    }
}

/// <summary>Owns the game's audio mixer.</summary>
public partial class AudioMan : MonoBehaviour
{
    public static AudioMan m_instance;
    public static AudioMan instance => m_instance;
    public AudioMixer m_masterMixer;
    public AudioMixerGroup m_ambientMixer;

    public void Awake() { m_instance = this; }
    public void OnDestroy() { if (m_instance == this) m_instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
}

/// <summary>A sound effect: plays one of its clips when it wakes.</summary>
public partial class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public AudioSource m_audioSource;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_audioSource = GetComponent<AudioSource>();
        if (m_audioSource != null && m_audioClips.Length > 0) m_audioSource.clip = m_audioClips[UnityEngine.Random.Range(0, m_audioClips.Length)];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomUpdate(float deltaTime, float time)
    {
        if (m_audioSource != null && m_audioSource.clip == null && m_audioClips.Length > 0) m_audioSource.clip = m_audioClips[0];
    }
}

public partial class Chat : MonoBehaviour
{
    public List<string> m_lines = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { if (m_lines.Count > 100) m_lines.RemoveAt(0); }
}

public partial class MessageHud : MonoBehaviour
{
    public Queue<string> m_msgQueue = new Queue<string>();
    public string m_current;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { if (m_msgQueue.Count > 0) m_current = m_msgQueue.Dequeue(); }
}

/// <summary>Renders the world at a lower resolution and scales it up; with the automatic target it picks that resolution itself.</summary>
public partial class UpscaledFrameBuffer : MonoBehaviour
{
    public static bool m_autoTargetResolution;
    public static float m_renderScale = 1f;
}
