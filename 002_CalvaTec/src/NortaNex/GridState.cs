using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace NortaNex
{
    // The grid placement switches; QoL binds them with its own keys.
    internal static class GridState
    {
        internal static bool Enabled = true;
        internal static ConfigEntry<bool> SnapRotation;
        internal static ConfigEntry<bool> SnapPlacement;

        internal static void Bind(ConfigFile config)
        {
            SnapRotation = config.Bind("Grid", "SnapRotation", true, "Each rotate step turns the piece a whole 90 degrees.");
            SnapPlacement = config.Bind("Grid", "SnapPlacement", true, "Centre the placement ghost on the 1 m world grid cell under the cursor.");
        }
    }

    // Shifts the build ray's point so that the ghost lands on the centre of the grid cell under
    // the cursor; the ghost postfix then removes what is left of the offset.
    [HarmonyPatch(typeof(Player), "PieceRayTest")]
    internal static class Player_PieceRayTest_Grid
    {
        internal static bool DidShift, HaveOffset;
        internal static Vector2 RayXZ, LastOffset, TargetXZ;

        private static void Postfix(bool __result, ref Vector3 point)
        {
            if (!__result || !Player_UpdatePlacementGhost_Grid.Applicable || GridState.SnapPlacement == null || !GridState.SnapPlacement.Value)
                return;
            // Where the ghost would stand: the ray point plus stock placement's last offset.
            Vector2 off = HaveOffset ? LastOffset : Vector2.zero;
            Vector2 at = new Vector2(point.x, point.z) + off;
            TargetXZ = new Vector2(Mathf.Floor(at.x) + 0.5f, Mathf.Floor(at.y) + 0.5f);
            RayXZ = TargetXZ - off;
            point = new Vector3(RayXZ.x, point.y, RayXZ.y);
            DidShift = true;
        }
    }
}
