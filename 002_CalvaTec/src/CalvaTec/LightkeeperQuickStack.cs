using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // Lightkeeper caches take no part in QuickStackStore's area
    // Quick Stack / Restock.
    //
    // Implementation: Harmony gate on QuickStackStore.AreaStackRestockHelper
    //   ShouldAffectNonOwnerContainer(Container, long, bool)
    // If the helper or the method is not found, the gate stays off and the
    // standard QuickStackStore behaviour is untouched.
    internal static class LightkeeperQuickStack
    {
        /// <summary>
        /// Matched against Utils.GetPrefabName, which drops the "(Clone)" suffix of an instance.
        /// </summary>
        internal const string LightkeeperPrefab =
            "FireController";
        internal const string LightkeeperName = "$tag_lightkeeper_name_bal";

        // Test hook: turns the gate off.
        internal static bool Bypass;

        internal static bool On
        {
            get
            {
                PrireTo.Balance b =
                    PrireTo.Balance.Current;
                // With no balance loaded the gate is on by default.
                return b == null || b.LightkeeperNoAreaStack;
            }
        }

        // Matched by prefab name or by display name.
        internal static bool IsLightkeeper(Container c)
        {
            if (c == null || c.gameObject == null) return false;
            return Utils.GetPrefabName(c.gameObject) == LightkeeperPrefab
                || c.m_name == LightkeeperName;
        }

        // Null when QuickStackStore is not loaded or has moved the helper;
        // the gate then stays off.
        internal static readonly Type HelperType =
            AccessTools.TypeByName("QuickStackStore.AreaStackRestockHelper");
    }

    [HarmonyPatch]
    internal static class QuickStack_AreaGate_Lightkeeper
    {
        private static MethodBase s_target;

        /// <summary>
        /// Returning false makes Harmony skip this patch entirely when the helper or method is
        /// missing.
        /// </summary>
        private static bool Prepare()
        {
            Type helper = LightkeeperQuickStack.HelperType;
            s_target = helper != null
                ? AccessTools.Method(helper, "ShouldAffectNonOwnerContainer",
                    new[] { typeof(Container), typeof(long), typeof(bool) })
                : null;
            // Prefix writes __result as a bool, so any other return type would make the patch
            // invalid.
            return s_target != null && ((MethodInfo)s_target).ReturnType == typeof(bool);
        }

        private static MethodBase TargetMethod() { return s_target; }

        /// <summary>
        /// __0 is the first argument by position, so the patch does not depend on the helper's
        /// parameter names.
        /// </summary>
        private static bool Prefix(Container __0, ref bool __result)
        {
            try
            {
                if (LightkeeperQuickStack.Bypass
                 || !LightkeeperQuickStack.On
                 || !LightkeeperQuickStack.IsLightkeeper(__0))
                    return true;

                // Lightkeeper caches never take part in AREA Quick Stack /
                // Restock.
                __result = false;
                // Skips the original, so its result is always false for these caches.
                return false;
            }
            catch (Exception e)
            {
                PrireTo.Quiet.Once("LightkeeperQuickStack: gate", e);
                // On any error the original runs, so a fault here leaves QuickStackStore as it
                // was.
                return true;
            }
        }
    }
}
