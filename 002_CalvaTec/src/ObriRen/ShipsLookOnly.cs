/*
 * Reads the [ships_look_only] switches for players under the Seasons look-only mode, each through
 * Key, which checks the TestKeys override before the balance file. Each ...Off property pairs the
 * global look-only switch with one key. LocalListed and HideLoadHud instead check whether the
 * local player's ID is in the balance's look-only list. Summary builds a one-line readout of the
 * switch and every key, using the same defaults as the properties.
 */
using System.Collections.Generic;
using PrireTo;
using UnityEngine;

namespace ObriRen
{
    /// <summary>
    /// [ships_look_only] switches for the Seasons look-only players. Each ...Off property is true while
    /// the look-only switch is on and the matching key is false; every key defaults to true except
    /// unmanned, which defaults to false.
    /// </summary>
    internal static class ShipsLookOnly
    {
        internal const string Sec = "ships_look_only";

        // tests: key -> value override; no file, no balance
        internal static Dictionary<string, bool> TestKeys;

        internal static bool Key(string key, bool def)
        {
            bool v;
            // A key present in TestKeys wins outright, while a key missing from it falls through
            // to the balance value, so a test can override only some keys.
            if (TestKeys != null && TestKeys.TryGetValue(key, out v)) return v;
            return BalanceExtra.Flag(Sec, key, def);
        }

        private static bool On { get { return CalvaTec.SeasonsLookOnly.Active; } }
        internal static bool LoadOff { get { return On && !Key("load", true); } }
        internal static bool StormsOff { get { return On && !Key("storms", true); } }
        internal static bool ImpactOff { get { return On && !Key("impact", true); } }
        internal static bool SerpentsOff { get { return On && !Key("serpents", true); } }
        internal static bool NightColdOff { get { return On && !Key("night_cold", true); } }
        internal static bool ShipyardOff { get { return On && !Key("shipyard_boosts", true); } }
        /// <summary>
        /// Unmanned defaults to false, so while the switch is on and the key is unset, UnmannedOff
        /// is true (!false = true).
        /// </summary>
        internal static bool UnmannedOff { get { return On && !Key("unmanned", false); } }

        /// <summary>int override: -1 real list, else 0/1.</summary>
        internal static int TestLocalListed = -1;

        internal static bool LocalListed
        {
            get
            {
                // Any value 0 or above forces the answer and skips the player and balance lookups.
                if (TestLocalListed >= 0) return TestLocalListed == 1;
                var p = Player.m_localPlayer;
                var b = Balance.Current;
                // False when there is no local player, no balance or no list.
                return p != null && b != null && b.SeasonsLookOnlyPlayers != null
                       && b.SeasonsLookOnlyPlayers.Contains(p.GetPlayerID());
            }
        }

        private static bool s_hideLogged;
        internal static bool HideLoadHud
        {
            get
            {
                if (!LocalListed || !Key("hide_load_hud", true)) return false;
                // The message is written once per run and never while a test forces LocalListed.
                if (!s_hideLogged && TestLocalListed < 0)
                {
                    s_hideLogged = true;
                    CalvaTec.QualityOfLifePlugin.Log.LogInfo(
                        "Ship load HUD hidden for this player ([ships_look_only] hide_load_hud; a " +
                        "[seasons_look_only] player) - wind, hull and compass still shown.");
                }
                return true;
            }
        }

        /// <summary>Validator-log readout.</summary>
        internal static string Summary()
        {
            // The defaults passed to Key here must match those in the properties above, or the
            // readout would not match what the code does.
            return "switch " + (On ? "ON" : "off")
                   + "; load " + Key("load", true) + ", storms " + Key("storms", true)
                   + ", impact " + Key("impact", true) + ", serpents " + Key("serpents", true)
                   + ", night_cold " + Key("night_cold", true) + ", shipyard_boosts " + Key("shipyard_boosts", true)
                   + ", unmanned " + Key("unmanned", false)
                   + ", hide_load_hud " + Key("hide_load_hud", true);
        }
    }
}
