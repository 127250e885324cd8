/*
 * Keeps random raid events, and hands recipe, piece, ship and cargo hooks to VanillaRecipes and
 * VanillaShips, so that the game's own definitions are used while only look-only players are
 * online. RaidGuard snapshots the random-event list in RandEventSystem.Awake, before the listed
 * mods' prefixes run. Afterwards the GetPossibleRandomEvents postfix rebuilds the candidate pool
 * from copies of that snapshot, and on the server the SetRandomEvent prefix blocks or swaps events
 * that are not in it. Both checks read VanillaOnly live from RaidGroup, so they switch on and off
 * as players join and leave. AutoTest drives the real pool through simulated audiences and then
 * restores the live one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GarnoTia
{
    /// <summary>
    /// Static holder for the event snapshot and the filter logic. The Harmony patch classes below
    /// call it, and its state lasts for the whole process.
    /// </summary>
    internal static class RaidGuard
    {
        // Vanilla events captured before Custom Raids. While every player online is look-only,
        // runtime candidates are replaced by copies of these.
        private static readonly Dictionary<string, RandomEvent> s_vanilla =
            new Dictionary<string, RandomEvent>(StringComparer.Ordinal);
        /// <summary>
        /// Names already reported as blocked. It is never cleared, so each blocked name is logged
        /// at most once per process.
        /// </summary>
        private static readonly HashSet<string> s_blockLogged = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Set after the first non-empty capture, so a later RandEventSystem.Awake cannot overwrite
        /// the snapshot with a list that other mods have since changed.
        /// </summary>
        private static bool s_captured;
        internal static int VanillaEventCount => s_vanilla.Count;

        // Both runtime-event patches follow the same audience decision.
        internal static bool VanillaOnly => CalvaTec.RaidGroup.VanillaNow();
        /// <summary>
        /// Same value as VanillaOnly under another name; AutoTest checks it.
        /// </summary>
        internal static bool CustomRaidsStandDown => VanillaOnly;
        internal static bool PersistentStandDown => VanillaOnly;
        internal static int PersistentVoidTargets = 0, PersistentBoolTargets = 0;
        internal static int PersistentRulesTargets = 0, PersistentCapTargets = 0;
        internal static int CustomTargets = 0;
        internal static int CapBlocked = 0;
        /// <summary>
        /// When set and it returns true for an event name, GuardSet lets that event through
        /// unchanged, even when the name was never captured.
        /// </summary>
        internal static System.Func<string, bool> TestAllowName; // test seam for the set guard

        /// <summary>
        /// Stores a copy of each named event, not a reference, so later edits to the live events do
        /// not reach the snapshot. The first event with a given name wins: for a list A, A, B, two
        /// entries are captured and the second A is ignored.
        /// </summary>
        internal static void Capture(RandEventSystem system)
        {
            // A null or empty list returns early without setting s_captured, so a later Awake can
            // still capture.
            if (s_captured || system == null || system.m_events == null || system.m_events.Count == 0)
            {
                return;
            }
            foreach (RandomEvent e in system.m_events)
            {
                if (e == null || e.m_name == null || s_vanilla.ContainsKey(e.m_name))
                {
                    continue;
                }
                s_vanilla[e.m_name] = CopyEvent(e);
            }
            // Set even if every entry was null or unnamed; the snapshot then stays empty and is
            // never retried.
            s_captured = true;
            Debug.Log("[ZalneNex] vanilla raid capture RandEventSystem.Awake Priority.First: " + s_vanilla.Count +
                " events before Custom Raids.");
        }

        /// <summary>
        /// Only logs the snapshot size next to the live list size after the other mods' Start
        /// hooks; it changes no state.
        /// </summary>
        internal static void Proof(RandEventSystem system)
        {
            int runtime = system != null && system.m_events != null ? system.m_events.Count : 0;
            Debug.Log("[ZalneNex] vanilla raid proof after mod Start hooks: captured " + s_vanilla.Count +
                ", runtime " + runtime + " (added/changed candidates are filtered only while the only players online are look-only players - RaidGroup).");
        }

        /// <summary>
        /// A null source becomes an empty list, so copied events never hold null condition lists;
        /// Synthetic relies on this when it calls Clear.
        /// </summary>
        private static List<T> Copy<T>(List<T> l) => l == null ? new List<T>() : new List<T>(l);

        /// <summary>
        /// Builds a new instance field by field. Condition lists are duplicated, spawn entries are
        /// cloned and null ones dropped, and the camera-shake curve is rebuilt, so a caller can
        /// change the copy without touching the source. Fields not assigned here keep the defaults
        /// of a new RandomEvent.
        /// </summary>
        internal static RandomEvent CopyEvent(RandomEvent e)
        {
            RandomEvent c = new RandomEvent();
            c.m_name = e.m_name;
            c.m_enabled = e.m_enabled;
            c.m_devDisabled = e.m_devDisabled;
            c.m_random = e.m_random;
            c.m_duration = e.m_duration;
            c.m_nearBaseOnly = e.m_nearBaseOnly;
            c.m_pauseIfNoPlayerInArea = e.m_pauseIfNoPlayerInArea;
            c.m_eventRange = e.m_eventRange;
            c.m_standaloneInterval = e.m_standaloneInterval;
            c.m_standaloneChance = e.m_standaloneChance;
            c.m_spawnerDelay = e.m_spawnerDelay;
            c.m_biome = e.m_biome;
            c.m_startMessage = e.m_startMessage;
            c.m_endMessage = e.m_endMessage;
            c.m_forceMusic = e.m_forceMusic;
            c.m_forceEnvironment = e.m_forceEnvironment;
            c.m_requiredGlobalKeys = Copy(e.m_requiredGlobalKeys);
            c.m_notRequiredGlobalKeys = Copy(e.m_notRequiredGlobalKeys);
            c.m_altRequiredKnownItems = Copy(e.m_altRequiredKnownItems);
            c.m_altRequiredNotKnownItems = Copy(e.m_altRequiredNotKnownItems);
            c.m_altRequiredPlayerKeysAny = Copy(e.m_altRequiredPlayerKeysAny);
            c.m_altRequiredPlayerKeysAll = Copy(e.m_altRequiredPlayerKeysAll);
            c.m_altNotRequiredPlayerKeys = Copy(e.m_altNotRequiredPlayerKeys);
            c.m_spawn = new List<SpawnSystem.SpawnData>();
            if (e.m_spawn != null)
            {
                foreach (SpawnSystem.SpawnData s in e.m_spawn)
                {
                    if (s != null)
                    {
                        c.m_spawn.Add(s.Clone());
                    }
                }
            }
            if (e.m_cameraShakeCurve != null)
            {
                // The curve is rebuilt from its key array, and the wrap modes are copied
                // separately because that constructor takes only the keys.
                c.m_cameraShakeCurve = new AnimationCurve(e.m_cameraShakeCurve.keys);
                c.m_cameraShakeCurve.preWrapMode = e.m_cameraShakeCurve.preWrapMode;
                c.m_cameraShakeCurve.postWrapMode = e.m_cameraShakeCurve.postWrapMode;
            }
            return c;
        }

        /// <summary>
        /// Does nothing unless VanillaOnly holds. Otherwise it keeps only candidates whose name is
        /// in the snapshot, each replaced by a fresh copy of the captured event at the candidate's
        /// position. Example: pool [A at p1, X at p2] with only A captured becomes [copy of A at
        /// p1]. A vanilla-named candidate whose settings were changed at runtime also gets the
        /// captured settings back.
        /// </summary>
        internal static void FilterPossible(ref List<KeyValuePair<RandomEvent, Vector3>> possible)
        {
            if (!VanillaOnly || possible == null)
            {
                return;
            }
            // Built apart from the input because the list cannot be changed while the foreach is
            // reading it.
            List<KeyValuePair<RandomEvent, Vector3>> kept = new List<KeyValuePair<RandomEvent, Vector3>>();
            foreach (KeyValuePair<RandomEvent, Vector3> candidate in possible)
            {
                RandomEvent v;
                if (candidate.Key != null && candidate.Key.m_name != null && s_vanilla.TryGetValue(candidate.Key.m_name, out v))
                {
                    kept.Add(new KeyValuePair<RandomEvent, Vector3>(CopyEvent(v), candidate.Value));
                }
            }
            // Refills the same list object in place, so the ref parameter is never pointed at a
            // new list.
            possible.Clear();
            possible.AddRange(kept);
        }

        // SERVER path only: returns false for a name that was not captured before CR added it.
        internal static bool GuardSet(ref RandomEvent ev)
        {
            // This process counts as the server only when a ZNet instance exists and reports
            // IsServer. With no ZNet the event passes unchanged.
            return GuardSet(ref ev, ZNet.instance != null && ZNet.instance.IsServer());
        }

        // Testable core: the caller decides whether this process acts as the server.
        internal static bool GuardSet(ref RandomEvent ev, bool server)
        {
            // Clients, null events and audiences that are not vanilla-only pass straight through;
            // a client keeps whatever event it was given.
            if (!server || ev == null || !VanillaOnly)
            {
                return true;
            }
            if (TestAllowName != null && TestAllowName(ev.m_name))
            {
                return true;
            }
            RandomEvent v;
            // An unnamed event is treated as unknown and blocked too, and is logged under the name
            // "null".
            if (ev.m_name == null || !s_vanilla.TryGetValue(ev.m_name, out v))
            {
                string n = ev.m_name != null ? ev.m_name : "null";
                // HashSet.Add returns false for a name already present, which is what limits
                // logging to once per name.
                if (s_blockLogged.Add(n))
                {
                    Debug.Log("[ZalneNex] vanilla raids: blocked non-vanilla event '" + ev.m_name + "' - only look-only players online (logged once per name).");
                }
                // A false result from the Harmony prefix skips SetRandomEvent, so the event is
                // never set.
                return false;
            }
            // A known name still has its event replaced by a copy of the captured definition, so
            // runtime changes to a vanilla event do not take effect.
            ev = CopyEvent(v);
            return true;
        }

        /// <summary>
        /// Checks the name against the snapshot only; the event's settings are not compared.
        /// </summary>
        internal static bool IsVanillaEvent(string name) => name != null && s_vanilla.ContainsKey(name);

        /// <summary>
        /// Turns a candidate pool into names for logs and comparisons. A null list gives an empty
        /// list and a null event gives the text "null".
        /// </summary>
        private static List<string> Names(List<KeyValuePair<RandomEvent, Vector3>> l)
        {
            List<string> n = new List<string>();
            if (l != null)
            {
                foreach (KeyValuePair<RandomEvent, Vector3> e in l)
                {
                    n.Add(e.Key != null ? e.Key.m_name : "null");
                }
            }
            return n;
        }

        // Harness-only clone with a custom name and loose conditions (biome/near-base/keys),
        // so the switch proof exercises the real vanilla condition check.
        private static RandomEvent Synthetic(RandomEvent template, string name)
        {
            // Starting from CopyEvent guarantees the condition lists exist, so the Clear calls
            // below cannot hit null. A zero interval and Biome.None drop the timing and biome
            // limits as well.
            RandomEvent c = CopyEvent(template);
            c.m_name = name;
            c.m_enabled = true;
            c.m_random = true;
            c.m_nearBaseOnly = false;
            c.m_biome = Heightmap.Biome.None;
            c.m_standaloneInterval = 0f;
            c.m_requiredGlobalKeys.Clear();
            c.m_notRequiredGlobalKeys.Clear();
            c.m_altRequiredKnownItems.Clear();
            c.m_altRequiredNotKnownItems.Clear();
            c.m_altRequiredPlayerKeysAny.Clear();
            c.m_altRequiredPlayerKeysAll.Clear();
            c.m_altNotRequiredPlayerKeys.Clear();
            return c;
        }

        // Self-tests the pool filter across simulated audiences and the set guard both on a
        // server (block) and on a client (keep).
        internal static IEnumerator AutoTest(Action<string> log, Func<string, bool, string, bool> check)
        {
            // Coroutine. Each yield return null lets a frame pass after the audience changes,
            // before the pool is read. GetPossibleRandomEvents is invoked through reflection, so
            // the patched postfix runs and the test sees the filtered pool.
            RandEventSystem sys = RandEventSystem.instance;
            MethodInfo pool = AccessTools.Method(typeof(RandEventSystem), "GetPossibleRandomEvents");
            if (sys == null || pool == null || sys.m_events == null)
            {
                // A failed check is recorded and the coroutine ends without touching any state.
                check("loganraids setup", false, "RandEventSystem/GetPossibleRandomEvents missing");
                yield break;
            }
            // Tracks every event added to the live list so the finally block can remove exactly
            // these.
            List<RandomEvent> injected = new List<RandomEvent>();
            try
            {
                // The baseline case, where the filter should be off because someone besides the
                // look-only players is simulated online.
                CalvaTec.RaidGroup.TestSwitch = CalvaTec.LookOnly.LookOnlyBoth;
                CalvaTec.RaidGroup.SimOthersOnly();
                yield return null;

                List<string> before = Names(pool.Invoke(sys, null) as List<KeyValuePair<RandomEvent, Vector3>>);
                bool anyCustom = false, anyVanilla = false;
                foreach (string name in before)
                {
                    if (IsVanillaEvent(name)) anyVanilla = true; else anyCustom = true;
                }
                // If the pool lacks a custom or a vanilla candidate, inject a synthetic one
                // to exercise real GetPossibleRandomEvents and the server/client set guard.
                RandomEvent template = null;
                foreach (RandomEvent e in sys.m_events)
                {
                    // The first live event whose name was captured serves as the template; it
                    // stays null if none qualifies.
                    if (e != null && IsVanillaEvent(e.m_name)) { template = e; break; }
                }
                // Injects only when the pool lacks a non-vanilla or a vanilla candidate and a
                // template exists; otherwise the test runs on what the pool already offers.
                if (!anyCustom || !anyVanilla)
                {
                    if (template != null)
                    {
                        if (!anyCustom) { RandomEvent c = Synthetic(template, "SelvaVoCustomRaid"); injected.Add(c); sys.m_events.Add(c); }
                        // Reuses the template's name, so this loosened copy counts as vanilla and
                        // the filter will swap it for the captured definition.
                        if (!anyVanilla) { RandomEvent c = Synthetic(template, template.m_name); injected.Add(c); sys.m_events.Add(c); }
                        log("loganraids injected test events: " + injected.Count +
                            " (custom " + !anyCustom + ", vanilla-named '" + template.m_name + "' " + !anyVanilla + ")");
                        // The pool is read again so the baseline includes the injected events.
                        before = Names(pool.Invoke(sys, null) as List<KeyValuePair<RandomEvent, Vector3>>);
                    }
                }
                int customBefore = 0;
                foreach (string name in before)
                {
                    if (!IsVanillaEvent(name)) customBefore++;
                }
                log("loganraids someone else online - possible events: " + string.Join(", ", before.ToArray()));
                // Passes only if the baseline offers at least one non-vanilla candidate and the
                // filter is off.
                check("loganraids fail-first: someone else online -> the pool offers a non-vanilla event",
                    customBefore > 0 && !VanillaOnly, customBefore + " non-vanilla of " + before.Count);

                CalvaTec.RaidGroup.SimOnlyLookOnly();
                yield return null;
                List<string> after = Names(pool.Invoke(sys, null) as List<KeyValuePair<RandomEvent, Vector3>>);
                bool allVanilla = true;
                foreach (string name in after)
                {
                    if (!IsVanillaEvent(name)) allVanilla = false;
                }
                log("loganraids only look-only players online - possible events: " + string.Join(", ", after.ToArray()));
                // Order-sensitive: the pool counts as changed if its size differs or the joined
                // names differ in any position.
                bool changed = after.Count != before.Count || string.Join(",", after.ToArray()) != string.Join(",", before.ToArray());
                check("loganraids only look-only players online -> only captured vanilla events (non-empty, changed), Custom Raids stands down",
                    after.Count > 0 && allVanilla && changed && VanillaEventCount > 0 && CustomRaidsStandDown,
                    after.Count + " possible vs " + before.Count + ", " + VanillaEventCount + " captured, vanilla-only " + allVanilla + ", changed " + changed + ", stand-down " + CustomRaidsStandDown);

                // Set guard on both roles, decided in this process.
                RandomEvent original = Synthetic(template ?? new RandomEvent(), "SelvaVoCustomRaid2");
                // Both variables start at the same object. The server call must return false; the
                // client call must return true and leave the reference untouched, because GuardSet
                // returns before reassigning on a client.
                RandomEvent srv = original;
                RandomEvent cli = original;
                bool serverClean = !GuardSet(ref srv, true);
                bool clientClean = GuardSet(ref cli, false) && cli == original;
                check("loganraids SetRandomEvent: server blocks custom, client follows server",
                    serverClean && clientClean, "server blocked " + serverClean + ", client kept " + clientClean);

                // A mixed audience must restore the baseline count of non-vanilla candidates with
                // the stand-down off.
                CalvaTec.RaidGroup.SimMixed();
                yield return null;
                List<string> mixed = Names(pool.Invoke(sys, null) as List<KeyValuePair<RandomEvent, Vector3>>);
                int customMixed = 0;
                foreach (string name in mixed)
                {
                    if (!IsVanillaEvent(name)) customMixed++;
                }
                check("loganraids Bryn + someone else online -> the full pool again (Custom Raids runs)",
                    customMixed == customBefore && !CustomRaidsStandDown,
                    "non-vanilla " + customMixed + " (was " + customBefore + "), stand-down " + CustomRaidsStandDown);

                CalvaTec.RaidGroup.SimOnlyLookOnly();
                // With the switch set to none, the only look-only audience must still yield the
                // full pool. The pool is read without waiting a frame.
                CalvaTec.RaidGroup.TestSwitch = CalvaTec.LookOnly.LookOnlyNone;
                List<string> offCase = Names(pool.Invoke(sys, null) as List<KeyValuePair<RandomEvent, Vector3>>);
                int customOff = 0;
                foreach (string name in offCase)
                {
                    if (!IsVanillaEvent(name)) customOff++;
                }
                check("loganraids vanilla_when_only = none: only Bryn online -> the full pool",
                    customOff == customBefore && !VanillaOnly, "non-vanilla " + customOff);
            }
            finally
            {
                // Runs on completion, on an exception and when the coroutine is stopped early, so
                // the real audience returns and injected events leave the live list.
                CalvaTec.RaidGroup.SimReal();
                foreach (RandomEvent e in injected)
                {
                    sys.m_events.Remove(e);
                }
            }
        }
    }

    // Vanilla capture before jotunn/Shipyard/Plant Everything add their definitions.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_VanillaCapture
    {
        /// <summary>
        /// Harmony calls Prepare first; returning false skips this patch instead of failing when
        /// the method does not exist. Every patch class here uses the same check.
        /// </summary>
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(ZNetScene), "Awake") != null;
        }

        /// <summary>
        /// First priority plus HarmonyBefore on the listed ids lets the capture see the scene
        /// before their prefixes change it.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        [HarmonyBefore("com.jotunn.jotunn", "balrond.astafaraios.BalrondShipyard", "advize.PlantEverything")]
        private static void Prefix(ZNetScene __instance)
        {
            // Any exception is logged as a warning and swallowed, so ZNetScene.Awake and the other
            // patches still run.
            try { VanillaRecipes.CaptureScene(__instance); }
            catch (Exception ex) { Debug.LogWarning("[ZalneNex] vanilla scene capture: " + ex.Message); }
        }

        // Late proof after the other mods' postfixes.
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ZNetScene __instance)
        {
            // Runs last, after the other mods' postfixes, so the proof sees the final scene.
            try { VanillaRecipes.SceneProof(__instance); }
            catch (Exception ex) { Debug.LogWarning("[ZalneNex] vanilla scene proof: " + ex.Message); }
        }
    }

    /// <summary>
    /// Same capture-then-proof pattern as the scene patch, for ObjectDB.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_VanillaCapture
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(ObjectDB), "Awake") != null;
        }

        [HarmonyPriority(Priority.First)]
        [HarmonyBefore("com.jotunn.jotunn", "balrond.astafaraios.BalrondShipyard", "advize.PlantEverything")]
        private static void Prefix(ObjectDB __instance)
        {
            try { VanillaRecipes.CaptureObjectDB(__instance); }
            catch (Exception ex) { Debug.LogWarning("[ZalneNex] vanilla ObjectDB capture: " + ex.Message); }
        }

        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ObjectDB __instance)
        {
            try { VanillaRecipes.ObjectProof(__instance); }
            catch (Exception ex) { Debug.LogWarning("[ZalneNex] vanilla ObjectDB proof: " + ex.Message); }
        }
    }

    // CopyOtherDB: Last, so later mod copies run first and vanilla recipes are reapplied after them.
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDB_CopyOtherDB_VanillaRecipes
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(ObjectDB), "CopyOtherDB") != null;
        }

        /// <summary>
        /// Last priority puts this postfix after the other mods' CopyOtherDB postfixes.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ObjectDB __instance)
        {
            VanillaRecipes.ApplyRecipes(__instance);
        }
    }

    // Piece tables: reapply vanilla pieces after Piece Balance (Last).
    [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
    internal static class PieceTable_UpdateAvailable_VanillaRecipes
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(PieceTable), "UpdateAvailable") != null;
        }

        /// <summary>
        /// Last priority and HarmonyAfter on the piece-balance id let the vanilla pieces be applied
        /// after that mod's changes.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("zalnenex.piecebalance")]
        private static void Postfix(PieceTable __instance)
        {
            // A null instance is skipped so that m_pieces is never read through null.
            if (__instance != null)
            {
                VanillaRecipes.ApplyPieces(__instance.m_pieces);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "GetAvailableRecipes")]
    internal static class Player_GetAvailableRecipes_VanillaRecipes
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(Player), "GetAvailableRecipes") != null;
        }

        [HarmonyPriority(Priority.First)]
        private static void Prefix()
        {
            // Runs before every GetAvailableRecipes call, so recipes are reapplied each time the
            // list is built.
            VanillaRecipes.ApplyRecipes(ObjectDB.instance);
        }
    }

    [HarmonyPatch(typeof(Ship), "Awake")]
    internal static class Ship_Awake_VanillaShips
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(Ship), "Awake") != null;
        }

        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("balrond.astafaraios.BalrondShipyard")]
        private static void Postfix(Ship __instance)
        {
            // Tracks each ship once its Awake is done, after the listed shipyard mod's postfix.
            // Errors go to PrireTo.Quiet.Once with a label instead of breaking Awake.
            try { VanillaShips.Track(__instance); }
            catch (Exception ex) { PrireTo.Quiet.Once("Vanilla ships: Awake", ex); }
        }
    }

    [HarmonyPatch(typeof(Ship), "OnDisable")]
    internal static class Ship_OnDisable_VanillaShips
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(Ship), "OnDisable") != null;
        }

        private static void Postfix(Ship __instance)
        {
            // Pairs with Track in Awake, so a disabled ship is no longer tracked.
            try { VanillaShips.Forget(__instance); }
            catch (Exception ex) { PrireTo.Quiet.Once("Vanilla ships: OnDisable", ex); }
        }
    }

    /// <summary>
    /// Targets the overload that takes one float; both the attribute and Prepare name it
    /// explicitly.
    /// </summary>
    [HarmonyPatch(typeof(Ship), "CustomFixedUpdate", new Type[] { typeof(float) })]
    internal static class Ship_CustomFixedUpdate_VanillaShips
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(Ship), "CustomFixedUpdate", new Type[] { typeof(float) }) != null;
        }

        [HarmonyPriority(1000)]
        [HarmonyBefore("balrond.astafaraios.BalrondShipyard")]
        private static void Prefix(Ship __instance)
        {
            // Refreshes the ship on every physics step, before the listed shipyard prefix runs.
            try { VanillaShips.Refresh(__instance); }
            catch (Exception ex) { PrireTo.Quiet.Once("Vanilla ships: physics", ex); }
        }
    }

    [HarmonyPatch(typeof(Container), "Load")]
    internal static class Container_Load_VanillaCargo
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(Container), "Load", Type.EmptyTypes) != null;
        }

        /// <summary>
        /// Harmony hands __state from this prefix to the postfix. It stays null when BeforeLoad
        /// throws, and AfterLoad then receives null.
        /// </summary>
        private static void Prefix(Container __instance, ref VanillaShips.CargoState __state)
        {
            __state = null;
            try { __state = VanillaShips.BeforeLoad(__instance); }
            catch (Exception ex) { PrireTo.Quiet.Once("Vanilla cargo: before load", ex); }
        }

        /// <summary>
        /// Gets the state that the prefix of the same Load call produced.
        /// </summary>
        private static void Postfix(VanillaShips.CargoState __state)
        {
            try { VanillaShips.AfterLoad(__state); }
            catch (Exception ex) { PrireTo.Quiet.Once("Vanilla cargo: after load", ex); }
        }
    }

    // Shipyard stat recalculation is skipped for vanilla ships while only look-only players are online.
    [HarmonyPatch]
    internal static class Shipyard_ManagerStats_VanillaShips
    {
        /// <summary>
        /// Filled by Prepare and returned by TargetMethods, so the patch targets exactly the
        /// methods found there.
        /// </summary>
        private static readonly List<MethodBase> s_targets = new List<MethodBase>();

        /// <summary>
        /// The type is looked up by name, so without that assembly no target is found and the patch
        /// is skipped. The list is cleared first so that repeated Prepare calls do not add
        /// duplicate targets.
        /// </summary>
        private static bool Prepare()
        {
            s_targets.Clear();
            Type m = AccessTools.TypeByName("BalrondShipyard.ShipExtensionManager");
            if (m != null)
            {
                foreach (MethodInfo mi in AccessTools.GetDeclaredMethods(m))
                {
                    if ((mi.Name == "CalculateHealth" || mi.Name == "RefreshConfiguredBaseStats") &&
                        mi.GetParameters().Length == 0)
                    {
                        s_targets.Add(mi);
                    }
                }
            }
            return s_targets.Count > 0;
        }

        private static IEnumerable<MethodBase> TargetMethods() => s_targets;

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Component __instance)
        {
            // When BypassShipyardBlock is set, the recalculation always runs.
            if (VanillaShips.BypassShipyardBlock)
            {
                return true;
            }
            // The ship comes from the same GameObject as the instance. Returning false skips the
            // recalculation for a ship that LookOnlyVanillaShip reports.
            Ship ship = __instance != null ? __instance.GetComponent<Ship>() : null;
            return !VanillaShips.LookOnlyVanillaShip(ship);
        }
    }

    [HarmonyPatch]
    internal static class Shipyard_RamDamage_VanillaShips
    {
        /// <summary>
        /// Both are set by Prepare; the patch applies only when both were found.
        /// </summary>
        private static MethodBase s_target;
        private static FieldInfo s_damageObject;

        /// <summary>
        /// Requires the parameterless FixedUpdate and the m_runDamageObject field. Because Prepare
        /// fails without the field, Prefix can read s_damageObject with no null check.
        /// </summary>
        private static bool Prepare()
        {
            Type t = AccessTools.TypeByName("BalrondShipyard.VehicleMovementDamagementDamage");
            if (t != null)
            {
                s_damageObject = AccessTools.Field(t, "m_runDamageObject");
                foreach (MethodInfo m in AccessTools.GetDeclaredMethods(t))
                {
                    if (m.Name == "FixedUpdate" && m.GetParameters().Length == 0)
                    {
                        s_target = m;
                        break;
                    }
                }
            }
            return s_target != null && s_damageObject != null;
        }

        private static MethodBase TargetMethod() => s_target;

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Component __instance)
        {
            Ship ship = __instance != null ? __instance.GetComponent<Ship>() : null;
            if (!VanillaShips.LookOnlyVanillaShip(ship))
            {
                return true;
            }
            // Besides skipping FixedUpdate, the damage object is turned off, so it does not stay
            // active while the update is skipped.
            GameObject run = s_damageObject.GetValue(__instance) as GameObject;
            if (run != null)
            {
                run.SetActive(false);
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(RandEventSystem), "Awake")]
    internal static class RandEventSystem_Awake_VanillaRaids
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(RandEventSystem), "Awake") != null;
        }

        /// <summary>
        /// First priority and HarmonyBefore on the listed raid mods make the snapshot before their
        /// Awake prefixes change the event list.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        [HarmonyBefore("asharppen.valheim.custom_raids", "cjayride.persistentraids")]
        private static void Prefix(RandEventSystem __instance)
        {
            try { RaidGuard.Capture(__instance); }
            catch (Exception ex) { Debug.LogWarning("[ZalneNex] vanilla raid capture: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(RandEventSystem), "Start")]
    internal static class RandEventSystem_Start_VanillaRaidsProof
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(RandEventSystem), "Start") != null;
        }

        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("asharppen.valheim.custom_raids", "cjayride.persistentraids")]
        private static void Postfix(RandEventSystem __instance)
        {
            // Runs last, after the listed raid mods' Start postfixes, so the logged runtime count
            // includes their additions.
            RaidGuard.Proof(__instance);
        }
    }

    [HarmonyPatch(typeof(RandEventSystem), "GetPossibleRandomEvents")]
    internal static class RandEventSystem_GetPossible_VanillaRaids
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(RandEventSystem), "GetPossibleRandomEvents") != null;
        }

        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("asharppen.valheim.custom_raids")]
        private static void Postfix(ref List<KeyValuePair<RandomEvent, Vector3>> __result)
        {
            // Runs last and after the listed raid mod, so the filter sees its final pool. The
            // vanilla filter comes before the no-repeat filter, which therefore works on the
            // already reduced list.
            RaidGuard.FilterPossible(ref __result);
            // Recently run raid types leave the roll too.
            RaidNoRepeat.Filter(ref __result);
        }
    }

    [HarmonyPatch(typeof(RandEventSystem), "SetRandomEvent", new Type[] { typeof(RandomEvent), typeof(Vector3) })]
    internal static class RandEventSystem_SetRandomEvent_VanillaRaids
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(RandEventSystem), "SetRandomEvent", new Type[] { typeof(RandomEvent), typeof(Vector3) }) != null;
        }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(ref RandomEvent ev)
        {
            // First priority lets the event be blocked or swapped for its captured copy before
            // other prefixes see it.
            return RaidGuard.GuardSet(ref ev);
        }
    }
}
