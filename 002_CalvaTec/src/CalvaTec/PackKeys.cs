using BepInEx.Configuration;
using UnityEngine;

namespace CalvaTec
{
    /// <summary>
    /// The pack's own keys in the Quality of Life config, section [Keys]: the armor stand swap, the hoe
    /// tools' size key and the level tools' point key (Settings > Controls shows them as qol.armorswap,
    /// qol.toolsize and qol.levelpoint).
    /// </summary>
    internal static class PackKeys
    {
        internal static ConfigEntry<KeyboardShortcut> Swap;
        internal static ConfigEntry<KeyboardShortcut> Size;
        internal static ConfigEntry<KeyboardShortcut> Point;

        internal static void Bind(ConfigFile c)
        {
            // Bound once; a second call, or a null config, keeps the entries.
            if (c == null || Swap != null) return;
            Swap = c.Bind("Keys", "ArmorStandSwap", new KeyboardShortcut(KeyCode.Y),
                "At an armor stand: swap your armor with its armor. Also in Settings > Controls > ZalneNex.");
            Size = c.Bind("Keys", "ToolSize", new KeyboardShortcut(KeyCode.LeftShift),
                "Hold and scroll: the size of the hoe's square tools and the radius of the round terrain tools. Also in Settings > Controls > ZalneNex.");
            Point = c.Bind("Keys", "LevelPoint", new KeyboardShortcut(KeyCode.LeftShift),
                "Hold while placing a level tool: level to the spot you point at instead of your feet. Also in Settings > Controls > ZalneNex.");
        }

        // Before Bind (no plugin config yet) the shipped keys apply.
        private static KeyboardShortcut SwapKey { get { return Swap != null ? Swap.Value : new KeyboardShortcut(KeyCode.Y); } }
        private static KeyboardShortcut SizeKey { get { return Size != null ? Size.Value : new KeyboardShortcut(KeyCode.LeftShift); } }
        private static KeyboardShortcut PointKey { get { return Point != null ? Point.Value : new KeyboardShortcut(KeyCode.LeftShift); } }

        private static bool Held(KeyCode k)
        {
            if (k == KeyCode.None) return false;
            // Either shift key counts for a LeftShift binding.
            if (k == KeyCode.LeftShift) return ZInput.GetKey(KeyCode.LeftShift, false) || ZInput.GetKey(KeyCode.RightShift, false);
            return ZInput.GetKey(k, false);
        }

        private static bool AllHeld(KeyboardShortcut k)
        {
            if (!Held(k.MainKey)) return false;
            foreach (KeyCode m in k.Modifiers)
                if (!Held(m)) return false;
            return true;
        }

        internal static string SwapName()
        {
            string n = SwapKey.ToString();
            return SwapKey.MainKey == KeyCode.None ? "-" : n;
        }

        // The main key goes down this frame while its modifiers are held.
        internal static bool SwapDown()
        {
            KeyboardShortcut k = SwapKey;
            if (k.MainKey == KeyCode.None || !ZInput.GetKeyDown(k.MainKey, false)) return false;
            foreach (KeyCode m in k.Modifiers)
                if (!Held(m)) return false;
            return true;
        }

        internal static bool SizeHeld() { return AllHeld(SizeKey); }
        internal static bool PointHeld() { return AllHeld(PointKey); }
    }
}
