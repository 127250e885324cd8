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
        // The door tag, the architecture tab and the grand gates name one flag; the gates moved into the tab stay
        // under Doors and Windows, on the plan hammer as on the hammer.
        [Fact]
        public void GatesStayInDoorsAndWindowsOnBothHammers()
        {
            Player player = Player.m_localPlayer;
            PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            PieceTable plans = EvbeZa.PbApi338.PlanTable();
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
