using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace CalvaTec
{
    // [planbuild] no_free_build: a blueprint placed in PlanBuild's Direct (free) mode is refused for every player,
    // admins included; Planned placement is unchanged.
    internal static class PlanBuildGuard
    {
        internal static int TestNoFree = -1;   // -1 = [planbuild] no_free_build, 0 = off, 1 = on (self-test)
        internal static int Refused;
        private static FieldInfo s_mode;

        internal static bool On { get { return TestNoFree >= 0 ? TestNoFree == 1 : PrireTo.BalanceExtra.Flag("planbuild", "no_free_build", true); } }

        // PlanBuild's PlacementComponent.PlaceBlueprint; null without PlanBuild.
        internal static MethodInfo PlaceMethod()
        {
            Type component = AccessTools.TypeByName("PlanBuild.Blueprints.Components.PlacementComponent");
            return component == null ? null : AccessTools.Method(component, "PlaceBlueprint");
        }

        // PlanBuild's build mode setting is on Direct.
        internal static bool Direct()
        {
            if (s_mode == null)
            {
                Type cfg = AccessTools.TypeByName("PlanBuild.Config");
                s_mode = cfg != null ? AccessTools.Field(cfg, "DefaultBuildModeConfig") : null;
            }
            ConfigEntryBase entry = s_mode != null ? s_mode.GetValue(null) as ConfigEntryBase : null;
            return entry != null && entry.BoxedValue != null && entry.BoxedValue.ToString() == "Direct";
        }
    }

    [HarmonyPatch]
    internal static class PlacementComponent_PlaceBlueprint_PlanBuildGuard
    {
        private static bool Prepare() { return PlanBuildGuard.PlaceMethod() != null; }

        private static MethodBase TargetMethod() { return PlanBuildGuard.PlaceMethod(); }

        // Runs before PlanBuild's own placement, so a refused blueprint builds nothing.
        [HarmonyPriority(Priority.High)]
        private static bool Prefix()
        {
            try
            {
                if (!PlanBuildGuard.On || !PlanBuildGuard.Direct()) return true;
                PlanBuildGuard.Refused++;
                if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Direct (free) blueprint building is off on this server - use Planned mode and add the materials.");
                return false;
            }
            catch (Exception e)
            {
                PrireTo.Quiet.Once("PlanBuild guard", e);
                return true;
            }
        }
    }
}
