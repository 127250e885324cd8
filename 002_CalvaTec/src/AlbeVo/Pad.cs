using System;
using System.Reflection;
using CalvaTec;
using HarmonyLib;
using UnityEngine;

namespace AlbeVo
{
    /// <summary>The shared controller buttons: the LT + X and LT + D-pad combos are
    /// registered with ZInput once (at most one check a frame), through its AddButton
    /// looked up by reflection; a missing method is reported once and the combos stay off.</summary>
    internal static class Pad
    {
        /// <summary>
        /// These names serve both for registering with ZInput and for reading the buttons, so they
        /// must stay in step.
        /// </summary>
        internal const string LtX = "JoyZalneNexLtX";
        internal const string LtLeft = "JoyZalneNexLtLeft";
        internal const string LtRight = "JoyZalneNexLtRight";
        private static MethodInfo s_add;
        private static bool s_looked;
        private static bool s_warned;
        /// <summary>
        /// Starting at -1, the first call in frame 0 still runs.
        /// </summary>
        private static int s_frame = -1;

        internal static void Ensure()
        {
            // At most one check per frame, however many callers there are.
            if (s_frame == Time.frameCount) return;
            s_frame = Time.frameCount;
            var z = ZInput.instance;
            if (z == null) return;
            // All three buttons registered: nothing to do.
            if (z.GetButtonDef(LtX) != null && z.GetButtonDef(LtLeft) != null && z.GetButtonDef(LtRight) != null) return;
            try
            {
                // Reflection runs once. A null result stays null and is never retried.
                if (!s_looked)
                {
                    s_looked = true;
                    s_add = AccessTools.Method(typeof(ZInput), "AddButton",
                        new[] { typeof(string), typeof(string), typeof(bool), typeof(bool), typeof(bool), typeof(float), typeof(float) });
                    if (s_add == null)
                        PrireTo.Quiet.Once("Pad: ZInput.AddButton(name, path, altKey, showHints, rebindable, delay, interval) not found - the LT + X / LT + D-pad combos are off",
                            new MissingMethodException("ZInput", "AddButton"));
                }
                if (s_add == null) return;
                // X fires without repeat (delay 0, interval 0). The D-pad buttons repeat while
                // held, with delay 0.3 and interval 0.1.
                Add(z, LtX, "<Gamepad>/buttonWest", 0, 0);
                Add(z, LtLeft, "<Gamepad>/dpad/left", 0.3f, 0.1f);
                Add(z, LtRight, "<Gamepad>/dpad/right", 0.3f, 0.1f);
            }
            catch (Exception e)
            {
                if (!s_warned) { s_warned = true; PrireTo.Quiet.Once("Pad: adding the ZalneNex controller buttons", e); }
            }
        }

        private static void Add(ZInput z, string name, string path, float delay, float interval)
        {
            // Adds only the missing buttons, so a partial set gets completed. The arguments are
            // altKey true, showHints false and rebindable false.
            if (z.GetButtonDef(name) == null) s_add.Invoke(z, new object[] { name, path, true, false, false, delay, interval });
        }

        /// <summary>A controller is driving input (ZInput's own gate).</summary>
        internal static bool Active() { return ZInput.IsGamepadActive(); }
        /// <summary>LT held with a controller out, in the default controller layout only.</summary>
        internal static bool LtHeld()
        {
            // Any layout other than Default reads as not held, so the LT combos are off there.
            return ZInput.IsGamepadActive() && ZInput.InputLayout == InputLayout.Default && ZInput.GetButton("JoyAltKeys");
        }

        /// <summary>LT + X press edge, for the hoe's tool cycle.</summary>
        internal static bool LtX_Down() { if (!LtHeld()) return false; Ensure(); return ZInput.GetButtonDown(LtX); }

        /// <summary>-1 / +1 on an LT + D-pad press edge, else 0.</summary>
        internal static int LtDpad()
        {
            if (!LtHeld()) return 0;
            Ensure();
            // Right is checked first: if both edges land in the same frame, the result is +1.
            if (ZInput.GetButtonDown(LtRight)) return 1;
            if (ZInput.GetButtonDown(LtLeft)) return -1;
            return 0;
        }

        /// <summary>The controller's alt hold on the current layout: JoyAltKeys in the
        /// non-classic layouts, JoyAltPlace otherwise.</summary>
        internal static bool AltInteractHeld()
        {
            return ZInput.IsGamepadActive()
                && (ZInput.IsNonClassicFunctionality() ? ZInput.GetButton("JoyAltKeys") : ZInput.GetButton("JoyAltPlace"));
        }

        /// <summary>The prompt tokens of "hold the alt button, press Use" on the current layout.</summary>
        internal static string AltUseKeys()
        {
            return ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive()
                ? "$KEY_AltKeys + $KEY_Use"
                : "$KEY_AltPlace + $KEY_Use";
        }

        /// <summary>No chat, console, text input, inventory, store, menu, map, piece
        /// selection or radial menu holds input this frame.</summary>
        internal static bool GameInputFree()
        {
            // Chat is checked on its own because its instance can be null.
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            return !Console.IsVisible() && !TextInput.IsVisible() && !InventoryGui.IsVisible()
                && !StoreGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen()
                && !Hud.IsPieceSelectionVisible() && !Hud.InRadial();
        }

        /// <summary>A hint label through the game's own tokens.</summary>
        internal static string Glyphs(string tokens)
        {
            // Without a Localization instance, the raw tokens are returned.
            return Localization.instance == null ? tokens : Localization.instance.Localize(tokens);
        }
    }
}
