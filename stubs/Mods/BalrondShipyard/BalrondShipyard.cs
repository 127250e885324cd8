// Stand-in for the BalrondShipyard mod: its ship upgrades (stats, health) on every ship, its ram damage, its runtime-compat prefix its fishnet trap and its lamps.
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BalrondShipyard
{
    // The loader starts the plugin, which brings its assembly in.
    [BepInPlugin("balrond.astafaraios.BalrondShipyard", "BalrondShipyard", "1.0.0")]
    public class Launch : BaseUnityPlugin
    {
        // Its one setting that other mods write.
        private void Awake()
        {
            Config.Bind("1 - General", "Allow Ships To Be Destroyed Using Hammer", false, "A hammer may take a ship apart.");
            ApplySynchronizedConfiguration();
            new Harmony("balrond.astafaraios.BalrondShipyard").PatchAll(typeof(Launch).Assembly);
        }

        // Its settings (the server's, once synced) are applied to its items; counted here.
        public void ApplySynchronizedConfiguration() { SyncCount++; }

        private ZNetScene m_done;

        // Once the scene is up, every ship prefab carries the upgrade manager.
        private void Update()
        {
            ZNetScene zs = ZNetScene.instance;
            if (zs == null || zs == m_done) { return; }
            m_done = zs;
            foreach (GameObject p in zs.m_prefabs)
            {
                if (p != null && p.GetComponent<Ship>() != null && p.GetComponent<ShipExtensionManager>() == null) { p.AddComponent<ShipExtensionManager>(); }
            }
        }

        public static int SyncCount;
    }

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

        // The ship's lamps, lit at the mod's own intensity.
        public float m_lightIntensity = 3f;
        public void ApplyLights() { foreach (Light l in GetComponentsInChildren<Light>(true)) { l.intensity = m_lightIntensity; } }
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

namespace BalrondShipyard
{
    // The fishnet trap: while bait is in it, one fish per m_secPerFish seconds, up to m_maxFish; time away is
    // caught up on, up to an hour.
    public class FishnetTrap : MonoBehaviour
    {
        public float m_secPerFish = 120f;
        public int m_maxFish = 50;
        public int m_bait;
        public List<string> m_baitFish = new List<string> { "Fish1", "Fish3", "Fish8" };
        public readonly List<string> m_caught = new List<string>();
        public double m_lastTime = -1.0;
        private float m_progress;

        public void Update()
        {
            float dt = GetDeltaTime();
            if (m_bait <= 0) { m_progress = 0f; return; }
            m_progress += dt;
            while (m_progress >= m_secPerFish && m_bait > 0 && m_caught.Count < m_maxFish)
            {
                m_progress -= m_secPerFish;
                m_bait--;
                m_caught.Add(RollFish());
            }
        }

        public float GetDeltaTime()
        {
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
            double dt = m_lastTime < 0.0 ? 0.0 : now - m_lastTime;
            m_lastTime = now;
            return (float)Math.Min(Math.Max(dt, 0.0), 3600.0);
        }

        public string RollFish() { return m_baitFish[UnityEngine.Random.Range(0, m_baitFish.Count)]; }
    }
}
