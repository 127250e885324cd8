/*
 * Adds two inventory rules to another slots plugin by Harmony-patching that plugin's own members,
 * which XS finds by reflection the first time Ready is read. Each patch class's Prepare checks
 * Ready, so nothing is patched when the plugin or a required member cannot be found. The AddItem
 * and CanAddItem prefixes push the incoming item onto a shared stack, and the IsFreeQuickSlot
 * postfix reads that stack to decide whether a free quick slot may take the item. The Pickup patch
 * keeps a nesting depth, so the ammo-first merge runs only inside the local player's own pickup.
 * The OnDeathPostfix patch fills Returning, which lets RefuseQuick leave kept-on-death items in
 * place, and the finalizers pop or clear this shared state even when the patched call throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace IxveZo
{
	/// <summary>
	/// Rules for the Extra Slots mod's slots, applied by patching its own methods rather than adding new ones.
	/// Everything is a no-op when ExtraSlots is not installed, when its members no longer match, or when
	/// the shared [extra_slots] settings flags are off:
	///   ammo_pickup_first (default on) - picking up arrows or bolts while your ammo slots hold some tops
	///   up the stacks you already have before any bag stack is touched. Only pickups by the local player
	///   are affected.
	///   quick_slots_drinks_only (default on) - the quick slots hold only drinks; a kept-on-death item that
	///   is not a drink and was already put back into one is left there.
	/// </summary>
	internal static class XS
	{
		/// <summary>
		/// Key into the BepInEx plugin table; if no entry with a live instance is found, Resolve
		/// marks the rules absent.
		/// </summary>
		internal const string Guid = "shudnal.ExtraSlots";
		internal const string Sec = "extra_slots";

		// Reads a flag from the [extra_slots] settings section. Fail-open if the settings are not there.
		internal static bool FileFlag(string key)
		{
			try {
				// A missing balance file counts as on. Otherwise the flag is read with a default
				// of true, and any exception also returns true, so a rule stays enabled unless it
				// is explicitly turned off.
				return PrireTo.Balance.Current == null || PrireTo.BalanceExtra.Flag(Sec, key, true);
			} catch (Exception) {
				return true;
			}
		}
		/// <summary>
		/// Override switches: -1 defers to the settings file, 1 forces the rule on, and any other
		/// non-negative value forces it off. For example, ForceAmmo = 0 makes AmmoOn false whatever
		/// the file says.
		/// </summary>
		internal static int ForceAmmo = -1;
		internal static int ForceQuick = -1;
		/// <summary>
		/// There is no caching here, so each read calls FileFlag again.
		/// </summary>
		internal static bool AmmoOn => ForceAmmo < 0 ? FileFlag("ammo_pickup_first") : ForceAmmo == 1;
		internal static bool QuickOn => ForceQuick < 0 ? FileFlag("quick_slots_drinks_only") : ForceQuick == 1;

		// reflection ------------------------------------------------------------------------------
		private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
		internal static Type TSlots, TSlot;
		/// <summary>
		/// Every getter is passed through Exact, which turns a member whose return type differs
		/// into null. A changed signature therefore disables the rule instead of being invoked
		/// wrongly.
		/// </summary>
		internal static MethodInfo mItemFits, mIsFreeQuickSlot, mIsQuickSlot, mIsAmmoSlot, mIsActive, mGridPos, mItem, mId,
			mPlayerInventory, mInvHeightPlayer, mGetAmmoSlots, mGetQuickSlots, mInsertExisting, mMoveToSlot,
			mTryFindFreeSlot, mIsPlacementValid, mOnDeathPostfix, mValidateItems, mValidateSlots, mValidate, mChanged;
		internal static FieldInfo fPreventAddItem, fItemToFindSlot, fPreventAutoPickupCfg, fKeptList, fKeptItem;
		/// <summary>
		/// Caches the IsQuickSlot result per slot object, so repeated ItemFits calls avoid a
		/// reflective invoke.
		/// </summary>
		private static readonly Dictionary<object, bool> s_isQuick = new Dictionary<object, bool>();

		private static int s_state;   // 0 = not tried, 1 = ready, 2 = absent / unusable
		/// <summary>
		/// Raised by Humanoid_Pickup_XS only for the local player. The AddItem prefix applies
		/// ammo-first only while it is above zero.
		/// </summary>
		internal static int PickupDepth;
		/// <summary>
		/// Holds the reason the rules are inactive, as written to the log.
		/// </summary>
		internal static string Missing = "";

		/// <summary>
		/// Resolution is lazy. Because Resolve sets the state to 2 before doing any work, a failed
		/// attempt is never retried.
		/// </summary>
		internal static bool Ready { get { if (s_state == 0) Resolve(); return s_state == 1; } }

		private static void Resolve()
		{
			// Set before any lookup, so every early return and every exception leaves the state at
			// "unusable". Only the last line of the try block sets it to ready.
			s_state = 2;
			try {
				Assembly asm = null;
				// The plugin's assembly is taken from its running instance. The type lookups below
				// all go through that assembly.
				if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(Guid, out BepInEx.PluginInfo pi) && pi != null && pi.Instance != null)
					asm = pi.Instance.GetType().Assembly;
				if (asm == null) { Missing = "ExtraSlots (" + Guid + ") is not loaded"; Log(false, "Extra slots rules: " + Missing + " - both rules are inactive."); return; }

				TSlots = asm.GetType("ExtraSlots.Slots");
				TSlot = TSlots != null ? TSlots.GetNestedType("Slot", All) : null;
				Type tPlayerOps = asm.GetType("ExtraSlots.PlayerInventoryOperations");
				Type tInventoryInteraction = asm.GetType("ExtraSlots.InventoryInteraction");
				Type tAutoPickup = tInventoryInteraction != null ? tInventoryInteraction.GetNestedType("Player_AutoPickup_PreventAutoPickupInExtraSlots", All) : null;
				Type tFindSlot = tInventoryInteraction != null ? tInventoryInteraction.GetNestedType("Inventory_AddItem_ByName_FindAppropriateSlot", All) : null;
				Type tTomb = asm.GetType("ExtraSlots.TombStoneInteraction");
				Type tValidation = asm.GetType("ExtraSlots.ItemsSlotsValidation");
				Type tItem = typeof(ItemDrop.ItemData);

				// Members found here are not all required. Only those checked in the list below
				// block the rules; the others may stay null, and the code that uses them checks
				// for that.
				if (TSlot != null) {
					mItemFits = Exact(AccessTools.Method(TSlot, "ItemFits", new[] { tItem }), typeof(bool));
					mIsFreeQuickSlot = Exact(AccessTools.Method(TSlot, "IsFreeQuickSlot", Type.EmptyTypes), typeof(bool));
					mIsQuickSlot = Exact(AccessTools.PropertyGetter(TSlot, "IsQuickSlot"), typeof(bool));
					mIsAmmoSlot = Exact(AccessTools.PropertyGetter(TSlot, "IsAmmoSlot"), typeof(bool));
					mIsActive = Exact(AccessTools.PropertyGetter(TSlot, "IsActive"), typeof(bool));
					mGridPos = Exact(AccessTools.PropertyGetter(TSlot, "GridPosition"), typeof(Vector2i));
					mItem = Exact(AccessTools.PropertyGetter(TSlot, "Item"), tItem);
					mId = Exact(AccessTools.PropertyGetter(TSlot, "ID"), typeof(string));
				}
				if (TSlots != null) {
					mPlayerInventory = Exact(AccessTools.PropertyGetter(TSlots, "PlayerInventory"), typeof(Inventory));
					mInvHeightPlayer = Exact(AccessTools.PropertyGetter(TSlots, "InventoryHeightPlayer"), typeof(int));
					mGetAmmoSlots = AccessTools.Method(TSlots, "GetAmmoSlots", Type.EmptyTypes);
					mGetQuickSlots = AccessTools.Method(TSlots, "GetQuickSlots", Type.EmptyTypes);
					// The slot argument of TryFindFreeSlotForItem is passed by reference, so the
					// lookup uses the by-ref Slot type.
					if (TSlot != null) mTryFindFreeSlot = Exact(AccessTools.Method(TSlots, "TryFindFreeSlotForItem", new[] { tItem, TSlot.MakeByRefType() }), typeof(bool));
				}
				if (tPlayerOps != null) {
					mInsertExisting = Exact(AccessTools.Method(tPlayerOps, "InsertExisting", new[] { tItem, typeof(Vector2i) }), typeof(bool));
					if (TSlot != null) mMoveToSlot = Exact(AccessTools.Method(tPlayerOps, "MoveToSlot", new[] { tItem, TSlot }), typeof(bool));
					mIsPlacementValid = Exact(AccessTools.Method(tPlayerOps, "IsPlacementValid", new[] { tItem }), typeof(bool));
				}
				if (tTomb != null) {
					mOnDeathPostfix = AccessTools.Method(tTomb, "OnDeathPostfix", new[] { typeof(Player), typeof(string) });
					fKeptList = AccessTools.Field(tTomb, "itemsToKeep");
					Type tKept = tTomb.GetNestedType("KeptItem", All);
					fKeptItem = tKept != null ? AccessTools.Field(tKept, "item") : null;
					if (fKeptList == null || fKeptItem == null) mOnDeathPostfix = null;   // can't enumerate the kept items - don't run against a guess
				}
				if (tValidation != null) {
					mValidateItems = AccessTools.Method(tValidation, "ValidateItems", Type.EmptyTypes);
					mValidateSlots = AccessTools.Method(tValidation, "ValidateSlots", Type.EmptyTypes);
					mValidate = AccessTools.Method(tValidation, "Validate", Type.EmptyTypes);
				}
				if (tAutoPickup != null) fPreventAddItem = AccessTools.Field(tAutoPickup, "preventAddItem");
				Type tEs = asm.GetType("ExtraSlots.ExtraSlots");
				if (tEs != null) fPreventAutoPickupCfg = AccessTools.Field(tEs, "preventAutoPickup");
				if (tFindSlot != null) fItemToFindSlot = AccessTools.Field(tFindSlot, "itemToFindSlot");
				// This game method is invoked after arrows are merged into existing stacks, so the
				// inventory reports the change.
				mChanged = AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) });

				// Required members. If any is missing, both rules stay off, even though some of
				// them (for example InsertExisting) serve only the ammo rule.
				List<string> miss = new List<string>();
				if (mItemFits == null) miss.Add("Slot.ItemFits(ItemData)");
				if (mIsFreeQuickSlot == null) miss.Add("Slot.IsFreeQuickSlot()");
				if (mIsQuickSlot == null) miss.Add("Slot.IsQuickSlot");
				if (mIsActive == null) miss.Add("Slot.IsActive");
				if (mGridPos == null) miss.Add("Slot.GridPosition");
				if (mItem == null) miss.Add("Slot.Item");
				if (mPlayerInventory == null) miss.Add("Slots.PlayerInventory");
				// The result must be a Slot array, because Slots() casts what the getter returns
				// to Array.
				if (mGetAmmoSlots == null || mGetAmmoSlots.ReturnType != TSlot.MakeArrayType()) miss.Add("Slots.GetAmmoSlots()");
				if (mInsertExisting == null) miss.Add("PlayerInventoryOperations.InsertExisting(ItemData, Vector2i)");
				if (mChanged == null) miss.Add("Inventory.Changed(bool, bool)");
				if (miss.Count > 0) { Missing = "ExtraSlots changed - not found: " + string.Join(", ", miss.ToArray()); Log(false, "Extra slots rules: " + Missing + " - both rules are inactive."); return; }

				s_state = 1;
				// Reading AmmoOn and QuickOn here shows their current values. The appended notes
				// name optional members that were not found, each of which disables only part of a
				// rule.
				Log(true, "Extra slots rules (3.5.0): ExtraSlots " + pi.Metadata.Version + " matched; [" + Sec + "] ammo_pickup_first = " + AmmoOn + ", quick_slots_drinks_only = " + QuickOn
					+ (mOnDeathPostfix == null ? " (OnDeathPostfix not found - kept-on-death non-drinks may be re-sorted)" : "")
					+ (fPreventAddItem == null ? " (preventAddItem flag not found)" : "")
					+ (fItemToFindSlot == null ? " (itemToFindSlot not found)" : "") + ".");
			} catch (Exception e) { s_state = 2; Missing = "reflection failed: " + e.Message; Log(false, "Extra slots rules: " + Missing); }
		}

		/// <summary>
		/// Returns the method only when it exists and its return type matches exactly; otherwise it
		/// returns null.
		/// </summary>
		private static MethodInfo Exact(MethodInfo m, Type ret) { return (m != null && m.ReturnType == ret) ? m : null; }

		private static void Log(bool info, string s)
		{
			// Falls back to Unity's log when the plugin logger has not been set yet.
			if (CalvaTec.QualityOfLifePlugin.Log == null) { Debug.Log("[ZalneNex] " + s); return; }
			if (info) CalvaTec.QualityOfLifePlugin.Log.LogInfo(s); else CalvaTec.QualityOfLifePlugin.Log.LogWarning(s);
		}

		// ------------------------------------------------------------------------------------
		// The rules
		// ------------------------------------------------------------------------------------

		internal static bool IsDrink(ItemDrop.ItemData it)
		{
			// A drink is a consumable with the drink flag and a status effect that gives no food,
			// stamina or eitr. An item with the drink flag but m_food of 10 is therefore not a
			// drink here.
			if (it == null || it.m_shared == null) return false;
			ItemDrop.ItemData.SharedData s = it.m_shared;
			return s.m_itemType == ItemDrop.ItemData.ItemType.Consumable && s.m_isDrink
				&& s.m_consumeStatusEffect != null && s.m_food <= 0f && s.m_foodStamina <= 0f && s.m_foodEitr <= 0f;
		}
		internal static bool IsQuick(object slot)
		{
			if (slot == null) return false;
			if (s_isQuick.TryGetValue(slot, out bool v)) return v;
			v = (bool)mIsQuickSlot.Invoke(slot, null);
			// When the cache holds more than 128 entries it is emptied completely before the new
			// entry is added, so it never grows past 129.
			if (s_isQuick.Count > 128) s_isQuick.Clear();   // cheap backstop
			s_isQuick[slot] = v;
			return v;
		}
		/// <summary>
		/// IsAmmo tolerates an unresolved getter and returns false. The helpers below call required
		/// members directly and are reached only after Ready.
		/// </summary>
		internal static bool IsAmmo(object slot) { return slot != null && mIsAmmoSlot != null && (bool)mIsAmmoSlot.Invoke(slot, null); }
		internal static bool Active(object slot) { return slot != null && (bool)mIsActive.Invoke(slot, null); }
		internal static Vector2i GridPos(object slot) { return (Vector2i)mGridPos.Invoke(slot, null); }
		internal static ItemDrop.ItemData SlotItem(object slot) { return mItem.Invoke(slot, null) as ItemDrop.ItemData; }
		internal static bool Fits(object slot, ItemDrop.ItemData it) { return (bool)mItemFits.Invoke(slot, new object[] { it }); }
		internal static Inventory PlayerInv() { return mPlayerInventory.Invoke(null, null) as Inventory; }

		internal static bool PreventAddItem()
		{
			// Returns false when the field is missing or cannot be read, so ammo-first is not held
			// back by a lookup failure.
			try { return fPreventAddItem != null && (bool)fPreventAddItem.GetValue(null); } catch (Exception) { return false; }
		}
		internal static bool PreventAutoPickupConfig()
		{
			// Returns false unless the config field resolves to a ConfigEntry<bool> whose value is
			// true.
			try { ConfigEntry<bool> e = fPreventAutoPickupCfg != null ? fPreventAutoPickupCfg.GetValue(null) as ConfigEntry<bool> : null; return e != null && e.Value; } catch (Exception) { return false; }
		}
		// the slots a getter returns, optionally only the active ones
		internal static List<object> Slots(MethodInfo getter, bool activeOnly)
		{
			// Returns an empty list when the getter is missing or does not return an array. Null
			// entries are skipped, and inactive slots are skipped when activeOnly is set.
			List<object> list = new List<object>();
			if (getter == null) return list;
			Array arr = getter.Invoke(null, null) as Array;
			if (arr == null) return list;
			foreach (object s in arr) if (s != null && (!activeOnly || Active(s))) list.Add(s);
			return list;
		}
		// slot still holds it: its grid position AND inventory identity
		internal static bool IsResident(object slot, ItemDrop.ItemData it)
		{
			// Both checks must pass: the item's recorded grid position equals the slot's position,
			// and the player inventory still contains that exact item. The item must not be null.
			if (it.m_gridPos != GridPos(slot)) return false;
			Inventory inv = PlayerInv();
			return inv != null && inv.ContainsItem(it);
		}
		// The kept-on-death items, captured when ExtraSlots' OnDeathPostfix starts and cleared when it ends.
		internal static readonly HashSet<ItemDrop.ItemData> Returning = new HashSet<ItemDrop.ItemData>();
		internal static void CaptureReturning()
		{
			// Cleared first, so items from an earlier capture never carry over.
			Returning.Clear();
			IEnumerable kept = fKeptList != null ? fKeptList.GetValue(null) as IEnumerable : null;
			if (kept == null) return;
			// Each kept entry is unwrapped through its item field. Null entries and null items are
			// skipped.
			foreach (object k in kept) { ItemDrop.ItemData it = k != null ? fKeptItem.GetValue(k) as ItemDrop.ItemData : null; if (it != null) Returning.Add(it); }
		}
		// Per-call stack of incoming items; when it is empty, ExtraSlots' own itemToFindSlot is used
		private static readonly List<ItemDrop.ItemData> s_incoming = new List<ItemDrop.ItemData>();
		/// <summary>
		/// Push and Pop are paired through each patch's Prefix and Finalizer. Pop on an empty stack
		/// does nothing.
		/// </summary>
		internal static void Push(ItemDrop.ItemData it) { s_incoming.Add(it); }
		internal static void Pop() { if (s_incoming.Count > 0) s_incoming.RemoveAt(s_incoming.Count - 1); }
		internal static ItemDrop.ItemData Incoming()
		{
			// The most recently pushed item wins, so a CanAddItem check nested inside AddItem sees
			// the item it is checking.
			if (s_incoming.Count > 0) return s_incoming[s_incoming.Count - 1];
			// Falls back to the plugin's own static field, and to null if that cannot be read.
			try { return fItemToFindSlot != null ? fItemToFindSlot.GetValue(null) as ItemDrop.ItemData : null; } catch (Exception) { return null; }
		}
		internal static bool IsLocalInventory(Inventory inv)
		{
			Player lp = Player.m_localPlayer;
			// Only the local player's inventory counts. Other inventories, and calls made before a
			// local player exists, return false.
			return inv != null && lp != null && inv == lp.GetInventory();
		}

		// True when a non-drink must be kept out of a quick slot
		internal static bool RefuseQuick(object slot, ItemDrop.ItemData it)
		{
			if (it == null || it.m_shared == null || !QuickOn) return false;
			// Drinks are always allowed, and slots that are not quick slots are left alone. The
			// checks below apply only to a non-drink in a quick slot.
			if (IsDrink(it) || !IsQuick(slot)) return false;
			// a kept-on-death non-drink already sitting in this quick slot stays there
			if (Returning.Count > 0 && Returning.Contains(it) && it.m_gridPos == GridPos(slot)) return false;
			return !IsResident(slot, it);   // never stop the base re-placing an item that is already there
		}

		// Arrows/bolts merge into the ammo stacks first, overflow to a free ammo slot. Returns true when
		// the whole pickup was handled (stack fully merged or placed).
		internal static bool AmmoFirst(Inventory inv, ItemDrop.ItemData item)
		{
			if (PreventAddItem()) return false;   // ExtraSlots is blocking additions right now
			List<object> ammoSlots = Slots(mGetAmmoSlots, true);
			if (ammoSlots.Count == 0) return false;

			// When the pickup is flagged as cheated and cheat checks are not bypassed, each stack
			// it merges into takes the flag too. The value of mark is passed to Changed as its
			// second argument.
			bool restoreCheat = item.m_cheated && !PlayerProfile.s_bypassCheatChecks;
			bool mark = item.m_cheated && !Achievements.IsCheatedAtAll();
			List<ItemDrop.ItemData> matched = new List<ItemDrop.ItemData>();
			int capacity = 0;
			object freeSlot = null;
			// A single pass over the active ammo slots. The first empty slot that accepts the item
			// becomes freeSlot, and occupied slots count only when the name, quality and world
			// level match and there is room. Stacks of 90 and 100 with a maximum of 100 give a
			// capacity of 10 from the first stack only.
			foreach (object s in ammoSlots) {
				Vector2i gp = GridPos(s);
				ItemDrop.ItemData occ = inv.GetItemAt(gp.x, gp.y);
				if (occ == null) { if (freeSlot == null && Fits(s, item)) freeSlot = s; continue; }
				if (occ == item || occ.m_shared == null) continue;
				if (occ.m_shared.m_name != item.m_shared.m_name || occ.m_quality != item.m_quality || occ.m_worldLevel != item.m_worldLevel) continue;
				int room = occ.m_shared.m_maxStackSize - occ.m_stack;
				if (room > 0) { matched.Add(occ); capacity += room; }
			}
			if (capacity <= 0 && freeSlot == null) return false;   // ammo row full of other stacks: base behaviour (AddItem) takes it from here
			// If existing stacks cannot take the whole pickup, there is no free ammo slot, and the
			// inventory reports no room, nothing is merged and the base AddItem handles the item
			// untouched.
			if (capacity < item.m_stack && freeSlot == null && !inv.CanAddItem(item, item.m_stack)) return false;

			// Stacks are filled in scan order. With a capacity of 10 and 30 arrows, 10 are merged
			// and 20 remain on the item.
			foreach (ItemDrop.ItemData m in matched) {
				if (item.m_stack <= 0) break;
				int merge = Math.Min(m.m_shared.m_maxStackSize - m.m_stack, item.m_stack);
				if (merge > 0) { m.m_stack += merge; item.m_stack -= merge; if (restoreCheat) m.m_cheated = true; }
			}
			// Everything was merged: the inventory change is raised and the pickup is reported as
			// handled.
			if (item.m_stack <= 0) { mChanged.Invoke(inv, new object[] { true, mark }); return true; }
			if (freeSlot != null && (bool)mInsertExisting.Invoke(null, new object[] { item, GridPos(freeSlot) })) return true;   // on failure fall back with the remainder
			// The item's stack has already been reduced by the merge, so the base AddItem places
			// only the remainder, for example the 20 arrows left over.
			return false;
		}
	}

	// ------------------------------------------------------------------------------------
	// Quick slots - only a drink may rest in one.
	// ------------------------------------------------------------------------------------

	[HarmonyPatch]
	internal static class Slot_ItemFits_XS
	{
		/// <summary>
		/// When Ready is false, Harmony skips this patch, and every patch below uses the same gate.
		/// </summary>
		static bool Prepare() { return XS.Ready; }
		static MethodBase TargetMethod() { return XS.mItemFits; }
		static void Postfix(object __instance, ItemDrop.ItemData item, ref bool __result)
		{
			// The patch only narrows: a false result is never turned into true.
			if (!__result) return;
			// On an exception the original result stands and the error goes to PrireTo.Quiet.Once.
			try { if (XS.RefuseQuick(__instance, item)) __result = false; } catch (Exception e) { PrireTo.Quiet.Once("Extra slots rules: quick slot ItemFits", e); }
		}
	}
	[HarmonyPatch]
	internal static class Slot_IsFreeQuickSlot_XS
	{
		static bool Prepare() { return XS.Ready; }
		static MethodBase TargetMethod() { return XS.mIsFreeQuickSlot; }
		// A free quick slot only counts as free for an incoming drink.
		static void Postfix(ref bool __result)
		{
			if (!__result) return;
			// When no incoming item is known, IsDrink returns false, so with the rule on the slot
			// is reported as not free.
			try { if (XS.QuickOn && !XS.IsDrink(XS.Incoming())) __result = false; } catch (Exception e) { PrireTo.Quiet.Once("Extra slots rules: IsFreeQuickSlot", e); }
		}
	}

	// ------------------------------------------------------------------------------------
	// Ammo first - items added to the local player's inventory during the local player's own pickup go
	// through the ammo row before a bag slot.
	// ------------------------------------------------------------------------------------

	[HarmonyPatch]
	internal static class Inventory_AddItem_XS
	{
		private static MethodBase s_target;
		/// <summary>
		/// Binds to the single-argument AddItem(ItemData) overload. The patch is not applied if
		/// that overload is missing.
		/// </summary>
		static bool Prepare() { s_target = AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) }); return s_target != null && XS.Ready; }
		static MethodBase TargetMethod() { return s_target; }
		/// <summary>
		/// __state records whether an item was pushed, so the Finalizer pops only in that case.
		/// </summary>
		static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result, out bool __state)
		{
			__state = false;
			// Adds to other inventories are left alone and push nothing.
			if (item == null || item.m_shared == null || !XS.IsLocalInventory(__instance)) return true;
			XS.Push(item); __state = true;
			// Every local add is pushed, so IsFreeQuickSlot can judge it. Ammo-first runs only
			// inside a local pickup, for the Ammo item type, with a positive stack.
			if (XS.PickupDepth <= 0 || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo || item.m_stack <= 0) return true;
			try {
				// Returning false skips the original AddItem, and __result reports the add as
				// successful.
				if (XS.AmmoOn && XS.AmmoFirst(__instance, item)) { __result = true; return false; }
			} catch (Exception e) {
				PrireTo.Quiet.Once("Extra slots rules: ammo pickup", e);
				// If the stack was used up, or the item is already in the inventory, success is
				// reported and the original is skipped so the item is not added a second time.
				if (item.m_stack <= 0 || __instance.GetAllItems().Contains(item)) { __result = true; return false; }   // fully merged before the failure
			}
			return true;
		}
		/// <summary>
		/// Finalizers run even when the original throws, which keeps the incoming stack balanced.
		/// </summary>
		static void Finalizer(bool __state) { if (__state) XS.Pop(); }
	}

	[HarmonyPatch]
	internal static class Inventory_CanAddItem_XS
	{
		private static MethodBase s_target;
		static bool Prepare() { s_target = AccessTools.Method(typeof(Inventory), "CanAddItem", new[] { typeof(ItemDrop.ItemData), typeof(int) }); return s_target != null && XS.Ready; }
		static MethodBase TargetMethod() { return s_target; }
		// Records the incoming item while the local inventory is checked for room.
		static void Prefix(Inventory __instance, ItemDrop.ItemData item, out bool __state) { __state = item != null && XS.IsLocalInventory(__instance); if (__state) XS.Push(item); }
		static void Finalizer(bool __state) { if (__state) XS.Pop(); }
	}

	// Counts how deep the local player's pickups are nested.
	[HarmonyPatch]
	internal static class Humanoid_Pickup_XS
	{
		private static MethodBase s_target;
		static bool Prepare() { s_target = AccessTools.Method(typeof(Humanoid), "Pickup", new[] { typeof(GameObject), typeof(bool), typeof(bool) }); return s_target != null && XS.Ready; }
		static MethodBase TargetMethod() { return s_target; }
		/// <summary>
		/// Only the local player counts, and each nested pickup raises the depth by one.
		/// </summary>
		static void Prefix(Humanoid __instance, out bool __state) { __state = __instance != null && __instance == Player.m_localPlayer; if (__state) XS.PickupDepth++; }
		/// <summary>
		/// The depth is never lowered below zero.
		/// </summary>
		static void Finalizer(bool __state) { if (__state && XS.PickupDepth > 0) XS.PickupDepth--; }
	}

	[HarmonyPatch]
	internal static class ExtraSlots_OnDeathPostfix_XS
	{
		/// <summary>
		/// mOnDeathPostfix is nulled during resolution when the kept list cannot be read, so in
		/// that case this patch is not applied.
		/// </summary>
		static bool Prepare() { return XS.Ready && XS.mOnDeathPostfix != null; }
		static MethodBase TargetMethod() { return XS.mOnDeathPostfix; }
		/// <summary>
		/// If the capture fails, the set is emptied, so RefuseQuick never acts on a partial list.
		/// </summary>
		static void Prefix() { try { XS.CaptureReturning(); } catch (Exception e) { XS.Returning.Clear(); PrireTo.Quiet.Once("Extra slots rules: kept-on-death items", e); } }
		/// <summary>
		/// Cleared when the method ends, even after an exception, so the exemption for kept items
		/// lasts only for that call.
		/// </summary>
		static void Finalizer() { XS.Returning.Clear(); }
	}
}
