using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // [raid_drops] "Creature = Item:chance, ...": a raid-spawned creature of that prefab still drops
    // each listed item with its chance ("all" for every item not listed). Quest spawns are not raids.
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    internal static class CharacterDrop_RaidDrops
    {
        internal const string RaidKey = "zalnenex_raidspawn";
        internal const string QuestKey = "zalnenex_questspawn";

        private static ZDO Zdo(GameObject go)
        {
            ZNetView v = go != null ? go.GetComponent<ZNetView>() : null;
            return v != null && v.IsValid() ? v.GetZDO() : null;
        }

        // Marked by the raid spawner now, or stamped on its ZDO when it was (it outlives a reload).
        internal static bool IsRaidCreature(GameObject go)
        {
            if (go == null) return false;
            MonsterAI ai = go.GetComponent<MonsterAI>();
            if (ai != null && ai.IsEventCreature()) return true;
            ZDO z = Zdo(go);
            return z != null && z.GetBool(RaidKey, false);
        }

        internal static bool IsRaidNotQuest(GameObject go)
        {
            if (!IsRaidCreature(go)) return false;
            ZDO z = Zdo(go);
            return z == null || !z.GetBool(QuestKey, false);
        }

        [HarmonyPriority(Priority.Last)]
        private static void Postfix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
            try
            {
                var rules = PrireTo.Balance.Current != null ? PrireTo.Balance.Current.RaidDrops : null;
                if (__result == null || rules == null || rules.Count == 0) return;
                Dictionary<string, float> rule;
                if (!rules.TryGetValue(Utils.GetPrefabName(__instance.gameObject), out rule) || !IsRaidNotQuest(__instance.gameObject)) return;
                var kept = new List<KeyValuePair<GameObject, int>>();
                foreach (KeyValuePair<GameObject, int> d in __result)
                {
                    float chance;
                    if (d.Key == null || !rule.TryGetValue(d.Key.name, out chance) && !rule.TryGetValue("all", out chance)) { kept.Add(d); continue; }
                    if (UnityEngine.Random.value < chance) kept.Add(d);
                }
                __result = kept;
            }
            catch (Exception e) { PrireTo.Quiet.Once("RaidDrops: CharacterDrop_RaidDrops.Postfix", e); }
        }
    }

    // A raid creature's mark goes on its ZDO too, so it is still a raider after the area reloads.
    [HarmonyPatch(typeof(MonsterAI), "SetEventCreature")]
    internal static class MonsterAI_SetEventCreature_RaidMark
    {
        private static void Postfix(MonsterAI __instance, bool __0)
        {
            try
            {
                ZNetView v = __instance.GetComponent<ZNetView>();
                if (__0 && v != null && v.IsValid() && v.IsOwner()) v.GetZDO().Set(CharacterDrop_RaidDrops.RaidKey, true);
            }
            catch (Exception e) { PrireTo.Quiet.Once("RaidDrops: raid mark", e); }
        }
    }
}
