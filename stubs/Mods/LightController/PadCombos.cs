// Stand-in for the LightController fire controller's and light enabler's player actions that the controller combos (AlbeVo) call.
using UnityEngine;

namespace LightController
{
    public partial class FireController
    {
        public void ToggleNetworkFromUser(Humanoid user) { SetNetworkState(!m_on); }
        public void ToggleNetworkAutoFuelFromUser(Humanoid user) { SetNetworkAutoFuel(!m_autoFuel); }
        public void ChangeRadius(float delta) { m_radius += delta; }
    }

    public partial class LightEnabler
    {
        public bool m_ignored;

        public bool IsIgnored() { return m_ignored; }
        public void SetIgnored(bool ignored) { m_ignored = ignored; }
    }
}
