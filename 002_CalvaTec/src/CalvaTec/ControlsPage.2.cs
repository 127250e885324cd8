/*
 * Adds a compendium page that lists the pack's keyboard keys beside their controller buttons.
 * Build writes one rich-text string: a header, then orange section titles, then one line per entry
 * in the form "key | buttons: what". Braced controller tokens become the game's $KEY_ glyph tokens
 * when pad is true, or plain button names otherwise. A postfix on TextsDialog.UpdateTextsList
 * inserts the page into the dialog's text list, using ZInput.IsGamepadActive at insert time to
 * choose the button form.
 */
using System.Collections.Generic;
using System.Text;
using HarmonyLib;

namespace CalvaTec
{
    // The compendium page that lists the pack's keys, keyboard and controller side by side.
    internal static class ControlsPage
    {
        /// <summary>
        /// Also serves as the key of the postfix's duplicate check, so the title and that check
        /// change together.
        /// </summary>
        internal const string Topic = "ZalneNex: Controls";

        internal static string Build(bool pad)
        {
            // 4096 is only the starting capacity; the builder grows as needed.
            var sb = new StringBuilder(4096);
            sb.Append("Keys the ZalneNex pack adds: <b>keyboard</b> | <b>controller</b> (Default controller layout; - = no controller button). ");
            sb.Append("Keyboard keys can be changed in Settings > Controls (ZalneNex, under the game's own keys).\n");

            Section(sb, "Moving");
            // A null padKeys prints "-" in the controller column.
            Line(sb, pad, "Q", null, "Auto-run (if it stops working: Settings > Controls > Auto-run > press Q)");

            Section(sb, "Inventory (inventory open)");
            Line(sb, pad, "P", "{DD}", "Quick stack into nearby chests (only into the open chest while one is open)");
            Line(sb, pad, "K", "{DU}", "Restock ammo, food and consumables from nearby chests");
            Line(sb, pad, "O", "{BACK}", "Sort the inventory (or the open chest)");
            Line(sb, pad, "Delete", "{DR}", "Trash the item you are holding");
            Line(sb, pad, "Left Alt + click", "{DL}", "Favourite an item or slot: never stacked, stored, sorted or trashed (controller: D-pad left turns favouriting on/off, then A)");
            // A literal "-" as the key puts a dash in the keyboard column for controller-only
            // entries.
            Line(sb, pad, "-", "{RS}", "Store all into the open chest (favourites stay)");
            Line(sb, pad, "hold Left Alt", "hold {Y}", "Item details in tooltips");
            Line(sb, pad, "-", "left stick", "Move the cursor in the inventory (the D-pad is the quick-stack buttons above)");

            Section(sb, "Extra slots");
            // The keyboard text is printed as written; only the controller column goes through the
            // token replacement.
            Line(sb, pad, "L ; '", "{DL} / {DR}, then {DU}", "Quick slots 1-3 (meads), unlocked by the Swamp key, Wishbone and Dragon tear (the hotbar cursor runs on into the extra slots; D-pad up uses)");
            Line(sb, pad, ", . /", "{DL} / {DR}, then {DU}", "Food slots 1-3");
            Line(sb, pad, "[ ] \\", "{DL} / {DR}, then {DU}", "Ammo slots 1-3");

            Section(sb, "Bow");
            Line(sb, pad, "right mouse", null, "Zoom while drawing");
            Line(sb, pad, "E", "{LT}", "Cancel the draw");
            Line(sb, pad, "Left Alt + 1 / 2 / 3", null, "Pick an arrow from the quiver (controller: equip the arrows in the inventory)");

            Section(sb, "Building");
            // With pad true, "{LT} + {X}" becomes "$KEY_AltKeys + $KEY_ButtonX"; otherwise it
            // becomes "LT + X".
            Line(sb, pad, "J", "{LT} + {X}", "World grid on/off (pieces, seeds and saplings snap to it; controller: with a hammer, hoe or cultivator out) (ZalneNex Extras)");
            Line(sb, pad, "Shift + scroll", "{LT} + right stick left/right", "Size of the hoe's Water and Level tools (Water 2x2 / 4x4 / 8x8, Level 2x2 / 4x4 / 8x8; starts at 2x2) and the radius of the round terrain tools (AdvancedTerrainModifiers' radius: Raise ground, Level ground, round paths, Smooth (round), Cultivate; controller 0.5 m a step). Square tools: next line. Stick right = bigger");
            Line(sb, pad, "Shift + scroll", "{LT} + right stick left/right", "With a square hoe tool (Pathen, Paved road, Paved road (path), Smooth, Reset, Restore ground): 1x1 / 2x2 / 4x4 / 8x8 on the 1 m grid (starts at 1x1, then keeps your size until you quit)");
            Line(sb, pad, "scroll", "{LT} + right stick up/down", "With the hoe's Water or Level tool: the water surface / the levelling height (0.25 m steps)");
            Line(sb, pad, "Shift + click", "hold {LB} + {RT}", "Level / Paved road (square): level to the spot you point at instead of your feet");
            Line(sb, pad, "Level ground", null, "Raising more than 0.25 m uses stone; cutting more than 0.25 m into the world's own ground gives 1/4 of a pickaxe's stone");
            Line(sb, pad, "Reset ground", null, "1x1 is free; 2x2 and bigger use stone for holes, like Restore ground");
            Line(sb, pad, "Ctrl + scroll", "{LT} + {DL} / {DR}", "Hoe / cultivator brush sharpness, 5% a press (every hoe tool starts at 50% and remembers yours; controller: with a smooth or raise tool out)");
            Line(sb, pad, "Hammer middle-click", "{RB}", "Remove a piece, including a water pool");
            Line(sb, pad, "Hammer repair swing", "{RT}", "Also sweeps snow off a roof piece");

            Section(sb, "Chests and stations");
            Line(sb, pad, "Shift + E", "{LB} + {A}", "Rename a chest (holster your weapons first: R | right stick click)");
            Line(sb, pad, "Left Shift while filling", "{LB} + {A}", "Pull all fuel or ore for a smelter, kiln or fire from nearby chests");
            Line(sb, pad, "Left Alt + O", null, "Stop / resume crafting and refuelling from nearby chests (just for you)");

            Section(sb, "Lightkeeper and Hearth Marks (look at one)");
            Line(sb, pad, "Alt + E", "{LT} + {A}", "Lightkeeper: lights on/off. Hearth Mark: show / hide its area");
            Line(sb, pad, "Ctrl + E", "{LT} + {X}", "Lightkeeper: auto-fuel on/off. Hearth Mark: message cooldown");
            Line(sb, pad, "+ / -", "{LT} + {DL} / {DR}", "Lightkeeper / Hearth Mark range");
            Line(sb, pad, "Shift + E", "{LB} + {A}", "Hearth Mark: on/off");
            Line(sb, pad, "Ctrl + E on a fire", "{LT} + {A}", "The fire obeys / ignores its Lightkeeper");

            Section(sb, "Stands");
            Line(sb, pad, "E", "{A}", "Open an armor or item stand like a chest");
            Line(sb, pad, "Y", "{LB} + {A}", "At an armor stand: swap your armor with its armor");
            Line(sb, pad, "Left Alt + take", "{LB} + {A}", "At an item stand: take a single item");

            Section(sb, "Map");
            Line(sb, pad, "Left Shift + right-click", null, "Pin what you are looking at");

            Section(sb, "Weapons");
            Line(sb, pad, "Left Shift + R", null, "Put what you hold on your back: that is your back set (it goes on your back at once)");
            Line(sb, pad, "tap R", null, "Swap your hands and your back set (no back set picked: R works as always)");
            Line(sb, pad, "hold R (0.4 s)", null, "Hide / show your weapons and shield, as in the plain game");

            Section(sb, "Farming");
            Line(sb, pad, "hold Left Shift + click", null, "Black metal cultivator: plant a 4x4 block (with or without the J grid)");

            Section(sb, "Blueprints (PlanBuild)");
            Line(sb, pad, "N", null, "Mirror the blueprint you are placing");
            Line(sb, pad, "End", null, "Open / close the blueprint marketplace (your saved blueprints)");
            // Build does not localise anything; the $KEY_ tokens stay in the returned text as
            // written.
            return sb.ToString();
        }

        static void Section(StringBuilder sb, string name)
        {
            // The previous line already ends in '\n', so this leading newline leaves a blank line
            // before each section title.
            sb.Append("\n<color=orange>").Append(name).Append("</color>\n");
        }

        static void Line(StringBuilder sb, bool pad, string key, string padKeys, string what)
        {
            // For example, Line(sb, false, "J", "{LT} + {X}", "World grid") appends "<b>J</b> |
            // <b>LT + X</b>: World grid" and a newline.
            sb.Append("<b>").Append(key)
              .Append("</b> | <b>").Append(padKeys == null ? "-" : Buttons(padKeys, pad))
              .Append("</b>: ").Append(what).Append('\n');
        }

        // Controller tokens: the game's own glyph keys when a pad is active, plain names otherwise.
        static string Buttons(string s, bool pad)
        {
            // Rows are applied in array order and each replaces every occurrence of its token.
            // Every token is braced, so none is part of another, and text that matches no token is
            // left as it is.
            foreach (var b in s_buttons)
                s = s.Replace(b[0], pad ? b[1] : b[2]);
            return s;
        }

        /// <summary>
        /// Each row holds the token, the glyph key used with a pad, and the plain name used without
        /// one.
        /// </summary>
        static readonly string[][] s_buttons =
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
    }

    [HarmonyPatch(typeof(TextsDialog), "UpdateTextsList")]
    static class TextsDialog_UpdateTextsList_Controls
    {
        /// <summary>
        /// Limits the warning to the first failure; later calls fail silently.
        /// </summary>
        static bool s_warned;

        static void Postfix(TextsDialog __instance)
        {
            try
            {
                // m_texts is read by reflection. A missing field or list ends the postfix without
                // changes.
                var texts = s_texts != null ? s_texts.GetValue(__instance) as List<TextsDialog.TextInfo> : null;
                if (texts == null) return;
                // If the topic is already present, the list is left alone, so repeated updates
                // never add the page twice.
                foreach (var t in texts)
                    if (t != null && t.m_topic == ControlsPage.Topic) return;
                // Inserted at index min(2, count): an empty list gets it at 0, a one-item list at
                // 1, and a five-item list at 2.
                texts.Insert(System.Math.Min(2, texts.Count),
                    new TextsDialog.TextInfo(ControlsPage.Topic, ControlsPage.Build(ZInput.IsGamepadActive())));
            }
            catch (System.Exception e)
            {
                if (!s_warned)
                {
                    s_warned = true;
                    // Only the exception message is logged, and the dialog keeps its list without
                    // the page.
                    QualityOfLifePlugin.Log.LogWarning("Compendium controls page not added: " + e.Message);
                }
            }
        }

        static readonly System.Reflection.FieldInfo s_texts =
            AccessTools.Field(typeof(TextsDialog), "m_texts");
    }
}
