// Stand-in for the Seasons mod's winter ice floes: the floes it lays out as a zone loads in winter, the floe work of each zone, the depth factor of a floe's size and the size range.
using System.Collections.Generic;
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

        private static readonly HashSet<Vector2i> s_zonesSeen = new HashSet<Vector2i>();

        // A zone that loads in the placement season gets its floes: InitializeRandom counts them, and each one on
        // water is the top of the size range times the depth factor of the water under it.
        public static void LayOutNewZones()
        {
            foreach (Vector2i id in ZoneSystem.s_zones.Keys)
            {
                if (!s_zonesSeen.Add(id) || !PlacementSeason()) { continue; }
                var work = new ZoneWork { Zone = id };
                InitializeRandom(work);
                float half = ZoneSystem.instance.m_zoneSize / 2f, water = ZoneSystem.instance.m_waterLevel;
                for (int i = 0; i < work.Remaining; i++)
                {
                    Vector3 p = ZoneSystem.GetZonePos(id) + new Vector3(Random.Range(-half, half), 0f, Random.Range(-half, half));
                    float depth = water - WorldGenerator.instance.GetHeight(p.x, p.z);
                    if (depth <= 0f) { continue; }
                    var floe = new GameObject("IceFloe");
                    floe.transform.position = new Vector3(p.x, water, p.z);
                    floe.transform.localScale = Vector3.one * (SeasonalIceFloeSettings.Scale.y * ZoneSystemVariantController.GetOceanDepthFactor(depth));
                }
            }
        }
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
