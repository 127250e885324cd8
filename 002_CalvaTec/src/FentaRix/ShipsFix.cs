/*
 * Adds ship status text to the game UI. ShipLoad_Hover appends a load summary from
 * ShipLoadCore.Evaluate to the helm's hover text when the local player is within use range.
 * ShipLoad_HelmHud runs after Hud.UpdateShipHud and picks either the ship the player steers or,
 * when the option is on, the ship a seated passenger is attached to. For a passenger it drives the
 * wind and rudder icons itself. It then shows a cloned text label with wind, hull and load lines,
 * rebuilt at most every 0.25 s. The label is created once and shared through static fields. Any
 * failure sets s_off, which stops the patch for good.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using PrireTo;

namespace FentaRix
{
    [HarmonyPatch(typeof(ShipControlls), "GetHoverText")]
    internal static class ShipLoad_Hover
    {
        /// <summary>
        /// Returns the hover text unchanged when the ship or local player is missing or the player
        /// is beyond m_maxUseRange. Otherwise the load line goes on a new line, and a null result
        /// is treated as empty.
        /// </summary>
        private static void Postfix(ShipControlls __instance, ref string __result)
        {
            try
            {
                if (__instance == null || __instance.m_ship == null || Player.m_localPlayer == null)
                    return;
                if (Vector3.Distance(Player.m_localPlayer.transform.position, __instance.transform.position) > __instance.m_maxUseRange)
                    return;

                string s = LoadLine(__instance.m_ship);
                if (s == null)
                    return;
                __result = (__result ?? "") + "\n" + s;
            }
            catch (System.Exception e) { PrireTo.Quiet.Once("ShipLoad: ShipLoad_Hover.Postfix", e); }
        }

        /// <summary>One line for the boarding box; the hull is untouched, this only reads the
        /// shared evaluator.</summary>
        internal static string LoadLine(Ship ship)
        {
            // Values are rounded for display, so a factor of 0.734 reads "73% speed". A strain
            // above 1 adds the overloaded tag.
            var st = ShipLoadCore.Evaluate(ship);
            // ships_look_only hide this too, not just the wheel HUD — same load line.
            if (st == null || ObriRen.ShipsLookOnly.HideLoadHud)
                return null;
            string s = "Load " + Mathf.RoundToInt(st.Load) + " kg (normal " + Mathf.RoundToInt(st.Normal)
                     + ", limit " + Mathf.RoundToInt(st.Max) + ") - " + Mathf.RoundToInt(st.Factor * 100f) + "% speed";
            if (st.Strain > 1f)
                s += " - <color=#e8826a>overloaded</color>";
            // Name the non-obvious contributors so nobody is surprised the ship slows
            // just for carrying cargo, a cart, or their pets.
            int deckKg = Mathf.RoundToInt(st.DeckKg), cartKg = Mathf.RoundToInt(st.CartKg), petKg = Mathf.RoundToInt(st.PetKg);
            // The breakdown lists only the nonzero parts, and j adds a comma before every part
            // except the first. For example, deck 12.4 kg, carts 0 and pets 30 kg give "incl. 12
            // kg loose on deck, 30 kg pets".
            if (deckKg > 0 || cartKg > 0 || petKg > 0)
            {
                s += "\n<size=85%>incl. ";
                string j = "";
                if (deckKg > 0)
                {
                    s += deckKg + " kg loose on deck";
                    j = ", ";
                }

                if (cartKg > 0)
                {
                    s += j + cartKg + " kg in carts";
                    j = ", ";
                }

                if (petKg > 0)
                    s += j + petKg + " kg pets";
                s += "</size>";
            }

            return s;
        }
    }

    // ---- helm HUD: wind + hull (+ load) ----
    // Clones the game's own text (Hud.m_healthText) so the panel matches vanilla:
    // same font, colour and shadow. Places it under the wind circle and refreshes it
    // ~4 times a second.
    [HarmonyPatch(typeof(Hud), "UpdateShipHud")]
    internal static class ShipLoad_HelmHud
    {
        /// <summary>
        /// These reflected fields may be null when not found; each is checked before use.
        /// </summary>
        private static readonly FieldInfo s_template = AccessTools.Field(typeof(Hud), "m_healthText");
        private static readonly FieldInfo s_windColor = AccessTools.Field(typeof(Hud), "s_shipWindIconColor");
        private static readonly FieldInfo s_windIcon = AccessTools.Field(typeof(Hud), "m_shipWindIcon");
        /// <summary>
        /// The "text" property of the template's runtime type, looked up in Ensure.
        /// </summary>
        private static PropertyInfo s_text;
        private static Component s_label;
        private static RectTransform s_rt;
        /// <summary>
        /// Text last written to the label. It is cleared when the label is created so the first
        /// text is always written.
        /// </summary>
        private static string s_last;
        /// <summary>
        /// Time before which Postfix skips rebuilding a visible label.
        /// </summary>
        private static float s_next;
        /// <summary>
        /// Once true, Postfix returns at once.
        /// </summary>
        private static bool s_off;
        /// <summary>
        /// True only when Controls itself hid the root, so showing restores only what this code
        /// hid.
        /// </summary>
        private static bool s_controlsHidden;

        /// <summary>
        /// Set on every Postfix pass that gets past s_off. LastText is null whenever the panel is
        /// hidden.
        /// </summary>
        internal static bool Passenger;
        internal static string LastText;

        /// <summary>The name for the wind, from its intensity in percent. No speed readout:
        /// EnvMan only knows a 0..1 intensity.</summary>
        internal static string WindName(int pct)
        {
            // Upper bounds are exclusive, so 45 is "Breeze", 70 is "Gale" and anything 90 or above
            // is "Storm".
            if (pct < 10) return "Calm";
            if (pct < 30) return "Light";
            if (pct < 50) return "Breeze";
            if (pct < 70) return "Strong";
            if (pct < 90) return "Gale";
            return "Storm";
        }

        internal static string WindText(float intensity)
        {
            // An intensity of 0.456 rounds to 46 and gives "Wind: Breeze 46%".
            int pct = Mathf.RoundToInt(intensity * 100f);
            return "Wind: " + WindName(pct) + " " + pct + "%";
        }

        /// <summary>The hull line, or null when the ship has no damageable hull. The synced
        /// health is read from the ZDO (ZDOVars.s_health), so everyone sees the same value.</summary>
        internal static string HullText(Ship ship)
        {
            WearNTear w = ship != null ? ship.GetComponent<WearNTear>() : null;
            var zn = ship != null ? ship.GetComponent<ZNetView>() : null;
            // Null when the hull has no WearNTear, no valid ZNetView, or a max health of zero or
            // less. That last check also keeps the percentage below from dividing by zero.
            if (w == null || zn == null || !zn.IsValid() || w.m_health <= 0f)
                return null;
            // Falls back to the max health when the ZDO has no stored value. For example, 450 of
            // 600 gives "Hull 450 / 600 (75%)".
            float hp = Mathf.Max(0f, zn.GetZDO().GetFloat(ZDOVars.s_health, w.m_health));
            return "Hull " + Mathf.RoundToInt(hp) + " / " + Mathf.RoundToInt(w.m_health)
                 + " (" + Mathf.RoundToInt(hp / w.m_health * 100f) + "%)";
        }

        /// <summary>The ship whose attach point this player sits on, when that ship's helm
        /// isn't in the player's hands.</summary>
        internal static Ship PassengerShip(Player player)
        {
            // Null for anyone steering a ship or not attached to one. The ship is found by
            // searching upward from the attach point.
            if (player == null || player.GetControlledShip() != null || !player.IsAttachedToShip()) return null;
            Transform t = player.GetAttachPoint();
            return t != null ? t.GetComponentInParent<Ship>() : null;
        }

        /// <summary>
        /// Calls SetActive only when the state actually changes.
        /// </summary>
        private static void Icon(UnityEngine.GameObject g, bool on)
        { if (g != null && g.activeSelf != on) g.SetActive(on); }

        /// <summary>Boarded only: hide m_shipControlsRoot; restored when the helm is taken
        /// again. Never hidden for someone holding a wheel.</summary>
        private static void Controls(Hud hud, bool show)
        {
            try
            {
                var root = hud != null ? hud.m_shipControlsRoot : null;
                if (root == null) return;
                // Hiding records that this code did it. Showing acts only on that record and
                // leaves a root hidden elsewhere alone.
                if (!show && root.activeSelf)
                {
                    root.SetActive(false);
                    s_controlsHidden = true;
                }
                else if (show && s_controlsHidden)
                {
                    root.SetActive(true);
                    s_controlsHidden = false;
                }
            }
            catch (System.Exception e) { PrireTo.Quiet.Once("ShipLoad: ShipLoad_HelmHud.Controls", e); }
        }

        /// <summary>The panel text for a ship - Lines() newline-joined, nothing else.</summary>
        internal static string PanelText(Ship ship)
        {
            return string.Join("\n", Lines(ship).ToArray());
        }

        /// <summary>
        /// Each line is optional: wind needs the setting and EnvMan, hull needs a damageable hull,
        /// and load needs an evaluation that is not hidden. The list can therefore be empty.
        /// </summary>
        internal static System.Collections.Generic.List<string> Lines(Ship ship)
        {
            var lines = new System.Collections.Generic.List<string>();
            if (PrireTo.Balance.Current.ShipWindSpeedHud && EnvMan.instance != null)
                lines.Add(WindText(EnvMan.instance.GetWindIntensity()));
            string h = HullText(ship);
            if (h != null) lines.Add(h);
            var st = ShipLoadCore.Evaluate(ship);
            if (st != null && !ObriRen.ShipsLookOnly.HideLoadHud)
            {
                string l = "Load " + Mathf.RoundToInt(st.Load) + " kg / " + Mathf.RoundToInt(st.Max)
                         + " - " + Mathf.RoundToInt(st.Factor * 100f) + "% speed";
                // When overloaded, the whole load line is coloured, not just a tag.
                if (st.Strain > 1f) l = "<color=#e8826a>" + l + " - overloaded</color>";
                lines.Add(l);
            }
            return lines;
        }

        private static void Postfix(Hud __instance, Player player)
        {
            if (s_off) return;
            {
                try
                {
                    if (__instance == null || player == null || __instance.m_shipHudRoot == null)
                        return;
                    Ship ship = player.GetControlledShip();
                    // a seated passenger gets the wind circle, rudder icons and the panel too
                    bool passenger = false;
                    // The passenger fallback is used only when ShipPassengerHud is on.
                    if (ship == null && PrireTo.Balance.Current.ShipPassengerHud)
                    {
                        ship = PassengerShip(player);
                        passenger = ship != null;
                    }
                    Passenger = passenger;
                    // Runs on every pass before the ship check, so the controls come back as soon
                    // as the player is no longer a passenger, even with no ship at all.
                    Controls(__instance, !passenger);
                    if (ship == null)
                    {
                        Hide();
                        return;
                    }
                    if (passenger)
                    {
                        // vanilla doesn't drive the ship HUD for a passenger: show its root and
                        // turn the wind circle and rudder icons here
                        if (!__instance.m_shipHudRoot.activeSelf) __instance.m_shipHudRoot.SetActive(true);
                        if (__instance.m_shipWindIndicatorRoot != null)
                            __instance.m_shipWindIndicatorRoot.localRotation = Quaternion.Euler(0, 0, ship.GetShipYawAngle());
                        if (__instance.m_shipWindIconRoot != null)
                            __instance.m_shipWindIconRoot.localRotation = Quaternion.Euler(0, 0, ship.GetWindAngle());
                        var icon = s_windIcon != null ? s_windIcon.GetValue(__instance) : null;
                        // The icon's colour is set by reflection through its "color" property. It
                        // blends from the game's wind colour, or dark grey if that field is
                        // missing, toward white by the wind angle factor.
                        var iconColor = icon != null ? icon.GetType().GetProperty("color") : null;
                        if (iconColor != null)
                        {
                            var baseColor = s_windColor != null ? (Color)s_windColor.GetValue(null) : new Color(0.2f, 0.2f, 0.2f, 1);
                            iconColor.SetValue(icon, Color.Lerp(baseColor, Color.white, ship.GetWindAngleFactor()), null);
                        }
                        Ship.Speed speed = ship.GetSpeedSetting();
                        float rudder = ship.GetRudderValue();
                        Icon(__instance.m_rudderSlow, speed == Ship.Speed.Slow);
                        Icon(__instance.m_rudderForward, speed == Ship.Speed.Half);
                        Icon(__instance.m_rudderFastForward, speed == Ship.Speed.Full);
                        Icon(__instance.m_rudderBackward, speed == Ship.Speed.Back);
                        // A passenger never sees the turn icons.
                        Icon(__instance.m_rudderLeft, false);
                        Icon(__instance.m_rudderRight, false);
                        Icon(__instance.m_fullSail, speed == Ship.Speed.Full);
                        Icon(__instance.m_halfSail, speed == Ship.Speed.Half);
                        // The rudder icon shows at slow or reverse speed, or when stopped with the
                        // rudder turned past 0.2 either way.
                        Icon(__instance.m_rudder, speed == Ship.Speed.Slow || speed == Ship.Speed.Back
                                                  || (speed == Ship.Speed.Stop && Mathf.Abs(rudder) > 0.2f));
                    }

                    // A hidden label is rebuilt at once. A visible one waits out the 0.25 s
                    // window.
                    if (Time.time < s_next && s_label != null && s_label.gameObject.activeSelf) return;
                    s_next = Time.time + 0.25f;

                    var lines = Lines(ship);
                    if (lines.Count == 0)
                    {
                        Hide();
                        return;
                    }
                    // On failure Ensure has already set s_off, so later frames stop here.
                    if (!Ensure(__instance)) return;
                    string text = string.Join("\n", lines.ToArray());
                    // The text and size change only when the text changes. Height is 22 per line
                    // plus 6, so three lines give 72.
                    if (text != s_last)
                    {
                        s_text.SetValue(s_label, text, null);
                        s_last = text;
                        s_rt.sizeDelta = new Vector2(420f, 22f * lines.Count + 6f);
                    }
                    LastText = text;
                    if (!s_label.gameObject.activeSelf)
                        s_label.gameObject.SetActive(true);

                    // keep the panel just under the wind circle
                    RectTransform wind = __instance.m_shipWindIndicatorRoot;
                    if (wind != null)
                        s_rt.position = wind.position + Vector3.down * ((wind.rect.height * 0.5f + 16f) * wind.lossyScale.y);
                }
                catch (System.Exception e)
                {
                    // After any error the patch turns itself off, hides the panel and gives the
                    // ship controls back.
                    PrireTo.Quiet.Once("ShipLoad: ShipLoad_HelmHud.Postfix", e);
                    s_off = true;
                    Hide();
                    Controls(__instance, true);
                }
            }
        }

        private static bool Ensure(Hud hud)
        {
            // Builds the label once. If the template, its text property or the clone's
            // RectTransform is missing, it sets s_off and returns false.
            if (s_label != null && s_rt != null) return true;
            s_last = null;
            // clone the game's own text (m_healthText): the game look (font, size, colour,
            // shadow) with no UI library of our own
            var tmpl = s_template != null ? s_template.GetValue(hud) as Component : null;
            if (tmpl == null)
            {
                s_off = true;
                return false;
            }
            s_text = tmpl.GetType().GetProperty("text");
            if (s_text == null)
            {
                s_off = true;
                return false;
            }
            // The clone is parented under the ship HUD root, so it is hidden whenever that root is
            // inactive.
            Component go = Object.Instantiate<Component>(tmpl, hud.m_shipHudRoot.transform);
            go.gameObject.name = "ZalneNex_ShipLoad";
            var rt = go.GetComponent<RectTransform>();
            if (rt == null)
            {
                Object.Destroy(go.gameObject);
                s_off = true;
                return false;
            }
            rt.localEulerAngles = Vector3.zero;
            rt.localScale = Vector3.one;
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            // The top-centre pivot makes the label grow downward as lines are added.
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(420f, 28f);
            rt.anchoredPosition = new Vector2(0f, -120f);
            try
            {
                // Font size and alignment are set by reflection. A failure here is logged, but the
                // label is still used.
                var p = go.GetType().GetProperty("fontSize");
                if (p != null) p.SetValue(go, 16f, null);
                var a = go.GetType().GetProperty("alignment");
                if (a != null && a.PropertyType.IsEnum)
                    a.SetValue(go, System.Enum.Parse(a.PropertyType, "Top"), null);
            }
            catch (System.Exception e) { PrireTo.Quiet.Once("ShipLoad: ShipLoad_HelmHud.Ensure", e); }
            s_label = go;
            s_rt = rt;
            return true;
        }

        private static void Hide()
        {
            // Clears LastText even when no label exists yet.
            LastText = null;
            try { if (s_label != null && s_label.gameObject.activeSelf) s_label.gameObject.SetActive(false); }
            catch (System.Exception e) { PrireTo.Quiet.Once("ShipLoad: ShipLoad_HelmHud.Hide", e); }
        }
    }
}
