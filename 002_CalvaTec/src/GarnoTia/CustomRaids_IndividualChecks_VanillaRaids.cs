// Raid Director guard patch for the CustomRaids RaidFrequencyOverhaul plugin.
//
// A PREFIX returning false skips the original UpdateIndividualRandomEvents
// while the director stands CustomRaids down; otherwise the original runs
// normally.
using System.Reflection;
using HarmonyLib;

namespace GarnoTia
{
    /// <summary>
    /// Harmony calls Prepare first; returning false skips this class, so the patch is inert when
    /// CustomRaids is absent.
    /// </summary>
    [HarmonyPatch]
    internal static class CustomRaids_IndividualChecks_VanillaRaids
    {
        private static MethodBase s_target;

        private static bool Prepare()
        {
            System.Type type = AccessTools.TypeByName(
                "Valheim.CustomRaids.RaidFrequencyOverhaul.RaidFrequencyOverhaul");
            if (type != null)
            {
                MethodInfo[] methods = AccessTools.GetDeclaredMethods(type).ToArray();
                foreach (MethodInfo m in methods)
                {
                    // The first bool-returning overload with this name wins; others are left
                    // unpatched.
                    if (m.Name == "UpdateIndividualRandomEvents" && m.ReturnType == typeof(bool))
                    {
                        s_target = m;
                        break;
                    }
                }
            }
            // One or zero, recording whether the target was found.
            RaidGuard.CustomTargets = s_target != null ? 1 : 0;
            return s_target != null;
        }

        private static MethodBase TargetMethod()
        {
            return s_target;
        }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(ref bool __result)
        {
            if (!RaidGuard.CustomRaidsStandDown)
            {
                return true; // original runs
            }
            // Runs first and reports true to callers while skipping the original.
            __result = true;
            return false; // original does not run
        }
    }
}
