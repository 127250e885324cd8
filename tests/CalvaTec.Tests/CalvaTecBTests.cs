/*
 * Checks the rules behind several jobs, run against the shared test world. Members of the world
 * collection run one at a time, so each test may change globals as long as its finally block puts
 * them back. Balance text is swapped only through WithBalance, each Test* override goes back to -1
 * or false, and a test that adds to the ObjectDB or ZNetScene lists restores their earlier
 * contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PrireTo;
using UnityEngine;
using Xunit;

namespace CalvaTec.Tests
{
    // The rules under CalvaTec part b's jobs: the Lightkeeper's fuel credit, the shared-pin dedupe range,
    // the rain-growth bank and the map item's gating.
    [Collection("world")]
    public class CalvaTecBTests
    {
        /// <summary>
        /// Puts the given balance text in force for body. The local balance comes back even when an
        /// assertion inside body throws, so later tests always see the local file.
        /// </summary>
        private static void WithBalance(string text, Action body)
        {
            Balance.UseServer(text);
            try { body(); }
            finally { Balance.ResetToLocal(); }
        }

        /// <summary>
        /// An 8 by 8 inventory holding n of the prefab. An n of zero or less gives an empty one,
        /// which the credit-only stocks below rely on.
        /// </summary>
        private static Inventory Chest(string prefab, int n)
        {
            var inv = new Inventory("test", null, 8, 8);
            if (n > 0) inv.AddItem(ObjectDB.instance.GetItemPrefab(prefab), n);
            return inv;
        }

        [Fact]
        public void LightkeeperPaysWoodByValueAndKeepsTheFractionAsCredit()
        {
            // FuelsFor lists the item's own fuel first with its weighted substitutes after it, and
            // sets self to the prefab name of that fuel. An item with no fuel table, such as
            // resin, gives null.
            List<KeyValuePair<string, float>> fuels = LightkeeperFuel.FuelsFor("$item_wood", out string self);
            Assert.Equal("Wood", self);
            Assert.Equal("$item_wood", fuels[0].Key);
            Assert.Contains(fuels, f => f.Key == "$item_elderbark" && Math.Abs(f.Value - 1.75f) < 0.001f);
            Assert.Null(LightkeeperFuel.FuelsFor("$item_resin", out _));

            // 9 units in refuels of 4 / 4 / 1 at 1.75 a piece: 6 pieces, 1.5 kept.
            var bark = new LightkeeperFuel.Stock { Inv = Chest("ElderBark", 40) };
            var pile = new List<LightkeeperFuel.Stock> { bark };
            Assert.Equal(4, LightkeeperFuel.Take(pile, fuels, 4));
            Assert.Equal(4, LightkeeperFuel.Take(pile, fuels, 4));
            Assert.Equal(1, LightkeeperFuel.Take(pile, fuels, 1));
            Assert.Equal(34, bark.Inv.CountItems("$item_elderbark"));
            Assert.Equal(1.5f, bark.Credit, 3);

            // On offer: credit plus pieces at value, rounded down; a short chest delivers what it has.
            var little = new List<LightkeeperFuel.Stock> { new LightkeeperFuel.Stock { Inv = Chest("ElderBark", 3), Credit = 0.5f } };
            // The offer is floor(0.5 + 3 x 1.75) = floor(5.75) = 5, and a take of 9 stops at those
            // 5.
            Assert.Equal(5, LightkeeperFuel.Available(little, fuels));
            Assert.Equal(5, LightkeeperFuel.Take(little, fuels, 9));

            // Two half-unit credits pool into one unit; the old per-keeper take delivers none.
            Func<List<LightkeeperFuel.Stock>> halves = () => new List<LightkeeperFuel.Stock>
            {
                new LightkeeperFuel.Stock { Inv = Chest("Wood", 0), Credit = 0.5f },
                new LightkeeperFuel.Stock { Inv = Chest("Wood", 0), Credit = 0.5f },
            };
            List<LightkeeperFuel.Stock> two = halves();
            // The pooled take adds the two 0.5 credits into one unit and spends all of it, so both
            // stocks end at zero credit.
            Assert.Equal(1, LightkeeperFuel.Take(two, fuels, 1));
            Assert.Equal(0f, two[0].Credit + two[1].Credit);
            // TestNoPool makes each stock pay on its own. A 0.5 credit alone is short of one unit,
            // and neither chest holds wood, so nothing is delivered. The finally block sets the
            // flag back so later takes pool again.
            LightkeeperFuel.TestNoPool = true;
            try { Assert.Equal(0, LightkeeperFuel.Take(halves(), fuels, 1)); }
            finally { LightkeeperFuel.TestNoPool = false; }

            // No values: Balrond's own 1:1 rule, the substitutes offered beside plain Wood.
            WithBalance("[lightkeeper]\nwood_substitutes = Blackwood\nwood_fuel_values = none\n", () =>
            {
                // With wood_fuel_values = none there is no weighted fuel list, so FuelsFor gives
                // null and the substitutes named in the file come through
                // LightkeeperWood.ExtrasFor instead.
                Assert.Null(LightkeeperFuel.FuelsFor("$item_wood", out _));
                Assert.Contains("$item_blackwood", LightkeeperWood.ExtrasFor("$item_wood"));
            });
        }

        [Fact]
        public void LightkeeperCoverageGivesLateFiresTheEnablerUnlessSwitchedOff()
        {
            // A fire prefab registered in ZNetScene after startup. It has a Piece, a ZNetView and
            // a Fireplace that burns Wood, which is what the coverage pass looks for.
            var late = new GameObject("late_modded_fire");
            late.AddComponent<Piece>();
            late.AddComponent<ZNetView>();
            late.AddComponent<Fireplace>().m_fuelItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>();
            ZNetScene.instance.m_prefabs.Add(late);
            try
            {
                // The pass run with cover_all_fires off must leave the fire without the enabler.
                // The pass after it runs on the local balance and must add the enabler and record
                // the prefab name in Added.
                WithBalance("[lightkeeper]\ncover_all_fires = false\n", () => LightkeeperCoverage.SpawnPass());
                Assert.False(LightkeeperCoverage.HasEnabler(late));
                LightkeeperCoverage.SpawnPass();
                Assert.True(LightkeeperCoverage.HasEnabler(late));
                Assert.Contains("late_modded_fire", LightkeeperCoverage.Added);
            }
            finally
            {
                // The prefab is taken out of the list before it is destroyed, so no later test
                // meets it in ZNetScene.
                ZNetScene.instance.m_prefabs.Remove(late);
                ZNetScene.instance.Destroy(late);
            }
        }

        [Fact]
        public void PinDedupeSkipsOnlySameIconSameNameWithinRange()
        {
            // The pin already on the map, at (100, 0, 100). Each test pin is moved dx metres along
            // x from it and carries owner 42.
            var own = new Minimap.PinData { m_name = "DH test copper", m_type = Minimap.PinType.Icon1, m_pos = new Vector3(100f, 0f, 100f) };
            var before = new List<Minimap.PinData> { own };
            Func<string, Minimap.PinType, float, Minimap.PinData> pin = (n, t, dx) =>
                new Minimap.PinData { m_name = n, m_type = t, m_pos = own.m_pos + new Vector3(dx, 0f, 0f), m_ownerID = 42L };

            Assert.Equal(25f, MapPinDedupe.Range());
            // A pin 20 m away whose name differs only in case and in the spaces around it repeats
            // within 25 m. At 30 m it is out of range. A different icon, or a different name, does
            // not repeat even 1 m away.
            Assert.True(MapPinDedupe.Repeats(pin("  dh TEST Copper ", Minimap.PinType.Icon1, 20f), before, 25f));
            Assert.False(MapPinDedupe.Repeats(pin("DH test copper", Minimap.PinType.Icon1, 30f), before, 25f));
            Assert.False(MapPinDedupe.Repeats(pin("DH test copper", Minimap.PinType.Icon2, 1f), before, 25f));
            Assert.False(MapPinDedupe.Repeats(pin("DH test tin", Minimap.PinType.Icon1, 1f), before, 25f));
            // Range 0 matches anywhere; unnamed pins never match.
            Assert.True(MapPinDedupe.Repeats(pin("dh test copper", Minimap.PinType.Icon1, 5000f), before, 0f));
            var unnamed = new Minimap.PinData { m_name = " ", m_type = Minimap.PinType.Icon1, m_pos = own.m_pos };
            // A name of one space against an empty name does not match, even at range 0.
            Assert.False(MapPinDedupe.Repeats(unnamed, new List<Minimap.PinData> { new Minimap.PinData { m_name = "", m_type = Minimap.PinType.Icon1 } }, 0f));

            // pin_dedupe_range_m = 0 reads back as 0, the range that matches anywhere.
            WithBalance("[qol]\npin_dedupe = false\npin_dedupe_range_m = 0\n", () =>
            {
                Assert.False(MapPinDedupe.On());
                Assert.Equal(0f, MapPinDedupe.Range());
            });
            // Force = 1 turns dedupe on over a file that says false, and -1 hands the choice back
            // to the balance file.
            MapPinDedupe.Force = 1;
            try { WithBalance("[qol]\npin_dedupe = false\n", () => Assert.True(MapPinDedupe.On())); }
            finally { MapPinDedupe.Force = -1; }
        }

        [Fact]
        public void RainBankCountsAtMostTheCapFromItsClockAndFoldsOnUnload()
        {
            var go = new GameObject("test_plant");
            Plant plant = go.AddComponent<Plant>();
            ZNetView nv = go.AddComponent<ZNetView>();
            try
            {
                // ClockKey holds the network clock in milliseconds as a long, which is why the
                // times below are multiplied by 1000 and rounded.
                ZDO zdo = nv.GetZDO();
                double now = ZNet.instance.GetTimeSeconds();
                // extra is the growth share beyond normal, 0.5 for a multiplier of 1.5. It is then
                // scaled by the season's growth at the plant's position.
                float extra = Balance.Current.RainGrowthMultiplier - 1f;
                // With no clock written on the ZDO, nothing is banked.
                Assert.Equal(0.0, Plant_TimeSincePlanted_Rain.RainBanked(plant, nv));

                // 100 s of rain since the clock, at x1.5: 50 s banked (times the season's growth); 300 s stops at the 110 s cap.
                extra *= Plant_TimeSincePlanted_Rain.SeasonGrowth(go.transform.position);
                zdo.Set(Plant_TimeSincePlanted_Rain.ClockKey, (long)Math.Round((now - 100.0) * 1000.0));
                // 100 s x extra is 50 s at extra 0.5 and a season factor of 1.
                Assert.Equal(100.0 * extra, Plant_TimeSincePlanted_Rain.RainBanked(plant, nv), 2);
                zdo.Set(Plant_TimeSincePlanted_Rain.BonusKey, 2f);
                // BonusKey holds 2 s already folded in. With the clock 300 s back, only the 110 s
                // cap counts, so the bank is 2 + 110 x extra, which is 57 at extra 0.5.
                zdo.Set(Plant_TimeSincePlanted_Rain.ClockKey, (long)Math.Round((now - 300.0) * 1000.0));
                Assert.Equal(2.0 + 110.0 * extra, Plant_TimeSincePlanted_Rain.RainBanked(plant, nv), 2);

                // Folding keeps the value and stops the clock, so unloaded time adds nothing.
                double was = Plant_TimeSincePlanted_Rain.RainBanked(plant, nv);
                // Flush adds the running share to BonusKey and writes 0 to ClockKey. The total
                // therefore reads the same after the fold, but time spent unloaded no longer
                // counts.
                Plant_TimeSincePlanted_Rain.Flush(plant, nv, false);
                Assert.Equal(0L, zdo.GetLong(Plant_TimeSincePlanted_Rain.ClockKey, -1L));
                Assert.Equal(was, Plant_TimeSincePlanted_Rain.RainBanked(plant, nv), 2);
                // Nothing stays pending on the view after the fold.
                Assert.Equal(0f, Plant_TimeSincePlanted_Rain.PendingForTest(nv));
            }
            finally { UnityEngine.Object.Destroy(go); }
        }

        [Fact]
        public void MapItemGatesTheMapUntilAMapIsEquipped()
        {
            Player p = Player.m_localPlayer;
            Minimap mm = Minimap.instance;
            // Copies of the item, recipe and prefab lists, plus any prefab already named with the
            // Map's hash, so the finally block can restore the registries exactly.
            var items = new List<GameObject>(ObjectDB.instance.m_items);
            var recipes = new List<Recipe>(ObjectDB.instance.m_recipes);
            var prefabs = new List<GameObject>(ZNetScene.instance.m_prefabs);
            ZNetScene.instance.m_namedPrefabs.TryGetValue(MapItem.ItemName.GetStableHashCode(), out GameObject named);
            // Apply adds the Map item to ObjectDB and registers it by name in ZNetScene. Its
            // shared data must be a separate object from JuteRed's, so changing the Map does not
            // change JuteRed.
            MapItem.Apply(ObjectDB.instance);
            GameObject item = ObjectDB.instance.GetItemPrefab(MapItem.ItemName);
            ItemDrop drop = item.GetComponent<ItemDrop>();
            Assert.Same(item, ZNetScene.instance.GetPrefab(MapItem.ItemName));
            Assert.Equal("Map", drop.m_itemData.m_shared.m_name);
            Assert.NotSame(ObjectDB.instance.GetItemPrefab("JuteRed").GetComponent<ItemDrop>().m_itemData.m_shared, drop.m_itemData.m_shared);
            Recipe recipe = ObjectDB.instance.m_recipes.Find(r => r.m_item == drop);
            // Describe writes the recipe as name:amount pairs joined by commas.
            Assert.Equal("DeerHide:2,Resin:2", MapItem.Describe(recipe.m_resources));

            ItemDrop.ItemData map = null;
            try
            {
                // TestOptIn overrides the per-PC switch. RefreshRecipe has to follow each change
                // for m_enabled to follow it. When opted out, the recipe is off and the map is not
                // gated.
                MapItem.TestOptIn = 0; MapItem.RefreshRecipe();
                Assert.False(recipe.m_enabled);
                Assert.False(MapItem.Gated());

                // InvalidateCache after opting in lets Gated work out its answer again instead of
                // keeping the earlier false. A Map that is only in the bag keeps the map gated, so
                // the key does not open it.
                MapItem.TestOptIn = 1; MapItem.RefreshRecipe(); MapItem.InvalidateCache();
                Assert.True(recipe.m_enabled);
                map = p.GetInventory().AddItem(MapItem.ItemName, 1, 1, 0, 0L, "");
                Assert.True(MapItem.Gated());
                Assert.False(MapItem.OpenOnKey(mm));

                // Equipping the Map and dropping the cache lifts the gate, and the key then opens
                // the large map.
                p.UseItem(null, map, true);
                MapItem.InvalidateCache();
                Assert.False(MapItem.Gated());
                Assert.True(MapItem.OpenOnKey(mm));
                Assert.Equal(Minimap.MapMode.Large, mm.m_mode);

                // keep_on_death: off takes nothing; on takes the Map out and gives it back.
                MapItem.TestKeep = 0;
                // With keep off, TakeOut returns null and leaves the inventory alone.
                Assert.Null(MapItem.TakeOut(p));
                MapItem.TestKeep = 1;
                // With keep on, TakeOut removes the Map from the inventory, and PutBack returns
                // that same object.
                List<ItemDrop.ItemData> kept = MapItem.TakeOut(p);
                Assert.False(p.GetInventory().ContainsItem(map));
                MapItem.PutBack(p, kept);
                Assert.True(p.GetInventory().ContainsItem(map));
            }
            finally
            {
                // The Map is unequipped before it is removed. Every override goes back to -1
                // before the cache is cleared and the recipe refreshed, so the recipe and the gate
                // follow the real switch again.
                if (map != null) { p.UnequipItem(map, false); p.GetInventory().RemoveItem(map); }
                MapItem.TestOptIn = -1; MapItem.TestKeep = -1;
                MapItem.InvalidateCache(); MapItem.RefreshRecipe();
                mm.SetMapMode(Minimap.MapMode.Small);
                // The world's registries go back to what they held before the test.
                ZNetScene.instance.m_prefabs.Clear(); ZNetScene.instance.m_prefabs.AddRange(prefabs);
                ObjectDB.instance.m_items.Clear(); ObjectDB.instance.m_items.AddRange(items);
                ObjectDB.instance.m_recipes.Clear(); ObjectDB.instance.m_recipes.AddRange(recipes);
                // The named entry goes back to its earlier prefab, or is removed if nothing was
                // registered under that hash before.
                if (named != null) ZNetScene.instance.m_namedPrefabs[MapItem.ItemName.GetStableHashCode()] = named;
                else ZNetScene.instance.m_namedPrefabs.Remove(MapItem.ItemName.GetStableHashCode());
            }
        }

        [Fact]
        public void MapItemSwitchIsSavedPerPc()
        {
            // A temporary path unique to this run, so the test never reads or writes the real
            // per-PC settings file.
            string scratch = Path.Combine(Path.GetTempPath(), "mapitem-" + Guid.NewGuid().ToString("N") + ".txt");
            MapItem.TestFilePath = scratch;
            try
            {
                // Loading a file that does not exist yet gives OptIn false.
                MapItem.Load();
                Assert.False(MapItem.OptIn);
                // SetOptIn writes the switch to the file in key = value form, and a second Load
                // reads true back from it.
                MapItem.SetOptIn(true);
                Assert.Contains("map_item = true", File.ReadAllText(scratch));
                MapItem.Load();
                Assert.True(MapItem.OptIn);
            }
            finally
            {
                // Clearing the path and loading again returns OptIn to the real file's value
                // before the temporary file is deleted.
                MapItem.TestFilePath = null;
                MapItem.Load();
                File.Delete(scratch);
            }
        }
    }
}
