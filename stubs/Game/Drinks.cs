// Stand-in for the game's members that the drinks, ships, raids, pets and size-mead parts reach.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class StatusEffect
{
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
}

public partial class HitData
{
    public partial struct DamageModifiers { }
}

public partial class Character
{
    public void UpdateHeatEffects(float dt) { }
}

public partial class StatusEffect
{
    public string m_name = "", m_category = "", m_tooltip = "", m_startMessage = "";
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public Sprite m_icon;
    public float m_ttl, m_time, m_cooldown;
    public StatusAttribute m_attributes;
    public Character m_character;

    public int NameHash() { return name.GetStableHashCode(); }
    public virtual bool IsDone() { return m_ttl > 0f && m_time > m_ttl; }
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public virtual void Setup(Character character) { m_character = character; }
    public virtual void Stop() { }
    public virtual void ResetTime() { m_time = 0f; }
    public StatusEffect Clone() { return (StatusEffect)MemberwiseClone(); }

    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifyEitrRegen(ref float eitrRegen) { }
    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
    public virtual void ModifyArmorMods(ref float armor) { }
    public virtual void ModifyFallDamage(float baseDamage, ref float damage) { }
    public virtual void ModifyNoise(float baseNoise, ref float noise) { }
    public virtual void ModifyStealth(float baseStealth, ref float stealth) { }
    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir) { }
    public virtual void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyHomeItemStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyTimedBlockBonus(ref float timedBlockBonus) { }
    public virtual void ModifyAdrenaline(float baseValue, ref float use) { }
    public virtual void ModifyStagger(float baseValue, ref float use) { }
    public virtual void ModifyWalkVelocity(ref Vector3 vel) { }
    public virtual void ModifyJump(Vector3 baseJump, ref Vector3 jump) { }
    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { }
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level) { }
    public virtual void ModifyRaiseSkill(Skills.SkillType skill, ref float value) { }
}

public partial class SE_Stats : StatusEffect
{
    public float m_healthPerTick, m_healthOverTime, m_healthUpFront, m_healthRegenMultiplier = 1f;
    public float m_staminaOverTime, m_staminaUpFront, m_staminaDrainPerSec, m_staminaRegenMultiplier = 1f;
    public float m_eitrOverTime, m_eitrUpFront, m_eitrRegenMultiplier = 1f;
    public float m_addMaxCarryWeight, m_addArmor, m_speedModifier, m_damageModifier = 1f, m_fallDamageModifier;
    public float m_jumpStaminaUseModifier, m_attackStaminaUseModifier, m_runStaminaDrainModifier;
    public float m_raiseSkillModifier, m_skillLevelModifier;
    public string m_pheromoneTarget;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
}

public partial class SE_Burning : SE_Stats { }
public partial class SE_Poison : SE_Stats { }
public partial class SE_Frost : StatusEffect { }
public partial class SE_Smoke : StatusEffect { }
public partial class SE_Puke : SE_Stats { }
public partial class SE_Harpooned : StatusEffect { }

// The effects on one character: added as copies, ticked, and dropped when done.
public partial class SEMan
{
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
    public static readonly int s_statusEffectEncumbered = "Encumbered".GetStableHashCode();
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public Character m_character;

    public SEMan(Character character) { m_character = character; }

    public List<StatusEffect> GetStatusEffects() { return m_statusEffects; }
    public bool HaveStatusEffect(int nameHash) { return GetStatusEffect(nameHash) != null; }
    public StatusEffect GetStatusEffect(int nameHash) { return m_statusEffects.Find(s => s.NameHash() == nameHash); }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int flags = 0)
    {
        if (statusEffect == null) { return null; }
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null) { if (resetTime) { have.ResetTime(); } return have; }
        StatusEffect se = statusEffect.Clone();
        se.m_time = 0f;
        se.Setup(m_character);
        m_statusEffects.Add(se);
        return se;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = 0)
    {
        return AddStatusEffect(ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null, resetTime, itemLevel, skillLevel);
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null) { return false; }
        se.Stop();
        m_statusEffects.Remove(se);
        return true;
    }

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) { se.Stop(); m_statusEffects.Remove(se); }
        }
    }

    public void ModifyHealthRegen(ref float regenMultiplier) { foreach (StatusEffect s in m_statusEffects) { s.ModifyHealthRegen(ref regenMultiplier); } }
    public void ModifyStaminaRegen(ref float staminaMultiplier) { foreach (StatusEffect s in m_statusEffects) { s.ModifyStaminaRegen(ref staminaMultiplier); } }
    public void ModifyEitrRegen(ref float eitrMultiplier) { foreach (StatusEffect s in m_statusEffects) { s.ModifyEitrRegen(ref eitrMultiplier); } }
    public void ModifyMaxCarryWeight(float baseLimit, ref float limit) { foreach (StatusEffect s in m_statusEffects) { s.ModifyMaxCarryWeight(baseLimit, ref limit); } }
    public void ModifyNoise(float baseNoise, ref float noise) { foreach (StatusEffect s in m_statusEffects) { s.ModifyNoise(baseNoise, ref noise); } }
    public void ModifyStealth(float baseStealth, ref float stealth) { foreach (StatusEffect s in m_statusEffects) { s.ModifyStealth(baseStealth, ref stealth); } }
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir, bool minZero = true) { foreach (StatusEffect s in m_statusEffects) { s.ModifyRunStaminaDrain(baseDrain, ref drain, dir); } }
    public void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { foreach (StatusEffect s in m_statusEffects) { s.ModifyJumpStaminaUsage(baseStaminaUse, ref staminaUse); } }
    public void ModifyFallDamage(float baseDamage, ref float damage) { foreach (StatusEffect s in m_statusEffects) { s.ModifyFallDamage(baseDamage, ref damage); } }
    public void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { foreach (StatusEffect s in m_statusEffects) { s.ModifySpeed(baseSpeed, ref speed, character, dir); } }
}

public partial class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }

    public struct DamageModPair { public DamageType m_type; public DamageModifier m_modifier; }

    public partial struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    public partial struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() { return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit; }
        public void Modify(float m) { m_damage *= m; m_blunt *= m; m_slash *= m; m_pierce *= m; m_chop *= m; m_pickaxe *= m; m_fire *= m; m_frost *= m; m_lightning *= m; m_poison *= m; m_spirit *= m; }
    }

    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public ZDOID m_attacker;
    public short m_toolTier;
    public HitType m_hitType;

    public float GetTotalDamage() { return m_damage.GetTotalDamage(); }
    public void ApplyModifier(float multiplier) { m_damage.Modify(multiplier); }

    public Character GetAttacker()
    {
        if (m_attacker.IsNone()) { return null; }
        foreach (Character c in Character.GetAllCharacters()) { if (c.GetZDOID() == m_attacker) { return c; } }
        return null;
    }
}

public partial struct ZDOID
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);
    public long UserID { get; private set; }
    public uint ID { get; private set; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() { return UserID == 0L && ID == 0U; }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.UserID == b.UserID && a.ID == b.ID; }
    public static bool operator !=(ZDOID a, ZDOID b) { return !(a == b); }
    public override bool Equals(object o) { return o is ZDOID z && z == this; }
    public override int GetHashCode() { return UserID.GetHashCode() ^ ID.GetHashCode(); }
    public override string ToString() { return UserID + ":" + ID; }
}

public partial struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public static partial class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_content = "Content".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
}

public partial class ZDOExtraData
{
    public enum ConnectionType { None, Portal, SyncTransform, Spawned }
}

// Values by key hash, with an owner and a place; the data revision counts writes.
public partial class ZDO
{
    public ZDOID m_uid;
    public uint DataRevision;
    private long m_owner;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    public readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    private void Put(int hash, object v) { m_values[hash] = v; DataRevision++; }
    private T Get<T>(int hash, T d) { return m_values.TryGetValue(hash, out object v) && v is T t ? t : d; }
    public void Set(string name, float v) { Put(name.GetStableHashCode(), v); }
    public void Set(string name, int v) { Put(name.GetStableHashCode(), v); }
    public void Set(string name, string v) { Put(name.GetStableHashCode(), v); }
    public void Set(string name, bool v) { Put(name.GetStableHashCode(), v); }
    public void Set(int hash, float v) { Put(hash, v); }
    public void Set(int hash, int v, bool okForNotOwner = false) { Put(hash, v); }
    public void Set(int hash, long v) { Put(hash, v); }
    public void Set(int hash, bool v) { Put(hash, v); }
    public void Set(int hash, string v) { Put(hash, v); }
    public void Set(int hash, byte[] v) { Put(hash, v); }
    public float GetFloat(string name, float d = 0f) { return Get(name.GetStableHashCode(), d); }
    public float GetFloat(int hash, float d = 0f) { return Get(hash, d); }
    public int GetInt(string name, int d = 0) { return Get(name.GetStableHashCode(), d); }
    public int GetInt(int hash, int d = 0) { return Get(hash, d); }
    public long GetLong(int hash, long d = 0L) { return Get(hash, d); }
    public bool GetBool(int hash, bool d = false) { return Get(hash, d); }
    public string GetString(int hash, string d = "") { return Get(hash, d); }
    public string GetString(string name, string d = "") { return Get(name.GetStableHashCode(), d); }
    public byte[] GetByteArray(int hash, byte[] d = null) { return Get(hash, d); }
    public long GetOwner() { return m_owner; }
    public bool HasOwner() { return m_owner != 0L; }
    public bool IsOwner() { return m_owner == ZDOMan.GetSessionID(); }
    public void SetOwner(long uid) { m_owner = uid; }
    public Vector3 GetPosition() { return m_position; }
    public void SetPosition(Vector3 pos) { m_position = pos; }
    public Quaternion GetRotation() { return m_rotation; }
    public void SetRotation(Quaternion rot) { m_rotation = rot; }
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) { m_connections[type] = target; }
}

// The one machine's ZDOs by id.
public partial class ZDOMan
{
    public static ZDOMan instance = new ZDOMan();
    private static readonly long s_session = 1L;
    private uint m_nextUid = 1U;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public static long GetSessionID() { return s_session; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var z = new ZDO { m_uid = new ZDOID(s_session, m_nextUid++), m_prefab = prefabHash };
        z.SetPosition(position);
        z.SetOwner(s_session);
        m_objectsByID[z.m_uid] = z;
        return z;
    }

    public ZDO GetZDO(ZDOID id) { return id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO z) ? z : null; }
    public void DestroyZDO(ZDO zdo) { if (zdo != null) { m_objectsByID.Remove(zdo.m_uid); } }
    public void ForceSendZDO(ZDOID id) { }
}

// Bytes written and read back in order.
public partial class ZPackage
{
    private readonly System.IO.MemoryStream m_stream;
    private readonly System.IO.BinaryWriter m_writer;
    private readonly System.IO.BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new System.IO.MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new System.IO.BinaryWriter(m_stream);
        m_reader = new System.IO.BinaryReader(m_stream);
    }

    public void Write(int v) { m_writer.Write(v); }
    public void Write(long v) { m_writer.Write(v); }
    public void Write(uint v) { m_writer.Write(v); }
    public void Write(float v) { m_writer.Write(v); }
    public void Write(bool v) { m_writer.Write(v); }
    public void Write(string v) { m_writer.Write(v ?? ""); }
    public void Write(ZDOID v) { Write(v.UserID); Write(v.ID); }
    public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
    public void Write(Quaternion v) { Write(v.x); Write(v.y); Write(v.z); Write(v.w); }
    public int ReadInt() { return m_reader.ReadInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public uint ReadUInt() { return m_reader.ReadUInt32(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public string ReadString() { return m_reader.ReadString(); }
    public ZDOID ReadZDOID() { long u = ReadLong(); return new ZDOID(u, ReadUInt()); }
    public Vector3 ReadVector3() { return new Vector3(ReadSingle(), ReadSingle(), ReadSingle()); }
    public Quaternion ReadQuaternion() { return new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle()); }
    public byte[] GetArray() { return m_stream.ToArray(); }
    public int GetPos() { return (int)m_stream.Position; }
    public int Size() { return (int)m_stream.Length; }
    public void SetPos(int pos) { m_stream.Position = pos; }
}

public partial class ZNetView
{
    public static bool m_forceDisableInit;
    public bool IsOwner() { return m_zdo != null && m_zdo.IsOwner(); }
    public void ClaimOwnership() { if (m_zdo != null) { m_zdo.SetOwner(ZDOMan.GetSessionID()); } }
}

public partial class ZNetScene
{
    public ZNetView FindInstance(ZDO zdo)
    {
        if (zdo == null) { return null; }
        foreach (ZNetView v in UnityEngine.Object.FindObjectsOfType<ZNetView>()) { if (v.GetZDO() == zdo) { return v; } }
        return null;
    }

    public bool IsAreaReady(Vector3 point) { return true; }
    public void Destroy(GameObject go) { if (go != null) { ZDOMan.instance.DestroyZDO(go.GetComponent<ZNetView>()?.GetZDO()); UnityEngine.Object.Destroy(go); } }
}

public partial class ZNet
{
    public partial struct PlayerInfo { public string m_name; public long m_userID; public ZDOID m_characterID; public Vector3 m_position; }
    public List<PlayerInfo> m_players = new List<PlayerInfo>();
    public List<PlayerInfo> GetPlayerList() { return m_players; }
    public DateTime GetTime() { return new DateTime(2000, 1, 1).AddSeconds(m_netTime); }
    public bool IsDedicated() { return false; }
}

public partial class ObjectDB
{
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public StatusEffect GetStatusEffect(int nameHash) { return m_StatusEffects.Find(s => s != null && s.NameHash() == nameHash); }
    public void UpdateRegisters() { }
}

public static partial class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b) { float x = a.x - b.x, z = a.z - b.z; return Mathf.Sqrt(x * x + z * z); }
}

public partial class Localization
{
    public static Localization instance = new Localization();
    public string Localize(string text) { return text; }
}

public static partial class CinematicsManager { public static bool IsPlaying() { return false; } }
public partial class Menu : MonoBehaviour { public static bool IsVisible() { return false; } }
public partial class StoreGui : MonoBehaviour { public static bool IsVisible() { return false; } }
public partial class TextInput : MonoBehaviour { public static bool IsVisible() { return false; } }
public partial class InventoryGui { public static bool IsVisible() { return false; } }
public partial class Minimap { public static bool IsOpen() { return false; } }
public partial class Console { public static bool IsVisible() { return false; } }

[Flags] public enum LiquidType { Water = 0, Tar = 1, All = 10 }

public partial class Floating : MonoBehaviour
{
    // Only the sea: its level where there is one, else far below.
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
    }
}

// The ground is flat at m_groundHeight unless a test says otherwise; the sea is at m_waterLevel.
public partial class ZoneSystem
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public float m_groundHeight = 32f;
    public readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() { instance = this; }
    public float GetGroundHeight(Vector3 p) { return m_groundHeight; }
    public bool GetGroundHeight(Vector3 p, out float height) { height = m_groundHeight; return true; }
    public List<string> GetGlobalKeys() { return new List<string>(m_globalKeys); }
    public void SetGlobalKey(string name) { m_globalKeys.Add(name.ToLowerInvariant()); }
    public void RemoveGlobalKey(string name) { m_globalKeys.Remove(name.ToLowerInvariant()); }
    public bool GetGlobalKey(string name) { return m_globalKeys.Contains(name.ToLowerInvariant()); }
}

public partial class WorldGenerator
{
    public static WorldGenerator instance = new WorldGenerator();
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public float GetHeight(float wx, float wy) { return ZoneSystem.instance != null ? ZoneSystem.instance.m_groundHeight : 32f; }
    public Heightmap.Biome GetBiome(Vector3 point) { return m_biome; }
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) { return m_biome; }
}

public partial class Heightmap
{
    public float m_scale = 1f;
    public static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    private void Awake() { s_heightmaps.Add(this); }
    private void OnDestroy() { s_heightmaps.Remove(this); }
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps) { heightmaps.AddRange(s_heightmaps); }
    public TerrainComp GetAndCreateTerrainCompiler() { return GetComponent<TerrainComp>() ?? gameObject.AddComponent<TerrainComp>(); }
    public void Poke(bool delayed, bool forceBuild = false) { }
}

public partial class TerrainComp
{
    public float[] m_levelDelta = new float[0], m_smoothDelta = new float[0];
    public bool[] m_modifiedHeight = new bool[0];
    public int m_width = 64, m_operations;
    public Heightmap m_hmap;
    public void Save(bool clearUndo) { }
}

public partial class EnvSetup { public string m_name = ""; }

public partial class EnvMan
{
    public string m_debugEnv = "";
    public bool m_debugWind;
    public float m_debugWindAngle, m_debugWindIntensity = 1f;
    public Vector4 m_wind = new Vector4(0f, 0f, 1f, 0.5f), m_windDir1 = new Vector4(0f, 0f, 1f, 0.5f), m_windDir2 = new Vector4(0f, 0f, 1f, 0.5f);
    public float m_windTransitionTimer = -1f;
    public EnvSetup m_currentEnv = new EnvSetup { m_name = "Clear" };

    public EnvSetup GetCurrentEnvironment() { return m_currentEnv; }
    public float GetWindIntensity() { return m_debugWind ? m_debugWindIntensity : m_wind.w; }

    public Vector3 GetWindDir()
    {
        if (!m_debugWind) { return new Vector3(m_wind.x, 0f, m_wind.z); }
        return Quaternion.Euler(0f, m_debugWindAngle, 0f) * Vector3.forward;
    }

    public void SetDebugWind(float angle, float intensity) { m_debugWind = true; m_debugWindAngle = angle; m_debugWindIntensity = Mathf.Clamp01(intensity); }
    public void ResetDebugWind() { m_debugWind = false; }
}

public partial class GameCamera
{
    public static GameCamera instance;
    public float m_distance = 4f, m_shipCameraTilt;
    public bool m_freeFly;
    public HeatDistortImageEffect m_heatDistortImageEffect;

    private void Awake() { instance = this; m_heatDistortImageEffect = gameObject.AddComponent<HeatDistortImageEffect>(); }
    private void OnDestroy() { if (instance == this) { instance = null; } }

    // Follows the local player from behind at m_distance.
    private void LateUpdate()
    {
        Player p = Player.m_localPlayer;
        if (p == null) { return; }
        GetCameraPosition(Time.deltaTime, out Vector3 pos, out Quaternion rot);
        transform.position = pos;
        transform.rotation = rot;
    }

    private void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Player p = Player.m_localPlayer;
        rot = p != null ? p.transform.rotation : Quaternion.identity;
        pos = (p != null ? p.transform.position : Vector3.zero) + Vector3.up * 2f - (rot * Vector3.forward) * m_distance;
    }
}

public partial class CameraEffects
{
    public static CameraEffects instance;
    public UnityEngine.PostProcessing.PostProcessingBehaviour m_postProcessing;
    private void Awake() { instance = this; m_postProcessing = gameObject.AddComponent<UnityEngine.PostProcessing.PostProcessingBehaviour>(); }
    private void LateUpdate() { }
}

public partial class HeatDistortImageEffect : MonoBehaviour { public float m_intensity; }
public partial class PlayerController : MonoBehaviour { }
public partial class TeleportWorldTrigger : MonoBehaviour { }
public partial class LightLod : MonoBehaviour { }
public partial class LightFlicker : MonoBehaviour { }
public partial class CamShaker : MonoBehaviour { }

public partial class EffectArea
{
    public Type m_type;
    public static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    private void Awake() { s_allAreas.Add(this); }
    private void OnDestroy() { s_allAreas.Remove(this); }

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea a in s_allAreas)
        {
            if (a && (a.m_type & type) != 0 && Vector3.Distance(a.transform.position, p) <= 3f + radius) { return a; }
        }
        return null;
    }
}

public partial class ZSFX
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    private float m_volumeModifier = 1f;
    public float GetVolumeModifier() { return m_volumeModifier; }
    public void SetVolumeModifier(float v) { m_volumeModifier = v; }
}

public partial class CraftingStation { public string m_name = ""; }

public partial class Piece
{
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public partial class Requirement { public bool m_upgraderResource; }
}

public partial class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece> m_availablePieces = new List<Piece>();
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost) { }
}

public partial class Recipe { public bool m_noCraftOnlyUpgrade; }

public partial class ItemDrop
{
    public partial class ItemData
    {
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public partial class SharedData
        {
            public int m_value;
            public bool m_teleportable = true;
            public float m_food, m_foodStamina, m_foodEitr, m_foodBurnTime, m_foodRegen;
        }
    }

    // A stack lying in the world, as the game drops it.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = item.m_dropPrefab ?? (ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(item.m_shared.m_name)) : null);
        GameObject go = prefab != null ? UnityEngine.Object.Instantiate(prefab, position, rotation) : new GameObject("ItemDrop");
        ItemDrop d = go.GetComponent<ItemDrop>() ?? go.AddComponent<ItemDrop>();
        d.m_itemData = item.Clone();
        d.m_itemData.m_stack = amount > 0 ? amount : item.m_stack;
        go.transform.position = position;
        return d;
    }
}

// A grid of item stacks.
public partial class Inventory
{
    public string m_name;
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public int GetWidth() { return m_width; }
    public int GetHeight() { return m_height; }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public float GetTotalWeight() { float w = 0f; foreach (ItemDrop.ItemData d in m_inventory) { w += d.m_shared.m_weight * d.m_stack; } return w; }
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false) { return m_inventory.Find(d => Named(d, name, isPrefabName) && (quality < 0 || d.m_quality == quality)); }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (ItemDrop.ItemData d in m_inventory) { if ((name == null || Named(d, name, false)) && (quality < 0 || d.m_quality == quality)) { n += d.m_stack; } }
        return n;
    }

    private static bool Named(ItemDrop.ItemData d, string name, bool prefab)
    {
        return prefab ? d.m_dropPrefab != null && d.m_dropPrefab.name == name : d.m_shared.m_name == name;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height || m_inventory.Exists(d => d.m_gridPos.x == pos.x && d.m_gridPos.y == pos.y)) { return false; }
        item.m_gridPos = pos;
        m_inventory.Add(item);
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        for (int y = 0; y < m_height; y++) { for (int x = 0; x < m_width; x++) { if (AddItem(item, new Vector2i(x, y))) { return true; } } }
        return false;
    }

    // A new stack of the named item prefab, at the first free slot.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool worldLevel = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null) { return null; }
        ItemDrop.ItemData d = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        d.m_dropPrefab = prefab;
        d.m_stack = stack;
        d.m_quality = quality;
        return AddItem(d) ? d : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item) { return m_inventory.Remove(item); }

    public bool RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData d in m_inventory.ToArray())
        {
            if (amount <= 0) { break; }
            if (d.m_shared.m_name != name) { continue; }
            int take = Math.Min(d.m_stack, amount);
            d.m_stack -= take;
            amount -= take;
            if (d.m_stack <= 0) { m_inventory.Remove(d); }
        }
        return amount <= 0;
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData d in m_inventory)
        {
            pkg.Write(d.m_dropPrefab != null ? d.m_dropPrefab.name : "");
            pkg.Write(d.m_stack);
            pkg.Write(d.m_gridPos.x);
            pkg.Write(d.m_gridPos.y);
            pkg.Write(d.m_customData.Count);
            foreach (KeyValuePair<string, string> kv in d.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }
    }

    // Stacks that do not fit the grid are lost, as in the game.
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        if (pkg.Size() == 0) { return; }
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt(), x = pkg.ReadInt(), y = pkg.ReadInt(), c = pkg.ReadInt();
            var custom = new Dictionary<string, string>();
            for (int j = 0; j < c; j++) { custom[pkg.ReadString()] = pkg.ReadString(); }
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (prefab == null) { continue; }
            ItemDrop.ItemData d = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            d.m_dropPrefab = prefab;
            d.m_stack = stack;
            d.m_customData = custom;
            AddItem(d, new Vector2i(x, y));
        }
    }
}

public partial class Container
{
    public int m_width = 3, m_height = 2;
    public uint m_lastRevision = uint.MaxValue;
    public bool m_inUse;
    public Inventory m_inventory;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_inventory = new Inventory("Container", null, m_width, m_height);
    }

    private void Update() { if (m_nview != null && m_nview.IsValid()) { Load(); } }

    public Inventory GetInventory() { return m_inventory; }
    public bool IsInUse() { return m_inUse; }

    // Reads the stored items when the ZDO holds a revision this container has not loaded.
    private bool Load()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) { return false; }
        byte[] data = zdo.GetByteArray(ZDOVars.s_items);
        if (data != null) { m_inventory.Load(new ZPackage(data)); }
        m_lastRevision = zdo.DataRevision;
        return true;
    }
}

public partial class WearNTear
{
    public float m_health = 100f;
    public HitData.DamageModifiers m_damages;
    public bool m_noRoofWear = true;
    public ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    // A hit is handed to the owner's RPC, which applies it.
    public void Damage(HitData hit) { RPC_Damage(0L, hit); }

    public void RPC_Damage(long sender, HitData hit)
    {
        float h = (m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health) - hit.GetTotalDamage();
        if (m_nview != null && m_nview.IsValid()) { m_nview.GetZDO().Set(ZDOVars.s_health, h); }
    }
}

public partial class Fermenter
{
    public class ItemConversion { public ItemDrop m_from, m_to; public int m_producedItems = 4; }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public float m_fermentationDuration = 2400f, m_tapDelay = 1.5f;
    public Transform m_outputPoint;
    public ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); m_outputPoint = m_outputPoint ?? transform; }

    private ItemConversion GetItemConversion(string itemName) { return m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == itemName); }
    private string Content() { return m_nview.GetZDO().GetString(ZDOVars.s_content, ""); }

    // Empty, Fermenting or Ready, by the clock since the content went in.
    private int GetStatus()
    {
        if (Content() == "") { return 0; }
        double start = new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_startTime, 0L)).Subtract(new DateTime(2000, 1, 1)).TotalSeconds;
        return ZNet.instance.GetTimeSeconds() - start >= m_fermentationDuration ? 2 : 1;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (Content() != "" || item.m_dropPrefab == null || GetItemConversion(item.m_dropPrefab.name) == null) { return false; }
        user.GetInventory().RemoveItem(item.m_shared.m_name, 1);
        m_nview.GetZDO().Set(ZDOVars.s_content, item.m_dropPrefab.name);
        m_nview.GetZDO().Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
        return true;
    }

    // A ready batch comes out at the output point.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (GetStatus() != 2) { return false; }
        ItemConversion c = GetItemConversion(Content());
        m_nview.GetZDO().Set(ZDOVars.s_content, "");
        m_nview.GetZDO().Set(ZDOVars.s_startTime, 0L);
        if (c == null) { return false; }
        for (int i = 0; i < c.m_producedItems; i++) { UnityEngine.Object.Instantiate(c.m_to.gameObject, m_outputPoint.position, Quaternion.identity); }
        return true;
    }
}

public partial class SpawnSystem { public partial class SpawnData { public string m_name = ""; public GameObject m_prefab; public bool m_enabled = true; public int m_maxLevel = 1, m_minLevel = 1; } }

public partial class RandomEvent
{
    public string m_name = "", m_startMessage = "", m_endMessage = "", m_forceMusic = "", m_forceEnvironment = "";
    public bool m_enabled = true, m_random = true, m_devDisabled, m_nearBaseOnly = true, m_pauseIfNoPlayerInArea = true;
    public float m_duration = 60f, m_eventRange = 60f, m_standaloneInterval, m_standaloneChance, m_spawnerDelay;
    public Heightmap.Biome m_biome;
    public List<string> m_requiredGlobalKeys = new List<string>(), m_notRequiredGlobalKeys = new List<string>();
    public List<string> m_altRequiredKnownItems = new List<string>(), m_altRequiredNotKnownItems = new List<string>();
    public List<string> m_altRequiredPlayerKeysAny = new List<string>(), m_altRequiredPlayerKeysAll = new List<string>(), m_altNotRequiredPlayerKeys = new List<string>();
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
    public AnimationCurve m_cameraShakeCurve;
    public Vector3 m_pos;
}

public partial class RandEventSystem
{
    public static RandEventSystem instance;
    public List<RandomEvent> m_events = new List<RandomEvent>();
    public RandomEvent m_randomEvent;

    private void Awake() { instance = this; }
    private void Start() { }
    private void OnDestroy() { if (instance == this) { instance = null; } }

    // Every enabled random event, at the first player's place.
    private List<KeyValuePair<RandomEvent, Vector3>> GetPossibleRandomEvents()
    {
        var list = new List<KeyValuePair<RandomEvent, Vector3>>();
        Vector3 at = Player.s_players.Count > 0 ? Player.s_players[0].transform.position : Vector3.zero;
        foreach (RandomEvent e in m_events) { if (e.m_enabled && e.m_random) { list.Add(new KeyValuePair<RandomEvent, Vector3>(e, at)); } }
        return list;
    }

    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        m_randomEvent = ev;
        if (ev != null) { ev.m_pos = pos; }
    }

    public RandomEvent GetCurrentRandomEvent() { return m_randomEvent; }
}

public partial class Character
{
    public static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public float m_health = 100f, m_maxHealth = 100f, m_swimDepth = 1.5f;
    public bool m_tamed, m_flying, m_swimming, m_onGround = true, m_dead;
    public Vector3 m_moveDir;
    public int InNumShipVolumes;
    public SEMan m_seman;
    public ZNetView m_nview;

    private void OnEnable() { if (!s_characters.Contains(this)) { s_characters.Add(this); } m_nview = GetComponent<ZNetView>(); }
    private void OnDisable() { s_characters.Remove(this); }
    private void FixedUpdate() { CustomFixedUpdate(Time.deltaTime); }

    public virtual void CustomFixedUpdate(float dt) { GetSEMan().Update(dt); }

    public static List<Character> GetAllCharacters() { return s_characters; }
    public SEMan GetSEMan() { return m_seman ?? (m_seman = new SEMan(this)); }
    public ZDOID GetZDOID() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None; }
    public virtual bool IsPlayer() { return false; }
    public bool IsTamed() { return m_tamed || (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed)); }
    public void SetTamed(bool tamed) { m_tamed = tamed; if (m_nview != null && m_nview.IsValid()) { m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed); } }
    public float GetHealth() { return m_health; }
    public void SetHealth(float health) { m_health = Mathf.Min(health, GetMaxHealth()); }
    public virtual float GetMaxHealth() { return m_maxHealth; }
    public virtual bool IsDead() { return m_dead; }
    public bool IsFlying() { return m_flying; }
    public bool IsSwimming() { return m_swimming; }
    public bool IsOnGround() { return m_onGround; }
    public Vector3 GetMoveDir() { return m_moveDir; }
    public Vector3 GetCenterPoint() { return transform.position + Vector3.up; }

    public Ship GetStandingOnShip()
    {
        foreach (Ship s in UnityEngine.Object.FindObjectsOfType<Ship>()) { if (s.Holds(transform.position)) { return s; } }
        return null;
    }

    // Damage after the modifier, health at zero is death.
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead()) { return; }
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) { m_health = 0f; OnDeath(); }
    }

    protected virtual void OnDeath() { m_dead = true; }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool showInLog = false)
    {
        if (MessageHud.instance != null) { MessageHud.instance.ShowMessage(type, msg); }
    }
}

public partial class Humanoid
{
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public Inventory GetInventory() { return m_inventory; }
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) { item.m_equipped = true; return true; }
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) { if (item != null) { item.m_equipped = false; } }
}

public partial class Skills
{
    public class SkillDef { public SkillType m_skill; }
    public class Skill { public SkillDef m_info = new SkillDef(); public float m_level; }
    public readonly List<Skill> m_skills = new List<Skill>();
    public List<Skill> GetSkillList() { return m_skills; }
    public void OnDeath() { foreach (Skill s in m_skills) { s.m_level *= 0.95f; } }
}

public partial class Player
{
    public class Food { public ItemDrop.ItemData m_item; public float m_time, m_health, m_stamina, m_eitr; }

    public List<Food> m_foods = new List<Food>();
    public string m_playerName = "Stranger";
    public long m_playerID = 1L;
    public bool m_godMode, m_ghostMode, m_attached, m_attachedToShip, m_debugFly, m_placeMode, m_inCutscene, m_inWater;
    public bool m_teleporting, m_distantTeleport;
    public float m_teleportTimer;
    public Vector3 m_teleportTargetPos;
    public Quaternion m_teleportTargetRot;
    public float m_maxCarryWeight = 300f, m_baseStamina = 50f;
    public Ship m_controlledShip;
    public CraftingStation m_currentStation;
    public PieceTable m_buildPieces;
    public Skills m_skills;
    public readonly HashSet<string> m_knownRecipes = new HashSet<string>();

    public override bool IsPlayer() { return true; }
    public static List<Player> GetAllPlayers() { return s_players; }
    public string GetPlayerName() { return m_playerName; }
    public long GetPlayerID() { return m_playerID; }
    public List<Food> GetFoods() { return m_foods; }
    public Skills GetSkills() { return m_skills ?? (m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>()); }
    public void SetGodMode(bool godMode) { m_godMode = godMode; }
    public bool InGodMode() { return m_godMode; }
    public void SetGhostMode(bool ghostmode) { m_ghostMode = ghostmode; }
    public bool InGhostMode() { return m_ghostMode; }
    public bool IsAttached() { return m_attached; }
    public void AttachStop() { m_attached = false; m_attachedToShip = false; }
    public bool IsAttachedToShip() { return m_attachedToShip; }
    public Ship GetControlledShip() { return m_controlledShip; }
    public bool InPlaceMode() { return m_placeMode; }
    public bool InCutscene() { return m_inCutscene; }
    public bool IsDebugFlying() { return m_debugFly; }
    public bool InWater() { return m_inWater; }
    public float GetMaxCarryWeight() { float w = m_maxCarryWeight; GetSEMan().ModifyMaxCarryWeight(m_maxCarryWeight, ref w); return w; }
    public bool IsEncumbered() { return GetInventory().GetTotalWeight() > GetMaxCarryWeight(); }
    public bool IsTeleporting() { return m_teleporting; }
    public bool IsTeleportable(bool showMessage = false) { return GetInventory().GetAllItems().TrueForAll(d => d.m_shared.m_teleportable); }
    public void SetCraftingStation(CraftingStation station) { m_currentStation = station; }
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge) { m_moveDir = movedir; }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) { return false; }
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    // The player moves a second into the teleport and is done a second later.
    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting) { return; }
        float was = m_teleportTimer;
        m_teleportTimer += dt;
        if (was < 1f && m_teleportTimer >= 1f) { transform.position = m_teleportTargetPos; transform.rotation = m_teleportTargetRot; }
        if (m_teleportTimer >= 2f) { m_teleporting = false; }
    }

    private void Update()
    {
        UpdateTeleport(Time.deltaTime);
        UpdateEnvStatusEffects(Time.deltaTime);
        foreach (Food f in m_foods.ToArray()) { f.m_time -= Time.deltaTime; if (f.m_time <= 0f) { m_foods.Remove(f); } }
    }

    private void UpdateEnvStatusEffects(float dt) { }

    private void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = 25f;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Food f in m_foods) { hp += f.m_health; stamina += f.m_stamina; eitr += f.m_eitr; }
    }

    public override float GetMaxHealth() { GetTotalFoodValue(out float hp, out _, out _); return hp; }

    // Refused while an effect of the same category runs.
    public bool CanConsumeItem(ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        StatusEffect se = item.m_shared.m_consumeStatusEffect;
        if (se == null || string.IsNullOrEmpty(se.m_category)) { return true; }
        return !GetSEMan().GetStatusEffects().Exists(s => s.m_category == se.m_category);
    }

    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (!CanConsumeItem(item, checkWorldLevel)) { return false; }
        if (item.m_shared.m_consumeStatusEffect != null) { GetSEMan().AddStatusEffect(item.m_shared.m_consumeStatusEffect, true); }
        if (item.m_shared.m_food > 0f) { m_foods.Add(new Food { m_item = item, m_time = item.m_shared.m_foodBurnTime, m_health = item.m_shared.m_food, m_stamina = item.m_shared.m_foodStamina, m_eitr = item.m_shared.m_foodEitr }); }
        inventory.RemoveItem(item.m_shared.m_name, 1);
        return true;
    }

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (recipe.m_craftingStation != null && (m_currentStation == null || m_currentStation.m_name != recipe.m_craftingStation.m_name)) { return false; }
        foreach (Piece.Requirement r in recipe.m_resources)
        {
            if (r.m_resItem != null && GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount * amount) { return false; }
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement r in requirements) { if (r.m_resItem != null) { GetInventory().RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount * multiplier); } }
    }

    private void GetAvailableRecipes(ref List<Recipe> available)
    {
        if (ObjectDB.instance == null) { return; }
        foreach (Recipe r in ObjectDB.instance.m_recipes) { if (r.m_enabled && r.m_item != null) { available.Add(r); } }
    }

    private void AddKnownPiece(Piece piece) { m_knownRecipes.Add(piece.gameObject.name); }

    private void UpdateAvailablePiecesList()
    {
        if (m_buildPieces != null) { m_buildPieces.UpdateAvailable(m_knownRecipes, this, false, false); }
    }
}

public partial class Tameable
{
    public bool m_haveRider;
    public bool HaveRider() { return m_haveRider; }
    private void RPC_Command(long sender, ZDOID characterID, bool message) { }
}

public partial class Pathfinding
{
    public enum AgentType { None, Humanoid, TrollSize, HugeSize, HorseSize, HumanoidNoSwim, HumanoidAvoidWater, Fish, HumanoidBig, BigFish, GoblinBruteSize, HumanoidBigNoSwim, Abomination, SeekerQueen }

    public class AgentSettings
    {
        public AgentType m_agentType;
        public UnityEngine.AI.NavMeshBuildSettings m_build;
    }

    public static Pathfinding instance;
    public List<AgentSettings> m_agentSettings = new List<AgentSettings>();

    private void Awake() { instance = this; SetupAgents(); }

    private void SetupAgents()
    {
        m_agentSettings.Clear();
        foreach (AgentType t in Enum.GetValues(typeof(AgentType)))
        {
            if (t == AgentType.None) { continue; }
            var b = new UnityEngine.AI.NavMeshBuildSettings { agentClimb = 0.4f, agentHeight = 2f };
            m_agentSettings.Add(new AgentSettings { m_agentType = t, m_build = b });
        }
    }
}

public partial class BaseAI
{
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public List<Vector3> m_path = new List<Vector3>();
    public bool m_lastFindPathResult;
    public Character m_character;

    private void FixedUpdate() { UpdateAI(Time.deltaTime); }
    public virtual bool UpdateAI(float dt) { return true; }
    public void StopMoving() { m_path.Clear(); Character c = GetComponent<Character>(); if (c != null) { c.m_moveDir = Vector3.zero; } }
}

public partial class MonsterAI
{
    public GameObject m_follow;
    public void SetFollowTarget(GameObject go) { m_follow = go; }
    public GameObject GetFollowTarget() { return m_follow; }
    public override bool UpdateAI(float dt) { return base.UpdateAI(dt); }
}

public partial class TeleportWorld
{
    public float m_exitDistance = 1f;
    public ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    // To the linked portal, in front of it.
    public void Teleport(Player player)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.GetZDO().m_connections.TryGetValue(ZDOExtraData.ConnectionType.Portal, out ZDOID id)) { return; }
        ZDO target = ZDOMan.instance.GetZDO(id);
        if (target == null) { return; }
        if (!player.IsTeleportable()) { player.Message(MessageHud.MessageType.Center, "$msg_noteleport"); return; }
        Quaternion rot = target.GetRotation();
        player.TeleportTo(target.GetPosition() + rot * Vector3.forward * m_exitDistance + Vector3.up, rot, true);
    }
}

public partial class Ship
{
    public enum Speed { Stop, Back, Slow, Half, Full }

    public static readonly List<Ship> s_currentShips = new List<Ship>();
    public float m_sailForceOffset, m_sailForceFactor = 0.1f, m_rudderSpeed = 0.5f, m_stearForceOffset = -10f, m_stearForce = 0.5f, m_stearVelForceFactor = 0.1f;
    public float m_backwardForce = 50f, m_rudderRotationMax = 30f, m_minWaterImpactForce = 2.5f, m_minWaterImpactInterval = 2f, m_waterImpactDamage = 10f;
    public float m_upsideDownDmgInterval = 1f, m_upsideDownDmg = 20f, m_forceDistance = 1f, m_force = 0.5f, m_damping = 0.05f, m_dampingSideway = 0.05f, m_dampingForward = 0.01f, m_angularDamping = 0.01f;
    public float m_disableLevel = -0.5f;
    public bool m_ashlandsReady;
    public BoxCollider m_floatCollider;
    public Speed m_speed;
    public Vector3 m_sailForce, m_windChangeVelocity;
    public List<Player> m_players = new List<Player>();
    public ZNetView m_nview;
    public Rigidbody m_body;

    private void Awake() { m_nview = GetComponent<ZNetView>(); m_body = GetComponent<Rigidbody>(); s_currentShips.Add(this); }
    private void OnDisable() { s_currentShips.Remove(this); }
    private void FixedUpdate() { CustomFixedUpdate(Time.deltaTime); }

    public bool IsOwner() { return m_nview != null && m_nview.IsOwner(); }
    public Speed GetSpeedSetting() { return m_speed; }
    public bool IsPlayerInBoat(Player player) { return m_players.Contains(player); }
    public static Ship GetLocalShip() { return Player.m_localPlayer != null ? Player.m_localPlayer.GetStandingOnShip() : null; }

    internal bool Holds(Vector3 p)
    {
        if (m_floatCollider == null) { return false; }
        Bounds b = m_floatCollider.bounds;
        b.size += new Vector3(0f, 4f, 0f);
        return b.Intersects(new Bounds(p, Vector3.zero));
    }

    // Wind from behind gives the full sail factor, wind against it a tenth.
    public float GetWindAngleFactor()
    {
        Vector3 wind = EnvMan.instance != null ? EnvMan.instance.GetWindDir() : Vector3.forward;
        return Mathf.Lerp(0.1f, 1f, (Vector3.Dot(wind, transform.forward) + 1f) * 0.5f);
    }

    private Vector3 GetSailForce(float sailSize, float dt)
    {
        Vector3 wind = EnvMan.instance != null ? EnvMan.instance.GetWindDir() : Vector3.forward;
        float intensity = EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0.5f;
        Vector3 target = wind * (sailSize * (0.25f + 0.75f * intensity) * GetWindAngleFactor());
        m_sailForce = Vector3.SmoothDamp(m_sailForce, target, ref m_windChangeVelocity, 1f, 99f, dt);
        return m_sailForce;
    }

    // The owner pushes the hull by the sail at half or full sail.
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (!IsOwner() || m_body == null) { return; }
        float sail = m_speed == Speed.Full ? 1f : m_speed == Speed.Half ? 0.5f : 0f;
        if (sail > 0f) { m_body.linearVelocity += GetSailForce(sail, fixedDeltaTime) * m_sailForceFactor * fixedDeltaTime; }
    }
}

public static partial class Utils
{
    public static string GetPrefabName(GameObject gameObject) { return GetPrefabName(gameObject.name); }
}

public partial class ZRoutedRpc
{
    public void Register<T>(string name, Action<long, T> f) { m_handlers[name] = f; }
}

public partial class ZNet
{
    public partial struct PlayerInfo { public bool m_publicPosition; }
}

public partial class Character
{
    public int m_level = 1;
    public string GetHoverName() { return Localization.instance.Localize(m_name); }
    public int GetLevel() { return m_level; }
}

public partial class MonsterAI
{
    public bool m_eventCreature;
    public bool IsEventCreature() { return m_eventCreature; }
}

public partial class RandEventSystem
{
    public void ResetRandomEvent() { m_randomEvent = null; }
    public void SetRandomEventByName(string name, Vector3 pos) { SetRandomEvent(m_events.Find(e => e.m_name == name), pos); }
}

public partial class SEMan
{
    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float baseSpeed = speed;
        foreach (StatusEffect s in m_statusEffects) { s.ModifySpeed(baseSpeed, ref speed, m_character, dir); }
    }
}

public partial class SE_Burning { public float m_fireDamage, m_spiritDamage; public bool AddFireDamage(float damage) { m_fireDamage += damage; return true; } public bool AddSpiritDamage(float damage) { m_spiritDamage += damage; return true; } }
public partial class SE_Poison { public float m_damage; public void AddDamage(float damage) { m_damage += damage; } }
public partial class SE_Frost { public float m_damage; public void AddDamage(float damage) { m_damage += damage; } }

public partial class SpawnSystem
{
    public partial class SpawnData { public SpawnData Clone() { return (SpawnData)MemberwiseClone(); } }
}
