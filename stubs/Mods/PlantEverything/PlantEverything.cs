// Stand-in for the PlantEverything mod: its plugin and the clock-time text of its crop and bush timers.
using BepInEx;

namespace PlantEverything
{
    [BepInPlugin("advize.PlantEverything", "PlantEverything", "1.21.4")]
    public class PlantEverything : BaseUnityPlugin
    {
        // Seconds as hours and minutes.
        public static string FormatTime(double seconds)
        {
            int s = (int)System.Math.Max(0.0, seconds);
            return (s / 3600) + "h " + (s / 60 % 60) + "m";
        }
    }
}
