/*
 * Runs a script-driven in-game test: steps come from a text file in the BepInEx config folder,
 * each line split into words, and the whole feature is on only while that file exists. A host
 * object that survives scene loads carries the coroutines. A watchdog closes menus and pauses
 * every second and quits the game once the run passes its real-time limit, while a menu watch
 * quits if the world part never starts. Pass, Fail and Skip count and log each result for the
 * closing summary line. Helpers place a free-fly camera, spawn and remove prefabs, hop the player
 * onto dry land, and sample creature drop lists against expected ranges.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using PrireTo;
using HarmonyLib;
using UnityEngine;

namespace SelvaVo
{
    // A test script, not a mod change - it only runs when
    // BepInEx/config/QuanoVel.autotest.txt exists.
    static partial class AutoTest
    {
        const string AsCapeD = "CapeDeerHide";
        const string AsCapeT = "CapeTrollHide";
        static bool s_menuDone;
        static bool s_worldDone;
        /// <summary>
        /// Read by MenuWatch: if this is still false 420 s after that watch starts, the run is
        /// failed and the game quits.
        /// </summary>
        static bool s_worldStarted;
        static Vector3 s_found;
        static bool s_haveFound;
        /// <summary>
        /// Result tallies for the summary line. s_closed totals what the watchdog shut. s_hop
        /// carries Hop's heading from call to call, so each attempt turns a further 60 degrees.
        /// </summary>
        static int s_pass, s_fail, s_skip, s_closed, s_hop;
        /// <summary>
        /// Real-time mark that the watchdog measures the whole-run limit from.
        /// </summary>
        static float s_scriptStart;
        /// <summary>
        /// Default per-step limit in seconds; zero or less makes StepLimit fall back to 120.
        /// </summary>
        static float s_stepLimit;
        static RunnerHost s_host;
        // When set, the watchdog leaves the Inventory page up instead of closing it.
        internal static bool KeepInventory;
        static GameObject s_hearthWatched;
        static GameObject s_projPrefab;
        static GameObject s_cinderPrefab;
        static bool s_poolsKnown;
        static Vector3 s_lineDir;
        static GameObject s_sailShip;

        internal static string ScriptPath =>
            Path.Combine(Paths.ConfigPath, "QuanoVel.autotest.txt");
        /// <summary>
        /// Checked on every read, so creating or deleting the file changes the answer without a
        /// restart.
        /// </summary>
        internal static bool Enabled => File.Exists(ScriptPath);
        static string OutDir => Path.Combine(Paths.ConfigPath, "ZalneNex-autotest");

        /// <summary>
        /// Every message goes to the plugin's logger at warning level with a fixed prefix, so test
        /// output can be picked out of the log.
        /// </summary>
        internal static void Log(string m) =>
            AlbeVik.TerrainSmoothPlugin.Log.LogWarning("AUTOTEST: " + m);
        static void Pass(string name, string detail) { s_pass++; Log("PASS " + name + ": " + detail); }
        static void Fail(string name, string detail) { s_fail++; Log("FAIL " + name + ": " + detail); }
        static void Skip(string name, string detail) { s_skip++; Log("SKIP " + name + ": " + detail); }
        /// <summary>
        /// Records one pass or fail and hands the condition back, so callers can branch on the same
        /// result they logged.
        /// </summary>
        static bool Check(string name, bool ok, string detail)
        {
            if (ok) Pass(name, detail); else Fail(name, detail);
            return ok;
        }
        /// <summary>
        /// Invariant culture keeps the decimal point a dot on any system locale; N(3.14159f) gives
        /// "3.1".
        /// </summary>
        static string N(float f, string fmt = "0.0") => f.ToString(fmt, CultureInfo.InvariantCulture);

        // Keeps the host alive ACROSS world entry.
        internal static MonoBehaviour Host()
        {
            // Unity's overloaded null check also catches a host whose GameObject was destroyed, so
            // a fresh one is made then; otherwise the same host is reused.
            if (s_host == null)
            {
                var go = new GameObject("ZalneNex_AutoTestHost");
                // Without this, the scene change on world load would destroy the host and stop
                // every coroutine running on it.
                UnityEngine.Object.DontDestroyOnLoad(go);
                s_host = go.AddComponent<RunnerHost>();
            }
            return s_host;
        }

        /// <summary>
        /// Real-time waits ignore Time.timeScale, so they still run out while the game is paused or
        /// slowed.
        /// </summary>
        static WaitForSecondsRealtime Rt(float seconds) => new WaitForSecondsRealtime(seconds);

        /// <summary>
        /// C# iterator enumerators are IDisposable; disposing one runs its pending finally blocks.
        /// Any exception from that is swallowed so the caller can carry on.
        /// </summary>
        static void DisposeIt(IEnumerator e)
        {
            var d = e as IDisposable;
            if (d != null) { try { d.Dispose(); } catch (Exception) { } }
        }

        // Close the main menu and every open window or pause. Returns how many
        // things had to go.
        static int Clear()
        {
            // Each check sits in its own try, so one failing GUI lookup does not stop the rest; n
            // counts only what was actually closed or unpaused.
            int n = 0;
            try { if (global::Menu.instance != null && global::Menu.IsActive()) { global::Menu.instance.Hide(); n++; } } catch (Exception) { }
            try { if (!KeepInventory && InventoryGui.instance != null && InventoryGui.IsVisible()) { InventoryGui.instance.Hide(); n++; } } catch (Exception) { }
            try { if (StoreGui.instance != null && StoreGui.IsVisible()) { StoreGui.instance.Hide(); n++; } } catch (Exception) { }
            try { if (TextViewer.instance != null && TextViewer.instance.IsVisible()) { TextViewer.instance.Hide(); n++; } } catch (Exception) { }
            // The map is dropped to small mode rather than closed, and KeepMap lets a step leave
            // it open, as KeepInventory does for the inventory.
            try { if (!KeepMap && Minimap.instance != null && Minimap.IsOpen()) { Minimap.instance.SetMapMode(Minimap.MapMode.Small); n++; } } catch (Exception) { }
            try { if (UnifiedPopup.IsVisible()) { UnifiedPopup.Pop(); n++; } } catch (Exception) { }
            try { if (Game.IsPaused()) { Game.Unpause(); n++; } } catch (Exception) { }
            return n;
        }

        static System.Collections.IEnumerator Watchdog()
        {
            // Log lines are capped at 30 so a menu that keeps reopening does not flood the log,
            // but s_closed keeps counting past the cap.
            int logged = 0;
            for (; ; )
            {
                yield return Rt(1f);
                int closed = 0;
                try { closed = Clear(); } catch (Exception) { }
                if (closed > 0) { s_closed += closed; if (logged++ < 30) Log("watchdog closed " + closed + " open menu/pause (total " + s_closed + ")"); }
                // While the real time since s_scriptStart is within the limit the loop goes round
                // again; past it the run is failed, the summary is printed and the game quits.
                if (Time.realtimeSinceStartup - s_scriptStart <= s_scriptLimit) continue;
                Fail("script", "ran longer than the " + N(s_scriptLimit, "0") + " s real-time limit - quitting");
                Log("script done, " + s_fail + " FAIL, " + s_pass + " PASS, " + s_skip + " SKIP");
                Application.Quit();
                yield break;
            }
        }

        static System.Collections.IEnumerator MenuWatch()
        {
            // One-shot: a single 420 s real-time wait, then a single check.
            yield return Rt(420f);
            if (!s_worldStarted)
            {
                Fail("script", "the world script never started within 420 s of the main menu - quitting");
                Log("script done, " + s_fail + " FAIL, " + s_pass + " PASS, " + s_skip + " SKIP");
                Application.Quit();
            }
        }

        // The per-step limit. Most steps are a few seconds either way; the long ones
        // need the long leash or they are killed mid-step.
        static float StepLimit(string[] c)
        {
            // The default is s_stepLimit when positive, else 120 s. Unknown commands and any
            // failure (missing argument, unparsable number) fall through the catch to this
            // default.
            float d = s_stepLimit > 0f ? s_stepLimit : 120f;
            try
            {
                switch (c[0])
                {
                    // The limit follows the requested wait plus 30 s of slack: "wait 45" gives 75
                    // s. Likewise "sparktest a 60" gives 150 s.
                    case "wait": return F(c[1]) + 30f;
                    case "sparktest": return F(c[2]) + 90f;
                    case "sparkrate": return 480f;
                    case "sparkproj": return 150f;
                    case "sparkwall": return 120f;
                    case "sparknokey": return 150f;
                    case "bosstest": return 150f;
                    case "droptest": case "dropitem": return 240f;
                    case "drops": return 300f;
                    case "placetest": return 480f;
                    case "watercost": return 300f;
                    case "restoretest": return 1200f;
                    case "passengertest": return 180f;
                    case "doorwards": return 90f;
                    case "gridcam": return 120f;
                    case "wardradius": return 150f;
                    case "sailtest":
                        // Any argument after "sailtest" halves the leash from 1800 s to 900 s.
                        return c.Length > 1 ? 900f : 1800f;
                    case "seasonslook": return 480f;
                    case "seasonslookkeys": return 60f;
                    case "cropswitch": return 600f;
                    case "targetdump": return 60f;
                    case "lightkeeperfires": return 240f;
                    case "craftybox": return 120f;
                    case "berryswitch": return 300f;
                    case "quickstacklk": return 150f;
                    case "ladderview": return 120f;
                    case "breedingseasons": return 120f;
                    case "doorcategory": return 60f;
                    case "heavygatewood": return 60f;
                    case "heavygateview": return 120f;
                    case "fencesizes": return 120f;
                    case "fenceview": return 120f;
                    case "grandgates": return 240f;
                    case "grandgateview": return 300f;
                    case "gategap": return 120f;
                    case "gatescan": return 120f;
                    case "seamtest": return 600f;
                    case "seamscan": return 60f;
                    case "firesmoke": return 360f;
                    case "smallpickables": return 300f;
                    case "beam67": return 60f;
                    case "beamview": return 120f;
                    case "modlabels": return 120f;
                    case "harvestradius": return 60f;
                    case "woodresin": return 120f;
                    case "lkfuel": return 60f;
                    case "tarfuel": return 180f;
                    case "archtab": return 60f;
                    case "archtabshot": return 60f;
                    case "floatingpickables": return 240f;
                    case "lkhover": return 30f;
                    case "atmsquare": return 180f;
                    case "squareview": return 120f;
                    case "surtlingfire": return 150f;
                    case "fireall": return 240f;
                    case "noashcrops": return 60f;
                    case "raidcircle": return 60f;
                    case "raidcustom": return 30f;
                    case "raidbreach": return 180f;
                    case "raidbearing": return 30f;
                    case "raidpath": return 30f;
                    case "atm16offset": return 60f;
                    case "squaremarker": return 300f;
                    case "brushmemory": return 90f;
                    case "mapreveal": return 60f;
                    case "mappins": return 30f;
                    case "wispmap": return 30f;
                    // Each creature's wall time, and the search for a strip around it.
                    case "climbtest": return IxteVel.ClimbTest.Prefabs.Length * IxteVel.ClimbTest.Wait + 120f;
                    case "keybinds": return 60f;
                    case "raidpersist": return 125f;
                    case "exempttrees": return 45f;
                    case "armorstandmulti": return 60f;
                    case "pathspeed": return 60f;
                    case "planbuild": return 60f;
                    case "planbuildtiers": return 60f;
                    case "mapitem": return 60f;
                    case "cultivator4x4": return 240f;
                    case "weaponsets": return 30f;
                    case "autoshield": return 30f;
                    case "hearthwear": return 90f;
                    case "raidgroup": return 60f;
                    case "hammermerge": return 60f;
                    case "autofeed": return 420f;
                    case "portalblock": return 30f;
                    case "shipzoom": return 240f;
                    case "modlabel": return 30f;
                    case "loadingart": return 30f;
                    case "seamflat": return 360f;
                    case "lkopen": return 240f;
                    case "ladder6test": return 600f;
                    case "armorstandswap": return 420f;
                    case "exemptcheck": return 30f;
                    case "norespawn": return 120f;
                    case "multiraid": return 600f;
                    case "drunk": return 360f;
                    case "funDrinks": case "fundrinks": return 1000f;
                    case "immersion": return 300f;
                    case "immersionexclude": return 240f;
                    case "goto": case "gotofound": return 90f;
                    case "shot": return 40f;
                    case "hop": return 90f;
                    default: break;
                }
            }
            catch (Exception) { }
            return d;
        }

        static List<string[]> Script()
        {
            var steps = new List<string[]>();
            // The file is read again on every call, so edits take effect the next time the script
            // is loaded.
            foreach (var raw in File.ReadAllLines(ScriptPath))
            {
                string l = raw.Trim();
                if (l.Length == 0 || l.StartsWith("#")) continue;
                // Splitting on spaces and tabs with empty entries removed turns "wait   5" into
                // {"wait", "5"}. The first word is the command name StepLimit switches on.
                steps.Add(l.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
            }
            return steps;
        }

        /// <summary>
        /// Parses with the invariant culture so "1.5" reads the same on any locale. It throws on
        /// bad input, which StepLimit catches.
        /// </summary>
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        static string[] TailOf(string[] c, int from)
        {
            // A start index at or past the end yields an empty array rather than null, so callers
            // can iterate it directly.
            if (c.Length <= from) return new string[0];
            var tail = new string[c.Length - from];
            // Example: {"droptest", "Boar", "2", "100", "X:10-20"} from index 4 gives {"X:10-20"}.
            Array.Copy(c, from, tail, 0, tail.Length);
            return tail;
        }

        // Ground height at (x, z), never below the water level.
        static float Ground(float x, float z)
        {
            // Height is sampled from 500 m up. Without ZoneSystem both ground and water fall back
            // to 30, and ground at 25 with water at 30 returns 30.
            float g = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(new Vector3(x, 500f, z)) : 30f;
            return Mathf.Max(g, ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f);
        }

        // Put the game camera in free-fly at pos, looking along yaw/pitch.
        static void SetCam(Vector3 pos, float yaw, float pitch)
        {
            var cam = GameCamera.instance;
            if (cam == null) return;
            // The camera's private fields are reached through AccessTools reflection.
            // ToggleFreeFly flips the state, so it is called only when free-fly is off.
            FieldInfo freeFly = AccessTools.Field(typeof(GameCamera), "m_freeFly");
            if (!(bool)freeFly.GetValue(cam)) cam.ToggleFreeFly();
            AccessTools.Field(typeof(GameCamera), "m_freeFlyYaw").SetValue(cam, yaw);
            AccessTools.Field(typeof(GameCamera), "m_freeFlyPitch").SetValue(cam, pitch);
            FieldInfo vel = AccessTools.Field(typeof(GameCamera), "m_freeFlyVel");
            // Clearing the free-fly velocity stops leftover motion from drifting the camera away
            // from pos; the field is set only if it was found.
            if (vel != null) vel.SetValue(cam, Vector3.zero);
            cam.transform.position = pos;
        }

        static void CamOff()
        {
            // Free-fly is turned off only if it is on, because the toggle would otherwise switch
            // it on. Any failure is swallowed.
            try
            {
                var cam = GameCamera.instance;
                FieldInfo freeFly = AccessTools.Field(typeof(GameCamera), "m_freeFly");
                if (cam != null && freeFly != null && (bool)freeFly.GetValue(cam)) cam.ToggleFreeFly();
            }
            catch (Exception) { }
        }

        static GameObject SpawnAt(string prefab, Vector3 pos)
        {
            var zs = ZNetScene.instance;
            var p = zs != null ? zs.GetPrefab(prefab) : null;
            // A missing prefab is logged and null returned, so callers must check before use.
            if (p == null) { Log("no prefab " + prefab); return null; }
            // Instantiated with identity rotation at pos.
            return UnityEngine.Object.Instantiate(p, pos, Quaternion.identity);
        }

        static void Kill(GameObject go)
        {
            if (go == null) return;
            var z = go.GetComponent<ZNetView>();
            // A networked object is claimed first if another peer owns it, then removed through
            // ZNetScene. Anything without a valid view is destroyed as a plain Unity object.
            if (z != null && z.IsValid()) { if (!z.IsOwner()) z.ClaimOwnership(); ZNetScene.instance.Destroy(go); }
            else UnityEngine.Object.Destroy(go);
        }

        static void FreezeAi(GameObject go)
        {
            // Every BaseAI on the object and its children is disabled, which stops their AI
            // updates from moving the spawned creature.
            try { foreach (var b in go.GetComponentsInChildren<BaseAI>()) b.enabled = false; }
            catch (Exception) { }
        }

        // The player's forward, flattened to the horizontal.
        static Vector3 Fwd(Player p)
        {
            var f = p.transform.forward;
            f.y = 0f;
            // When looking almost straight up or down the flattened vector is close to zero, so
            // world forward is used instead of normalizing it.
            return f.sqrMagnitude < 0.01f ? Vector3.forward : f.normalized;
        }

        // Teleport through Character.TeleportTo, trying up to six headings for dry land.
        static System.Collections.IEnumerator Hop(float dist)
        {
            var p = Player.m_localPlayer;
            // Without a player, world generator or zone system the hop does nothing.
            if (p == null || WorldGenerator.instance == null || ZoneSystem.instance == null) yield break;
            for (int i = 0; i < 6; i++)
            {
                s_hop++;
                // s_hop is bumped before use, so the first hop ever heads 60 degrees and later
                // attempts and calls keep turning. Six tries cover the full circle.
                Vector3 dir = Quaternion.Euler(0f, 60f * s_hop, 0f) * Vector3.forward;
                Vector3 to = p.transform.position + dir * dist;
                // Height comes from the world generator, so the target zone need not be loaded.
                // Points less than 1 m above the water are skipped.
                float y = WorldGenerator.instance.GetHeight(to.x, to.z);
                if (y < ZoneSystem.instance.m_waterLevel + 1f) continue;
                p.TeleportTo(new Vector3(to.x, y + 2f, to.z), p.transform.rotation, true);
                yield return Rt(1f);
                // wait for the zoomed region to actually land
                float t = 0f;
                // Waits up to 30 s for the teleport to end, then up to 10 s to touch ground, then
                // 1.5 s to settle before logging where the player landed.
                while (p != null && p.IsTeleporting() && t < 30f) { t += 0.5f; yield return Rt(0.5f); }
                t = 0f;
                while (p != null && !p.IsOnGround() && t < 10f) { t += 0.25f; yield return Rt(0.25f); }
                yield return Rt(1.5f);
                Log("hop " + N(dist, "0") + " m to " + p.transform.position.ToString("F0"));
                yield break;
            }
            // Reached only when all six headings ended over water.
            Log("hop: no dry land " + N(dist, "0") + " m away on any heading");
        }

        static System.Collections.Generic.List<DropExpect> ParseExpect(string[] tokens)
        {
            var list = new System.Collections.Generic.List<DropExpect>();
            if (tokens == null) return list;
            foreach (string t in tokens)
            {
                // A ':' token checks the percentage of kills; without one, '@' checks the average
                // amount per kill. ':' is looked for first.
                int colon = t.IndexOf(':');
                bool percent = true;
                if (colon < 0) { colon = t.IndexOf('@'); percent = false; }
                // A missing separator, or one at the very start (empty name), fails that token and
                // skips it.
                if (colon <= 0) { Fail("droptest", "bad expectation '" + t + "' (use item:minPct-maxPct or item@minAvg-maxAvg)"); continue; }
                var d = new DropExpect();
                d.Raw = t;
                d.Percent = percent;
                d.Name = t.Substring(0, colon);
                // a trailing '*' wildcards the tail of the name
                if (d.Name.EndsWith("*")) { d.Wild = true; d.Name = d.Name.Substring(0, d.Name.Length - 1); }
                string[] range = t.Substring(colon + 1).Split('-');
                d.Min = F(range[0]);
                // A single number sets both bounds. "Coins:20-40" expects Coins in 20 to 40
                // percent of kills; "Trophy*@1" expects an average of exactly 1 from any name
                // starting with "Trophy".
                d.Max = range.Length > 1 ? F(range[1]) : d.Min;
                list.Add(d);
            }
            return list;
        }

        static void DropTest(string prefab, int level, int n, string[] expectTokens)
        {
            var player = Player.m_localPlayer;
            var expect = ParseExpect(expectTokens);
            // Spawned 300 m above the player. GenerateDropList is then rolled n times on this one
            // creature rather than killing it n times.
            GameObject go = SpawnAt(prefab, player.transform.position + Vector3.up * 300f);
            if (go == null) { Fail("droptest " + prefab, "no such prefab"); return; }
            try
            {
                var ch = go.GetComponent<Character>();
                if (ch != null) ch.SetLevel(level);
                var cd = go.GetComponent<CharacterDrop>();
                // With no CharacterDrop only the log line is written unless expectations were
                // given, in which case that is a fail.
                if (cd == null) { Log("droptest " + prefab + ": no CharacterDrop"); if (expect.Count > 0) Fail("droptest " + prefab, "no CharacterDrop to test"); return; }
                var totals = new System.Collections.Generic.Dictionary<string, int>();
                var kills = new System.Collections.Generic.Dictionary<string, int>();
                int k;
                for (k = 0; k < n; k++)
                {
                    // Per-roll flags are reset, so an item listed several times in one roll counts
                    // once toward hits while all its amounts still go into the sum.
                    foreach (var e in expect) { e.HitThisKill = false; e.AmountThisKill = 0f; }
                    foreach (var d in cd.GenerateDropList())
                    {
                        string nm = d.Key.name;
                        int tmp;
                        totals.TryGetValue(nm, out tmp); totals[nm] = tmp + d.Value;
                        kills.TryGetValue(nm, out tmp); kills[nm] = tmp + 1;
                        foreach (var e in expect) if (e.Matches(nm)) { e.HitThisKill = true; e.AmountThisKill += d.Value; }
                    }
                    // Folded in after each roll, so Hits counts rolls containing the item and Sum
                    // totals its amount across all rolls.
                    foreach (var e in expect) { if (e.HitThisKill) e.Hits++; e.Sum += e.AmountThisKill; }
                }
                var lines = new System.Collections.Generic.List<string>();
                foreach (var kv in totals)
                    lines.Add(kv.Key + " avg " + ((float)kv.Value / n).ToString("0.00", CultureInfo.InvariantCulture) +
                        " in " + (100f * kills[kv.Key] / n).ToString("0.0", CultureInfo.InvariantCulture) + "% of kills");
                // The level is printed minus one as stars, so level 1 shows as 0-star.
                Log("DROPTEST " + prefab + " " + (level - 1) + "-star x" + n + ": " + (lines.Count > 0 ? string.Join(" | ", lines.ToArray()) : "(no drops at all)"));
                foreach (var e in expect)
                {
                    // Percent mode: 37 hit rolls out of 100 measures 37.0, which passes "X:30-40".
                    // Average mode divides the summed amount by n.
                    float measured = e.Percent ? 100f * e.Hits / n : e.Sum / n;
                    // The 0.005 tolerance lets values that sit on a bound but carry float rounding
                    // still pass.
                    bool ok = measured >= e.Min - 0.005f && measured <= e.Max + 0.005f;
                    Check("droptest " + prefab + " " + e.Raw, ok,
                        (e.Percent ? "dropped in " + N(measured, "0.0") + "% of " + n + " kills" : "average " + N(measured, "0.00") + " per kill") +
                        ", expected " + N(e.Min, "0.##") + " to " + N(e.Max, "0.##"));
                }
            }
            finally { Kill(go); }
        }

        static void ExemptCheck()
        {
            if (ZNetScene.instance == null) { Fail("exemptcheck", "no ZNetScene"); return; }
            // A name counts only if its prefab exists and has both a Character and a
            // CharacterDrop.
            Func<string, bool> known = delegate (string n)
            {
                var pr = ZNetScene.instance.GetPrefab(n);
                return pr != null && pr.GetComponent<Character>() != null && pr.GetComponent<CharacterDrop>() != null;
            };
            // A control check: this name must be rejected, proving the lookup does not accept
            // every name.
            Check("exemptcheck: fail-first - a made-up name ('Cultist', the display name) is NOT a creature prefab", !known("Cultist"), "Cultist known " + known("Cultist"));
            foreach (string key in new string[] { "exempt_creatures", "vanilla_unless_raid" })
            {
                string raw = BalanceExtra.StrList("drop_rates", key, "");
                var good = new System.Collections.Generic.List<string>();
                var bad = new System.Collections.Generic.List<string>();
                // Each config value is read as a comma-separated list, and blank entries are
                // skipped.
                foreach (string part in raw.Split(','))
                {
                    string n = part.Trim();
                    if (n.Length == 0) continue;
                    if (known(n)) good.Add(n); else bad.Add(n);
                }
                // Passes only with no unknown names and at least one known, so an empty list
                // fails.
                Check("exemptcheck: every [drop_rates] " + key + " name is a creature prefab with drops",
                    bad.Count == 0 && good.Count > 0, good.Count + " known (" + string.Join(", ", good.ToArray()) + ")" + (bad.Count > 0 ? "; UNKNOWN: " + string.Join(", ", bad.ToArray()) : ""));
            }
        }

        static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<GameObject, int>> DropsOnce(
            CharacterDrop cd, out string err)
        {
            err = null;
            // One roll. On an exception err gets the type and message and null is returned, so a
            // caller can report the error and carry on; err stays null on success.
            try { return cd.GenerateDropList(); }
            catch (Exception e) { err = e.GetType().Name + ": " + e.Message; return null; }
        }

        static float DropsRate(float chance, bool noPseudo)
        {
            // Zero or negative chance gives 0. Above 0.3, or with noPseudo set, the chance itself
            // is used, capped at 1.
            if (chance <= 0f) return 0f;
            if (chance > 0.3f || noPseudo) return Mathf.Min(chance, 1f);
            // Otherwise limit = floor(2 / chance) + 2, and sum is 1 plus 1 through limit - 1. For
            // chance 0.25: limit = 10, sum = 1 + 45 = 46, rate = 10 / 46, about 0.217.
            int limit = (int)(1f / chance * 2f) + 2;
            double sum = 1d;
            for (int i = 1; i < limit; i++) sum += i;
            return (float)(limit / sum);
        }
    }
}
