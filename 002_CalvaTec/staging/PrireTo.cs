// Build staging only: other parts' own classes that PrireTo (ModSplit, ArchTabTest, ModLabelsTest) reads,
// until their files come in. Each entry goes when the file that declares it comes into the build.
using System.Collections.Generic;
using UnityEngine;

namespace AlbeVik
{
    internal static class SmoothTool { internal static readonly string[] WaterToolNames = new string[0]; }
    internal static class WaterPieces
    {
        internal static readonly string[] Names = new string[0];
        internal static readonly float[] Sizes = { 2f, 4f, 8f };
        internal static GameObject Prefab(int i) { return null; }
    }
}

