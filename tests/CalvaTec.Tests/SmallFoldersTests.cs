/*
 * Checks the rules and game hooks of many small features inside the shared test world: forge odds
 * and refunds, ship load, storms and zoom, tames feeding from chests, stream solving, hammer and
 * plan merges, grid placement, ammo slots and more. Most tests build game objects, then drive the
 * game through its own entry points, such as OnSpawned, CustomFixedUpdate, DoCrafting,
 * UpdateCamera and StubEngine.Run, so the patched code runs as it does in play. Every global a
 * test changes is put back in finally. Test* overrides use -1 or false to mean "follow the file".
 */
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
            // The reset sits in finally, so an assertion thrown inside body still restores the
            // local file for the tests that follow.
            Balance.UseServer(text);
            try { body(); }
            finally { Balance.ResetToLocal(); }
        }

        [Fact]
        public void ForgeOddsKeepTheGamesSuccessCapBreakAndRestoreWhenOff()
        {
            // ApplyTo with the local balance keeps the 0.5 success chance and cuts the break
            // chance from 0.2 to 0.05.
            var sd = new ItemDrop.ItemData.SharedData { m_upgradeChance = 0.5f, m_breakChance = 0.2f };
            ForgeOdds.ApplyTo(sd, "TestIdol");
            Assert.Equal(0.5f, sd.m_upgradeChance, 3);
            Assert.Equal(0.05f, sd.m_breakChance, 3);
            // Outcome reads a roll against the two chances. 0.3 is under the 0.5 success chance,
            // 0.7 lands between success and break and gives a downgrade, and 0.97 falls in the
            // break share at the top.
            Assert.Equal("success", ForgeOdds.Outcome(0.3f, 0.5f, 0.05f));
            Assert.Equal("downgrade", ForgeOdds.Outcome(0.7f, 0.5f, 0.05f));
            Assert.Equal("break", ForgeOdds.Outcome(0.97f, 0.5f, 0.05f));
            // Success plus break never passes 1, and switching off puts the game's own numbers back.
            WithBalance("[forge]\nsuccess_chance = 0.97\nbreak_chance = 0.05\n", () => ForgeOdds.ApplyTo(sd, "TestIdol"));
            Assert.Equal(0.97f, sd.m_upgradeChance, 3);
            Assert.Equal(0.03f, sd.m_breakChance, 3);
            // enabled = false brings back 0.5 and 0.2 even though sd held 0.97 and 0.03 just
            // before, so ApplyTo must keep the game's own values after first changing them.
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
            // Amounts for a target level of 4 with a 0.7 share. Level 1 costs m_amount, 10. Each
            // level n above it costs m_amountPerLevel x (n - 1), that is 5, 10 and 15. The Idol
            // row is marked m_upgraderResource and gives nothing back.
            List<KeyValuePair<ItemDrop, int>> back = ForgeRefund.Amounts(r, 4, 0.7f);
            Assert.Single(back);
            Assert.Same(iron, back[0].Key);
            Assert.Equal(28, back[0].Value); // (10 + 5 + 10 + 15) x 0.7
        }

        [Fact]
        public void LoadSlowsTheShipDownToItsFloor()
        {
            // EmptyBonus is the extra speed with no load, MaxFactor is the speed at the load
            // limit, and Floor is the lowest the factor may go.
            Cfg c = new Cfg { EmptyBonus = 0.05f, MaxFactor = 0.4f, Floor = 1f / 3f };
            // Arguments are weight, normal load and limit. From 0 to 300 kg the factor falls from
            // 1.05 to 1, so 150 kg gives 1.025. From 300 to 2560 kg it falls from 1 to 0.4, so
            // 1430 kg, halfway, gives 1 - 0.6 x 0.5 = 0.7. At 9000 kg it is held at the 1/3 floor.
            Assert.Equal(1.05f, ShipLoadCore.SpeedFactor(0f, 300f, 2560f, c), 3);
            Assert.Equal(1.025f, ShipLoadCore.SpeedFactor(150f, 300f, 2560f, c), 3);
            Assert.Equal(0.70f, ShipLoadCore.SpeedFactor(1430f, 300f, 2560f, c), 3);
            Assert.Equal(0.40f, ShipLoadCore.SpeedFactor(2560f, 300f, 2560f, c), 3);
            Assert.Equal(1f / 3f, ShipLoadCore.SpeedFactor(9000f, 300f, 2560f, c), 3);
            // With a normal load of 0 the factor is a flat 1, with no empty bonus.
            Assert.Equal(1f, ShipLoadCore.SpeedFactor(0f, 0f, 100f, c), 3);
        }

        [Fact]
        public void FeedRangeCountsOnlyPlayerChestsWithinReach()
        {
            var body = new GameObject("Boar").AddComponent<Character>();
            body.m_radius = 0.5f;
            Vector3 chest = new Vector3(10f, 0f, 0f);
            // walk_distance 1 + radius 0.5 + 0.25 on the ground, and at most 2 m up or down.
            Assert.True(AutoFeed.Within(new Vector3(8.3f, 0f, 0f), chest, body));
            // The reach is 1 + 0.5 + 0.25 = 1.75 m. 8.3 is 1.7 m from the chest and counts, while
            // 8.2 is 1.8 m off and does not. A point 2.5 m straight above is out on height alone.
            Assert.False(AutoFeed.Within(new Vector3(8.2f, 0f, 0f), chest, body));
            Assert.False(AutoFeed.Within(new Vector3(10f, 2.5f, 0f), chest, body));

            // The three containers differ only in their object names, so player chests are told
            // from loot chests by the prefab name.
            var mine = new GameObject("piece_chest_wood(Clone)").AddComponent<Container>();
            var loot = new GameObject("TreasureChest_forest(Clone)").AddComponent<Container>();
            var far = new GameObject("piece_chest(Clone)").AddComponent<Container>();
            far.transform.position = new Vector3(100f, 0f, 0f);
            Assert.True(AutoFeed.IsPlayerContainer(mine));
            Assert.False(AutoFeed.IsPlayerContainer(loot));
            // Adding a loot chest and adding mine twice still leaves mine listed once and the loot
            // chest not at all.
            AutoFeed.Add(mine);
            AutoFeed.Add(loot);
            AutoFeed.Add(far);
            AutoFeed.Add(mine);
            var near = new List<Container>();
            // Nearby clears near and refills it with listed chests within the radius. The far
            // chest at 100 m is outside 30.
            AutoFeed.Nearby(Vector3.zero, 30f, near);
            Assert.Equal(new[] { mine }, near.ToArray());
            // A destroyed chest drops out of both Nearby and All without Remove being called.
            UnityEngine.Object.DestroyImmediate(mine.gameObject);
            AutoFeed.Nearby(Vector3.zero, 300f, near);
            Assert.Equal(new[] { far }, near.ToArray());
            AutoFeed.Remove(far);
            Assert.Empty(AutoFeed.All);
            // SerpentMeat is banned from feeding and a raspberry is not.
            Assert.True(AutoFeed.IsBanned("SerpentMeat"));
            Assert.False(AutoFeed.IsBanned("Raspberry"));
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
            // A Save and Load round trip with no rectangle lists keeps the end reason and all six
            // stream cells.
            FlowData saved = FlowData.Load(FlowData.From(bowl, new List<List<FlowSpring.RectI>>()).Save());
            Assert.Equal(FlowEnd.Flat, saved.End);
            Assert.Equal(6, saved.Stream.Count);

            // A plane falling along x ends at Sea. A flat plane with every cell blocked ends
            // Blocked. On a long slope, MaxStream 20 stops the stream by length and MaxWork 50
            // stops it by work.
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
            // StepOf maps a prefab name and a size to a step: a Raft at 6.91 is step -1, a
            // VikingShip at 17 is step 1, and 22.5 is step 2.
            Assert.Equal(-1, ShipZoom.StepOf("Raft", 6.91f));
            Assert.Equal(1, ShipZoom.StepOf("VikingShip", 17f));
            Assert.Equal(2, ShipZoom.StepOf("VikingShip_Ashlands", 22.5f));
        }

        private static PieceTable Table(string name)
        {
            // Finds a build table by object name among the shared build pieces of ObjectDB's
            // items. It returns null when no item carries that table.
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                PieceTable t = item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
                if (t != null && t.name == name) { return t; }
            }
            return null;
        }

        private static Piece NewPiece(string name, Piece.PieceCategory cat)
        {
            // A bare piece whose m_name is the object name with a $ prefix, which is the key form
            // the game's piece names use.
            var go = new GameObject(name);
            Piece p = go.AddComponent<Piece>();
            p.m_name = "$" + name;
            p.m_category = cat;
            return p;
        }

        // When the player spawns, Odin Architect's pieces move onto the hammer with their tabs mapped and
        // its hammer can no longer be crafted; a hammer menu refresh merges late pieces; enabled = false
        // puts everything back.
        [Fact]
        public void HammerMergeMovesRowsOntoTheHammerAndBack()
        {
            // The game's own hammer table, found through ObjectDB's items.
            PieceTable hammer = Table("_HammerPieceTable");
            // The second table with two pieces, its OdinHammer item and that item's recipe, added
            // to ObjectDB so the spawn pass finds them.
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
                // OnSpawned runs the merge. Both pieces move to the hammer, Misc maps to Crafting
                // while Feasts is kept, and the OdinHammer recipe is switched off.
                Player.m_localPlayer.OnSpawned();
                Assert.Empty(odinTable.m_pieces);
                Assert.Contains(misc.gameObject, hammer.m_pieces);
                Assert.Contains(other.gameObject, hammer.m_pieces);
                Assert.Equal(Piece.PieceCategory.Crafting, misc.m_category);
                Assert.Equal(Piece.PieceCategory.Feasts, other.m_category);
                Assert.False(recipe.m_enabled);
                // A mod that puts a piece back on its own table is merged again at the next menu refresh.
                Piece late = NewPiece("odin_door", Piece.PieceCategory.Misc);
                odinTable.m_pieces.Add(late.gameObject);
                // UpdateAvailable is the menu refresh that merges a piece added to the old table
                // after spawn.
                hammer.UpdateAvailable(Player.m_localPlayer.m_knownRecipes, Player.m_localPlayer, false, false);
                Assert.Contains(late.gameObject, hammer.m_pieces);

                // TestEnabled 0 acts as enabled = false. The next spawn returns all three pieces
                // to their table with their old categories and switches the recipe back on.
                GarviFen.HammerMerge.TestEnabled = 0;
                Player.m_localPlayer.OnSpawned();
                Assert.Equal(3, odinTable.m_pieces.Count);
                Assert.DoesNotContain(misc.gameObject, hammer.m_pieces);
                Assert.Equal(Piece.PieceCategory.Misc, misc.m_category);
                Assert.True(recipe.m_enabled);
            }
            finally
            {
                GarviFen.HammerMerge.TestEnabled = -1;
                ObjectDB.instance.m_items.Remove(odinHammer.gameObject);
                ObjectDB.instance.m_recipes.Remove(recipe);
                // With the override cleared and the test hammer gone from ObjectDB, a last spawn
                // pass applies the file's own setting again.
                Player.m_localPlayer.OnSpawned();
            }
        }

        // When the player spawns, the [planbuild] costs and weights replace PlanBuild's own, and the bypass
        // puts PlanBuild's back.
        [Fact]
        public void PlanBuildCostsAndWeightsFollowTheFile()
        {
            Player player = Player.m_localPlayer;
            // The PlanHammer recipe must already be loaded in the world for this test.
            Recipe hammerRecipe = ObjectDB.instance.m_recipes.Find(r => r.m_item != null && r.m_item.name == "PlanHammer");
            Assert.NotNull(hammerRecipe);
            try
            {
                player.OnSpawned();
                // The first cost entry, read back through Current as cost, station name and
                // station level.
                EvbeZa.PlanBuildCosts.Entry e = EvbeZa.PlanBuildCosts.Entries[0];
                Assert.True(EvbeZa.PlanBuildCosts.Current(e, out string station, out int level, out string cost));
                // With the file's [planbuild] values, the hammer costs Bronze, FineWood and
                // GreydwarfEye at forge level 1. It weighs what the game's Hammer weighs, and the
                // totem takes the file's list.
                Assert.Equal("Bronze:2,FineWood:5,GreydwarfEye:5 @ $piece_forge 1", cost + " @ " + station + " " + level);
                Assert.Equal(ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_weight, hammerRecipe.m_item.m_itemData.m_shared.m_weight);
                Piece totem = ZNetScene.instance.GetPrefab("piece_plan_totem").GetComponent<Piece>();
                Assert.Equal("FineWood:10,Bronze:2,SurtlingCore:1,GreydwarfEye:5", string.Join(",", Array.ConvertAll(totem.m_resources, r => r.m_resItem.name + ":" + r.m_amount)));

                // TestBypass puts the plan mod's own values back: Wood:1 at the workbench and a
                // weight of 0.
                EvbeZa.PlanBuildCosts.TestBypass = true;
                player.OnSpawned();
                Assert.True(EvbeZa.PlanBuildCosts.Current(e, out station, out level, out cost));
                Assert.Equal("Wood:1 @ $piece_workbench 1", cost + " @ " + station + " " + level);
                Assert.Equal(0f, hammerRecipe.m_item.m_itemData.m_shared.m_weight);

                // An unknown item keeps PlanBuild's own cost for that one thing.
                EvbeZa.PlanBuildCosts.TestBypass = false;
                // Unobtainium is not an item in ObjectDB. Current still returns true, and only
                // that entry's cost stays at the mod's own Wood:1.
                WithBalance("[planbuild]\nhammer_cost = Unobtainium:3\n", () => player.OnSpawned());
                Assert.True(EvbeZa.PlanBuildCosts.Current(e, out station, out level, out cost));
                Assert.Equal("Wood:1", cost);
            }
            finally
            {
                EvbeZa.PlanBuildCosts.TestBypass = false;
                // A final spawn with the bypass off applies the file's values again over whatever
                // the test left.
                player.OnSpawned();
            }
        }

        // Plans take their original's category and tags, and hide while the original is locked on the hammer.
        [Fact]
        public void PlanHammerMirrorsTheHammer()
        {
            // The plan hammer's table. The mirror runs on each UpdateAvailable call on it.
            PieceTable plans = EvbeZa.PbApi.PlanTable();
            Player player = Player.m_localPlayer;
            var known = new HashSet<string> { "$piece_woodwall", "$piece_stonewall2x1" };
            Piece woodwall = ZNetScene.instance.GetPrefab("woodwall").GetComponent<Piece>();
            Piece wallPlan = ZNetScene.instance.GetPrefab("woodwall_planned").GetComponent<Piece>();
            Piece stonePlan = ZNetScene.instance.GetPrefab("stone_wall_2x1_planned").GetComponent<Piece>();
            // The wall's usage flags are saved so finally can undo the Door flag added for the
            // check.
            Piece.UsageTagFlags usage = woodwall.m_usage;
            try
            {
                woodwall.m_usage |= Piece.UsageTagFlags.Door;
                // The refresh copies the woodwall's flags, now including Door, onto its plan.
                plans.UpdateAvailable(known, player, false, false);
                Assert.Equal(woodwall.m_usage, wallPlan.m_usage);
                // The stone wall's plan is known, but the wall is still locked on the hammer.
                known.Remove("$piece_stonewall2x1");
                known.Add(stonePlan.m_name);
                plans.UpdateAvailable(known, player, false, false);
                Assert.DoesNotContain(stonePlan, plans.m_availablePieces);
                // TestBypass turns the lock check off, so the same refresh lists the stone wall's
                // plan.
                EvbeZa.PlanBuildMirror.TestBypass = true;
                plans.UpdateAvailable(known, player, false, false);
                Assert.Contains(stonePlan, plans.m_availablePieces);
            }
            finally
            {
                EvbeZa.PlanBuildMirror.TestBypass = false;
                woodwall.m_usage = usage;
                // A refresh after the flags are restored returns the plan's usage to its old value
                // too.
                plans.UpdateAvailable(known, player, false, false);
            }
        }

        // While a blueprint's own piece is placed, the pieces the player has not unlocked are left out, and the lists come back.
        [Fact]
        public void BlueprintSkipsLockedPieces()
        {
            Player player = Player.m_localPlayer;
            // The plan mod's blueprint types are reached by full name through AccessTools and
            // ordinary reflection.
            Type bpType = HarmonyLib.AccessTools.TypeByName("PlanBuild.Blueprints.Blueprint");
            Type entryType = HarmonyLib.AccessTools.TypeByName("PlanBuild.Blueprints.PieceEntry");
            var local = (System.Collections.IDictionary)HarmonyLib.AccessTools.Field(HarmonyLib.AccessTools.TypeByName("PlanBuild.Blueprints.BlueprintManager"), "LocalBlueprints").GetValue(null);
            // Three entries: one the player will know, one still locked, and a name that is no
            // piece at all.
            Array entries = Array.CreateInstance(entryType, 3);
            string[] names = { "woodwall", "stone_wall_2x1", "foo" };
            for (int i = 0; i < 3; i++)
            {
                object e = Activator.CreateInstance(entryType);
                entryType.GetField("name").SetValue(e, names[i]);
                entries.SetValue(e, i);
            }
            object bp = Activator.CreateInstance(bpType);
            bpType.GetField("ID").SetValue(bp, "bp");
            bpType.GetField("PieceEntries").SetValue(bp, entries);
            // Both fields point to the same array. now() reads PieceEntries again after placing,
            // to show the full list was given back.
            bpType.GetField("MirroredPieceEntries").SetValue(bp, entries);
            Func<string[]> now = () => ((Array)bpType.GetField("PieceEntries").GetValue(bp)).Cast<object>().Select(e => (string)entryType.GetField("name").GetValue(e)).ToArray();
            // Registered as bp in the manager's static LocalBlueprints dictionary and removed
            // again in finally.
            local["bp"] = bp;
            // The build-menu piece PlanBuild makes for it, named "piece_blueprint:bp".
            bpType.GetMethod("CreatePiece").Invoke(bp, null);
            var bpPiece = (Piece)bpType.GetProperty("PiecePrefab").GetValue(bp);
            Type placerType = HarmonyLib.AccessTools.TypeByName("PlanBuild.Blueprints.Components.PlacementComponent");
            Component placer = bpPiece.GetComponent(placerType);
            // m_placed collects the names of the entries the placement actually placed.
            var placed = (List<string>)placerType.GetField("m_placed").GetValue(placer);
            Action place = () => placerType.GetMethod("PlaceBlueprint").Invoke(placer, new object[] { player, bpPiece });
            // Only woodwall is made known, so stone_wall_2x1 is the one locked piece.
            player.m_knownRecipes.Add("$piece_woodwall");
            try
            {
                place();
                // The locked stone wall is left out, while foo, which is no piece, still goes
                // through. Afterwards the blueprint holds all three entries again, the mirrored
                // list is still set, and the message counts 1 of 3 skipped.
                Assert.Equal(new[] { "woodwall", "foo" }, placed.ToArray());
                Assert.Equal(names, now());
                Assert.NotNull(bpType.GetField("MirroredPieceEntries").GetValue(bp));
                Assert.Equal("Blueprint: 1 of 3 pieces skipped (not unlocked yet)", EvbeZa.PlanBuildLocked.LastMessage);
                placed.Clear();
                // blueprint_locked = place turns skipping off, so all three names are placed.
                WithBalance("[planbuild]\nblueprint_locked = place\n", place);
                Assert.Equal(names, placed.ToArray());
            }
            finally
            {
                player.m_knownRecipes.Remove("$piece_woodwall");
                local.Remove("bp");
                UnityEngine.Object.DestroyImmediate(bpPiece.gameObject);
            }
        }

        // Storms grow with the wind between its start and full marks; a beam sea slams hardest,
        // and the storm multiplier never pushes past the cap left by the load multiplier.
        [Fact]
        public void OceanStormScalesWithWindAndWaveAngle()
        {
            // The live ocean settings. Only wind intensity and direction on EnvMan are changed,
            // and finally restores them.
            WelvoTec.OceanCfg c = WelvoTec.OceanCore.GetCfg();
            float wind = EnvMan.instance.m_windIntensity;
            Vector3 dir = EnvMan.instance.m_windDir;
            var ship = new GameObject("Karve").AddComponent<Ship>();
            try
            {
                // Storm rises in a straight line from 0 at StormStart to 1 at StormFull, so the
                // midpoint gives 0.5.
                EnvMan.instance.m_windIntensity = c.StormStart;
                Assert.Equal(0f, WelvoTec.OceanCore.Storm(c), 3);
                EnvMan.instance.m_windIntensity = (c.StormStart + c.StormFull) / 2f;
                Assert.Equal(0.5f, WelvoTec.OceanCore.Storm(c), 3);
                EnvMan.instance.m_windIntensity = c.StormFull;
                Assert.Equal(1f, WelvoTec.OceanCore.Storm(c), 3);

                // Wind along the hull's axis reads WaveFront, and wind across it reads WaveSide.
                EnvMan.instance.m_windDir = -ship.transform.forward;
                Assert.Equal(c.WaveFront, WelvoTec.OceanCore.WaveSlamFactor(ship, c), 3);
                EnvMan.instance.m_windDir = ship.transform.right;
                Assert.Equal(c.WaveSide, WelvoTec.OceanCore.WaveSlamFactor(ship, c), 3);
                Assert.Equal(1.183f, WelvoTec.OceanCore.Blend(0.5f, 0.75f, 1.25f, 0.5f), 3);

                // With a load multiplier of 2 and a cap of 2.5, a storm of 1.8 is held to 2.5 / 2
                // = 1.25. With a load of 3, already past the cap, the storm adds nothing and gives
                // 1. A storm of 0.9, under 1, passes through unchanged.
                Assert.Equal(1.25f, WelvoTec.OceanCore.CappedMultiplier(1.8f, 2f, 2.5f), 3);
                Assert.Equal(1f, WelvoTec.OceanCore.CappedMultiplier(1.8f, 3f, 2.5f), 3);
                Assert.Equal(0.9f, WelvoTec.OceanCore.CappedMultiplier(0.9f, 3f, 2.5f), 3);
            }
            finally
            {
                EnvMan.instance.m_windIntensity = wind;
                EnvMan.instance.m_windDir = dir;
                UnityEngine.Object.DestroyImmediate(ship.gameObject);
            }
        }

        // A hull of no known ship rules, falling onto the water at 5 m/s.
        private static Ship StormHull(string name)
        {
            var go = new GameObject(name);
            go.AddComponent<ZNetView>();
            go.AddComponent<Rigidbody>().linearVelocity = Vector3.down * 5f;
            go.AddComponent<WearNTear>().m_health = 1000f;
            // The hull starts at its full 1000 health, so the damage each test expects reads
            // straight off m_healthNow.
            return go.AddComponent<Ship>();
        }

        // In a storm with the sea abeam, a wave slams a crewed ship under full sail harder and the game's
        // own damage value is back after the step; an empty ship over deep water takes its slam itself.
        [Fact]
        public void StormSlamsHitHarderAndEmptyShipsTakeThemToo()
        {
            EnvMan env = EnvMan.instance;
            float wind = env.m_windIntensity;
            Vector3 dir = env.m_windDir;
            Func<float, float, float> land = WorldGenerator.instance.m_height;
            Ship crewed = StormHull("StormHullCrewed");
            Ship empty = StormHull("StormHullEmpty");
            try
            {
                env.m_windIntensity = 1f;
                env.m_windDir = crewed.transform.right;
                // Terrain height is fixed at 10 everywhere for both hulls, and finally restores
                // the generator's own function.
                WorldGenerator.instance.m_height = (x, z) => 10f;
                crewed.m_players.Add(Player.m_localPlayer);
                crewed.m_speed = Ship.Speed.Full;
                // One physics step for each hull. Both fall at 5 m/s onto the water, which is what
                // sets off the slam.
                crewed.CustomFixedUpdate(0.02f);
                empty.CustomFixedUpdate(0.02f);
                // 10 x (1 + storm 1 x full sail) x beam sea 1.25; the empty ship has no sail share.
                Assert.Equal(1000f - 25f, crewed.GetComponent<WearNTear>().m_healthNow, 1);
                // m_waterImpactDamage reads the game's 10 again, so the raise lasts only for the
                // step.
                Assert.Equal(10f, crewed.m_waterImpactDamage);
                // The empty ship takes 10 x 1 x 1.25 = 12.5, half of the crewed hull's 10 x 2 x
                // 1.25 = 25.
                Assert.Equal(1000f - 12.5f, empty.GetComponent<WearNTear>().m_healthNow, 1);
            }
            finally
            {
                env.m_windIntensity = wind;
                env.m_windDir = dir;
                WorldGenerator.instance.m_height = land;
                UnityEngine.Object.DestroyImmediate(crewed.gameObject);
                UnityEngine.Object.DestroyImmediate(empty.gameObject);
            }
        }

        // In a storm an empty ship drifts downwind, and with the sea abeam it rolls more for the step;
        // its roll damping is the game's own again after it.
        [Fact]
        public void StormDriftsEmptyShipsAndRollsThemAbeam()
        {
            EnvMan env = EnvMan.instance;
            float wind = env.m_windIntensity;
            Vector3 dir = env.m_windDir;
            Ship ship = StormHull("StormHullDrift");
            Rigidbody body = ship.GetComponent<Rigidbody>();
            try
            {
                env.m_windIntensity = 1f;
                env.m_windDir = ship.transform.right;
                // Roll damping is set to 0.5 so the test can check it is raised only for the step
                // and then restored.
                ship.m_angularDamping = 0.5f;
                // The hull moves 1 m/s forward along z and rolls at 1 about z, with the wind
                // blowing along +x.
                body.linearVelocity = Vector3.forward;
                body.angularVelocity = Vector3.forward;
                ship.CustomFixedUpdate(0.02f);
                // Full storm: 4 x the way kept, plus 1.5 x 0.6 m/s downwind; roll damping x 0.8 abeam.
                Assert.Equal(0.9f, body.linearVelocity.x, 3);
                Assert.Equal(4f, body.linearVelocity.z, 3);
                Assert.Equal(0.6f, body.angularVelocity.z, 3);
                // After the step, damping reads the 0.5 set above.
                Assert.Equal(0.5f, ship.m_angularDamping);
            }
            finally
            {
                env.m_windIntensity = wind;
                env.m_windDir = dir;
                UnityEngine.Object.DestroyImmediate(ship.gameObject);
            }
        }

        // At night on a ship at sea in a strong wind, the player's weather check sees wet and cold, so
        // both take hold; the weather's own flags are as they were afterwards. (The winter rule is off,
        // whatever season an earlier test left.)
        [Fact]
        public void NightAtSeaChillsThePlayerOnDeck()
        {
            Player p = Player.m_localPlayer;
            EnvMan env = EnvMan.instance;
            float wind = env.m_windIntensity;
            bool pinned = env.m_debugTimeOfDay;
            float time = env.m_debugTime;
            Ship ship = StormHull("NightHull");
            SEMan se = p.GetSEMan();
            try
            {
                // Time is pinned at 0, which is night, and the wind is strong. All three values
                // are saved above for finally.
                env.m_debugTimeOfDay = true;
                env.m_debugTime = 0f;
                env.m_windIntensity = 0.8f;
                // The player is placed in the ocean biome, standing on the hull and counted among
                // its crew.
                p.m_currentBiome = Heightmap.Biome.Ocean;
                p.m_standingOnShip = ship;
                ship.m_players.Add(p);
                // FixedUpdate runs the player's weather check with the winter rule off, so the wet
                // and cold come from the sea-at-night rule alone.
                WithBalance("[winter]\nenabled = false\n", p.FixedUpdate);
                Assert.True(se.HaveStatusEffect(SEMan.s_statusEffectWet));
                Assert.True(se.HaveStatusEffect(SEMan.s_statusEffectCold));
                // The global wet and cold flags are false after the update, so the rule changes
                // them only for the player's own check.
                Assert.False(EnvMan.s_isWet || EnvMan.s_isCold);
            }
            finally
            {
                env.m_windIntensity = wind;
                env.m_debugTimeOfDay = pinned;
                env.m_debugTime = time;
                p.m_currentBiome = Heightmap.Biome.None;
                p.m_standingOnShip = null;
                se.RemoveStatusEffect(SEMan.s_statusEffectWet);
                se.RemoveStatusEffect(SEMan.s_statusEffectCold);
                UnityEngine.Object.DestroyImmediate(ship.gameObject);
            }
        }

        // A stack of arrows the player picks up goes into the empty ammo slot and leaves the bag stack
        // alone; ExtraSlots' quick slots take drinks only.
        [Fact]
        public void ArrowsFillTheAmmoSlotAndQuickSlotsTakeOnlyDrinks()
        {
            // XS.Ready must be true for the slot checks to run, and Missing is the message shown
            // when it is not.
            Assert.True(IxveZo.XS.Ready, IxveZo.XS.Missing);
            Inventory inv = Player.m_localPlayer.GetInventory();
            var arrow = new GameObject("ArrowWood").AddComponent<ItemDrop>();
            // A bare ammo item with a stack size of 100. The two clones below are separate stacks
            // of the same arrow.
            arrow.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_arrowwood", m_itemType = ItemDrop.ItemData.ItemType.Ammo, m_maxStackSize = 100 };
            ItemDrop.ItemData regular = arrow.m_itemData.Clone();
            regular.m_stack = 12;
            ItemDrop.ItemData picked = arrow.m_itemData.Clone();
            picked.m_stack = 7;
            // The first ammo slot and the first quick slot, fetched through XS's reflected
            // getters.
            object ammoSlot = IxveZo.XS.Slots(IxveZo.XS.mGetAmmoSlots, true)[0];
            object quickSlot = IxveZo.XS.Slots(IxveZo.XS.mGetQuickSlots, true)[0];
            try
            {
                // 12 arrows go into cell (7, 3) of the bag. GetItemAt then returns the object the
                // inventory actually holds there.
                Assert.True(inv.AddItem(regular, new Vector2i(7, 3)));
                regular = inv.GetItemAt(7, 3);
                var drop = new GameObject("ArrowWood");
                drop.AddComponent<ItemDrop>().m_itemData = picked;
                // Picking up 7 more does not merge them into the bag stack. The picked object
                // itself lands in the ammo slot, and both counts stay as they were.
                Assert.True(Player.m_localPlayer.Pickup(drop));
                Assert.Same(picked, IxveZo.XS.SlotItem(ammoSlot));
                Assert.Equal(7, picked.m_stack);
                Assert.Equal(12, regular.m_stack);

                var wood = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_wood" } };
                var mead = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData
                {
                    m_name = "$item_mead_hp_minor", m_itemType = ItemDrop.ItemData.ItemType.Consumable, m_isDrink = true,
                    m_consumeStatusEffect = ScriptableObject.CreateInstance<StatusEffect>(),
                } };
                // ItemFits on the quick slot, called through reflection.
                Func<ItemDrop.ItemData, bool> fits = it => (bool)IxveZo.XS.mItemFits.Invoke(quickSlot, new object[] { it });
                Assert.False(fits(wood));
                Assert.True(fits(mead));
                // Giving the mead a food value makes IsDrink false, so m_isDrink alone is not
                // enough for an item to count as a drink.
                mead.m_shared.m_food = 10f;
                Assert.False(IxveZo.XS.IsDrink(mead));
            }
            finally
            {
                // Both stacks are removed from the inventory, whichever slot they ended up in.
                inv.RemoveItem(regular);
                inv.RemoveItem(picked);
            }
        }

        // The ghost stands on the centre of the 1 m cell under the cursor, and each rotate notch
        // turns it a whole grid cell (four 22.5 degree notches); both switches give stock placement back.
        [Fact]
        public void GridPlacementCentresTheGhostAndTurnsWholeCells()
        {
            Player p = Player.m_localPlayer;
            Vector3 pos = p.transform.position;
            Quaternion rot = p.transform.rotation;
            // m_buildPieces is cleared so the ghost update runs without a build table. The finally
            // block restores it with the player's position and rotation.
            PieceTable tools = p.m_buildPieces;
            var ghost = new GameObject("woodwall(Ghost)");
            ghost.AddComponent<Piece>();
            Func<int, int> turn = r => { p.m_placeRotation = r; p.UpdatePlacementGhost(false); return p.m_placeRotation; };
            try
            {
                // The ghost lands 2 m ahead along +z, at z 22.2, and snaps to the centre of its
                // cell at 22.5. The player's x of 10.3 snaps to 10.5.
                p.transform.position = new Vector3(10.3f, pos.y, 20.2f);
                p.transform.rotation = Quaternion.identity;
                p.m_buildPieces = null;
                p.m_placementGhost = ghost;
                Assert.Equal(0, turn(0));
                Assert.Equal(10.5f, ghost.transform.position.x, 3);
                Assert.Equal(22.5f, ghost.transform.position.z, 3);
                // Notch 1 is raised to a whole cell, 4, and notch 3 comes back as 0.
                Assert.Equal(4, turn(1));
                Assert.Equal(0, turn(3));
                NortaNex.GridState.SnapRotation.Value = false;
                NortaNex.GridState.SnapPlacement.Value = false;
                // With both switches off, rotation 5 stays 5 and the ghost keeps the raw z of
                // 22.2.
                Assert.Equal(5, turn(5));
                Assert.Equal(22.2f, ghost.transform.position.z, 3);
            }
            finally
            {
                // Both switches are static settings shared with other tests, so they go back to
                // true.
                NortaNex.GridState.SnapRotation.Value = true;
                NortaNex.GridState.SnapPlacement.Value = true;
                p.m_placementGhost = null;
                p.m_buildPieces = tools;
                p.transform.position = pos;
                p.transform.rotation = rot;
                UnityEngine.Object.DestroyImmediate(ghost);
            }
        }

        // A Karve's cargo sets its load: the helm's hover line names it with the speed left, the sail
        // pushes with the load's speed factor squared, an overloaded hull takes more damage, and the
        // player standing on it is told once when it becomes overloaded.
        [Fact]
        public void ShipLoadReadsTheCargoOfAKnownHull()
        {
            Player p = Player.m_localPlayer;
            // A hull named as a Karve clone at the player's position. A helm and a chest are
            // parented to it, which is where the load reader finds the cargo.
            var karve = new GameObject("Karve(Clone)");
            karve.transform.position = p.transform.position;
            karve.AddComponent<ZNetView>();
            Rigidbody body = karve.AddComponent<Rigidbody>();
            Ship ship = karve.AddComponent<Ship>();
            WearNTear hull = karve.AddComponent<WearNTear>();
            hull.m_health = 1000f;
            ShipControlls helm = new GameObject("helm").AddComponent<ShipControlls>();
            helm.transform.SetParent(karve.transform, false);
            helm.m_ship = ship;
            var chest = new GameObject("piece_chest_wood(Clone)");
            chest.transform.SetParent(karve.transform, false);
            Inventory cargo = chest.AddComponent<Container>().GetInventory();
            // One 1430 kg crate, halfway between the normal 300 and the 2560 limit, which is the
            // 70 % point of the load curve.
            var crate = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_crate", m_weight = 1430f } };
            cargo.m_inventory.Add(crate);
            try
            {
                Assert.Contains("Load 1430 kg (normal 300, limit 2560) - 70% speed", helm.GetHoverText());
                // A hull the rules do not know sails as the game has it.
                var unknown = new GameObject("NoSuchHull");
                unknown.transform.SetParent(karve.transform, false);
                unknown.AddComponent<ZNetView>();
                Rigidbody freeBody = unknown.AddComponent<Rigidbody>();
                Ship other = unknown.AddComponent<Ship>();
                // LoadLine is null for a hull the rules do not know. That hull sails the same step
                // as the Karve and serves as the comparison.
                Assert.Null(FentaRix.ShipLoad_Hover.LoadLine(other));
                ship.m_speed = other.m_speed = Ship.Speed.Full;
                float sail = ship.m_sailForceFactor;
                ship.CustomFixedUpdate(0.02f);
                other.CustomFixedUpdate(0.02f);
                // After one step at full sail, the Karve's speed is 0.7² = 0.49 of the unknown
                // hull's, and m_sailForceFactor reads its old value afterwards.
                Assert.Equal(0.49f, body.linearVelocity.magnitude / freeBody.linearVelocity.magnitude, 3);
                Assert.Equal(sail, ship.m_sailForceFactor);

                hull.ApplyDamage(100f);
                // At this load, 100 damage costs the hull 112.5 health.
                Assert.Equal(1000f - 112.5f, hull.m_healthNow, 2);

                p.m_standingOnShip = ship;
                // Standing on the ship starts the overload check. This first run only sets the
                // baseline count of notices.
                StubEngine.Run(1.1f);
                Func<int> notices = () => p.m_messages.Count(m => m == "The ship is overloaded");
                int shown = notices();
                // 2900 kg passes the 2560 limit, so one notice follows. Another second on board
                // adds none.
                crate.m_shared.m_weight = 2900f;
                StubEngine.Run(2.1f);
                Assert.Equal(shown + 1, notices());
                StubEngine.Run(1.1f);
                Assert.Equal(shown + 1, notices());
            }
            finally
            {
                p.m_standingOnShip = null;
                UnityEngine.Object.DestroyImmediate(karve);
            }
        }

        // When the world copies the item database, each [idol_recipes] line becomes an enabled recipe
        // at the workbench; a missing
        // ingredient keeps it off, and an Idol another mod made craftable keeps that mod's recipe.
        [Fact]
        public void IdolRecipesComeFromTheFile()
        {
            ObjectDB db = ObjectDB.instance;
            // A weapon Idol with no recipe, and an armour Idol that already has a recipe from
            // elsewhere, both added to ObjectDB.
            var idol = new GameObject("Upgrader0Weapon").AddComponent<ItemDrop>();
            var other = new GameObject("Upgrader0Armor").AddComponent<ItemDrop>();
            Recipe theirs = ScriptableObject.CreateInstance<Recipe>();
            theirs.m_item = other;
            db.m_items.Add(idol.gameObject);
            db.m_items.Add(other.gameObject);
            db.m_recipes.Add(theirs);
            try
            {
                // CopyOtherDB is the hook that builds the file's recipes, and both lines of the
                // text are read.
                WithBalance("[idol_recipes]\nUpgrader0Weapon = Stone 5, Wood 10\nUpgrader0Armor = Stone 1\n", () => db.CopyOtherDB(db));
                Recipe ours = ElmeTix.IdolRecipes.Ours("Upgrader0Weapon");
                Assert.True(ours.m_enabled);
                Assert.Equal(2, ours.m_resources.Length);
                Assert.Equal("$piece_workbench", ours.m_craftingStation.m_name);
                Assert.Equal(1, ours.m_minStationLevel);
                // The armour Idol gets no recipe of ours because one already exists for it, and
                // that recipe stays the only one.
                Assert.Null(ElmeTix.IdolRecipes.Ours("Upgrader0Armor"));
                Assert.Single(db.m_recipes.FindAll(r => r.m_item == other));
                // Unobtainium is not an item, so our recipe object is kept but switched off.
                WithBalance("[idol_recipes]\nUpgrader0Weapon = Stone 5, Unobtainium 1\n", () => db.CopyOtherDB(db));
                Assert.False(ours.m_enabled);
            }
            finally
            {
                db.m_items.Remove(idol.gameObject);
                db.m_items.Remove(other.gameObject);
                db.m_recipes.Remove(theirs);
                // Our recipe is looked up again and removed, so no later test meets it in
                // ObjectDB.
                db.m_recipes.Remove(ElmeTix.IdolRecipes.Ours("Upgrader0Weapon"));
            }
        }

        // A built chest joins the feed list; a hungry tame walks to it through its own AI update,
        // eats one item and is fed; hits from tames leave player chests whole.
        [Fact]
        public void HungryTameFeedsFromAChestAndSparesIt()
        {
            GameObject berry = ObjectDB.instance.GetItemPrefab("Raspberry");
            var boar = new GameObject("Boar(Clone)");
            boar.AddComponent<ZNetView>();
            Humanoid body = boar.AddComponent<Humanoid>();
            MonsterAI ai = boar.AddComponent<MonsterAI>();
            Tameable tame = boar.AddComponent<Tameable>();
            ai.m_consumeItems.Add(berry.GetComponent<ItemDrop>());
            var chestGo = new GameObject("piece_chest_wood(Clone)");
            chestGo.AddComponent<ZNetView>();
            chestGo.transform.position = new Vector3(5f, 0f, 0f);
            Container chest = chestGo.AddComponent<Container>();
            WearNTear wall = chestGo.AddComponent<WearNTear>();
            // Three berries cloned from the prefab with m_dropPrefab set, put straight into the
            // chest's item list.
            ItemDrop.ItemData food = berry.GetComponent<ItemDrop>().m_itemData.Clone();
            food.m_dropPrefab = berry;
            food.m_stack = 3;
            chest.GetInventory().m_inventory.Add(food);
            // TestEnabled 1 forces feeding on, TestOnly narrows the feed list to this chest, and
            // TestMustReach is set to 0. All three go back to their defaults in finally.
            AutoFeed.TestEnabled = 1;
            AutoFeed.TestMustReach = 0;
            AutoFeed.TestOnly = new List<Container> { chest };
            try
            {
                Assert.Contains(chest, AutoFeed.All);
                Assert.True(tame.IsHungry());
                int before = AutoFeed.Consumed;
                // Up to 40 steps of 0.2 s, 8 s in all, for the boar to walk over and eat. The loop
                // stops at the first rise in Consumed.
                for (int i = 0; i < 40 && AutoFeed.Consumed == before; i++) { StubEngine.Run(0.2f); }
                Assert.Equal(2, food.m_stack);
                Assert.False(tame.IsHungry());
                // One berry is gone, the tame is fed, and the boar ends within its reach distance
                // of the chest.
                Assert.InRange(Vector3.Distance(boar.transform.position, chestGo.transform.position), 0f, AutoFeed.ReachDistance(body));

                // A 50 blunt hit with the tame as attacker leaves the chest whole. The same hit
                // with no attacker takes half its health.
                var hit = new HitData { m_attacker = body.GetZDOID() };
                hit.m_damage.m_blunt = 50f;
                wall.Damage(hit);
                Assert.Equal(1f, wall.GetHealthPercentage());
                hit.m_attacker = ZDOID.None;
                wall.Damage(hit);
                Assert.Equal(0.5f, wall.GetHealthPercentage());
            }
            finally
            {
                AutoFeed.TestEnabled = -1;
                AutoFeed.TestMustReach = -1;
                AutoFeed.TestOnly = null;
                UnityEngine.Object.DestroyImmediate(boar);
                UnityEngine.Object.DestroyImmediate(chestGo);
            }
        }

        // The camera's far limit on a ship grows with the hull's size step; a seated passenger
        // gets the boat limit for the frame, and the own limit comes back after it. The passenger
        // also gets the ship HUD without the helm controls, which come back on leaving the seat.
        [Fact]
        public void ShipCameraLimitFollowsHullAndSeat()
        {
            Player p = Player.m_localPlayer;
            GameCamera worldCamera = GameCamera.instance;
            GameCamera gc = new GameObject("ZoomCamera").AddComponent<GameCamera>();
            // A new camera with a far limit of 8 on land and 16 on a boat. The hull's float
            // collider is 17 long, which puts it at step 1.
            gc.m_maxDistance = 8f;
            gc.m_maxDistanceBoat = 16f;
            var hull = new GameObject("ZoomTestLongship");
            hull.transform.position = new Vector3(1000f, 30f, 1000f);
            Ship ship = hull.AddComponent<Ship>();
            BoxCollider box = hull.AddComponent<BoxCollider>();
            box.size = new Vector3(4f, 2f, 17f);
            ship.m_floatCollider = box;
            var seat = new GameObject("seat");
            seat.transform.SetParent(hull.transform, false);
            // Asks for a distance of 100 and runs one camera update, so the result is the clamped
            // far limit.
            Func<float> zoomOut = () => { gc.m_distance = 100f; gc.UpdateCamera(0.02f); return gc.m_distance; };
            Hud hud = Hud.instance;
            try
            {
                p.m_controlledShip = ship;
                // At the helm of the 17 m hull, step 1 gives 16 x 1.65 = 26.4.
                Assert.Equal(26.4f, zoomOut(), 2);
                Assert.Equal(1, ShipZoom.LastRole);
                p.m_controlledShip = null;
                // Off the ship, the land limit of 8 holds.
                Assert.Equal(8f, zoomOut());

                p.m_attached = p.m_attachedToShip = true;
                p.m_attachPoint = seat.transform;
                // Seated on the hull as a passenger, the player gets the same 26.4. The boat limit
                // of 16 was used for that frame, and the camera's own 8 is back afterwards.
                Assert.Equal(26.4f, zoomOut(), 2);
                Assert.Equal(16f, FentaRix.GameCamera_UpdateCamera_PassengerZoom.LastLimit);
                Assert.Equal(8f, gc.m_maxDistance);

                // The passenger gets the ship HUD root without the helm controls, and leaving the
                // seat brings the controls back.
                hud.UpdateShipHud(p, 0.02f);
                Assert.True(FentaRix.ShipLoad_HelmHud.Passenger);
                Assert.True(hud.m_shipHudRoot.activeSelf);
                Assert.False(hud.m_shipControlsRoot.activeSelf);
                p.m_attached = p.m_attachedToShip = false;
                hud.UpdateShipHud(p, 0.02f);
                Assert.False(FentaRix.ShipLoad_HelmHud.Passenger);
                Assert.True(hud.m_shipControlsRoot.activeSelf);
            }
            finally
            {
                p.m_controlledShip = null;
                p.m_attached = p.m_attachedToShip = false;
                p.m_attachPoint = null;
                UnityEngine.Object.DestroyImmediate(hull);
                UnityEngine.Object.DestroyImmediate(gc.gameObject);
                // GameCamera.instance is set back to the world's camera, which the new camera
                // replaced.
                GameCamera.instance = worldCamera;
            }
        }

        // Crafting a refinement with an Idol sets the Idol's odds from [forge] and, with the refund on,
        // takes the game's own break return away.
        [Fact]
        public void CraftingAnUpgradeSetsTheIdolsOdds()
        {
            var idol = new GameObject("Upgrader0Weapon").AddComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData sd = idol.m_itemData.m_shared;
            sd.m_upgradeChance = 0.5f;
            sd.m_breakChance = 0.2f;
            // The break return is set to 1 so the test can see the refund clear it.
            sd.m_breakReturnIngreientsAmount = 1f;
            Recipe r = ScriptableObject.CreateInstance<Recipe>();
            r.m_resources = new[] { new Piece.Requirement { m_resItem = idol, m_amount = 1, m_upgraderResource = true } };
            InventoryGui gui = new GameObject("CraftGui").AddComponent<InventoryGui>();
            gui.m_craftRecipe = r;
            gui.m_craftUpgradeItem = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_sword_iron" }, m_quality = 1 };
            try
            {
                // DoCrafting with the local [forge] keeps success at 0.5, cuts break to 0.05 as
                // ApplyTo does, and with the refund on sets the game's own return to 0.
                gui.DoCrafting(Player.m_localPlayer);
                Assert.Equal(0.5f, sd.m_upgradeChance, 3);
                Assert.Equal(0.05f, sd.m_breakChance, 3);
                Assert.Equal(0f, sd.m_breakReturnIngreientsAmount);
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(gui.gameObject);
            }
        }

        // A refinement at the forge that breaks the item gives back 60-80 % of the materials of every level
        // up to the target, in place of the game's own return, and never the Idol.
        [Fact]
        public void ABrokenRefinementRefundsEveryLevelsMaterials()
        {
            Player p = Player.m_localPlayer;
            Inventory inv = p.GetInventory();
            ItemDrop wood = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>();
            var idol = new GameObject("Upgrader0Weapon").AddComponent<ItemDrop>();
            idol.m_itemData.m_shared.m_breakReturnIngreientsAmount = 1f;
            Recipe r = ScriptableObject.CreateInstance<Recipe>();
            r.m_resources = new[]
            {
                new Piece.Requirement { m_resItem = wood, m_amount = 10, m_amountPerLevel = 5 },
                new Piece.Requirement { m_resItem = idol, m_amount = 1, m_upgraderResource = true },
            };
            // A quality 3 sword, so the refinement targets level 4.
            var sword = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_sword_iron" }, m_quality = 3 };
            InventoryGui gui = new GameObject("ForgeGui").AddComponent<InventoryGui>();
            gui.m_craftRecipe = r;
            gui.m_craftUpgradeItem = sword;
            CraftingStation station = p.m_currentStation;
            int had = inv.CountItems("$item_wood");
            try
            {
                inv.AddItem(sword);
                // 20 wood covers the level 4 cost of 5 x 3 = 15.
                inv.AddItem(wood.gameObject, 20);
                p.m_currentStation = ZNetScene.instance.GetPrefab("piece_forge").GetComponent<CraftingStation>();
                // At the forge with success 0 and break 1, the refinement always breaks.
                WithBalance("[forge]\nsuccess_chance = 0\nbreak_chance = 1\n", () => gui.DoCrafting(p));
                Assert.DoesNotContain(sword, inv.GetAllItems());
                // 20 - 15 for level 4, then (10 + 5 + 10 + 15) x 0.6..0.8 back.
                Assert.InRange(inv.CountItems("$item_wood") - had, 5 + 24, 5 + 32);
            }
            finally
            {
                p.m_currentStation = station;
                // Removes exactly the wood gained over had, so the player's stock ends as it
                // began.
                inv.RemoveItem("$item_wood", inv.CountItems("$item_wood") - had);
                inv.RemoveItem(sword);
                UnityEngine.Object.DestroyImmediate(gui.gameObject);
            }
        }

        // The senses commands as the runner's script words: "time" pins the time of day, "cfg" sets a
        // plugin's setting by guid, section and key, and an unknown setting is reported.
        [Fact]
        public void SensesWordsPinTheTimeAndSetAPluginSetting()
        {
            EnvMan env = EnvMan.instance;
            bool pinned = env.m_debugTimeOfDay;
            float time = env.m_debugTime;
            try
            {
                // Each line of the script is one word. The second cfg line names no setting and
                // must give a FAIL line. RunScript waits up to 30 s for the world step's
                // s_worldDone flag, read through reflection.
                List<string> lines = SelvaVoTests.RunScript("time 0.3\ncfg zalnenex.qualityoflife|Grid|SnapRotation|false\ncfg zalnenex.qualityoflife|Grid|NoSuchKey|1\n",
                    () => SelvaVo.AutoTest.World(Player.m_localPlayer),
                    () => (bool)typeof(SelvaVo.AutoTest).GetField("s_worldDone", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null), 30f);
                Assert.True(env.m_debugTimeOfDay);
                Assert.Equal(0.3f, env.m_debugTime, 3);
                // The cfg word changed the shared SnapRotation setting, which finally sets back to
                // true.
                Assert.False(NortaNex.GridState.SnapRotation.Value);
                Assert.Contains(lines, l => l.StartsWith("FAIL cfg zalnenex.qualityoflife|Grid|NoSuchKey|1: no setting [Grid] NoSuchKey"));
            }
            finally
            {
                env.m_debugTimeOfDay = pinned;
                env.m_debugTime = time;
                NortaNex.GridState.SnapRotation.Value = true;
            }
        }

        // A zone's spawn system gets a night and a storm serpent cloned from the stock one, once. At night
        // over deep sea the night serpent rolls on the mod's clock: once it has spawned, the clock starts
        // again and the spawner's own rolls every 4 s bring no more.
        [Fact]
        public void OceanSerpentsJoinTheSpawnListButWaitForTheirClock()
        {
            Player p = Player.m_localPlayer;
            EnvMan env = EnvMan.instance;
            Func<float, float, float> land = WorldGenerator.instance.m_height;
            bool pinned = env.m_debugTimeOfDay;
            float time = env.m_debugTime;
            var go = new GameObject("ZoneSpawns");
            // The object is created inactive so the stock list can be built before Awake adds the
            // clones.
            go.SetActive(false);
            go.transform.position = p.transform.position;
            go.AddComponent<ZNetView>();
            SpawnSystem spawns = go.AddComponent<SpawnSystem>();
            SpawnSystemList list = go.AddComponent<SpawnSystemList>();
            // The stock serpent entry, disabled. The clones made from it end up enabled all the
            // same.
            list.m_spawners.Add(new SpawnSystem.SpawnData { m_name = "Serpent", m_enabled = false, m_prefab = new GameObject("Serpent") });
            spawns.m_spawnLists.Add(list);
            try
            {
                env.m_debugTimeOfDay = true;
                env.m_debugTime = 0f;
                // Land height 0 everywhere, with the time pinned at 0. Both are restored in
                // finally.
                WorldGenerator.instance.m_height = (x, z) => 0f;
                WithBalance("[ocean]\nserpent_chance = 100\n", () =>
                {
                    go.SetActive(true);
                    // Awake, called once the object is active, adds the night and storm clones
                    // after the stock entry. The storm clone is set to the ocean biome, and the
                    // night clone does not spawn by day.
                    spawns.Awake();
                    Assert.Equal(new[] { "Serpent", "ZalneNex Serpent Night", "ZalneNex Serpent Storm" }, list.m_spawners.Select(d => d.m_name).ToArray());
                    Assert.Equal(Heightmap.Biome.Ocean, list.m_spawners[2].m_biome);
                    Assert.False(list.m_spawners[1].m_spawnAtDay);
                    // Up to 1300 half-second steps, 650 s in all, for the night serpent's first
                    // spawn at a 100 % chance.
                    for (int i = 0; i < 1300 && list.m_spawners[1].m_spawned == 0; i++) { StubEngine.Run(0.5f, 0.5f); }
                    Assert.Equal(1, list.m_spawners[1].m_spawned);
                    // Another 60 s brings no second night serpent and no storm serpent, because
                    // the clock has started again.
                    StubEngine.Run(60f, 0.5f);
                });
                Assert.Equal(new[] { 0, 1, 0 }, list.m_spawners.Select(d => d.m_spawned).ToArray());
                Assert.True(list.m_spawners[1].m_enabled && list.m_spawners[2].m_enabled);
            }
            finally
            {
                env.m_debugTimeOfDay = pinned;
                env.m_debugTime = time;
                WorldGenerator.instance.m_height = land;
                // Destroys every object whose name starts with Serpent, both the spawned serpents
                // and the entry's prefab.
                foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name.StartsWith("Serpent"))) { UnityEngine.Object.DestroyImmediate(t.gameObject); }
                UnityEngine.Object.DestroyImmediate(go);
            }
        }

        // A spring solves its stream on the land around it and stores it on its ZDO; a piece the player
        // places near it has it solve again within seconds, on the land's new shape.
        [Fact]
        public void SpringStoresItsStreamAndSolvesAgainAfterAPiecePlaced()
        {
            Player p = Player.m_localPlayer;
            Func<float, float, float> land = WorldGenerator.instance.m_height;
            // 100 m east of the player, on whole metres, at height 40.
            Vector3 at = new Vector3(Mathf.Round(p.transform.position.x) + 100f, 40f, Mathf.Round(p.transform.position.z));
            var go = new GameObject("ZalneNexSpring");
            go.transform.position = at;
            ZNetView nview = go.AddComponent<ZNetView>();
            var stake = new GameObject("stake").AddComponent<Piece>();
            int placed = p.m_placed.Count;
            Func<FlowEnd?> end = () =>
            {
                byte[] bytes = nview.GetZDO().GetByteArray(FlowSpring.KeyData, null);
                return bytes != null ? FlowData.Load(bytes).End : (FlowEnd?)null;
            };
            try
            {
                // A slope falling 0.2 per metre along x, so the stream runs to the sea.
                WorldGenerator.instance.m_height = (x, z) => 40f - (x - at.x) * 0.2f;
                go.AddComponent<FlowSpring>();
                // Up to 10 s of stub time for the first solve to be stored on the ZDO.
                for (int i = 0; i < 20 && end() == null; i++) { StubEngine.Run(0.5f); }
                Assert.Equal(FlowEnd.Sea, end());

                // The land turns into a bowl centred on the spring, and a piece is placed through
                // the player. The next solve must see the bowl and end Flat.
                WorldGenerator.instance.m_height = (x, z) => ((x - at.x) * (x - at.x) + (z - at.z) * (z - at.z)) / 10f + 40f;
                p.PlacePiece(stake, at + new Vector3(0f, 0f, 200f), Quaternion.identity, false);
                for (int i = 0; i < 10 && end() == FlowEnd.Sea; i++) { StubEngine.Run(0.5f); }
                Assert.Equal(FlowEnd.Flat, end());
            }
            finally
            {
                WorldGenerator.instance.m_height = land;
                // Destroys every piece placed during the test, newest first.
                for (int i = p.m_placed.Count - 1; i >= placed; i--) { UnityEngine.Object.DestroyImmediate(p.m_placed[i]); p.m_placed.RemoveAt(i); }
                UnityEngine.Object.DestroyImmediate(stake.gameObject);
                UnityEngine.Object.DestroyImmediate(go);
            }
        }

        // Every ship that wakes gets the impact watcher; a Karve running bow-first into a rock at
        // 6 m/s takes blunt damage by the square of its speed and its mass.
        [Fact]
        public void ShipHittingARockTakesDamageBySpeedAndMass()
        {
            var karve = new GameObject("Karve(Clone)");
            karve.AddComponent<ZNetView>();
            karve.AddComponent<Rigidbody>().mass = 1000f;
            WearNTear hull = karve.AddComponent<WearNTear>();
            hull.m_health = 1000f;
            Ship ship = karve.AddComponent<Ship>();
            var rock = new GameObject("rock").AddComponent<BoxCollider>();
            try
            {
                // The watcher is on the hull already, added when Ship was.
                WelvoTec.OceanShipImpact impact = karve.GetComponent<WelvoTec.OceanShipImpact>();
                Assert.NotNull(impact);
                // A rock struck head-on at 6 m/s, with the contact 5 m ahead and its normal facing
                // back against the bow.
                var hit = new Collision
                {
                    collider = rock,
                    relativeVelocity = ship.transform.forward * 6f,
                    m_contacts = new[] { new ContactPoint { point = ship.transform.position + ship.transform.forward * 5f, normal = -ship.transform.forward } },
                };
                StubEngine.Send(impact, "OnCollisionEnter", hit);
                // At 6 m/s and 1000 kg, the hull loses 75 of its 1000 health.
                Assert.Equal(1000f - 75f, hull.m_healthNow, 1);
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(karve);
                UnityEngine.Object.DestroyImmediate(rock.gameObject);
            }
        }
    }
}
