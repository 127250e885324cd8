// Stand-in for the game members that part CalvaTecA's features and self-tests reach: hook targets and plain data holders.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CharacterDrop : MonoBehaviour
{
    public static Dictionary<int, int> s_pseudoCounter = new Dictionary<int, int>();
    public List<Drop> m_drops = new List<Drop>();

    public partial class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
        public bool m_levelMultiplierNotAmount;
        public bool m_dontScale;
    }
}

public partial class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public bool m_checkGuardStone = true;
    public string GetHoverText() { return m_name; }
    public bool Interact(Humanoid character, bool hold, bool alt) { return false; }
}

public partial class ByUsagePieceList
{
    public void UpdateAvailableTags() { }
}

public partial class Minimap : MonoBehaviour
{
    public void UpdateExplore(float dt, Player player) { }
}

public partial class EnvMan : MonoBehaviour
{
    public bool IsWet() { return false; }
}

public partial class Fermenter : MonoBehaviour
{
    public float m_fermentationDuration = 2400f;
    public string GetHoverText() { return ""; }
}

public partial class Fireplace : MonoBehaviour
{
    public bool IsBurning() { return false; }
}

public enum GlobalKeys { NoPseudoDrops = 30 }

public static partial class ZDOVars
{
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
}

public partial class ZDO
{
    public ZDOID m_uid;
    public void Set(string name, string value) { m_values[name.GetStableHashCode()] = value; }
    public void Set(string name, int value) { m_values[name.GetStableHashCode()] = value; }
    public void Set(string name, bool value) { m_values[name.GetStableHashCode()] = value; }
    public void Set(int hash, long value) { m_values[hash] = value; }
    public void Set(int hash, int value) { m_values[hash] = value; }
    public string GetString(string name, string defaultValue = "") { return m_values.TryGetValue(name.GetStableHashCode(), out object v) && v is string s ? s : defaultValue; }
    public int GetInt(int hash, int defaultValue = 0) { return m_values.TryGetValue(hash, out object v) && v is int i ? i : defaultValue; }
    public int GetInt(string name, int defaultValue = 0) { return GetInt(name.GetStableHashCode(), defaultValue); }
    public long GetLong(int hash, long defaultValue = 0L) { return m_values.TryGetValue(hash, out object v) && v is long l ? l : defaultValue; }
    public bool GetBool(string name, bool defaultValue = false) { return m_values.TryGetValue(name.GetStableHashCode(), out object v) && v is bool b ? b : defaultValue; }
}

public partial struct ZDOID
{
    public long UserID;
    public uint ID;
}

public partial class ZDOMan
{
    public static long GetSessionID() { return 1L; }
}

public partial class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    public bool m_syncInitialScale;
    private readonly Dictionary<string, Delegate> m_rpcs = new Dictionary<string, Delegate>();
    public bool IsOwner() { return true; }
    public void ClaimOwnership() { }

    public void Register<T>(string name, Action<long, T> f)
    {
        if (m_rpcs.ContainsKey(name)) { throw new ArgumentException("RPC already registered: " + name); }
        m_rpcs[name] = f;
    }

    // One machine: the call reaches this object's own handler, sent by this peer.
    public void InvokeRPC(string name, params object[] parameters)
    {
        if (!m_rpcs.TryGetValue(name, out Delegate d)) { return; }
        var args = new object[parameters.Length + 1];
        args[0] = ZDOMan.GetSessionID();
        parameters.CopyTo(args, 1);
        d.DynamicInvoke(args);
    }
}

public partial class ZNet : MonoBehaviour
{
    public int GetNrOfPlayers() { return Math.Max(1, Player.s_players.Count); }
}

// A byte buffer of strings, numbers and arrays, written and read in order.
public partial class ZPackage
{
    private readonly System.IO.MemoryStream m_stream;
    private readonly System.IO.BinaryWriter m_writer;
    private readonly System.IO.BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }
    public ZPackage(string base64) : this(System.Convert.FromBase64String(base64)) { }

    public ZPackage(byte[] data)
    {
        m_stream = new System.IO.MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new System.IO.BinaryWriter(m_stream);
        m_reader = new System.IO.BinaryReader(m_stream);
    }

    public byte[] GetArray() { return m_stream.ToArray(); }
    public string GetBase64() { return System.Convert.ToBase64String(GetArray()); }
    public void Write(int v) { m_writer.Write(v); }
    public void Write(long v) { m_writer.Write(v); }
    public void Write(float v) { m_writer.Write(v); }
    public void Write(bool v) { m_writer.Write(v); }
    public void Write(string v) { m_writer.Write(v ?? ""); }
    public int ReadInt() { return m_reader.ReadInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public string ReadString() { return m_reader.ReadString(); }
}

public partial struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public partial class Localization
{
    public static Localization instance = new Localization();
    public string Localize(string text) { return text; }
}

public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public readonly HashSet<string> m_globalKeys = new HashSet<string>();
    public float m_waterLevel = 30f;
    public void Awake() { instance = this; }
    public float GetGroundHeight(Vector3 p) { return 0f; }
    public bool GetGlobalKey(GlobalKeys key) { return m_globalKeys.Contains(key.ToString().ToLowerInvariant()); }
    public bool GetGlobalKey(string name) { return m_globalKeys.Contains(name.ToLowerInvariant()); }
}

public partial class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public string m_envOverride;
    public string GetEnvOverride() { return m_envOverride; }
}

public partial class Terminal : MonoBehaviour
{
    public static bool m_showTests;
    public static Dictionary<string, string> m_testList = new Dictionary<string, string>();
}

public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public TextReceiver m_receiver;
    public string m_topic;
    public void RequestText(TextReceiver receiver, string topic, int charLimit) { m_receiver = receiver; m_topic = topic; }
}

public partial interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public partial class TextsDialog : MonoBehaviour
{
    public List<TextInfo> m_texts = new List<TextInfo>();

    public partial class TextInfo
    {
        public string m_topic;
        public string m_text;
        public TextInfo(string topic, string text) { m_topic = topic; m_text = text; }
    }

    public void UpdateTextsList() { m_texts.Clear(); }
}

public partial class StatusEffect : ScriptableObject
{
    public float m_ttl;
    public int NameHash() { return name.GetStableHashCode(); }
}

public partial class SEMan
{
    public Character m_character;
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public bool HaveStatusEffect(int nameHash) { return m_statusEffects.Exists(s => s.NameHash() == nameHash); }
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null) { return null; }
        StatusEffect se = statusEffect.Clone();
        m_statusEffects.Add(se);
        return se;
    }
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        return AddStatusEffect(ObjectDB.instance.GetStatusEffect(nameHash), resetTime, itemLevel, skillLevel);
    }
}

public partial class StatusEffect
{
    public StatusEffect Clone() { return (StatusEffect)MemberwiseClone(); }
}

public partial class ObjectDB : MonoBehaviour
{
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public StatusEffect GetStatusEffect(int nameHash) { return m_StatusEffects.Find(s => s.NameHash() == nameHash); }
}

public partial class Skills : MonoBehaviour
{
    public float m_DeathLowerFactor = 0.25f;
    public Player m_player;
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public partial class SkillDef { public SkillType m_skill; }

    public partial class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;
        public Skill(SkillDef info) { m_info = info; }
    }

    public List<Skill> GetSkillList() { return new List<Skill>(m_skillData.Values); }

    public Skill GetSkill(SkillType t)
    {
        if (!m_skillData.TryGetValue(t, out Skill s)) { s = new Skill(new SkillDef { m_skill = t }); m_skillData[t] = s; }
        return s;
    }

    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        foreach (SkillType t in Enum.GetValues(typeof(SkillType)))
        {
            if (string.Equals(t.ToString(), name, StringComparison.OrdinalIgnoreCase)) { GetSkill(t).m_level = Mathf.Clamp(GetSkill(t).m_level + value, 0f, 100f); }
        }
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_skillData.Count);
        foreach (Skill s in m_skillData.Values) { pkg.Write((int)s.m_info.m_skill); pkg.Write(s.m_level); pkg.Write(s.m_accumulator); }
    }

    public void Load(ZPackage pkg)
    {
        m_skillData.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) { Skill s = GetSkill((SkillType)pkg.ReadInt()); s.m_level = pkg.ReadSingle(); s.m_accumulator = pkg.ReadSingle(); }
    }

    public void OnDeath() { LowerAllSkills(m_DeathLowerFactor * Game.m_skillReductionRate); }

    public void LowerAllSkills(float factor)
    {
        foreach (Skill s in m_skillData.Values) { s.m_level -= s.m_level * factor; s.m_accumulator = 0f; }
        m_player?.Message(MessageHud.MessageType.Center, "$msg_skills_lowered");
    }
}

public partial class Game : MonoBehaviour
{
    public static float m_skillReductionRate = 1f;
    public static int m_worldLevel;
    public float m_healthScalePerPlayer = 0.3f;
    public PlayerProfile m_profile = new PlayerProfile();
    public PlayerProfile GetPlayerProfile() { return m_profile; }
    public int GetPlayerDifficulty(Vector3 pos) { return Math.Max(1, ZNet.instance != null ? ZNet.instance.GetNrOfPlayers() : 1); }
    public int ScaleDrops(GameObject item, int amountMin, int amountMax) { return UnityEngine.Random.Range(amountMin, amountMax + 1); }
}

public partial class PlayerProfile
{
    public long m_playerID = 12345678L;
    public long GetPlayerID() { return m_playerID; }
}

public partial class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public partial struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() { return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit; }
        public void Modify(float m) { m_damage *= m; m_blunt *= m; m_slash *= m; m_pierce *= m; m_chop *= m; m_pickaxe *= m; m_fire *= m; m_frost *= m; m_lightning *= m; m_poison *= m; m_spirit *= m; }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public ZDOID m_attacker;
    private Character m_attackerChar;
    public float GetTotalDamage() { return m_damage.GetTotalDamage(); }
    public void ApplyModifier(float multiplier) { m_damage.Modify(multiplier); }
    public void SetAttacker(Character attacker) { m_attackerChar = attacker; }
    public Character GetAttacker() { return m_attackerChar; }
}

public partial class Character : MonoBehaviour
{
    public string m_name = "";
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    public float m_health = 100f;
    public ZSyncAnimation m_zanim;
    public SEMan m_seman;
    public int m_level = 1;
    private float m_currentHealth = -1f;

    public bool IsBoss() { return m_boss; }
    public int GetLevel() { return m_level; }
    public void SetLevel(int level) { m_level = level; }
    public bool IsOwner() { return true; }
    public Vector3 GetCenterPoint() { return transform.position + Vector3.up; }
    public float GetMaxHealth() { return m_health; }
    public float GetHealth() { return m_currentHealth < 0f ? m_health : m_currentHealth; }
    public void SetHealth(float health) { m_currentHealth = health; }
    public virtual bool IsDead() { return GetHealth() <= 0f; }

    public void Damage(HitData hit) { RPC_Damage(0L, hit); }

    public void RPC_Damage(long sender, HitData hit)
    {
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
    }

    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        SetHealth(GetHealth() - hit.GetTotalDamage());
    }
}

public partial class ZSyncAnimation : MonoBehaviour
{
    public readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    public void SetBool(string name, bool value) { m_values[name] = value; }
    public void SetTrigger(string name) { m_values[name] = true; }
}

public partial class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_hiddenRightItem, m_hiddenLeftItem, m_shieldItem;
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public VisEquipment m_visEquipment;

    public Inventory GetInventory() { return m_inventory; }
    public ItemDrop.ItemData RightItem { get { return m_rightItem; } }
    public ItemDrop.ItemData LeftItem { get { return m_leftItem; } }
    public VisEquipment GetVisEquipment() { return m_visEquipment; }
    public bool IsItemEquiped(ItemDrop.ItemData item) { return item != null && (item == m_rightItem || item == m_leftItem); }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) { return false; }
        ItemDrop.ItemData.ItemType t = item.m_shared.m_itemType;
        if (t == ItemDrop.ItemData.ItemType.Shield || t == ItemDrop.ItemData.ItemType.Torch && m_rightItem != null)
        {
            UnequipItem(m_leftItem, false);
            m_leftItem = item;
        }
        else
        {
            UnequipItem(m_rightItem, false);
            if (t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.Bow || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) { UnequipItem(m_leftItem, false); }
            m_rightItem = item;
        }
        m_hiddenLeftItem = m_hiddenRightItem = null;
        item.m_equipped = true;
        SetupVisEquipment(m_visEquipment, false);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) { return; }
        if (item == m_rightItem) { m_rightItem = null; }
        if (item == m_leftItem) { m_leftItem = null; }
        if (item == m_hiddenRightItem) { m_hiddenRightItem = null; }
        if (item == m_hiddenLeftItem) { m_hiddenLeftItem = null; }
        item.m_equipped = false;
        SetupVisEquipment(m_visEquipment, false);
    }

    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_leftItem == null && m_rightItem == null) { return; }
        m_hiddenRightItem = m_rightItem; m_rightItem = null;
        if (!onlyRightHand) { m_hiddenLeftItem = m_leftItem; m_leftItem = null; }
        SetupVisEquipment(m_visEquipment, false);
    }

    public void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        ItemDrop.ItemData r = m_hiddenRightItem, l = m_hiddenLeftItem;
        if (r == null && l == null) { return; }
        m_hiddenRightItem = null; m_hiddenLeftItem = null;
        if (r != null) { EquipItem(r, false); }
        if (l != null && !onlyRightHand) { EquipItem(l, false); }
    }

    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll) { }
    public void RemoveEquipAction(ItemDrop.ItemData item) { }
}

public partial class VisEquipment : MonoBehaviour { }

public partial class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensiveBuildZone, WrongBiome, NeedCultivated, NeedDirt, NotInDungeon }

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_hardDeathCooldown = 600f;
    public bool m_isLoading;
    public float m_timeSinceDeath = 999999f;
    public int m_interactMask;
    public bool m_noPlacementCost;
    public bool m_godMode;
    public bool m_ghostMode;
    public Skills m_skills;
    public readonly List<string> m_messages = new List<string>();

    public long GetPlayerID() { return Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L; }
    public string GetPlayerName() { return "Stand-in player"; }
    public Skills GetSkills() { return m_skills; }
    public bool TakeInput() { return true; }
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool ignoreQueue = false) { m_messages.Add(msg); }
    public void SetGodMode(bool god) { m_godMode = god; }
    public bool InGodMode() { return m_godMode; }
    public void SetGhostMode(bool ghost) { m_ghostMode = ghost; }
    public bool InGhostMode() { return m_ghostMode; }
    public bool InDodge() { return false; }
    public bool InAttack() { return false; }
    public bool InInterior() { return transform.position.y > 4000f; }
    public bool IsSwimming() { return false; }
    public bool IsOnGround() { return true; }
    public bool IsTeleporting() { return false; }
    public bool IsAttachedToShip() { return false; }
    public Ship GetStandingOnShip() { return null; }
    public Ship GetControlledShip() { return null; }
    public void Save(ZPackage pkg) { }
    public void UpdateAvailablePiecesList() { }

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (Piece.Requirement r in recipe.m_resources)
        {
            if (r.m_resItem != null && m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount * amount) { return false; }
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement r in requirements)
        {
            if (r.m_resItem != null) { m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount * multiplier); }
        }
    }
}

public partial class Ship : MonoBehaviour
{
    public static Ship s_currentShip;
    public static Ship GetLocalShip() { return s_currentShip; }
}

// Items on a grid of width x height.
public partial class Inventory
{
    public string m_name;
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }
    public int GetWidth() { return m_width; }
    public int GetHeight() { return m_height; }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public List<ItemDrop.ItemData> GetEquippedItems() { return m_inventory.FindAll(i => i.m_equipped); }
    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }
    public ItemDrop.ItemData GetItemAt(int x, int y) { return m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y); }
    public void Changed() { m_onChanged?.Invoke(); }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (ItemDrop.ItemData i in m_inventory) { if (i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)) { n += i.m_stack; } }
        return n;
    }

    private bool FindFree(out Vector2i pos)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++) { if (GetItemAt(x, y) == null) { pos = new Vector2i(x, y); return true; } }
        pos = new Vector2i(-1, -1);
        return false;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            if (left <= 0) { break; }
            if (i.m_shared.m_name != item.m_shared.m_name || i.m_quality != item.m_quality || i.m_shared.m_maxStackSize <= 1) { continue; }
            int take = Math.Min(left, i.m_shared.m_maxStackSize - i.m_stack);
            i.m_stack += take; left -= take;
        }
        if (left > 0)
        {
            if (!FindFree(out Vector2i pos)) { return false; }
            item.m_stack = left;
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos) { item.m_gridPos = pos; m_inventory.Add(item); Changed(); return true; }

    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (at != null) { if (!at.IsSameType(item)) { return false; } at.m_stack += amount; Changed(); return true; }
        ItemDrop.ItemData c = item.Clone();
        c.m_stack = amount;
        return AddItem(c, new Vector2i(x, y));
    }

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData c = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        c.m_dropPrefab = prefab;
        c.m_stack = amount;
        return AddItem(c) ? c : null;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool worldLevel = false)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null) { return null; }
        ItemDrop.ItemData c = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        c.m_dropPrefab = prefab;
        c.m_stack = stack;
        c.m_quality = quality;
        return AddItem(c) ? c : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item) { bool r = m_inventory.Remove(item); Changed(); return r; }
    public void RemoveAll() { m_inventory.Clear(); Changed(); }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0) { m_inventory.Remove(item); }
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData i in m_inventory.ToArray())
        {
            if (amount <= 0) { break; }
            if (i.m_shared.m_name != name) { continue; }
            int take = Math.Min(amount, i.m_stack);
            i.m_stack -= take; amount -= take;
            if (i.m_stack <= 0) { m_inventory.Remove(i); }
        }
        Changed();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            pkg.Write(i.m_dropPrefab != null ? i.m_dropPrefab.name : ""); pkg.Write(i.m_stack); pkg.Write(i.m_durability);
            pkg.Write(i.m_gridPos.x); pkg.Write(i.m_gridPos.y); pkg.Write(i.m_equipped); pkg.Write(i.m_quality);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int n = pkg.ReadInt();
        for (int k = 0; k < n; k++)
        {
            string name = pkg.ReadString();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop.ItemData i = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : new ItemDrop.ItemData();
            i.m_dropPrefab = prefab;
            i.m_stack = pkg.ReadInt(); i.m_durability = pkg.ReadSingle();
            i.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt()); i.m_equipped = pkg.ReadBool(); i.m_quality = pkg.ReadInt();
            m_inventory.Add(i);
        }
        Changed();
    }
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public Vector2i m_gridPos;
        public int m_worldLevel;
        public float GetMaxDurability() { return 100f; }
        public bool IsSameType(ItemData other) { return other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality; }
        public void Save(ZPackage pkg) { pkg.Write(m_shared.m_name); pkg.Write(m_stack); }

        public partial class SharedData
        {
            public bool m_questItem;
        }
    }
}

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_visible;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount;
    public GameObject m_dragGo;
    public void Awake() { instance = this; }
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public InventoryGrid ContainerGrid { get { return m_containerGrid; } }
    public static bool IsVisible() { return instance != null && instance.m_visible; }
    public void Hide() { m_visible = false; }
    public EffectList m_moveItemEffects = new EffectList();

    // Right click on a slot: the game uses the item.
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null && Player.m_localPlayer != null) { Player.m_localPlayer.EquipItem(item); }
    }

    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod) { }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null) { UnityEngine.Object.Destroy(m_dragGo); m_dragGo = null; }
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item != null) { m_dragGo = new GameObject("drag"); }
    }

    // A right click while carrying cancels the drag.
    public void UpdateItemDrag()
    {
        if (m_dragGo != null && ZInput.GetMouseButton(1)) { SetupDragItem(null, null, 1); }
    }

    public void UpdateCraftingPanel(bool focusView = false) { }
}

public partial class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }
    public Inventory m_inventory;
    public Inventory GetInventory() { return m_inventory; }
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (m_inventory.GetItemAt(pos.x, pos.y) is ItemDrop.ItemData at && !at.IsSameType(item)) { return false; }
        if (fromInventory == m_inventory && item.m_gridPos.x == pos.x && item.m_gridPos.y == pos.y) { return true; }
        fromInventory.RemoveItem(item, amount);
        return m_inventory.AddItem(item, amount, pos.x, pos.y);
    }
}

public partial class ZInput
{
    public static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
    public static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
    public static readonly HashSet<string> s_buttonsDown = new HashSet<string>();
    public static readonly HashSet<int> s_mouse = new HashSet<int>();
    public static bool GetKey(KeyCode key, bool logWarning = true) { return s_held.Contains(key); }
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) { return s_down.Contains(key); }
    public static bool GetButton(string name) { return s_buttonsDown.Contains(name); }
    public static bool GetButtonDown(string name) { return s_buttonsDown.Contains(name); }
    public static bool GetMouseButton(int button) { return s_mouse.Contains(button); }
    public static bool IsGamepadActive() { return false; }
    public static bool IsExclusiveGamepadActive() { return false; }
    public static bool IsTouchActive() { return false; }
}

public partial class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public UsageTagFlags m_usage;
    public bool m_removePiece;
    public bool m_repairPiece;
    public long m_creator;
    public long GetCreator() { return m_creator; }

    // The usage groups the build menu sorts by, as flags of m_usage.
    public static partial class PieceUsage
    {
        public const UsageTagFlags Structure = UsageTagFlags.Wall;
        public const UsageTagFlags Door = UsageTagFlags.Door;
    }
}

public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece> m_availablePieces = new List<Piece>();
}

// The build menu's list of pieces by usage tag.
public partial class ByUsagePieceList
{
    public string m_name;
    public ByUsagePieceList(string name) { m_name = name; }

    // tagIndex is the tag's position in UsageTagFlags' value list.
    public void GetAvailablePiecesWithTag(int tagIndex, PieceTable table, List<Piece> result)
    {
        var flag = (Piece.UsageTagFlags)Enum.GetValues(typeof(Piece.UsageTagFlags)).GetValue(tagIndex);
        foreach (Piece p in table.m_availablePieces) { if ((p.m_usage & flag) != 0) { result.Add(p); } }
    }
}

public partial class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
}

public partial class Door : MonoBehaviour
{
    public string m_name = "door";
    public bool m_checkGuardStone = true;
    public ZNetView m_nview;

    public string GetHoverText()
    {
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, false, false)) { return m_name + "\n$piece_noaccess"; }
        return m_name + "\n[E] $piece_door_open";
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) { return false; }
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) { return true; }
        ZDO z = (m_nview ?? GetComponent<ZNetView>())?.GetZDO();
        if (z != null) { z.Set(ZDOVars.s_state, z.GetInt(ZDOVars.s_state, 0) == 0 ? 1 : 0); }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return !m_checkGuardStone || PrivateArea.CheckAccess(transform.position, 0f, true, false);
    }
}

public partial class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public Piece m_piece;
    public bool m_enabled = true;
    public readonly List<long> m_permitted = new List<long>();

    public void Awake() { m_allAreas.Add(this); m_piece = GetComponent<Piece>(); }
    public void OnDestroy() { m_allAreas.Remove(this); }
    public bool IsEnabled() { return m_enabled; }
    public bool IsInside(Vector3 point, float radius) { return Vector3.Distance(transform.position, point) < m_radius + radius; }
    public bool IsPermitted(long playerID) { return m_permitted.Contains(playerID); }

    // The local player may act at point unless an enabled ward there belongs to someone else and does not permit them.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea a in m_allAreas)
        {
            if (!a.IsEnabled() || !a.IsInside(point, radius)) { continue; }
            if (a.m_piece != null && a.m_piece.GetCreator() == me) { continue; }
            if (!a.IsPermitted(me)) { return false; }
        }
        return true;
    }
}

public partial class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_aggravateRange;
    public bool m_tarPreventsPicking;
    public bool m_picked;
    public int GetEnabled { get { return m_picked ? 0 : 1; } }
    public bool GetPicked() { return m_picked; }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked || repeat) { return false; }
        m_picked = true;
        character?.GetInventory().AddItem(m_itemPrefab, m_amount);
        return true;
    }
}

public partial class EnvSetup
{
    public string m_name = "Clear";
    public bool m_isWet;
    public float m_windMin;
    public GameObject[] m_psystems = new GameObject[0];
}

public partial class EnvMan : MonoBehaviour
{
    public EnvSetup m_currentEnv = new EnvSetup();
    public EnvSetup GetCurrentEnvironment() { return m_currentEnv; }

    public static bool IsNight()
    {
        if (instance == null) { return false; }
        long day = instance.m_dayLengthSec;
        double t = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        double frac = t % day / day;
        return frac < 0.25 || frac > 0.75;
    }
}

public partial class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public float m_exploreRadius = 100f;
    public float m_minZoom = 0.01f;
    public void Awake() { instance = this; }
    public void UpdateMap(Player player, float dt, bool takeInput) { }
}

public partial class Aoe : MonoBehaviour
{
    public float m_damageSelf;
    public bool OnHit(Collider collider, Vector3 hitPoint) { return true; }
}

public partial class Projectile : MonoBehaviour
{
    public static GameObject FindHitObject(Collider collider)
    {
        if (collider == null) { return null; }
        ZNetView v = collider.GetComponentInParent<ZNetView>();
        return v != null ? v.gameObject : collider.gameObject;
    }
}

public partial class DropTable
{
    public partial struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    // Draws m_dropMin..m_dropMax entries by weight, after the m_dropChance coin.
    public List<GameObject> GetDropList()
    {
        var result = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) { return result; }
        var pool = new List<DropData>(m_drops);
        int n = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < n && pool.Count > 0; i++)
        {
            float total = 0f;
            foreach (DropData d in pool) { total += d.m_weight; }
            float pick = UnityEngine.Random.Range(0f, total);
            DropData got = pool[pool.Count - 1];
            foreach (DropData d in pool) { pick -= d.m_weight; if (pick <= 0f) { got = d; break; } }
            int stack = UnityEngine.Random.Range(got.m_stackMin, got.m_stackMax + 1);
            for (int k = 0; k < stack; k++) { result.Add(got.m_item); }
            if (m_oneOfEach) { pool.Remove(got); }
        }
        return result;
    }
}

public partial class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public partial class TreeBase : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public partial class TreeLog : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public partial class EffectList
{
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) { return new GameObject[0]; }
}

public partial class Switch : MonoBehaviour
{
    public bool Interact(Humanoid character, bool hold, bool alt) { return false; }
}

public partial class ArmorStand : MonoBehaviour
{
    public partial class ArmorStandSlot { public Switch m_switch; }
    public List<ArmorStandSlot> m_slots = new List<ArmorStandSlot>();
}

public partial class Floating : MonoBehaviour
{
    public bool m_inTar;
    public bool IsInTar() { return m_inTar; }
}

public partial class Tameable : MonoBehaviour
{
    public float m_tamingTime = 1800f;
    public void Awake() { }
}

public partial class Procreation : MonoBehaviour
{
    public int m_maxCreatures = 4;
    public void Awake() { }
}

public partial class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public static partial class Utils
{
    public static string GetPrefabName(GameObject go) { return GetPrefabName(go.name); }
}

public partial class ZNetScene : MonoBehaviour
{
    public void Destroy(GameObject go) { UnityEngine.Object.Destroy(go); }
}

public partial class MonsterAI : BaseAI
{
    public bool m_eventCreature;
    public void SetEventCreature(bool eventCreature) { m_eventCreature = eventCreature; }
    public bool IsEventCreature() { return m_eventCreature; }
}

public partial class CharacterDrop : MonoBehaviour
{
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        foreach (Drop d in m_drops)
        {
            if (d.m_prefab != null && UnityEngine.Random.value <= d.m_chance) { list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1))); }
        }
        return list;
    }
}

public partial class Container : MonoBehaviour
{
    public Inventory m_inventory = new Inventory("Chest", null, 5, 2);
    public Inventory GetInventory() { return m_inventory; }
    public bool CheckAccess(long playerID) { return true; }
}

// The game's settings dialog, Controls tab: key rows the player rebinds; OK keeps them, Back or
// Main menu leaves without them, Reset puts the defaults in the rows.
public partial class Settings : MonoBehaviour
{
    public static Settings instance;

    public partial class KeySetting
    {
        public string m_keyName;
        public string m_label;
        public string m_keys;
    }

    public List<KeySetting> m_keys = new List<KeySetting>();
    public void Awake() { instance = this; }
    public void Initialize() { }
    public void Ok() { }
    public void Back() { }
    public void Reset() { }
    public void MainMenu() { }

    // The player presses new keys on a row.
    public void SetKeys(string keyName, string keys) { KeySetting k = m_keys.Find(r => r.m_keyName == keyName); if (k != null) { k.m_keys = keys; } }
}
