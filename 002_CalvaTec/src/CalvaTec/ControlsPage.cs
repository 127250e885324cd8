/*
 * Builds the text of a controls reference page for the in-game compendium and inserts it into the
 * compendium's topic list. Build writes a header for each group and a line for each action,
 * pairing the keyboard key with the controller buttons. Keyboard keys come from KeyBindings, with
 * the shipped key as the fallback. Controller buttons are written as brace tokens, which Buttons
 * turns into glyph tokens or plain labels depending on the pad flag. The Harmony postfix on
 * TextsDialog.UpdateTextsList adds the page when the list is updated and the topic is not yet
 * present, building the text with the controller state of that moment.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using AlbeVik;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    /// <summary>The ZalneNex controls reference inside the compendium (topic "ZalneNex: Controls"):
    /// every section lists the keyboard key and the controller button (- = no controller
    /// button), and keyboard keys show the player's current binding.</summary>
    internal static class ControlsPage
    {
        /// <summary>
        /// The compendium patch also matches on this string to avoid adding the page twice.
        /// </summary>
        internal const string Topic = "ZalneNex: Controls";
        // Button token, its controller glyph token and its plain label.
        private static readonly string[][] s_buttons =
        {
            new[] { "{LT}", "$KEY_AltKeys", "LT" },
            new[] { "{LB}", "$KEY_AltPlace", "LB" },
            new[] { "{RT}", "$KEY_RTrigger", "RT" },
            new[] { "{RB}", "$KEY_RBumper", "RB" },
            new[] { "{A}", "$KEY_ButtonA", "A" },
            new[] { "{X}", "$KEY_ButtonX", "X" },
            new[] { "{Y}", "$KEY_ButtonY", "Y" },
            new[] { "{DL}", "$KEY_DPadLeft", "D-pad left" },
            new[] { "{DR}", "$KEY_DPadRight", "D-pad right" },
            new[] { "{DU}", "$KEY_DPadUp", "D-pad up" },
            new[] { "{DD}", "$KEY_DPadDown", "D-pad down" },
            new[] { "{BACK}", "$KEY_Back", "Back" },
            new[] { "{RS}", "$KEY_RStick", "right stick click" },
        };

        /// <summary>
        /// Returns Unity rich text with bold keys and orange section names; pad only picks glyph
        /// tokens or plain labels for the controller column, and the keyboard column is unaffected.
        /// </summary>
        internal static string Build(bool pad)
        {
            var b = new StringBuilder(4096);
            b.Append("Keys the ZalneNex pack adds: <b>keyboard</b> | <b>controller</b> (Default controller layout; - = no controller button). ");
            b.Append("Keyboard keys can be changed in Settings > Controls (ZalneNex, under the game's own keys).\n");

            Section(b, "Moving");
            Line(b, pad, "Q", null, "Auto-run (if it stops working: Settings > Controls > Auto-run > press Q)");

            Section(b, "Inventory (inventory open)");
            // Keys returns the player's current binding for the id, or else the shipped key, so
            // the page shows any rebinding made before it was built.
            Line(b, pad, Keys("qss.quickstack", "P"), "{DD}", "Quick stack into nearby chests (only into the open chest while one is open)");
            Line(b, pad, Keys("qss.restock", "K"), "{DU}", "Restock ammo, food and consumables from nearby chests");
            Line(b, pad, Keys("qss.sort", "O"), "{BACK}", "Sort the inventory (or the open chest)");
            Line(b, pad, Keys("qss.trash", "Delete"), "{DR}", "Trash the item you are holding");
            Line(b, pad, Keys("qss.fav1", "Left Alt") + " + click", "{DL}", "Favourite an item or slot: never stacked, stored, sorted or trashed (controller: D-pad left turns favouriting on/off, then A)");
            // A literal "-" contains no token, so Buttons leaves it as it is and it reads the same
            // as a null controller column.
            Line(b, pad, "-", "{RS}", "Store all into the open chest (favourites stay)");
            Line(b, pad, "hold " + Keys("zenui.details", "Left Alt"), "hold {Y}", "Item details in tooltips");
            Line(b, pad, "-", "left stick", "Move the cursor in the inventory (the D-pad is the quick-stack buttons above)");

            Section(b, "Extra slots");
            // Three bindings are joined with spaces into one keyboard column, and each falls back
            // to its own shipped key separately.
            Line(b, pad, Keys("xs.quick1", "L") + " " + Keys("xs.quick2", ";") + " " + Keys("xs.quick3", "'"), "{DL} / {DR}, then {DU}", "Quick slots 1-3 (meads), unlocked by the Swamp key, Wishbone and Dragon tear (the hotbar cursor runs on into the extra slots; D-pad up uses)");
            Line(b, pad, Keys("xs.food1", ",") + " " + Keys("xs.food2", ".") + " " + Keys("xs.food3", "/"), "{DL} / {DR}, then {DU}", "Food slots 1-3");
            Line(b, pad, Keys("xs.ammo1", "[") + " " + Keys("xs.ammo2", "]") + " " + Keys("xs.ammo3", "\\"), "{DL} / {DR}, then {DU}", "Ammo slots 1-3");

            Section(b, "Bow");
            Line(b, pad, Keys("ba.zoom", "right mouse"), null, "Zoom while drawing");
            Line(b, pad, Keys("ba.cancel", "E"), "{LT}", "Cancel the draw");
            Line(b, pad, Keys("ba.quiverhold", "Left Alt") + " + " + Keys("ba.quiver1", "1") + " / " + Keys("ba.quiver2", "2") + " / " + Keys("ba.quiver3", "3"), null, "Pick an arrow from the quiver (controller: equip the arrows in the inventory)");

            Section(b, "Building");
            Line(b, pad, Keys("ct.grid", "J"), "{LT} + {X}", "World grid on/off (pieces, seeds and saplings snap to it; controller: with a hammer, hoe or cultivator out) (ZalneNex Extras)");
            // This line and the next share the same keys: this one covers the Water and Level
            // sizes and the round tools' radius, the next one the square hoe tools.
            Line(b, pad, Keys("qol.toolsize", "Shift") + " + scroll", "{LT} + right stick left/right", "Size of the hoe's Water and Level tools (Water 2x2 / 4x4 / 8x8, Level 2x2 / 4x4 / 8x8; starts at 2x2) and the radius of the round terrain tools (AdvancedTerrainModifiers' radius: Raise ground, Level ground, round paths, Smooth (round), Cultivate; controller 0.5 m a step). Square tools: next line. Stick right = bigger");
            Line(b, pad, Keys("qol.toolsize", "Shift") + " + scroll", "{LT} + right stick left/right", "With a square hoe tool (Pathen, Paved road, Paved road (path), Smooth, Reset, Restore ground): 1x1 / 2x2 / 4x4 / 8x8 on the 1 m grid (starts at 1x1, then keeps your size until you quit)");
            Line(b, pad, "scroll", "{LT} + right stick up/down", "With the hoe's Water or Level tool: the water surface / the levelling height (0.25 m steps)");
            Line(b, pad, Keys("qol.levelpoint", "Shift") + " + click", "hold {LB} + {RT}", "Level / Paved road (square): level to the spot you point at instead of your feet");
            // The description text is supplied by TerrainCost rather than written here.
            Line(b, pad, "Level ground", null, TerrainCost.LevelStoneText());
            Line(b, pad, "Reset ground", null, "1x1 is free; 2x2 and bigger use stone for holes, like Restore ground");
            Line(b, pad, Keys("atm.sharp", "Ctrl") + " + scroll", "{LT} + {DL} / {DR}", "Hoe / cultivator brush sharpness, 5% a press (every hoe tool starts at 50% and remembers yours; controller: with a smooth or raise tool out)");
            Line(b, pad, "Hammer middle-click", "{RB}", "Remove a piece, including a water pool");
            Line(b, pad, "Hammer repair swing", "{RT}", "Also sweeps snow off a roof piece");

            Section(b, "Chests and stations");
            Line(b, pad, "Shift + E", "{LB} + {A}", "Rename a chest (holster your weapons first: R | right stick click)");
            Line(b, pad, Keys("acb.fillall", "Left Shift") + " while filling", "{LB} + {A}", "Pull all fuel or ore for a smelter, kiln or fire from nearby chests");
            Line(b, pad, Keys("acb.prevent", "Left Alt + O"), null, "Stop / resume crafting and refuelling from nearby chests (just for you)");

            Section(b, "Lightkeeper and Hearth Marks (look at one)");
            Line(b, pad, "Alt + E", "{LT} + {A}", "Lightkeeper: lights on/off. Hearth Mark: show / hide its area");
            Line(b, pad, "Ctrl + E", "{LT} + {X}", "Lightkeeper: auto-fuel on/off. Hearth Mark: message cooldown");
            Line(b, pad, "+ / -", "{LT} + {DL} / {DR}", "Lightkeeper / Hearth Mark range");
            Line(b, pad, "Shift + E", "{LB} + {A}", "Hearth Mark: on/off");
            Line(b, pad, "Ctrl + E on a fire", "{LT} + {A}", "The fire obeys / ignores its Lightkeeper");

            Section(b, "Stands");
            Line(b, pad, "E", "{A}", "Open an armor or item stand like a chest");
            Line(b, pad, Keys("qol.armorswap", "Y"), "{LB} + {A}", "At an armor stand: swap your armor with its armor");
            Line(b, pad, Keys("rds.takeone", "Left Alt") + " + take", "{LB} + {A}", "At an item stand: take a single item");

            Section(b, "Map");
            Line(b, pad, Keys("dp.pin", "Left Shift + right-click"), null, "Pin what you are looking at");

            Section(b, "Weapons");
            Line(b, pad, Keys("qol.weaponpick", "Left Shift + R"), null, "Put what you hold on your back: that is your back set (it goes on your back at once)");
            Line(b, pad, "tap " + Keys("qol.weaponswap", "R"), null, "Swap your hands and your back set (no back set picked: R works as always)");
            Line(b, pad, "hold " + Keys("qol.weaponswap", "R") + " (0.4 s)", null, "Hide / show your weapons and shield, as in the plain game");

            Section(b, "Farming");
            Line(b, pad, "hold " + Keys("qol.cultblock", "Left Shift") + " + click", null, "Black metal cultivator: plant a 4x4 block (with or without the J grid)");

            Section(b, "Blueprints (PlanBuild)");
            Line(b, pad, Keys("pb.mirror", "N"), null, "Mirror the blueprint you are placing");
            Line(b, pad, Keys("pb.market", "End"), null, "Open / close the blueprint marketplace (your saved blueprints)");
            return b.ToString();
        }

        // An action's current keyboard binding, or the shipped key.
        private static string Keys(string id, string shipped) { return KeyBindings.Current(id, shipped); }
        /// <summary>
        /// Each section starts on a new line after a blank line, with its name in orange.
        /// </summary>
        private static void Section(StringBuilder b, string name) { b.Append("\n<color=orange>").Append(name).Append("</color>\n"); }
        /// <summary>
        /// Writes "key | buttons: what" with both key columns in bold; a null padKeys becomes "-"
        /// without passing through Buttons.
        /// </summary>
        private static void Line(StringBuilder b, bool pad, string key, string padKeys, string what)
        {
            b.Append("<b>").Append(key).Append("</b> | <b>").Append(padKeys == null ? "-" : Buttons(padKeys, pad)).Append("</b>: ").Append(what).Append('\n');
        }
        // Replaces each button token with its glyph token (controller active) or its plain label.
        private static string Buttons(string s, bool pad)
        {
            // Tokens are replaced in table order; for example, "{LT} + {X}" becomes "LT + X" with
            // pad false and "$KEY_AltKeys + $KEY_ButtonX" with pad true, while text without a
            // token, such as "left stick", passes through unchanged.
            foreach (var x in s_buttons) s = s.Replace(x[0], pad ? x[1] : x[2]);
            return s;
        }
    }

    // Adds the page to the compendium as its third topic, once.
    [HarmonyPatch(typeof(TextsDialog), "UpdateTextsList")]
    internal static class TextsDialog_UpdateTextsList_Controls
    {
        /// <summary>
        /// The private topic list is read by reflection; if the field is not found, the postfix
        /// does nothing.
        /// </summary>
        private static readonly FieldInfo s_texts = AccessTools.Field(typeof(TextsDialog), "m_texts");
        /// <summary>
        /// Makes sure only the first failure is logged.
        /// </summary>
        private static bool s_warned;
        private static void Postfix(TextsDialog __instance)
        {
            try
            {
                var texts = s_texts != null ? s_texts.GetValue(__instance) as List<TextsDialog.TextInfo> : null;
                if (texts == null) return;
                // An existing entry with the same topic stops the insert, so repeated list updates
                // add the page only once.
                foreach (var text in texts) if (text != null && text.m_topic == ControlsPage.Topic) return;
                // Index Math.Min(2, Count) makes the page the third topic when there are at least
                // two entries, and appends it to a shorter list: 0 entries gives index 0 and 1
                // entry gives index 1.
                texts.Insert(Math.Min(2, texts.Count), new TextsDialog.TextInfo(ControlsPage.Topic, ControlsPage.Build(ZInput.IsGamepadActive())));
            }
            catch (Exception e)
            {
                if (!s_warned) { s_warned = true; QualityOfLifePlugin.Log.LogWarning("Compendium controls page not added: " + e.Message); }
            }
        }
    }
}
