// Build staging only (SelvaVo): other parts' classes that the self-test runner calls, until their files come in.
// Each entry holds only what AutoTest calls; each goes when the file that declares it is built.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CalvaTec
{
    internal sealed class LadderSixDown : MonoBehaviour { }
    internal static partial class LadderSix
    {
        internal static bool Bypass;
        internal static bool DownBypass;
                internal static bool FallResetBypass;
        internal static bool Fallback;
        internal static string LastLanding;
        internal static string LastRefusal;
        internal static bool LinecastBypass;
        internal static bool LiquidBypass;
        internal static void SyncHammer() { }
        internal static bool TemplateMissing;
    }
    internal static class GateGapTest
    {
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip) { yield break; }
        internal static IEnumerator Scan(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip, float r) { yield break; }
    }
    internal static class Plant_TimeSincePlanted_Guard
    {
        internal static bool Invalid(Plant p) { return false; }
    }
    internal static class PathSpeedTest
    {
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip) { yield break; }
    }
    internal static class NoRespawnTest
    {
        internal static System.Collections.IEnumerator Run( Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip) { yield break; }
    }
    internal static class MapRevealTest
    {
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip) { yield break; }
    }
    internal static class MapPinTest
    {
        internal static IEnumerator Run(System.Action<string> log, System.Func<string, bool, string, bool> check, System.Action<string, string> skip) { yield break; }
    }
    internal static class MapItemTest
    {
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip) { yield break; }
    }
    internal static class LightkeeperQuickStackTest
    {
        internal static IEnumerator Run( Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip, Func<float, IEnumerator> hop) { yield break; }
    }
    internal static class LightkeeperOwnershipTest
    {
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip, Func<float, IEnumerator> hop) { yield break; }
    }
    internal static class LightkeeperFuelTest
    {
        internal static System.Collections.IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip) { yield break; }
    }
    internal static class HearthWearTest
    {
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip) { yield break; }
    }
    internal static partial class BiomeGrowth
    {
        internal static float Biome(Plant p) { return default; }
        internal static float Factor(Plant p) { return default; }
        internal static bool FireWarmed(Vector3 pos) { return default; }
        internal static bool IsWarmed(Plant p, out bool greenhouse) { greenhouse = default; return default; }
        internal static bool IsWinter(string season) { return default; }
        internal static float OffSeasonMul(string season, bool warmed) { return default; }
        internal static float OffSeasonMul(Plant p, string season, bool warmed) { return default; }
        internal static double Phase(ZDO zdo) { return default; }
        internal static double Raw(ZNetView nv) { return default; }
        internal static bool ReadCheckpoint(ZDO zdo, out double t, out double prog, out double rain, out double warm) { t = default; prog = default; rain = default; warm = default; return default; }
        internal static void StampForTest(ZNetView nv, bool fresh) { }
        internal static bool TestNoCheckpoint;
        internal static bool TestReadOnly;
        internal static bool TestUnlimited;
    }
    internal static class Greenhouse
    {
        internal static bool Covers(Plant p) { return default; }
        internal static int Roof(Plant p) { return default; }
    }
    internal static class Plant_GetHoverText_Speed
    {
        internal static string Line(Plant plant, ZNetView nv) { return default; }
    }
    internal static class Plant_TimeSincePlanted_Rain
    {
        internal static void Forget(ZNetView nv) { }
        internal static float PendingForTest(ZNetView nv) { return 0f; }
        internal static double RainBanked(Plant p, ZNetView nv) { return 0d; }
    }
    internal static class Plant_HaveRoof_Greenhouse
    {
    }
    internal static class Seasons_PlantPerish_Crops
    {
        internal static bool LastSkipped;
    }
}

namespace RenbeNo
{
    internal static class CultivatorBlockTest
    {
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip) { yield break; }
    }
}

namespace CalvaTec
{
    // The drops and dropcheck self-tests read these members of the older drop design
    // (CharacterDrop_DropRates.2.cs, left out); the built CharacterDrop_DropRates.cs has none of them.
    internal static partial class CharacterDrop_DropRates
    {
        internal static bool TestIgnoreList, TestIgnoreRaidMark;
        internal static bool StackTrophyStars { get { return false; } }
        internal static float StarFactor(int level) { return 1f; }
        internal static bool VanillaCreature(GameObject go) { return false; }
    }
}

namespace CalvaTec
{
    internal static class MiniZoomTest
    {
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip) { yield break; }
    }

    internal static class PhotoMapTest
    {
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip) { yield break; }
        internal static IEnumerator RunBase(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip) { yield break; }
    }





}
