// Build staging only (SmallFolders): other parts' classes that the small folders call, until their files come in.
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace AlbeVik
{
    internal static class WaterPieces
    {
        internal static readonly float[] Sizes = { 2f, 4f, 8f };
        internal static GameObject Prefab(int i) { return null; }
    }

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
    internal static class SeasonsLookOnly
    {
        internal static bool Active { get { return false; } }
    }

    internal static class SeasonExempt
    {
        internal static bool LocalExempt { get { return false; } }
    }

    internal static class TorchRain
    {
        internal static bool IsSnowing() { return false; }
    }
}

namespace ObriRen
{
    internal static class ShipsLookOnly
    {
        internal static bool HideLoadHud { get { return false; } }
    }
}

namespace PrireTo
{
    internal static class ArchTab
    {
        internal static bool Enabled { get { return false; } }
        internal static bool Tab(out Piece.PieceCategory cat) { cat = Piece.PieceCategory.Misc; return false; }
        internal static bool Existing(string name, out Piece.PieceCategory cat) { cat = Piece.PieceCategory.BuildingWorkbench; return false; }
    }

    internal static class ModSplit
    {
        internal static List<string> FamilyNames(string guid) { return new List<string>(); }
    }
}

namespace IxteVel
{
    internal static class PetShips
    {
        internal static float KgOn(Ship ship) { return 0f; }
    }
}
