using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // Right-click split: with nothing in hand, Ctrl+right click (or the right trigger on an
    // exclusive gamepad) picks up half a stack; while carrying, each right click puts one down.
    [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
    internal static class InventoryGui_RightClick_Split
    {
        /// <summary>
        /// Also false when SetupDragItem could not be found, so every path that invokes it is only
        /// reached while it exists.
        /// </summary>
        internal static bool On => PrireTo.Balance.Current.RightClickSplit && s_setupDrag != null;

        private static readonly MethodInfo s_setupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem", new[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) });
        private static readonly MethodInfo s_updateCrafting = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel", new[] { typeof(bool) });

        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos,
            GameObject ___m_dragGo, ItemDrop.ItemData ___m_dragItem, Inventory ___m_dragInventory, ref int ___m_dragAmount, EffectList ___m_moveItemEffects)
        {
            // stock whenever there's any reason not to intercept (off, no grid, no player,
            // teleporting, touch input)
            if (!On || grid == null || Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting() || ZInput.IsTouchActive())
                return true;

            bool carrying = ___m_dragGo != null && ___m_dragItem != null;
            // exclusive gamepad needs the right trigger held for both picking up and putting down
            if (ZInput.IsExclusiveGamepadActive())
            {
                // On an exclusive gamepad the trigger is the only gate; carrying or not does not
                // matter.
                if (!ZInput.GetButton("JoyRTrigger")) return true;
            }
            else
            {
                // with nothing in hand, only a Ctrl+right click picks up half a stack
                if (!carrying && !ZInput.GetKey(KeyCode.LeftControl) && !ZInput.GetKey(KeyCode.RightControl))
                    return true;
            }

            Inventory inv = grid.GetInventory();
            if (carrying)
            {
                PutOne(__instance, grid, inv, pos, ___m_dragItem, ___m_dragInventory, ref ___m_dragAmount, ___m_moveItemEffects);
                return false;
            }

            // Pick up ceil(n/2), leave floor(n/2).
            if (item == null) return false;
            // Example: a stack of 5 takes 3 and leaves 2; a stack of 1 takes 1, and the Max keeps
            // the amount at least 1 for a stack of 0.
            int take = Mathf.Max(1, (item.m_stack + 1) / 2);
            s_setupDrag.Invoke(__instance, new object[] { item, inv, take });
            return false;
        }

        /// <summary>Put one of what's in hand into <paramref name="pos"/> through
        /// <see cref="InventoryGrid.DropItem"/>, unequipping and re-equipping a worn item around
        /// the drop.</summary>
        private static void PutOne(InventoryGui gui, InventoryGrid grid, Inventory inv, Vector2i pos,
            ItemDrop.ItemData drag, Inventory dragInv, ref int dragAmount, EffectList moveEffects)
        {
            // the carried item is gone from its inventory: end the drag
            if (dragInv == null || !dragInv.ContainsItem(drag))
            {
                // A null item ends the drag, the same call the stock code uses to clear it.
                s_setupDrag.Invoke(gui, new object[] { null, null, 1 });
                return;
            }
            // Quest items may only move within the inventory they came from.
            if (drag.m_shared.m_questItem && dragInv != inv) return;

            ItemDrop.ItemData target = inv.GetItemAt(pos.x, pos.y);
            if (target == drag) return;
            // Refuses to place into a slot holding a different item or a full stack, so one click
            // never swaps stacks.
            if (target != null && (!target.IsSameType(drag) || target.m_stack >= target.m_shared.m_maxStackSize))
                return;

            int before = drag.m_stack;
            // stacking into an equipped slot would de-stack what's worn (unequip/restack/reequip)
            Player local = Player.m_localPlayer;
            bool equipped = local != null && local.IsItemEquiped(drag);
            // The item is unequipped before the drop and re-equipped after, keeping the worn
            // item's equipment state across the partial move.
            if (equipped) { local.RemoveEquipAction(drag); local.UnequipItem(drag, false); }
            bool dropped = grid.DropItem(dragInv, drag, 1, pos);
            if (equipped)
            {
                ItemDrop.ItemData merged = inv.GetItemAt(pos.x, pos.y);
                if (merged != null && local.GetInventory().ContainsItem(merged)) local.EquipItem(merged, false);
                // Whatever is left in the hand is re-equipped when it stays in the player's
                // inventory.
                if (local.GetInventory().ContainsItem(drag)) local.EquipItem(drag, false);
            }
            if (!dropped) return;

            // only react when something actually left the carried stack
            bool peeled = !dragInv.ContainsItem(drag) || drag.m_stack < before;
            if (!peeled) return;

            if (moveEffects != null) moveEffects.Create(gui.transform.position, Quaternion.identity);
            if (s_updateCrafting != null)
            {
                try { s_updateCrafting.Invoke(gui, new object[] { false }); }
                catch (Exception ex) { QualityOfLifePlugin.Log.LogWarning("Right-click split: crafting refresh failed: " + ex.Message); }
            }

            // One item has left the hand, so the amount still carried goes down by one.
            dragAmount--;
            // nothing left to carry closes the drag
            if (!dragInv.ContainsItem(drag) || dragAmount <= 0)
            {
                s_setupDrag.Invoke(gui, new object[] { null, null, 1 });
                return;
            }
            // cap the carried amount to what the stack can still supply
            if (dragAmount > drag.m_stack) dragAmount = drag.m_stack;
        }
    }

    // UpdateItemDrag checks the right mouse button to cancel a drag; while right-click split is
    // on, the right button must not cancel the carried item.
    [HarmonyPatch(typeof(InventoryGui), "UpdateItemDrag")]
    internal static class InventoryGui_UpdateItemDrag_KeepRight
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            MethodInfo getMouseButton = AccessTools.Method(typeof(ZInput), "GetMouseButton", new[] { typeof(int) });
            // route the stock GetMouseButton(1) call through MouseCancels
            MethodInfo mouseCancels = AccessTools.Method(typeof(InventoryGui_UpdateItemDrag_KeepRight), nameof(MouseCancels));
            int replaced = 0;
            CodeInstruction last = null;
            foreach (CodeInstruction instruction in code)
            {
                // Only GetMouseButton(1) is matched, found by the constant pushed just before the
                // call; other buttons keep the stock call.
                if (getMouseButton != null && instruction.Calls(getMouseButton)
                    && last != null && last.opcode == OpCodes.Ldc_I4_1)
                {
                    // The replacement has the same signature and takes the same argument already
                    // on the stack, so nothing else in the method changes.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = mouseCancels;
                    replaced++;
                }
                last = instruction;
                yield return instruction;
            }
            // Anything but exactly one replacement means the stock method's shape differs from
            // what this expects; it is only logged, never fatal.
            if (replaced != 1)
                QualityOfLifePlugin.Log.LogWarning("Right-click split: expected one mouse check in InventoryGui.UpdateItemDrag, found " + replaced + ".");
        }

        private static bool MouseCancels(int button) =>
            // the right button never cancels while right-click split is on; other buttons as stock
            !(button == 1 && InventoryGui_RightClick_Split.On) && ZInput.GetMouseButton(button);
    }
}
