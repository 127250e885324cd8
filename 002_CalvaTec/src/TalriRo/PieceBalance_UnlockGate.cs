using System;
using System.Collections.Generic;
using System.Reflection;
using PrireTo;
using HarmonyLib;
using UnityEngine;

namespace TalriRo
{
    /// <summary>[pieces].unlock_after - a piece held back until a global key, usually a boss kill, is set.</summary>
    static class UnlockGate
    {
        /// <summary>Pieces waiting per key.</summary>
        private static Dictionary<string, int> s_counts = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Compared by reference: a new Balance object recounts even when its contents are the
        /// same.
        /// </summary>
        private static Balance s_loggedFor;          // which balance the counts were made for

        /// <summary>The key's last known state.</summary>
        private static readonly Dictionary<string, bool> s_have = new Dictionary<string, bool>(StringComparer.Ordinal);
        private static readonly MethodInfo s_learn = AccessTools.Method(typeof(Player), "UpdateKnownRecipesList");                 // learns again what is newly unlocked
        private static readonly MethodInfo s_updateList = AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");          // removes what is newly locked again
        private static PrireTo.Balance s_checkedFor;                                                                         // which balance the names were checked against

        /// <summary>True if the global key is set.</summary>
        internal static bool HasKey(string key)
        {
            var z = ZoneSystem.instance;
            return z != null && z.GetGlobalKey(key);
        }

        /// <summary>True if the piece's key is not set yet.</summary>
        internal static bool Locked(Balance b, string prefab)
        {
            string key;
            // A piece not listed, or a missing balance or name, is never locked; with no
            // ZoneSystem the key reads as unset, so listed pieces stay locked.
            return b != null && prefab != null && b.UnlockAfter.Count > 0 && b.UnlockAfter.TryGetValue(prefab, out key) && !HasKey(key);
        }

        /// <summary>Counts the pieces per key once, checks the names against the game's prefabs once, and logs where a key stands at first sight, when it came true, and when it was taken away.</summary>
        internal static bool Observe(Balance b)
        {
            // Without ZoneSystem keys cannot be read, so no state is recorded and no change is
            // reported.
            if (b == null || b.UnlockAfter.Count == 0 || ZoneSystem.instance == null) {
                return false;
            }
            if (!ReferenceEquals(s_loggedFor, b)) {
                // A new balance: the pieces per key are counted again.
                s_loggedFor = b;
                // Old states are dropped, so every key of the new balance is logged again as at
                // first sight.
                s_have.Clear();
                var counts = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var kv in b.UnlockAfter) {
                    int n;
                    // A missing key leaves n at 0, so the first piece for a key counts 1.
                    counts.TryGetValue(kv.Value, out n);
                    counts[kv.Value] = n + 1;
                }
                s_counts = counts;
            }
            CheckNames(b);
            bool changed = false;
            foreach (var kv in s_counts) {
                var now = HasKey(kv.Key);
                bool was;
                // The first sight only logs and never counts as a change, so it does not trigger a
                // rebuild.
                if (!s_have.TryGetValue(kv.Key, out was)) {
                    PieceBalancePlugin.Log.LogInfo("Unlock gate: " + kv.Value + " pieces wait for " + kv.Key + " (currently " + (now ? "unlocked" : "locked") + ").");
                } else if (was != now) {
                    changed = true; // either way pieces appear or disappear in the build menu
                    PieceBalancePlugin.Log.LogInfo("Unlock gate: " + kv.Key + (now ? " is now set - " + kv.Value + " pieces unlocked." :
                                                                                        " was removed - " + kv.Value + " pieces locked again."));
                }
                s_have[kv.Key] = now;
            }
            // True only when a key already seen flipped in either direction.
            return changed;
        }

        /// <summary>Checks once per balance, after the prefabs exist, that every listed name is a piece in the game.</summary>
        private static void CheckNames(PrireTo.Balance b)
        {
            // Waits until ZNetScene exists; before that every name would show as missing.
            if (ReferenceEquals(s_checkedFor, b) || ZNetScene.instance == null) {
                return;
            }
            s_checkedFor = b;
            var missing = new List<string>();
            foreach (var name in b.UnlockAfter.Keys) {
                var piece = ZNetScene.instance.GetPrefab(name);
                if (piece == null || piece.GetComponent<Piece>() == null) {
                    missing.Add(name);
                }
            }
            if (missing.Count > 0) {
                PieceBalancePlugin.Log.LogWarning("Unlock gate: " + missing.Count + " of " + b.UnlockAfter.Count + " listed pieces are not in the game (" + String.Join(", ", missing.ToArray()) + ").");
            }
        }

        /// <summary>A key was actually set or removed: recipes are re-learned and pieces re-listed for a player in the world.</summary>
        internal static void KeysChanged()
        {
            try {
                var b = PrireTo.Balance.Current;
                // Observe also records the new state, so the player's lists are rebuilt only for a
                // real flip.
                if (b == null || b.UnlockAfter.Count == 0 || !Observe(b)) {
                    return;
                }
                var player = Player.m_localPlayer;
                if (player == null) {
                    return;                         // not in a world
                }
                // Re-learning comes first so newly unlocked pieces are known before the menu list
                // is rebuilt.
                if (s_learn != null) {
                    s_learn.Invoke(player, null);
                }
                if (s_updateList != null) {
                    s_updateList.Invoke(player, null);
                }
            } catch (Exception e) {
                Quiet.Once("PieceBalance: UnlockGate.KeysChanged", e);
            }
        }

        /// <summary>Who guards a key - the messages name the boss, not the key. Null for anything unknown.</summary>
        internal static string Who(string key)
        {
            // Keys not listed here get null, and the message shows the raw key instead.
            switch (key) {
                case "defeated_eikthyr":    return "Eikthyr";
                case "defeated_gdking":     return "The Elder";
                case "defeated_bonemass":   return "Bonemass";
                case "defeated_dragon":     return "Moder";
                case "defeated_goblinking": return "Yagluth";
                case "defeated_queen":      return "The Queen";
                case "defeated_fader":      return "Fader";
            }
            return null;
        }
    }

    /// <summary>Every place the global keys change - a key set or removed is applied at once.</summary>
    [HarmonyPatch]
    static class ZoneSystem_GlobalKeys_UnlockGate
    {
        /// <summary>
        /// Methods not found in this game build are skipped with a warning, not a failed patch.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            var methods = new List<MethodBase>();
            foreach (var name in new[] { "RPC_GlobalKeys", "RPC_SetGlobalKey", "RPC_RemoveGlobalKey", "ResetGlobalKeys", "Load" }) {
                var method = AccessTools.Method(typeof(ZoneSystem), name);
                if (method != null) {
                    methods.Add(method);
                } else {
                    PieceBalancePlugin.Log.LogWarning("Unlock gate: ZoneSystem." + name + " not found - a key change there will show at the next menu refresh instead.");
                }
            }
            return methods;
        }

        /// <summary>
        /// Runs after other postfixes, so the key state has settled before it is read.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            UnlockGate.KeysChanged();
        }
    }

    /// <summary>Refuses to place a piece whose key is not set yet.</summary>
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    static class Player_TryPlacePiece_UnlockGate
    {
        /// <summary>
        /// Runs first so no other prefix places a locked piece before it is refused.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            try {
                var b = PrireTo.Balance.Current;
                // The prefab name drops any clone suffix, so a placed copy matches the listed
                // name.
                if (piece == null || b == null || !UnlockGate.Locked(b, Utils.GetPrefabName(piece.gameObject))) {
                    return true;
                }
                string key = b.UnlockAfter[Utils.GetPrefabName(piece.gameObject)];
                var boss = UnlockGate.Who(key);
                __instance.Message(MessageHud.MessageType.Center, boss != null ? "Unlocks after " + boss + " is defeated" : "Not unlocked yet (" + key + ")");
                // Returning false skips the game's method, and the result reports that nothing was
                // placed.
                __result = false;
                return false;
            } catch (Exception e) {
                Quiet.Once("PieceBalance: UnlockGate placement", e);
                // On failure, placing is allowed, so an error never blocks building.
                return true;
            }
        }
    }

    /// <summary>Keeps a locked piece from being learned.</summary>
    [HarmonyPatch(typeof(Player), "AddKnownPiece")]
    static class Player_AddKnownPiece_UnlockGate
    {
        private static bool Prefix(Piece piece)
        {
            try {
                // Returning false keeps the game from learning the piece; once the key is set,
                // KeysChanged learns it again.
                return piece == null || !UnlockGate.Locked(PrireTo.Balance.Current, Utils.GetPrefabName(piece.gameObject));
            } catch (Exception e) {
                Quiet.Once("PieceBalance: UnlockGate learning", e);
                return true;
            }
        }
    }

    /// <summary>PieceTable.UpdateAvailable's end - the game's own rebuild of both build-menu lists.</summary>
    [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
    static class PieceTable_UpdateAvailable_Hidden
    {
        [HarmonyPriority(Priority.Last)]    // after every other build-menu filter
        private static void Postfix(PieceTable __instance, List<List<Piece>> ___m_availablePiecesByCategory)
        {
            HiddenPieces.Filter(__instance, ___m_availablePiecesByCategory);
        }
    }
}
