using BepInEx.Configuration;
using UnityEngine;

namespace CalvaTec
{
    // The pack's rebindable keys, bound in the QoL plugin's config file. Until they are bound the
    // shipped defaults are used, so the tools work without the config file.
    internal static class PackKeys
    {
        internal static ConfigEntry<KeyboardShortcut> Swap;
        internal static ConfigEntry<KeyboardShortcut> Size;
        internal static ConfigEntry<KeyboardShortcut> Point;
        internal static ConfigEntry<KeyboardShortcut> Block;

        internal static void Bind(ConfigFile c)
        {
            // Binding happens once; a second call, or a null config, leaves the entries unchanged.
            if (c == null || Swap != null) return;
            Swap = c.Bind("Keys", "ArmorStandSwap", new KeyboardShortcut(KeyCode.Y),
                "At an armor stand: swap your armor with its armor. Also in Settings > Controls > ZalneNex.");
            Size = c.Bind("Keys", "ToolSize", new KeyboardShortcut(KeyCode.LeftShift),
                "Hold + scroll: the size of the hoe's Water, Level and square tools. LeftShift also accepts RightShift.");
            Point = c.Bind("Keys", "LevelPoint", new KeyboardShortcut(KeyCode.LeftShift),
                "Hold + click: Level / Paved road (square) level to the spot you point at instead of your feet.");
            Block = c.Bind("Keys", "CultivatorBlock", new KeyboardShortcut(KeyCode.LeftShift),
                "Hold + click: the Black metal cultivator plants a 4x4 block.");
        }

        private static KeyboardShortcut Key(ConfigEntry<KeyboardShortcut> e, KeyCode fallback)
        {
            return e != null ? e.Value : new KeyboardShortcut(fallback);
        }

        private static bool Held(KeyCode k)
        {
            if (k == KeyCode.None) return false;
            // A LeftShift key is satisfied by either shift key, as the descriptions promise.
            if (k == KeyCode.LeftShift) return ZInput.GetKey(KeyCode.LeftShift, false) || ZInput.GetKey(KeyCode.RightShift, false);
            return ZInput.GetKey(k, false);
        }

        // Every key of the shortcut is held: a hold key with modifiers needs them all.
        private static bool AllHeld(KeyboardShortcut k)
        {
            if (!Held(k.MainKey)) return false;
            foreach (KeyCode m in k.Modifiers)
                if (!Held(m)) return false;
            return true;
        }

        internal static bool SizeHeld() { return AllHeld(Key(Size, KeyCode.LeftShift)); }
        internal static bool PointHeld() { return AllHeld(Key(Point, KeyCode.LeftShift)); }
        internal static bool BlockHeld() { return AllHeld(Key(Block, KeyCode.LeftShift)); }

        // The main key goes down in this frame while the modifiers are already held.
        internal static bool SwapDown()
        {
            KeyboardShortcut k = Key(Swap, KeyCode.Y);
            if (k.MainKey == KeyCode.None || !ZInput.GetKeyDown(k.MainKey, false)) return false;
            foreach (KeyCode m in k.Modifiers)
                if (!Held(m)) return false;
            return true;
        }

        internal static string SwapName()
        {
            KeyboardShortcut k = Key(Swap, KeyCode.Y);
            return k.MainKey == KeyCode.None ? "-" : k.ToString();
        }
    }
}
