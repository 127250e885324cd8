/*
 * Hooks the Runic Display Stands plugin through reflection, so nothing breaks when it is absent.
 * RunicLink looks up Runic's types once and answers whether a stand is one Runic manages. The
 * UseItem prefixes block item use on those stands, and the hover postfixes rewrite their text. The
 * Player.Update postfix turns the swap key into a swap through Runic's bridge. While
 * LoadoutSwap.Apply runs, the shared s_active flag makes stand slots from 4 up read as empty.
 * Afterwards, a cape can be moved into an empty slot 3.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec;

// Runic Display Stands uses its stand handlers for its own stands, whatever else is installed.
internal static class RunicLink
{
    internal const KeyCode SwapKey = KeyCode.Y;

    /// <summary>
    /// Set on the first Init call, so the lookups run once. If they failed, s_isManaged stays null
    /// and every later call returns false.
    /// </summary>
    private static bool s_init;
    private static MethodInfo s_isManaged, s_getOrCreate, s_claim, s_refresh, s_swap;
    private static FieldInfo s_user;
    private static PropertyInfo s_opened;

    // Returns whether Runic is installed enough to work with.
    internal static bool Init()
    {
        if (s_init) return s_isManaged != null;
        s_init = true;
        var pl = AccessTools.TypeByName("RunicDisplayStands.Plugin");
        var cb = AccessTools.TypeByName("RunicDisplayStands.ContainerBridge");
        // Either type missing leaves every field null, so Managed and Swap both fall back to doing
        // nothing.
        if (pl == null || cb == null) return false;
        s_isManaged   = AccessTools.Method(pl, "IsManagedStand", new[] { typeof(GameObject) });
        s_getOrCreate = AccessTools.Method(cb, "GetOrCreate", new[] { typeof(GameObject) });
        s_claim       = AccessTools.Method(cb, "TryClaimOwnership");
        s_refresh     = AccessTools.Method(cb, "RefreshInventory");
        s_swap        = AccessTools.Method(cb, "SwapEquip");
        s_user        = AccessTools.Field(cb, "_user");
        s_opened      = AccessTools.Property(cb, "Opened");
        if (s_isManaged == null)
        {
            QualityOfLifePlugin.Log.LogWarning("Runic Display Stands found, but Plugin.IsManagedStand(GameObject) is gone - the stand controls (Y swap, hover text) are off.");
            return false;
        }
        // If the function the Y swap needs is missing, warn once instead of failing every time
        if (s_getOrCreate == null || s_claim == null || s_refresh == null || s_swap == null || s_user == null || s_opened == null)
            QualityOfLifePlugin.Log.LogWarning("Runic Display Stands found, but not every part the Y swap needs - the Y swap is off.");
        // True even when a swap part is missing: Managed still works, and Swap checks those parts
        // itself and returns false.
        return true;
    }

    internal static bool Managed(GameObject go)
    {
        // Init runs lazily on the first call. Any exception from the reflected call is logged once
        // and treated as "not managed".
        try { return go != null && Init() && (bool)s_isManaged.Invoke(null, new object[] { go }); }
        catch (Exception ex) { PrireTo.Quiet.Once("RunicStandControls: RunicLink.Managed", ex); return false; }
    }

    // Swap an armor stand through Runic's own bridge.
    // Returns true if it handled it, false if the caller should do the vanilla swap instead.
    internal static bool Swap(ArmorStand stand, Player p)
    {
        if (s_getOrCreate == null || s_claim == null || s_refresh == null || s_swap == null || s_user == null || s_opened == null)
            return false;
        // Only swap while the stand isn't open.
        if (s_opened.GetValue(null, null) != null) return false;
        var bridge = s_getOrCreate.Invoke(null, new object[] { stand.gameObject });
        // The player is set as the bridge's user before ownership is claimed.
        s_user.SetValue(bridge, p);
        if (!(bool)s_claim.Invoke(bridge, null))
        {
            p.Message(MessageHud.MessageType.Center, "The stand is busy - try again");
            return false;
        }
        // The bridge is refreshed before SwapEquip is invoked. A true result tells the caller the
        // swap went through Runic.
        s_refresh.Invoke(bridge, null);
        s_swap.Invoke(bridge, null);
        return true;
    }

    /// <summary>
    /// Example: Key("Y") gives "[&lt;color=yellow&gt;&lt;b&gt;Y&lt;/b&gt;&lt;/color&gt;]".
    /// </summary>
    internal static string Key(string action)
    {
        return "[<color=yellow><b>" + action + "</b></color>]";
    }

    /// <summary>
    /// Returns true for any managed stand, even when access is denied or Swap declines, so the
    /// caller treats the press as handled. Swap's own result is ignored.
    /// </summary>
    internal static bool PadSwap(GameObject go, Player p)
    {
        // the hover object is a trigger collider on the stand itself.
        var stand = go != null ? go.GetComponentInParent<ArmorStand>() : null;
        if (stand == null || !Managed(stand.gameObject)) return false;
        if (PrivateArea.CheckAccess(stand.transform.position))
            Swap(stand, p);
        return true;
    }

    internal static string SwapKeyText()
    {
        // The keyboard text comes from PackKeys.SwapName, and the gamepad text comes from
        // AlbeVo.Pad.AltUseKeys.
        if (!ZInput.IsGamepadActive()) return PackKeys.SwapName();
        return AlbeVo.Pad.AltUseKeys();
    }
}

[HarmonyPatch(typeof(Switch), nameof(Switch.UseItem))]
internal static class Switch_UseItem_RunicStand
{
    private static bool Prefix(Switch __instance, ref bool __result)
    {
        var stand = __instance != null ? __instance.GetComponentInParent<ArmorStand>() : null;
        if (stand == null || !RunicLink.Managed(stand.gameObject)) return true; // the vanilla path
        // Returning false skips the original UseItem, and __result true reports the use as
        // handled. So using an item on a managed stand does nothing.
        __result = true;
        return false;
    }
}

[HarmonyPatch(typeof(ItemStand), nameof(ItemStand.UseItem))]
internal static class ItemStand_UseItem_RunicStand
{
    private static bool Prefix(ItemStand __instance, ref bool __result)
    {
        // Same as the Switch patch: on a Runic stand, item use is reported as handled and skipped.
        if (__instance == null || !RunicLink.Managed(__instance.gameObject)) return true;
        __result = true;
        return false;
    }
}

[HarmonyPatch(typeof(Switch), nameof(Switch.GetHoverText))]
internal static class Switch_GetHoverText_RunicStand
{
    private static void Postfix(Switch __instance, ref string __result)
    {
        try
        {
            var stand = __instance != null ? __instance.GetComponentInParent<ArmorStand>() : null;
            if (stand == null || !RunicLink.Managed(stand.gameObject) || Localization.instance == null) return;
            // If the access check fails, the original hover text stays.
            if (!PrivateArea.CheckAccess(stand.transform.position, 0f, false, false)) return;
            // Replaces the whole hover text with the stand name, an Open line and a Swap armor
            // line.
            __result = Localization.instance.Localize("$piece_armorstand\n" + RunicLink.Key("$KEY_Use") + " Open\n" + RunicLink.Key(RunicLink.SwapKeyText()) + " Swap armor");
        }
        catch (Exception ex) { PrireTo.Quiet.Once("RunicStandControls: Switch_GetHoverText_RunicStand.Postfix", ex); }
    }
}

[HarmonyPatch(typeof(ItemStand), nameof(ItemStand.GetHoverText))]
internal static class ItemStand_GetHoverText_RunicStand
{
    private static void Postfix(ItemStand __instance, ref string __result)
    {
        try
        {
            if (__instance == null || !RunicLink.Managed(__instance.gameObject) || Localization.instance == null) return;
            if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false)) return;
            // The "Take one" line is shown only while a gamepad is active.
            __result = __instance.GetHoverName() + "\n" + Localization.instance.Localize(RunicLink.Key("$KEY_Use") + " Open" + (ZInput.IsGamepadActive() ? "\n" + RunicLink.Key(AlbeVo.Pad.AltUseKeys()) + " Take one" : ""));
        }
        catch (Exception ex) { PrireTo.Quiet.Once("RunicStandControls: ItemStand_GetHoverText_RunicStand.Postfix", ex); }
    }
}

[HarmonyPatch(typeof(Player), "Update")]
internal static class Player_Update_RunicSwapKey
{
    private static void Postfix(Player __instance)
    {
        try
        {
            // Only the local player's own update reacts, and only on the frame the swap key is
            // down.
            if (__instance == null || __instance != Player.m_localPlayer || !PackKeys.SwapDown()) return;
            // Player.Update runs while any of these are up: typing Y into one would trade the stand.
            if (InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || TextInput.IsVisible()
                || Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus())
                || __instance.IsDead() || __instance.InPlaceMode()) return;
            var hover = __instance.GetHoverObject();
            var stand = hover != null ? hover.GetComponentInParent<ArmorStand>() : null;
            if (stand == null || !RunicLink.Managed(stand.gameObject)) return;
            // The access check uses different arguments here from the hover checks.
            if (!PrivateArea.CheckAccess(stand.transform.position, 0f, true, false)) return;
            RunicLink.Swap(stand, __instance);
        }
        catch (Exception ex)
        {
            // Reflection Invoke wraps thrown exceptions in TargetInvocationException, so the
            // innermost message is the one shown.
            var inner = ex;
            while (inner.InnerException != null) inner = inner.InnerException;
            // A key press has no caller to propagate the exception to.
            QualityOfLifePlugin.Log.LogWarning("Armor stand swap key: " + inner.Message);
            // Its own try, so a failure while showing the message is logged once instead of
            // escaping Player.Update.
            try { if (__instance != null) __instance.Message(MessageHud.MessageType.Center, "Armor stand: " + inner.Message); }
            catch (Exception ex2) { PrireTo.Quiet.Once("RunicStandControls: swap error message", ex2); }
        }
    }
}

// Runic's loadout swap moves armor only; the cape can also go to an empty cape slot on the stand.
[HarmonyPatch]
internal static class RunicLoadoutSwap_ArmorOnly
{
    // true while Apply runs
    internal static bool s_active;

    private static MethodBase s_target;

    /// <summary>
    /// Set by RunicStand_SwapEquip_Timed's prefix from whether the stand has a Shoulder slot,
    /// before Apply runs.
    /// </summary>
    internal static bool StandHasCapeSlot;

    /// <summary>
    /// When true, the Postfix leaves the cape where Apply put it.
    /// </summary>
    internal static bool Bypass;

    internal static bool CapeOn =>
        PrireTo.BalanceExtra.Flag("armorstand", "cape_always_swaps", true);

    /// <summary>
    /// When LoadoutSwap.Apply cannot be found, returning false makes Harmony skip this patch.
    /// </summary>
    private static bool Prepare()
    {
        var t = AccessTools.TypeByName("RunicDisplayStands.LoadoutSwap");
        s_target = t != null ? AccessTools.Method(t, "Apply") : null;
        return s_target != null;
    }

    private static MethodBase TargetMethod() => s_target;

    // __state: the stand has a cape slot and nothing in it.
    private static void Prefix(Inventory stand, ItemDrop.ItemData[] outgoing, out bool __state)
    {
        // Set before the try, so the GetItem postfix sees it for the whole of Apply. The Finalizer
        // clears it even if Apply throws.
        s_active = true;
        __state = false;
        // Grid cell (3,0) is treated as the cape slot. __state is true only if it was empty before
        // Apply and the stand has a Shoulder slot.
        try { __state = stand != null && stand.GetItemAt(3, 0) == null && StandHasCapeSlot; }
        catch (Exception ex) { PrireTo.Quiet.Once("RunicStandControls: cape slot check", ex); }
        // Entries are nulled in the array Apply receives. For a 6-entry array, entries 4 and 5
        // become null, while entries 0 to 3 still go to the stand.
        if (outgoing == null) return;
        // nothing from slot 4 up goes to the stand
        for (int i = 4; i < outgoing.Length; i++) outgoing[i] = null;
    }

    private static void Postfix(Inventory player, Inventory stand,
        ItemDrop.ItemData[] outgoing, System.Action<ItemDrop.ItemData> unequip, bool __state)
    {
        if (!__state || Bypass || !CapeOn || player == null || stand == null || outgoing == null || outgoing.Length < 4 || unequip == null) return;
        var cape = outgoing[3];
        // Rechecked after Apply: the cape must still be in the player's inventory and slot 3 must
        // still be empty.
        if (cape == null || !player.ContainsItem(cape) || stand.GetItemAt(3, 0) != null) return;

        // take the cape off the player, then put a copy in the stand's cape slot
        unequip(cape);
        // Unequipped first, then removed. If removal fails, this throws out of Apply with a
        // message for the player.
        if (!player.RemoveItem(cape))
            throw new InvalidOperationException("Your cape could not be moved to the stand.");

        // A clone is placed at (3,0), marked unequipped and added straight to the stand's item
        // list.
        var onStand = cape.Clone();
        onStand.m_gridPos = new Vector2i(3, 0);
        onStand.m_equipped = false;
        stand.GetAllItems().Add(onStand);
    }

    private static void Finalizer() => s_active = false;
}

// While Apply runs, the stand's slots from 4 up read as empty.
[HarmonyPatch]
internal static class RunicArmorStandSlots_GetItem_ArmorOnly
{
    private static MethodBase s_target;

    private static bool Prepare()
    {
        var t = AccessTools.TypeByName("RunicDisplayStands.ArmorStandSlots");
        // Only the GetItem(Inventory, int) overload is patched.
        s_target = t != null ? AccessTools.Method(t, "GetItem", new[] { typeof(Inventory), typeof(int) }) : null;
        return s_target != null;
    }

    private static MethodBase TargetMethod() => s_target;

    private static void Postfix(int slot, ref ItemDrop.ItemData __result)
    {
        // Outside Apply, every slot reads as normal. During Apply, slot 4 and higher read as null,
        // matching the outgoing entries cleared in the Prefix.
        if (RunicLoadoutSwap_ArmorOnly.s_active && slot >= 4) __result = null;
    }
}
