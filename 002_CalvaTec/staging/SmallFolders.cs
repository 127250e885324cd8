// Build staging only (SmallFolders): other parts' classes that the small folders call, until their files come in.
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace AlbeVik
{
    internal static class RemoteOp
    {
        internal static bool Ready { get { return false; } }
        internal static ZNetView ViewOf(TerrainComp c) { return c != null ? c.GetComponent<ZNetView>() : null; }
    }

    public class TerrainSmoothPlugin
    {
        internal static ManualLogSource Log = Logger.CreateLogSource("TerrainSmooth");
    }
}

namespace CalvaTec
{
    internal static class TorchRain
    {
        internal static bool IsSnowing() { return false; }
        internal static void Update(Fireplace fp) { }
        internal static bool IsOut(Fireplace fp) { return false; }
    }
}

