// Stand-in for AzuCraftyBoxes' fill-all key: its setting, its held-key check and its fire prefix that reads the key.
using BepInEx.Configuration;
using UnityEngine;

namespace AzuCraftyBoxes
{
    public partial class AzuCraftyBoxesPlugin
    {
        public static ConfigEntry<KeyboardShortcut> fillAllModKey;
    }

    public static class KeyboardExtensions
    {
        public static bool IsKeyHeld(this KeyboardShortcut shortcut)
        {
            if (!Input.GetKey(shortcut.MainKey)) { return false; }
            foreach (KeyCode k in shortcut.Modifiers) { if (!Input.GetKey(k)) { return false; } }
            return true;
        }
    }
}

namespace AzuCraftyBoxes.Patches
{
    public static class FireplaceInteractPatch
    {
        // With the fill-all key held, a fire takes fuel until it is full; the game's own use follows.
        public static bool Prefix(Fireplace __instance)
        {
            if (AzuCraftyBoxesPlugin.fillAllModKey == null || !Input.GetKey(AzuCraftyBoxesPlugin.fillAllModKey.Value.MainKey)) { return true; }
            FillCount++;
            return true;
        }

        public static int FillCount;
    }
}
