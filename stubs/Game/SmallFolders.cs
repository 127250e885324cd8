// Stand-in for the game's members that the small folders (ships, ocean, pieces, tames, forge, slots, water) reach.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class PieceTable
{
    public Piece.PieceCategory m_selectedCategory;


    public GameObject GetSelectedPrefab()
    {
        return m_availablePieces.Count > 0 ? m_availablePieces[0].gameObject : null;
    }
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

public partial class ByUsagePieceList
{
    private readonly string m_label;
    private readonly List<Piece.UsageTagFlags> m_tags = new List<Piece.UsageTagFlags>();


    public int TagCount { get { return m_tags.Count; } }


    public Piece.UsageTagFlags GetTagIdByIndex(int i) { return m_tags[i]; }
    public string GetTagDisplayName(int i) { return m_label + "_" + m_tags[i].ToString().ToLowerInvariant(); }

    public void GetAvailablePiecesWithTag(Piece.UsageTagFlags tag, PieceTable table, List<Piece> result)
    {
        result.AddRange(table.m_availablePieces.Where(p => (p.m_usage & tag) != 0));
    }
}

public partial class CraftingStation
{
    public bool m_upgrader;
}

public partial class ItemDrop
{
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop d = go.GetComponent<ItemDrop>();
        d.m_itemData = item.Clone();
        if (amount > 0) { d.m_itemData.m_stack = amount; }
        return d;
    }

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
            public float m_food, m_foodStamina, m_foodEitr;
        }
    }
}

public partial struct Vector2i
{
    public static bool operator ==(Vector2i a, Vector2i b) { return a.x == b.x && a.y == b.y; }
    public static bool operator !=(Vector2i a, Vector2i b) { return !(a == b); }
    public override bool Equals(object o) { return o is Vector2i v && v == this; }
    public override int GetHashCode() { return x * 397 ^ y; }
}

public partial class Inventory
{



    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int y = 0; y < m_height; y++) { for (int x = 0; x < m_width; x++) { if (GetItemAt(x, y) == null) { return new Vector2i(x, y); } } }
        return new Vector2i(-1, -1);
    }



    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (GetItemAt(pos.x, pos.y) != null) { return false; }
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item) ? item : null;
    }




    public void MoveItemToThis(Inventory from, ItemDrop.ItemData item)
    {
        if (from.ContainsItem(item) && AddItem(item)) { from.m_inventory.Remove(item); from.Changed(); }
    }

    public void MoveAll(Inventory from)
    {
        foreach (ItemDrop.ItemData i in from.m_inventory.ToList()) { MoveItemToThis(from, i); }
    }

    public void Changed(bool a, bool b) { }
}

public partial class InventoryGrid
{
    public Inventory m_inventory;

    // Drops an item dragged from another inventory onto a cell of this grid.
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
    public void Hide() { }
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;


    // Crafts the selected recipe: takes its resources, then adds the item or raises the upgraded item's quality.
    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null) { return; }
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        foreach (Piece.Requirement r in m_craftRecipe.m_resources)
        {
            if (r.m_resItem != null) { player.GetInventory().RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.GetAmount(quality)); }
        }
        if (m_craftUpgradeItem != null) { m_craftUpgradeItem.m_quality = quality; return; }
        player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject, m_craftRecipe.m_amount);
    }
}

public partial class Inventory
{
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData i in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int take = Math.Min(amount, i.m_stack);
            RemoveItem(i, take);
            amount -= take;
            if (amount <= 0) { break; }
        }
    }
}

public partial class Character
{
    public bool m_flying;
    public float m_radius = 0.5f;
    public bool IsFlying() { return m_flying; }
    public float GetRadius() { return m_radius; }
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { MessageHud.instance?.ShowMessage(type, msg); }
    public Heightmap.Biome GetCurrentBiome() { return Heightmap.FindBiome(transform.position); }
}

public partial class Humanoid
{


}

public partial class Player
{
    public bool m_enableAutoPickup = true;
    public bool m_noPlacementCost;
    public int m_placeRotation;
    public float m_placeRotationDegrees = 22.5f;
    public Transform m_attachPoint;
    public Ship m_controlledShip, m_standingOnShip;
    public CraftingStation m_currentStation;

    public bool PlacementCostDisabled { get { return m_noPlacementCost; } }
    public bool AlternativePlacementActive { get { return false; } }

    public bool NoCostCheat() { return m_noPlacementCost; }
    public float GetMaxCarryWeight() { return m_maxCarryWeight; }
    public bool IsEncumbered() { return m_inventory.GetTotalWeight() > GetMaxCarryWeight(); }
    public CraftingStation GetCurrentCraftingStation() { return m_currentStation; }
    public Transform GetAttachPoint() { return m_attachPoint; }
    public void AttachStop() { m_attached = m_attachedToShip = false; m_attachPoint = null; m_controlledShip = null; }
    public Ship GetStandingOnShip() { return m_standingOnShip; }
    public void StopDoodadControl() { m_controlledShip = null; }
    public void SetPlaceMode(PieceTable buildPieces) { m_buildPieces = buildPieces; }
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack) { UnityEngine.Object.Instantiate(piece.gameObject, pos, rot); return true; }
    public bool RemovePiece() { return true; }
    public void UpdateEnvStatusEffects(float dt) { }
    public bool FindClosestSnapPoints(Transform ghost, float maxSnapDistance, out Transform a, out Transform b, List<Piece> pieces) { a = null; b = null; return false; }
    private void Update() { }
}

public partial class Player
{

    // The ray from the camera to the build point: here straight down in front of the player.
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

    public static readonly List<Ship> s_currentShips = new List<Ship>();
    public float m_sailForceFactor = 0.1f, m_sailForceOffset, m_stearForce = 0.5f, m_stearVelForceFactor = 0.1f, m_backwardForce = 0.5f;
    public float m_waterImpactDamage = 10f, m_angularDamping = 0.3f;
    public float m_lastWaterImpactTime, m_lastUpdateWaterForceTime;
    public BoxCollider m_floatCollider;
    public List<Player> m_players = new List<Player>();
    public Rigidbody m_body;
    public ZNetView m_nview;
    public Speed m_speed;
    public float m_rudderValue, m_windAngle;

    private void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_nview = GetComponent<ZNetView>();
        s_currentShips.Add(this);
    }

    private void OnDestroy() { s_currentShips.Remove(this); }
    private void FixedUpdate() { CustomFixedUpdate(Time.fixedDeltaTime); }

    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        UpdateWaterForce(fixedDeltaTime);
        if (m_body == null) { return; }
        float sail = m_speed == Speed.Full ? 1f : m_speed == Speed.Half ? 0.5f : 0f;
        m_body.velocity += transform.forward * (sail * m_sailForceFactor * fixedDeltaTime);
    }

    public void UpdateWaterForce(float dt) { m_lastUpdateWaterForceTime = Time.time; }

    public static Ship GetLocalShip() { return s_currentShips.FirstOrDefault(s => Player.m_localPlayer != null && s.IsPlayerInBoat(Player.m_localPlayer)); }
    public bool IsPlayerInBoat(Player p) { return m_players.Contains(p); }
    public bool IsOwner() { return m_nview == null || m_nview.IsOwner(); }
    public Speed GetSpeedSetting() { return m_speed; }
    public float GetRudderValue() { return m_rudderValue; }
    public float GetWindAngle() { return m_windAngle; }
    public float GetWindAngleFactor() { return 1f; }
    public float GetShipYawAngle() { return -transform.rotation.eulerAngles.y; }
}

public partial class ShipControlls
{
    public Ship m_ship;
    public Transform m_attachPoint;
    public float m_maxUseRange = 10f;
    private Player m_user;

    private void Awake() { if (m_ship == null) { m_ship = GetComponentInParent<Ship>(); } }
    public string GetHoverText() { return "[E] $piece_use"; }
    public Player GetUser() { return m_user; }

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
        p.m_attachedToShip = GetComponentInParent<Ship>() != null;
        p.m_attachPoint = m_attachPoint != null ? m_attachPoint : transform;
        return true;
    }
}

public partial class Hud
{
    public GameObject m_shipHudRoot, m_shipControlsRoot;
    public GameObject m_rudder, m_rudderLeft, m_rudderRight, m_rudderSlow, m_rudderForward, m_rudderFastForward, m_rudderBackward, m_fullSail, m_halfSail;
    public RectTransform m_shipWindIndicatorRoot, m_shipWindIconRoot;
    public UnityEngine.UI.Image m_shipWindIcon;
    public UnityEngine.UI.Text m_healthText;
    public static Color s_shipWindIconColor = new Color(0.2f, 0.2f, 0.2f, 1f);


    private void Update() { if (Player.m_localPlayer != null) { UpdateShipHud(Player.m_localPlayer, Time.deltaTime); } }

    public void UpdateShipHud(Player player, float dt)
    {
        Ship ship = player.GetControlledShip();
        m_shipHudRoot.SetActive(ship != null);
    }
}

public partial class GameCamera
{
    public float m_distance = 4f, m_minDistance = 1f;
    public bool m_freeFly;
    public float m_freeFlyYaw, m_freeFlyPitch;
    public Vector3 m_freeFlyVel;

    private void LateUpdate() { UpdateCamera(Time.deltaTime); }

    // The zoom limit: on a ship the boat limit, else the on-foot limit.
    public void UpdateCamera(float dt)
    {
        Player p = Player.m_localPlayer;
        float max = p != null && p.GetControlledShip() != null ? m_maxDistanceBoat : m_maxDistance;
        m_distance = Mathf.Clamp(m_distance, m_minDistance, max);
    }

    public void ToggleFreeFly() { m_freeFly = !m_freeFly; }
}

public partial class EnvSetup
{
}

public partial class EnvMan
{
    public static bool s_isWet, s_isCold;

    public bool IsEnvironment(List<string> names) { return names.Contains(m_currentEnv.m_name); }

    // The fraction of the day: pinned by the debug time, else from the world clock.
    public float GetDayFraction()
    {
        if (m_debugTimeOfDay) { return m_debugTime; }
        double t = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        return (float)(t % m_dayLengthSec / m_dayLengthSec);
    }

    public static bool IsDay() { float f = instance != null ? instance.GetDayFraction() : 0.5f; return f >= 0.25f && f <= 0.75f; }
    public static bool IsNight() { return !IsDay(); }
}

public partial class ZNet
{
    public bool m_dedicated;
    public bool IsDedicated() { return m_dedicated; }
}

public enum GlobalKeys { NoCraftCost, NoBuildCost, AllPiecesUnlocked, PlayerEvents, NoPseudoDrops }

public partial class ZoneSystem
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public readonly Dictionary<string, string> m_globalKeysValues = new Dictionary<string, string>();

    private void Awake() { instance = this; }
    public bool GetGlobalKey(GlobalKeys key) { return GetGlobalKey(key.ToString()); }
    public void SetGlobalKey(string name) { m_globalKeysValues[name.ToLowerInvariant()] = ""; }
}

// The world's shape: a height field (flat land at 40 m unless a caller sets another) and one biome.
public partial class WorldGenerator
{
    public static WorldGenerator instance = new WorldGenerator();
    public Func<float, float, float> m_height = (x, z) => 40f;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;

    public float GetHeight(float x, float z) { return m_height(x, z); }
    public Heightmap.Biome GetBiome(float x, float z, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        return GetHeight(x, z) < ZoneSystemLevel() ? Heightmap.Biome.Ocean : m_biome;
    }
    public static float GetAshlandsOceanGradient(float x, float z) { return -10f; }
    public static bool IsDeepnorth(float x, float z) { return false; }
    private static float ZoneSystemLevel() { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f; }
}

public partial class Heightmap
{
    public static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public TerrainComp m_terrainComp;

    private void Awake() { s_heightmaps.Add(this); }
    private void OnDestroy() { s_heightmaps.Remove(this); }

    // One heightmap covers the world here; a world without one gets it on first use.
    public static Heightmap FindHeightmap(Vector3 point)
    {
        if (s_heightmaps.Count == 0) { new GameObject("Heightmap").AddComponent<Heightmap>(); }
        return s_heightmaps[0];
    }

    public static bool GetHeight(Vector3 p, out float height) { height = WorldGenerator.instance.GetHeight(p.x, p.z); return true; }
    public static Biome FindBiome(Vector3 p) { return WorldGenerator.instance.GetBiome(p.x, p.z); }
    public bool HaveBiome(Biome biome) { return (FindBiome(transform.position) & biome) != 0; }
    public float GetOceanDepth(Vector3 p) { return Mathf.Max(0f, ZoneSystem.instance.m_waterLevel - WorldGenerator.instance.GetHeight(p.x, p.z)); }
    public Vector3 VertexMaskToWorld(int x, int y) { return transform.position + new Vector3(x - 32, 0f, y - 32); }
    public void Poke(bool delayed, bool doNotUpdateAll = false) { }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        if (m_terrainComp == null) { m_terrainComp = gameObject.AddComponent<TerrainComp>(); m_terrainComp.m_hmap = this; }
        return m_terrainComp;
    }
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
    public void Save(bool forceSave) { }
}

public partial class TerrainOp
{
    private void Awake() { }
}

public partial class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    private void Awake() { instance = this; }
    public void ResetGrass(Vector3 center, float radius) { }
}

public enum LiquidType { Water, Tar, All = 10 }

public partial class Floating : MonoBehaviour
{
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f; }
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
    public float m_baseMass = 20f;
    public Container m_container;
    public static readonly List<Vagon> m_instances = new List<Vagon>();
    private void Awake() { m_instances.Add(this); }
    private void OnDestroy() { m_instances.Remove(this); }
}

public partial class Fireplace
{
    public float m_maxFuel = 10f;
}

public partial class HitData
{
    public Character GetAttacker() { return Character.s_characters.Find(c => c.GetZDOID() == m_attacker); }

    public partial struct DamageTypes
    {
    }
}

public partial class WearNTear
{
    public ZNetView m_nview;
    public float m_lastHealth;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }


    // Takes the damage off the health the piece keeps in its ZDO.
    public bool ApplyDamage(float damage, HitData hitData = null)
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        float hp = zdo != null ? zdo.GetFloat(ZDOVars.s_health, m_health) : m_health;
        hp -= damage;
        if (zdo != null) { zdo.Set(ZDOVars.s_health, hp); }
        m_lastHealth = hp;
        return true;
    }
}

public static partial class Utils
{
}

public partial class ZNetScene
{
    public void Destroy(GameObject go) { UnityEngine.Object.Destroy(go); }
}

public static partial class ZDOVars
{
}

public partial struct ZDOID
{
}

public partial class ZDO
{



}

public partial class ZDOMan
{
}

public partial class ZNetView
{



}

// A package of values written and read back in order.
public partial class ZPackage
{
    private readonly List<object> m_items = new List<object>();
    private int m_pos;

}

public partial class SpawnSystem
{
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
    public ZNetView m_nview;
    public Heightmap m_heightmap;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_heightmap = Heightmap.FindHeightmap(transform.position);
    }

    // Rolls each enabled spawner whose interval has passed since its last spawn.
    public void UpdateSpawnList(List<SpawnData> spawners, DateTime currentTime, bool eventSpawners)
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        foreach (SpawnData d in spawners)
        {
            if (!d.m_enabled || d.m_prefab == null || zdo == null) { continue; }
            int key = ("b_" + d.m_name + d.m_enabled).GetStableHashCode();
            DateTime last = new DateTime(zdo.GetLong(key, 0L));
            if ((currentTime - last).TotalSeconds < d.m_spawnInterval) { continue; }
            zdo.Set(key, currentTime.Ticks);
            if (UnityEngine.Random.Range(0f, 100f) > d.m_spawnChance) { continue; }
            d.m_spawned++;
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
    public enum AgentType { Humanoid = 1, TrollSize, HugeSize, HorseSize, GoblinBruteSize, Troll, Abomination }
    public static Pathfinding instance;
    private void Awake() { instance = this; }

    // Open ground: the path is the straight line to the target.
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePath = false)
    {
        path.Clear();
        path.Add(from);
        path.Add(to);
        return true;
    }
}

public partial class ZInput
{
    public static readonly HashSet<string> s_held = new HashSet<string>();
    public static bool GetButton(string name) { return s_held.Contains(name); }
    public static bool IsGamepadActive() { return false; }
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
    public static bool IsCheatedAtAll() { return false; }
}

public partial class Localization
{
    public readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
}

public partial class Game
{
    public static int m_worldLevel;
    public PlayerProfile m_playerProfile = new PlayerProfile();
    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }
}

public partial class BaseAI
{
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public Animator m_animator;
    public Character m_character;

    private void Awake() { m_character = GetComponent<Character>(); }

    // Walks straight toward the point; true once within dist of it.
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 d = point - transform.position;
        d.y = 0f;
        if (d.magnitude <= dist) { return true; }
        float step = (run ? 6f : 3f) * dt;
        transform.position += d.normalized * Mathf.Min(step, d.magnitude);
        return false;
    }

    public void LookAt(Vector3 point) { Vector3 d = point - transform.position; d.y = 0f; if (d.sqrMagnitude > 0f) { transform.rotation = Quaternion.LookRotation(d); } }
}

public partial class MonsterAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f, m_consumeSearchRange = 5f;
    public ItemDrop m_consumeTarget;
    public Action<ItemDrop> m_onConsumedItem;

    private void FixedUpdate() { UpdateConsumeItem(m_character as Humanoid, Time.fixedDeltaTime); }

    // A hungry tame eats a matching item lying within its search range.
    public bool UpdateConsumeItem(Humanoid humanoid, float dt)
    {
        if (m_consumeItems.Count == 0) { return false; }
        Tameable t = GetComponent<Tameable>();
        if (t != null && !t.IsHungry()) { return false; }
        if (m_consumeTarget == null)
        {
            m_consumeTarget = UnityEngine.Object.FindObjectsOfType<ItemDrop>().FirstOrDefault(d => d.gameObject.activeInHierarchy
                && m_consumeItems.Any(c => c.m_itemData.m_shared.m_name == d.m_itemData.m_shared.m_name)
                && Vector3.Distance(d.transform.position, transform.position) <= m_consumeSearchRange);
        }
        if (m_consumeTarget == null) { return false; }
        if (MoveTo(dt, m_consumeTarget.transform.position, m_consumeRange, false))
        {
            ItemDrop eaten = m_consumeTarget;
            m_consumeTarget = null;
            m_onConsumedItem?.Invoke(eaten);
            UnityEngine.Object.Destroy(eaten.gameObject);
        }
        return true;
    }
}

public partial class Tameable
{
    public float m_fedDuration = 600f;
    public ZNetView m_nview;
    public MonsterAI m_monsterAI;
    public Character m_character;
    private static readonly int s_lastFed = "TameLastFeeding".GetStableHashCode();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (m_monsterAI != null) { m_monsterAI.m_onConsumedItem = OnConsumedItem; }
    }

    public bool IsHungry()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) { return false; }
        DateTime fed = new DateTime(zdo.GetLong(s_lastFed, 0L));
        return (ZNet.instance.GetTime() - fed).TotalSeconds > m_fedDuration;
    }

    public void Tame() { if (m_character != null) { m_character.m_tamed = true; } }
    public void ResetFeedingTimer() { m_nview?.GetZDO()?.Set(s_lastFed, ZNet.instance.GetTime().Ticks); }
    private void OnConsumedItem(ItemDrop item) { ResetFeedingTimer(); }
}

public partial class Container
{
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(name, null, m_width, m_height);
    }

    private void OnDestroy() { OnDestroyed(); }
    public void OnDestroyed() { }
}

public partial class DungeonDB : MonoBehaviour
{
    public static DungeonDB instance;
    private void Start() { instance = this; }
}
