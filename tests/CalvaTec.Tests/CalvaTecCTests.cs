using System.Collections.Generic;
using System.Linq;
using PrireTo;
using UnityEngine;
using Xunit;

namespace CalvaTec.Tests
{
    // CalvaTec part C: the rules the raid, tar map and cleanup jobs rest on, in the shared world.
    [Collection("world")]
    public class CalvaTecCTests
    {
        private static GameObject Spawn(string prefab, Vector3 at)
        {
            return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
        }

        private static RandomEvent Raid(string name, float x)
        {
            return new RandomEvent { m_name = name, m_pos = new Vector3(x, 31f, 0f), m_eventRange = 96f, m_duration = 600f };
        }

        // Above cap_max the raiders farthest from any player go; vanilla raiders and tamed ones are not counted.
        [Fact]
        public void CapSweepRemovesTheFarthestRaiders()
        {
            var made = new List<GameObject>();
            try
            {
                foreach (float x in new[] { 10f, 50f, 20f, 40f, 30f, 60f })
                {
                    GameObject go = Spawn("Greydwarf", new Vector3(x, 31f, 0f));
                    go.GetComponent<MonsterAI>().SetEventCreature(true);
                    made.Add(go);
                }
                // The one at 60 m raided for a look-only (vanilla) raid, so it is not the cap's.
                made[5].GetComponent<ZNetView>().GetZDO().Set(RaidAI.ModeHash, 2);
                var mine = new HashSet<ZDOID>(made.Select(g => g.GetComponent<ZNetView>().GetZDO().m_uid));
                RaidPersist.TestEnabled = 1; RaidPersist.TestCap = 1; RaidPersist.TestCapMax = 3; RaidPersist.TestPrPresent = 0;
                RaidPersist.TestCapFilter = z => mine.Contains(z.m_uid);

                Assert.Equal(2, RaidPersist.EnforceCap());
                var left = made.Select(g => g.GetComponent<ZNetView>().GetZDO()).Where(z => ZDOMan.instance.GetZDO(z.m_uid) != null)
                    .Select(z => Mathf.RoundToInt(z.GetPosition().x)).OrderBy(x => x);
                Assert.Equal(new[] { 10, 20, 30, 60 }, left);
                // The removed raiders leave the world with their ZDOs.
                StubEngine.Frame();
                Assert.Equal(4, made.Count(g => g != null));
                Assert.Equal(0, RaidPersist.EnforceCap());

                // While Persistent Raids is loaded the sweep stands down.
                RaidPersist.TestCapMax = 0; RaidPersist.TestPrPresent = 1;
                Assert.Equal(0, RaidPersist.EnforceCap());
            }
            finally
            {
                RaidPersist.TestEnabled = -1; RaidPersist.TestCap = -1; RaidPersist.TestCapMax = -1f; RaidPersist.TestPrPresent = -1;
                RaidPersist.TestCapFilter = null;
                foreach (GameObject go in made) { RaidCircle.Kill(go); }
            }
        }

        // A raider chases with its ranges times chase_range_mult once (chase capped at max_chase_distance); a tameable
        // raider and a vanilla raider keep the game's ranges. The game's event mark drives it, through the attached patches.
        [Fact]
        public void RaidersChaseWithRangesMultipliedOnce()
        {
            RandEventSystem rs = RandEventSystem.instance;
            var made = new List<GameObject>();
            try
            {
                RaidPersist.TestEnabled = 1; RaidPersist.TestChase = 1; RaidPersist.TestPrPresent = 0; RaidPersist.TestExempt = 1;
                MonsterAI Raider(string prefab)
                {
                    GameObject go = Spawn(prefab, new Vector3(3f, 40f, 3f));
                    made.Add(go);
                    MonsterAI m = go.GetComponent<MonsterAI>();
                    m.m_viewRange = 30f; m.m_alertRange = 20f; m.m_maxChaseDistance = 100f;
                    m.SetEventCreature(true);
                    return m;
                }
                MonsterAI raider = Raider("Greydwarf");
                Assert.Equal(new[] { 90f, 60f, 200f }, new[] { raider.m_viewRange, raider.m_alertRange, raider.m_maxChaseDistance });
                raider.SetEventCreature(true);
                Assert.Equal(90f, raider.m_viewRange);
                Assert.False(raider.m_fleeIfNotAlerted);
                Assert.Equal(30f, Raider("Boar").m_viewRange);

                // A raider of a look-only (vanilla) raid.
                RaidGroup.SimOnlyLookOnly();
                RaidGroup.TestSwitch = 1;
                GarnoTia.RaidGuard.TestAllowName = n => n == "test_vanilla";
                RandomEvent v = Raid("test_vanilla", 0f);
                rs.SetRandomEvent(v, v.m_pos);
                MonsterAI vanilla = Raider("Greydwarf");
                Assert.Equal(2, RaidAI.Mode(vanilla));
                Assert.Equal(30f, vanilla.m_viewRange);
            }
            finally
            {
                RaidPersist.TestEnabled = -1; RaidPersist.TestChase = -1; RaidPersist.TestPrPresent = -1; RaidPersist.TestExempt = -1;
                GarnoTia.RaidGuard.TestAllowName = null;
                RaidGroup.SimReal();
                rs.ResetRandomEvent();
                foreach (GameObject go in made) { RaidCircle.Kill(go); }
            }
        }

        // A raider marked while the rules were off gets its chase ranges once, from the game's AI step, when they are on.
        [Fact]
        public void LateRaiderChasesOnceTheRulesAreOn()
        {
            GameObject go = Spawn("Greydwarf", new Vector3(3f, 40f, 6f));
            MonsterAI m = go.GetComponent<MonsterAI>();
            try
            {
                RaidPersist.TestEnabled = 0; RaidPersist.TestChase = 1; RaidPersist.TestPrPresent = 0; RaidPersist.TestExempt = 1;
                m.m_viewRange = 30f; m.m_alertRange = 20f; m.m_maxChaseDistance = 100f;
                m.SetEventCreature(true);
                Assert.Equal(30f, m.m_viewRange);
                RaidPersist.TestEnabled = 1;
                StubEngine.Run(0.1f);
                Assert.Equal(new[] { 90f, 60f, 200f }, new[] { m.m_viewRange, m.m_alertRange, m.m_maxChaseDistance });
            }
            finally
            {
                RaidPersist.TestEnabled = -1; RaidPersist.TestChase = -1; RaidPersist.TestPrPresent = -1; RaidPersist.TestExempt = -1;
                RaidCircle.Kill(go);
            }
        }

        // Bigger raids drop less per raider, down to the floor.
        [Fact]
        public void RaidSizeScalesLoot()
        {
            Assert.Equal(1.2f, RaidSize.Factor(1), 3);
            Assert.Equal(0.76f, RaidSize.Factor(12), 3);
            Assert.Equal(0.2f, RaidSize.Factor(40), 3);
        }

        // A second raid starts only raid_min_distance from the running one and while fewer than max_concurrent_raids run.
        [Fact]
        public void SecondRaidNeedsDistanceAndRoom()
        {
            RandEventSystem rs = RandEventSystem.instance;
            float[] Running() { return RaidSpread.RunningOrSlot(rs).Select(r => r.m_pos.x).ToArray(); }
            try
            {
                RaidSpread.TestMulti = 1; RaidSpread.TestMinDistance = 300f; RaidSpread.TestMax = 2;
                rs.SetRandomEventByName("army_eikthyr", new Vector3(0f, 40f, 0f));

                int refusedNear = RaidSpread.RefusedNear;
                rs.SetRandomEventByName("wolves", new Vector3(100f, 40f, 0f));
                Assert.Equal(refusedNear + 1, RaidSpread.RefusedNear);
                Assert.Equal(new[] { 0f }, Running());

                rs.SetRandomEventByName("wolves", new Vector3(400f, 40f, 0f));
                Assert.Equal(new[] { 400f, 0f }, Running());

                int refusedMax = RaidSpread.RefusedMax;
                rs.SetRandomEventByName("army_theelder", new Vector3(900f, 40f, 0f));
                Assert.Equal(refusedMax + 1, RaidSpread.RefusedMax);
                Assert.Equal(new[] { 400f, 0f }, Running());

                // One raid at a time: the game's own rule, the new raid takes the slot.
                RaidSpread.TestMulti = 0;
                rs.SetRandomEventByName("army_theelder", new Vector3(900f, 40f, 0f));
                Assert.Equal("army_theelder", rs.GetCurrentRandomEvent().m_name);
            }
            finally
            {
                RaidSpread.TestMulti = -1; RaidSpread.TestMinDistance = -1f; RaidSpread.TestMax = -1;
                RaidSpread.Extras.Clear();
                rs.ResetRandomEvent();
            }
        }

        // The circle is scaled by event_range_mult when the raid starts, except for a look-only (vanilla) raid,
        // and raiders carry their raid's mode: the game's own start and event mark, through the attached patches.
        [Fact]
        public void RaidCircleScalesAndStampsRaiders()
        {
            RandEventSystem rs = RandEventSystem.instance;
            GameObject raider = null;
            try
            {
                rs.SetRandomEventByName("army_eikthyr", new Vector3(0f, 31f, 0f));
                RandomEvent a = rs.GetCurrentRandomEvent();
                Assert.Equal(120f, a.m_eventRange, 3);
                Assert.Equal(1.25f, RaidCircle.Rec(a, false).Mult, 3);
                raider = Spawn("Greydwarf", new Vector3(5f, 31f, 0f));
                MonsterAI m = raider.GetComponent<MonsterAI>();
                m.SetEventCreature(true);
                Assert.Equal(1, RaidAI.Mode(m));
                rs.ResetRandomEvent();

                // Only look-only players online: the game's own raid runs as captured, with its own circle.
                RaidGroup.SimOnlyLookOnly();
                RaidGroup.TestSwitch = 1;
                rs.SetRandomEventByName("army_eikthyr", new Vector3(0f, 31f, 0f));
                RandomEvent v = rs.GetCurrentRandomEvent();
                Assert.Equal(96f, v.m_eventRange, 3);
                Assert.True(RaidCircle.Rec(v, false).Vanilla);
                m.SetEventCreature(true);
                Assert.Equal(2, RaidAI.Mode(m));
                Assert.False(RaidAI.BreachFor(m));

                // Mixed company online: the full raid system.
                RaidGroup.SimMixed();
                Assert.False(RaidGroup.VanillaNow());
            }
            finally
            {
                RaidGroup.SimReal();
                rs.ResetRandomEvent();
                RaidCircle.Kill(raider);
            }
        }

        // All groups of a raid come from within direction_spread of its one bearing; three misses over water = a random side.
        [Fact]
        public void RaidGroupsComeFromOneBearing()
        {
            Player p = Player.m_localPlayer;
            RandomEvent ev = Raid("test_bearing", 0f);
            ev.m_pos = p.transform.position;
            System.Func<float, float, float> land = WorldGenerator.instance.m_height;
            try
            {
                RaidSpread.Extras.Add(ev);
                RaidCircle.Rec(ev, true).Bearing = 90f;
                var spawn = new SpawnSystem.SpawnData { m_spawnDistance = 40f };
                var players = new List<Player> { p };
                Assert.Equal(-1, RaidAI.OneBearing(null, spawn, players, out _, out _));

                RaidAI.InEventList = true;
                for (int i = 0; i < 200; i++)
                {
                    Assert.Equal(1, RaidAI.OneBearing(null, spawn, players, out Vector3 at, out Player who));
                    float a = Quaternion.LookRotation(at - p.transform.position).eulerAngles.y;
                    Assert.InRange(Mathf.DeltaAngle(90f, a), -15.01f, 15.01f);
                    Assert.Same(p, who);
                }

                WorldGenerator.instance.m_height = (x, z) => 0f;
                for (int i = 0; i < 3; i++) { Assert.Equal(0, RaidAI.OneBearing(null, spawn, players, out _, out _)); }
                Assert.Equal(-1, RaidAI.OneBearing(null, spawn, players, out _, out _));
            }
            finally
            {
                WorldGenerator.instance.m_height = land;
                RaidAI.InEventList = false;
                RaidSpread.Extras.Remove(ev);
            }
        }

        // The server's census: a pit whose tar was saved is sent in its shape, the others as starting pools; the
        // answer decodes to the same pits.
        [Fact]
        public void TarPitsRoundTripThroughTheAnswer()
        {
            ZoneSystem zs = ZoneSystem.instance;
            GameObject liquid = Spawn("TarLiquid", new Vector3(100f, 31f, 100f));
            try
            {
                LiquidVolume v = liquid.GetComponent<LiquidVolume>();
                for (int i = 0; i < 20; i++) { v.m_depth[i * 3] = 1f; }
                v.Save();
                zs.m_locationInstances[new Vector2i(90, 90)] = new ZoneSystem.LocationInstance { m_location = new ZoneSystem.ZoneLocation { m_prefabName = "TarPit1" }, m_position = new Vector3(102f, 31f, 99f) };
                zs.m_locationInstances[new Vector2i(91, 91)] = new ZoneSystem.LocationInstance { m_location = new ZoneSystem.ZoneLocation { m_prefabName = "TarPit2" }, m_position = new Vector3(-500f, 31f, 80f) };
                zs.m_locationInstances[new Vector2i(92, 92)] = new ZoneSystem.LocationInstance { m_location = new ZoneSystem.ZoneLocation { m_prefabName = "Runestone" }, m_position = new Vector3(0f, 31f, 0f) };

                TarMap.DropServerCache();
                List<TarPit> srv = TarMap.ServerPits();
                Assert.Equal(2, TarMap.SrvLocations);
                Assert.Equal(1, TarMap.SrvFlowed);
                Assert.Equal(1, TarMap.SrvPools);
                Assert.Equal(20, TarMap.WetCount(srv.Single(t => t.Flowed)));

                byte[] blob = TarMap.Encode(srv);
                List<TarPit> back = TarMap.DecodeAnswer(blob, TarMap.StartRadius());
                Assert.Equal(srv.Select(t => t.Hash + ":" + t.Flowed + ":" + t.Cx), back.Select(t => t.Hash + ":" + t.Flowed + ":" + t.Cx));
                Assert.True(blob.Length < TarMap.SrvRaw);
                // The pool is drawn with the receiver's radius.
                Assert.NotEqual(srv.Single(t => !t.Flowed).Hash, TarMap.DecodeAnswer(blob, 3f).Single(t => !t.Flowed).Hash);
            }
            finally
            {
                zs.m_locationInstances.Clear();
                TarMap.DropServerCache();
                RaidCircle.Kill(liquid);
            }
        }

        // The client asks, the server answers with its pits, and the map layer draws the explored ones between the
        // map and the pins, as the minimap updates each frame; zoomed far out, or switched off, nothing is drawn.
        [Fact]
        public void TarMapDrawsExploredPitsOnly()
        {
            // The world's own minimap (a test may leave Minimap.instance on a removed one).
            Minimap mm = Object.FindObjectOfType<Minimap>();
            ZoneSystem zs = ZoneSystem.instance;
            var made = new List<GameObject>();
            UnityEngine.UI.RawImage own = mm.m_mapImageLarge;
            float ownZoom = mm.m_largeZoom;
            try
            {
                zs.m_locationInstances[new Vector2i(70, 70)] = new ZoneSystem.LocationInstance { m_location = new ZoneSystem.ZoneLocation { m_prefabName = "TarPit1" }, m_position = new Vector3(100f, 31f, 100f) };
                zs.m_locationInstances[new Vector2i(71, 71)] = new ZoneSystem.LocationInstance { m_location = new ZoneSystem.ZoneLocation { m_prefabName = "TarPit3" }, m_position = new Vector3(3000f, 31f, 3000f) };
                var map = new GameObject("LargeMap", typeof(RectTransform));
                made.Add(map);
                map.transform.SetParent(mm.transform, false);
                new GameObject("SatelliteMap", typeof(RectTransform)).transform.SetParent(map.transform, false);
                mm.m_mapImageLarge = map.AddComponent<UnityEngine.UI.RawImage>();
                mm.m_mapImageLarge.rectTransform.sizeDelta = new Vector2(1000f, 1000f);
                // The big map's zoom and offset, which the map turns into the image's view round the pit.
                System.Action<float> zoom = mPerPx =>
                {
                    mm.m_largeZoom = mPerPx * 1000f / (mm.m_textureSize * mm.m_pixelSize);
                    mm.m_mapOffset = new Vector3(100f, 0f, 100f) - Player.m_localPlayer.transform.position;
                };
                zoom(0.5f);
                mm.SetMapMode(Minimap.MapMode.Large);
                mm.Explore(new Vector3(100f, 31f, 100f), 200f);
                TarMap.RegisterRpc();
                TarMap.DropServerCache();
                TarMap.Force = 1;
                TarMap.ResetClient();

                StubEngine.Frame();
                TarMap.Layer big = TarMap.s_layers[1];
                Assert.Equal(1, TarMap.Replies);
                Assert.Equal(2, TarMap.s_pits.Count);
                Assert.Equal(1, big.Drawn);
                Assert.Equal(0.5f, big.MPerPx, 3);
                TarPit a = TarMap.Near(TarMap.s_pits, 100f, 100f, 3f), b = TarMap.Near(TarMap.s_pits, 3000f, 3000f, 3f);
                Assert.True(a.Img[1].gameObject.activeSelf);
                Assert.Null(b.Img[1]);
                Assert.Equal(TarMap.WetCount(a), a.Tex.GetPixels32().Count(px => px.a > 128));
                // The pit's image sits over the pit's spot on the map: the map's centre.
                Assert.InRange(a.Img[1].transform.position.x - map.transform.position.x, -1f, 1f);
                Assert.Equal(1, big.Root.GetSiblingIndex());
                Assert.Equal(TarMap.LayerName, big.Root.name);

                zoom(TarMap.HideMPerPx() + 1f);
                StubEngine.Frame();
                Assert.Equal(0, big.Drawn);
                Assert.False(big.Root.gameObject.activeSelf);

                TarMap.Force = 0;
                TarMap.ResetClient();
                zoom(0.5f);
                StubEngine.Frame();
                Assert.Equal(0, TarMap.Replies + TarMap.s_pits.Count + big.Drawn);
            }
            finally
            {
                TarMap.Force = -1;
                TarMap.ResetClient();
                TarMap.DropServerCache();
                zs.m_locationInstances.Clear();
                mm.m_mapImageLarge = own;
                mm.m_largeZoom = ownZoom;
                mm.m_mapOffset = Vector3.zero;
                mm.SetMapMode(Minimap.MapMode.Small);
                System.Array.Clear(mm.m_explored, 0, mm.m_explored.Length);
                foreach (GameObject go in made) { Object.Destroy(go); }
            }
        }

        // The count lists: listed prefabs are counted per zone, with the pieces and their creators.
        [Fact]
        public void WorldCountTalliesListedObjectsByZone()
        {
            Balance bal = Balance.Local;
            int hash = "zalnenex_removed_mod_piece".GetStableHashCode();
            var zdos = new List<ZDO>();
            try
            {
                bal.CountHashes.Add(hash);
                foreach (float x in new[] { 10f, 20f, 200f })
                {
                    ZDO z = ZDOMan.instance.CreateNewZDO(new Vector3(x, 31f, 0f), hash);
                    if (x < 100f) { z.Set(ZDOVars.s_creator, 42L); }
                    zdos.Add(z);
                }
                WorldCount.Run(ZDOMan.instance, HarmonyLib.AccessTools.Field(typeof(ZDOMan), "m_objectsByID"));
                CountCell total = WorldCount.Totals[hash];
                Assert.Equal(3, total.N);
                Assert.Equal(2, total.Pieces);
                Assert.Equal(2, total.Zones);
                Assert.Equal(2, total.ByCreator[42L]);
                Assert.Equal(10f, total.MinX);
                Assert.Equal(200f, total.MaxX);
            }
            finally
            {
                bal.CountHashes.Remove(hash);
                foreach (ZDO z in zdos) { ZDOMan.instance.DestroyZDO(z); }
            }
        }

        // The scythe reaps the listed berry bushes; switched off, only the bushes it changed itself go back.
        [Fact]
        public void ScytheBerriesRevertOnlyTheirOwnChange()
        {
            var extra = Balance.Current.Extra;
            bool had = extra.TryGetValue("scythe", out Dictionary<string, string> sec);
            GameObject bush = Spawn("RaspberryBush", new Vector3(5f, 40f, 5f));
            try
            {
                extra["scythe"] = new Dictionary<string, string> { { "enabled", "true" } };
                ScytheBerries.Reapply();
                Assert.True(ZNetScene.instance.GetPrefab("RaspberryBush").GetComponent<Pickable>().m_harvestable);
                Assert.True(bush.GetComponent<Pickable>().m_harvestable);

                extra["scythe"]["enabled"] = "false";
                ScytheBerries.Reapply();
                Assert.False(bush.GetComponent<Pickable>().m_harvestable);
                Assert.False(ZNetScene.instance.GetPrefab("RaspberryBush").GetComponent<Pickable>().m_harvestable);
                Assert.True(ZNetScene.instance.GetPrefab("CloudberryBush").GetComponent<Pickable>().m_harvestable);
            }
            finally
            {
                if (had) { extra["scythe"] = sec; } else { extra.Remove("scythe"); }
                ScytheBerries.Reapply();
                Object.Destroy(bush);
            }
        }

        // In a war raid every side but the captain takes the lead side's level rule; other raids keep their own.
        [Fact]
        public void WarRaidSidesTakeTheLeadSidesLevels()
        {
            var extra = Balance.Current.Extra;
            bool had = extra.TryGetValue(WarStars.Sec, out Dictionary<string, string> sec);
            try
            {
                extra[WarStars.Sec] = new Dictionary<string, string> { { "war_raids", "test_war" } };
                WarStars.TestOn = 1;
                var lead = new SpawnSystem.SpawnData { m_name = "greydwarfs", m_prefab = ZNetScene.instance.GetPrefab("Greydwarf"), m_maxSpawned = 5, m_minLevel = 1, m_maxLevel = 3 };
                var side = new SpawnSystem.SpawnData { m_name = "boars", m_prefab = ZNetScene.instance.GetPrefab("Boar"), m_maxSpawned = 2, m_minLevel = 1, m_maxLevel = 1 };
                var captain = new SpawnSystem.SpawnData { m_name = "boar captain", m_prefab = ZNetScene.instance.GetPrefab("Boar"), m_maxSpawned = 9, m_maxLevel = 1 };
                var war = new RandomEvent { m_name = "test_war", m_spawn = new List<SpawnSystem.SpawnData> { side, lead, captain } };
                TalsaVan.StarCfg cfg = TalsaVan.StarCore.Cfg();

                Assert.Same(lead, WarStars.Lead(war.m_spawn));
                WarStars.Rule own = WarStars.Own(cfg, side, Vector3.zero), led = WarStars.Own(cfg, lead, Vector3.zero);
                Assert.NotEqual(own.Max, led.Max);
                Assert.Equal(led.Max, WarStars.For(cfg, war, side, Vector3.zero).Max);
                Assert.Equal(led.From, WarStars.For(cfg, war, side, Vector3.zero).From);
                Assert.Null(WarStars.For(cfg, war, captain, Vector3.zero));
                war.m_name = "test_peace";
                Assert.Null(WarStars.For(cfg, war, side, Vector3.zero));
            }
            finally
            {
                WarStars.TestOn = -1;
                if (had) { extra[WarStars.Sec] = sec; } else { extra.Remove(WarStars.Sec); }
            }
        }

        // ward_radius sets the ward prefab as the scene wakes and each ward as it wakes; a creator's own entry wins
        // on the ward's next status update; 0 = the game's own.
        [Fact]
        public void WardRadiusFollowsTheSettingAndTheCreator()
        {
            Balance bal = Balance.Current;
            float was = bal.WardRadius;
            var made = new List<GameObject>();
            try
            {
                PrivateArea prefab = ZNetScene.instance.GetPrefab("guard_stone").GetComponent<PrivateArea>();
                // From the start the prefab carries the balance's ward_radius; its own radius is remembered.
                Assert.Equal(25f, was);
                Assert.Equal(was, prefab.m_radius);
                Assert.Equal(32f, WardRadius.Own("guard_stone"));
                PrivateArea Ward(long creator)
                {
                    GameObject go = Spawn("guard_stone", new Vector3(made.Count * 50f, 40f, 0f));
                    made.Add(go);
                    go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, creator);
                    // The ward's own status update, which it repeats every second.
                    StubEngine.Frame();
                    return go.GetComponent<PrivateArea>();
                }
                bal.WardRadiusPlayers[42L] = 40f;
                PrivateArea mine = Ward(42L), other = Ward(7L);
                Assert.Equal(40f, mine.m_radius);
                Assert.Equal(40f, mine.m_areaMarker.m_radius);
                Assert.Equal(25f, other.m_radius);

                bal.WardRadius = 0f;
                bal.WardRadiusPlayers.Remove(42L);
                Assert.Equal(32f, Ward(42L).m_radius);
            }
            finally
            {
                bal.WardRadius = was;
                bal.WardRadiusPlayers.Remove(42L);
                foreach (GameObject go in made) { Object.Destroy(go); }
            }
        }

        // Look-only on: the server key is set and the open stretch is kept; off: the stretch is stored as an interval key
        // and the world is saved.
        [Fact]
        public void SeasonsLookOnlyKeepsItsStretchesAsKeys()
        {
            ZoneSystem zs = ZoneSystem.instance;
            try
            {
                int saves = ZNet.instance.m_saves;
                Assert.True(SeasonsLookOnly.ForceForTest(1));
                Assert.True(SeasonsLookOnly.Active);
                Assert.Contains(zs.GetGlobalKeys(), k => k.StartsWith(SeasonsLookOnly.StartPrefix));
                ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 600);
                Assert.True(SeasonsLookOnly.ForceForTest(0));
                Assert.False(SeasonsLookOnly.Active);
                Assert.Contains(zs.GetGlobalKeys(), k => k.StartsWith(SeasonsLookOnly.IntervalPrefix));
                Assert.DoesNotContain(zs.GetGlobalKeys(), k => k.StartsWith(SeasonsLookOnly.StartPrefix));
                Assert.True(ZNet.instance.m_saves > saves);
            }
            finally
            {
                SeasonsLookOnly.ForceForTest(-1);
                foreach (string k in zs.GetGlobalKeys()) { if (k.StartsWith(SeasonsLookOnly.KeyFamily)) { zs.RemoveGlobalKey(k); } }
            }
        }

        // The cleanup runs on a dedicated server, and on a local host only with allow_local_host.
        [Fact]
        public void CleanupRunsOnDedicatedServersOrWhenAllowed()
        {
            Balance bal = Balance.Local;
            bool was = bal.CleanupLocalHost;
            try
            {
                bal.CleanupLocalHost = false;
                Assert.False(ZDOMan_Update_WorldCleanup.ShouldRun(false, true, bal));
                Assert.True(ZDOMan_Update_WorldCleanup.ShouldRun(true, true, null));
                Assert.False(ZDOMan_Update_WorldCleanup.ShouldRun(true, false, null));
                Assert.False(ZDOMan_Update_WorldCleanup.ShouldRun(true, false, bal));
                bal.CleanupLocalHost = true;
                Assert.True(ZDOMan_Update_WorldCleanup.ShouldRun(true, false, bal));
            }
            finally { bal.CleanupLocalHost = was; }
        }
    }
}
