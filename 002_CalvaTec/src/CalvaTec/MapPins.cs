/*
 * Handles two map-pin features. For dedupe, a Harmony prefix copies the pin list before
 * AddSharedMapData, and the postfix removes only pins added by that read that repeat an older pin
 * with the same type, the same trimmed lowercase name and within range. For the switches, the
 * large map gets two Toggles whose per-PC state is read lazily from a text file on first use.
 * After each UpdatePins the switches are built once and the hide pass runs. Set writes the file
 * and calls UpdatePins again, so the hide pass re-runs with the new choice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CalvaTec
{
    // pin_dedupe - a table read adds no other player's pin when a pin with the same icon and the same name
    // (trimmed, any case) is already on the map within pin_dedupe_range_m (0 = anywhere).
    internal static class MapPinDedupe
    {
        // -1 = [qol] pin_dedupe; 0 / 1 = forced off / on by a test.
        internal static int Force = -1;

        internal static bool On() { return Force >= 0 ? Force == 1 : PrireTo.BalanceExtra.Flag("qol", "pin_dedupe", true); }

        /// <summary>
        /// A negative config value is clamped to 0, which Repeats treats as no distance limit.
        /// </summary>
        internal static float Range() { return Mathf.Max(0f, PrireTo.BalanceExtra.Num("qol", "pin_dedupe_range_m", 25f)); }

        internal static string Key(string name) { return (name ?? "").Trim().ToLowerInvariant(); }

        // The pin repeats one already on the map: same icon, same name, within range.
        internal static bool Repeats(Minimap.PinData pin, IEnumerable<Minimap.PinData> before, float range)
        {
            string key = Key(pin.m_name);
            // Pins with no name, or only spaces, are never treated as repeats.
            if (key.Length == 0) return false;
            foreach (Minimap.PinData old in before)
            {
                // The pin itself is skipped, so before may contain it.
                if (old == null || old == pin || old.m_type != pin.m_type || Key(old.m_name) != key) continue;
                // Distance ignores height. With range 25, an old pin at x0 z0 and a new one at x20
                // z15 are 25 apart, so the new pin counts as a repeat.
                if (range <= 0f || Utils.DistanceXZ(old.m_pos, pin.m_pos) <= range) return true;
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(Minimap), "AddSharedMapData")]
    internal static class Minimap_AddSharedMapData_NoPins
    {
        private static void Prefix(Minimap __instance, out List<Minimap.PinData> __state)
        {
            // A null state tells the postfix the feature was off. The list is copied so the
            // snapshot is unaffected by what the original method adds.
            __state = __instance != null && MapPinDedupe.On() ? new List<Minimap.PinData>(__instance.m_pins) : null;
        }

        // Only pins this read added are dropped; nothing already on the map is touched.
        private static void Postfix(Minimap __instance, List<Minimap.PinData> __state)
        {
            if (__state == null) return;
            try
            {
                float range = MapPinDedupe.Range();
                var known = new HashSet<Minimap.PinData>(__state);
                // The loop walks a copy because RemovePin changes m_pins.
                foreach (Minimap.PinData pin in new List<Minimap.PinData>(__instance.m_pins))
                {
                    // New pins are compared only with the snapshot, so two matching pins that
                    // arrive in the same read both stay.
                    if (pin != null && !known.Contains(pin) && MapPinDedupe.Repeats(pin, __state, range)) __instance.RemovePin(pin);
                }
            }
            catch (Exception ex) { PrireTo.Quiet.Once("MapPins: dedupe", ex); }
        }
    }

    // pin_toggles - "Shared pins" and "Labels" switches on the big map, each player's own, saved in
    // BepInEx/config/ZalneNex.mappins.txt (first time: shared pins on, labels off).
    internal static class MapPinUi
    {
        private static bool s_loaded;
        /// <summary>
        /// Shared pins on and labels off until a file is read.
        /// </summary>
        private static bool s_shared = true, s_labels;
        private static Toggle s_sharedSwitch, s_labelsSwitch;

        internal static bool Enabled() { return PrireTo.BalanceExtra.Flag("qol", "pin_toggles", true); }

        internal static bool SharedPins { get { Ensure(); return s_shared; } }
        internal static bool Labels { get { Ensure(); return s_labels; } }

        private static string FilePath { get { return Path.Combine(Paths.ConfigPath, "ZalneNex.mappins.txt"); } }

        private static void Ensure()
        {
            if (s_loaded) return;
            s_loaded = true;
            // The defaults are kept when there is no file or it cannot be read.
            if (ReadFile(out bool shared, out bool labels)) { s_shared = shared; s_labels = labels; }
        }

        internal static bool ReadFile(out bool shared, out bool labels)
        {
            shared = true;
            labels = false;
            try
            {
                if (!File.Exists(FilePath)) return false;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    string[] kv = line.Split('=');
                    if (kv.Length != 2) continue;
                    // Only "true" in any case switches a key on, and unknown keys are ignored. A
                    // key missing from the file keeps its default.
                    bool on = kv[1].Trim().ToLowerInvariant() == "true";
                    if (kv[0].Trim() == "shared_pins") shared = on;
                    else if (kv[0].Trim() == "labels") labels = on;
                }
                return true;
            }
            catch (Exception ex) { PrireTo.Quiet.Once("MapPins: read " + FilePath, ex); return false; }
        }

        internal static void Set(bool shared, bool labels)
        {
            // Marking loaded here stops a later Ensure from replacing the new choice with the
            // file's contents.
            s_loaded = true;
            s_shared = shared;
            s_labels = labels;
            // WithoutNotify keeps the switch from firing its listener back into Set.
            if (s_sharedSwitch != null) s_sharedSwitch.SetIsOnWithoutNotify(shared);
            if (s_labelsSwitch != null) s_labelsSwitch.SetIsOnWithoutNotify(labels);
            try { File.WriteAllText(FilePath, "# ZalneNex map pin switches (this PC only)\nshared_pins = " + (shared ? "true" : "false") + "\nlabels = " + (labels ? "true" : "false") + "\n"); }
            catch (Exception ex) { PrireTo.Quiet.Once("MapPins: write " + FilePath, ex); }
            RequestUpdate(Minimap.instance);
        }

        internal static bool SwitchesBuilt() { return s_sharedSwitch != null && s_labelsSwitch != null; }

        internal static bool IconShown(Minimap.PinData pin)
        {
            return pin != null && pin.m_uiElement != null && pin.m_uiElement.gameObject.activeInHierarchy;
        }

        internal static bool NameDrawn(Minimap.PinData pin)
        {
            return pin != null && pin.m_NamePinData != null && pin.m_NamePinData.PinNameGameObject != null
                && pin.m_NamePinData.PinNameGameObject.activeInHierarchy;
        }

        internal static void RequestUpdate(Minimap m)
        {
            if (m != null) m.UpdatePins();
        }

        // The two switches on the big map, made once.
        internal static void Build(Minimap m)
        {
            // Building waits until the large map root exists, then happens only once.
            if (SwitchesBuilt() || m.m_largeRoot == null) return;
            // Each switch keeps the other's current value when it changes.
            s_sharedSwitch = Switch(m, "ZalneNexSharedPins", SharedPins, on => Set(on, Labels));
            s_labelsSwitch = Switch(m, "ZalneNexLabels", Labels, on => Set(SharedPins, on));
        }

        private static Toggle Switch(Minimap m, string name, bool on, Action<bool> changed)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(m.m_largeRoot.transform, false);
            Toggle t = go.AddComponent<Toggle>();
            t.SetIsOnWithoutNotify(on);
            t.onValueChanged.AddListener(v => changed(v));
            return t;
        }

        // Hides other players' pins when Shared pins is off, and every name when Labels is off.
        internal static void Apply(Minimap m)
        {
            // Both settings are read once for the whole pass.
            bool shared = SharedPins, labels = Labels;
            foreach (Minimap.PinData pin in m.m_pins)
            {
                if (pin == null) continue;
                // A pin with a nonzero owner ID is treated as another player's pin.
                bool hide = !shared && pin.m_ownerID != 0L;
                if (hide && pin.m_uiElement != null) pin.m_uiElement.gameObject.SetActive(false);
                // The pass only ever hides icons and names and never turns them back on.
                if ((hide || !labels) && pin.m_NamePinData != null && pin.m_NamePinData.PinNameGameObject != null)
                    pin.m_NamePinData.PinNameGameObject.SetActive(false);
            }
        }
    }

    [HarmonyPatch(typeof(Minimap), "UpdatePins")]
    internal static class Minimap_UpdatePins_PinSwitches
    {
        private static void Postfix(Minimap __instance)
        {
            if (__instance == null || !MapPinUi.Enabled()) return;
            try
            {
                MapPinUi.Build(__instance);
                MapPinUi.Apply(__instance);
            }
            catch (Exception ex) { PrireTo.Quiet.Once("MapPins: switches", ex); }
        }
    }
}
