/*
 * Runs an in-game check of pets going through portals with their owner. It first tests the
 * size-fit rules for every tameable prefab and the stone-portal name lookup. It then builds two
 * linked wooden portals about 220 m apart and spawns a following wolf, a following lox and a boar
 * with no follow target. The player is walked through the portals with the feature off, then on,
 * then back, then with stone forced. Go drives each trip and writes its result into one-element
 * arrays, since an iterator cannot take out parameters. PetPortals' TestEnabled and TestForceStone
 * are shared switches changed here, and the finally block resets them, removes the spawned objects
 * and restores god mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace IxteVel
{
    internal static class PetPortalTest
    {
        /// <summary>
        /// Invariant culture keeps the decimal point fixed in the log whatever the machine locale,
        /// e.g. 12.34f gives "12.3"; V rounds each axis to a whole number, so (10.6, 2.2, -3.4)
        /// gives "(11, 2, -3)".
        /// </summary>
        private static string N(float v) { return v.ToString("0.0", CultureInfo.InvariantCulture); }
        private static string V(Vector3 v) { return "(" + v.x.ToString("0", CultureInfo.InvariantCulture) + ", " + v.y.ToString("0", CultureInfo.InvariantCulture) + ", " + v.z.ToString("0", CultureInfo.InvariantCulture) + ")"; }

        /// <summary>
        /// Removes a networked object by id and returns quietly for None or an unknown id, so the
        /// finally block can call it on ids that were never set.
        /// </summary>
        private static void KillZdo(ZDOID id)
        {
            if (id == ZDOID.None || ZDOMan.instance == null) return;
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null) return;
            // A loaded instance is destroyed through ZNetScene, after claiming ownership, so the
            // view and its ZDO go together; an unloaded one only has its ZDO, which is taken over
            // by this session and destroyed directly.
            ZNetView view = ZNetScene.instance.FindInstance(zdo);
            if (view != null && view.IsValid())
            {
                if (!view.IsOwner()) view.ClaimOwnership();
                ZNetScene.instance.Destroy(view.gameObject);
            }
            else
            {
                if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }

        /// <summary>
        /// Returns ZDOID.None when the prefab is missing or the instance lacks a Character or a
        /// valid ZNetView, destroying that instance first.
        /// </summary>
        private static ZDOID Spawn(string prefab, Vector3 at, Player follow)
        {
            GameObject p = ZNetScene.instance.GetPrefab(prefab);
            if (p == null) return ZDOID.None;
            // The spawn point is lifted to 0.2 m above the ground height, so the y of the passed
            // position is ignored.
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.2f;
            GameObject go = UnityEngine.Object.Instantiate<GameObject>(p, at, Quaternion.identity);
            Character ch = go.GetComponent<Character>();
            ZNetView view = go.GetComponent<ZNetView>();
            if (ch == null || view == null || !view.IsValid()) { UnityEngine.Object.Destroy(go); return ZDOID.None; }
            // Every spawned creature is tamed; only a non-null follow also sets the follow state.
            ch.SetTamed(true);
            MonsterAI ai = go.GetComponent<MonsterAI>();
            if (follow != null)
            {
                // The follow target is set twice: as the player's name in the ZDO and directly on
                // the AI as a GameObject.
                view.GetZDO().Set(ZDOVars.s_follow, follow.GetPlayerName());
                if (ai != null) ai.SetFollowTarget(follow.gameObject);
            }
            // The ZDO id is returned rather than the GameObject because it stays valid while the
            // instance is unloaded or recreated after a teleport.
            return view.GetZDO().m_uid;
        }

        /// <summary>
        /// Reads the ZDO position, not a transform, so it works for creatures whose area is not
        /// loaded.
        /// </summary>
        private static Vector3 ZPos(ZDOID id)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            // A missing ZDO gives a point far away, so any "within N m" check against it fails
            // instead of throwing.
            return zdo == null ? new Vector3(99999f, 0f, 99999f) : zdo.GetPosition();
        }

        // switch off the player triggers of the two test portals; the engine's Start() has already switched
        // them on by the time this runs (portals are instantiated asynchronously), so this runs every tick
        private static int NoTriggers(ZDOID[] portals)
        {
            // Counts only colliders disabled on this call, so it returns 0 once everything is
            // already off; inactive children are searched too.
            int n = 0;
            foreach (ZDOID id in portals)
            {
                TeleportWorld tw = Portal(id);
                if (tw == null) continue;
                foreach (TeleportWorldTrigger tr in tw.GetComponentsInChildren<TeleportWorldTrigger>(true))
                    foreach (Collider c in tr.GetComponentsInChildren<Collider>(true))
                    {
                        if (c != null && c.isTrigger && c.enabled) { c.enabled = false; n++; }
                    }
            }
            return n;
        }

        // One teleport of the player through a test portal. We only measure that the call was real (the
        // player moved and the teleport began) and that the player settled, then wait for the pet job of
        // that pass.
        private static IEnumerator Go(Player p, TeleportWorld tw, Vector3 dest, ZDOID[] portals, bool[] ok, string[] note)
        {
            // Clears the shared result slots first, so an early exit reads as a failed trip.
            ok[0] = false; note[0] = "";
            // Waits up to 20 s for a teleport that is still running before the next one begins.
            float w = 0f; while (p.IsTeleporting() && w < 20f) { NoTriggers(portals); w += Time.deltaTime; yield return null; }
            // wait out the portal cooldown before the call
            float c0 = 0f; while (c0 < 2.2f) { NoTriggers(portals); c0 += Time.deltaTime; yield return null; }

            // Only the difference from this snapshot is reported, so counts from earlier trips do
            // not leak into this one.
            int started0 = PetPortals.Started;
            PetPortals.LastSpots = ""; PetPortals.LastSummary = null;
            tw.Teleport(p);
            // Read right after the call, this shows whether Teleport actually started a teleport.
            bool began = p.IsTeleporting();

            float t = 0f;
            // Waits at least 0.5 s, then for as long as the player is teleporting, giving up after
            // 40 s.
            while (t < 0.5f || (p.IsTeleporting() && t < 40f)) { NoTriggers(portals); t += Time.deltaTime; yield return null; }
            Vector3 arrived = p.transform.position;
            float drift = 0f; float after = 0f; bool bounced = false; string bounceAt = "";
            // player settling: a teleport that starts again here means he was sent on
            while (after < 20f && (after < 5.5f || PetPortals.HasJob)) { NoTriggers(portals);
                // The settling window is at least 5.5 s, is extended while PetPortals.HasJob is
                // true, and is capped at 20 s. The first frame that teleports again records when
                // and how far from the arrival point; drift stops being tracked after that.
                if (!bounced && p.IsTeleporting()) { bounced = true; bounceAt = N(after) + " s after arrival, " + N(Utils.DistanceXZ(p.transform.position, arrived)) + " m from the arrival point"; }
                if (!bounced) drift = Mathf.Max(drift, Utils.DistanceXZ(p.transform.position, arrived));
                after += Time.deltaTime; yield return null; }

            // Lets a second teleport finish before the final position is measured, up to 60 s
            // after arrival.
            while (p.IsTeleporting() && after < 60f) { after += Time.deltaTime; yield return null; }

            float dd = Utils.DistanceXZ(p.transform.position, dest);
            // A trip passes only if the teleport began, nothing sent the player on, and he ends
            // within 12 m (XZ) of the destination; 8.4 m passes, 12.0 m fails.
            ok[0] = began && !bounced && dd < 12f;
            note[0] = "player " + N(dd) + " m from the destination portal" + (began ? "" : ", the teleport did not start")
                + ", drifted " + N(drift) + " m after arrival" + (bounced ? ", SENT ON by another teleport " + bounceAt : "")
                + "; pets started " + (PetPortals.Started - started0) + ", spots: " + (PetPortals.LastSpots.Length > 0 ? PetPortals.LastSpots : "(none)") + "; job: " + (PetPortals.LastSummary ?? "(none)");
        }

        /// <summary>
        /// Returns null while the portal's area is not loaded, so callers look the portal up again
        /// after each trip rather than keep an old instance.
        /// </summary>
        private static TeleportWorld Portal(ZDOID id)
        {
            ZDO z = ZDOMan.instance.GetZDO(id);
            ZNetView view = z != null ? ZNetScene.instance.FindInstance(z) : null;
            return view == null ? null : view.GetComponent<TeleportWorld>();
        }

        /// <summary>
        /// check takes a name, the pass condition and a detail string; skip takes a name and a
        /// reason. Both the portal links and the spawned ZDOs need this process to be the server.
        /// </summary>
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            Player p = Player.m_localPlayer;
            if (p == null || ZNetScene.instance == null || ZoneSystem.instance == null
                || WorldGenerator.instance == null || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                skip("petportal", "needs a local world (host = server) with a player");
                yield break;
            }

            // --- the fit rules: which tames fit the wooden and the stone portal ---
            List<string> dump = new List<string>();
            foreach (GameObject g in ZNetScene.instance.m_prefabs)
            {
                // Only prefabs with both Tameable and Character are listed; the log keeps the
                // reason for the wooden portal only.
                if (g == null || g.GetComponent<Tameable>() == null || g.GetComponent<Character>() == null) continue;
                string whyWood, whyStone;
                bool fitsWood = PetPortals.Fits(g.name, g, false, out whyWood), fitsStone = PetPortals.Fits(g.name, g, true, out whyStone);
                dump.Add(g.name + " " + PetSize.Ratio(g).ToString("0.00", CultureInfo.InvariantCulture) + "x wolf: wood " + (fitsWood ? "yes" : "NO")
                    + " (" + whyWood + "), stone " + (fitsStone ? "yes" : "NO"));
            }
            log("petportal: tameable prefabs and the wooden portal: " + string.Join(" | ", dump.ToArray()));

            GameObject wolf = ZNetScene.instance.GetPrefab("Wolf"), lox = ZNetScene.instance.GetPrefab("Lox"), hen = ZNetScene.instance.GetPrefab("Hen");
            // Hen is optional and passes when absent; Wolf and Lox must exist or the check fails.
            check("petportal: rules - Wolf / Hen fit the wooden portal, Lox does not; every tame fits the stone portal",
                wolf != null && lox != null && PetPortals.Fits("Wolf", wolf, false, out _) && (hen == null || PetPortals.Fits("Hen", hen, false, out _)) && !PetPortals.Fits("Lox", lox, false, out _) && PetPortals.Fits("Lox", lox, true, out _),
                "Lox " + PetSize.Ratio(lox).ToString("0.00", CultureInfo.InvariantCulture) + "x a wolf");

            // --- the real portal lookup: forced off while this runs (the checks below must not depend on
            //     the world this runs in) ---
            int savedForce = PetPortals.TestForceStone;
            PetPortals.TestForceStone = -1;
            GameObject stonePrefab = ZNetScene.instance.GetPrefab("portal_stone");
            // The empty name is only reached when the prefab is missing, and that case takes the
            // skip branch, so IsStone never sees it.
            string stoneName = stonePrefab != null ? Utils.GetPrefabName(stonePrefab) : "";
            if (stonePrefab == null || stonePrefab.GetComponent<TeleportWorld>() == null)
                skip("petportal: the real stone portal lookup", "no portal_stone prefab with a TeleportWorld in this ZNetScene");
            else
                check("petportal: the real Ashlands stone portal counts as stone ([pet_portals] stone_portals), the wooden one does not",
                    PetPortals.IsStone(stoneName) && !PetPortals.IsStone("portal_wood"),
                    "IsStone('" + stoneName + "') " + PetPortals.IsStone(stoneName) + ", IsStone('portal_wood') " + PetPortals.IsStone("portal_wood") + ", stone_portals = " + string.Join(",", new List<string>(PetPortals.StonePortals).ToArray()));
            // Restores the caller's forced-stone value before the real trips start.
            PetPortals.TestForceStone = savedForce;

            // --- the two-portal loop ---
            if (!p.IsTeleportable(false)) { skip("petportal: real teleports", "the test player carries items that cannot go through a portal"); yield break; }
            // A is the player's starting spot and the home point that the stay-home checks measure
            // from.
            Vector3 A = p.transform.position;
            Vector3 fwd = p.transform.forward; fwd.y = 0f;
            // When the facing is nearly vertical (horizontal length under 0.1), world forward is
            // used so the normalised direction is well defined.
            Vector3 fwdn = fwd.sqrMagnitude < 0.01f ? Vector3.forward : fwd.normalized;
            Vector3 B = Vector3.zero; bool foundB = false;
            // Tries 16 headings 22.5° apart starting from the facing (d = 4 is 90° to the side).
            // It takes the first point 220 m out whose terrain is 2 to 80 m above water level and
            // not Ocean.
            for (int d = 0; d < 16 && !foundB; d++)
            {
                Vector3 dir = Quaternion.Euler(0f, d * 22.5f, 0f) * fwdn;
                Vector3 c = A + dir * 220f;
                float h = WorldGenerator.instance.GetHeight(c.x, c.z);
                if (h > ZoneSystem.instance.m_waterLevel + 2f && h < ZoneSystem.instance.m_waterLevel + 80f
                    && WorldGenerator.instance.GetBiome(c) != Heightmap.Biome.Ocean)
                { B = new Vector3(c.x, h, c.z); foundB = true; }
            }
            if (!foundB) { skip("petportal: real teleports", "no land 220 m from here"); yield break; }

            GameObject wood = ZNetScene.instance.GetPrefab("portal_wood");
            if (wood == null) { skip("petportal", "no portal_wood prefab"); yield break; }
            // Portal A stands 5 m ahead on the ground, turned to face back toward the player;
            // portal B faces the original forward.
            Vector3 A2 = A + fwdn * 5f; A2.y = ZoneSystem.instance.GetGroundHeight(A2);
            GameObject go = UnityEngine.Object.Instantiate<GameObject>(wood, A2, Quaternion.LookRotation(-fwdn));
            GameObject go2 = UnityEngine.Object.Instantiate<GameObject>(wood, B, Quaternion.LookRotation(fwdn));
            // The ids are taken at once because the later lookups, the linking and the removal in
            // finally all go by ZDO.
            ZDOID da = go.GetComponent<ZNetView>().GetZDO().m_uid, db = go2.GetComponent<ZNetView>().GetZDO().m_uid;
            ZDOID idWolf = ZDOID.None, idLox = ZDOID.None, idBoar = ZDOID.None;
            // Both values are put back in finally however the run ends.
            bool godWas = p.InGodMode(); int enabledWas = PetPortals.TestEnabled;
            try
            {
                p.SetGodMode(true);
                // The link is set on both ZDOs so each portal leads to the other.
                ZDOMan.instance.GetZDO(da).SetConnection(ZDOExtraData.ConnectionType.Portal, db);
                ZDOMan.instance.GetZDO(db).SetConnection(ZDOExtraData.ConnectionType.Portal, da);
                // side is fwdn turned 90° in the ground plane, e.g. forward (0,0,1) gives (1,0,0);
                // the wolf stands 2.5 m to one side, the lox 3.5 m to the other, and the boar 2.5
                // m behind.
                Vector3 side = new Vector3(fwdn.z, 0f, -fwdn.x);
                idWolf = Spawn("Wolf", A + side * 2.5f, p);
                idLox = Spawn("Lox", A - side * 3.5f, p);
                idBoar = Spawn("Boar", A - fwdn * 2.5f, null);
                // wait for the engine to load the two portals: it switches their walk-in triggers on in
                // Start(), and the test turns them off afterwards
                yield return new WaitForSeconds(1.5f);

                // Only the wolf and the lox are required; a boar that failed to spawn reads as far
                // away and fails the stay-home check later.
                if (idWolf == ZDOID.None || idLox == ZDOID.None) { skip("petportal", "could not spawn the test tames"); yield break; }
                Vector3 ptB = B, ptA = A2;
                // u1 and u1s are the result slots that every Go call below overwrites.
                bool[] u1 = new bool[1]; string[] u1s = new string[1]; ZDOID[] ids = new ZDOID[] { da, db };
                TeleportWorld twA = Portal(da);
                if (twA == null) { check("petportal: portal A loaded", false, "no TeleportWorld"); yield break; }
                log("petportal: test portals A " + V(A2) + " facing " + V(-fwdn) + ", B " + V(B)
                    + "; walk-in triggers switched off (the test calls TeleportWorld.Teleport itself): " + NoTriggers(ids) + " collider(s) now");
                // Feature off first, so the wolf staying home shows that the later move is caused
                // by the feature.
                PetPortals.TestEnabled = 0;
                yield return Go(p, twA, ptB, ids, u1, u1s);
                if (!u1[0]) { check("petportal (a): the player went through the wooden portal", false, u1s[0]); yield break; }
                // Measured from A rather than from the player: the wolf must still be within 20 m
                // of home.
                check("petportal (a): fail-first - [pet_portals] off: the following wolf stays home", Utils.DistanceXZ(ZPos(idWolf), A) < 20f,
                    "wolf " + N(Utils.DistanceXZ(ZPos(idWolf), p.transform.position)) + " m from the player; " + u1s[0]);

                TeleportWorld twB = Portal(db);
                if (twB == null) { check("petportal: portal B loaded on arrival", false, "no TeleportWorld at B"); yield break; }
                // The return trip still runs with the feature off; its result is only logged.
                yield return Go(p, twB, ptA, ids, u1, u1s);
                log("petportal: back at A for (b): " + u1s[0]);

                PetPortals.TestEnabled = 1;
                // Cleared so the "too big" check below can only see a message from this trip.
                PetPortals.LastMessage = null;
                // through a plain (wooden) portal the wolf goes with his owner
                TeleportWorld twA2 = Portal(da);
                // Portal A is looked up again after the wait in case it was not loaded right after
                // the return.
                yield return new WaitForSeconds(2f);
                if (twA2 == null) twA2 = Portal(da);
                if (twA2 == null) { check("petportal (b): portal A loaded", false, "no TeleportWorld at A; " + u1s[0]); yield break; }
                yield return Go(p, twA2, ptB, ids, u1, u1s);
                Vector3 wpos = p.transform.position;
                int wolvesNearHim = 0;
                // Counts tamed wolves within 30 m of the player so a copy left behind or made on
                // arrival makes "exactly one" fail.
                foreach (Character c in Character.GetAllCharacters())
                    if (c != null && c.IsTamed() && Utils.GetPrefabName(c.gameObject) == "Wolf" && Vector3.Distance(c.transform.position, wpos) < 30f) wolvesNearHim++;
                ZNetView wolfView = ZNetScene.instance.FindInstance(ZDOMan.instance.GetZDO(idWolf));
                MonsterAI wolfAI = wolfView != null ? wolfView.GetComponent<MonsterAI>() : null;
                check("petportal (b): on - the wolf came through the wooden portal, beside the player, following him, exactly one",
                    u1[0] && Vector3.Distance(ZPos(idWolf), wpos) < 12f && wolvesNearHim == 1 && wolfAI != null && wolfAI.GetFollowTarget() == p.gameObject,
                    "wolf " + N(Vector3.Distance(ZPos(idWolf), wpos)) + " m from the player, loaded " + (wolfView != null) + ", follows him " + (wolfAI != null && wolfAI.GetFollowTarget() == p.gameObject) + ", tamed wolves within 30 m " + wolvesNearHim + "; " + u1s[0]);
                // Both stay-home creatures must be within 25 m (XZ) of A, and the message must
                // contain "too big".
                check("petportal (b): the lox (stone-only) and the boar (set to stay) stayed home; the player was told",
                    Utils.DistanceXZ(ZPos(idLox), A) < 25f && Utils.DistanceXZ(ZPos(idBoar), A) < 25f && PetPortals.LastMessage != null && PetPortals.LastMessage.Contains("too big"),
                    "lox " + N(Utils.DistanceXZ(ZPos(idLox), A)) + " m from home, boar " + N(Utils.DistanceXZ(ZPos(idBoar), A)) + " m; message \"" + (PetPortals.LastMessage ?? "(none)") + "\"");

                TeleportWorld twB2 = Portal(db);
                if (twB2 == null) { check("petportal: portal B loaded", false, "no TeleportWorld at B"); yield break; }
                yield return Go(p, twB2, ptA, ids, u1, u1s);
                // The wolf is measured against the player's position after the return trip, with
                // the same 12 m limit.
                check("petportal (c): the wolf comes back through the portal too", u1[0] && Vector3.Distance(ZPos(idWolf), p.transform.position) < 12f, "wolf " + N(Vector3.Distance(ZPos(idWolf), p.transform.position)) + " m from the player; " + u1s[0]);

                // --- one trip through a STONE portal (stone_portals forced on): the lox must go along. The
                //     player is first taken back to A by a plain teleport if he is not there. ---
                PetPortals.TestForceStone = 1;
                // The stone trip has to start at A, so a player more than 12 m away is moved back
                // first.
                if (Utils.DistanceXZ(p.transform.position, A2) > 12f)
                {
                    log("INFO petportal (d) setup: the player is " + N(Utils.DistanceXZ(p.transform.position, A2)) + " m from portal A - taking him back to A (plain teleport, no pets)");
                    // The feature is off for this move, so no pets go with it, and is put back
                    // afterwards.
                    int enabledHere = PetPortals.TestEnabled;
                    PetPortals.TestEnabled = 0;
                    // The target is 2.5 m back from portal A toward the start and 1 m up.
                    Vector3 beyondA = A2 - fwdn * 2.5f + Vector3.up;
                    // wait out the portal cooldown and any teleport still running, 30 s at most
                    float cdw = 0f;
                    // Waits at least 2.5 s and until no teleport is running, but breaks out after
                    // 30 s.
                    while (cdw < 2.5f || p.IsTeleporting()) { NoTriggers(ids); cdw += Time.deltaTime; if (cdw > 30f) break; yield return null; }
                    SelvaVo.AutoTest.TeleportNow(p, beyondA, Quaternion.LookRotation(-fwdn), true);
                    // Waits for the plain teleport itself to finish, at least 0.5 s and at most 40
                    // s.
                    float cdw2 = 0f; while (cdw2 < 0.5f || (p.IsTeleporting() && cdw2 < 40f)) { NoTriggers(ids); cdw2 += Time.deltaTime; yield return null; }
                    PetPortals.TestEnabled = enabledHere;
                }
                twA = Portal(da);
                float cd2 = 0f; while (cd2 < 2f) { NoTriggers(ids); cd2 += Time.deltaTime; yield return null; }
                if (twA == null) twA = Portal(da);
                // Distances are taken before the trip because the wolf is only judged if it
                // started within Range.
                float loxDist0 = Vector3.Distance(ZPos(idLox), p.transform.position), wolfDist0 = Vector3.Distance(ZPos(idWolf), p.transform.position);
                // the lox must start within pet range of the player
                if (loxDist0 > PetPortals.Range - 1f)
                {
                    // With a Range of 10, a lox farther than 9 m is moved. Ownership is claimed,
                    // then transform, rigidbody and ZDO all get the same spot so the next read
                    // agrees.
                    ZDO babZ = ZDOMan.instance.GetZDO(idLox);
                    ZNetView babView = babZ != null ? ZNetScene.instance.FindInstance(babZ) : null;
                    if (babView != null && babView.IsValid())
                    {
                        if (!babView.IsOwner()) babView.ClaimOwnership();
                        Vector3 bp = p.transform.position + p.transform.right * 4f; bp.y = ZoneSystem.instance.GetGroundHeight(bp) + 0.2f;
                        babView.transform.position = bp;
                        Rigidbody brb = babView.GetComponent<Rigidbody>(); if (brb != null) { brb.position = bp; brb.linearVelocity = Vector3.zero; }
                        babZ.SetPosition(bp);
                        log("INFO petportal (d) setup: the lox was " + N(loxDist0) + " m from the player - put 4 m beside him");
                        yield return new WaitForSeconds(0.5f);
                        loxDist0 = Vector3.Distance(ZPos(idLox), p.transform.position);
                    }
                }
                // After the move the lox may be up to Range - 0.5 from the player; otherwise the
                // stone test is skipped with the full setup state.
                if (twA == null || Utils.DistanceXZ(p.transform.position, A2) > 12f || loxDist0 > PetPortals.Range - 0.5f)
                {
                    skip("petportal (d): a stone portal takes the lox", "setup failed - portal A loaded " + (twA != null) + ", player " + N(Utils.DistanceXZ(p.transform.position, A2)) + " m from A, lox " + N(loxDist0) + " m (range " + N(PetPortals.Range) + "), wolf " + N(wolfDist0) + " m");
                }
                else
                {
                    log("petportal (d): before the stone trip - player " + N(Utils.DistanceXZ(p.transform.position, A2))
                        + " m from A, lox " + N(loxDist0) + " m, wolf " + N(wolfDist0) + " m from him");
                    // This is the same wooden portal as before; only the forced switch makes it
                    // count as stone.
                    yield return Go(p, twA, ptB, ids, u1, u1s);        // the stone takes the player
                    // A wolf that was already out of range is not judged.
                    bool cinRange = wolfDist0 <= PetPortals.Range;
                    Vector3 babRightAWas = ZPos(idLox);
                    float loxFromDestination = Utils.DistanceXZ(babRightAWas, B);
                    float loxFromAfterTrip = Utils.DistanceXZ(babRightAWas, A2);
                    float abLengthFromScratch = Utils.DistanceXZ(A2, ptB);
                    // The lox has flown if it is within 25 m of B and farther from A than the
                    // smaller of 60 m and half the A-B length; with A-B at 220 m that is 60 m.
                    bool babRightFlown = loxFromDestination < 25f && loxFromAfterTrip > Mathf.Min(60f, abLengthFromScratch * 0.5f);
                    check("petportal (d): a stone portal (stone_portals) takes the lox as well",
                        u1[0] && babRightFlown && (!cinRange || Vector3.Distance(ZPos(idWolf), p.transform.position) < 12f),
                        "lox " + N(loxFromDestination) + " m from the destination portal, " + N(loxFromAfterTrip) + " m from portal A (A-B "
                        + N(abLengthFromScratch) + " m), " + N(Vector3.Distance(babRightAWas, p.transform.position)) + " m from the player, wolf "
                        + N(Vector3.Distance(ZPos(idWolf), p.transform.position)) + " m from the player"
                        + (cinRange ? "" : " (the wolf was not in range before the trip - not judged)") + "; " + u1s[0]);
                }
                // the counters, for the log
                log("petportal: counters started " + PetPortals.Started + ", moved " + PetPortals.Moved + ", refused " + PetPortals.Refused + ", re-sent " + PetPortals.Resent + ", lost " + PetPortals.Lost + ", handled " + PetPortals.Handled);
            }
            finally
            {
                // Runs even after a yield break, so the test switches never stay set.
                PetPortals.TestEnabled = enabledWas;
                // The forced-stone switch ends at -1 here, not at the saved value.
                PetPortals.TestForceStone = -1;
                // Sends the player back only when he is more than 30 m (XZ) from A.
                if (Utils.DistanceXZ(p.transform.position, A) > 30f) SelvaVo.AutoTest.TeleportNow(p, A + Vector3.up * 0.5f, p.transform.rotation, true);
                // Ids that are still None are ignored by KillZdo, so creatures and portals that
                // never spawned are harmless here.
                KillZdo(idWolf); KillZdo(idLox); KillZdo(idBoar); KillZdo(da); KillZdo(db);
                // God mode is restored only if the same player is still the local player.
                if (Player.m_localPlayer == p) p.SetGodMode(godWas);
            }
        }
    }
}
