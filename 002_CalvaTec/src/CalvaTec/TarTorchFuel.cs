/*
 * Lets Tar stand in for Resin in fireplaces whose fuel item is Resin, each Tar adding a
 * configurable amount of fuel. TarFuel decides whether a fireplace qualifies and performs the add:
 * the item is removed locally and the amount is sent with the fireplace's RPC_AddFuelAmount.
 * Harmony patches on Fireplace route interaction and item use through it only when the player has
 * Tar but no Resin, or uses Tar directly. Other patches extend the hover text, the list of usable
 * items and the "can use" answer. Any exception in a patch is passed to PrireTo.Quiet.Once and the
 * game's own method runs.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
	// Lets Tar stand in for Resin in fireplaces that burn Resin; one Tar adds Value fuel.
	internal static class TarFuel
	{
		internal const string TarPrefab = "Tar";
		internal const string ResinPrefab = "Resin";

		internal static bool Bypass;
		/// <summary>
		/// Off while Bypass is set, before the balance settings load, or when the tar-fuel setting
		/// is off.
		/// </summary>
		internal static bool On { get { PrireTo.Balance b = PrireTo.Balance.Current; return !Bypass && b != null && b.TarTorchFuel; } }
		/// <summary>
		/// Falls back to 2 fuel per Tar before the balance settings are loaded.
		/// </summary>
		internal static float Value { get { PrireTo.Balance b = PrireTo.Balance.Current; return b == null ? 2f : b.TarFuelValue; } }
		/// <summary>
		/// Null until ObjectDB exists; callers treat a null name as "does not apply".
		/// </summary>
		internal static string TarName { get { return ObjectDB.instance == null ? null : LightkeeperWood.SharedName(TarPrefab); } }
		internal static string ResinName { get { return ObjectDB.instance == null ? null : LightkeeperWood.SharedName(ResinPrefab); } }

		internal static bool Applies(Fireplace f)
		{
			// Fireplaces with infinite fuel, no refilling or no fuel item are never given Tar.
			if (!On || f == null || f.m_infiniteFuel || !f.m_canRefill || f.m_fuelItem == null || f.m_fuelItem.m_itemData == null) return false;
			string resin = ResinName;
			return resin != null && f.m_fuelItem.m_itemData.m_shared.m_name == resin && TarName != null;
		}

		internal static float Fuel(Fireplace f)
		{
			ZNetView nv = f.GetComponent<ZNetView>();
			return nv == null || !nv.IsValid() ? 0f : nv.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
		}

		internal static bool AddTar(Fireplace f, Humanoid user, Inventory inv, ItemDrop.ItemData item)
		{
			string tar = TarName;
			// Fullness compares rounded-up fuel, so 5.2 fuel in a 6-fuel fireplace already counts
			// as full and nothing is taken.
			if (Mathf.CeilToInt(Fuel(f)) >= f.m_maxFuel) { user.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_cantaddmore", new string[] { tar })); return false; }
			ZNetView nv = f.GetComponent<ZNetView>();
			if (nv == null || !nv.IsValid()) return false;
			user.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_fireadding", new string[] { tar }));
			// A specific stack is removed when one was used directly; otherwise any Tar is removed
			// by name.
			if (item != null) inv.RemoveItem(item, 1);
			else inv.RemoveItem(tar, 1);
			// Only the amount is sent; the fireplace's handler for that RPC applies it to the
			// stored fuel.
			nv.InvokeRPC("RPC_AddFuelAmount", new object[] { Value });
			return true;
		}

		// Fireplace.Interact's own hold-repeat throttle, which the Interact prefix skips past.
		private static readonly System.Reflection.FieldInfo s_lastUse = AccessTools.Field(typeof(Fireplace), "m_lastUseTime");
		internal static bool HoldBlocked(Fireplace f, bool hold)
		{
			if (!hold) return false;
			// A hold with no repeat interval never adds Tar.
			if (f.m_holdRepeatInterval <= 0) return true;
			float last = s_lastUse != null ? (float)s_lastUse.GetValue(f) : 0f;
			// A hold adds Tar again only once the fireplace's own repeat interval has passed since
			// its last recorded use.
			return Time.time - last < f.m_holdRepeatInterval;
		}
	}

	// Interacting with no Resin but some Tar in the inventory adds a Tar instead.
	[HarmonyPatch(typeof(Fireplace), "Interact")]
	internal static class Fireplace_Interact_Tar
	{
		private static bool Prefix(Fireplace __instance, Humanoid user, bool hold, bool alt, ref bool __result)
		{
			try
			{
				if (!TarFuel.Applies(__instance) || user == null || TarFuel.HoldBlocked(__instance, hold)) return true;
				Inventory inv = user.GetInventory();
				if (inv == null) return true;
				// A plain press on a lit fireplace that can be turned off is left to the game, so
				// toggling still works.
				if (__instance.m_canTurnOff && !hold && !alt && TarFuel.Fuel(__instance) > 0) return true;
				// Resin in the inventory, or no Tar, leaves refuelling to the game's own code.
				if (inv.HaveItem(TarFuel.ResinName) || !inv.HaveItem(TarFuel.TarName)) return true;
				ZNetView nv = __instance.GetComponent<ZNetView>();
				if (nv != null && nv.IsValid() && !nv.HasOwner()) nv.ClaimOwnership();
				if (hold)
				{
					System.Reflection.FieldInfo lastUse = AccessTools.Field(typeof(Fireplace), "m_lastUseTime");
					// The use time is recorded here because the original method, which would
					// normally update it, is skipped.
					if (lastUse != null) lastUse.SetValue(__instance, Time.time);
				}
				__result = TarFuel.AddTar(__instance, user, inv, null);
				// Returning false skips the original Interact, so the Tar add is the only effect
				// of this press.
				return false;
			}
			catch (Exception e) { PrireTo.Quiet.Once("TarFuel: Fireplace.Interact", e); return true; }
		}
	}

	[HarmonyPatch(typeof(Fireplace), "UseItem")]
	internal static class Fireplace_UseItem_Tar
	{
		private static bool Prefix(Fireplace __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
		{
			try
			{
				// Only Tar used on a qualifying fireplace is taken over; every other item goes to
				// the original method.
				if (item == null || user == null || item.m_shared == null || !TarFuel.Applies(__instance) || item.m_shared.m_name != TarFuel.TarName) return true;
				Inventory inv = user.GetInventory();
				if (inv == null) return true;
				TarFuel.AddTar(__instance, user, inv, item);
				__result = true;
				return false;
			}
			catch (Exception e) { PrireTo.Quiet.Once("TarFuel: Fireplace.UseItem", e); return true; }
		}
	}

	[HarmonyPatch(typeof(Fireplace), "GetHoverText")]
	internal static class Fireplace_GetHoverText_Tar
	{
		private static void Postfix(Fireplace __instance, ref string __result)
		{
			try
			{
				if (string.IsNullOrEmpty(__result) || !TarFuel.Applies(__instance) || Localization.instance == null) return;
				// Appends a line saying what one Tar is worth in Resin, e.g. "Tar: 1 = 2 Resin"
				// with the default value.
				__result += "\n" + Localization.instance.Localize("$item_tar") + ": 1 = " + TarFuel.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " " + Localization.instance.Localize(TarFuel.ResinName);
			}
			catch (Exception e) { PrireTo.Quiet.Once("TarFuel: Fireplace.GetHoverText", e); }
		}
	}

	[HarmonyPatch(typeof(Fireplace), "TryGetItems")]
	internal static class Fireplace_TryGetItems_Tar
	{
		private static void Postfix(Fireplace __instance, Player player, ref List<string> items)
		{
			try
			{
				// Tar is added only beside Resin, and never twice.
				if (items == null || !TarFuel.Applies(__instance) || !items.Contains(TarFuel.ResinName) || items.Contains(TarFuel.TarName)) return;
				items.Add(TarFuel.TarName);
			}
			catch (Exception e) { PrireTo.Quiet.Once("TarFuel: Fireplace.TryGetItems", e); }
		}
	}

	[HarmonyPatch(typeof(Fireplace), "CanUseItems")]
	internal static class Fireplace_CanUseItems_Tar
	{
		private static void Postfix(Fireplace __instance, Player player, ref bool __result)
		{
			try
			{
				// The answer is only ever raised from false to true, and only when the player has
				// Tar and the fireplace is not full by the same rounded-up measure used in AddTar.
				if (__result || player == null || !TarFuel.Applies(__instance)) return;
				Inventory inv = player.GetInventory();
				if (inv != null && inv.HaveItem(TarFuel.TarName) && Mathf.CeilToInt(TarFuel.Fuel(__instance)) < __instance.m_maxFuel) __result = true;
			}
			catch (Exception e) { PrireTo.Quiet.Once("TarFuel: Fireplace.CanUseItems", e); }
		}
	}
}
