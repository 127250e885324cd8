/*
 * Adds a days-left line to a fermenter's hover text, and lets snowy weather count as dry. It also
 * lets rain put out some fires: before each fireplace update TorchRain records whether that fire
 * is out, and the IsBurning postfix then reports false for it. The exception is CanBeRemoved,
 * which sets a thread-static flag so IsBurning returns its own result. The Finalizer clears that
 * flag.
 */
using HarmonyLib;
using System;
using System.Reflection;

namespace CalvaTec;

[HarmonyPatch(typeof(Fermenter), nameof(Fermenter.GetHoverText))]
internal static class Fermenter_GetHoverText_Days
{
    // These members are private.
    private static readonly MethodInfo s_status = AccessTools.Method(typeof(Fermenter), "GetStatus");
    private static readonly MethodInfo s_time = AccessTools.Method(typeof(Fermenter), "GetFermentationTime");
    private static readonly FieldInfo s_roof = AccessTools.Field(typeof(Fermenter), "m_hasRoof");
    private static readonly FieldInfo s_exposed = AccessTools.Field(typeof(Fermenter), "m_exposed");

    private static void Postfix(Fermenter __instance, ref string __result)
    {
        try
        {
            if (__instance == null || string.IsNullOrEmpty(__result) || !PrireTo.Balance.Current.TimerInDays) return;
            if (s_status == null || s_time == null || s_roof == null || s_exposed == null) return;
            // The status is compared by its text, so only the state named Fermenting passes.
            if (((object)s_status.Invoke(__instance, null)).ToString() != "Fermenting") return;
            // Only a fermenter with a roof that is not exposed gets the line.
            if (!(bool)s_roof.GetValue(__instance) || (bool)s_exposed.GetValue(__instance)) return;
            var elapsed = (double)s_time.Invoke(__instance, null);
            if (elapsed < 0.0) return;
            // Clamped at zero, so an overdue batch shows "under half a day" rather than a negative
            // time.
            double left = Math.Max(0.0, __instance.m_fermentationDuration - elapsed);
            __result = __result + "\n" + Localization.instance.Localize("Ready in <color=#8fd16a>" + DayText.Days(left) + "</color>");
        }
        catch (Exception ex) { PrireTo.Quiet.Once("FermentAndRain: Fermenter_GetHoverText_Days.Postfix", ex); }
    }
}

// with `snow_is_dry`, snowing weather does not count as wet
[HarmonyPatch(typeof(EnvMan), nameof(EnvMan.IsWet))]
internal static class EnvMan_IsWet_SnowDry
{
    private static float s_next;
    private static bool s_snow;

    private static void Postfix(ref bool __result)
    {
        // A dry answer passes through as it is; this patch only turns wet into dry.
        if (!__result) return;
        try
        {
            // s_next starts at 0, so the first call reads the flag and checks for snow. After that
            // the check runs at most once per second of game time, and s_snow is reused in
            // between.
            if (UnityEngine.Time.time >= s_next)
            {
                s_next = UnityEngine.Time.time + 1f;
                s_snow = PrireTo.BalanceExtra.Flag("weather", "snow_is_dry", true) && TorchRain.IsSnowing();
            }
            if (s_snow) __result = false;
        }
        catch (Exception ex) { PrireTo.Quiet.Once("FermentAndRain: EnvMan_IsWet_SnowDry.Postfix", ex); }
    }
}

[HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
internal static class Fireplace_UpdateFireplace_Rain
{
    private static void Prefix(Fireplace __instance)
    {
        // Runs before the fire's own update, so IsOut reads the answer recorded for this update.
        try { if (__instance != null) TorchRain.Update(__instance); }
        catch (Exception ex) { PrireTo.Quiet.Once("FermentAndRain: Fireplace_UpdateFireplace_Rain.Prefix", ex); }
    }
}

[HarmonyPatch(typeof(Fireplace), nameof(Fireplace.IsBurning))]
internal static class Fireplace_IsBurning_Rain
{
    /// <summary>
    /// While true, the postfix leaves IsBurning's own result alone. It is set only around
    /// CanBeRemoved.
    /// </summary>
    [ThreadStatic] internal static bool s_real;

    private static void Postfix(Fireplace __instance, ref bool __result)
    {
        // Only ever turns true into false, and only for a fire that TorchRain recorded as out.
        if (__result && !s_real && __instance != null && TorchRain.IsOut(__instance)) __result = false;
    }
}

[HarmonyPatch(typeof(Fireplace), "CanBeRemoved")]
internal static class Fireplace_CanBeRemoved_Rain
{
    private static void Prefix() => Fireplace_IsBurning_Rain.s_real = true;

    /// <summary>
    /// Runs even if CanBeRemoved throws, so the flag cannot stay set and hide rain-outs from later
    /// IsBurning calls.
    /// </summary>
    private static void Finalizer() => Fireplace_IsBurning_Rain.s_real = false;
}
