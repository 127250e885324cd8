using System;
using System.Collections.Generic;
using System.Linq;
using CalvaTec;
using UnityEngine;
using Xunit;

namespace CalvaTec.Tests
{
    // The world's ground and water as the jobs on them find it, and the one Doors and Windows flag.
    [Collection("world")]
    public class GroundWaterDoorsTests
    {
        // The start puts the local player on the ground, where the chests a job sets down beside them are.
        [Fact]
        public void PlayerSpawnsOnTheGround()
        {
            Assert.Equal(ZoneSystem.instance.GetGroundHeight(WorldFixture.Spawned), WorldFixture.Spawned.y, 3);
        }

        // With the hammer in hand, a remove swing aimed at a water pool finds it on the water layer and takes it.
        [Fact]
        public void HammerSwingRemovesAWaterPool()
        {
            Player p = Player.m_localPlayer;
            Vector3 home = p.transform.position;
            Vector3 stand = new Vector3(-300f, 0f, 300f);
            stand.y = ZoneSystem.instance.GetGroundHeight(stand);
            Vector3 at = stand + Vector3.forward * 3f;
            GameObject pool = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("zalnenex_water_4"), at, Quaternion.identity);
            ZDOID id = pool.GetComponent<ZNetView>().GetZDO().m_uid;
            ItemDrop.ItemData hammer = p.GetInventory().AddItem("Hammer", 1, 1, 0, 0L, "", false, false);
            try
            {
                p.transform.position = stand;
                p.EquipItem(hammer);
                StubEngine.Frame(0.05f);
                // The camera looks down at the pool from above the player's head.
                Vector3 eye = stand + Vector3.up * 3f;
                GameCamera.instance.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(at - eye));
                Assert.True(p.RemovePiece());
                Assert.Null(ZDOMan.instance.GetZDO(id));
            }
            finally
            {
                p.UnequipItem(hammer);
                p.GetInventory().RemoveItem(hammer);
                p.transform.position = home;
                if (pool != null) { UnityEngine.Object.Destroy(pool); }
            }
        }

        // The door tag, the architecture tab and the grand gates name one flag; the gates moved into the tab stay
        // under Doors and Windows, on the plan hammer as on the hammer.
        [Fact]
        public void GatesStayInDoorsAndWindowsOnBothHammers()
        {
            Player player = Player.m_localPlayer;
            PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            PieceTable plans = EvbeZa.PbApi.PlanTable();
            int tag = Array.IndexOf((Piece.UsageTagFlags[])Enum.GetValues(typeof(Piece.UsageTagFlags)), DoorCategory.Tag);
            Func<PieceTable, List<string>> doors = t =>
            {
                t.UpdateAvailable(player.m_knownRecipes, player, false, true);
                var found = new List<Piece>();
                new ByUsagePieceList("doors").GetAvailablePiecesWithTag(tag, t, found);
                return found.Select(x => x.gameObject.name.Replace("_planned", "")).ToList();
            };
            List<string> onHammer = doors(hammer);
            foreach (string gate in new[] { "wood_plot_gate_3m_dh", "BFP_HeavyGate_wood_dh", GrandGates.FineName, GrandGates.WoodName })
            {
                Assert.Contains(gate, onHammer);
            }
            Assert.Equal(onHammer.OrderBy(n => n), doors(plans).OrderBy(n => n));
        }
    }
}
