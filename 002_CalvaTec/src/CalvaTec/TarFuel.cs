using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using PrireTo;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    /// <summary>
    /// Tar as fuel for fires and torches that burn resin.
    /// <para>
    /// The fireplace's fuel item stays resin; one tar adds <see cref="Value"/> units of fuel
    /// through the fireplace's own fuel RPC.
    /// </para>
    /// </summary>
    internal static class TarFuel
    {
        internal const string TarPrefab = "Tar";
        internal const string ResinPrefab = "Resin";

        /// <summary>Turns tar fuel off whatever the setting says.</summary>
        internal static bool Bypass;

        internal static bool On
        {
            get
            {
                Balance b = Balance.Current;
                return !Bypass && b != null && b.TarTorchFuel;
            }
        }

        /// <summary>Fuel units one tar adds; 2 without settings.</summary>
        internal static float Value
        {
            get
            {
                Balance b = Balance.Current;
                return b == null ? 2f : b.TarFuelValue;
            }
        }

        /// <summary>Shared item names, null while there is no ObjectDB.</summary>
        internal static string TarName
        {
            get { return ObjectDB.instance != null ? LightkeeperWood.SharedName(TarPrefab) : null; }
        }

        internal static string ResinName
        {
            get { return ObjectDB.instance != null ? LightkeeperWood.SharedName(ResinPrefab) : null; }
        }

        internal static bool Applies(Fireplace f)
        {
            if (!On || f == null || f.m_infiniteFuel || !f.m_canRefill || f.m_fuelItem == null
                || f.m_fuelItem.m_itemData == null) return false;
            string resin = ResinName;
            // Tar is offered only for fires whose fuel item is resin. Fires that are infinite or
            // cannot be refilled are excluded above.
            return resin != null && f.m_fuelItem.m_itemData.m_shared.m_name == resin && TarName != null;
        }

        /// <summary>The fuel stored in the fireplace's ZDO.</summary>
        internal static float Fuel(Fireplace f)
        {
            ZNetView zn = f.GetComponent<ZNetView>();
            return zn != null && zn.IsValid() ? zn.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
        }

        /// <summary>Spends one tar (the given stack, else any tar by name) and adds its fuel
        /// through the fireplace's RPC. A full fire takes nothing.</summary>
        internal static bool AddTar(Fireplace f, Humanoid user, Inventory inv, ItemDrop.ItemData item)
        {
            string tar = TarName;
            // The stored fuel is rounded up, so a fire within one unit of full counts as full. The
            // same rule is used in the CanUseItems patch, so the fire is only offered as usable
            // when this call would accept tar.
            if (Mathf.CeilToInt(Fuel(f)) >= f.m_maxFuel)
            {
                user.Message(MessageHud.MessageType.Center,
                    Localization.instance.Localize("$msg_cantaddmore", tar));
                return false;
            }
            ZNetView nv = f.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return false;

            user.Message(MessageHud.MessageType.Center,
                Localization.instance.Localize("$msg_fireadding", tar));
            // The stack the player used is removed when it is given. Otherwise one tar is removed
            // by name from anywhere in the inventory.
            if (item != null) inv.RemoveItem(item, 1);
            else inv.RemoveItem(tar, 1, -1, true);
            // Fuel is added through the fireplace's own RPC with the tar's value, not by writing
            // the ZDO. This leaves the clamping and effects to the fireplace.
            nv.InvokeRPC("RPC_AddFuelAmount", new object[] { Value });
            return true;
        }

        internal static bool HoldBlocked(Fireplace f, bool hold)
        {
            if (!hold) return false;
            // Holding interact on a fire with no repeat interval never adds tar repeatedly.
            if (f.m_holdRepeatInterval <= 0f) return true;
            // If the private field cannot be found, the last use counts as time 0, so holding is
            // only blocked during the first interval of play.
            float last = s_lastUse != null ? (float)s_lastUse.GetValue(f) : 0f;
            return Time.time - last < f.m_holdRepeatInterval;
        }

        internal static readonly FieldInfo s_lastUse = AccessTools.Field(typeof(Fireplace), "m_lastUseTime");
    }

    /// <summary>
    /// Interacting with a resin fire while carrying tar but no resin adds a tar.
    /// </summary>
    [HarmonyPatch(typeof(Fireplace), "Interact")]
    internal static class Fireplace_Interact_Tar
    {
        private static bool Prefix(Fireplace __instance, Humanoid user, bool hold, bool alt,
            ref bool __result)
        {
            try
            {
                if (!TarFuel.Applies(__instance) || user == null || TarFuel.HoldBlocked(__instance, hold))
                    return true;
                Inventory inv = user.GetInventory();
                if (inv == null) return true;

                // A plain interact on a burning fire stays vanilla's switch-off; carrying
                // resin, or no tar, stays vanilla's add.
                if (__instance.m_canTurnOff && !hold && !alt && TarFuel.Fuel(__instance) > 0f)
                    return true;
                if (inv.HaveItem(TarFuel.ResinName) || !inv.HaveItem(TarFuel.TarName)) return true;

                ZNetView nv = __instance.GetComponent<ZNetView>();
                // Only an unowned ZDO is claimed. A fire owned by another peer receives the fuel
                // through the RPC instead.
                if (nv != null && nv.IsValid() && !nv.HasOwner()) nv.ClaimOwnership();
                // The vanilla Interact and its hold throttle are skipped, so a held use is noted here.
                if (hold && TarFuel.s_lastUse != null) TarFuel.s_lastUse.SetValue(__instance, Time.time);
                // Returning false skips the vanilla Interact, so resin is not also added or the
                // fire switched.
                __result = TarFuel.AddTar(__instance, user, inv, null);
                return false;
            }
            catch (Exception e)
            {
                // On any error the original method runs, so a failure here falls back to vanilla
                // behaviour.
                PrireTo.Quiet.Once("TarFuel: Fireplace.Interact", e);
                return true;
            }
        }
    }

    /// <summary>
    /// Using a tar from the inventory on a resin fire adds that tar.
    /// </summary>
    [HarmonyPatch(typeof(Fireplace), "UseItem")]
    internal static class Fireplace_UseItem_Tar
    {
        private static bool Prefix(Fireplace __instance, Humanoid user, ItemDrop.ItemData item,
            ref bool __result)
        {
            try
            {
                if (item == null || user == null || item.m_shared == null
                    || !TarFuel.Applies(__instance) || item.m_shared.m_name != TarFuel.TarName)
                    return true;
                Inventory inv = user.GetInventory();
                if (inv == null) return true;
                // The use is reported as handled even when the fire is full, so vanilla does not
                // also try to use the tar as a wrong item.
                TarFuel.AddTar(__instance, user, inv, item);
                __result = true;
                return false;
            }
            catch (Exception e)
            {
                PrireTo.Quiet.Once("TarFuel: Fireplace.UseItem", e);
                return true;
            }
        }
    }

    /// <summary>Adds a line naming how much resin one tar is worth.</summary>
    [HarmonyPatch(typeof(Fireplace), "GetHoverText")]
    internal static class Fireplace_GetHoverText_Tar
    {
        private static void Postfix(Fireplace __instance, ref string __result)
        {
            try
            {
                if (string.IsNullOrEmpty(__result) || !TarFuel.Applies(__instance)
                    || Localization.instance == null) return;
                __result += "\n" + Localization.instance.Localize("$item_tar") + ": 1 = "
                    + TarFuel.Value.ToString("0.##", CultureInfo.InvariantCulture)
                    + " " + Localization.instance.Localize(TarFuel.ResinName);
            }
            catch (Exception e)
            {
                PrireTo.Quiet.Once("TarFuel: Fireplace.GetHoverText", e);
            }
        }
    }

    /// <summary>Lists tar beside resin wherever resin is accepted.</summary>
    [HarmonyPatch(typeof(Fireplace), "TryGetItems")]
    internal static class Fireplace_TryGetItems_Tar
    {
        private static void Postfix(Fireplace __instance, Player player, ref List<string> items)
        {
            try
            {
                // Tar is added only beside resin and never twice, so it stays out of item lists
                // that do not already accept resin.
                if (items == null || !TarFuel.Applies(__instance) || !items.Contains(TarFuel.ResinName)
                    || items.Contains(TarFuel.TarName)) return;
                items.Add(TarFuel.TarName);
            }
            catch (Exception e)
            {
                PrireTo.Quiet.Once("TarFuel: Fireplace.TryGetItems", e);
            }
        }
    }

    /// <summary>A player carrying tar may use a resin fire that is not full.</summary>
    [HarmonyPatch(typeof(Fireplace), "CanUseItems")]
    internal static class Fireplace_CanUseItems_Tar
    {
        private static void Postfix(Fireplace __instance, Player player, ref bool __result)
        {
            try
            {
                // This only ever turns a refusal into a yes and never takes vanilla's yes away.
                if (__result || player == null || !TarFuel.Applies(__instance)) return;
                Inventory inv = player.GetInventory();
                if (inv != null && inv.HaveItem(TarFuel.TarName)
                    && Mathf.CeilToInt(TarFuel.Fuel(__instance)) < __instance.m_maxFuel) __result = true;
            }
            catch (Exception e)
            {
                PrireTo.Quiet.Once("TarFuel: Fireplace.CanUseItems", e);
            }
        }
    }
}
