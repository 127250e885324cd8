/*
 * Gives lit torches, sconces, braziers, candles and lit turnips a warm-cozy trigger area sized
 * from the balance file. When Seasons is loaded, it also turns Seasons' torch heat into warm-only
 * areas and lets a held torch feed Seasons' summer heat meter. The plugin applies four Harmony
 * patch classes at start-up; the two Seasons classes resolve their targets by reflection in
 * Prepare and are skipped when those targets are absent. Balance.Current is shared state: Update
 * watches it and, when it is replaced, reruns the fireplace postfix over every fireplace, so
 * existing children are resized or removed. ProfileExempt stops the fireplace children from being
 * added, and LocalExempt makes the spawn hook sweep them away and strips warmth from Seasons'
 * torch areas. HeldItem reads the player's hand objects and equipped items through private fields
 * for both Seasons hooks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using PrireTo;
using CalvaTec;

namespace GalraDex
{
    // Seasons is optional: without it only its torch warmth and summer heat hooks stay off.
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("shudnal.Seasons", BepInDependency.DependencyFlags.SoftDependency)]
    public class TorchWarmthPlugin : BaseUnityPlugin
    {
        public const string GUID = "zalnenex.torchwarmth";
        public const string NAME = "Torch Warmth";
        public const string VERSION = "1.0.6";

        internal static BepInEx.Logging.ManualLogSource Log;

        void Awake()
        {
            // The timing is logged in finally, so the start-up time appears even when AwakeBody
            // throws.
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            try { AwakeBody(); }
            finally { Logger.LogInfo("start-up took " + sw.ElapsedMilliseconds + " ms"); }
        }

        void AwakeBody()
        {
            Log = Logger;
            // When Kill.Off reports the plugin switched off, nothing is patched, and disabling the
            // component also stops Update from running.
            if (Kill.Off(GUID, Logger)) { enabled = false; return; }
            Harmony harmony = new Harmony(GUID);
            HookReport report = new HookReport(Logger, NAME);
            // Each patch class goes through HookReport, which Summary then reports on; the two
            // Seasons classes have Prepare methods that return false when Seasons or its members
            // are absent.
            report.Patch(harmony, typeof(Fireplace_Start_TorchWarmth));
            report.Patch(harmony, typeof(Seasons_TorchWarmth_WarmOnly));
            report.Patch(harmony, typeof(Seasons_SummerHeat_HeldTorch));
            report.Patch(harmony, typeof(Player_OnSpawned_TorchWarmthExempt));
            report.Summary();
            Log.LogInfo(NAME + " " + VERSION + " loaded: lit torches give a warm area (radius from the balance file; no Rested); a held torch adds summer daytime heat.");
        }

        // Settings that change in play, such as a server's file on joining, reach the fires already burning.
        Balance m_seen;

        void Update()
        {
            // Balance objects are compared by reference, so only a replaced Balance counts as a
            // change, not one edited in place.
            if (Balance.Current == m_seen) return;
            // On the first frame m_seen is null and is only recorded: fires started before then
            // already read the current values.
            if (m_seen != null) Fireplace_Start_TorchWarmth.Reapply();
            m_seen = Balance.Current;
        }
    }

    // Adds a warm-area child to lit torches, sconces, braziers and candles; the radius comes from the balance file.
    [HarmonyPatch(typeof(Fireplace), "Start")]
    static class Fireplace_Start_TorchWarmth
    {
        /// <summary>
        /// The spawn sweep looks the child up by the same literal, and HasHeat uses this name to
        /// skip the plugin's own area.
        /// </summary>
        const string ChildName = "ZalneNex_TorchWarmth";

        // Include catches torches/sconces/braziers/candles/lit turnips; crystal/wisp stay out.
        static readonly Regex Include = new Regex("torch|sconce|brazier|candle|jackoturnip", RegexOptions.IgnoreCase);
        /// <summary>
        /// Names that match this pattern take SmallRadius instead of TorchRadius.
        /// </summary>
        static readonly Regex Small = new Regex("candle|jackoturnip", RegexOptions.IgnoreCase);
        /// <summary>
        /// Exclude wins over Include, so a name that matches both is not treated as a torch.
        /// </summary>
        static readonly Regex Exclude = new Regex("crystal|wisp", RegexOptions.IgnoreCase);
        /// <summary>
        /// Keyed by the prefab name with "(Clone)" removed, so each prefab's regex result is worked
        /// out once.
        /// </summary>
        static readonly Dictionary<string, bool> Cache = new Dictionary<string, bool>();
        /// <summary>
        /// A value of -1 means the layer has not been looked up yet.
        /// </summary>
        static int s_layer = -1;

        static void Postfix(Fireplace __instance)
        {
            // A fireplace without an enabled object has nowhere to hang the child.
            if (__instance == null || __instance.m_enabledObject == null) return;
            if (SeasonExempt.ProfileExempt) return;
            ZNetView view = __instance.GetComponent<ZNetView>();
            // Objects with no network view or no ZDO are left alone.
            if (view == null || view.GetZDO() == null) return;

            string name = __instance.gameObject.name;
            // Example: "piece_groundtorch(Clone)" becomes "piece_groundtorch", so every instance
            // shares one cache entry.
            int clone = name.IndexOf("(Clone)");
            if (clone >= 0) name = name.Substring(0, clone).Trim();

            bool isTorch;
            if (!Cache.TryGetValue(name, out isTorch))
            {
                isTorch = Include.IsMatch(name) && !Exclude.IsMatch(name);
                Cache[name] = isTorch; // negative cached too: the prefab set is static
            }

            // A torch that already has its own heat or warm area gets no second one.
            if (isTorch && HasHeat(__instance.gameObject, ChildName)) return;

            // The radius is read on each call, so Reapply picks up new balance values.
            float radius = Small.IsMatch(name) ? Balance.Current.SmallRadius : Balance.Current.TorchRadius;

            // The lookup is under m_enabledObject, the same parent the child is created on below.
            Transform existing = __instance.m_enabledObject.transform.Find(ChildName);
            if (existing != null)
            {
                // An existing child is removed when the object no longer counts as a torch or the
                // radius is zero or less, and is resized otherwise; this branch is what keeps
                // Reapply from adding a second child.
                if (!isTorch || radius <= 0f)
                {
                    // No longer wanted: drop the child left from an earlier run.
                    UnityEngine.Object.Destroy(existing.gameObject);
                    return;
                }
                CapsuleCollider existingCol = existing.GetComponent<CapsuleCollider>();
                if (existingCol != null) Size(existing.gameObject, existingCol, radius);
                return;
            }

            if (!isTorch || radius <= 0f) return;

            if (s_layer < 0) s_layer = LayerMask.NameToLayer("character_trigger");

            // Inactive while built: AddComponent would otherwise fire StatusEffect.OnEnabled with the default radius.
            GameObject child = new GameObject(ChildName);
            child.SetActive(false);
            child.layer = s_layer;
            // With worldPositionStays false, the child sits at the enabled object's origin.
            child.transform.SetParent(__instance.m_enabledObject.transform, false);
            // World rotation is reset after parenting, so the capsule's axis points straight up
            // whatever the torch's tilt.
            child.transform.rotation = Quaternion.identity;

            CapsuleCollider col = child.AddComponent<CapsuleCollider>();
            col.isTrigger = true;
            // Sizing happens after parenting, because Size reads the lossy scale that the parent
            // chain gives.
            Size(child, col, radius);

            EffectArea area = child.AddComponent<EffectArea>();
            // Only WarmCozyArea is set; the Heat flag stays off.
            area.m_type = EffectArea.Type.WarmCozyArea;
            child.SetActive(true);
        }

        // Capsule sized for `radius`, compensating for the world scale.
        static void Size(GameObject go, CapsuleCollider col, float radius)
        {
            Vector3 s = go.transform.lossyScale;
            // The largest axis of the world scale is divided out below, so under a uniformly
            // scaled parent the capsule keeps its world size.
            float scale = Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            if (scale <= 0f) scale = 1f; // guard the divides below
            // One unit is taken off the balance radius, with a floor of 0.05. Example: radius 4 at
            // scale 1 gives r 3, a capsule radius of 3, a height of 3.5 + 6 = 9.5 and a centre
            // 0.75 below the origin; at scale 2 each of these halves.
            float r = Mathf.Max(0.05f, radius - 1f);
            // Direction 1 is the Y axis, so the capsule stands upright.
            col.direction = 1;
            col.radius = r / scale;
            col.height = (3.5f + 2f * r) / scale;
            col.center = new Vector3(0f, -0.75f / scale, 0f);
        }

        // Runs the postfix again on every fireplace already in the scene.
        internal static int Reapply()
        {
            int n = 0;
            // Order plays no part here, because each fireplace is handled on its own.
            Fireplace[] all = UnityEngine.Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None);
            foreach (Fireplace fp in all)
            {
                if (fp == null) continue;
                // An exception on one fireplace is passed to Quiet.Once and the loop carries on;
                // the count covers only fireplaces that finished without throwing.
                try { Postfix(fp); n++; }
                catch (Exception e) { Quiet.Once("TorchWarmth: Reapply", e); }
            }
            return n;
        }

        static bool HasHeat(GameObject root, string ours)
        {
            // Inactive children are searched as well, so a heat area on a disabled child still
            // counts.
            EffectArea[] areas = root.GetComponentsInChildren<EffectArea>(true);
            // Any area other than this plugin's own child that has Heat or WarmCozyArea set
            // counts.
            foreach (EffectArea a in areas)
                if (a.gameObject.name != ours && (a.m_type & (EffectArea.Type.Heat | EffectArea.Type.WarmCozyArea)) != 0)
                    return true;
            return false;
        }
    }

    // An exempt local player has the torch warmth children removed from fireplaces on spawn.
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    static class Player_OnSpawned_TorchWarmthExempt
    {
        static void Postfix(Player __instance)
        {
            try
            {
                // The sweep runs only for the local player's spawn, and only when LocalExempt
                // holds.
                if (__instance != Player.m_localPlayer || !SeasonExempt.LocalExempt) return;
                // This finds active fireplaces only, and each one loses its added child.
                Fireplace[] all = UnityEngine.Object.FindObjectsOfType<Fireplace>();
                foreach (Fireplace fp in all)
                {
                    if (fp == null || fp.m_enabledObject == null) continue;
                    // This literal matches ChildName in the fireplace patch, and the two must stay
                    // equal.
                    Transform t = fp.m_enabledObject.transform.Find("ZalneNex_TorchWarmth");
                    if (t != null) UnityEngine.Object.Destroy(t.gameObject);
                }
            }
            catch (Exception e)
            {
                // A failure is logged on every spawn where it happens, with the message only.
                TorchWarmthPlugin.Log.LogWarning("Torch warmth exempt sweep failed: " + e.Message);
            }
        }
    }

    // After Seasons updates torch warmth, turns the item prefab's and held torches' heat into a warm area only;
    // an exempt local player gets neither.
    [HarmonyPatch]
    static class Seasons_TorchWarmth_WarmOnly
    {
        private static System.Reflection.MethodBase s_target;
        /// <summary>
        /// This private flag is cleared alongside the type change; when the field isn't found, only
        /// m_type is changed.
        /// </summary>
        private static System.Reflection.FieldInfo s_isHeat = AccessTools.Field(typeof(EffectArea), "m_isHeatType");

        static bool Prepare()
        {
            Type type = SeasonsApi.StateType;
            // Harmony skips the class when Prepare returns false, so without Seasons' state type
            // or its UpdateTorchFireWarmth method nothing is patched.
            s_target = type == null ? null : AccessTools.Method(type, "UpdateTorchFireWarmth", null, null);
            return s_target != null;
        }

        static System.Reflection.MethodBase TargetMethod() { return s_target; }

        /// <summary>
        /// Harmony binds prefabName by parameter name, so it must match the target method's
        /// parameter.
        /// </summary>
        static void Postfix(string prefabName)
        {
            // Before ObjectDB exists there is no prefab to change.
            if (ObjectDB.instance == null) return;

            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            // The item prefab's first EffectArea is changed, so instances made from it afterwards
            // copy the change.
            if (prefab != null) WarmOnly(prefab.GetComponentInChildren<EffectArea>(true));

            bool exempt = CalvaTec.SeasonExempt.LocalExempt;

            // Torches already in hand were made before this call, so their areas are changed
            // directly; a null local player gives null hands, which are skipped.
            GameObject[] hands = { HeldItem.RightHand(Player.m_localPlayer), HeldItem.LeftHand(Player.m_localPlayer) };
            foreach (GameObject hand in hands)
                if (hand != null)
                    foreach (EffectArea area in hand.GetComponentsInChildren<EffectArea>(true))
                        WarmOnly(area);

            // Exemption runs after WarmOnly and strips both warmth flags from the same prefab area
            // and held areas.
            if (exempt)
            {
                if (prefab != null) NoWarmth(prefab.GetComponentInChildren<EffectArea>(true));
                GameObject[] held = { HeldItem.RightHand(Player.m_localPlayer), HeldItem.LeftHand(Player.m_localPlayer) };
                foreach (GameObject h in held)
                    if (h != null)
                        foreach (EffectArea a in h.GetComponentsInChildren<EffectArea>(true)) NoWarmth(a);
            }
        }

        static void NoWarmth(EffectArea a)
        {
            // Areas with neither flag are left untouched, including their m_isHeatType.
            if (a == null || (a.m_type & (EffectArea.Type.Heat | EffectArea.Type.WarmCozyArea)) == 0) return;
            a.m_type &= ~(EffectArea.Type.Heat | EffectArea.Type.WarmCozyArea);
            if (s_isHeat != null) s_isHeat.SetValue(a, false);
        }

        static void WarmOnly(EffectArea a)
        {
            if (a == null || (a.m_type & EffectArea.Type.Heat) == 0) return;
            // Heat is swapped for WarmCozyArea while other flags are kept; areas without Heat,
            // including ones already warm-only, are left as they are.
            a.m_type = (a.m_type & ~EffectArea.Type.Heat) | EffectArea.Type.WarmCozyArea;
            if (s_isHeat != null) s_isHeat.SetValue(a, false);
        }
    }

    // While the local player holds a torch in daytime during the summer heat window, adds heat to Seasons'
    // summer heat meter. Rate is a share of the cap per minute: percent per minute = 100 / summerHeatTimeToMax.
    [HarmonyPatch]
    static class Seasons_SummerHeat_HeldTorch
    {
        private static System.Reflection.MethodBase s_target;
        private static System.Reflection.MethodInfo s_apply;
        private static System.Reflection.MethodInfo s_cap;
        private static System.Reflection.FieldInfo s_state;
        private static System.Reflection.FieldInfo s_window;
        private static System.Reflection.FieldInfo s_day;
        /// <summary>
        /// This holds the value of the static summerHeatTimeToMax field, read once in Prepare; its
        /// Value property is read on each call, so a changed setting takes effect.
        /// </summary>
        private static object s_timeToMax;
        private static System.Reflection.PropertyInfo s_timeToMaxValue;
        /// <summary>
        /// Limits the failure warning to the first failure.
        /// </summary>
        private static bool s_warned;
        // Player cached per controller so the lookup doesn't run every frame.
        private static object s_lastMeter;
        private static Player s_lastPlayer;

        static bool Prepare()
        {
            // Every member looked up below is required; if any is missing, the hook turns off with
            // one warning.
            Type type = AccessTools.TypeByName("Seasons.SummerHeatController");
            if (type == null) return false;

            s_target = AccessTools.Method(type, "UpdateHeat", new Type[] { typeof(float) });
            s_apply = AccessTools.Method(type, "ApplyHeatDelta", new Type[] { typeof(float), typeof(float) });
            s_cap = AccessTools.Method(type, "GetCurrentHeatCap");
            s_state = AccessTools.Field(type, "_state");
            s_day = AccessTools.Field(type, "_isDaytime");
            // The window flag sits on the _state object, so it is looked up on that field's type.
            s_window = s_state == null ? null : AccessTools.Field(s_state.FieldType, "SeasonHeatWindowActive");

            Type seasons = SeasonsApi.SeasonsType;
            FieldInfo ttm = seasons == null ? null : AccessTools.Field(seasons, "summerHeatTimeToMax");
            // GetValue(null) reads it as a static field.
            s_timeToMax = ttm == null ? null : ttm.GetValue(null);
            s_timeToMaxValue = s_timeToMax == null ? null : s_timeToMax.GetType().GetProperty("Value");

            bool ok = s_target != null && s_apply != null && s_cap != null && s_window != null && s_day != null && s_timeToMaxValue != null;
            if (!ok) TorchWarmthPlugin.Log.LogWarning("Seasons summer heat not found - a held torch adds no summer heat.");
            return ok;
        }

        static System.Reflection.MethodBase TargetMethod() { return s_target; }

        static void Postfix(object __instance, float dt)
        {
            try
            {
                float rate = Balance.Current.HeldSummerHeat;
                // The player is looked up again when a different meter instance calls or when the
                // cached player is null, which also covers a destroyed player.
                if (!object.ReferenceEquals(__instance, s_lastMeter) || s_lastPlayer == null)
                {
                    Component meter = __instance as Component;
                    s_lastPlayer = meter != null ? meter.GetComponent<Player>() : null;
                    s_lastMeter = __instance;
                }
                Player p = s_lastPlayer;
                // A zero or negative rate turns the hook off, and only the local, living player
                // counts.
                if (rate <= 0f || p == null || p != Player.m_localPlayer || p.IsDead()) return;
                if (!HeldItem.HoldingTorch(p)) return;

                // Heat is added only in daytime and only while Seasons' heat window is active.
                if (!(bool)s_day.GetValue(__instance) || !(bool)s_window.GetValue(s_state.GetValue(__instance))) return;

                // Example: a time-to-max of 20 gives 5 percent per minute, and with rate 0.5 and
                // dt 0.02 the delta is 0.5 × 5 × 0.02 = 0.05. Values under 1 are raised to 1, so
                // the divisor is never zero.
                float percentPerMinute = 100f / Mathf.Max(1f, (float)s_timeToMaxValue.GetValue(s_timeToMax, null));
                // The delta and the current cap are passed together to ApplyHeatDelta.
                float cap = (float)s_cap.Invoke(__instance, null);
                // Shared argument array: no allocation per call.
                s_args[0] = rate * percentPerMinute * dt;
                s_args[1] = cap;
                s_apply.Invoke(__instance, s_args);
            }
            catch (Exception e)
            {
                // Only the first failure is logged; later ones are dropped silently.
                if (!s_warned) { s_warned = true; TorchWarmthPlugin.Log.LogWarning("Held torch summer heat failed: " + e.Message); }
            }
        }

        private static readonly object[] s_args = new object[2];
    }

    // Reads the player's shown hand items and equipped items through private fields.
    internal static class HeldItem
    {
        internal static GameObject RightHand(Player p) { return Shown(p, s_right); }
        internal static GameObject LeftHand(Player p) { return Shown(p, s_left); }

        /// <summary>
        /// Returns null when the player, either reflected field or the visual-equipment object is
        /// missing.
        /// </summary>
        static GameObject Shown(Player p, FieldInfo hand)
        {
            if (p == null || s_vis == null || hand == null) return null;
            object visual = s_vis.GetValue(p);
            if (visual == null) return null;
            return hand.GetValue(visual) as GameObject;
        }

        /// <summary>
        /// True when t lies under either hand's shown item.
        /// </summary>
        internal static bool IsHeld(Player p, Transform t)
        {
            if (t == null) return false;
            GameObject right = RightHand(p);
            GameObject left = LeftHand(p);
            return (right != null && t.IsChildOf(right.transform)) || (left != null && t.IsChildOf(left.transform));
        }

        // True when a torch is equipped in either hand.
        internal static bool HoldingTorch(Player p)
        {
            // Both item fields must resolve, or this reports that no torch is held.
            if (p == null || s_rightItem == null || s_leftItem == null) return false;
            // This reads the equipped item data rather than the shown hand objects.
            return IsTorch(s_rightItem.GetValue(p) as ItemDrop.ItemData) || IsTorch(s_leftItem.GetValue(p) as ItemDrop.ItemData);
        }

        static bool IsTorch(ItemDrop.ItemData i)
        {
            return i != null && i.m_shared != null && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch;
        }

        /// <summary>
        /// These fields are resolved when the class first initialises; each may be null, and every
        /// reader checks for that.
        /// </summary>
        private static FieldInfo s_vis = AccessTools.Field(typeof(Humanoid), "m_visEquipment");
        private static FieldInfo s_right = AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");
        private static FieldInfo s_left = AccessTools.Field(typeof(VisEquipment), "m_leftItemInstance");
        private static FieldInfo s_rightItem = AccessTools.Field(typeof(Humanoid), "m_rightItem");
        private static FieldInfo s_leftItem = AccessTools.Field(typeof(Humanoid), "m_leftItem");
    }
}
