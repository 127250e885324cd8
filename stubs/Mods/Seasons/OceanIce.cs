// Stand-in for the Seasons mod's winter ice floes: the floe work of each zone, the depth factor of a floe's size and the size range.
using UnityEngine;

namespace Seasons
{
    public static partial class SeasonalIceFloes
    {
        public class ZoneWork
        {
            public Vector2s Zone;
            public int Remaining;
        }

        // A zone's floes to place: a fixed few here.
        public static void InitializeRandom(ZoneWork work) { work.Remaining = 3; }
    }

    public partial class ZoneSystemVariantController
    {
        // Floes grow with the water's depth, full size at 50 m.
        public static float GetOceanDepthFactor(float value) { return Mathf.Clamp01(value / 50f); }
    }

    public static class SeasonalIceFloeSettings
    {
        public static Vector2 Scale { get; } = new Vector2(0.75f, 2.5f);
    }
}
