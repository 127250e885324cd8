/*
 * Runs after each Player.Update, letting the local player holding Shift change the shared
 * WaterHeight.Offset with the scroll wheel while the placement ghost is a water tool, then shows
 * the new value top-left.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AlbeVik
{
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class Player_Update_WaterHeight
    {
        private static void Postfix(Player __instance)
        {
            try
            {
                // s_ghost is null if reflection found no m_placementGhost field, and then the
                // patch does nothing.
                if (__instance != Player.m_localPlayer || s_ghost == null) { return; }

                GameObject ghost = s_ghost.GetValue(__instance) as GameObject;
                if (ghost == null || SmoothTool.WaterTool(ghost.name) < 0) { return; }

                if (!ZInput.GetKey(KeyCode.LeftShift, false) &&
                    !ZInput.GetKey(KeyCode.RightShift, false)) { return; }

                float scroll = ZInput.GetMouseScrollWheel();
                if (scroll == 0f) { return; }

                // Each scroll moves by a fixed 0.25 whatever its size: from 3.75 two scrolls up
                // give 4, then 4 again.
                WaterHeight.Offset = Mathf.Clamp(
                    WaterHeight.Offset + (scroll > 0f ? 0.25f : -0.25f),
                    -4f, 4f);

                __instance.Message(
                    MessageHud.MessageType.TopLeft, WaterHeight.Describe(), 0, null, false);
            }
            catch (Exception) { }
        }

        private static readonly FieldInfo s_ghost =
            AccessTools.Field(typeof(Player), "m_placementGhost");
    }
}
