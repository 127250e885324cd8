/*
 * Adds LT-based gamepad combos and steps a terrain-tools plugin found by name. Pad registers three
 * extra ZInput buttons through the AddButton method, found by reflection. Ensure runs lazily from
 * LtX_Down and LtDpad, and only while LT is held. The remaining helpers read the game's input
 * state and overlays. AtmPad resolves the RadiusModifier, SharpnessModifier and plugin types once.
 * It then steps brush power by ±1.45 and radius by ±0.5 through static reflection calls, gated by
 * the plugin's enable properties.
 */
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AlbeVo
{
    // Controller combos on top of the game's own buttons: LT + X and LT + D-pad left/right.
    internal static class Pad
    {
        internal const string LtX = "JoyZalneNexLtX";
        internal const string LtLeft = "JoyZalneNexLtLeft";
        internal const string LtRight = "JoyZalneNexLtRight";

        /// <summary>
        /// Cached AddButton method. s_looked makes the lookup happen once, even when it finds
        /// nothing.
        /// </summary>
        static MethodInfo s_add;
        static bool s_looked;
        static bool s_warned;

        // Registers the combo buttons with ZInput, at most once a frame.
        internal static void Ensure()
        {
            // s_frame starts at -1, so the first call proceeds. Later calls in the same frame
            // return at once, and a null ZInput is retried next frame.
            if (s_frame == Time.frameCount) return;
            s_frame = Time.frameCount;
            var z = ZInput.instance;
            if (z == null) return;
            // Nothing to do once all three buttons exist.
            if (z.GetButtonDef(LtX) != null && z.GetButtonDef(LtLeft) != null && z.GetButtonDef(LtRight) != null) return;
            try
            {
                if (!s_looked)
                {
                    s_looked = true;
                    s_add = AccessTools.Method(typeof(ZInput), "AddButton",
                        new[] { typeof(string), typeof(string), typeof(bool), typeof(bool), typeof(bool), typeof(float), typeof(float) }, null);
                    if (s_add == null)
                        PrireTo.Quiet.Once("Pad: ZInput.AddButton(name, path, altKey, showHints, rebindable, delay, interval) not found - the LT + X / LT + D-pad combos are off",
                            new System.MissingMethodException("ZInput", "AddButton"));
                }
                // Without AddButton the combos stay unregistered, and the GetButtonDown checks for
                // these names go through ZInput with no definition added here.
                if (s_add == null) return;
                Add(z, LtX, "<Gamepad>/buttonWest", 0f, 0f);
                // The two D-pad buttons pass 0.3 and 0.1 as AddButton's delay and interval; X
                // passes zero for both.
                Add(z, LtLeft, "<Gamepad>/dpad/left", 0.3f, 0.1f);
                Add(z, LtRight, "<Gamepad>/dpad/right", 0.3f, 0.1f);
            }
            catch (System.Exception e)
            {
                // Only the first failure is logged, while Ensure keeps retrying on later frames.
                if (!s_warned)
                {
                    s_warned = true;
                    PrireTo.Quiet.Once("Pad: adding the ZalneNex controller buttons", e);
                }
            }
        }

        static void Add(ZInput z, string name, string path, float delay, float interval)
        {
            // Existing names are skipped, so a partial registration is completed without adding a
            // button twice. The three booleans fill altKey, showHints and rebindable, in that
            // order.
            if (z.GetButtonDef(name) == null)
                s_add.Invoke(z, new object[] { name, path, true, false, false, delay, interval });
        }

        internal static bool Active() { return ZInput.IsGamepadActive(); }

        internal static bool LtHeld()
        {
            // Requires an active gamepad, the Default layout and the JoyAltKeys button held.
            return ZInput.IsGamepadActive() && ZInput.InputLayout == InputLayout.Default && ZInput.GetButton("JoyAltKeys");
        }

        internal static bool LtX_Down()
        {
            // The LT check comes first, so the buttons are registered only once LT is held.
            if (!LtHeld()) return false;
            Ensure();
            return ZInput.GetButtonDown(LtX);
        }

        // +1 for LT + D-pad right, -1 for LT + D-pad left, 0 otherwise.
        internal static int LtDpad()
        {
            if (!LtHeld()) return 0;
            Ensure();
            // Right is checked first, so pressing both in one frame returns +1.
            if (ZInput.GetButtonDown(LtRight)) return 1;
            if (ZInput.GetButtonDown(LtLeft)) return -1;
            return 0;
        }

        internal static bool AltInteractHeld()
        {
            if (!ZInput.IsGamepadActive()) return false;
            // Non-classic functionality reads JoyAltKeys; classic reads JoyAltPlace.
            return ZInput.IsNonClassicFunctionality() ? ZInput.GetButton("JoyAltKeys") : ZInput.GetButton("JoyAltPlace");
        }

        internal static string AltUseKeys()
        {
            // Returns unlocalised $KEY_ tokens. Keyboard or classic mode gets the AltPlace form.
            if (!ZInput.IsNonClassicFunctionality() || !ZInput.IsGamepadActive()) return "$KEY_AltPlace + $KEY_Use";
            return "$KEY_AltKeys + $KEY_Use";
        }

        // False while a text field, menu or any of the game's overlays has the input.
        internal static bool GameInputFree()
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            return !Console.IsVisible() && !TextInput.IsVisible() && !InventoryGui.IsVisible()
                && !StoreGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen()
                && !Hud.IsPieceSelectionVisible() && !Hud.InRadial();
        }

        internal static string Glyphs(string tokens)
        {
            // Without a Localization instance the tokens come back unchanged.
            if (Localization.instance == null) return tokens;
            return Localization.instance.Localize(tokens);
        }

        static int s_frame = -1;
    }

    // AdvancedTerrainModifiers' radius and sharpness steps for the controller, resolved by name.
    internal static class AtmPad
    {
        internal const float RadiusStep = 0.5f;
        /// <summary>
        /// Multiplied by dir, so +1 passes 1.45 to SetPower and -1 passes -1.45.
        /// </summary>
        internal const float SharpnessStep = 1.45f;

        static bool s_init;
        static MethodInfo s_setPower, s_setRadius, s_valid;
        static FieldInfo f_instance, f_radMod;
        static PropertyInfo p_radOn, p_sharpOn;

        static void Init()
        {
            if (s_init) return;
            // Set before the lookups so they never repeat. Members not found stay null, and the
            // step methods then return early.
            s_init = true;
            var sharpness = AccessTools.TypeByName("TerrainTools.Core.SharpnessModifier");
            var radius = AccessTools.TypeByName("TerrainTools.Core.RadiusModifier");
            var plugin = AccessTools.TypeByName("TerrainTools.TerrainTools");
            if (sharpness != null)
                s_setPower = AccessTools.Method(sharpness, "SetPower", new[] { typeof(Player), typeof(float) }, null);
            if (radius != null)
            {
                s_setRadius = AccessTools.Method(radius, "SetRadius", new[] { typeof(TerrainOp), typeof(float) }, null);
                s_valid = AccessTools.Method(radius, "IsValidSelectedPiece", new[] { typeof(Player), typeof(TerrainOp).MakeByRefType() }, null);
                f_radMod = AccessTools.Field(radius, "lastModdedRadius");
            }
            if (plugin != null)
            {
                f_instance = AccessTools.Field(plugin, "Instance");
                p_radOn = AccessTools.Property(plugin, "IsEnableRadiusModifier");
                p_sharpOn = AccessTools.Property(plugin, "IsEnableSharpnessModifier");
                // The warning fires only when the plugin type exists but a needed member does not;
                // with no plugin present, nothing is logged.
                if (s_setPower == null || s_setRadius == null || s_valid == null || f_instance == null)
                    PrireTo.Quiet.Once("Pad: AdvancedTerrainModifiers found but its SetPower / SetRadius / IsValidSelectedPiece changed - pad radius / sharpness off",
                        new System.MissingMethodException("TerrainTools", "SetPower/SetRadius"));
            }
        }

        static bool On(PropertyInfo p)
        {
            // Reads the plugin's static Instance and then the bool property. A missing instance or
            // property gives false.
            var instance = f_instance != null ? f_instance.GetValue(null) : null;
            return instance != null && p != null && (bool)p.GetValue(instance, null);
        }

        internal static bool StepSharpness(Player p, int dir)
        {
            Init();
            // Returns false when no step was made: SetPower is missing, sharpness is disabled, or
            // the call threw.
            if (s_setPower == null || !On(p_sharpOn)) return false;
            try
            {
                s_setPower.Invoke(null, new object[] { p, dir * SharpnessStep });
            }
            catch (System.Exception e)
            {
                PrireTo.Quiet.Once("Pad: ATM SetPower (controller sharpness step)", e);
                return false;
            }
            return true;
        }

        internal static bool IsRoundTool(Player p)
        {
            Init();
            if (s_valid == null || s_setRadius == null) return false;
            // Reflection writes the by-ref TerrainOp back into args[1] after Invoke.
            var args = new object[] { p, null };
            try
            {
                // A tool counts as round when IsValidSelectedPiece returns true and yields a
                // TerrainOp. The enable property is not consulted here.
                return (bool)s_valid.Invoke(null, args) && args[1] is TerrainOp;
            }
            catch (System.Exception e)
            {
                PrireTo.Quiet.Once("Pad: ATM IsValidSelectedPiece", e);
                return false;
            }
        }

        internal static void StepRadius(Player p, int dir)
        {
            Init();
            if (s_valid == null || s_setRadius == null || !On(p_radOn)) return;
            var args = new object[] { p, null };
            var op = (bool)s_valid.Invoke(null, args) ? args[1] as TerrainOp : null;
            if (op == null) return;
            // The step is dir × 0.5, so D-pad left passes -0.5.
            s_setRadius.Invoke(null, new object[] { op, dir * RadiusStep });
            if (f_radMod != null)
            {
                // The plugin's lastModdedRadius is read after the change and reported only when
                // positive: 4 shows "Brush radius 4 m" and 3.5 shows "3.5 m".
                var r = (float)f_radMod.GetValue(null);
                if (r > 0f)
                    AlbeVik.SizedTools.Say("Brush radius " + r.ToString("0.#", CultureInfo.InvariantCulture) + " m");
            }
        }
    }
}
