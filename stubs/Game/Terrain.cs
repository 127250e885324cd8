// Stand-in for the game's terrain, mining, building, placement, input and network members that the
// terrain, mining and building-health mods use. Heights are plain arrays; no rendering; the ground's collider mesh is its vertices.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class TerrainOp : MonoBehaviour
{
    public GameObject m_spawnOnPlaced;
    public float m_chanceToSpawn = 0.1f;
    public int m_maxSpawned = 1;
    public bool m_spawnAtMaxLevelDepth = true;

    // Applies itself to every ground patch it touches, then goes, as a placed terrain op does.
    public void Awake()
    {
        if (ZNetView.m_forceDisableInit) { return; }
        var maps = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, GetRadius(), maps);
        foreach (Heightmap hm in maps) { hm.GetAndCreateTerrainCompiler().ApplyOperation(this); }
        OnPlaced();
        Destroy(gameObject);
    }

    /// <summary>
    /// Empty here, so a placed op never spawns m_spawnOnPlaced; in the game OnPlaced rolls
    /// m_chanceToSpawn and honours m_spawnAtMaxLevelDepth before spawning it.
    /// </summary>
    public void OnPlaced() { }
    public float GetRadius() { return m_settings.GetRadius(); }

    [Serializable]
    public partial class Settings
    {
        public float m_levelOffset;
        public float m_smoothPower = 3f;
        public bool m_paintHeightCheck;
        public bool m_rotation;
        public AnimationCurve m_paintCurve;

    }
}

// One 64 m patch of ground: its base heights come from the world generator; the one made on
// first use covers the whole world.
public partial class Heightmap : MonoBehaviour
{
    public int m_width = 64;
    public bool m_isDistantLod;

    public bool IsDistantLod { get { return m_isDistantLod; } }

    internal bool Covers(Vector3 p, float r)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 c = transform.position;
        return p.x + r >= c.x - half && p.x - r <= c.x + half && p.z + r >= c.z - half && p.z - r <= c.z + half;
    }

    public static bool AtMaxLevelDepth(Vector3 point)
    {
        Heightmap h = FindHeightmap(point);
        return h != null && h.AtMaxWorldLevelDepth(point);
    }

    public bool AtMaxWorldLevelDepth(Vector3 point)
    {
        WorldToVertex(point, out int x, out int y);
        TerrainComp c = GetAndCreateTerrainCompiler();
        if (x < 0 || y < 0 || x > m_width || y > m_width) { return false; }
        float delta = c.m_levelDelta[y * (m_width + 1) + x] + c.m_smoothDelta[y * (m_width + 1) + x];
        return Mathf.Max(-delta, 0f) >= 7.95f;
    }

    public void WorldToVertex(Vector3 p, out int x, out int y)
    {
        Vector3 l = p - transform.position;
        x = Mathf.FloorToInt(l.x / m_scale + 0.5f) + m_width / 2;
        y = Mathf.FloorToInt(l.z / m_scale + 0.5f) + m_width / 2;
    }

    // Base height plus the patch's own edits.
    public float GetHeight(int x, int y)
    {
        Vector3 w = transform.position + new Vector3((x - m_width / 2) * m_scale, 0f, (y - m_width / 2) * m_scale);
        float h = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(w.x, w.z) : 0f;
        TerrainComp c = GetComponent<TerrainComp>();
        if (c != null && c.m_levelDelta != null && x >= 0 && y >= 0 && x <= m_width && y <= m_width)
        {
            int i = y * (m_width + 1) + x;
            h += c.m_levelDelta[i] + c.m_smoothDelta[i];
        }
        return h;
    }

    // The patch's vertices at their heights; the stand-in physics reports it by its bounds.
    internal Mesh CollisionMesh()
    {
        var v = new Vector3[(m_width + 1) * (m_width + 1)];
        for (int i = 0; i < v.Length; i++)
        {
            int x = i % (m_width + 1), y = i / (m_width + 1);
            v[i] = new Vector3((x - m_width / 2) * m_scale, GetHeight(x, y) - transform.position.y, (y - m_width / 2) * m_scale);
        }
        var mesh = new Mesh { name = "terrain", vertices = v };
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Both overloads do nothing here, so a patch is never rebuilt after an edit, while the game's
    /// poke marks the patch for regeneration.
    /// </summary>
    public void Poke(bool delayed) { }
    public void Poke(int step, bool delayed) { }
}

// The edits of one patch: level and smooth deltas and paint per vertex, applied by terrain ops.
public partial class TerrainComp : MonoBehaviour
{
    public static readonly List<TerrainComp> s_instances = new List<TerrainComp>();
    public float m_size = 64f;
    public ZNetView m_nview;
    public bool m_initialized;
    public bool[] m_modifiedHeight;
    public float[] m_levelDelta;
    public float[] m_smoothDelta;

    private void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        int n = (m_width + 1) * (m_width + 1);
        m_modifiedHeight = new bool[n];
        m_levelDelta = new float[n];
        m_smoothDelta = new float[n];
        m_modifiedPaint = new bool[n];
        m_paintMask = new Color[n];
        m_hmap = GetComponent<Heightmap>() ?? Heightmap.FindHeightmap(transform.position);
        m_initialized = true;
    }

    private void OnDestroy() { s_instances.Remove(this); }

    public static TerrainComp FindTerrainCompiler(Vector3 pos)
    {
        Heightmap h = Heightmap.FindHeightmap(pos);
        return h != null ? h.GetComponent<TerrainComp>() : null;
    }

    public void ApplyOperation(TerrainOp modifier)
    {
        Vector3 rot = modifier.m_settings.m_rotation ? modifier.transform.forward : Vector3.zero;
        DoOperation(modifier.transform.position, rot, modifier.m_settings);
    }

    public void DoOperation(Vector3 pos, Vector3 rot, TerrainOp.Settings modifier)
    {
        if (!m_initialized) { return; }
        if (modifier.m_level) { LevelTerrain(pos + Vector3.up * modifier.m_levelOffset, modifier.m_levelRadius, modifier.m_square); }
        if (modifier.m_raise) { RaiseTerrain(pos, modifier.m_raiseRadius, modifier.m_raiseDelta, modifier.m_square, modifier.m_raisePower); }
        if (modifier.m_paintCleared) { PaintCleared(pos, modifier.m_paintRadius, modifier.m_paintType); }
        m_lastOpPoint = pos;
        m_lastOpRadius = modifier.GetRadius();
        m_operations++;
        Save(true);
    }

    private IEnumerable<int> Vertices(Vector3 pos, float radius, bool square)
    {
        m_hmap.WorldToVertex(pos, out int cx, out int cy);
        int r = Mathf.CeilToInt(radius / m_hmap.m_scale);
        for (int y = cy - r; y <= cy + r; y++)
        {
            for (int x = cx - r; x <= cx + r; x++)
            {
                if (x < 0 || y < 0 || x > m_width || y > m_width) { continue; }
                if (!square && new Vector2(x - cx, y - cy).magnitude * m_hmap.m_scale > radius) { continue; }
                yield return y * (m_width + 1) + x;
            }
        }
    }

    public void LevelTerrain(Vector3 worldPos, float radius, bool square)
    {
        foreach (int i in Vertices(worldPos, radius, square))
        {
            float baseH = m_hmap.GetHeight(i % (m_width + 1), i / (m_width + 1)) - m_levelDelta[i] - m_smoothDelta[i];
            m_levelDelta[i] = Mathf.Clamp(worldPos.y - baseH, -8f, 8f);
            m_smoothDelta[i] = 0f;
            m_modifiedHeight[i] = true;
        }
    }

    public float RaiseTerrain(Vector3 worldPos, float radius, float delta, bool square, float power)
    {
        float last = 0f;
        m_hmap.WorldToVertex(worldPos, out int cx, out int cy);
        foreach (int i in Vertices(worldPos, radius, square))
        {
            int x = i % (m_width + 1), y = i / (m_width + 1);
            float d = new Vector2(x - cx, y - cy).magnitude * m_hmap.m_scale / Mathf.Max(radius, 0.01f);
            float f = square ? 1f : Mathf.Pow(Mathf.Clamp01(1f - d), power);
            // The stroke moves the ground to the hit height + delta, never past where it already is.
            float target = worldPos.y - m_hmap.GetHeight(x, y) + m_levelDelta[i] + m_smoothDelta[i] + delta * f;
            float now = m_levelDelta[i] + m_smoothDelta[i];
            if (delta < 0f ? target >= now : target <= now) { continue; }
            m_levelDelta[i] = Mathf.Clamp(target - m_smoothDelta[i], -8f, 8f);
            m_modifiedHeight[i] = true;
            last = m_levelDelta[i];
        }
        return last;
    }

    public void PaintCleared(Vector3 worldPos, float radius, TerrainModifier.PaintType paintType)
    {
        Color c = paintType == TerrainModifier.PaintType.Dirt ? Color.red : paintType == TerrainModifier.PaintType.Cultivate ? Color.green
            : paintType == TerrainModifier.PaintType.Paved ? new Color(0f, 0f, 1f) : Color.black;
        foreach (int i in Vertices(worldPos, radius, false))
        {
            m_paintMask[i] = c;
            m_modifiedPaint[i] = paintType != TerrainModifier.PaintType.Reset;
        }
    }

    /// <summary>
    /// Empty here: edits stay in the delta arrays, which Heightmap.GetHeight reads directly,
    /// whereas the game pushes the edits into the heightmap.
    /// </summary>
    public void ApplyToHeightmap() { }
}

public partial class WorldGenerator
{
    public float maxMarshDistance = 400f;
}

// The zones around the local player are loaded, each with its 64 m ground patch; a loaded zone stays.
public partial class ZoneSystem
{
    public int m_activeArea = 1;
    public static readonly Dictionary<Vector2i, Heightmap> s_zones = new Dictionary<Vector2i, Heightmap>();

    private void Update()
    {
        if (Player.m_localPlayer == null) { return; }
        Vector2i c = GetZone(Player.m_localPlayer.transform.position);
        for (int y = c.y - m_activeArea; y <= c.y + m_activeArea; y++)
        {
            for (int x = c.x - m_activeArea; x <= c.x + m_activeArea; x++) { LoadZone(new Vector2i { x = x, y = y }); }
        }
    }

    public static Heightmap LoadZone(Vector2i id)
    {
        if (s_zones.TryGetValue(id, out Heightmap h) && h) { return h; }
        // The zone's ground is on the terrain layer, with a collider over its heights that physics queries report.
        var zone = new GameObject("_zone") { layer = LayerMask.NameToLayer("terrain") };
        zone.transform.position = GetZonePos(id);
        h = zone.AddComponent<Heightmap>();
        zone.AddComponent<MeshCollider>().sharedMesh = h.CollisionMesh();
        s_zones[id] = h;
        // The zone's networked controller with its spawn system comes with it.
        UnityEngine.Object.Instantiate(GameContent.Prefabs.Find(p => p.name == "_ZoneCtrl"), zone.transform.position, Quaternion.identity);
        return h;
    }
}

public partial class Location : MonoBehaviour
{
    /// <summary>
    /// Always false here, so no location ever blocks building; the game tests the point against
    /// locations that forbid building.
    /// </summary>
    public static bool IsInsideNoBuildLocation(Vector3 point) { return false; }
}

public partial class WaterVolume : MonoBehaviour { }
public partial class TimedDestruction : MonoBehaviour { public float m_timeout = 1f; }

public partial class ZSFX
{
    public float m_minPitch = 1f, m_maxPitch = 1f;
}

public partial class ZNetView
{
    public long m_owner;
}

public partial class ZDOMan
{

}

public partial class ZNet
{
    public ZNetPeer GetPeer(long uid) { return m_peers.Find(p => p.m_uid == uid); }
    /// <summary>
    /// Always null here, even on a client; the game returns the peer of the server connection.
    /// </summary>
    public ZNetPeer GetServerPeer() { return null; }
}

// A byte package written and read in order, as the network sends it.

public partial class Character
{
    public bool m_inInterior;

    public bool InInterior() { return m_inInterior; }
    public bool m_inAttack;
    public bool InAttack() { return m_inAttack; }
    /// <summary>
    /// InDodge and IsTeleporting always report false here, unlike the game, which reports the
    /// character's dodge and teleport states.
    /// </summary>
    public bool InDodge() { return false; }
    public bool IsTeleporting() { return false; }

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in s_characters) { if (c && Vector3.Distance(c.transform.position, point) < radius) { characters.Add(c); } }
    }
}

public partial class Attack
{
    public float m_attackHeight = 0.6f;

    // A hit on the ground places the weapon's terrain op there, unless a ward covers the spot.
    public static void SpawnOnHitTerrain(Vector3 hitPoint, GameObject prefab, Character character, float attackHitNoise, ItemDrop.ItemData weapon)
    {
        if (prefab == null) { return; }
        TerrainOp op = prefab.GetComponentInChildren<TerrainOp>();
        if (op != null && !PrivateArea.CheckAccess(hitPoint, op.GetRadius())) { return; }
        UnityEngine.Object.Instantiate(prefab, hitPoint, Quaternion.identity);
    }
}

public partial class Humanoid
{
    public ItemDrop.ItemData GetCurrentWeapon() { return m_rightItem ?? m_leftItem; }
}

public partial class Player
{
    public float m_maxPlaceDistance = 5f;
    public float m_scrollCurrAmount;
    public float m_lastHoverInteractTime;

    public PlacementStatus GetPlacementStatus() { return m_placementStatus; }


    public float m_placePressedTime = -1000f;
    public float m_lastToolUseTime;

    // The ghost follows the build ray; a press of the place button in the last 0.2 s places the
    // selected piece where a valid ghost stands, and that placement is the tool's use.
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode()) { return; }
        UpdatePlacementGhost(false);
        if (!takeInput || Time.time - m_placePressedTime > 0.2f || m_placementGhost == null || m_placementStatus != PlacementStatus.Valid) { return; }
        m_placePressedTime = -1000f;
        if (TryPlacePiece(GetSelectedPiece())) { m_lastToolUseTime = Time.time; }
    }

    public void SetupPlacementGhost()
    {
        if (m_placementGhost != null) { Destroy(m_placementGhost); m_placementGhost = null; }
        Piece p = GetSelectedPiece();
        if (p == null) { return; }
        bool was = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        m_placementGhost = Instantiate(p.gameObject, transform.position + transform.forward * 2f, Quaternion.identity);
        ZNetView.m_forceDisableInit = was;
        m_placementGhost.name = p.gameObject.name;
        m_placementGhost.layer = LayerMask.NameToLayer("ghost");
    }

    public bool CanRotatePiece(Piece piece) { return piece != null && piece.m_canRotate; }

}

public partial class ItemDrop
{
    public static void OnCreateNew(GameObject go) { }
    public static void OnCreateNew(ItemDrop item) { }
    public static void OnCreateNew(GameObject go, bool fromNet) { }

    public partial class ItemData
    {
        public HitData.DamageTypes GetDamage() { return GetDamage(m_quality, 0f); }

        /// <summary>
        /// Only pickaxe and blunt grow with quality here, and worldLevel is ignored; the game adds
        /// the per-level damages of every type and also scales them by world level.
        /// </summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes d = m_shared.m_damages;
            d.m_pickaxe += m_shared.m_damagesPerLevel.m_pickaxe * (quality - 1);
            d.m_blunt += m_shared.m_damagesPerLevel.m_blunt * (quality - 1);
            return d;
        }

        public partial class SharedData
        {
            public HitData.DamageTypes m_damagesPerLevel;
        }
    }
}

public partial class Piece
{
    public bool m_canRotate = true;

    /// <summary>
    /// Empty here, so an invalid ghost looks the same as a valid one; the game tints the ghost to
    /// show the invalid placement.
    /// </summary>
    public void SetInvalidPlacementHeightlight(bool enabled) { }
}

public partial class PieceTable
{

    public Piece GetSelectedPiece()
    {
        Vector2Int s = m_selectedPiece[0];
        int i = s.y * 15 + s.x;
        return i >= 0 && i < m_availablePieces.Count ? m_availablePieces[i] : null;
    }

    public void SetSelected(Piece p)
    {
        int i = m_availablePieces.IndexOf(p);
        if (i >= 0) { m_selectedPiece[0] = new Vector2Int(i % 15, i / 15); }
    }
}

public partial class WearNTear
{
    public float m_support = 100f;

    public float GetSupport() { return m_support; }

    public float GetMaxSupport()
    {
        GetMaterialProperties(out float max, out float min, out float h, out float v);
        return max;
    }
}

public static partial class GameObjectExtensions
{
    public static string GetPrefabName(this GameObject go) { return Utils.GetPrefabName(go.name); }
}

public partial class ObjectDB
{
    public Dictionary<int, TerrainOp> m_terrainOps = new Dictionary<int, TerrainOp>();

    // Terrain ops of the build pieces, by prefab name hash.
    public void UpdateRegisters()
    {
        m_terrainOps.Clear();
        foreach (GameObject go in GameContent.Prefabs.Concat(ZNetScene.instance != null ? ZNetScene.instance.m_prefabs : new List<GameObject>()))
        {
            TerrainOp op = go != null ? go.GetComponentInChildren<TerrainOp>(true) : null;
            if (op != null) { m_terrainOps[go.name.GetStableHashCode()] = op; }
        }
    }

    public bool TryGetTerrainOp(int hash, out TerrainOp op)
    {
        if (m_terrainOps.Count == 0) { UpdateRegisters(); }
        return m_terrainOps.TryGetValue(hash, out op);
    }

    public bool TryGetTerrainOp(string name, out TerrainOp op) { return TryGetTerrainOp(name.GetStableHashCode(), out op); }
}

public partial class ZNetScene
{
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
}

public partial class ZNetView
{
    public bool m_persistent;
}

public partial class Destructible : IDestructible
{
}

public partial class MineRock
{
    public float m_health = 2f;
    public ZNetView m_nview;
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    /// <summary>
    /// Empty here, so a hit neither lowers m_health nor breaks the rock, while the game applies the
    /// damage and destroys the rock when its health runs out.
    /// </summary>
    public void RPC_Hit(long sender, HitData hit, int hitAreaIndex) { }
}

public partial class WaterVolume
{
    public Heightmap m_heightmap;
    public bool m_useGlobalWind = true;
}

public partial class Hud
{
    public GuiBar m_pieceHealthBar;
    public Transform m_pieceHealthRoot;
    public bool m_userHidden;
    public bool m_pieceSelectionVisible;

    // The hovered piece's health bar and its text, as the HUD prefab holds them.
    private void SetupPieceHealth()
    {
        var root = new GameObject("PieceHealthRoot");
        root.transform.SetParent(transform, false);
        m_pieceHealthRoot = root.transform;
        m_pieceHealthBar = new GameObject("PieceHealthBar").AddComponent<GuiBar>();
        m_pieceHealthBar.transform.SetParent(root.transform, false);
        var text = new GameObject("HealthText", typeof(RectTransform));
        text.transform.SetParent(transform, false);
        m_healthText = text.AddComponent<TMPro.TextMeshProUGUI>();
    }

    public static bool IsPieceSelectionVisible() { return instance != null && instance.m_pieceSelectionVisible; }
    public static bool IsUserHidden() { return instance != null && instance.m_userHidden; }
    /// <summary>
    /// Always false here, as if no radial menu were ever open.
    /// </summary>
    public static bool InRadial() { return false; }
    public void UpdateCrosshair(Player player, float bowDrawPercentage) { }
}

public partial class GuiBar : MonoBehaviour
{
    public float m_value;
    public Color m_color;
    public void SetValue(float v) { m_value = v; }
    public void SetColor(Color c) { m_color = c; }
}

public partial class ZoneSystem
{
    public GameObject m_zonePrefab = GameContent.Prefabs.Find(p => p.name == "_zone");
}

public partial class Minimap
{
}

public partial class Chat : MonoBehaviour
{
}

public enum InputLayout { Default, Alternative1, Alternative2 }

// Keys and buttons as the test or the player holds them; no device.
public partial class ZInput
{
    public static ZInput instance = new ZInput();
    public static float s_scroll;
    public static Vector2 s_rightStick;
    public static bool s_gamepad;
    public static InputLayout InputLayout { get; set; }
    public readonly Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();

    public partial class ButtonDef
    {
        public string m_name;
        public string m_path;
    }

    public static void ResetButtonStatus(string name) { s_buttonsDown.Remove(name); }
    public static float GetMouseScrollWheel() { return s_scroll; }
    public static Vector2 GetJoyRightStick(bool smooth = false) { return s_rightStick; }
    public ButtonDef GetButtonDef(string name) { return m_buttons.TryGetValue(name, out ButtonDef d) ? d : null; }

    public ButtonDef AddButton(string name, string path, bool altKey = false, bool showHints = true, bool rebindable = true, float repeatDelay = 0f, float repeatInterval = 0f)
    {
        var d = new ButtonDef { m_name = name, m_path = path };
        m_buttons[name] = d;
        return d;
    }
}

public partial class Plant
{
    public float m_growRadius = 0.5f;
}

public partial class Player
{
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public float m_buildStamina = 10f;

    public float GetStamina() { return m_stamina; }
    public float GetMaxStamina() { return m_maxStamina; }
    public bool HaveStamina(float amount = 0f) { return m_stamina >= amount; }
    public void UseStamina(float v) { m_stamina = Mathf.Max(0f, m_stamina - v); }
    public void AddStamina(float v) { m_stamina = Mathf.Min(m_maxStamina, m_stamina + v); }
    public float GetBuildStamina() { return m_buildStamina; }
    public float GetPlaceDurability(ItemDrop.ItemData item) { return item.m_shared.m_useDurabilityDrain; }
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public partial class SharedData
        {
            public float m_useDurabilityDrain = 1f;
        }
    }
}

// A rock of several hit areas: each area has its health and collider; a broken area drops the rock's items.
public partial class MineRock5
{
    public static int m_rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
    public List<HitArea> m_hitAreas = new List<HitArea>();
    public float m_health = 10f;
    public ZNetView m_nview;
    public bool m_allDestroyed;
    public bool m_haveSetupBounds;

    public partial class HitArea
    {
        public Collider m_collider;
        public float m_health;
        public bool m_supported = true;
        public Bounds m_bound;
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        SetupColliders();
    }

    public void SetupColliders()
    {
        if (m_hitAreas.Count > 0) { return; }
        foreach (Collider c in GetComponentsInChildren<Collider>()) { m_hitAreas.Add(new HitArea { m_collider = c, m_health = m_health, m_bound = c.bounds }); }
    }

    public HitArea GetHitArea(int index) { return index >= 0 && index < m_hitAreas.Count ? m_hitAreas[index] : null; }

    public void RPC_Damage(long sender, HitData hit, int hitAreaIndex)
    {
        if (DamageArea(hitAreaIndex, hit)) { CheckSupport(); }
    }

    public bool DamageArea(int hitAreaIndex, HitData hit)
    {
        HitArea a = GetHitArea(hitAreaIndex);
        if (a == null || a.m_health <= 0f) { return false; }
        a.m_health -= hit.m_damage.m_pickaxe;
        SaveHealth();
        if (a.m_health > 0f) { return false; }
        foreach (GameObject drop in m_dropItems.GetDropList()) { Instantiate(drop, a.m_collider.bounds.center, Quaternion.identity); }
        a.m_collider.gameObject.SetActive(false);
        m_allDestroyed = m_hitAreas.TrueForAll(x => x.m_health <= 0f);
        if (m_allDestroyed) { Destroy(gameObject); }
        return true;
    }

    /// <summary>
    /// SaveHealth and UpdateMesh do nothing here, so area health lives only in memory and a broken
    /// area is only deactivated; the game stores the health on the networked object and rebuilds
    /// the rock's mesh.
    /// </summary>
    public void SaveHealth() { }
    public void UpdateMesh() { }
    public void CheckForUpdate() { UpdateSupport(); }
    public void CheckSupport() { UpdateSupport(); }

    // A part is supported when it rests on the ground.
    public void UpdateSupport()
    {
        foreach (HitArea a in m_hitAreas)
        {
            if (a.m_health <= 0f || a.m_collider == null) { continue; }
            a.m_supported = GetSupport(a.m_collider);
        }
    }

    public bool GetSupport(Collider c)
    {
        Bounds b = c.bounds;
        return ZoneSystem.instance == null || b.min.y <= ZoneSystem.instance.GetGroundHeight(b.center) + 0.3f;
    }
}

public partial class TerrainComp
{
    // The owner's end of another peer's terrain op: its position, a flag, and the op's prefab hash. The
    // registered op wakes there (so what resizes ops as they wake sees it) and is applied to this patch.
    public void RPC_ApplyOperation(long sender, ZPackage pkg)
    {
        Vector3 pos = pkg.ReadVector3();
        pkg.ReadBool();
        if (ObjectDB.instance == null || !ObjectDB.instance.TryGetTerrainOp(pkg.ReadInt(), out TerrainOp registered)) { return; }
        bool was = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        TerrainOp op;
        try { op = Instantiate(registered, pos, Quaternion.identity); }
        finally { ZNetView.m_forceDisableInit = was; }
        ApplyOperation(op);
        Destroy(op.gameObject);
    }
}
