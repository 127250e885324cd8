// Build staging only: other parts' own classes that PrireTo (ModSplit, ArchTabTest, ModLabelsTest) reads,
// until their files come in. Each entry goes when the file that declares it comes into the build.
using System.Collections.Generic;
using UnityEngine;

namespace CalvaTec
{
    internal sealed class FenceSpec { internal readonly string Name; }
    internal static class FenceSizes { internal static bool Enabled { get { return false; } } internal static readonly FenceSpec[] Specs = new FenceSpec[0]; }
    internal sealed class GrandSpec { internal readonly string Name; }
    internal static class GrandGates { internal static bool Enabled { get { return false; } } internal static readonly GrandSpec[] Specs = new GrandSpec[0]; }
    internal sealed class BeamSpec { internal readonly string Name; }
    internal static class Beam67 { internal static readonly BeamSpec[] Specs = new BeamSpec[0]; }
    internal static class HeavyGateWood { internal static bool Enabled { get { return false; } } }
    internal static class DoorCategory
    {
        internal static bool IsDoor(Piece p) { return false; }
        internal static List<PieceTable> Tables() { return new List<PieceTable>(); }
    }
}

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

