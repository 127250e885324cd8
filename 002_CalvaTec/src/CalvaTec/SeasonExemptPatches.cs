/*
 * Harmony patches that feed and apply the exemption. Awake patches on plants, pickables and trees,
 * plus Piece.SetCreator, register spots, and Plant.Grow carries the planter from the plant to what
 * it grows into. SetProfile records the menu profile's id, and ZNet.Update drives the
 * once-a-second Tick. Seasons' ignored-position check, its food, stamina and rested multipliers,
 * and its heat effects are then overridden for exempt spots or for the exempt local player. The
 * patches aimed at Seasons types find their targets by name, and Prepare skips them when the
 * targets are absent.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    /// <summary>
    /// Register treats a Plant as not yet grown and clears its spot; the grown result is recorded
    /// through Mark instead.
    /// </summary>
    [HarmonyPatch(typeof(Plant), "Awake")]
    internal static class Plant_Awake_SeasonExempt
    {
        private static void Postfix(Plant __instance)
        {
            try { SeasonExempt.Register(__instance); }
            catch (System.Exception ex) { PrireTo.Quiet.Once("SeasonExempt: Plant_Awake_SeasonExempt.Postfix", ex); }
        }
    }

    [HarmonyPatch(typeof(Pickable), "Awake")]
    internal static class Pickable_Awake_SeasonExempt
    {
        /// <summary>
        /// High priority runs this postfix ahead of normal-priority postfixes on the same method.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static void Postfix(Pickable __instance)
        {
            try { SeasonExempt.Register(__instance); }
            catch (System.Exception ex) { PrireTo.Quiet.Once("SeasonExempt: Pickable_Awake_SeasonExempt.Postfix", ex); }
        }
    }

    [HarmonyPatch(typeof(Piece), "SetCreator")]
    internal static class Piece_SetCreator_SeasonExempt
    {
        private static void Postfix(Piece __instance)
        {
            try
            {
                // Re-registers once a creator is set, since PlanterOf falls back to the creator
                // id. A plant is checked first, and a pickable only when there is no plant.
                if (__instance == null) return;
                Plant plant = __instance.GetComponent<Plant>();
                if (plant != null)
                {
                    SeasonExempt.Register(plant);
                    return;
                }
                Pickable pickable = __instance.GetComponent<Pickable>();
                if (pickable != null) SeasonExempt.Register(pickable);
            }
            catch (System.Exception ex) { PrireTo.Quiet.Once("SeasonExempt: Piece_SetCreator_SeasonExempt.Postfix", ex); }
        }
    }

    [HarmonyPatch(typeof(Plant), "Grow")]
    internal static class Plant_Grow_SeasonExempt
    {
        /// <summary>
        /// The planter is read before Grow runs and passed through __state, because the Postfix
        /// sees only the grown object. A failure leaves 0, which makes the Postfix skip.
        /// </summary>
        private static void Prefix(Plant __instance, out long __state)
        {
            __state = 0;
            try { __state = SeasonExempt.PlanterOf(__instance.GetComponent<ZNetView>()); }
            catch (System.Exception ex) { PrireTo.Quiet.Once("SeasonExempt: Plant_Grow_SeasonExempt.Prefix", ex); }
        }

        private static void Postfix(GameObject __result, long __state)
        {
            try
            {
                if (__result != null && __state != 0) SeasonExempt.Mark(__result, __state);
            }
            catch (System.Exception ex) { PrireTo.Quiet.Once("SeasonExempt: Plant_Grow_SeasonExempt.Postfix", ex); }
        }
    }

    [HarmonyPatch(typeof(TreeBase), "Awake")]
    internal static class TreeBase_Awake_SeasonExempt
    {
        /// <summary>
        /// Same early ordering as the pickable patch.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static void Postfix(TreeBase __instance)
        {
            try { SeasonExempt.Register(__instance); }
            catch (System.Exception ex) { PrireTo.Quiet.Once("SeasonExempt: TreeBase_Awake_SeasonExempt.Postfix", ex); }
        }
    }

    [HarmonyPatch(typeof(Game), "SetProfile")]
    internal static class Game_SetProfile_SeasonExempt
    {
        /// <summary>
        /// Finds the chosen profile by filename in the start screen's profile list. The id is reset
        /// to 0 first, so an unmatched name leaves the menu profile not exempt.
        /// </summary>
        private static void Postfix(string filename)
        {
            try
            {
                SeasonExempt.MenuPlayerId = 0;
                List<PlayerProfile> profiles = FejdStartup.instance != null && s_profiles != null
                    ? s_profiles.GetValue(FejdStartup.instance) as List<PlayerProfile>
                    : null;
                if (profiles == null) return;

                foreach (PlayerProfile profile in profiles)
                {
                    if (profile != null && profile.GetFilename() == filename)
                    {
                        SeasonExempt.MenuPlayerId = profile.GetPlayerID();
                        return;
                    }
                }
            }
            catch (System.Exception ex) { PrireTo.Quiet.Once("SeasonExempt: Game_SetProfile_SeasonExempt.Postfix", ex); }
        }

        private static readonly FieldInfo s_profiles = AccessTools.Field(typeof(FejdStartup), "m_profiles");
    }

    [HarmonyPatch(typeof(ZNet), "Update")]
    internal static class ZNet_Update_SeasonExempt
    {
        /// <summary>
        /// The patch is applied only when ZNet has a method named Update.
        /// </summary>
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(ZNet), "Update") != null;
        }

        private static void Postfix(ZNet __instance)
        {
            try { SeasonExempt.Tick(__instance); }
            catch (System.Exception ex) { PrireTo.Quiet.Once("SeasonExempt: ZNet_Update_SeasonExempt.Postfix", ex); }
        }
    }

    /// <summary>
    /// Don't-touch list for Seasons, at <c>Seasons.Seasons.IsIgnoredPosition(Vector3)</c>:
    /// an exempt spot answers true.
    /// </summary>
    [HarmonyPatch]
    internal static class Seasons_IsIgnoredPosition_SeasonExempt
    {
        private static bool Prepare()
        {
            return TargetMethod() != null;
        }

        private static MethodBase TargetMethod()
        {
            System.Type t = AccessTools.TypeByName("Seasons.Seasons");
            return t != null ? AccessTools.Method(t, "IsIgnoredPosition", new System.Type[] { typeof(Vector3) }) : null;
        }

        /// <summary>
        /// Only turns false into true; a position Seasons already ignores is never changed back.
        /// </summary>
        private static void Postfix(Vector3 position, ref bool __result)
        {
            if (!__result && SeasonExempt.IgnoreNow(position)) __result = true;
        }
    }

    /// <summary>
    /// Exempt players are also exempt from season-derived food, stamina and rested multipliers.
    /// </summary>
    [HarmonyPatch]
    internal static class SeasonState_Multipliers_SeasonExempt
    {
        /// <summary>
        /// Collects every float-returning method with those names declared on SeasonState; an empty
        /// list makes Prepare skip the whole patch.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            System.Collections.Generic.List<MethodBase> list = new System.Collections.Generic.List<MethodBase>();
            System.Type t = AccessTools.TypeByName("Seasons.SeasonState");
            if (t != null)
                foreach (string name in new string[] { "GetFoodDrainMultiplier", "GetStaminaDrainMultiplier", "GetRestedBuffDurationMultiplier" })
                    foreach (MethodInfo m in AccessTools.GetDeclaredMethods(t))
                        if (m.Name == name && m.ReturnType == typeof(float)) list.Add(m);
            return list;
        }

        private static bool Prepare()
        {
            foreach (MethodBase _ in TargetMethods()) return true;
            return false;
        }

        private static void Postfix(ref float __result)
        {
            // Forces the neutral 1 whenever the local player is exempt; otherwise Seasons' value
            // stands.
            if (__result != 1f && SeasonExempt.LocalExempt) __result = 1f;
        }
    }

    /// <summary>
    /// Keeps summer heat and overheat off the local player while exempt or in look-only mode.
    /// </summary>
    [HarmonyPatch(typeof(SEMan), "AddStatusEffect", new System.Type[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
    internal static class SEMan_AddStatusEffect_SeasonExempt
    {
        // Stable name hashes the effects are matched by; RefreshLookOnlyPlayer uses them as well.
        internal static readonly int SeasonHash = StringExtensionMethods.GetStableHashCode("Season");
        internal static readonly int SummerHeatHash = StringExtensionMethods.GetStableHashCode("SummerHeat");
        internal static readonly int OverheatHash = StringExtensionMethods.GetStableHashCode("Overheat");

        internal static bool IsSeasonal(int h)
        {
            return h == SummerHeatHash || h == OverheatHash;
        }

        // Returning false skips the original and hands back a null effect. Only summer heat and
        // overheat are blocked, and only while the local player is exempt or look-only mode is on.
        // If the m_character field cannot be found, nothing is blocked.
        private static bool Prefix(SEMan __instance, int nameHash, ref StatusEffect __result)
        {
            if (!IsSeasonal(nameHash) || s_character == null || (!SeasonExempt.LocalExempt && !SeasonsLookOnly.Active))
                return true;
            // Only the local player's own status effects are blocked.
            if (!object.ReferenceEquals(s_character.GetValue(__instance), Player.m_localPlayer))
            {
                return true;
            }
            __result = null;
            return false;
        }

        private static readonly FieldInfo s_character = AccessTools.Field(typeof(SEMan), "m_character");
    }
}
