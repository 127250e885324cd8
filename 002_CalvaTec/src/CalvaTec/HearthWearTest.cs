/*
 * Spawns a fire_pit three metres in front of the local player and fires its burn area's OnHit at
 * the player's collider twice. The first hit runs under the default spare rule, the second under
 * "vanilla". Each hit is checked through FireWear's counters, the fire's health and its
 * m_damageSelf value. FireWear.ForceSpare and DrivenHit are shared static switches, so both are
 * set only for the hits and put back in finally. The spawned fire and any collider added to the
 * player are also destroyed there, even when a check or OnHit throws.
 */
using System;
using System.Collections;
using UnityEngine;

namespace CalvaTec
{
    // Self-test "hearthwear": a fire piece's burn area hitting the local player no longer wears the
    // fire down (the hit still lands and the self damage is put back), and "vanilla" keeps the game's rule.
    internal static class HearthWearTest
    {
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            Player p = Player.m_localPlayer;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fire_pit") : null;
            Aoe pa = prefab != null ? prefab.GetComponentInChildren<Aoe>(true) : null;
            // A burn area with no self damage has nothing to spare, and WearNTear is needed
            // because the checks read the fire's health.
            if (p == null || pa == null || pa.m_damageSelf <= 0f || prefab.GetComponent<WearNTear>() == null)
            {
                skip("hearthwear", "needs a local player and a fire_pit with a self-wearing burn area");
                yield break;
            }
            var fire = UnityEngine.Object.Instantiate(prefab, p.transform.position + p.transform.forward * 3f, Quaternion.identity);
            Aoe aoe = fire.GetComponentInChildren<Aoe>();
            WearNTear wear = fire.GetComponent<WearNTear>();
            // The player's own collider; a body without one gets a short-lived capsule for the hit.
            Collider col = p.GetComponent<Collider>();
            // added stays null when the player already has a collider, so finally destroys only a
            // collider this test made.
            Collider added = col == null ? p.gameObject.AddComponent<CapsuleCollider>() : null;
            col = col ?? added;
            string was = FireWear.ForceSpare;
            try
            {
                float self = aoe.m_damageSelf;
                float hp = wear.GetHealthPercentage();
                // The counters are compared by difference, not by value. For example, DrivenHits 4
                // before the hit must read 5 after it.
                int spared = FireWear.SparedHits, driven = FireWear.DrivenHits;
                FireWear.ForceSpare = FireWear.DefaultSpare;
                // DrivenHit is raised for this one OnHit call only. It is cleared straight after,
                // and again in finally in case OnHit throws.
                FireWear.DrivenHit = true;
                bool hit = aoe.OnHit(col, p.transform.position);
                FireWear.DrivenHit = false;
                check("hearthwear: the fire's hit on the player lands", hit && FireWear.DrivenHits == driven + 1, "hit " + hit);
                // Health must be exactly unchanged, and SparedHits must have gone up by one for
                // this hit.
                check("hearthwear: the fire is not worn by a player in it", wear.GetHealthPercentage() == hp && FireWear.SparedHits == spared + 1, "health " + wear.GetHealthPercentage().ToString("0.###"));
                check("hearthwear: the fire's self damage is put back", aoe.m_damageSelf == self, "damage self " + aoe.m_damageSelf);

                FireWear.ForceSpare = "vanilla";
                aoe.OnHit(col, p.transform.position);
                // SparedHits still at spared + 1 means the vanilla hit added no spare of its own,
                // while health below the starting value shows the fire was worn.
                check("hearthwear: vanilla wears the fire as the game does", wear.GetHealthPercentage() < hp && FireWear.SparedHits == spared + 1, "health " + wear.GetHealthPercentage().ToString("0.###"));
            }
            finally
            {
                FireWear.ForceSpare = was;
                FireWear.DrivenHit = false;
                if (added != null) UnityEngine.Object.Destroy(added);
                UnityEngine.Object.Destroy(fire);
            }
            yield return null;
        }
    }
}
