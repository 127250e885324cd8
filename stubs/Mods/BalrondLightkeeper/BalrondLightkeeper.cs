// Stand-in for the Balrond Lightkeeper mod: a fire's light controller and the fuel service that decides who may use its container.
using BepInEx;
using UnityEngine;

namespace LightController
{
    [BepInPlugin("balrond.astafaraios.Lightkeeper", "Lightkeeper", "1.0.0")]
    public class Launch : BaseUnityPlugin { }

    public class FireController : MonoBehaviour
    {
        public ZNetView m_nview;
        private void Awake() { m_nview = GetComponent<ZNetView>(); }
    }

    public static class LightControllerFuelService
    {
        // The container is usable while its view is valid.
        public static bool CanUseControllerContainer(FireController controller) { return controller != null && controller.m_nview != null && controller.m_nview.IsValid(); }
    }
}
