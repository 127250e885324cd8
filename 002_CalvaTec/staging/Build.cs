// Build staging only (Build part): other parts' own classes that the piece, fire and star files call,
// with plain bodies. Each entry goes when the file that declares it comes into the build.
using System;
using UnityEngine;

namespace CalvaTec
{
    internal static class WarStars
    {
        internal static bool TryApply(TalsaVan.StarCfg c, SpawnSystem.SpawnData d, Vector3 pos, ref TalsaVan.StarCtx.Saved state) { return false; }
    }

    internal static class CharacterDrop_DropRates
    {
        internal static bool TestNoItemMult;
        internal static float RareBelow { get { return 0.5f; } }
        internal static int Stars(int level) { return Math.Max(0, level - 1); }
        internal static float CommonFactor(int stars) { return 1f; }
        internal static float RareFactor(int stars) { return 1f; }
        internal static float RaidCut(int stars) { return 1f; }
        internal static bool IsRare(CharacterDrop.Drop d, float rareBelow) { return false; }
        internal static bool IsFixed(string item) { return false; }
        internal static float ItemMultConfigured(string creature, string item) { return 1f; }
        internal static int VanillaMult(int level) { return level; }
    }

    internal static class CharacterDrop_RaidDrops
    {
        internal static bool IsRaidCreature(GameObject go) { return false; }
    }
}
