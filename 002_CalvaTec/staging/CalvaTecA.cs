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

    // KeyRowDef.cs
    internal sealed class KeyRowDef
    {
        internal string Id, Label, Guid, Section, Key, Pack;
        internal bool Main, Hold;
    }

    // CalvaTec/LightkeeperQuickStack.cs
    internal static class LightkeeperQuickStack
    {
        internal static bool IsLightkeeper(Container c)
        {
            return c != null && (Utils.GetPrefabName(c.gameObject) == "FireController" || c.m_name == "$tag_lightkeeper_name_bal");
        }
    }
}

namespace AlbeVik
{
    // DigFloor.2.cs
    internal static class SenderCheck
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

namespace VelreVan
{
    // VelreVan/ArchTables.cs (the members Beam67 uses) and the pieces issue's ArchGeoBuild.
    internal sealed class ArchGeo
    {
        internal float Lxx, Lxy, Lyx, Lyy, Tx, Ty;
        internal Vector2 Map(Vector2 p) { return new Vector2(Lxx * p.x + Lxy * p.y + Tx, Lyx * p.x + Lyy * p.y + Ty); }
        internal Vector3 MapVector(Vector3 v) { return new Vector3(Lxx * v.x + Lxy * v.y, Lyx * v.x + Lyy * v.y, v.z); }
    }

    internal static class ArchGeoBuild
    {
        internal static Vector3 MapBox(ArchGeo geo, Vector3 centre, ref Vector3 ex, ref Vector3 ey, ref Vector3 ez)
        {
            ex = geo.MapVector(ex);
            ey = geo.MapVector(ey);
            ez = geo.MapVector(ez);
            Vector2 c = geo.Map(new Vector2(centre.x, centre.y));
            return new Vector3(c.x, c.y, centre.z);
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

namespace TalsaVan
{
    // StarScaling.cs
    internal static class StarCore
    {
        // A '*' at either end is a wildcard; case is ignored.
        internal static bool Match(string pattern, string name)
        {
            string core = (pattern ?? "").Trim('*');
            int at = core.Length == 0 || string.IsNullOrEmpty(name) ? -1 : name.IndexOf(core, StringComparison.OrdinalIgnoreCase);
            return at >= 0 && (pattern.StartsWith("*") || at == 0) && (pattern.EndsWith("*") || at + core.Length == name.Length);
        }
    }

}
