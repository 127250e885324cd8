// Stand-in for the game's raid, spawn, AI, ward, pickable, fire, zone, ZDO and map members that CalvaTec part C reaches.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public partial class SpawnSystem
{
    public static readonly List<SpawnSystem> m_instances = new List<SpawnSystem>();

    public partial class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public float m_spawnDistance = 10f;
        public float m_spawnRadiusMin;
        public float m_spawnRadiusMax;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public bool m_huntPlayer;
        public bool m_spawnAtDay = true;
        public bool m_spawnAtNight = true;
        public float m_maxTilt = 35f;
        public bool m_canSpawnCloseToPlayer;
        public bool m_insidePlayerBase;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
        public float m_levelUpMinCenterDistance;
        public float m_overrideLevelupChance = -1f;
        public SpawnData Clone() { return (SpawnData)MemberwiseClone(); }
    }

    private void Awake() { m_instances.Add(this); }
    private void OnDestroy() { m_instances.Remove(this); }

    public void UpdateSpawnList(List<SpawnData> spawners, DateTime currentTime, bool eventSpawners) { }

    public bool FindBaseSpawnPoint(SpawnData spawn, List<Player> allPlayers, out Vector3 spawnCenter, out Player targetPlayer)
    {
        targetPlayer = allPlayers.Count > 0 ? allPlayers[0] : null;
        spawnCenter = targetPlayer != null ? targetPlayer.transform.position : transform.position;
        return targetPlayer != null;
    }

    // Creates one creature of the block at the spot, as a raid's spawn does.
    public GameObject Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        GameObject go = UnityEngine.Object.Instantiate(critter.m_prefab, spawnPoint, Quaternion.identity);
        MonsterAI ai = go.GetComponent<MonsterAI>();
        if (ai != null && eventSpawner) { ai.SetEventCreature(true); }
        Character ch = go.GetComponent<Character>();
        if (ch != null && critter.m_maxLevel > 1) { ch.SetLevel(critter.m_minLevel); }
        return go;
    }
}

public partial class Character
{
    public bool m_boss;
    public Faction m_faction = Faction.ForestMonsters;
    public int m_level = 1;
    public string m_name = "";

    public ZNetView m_nview { get { return GetComponent<ZNetView>(); } }
    public static List<Character> GetAllCharacters() { return UnityEngine.Object.FindObjectsOfType<Character>().ToList(); }
    public ZDOID GetZDOID() { ZNetView nv = m_nview; return nv != null && nv.IsValid() ? nv.GetZDO().m_uid : ZDOID.None; }
    public Faction GetFaction() { return m_faction; }
    public int GetLevel() { return m_level; }
    public void SetLevel(int level) { m_level = level; }
    public bool IsBoss() { return m_boss; }
    public virtual bool IsPlayer() { return false; }
    public virtual bool IsDead() { return false; }
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
    public SEMan GetSEMan() { return m_seman ?? (m_seman = new SEMan { m_character = this }); }
    private SEMan m_seman;
}

public partial class SEMan
{
    public Character m_character;
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public StatusEffect GetStatusEffect(int nameHash) { return m_statusEffects.Find(s => s.NameHash() == nameHash); }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short stackCount = 0)
    {
        StatusEffect have = GetStatusEffect(nameHash);
        if (have != null) { return have; }
        StatusEffect proto = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (proto == null) { return null; }
        StatusEffect se = proto.Clone();
        m_statusEffects.Add(se);
        se.Setup(m_character);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) { return m_statusEffects.RemoveAll(s => s.NameHash() == nameHash) > 0; }
    public bool HaveStatusEffect(int nameHash) { return GetStatusEffect(nameHash) != null; }
}

public partial class StatusEffect
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public Character m_character;
    public int NameHash() { return name.GetStableHashCode(); }
    public StatusEffect Clone() { return (StatusEffect)MemberwiseClone(); }
    public virtual void Setup(Character character) { m_character = character; }
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public virtual string GetIconText() { return ""; }
}

public partial class Switch
{
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    public string GetHoverText() { return m_hoverText; }
    public string m_hoverText = "";
}

public partial class ItemStand
{
    public string m_name = "";
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    public string GetHoverText() { return m_name; }
    public string GetHoverName() { return m_name; }
}

public partial class ObjectDB
{
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public StatusEffect GetStatusEffect(int nameHash) { return m_StatusEffects.Find(s => s.NameHash() == nameHash); }
}

public partial class BaseAI
{
    public Character m_character;
    public ZNetView m_nview;
    public bool m_alerted;
    public float m_viewRange = 50f;
    public float m_alertRange = 9999f;
    public bool m_huntPlayer;
    public bool m_despawnInDay;
    public bool m_eventCreature;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    public void MoveAwayAndDespawn(float dt, bool run) { if (m_nview != null && m_nview.IsValid()) { m_nview.Destroy(); } }
    public void SetAlerted(bool alert) { m_alerted = alert; }
    public bool IsAlerted() { return m_alerted; }
    public void SetHuntPlayer(bool hunt) { m_huntPlayer = hunt; }
    public virtual bool HuntPlayer() { return m_huntPlayer; }
    public bool Flee(float dt, Vector3 from) { return true; }
    public bool DespawnInDay() { return m_despawnInDay; }
    public bool IsEventCreature() { return m_eventCreature; }
    public StaticTarget FindRandomStaticTarget(float maxDistance) { return null; }
    public StaticTarget FindClosestStaticPriorityTarget() { return null; }
}

public partial class MonsterAI
{
    public float m_maxChaseDistance = 60f;
    public bool m_canBeAlerted = true;
    public bool m_enableHuntPlayer;
    public bool m_fleeIfNotAlerted;
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public float m_fleeIfLowHealth;
    public bool m_attackPlayerObjects = true;

    protected override void Awake() { base.Awake(); }
    public override bool HuntPlayer() { return base.HuntPlayer(); }

    public void SetEventCreature(bool despawn)
    {
        m_eventCreature = true;
        SetDespawnInDay(despawn);
        if (m_nview != null && m_nview.IsValid()) { m_nview.GetZDO().Set(ZDOVars.s_eventCreature, true); }
    }

    public void SetDespawnInDay(bool despawn) { m_despawnInDay = despawn; }
    public void UpdateAI(float dt) { }
    public void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget) { canHearTarget = false; canSeeTarget = false; }
}

public partial class StaticTarget
{
    public bool m_primaryTarget;
    public bool m_randomTarget = true;
}

public partial class Tameable { }

public partial class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public bool m_random = true;
    public float m_duration = 60f;
    public bool m_nearBaseOnly = true;
    public bool m_pauseIfNoPlayerInArea = true;
    public float m_eventRange = 96f;
    public float m_standaloneInterval;
    public float m_standaloneChance;
    public float m_spawnerDelay;
    public Heightmap.Biome m_biome = Heightmap.Biome.All;
    public List<string> m_requiredGlobalKeys = new List<string>();
    public List<string> m_notRequiredGlobalKeys = new List<string>();
    public List<string> m_altRequiredPlayerKeysAny = new List<string>();
    public List<string> m_altRequiredPlayerKeysAll = new List<string>();
    public List<string> m_altNotRequiredPlayerKeys = new List<string>();
    public List<string> m_altRequiredKnownItems = new List<string>();
    public List<string> m_altRequiredNotKnownItems = new List<string>();
    public string m_startMessage = "";
    public string m_endMessage = "";
    public string m_forceMusic = "";
    public string m_forceEnvironment = "";
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
    public AnimationCurve m_cameraShakeCurve;
    public bool m_firstActivation = true;
    public bool m_active;
    public float m_time;
    public Vector3 m_pos;

    public RandomEvent Clone()
    {
        var e = (RandomEvent)MemberwiseClone();
        e.m_spawn = new List<SpawnSystem.SpawnData>(m_spawn);
        return e;
    }

    public void OnStart() { m_time = 0f; m_firstActivation = true; }
    public void OnStop() { }
    public void OnActivate() { m_active = true; if (m_firstActivation) { m_firstActivation = false; } }
    public void OnDeactivate(bool end) { m_active = false; }
    public string GetHudText() { return m_name; }

    // Time runs while a player is inside (or always, if the raid does not pause); true once it has run its course.
    public bool Update(bool server, bool active, bool playerInArea, float dt)
    {
        if (m_pauseIfNoPlayerInArea && !playerInArea) { return false; }
        m_time += dt;
        return m_duration > 0f && m_time > m_duration;
    }
}

public partial class RandEventSystem
{
    public static RandEventSystem instance;
    public float m_eventIntervalMin = 1f;
    public float m_eventChance = 25f;
    public float m_randomEventRange = 200f;
    public List<RandomEvent> m_events = new List<RandomEvent>();
    public RandomEvent m_randomEvent;
    public RandomEvent m_forcedEvent;
    public RandomEvent m_activeEvent;

    public partial class PlayerEventData
    {
        public Vector3 position;
        public Heightmap.Biome biome;
        public int baseValue;
        public HashSet<string> possibleEvents = new HashSet<string>();
    }

    private void Awake() { instance = this; }
    private void Start() { }
    private void OnDestroy() { if (instance == this) { instance = null; } }

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (m_randomEvent != null && m_randomEvent.Update(true, m_randomEvent == m_activeEvent, IsAnyPlayerInEventArea(m_randomEvent), dt))
        {
            SetRandomEvent(null, Vector3.zero);
        }
        RandomEvent want = m_forcedEvent ?? m_randomEvent;
        SetActiveEvent(want != null && IsInsideRandomEventArea(want, Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero) ? want : null, false);
    }

    public bool IsAnyPlayerInEventArea(RandomEvent re)
    {
        foreach (Player p in Player.s_players) { if (IsInsideRandomEventArea(re, p.transform.position)) { return true; } }
        return false;
    }

    public bool IsInsideRandomEventArea(RandomEvent re, Vector3 position)
    {
        return position.y <= 3000f && Utils.DistanceXZ(position, re.m_pos) < re.m_eventRange;
    }

    public void SetActiveEvent(RandomEvent ev, bool end)
    {
        if (ev == m_activeEvent) { return; }
        if (m_activeEvent != null) { m_activeEvent.OnDeactivate(end); }
        m_activeEvent = ev;
        if (ev != null) { ev.OnActivate(); }
    }

    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        if (m_randomEvent != null) { m_randomEvent.OnStop(); }
        m_randomEvent = ev;
        if (ev != null) { ev.m_pos = pos; ev.OnStart(); }
        SendCurrentRandomEvent();
    }

    public void SetRandomEventByName(string name, Vector3 pos)
    {
        RandomEvent ev = GetEvent(name);
        if (ev != null) { SetRandomEvent(ev.Clone(), pos); }
    }

    public RandomEvent GetEvent(string name) { return m_events.Find(e => e.m_name == name); }
    public void ResetRandomEvent() { SetRandomEvent(null, Vector3.zero); }
    public RandomEvent GetCurrentRandomEvent() { return m_randomEvent; }
    public RandomEvent GetActiveEvent() { return m_activeEvent; }
    public string GetEnvOverride() { return m_activeEvent != null && m_activeEvent.m_forceEnvironment.Length > 0 ? m_activeEvent.m_forceEnvironment : null; }
    public string GetMusicOverride() { return m_activeEvent != null && m_activeEvent.m_forceMusic.Length > 0 ? m_activeEvent.m_forceMusic : null; }

    // The server tells clients its raid; on one machine the local handler gets it.
    public void SendCurrentRandomEvent()
    {
        RandomEvent r = m_randomEvent;
        RPC_SetEvent(0L, r != null ? r.m_name : "", r != null ? r.m_time : 0f, r != null ? r.m_pos : Vector3.zero);
    }

    public void RPC_SetEvent(long sender, string eventName, float time, Vector3 pos) { }

    public void StartRandomEvent()
    {
        List<KeyValuePair<RandomEvent, Vector3>> all = GetPossibleRandomEvents();
        if (all.Count == 0) { return; }
        KeyValuePair<RandomEvent, Vector3> pick = all[UnityEngine.Random.Range(0, all.Count)];
        SetRandomEvent(pick.Key.Clone(), pick.Value);
    }

    public List<KeyValuePair<RandomEvent, Vector3>> GetPossibleRandomEvents()
    {
        var res = new List<KeyValuePair<RandomEvent, Vector3>>();
        var pe = Player.s_players.Select(p => new PlayerEventData { position = p.transform.position, baseValue = 10, possibleEvents = new HashSet<string>(m_events.Select(e => e.m_name)) }).ToList();
        foreach (RandomEvent e in m_events)
        {
            if (!e.m_enabled || !e.m_random) { continue; }
            List<Vector3> pts = GetValidEventPoints(e, pe);
            if (pts.Count > 0) { res.Add(new KeyValuePair<RandomEvent, Vector3>(e, pts[0])); }
        }
        return res;
    }

    public List<Vector3> GetValidEventPoints(RandomEvent ev, List<PlayerEventData> characters)
    {
        var res = new List<Vector3>();
        foreach (PlayerEventData d in characters)
        {
            if (d.possibleEvents.Contains(ev.m_name) && (!ev.m_nearBaseOnly || d.baseValue >= 3)) { res.Add(d.position); }
        }
        return res;
    }

    public void PrepareSave() { }
}

public partial class ZoneSystem
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public HashSet<string> m_globalKeys = new HashSet<string>();
    public List<string> m_tempGlobalKeysSaveClone = new List<string>();

    public partial class ZoneVegetation
    {
        public string m_name = "";
        public GameObject m_prefab;
        public float m_groundOffset;
    }

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) { instance = null; } }

    public bool GetGlobalKey(string name) { return m_globalKeys.Contains(name); }
    public List<string> GetGlobalKeys() { return m_globalKeys.ToList(); }
    public void SetGlobalKey(string name) { m_globalKeys.Add(name); }
    public void RemoveGlobalKey(string name) { m_globalKeys.Remove(name); }
    public void PrepareSave() { m_tempGlobalKeysSaveClone = m_globalKeys.ToList(); }
    public bool IsZoneLoaded(Vector3 point) { return true; }
    public static Vector2i GetZone(Vector3 point) { return new Vector2i(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f)); }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = Heightmap.GetHeight(p, out float h) ? h : WorldGenerator.instance.GetHeight(p.x, p.z);
        return true;
    }

    public float GetGroundHeight(Vector3 p) { GetGroundHeight(p, out float h); return h; }
}

// The world's shape: one flat land a little above the sea, in the Meadows unless a test sets otherwise.
public partial class WorldGenerator
{
    public static WorldGenerator instance = new WorldGenerator();
    public float m_landHeight = 31f;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public float GetHeight(float wx, float wy) { return m_landHeight; }
    public Heightmap.Biome GetBiome(Vector3 point) { return m_biome; }
    public Heightmap.Biome GetBiome(float wx, float wy) { return m_biome; }
}

public partial class Heightmap
{
    public static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public float m_height = 31f;
    public int m_width = 64;
    public float m_scale = 1f;
    private TerrainComp m_compiler;

    private void Awake() { s_heightmaps.Add(this); }
    private void OnDestroy() { s_heightmaps.Remove(this); }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap h in s_heightmaps)
        {
            Vector3 c = h.transform.position;
            float half = h.m_width * h.m_scale * 0.5f;
            if (Mathf.Abs(point.x - c.x) <= half && Mathf.Abs(point.z - c.z) <= half) { return h; }
        }
        return null;
    }

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap h in s_heightmaps)
        {
            Vector3 c = h.transform.position;
            float half = h.m_width * h.m_scale * 0.5f + radius;
            if (Mathf.Abs(point.x - c.x) <= half && Mathf.Abs(point.z - c.z) <= half) { heightmaps.Add(h); }
        }
    }

    // The ground height under a point: the heightmap's level plus what its terrain changes added there.
    public static bool GetHeight(Vector3 p, out float height)
    {
        Heightmap h = FindHeightmap(p);
        if (h == null) { height = 0f; return false; }
        height = h.m_height + (h.m_compiler != null ? h.m_compiler.DeltaAt(p) : 0f);
        return true;
    }

    public static Heightmap.Biome FindBiome(Vector3 point) { return WorldGenerator.instance.GetBiome(point); }
    public static bool HaveQueuedRebuild(Vector3 point, float radius) { return false; }
    public void Regenerate() { }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        if (m_compiler == null) { m_compiler = gameObject.AddComponent<TerrainComp>(); m_compiler.m_hmap = this; }
        return m_compiler;
    }
}

public partial class TerrainComp
{
    public Heightmap m_hmap;
    internal readonly List<KeyValuePair<Vector3, TerrainOp.Settings>> m_ops = new List<KeyValuePair<Vector3, TerrainOp.Settings>>();

    public void DoOperation(Vector3 pos, Vector3 rot, TerrainOp.Settings modifier)
    {
        m_ops.Add(new KeyValuePair<Vector3, TerrainOp.Settings>(pos, modifier));
        if (m_hmap != null) { m_hmap.Regenerate(); }
    }

    // Raise and lower ops: the summed delta of the ops whose area holds the point.
    internal float DeltaAt(Vector3 p)
    {
        float d = 0f;
        foreach (var op in m_ops)
        {
            if (!op.Value.m_raise) { continue; }
            float dx = Mathf.Abs(p.x - op.Key.x), dz = Mathf.Abs(p.z - op.Key.z), r = op.Value.m_raiseRadius;
            bool inside = op.Value.m_square ? dx <= r && dz <= r : dx * dx + dz * dz <= r * r;
            if (inside) { d += op.Value.m_raiseDelta; }
        }
        return d;
    }
}

public partial class TerrainOp
{
    public Settings m_settings = new Settings();

    public partial class Settings
    {
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_square = true;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raisePower;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public bool m_paintCleared = true;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f;
        public float m_paintStrength = 0.5f;

        public float GetRadius()
        {
            float r = 0f;
            if (m_level) { r = Mathf.Max(r, m_levelRadius); }
            if (m_raise) { r = Mathf.Max(r, m_raiseRadius); }
            if (m_smooth) { r = Mathf.Max(r, m_smoothRadius); }
            if (m_paintCleared) { r = Mathf.Max(r, m_paintRadius); }
            return r;
        }
    }
}

public partial class TerrainModifier
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset, ClearVegetation }
}

public partial class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID = 1L;
    private uint m_nextUid = 1;
    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(int width) { instance = this; }
    public static long GetSessionID() { return s_sessionID; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var z = new ZDO { m_uid = new ZDOID(s_sessionID, m_nextUid++), m_prefab = prefabHash, m_position = position, m_owner = s_sessionID };
        m_objectsByID[z.m_uid] = z;
        return z;
    }

    public ZDO GetZDO(ZDOID id) { return id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO z) ? z : null; }

    public void DestroyZDO(ZDO zdo)
    {
        m_objectsByID.Remove(zdo.m_uid);
        zdo.m_valid = false;
        foreach (ZNetView nv in UnityEngine.Object.FindObjectsOfType<ZNetView>())
        {
            if (nv.m_zdo == zdo) { UnityEngine.Object.Destroy(nv.gameObject); }
        }
    }

    // The objects in the zones around a sector, up to the given area.
    public void FindSectorObjects(Vector2i sector, SimulationDistance area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        foreach (ZDO z in m_objectsByID.Values)
        {
            Vector2i s = ZoneSystem.GetZone(z.m_position);
            if (Math.Abs(s.x - sector.x) <= area.m_area && Math.Abs(s.y - sector.y) <= area.m_area) { sectorObjects.Add(z); }
        }
    }

    public void Update(float dt) { }
}

public partial struct SimulationDistance
{
    public int m_area;
    public int m_distantArea;
    public SimulationDistance(int area, int distantArea, bool full) { m_area = area; m_distantArea = distantArea; }
}

public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; private set; }
    public uint ID { get; private set; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() { return UserID == 0L && ID == 0u; }
    public bool Equals(ZDOID o) { return UserID == o.UserID && ID == o.ID; }
    public override bool Equals(object o) { return o is ZDOID z && Equals(z); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ ID.GetHashCode(); }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
    public override string ToString() { return UserID + ":" + ID; }
}

public partial struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public static partial class ZDOExtraData
{
    public enum ConnectionType : byte { None = 0, Portal = 1, SyncTransform = 2, Spawned = 3, Target = 16 }
}

public partial class ZDO
{
    public ZDOID m_uid;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public long m_owner;
    public bool Persistent = true;
    internal bool m_valid = true;
    public readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    public bool IsValid() { return m_valid; }
    public Vector3 GetPosition() { return m_position; }
    public void SetPosition(Vector3 pos) { m_position = pos; }
    public Quaternion GetRotation() { return m_rotation; }
    public long GetOwner() { return m_owner; }
    public bool HasOwner() { return m_owner != 0L; }
    public void SetOwner(long uid) { m_owner = uid; }
    public void SetOwnerInternal(long uid) { m_owner = uid; }
    public bool IsOwner() { return m_owner == ZDOMan.GetSessionID(); }
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) { return m_connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None; }

    private T Get<T>(int hash, T def) { return m_values.TryGetValue(hash, out object v) && v is T t ? t : def; }
    public bool GetBool(int hash, bool def = false) { return Get(hash, def); }
    public int GetInt(int hash, int def = 0) { return Get(hash, def); }
    public int GetInt(string name, int def = 0) { return GetInt(name.GetStableHashCode(), def); }
    public long GetLong(int hash, long def = 0L) { return Get(hash, def); }
    public long GetLong(string name, long def = 0L) { return GetLong(name.GetStableHashCode(), def); }
    public float GetFloat(int hash, float def = 0f) { return Get(hash, def); }
    public float GetFloat(string name, float def = 0f) { return GetFloat(name.GetStableHashCode(), def); }
    public string GetString(int hash, string def = "") { return Get(hash, def); }
    public string GetString(string name, string def = "") { return GetString(name.GetStableHashCode(), def); }
    public void Set(int hash, bool v) { m_values[hash] = v; }
    public void Set(int hash, int v) { m_values[hash] = v; }
    public void Set(int hash, long v) { m_values[hash] = v; }
    public void Set(int hash, float v) { m_values[hash] = v; }
    public void Set(int hash, string v) { m_values[hash] = v; }
    public void Set(string name, int v) { Set(name.GetStableHashCode(), v); }
    public void Set(string name, long v) { Set(name.GetStableHashCode(), v); }
    public void Set(string name, float v) { Set(name.GetStableHashCode(), v); }
    public void Set(string name, bool v) { Set(name.GetStableHashCode(), v); }
    public void Set(string name, string v) { Set(name.GetStableHashCode(), v); }
}

public static partial class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_eventCreature = "EventCreature".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_pickedTime = "picked_time".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
}

public partial class ZNetView
{
    public bool IsOwner() { return m_zdo != null && m_zdo.IsOwner(); }
    public bool HasOwner() { return m_zdo != null && m_zdo.HasOwner(); }
    public void ClaimOwnership() { if (m_zdo != null) { m_zdo.SetOwner(ZDOMan.GetSessionID()); } }

    public void Destroy()
    {
        if (m_zdo != null && ZDOMan.instance != null) { ZDOMan.instance.DestroyZDO(m_zdo); }
        UnityEngine.Object.Destroy(gameObject);
    }

    // An RPC on one machine: the method of that name on this object's components runs.
    public void InvokeRPC(string method, params object[] parameters)
    {
        var args = new object[parameters.Length + 1];
        args[0] = 0L;
        parameters.CopyTo(args, 1);
        foreach (Component c in gameObject.GetComponents<Component>())
        {
            System.Reflection.MethodInfo m = c.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (m != null && m.GetParameters().Length == args.Length) { m.Invoke(c, args); return; }
        }
    }
}

public static partial class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b) { float dx = a.x - b.x, dz = a.z - b.z; return Mathf.Sqrt(dx * dx + dz * dz); }
    public static string GetPrefabName(GameObject go) { return GetPrefabName(go.name); }
}

public partial class Player
{
    public string m_playerName = "Stranger";
    public long m_playerID = 1L;
    public string GetPlayerName() { return m_playerName; }
    public long GetPlayerID() { return m_playerID; }
    public override bool IsPlayer() { return true; }
    public static List<Player> GetAllPlayers() { return s_players; }
}

public partial class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
    public Vector3 m_refPos;
    public string m_playerName = "";
    public bool IsReady() { return true; }
}

public partial class ZNet
{
    public partial class PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public Vector3 m_position;
    }

    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public bool m_dedicated;
    public string m_worldName = "world";
    public ZDOID LocalPlayerCharacterID { get { return Player.m_localPlayer != null ? Player.m_localPlayer.GetZDOID() : ZDOID.None; } }

    public List<ZNetPeer> GetPeers() { return m_peers; }
    public bool IsDedicated() { return m_dedicated; }
    public DateTime GetTime() { return new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond)); }
    public string GetWorldName() { return m_worldName; }

    public List<PlayerInfo> GetPlayerList()
    {
        var list = Player.s_players.Select(p => new PlayerInfo { m_name = p.GetPlayerName(), m_characterID = p.GetZDOID(), m_position = p.transform.position }).ToList();
        list.AddRange(m_peers.Select(p => new PlayerInfo { m_name = p.m_playerName, m_characterID = p.m_characterID, m_position = p.m_refPos }));
        return list;
    }

    public List<ZDO> GetAllCharacterZDOS()
    {
        var res = new List<ZDO>();
        foreach (Player p in Player.s_players) { ZDO z = p.m_nview != null ? p.m_nview.GetZDO() : null; if (z != null) { res.Add(z); } }
        foreach (ZNetPeer peer in m_peers) { ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null; if (z != null) { res.Add(z); } }
        return res;
    }

    public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false) { m_saves++; }
    public int m_saves;
}

public partial class Inventory
{
    public string m_name = "";
    public int m_width = 8;
    public int m_height = 4;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public int NrOfItems() { return m_inventory.Count; }
    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }
    public ItemDrop.ItemData GetItemAt(int x, int y) { return m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y); }
    public bool HaveItem(string name, bool matchWorldLevel = true) { return m_inventory.Exists(i => i.m_shared.m_name == name); }
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) { return m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack); }
    public List<ItemDrop.ItemData> GetEquippedItems() { return m_inventory.FindAll(i => i.m_equipped); }
    public bool RemoveItem(ItemDrop.ItemData item) { return m_inventory.Remove(item); }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData i in m_inventory.ToArray())
        {
            if (amount <= 0 || i.m_shared.m_name != name) { continue; }
            int take = Math.Min(amount, i.m_stack);
            i.m_stack -= take;
            amount -= take;
            if (i.m_stack <= 0) { m_inventory.Remove(i); }
        }
    }

    public bool AddItem(ItemDrop.ItemData item) { m_inventory.Add(item); return true; }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0) { m_inventory.Remove(item); }
        return true;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool worldLevelBased = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null) { return null; }
        ItemDrop.ItemData d = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        d.m_stack = stack;
        d.m_quality = quality;
        d.m_dropPrefab = prefab;
        m_inventory.Add(d);
        return d;
    }
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public Vector2i m_gridPos;
        public float m_equipDuration { get { return m_shared.m_equipDuration; } }
        public partial class SharedData { public float m_equipDuration; }
    }
}

public partial class Humanoid
{
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public Inventory GetInventory() { return m_inventory; }
    public bool IsItemEquiped(ItemDrop.ItemData item) { return item != null && item.m_equipped; }
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) { if (item == null) { return false; } item.m_equipped = true; return true; }
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) { if (item != null) { item.m_equipped = false; } }
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll) { }
}

public partial class VisEquipment { }
public enum VisSlot { HandLeft, HandRight, BackLeft, BackRight, Chest, Legs, Helmet, Shoulder, Utility, Beard, Hair }

public partial class ArmorStand
{
    public partial class ArmorStandSlot
    {
        public VisSlot m_slot;
    }

    public List<ArmorStandSlot> m_slots = new List<ArmorStandSlot>();
}

public partial class Player
{
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation, WrongBiome, NeedCultivated, NeedDirt, NotInDungeon, NeedHeath }

    public bool m_godMode;
    public bool m_teleporting;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus;
    public bool m_noPlacementCost;
    public Piece m_selectedPiece;
    public GameObject m_hovering;
    public bool m_dead;
    public bool m_placeMode;
    public readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    public readonly List<KeyValuePair<ItemDrop.ItemData, float>> m_actionQueue = new List<KeyValuePair<ItemDrop.ItemData, float>>();
    public int m_piecesListUpdates;

    public bool InGodMode() { return m_godMode; }
    public void SetGodMode(bool godMode) { m_godMode = godMode; }
    public bool IsTeleporting() { return m_teleporting; }
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport) { transform.position = pos; transform.rotation = rot; return true; }
    public GameObject GetHoverObject() { return m_hovering; }
    public Piece GetSelectedPiece() { return m_selectedPiece; }
    public override bool IsDead() { return m_dead; }
    public bool InPlaceMode() { return m_placeMode; }
    public Heightmap.Biome GetCurrentBiome() { return WorldGenerator.instance.GetBiome(transform.position); }
    public int GetActionQueueCount() { return m_actionQueue.Count; }
    public bool IsEquipActionQueued(ItemDrop.ItemData item) { return m_actionQueue.Exists(a => a.Key == item); }
    public void RemoveEquipAction(ItemDrop.ItemData item) { m_actionQueue.RemoveAll(a => a.Key == item); }
    public void QueueEquipAction(ItemDrop.ItemData item) { m_actionQueue.Add(new KeyValuePair<ItemDrop.ItemData, float>(item, item.m_equipDuration)); }
    public void SetPlacementGhostValid(bool valid) { }
    public void UpdatePlacementGhost(bool flashGuardStone) { }
    public void UpdateAvailablePiecesList() { m_piecesListUpdates++; }
    public void UpdateEnvStatusEffects(float dt) { }
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { if (MessageHud.instance != null) { MessageHud.instance.ShowMessage(type, msg); } }
}

public partial class PlayerProfile
{
    public string m_filename = "";
    public long m_playerID = 1L;
    public string GetFilename() { return m_filename; }
    public long GetPlayerID() { return m_playerID; }
}

public partial class Game
{
    public PlayerProfile m_playerProfile = new PlayerProfile();
    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }
    public void SetProfile(string filename, string fileSource) { }
}

public partial class FejdStartup
{
    public List<PlayerProfile> m_profiles = new List<PlayerProfile>();
}

public partial class Localization
{
    public static Localization instance = new Localization();
    public string Localize(string text) { return text; }
    public string Localize(string text, params string[] words) { return text + (words.Length > 0 ? " " + string.Join(" ", words) : ""); }
}

public partial class InventoryGui { public static bool IsVisible() { return false; } }
public partial class Menu : MonoBehaviour { public static bool IsVisible() { return false; } }
public partial class TextInput : MonoBehaviour { public static bool IsVisible() { return false; } }
public partial class Chat : MonoBehaviour { public static Chat instance; public bool HasFocus() { return false; } }
public partial class Console { public static bool IsVisible() { return false; } }
public partial class ZInput { public static bool IsGamepadActive() { return false; } }
public partial class Hud { public static Hud instance; }
public partial class MusicMan : MonoBehaviour { public static MusicMan instance; public string m_randomEventMusic; }
public partial class StaticPhysics : MonoBehaviour { }

public partial class Minimap
{
    public enum MapMode { None, Small, Large }

    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public RawImage m_mapImageLarge;
    public RawImage m_mapImageSmall;
    public RectTransform m_pinRootLarge;
    public float m_minZoom = 0.01f;
    public float m_maxZoom = 1f;
    public float m_largeZoom = 0.1f;
    public float m_smallZoom = 0.01f;
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public Vector3 m_mapOffset;
    public Texture2D m_fogTexture;
    public bool[] m_explored;
    public bool[] m_exploredOthers;

    private void Awake() { instance = this; m_explored = new bool[m_textureSize * m_textureSize]; m_exploredOthers = new bool[m_textureSize * m_textureSize]; }
    private void Update() { }
    public static bool IsOpen() { return instance != null && instance.m_mode == MapMode.Large; }
    public void SetMapMode(MapMode mode) { m_mode = mode; }

    public void WorldToPixel(Vector3 p, out int px, out int py)
    {
        int half = m_textureSize / 2;
        px = Mathf.RoundToInt(p.x / m_pixelSize + half);
        py = Mathf.RoundToInt(p.z / m_pixelSize + half);
    }

    public bool IsExplored(Vector3 worldPoint)
    {
        WorldToPixel(worldPoint, out int x, out int y);
        if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize) { return false; }
        return m_explored[y * m_textureSize + x] || m_exploredOthers[y * m_textureSize + x];
    }

    public void Explore(Vector3 p, float radius)
    {
        int r = Mathf.CeilToInt(radius / m_pixelSize);
        WorldToPixel(p, out int cx, out int cy);
        for (int y = cy - r; y <= cy + r; y++)
            for (int x = cx - r; x <= cx + r; x++)
                if (x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize && (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r) { m_explored[y * m_textureSize + x] = true; }
    }
}

public partial class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
    public GameObject[] m_psystems = new GameObject[0];
    public bool m_isCold;
    public bool m_isFreezing;
    public bool m_isColdAtNight;
    public bool m_isFreezingAtNight;
}

public partial class EnvMan
{
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public EnvSetup m_currentEnv;
    public EnvSetup GetCurrentEnvironment() { return m_currentEnv; }
    public static bool IsDay() { return instance != null && !IsNight(); }
    public static bool IsNight() { if (instance == null || ZNet.instance == null) { return false; } double f = ZNet.instance.GetTimeSeconds() % instance.m_dayLengthSec / instance.m_dayLengthSec; return f < 0.25 || f > 0.75; }
    public static bool IsWet() { return instance != null && instance.m_currentEnv != null && instance.m_currentEnv.m_isWet; }
    public static bool IsCold() { return instance != null && instance.m_currentEnv != null && instance.m_currentEnv.m_isCold; }
    public static bool IsFreezing() { return instance != null && instance.m_currentEnv != null && instance.m_currentEnv.m_isFreezing; }
    public bool CalculateCold() { return IsCold(); }
    public bool CalculateFreezing() { return IsFreezing(); }
}

public partial class Cover
{
    // Cover is a piece's roof above the point: any collider on the piece layers within 10 m up counts.
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float minCoverPercentage = 0.5f)
    {
        underRoof = Physics.Raycast(startPos, Vector3.up, out RaycastHit _, 10f, LayerMask.GetMask("Default", "static_solid", "piece"));
        coverPercentage = underRoof ? 1f : 0f;
    }
}

public partial class Fireplace
{
    public float m_maxFuel = 10f;
    public float m_startFuel = 3f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public bool m_canRefill = true;
    public bool m_canTurnOff;
    public float m_holdRepeatInterval = 0.2f;
    public float m_coverCheckOffset = 0.5f;
    public ItemDrop m_fuelItem;
    public float m_lastUseTime;
    public ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public bool Interact(Humanoid user, bool hold, bool alt) { return false; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    public string GetHoverText() { return ""; }
    public void TryGetItems(Player player, ref List<string> items) { }
    public bool CanUseItems(Player player, bool sendErrorMessage = true) { return false; }
    public bool IsBurning() { return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f; }

    public void RPC_AddFuelAmount(long sender, float amount)
    {
        ZDO z = m_nview.GetZDO();
        z.Set(ZDOVars.s_fuel, Mathf.Clamp(z.GetFloat(ZDOVars.s_fuel, 0f) + amount, 0f, m_maxFuel));
    }
}

public partial class PrivateArea
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public CircleProjector m_areaMarker;
    public Piece m_piece;
    public ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); m_piece = GetComponent<Piece>(); m_allAreas.Add(this); }
    private void OnDestroy() { m_allAreas.Remove(this); }
    public void UpdateStatus() { }
    public bool IsEnabled() { return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled, false); }
    public bool IsInside(Vector3 point, float radius) { return Utils.DistanceXZ(transform.position, point) < m_radius + radius; }
    public bool HaveLocalAccess() { return m_piece != null && Player.m_localPlayer != null && m_piece.GetCreator() == Player.m_localPlayer.GetPlayerID(); }

    // Inside an enabled ward that is not ours, access is refused.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea a in m_allAreas)
        {
            if (a.IsEnabled() && a.IsInside(point, radius) && !a.HaveLocalAccess()) { return false; }
        }
        return true;
    }
}

public partial class CircleProjector : MonoBehaviour { public float m_radius = 5f; }

public partial class Piece
{
    public static readonly List<Piece> s_allPieces = new List<Piece>();
    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];
    public long m_creator;
    public ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); s_allPieces.Add(this); }
    private void OnDestroy() { s_allPieces.Remove(this); }
    public long GetCreator() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) : m_creator; }

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid()) { m_nview.GetZDO().Set(ZDOVars.s_creator, uid); }
    }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece x in s_allPieces) { if (Vector3.Distance(x.transform.position, p) < radius) { pieces.Add(x); } }
    }
}

public partial class ZNetScene
{
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    public bool IsAreaReady(Vector3 point) { return true; }
    public void Destroy(GameObject go)
    {
        ZNetView nv = go.GetComponent<ZNetView>();
        if (nv != null && nv.GetZDO() != null) { m_instances.Remove(nv.GetZDO()); if (ZDOMan.instance != null) { ZDOMan.instance.DestroyZDO(nv.GetZDO()); } }
        UnityEngine.Object.Destroy(go);
    }
}

public partial class ZPackage
{
    private readonly List<object> m_items = new List<object>();
    private int m_read;
    public void Write(int v) { m_items.Add(v); }
    public void Write(long v) { m_items.Add(v); }
    public void Write(float v) { m_items.Add(v); }
    public void Write(string v) { m_items.Add(v); }
    public void Write(bool v) { m_items.Add(v); }
    public void Write(byte[] v) { m_items.Add(v); }
    public int ReadInt() { return (int)m_items[m_read++]; }
    public long ReadLong() { return (long)m_items[m_read++]; }
    public float ReadSingle() { return (float)m_items[m_read++]; }
    public string ReadString() { return (string)m_items[m_read++]; }
    public bool ReadBool() { return (bool)m_items[m_read++]; }
    public byte[] ReadByteArray() { return (byte[])m_items[m_read++]; }
}

public partial class ZRoutedRpc
{
    public void Register(string name, Action<long> f) { m_handlers[name] = f; }
    public void Register<T>(string name, Action<long, T> f) { m_handlers[name] = f; }
}

public partial class HitData
{
    public partial struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() { return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit; }
    }

    public partial struct DamageModifiers { }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public int m_toolTier;
}

public partial interface IDestructible
{
    void Damage(HitData hit);
}

public partial class Destructible : IDestructible
{
    public float m_health = 1f;
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public float m_minDamageTreshold;
    public GameObject m_spawnWhenDestroyed;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
    public float m_hitNoise;
    public float m_destroyNoise;
    public ZNetView m_nview;
    public bool m_destroyed;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public void Damage(HitData hit)
    {
        if (m_destroyed || hit.m_toolTier < m_minToolTier) { return; }
        m_health -= hit.m_damage.GetTotalDamage();
        if (m_health <= 0f) { Destroy(hit); }
    }

    public void Destroy(HitData hit = null)
    {
        m_destroyed = true;
        if (m_spawnWhenDestroyed != null) { UnityEngine.Object.Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation); }
        if (m_nview != null) { m_nview.Destroy(); } else { UnityEngine.Object.Destroy(gameObject); }
    }
}

public partial class Projectile
{
    public static GameObject FindHitObject(Collider collider)
    {
        if (collider == null) { return null; }
        IDestructible d = collider.gameObject.GetComponentInParent<IDestructible>();
        return d != null ? ((Component)d).gameObject : collider.gameObject;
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

    // A weighted pick of drops, m_dropMin to m_dropMax of them.
    public List<GameObject> GetDropList()
    {
        var res = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) { return res; }
        int n = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        float total = m_drops.Sum(d => d.m_weight);
        for (int i = 0; i < n; i++)
        {
            float r = UnityEngine.Random.Range(0f, total);
            foreach (DropData d in m_drops)
            {
                r -= d.m_weight;
                if (r > 0f) { continue; }
                int stack = UnityEngine.Random.Range(d.m_stackMin, d.m_stackMax + 1);
                for (int k = 0; k < stack; k++) { res.Add(d.m_item); }
                break;
            }
        }
        return res;
    }
}

public partial class MineRock5
{
    public DropTable m_dropItems = new DropTable();
}

public partial class MineRock
{
    public DropTable m_dropItems = new DropTable();
    private void Start() { }
}

public partial class Pickable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public bool m_harvestable;
    public GameObject m_hideWhenPicked;
    public int m_respawnTimeMinutes;
    public ZNetView m_nview;
    public bool m_picked;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }
}

public partial class CharacterDrop
{
    public partial class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();
    public Character m_character;

    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var res = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? m_character.GetLevel() : 1;
        foreach (Drop d in m_drops)
        {
            if (UnityEngine.Random.value > d.m_chance) { continue; }
            int n = UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1);
            if (d.m_levelMultiplier) { n *= level; }
            if (n > 0) { res.Add(new KeyValuePair<GameObject, int>(d.m_prefab, n)); }
        }
        return res;
    }
}

public partial class MonsterAI
{
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
}

public partial class Pathfinding
{
    public static Pathfinding instance;
    public float m_updateInterval = 10f;
    private void Awake() { instance = this; }
    public void Buildtiles() { }
    public void BuildTile() { }
    public void RebuildLinks() { }
}

public partial class LiquidVolume
{
    public LiquidType m_liquidType = LiquidType.Water;
    public int m_width = 32;
    public float m_scale = 1f;
    public float[] m_depth;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_depth == null || m_depth.Length != (m_width + 1) * (m_width + 1)) { m_depth = new float[(m_width + 1) * (m_width + 1)]; }
    }

    private void OnDestroy() { }
    public float GetDepth(int x, int y) { return m_depth[y * (m_width + 1) + x]; }

    // The shape is saved as: version 1, width, scale, then the depths.
    public void Save()
    {
        var ms = new System.IO.MemoryStream();
        using (var w = new System.IO.BinaryWriter(ms))
        {
            w.Write(1); w.Write(m_width); w.Write(m_scale);
            foreach (float d in m_depth) { w.Write(d); }
        }
        m_nview.GetZDO().Set("LiquidData".GetStableHashCode(), ms.ToArray());
    }
}

public partial class ZoneSystem
{
    public partial class ZoneLocation { public string m_prefabName = ""; }
    public partial struct LocationInstance { public ZoneLocation m_location; public Vector3 m_position; }
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
}

public partial class ZDO
{
    public byte[] GetByteArray(int hash, byte[] def = null) { return Get(hash, def); }
    public void Set(int hash, byte[] v) { m_values[hash] = v; }
}

public partial class ZRoutedRpc
{
    public long GetServerPeerID() { return 0L; }
}

public partial class Attack
{
    public static int m_attackMask;
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public float m_attackRange = 1.5f;

    public void SpawnOnHitTerrain(Vector3 hitPoint, GameObject prefab, Character character, ItemDrop.ItemData weapon, bool isProjectile) { }

    // A melee swing: every destructible within reach in front of the attacker, on the attack's layers, takes the weapon's damage.
    public void DoMeleeAttack()
    {
        if (m_character == null) { return; }
        Transform t = m_character.transform;
        Vector3 at = t.position + t.forward * (m_attackRange * 0.5f) + Vector3.up;
        foreach (Collider c in Physics.OverlapSphere(at, m_attackRange))
        {
            if ((m_attackMask & (1 << c.gameObject.layer)) == 0 || c.transform.IsChildOf(t)) { continue; }
            IDestructible d = c.gameObject.GetComponentInParent<IDestructible>();
            if (d == null) { continue; }
            var hit = new HitData { m_point = c.bounds.center, m_dir = t.forward };
            hit.m_damage.m_slash = m_weapon != null ? m_weapon.m_shared.m_damages.m_slash : 1f;
            d.Damage(hit);
        }
    }
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public partial class SharedData { public HitData.DamageTypes m_damages; }
    }
}

public partial class Plant
{
    public float m_growTime = 4000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    public float GetGrowTime() { return m_growTime; }

    public double TimeSincePlanted()
    {
        long planted = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks) : ZNet.instance.GetTime().Ticks;
        return (ZNet.instance.GetTime() - new DateTime(planted)).TotalSeconds;
    }

    // The sapling is replaced by its grown prefab.
    public GameObject Grow()
    {
        if (m_grownPrefabs.Length == 0) { return null; }
        GameObject grown = UnityEngine.Object.Instantiate(m_grownPrefabs[0], transform.position, transform.rotation);
        if (m_nview != null) { m_nview.Destroy(); } else { UnityEngine.Object.Destroy(gameObject); }
        return grown;
    }
}

public partial class TreeBase
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public ZNetView m_nview;
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    public void RPC_Damage(long sender, HitData hit) { }
}

public partial class TreeLog
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public void Destroy(HitData hitData, bool destroyWithoutDrop) { }
}

public partial class DropOnDestroyed
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public void OnDestroyed() { }
}


public partial class Player
{
    private void Update() { }
}

// Interactables that a ward locks; each checks the ward as the game's do.
public partial class Beehive : MonoBehaviour
{
    public bool Interact(Humanoid character, bool repeat, bool alt) { return PrivateArea.CheckAccess(transform.position); }
    public string GetHoverText() { return "Beehive"; }
}

public partial class SapCollector : MonoBehaviour
{
    public bool Interact(Humanoid character, bool repeat, bool alt) { return PrivateArea.CheckAccess(transform.position); }
    public string GetHoverText() { return "SapCollector"; }
}

public partial class Fermenter
{
    public bool Interact(Humanoid user, bool hold, bool alt) { return PrivateArea.CheckAccess(transform.position); }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return PrivateArea.CheckAccess(transform.position); }
    public string GetHoverText() { return "Fermenter"; }
}

public partial class Incinerator : MonoBehaviour
{
    public bool OnIncinerate(Switch sw, Humanoid user, ItemDrop.ItemData item) { return PrivateArea.CheckAccess(transform.position); }
    public string GetLeverHoverText() { return "Incinerator"; }
}

public partial class Sign : MonoBehaviour
{
    public string m_text = "";
    public bool Interact(Humanoid character, bool hold, bool alt) { return PrivateArea.CheckAccess(transform.position); }
    public string GetHoverText() { return m_text; }
    public void SetText(string text) { if (PrivateArea.CheckAccess(transform.position)) { m_text = text; } }
}

public partial class MapTable
{
    public bool OnRead(Switch caller, Humanoid user, ItemDrop.ItemData item, bool showMessage) { return PrivateArea.CheckAccess(transform.position); }
    public bool OnWrite(Switch caller, Humanoid user, ItemDrop.ItemData item) { return PrivateArea.CheckAccess(transform.position); }
    public string GetReadHoverText() { return "MapTable"; }
    public string GetWriteHoverText() { return "MapTable"; }
}
