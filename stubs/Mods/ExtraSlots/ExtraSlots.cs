// Stand-in for the Extra Slots mod: a row of ammo and quick slots below the player's regular grid.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ExtraSlots
{
    [BepInPlugin("shudnal.ExtraSlots", "Extra Slots", "1.2.24")]
    public class ExtraSlots : BaseUnityPlugin
    {
        public static ConfigEntry<bool> preventAutoPickup;

        public void Awake()
        {
            // This option is bound but never read in this stub: Overflow.Free checks only the
            // preventAddItem flag, and nothing here sets it. So auto pickup can fill the extra
            // slots whatever the option says, unlike the mod.
            preventAutoPickup = Config.Bind("General", "Prevent auto pickup", false, "Auto pickup never fills the extra slots.");
            new Harmony("shudnal.ExtraSlots").PatchAll(typeof(ExtraSlots).Assembly);
        }
    }

    // With the player's regular grid full, an item goes to a free extra slot that takes it; a quick slot
    // is free as its IsFreeQuickSlot says. Auto pickup leaves the extra slots alone while the mod prevents it.
    internal static class Overflow
    {
        internal static Slots.Slot Free(Inventory inv, ItemDrop.ItemData item)
        {
            if (inv == null || inv != Slots.PlayerInventory || item == null || InventoryInteraction.Player_AutoPickup_PreventAutoPickupInExtraSlots.preventAddItem) { return null; }
            return Slots.All().FirstOrDefault(s => s.IsActive && s.Item == null && (!s.IsQuickSlot || s.IsFreeQuickSlot()) && s.ItemFits(item));
        }

        // A free cell of the regular grid, or a stack of the same item with room for it.
        internal static bool GridRoom(Inventory inv, ItemDrop.ItemData item)
        {
            if (inv.m_inventory.Count(i => i.m_gridPos.y < inv.GetHeight()) < inv.GetWidth() * inv.GetHeight()) { return true; }
            return inv.m_inventory.Any(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality && i.m_stack + item.m_stack <= i.m_shared.m_maxStackSize);
        }
    }

    [HarmonyPatch(typeof(Inventory), "CanAddItem", new[] { typeof(ItemDrop.ItemData), typeof(int) })]
    internal static class Inventory_CanAddItem_Slots
    {
        private static void Postfix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!__result && Overflow.Free(__instance, item) != null) { __result = true; }
        }
    }

    [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) })]
    internal static class Inventory_AddItem_Slots
    {
        [HarmonyPriority(Priority.Low)]
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (item == null || Overflow.GridRoom(__instance, item)) { return true; }
            Slots.Slot slot = Overflow.Free(__instance, item);
            if (slot == null) { return true; }
            __result = PlayerInventoryOperations.InsertExisting(item, slot.GridPosition);
            return false;
        }
    }

    // An item dragged onto an extra slot of the player's grid goes there only if it fits the slot.
    [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
    internal static class InventoryGrid_DropItem_Slots
    {
        private static bool Prefix(InventoryGrid __instance, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
        {
            if (__instance.GetInventory() != Slots.PlayerInventory) { return true; }
            Slots.Slot slot = Slots.All().FirstOrDefault(s => s.GridPosition == pos);
            if (slot == null || slot.ItemFits(item)) { return true; }
            __result = false;
            return false;
        }
    }

    public static class Slots
    {
        private static Slot[] s_ammo, s_quick;

        public static Inventory PlayerInventory { get { return Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null; } }
        public static int InventoryHeightPlayer { get { return PlayerInventory != null ? PlayerInventory.GetHeight() : 4; } }

        // The extra row: three ammo slots, then three quick slots.
        public static Slot[] GetAmmoSlots() { return s_ammo ?? (s_ammo = Enumerable.Range(0, 3).Select(i => new Slot("AmmoSlot" + (i + 1), i, true)).ToArray()); }
        /// <summary>
        /// Only ammo and quick slots exist in this stub, while the mod also has equipment, food and
        /// misc slots.
        /// </summary>
        public static Slot[] GetQuickSlots() { return s_quick ?? (s_quick = Enumerable.Range(0, 3).Select(i => new Slot("QuickSlot" + (i + 1), 3 + i, false)).ToArray()); }
        public static IEnumerable<Slot> All() { return GetAmmoSlots().Concat(GetQuickSlots()); }

        public static bool TryFindFreeSlotForItem(ItemDrop.ItemData item, out Slot slot)
        {
            slot = All().FirstOrDefault(s => s.IsActive && s.Item == null && s.ItemFits(item));
            return slot != null;
        }

        public class Slot
        {
            private readonly int m_x;
            private readonly bool m_ammo;

            public Slot(string id, int x, bool ammo) { ID = id; m_x = x; m_ammo = ammo; }

            public string ID { get; }
            public bool IsAmmoSlot { get { return m_ammo; } }
            public bool IsQuickSlot { get { return !m_ammo; } }
            /// <summary>
            /// Always true here, while in the mod a slot's availability follows its config.
            /// </summary>
            public bool IsActive { get { return true; } }
            public Vector2i GridPosition { get { return new Vector2i(m_x, InventoryHeightPlayer); } }
            public ItemDrop.ItemData Item { get { Inventory inv = PlayerInventory; return inv != null ? inv.GetItemAt(GridPosition.x, GridPosition.y) : null; } }

            public bool ItemFits(ItemDrop.ItemData item)
            {
                if (item == null) { return false; }
                ItemDrop.ItemData.ItemType t = item.m_shared.m_itemType;
                return !m_ammo || t == ItemDrop.ItemData.ItemType.Ammo || t == ItemDrop.ItemData.ItemType.AmmoNonEquipable;
            }

            public bool IsFreeQuickSlot() { return IsQuickSlot && IsActive && Item == null; }
        }
    }

    public static class PlayerInventoryOperations
    {
        // The item itself goes into the free cell.
        public static bool InsertExisting(ItemDrop.ItemData item, Vector2i pos)
        {
            Inventory inv = Slots.PlayerInventory;
            if (inv == null || inv.GetItemAt(pos.x, pos.y) != null) { return false; }
            item.m_gridPos = pos;
            inv.m_inventory.Add(item);
            inv.Changed();
            return true;
        }

        public static bool MoveToSlot(ItemDrop.ItemData item, Slots.Slot slot)
        {
            Inventory inv = Slots.PlayerInventory;
            if (inv == null || slot.Item != null || !slot.ItemFits(item) || !inv.ContainsItem(item)) { return false; }
            item.m_gridPos = slot.GridPosition;
            return true;
        }

        // An item in the extra row must fit the slot it sits in.
        public static bool IsPlacementValid(ItemDrop.ItemData item)
        {
            if (item.m_gridPos.y < Slots.InventoryHeightPlayer) { return true; }
            Slots.Slot slot = Slots.All().FirstOrDefault(s => s.GridPosition == item.m_gridPos);
            return slot != null && slot.ItemFits(item);
        }
    }

    public static class ItemsSlotsValidation
    {
        public static void Validate() { ValidateItems(); ValidateSlots(); }

        // Items that no longer fit their extra slot go back to the regular grid.
        public static void ValidateItems()
        {
            Inventory inv = Slots.PlayerInventory;
            if (inv == null) { return; }
            foreach (ItemDrop.ItemData item in inv.GetAllItems().ToList())
            {
                if (PlayerInventoryOperations.IsPlacementValid(item)) { continue; }
                inv.RemoveItem(item);
                inv.AddItem(item);
            }
        }

        public static void ValidateSlots() { }
    }

    public static class TombStoneInteraction
    {
        public class KeptItem
        {
            public ItemDrop.ItemData item;
            public Vector2i pos;
        }

        public static readonly List<KeptItem> itemsToKeep = new List<KeptItem>();

        // The items kept on death go back where they were.
        public static void OnDeathPostfix(Player player, string reason)
        {
            foreach (KeptItem k in itemsToKeep)
            {
                if (!PlayerInventoryOperations.InsertExisting(k.item, k.pos)) { player.GetInventory().AddItem(k.item); }
            }
            itemsToKeep.Clear();
            ItemsSlotsValidation.Validate();
        }
    }

    public static class InventoryInteraction
    {
        public static class Player_AutoPickup_PreventAutoPickupInExtraSlots
        {
            public static bool preventAddItem;
        }

        public static class Inventory_AddItem_ByName_FindAppropriateSlot
        {
            public static ItemDrop.ItemData itemToFindSlot;
        }
    }
}
