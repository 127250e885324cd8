/*
 * Runs an in-game check, as a coroutine, of the BuriedRocks rules for rocks made of several parts.
 * It spawns copies of rock prefabs near the local player, sinks them partly or fully into the
 * terrain, breaks chosen parts and reports each expected outcome through the check and skip
 * callbacks. Spawn places and sinks a rock, Split sorts its living parts by
 * BuriedRocks.LowestGround and Margin, BreakQuietly and Hit remove parts, and LoadDecided and Say
 * read BuriedRocks.Decision and Eligible. Run changes the shared BuriedRocks.Bypass and TestNoOre
 * flags during its cases and resets them in its finally block, where it also destroys every
 * spawned rock and any new nearby item drops. Here is a separate coroutine that only logs the
 * state of the rocks around the player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WelviRio
{
    internal static class BuriedRockTest
    {
        /// <summary>
        /// Name that the hash lookup in Run is expected to resolve to, and the prefab that every
        /// plain test rock is spawned from.
        /// </summary>
        private const string Prefab = "rock4_heath_frac";

        /// <summary>
        /// Resolved once through HarmonyLib; Run skips the whole test if either lookup is null, so
        /// BreakQuietly can invoke them without further checks.
        /// </summary>
        private static readonly MethodInfo s_save = AccessTools.Method(typeof(MineRock5), "SaveHealth");
        private static readonly MethodInfo s_mesh = AccessTools.Method(typeof(MineRock5), "UpdateMesh");

        /// <summary>
        /// Reads a part's health through BuriedRocks.AreaHealth; a value of zero or less is treated
        /// everywhere here as a broken part.
        /// </summary>
        private static float Hp(object area)
        {
            return (float)BuriedRocks.AreaHealth.GetValue(area);
        }

        /// <summary>
        /// Returns null when the stored value is not a Collider, and Spawn and Split skip such
        /// parts.
        /// </summary>
        private static Collider Col(object area)
        {
            return BuriedRocks.AreaCollider.GetValue(area) as Collider;
        }

        /// <summary>
        /// Unity's overloaded null check makes a destroyed rock count as gone, and a rock whose
        /// ZNetView is no longer valid counts the same way, which is how the waits in Run notice
        /// removal.
        /// </summary>
        private static bool Alive(MineRock5 rock)
        {
            ZNetView view = rock != null ? rock.GetComponent<ZNetView>() : null;
            return rock != null && view != null && view.IsValid();
        }

        /// <summary>
        /// Instantiates the prefab on the ground at the given x and z, adds it to made for cleanup
        /// before anything can fail, then moves it vertically. With full set, the top of the
        /// highest part ends one metre below the lowest ground under any part centre; otherwise the
        /// middle of the parts' height span sits at the ground of the spawn point. Returns null
        /// when there is no MineRock5 or no parts.
        /// </summary>
        private static MineRock5 Spawn(GameObject prefab, Vector3 at, bool full, List<GameObject> made, Action<string> log, string label)
        {
            float ground = ZoneSystem.instance.GetGroundHeight(at);
            GameObject obj = UnityEngine.Object.Instantiate(prefab, new Vector3(at.x, ground, at.z), Quaternion.identity);
            made.Add(obj);
            MineRock5 rock = obj.GetComponent<MineRock5>();
            if (rock == null)
                return null;

            // Collider bounds are only current once the new transform has been pushed to physics;
            // without this the measured bounds could be stale.
            Physics.SyncTransforms();
            IList areas = BuriedRocks.Areas(rock);
            if (areas == null || areas.Count == 0)
                return null;

            // Extreme starting values, so that the first measured collider replaces each one.
            float bottom = float.MaxValue;
            float top = float.MinValue;
            float lowestGround = float.MaxValue;
            foreach (object area in areas)
            {
                Collider col = Col(area);
                if (col == null)
                    continue;
                Bounds bounds = col.bounds;
                bottom = Mathf.Min(bottom, bounds.min.y);
                top = Mathf.Max(top, bounds.max.y);
                lowestGround = Mathf.Min(lowestGround, ZoneSystem.instance.GetGroundHeight(bounds.center));
            }

            // Example: full, with top 5 and lowest ground 2, gives shift 2 - 1 - 5 = -4, leaving
            // the top at 1; not full, with bottom 0, top 6 and ground 2, gives shift 2 - 3 = -1,
            // putting the middle at 2.
            float shift = full ? lowestGround - 1f - top : ground - (bottom + top) * 0.5f;
            Vector3 position = obj.transform.position + Vector3.up * shift;
            obj.transform.position = position;
            ZNetView view = obj.GetComponent<ZNetView>();
            // The ZDO position is set to match the moved transform.
            if (view != null && view.IsValid())
                view.GetZDO().SetPosition(position);
            // Synced again so that Split and the checks measure bounds at the new height.
            Physics.SyncTransforms();

            log("buriedrock: " + label + " " + areas.Count + " parts, " + (top - bottom).ToString("0.0") + " m tall, moved " + shift.ToString("0.0") + " m (" + (full ? "completely under the ground" : "middle at the ground") + "), now at " + position.ToString("F1") + " (ground " + ground.ToString("0.0") + ")");
            return rock;
        }

        /// <summary>
        /// Fills the two reused lists with indices of living parts. A part goes to above when no
        /// ground was found under it or its top rises more than Margin over that ground, and
        /// otherwise to buried. Example: with margin 0.5 and ground 10, a part topping at 10.3 is
        /// buried and one at 10.6 is above. Parts with no health or no collider are in neither
        /// list.
        /// </summary>
        private static void Split(MineRock5 rock, List<int> above, List<int> buried)
        {
            above.Clear();
            buried.Clear();
            IList areas = BuriedRocks.Areas(rock);
            float margin = BuriedRocks.Margin;
            for (int i = 0; i < areas.Count; i++)
            {
                if (Hp(areas[i]) <= 0f || Col(areas[i]) == null)
                    continue;
                Bounds bounds = Col(areas[i]).bounds;
                float ground;
                if (!BuriedRocks.LowestGround(bounds, out ground) || bounds.max.y > ground + margin)
                    above.Add(i);
                else
                    buried.Add(i);
            }
        }

        /// <summary>
        /// Sets each listed part's health to zero directly instead of through the damage RPC, then
        /// invokes the private SaveHealth and UpdateMesh so that the change is stored and shown;
        /// the indices must come from Split on the same rock.
        /// </summary>
        private static void BreakQuietly(MineRock5 rock, List<int> parts)
        {
            IList areas = BuriedRocks.Areas(rock);
            foreach (int part in parts)
                BuriedRocks.AreaHealth.SetValue(areas[part], 0f);
            s_save.Invoke(rock, null);
            s_mesh.Invoke(rock, null);
        }

        /// <summary>
        /// Sends one damage RPC for a single part. Pickaxe damage and tool tier are set high so
        /// that one hit is expected to break the part, and the hit is aimed at the collider centre
        /// and attributed to the player.
        /// </summary>
        private static void Hit(MineRock5 rock, int part, Player player)
        {
            Collider col = Col(BuriedRocks.Areas(rock)[part]);
            HitData hit = new HitData();
            hit.m_damage.m_pickaxe = 100000f;
            hit.m_toolTier = 100;
            hit.m_point = col.bounds.center;
            hit.m_hitCollider = col;
            hit.m_attacker = player.GetZDOID();
            rock.GetComponent<ZNetView>().InvokeRPC("RPC_Damage", hit, part);
        }

        /// <summary>
        /// Waits in 0.25 s steps until the rock has a load decision or is gone, giving up after 20
        /// s (at most 80 steps); it never fails, so callers read the decision afterwards.
        /// </summary>
        private static IEnumerator LoadDecided(MineRock5 rock)
        {
            for (float t = 0f; t < 20f && Alive(rock) && BuriedRocks.Decision(rock.gameObject.GetInstanceID()) == null; t += 0.25f)
                yield return new WaitForSeconds(0.25f);
        }

        /// <summary>
        /// Builds the detail text for checks: the current Eligible rule and reason while the rock
        /// exists, or gone, followed by the decision looked up by the given instance ID, so it can
        /// be asked for after the rock is destroyed.
        /// </summary>
        private static string Say(MineRock5 rock, int id)
        {
            string why = "";
            string state = Alive(rock) ? "still there (rule " + BuriedRocks.Eligible(rock, out why) + ": " + why + ")" : "gone";
            return state + "; decision: " + (BuriedRocks.Decision(id) ?? "none");
        }

        /// <summary>
        /// Logs one line per MineRock5 within radius of the local player: how many parts are
        /// standing, how far the top of the highest standing part rises above the lowest ground
        /// under it, local ownership, the current rule and the load decision. Yields a frame after
        /// each rock, so a large scan is spread over frames.
        /// </summary>
        internal static IEnumerator Here(Action<string> log, float radius)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                yield break;

            foreach (MineRock5 rock in UnityEngine.Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None))
            {
                if (rock == null || Vector3.Distance(rock.transform.position, player.transform.position) > radius)
                    continue;

                string why;
                int rule = BuriedRocks.Eligible(rock, out why);
                IList areas = BuriedRocks.Areas(rock);
                // Stays at float.MinValue when no standing part with an enabled collider has
                // ground under it, and the log then prints n/a.
                float highest = float.MinValue;
                int standing = 0;
                if (areas != null)
                {
                    foreach (object area in areas)
                    {
                        if (Hp(area) <= 0f)
                            continue;
                        standing++;
                        Collider col = Col(area);
                        float ground;
                        if (col != null && col.enabled && BuriedRocks.LowestGround(col.bounds, out ground))
                            highest = Mathf.Max(highest, col.bounds.max.y - ground);
                    }
                }

                ZNetView view = rock.GetComponent<ZNetView>();
                log("buriedhere: " + Utils.GetPrefabName(rock.gameObject.name) + " at " + rock.transform.position.ToString("F0") + ", " + standing + " standing, highest part top " + (highest == float.MinValue ? "n/a" : highest.ToString("0.00") + " m") + " above the lowest ground under it; owner " + (view != null && view.IsValid() && view.IsOwner()) + "; rule now " + rule + " (" + why + "); load decision: " + (BuriedRocks.Decision(rock.gameObject.GetInstanceID()) ?? "none"));
                yield return null;
            }
        }

        /// <summary>
        /// Runs the cases in order, skipping a case instead of failing it when the rock's layout
        /// does not have parts on both sides of the line. check takes a description, a pass
        /// condition and detail text; skip takes a case name and a reason. Everything spawned is
        /// tracked in made, and the finally block restores the flags and removes the rocks and any
        /// new drops, also when a case ends early.
        /// </summary>
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null || ZoneSystem.instance == null)
            {
                skip("buriedrock", "no player / scene");
                yield break;
            }
            // Without the reflected members no part health can be read or changed, so the test
            // stops before spawning anything.
            if (BuriedRocks.AreaHealth == null || BuriedRocks.AreaCollider == null || s_save == null || s_mesh == null)
            {
                skip("buriedrock", "MineRock5 fields / methods not found");
                yield break;
            }

            string resolved = null;
            // Finds which registered prefab has this stable name hash and checks that it is the
            // one named in Prefab; the rest of the test runs whatever that check returns.
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab != null && prefab.name.GetStableHashCode() == -1655434869)
                {
                    resolved = prefab.name;
                    break;
                }
            }
            check("buriedrock: the rocks near the base (hash -1655434869) are rock4_heath_frac", resolved == Prefab, "resolved to " + (resolved ?? "nothing"));

            GameObject rockPrefab = ZNetScene.instance.GetPrefab(Prefab);
            if (rockPrefab == null || rockPrefab.GetComponent<MineRock5>() == null)
            {
                skip("buriedrock", "rock4_heath_frac is not a MineRock5 prefab here");
                yield break;
            }

            log("buriedrock: switch " + BuriedRocks.Active + ", margin " + BuriedRocks.Margin.ToString("0.00") + " m");

            List<GameObject> made = new List<GameObject>();
            // Instance IDs of drops that already exist, so that cleanup removes only drops that
            // appeared during the test.
            HashSet<int> dropsBefore = new HashSet<int>();
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                dropsBefore.Add(drop.gameObject.GetInstanceID());

            // Horizontal facing direction; when the player looks almost straight up or down the
            // flattened vector is near zero, so world forward is used instead.
            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            forward = forward.sqrMagnitude < 0.01f ? Vector3.forward : forward.normalized;
            // Perpendicular to forward on the ground plane; the three rocks are laid out 18 m
            // apart along it, around a point 22 m ahead.
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            Vector3 center = player.transform.position + forward * 22f;
            List<int> above = new List<int>();
            List<int> buried = new List<int>();

            try
            {
                MineRock5 mainRock = Spawn(rockPrefab, center - side * 18f, false, made, log, "main rock");
                MineRock5 rockA = Spawn(rockPrefab, center, false, made, log, "rock (a)");
                // Only rock (b) is sunk completely; the others keep their middle at ground level
                // so that they have parts on both sides.
                MineRock5 rockB = Spawn(rockPrefab, center + side * 18f, true, made, log, "rock (b)");
                if (mainRock == null || rockA == null || rockB == null)
                {
                    skip("buriedrock", "spawn failed");
                    yield break;
                }

                // IDs are taken now because the rocks may be destroyed before their decisions are
                // read.
                int mainId = mainRock.gameObject.GetInstanceID();
                int idA = rockA.gameObject.GetInstanceID();
                int idB = rockB.gameObject.GetInstanceID();
                yield return LoadDecided(mainRock);
                yield return LoadDecided(rockA);
                yield return LoadDecided(rockB);

                log("buriedrock: load decisions - main: " + (BuriedRocks.Decision(mainId) ?? "none") + " | (a): " + (BuriedRocks.Decision(idA) ?? "none") + " | (b): " + (BuriedRocks.Decision(idB) ?? "none"));

                Split(mainRock, above, buried);
                log("buriedrock: main rock " + above.Count + " parts above the line, " + buried.Count + " buried");
                if (above.Count == 0 || buried.Count == 0)
                {
                    skip("buriedrock main", "the sunk rock has " + above.Count + " parts above and " + buried.Count + " buried - not a usable layout here");
                }
                else
                {
                    // Every above-ground part but the last is broken quietly, then the last is
                    // hit, so the hit leaves only buried parts; the rock is polled for up to 5 s
                    // and must then be gone, with a decision that mentions a hit.
                    int lastPart = above[above.Count - 1];
                    above.RemoveAt(above.Count - 1);
                    BreakQuietly(mainRock, above);
                    Hit(mainRock, lastPart, player);
                    for (float t = 0f; t < 5f && Alive(mainRock); t += 0.25f)
                        yield return new WaitForSeconds(0.25f);
                    check("buriedrock: a rock with only buried parts left is removed right after the hit", !Alive(mainRock) && (BuriedRocks.Decision(mainId) ?? "").Contains("after a hit"), Say(mainRock, mainId));
                }

                Split(rockA, above, buried);
                // Needs two parts above: one to keep and at least one to hit.
                if (above.Count < 2 || buried.Count == 0)
                {
                    skip("buriedrock (a)", above.Count + " parts above, " + buried.Count + " buried");
                }
                else
                {
                    // Keeps the above part whose collider reaches lowest, then breaks and hits the
                    // rest; after 3 s both the rock and that kept part must still be there.
                    int keep = above[0];
                    foreach (int part in above)
                    {
                        if (Col(BuriedRocks.Areas(rockA)[part]).bounds.min.y < Col(BuriedRocks.Areas(rockA)[keep]).bounds.min.y)
                            keep = part;
                    }
                    above.Remove(keep);
                    int lastPart = above[above.Count - 1];
                    above.RemoveAt(above.Count - 1);
                    BreakQuietly(rockA, above);
                    Hit(rockA, lastPart, player);
                    yield return new WaitForSeconds(3f);
                    check("buriedrock (a): a rock with one part still above the ground stays", Alive(rockA) && Hp(BuriedRocks.Areas(rockA)[keep]) > 0f, "kept part " + keep + "; " + Say(rockA, idA));
                }

                Split(rockB, above, buried);
                // Rock (b) is never hit, so only its load decision counts; it must still exist and
                // report untouched.
                check("buriedrock (b): an untouched rock stays even when completely buried", Alive(rockB) && above.Count == 0 && buried.Count > 0 && (BuriedRocks.Decision(idB) ?? "").Contains("untouched"), above.Count + " parts above, " + buried.Count + " buried; " + Say(rockB, idB));

                GameObject orePrefab = null;
                // The named ore prefabs are tried first, then any registered MineRock5 that
                // IsOreDeposit accepts.
                foreach (string name in new string[] { "rock4_copper", "rock4_copper_frac", "rock4_tin", "rock3_silver" })
                {
                    GameObject candidate = ZNetScene.instance.GetPrefab(name);
                    if (candidate != null && candidate.GetComponent<MineRock5>() != null && MineRock5_UpdateSupport.IsOreDeposit(candidate.GetComponent<MineRock5>()))
                    {
                        orePrefab = candidate;
                        break;
                    }
                }
                if (orePrefab == null)
                {
                    foreach (GameObject candidate in ZNetScene.instance.m_prefabs)
                    {
                        if (candidate != null && candidate.GetComponent<MineRock5>() != null && MineRock5_UpdateSupport.IsOreDeposit(candidate.GetComponent<MineRock5>()))
                        {
                            orePrefab = candidate;
                            break;
                        }
                    }
                }

                if (orePrefab == null)
                {
                    skip("buriedrock (d)", "no MineRock5 ore deposit prefab in this scene");
                }
                else
                {
                    log("buriedrock (d): ore deposit prefab " + orePrefab.name);
                    // Pass 0 sets TestNoOre and expects no change to the ore counters; pass 1
                    // clears it and expects OreParts to grow by exactly the buried count and
                    // OreItems by at least one. The deposits are spawned 12 m and 34 m ahead of
                    // the layout centre.
                    for (int pass = 0; pass < 2; pass++)
                    {
                        bool on = pass == 1;
                        BuriedRocks.TestNoOre = !on;
                        MineRock5 deposit = Spawn(orePrefab, center + forward * (on ? 34f : 12f) - side * 18f, false, made, log, on ? "ore deposit (d, on)" : "ore deposit (d, fail-first off)");
                        if (deposit == null)
                        {
                            skip("buriedrock (d)", "spawn failed");
                            break;
                        }

                        int depositId = deposit.gameObject.GetInstanceID();
                        yield return LoadDecided(deposit);

                        Split(deposit, above, buried);
                        if (above.Count == 0 || buried.Count == 0)
                        {
                            skip("buriedrock (d)", above.Count + " parts above, " + buried.Count + " buried");
                            break;
                        }

                        // The counters are sampled before the hit, so only this deposit's removal
                        // is measured, as a difference.
                        int buriedCount = buried.Count;
                        int partsBefore = BuriedRocks.OreParts;
                        int itemsBefore = BuriedRocks.OreItems;
                        int lastPart = above[above.Count - 1];
                        above.RemoveAt(above.Count - 1);
                        BreakQuietly(deposit, above);
                        Hit(deposit, lastPart, player);
                        for (float t = 0f; t < 5f && Alive(deposit); t += 0.25f)
                            yield return new WaitForSeconds(0.25f);

                        int parts = BuriedRocks.OreParts - partsBefore;
                        int items = BuriedRocks.OreItems - itemsBefore;
                        if (!on)
                            check("buriedrock (d) FAIL-FIRST: buried_ore_drops off - the deposit is removed, its " + buriedCount + " buried parts drop nothing", !Alive(deposit) && parts == 0 && items == 0, "parts +" + parts + ", items +" + items + "; " + Say(deposit, depositId));
                        else
                            check("buriedrock (d): ore deposit removed, its " + buriedCount + " buried parts drop their ore (as if mined)", !Alive(deposit) && parts == buriedCount && items > 0, "parts +" + parts + ", items +" + items + "; " + Say(deposit, depositId));
                    }
                    // Cleared here as well, so the later cases run with TestNoOre off.
                    BuriedRocks.TestNoOre = false;
                }

                // Confirms that the plain prefab used by the main rock is not an ore deposit.
                check("buriedrock: plain rocks drop no ore when removed (the main rock above is not an ore deposit)", !MineRock5_UpdateSupport.IsOreDeposit(rockPrefab.GetComponent<MineRock5>()), "rock4_heath_frac is an ore deposit?");

                // Case (c) repeats the main case with Bypass set; the rock must survive the hit
                // and Eligible must still return rule 1, so the rule held but the rock was kept.
                BuriedRocks.Bypass = true;
                MineRock5 rockC = Spawn(rockPrefab, center + forward * 20f, false, made, log, "rock (c)");
                if (rockC == null)
                {
                    skip("buriedrock (c)", "spawn failed");
                    yield break;
                }

                int idC = rockC.gameObject.GetInstanceID();
                yield return LoadDecided(rockC);

                Split(rockC, above, buried);
                if (above.Count == 0 || buried.Count == 0)
                {
                    skip("buriedrock (c)", above.Count + " parts above, " + buried.Count + " buried");
                }
                else
                {
                    int lastPart = above[above.Count - 1];
                    above.RemoveAt(above.Count - 1);
                    BreakQuietly(rockC, above);
                    Hit(rockC, lastPart, player);
                    yield return new WaitForSeconds(3f);
                    string why;
                    bool ruleMet = Alive(rockC) && BuriedRocks.Eligible(rockC, out why) == 1;
                    check("buriedrock (c): fail-first - switched off, the same all-buried rock stays", Alive(rockC) && ruleMet, "rule met " + ruleMet + "; " + Say(rockC, idC));
                }
            }
            finally
            {
                // Flags are reset first, so a case that ended early cannot leave them set.
                BuriedRocks.Bypass = false;
                BuriedRocks.TestNoOre = false;
                Vector3 playerAt = player != null ? player.transform.position : Vector3.zero;

                foreach (GameObject obj in made)
                {
                    if (obj == null)
                        continue;
                    ZNetView view = obj.GetComponent<ZNetView>();
                    if (view != null && view.IsValid())
                    {
                        // Ownership is claimed before ZNetScene.Destroy for networked objects;
                        // objects without a valid view are destroyed locally.
                        view.ClaimOwnership();
                        ZNetScene.instance.Destroy(obj);
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(obj);
                    }
                }

                int removed = 0;
                foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                {
                    // Only drops created during the test and lying within 60 m of the layout
                    // centre are removed.
                    if (drop == null || dropsBefore.Contains(drop.gameObject.GetInstanceID()) || Vector3.Distance(drop.transform.position, center) > 60f)
                        continue;
                    ZNetView view = drop.GetComponent<ZNetView>();
                    if (view != null && view.IsValid())
                    {
                        view.ClaimOwnership();
                        ZNetScene.instance.Destroy(drop.gameObject);
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(drop.gameObject);
                    }
                    removed++;
                }

                // made.Count includes the ore deposits and entries that were already destroyed
                // during the cases.
                log("buriedrock: cleaned up " + made.Count + " rocks and " + removed + " dropped items (player at " + playerAt.ToString("F0") + ")");
            }
        }
    }
}
