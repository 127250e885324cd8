/*
 * Runs the minimap's own non-public UpdateExplore through Traverse, with a 0.1 s step and the
 * local player, then reads back m_exploreRadius. Between runs it changes MapReveal's test hooks: a
 * fresh MapRevealCfg, an empty listed set, a fixed height, a ship flag and a night flag. The
 * expected radii (250, 50, 175, 175) are the values the checks assert for MapRevealCfg's defaults.
 * In finally the hooks are reset, and the minimap's radius, which every explore call overwrites,
 * is set back to the value read at the start.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // Self-test "mapreveal": through the minimap's own explore step, the radius grows with height, a
    // ship floor keeps its own radius, night cuts it, and a listed player keeps the game's radius.
    internal static class MapRevealTest
    {
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            Minimap mm = Minimap.instance;
            Player p = Player.m_localPlayer;
            if (mm == null || p == null)
            {
                skip("mapreveal", "needs the minimap and a local player");
                yield break;
            }
            float vanilla = mm.m_exploreRadius;
            bool was = MapReveal.TestOn;
            Func<float> explore = () =>
            {
                // Traverse is needed because UpdateExplore is not public, and the overload is
                // picked by its parameter types.
                Traverse.Create(mm).Method("UpdateExplore", new[] { typeof(float), typeof(Player) }).GetValue(0.1f, p);
                return mm.m_exploreRadius;
            };
            try
            {
                MapReveal.TestOn = true;
                // A fresh config makes the expected radii depend on MapRevealCfg's defaults, not
                // on the player's settings.
                MapReveal.TestCfg = new MapRevealCfg();
                MapReveal.TestListed = new System.Collections.Generic.HashSet<long>();
                MapReveal.TestY = 400f;
                float top = explore();
                check("mapreveal: 400 m up by day reveals 250 m", Mathf.Abs(top - 250f) < 0.5f, "radius " + top);
                MapReveal.TestY = 30f;
                float sea = explore();
                check("mapreveal: at sea level 50 m", Mathf.Abs(sea - 50f) < 0.5f, "radius " + sea);
                MapReveal.TestShip = true;
                float ship = explore();
                check("mapreveal: on a ship 175 m", Mathf.Abs(ship - 175f) < 0.5f, "radius " + ship);
                MapReveal.TestShip = false;
                MapReveal.TestY = 400f;
                MapReveal.TestNight = true;
                float night = explore();
                // Night at 400 m gives 250 cut by 30 %, which is 175.
                check("mapreveal: night cuts 30 %", Mathf.Abs(night - 175f) < 0.5f, "radius " + night);
                MapReveal.TestNight = false;
                // Adding the player's own ID puts the local player on the list.
                MapReveal.TestListed.Add(p.GetPlayerID());
                float listed = explore();
                // The check compares against MapReveal.VanillaRadius, not the radius saved before
                // the test.
                check("mapreveal: a listed player keeps the game's radius", Mathf.Abs(listed - MapReveal.VanillaRadius) < 0.5f, "radius " + listed + ", game's " + MapReveal.VanillaRadius);
            }
            finally
            {
                MapReveal.TestOn = was;
                MapReveal.TestCfg = null;
                MapReveal.TestListed = null;
                MapReveal.TestShip = MapReveal.TestNight = false;
                mm.m_exploreRadius = vanilla;
            }
            yield return null;
        }
    }
}
