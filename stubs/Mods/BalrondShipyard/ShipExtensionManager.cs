// Stand-in for the BalrondShipyard mod: the plugin, and its ship extension manager, which lights a ship's lamps
// at the mod's own intensity.
using BepInEx;
using UnityEngine;

namespace BalrondShipyard
{
    [BepInPlugin("balrond.astafaraios.BalrondShipyard", "BalrondShipyard", "1.0.0")]
    public class BalrondShipyardPlugin : BaseUnityPlugin { }

    public class ShipExtensionManager : MonoBehaviour
    {
        public float m_lightIntensity = 3f;

        public void ApplyLights()
        {
            foreach (Light l in GetComponentsInChildren<Light>(true)) { l.intensity = m_lightIntensity; }
        }
    }
}
