// Stand-in for the LightController mod: its plugin, and the light enabler it puts on fires, which lights a fire's
// lights while the fire has fuel.
using BepInEx;
using UnityEngine;

namespace LightController
{
    [BepInPlugin("LightController", "LightController", "1.0.0")]
    public partial class LightControllerPlugin : BaseUnityPlugin { }

    public partial class LightEnabler : MonoBehaviour
    {
        private void Update()
        {
            Fireplace fire = GetComponent<Fireplace>();
            ZNetView nv = GetComponent<ZNetView>();
            bool lit = fire != null && (fire.m_infiniteFuel || (nv != null && nv.IsValid() && nv.GetZDO().GetFloat(ZDOVars.s_fuel) > 0f));
            foreach (Light l in GetComponentsInChildren<Light>(true)) { l.enabled = lit; }
        }
    }
}
