// Stand-in for the game's members that the small folders (ships, ocean, pieces, tames, forge, slots, water) reach.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class DungeonDB : MonoBehaviour
{
    public static DungeonDB instance;
    public void Start() { instance = this; }
}

public partial class Piece
{
    public bool m_enabled = true;
    public Vector3 FindClosestPoint(Vector3 p) { return transform.position; }

    public partial class Requirement
    {
        public int GetAmount(int qualityLevel) { return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel; }
    }
}

public partial class PieceTable
{
    public GameObject GetSelectedPrefab() { return m_availablePieces.Count > 0 ? m_availablePieces[0].gameObject : null; }
}

// The usage tags are the flags of Piece.UsageTagFlags, by index.
public partial class ByUsagePieceList
{
    public int TagCount { get { return Enum.GetValues(typeof(Piece.UsageTagFlags)).Length; } }
    public int GetTagIdByIndex(int i) { return i; }
    public string GetTagDisplayName(int i) { return "$hud_usage_" + Enum.GetValues(typeof(Piece.UsageTagFlags)).GetValue(i).ToString().ToLowerInvariant(); }
}

public partial class CraftingStation
{
    public bool m_upgrader;
}

public partial class ItemDrop
{

    public void SetStack(int stack) { m_itemData.m_stack = stack; }

    public partial class ItemData
    {
        public bool m_cheated;
        public float GetWeight(int stack = -1) { return m_shared.m_weight * (stack < 0 ? m_stack : stack); }

        public partial class SharedData
        {
            public float m_upgradeChance = 1f;
            public float m_breakChance;
            public float m_breakReturnIngreientsAmount;
            public bool m_isDrink;
        }
    }
}

public partial struct Vector2i
{
    public static bool operator ==(Vector2i a, Vector2i b) { return a.x == b.x && a.y == b.y; }
    public static bool operator !=(Vector2i a, Vector2i b) { return !(a == b); }
    public override bool Equals(object o) { return o is Vector2i v && v == this; }
    public override int GetHashCode() { return x * 397 ^ y; }
    public override string ToString() { return "(" + x + ", " + y + ")"; }
}

public partial class Inventory
{

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item) ? item : null;
    }

    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory.ContainsItem(item) && AddItem(item)) { fromInventory.m_inventory.Remove(item); }
    }

    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData i in fromInventory.m_inventory.ToList()) { MoveItemToThis(fromInventory, i); }
    }
}

public partial class InventoryGrid
{
    public Inventory m_inventory;

    // An item dragged from another inventory onto a free cell of this grid.
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (!fromInventory.ContainsItem(item)) { return false; }
        ItemDrop.ItemData at = m_inventory.GetItemAt(pos.x, pos.y);
        if (at == item) { return true; }
        if (at != null)
        {
            // The same kind stacks onto it, up to a full stack; anything else stays put.
            int n = Math.Min(amount, at.m_shared.m_maxStackSize - at.m_stack);
            if (at.m_shared.m_name != item.m_shared.m_name || at.m_quality != item.m_quality || n <= 0) { return false; }
            at.m_stack += n;
            fromInventory.RemoveItem(item, n);
            return true;
        }
        if (amount < item.m_stack)
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = amount;
            item.m_stack -= amount;
            return m_inventory.AddItem(part, pos);
        }
        fromInventory.m_inventory.Remove(item);
        return m_inventory.AddItem(item, pos);
    }
}

public partial class InventoryGui
{
    public InventoryGrid m_playerGrid;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;

    // Closing the screen closes the open container.
    public void Hide()
    {
        m_visible = false;
        if (m_currentContainer != null) { m_currentContainer.m_inUse = false; m_currentContainer = null; }
    }

    // Crafts the selected recipe: takes its resources, then adds the item or raises the upgraded item's quality.
    // A refinement with an upgrade resource rolls that resource's odds: above the success band it falls back a
    // level, in the break band the item is destroyed and the resource's return share of the level comes back.
    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null) { return; }
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        ItemDrop.ItemData.SharedData odds = null;
        foreach (Piece.Requirement r in m_craftRecipe.m_resources)
        {
            if (r.m_resItem != null && r.m_upgraderResource) { odds = r.m_resItem.m_itemData.m_shared; }
            if (r.m_resItem != null) { player.GetInventory().RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.GetAmount(quality)); }
        }
        if (m_craftUpgradeItem == null) { player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject, m_craftRecipe.m_amount); return; }
        float roll = UnityEngine.Random.value;
        if (odds == null || roll < odds.m_upgradeChance) { m_craftUpgradeItem.m_quality = quality; return; }
        if (roll < 1f - odds.m_breakChance) { m_craftUpgradeItem.m_quality = Mathf.Max(1, quality - 2); return; }
        player.GetInventory().RemoveItem(m_craftUpgradeItem);
        foreach (Piece.Requirement r in m_craftRecipe.m_resources)
        {
            int back = r.m_resItem != null && !r.m_upgraderResource ? Mathf.RoundToInt(r.GetAmount(quality) * odds.m_breakReturnIngreientsAmount) : 0;
            if (back > 0) { player.GetInventory().AddItem(r.m_resItem.gameObject, back); }
        }
    }
}

public partial class Character
{
    public float m_radius = 0.5f;
    public float GetRadius() { return m_radius; }
}

public partial class Player
{
    public bool m_noPlacementCost;
    public int m_placeRotation;
    public float m_placeRotationDegrees = 22.5f;
    public Transform m_attachPoint;

    public bool PlacementCostDisabled { get { return m_noPlacementCost; } }
    /// <summary>
    /// This is fixed at false here, so alternative placement never turns on; in the game it follows
    /// the player's input.
    /// </summary>
    public bool AlternativePlacementActive { get { return false; } }

    public bool NoCostCheat() { return m_noPlacementCost; }
    public CraftingStation GetCurrentCraftingStation() { return m_currentStation; }
    public Transform GetAttachPoint() { return m_attachPoint; }
    public void StopDoodadControl() { m_controlledShip = null; }
    public Heightmap.Biome GetCurrentBiome() { return m_currentBiome != Heightmap.Biome.None ? m_currentBiome : Heightmap.FindBiome(transform.position); }
    // The build menu of the tool in hand, brought up to date; without one no piece stays selected.
    public void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        if (buildPieces == null) { m_selectedPiece = null; } else { UpdateAvailablePiecesList(); }
    }
    /// <summary>
    /// Here the piece is always instantiated and reported as placed, with no cost taken; the game's
    /// placement also uses up the build cost unless building is free.
    /// </summary>
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack) { m_placed.Add(UnityEngine.Object.Instantiate(piece.gameObject, pos, rot)); return true; }
    /// <summary>
    /// This always reports success and removes nothing; the game's removal looks for the piece
    /// under the build ray and fails when it finds none.
    /// </summary>
    public bool RemovePiece() { return true; }
    /// <summary>
    /// No snap points are ever found here, so pieces never snap; the game searches the given
    /// pieces' snap points within maxSnapDistance.
    /// </summary>
    public bool FindClosestSnapPoints(Transform ghost, float maxSnapDistance, out Transform a, out Transform b, List<Piece> pieces) { a = null; b = null; return false; }

    // The build ray: here it hits the ground two metres in front of the player.
    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        point = transform.position + transform.forward * 2f;
        normal = Vector3.up;
        piece = null;
        heightmap = null;
        waterSurface = null;
        return true;
    }
}

public partial class Ship
{
    public float m_lastWaterImpactTime, m_lastUpdateWaterForceTime;
    public float m_rudderValue, m_windAngle;

    public void OnDestroy() { s_currentShips.Remove(this); }

    // A hull that meets the water faster than the least impact force is slammed, at most once an interval;
    // a ship with a crew takes the slam's damage.
    public void UpdateWaterForce(float dt)
    {
        m_lastUpdateWaterForceTime = Time.time;
        float force = m_body != null ? -m_body.linearVelocity.y : 0f;
        if (force < m_minWaterImpactForce || Time.time - m_lastWaterImpactTime < m_minWaterImpactInterval) { return; }
        m_lastWaterImpactTime = Time.time;
        WearNTear hull = GetComponent<WearNTear>();
        if (hull == null || m_players.Count == 0) { return; }
        HitData hit = new HitData { m_point = transform.position, m_dir = Vector3.up };
        hit.m_damage.m_blunt = m_waterImpactDamage;
        hull.Damage(hit);
    }

    public float GetRudderValue() { return m_rudderValue; }
    public float GetWindAngle() { return m_windAngle; }
    public float GetShipYawAngle() { return -transform.rotation.eulerAngles.y; }
}

public partial class ShipControlls
{
    public Ship m_ship;
    public Transform m_attachPoint;
    public float m_maxUseRange = 10f;
    public Player m_user;

    public void Awake() { if (m_ship == null) { m_ship = GetComponentInParent<Ship>(); } }
    public string GetHoverText() { return "[E] $piece_use"; }
    public Player GetUser() { return m_user; }

    // The player takes the helm.
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        Player p = character as Player;
        if (p == null) { return false; }
        m_user = p;
        p.m_attached = p.m_attachedToShip = true;
        p.m_attachPoint = m_attachPoint != null ? m_attachPoint : transform;
        p.m_controlledShip = m_ship;
        return true;
    }
}

public partial class Chair : MonoBehaviour
{
    public bool m_inShip;
    public float m_useDistance = 2f;
    public Transform m_attachPoint;

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        Player p = human as Player;
        if (p == null) { return false; }
        p.m_attached = true;
        p.m_attachedToShip = m_inShip;
        p.m_attachPoint = m_attachPoint != null ? m_attachPoint : transform;
        return true;
    }
}

public partial class Hud
{
    public GameObject m_shipHudRoot, m_shipControlsRoot;
    public GameObject m_rudder, m_rudderLeft, m_rudderRight, m_rudderSlow, m_rudderForward, m_rudderFastForward, m_rudderBackward, m_fullSail, m_halfSail;
    public RectTransform m_shipWindIndicatorRoot, m_shipWindIconRoot;
    public TMPro.TMP_Text m_healthText;
    public static Color s_shipWindIconColor = new Color(0.2f, 0.2f, 0.2f, 1f);

    public void Update() { if (Player.m_localPlayer != null) { UpdateShipHud(Player.m_localPlayer, Time.deltaTime); UpdateCrosshair(Player.m_localPlayer, 0f); } }

    // The ship panel shows while the player steers a ship.
    public void UpdateShipHud(Player player, float dt)
    {
        if (m_shipHudRoot == null)
        {
            m_shipHudRoot = new GameObject("ShipHud");
            m_shipHudRoot.transform.SetParent(transform, false);
            m_shipControlsRoot = new GameObject("ShipControls");
            m_shipControlsRoot.transform.SetParent(m_shipHudRoot.transform, false);
            m_healthText = new GameObject("HealthText", typeof(RectTransform)).AddComponent<TMPro.TextMeshProUGUI>();
            m_healthText.transform.SetParent(transform, false);
        }
        m_shipHudRoot.SetActive(player.GetControlledShip() != null);
    }
}

public partial class GameCamera
{
    public float m_freeFlyYaw, m_freeFlyPitch;
    public Vector3 m_freeFlyVel;

    // The zoom limit: on a ship the boat limit, else the on-foot limit.
    public void UpdateCamera(float dt)
    {
        Player p = Player.m_localPlayer;
        float max = p != null && p.GetControlledShip() != null ? m_maxDistanceBoat : m_maxDistance;
        m_distance = Mathf.Clamp(m_distance, m_minDistance, max);
    }

    public void ToggleFreeFly() { m_freeFly = !m_freeFly; }
}

public partial class EnvMan
{
    public static bool s_isWet, s_isCold;

    public bool IsEnvironment(List<string> names) { return names.Contains(GetCurrentEnvironment().m_name); }

    // Day is the middle half of the day: pinned by the debug time, else from the world clock.
    public static bool IsDay()
    {
        if (instance == null) { return true; }
        float f = instance.m_debugTimeOfDay ? instance.m_debugTime
            : (float)((ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0) % instance.m_dayLengthSec / instance.m_dayLengthSec);
        return f >= 0.25f && f <= 0.75f;
    }

    public static bool IsNight() { return !IsDay(); }
}

public enum GlobalKeys { NoCraftCost, NoBuildCost, AllPiecesUnlocked, PlayerEvents, Fire, PowerUp, NoPseudoDrops }

public partial class ZoneSystem
{
    public bool GetGlobalKey(GlobalKeys key) { return GetGlobalKey(key.ToString()); }
}

// The world's shape: a height field (land at 40 m unless a caller sets another) with one land biome.
public partial class WorldGenerator
{

    /// <summary>
    /// Both values are fixed here, so the gradient never changes and no point counts as deep north;
    /// the game works both out from the coordinates.
    /// </summary>
    public static float GetAshlandsOceanGradient(float x, float z) { return -10f; }
    public static bool IsDeepnorth(float x, float z) { return false; }
}

public partial class Heightmap
{
    public static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public void Awake() { s_heightmaps.Add(this); }
    public void OnDestroy() { s_heightmaps.Remove(this); }

    // The ground patch under the point; where none is there yet, the zone there is loaded.
    public static Heightmap FindHeightmap(Vector3 point)
    {
        return s_heightmaps.Find(x => x && x.Covers(point, 0f)) ?? ZoneSystem.LoadZone(ZoneSystem.GetZone(point));
    }

    // The world's height, with the edits of a ground patch there.
    public static bool GetHeight(Vector3 p, out float height)
    {
        Heightmap h = s_heightmaps.Find(x => x && x.Covers(p, 0f));
        if (h == null) { height = WorldGenerator.instance.GetHeight(p.x, p.z); return true; }
        h.WorldToVertex(p, out int vx, out int vy);
        height = h.GetHeight(vx, vy);
        return true;
    }
    public static Biome FindBiome(Vector3 p) { return WorldGenerator.instance.GetBiome(p.x, p.z); }
    public bool HaveBiome(Biome biome) { return (FindBiome(transform.position) & biome) != 0; }
    public float GetOceanDepth(Vector3 p) { return Mathf.Max(0f, ZoneSystem.instance.m_waterLevel - WorldGenerator.instance.GetHeight(p.x, p.z)); }
    public Vector3 VertexMaskToWorld(int x, int y) { return transform.position + new Vector3(x - 32, 0f, y - 32); }

}

public partial class TerrainComp
{
    public Heightmap m_hmap;
    public int m_width = 64;
    public bool[] m_modifiedPaint = new bool[65 * 65];
    public Color[] m_paintMask = new Color[65 * 65];
    public int m_operations;
    public Vector3 m_lastOpPoint;
    public float m_lastOpRadius;
    /// <summary>
    /// Nothing is saved here; the game writes the terrain edits to the networked object.
    /// </summary>
    public void Save(bool forceSave) { }
}

public partial class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    public void Awake() { instance = this; }
    /// <summary>
    /// This does nothing here; the game clears the grass in the radius so it is rebuilt.
    /// </summary>
    public void ResetGrass(Vector3 center, float radius) { }
}

public partial class WaterVolume : MonoBehaviour
{
    public static float s_waterTime;
    public MeshRenderer m_waterSurface;
    public float m_surfaceOffset;
    public float m_forceDepth = 1f;
}

public partial class Vagon : MonoBehaviour
{
    public static readonly List<Vagon> m_instances = new List<Vagon>();
    public float m_baseMass = 20f;
    public Container m_container;
    public void Awake() { m_instances.Add(this); }
    public void OnDestroy() { m_instances.Remove(this); }
}

public partial class Fireplace
{
    public float m_maxFuel = 10f;
}

public partial class ZInput
{
    public static readonly HashSet<string> s_held = new HashSet<string>();
    public static bool GetButton(string name) { return s_held.Contains(name); }
    public static bool IsGamepadActive() { return s_gamepad; }
    public static bool IsNonClassicFunctionality() { return false; }
}

public partial class PlayerProfile
{
    public static bool s_bypassCheatChecks;
    public long m_playerID = 1L;
    public long GetPlayerID() { return m_playerID; }
}

public static partial class Achievements
{
    /// <summary>
    /// Cheating is never reported here; the game reports it once cheats have been used.
    /// </summary>
    public static bool IsCheatedAtAll() { return false; }
}

public partial class Game
{
    public static int m_worldLevel;
    public PlayerProfile m_playerProfile = new PlayerProfile();
    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }
}

public partial class SpawnSystem
{
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
    public ZNetView m_nview;
    public Heightmap m_heightmap;

    public void Awake()
    {
        m_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_heightmap = Heightmap.FindHeightmap(transform.position);
        InvokeRepeating("UpdateSpawning", 10f, 4f);
    }

    // While the local player is in its zone, the zone's spawner rolls its lists, and the spawns of the event shown here.
    private void UpdateSpawning()
    {
        if (m_nview == null || !m_nview.IsOwner() || Player.m_localPlayer == null || !ZoneSystem.GetZone(Player.m_localPlayer.transform.position).Equals(ZoneSystem.GetZone(transform.position))) { return; }
        DateTime now = ZNet.instance.GetTime();
        foreach (SpawnSystemList list in m_spawnLists) { UpdateSpawnList(list.m_spawners, now, false); }
        RandomEvent ev = RandEventSystem.instance != null ? RandEventSystem.instance.GetActiveEvent() : null;
        if (ev != null && ev.m_time >= ev.m_spawnerDelay) { UpdateSpawnList(ev.m_spawn, now, true); }
    }

    // Each enabled spawner rolls once its interval has passed since its last roll; a hit spawns at the base spawn point.
    public void UpdateSpawnList(List<SpawnData> spawners, DateTime currentTime, bool eventSpawners)
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) { return; }
        for (int i = 0; i < spawners.Count; i++)
        {
            SpawnData d = spawners[i];
            if (!d.m_enabled || d.m_prefab == null) { continue; }
            // No more of a kind while as many are about (raiders counted apart from the zone's own).
            if (Character.GetAllCharacters().Count(c => c != null && Utils.GetPrefabName(c.gameObject) == d.m_prefab.name && c.GetComponent<MonsterAI>() != null && c.GetComponent<MonsterAI>().IsEventCreature() == eventSpawners) >= d.m_maxSpawned) { continue; }
            int key = ("b_" + d.m_prefab.name + (i + 1)).GetStableHashCode();
            if ((currentTime - new DateTime(zdo.GetLong(key, 0L))).TotalSeconds < d.m_spawnInterval) { continue; }
            zdo.Set(key, currentTime.Ticks);
            if (UnityEngine.Random.Range(0f, 100f) > d.m_spawnChance) { continue; }
            d.m_spawned++;
            // The group comes at the base spawn point found around the players.
            if (FindBaseSpawnPoint(d, Player.GetAllPlayers(), out Vector3 at, out Player _)) { Spawn(d, at, eventSpawners); }
        }
    }

    public partial class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true, m_devDisabled;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f, m_spawnChance = 100f;
        public float m_minOceanDepth, m_maxOceanDepth;
        public bool m_huntPlayer, m_spawnAtDay = true, m_spawnAtNight = true;
        public int m_groupSizeMin = 1, m_groupSizeMax = 1, m_minLevel = 1, m_maxLevel = 1;
        public float m_levelUpMinCenterDistance;
        public string m_requiredGlobalKey = "";
        public List<string> m_requiredEnvironments = new List<string>();
        public int m_spawned;

        public SpawnData Clone()
        {
            SpawnData c = (SpawnData)MemberwiseClone();
            c.m_requiredEnvironments = new List<string>(m_requiredEnvironments);
            return c;
        }
    }
}

public partial class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public partial class Pathfinding
{

    // Open ground: the path is the straight line to the target.
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePath = false)
    {
        path.Clear();
        path.Add(from);
        path.Add(to);
        return true;
    }
}

public partial class BaseAI
{
    public Animator m_animator;

    // Walks straight toward the point; true once within dist of it.
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 d = point - transform.position;
        d.y = 0f;
        if (d.magnitude <= dist) { return true; }
        transform.position += d.normalized * Mathf.Min((run ? 6f : 3f) * dt, d.magnitude);
        return false;
    }

    public void LookAt(Vector3 point) { Vector3 d = point - transform.position; d.y = 0f; if (d.sqrMagnitude > 0f) { transform.rotation = Quaternion.LookRotation(d); } }
}

public partial class MonsterAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f, m_consumeSearchRange = 5f;
    public ItemDrop m_consumeTarget;

    // A hungry tame walks to a matching item on the ground within its search range and eats it.
    public bool UpdateConsumeItem(Humanoid humanoid, float dt)
    {
        Tameable t = GetComponent<Tameable>();
        if (m_consumeItems.Count == 0 || (t != null && !t.IsHungry())) { return false; }
        if (m_consumeTarget == null)
        {
            m_consumeTarget = UnityEngine.Object.FindObjectsOfType<ItemDrop>().FirstOrDefault(d => d.gameObject.activeInHierarchy
                && m_consumeItems.Any(c => c.m_itemData.m_shared.m_name == d.m_itemData.m_shared.m_name)
                && Vector3.Distance(d.transform.position, transform.position) <= m_consumeSearchRange);
        }
        if (m_consumeTarget == null) { return false; }
        if (MoveTo(dt, m_consumeTarget.transform.position, m_consumeRange, false))
        {
            UnityEngine.Object.Destroy(m_consumeTarget.gameObject);
            m_consumeTarget = null;
            if (t != null) { t.ResetFeedingTimer(); }
        }
        return true;
    }
}

public partial class Tameable
{
    public float m_fedDuration = 600f;
    public ZNetView m_nview;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }

    public bool IsHungry()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        return zdo != null && (ZNet.instance.GetTime() - new DateTime(zdo.GetLong("TameLastFeeding", 0L))).TotalSeconds > m_fedDuration;
    }

    public void ResetFeedingTimer() { m_nview?.GetZDO()?.Set("TameLastFeeding", ZNet.instance.GetTime().Ticks); }
    public void Tame() { Character c = GetComponent<Character>(); if (c != null) { c.SetTamed(true); } }
}

public partial class Container
{
    public ZNetView m_nview;
    public void Awake() { m_nview = GetComponent<ZNetView>(); }
    /// <summary>
    /// Nothing is dropped here; the game drops the container's items when the container is
    /// destroyed.
    /// </summary>
    public void OnDestroyed() { }
}
