using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PrireTo;
using UnityEngine;
using Xunit;

namespace CalvaTec.Tests
{
    // CalvaTec part b's jobs as the Quality of Life plugin joins them: its patches are attached by the host's start.
    [Collection("world")]
    public class CalvaTecBJobTests
    {
        private static void WithBalance(string text, Action body)
        {
            Balance.UseServer(text);
            try { body(); }
            finally { Balance.ResetToLocal(); }
        }

        // A copy of a prefab made in an inactive holder, so its fields are set before Awake runs on the copy.
        private static GameObject Spawn(string name, Action<GameObject> setup)
        {
            var holder = new GameObject("test holder");
            holder.SetActive(false);
            var go = new GameObject(name);
            go.transform.SetParent(holder.transform, false);
            setup(go);
            GameObject copy = UnityEngine.Object.Instantiate(go);
            UnityEngine.Object.Destroy(holder);
            return copy;
        }

        // The host starts QoL with every class hooked; the host's test kit is given and its file renamed; the
        // mapitem command typed on standard input saves this PC's switch; the no-skill-drain time is set.
        [Fact]
        public void QualityOfLifeStartsHookedGivesTheTestKitAndTakesMapitemFromInput()
        {
            string root = HostRun.NewRoot();
            string config = Path.Combine(root, "config");
            File.WriteAllText(Path.Combine(config, "QuanoVel.testkit.txt"), "Wood 30\nNoSuch 1\n");
            string log = HostRun.Run(root, "mapitem on\n");
            Assert.Matches(@"Quality of Life: 394 patch classes, \d+ hooks attached, 0 patched nothing", log);
            Assert.DoesNotContain("failed", log);
            Assert.Contains("Test kit: 1 stacks into the inventory, 0 dropped at your feet; unknown items: NoSuch.", log);
            Assert.False(File.Exists(Path.Combine(config, "QuanoVel.testkit.txt")));
            Assert.Single(Directory.GetFiles(config, "QuanoVel.testkit.txt.given-*"));
            Assert.Contains("mapitem: Map needs the map item is ON on this PC", log);
            Assert.Contains("map_item = true", File.ReadAllText(Path.Combine(config, "ZalneNex.mapitem.txt")));
            Assert.Contains("No skill drain after respawning: 12 min - SoftDeath ttl 720 s", log);
        }

        // The Hud's loading tips hold the pack's tips once, the dig depth filled in.
        [Fact]
        public void LoadingTipsCarryTheDigDepth()
        {
            var tips = Hud.instance.m_loadingTips;
            string depth = AlbeVik.DigDepth.Depth().ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            Assert.Contains("You can dig " + depth + " m down. A deep thud and icy ground mean you've hit bedrock.", tips);
            Assert.DoesNotContain(tips, t => t.Contains("{depth}"));
            Assert.Equal(tips.Count, tips.Distinct().Count());
        }

        // The typed command switches the rule on: the small map closes; off gives it back.
        [Fact]
        public void MapitemCommandClosesTheSmallMap()
        {
            string scratch = Path.Combine(Path.GetTempPath(), "mapitem-" + Guid.NewGuid().ToString("N") + ".txt");
            Minimap mm = Minimap.instance;
            MapItem.TestFilePath = scratch;
            try
            {
                global::Console.instance.TryRunCommand("mapitem on");
                mm.SetMapMode(Minimap.MapMode.Small);
                Assert.Equal(Minimap.MapMode.None, mm.m_mode);
                global::Console.instance.TryRunCommand("mapitem off");
                mm.SetMapMode(Minimap.MapMode.Small);
                Assert.Equal(Minimap.MapMode.Small, mm.m_mode);
            }
            finally
            {
                MapItem.TestFilePath = null;
                MapItem.Load();
                MapItem.InvalidateCache();
                mm.SetMapMode(Minimap.MapMode.Small);
                File.Delete(scratch);
            }
        }

        // A Lightkeeper with Blackwood in its chest fuels the fire pit beside it on its own, by value: the seven units
        // that fill the pit take four pieces at 2.25 and keep the 2 left over on the keeper's ZDO.
        [Fact]
        public void LightkeeperFeedsWoodFiresByValue()
        {
            Vector3 at = new Vector3(-700f, 40f, 700f);
            GameObject keeper = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("FireController"), at, Quaternion.identity);
            GameObject pit = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("fire_pit"), at + Vector3.right * 3f, Quaternion.identity);
            try
            {
                Inventory inv = keeper.GetComponent<Container>().GetInventory();
                inv.AddItem(ObjectDB.instance.GetItemPrefab("Blackwood"), 10);
                Assert.Equal(3f, pit.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0f));
                StubEngine.Run(10f, 0.1f);
                Assert.Equal(10f, pit.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0f));
                Assert.Equal(6, inv.CountItems("$item_blackwood"));
                Assert.Equal(2f, keeper.GetComponent<ZNetView>().GetZDO().GetFloat(LightkeeperFuel.CreditHash("Wood"), 0f), 3);
            }
            finally { ZNetScene.instance.Destroy(keeper); ZNetScene.instance.Destroy(pit); }
        }

        // Area quick stack and restock pass over the Lightkeeper's chest, not over a plain chest, and not when switched off.
        [Fact]
        public void AreaQuickStackSkipsTheLightkeeper()
        {
            MethodInfo gate = AccessTools.Method(LightkeeperQuickStack.HelperType, "ShouldAffectNonOwnerContainer");
            GameObject keeper = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("FireController"));
            var chest = new GameObject("piece_chest_wood");
            Container plain = chest.AddComponent<Container>();
            try
            {
                Func<Container, bool> affects = c => (bool)gate.Invoke(null, new object[] { c, 0L, true });
                Assert.False(affects(keeper.GetComponent<Container>()));
                Assert.True(affects(plain));
                WithBalance("[lightkeeper]\nno_area_stack = false\n", () => Assert.True(affects(keeper.GetComponent<Container>())));
            }
            finally { ZNetScene.instance.Destroy(keeper); UnityEngine.Object.Destroy(chest); }
        }

        // no_fly refuses the debug fly toggle with a message and keeps the flag off each frame.
        [Fact]
        public void NoFlyRefusesDebugFly()
        {
            Player p = Player.m_localPlayer;
            WithBalance("[qol]\nno_fly = true\n", () =>
            {
                Assert.False(p.ToggleDebugFly());
                Assert.False(p.m_debugFly);
                p.m_debugFly = true;
                StubEngine.Frame();
                Assert.False(p.m_debugFly);
            });
            Assert.True(p.ToggleDebugFly());
            p.m_debugFly = false;
        }

        // A listed pickable wakes with no respawn time and never respawns; another keeps its time.
        [Fact]
        public void ListedPickablesNeverRespawn()
        {
            Func<string, Pickable> make = n => Spawn(n, go => go.AddComponent<Pickable>().m_respawnTimeMinutes = 240f).GetComponent<Pickable>();
            Pickable branch = make("Pickable_Branch"), other = make("Pickable_Mushroom");
            try
            {
                Assert.Equal(0f, branch.m_respawnTimeMinutes);
                Assert.Equal(240f, other.m_respawnTimeMinutes);
                branch.m_respawnTimeMinutes = 240f;
                branch.m_pickedTime = other.m_pickedTime = (long)((ZNet.instance.GetTimeSeconds() - 20000.0) * 10000000.0);
                Assert.False(branch.ShouldRespawn());
                Assert.True(other.ShouldRespawn());
            }
            finally { UnityEngine.Object.Destroy(branch.gameObject); UnityEngine.Object.Destroy(other.gameObject); }
        }

        // The local player carries the sundial clock; [clock] enabled = false takes it off.
        [Fact]
        public void SundialClockFollowsItsSwitch()
        {
            SEMan sem = Player.m_localPlayer.GetSEMan();
            int clock = SE_ZalneNexClock.Make().NameHash();
            StubEngine.Run(3.5f);
            Assert.True(sem.HaveStatusEffect(clock));
            WithBalance("[clock]\nenabled = false\n", () =>
            {
                StubEngine.Run(3.5f);
                Assert.False(sem.HaveStatusEffect(clock));
            });
            StubEngine.Run(3.5f);
            Assert.True(sem.HaveStatusEffect(clock));
        }

        // On a wooden floor the local player runs faster and spends less stamina running.
        [Fact]
        public void PathSpeedOnAWoodenFloor()
        {
            Player p = Player.m_localPlayer;
            var floor = new GameObject("test_floor");
            floor.layer = LayerMask.NameToLayer("piece");
            floor.AddComponent<WearNTear>().m_materialType = WearNTear.MaterialType.Wood;
            PathSpeed.TestOn = true;
            PathSpeed.TestCollider = floor.AddComponent<BoxCollider>();
            try
            {
                float drain = p.m_runStaminaDrain;
                Assert.Equal(1.08f, p.GetRunSpeedFactor(), 3);
                Assert.Equal(1.08f, p.GetJogSpeedFactor(), 3);
                p.CheckRun(Vector3.forward, 1f);
                Assert.Equal(drain * 0.92f, p.m_lastRunDrain, 4);
                Assert.Equal(drain, p.m_runStaminaDrain);
            }
            finally { PathSpeed.TestOn = false; PathSpeed.TestCollider = null; PathSpeed.ResetCache(); UnityEngine.Object.Destroy(floor); }
        }

        // The 6 m ladder is on the hammer after the 4 m; near its top, Use sets the player down on the floor at its foot.
        [Fact]
        public void SixMetreLadderClimbsDownFromTheTop()
        {
            Player p = Player.m_localPlayer;
            Vector3 was = p.transform.position;
            GameObject six = ZNetScene.instance.GetPrefab(LadderSix.Name);
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
            Assert.Equal(hammer.IndexOf(ZNetScene.instance.GetPrefab("ladder_wood_4m_bal")) + 1, hammer.IndexOf(six));
            GameObject ladder = UnityEngine.Object.Instantiate(six, new Vector3(700f, 300f, 700f), Quaternion.identity);
            var floor = new GameObject("test_floor");
            floor.layer = LayerMask.NameToLayer("piece");
            floor.transform.position = new Vector3(700f, 299.9f, 700f);
            floor.AddComponent<BoxCollider>().size = new Vector3(10f, 0.2f, 10f);
            try
            {
                Ladder l = ladder.GetComponent<Ladder>();
                p.transform.position = l.m_targetPos.position;
                Assert.Contains("Climb down", l.GetHoverText());
                Assert.False(l.Interact(p, false, false));
                Assert.Null(LadderSix.LastRefusal);
                Assert.Equal(300.02f, p.transform.position.y, 2);
            }
            finally
            {
                p.transform.position = was;
                UnityEngine.Object.Destroy(ladder); UnityEngine.Object.Destroy(floor);
            }
        }

        private static readonly System.Collections.Generic.List<GameObject> s_roofs = new System.Collections.Generic.List<GameObject>();

        // A crop (its harvest a pickable) at x, with a roof piece above it when one is named.
        private static Plant Crop(float x, string roof, GameObject harvest)
        {
            var go = new GameObject("test_crop");
            go.transform.position = new Vector3(x, 300f, 900f);
            go.AddComponent<ZNetView>();
            Plant plant = go.AddComponent<Plant>();
            plant.m_name = "Test crop";
            plant.m_grownPrefabs = new[] { harvest };
            if (roof != null)
            {
                var top = new GameObject(roof);
                top.layer = LayerMask.NameToLayer("piece");
                top.AddComponent<Piece>();
                top.AddComponent<BoxCollider>().size = new Vector3(2f, 0.2f, 2f);
                top.transform.position = go.transform.position + new Vector3(0f, 3f, 0f);
                s_roofs.Add(top);
            }
            return plant;
        }

        // In winter a crop under glass grows (counted warm, not roof-blocked) and says so, one under wood does not,
        // and Seasons' perish pass spares crops only; in spring a crop's seconds to grow follow its biome.
        [Fact]
        public void CropsByBiomeGreenhouseWinterAndHover()
        {
            var harvest = new GameObject("test_harvest");
            harvest.AddComponent<Pickable>();
            Plant glass = Crop(900f, "wood_window", harvest), wood = Crop(920f, "woodwall", harvest), open = Crop(940f, null, harvest);
            Plant sapling = Crop(960f, null, harvest);
            sapling.m_grownPrefabs = new GameObject[0];
            Type seasons = AccessTools.TypeByName("Seasons.Seasons");
            object state = AccessTools.Field(seasons, "seasonState").GetValue(null);
            FieldInfo season = AccessTools.Field(state.GetType(), "m_season");
            object was = season.GetValue(state);
            try
            {
                Assert.False(glass.HaveRoof());
                Assert.True(wood.HaveRoof());

                season.SetValue(state, Enum.ToObject(season.FieldType, 3));
                MethodInfo perish = AccessTools.Method(AccessTools.TypeByName("Seasons.SeasonStatePatches+Pickable_UpdateHealth_PlantsPerishInWinter"), "Postfix");
                perish.Invoke(null, new object[] { open });
                perish.Invoke(null, new object[] { sapling });
                Assert.Equal(Plant.Status.Healthy, open.m_status);
                Assert.Equal(Plant.Status.TooCold, sapling.m_status);
                Assert.Contains("(greenhouse)", glass.GetHoverText());
                Assert.EndsWith("Not growing (winter)</color>", open.GetHoverText());

                season.SetValue(state, Enum.ToObject(season.FieldType, 0));
                Assert.Contains("Growing at", open.GetHoverText());
                object st = state;
                MethodInfo grow = AccessTools.Method(state.GetType(), "GetSecondsToGrowPlant");
                string biome = Heightmap.FindBiome(open.transform.position).ToString().ToLowerInvariant();
                Func<string, double> seconds = speed =>
                {
                    double r = 0;
                    WithBalance("[crops]\nbiome_" + biome + " = " + speed + "\n", () => r = (double)grow.Invoke(st, new object[] { open }));
                    return r;
                };
                // Twice the biome speed: at least about half the time left (what has grown counts faster too); 0 never ripens.
                Assert.InRange(seconds("1") / seconds("2"), 1.95, 2.2);
                Assert.Equal(BiomeGrowth.NeverSeconds, seconds("0"));
            }
            finally
            {
                season.SetValue(state, was);
                foreach (Plant p in new[] { glass, wood, open, sapling }) UnityEngine.Object.Destroy(p.gameObject);
                foreach (GameObject r in s_roofs) UnityEngine.Object.Destroy(r);
                s_roofs.Clear();
                UnityEngine.Object.Destroy(harvest);
            }
        }

        // A client's photo upload reaches the server's store as a tile file and an index line while the photo map is on;
        // switched off, the server refuses it.
        [Fact]
        public void PhotoMapServerStoresAnUploadedTile()
        {
            Func<ZPackage> upload = () =>
            {
                var pkg = new ZPackage();
                pkg.Write(PhotoMap.Format); pkg.Write(7); pkg.Write(9); pkg.Write(0); pkg.Write(5); pkg.Write(0);
                byte[] jpg = new byte[100];
                jpg[0] = 0xFF; jpg[1] = 0xD8;
                pkg.Write(jpg);
                return pkg;
            };
            int refused = PhotoMap.SrvRejected;
            WithBalance("[photo_map]\nenabled = false\n", () => ZRoutedRpc.instance.InvokeRoutedRPC(0L, PhotoMap.RpcUp, upload()));
            Assert.Equal(refused + 1, PhotoMap.SrvRejected);
            WithBalance("[photo_map]\nenabled = true\n", () => ZRoutedRpc.instance.InvokeRoutedRPC(0L, PhotoMap.RpcUp, upload()));
            string tile = Path.Combine(PhotoMap.StoreDir, "z7_9.jpg");
            try
            {
                Assert.Equal(100, new FileInfo(tile).Length);
                Assert.Contains(File.ReadAllLines(Path.Combine(PhotoMap.StoreDir, "index.log")), l => l.StartsWith("7 9 "));
            }
            finally { File.Delete(tile); }
        }

        // From the host's start with the photo map on, the client photographs the zones round the player and the server
        // accepts its photos: the store under the root holds them as JPG files and the index a line each.
        [Fact]
        public void PhotoMapStoresTheClientsOwnCapturesFromTheHostsStart()
        {
            string root = HostRun.NewRoot();
            File.WriteAllText(Path.Combine(root, "config", "QuanoVel.balance.txt"), "[photo_map]\nenabled = true\n");
            HostRun.Run(root, string.Concat(Enumerable.Repeat("help\n", 20)));
            string store = Directory.GetDirectories(Path.Combine(root, "zalnenex_photomap")).Single();
            string[] photos = Directory.GetFiles(store, "z*_*.jpg");
            Assert.NotEmpty(photos);
            Assert.Equal(photos.Length, File.ReadAllLines(Path.Combine(store, "index.log")).Length);
            byte[] jpg = File.ReadAllBytes(photos[0]);
            Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF }, jpg.Take(3));
            Assert.Equal(new byte[] { 0xFF, 0xD9 }, jpg.Skip(jpg.Length - 2));
        }

        // From the host's start, frames alone explore the map round the player, and the photo layer draws its chunks on the small map.
        [Fact]
        public void FramesExploreTheMapAndThePhotoLayerDrawsOnIt()
        {
            Minimap mm = Minimap.instance;
            bool[] explored = (bool[])mm.m_explored.Clone();
            Array.Clear(mm.m_explored, 0, mm.m_explored.Length);
            PhotoMap.Force = 1;
            try
            {
                StubEngine.Run(60f);
                mm.WorldToPixel(Player.m_localPlayer.transform.position, out int px, out int py);
                Assert.True(mm.m_explored[py * mm.m_textureSize + px]);
                Assert.True(PhotoMap.s_layers[0].Drawn > 0);
            }
            finally
            {
                PhotoMap.Force = -1;
                explored.CopyTo(mm.m_explored, 0);
            }
        }

        // On a dedicated server the probe counts each player's send rounds and those its queue blocks, and reports
        // them with the server's frame times.
        [Fact]
        public void NetProbeCountsRoundsBlockedByTheQueue()
        {
            ZNet zn = ZNet.instance;
            bool dedicated = zn.m_dedicated;
            int mode = ZDOMan_SendZDOs_NetStats.s_mode;
            var socket = new ZLoopbackSocket("probe") { m_sendQueueSize = 9000 };
            var peer = new ZNetPeer(socket, false) { m_socket = socket, m_playerName = "Prober", m_uid = 4242L };
            zn.m_dedicated = true;
            ZDOMan_SendZDOs_NetStats.s_mode = 0;
            zn.m_peers.Add(peer);
            try
            {
                using (var log = new LogCapture())
                {
                    StubEngine.Run(0.5f);
                    ZDOMan_SendZDOs_NetStats.Report();
                    Assert.Contains(log.Lines, l => l.StartsWith("Net: Prober - send rounds ") && l.Contains(", blocked by the queue 100.0%, queue avg 9000 B / peak 9000 B"));
                    Assert.Contains(log.Lines, l => l.StartsWith("Net: server - frames "));
                }
            }
            finally
            {
                zn.m_peers.Remove(peer);
                zn.m_dedicated = dedicated;
                ZDOMan_SendZDOs_NetStats.s_mode = mode;
            }
        }

        // taming_time and breeding_limit replace a creature's own values when it wakes.
        [Fact]
        public void TamingAndBreedingSettingsApplyOnAwake()
        {
            WithBalance("[creatures]\ntaming_time = 1200\nbreeding_limit = 8\n", () =>
            {
                GameObject boar = Spawn("test_boar", go => { go.AddComponent<Tameable>(); go.AddComponent<Procreation>(); });
                Assert.Equal(1200f, boar.GetComponent<Tameable>().m_tamingTime);
                Assert.Equal(8, boar.GetComponent<Procreation>().m_maxCreatures);
                UnityEngine.Object.Destroy(boar);
            });
        }
    }
}
