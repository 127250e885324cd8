// Build staging only (part CalvaTecA): other parts' own classes that its files call, until their files come in.
using System;
using UnityEngine;

namespace CalvaTec
{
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
    internal static partial class SenderCheck
    {
        internal static long PlayerIdOf(long sender) { return sender; }
        internal static void Refused(long sender, string what, string why) { }
    }

    // AlbeVik: the terrain issue's TerrainCost.
    internal static partial class TerrainCost
    {
        internal static string LevelStoneText()
        {
            return "Raising more than 0.25 m uses stone; cutting more than 0.25 m into the world's own ground gives 1/4 of a pickaxe's stone";
        }
    }
}

