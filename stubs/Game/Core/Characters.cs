// Stand-in for the game's characters and their inventories: Character, Humanoid, Player, Inventory.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction;
    public bool m_boss;
    public float m_health = 100f;
    public int m_level = 1;
    public bool m_tamed;
    public ZNetView m_nview;
    public SEMan m_seman = new SEMan();

    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
    }

    public virtual void OnDestroy() { s_characters.Remove(this); }

    public static List<Character> GetAllCharacters() { return s_characters; }
    public float GetHealth() { return m_health; }
    public void SetHealth(float health) { m_health = Mathf.Clamp(health, 0f, GetMaxHealth()); }
    public virtual float GetMaxHealth() { return 100f; }
    public bool IsDead() { return m_health <= 0f; }
    public int GetLevel() { return m_level; }
    public void SetLevel(int level) { m_level = level; }
    public bool IsTamed() { return m_tamed; }
    public void SetTamed(bool tamed) { m_tamed = tamed; if (m_nview != null && m_nview.GetZDO() != null) { m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed); } }
    public bool IsBoss() { return m_boss; }
    public virtual bool IsPlayer() { return false; }
    public SEMan GetSEMan() { return m_seman; }
    public ZDOID GetZDOID() { return m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None; }
    public Ship m_standingOnShip;
    public virtual Ship GetStandingOnShip() { return m_standingOnShip ?? Ship.s_currentShips.Find(s => s.Holds(transform.position)); }

    /// <summary>
    /// Ignores showDamageText, triggerEffects and mod, and only subtracts the total damage from
    /// m_health with no clamp at zero and no death handling, whereas the game's ApplyDamage also
    /// shows damage text, plays hit effects and kills the character when health runs out.
    /// </summary>
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        m_health -= hit.GetTotalDamage();
    }
}

public partial class Humanoid : Character
{
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;

    public Inventory GetInventory() { return m_inventory; }
    public bool IsItemEquiped(ItemDrop.ItemData item) { return item != null && item.m_equipped; }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) { return false; }
        item.m_equipped = true;
        // Only shields go to the left hand and every other item, armor included, goes to the
        // right. The item already in that hand is not unequipped and keeps m_equipped set, unlike
        // the game, which has separate armor slots and unequips the previous item first.
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) { m_leftItem = item; } else { m_rightItem = item; }
        // A build tool in hand puts the player in place mode with its pieces.
        if (this is Player && item.m_shared.m_buildPieces != null) { ((Player)this).SetPlaceMode(item.m_shared.m_buildPieces); }
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) { return; }
        item.m_equipped = false;
        if (m_rightItem == item) { m_rightItem = null; }
        if (m_leftItem == item) { m_leftItem = null; }
        if (this is Player && item.m_shared.m_buildPieces != null) { ((Player)this).SetPlaceMode(null); }
    }

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null || !m_inventory.AddItem(drop.m_itemData)) { return false; }
        Destroy(go);
        return true;
    }
}

public partial class Player : Humanoid
{
    public long m_playerID = 12345678L;
    public string m_playerName = "Tester";
    public bool m_godMode;
    public bool m_ghostMode;
    public bool m_teleporting;
    public float m_hardDeathCooldown = 10f;
    public float m_maxCarryWeight = 300f;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public readonly List<string> m_messages = new List<string>();

    public static List<Player> GetAllPlayers() { return s_players; }
    public override bool IsPlayer() { return true; }
    public long GetPlayerID() { return m_playerID; }
    public string GetPlayerName() { return m_playerName; }
    public bool InGodMode() { return m_godMode; }
    public void SetGodMode(bool godMode) { m_godMode = godMode; }
    public bool InGhostMode() { return m_ghostMode; }
    public void SetGhostMode(bool ghostmode) { m_ghostMode = ghostmode; }
    public bool IsTeleporting() { return m_teleporting; }
    public Ship m_controlledShip;
    public Ship GetControlledShip() { return m_controlledShip; }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting) { return false; }
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    /// <summary>
    /// Only records the text in m_messages and ignores type, amount, icon and extra, unlike the
    /// game, which shows the message on the HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool extra = false) { m_messages.Add(msg); }
}

public partial class Inventory
{
    public string m_name;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public bool IsTeleportable() { return m_inventory.TrueForAll(i => i.m_shared.m_teleportable); }
    public int GetWidth() { return m_width; }
    public int GetHeight() { return m_height; }
    public int GetEmptySlots() { return m_width * m_height - m_inventory.Count; }
    public float GetTotalWeight() { return m_inventory.Sum(i => i.m_shared.m_weight * i.m_stack); }
    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }
    public bool HaveItem(string name, bool matchWorldLevel = true) { return m_inventory.Any(i => i.m_shared.m_name == name); }
    public ItemDrop.ItemData GetItemAt(int x, int y) { return m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y); }

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        return m_inventory.FirstOrDefault(i => (isPrefabName ? i.m_dropPrefab != null && i.m_dropPrefab.name == name : i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality));
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        return m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack < 0) { stack = item.m_stack; }
        int room = GetEmptySlots() * item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            if (i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality) { room += i.m_shared.m_maxStackSize - i.m_stack; }
        }
        return room >= stack;
    }

    // Fills partial stacks of the same item first, then free slots.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) { return false; }
        int left = item.m_stack;
        foreach (ItemDrop.ItemData i in m_inventory.ToArray())
        {
            if (left == 0) { break; }
            if (i == item || i.m_shared.m_name != item.m_shared.m_name || i.m_quality != item.m_quality) { continue; }
            int put = Math.Min(left, i.m_shared.m_maxStackSize - i.m_stack);
            i.m_stack += put;
            left -= put;
        }
        while (left > 0)
        {
            // An item that stacks onto nothing and fits one slot goes in itself, as the game keeps it.
            ItemDrop.ItemData copy = left == item.m_stack && left <= item.m_shared.m_maxStackSize && !m_inventory.Contains(item) ? item : item.Clone();
            copy.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            copy.m_gridPos = FindEmptySlot(true);
            m_inventory.Add(copy);
            left -= copy.m_stack;
        }
        Changed();
        return true;
    }

    /// <summary>
    /// Adds a copy at (x, y) without checking the grid bounds, whether the slot is taken or whether
    /// it can stack, and always returns true; the game refuses a position outside the grid.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        ItemDrop.ItemData copy = item.Clone();
        copy.m_stack = amount;
        copy.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(copy);
        Changed();
        return true;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool ignoreWorldLevel = false)
    {
        return AddItem(name, stack, quality, variant, crafterID, crafterName, new Vector2i(-1, -1), pickedUp, ignoreWorldLevel, false);
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool pickedUp, bool ignoreWorldLevel, bool dontStack)
    {
        GameObject prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(name);
        ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
        if (drop == null) { return null; }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Math.Min(stack, item.m_shared.m_maxStackSize);
        item.m_quality = quality;
        if (position.x >= 0) { return AddItem(item, item.m_stack, position.x, position.y) ? item : null; }
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        if (removed) { Changed(); }
        return removed;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) { return false; }
        item.m_stack -= amount;
        if (item.m_stack <= 0) { m_inventory.Remove(item); }
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData i in m_inventory.ToArray())
        {
            if (amount <= 0) { break; }
            if (i.m_shared.m_name != name || (itemQuality >= 0 && i.m_quality != itemQuality)) { continue; }
            int take = Math.Min(amount, i.m_stack);
            i.m_stack -= take;
            amount -= take;
            if (i.m_stack <= 0) { m_inventory.Remove(i); }
        }
        Changed();
    }

    /// <summary>
    /// Empty in this stub, so no change callback or weight update runs, unlike the game's
    /// Inventory.Changed.
    /// </summary>
    public void Changed(bool changed = true, bool cheat = false) { }

    // The first free slot, row by row from the top (or from the bottom).
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int row = 0; row < m_height; row++)
        {
            int y = topFirst ? row : m_height - 1 - row;
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null) { return new Vector2i(x, y); }
            }
        }
        return new Vector2i(-1, -1);
    }
}

public partial struct Vector2i
{
    public int x;
    public int y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public Vector2i m_gridPos;
        public int m_worldLevel;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    }
}

public partial class HitData
{
    public partial struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() { return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit; }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public int m_toolTier;
    public ZDOID m_attacker;
    public float GetTotalDamage() { return m_damage.GetTotalDamage(); }
}
