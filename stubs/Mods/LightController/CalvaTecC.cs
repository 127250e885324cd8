// Stand-in for the LightController members that CalvaTec part C reaches: a fire's light controller and the fuel
// service that decides who may use its container.
using UnityEngine;

namespace LightController
{
    public partial class FireController : MonoBehaviour
    {
        public ZNetView m_nview;
        private void Awake() { m_nview = GetComponent<ZNetView>(); }
    }

    public partial class LightControllerFuelService
    {
        // The container is usable while its view is valid.
        public bool CanUseControllerContainer(FireController controller) { return controller != null && controller.m_nview != null && controller.m_nview.IsValid(); }
    }
}
