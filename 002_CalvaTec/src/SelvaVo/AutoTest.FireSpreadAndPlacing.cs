/*
 * Coroutine tests, run on the local player, for fire spread and for placing build pieces.
 * SparkRate and SparkNoKey each set up a fire environment, spawn walls and then throw sparks or
 * shoot arrows at them. They poll for what burns, report through Check, and tear down in a finally
 * block via FireCleanup and ExitFire. EquipAndSelect returns its result through a callback,
 * because an iterator cannot return a value. PlaceTest drives PlaceCase once per piece and brush
 * size, pumping each nested enumerator by hand. It restores god mode, stock and the tool at the
 * end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SelvaVo
{
    internal static partial class AutoTest
    {
        // ---------------- fire spread: budget and pacing -----------------------
        // Six walls in a row in front of the player; sparks are thrown at them one
        // after the other. Exactly the chain's budget may burn, each new wall no
        // sooner than the spread time after the last one.
        private static IEnumerator SparkRate()
        {
            string name = "sparkrate";
            Player p = Player.m_localPlayer;
            List<GameObject> built = new List<GameObject>();
            FireEnv env = null;
            // The origin is captured once, so the finally block cleans up around the starting
            // point even if the player has moved.
            Vector3 origin = p.transform.position;
            try
            {
                CamOff();
                env = EnterFire(1);
                // A yield break here or later still runs the finally block, but it skips the Hop
                // after it.
                if (!FirePrecondition(name, 1, env)) yield break;
                Vector3 fwd = Fwd(p);
                // Up crossed with fwd gives a horizontal vector at right angles to fwd, along
                // which the walls are lined up.
                Vector3 side = Vector3.Cross(Vector3.up, fwd);
                List<WearNTear> walls = new List<WearNTear>();
                List<string> ids = new List<string>();
                for (int i = 0; i < 6; i++)
                {
                    WearNTear wall = SpawnWall(origin + fwd * 7f + side * (2.05f * (i - 2.5f)), -fwd);
                    if (wall == null)
                    {
                        Fail(name, "could not spawn wall " + i);
                        yield break;
                    }
                    // Each wall goes into built as soon as it exists, so a later failure still has
                    // it cleaned up.
                    built.Add(wall.gameObject);
                    walls.Add(wall);
                    ids.Add(IdOf(wall.gameObject));
                }
                yield return Rt(1f);

                // The frame count in the name keeps the chain names of repeated runs apart.
                AlroVel.ChainInfo chain = AlroVel.EF.NewChain("autotest-rate-" + Time.frameCount);
                if (chain == null)
                {
                    Fail(name, "EF.NewChain gave no chain at the Elder tier");
                    yield break;
                }
                int budget = chain.Budget;
                float spread = AlroVel.EFCfg.SpreadSeconds;
                Dictionary<string, float> litAt = new Dictionary<string, float>();
                List<float> times = new List<float>();
                float start = Time.realtimeSinceStartup;
                // Starting nextThrow at 0 makes the first spark fly on the first pass.
                float nextThrow = 0f;
                // A value of -1 means the budget has not been reached yet.
                float fullAt = -1f;
                int turn = 0;
                while (true)
                {
                    float t = Time.realtimeSinceStartup - start;
                    // Each pass records the first time a wall is seen burning. litAt keeps a wall
                    // from being counted twice, and times stays in detection order, so
                    // neighbouring entries give consecutive gaps.
                    for (int i = 0; i < ids.Count; i++)
                    {
                        if (!litAt.ContainsKey(ids[i]) && PieceBurning(ids[i]))
                        {
                            litAt[ids[i]] = t;
                            times.Add(t);
                        }
                    }
                    // Example for the three exits: with budget 3 and spread 30, the test gives up
                    // after 30 * 4 + 120 = 240 s unless a fourth wall lights or 90 s pass quietly
                    // after the third.
                    if (litAt.Count >= budget && fullAt < 0f) fullAt = t;
                    if (litAt.Count > budget) break;                       // over budget, no need to wait
                    if (fullAt >= 0f && t - fullAt >= 90f) break;          // budget reached, nothing more for a while
                    if (t > spread * (budget + 1) + 120f) break;           // give up
                    if (t >= nextThrow)
                    {
                        // Sparks are thrown every 4 s whether or not anything caught.
                        nextThrow = t + 4f;
                        for (int n = 0; n < walls.Count; n++)
                        {
                            // turn keeps counting across throws, so successive sparks go round the
                            // walls. For example, turn 7 with six walls targets wall 1. Destroyed
                            // walls are skipped, and if all are gone nothing is thrown.
                            int w = turn++ % walls.Count;
                            if (walls[w] != null)
                            {
                                ThrowSpark(walls[w].gameObject, fwd, chain, chain.Chain, built);
                                break;
                            }
                        }
                    }
                    yield return Rt(1f);
                }

                List<string> gaps = new List<string>();
                float smallest = float.MaxValue;
                // With fewer than two lit walls this loop does nothing, and smallest stays at
                // float.MaxValue.
                for (int i = 1; i < times.Count; i++)
                {
                    float gap = times[i] - times[i - 1];
                    smallest = Mathf.Min(smallest, gap);
                    gaps.Add(N(gap, "0"));
                }
                string lit = "";
                for (int i = 0; i < times.Count; i++)
                {
                    lit = lit + (i > 0 ? ", " : "") + N(times[i], "0") + " s";
                }
                bool exact = litAt.Count == budget;
                // A 2 s shortfall is tolerated. With spread 30, the smallest gap must be at least
                // 28 s.
                bool spaced = times.Count < 2 || smallest >= spread - 2f;
                Check(name + ": exactly " + budget + " of 6 walls burn", exact,
                    litAt.Count + " burned (budget " + budget + ") at " + (lit.Length > 0 ? lit : "never"));
                // This check also requires exact, so a run that burns too many or too few walls
                // fails both checks.
                Check(name + ": each new wall >= " + N(spread, "0") + " s after the last", exact && spaced,
                    times.Count < 2 ? "fewer than two walls lit, no gap to measure"
                        : "gaps " + string.Join(", ", gaps.ToArray()) + " s (smallest " + N(smallest, "0") + " s)");
            }
            finally
            {
                FireCleanup(origin, built);
                ExitFire(env);
            }
            IEnumerator hop = Hop(50f);
            while (hop.MoveNext()) yield return hop.Current;
        }

        // ---------------- fire arrows without the boss key ---------------------
        private static IEnumerator SparkNoKey()
        {
            string name = "sparknokey";
            Player p = Player.m_localPlayer;
            List<GameObject> built = new List<GameObject>();
            FireEnv env = null;
            Vector3 origin = p.transform.position;
            try
            {
                CamOff();
                // Tier 0 is used here, where SparkRate uses 1; the heading calls this the run
                // without the boss key.
                env = EnterFire(0);
                if (!FirePrecondition(name, 0, env)) yield break;
                Vector3 fwd = Fwd(p);
                WearNTear wall = SpawnWall(origin + fwd * 6f, -fwd);
                if (wall == null)
                {
                    Fail(name, "could not spawn the wall");
                    yield break;
                }
                built.Add(wall.gameObject);
                Vector3 center = CenterOf(wall.gameObject);
                // A baseline is taken so that only sparks thrown during this test are counted.
                int thrownBefore = AlroVel.Sparks.Thrown;
                for (int shot = 0; shot < 8; shot++)
                {
                    // A fresh attacker is spawned for each of the eight shots, 16 m ahead and 1 m
                    // up, and each is added to built for cleanup.
                    Character attacker = SpawnAttacker(origin + fwd * 16f + Vector3.up);
                    if (attacker == null)
                    {
                        Fail(name, "could not spawn the attacker");
                        yield break;
                    }
                    built.Add(attacker.gameObject);
                    Projectile arrow = Shoot(attacker, center + fwd * 5f, center);
                    if (arrow == null)
                    {
                        Fail(name, "no plain projectile prefab found");
                        yield break;
                    }
                    built.Add(arrow.gameObject);
                    yield return Rt(0.8f);
                }

                float start = Time.realtimeSinceStartup;
                int chainFires = 0;
                // For 20 s the peak count of chain fires within 40 m is kept, so a fire that
                // starts and goes out is still caught.
                while (Time.realtimeSinceStartup - start < 20f)
                {
                    yield return Rt(1f);
                    chainFires = Mathf.Max(chainFires, ChainFiresNear(origin, 40f));
                }
                int sparks = AlroVel.Sparks.Thrown - thrownBefore;
                int cinders = 0;
                // Cinders are counted once, at the end, within the same 40 m of the origin.
                foreach (Cinder cinder in UnityEngine.Object.FindObjectsOfType<Cinder>())
                {
                    if (cinder != null && Vector3.Distance(cinder.transform.position, origin) < 40f)
                    {
                        cinders++;
                    }
                }
                Check(name + ": no boss key, nothing burns", sparks == 0 && chainFires == 0 && cinders == 0,
                    "8 fire arrows on a wall: " + sparks + " spark(s), " + chainFires + " chain fire(s), " + cinders + " cinder(s) left (all must be 0)");
            }
            finally
            {
                FireCleanup(origin, built);
                ExitFire(env);
            }
            IEnumerator hop = Hop(50f);
            while (hop.MoveNext()) yield return hop.Current;
        }

        // ---------------- equip a build tool and select a piece ----------------
        // Reports "" through done once a valid ghost stands, otherwise the reason.
        private static IEnumerator EquipAndSelect(Player p, ItemDrop.ItemData tool, string pieceName, Action<string> done)
        {
            // This holds the reason from the last failed ghost attempt and is what is reported
            // after all three fail.
            string why = "";
            CamOff();
            // Up to three equip tries are made, skipped once the tool is in hand, and each logs
            // the player state that could block equipping.
            for (int attempt = 0; attempt < 3 && !p.IsItemEquiped(tool); attempt++)
            {
                bool equipped = p.EquipItem(tool, false);
                ItemDrop.ItemData inHand = p.GetCurrentWeapon();
                Log("EQUIPDIAG try " + attempt + ": EquipItem=" + equipped + ", in hand now " + (inHand != null ? inHand.m_shared.m_name : "null")
                    + ", dur " + tool.m_durability + "/" + tool.GetMaxDurability() + ", type " + tool.m_shared.m_itemType
                    + ", dead " + p.IsDead() + ", attack " + p.InAttack() + ", dodge " + p.InDodge() + ", swim " + p.IsSwimming()
                    + ", ground " + p.IsOnGround() + ", teleport " + p.IsTeleporting() + ", worldLevel " + Game.m_worldLevel + "/" + tool.m_worldLevel);
                yield return Rt(1f);
                inHand = p.GetCurrentWeapon();
                Log("EQUIPDIAG after 1 s: in hand " + (inHand != null ? inHand.m_shared.m_name : "null"));
            }
            // The failure message says whether the tool is still in the inventory, to tell a lost
            // tool from a refused equip.
            if (!p.IsItemEquiped(tool))
            {
                ItemDrop.ItemData held = p.GetCurrentWeapon();
                done("could not equip " + tool.m_shared.m_name + " (in hand: " + (held != null ? held.m_shared.m_name : "nothing")
                    + ", in inventory: " + p.GetInventory().ContainsItem(tool) + ")");
                yield break;
            }
            Piece piece = FindPiece(tool, pieceName);
            if (piece == null)
            {
                done("NOPIECE: " + pieceName + " is not in the " + tool.m_shared.m_name + " build menu");
                yield break;
            }
            // Build mode is checked only after equipping, since it is expected to open with the
            // tool.
            if (!p.InPlaceMode())
            {
                done("the " + tool.m_shared.m_name + " did not open its build mode");
                yield break;
            }
            if (!p.SetSelectedPiece(piece))
            {
                done("NOPIECE: " + pieceName + " is not offered by the " + tool.m_shared.m_name + " (tier filter?)");
                yield break;
            }
            // Each of up to three attempts sets the pitch field when it is available, then polls
            // the ghost every 0.25 s for up to 3 s, which is 12 polls. After a failure it runs Hop
            // and reselects the piece.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (F_pitch != null) F_pitch.SetValue(p, 40f);
                float waited = 0f;
                while (waited < 3f && !GhostValid(p))
                {
                    waited += 0.25f;
                    yield return Rt(0.25f);
                }
                if (GhostValid(p))
                {
                    done("");
                    yield break;
                }
                why = "no valid ghost (status " + Status(p) + ") at " + p.transform.position.ToString("F0");
                IEnumerator hop = Hop(25f);
                while (hop.MoveNext()) yield return hop.Current;
                p.SetSelectedPiece(piece);
                yield return Rt(0.5f);
            }
            // Reaching this line means all three attempts failed, so why is never empty here;
            // callers treat only "" as success.
            done(why);
        }

        // ---------------- place items for real -------------------------------
        // Every redesigned piece with its tool, once at the default brush size and
        // once big. Costs must be charged, so god mode is off for the duration.
        private static IEnumerator PlaceTest(string only)
        {
            Player p = Player.m_localPlayer;
            // The god mode state is stored so the finally block can put it back.
            bool wasGod = p.InGodMode();
            Dictionary<string, int> added = new Dictionary<string, int>();
            string[] pieces = new string[] { "raise_v2", "paved_road_v2", "lower_v2", "replant_v2" };
            try
            {
                // God mode is switched off before the cost checks so that placing really charges
                // costs.
                p.SetGodMode(false);
                if (p.NoCostCheat())
                {
                    Fail("placetest", "the 'nocost' cheat is on - costs are not charged; switch it off");
                    yield break;
                }
                if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost))
                {
                    Fail("placetest", "the world has the NoBuildCost key - costs are not charged");
                    yield break;
                }
                // AtmSet(0f) returning false means only the default brush size can be tested; the
                // finally block calls it again.
                Log("placetest: ATM " + (AtmSet(0f) ? "linked (offset set to 0)" : "NOT loaded - only the default brush size can be tested")
                    + ", terrain cost " + (AlbeVik.TerrainCost.Enabled ? "ON" : "OFF")
                    + ", stamina rate x" + N(Game.m_staminaRate, "0.00")
                    + ", durability rate x" + N(Game.m_durabilityRate, "0.00"));
                foreach (string pieceName in pieces)
                {
                    // A null only runs every piece; otherwise just the named one.
                    if (only != null && only != pieceName) continue;
                    // Each piece maps to its tool: replant_v2 to Cultivator, lower_v2 to
                    // HoeBronze, and the rest to Hoe.
                    string toolName = pieceName == "replant_v2" ? "Cultivator" : pieceName == "lower_v2" ? "HoeBronze" : "Hoe";
                    for (int size = 0; size < 2; size++)
                    {
                        // size 1 is the big brush. added is shared across all cases so Unstock can
                        // take back whatever they stocked.
                        IEnumerator placing = PlaceCase(p, pieceName, toolName, size == 1, added);
                        try
                        {
                            while (placing.MoveNext()) yield return placing.Current;
                        }
                        finally
                        {
                            // The nested enumerator is handed to DisposeIt even when PlaceTest
                            // stops mid-case, since pumping it with MoveNext alone would not do
                            // that.
                            DisposeIt(placing);
                        }
                        IEnumerator hop = Hop(25f);
                        while (hop.MoveNext()) yield return hop.Current;
                    }
                }
            }
            finally
            {
                // Cleanup runs in this order: reset the offset, remove the added stock, drop the
                // tool, then restore god mode.
                AtmSet(0f);
                Unstock(p, added);
                DropBuildTool(p);
                p.SetGodMode(wasGod);
            }
        }
    }
}
