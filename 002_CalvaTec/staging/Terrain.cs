// Build staging only (terrain part): own classes of other parts' folders that the terrain files use.
// Each entry goes when the file that declares it comes into the build.
namespace SelvaVo
{
    internal static partial class AutoTest
    {
        internal static bool Enabled { get { return false; } }
    }

    internal static class FejdStartup_Start_AutoTest { }
    internal static class Player_OnSpawned_AutoTest { }
}

namespace PrireTo
{
    internal static partial class ModSplit
    {
        internal static void RegisterOnly(HarmonyLib.Harmony h, BepInEx.Logging.ManualLogSource log, string pluginName, string host) { }
    }
}

namespace PrireTo
{
    internal static partial class SafetyNet
    {
        internal static void Run(string guid, ObjectDB db, System.Action body) { body(); }
    }
}

namespace CalvaTec
{
    internal static partial class SeasonExempt
    {
        internal static bool Any { get { return false; } }
        internal static bool LocalExempt { get { return false; } }
        internal static bool IsExempt(long playerId) { return false; }
    }

    internal static partial class SeasonsLookOnly
    {
        internal static bool Active { get { return false; } }
    }

    internal static partial class RunicLink
    {
        internal static bool PadSwap(UnityEngine.GameObject go, Player p) { return false; }
    }
}
