// Build staging only: other parts' own classes that the drinks and ships folders call, until their files come in.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SelvaVo
{
    internal static partial class AutoTest
    {
        internal static void TeleportNow(Player p, Vector3 pos, Quaternion rot, bool distant) { p.TeleportTo(pos, rot, distant); }
    }
}

namespace CalvaTec
{
    internal static partial class SeasonsLookOnly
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
