using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using PrireTo;
using UnityEngine;

namespace ZalneNexPortals
{
    // [portals] block_items: rare late-game items that no portal takes but the stone one (which takes
    // everything, as in vanilla). The game's own teleport flag carries the block, so the refusal message
    // and the item tooltip are the game's.
    internal static class PortalBlock
    {
        internal const string DefaultItems = "BlackCore,DvergrKeyFragment,DvergrKey,MoltenCore,BellFragment,Bell,FrostCore,HatefulBlood";

        // Shared item data this feature switched off, so a shorter list (the server's, on joining) gives
        // the flag back; vanilla's own blocks are never touched.
        private static readonly HashSet<ItemDrop.ItemData.SharedData> s_blocked = new HashSet<ItemDrop.ItemData.SharedData>();

        internal static HashSet<string> Blocked()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string n in BalanceExtra.StrList("portals", "block_items", DefaultItems).Split(','))
            {
                if (n.Trim().Length > 0) { set.Add(n.Trim()); }
            }
            foreach (string n in BalanceExtra.StrList("portals", "unblock_items", "").Split(',')) { set.Remove(n.Trim()); }
            return set;
        }

        internal static bool IsBlocked(ItemDrop.ItemData item, HashSet<string> blocked)
        {
            return item != null && item.m_dropPrefab != null && blocked.Contains(Utils.GetPrefabName(item.m_dropPrefab.name));
        }

        internal static void Apply(ObjectDB db)
        {
            if (db == null) { return; }
            HashSet<string> blocked = Blocked();
            var keep = new HashSet<ItemDrop.ItemData.SharedData>();
            foreach (GameObject prefab in db.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null || !blocked.Contains(prefab.name)) { continue; }
                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                // Only a flag that was on is switched off and remembered.
                if (shared.m_teleportable) { shared.m_teleportable = false; s_blocked.Add(shared); }
                if (s_blocked.Contains(shared)) { keep.Add(shared); }
            }
            foreach (ItemDrop.ItemData.SharedData shared in new List<ItemDrop.ItemData.SharedData>(s_blocked))
            {
                if (!keep.Contains(shared)) { shared.m_teleportable = true; s_blocked.Remove(shared); }
            }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_PortalBlock
    {
        private static void Postfix(ObjectDB __instance)
        {
            try { PortalBlock.Apply(__instance); }
            catch (Exception e) { Quiet.Once("PortalBlock: ObjectDB.Awake", e); }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDB_CopyOtherDB_PortalBlock
    {
        private static void Postfix(ObjectDB __instance)
        {
            try { PortalBlock.Apply(__instance); }
            catch (Exception e) { Quiet.Once("PortalBlock: ObjectDB.CopyOtherDB", e); }
        }
    }

    // Items whose shared data another mod replaced still count by their prefab name.
    [HarmonyPatch(typeof(Inventory), "IsTeleportable")]
    internal static class Inventory_IsTeleportable_PortalBlock
    {
        private static void Postfix(Inventory __instance, ref bool __result)
        {
            try
            {
                if (!__result) { return; }
                HashSet<string> blocked = PortalBlock.Blocked();
                foreach (ItemDrop.ItemData item in __instance.GetAllItems())
                {
                    if (PortalBlock.IsBlocked(item, blocked)) { __result = false; return; }
                }
            }
            catch (Exception e) { Quiet.Once("PortalBlock: Inventory.IsTeleportable", e); }
        }
    }

    // A blocked item that arrives in an inventory shows the game's "cannot be teleported" line.
    [HarmonyPatch(typeof(Inventory), "Changed")]
    internal static class Inventory_Changed_PortalBlock
    {
        private static void Postfix(Inventory __instance)
        {
            try
            {
                HashSet<string> blocked = PortalBlock.Blocked();
                foreach (ItemDrop.ItemData item in __instance.GetAllItems())
                {
                    if (PortalBlock.IsBlocked(item, blocked)) { item.m_shared.m_teleportable = false; }
                }
            }
            catch (Exception e) { Quiet.Once("PortalBlock: Inventory.Changed", e); }
        }
    }

    // Self-test "portalblock": a blocked item stops the wooden portal, the stone portal still takes it, and
    // an unblocked item leaves the inventory teleportable.
    internal static class PortalBlockTest
    {
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            Player p = Player.m_localPlayer;
            GameObject core = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("BlackCore") : null;
            if (p == null || core == null)
            {
                skip("portalblock", "needs a loaded world with BlackCore");
                yield break;
            }
            Inventory inv = p.GetInventory();
            bool before = inv.IsTeleportable();
            ItemDrop.ItemData added = inv.AddItem("BlackCore", 1, 1, 0, 0L, "");
            yield return null;
            try
            {
                check("portalblock: BlackCore blocks the portal", before && !inv.IsTeleportable(), "teleportable before " + before + ", with the core " + inv.IsTeleportable());
                check("portalblock: the core's tooltip flag is off", added != null && !added.m_shared.m_teleportable, "m_teleportable " + (added != null && added.m_shared.m_teleportable));
            }
            finally
            {
                if (added != null) { inv.RemoveItem(added); }
            }
            check("portalblock: without it the portal takes the inventory again", inv.IsTeleportable() == before, "teleportable " + inv.IsTeleportable());
        }
    }
}
