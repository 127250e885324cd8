// Stand-in for the LightController mod's Lightkeeper: the piece (a chest that fuels the fires around it) and its fuel service.
using System.Collections.Generic;
using UnityEngine;

namespace LightController
{
    // Once the scene is up the plugin adds the Lightkeeper and marks the fires it finds.
    public partial class LightControllerPlugin
    {
        private ZNetScene m_done;

        private void Update()
        {
            ZNetScene zs = ZNetScene.instance;
            if (zs == null || zs == m_done) { return; }
            m_done = zs;
            if (zs.GetPrefab("FireController") == null)
            {
                var holder = new GameObject("LightkeeperPrefabs");
                holder.SetActive(false);
                var go = new GameObject("FireController");
                go.transform.SetParent(holder.transform, false);
                go.AddComponent<Piece>().m_name = "$tag_lightkeeper_name_bal";
                go.AddComponent<ZNetView>();
                go.AddComponent<Container>().m_name = "$tag_lightkeeper_name_bal";
                go.AddComponent<FireController>();
                zs.m_prefabs.Add(go);
                zs.m_namedPrefabs[go.name.GetStableHashCode()] = go;
            }
            foreach (GameObject p in zs.m_prefabs)
            {
                if (p != null && p.GetComponent<Fireplace>() != null && p.GetComponent<LightEnabler>() == null) { p.AddComponent<LightEnabler>(); }
            }
        }
    }

    public partial class FireController
    {
        public LightControllerFuelService m_fuelService = new LightControllerFuelService();
        public float m_radius = 20f;
        public bool m_on = true, m_autoFuel = true;

        public void SetNetworkState(bool on) { m_on = on; }
        public void SetNetworkAutoFuel(bool on) { m_autoFuel = on; }
        public float GetRadius() { return m_radius; }

        private float m_nextFuel;

        // Once a second a lit keeper on auto fuel gives one unit to the emptiest enabled fire in its radius, from
        // the keepers that reach that fire and may use their chests.
        private void Update()
        {
            if (!m_on || !m_autoFuel || Time.time < m_nextFuel) { return; }
            m_nextFuel = Time.time + 1f;
            Fireplace fire = null;
            float least = float.MaxValue;
            foreach (LightEnabler e in FindObjectsOfType<LightEnabler>())
            {
                Fireplace f = e.GetComponent<Fireplace>();
                ZNetView nv = e.GetComponent<ZNetView>();
                if (e.IsIgnored() || f == null || f.m_infiniteFuel || f.m_fuelItem == null || nv == null || !nv.IsValid()
                    || Vector3.Distance(f.transform.position, transform.position) > m_radius) { continue; }
                float fuel = nv.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                if (fuel <= f.m_maxFuel - 1f && fuel < least) { fire = f; least = fuel; }
            }
            if (fire == null) { return; }
            var network = new List<FireController>();
            foreach (FireController c in FindObjectsOfType<FireController>())
            {
                if (c.m_on && c.m_autoFuel && Vector3.Distance(fire.transform.position, c.transform.position) <= c.m_radius
                    && m_fuelService.CanUseControllerContainer(c)) { network.Add(c); }
            }
            string name = fire.m_fuelItem.m_itemData.m_shared.m_name;
            if (network.Count > 0 && m_fuelService.CountAvailableFuel(network, name) > 0 && m_fuelService.RemoveFuelFromNetwork(network, name, 1) > 0)
            {
                fire.GetComponent<ZNetView>().InvokeRPC("RPC_AddFuelAmount", 1f);
            }
        }
    }

    // Fuel from the keepers' own chests, piece for piece.
    public partial class LightControllerFuelService
    {
        public int CountAvailableFuel(List<FireController> controllers, string fuelName)
        {
            int n = 0;
            foreach (FireController c in controllers)
            {
                Container chest = c != null ? c.GetComponent<Container>() : null;
                if (chest != null && CanUseControllerContainer(c)) { n += chest.GetInventory().CountItems(fuelName); }
            }
            return n;
        }

        public int RemoveFuelFromNetwork(List<FireController> controllers, string fuelName, int amount)
        {
            int taken = 0;
            foreach (FireController c in controllers)
            {
                Container chest = c != null ? c.GetComponent<Container>() : null;
                if (chest == null || taken >= amount || !CanUseControllerContainer(c)) { continue; }
                int take = Mathf.Min(amount - taken, chest.GetInventory().CountItems(fuelName));
                chest.GetInventory().RemoveItem(fuelName, take);
                taken += take;
            }
            return taken;
        }
    }
}
