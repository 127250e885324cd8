/*
 * Adds or removes a clock status effect on the local player so it matches the clock enabled flag
 * (default true), checking at most every three seconds after Player.Update. Exceptions go to
 * PrireTo.Quiet.Once.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace CalvaTec
{
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class Player_Update_Clock
    {
        private static float                s_next;
        private static SE_ZalneNexClock      s_template;
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || Time.time < s_next) return;
            // Set before the try, so a failing check still waits three seconds.
            s_next = Time.time + 3f;
            try
            {
                var sem = __instance.GetSEMan(); if (sem == null) return;
                bool want = PrireTo.BalanceExtra.Flag("clock", "enabled", true);
                if (s_template == null)
                {
                    // No template is built while the flag stays off.
                    if (!want) return;
                    s_template = SE_ZalneNexClock.Make();
                }
                int h  = s_template.NameHash();
                bool on = sem.HaveStatusEffect(h);
                if      ( want && !on) sem.AddStatusEffect(s_template, false);
                else if (!want &&  on) sem.RemoveStatusEffect(h, true);
            }
            catch (Exception ex) { PrireTo.Quiet.Once("Clock: Player_Update_Clock.Postfix", ex); }
        }
    }
}
