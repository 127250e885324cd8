using System;
using System.Collections.Generic;
using System.Globalization;
using PrireTo;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using CalvaTec;

namespace IxteVel
{
    // Your pets ride on YOUR ship: a tamed creature that stands on a ship moving at least
    // settle_speed is SETTLED - its position and rotation are pinned to the deck spot where it
    // stood, and it takes the ship's velocity at that point. Ship speed is the physics body's
    // horizontal speed, or what the hold measures from position samples when that is higher.
    // The pet stops thinking: MonsterAI skips UpdateAI, so it chooses no destination.
    // Wake: the ship stays slower than half settle_speed for wake_seconds, the pet is ridden,
    // dies or loses its tame, [pet_ships] is switched off, or the pet is told to follow / stay
    // (then it does not settle again for wake_grace seconds). If the ship is gone, the pet is
    // put on firm land within 40 metres, else on the water.
    // Big pets (big_pets) only settle on big ships (big_ships).
    // Weight: a settled pet stores its weight (pet_kg, unknown creatures scaled from a wolf by
    // body size) and the ship it rides in its ZDO, so KgOn can count a ship's cargo.
    // Off with `enabled = false`.
    internal static class PetShips
    {
        internal const string Sec = "pet_ships";
        internal static int TestEnabled = -1;                                     // smoke test
        internal static readonly int KgHash = "zalnenex_pet_kg".GetStableHashCode();        // the weight a settled pet carries, in kg
        internal static readonly int ShipUHash = "zalnenex_pet_ship_u".GetStableHashCode(); // the ZDOID of the ship it rides
        internal static readonly int ShipIHash = "zalnenex_pet_ship_i".GetStableHashCode();

        /// <summary>
        /// TestEnabled at -1 defers to the [pet_ships] enabled flag; 0 or 1 forces the switch off
        /// or on regardless of config.
        /// </summary>
        internal static bool Enabled { get { return TestEnabled >= 0 ? TestEnabled == 1 : BalanceExtra.Flag(Sec, "enabled", true); } }
        /// <summary>
        /// Out-of-range settings are clamped, not rejected. Settle_speed 50 acts as 10, and 0 acts
        /// as 0.2.
        /// </summary>
        internal static float SettleSpeed { get { return Mathf.Clamp(BalanceExtra.Num(Sec, "settle_speed", 1f), 0.2f, 10f); } }
        internal static float WakeSeconds { get { return Mathf.Clamp(BalanceExtra.Num(Sec, "wake_seconds", 3f), 0.5f, 30f); } }
        internal static float WakeGrace { get { return Mathf.Clamp(BalanceExtra.Num(Sec, "wake_grace", 10f), 0f, 120f); } }
        internal static HashSet<string> BigPets { get { return PetSize.Set(Sec, "big_pets", "Lox,Asksvin"); } }
        internal static HashSet<string> BigShips { get { return PetSize.Set(Sec, "big_ships", "VikingShip,VikingShip_Ashlands,Holk,Trailership"); } }

        internal static int Settles, Wakes, Drops;

        static readonly Dictionary<string, float> s_kg = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<int, Hold> s_holds = new Dictionary<int, Hold>();
        static readonly HashSet<int> s_settled = new HashSet<int>();  // instance ids of settled pets
        static string s_kgRaw;

        sealed class Hold
        {
            internal ZNetView Nv;
            internal Rigidbody Body;
            internal Tameable Tame;
            internal string Prefab;
            internal bool Settled;
            internal Ship Ship;
            internal Rigidbody ShipBody;
            internal Vector3 LocalPos;
            internal Vector3 LastPos;
            internal Quaternion LocalRot;
            internal float NoSettleUntil;
            internal float NextCheck;
            internal float Kg;
            internal bool WarnedBig;
            internal Ship SpShip;
            internal Vector3 SpPos;
            internal float SpMeasured;
            internal float SlowSince = -1f;
            internal float SpTime = -1f;
        }

        // pet_kg "Troll 600, Boar 55" - refreshed when the setting changes
        internal static float KgOf(string prefab, GameObject body)
        {
            string raw = BalanceExtra.StrList(Sec, "pet_kg", "Hen 5, Boar 60, Wolf 50, Lox 600, Asksvin 300") ?? "";
            // The pet_kg table is reparsed only when the raw setting string differs from the last
            // one seen. Otherwise the cached dictionary answers.
            if (raw != s_kgRaw)
            {
                s_kgRaw = raw;
                s_kg.Clear();
                foreach (string part in raw.Split(','))
                {
                    // "Troll 600", "Troll=600" and "Troll: 600" all parse the same way. The split
                    // is at the last space, so a name may itself contain spaces. Entries without a
                    // parsable number are skipped, and negative weights become 0.
                    string p = part.Trim().Replace('=', ' ').Replace(':', ' ');
                    int space = p.LastIndexOf(' ');
                    float v;
                    if (space > 0 && float.TryParse(p.Substring(space + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                        s_kg[p.Substring(0, space).Trim()] = Mathf.Max(0f, v);
                }
            }
            float kg;
            if (s_kg.TryGetValue(prefab ?? "", out kg)) return kg;
            float wolf;
            // The wolf weight is the base for unknown creatures. It comes from pet_kg when listed,
            // else 50.
            if (!s_kg.TryGetValue("Wolf", out wolf)) wolf = 50f;
            float ratio = PetSize.Ratio(body);
            // For example, wolf 50 kg at size ratio 1.5 gives 75 kg. A ratio of 0 or less falls
            // back to the plain wolf weight.
            return ratio <= 0f ? wolf : Mathf.Round(wolf * ratio);      // unknown creature: by body size
        }

        /// <summary>
        /// Pets not in big_pets settle on any ship. A null name is treated as empty, so it matches
        /// no list entry.
        /// </summary>
        internal static bool MaySettle(string pet, string ship) { return !BigPets.Contains(pet ?? "") || BigShips.Contains(ship ?? ""); }

        // horizontal speed - the ship's vertical bobbing on the waves does not count as motion
        internal static float Horizontal(Vector3 v) { return Mathf.Sqrt(v.x * v.x + v.z * v.z); }

        // every [pet_ships] gate, in the order FixedStep applies them - the smoke test reads the reason
        internal static string Gate(Character c)
        {
            if (c == null) return "no character";
            if (IsSettled(c.gameObject)) return "settled";
            if (!Enabled) return "[pet_ships] off";
            ZNetView nv = c.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return "this machine is not the pet's owner";
            Hold h;
            s_holds.TryGetValue(c.gameObject.GetInstanceID(), out h);
            float now = Time.time;
            if (h != null && now < h.NoSettleUntil) return "kept awake for " + (h.NoSettleUntil - now).ToString("0.0", CultureInfo.InvariantCulture) + " s more";
            if (!c.IsTamed()) return "not tamed";
            if (c.IsDead()) return "dead";
            if (c.IsSwimming()) return "swimming";
            if (c.IsFlying()) return "flying";
            if (h != null && h.Tame != null && h.Tame.HaveRider()) return "ridden";
            Ship ship = c.GetStandingOnShip();
            if (ship == null) return "not standing on a ship (on ground " + c.IsOnGround() + ", ship volumes " + c.InNumShipVolumes + ")";
            Rigidbody sb = ship.GetComponent<Rigidbody>();
            float body = sb == null ? 0f : Horizontal(sb.linearVelocity);
            // A measured speed counts only if it was sampled from this same ship.
            float measured = (h != null && h.SpShip == ship) ? h.SpMeasured : 0f;       // what the ship actually does
            if (Mathf.Max(body, measured) < SettleSpeed) return "ship too slow (body " + body.ToString("0.00", CultureInfo.InvariantCulture) + ", measured " + measured.ToString("0.00", CultureInfo.InvariantCulture) + " m/s, settle_speed " + SettleSpeed.ToString("0.00", CultureInfo.InvariantCulture) + ")";
            string prefab = Utils.GetPrefabName(ship.gameObject);
            if (h != null && !MaySettle(h.Prefab, prefab)) return "too big for a " + prefab;
            return h != null ? "every gate open (settles at the next 0.25 s check)" : "no hold yet (the first physics step with [pet_ships] on creates it)";
        }

        // one line for the smoke test's trajectory log - what the hold sees NOW
        internal static string HoldInfo(GameObject go)
        {
            if (go == null) return "no hold";
            Hold h;
            if (!s_holds.TryGetValue(go.GetInstanceID(), out h)) return "no hold";
            Rigidbody body = h.ShipBody;
            Vector3 v = body != null ? body.linearVelocity : Vector3.zero;
            float now = Time.time;
            return "settled " + h.Settled + ", ship body horizontal " + Horizontal(v).ToString("0.00", CultureInfo.InvariantCulture) + " m/s (vertical " + v.y.ToString("0.00", CultureInfo.InvariantCulture) + "), measured " + h.SpMeasured.ToString("0.00", CultureInfo.InvariantCulture) + " m/s, wake below " + (SettleSpeed * 0.5f).ToString("0.00", CultureInfo.InvariantCulture) + ", slow for " + (h.SlowSince < 0 ? "-" : (now - h.SlowSince).ToString("0.0", CultureInfo.InvariantCulture) + " s") + " of " + WakeSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s, wakes this session " + Wakes + ", owner here " + (h.Nv != null && h.Nv.IsValid() && h.Nv.IsOwner());
        }

        // Ship speed the way a pet means it: the PHYSICS body's horizontal speed, or what the
        // hold MEASURES from the ship's position every 0.2 s, whichever is higher - a body can
        // report 0 while the ship moves. Samples older than 2 s or of another ship start over.
        static float ShipSpeed(Hold h, Ship ship, Rigidbody sb, float now)
        {
            float body = sb == null ? 0f : Horizontal(sb.linearVelocity);
            if (ship == null) return body;                              // gone - the keeper drops the pet
            Vector3 p = ship.transform.position;
            // Sampling restarts on a new ship, on the first call, or after a gap over 2 s. The
            // restart zeroes the measurement, so that call returns the body speed alone.
            if (h.SpShip != ship || h.SpTime < 0f || now - h.SpTime > 2f)
            {
                h.SpShip = ship; h.SpPos = p; h.SpTime = now; h.SpMeasured = 0f;
            }
            else if (now - h.SpTime >= 0.2f)
            {
                float dx = p.x - h.SpPos.x, dz = p.z - h.SpPos.z;
                // Horizontal distance over elapsed time, sampled no more often than every 0.2 s.
                // For example, 0.6 m moved in 0.25 s gives 2.4 m/s.
                h.SpMeasured = Mathf.Sqrt(dx * dx + dz * dz) / (now - h.SpTime);
                h.SpPos = p; h.SpTime = now;
            }
            return Mathf.Max(body, h.SpMeasured);
        }

        // is this pet being held on a ship right now
        internal static bool IsSettled(GameObject go)
        {
            return go != null && s_settled.Contains(go.GetInstanceID());
        }

        // the ship a settled pet is being held on, if this machine holds it
        internal static Ship SettledOn(GameObject go)
        {
            Hold h;
            if (go == null || !s_holds.TryGetValue(go.GetInstanceID(), out h) || !h.Settled) return null;
            return h.Ship;
        }

        // ========================== fixed update ==========================

        internal static void FixedStep(Character c)
        {
            // Players are never held.
            if (c == null || c.IsPlayer()) return;
            int id = c.gameObject.GetInstanceID();
            Hold h;
            if (!s_holds.TryGetValue(id, out h))
            {
                // Holds are created only for tamed creatures while the feature is on. Untamed ones
                // cost nothing per step.
                if (!c.IsTamed() || !Enabled) return;       // old pets get the chance when [pet_ships] is turned on
                // Above 2048 holds, unsettled or destroyed ones are dropped. Settled holds are
                // kept, and dropped ones are rebuilt on that creature's next step.
                if (s_holds.Count > 2048) Prune();
                h = new Hold();
                h.Nv = c.GetComponent<ZNetView>();
                h.Body = c.GetComponent<Rigidbody>();
                h.Tame = c.GetComponent<Tameable>();
                h.Prefab = Utils.GetPrefabName(c.gameObject);
                s_holds[id] = h;
            }
            if (h.Nv == null || h.Body == null) return;
            // Only the owner of the pet's ZDO moves it. On losing ownership the settle is released
            // here without Wake, so the stored weight and the counters are left as they are.
            if (!h.Nv.IsValid() || !h.Nv.IsOwner())
            {
                if (h.Settled) { h.Settled = false; s_settled.Remove(id); }
                return;
            }
            float now = Time.time;

            if (h.Settled)
            {
                // A destroyed ship compares equal to null under Unity's object rules.
                if (h.Ship == null) { Drop(c, h, id); return; }       // the ship is gone - put the pet on the water / land
                if (!Enabled) { Wake(c, h, id, "[pet_ships] switched off", 0f); return; }
                if (c.IsDead() || !c.IsTamed()) { Wake(c, h, id, "dead / no longer tamed", 0f); return; }
                // Grace after waking is 2 s when ridden and 1 s when the ship stops. It is 0 when
                // switched off or dead.
                if (h.Tame != null && h.Tame.HaveRider()) { Wake(c, h, id, "ridden", 2f); return; }
                float speed = ShipSpeed(h, h.Ship, h.ShipBody, now);        // physics body, else the measured speed
                // Hysteresis: settling needs settle_speed, but waking needs less than half of it.
                // With settle_speed 1, a pet settles at 1 m/s and starts the wake timer only below
                // 0.5 m/s. Any faster step resets the timer.
                if (speed < SettleSpeed * 0.5f)
                {
                    if (h.SlowSince < 0f) h.SlowSince = now;
                    else if (now - h.SlowSince >= WakeSeconds) { Wake(c, h, id, "the ship stopped", 1f); return; }
                }
                else h.SlowSince = -1f;
                // hold the feet in place and HAND the pet the ship's velocity at that point
                Transform t = h.Ship.transform;
                // The pet is re-pinned every physics step to its deck spot, taken in the ship's
                // current frame. A turning or pitching ship therefore carries it along.
                Vector3 p = t.TransformPoint(h.LocalPos);
                h.Body.position = p;
                h.Body.rotation = t.rotation * h.LocalRot;
                // The point velocity includes the ship's rotation, so the pet moves with the deck
                // between steps. With no ship body the velocity is zero.
                h.Body.linearVelocity = h.ShipBody != null ? h.ShipBody.GetPointVelocity(p) : Vector3.zero;
                // Angular velocity is zeroed so physics does not turn the body away from the
                // pinned rotation.
                h.Body.angularVelocity = Vector3.zero;
                // LastPos is kept so Drop knows where the pet was if the ship disappears.
                h.LastPos = p;
                return;
            }

            // not held: look for a ship a few times a second
            if (!Enabled || now < h.NoSettleUntil || now < h.NextCheck) return;
            // Ship checks run every 0.25 s per pet, not every physics step.
            h.NextCheck = now + 0.25f;
            if (!c.IsTamed() || c.IsDead() || c.IsSwimming() || c.IsFlying()) return;
            if (h.Tame != null && h.Tame.HaveRider()) return;
            Ship ship = c.GetStandingOnShip();
            if (ship == null) return;
            Rigidbody sb = ship.GetComponent<Rigidbody>();
            // A ship without a rigidbody never takes pets, even if its measured speed would
            // qualify.
            if (sb == null || ShipSpeed(h, ship, sb, now) < SettleSpeed) return;
            string shipPrefab = Utils.GetPrefabName(ship.gameObject);
            if (!MaySettle(h.Prefab, shipPrefab))
            {
                // The warning is logged once per hold. It is shown on screen only to a local
                // player within 25 m.
                if (!h.WarnedBig)
                {
                    h.WarnedBig = true;
                    QualityOfLifePlugin.Log.LogInfo("Pet ships: " + h.Prefab + " is too big to settle on a " + shipPrefab + " (big_ships) - left unheld");
                    Player lp = Player.m_localPlayer;
                    if (lp != null && Vector3.Distance(lp.transform.position, c.transform.position) < 25f)
                        lp.Message(MessageHud.MessageType.Center, "Your " + PetSize.Display(c) + " is too big for this ship - it will not hold on");
                }
                return;
            }
            h.Ship = ship; h.ShipBody = sb;
            // The spot and facing are stored in ship-local space so the hold follows later turns.
            h.LocalPos = ship.transform.InverseTransformPoint(h.Body.position);
            h.LocalRot = Quaternion.Inverse(ship.transform.rotation) * h.Body.rotation;
            h.LastPos = h.Body.position;
            h.SlowSince = -1f;
            h.Settled = true; s_settled.Add(id);
            h.Kg = KgOf(h.Prefab, c.gameObject);
            Settles++;
            // the ship it rides and what it weighs, for KgOn
            ZNetView sn = ship.GetComponent<ZNetView>();
            ZDO z = h.Nv.GetZDO();
            // If the ship has no valid view, no ship id or weight is stored, so KgOn will not
            // count this pet.
            if (sn != null && sn.IsValid())
            {
                ZDOID uid = sn.GetZDO().m_uid;
                // The ZDOID is stored as its long UserID and int ID in two fields. KgOn compares
                // both.
                z.Set(ShipUHash, uid.UserID); z.Set(ShipIHash, (int)uid.ID);
                z.Set(KgHash, h.Kg);
            }
            BaseAI ai = c.GetComponent<BaseAI>();
            // Clears any move the AI was carrying out when the pet settled.
            if (ai != null) ai.StopMoving();
            QualityOfLifePlugin.Log.LogInfo("Pet ships: " + h.Prefab + " settled on a " + shipPrefab + " (" + h.Kg.ToString("0", CultureInfo.InvariantCulture) + " kg of cargo)");
        }

        static void Wake(Character c, Hold h, int id, string why, float noSettle)
        {
            h.Settled = false; s_settled.Remove(id); h.Ship = null; h.ShipBody = null;
            h.NoSettleUntil = Time.time + noSettle;
            // Waking zeroes only the weight. The old ship ids remain, but KgOn skips pets weighing
            // 0.
            if (h.Nv != null && h.Nv.IsValid() && h.Nv.IsOwner()) h.Nv.GetZDO().Set(KgHash, 0f);     // no longer weighs the ship
            Wakes++;
            QualityOfLifePlugin.Log.LogInfo("Pet ships: " + h.Prefab + " woke (" + why + ")");
        }

        static void Drop(Character c, Hold h, int id)
        {
            Vector3 last = h.LastPos;
            ZoneSystem zs = ZoneSystem.instance;
            Vector3 spot = last;
            bool onLand = false;
            if (zs != null)
            {
                float sea = zs.m_waterLevel;
                spot = new Vector3(last.x, sea + 0.3f, last.z);      // open water where the ship was
                // Rings at 5, 10 … 40 m, each with 12 directions 30° apart, give at most 96
                // probes. The first ground above sea level + 0.3 wins, so nearer rings take
                // priority.
                for (float r = 5f; r <= 40f && !onLand; r += 5f)
                for (int i = 0; i < 12 && !onLand; i++)
                {
                    Vector3 p = last + Quaternion.Euler(0f, i * 30f, 0f) * Vector3.forward * r;
                    float gh;
                    if (zs.GetGroundHeight(p, out gh) && gh > sea + 0.3f) { spot = new Vector3(p.x, gh + 0.3f, p.z); onLand = true; }
                }
                if (last.y > spot.y && !onLand) spot.y = Mathf.Max(spot.y, Mathf.Min(last.y, sea + 0.3f));
            }
            h.Body.position = spot;
            // Body and transform are both set so the pet is at the new spot at once.
            c.transform.position = spot;
            h.Body.linearVelocity = Vector3.zero;
            Drops++;
            // The 2 s grace stops the pet from settling right away on whatever it landed near.
            Wake(c, h, id, "the ship is gone - put " + (onLand ? "on land nearby" : "on the water"), 2f);
        }

        // the player gave a command - a tame that was told to follow or stay is choosing its
        // own feet again, so the settle yields for a while
        internal static void Commanded(Tameable t)
        {
            if (t == null) return;
            int id = t.gameObject.GetInstanceID();
            Hold h;
            if (!s_holds.TryGetValue(id, out h)) return;
            Character c = t.GetComponent<Character>();
            // A settled pet wakes with the full grace. An unsettled one only has its next settle
            // deferred.
            if (h.Settled) { Wake(c, h, id, "told to follow / stay", WakeGrace); return; }
            h.NoSettleUntil = Time.time + WakeGrace;
        }

        static void Prune()
        {
            var j = new System.Collections.Generic.List<int>();     // destroyed or unsettled holds - rebuilt on the next step
            foreach (var kv in s_holds) if (kv.Value.Nv == null || !kv.Value.Settled) j.Add(kv.Key);
            foreach (int id in j) { s_holds.Remove(id); s_settled.Remove(id); }
        }

        // what the pets settled on this ship weigh, in kg - tamed creatures within 30 m whose
        // stored ship matches
        internal static float KgOn(Ship ship)
        {
            if (ship == null) return 0f;
            ZNetView sn = ship.GetComponent<ZNetView>();
            if (sn == null || !sn.IsValid()) return 0f;
            ZDOID want = sn.GetZDO().m_uid;
            Vector3 ship_pos = ship.transform.position;
            float kg = 0f;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || !c.IsTamed()) continue;
                // Only pets within 30 m of the ship's origin are checked against the stored ship
                // id.
                if (Vector3.Distance(c.transform.position, ship_pos) > 30f) continue;   // too far to be on this ship
                ZNetView nv = c.GetComponent<ZNetView>();
                ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                if (z == null) continue;
                float weight = z.GetFloat(KgHash, 0f);
                if (weight <= 0f) continue;             // never settled, or woken - a woken pet clears its weight
                if (z.GetLong(ShipUHash, 0L) != want.UserID || z.GetInt(ShipIHash, 0) != (int)want.ID) continue;
                kg += weight;
            }
            return kg;
        }
    }

    // every physics step of a creature: settle, hold or wake it
    [HarmonyPatch(typeof(Character), "CustomFixedUpdate", new System.Type[] { typeof(float) })]
    internal static class Character_CustomFixedUpdate_PetShip
    {
        static void Postfix(Character __instance)
        {
            // Errors go to Quiet.Once rather than escaping the physics step of every creature.
            try { PetShips.FixedStep(__instance); }
            catch (Exception e) { Quiet.Once("PetShips: hold", e); }
        }
    }

    // A settled pet is held still and carried by the ship, so it must stop thinking about where
    // to stand
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI", typeof(float))]
    internal static class MonsterAI_UpdateAI_PetShip
    {
        static bool Prefix(MonsterAI __instance, ref bool __result)
        {
            try
            {
                if (!PetShips.IsSettled(__instance.gameObject)) return true;
                // The pet stops moving and UpdateAI reports success. Returning false skips the
                // original, so no destination is chosen.
                __instance.StopMoving();
                __result = true;
                return false;
            }
            catch (Exception e) { Quiet.Once("PetShips: UpdateAI", e); return true; }
        }
    }

    // told to STAY or FOLLOW, a settled pet wakes and does not settle again for wake_grace
    [HarmonyPatch(typeof(Tameable), "RPC_Command")]
    internal static class Tameable_RPC_Command_PetShip
    {
        private static void Prefix(Tameable __instance)
        {
            try { PetShips.Commanded(__instance); }
            catch (Exception e) { Quiet.Once("PetShips: command", e); }
        }
    }
}
