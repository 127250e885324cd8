/*
 * Holds the switches and reflected handles for a Harmony prefix on a CanUseControllerContainer
 * method whose types are found by name at runtime. LightkeeperOwnership resolves the controller
 * type and its m_nview field once, and the patch's Prepare resolves the target method. Prepare
 * turns the patch off when any of these handles is missing or the method does not return bool.
 * While active, the prefix reads the controller's view from the first argument and decides from
 * its ownership whether the original runs.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace CalvaTec
{
    internal static class LightkeeperOwnership
    {
        /// <summary>
        /// Bypass suspends the prefix without unpatching it; s_logged limits the info message to
        /// one line per process.
        /// </summary>
        internal static bool Bypass;
        internal static bool s_logged;

        internal static bool On
        {
            get
            {
                PrireTo.Balance balance = PrireTo.Balance.Current;
                // With no balance loaded this reads as true, so ownership keeping is on by
                // default.
                return balance == null || balance.LightkeeperKeepOwnership;
            }
        }

        internal static readonly Type ControllerType = AccessTools.TypeByName("LightController.FireController");
        /// <summary>
        /// This is null when the controller type is absent, and Prepare then skips the patch.
        /// </summary>
        internal static readonly FieldInfo NviewField = ControllerType != null ? AccessTools.Field(ControllerType, "m_nview") : null;
    }

    // When the controller's ZNetView is owned by another player, CanUseControllerContainer answers
    // false and the original is skipped; in every other case the original runs.
    [HarmonyPatch]
    internal static class Lightkeeper_KeepOwnership
    {
        private static MethodBase s_target;

        private static bool Prepare()
        {
            Type svc = LightkeeperWood.ServiceType;
            Type ctrl = LightkeeperOwnership.ControllerType;
            s_target = svc != null && ctrl != null
                ? AccessTools.Method(svc, "CanUseControllerContainer", new[] { ctrl })
                : null;
            // Harmony calls Prepare before TargetMethod, so returning false here keeps
            // TargetMethod from ever handing Harmony a null target.
            return s_target != null && LightkeeperOwnership.NviewField != null && ((MethodInfo)s_target).ReturnType == typeof(bool);
        }

        private static MethodBase TargetMethod() { return s_target; }

        private static bool Prefix(object[] __args, ref bool __result)
        {
            try
            {
                // The first argument is the controller instance, whose m_nview is read by
                // reflection below.
                if (LightkeeperOwnership.Bypass || !LightkeeperOwnership.On || __args == null || __args.Length < 1 || __args[0] == null) return true;

                // unowned, invalid or owned by this player: the original decides
                ZNetView view = LightkeeperOwnership.NviewField.GetValue(__args[0]) as ZNetView;
                if (view == null || !view.IsValid() || !view.HasOwner() || view.IsOwner()) return true;

                if (!LightkeeperOwnership.s_logged) { LightkeeperOwnership.s_logged = true; QualityOfLifePlugin.Log.LogInfo("Lightkeeper: kept ownership with the player who has it open"); }
                __result = false;
                return false;
            }
            catch (Exception ex) { PrireTo.Quiet.Once("LightkeeperOwnership: CanUseControllerContainer", ex); return true; }
        }
    }
}
