/*
 * Tests the terrain, crafting, crater, mining and controller behaviour by driving a loaded game
 * world from xUnit. The Ground64 helpers build 64 m heightmap patches, read the edit stored at one
 * vertex, arm the local player with a fresh tool and place pieces through the player's own
 * placement path. Each test works at its own world coordinates, or removes its patch before
 * another test reuses the spot, and asserts on vertex deltas, inventory counts, stamina,
 * durability or shown messages. Most classes share the "world" collection, so they run one after
 * another. Each test changes global state (balance tables, input sets, static fields reached by
 * reflection) and puts it back in a finally block, so later tests start clean.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeVik;
using UnityEngine;
using Xunit;

namespace CalvaTec.Tests
{
    // Ground made in the stand-in world: 64 m patches with their edits, and the local player with a tool.
    internal static class Ground64
    {
        // The stand-in world's own ground height.
        internal static float G { get { return WorldGenerator.instance.GetHeight(0f, 0f); } }

        /// <summary>
        /// Makes a bare heightmap at (x, 0, z) and returns its terrain component, created on
        /// demand, which holds the per-vertex edit arrays the tests read and write; callers must
        /// pass the result to Drop when done.
        /// </summary>
        internal static TerrainComp Patch(float x, float z)
        {
            var go = new GameObject("hm " + x + "," + z);
            go.transform.position = new Vector3(x, 0f, z);
            return go.AddComponent<Heightmap>().GetAndCreateTerrainCompiler();
        }

        /// <summary>
        /// Sums the level and smooth deltas stored at the vertex nearest p, so a value of 0 means
        /// untouched ground. The arrays are row-major with m_width + 1 vertices per row: with
        /// m_width = 4, vertex x 1, y 2 is index 2 * 5 + 1 = 11.
        /// </summary>
        internal static float Delta(TerrainComp c, Vector3 p)
        {
            c.m_hmap.WorldToVertex(p, out int x, out int y);
            int i = y * (c.m_width + 1) + x;
            return c.m_levelDelta[i] + c.m_smoothDelta[i];
        }

        /// <summary>
        /// Destroys both the heightmap's object and the terrain component's object, since they may
        /// be separate, so no patch outlives its test and later edits at the same spot start from
        /// zero.
        /// </summary>
        internal static void Drop(params TerrainComp[] comps)
        {
            foreach (TerrainComp c in comps) { UnityEngine.Object.Destroy(c.m_hmap.gameObject); UnityEngine.Object.Destroy(c.gameObject); }
        }

        // The local player at a spot, holding a fresh copy of the item.
        internal static ItemDrop.ItemData Hold(string item, Vector3 at)
        {
            Player p = Player.m_localPlayer;
            p.transform.position = at;
            // Clones the item data so durability and the equipped state never touch the shared
            // prefab copy that other tests read.
            ItemDrop.ItemData tool = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.Clone();
            tool.m_dropPrefab = ObjectDB.instance.GetItemPrefab(item);
            // Starts the tool at full durability so wear assertions can compare against
            // m_maxDurability exactly.
            tool.m_durability = tool.m_shared.m_maxDurability;
            p.m_rightItem = tool;
            // Marks every build piece of the tool as known, so UpdateAvailable can offer them; a
            // tool with no piece table adds nothing.
            foreach (GameObject g in tool.m_shared.m_buildPieces != null ? tool.m_shared.m_buildPieces.m_pieces : new List<GameObject>()) { p.m_knownRecipes.Add(g.GetComponent<Piece>().m_name); }
            return tool;
        }

        // Selects the piece on the held tool and places it through the player's own placement.
        internal static bool Place(string piece, Vector3 at)
        {
            Player p = Player.m_localPlayer;
            // Uses the table of the item held in the right hand, so Hold must run first with a
            // tool that has build pieces.
            PieceTable t = p.m_rightItem.m_shared.m_buildPieces;
            t.UpdateAvailable(p.m_knownRecipes, p, false, false);
            // First throws if the piece is not offered for the player's known recipes and tool,
            // which makes the test fail at this line rather than place something else.
            Piece sel = t.m_availablePieces.First(x => x.gameObject.name == piece);
            t.SetSelected(sel);
            p.m_selectedPiece = sel;
            try
            {
                p.SetupPlacementGhost();
                // Lets the placement code run one update with the new ghost before the ghost is
                // moved to the target spot.
                p.UpdatePlacement(true, 0.02f);
                // Aimed at the spot: the ghost stands there when the click comes.
                p.m_placementGhost.transform.position = at;
                bool ok = p.TryPlacePiece(sel);
                // TryPlacePiece's result is kept, and the world is run briefly so effects spawned
                // by the placement land before the caller asserts.
                StubEngine.Run(0.1f);
                return ok;
            }
            finally
            {
                // The selection and the ghost are cleared even when placement throws, so a later
                // test never starts with a piece selected or a stray ghost in the scene.
                p.m_selectedPiece = null;
                if (p.m_placementGhost != null) { UnityEngine.Object.Destroy(p.m_placementGhost); }
            }
        }

        // A tool piece as the hoe's menu holds it.
        internal static GameObject HoePiece(string name)
        {
            // Reads the piece from the hoe prefab's own table, not from a held clone, so the
            // object is the same one the game's menu lists.
            return ObjectDB.instance.GetItemPrefab("Hoe").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.First(g => g.name == name);
        }

        internal static int Count(string item)
        {
            // Counts by the item's shared display-name token, which is what the inventory stores,
            // not by the prefab name.
            return Player.m_localPlayer.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        }
    }

    [Collection("world")]
    public class TerrainHealthTests
    {
        // The pickaxe's ground op, as its prefab: woken without running.
        private static GameObject DigPrefab()
        {
            // Init is disabled only while the component is added, so the operation wakes without a
            // network view running its edit; it is switched back on at once so later objects start
            // normally.
            ZNetView.m_forceDisableInit = true;
            var go = new GameObject("digg_v3");
            // Placed far from every patch the tests use, so even if it acted on waking it would
            // touch no ground under test.
            go.transform.position = new Vector3(-5000f, 0f, -5000f);
            TerrainOp op = go.AddComponent<TerrainOp>();
            ZNetView.m_forceDisableInit = false;
            // Round brush of radius 1.5 m lowering 0.5 m per swing, matching the ground-op values
            // the first assertion divides by the vanilla swing volume.
            op.m_settings = new TerrainOp.Settings { m_raise = true, m_raiseDelta = -0.5f, m_raiseRadius = 1.5f, m_raisePower = 0.5f, m_square = false, m_paintCleared = false };
            return go;
        }

        // A pickaxe swing digs pickaxe damage / ground health of a vanilla swing; at the balance's
        // bedrock (20 m, not 8) the ground stops and the swing says so.
        [Fact]
        public void PickaxeDigFollowsGroundHealthAndStopsAtTheBedrockFloor()
        {
            TerrainComp c = Ground64.Patch(1000f, 1000f);
            Vector3 at = new Vector3(1000f, Ground64.G, 1000f);
            ItemDrop.ItemData pick = Ground64.Hold("PickaxeIron", at + Vector3.right * 2f);
            GameObject dig = DigPrefab();
            try
            {
                // The pickaxe swing is routed through the game's spawn-on-hit path with the held
                // tool, so the dig is scaled by that tool's pickaxe damage.
                Attack.SpawnOnHitTerrain(at, dig, Player.m_localPlayer, 0f, pick);
                StubEngine.Run(0.1f);
                Assert.Equal(-0.5f / Ground.VanillaSwingVolume, Ground64.Delta(c, at), 3);
                // The prefab's settings must stay at -0.5 after the swing, so any scaling is
                // applied to the spawned copy and repeated swings do not compound.
                Assert.Equal(-0.5f, dig.GetComponent<TerrainOp>().m_settings.m_raiseDelta);
                Assert.False(Attack_SpawnOnHitTerrain_Dig.Pending);

                // Pushing 30 m down leaves the vertex at -20, so the bedrock floor also clamps
                // direct edits, not only swings.
                c.RaiseTerrain(at, 1f, -30f, false, 1f);
                Assert.Equal(-20f, Ground64.Delta(c, at), 3);
                Attack.SpawnOnHitTerrain(at, dig, Player.m_localPlayer, 0f, pick);
                StubEngine.Run(0.1f);
                // A second swing at the floor leaves the depth unchanged; the message may come
                // through either the HUD queue or the player's own message list, so both are
                // searched.
                Assert.Equal(-20f, Ground64.Delta(c, at), 3);
                Assert.Contains("Bedrock: you can't dig any deeper here", MessageHud.instance.m_shown.Concat(Player.m_localPlayer.m_messages));
            }
            finally { Ground64.Drop(c); UnityEngine.Object.Destroy(dig); }
        }

        // A stroke as another player's game sends it: the settings' value fields in name order.
        private static ZPackage Stroke(Vector3 pos, TerrainOp.Settings s)
        {
            // Layout written in order: position, a zero vector, an int 0 and a float 0, then the
            // field count and each value; the receiver reads in the same order, so changing either
            // side breaks the other.
            var pkg = new ZPackage();
            pkg.Write(pos);
            pkg.Write(Vector3.zero);
            pkg.Write(0);
            pkg.Write(0f);
            // Only bool, float, int and enum public fields are sent, sorted by ordinal name so the
            // order does not depend on how reflection lists them.
            var fields = typeof(TerrainOp.Settings).GetFields().Where(f => f.FieldType == typeof(bool) || f.FieldType == typeof(float) || f.FieldType == typeof(int) || f.FieldType.IsEnum)
                .OrderBy(f => f.Name, StringComparer.Ordinal).ToList();
            pkg.Write(fields.Count);
            foreach (var f in fields)
            {
                object v = f.GetValue(s);
                // Enums go out as their int value through Convert.ToInt32; any field type outside
                // the filtered set cannot reach this branch.
                if (v is bool b) { pkg.Write(b); } else if (v is float x) { pkg.Write(x); } else { pkg.Write(Convert.ToInt32(v)); }
            }
            // Wrapped into a new package from the bytes so reading starts at the first value, as
            // it does for a received message.
            return new ZPackage(pkg.GetArray());
        }

        // The terrain's owner applies a sender's stroke only where that sender could have made it.
        [Fact]
        public void OwnerRefusesAStrokeFarFromItsSender()
        {
            TerrainComp c = Ground64.Patch(1200f, 1000f);
            Vector3 at = new Vector3(1200f, Ground64.G, 1000f);
            // The sender's reference position is 300 m from the stroke, far enough that the owner
            // must refuse it.
            var peer = new ZNetPeer(null, false) { m_uid = 4242L, m_refPos = at + Vector3.right * 300f };
            ZNet.instance.m_peers.Add(peer);
            var s = new TerrainOp.Settings { m_raise = true, m_raiseDelta = -0.5f, m_raiseRadius = 1.5f, m_raisePower = 0.5f, m_square = false, m_paintCleared = false };
            try
            {
                RemoteOp.Handle(c, 4242L, Stroke(at, s));
                // An exact 0 shows nothing was applied, not even partly.
                Assert.Equal(0f, Ground64.Delta(c, at));
                // Moving the sender to 10 m from the stroke makes the same package acceptable, so
                // only distance changed between the two calls.
                peer.m_refPos = at + Vector3.right * 10f;
                RemoteOp.Handle(c, 4242L, Stroke(at, s));
                Assert.Equal(-0.5f, Ground64.Delta(c, at), 3);
            }
            finally { ZNet.instance.m_peers.Remove(peer); Ground64.Drop(c); }
        }

        // Inside a ward a sender's stroke passes only when the sender built the ward (its piece, from the ward's wake).
        [Fact]
        public void WardTakesStrokesFromItsBuilderOnly()
        {
            Vector3 at = new Vector3(1400f, Ground64.G, 1000f);
            // The peer's character ZDO carries the player id 77; that id, not the peer uid 4243,
            // is what the ward's creator is compared with.
            ZDO character = ZDOMan.instance.CreateNewZDO(at, 0);
            character.Set(ZDOVars.s_playerID, 77L);
            var peer = new ZNetPeer(null, false) { m_uid = 4243L, m_refPos = at, m_characterID = character.m_uid };
            ZNet.instance.m_peers.Add(peer);
            GameObject ward = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("guard_stone"), at, Quaternion.identity);
            try
            {
                // TestOff is set to 0 for this test and back to -1 in the finally block, so other
                // tests keep the ward check's normal setting.
                CalvaTec.WardTerrain.TestOff = 0;
                ward.GetComponent<Piece>().SetCreator(7L);
                // With creator 7 the check names "ward" as its refusal reason; with creator 77 it
                // returns null, which means the stroke may pass.
                Assert.Equal("ward", AlbeVik.SenderCheck.Ward(4243L, at, 1f));
                ward.GetComponent<Piece>().SetCreator(77L);
                Assert.Null(AlbeVik.SenderCheck.Ward(4243L, at, 1f));
            }
            finally { CalvaTec.WardTerrain.TestOff = -1; ZNet.instance.m_peers.Remove(peer); ZDOMan.instance.DestroyZDO(character); UnityEngine.Object.DestroyImmediate(ward); }
        }

        // An edit 2.5 m from a patch seam reaches the next patch only with the seam fix (+1 m).
        [Fact]
        public void SeamFixReachesThePatchTheBrushTouches()
        {
            // The west patch covers x 1968 to 2032 and the east one 2032 to 2096, so the seam lies
            // at x 2032.
            TerrainComp west = Ground64.Patch(2000f, 2000f), east = Ground64.Patch(2064f, 2000f);
            GameObject lower = ZNetScene.instance.GetPrefab("lower_v2");
            PrireTo.Balance b = PrireTo.Balance.Current;
            try
            {
                // Counts the east patch's operations before the edit, so the assertion checks for
                // exactly one added operation.
                int ops = SeamScan.Operations(east);
                // A 2 m Lower ground brush at 2029.5 reaches 2031.5, short of the seam; with the
                // one extra metre it reaches 2032.5 and so touches the east patch.
                UnityEngine.Object.Instantiate(lower, new Vector3(2029.5f, Ground64.G, 2000f), Quaternion.identity);
                Assert.Equal(ops + 1, SeamScan.Operations(east));
                // The search radius recorded is 3 m: the brush's 2 m plus the 1 m seam allowance.
                Assert.Equal(3f, Atm16.LastSearch, 3);
                Assert.Equal(0, SeamScan.Scan(new Vector3(2032f, Ground64.G, 2000f), 10f).OverSaved);

                // With the fix off the same edit must add no operation to the east patch, so the
                // count stays at ops + 1 from the first edit.
                b.SeamFix = false;
                UnityEngine.Object.Instantiate(lower, new Vector3(2029.5f, Ground64.G, 2000f), Quaternion.identity);
                Assert.Equal(ops + 1, SeamScan.Operations(east));
            }
            finally { b.SeamFix = true; Ground64.Drop(west, east); }
        }
    }
}

namespace CalvaTec.Tests
{
    [Collection("world")]
    public class TerrainSmoothTests
    {
        /// <summary>
        /// The hoe prefab's table, read fresh each time so it reflects whatever registration added.
        /// </summary>
        private static PieceTable HoeTable { get { return ObjectDB.instance.GetItemPrefab("Hoe").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces; } }

        // The hoe gets the Smooth, Level, Restore and Water tools in the fixed menu order; a wooden
        // hoe does not offer Lower ground or the Water tools. Smooth (round) halves a lone bump.
        [Fact]
        public void HoeOffersTheSmoothToolsInOrderAndSmoothHalvesABump()
        {
            TerrainComp c = Ground64.Patch(3000f, 3000f);
            Vector3 at = new Vector3(3000f, Ground64.G, 3000f);
            try
            {
                // Hold sets up the player with a clone whose pieces are made known, which
                // UpdateAvailable needs before it offers anything.
                Ground64.Hold("Hoe", at + Vector3.back * 3f);
                Player p = Player.m_localPlayer;
                HoeTable.UpdateAvailable(p.m_knownRecipes, p, false, false);
                List<string> names = HoeTable.m_pieces.Select(g => g.name).ToList();
                // The first six entries are checked in order; entries after them are only required
                // to include the restore square.
                Assert.Equal(new[] { "mud_road_v2", "zalnenex_level", "raise_v2", "lower_v2", "zalnenex_smooth_round", "zalnenex_smooth_square" }, names.Take(6));
                Assert.Contains("zalnenex_restore_square", names);
                List<string> offered = HoeTable.m_availablePieces.Select(x => x.gameObject.name).ToList();
                // The offered list comes from the wooden hoe, so tools that need a better hoe must
                // be missing from it though present in the full list.
                Assert.DoesNotContain("lower_v2", offered);
                Assert.DoesNotContain(offered, n => n.StartsWith("zalnenex_water", StringComparison.Ordinal));

                c.m_hmap.WorldToVertex(at, out int x, out int y);
                int i = y * (c.m_width + 1) + x;
                // A lone 1 m bump at one vertex, flagged as modified so the smoothing code treats
                // it as an edited height.
                c.m_levelDelta[i] = 1f;
                c.m_modifiedHeight[i] = true;
                Assert.True(Ground64.Place("zalnenex_smooth_round", at));
                Assert.Equal(0.5f, Ground64.Delta(c, at), 3);
                // The vertex 1 m east starts at 0 and ends at 0.5 / 6, so smoothing spreads some
                // height to the neighbour while halving the peak.
                Assert.Equal(0.5f / 6f, Ground64.Delta(c, at + Vector3.right), 3);
            }
            finally { Ground64.Drop(c); }
        }

        // Restore ground (square, 2x2) puts a dug square back to the world's own height and ground.
        [Fact]
        public void RestoreSquarePutsAPitBack()
        {
            TerrainComp c = Ground64.Patch(3200f, 3000f);
            Vector3 at = new Vector3(3200f, Ground64.G, 3000f);
            try
            {
                // A square 2 m pit, then dirt paint over it, so both height and paint have
                // something to restore.
                c.RaiseTerrain(at, 1f, -2f, true, 0f);
                c.PaintCleared(at, 1f, TerrainModifier.PaintType.Dirt);
                Assert.Equal(-2f, Ground64.Delta(c, at), 3);
                Ground64.Hold("Hoe", at + Vector3.back * 3f);
                // All eyes are removed first so the refusal path is tested with none at all.
                Player.m_localPlayer.GetInventory().RemoveItem("$item_greydwarfeye", 999);
                // Size 2 is chosen; its restore price is 1 eye, which is why 10 added eyes leave
                // 9.
                SquareSizes.Select(null, "zalnenex_restore_square", 2);
                Assert.False(Ground64.Place("zalnenex_restore_square", at));
                Assert.Contains("Need 1 $item_greydwarfeye to restore the ground here", MessageHud.instance.m_shown);
                // The refused placement must leave the pit exactly as it was.
                Assert.Equal(-2f, Ground64.Delta(c, at), 3);
                Player.m_localPlayer.GetInventory().AddItem("GreydwarfEye", 10, 1, 0, 0L, "");
                Assert.True(Ground64.Place("zalnenex_restore_square", at));
                Assert.Equal(9, Ground64.Count("GreydwarfEye"));
                Assert.Equal(0f, Ground64.Delta(c, at), 3);
                // The paint check uses the position the restore actually used, so it stays valid
                // if the restore snaps the spot.
                c.m_hmap.WorldToVertex(TerrainComp_ApplyOperation_Smooth.LastRestorePos, out int x, out int y);
                Assert.False(c.m_modifiedPaint[y * (c.m_width + 1) + x]);
            }
            finally { Player.m_localPlayer.GetInventory().RemoveItem("$item_greydwarfeye", 999); Ground64.Drop(c); }
        }

        // Level (4x4) to the feet fills a 2 m pit with stone; without stone it is refused and says
        // what it needs.
        [Fact]
        public void LevelSquareFillsWithStoneOrIsRefused()
        {
            TerrainComp c = Ground64.Patch(3400f, 3000f);
            Vector3 at = new Vector3(3400f, Ground64.G, 3000f);
            Inventory inv = Player.m_localPlayer.GetInventory();
            try
            {
                // A 3 m radius pit, 2 m deep, deep enough that levelling it needs stone.
                c.RaiseTerrain(at, 3f, -2f, true, 0f);
                Ground64.Hold("Hoe", at + Vector3.back * 3f);
                inv.RemoveItem("$item_stone", 999);
                // Level size 0 is set so the test uses the base square and not a size left over
                // from another test.
                SizedTools.LevelSize = 0;
                Ground64.Place("zalnenex_level", at);
                Assert.Equal(-2f, Ground64.Delta(c, at), 3);
                Assert.Contains(Player.m_localPlayer.m_messages, m => m.StartsWith("Need ", StringComparison.Ordinal) && m.EndsWith(" stone to level here", StringComparison.Ordinal));

                inv.AddItem("Stone", 50, 1, 0, 0L, "");
                Ground64.Place("zalnenex_level", at);
                // Tolerance is two decimals here, looser than elsewhere, since the fill is only
                // checked as back to level.
                Assert.Equal(0f, Ground64.Delta(c, at), 2);
                // Some stone must be spent but not all 50, so the charge is neither zero nor the
                // whole stack.
                Assert.InRange(Ground64.Count("Stone"), 1, 49);
            }
            finally { inv.RemoveItem("$item_stone", 999); Ground64.Drop(c); }
        }

        // A bronze hoe places a water pool lined with tar; a refused spot gives the tar back.
        [Fact]
        public void WaterPoolCostsTarAndStandsAtTheFeet()
        {
            TerrainComp c = Ground64.Patch(3600f, 3000f);
            // The spot is offset from whole metres by 0.3 and 0.2, so the height assertion covers
            // a click that is not on a grid point.
            Vector3 at = new Vector3(3600.3f, Ground64.G, 3000.2f);
            Inventory inv = Player.m_localPlayer.GetInventory();
            try
            {
                Ground64.Hold("HoeBronze", at + Vector3.back * 3f);
                inv.AddItem("Tar", 10, 1, 0, 0L, "");
                SizedTools.WaterSize = 0;
                Assert.True(Ground64.Place("zalnenex_watertool", at));
                // Looks up the pool by its clone name and falls back to any water volume whose
                // object name starts with the same prefix.
                GameObject pool = GameObject.Find("zalnenex_water_2(Clone)") ?? UnityEngine.Object.FindObjectsOfType<WaterVolume>().Select(w => w.gameObject).FirstOrDefault(g => g.name.StartsWith("zalnenex_water_2", StringComparison.Ordinal));
                Assert.NotNull(pool);
                // Ten tar were added and eight remain, so this pool costs 2 tar.
                Assert.Equal(8, Ground64.Count("Tar"));
                // The pool's top stands 0.25 m below the ground height at the spot.
                Assert.Equal(Ground64.G - 0.25f, pool.transform.position.y, 2);
                UnityEngine.Object.Destroy(pool);
            }
            finally { inv.RemoveItem("$item_tar", 999); Ground64.Drop(c); }
        }
    }
}

namespace CalvaTec.Tests
{
    [Collection("world")]
    public class ToolTierTests
    {
        /// <summary>
        /// Finds the first recipe whose output prefab has that name; recipes with no item are
        /// skipped so the lookup never dereferences null.
        /// </summary>
        private static Recipe RecipeOf(string item) { return ObjectDB.instance.m_recipes.Find(r => r.m_item != null && r.m_item.gameObject.name == item); }

        private static string Costs(Recipe r)
        {
            // Formats each requirement as name:amount+perLevel joined by commas, so one string
            // compare checks items, order and amounts together.
            return string.Join(",", r.m_resources.Select(q => q.m_resItem.gameObject.name + ":" + q.m_amount + "+" + q.m_amountPerLevel).ToArray());
        }

        // The Bronze hoe and the Black metal cultivator are registered as items, scene prefabs and
        // forge recipes with the balance's costs and qualities; the shipped Bronze hoe is spawn-only.
        [Fact]
        public void BronzeHoeAndBlackCultivatorAreForgeRecipes()
        {
            Recipe hoe = RecipeOf("HoeBronze"), cult = RecipeOf("CultivatorBlackMetal");
            // The Bronze hoe's recipe exists but is disabled, so it cannot be crafted while its
            // prefab still loads.
            Assert.False(hoe.m_enabled);
            Assert.Equal("Wood:5+1,Bronze:5+2", Costs(hoe));
            Assert.Equal("$piece_forge", hoe.m_craftingStation.m_name);
            Assert.True(cult.m_enabled);
            Assert.Equal("BlackMetal:5+3,FineWood:4+2", Costs(cult));
            Assert.Equal(4, cult.m_minStationLevel);
            ItemDrop.ItemData.SharedData s = cult.m_item.m_itemData.m_shared;
            Assert.Equal(4, s.m_maxQuality);
            Assert.Equal(300f, s.m_durabilityPerLevel);
            // Assert.Same demands the very same piece table object as the plain Cultivator, so
            // both tools offer one shared menu.
            Assert.Same(ObjectDB.instance.GetItemPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces, s.m_buildPieces);
            Assert.Same(cult.m_item.gameObject, ZNetScene.instance.GetPrefab("CultivatorBlackMetal"));
            Assert.NotNull(ZNetScene.instance.GetPrefab("HoeBronze"));
        }

        // Holding the block key, the black metal cultivator plants a 4x4 block around the click,
        // each plant paying its seed, stamina and wear; a taken spot is skipped and not charged.
        [Fact]
        public void BlackCultivatorPlantsABlockWithTheBlockKey()
        {
            Vector3 at = new Vector3(4000f, Ground64.G, 4000f);
            Player p = Player.m_localPlayer;
            Inventory inv = p.GetInventory();
            var made = new List<GameObject>();
            try
            {
                ItemDrop.ItemData tool = Ground64.Hold("CultivatorBlackMetal", at + Vector3.back * 3f);
                inv.AddItem("TurnipSeeds", 20, 1, 0, 0L, "");
                // One sapling already stands at (+1, +1) inside the block, so the block must skip
                // that spot and not charge for it.
                GameObject taken = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("sapling_turnip"), at + new Vector3(1f, 0f, 1f), Quaternion.identity);
                made.Add(taken);
                // Stamina is raised to 1000 so sixteen plantings cannot run out partway.
                p.m_stamina = p.m_maxStamina = 1000f;
                // Left Shift in the held key set acts as the block key for this placement.
                ZInput.s_keys.Add(KeyCode.LeftShift);
                Assert.True(Ground64.Place("sapling_turnip", at));
                // Collects every non-ghost plant within 4 m, which covers the 4x4 block around the
                // click.
                made.AddRange(UnityEngine.Object.FindObjectsOfType<Plant>().Select(x => x.gameObject).Where(g => g.layer != LayerMask.NameToLayer("ghost") && Utils.DistanceXZ(g.transform.position, at) < 4f));
                Assert.Equal(16, made.Distinct().Count());
                // Sixteen plants stand, one of them the pre-placed sapling, so fifteen were
                // planted and fifteen seeds, fifteen build-stamina costs and fifteen durability
                // points are charged.
                Assert.Equal(20 - 15, Ground64.Count("TurnipSeeds"));
                Assert.Equal(1000f - 15 * p.GetBuildStamina(), p.m_stamina, 2);
                Assert.Equal(tool.m_shared.m_maxDurability - 15f, tool.m_durability, 2);

                // With the key released the same tool plants a single sapling, away from the
                // block, for one seed.
                ZInput.s_keys.Clear();
                int before = Ground64.Count("TurnipSeeds");
                Assert.True(Ground64.Place("sapling_turnip", at + Vector3.right * 10f));
                Assert.Equal(before - 1, Ground64.Count("TurnipSeeds"));
            }
            finally
            {
                ZInput.s_keys.Clear();
                inv.RemoveItem("$item_turnipseeds", 999);
                // All plants in the scene are destroyed, not only those collected, so no sapling
                // lingers into later tests.
                foreach (Plant x in UnityEngine.Object.FindObjectsOfType<Plant>()) { UnityEngine.Object.Destroy(x.gameObject); }
                p.m_maxStamina = p.m_stamina = 100f;
            }
        }
    }
}

namespace CalvaTec.Tests
{
    [Collection("world")]
    public class CraterAndMiningTests
    {
        private static Humanoid Creature(string name, Vector3 at)
        {
            // Named like an instantiated prefab so code that reads a creature's kind from its
            // object name treats it as that creature.
            var go = new GameObject(name + "(Clone)");
            go.transform.position = at;
            return go.AddComponent<Humanoid>();
        }

        // A 0-star Troll's blow lowers the ground in front of it by its [craters] depth; a second blow
        // within the shared cooldown and a player's blow dig nothing, nor a blow inside a ward when
        // respect_wards is on.
        [Fact]
        public void CreatureBlowDigsACraterOutsideWardsOncePerCooldown()
        {
            TerrainComp c = Ground64.Patch(5000f, 5000f);
            Humanoid troll = Creature("Troll", new Vector3(5000f, Ground64.G, 4997.5f));
            var wardGo = new GameObject("guard_stone");
            Dictionary<string, string> craters = PrireTo.Balance.Current.CraterSettings;
            try
            {
                var atk = new Attack { m_character = troll };
                Vector3 hit = new Vector3(5000f, Ground64.G, 5000f);
                // Running 3.5 s first lets any earlier crater cooldown expire, so the first blow
                // is allowed to dig.
                StubEngine.Run(3.5f);
                atk.DoMeleeAttack();
                StubEngine.Run(0.1f);
                // The troll stands 2.5 m south of the hit point, and its blow lowers that point by
                // its crater depth of 0.434 m.
                Assert.Equal(-0.434f, Ground64.Delta(c, hit), 3);
                atk.DoMeleeAttack();
                StubEngine.Run(0.1f);
                // The second blow lands 0.1 s later, inside the cooldown, so the depth stays at
                // -0.434.
                Assert.Equal(-0.434f, Ground64.Delta(c, hit), 3);

                StubEngine.Run(3.5f);
                // The player's own blow comes after the cooldown has passed, and the next
                // assertion shows it added nothing.
                new Attack { m_character = Player.m_localPlayer }.DoMeleeAttack();
                wardGo.transform.position = hit + Vector3.left * 8f;
                // A ward 8 m west of the hit with a 10 m radius, so the hit point lies inside it.
                wardGo.AddComponent<PrivateArea>().m_radius = 10f;
                // The shipped [craters] respect_wards = false: creatures dig inside wards too.
                atk.DoMeleeAttack();
                StubEngine.Run(0.1f);
                // Two troll blows have now dug: 2 * -0.434 = -0.868.
                Assert.Equal(-0.868f, Ground64.Delta(c, hit), 3);
                // The balance table is changed in place, so the new setting applies from the next
                // blow; the finally block sets it back.
                craters["respect_wards"] = "true";
                StubEngine.Run(3.5f);
                atk.DoMeleeAttack();
                StubEngine.Run(0.1f);
                Assert.Equal(-0.868f, Ground64.Delta(c, hit), 3);
            }
            finally { craters["respect_wards"] = "false"; UnityEngine.Object.Destroy(troll.gameObject); UnityEngine.Object.Destroy(wardGo); Ground64.Drop(c); }
        }

        // A swing with another character within contact_radius of the crater struck that, not the ground, and
        // digs nothing; the same swing with no one near digs its depth.
        [Fact]
        public void SwingNearACharacterDigsNoCrater()
        {
            TerrainComp c = Ground64.Patch(5400f, 5000f);
            // The attacker stands 1.2 m south of the hit point and the boar 0.5 m east of it,
            // within contact range.
            Humanoid brute = Creature("Greydwarf_Elite", new Vector3(5400f, Ground64.G, 4998.8f));
            Humanoid near = Creature("Boar", new Vector3(5400.5f, Ground64.G, 5000f));
            Vector3 hit = new Vector3(5400f, Ground64.G, 5000f);
            try
            {
                var atk = new Attack { m_character = brute };
                StubEngine.Run(3.5f);
                atk.DoMeleeAttack();
                StubEngine.Run(0.1f);
                // With the boar there the blow counts as striking it, so the ground is left at
                // exactly 0.
                Assert.Equal(0f, Ground64.Delta(c, hit), 3);
                UnityEngine.Object.Destroy(near.gameObject);
                // The destroyed boar is given a tick to leave the scene before the blow is
                // repeated.
                StubEngine.Run(0.1f);
                atk.DoMeleeAttack();
                StubEngine.Run(0.1f);
                // With no one near the same attacker digs its own depth, 0.231 m, which is smaller
                // than the troll's.
                Assert.Equal(-0.231f, Ground64.Delta(c, hit), 3);
            }
            finally { UnityEngine.Object.Destroy(brute.gameObject); UnityEngine.Object.Destroy(near.gameObject); Ground64.Drop(c); }
        }

        // A protected bed's cover follows the bed: it blocks craters within protect_bed_radius of where it
        // stands, and moved 500 m away, no longer at its old spot from the next rescan.
        [Fact]
        public void ProtectedBedCoverFollowsTheBed()
        {
            TerrainComp c = Ground64.Patch(5600f, 5000f);
            Humanoid troll = Creature("Troll", new Vector3(5600f, Ground64.G, 4997.5f));
            var bed = new GameObject("bed", typeof(ZNetView));
            bed.AddComponent<Bed>();
            // An owner is written to the bed's ZDO so it counts as a claimed, protected bed.
            bed.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_owner, 1723951585L);
            // The bed stands 20 m from the hit point, inside the protected radius.
            bed.transform.position = new Vector3(5620f, Ground64.G, 5000f);
            Vector3 hit = new Vector3(5600f, Ground64.G, 5000f);
            try
            {
                var atk = new Attack { m_character = troll };
                // The 10.5 s wait is longer than the usual 3.5 s so a bed rescan has also run
                // before the blow.
                StubEngine.Run(10.5f);
                atk.DoMeleeAttack();
                StubEngine.Run(0.1f);
                Assert.Equal(0f, Ground64.Delta(c, hit), 3);
                // Moving the bed 500 m takes its cover with it; the next wait lets a rescan see
                // the new spot before the blow.
                bed.transform.position += Vector3.right * 500f;
                StubEngine.Run(10.5f);
                atk.DoMeleeAttack();
                StubEngine.Run(0.1f);
                Assert.Equal(-0.434f, Ground64.Delta(c, hit), 3);
            }
            finally { UnityEngine.Object.Destroy(troll.gameObject); UnityEngine.Object.Destroy(bed); Ground64.Drop(c); }
        }

        // A creature's projectile that hits the ground digs the crater where it lands, and is gone after the frame.
        [Fact]
        public void CreatureProjectileDigsWhereItHitsTheGround()
        {
            TerrainComp c = Ground64.Patch(5400f, 5000f);
            // The player is there, so their zone's ground, with its collider, is loaded, as in the game.
            Player p = Player.m_localPlayer;
            Vector3 home = p.transform.position;
            // The player stands 20 m south of the hit so their zone is loaded; the original spot
            // is restored in the finally block.
            p.transform.position = new Vector3(5400f, Ground64.G, 4980f);
            Humanoid troll = Creature("Troll", new Vector3(5400f, Ground64.G, 4990f));
            Vector3 hit = new Vector3(5400f, Ground64.G, 5000f);
            var shot = new GameObject("troll_throw").AddComponent<Projectile>();
            shot.transform.position = hit + Vector3.up * 2f;
            try
            {
                StubEngine.Run(3.5f);
                // Fired straight down at 10 m/s from 2 m above the hit point, it reaches the
                // ground well inside the 0.5 s run.
                shot.Setup(troll, Vector3.down * 10f, 0f, null, null, null);
                StubEngine.Run(0.5f);
                // Unity's overloaded == reports a destroyed object as null, so this shows the
                // projectile was removed after it hit.
                Assert.True(shot == null);
                Assert.Equal(-0.434f, Ground64.Delta(c, hit), 3);
            }
            finally { p.transform.position = home; UnityEngine.Object.Destroy(troll.gameObject); Ground64.Drop(c); }
        }

        // Ground standing more than crater_wall_band above the blow is worn down from its own top,
        // not cut to the crater floor, so a terrain wall keeps its shape.
        [Fact]
        public void CraterWearsAWallFromItsTop()
        {
            TerrainComp c = Ground64.Patch(5200f, 5000f);
            Humanoid troll = Creature("Troll", new Vector3(5200f, Ground64.G, 4997.5f));
            Vector3 hit = new Vector3(5200f, Ground64.G, 5000f), wall = hit + Vector3.right * 2f;
            try
            {
                c.m_hmap.WorldToVertex(wall, out int x, out int y);
                // A 3 m high vertex 2 m east of the hit forms the wall, flagged as modified like a
                // player edit.
                c.m_levelDelta[y * (c.m_width + 1) + x] = 3f;
                c.m_modifiedHeight[y * (c.m_width + 1) + x] = true;
                StubEngine.Run(3.5f);
                new Attack { m_character = troll }.DoMeleeAttack();
                StubEngine.Run(0.1f);
                Assert.Equal(-0.434f, Ground64.Delta(c, hit), 3);
                // The wall ends between 2.5 and 2.99 m: worn down from its top, not cut to the
                // crater's -0.434.
                Assert.InRange(Ground64.Delta(c, wall), 2.5f, 2.99f);
            }
            finally { UnityEngine.Object.Destroy(troll.gameObject); Ground64.Drop(c); }
        }

        private static MineRock5 Rock(string name, Vector3 at, params float[] partHeights)
        {
            var root = new GameObject(name);
            // The root stays inactive while components and parts are added, so MineRock5 wakes on
            // activation with all its parts already present.
            root.SetActive(false);
            root.transform.position = at;
            root.AddComponent<ZNetView>();
            MineRock5 rock = root.AddComponent<MineRock5>();
            // Every rock drops one Stone, so drops from the extra roll can be told apart by item
            // name.
            rock.m_dropItems.m_drops.Add(new DropTable.DropData { m_item = ZNetScene.instance.GetPrefab("Stone"), m_stackMin = 1, m_stackMax = 1, m_weight = 1f });
            foreach (float h in partHeights)
            {
                var part = new GameObject("part");
                part.transform.SetParent(root.transform, false);
                // Each part sits at the given height above the root, with a box collider the rock
                // can treat as a hit area.
                part.transform.localPosition = new Vector3(0f, h, 0f);
                part.AddComponent<BoxCollider>();
            }
            root.SetActive(true);
            return rock;
        }

        private static HitData Blow(Vector3 at)
        {
            // Tier 2 with 1000 pickaxe damage breaks a part in one blow; the attacker is the local
            // player so it counts as a player's hit.
            var hit = new HitData { m_point = at, m_toolTier = 2, m_attacker = Player.m_localPlayer.GetZDOID() };
            hit.m_damage.m_pickaxe = 1000f;
            return hit;
        }

        private static int Near(string item, Vector3 at)
        {
            // Matches drops whose object name is the item followed by "(", as Instantiate names
            // clones, within 2 m of the point.
            return UnityEngine.Object.FindObjectsOfType<ItemDrop>().Count(d => d.gameObject.name.StartsWith(item + "(", StringComparison.Ordinal) && Vector3.Distance(d.transform.position, at) < 2f);
        }

        // Breaking a chunk of a plain stone rock rolls [mining] rock.All; a rock whose parts left
        // standing are all buried is removed after a hit, and an untouched one is kept.
        [Fact]
        public void RockChunksRollExtraDropsAndBuriedRemainsGo()
        {
            PrireTo.Balance b = PrireTo.Balance.Current;
            // The current extra-drop list is saved and put back in the finally block.
            List<PrireTo.MiningDrop> old = b.Mining["rock.All"];
            // Parts stand at +3 m and -3 m; once the top part breaks, only the buried one is left.
            MineRock5 rock = Rock("rock4_heath", new Vector3(6000f, Ground64.G, 6000f), 3f, -3f);
            MineRock5 untouched = Rock("rock4_heath", new Vector3(6010f, Ground64.G, 6000f), 3f, -3f);
            try
            {
                // A 100% Flint entry makes the extra roll certain, so the drop count is exact.
                b.Mining["rock.All"] = new List<PrireTo.MiningDrop> { new PrireTo.MiningDrop { Item = "Flint", Percent = 100f } };
                Vector3 top = new Vector3(6000f, Ground64.G + 3f, 6000f);
                rock.RPC_Damage(0L, Blow(top), 0);
                StubEngine.Run(0.5f);
                Assert.Equal(1, Near("Flint", top));
                // Unity's bool conversion is false for a destroyed object: the rock with only
                // buried parts left is gone, while the untouched one with the same layout stays.
                Assert.False(rock);
                Assert.True(untouched);
            }
            finally
            {
                b.Mining["rock.All"] = old;
                foreach (ItemDrop d in UnityEngine.Object.FindObjectsOfType<ItemDrop>()) { UnityEngine.Object.Destroy(d.gameObject); }
                if (rock) { UnityEngine.Object.Destroy(rock.gameObject); }
                UnityEngine.Object.Destroy(untouched.gameObject);
            }
        }

        // An ore deposit part stands only on the ground or on a standing part under it: a part
        // left above a dug-out hole comes down.
        [Fact]
        public void OreDepositPartsNeedSupportFromBelow()
        {
            // Parts at 0.4, 1.4 and 4 m; the top one has nothing standing directly under it.
            MineRock5 rock = Rock("rock4_copper", new Vector3(6100f, Ground64.G, 6000f), 0.4f, 1.4f, 4f);
            try
            {
                rock.m_dropItems.m_drops.Add(new DropTable.DropData { m_item = ZNetScene.instance.GetPrefab("CopperOre"), m_stackMin = 1, m_stackMax = 1, m_weight = 1f });
                // Support is worked out after the ore drop is added, so the rock counts as an ore
                // deposit when UpdateSupport runs.
                rock.UpdateSupport();
                Assert.Equal(new[] { true, true, false }, rock.m_hitAreas.Select(a => a.m_supported));
            }
            finally { UnityEngine.Object.Destroy(rock.gameObject); }
        }

        // A player's pickaxe dig gives stone for the ground it really removes, as one stack, in
        // place of the game's chance of one.
        [Fact]
        public void PickaxeDigGivesStoneByVolume()
        {
            TerrainComp c = Ground64.Patch(7000f, 7000f);
            Vector3 at = new Vector3(7000f, Ground64.G, 7000f);
            Player p = Player.m_localPlayer;
            // As in the dig prefab above, init is disabled only while the op is added, so it does
            // not act on this template.
            ZNetView.m_forceDisableInit = true;
            var dig = new GameObject("digg_v3");
            TerrainOp op = dig.AddComponent<TerrainOp>();
            ZNetView.m_forceDisableInit = false;
            try
            {
                op.m_settings = new TerrainOp.Settings { m_raise = true, m_raiseDelta = -1f, m_raiseRadius = 3f, m_raisePower = 0.5f, m_square = false, m_paintCleared = false };
                // The op spawns Stone when placed; the test then checks that exactly one stack
                // appears, sized by volume.
                op.m_spawnOnPlaced = ZNetScene.instance.GetPrefab("Stone");
                Ground64.Hold("PickaxeIron", at + Vector3.back * 2f);
                // The player is flagged as mid-attack so the placed op counts as their pickaxe
                // dig.
                p.m_inAttack = true;
                // The expected yield is computed before the dig changes the ground, from the same
                // settings the op uses.
                float expected = Ground.DigStone(at, op.m_settings);
                UnityEngine.Object.Instantiate(dig, at, Quaternion.identity);
                ItemDrop stone = UnityEngine.Object.FindObjectsOfType<ItemDrop>().FirstOrDefault(d => d.gameObject.name.StartsWith("Stone(", StringComparison.Ordinal) && Vector3.Distance(d.transform.position, at) < 2f);
                Assert.InRange(expected, 2f, 10f);
                // The stack may be the floor of the expected volume or one more, which allows for
                // rounding or a fractional remainder.
                Assert.InRange(stone.m_itemData.m_stack, Mathf.FloorToInt(expected), Mathf.FloorToInt(expected) + 1);
                Assert.Single(UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => d.gameObject.name.StartsWith("Stone(", StringComparison.Ordinal)));
            }
            finally
            {
                p.m_inAttack = false;
                foreach (ItemDrop d in UnityEngine.Object.FindObjectsOfType<ItemDrop>()) { UnityEngine.Object.Destroy(d.gameObject); }
                UnityEngine.Object.Destroy(dig);
                Ground64.Drop(c);
            }
        }
    }

    [Collection("world")]
    public class AnchorAndHealthTests
    {
        // The Anchor gets the [anchor] damage per level and recipe.
        [Fact]
        public void AnchorTakesTheBalanceStatsAndRecipe()
        {
            // Copying the object database onto itself runs its copy pass before the Anchor's stats
            // are read.
            ObjectDB.instance.CopyOtherDB(ObjectDB.instance);
            ItemDrop.ItemData.SharedData s = ObjectDB.instance.GetItemPrefab("SledgeAnchor").GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal(42f, s.m_damages.m_blunt);
            Assert.Equal(4f, s.m_damagesPerLevel.m_blunt);
            Assert.Equal(30f, s.m_damages.m_pickaxe);
            Recipe r = ObjectDB.instance.m_recipes.Find(x => x.m_item != null && x.m_item.gameObject.name == "SledgeAnchor");
            Assert.Equal("Iron:44+22,LeatherScraps:20+10,Chain:4+1,TrophySerpent:1+0",
                string.Join(",", r.m_resources.Select(q => q.m_resItem.gameObject.name + ":" + q.m_amount + "+" + q.m_amountPerLevel).ToArray()));
        }

        // The piece under the crosshair shows its health and its support as rows under the bar.
        [Fact]
        public void HoveredPieceShowsHealthAndSupportRows()
        {
            var go = new GameObject("woodwall");
            go.AddComponent<ZNetView>();
            go.AddComponent<Piece>();
            WearNTear w = go.AddComponent<WearNTear>();
            Player p = Player.m_localPlayer;
            try
            {
                // Health 1000 with 600 left gives the 60% text and the bar value 0.6; the same 600
                // is written to the ZDO, which the HUD may read.
                w.m_health = 1000f;
                w.m_support = 50f;
                w.m_healthNow = 600f;
                go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_health, 600f);
                p.m_hoveringPiece = go.GetComponent<Piece>();
                // One tick lets the HUD read the hovered piece before its rows are checked.
                StubEngine.Run(0.1f);
                Transform root = Hud.instance.m_pieceHealthRoot;
                Assert.Equal("600/1000 (60%)", root.Find("_HealthText").GetComponent<TMPro.TMP_Text>().text);
                Assert.Equal("50/100 (50%)", root.Find("_IntegrityText").GetComponent<TMPro.TMP_Text>().text);
                Assert.Equal(0.6f, Hud.instance.m_pieceHealthBar.m_value, 3);
            }
            finally { p.m_hoveringPiece = null; UnityEngine.Object.Destroy(go); }
        }
    }
}

namespace CalvaTec.Tests
{
    [Collection("world")]
    public class TerrainCostRuleTests
    {
        // [terrain_cost] as shipped: Raise ground pays stone by area, paved roads flint by radius
        // (capped), Lower ground flint by area, dig depth and ground depth, dirt paths nothing.
        [Fact]
        public void MaterialFollowsRadiusAreaDepthAndLimits()
        {
            TerrainCost.Rule stone = TerrainCost.RuleOf("raise_v2"), flint = TerrainCost.RuleOf("paved_road_v2"), dig = TerrainCost.RuleOf("lower_v2");
            Assert.Equal("Stone", stone.ItemName);
            // Raise ground's stone for radius 1, 2, 4, 10 and 12 is 1, 2, 7, 45 and 50, so it
            // grows with area and stops at 50.
            Assert.Equal(new[] { 1, 2, 7, 45, 50 }, new[] { 1f, 2f, 4f, 10f, 12f }.Select(r => stone.Amount(r, 0f, 1f)));
            // Paved road's flint for radius 2, 4 and 20 is 1, 2 and 5: linear in radius and capped
            // at 5.
            Assert.Equal(new[] { 1, 2, 5 }, new[] { 2f, 4f, 20f }.Select(r => flint.Amount(r, 0f, 1f)));
            Assert.Equal(1, dig.Amount(2f, 0f, 1f));
            // Lower ground at radius 4 costs 1 at no extra depth but 6 at depth 5, and a dig
            // factor of 0.25 brings radius 4 back to 1.
            Assert.Equal(6, dig.Amount(4f, 5f, 1f));
            Assert.Equal(1, dig.Amount(4f, 0f, 0.25f));
            Assert.True(TerrainCost.RuleOf("path_v2").Free);
            Assert.Null(TerrainCost.RuleOf("mud_road_v2"));

            GameObject lower = ZNetScene.instance.GetPrefab("lower_v2");
            // Lower ground's own radius is 2 m and its dig factor 1; the restore square counts as
            // fixed-size, so a brush size change does not price it.
            Assert.Equal(2f, TerrainCost.Radius(lower));
            Assert.Equal(1f, TerrainCost.DigFactorOf(lower));
            Assert.True(TerrainCost.IsFixed(Ground64.HoePiece("zalnenex_restore_square")));
            Assert.False(TerrainCost.IsFixed(lower));
        }

        // Lower ground's stamina and every listed tool's wear grow with the radius against the
        // tool's own; Reset / Restore ground cost Greydwarf eyes by square size.
        [Fact]
        public void StaminaWearAndRestoreCostRules()
        {
            Assert.True(TerrainCost.IsStaminaPiece("lower_v2"));
            Assert.False(TerrainCost.IsStaminaPiece("raise_v2"));
            // The factor is radius over the tool's own, 4 / 2 = 2, and never below 1: radius 1
            // against 2 gives 1, not 0.5.
            Assert.Equal(2f, TerrainCost.StaminaFactor(4f, 2f));
            Assert.Equal(1f, TerrainCost.StaminaFactor(1f, 2f));
            Assert.True(TerrainCost.IsWearPiece("zalnenex_smooth_round"));
            Assert.Equal(2f, TerrainCost.WearAt(4f, 2f));
            Assert.Equal(1f, TerrainCost.WearAt(1f, 2f));
            // Restore sizes 1, 2, 4 and 8 cost 1, 1, 4 and 16 eyes, which matches a quarter of the
            // square's area with at least one.
            Assert.Equal(new[] { 1, 1, 4, 16 }, new[] { 1, 2, 4, 8 }.Select(TerrainCost.RestoreCost));
            Assert.True(TerrainCost.IsRestoreTool("remove_terrain_mods"));
            Assert.Equal("4 $item_greydwarfeye", TerrainCost.RestoreCostText(4));
            Assert.Contains("1.5 m", TerrainCost.LevelStoneText());
        }
    }
}

namespace CalvaTec.Tests
{
    [Collection("world")]
    public class TerrainCostJobTests
    {
        // With ATM's brush 2 m wider, the HUD prices Raise ground at 7 stone and placing it takes
        // them and wears the hoe by radius; Lower ground's dig takes double stamina (and is refused
        // with less, though the game's own check asks the plain amount), a 4x4 square wears 4x.
        [Fact]
        public void BrushRadiusSetsTheChargeStaminaAndWear()
        {
            // The radius modifier type is found by name at run time, and its static field holds
            // the extra radius added to round brushes.
            Type radius = HarmonyLib.AccessTools.TypeByName("TerrainTools.Core.RadiusModifier");
            TerrainComp c = Ground64.Patch(3800f, 3000f);
            Vector3 at = new Vector3(3800f, Ground64.G, 3000f);
            Player p = Player.m_localPlayer;
            Inventory inv = p.GetInventory();
            // An extra 2 m on the brush makes Raise ground's radius 4, which costs 7 stone by the
            // rule above.
            HarmonyLib.AccessTools.Field(radius, "lastTotalDelta").SetValue(null, 2f);
            try
            {
                ItemDrop.ItemData hoe = Ground64.Hold("Hoe", at + Vector3.back * 3f);
                inv.RemoveItem("$item_stone", 999);
                inv.AddItem("Stone", 10, 1, 0, 0L, "");
                Assert.True(Ground64.Place("raise_v2", at));
                // Ten stone were given and three remain, so exactly seven were charged.
                Assert.Equal(3, Ground64.Count("Stone"));
                // The piece's single listed requirement shows the radius-based 7, so the HUD price
                // matches what is taken.
                Piece.Requirement hud = Assert.Single(ZNetScene.instance.GetPrefab("raise_v2").GetComponent<Piece>().m_resources);
                Assert.Equal(7, hud.m_amount);
                // Wear is radius 4 against the tool's own 2, so two durability points are taken.
                Assert.Equal(hoe.m_shared.m_maxDurability - 2f, hoe.m_durability);

                Piece lower = ZNetScene.instance.GetPrefab("lower_v2").GetComponent<Piece>();
                p.m_selectedPiece = lower;
                inv.AddItem("Flint", 20, 1, 0, 0L, "");
                // The game's stamina check still reports the plain build stamina, while placing
                // below double that is refused.
                Assert.Equal(p.m_buildStamina, p.GetBuildStamina());
                // Stamina of 1.5 times the plain cost passes the game's own check but is below the
                // doubled cost, so placement must fail.
                p.m_stamina = 1.5f * p.m_buildStamina;
                Assert.False(p.TryPlacePiece(lower));
                p.m_stamina = p.m_maxStamina;
                Assert.True(p.TryPlacePiece(lower));
                Assert.Equal(p.m_maxStamina - 2f * p.m_buildStamina, p.m_stamina);
                p.m_selectedPiece = Ground64.HoePiece(SmoothTool.SquareName).GetComponent<Piece>();
                SquareSizes.Select(null, SmoothTool.SquareName, 4);
                // A 4x4 square multiplies the hoe's normal durability drain by 4.
                Assert.Equal(4f * hoe.m_shared.m_useDurabilityDrain, p.GetPlaceDurability(hoe));
            }
            finally
            {
                p.m_selectedPiece = null;
                p.m_stamina = p.m_maxStamina;
                HarmonyLib.AccessTools.Field(radius, "lastTotalDelta").SetValue(null, 0f);
                inv.RemoveItem("$item_stone", 999);
                inv.RemoveItem("$item_flint", 999);
                Ground64.Drop(c);
            }
        }

        // The compendium's controls page tells the Level tool's stone rule from [terrain_cost].
        [Fact]
        public void ControlsPageTellsTheLevelStoneRule()
        {
            TextsDialog dialog = new GameObject("TextsDialog").AddComponent<TextsDialog>();
            try
            {
                dialog.UpdateTextsList();
                // Single fails if no page, or more than one, has the controls topic.
                string page = dialog.m_texts.Single(t => t.m_topic == CalvaTec.ControlsPage.Topic).m_text;
                Assert.Contains("Raising ground more than 1.5 m uses stone; cutting more than 1.5 m into the world's own ground gives back 25% of what digging it would", page);
            }
            finally { UnityEngine.Object.Destroy(dialog.gameObject); }
        }
    }

    [Collection("world")]
    public class PadComboTests
    {
        // With a controller out and LT held, Use on a Lightkeeper switches its lights (not the game's
        // use), X its auto fuel, the d-pad steps its radius, and the map's d-pad zoom is cleared;
        // its hover text names those pad chords.
        [Fact]
        public void LtCombosDriveTheLightkeeperOverTheMapZoom()
        {
            // The keeper's component is created by type name and its private fields are read by
            // reflection.
            Type fc = HarmonyLib.AccessTools.TypeByName("LightController.FireController");
            var go = new GameObject("FireController");
            Component keeper = go.AddComponent(fc);
            Func<string, object> field = f => HarmonyLib.AccessTools.Field(fc, f).GetValue(keeper);
            Player p = Player.m_localPlayer;
            try
            {
                ZInput.s_gamepad = true;
                // The pad alt button is held as a named action for the whole test, standing in for
                // holding LT.
                ZInput.s_held.Add("JoyAltKeys");
                p.Interact(go, false, false);
                // Use with LT held turns the lights off, instead of the game's normal use on that
                // object.
                Assert.False((bool)field("m_on"));
                p.m_hovering = go;
                // Each pad press is added for one frame and cleared right after, so it counts as a
                // single press.
                ZInput.s_buttonsDown.Add(AlbeVo.Pad.LtX);
                StubEngine.Frame();
                ZInput.s_buttonsDown.Clear();
                Assert.False((bool)field("m_autoFuel"));
                ZInput.s_buttonsDown.Add(AlbeVo.Pad.LtRight);
                StubEngine.Frame();
                ZInput.s_buttonsDown.Clear();
                // One right step on the d-pad makes the radius 21.
                Assert.Equal(21f, (float)field("m_radius"));
                ZInput.s_buttonsDown.Add("JoyMiniMapZoomIn");
                Minimap.instance.UpdateMap(p, 0.02f, true);
                // The map update must remove the zoom-in press, so the d-pad does not also zoom
                // while it is driving the keeper.
                Assert.DoesNotContain("JoyMiniMapZoomIn", ZInput.s_buttonsDown);
                string hover = (string)HarmonyLib.AccessTools.Method(fc, "GetHoverText").Invoke(keeper, null);
                Assert.Contains("\n$KEY_AltKeys + $KEY_Use Lights", hover);
                Assert.Contains("\n$KEY_AltKeys + $KEY_ButtonX Auto fuel", hover);
                Assert.Contains("\n$KEY_AltKeys + $KEY_DPadLeft / $KEY_DPadRight Radius", hover);
            }
            finally
            {
                ZInput.s_gamepad = false;
                ZInput.s_held.Remove("JoyAltKeys");
                ZInput.s_buttonsDown.Clear();
                p.m_hovering = null;
                UnityEngine.Object.Destroy(go);
            }
        }

        // With a controller out, holding its alt button counts as AzuCraftyBoxes' fill-all key, at
        // its key check and in its fire prefix; other keys and the keyboard keep their own answer.
        [Fact]
        public void PadAltHoldCountsAsTheFillAllKey()
        {
            Type plugin = HarmonyLib.AccessTools.TypeByName("AzuCraftyBoxes.AzuCraftyBoxesPlugin");
            System.Reflection.MethodInfo held = HarmonyLib.AccessTools.Method(HarmonyLib.AccessTools.TypeByName("AzuCraftyBoxes.KeyboardExtensions"), "IsKeyHeld");
            System.Reflection.MethodInfo fire = HarmonyLib.AccessTools.Method(HarmonyLib.AccessTools.TypeByName("AzuCraftyBoxes.Patches.FireplaceInteractPatch"), "Prefix");
            System.Reflection.FieldInfo fills = HarmonyLib.AccessTools.Field(fire.DeclaringType, "FillCount");
            // A throw-away config file under the test root gives the bound shortcut a real config
            // entry.
            var cfg = new BepInEx.Configuration.ConfigFile(System.IO.Path.Combine(WorldFixture.Root, "azu-test.cfg"), false);
            // The fill-all shortcut is Left Shift with Left Control; binding it into the plugin's
            // static field makes IsKeyHeld check this shortcut.
            var fillAll = new BepInEx.Configuration.KeyboardShortcut(KeyCode.LeftShift, KeyCode.LeftControl);
            HarmonyLib.AccessTools.Field(plugin, "fillAllModKey").SetValue(null, cfg.Bind("General", "Fill All", fillAll));
            var place = new GameObject("fire_pit").AddComponent<Fireplace>();
            try
            {
                // On the keyboard with no keys held, the shortcut is not held.
                Assert.False((bool)held.Invoke(null, new object[] { fillAll }));
                ZInput.s_gamepad = true;
                ZInput.s_held.Add("JoyAltPlace");
                Assert.True((bool)held.Invoke(null, new object[] { fillAll }));
                // Holding the pad alt button stands for the fill-all shortcut only, not for a
                // different shortcut.
                Assert.False((bool)held.Invoke(null, new object[] { new BepInEx.Configuration.KeyboardShortcut(KeyCode.LeftShift) }));
                int before = (int)fills.GetValue(null);
                fire.Invoke(null, new object[] { place });
                // With the pad out the fire prefix fills once, seen as the counter rising by one.
                Assert.Equal(before + 1, (int)fills.GetValue(null));
                ZInput.s_gamepad = false;
                // With the pad off again the same prefix does not fill, so the counter stays where
                // it was.
                fire.Invoke(null, new object[] { place });
                Assert.Equal(before + 1, (int)fills.GetValue(null));
            }
            finally
            {
                ZInput.s_gamepad = false;
                ZInput.s_held.Remove("JoyAltPlace");
                HarmonyLib.AccessTools.Field(plugin, "fillAllModKey").SetValue(null, null);
                UnityEngine.Object.Destroy(place.gameObject);
            }
        }
    }
}

namespace CalvaTec.Tests
{
    [Collection("world")]
    public class AtmLinkTests
    {
        // Each hoe tool starts at 50% sharpness and keeps the sharpness set on it with ATM, across
        // a switch to another tool and back.
        [Fact]
        public void HoeToolsRememberTheirOwnSharpness()
        {
            Type sharp = HarmonyLib.AccessTools.TypeByName("TerrainTools.Core.SharpnessModifier");
            Player p = Player.m_localPlayer;
            Ground64.Hold("Hoe", new Vector3(8200f, Ground64.G, 8000f));
            TerrainOp road = ZNetScene.instance.GetPrefab("mud_road_v2").GetComponent<TerrainOp>();
            // The road's own smooth power is saved and put back in the finally block.
            float keep = road.m_settings.m_smoothPower;
            try
            {
                p.m_selectedPiece = road.GetComponent<Piece>();
                StubEngine.Frame();
                // On first selection the road gets 15.5, its starting sharpness.
                Assert.Equal(15.5f, road.m_settings.m_smoothPower);
                HarmonyLib.AccessTools.Field(sharp, "SmoothToolIsInUse").SetValue(null, true);
                // These static fields copy what the modifier holds after the user changes
                // sharpness, so the next frame can pick up 20.
                HarmonyLib.AccessTools.Field(sharp, "lastModdedSmoothPwr").SetValue(null, 20f);
                HarmonyLib.AccessTools.Field(sharp, "lastTotalSmoothDelta").SetValue(null, 4.5f);
                StubEngine.Frame();
                Assert.Equal(20f, road.m_settings.m_smoothPower);
                HarmonyLib.AccessTools.Field(sharp, "SmoothToolIsInUse").SetValue(null, false);

                p.m_selectedPiece = ZNetScene.instance.GetPrefab("raise_v2").GetComponent<Piece>();
                StubEngine.Frame();
                // The road's power is overwritten while another tool is selected; switching back
                // must put back the 20 it had, not keep the 3.
                road.m_settings.m_smoothPower = 3f;
                p.m_selectedPiece = road.GetComponent<Piece>();
                StubEngine.Frame();
                Assert.Equal(20f, road.m_settings.m_smoothPower, 3);
            }
            finally
            {
                p.m_selectedPiece = null;
                StubEngine.Frame();
                road.m_settings.m_smoothPower = keep;
                HarmonyLib.AccessTools.Field(sharp, "SmoothToolIsInUse").SetValue(null, false);
                HarmonyLib.AccessTools.Field(sharp, "lastTotalSmoothDelta").SetValue(null, 0f);
            }
        }

        // The controller's radius step (AlbeVo) goes through ATM's own SetRadius and says the size.
        [Fact]
        public void PadRadiusStepUsesAtmAndSaysTheSize()
        {
            Player p = Player.m_localPlayer;
            Ground64.Hold("Hoe", new Vector3(8100f, Ground64.G, 8000f));
            p.m_selectedPiece = ZNetScene.instance.GetPrefab("raise_v2").GetComponent<Piece>();
            try
            {
                Assert.True(AlbeVo.AtmPad.IsRoundTool(p));
                // One step up adds 0.5 m to the shared radius delta, so Raise ground's 2 m becomes
                // the 2.5 m named in the message.
                AlbeVo.AtmPad.StepRadius(p, 1);
                Assert.Equal(0.5f, (float)Static(s_radius, "lastTotalDelta"));
                Assert.Contains("Brush radius 2.5 m", MessageHud.instance.m_shown);
            }
            finally
            {
                p.m_selectedPiece = null;
                HarmonyLib.AccessTools.Field(s_radius, "lastTotalDelta").SetValue(null, 0f);
                HarmonyLib.AccessTools.Field(s_radius, "RadiusToolIsInUse").SetValue(null, false);
            }
        }

        private static readonly Type s_radius = HarmonyLib.AccessTools.TypeByName("TerrainTools.Core.RadiusModifier");
        private static readonly Type s_precise = HarmonyLib.AccessTools.TypeByName("TerrainTools.Core.PreciseTerrainModifier");

        /// <summary>
        /// Reads a static field of a type found by reflection; the caller casts the boxed result.
        /// </summary>
        private static object Static(Type t, string field) { return HarmonyLib.AccessTools.Field(t, field).GetValue(null); }

        // With Advanced Terrain Modifiers: its Shift+scroll size is in the priced radius; its
        // precise prefix leaves this mod's brushes alone; it never resizes an edit applied for a
        // sender (the owner's side of a terrain message).
        [Fact]
        public void AtmSizeIsPricedButKeptOffOwnAndRemoteEdits()
        {
            GameObject raise = ZNetScene.instance.GetPrefab("raise_v2"), smooth = Ground64.HoePiece("zalnenex_smooth_round");
            HarmonyLib.AccessTools.Field(s_radius, "lastTotalDelta").SetValue(null, 2f);
            ZNetView.m_forceDisableInit = true;
            var probe = new GameObject("probe").AddComponent<TerrainOp>();
            ZNetView.m_forceDisableInit = false;
            try
            {
                // Raise ground's own 2 m plus the 2 m extra gives the 4 m used for pricing.
                Assert.Equal(4f, TerrainCost.Radius(raise));
                Assert.Equal(7, TerrainCost.RuleOf("raise_v2").Amount(TerrainCost.Radius(raise), 0f, 1f));

                int handled = (int)Static(s_precise, "Handled");
                // The precise prefix is called directly; its Handled counter does not move for
                // this mod's smooth brush and moves by one for Raise ground.
                HarmonyLib.AccessTools.Method(s_precise, "ApplyOperationPrefix").Invoke(null, new object[] { null, smooth.GetComponent<TerrainOp>() });
                Assert.Equal(handled, (int)Static(s_precise, "Handled"));
                HarmonyLib.AccessTools.Method(s_precise, "ApplyOperationPrefix").Invoke(null, new object[] { null, raise.GetComponent<TerrainOp>() });
                Assert.Equal(handled + 1, (int)Static(s_precise, "Handled"));

                probe.m_settings = new TerrainOp.Settings { m_raise = true, m_raiseRadius = 2f };
                // While RemoteOp.Applying is set, the radius hook leaves a woken op at its own 2
                // m; once it is cleared, the same hook widens it to 4 m.
                RemoteOp.Applying = true;
                HarmonyLib.AccessTools.Method(s_radius, "TerrainOpAwakeModifyRadius").Invoke(null, new object[] { probe });
                Assert.Equal(2f, probe.m_settings.m_raiseRadius);
                RemoteOp.Applying = false;
                HarmonyLib.AccessTools.Method(s_radius, "TerrainOpAwakeModifyRadius").Invoke(null, new object[] { probe });
                Assert.Equal(4f, probe.m_settings.m_raiseRadius);
            }
            finally
            {
                RemoteOp.Applying = false;
                HarmonyLib.AccessTools.Field(s_radius, "lastTotalDelta").SetValue(null, 0f);
                UnityEngine.Object.Destroy(probe.gameObject);
            }
        }

        // Another player's Lower ground, applied here as the patch's owner, keeps its own 2 m size
        // under this player's ATM size; with the seam fix off ATM widens it.
        [Fact]
        public void AnotherPlayersEditKeepsItsOwnSize()
        {
            TerrainComp c = Ground64.Patch(4000f, 3000f);
            Vector3 at = new Vector3(4000f, Ground64.G, 3000f), near = at + Vector3.right * 3f;
            PrireTo.Balance b = PrireTo.Balance.Current;
            // An extra 4 m would make the 2 m Lower ground reach 6 m, past the probe point 3 m
            // away.
            HarmonyLib.AccessTools.Field(s_radius, "lastTotalDelta").SetValue(null, 4f);
            Action lower = () =>
            {
                var pkg = new ZPackage();
                // The message carries the position, a false flag and the stable hash of the piece
                // name, in the order the RPC reads them.
                pkg.Write(at); pkg.Write(false); pkg.Write("lower_v2".GetStableHashCode());
                // The write position is rewound to the start so the RPC reads from the first
                // value.
                pkg.SetPos(0);
                c.RPC_ApplyOperation(12345L, pkg);
            };
            try
            {
                lower();
                Assert.True(Ground64.Delta(c, at) < 0f);
                // The point 3 m away stays at exactly 0, so the sender's edit kept its own 2 m
                // size.
                Assert.Equal(0f, Ground64.Delta(c, near));
                // With the seam fix off the same message is widened by the extra 4 m and reaches
                // the point 3 m away.
                b.SeamFix = false;
                lower();
                Assert.True(Ground64.Delta(c, near) < 0f);
            }
            finally
            {
                b.SeamFix = true;
                HarmonyLib.AccessTools.Field(s_radius, "lastTotalDelta").SetValue(null, 0f);
                Ground64.Drop(c);
            }
        }
    }
}

namespace CalvaTec.Tests
{
    /// <summary>
    /// Not in the "world" collection: it starts a separate host run from a fresh root and checks
    /// only that run's log.
    /// </summary>
    public class TerrainStartTests
    {
        // Switched off, Terrain Smooth still registers its tools (hoe tools, water, bronze hoe, black
        // metal cultivator) so placed pieces keep loading, but they leave the build tools.
        [Fact]
        public void SwitchedOffTerrainSmoothKeepsItsToolsRegistered()
        {
            string root = HostRun.NewRoot();
            // Writing the mod's id into the disable file switches it off for the host run started
            // next.
            System.IO.File.WriteAllText(System.IO.Path.Combine(root, "config", "QuanoVel.disable.txt"), "zalnenex.terrainsmooth\n");
            string log = HostRun.Run(root);
            Assert.Contains("Terrain Smooth (registration only): 10 patch classes, 10 hooks attached, 0 patched nothing", log);
            Assert.Contains("zalnenex.terrainsmooth is switched OFF by QuanoVel.disable.txt: only its prefab registration runs (10 hook classes)", log);
            Assert.Contains("Smooth tools made from mud_road_v2", log);
            Assert.Contains("zalnenex.terrainsmooth is switched off in QuanoVel.disable.txt: its 15 prefab(s) stay REGISTERED (placed pieces keep loading) but hidden - 5 build-tool entries", log);
            // The full-mode patch summary must not appear, so only the registration-only path ran.
            Assert.DoesNotContain("Terrain Smooth: 31 patch classes", log);
        }
    }
}

namespace CalvaTec.Tests
{
    [Collection("world")]
    public class SizedToolTests
    {
        // With the merged Level tool out, the wheel sets its height in 0.25 m steps and the size key
        // + wheel its size; the readout names a Smooth tool's size and strength.
        [Fact]
        public void WheelSetsLevelHeightAndSizeKeyItsSize()
        {
            Player p = Player.m_localPlayer;
            Ground64.Hold("Hoe", new Vector3(8000f, Ground64.G, 8000f));
            PieceTable t = p.m_rightItem.m_shared.m_buildPieces;
            t.UpdateAvailable(p.m_knownRecipes, p, false, false);
            Piece level = t.m_availablePieces.First(x => x.gameObject.name == "zalnenex_level");
            p.m_selectedPiece = level;
            // Size and height offset are reset before the test, and again in the finally block, so
            // the wheel's steps are counted from zero.
            SizedTools.LevelSize = 0;
            SizedTools.LevelOffset = 0f;
            try
            {
                p.SetupPlacementGhost();
                // A scroll of +1 raises the level height by one 0.25 m step.
                ZInput.s_scroll = 1f;
                StubEngine.Frame();
                Assert.Equal(0.25f, SizedTools.LevelOffset);
                ZInput.s_keys.Add(KeyCode.LeftShift);
                // With Shift held the same scroll changes the size and leaves the height at 0.25.
                StubEngine.Frame();
                Assert.Equal(1, SizedTools.LevelSize);
                Assert.Equal(0.25f, SizedTools.LevelOffset);
                Assert.Contains(MessageHud.instance.m_shown, m => m.Contains("8x8"));

                Piece square = t.m_availablePieces.First(x => x.gameObject.name == SmoothTool.SquareName);
                // Size 4 is chosen for the square smooth tool so its readout shows 4 x 4 m.
                SquareSizes.Select(null, SmoothTool.SquareName, 4);
                p.m_selectedPiece = square;
                Assert.Equal("4 x 4 m  -  strength 50%", TerrainSmoothPlugin.ReadoutText(square));
            }
            finally
            {
                ZInput.s_scroll = 0f;
                ZInput.s_keys.Clear();
                p.m_selectedPiece = null;
                if (p.m_placementGhost != null) { UnityEngine.Object.Destroy(p.m_placementGhost); }
                SizedTools.LevelSize = 0;
                SizedTools.LevelOffset = 0f;
            }
        }
    }
}
