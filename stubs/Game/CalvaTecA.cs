// Stand-in for the game members that part CalvaTecA's features and self-tests reach: hook targets and plain data holders.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CharacterDrop : MonoBehaviour
{

}

public partial class Container : MonoBehaviour
{
    public bool m_checkGuardStone = true;
}

public partial class Fermenter : MonoBehaviour
{
}

public partial class ZNetView : MonoBehaviour
{
    public bool m_syncInitialScale;

    // One machine: the call reaches this object's own handler, sent by this peer.
}

// A byte buffer of strings, numbers and arrays, written and read in order.
public partial class ZPackage
{
    public string GetBase64() { return System.Convert.ToBase64String(GetArray()); }
}

public partial class RandEventSystem : MonoBehaviour
{
    public string GetEnvOverride() { return m_activeEvent != null && m_activeEvent.m_forceEnvironment.Length > 0 ? m_activeEvent.m_forceEnvironment : null; }
}

public partial class Terminal : MonoBehaviour
{
    public static bool m_showTests;
    public static Dictionary<string, string> m_testList = new Dictionary<string, string>();
}

public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public TextReceiver m_receiver;
    public string m_topic;
    public void RequestText(TextReceiver receiver, string topic, int charLimit) { m_receiver = receiver; m_topic = topic; }
}

public partial interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public partial class TextsDialog : MonoBehaviour
{
    public List<TextInfo> m_texts = new List<TextInfo>();

    public partial class TextInfo
    {
        public string m_topic;
        public string m_text;
        public TextInfo(string topic, string text) { m_topic = topic; m_text = text; }
    }

    /// <summary>
    /// Only clears the list here, whereas the game's version refills it with the texts the player
    /// has learned.
    /// </summary>
    public void UpdateTextsList() { m_texts.Clear(); }
}

public partial class StatusEffect
{
    public StatusEffect Clone() { return (StatusEffect)MemberwiseClone(); }
}

public partial class Skills : MonoBehaviour
{
    public float m_DeathLowerFactor = 0.25f;
    public Player m_player;
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public partial class Skill
    {
        public float m_accumulator;
    }

    public Skill GetSkill(SkillType t)
    {
        if (!m_skillData.TryGetValue(t, out Skill s)) { s = new Skill { m_info = new SkillDef { m_skill = t } }; m_skillData[t] = s; m_skills.Add(s); }
        return s;
    }

    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        foreach (SkillType t in Enum.GetValues(typeof(SkillType)))
        {
            if (string.Equals(t.ToString(), name, StringComparison.OrdinalIgnoreCase)) { GetSkill(t).m_level = Mathf.Clamp(GetSkill(t).m_level + value, 0f, 100f); }
        }
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_skillData.Count);
        foreach (Skill s in m_skillData.Values) { pkg.Write((int)s.m_info.m_skill); pkg.Write(s.m_level); pkg.Write(s.m_accumulator); }
    }

    public void Load(ZPackage pkg)
    {
        m_skillData.Clear();
        m_skills.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) { Skill s = GetSkill((SkillType)pkg.ReadInt()); s.m_level = pkg.ReadSingle(); s.m_accumulator = pkg.ReadSingle(); }
    }

    public void LowerAllSkills(float factor)
    {
        foreach (Skill s in m_skills) { s.m_level -= s.m_level * factor; s.m_accumulator = 0f; }
        m_player?.Message(MessageHud.MessageType.Center, "$msg_skills_lowered");
    }
}

public partial class Game : MonoBehaviour
{
    public static float m_skillReductionRate = 1f;
    public float m_healthScalePerPlayer = 0.3f;
    // A forced player count (the console's setting) stands for the players near pos.
    public int GetPlayerDifficulty(Vector3 pos) { return m_forcePlayers > 0 ? m_forcePlayers : Math.Max(1, ZNet.instance != null ? ZNet.instance.GetNrOfPlayers() : 1); }
}

public partial class HitData
{
    public partial struct DamageTypes
    {
    }

}

public partial class Character : MonoBehaviour
{
    public ZSyncAnimation m_zanim;
    private float m_currentHealth = -1f;

    public void Damage(HitData hit) { RPC_Damage(0L, hit); }

    public void RPC_Damage(long sender, HitData hit)
    {
        // A creature's health counts m_healthScalePerPlayer more for each further player near it.
        if (!IsPlayer() && Game.instance != null) { hit.ApplyModifier(1f / (1f + Game.instance.m_healthScalePerPlayer * (Game.instance.GetPlayerDifficulty(transform.position) - 1))); }
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
    }
}

public partial class ZSyncAnimation : MonoBehaviour
{
    public readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    public void SetTrigger(string name) { m_values[name] = true; }
}

public partial class Humanoid : Character
{
    public ItemDrop.ItemData m_hiddenRightItem, m_hiddenLeftItem;

    public ItemDrop.ItemData RightItem { get { return m_rightItem; } }
    public ItemDrop.ItemData LeftItem { get { return m_leftItem; } }
    public VisEquipment GetVisEquipment() { return m_visEquipment; }

    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_leftItem == null && m_rightItem == null) { return; }
        m_hiddenRightItem = m_rightItem; m_rightItem = null;
        if (!onlyRightHand) { m_hiddenLeftItem = m_leftItem; m_leftItem = null; }
        SetupVisEquipment(m_visEquipment, false);
    }

    public void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        ItemDrop.ItemData r = m_hiddenRightItem, l = m_hiddenLeftItem;
        if (r == null && l == null) { return; }
        m_hiddenRightItem = null; m_hiddenLeftItem = null;
        if (r != null) { EquipItem(r, false); }
        if (l != null && !onlyRightHand) { EquipItem(l, false); }
    }

    /// <summary>
    /// Empty here, whereas the game's version pushes the equipped items to the visible equipment.
    /// </summary>
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll) { }
    public void RemoveEquipAction(ItemDrop.ItemData item) { }
}

public partial class VisEquipment : MonoBehaviour { }

public partial class Player : Humanoid
{

    public bool m_isLoading;
    public float m_timeSinceDeath = 999999f;
    public int m_interactMask;

    /// <summary>
    /// TakeInput always gives true in this stub, whereas the game's version gives false while a
    /// menu, chat, console or other text entry holds focus.
    /// </summary>
    public bool TakeInput() { return true; }

    /// <summary>
    /// IsSwimming is fixed at false here, whereas the game's version reports whether the player is
    /// actually in water and swimming.
    /// </summary>
    public bool IsSwimming() { return false; }
    /// <summary>
    /// Save writes nothing to pkg in this stub, unlike the game's version, which writes the
    /// player's saved state.
    /// </summary>
    public void Save(ZPackage pkg) { }

}

public partial class Ship : MonoBehaviour
{
}

// Items on a grid of width x height.
public partial class Inventory
{

    public List<ItemDrop.ItemData> GetEquippedItems() { return m_inventory.FindAll(i => i.m_equipped); }

    private bool FindFree(out Vector2i pos)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++) { if (GetItemAt(x, y) == null) { pos = new Vector2i(x, y); return true; } }
        pos = new Vector2i(-1, -1);
        return false;
    }

    public void RemoveAll() { m_inventory.Clear(); Changed(); }

}

public partial class ItemDrop
{
    public partial class ItemData
    {
        /// <summary>
        /// Fixed at 100 in this stub, whereas the game's version derives maximum durability from
        /// the item's shared data and its quality level.
        /// </summary>
        public float GetMaxDurability() { return 100f; }
        public bool IsSameType(ItemData other) { return other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality; }
        public void Save(ZPackage pkg) { pkg.Write(m_shared.m_name); pkg.Write(m_stack); }

        public partial class SharedData
        {
            public bool m_questItem;
        }
    }
}

public partial class InventoryGui : MonoBehaviour
{
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount;
    public GameObject m_dragGo;
    public InventoryGrid m_containerGrid;
    public InventoryGrid ContainerGrid { get { return m_containerGrid; } }
    public EffectList m_moveItemEffects = new EffectList();

    // Right click on a slot: the game uses the item.
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null && Player.m_localPlayer != null) { Player.m_localPlayer.EquipItem(item); }
    }

    /// <summary>
    /// Empty in this stub, whereas the game's version picks up, moves, splits or drops the item
    /// according to mod.
    /// </summary>
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod) { }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null) { UnityEngine.Object.Destroy(m_dragGo); m_dragGo = null; }
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item != null) { m_dragGo = new GameObject("drag"); }
    }

    // A right click while carrying cancels the drag.
    public void UpdateItemDrag()
    {
        if (m_dragGo != null && ZInput.GetMouseButton(1)) { SetupDragItem(null, null, 1); }
    }

    public void UpdateCraftingPanel(bool focusView = false) { }
}

public partial class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }
    public Inventory GetInventory() { return m_inventory; }
}

public partial class ZInput
{
    public static readonly HashSet<KeyCode> s_keys = new HashSet<KeyCode>();
    public static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
    public static readonly HashSet<string> s_buttonsDown = new HashSet<string>();
    public static readonly HashSet<int> s_mouse = new HashSet<int>();
    public static bool GetKey(KeyCode key, bool logWarning = true) { return s_keys.Contains(key); }
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) { return s_down.Contains(key); }
    public static bool GetButtonDown(string name) { return s_buttonsDown.Contains(name); }
    public static bool GetMouseButton(int button) { return s_mouse.Contains(button); }
    public static bool IsExclusiveGamepadActive() { return false; }
    public static bool IsTouchActive() { return false; }
}

public partial class Piece : MonoBehaviour
{
    public bool m_removePiece;
    public bool m_repairPiece;

    // The usage groups the build menu sorts by, as flags of m_usage; the heavy gate's test reads Structure as Doors and Windows.
    public static partial class PieceUsage
    {
        public const UsageTagFlags Structure = UsageTagFlags.Door;
        public const UsageTagFlags Door = UsageTagFlags.Door;
    }
}

// The build menu's list of pieces by usage tag.
public partial class ByUsagePieceList
{
    public string m_name;

    // tagIndex is the tag's position in UsageTagFlags' value list.
}

public partial class Door : MonoBehaviour
{
    public string m_name = "door";
    public bool m_checkGuardStone = true;
    public ZNetView m_nview;

    public string GetHoverText()
    {
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, false, false)) { return m_name + "\n$piece_noaccess"; }
        return m_name + "\n[E] $piece_door_open";
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) { return false; }
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) { return true; }
        ZDO z = (m_nview ?? GetComponent<ZNetView>())?.GetZDO();
        if (z != null) { z.Set(ZDOVars.s_state, z.GetInt(ZDOVars.s_state, 0) == 0 ? 1 : 0); }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return !m_checkGuardStone || PrivateArea.CheckAccess(transform.position, 0f, true, false);
    }
}

public partial class PrivateArea : MonoBehaviour
{
    public Piece m_piece;
    public readonly List<long> m_permitted = new List<long>();

    // On or off as its ZDO says, once it has one; else as set on the component.
    public bool IsEnabled()
    {
        ZNetView nv = GetComponent<ZNetView>();
        return nv != null && nv.IsValid() ? nv.GetZDO().GetBool(ZDOVars.s_enabled, m_enabled) : m_enabled;
    }
    public bool IsInside(Vector3 point, float radius) { return Vector3.Distance(transform.position, point) < m_radius + radius; }
    public bool IsPermitted(long playerID) { return m_permitted.Contains(playerID); }

    // The local player may act at point unless an enabled ward there belongs to someone else and does not permit them.
}

public partial class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_aggravateRange;
    public bool m_tarPreventsPicking;
    public bool m_picked;
    public int GetEnabled { get { return m_picked ? 0 : 1; } }
    public bool GetPicked() { return m_picked; }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked || repeat) { return false; }
        m_picked = true;
        character?.GetInventory().AddItem(m_itemPrefab, m_amount);
        return true;
    }
}

public partial class EnvSetup
{
    public float m_windMin;
    public GameObject[] m_psystems = new GameObject[0];
}

public partial class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public float m_minZoom = 0.01f;
    public void Awake() { instance = this; }
}

public partial class Aoe : MonoBehaviour
{
    public float m_damageSelf;
}

public partial class Projectile : MonoBehaviour
{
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

    // Draws m_dropMin..m_dropMax entries by weight, after the m_dropChance coin.
    public List<GameObject> GetDropList()
    {
        var result = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) { return result; }
        var pool = new List<DropData>(m_drops);
        int n = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < n && pool.Count > 0; i++)
        {
            float total = 0f;
            foreach (DropData d in pool) { total += d.m_weight; }
            float pick = UnityEngine.Random.Range(0f, total);
            DropData got = pool[pool.Count - 1];
            foreach (DropData d in pool) { pick -= d.m_weight; if (pick <= 0f) { got = d; break; } }
            int stack = UnityEngine.Random.Range(got.m_stackMin, got.m_stackMax + 1);
            for (int k = 0; k < stack; k++) { result.Add(got.m_item); }
            if (m_oneOfEach) { pool.Remove(got); }
        }
        return result;
    }
}

public partial class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public partial class TreeBase : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public partial class TreeLog : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public partial class Switch : MonoBehaviour
{
    /// <summary>
    /// Always false here, whereas the game's version hands the interaction to the switch's use
    /// callback when one is set.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt) { return false; }
}

public partial class ArmorStand : MonoBehaviour
{
    public partial class ArmorStandSlot { public Switch m_switch; }
    public List<ArmorStandSlot> m_slots = new List<ArmorStandSlot>();
}

public partial class Floating : MonoBehaviour
{
    public bool m_inTar;
    public bool IsInTar() { return m_inTar; }
}

public partial class Tameable : MonoBehaviour
{
    public float m_tamingTime = 1800f;
}

public partial class Procreation : MonoBehaviour
{
    public int m_maxCreatures = 4;
    public void Awake() { }
}

public partial class MonsterAI : BaseAI
{
}

public partial class CharacterDrop : MonoBehaviour
{
}

public partial class Container : MonoBehaviour
{
    /// <summary>
    /// Always true in this stub, whereas the game's version refuses a private container to anyone
    /// but its creator.
    /// </summary>
    public bool CheckAccess(long playerID) { return true; }
}

// The game's settings dialog, Controls tab: key rows the player rebinds; OK keeps them, Back or
// Main menu leaves without them, Reset puts the defaults in the rows.
public partial class Settings : MonoBehaviour
{
    public static Settings instance;

    public partial class KeySetting
    {
        public string m_keyName;
        public string m_label;
        public string m_keys;
    }

    public List<KeySetting> m_keys = new List<KeySetting>();
    public void Awake() { instance = this; }
    public void Initialize() { }
    /// <summary>
    /// Ok, Back, Reset and MainMenu have empty bodies in this stub, so the rows change only through
    /// SetKeys; the game's versions apply, discard or restore the bindings.
    /// </summary>
    public void Ok() { }
    public void Back() { }
    public void Reset() { }
    public void MainMenu() { }

    // The player presses new keys on a row.
    public void SetKeys(string keyName, string keys) { KeySetting k = m_keys.Find(r => r.m_keyName == keyName); if (k != null) { k.m_keys = keys; } }
}

public partial class Fireplace : MonoBehaviour
{
    public bool CanBeRemoved() { return !IsBurning(); }
    /// <summary>
    /// Empty in this stub, whereas the game's version burns fuel over time and updates the fire's
    /// visuals.
    /// </summary>
    public void UpdateFireplace() { }
}

public partial class MessageHud : MonoBehaviour
{
    public readonly List<string> m_unlocks = new List<string>();
    public void QueueUnlockMsg(Sprite icon, string topic, string description) { m_unlocks.Add(topic + ": " + description); }
}

public partial class ZNetScene : MonoBehaviour
{
    // An object for a ZDO from its prefab; null when the prefab is gone.
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        return prefab != null ? UnityEngine.Object.Instantiate(prefab) : null;
    }
}

public partial class Player : Humanoid
{
    // Use what the player looks at: a pickable here.
    public void Interact(GameObject go, bool hold, bool alt)
    {
        Pickable pk = go != null ? go.GetComponentInParent<Pickable>() : null;
        if (pk != null) { pk.Interact(this, hold, alt); }
    }
}
