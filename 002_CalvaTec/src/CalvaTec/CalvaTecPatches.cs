/*
 * Holds three independent patches: unlock popups are suppressed for configured player IDs, objects
 * whose prefab hash has no prefab are skipped with throttled logging, and Player.Interact sets the
 * harvest hand-pick flag for the local player. The quiet-unlock list is reparsed only when its
 * config text changes. The missing-prefab patch keeps per-hash object sets and call counters that
 * Seen fills and Summary reports and resets on a five-minute tick.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;
using PrireTo;

namespace CalvaTec
{
    // Players listed in [qol] quiet_unlock_players get no unlock popups; the unlocks still happen.
    [HarmonyPatch(typeof(MessageHud), "QueueUnlockMsg")]
    internal static class MessageHud_QueueUnlockMsg_Quiet
    {
        /// <summary>
        /// Parsed IDs cached together with the text they came from, so parsing repeats only when
        /// the config value changes.
        /// </summary>
        private static readonly HashSet<long> s_ids = new HashSet<long>();
        private static string s_listText;
        private static int s_skipped;

        private static bool Prefix()
        {
            try
            {
                Player lp = Player.m_localPlayer;
                if (lp == null) return true;

                string list = BalanceExtra.Str("qol", "quiet_unlock_players", "");
                if (list != s_listText)
                {
                    s_listText = list;
                    s_ids.Clear();
                    // Splits on commas, spaces and semicolons and drops parts that are not
                    // numbers; for example, "123, 456;x" gives {123, 456}.
                    foreach (string part in (list ?? "").Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        long id;
                        if (long.TryParse(part.Trim(), out id)) s_ids.Add(id);
                    }
                }
                if (s_ids.Count == 0 || !s_ids.Contains(lp.GetPlayerID())) return true;

                // The counter is only compared with zero, so the info line is logged once per
                // session.
                if (s_skipped++ == 0)
                    QualityOfLifePlugin.Log.LogInfo("Quiet unlocks: this player is on [qol] quiet_unlock_players - new item / recipe / piece popups are skipped (they are still learned).");
                return false;
            }
            catch (Exception) { return true; }
        }
    }

    // Objects whose prefab is gone are skipped quietly: one warning per prefab,
    // then a summary every few minutes while such objects are met.
    [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
    internal static class ZNetScene_CreateObject_MissingPrefab
    {
        /// <summary>
        /// 300000 ms is 5 minutes, which is the interval between summaries.
        /// </summary>
        private const int SummaryEveryMs = 300000;
        /// <summary>
        /// Caps the stored IDs per hash to bound memory; the call counter keeps growing past the
        /// cap.
        /// </summary>
        private const int MaxIdsPerHash = 4096;

        private static readonly HashSet<int> s_logged = new HashSet<int>();
        private static readonly Dictionary<int, HashSet<ZDOID>> s_objects = new Dictionary<int, HashSet<ZDOID>>();
        private static readonly Dictionary<int, int> s_skipped = new Dictionary<int, int>();
        private static int s_nextSummary;
        private static bool s_timerOn;
        private static Dictionary<int, string> s_names;

        private static readonly string[] OdinsHares = new[]
        {
            "BOH_Hare_Native", "BOH_Hare_DarkGrey", "BOH_Hare_White", "BOH_Hare_Brown", "BOH_Hare_Exotic",
            "BOH_Hare_Kitten", "BOH_Hare_NativeKitten", "BOH_Hare_DarkGreyKitten", "BOH_Hare_WhiteKitten", "BOH_Hare_BrownKitten", "BOH_Hare_ExoticKitten",
            "BOH_Hare_NativeRagdoll", "BOH_Hare_DarkGreyRagdoll", "BOH_Hare_WhiteRagdoll", "BOH_Hare_BrownRagdoll", "BOH_Hare_ExoticRagdoll",
            "BOH_BrownHare_Hide", "BOH_GreyHare_Hide", "BOH_WhiteHare_Hide", "BOH_RawHare_Meat", "BOH_CookedHare_Meat", "BOH_HareStew",
            "BOH_HuntersLapinCape", "BOH_HuntersLapinHood", "BOH_HuntersLapinPants", "BOH_HuntersLapinTunic",
            "BOH_FurrBed", "BOH_Hare_Rug_Brown", "BOH_Hare_Rug_Grey", "BOH_Hare_Rug_White", "BOH_OdinsTrap"
        };
        private static readonly string[] BannerColorizer = new[]
        {
            "piece_dyestation", "DyeWhite", "DyeBlack", "DyeBlue", "DyeGreen", "DyeOrange", "DyePurple", "DyeRed", "DyeYellow"
        };
        private static readonly string[] WeaponCrate = new[] { "WeaponCrate_bal" };

        /// <summary>
        /// Runs after the other prefixes on CreateObject.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(ZNetScene __instance, ZDO zdo, ref GameObject __result)
        {
            if (zdo == null) return true;
            try
            {
                int hash = zdo.GetPrefab();
                // A zero hash or a known prefab goes to vanilla. ReferenceEquals compares the raw
                // reference and bypasses Unity's overloaded null check.
                if (hash == 0 || !ReferenceEquals(__instance.GetPrefab(hash), null)) return true;
                Seen(hash, zdo.m_uid);
            }
            catch (Exception e)
            {
                Quiet.Once("MissingPrefabs: ZNetScene.CreateObject", e);
                return true;
            }
            // A null result with false returned skips the vanilla CreateObject for this ZDO.
            __result = null;
            return false;
        }

        private static void Seen(int hash, ZDOID id)
        {
            HashSet<ZDOID> ids;
            // Both dictionaries get their entry together, so Summary can index s_objects with
            // every key taken from s_skipped.
            if (!s_objects.TryGetValue(hash, out ids))
            {
                ids = new HashSet<ZDOID>();
                s_objects[hash] = ids;
                s_skipped[hash] = 0;
            }
            if (ids.Count < MaxIdsPerHash) ids.Add(id);
            s_skipped[hash] = s_skipped[hash] + 1;

            // TickCount wraps around, so the check below compares the difference with zero rather
            // than comparing the two values, which stays correct across the wrap.
            int now = Environment.TickCount;
            if (s_logged.Add(hash))
            {
                // The timer starts with the first missing hash; summaries are checked only inside
                // Seen, so they appear only while such objects keep arriving.
                if (!s_timerOn)
                {
                    s_timerOn = true;
                    s_nextSummary = now + SummaryEveryMs;
                }
                QualityOfLifePlugin.Log.LogWarning("Missing prefab hash: " + Label(hash) + " - an object from a mod no longer installed. Logged once; a summary follows every " + SummaryEveryMs / 60000 + " minutes while such objects are near (vanilla repeated this line on every create pass).");
            }
            if (now - s_nextSummary >= 0) Summary(now);
        }

        private static void Summary(int now)
        {
            // Hashes are sorted for a stable order, hashes with no calls since the last summary
            // are left out, and each counter is zeroed once it is printed.
            s_nextSummary = now + SummaryEveryMs;
            StringBuilder sb = new StringBuilder("Missing prefabs still in the world (objects met this session, game calls answered in the last " + SummaryEveryMs / 60000 + " min): ");
            int listed = 0;
            List<int> hashes = new List<int>(s_skipped.Keys);
            hashes.Sort();
            foreach (int hash in hashes)
            {
                int calls = s_skipped[hash];
                if (calls == 0) continue;
                if (listed++ > 0) sb.Append(", ");
                // Gives entries such as "label x 3 (12 calls)": 3 distinct objects (up to the cap)
                // and 12 skipped creates in the window.
                sb.Append(Label(hash)).Append(" x ").Append(s_objects[hash].Count).Append(" (").Append(calls).Append(" calls)");
                s_skipped[hash] = 0;
            }
            if (listed > 0) QualityOfLifePlugin.Log.LogWarning(sb.ToString());
        }

        internal static string Label(int hash)
        {
            if (s_names == null)
            {
                Dictionary<int, string> names = new Dictionary<int, string>();
                Add(names, OdinsHares, "Odin's Hares, removed 2026-09-30");
                Add(names, BannerColorizer, "Balrond BannerColorizer, removed 2026-09-30");
                Add(names, WeaponCrate, "Balrond WeaponCrate, removed 2026-09-30");
                s_names = names;
            }
            string name;
            // Unknown hashes print as the bare number; known ones print as "prefab (source)
            // [hash]".
            if (!s_names.TryGetValue(hash, out name)) return hash.ToString();
            return name + " [" + hash + "]";
        }

        private static void Add(Dictionary<int, string> names, string[] prefabs, string from)
        {
            foreach (string prefab in prefabs)
                names[prefab.GetStableHashCode()] = prefab + " (" + from + ")";
        }
    }

    // Marks interactions by the local player as hand picking for the duration of Interact.
    [HarmonyPatch(typeof(Player), "Interact")]
    internal static class Player_Interact_HarvestRadius
    {
        private static void Prefix(Player __instance)
        {
            // True only while the local player interacts; other players' Interact calls set it to
            // false.
            Harvest.HandPick = ReferenceEquals(__instance, Player.m_localPlayer);
        }

        private static void Finalizer()
        {
            // A Harmony finalizer runs whether or not Interact throws, so the flag is cleared
            // after every call.
            Harvest.HandPick = false;
        }
    }
}
