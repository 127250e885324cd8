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

    internal sealed class MapRevealCfg { public float SeaY = 30f, TopY = 400f; }

    internal static class MapReveal
    {
        internal static bool TestOn; internal static float TestY;
        internal static bool TestShip, TestNight, TestInterior;
        internal static int TestWeather;
        internal static MapRevealCfg TestCfg;
        internal static System.Collections.Generic.HashSet<long> TestListed;
        internal static int Applied;
        internal static float VanillaRadius { get { return 0f; } }
        internal static float Radius(MapRevealCfg c, float vanilla, float y, bool ship, bool night, int weather, bool exempt) { return vanilla; }
        internal static bool IsExempt(long id, MapRevealCfg c) { return false; }
    }

    internal static class Minimap_UpdateMap_ZoomCloser
    {
        internal static float Factor { get { return 1f; } }
        internal static float Original = -1f;
        internal static void Apply(Minimap mm) { }
    }

    internal static class CraftyBoxTest
    {
        internal static GameObject Place(GameObject pf, Vector3 at, Player p) { return null; }
        internal static void Quiet(GameObject lk) { }
        internal static void Remove(GameObject go) { }
        internal static int Held(Container c, string item) { return 0; }
        internal static int Stash(Inventory inv, string item, System.Collections.Generic.List<ItemDrop.ItemData> kept) { return 0; }
        internal static string Unstash(Inventory inv, System.Collections.Generic.List<ItemDrop.ItemData> kept) { return ""; }
    }

    internal static class TarMap { internal static int Force = -1; }

    internal static class DayText { internal static string Days(double seconds) { return (seconds / 1800.0).ToString("0.#") + " days"; } }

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
    internal static class SenderCheck { internal static bool Trusted(long sender) { return true; } }
    internal static class DigDepth { internal static float Depth() { return 8f; } }
}

namespace SelvaVo
{
    internal static partial class AutoTest
    {
        internal static bool KeepInventory;
        internal static bool KeepMap;
    }
}
