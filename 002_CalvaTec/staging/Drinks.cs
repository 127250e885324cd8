// Build staging only: other parts' own classes that the drinks and ships folders call, until their files come in.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TalriRo
{
    internal static class ZNetScene_Awake_PieceBalance
    {
        internal static readonly Dictionary<string, Piece.Requirement[]> s_costSet = new Dictionary<string, Piece.Requirement[]>();
    }
}

namespace TalsaVan
{
    internal static class StarTestUtil
    {
        internal static Action Force(string section, string key, string value) { return () => { }; }
    }
}

namespace PrileDor
{
    internal static class ShipZoomTest
    {
        internal static bool FindSea(Vector3 near, out Vector3 spot, out string why) { spot = near; why = "staging"; return false; }
    }
}

namespace FentaRix
{
    internal sealed class Cfg { internal bool Enabled; internal float SpeedPower = 2f; }

    internal static class ShipLoadCore
    {
        internal sealed class State { internal float Load, Factor = 1f, PetKg; }
        internal static Cfg GetCfg() { return null; }
        internal static State Evaluate(Ship ship) { return null; }
    }

    internal static class ShipLoad_Hover { internal static string LoadLine(Ship ship) { return null; } }
    internal static class ShipLoad_HelmHud { internal static string PanelText(Ship ship) { return null; } }
    internal static class ShipLoad_OverloadNotice { internal static bool Suppressed; }
    internal static class ShipLoad_Physics { }
}

namespace WelvoTec
{
    internal sealed class OceanCfg { internal bool Enabled, StormSlams, WaveDir; internal float StormStart; }

    internal static class OceanCore
    {
        internal static OceanCfg GetCfg() { return null; }
        internal static float Storm(OceanCfg c) { return 0f; }
        internal static float WaveSlamFactor(Ship ship, OceanCfg c) { return 1f; }
    }
}

namespace SelvaVo
{
    internal static partial class AutoTest
    {
        internal static void TeleportNow(Player p, Vector3 pos, Quaternion rot, bool distant) { p.TeleportTo(pos, rot, distant); }
    }
}

namespace CalvaTec
{
    internal static class SeasonsLookOnly
    {
        internal static bool Active { get { return false; } }
        internal static bool ForceForTest(int value) { return false; }
    }

    internal static class RaidGroup
    {
        internal static int TestSwitch = -1;
        internal static bool VanillaNow() { return false; }
        internal static void SimOnlyLookOnly() { }
        internal static void SimMixed() { }
        internal static void SimOthersOnly() { }
        internal static void SimReal() { TestSwitch = -1; }
    }
}
