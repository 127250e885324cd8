using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using PrireTo;

namespace CalvaTec
{
    // Boss balance. Damage taken by a boss is scaled by (1 + vanilla health scale per player x extra
    // players nearby) / ([bosses] health_mult + one group_extras entry per extra player), so boss
    // effective health follows the configured multipliers. Damage a boss deals to a player is scaled
    // by [bosses] damage_mult.
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class Character_ApplyDamage_BossDifficulty
    {
        private const string Sec = "bosses";

        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (hit == null || __instance == null) return;
                if (!BalanceExtra.Flag(Sec, "enabled", true)) return;
                if (__instance.IsBoss())
                {
                    // Floor of 0.1 keeps the divisor positive, so the modifier can never divide by
                    // zero or flip sign.
                    float baseMult = Mathf.Max(0.1f, BalanceExtra.Num(Sec, "health_mult", 1.25f));
                    // GetPlayerDifficulty counts the nearby players including the first, so
                    // subtracting 1 gives the extra players.
                    int players = Game.instance != null ? Game.instance.GetPlayerDifficulty(__instance.transform.position) - 1 : 0;
                    if (players > 0)
                    {
                        // one extra per additional player; the last entry repeats
                        string[] ex = BalanceExtra.Str(Sec, "group_extras", "0.30").Split(',');
                        for (int i = 0; i < players; i++)
                        {
                            float v;
                            // Example: "0.30,0.20" with 3 extra players adds 0.30 + 0.20 + 0.20.
                            // Entries that fail to parse add nothing.
                            if (float.TryParse(ex[Mathf.Min(i, ex.Length - 1)].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) baseMult += v;
                        }
                    }
                    float scale = (Game.instance != null ? Game.instance.m_healthScalePerPlayer : 0.3f) * players;
                    // Cancels the vanilla per-player health boost and applies the configured
                    // multiplier instead. Example: 2 extra players, scale 0.3, health_mult 1.25
                    // and extras 0.30 each give (1 + 0.6) / 1.85, about 0.865 of the damage.
                    hit.ApplyModifier((1f + scale) / baseMult);
                }
                else if (__instance is Player)
                {
                    Character att = hit.GetAttacker();
                    if (att == null || !att.IsBoss()) return;
                    if (__instance == Player.m_localPlayer && SeasonExempt.LocalExempt && BalanceExtra.Flag(Sec, "exempt_vanilla_hits", false)) return;
                    // Negative config values clamp to zero, so a boss hit can be nulled but never
                    // turned into healing.
                    hit.ApplyModifier(Mathf.Max(0f, BalanceExtra.Num(Sec, "damage_mult", 1.25f)));
                }
            }
            catch (Exception e) { Quiet.Once("BossDifficulty: Character_ApplyDamage_BossDifficulty.Prefix", e); }
        }
    }
}
