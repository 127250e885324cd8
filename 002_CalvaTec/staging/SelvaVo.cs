// Build staging only (SelvaVo): other parts' classes that the self-test runner calls, until their files come in.
// Each entry holds only what AutoTest calls; each goes when the file that declares it is built.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CalvaTec
{
    internal static class GateGapTest
    {
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip) { yield break; }
        internal static IEnumerator Scan(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip, float r) { yield break; }
    }
}

namespace CalvaTec
{
    // The drops and dropcheck self-tests read these members of the older drop design
    // (CharacterDrop_DropRates.2.cs, left out); the built CharacterDrop_DropRates.cs has none of them.
    internal static partial class CharacterDrop_DropRates
    {
        internal static bool TestIgnoreList, TestIgnoreRaidMark;
        internal static bool StackTrophyStars { get { return false; } }
        internal static float StarFactor(int level) { return 1f; }
        internal static bool VanillaCreature(GameObject go) { return false; }
    }
}

