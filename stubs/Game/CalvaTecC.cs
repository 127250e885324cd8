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
        public float m_spawnDistance = 10f;
        public float m_spawnRadiusMin;
        public float m_spawnRadiusMax;
        public float m_maxTilt = 35f;
        public bool m_canSpawnCloseToPlayer;
        public bool m_insidePlayerBase;
    }

    private void OnDestroy() { m_instances.Remove(this); }

    /// <summary>
    /// This takes the first player and their own position, where the game searches for a free
    /// ground point near a player in a base.
    /// </summary>
    public bool FindBaseSpawnPoint(SpawnData spawn, List<Player> allPlayers, out Vector3 spawnCenter, out Player targetPlayer)
    {
        targetPlayer = allPlayers.Count > 0 ? allPlayers[0] : null;
        spawnCenter = targetPlayer != null ? targetPlayer.transform.position : transform.position;
        return targetPlayer != null;
    }

}

public partial class Character
{
    public Faction GetFaction() { return m_faction; }
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public partial class ItemStand
{
    public string GetHoverName() { return m_name; }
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

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>
    /// This destroys the creature at once, while the game first moves it away from players and
    /// despawns it only once it is far enough away.
    /// </summary>
    public void MoveAwayAndDespawn(float dt, bool run) { if (m_nview != null && m_nview.IsValid()) { m_nview.Destroy(); } }
    public void SetAlerted(bool alert) { m_alerted = alert; }
    public bool IsAlerted() { return m_alerted; }
    public void SetHuntPlayer(bool hunt) { m_huntPlayer = hunt; }
    public virtual bool HuntPlayer() { return m_huntPlayer; }
    /// <summary>
    /// Always true without moving, unlike the game, which moves the creature away from the point.
    /// </summary>
    public bool Flee(float dt, Vector3 from) { return true; }
    public bool DespawnInDay() { return m_despawnInDay; }
    /// <summary>
    /// No static target is ever found here, while the game searches the nearby pieces.
    /// </summary>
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

    protected override void Awake() { base.Awake(); }
    public override bool HuntPlayer() { return base.HuntPlayer(); }

    public void SetDespawnInDay(bool despawn) { m_despawnInDay = despawn; }

    /// <summary>
    /// There is no target search here: both flags are always false and no target is set, unlike the
    /// game, which looks for enemies it can see or hear.
    /// </summary>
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

    // The start message shows the first time the event shows here, the end message when it ends while shown.
    public void OnActivate()
    {
        m_active = true;
        if (m_firstActivation) { m_firstActivation = false; Announce(m_startMessage); }
    }

    public void OnDeactivate(bool end)
    {
        m_active = false;
        if (end) { Announce(m_endMessage); }
    }

    private static void Announce(string text)
    {
        if (!string.IsNullOrEmpty(text) && MessageHud.instance != null) { MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text); }
    }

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
    public float m_eventChance = 25f;
    public RandomEvent m_forcedEvent;
    public RandomEvent m_activeEvent;

    public partial class PlayerEventData
    {
        public Vector3 position;
        public Heightmap.Biome biome;
        public int baseValue;
        public HashSet<string> possibleEvents = new HashSet<string>();
    }

    private void OnDestroy() { if (instance == this) { instance = null; } }

    private float m_sendTimer;

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (m_randomEvent != null && m_randomEvent.Update(true, m_randomEvent == m_activeEvent, IsAnyPlayerInEventArea(m_randomEvent), dt))
        {
            SetRandomEvent(null, Vector3.zero);
        }
        // The server tells the clients its event every couple of seconds.
        m_sendTimer += dt;
        if (m_sendTimer > 2f && ZNet.instance != null && ZNet.instance.IsServer()) { m_sendTimer = 0f; SendCurrentRandomEvent(); }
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

    public RandomEvent GetEvent(string name) { return m_events.Find(e => e.m_name == name); }
    public RandomEvent GetActiveEvent() { return m_activeEvent; }
    public string GetMusicOverride() { return m_activeEvent != null && m_activeEvent.m_forceMusic.Length > 0 ? m_activeEvent.m_forceMusic : null; }

    // The server tells clients its raid; on one machine the local handler gets it.
    public void SendCurrentRandomEvent()
    {
        RandomEvent r = m_randomEvent;
        RPC_SetEvent(0L, r != null ? r.m_name : "", r != null ? r.m_time : 0f, r != null ? r.m_pos : Vector3.zero);
    }

    /// <summary>
    /// Empty in this stub, so a client never takes the server's event, while in the game this sets
    /// the local event from these values.
    /// </summary>
    public void RPC_SetEvent(long sender, string eventName, float time, Vector3 pos) { }

    public void StartRandomEvent()
    {
        List<KeyValuePair<RandomEvent, Vector3>> all = GetPossibleRandomEvents();
        if (all.Count == 0) { return; }
        KeyValuePair<RandomEvent, Vector3> pick = all[UnityEngine.Random.Range(0, all.Count)];
        SetRandomEvent(pick.Key.Clone(), pick.Value);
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
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public HashSet<string> m_tempGlobalKeysSaveClone = new HashSet<string>();

    public partial class ZoneVegetation
    {
        public string m_name = "";
        public GameObject m_prefab;
        public float m_groundOffset;
    }

    private void OnDestroy() { if (instance == this) { instance = null; } }

    public void PrepareSave() { m_tempGlobalKeysSaveClone = new HashSet<string>(m_globalKeys); }
}

public partial class Heightmap
{
    /// <summary>
    /// This never reports a queued rebuild, and Regenerate does nothing, unlike the game's terrain
    /// rebuild.
    /// </summary>
    public static bool HaveQueuedRebuild(Vector3 point, float radius) { return false; }
    public void Regenerate() { }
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

public partial class ZDOMan
{
    // The objects in the zones around a sector, up to the given area.
    public void FindSectorObjects(Vector2i sector, SimulationDistance area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        // This scans every object instead of the sector grid, and distantSectorObjects is never
        // filled, while the game adds the wider area's objects there.
        foreach (ZDO z in m_objectsByID.Values)
        {
            Vector2i s = ZoneSystem.GetZone(z.m_position);
            if (Math.Abs(s.x - sector.x) <= area.m_area && Math.Abs(s.y - sector.y) <= area.m_area) { sectorObjects.Add(z); }
        }
    }

    private float m_sendTimer;

    // The server sends every peer a round of objects twenty times a second.
    public void Update(float dt)
    {
        m_sendTimer += dt;
        if (m_sendTimer < 0.05f || ZNet.instance == null || !ZNet.instance.IsServer()) { return; }
        m_sendTimer = 0f;
        foreach (ZNetPeer p in ZNet.instance.GetPeers().ToArray()) { SendZDOs(new ZDOPeer { m_peer = p }, false); }
    }
}

public partial struct SimulationDistance
{
    public int m_area;
    public int m_distantArea;
    public SimulationDistance(int area, int distantArea, bool full) { m_area = area; m_distantArea = distantArea; }
}

public partial class ZDO
{
    internal bool m_valid = true;

    public bool IsValid() { return m_valid; }
    public void SetOwnerInternal(long uid) { m_owner = uid; }
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) { return m_connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None; }
}

public partial class ZNetView
{
    public bool HasOwner() { return m_zdo != null && m_zdo.HasOwner(); }

    public void Destroy()
    {
        if (m_zdo != null && ZDOMan.instance != null) { ZDOMan.instance.DestroyZDO(m_zdo); }
        UnityEngine.Object.Destroy(gameObject);
    }
}

public partial class ZNet
{
    public ZDOID LocalPlayerCharacterID { get { return Player.m_localPlayer != null ? Player.m_localPlayer.GetZDOID() : ZDOID.None; } }

    public List<ZDO> GetAllCharacterZDOS()
    {
        var res = new List<ZDO>();
        foreach (Player p in Player.s_players) { ZDO z = p.m_nview != null ? p.m_nview.GetZDO() : null; if (z != null) { res.Add(z); } }
        foreach (ZNetPeer peer in m_peers) { ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null; if (z != null) { res.Add(z); } }
        return res;
    }

    // The world save: the keys' save copy is made, the raids add theirs, and the copy is what the world keeps.
    public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false)
    {
        m_saves++;
        if (ZoneSystem.instance == null) { return; }
        ZoneSystem.instance.PrepareSave();
        if (RandEventSystem.instance != null) { RandEventSystem.instance.PrepareSave(); }
        ZoneSystem.s_savedGlobalKeys = new List<string>(ZoneSystem.instance.m_tempGlobalKeysSaveClone);
    }
    public int m_saves;
}

public partial class Inventory
{
    public int NrOfItems() { return m_inventory.Count; }
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public float m_equipDuration { get { return m_shared.m_equipDuration; } }
        public partial class SharedData { public float m_equipDuration; }
    }
}

public partial class VisEquipment { }
public enum VisSlot { HandLeft, HandRight, BackLeft, BackRight, Chest, Legs, Helmet, Shoulder, Utility, Beard, Hair }

public partial class ArmorStand
{
    public partial class ArmorStandSlot
    {
        public VisSlot m_slot;
    }

}

public partial class Player
{

    public GameObject m_hovering;
    public readonly List<KeyValuePair<ItemDrop.ItemData, float>> m_actionQueue = new List<KeyValuePair<ItemDrop.ItemData, float>>();

    public GameObject GetHoverObject() { return m_hovering; }
    public int GetActionQueueCount() { return m_actionQueue.Count; }
    public bool IsEquipActionQueued(ItemDrop.ItemData item) { return m_actionQueue.Exists(a => a.Key == item); }
    public void RemoveEquipAction(ItemDrop.ItemData item) { m_actionQueue.RemoveAll(a => a.Key == item); }
    public void QueueEquipAction(ItemDrop.ItemData item) { m_actionQueue.Add(new KeyValuePair<ItemDrop.ItemData, float>(item, item.m_equipDuration)); }
    public void SetPlacementGhostValid(bool valid) { }
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { if (MessageHud.instance != null) { MessageHud.instance.ShowMessage(type, msg); } }
}

public partial class PlayerProfile
{
    public string m_filename = "";
    public string GetFilename() { return m_filename; }
}

public partial class Game
{
    /// <summary>
    /// Empty in this stub, while the game records which profile to load.
    /// </summary>
    public void SetProfile(string filename, string fileSource) { }
}

public partial class FejdStartup
{
    public List<PlayerProfile> m_profiles = new List<PlayerProfile>();
}

public partial class Localization
{
    /// <summary>
    /// This appends the words instead of translating, so "$a" with "x" gives "$a x", while the game
    /// replaces the $ tokens and fills the words into their placeholders.
    /// </summary>
    public string Localize(string text, params string[] words) { return text + (words.Length > 0 ? " " + string.Join(" ", words) : ""); }
}

public partial class Chat : MonoBehaviour { public static Chat instance; public bool HasFocus() { return false; } }
public partial class MusicMan : MonoBehaviour
{
    public static MusicMan instance;
    public string m_randomEventMusic;

    public void Awake() { instance = this; }
    // The active event's music plays while it lasts.
    private void Update() { m_randomEventMusic = RandEventSystem.instance != null ? RandEventSystem.instance.GetMusicOverride() : null; }
}
public partial class StaticPhysics : MonoBehaviour { }

public partial class Minimap
{
    public RawImage m_mapImageLarge;
    public RawImage m_mapImageSmall;
    public RectTransform m_pinRootLarge;
    public float m_maxZoom = 1f;
    public float m_largeZoom = 0.1f;
    public float m_smallZoom = 0.01f;
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public Vector3 m_mapOffset;
    public Texture2D m_fogTexture;
    public bool[] m_explored = new bool[256 * 256];
    public bool[] m_exploredOthers = new bool[256 * 256];

    // The map is explored round the local player and updated every frame, as the game does.
    private void Update() { if (Player.m_localPlayer != null) { UpdateExplore(Time.deltaTime, Player.m_localPlayer); UpdateMap(Player.m_localPlayer, Time.deltaTime, true); } }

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
    public bool m_isCold;
    public bool m_isFreezing;
    public bool m_isColdAtNight;
    public bool m_isFreezingAtNight;
}

public partial class EnvMan
{

    // The weather's cold and freezing as the game works them out each frame.
    public bool CalculateCold() { return IsCold(); }
    public bool CalculateFreezing() { return IsFreezing(); }
}

public partial class Cover
{
    // Cover is a piece's roof above the point: any collider on the piece layers within 10 m up counts.
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float minCoverPercentage = 0.5f)
    {
        // This casts only one upward ray and ignores minCoverPercentage, while the game casts many
        // rays over the upper hemisphere and reports the share of them that hit.
        underRoof = Physics.Raycast(startPos, Vector3.up, out RaycastHit _, 10f, LayerMask.GetMask("Default", "static_solid", "piece"));
        coverPercentage = underRoof ? 1f : 0f;
    }
}

public partial class Fireplace
{
    public float m_lastUseTime;

    /// <summary>
    /// A fire cannot be fed here, because interaction and item use return false, unlike the game,
    /// which adds fuel. The hover text is blank too.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) { return false; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    public string GetHoverText() { return ""; }
    public void TryGetItems(Player player, ref List<string> items) { }
    public bool CanUseItems(Player player, bool sendErrorMessage = true) { return false; }

    public void RPC_AddFuelAmount(long sender, float amount)
    {
        ZDO z = m_nview.GetZDO();
        z.Set(ZDOVars.s_fuel, Mathf.Clamp(z.GetFloat(ZDOVars.s_fuel, 0f) + amount, 0f, m_maxFuel));
    }
}

public partial class PrivateArea
{
    public ZNetView m_nview;

    public void UpdateStatus() { }
    /// <summary>
    /// Only the creator counts here, while the game also grants access to permitted players.
    /// </summary>
    public bool HaveLocalAccess() { return m_piece != null && Player.m_localPlayer != null && m_piece.GetCreator() == Player.m_localPlayer.GetPlayerID(); }
}

public partial class CircleProjector : MonoBehaviour { public float m_radius = 5f; }

public partial class Piece
{
    public static readonly List<Piece> s_allPieces = new List<Piece>();
    public ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); s_allPieces.Add(this); }
    private void OnDestroy() { s_allPieces.Remove(this); }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece x in s_allPieces) { if (Vector3.Distance(x.transform.position, p) < radius) { pieces.Add(x); } }
    }
}

public partial class ZNetScene
{
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public void Update() { RemoveObjects(); }

    // An object whose ZDO was destroyed leaves the world.
    private void RemoveObjects()
    {
        List<ZDO> gone = null;
        foreach (KeyValuePair<ZDO, ZNetView> kv in m_instances)
        {
            if (ZDOMan.instance.GetZDO(kv.Key.m_uid) != kv.Key) { (gone = gone ?? new List<ZDO>()).Add(kv.Key); }
        }
        if (gone == null) { return; }
        foreach (ZDO zdo in gone)
        {
            ZNetView v = m_instances[zdo];
            m_instances.Remove(zdo);
            if (v != null) { UnityEngine.Object.Destroy(v.gameObject); }
        }
    }
}

public partial class ZPackage
{
    private readonly List<object> m_items = new List<object>();
    private int m_read;
}

public partial class HitData
{

    public partial struct DamageModifiers { }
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
        // Damage modifiers and m_minDamageTreshold are ignored and no hit effect plays, unlike the
        // game's destructible.
        if (m_destroyed || hit.m_toolTier < m_minToolTier) { return; }
        m_health -= hit.m_damage.GetTotalDamage();
        if (m_health <= 0f) { Destroy(hit); }
    }

    public void Destroy(HitData hit = null)
    {
        m_destroyed = true;
        GetComponent<DropOnDestroyed>()?.OnDestroyed();
        if (m_spawnWhenDestroyed != null) { UnityEngine.Object.Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation); }
        if (m_nview != null) { m_nview.Destroy(); } else { UnityEngine.Object.Destroy(gameObject); }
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
    public bool m_harvestable;
    public GameObject m_hideWhenPicked;
    public float m_respawnTimeMinutes;
    public ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    // The owner's respawn tick: a picked one whose time has passed grows back.
    public void UpdateRespawn()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !m_picked) { return; }
        if (ShouldRespawn()) { SetPicked(false); }
    }
}

public partial class MonsterAI
{
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
}

public partial class Pathfinding
{
    public float m_updateInterval = 10f;
    /// <summary>
    /// These are empty, so no navmesh tiles or links are built, unlike the game.
    /// </summary>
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

public partial class ZRoutedRpc
{
    public void Register(string name, Action<long> f) { m_handlers[name] = f; }
    /// <summary>
    /// Always 0 here, while the game returns the server peer's ID.
    /// </summary>
    public long GetServerPeerID() { return 0L; }
}

public partial class Attack
{
    public static int m_attackMask;
    public float m_attackRange = 1.5f;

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

// A standing tree: the owner takes the hit off its health; felled, it drops its table and goes.
public partial class TreeBase
{
    public ZNetView m_nview;
    public float m_health = 20f;
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) { return; }
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health > 0f) { return; }
        foreach (GameObject drop in m_dropWhenDestroyed.GetDropList()) { UnityEngine.Object.Instantiate(drop, transform.position + Vector3.up, Quaternion.identity); }
        m_nview.Destroy();
    }
}

public partial class TreeLog
{
    public void Destroy(HitData hitData, bool destroyWithoutDrop)
    {
        if (!destroyWithoutDrop) { foreach (GameObject drop in m_dropWhenDestroyed.GetDropList()) { UnityEngine.Object.Instantiate(drop, transform.position + Vector3.up, Quaternion.identity); } }
        ZNetView view = GetComponent<ZNetView>();
        if (view != null) { view.Destroy(); } else { UnityEngine.Object.Destroy(gameObject); }
    }
}

// Drops its table where the destructible it sits on breaks.
public partial class DropOnDestroyed
{
    public void OnDestroyed()
    {
        foreach (GameObject drop in m_dropWhenDestroyed.GetDropList()) { UnityEngine.Object.Instantiate(drop, transform.position + Vector3.up, Quaternion.identity); }
    }
}

// Interactables that a ward locks; each checks the ward as the game's do.
public partial class Beehive : MonoBehaviour
{
    /// <summary>
    /// This only checks the ward and takes no honey, while in the game interacting also collects
    /// the honey. The hover text is fixed as well.
    /// </summary>
    public bool Interact(Humanoid character, bool repeat, bool alt) { return PrivateArea.CheckAccess(transform.position); }
    public string GetHoverText() { return "Beehive"; }
}

public partial class SapCollector : MonoBehaviour
{
    public bool Interact(Humanoid character, bool repeat, bool alt) { return PrivateArea.CheckAccess(transform.position); }
    public string GetHoverText() { return "SapCollector"; }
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
    // Reading merges the table's map into the player's; writing stores the player's map on the table's ZDO.
    public bool OnRead(Switch caller, Humanoid user, ItemDrop.ItemData item, bool showMessage)
    {
        if (!PrivateArea.CheckAccess(transform.position)) { return false; }
        ZDO z = GetComponent<ZNetView>()?.GetZDO();
        byte[] data = z?.GetByteArray(ZDOVars.s_data, null);
        if (data != null && Minimap.instance != null) { Minimap.instance.AddSharedMapData(data); }
        return true;
    }

    public bool OnWrite(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (!PrivateArea.CheckAccess(transform.position)) { return false; }
        ZDO z = GetComponent<ZNetView>()?.GetZDO();
        if (z != null && Minimap.instance != null) { z.Set(ZDOVars.s_data, Minimap.instance.GetSharedMapData(z.GetByteArray(ZDOVars.s_data, null))); }
        return true;
    }
    public string GetReadHoverText() { return "MapTable"; }
    public string GetWriteHoverText() { return "MapTable"; }
}

public partial class InventoryGui
{
    // The container panel: shown while an open container is owned here.
    public RectTransform m_container;

    private void Update()
    {
        if (m_container == null) { m_container = new GameObject("Container", typeof(RectTransform)).GetComponent<RectTransform>(); m_container.SetParent(transform, false); }
        m_container.gameObject.SetActive(m_currentContainer != null && m_currentContainer.IsOwner());
    }
}

public partial class Skills
{
    private void Awake() { m_player = GetComponent<Player>(); }
}
