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

