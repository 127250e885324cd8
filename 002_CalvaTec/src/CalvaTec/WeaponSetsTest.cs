using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CalvaTec
{
    // Self-tests "weaponsets" and "autoshield": a tap of the swap key trades the hands for the
    // back pair, and a one-handed weapon with a free left hand takes the remembered shield back.
    internal static class WeaponSetsTest
    {
        // Test items of the given type from the game's items, added to the bag; null when none exists.
        internal static ItemDrop.ItemData Give(Player p, ItemDrop.ItemData.ItemType type, int skip, List<ItemDrop.ItemData> given)
        {
            foreach (GameObject g in ObjectDB.instance.m_items)
            {
                ItemDrop d = g.GetComponent<ItemDrop>();
                if (d == null || d.m_itemData.m_shared.m_itemType != type || skip-- > 0) continue;
                ItemDrop.ItemData it = p.GetInventory().AddItem(g.name, 1, 1, 0, 0L, "", false, false);
                if (it != null) given.Add(it);
                return it;
            }
            return null;
        }

        // The test items go; the player's own back pair and shield come back.
        internal static void TakeBack(Player p, List<ItemDrop.ItemData> given, ItemDrop.ItemData[] own)
        {
            foreach (ItemDrop.ItemData it in given)
            {
                if (p.IsItemEquiped(it)) p.UnequipItem(it, false);
                p.GetInventory().RemoveItem(it);
            }
            WeaponSets.SetBack(own[0], own[1]);
            WeaponSets.LastShield = own[2];
            WeaponSets.TestListed = null;
            WeaponSets.TestCfg = null;
        }

        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            Player p = Player.m_localPlayer;
            if (p == null || ObjectDB.instance == null || !WeaponSets.Ready) { skip("weaponsets", "needs a player and the game's hidden-hand members"); yield break; }
            var given = new List<ItemDrop.ItemData>();
            // The player's slots are adopted first, so the test's pair is not replaced by them.
            WeaponSets.Validate(p);
            var own = new[] { WeaponSets.BackLeft, WeaponSets.BackRight, WeaponSets.LastShield };
            try
            {
                ItemDrop.ItemData a = Give(p, ItemDrop.ItemData.ItemType.OneHandedWeapon, 0, given);
                ItemDrop.ItemData b = Give(p, ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, given);
                if (a == null || b == null) { skip("weaponsets", "fewer than two one-handed weapons in the game"); yield break; }
                p.EquipItem(a);
                WeaponSets.SetBack(null, b);
                // Fail-first: a listed player keeps the vanilla key.
                WeaponSets.TestListed = new HashSet<long> { p.GetPlayerID() };
                string off = WeaponSets.Tap(p);
                WeaponSets.TestListed = null;
                check("weaponsets: fail-first - a vanilla-listed player's tap changes nothing", off == "off" && p.RightItem == a, "tap '" + off + "'");
                string swap = WeaponSets.Tap(p);
                check("weaponsets: a tap puts the back weapon in the hand and the hand's on the back",
                    swap == "swap" && p.RightItem == b && WeaponSets.InBack(a) && !p.IsItemEquiped(a), "tap '" + swap + "', back " + WeaponSets.BackText());
                yield return null;
                string back = WeaponSets.Tap(p);
                check("weaponsets: a second tap swaps back", back == "swap" && p.RightItem == a && WeaponSets.InBack(b), "tap '" + back + "'");
            }
            finally { TakeBack(p, given, own); }
        }
    }

    internal static class AutoShieldTest
    {
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            Player p = Player.m_localPlayer;
            if (p == null || ObjectDB.instance == null || !WeaponSets.Ready) { skip("autoshield", "needs a player and the game's hidden-hand members"); yield break; }
            var given = new List<ItemDrop.ItemData>();
            // The player's slots are adopted first, so the test's pair is not replaced by them.
            WeaponSets.Validate(p);
            var own = new[] { WeaponSets.BackLeft, WeaponSets.BackRight, WeaponSets.LastShield };
            try
            {
                ItemDrop.ItemData sword = WeaponSetsTest.Give(p, ItemDrop.ItemData.ItemType.OneHandedWeapon, 0, given);
                ItemDrop.ItemData shield = WeaponSetsTest.Give(p, ItemDrop.ItemData.ItemType.Shield, 0, given);
                if (sword == null || shield == null) { skip("autoshield", "no one-handed weapon or shield in the game"); yield break; }
                p.EquipItem(sword);
                WeaponSets.LastShield = shield;
                // Fail-first: with auto_shield off the shield stays in the bag.
                WeaponSets.TestCfg = new WeaponSetsCfg { AutoShield = false };
                bool offTook = WeaponSets.TryAutoShield(p);
                WeaponSets.TestCfg = null;
                check("autoshield: fail-first - with auto_shield off the shield stays in the bag", !offTook && !p.IsItemEquiped(shield), "took " + offTook);
                bool took = WeaponSets.TryAutoShield(p);
                check("autoshield: a one-handed weapon with a free left hand takes the remembered shield back",
                    took && p.IsItemEquiped(shield) && p.LeftItem == shield, "took " + took + ", left hand " + (p.LeftItem != null ? p.LeftItem.m_shared.m_name : "empty"));
                yield return null;
            }
            finally { WeaponSetsTest.TakeBack(p, given, own); }
        }
    }
}
