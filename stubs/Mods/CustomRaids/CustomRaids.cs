// Stand-in for the Custom Raids mod: its per-player raid checks.
namespace Valheim.CustomRaids.RaidFrequencyOverhaul
{
    public static class RaidFrequencyOverhaul
    {
        public static int Checks;
        // True when a raid may be rolled for some player; the check itself is counted.
        public static bool UpdateIndividualRandomEvents() { Checks++; return false; }
    }
}
