using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace CalvaTec;

// The stand puts your gear on the body before QueueEquipAction's timer runs.
// New gear is taken off again and queued, so it takes its normal equip time.
[HarmonyPatch]
internal static class RunicStand_SwapEquip_Timed
{
    /// <summary>
    /// QueueEquipAction is private on Player, so it is reached by reflection; if it is missing,
    /// Prepare turns the whole patch off.
    /// </summary>
    private static readonly MethodInfo s_queue = AccessTools.Method(typeof(Player), "QueueEquipAction");
    /// <summary>
    /// Items this mod unequipped and queued after the last swap; a new swap finishes them first and
    /// a new postfix replaces the list.
    /// </summary>
    private static readonly List<ItemDrop.ItemData> s_pending = new List<ItemDrop.ItemData>();

    internal static bool FinishOn =>
        PrireTo.BalanceExtra.Flag("armorstand", "finish_queue_on_swap", true);

    private static MethodBase s_target;
    private static PropertyInfo s_isArmorStand;
    // the private stand, to know whether this one has a cape slot
    private static FieldInfo s_armorStand;

    /// <summary>
    /// The patch applies only when Runic's bridge type, its SwapEquip and IsArmorStand exist; a
    /// missing _armorStand only loses the cape-slot check.
    /// </summary>
    private static bool Prepare()
    {
        var t = AccessTools.TypeByName("RunicDisplayStands.ContainerBridge");
        s_target = t != null ? AccessTools.Method(t, "SwapEquip") : null;
        s_isArmorStand = t != null ? AccessTools.Property(t, "IsArmorStand") : null;
        s_armorStand = t != null ? AccessTools.Field(t, "_armorStand") : null;
        return s_target != null && s_isArmorStand != null && s_queue != null;
    }

    private static MethodBase TargetMethod() => s_target;

    internal static bool HasCapeSlot(ArmorStand stand)
    {
        if (stand == null || stand.m_slots == null) return false;
        foreach (var s in stand.m_slots)
            if (s != null && s.m_slot == VisSlot.Shoulder) return true;
        return false;
    }

    // Equips left queued by an earlier swap are finished before the stand reads the player.
    internal static int Finished;
    internal static bool Bypass;

    /// <summary>
    /// Equips each still-queued item at once, skipping items gone from the inventory, already worn,
    /// or whose type is already worn, and returns how many went on.
    /// </summary>
    internal static int FinishPending(Player p)
    {
        int done = 0;
        // The list is copied and cleared first, so a failure partway leaves nothing to retry on
        // the next swap.
        var keep = new List<ItemDrop.ItemData>(s_pending);
        s_pending.Clear();
        var inv = p.GetInventory();
        foreach (var item in keep)
        {
            if (item == null || item.m_shared == null) continue;
            if (!inv.ContainsItem(item) || p.IsItemEquiped(item)) continue;
            // The queued action is dropped first, so the timer cannot equip the item a second time
            // after it is put on here.
            if (p.IsEquipActionQueued(item)) p.RemoveEquipAction(item);
            // If another piece of the same item type is already equipped, this one is left as it is.
            bool sameType = false;
            foreach (var e in inv.GetEquippedItems())
            {
                if (e != null && e != item && e.m_shared != null && e.m_shared.m_itemType == item.m_shared.m_itemType) { sameType = true; break; }
            }
            if (sameType) continue;
            if (p.EquipItem(item, false)) done++;
        }
        return done;
    }

    /// <summary>
    /// Only armor stands are handled; other managed stands pass through untouched with a null
    /// state, which the postfix then ignores.
    /// </summary>
    private static bool Prefix(object __instance, out List<ItemDrop.ItemData> __state)
    {
        __state = null;
        var player = Player.m_localPlayer;
        if (player == null || !(bool)s_isArmorStand.GetValue(__instance, null)) return true;

        var stand = s_armorStand != null ? s_armorStand.GetValue(__instance) as ArmorStand : null;
        // Set before the original runs so the loadout swap patch, called from inside SwapEquip,
        // can read it.
        RunicLoadoutSwap_ArmorOnly.StandHasCapeSlot = HasCapeSlot(stand);

        Finished = 0;
        if (!Bypass && FinishOn)
        {
            try { Finished = FinishPending(player); }
            catch (Exception ex) { PrireTo.Quiet.Once("RunicStandTiming: finish pending equips", ex); }
        }

        // Anything still queued, such as gear that could not be finished or an equip the player
        // started, blocks the swap, since the stand would read half-equipped gear.
        if (player.GetActionQueueCount() > 0)
        {
            player.Message(MessageHud.MessageType.Center, "Finish equipping first");
            return false;
        }

        // Snapshot of what was worn before the swap; anything equipped afterwards that is not in
        // it came from the stand.
        __state = new List<ItemDrop.ItemData>(player.GetInventory().GetEquippedItems());
        return true;
    }

    private static void Postfix(List<ItemDrop.ItemData> __state)
    {
        var player = Player.m_localPlayer;
        if (player == null || __state == null) return;
        s_pending.Clear();
        try
        {
            foreach (var item in player.GetInventory().GetEquippedItems())
            {
                // Items with no equip time are left on, because queueing them would cost nothing
                // and only add a step.
                if (__state.Contains(item) || item.m_shared == null || item.m_shared.m_equipDuration <= 0f) continue;
                // Taken off before queueing so the equip timer runs from the start, as a normal
                // equip would.
                player.UnequipItem(item, false);
                s_queue.Invoke(player, new object[] { item });
                s_pending.Add(item);
            }
        }
        catch (Exception ex)
        {
            // unequipped and nothing equipped in its place. plugin bug, no fault of the player - log it, but not as an error.
            QualityOfLifePlugin.Log.LogWarning("Armor stand timed equip: " + ex.Message + " - gear left as the swap put it.");
        }
    }
}
