/*
 * Checks that the capped star display really reaches the enemy HUD drawn by the Enhuddlement mod,
 * not just the mapping helper. A Greyling is spawned at level 5, and the drawn level text is read
 * twice: once normally and once with StarScaling_TwoStarDisplay.TestForce on. Then Shown is
 * checked for every raw star count from 0 to 4. Last, Apply is run twice on a level-3 Greyling's
 * vanilla icon pair. Results go out through the caller's check and skip callbacks, and TestForce
 * is set back to false at the end.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TalsaVan
{
    // F8 HUD test: the star ruleset is presentation-only, so it is proven
    // against the real enemy HUD, not just the mapping helper. Spawns a
    // frozen Greyling at level 5 and reads the star text Enhuddlement drew
    // above its head, once normally and once with the cap forced on, then
    // checks the vanilla star icons on a second Greyling.
    internal static class StarHudTest
    {
        /// <summary>
        /// Label passed to skip when the whole test cannot run.
        /// </summary>
        private const string Name = "starhud";

        // The text of the enemy HUD's LevelText object.
        private static string LevelText(UnityEngine.GameObject go)
        {
            if (go == null) { return null; }
            var c = go.GetComponent<Character>();
            var dict = s_huds.GetValue(EnemyHud.instance) as IDictionary;
            if (c == null || dict == null || !dict.Contains(c)) { return null; }
            var hud = dict[c];
            var gui = hud != null ? AccessTools.Field(hud.GetType(), "m_gui") : null;
            var root = gui != null ? gui.GetValue(hud) as GameObject : null;
            if (root == null) { return null; }
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name != "LevelText") { continue; }
                foreach (var comp in t.GetComponents<Component>())
                {
                    var p = comp != null ? comp.GetType().GetProperty("text") : null;
                    if (p != null && p.PropertyType == typeof(string)) { return p.GetValue(comp, null) as string; }
                }
            }
            return null;
        }

        /// <summary>
        /// Null if EnemyHud has no such field, and Run skips in that case before LevelText can
        /// dereference it.
        /// </summary>
        private static readonly FieldInfo s_huds = AccessTools.Field(typeof(EnemyHud), "m_huds");

        /// <summary>
        /// A coroutine. check takes a label, a pass flag and a detail string; skip takes a label
        /// and a reason.
        /// </summary>
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            // With no HUD mod, the patches being tested are not applied, so a result would mean
            // nothing.
            if (AccessTools.TypeByName("Enhuddlement.EnemyHudManager") == null)
            {
                skip(Name, "Enhuddlement is not installed in this profile");
                yield break;
            }
            var player = Player.m_localPlayer;
            if (player == null || EnemyHud.instance == null || s_huds == null)
            {
                skip(Name, "no player / EnemyHud");
                yield break;
            }
            // Read once so both expected strings are built from the symbol the HUD mod is
            // configured to draw.
            string sym = StarScaling_TwoStarDisplay.Symbol();
            string full = null, capped = null;

            // Pass 0: a normal player; pass 1: the cap forced on.
            for (int pass = 0; pass < 2; pass++)
            {
                // Pass 0 leaves the cap to the real player list; pass 1 forces it on.
                StarScaling_TwoStarDisplay.TestForce = pass == 1;
                // Four units in front of the player and half a unit up, so it spawns near enough
                // for the enemy HUD to show it.
                var go = StarTestUtil.Spawn("Greyling",
                    player.transform.position + player.transform.forward * 4f + Vector3.up * 0.5f);
                string text = null;
                try
                {
                    if (go == null) { skip(Name, "could not spawn a Greyling"); yield break; }
                    StarTestUtil.Freeze(go);
                    var ch = go.GetComponent<Character>();
                    // Stars are level minus one, so level 5 is 4 raw stars; capped, Shown(4) gives
                    // 2.
                    ch.SetLevel(5);
                }
                catch (Exception e) { log("starhud: setup failed: " + e.Message); }
                // Polls every 0.25 s for up to 40 tries, about 10 s, until the HUD has drawn the
                // text.
                for (int i = 0; i < 40 && text == null; i++) { yield return new WaitForSeconds(0.25f); text = LevelText(go); }
                if (pass == 0) { full = text; } else { capped = text; }
                StarTestUtil.Kill(go);
                yield return new WaitForSeconds(0.5f);
            }
            StarScaling_TwoStarDisplay.TestForce = false;

            // Pass 0 should show 4 symbols and pass 1 should show 2. A missing text is shown as
            // "(none)".
            check("starhud: fail-first - a normal player sees a 4-star Greyling's 4 stars (" + sym + " x4)",
                full == sym + sym + sym + sym, "text '" + (full ?? "(none)") + "'");
            check("starhud: Pim / Nell (a [seasons_look_only] player) see the same 4-star Greyling as 2 stars",
                capped == sym + sym, "text '" + (capped ?? "(none)") + "'");

            // Pure mapping, every raw star count, no spawning.
            int[] want = { 0, 0, 1, 1, 2 };
            // want is indexed by raw star count, matching Shown's 0-1 → 0, 2-3 → 1, 4 → 2.
            bool mapOk = true; string mapShow = "";
            for (int s = 0; s <= 4; s++)
            {
                int n = StarScaling_TwoStarDisplay.Shown(s);
                mapShow += s + "->" + n + " ";
                if (n != want[s]) { mapOk = false; }
            }
            check("starhud: Pim / Nell star mapping 0,1 = none / 2,3 = 1 / 4 = 2", mapOk, mapShow.Trim());

            // Vanilla star icons: a 2-star Greyling keeps its 2-star icon for
            // a normal player, then the capped reading swaps in the 1-star icon.
            var go2 = StarTestUtil.Spawn("Greyling",
                player.transform.position + player.transform.forward * 4f + Vector3.up * 0.5f);
            object hud = null;
            try
            {
                if (go2 != null)
                {
                    StarTestUtil.Freeze(go2);
                    // Two raw stars; capped, Shown(2) = 1, so only the 1-star icon (m_level2)
                    // should stay on.
                    go2.GetComponent<Character>().SetLevel(3);  // 2 stars
                }
            }
            catch (Exception e) { log("starhud: icon setup failed: " + e.Message); }
            // Same 10 s poll, but it keeps the HUD object itself, because Apply needs the icon
            // fields rather than the text.
            for (int i = 0; i < 40 && hud == null && go2 != null; i++)
            {
                yield return new WaitForSeconds(0.25f);
                var dict = s_huds.GetValue(EnemyHud.instance) as IDictionary;
                var c = go2 != null ? go2.GetComponent<Character>() : null;
                if (dict != null && c != null && dict.Contains(c)) { hud = dict[c]; }
            }
            var fHud = hud != null ? AccessTools.Field(hud.GetType(), "m_level2") : null;
            var fHud3 = hud != null ? AccessTools.Field(hud.GetType(), "m_level3") : null;
            var icon2 = fHud != null ? fHud.GetValue(hud) as RectTransform : null;
            var icon3 = fHud3 != null ? fHud3.GetValue(hud) as RectTransform : null;
            if (hud == null || icon2 == null || icon3 == null)
            {
                skip("starhud vanilla icons", "no health bar / star icons for the test Greyling");
            }
            else
            {
                // Force a known start: exactly the 2-star icon.
                icon2.gameObject.SetActive(false);
                icon3.gameObject.SetActive(true);

                StarScaling_TwoStarDisplay.TestForce = false;
                // With TestForce off, Apply changes nothing unless the local player is on the
                // look-only list, so failFirst should be false and both icons untouched.
                bool failFirst = StarScaling_TwoStarIcons.Apply(hud);
                bool off = icon2.gameObject.activeSelf, on = icon3.gameObject.activeSelf;

                StarScaling_TwoStarDisplay.TestForce = true;
                // Forced cap: Apply should turn m_level2 on and m_level3 off and report a change.
                bool cappedChanged = StarScaling_TwoStarIcons.Apply(hud);
                StarScaling_TwoStarDisplay.TestForce = false;

                check("starhud: vanilla star icons FAIL-FIRST - a normal player keeps the 2-star icon",
                    !failFirst && !off && on, "changed " + failFirst + ", 1-star " + off + ", 2-star " + on);
                check("starhud: vanilla star icons - Pim / Nell see the 2-star Greyling with the 1-star icon",
                    cappedChanged && icon2.gameObject.activeSelf && !icon3.gameObject.activeSelf,
                    "changed " + cappedChanged + ", 1-star " + icon2.gameObject.activeSelf + ", 2-star " + icon3.gameObject.activeSelf);
            }

            // Reset again, because the icon branch sets TestForce itself and the skip branch does
            // not.
            StarScaling_TwoStarDisplay.TestForce = false;
            StarTestUtil.Kill(go2);
        }
    }
}
