/*
 * Retimes four swing clips of the Balrond DualMastery plugin for the local player. A throttled
 * scan in the plugin's Update finds the clips and rewrites their animation events with encoded
 * Speed markers and, where possible, a Chain event. Harmony patches on the game's animation-event
 * and attack code then act on those markers. A marker's float parameter is kind*100+slot, so stock
 * Speed events keep their normal behaviour while markers are intercepted. SpeedState holds the
 * shared runtime state, a speed deferred during a hit pause and whether a non-1 speed is active,
 * which the fixed-update watchdog and the StartAttack postfix clear or restore. Nothing is patched
 * unless DualMastery is loaded.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace BraveZa
{
    /// <summary>
    /// Switches and timings; the six properties read the current balance values on every access, so
    /// a changed value shows up in ClipTuner's signature at the next scan.
    /// </summary>
    internal static class DualMasteryFixTuning
    {
        public const bool ENABLED = true;
        public const bool NORMALISE_STATE_SPEED = true;
        public const bool BOOST_TAIL = true;
        public const bool ADD_CHAIN_EVENT = true;

        /// <summary>
        /// Gap after the last hit, in animation seconds, before the tail speed-up starts; a hit at
        /// 0.80 puts the tail marker at 0.90.
        /// </summary>
        public const float HIT_SETTLE_SECONDS = 0.10f;
        /// <summary>
        /// Share of clip length treated as the swing's exit point; a 2.0 s clip's tail is planned
        /// to end at 1.8 s.
        /// </summary>
        public const float ASSUMED_EXIT_FRACTION = 0.90f;
        /// <summary>
        /// Compared against SpeedState.ActiveSince; a non-1 speed held longer than this is reset by
        /// the fixed-update watchdog.
        /// </summary>
        public const float WATCHDOG_MAX_BOOST_SECONDS = 4.00f;
        public const float RESCAN_INTERVAL_SECONDS = 1.00f;
        /// <summary>
        /// Number of SpeedState.Debug lines written before it goes silent.
        /// </summary>
        public const int DEBUG_LOG_EVENTS = 60;

        /// <summary>
        /// Total swing time per slot, in seconds from clip start; the tail rate is chosen so the
        /// clip reaches its exit point within this time, up to the tail speed cap.
        /// </summary>
        public static float TARGET_TOTAL_COMBO_A { get { return PrireTo.Balance.Current.DmComboA; } }
        public static float TARGET_TOTAL_COMBO_B { get { return PrireTo.Balance.Current.DmComboB; } }
        public static float TARGET_TOTAL_COMBO_C { get { return PrireTo.Balance.Current.DmComboC; } }
        public static float TARGET_TOTAL_POWER { get { return PrireTo.Balance.Current.DmSpecial; } }
        /// <summary>
        /// Cap on the tail rate; values below 1 are raised to 1 where used, so the tail never
        /// slows.
        /// </summary>
        public static float MAX_TAIL_SPEED { get { return PrireTo.Balance.Current.DmMaxTailSpeed; } }
        /// <summary>
        /// Real seconds after the last hit at which the added Chain event should fire.
        /// </summary>
        public static float CHAIN_AFTER_LAST_HIT_SECONDS { get { return PrireTo.Balance.Current.DmChainAfterHit; } }
    }

    /// <summary>
    /// Soft dependency: this plugin loads without DualMastery, and Awake checks for it at runtime.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency(DualMasteryGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class DualMasteryFixPlugin : BaseUnityPlugin
    {
        public const string GUID = "zalnenex.dualmasteryfix";
        public const string NAME = "Dual Mastery Fix";
        public const string VERSION = "1.0.4";
        public const string DualMasteryGuid = "balrond.astafaraios.BalrondDualMastery";

        /// <summary>
        /// Shared logger for every class here, set first in Awake.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Set only after all three patches are applied; gates the clip scan in Update.
        /// </summary>
        private static bool s_active;
        private float _nextScan;

        private void Awake()
        {
            Log = Logger;
            // When PrireTo.Kill.Off returns true the component is disabled, so Update never runs.
            if (PrireTo.Kill.Off(GUID, Logger)) { enabled = false; return; }
            // Patches are applied class by class only after this check, so without DualMastery
            // nothing is patched and s_active stays false.
            if (!Chainloader.PluginInfos.ContainsKey(DualMasteryGuid))
            {
                Log.LogInfo("Dual Mastery Fix " + VERSION + ": Balrond DualMastery is not loaded - doing nothing.");
                return;
            }
            var harmony = new Harmony(GUID);
            harmony.CreateClassProcessor(typeof(CharacterAnimEvent_Speed_DMFix)).Patch();
            harmony.CreateClassProcessor(typeof(CharacterAnimEvent_CustomFixedUpdate_DMFix)).Patch();
            harmony.CreateClassProcessor(typeof(Humanoid_StartAttack_DMFix)).Patch();
            s_active = true;
            Log.LogInfo("Dual Mastery Fix " + VERSION + " loaded: DualMastery swings get a vanilla-length tail, a Chain window and normal speed.");
        }

        private void Update()
        {
            if (!s_active) return;
            // Unscaled time keeps the once-per-interval throttle running even when the game's time
            // scale changes.
            float now = Time.unscaledTime;
            if (now < _nextScan) return;
            // The next scan is booked before the player check, so a missing player still waits a
            // full interval.
            _nextScan = now + DualMasteryFixTuning.RESCAN_INTERVAL_SECONDS;
            if (Player.m_localPlayer == null) return;      // no local player, no scan
            // A failed scan is logged and simply retried at the next interval.
            try { ClipTuner.Tick(); }
            catch (Exception ex) { Log.LogWarning("clip scan failed: " + ex.Message); }
        }
    }

    // ------------------------------------------------------------------ clip marker contract
    // Per-swing slots: combo_a = 0, combo_b = 1, combo_c = 2, power = 3. A marker is
    // Speed(kind*100 + slot).
    internal static class ClipTuner
    {
        /// <summary>
        /// Slots 0-3 index ClipNames and every per-slot array below.
        /// </summary>
        internal const int SlotCount = 4;
        internal const int KindNormalise = 1;   // swing start: animator speed 1/state speed
        internal const int KindTail = 2;        // after the last hit: the tail speed-up
        internal const int KindRestore = 3;     // clip end: back to 1/state speed

        /// <summary>
        /// Counts full clip searches; after 30 no more searches are made, even for clips still
        /// missing.
        /// </summary>
        private static int s_findTries;
        private static readonly string[] ClipNames = { "bdm_pair_combo_a", "bdm_pair_combo_b", "bdm_pair_combo_c", "bdm_pair_power" };
        /// <summary>
        /// Compared with Signature to notice changed balance values.
        /// </summary>
        private static readonly string[] TunedWith = new string[4];     // speed signature each clip was last tuned for
        private static readonly AnimationClip[] Clips = new AnimationClip[4];
        /// <summary>
        /// True once a slot was tuned or reported as having no hit; keeps the no-hit warning to one
        /// line.
        /// </summary>
        private static readonly bool[] Processed = new bool[4];
        /// <summary>
        /// Last hit time at the last tuning; a moved hit means the clip changed and is retuned.
        /// </summary>
        private static readonly float[] LastTrigger = new float[4];
        /// <summary>
        /// Time of the Chain event added at the last tuning, or -1 when none; used to recognise and
        /// strip that event next pass.
        /// </summary>
        private static readonly float[] ChainTime = new float[4];
        /// <summary>
        /// Markers written last time (2 or 3); a different count found in the clip forces a retune.
        /// </summary>
        private static readonly int[] MarkerCount = new int[4];
        /// <summary>
        /// Read by the Speed prefix: whether a tail marker exists, its animation time, and the
        /// planned exit time.
        /// </summary>
        internal static readonly bool[] TailValid = new bool[4];
        internal static readonly float[] TailStart = new float[4];
        internal static readonly float[] ClipEnd = new float[4];

        /// <summary>
        /// Slot 3 and any other value fall to the power target.
        /// </summary>
        private static float Target(int slot)
        {
            switch (slot)
            {
                case 0: return DualMasteryFixTuning.TARGET_TOTAL_COMBO_A;
                case 1: return DualMasteryFixTuning.TARGET_TOTAL_COMBO_B;
                case 2: return DualMasteryFixTuning.TARGET_TOTAL_COMBO_C;
                default: return DualMasteryFixTuning.TARGET_TOTAL_POWER;
            }
        }
        private static string Signature(int slot)
        {
            // "R" keeps the full float value, so any change to a target, the chain delay or the
            // tail cap gives a new string and a retune.
            return Target(slot).ToString("R") + "/" + DualMasteryFixTuning.CHAIN_AFTER_LAST_HIT_SECONDS.ToString("R") + "/" + DualMasteryFixTuning.MAX_TAIL_SPEED.ToString("R");
        }

        /// <summary>
        /// Kind 2, slot 1 gives 201.
        /// </summary>
        internal static float Marker(int kind, int slot) { return kind * 100f + slot; }
        internal static bool DecodeMarker(float v, out int kind, out int slot)
        {
            kind = 0; slot = 0;
            // Stock Speed values such as 1.0 lie below 99.5 and are rejected, so the Speed prefix
            // lets them through.
            if (v < 99.5f || v > 399.5f) return false;
            float r = Mathf.Round(v);
            if (Mathf.Abs(v - r) > 0.01f) return false;
            int i = (int)r;
            // 302 decodes to kind 3, slot 2; 150 gives slot 50, which the check below rejects.
            kind = i / 100; slot = i % 100;
            return kind >= KindNormalise && kind <= KindRestore && slot >= 0 && slot < SlotCount;
        }

        private static bool IsOurSpeedMarker(AnimationEvent e)
        {
            int kind, slot;
            // Only Speed events whose parameter decodes are treated as markers; other Speed events
            // stay in the clip.
            return e.functionName == "Speed" && DecodeMarker(e.floatParameter, out kind, out slot);
        }

        internal static void Tick()
        {
            bool needSearch = false;
            for (int i = 0; i < SlotCount; i++) if (Clips[i] == null) needSearch = true;
            // Any missing slot triggers a full search while tries remain.
            if (needSearch && s_findTries < 30)
            {
                s_findTries++;
                AnimationClip[] all = Resources.FindObjectsOfTypeAll<AnimationClip>();
                for (int j = 0; j < all.Length; j++)
                {
                    AnimationClip c = all[j];
                    if (c == null) continue;
                    // Names match case-insensitively; the first clip found for a slot is kept.
                    for (int i = 0; i < SlotCount; i++)
                        if (Clips[i] == null && string.Equals(c.name, ClipNames[i], StringComparison.OrdinalIgnoreCase)) Clips[i] = c;
                }
                // Missing clips are reported once, on the last allowed try.
                if (s_findTries == 30)
                    for (int i = 0; i < SlotCount; i++)
                        if (Clips[i] == null) DualMasteryFixPlugin.Log.LogWarning("DualMastery clip '" + ClipNames[i] + "' was never found - that swing is left as shipped.");
            }
            // Each found clip goes to Process on every tick; Process returns early when nothing
            // changed.
            for (int i = 0; i < SlotCount; i++)
                if (Clips[i] != null) Process(i);
        }

        /// <summary>
        /// Strips earlier markers and the Chain added last time, finds the hit times, plans marker
        /// and chain times from them and the balance values, writes the sorted list back and
        /// records per-slot data for the Speed prefix.
        /// </summary>
        private static void Process(int slot)
        {
            AnimationClip clip = Clips[slot];
            if (clip == null) return;
            float clipLength = clip.length;
            // Clips shorter than 0.3 s are left untouched.
            if (clipLength < 0.3f) return;

            AnimationEvent[] evs = clip.events;
            List<AnimationEvent> list = new List<AnimationEvent>(evs.Length + 4);
            float triggerTime = -1f, firstTrigger = float.MaxValue;
            // ownOld counts old markers; ownChain says whether the earlier added Chain is present;
            // hasOtherChain whether some other Chain exists.
            int ownOld = 0; bool ownChain = false, hasOtherChain = false;
            for (int i = 0; i < evs.Length; i++)
            {
                AnimationEvent e = evs[i];
                // Old markers are dropped so retuning never stacks them.
                if (IsOurSpeedMarker(e)) { ownOld++; continue; }
                if (e.functionName == "Chain")
                {
                    // A Chain within 0.5 ms of the recorded time is the added one and is dropped;
                    // any other Chain stays and blocks adding a new one.
                    if (ChainTime[slot] > 0f && Mathf.Abs(e.time - ChainTime[slot]) < 0.0005f) { ownChain = true; continue; }
                    hasOtherChain = true;
                }
                list.Add(e);
                // triggerTime ends as the latest hit event, firstTrigger as the earliest.
                if (e.functionName == "OnAttackTrigger" || e.functionName == "Hit")
                {
                    if (e.time > triggerTime) triggerTime = e.time;
                    if (e.time < firstTrigger) firstTrigger = e.time;
                }
            }
            if (triggerTime < 0f)
            {
                if (!Processed[slot]) { Processed[slot] = true; TailValid[slot] = false; DualMasteryFixPlugin.Log.LogWarning("Clip " + clip.name + " has no hit event - left as shipped."); }
                return;
            }
            // A Chain placed by someone else takes precedence over adding one.
            bool addChain = DualMasteryFixTuning.ADD_CHAIN_EVENT && !hasOtherChain;
            string sig = Signature(slot);
            // Skip when the clip still holds what the last pass wrote: same last hit, same marker
            // count, the added Chain present exactly when one was recorded, same signature.
            if (Processed[slot] && Mathf.Abs(triggerTime - LastTrigger[slot]) < 0.0005f
                && ownOld == MarkerCount[slot] && ownChain == (ChainTime[slot] > 0f) && TunedWith[slot] == sig) return;

            const float settle = DualMasteryFixTuning.HIT_SETTLE_SECONDS;
            float boostStart = triggerTime + settle;                              // anim time where the tail speed-up starts
            float targetEnd = DualMasteryFixTuning.ASSUMED_EXIT_FRACTION * clipLength;
            float window = targetEnd - boostStart;                                // anim seconds the tail spans
            float maxRate = Mathf.Max(1f, DualMasteryFixTuning.MAX_TAIL_SPEED);
            // Normalise marker at 0.02 s, or half the first hit time when that is earlier, never
            // before 0.001 s, so it fires before the first hit; a first hit at 0.03 gives 0.015.
            float unwindow = Mathf.Min(0.02f, firstTrigger * 0.5f);
            if (unwindow < 0.001f) unwindow = 0.001f;
            const float endPad = 0.03f;                                           // restore lands just inside the clip
            float endControl = clipLength - endPad;
            // The tail is used only if it spans at least 0.15 s and starts 0.05 s before the
            // restore marker; clip 2.0, last hit 0.8 gives boostStart 0.9, targetEnd 1.8, window
            // 0.9, endControl 1.97, so a tail is used.
            bool temporal = window >= 0.15f && boostStart < endControl - 0.05f;

            // Chain: CHAIN_AFTER_LAST_HIT_SECONDS after the hit, with the part past the
            // settle stretched by the tail rate and kept inside the clip.
            float chainTime = -1f;
            if (addChain && temporal)
            {
                // needed is the real time the tail may take, at least window/maxRate; with target
                // 1.4 and maxRate 2.5: max(0.5, 0.36) = 0.5, so the rate is 0.9/0.5 = 1.8.
                float needed = Mathf.Max(Target(slot) - boostStart, window / maxRate);  // cannot reach target even at max
                float boostRate = Mathf.Clamp(window / needed, 1f, maxRate);
                // With a 0.3 s delay: 0.1 s settle at normal pace, then 0.2 real s at rate 1.8
                // covers 0.36 animation s, so Chain lands at 1.26.
                chainTime = boostStart + Mathf.Max(0f, DualMasteryFixTuning.CHAIN_AFTER_LAST_HIT_SECONDS - settle) * boostRate;
                // Keeps Chain 0.05 s before both the restore marker and the exit point; 1.75 in
                // the example.
                float chainCap = Mathf.Min(endControl - 0.05f, targetEnd - 0.05f);
                if (chainTime > chainCap) chainTime = chainCap;
                // A Chain at or just after tail start is dropped.
                if (chainTime <= boostStart + 0.01f) chainTime = -1f;
            }
            else if (addChain)
            {
                // Without a tail the delay runs at normal pace; a Chain within 0.05 s of the
                // restore marker is dropped.
                chainTime = triggerTime + DualMasteryFixTuning.CHAIN_AFTER_LAST_HIT_SECONDS;
                if (chainTime > endControl - 0.05f) chainTime = -1f;
            }

            // Markers:
            //   1) at unwindow      -> animator speed 1/state speed.
            //   2) at boostStart    -> the tail speed-up (only when the tail is long enough).
            //   3) at end           -> back to 1/state speed.
            AnimationEvent evUnwindow = new AnimationEvent(); evUnwindow.functionName = "Speed";
            evUnwindow.floatParameter = Marker(ClipTuner.KindNormalise, slot); evUnwindow.time = unwindow;
            // DontRequireReceiver stops Unity reporting an error when the event reaches an object
            // without a Speed handler.
            evUnwindow.messageOptions = SendMessageOptions.DontRequireReceiver; list.Add(evUnwindow);
            if (temporal)
            {
                AnimationEvent evBoost = new AnimationEvent(); evBoost.functionName = "Speed";
                evBoost.floatParameter = Marker(ClipTuner.KindTail, slot); evBoost.time = boostStart;
                evBoost.messageOptions = SendMessageOptions.DontRequireReceiver; list.Add(evBoost);
            }
            AnimationEvent evEnd = new AnimationEvent(); evEnd.functionName = "Speed";
            evEnd.floatParameter = Marker(ClipTuner.KindRestore, slot); evEnd.time = endControl;
            evEnd.messageOptions = SendMessageOptions.DontRequireReceiver; list.Add(evEnd);

            if (chainTime > 0f)
            {
                AnimationEvent cvEvent = new AnimationEvent(); cvEvent.functionName = "Chain";
                cvEvent.time = chainTime; cvEvent.messageOptions = SendMessageOptions.DontRequireReceiver;
                list.Add(cvEvent);
            }
            list.Sort(ByTime);
            // The rebuilt array is written back in one assignment.
            clip.events = list.ToArray();
            // Must match what IsOurSpeedMarker will count next pass, otherwise the skip check
            // fails and the clip is rewritten every tick.
            MarkerCount[slot] = temporal ? 3 : 2;
            Processed[slot] = true; TunedWith[slot] = sig; LastTrigger[slot] = triggerTime; ChainTime[slot] = chainTime;
            // ClipEnd holds the exit point, not the clip length.
            TailValid[slot] = temporal; TailStart[slot] = boostStart; ClipEnd[slot] = targetEnd;
            DualMasteryFixPlugin.Log.LogInfo("Tuned " + clip.name + ": length " + clipLength.ToString("0.000")
                + ", last hit " + triggerTime.ToString("0.000")
                + ", boost from " + (temporal ? boostStart.ToString("0.000") : "-")
                + ", chain at " + (chainTime > 0f ? chainTime.ToString("0.000") : "-")
                + ", normalise at " + unwindow.ToString("0.000") + ".");
        }
        private static int ByTime(AnimationEvent x, AnimationEvent y) { return x.time.CompareTo(y.time); }
    }

    // ------------------------------------------------------------------ speed handler + state normalisation
    // Markers act only on the local player's animator.
    internal static class SpeedState
    {
        /// <summary>
        /// Checked by the fixed-update watchdog.
        /// </summary>
        internal static bool Active;           // some clip speed is applied right now
        /// <summary>
        /// Time.time of the last non-1 speed set; the watchdog measures from here.
        /// </summary>
        internal static float ActiveSince;
        internal static bool PendingValid;     // a speed is waiting for the pause timer to run out
        internal static float PendingSpeed;
        /// <summary>
        /// Compared with state tagHash to tell attack states apart.
        /// </summary>
        internal static readonly int AttackTag = Animator.StringToHash("attack");
        private static int s_logBudget = DualMasteryFixTuning.DEBUG_LOG_EVENTS;

        internal static void Debug(string msg)
        {
            if (s_logBudget <= 0) return;
            s_logBudget--;
            DualMasteryFixPlugin.Log.LogInfo(msg);
        }

        internal static float ClampStateSpeed(float s)
        {
            // Out-of-range state speeds count as 1, so 1/state stays within 0.25-4; state 1.25
            // gives animator 0.8, and since Unity multiplies the two, playback runs at 1.0.
            if (s < 0.25f || s > 4f) return 1f;
            return s;
        }

        // The current attack state, or the next one while in transition when
        // preferNext is set; true only for states tagged "attack".
        internal static bool TryAttackState(Animator a, bool preferNext, out AnimatorStateInfo info)
        {
            info = a.GetCurrentAnimatorStateInfo(0);
            // While blending into an attack, the next state carries the speed of the swing about
            // to play.
            if (preferNext && a.IsInTransition(0))
            {
                AnimatorStateInfo next = a.GetNextAnimatorStateInfo(0);
                if (next.tagHash == AttackTag) { info = next; return true; }
            }
            return info.tagHash == AttackTag;
        }

        internal static void Set(Animator a, float speed, float pauseTimer)
        {
            // Any speed other than 1 counts as changed.
            bool fast = Mathf.Abs(speed - 1f) > 0.001f;
            if (pauseTimer > 0f) { PendingValid = true; PendingSpeed = speed; }      // held while the animator is paused
            else { PendingValid = false; a.speed = speed; }
            // Active is cleared only when 1 is applied at once; a deferred 1 leaves the flag as it
            // was.
            if (fast) { Active = true; ActiveSince = Time.time; }
            else if (pauseTimer <= 0f) Active = false;
        }

        internal static void Restore(Animator a, float pauseTimer, string why)
        {
            PendingValid = false;
            // Writes only when not paused, when the animator is not near zero and not already at
            // 1.
            if (a != null && pauseTimer <= 0f && a.speed > 0.01f && Mathf.Abs(a.speed - 1f) > 0.001f)
            {
                a.speed = 1f;
                Debug("DualMasteryFix: speed restored to 1.0 (" + why + ").");
            }
            // Active is cleared even when nothing was written.
            Active = false;
        }
    }

    // Our Speed markers are handled here and never reach the original method.
    [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
    internal static class CharacterAnimEvent_Speed_DMFix
    {
        /// <summary>
        /// Returning false skips the original Speed, so a marker's encoded value is never used as a
        /// speed; true passes other values on. Triple-underscore parameters are the instance's
        /// fields supplied by Harmony.
        /// </summary>
        private static bool Prefix(float speedScale, Character ___m_character, Animator ___m_animator, float ___m_pauseTimer)
        {
            int kind, slot;
            if (!ClipTuner.DecodeMarker(speedScale, out kind, out slot)) return true;   // stock speeds run as usual
            try
            {
                // Markers on characters other than the local player are swallowed without effect.
                if (___m_animator == null || ___m_character == null || ___m_character != Player.m_localPlayer) return false;
                Handle(kind, slot, ___m_animator, ___m_pauseTimer);
            }
            catch (Exception ex)
            {
                DualMasteryFixPlugin.Log.LogWarning("speed marker failed (" + ex.Message + ") - restoring 1.0");
                try { SpeedState.Restore(___m_animator, ___m_pauseTimer, "error"); } catch (Exception) { }
            }
            return false;
        }

        private static void Handle(int kind, int slot, Animator anim, float pauseTimer)
        {
            if (kind == ClipTuner.KindNormalise)
            {
                // Swing start: animator speed 1/state speed, so the clip plays at its
                // authored pace.
                AnimatorStateInfo st;
                // Normalise accepts the next state, since early in the clip the animator may still
                // be blending into the attack.
                if (!SpeedState.TryAttackState(anim, true, out st)) return;
                float state = SpeedState.ClampStateSpeed(st.speed);
                SpeedState.Set(anim, 1f / state, pauseTimer);
                SpeedState.Debug("DualMasteryFix: slot " + slot + " start: state speed " + state.ToString("0.00")
                    + " -> animator speed " + (1f / state).ToString("0.00"));
                return;
            }
            if (kind == ClipTuner.KindTail)
            {
                if (!ClipTuner.TailValid[slot]) return;
                AnimatorStateInfo st;
                // The tail reads the current state only.
                if (!SpeedState.TryAttackState(anim, false, out st)) return;
                float state = SpeedState.ClampStateSpeed(st.speed);
                float s = ClipTuner.TailStart[slot];                        // tail clock start (= hit + settle)
                // Animation seconds from tail start to exit point, at least 0.05.
                float tail = Mathf.Max(0.05f, ClipTuner.ClipEnd[slot] - s);
                float restoreScale = 1f;
                // With restoreScale 1, pre-tail animation seconds equal real seconds, matching the
                // authored pace set by the normalise marker.
                float preClipTime = s / restoreScale;                       // seconds on the clock before the tail
                float target = ClipTunerTargetAt(slot);
                float maxRate = Mathf.Max(1f, DualMasteryFixTuning.MAX_TAIL_SPEED);
                // Same formula Process used for the Chain, so the Chain lands where this rate puts
                // it.
                float needed = Mathf.Max(target - preClipTime, tail / maxRate);
                float rate = Mathf.Clamp(tail / needed, 1f, maxRate);
                // Divided by state speed because that multiplier still applies; rate 1.8 with
                // state 1.2 gives 1.5, clamped to 0.3-3.5.
                float animatorSpeed = Mathf.Clamp(rate / state, 0.3f, 3.5f);
                SpeedState.Set(anim, animatorSpeed, pauseTimer);
                SpeedState.Debug("DualMasteryFix: slot " + slot + " tail: state speed " + state.ToString("0.00")
                    + ", rate " + rate.ToString("0.00") + " -> animator speed " + animatorSpeed.ToString("0.00")
                    + " (tail " + (tail / rate).ToString("0.00") + " s, pre " + preClipTime.ToString("0.00") + " s)");
                return;
            }
            // Clip end: back to 1/state speed.
            float rateNow = 1f;
            AnimatorStateInfo play;
            // Without an attack state the end marker falls back to plain 1.
            if (SpeedState.TryAttackState(anim, true, out play))
                rateNow = 1f / SpeedState.ClampStateSpeed(play.speed);
            SpeedState.Set(anim, rateNow, pauseTimer);
            SpeedState.Debug("DualMasteryFix: slot " + slot + " end: animator speed -> " + rateNow.ToString("0.00"));
        }

        /// <summary>
        /// Same slot mapping as ClipTuner.Target, which is private there.
        /// </summary>
        private static float ClipTunerTargetAt(int slot)
        {
            switch (slot)
            {
                case 0: return DualMasteryFixTuning.TARGET_TOTAL_COMBO_A;
                case 1: return DualMasteryFixTuning.TARGET_TOTAL_COMBO_B;
                case 2: return DualMasteryFixTuning.TARGET_TOTAL_COMBO_C;
                default: return DualMasteryFixTuning.TARGET_TOTAL_POWER;
            }
        }
    }
    // A speed held back by a hit pause is applied once the pause ends. Also the watchdog: a changed speed
    // goes back to 1.0 after WATCHDOG_MAX_BOOST_SECONDS, or once the animator has left the attack.
    [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
    internal static class CharacterAnimEvent_CustomFixedUpdate_DMFix
    {
        /// <summary>
        /// Runs after each CustomFixedUpdate, for the local player only.
        /// </summary>
        private static void Postfix(Character ___m_character, Animator ___m_animator, float ___m_pauseTimer)
        {
            if (!DualMasteryFixTuning.ENABLED || ___m_animator == null || ___m_character == null || ___m_character != Player.m_localPlayer) return;
            // Nothing is applied or checked while the pause timer runs, so a pending speed waits.
            if (___m_pauseTimer > 0f) return;
            try
            {
                // Applying with pause 0 also refreshes Active and ActiveSince for non-1 speeds.
                if (SpeedState.PendingValid) SpeedState.Set(___m_animator, SpeedState.PendingSpeed, 0f);
                if (!SpeedState.Active) return;
                AnimatorStateInfo st;
                // Measured from the last non-1 speed set.
                if (Time.time - SpeedState.ActiveSince > DualMasteryFixTuning.WATCHDOG_MAX_BOOST_SECONDS)
                    SpeedState.Restore(___m_animator, 0f, "watchdog");
                else if (!SpeedState.TryAttackState(___m_animator, true, out st))
                    SpeedState.Restore(___m_animator, 0f, "attack over");
            }
            catch (Exception ex) { PrireTo.Quiet.Once("DualMasteryFix: CustomFixedUpdate", ex); }
        }
    }

    // A new swing starts clean: nothing held from the last one, and the animator at 1/state speed.
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class Humanoid_StartAttack_DMFix
    {
        /// <summary>
        /// __result is StartAttack's return value, so only attacks that actually started are
        /// handled.
        /// </summary>
        private static void Postfix(Humanoid __instance, bool __result)
        {
            if (!DualMasteryFixTuning.ENABLED || !__result || __instance != Player.m_localPlayer) return;
            try
            {
                // Clearing here keeps a speed pending from the previous swing from landing in this
                // one.
                SpeedState.PendingValid = false;
                SpeedState.Active = false;
                Animator a = __instance.GetComponentInChildren<Animator>();
                // A paused animator is left to its pause.
                if (a == null || a.speed <= 0.01f) return;
                AnimatorStateInfo st;
                // With normalising off, or no attack state found, the animator goes to 1.
                bool attack = DualMasteryFixTuning.NORMALISE_STATE_SPEED && SpeedState.TryAttackState(a, true, out st);
                // Applied at once; a state speed other than 1 gives a non-1 speed, marking Active
                // for the watchdog.
                SpeedState.Set(a, attack ? 1f / SpeedState.ClampStateSpeed(st.speed) : 1f, 0f);
            }
            catch (Exception ex) { PrireTo.Quiet.Once("DualMasteryFix: StartAttack", ex); }
        }
    }
}
