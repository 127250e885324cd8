using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalraDex
{
    // Lit torches, sconces, braziers, candles and jack-o-turnips get a warm area sized from the
    // balance file (torch_radius / small_radius; a radius <= 0 adds none). Crystals and wisps get
    // none. With Seasons installed, a torch held in either hand also adds summer daytime heat.
    // No Rested branch.
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("shudnal.Seasons", BepInDependency.DependencyFlags.SoftDependency)]
    public class TorchWarmthPlugin : BaseUnityPlugin
    {
        public const string GUID = "zalnenex.torchwarmth";
        public const string NAME = "Torch Warmth";
        public const string VERSION = "1.0.6";
        internal static ManualLogSource Log;

        private void Awake()
        {
            Stopwatch start_up = Stopwatch.StartNew();
            // The finally logs the start-up time even when setup throws or the kill switch turns
            // the plugin off.
            try { AwakeBody(); }
            finally { Logger.LogInfo("start-up took " + start_up.ElapsedMilliseconds + " ms"); }
        }

        private void AwakeBody()
        {
            Log = Logger;
            // When the kill switch is on, the plugin disables itself before any patch is applied.
            if (PrireTo.Kill.Off(GUID, Logger)) { enabled = false; return; }
            Harmony harmony = new Harmony(GUID);
            PrireTo.HookReport report = new PrireTo.HookReport(Logger, NAME);
            report.Patch(harmony, typeof(Fireplace_Start_TorchWarmth));
            report.Patch(harmony, typeof(Seasons_TorchWarmth_WarmOnly));
            report.Patch(harmony, typeof(Seasons_SummerHeat_HeldTorch));
            report.Patch(harmony, typeof(Player_OnSpawned_TorchWarmthExempt));
            report.Summary();
            Log.LogInfo("Torch Warmth " + VERSION + " loaded: lit torches give a warm area "
                + "(radius from the balance file; no Rested); a held torch adds summer daytime heat.");
        }
    }

    // Adds a warm area under the enabled object of each qualifying fire that has no heat or warm
    // area of its own. Being a child of the enabled object, the area is only active while the
    // fire burns.
    [HarmonyPatch(typeof(Fireplace), "Start")]
    internal static class Fireplace_Start_TorchWarmth
    {
        private static readonly Regex Include = new Regex("torch|sconce|brazier|candle|jackoturnip",
            RegexOptions.IgnoreCase);
        // Sized by the balance file's small_radius.
        private static readonly Regex Small = new Regex("candle|jackoturnip", RegexOptions.IgnoreCase);
        // The light crystal and the wisp are light sources, not flames: no warm area.
        private static readonly Regex Exclude = new Regex("crystal|wisp", RegexOptions.IgnoreCase);
        private const string ChildName = "ZalneNex_TorchWarmth";
        private static readonly Dictionary<string, bool> Cache = new Dictionary<string, bool>();
        private static int s_layer = -1;

        private static void Postfix(Fireplace __instance)
        {
            if (__instance == null || __instance.m_enabledObject == null) return;
            if (CalvaTec.SeasonExempt.ProfileExempt) return;

            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview == null || nview.GetZDO() == null) return;

            // Spawned objects carry a "(Clone)" suffix; trimming it lets every instance of a
            // prefab share one cache entry and match the name patterns the same way.
            string prefab = __instance.gameObject.name;
            int clone = prefab.IndexOf("(Clone)");
            if (clone >= 0) prefab = prefab.Substring(0, clone).Trim();

            bool qualifies;
            // Each prefab name is tested against the regexes once; later fires of the same prefab
            // read the cached result.
            if (!Cache.TryGetValue(prefab, out qualifies))
            {
                qualifies = Include.IsMatch(prefab) && !Exclude.IsMatch(prefab);
                Cache[prefab] = qualifies;
            }

            // A qualifying fire that already carries its own heat or warm area keeps it.
            if (qualifies && HasHeat(__instance.gameObject)) return;

            // Names matching both Small and a torch word, such as a candle, take small_radius,
            // since Small is tested alone.
            float radius = Small.IsMatch(prefab)
                ? PrireTo.Balance.Current.SmallRadius
                : PrireTo.Balance.Current.TorchRadius;
            // The Find check keeps a second Start on the same fire from adding a duplicate area.
            if (!qualifies || radius <= 0f
                || __instance.m_enabledObject.transform.Find(ChildName) != null) return;

            if (s_layer < 0) s_layer = LayerMask.NameToLayer("character_trigger");

            // Built inactive so the collider and effect area are fully set up before the object
            // first enables and registers.
            GameObject area = new GameObject(ChildName);
            area.SetActive(false);
            area.layer = s_layer;
            area.transform.SetParent(__instance.m_enabledObject.transform, false);
            area.transform.rotation = Quaternion.identity;
            CapsuleCollider trigger = area.AddComponent<CapsuleCollider>();
            trigger.isTrigger = true;
            // The trigger lives in the parent's scaled space, so sizes are divided by the largest
            // absolute axis scale to keep world size. A zero scale falls back to 1 to avoid
            // dividing by zero.
            Vector3 scale = area.transform.lossyScale;
            float owner = Mathf.Max(Mathf.Abs(scale.x),
                Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            if (owner <= 0f) owner = 1f;
            // One unit is taken off the configured radius, with 0.05 as the floor. Example: radius
            // 4 and scale 2 give actual 3, a local radius of 1.5 and a local height of (3.5 + 6) /
            // 2 = 4.75.
            float actual = Mathf.Max(0.05f, radius - 1f);
            // Direction 1 is the Y axis, so the capsule stands upright around the fire.
            trigger.direction = 1;
            trigger.radius = actual / owner;
            trigger.height = (3.5f + 2f * actual) / owner;
            // The centre is lowered 0.75 world units so the capsule reaches below the flame toward
            // the ground.
            trigger.center = new Vector3(0f, -0.75f / owner, 0f);

            EffectArea effect = area.AddComponent<EffectArea>();
            effect.m_type = EffectArea.Type.WarmCozyArea;

            area.SetActive(true);
        }

        private static bool HasHeat(GameObject root)
        {
            // Inactive children are included, so heat under a fire's unlit parts still counts.
            EffectArea[] areas = root.GetComponentsInChildren<EffectArea>(true);
            foreach (EffectArea area in areas)
                if ((area.m_type & (EffectArea.Type.Heat | EffectArea.Type.WarmCozyArea)) != 0) return true;
            return false;
        }
    }

    // When the local player spawns with an exempt profile, removes the warm areas already added
    // to fires.
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_TorchWarmthExempt
    {
        private static void Postfix(Player __instance)
        {
            try
            {
                // Only the local player's spawn matters, and only when the local profile is
                // exempt.
                if (__instance != Player.m_localPlayer || !CalvaTec.SeasonExempt.LocalExempt) return;
                Fireplace[] fireplaces = UnityEngine.Object.FindObjectsOfType<Fireplace>();
                foreach (Fireplace fire in fireplaces)
                {
                    if (fire == null || fire.m_enabledObject == null) continue;
                    // Finds the areas by the same name Fireplace_Start_TorchWarmth gives them, so
                    // the two names must stay in step.
                    Transform area = fire.m_enabledObject.transform.Find("ZalneNex_TorchWarmth");
                    if (area != null) UnityEngine.Object.Destroy(area.gameObject);
                }
            }
            catch (Exception e)
            {
                TorchWarmthPlugin.Log.LogWarning("Torch warmth exempt sweep failed: " + e.Message);
            }
        }
    }

    // After Seasons updates a torch's fire warmth, heat areas on the item prefab and on the items
    // in the local player's hands become warm-only; for an exempt profile they lose their heat
    // and warmth entirely.
    [HarmonyPatch]
    internal static class Seasons_TorchWarmth_WarmOnly
    {
        private static MethodBase s_target;

        private static bool Prepare()
        {
            Type season_state = AccessTools.TypeByName("Seasons.SeasonState");
            s_target = season_state != null
                ? AccessTools.Method(season_state, "UpdateTorchFireWarmth") : null;
            return s_target != null;
        }

        private static MethodBase TargetMethod() { return s_target; }

        private static void Postfix(string prefabName)
        {
            // With no ObjectDB the item prefab cannot be looked up, so neither prefab nor held
            // items are changed.
            if (ObjectDB.instance == null) return;

            // Only the prefab's first effect area is changed; every area under each held item is
            // changed.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab != null) WarmOnly(prefab.GetComponentInChildren<EffectArea>(true));

            bool exempt = CalvaTec.SeasonExempt.LocalExempt;
            foreach (GameObject held in new GameObject[] { HeldItem.RightHand(Player.m_localPlayer),
                                                           HeldItem.LeftHand(Player.m_localPlayer) })
            {
                if (held == null) continue;
                EffectArea[] areas = held.GetComponentsInChildren<EffectArea>(true);
                foreach (EffectArea area in areas) WarmOnly(area);
            }

            // Non-exempt profiles stop here, keeping the warm-only result.
            if (!exempt) return;

            // Exempt profiles get no warmth from these areas.
            if (prefab != null) NoWarmth(prefab.GetComponentInChildren<EffectArea>(true));
            foreach (GameObject held in new GameObject[] { HeldItem.RightHand(Player.m_localPlayer),
                                                           HeldItem.LeftHand(Player.m_localPlayer) })
            {
                if (held == null) continue;
                EffectArea[] areas = held.GetComponentsInChildren<EffectArea>(true);
                foreach (EffectArea area in areas) NoWarmth(area);
            }
        }

        // Clears both heat and warmth from the area.
        private static void NoWarmth(EffectArea area)
        {
            if (area == null
                || (area.m_type & (EffectArea.Type.Heat | EffectArea.Type.WarmCozyArea)) == 0) return;
            // Both flags are cleared by bit masking on the byte value, and any other type flags
            // stay set.
            area.m_type = (EffectArea.Type)((byte)area.m_type
                & ~(byte)(EffectArea.Type.Heat | EffectArea.Type.WarmCozyArea));
            // The cached heat flag is cleared too, so the area is no longer treated as heat.
            if (s_isHeat != null) s_isHeat.SetValue(area, false);
        }

        /// <summary>
        /// Null when the field does not exist; both helpers then change only the type flags.
        /// </summary>
        private static readonly FieldInfo s_isHeat = AccessTools.Field(typeof(EffectArea), "m_isHeatType");

        private static void WarmOnly(EffectArea area)
        {
            // Areas without Heat stay as they are, so a warm area that is already warm-only is
            // left alone.
            if (area == null || (area.m_type & EffectArea.Type.Heat) == 0) return;
            area.m_type = (EffectArea.Type)(((byte)area.m_type & ~(byte)EffectArea.Type.Heat)
                | (byte)EffectArea.Type.WarmCozyArea);
            if (s_isHeat != null) s_isHeat.SetValue(area, false);
        }
    }

    // With Seasons installed, a torch in either hand of the local player adds summer heat during
    // the day while the season's heat window is active, at the balance file's held-torch rate
    // scaled by Seasons' time to maximum heat.
    [HarmonyPatch]
    internal static class Seasons_SummerHeat_HeldTorch
    {
        private static MethodBase s_target;
        private static MethodInfo s_apply;
        private static MethodInfo s_cap;
        private static FieldInfo s_state;
        private static FieldInfo s_window;
        private static FieldInfo s_day;
        private static object s_timeToMax;
        private static PropertyInfo s_timeToMaxValue;
        private static bool s_warned;

        private static bool Prepare()
        {
            Type meter = AccessTools.TypeByName("Seasons.SummerHeatController");
            if (meter == null) return false;
            // The argument types are given so the lookup hits the float overloads.
            s_target = AccessTools.Method(meter, "UpdateHeat", new Type[] { typeof(float) });
            s_apply = AccessTools.Method(meter, "ApplyHeatDelta", new Type[] { typeof(float), typeof(float) });
            s_cap = AccessTools.Method(meter, "GetCurrentHeatCap");
            s_state = AccessTools.Field(meter, "_state");
            s_day = AccessTools.Field(meter, "_isDaytime");
            s_window = s_state != null ? AccessTools.Field(s_state.FieldType, "SeasonHeatWindowActive") : null;
            Type seasons = AccessTools.TypeByName("Seasons.Seasons");
            FieldInfo max = seasons != null ? AccessTools.Field(seasons, "summerHeatTimeToMax") : null;
            s_timeToMax = max != null ? max.GetValue(null) : null;
            s_timeToMaxValue = s_timeToMax != null ? s_timeToMax.GetType().GetProperty("Value") : null;
            // Every member is required; if one is missing the patch is skipped and a single
            // warning is logged.
            bool ok = s_target != null && s_apply != null && s_cap != null && s_window != null
                      && s_day != null && s_timeToMaxValue != null;
            if (!ok)
                TorchWarmthPlugin.Log.LogWarning("Seasons summer heat not found - a held torch adds no summer heat.");
            return ok;
        }

        private static MethodBase TargetMethod() { return s_target; }

        // Reused so an update allocates no argument array.
        private static readonly object[] s_args = new object[2];
        // The last meter seen and its player, looked up again when the meter changes or the
        // player is gone.
        private static object s_lastMeter;
        private static Player s_lastPlayer;

        private static void Postfix(object __instance, float dt)
        {
            try
            {
                float per_second = PrireTo.Balance.Current.HeldSummerHeat;
                // The player is looked up again only when the meter changes or the cached player
                // has been destroyed, which Unity's null check reports as null.
                if (!ReferenceEquals(__instance, s_lastMeter) || s_lastPlayer == null)
                {
                    s_lastPlayer = __instance as Component != null ? (__instance as Component).GetComponent<Player>() : null;
                    s_lastMeter = __instance;
                }
                Player player = s_lastPlayer;
                if (per_second <= 0f || player == null || player != Player.m_localPlayer
                    || player.IsDead()) return;

                if (!HeldItem.HoldingTorch(player)) return;

                // Only during the day while the season's heat window is active.
                if (!(bool)s_day.GetValue(__instance) || !(bool)s_window.GetValue(s_state.GetValue(__instance)))
                    return;

                // Percent per second from Seasons' time to maximum heat, applied up to the current cap.
                float per_second_per_percent = 100f / Mathf.Max(1f,
                    (float)s_timeToMaxValue.GetValue(s_timeToMax, null));
                float cap = (float)s_cap.Invoke(__instance, null);
                s_args[0] = per_second * per_second_per_percent * dt;
                s_args[1] = cap;
                // s_args is shared and not thread-safe, so this relies on updates running on one
                // thread.
                s_apply.Invoke(__instance, s_args);
            }
            catch (Exception e)
            {
                // Only the first failure is logged, so an error on every frame does not flood the
                // log.
                if (!s_warned)
                {
                    s_warned = true;
                    TorchWarmthPlugin.Log.LogWarning("Held torch summer heat failed: " + e.Message);
                }
            }
        }
    }

    // What a player holds in each hand.
    internal static class HeldItem
    {
        private static readonly FieldInfo s_vis = AccessTools.Field(typeof(Humanoid), "m_visEquipment");
        private static readonly FieldInfo s_right = AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");
        private static readonly FieldInfo s_left = AccessTools.Field(typeof(VisEquipment), "m_leftItemInstance");
        private static readonly FieldInfo s_rightItem = AccessTools.Field(typeof(Humanoid), "m_rightItem");
        private static readonly FieldInfo s_leftItem = AccessTools.Field(typeof(Humanoid), "m_leftItem");

        // The item instances shown in the right and left hand.
        internal static GameObject RightHand(Player p) { return Shown(p, s_right); }
        internal static GameObject LeftHand(Player p) { return Shown(p, s_left); }

        private static GameObject Shown(Player p, FieldInfo hand)
        {
            // Each field is looked up by name and may be missing; a missing field reads as an
            // empty hand.
            if (p == null || s_vis == null || hand == null) return null;
            object vis = s_vis.GetValue(p);
            return vis == null ? null : hand.GetValue(vis) as GameObject;
        }

        internal static bool IsHeld(Player p, Transform t)
        {
            if (t == null) return false;
            GameObject right = RightHand(p), left = LeftHand(p);
            return (right != null && t.IsChildOf(right.transform))
                || (left != null && t.IsChildOf(left.transform));
        }

        internal static bool HoldingTorch(Player p)
        {
            // Reads the equipped item data instead of the shown instance, so item type decides
            // whether a torch is held.
            if (p == null || s_rightItem == null || s_leftItem == null) return false;
            return IsTorch(s_rightItem.GetValue(p) as ItemDrop.ItemData)
                || IsTorch(s_leftItem.GetValue(p) as ItemDrop.ItemData);
        }

        private static bool IsTorch(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null
                && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch;
        }
    }
}
