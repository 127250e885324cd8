/*
 * Runs in-game checks that the Ashlands crop rule refuses crop saplings over the Ashlands, lets
 * them through over the Meadows, and leaves a tree sapling alone. It runs under both settings of
 * the look-only switch. The caller-supplied check reports each result, and its return value can
 * end the run. The rule is driven through AshlandsCrops.TestOverride: 1 while testing the rule, 0
 * for the fail-first pass, and -1 afterwards. A second part puts a carrot ghost into the player's
 * placement fields by reflection and confirms Apply turns its status to WrongBiome. The finally
 * block puts the player, the ghost and both switches back however the run ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CalvaTec
{
    // The in-game test cases for the AshlandsCrops rule: crop saplings are refused over the Ashlands
    // and allowed elsewhere (AshlandsCrops, with runtime switches, so biomes can be faked off-world).
    internal static class AshlandsCropsTest
    {
        private static readonly string[] Crops = { "sapling_carrot", "sapling_onion", "sapling_oat", "sapling_poteitr", "sapling_Kale",
            "sapling_seedcarrot", "sapling_seedonion", "sapling_seedkale", "sapling_seedturnip", "sapling_turnip", "sapling_barley", "sapling_flax" };

        /// <summary>
        /// This is an iterator, so the caller must step through it as a Unity coroutine. Each yield
        /// return null then gives the game one frame.
        /// </summary>
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            ZNetScene scene = ZNetScene.instance;
            Player player = Player.m_localPlayer;
            // All four singletons are needed; without them the run fails one check and stops
            // before touching any state.
            if (scene == null || player == null || ZoneSystem.instance == null || ZNet.instance == null)
            {
                check("noashcrops", false, "needs a loaded world and a player");
                yield break;
            }

            List<GameObject> crops = new List<GameObject>();
            List<string> missing = new List<string>();
            foreach (string name in Crops)
            {
                GameObject g = scene.GetPrefab(name);
                // A name counts only if the prefab exists and carries a Plant component; anything
                // else is only logged as missing.
                if (g != null && g.GetComponent<Plant>() != null) crops.Add(g); else missing.Add(name);
            }
            if (missing.Count > 0) log("INFO noashcrops: prefabs not in this world (not tested): " + string.Join(", ", missing.ToArray()));
            // At least 5 of the 12 names must resolve. For example, 9 found passes, while 4 found
            // ends the run. This happens before the try, so nothing has been changed yet and
            // nothing needs restoring.
            if (!check("noashcrops: precondition - the named crops exist (carrot, onion, oat, poteitr, Kale at least)", crops.Count >= 5,
                crops.Count + " of " + Crops.Length + " found")) yield break;
            // Beech_Sapling may be absent, in which case the tree check is skipped in both passes.
            GameObject tree = scene.GetPrefab("Beech_Sapling");
            GameObject placeable = scene.GetPrefab("sapling_carrot");

            // Save the ghost + placement status so the test leaves the player as found.
            object savedGhost = AshlandsCrops.GhostField != null ? AshlandsCrops.GhostField.GetValue(player) : null;
            // savedStatus stays null when StatusField is missing. The restore only writes the
            // status back when it is non-null.
            object savedStatus = AshlandsCrops.StatusField != null ? AshlandsCrops.StatusField.GetValue(player) : null;
            GameObject ghost = null;

            // Each pass forces the look-only switch (off, then on); the rule must answer the same
            // either way.
            try
            {
                for (int pass = 0; pass < 2; pass++)
                {
                    string state = pass == 0 ? "look-only OFF" : "look-only ON";
                    // The pass number, 0 then 1, is the forced setting. A yield break here still
                    // runs the outer finally, so the player state is restored.
                    if (!SeasonsLookOnly.ForceForTest(pass))
                    {
                        check("noashcrops: " + state, false, "could not force the switch");
                        yield break;
                    }
                    // Waits one frame after switching so the forced setting is in effect before
                    // the rule is queried.
                    yield return null;

                    AshlandsCrops.TestOverride = 1; // the rule in charge: every crop must be refused on the Ashlands
                    List<string> stillAllowed = new List<string>();
                    List<string> overMeadows = new List<string>();
                    foreach (GameObject crop in crops)
                    {
                        // Each crop is asked twice: failures over the Ashlands go to stillAllowed,
                        // and wrong refusals over the Meadows go to overMeadows.
                        if (!AshlandsCrops.Refuses(crop, Heightmap.Biome.AshLands)) stillAllowed.Add(crop.name);
                        if (AshlandsCrops.Refuses(crop, Heightmap.Biome.Meadows)) overMeadows.Add(crop.name);
                    }
                    check("noashcrops (" + state + "): every crop is refused over the Ashlands", stillAllowed.Count == 0,
                        stillAllowed.Count == 0 ? crops.Count + " crops refused" : "NOT refused: " + string.Join(", ", stillAllowed.ToArray()));
                    check("noashcrops (" + state + "): every crop is allowed over the Meadows", overMeadows.Count == 0,
                        overMeadows.Count == 0 ? "all allowed" : "refused: " + string.Join(", ", overMeadows.ToArray()));
                    if (tree != null)
                    {
                        // The tree is tried over three biomes, and any single refusal fails the
                        // check.
                        bool anywhere = AshlandsCrops.Refuses(tree, Heightmap.Biome.AshLands) || AshlandsCrops.Refuses(tree, Heightmap.Biome.Mountain)
                            || AshlandsCrops.Refuses(tree, Heightmap.Biome.Meadows);
                        check("noashcrops (" + state + "): a tree sapling (Beech_Sapling) is never refused by this rule", !anywhere,
                            anywhere ? "REFUSED" : "allowed everywhere (Mountain saplings stay)");
                    }

                    // Fail-first: rule switched off, no refusals.
                    AshlandsCrops.TestOverride = 0;
                    List<string> refusedAfter = new List<string>();
                    // Same crops, same biome as above; with the override at 0, every crop must now
                    // be allowed.
                    foreach (GameObject crop in crops) if (AshlandsCrops.Refuses(crop, Heightmap.Biome.AshLands)) refusedAfter.Add(crop.name);
                    check("noashcrops (" + state + "): fail-first - switch off, the same crops are allowed over the Ashlands", refusedAfter.Count == 0,
                        refusedAfter.Count == 0 ? "all allowed" : "still refused: " + string.Join(", ", refusedAfter.ToArray()));
                    AshlandsCrops.TestOverride = -1;
                }

                if (placeable == null || AshlandsCrops.GhostField == null || AshlandsCrops.StatusField == null || AshlandsCrops.ValidMethod == null)
                {
                    skip("noashcrops: ghost path", "needs sapling_carrot and the Player placement fields");
                }
                else
                {
                    // Park the ghost high above the player with forceDisableInit so its network view stays uninitialised.
                    ZNetView.m_forceDisableInit = true;
                    // The finally clears m_forceDisableInit even if Instantiate throws, so later
                    // objects are not created with it set. The ghost is placed 400 units above the
                    // player.
                    try { ghost = UnityEngine.Object.Instantiate(placeable, player.transform.position + Vector3.up * 400f, Quaternion.identity); }
                    finally { ZNetView.m_forceDisableInit = false; }
                    // Unity names clones with a "(Clone)" suffix, so this gives the ghost the
                    // prefab's exact name.
                    ghost.name = placeable.name;
                    // From here the player's placement field points at the test ghost until the
                    // finally restores the saved one.
                    AshlandsCrops.GhostField.SetValue(player, ghost);
                    AshlandsCrops.TestOverride = 1;

                    // Valid -> WrongBiome over the Ashlands.
                    AshlandsCrops.StatusField.SetValue(player, Player.PlacementStatus.Valid);
                    // The status is reset to Valid before each Apply call, so each result reflects
                    // that call alone. Over the Ashlands, both applied and a WrongBiome status are
                    // expected.
                    bool applied = AshlandsCrops.Apply(player, Heightmap.Biome.AshLands);
                    Player.PlacementStatus after = (Player.PlacementStatus)AshlandsCrops.StatusField.GetValue(player);
                    // Over the Meadows the same ghost stays Valid.
                    AshlandsCrops.StatusField.SetValue(player, Player.PlacementStatus.Valid);
                    bool meadowApplied = AshlandsCrops.Apply(player, Heightmap.Biome.Meadows);
                    Player.PlacementStatus inMeadows = (Player.PlacementStatus)AshlandsCrops.StatusField.GetValue(player);
                    // Fail-first: switch off - the Ashlands ghost stays Valid.
                    AshlandsCrops.TestOverride = 0;
                    AshlandsCrops.StatusField.SetValue(player, Player.PlacementStatus.Valid);
                    // With the override at 0, Apply must return false; the status is not read
                    // again.
                    bool ignored = AshlandsCrops.Apply(player, Heightmap.Biome.AshLands);

                    check("noashcrops: ghost path - Valid carrot ghost over Ashlands becomes WrongBiome", applied && after == Player.PlacementStatus.WrongBiome,
                        "applied " + applied + ", status " + after);
                    check("noashcrops: ghost path - over Meadows it stays Valid", !meadowApplied && inMeadows == Player.PlacementStatus.Valid,
                        "applied " + meadowApplied + ", status " + inMeadows);
                    check("noashcrops: ghost path - fail-first, switch off over Ashlands it stays Valid", !ignored, "applied " + ignored);
                }
            }
            finally
            {
                AshlandsCrops.TestOverride = -1;
                // Restore errors are only logged as a warning, so the ghost is still destroyed and
                // the switch still released.
                try
                {
                    if (AshlandsCrops.GhostField != null) AshlandsCrops.GhostField.SetValue(player, savedGhost);
                    if (AshlandsCrops.StatusField != null && savedStatus != null) AshlandsCrops.StatusField.SetValue(player, savedStatus);
                }
                catch (Exception ex) { Debug.LogWarning("noashcrops: could not restore the placement ghost: " + ex.Message); }
                // The ghost is destroyed only after the player's field no longer refers to it.
                if (ghost != null) UnityEngine.Object.Destroy(ghost);
                // Passes -1 to release the look-only switch that the two passes forced to 0 and 1.
                SeasonsLookOnly.ForceForTest(-1);
            }
        }
    }
}
