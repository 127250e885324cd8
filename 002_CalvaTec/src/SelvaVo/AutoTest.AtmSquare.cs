/*
 * Runs a diagnostic coroutine that checks whether the TerrainTools OverlayVisualizer attaches to
 * and draws on the Cultivator's cultivate_v2_square ghost, and what shape the square op digs. When
 * that type cannot be found, the run is reported as a skip. Otherwise it logs the prefab and
 * terrain-op lookups and equips the Cultivator. It samples where the ghost lands over five aims,
 * then dumps a Hoe paved_road_v2_square ghost the same way as a control. Finally it presses one
 * real placement and diffs the ground against a snapshot. The finally block restores that
 * snapshot, removes both tools and resets god mode, and the verdict is then chosen from the two
 * ghost dumps and passed to Check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SelvaVo
{
    internal static partial class AutoTest
    {
        /// <summary>
        /// The verdict is only worked out after the finally block has put back the ground, the
        /// inventory and god mode. A yield break inside the try still runs that block.
        /// </summary>
        private static IEnumerator AtmSquareCo()
        {
            Player p = Player.m_localPlayer;
            // TypeByName gives null when no loaded assembly defines the type, so a missing mod is
            // a Skip rather than a Fail.
            Type overlayType = AccessTools.TypeByName("TerrainTools.Visualization.OverlayVisualizer");
            if (overlayType == null)
            {
                Skip("atmsquare",
                    "AdvancedTerrainModifiers (TerrainTools.dll) is not installed in this profile");
                yield break;
            }
            if (p == null || ZNetScene.instance == null || ObjectDB.instance == null)
            {
                Fail("atmsquare", "no player / ZNetScene / ObjectDB");
                yield break;
            }

            // wasGod keeps the state from before the test, so the finally block can put it back
            // after god mode is forced on.
            bool wasGod = p.InGodMode();
            // These are declared outside the try so that the finally block and the verdict code
            // can see whatever was reached before an early exit.
            ItemDrop.ItemData cultivator = null, hoe = null;
            List<TerrSnap> snap = null;
            string digShape = "not measured";
            AtmGhost cultiGhost = null, controlGhost = null;

            try
            {
                p.SetGodMode(true);
                GameObject squarePrefab = ZNetScene.instance.GetPrefab("cultivate_v2_square");
                GameObject cultivatorPrefab = ObjectDB.instance.GetItemPrefab("Cultivator");
                PieceTable cultivatorTable = cultivatorPrefab != null
                    ? cultivatorPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
                Log("atmsquare 0: prefab cultivate_v2_square " + (squarePrefab != null) +
                    (squarePrefab != null ? " " + AtmDump(squarePrefab, overlayType).Text : "") +
                    "; on the Cultivator table " + (cultivatorTable != null && squarePrefab != null &&
                    cultivatorTable.m_pieces.Contains(squarePrefab)));

                // The op is looked up both by name and by the name's stable hash, and the log says
                // whether both give the same object. The overlay search runs once on active
                // children only and once including inactive ones, so the log shows whether it
                // exists but is disabled.
                bool byName = ObjectDB.instance.TryGetTerrainOp("cultivate_v2_square", out TerrainOp opByName);
                bool byHash = ObjectDB.instance.TryGetTerrainOp(
                    "cultivate_v2_square".GetStableHashCode(), out TerrainOp opByHash);
                Component visInOp = opByHash != null ? opByHash.GetComponentInChildren(overlayType) : null;
                Component visInOpIncInactive = opByHash != null
                    ? opByHash.GetComponentInChildren(overlayType, true) : null;
                Log($"atmsquare 0: ObjectDB.TryGetTerrainOp(name) {byName}, (hash) {byHash} -> " +
                    $"{(opByHash != null ? opByHash.name : "null")} (same object as by name " +
                    $"{opByName == opByHash}); OverlayVisualizer on it: active-only " +
                    $"{visInOp != null}, include inactive {visInOpIncInactive != null} => ATM classes " +
                    $"the op as precision (square effect): {visInOp != null}");

                // ATM's own setting, read through its BoxedValue.
                try
                {
                    // Each reflection step falls back to null when a member is missing, and the
                    // catch covers a throwing GetValue, so an unreadable setting is only logged.
                    Type terrainTools = AccessTools.TypeByName("TerrainTools.TerrainTools");
                    FieldInfo hoverInfoEnabled = terrainTools != null
                        ? AccessTools.Field(terrainTools, "hoverInfoEnabled") : null;
                    object boxed = hoverInfoEnabled != null && hoverInfoEnabled.IsStatic
                        ? hoverInfoEnabled.GetValue(null) : null;
                    PropertyInfo boxedValue = boxed != null ? boxed.GetType().GetProperty("BoxedValue") : null;
                    Log("atmsquare 0: ATM config HoverInfo = " +
                        (boxedValue != null ? boxedValue.GetValue(boxed, null) : "(not readable)"));
                }
                catch (Exception e) { Log("atmsquare 0: ATM config not readable: " + e.Message); }

                // Cultivator and square.
                cultivator = GetTool(p, "Cultivator");
                string why = null;
                // EquipAndSelect reports a problem through the callback. A non-empty why means the
                // ghost could not be prepared, and the test fails.
                IEnumerator step = EquipAndSelect(p, cultivator, "cultivate_v2_square", delegate(string w) { why = w; });
                while (step.MoveNext()) yield return step.Current;
                if (!string.IsNullOrEmpty(why))
                {
                    Fail("atmsquare", "cultivator ghost not ready: " + why);
                    yield break;
                }
                float spent = 0f;
                // Polls for up to about 3 s of unscaled time for an active ghost, then always
                // waits ten more frames before AtmDump reads it.
                while (spent < 3f)
                {
                    GameObject g = F_ghost.GetValue(p) as GameObject;
                    if (g != null && g.activeInHierarchy) break;
                    yield return null;
                    spent += Time.unscaledDeltaTime;
                }
                for (int i = 0; i < 10; i++) yield return null;
                cultiGhost = AtmDump(F_ghost.GetValue(p) as GameObject, overlayType);
                Log("atmsquare 1: cultivate_v2_square ghost: " + cultiGhost.Text);

                // Where the ghost actually lands, over several aims: whole metres = live snap.
                List<string> pos = new List<string>();
                int onMetre = 0;
                // Each aim raises the pitch by 1.5 degrees from 37 and turns the player by 2.3
                // degrees, then waits six frames. A ghost whose x and z are both within 0.01 of a
                // whole number counts as on a metre, e.g. (12.004, -7.0) counts but (12.3, -7.0)
                // does not.
                for (int aim = 0; aim < 5; aim++)
                {
                    F_pitch.SetValue(p, 37f + aim * 1.5f);
                    p.transform.rotation = Quaternion.Euler(0f, p.transform.rotation.eulerAngles.y + 2.3f, 0f);
                    for (int f = 0; f < 6; f++) yield return null;
                    Vector3 aimP = GhostPos(p);
                    if (Mathf.Abs(aimP.x - Mathf.Round(aimP.x)) < 0.01f &&
                        Mathf.Abs(aimP.z - Mathf.Round(aimP.z)) < 0.01f) onMetre++;
                    pos.Add("(" + N(aimP.x) + ", " + N(aimP.z) + ")");
                }
                // Four or more of the five aims on whole metres is reported as live snapping.
                Log("atmsquare 1: ghost positions over 5 aims " + string.Join(" ", pos.ToArray()) +
                    $" - on whole metres {onMetre} of 5 (ATM's snap {(onMetre >= 4 ? "LIVE" : "NOT live")})");

                // CONTROL - the hoe's paved_road_v2_square ghost, dumped the same way.
                hoe = GetTool(p, "Hoe");
                // why is cleared before reuse so that an earlier reason cannot carry over into
                // this step.
                why = null;
                step = EquipAndSelect(p, hoe, "paved_road_v2_square", delegate(string w) { why = w; });
                while (step.MoveNext()) yield return step.Current;
                // A control that fails is only logged. controlGhost then stays null, and the
                // verdict reads INVALID.
                if (string.IsNullOrEmpty(why))
                {
                    spent = 0f;
                    while (spent < 3f)
                    {
                        GameObject g = F_ghost.GetValue(p) as GameObject;
                        if (g != null && g.activeInHierarchy) break;
                        yield return null;
                        spent += Time.unscaledDeltaTime;
                    }
                    for (int i = 0; i < 10; i++) yield return null;
                    controlGhost = AtmDump(F_ghost.GetValue(p) as GameObject, overlayType);
                    Log("atmsquare 1: CONTROL paved_road_v2_square ghost: " + controlGhost.Text);
                }
                else
                {
                    Log("atmsquare 1: CONTROL paved_road_v2_square ghost not ready: " + why);
                }

                // The real placement, then one statement about that press: did the build land,
                // and how did the terrain change?
                why = null;
                // The Cultivator and square are selected again because the control step may have
                // left the Hoe equipped.
                step = EquipAndSelect(p, cultivator, "cultivate_v2_square", delegate(string w) { why = w; });
                while (step.MoveNext()) yield return step.Current;
                if (!string.IsNullOrEmpty(why))
                {
                    Log("atmsquare 2: cultivator ghost not ready for the placement: " + why);
                }
                else
                {
                    Vector3 aimPos = GhostPos(p);
                    // The placement is only pressed when the snapshot covers the full 5 m around
                    // the aim, so that the finally block can write the ground back.
                    List<TerrSnap> taken = TerrTake(aimPos, 5f);
                    if (taken.Count == 0 || !TerrCovers(taken, aimPos, 5f))
                    {
                        Skip("atmsquare 2: the real placement",
                            "no ground snapshot covering 5 m around the aim (" + taken.Count +
                            " patch(es) read) - not placing, the ground could not be put back");
                        digShape = "not measured (no snapshot)";
                    }
                    else
                    {
                        // snap is set only here, so the finally block restores ground only after a
                        // covering snapshot exists.
                        snap = taken;
                        bool placed = false;
                        step = PressPlace(p, 3f, delegate(bool ok) { placed = ok; });
                        while (step.MoveNext()) yield return step.Current;
                        yield return Rt(1.5f);   // let the terrain change apply before the diff
                        // TerrDiff compares the ground with the snapshot and also outputs
                        // digShape, which the verdict line reports.
                        string shape = TerrDiff(snap, aimPos, 5f, out digShape);
                        Log("atmsquare 2: placed " + placed + " at (" + N(aimPos.x) + ", " + N(aimPos.z) + "): " +
                            shape + " => dig shape " + digShape);
                    }
                }
            }
            finally
            {
                if (snap != null)
                {
                    // The restore counts as good only when no patch failed to write and TerrVerify
                    // does not report restored as false.
                    int failed = TerrRestore(snap);
                    string mismatch = TerrVerify(snap, out bool restored);
                    if (failed == 0 && restored != false)
                        Log("atmsquare: ground restore verified - " + snap.Count +
                            " patch(es) equal the snapshot (" + mismatch + ")");
                    else
                        Fail("atmsquare: ground restore",
                            failed + " patch(es) failed to write; " + mismatch);
                }
                // Each tool gets its own try, so a failure on one does not stop the other or skip
                // the god-mode reset.
                foreach (ItemDrop.ItemData t in new[] { cultivator, hoe })
                {
                    if (t == null) continue;
                    try
                    {
                        p.UnequipItem(t, false);
                        if (!p.GetInventory().RemoveItem(t))
                            Fail("atmsquare: tool clean-up", "the added " + t.m_shared.m_name +
                                " could not be removed from the test character's inventory");
                    }
                    catch (Exception e)
                    {
                        Fail("atmsquare: tool clean-up", "removing the added " + t.m_shared.m_name +
                            " threw: " + e.Message);
                    }
                }
                // God mode is only set back when Alive reports the player still usable.
                if (Alive(p)) p.SetGodMode(wasGod);
            }

            string verdict;
            // The order matters: a control without a box invalidates the run first, then a
            // cultivator ghost that was never active. Only after that do the overlay, enabled,
            // primary, box and ring flags choose the message. E.g. with every flag true except Box
            // and with Ring true, the result is "overlay attached but texture not drawn (the
            // vanilla ring still draws)".
            if (controlGhost == null || !controlGhost.Box)
                verdict = "INVALID - the control (paved_road_v2_square) shows no box either" +
                    (controlGhost == null ? " (no control ghost)" : !controlGhost.Active ? " (its ghost was never active)" : "");
            else if (cultiGhost != null && !cultiGhost.Active)
                verdict = "INVALID - the cultivator ghost was never active, so ATM's overlay could not run";
            else if (cultiGhost == null)
                verdict = "no cultivator ghost";
            else if (!cultiGhost.Ov || !cultiGhost.OvEnabled || !cultiGhost.Primary)
                verdict = "overlay not attached" + (cultiGhost.Ov ? " (component there but enabled " +
                    cultiGhost.OvEnabled + ", primary " + cultiGhost.Primary + ")" : "");
            else if (!cultiGhost.Box)
                verdict = "overlay attached but texture not drawn" +
                    (cultiGhost.Ring ? " (the vanilla ring still draws)" : "");
            else
                verdict = cultiGhost.Ring
                    ? "overlay attached and box drawn, but the vanilla ring also draws"
                    : "overlay attached and box drawn - NOT reproduced here (diff the plugin list against Brarerix's profile)";
            Log("atmsquare VERDICT: " + verdict + "; hover text " +
                (cultiGhost != null && cultiGhost.Hover) + "; dig shape: " + digShape);
            // Check passes whenever a cultivator ghost was dumped, and the verdict text carries
            // the actual finding.
            Check("atmsquare: diagnosis complete (diagnostic step - the verdict above is the result)",
                cultiGhost != null, verdict + "; dig shape: " + digShape);
        }
    }
}
