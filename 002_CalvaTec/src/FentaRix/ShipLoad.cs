/*
 * Shows the readings from ShipLoadCore.Evaluate in two places. The helm's hover text gets a load
 * line while the local player is within the helm's use range. The ship HUD postfix takes the
 * steered ship, or the seated ship when the passenger setting allows. At most every quarter
 * second, it turns wind, hull and load into lines on a cloned label under the wind indicator, and
 * hides the label when there is nothing to show. The HUD code keeps static state: the label and
 * its last text, a flag that turns it off after a failure, and whether it hid the controls panel.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FentaRix
{
    // Adds the ship's load reading to the helm's hover text. It shows the load against the normal
    // load and the limit, and the resulting speed share. It also names the part loose on the deck
    // and the part in carts.
    [HarmonyPatch(typeof(ShipControlls), "GetHoverText")]
    internal static class ShipLoad_Hover
    {
        private static void Postfix(ShipControlls __instance, ref string __result)
        {
            try
            {
                if (__instance == null || __instance.m_ship == null || Player.m_localPlayer == null)
                    return;
                // Hover text asked for from beyond the helm's use range is left unchanged.
                if (Vector3.Distance(Player.m_localPlayer.transform.position, __instance.transform.position) > __instance.m_maxUseRange)
                    return;
                ShipLoadCore.State S = ShipLoadCore.Evaluate(__instance.m_ship);
                if (S == null)
                    return;
                // With Factor 0.8 this reads "... - 80% speed", and a Strain above 1 adds the
                // overloaded tag.
                string L = "Load " + Mathf.RoundToInt(S.Load) + " kg (normal " + Mathf.RoundToInt(S.Normal) + ", limit " + Mathf.RoundToInt(S.Max)
                    + ") - " + Mathf.RoundToInt(S.Factor * 100f) + "% speed";
                if (S.Strain > 1f) L += " - <color=#e8826a>overloaded</color>";
                int deck = Mathf.RoundToInt(S.DeckKg), cart = Mathf.RoundToInt(S.CartKg);
                // The breakdown line is added only when a part rounds above 0 kg: deck 12.4 and
                // cart 0 give "incl. 12 kg loose on deck".
                if (deck > 0 || cart > 0)
                {
                    L += "\n<size=85%>incl. ";
                    if (deck > 0) L += deck + " kg loose on deck";
                    if (deck > 0 && cart > 0) L += ", ";
                    if (cart > 0) L += cart + " kg in carts";
                    L += "</size>";
                }
                // A null result becomes empty, so the load line is still appended.
                __result = (__result ?? "") + "\n" + L;
            }
            catch (Exception ex)
            {
                PrireTo.Quiet.Once("ShipLoad: ShipLoad_Hover.Postfix", ex);
            }
        }
    }

    // The wind, hull and load readings, shown as lines under the game's ship HUD wind indicator.
    // They appear at the helm and also, while the passenger HUD setting holds, from a seat on a
    // ship the player does not steer. For a passenger, the wind indicator is turned and tinted as
    // it is at the helm. The label is a clone of the HUD's health text.
    [HarmonyPatch(typeof(Hud), "UpdateShipHud")]
    internal static class ShipLoad_HelmHud
    {
        /// <summary>
        /// These private game members are read by reflection. A missing wind color falls back to a
        /// fixed grey, and a missing template makes Ensure turn the HUD code off.
        /// </summary>
        private static readonly FieldInfo s_template = AccessTools.Field(typeof(Hud), "m_healthText");
        private static readonly FieldInfo s_windColor = AccessTools.Field(typeof(Hud), "s_shipWindIconColor");
        private static readonly FieldInfo s_windIcon = AccessTools.Field(typeof(Hud), "m_shipWindIcon");
        private static PropertyInfo s_text;
        private static Component s_label;
        private static RectTransform s_rt;
        private static string s_last;
        /// <summary>
        /// The Time.time before which the label is not rebuilt while it is showing.
        /// </summary>
        private static float s_next;
        /// <summary>
        /// Once set, Postfix returns at once. No shown code clears it.
        /// </summary>
        private static bool s_off;
        /// <summary>
        /// True only while this class hid the controls panel, so it restores only what it hid.
        /// </summary>
        private static bool s_controlsHidden;
        internal static bool Passenger;
        internal static string LastText;
        internal static string WindName(int pct)
        {
            // Bands by percent: 45 is Breeze, and 90 and above is Storm.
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
            int p = Mathf.RoundToInt(intensity * 100f);
            return "Wind: " + WindName(p) + " " + p + "%";
        }
        internal static string HullText(Ship ship)
        {
            WearNTear wnt = ship != null ? ship.GetComponent<WearNTear>() : null;
            ZNetView nv = ship != null ? ship.GetComponent<ZNetView>() : null;
            // Returns null without the components, with an invalid view, or with a max health that
            // is not positive. That also keeps the percentage below from dividing by zero.
            if (wnt == null || nv == null || !nv.IsValid() || wnt.m_health <= 0f) return null;
            // Health missing from the ZDO falls back to the max, and a negative value shows as 0.
            // 750 of 1000 gives "Hull 750 / 1000 (75%)".
            float hp = Mathf.Max(0f, nv.GetZDO().GetFloat(ZDOVars.s_health, wnt.m_health));
            return "Hull " + Mathf.RoundToInt(hp) + " / " + Mathf.RoundToInt(wnt.m_health)
                + " (" + Mathf.RoundToInt(hp / wnt.m_health * 100f) + "%)";
        }
        // The ship the player is seated on without holding the helm. This is the ship above the
        // attach point, counted only while the player is attached to a ship.
        internal static Ship PassengerShip(Player player)
        {
            // A player who steers the ship does not count as a passenger.
            if (player == null || player.GetControlledShip() != null || !player.IsAttachedToShip())
                return null;
            Transform at = player.GetAttachPoint();
            return at != null ? at.GetComponentInParent<Ship>() : null;
        }
        private static void Postfix(Hud __instance, Player player)
        {
            if (s_off) return;
            try
            {
                if (__instance == null || player == null || __instance.m_shipHudRoot == null)
                    return;
                Ship ship = player.GetControlledShip();
                bool pas = false;
                if (ship == null && PrireTo.Balance.Current.ShipPassengerHud)
                {
                    ship = PassengerShip(player);
                    pas = ship != null;
                }
                Passenger = pas;
                // Called on every update, so the controls panel is hidden while the player is a
                // passenger and comes back as soon as they are not.
                Controls(__instance, !pas);
                if (ship == null) { Hide(); return; }
                if (pas)
                {
                    // For a passenger, the HUD root is forced on and the indicator and icon are
                    // turned by the ship's yaw and wind angles.
                    if (!__instance.m_shipHudRoot.activeSelf) __instance.m_shipHudRoot.SetActive(true);
                    if (__instance.m_shipWindIndicatorRoot != null)
                        __instance.m_shipWindIndicatorRoot.localRotation = Quaternion.Euler(0f, 0f, ship.GetShipYawAngle());
                    if (__instance.m_shipWindIconRoot != null)
                        __instance.m_shipWindIconRoot.localRotation = Quaternion.Euler(0f, 0f, ship.GetWindAngle());
                    object img = s_windIcon != null ? s_windIcon.GetValue(__instance) : null;
                    PropertyInfo col = img != null ? img.GetType().GetProperty("color") : null;
                    if (col != null)
                    {
                        // Lerp toward white by GetWindAngleFactor: a factor of 0 keeps the base
                        // color and 1 gives white.
                        Color on = s_windColor != null ? (Color)s_windColor.GetValue(null) : new Color(0.2f, 0.2f, 0.2f, 1f);
                        col.SetValue(img, Color.Lerp(on, Color.white, ship.GetWindAngleFactor()), null);
                    }
                }
                // While the label is showing, rebuilds are limited to four a second. A hidden or
                // missing label is rebuilt at once.
                if (Time.time < s_next && s_label != null && s_label.gameObject.activeSelf)
                    return;
                s_next = Time.time + 0.25f;
                List<string> lines = new List<string>();
                EnvMan wd = PrireTo.Balance.Current.ShipWindSpeedHud ? EnvMan.instance : null;
                if (wd != null)
                    lines.Add(WindText(wd.GetWindIntensity()));
                string hull = HullText(ship);
                if (hull != null)
                    lines.Add(hull);
                ShipLoadCore.State S = ShipLoadCore.Evaluate(ship);
                if (S != null)
                {
                    string L = "Load " + Mathf.RoundToInt(S.Load) + " kg / " + Mathf.RoundToInt(S.Max) + " - " + Mathf.RoundToInt(S.Factor * 100f) + "% speed";
                    if (S.Strain > 1f) L = "<color=#e8826a>" + L + " - overloaded</color>";
                    lines.Add(L);
                }
                if (lines.Count == 0)
                {
                    Hide();
                    return;
                }
                // When Ensure fails it has set s_off, so later HUD updates skip this work.
                if (!Ensure(__instance))
                    return;
                string text = String.Join("\n", lines.ToArray());
                // Text and size change only when the text changes. The height is 22 per line plus
                // 6, so three lines give 72.
                if (text != s_last)
                {
                    s_text.SetValue(s_label, text, null);
                    s_last = text;
                    s_rt.sizeDelta = new Vector2(420f, 22f * lines.Count + 6f);
                }
                LastText = text;
                if (!s_label.gameObject.activeSelf)
                    s_label.gameObject.SetActive(true);
                RectTransform indicator = __instance.m_shipWindIndicatorRoot;
                if (indicator != null)
                    s_rt.position = indicator.position + Vector3.down * ((indicator.rect.height * 0.5f + 16f) * indicator.lossyScale.y);
            }
            catch (Exception ex)
            {
                PrireTo.Quiet.Once("ShipLoad: ShipLoad_HelmHud.Postfix", ex);
                // Any failure turns the HUD code off, hides the label and gives the controls panel
                // back.
                s_off = true;
                Hide();
                Controls(__instance, true);
            }
        }
        // The helm controls panel is hidden while the player sits as a passenger. It is put back
        // once the player no longer does, but only if it was hidden here.
        private static void Controls(Hud hud, bool show)
        {
            try
            {
                GameObject root = hud != null ? hud.m_shipControlsRoot : null;
                if (root == null) return;
                // The panel is hidden only if it is active, and the flag records that, so a panel
                // hidden for other reasons is not turned back on later.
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
            catch (Exception ex)
            {
                PrireTo.Quiet.Once("ShipLoad: ShipLoad_HelmHud.Controls", ex);
            }
        }
        private static bool Ensure(Hud hud)
        {
            if (s_label != null && s_rt != null)
                return true;
            // Clearing the cache makes the new label get its text on the first comparison.
            s_last = null;
            Component tmpl = s_template != null ? s_template.GetValue(hud) as Component : null;
            if (tmpl == null) { s_off = true; return false; }
            s_text = tmpl.GetType().GetProperty("text");
            if (s_text == null) { s_off = true; return false; }
            // The clone is parented under the ship HUD root, so it is hidden along with that root.
            Component c = UnityEngine.Object.Instantiate(tmpl, hud.m_shipHudRoot.transform);
            c.gameObject.name = "ZalneNex_ShipLoad";
            RectTransform rt = c.GetComponent<RectTransform>();
            if (rt == null) { UnityEngine.Object.Destroy(c.gameObject); s_off = true; return false; }
            rt.localEulerAngles = Vector3.zero;
            rt.localScale = Vector3.one;
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            // A top-center pivot makes the label grow downward as lines are added.
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(420f, 28f);
            rt.anchoredPosition = new Vector2(0f, -120f);
            try
            {
                // Font size and alignment are set by reflection. A failure here is only logged,
                // and the label is still used.
                PropertyInfo size = c.GetType().GetProperty("fontSize");
                if (size != null) size.SetValue(c, 16f, null);
                PropertyInfo al = c.GetType().GetProperty("alignment");
                if (al != null && al.PropertyType.IsEnum)
                    al.SetValue(c, Enum.Parse(al.PropertyType, "Top"), null);
            }
            catch (Exception ex)
            {
                PrireTo.Quiet.Once("ShipLoad: ShipLoad_HelmHud.Ensure", ex);
            }
            s_label = c;
            s_rt = rt;
            return true;
        }
        private static void Hide()
        {
            // LastText is cleared even when no label exists yet.
            LastText = null;
            try
            {
                if (s_label != null && s_label.gameObject.activeSelf)
                    s_label.gameObject.SetActive(false);
            }
            catch (Exception ex)
            {
                PrireTo.Quiet.Once("ShipLoad: ShipLoad_HelmHud.Hide", ex);
            }
        }
    }
}
