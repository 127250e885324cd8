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

