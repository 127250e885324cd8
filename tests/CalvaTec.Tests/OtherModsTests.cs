using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using PrireTo;
using SelvaVo;
using UnityEngine;
using Xunit;

namespace CalvaTec.Tests
{
    // Jobs that rest on what other mods' stand-ins and the game's do on their own: Seasons' winter ice floes, the
    // Lightkeeper's container window and fuelling, Shipyard's manager on the ships, and the fermenter's hover.
    [Collection("world")]
    public class OtherModsTests
    {
        private static int s_far;

        // The floes Seasons lays out when the zones around a far spot of flat ground at that height load in winter.
        private static List<GameObject> WinterFloes(float height)
        {
            Player p = Player.m_localPlayer;
            Vector3 was = p.transform.position;
            Func<float, float, float> land = WorldGenerator.instance.m_height;
            object state = AccessTools.Field(AccessTools.TypeByName("Seasons.Seasons"), "seasonState").GetValue(null);
            FieldInfo season = AccessTools.Field(state.GetType(), "m_season");
            object seasonWas = season.GetValue(state);
            var overrideSeason = (ConfigEntry<bool>)AccessTools.Field(AccessTools.TypeByName("Seasons.Seasons"), "overrideSeason").GetValue(null);
            Func<List<GameObject>> floes = () => UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).Where(g => g.name == "IceFloe").ToList();
            List<GameObject> before = floes();
            overrideSeason.Value = true;
            season.SetValue(state, Enum.ToObject(season.FieldType, 3));
            try
            {
                WorldGenerator.instance.m_height = (x, z) => height;
                p.transform.position = new Vector3(20000f + 1000f * ++s_far, 30f, 20000f);
                StubEngine.Run(0.1f);
                return floes().Except(before).ToList();
            }
            finally
            {
                p.transform.position = was;
                WorldGenerator.instance.m_height = land;
                season.SetValue(state, seasonWas);
                overrideSeason.Value = false;
            }
        }

        // Deep water (30 m): each zone that loads in winter gets Seasons' 3 floes times iceberg_count_mult 2.
        [Fact]
        public void DeepWinterZonesGetMoreFloes()
        {
            Balance.UseServer("[ocean]\niceberg_count_mult = 2\n");
            List<GameObject> floes = null;
            try
            {
                // The ocean settings are read again once 5 s have passed.
                StubEngine.Run(5.1f, 0.1f);
                floes = WinterFloes(0f);
                Assert.Equal(9, floes.GroupBy(f => ZoneSystem.GetZone(f.transform.position)).Count(g => g.Count() == 6));
            }
            finally
            {
                Balance.ResetToLocal();
                floes?.ForEach(UnityEngine.Object.Destroy);
            }
        }

        // A floe on 30 m of water is 1.5 times Seasons' depth factor (0.6) times its top size 2.5; on 20 m, Seasons' own.
        [Fact]
        public void DeepWaterFloesAreBigger()
        {
            List<GameObject> deep = WinterFloes(0f), shallow = WinterFloes(10f);
            try
            {
                Assert.NotEmpty(deep);
                Assert.All(deep, f => Assert.Equal(2.25f, f.transform.localScale.x, 3));
                Assert.NotEmpty(shallow);
                Assert.All(shallow, f => Assert.Equal(1f, f.transform.localScale.x, 3));
            }
            finally { deep.Concat(shallow).ToList().ForEach(UnityEngine.Object.Destroy); }
        }

        // lkopen from a host: the keeper's window marks it in use, so its own fuelling loop leaves it alone while
        // open; Wood goes into its first empty slot; closed and ours, or unowned, it fuels the fires, and owned by
        // another machine it does not.
        [Fact]
        public void LightkeeperOpenPassesFromTheHost()
        {
            string root = HostRun.NewRoot();
            File.WriteAllText(Path.Combine(root, "config", "QuanoVel.autotest.txt"), "lkopen\n");
            // Each line of input runs a second of frames; the script quits at its end.
            string output = HostRun.Run(root, string.Concat(Enumerable.Repeat("help\n", 200)));
            Assert.Contains("AUTOTEST: PASS lkopen: 4 one Wood moved into the open keeper", output);
            Assert.Contains("AUTOTEST: PASS lkopen: 5e keeper with no owner", output);
            Assert.Contains("AUTOTEST: script done, 0 FAIL", output);
            Directory.Delete(root, true);
        }

        // shipyardlookonly from the runner: a Karve from the scene carries Shipyard's upgrade manager, whose Health
        // upgrade raises its hull; look-only with shipyard_boosts off puts the vanilla Karve back, on keeps the upgrade.
        [Fact]
        public void ShipyardLookOnlyPassesFromTheRunner()
        {
            FieldInfo done = typeof(AutoTest).GetField("s_worldDone", BindingFlags.NonPublic | BindingFlags.Static);
            List<string> lines = SelvaVoTests.RunScript("shipyardlookonly\n", () => AutoTest.World(Player.m_localPlayer), () => (bool)done.GetValue(null), 60f);
            Assert.Contains(lines, l => l.StartsWith("PASS shipyardlookonly: ON + shipyard_boosts = true"));
            Assert.DoesNotContain(lines, l => l.StartsWith("FAIL "));
        }

        // A fermenting barrel under a roof shows the days left on its hover; one in the open does not.
        [Fact]
        public void FermenterUnderARoofShowsItsDaysLeft()
        {
            Player p = Player.m_localPlayer;
            Vector3 at = new Vector3(-650f, 40f, 650f);
            GameObject roofed = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("fermenter"), at, Quaternion.identity);
            GameObject open = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("fermenter"), at + Vector3.right * 10f, Quaternion.identity);
            var roof = new GameObject("woodwall");
            roof.layer = LayerMask.NameToLayer("piece");
            roof.AddComponent<BoxCollider>().size = new Vector3(2f, 0.2f, 2f);
            roof.transform.position = at + Vector3.up * 3f;
            try
            {
                ItemDrop.ItemData mead = p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("MeadBaseTasty"), 2);
                Assert.True(roofed.GetComponent<Fermenter>().UseItem(p, mead));
                Assert.True(open.GetComponent<Fermenter>().UseItem(p, mead));
                StubEngine.Run(0.1f);
                Assert.EndsWith("\nReady in <color=#8fd16a>2 days</color>", roofed.GetComponent<Fermenter>().GetHoverText());
                Assert.DoesNotContain("Ready in", open.GetComponent<Fermenter>().GetHoverText());
            }
            finally
            {
                ZNetScene.instance.Destroy(roofed);
                ZNetScene.instance.Destroy(open);
                UnityEngine.Object.Destroy(roof);
            }
        }
    }
}
