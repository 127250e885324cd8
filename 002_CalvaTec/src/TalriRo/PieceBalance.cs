/*
 * Registers the Piece Balance plugin and its Harmony patches, and defines several of them. Awake
 * times start-up, stops when a kill switch is off, and patches each class through a shared
 * HookReport. Only the last seven classes go through Safe, so an exception from one of the first
 * four leaves AwakeBody. The fireplace prefix builds a flame holder and smoke for prefab names
 * found in ZNetScene_Awake_PieceBalance's s_flameFor and s_smokeFor lookups. Other patches cap
 * Shipyard ship-light brightness and heat, clamp saved piece health, and let listed water pieces
 * pass the placement ghost's water check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using PrireTo;
using HarmonyLib;
using UnityEngine;

namespace TalriRo
{
    [BepInPlugin("zalnenex.piecebalance", "Piece Balance", "1.2.3")]
    [BepInDependency("balrond.astafaraios.BalrondLightkeeper", BepInDependency.DependencyFlags.SoftDependency)]
    // soft dependency: always load AFTER Shipyard if present, so our ship-lamp warm state wins.
    [BepInDependency("balrond.astafaraios.BalrondShipyard", BepInDependency.DependencyFlags.SoftDependency)]
    public class PieceBalancePlugin : BaseUnityPlugin
    {
        public const string GUID = "zalnenex.piecebalance";
        public const string NAME = "Piece Balance";
        public const string VERSION = "1.2.3";
        internal static ManualLogSource Log;

        void Awake()
        {
            // The finally block logs the elapsed time even when AwakeBody throws.
            var sw = Stopwatch.StartNew();
            try { AwakeBody(); }
            finally { Logger.LogInfo("start-up took " + sw.ElapsedMilliseconds + " ms"); }
        }

        void AwakeBody()
        {
            Log = Logger;
            // When this returns true, the component is disabled and no patches are applied.
            if (Kill.Off(GUID, Logger)) { enabled = false; return; }
            // Each hook is patched on its own, so a failing one is reported without losing the others.
            Harmony harmony = new Harmony(GUID);
            var hooks = new HookReport(Logger, NAME);
            hooks.Patch(harmony, typeof(ZNetScene_Awake_PieceBalance));
            hooks.Patch(harmony, typeof(WearNTear_Awake_ClampHealth));
            hooks.Patch(harmony, typeof(ShipLights_Cap));
            hooks.Patch(harmony, typeof(Fireplace_Awake_Build));
            Safe(harmony, hooks, typeof(ObjectDB_Awake_PieceCosts));
            Safe(harmony, hooks, typeof(PieceTable_UpdateAvailable_Hidden));
            Safe(harmony, hooks, typeof(ZoneSystem_GlobalKeys_UnlockGate));
            Safe(harmony, hooks, typeof(Player_TryPlacePiece_UnlockGate));
            Safe(harmony, hooks, typeof(Player_AddKnownPiece_UnlockGate));
            Safe(harmony, hooks, typeof(SmokeSpawner_Spawn_FireSmokeMult));
            Safe(harmony, hooks, typeof(ShipsOnLand));
            // Called once after every patch attempt, so it reports the full set.
            hooks.Summary();
            Log.LogInfo(NAME + " " + VERSION + " loaded.");
        }

        static void Safe(Harmony h, HookReport hooks, Type patch)
        {
            // A failure is handed to hooks.Failed and the remaining patches still run.
            try { hooks.Patch(h, patch); }
            catch (Exception e) { hooks.Failed(patch, e); }
        }
    }

    // =====================================================================
    // Build a placed light's flame holder and smoke when the fireplace wakes.
    // =====================================================================
    [HarmonyPatch(typeof(Fireplace), "Awake")]
    internal static class Fireplace_Awake_Build
    {
        /// <summary>
        /// Limits the warning to the first failure of the session.
        /// </summary>
        static bool s_warned;

        static void Prefix(Fireplace __instance)
        {
            // Exits at once when neither lookup has entries, so fireplaces do no work.
            if (ZNetScene_Awake_PieceBalance.s_flameFor.Count == 0 && ZNetScene_Awake_PieceBalance.s_smokeFor.Count == 0) return;
            // Skips instances created while ZNetView.m_forceDisableInit is set.
            if (ZNetView.m_forceDisableInit) return;
            try
            {
                string name = Utils.GetPrefabName(__instance.gameObject);
                Transform root = __instance.transform;

                // Flame first (smoke parents under the holder when it exists).
                if (__instance.m_enabledObject == null && ZNetScene_Awake_PieceBalance.s_flameFor.Contains(name))
                {
                    var parts = ZNetScene_Awake_PieceBalance.FlameParts(root);
                    if (parts.Count > 0)
                    {
                        var holder = new GameObject("ZalneNex_Flame").transform;
                        holder.SetParent(root, false);
                        // Passing true keeps each part at its current world position while it
                        // moves under the holder.
                        foreach (Transform p in parts) p.SetParent(holder, true);
                        __instance.m_enabledObject = holder.gameObject;
                    }
                }

                if (ZNetScene_Awake_PieceBalance.s_smokeFor.TryGetValue(name, out var spec) && spec.Source != null)
                {
                    // Smoke goes under the flame holder when there is one, so it shares the
                    // holder's visibility.
                    Transform parent = __instance.m_enabledObject != null ? __instance.m_enabledObject.transform : root;
                    // Instantiated under an inactive holder so it does not wake before it is placed.
                    var holder = new GameObject("ZalneNex_SmokeHolder");
                    holder.SetActive(false);
                    var smoke = UnityEngine.Object.Instantiate(spec.Source.gameObject, holder.transform);
                    smoke.name = "ZalneNex_Smoke";
                    // Passing true keeps world coordinates, and the next line then sets the world
                    // position from spec.LocalPos relative to the fireplace root.
                    smoke.transform.SetParent(parent, true);
                    smoke.transform.position = root.TransformPoint(spec.LocalPos);  // AFTER reparent, world coords
                    // The holder is empty by now, because the smoke was moved out of it.
                    UnityEngine.Object.Destroy(holder);
                    var sp = smoke.GetComponent<SmokeSpawner>();
                    if (sp != null)
                    {
                        // Light specs get the torch interval and keep spawning. Others become the
                        // fireplace's own smoke spawner.
                        if (spec.Light)
                        {
                            sp.m_interval = ZNetScene_Awake_PieceBalance.TorchSmokeInterval;
                            sp.m_stopFireOnStart = false;
                        }
                        else
                            __instance.m_smokeSpawner = sp;
                    }
                }
            }
            catch (Exception e)
            {
                if (!s_warned) { s_warned = true; PieceBalancePlugin.Log.LogWarning("Could not build flame/smoke on a placed light: " + e.Message); }
            }
        }
    }

    // =====================================================================
    // Cap the brightness of Shipyard's ship lights and turn their heat off or into warmth.
    // =====================================================================
    [HarmonyPatch]
    internal static class ShipLights_Cap
    {
        static readonly System.Reflection.FieldInfo s_isHeat = AccessTools.Field(typeof(EffectArea), "m_isHeatType");

        static System.Reflection.MethodBase s_target;
        /// <summary>
        /// Returns false when Shipyard's type or method is missing, and Harmony then skips this
        /// patch.
        /// </summary>
        static bool Prepare()
        {
            var t = AccessTools.TypeByName("BalrondShipyard.ShipExtensionManager");
            s_target = t != null ? AccessTools.Method(t, "ApplyLights") : null;
            return s_target != null;
        }
        static System.Reflection.MethodBase TargetMethod() { return s_target; }
        static void Postfix(MonoBehaviour __instance)
        {
            if (__instance == null) return;
            float cap = Balance.Current.ShipLightMax;
            // A cap of zero or less turns the clamp off. With a cap of 1.5, a light at 3 drops to
            // 1.5 and one at 1.2 stays.
            if (cap > 0f)
                foreach (var l in __instance.GetComponentsInChildren<Light>(true))
                    if (l.intensity > cap) l.intensity = cap;

            // Ship lamp heat: left alone in "heat" mode and on the Holk and the Ashlands ship.
            string mode = Balance.Current.ShipLampHeat;
            // "heat" leaves every area alone. "warm" swaps Heat for WarmCozyArea, and any other
            // value only clears Heat.
            if (mode == "heat") return;
            string vessel = Utils.GetPrefabName(__instance.gameObject);
            if (vessel == "Holk" || vessel == "VikingShip_Ashlands") return;
            foreach (var ea in __instance.GetComponentsInChildren<EffectArea>(true))
            {
                if ((ea.m_type & EffectArea.Type.Heat) == 0) continue;
                // The Heat flag is removed and other flags are kept. A type of Heat plus one other
                // flag keeps that flag, and in "warm" mode it gains WarmCozyArea.
                var t = ea.m_type & ~EffectArea.Type.Heat;
                ea.m_type = mode == "warm" ? (t | EffectArea.Type.WarmCozyArea) : t;
                if (s_isHeat != null) s_isHeat.SetValue(ea, false);
            }
        }
    }

    // =====================================================================
    // Clamp a piece's saved health to its maximum when it wakes.
    // =====================================================================
    [HarmonyPatch(typeof(WearNTear), "Awake")]
    internal static class WearNTear_Awake_ClampHealth
    {
        // Only the owner may write the ZDO.
        static void Postfix(WearNTear __instance, ZNetView ___m_nview)
        {
            // Non-owners skip, because only the owner may write the ZDO.
            if (___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner()) return;
            var zdo = ___m_nview.GetZDO();
            // With no saved value the default is the maximum, so nothing is written. A saved 1200
            // against a maximum of 1000 is rewritten as 1000.
            float saved = zdo.GetFloat(ZDOVars.s_health, __instance.m_health);
            if (saved > __instance.m_health) zdo.Set(ZDOVars.s_health, __instance.m_health);
        }
    }

    // =====================================================================
    // Allow placing listed water pieces on land.
    // =====================================================================
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class ShipsOnLand
    {
        // Prefab names of water pieces that may be placed on land.
        internal static readonly System.Collections.Generic.HashSet<string> Names = new System.Collections.Generic.HashSet<string>();

        // Whether the placement ghost still needs water for this piece.
        internal static bool NeedsWater(Piece p)
        {
            // A null or non-water piece never needs water.
            if (p == null) return false;
            if (!p.m_waterPiece) return false;
            // Listed prefab names return false, which lets the ghost be placed on land.
            return !Names.Contains(Utils.GetPrefabName(p.gameObject));
        }

        // Number of replaced m_waterPiece reads; -1 until the transpiler has run.
        internal static int Inserted = -1;

        /// <summary>
        /// Counts every m_waterPiece load, but only the second one can be replaced. It must have a
        /// store to m_placementStatus among the four instructions before it and a brfalse right
        /// after it. The field load and the static NeedsWater(Piece) call both take the Piece and
        /// leave a bool, so the stack is unchanged, and MoveLabelsFrom keeps branch targets on the
        /// new call.
        /// </summary>
        static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
        {
            var fWater = AccessTools.Field(typeof(Piece), "m_waterPiece");
            var miNeeds = AccessTools.Method(typeof(ShipsOnLand), "NeedsWater");
            var code = new System.Collections.Generic.List<HarmonyLib.CodeInstruction>(instructions);
            int seen = 0, inserted = 0;
            for (int i = 0; i < code.Count; i++)
            {
                if (!code[i].LoadsField(fWater)) continue;
                seen++;
                bool nearStatus = false;
                for (int j = System.Math.Max(0, i - 4); j < i; j++)
                    if (code[j].opcode == System.Reflection.Emit.OpCodes.Stfld && code[j].operand is System.Reflection.FieldInfo fi && fi.Name == "m_placementStatus") nearStatus = true;
                if (seen != 2) continue;
                if (!nearStatus) continue;
                if (i + 1 >= code.Count || (code[i + 1].opcode != System.Reflection.Emit.OpCodes.Brfalse && code[i + 1].opcode != System.Reflection.Emit.OpCodes.Brfalse_S)) continue;
                // Call NeedsWater instead of reading the field.
                code[i] = new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call, miNeeds).MoveLabelsFrom(code[i]);
                inserted++;
            }
            // Zero here means the pattern was not found, while -1 remains if this never ran.
            Inserted = inserted;
            return code;
        }
    }
}
