/*
 * The tests run inside one shared game world (the "world" collection) and check the balance
 * profile, the fire rules, creature star levels and the generated building pieces through the
 * game's own calls. Most tests switch a profile with Balance.UseServer, or through WithBalance,
 * which applies the profile to the scene's prefabs. They set boss global keys, run the body, and
 * undo every profile, key and object in a finally block, so the next test starts from the local
 * profile and an unkeyed world. StubEngine.Run advances time so that queued work, such as fire
 * requests, puff timers and removals, happens before the asserts read its result. Settings read
 * through a cached config (EFCfg, FireAllCfg, StarCore) are refreshed or invalidated after each
 * profile change, because a stale cache would keep the old values.
 */
using System;
using System.IO;
using System.Linq;
using AlroVel;
using HarmonyLib;
using PrireTo;
using TalriRo;
using UnityEngine;
using Xunit;

namespace CalvaTec.Tests
{
    // Piece Balance (started by the host) and the rules of the fire, piece and star code.
    [Collection("world")]
    public class BuildTests
    {
        private static GameObject Prefab(string name) { return ZNetScene.instance.GetPrefab(name); }

        // A new profile (as from a server) is applied to the scene's prefabs, as its ZNetScene.Awake postfix does.
        private static void Rescan(string balance)
        {
            // A null profile text means going back to the local profile; any other text is taken
            // as the profile a server sent.
            if (balance != null) { Balance.UseServer(balance); } else { Balance.ResetToLocal(); }
            // Applying to the live scene is needed because the profile switch alone does not touch
            // prefabs that already exist; without this call the asserts would read the old health
            // and costs.
            ZNetScene_Awake_PieceBalance.ApplyTo(ZNetScene.instance, Balance.Current);
        }

        private static void WithBalance(string balance, Action body)
        {
            // The body runs only after its profile is applied, and the finally block always goes
            // back to the local profile, even when an assert in the body throws, so a failing test
            // does not leave its profile for later tests.
            try { Rescan(balance); body(); }
            finally { Rescan(null); }
        }

        [Fact]
        public void PieceBalanceStartsHookedAndAppliesTheProfileFile()
        {
            // Each host run gets a fresh root folder, so a profile file from an earlier run cannot
            // be read here.
            string root = HostRun.NewRoot();
            // The profile file is written before the host starts because the host reads it at
            // startup; one [health] entry and one [cost] entry are given.
            File.WriteAllText(Path.Combine(root, "config", "QuanoVel.balance.txt"), "[health]\nwoodwall = 1000\n[cost]\nwoodwall = Wood 3\n");
            string log = HostRun.Run(root);
            // The log line pins how many patch classes and hooks are attached, and that no hook
            // patched nothing; a change in the hooked methods shows up here first.
            Assert.Contains("Piece Balance: 11 patch classes, 15 hooks attached, 0 patched nothing", log);
            // With one entry in each section, both applied counts read 1/1.
            Assert.Contains("1/1 health, 1/1 costs", log);
        }

        // Health and costs go onto the prefab and the standing pieces; the next profile undoes them on both;
        // rewritten costs are put back.
        [Fact]
        public void HealthAndCostsApplyUndoAndAreReasserted()
        {
            WearNTear wall = Prefab("woodwall").GetComponent<WearNTear>();
            Piece piece = wall.GetComponent<Piece>();
            // The prefab's health and cost text are taken before the profile, so the values
            // restored afterwards can be compared with them.
            float health = wall.m_health;
            string cost = string.Join(",", piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
            // A copy in the world stands for a piece already built, which must follow the prefab
            // both ways.
            var standing = UnityEngine.Object.Instantiate(Prefab("woodwall"));
            WithBalance("[health]\nwoodwall = 1000\n[cost]\nwoodwall = Wood 3, Stone 2\n", () =>
            {
                Assert.Equal(1000f, wall.m_health);
                Assert.Equal(1000f, standing.GetComponent<WearNTear>().m_health);
                Assert.Equal(new[] { "Wood:3", "Stone:2" }, piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
                // Emptying the costs imitates other code rewriting them after the profile was
                // applied.
                piece.m_resources = new Piece.Requirement[0];
                // ReassertCosts reports one piece put back, and the wall again has its two profile
                // requirements (Wood 3, Stone 2).
                Assert.Equal(1, ZNetScene_Awake_PieceBalance.ReassertCosts(ZNetScene.instance));
                Assert.Equal(2, piece.m_resources.Length);
            });
            // Once WithBalance has returned to the local profile, the prefab and the standing copy
            // are back at the health read before.
            Assert.Equal(health, wall.m_health);
            Assert.Equal(health, standing.GetComponent<WearNTear>().m_health);
            Assert.Equal(cost, string.Join(",", piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount)));
            UnityEngine.Object.DestroyImmediate(standing);
        }

        // A light given a fuel system and smoke from a twin fire gets a gauge like the twin's, and a placed copy
        // gets a flame holder over its light parts with the twin's smoke; the next profile takes the graft away.
        [Fact]
        public void GraftedFuelSystemGivesPlacedLightsAFlame()
        {
            var holder = new GameObject("test prefabs");
            // The holder is inactive so that the lamp parented under it stays inactive, as a
            // registered prefab is.
            holder.SetActive(false);
            var lamp = new GameObject("test_lamp", typeof(ZNetView), typeof(Piece));
            lamp.transform.SetParent(holder.transform, false);
            new GameObject("glow", typeof(Light)).transform.SetParent(lamp.transform, false);
            // The lamp is registered in both the prefab list and the hashed name table, so that
            // profile lines naming test_lamp reach it.
            ZNetScene.instance.m_prefabs.Add(lamp);
            ZNetScene.instance.m_namedPrefabs["test_lamp".GetStableHashCode()] = lamp;
            GameObject placed = null;
            try
            {
                // The fuel line copies fire_pit's fuel settings with a maximum of 6, and the smoke
                // line takes the twin's smoke.
                WithBalance("[fuel_system]\ntest_lamp = twin fire_pit max 6\n[smoke]\ntest_lamp = twin fire_pit\n", () =>
                {
                    Fireplace fp = lamp.GetComponent<Fireplace>();
                    // The maximum comes from the profile line, while the seconds per fuel come
                    // from the twin fire_pit.
                    Assert.Equal(6f, fp.m_maxFuel);
                    Assert.Equal(Prefab("fire_pit").GetComponent<Fireplace>().m_secPerFuel, fp.m_secPerFuel);
                    // The copy is made while the profile is in force, because the flame holder is
                    // built on placed copies.
                    placed = UnityEngine.Object.Instantiate(lamp);
                    Fireplace live = placed.GetComponent<Fireplace>();
                    // The holder sits over the light child "glow" and carries the twin's smoke
                    // spawner under its own child.
                    Assert.Equal("ZalneNex_Flame", live.m_enabledObject.name);
                    Assert.NotNull(live.m_enabledObject.transform.Find("glow"));
                    Assert.NotNull(live.m_enabledObject.transform.Find("ZalneNex_Smoke").GetComponent<SmokeSpawner>());
                });
                // After the return to the local profile, the graft's record for test_lamp is gone.
                Assert.DoesNotContain("test_lamp", ZNetScene_Awake_PieceBalance.s_flameFor);
            }
            finally
            {
                // The registrations are removed so that later scans of the scene do not meet the
                // test lamp.
                ZNetScene.instance.m_prefabs.Remove(lamp);
                ZNetScene.instance.m_namedPrefabs.Remove("test_lamp".GetStableHashCode());
                if (placed != null) { UnityEngine.Object.DestroyImmediate(placed); }
                UnityEngine.Object.DestroyImmediate(holder);
            }
        }

        // Stored health above the maximum is lowered when the piece wakes; below it is kept.
        [Fact]
        public void StoredHealthIsClampedToTheMaximum()
        {
            // Two stored values are tried against the expected maximum of 100: 1200 must come back
            // as 100, and 50 must stay 50.
            foreach (float stored in new[] { 1200f, 50f })
            {
                var go = new GameObject("clamp");
                ZNetView nv = go.AddComponent<ZNetView>();
                // The health is written to the ZDO before WearNTear is added, so the value is
                // already stored when the piece wakes and clamps it.
                nv.GetZDO().Set(ZDOVars.s_health, stored);
                go.AddComponent<WearNTear>();
                Assert.Equal(Math.Min(stored, 100f), nv.GetZDO().GetFloat(ZDOVars.s_health));
                UnityEngine.Object.DestroyImmediate(go);
            }
        }

        // A listed piece is off the build menu; a locked one is refused and unlearned until its key is set.
        [Fact]
        public void HiddenAndLockedPiecesLeaveTheMenu()
        {
            Player p = Player.m_localPlayer;
            // The player's own table is kept and put back in the finally block, because this test
            // swaps in a table with only two pieces.
            PieceTable keepTable = p.m_buildPieces;
            var table = new GameObject("hammer table").AddComponent<PieceTable>();
            table.m_pieces.Add(Prefab("woodwall"));
            table.m_pieces.Add(Prefab("fire_pit"));
            p.m_buildPieces = table;
            Piece wall = Prefab("woodwall").GetComponent<Piece>();
            try
            {
                // fire_pit is hidden, and woodwall is locked until the defeated_gdking key exists.
                WithBalance("[hidden_pieces]\nfire_pit\n[unlock_after]\nwoodwall = defeated_gdking\n", () =>
                {
                    // The known recipes are cleared first, so the lock is judged from an empty
                    // list and not from recipes learned earlier.
                    p.m_knownRecipes.Clear();
                    p.UpdateKnownRecipesList();
                    Assert.DoesNotContain(wall.m_name, p.m_knownRecipes);
                    p.UpdateAvailablePiecesList();
                    // Nothing is left on the menu: fire_pit is hidden and woodwall is still
                    // locked.
                    Assert.Empty(table.m_availablePieces);
                    Assert.False(p.TryPlacePiece(wall));
                    // The refusal message may land on the HUD or in the player's message list, so
                    // both are searched.
                    Assert.Contains("Unlocks after The Elder is defeated", MessageHud.instance.m_shown.Concat(p.m_messages));

                    // Setting the key alone is expected to relearn the wall, because the recipes
                    // are not updated again before the next assert.
                    ZoneSystem.instance.SetGlobalKey("defeated_gdking");
                    Assert.Contains(wall.m_name, p.m_knownRecipes);
                    Assert.Equal(new[] { "woodwall" }, table.m_availablePieces.Select(x => x.name));
                    // The player gets wood so that the placement after the unlock is not refused
                    // for its cost.
                    p.GetInventory().AddItem("Wood", 2, 1, 0, 0L, "");
                    Assert.True(p.TryPlacePiece(wall));
                });
            }
            finally
            {
                // The key is removed and every piece placed by the player is destroyed, so later
                // tests see a locked wall and an empty build.
                ZoneSystem.instance.RemoveGlobalKey("defeated_gdking");
                foreach (GameObject placed in p.m_placed) { UnityEngine.Object.DestroyImmediate(placed); }
                p.m_placed.Clear();
                p.m_buildPieces = keepTable;
                UnityEngine.Object.DestroyImmediate(table.gameObject);
            }
        }

        // Ships may be placed on land: the needs-water read is replaced once; other water pieces still need water.
        [Fact]
        public void ShipPiecesMayStandOnLand()
        {
            // Exactly one replacement of the needs-water read must have been made, and the viking
            // ship must be among the pieces it covers.
            Assert.Equal(1, ShipsOnLand.Inserted);
            Assert.Contains("VikingShip", ShipsOnLand.Names);
            Player p = Player.m_localPlayer;
            var raft = UnityEngine.Object.Instantiate(Prefab("woodwall"));
            // A wall copy marked as a water piece stands for a water piece that is not a ship.
            raft.GetComponent<Piece>().m_waterPiece = true;
            try
            {
                foreach (GameObject ghost in new[] { UnityEngine.Object.Instantiate(Prefab("VikingShip")), raft })
                {
                    // Both ghosts are put 40 m up, on land, where only the ship may be valid.
                    ghost.transform.position = new Vector3(0f, 40f, 0f);
                    p.m_placementGhost = ghost;
                    p.UpdatePlacementGhost(false);
                    // The ship must read Valid, while the marked wall must still read NeedsWater.
                    Assert.Equal(ghost == raft ? Player.PlacementStatus.NeedsWater : Player.PlacementStatus.Valid, p.m_placementStatus);
                    UnityEngine.Object.DestroyImmediate(ghost);
                }
            }
            finally { p.m_placementGhost = null; }
        }

        // Shipyard lamps are capped, and in warm mode their heat becomes cosy warmth; the Holk keeps its heat.
        [Fact]
        public void ShipLampsAreCappedAndWarm()
        {
            // The manager type is looked up by name, so the tests need no compile-time reference
            // to the shipyard mod.
            Type manager = AccessTools.TypeByName("BalrondShipyard.ShipExtensionManager");
            foreach (string ship in new[] { "VikingShip", "Holk" })
            {
                var go = new GameObject(ship);
                var light = go.AddComponent<Light>();
                var heat = go.AddComponent<EffectArea>();
                // Every ship starts with both Heat and Fire flags, so the asserts can see what is
                // swapped.
                heat.m_type = EffectArea.Type.Heat | EffectArea.Type.Fire;
                var m = go.AddComponent(manager);
                manager.GetMethod("ApplyLights").Invoke(m, null);
                Assert.Equal(Balance.Current.ShipLightMax, light.intensity);
                // The Holk keeps Heat and Fire; the other ship's Heat is replaced by WarmCozyArea,
                // and its Fire flag stays.
                Assert.Equal(ship == "Holk" ? EffectArea.Type.Heat | EffectArea.Type.Fire : EffectArea.Type.Fire | EffectArea.Type.WarmCozyArea, heat.m_type);
                UnityEngine.Object.DestroyImmediate(go);
            }
        }

        // A listed fireplace near the player drops every fourth puff at smoke_mult 0.75; others keep all.
        [Fact]
        public void FireSmokeIsThinnedNearThePlayer()
        {
            // One fire pit is 10 m from the player and one is 500 m away; only the near one may be
            // thinned.
            var near = UnityEngine.Object.Instantiate(Prefab("fire_pit"), Player.m_localPlayer.transform.position + new Vector3(10f, 0f, 0f), Quaternion.identity);
            var far = UnityEngine.Object.Instantiate(Prefab("fire_pit"), new Vector3(500f, 0f, 0f), Quaternion.identity);
            try
            {
                // Twenty seconds of time give enough puffs for the share of dropped puffs to be
                // measured.
                StubEngine.Run(20f);
                SmokeSkip.Counts(near.GetComponent<SmokeSpawner>(), out int real, out int dropped);
                // At smoke_mult 0.75 about one puff in four is dropped, so the dropped share must
                // lie between 0.2 and 0.3.
                Assert.InRange(dropped / (float)(real + dropped), 0.2f, 0.3f);
                SmokeSkip.Counts(far.GetComponent<SmokeSpawner>(), out real, out dropped);
                Assert.Equal(0, dropped);
                // The far fire drops nothing, so over the same time it must have made more puffs
                // than the near one.
                Assert.True(far.GetComponent<SmokeSpawner>().m_puffs > near.GetComponent<SmokeSpawner>().m_puffs);
            }
            finally { UnityEngine.Object.DestroyImmediate(near); UnityEngine.Object.DestroyImmediate(far); }
        }

        // The chain budget: nothing before the Elder, first tier after it, more per boss, capped.
        [Fact]
        public void FireBudgetFollowsBossKills()
        {
            string[] keys = { "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader", "defeated_frozenking_p3" };
            try
            {
                // The cached fire config is reread before the keys are changed, so the budget is
                // worked out from the current settings.
                EFCfg.ForceRefresh();
                Assert.Equal(0, EF.BudgetNow());
                ZoneSystem.instance.SetGlobalKey("defeated_bonemass");
                // A later boss alone gives nothing: without the Elder's key the budget stays 0.
                Assert.Equal(0, EF.BudgetNow());
                ZoneSystem.instance.SetGlobalKey("defeated_gdking");
                // With two bosses down (Bonemass and the Elder) the budget is the first tier plus
                // one boss step.
                Assert.Equal(EFCfg.FirstTier + EFCfg.PerBoss, EF.BudgetNow());
                foreach (string k in keys) { ZoneSystem.instance.SetGlobalKey(k); }
                // With all seven boss keys set, the budget stops at MaxBudget.
                Assert.Equal(EFCfg.MaxBudget, EF.BudgetNow());
            }
            finally { foreach (string k in keys) { ZoneSystem.instance.RemoveGlobalKey(k); } }
        }

        // Direct ignition refuses what is not a dry, burnable, non-storage piece above the sea, counts the wet refusals,
        // and after the Elder has the server book the piece and a chain fire appear on it, which the hammer puts out.
        [Fact]
        public void IgnitionIsRefusedForWetUnburnableAndSunkPieces()
        {
            var wall = UnityEngine.Object.Instantiate(Prefab("woodwall"), new Vector3(0f, 40f, 10f), Quaternion.identity);
            var col = wall.AddComponent<BoxCollider>();
            // A bare collider with no piece on it makes the "not a burnable piece" refusal.
            var rock = new GameObject("rock").AddComponent<BoxCollider>();
            var enemy = UnityEngine.Object.Instantiate(Prefab("Greydwarf"));
            Character owner = enemy.GetComponent<Character>();
            try
            {
                Assert.False(DirectFire.TryIgnite(null, owner, null, rock, new Vector3(0f, 40f, 0f)));
                Assert.Equal("hit rock: not a burnable piece", DirectFire.LastWhy);
                // A hit point at height 20 is below sea level, so it is refused even though the
                // collider is the wall's.
                Assert.False(DirectFire.TryIgnite(null, owner, null, col, new Vector3(0f, 20f, 10f)));
                Assert.Equal("below sea level / under water", DirectFire.LastWhy);
                int wet = DirectFire.WetRefused;
                // TestWet 1 forces the wet case; it is set to 0 for dry and to -1 in the finally
                // block.
                DirectFire.TestWet = 1;
                Assert.False(DirectFire.TryIgnite(null, owner, null, col, wall.transform.position));
                Assert.Equal("wet (rain stops it)", DirectFire.LastWhy);
                // The wet refusal must be counted once.
                Assert.Equal(wet + 1, DirectFire.WetRefused);
                DirectFire.TestWet = 0;
                Assert.False(DirectFire.TryIgnite(null, owner, null, col, wall.transform.position));
                // When the piece is dry but the Elder is not yet defeated, the refusal text starts
                // with "no chain".
                Assert.StartsWith("no chain", DirectFire.LastWhy);
                var chest = wall.AddComponent<Container>();
                // A container on the piece makes it fireproof, and this refusal comes before the
                // chain check, since the Elder is still alive here.
                Assert.False(DirectFire.TryIgnite(null, owner, null, col, wall.transform.position));
                Assert.Equal("fireproof", DirectFire.LastWhy);
                // The chest is removed so the wall can burn in the steps that follow.
                UnityEngine.Object.DestroyImmediate(chest);

                // After the Elder the server books the piece and the fire appears on it.
                ZoneSystem.instance.SetGlobalKey("defeated_gdking");
                EF.RegisterRpc();
                // A short run of time lets the registration take effect before the request is
                // sent.
                StubEngine.Run(0.1f);
                Assert.True(DirectFire.TryIgnite(null, owner, null, col, wall.transform.position));
                Assert.Equal("request sent", DirectFire.LastWhy);
                string id = EF.IdStr(wall.GetComponent<ZNetView>().GetZDO().m_uid);
                // The fire is found by the piece id written on its ZDO; exactly one fire must name
                // this wall.
                Fire fire = Fire.s_fires.Single(f => f.GetComponent<ZNetView>().GetZDO().GetString(EF.K_PIECE, "") == id);
                // A fire started this way must also carry a chain.
                Assert.NotEqual("", fire.GetComponent<ZNetView>().GetZDO().GetString(EF.K_CHAIN, ""));

                // The hammer's repair swing on the hovered piece puts out the chain fire booked on it.
                Player p = Player.m_localPlayer;
                p.m_hoveringPiece = wall.GetComponent<Piece>();
                // The repair swing needs the piece to be hovered, so the hovered piece is set
                // first.
                p.Repair(null, p.m_hoveringPiece);
                // Time is advanced so the put-out request is handled before the fire list is
                // checked.
                StubEngine.Run(0.1f);
                Assert.DoesNotContain(fire, Fire.s_fires);
                Assert.Contains("Fire put out", MessageHud.instance.m_shown.Concat(p.m_messages));
            }
            finally
            {
                // The hover, the key, the wet override and every object made here are undone for
                // the next tests.
                Player.m_localPlayer.m_hoveringPiece = null;
                ZoneSystem.instance.RemoveGlobalKey("defeated_gdking");
                DirectFire.TestWet = -1;
                UnityEngine.Object.DestroyImmediate(wall);
                UnityEngine.Object.DestroyImmediate(rock.gameObject);
                UnityEngine.Object.DestroyImmediate(enemy);
            }
        }

        // An enemy fire chain's spawner throws cinders that carry the chain; landing on building pieces they light
        // them only as far as the chain's budget: after the Elder, the first tier's four pieces; the server refuses the rest.
        [Fact]
        public void EnemyFireChainBurnsAtMostItsBudget()
        {
            // Six walls 3 m apart give two more targets than the first tier's budget of four.
            var walls = Enumerable.Range(0, 6).Select(i => UnityEngine.Object.Instantiate(Prefab("woodwall"), new Vector3(i * 3f, 40f, -30f), Quaternion.identity)).ToList();
            // The fires that existed before are kept, so the finally block destroys only the fires
            // made here.
            var fires = Fire.s_fires.ToList();
            CinderSpawner spawner = null;
            try
            {
                ZoneSystem.instance.SetGlobalKey("defeated_gdking");
                EF.RegisterRpc();
                StubEngine.Run(0.1f);
                ChainInfo chain = EF.NewChain("test-chain");
                // A new chain after the Elder starts with the first tier as its budget.
                Assert.Equal(EFCfg.FirstTier, chain.Budget);
                // A burning piece of the chain: its cinder spawner may spawn outside the Ashlands, and its cinders carry the chain.
                spawner = new GameObject("chain fire", typeof(ZNetView)).AddComponent<CinderSpawner>();
                // The spawner stands 300 m off, away from the walls, so its own position lights
                // nothing.
                spawner.transform.position = new Vector3(0f, 40f, -300f);
                spawner.m_cinderPrefab = Prefab("Cinder");
                // Writing the chain to the spawner's ZDO is what makes its cinders carry the
                // chain.
                chain.Write(spawner.GetComponent<ZNetView>().GetZDO());
                foreach (GameObject w in walls)
                {
                    // The cinders present before the spawn are taken, so the one new cinder can be
                    // found by difference.
                    var before = UnityEngine.Object.FindObjectsOfType<Cinder>();
                    Assert.True(spawner.CanSpawnCinder());
                    spawner.SpawnCinder();
                    Cinder c = UnityEngine.Object.FindObjectsOfType<Cinder>().Except(before).Single();
                    // The new cinder is made to hit the wall through a fresh collider on it.
                    c.OnHit(w.AddComponent<BoxCollider>(), w.transform.position, Vector3.back);
                }
                // Half a second lets the server handle all six requests.
                StubEngine.Run(0.5f);
                Fire[] burning = Fire.s_fires.Where(f => f.GetComponent<ZNetView>().GetZDO().GetString(EF.K_CHAIN, "") == "test-chain").ToArray();
                // Only as many fires as the budget carry this chain; the two extra walls are
                // refused.
                Assert.Equal(EFCfg.FirstTier, burning.Length);
            }
            finally
            {
                foreach (Fire f in Fire.s_fires.Except(fires).ToList()) { UnityEngine.Object.DestroyImmediate(f.gameObject); }
                foreach (Cinder c in UnityEngine.Object.FindObjectsOfType<Cinder>()) { UnityEngine.Object.DestroyImmediate(c.gameObject); }
                if (spawner != null) { UnityEngine.Object.DestroyImmediate(spawner.gameObject); }
                ZoneSystem.instance.RemoveGlobalKey("defeated_gdking");
                foreach (GameObject w in walls) { UnityEngine.Object.DestroyImmediate(w); }
            }
        }

        // An enemy's fire projectile throws a spark off the wall it hits (spark_chance 1), not before the Elder.
        [Fact]
        public void EnemyFireballThrowsSparksAfterTheElder()
        {
            var wall = UnityEngine.Object.Instantiate(Prefab("woodwall"), new Vector3(0f, 40f, -40f), Quaternion.identity);
            var col = wall.AddComponent<BoxCollider>();
            var enemy = UnityEngine.Object.Instantiate(Prefab("Greydwarf"));
            // Each call makes a fresh fire projectile from the enemy, hits the wall and returns
            // how many sparks that one hit threw.
            Func<int> hit = () =>
            {
                var p = new GameObject("fireball", typeof(ZNetView)).AddComponent<Projectile>();
                p.m_damage.m_fire = 30f;
                p.Setup(enemy.GetComponent<Character>(), Vector3.forward, 0f, null, null, null);
                int before = Sparks.Thrown;
                p.OnHit(col, wall.transform.position, false);
                return Sparks.Thrown - before;
            };
            try
            {
                // A spark chance of 1 and no cooldown make every hit throw sparks with no
                // randomness, and the any-enemy rule is switched off for this test.
                Balance.UseServer("[enemy_fire]\nspark_chance = 1\nspark_cooldown = 0\n[enemy_fire_all]\nenabled = false\n");
                EFCfg.ForceRefresh();
                FireAllCfg.ForceRefresh();
                // Before the Elder's key, a hit throws no sparks.
                Assert.Equal(0, hit());
                ZoneSystem.instance.SetGlobalKey("defeated_gdking");
                // After the key, one hit throws the configured SparkCount.
                Assert.Equal(EFCfg.SparkCount, hit());
            }
            finally
            {
                Balance.ResetToLocal();
                EFCfg.ForceRefresh();
                FireAllCfg.ForceRefresh();
                ZoneSystem.instance.RemoveGlobalKey("defeated_gdking");
                foreach (Cinder c in UnityEngine.Object.FindObjectsOfType<Cinder>()) { UnityEngine.Object.DestroyImmediate(c.gameObject); }
                UnityEngine.Object.DestroyImmediate(wall);
                UnityEngine.Object.DestroyImmediate(enemy);
            }
        }

        // Any enemy's fire follows the rule unless excluded; players, tamed and excluded creatures never light.
        [Fact]
        public void AnyEnemyFireSkipsPlayersTamedAndExcluded()
        {
            var enemy = UnityEngine.Object.Instantiate(Prefab("Greydwarf"));
            Character c = enemy.GetComponent<Character>();
            try
            {
                FireAllCfg.ForceRefresh();
                // A Greydwarf counts under the default settings, and the player never does.
                Assert.True(FireAll.IsFireEnemy(c));
                Assert.False(FireAll.IsFireEnemy(Player.m_localPlayer));
                // An excluded name drops the creature; the list is emptied again before the next
                // case.
                FireAllCfg.Exclude.Add("Greydwarf");
                Assert.False(FireAll.IsFireEnemy(c));
                FireAllCfg.Exclude.Clear();
                FireAllCfg.AllFireEnemies = false;
                Assert.False(FireAll.IsFireEnemy(c));
                // Taming takes the creature out even when every enemy counts again.
                c.SetTamed(true);
                FireAllCfg.AllFireEnemies = true;
                Assert.False(FireAll.IsFireEnemy(c));
            }
            finally { FireAllCfg.ForceRefresh(); UnityEngine.Object.DestroyImmediate(enemy); }
        }

        // Any enemy's fire projectile, as it is set up and hits, lights a dry wall through the Surtling rule, is
        // refused when wet, and a projectile without fire is not hooked at all; its fire Aoe and its burning
        // melee and area swings light too.
        [Fact]
        public void AnyEnemyFireballLightsADryWall()
        {
            // The four walls stand 6 m apart, one for each way of lighting: projectile, Aoe, melee
            // and area swing.
            GameObject[] walls = new[] { 0f, 6f, 12f, 18f }.Select(x => UnityEngine.Object.Instantiate(Prefab("woodwall"), new Vector3(x, 40f, 20f), Quaternion.identity)).ToArray();
            BoxCollider[] cols = walls.Select(w => w.AddComponent<BoxCollider>()).ToArray();
            var brute = new GameObject("Greydwarf", typeof(ZNetView));
            // The attacker stands 1.5 m in front of the third wall, so its melee swing reaches
            // that wall.
            brute.transform.position = new Vector3(12f, 40f, 18.5f);
            var swing = new Attack { m_character = brute.AddComponent<Humanoid>() };
            swing.m_damage.m_fire = 30f;
            var enemy = UnityEngine.Object.Instantiate(Prefab("Greydwarf"));
            Character owner = enemy.GetComponent<Character>();
            var fires = Fire.s_fires.ToList();
            Func<float, Projectile> shoot = fire =>
            {
                var p = new GameObject("fireball").AddComponent<Projectile>();
                p.m_damage.m_fire = fire;
                p.Setup(owner, Vector3.forward, 0f, null, null, null);
                return p;
            };
            try
            {
                // Enemy sparks are off, so only direct requests are counted.
                Balance.UseServer("[enemy_fire]\nenemy_sparks = false\n");
                EFCfg.ForceRefresh();
                FireAllCfg.ForceRefresh();
                ZoneSystem.instance.SetGlobalKey("defeated_gdking");
                EF.RegisterRpc();
                StubEngine.Run(0.1f);
                int hooked = FireAll.Hooked, requested = FireAll.Requested, wet = FireAll.WetRefused;
                Projectile cold = shoot(0f);
                // A projectile with no fire damage gets no hit hook at all.
                Assert.Null(cold.m_onHit);
                UnityEngine.Object.DestroyImmediate(cold.gameObject);
                DirectFire.TestWet = 1;
                // The wet hit only adds to the wet count.
                shoot(30f).OnHit(cols[0], walls[0].transform.position, false);
                Assert.Equal(wet + 1, FireAll.WetRefused);
                DirectFire.TestWet = 0;
                shoot(30f).OnHit(cols[0], walls[0].transform.position, false);
                Assert.Equal("request sent", FireAll.LastWhy);
                // The dry hit sends one request, and both fire projectiles were hooked (hooked +
                // 2).
                Assert.Equal(requested + 1, FireAll.Requested);
                Assert.Equal(hooked + 2, FireAll.Hooked);

                // A fire Aoe of the enemy's hitting the second wall.
                var aoe = new GameObject("fire_aoe").AddComponent<Aoe>();
                aoe.m_damage.m_fire = 30f;
                // The Aoe's owner is the enemy, so its hit on the second wall counts as enemy
                // fire.
                aoe.Setup(owner, Vector3.zero, 0f, null, null, null);
                Assert.True(aoe.OnHit(cols[1], walls[1].transform.position));
                Assert.Equal(requested + 2, FireAll.Requested);
                UnityEngine.Object.DestroyImmediate(aoe.gameObject);
                // The melee swing from beside the third wall adds the third request.
                swing.DoMeleeAttack();
                Assert.Equal(requested + 3, FireAll.Requested);
                // Its area swing (a slam around it) beside the fourth wall.
                brute.transform.position = new Vector3(18f, 40f, 19f);
                swing.DoAreaAttack();
                Assert.Equal(requested + 4, FireAll.Requested);
                // Time is advanced so the four requests become fires.
                StubEngine.Run(0.1f);
                foreach (GameObject w in walls)
                {
                    string id = EF.IdStr(w.GetComponent<ZNetView>().GetZDO().m_uid);
                    // Each wall must have exactly one fire booked on it: no wall is missed and
                    // none is lit twice.
                    Assert.Single(Fire.s_fires, f => f.GetComponent<ZNetView>().GetZDO().GetString(EF.K_PIECE, "") == id);
                }
            }
            finally
            {
                foreach (Fire f in Fire.s_fires.Except(fires).ToList()) { UnityEngine.Object.DestroyImmediate(f.gameObject); }
                Balance.ResetToLocal();
                EFCfg.ForceRefresh();
                FireAllCfg.ForceRefresh();
                DirectFire.TestWet = -1;
                ZoneSystem.instance.RemoveGlobalKey("defeated_gdking");
                foreach (GameObject w in walls) { UnityEngine.Object.DestroyImmediate(w); }
                UnityEngine.Object.DestroyImmediate(brute);
                UnityEngine.Object.DestroyImmediate(enemy);
            }
        }

        // A lava blob's death blast, a fire Aoe the game spawns with no owner, lights a dry wall under a balance without
        // an ownerless_aoe_prefabs line: the code's default is the built-in text's list.
        [Fact]
        public void OwnerlessLavaBlastLightsADryWallWithoutTheLine()
        {
            GameObject wall = UnityEngine.Object.Instantiate(Prefab("woodwall"), new Vector3(30f, 40f, 20f), Quaternion.identity);
            BoxCollider col = wall.AddComponent<BoxCollider>();
            // The blast is never set up with an owner, and that is the case under test.
            var blast = new GameObject("BlobLava_explosion").AddComponent<Aoe>();
            blast.m_damage.m_fire = 30f;
            var fires = Fire.s_fires.ToList();
            try
            {
                // This profile has no ownerless_aoe_prefabs line, so the default list has to cover
                // BlobLava_explosion.
                Balance.UseServer("[enemy_fire]\nenemy_sparks = false\n");
                EFCfg.ForceRefresh();
                FireAllCfg.ForceRefresh();
                ZoneSystem.instance.SetGlobalKey("defeated_gdking");
                int requested = FireAll.Requested;
                Assert.True(blast.OnHit(col, wall.transform.position));
                // Only the request count is checked here; no fire is waited for.
                Assert.Equal(requested + 1, FireAll.Requested);
            }
            finally
            {
                foreach (Fire f in Fire.s_fires.Except(fires).ToList()) { UnityEngine.Object.DestroyImmediate(f.gameObject); }
                Balance.ResetToLocal();
                EFCfg.ForceRefresh();
                FireAllCfg.ForceRefresh();
                ZoneSystem.instance.RemoveGlobalKey("defeated_gdking");
                UnityEngine.Object.DestroyImmediate(blast.gameObject);
                UnityEngine.Object.DestroyImmediate(wall);
            }
        }

        // A chain fire burns its piece through in about burn_seconds, a fireproof piece takes nothing and never
        // catches, and the fire goes once its piece is gone.
        [Fact]
        public void ChainFireBurnsInBurnSecondsAndGoesWithItsPiece()
        {
            var wall = UnityEngine.Object.Instantiate(Prefab("woodwall"), new Vector3(0f, 40f, -50f), Quaternion.identity);
            WearNTear w = wall.GetComponent<WearNTear>();
            // A fire made with chain true gets a chain id and the wall's piece id, as a chain fire
            // would; with false it is a plain fire.
            Func<bool, Fire> light = chain =>
            {
                Fire f = new GameObject("HouseFire", typeof(ZNetView)).AddComponent<Fire>();
                ZDO z = f.GetComponent<ZNetView>().GetZDO();
                if (chain) { z.Set(EF.K_CHAIN, "test-burn"); z.Set(EF.K_PIECE, EF.IdStr(wall.GetComponent<ZNetView>().GetZDO().m_uid)); }
                return f;
            };
            // The damage of one tick is the health lost; before the first hit m_healthNow is below
            // 0, so the full health is the starting point.
            Func<Fire, float> tick = f => { float before = w.m_healthNow < 0f ? w.m_health : w.m_healthNow; f.DoDamage(w); return before - w.m_healthNow; };
            Fire plain = light(false), chained = light(true);
            try
            {
                // With burn_seconds 100, a chain fire takes a hundredth of the wall's health per
                // tick; for a wall of 1000 health that is 10 a tick.
                Balance.UseServer("[enemy_fire]\nburn_seconds = 100\n");
                EFCfg.ForceRefresh();
                // A plain fire does its own 20 per tick, whatever burn_seconds is.
                Assert.Equal(20f, tick(plain), 3);
                Assert.Equal(w.m_health / 100f, tick(chained), 3);
                Assert.Equal(10f, chained.m_fireDamage);
                var chest = wall.AddComponent<Container>();
                // With a container on it the wall is fireproof, and a plain fire's tick takes
                // nothing.
                Assert.Equal(0f, tick(plain), 3);
                // Nor from a cinder-fire hit (its chop too), and no cinder lights it.
                var hit = new HitData { m_hitType = HitData.HitType.CinderFire };
                hit.m_damage.m_fire = 20f;
                hit.m_damage.m_chop = 5f;
                float health = w.m_healthNow;
                // A cinder-fire hit with fire and chop damage leaves the fireproof wall's health
                // as it was.
                w.Damage(hit);
                Assert.Equal(health, w.m_healthNow);
                Assert.False(Cinder.CanBurn(wall.AddComponent<BoxCollider>(), wall.transform.position, out bool terrain));
                // The chest is removed before the life-of-fire checks, which need an ordinary
                // piece.
                UnityEngine.Object.DestroyImmediate(chest);

                chained.UpdateFire();
                // While its piece stands, the chain fire survives an update.
                Assert.Contains(chained, Fire.s_fires);
                // Setting the piece's stored health to 0 counts as the piece being gone for the
                // next update.
                wall.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_health, 0f);
                chained.UpdateFire();
                StubEngine.Run(0.1f);
                Assert.DoesNotContain(chained, Fire.s_fires);
            }
            finally
            {
                Balance.ResetToLocal();
                EFCfg.ForceRefresh();
                if (plain != null) { UnityEngine.Object.DestroyImmediate(plain.gameObject); }
                if (chained != null) { UnityEngine.Object.DestroyImmediate(chained.gameObject); }
                UnityEngine.Object.DestroyImmediate(wall);
            }
        }

        // Spawn stars: boss share from the home biome's boss on, plus the distance share, never above max_chance.
        [Fact]
        public void LevelChanceGrowsWithBossesAndDistance()
        {
            string[] keys = { "defeated_gdking", "defeated_bonemass", "defeated_dragon" };
            try
            {
                // The cached star config is dropped, so Cfg reads the current settings.
                TalsaVan.StarCore.Invalidate();
                TalsaVan.StarCfg cfg = TalsaVan.StarCore.Cfg();
                TalsaVan.StarInfo info = TalsaVan.StarCore.Info(Prefab("Greydwarf"));
                Vector3 far = new Vector3(5000f, 0f, 0f);
                // With no bosses down, the bonus at 5000 m is the distance share alone.
                Assert.Equal(TalsaVan.StarCore.DistancePart(cfg, far), TalsaVan.StarCore.Bonus(cfg, info, far), 3);
                foreach (string k in keys) { ZoneSystem.instance.SetGlobalKey(k); }
                float bonus = TalsaVan.StarCore.Bonus(cfg, info, far);
                // With three bosses down, each adds one BossStep: the bonus is 3 × BossStep plus
                // the distance share.
                Assert.Equal(3 * cfg.BossStep + TalsaVan.StarCore.DistancePart(cfg, far), bonus, 3);
                // A base chance of 10 just gains the bonus while below the cap.
                Assert.Equal(10f + bonus, TalsaVan.StarCore.Combine(cfg, 10f, bonus), 3);
                // A sum far above the cap comes back as MaxChance.
                Assert.Equal(cfg.MaxChance, TalsaVan.StarCore.Combine(cfg, 10f, 1000f), 3);
                // With the creature's own maximum of 1, the level limit is at least the biome's
                // star cap plus one.
                Assert.True(TalsaVan.StarCore.MaxLevel(info, 1) >= info.Cap + 1);
            }
            finally { foreach (string k in keys) { ZoneSystem.instance.RemoveGlobalKey(k); } }
        }

        // Each spawner kind, at a sure level-up chance, rolls its creature up to the home biome's star cap (vanilla:
        // its own maximum of 1) and gets its maximum back; far out after three bosses a zero chance still gives stars.
        [Fact]
        public void SpawnersRollStarsUpToTheCap()
        {
            GameObject greydwarf = Prefab("Greydwarf");
            // The cap is worked out the same way the spawners use it, from a maximum of 1.
            int cap = TalsaVan.StarCore.MaxLevel(TalsaVan.StarCore.Info(greydwarf), 1);
            Assert.True(cap > 1);
            var go = new GameObject("spawners");
            var spawned = new System.Collections.Generic.List<GameObject>();
            // Each spawned creature is recorded so the finally block can destroy it, and its level
            // is returned.
            Func<GameObject, int> level = c => { spawned.Add(c); return c.GetComponent<Character>().GetLevel(); };
            string[] keys = { "defeated_gdking", "defeated_bonemass", "defeated_dragon" };
            try
            {
                TalsaVan.StarCore.Invalidate();
                var system = go.AddComponent<SpawnSystem>();
                system.m_levelupChance = 100f;
                var data = new SpawnSystem.SpawnData { m_prefab = greydwarf, m_maxLevel = 1 };
                // A sure level-up chance climbs to the cap, not to the spawn data's own maximum of
                // 1.
                Assert.Equal(cap, level(system.Spawn(data, Vector3.zero, false)));
                // The spawn data's maximum is back at 1 after the spawn.
                Assert.Equal(1, data.m_maxLevel);

                var creature = go.AddComponent<CreatureSpawner>();
                creature.m_creaturePrefab = greydwarf;
                creature.m_levelupChance = 100f;
                Assert.Equal(cap, level(creature.Spawn()));
                // The same checks hold for the creature spawner, the spawn area and the trigger
                // spawner, each of which also keeps its own maximum at 1.
                Assert.Equal(1, creature.m_maxLevel);

                var area = go.AddComponent<SpawnArea>();
                area.m_levelupChance = 100f;
                area.m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = greydwarf });
                Assert.Equal(cap, level(area.SpawnOne()));
                Assert.Equal(1, area.m_prefabs[0].m_maxLevel);

                var trigger = go.AddComponent<TriggerSpawner>();
                trigger.m_creaturePrefabs = new[] { greydwarf };
                trigger.m_levelupChance = 100f;
                Assert.Equal(cap, level(trigger.Spawn()));
                Assert.Equal(1, trigger.m_maxLevel);

                system.m_levelupChance = 0f;
                // Near the origin with no bosses down, a zero chance gives level 1.
                Assert.Equal(1, level(system.Spawn(data, Vector3.zero, false)));
                foreach (string k in keys) { ZoneSystem.instance.SetGlobalKey(k); }
                // Far out after three bosses, the bonus lifts the zero chance, so among 100 spawns
                // at least one is above level 1.
                Assert.Contains(Enumerable.Range(0, 100).Select(i => level(system.Spawn(data, new Vector3(5000f, 0f, 0f), false))), l => l > 1);
            }
            finally
            {
                foreach (string k in keys) { ZoneSystem.instance.RemoveGlobalKey(k); }
                foreach (GameObject c in spawned) { UnityEngine.Object.DestroyImmediate(c); }
                UnityEngine.Object.DestroyImmediate(go);
            }
        }

        // A boss summoned at its altar gets a star per counted kill of its kind; each boss's death counts once.
        [Fact]
        public void BossStarsFollowCountedKills()
        {
            GameObject prefab = Prefab("Eikthyr");
            TalsaVan.StarCfg cfg = TalsaVan.StarCore.Cfg();
            var bowl = new GameObject("altar").AddComponent<OfferingBowl>();
            bowl.m_bossPrefab = prefab;
            var bosses = new System.Collections.Generic.List<GameObject>();
            // Each summon spawns the boss the way the altar does and records it for cleanup.
            Func<Character> summon = () => { GameObject b = bowl.DelayedSpawnBoss(); bosses.Add(b); return b.GetComponent<Character>(); };
            try
            {
                Character first = summon();
                Assert.Equal(1, first.GetLevel());
                first.OnDeath();
                // Calling OnDeath twice on the same boss must count only one kill, so the next
                // boss has level 2, not 3.
                first.OnDeath();
                Assert.Equal(2, summon().GetLevel());
                // A kill key with a count of 5 sets the count directly; the level is 1 + min(5,
                // BossMaxStars).
                ZoneSystem.instance.SetGlobalKey(TalsaVan.StarBoss.KillKey(cfg, "Eikthyr") + " 5");
                Assert.Equal(1 + Math.Min(5, cfg.BossMaxStars), summon().GetLevel());
            }
            finally
            {
                ZoneSystem.instance.RemoveGlobalKey(TalsaVan.StarBoss.KillKey(cfg, "Eikthyr"));
                // The boss's own defeat key, set by its death, is removed too.
                ZoneSystem.instance.RemoveGlobalKey(prefab.GetComponent<Character>().m_defeatSetGlobalKey);
                foreach (GameObject b in bosses) { UnityEngine.Object.DestroyImmediate(b); }
                UnityEngine.Object.DestroyImmediate(bowl.gameObject);
            }
        }

        // Enhuddlement's HUD shows a listed player 0 stars for 0-1, one for 2-3 and two for 4 and more, in its own
        // symbol, and the game's star icons to match; others see every star.
        [Fact]
        public void CappedStarHudShowsAtMostTwoInEnhuddlementsSymbol()
        {
            Type manager = AccessTools.TypeByName("Enhuddlement.EnemyHudManager");
            // Binding the same section and key returns the mod's live entry, whose value is
            // restored in the finally block.
            var entry = BepInEx.Bootstrap.Chainloader.PluginInfos["redseiko.valheim.enhuddlement"].Instance.Config.Bind("EnemyLevel", "enemyLevelStarSymbol", "");
            string keep = entry.Value;
            var enemy = UnityEngine.Object.Instantiate(Prefab("Greydwarf"));
            var hud = new EnemyHud.HudData { m_character = enemy.GetComponent<Character>() };
            hud.m_level2 = new GameObject("level2").AddComponent<RectTransform>();
            hud.m_level3 = new GameObject("level3").AddComponent<RectTransform>();
            // Each call sets the level, runs the mod's star setup and text creation, destroys the
            // text object and returns its text.
            Func<int, string> text = lvl =>
            {
                hud.m_character.SetLevel(lvl);
                manager.GetMethod("SetupEnemyLevelStars").Invoke(null, new object[] { hud });
                var t = (UnityEngine.UI.Text)manager.GetMethod("CreateEnemyLevelText").Invoke(null, new object[] { hud });
                UnityEngine.Object.DestroyImmediate(t.gameObject);
                return t.text;
            };
            try
            {
                entry.Value = "*";
                // A player not on the list sees level 5 as four symbols, one for each star (level
                // − 1).
                Assert.Equal("****", text(5));
                Balance.UseServer("[seasons_look_only]\nplayers = " + Player.m_localPlayer.GetPlayerID() + "\n");
                // For a listed player the stars are level − 1 and are shown as: 0–1 stars none,
                // 2–3 stars one, 4 or more stars two, so levels 1, 2, 3, 4, 5 and 8 give "", "",
                // "*", "*", "**" and "**".
                Assert.Equal(new[] { "", "", "*", "*", "**", "**" }, new[] { 1, 2, 3, 4, 5, 8 }.Select(text));
                // After the last call (two stars shown), the level3 icon is on and the level2 icon
                // is off.
                Assert.True(hud.m_level3.gameObject.activeSelf);
                Assert.False(hud.m_level2.gameObject.activeSelf);
                entry.Value = "";
                // With the symbol left empty, the text falls back to two of a default star
                // character.
                Assert.Equal("\u2605\u2605", text(5));
            }
            finally
            {
                entry.Value = keep;
                Balance.ResetToLocal();
                UnityEngine.Object.DestroyImmediate(enemy);
                UnityEngine.Object.DestroyImmediate(hud.m_level2.gameObject);
                UnityEngine.Object.DestroyImmediate(hud.m_level3.gameObject);
            }
        }

        // Longhouse (15), arch (11) and octagon roof (90) pieces are built from the game's templates as the scene
        // wakes, each set under its own tab; the hammer follows their [qol] switches as the player spawns, and the
        // darkwood walls follow [pieces].
        [Fact]
        public void GeneratedPiecesFollowTheirSwitchesOnTheHammer()
        {
            Player player = Player.m_localPlayer;
            PieceTable table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            // The generated pieces are told apart by their zalnenex_ prefix.
            Func<string[]> ours = () => table.m_pieces.Where(p => p.name.StartsWith("zalnenex_")).Select(p => p.name).ToArray();
            // The piece manager is reached by reflection, and each set's tab is looked up by the
            // category name it registered.
            object jotunn = AccessTools.Property(AccessTools.TypeByName("Jotunn.Managers.PieceManager"), "Instance").GetValue(null, null);
            Func<string, Piece.PieceCategory> tab = name => (Piece.PieceCategory)jotunn.GetType().GetMethod("GetPieceCategory").Invoke(jotunn, new object[] { name });
            // As the host starts: the arch pieces and the darkwood walls only.
            Assert.Equal(11 + BralaRen.LonghousePieces.Standalone.Count(), ours().Length);
            try
            {
                Balance.UseServer("[qol]\nlonghouse_pieces = true\narch_pieces = true\noctagon_roofs = true\n");
                player.OnSpawned();
                // With all three switches on, the hammer holds 15 + 11 + 90 = 116 pieces, and the
                // standalone darkwood walls are part of the 15.
                Assert.Equal(116, ours().Length);
                // Each has an icon: the longhouse and roof ones a blank placeholder, the arch ones their template's.
                Assert.All(table.m_pieces.Where(p => p.name.StartsWith("zalnenex_")), p => Assert.NotNull(p.GetComponent<Piece>().m_icon));
                // Exactly 90 of them are octagon roof pieces.
                Assert.Equal(90, ours().Count(n => DalriLix.OctagonRoofs.AllPieces.Any(p => p.name == n)));
                foreach (var set in new[] { Tuple.Create("Longhouse", "zalnenex_darkwood_wall_half_h"), Tuple.Create("Arch", "zalnenex_arch_beam_52"), Tuple.Create("Octagon", DalriLix.OctagonRoofs.AllPieces[0].name) })
                {
                    Piece piece = ZNetScene.instance.GetPrefab(set.Item2).GetComponent<Piece>();
                    // One sample from each set must sit in the tab registered under that set's
                    // name.
                    Assert.Equal(tab(set.Item1), piece.m_category);
                }
                Piece half = ZNetScene.instance.GetPrefab("zalnenex_darkwood_wall_half_h").GetComponent<Piece>();
                Assert.Equal("Darkwood Half Wall (boards)", half.m_name);
                Assert.NotNull(half.m_icon);

                Balance.UseServer("[qol]\nlonghouse_pieces = false\narch_pieces = false\noctagon_roofs = false\n");
                player.OnSpawned();
                // With the three switches off, only the standalone darkwood walls remain.
                Assert.Equal(BralaRen.LonghousePieces.Standalone.OrderBy(n => n), ours().OrderBy(n => n));
                Balance.UseServer("[qol]\nlonghouse_pieces = false\narch_pieces = false\noctagon_roofs = false\n[pieces]\ndarkwood_walls = false\n");
                player.OnSpawned();
                // Turning [pieces] darkwood_walls off as well leaves no generated piece on the
                // hammer.
                Assert.Empty(ours());
            }
            finally
            {
                Balance.ResetToLocal();
                // The spawn after the return to the local profile rebuilds the hammer for the
                // tests that follow.
                player.OnSpawned();
            }
        }

        // After Piece Balance applies a profile, the pieces derived from a vanilla one take its new costs again,
        // and the standing pieces of the pack's families get their prefab's health and costs.
        [Fact]
        public void PieceBalanceReachesDerivedAndFamilyPieces()
        {
            Piece six = Prefab("ladder_wood_6m_dh").GetComponent<Piece>();
            var standing = UnityEngine.Object.Instantiate(Prefab("ladder_wood_6m_dh"));
            WearNTear wear = standing.GetComponent<WearNTear>();
            try
            {
                WithBalance("[cost]\nladder_wood_4m_bal = Wood 6\n", () =>
                {
                    // Wood 6 on the 4 m ladder shows up on the derived 6 m ladder as Wood 11.
                    Assert.Equal(new[] { "Wood:11" }, six.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
                    // The standing piece shares the prefab's requirement array, not a copy of it.
                    Assert.Same(six.m_resources, standing.GetComponent<Piece>().m_resources);
                    // Health lowered on the standing piece must be set back from its prefab when
                    // the profile changes.
                    wear.m_health = 1f;
                });
                Assert.Equal(Prefab("ladder_wood_6m_dh").GetComponent<WearNTear>().m_health, wear.m_health);
                Assert.Same(six.m_resources, standing.GetComponent<Piece>().m_resources);
            }
            finally { UnityEngine.Object.DestroyImmediate(standing); }
        }

        // The generated sets: 15 longhouse geometries (each with a table row), 11 arch pieces whose beams
        // run joint to joint of the profile, and 90 octagon roof pieces.
        [Fact]
        public void PieceGeometriesCoverTheirTables()
        {
            Assert.Equal(15, BralaRen.LhGeoBuild.All().Count);
            // The half wall must have a row in the longhouse table.
            Assert.True(BralaRen.LhTable.IsLonghouse("zalnenex_darkwood_wall_half_h"));
            var arch = VelreVan.ArchGeoBuild.All();
            Assert.Equal(11, arch.Count);
            foreach (VelreVan.ArchGeo g in arch.Where(a => a.Kind == "beam"))
            {
                // For each beam, the step from its first snap point to its second is its Run along
                // x and its Rise along y, to three decimals.
                Vector3 run = g.Snaps[1] - g.Snaps[0];
                Assert.Equal(g.Run, run.x, 3);
                Assert.Equal(g.Rise, run.y, 3);
            }
            // Every arch piece that is neither a beam nor a pole must have a mesh with triangles
            // and exactly one collision hull.
            Assert.All(arch.Where(a => a.Kind != "beam" && a.Kind != "pole"), g => Assert.True(g.Look.Triangles > 0 && g.Hulls.Count == 1));
            Assert.Equal(90, DalriLix.RoofSet.All().Count);
        }
    }
}
