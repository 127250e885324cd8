/*
 * Adds gamepad combos for optional fire-controller, light-enabler and hearth-mark components from
 * another mod, and makes the pad's alt-interact count as another mod's fill-all shortcut. Every
 * foreign type and member is found by reflection, so each piece switches itself off when its
 * target is missing. BalrondPad resolves its members once, and three patches call into it: the
 * Interact prefix handles LT+Use, the Update postfix handles LT+X and LT+d-pad, and the minimap
 * prefix clears the zoom buttons when the d-pad is claimed. A hover-text postfix rewrites keyboard
 * chords into pad glyphs. The fill-all pair either upgrades IsKeyHeld's answer or splices
 * AzuFillAll.OrPad after a GetKey read.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using PrireTo;
using CalvaTec;

namespace AlbeVo
{
    // Balrond's Lightkeeper fire controller, its fire enabler and the Hearth Mark,
    // all reached by reflection so the pad layer works with or without that mod.
    internal static class BalrondPad
    {
        /// <summary>
        /// Set before any lookup runs, so Init's body runs once and is not retried even if a lookup
        /// throws; members that were not resolved by then stay null.
        /// </summary>
        private static bool s_init;

        private static Type s_fire, s_enabler, s_mark;
        private static MethodInfo s_lkLights, s_lkFuel, s_lkRadius;
        private static MethodInfo s_enIgnored, s_enSetIgnored;
        private static MethodInfo s_mkValid, s_mkMarker, s_mkCooldown, s_mkRadius;
        private static FieldInfo  f_mkWard;

        /// <summary>
        /// True when the fire-controller or mark type exists; the enabler type alone does not
        /// count, so the Update postfix ignores LT combos in that case.
        /// </summary>
        internal static bool Present { get { Init(); return s_fire != null || s_mark != null; } }

        private static void Init()
        {
            if (s_init) return;
            s_init = true;

            // TypeByName gives null when the type is not loaded, and every later use checks for
            // that null before touching the type's members.
            s_fire    = AccessTools.TypeByName("LightController.FireController");
            s_enabler = AccessTools.TypeByName("LightController.LightEnabler");
            s_mark    = AccessTools.TypeByName("BalrondHearthMark");

            if (s_fire != null)
            {
                s_lkLights = AccessTools.Method(s_fire, "ToggleNetworkFromUser", new[] { typeof(Humanoid) });
                s_lkFuel   = AccessTools.Method(s_fire, "ToggleNetworkAutoFuelFromUser", new[] { typeof(Humanoid) });
                s_lkRadius = AccessTools.Method(s_fire, "ChangeRadius", new[] { typeof(float) });
            }
            if (s_enabler != null)
            {
                s_enIgnored    = AccessTools.Method(s_enabler, "IsIgnored");
                s_enSetIgnored = AccessTools.Method(s_enabler, "SetIgnored", new[] { typeof(bool) });
            }
            if (s_mark != null)
            {
                s_mkValid    = AccessTools.Method(s_mark, "IsValid");
                s_mkMarker   = AccessTools.Method(s_mark, "ToggleAreaMarkerVisible", new[] { typeof(Humanoid) });
                s_mkCooldown = AccessTools.Method(s_mark, "RequestMessageCooldownInput");
                s_mkRadius   = AccessTools.Method(s_mark, "ChangeRadius", new[] { typeof(float) });
                f_mkWard     = AccessTools.Field(s_mark, "m_requireWardAccess");
            }

            // Warns once when a type exists but any of its members failed to resolve; the matching
            // action is then skipped by the null checks in LtUse, LtX and Range.
            if ((s_fire != null && (s_lkLights == null || s_lkFuel == null || s_lkRadius == null)) ||
                (s_enabler != null && (s_enIgnored == null || s_enSetIgnored == null)) ||
                (s_mark != null && (s_mkValid == null || s_mkMarker == null || s_mkCooldown == null || s_mkRadius == null || f_mkWard == null)))
                Quiet.Once("Pad: Balrond Lightkeeper / Hearth Marks changed - some controller actions are off", new MissingMethodException("Balrond", "Lightkeeper/HearthMark"));
        }

        internal static Component Lightkeeper(GameObject go)
        {
            Init();
            // GetComponentInParent also searches the parents, so hovering a child collider of the
            // piece still finds the controller.
            return go == null || s_fire == null ? null : go.GetComponentInParent(s_fire);
        }

        internal static Component Mark(GameObject go)
        {
            Init();
            return go == null || s_mark == null ? null : go.GetComponentInParent(s_mark);
        }

        internal static Component FireEnabler(GameObject go)
        {
            Init();
            if (go == null || s_enabler == null) return null;
            // The enabler is looked for only on the Fireplace's own object, not on its parents.
            Fireplace fp = go.GetComponentInParent<Fireplace>();
            return fp == null ? null : fp.GetComponent(s_enabler);
        }

        internal static bool HasRange(GameObject go)
        {
            // Used by the minimap prefix to decide whether LT+d-pad belongs to Range on the
            // hovered object.
            return Lightkeeper(go) != null || Mark(go) != null;
        }

        // LT+Use (run from Player_Interact_PadCombos). Returns false when the hovered
        // object is none of Balrond's pieces.
        internal static bool LtUse(Player p, GameObject go)
        {
            // Tried in a fixed order of fire controller, then mark, then enabler; the first
            // component found returns true even when access is refused, so the Interact prefix
            // still skips the vanilla interaction. For example, a mark whose MarkAllowed check
            // fails returns true and does nothing.
            Component fire = Lightkeeper(go);
            if (fire != null && s_lkLights != null)
            {
                s_lkLights.Invoke(fire, new object[] { p });
                return true;
            }
            Component mark = Mark(go);
            if (mark != null && s_mkMarker != null)
            {
                if (MarkAllowed(mark, true))
                    s_mkMarker.Invoke(mark, new object[] { p });
                return true;
            }
            Component enabler = FireEnabler(go);
            if (enabler != null && s_enIgnored != null && s_enSetIgnored != null)
            {
                // Refused access returns true rather than false, so no vanilla interaction falls
                // through; passing true lets CheckAccess flash its feedback.
                if (!global::PrivateArea.CheckAccess(enabler.transform.position, 0f, true)) return true;
                // IsIgnored is read and negated, so on is true when the fire is now ignored, and
                // that choice picks the message key.
                bool on = !(bool)s_enIgnored.Invoke(enabler, null);
                s_enSetIgnored.Invoke(enabler, new object[] { on });
                p.Message(MessageHud.MessageType.Center, on ? "$tag_lightkeeper_fire_msg_ignored_bal" : "$tag_lightkeeper_fire_msg_obey_bal");
                return true;
            }
            return false;
        }

        // LT+X (run from Player_Update_PadCombos)
        internal static void LtX(Player p, GameObject go)
        {
            // The fuel toggle runs on a fire controller without an area check; the mark's cooldown
            // request runs only when MarkAllowed passes.
            Component fire = Lightkeeper(go);
            if (fire != null && s_lkFuel != null)
            {
                s_lkFuel.Invoke(fire, new object[] { p });
                return;
            }
            Component mark = Mark(go);
            if (mark != null && s_mkCooldown != null && MarkAllowed(mark, true))
                s_mkCooldown.Invoke(mark, null);
        }

        /// <summary>
        /// dir is cast to float unchanged, so a caller's 1 becomes 1f; CheckAccess gets false for
        /// its flash argument on both paths.
        /// </summary>
        internal static void Range(GameObject go, int dir)
        {
            Component fire = Lightkeeper(go);
            if (fire != null && s_lkRadius != null)
            {
                if (!global::PrivateArea.CheckAccess(fire.transform.position, 0f, false)) return;
                s_lkRadius.Invoke(fire, new object[] { (float)dir });
                return;
            }
            Component mark = Mark(go);
            if (mark != null && s_mkRadius != null && MarkAllowed(mark, false))
                s_mkRadius.Invoke(mark, new object[] { (float)dir });
        }

        /// <summary>
        /// An invalid mark is refused. When the ward field is missing, ward access is assumed to be
        /// required; a mark whose flag is false is allowed without any area check.
        /// </summary>
        private static bool MarkAllowed(Component c, bool flash)
        {
            if (s_mkValid != null && !(bool)s_mkValid.Invoke(c, null)) return false;
            bool ward = f_mkWard == null ? true : (bool)f_mkWard.GetValue(c);
            return !ward || global::PrivateArea.CheckAccess(c.transform.position, 0f, flash);
        }
    }

    [HarmonyPatch(typeof(Player), "Interact"), HarmonyPriority(800)]
    internal static class Player_Interact_PadCombos
    {
        /// <summary>
        /// May be null when the field is absent, in which case the timestamp write is skipped.
        /// </summary>
        private static readonly FieldInfo f_lastInteract = AccessTools.Field(typeof(Player), "m_lastHoverInteractTime");

        /// <summary>
        /// Falls back to vanilla when __1 is true, when nothing is hovered, for any player but the
        /// local one, when the pad is inactive, or during an attack or dodge.
        /// </summary>
        private static bool Prefix(Player __instance, GameObject __0, bool __1, bool __2)
        {
            try
            {
                if (__1 || __0 == null || __instance == null || __instance != Player.m_localPlayer || !Pad.Active()) return true;
                if (__instance.InAttack() || __instance.InDodge()) return true;

                // With LT held only LtUse is tried; otherwise PadSwap is tried only when __2 is
                // true. Any false result lets Interact run normally.
                bool done = Pad.LtHeld()
                    ? BalrondPad.LtUse(__instance, __0)
                    : __2 && RunicLink.PadSwap(__0, __instance);
                if (!done) { return true; }

                // Returning false skips Interact, so the player's last-hover-interact time is
                // written here instead.
                if (f_lastInteract != null) f_lastInteract.SetValue(__instance, Time.time);
                return false;
            }
            catch (Exception e) { Quiet.Once("PadControls: Player_Interact_PadCombos.Prefix", e); }
            // Reached only after an exception, so a failing combo falls back to the normal
            // interaction.
            return true;
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class Player_Update_PadCombos
    {
        private static void Postfix(Player __instance)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || !Pad.LtHeld()) return;
                // The cheap checks on the local player and LT come first; BalrondPad.Present is
                // checked last, and its first read triggers the reflection lookups.
                if (__instance.InPlaceMode() || __instance.IsDead() || !Pad.GameInputFree() || !BalrondPad.Present) return;

                GameObject target = __instance.GetHoverObject();
                if (target == null) return;

                // LT+X and the d-pad are read independently, so both actions can run in the same
                // frame.
                if (Pad.LtX_Down()) BalrondPad.LtX(__instance, target);
                int dir = Pad.LtDpad(); if (dir != 0) BalrondPad.Range(target, dir);
            }
            catch (Exception e) { Quiet.Once("PadControls: Player_Update_PadCombos.Postfix", e); }
        }
    }

    // While a held LT drives one of the combos, the minimap zoom buttons are cleared
    // so the d-pad does not also zoom the map.
    [HarmonyPatch(typeof(Minimap), "UpdateMap")]
    internal static class Minimap_UpdateMap_PadCombos
    {
        private static void Prefix()
        {
            try
            {
                // Nothing is claimed when LT is up or when the full map is open.
                if (!Pad.LtHeld() || Minimap.IsOpen()) return;
                Player lp = Player.m_localPlayer;
                if (lp == null) return;
                // In place mode the hoe-sharpness tool decides whether the d-pad is taken;
                // otherwise the hovered object decides, through HasRange.
                bool claimed = lp.InPlaceMode()
                    ? AlbeVik.Player_Update_HoeSharpness.PadSharpnessTool(lp)
                    : BalrondPad.HasRange(lp.GetHoverObject());
                if (!claimed) return;
                // Clearing both zoom buttons before UpdateMap reads them keeps a d-pad press from
                // zooming the minimap while it drives Range.
                ZInput.ResetButtonStatus("JoyMiniMapZoomIn");
                ZInput.ResetButtonStatus("JoyMiniMapZoomOut");
            }
            catch (Exception e) { Quiet.Once("PadControls: Minimap_UpdateMap_PadCombos.Prefix", e); }
        }
    }

    // Rewrites the keyboard chords in the hover text of Balrond's pieces into pad glyphs.
    [HarmonyPatch]
    internal static class BalrondHover_PadPrompts
    {
        /// <summary>
        /// Filled once by Prepare and copied out by TargetMethods; when it is empty, Prepare
        /// returns false and Harmony skips the class.
        /// </summary>
        private static readonly List<MethodBase> s_targets = new List<MethodBase>();
        private static Type s_fire;
        private static Type s_mark;
        private static bool s_built;

        private static bool Prepare()
        {
            // Prepare may be called more than once, so later calls reuse the cached list instead
            // of searching again.
            if (s_built) return s_targets.Count > 0;
            s_built = true;

            s_fire = AccessTools.TypeByName("LightController.FireController");
            s_mark = AccessTools.TypeByName("BalrondHearthMark");
            if (s_fire != null)
            {
                MethodInfo m = AccessTools.Method(s_fire, "GetHoverText", Type.EmptyTypes);
                if (m != null) s_targets.Add(m);
                // The Fireplace hover text is patched only when the fire-controller type exists,
                // because only then can an enabler line appear.
                m = AccessTools.Method(typeof(Fireplace), "GetHoverText", Type.EmptyTypes);
                if (m != null) s_targets.Add(m);
            }
            if (s_mark != null)
            {
                MethodInfo m = AccessTools.Method(s_mark, "GetHoverText", Type.EmptyTypes);
                if (m != null) s_targets.Add(m);
            }
            return s_targets.Count > 0;
        }

        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Returns a copy so Harmony's enumeration never works on the cached list itself.
            return new List<MethodBase>(s_targets);
        }

        /// <summary>
        /// Runs after other postfixes, so text added by them is rewritten as well.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(object __instance, ref string __result)
        {
            try
            {
                // Only rewrites text when the pad is active, the default input layout is in use
                // and localization is ready, since Glyphs goes through the key tokens.
                if (string.IsNullOrEmpty(__result) || !Pad.Active() || ZInput.InputLayout != InputLayout.Default || Localization.instance == null) return;

                string use  = Pad.Glyphs("$KEY_Use");
                string alt  = Pad.Glyphs("$KEY_AltKeys");
                // a fireplace only carries the enabler's Ctrl + Use line
                if (__instance is Fireplace)
                {
                    // Rewritten only when an enabler exists, which matches the enabler branch of
                    // LtUse.
                    if (BalrondPad.FireEnabler(((Fireplace)__instance).gameObject) != null)
                        __result = __result.Replace("Ctrl + " + use, alt + " + " + use);
                    return;
                }

                // Each chord is mapped to the combo that drives it: Alt+Use becomes LT+Use
                // (LtUse), Ctrl+Use becomes LT+X (LtX), Shift+Use becomes the alt-place button
                // plus Use, and + / - becomes LT plus d-pad left/right (Range). Every Replace
                // works on the result of the one before it.
                __result = __result
                    .Replace("Alt + " + use, alt + " + " + use)
                    .Replace("Ctrl + " + use, alt + " + " + Pad.Glyphs("$KEY_ButtonX"))
                    .Replace("Shift + " + use, Pad.Glyphs("$KEY_AltPlace") + " + " + use)
                    .Replace("+ / -", alt + " + " + Pad.Glyphs("$KEY_DPadLeft") + " / " + Pad.Glyphs("$KEY_DPadRight"));
            }
            catch (Exception e) { Quiet.Once("PadControls: BalrondHover_PadPrompts.Postfix", e); }
        }
    }

    // ---------------------------------------------------------------------
    // AzuCraftyBoxes' fill-all key: holding the pad's alt-interact counts as holding it.
    // ---------------------------------------------------------------------
    [HarmonyPatch]
    internal static class AzuFillAll_IsKeyHeld_Pad
    {
        private static MethodBase s_target;

        private static bool Prepare()
        {
            Type t = AccessTools.TypeByName("AzuCraftyBoxes.KeyboardExtensions");
            // The exact KeyboardShortcut overload is requested, so an IsKeyHeld with any other
            // signature is not patched.
            s_target = t == null ? null : AccessTools.Method(t, "IsKeyHeld", new[] { typeof(BepInEx.Configuration.KeyboardShortcut) });
            return s_target != null && AzuFillAll.Linked();
        }

        private static MethodBase TargetMethod() { return s_target; }

        private static void Postfix(BepInEx.Configuration.KeyboardShortcut __0, ref bool __result)
        {
            try
            {
                // Only turns a false into true, and only for the fill-all shortcut, so every other
                // key check keeps its own answer.
                if (!__result && Pad.AltInteractHeld() && AzuFillAll.IsFillAll(__0)) __result = true;
            }
            catch (Exception e) { Quiet.Once("PadControls: AzuFillAll_IsKeyHeld_Pad.Postfix", e); }
        }
    }

    [HarmonyPatch]
    internal static class AzuFillAll_Fireplace_Pad
    {
        private static MethodBase s_target;

        private static bool Prepare()
        {
            // Targets the other mod's own Harmony prefix for fireplace interaction and rewrites
            // its IL.
            Type t = AccessTools.TypeByName("AzuCraftyBoxes.Patches.FireplaceInteractPatch");
            s_target = t == null ? null : AccessTools.Method(t, "Prefix");
            return s_target != null && AzuFillAll.Linked();
        }

        private static MethodBase TargetMethod() { return s_target; }

        /// <summary>
        /// Every index is scanned, and the change is made only when the pattern appears exactly
        /// once; with zero or several matches the IL is returned as it was and a warning is logged.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> codes)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(codes);
            List<int> hits = new List<int>();
            for (int i = 0; i < list.Count; i++)
            {
                int end = MatchAt(list, i);
                if (end >= 0) hits.Add(end);
            }
            if (hits.Count != 1)
            {
                Quiet.Once("PadControls: AzuFillAll_Fireplace_Pad - AzuCraftyBoxes' fill-all key read found " + hits.Count + " times (need exactly 1); its fire prefix is left unchanged, fill-all at a fire stays keyboard-only",
                    new InvalidOperationException("fillAllModKey -> get_Value -> get_MainKey -> Input.GetKey matched " + hits.Count + " times"));
                return list;
            }
            // insert OrPad right after GetKey's bool
            list.Insert(hits[0] + 1, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(AzuFillAll), "OrPad")));
            return list;
        }

        // ldsfld fillAllModKey, get_Value, [0-2 local moves], get_MainKey, GetKey
        private static int MatchAt(List<CodeInstruction> l, int i)
        {
            FieldInfo fi = l[i].operand as FieldInfo;
            if (l[i].opcode != OpCodes.Ldsfld || fi == null || fi.Name != "fillAllModKey" ||
                fi.DeclaringType == null || fi.DeclaringType.FullName != "AzuCraftyBoxes.AzuCraftyBoxesPlugin") return -1;
            int j = i + 1;
            if (!IsCall(l, j, "get_Value", null)) return -1;
            j++;
            // Skips at most two local stores or address loads between get_Value and get_MainKey;
            // any other instruction there makes the get_MainKey check fail.
            for (int m = 0; m < 2 && j < l.Count && IsLocalMove(l[j].opcode); m++, j++) { }
            if (!IsCall(l, j, "get_MainKey", "BepInEx.Configuration.KeyboardShortcut")) return -1;
            j++;
            if (!IsCall(l, j, "GetKey", "UnityEngine.Input")) return -1;
            // The cast holds because IsCall has just confirmed that the operand is a MethodInfo.
            MethodInfo gk = (MethodInfo)l[j].operand;
            if (gk.ReturnType != typeof(bool)) return -1;
            return j;
        }

        private static bool IsCall(List<CodeInstruction> l, int j, string name, string type)
        {
            // Out-of-range indexes are rejected here, so callers can probe past the end of the
            // list. A null type skips the declaring-type check.
            if (j >= l.Count || (l[j].opcode != OpCodes.Call && l[j].opcode != OpCodes.Callvirt)) return false;
            MethodInfo m = l[j].operand as MethodInfo;
            return m != null && m.Name == name && (type == null || (m.DeclaringType != null && m.DeclaringType.FullName == type));
        }

        private static bool IsLocalMove(OpCode o)
        {
            // Only stores and address loads count as moves; a plain ldloc does not.
            return o == OpCodes.Stloc || o == OpCodes.Stloc_S || o == OpCodes.Stloc_0 || o == OpCodes.Stloc_1
                || o == OpCodes.Stloc_2 || o == OpCodes.Stloc_3 || o == OpCodes.Ldloca || o == OpCodes.Ldloca_S;
        }
    }

    public static class AzuFillAll
    {
        /// <summary>
        /// Static ConfigEntry field for fill-all; it is read with a null target because it is
        /// static.
        /// </summary>
        private static FieldInfo s_key;
        private static bool s_init;

        internal static bool Linked()
        {
            if (!s_init)
            {
                s_init = true;
                Type t = AccessTools.TypeByName("AzuCraftyBoxes.AzuCraftyBoxesPlugin");
                s_key = t == null ? null : AccessTools.Field(t, "fillAllModKey");
            }
            return s_key != null;
        }

        private static KeyboardShortcut FillAll()
        {
            ConfigEntry<KeyboardShortcut> ce = Linked() ? s_key.GetValue(null) as ConfigEntry<KeyboardShortcut> : null;
            // Gives KeyboardShortcut.Empty when the mod is not linked or the field does not hold a
            // ConfigEntry<KeyboardShortcut>.
            return ce == null ? KeyboardShortcut.Empty : ce.Value;
        }

        internal static bool IsFillAll(KeyboardShortcut k)
        {
            KeyboardShortcut req = FillAll();
            // A fill-all shortcut with no main key never matches. The modifiers are compared by
            // count and containment, so their order does not matter: {LeftShift, LeftControl}
            // matches {LeftControl, LeftShift}.
            if (req.MainKey == KeyCode.None || k.MainKey != req.MainKey) return false;
            List<KeyCode> h = new List<KeyCode>(k.Modifiers), r = new List<KeyCode>(req.Modifiers);
            if (h.Count != r.Count) return false;
            for (int i = 0; i < h.Count; i++) if (!r.Contains(h[i])) return false;
            return true;
        }

        /// <summary>
        /// Called from the transpiled fireplace prefix with GetKey's result as the argument; a real
        /// key press passes straight through.
        /// </summary>
        public static bool OrPad(bool keyHeld)
        {
            if (keyHeld) return true;
            try
            {
                // Pad alt-interact stands in for the key only when fill-all has a main key bound;
                // any error counts as not held.
                return Pad.AltInteractHeld() && FillAll().MainKey != KeyCode.None;
            }
            catch (Exception e) { Quiet.Once("PadControls: AzuFillAll.OrPad", e); }
            return false;
        }
    }
}
