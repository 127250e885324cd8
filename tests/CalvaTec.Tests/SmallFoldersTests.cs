using System;
using System.Collections.Generic;
using System.Linq;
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

        private static PieceTable Table(string name)
        {
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                PieceTable t = item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
                if (t != null && t.name == name) { return t; }
            }
            return null;
        }

        private static Piece NewPiece(string name, Piece.PieceCategory cat)
        {
            var go = new GameObject(name);
            Piece p = go.AddComponent<Piece>();
            p.m_name = "$" + name;
            p.m_category = cat;
            return p;
        }

        // Odin Architect's pieces move onto the hammer with their tabs mapped, its hammer can no
        // longer be crafted, and enabled = false puts everything back.
        [Fact]
        public void HammerMergeMovesRowsOntoTheHammerAndBack()
        {
            PieceTable hammer = Table("_HammerPieceTable");
            var odinTable = new GameObject("_HammerPieceTable2").AddComponent<PieceTable>();
            Piece misc = NewPiece("odin_bench", Piece.PieceCategory.Misc);
            Piece other = NewPiece("odin_lamp", Piece.PieceCategory.Feasts);
            odinTable.m_pieces.Add(misc.gameObject);
            odinTable.m_pieces.Add(other.gameObject);
            var odinHammer = new GameObject("OdinHammer").AddComponent<ItemDrop>();
            odinHammer.m_itemData.m_shared.m_buildPieces = odinTable;
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = odinHammer;
            ObjectDB.instance.m_items.Add(odinHammer.gameObject);
            ObjectDB.instance.m_recipes.Add(recipe);
            try
            {
                GarviFen.HammerMerge339.Apply("test");
                Assert.Empty(odinTable.m_pieces);
                Assert.Contains(misc.gameObject, hammer.m_pieces);
                Assert.Contains(other.gameObject, hammer.m_pieces);
                Assert.Equal(Piece.PieceCategory.Crafting, misc.m_category);
                Assert.Equal(Piece.PieceCategory.Feasts, other.m_category);
                Assert.False(recipe.m_enabled);
                // A mod that puts a piece back on its own table is merged again at the next menu refresh.
                Piece late = NewPiece("odin_door", Piece.PieceCategory.Misc);
                odinTable.m_pieces.Add(late.gameObject);
                GarviFen.HammerMerge339.Reassert(hammer);
                Assert.Contains(late.gameObject, hammer.m_pieces);

                GarviFen.HammerMerge339.TestEnabled = 0;
                GarviFen.HammerMerge339.Apply("test off");
                Assert.Equal(3, odinTable.m_pieces.Count);
                Assert.DoesNotContain(misc.gameObject, hammer.m_pieces);
                Assert.Equal(Piece.PieceCategory.Misc, misc.m_category);
                Assert.True(recipe.m_enabled);
            }
            finally
            {
                GarviFen.HammerMerge339.TestEnabled = -1;
                ObjectDB.instance.m_items.Remove(odinHammer.gameObject);
                ObjectDB.instance.m_recipes.Remove(recipe);
                GarviFen.HammerMerge339.Apply("test cleanup");
            }
        }

        // The [planbuild] costs and weights replace PlanBuild's own, and the bypass puts PlanBuild's back.
        [Fact]
        public void PlanBuildCostsAndWeightsFollowTheFile()
        {
            Recipe hammerRecipe = ObjectDB.instance.m_recipes.Find(r => r.m_item != null && r.m_item.name == "PlanHammer");
            Assert.NotNull(hammerRecipe);
            try
            {
                Assert.Equal(5, EvbeZa.PlanBuildCosts338.ApplyAll("test"));
                EvbeZa.PlanBuildCosts338.Entry e = EvbeZa.PlanBuildCosts338.Entries[0];
                Assert.True(EvbeZa.PlanBuildCosts338.Current(e, out string station, out int level, out string cost));
                Assert.Equal("Bronze:2,FineWood:5,GreydwarfEye:5 @ $piece_forge 1", cost + " @ " + station + " " + level);
                Assert.Equal(2f, hammerRecipe.m_item.m_itemData.m_shared.m_weight);
                Piece totem = ZNetScene.instance.GetPrefab("piece_plan_totem").GetComponent<Piece>();
                Assert.Equal("FineWood:10,Bronze:2,SurtlingCore:1,GreydwarfEye:5", string.Join(",", Array.ConvertAll(totem.m_resources, r => r.m_resItem.name + ":" + r.m_amount)));

                EvbeZa.PlanBuildCosts338.TestBypass = true;
                EvbeZa.PlanBuildCosts338.ApplyAll("test bypass");
                Assert.True(EvbeZa.PlanBuildCosts338.Current(e, out station, out level, out cost));
                Assert.Equal("Wood:1 @ $piece_workbench 1", cost + " @ " + station + " " + level);
                Assert.Equal(0f, hammerRecipe.m_item.m_itemData.m_shared.m_weight);

                // An unknown item keeps PlanBuild's own cost for that one thing.
                EvbeZa.PlanBuildCosts338.TestBypass = false;
                WithBalance("[planbuild]\nhammer_cost = Unobtainium:3\n", () => EvbeZa.PlanBuildCosts338.ApplyAll("test unknown"));
                Assert.True(EvbeZa.PlanBuildCosts338.Current(e, out station, out level, out cost));
                Assert.Equal("Wood:1", cost);
            }
            finally
            {
                EvbeZa.PlanBuildCosts338.TestBypass = false;
                EvbeZa.PlanBuildCosts338.ApplyAll("test cleanup");
            }
        }

        // Plans take their original's category and tags, and hide while the original is locked on the hammer.
        [Fact]
        public void PlanHammerMirrorsTheHammer()
        {
            PieceTable plans = EvbeZa.PbApi338.PlanTable();
            Player player = Player.m_localPlayer;
            var known = new HashSet<string> { "$piece_woodwall", "$piece_stonewall2x1" };
            Piece woodwall = ZNetScene.instance.GetPrefab("woodwall").GetComponent<Piece>();
            Piece wallPlan = ZNetScene.instance.GetPrefab("woodwall_planned").GetComponent<Piece>();
            Piece stonePlan = ZNetScene.instance.GetPrefab("stone_wall_2x1_planned").GetComponent<Piece>();
            Piece.UsageTagFlags usage = woodwall.m_usage;
            try
            {
                woodwall.m_usage |= Piece.UsageTagFlags.Door;
                HashSet<Piece> allowed = EvbeZa.PlanBuildMirror338.Before(plans, known, player, false);
                Assert.Equal(woodwall.m_usage, wallPlan.m_usage);
                Assert.Contains(wallPlan, allowed);
                known.Remove("$piece_stonewall2x1");
                known.Add(stonePlan.m_name);
                plans.UpdateAvailable(known, player, false, false);
                allowed = EvbeZa.PlanBuildMirror338.Before(plans, known, player, false);
                EvbeZa.PlanBuildMirror338.After(plans, allowed, plans.m_availablePiecesByCategory);
                Assert.DoesNotContain(stonePlan, plans.m_availablePieces);
                EvbeZa.PlanBuildMirror338.TestBypass = true;
                Assert.Null(EvbeZa.PlanBuildMirror338.Before(plans, known, player, false));
            }
            finally
            {
                EvbeZa.PlanBuildMirror338.TestBypass = false;
                woodwall.m_usage = usage;
            }
        }

        // While a blueprint is placed, the pieces the player has not unlocked are left out, and the lists come back.
        [Fact]
        public void BlueprintSkipsLockedPieces()
        {
            Player player = Player.m_localPlayer;
            Type bpType = HarmonyLib.AccessTools.TypeByName("PlanBuild.Blueprints.Blueprint");
            Type entryType = HarmonyLib.AccessTools.TypeByName("PlanBuild.Blueprints.PieceEntry");
            var local = (System.Collections.IDictionary)HarmonyLib.AccessTools.Field(HarmonyLib.AccessTools.TypeByName("PlanBuild.Blueprints.BlueprintManager"), "LocalBlueprints").GetValue(null);
            Array entries = Array.CreateInstance(entryType, 3);
            string[] names = { "woodwall", "stone_wall_2x1", "foo" };
            for (int i = 0; i < 3; i++)
            {
                object e = Activator.CreateInstance(entryType);
                entryType.GetField("name").SetValue(e, names[i]);
                entries.SetValue(e, i);
            }
            object bp = Activator.CreateInstance(bpType);
            bpType.GetField("PieceEntries").SetValue(bp, entries);
            bpType.GetField("MirroredPieceEntries").SetValue(bp, entries);
            Func<string[]> now = () => ((Array)bpType.GetField("PieceEntries").GetValue(bp)).Cast<object>().Select(e => (string)entryType.GetField("name").GetValue(e)).ToArray();
            local["bp"] = bp;
            var bpPiece = new GameObject("bp").AddComponent<Piece>();
            player.m_knownRecipes.Add("$piece_woodwall");
            try
            {
                EvbeZa.PlanBuildLocked338.Swap swap = EvbeZa.PlanBuildLocked338.Filter(bpPiece);
                Assert.Equal(new[] { "woodwall", "foo" }, now());
                Assert.Null(bpType.GetField("MirroredPieceEntries").GetValue(bp));
                EvbeZa.PlanBuildLocked338.Restore(swap, true);
                Assert.Equal(names, now());
                Assert.NotNull(bpType.GetField("MirroredPieceEntries").GetValue(bp));
                Assert.Equal("Blueprint: 1 of 3 pieces skipped (not unlocked yet)", EvbeZa.PlanBuildLocked338.LastMessage);
                WithBalance("[planbuild]\nblueprint_locked = place\n", () => Assert.Null(EvbeZa.PlanBuildLocked338.Filter(bpPiece)));
            }
            finally
            {
                player.m_knownRecipes.Remove("$piece_woodwall");
                local.Remove("bp");
            }
        }
    }
}
