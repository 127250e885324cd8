// Build staging only (part CalvaTecA): other parts' own classes that its files call, until their files come in.
using System;
using UnityEngine;

namespace CalvaTec
{
    // qol_ashlands_crops.cs
    internal static class AshlandsCrops
    {
        internal static readonly System.Reflection.FieldInfo GhostField = HarmonyLib.AccessTools.Field(typeof(Player), "m_placementGhost");
        internal static readonly System.Reflection.FieldInfo StatusField = HarmonyLib.AccessTools.Field(typeof(Player), "m_placementStatus");
        internal static readonly System.Reflection.MethodInfo ValidMethod = HarmonyLib.AccessTools.Method(typeof(Player), "SetPlacementGhostValid");
        internal static int TestOverride = -1;
        internal static bool Refuses(GameObject ghost, Heightmap.Biome biome) { return false; }
        internal static bool Apply(Player p, Heightmap.Biome biome) { return false; }
    }

    // RaidSize.cs
    internal static class RaidSize
    {
        internal static float LootFactor(GameObject go) { return 1f; }
    }

    // RunicStandControls.cs, RunicStand_SwapEquip_Timed.cs, RunicTransfer_Finish_Rebaseline.cs
    internal static class RunicLink
    {
        internal static bool Init() { return false; }
        internal static bool Managed(GameObject go) { return false; }
    }

    internal static class RunicStand_SwapEquip_Timed
    {
        internal static bool HasCapeSlot(ArmorStand stand) { return false; }
    }

    internal static class RunicTransfer_Finish_Rebaseline
    {
        internal static int Rebased;
        internal static bool Ready { get { return false; } }
    }

    // SmallPickables.cs
    internal static class SmallPickables
    {
        internal static string FloatDecision(int instanceId) { return null; }
    }

    // WoodResin.cs
    internal static class WoodResin
    {
        internal static float TestMult = -1f;
        internal static float Mult { get { return TestMult >= 0f ? TestMult : 1f; } }
        internal static bool Active { get { return false; } }
        internal static void Enter() { }
        internal static void Leave() { }
        internal static bool IsTreeStump(Component c) { return false; }
        internal static int Count(System.Collections.Generic.List<GameObject> list) { return 0; }
    }

    internal static class TreeBase_RPC_Damage_WoodResin { }
    internal static class TreeLog_Destroy_WoodResin { }
    internal static class DropOnDestroyed_OnDestroyed_WoodResin { }
    internal static class DropTable_GetDropList_WoodResin { }
}

namespace AlbeVik
{
    // DigFloor.2.cs
    internal static partial class SenderCheck
    {
        internal static long PlayerIdOf(long sender) { return sender; }
        internal static void Refused(long sender, string what, string why) { }
    }

    // AlbeVik: the terrain issue's TerrainCost.
    internal static class TerrainCost
    {
        internal static string LevelStoneText()
        {
            return "Raising more than 0.25 m uses stone; cutting more than 0.25 m into the world's own ground gives 1/4 of a pickaxe's stone";
        }
    }
}

namespace SelvaVo
{
    // AutoTest.cs
    internal static partial class AutoTest
    {
        internal static bool KeepInventory;
    }
}
