// Build staging only (part CalvaTec C): own classes of other parts' folders that this part's files call.
// Each entry goes when the file that declares it comes into the build.
using System.Collections.Generic;
using UnityEngine;

namespace CalvaTec
{
    // MapItem.cs (QoL part).
    internal static partial class MapItem
    {
        internal static int TestOptIn = -1;
        internal static void InvalidateCache() { }
    }

    // QualityOfLife.cs (QoL part).
    internal static partial class BiomeGrowth
    {
        internal static bool IsFieldCrop(Pickable pk) { return false; }
        internal static bool IsCrop(Plant p) { return false; }
        internal static float OnSpeed(Plant p) { return 1f; }
        internal static double OffSecondsToGrow(Plant p, double left) { return left; }
    }

    // LightkeeperWood.cs (QoL part).
    internal static partial class LightkeeperWood
    {
        internal static string SharedName(string prefab) { GameObject go = ObjectDB.instance.GetItemPrefab(prefab); return go != null ? go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : null; }
        internal static readonly System.Type ServiceType = HarmonyLib.AccessTools.TypeByName("LightController.LightControllerFuelService");
    }
}

