/*
 * Two coroutine self-tests for the AutoTest partial class. LkHover spawns a Lightkeeper
 * FireController and a wood chest beside the player. It compares their hover text and
 * ChestNames.Applies with ChestNames.LkBypass off and then on. It restores the balance settings
 * and despawns both objects in a finally block. SquareView works through square terrain pieces on
 * the Cultivator and Hoe, samples the placement ghost, saves a screenshot and logs scene renderers
 * that use ring or box markers. Results go through the shared Check, Pass, Fail, Skip and Log
 * helpers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using PrireTo;
using CalvaTec;

namespace SelvaVo
{
    internal static partial class AutoTest
    {
        private static IEnumerator LkHover()
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null || Localization.instance == null)
            {
                Fail("lkhover", "no player / ZNetScene / Localization");
                yield break;
            }
            // A profile without the FireController prefab is reported as skipped rather than
            // failed, because there is nothing to test.
            if (ZNetScene.instance.GetPrefab("FireController") == null)
            {
                Skip("lkhover", "no FireController (Balrond Lightkeeper) in this profile");
                yield break;
            }

            // The original values are saved here so the finally block can put them back whatever
            // way the test ends.
            Balance balance = Balance.Current;
            bool oldNeedsTool = balance.ChestNameNeedsTool;
            bool oldChestNames = balance.ChestNames;
            GameObject lightkeeper = null;
            GameObject chest = null;
            try
            {
                // Tool gating is turned off and Chest Names turned on, so the Rename line depends
                // only on the Lightkeeper exclusion.
                balance.ChestNameNeedsTool = false;
                balance.ChestNames = true;
                Vector3 forward = player.transform.forward;
                // The spawn direction is flattened to the ground plane. If the player looks
                // straight up, forward becomes (0,0,0), its sqrMagnitude is under 0.01, and
                // Vector3.forward is used instead of normalizing a zero vector.
                forward.y = 0f;
                forward = forward.sqrMagnitude < 0.01f ? Vector3.forward : forward.normalized;
                // The cross product gives a horizontal perpendicular. The two objects land 3 units
                // ahead and 1.5 units to either side, so they stand 3 units apart.
                Vector3 right = Vector3.Cross(Vector3.up, forward);
                lightkeeper = SpawnAt("FireController", player.transform.position + forward * 3f - right * 1.5f);
                chest = SpawnAt("piece_chest_wood", player.transform.position + forward * 3f + right * 1.5f);
                yield return Rt(1f);

                Container lkContainer = lightkeeper != null ? lightkeeper.GetComponent<Container>() : null;
                Container chestContainer = chest != null ? chest.GetComponent<Container>() : null;
                if (lkContainer == null || chestContainer == null)
                {
                    Fail("lkhover", string.Concat(new object[] { "could not spawn a Lightkeeper container (", lkContainer != null, ") / a wood chest (", chestContainer != null, ")" }));
                    yield break;
                }

                // The localized Rename label is matched by substring, so the checks work in any
                // game language.
                string rename = Localization.instance.Localize("$hud_rename");
                string lkHover = lkContainer.GetHoverText() ?? "";
                string chestHover = chestContainer.GetHoverText() ?? "";
                bool lkApplies = ChestNames.Applies(lkContainer);
                bool chestApplies = ChestNames.Applies(chestContainer);
                // Fail-first step: turning the bypass on must bring the Rename line back. This
                // shows the first check can fail and depends on the exclusion. The flag is cleared
                // at once so the later checks see normal behaviour.
                ChestNames.LkBypass = true;
                string bypassHover = lkContainer.GetHoverText() ?? "";
                bool bypassApplies = ChestNames.Applies(lkContainer);
                ChestNames.LkBypass = false;
                // Newlines are replaced so the multi-line hover text fits on one log line.
                Check("lkhover: the Lightkeeper's hover text has no Rename line and Chest Names leaves its Interact (Alt+E) alone", !lkHover.Contains(rename) && !lkApplies, "'" + lkHover.Replace("\n", " / ") + "'");
                Check("lkhover: a plain wood chest still shows the Rename line", chestHover.Contains(rename) && chestApplies, "'" + chestHover.Replace("\n", " / ") + "'");
                Check("lkhover: fail-first - with ChestNames.LkBypass the Lightkeeper gets the Rename line again", bypassHover.Contains(rename) && bypassApplies, "'" + bypassHover.Replace("\n", " / ") + "'");
            }
            finally
            {
                // The bypass is cleared again here in case a hover call threw while it was set.
                ChestNames.LkBypass = false;
                balance.ChestNameNeedsTool = oldNeedsTool;
                balance.ChestNames = oldChestNames;
                if (lightkeeper != null)
                {
                    // Each despawn is wrapped on its own, so a failure removing one object does
                    // not leave the other in the world.
                    try
                    {
                        Kill(lightkeeper);
                    }
                    catch (Exception)
                    {
                    }
                }
                if (chest != null)
                {
                    try
                    {
                        Kill(chest);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private static IEnumerator SquareView()
        {
            Player player = Player.m_localPlayer;
            // AccessTools.TypeByName returns null when the overlay type is not loaded. In that
            // case only the ghost dump below is skipped.
            Type overlayType = AccessTools.TypeByName("TerrainTools.Visualization.OverlayVisualizer");
            if (player == null || Hud.instance == null)
            {
                Fail("squareview", "no player / HUD");
                yield break;
            }
            // Each entry pairs a tool item name with the piece to select on it.
            string[][] views = new string[][] {
                new string[] { "Cultivator", "cultivate_v2_square" },
                new string[] { "Hoe", "paved_road_v2_square" },
                new string[] { "Hoe", "mud_road_v2_sq" }
            };
            int shots = 0;
            Directory.CreateDirectory(OutDir);
            foreach (string[] view in views)
            {
                // A missing tool or a piece that is not ready is only logged. The view is skipped
                // and the test does not fail.
                ItemDrop.ItemData tool = GetTool(player, view[0]);
                if (tool == null)
                {
                    Log("squareview: no " + view[0]);
                    continue;
                }
                string why = null;
                // The nested coroutine is stepped by hand so its yields pass through this one. It
                // reports a reason through the callback, and any non-empty reason means not ready.
                IEnumerator ready = EquipAndSelect(player, tool, view[1], w => why = w);
                while (ready.MoveNext())
                {
                    yield return ready.Current;
                }
                if (!string.IsNullOrEmpty(why))
                {
                    Log("squareview: " + view[1] + " not ready: " + why);
                    continue;
                }
                try
                {
                    // The piece menu is hidden so the screenshot shows the world.
                    Hud.HidePieceSelection();
                }
                catch (Exception)
                {
                }
                // The pitch is set to 35 only when the field was found.
                if (F_pitch != null)
                {
                    F_pitch.SetValue(player, 35f);
                }
                int active = 0;
                int samples = 0;
                // The loop runs 16 times, at 0, 0.25 and so on up to 3.75. "active" counts the
                // samples where the ghost existed and was active, for example 12/16.
                for (float waited = 0f; waited < 4f; waited += 0.25f)
                {
                    yield return Rt(0.25f);
                    yield return new WaitForEndOfFrame();
                    GameObject sample = F_ghost.GetValue(player) as GameObject;
                    samples++;
                    if (sample != null && sample.activeInHierarchy)
                    {
                        active++;
                    }
                }
                yield return new WaitForEndOfFrame();
                string shot = Path.Combine(OutDir, "sq_" + view[1] + ".png");
                // Unity writes the file at the end of the frame, so the code waits 1.5 seconds
                // before counting the shot.
                ScreenCapture.CaptureScreenshot(shot);
                yield return Rt(1.5f);
                shots++;
                yield return new WaitForEndOfFrame();

                // The ghost is read again after the capture, so the log and the dump reflect its
                // current state.
                GameObject ghost = F_ghost.GetValue(player) as GameObject;
                Log(string.Concat(new object[] { "squareview: ", view[1], " ghost active ", active, "/", samples, " samples, status ", Status(player), ", in place mode ", player.InPlaceMode(), ", piece menu open ", Hud.IsPieceSelectionVisible(), "; screenshot ", shot }));
                if (overlayType != null && ghost != null)
                {
                    Log("squareview: " + view[1] + " dump: " + AtmDump(ghost, overlayType).Text);
                }
                try
                {
                    Texture atmBox = AtmBox();
                    List<string> found = new List<string>();
                    // Inactive objects and disabled renderers are filtered out, so only visible
                    // markers are reported.
                    foreach (Renderer renderer in UnityEngine.Object.FindObjectsOfType<Renderer>())
                    {
                        if (renderer == null || !renderer.gameObject.activeInHierarchy || !renderer.enabled)
                        {
                            continue;
                        }
                        Material material = renderer.sharedMaterial;
                        Texture texture = material != null ? material.mainTexture : null;
                        // A ring is a material whose name starts with mud_marker or that uses the
                        // flatten_terrain texture. A box is a material whose main texture is the
                        // same object as AtmBox.
                        bool isRing = material != null && (material.name.StartsWith("mud_marker") || (texture != null && texture.name == "flatten_terrain"));
                        bool isBox = atmBox != null && texture == atmBox;
                        if (!isRing && !isBox)
                        {
                            continue;
                        }
                        string path = renderer.name;
                        // The hierarchy path is built by walking up the parents to the root.
                        for (Transform parent = renderer.transform.parent; parent != null; parent = parent.parent)
                        {
                            path = parent.name + "/" + path;
                        }
                        bool underGhost = ghost != null && renderer.transform.IsChildOf(ghost.transform);
                        // A particle count of -1 in the log means the renderer has no
                        // ParticleSystem.
                        ParticleSystem particles = renderer.GetComponent<ParticleSystem>();
                        found.Add(string.Concat(new object[] {
                            isBox ? "BOX " : "RING ", renderer.GetType().Name, " ", path,
                            " (mat ", material != null ? material.name : "-",
                            ", tex ", texture != null ? texture.name : "-",
                            ", under m_placementGhost ", underGhost,
                            ", root id ", renderer.transform.root.GetInstanceID(),
                            " vs ghost id ", ghost != null ? ghost.GetInstanceID().ToString() : "none",
                            ", particles ", particles != null ? particles.particleCount : -1,
                            ", enabled ", renderer.enabled, ")" }));
                    }
                    Log(string.Concat(new object[] { "squareview: ", view[1], " active ring/box renderers in the scene: ", found.Count, found.Count > 0 ? " - " + string.Join(" | ", found.ToArray()) : "" }));
                }
                catch (Exception ex)
                {
                    Log("squareview: renderer scan failed: " + ex.Message);
                }
            }
            try
            {
                // The tool is unequipped once, after all views are done. Errors are ignored.
                player.UnequipItem(player.GetCurrentWeapon(), false);
            }
            catch (Exception)
            {
            }
            // The test passes as soon as one screenshot was taken. Ghost sample counts and
            // renderer findings are logged only, for inspection.
            if (shots > 0)
            {
                Pass("squareview", shots + " screenshot(s) in " + OutDir);
            }
            else
            {
                Fail("squareview", "no screenshot taken");
            }
        }
    }
}
