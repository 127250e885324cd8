using System;
using System.Collections.Generic;
using ElmeTix;
using FentaRix;
using ObdeNix;
using ObraTec;
using PrileDor;
using PrireTo;
using UnityEngine;
using Xunit;

namespace CalvaTec.Tests
{
    // The rules under the small folders' jobs: forge odds, the load-to-speed curve, the feed range,
    // the flow stopping reasons and the ship zoom factor.
    [Collection("world")]
    public class SmallFoldersTests
    {
        // Runs with the server's balance text in force, then goes back to the local file.
        private static void WithBalance(string text, Action body)
        {
            Balance.UseServer(text);
            try { body(); }
            finally { Balance.ResetToLocal(); }
        }

        [Fact]
        public void ForgeOddsKeepTheGamesSuccessCapBreakAndRestoreWhenOff()
        {
            var sd = new ItemDrop.ItemData.SharedData { m_upgradeChance = 0.5f, m_breakChance = 0.2f };
            ForgeOdds.ApplyTo(sd, "TestIdol");
            Assert.Equal(0.5f, sd.m_upgradeChance, 3);
            Assert.Equal(0.05f, sd.m_breakChance, 3);
            Assert.Equal("success", ForgeOdds.Outcome(0.3f, 0.5f, 0.05f));
            Assert.Equal("downgrade", ForgeOdds.Outcome(0.7f, 0.5f, 0.05f));
            Assert.Equal("break", ForgeOdds.Outcome(0.97f, 0.5f, 0.05f));
            // Success plus break never passes 1, and switching off puts the game's own numbers back.
            WithBalance("[forge]\nsuccess_chance = 0.97\nbreak_chance = 0.05\n", () => ForgeOdds.ApplyTo(sd, "TestIdol"));
            Assert.Equal(0.97f, sd.m_upgradeChance, 3);
            Assert.Equal(0.03f, sd.m_breakChance, 3);
            WithBalance("[forge]\nenabled = false\n", () => ForgeOdds.ApplyTo(sd, "TestIdol"));
            Assert.Equal(0.5f, sd.m_upgradeChance, 3);
            Assert.Equal(0.2f, sd.m_breakChance, 3);
        }

        [Fact]
        public void ForgeRefundCountsEveryLevelButNeverTheIdol()
        {
            var iron = new GameObject("Iron").AddComponent<ItemDrop>();
            var idol = new GameObject("Upgrader0Weapon").AddComponent<ItemDrop>();
            Recipe r = ScriptableObject.CreateInstance<Recipe>();
            r.m_resources = new[]
            {
                new Piece.Requirement { m_resItem = iron, m_amount = 10, m_amountPerLevel = 5 },
                new Piece.Requirement { m_resItem = idol, m_amount = 1, m_amountPerLevel = 1, m_upgraderResource = true },
            };
            List<KeyValuePair<ItemDrop, int>> back = ForgeRefund.Amounts(r, 4, 0.7f);
            Assert.Single(back);
            Assert.Same(iron, back[0].Key);
            Assert.Equal(28, back[0].Value); // (10 + 5 + 10 + 15) x 0.7
        }

        [Fact]
        public void LoadSlowsTheShipDownToItsFloor()
        {
            Cfg c = new Cfg { EmptyBonus = 0.05f, MaxFactor = 0.4f, Floor = 1f / 3f };
            Assert.Equal(1.05f, ShipLoadCore.SpeedFactor(0f, 300f, 2560f, c), 3);
            Assert.Equal(1.025f, ShipLoadCore.SpeedFactor(150f, 300f, 2560f, c), 3);
            Assert.Equal(0.70f, ShipLoadCore.SpeedFactor(1430f, 300f, 2560f, c), 3);
            Assert.Equal(0.40f, ShipLoadCore.SpeedFactor(2560f, 300f, 2560f, c), 3);
            Assert.Equal(1f / 3f, ShipLoadCore.SpeedFactor(9000f, 300f, 2560f, c), 3);
            Assert.Equal(1f, ShipLoadCore.SpeedFactor(0f, 0f, 100f, c), 3);
        }

        [Fact]
        public void FeedRangeCountsOnlyPlayerChestsWithinReach()
        {
            var body = new GameObject("Boar").AddComponent<Character>();
            body.m_radius = 0.5f;
            Vector3 chest = new Vector3(10f, 0f, 0f);
            // walk_distance 1 + radius 0.5 + 0.25 on the ground, and at most 2 m up or down.
            Assert.True(AutoFeed339.Within(new Vector3(8.3f, 0f, 0f), chest, body));
            Assert.False(AutoFeed339.Within(new Vector3(8.2f, 0f, 0f), chest, body));
            Assert.False(AutoFeed339.Within(new Vector3(10f, 2.5f, 0f), chest, body));

            var mine = new GameObject("piece_chest_wood(Clone)").AddComponent<Container>();
            var loot = new GameObject("TreasureChest_forest(Clone)").AddComponent<Container>();
            var far = new GameObject("piece_chest(Clone)").AddComponent<Container>();
            far.transform.position = new Vector3(100f, 0f, 0f);
            Assert.True(AutoFeed339.IsPlayerContainer(mine));
            Assert.False(AutoFeed339.IsPlayerContainer(loot));
            AutoFeed339.Add(mine);
            AutoFeed339.Add(loot);
            AutoFeed339.Add(far);
            AutoFeed339.Add(mine);
            var near = new List<Container>();
            AutoFeed339.Nearby(Vector3.zero, 30f, near);
            Assert.Equal(new[] { mine }, near.ToArray());
            UnityEngine.Object.DestroyImmediate(mine.gameObject);
            AutoFeed339.Nearby(Vector3.zero, 300f, near);
            Assert.Equal(new[] { far }, near.ToArray());
            AutoFeed339.Remove(far);
            Assert.Empty(AutoFeed339.All);
            Assert.True(AutoFeed339.IsBanned("SerpentMeat"));
            Assert.False(AutoFeed339.IsBanned("Raspberry"));
        }

        [Fact]
        public void FlowStopsForEachReason()
        {
            // A bowl: the stream runs to its bottom and closes in a pool there.
            var bowl = new FlowSolver((x, z) => (x * x + z * z) / 10f + 40f, (x, z) => false);
            Assert.Equal(FlowEnd.Flat, bowl.RunAll(5, 0));
            Assert.Equal(6, bowl.Stream.Count);
            Assert.Single(bowl.Pools);
            Assert.True(bowl.Pools[0].Closed);
            FlowData saved = FlowData.Load(FlowData.From(bowl, new List<List<FlowSpring.RectI>>()).Save());
            Assert.Equal(FlowEnd.Flat, saved.End);
            Assert.Equal(6, saved.Stream.Count);

            Assert.Equal(FlowEnd.Sea, new FlowSolver((x, z) => 40f - x, (x, z) => false).RunAll(0, 0));
            Assert.Equal(FlowEnd.Blocked, new FlowSolver((x, z) => 40f, (x, z) => true).RunAll(0, 0));
            var slope = new FlowSolver((x, z) => 1000f - x, (x, z) => false) { MaxStream = 20f };
            Assert.Equal(FlowEnd.LengthCap, slope.RunAll(0, 0));
            var capped = new FlowSolver((x, z) => 1000f - x, (x, z) => false) { MaxWork = 50 };
            Assert.Equal(FlowEnd.WorkCap, capped.RunAll(0, 0));
        }

        [Fact]
        public void ZoomFactorStepsByHullSizeWithTheBoost()
        {
            // Defaults: 10 % a step, then x 1.5 for every ship.
            Assert.Equal(1.5f, ShipZoom.Factor(0), 3);
            Assert.Equal(1.65f, ShipZoom.Factor(1), 3);
            Assert.Equal(1.35f, ShipZoom.Factor(-1), 3);
            Assert.Equal(0.15f, ShipZoom.Factor(-20), 3);
            WithBalance("[ship_zoom]\nstep_percent = 20\nboost_percent = 0\n", () => Assert.Equal(1.4f, ShipZoom.Factor(2), 3));
            Assert.Equal(-1, ShipZoom.StepOf("Raft", 6.91f));
            Assert.Equal(1, ShipZoom.StepOf("VikingShip", 17f));
            Assert.Equal(2, ShipZoom.StepOf("VikingShip_Ashlands", 22.5f));
        }
    }
}
