/*
 * Lets tames eat from player chests and stops tames from damaging them. A postfix on
 * MonsterAI.UpdateConsumeItem acts only when the game found nothing to eat. It gathers nearby
 * containers through AutoFeed.Nearby and picks the nearest one holding an accepted food, walks
 * there, then removes one item and invokes m_resetFeeding on the tame. Container Awake and
 * OnDestroyed patches add and remove containers with AutoFeed, and Tameable.Awake calls
 * AutoFeed.Ready early. A WearNTear.Damage prefix cancels hits from tameable attackers on player
 * containers. AutoFeedTest spawns a boar beside a chest of raspberries and waits for one to be
 * eaten.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObdeNix
{
    // A hungry tame with nothing to eat on the ground walks to the nearest player chest in range
    // that holds food it eats, and eats one item from it.
    [HarmonyPatch(typeof(MonsterAI), "UpdateConsumeItem")]
    internal static class MonsterAI_UpdateConsumeItem_AutoFeed
    {
        /// <summary>
        /// Shared buffer handed to AutoFeed.Nearby on every call instead of a new list.
        /// </summary>
        private static readonly List<Container> s_near = new List<Container>();

        private static void Postfix(MonsterAI __instance, Humanoid humanoid, float dt, ref bool __result)
        {
            try
            {
                // Nothing is added when the original method already returned true or the feature
                // is off or not ready.
                if (__result || !AutoFeed.Enabled || AutoFeed.OldModPresent || !AutoFeed.Ready()) return;
                Tameable tame = __instance.GetComponent<Tameable>();
                if (tame == null || humanoid == null || __instance.m_consumeItems == null || __instance.m_consumeItems.Count == 0) return;
                if ((AutoFeed.TamedOnly && !humanoid.IsTamed()) || !tame.IsHungry()) return;
                Vector3 pos = humanoid.transform.position;
                Container chest = null;
                ItemDrop.ItemData food = null;
                float best = float.MaxValue;
                AutoFeed.Nearby(pos, AutoFeed.Range, s_near);
                foreach (Container c in s_near)
                {
                    ItemDrop.ItemData f = FoodIn(c, __instance.m_consumeItems);
                    float d = AutoFeed.DistXZ(pos, c.transform.position);
                    // Chests are compared by ground distance. A chest without food, or one no
                    // nearer than the best so far, is skipped before the reach test, so Unreached
                    // counts only chests that would otherwise have been chosen.
                    if (f == null || d >= best) continue;
                    if (AutoFeed.MustReach && !AutoFeed.CanReach(__instance, humanoid, pos, c)) { AutoFeed.Unreached++; continue; }
                    chest = c; food = f; best = d;
                }
                if (chest == null) return;
                Vector3 at = chest.transform.position;
                // While out of reach, the tame walks toward the chest and __result is set true, so
                // the game treats the tick as handled. The item is taken only on a later call,
                // once Within holds.
                if (AutoFeed.Walk && !AutoFeed.Within(pos, at, humanoid))
                {
                    AutoFeed.MoveTo(__instance, dt, at, AutoFeed.WalkDistance, false);
                    __result = true;
                    return;
                }
                AutoFeed.LookAt(__instance, at);
                // Exactly one item leaves the chosen stack.
                chest.GetInventory().RemoveItem(food, 1);
                AutoFeed.m_resetFeeding.Invoke(tame, null);
                AutoFeed.Consumed++;
                AutoFeed.LastConsume = food.m_shared.m_name;
                AutoFeed.LastConsumeDistance = best;
                // Only the first 20 feeds are logged, and only while tracing is on; LoggedFeeds
                // rises only when Trace is set.
                if (AutoFeed.Trace && AutoFeed.LoggedFeeds++ < 20)
                    Debug.Log("[ZalneNex] auto feed: " + humanoid.name + " ate " + food.m_shared.m_name + " from " + chest.name + " at " + best.ToString("0.0") + " m");
                __result = true;
            }
            catch (Exception e) { PrireTo.Quiet.Once("AutoFeed 3.3.9: MonsterAI.UpdateConsumeItem", e); }
        }

        // The first stack in the chest that the tame eats and that is not banned.
        internal static ItemDrop.ItemData FoodIn(Container c, List<ItemDrop> eats)
        {
            Inventory inv = c != null ? c.GetInventory() : null;
            if (inv == null) return null;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                // Stacks are matched against the tame's food list by shared item name, while bans
                // are checked by drop prefab name. The first matching stack in inventory order
                // wins.
                if (it == null || it.m_stack <= 0 || AutoFeed.IsBanned(it.m_dropPrefab != null ? it.m_dropPrefab.name : null)) continue;
                foreach (ItemDrop e in eats)
                    if (e != null && e.m_itemData.m_shared.m_name == it.m_shared.m_name) return it;
            }
            return null;
        }
    }

    // The game members that feeding needs are resolved once, when the first tame wakes.
    [HarmonyPatch(typeof(Tameable), "Awake")]
    internal static class Tameable_Awake_AutoFeed
    {
        private static void Postfix()
        {
            try { AutoFeed.Ready(); }
            catch (Exception e) { PrireTo.Quiet.Once("AutoFeed 3.3.9: Tameable.Awake", e); }
        }
    }

    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class Container_Awake_AutoFeed
    {
        private static void Postfix(Container __instance)
        {
            try { AutoFeed.Add(__instance); }
            catch (Exception e) { PrireTo.Quiet.Once("AutoFeed 3.3.9: Container.Awake", e); }
        }
    }

    [HarmonyPatch(typeof(Container), "OnDestroyed")]
    internal static class Container_OnDestroyed_AutoFeed
    {
        private static void Prefix(Container __instance)
        {
            try { AutoFeed.Remove(__instance); }
            catch (Exception e) { PrireTo.Quiet.Once("AutoFeed 3.3.9: Container.OnDestroyed", e); }
        }
    }

    // protect_chests: hits from tameable creatures do nothing to player chests.
    [HarmonyPatch(typeof(WearNTear), "Damage")]
    internal static class WearNTear_Damage_AutoFeed
    {
        private static bool Prefix(WearNTear __instance, HitData hit)
        {
            try
            {
                Character attacker = hit != null ? hit.GetAttacker() : null;
                // A hit is cancelled only when the attacker has a Tameable, protection is on, and
                // the target is a player container. Returning false skips the game's damage; on an
                // exception the damage runs as normal.
                if (attacker == null || attacker.GetComponent<Tameable>() == null || !AutoFeed.Protect) return true;
                if (!AutoFeed.IsPlayerContainer(__instance.GetComponent<Container>())) return true;
                AutoFeed.Protected++;
                return false;
            }
            catch (Exception e) { PrireTo.Quiet.Once("AutoFeed 3.3.9: WearNTear.Damage", e); return true; }
        }
    }

    // In-game check: a hungry tamed Boar 5 m from a chest of Raspberries eats one.
    internal static class AutoFeedTest
    {
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            Player p = Player.m_localPlayer;
            GameObject boarPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Boar") : null;
            GameObject chestPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_chest_wood") : null;
            GameObject berry = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Raspberry") : null;
            if (p == null || boarPrefab == null || chestPrefab == null || berry == null)
            {
                check("autofeed setup", false, "needs a world with a player, Boar, piece_chest_wood and Raspberry");
                yield break;
            }
            Vector3 at = p.transform.position + p.transform.forward * 8f;
            GameObject chest = UnityEngine.Object.Instantiate(chestPrefab, at, Quaternion.identity);
            GameObject boar = UnityEngine.Object.Instantiate(boarPrefab, at + Vector3.right * 5f, Quaternion.identity);
            // TestOnly and TestEnabled are saved so the finally block can put them back.
            List<Container> savedOnly = AutoFeed.TestOnly;
            int savedEnabled = AutoFeed.TestEnabled;
            try
            {
                yield return null;
                Container c = chest.GetComponent<Container>();
                c.GetInventory().AddItem(berry, 3);
                // Limiting AutoFeed to this one chest keeps other chests in range from changing
                // the result.
                AutoFeed.TestOnly = new List<Container> { c };
                AutoFeed.TestEnabled = 1;
                Tameable t = boar.GetComponent<Tameable>();
                t.Tame();
                int before = AutoFeed.Consumed;
                float waited = 0f;
                // Polls every half second, for at most 20 s, until Consumed rises.
                while (AutoFeed.Consumed == before && waited < 20f) { yield return new WaitForSeconds(0.5f); waited += 0.5f; }
                int left = 0;
                foreach (ItemDrop.ItemData it in c.GetInventory().GetAllItems()) left += it.m_stack;
                // Three berries minus one eaten leaves 2, and the boar must no longer be hungry.
                check("autofeed: the hungry tamed Boar eats one Raspberry from the chest and is fed", left == 2 && !t.IsHungry(),
                    left + " Raspberries left, hungry " + t.IsHungry() + " after " + waited + " s, last " + AutoFeed.LastConsume);
            }
            finally
            {
                AutoFeed.TestOnly = savedOnly;
                AutoFeed.TestEnabled = savedEnabled;
                ZNetScene.instance.Destroy(boar);
                ZNetScene.instance.Destroy(chest);
            }
            log("autofeed: done");
        }
    }
}
