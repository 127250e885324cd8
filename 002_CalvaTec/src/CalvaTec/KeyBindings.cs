using System;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // The pack's rebindable keys: rows in the game's Settings > Controls (section "ZalneNex", under
    // the game's own keys) over the config entries that hold them, and the current binding of an
    // action id for the compendium's controls page.
    internal static class KeyBindings
    {
        internal const string Pack = "ZalneNex";

        // Action ids the controls page asks for, each on its config entry.
        internal static readonly KeyRowDef[] Rows =
        {
            new KeyRowDef { Id = "qol.weaponswap", Label = "Weapon sets: tap to swap, hold to hide", Guid = "zalnenex.qualityoflife", Section = "Keys", Key = "WeaponSetSwap", Pack = Pack, Main = true, Hold = true },
            new KeyRowDef { Id = "qol.weaponpick", Label = "Weapon sets: make your hands the back set", Guid = "zalnenex.qualityoflife", Section = "Keys", Key = "WeaponSetPick", Pack = Pack, Main = true },
        };

        internal static KeyRowDef Row(string id)
        {
            foreach (KeyRowDef r in Rows) if (r.Id == id) return r;
            return null;
        }

        // The row's entry, while its plugin is loaded and has bound it.
        internal static ConfigEntry<KeyboardShortcut> Entry(KeyRowDef r)
        {
            PluginInfo info;
            ConfigEntry<KeyboardShortcut> e;
            if (r == null || !Chainloader.PluginInfos.TryGetValue(r.Guid, out info) || info == null || info.Instance == null) return null;
            return info.Instance.Config.TryGetEntry(r.Section, r.Key, out e) ? e : null;
        }

        // "Left Shift + R": modifiers first, as the game writes its own keys; "" for no key.
        internal static string Display(KeyboardShortcut k)
        {
            if (k.MainKey == KeyCode.None) return "";
            var b = new StringBuilder();
            foreach (KeyCode m in k.Modifiers) b.Append(Name(m)).Append(" + ");
            return b.Append(Name(k.MainKey)).ToString();
        }

        private static string Name(KeyCode k)
        {
            string s = k.ToString();
            if (s.StartsWith("Alpha", StringComparison.Ordinal) && s.Length == 6) return s.Substring(5);
            // "LeftShift" reads "Left Shift".
            var b = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (i > 0 && char.IsUpper(s[i]) && char.IsLower(s[i - 1])) b.Append(' ');
                b.Append(s[i]);
            }
            return b.ToString();
        }

        // The player's binding for the action, or the shipped key when the pack does not hold it.
        internal static string Current(string id, string shipped)
        {
            try
            {
                ConfigEntry<KeyboardShortcut> e = Entry(Row(id));
                string n = e != null ? Display(e.Value) : "";
                return n.Length > 0 ? n : shipped;
            }
            catch (Exception ex) { PrireTo.Quiet.Once("KeyBindings: " + id, ex); return shipped; }
        }

        internal static bool IsOurs(Settings.KeySetting k) { return k != null && Row(k.m_keyName) != null; }

        // Settings opened: the pack's rows go under the game's keys, holding the current bindings.
        internal static void AddRows(Settings s)
        {
            s.m_keys.RemoveAll(IsOurs);
            foreach (KeyRowDef r in Rows)
            {
                ConfigEntry<KeyboardShortcut> e = Entry(r);
                if (e != null) s.m_keys.Add(new Settings.KeySetting { m_keyName = r.Id, m_label = r.Pack + ": " + r.Label, m_keys = e.GetSerializedValue() });
            }
        }

        // OK: the edited rows are written to their config entries (and so to the .cfg file).
        internal static void Save(Settings s)
        {
            foreach (Settings.KeySetting k in s.m_keys)
            {
                ConfigEntry<KeyboardShortcut> e = IsOurs(k) ? Entry(Row(k.m_keyName)) : null;
                if (e == null) continue;
                try { e.SetSerializedValue(k.m_keys); }
                catch (Exception ex) { PrireTo.Quiet.Once("KeyBindings: save " + k.m_keyName, ex); }
            }
        }

        // Back or leaving for the main menu: the edits are dropped with the rows.
        internal static void Drop(Settings s) { s.m_keys.RemoveAll(IsOurs); }

        // Reset: the rows go back to the shipped keys, kept only if OK follows.
        internal static void Defaults(Settings s)
        {
            foreach (Settings.KeySetting k in s.m_keys)
            {
                ConfigEntry<KeyboardShortcut> e = IsOurs(k) ? Entry(Row(k.m_keyName)) : null;
                if (e != null) k.m_keys = TomlTypeConverter.ConvertToString(e.DefaultValue, typeof(KeyboardShortcut));
            }
        }
    }

    [HarmonyPatch(typeof(Settings), "Initialize")]
    internal static class KeyBindings_Initialize
    {
        private static void Postfix(Settings __instance)
        {
            try { KeyBindings.AddRows(__instance); }
            catch (Exception e) { PrireTo.Quiet.Once("KeyBindings: rows", e); }
        }
    }

    [HarmonyPatch(typeof(Settings), "Ok")]
    internal static class KeyBindings_Ok
    {
        private static void Prefix(Settings __instance)
        {
            try { KeyBindings.Save(__instance); KeyBindings.Drop(__instance); }
            catch (Exception e) { PrireTo.Quiet.Once("KeyBindings: OK", e); }
        }
    }

    [HarmonyPatch(typeof(Settings), "Back")]
    internal static class KeyBindings_Back
    {
        private static void Prefix(Settings __instance)
        {
            try { KeyBindings.Drop(__instance); }
            catch (Exception e) { PrireTo.Quiet.Once("KeyBindings: back", e); }
        }
    }

    [HarmonyPatch(typeof(Settings), "Reset")]
    internal static class KeyBindings_Reset
    {
        private static void Postfix(Settings __instance)
        {
            try { KeyBindings.Defaults(__instance); }
            catch (Exception e) { PrireTo.Quiet.Once("KeyBindings: reset", e); }
        }
    }

    [HarmonyPatch(typeof(Settings), "MainMenu")]
    internal static class KeyBindings_MainMenu
    {
        private static void Prefix(Settings __instance)
        {
            try { KeyBindings.Drop(__instance); }
            catch (Exception e) { PrireTo.Quiet.Once("KeyBindings: main menu", e); }
        }
    }
}
