/*
 * Decides whether a creature keeps its vanilla drops by matching its name against two
 * comma-separated config lists. VanillaCreature checks the exempt list first, then requires the
 * raid-conditional list plus no non-quest raid mark. Names are cut at "(Clone)", trimmed and
 * compared case-insensitively.
 */
using System;
using UnityEngine;

namespace CalvaTec
{
    // The creatures that keep their vanilla drops ([drop_rates] exempt_creatures, and
    // vanilla_unless_raid unless a raid that is not a quest brought them) and the stacked trophy
    // switch, as the drops / dropcheck self-tests read them; taken from the older drop design
    // (CharacterDrop_DropRates.2.cs, left out).
    internal static partial class CharacterDrop_DropRates
    {
        /// <summary>
        /// TestIgnoreList only disables the raid-conditional list, not the exempt one;
        /// TestIgnoreRaidMark treats a listed creature as vanilla even when raided.
        /// </summary>
        internal static bool TestIgnoreList, TestIgnoreRaidMark;

        internal static bool StackTrophyStars
        {
            get { return PrireTo.BalanceExtra.Flag(Sec, "stack_trophy_stars", false); }
        }

        internal static bool ExemptCreature(string objectName)
        {
            if (string.IsNullOrEmpty(objectName)) return false;
            int c = objectName.IndexOf("(Clone)", StringComparison.Ordinal);
            // "Troll(Clone)" and " Troll (Clone)" both become "Troll"; anything after "(Clone)" is
            // dropped.
            string name = (c >= 0 ? objectName.Substring(0, c) : objectName).Trim();
            if (name.Length == 0) return false;
            string list = PrireTo.BalanceExtra.StrList(Sec, "exempt_creatures", "");
            if (list.Length == 0) return false;
            foreach (string part in list.Split(','))
                if (string.Equals(part.Trim(), name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        internal static bool VanillaUnlessRaid(string objectName)
        {
            if (TestIgnoreList) return false;
            if (string.IsNullOrEmpty(objectName)) return false;
            int c = objectName.IndexOf("(Clone)", StringComparison.Ordinal);
            string name = (c >= 0 ? objectName.Substring(0, c) : objectName).Trim();
            if (name.Length == 0) return false;
            string list = PrireTo.BalanceExtra.StrList(Sec, "vanilla_unless_raid", "");
            // An empty list splits into one empty part, which never equals the non-empty name.
            foreach (string part in list.Split(','))
                if (string.Equals(part.Trim(), name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        internal static bool VanillaCreature(GameObject go)
        {
            if (go == null) return false;
            if (ExemptCreature(go.name)) return true;
            if (!VanillaUnlessRaid(go.name)) return false;
            // Quest spawns count as not raided, so they keep vanilla drops too.
            return TestIgnoreRaidMark || !CharacterDrop_RaidDrops.IsRaidNotQuest(go);
        }
    }
}
