// Stand-in for the game's characters, items and drops (Character, Humanoid, Player, BaseAI, VisEquipment, ItemDrop, DropTable, ObjectDB, StatusEffect).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>An object the game's update loops call each frame instead of Unity's messages.</summary>
public interface IMonoUpdater
{
    void CustomFixedUpdate(float deltaTime);
    void CustomUpdate(float deltaTime, float time);
    void CustomLateUpdate(float deltaTime);
}

public partial class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    public float m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public ZDOID m_attacker = ZDOID.None;
    public Character m_attackerCharacter;

    public Character GetAttacker()
    {
        if (m_attackerCharacter != null) return m_attackerCharacter;
        if (m_attacker.IsNone()) return null;
        foreach (Character c in Character.GetAllCharacters())
        {
            ZNetView nv = c.GetComponent<ZNetView>();
            if (nv != null && nv.GetZDO() != null && nv.GetZDO().m_uid == m_attacker) return c;
        }
        return null;
    }
}

public partial class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f)
    {
        var made = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}

public partial class Attack
{
    public string m_attackAnimation = "";
    public float m_attackStamina = 10f;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_trailStartEffect = new EffectList();
    public EffectList m_startEffect = new EffectList();
    public float m_time;
    public float m_duration = 0.6f;

    /// <summary>Advances the attack; true while it runs.</summary>
    public bool Update(float dt) { m_time += dt; return m_time < m_duration; }
}

public partial class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }

    public static List<Character> s_characters = new List<Character>();
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 100f;
    public float m_maxHealth = 100f;
    public int m_level = 1;
    public bool m_tamed;
    public bool m_onGround = true;
    public bool m_blocking;
    public bool m_attached;
    public Vector3 m_currentVel;
    public Animator m_animator;
    public ZNetView m_nview;
    public BaseAI m_baseAI;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public float m_lastHitTime;

    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_animator = GetComponentInChildren<Animator>();
    }

    public virtual void OnDestroy() { s_characters.Remove(this); }

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed;
    public virtual bool IsDead() => m_health <= 0f;
    public BaseAI GetBaseAI() => m_baseAI;
    public int GetLevel() => m_level;
    public float GetHealth() => m_health;
    public Vector3 GetVelocity() => m_currentVel;
    public bool IsOnGround() => m_onGround;
    public virtual bool InAttack() => false;
    public bool IsBlocking() => m_blocking;
    public virtual bool IsAttached() => m_attached;
    public virtual bool IsTeleporting() => false;

    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (mod == HitData.DamageModifier.Immune || mod == HitData.DamageModifier.Ignore) return;
        m_health = Mathf.Max(0f, m_health - hit.m_damage);
        m_lastHitTime = Time.time;
        if (triggerEffects) m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        Character attacker = hit.GetAttacker();
        if (m_baseAI != null && attacker != null) { m_baseAI.SetAlerted(true); m_baseAI.m_targetCreature = attacker; }
        if (m_health <= 0f) OnDeath();
    }

    public virtual void OnDeath()
    {
        m_deathEffects.Create(transform.position, transform.rotation);
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionStay(Collision collision)
    {
        foreach (ContactPoint c in collision.contacts)
            if (c.normal.y > 0.6f) { m_onGround = true; return; }
    }
}

public partial class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public Attack m_currentAttack;
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public override bool InAttack() => m_currentAttack != null;
    public Inventory GetInventory() => m_inventory;

    public void StartAttack(Attack attack) { if (m_currentAttack == null) { attack.m_time = 0f; m_currentAttack = attack; } }

    public virtual void Update()
    {
        if (m_currentAttack != null && !m_currentAttack.Update(Time.deltaTime)) m_currentAttack = null;
    }
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    public static List<Player> s_players = new List<Player>();
    public float m_lastCombatTimer = 999f;
    public bool m_sleeping;
    public bool m_inCutscene;
    public bool m_teleporting;
    public float m_teleportTimer;
    public Vector3 m_teleportTargetPos;
    public Quaternion m_teleportTargetRot = Quaternion.identity;
    public bool m_distantTeleport;
    public CraftingStation m_currentStation;

    public override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        s_players.Add(this);
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public override bool IsPlayer() => true;
    public bool IsSleeping() => m_sleeping;
    public bool InCutscene() => m_inCutscene;
    public override bool IsTeleporting() => m_teleporting;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    /// <summary>True while an alerted creature has this player as its target.</summary>
    public bool IsTargeted()
    {
        foreach (Character c in s_characters)
        {
            BaseAI ai = c.GetBaseAI();
            if (ai != null && ai.IsAlerted() && ai.m_targetCreature == this) return true;
        }
        return false;
    }

    public Heightmap.Biome GetCurrentBiome()
    {
        Heightmap hm = Heightmap.FindHeightmap(transform.position);
        if (hm != null) return hm.GetBiome(transform.position);
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(transform.position) : Heightmap.Biome.None;
    }

    public void SetLocalPlayer() { m_localPlayer = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        m_inCutscene = false;
        ZLog.Log("Player spawned at " + transform.position);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
        float dt = Time.deltaTime;
        m_lastCombatTimer += dt;
        foreach (Character c in s_characters)
        {
            BaseAI ai = c.GetBaseAI();
            if (ai != null && ai.IsAlerted() && BaseAI.IsEnemy(c, this)) { m_lastCombatTimer = 0f; break; }
        }
        UpdateTeleport(dt);
    }

    /// <summary>Starts a move to pos; it lands once the zone there is loaded (or after 8 s).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        m_distantTeleport = distantTeleport;
        return true;
    }

    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (ZNet.instance != null) ZNet.instance.SetReferencePosition(m_teleportTargetPos);
        bool ready = ZoneSystem.instance == null || ZoneSystem.instance.IsZoneLoaded(m_teleportTargetPos);
        if (!ready && m_teleportTimer < 8f) return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        m_teleporting = false;
    }
}

/// <summary>Monster thinking: alerted by damage or a nearby enemy.</summary>
public partial class BaseAI : MonoBehaviour
{
    public Character m_character;
    public Character m_targetCreature;
    public bool m_alerted;
    public float m_viewRange = 30f;

    public void Awake() { m_character = GetComponent<Character>(); }

    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alert) { m_alerted = alert; }

    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.m_faction;
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.m_faction;
        if (fa == fb) return false;
        return fa == Character.Faction.Players || fb == Character.Faction.Players || fa == Character.Faction.Boss || fb == Character.Faction.Boss;
    }

    public void Update()
    {
        if (m_character == null || m_character.IsDead()) return;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!IsEnemy(m_character, c) || c.IsDead()) continue;
            if ((c.transform.position - transform.position).magnitude <= m_viewRange) { m_alerted = true; m_targetCreature = c; return; }
        }
    }
}

/// <summary>The equipment a character shows, rebuilt when the item hashes in its ZDO change.</summary>
public partial class VisEquipment : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances = new List<IMonoUpdater>();
    public bool m_isPlayer;
    public bool m_isArmorStand;
    public ZNetView m_nview;
    public Transform m_visual;
    public SkinnedMeshRenderer m_bodyModel;
    public int m_currentChestItemHash;
    public int m_currentLegItemHash;
    public int m_currentHelmetItemHash;
    public int m_currentShoulderItemHash;
    public int m_currentUtilityItemHash;
    public int m_currentLeftItemHash;
    public int m_currentRightItemHash;
    public int m_currentTrinketItemHash;
    public int m_currentLeftBackItemHash;
    public int m_currentRightBackItemHash;
    public int m_currentModelIndex;
    public int m_currentShoulderItemVariant;
    public int m_currentShoulderItemQuality;
    public int m_currentLeftItemVariant;
    public int m_currentLeftBackItemVariant;
    public List<GameObject> m_chestItemInstances;
    public List<GameObject> m_legItemInstances;
    public Color m_skinColor = Color.white;
    public Color m_hairColor = Color.white;
    public int m_updates;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>() ?? GetComponentInParent<ZNetView>();
        m_isPlayer = GetComponent<Player>() != null;
        if (m_visual == null) m_visual = transform;
        if (m_bodyModel == null) m_bodyModel = GetComponentInChildren<SkinnedMeshRenderer>();
    }

    public void OnEnable() { Instances.Add(this); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDisable() { Instances.Remove(this); }

    public void CustomFixedUpdate(float deltaTime) { }
    public void CustomLateUpdate(float deltaTime) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomUpdate(float deltaTime, float time)
    {
        UpdateVisuals();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVisuals()
    {
        UpdateEquipmentVisuals();
        UpdateBaseModel();
        UpdateColors();
        m_updates++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEquipmentVisuals()
    {
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        m_currentHelmetItemHash = zdo.GetInt("HelmetItem");
        m_currentShoulderItemHash = zdo.GetInt("ShoulderItem");
        m_currentShoulderItemVariant = zdo.GetInt("ShoulderItemVariant");
        m_currentShoulderItemQuality = zdo.GetInt("ShoulderItemQuality");
        m_currentUtilityItemHash = zdo.GetInt("UtilityItem");
        m_currentTrinketItemHash = zdo.GetInt("TrinketItem");
        m_currentLeftItemHash = zdo.GetInt("LeftItem");
        m_currentLeftItemVariant = zdo.GetInt("LeftItemVariant");
        m_currentRightItemHash = zdo.GetInt("RightItem");
        m_currentLeftBackItemHash = zdo.GetInt("LeftBackItem");
        m_currentLeftBackItemVariant = zdo.GetInt("LeftBackItemVariant");
        m_currentRightBackItemHash = zdo.GetInt("RightBackItem");
        // Only the chest and leg slots get prefab instances in this stub; the other slots just
        // store the hash read from the ZDO. The game's VisEquipment attaches visible models for
        // helmets, shoulders, weapons and the other slots as well.
        SetItem(ref m_currentChestItemHash, ref m_chestItemInstances, zdo.GetInt("ChestItem"));
        SetItem(ref m_currentLegItemHash, ref m_legItemInstances, zdo.GetInt("LegItem"));
    }

    private void SetItem(ref int current, ref List<GameObject> instances, int hash)
    {
        if (current == hash) return;
        current = hash;
        if (instances != null) foreach (GameObject g in instances) if (g != null) UnityEngine.Object.Destroy(g);
        instances = null;
        GameObject prefab = hash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        if (prefab == null) return;
        GameObject go = UnityEngine.Object.Instantiate(prefab, m_visual);
        instances = new List<GameObject> { go };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBaseModel()
    {
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (zdo != null) m_currentModelIndex = zdo.GetInt("ModelIndex");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateColors()
    {
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        // This stub reads only the red channel of the skin color and never reads hair color. The
        // game's VisEquipment applies the full skin and hair colors to the body model.
        float s = zdo.GetFloat("SkinColorR".GetStableHashCode(), m_skinColor.r);
        m_skinColor = new Color(s, m_skinColor.g, m_skinColor.b, 1f);
    }
}

public partial class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public DropTable Clone() => new DropTable { m_drops = new List<DropData>(m_drops), m_dropMin = m_dropMin, m_dropMax = m_dropMax, m_dropChance = m_dropChance, m_oneOfEach = m_oneOfEach };

}

public partial class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public int m_minAmountScaled = 1;
    public bool m_dontScale;
    public string m_overrideName = "";
    public DropTable m_extraDrops = new DropTable();
    public bool m_picked;
}

/// <summary>What a creature drops when it dies.</summary>
public partial class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
        public bool m_dontScale;
    }

    public List<Drop> m_drops = new List<Drop>();
    public Vector3 m_spawnOffset = Vector3.zero;
    public Character m_character;

    public void Awake() { m_character = GetComponent<Character>(); }

    public void OnDeath()
    {
        DropItems(GenerateDropList(), transform.position + m_spawnOffset, 0.5f, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? m_character.GetLevel() : 1;
        foreach (Drop d in m_drops)
        {
            if (d.m_prefab == null || UnityEngine.Random.value > d.m_chance) continue;
            int n = UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1);
            if (d.m_levelMultiplier) n *= level;
            if (n > 0) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, n));
        }
        return list;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea, bool cheated)
    {
        foreach (KeyValuePair<GameObject, int> kv in drops)
        {
            for (int i = 0; i < kv.Value; i++)
            {
                Vector2 r = UnityEngine.Random.insideUnitCircle * dropArea;
                GameObject go = UnityEngine.Object.Instantiate(kv.Key, centerPos + new Vector3(r.x, 0.5f, r.y), Quaternion.identity);
                ItemDrop item = go.GetComponent<ItemDrop>();
                if (item != null && cheated) item.m_itemData.m_pickedUp = true;
            }
        }
    }
}

public partial class ItemDrop : MonoBehaviour
{
    [Serializable]
    public partial class ItemData
    {
        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_blockEffect = new EffectList();
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public bool m_equipped;
        public bool m_pickedUp;
        public GameObject m_dropPrefab;

        public ItemData Clone() { return (ItemData)MemberwiseClone(); }
    }

    public static List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;
    public Rigidbody m_body;
    public float m_slowUpdateTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = gameObject;
        s_instances.Add(this);
    }

    public void OnDestroy() { s_instances.Remove(this); }

    public void Update()
    {
        m_slowUpdateTimer += Time.deltaTime;
        if (m_slowUpdateTimer < 1f) return;
        m_slowUpdateTimer = 0f;
        SlowUpdate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SlowUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        TerrainCheck();
        if (s_instances.Count > 200) AutoStackItems();
    }

    /// <summary>A drop more than 0.5 m under the ground is put back on it and stopped.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TerrainCheck()
    {
        if (ZoneSystem.instance == null) return;
        Vector3 p = transform.position;
        float ground = ZoneSystem.instance.GetGroundHeight(p);
        if (p.y - ground >= -0.5f) return;
        p.y = ground + 0.5f;
        transform.position = p;
        if (m_body != null) m_body.linearVelocity = Vector3.zero;
    }

    /// <summary>Merges other drops of the same item within 4 m into this one, up to the max stack.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoStackItems()
    {
        if (m_itemData.m_shared.m_maxStackSize <= 1 || m_itemData.m_stack >= m_itemData.m_shared.m_maxStackSize) return;
        foreach (ItemDrop other in s_instances.ToArray())
        {
            if (other == this || other == null || other.m_itemData.m_shared.m_name != m_itemData.m_shared.m_name || other.m_itemData.m_quality != m_itemData.m_quality) continue;
            if (other.m_nview == null || !other.m_nview.IsOwner()) continue;
            if ((other.transform.position - transform.position).magnitude > 4f) continue;
            int room = m_itemData.m_shared.m_maxStackSize - m_itemData.m_stack;
            int take = Math.Min(room, other.m_itemData.m_stack);
            m_itemData.m_stack += take;
            other.m_itemData.m_stack -= take;
            if (other.m_itemData.m_stack <= 0)
            {
                if (ZNetScene.instance != null) ZNetScene.instance.Destroy(other.gameObject);
                else UnityEngine.Object.Destroy(other.gameObject);
            }
            if (m_itemData.m_stack >= m_itemData.m_shared.m_maxStackSize) break;
        }
    }
}

public partial class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        var list = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData i in m_inventory) if (i.m_equipped) list.Add(i);
        return list;
    }
}

/// <summary>All item prefabs by name hash.</summary>
public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB m_instance;
    public static ObjectDB instance => m_instance;
    public List<GameObject> m_items = new List<GameObject>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public Dictionary<int, StatusEffect> m_effectByHash = new Dictionary<int, StatusEffect>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_instance = this;
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject go in m_items) if (go != null) m_itemByHash[go.name.GetStableHashCode()] = go;
        m_effectByHash.Clear();
        foreach (StatusEffect se in m_StatusEffects) if (se != null) m_effectByHash[se.name.GetStableHashCode()] = se;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        UpdateRegisters();
    }

    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out var go) ? go : null;
    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public StatusEffect GetStatusEffect(int nameHash) => m_effectByHash.TryGetValue(nameHash, out var se) ? se : null;
}

/// <summary>A timed effect on a character (rested, wet, a mod's buff); ObjectDB registers them by name.</summary>
public partial class StatusEffect : ScriptableObject { }

/// <summary>Spawns its hit effect where it hits something.</summary>
public partial class ImpactEffect : MonoBehaviour
{
    public EffectList m_hitEffect = new EffectList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter(Collision info)
    {
        if (info.contacts.Length == 0) return;
        ContactPoint cp = info.contacts[0];
        m_hitEffect.Create(cp.point, Quaternion.identity);
    }
}

/// <summary>Keeps a floating object above the ground it touches.</summary>
public partial class FloatingTerrain : MonoBehaviour
{
    public float m_padding = 0.5f;
    public Vector3 m_lastContact;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionStay(Collision collision)
    {
        foreach (ContactPoint c in collision.contacts) m_lastContact = c.point;
    }
}

public partial class Piece : MonoBehaviour
{
    public string m_name = "";
    public long m_creator;
}

public partial class TreeBase : MonoBehaviour
{
    public float m_health = 100f;
}

public partial class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_rangeBuild = 10f;
    public bool m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomUpdate(float deltaTime, float time)
    {
        if (Player.m_localPlayer == null) return;
        m_inUse = Player.m_localPlayer.GetCurrentCraftingStation() == this;
    }
}

public partial class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
}
