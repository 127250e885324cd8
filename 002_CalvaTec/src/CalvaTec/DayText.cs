/*
 * Turns a span of seconds into day text rounded to half days, with 1800 seconds as the day length
 * when the environment gives none.
 */
using HarmonyLib;
using System;
using System.Globalization;

namespace CalvaTec;

// fermenter and torch timers in days
internal static class DayText
{
    internal static string Days(double seconds)
    {
        double len = EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0 ? EnvMan.instance.m_dayLengthSec : 1800.0;
        // With a 1800 s day, 2700 s is 3 halves and shows as "1.5 days".
        double halves = Math.Round(seconds / len * 2.0, MidpointRounding.AwayFromZero);
        if (halves < 1.0) return "under half a day";
        if (halves == 2.0) return "1 day";
        return (halves / 2.0).ToString("0.#", CultureInfo.InvariantCulture) + " days";
    }
}
