// Raid Director guard patches for the PersistentRaids plugin.
// While the director stands PersistentRaids down, its rule check reports
// inactive and its hooks and cap loops are skipped.
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace GarnoTia
{
    /// <summary>
    /// Forces CreatureRules.RulesActive to report false while PersistentRaids is stood down; the
    /// patch applies only when that type and method are found at load.
    /// </summary>
    [HarmonyPatch]
    internal static class PersistentRaids_RulesActive_VanillaRaids
    {
        /// <summary>
        /// Set by Prepare and returned by TargetMethod; null when nothing matched.
        /// </summary>
        private static MethodBase s_target;

        private static bool Prepare()
        {
            System.Type type = AccessTools.TypeByName(
                "Cjayride.PersistentRaids.CreatureRules");
            if (type != null)
            {
                MethodInfo[] methods = AccessTools.GetDeclaredMethods(type).ToArray();
                foreach (MethodInfo m in methods)
                {
                    // Takes the first declared parameterless bool method named RulesActive; if the
                    // type is absent or no method matches, s_target stays null.
                    if (m.Name == "RulesActive" && m.ReturnType == typeof(bool)
                        && m.GetParameters().Length == 0)
                    {
                        s_target = m;
                        break;
                    }
                }
            }
            // Publishes 1 or 0 as the count of matched targets; returning false tells Harmony to
            // skip this patch class, so a missing PersistentRaids leaves nothing patched.
            RaidGuard.PersistentRulesTargets = s_target != null ? 1 : 0;
            return s_target != null;
        }

        private static MethodBase TargetMethod()
        {
            return s_target;
        }

        /// <summary>
        /// The original always runs here; Priority.Last places this postfix after other postfixes
        /// of normal priority, so their result is overwritten with false.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ref bool __result)
        {
            if (RaidGuard.PersistentStandDown)
            {
                __result = false;
            }
        }
    }

    // PersistentRaids' void hooks on random events and event creatures.
    // Each is skipped while the director stands PersistentRaids down.
    [HarmonyPatch]
    internal static class PersistentRaids_VoidHooks_VanillaRaids
    {
        /// <summary>
        /// Filled by Prepare through Add and handed to Harmony by TargetMethods; every entry gets
        /// the same Prefix.
        /// </summary>
        private static readonly List<MethodBase> s_targets = new List<MethodBase>();

        private static bool Prepare()
        {
            // Clearing first keeps a repeated Prepare call from adding the same methods twice.
            s_targets.Clear();
            Add("Cjayride.PersistentRaids.PatchStartRandomEvent", "Prefix");
            Add("Cjayride.PersistentRaids.PatchSetRandomEvent", "Postfix");
            Add("Cjayride.PersistentRaids.PatchEventFixedUpdate", "Postfix");
            Add("Cjayride.PersistentRaids.PatchRandomEventUpdate", "Prefix");
            Add("Cjayride.PersistentRaids.PatchMonsterUpdateAI", "Postfix");
            Add("Cjayride.PersistentRaids.PatchMonsterAwake", "Postfix");
            Add("Cjayride.PersistentRaids.PatchSetEventCreature", "Postfix");
            // With all seven types found, the count is 7; with none, it is 0 and the class is not
            // patched.
            RaidGuard.PersistentVoidTargets = s_targets.Count;
            return s_targets.Count > 0;
        }

        private static void Add(string type, string name)
        {
            System.Type t = AccessTools.TypeByName(type);
            if (t == null)
            {
                return;
            }
            MethodInfo[] methods = AccessTools.GetDeclaredMethods(t).ToArray();
            foreach (MethodInfo m in methods)
            {
                // Matches on name and void return only, so with overloads the first declared match
                // wins; a missing type or method just adds nothing.
                if (m.Name == name && m.ReturnType == typeof(void))
                {
                    s_targets.Add(m);
                    break;
                }
            }
        }

        private static IEnumerable<MethodBase> TargetMethods()
        {
            return s_targets;
        }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix()
        {
            // Returning false skips the hooked method; since the targets return void, no result
            // needs setting.
            return !RaidGuard.PersistentStandDown;
        }
    }

    // PersistentRaids' cap loops (CapService.EnforceCap and Plugin.TickCap).
    // Blocked EnforceCap calls are counted (CapBlocked).
    [HarmonyPatch]
    internal static class PersistentRaids_Cap_VanillaRaids
    {
        private static readonly List<MethodBase> s_targets = new List<MethodBase>();

        private static bool Prepare()
        {
            s_targets.Clear();
            Add("Cjayride.PersistentRaids.CapService", "EnforceCap");
            Add("Cjayride.PersistentRaids.Plugin", "TickCap");
            RaidGuard.PersistentCapTargets = s_targets.Count;
            // The count can be 0, 1 or 2, depending on which of the two types and methods exist.
            return s_targets.Count > 0;
        }

        private static void Add(string type, string name)
        {
            System.Type t = AccessTools.TypeByName(type);
            if (t == null)
            {
                return;
            }
            MethodInfo[] methods = AccessTools.GetDeclaredMethods(t).ToArray();
            foreach (MethodInfo m in methods)
            {
                // Unlike the void hooks, these targets must also take no parameters.
                if (m.Name == name && m.ReturnType == typeof(void)
                    && m.GetParameters().Length == 0)
                {
                    s_targets.Add(m);
                    break;
                }
            }
        }

        private static IEnumerable<MethodBase> TargetMethods()
        {
            return s_targets;
        }

        /// <summary>
        /// Priority.First puts the stand-down check ahead of other prefixes on EnforceCap or
        /// TickCap.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(MethodBase __originalMethod)
        {
            if (!RaidGuard.PersistentStandDown)
            {
                return true;
            }
            // Harmony supplies the patched method; only blocked EnforceCap calls raise CapBlocked,
            // while TickCap is skipped without counting.
            if (__originalMethod != null && __originalMethod.Name == "EnforceCap")
            {
                RaidGuard.CapBlocked++;
            }
            return false;
        }
    }

    // PersistentRaids' boolean script prefixes, skipped while the director
    // stands PersistentRaids down.
    [HarmonyPatch]
    internal static class PersistentRaids_BoolHooks_VanillaRaids
    {
        private static readonly List<MethodBase> s_targets = new List<MethodBase>();

        private static bool Prepare()
        {
            s_targets.Clear();
            Add("Cjayride.PersistentRaids.PatchMoveAwayAndDespawn");
            Add("Cjayride.PersistentRaids.PatchMonsterHuntPlayer");
            Add("Cjayride.PersistentRaids.PatchSetAlerted");
            Add("Cjayride.PersistentRaids.PatchSetHuntPlayer");
            Add("Cjayride.PersistentRaids.PatchFlee");
            Add("Cjayride.PersistentRaids.PatchSetDespawnInDay");
            // Reaches 6 when every listed type has a matching method; 0 disables the class.
            RaidGuard.PersistentBoolTargets = s_targets.Count;
            return s_targets.Count > 0;
        }

        private static void Add(string type)
        {
            System.Type t = AccessTools.TypeByName(type);
            if (t == null)
            {
                return;
            }
            MethodInfo[] methods = AccessTools.GetDeclaredMethods(t).ToArray();
            foreach (MethodInfo m in methods)
            {
                // Each listed type contributes at most its first declared bool method named
                // Prefix.
                if (m.Name == "Prefix" && m.ReturnType == typeof(bool))
                {
                    s_targets.Add(m);
                    break;
                }
            }
        }

        private static IEnumerable<MethodBase> TargetMethods()
        {
            return s_targets;
        }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(ref bool __result)
        {
            if (!RaidGuard.PersistentStandDown)
            {
                return true;
            }
            // The target is skipped and whatever calls it sees true as its result.
            __result = true;
            return false;
        }
    }
}
