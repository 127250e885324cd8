// Stand-in for the BalrondShipyard mod's anchor: the SledgeAnchor item and its recipe, which the mod adds to the
// game's registries as they wake, after the game's own content.
using HarmonyLib;
using UnityEngine;

namespace BalrondShipyard
{
    internal static class Anchor
    {
        private static GameObject s_prefab;

        // Made once and kept, like the game's own prefabs: an inactive template that never runs.
        internal static GameObject Prefab()
        {
            if (s_prefab != null) { return s_prefab; }
            var holder = new GameObject("_ShipyardPrefabs");
            Object.DontDestroyOnLoad(holder);
            holder.SetActive(false);
            s_prefab = new GameObject("SledgeAnchor");
            s_prefab.transform.SetParent(holder.transform, false);
            ItemDrop.ItemData.SharedData s = s_prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
            s.m_name = "$item_sledge_anchor";
            s.m_damages.m_blunt = 20f;
            return s_prefab;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_Anchor
    {
        private static void Prefix(ZNetScene __instance)
        {
            GameObject go = Anchor.Prefab();
            if (!__instance.m_prefabs.Contains(go)) { __instance.m_prefabs.Add(go); }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_Anchor
    {
        private static void Prefix(ObjectDB __instance)
        {
            GameObject go = Anchor.Prefab();
            if (__instance.m_items.Contains(go)) { return; }
            __instance.m_items.Add(go);
            Recipe r = ScriptableObject.CreateInstance<Recipe>();
            r.name = "Recipe_SledgeAnchor";
            r.m_item = go.GetComponent<ItemDrop>();
            r.m_resources = new[] { new Piece.Requirement { m_resItem = __instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 10 } };
            __instance.m_recipes.Add(r);
        }
    }
}
