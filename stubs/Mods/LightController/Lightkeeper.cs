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
