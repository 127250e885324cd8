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
        // An open (in use) chest is left alone; otherwise this machine takes the keeper to use its chest.
        public bool CanUseControllerContainer(FireController controller)
        {
            if (controller == null || controller.m_nview == null || !controller.m_nview.IsValid()) { return false; }
            Container chest = controller.GetComponent<Container>();
            if (chest != null && chest.IsInUse()) { return false; }
            if (!controller.m_nview.IsOwner()) { controller.m_nview.ClaimOwnership(); }
            return true;
        }
    }
}
