// Stand-in for the BalrondShipyard mod's ship extension manager: it lights a ship's lamps at the mod's own intensity.
using UnityEngine;

namespace BalrondShipyard
{
    public class ShipExtensionManager : MonoBehaviour
    {
        public float m_lightIntensity = 3f;

        public void ApplyLights()
        {
            foreach (Light l in GetComponentsInChildren<Light>(true)) { l.intensity = m_lightIntensity; }
        }
    }
}
