/*
 * Runs an in-game coroutine test of PetShips. It finds open water through
 * PrileDor.ShipZoomTest.FindSea and OpenHeading, teleports the player there, and spawns a Karve
 * with a tamed Wolf on its deck. Drive then moves the hull by writing its velocity every physics
 * step and reports through the shared static fields s_driveSpeed and s_driveMaxMove, which Run
 * reads right after each drive ends, so drives run one at a time. The stages run in order: with
 * PetShips.TestEnabled at 0 the following wolf must drift; at 1 it must settle and count as cargo;
 * then it must wake after a stop and be let go when the ship is destroyed. Results go out through
 * the caller's log, check and skip delegates, and the finally block resets TestEnabled, removes
 * the spawned objects and teleports the player back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace IxteVel
{
    // In-game test for pets on ships: a tamed wolf on a Karve at sea is driven,
    // stopped and finally loses its ship; each stage is checked and logged.
    internal static class PetShipTest
    {
        /// <summary>
        /// Reflection handle on the ship's private player list, used to add the player when the
        /// onboard trigger missed him and to remove him again in the finally block; when the field
        /// is not found, AccessTools.Field gives null and both steps are skipped.
        /// </summary>
        private static readonly System.Reflection.FieldInfo F_players = HarmonyLib.AccessTools.Field(typeof(Ship), "m_players");
        /// <summary>
        /// Read only by PathOk, for the diagnostic text in the stage 4 check.
        /// </summary>
        private static readonly System.Reflection.FieldInfo F_pathOk = HarmonyLib.AccessTools.Field(typeof(BaseAI), "m_lastFindPathResult");
        /// <summary>
        /// Horizontal distance over elapsed time of the last Drive, or 0 when the hull was gone or
        /// no time passed.
        /// </summary>
        private static float s_driveSpeed;
        /// <summary>
        /// Largest move-input magnitude of the watched character during the last Drive; every Drive
        /// resets it to 0, even one with no watched character.
        /// </summary>
        private static float s_driveMaxMove;

        /// <summary>
        /// Two decimals with the invariant culture, so 6f logs as "6.00" whatever the machine's
        /// locale.
        /// </summary>
        private static string N(float v)
        {
            return v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static void Kill(GameObject go)
        {
            // Both the spawned objects and the nulled references reach here from the finally
            // block, so a null argument is simply ignored.
            if (go == null) return;
            // Networked objects are destroyed through ZNetScene as their owner;
            // anything else is destroyed directly.
            ZNetView view = go.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                if (!view.IsOwner()) view.ClaimOwnership();
                ZNetScene.instance.Destroy(go);
                return;
            }
            // Used for objects without a valid ZNetView.
            UnityEngine.Object.Destroy(go);
        }

        // board fraction (-1..1, fwd 1) along the onboard trigger (or the float
        //   collider); Y from a ray down onto the ship's own colliders.
        private static Vector3 DeckPoint(Ship ship, Rigidbody sb, float frac)
        {
            BoxCollider deck = null;
            // Passing true includes inactive children; the first box trigger whose object name
            // contains "onboard", in any case, is used as the deck.
            BoxCollider[] colliders = ship.GetComponentsInChildren<BoxCollider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                BoxCollider box = colliders[i];
                if (box != null && box.isTrigger && box.gameObject.name.IndexOf("onboard", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    deck = box;
                    break;
                }
            }
            // With no such trigger, the ship's float collider stands in for the deck.
            if (deck == null) deck = ship.m_floatCollider;
            Vector3 xz;
            if (deck != null)
            {
                // frac scales half the box's local depth: with size.z 10 and frac 0.7, the point
                // is 3.5 local units forward of the box centre, and TransformPoint then applies
                // the box's rotation, scale and position.
                xz = deck.transform.TransformPoint(deck.center + Vector3.forward * (deck.size.z * 0.5f * frac));
            }
            else
            {
                // With no collider at all, the ship's flattened forward is used at 3 m per unit of
                // frac, so frac -0.7 gives a point 2.1 m aft of the ship origin.
                Vector3 fwd = ship.transform.forward; fwd.y = 0f;
                fwd = fwd.sqrMagnitude < 0.01f ? Vector3.forward : fwd.normalized;
                xz = ship.transform.position + fwd * (3f * frac);
            }
            // Fallback position when no ray hit qualifies: 1.6 m above the ship origin.
            Vector3 at = new Vector3(xz.x, ship.transform.position.y + 1.6f, xz.z);
            // Hits higher than 2.5 m over the ship origin are skipped, so only surfaces near deck
            // height are taken.
            float maxY = ship.transform.position.y + 2.5f;
            float best = float.MinValue;
            // The ray starts 6 m above the sample point and runs 12 m down, so it covers 6 m
            // either side of it; trigger colliders are ignored.
            RaycastHit[] hits = Physics.RaycastAll(xz + Vector3.up * 6f, Vector3.down, 12f,
                -5, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                // Only colliders on the ship's own rigidbody count; water, terrain and other
                // bodies are passed over.
                if (hits[i].collider == null || hits[i].collider.attachedRigidbody != sb) continue;
                // The highest qualifying hit wins, and the result is lifted 0.3 m so the object is
                // placed above the surface rather than in it.
                if (hits[i].point.y > maxY || hits[i].point.y <= best) continue;
                best = hits[i].point.y;
                at = hits[i].point + Vector3.up * 0.3f;
            }
            return at;
        }

        /// <summary>
        /// Both the transform and the rigidbody position are set, and the velocity is zeroed, so
        /// the object does not carry earlier momentum to its new spot.
        /// </summary>
        private static void PutAt(GameObject go, Vector3 at)
        {
            go.transform.position = at;
            Rigidbody rb = go.GetComponent<Rigidbody>();
            if (rb != null) { rb.position = at; rb.linearVelocity = Vector3.zero; }
        }

        // Probes 16 headings, starting with the preferred one, every 10 m up to
        //   length; a heading is open when every point has at least 6 m of water.
        private static bool OpenHeading(Vector3 sea, Vector3 prefer, float length, out Vector3 fwd, out string why)
        {
            prefer.y = 0f;
            // A preferred direction that is nearly vertical or zero falls back to world forward.
            prefer = prefer.sqrMagnitude < 0.01f ? Vector3.forward : prefer.normalized;
            float sea_level = ZoneSystem.instance.m_waterLevel;
            for (int i = 0; i < 16; i++)
            {
                // Sixteen steps of 22.5 degrees cover the full circle; i = 0 is the preferred
                // heading itself, and later headings turn further about the vertical axis.
                Vector3 d = Quaternion.Euler(0f, i * 22.5f, 0f) * prefer;
                bool open = true;
                // Samples run from 0 to length inclusive in 10 m steps, so a length of 220 gives
                // 23 points; the loop stops at the first shallow point.
                for (float p = 0f; p <= length && open; p += 10f)
                {
                    Vector3 at = sea + d * p;
                    // Depth is the water level minus the generated terrain height at that point,
                    // so a heading is open only where every sample is at least 6 m deep.
                    open = (sea_level - WorldGenerator.instance.GetHeight(at.x, at.z)) >= 6f;
                }
                if (open)
                {
                    fwd = d;
                    why = "";
                    return true;
                }
            }
            // On failure the out values still have to be set; the caller skips the test on a false
            // result.
            fwd = prefer;
            why = "no heading from the open-water spot (" + N(sea.x) + ", " + N(sea.z) + ") has "
                + N(length) + " m of water >= 6 m deep - the drive would beach the Karve";
            return false;
        }

        private static string PathOk(MonsterAI ai)
        {
            // "?" stands for an unknown result when the field was not found or no AI was given.
            if (F_pathOk == null || ai == null) return "?";
            return F_pathOk.GetValue(ai).ToString();
        }

        // Lists the Harmony prefixes and postfixes on t.method(float).
        private static string Owners(Type t, string method)
        {
            // Only the overload taking a single float is looked up; when it is missing, or Harmony
            // has no patch info, the text reads "no patches".
            MethodInfo m = AccessTools.Method(t, method, new Type[] { typeof(float) });
            Patches p = m != null ? Harmony.GetPatchInfo(m) : null;
            if (p == null) return t.Name + "." + method + ": no patches";
            List<string> names = new List<string>();
            // Each entry gives the Harmony owner id, the class declaring the patch method and its
            // priority, so another mod patching the same method shows up in the log.
            foreach (Patch pre in p.Prefixes)
                names.Add("prefix " + pre.owner + "/" + (pre.PatchMethod != null ? pre.PatchMethod.DeclaringType.Name : "?") + " p" + pre.priority);
            foreach (Patch post in p.Postfixes)
                names.Add("postfix " + post.owner + "/" + (post.PatchMethod != null ? post.PatchMethod.DeclaringType.Name : "?") + " p" + post.priority);
            return t.Name + "." + method + ": " + string.Join(", ", names.ToArray());
        }

        // Writes the hull's horizontal velocity every physics step for the given time;
        //   records the measured speed and the watched character's largest move input.
        private static IEnumerator Drive(Rigidbody sb, Vector3 fwd, float speed, float seconds, Character watch)
        {
            // Time is counted in fixedDeltaTime steps after each WaitForFixedUpdate, so seconds
            // means simulated physics time.
            float t = 0f;
            Vector3 start = sb != null ? sb.position : Vector3.zero;
            s_driveMaxMove = 0f;
            // The loop ends early when the hull is destroyed, because Unity's null check then
            // becomes true.
            while (t < seconds && sb != null)
            {
                yield return new WaitForFixedUpdate();
                t += Time.fixedDeltaTime;
                Vector3 v = sb.linearVelocity;
                // Only x and z are overwritten; the vertical velocity is kept so the hull still
                // floats. A speed of 0 brakes the hull to a horizontal stop on every step.
                sb.linearVelocity = new Vector3(fwd.x * speed, v.y, fwd.z * speed);
                if (watch != null) s_driveMaxMove = Mathf.Max(s_driveMaxMove, watch.GetMoveDir().magnitude);
            }
            if (sb != null && t > 0f)
            {
                // Example: starting at the origin and ending 12 m away in x/z after t = 2 s gives
                // s_driveSpeed 6.
                Vector3 d = sb.position - start; d.y = 0f;
                s_driveSpeed = d.magnitude / t;
            }
            else s_driveSpeed = 0f;
        }

        /// <summary>
        /// check takes a name, a pass flag and a detail text; skip takes a name and a reason. Every
        /// skip is followed by yield break, so the finally block still cleans up.
        /// </summary>
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null || ZoneSystem.instance == null || WorldGenerator.instance == null)
            {
                skip("petship", "needs a loaded world and a local player");
                yield break;
            }
            // A pure rule check on the PetShips size lists, made before anything is spawned.
            check("petship: big pets need a big ship - Lox may not settle on a Karve, may on a Longship (VikingShip); a Wolf may on a Karve",
                !PetShips.MaySettle("Lox", "Karve") && PetShips.MaySettle("Lox", "VikingShip") && PetShips.MaySettle("Wolf", "Karve"),
                "big_pets / big_ships lists");

            GameObject wolf_prefab = ZNetScene.instance.GetPrefab("Wolf");
            GameObject karve_prefab = ZNetScene.instance.GetPrefab("Karve");
            if (wolf_prefab == null || karve_prefab == null) { skip("petship", "no Wolf / Karve prefab"); yield break; }

            log("petship: pet_kg Wolf " + N(PetShips.KgOf("Wolf", wolf_prefab)) + ", Lox " + N(PetShips.KgOf("Lox", ZNetScene.instance.GetPrefab("Lox")))
                + ", Hen " + N(PetShips.KgOf("Hen", ZNetScene.instance.GetPrefab("Hen"))));

            Vector3 ppos = player.transform.position;
            Vector3 sea; string why;
            if (!PrileDor.ShipZoomTest.FindSea(ppos, out sea, out why)) { skip("petship", why); yield break; }
            Vector3 fwd;
            // The moving drives add up to 23.1 s at 6 m/s, about 139 m, which fits inside the 220
            // m of deep water checked along the heading.
            if (!OpenHeading(sea, player.transform.forward, 220f, out fwd, out why)) { skip("petship", why); yield break; }
            // The horizontal perpendicular of fwd: for fwd (0, 0, 1) it is (1, 0, 0), to the
            // right.
            Vector3 side = new Vector3(fwd.z, 0f, -fwd.x);
            float sea_level = ZoneSystem.instance.m_waterLevel;
            // Saved so the finally block can restore it after god mode is forced on.
            bool saved_godmode = player.InGodMode();

            GameObject karve = null, wolf = null;
            Ship ship = null;
            // True only when the test itself added the player to the ship's list, so the finally
            // block removes only that entry.
            bool temp_player = false;

            try
            {
                // STAGE 1 - player to the sea spot, spawn the Karve
                player.SetGodMode(true);
                // The player is placed 25 m to the side of the sea spot, 1 m above the water and
                // facing the heading, so the Karve is not spawned on top of him.
                SelvaVo.AutoTest.TeleportNow(player, new Vector3(sea.x, sea_level + 1f, sea.z) + side * 25f, Quaternion.LookRotation(fwd), true);
                yield return new WaitForSeconds(1f);
                float waited = 0f;
                // Polls every 0.5 s for at most 40 s while the teleport is still running.
                while (player.IsTeleporting() && waited < 40f)
                {
                    waited += 0.5f;
                    yield return new WaitForSeconds(0.5f);
                }
                yield return new WaitForSeconds(2f);

                float d_sea = Utils.DistanceXZ(player.transform.position, sea);
                // Allows 40 m, since the player was aimed 25 m from the spot.
                if (d_sea > 40f)
                {
                    skip("petship", "the player is " + N(d_sea) + " m from the sea spot (" + N(sea.x) + ", " + N(sea.z) + ") after the teleport - the Karve and the wolf would be spawned outside his loaded area");
                    yield break;
                }
                log("petship: stage 1 - player at sea " + player.transform.position.ToString("F0") + " (teleporting " + player.IsTeleporting() + "), spawning the Karve at (" + N(sea.x) + ", " + N(sea.z) + ")");
                // Spawned 0.5 m above the water level, pointing along the open heading.
                karve = UnityEngine.Object.Instantiate(karve_prefab, new Vector3(sea.x, sea_level + 0.5f, sea.z), Quaternion.LookRotation(fwd));
                ship = karve.GetComponent<Ship>();
                Rigidbody hull = karve.GetComponent<Rigidbody>();
                yield return new WaitForSeconds(2f);
                // Unity's null check also catches a Karve that was destroyed during the wait.
                if (karve == null || ship == null || hull == null)
                {
                    skip("petship", "the spawned Karve was destroyed within 2 s (zone not loaded around (" + N(sea.x) + ", " + N(sea.z) + ")? player " + player.transform.position.ToString("F0") + ") - nothing to test on");
                    yield break;
                }

                // STAGE 2 - player on the deck, the wolf spawned on the deck and tamed
                log("petship: stage 2 - Karve alive at " + karve.transform.position.ToString("F1") + ", " + N(Vector3.Distance(karve.transform.position, player.transform.position)) + " m from the player; boarding");
                // The player is placed toward the bow (0.7) and the wolf toward the stern (-0.7),
                // so they start apart on the deck.
                PutAt(player.gameObject, DeckPoint(ship, hull, 0.7f));
                wolf = UnityEngine.Object.Instantiate(wolf_prefab, DeckPoint(ship, hull, -0.7f), Quaternion.LookRotation(fwd));
                Character wc = wolf.GetComponent<Character>();
                MonsterAI ai = wolf.GetComponent<MonsterAI>();
                // One frame passes before checking that the wolf still exists and has its
                // Character and MonsterAI.
                yield return null;
                if (wolf == null || wc == null || ai == null)
                {
                    skip("petship", "the spawned wolf was destroyed / has no MonsterAI at once");
                    yield break;
                }
                wc.SetTamed(true);
                yield return new WaitForSeconds(2f);
                if (karve == null || ship == null || wolf == null || wc == null)
                {
                    skip("petship", "after boarding the " + (karve == null || ship == null ? "Karve" : "wolf") + " was destroyed (player " + player.transform.position.ToString("F0") + ")");
                    yield break;
                }
                log("petship: stage 3 - wolf tamed " + wc.IsTamed() + " at " + wolf.transform.position.ToString("F1") + ", player standing on the ship " + (player.GetStandingOnShip() == ship));

                // The player is put into the ship's player list when the onboard
                //   trigger missed him, so the hull is driven as manned.
                if (!ship.IsPlayerInBoat(player) && F_players != null)
                {
                    List<Player> plist = F_players.GetValue(ship) as List<Player>;
                    // Added only if he is not already in the list, so a single entry is removed
                    // later.
                    if (plist != null && !plist.Contains(player)) { plist.Add(player); temp_player = true; }
                }
                log("petship: setup - Karve at (" + N(sea.x) + ", " + N(sea.z) + ") heading (" + N(fwd.x) + ", " + N(fwd.z) + "), player on the deck " + (player.GetStandingOnShip() == ship) + ", in the ship's player list " + ship.IsPlayerInBoat(player) + (temp_player ? " (added by the test - his feet were not in the onboard trigger)" : "") + ", wolf on the deck " + (wc.GetStandingOnShip() == ship) + ", wolf to player " + N(Vector3.Distance(wolf.transform.position, player.transform.position)) + " m");

                // Diagnostic only: lists who patches the two methods the pet hold depends on.
                log("petship: hold patches - " + Owners(typeof(Character), "CustomFixedUpdate") + " | " + Owners(typeof(MonsterAI), "UpdateAI"));
                if (wc.GetStandingOnShip() != ship) { skip("petship: deck runs", "the wolf did not land on the Karve's deck (standing on ship " + (wc.GetStandingOnShip() != null) + ", " + PetShips.Gate(wc) + ")"); yield break; }
                if (!ship.IsPlayerInBoat(player)) { skip("petship: deck runs", "the Karve has no player in its list - the game slows an unmanned hull x0.1 every physics step, a drive would test nothing"); yield break; }

                // STAGE 4 - pet ships off: the following wolf does not hold its spot
                log("petship: stage 4 - drive (1)");
                // Stage 4 runs with pet ships forced off; stage 5 sets 1 and the finally block
                // sets -1.
                PetShips.TestEnabled = 0;
                // Positions are taken in ship-local space, so the hull's own travel does not count
                // as wolf movement.
                Vector3 wolf_before = ship.transform.InverseTransformPoint(wolf.transform.position);
                // A first 2 s drive with no follow target gets the hull moving; its measured speed
                // is kept for the detail text.
                IEnumerator drive = Drive(hull, fwd, 6f, 2f, null);
                while (drive.MoveNext()) yield return drive.Current;
                float drive1_speed = s_driveSpeed;

                ai.SetFollowTarget(player.gameObject);
                // The 8 s drive watches the wolf, so s_driveMaxMove shows whether its AI tried to
                // walk.
                drive = Drive(hull, fwd, 6f, 8f, wc);
                while (drive.MoveNext()) yield return drive.Current;
                float wolf_moved_off = Vector3.Distance(ship.transform.InverseTransformPoint(wolf.transform.position), wolf_before);
                bool wolf_on_deck = wc.GetStandingOnShip() == ship;

                // A fail-first check: with the feature off it passes when the wolf moved more than
                // 0.75 m on the deck or left it.
                check("petship (1): fail-first - [pet_ships] off: the wolf does not hold its spot on a moving ship (walks / slides / falls off)", wolf_moved_off > 0.75f || !wolf_on_deck,
                    "moved " + N(wolf_moved_off) + " m on the deck, still aboard " + wolf_on_deck + ", hull speed measured " + N(drive1_speed) + " / " + N(s_driveSpeed) + " m/s (written 6.00), wolf move input max " + N(s_driveMaxMove) + ", last path found " + PathOk(ai) + ", player aboard " + ship.IsPlayerInBoat(player));
                if (karve == null || wolf == null) { check("petship (2)", false, "the " + (karve == null ? "Karve" : "wolf") + " was destroyed during drive (1)"); yield break; }

                // STAGE 5 - pet ships on: the wolf settles and holds its spot although told to follow
                log("petship: stage 5 - drive (2)");
                // A 3 s drive at speed 0 stops the hull; then the follow target is cleared, the
                // wolf is put back aft and rests 2 s before the feature is switched on.
                drive = Drive(hull, fwd, 0f, 3f, null);
                while (drive.MoveNext()) yield return drive.Current;
                ai.SetFollowTarget(null);
                PutAt(wolf, DeckPoint(ship, hull, -0.7f));
                yield return new WaitForSeconds(2f);
                PetShips.TestEnabled = 1;
                drive = Drive(hull, fwd, 6f, 1.5f, null);
                while (drive.MoveNext()) yield return drive.Current;
                float settle_speed = s_driveSpeed;

                // Settled state and gate text as they stand after 1.5 s of motion with the feature
                // on.
                bool pet_ok = PetShips.IsSettled(wolf);
                string pet_detail = PetShips.Gate(wc);
                Vector3 wolf_on = ship.transform.InverseTransformPoint(wolf.transform.position);
                ai.SetFollowTarget(player.gameObject);
                drive = Drive(hull, fwd, 6f, 8f, wc);
                while (drive.MoveNext()) yield return drive.Current;
                float wolf_moved = Vector3.Distance(ship.transform.InverseTransformPoint(wolf.transform.position), wolf_on);
                float drive2_speed = s_driveSpeed;
                bool pet_hold = PetShips.IsSettled(wolf);
                // This first evaluation is replaced after the further 2.1 s drive; only the second
                // one feeds the cargo check.
                FentaRix.ShipLoadCore.State on = FentaRix.ShipLoadCore.Evaluate(ship);
                drive = Drive(hull, fwd, 6f, 2.1f, null);
                while (drive.MoveNext()) yield return drive.Current;
                on = FentaRix.ShipLoadCore.Evaluate(ship);
                float pets_on = PetShips.KgOn(ship);
                check("petship (2): on - the wolf settles on the moving Karve and stays at its spot (no sliding, no falling off) although told to follow",
                    pet_ok && pet_hold && PetShips.IsSettled(wolf) && wolf_moved < 0.3f,
                    "settled " + pet_ok + "/" + pet_hold + "/" + PetShips.IsSettled(wolf) + ", moved " + N(wolf_moved) + " m on the deck, hull speed measured " + N(settle_speed) + " / " + N(drive2_speed) + " m/s; after 1.5 s: " + pet_detail + "; now: " + PetShips.Gate(wc));
                // Both comparisons allow 0.5 kg of tolerance: the pet mass on the ship against the
                // wolf's kg, and the ship load's pet share against the pet mass.
                check("petship (2): the settled wolf counts as cargo (" + N(PetShips.KgOf("Wolf", wolf_prefab)) + " kg) in the ship's load",
                    pets_on >= PetShips.KgOf("Wolf", wolf_prefab) - 0.5f && on != null && on.PetKg >= pets_on - 0.5f,
                    "pets on this ship " + N(pets_on) + " kg, ShipLoad pets " + (on != null ? N(on.PetKg) : "(no load state)") + ", load " + (on != null ? N(on.Load) : "-") + " kg");
                if (karve == null || wolf == null) { check("petship (3)", false, "the " + (karve == null ? "Karve" : "wolf") + " was destroyed during drive (2)"); yield break; }

                // STAGE 6 - the ship stops: the wolf wakes, its cargo falls away
                log("petship: stage 6 - stop (3)");
                bool was_settled = PetShips.IsSettled(wolf);
                // The stop lasts PetShips.WakeSeconds plus 1.5 s, so the wake time has passed
                // before the check.
                drive = Drive(hull, fwd, 0f, PetShips.WakeSeconds + 1.5f, null);
                while (drive.MoveNext()) yield return drive.Current;
                check("petship (3): the ship stopped - the wolf wakes (AI back, cargo kg 0)",
                    !PetShips.IsSettled(wolf) && PetShips.KgOn(ship) < 0.5f,
                    "settled before the stop " + was_settled + ", now " + PetShips.IsSettled(wolf) + ", kg " + N(PetShips.KgOn(ship)) + ", hull speed measured " + N(s_driveSpeed) + " m/s; hold: " + PetShips.HoldInfo(wolf) + "; " + PetShips.Gate(wc));
                if (karve == null || wolf == null) { check("petship (4)", false, "the " + (karve == null ? "Karve" : "wolf") + " was destroyed during the stop (3)"); yield break; }

                // STAGE 7 - the ship is destroyed: the settled wolf is let go
                log("petship: stage 7 - ship destroyed (4)");
                // The wolf is settled again as in stage 5: follow cleared, put back aft, 2 s of
                // rest, then 1.5 s of motion at 6 m/s.
                ai.SetFollowTarget(null);
                PutAt(wolf, DeckPoint(ship, hull, -0.7f));
                yield return new WaitForSeconds(2f);
                drive = Drive(hull, fwd, 6f, 1.5f, null);
                while (drive.MoveNext()) yield return drive.Current;
                bool dropped_settled = PetShips.IsSettled(wolf);
                string dropped_gate = PetShips.Gate(wc);
                // The drop counter must rise by exactly one when the ship is destroyed.
                int drops_before = PetShips.Drops;
                Kill(karve);
                // Cleared so the finally block neither touches the removed ship's list nor
                // destroys it again.
                karve = null; ship = null;
                // Five physics steps give the release time to run before the check.
                for (int i = 0; i < 5; i++) yield return new WaitForFixedUpdate();
                // Passes only if the wolf was settled before, is no longer settled, is alive and
                // lies no lower than 2 m below the water line.
                check("petship (4): the ship is destroyed - the wolf is let go (dropped on the water / land, alive, not settled)",
                    dropped_settled && wolf != null && !PetShips.IsSettled(wolf) && PetShips.Drops == drops_before + 1 && !wc.IsDead() && wolf.transform.position.y > sea_level - 2f,
                    "was settled " + dropped_settled + " (" + dropped_gate + "), drops " + (PetShips.Drops - drops_before) + ", y " + (wolf != null ? N(wolf.transform.position.y - sea_level) : "-") + " m above the water line");
            }
            finally
            {
                // Runs on every exit path, including skips and yield break.
                PetShips.TestEnabled = -1;
                // The list entry is removed only while the ship still exists; after stage 7 ship
                // and karve are null and this is skipped.
                if (temp_player && ship != null && karve != null && F_players != null)
                {
                    List<Player> plist = F_players.GetValue(ship) as List<Player>;
                    if (plist != null) plist.Remove(player);
                }
                Kill(wolf);
                Kill(karve);
                // player back to where the test started, god mode restored
                SelvaVo.AutoTest.TeleportNow(player, ppos + Vector3.up * 0.5f, player.transform.rotation, true);
                // God mode is restored only if the same player is still the local player.
                if (Player.m_localPlayer == player) player.SetGodMode(saved_godmode);
            }
        }
    }
}
