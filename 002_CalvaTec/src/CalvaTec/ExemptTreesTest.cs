/*
 * Coroutine self-test for SeasonExempt. It places two Beech1 trees ahead of the player and marks
 * both with one exempt id, then strips the TreeBase from the second so it stands for a non-tree
 * object. Using SeasonExempt's test hooks, it reads IgnoreNow for the owner online, the owner
 * offline, and the rule switched off. Results go to check, and the finally block restores the
 * hooks and removes both objects even if a step threw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CalvaTec
{
    // Self-test "exempttrees": an exempt player's own tree is left out of the seasons while the
    // player is online and turns seasonal when they log out; their other objects stay exempt.
    internal static class ExemptTreesTest
    {
        /// <summary>
        /// check takes a label, the result and a detail text; skip takes the test name and the
        /// reason.
        /// </summary>
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            Player p = Player.m_localPlayer;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Beech1") : null;
            if (p == null || prefab == null) { skip("exempttrees", "needs a player and a Beech1 tree"); yield break; }
            // The single id placed in the test exempt list and marked on both objects.
            const long who = 1723951585L;
            Vector3 fwd = p.transform.forward;
            // Flattened to the ground plane and normalized; when looking nearly straight up or
            // down, world forward is used instead.
            fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
            GameObject tree = UnityEngine.Object.Instantiate(prefab, p.transform.position + fwd * 9f, Quaternion.identity);
            GameObject other = UnityEngine.Object.Instantiate(prefab, p.transform.position + fwd * 9f + Vector3.right * 4f, Quaternion.identity);
            // The real exempt list is saved so the finally block can put it back.
            var exempt = SeasonExempt.TestExempt;
            try
            {
                SeasonExempt.TestExempt = new List<long> { who };
                SeasonExempt.Mark(tree, who);
                SeasonExempt.Register(tree.GetComponent<TreeBase>());
                // The second object stands for a built piece: exempt, but no tree.
                SeasonExempt.Mark(other, who);
                // Unity destroys the component at the end of the frame, so the yield below lets
                // both objects settle before IgnoreNow is read.
                UnityEngine.Object.Destroy(other.GetComponent<TreeBase>());
                SeasonExempt.Register(other.GetComponent<ZNetView>());
                yield return null;
                Vector3 at = tree.transform.position;
                SeasonExempt.TestOnline = new HashSet<long> { who };
                // The same position is read with the owner in the online set and then with an
                // empty set, so only the online state differs.
                bool online = SeasonExempt.IgnoreNow(at);
                SeasonExempt.TestOnline = new HashSet<long>();
                bool offline = SeasonExempt.IgnoreNow(at);
                bool otherOffline = SeasonExempt.IgnoreNow(other.transform.position);
                // TestSwitch 0 stands for the rule switched off, as the first check's label says;
                // -1 is also the value the finally block restores.
                SeasonExempt.TestSwitch = 0;
                bool ruleOff = SeasonExempt.IgnoreNow(at);
                SeasonExempt.TestSwitch = -1;
                check("exempttrees: fail-first - with exempt_trees_only_online off the tree stays exempt offline", ruleOff, "exempt " + ruleOff);
                check("exempttrees: the exempt player's tree is out of the seasons while they are online, seasonal while offline",
                    online && !offline, "online " + online + ", offline " + offline);
                check("exempttrees: their other objects stay exempt while they are offline", otherOffline, "exempt " + otherOffline);
            }
            finally
            {
                // Runs even when the coroutine is stopped early, so the test hooks never stay set.
                SeasonExempt.TestSwitch = -1;
                SeasonExempt.TestOnline = null;
                SeasonExempt.TestExempt = exempt;
                foreach (GameObject go in new[] { tree, other })
                {
                    if (go == null) continue;
                    // Both positions are forgotten first, so no exemption entry outlives the test
                    // objects.
                    SeasonExempt.Forget(go.transform.position);
                    ZNetView nv = go.GetComponent<ZNetView>();
                    // Objects with a valid network view are removed through ZNetScene, and the
                    // rest through Unity's Destroy.
                    if (nv != null && nv.IsValid()) ZNetScene.instance.Destroy(go); else UnityEngine.Object.Destroy(go);
                }
            }
        }
    }
}
