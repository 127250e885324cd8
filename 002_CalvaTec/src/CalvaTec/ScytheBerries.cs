using HarmonyLib;
using System;
using System.Collections.Generic;

namespace CalvaTec
{
    // ---------------------------------------------------------------
    // ScytheBerries (flag "scythe/enabled")
    // Marks the configured berry bushes as harvestable so the scythe can reap them.
    // Does nothing when a bush is already harvestable, and only reverts bushes it changed itself.
    // ---------------------------------------------------------------
    internal static class ScytheBerries
    {
        private static readonly HashSet<string> s_ours = new HashSet<string>();

        internal static string List()
        {
            // When disabled, "," matches no item, so Set reverts every bush it promoted.
            if (!PrireTo.BalanceExtra.Flag("scythe", "enabled", true)) { return ","; }
            // Spaces are stripped and commas wrap the list so lookups match whole names:
            // ",Raspberry,Cloudberry," contains ",Cloudberry," but not ",berry,".
            return "," + PrireTo.BalanceExtra.StrList("scythe", "extra_items", "Raspberry,Blueberries,Cloudberry,Lingonberry,Vineberry").Replace(" ", "") + ",";
        }

        internal static void Set(Pickable pk, string list)
        {
            if (pk == null || pk.m_itemPrefab == null) { return; }
            string item = pk.m_itemPrefab.name;
            bool want = list.IndexOf("," + item + ",") >= 0;
            if (want && !pk.m_harvestable)
            {
                pk.m_harvestable = true;
                // Recorded by item name, so a later revert covers every bush yielding that item.
                s_ours.Add(item);
            }
            else if (!want && pk.m_harvestable && s_ours.Contains(item))
            {
                pk.m_harvestable = false; // undo our own promotion only
            }
        }

        internal static void Reapply()
        {
            string list = List();

            // Templates cover bushes spawned later; bushes already in the world are updated below.
            if (ZNetScene.instance != null)
            {
                foreach (var prefab in ZNetScene.instance.m_prefabs)
                {
                    Pickable prefabPickable = prefab != null ? prefab.GetComponent<Pickable>() : null;
                    if (prefabPickable != null) { Set(prefabPickable, list); }
                }
            }

            foreach (Pickable instance in UnityEngine.Object.FindObjectsByType<Pickable>(UnityEngine.FindObjectsSortMode.None))
            {
                Set(instance, list);
            }

            Pickable_Awake_ScytheBerries.ResetCache();
        }
    }

    // Each bush that wakes takes the list; the list is read once and kept until Reapply drops it.
    [HarmonyPatch(typeof(Pickable), "Awake")]
    internal static class Pickable_Awake_ScytheBerries
    {
        private static string s_list;

        internal static void ResetCache() { s_list = null; }

        private static void Postfix(Pickable __instance)
        {
            try
            {
                if (s_list == null) { s_list = ScytheBerries.List(); }
                ScytheBerries.Set(__instance, s_list);
            }
            catch (Exception e) { PrireTo.Quiet.Once("Scythe berries: Pickable.Awake", e); }
        }
    }

    // The prefabs and the bushes already in the world follow the list when the scene loads.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_ScytheBerries
    {
        private static void Postfix()
        {
            try { ScytheBerries.Reapply(); }
            catch (Exception e) { PrireTo.Quiet.Once("Scythe berries: ZNetScene.Awake", e); }
        }
    }
}
