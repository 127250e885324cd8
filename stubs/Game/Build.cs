// Stand-in for the game's members that the piece-balance, enemy-fire, building-piece and star-scaling code reaches:
// pieces and their tables, fires, cinders, projectiles, hits, world keys, spawners, drops and the ZDO store.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Piece
{
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public bool m_waterPiece;
    public Requirement[] m_resources = new Requirement[0];
}

public partial class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece> m_availablePieces = new List<Piece>();
    public List<Piece> m_enabledPieces = new List<Piece>();
    public List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();
    public Vector2Int[] m_selectedPiece = new Vector2Int[(int)Piece.PieceCategory.Max];

    // The build menu: the table's pieces the player knows, each under its category.
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        m_enabledPieces.Clear();
        m_availablePiecesByCategory.Clear();
        for (int i = 0; i < (int)Piece.PieceCategory.Max; i++) { m_availablePiecesByCategory.Add(new List<Piece>()); }
        foreach (GameObject go in m_pieces)
        {
            Piece p = go != null ? go.GetComponent<Piece>() : null;
            if (p == null || (knownRecipies != null && !knownRecipies.Contains(p.m_name))) { continue; }
            m_availablePieces.Add(p);
            m_enabledPieces.Add(p);
            if ((int)p.m_category < m_availablePiecesByCategory.Count) { m_availablePiecesByCategory[(int)p.m_category].Add(p); }
        }
    }
}

public partial class WearNTear
{
    public static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    public ZNetView m_nview;
    public float m_health = 100f;
    public bool m_burnable = true;
    public bool m_supports = true;
    public Vector3 m_comOffset;
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject[] m_fragmentRoots;
    public MeshRenderer m_snow;
    public MeshRenderer m_snowWorn;
    public MeshRenderer m_snowBroken;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allInstances.Add(this);
    }

    private void OnDestroy() { s_allInstances.Remove(this); }

    public static List<WearNTear> GetAllInstances() { return s_allInstances; }

    // Wet when it is raining and nothing roofs the piece.
    public bool IsWet() { return EnvMan.IsWet() && !RoofCheck(transform, transform.position, out GameObject roof, 0f); }

    // A roof is another piece straight above within 4 m.
    public static bool RoofCheck(Transform self, Vector3 p, out GameObject roof, float offset)
    {
        WearNTear r = s_allInstances.FirstOrDefault(w => w && w.transform != self && Mathf.Abs(w.transform.position.x - p.x) < 1f
            && Mathf.Abs(w.transform.position.z - p.z) < 1f && w.transform.position.y > p.y + offset && w.transform.position.y < p.y + 4f);
        roof = r != null ? r.gameObject : null;
        return r != null;
    }

    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) { return; }
        RPC_Damage(0L, hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) { return; }
        ZDO z = m_nview.GetZDO();
        float health = z.GetFloat(ZDOVars.s_health, m_health) - hit.GetTotalDamage();
        z.Set(ZDOVars.s_health, health);
        if (health <= 0f) { ZNetScene.instance.Destroy(gameObject); }
    }
}

public partial class ZDO
{
    public ZDOID m_uid;

    public void Set(int hash, float value) { m_values[hash] = value; }
    public void Set(int hash, int value) { m_values[hash] = value; }
    public void Set(int hash, long value) { m_values[hash] = value; }
    public void Set(int hash, string value) { m_values[hash] = value; }
    public void Set(int hash, bool value) { m_values[hash] = value; }
    public void Set(string name, bool value) { Set(name.GetStableHashCode(), value); }
    public float GetFloat(int hash, float defaultValue = 0f) { return m_values.TryGetValue(hash, out object v) && v is float f ? f : defaultValue; }
    public int GetInt(int hash, int defaultValue = 0) { return m_values.TryGetValue(hash, out object v) && v is int i ? i : defaultValue; }
    public long GetLong(int hash, long defaultValue = 0L) { return m_values.TryGetValue(hash, out object v) && v is long l ? l : defaultValue; }
    public string GetString(int hash, string defaultValue = "") { return m_values.TryGetValue(hash, out object v) && v is string s ? s : defaultValue; }
    public bool GetBool(int hash, bool defaultValue = false) { return m_values.TryGetValue(hash, out object v) && v is bool b ? b : defaultValue; }
    public bool GetBool(string name, bool defaultValue = false) { return GetBool(name.GetStableHashCode(), defaultValue); }
}

public partial struct ZDOID
{
    public long UserID { get; private set; }
    public uint ID { get; private set; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static ZDOID None { get { return new ZDOID(0L, 0u); } }
    public bool IsNone() { return UserID == 0L && ID == 0u; }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.UserID == b.UserID && a.ID == b.ID; }
    public static bool operator !=(ZDOID a, ZDOID b) { return !(a == b); }
    public override bool Equals(object o) { return o is ZDOID z && z == this; }
    public override int GetHashCode() { return UserID.GetHashCode() ^ ID.GetHashCode(); }
    public override string ToString() { return UserID + ":" + ID; }
}

// Every ZDO of the world by id; ZNetViews register theirs when they wake.
public partial class ZDOMan
{
    public static ZDOMan instance = new ZDOMan();
    public const long SessionID = 1L;
    private uint m_nextId = 1;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDO CreateNewZDO(int prefab)
    {
        var z = new ZDO { m_prefab = prefab, m_uid = new ZDOID(SessionID, m_nextId++) };
        m_objectsByID[z.m_uid] = z;
        return z;
    }

    public ZDO GetZDO(ZDOID id) { return m_objectsByID.TryGetValue(id, out ZDO z) ? z : null; }
    public void DestroyZDO(ZDO z) { if (z != null) { m_objectsByID.Remove(z.m_uid); } }
}

public static partial class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_spread = "spread".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
}

public partial class ZNetView
{
    public static bool m_forceDisableInit;
    public bool m_owner = true;
    public bool IsOwner() { return m_owner; }
    public void ClaimOwnership() { m_owner = true; }
}

public static partial class Utils
{
    public static string GetPrefabName(GameObject go) { return GetPrefabName(go.name); }
}

public partial class ZNet
{
    public int GetNrOfPlayers() { return Math.Max(1, Player.s_players.Count); }
}

public partial class ZNetScene
{
    public void Destroy(GameObject go)
    {
        ZNetView nv = go != null ? go.GetComponent<ZNetView>() : null;
        if (nv != null) { ZDOMan.instance.DestroyZDO(nv.GetZDO()); }
        UnityEngine.Object.Destroy(go);
    }
}

// A package of written values, read back in the same order.
public partial class ZPackage
{
    private readonly List<object> m_items = new List<object>();
    private int m_read;
    public void Write(long v) { m_items.Add(v); }
    public void Write(int v) { m_items.Add(v); }
    public void Write(string v) { m_items.Add(v); }
    public long ReadLong() { return (long)m_items[m_read++]; }
    public int ReadInt() { return (int)m_items[m_read++]; }
    public string ReadString() { return (string)m_items[m_read++]; }
}

public partial class ZRoutedRpc
{
    public void Register<T>(string name, Action<long, T> f) { m_handlers[name] = f; }
    public void InvokeRoutedRPC(string methodName, params object[] parameters) { InvokeRoutedRPC(0L, methodName, parameters); }
}

public enum GlobalKeys { PlayerDamage, EnemyDamage, WorldLevel, EventRate, ResourceRate, StaminaRate, MoveStaminaRate, StaminaRegenRate, SkillGainRate, SkillReductionRate, EnemySpeedSize, EnemyLevelUpRate, PlayerEvents, Fire, DeathKeepEquip, DeathDeleteItems, DeathDeleteUnequipped, DeathSkillsReset, NoBuildCost, NoCraftCost, AllPiecesUnlocked, NoWorkbench, AllRecipesUnlocked, WorldLevelLockedTools, PassiveMobs, NoMap, NoPortals, NoBossPortals, DungeonBuild, TeleportAll, Preset, NonServerOption, PowerUp }

// The world's global keys, lower-case as the game keeps them.
public partial class ZoneSystem
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) { instance = null; } }

    public bool GetGlobalKey(string name) { return m_globalKeys.Contains(name.ToLowerInvariant()) || m_globalKeys.Any(k => k.StartsWith(name.ToLowerInvariant() + " ")); }
    public bool GetGlobalKey(GlobalKeys key) { return GetGlobalKey(key.ToString()); }

    // "name value" keys: the value after the name.
    public bool GetGlobalKey(string name, out string value)
    {
        string n = name.ToLowerInvariant();
        string k = m_globalKeys.FirstOrDefault(x => x == n || x.StartsWith(n + " "));
        value = k != null && k.Length > n.Length ? k.Substring(n.Length + 1) : "";
        return k != null;
    }

    public void SetGlobalKey(string name)
    {
        string n = name.ToLowerInvariant();
        int sp = n.IndexOf(' ');
        if (sp > 0) { string head = n.Substring(0, sp); m_globalKeys.RemoveWhere(k => k.StartsWith(head + " ")); }
        RPC_SetGlobalKey(0L, n);
    }

    public void SetGlobalKey(GlobalKeys key) { SetGlobalKey(key.ToString()); }

    public void RemoveGlobalKey(string name)
    {
        string n = name.ToLowerInvariant();
        m_globalKeys.RemoveWhere(k => k.StartsWith(n + " "));
        RPC_RemoveGlobalKey(0L, n);
    }

    public void RemoveGlobalKey(GlobalKeys key) { RemoveGlobalKey(key.ToString()); }
    public void RPC_SetGlobalKey(long sender, string name) { m_globalKeys.Add(name); }
    public void RPC_RemoveGlobalKey(long sender, string name) { m_globalKeys.Remove(name); }
    public void RPC_GlobalKeys(long sender, List<string> keys) { m_globalKeys = new HashSet<string>(keys); }
    public void ResetGlobalKeys() { m_globalKeys.Clear(); }
    // World saves are not simulated: a loaded world has the keys it holds.
    public void Load() { }
    public float GetGroundHeight(Vector3 p) { return m_waterLevel + 1f; }
}

public partial class EnvSetup
{
    public string m_name = "Clear";
    public bool m_isWet;
}

public partial class EnvMan
{
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public string m_debugEnv = "";
    public List<EnvSetup> m_environments = new List<EnvSetup> { new EnvSetup { m_name = "Clear" }, new EnvSetup { m_name = "Rain", m_isWet = true }, new EnvSetup { m_name = "ThunderStorm", m_isWet = true } };
    private EnvSetup m_current;

    // The forced environment when one is set, else the last one chosen (clear at start).
    public EnvSetup GetCurrentEnvironment()
    {
        if (!string.IsNullOrEmpty(m_debugEnv)) { EnvSetup e = m_environments.FirstOrDefault(x => x.m_name == m_debugEnv); if (e != null) { return e; } }
        return m_current ?? m_environments[0];
    }

    public static bool IsWet() { return instance != null && instance.GetCurrentEnvironment().m_isWet; }
}

public partial class Heightmap : MonoBehaviour
{
    // The biome under a point: the world's biome map is not simulated, so everywhere is Meadows unless set.
    public static Biome s_biome = Biome.Meadows;
    public static Biome FindBiome(Vector3 point) { return s_biome; }
}

public static partial class Floating
{
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f; }
}

public partial class ShieldGenerator
{
    public static readonly List<ShieldGenerator> s_all = new List<ShieldGenerator>();
    public float m_radius = 10f;
    private void Awake() { s_all.Add(this); }
    private void OnDestroy() { s_all.Remove(this); }
    public static bool IsInsideShield(Vector3 p) { return s_all.Any(s => s && Vector3.Distance(s.transform.position, p) < s.m_radius); }
}

public partial class PrivateArea
{
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) { return true; }
}

public partial class Character
{
    public static readonly List<Character> s_characters = new List<Character>();
    public ZNetView m_nview;
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    public Faction m_faction;
    public int m_level = 1;
    public bool m_tamed;

    private void Awake() { m_nview = GetComponent<ZNetView>(); s_characters.Add(this); }
    private void OnDestroy() { s_characters.Remove(this); }
    public static List<Character> GetAllCharacters() { return s_characters; }
    public int GetLevel() { return m_level; }
    public void SetLevel(int level) { m_level = level; if (m_nview != null && m_nview.IsValid()) { m_nview.GetZDO().Set(ZDOVars.s_level, level); } }
    public bool IsBoss() { return m_boss; }
    public bool IsOwner() { return m_nview == null || m_nview.IsOwner(); }
    public virtual bool IsPlayer() { return false; }
    public bool IsTamed() { return m_tamed; }
    public void SetTamed(bool tamed) { m_tamed = tamed; }
    public ZDOID GetZDOID() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None; }

    // Death: the boss's key is set, then the body goes.
    public void OnDeath()
    {
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance != null) { ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey); }
        UnityEngine.Object.Destroy(gameObject);
    }
}

public partial class Humanoid
{
    public partial class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
}

public partial class Player
{
    public bool m_godMode;
    public long m_playerID = 1L;
    public Piece m_hoveringPiece;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus;
    public readonly List<GameObject> m_placed = new List<GameObject>();
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public PieceTable m_buildPieces;

    public enum PlacementStatus { Valid, Invalid, NeedsWater }

    public override bool IsPlayer() { return true; }

    // The ghost of the selected piece: a water piece's ghost rides on the water, and it may not stand on land.
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null || ZoneSystem.instance == null) { return; }
        Piece piece = m_placementGhost.GetComponent<Piece>();
        Vector3 pos = m_placementGhost.transform.position;
        if (piece.m_waterPiece) { pos.y = Mathf.Max(pos.y, ZoneSystem.instance.m_waterLevel); m_placementGhost.transform.position = pos; }
        m_placementStatus = PlacementStatus.Valid;
        if (piece.m_waterPiece && ZoneSystem.instance.GetGroundHeight(pos) > ZoneSystem.instance.m_waterLevel) { m_placementStatus = PlacementStatus.NeedsWater; }
    }

    // Places the piece where the ghost stands.
    public bool TryPlacePiece(Piece piece)
    {
        Vector3 pos = m_placementGhost != null ? m_placementGhost.transform.position : transform.position;
        Quaternion rot = m_placementGhost != null ? m_placementGhost.transform.rotation : Quaternion.identity;
        m_placed.Add(UnityEngine.Object.Instantiate(piece.gameObject, pos, rot));
        return true;
    }

    public void AddKnownPiece(Piece piece) { m_knownRecipes.Add(piece.m_name); }

    // Every piece of the build table is learned; known pieces form the build menu.
    public void UpdateKnownRecipesList()
    {
        if (m_buildPieces == null) { return; }
        foreach (GameObject go in m_buildPieces.m_pieces)
        {
            Piece p = go != null ? go.GetComponent<Piece>() : null;
            if (p != null && !m_knownRecipes.Contains(p.m_name)) { AddKnownPiece(p); }
        }
    }

    public void UpdateAvailablePiecesList()
    {
        if (m_buildPieces != null) { m_buildPieces.UpdateAvailable(m_knownRecipes, this, false, false); }
    }
    public bool InGodMode() { return m_godMode; }
    public void SetGodMode(bool god) { m_godMode = god; }
    public long GetPlayerID() { return m_playerID; }
    public Piece GetHoveringPiece() { return m_hoveringPiece; }
    public static bool IsPlacementGhost(GameObject go) { return go != null && go.layer == LayerMask.NameToLayer("ghost"); }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool topic = false)
    {
        if (MessageHud.instance != null) { MessageHud.instance.ShowMessage(type, msg); }
    }
}

public partial class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }

    public partial struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() { return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit; }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public Collider m_hitCollider;
    public HitType m_hitType;
    public ZDOID m_attacker;

    public void SetAttacker(Character attacker) { m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None; }
    public float GetTotalDamage() { return m_damage.GetTotalDamage(); }
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public partial class SharedData
        {
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack();
        }
    }
}

public partial class Attack
{
    public Humanoid m_character;
    public GameObject m_attackProjectile;
    public HitData.DamageTypes m_damage;
    public void DoMeleeAttack() { }
    public void DoAreaAttack() { }
}

public partial class EffectList
{
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) { return new GameObject[0]; }
}

public partial class EffectArea
{
    public Type m_type;
}

public partial class Fire
{
    public static readonly List<Fire> s_fires = new List<Fire>();
    public float m_fireDamage = 10f;
    public float m_chopDamage = 10f;
    public float m_dotInterval = 1f;
    private void Awake() { s_fires.Add(this); }
    private void OnDestroy() { s_fires.Remove(this); }
}

public partial class Cinder
{
    public GameObject m_firePrefab;
    public GameObject m_houseFirePrefab;
    public EffectList m_hitEffects = new EffectList();
    public float m_chanceToIgniteGrass = 0.1f;
    public int m_spread = 4;
    public bool m_haveHit;
    public Vector3 m_vel;

    public void Setup(Vector3 vel, int spread) { m_vel = vel; m_spread = spread; }

    // A burnable piece burns; anything else is solid ground that may catch by chance.
    public static bool CanBurn(Collider collider, Vector3 point, out bool isTerrain, float chanceToIgniteGrass = 0f)
    {
        isTerrain = false;
        if (collider == null) { return false; }
        WearNTear w = collider.GetComponentInParent<WearNTear>();
        if (w != null) { return w.m_burnable; }
        isTerrain = true;
        return UnityEngine.Random.value < chanceToIgniteGrass;
    }
}

public partial class CinderSpawner
{
    public GameObject m_cinderPrefab;
    public float m_cinderVel = 10f;
    public float m_spawnOffset = 0.1f;
    public int m_spread = 4;
    public GameObject m_attachObject;

    public void Setup(int spread, GameObject attachObject) { m_spread = spread; m_attachObject = attachObject; }

    // Cinders spread by themselves only where the world's fire key is on or the biome burns.
    public static bool CanSpawnCinder(Transform transform, ref Heightmap.Biome biome)
    {
        biome = Heightmap.FindBiome(transform.position);
        return biome == Heightmap.Biome.AshLands || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.Fire));
    }
}

public partial class Projectile : IProjectile
{
    public HitData.DamageTypes m_damage;
    public OnProjectileHit m_onHit;
    public Character m_owner;
    public Vector3 m_vel;
    public GameObject m_spawnOnHit;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        if (hitData != null) { m_damage = hitData.m_damage; }
    }

    public Vector3 GetVelocity() { return m_vel; }

    // What a collider belongs to: the nearest object up its tree with a network view.
    public static GameObject FindHitObject(Collider collider)
    {
        ZNetView nv = collider.GetComponentInParent<ZNetView>();
        return nv != null ? nv.gameObject : collider.gameObject;
    }
}

public partial class Aoe
{
    public HitData.DamageTypes m_damage;
}

public partial class SmokeSpawner
{
    public GameObject m_smokePrefab;
    public float m_interval = 0.5f;
    public LayerMask m_testMask;
    public float m_testRadius = 0.5f;
    public bool m_stopFireOnStart;
    public float m_lastSpawnTime;
    public int m_puffs;

    private void Update()
    {
        if (Time.time > m_lastSpawnTime + m_interval) { Spawn(Time.time); }
    }

    // A puff, unless something blocks the smoke's way out.
    public void Spawn(float time)
    {
        m_lastSpawnTime = time;
        if (Physics.CheckSphere(transform.position, m_testRadius, m_testMask.value)) { return; }
        m_puffs++;
    }
}

public partial class Fireplace
{
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public bool m_canTurnOff;
    public bool m_canRefill = true;
    public float m_checkTerrainOffset = 0.2f;
    public float m_coverCheckOffset = 0.5f;
    public bool m_disableCoverCheck;
    public float m_holdRepeatInterval = 0.2f;
    public float m_halfThreshold = 0.5f;
    public GameObject m_enabledObject;
    public SmokeSpawner m_smokeSpawner;
    public ItemDrop m_fuelItem;
    public EffectList m_fuelAddedEffects = new EffectList();
    public EffectList m_toggleOnEffects = new EffectList();
    public ZNetView m_nview;

    // A new fire starts with its start fuel; the flame shows while it has fuel.
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) { return; }
        ZDO z = m_nview.GetZDO();
        if (!z.m_values.ContainsKey(ZDOVars.s_fuel)) { z.Set(ZDOVars.s_fuel, m_startFuel); }
        if (m_enabledObject != null) { m_enabledObject.SetActive(m_infiniteFuel || z.GetFloat(ZDOVars.s_fuel) > 0f); }
    }
}

public partial class CraftingStation
{
    public string m_name = "";
    public float m_rangeBuild = 10f;
    public float m_extraRangePerLevel;
}

public partial class StationExtension
{
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
}

public partial class ZSFX
{
    public float m_minVol = 1f;
    public float m_maxVol = 1f;
}

public partial class MonsterAI
{
    public bool m_eventCreature;
    public void SetEventCreature(bool set) { m_eventCreature = set; }
    public bool IsEventCreature() { return m_eventCreature; }
}

public partial class OfferingBowl
{
    public GameObject m_bossPrefab;
}

public partial class Location
{
    public int m_enemyMaxLevelOverride = -1;
    public List<int> m_excludeEnemyLevelOverrideGroups = new List<int>();
}

public partial class CreatureSpawner
{
    public GameObject m_creaturePrefab;
    public int m_maxLevel = 1;
    public int m_spawnGroupID;
    public Location m_location;
}

public partial class TriggerSpawner
{
    public GameObject[] m_creaturePrefabs = new GameObject[0];
    public int m_maxLevel = 1;
    public float m_levelupChance = 10f;
}

public partial class SpawnSystem
{
    public partial class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
        public float m_overrideLevelupChance = -1f;
        public float m_levelUpMinCenterDistance;
        public bool m_huntPlayer;
        public bool m_spawnAtDay = true;
        public bool m_spawnAtNight = true;
    }
}

public partial class SpawnArea
{
    public partial class SpawnData
    {
        public GameObject m_prefab;
        public float m_weight = 1f;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
    }
}

public partial class CharacterDrop
{
    public static Dictionary<int, int> s_pseudoCounter = new Dictionary<int, int>();
    public List<Drop> m_drops = new List<Drop>();
    public Character m_character;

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

    // Each drop by its chance, its amount in [min, max], times the level for level-scaled drops.
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? m_character.GetLevel() : 1;
        foreach (Drop d in m_drops)
        {
            if (d.m_prefab == null || UnityEngine.Random.value > d.m_chance) { continue; }
            int n = d.m_dontScale ? UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1) : Game.instance.ScaleDrops(d.m_prefab, d.m_amountMin, d.m_amountMax + 1);
            if (d.m_levelMultiplier && !d.m_levelMultiplierNotAmount) { n *= level; }
            if (d.m_onePerPlayer) { n = ZNet.instance != null ? ZNet.instance.GetNrOfPlayers() : 1; }
            if (n > 0) { list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, n)); }
        }
        return list;
    }
}

public partial class Game
{
    public float m_dropRate = 1f;
    public int ScaleDrops(GameObject drop, int amountMin, int amountMax) { return Mathf.RoundToInt(UnityEngine.Random.Range(amountMin, amountMax) * m_dropRate); }
}

public partial class AnimalAI : BaseAI { }
public partial class EnemyHud : MonoBehaviour { public static EnemyHud instance; private void Awake() { instance = this; } }
public partial class Fish : MonoBehaviour { }
public partial class Location : MonoBehaviour { }
public partial class Smelter : MonoBehaviour { }
public partial class StationExtension : MonoBehaviour { }
public partial class ShieldGenerator : MonoBehaviour { }
public interface IProjectile { }
public delegate void OnProjectileHit(Collider collider, Vector3 hitPoint, bool water);
public enum LiquidType { Water, Tar, All = 10 }
