// Stand-in for game members that many parts reach: ladders, map, stations, crops, status effects.
using System.Collections.Generic;
using UnityEngine;

public partial class Ladder
{
    public Transform m_targetPos;
    public float m_useDistance = 2f;

    // Climbing moves the user to the ladder's top.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character == null || m_targetPos == null) { return false; }
        character.transform.position = m_targetPos.position;
        return true;
    }

    public string GetHoverText() { return "[<color=yellow><b>$KEY_Use</b></color>] $piece_ladder_climb"; }
}

public partial class Minimap
{
    public partial class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public long m_ownerID;
        public bool m_save = true;
        public bool m_checked;
        public PinNameData m_NamePinData;
    }

    public MapMode m_mode;
    public List<PinData> m_pins = new List<PinData>();

    // The mode shows its own map root and hides the other.
    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        if (m_smallRoot != null) { m_smallRoot.SetActive(mode == MapMode.Small); }
        if (m_largeRoot != null) { m_largeRoot.SetActive(mode == MapMode.Large); }
    }
}

public partial class CraftingStation
{
    public string m_name = "";

    /// <summary>
    /// Opens nothing and only refuses a held repeat; the game's station shows the crafting screen
    /// for itself.
    /// </summary>
    public bool Interact(Humanoid user, bool repeat, bool alt) { return !repeat; }
}

public partial class Plant
{
    public string m_name = "";
    public Status m_status;

    public Status GetStatus() { return m_status; }
    public string GetHoverText() { return m_name; }
}

public partial class Pickable
{
    public string m_overrideName = "";

    public string GetHoverText() { return m_overrideName; }
}

public partial class StatusEffect
{
    public string m_name = "";
    public string m_tooltip = "";
    public float m_ttl;
    public float m_time;
    public Sprite m_icon;

    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public virtual string GetIconText() { return ""; }
}

public partial class Switch
{
    public string m_hoverText = "";
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    public string GetHoverText() { return m_hoverText; }
}

public partial class ItemStand
{
    public string m_name = "";
    /// <summary>
    /// Never takes the item; the game's stand attaches a fitting item to itself.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    public string GetHoverText() { return m_name; }
}

public partial class Container
{
    public string m_name = "";

    // Opens the chest in the inventory screen, unless a ward that the user has no access to covers it.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) { return false; }
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) { return true; }
        if (InventoryGui.instance != null) { InventoryGui.instance.Show(this); }
        return true;
    }
    public string GetHoverText() { return m_name; }
}

public partial class Fermenter
{
    public string m_name = "";
    public string GetHoverText() { return m_name; }
}

public partial class Fireplace
{
    /// <summary>
    /// Always true here, whatever fuel is left; the game's fireplace checks its fuel.
    /// </summary>
    public bool IsBurning() { return true; }
}

public partial class EnvMan
{
    public bool m_wet;
    // Rain: the current environment is a wet one.
    public static bool IsWet() { return s_isWet || (instance != null && (instance.m_wet || instance.GetCurrentEnvironment().m_isWet)); }
}

public partial class Character
{
    public void UpdateHeatEffects(float dt) { }
}

public partial class SEMan
{
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short fallback = 0)
    {
        StatusEffect se = m_statusEffects.Find(s => s.NameHash() == nameHash);
        if (se != null) { if (resetTime) { se.m_time = 0f; } return se; }
        se = ObjectDB.instance == null ? null : ObjectDB.instance.GetStatusEffect(nameHash);
        return AddStatusEffect(se, resetTime, itemLevel, skillLevel);
    }

    /// <summary>
    /// Drops matching effects without calling their Stop and ignores quiet; the game's manager
    /// stops an effect it removes.
    /// </summary>
    public bool RemoveStatusEffect(int nameHash, bool quiet = false) { return m_statusEffects.RemoveAll(s => s.NameHash() == nameHash) > 0; }
}

public partial class StatusEffect
{
    public int NameHash() { return name.GetStableHashCode(); }
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
}

public partial class ObjectDB
{
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>(GameContent.StatusEffects);
    public StatusEffect GetStatusEffect(int nameHash) { return m_StatusEffects.Find(s => s.NameHash() == nameHash); }
}

public partial class RandEventSystem
{
    public static RandEventSystem instance;
    public RandomEvent m_randomEvent;
    // The event starts where it is given, from its beginning; the one it stops ends where the player sees it, and
    // the clients are told.
    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        if (m_randomEvent != null && m_randomEvent == m_activeEvent) { SetActiveEvent(null, true); }
        m_randomEvent = ev;
        if (ev != null) { ev.m_pos = pos; ev.OnStart(); }
        SendCurrentRandomEvent();
    }
}

public partial class Player
{
    public GameObject m_placementGhost;
    // The ghost stands where the build ray hits, turned by the rotate notches; a water piece's ghost rides on the
    // water, and it may not stand where the ground is above the water.
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        // flashGuardStone is unused and no ward is checked here; the game's ghost update runs the
        // ward check, which flashes the blocking ward when this is set.
        if (m_placementGhost == null) { return; }
        if (PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap hm, out Collider water, false)) { m_placementGhost.transform.position = point; }
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, m_placeRotationDegrees * m_placeRotation, 0f);
        if (ZoneSystem.instance == null) { return; }
        Piece ghost = m_placementGhost.GetComponent<Piece>();
        Vector3 pos = m_placementGhost.transform.position;
        if (ghost.m_waterPiece) { pos.y = Mathf.Max(pos.y, ZoneSystem.instance.m_waterLevel); m_placementGhost.transform.position = pos; }
        m_placementStatus = PlacementStatus.Valid;
        if (ghost.m_waterPiece && ZoneSystem.instance.GetGroundHeight(pos) > ZoneSystem.instance.m_waterLevel) { m_placementStatus = PlacementStatus.NeedsWater; }
    }
}

public partial class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();

    // The pieces the player may build now (enabled, and known unless placement is free), also by category.
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnknown, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        m_availablePiecesByCategory = new List<List<Piece>>();
        foreach (GameObject go in m_pieces)
        {
            Piece p = go == null ? null : go.GetComponent<Piece>();
            if (p == null || !p.m_enabled || (!noPlacementCost && !knownRecipies.Contains(p.m_name))) { continue; }
            m_availablePieces.Add(p);
            int c = (int)p.m_category;
            while (m_availablePiecesByCategory.Count <= c) { m_availablePiecesByCategory.Add(new List<Piece>()); }
            m_availablePiecesByCategory[c].Add(p);
        }
    }
}

public partial class Piece
{
    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public Sprite m_icon;
}

public partial class MonsterAI
{
    public bool m_eventCreature;
    // The flag is kept on the creature's ZDO too, where the server finds its raiders.
    public void SetEventCreature(bool despawn)
    {
        m_eventCreature = despawn;
        if (m_nview != null && m_nview.IsValid()) { m_nview.GetZDO().Set(ZDOVars.s_eventCreature, despawn); }
    }
}

public partial class Minimap
{
    public float m_exploreRadius = 100f;
    public void UpdateExplore(float dt, Player player)
    {
        m_exploreTimer += dt;
        if (m_exploreTimer > m_exploreInterval)
        {
            m_exploreTimer = 0f;
            Explore(player.transform.position, m_exploreRadius);
        }
    }
}

public partial class ByUsagePieceList
{
    public void UpdateAvailableTags(PieceTable pieceTable) { }
}
