/*
 * Exercises the game's Settings controls page with a throwaway Settings component on a new
 * GameObject, using the first KeyBindings row and its config entry. The steps run in this order:
 * listing, Back, OK, then Reset followed by OK. Initialize is called again before each later step
 * to reload the page from the config. The entry's serialized value is saved first and written back
 * in finally, and the GameObject is destroyed, so the config ends as it started.
 */
using System;
using System.Collections;
using BepInEx.Configuration;
using UnityEngine;

namespace CalvaTec
{
    // Self-test "keybinds": the game's controls page lists the pack's keys with their bindings;
    // OK writes an edit to the plugin's config, Back drops it, and Reset brings the shipped key.
    internal static class KeyBindsTest
    {
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            // Only the first row is exercised, and Rows[0] throws if Rows is empty.
            KeyRowDef row = KeyBindings.Rows[0];
            ConfigEntry<KeyboardShortcut> e = KeyBindings.Entry(row);
            if (e == null) { skip("keybinds", "the plugin of " + row.Id + " (" + row.Guid + ") has not bound its keys"); yield break; }
            string saved = e.GetSerializedValue();
            var go = new GameObject("keybinds_settings");
            Settings s = go.AddComponent<Settings>();
            try
            {
                s.Initialize();
                // The listed binding must equal the entry's serialized text exactly, not just
                // display the same.
                Settings.KeySetting listed = s.m_keys.Find(k => k.m_keyName == row.Id);
                check("keybinds: the controls page lists " + row.Id + " with its binding", listed != null && listed.m_keys == saved,
                    listed != null ? "'" + listed.m_label + "' = " + listed.m_keys : "not listed");
                s.SetKeys(row.Id, "F7");
                s.Back();
                // After Back, the entry must still hold the saved value, and the row must be gone
                // from m_keys entirely.
                check("keybinds: Back drops the edit", e.GetSerializedValue() == saved && s.m_keys.Find(k => k.m_keyName == row.Id) == null, e.GetSerializedValue());
                // One frame passes before the page is rebuilt for the OK step.
                yield return null;
                s.Initialize();
                s.SetKeys(row.Id, "F7");
                s.Ok();
                check("keybinds: OK writes the edit to the config entry", KeyBindings.Display(e.Value) == "F7", KeyBindings.Display(e.Value));
                s.Initialize();
                s.Reset();
                s.Ok();
                // The comparison uses KeyboardShortcut.Equals against DefaultValue, not the
                // display text.
                check("keybinds: Reset and OK bring back the shipped key", e.Value.Equals(e.DefaultValue), KeyBindings.Display(e.Value));
            }
            finally
            {
                e.SetSerializedValue(saved);
                UnityEngine.Object.Destroy(go);
            }
        }
    }
}
