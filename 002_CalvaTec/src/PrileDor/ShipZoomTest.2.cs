/*
 * Runs an in-game check of the ship follow zoom as a coroutine that reports through three
 * callbacks: log for notes, check for pass or fail results, and skip for cases it cannot reach.
 * Every limit is measured the same way. Set writes the ship_zoom balance entry on or off, Out
 * pushes the camera distance to 1000, and after a short real-time wait Dist reads back what
 * UpdateCamera clamped it to. FindSea and Place move the player, and Kill removes spawned hulls.
 * Run saves the state it alters before its try block and puts it back in its finally block when
 * the run ends or throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Bootstrap;
using PrireTo;
using HarmonyLib;
using UnityEngine;

namespace PrileDor
{
    /// <summary>
    /// The ship follow zoom (ShipZoom.cs) checked against the game itself. The checks cover four things:
    /// the transpiled Clamp site in GameCamera.UpdateCamera(), the hull-length steps of the anchor ships,
    /// the limit on foot, and the limit as driver, seated passenger and on deck of each anchor ship (and of one
    /// Balrond Shipyard hull) spawned on open water. The GameCamera limit fields must never be written.
    /// Everything the run changes is restored when it ends.
    /// </summary>
    internal static class ShipZoomTest
    {
        /// <summary>
        /// These are private GameCamera, Humanoid and Player members reached by reflection, and any
        /// of them is null if the lookup fails. Run tests each one for null before use, and it ends
        /// at once when F_distance is missing.
        /// </summary>
        private static readonly FieldInfo F_distance = AccessTools.Field(typeof(GameCamera), "m_distance");
        private static readonly FieldInfo F_freeFly = AccessTools.Field(typeof(GameCamera), "m_freeFly");
        private static readonly FieldInfo F_rightItem = AccessTools.Field(typeof(Humanoid), "m_rightItem");
        private static readonly MethodInfo M_stopDoodad = AccessTools.Method(typeof(Player), "StopDoodadControl");
        /// <summary>Balrond Shipyard ship prefabs; the first one that is loaded joins the live check.</summary>
        private static readonly string[] Balrond = { "Holk", "Knarr", "Snekke", "KnarrBal", "SnekkeShip_bal", "Trailership" };

        /// <summary>
        /// Real-time waits keep the test's pauses independent of the game's time scale; each call
        /// creates a fresh wait object.
        /// </summary>
        private static WaitForSecondsRealtime Rt(float s) => new WaitForSecondsRealtime(s);

        /// <summary>A distance no camera reaches: UpdateCamera clamps any m_distance down to the limit it computes, so this reads it.</summary>
        private static void Out(GameCamera gc) => F_distance.SetValue(gc, 1000f);
        /// <summary>
        /// This gives the limit only after Out and a wait long enough for UpdateCamera to have run
        /// at least once; otherwise it is just the current distance.
        /// </summary>
        private static float Dist(GameCamera gc) => (float)F_distance.GetValue(gc);

        /// <summary>Install (or overwrite) the test's ship_zoom balance, switched on or off.</summary>
        private static void Set(bool on)
        {
            // Keys compare case-insensitively. The expected factor in Run, 1 + 0.1 × step, assumes
            // the step_percent of 10 written here.
            Dictionary<string, string> sub = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "enabled", on ? "true" : "false" },
                { "step_percent", "10" },
                { "base_ship", "Karve" },
                { "overrides", "" },
            };
            // The whole sub-dictionary is replaced on each call, so any entry present before the
            // run is hidden until the finally block in Run puts the saved one back.
            Balance.Current.Extra["ship_zoom"] = sub;
        }

        /// <summary>Destroy a world object: through the network when it has a valid ZNetView (claiming ownership first), locally otherwise.</summary>
        private static void Kill(GameObject go)
        {
            // A null object is ignored, so the finally block can call this whether or not a ship
            // is still spawned.
            if (go == null)
                return;
            ZNetView zn = go.GetComponent<ZNetView>();
            // An object without a ZNetView, or with one that is not valid, falls through to a
            // plain Unity destroy.
            if (zn != null && zn.IsValid())
            {
                if (!zn.IsOwner())
                    zn.ClaimOwnership();
                ZNetScene.instance.Destroy(go);
            }
            else
            {
                UnityEngine.Object.Destroy(go);
            }
        }

        private static string N(float f)
        {
            // Fixed two decimals in the invariant culture, so the log always uses a dot separator:
            // 8 becomes "8.00" and 17.6 becomes "17.60".
            return f.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static bool Eq(float a, float b)
        {
            // The tolerance is 0.02. For example, 17.60 and 17.59 count as equal, while 17.60 and
            // 17.57 differ by 0.03 and do not.
            return Mathf.Abs(a - b) < 0.02f;
        }

        /// <summary>Move the player (transform and rigidbody) to an absolute position and stop the rigidbody.</summary>
        internal static void Place(Player p, Vector3 pos)
        {
            // The rigidbody position is set as well as the transform, and its velocity is zeroed,
            // so the player carries no speed into the new spot.
            p.transform.position = pos;
            Rigidbody rb = p.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.position = pos;
                rb.velocity = Vector3.zero;
            }
        }

        /// <summary>First spot near a position, found by ringing outward, where the water is at least 10 m deep there and 40 m around, outside the Ashlands ocean and the Deep North. False when there is no such spot within 6 km.</summary>
        internal static bool FindSea(Vector3 near, out Vector3 spot, out string why)
        {
            spot = Vector3.zero;
            why = "";
            if (WorldGenerator.instance == null || ZoneSystem.instance == null)
            {
                why = "no WorldGenerator / ZoneSystem";
                return false;
            }
            // Depth is measured from this water level down to the terrain height at each sample.
            float level = ZoneSystem.instance.m_waterLevel;
            int tested = 0;
            // The search runs in rings every 50 m out to 6000 m, and r = 0 tests only the start
            // point. Each ring has about one point per 100 m of circumference but never fewer than
            // 8. For example, r = 50 gives 314 m, ceil 3.14 = 4, which is raised to 8, and r =
            // 1000 gives ceil 62.8 = 63 points.
            for (float r = 0f; r <= 6000f; r += 50f)
            {
                int n = r < 1f ? 1 : Mathf.Max(8, Mathf.CeilToInt((float)(2.0 * Math.PI) * r / 100f));
                for (int k = 0; k < n; k++)
                {
                    // Angle 0 lies along +z from near (sin 0 = 0, cos 0 = 1), and increasing
                    // angles turn toward +x.
                    float a = (float)k * 2f * Mathf.PI / n;
                    float x = near.x + Mathf.Sin(a) * r;
                    float z = near.z + Mathf.Cos(a) * r;
                    tested++;
                    // Distance from the origin is measured in the x-z plane only; points farther
                    // than 9500 m are skipped before any height is sampled.
                    if (new Vector2(x, z).magnitude > 9500f)
                        continue;
                    if (WorldGenerator.GetAshlandsOceanGradient(x, z) > -2f || WorldGenerator.IsDeepnorth(x, z))
                        continue;
                    bool open = true;
                    // Five samples are taken: dk 0 is the point itself, 1 and 2 are 40 m along +x
                    // and −x, and 3 and 4 are 40 m along +z and −z. The loop stops at the first
                    // sample shallower than 10 m, and that one sample rejects the point.
                    for (int dk = 0; dk < 5 && open; dk++)
                    {
                        float dx = dk == 1 ? 40f : (dk == 2 ? -40f : 0f);
                        float dz = dk == 3 ? 40f : (dk == 4 ? -40f : 0f);
                        open = level - WorldGenerator.instance.GetHeight(x + dx, z + dz) >= 10f;
                    }
                    if (!open)
                        continue;
                    // The returned y is the water surface, not the seabed.
                    spot = new Vector3(x, level, z);
                    return true;
                }
            }
            // tested counts every point visited, including those skipped by the radius and biome
            // checks.
            why = "no open water >= 10 m deep within 6 km (" + tested + " points tested)";
            return false;
        }

        /// <summary>Is the transpiler on GameCamera.UpdateCamera the ship zoom (declaring type = the ShipZoom class)?</summary>
        private static bool HasTranspiler()
        {
            // Harmony returns null patch info for a method that nothing patches, which counts here
            // as no transpiler.
            MethodInfo m = AccessTools.Method(typeof(GameCamera), "UpdateCamera");
            Patches pi = m == null ? null : Harmony.GetPatchInfo(m);
            if (pi == null)
                return false;
            foreach (Patch p in pi.Transpilers)
            {
                // The match is on the patch method's declaring type, so another transpiler on the
                // same method does not satisfy the check.
                if (p.PatchMethod != null && p.PatchMethod.DeclaringType == typeof(GameCamera_UpdateCamera_ShipZoom340))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The whole check. The player is put in god mode, free fly is switched off, a placement tool is unequipped,
        /// the inventory is closed and the carry limit is raised. The finally block restores all of these, along with
        /// the balance, the player's position and the camera distance, and it removes any ship still spawned.
        /// </summary>
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            // One frame passes before the player, camera and balance are read.
            yield return null;
            Player p = Player.m_localPlayer;
            GameCamera gc = GameCamera.instance;
            // Nothing has been changed yet when this fails, and the try block has not started, so
            // the run ends with one failed check and no restore is needed.
            if (p == null || gc == null || F_distance == null || ZNetScene.instance == null || Balance.Current == null)
            {
                check("shipzoom", false, "needs a loaded world, the local player, GameCamera (+ m_distance) and the balance");
                yield break;
            }
            // hadKey records whether the entry existed at all, so the restore can remove a key the
            // run added instead of writing back a null.
            bool hadKey = Balance.Current.Extra.TryGetValue("ship_zoom", out Dictionary<string, string> savedSub);
            // The two camera limits read here are the bases for every expected value below, and
            // step 4 compares against them to show they were never written.
            float savedOn = gc.m_maxDistance;
            float savedOff = gc.m_maxDistanceBoat;
            // The raw camera distance is restored last, because every Out call overwrites it with
            // 1000.
            float savedDist = (float)F_distance.GetValue(gc);
            Vector3 savedPos = p.transform.position;
            Quaternion savedRot = p.transform.rotation;
            bool godMode = p.InGodMode();
            bool freeFly = F_freeFly != null && (bool)F_freeFly.GetValue(gc);
            // savedTool is set only while the player is in place mode, and it is the right-hand
            // item at that moment; the finally block re-equips it.
            ItemDrop.ItemData savedTool = p.InPlaceMode() && F_rightItem != null ? F_rightItem.GetValue(p) as ItemDrop.ItemData : null;
            // This value is only logged. The passenger check instead accepts either base and names
            // the one it measured.
            bool client = Chainloader.PluginInfos.ContainsKey("zalnenex.clienttweaks");
            // driver holds the hull spawned in the current loop pass, so the finally block can
            // remove it if the run stops midway. teleported tells the finally block to teleport
            // back rather than place the player.
            GameObject driver = null;
            bool teleported = false;
            float savedCarry = p.m_maxCarryWeight;
            try
            {
                // God mode is switched on so that damage does not end the run while the player is
                // teleported, dropped and placed on ships.
                p.SetGodMode(true);
                // Free fly is switched off so the distance read is that of the normal follow
                // camera.
                if (freeFly)
                    gc.ToggleFreeFly();
                if (savedTool != null)
                    p.UnequipItem(savedTool, false);
                if (InventoryGui.IsVisible())
                    InventoryGui.instance.Hide();

                // m_minDistance is only logged, and the values in brackets are the prefab figures
                // the log compares against.
                log("shipzoom: GameCamera m_minDistance " + N(gc.m_minDistance) + ", m_maxDistance (on foot) " + N(savedOn) + ", m_maxDistanceBoat " + N(savedOff) + " (prefab _GameMain: 1 / 8 / 16); ZalneNex Client Tweaks loaded " + client);

                // ---- (0) the transpiler is the one live clamp site, and exactly one is inserted ----
                check("shipzoom (0): transpiler on GameCamera.UpdateCamera, exactly one Clamp site", HasTranspiler() && ShipZoom.Inserted == 1, "transpiler attached " + HasTranspiler() + ", sites " + ShipZoom.Inserted);

                // ---- (1) the ship prefabs' hull lengths -> steps, and the anchors' expected steps ----
                Set(true);
                // The anchors are read with the zoom switched on. The log assumes AnchorNames is
                // ordered Raft, Karve, VikingShip, VikingShip_Ashlands.
                float[] anchors = ShipZoom.Anchors();
                log("shipzoom: anchors (m) Raft " + N(anchors[0]) + ", Karve " + N(anchors[1]) + ", VikingShip " + N(anchors[2]) + ", VikingShip_Ashlands " + N(anchors[3]));
                // This pass only logs each registered prefab that has a Ship component, with its
                // hull length, step and factor; it checks nothing.
                foreach (GameObject pre in ZNetScene.instance.m_prefabs)
                {
                    Ship sh = pre != null ? pre.GetComponent<Ship>() : null;
                    if (sh == null)
                        continue;
                    float len = ShipZoom.LengthOf(sh);
                    log("shipzoom: ship prefab " + pre.name + " hull " + N(len) + " m -> step " + ShipZoom.StepOf(pre.name, len) + " (x" + N(ShipZoom.Factor(ShipZoom.StepOf(pre.name, len))) + ")");
                }
                // These are the expected steps in AnchorNames order: the Raft one step below the
                // Karve base, the Karve at 0, then 1 and 2 above it.
                int[] expectStep = { -1, 0, 1, 2 };
                for (int i = 0; i < 4; i++)
                {
                    // The length comes from the registered prefab, so no ship needs to exist in
                    // the world for step 1.
                    float len = ShipZoom.LengthOfPrefab(ShipZoom.AnchorNames[i]);
                    int step = ShipZoom.StepOf(ShipZoom.AnchorNames[i], len);
                    check("shipzoom (1): " + ShipZoom.AnchorNames[i] + " step " + expectStep[i], step == expectStep[i], "hull " + N(len) + " m, step " + step);
                }

                // ---- (2) on foot: the limit is the vanilla one, switched on or off ----
                p.transform.position = savedPos;
                // Half a second lets the position written above settle before anything is measured
                // on foot.
                yield return Rt(0.5f);
                // Each limit is read twice, first with the zoom off and then on. The 0.35 s
                // real-time wait lets UpdateCamera clamp the 1000 m distance before Dist reads it.
                Set(false);
                Out(gc);
                yield return Rt(0.35f);
                float offLimit = Dist(gc);
                Set(true);
                Out(gc);
                yield return Rt(0.35f);
                float onFoot = Dist(gc);
                Ship curS;
                int curStep;
                // The on-foot result passes only if CurrentShip finds no ship and both readings
                // equal the camera's on-foot maximum.
                curS = ShipZoom.CurrentShip(p, out curStep);
                check("shipzoom (2): on foot the zoom limit is unchanged", curS == null && Eq(offLimit, savedOn) && Eq(onFoot, savedOn), "on a ship " + (curS != null) + "; limit off " + N(offLimit) + ", on " + N(onFoot) + " (want m_maxDistance " + N(savedOn) + ")");

                // ---- (3) live, on open water: the limit as driver, as seated passenger and on deck of each anchor ship and of one Balrond hull ----
                List<string> prefabs = new List<string>(ShipZoom.AnchorNames);
                // Only the first Balrond prefab that exists and has a Ship component is added, so
                // the list holds at most five ships.
                foreach (string bp in Balrond)
                {
                    if (ZNetScene.instance.GetPrefab(bp) != null && ZNetScene.instance.GetPrefab(bp).GetComponent<Ship>() != null)
                    {
                        prefabs.Add(bp);
                        break;
                    }
                }
                // A count of 4 means only the anchors are in the list.
                if (prefabs.Count == 4)
                    log("shipzoom: no Balrond Shipyard ship prefab found (" + string.Join(",", Balrond) + ")");
                Vector3 fwd = p.transform.forward;
                fwd.y = 0f;
                // A facing with almost no horizontal part falls back to +z; otherwise fwd is the
                // player's facing flattened to unit length.
                fwd = fwd.sqrMagnitude < 0.01f ? Vector3.forward : fwd.normalized;
                // This is fwd turned 90° in the horizontal plane: fwd (0,0,1) gives (1,0,0).
                Vector3 left = new Vector3(fwd.z, 0f, -fwd.x);
                log("shipzoom: carry " + N(p.GetInventory().GetTotalWeight()) + " / " + N(p.GetMaxCarryWeight()) + " kg, encumbered " + p.IsEncumbered() + " (limit raised for the step)");
                // The carry limit is raised so that the weight carried leaves the player
                // unencumbered during the ship step; the finally block restores the saved value.
                p.m_maxCarryWeight = 100000f;
                Vector3 sea;
                string seaWhy;
                // When no water is found, the list is emptied, so neither the teleport nor the
                // ship loop runs, and sea stays at the zero vector.
                if (!FindSea(savedPos, out sea, out seaWhy))
                {
                    check("shipzoom (3): open water for the ships", false, seaWhy);
                    prefabs.Clear();
                }
                float waterL = ZoneSystem.instance.m_waterLevel;
                // Hulls spawn 0.5 m above the water at the spot, and the player spawns 1 m above
                // it and 30 m to the side along left, so the two do not overlap.
                Vector3 floatPos = new Vector3(sea.x, waterL + 0.5f, sea.z);
                Vector3 spawn = new Vector3(sea.x, waterL + 1f, sea.z) + left * 30f;
                if (prefabs.Count > 0)
                {
                    // The logged depth is taken at the centre sample, and the distance is
                    // horizontal only.
                    log("shipzoom: open water at (" + N(sea.x) + ", " + N(sea.z) + "), depth " + N(waterL - WorldGenerator.instance.GetHeight(sea.x, sea.z)) + " m, " + N(Vector3.Distance(new Vector3(savedPos.x, 0f, savedPos.z), new Vector3(sea.x, 0f, sea.z))) + " m from the start");
                    teleported = true;
                    // teleported is set before the call, so the finally block teleports back even
                    // if the run ends during the wait.
                    p.TeleportTo(spawn, Quaternion.LookRotation(fwd), true);
                    yield return Rt(1f);
                    // The wait lasts while the teleport is in progress, capped at 30 s, and is
                    // followed by two more seconds.
                    float wt = 0f;
                    while (p.IsTeleporting() && wt < 30f)
                    {
                        wt += 0.5f;
                        yield return Rt(0.5f);
                    }
                    yield return Rt(2f);
                }

                foreach (string bp in prefabs)
                {
                    GameObject pre = ZNetScene.instance.GetPrefab(bp);
                    if (pre == null)
                    {
                        skip("shipzoom " + bp, "no prefab");
                        continue;
                    }
                    // Each pass starts the player at the same spawn point, beside where the hull
                    // appears.
                    Place(p, spawn);
                    yield return Rt(0.5f);
                    // The hull is created with a plain Instantiate. The settle loop then waits for
                    // its ZNetView to be valid and owned.
                    driver = UnityEngine.Object.Instantiate(pre, floatPos, Quaternion.LookRotation(fwd));
                    Ship hull = driver.GetComponent<Ship>();
                    ZNetView dzn = driver.GetComponent<ZNetView>();
                    Rigidbody rb = driver.GetComponent<Rigidbody>();
                    // settle: up to ten seconds until the ship is owned, at the water level and nearly still
                    float settle = 0f;
                    bool owned = false;
                    // Checks run every 0.5 s from 2 s on. If ten seconds pass without all
                    // conditions met, owned stays false, and the checks below still run with that
                    // state in the log.
                    for (; settle < 10f;)
                    {
                        yield return Rt(0.5f);
                        settle += 0.5f;
                        if (settle >= 2f && dzn != null && dzn.IsValid() && dzn.IsOwner() && Mathf.Abs(driver.transform.position.y - waterL) < 3f && (rb == null || rb.velocity.magnitude < 1f))
                        {
                            owned = true;
                            break;
                        }
                    }
                    int step = ShipZoom.StepOf(hull);
                    // For an anchor, want is its index in AnchorNames and the factor uses
                    // expectStep rather than the computed step; for the Balrond hull, want is −1
                    // and the computed step is used. For example, VikingShip at index 2 gives 1 +
                    // 0.1 × 1 = 1.10, and the Raft gives 0.90.
                    int want = Array.IndexOf(ShipZoom.AnchorNames, bp);
                    float factor = 1f + 0.1f * (want >= 0 ? expectStep[want] : step);
                    // The log gives the computed step next to the settle result, so a wrong factor
                    // can be traced to either one.
                    log("shipzoom: " + bp + " hull " + N(ShipZoom.LengthOf(hull)) + " m, computed step " + step + "; afloat + owned " + owned + " after " + N(settle) + " s (y " + N(driver.transform.position.y) + ", water " + N(waterL) + ", owner " + (dzn != null && dzn.IsValid() && dzn.IsOwner()) + ")");

                    // driving: the player is moved into the ship's volume, the helm is taken with its real Interact, and the limit is read once the player controls the ship
                    ShipControlls helm = driver.GetComponentInChildren<ShipControlls>();
                    // The helm's attach point is preferred, with its transform as fallback. conv
                    // stays null only when there is no helm, and the on-deck step then uses the
                    // hull's own transform.
                    Transform conv = helm != null && helm.m_attachPoint != null ? helm.m_attachPoint : helm != null ? helm.transform : null;
                    if (helm == null)
                    {
                        skip("shipzoom " + bp + " driver", "no ShipControlls");
                    }
                    else
                    {
                        // This loop retries for up to 10 s of counted waits. When the player is
                        // not both inside the ship's volume and standing on it, they are placed
                        // 0.6 m above the helm point, and Interact is tried whenever they stand on
                        // the hull.
                        for (float t = 0f; t < 10f && p.GetControlledShip() != hull;)
                        {
                            if (Ship.GetLocalShip() != hull || p.GetStandingOnShip() != hull)
                            {
                                Place(p, conv.position + Vector3.up * 0.6f);
                                yield return Rt(0.75f);
                                t += 0.75f;
                            }
                            if (p.GetStandingOnShip() == hull)
                                helm.Interact(p, false, false);
                            yield return Rt(0.5f);
                            t += 0.5f;
                        }
                        if (p.GetControlledShip() != hull)
                        {
                            check("shipzoom (3) " + bp + " driver: the helm is taken", false, "not taken in 10 s: in the ship's volume " + (Ship.GetLocalShip() == hull) + ", standing on it " + (p.GetStandingOnShip() == hull) + ", encumbered " + p.IsEncumbered() + ", helm user " + helm.GetUser() + ", player " + N(Vector3.Distance(p.transform.position, conv.position)) + " m from the helm");
                        }
                        else
                        {
                            Set(false);
                            Out(gc);
                            yield return Rt(0.35f);
                            float offD = Dist(gc);
                            Set(true);
                            Out(gc);
                            yield return Rt(0.35f);
                            float onD = Dist(gc);
                            // The driver's base is m_maxDistanceBoat; for example, 16 × 1.10 =
                            // 17.60 for a VikingShip.
                            float want2 = savedOff * factor;
                            check("shipzoom (3) " + bp + " driver: off = base, on = base x " + N(factor), Eq(offD, savedOff) && Eq(onD, want2), "limit off " + N(offD) + " (want m_maxDistanceBoat " + N(savedOff) + "), on " + N(onD) + " (want " + N(savedOff) + " x " + N(factor) + " = " + N(want2) + "); role " + ShipZoom.LastRole + ", factor used " + N(ShipZoom.LastFactor));
                            // getting off the helm
                            if (M_stopDoodad != null)
                                M_stopDoodad.Invoke(p, null);
                            // StopDoodadControl is invoked by reflection first, then AttachStop
                            // runs if the player is still attached, so the passenger step starts
                            // free.
                            if (p.IsAttached())
                                p.AttachStop();
                            yield return Rt(0.5f);
                        }
                    }
                    // a seated passenger: the first chair on the ship
                    Chair seat = null;
                    // Inactive chairs are included. Only chairs with m_inShip count, and a ship
                    // without one skips the passenger check with no report.
                    foreach (Chair c in driver.GetComponentsInChildren<Chair>(true))
                    {
                        if (c.m_inShip)
                        {
                            seat = c;
                            break;
                        }
                    }
                    if (seat != null)
                    {
                        Transform seatAt = seat.m_attachPoint != null ? seat.m_attachPoint : seat.transform;
                        // Each try counts 1.5 s (0.5 inside the loop and 1 in the increment),
                        // which allows seven tries, at t = 0, 1.5, 3, 4.5, 6, 7.5 and 9.
                        for (float t = 0f; t < 10f && !p.IsAttachedToShip(); t += 1f)
                        {
                            Place(p, seatAt.position + Vector3.up * 0.3f);
                            yield return Rt(0.5f);
                            t += 0.5f;
                            seat.Interact(p, false, false);
                            yield return Rt(1f);
                        }
                        if (!p.IsAttachedToShip())
                        {
                            check("shipzoom (3) " + bp + " seated passenger: seated", false, "Chair.Interact did not seat the player in 10 s (" + N(Vector3.Distance(p.transform.position, seatAt.position)) + " m from the seat, use distance " + N(seat.m_useDistance) + ", encumbered " + p.IsEncumbered() + ")");
                        }
                        else
                        {
                            Set(false);
                            Out(gc);
                            yield return Rt(0.35f);
                            float offD = Dist(gc);
                            Set(true);
                            Out(gc);
                            yield return Rt(0.35f);
                            float onD = Dist(gc);
                            // The passenger's base is whatever the zoom-off reading gave, and a
                            // factor below 1 never takes it under min(offD, m_maxDistance). For
                            // example, with the Raft, offD 16 and on-foot 8, 16 × 0.9 = 14.4 stays
                            // 14.4, while offD 8 gives 7.2, which is raised to 8.
                            float want2 = offD * factor;
                            if (factor < 1f)
                                want2 = Mathf.Max(want2, Mathf.Min(offD, savedOn));
                            check("shipzoom (3) " + bp + " seated passenger: on = today's limit x " + N(factor), (Eq(offD, savedOff) || Eq(offD, savedOn)) && Eq(onD, want2), "limit off " + N(offD) + " (today's: " + (Eq(offD, savedOff) ? "the driver's, Client Tweaks" : "the on-foot limit") + "), on " + N(onD) + " (want " + N(want2) + "); role " + ShipZoom.LastRole);
                            p.AttachStop();
                            yield return Rt(0.5f);
                        }
                    }
                    // on deck, in the ship's volume, neither driving nor seated
                    Transform park = conv != null ? conv : driver.transform;
                    // The player is placed 0.8 m above the helm point up to five times, once per
                    // second, until GetLocalShip returns this hull.
                    for (float t = 0f; t < 5f && Ship.GetLocalShip() != hull; t += 1f)
                    {
                        Place(p, park.position + Vector3.up * 0.8f);
                        yield return Rt(1f);
                    }
                    yield return Rt(0.5f);
                    if (Ship.GetLocalShip() != hull)
                    {
                        check("shipzoom (3) " + bp + " on deck: in the ship's volume", false, "Ship.GetLocalShip() is not this ship after 5 s");
                    }
                    else
                    {
                        Set(false);
                        Out(gc);
                        yield return Rt(0.35f);
                        float offD = Dist(gc);
                        Set(true);
                        Out(gc);
                        yield return Rt(0.35f);
                        float onD = Dist(gc);
                        // On deck the base is the on-foot limit. A factor below 1 leaves it
                        // unchanged, so for the Raft 8 × 0.9 would be 7.2, but 8 is expected.
                        float want2 = savedOn * factor;
                        if (factor < 1f)
                            want2 = savedOn; // never shrinks
                        check("shipzoom (3) " + bp + " on deck: off = on-foot limit, on = " + (factor < 1f ? "unchanged (never shrinks)" : "x " + N(factor)), Eq(offD, savedOn) && Eq(onD, want2), "limit off " + N(offD) + " (want " + N(savedOn) + "), on " + N(onD) + " (want " + N(want2) + "); role " + ShipZoom.LastRole);
                    }
                    // The player is moved off the hull before it is destroyed, and driver is
                    // cleared so the finally block does not destroy it a second time.
                    Place(p, spawn);
                    yield return Rt(0.5f);
                    Kill(driver);
                    driver = null;
                    yield return Rt(0.5f);
                }

                // back on land the limit is the on-foot one again
                if (teleported)
                {
                    // The return uses the same bounded wait as the trip out. teleported is cleared
                    // afterwards, so the finally block only places the player.
                    p.TeleportTo(savedPos, savedRot, true);
                    yield return Rt(1f);
                    float wt = 0f;
                    while (p.IsTeleporting() && wt < 30f)
                    {
                        wt += 0.5f;
                        yield return Rt(0.5f);
                    }
                    yield return Rt(1f);
                    teleported = false;
                    Set(true);
                    Out(gc);
                    yield return Rt(0.35f);
                    // This reading confirms that leaving the water drops the limit back to
                    // m_maxDistance with the zoom still on.
                    float finalDist = Dist(gc);
                    check("shipzoom (3): back on land the limit is the on-foot one", Eq(finalDist, savedOn), "limit " + N(finalDist) + " (want " + N(savedOn) + ")");
                }

                // ---- (4) the GameCamera fields are never written ----
                check("shipzoom (4): GameCamera fields never written", Mathf.Approximately(gc.m_maxDistance, savedOn) && Mathf.Approximately(gc.m_maxDistanceBoat, savedOff), "m_maxDistance " + N(gc.m_maxDistance) + " (was " + N(savedOn) + "), m_maxDistanceBoat " + N(gc.m_maxDistanceBoat) + " (was " + N(savedOff) + ")");
            }
            finally
            {
                // AttachStop is wrapped so that an exception there cannot stop the rest of the
                // restore.
                try
                {
                    if (p.IsAttached())
                        p.AttachStop();
                }
                catch (Exception)
                {
                }
                if (driver != null)
                    Kill(driver);
                // The saved sub-dictionary reference is put back, and a key that was absent at the
                // start is removed.
                if (hadKey)
                    Balance.Current.Extra["ship_zoom"] = savedSub;
                else
                    Balance.Current.Extra.Remove("ship_zoom");
                if (p != null)
                    p.m_maxCarryWeight = savedCarry;
                // Position, rotation, god mode and the tool are restored only for a player who is
                // still the local player and alive; the balance, carry limit and camera are
                // restored in any case.
                if (p != null && Player.m_localPlayer == p && !p.IsDead())
                {
                    if (teleported)
                    {
                        p.TeleportTo(savedPos, savedRot, true);
                    }
                    else
                    {
                        Place(p, savedPos);
                        p.transform.rotation = savedRot;
                    }
                    p.SetGodMode(godMode);
                    // The tool is re-equipped only if it is still in the inventory.
                    if (savedTool != null && p.GetInventory().ContainsItem(savedTool))
                        p.EquipItem(savedTool, false);
                }
                // The distance saved at the start replaces the 1000 or clamped value left by the
                // last Out.
                F_distance.SetValue(gc, savedDist);
                // ToggleFreeFly flips the state, so it is called only when free fly was on at the
                // start and is now off.
                if (freeFly && F_freeFly != null && !(bool)F_freeFly.GetValue(gc))
                    gc.ToggleFreeFly();
            }
        }
    }
}
