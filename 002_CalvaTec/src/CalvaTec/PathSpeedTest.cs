/*
 * Builds a bare floor object on the piece layer with a BoxCollider and a wood WearNTear, and
 * points PathSpeed's test hooks at it and at the player's position. It then calls Player's
 * non-public GetRunSpeedFactor, GetJogSpeedFactor and CheckRun through Traverse. The default
 * PathSpeedCfg is expected to give x1.08 speed and x0.92 run drain. ResetCache follows every hook
 * change so a cached answer from an earlier step is not reused. Finally the hooks are restored and
 * the floor is destroyed.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // Self-test "pathspeed": the local player on a wooden floor runs faster and drains less stamina,
    // through the game's own speed and run calls; a listed player and a switched-off config get vanilla.
    internal static class PathSpeedTest
    {
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                skip("pathspeed", "needs a loaded world with a local player");
                yield break;
            }
            var floor = new GameObject("pathspeed_floor");
            // The layer is set by name to "piece", alongside the wood material type set below.
            floor.layer = LayerMask.NameToLayer("piece");
            floor.AddComponent<BoxCollider>();
            floor.AddComponent<WearNTear>().m_materialType = WearNTear.MaterialType.Wood;
            bool wasOn = PathSpeed.TestOn;
            try
            {
                PathSpeed.TestOn = true;
                PathSpeed.TestCollider = floor.GetComponent<Collider>();
                PathSpeed.TestPoint = p.transform.position;
                // A fresh config makes the expected 1.08 and 0.92 depend on PathSpeedCfg's
                // defaults, not on the player's settings.
                PathSpeed.TestCfg = new PathSpeedCfg();
                PathSpeed.TestListed = new System.Collections.Generic.HashSet<long>();
                PathSpeed.ResetCache();
                float run = Traverse.Create(p).Method("GetRunSpeedFactor").GetValue<float>();
                float jog = Traverse.Create(p).Method("GetJogSpeedFactor").GetValue<float>();
                check("pathspeed: floor run x1.08", Mathf.Abs(run - 1.08f) < 0.001f, "run factor " + run.ToString("0.###"));
                check("pathspeed: floor jog x1.08", Mathf.Abs(jog - 1.08f) < 0.001f, "jog factor " + jog.ToString("0.###"));

                float drain = p.m_runStaminaDrain;
                // The run step is one second forward. Its drain is read back from m_lastRunDrain.
                Traverse.Create(p).Method("CheckRun", new[] { typeof(Vector3), typeof(float) }).GetValue(Vector3.forward, 1f);
                // With a drain of 10, the call must record 9.2.
                check("pathspeed: run drain x0.92 for the call", Mathf.Abs(p.m_lastRunDrain - drain * 0.92f) < 0.001f, "drained " + p.m_lastRunDrain.ToString("0.###") + " of " + drain);
                // m_runStaminaDrain must hold its original value once CheckRun returns.
                check("pathspeed: drain restored after the call", p.m_runStaminaDrain == drain, "drain now " + p.m_runStaminaDrain);

                PathSpeed.TestListed.Add(p.GetPlayerID());
                PathSpeed.ResetCache();
                run = Traverse.Create(p).Method("GetRunSpeedFactor").GetValue<float>();
                // Vanilla here means a factor of exactly 1, compared without tolerance.
                check("pathspeed: a listed player runs at vanilla speed", run == 1f, "run factor " + run);

                PathSpeed.TestListed.Clear();
                // An empty listed set and a config with Enabled false isolate the switch-off case.
                PathSpeed.TestCfg = new PathSpeedCfg { Enabled = false };
                PathSpeed.ResetCache();
                run = Traverse.Create(p).Method("GetRunSpeedFactor").GetValue<float>();
                check("pathspeed: switched off gives vanilla speed", run == 1f, "run factor " + run);
            }
            finally
            {
                PathSpeed.TestOn = wasOn;
                PathSpeed.TestCollider = null;
                PathSpeed.TestCfg = null;
                PathSpeed.TestListed = null;
                // The cache is cleared again so nothing computed against the test floor survives
                // the test.
                PathSpeed.ResetCache();
                UnityEngine.Object.Destroy(floor);
            }
            yield return null;
        }
    }
}
