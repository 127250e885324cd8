using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using PrireTo;
using CalvaTec;

namespace IxteVel
{
    /*
     * Pet portals.
     *
     * When the local player uses a portal, every tame pet that follows them and
     * is within range is taken along, if it fits through the portal:
     *   - a stone portal takes every tame;
     *   - an ordinary one takes the wood_portal list and anything whose body is
     *     at most wood_max_size times a wolf's; the stone_only list always stays.
     *
     * Once the area around the player is ready, a spot beside the player is
     * chosen and checked for each pet - off water, off steep ground, with room
     * for its body and clear of everything else - and a routed RPC asks the
     * owner of the pet's ZDO to move it there. The owner accepts a move only
     * from the pet's follow player, to a spot beside them.
     *
     * The move is resent until the ZDO is seen beside the player or three sends
     * have gone out.
     */
    internal static class PetPortals
    {
        internal const string Sec = "pet_portals";

        /// Routed to whoever owns the pet's ZDO.
        internal const string RpcMove = "ZalneNex_PetPortal350";

        internal static string LastMessage;
        internal static string LastSummary;
        internal static int Started, Moved, Refused, Resent, Lost, Handled, MovesRefused;

        private sealed class Pet
        {
            internal ZDOID Id;
            internal string Prefab;
            internal float Radius;
            internal float Height;
            internal int Sends;
            internal bool HasSpot;
            internal Vector3 Spot;
            internal Quaternion Rot;
        }

        private sealed class Job
        {
            internal float Started;
            internal Vector3 Target;
            internal string Portal;
            internal readonly List<Pet> Pets = new List<Pet>();
            internal float ArrivedAt = -1f;
            internal float CheckAt = -1f;
            internal int Round;
        }

        private static readonly FieldInfo F_target = AccessTools.Field(typeof(Player), "m_teleportTargetPos");
        private static Job s_job;

        // ----------------------------------------------------------- configuration
        internal static bool Enabled
        {
            get { return TestEnabled >= 0 ? TestEnabled == 1 : BalanceExtra.Flag(Sec, "enabled", true); }
        }
        internal static float Range { get { return Mathf.Clamp(BalanceExtra.Num(Sec, "range", 10f), 1f, 30f); } }
        internal static float WoodMax { get { return Mathf.Clamp(BalanceExtra.Num(Sec, "wood_max_size", 1f), 0.05f, 20f); } }
        internal static HashSet<string> WoodList { get { return PetSize.Set(Sec, "wood_portal", "Wolf,Boar,Hen,Chicken"); } }
        internal static HashSet<string> StoneOnly { get { return PetSize.Set(Sec, "stone_only", "Lox,Asksvin"); } }
        internal static HashSet<string> StonePortals { get { return PetSize.Set(Sec, "stone_portals", "portal_stone"); } }

        internal static bool IsStone(string portalPrefab)
        {
            if (TestForceStone >= 0) return TestForceStone == 1;
            return StonePortals.Contains(portalPrefab ?? "");
        }

        /// True when the portal takes this pet: a stone one takes every tame;
        /// otherwise the lists decide, then its body volume against wood_max_size
        /// times a wolf's.
        internal static bool Fits(string prefab, GameObject body, bool stone, out string why)
        {
            // Order matters: a stone portal overrides both lists, and stone_only wins over
            // wood_portal when a prefab is on both.
            if (stone) { why = "a stone portal takes every tame"; return true; }
            if (StoneOnly.Contains(prefab)) { why = "stone_only list"; return false; }
            if (WoodList.Contains(prefab)) { why = "wood_portal list"; return true; }

            float ratio = PetSize.Ratio(body);
            if (ratio <= 0f) { why = "body size unknown (no capsule / no Wolf prefab) - stays"; return false; }
            // The small tolerance keeps a body sized exactly at the limit from being turned away
            // by float rounding.
            bool fits = ratio <= WoodMax + 0.0001f;
            why = "body " + ratio.ToString("0.00", CultureInfo.InvariantCulture)
                + " x a wolf (wood_max_size " + WoodMax.ToString("0.##", CultureInfo.InvariantCulture) + ")";
            return fits;
        }

        internal static bool HasJob { get { return s_job != null; } }

        // ------------------------------------------------------------- portal use
        internal static void Begin(Player p, TeleportWorld tw)
        {
            if (!Enabled || p == null || tw == null) return;

            string portal = Utils.GetPrefabName(tw.gameObject);
            bool stone = IsStone(portal);
            string owner = p.GetPlayerName();
            float range = Range;

            // The target comes from the player's private teleport target field. Without that
            // field, the current position is used.
            Job job = new Job { Started = Time.time, Portal = portal, Target = F_target != null ? (Vector3)F_target.GetValue(p) : p.transform.position };
            List<string> turnedAway = new List<string>();

            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsDead() || !c.IsTamed()) continue;

                ZNetView view = c.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                ZDO z = view.GetZDO();
                if (z == null) continue;

                // Only pets that are following THIS player, and only nearby ones.
                if (z.GetString(ZDOVars.s_follow, "") != owner) continue;
                if (Vector3.Distance(c.transform.position, p.transform.position) > range) continue;

                Tameable tame = c.GetComponent<Tameable>();
                // A pet that is being ridden is left out.
                if (tame != null && tame.HaveRider()) continue;

                string prefab = Utils.GetPrefabName(c.gameObject);
                string why;
                bool fits = Fits(prefab, c.gameObject, stone, out why);

                if (!fits)
                {
                    Refused++;
                    string label = PetSize.Display(c);
                    // Each label appears once in the message, while Refused counts every pet that
                    // stays.
                    if (label.Length > 0 && !turnedAway.Contains(label)) turnedAway.Add(label);
                    QualityOfLifePlugin.Log.LogInfo("Pet portal: " + prefab + " stays at " + portal + " (" + why + ")");
                    continue;
                }

                Pet pet = new Pet { Id = z.m_uid, Prefab = prefab };
                PetSize.Capsule(c.gameObject, out pet.Radius, out pet.Height);
                job.Pets.Add(pet);
            }

            if (turnedAway.Count > 0)
            {
                string msg = "Your " + PetSize.Join(turnedAway) + (turnedAway.Count == 1 ? " is" : " are")
                           + " too big for this portal";
                LastMessage = msg;
                p.Message(MessageHud.MessageType.Center, msg);
            }

            // When nothing fits, no job is created and any running job is kept.
            if (job.Pets.Count == 0) return;

            Started += job.Pets.Count;
            // Otherwise the new job replaces any running one.
            s_job = job;
            QualityOfLifePlugin.Log.LogInfo("Pet portal: " + job.Pets.Count + " pet(s) follow " + owner + " through " + portal
                + (stone ? " (stone portal)" : ""));
        }

        private static int s_ground = -1;
        private static int s_solid;
        private static int s_wall;
        private static int s_chars;

        internal static void Tick(Player p)
        {
            Job j = s_job;
            if (j == null || p == null) return;

            float now = Time.time;
            // The 90 s cap always ends the job, whether or not the area around the player ever
            // reports ready.
            if (now - j.Started > 90f) { Finish(j, "gave up after 90 s"); return; }

            // Not there yet: wait for the teleport to finish.
            if (p.IsTeleporting()) return;

            if (j.ArrivedAt < 0f)
            {
                // The teleport has ended, but the player is more than 30 m (flat distance) from
                // the portal's target, so it did not land there and nothing is moved.
                if (Utils.DistanceXZ(p.transform.position, j.Target) > 30f)
                {
                    Finish(j, "the teleport did not complete - the pets stay");
                    return;
                }
                // Spots are searched only once the area is ready, so the raycasts and overlap
                // checks below run against loaded colliders.
                if (ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(p.transform.position)) return;
                j.ArrivedAt = now;
                return;
            }

            // First pass: choose and check a spot for every pet HERE.
            if (j.CheckAt < 0f)
            {
                // The spot search starts no sooner than 0.75 s after the area first reported
                // ready.
                if (now - j.ArrivedAt < 0.75f) return;

                List<Vector3> spots = new List<Vector3>();
                List<Pet> stranded = new List<Pet>();
                LastSpots = "";

                foreach (Pet pet in j.Pets)
                {
                    Vector3 spot;
                    if (!TrySpot(p, pet.Radius, pet.Height, spots, out spot)) { stranded.Add(pet); continue; }

                    pet.Spot = spot;
                    pet.Rot = Face(p);
                    pet.HasSpot = true;

                    Send(pet);

                    Vector3 off = spot - p.transform.position;
                    off.y = 0f;
                    Vector3 fwd = p.transform.forward;
                    fwd.y = 0f;
                    LastSpots += (LastSpots.Length > 0 ? ", " : "") + pet.Prefab + " "
                               + off.magnitude.ToString("0.0", CultureInfo.InvariantCulture) + " m at "
                               + Vector3.SignedAngle(fwd.sqrMagnitude < 0.01f ? Vector3.forward : fwd,
                                                     off.sqrMagnitude < 0.0001f ? Vector3.forward : off, Vector3.up).ToString("0", CultureInfo.InvariantCulture) + " deg";
                }

                if (stranded.Count > 0)
                {
                    // Stranded pets leave the job before any check, so they never count as Lost.
                    foreach (Pet pet in stranded) j.Pets.Remove(pet);
                    p.Message(MessageHud.MessageType.Center,
                        stranded.Count == 1 ? "No room here for your pet - it stayed behind"
                                            : "No room here for " + stranded.Count + " of your pets - they stayed behind");
                    QualityOfLifePlugin.Log.LogInfo("Pet portal: " + stranded.Count + " pet(s) left behind - no safe spot beside the player");
                }
                if (j.Pets.Count == 0) { Finish(j, "no safe spot for any pet - all stayed"); return; }

                j.CheckAt = now + 4f;
                return;
            }

            if (now < j.CheckAt) return;

            // Then: confirm arrival, or resend the destination.
            List<Pet> missing = new List<Pet>();
            foreach (Pet pet in j.Pets)
            {
                ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(pet.Id) : null;
                // A ZDO counts as arrived within 6 m of its spot or within Range + 6 m of the
                // player. With the default range of 10 that is 16 m, so a pet that has already
                // walked after the player still counts.
                bool arrived = z != null && (Vector3.Distance(z.GetPosition(), pet.Spot) < 6f
                    || Vector3.Distance(z.GetPosition(), p.transform.position) < Range + 6f);
                if (arrived) Moved++;
                else missing.Add(pet);
            }

            if (missing.Count == 0) { Finish(j, "all " + j.Pets.Count + " arrived"); return; }

            // After the third send the pets still away are given up and left where
            // they were.
            if (j.Round >= 2)
            {
                Lost += missing.Count;
                Finish(j, missing.Count + " pet ZDO(s) not seen beside the player after 3 sends (left where they were)");
                return;
            }

            j.Round++;
            // Only the missing pets stay in the job, so a pet confirmed in an earlier round is
            // never counted in Moved twice.
            j.Pets.Clear();
            j.Pets.AddRange(missing);
            foreach (Pet pet in missing)
            {
                Resent++;
                Send(pet);
            }
            j.CheckAt = now + 4f;
        }

        private static void Finish(Job j, string why)
        {
            LastSummary = why;
            QualityOfLifePlugin.Log.LogInfo("Pet portal: " + why + " (" + j.Portal + ")");
            // Only the job being finished is cleared, so a job started since then is left in
            // place.
            if (s_job == j) s_job = null;
        }

        private static Quaternion Face(Player p)
        {
            Vector3 f = p.transform.forward; f.y = 0f;
            // Facing is flattened to the horizontal. A player looking straight up or down faces
            // world forward.
            return Quaternion.LookRotation(f.sqrMagnitude < 0.01f ? Vector3.forward : f.normalized);
        }

        // ------------------------------------------------------------- spot search

        /// Picks a place beside the player that a pet capsule of the given size
        /// can be put down: on the ground itself (downward ray, not "the terrain
        /// at this XZ"), off water, off anywhere too steep, with nothing else
        /// solid within the pet's footprint, and with a clear line from the player.
        internal static bool TrySpot(Player p, float radius, float height, List<Vector3> used, out Vector3 spot)
        {
            spot = Vector3.zero;

            // Layer masks are resolved on the first search, and -1 marks "not yet".
            if (s_ground == -1)
            {
                s_ground = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
                s_solid = LayerMask.GetMask("Default", "static_solid", "piece", "vehicle");
                s_wall = LayerMask.GetMask("Default", "static_solid", "piece");
                s_chars = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv");
            }

            Vector3 ppos = p.transform.position;
            Vector3 fwd = p.transform.forward; fwd.y = 0f;
            fwd = fwd.sqrMagnitude < 0.01f ? Vector3.forward : fwd.normalized;

            // Closest ring first; the pet fans out around the player instead of
            // queueing up behind it.
            float[] bearings = { 0f, 35f, -35f, 70f, -70f, 105f, -105f, 140f, -140f };

            for (int ring = 0; ring < 3; ring++)
            {
                foreach (float b in bearings)
                {
                    // Distance grows with body size and ring. A pet of radius 0.5 is tried at 2.1,
                    // 3.6 and 5.1 m, which makes nine bearings times three rings, or 27 candidates
                    // at most.
                    Vector3 look = ppos + Quaternion.Euler(0f, b, 0f) * fwd * (1.6f + radius + ring * 1.5f);

                    RaycastHit hit;
                    // The ray starts 3 m above the candidate and reaches 8 m, so it finds ground
                    // from 3 m above to 5 m below the player's height. The next line narrows that
                    // range.
                    if (!Physics.Raycast(look + Vector3.up * 3f, Vector3.down, out hit, 8f, s_ground, QueryTriggerInteraction.Ignore))
                        continue;

                    Vector3 g = hit.point;
                    // Ground more than 2 m below or 1.5 m above the player's feet is refused.
                    if (g.y < ppos.y - 2f || g.y > ppos.y + 1.5f) continue;
                    if (Vector3.Angle(hit.normal, Vector3.up) > 40f) continue;
                    // Shallow water is allowed. The spot is refused only when any liquid stands
                    // more than 0.6 m above the ground hit.
                    if (Floating.GetLiquidLevel(g, 1f, LiquidType.All) > g.y + 0.6f) continue;

                    // Two pets must not be packed onto one spot.
                    bool taken = false;
                    foreach (Vector3 u in used)
                        if (Vector3.Distance(u, g) < radius * 2f + 0.4f) { taken = true; break; }
                    if (taken) continue;

                    // Room for the capsule: its ZDO is planted on the ground and the
                    // rigidbody settles it, so check where it will be standing.
                    float r = Mathf.Max(0.1f, radius * 0.9f);
                    Vector3 bottom = g + Vector3.up * (r + 0.15f);
                    // With radius 0.5 and height 1.2, r = 0.45, the bottom centre sits 0.6 m up
                    // and the top centre max(0.6, 0.85) = 0.85 m up. The top is never below the
                    // bottom.
                    Vector3 top = g + Vector3.up * Mathf.Max(r + 0.15f, height - r + 0.1f);

                    if (Physics.CheckCapsule(bottom, top, r, s_solid, QueryTriggerInteraction.Ignore)) continue;
                    // Characters are checked with a 0.3 m wider capsule. The check is skipped when
                    // none of the character layers exist, because the mask is then 0.
                    if (s_chars != 0 && Physics.CheckCapsule(bottom, top, r + 0.3f, s_chars, QueryTriggerInteraction.Ignore)) continue;
                    // The line runs from 1 m above the player to 0.8 m above the spot and only
                    // tests walls, so a spot on the far side of a wall or piece is refused.
                    if (Physics.Linecast(ppos + Vector3.up, g + Vector3.up * 0.8f, s_wall, QueryTriggerInteraction.Ignore)) continue;

                    // The list keeps the ground point, while the returned spot is lifted 5 cm
                    // above it.
                    used.Add(g);
                    spot = g + Vector3.up * 0.05f;
                    return true;
                }
            }
            return false;
        }

        // ------------------------------------------------------------- the move

        internal static string LastSpots = "";

        private static void Send(Pet pet)
        {
            if (ZRoutedRpc.instance == null || ZDOMan.instance == null) return;

            ZPackage pkg = new ZPackage();
            pkg.Write(pet.Id);
            pkg.Write(pet.Spot);
            pkg.Write(pet.Rot);
            // An empty name here is refused on arrival, because the receiver requires a non-empty
            // follow name equal to it.
            pkg.Write(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "");

            // Addressed to the ZDO owner, or to everybody when the ZDO has none.
            ZDO z = ZDOMan.instance.GetZDO(pet.Id);
            // 0 sends the move to every peer. Only the owner, or the server for a disowned ZDO,
            // then acts on it.
            long target = 0L;
            if (z != null && z.HasOwner()) target = z.GetOwner();

            pet.Sends++;
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcMove, pkg);
        }

        /// The sender is not trusted: a modified client could name any pet's UID.
        /// A move is accepted only when the asker is the pet's follow player and
        /// the sender is that player: its character here, or else its entry in the
        /// network's player list. The destination must sit beside them wherever
        /// their position is known.
        private static bool SenderMayMove(long sender, string asker, ZDO pet, Vector3 dest)
        {
            string follow = pet.GetString(ZDOVars.s_follow, "");
            if (string.IsNullOrEmpty(follow) || !string.Equals(asker, follow, StringComparison.Ordinal))
                return false;

            Player askerPlayer = null;
            foreach (Player q in Player.GetAllPlayers())
                if (q != null && q.GetZDOID().UserID == sender)
                { askerPlayer = q; break; }

            if (askerPlayer == null)
                return SenderListedAs(sender, follow, dest);

            // The character's name must equal the follow name, and the destination must be under
            // 40 m from it.
            return askerPlayer.GetPlayerName() == follow
                && Vector3.Distance(askerPlayer.transform.position, dest) < 40f;
        }

        private static bool SenderListedAs(long sender, string name, Vector3 dest)
        {
            if (ZNet.instance == null) return false;
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                if (info.m_characterID.UserID != sender) continue;
                return string.Equals(info.m_name, name, StringComparison.Ordinal)
                    && (!info.m_publicPosition || Vector3.Distance(info.m_position, dest) < 40f);
            }
            return false;
        }

        private static void RPC_Move(long sender, ZPackage pkg)
        {
            try
            {
                ZDOID id = pkg.ReadZDOID();
                Vector3 pos = pkg.ReadVector3();
                Quaternion rot = pkg.ReadQuaternion();
                // A package without the trailing name reads as "", which SenderMayMove always
                // refuses.
                string asker = pkg.GetPos() < pkg.Size() ? pkg.ReadString() : "";

                ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
                if (z == null) return;

                // Only ever move a pet: it is tame.
                if (!z.GetBool(ZDOVars.s_tamed, false)) return;

                if (!SenderMayMove(sender, asker, z, pos))
                {
                    MovesRefused++;
                    QualityOfLifePlugin.Log.LogWarning("Pet portal: refused a move from peer " + sender
                        + " - not this pet's follow player, or the spot is not beside them");
                    return;
                }

                // An already-owned pet ZDO only answers to that owner; a disowned one
                // may be claimed by the server, nothing else.
                if (!z.IsOwner())
                {
                    // A peer that neither owns the ZDO nor is the server holding a disowned one
                    // ignores the move. When the RPC goes to everybody, this leaves at most the
                    // server acting.
                    if (z.HasOwner() || ZNet.instance == null || !ZNet.instance.IsServer()) return;
                    // The server takes ownership so that its position write below is the
                    // authoritative one.
                    z.SetOwner(ZDOMan.GetSessionID());
                }

                // If the zone really is loaded here, move the object that is standing
                // there now - not just the copied position.
                ZNetScene scene = ZNetScene.instance;
                ZNetView view = scene != null ? scene.FindInstance(z) : null;
                if (view != null && view.IsValid())
                {
                    // Both the transform and the rigidbody are set and velocities zeroed, so
                    // physics does not carry the pet back toward the old spot.
                    view.transform.position = pos;
                    view.transform.rotation = rot;
                    Rigidbody rb = view.GetComponent<Rigidbody>();
                    if (rb != null)
                    {
                        rb.position = pos; rb.rotation = rot;
                        rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero;
                    }
                }

                // The ZDO position is written whether or not an instance was found, so a pet in an
                // unloaded zone still appears at the spot once loaded.
                z.SetPosition(pos);
                z.SetRotation(rot);

                // The changed ZDO is pushed out at once instead of waiting for the regular sync.
                ZDOMan.instance.ForceSendZDO(id);
                Handled++;
                QualityOfLifePlugin.Log.LogInfo("Pet portal: moved a pet (" + id + ", loaded here " + (view != null) + ") for peer " + sender);
            }
            catch (Exception e) { Quiet.Once("PetPortals: RPC_Move", e); }
        }

        internal static void Register()
        {
            ZRoutedRpc r = ZRoutedRpc.instance;
            // Registration happens once per routed RPC instance. A new instance, as in a new game
            // session, registers again and drops any job left from before.
            if (r == null || ReferenceEquals(r, s_regFor)) return;
            s_regFor = r;
            s_job = null;
            try { r.Register<ZPackage>(RpcMove, RPC_Move); }
            catch (ArgumentException) { }
        }
        private static ZRoutedRpc s_regFor;

        // -1 follows the config, 0/1 forces the effect off/on.
        internal static int TestEnabled = -1;

        // Forces the "is the portal wide enough" verdict: -1 = the portal prefab
        // decides, 0 ordinary, 1 stone.
        internal static int TestForceStone = -1;
    }

    [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
    internal static class TeleportWorld_Teleport_PetPortal
    {
        /// The effect keys on a FRESH teleport, so the state has to be taken before
        /// the original runs.
        private static void Prefix(Player player, out bool __state)
        {
            __state = true;
            // If the check throws, the state stays true and the postfix treats the teleport as not
            // fresh, so nothing starts.
            try { __state = player == null || player.IsTeleporting(); } catch (Exception) { }
        }

        /// <summary>
        /// Begin runs only when the local player was not teleporting before the original call and
        /// is teleporting after it.
        /// </summary>
        private static void Postfix(TeleportWorld __instance, Player player, bool __state)
        {
            try
            {
                // Only a FRESH teleport: a player who was already teleporting is not
                // started again.
                if (!__state && player != null && player == Player.m_localPlayer && player.IsTeleporting())
                    PetPortals.Begin(player, __instance);
            }
            catch (Exception e) { Quiet.Once("PetPortals: Teleport", e); }
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class Player_Update_PetPortal
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player's update drives the job.
            if (!PetPortals.HasJob || __instance != Player.m_localPlayer) return;
            try { PetPortals.Tick(__instance); }
            catch (Exception e) { Quiet.Once("PetPortals: Tick", e); }
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class Game_Start_PetPortal
    {
        private static void Postfix()
        {
            try { PetPortals.Register(); }
            catch (Exception e) { Quiet.Once("PetPortals: register", e); }
        }
    }
}
