/*
 * Three Harmony patches on Humanoid pass visual setup, equipping and unequipping to WeaponSets.
 * Each looks up its target by name in Prepare and is applied only when that method exists and
 * WeaponSets.Ready is true. The visual patch sets hidden back slots before SetupVisEquipment and
 * clears them in its Finalizer, so they last for a single build. The equip patch counts nesting in
 * WeaponSets.InEquip and reports successful local-player equips. The unequip patch checks before
 * the call whether the item is equipped, then reports the release afterwards.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    [HarmonyPatch]
    static class Humanoid_SetupVisEquipment_WeaponSets
    {
        static System.Reflection.MethodBase s_target;

        static bool Prepare()
        {
            s_target = AccessTools.Method(typeof(Humanoid), "SetupVisEquipment");
            // Prepare caches the target for TargetMethod; returning false makes Harmony skip this
            // patch.
            return s_target != null && WeaponSets.Ready;
        }

        static System.Reflection.MethodBase TargetMethod() { return s_target; }

        // Runs before the body model is built: translate the inactive sets
        // into hidden slots for just this build, clearing them afterwards.
        static void Prefix(Humanoid __instance, VisEquipment visEq, bool isRagdoll, out bool __state)
        {
            __state = false;
            if (isRagdoll || visEq == null) return;
            var p = __instance as Player;
            if (p == null || p != Player.m_localPlayer || p != WeaponSets.Owner) return;
            if (WeaponSets.BackEmpty) return;
            try
            {
                // If hidden slots are already set, __state stays false, so this call's Finalizer
                // will not clear slots it did not set.
                if (!WeaponSets.SetsActive(p)
                    || WeaponSets.HiddenL(p) != null
                    || WeaponSets.HiddenR(p) != null) return;

                var back = WeaponSets.Shown(p, WeaponSets.BackLeft);
                var backR = WeaponSets.Shown(p, WeaponSets.BackRight);
                if (back == null && backR == null) return;

                WeaponSets.SetHidden(p, back, backR);
                // Tells the Finalizer that this call set the hidden slots and must reset them.
                __state = true;
            }
            catch (Exception ex) { PrireTo.Quiet.Once("WeaponSets: back visual", ex); }
        }

        static void Finalizer(Humanoid __instance, bool __state)
        {
            // A Finalizer runs even when the original method throws, so the hidden slots are
            // cleared either way.
            if (__state) WeaponSets.SetHidden(__instance, null, null);
        }
    }

    // Bookkeeping around Humanoid.EquipItem: track the nesting depth and
    // hand each successful equip on the local player to the weapon sets.
    [HarmonyPatch]
    static class Humanoid_EquipItem_WeaponSets
    {
        static System.Reflection.MethodBase s_target;

        static bool Prepare()
        {
            s_target = AccessTools.Method(typeof(Humanoid), "EquipItem");
            return s_target != null && WeaponSets.Ready;
        }

        static System.Reflection.MethodBase TargetMethod() { return s_target; }

        static void Prefix(out bool __state)
        {
            // __state is always true once the counter is raised, so the Finalizer decrements
            // exactly once, even if EquipItem throws.
            WeaponSets.InEquip++;
            __state = true;
        }

        static void Finalizer(bool __state)
        {
            if (__state) WeaponSets.InEquip--;
        }

        static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            // Only equips that EquipItem reports as successful are passed on.
            if (!__result || item == null || item.m_shared == null) return;
            var p = __instance as Player;
            if (p == null || p != Player.m_localPlayer) return;
            try { WeaponSets.OnEquipped(p, item); }
            catch (Exception ex) { PrireTo.Quiet.Once("WeaponSets: auto shield", ex); }
        }
    }

    // Symmetric to EquipItem: releasing a primary also lets go of a shield
    // that only came along as its partner.
    [HarmonyPatch]
    static class Humanoid_UnequipItem_WeaponSets
    {
        static System.Reflection.MethodBase s_target;

        static bool Prepare()
        {
            s_target = AccessTools.Method(typeof(Humanoid), "UnequipItem");
            return s_target != null && WeaponSets.Ready;
        }

        static System.Reflection.MethodBase TargetMethod() { return s_target; }

        static void Prefix(Humanoid __instance, ItemDrop.ItemData item, out bool __state)
        {
            // This must be checked before the original runs, because after unequipping
            // IsItemEquiped no longer reflects the item's prior state.
            __state = item != null && __instance is Player
                      && __instance == Player.m_localPlayer && __instance.IsItemEquiped(item);
        }

        static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __state)
        {
            if (!__state) return;
            // The cast holds because __state is true only when __instance is a Player.
            try { WeaponSets.OnUnequipped((Player)__instance, item, true); }
            catch (Exception ex) { PrireTo.Quiet.Once("WeaponSets: shield follows", ex); }
        }
    }
}
