using System;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // Player.ToggleDebugFly: with no_fly set, flying stays off and the local
    // player gets a message. Without it the game works as it always has.
    internal static class NoFly
    {
        /// <summary>
        /// Null if the field is missing; both patches then leave the flag alone.
        /// </summary>
        internal static readonly FieldInfo Field = AccessTools.Field(typeof(Player), "m_debugFly");
    }

    [HarmonyPatch(typeof(Player), "ToggleDebugFly")]
    internal static class Player_ToggleDebugFly_NoFly
    {
        private static bool Prefix(Player __instance, ref bool __result)
        {
            // The prefix returns true to let the game's toggle run as usual when no_fly is off or
            // no balance is loaded.
            if (PrireTo.Balance.Current == null || !PrireTo.Balance.Current.NoFly) return true;
            if (NoFly.Field != null) NoFly.Field.SetValue(__instance, false);
            // Reports "not flying" to the caller, and returning false skips the game's toggle.
            __result = false;
            // Only the local player gets the message, so other Player instances do not put text on
            // this screen.
            if (__instance == Player.m_localPlayer) __instance.Message(MessageHud.MessageType.Center, "Flying is disabled on this server");
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class Player_Update_NoFly
    {
        // The flag may be set without ToggleDebugFly: keep it off everywhere.
        private static void Postfix(Player __instance)
        {
            if (PrireTo.Balance.Current == null || !PrireTo.Balance.Current.NoFly || NoFly.Field == null) return;
            // Writes only when the flag is set, avoiding a reflection write on every frame.
            if ((bool)NoFly.Field.GetValue(__instance)) NoFly.Field.SetValue(__instance, false);
        }
    }

    // ---------------------------------------------------------------------
    // Playtest test kit: when BepInEx/config/QuanoVel.testkit.txt
    // exists, the local player on the server instance receives its items at
    // spawn. One "prefab count" per line (count 1 if no number), '#' starts
    // a comment line; unknown prefabs are reported in the log, what does not
    // fit into the inventory drops at the player's feet. The file is then
    // renamed with a ".given-<timestamp>" suffix.
    // ---------------------------------------------------------------------
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_TestKit
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player, and only once the item database exists to resolve prefab
            // names.
            if (__instance == null || __instance != Player.m_localPlayer || ObjectDB.instance == null) return;
            // Only a hosting instance hands out the kit; plain clients never read the file.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            string path = Path.Combine(Paths.ConfigPath, "QuanoVel.testkit.txt");
            if (!File.Exists(path)) return;
            int given = 0, dropped = 0;
            System.Collections.Generic.List<string> unknown = new System.Collections.Generic.List<string>();
            try
            {
                Inventory inv = __instance.GetInventory();
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    string[] p = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    int amount = 1;
                    // An unparsable count leaves amount at 0, and the line gives nothing. A
                    // negative count gives nothing too.
                    if (p.Length > 1) int.TryParse(p[1], out amount);
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(p[0]);
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop == null) { unknown.Add(p[0]); continue; }
                    while (amount > 0)
                    {
                        ItemDrop.ItemData it = drop.m_itemData.Clone();
                        it.m_dropPrefab = prefab;
                        // At least 1 per stack, so the loop always makes progress; with count 250
                        // and a max stack of 100 this gives 100, 100, 50.
                        it.m_stack = Mathf.Max(1, Mathf.Min(amount, it.m_shared.m_maxStackSize));
                        it.m_durability = it.GetMaxDurability();
                        amount -= it.m_stack;
                        // Items that do not fit are dropped one forward and one up from the
                        // player.
                        if (inv.AddItem(it)) given++;
                        else { ItemDrop.DropItem(it, it.m_stack, __instance.transform.position + __instance.transform.forward + Vector3.up, Quaternion.identity); dropped++; }
                    }
                }
                // The rename makes the kit one-time; if an exception comes earlier the file stays
                // and is read again at the next spawn.
                File.Move(path, path + ".given-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            }
            catch (Exception ex) { QualityOfLifePlugin.Log.LogWarning("Test kit failed: " + ex.Message); }
            // Logged even after a failure, showing what was handed out before it.
            QualityOfLifePlugin.Log.LogInfo("Test kit: " + given + " stacks into the inventory, " + dropped + " dropped at your feet" + (unknown.Count > 0 ? "; unknown items: " + string.Join(", ", unknown.ToArray()) : "") + ".");
        }
    }
}
