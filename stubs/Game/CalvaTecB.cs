// Stand-in for the game's map, map table, pickable, plant, ladder, settings, network-socket and world members that the CalvaTec map item, pins, Lightkeeper, crops, ladder, path speed, net stats and photo map parts reach.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class Minimap
{
    public GameObject m_smallRoot, m_largeRoot;
    public RectTransform m_pinRootSmall;
    public float m_showNamesZoom = 0.5f;
    public float m_exploreTimer, m_exploreInterval = 2f;
    public bool m_showSharedMapData = true;
    public float m_sharedMapDataFade;

    public float LargeZoom { get { return m_largeZoom; } set { m_largeZoom = Mathf.Clamp(value, m_minZoom, m_maxZoom); } }

    public partial class PinNameData
    {
        public GameObject PinNameGameObject;
    }

    public partial class PinData
    {
        public RectTransform m_uiElement;
    }

    // The map's two views, their pin roots and the fog texture, sized like the explored map, made on the first frame.
    public void Start()
    {
        m_fogTexture = new Texture2D(m_textureSize, m_textureSize);
        m_smallRoot = Root("small");
        m_largeRoot = Root("large");
        m_mapImageSmall = Ui("map_small", m_smallRoot.transform, 256f).gameObject.AddComponent<RawImage>();
        m_mapImageLarge = Ui("map_large", m_largeRoot.transform, Screen.height).gameObject.AddComponent<RawImage>();
        m_pinRootSmall = Ui("pins_small", m_mapImageSmall.transform, 256f);
        m_pinRootLarge = Ui("pins_large", m_mapImageLarge.transform, Screen.height);
        SetMapMode(MapMode.Small);
    }

    private static RectTransform Ui(string name, Transform parent, float size)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        rt.sizeDelta = new Vector2(size, size);
        return rt;
    }

    // Each map image shows its zoom's share of the map round the player; the big map is moved by the map offset. Then the pins are updated.
    public void UpdateMap(Player player, float dt, bool takeInput)
    {
        Center(m_mapImageSmall, player.transform.position, m_smallZoom);
        Center(m_mapImageLarge, player.transform.position + m_mapOffset, m_largeZoom);
        UpdatePins();
    }

    private void Center(RawImage img, Vector3 at, float zoom)
    {
        if (img == null) { return; }
        Rect r = img.rectTransform.rect;
        float h = zoom * r.height / r.width;
        float u = (at.x / m_pixelSize + m_textureSize / 2) / m_textureSize, v = (at.z / m_pixelSize + m_textureSize / 2) / m_textureSize;
        img.uvRect = new Rect(u - zoom / 2f, v - h / 2f, zoom, h);
    }

    private GameObject Root(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        return go;
    }

    public void OnDestroy() { if (instance == this) { instance = null; } }

    /// <summary>
    /// The point is ignored here, so the large map opens wherever it last was, unlike the game,
    /// which centres the large map on the point.
    /// </summary>
    public void ShowPointOnMap(Vector3 point) { SetMapMode(MapMode.Large); }

    // Shown pins get an icon under the open map's pin root; names only on the big map, zoomed in.
    public void UpdatePins()
    {
        RectTransform root = m_mode == MapMode.Large ? m_pinRootLarge : m_pinRootSmall;
        foreach (PinData pin in m_pins)
        {
            if (pin.m_uiElement == null)
            {
                pin.m_uiElement = new GameObject("pin").AddComponent<RectTransform>();
                pin.m_NamePinData = new PinNameData { PinNameGameObject = new GameObject("pin_name") };
                pin.m_NamePinData.PinNameGameObject.transform.SetParent(pin.m_uiElement.gameObject.transform, false);
            }
            if (root != null) { pin.m_uiElement.gameObject.transform.SetParent(root.gameObject.transform, false); }
            pin.m_uiElement.gameObject.SetActive(m_mode != MapMode.None);
            pin.m_NamePinData.PinNameGameObject.SetActive(m_mode == MapMode.Large && pin.m_name.Length > 0 && m_largeZoom < m_showNamesZoom);
        }
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        var pin = new PinData { m_type = type, m_name = name ?? "", m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin.m_uiElement != null) { UnityEngine.Object.Destroy(pin.m_uiElement.gameObject); pin.m_uiElement = null; }
        m_pins.Remove(pin);
    }

    public bool HavePinInRange(Vector3 pos, float radius)
    {
        foreach (PinData pin in m_pins) { if (Utils.DistanceXZ(pos, pin.m_pos) < radius) { return true; } }
        return false;
    }

    public bool DiscoverLocation(Vector3 pos, PinType type, string name, bool showMap)
    {
        if (HavePinInRange(pos, 1f)) { return false; }
        AddPin(pos, type, name, true, false);
        if (showMap) { ShowPointOnMap(pos); }
        return true;
    }

    // The table's map: version, the explored pixels, then the pins (owner, name, position, type, checked, author).
    public byte[] GetSharedMapData(byte[] oldMapData)
    {
        // oldMapData is ignored, so writing replaces the table's earlier map and pins, unlike the
        // game, which merges them with the player's map before storing.
        var pkg = new ZPackage();
        pkg.Write(3);
        pkg.Write(m_explored.Length);
        foreach (bool b in m_explored) { pkg.Write(b); }
        var shared = m_pins.FindAll(p => p.m_save && p.m_type != PinType.Player);
        pkg.Write(shared.Count);
        foreach (PinData pin in shared)
        {
            pkg.Write(pin.m_ownerID != 0L ? pin.m_ownerID : Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L);
            pkg.Write(pin.m_name);
            pkg.Write(pin.m_pos);
            pkg.Write((int)pin.m_type);
            pkg.Write(pin.m_checked);
            pkg.Write("");
        }
        return pkg.GetArray();
    }

    public bool AddSharedMapData(byte[] dataArray)
    {
        var pkg = new ZPackage(dataArray);
        pkg.ReadInt();
        int n = pkg.ReadInt();
        bool any = false;
        for (int i = 0; i < n; i++)
        {
            bool b = pkg.ReadBool();
            if (b && i < m_explored.Length && !m_explored[i]) { m_explored[i] = true; any = true; }
        }
        int pins = pkg.ReadInt();
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        for (int i = 0; i < pins; i++)
        {
            long owner = pkg.ReadLong();
            string name = pkg.ReadString();
            Vector3 pos = pkg.ReadVector3();
            var type = (PinType)pkg.ReadInt();
            bool isChecked = pkg.ReadBool();
            pkg.ReadString();
            if (owner == me || HavePinInRange(pos, 1f)) { continue; }
            AddPin(pos, type, name, true, isChecked, owner);
            any = true;
        }
        return any;
    }
}

public partial class MapTable
{
    public Switch m_readSwitch, m_writeSwitch;
}

public partial struct Vector2s
{
    public static implicit operator Vector2s(Vector2i v) { return new Vector2s(v.x, v.y); }
    public static implicit operator Vector2i(Vector2s v) { return new Vector2i(v.x, v.y); }
}

public partial class Hud
{
    public List<string> m_loadingTips = new List<string>();
}

public partial class Ladder
{
    public string m_name = "$piece_ladder";
}

public partial class Pickable
{
    public long m_pickedTime;

    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (picked && ZNet.instance != null) { m_pickedTime = (long)(ZNet.instance.GetTimeSeconds() * 10000000.0); }
        if (m_hideWhenPicked != null) { m_hideWhenPicked.SetActive(!picked); }
    }

    // A picked pickable respawns once its respawn time has passed since it was picked.
    public bool ShouldRespawn()
    {
        if (m_respawnTimeMinutes <= 0f || ZNet.instance == null) { return false; }
        return ZNet.instance.GetTimeSeconds() - m_pickedTime / 10000000.0 > m_respawnTimeMinutes * 60f;
    }
}

public partial class Plant
{
    // A roof: any collider straight above the plant.
    public bool HaveRoof()
    {
        foreach (RaycastHit hit in Physics.RaycastAll(transform.position + Vector3.up * 0.5f, Vector3.up, 100f))
        {
            if (hit.collider != null && !hit.collider.transform.IsChildOf(transform)) { return true; }
        }
        return false;
    }

    // The slow update: the owner reads the plant's growth.
    public void SUpdate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) { return; }
        // The stub only reads the planted time, while the game's update also grows the plant once
        // its grow time has passed.
        TimeSincePlanted();
    }
}

public partial class StaticPhysics : MonoBehaviour
{
    public ZNetView m_nview;
    public void Awake() { m_nview = GetComponent<ZNetView>(); }
    /// <summary>
    /// Empty in this stub, while the game's update settles the object onto the ground below it.
    /// </summary>
    public void SUpdate() { }
}

public partial class ZNetView
{
    public void OnDestroy()
    {
        ZNetScene s = ZNetScene.instance;
        if (s != null && m_zdo != null && s.m_instances.TryGetValue(m_zdo, out ZNetView v) && ReferenceEquals(v, this)) { s.m_instances.Remove(m_zdo); }
    }
}

public partial class ZDOMan
{
    /// <summary>
    /// Empty in this stub, while the game's save preparation copies the objects that are to be
    /// saved.
    /// </summary>
    public void PrepareSave() { }

    public partial class ZDOPeer
    {
        public ZNetPeer m_peer;
    }

    // One machine: nothing is queued, so a send round always has room.
    public bool SendZDOs(ZDOPeer peer, bool flush) { return peer != null && peer.m_peer != null; }

}

public partial class Vine : MonoBehaviour { }
public partial class Fish : MonoBehaviour { }
public partial class Ragdoll : MonoBehaviour { }
public partial class RandomFlyingBird : MonoBehaviour { }
public partial class TimedDestruction : MonoBehaviour { }

public partial class Player
{
    public float m_runStaminaDrain = 10f;
    public Collider m_lastGroundCollider;
    /// <summary>
    /// Always false here, while the game reports true while the player sits on a mount's saddle.
    /// </summary>
    public bool IsRiding() { return false; }
    public Collider GetLastGroundCollider() { return m_lastGroundCollider; }
    public CapsuleCollider GetCollider() { return GetComponent<CapsuleCollider>(); }
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { if (dir.sqrMagnitude > 0f) { transform.rotation = Quaternion.LookRotation(dir); } }
    /// <summary>
    /// Skills never rise in this stub, unlike the game, which adds experience to the skill.
    /// </summary>
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) { }

    // A tombstone takes what the player carries.
    public void CreateTombStone()
    {
        var stone = new GameObject("Player_tombstone");
        stone.transform.position = transform.position;
        Container c = stone.AddComponent<Container>();
        c.m_width = 8; c.m_height = 4;
        foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(GetInventory().GetAllItems()))
        {
            if (IsItemEquiped(it)) { UnequipItem(it, false); }
            c.GetInventory().AddItem(it);
            GetInventory().RemoveItem(it);
        }
    }

    public bool ToggleDebugFly() { m_debugFly = !m_debugFly; return true; }
    /// <summary>
    /// Both factors are fixed at 1 here, while the game adds the equipment's movement modifier.
    /// </summary>
    public float GetJogSpeedFactor() { return 1f; }
    public float GetRunSpeedFactor() { return 1f; }

    // Running drains stamina at m_runStaminaDrain a second.
    public bool CheckRun(Vector3 moveDir, float dt)
    {
        // Running is always allowed here, and the drain is only noted, unlike the game, which
        // refuses to run when stamina is too low or the player is encumbered and takes the
        // stamina.
        m_lastRunDrain = m_runStaminaDrain * dt;
        return true;
    }

    public float m_lastRunDrain;
}

public partial class Humanoid
{
    public ItemDrop.ItemData m_utilityItem;

    // Right-click: an equipable item is equipped, or unequipped when it already is.
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null || !item.IsEquipable()) { return; }
        if (IsItemEquiped(item)) { UnequipItem(item); } else { EquipItem(item); }
    }
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public bool IsEquipable()
        {
            var t = m_shared.m_itemType;
            return t == ItemType.Utility || t == ItemType.OneHandedWeapon || t == ItemType.TwoHandedWeapon || t == ItemType.Bow || t == ItemType.Shield
                || t == ItemType.Helmet || t == ItemType.Chest || t == ItemType.Legs || t == ItemType.Shoulder || t == ItemType.Tool || t == ItemType.Torch;
        }

        public float GetMaxDurability(int quality) { return m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel; }

        public partial class SharedData
        {
            public bool m_canBeReparied = true;
        }
    }
}

public partial class Inventory
{
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || amount <= 0) { return false; }
        ItemDrop.ItemData copy = item.Clone();
        copy.m_stack = Mathf.Min(amount, item.m_stack);
        copy.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(copy);
        fromInventory.RemoveItem(item, copy.m_stack);
        Changed();
        return true;
    }
}

public partial class InventoryGui
{
    public Container m_currentContainer;
    public bool IsContainerOpen() { return m_currentContainer != null; }
    // An open container is in use until the screen closes.
    public void Show(Container container, int activeGroup = 1) { m_currentContainer = container; if (container != null) { container.m_inUse = true; } }
}

public partial class Container
{
    public bool IsOwner() { ZNetView nview = GetComponent<ZNetView>(); return nview == null || nview.IsOwner(); }
}

public partial class CraftingStation
{
    public EffectList m_repairItemDoneEffects = new EffectList();
    /// <summary>
    /// Always level 1 here, while the game counts the station's nearby extensions.
    /// </summary>
    public int GetLevel() { return 1; }
}

public partial class Game
{
    public float m_worldLevelPieceHPMultiplier = 1f;
    public static bool m_noMap;
}

public partial class EnvMan
{
    public Light m_dirLight;
}

public partial class Heightmap
{
    public Texture2D m_paintMask;
    public Texture2D GetPaintMask() { return m_paintMask; }
    /// <summary>
    /// The point is ignored, so every call reads the mask's corner pixel, while the game samples
    /// the mask at the point.
    /// </summary>
    public Color GetPaintMask(Vector3 point) { return m_paintMask != null ? m_paintMask.GetPixel(0, 0) : Color.black; }

    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        height = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(worldPos) : 0f;
        // Always true here, while the game returns false for a point outside this heightmap.
        return true;
    }
}

public partial interface ISocket
{
    int GetSendQueueSize();
    int GetCurrentSendRate();
    void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec);
}

// A socket of the game's transports: nothing is sent on one machine, so its queue and rates stay 0.
public abstract partial class ZTransportSocket : ISocket
{
    public bool IsConnected() { return true; }
    public string GetEndPointString() { return GetType().Name; }
    public int GetSendQueueSize() { return 0; }
    public int GetCurrentSendRate() { return 0; }
    public void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        localQuality = remoteQuality = 1f; ping = 0; outByteSec = inByteSec = 0f;
    }
}

public partial class ZSteamSocket : ZTransportSocket { public object m_con; }
public partial class ZPlayFabSocket : ZTransportSocket { }

public partial class ZLoopbackSocket
{
    // Bytes waiting to go out; nothing drains it on one machine.
    public int m_sendQueueSize;
    public int GetSendQueueSize() { return m_sendQueueSize; }
    public int GetCurrentSendRate() { return 0; }
    public void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        localQuality = remoteQuality = 1f; ping = 0; outByteSec = inByteSec = 0f;
    }
}

public partial class ZNet
{
    public long m_worldUID = 1L;
    public long GetWorldUID() { return m_worldUID; }
}

public partial class ZNetView
{
    public void SetLocalScale(Vector3 scale) { transform.localScale = scale; if (GetZDO() != null) { GetZDO().Set("scale".GetStableHashCode(), scale); } }
}

public partial class Menu
{
    public static Menu instance;
    public void Awake() { instance = this; }
    /// <summary>
    /// Empty in this stub, while the game opens the settings screen.
    /// </summary>
    public void OnSettings() { }
}

public partial class Settings : MonoBehaviour
{
    public void OnBack() { if (instance == this) { instance = null; } Destroy(gameObject); }
}

public partial class UIGamePad : MonoBehaviour { }

public partial class BuildUiPieceButton : MonoBehaviour
{
    public List<string> LocalizedSearchTerms = new List<string>();
    public Piece m_piece;

    public void Setup(Piece pieceInfo)
    {
        m_piece = pieceInfo;
        LocalizedSearchTerms.Clear();
        if (pieceInfo != null) { LocalizedSearchTerms.Add(pieceInfo.m_name.ToLowerInvariant()); }
    }
}

public static partial class Utils
{
    /// <summary>
    /// fileSource is ignored, so every source gives the persistent data path, while the game picks
    /// a folder by source.
    /// </summary>
    public static string GetSaveDataPath(FileHelpers.FileSource fileSource) { return Application.persistentDataPath; }
    public static byte[] Compress(byte[] inputArray)
    {
        using (var output = new System.IO.MemoryStream())
        {
            using (var gz = new System.IO.Compression.GZipStream(output, System.IO.Compression.CompressionMode.Compress)) { gz.Write(inputArray, 0, inputArray.Length); }
            return output.ToArray();
        }
    }
    public static byte[] Decompress(byte[] inputArray)
    {
        using (var input = new System.IO.Compression.GZipStream(new System.IO.MemoryStream(inputArray), System.IO.Compression.CompressionMode.Decompress))
        using (var output = new System.IO.MemoryStream())
        {
            input.CopyTo(output);
            return output.ToArray();
        }
    }
}

namespace FileHelpers
{
    public enum FileSource { Auto, Local, Cloud, Legacy, SDK }
}

public partial class Terminal
{
    public partial class ConsoleCommand
    {
        /// <summary>
        /// Only the server, remote and admin flags are kept, while the game's command also stores
        /// the cheat, network, secret, hidden and options settings.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat, bool isNetwork,
            bool onlyServer, bool isSecret, bool allowInDevBuild, bool hidden, ConsoleOptionsFetcher optionsFetcher,
            bool alwaysRefetch, bool remoteCommand, bool onlyAdmin)
            : this(command, description, action)
        {
            OnlyServer = onlyServer;
            RemoteCommand = remoteCommand;
            OnlyAdmin = onlyAdmin;
        }
    }
}

public partial class ZoneSystem
{
    /// <summary>
    /// Every zone counts as loaded here, unlike the game, which answers true only for zones it has
    /// loaded.
    /// </summary>
    public bool IsZoneLoaded(Vector2i zoneID) { return true; }
}

namespace Valheim.SettingsGui
{
    // The Gameplay tab of the settings: its switches, laid out on the tab.
    public partial class GameplaySettings : MonoBehaviour
    {
        public Toggle m_showKeyHints;

        public void Initialize()
        {
            if (m_showKeyHints != null) { return; }
            var row = new GameObject("ShowKeyHints", typeof(RectTransform));
            row.transform.SetParent(transform, false);
            m_showKeyHints = row.AddComponent<Toggle>();
            row.AddComponent<UnityEngine.UI.Text>().text = "Show key hints";
        }

        public void OnOkAsync(Action done) { if (done != null) { done(); } }
    }
}
