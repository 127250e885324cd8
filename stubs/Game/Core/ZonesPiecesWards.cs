// Stand-in for more of the game's world: zones and global keys, environment, pieces and their health, wards,
// the HUD, camera and inventory screen singletons, and the text localizer.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public const float c_ZoneSize = 64f;
    public float m_zoneSize = c_ZoneSize;
    public float m_waterLevel = 30f;
    public HashSet<string> m_globalKeys = new HashSet<string>();
    public Dictionary<string, string> m_globalKeysValues = new Dictionary<string, string>();

    public void Awake() { instance = this; Load(); }

    // The ground is the world generator's height field with the ground patches' edits, under
    // whatever colliders stand on it.
    public float GetGroundHeight(Vector3 p) { Heightmap.GetHeight(p, out float h); return h; }
    /// <summary>
    /// Always true here. The game casts down onto its colliders and gives false where nothing is
    /// hit.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height) { height = GetGroundHeight(p); return true; }

    // A key set goes to the server (this machine), which keeps "name value" as the value under the name.
    public void SetGlobalKey(string name) { RPC_SetGlobalKey(0L, name); }

    public bool GetGlobalKey(string name) { return m_globalKeysValues.ContainsKey(name.ToLowerInvariant()); }
    public bool GetGlobalKey(string name, out string value) { return m_globalKeysValues.TryGetValue(name.ToLowerInvariant(), out value); }

    public void RemoveGlobalKey(string name) { RPC_RemoveGlobalKey(0L, name); }

    public List<string> GetGlobalKeys() { return new List<string>(m_globalKeys); }
    public static Vector2i GetZone(Vector3 point) { return new Vector2i(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize)); }
    public static Vector3 GetZonePos(Vector2i id) { return new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize); }
    public static Vector3 GetZonePos(Vector2s id) { return new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize); }
    /// <summary>
    /// Every point counts as loaded here, while the game answers true only for zones it has loaded.
    /// </summary>
    public bool IsZoneLoaded(Vector3 point) { return true; }
}

public partial struct Vector2s
{
    public short x;
    public short y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
}

// The world's shape: a height field (land at 40 m unless a caller sets another) with one land biome.
public partial class WorldGenerator
{
    public static WorldGenerator instance = new WorldGenerator();
    public Func<float, float, float> m_height = (x, z) => 40f;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;

    public float GetHeight(float x, float z) { return m_height(x, z); }
    public Heightmap.Biome GetBiome(Vector3 point) { return GetBiome(point.x, point.z); }

    /// <summary>
    /// oceanLevel and waterAlwaysOcean are not read. A point is Ocean below the water level (30 m
    /// without a ZoneSystem) and m_biome everywhere else, whereas the game picks among its biomes
    /// by place and noise.
    /// </summary>
    public Heightmap.Biome GetBiome(float x, float z, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        return GetHeight(x, z) < (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f) ? Heightmap.Biome.Ocean : m_biome;
    }
}

public partial class EnvSetup
{
    public string m_name = "Clear";
}

public partial class EnvMan
{
    public string m_debugEnv = "";
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public EnvSetup m_currentEnv = new EnvSetup();
    public Vector3 m_windDir = Vector3.forward;
    public float m_windIntensity = 0.5f;

    public EnvSetup GetCurrentEnvironment() { return m_debugEnv.Length > 0 ? m_environments.Find(e => e.m_name == m_debugEnv) ?? new EnvSetup { m_name = m_debugEnv } : m_currentEnv; }
    public Vector3 GetWindDir() { return m_windDir; }
    public float GetWindIntensity() { return m_windIntensity; }

    public void SetDebugWind(float angle, float intensity)
    {
        m_windDir = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
        m_windIntensity = intensity;
    }
}

public partial class ZNet
{
    public DateTime GetTime() { return new DateTime((long)(m_netTime * 10000000.0)); }
    public int GetNrOfPlayers() { return Player.s_players.Count; }
    /// <summary>
    /// This stub gives one fixed name, unlike the game, which gives the loaded world's name.
    /// </summary>
    public string GetWorldName() { return "StandInWorld"; }
}

public partial class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
    public ISocket m_socket;
}

public partial class Piece
{
    public Requirement[] m_resources = new Requirement[0];
    public UsageTagFlags m_usage;
    public CraftingStation m_craftingStation;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public long m_creator;

    public long GetCreator() { return m_creator; }
    public void SetCreator(long uid)
    {
        m_creator = uid;
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) { nview.GetZDO().Set(ZDOVars.s_creator, uid); }
    }
}

public partial class Piece
{
    public partial class Requirement
    {
        public bool m_upgraderResource;
    }
}

public partial class WearNTear
{
    public float m_health = 100f;
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject[] m_fragmentRoots = new GameObject[0];
    public float m_healthNow = -1f;

    public float GetHealthPercentage() { return m_healthNow < 0f ? 1f : Mathf.Clamp01(m_healthNow / m_health); }

    public void Damage(HitData hit) { RPC_Damage(0L, hit); }

    // The owner applies the hit.
    public void RPC_Damage(long sender, HitData hit) { ApplyDamage(hit.GetTotalDamage(), hit); }

    /// <summary>
    /// The damage comes in whole here. The resistances in m_damages play no part, unlike the game,
    /// which applies them before the health drops.
    /// </summary>
    public bool ApplyDamage(float damage, HitData hitData = null)
    {
        if (m_healthNow < 0f) { m_healthNow = m_health; }
        m_healthNow -= damage;
        // The piece's health is kept on its ZDO for everyone.
        if (m_nview != null && m_nview.IsValid()) { m_nview.GetZDO().Set(ZDOVars.s_health, m_healthNow); }
        if (m_healthNow <= 0f) { Destroy(gameObject); }
        return true;
    }
}

public partial class PieceTable
{
    public List<Piece> m_availablePieces = new List<Piece>();
}

public partial class Player
{
    public Piece m_selectedPiece;
    public bool m_attached;
    public bool m_attachedToShip;
    public bool m_onGround = true;
    public bool m_underRoof;

    public bool InPlaceMode() { return m_buildPieces != null || m_selectedPiece != null; }
    public Piece GetSelectedPiece() { return m_selectedPiece; }
    public bool IsAttached() { return m_attached; }
    public bool IsAttachedToShip() { return m_attachedToShip; }
    public bool IsOnGround() { return m_onGround; }
}

public partial class PrivateArea
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public CircleProjector m_areaMarker;
    public bool m_enabled = true;

    // As the game: the ward knows its piece, and repeats its status update every second.
    public void Awake()
    {
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
        InvokeRepeating("UpdateStatus", 0f, 1f);
    }
    public void OnDestroy() { m_allAreas.Remove(this); }

    // Whether the local player may act at this point: no enabled ward of another covers it.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        // flash and wardCheck are not read, and every enabled ward in reach refuses, the local
        // player's own too. The game lets a player through wards that permit them.
        foreach (PrivateArea a in m_allAreas)
        {
            if (a.IsEnabled() && Vector3.Distance(a.transform.position, point) <= a.m_radius + radius) { return false; }
        }
        return true;
    }
}

public partial class Container
{
    public int m_width = 4;
    public int m_height = 2;
    public Inventory m_inventory;

    public Inventory GetInventory() { return m_inventory ?? (m_inventory = new Inventory(m_name, null, m_width, m_height)); }
}

public partial class InventoryGui
{
    public static InventoryGui instance;
    public bool m_visible;
    // The panel holds the grid that shows the player's inventory.
    public void Awake()
    {
        instance = this;
        m_playerGrid = new GameObject("PlayerGrid").AddComponent<InventoryGrid>();
        m_playerGrid.transform.SetParent(transform, false);
    }
    public static bool IsVisible() { return instance != null && instance.m_visible; }
}

public partial class GameCamera
{
    public static GameCamera instance;
    public float m_maxDistance = 6f;
    public float m_maxDistanceBoat = 6f;
    public void Awake() { instance = this; }
}

public partial class Localization
{
    public static Localization instance = new Localization();
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    // "$token" words are looked up; words without a translation keep their token name.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) { return text; }
        foreach (KeyValuePair<string, string> kv in m_translations) { text = text.Replace("$" + kv.Key, kv.Value); }
        return text;
    }

}
