using System;
using System.Collections.Generic;
using System.Globalization;

namespace CalvaTec
{
    // A recorded raid start: which boss, where, and at what scaling.
    internal sealed class RaidRec
    {
        internal const string SavePrefix = "ai=";
        public string Name;
        public float X;
        public float Z;
        public bool Vanilla;
        public float Mult;
        public float Bearing;
        public string Who = "";

        /// <summary>
        /// "R" round-trips the float exactly, and the invariant culture keeps a decimal point, so
        /// Decode reads back the same value on any locale.
        /// </summary>
        static string F(float f) { return f.ToString("R", CultureInfo.InvariantCulture); }

        internal string Encode()
        {
            // Only Vanilla, Mult and Bearing are saved; Name, position and Who are not, so a
            // decoded record has default values for them. Example: Vanilla true, Mult 1.5, Bearing
            // 90 gives "ai=1|1.5|90".
            return SavePrefix + (Vanilla ? "1" : "0") + "|" + F(Mult) + "|" + F(Bearing);
        }

        internal static RaidRec Decode(string field)
        {
            // Returns null for null input or a missing prefix; the prefix check ignores case.
            if (field == null || !field.StartsWith(SavePrefix, StringComparison.OrdinalIgnoreCase)) return null;
            string[] p = field.Substring(SavePrefix.Length).Split('|');
            float mult, bearing;
            var inv = CultureInfo.InvariantCulture;
            // The flag must be exactly "0" or "1", and both numbers must parse; anything extra
            // after the third field is ignored.
            if (p.Length < 3 || (p[0] != "0" && p[0] != "1")
                || !float.TryParse(p[1], System.Globalization.NumberStyles.Float, inv, out mult)
                || !float.TryParse(p[2], System.Globalization.NumberStyles.Float, inv, out bearing))
                return null;
            // Who marks the record as loaded from save rather than seen live.
            return new RaidRec { Vanilla = p[0] == "1", Mult = mult, Bearing = bearing, Who = "saved with the world" };
        }
    }

    // Group-level gate: when every online player is in the look-only set (and the balance switch
    // allows it), the server runs the raid at vanilla scaling. Nobody online = no verdict.
    internal static class RaidGroup
    {
        // Fail-first simulation fixtures.
        internal const long TestRid = 990000001L;   // this player
        /// <summary>
        /// Listed as look-only but left out of every simulated online list, so it shows that
        /// offline look-only players do not count.
        /// </summary>
        internal const long TestGrey = 990000002L;  // look-only, offline
        internal const long TestOther = 990000003L; // somebody else
        internal static List<long> TestOnline;       // non-null: the simulated online list
        internal static HashSet<long> TestListed;    // non-null: the simulated look-only set

        // For the test: -1 follows the balance key, 1/0 force on/off.
        internal static int TestSwitch = -1;
        internal static bool SwitchOn
        {
            get
            {
                // Any value of TestSwitch from 0 upward overrides the balance key; 1 means on and
                // any other value means off.
                if (TestSwitch >= 0) return TestSwitch == 1;
                string m = PrireTo.BalanceExtra.Str("raids", "vanilla_when_only", "look_only_players")
                    .Trim().ToLowerInvariant();
                // Every value except these four off-words, including an unrecognised one, turns
                // the switch on.
                return m != "none" && m != "false" && m != "off" && m != "0";
            }
        }

        // The online players' ids: every peer's character resolved to its player id, plus the
        // local player.
        internal static List<long> Online()
        {
            // Returns a copy so a caller changing the list cannot alter the fixture.
            if (TestOnline != null) return new List<long>(TestOnline);
            List<long> ids = new List<long>();
            if (ZNet.instance == null) return ids;
            if (ZDOMan.instance != null)
            {
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                {
                    if (peer == null || peer.m_characterID.IsNone()) continue;
                    ZDO z = ZDOMan.instance.GetZDO(peer.m_characterID);
                    // A character ZDO with no player id adds 0, which never matches a listed
                    // player, so a single such peer prevents vanilla scaling.
                    if (z != null) ids.Add(z.GetLong(ZDOVars.s_playerID, 0L));
                }
            }
            Player lp = Player.m_localPlayer;
            // The local player may already be counted through its own peer entry; it is only added
            // if its id is not already in the list.
            if (lp != null && !ids.Contains(lp.GetPlayerID())) ids.Add(lp.GetPlayerID());
            return ids;
        }

        static HashSet<long> Listed()
        {
            if (TestListed != null) return TestListed;
            PrireTo.Balance b = PrireTo.Balance.Current;
            return b == null ? new HashSet<long>() : b.SeasonsLookOnlyPlayers;
        }

        // 0 online = no verdict.
        internal static bool VanillaNow(out string who)
        {
            List<long> online = Online();
            HashSet<long> listed = Listed();
            int hit = 0;
            foreach (long p in online) if (listed.Contains(p)) hit++;
            who = online.Count + " online, " + hit + " look-only";
            // The count text is filled in before the server and switch checks so the caller always
            // gets it, even when the verdict is false.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !SwitchOn) return false;
            // With nobody online the verdict is false, since 0 look-only out of 0 online would
            // otherwise count as all of them.
            return online.Count > 0 && hit == online.Count;
        }

        internal static bool VanillaNow()
        {
            string ignored;
            return VanillaNow(out ignored);
        }

        // Three-player scenes, fixture-driven through the real gate code.
        internal static void SimOnlyLookOnly()
        {
            TestListed = new HashSet<long>(); TestListed.Add(TestRid); TestListed.Add(TestGrey);
            TestOnline = new List<long>(); TestOnline.Add(TestRid);
        }
        internal static void SimMixed()
        {
            // Builds on the look-only scene by adding another player who is not look-only, so the
            // gate must say no.
            SimOnlyLookOnly();
            TestOnline.Add(TestOther);
        }
        internal static void SimOthersOnly()
        {
            SimOnlyLookOnly();
            // Only a player who is not look-only is online while the look-only players are
            // offline, so the verdict is no.
            TestOnline.Clear(); TestOnline.Add(TestOther);
        }
        /// <summary>
        /// Clears every fixture, including the switch, so later calls read the live game and
        /// balance data.
        /// </summary>
        internal static void SimReal() { TestListed = null; TestOnline = null; TestSwitch = -1; }
    }
}
