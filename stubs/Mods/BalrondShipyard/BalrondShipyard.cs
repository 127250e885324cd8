// Stand-in for the BalrondShipyard mod: its ship upgrades (stats, health), its ram damage and its runtime-compat prefix.
using UnityEngine;

namespace BalrondShipyard
{
    // The upgrades of one ship: Health raises the hull's health, and every shipyard ship sails faster.
    public class ShipExtensionManager : MonoBehaviour
    {
        public int m_healthLevel;
        public float m_baseHealth = -1f, m_baseSail = -1f;

        private void Awake() { ApplySavedState(); }

        public void RefreshConfiguredBaseStats()
        {
            Ship ship = GetComponent<Ship>();
            WearNTear w = GetComponent<WearNTear>();
            if (ship == null || w == null) { return; }
            if (m_baseSail < 0f) { m_baseSail = ship.m_sailForceFactor; m_baseHealth = w.m_health; }
            ship.m_sailForceFactor = m_baseSail * 1.25f;
            CalculateHealth();
        }

        public void CalculateHealth()
        {
            WearNTear w = GetComponent<WearNTear>();
            if (w != null && m_baseHealth >= 0f) { w.m_health = m_baseHealth * (1f + 0.5f * m_healthLevel); }
        }

        public void InvalidateLocalVisualCache() { }
        public void ApplySavedState() { RefreshConfiguredBaseStats(); }
        public void RPC_ShipyardSetExtension(long sender, string extension) { if (extension == "Health") { m_healthLevel++; CalculateHealth(); } }
    }

    // Ram damage while a ship moves: the run damage object is kept active.
    public class VehicleMovementDamagementDamage : MonoBehaviour
    {
        public GameObject m_runDamageObject;
        public int m_ticks;
        private void FixedUpdate() { m_ticks++; if (m_runDamageObject != null) { m_runDamageObject.SetActive(true); } }
    }

    public static class ShipRuntimeCompatibility
    {
        public static int Calls;
        public static void Prefix(Ship __0, float __1) { Calls++; }
    }
}
