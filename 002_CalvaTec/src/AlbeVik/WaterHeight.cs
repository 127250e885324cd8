using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace AlbeVik
{
    internal static class WaterHeight
    {
        // Height of placed water relative to the player's feet, adjustable in steps.
        internal const float Default = -0.25f;
        internal const float Step = 0.25f;
        internal const float Min = -4f;
        internal const float Max = 4f;
        internal static float Offset = Default;

        // The surface a freshly placed piece settles to: feet level plus the remembered offset.
        internal static float Surface(Player p)
        {
            return p.transform.position.y + Offset;
        }

        internal static string Describe()
        {
            float rounded = Mathf.Round(Offset * 100f) / 100f;
            // Offsets that round to zero at two decimals read as level with the feet.
            if (Mathf.Abs(rounded) < 0.001f) return "surface level with your feet";
            return "surface " + Mathf.Abs(rounded).ToString("0.##", CultureInfo.InvariantCulture) + " m "
                + (rounded < 0f ? "below" : "above") + " your feet";
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    static class Player_UpdatePlacementGhost_Smooth
    {
        // The square smooth tool has to sit flat on the grid, otherwise the smoothing runs
        // off centre and leaves ridges at the edge. With the round tool the ranged placement
        // already holds.
        [HarmonyPriority(Priority.Last)]
        static void Postfix(GameObject ___m_placementGhost)
        {
            if (___m_placementGhost == null) return;
            // Only the square smooth and the fixed-size level tools are snapped here.
            if (___m_placementGhost.name != "zalnenex_smooth_square" && SmoothTool.FixedHalf(___m_placementGhost.name) <= 0f) return;
            string n = ___m_placementGhost.name;

            Vector3 p = ___m_placementGhost.transform.position;
            // Sized squares snap to their own size; the rest snap to a 2 m grid.
            int snap = SquareSizes.Is(n) ? SquareSizes.Size(n) : 2;
            p.x = SquareSizes.Snap(p.x, snap);
            p.z = SquareSizes.Snap(p.z, snap);
            // Water shows at the height it will settle to; everything else sits on the
            // ground, except the level tool while it works as a square.
            if (SizedTools.IsWater(n) && Player.m_localPlayer != null)
            {
                p.y = WaterHeight.Surface(Player.m_localPlayer);
            }
            else if (n != "zalnenex_level" || !SizedTools.LevelIsAtmSquare())
            {
                float gy;
                // Where no ground height is known, the ghost keeps its height.
                if (Heightmap.GetHeight(p, out gy)) p.y = gy;
            }
            ___m_placementGhost.transform.position = p;

            // These pieces carry no facing of their own.
            if (SizedTools.IsMerged(n))
                ___m_placementGhost.transform.rotation = Quaternion.identity;
        }
    }
}
