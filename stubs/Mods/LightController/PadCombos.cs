// Stand-in for the LightController fire controller's and light enabler's player actions that the controller combos (AlbeVo) call.
using UnityEngine;

namespace LightController
{
    public partial class FireController
    {
        public void ToggleNetworkFromUser(Humanoid user) { SetNetworkState(!m_on); }
        public void ToggleNetworkAutoFuelFromUser(Humanoid user) { SetNetworkAutoFuel(!m_autoFuel); }
        public void ChangeRadius(float delta) { m_radius += delta; }

        // Its hover text names the keyboard chords of those actions.
        public string GetHoverText()
        {
            string use = Localization.instance != null ? Localization.instance.Localize("$KEY_Use") : "$KEY_Use";
            return "Lightkeeper\nAlt + " + use + " Lights on/off\nCtrl + " + use + " Auto fuel on/off\n+ / - Radius " + m_radius;
        }
    }

    public partial class LightEnabler
    {
        public bool m_ignored;

        public bool IsIgnored() { return m_ignored; }
        public void SetIgnored(bool ignored) { m_ignored = ignored; }
    }
}
