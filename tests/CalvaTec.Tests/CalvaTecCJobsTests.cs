using System.Collections.Generic;
using System.Linq;
using PrireTo;
using UnityEngine;
using Xunit;

namespace CalvaTec.Tests
{
    // CalvaTec part C's jobs from the host's start: the game's own calls, with QoL's patches attached.
    [Collection("world")]
    public class CalvaTecCJobsTests
    {
        private static GameObject Spawn(string prefab, Vector3 at)
        {
            return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
        }

        // Rain puts out a torch in the open: it reads as not burning, yet may not be removed as if it were cold;
        // a fire pit, a covered torch and a dry one burn on.
        [Fact]
        public void TorchesGoOutInRainInTheOpen()
        {
            EnvMan env = EnvMan.instance;
            bool wet = env.m_wet;
            var made = new List<GameObject>();
            try
            {
                Fireplace Fire(string name, float x)
                {
                    var go = new GameObject(name);
                    go.transform.position = new Vector3(x, 40f, 900f);
                    made.Add(go);
                    return go.AddComponent<Fireplace>();
                }
                Fireplace torch = Fire("piece_groundtorch", 0f), pit = Fire("fire_pit", 5f), covered = Fire("piece_groundtorch_wood", 10f);
                GameObject roof = Spawn("wood_wall_half", new Vector3(10f, 44f, 900f));
                made.Add(roof);
                env.m_wet = true;
                foreach (Fireplace f in new[] { torch, pit, covered }) { f.UpdateFireplace(); }
                Assert.False(torch.IsBurning());
                Assert.False(torch.CanBeRemoved());
                Assert.True(pit.IsBurning());
                Assert.True(covered.IsBurning());

                env.m_wet = false;
                torch.UpdateFireplace();
                Assert.True(torch.IsBurning());
            }
            finally
            {
                env.m_wet = wet;
                foreach (GameObject go in made) { Object.Destroy(go); }
            }
        }

        // [support_loss] lowers a material's loss per step (a line asking for more than the game's is skipped whole);
        // the pieces listed in [support_fine_wood] use the FineWood line.
        [Fact]
        public void SupportFollowsTheMaterialLines()
        {
            GameObject wall = Spawn("wood_wall_half", new Vector3(0f, 40f, 910f));
            try
            {
                WearNTear w = wall.GetComponent<WearNTear>();
                float h, v;
                const string wood = "[support_loss]\nWood = vertical_loss 0.1 horizontal_loss 0.15\n";
                Balance.UseServer(wood);
                w.GetMaterialProperties(out _, out _, out h, out v);
                Assert.Equal(new[] { 0.1f, 0.15f }, new[] { v, h });

                Balance.UseServer(wood + "FineWood = vertical_loss 0.05 horizontal_loss 0.1\n[support_fine_wood]\nwood_wall_half\n");
                w.GetMaterialProperties(out _, out _, out h, out v);
                Assert.Equal(new[] { 0.05f, 0.1f }, new[] { v, h });

                Balance.UseServer("[support_loss]\nWood = vertical_loss 0.1 horizontal_loss 0.3\n");
                w.GetMaterialProperties(out _, out _, out h, out v);
                Assert.Equal(new[] { 0.125f, 0.2f }, new[] { v, h });
            }
            finally
            {
                Balance.ResetToLocal();
                Object.Destroy(wall);
            }
        }

        // A field crop's ghost in the Ashlands turns to WrongBiome; in the Meadows, or a piece that is no crop, stays valid.
        [Fact]
        public void NoFieldCropsInTheAshlands()
        {
            Player p = Player.m_localPlayer;
            WorldGenerator world = WorldGenerator.instance;
            Heightmap.Biome biome = world.m_biome;
            var made = new List<GameObject>();
            try
            {
                GameObject Ghost(string name, bool crop)
                {
                    var go = new GameObject(name);
                    made.Add(go);
                    go.AddComponent<Piece>();
                    if (crop) { go.AddComponent<Plant>().m_grownPrefabs = new[] { ZNetScene.instance.GetPrefab("RaspberryBush") }; }
                    go.transform.position = p.transform.position + Vector3.forward * 3f;
                    return go;
                }
                Player.PlacementStatus Place(GameObject ghost)
                {
                    p.m_placementGhost = ghost;
                    p.UpdatePlacementGhost(false);
                    return p.m_placementStatus;
                }
                GameObject seed = Ghost("sapling_testcrop", true), post = Ghost("test_post", false);
                Assert.Equal(Player.PlacementStatus.Valid, Place(seed));
                world.m_biome = Heightmap.Biome.AshLands;
                Assert.Equal(Player.PlacementStatus.WrongBiome, Place(seed));
                Assert.Equal(Player.PlacementStatus.Valid, Place(post));
            }
            finally
            {
                world.m_biome = biome;
                p.m_placementGhost = null;
                foreach (GameObject go in made) { Object.Destroy(go); }
            }
        }

        // A resin fire takes tar: the tar is used up and the fire gets tar's fuel value.
        [Fact]
        public void ResinFiresBurnTar()
        {
            Player p = Player.m_localPlayer;
            Inventory inv = p.GetInventory();
            GameObject go = Spawn("fire_pit", new Vector3(0f, 40f, 920f));
            try
            {
                Fireplace f = go.GetComponent<Fireplace>();
                f.m_fuelItem = ZNetScene.instance.GetPrefab("Resin").GetComponent<ItemDrop>();
                f.m_maxFuel = 10f;
                ZDO z = go.GetComponent<ZNetView>().GetZDO();
                z.Set(ZDOVars.s_fuel, 1f);
                ItemDrop.ItemData tar = inv.AddItem("Tar", 3, 1, 0, 0L, "");
                int had = inv.CountItems("$item_tar");

                Assert.True(f.UseItem(p, tar));
                Assert.Equal(3f, z.GetFloat(ZDOVars.s_fuel, 0f), 3);
                Assert.Equal(had - 1, inv.CountItems("$item_tar"));
                // Holding use adds one tar, then waits out the fire's repeat interval.
                f.m_lastUseTime = Time.time - 1f;
                Assert.True(f.Interact(p, true, false));
                Assert.False(f.Interact(p, true, false));
                Assert.Equal(had - 2, inv.CountItems("$item_tar"));
            }
            finally
            {
                foreach (ItemDrop.ItemData i in inv.GetAllItems().Where(i => i.m_shared.m_name == "$item_tar").ToList()) { inv.RemoveItem(i); }
                Object.Destroy(go);
            }
        }
        // A raider is kept: its object is saved with the world, and the game's walk-off-and-despawn is refused; a raider
        // of a look-only (vanilla) raid walks off as the game has it.
        [Fact]
        public void RaidersStayInTheWorld()
        {
            RandEventSystem rs = RandEventSystem.instance;
            var made = new List<GameObject>();
            try
            {
                RaidPersist.TestEnabled = 1; RaidPersist.TestPrPresent = 0;
                GameObject Raider()
                {
                    GameObject go = Spawn("Greydwarf", new Vector3(3f, 40f, 930f));
                    made.Add(go);
                    go.GetComponent<Character>().m_faction = Character.Faction.ForestMonsters;
                    go.GetComponent<ZNetView>().GetZDO().Persistent = false;
                    go.GetComponent<MonsterAI>().SetEventCreature(true);
                    return go;
                }
                GameObject kept = Raider();
                Assert.True(kept.GetComponent<ZNetView>().GetZDO().Persistent);
                int blocked = RaidPersist.DespawnBlocked;
                kept.GetComponent<MonsterAI>().MoveAwayAndDespawn(0.1f, true);
                Assert.Equal(blocked + 1, RaidPersist.DespawnBlocked);
                Assert.True(kept.GetComponent<ZNetView>().IsValid());

                RaidGroup.SimOnlyLookOnly();
                RaidGroup.TestSwitch = 1;
                GarnoTia.RaidGuard.TestAllowName = n => n == "test_vanilla";
                RandomEvent v = new RandomEvent { m_name = "test_vanilla", m_eventRange = 96f, m_duration = 600f };
                rs.SetRandomEvent(v, new Vector3(0f, 31f, 930f));
                GameObject walks = Raider();
                ZDO zdo = walks.GetComponent<ZNetView>().GetZDO();
                Assert.False(zdo.Persistent);
                walks.GetComponent<MonsterAI>().MoveAwayAndDespawn(0.1f, true);
                Assert.Null(ZDOMan.instance.GetZDO(zdo.m_uid));
            }
            finally
            {
                RaidPersist.TestEnabled = -1; RaidPersist.TestPrPresent = -1;
                GarnoTia.RaidGuard.TestAllowName = null;
                RaidGroup.SimReal();
                rs.ResetRandomEvent();
                foreach (GameObject go in made) { RaidCircle.Kill(go); }
            }
        }

        // A raider marked while a raid is on where the player is carries the raid's size, and its loot follows it: of
        // the Elder's army of 12 each raider drops 0.76 of what a creature outside the raid drops.
        [Fact]
        public void RaidersCarryTheirRaidsSizeForLoot()
        {
            RandEventSystem rs = RandEventSystem.instance;
            GameObject go = Spawn("Greydwarf", new Vector3(3f, 40f, 940f)), wild = Spawn("Greydwarf", new Vector3(6f, 40f, 940f));
            try
            {
                rs.SetRandomEventByName("army_theelder", Player.m_localPlayer.transform.position);
                StubEngine.Frame();
                go.GetComponent<MonsterAI>().SetEventCreature(true);
                Assert.Equal(12, go.GetComponent<ZNetView>().GetZDO().GetInt(RaidSize.SizeKey, 0));
                int Wood(GameObject creature)
                {
                    CharacterDrop drops = creature.AddComponent<CharacterDrop>();
                    drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = ZNetScene.instance.GetPrefab("Wood"), m_amountMin = 100, m_amountMax = 100, m_dontScale = true });
                    return drops.GenerateDropList().Sum(d => d.Value);
                }
                Assert.Equal(0.76f, Wood(go) / (float)Wood(wild), 2);
            }
            finally
            {
                rs.ResetRandomEvent();
                StubEngine.Frame();
                RaidCircle.Kill(go);
                RaidCircle.Kill(wild);
            }
        }

        // On a new session the cleanup removes the listed objects of a mod that is gone; a listed hash the game still
        // has is refused and its objects stay.
        [Fact]
        public void CleanupRemovesObjectsOfRemovedMods()
        {
            Balance bal = Balance.Local;
            bool local = bal.CleanupLocalHost;
            int gone = "zalnenex_removed_mod_chest".GetStableHashCode(), has = "wood_wall_half".GetStableHashCode();
            ZDO a = ZDOMan.instance.CreateNewZDO(new Vector3(10f, 31f, 950f), gone), b = ZDOMan.instance.CreateNewZDO(new Vector3(12f, 31f, 950f), has);
            try
            {
                bal.CleanupLocalHost = true;
                bal.CleanupHashes.AddRange(new[] { gone, has });
                // A new session: the cleanup runs once for it, from the world's next update.
                HarmonyLib.AccessTools.Field(typeof(ZDOMan_Update_WorldCleanup), "s_doneFor").SetValue(null, null);
                StubEngine.Run(0.1f);
                Assert.Null(ZDOMan.instance.GetZDO(a.m_uid));
                Assert.NotNull(ZDOMan.instance.GetZDO(b.m_uid));
            }
            finally
            {
                bal.CleanupLocalHost = local;
                bal.CleanupHashes.Remove(gone);
                bal.CleanupHashes.Remove(has);
                if (ZDOMan.instance.GetZDO(a.m_uid) != null) { ZDOMan.instance.DestroyZDO(a); }
                ZDOMan.instance.DestroyZDO(b);
            }
        }

        // With PlanBuild in Direct (free) mode a blueprint is refused; in Planned mode it is placed as plans.
        [Fact]
        public void PlanBuildFreeBuildIsRefused()
        {
            System.Type pcType = HarmonyLib.AccessTools.TypeByName("PlanBuild.Blueprints.Components.PlacementComponent");
            var mode = (BepInEx.Configuration.ConfigEntryBase)HarmonyLib.AccessTools.Field(HarmonyLib.AccessTools.TypeByName("PlanBuild.Config"), "DefaultBuildModeConfig").GetValue(null);
            var blueprints = (System.Collections.IDictionary)HarmonyLib.AccessTools.Field(HarmonyLib.AccessTools.TypeByName("PlanBuild.Blueprints.BlueprintManager"), "LocalBlueprints").GetValue(null);
            object was = mode.BoxedValue;
            var go = new GameObject("test_blueprint");
            try
            {
                System.Type entryType = HarmonyLib.AccessTools.TypeByName("PlanBuild.Blueprints.PieceEntry");
                object entry = System.Activator.CreateInstance(entryType);
                HarmonyLib.AccessTools.Field(entryType, "name").SetValue(entry, "wood_wall_half");
                object bp = System.Activator.CreateInstance(HarmonyLib.AccessTools.TypeByName("PlanBuild.Blueprints.Blueprint"));
                System.Array entries = System.Array.CreateInstance(entryType, 1);
                entries.SetValue(entry, 0);
                HarmonyLib.AccessTools.Field(bp.GetType(), "PieceEntries").SetValue(bp, entries);
                blueprints["test_blueprint"] = bp;
                Piece piece = go.AddComponent<Piece>();
                Component pc = go.AddComponent(pcType);
                var placed = (List<string>)HarmonyLib.AccessTools.Field(pcType, "m_placed").GetValue(pc);
                int refused = PlanBuildGuard.Refused;
                // The blueprint's pieces are placed whether the player has them unlocked or not.
                EvbeZa.PlanBuildLocked.TestMode = 0;

                mode.SetSerializedValue("Direct");
                PlanBuildGuard.PlaceMethod().Invoke(pc, new object[] { Player.m_localPlayer, piece });
                Assert.Empty(placed);
                Assert.Equal(refused + 1, PlanBuildGuard.Refused);

                mode.SetSerializedValue("Planned");
                PlanBuildGuard.PlaceMethod().Invoke(pc, new object[] { Player.m_localPlayer, piece });
                Assert.Equal(new[] { "wood_wall_half" }, placed);
            }
            finally
            {
                mode.BoxedValue = was;
                EvbeZa.PlanBuildLocked.TestMode = -1;
                blueprints.Remove("test_blueprint");
                Object.Destroy(go);
            }
        }
        // Inside another's ward the listed things stay free to use (ward_free_use), while the ward still guards the
        // rest; a thing taken off the list is locked again.
        [Fact]
        public void WardsLeaveTheListedThingsFreeToUse()
        {
            Player p = Player.m_localPlayer;
            var at = new Vector3(0f, 40f, 970f);
            GameObject ward = Spawn("guard_stone", at), hive = new GameObject("beehive"), sign = new GameObject("sign");
            try
            {
                Beehive b = hive.AddComponent<Beehive>();
                Sign s = sign.AddComponent<Sign>();
                hive.transform.position = sign.transform.position = at + Vector3.right * 2f;
                Assert.False(PrivateArea.CheckAccess(at));
                Assert.True(b.Interact(p, false, false));
                Assert.True(s.Interact(p, false, false));

                Balance.UseServer("[qol]\nward_free_use = Beehive\n");
                Assert.True(b.Interact(p, false, false));
                Assert.False(s.Interact(p, false, false));
            }
            finally
            {
                Balance.ResetToLocal();
                foreach (GameObject go in new[] { ward, hive, sign }) { Object.Destroy(go); }
            }
        }

        // A Lightkeeper's container that another player holds open stays theirs: the fuel service may not take it over.
        [Fact]
        public void LightkeeperKeepsTheHoldersOwnership()
        {
            var go = new GameObject("FireController");
            go.AddComponent<ZNetView>();
            try
            {
                Component controller = go.AddComponent(LightkeeperOwnership.ControllerType);
                object service = System.Activator.CreateInstance(LightkeeperWood.ServiceType);
                System.Reflection.MethodInfo canUse = HarmonyLib.AccessTools.Method(LightkeeperWood.ServiceType, "CanUseControllerContainer");
                ZDO z = go.GetComponent<ZNetView>().GetZDO();
                z.SetOwner(ZDOMan.GetSessionID());
                Assert.True((bool)canUse.Invoke(service, new object[] { controller }));
                z.SetOwner(ZDOMan.GetSessionID() + 1);
                Assert.False((bool)canUse.Invoke(service, new object[] { controller }));
            }
            finally { Object.Destroy(go); }
        }

        // always_known_pieces: the pieces are known from the player's spawn, without their recipes.
        [Fact]
        public void AlwaysKnownPiecesAreKnownOnSpawn()
        {
            Player p = Player.m_localPlayer;
            string ship = ZNetScene.instance.GetPrefab("VikingShip").GetComponent<Piece>().m_name;
            Assert.Contains("VikingShip", Balance.Current.AlwaysKnownPieces);
            Assert.Contains(ship, p.m_knownRecipes);
            p.m_knownRecipes.Remove(ship);
            p.OnSpawned();
            Assert.Contains(ship, p.m_knownRecipes);
        }
        // A small pickable (a mushroom) breaks to any hit and leaves nothing; one left floating when its area loads is
        // removed; a berry bush is no small pickable. A tree left floating drops to the ground; one on it stays.
        [Fact]
        public void SmallPickablesBreakAndFloatingThingsGoOrDrop()
        {
            var made = new List<GameObject>();
            GameObject Grow(string name, float x, float y)
            {
                var go = new GameObject(name);
                go.transform.position = new Vector3(x, y, 980f);
                made.Add(go);
                go.AddComponent<ZNetView>();
                go.AddComponent<Pickable>();
                return go;
            }
            Player p = Player.m_localPlayer;
            Vector3 home = p.transform.position;
            try
            {
                // The player is there, so their zone's ground is loaded, as in the game.
                p.transform.position = new Vector3(5f, 40f, 980f);
                GameObject mushroom = Grow("Pickable_Mushroom", 0f, 40f), floating = Grow("Pickable_Mushroom", 5f, 41f), bush = Grow("RaspberryBush", 10f, 40f);
                ZDO m = mushroom.GetComponent<ZNetView>().GetZDO(), f = floating.GetComponent<ZNetView>().GetZDO();
                GameObject tree = Spawn("Beech1", new Vector3(-5f, 45f, 980f)), standing = Spawn("Beech1", new Vector3(15f, 40f, 980f));
                made.Add(tree);
                made.Add(standing);
                Assert.Null(bush.GetComponent<Destructible>());
                var hit = new HitData();
                hit.m_damage.m_slash = 5f;
                mushroom.GetComponent<Destructible>().Damage(hit);
                Assert.Null(ZDOMan.instance.GetZDO(m.m_uid));

                // Once its area has settled (2 s).
                StubEngine.Run(2.5f);
                Assert.Null(ZDOMan.instance.GetZDO(f.m_uid));
                Assert.NotNull(bush.GetComponent<ZNetView>().GetZDO());
                Assert.Equal(40f, tree.transform.position.y, 2);
                Assert.Equal(40f, tree.GetComponent<ZNetView>().GetZDO().GetPosition().y, 2);
                Assert.Equal(40f, standing.transform.position.y, 2);
            }
            finally
            {
                p.transform.position = home;
                foreach (GameObject go in made) { if (go != null) { Object.Destroy(go); } }
            }
        }
        // A Runic-managed armor stand: using an item on its switch is taken over, and its
        // hover names the swap key; a plain switch keeps the game's own answer.
        [Fact]
        public void RunicStandsTakeOverTheirSwitches()
        {
            Player p = Player.m_localPlayer;
            var stand = new GameObject("ArmorStand_Male");
            var plain = new GameObject("lever");
            try
            {
                stand.AddComponent<ArmorStand>();
                var sw = new GameObject("switch");
                sw.transform.SetParent(stand.transform, false);
                Switch standSwitch = sw.AddComponent<Switch>(), lever = plain.AddComponent<Switch>();
                ItemDrop.ItemData sword = ZNetScene.instance.GetPrefab("SwordBronze").GetComponent<ItemDrop>().m_itemData;
                Assert.True(standSwitch.UseItem(p, sword));
                Assert.False(lever.UseItem(p, sword));
                Assert.Contains("Swap armor", standSwitch.GetHoverText());
                Assert.DoesNotContain("Swap armor", lever.GetHoverText() ?? "");
            }
            finally
            {
                Object.Destroy(stand);
                Object.Destroy(plain);
            }
        }
        // A raider breaches: it picks a building piece near it, doors door_weight times as often as walls; a creature
        // that is no raider is left to the game's own pick.
        [Fact]
        public void RaidersBreachDoorsFirst()
        {
            var made = new List<GameObject>();
            GameObject Put(string prefab, float x)
            {
                GameObject go = Spawn(prefab, new Vector3(x, 40f, 1000f));
                made.Add(go);
                return go;
            }
            try
            {
                StaticTarget door = Put("wood_door", -3f).GetComponent<StaticTarget>(), wall = Put("wood_wall_half", 3f).GetComponent<StaticTarget>();
                MonsterAI raider = Put("Greydwarf", 0f).GetComponent<MonsterAI>(), idle = Put("Greydwarf", 1f).GetComponent<MonsterAI>();
                raider.SetEventCreature(true);
                Assert.Equal(1, RaidAI.Mode(raider));
                int doors = 0, walls = 0;
                for (int i = 0; i < 400; i++)
                {
                    StaticTarget t = raider.FindRandomStaticTarget(10f);
                    if (t == door) { doors++; } else if (t == wall) { walls++; }
                }
                Assert.Equal(400, doors + walls);
                Assert.InRange(doors, 260, 380);
                Assert.Null(idle.FindRandomStaticTarget(10f));
            }
            finally
            {
                foreach (GameObject go in made) { RaidCircle.Kill(go); }
            }
        }

        private static object SeasonState(out System.Reflection.FieldInfo season)
        {
            object state = HarmonyLib.AccessTools.Field(HarmonyLib.AccessTools.TypeByName("Seasons.Seasons"), "seasonState").GetValue(null);
            season = HarmonyLib.AccessTools.Field(state.GetType(), "m_season");
            return state;
        }

        // A listed berry bush refills in winter at winter_berry_speed, and in the other seasons at Seasons' own speed
        // times the other-season scale; an unlisted pickable waits for spring.
        [Fact]
        public void ListedBerryBushesRefillInWinter()
        {
            object state = SeasonState(out System.Reflection.FieldInfo season);
            object was = season.GetValue(state);
            System.Reflection.MethodInfo respawn = HarmonyLib.AccessTools.Method(state.GetType(), "GetSecondsToRespawnPickable");
            GameObject bush = Spawn("RaspberryBush", new Vector3(0f, 40f, 1010f)), other = new GameObject("Pickable_Thistle");
            try
            {
                other.AddComponent<Pickable>().m_respawnTimeMinutes = 300f;
                Balance.UseServer("[crops]\nwinter_berry_bushes = RaspberryBush\nwinter_berry_speed = 0.5\nberry_other_seasons_scale = 0.5\n");
                System.Func<GameObject, int, double> seconds = (go, s) =>
                {
                    season.SetValue(state, System.Enum.ToObject(season.FieldType, s));
                    return (double)respawn.Invoke(state, new object[] { go.GetComponent<Pickable>() });
                };
                Assert.Equal(300 * 60 / 0.5, seconds(bush, 3), 3);
                Assert.Equal(double.PositiveInfinity, seconds(other, 3));
                Assert.Equal(300 * 60 / (1.25 * 0.5), seconds(bush, 0), 3);
                Assert.Equal(300 * 60 / 1.25, seconds(other, 0), 3);
            }
            finally
            {
                season.SetValue(state, was);
                Balance.ResetToLocal();
                Object.Destroy(bush);
                Object.Destroy(other);
            }
        }

        // A felled tree and a split log drop wood_resin_mult (2) times the Resin of their tables; the same table
        // outside woodcutting keeps its own.
        [Fact]
        public void TreesAndLogsDropMoreResin()
        {
            GameObject resin = ZNetScene.instance.GetPrefab("Resin");
            System.Func<DropTable> table = () => new DropTable { m_drops = { new DropTable.DropData { m_item = resin, m_stackMin = 1, m_stackMax = 1, m_weight = 1f } } };
            var at = new Vector3(0f, 40f, 1020f);
            GameObject tree = Spawn("Beech1", at), log = new GameObject("beech_log");
            System.Func<int> dropped = () => Object.FindObjectsOfType<ItemDrop>().Count(d => d.name == "Resin(Clone)" && Utils.DistanceXZ(d.transform.position, at) < 5f);
            try
            {
                tree.GetComponent<TreeBase>().m_dropWhenDestroyed = table();
                log.transform.position = at + Vector3.right * 2f;
                log.AddComponent<ZNetView>();
                TreeLog l = log.AddComponent<TreeLog>();
                l.m_dropWhenDestroyed = table();
                var hit = new HitData();
                hit.m_damage.m_chop = 1000f;
                tree.GetComponent<TreeBase>().RPC_Damage(0L, hit);
                Assert.Equal(2, dropped());
                l.Destroy(hit, false);
                Assert.Equal(4, dropped());
                Assert.Single(table().GetDropList());
            }
            finally
            {
                foreach (ItemDrop d in Object.FindObjectsOfType<ItemDrop>().Where(d => d.name == "Resin(Clone)").ToList()) { Object.Destroy(d.gameObject); }
                if (tree != null) { Object.Destroy(tree); }
                if (log != null) { Object.Destroy(log); }
            }
        }

        // With the shipped ward_protects_terrain = false a tool's stroke changes the ground inside another's ward;
        // with true, the ward refuses it.
        [Fact]
        public void WardsDoNotLockTheGround()
        {
            TerrainComp c = Ground64.Patch(1200f, 1200f);
            var at = new Vector3(1200f, Ground64.G, 1200f);
            GameObject ward = Spawn("guard_stone", at + Vector3.right * 3f);
            ZNetView.m_forceDisableInit = true;
            var hoe = new GameObject("test_hoe_op");
            hoe.transform.position = new Vector3(-5000f, 0f, -5000f);
            hoe.AddComponent<TerrainOp>().m_settings = new TerrainOp.Settings { m_raise = true, m_raiseDelta = 0.5f, m_raiseRadius = 1.5f, m_raisePower = 0.5f, m_square = false, m_paintCleared = false };
            ZNetView.m_forceDisableInit = false;
            try
            {
                Assert.False(PrivateArea.CheckAccess(at));
                Attack.SpawnOnHitTerrain(at, hoe, Player.m_localPlayer, 0f, null);
                StubEngine.Run(0.1f);
                float raised = Ground64.Delta(c, at);
                Assert.True(raised > 0f);

                Balance.UseServer("[qol]\nward_protects_terrain = true\n");
                Attack.SpawnOnHitTerrain(at, hoe, Player.m_localPlayer, 0f, null);
                StubEngine.Run(0.1f);
                Assert.Equal(raised, Ground64.Delta(c, at));
            }
            finally
            {
                Balance.ResetToLocal();
                Ground64.Drop(c);
                Object.Destroy(hoe);
                Object.Destroy(ward);
            }
        }
        // An exempt player's sapling grows into a tree that Seasons leaves alone while they are online, and takes
        // back while they are away; another player's tree stays seasonal. Placement, growth and Seasons' own check drive it.
        [Fact]
        public void SeasonExemptPlayersTreesAreLeftAlone()
        {
            var made = new List<GameObject>();
            System.Reflection.MethodInfo ignored = HarmonyLib.AccessTools.Method(HarmonyLib.AccessTools.TypeByName("Seasons.Seasons"), "IsIgnoredPosition", new[] { typeof(Vector3) });
            System.Func<GameObject, bool> Ignored = go => (bool)ignored.Invoke(null, new object[] { go.transform.position });
            try
            {
                SeasonExempt.TestExempt = new List<long> { 42L };
                SeasonExempt.TestOnline = new HashSet<long> { 42L };
                GameObject Tree(long planter, float x)
                {
                    var sapling = new GameObject("sapling_beech");
                    sapling.transform.position = new Vector3(x, 40f, 1030f);
                    sapling.AddComponent<ZNetView>();
                    Piece piece = sapling.AddComponent<Piece>();
                    Plant plant = sapling.AddComponent<Plant>();
                    plant.m_grownPrefabs = new[] { ZNetScene.instance.GetPrefab("Beech1") };
                    piece.SetCreator(planter);
                    GameObject tree = plant.Grow();
                    made.Add(tree);
                    return tree;
                }
                GameObject mine = Tree(42L, 0f), theirs = Tree(7L, 5f);
                Assert.True(Ignored(mine));
                Assert.False(Ignored(theirs));
                SeasonExempt.TestOnline = new HashSet<long>();
                Assert.False(Ignored(mine));
            }
            finally
            {
                SeasonExempt.TestExempt = null;
                SeasonExempt.TestOnline = null;
                foreach (GameObject go in made) { SeasonExempt.Forget(go.transform.position); Object.Destroy(go); }
            }
        }

        // While a listed player is on, the server switches Seasons to look-only as the world updates: growth goes
        // neutral and torches drain slowly; once they are gone (after the off delay) the seasons are back.
        [Fact]
        public void SeasonsGoLookOnlyWhileAListedPlayerIsOn()
        {
            object state = SeasonState(out System.Reflection.FieldInfo season);
            object was = season.GetValue(state);
            System.Func<string, float> get = name => (float)HarmonyLib.AccessTools.Method(state.GetType(), name, System.Type.EmptyTypes).Invoke(state, null);
            try
            {
                season.SetValue(state, System.Enum.ToObject(season.FieldType, 0));
                Assert.Equal(1.25f, get("GetPlantsGrowthMultiplier"));
                Balance.UseServer("[seasons_look_only]\nplayers = " + Player.m_localPlayer.GetPlayerID() + "\n");
                StubEngine.Run(4f, 0.5f);
                Assert.True(ZoneSystem.instance.GetGlobalKey(SeasonsLookOnly.Key));
                Assert.Equal(1f, get("GetPlantsGrowthMultiplier"));
                Assert.Equal(0.0333f, get("GetTorchDurabilityDrain"));

                Balance.ResetToLocal();
                StubEngine.Run(SeasonsLookOnly.OffDelay + 4f, 0.5f);
                Assert.False(ZoneSystem.instance.GetGlobalKey(SeasonsLookOnly.Key));
                Assert.Equal(1.25f, get("GetPlantsGrowthMultiplier"));
            }
            finally
            {
                season.SetValue(state, was);
                Balance.ResetToLocal();
                SeasonsLookOnly.ForceForTest(-1);
                foreach (string k in ZoneSystem.instance.GetGlobalKeys()) { if (k.StartsWith(SeasonsLookOnly.KeyFamily)) { ZoneSystem.instance.RemoveGlobalKey(k); } }
                SeasonsLookOnly.ResetSaveTestState();
            }
        }

        // A berry bush that wakes in the world can be reaped with the scythe; a pickable of an unlisted item cannot.
        [Fact]
        public void WakingBerryBushesAreReapable()
        {
            var made = new List<GameObject>();
            GameObject Wake(string item)
            {
                var template = new GameObject("test_bush_" + item);
                made.Add(template);
                Pickable pk = template.AddComponent<Pickable>();
                pk.m_itemPrefab = ZNetScene.instance.GetPrefab(item);
                pk.m_harvestable = false;
                GameObject bush = Object.Instantiate(template, new Vector3(0f, 40f, 1040f), Quaternion.identity);
                made.Add(bush);
                return bush;
            }
            try
            {
                Assert.True(Wake("Raspberry").GetComponent<Pickable>().m_harvestable);
                Assert.False(Wake("Wood").GetComponent<Pickable>().m_harvestable);
            }
            finally
            {
                foreach (GameObject go in made) { Object.Destroy(go); }
            }
        }

        // A raid on a base with a door comes from the door's side (front_chance 1): the zone's spawn system finds the
        // raid's base spawn point on that bearing.
        [Fact]
        public void RaidsComeFromTheFrontOfTheBase()
        {
            RandEventSystem rs = RandEventSystem.instance;
            Player p = Player.m_localPlayer;
            Vector3 home = p.transform.position;
            var made = new List<GameObject>();
            GameObject Put(string prefab, Vector3 at)
            {
                GameObject go = Spawn(prefab, at);
                made.Add(go);
                return go;
            }
            try
            {
                foreach (Vector3 d in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right }) { Put("wood_wall_half", home + d * 4f).GetComponent<Piece>().SetCreator(42L); }
                Put("wood_door", home + Vector3.right * 8f).GetComponent<Piece>().SetCreator(42L);
                Balance.UseServer("[raid_ai]\nfront_chance = 1\n");
                var greydwarfs = new SpawnSystem.SpawnData { m_name = "greydwarfs", m_prefab = ZNetScene.instance.GetPrefab("Greydwarf"), m_spawnDistance = 40f };
                RandomEvent ev = new RandomEvent { m_name = "test_front", m_eventRange = 96f, m_duration = 600f, m_spawn = { greydwarfs } };
                var before = new HashSet<MonsterAI>(Object.FindObjectsOfType<MonsterAI>());
                rs.SetRandomEvent(ev, home);
                MonsterAI raider = null;
                // The zone's spawn system rolls every 4 s, its first roll 10 s after the zone loads.
                for (int i = 0; i < 150 && raider == null; i++)
                {
                    StubEngine.Run(0.1f);
                    raider = Object.FindObjectsOfType<MonsterAI>().FirstOrDefault(m => !before.Contains(m) && m.IsEventCreature());
                }
                made.Add(raider.gameObject);
                float bearing = Quaternion.LookRotation(raider.transform.position - home).eulerAngles.y;
                Assert.InRange(Mathf.DeltaAngle(90f, bearing), -20.1f, 20.1f);
            }
            finally
            {
                Balance.ResetToLocal();
                rs.ResetRandomEvent();
                foreach (GameObject go in made) { RaidCircle.Kill(go); }
            }
        }

        // A world saved while a raid runs has it back when it is loaded again: the raid goes into the save's copy of
        // the global keys, and the next world starts it again where it ran and drops the key.
        [Fact]
        public void RaidRunningAtSaveIsBackInTheNextWorld()
        {
            Vector3 at = new Vector3(600f, 40f, 0f);
            try
            {
                RandEventSystem.instance.SetRandomEventByName("wolves", at);
                ZNet.instance.Save(true);
                Host.Program.BootWorld();
                RandomEvent back = RandEventSystem.instance.GetCurrentRandomEvent();
                Assert.Equal("wolves", back.m_name);
                Assert.Equal(at, back.m_pos);
                Assert.DoesNotContain(ZoneSystem.instance.GetGlobalKeys(), k => k.StartsWith(RaidSpread.KeyPrefix));
            }
            finally
            {
                RandEventSystem.instance.ResetRandomEvent();
            }
        }

        // Of two raids at once the one where the player stands is shown, as the game shows it: its start message, weather
        // and music, and its raiders from the zone's spawn system, carrying its size; walking to the other shows that one.
        [Fact]
        public void TheRaidWhereThePlayerStandsShowsAndSendsItsRaiders()
        {
            RandEventSystem rs = RandEventSystem.instance;
            Player p = Player.m_localPlayer;
            Vector3 home = p.transform.position, away = home + Vector3.right * 400f;
            var before = new HashSet<Character>(Character.GetAllCharacters());
            try
            {
                RaidSpread.TestMulti = 1; RaidSpread.TestMinDistance = 300f; RaidSpread.TestMax = 2;
                rs.SetRandomEventByName("army_theelder", away);
                rs.SetRandomEventByName("army_eikthyr", home);
                // The zone's spawn system rolls every 4 s, its first roll 10 s after the zone loads.
                StubEngine.Run(14.1f);
                Assert.Equal(new[] { "army_eikthyr", "The ground is shaking", "ThunderStorm", "CombatEventL1" },
                    new[] { rs.GetActiveEvent().m_name, MessageHud.instance.m_messageCenterText.text, EnvMan.instance.GetCurrentEnvironment().m_name, MusicMan.instance.m_randomEventMusic });
                Character raider = Character.GetAllCharacters().First(c => !before.Contains(c));
                Assert.True(raider.GetComponent<MonsterAI>().IsEventCreature());
                Assert.Equal(10, raider.GetComponent<ZNetView>().GetZDO().GetInt(RaidSize.SizeKey, 0));

                p.transform.position = away;
                StubEngine.Run(0.1f);
                Assert.Equal(new[] { "army_theelder", "The forest is moving", "Rain", "CombatEventL2" },
                    new[] { rs.GetActiveEvent().m_name, MessageHud.instance.m_messageCenterText.text, EnvMan.instance.GetCurrentEnvironment().m_name, MusicMan.instance.m_randomEventMusic });
                Assert.Equal(2, RaidSpread.RunningOrSlot(rs).Count);
            }
            finally
            {
                RaidSpread.TestMulti = -1; RaidSpread.TestMinDistance = -1f; RaidSpread.TestMax = -1;
                rs.ResetRandomEvent();
                p.transform.position = home;
                foreach (Character c in Character.GetAllCharacters().Where(c => !before.Contains(c)).ToList()) { RaidCircle.Kill(c.gameObject); }
                StubEngine.Frame();
            }
        }

        // In a war raid a side spawns with the lead side's levels; in any other raid it keeps its own.
        [Fact]
        public void WarRaidSidesSpawnAtTheLeadsLevels()
        {
            RandEventSystem rs = RandEventSystem.instance;
            var extra = Balance.Current.Extra;
            bool had = extra.TryGetValue(WarStars.Sec, out Dictionary<string, string> sec);
            var spawns = new GameObject("test_spawns");
            var made = new List<GameObject> { spawns };
            try
            {
                extra[WarStars.Sec] = new Dictionary<string, string> { { "war_raids", "test_war" } };
                // No level-ups past the rule's minimum.
                TalsaVan.StarCore.TestForceChance = 0f;
                SpawnSystem ss = spawns.AddComponent<SpawnSystem>();
                var lead = new SpawnSystem.SpawnData { m_name = "greydwarfs", m_prefab = ZNetScene.instance.GetPrefab("Greydwarf"), m_maxSpawned = 5, m_minLevel = 3, m_maxLevel = 3 };
                var side = new SpawnSystem.SpawnData { m_name = "boars", m_prefab = ZNetScene.instance.GetPrefab("Boar"), m_maxSpawned = 2, m_minLevel = 1, m_maxLevel = 1 };
                // A war raid of another mod, started where the player is.
                var war = new RandomEvent { m_name = "test_war", m_spawn = new List<SpawnSystem.SpawnData> { side, lead } };
                rs.SetRandomEvent(war, Player.m_localPlayer.transform.position);
                StubEngine.Frame();
                GameObject boar = ss.Spawn(side, new Vector3(0f, 40f, 1050f), true);
                made.Add(boar);
                Assert.Equal(3, boar.GetComponent<Character>().GetLevel());
                Assert.Equal(1, side.m_minLevel);

                war.m_name = "test_peace";
                boar = ss.Spawn(side, new Vector3(0f, 40f, 1050f), true);
                made.Add(boar);
                Assert.Equal(1, boar.GetComponent<Character>().GetLevel());
            }
            finally
            {
                rs.ResetRandomEvent();
                StubEngine.Frame();
                TalsaVan.StarCore.TestForceChance = -1f;
                if (had) { extra[WarStars.Sec] = sec; } else { extra.Remove(WarStars.Sec); }
                foreach (GameObject go in made) { RaidCircle.Kill(go); }
            }
        }
        // A Runic stand swap that puts timed gear on the player leaves it off and queued with its equip time.
        [Fact]
        public void RunicStandSwapQueuesTimedGear()
        {
            Player p = Player.m_localPlayer;
            Inventory inv = p.GetInventory();
            List<ItemDrop.ItemData> worn = inv.GetEquippedItems().ToList();
            var stand = new GameObject("ArmorStand_Male");
            var helmet = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_test_helmet", m_itemType = ItemDrop.ItemData.ItemType.Helmet, m_equipDuration = 1f } };
            try
            {
                foreach (ItemDrop.ItemData w in worn) { p.UnequipItem(w, false); }
                stand.AddComponent<ArmorStand>();
                System.Type bridgeType = HarmonyLib.AccessTools.TypeByName("RunicDisplayStands.ContainerBridge");
                object bridge = HarmonyLib.AccessTools.Method(bridgeType, "GetOrCreate").Invoke(null, new object[] { stand });
                HarmonyLib.AccessTools.Field(bridgeType, "_user").SetValue(bridge, p);
                ((Inventory)HarmonyLib.AccessTools.Method(bridgeType, "ReadStand").Invoke(bridge, null)).AddItem(helmet);
                HarmonyLib.AccessTools.Method(bridgeType, "SwapEquip").Invoke(bridge, null);
                Assert.Contains(helmet, inv.GetAllItems());
                Assert.False(p.IsItemEquiped(helmet));
                Assert.True(p.IsEquipActionQueued(helmet));
            }
            finally
            {
                p.RemoveEquipAction(helmet);
                inv.RemoveItem(helmet);
                foreach (ItemDrop.ItemData w in worn) { p.EquipItem(w, false); }
                Object.Destroy(stand);
            }
        }

        // After a move in a Runic stand's window the mod's baseline is read again from the stand; a failed move
        // leaves it.
        [Fact]
        public void RunicStandTransferRereadsTheStand()
        {
            var stand = new GameObject("ArmorStand_Female");
            try
            {
                stand.AddComponent<ArmorStand>();
                System.Type bridgeType = HarmonyLib.AccessTools.TypeByName("RunicDisplayStands.ContainerBridge");
                object bridge = HarmonyLib.AccessTools.Method(bridgeType, "GetOrCreate").Invoke(null, new object[] { stand });
                ((Inventory)HarmonyLib.AccessTools.Method(bridgeType, "ReadStand").Invoke(bridge, null)).AddItem("SwordBronze", 1, 1, 0, 0L, "");
                System.Reflection.FieldInfo baseline = HarmonyLib.AccessTools.Field(bridgeType, "_baseline");
                System.Type transferType = HarmonyLib.AccessTools.Inner(bridgeType, "Transfer");
                object transfer = System.Activator.CreateInstance(transferType);
                HarmonyLib.AccessTools.Field(transferType, "_bridge").SetValue(transfer, bridge);
                System.Reflection.MethodInfo finish = HarmonyLib.AccessTools.Method(transferType, "Finish");

                baseline.SetValue(bridge, "stale");
                finish.Invoke(transfer, new object[] { false });
                Assert.Equal("stale", baseline.GetValue(bridge));
                finish.Invoke(transfer, new object[] { true });
                Assert.Equal("0:$item_sword_bronze", baseline.GetValue(bridge));
            }
            finally { Object.Destroy(stand); }
        }
    }
}
