// Build staging only: other parts' own classes that CalvaTec part b (PhotoMap, the clock) reads,
// until their files come in. Each entry goes when the file that declares it comes into the build.
using UnityEngine;

namespace CalvaTec
{
    sealed class PhotoTile { public int X, Y, Hash, Sig, Season; public long Stamp; public byte[] Jpg; public bool Mine; }
    sealed class PhotoIdx { public long Stamp; public int Hash, Sig, Season; }
    sealed class PhotoSrv { public int X, Y, Hash, Len, Sig, Season; public long Stamp, Rev; }
    sealed class PhotoZone
    {
        public int Sig, Count;
        public bool HaveSig;
        public string Reason;
        public float ReadySince = -1f, CapturedAt = -1f, SigAt = -1f;
        public int AckCode = -1;
    }
    internal class SE_ZalneNexClock : StatusEffect
    {
        internal static SE_ZalneNexClock Make() { return ScriptableObject.CreateInstance<SE_ZalneNexClock>(); }
    }
}

namespace CalvaTec
{
    internal static class LightkeeperOwnership
    {
        internal static bool Bypass;
        internal static bool On { get { return false; } }
        internal static readonly System.Type ControllerType = HarmonyLib.AccessTools.TypeByName("LightController.FireController");
    }

    internal static class TarMap { internal static int Force = -1; }

    internal static partial class SeasonExempt { internal static long PlanterOf(ZNetView nv) { return 0L; } }

    internal static partial class SeasonsLookOnly
    {
        internal static bool ReflectionReady() { return false; }
        internal static double Walk(double from, double to, System.Func<string, double> weight, out double onSeconds) { onSeconds = to - from; return to - from; }
        internal static bool IsProtected(Component c) { return false; }
        internal static float SeasonGrowth(string season) { return 1f; }
        internal static string CurrentSeason() { return ""; }
        internal static float MeanGrowth() { return 1f; }
        internal static double SeasonOffSeconds(double from, double to, string season) { return 0.0; }
        internal static double SecondsToGrow(double work, System.Func<string, double> rate) { return work; }
    }
}

namespace AlbeVik
{
    internal static partial class SenderCheck { internal static bool Trusted(long sender) { return true; } }
    internal static class DigDepth { internal static float Depth() { return 8f; } }
}

namespace SelvaVo
{
    internal static partial class AutoTest
    {
        internal static bool KeepMap;
    }
}
