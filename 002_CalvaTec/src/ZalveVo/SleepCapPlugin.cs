using System.Diagnostics;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZalveVo
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class SleepCapPlugin : BaseUnityPlugin
    {
        public const string GUID    = "zalnenex.sleepcap";
        public const string NAME    = "Sleep Cap";
        public const string VERSION = "1.0.3";

        internal static BepInEx.Logging.ManualLogSource Log;

        internal static ConfigEntry<float>  MaxSleepMinutes;
        internal static ConfigEntry<bool>   OneSleepPerNight;
        internal static ConfigEntry<string> RestedEnoughMessage;

        private Harmony _harmony;

        void Awake()
        {
            var _su = Stopwatch.StartNew();
            try { AwakeBody(); } finally { base.Logger.LogInfo("start-up took " + _su.ElapsedMilliseconds + " ms"); }
        }

        void AwakeBody()
        {
            Log = Logger;

            if (PrireTo.Kill.Off(GUID, Logger)) { enabled = false; return; }
            MaxSleepMinutes = Config.Bind("General", "Max Sleep (minutes)", 8f,
                new ConfigDescription(
                    "The most in-game clock time one sleep can skip, in minutes of the normal day (a 24-minute day means 1 minute = 1 real minute of normal play). A night shorter than this is skipped to morning as usual. 0 disables the cap.",
                    new AcceptableValueRange<float>(0f, 60f)));

            OneSleepPerNight = Config.Bind("General", "One Sleep Per Night", true,
                "After a sleep that was cut short by the cap, nobody can sleep again until the morning it was heading for. Without this, players can get back into bed 30 seconds later and skip again.");

            RestedEnoughMessage = Config.Bind("General", "Rested Enough Message", "You have slept all you can tonight. Wait for dawn.",
                "Shown in the middle of every player's screen when they try to sleep again the same night.");

            _harmony = new Harmony(GUID);
            var report = new PrireTo.HookReport(Logger, NAME);
            report.Patch(_harmony, typeof(EnvMan_SkipToMorning_Cap));
            report.Patch(_harmony, typeof(Game_EverybodyIsTryingToSleep_OnePerNight));
            report.Patch(_harmony, typeof(ZNet_Awake_ResetSleep));
            report.Summary();
            Log.LogInfo(NAME + " " + VERSION + " loaded: max " + MaxSleepMinutes.Value.ToString("0.#") + " min per sleep, one sleep per night = " + OneSleepPerNight.Value + ".");
        }
    }

    // Net state, reset where ZNet instances die: a stale value must never block someone.
    static class SleepState
    {
        /// <summary>
        /// 0 means no block; any current time is at or past it.
        /// </summary>
        internal static double BlockUntil;    // morning the capped skip is heading for
        /// <summary>
        /// Far in the past so the first refusal always shows its message.
        /// </summary>
        internal static double LastMessageAt = -1000;
        internal static double LastSeen = -1;
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    static class ZNet_Awake_ResetSleep
    {
        static void Postfix()
        {
            // A new session starts without any block or clock carried over from the previous
            // world.
            SleepState.BlockUntil = 0;
            SleepState.LastMessageAt = -1000;
            SleepState.LastSeen = -1;
        }
    }

    // Shortens a sleep skip longer than the cap and remembers the morning it was heading for.
    [HarmonyPatch(typeof(EnvMan), "SkipToMorning")]
    static class EnvMan_SkipToMorning_Cap
    {
        /// <summary>
        /// Runs last so it sees the skip target after other add-ons have changed it.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(ref double ___m_skipToTime, ref double ___m_timeSkipSpeed)
        {
            if (ZNet.instance == null) return;
            float cap = SleepCapPlugin.MaxSleepMinutes.Value;
            if (cap <= 0f) return;

            double now = ZNet.instance.GetTimeSeconds();
            double dawn = ___m_skipToTime;
            double capSeconds = cap * 60.0;
            // A skip that already fits inside the cap is left alone, and no block is set for it.
            if (dawn - now <= capSeconds)
            {
                SleepCapPlugin.Log.LogInfo("Sleep: " + ((dawn - now) / 60.0).ToString("0.0") + " min to dawn - within the cap, sleeping through to morning.");
                return;
            }

            ___m_skipToTime = now + capSeconds;
            // Makes the shortened skip finish in about 12 seconds, whatever the cap. Example: an
            // 8-minute cap is 480 s at 40 s per second.
            ___m_timeSkipSpeed = capSeconds / 12.0;
            // The block lasts until the original morning, not until the shortened target.
            SleepState.BlockUntil = dawn;
            SleepState.LastSeen = now;
            SleepCapPlugin.Log.LogInfo("Sleep capped: " + ((dawn - now) / 60.0).ToString("0.0") + " min to dawn, skipping " + cap.ToString("0.#") + " min. Next sleep allowed at dawn.");
        }
    }

    // After a capped sleep nobody can sleep again before the morning it was heading for.
    [HarmonyPatch(typeof(Game), "EverybodyIsTryingToSleep")]
    static class Game_EverybodyIsTryingToSleep_OnePerNight
    {
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("server_devcommands")]
        static void Postfix(ref bool __result)
        {
            if (ZNet.instance == null) return;
            double now = ZNet.instance.GetTimeSeconds();

            // The clock went back: move the block back by the same amount.
            if (SleepState.BlockUntil > 0 && SleepState.LastSeen >= 0 && now < SleepState.LastSeen - 5)
                SleepState.BlockUntil -= SleepState.LastSeen - now;
            // Updated before the early returns so the clock is tracked even when nobody is trying
            // to sleep.
            SleepState.LastSeen = now;

            if (!__result || !SleepCapPlugin.OneSleepPerNight.Value) return;
            if (now >= SleepState.BlockUntil) return;

            __result = false;
            // The message goes to every player at most once per 15 s of game time while the block
            // is on.
            if (now - SleepState.LastMessageAt >= 15 && ZRoutedRpc.instance != null)
            {
                SleepState.LastMessageAt = now;
                // Target 0 sends the message to every peer.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, "ShowMessage", (int)MessageHud.MessageType.Center, SleepCapPlugin.RestedEnoughMessage.Value);
            }
        }
    }
}
