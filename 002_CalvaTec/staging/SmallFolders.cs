// Build staging only (SmallFolders): other parts' classes that the small folders call, until their files come in.
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace CalvaTec
{
    internal static class TorchRain
    {
        internal static bool IsSnowing() { return false; }
        internal static void Update(Fireplace fp) { }
        internal static bool IsOut(Fireplace fp) { return false; }
    }
}

