/*
 * Drives the world phase of the automated run. After a wait for the world to load, it starts each
 * requested test coroutine through Job, in the fixed order written below, and then logs where the
 * results were written. Has decides from the requested names which jobs run. Most jobs also run
 * under "all", but a few run only when named. The jobs are yielded one after another, so the order
 * in this method alone sets the run order, whatever order the keys were given in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace SelvaVo
{
    internal static partial class AutoTest
    {
        /// <summary>
        /// p is the player handed in when the phase started; it is checked only after the wait.
        /// </summary>
        internal static IEnumerator World(Player p)
        {
            // The 20 s wait gives the world time to load before any checks run. A player gone by
            // then skips the whole phase.
            yield return new WaitForSeconds(20f);
            Cam().Say();
            // The cast makes the comparison use Unity's own null check, which also treats a
            // destroyed Player as null.
            if ((UnityEngine.Object)p == null) { Skip("world", "no Player after 20 s"); yield break; }
            // The log line names the player and gives the position the later power job starts
            // from.
            Log("phase world: " + p.GetPlayerName() + " at " + Pos(p.transform.position));
            yield return new WaitForSeconds(2f);
            Cam().Say();

            // Each job gets its own chance: one broken corner must not take the rest down with it.
            if (Has("1") || Has("all"))
                yield return Job("power:1", EncumberTest.CsPower(p.transform.position));
            if (Has("3") || Has("all"))
                yield return Job("place:3", PieceTest.CsPlace());
            if (Has("4") || Has("all"))
                yield return Job("refs:4", PieceTest.CsRefs());
            if (Has("piece:refs") || Has("all"))
                yield return Job("piece:refs", PieceTest.CsRefSet());
            // piece:atm runs only when named, and is not included in "all".
            if (Has("piece:atm"))
                yield return Job("piece:atm", PieceTest.CsAtmSet());
            if (Has("piece:tweaks") || Has("all"))
                yield return Job("piece:tweaks", PieceTest.CsTweaksSet());
            if (Has("piece:lore") || Has("all"))
                yield return Job("piece:lore", PieceTest.CsLoreSet());
            if (Has("piece:tyr") || Has("all"))
                yield return Job("piece:tyr", PieceTest.CsTyrSet());
            if (Has("piece:qol") || Has("all"))
                yield return Job("piece:qol", PieceTest.CsQoLSet());
            if (Has("piece:artmap") || Has("all"))
                yield return Job("piece:artmap", PieceTest.CsArtMapSet());
            if (Has("piece:ip") || Has("all"))
                yield return Job("piece:ip", PieceTest.CsIps());
            if (Has("scroll:ips") || Has("all"))
                yield return Job("scroll:ips", PieceTest.CsScrollIps());
            if (Has("piece:paint") || Has("all"))
                yield return Job("piece:paint", PieceTest.CsPaintSet());
            if (Has("piece:kit") || Has("all"))
                yield return Job("piece:kit", PieceTest.CsRefKitSet());
            if (Has("piece:overlay") || Has("all"))
                yield return Job("piece:overlay", PieceTest.CsOverlayCacheSet());
            if (Has("piece:guard") || Has("all"))
                yield return Job("piece:guard", PieceTest.CsGuardSet());
            if (Has("piece:beacons") || Has("all"))
                yield return Job("piece:beacons", PieceTest.CsBeaconSet());
            if (Has("piece:skull") || Has("all"))
                yield return Job("piece:skull", PieceTest.CsSkullSet());
            if (Has("piece:piggy") || Has("all"))
                yield return Job("piece:piggy", PieceTest.CsPiggySet());
            if (Has("piece:bell") || Has("all"))
                yield return Job("piece:bell", PieceTest.CsBellSet());
            if (Has("piece:hearth") || Has("all"))
                yield return Job("piece:hearth", PieceTest.CsHearthSet());
            if (Has("piece:hearthref") || Has("all"))
                yield return Job("piece:hearthref", PieceTest.CsHearthRef());
            if (Has("piece:log") || Has("all"))
                yield return Job("piece:log", PieceTest.CsSmallLog());
            if (Has("probe:treasure") || Has("all"))
                yield return Job("probe:treasure", PieceTest.CsTreasureRTPC());
            if (Has("piece:cell") || Has("all"))
                yield return Job("piece:cell", PieceTest.CsCellSet());
            if (Has("piece:tutor") || Has("all"))
                yield return Job("piece:tutor", PieceTest.CsTutorSet());
            if (Has("piece:im") || Has("all"))
                yield return Job("piece:im", PieceTest.CsTownImSet());
            if (Has("piece:sock") || Has("all"))
                yield return Job("piece:sock", PieceTest.CsSockSet());
            if (Has("piece:tombstone") || Has("all"))
                yield return Job("piece:tombstone", PieceTest.CsTomb());
            if (Has("piece:repstone") || Has("all"))
                yield return Job("piece:repstone", PieceTest.CsRepSet());
            // The menu and ground overlay jobs always come after every piece job, even when asked
            // for first.
            if (Has("5") || Has("all"))
                yield return Job("menu:5", MenuTest.CsMenu());
            if (Has("2") || Has("all"))
                yield return Job("overlay:2", TerrainTest.CsGround());
            if (Has("8") || Has("all"))
                yield return Job("overlay:8", TerrainTest.CsTownTerrain());
            // The terrain conformance and branch checks are also left out of "all".
            if (Has("terraincs") || Has("terrain:operation"))
                yield return Job("terraincs", TerrainTest.CsTerrainConformance());
            if (Has("terrain:branch"))
                yield return Job("terrain:branch", TerrainTest.CsTerrainBranch());
            // The combined sail key runs every variant in one job. Otherwise only the variants
            // named one by one run.
            if (Has("block:sail") || Has("block:block_adjustable_sail"))
                yield return Job("block:sail", SailTest("all"));
            else foreach (string which in new[] { "silver", "empty", "iron", "black", "full", "idle" })
                if (Has("block:sail:" + which))
                    yield return Job("block:sail:" + which, SailTest(which));

            // This line is reached only when the player was present after the first wait, because
            // the skip path ends the coroutine earlier.
            Log("done - wrote " + ZalneNex.logFile);
        }
    }
}
