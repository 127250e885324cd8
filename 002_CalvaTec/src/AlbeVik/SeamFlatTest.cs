/*
 * Runs an in-game coroutine test that levels ground across a zone line, fires a lower-ground tool
 * beside it with a forced radius offset, and scans the line for a height gap. Run first checks the
 * reflected fields, the tool prefab and the seam-fix setting. Here searches around the player, and
 * if that fails, Candidates ranks distant spots from the world generator and the player is
 * teleported to each until Here accepts one. Snapshots from Atm16Test, Bases and Flatten give both
 * passes the same flat start: the first pass runs with Atm16.TestRaw set and the second without.
 * The offset fields, the ground and the player are restored on the normal path and again in
 * finally, which also covers the early yield break exits inside the try.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using PrireTo;
using AlbeVik;
using HarmonyLib;
using UnityEngine;

namespace AlbeVik
{
    /// Seam flatness through the tool path: a dry zone line clear of buildings is levelled, then 10
    /// LowerTerrain clicks 4 m from the line run with AdvancedTerrainModifiers' scroll offset
    /// (RadiusModifier.lastTotalDelta) at +8.5 m and its gate off - first with the raw path (must
    /// reproduce a saved gap), then again with the seam fix (no gap, the east patch got the 10
    /// operations). The ground, the radius fields and the player are put back afterwards.
    internal static class SeamFlatTest
    {
        /// <summary>
        /// Reflected TerrainComp bool array that marks which cells carry a height modification;
        /// Flatten sets it for every cell it writes. Run fails the test when this lookup is null.
        /// </summary>
        static readonly FieldInfo f_mod = AccessTools.Field(typeof(TerrainComp), "m_modifiedHeight");

        /// <summary>
        /// Cache from prefab hash to whether that prefab has a Piece component. BuiltNear fills it
        /// so each prefab is resolved through ZNetScene only once, and being static it keeps its
        /// entries across runs.
        /// </summary>
        static readonly Dictionary<int, bool> s_isPiece = new Dictionary<int, bool>();

        /// <summary>Per-snapshot ground base: patch height minus (level + smoothedLevel) at every point of the snapshot's grid.</summary>
        static List<float[]> Bases(List<Atm16Test.Snap> snaps)
        {
            // Produces one array per snapshot, in the same order as snaps, so Flatten can pair
            // bases[k] with snaps[k].
            List<float[]> outp = new List<float[]>();
            foreach (Atm16Test.Snap s in snaps)
            {
                int cnt = s.Hm.m_width;
                // A patch has m_width + 1 vertices per side, so m_width 64 gives 65 x 65 = 4225
                // entries.
                int size = cnt + 1;
                float[] b = new float[size * size];
                for (int gz = 0; gz <= cnt; gz++)
                {
                    for (int gx = 0; gx <= cnt; gx++)
                    {
                        int i = gz * size + gx;
                        // The base is the current height with the stored level and smoothed level
                        // taken out. Flatten can then solve for a level that reaches a target
                        // height. Cells past the end of the snapshot's level array get 0.
                        b[i] = i < s.Lv.Length ? s.Hm.GetHeight(gx, gz) - (s.Lv[i] + s.Sm[i]) : 0f;
                    }
                }
                outp.Add(b);
            }
            return outp;
        }

        /// <summary>Writes heights through the private targets of every snapshot cell within the square: the level becomes h0 - height - base, the smoothed level 0.</summary>
        static void Flatten(List<Atm16Test.Snap> snaps, List<float[]> bases,
            Vector3 c, float half, float h0)
        {
            for (int k = 0; k < snaps.Count; k++)
            {
                Atm16Test.Snap s = snaps[k];
                // The arrays are read from the live component, so the writes below change the
                // TerrainComp's own state and not a copy.
                float[] lv = Atm16Test.f_lv.GetValue(s.Tc) as float[];
                float[] sm = Atm16Test.f_sm.GetValue(s.Tc) as float[];
                bool[] mod = f_mod.GetValue(s.Tc) as bool[];
                // A patch whose reflected arrays are missing is left untouched and does not count
                // as changed.
                if (lv == null || sm == null || mod == null)
                {
                    continue;
                }
                int cnt = s.Hm.m_width;
                int size = cnt + 1;
                Vector3 at = s.Hm.transform.position;
                bool any = false;
                for (int gz = 0; gz <= cnt; gz++)
                {
                    for (int gx = 0; gx <= cnt; gx++)
                    {
                        // World position of vertex (gx, gz), measured from the patch centre. With
                        // cnt 64 and scale 1, gx 0 lies at at.x - 32 and gx 64 at at.x + 32.
                        float wx = at.x + (gx - cnt * 0.5f) * s.Hm.m_scale;
                        float wz = at.z + (gz - cnt * 0.5f) * s.Hm.m_scale;
                        // Only vertices inside the axis-aligned square of half-size half around c
                        // are written, edges included. With half 16 that is a 32 x 32 m square.
                        if (Mathf.Abs(wx - c.x) > half || Mathf.Abs(wz - c.z) > half)
                        {
                            continue;
                        }
                        int i = gz * size + gx;
                        // The level is chosen so that base + level equals h0 - at.y. It is then
                        // clamped to ±8 m, so base 10, at.y 0 and h0 30 gives t 20 but writes 8,
                        // and the cell stays below h0.
                        float t = h0 - at.y - bases[k][i];
                        lv[i] = Mathf.Clamp(t, -8f, 8f);
                        sm[i] = 0f;
                        mod[i] = true;
                        any = true;
                    }
                }
                // Only a patch that had a cell written gets its operation counter raised by one,
                // the save method called with false and its heightmap poked.
                if (any)
                {
                    Atm16Test.f_ops.SetValue(s.Tc, (int)Atm16Test.f_ops.GetValue(s.Tc) + 1);
                    Atm16Test.m_save.Invoke(s.Tc, new object[] { false });
                    s.Hm.Poke(1, false);
                }
            }
        }

        /// <summary>n tool strokes at the ground height of (x, z), 0.3 s apart.</summary>
        static IEnumerator Clicks(GameObject lower, float x, float z, int n)
        {
            for (int k = 0; k < n; k++)
            {
                // The ground height is sampled again before each stroke, because earlier strokes
                // lower the ground and each new one must sit on the current surface.
                Vector3 at = new Vector3(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)), z);
                UnityEngine.Object.Instantiate(lower, at, Quaternion.identity);
                // Realtime waits ignore the time scale, so 10 strokes take about 3 s of wall time.
                yield return new WaitForSecondsRealtime(0.3f);
            }
        }

        static string N(float f)
        {
            // Two decimals with the invariant culture, so log values use a period as the decimal
            // separator in any locale.
            return f.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Coroutine test. check reports a named pass or fail with detail, skip reports that the
        /// test could not apply, and log writes progress lines.
        /// </summary>
        internal static IEnumerator Run(Action<string> log,
            Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            Type tAdv = AccessTools.TypeByName("TerrainTools.Core.RadiusModifier");
            // lastTotalDelta is what ATM adds to the brush radius; RadiusToolIsInUse is its gate
            FieldInfo f_delta = tAdv != null ? AccessTools.Field(tAdv, "lastTotalDelta") : null;
            FieldInfo f_on = tAdv != null ? AccessTools.Field(tAdv, "RadiusToolIsInUse") : null;
            // Without the radius fields the offset cannot be forced, so the test is skipped rather
            // than failed.
            if (f_delta == null || f_on == null)
            {
                skip("seamflat", "AdvancedTerrainModifiers is not loaded (or its radius fields moved) - its scroll offset is the cause");
                yield break;
            }

            Player player = Player.m_localPlayer;
            GameObject lower = Atm16Test.ToolPrefab("lower_v2");
            string bad = null;
            // Only the first missing prerequisite is reported, and these count as failures, not
            // skips.
            if (player == null)
            {
                bad = "no local player";
            }
            else if (lower == null || lower.GetComponent<TerrainOp>() == null)
            {
                bad = "no lower_v2 tool prefab with a TerrainOp";
            }
            else if (ZoneSystem.instance == null || PrireTo.Balance.Current == null)
            {
                bad = "no ZoneSystem / balance";
            }
            else if (Atm16Test.f_lv == null || Atm16Test.f_sm == null || f_mod == null
                || Atm16Test.f_ops == null || Atm16Test.m_save == null)
            {
                bad = "TerrainComp members missing";
            }
            if (bad != null)
            {
                check("seamflat", false, bad);
                yield break;
            }
            // Pass two compares against the seam fix, so with the fix off there is nothing to
            // prove.
            if (!SeamFix.On)
            {
                skip("seamflat", "[terrain] seam_fix is off");
                yield break;
            }

            // Player pose, god mode and both offset fields are captured here so that every exit
            // path can put them back.
            float water = ZoneSystem.instance.m_waterLevel;
            Vector3 start = player.transform.position;
            Quaternion rot = player.transform.rotation;
            bool gmWas = player.InGodMode();
            float scrollWas = (float)f_delta.GetValue(null);
            bool onWas = (bool)f_on.GetValue(null);
            List<Atm16Test.Snap> snaps = null;
            bool found = false;
            float sx = 0f;
            float sz = 0f;
            float sh = 0f;
            // Here fills this array with x, z and the levelled height, in that order.
            float[] spot = new float[3];
            string why;
            found = Here(player.transform.position, water, spot, out why);
            log("seamflat: around the player: " + why);
            int hops = 0;

            if (!found)
            {
                string pre;
                // Up to 30 candidates, nearest first. Each costs a teleport and up to about 72 s
                // of waiting.
                List<Vector2> cands = Candidates(start, water, 30, out pre);
                log("seamflat: world-generator / saved-object pre-check: " + pre);
                foreach (Vector2 cand in cands)
                {
                    hops++;
                    // The hop lands 24 m west and 24 m south of the line, 2 m above the generator
                    // height, in god mode. This is the same offset the player stands at during the
                    // clicks.
                    Vector3 hop = new Vector3(cand.x - 24f, 0f, cand.y + 24f);
                    hop.y = WorldGenerator.instance.GetHeight(hop.x, hop.z) + 2f;
                    player.SetGodMode(true);
                    player.TeleportTo(hop, player.transform.rotation, true);
                    yield return new WaitForSecondsRealtime(1f);
                    float waited = 0f;
                    // Waits up to 30 s in 0.5 s steps while the teleport is in progress.
                    while (player != null && player.IsTeleporting() && waited < 30f)
                    {
                        waited += 0.5f;
                        yield return new WaitForSecondsRealtime(0.5f);
                    }
                    if (player == null)
                    {
                        // The player object is gone, so there is nothing left to restore.
                        yield break;
                    }
                    waited = 0f;
                    // The probe sits 4 m west of the line, where the clicks land, so the wait also
                    // covers that ground being queryable.
                    Vector3 probe = new Vector3(cand.x - 4f, 0f, cand.y);
                    float ground;
                    while (waited < 40f && (!AreaReady(new Vector2(cand.x, cand.y))
                        || !ZoneSystem.instance.GetGroundHeight(probe, out ground)))
                    {
                        waited += 0.5f;
                        yield return new WaitForSecondsRealtime(0.5f);
                    }
                    // Readiness is checked again because the loop also ends on its 40 s timeout.
                    if (!AreaReady(new Vector2(cand.x, cand.y)))
                    {
                        log("seamflat: hop " + hops + " to x " + N(cand.x) + ", z " + N(cand.y)
                            + ": the area was still not ready after 40 s (zones generating) - next");
                        continue;
                    }
                    yield return new WaitForSecondsRealtime(1f);
                    // Here searches 15 zone-line spots around the candidate, so the accepted spot
                    // may be a neighbouring one and not cand itself.
                    found = Here(new Vector3(cand.x, 0f, cand.y), water, spot, out why);
                    log("seamflat: hop " + hops + " to the zone line at x " + N(cand.x) + ", z " + N(cand.y)
                        + " (" + N(Vector2.Distance(cand, new Vector2(start.x, start.z))) + " m from the start, area ready after "
                        + N(waited) + " s): " + why);
                    if (found)
                    {
                        break;
                    }
                }
            }

            if (!found)
            {
                // Teleports back only if a hop moved the player away.
                if (hops > 0)
                {
                    player.TeleportTo(start, rot, true);
                    yield return new WaitForSecondsRealtime(1f);
                    float back = 0f;
                    while (player != null && player.IsTeleporting() && back < 30f)
                    {
                        back += 0.5f;
                        yield return new WaitForSecondsRealtime(0.5f);
                    }
                }
                if (player != null)
                {
                    player.SetGodMode(gmWas);
                }
                skip("seamflat", "no dry zone line clear of buildings by 30 m: around the player and at " + hops
                    + " candidates (reasons in the lines above)");
                yield break;
            }

            sx = spot[0];
            sz = spot[1];
            sh = spot[2];
            Vector3 line = new Vector3(sx, sh, sz);
            log("seamflat: zone line x = " + N(sx) + ", z " + N(sz) + ", levelled to " + N(sh) + " m");

            try
            {
                player.SetGodMode(true);
                ItemDrop.ItemData held = player.GetCurrentWeapon();
                if (held != null && player.InPlaceMode())
                {
                    player.UnequipItem(held, false);
                }
                // Stands the player at the same 24 m offset, 0.5 m above the ground. The position
                // is set directly because the area has already been checked.
                Vector3 stand = new Vector3(sx - 24f, 0f, sz + 24f);
                stand.y = ZoneSystem.instance.GetGroundHeight(stand) + 0.5f;
                player.transform.position = stand;
                yield return new WaitForSecondsRealtime(2f);

                snaps = Atm16Test.Take(line, 26f);
                // The zone line runs between patches, so fewer than two patches cannot show a
                // seam.
                if (snaps.Count < 2)
                {
                    check("seamflat", false, "only " + snaps.Count + " ground patch(es) loaded around the line");
                    yield break;
                }
                string notReady = PatchesReady(snaps, line);
                if (notReady != null)
                {
                    // Clearing snaps before the ground is touched keeps finally from restoring and
                    // re-checking ground that never changed.
                    snaps = null;
                    skip("seamflat", "the ground patches are not ready: " + notReady);
                    yield break;
                }
                List<float[]> bases = Bases(snaps);
                // Levels a 32 x 32 m square centred on the line to sh, the height rounded to 0.5
                // m.
                Flatten(snaps, bases, line, 16f, sh);
                yield return new WaitForSecondsRealtime(1f);

                // Control scan before any tool use. A gap here would mean the levelling itself
                // left a step, so the later passes would prove nothing.
                SeamResult control = SeamScan.Scan(line, 20f);
                check("seamflat: control - the levelled spot has no seam gap (saved < 1 cm)",
                    control.Points > 0 && control.MaxSaved < 0.01f, control.Text());
                // The east patch is looked up 4 m east of the line while the clicks land 4 m west
                // of it. Its operation count therefore shows whether the brush reached across the
                // line.
                TerrainComp east = TerrainComp.FindTerrainCompiler(new Vector3(sx + 4f, sh, sz));

                // pass 1: raw path, must reproduce the gap
                Atm16.TestRaw = true;
                // The gate is turned off and an 8.5 m offset forced, the state in which the gap is
                // expected with the raw path.
                f_on.SetValue(null, false);
                f_delta.SetValue(null, 8.5f);
                int opsRaw = SeamScan.Operations(east);
                IEnumerator clicks = Clicks(lower, sx - 4f, sz, 10);
                while (clicks.MoveNext())
                {
                    yield return clicks.Current;
                }
                // The offset and raw flag are reset as soon as the clicks end, so the scan and
                // restore run without them.
                f_delta.SetValue(null, 0f);
                Atm16.TestRaw = false;
                yield return new WaitForSecondsRealtime(1f);

                SeamResult raw = SeamScan.Scan(line, 20f);
                // A saved gap over 0.5 m counts as reproduced, and the final check requires it, so
                // a non-reproducing pass 1 also fails pass 2.
                bool reproduced = raw.MaxSaved > 0.5f;
                check("seamflat: FAIL-FIRST A - search at the tool's own 1.5 m, ATM +8.5 m, 10 Lower ground 4 m from the line: a saved rip > 0.5 m"
                    + (reproduced ? "" : " - INVALID: not reproduced, so the fixed pass proves nothing"),
                    reproduced, raw.Text() + "; east patch operations " + opsRaw + " -> " + SeamScan.Operations(east));
                // The snapshots are restored and the square levelled again, so pass 2 starts from
                // the same ground as pass 1. Any restore failure is carried into the final check.
                int restoreFailed = Atm16Test.Restore(snaps);
                yield return new WaitForSecondsRealtime(1f);

                Flatten(snaps, bases, line, 16f, sh);
                yield return new WaitForSecondsRealtime(1f);

                // pass 2: the same clicks with the seam fix
                f_on.SetValue(null, false);
                f_delta.SetValue(null, 8.5f);
                int opsFrom = SeamScan.Operations(east);
                clicks = Clicks(lower, sx - 4f, sz, 10);
                while (clicks.MoveNext())
                {
                    yield return clicks.Current;
                }
                f_delta.SetValue(null, 0f);
                int opsTo = SeamScan.Operations(east);
                yield return new WaitForSecondsRealtime(1f);

                SeamResult fixedScan = SeamScan.Scan(line, 20f);
                // Pass two succeeds only if pass one reproduced, the restore wrote every patch,
                // the saved gap stays under 1 cm and the east patch gained at least 10 operations,
                // one per click.
                check("seamflat: FIXED - the same 10 clicks with the seam fix: no saved gap over 1 cm, the east patch got the 10 operations",
                    reproduced && restoreFailed == 0 && fixedScan.MaxSaved < 0.01f && opsTo - opsFrom >= 10,
                    fixedScan.Text() + "; east patch operations " + opsFrom + " -> " + opsTo + "; last search "
                    + N(Atm16.LastSearch) + " m (Awake passed " + N(Atm16.LastPassed) + ")");

                f_delta.SetValue(null, scrollWas);
                f_on.SetValue(null, onWas);
                int failed = Atm16Test.Restore(snaps);
                int differ = Atm16Test.Differ(snaps);
                // Nulling snaps after this restore keeps finally from restoring and reporting the
                // ground a second time.
                snaps = null;
                check("seamflat: ground put back", failed == 0 && differ == 0,
                    failed + " patch(es) failed to write, " + differ + " cell(s) differ from the snapshot");

                // A far-away player is teleported and waited for here. A nearby one is moved back
                // directly in finally.
                if (Vector3.Distance(player.transform.position, start) > 60f)
                {
                    player.TeleportTo(start, rot, true);
                    yield return new WaitForSecondsRealtime(1f);
                    float back = 0f;
                    while (player != null && player.IsTeleporting() && back < 30f)
                    {
                        back += 0.5f;
                        yield return new WaitForSecondsRealtime(0.5f);
                    }
                    yield return new WaitForSecondsRealtime(2f);
                }
            }
            finally
            {
                // Runs on every exit from the try, including each yield break, so the raw flag and
                // offset fields never stay forced.
                Atm16.TestRaw = false;
                f_delta.SetValue(null, scrollWas);
                f_on.SetValue(null, onWas);
                // snaps is non-null here only when the try left after Flatten could have changed
                // the ground without reaching the restore at its end.
                if (snaps != null)
                {
                    int failed = Atm16Test.Restore(snaps);
                    int differ = Atm16Test.Differ(snaps);
                    check("seamflat: ground put back", failed == 0 && differ == 0,
                        failed + " patch(es) failed to write, " + differ + " cell(s) differ from the snapshot");
                }
                // Any exception while moving the player back is caught and dropped, so the
                // remaining cleanup above it stands.
                try
                {
                    if (Vector3.Distance(player.transform.position, start) > 60f)
                    {
                        player.TeleportTo(start, rot, true);
                    }
                    else
                    {
                        player.transform.position = start;
                    }
                    player.SetGodMode(gmWas);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>Looks for a dry zone line spot near the given point with no player-built piece within 30 m of its 32 x 32 square; fills spot with x, z and the rounded ground height.</summary>
        private static bool Here(Vector3 near, float water, float[] spot, out string why)
        {
            // Collects the loaded pieces with a valid network view once, and reuses them for all
            // 15 spots.
            List<Piece> pieces = new List<Piece>();
            foreach (Piece pc in UnityEngine.Object.FindObjectsOfType<Piece>())
            {
                ZNetView nv = pc != null ? pc.GetComponent<ZNetView>() : null;
                if (nv != null && nv.IsValid())
                {
                    pieces.Add(pc);
                }
            }
            int unloaded = 0;
            int wet = 0;
            int built = 0;
            string nearest = null;
            float nearestDist = 1e+09f;
            // Snaps x to the nearest zone line at 32 + 64k. For near.x 100, (100 - 32) / 64 rounds
            // to 1, which gives x 96.
            float seamX = 32f + 64f * Mathf.Round((near.x - 32f) / 64f);
            // Three zone lines times five z offsets gives the 15 places named in the refusal
            // message.
            foreach (float x in new float[] { seamX, seamX + 64f, seamX - 64f })
            {
                foreach (float dz in new float[] { 0f, 64f, -64f, 128f, -128f })
                {
                    // z is snapped to a multiple of 64 and then offset by 0, ±64 or ±128, trying
                    // the nearest rows first.
                    float z = 64f * Mathf.Round(near.z / 64f) + dz;
                    float ground;
                    // Ground is sampled 4 m west of the line, where the clicks will land.
                    if (!ZoneSystem.instance.GetGroundHeight(new Vector3(x - 4f, 0f, z), out ground))
                    {
                        unloaded++;
                    }
                    else if (ground < water + 1f)
                    {
                        wet++;
                    }
                    else
                    {
                        bool free = true;
                        foreach (Piece pc in pieces)
                        {
                            // Pieces with no creator are not player-built and do not block a spot.
                            if (pc == null || pc.GetCreator() == 0L)
                            {
                                continue;
                            }
                            Vector3 p = pc.transform.position;
                            // ox and oz measure how far the piece lies outside the 32 x 32 square.
                            // d2 under 900 means it is within 30 m of it. A piece 40 m east of the
                            // line at the same z gives ox 24 and d2 576, so the spot is refused.
                            float ox = Mathf.Max(0f, Mathf.Abs(p.x - x) - 16f);
                            float oz = Mathf.Max(0f, Mathf.Abs(p.z - z) - 16f);
                            float d2 = ox * ox + oz * oz;
                            if (d2 < 900f)
                            {
                                free = false;
                                float d = Mathf.Sqrt(d2);
                                if (d < nearestDist)
                                {
                                    nearestDist = d;
                                    nearest = Utils.GetPrefabName(pc.gameObject);
                                }
                                break;
                            }
                        }
                        if (!free)
                        {
                            built++;
                        }
                        else
                        {
                            spot[0] = x;
                            spot[1] = z;
                            // Rounds the ground to the nearest 0.5 m: 37.3 gives 74.6, which
                            // rounds to 75 and becomes 37.5.
                            spot[2] = Mathf.Round(ground * 2f) * 0.5f;
                            why = "free at x " + N(x) + ", z " + N(z) + " (ground " + N(ground) + ")";
                            return true;
                        }
                    }
                }
            }
            why = "15 places refused: ground not loaded " + unloaded + ", water / shore " + wet
                + ", building within 30 m " + built
                + (nearest != null ? " (e.g. " + nearest + " " + N(nearestDist) + " m from the square)" : "")
                + "; " + pieces.Count + " built pieces loaded";
            // Returns false after counting each refused spot under one reason. why names the
            // closest blocking piece found.
            return false;
        }

        private static bool AreaReady(Vector2 c)
        {
            if (ZNetScene.instance == null || ZoneSystem.instance == null)
            {
                return false;
            }
            // Checks a 3 x 3 grid at offsets of -48, 0 and 48 m around c. Every point must be in a
            // loaded zone that ZNetScene reports ready.
            for (float x = -48f; x <= 48f; x += 48f)
            {
                for (float z = -48f; z <= 48f; z += 48f)
                {
                    Vector3 p = new Vector3(c.x + x, 0f, c.y + z);
                    if (!ZoneSystem.instance.IsZoneLoaded(p) || !ZNetScene.instance.IsAreaReady(p))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>Null when every snapshot patch is the registered compiler with a valid network object and the line has a patch on both sides; otherwise the reason.</summary>
        private static string PatchesReady(List<Atm16Test.Snap> snaps, Vector3 c)
        {
            bool west = false;
            bool east = false;
            foreach (Atm16Test.Snap s in snaps)
            {
                Vector3 at = s.Hm.transform.position;
                TerrainComp registered = TerrainComp.FindTerrainCompiler(at);
                ZNetView nv = RemoteOp.ViewOf(s.Tc);
                // A snapshot taken from a component that is not the one registered at its position
                // would be edited without affecting the saved terrain, so the test stops.
                if (registered != s.Tc)
                {
                    return "patch at " + at.ToString("F0") + " is not TerrainComp's registered compiler ("
                        + (registered == null ? "none registered" : "a duplicate") + ")";
                }
                if (nv == null || !nv.IsValid())
                {
                    return "patch at " + at.ToString("F0") + " has no valid network object";
                }
                // Only patches whose centre lies within 32 m of the line in z count as lying on
                // its west or east side.
                if (Mathf.Abs(at.z - c.z) < 32f && at.x < c.x)
                {
                    west = true;
                }
                if (Mathf.Abs(at.z - c.z) < 32f && at.x > c.x)
                {
                    east = true;
                }
            }
            if (!west || !east)
            {
                // When neither side has a patch, the message names west.
                return "no snapshot patch " + (west ? "east" : "west") + " of the line";
            }
            return null;
        }

        /// <summary>True when a saved, player-built piece lies within 30 m of the 32 x 32 square at c.</summary>
        private static bool BuiltNear(Vector2 c)
        {
            if (ZDOMan.instance == null || ZNetScene.instance == null)
            {
                return false;
            }
            // Reads saved objects from the network store instead of loaded scene objects, so
            // candidate spots can be checked before the player travels there.
            List<ZDO> zdos = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(new Vector3(c.x, 0f, c.y)), new SimulationDistance(1, 0, true), zdos, null);
            foreach (ZDO zdo in zdos)
            {
                if (zdo == null)
                {
                    continue;
                }
                int prefab = zdo.GetPrefab();
                bool isPiece;
                if (!s_isPiece.TryGetValue(prefab, out isPiece))
                {
                    GameObject go = ZNetScene.instance.GetPrefab(prefab);
                    isPiece = go != null && go.GetComponent<Piece>() != null;
                    s_isPiece[prefab] = isPiece;
                }
                // Skips prefabs without a Piece and objects with no creator, which matches the
                // player-built rule in Here.
                if (!isPiece || zdo.GetLong(ZDOVars.s_creator, 0L) == 0L)
                {
                    continue;
                }
                Vector3 p = zdo.GetPosition();
                if (p.y > 3000f)
                {
                    continue;
                }
                // This uses the same 30 m distance to the 32 x 32 square as Here.
                float ox = Mathf.Max(0f, Mathf.Abs(p.x - c.x) - 16f);
                float oz = Mathf.Max(0f, Mathf.Abs(p.z - c.y) - 16f);
                if (ox * ox + oz * oz < 900f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Zone line spots 200 m to 6 km away, nearest first, that the world generator shows dry and not steep, with no saved building near and at least 200 m apart.</summary>
        private static List<Vector2> Candidates(Vector3 from, float water, int max, out string why)
        {
            List<KeyValuePair<float, Vector2>> ring = new List<KeyValuePair<float, Vector2>>();
            // The grid is aligned to zone lines in x (32 + 64k) and to multiples of 64 in z, the
            // same layout Here searches.
            float x0 = 32f + 64f * Mathf.Round((from.x - 32f) / 64f);
            float z0 = 64f * Mathf.Round(from.z / 64f);
            Vector2 origin = new Vector2(from.x, from.z);
            // 189 x 189 points spaced 64 m apart. 94 x 64 = 6016 m covers the whole 6 km ring.
            for (int ix = -94; ix <= 94; ix++)
            {
                for (int iz = -94; iz <= 94; iz++)
                {
                    Vector2 at = new Vector2(x0 + 64f * ix, z0 + 64f * iz);
                    float d = Vector2.Distance(at, origin);
                    if (d >= 200f && d <= 6000f)
                    {
                        ring.Add(new KeyValuePair<float, Vector2>(d, at));
                    }
                }
            }
            // The list is sorted by distance, so the greedy pass below keeps the nearest
            // acceptable spots.
            ring.Sort((a, b) => a.Key.CompareTo(b.Key));

            List<Vector2> kept = new List<Vector2>();
            int wetOrSteep = 0;
            int builtRefused = 0;
            int crowded = 0;
            WorldGenerator gen = WorldGenerator.instance;
            if (gen == null)
            {
                why = "no world generator";
                return kept;
            }
            foreach (KeyValuePair<float, Vector2> pair in ring)
            {
                Vector2 p = pair.Value;
                bool close = false;
                // A spot within 200 m of an already kept one is dropped, so successive hops go to
                // separate areas.
                foreach (Vector2 k in kept)
                {
                    if (Vector2.Distance(k, p) < 200f)
                    {
                        close = true;
                        break;
                    }
                }
                if (close)
                {
                    crowded++;
                    continue;
                }
                // The reference height is taken 4 m west of the line and must be more than 2 m
                // above water. The 5 x 5 samples at 8 m steps over the 32 x 32 square must each be
                // above water + 1 and within 6 m of it.
                float h = gen.GetHeight(p.x - 4f, p.y);
                bool dry = h > water + 2f;
                for (float ox = -16f; ox <= 16f && dry; ox += 8f)
                {
                    for (float oz = -16f; oz <= 16f && dry; oz += 8f)
                    {
                        float w = gen.GetHeight(p.x + ox, p.y + oz);
                        if (w < water + 1f || Mathf.Abs(w - h) > 6f)
                        {
                            dry = false;
                        }
                    }
                }
                if (!dry)
                {
                    wetOrSteep++;
                }
                else if (BuiltNear(p))
                {
                    builtRefused++;
                }
                else
                {
                    kept.Add(p);
                    // Stops as soon as max spots are kept. The refusal counts then cover only the
                    // part of the ring that was scanned.
                    if (kept.Count >= max)
                    {
                        break;
                    }
                }
            }
            why = kept.Count + " candidate(s) kept"
                + (kept.Count > 0
                    ? " (" + N(Vector2.Distance(kept[0], origin)) + " .. " + N(Vector2.Distance(kept[kept.Count - 1], origin)) + " m away)"
                    : "")
                + "; refused: wet / steep " + wetOrSteep + ", saved buildings within 30 m " + builtRefused
                + ", within 200 m of a kept one " + crowded;
            return kept;
        }
    }
}
