using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // rain_growth_multiplier - while it rains a healthy plant grows that many times faster. The extra
    // seconds are banked on the plant's ZDO: "zalnenex_rainbonus" (seconds banked) and "zalnenex_rainlast"
    // (ms of the rain clock: rain counted since then, at most RainCap seconds; 0 = none).
    [HarmonyPatch(typeof(Plant), "TimeSincePlanted")]
    internal static class Plant_TimeSincePlanted_Rain
    {
        internal const string BonusKey = "zalnenex_rainbonus";
        internal const string ClockKey = "zalnenex_rainlast";
        // Rain counted from one clock; an owner that stops reading cannot bank more than this.
        internal const double RainCap = 110.0;
        // While it rains the owner banks and restarts the clock this often.
        internal const double FlushSeconds = 10.0;

        // Plants whose owner has an open rain clock, for the unload and save flushes.
        private static readonly Dictionary<ZNetView, Plant> s_open = new Dictionary<ZNetView, Plant>();

        // After Seasons and the look-only correction: the result is the plant's own growth progress.
        [HarmonyPriority(Priority.Low)]
        [HarmonyAfter("shudnal.Seasons")]
        private static void Postfix(Plant __instance, ref double __result)
        {
            try
            {
                ZNetView nv = __instance != null ? __instance.GetComponent<ZNetView>() : null;
                if (nv == null || !nv.IsValid() || ZNet.instance == null) return;
                if (nv.IsOwner() && !BiomeGrowth.TestReadOnly) Bank(__instance, nv, Raining(__instance));
                __result = BiomeGrowth.Progress(__instance, nv, __result);
            }
            catch (Exception ex) { PrireTo.Quiet.Once("Crops: Plant_TimeSincePlanted_Rain", ex); }
        }

        private static double Now() { return ZNet.instance.GetTimeSeconds(); }

        private static bool Raining(Plant p)
        {
            return !SeasonsLookOnly.Active && PrireTo.Balance.Current.RainGrowthMultiplier > 1f && EnvMan.IsWet()
                && p.m_status == Plant.Status.Healthy && SeasonGrowth(p.transform.position) > 0f;
        }

        // Seasons' growth multiplier of the current season (winter 0, no Seasons 1).
        internal static float SeasonGrowth(Vector3 pos)
        {
            if (!SeasonsLookOnly.ReflectionReady()) return 1f;
            string season = SeasonsLookOnly.CurrentSeason();
            if (season == BiomeGrowth.WinterName) return 0f;
            return Mathf.Max(0f, SeasonsLookOnly.SeasonGrowth(season));
        }

        // The season speed the hover line shows.
        internal static float SeasonSpeed(Vector3 pos) { return SeasonGrowth(pos); }

        internal static long RainClock(ZNetView nv, out bool v2)
        {
            v2 = true;
            return nv != null && nv.IsValid() ? nv.GetZDO().GetLong(ClockKey, 0L) : 0L;
        }

        // The seconds counted since the clock and not banked yet.
        private static double Pending(ZDO zdo, Vector3 pos)
        {
            long clock = zdo.GetLong(ClockKey, 0L);
            if (clock == 0L) return 0.0;
            double span = Math.Min(RainCap, Math.Max(0.0, Now() - clock / 1000.0));
            return span * (PrireTo.Balance.Current.RainGrowthMultiplier - 1f) * SeasonGrowth(pos);
        }

        // Banked plus pending: every peer computes the same value from the ZDO.
        internal static double RainBanked(Plant p, ZNetView nv)
        {
            if (nv == null || !nv.IsValid()) return 0.0;
            ZDO zdo = nv.GetZDO();
            return zdo.GetFloat(BonusKey, 0f) + Pending(zdo, p != null ? p.transform.position : Vector3.zero);
        }

        internal static float PendingForTest(ZNetView nv)
        {
            return nv != null && nv.IsValid() ? (float)Pending(nv.GetZDO(), nv.transform.position) : 0f;
        }

        internal static void Forget(ZNetView nv) { if (nv != null) s_open.Remove(nv); }

        // The owner starts the clock when rain begins, banks and restarts it while it rains, and banks
        // and stops it when the rain ends.
        private static void Bank(Plant p, ZNetView nv, bool raining)
        {
            ZDO zdo = nv.GetZDO();
            long clock = zdo.GetLong(ClockKey, 0L);
            double now = Now();
            if (clock == 0L)
            {
                if (!raining) return;
                zdo.Set(ClockKey, (long)Math.Round(now * 1000.0));
                s_open[nv] = p;
                return;
            }
            if (raining && now - clock / 1000.0 < FlushSeconds) return;
            Flush(p, nv, raining);
        }

        // Folds the pending seconds into the bank; the clock restarts (still raining) or stops.
        internal static void Flush(Plant p, ZNetView nv, bool keepOpen)
        {
            if (nv == null || !nv.IsValid()) { Forget(nv); return; }
            ZDO zdo = nv.GetZDO();
            if (zdo.GetLong(ClockKey, 0L) == 0L) { Forget(nv); return; }
            zdo.Set(BonusKey, (float)(zdo.GetFloat(BonusKey, 0f) + Pending(zdo, p.transform.position)));
            zdo.Set(ClockKey, keepOpen ? (long)Math.Round(Now() * 1000.0) : 0L);
            if (keepOpen) s_open[nv] = p; else Forget(nv);
        }

        // Every open clock banked and restarted, so a save holds the rain grown so far.
        internal static void FlushAll(bool keepOpen)
        {
            foreach (KeyValuePair<ZNetView, Plant> kv in new List<KeyValuePair<ZNetView, Plant>>(s_open))
            {
                if (kv.Key == null || kv.Value == null || !kv.Key.IsValid() || !kv.Key.IsOwner()) { s_open.Remove(kv.Key); continue; }
                Flush(kv.Value, kv.Key, keepOpen);
            }
        }

        // Open clocks of plants no longer here or no longer this machine's are banked and closed.
        internal static void CheckOpen()
        {
            foreach (KeyValuePair<ZNetView, Plant> kv in new List<KeyValuePair<ZNetView, Plant>>(s_open))
            {
                if (kv.Key == null || kv.Value == null || !kv.Key.IsValid()) { s_open.Remove(kv.Key); continue; }
                if (!kv.Key.IsOwner()) Forget(kv.Key);
            }
        }

        // A plant leaving this machine banks its rain and stops its clock, so no unloaded time counts.
        internal static void Unload(ZNetView nv)
        {
            if (nv == null || !s_open.TryGetValue(nv, out Plant p)) return;
            if (nv.IsValid() && nv.IsOwner() && p != null) Flush(p, nv, false);
            Forget(nv);
        }
    }

    // A destroyed or unloaded plant has no ZDO to read: it reads 0 instead of throwing.
    [HarmonyPatch(typeof(Plant), "TimeSincePlanted")]
    internal static class Plant_TimeSincePlanted_Guard
    {
        internal static bool Invalid(Plant p)
        {
            if (p == null) return true;
            ZNetView nv = p.GetComponent<ZNetView>();
            return nv == null || !nv.IsValid();
        }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Plant __instance, ref double __result)
        {
            if (!Invalid(__instance)) return true;
            __result = 0.0;
            return false;
        }
    }

    [HarmonyPatch(typeof(ZNetView), "OnDestroy")]
    internal static class ZNetView_OnDestroy_RainBank
    {
        private static void Prefix(ZNetView __instance)
        {
            try { Plant_TimeSincePlanted_Rain.Unload(__instance); }
            catch (Exception ex) { PrireTo.Quiet.Once("Crops: rain bank on unload", ex); }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Destroy")]
    internal static class ZNetScene_Destroy_RainBank
    {
        private static void Prefix(GameObject go)
        {
            try { if (go != null) Plant_TimeSincePlanted_Rain.Unload(go.GetComponent<ZNetView>()); }
            catch (Exception ex) { PrireTo.Quiet.Once("Crops: rain bank on destroy", ex); }
        }
    }

    [HarmonyPatch(typeof(ZDOMan), "PrepareSave")]
    internal static class ZDOMan_PrepareSave_RainBank
    {
        private static void Prefix()
        {
            try { Plant_TimeSincePlanted_Rain.FlushAll(true); }
            catch (Exception ex) { PrireTo.Quiet.Once("Crops: rain bank on save", ex); }
        }
    }

    // A plant whose network object is gone (destroyed or unloaded this frame) skips its slow update.
    [HarmonyPatch(typeof(Plant), "SUpdate")]
    internal static class Plant_SUpdate_Net
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Plant __instance) { return !Plant_TimeSincePlanted_Guard.Invalid(__instance); }
    }

    [HarmonyPatch(typeof(StaticPhysics), "SUpdate")]
    internal static class StaticPhysics_SUpdate_Net
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(StaticPhysics __instance)
        {
            ZNetView nv = __instance != null ? __instance.GetComponent<ZNetView>() : null;
            return nv != null && nv.IsValid();
        }
    }

    // Every few seconds the open rain clocks are checked: a plant that left this machine or its
    // ownership banks its rain and stops its clock.
    [HarmonyPatch(typeof(ZNet), "Update")]
    internal static class ZNet_Update_PlantCheck
    {
        private static float s_next;

        private static void Postfix()
        {
            if (Time.time < s_next) return;
            s_next = Time.time + 5f;
            try { Plant_TimeSincePlanted_Rain.CheckOpen(); }
            catch (Exception ex) { PrireTo.Quiet.Once("Crops: plant check", ex); }
        }
    }

    // timer_in_days - PlantEverything's crop and bush timers show in-game days instead of clock time.
    [HarmonyPatch]
    internal static class PlantEverything_FormatTime_Days
    {
        private static MethodBase TargetMethod()
        {
            Type t = AccessTools.TypeByName("PlantEverything");
            return t != null ? AccessTools.Method(t, "FormatTime") : null;
        }

        private static bool Prepare() { return TargetMethod() != null; }

        private static void Postfix(object[] __args, ref string __result)
        {
            try
            {
                if (!PrireTo.Balance.Current.TimerInDays || __args.Length == 0 || !(__args[0] is IConvertible)) return;
                __result = DayText.Days(Convert.ToDouble(__args[0], System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (Exception ex) { PrireTo.Quiet.Once("Crops: PlantEverything timer in days", ex); }
        }
    }
}
