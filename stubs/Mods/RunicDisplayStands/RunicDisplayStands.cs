// Stand-in for the Runic Display Stands mod: which stands it manages, its container bridge (claim, read, swap, transfer),
// the load-out swap and the stand's slots.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace RunicDisplayStands
{
    [BepInPlugin("chazman.RunicDisplayStands", "Runic Display Stands", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        // Every armor stand and item stand is the mod's.
        public static bool IsManagedStand(GameObject go) { return go != null && (go.GetComponent<ArmorStand>() != null || go.GetComponent<ItemStand>() != null); }
    }

    // The stand's contents as an inventory, one slot a cell of row 0.
    public class ContainerBridge
    {
        private static readonly Dictionary<GameObject, ContainerBridge> s_all = new Dictionary<GameObject, ContainerBridge>();
        public static ContainerBridge Opened { get; set; }

        public GameObject _stand;
        public ArmorStand _armorStand;
        public Player _user;
        public string _baseline = "";
        public Inventory _inventory = new Inventory("Stand", null, 8, 1);

        public bool IsArmorStand { get { return _armorStand != null; } }
        public Inventory StandInventory { get { return _inventory; } }

        public static ContainerBridge GetOrCreate(GameObject stand)
        {
            if (!s_all.TryGetValue(stand, out ContainerBridge b)) { s_all[stand] = b = new ContainerBridge { _stand = stand, _armorStand = stand.GetComponent<ArmorStand>() }; }
            return b;
        }

        public bool TryClaimOwnership()
        {
            ZNetView nv = _stand.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); }
            return true;
        }

        public void RefreshInventory() { _baseline = StandContents(ReadStand()); }
        public Inventory ReadStand() { return _inventory; }
        public string StandContents(Inventory stand) { return string.Join(",", stand.GetAllItems().Select(i => i.m_gridPos.x + ":" + i.m_shared.m_name).ToArray()); }

        // The user's worn gear goes to the stand slot by slot, and what the stand held is put on the user.
        public void SwapEquip()
        {
            if (_user == null) { return; }
            List<ItemDrop.ItemData> incoming = _inventory.GetAllItems().ToList();
            _inventory.GetAllItems().Clear();
            ItemDrop.ItemData[] outgoing = _user.GetInventory().GetEquippedItems().Take(8).ToArray();
            LoadoutSwap.Apply(_user.GetInventory(), _inventory, outgoing, item => _user.UnequipItem(item, false));
            foreach (ItemDrop.ItemData item in incoming)
            {
                if (_user.GetInventory().AddItem(item)) { _user.EquipItem(item, false); }
            }
        }

        // A move between the stand window and the player.
        public class Transfer
        {
            public ContainerBridge _bridge;
            public bool Finish(bool ok) { return ok && _bridge != null; }
        }
    }

    public static class LoadoutSwap
    {
        public static void Apply(Inventory player, Inventory stand, ItemDrop.ItemData[] outgoing, Action<ItemDrop.ItemData> unequip)
        {
            for (int i = 0; i < outgoing.Length; i++)
            {
                ItemDrop.ItemData item = outgoing[i];
                if (item == null || ArmorStandSlots.GetItem(stand, i) != null) { continue; }
                unequip(item);
                player.RemoveItem(item);
                ItemDrop.ItemData copy = item.Clone();
                copy.m_gridPos = new Vector2i(i, 0);
                copy.m_equipped = false;
                stand.GetAllItems().Add(copy);
            }
        }
    }

    public static class ArmorStandSlots
    {
        public static ItemDrop.ItemData GetItem(Inventory stand, int slot) { return stand.GetItemAt(slot, 0); }
    }
}
