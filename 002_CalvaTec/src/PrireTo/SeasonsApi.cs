using System;
using HarmonyLib;

namespace PrireTo
{
    /// <summary>
    /// Finds the Seasons mod's types by name, without referencing it at build time.
    /// </summary>
    internal static class SeasonsApi
    {
        private static Type s_seasons, s_state, s_season;
        // Time of the last lookup; a missing type is looked for again at most every 5s.
        private static float s_seasonsAt = -100f, s_stateAt = -100f, s_seasonAt = -100f;

        private static Type Find(ref Type cache, ref float at, string name)
        {
            if (cache != null) return cache;
            float now = UnityEngine.Time.realtimeSinceStartup;
            // The second condition forces a new lookup if the clock reads earlier than the stored
            // time.
            if (now - at < 5f && now >= at) return null;
            at = now;
            cache = AccessTools.TypeByName(name);
            return cache;
        }
        internal static Type SeasonsType { get { return Find(ref s_seasons, ref s_seasonsAt, "Seasons.Seasons"); } }
        internal static Type StateType { get { return Find(ref s_state, ref s_stateAt, "Seasons.SeasonState"); } }
        /// <summary>
        /// The plus sign is the runtime name form for a nested type.
        /// </summary>
        internal static Type SeasonEnum { get { return Find(ref s_season, ref s_seasonAt, "Seasons.Seasons+Season"); } }
        internal static bool Loaded { get { return SeasonsType != null; } }
    }
}
