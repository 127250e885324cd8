/*
 * Scales each raid's area on the server as it starts, records per raid whether it runs as a
 * vanilla raid, sends the resulting range to clients and marks raiders with their raid's mode.
 * Harmony patches on the event system drive it: the SetRandomEvent prefix builds a pending record,
 * from a preset saved raid or from RaidGroup's current decision, and the postfix binds it to the
 * event that actually holds the slot and scales that event's range. After the game announces an
 * event, the server broadcasts its name and range over a routed RPC, and clients apply it once
 * both that RPC and the game's event have arrived. Owners stamp despawn-flagged raiders with the
 * mode of the nearest running raid. The coroutines at the end are self-tests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    [HarmonyPatch(typeof(RandEventSystem), "Awake")]
    internal static class RandEventSystem_Awake_RaidCircle
    {
        private static bool Prepare()
        {
            // Harmony skips the patch when Prepare returns false, so a game build without this
            // method loses only this feature and does not fail to patch.
            return AccessTools.Method(typeof(RandEventSystem), "Awake") != null;
        }

        private static void Postfix()
        {
            // Awake marks a new event system, so records keyed by the old system's event objects
            // are dropped.
            try { RaidCircle.Reset(); }
            catch (Exception ex) { PrireTo.Quiet.Once("Raid circle: reset", ex); }
        }
    }

    [HarmonyPatch(typeof(RandEventSystem), "Start")]
    internal static class RandEventSystem_Start_RaidCircle
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(RandEventSystem), "Start") != null;
        }

        private static void Postfix()
        {
            try { RaidCircle.Register(); }
            catch (Exception ex) { PrireTo.Quiet.Once("Raid circle: register", ex); }
        }
    }

    [HarmonyPatch(typeof(RandEventSystem), "SetRandomEvent", new Type[] { typeof(RandomEvent), typeof(Vector3) })]
    internal static class RandEventSystem_SetRandomEvent_RaidCircle
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(RandEventSystem), "SetRandomEvent",
                new Type[] { typeof(RandomEvent), typeof(Vector3) }) != null;
        }

        [HarmonyPriority(Priority.Low)]
        private static void Prefix(RandomEvent ev, Vector3 pos, bool __runOriginal)
        {
            // Harmony passes false here when an earlier prefix has cancelled SetRandomEvent;
            // Priority.Low lets most other prefixes decide first, so no record is prepared for a
            // raid that will not start.
            if (!__runOriginal)
                return;
            try { RaidCircle.BeforeStart(ev, pos); }
            catch (Exception ex) { PrireTo.Quiet.Once("Raid circle: decide", ex); }
        }

        // Runs after other mods' postfixes, which may swap the event in the slot, so AfterStart
        // sees the final current event and its name check can reject a record meant for a replaced
        // raid.
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("asharppen.valheim.custom_raids", "cjayride.persistentraids")]
        private static void Postfix(RandEventSystem __instance)
        {
            try
            {
                if (RaidCircle.IsServer())
                    RaidCircle.AfterStart(__instance);
                else
                    RaidCircle.ClientRefresh(__instance);
            }
            catch (Exception ex) { PrireTo.Quiet.Once("Raid circle: start", ex); }
        }
    }

    [HarmonyPatch(typeof(RandEventSystem), "SendCurrentRandomEvent")]
    internal static class RandEventSystem_SendCurrent_RaidCircle
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(RandEventSystem), "SendCurrentRandomEvent") != null;
        }

        private static void Postfix(RandEventSystem __instance)
        {
            try { RaidCircle.OnSend(__instance); }
            catch (Exception ex) { PrireTo.Quiet.Once("Raid circle: send", ex); }
        }
    }

    [HarmonyPatch(typeof(RandEventSystem), "RPC_SetEvent")]
    internal static class RandEventSystem_RPCSetEvent_RaidCircle
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(RandEventSystem), "RPC_SetEvent") != null;
        }

        private static void Postfix(RandEventSystem __instance)
        {
            try { RaidCircle.ClientRefresh(__instance); }
            catch (Exception ex) { PrireTo.Quiet.Once("Raid circle: client", ex); }
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "SetEventCreature")]
    internal static class MonsterAI_SetEventCreature_RaidCircle
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(MonsterAI), "SetEventCreature") != null;
        }

        [HarmonyPriority(Priority.First)]
        private static void Postfix(MonsterAI __instance, bool despawn)
        {
            // Only creatures spawned with the despawn flag are stamped; the others return without
            // any ZDO write.
            if (!despawn)
                return;
            try
            {
                ZNetView nv = __instance.GetComponent<ZNetView>();
                // Only the owner writes to the ZDO, so each raider gets one stamp from one
                // machine.
                if (nv == null || !nv.IsValid() || !nv.IsOwner())
                    return;
                RaidCircle.Stamp(nv.GetZDO());
            }
            catch (Exception ex) { PrireTo.Quiet.Once("Raid circle: raider stamp", ex); }
        }
    }
    // [raids] event_range_mult and vanilla_when_only: each raid's circle is scaled when it starts and the decision is
    // recorded (RaidRec). Clients are told the circle; raiders carry their raid's mode on their ZDO.
    internal static class RaidCircle
    {
        private const string Sec = "raids";
        private const string RpcName = "ZalneNex_RaidCircle";
        /// <summary>
        /// Keyed by the event object itself, not its name, so two raids of the same kind keep
        /// separate records.
        /// </summary>
        private static readonly Dictionary<RandomEvent, RaidRec> s_recs = new Dictionary<RandomEvent, RaidRec>();
        /// <summary>
        /// Hands the decision from the SetRandomEvent prefix to its postfix; it is cleared at the
        /// start of each.
        /// </summary>
        private static RaidRec s_pending;
        private static string s_presetName;
        private static Vector3 s_presetPos;
        private static RaidRec s_presetRec;
        private static string s_clientName;
        private static float s_clientRange;
        /// <summary>
        /// Counters read by diagnostics and tests: raids scaled, vanilla starts, raiders stamped
        /// and client ranges applied.
        /// </summary>
        internal static int Scaled, VanillaStarts, Stamped, ClientScaled;

        /// <summary>
        /// The configured multiplier is clamped to 0.1..10, so 0 becomes 0.1 and 50 becomes 10.
        /// </summary>
        internal static float Mult { get { return Mathf.Clamp(PrireTo.BalanceExtra.Num(Sec, "event_range_mult", 1.25f), 0.1f, 10f); } }

        internal static bool IsServer() { return ZNet.instance != null && ZNet.instance.IsServer(); }

        internal static void Reset()
        {
            s_recs.Clear();
            s_pending = null;
            s_clientName = null;
            ClearPreset();
        }

        internal static void Register()
        {
            // Without a routed RPC instance nothing is registered and clients keep the game's own
            // range.
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.Register<string, float>(RpcName, RPC_Circle);
        }

        // A saved raid coming back keeps the record it was saved with.
        internal static void Preset(string name, Vector3 pos, RaidRec rec)
        {
            s_presetName = name;
            s_presetPos = pos;
            s_presetRec = rec;
        }

        /// <summary>
        /// Position is left as it was; clearing name and record is enough for the preset check in
        /// BeforeStart to fail.
        /// </summary>
        internal static void ClearPreset() { s_presetName = null; s_presetRec = null; }

        internal static void BeforeStart(RandomEvent ev, Vector3 pos)
        {
            s_pending = null;
            if (ev == null || !IsServer()) return;
            // A preset is used only for the same raid name (case ignored) at less than 1 m
            // horizontal distance, e.g. preset at (100, 200) and start at (100.5, 200) matches, at
            // (102, 200) does not.
            if (s_presetRec != null && s_presetName != null && string.Equals(s_presetName, ev.m_name, StringComparison.OrdinalIgnoreCase) && Utils.DistanceXZ(s_presetPos, pos) < 1f)
            {
                s_pending = s_presetRec;
            }
            else
            {
                string who;
                bool vanilla = RaidGroup.VanillaNow(out who);
                // A vanilla raid keeps multiplier 1 so its range is never changed; Bearing -1 is
                // the value Rec also gives a new record.
                s_pending = new RaidRec { Vanilla = vanilla, Mult = vanilla ? 1f : Mult, Bearing = -1f, Who = who };
            }
            // Name and position are written over the preset's too, so the record always describes
            // the raid being started now.
            s_pending.Name = ev.m_name;
            s_pending.X = pos.x;
            s_pending.Z = pos.z;
        }

        private static float BaseRange(RandomEvent ev)
        {
            RandEventSystem rs = RandEventSystem.instance;
            // Looks up the event's entry in the system's list by exact name.
            RandomEvent template = rs != null ? rs.m_events.Find(e => e != null && e.m_name == ev.m_name) : null;
            // The running event is usually a clone, so the list entry's range is the unscaled
            // base; scaling from it instead of the clone's current range keeps a repeated scale
            // from compounding: base 96 m at x1.25 gives 120 m both times, not 150 m. When the
            // entry is missing or is this very event, its own range is used.
            return template != null && template != ev ? template.m_eventRange : ev.m_eventRange;
        }

        // The raid that just took the game's slot gets its circle and its record.
        internal static void AfterStart(RandEventSystem rs)
        {
            RaidRec rec = s_pending;
            s_pending = null;
            RandomEvent ev = rs != null ? rs.GetCurrentRandomEvent() : null;
            // Skips when no raid holds the slot, no record was prepared, this event already has a
            // record, or the slot holds a different raid than the one decided for.
            if (ev == null || rec == null || s_recs.ContainsKey(ev) || ev.m_name != rec.Name) return;
            s_recs[ev] = rec;
            if (rec.Vanilla) { VanillaStarts++; }
            else if (rec.Mult != 1f)
            {
                ev.m_eventRange = BaseRange(ev) * rec.Mult;
                Scaled++;
            }
            Debug.Log("[ZalneNex] raid circle: '" + ev.m_name + "' at " + ev.m_pos.ToString("F0") + " - " + (rec.Vanilla ? "vanilla raid (" + rec.Who + ")" : "circle " + ev.m_eventRange.ToString("0") + " m (x" + rec.Mult.ToString("0.##") + ")") + ".");
        }

        internal static RaidRec Rec(RandomEvent ev, bool create)
        {
            if (ev == null) return null;
            // Returns the stored record, or null when none exists and create is false.
            if (s_recs.TryGetValue(ev, out RaidRec rec) || !create) return rec;
            // A raid found running without a decision gets a non-scaling record.
            rec = new RaidRec { Name = ev.m_name, X = ev.m_pos.x, Z = ev.m_pos.z, Mult = 1f, Bearing = -1f, Who = "seen running" };
            s_recs[ev] = rec;
            return rec;
        }

        // A raid still running after a load takes its saved record, and its circle again.
        internal static void AdoptSaved(RandomEvent ev, RaidRec rec)
        {
            if (ev == null || rec == null) return;
            rec.Name = ev.m_name;
            rec.X = ev.m_pos.x;
            rec.Z = ev.m_pos.z;
            s_recs[ev] = rec;
            // The range is rebuilt from the base, so adopting the same record twice gives the same
            // circle; a vanilla record gets the base range.
            ev.m_eventRange = BaseRange(ev) * (rec.Vanilla ? 1f : rec.Mult);
        }

        // Server: the clients hear the circle of the raid the game just announced.
        internal static void OnSend(RandEventSystem rs)
        {
            if (!IsServer() || ZRoutedRpc.instance == null || rs == null) return;
            RandomEvent ev = rs.GetCurrentRandomEvent();
            // With no current raid the clients receive an empty name and range 0, which
            // ClientRefresh ignores.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, ev != null ? ev.m_name : "", ev != null ? ev.m_eventRange : 0f);
        }

        private static void RPC_Circle(long sender, string name, float range)
        {
            // The host also receives broadcasts; its ranges are set by AfterStart, so it ignores
            // them.
            if (IsServer()) return;
            s_clientName = name;
            s_clientRange = range;
            // Either this RPC or the game's own event message can arrive first; both paths call
            // ClientRefresh, so the range is applied by whichever comes second.
            if (RandEventSystem.instance != null) ClientRefresh(RandEventSystem.instance);
        }

        // Client: the local copy of the raid gets the server's circle.
        internal static void ClientRefresh(RandEventSystem rs)
        {
            // A name or range not yet received, or the empty message sent when no raid runs,
            // changes nothing.
            if (IsServer() || rs == null || string.IsNullOrEmpty(s_clientName) || s_clientRange <= 0f) return;
            RandomEvent ev = rs.GetCurrentRandomEvent();
            // Only the raid the server named is changed, and an equal range is neither rewritten
            // nor counted again.
            if (ev == null || ev.m_name != s_clientName || ev.m_eventRange == s_clientRange) return;
            ev.m_eventRange = s_clientRange;
            ClientScaled++;
        }

        // The raider's mode: the raid whose circle holds it decides (2 = vanilla raider, 1 = the full raid system).
        internal static void Stamp(ZDO zdo)
        {
            if (zdo == null) return;
            Vector3 p = zdo.GetPosition();
            RandomEvent best = null;
            float bestD = float.MaxValue;
            RandEventSystem rs = RandEventSystem.instance;
            if (rs != null)
                foreach (RandomEvent r in RaidSpread.RunningOrSlot(rs))
                {
                    // Distance is measured in the horizontal plane only; a null slot counts as
                    // infinitely far.
                    float d = r != null ? Utils.DistanceXZ(p, r.m_pos) : float.MaxValue;
                    if (d < bestD) { bestD = d; best = r; }
                }
            RaidRec rec = Rec(best, false);
            // With no raid running, or a nearest raid without a record, the raider gets mode 1.
            zdo.Set(RaidAI.ModeHash, rec != null && rec.Vanilla ? 2 : 1);
            Stamped++;
        }

        // Self-test helper: removes an object the test made, as its owner.
        internal static void Kill(GameObject go)
        {
            if (go == null) return;
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                // Ownership is claimed first so the networked destroy applies to this object;
                // without a valid view or a scene, the plain Unity destroy removes only the local
                // object.
                nv.ClaimOwnership();
                if (ZNetScene.instance != null) { ZNetScene.instance.Destroy(go); return; }
            }
            UnityEngine.Object.Destroy(go);
        }

        // ---- live probes ----

        private static RandomEvent Template(RandEventSystem rs, bool custom)
        {
            foreach (RandomEvent e in rs.m_events)
                if (e != null && e.m_enabled && GarnoTia.RaidGuard.IsVanillaEvent(e.m_name) != custom) return e;
            return null;
        }

        private static IEnumerator Start(string tag, bool custom, Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            RandEventSystem rs = RandEventSystem.instance;
            Player p = Player.m_localPlayer;
            // The probe starts a real raid, so it needs the host to be the server and a player to
            // place it at.
            if (rs == null || p == null || !IsServer()) { skip(tag, "needs a local world (host = server) with a player"); yield break; }
            RandomEvent template = Template(rs, custom);
            if (template == null) { skip(tag, custom ? "no other mod's raid in the raid list" : "no game raid in the raid list"); yield break; }
            RandomEvent before = rs.GetCurrentRandomEvent();
            // A running raid would be replaced and then reset in the finally block, so the probe
            // is skipped.
            if (before != null) { skip(tag, "a raid is running"); yield break; }
            try
            {
                // Switch 0 turns the vanilla gate off, so the started raid should take the full
                // multiplier.
                RaidGroup.TestSwitch = 0;
                rs.SetRandomEvent(template.Clone(), p.transform.position);
                RandomEvent ev = rs.GetCurrentRandomEvent();
                RaidRec rec = Rec(ev, false);
                // Expected range, e.g. a 96 m entry at x1.25 gives 120 m, checked to within 0.01
                // m.
                float want = template.m_eventRange * Mult;
                check(tag + ": the raid's circle is its range x event_range_mult", ev != null && rec != null && !rec.Vanilla && Mathf.Abs(ev.m_eventRange - want) < 0.01f,
                    ev != null ? ev.m_eventRange.ToString("0.#") + " m (want " + want.ToString("0.#") + ")" : "no raid");
                // Encodes the record and decodes it back; a missing record or a failed decode
                // gives "none", which never equals a formatted multiplier.
                string line = RaidRec.Decode(rec != null ? rec.Encode() : null) is RaidRec back ? back.Mult.ToString("0.##") : "none";
                check(tag + ": the record survives the save line", rec != null && line == rec.Mult.ToString("0.##"), line);
            }
            finally
            {
                // Restores the real player set and ends the test raid even when a check throws.
                RaidGroup.SimReal();
                rs.ResetRandomEvent();
            }
            yield break;
        }

        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip) { return Start("raidcircle", false, log, check, skip); }

        internal static IEnumerator RunCustom(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip) { return Start("raidcustom", true, log, check, skip); }

        // The look-only gate through its fixtures, then a raid started under it stays vanilla.
        internal static IEnumerator RunGroup(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            try
            {
                RaidGroup.SimOnlyLookOnly();
                RaidGroup.TestSwitch = 1;
                // Each fixture is set up before the call, so each flag captures the gate's answer
                // for one situation.
                bool only = RaidGroup.VanillaNow();
                RaidGroup.SimMixed();
                bool mixed = RaidGroup.VanillaNow();
                RaidGroup.SimOthersOnly();
                bool others = RaidGroup.VanillaNow();
                // An empty online list stands for a server with nobody online.
                RaidGroup.TestOnline = new List<long>();
                bool nobody = RaidGroup.VanillaNow();
                RaidGroup.SimOnlyLookOnly();
                RaidGroup.TestSwitch = 0;
                bool off = RaidGroup.VanillaNow();
                // Only the look-only case with the switch on should give a vanilla raid; IsServer
                // is also required for it.
                check("raidgroup: only look-only players online = vanilla raid", only && IsServer(), "only " + only);
                check("raidgroup: anyone else online, nobody online or the switch off = the full raid system", !mixed && !others && !nobody && !off,
                    "mixed " + mixed + ", others " + others + ", nobody " + nobody + ", off " + off);
            }
            finally { RaidGroup.SimReal(); }
            yield break;
        }
    }
}
