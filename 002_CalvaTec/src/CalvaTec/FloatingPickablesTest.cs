using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CalvaTec
{
    /// <summary>
    /// Helpers for the floating pickables check: clean-up, drop count, a clear spot to spawn at,
    /// and waiting for a decision.
    /// </summary>
    internal static class FloatingPickablesTest
    {
        private static bool Gone(GameObject g)
        {
            if (g == null) return true;
            ZNetView z = g.GetComponent<ZNetView>();
            return z == null || !z.IsValid();
        }

        /// <summary>
        /// Destroying through the network scene needs ownership, so it is claimed first.
        /// </summary>
        private static void Kill(GameObject go)
        {
            if (go == null) return;
            ZNetView z = go.GetComponent<ZNetView>();
            if (z != null && z.IsValid())
            {
                if (!z.IsOwner()) z.ClaimOwnership();
                ZNetScene.instance.Destroy(go);
                return;
            }
            UnityEngine.Object.Destroy(go);
        }

        /// <summary>Counts colliders belonging to item drops within <paramref name="r"/> of a point.</summary>
        private static int Drops(Vector3 at, float r)
        {
            int n = 0;
            foreach (Collider col in Physics.OverlapSphere(at, r))
                if (col != null && col.GetComponentInParent<ItemDrop>() != null) n++;
            return n;
        }

        /// <summary>The first point along the steps from a spot with no solid collider near it, snapped to the ground.</summary>
        private static Vector3 Clear(Vector3 at, Vector3 step)
        {
            int solids = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
            // Eight steps are tried: steps 0 to 7 along the step vector.
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = at + step * i;
                p.y = ZoneSystem.instance.GetGroundHeight(p);
                // The sphere is raised 0.5 m so ground contact itself is not counted; triggers are
                // ignored.
                if (Physics.OverlapSphere(p + Vector3.up * 0.5f, 1.5f, solids,
                        QueryTriggerInteraction.Ignore).Length == 0) return p;
            }
            // If no step is clear the start spot is used anyway, snapped to the ground.
            Vector3 fallback = at;
            fallback.y = ZoneSystem.instance.GetGroundHeight(fallback);
            return fallback;
        }

        /// <summary>
        /// A mushroom spawned 1.5 m above the ground is removed as floating, with no drop left;
        /// one spawned on the ground beside it is kept (the control).
        /// </summary>
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            Player p = Player.m_localPlayer;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Pickable_Mushroom") : null;
            if (p == null || prefab == null) { skip("floatingpickables", "no player or no Pickable_Mushroom prefab"); yield break; }
            Vector3 fwd = p.transform.forward;
            fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
            Vector3 ground = Clear(p.transform.position + fwd * 6f, fwd * 3f);
            Vector3 air = Clear(ground + Vector3.Cross(Vector3.up, fwd) * 6f, fwd * 3f) + Vector3.up * 1.5f;
            int dropsBefore = Drops(air, 3f);
            GameObject onGround = UnityEngine.Object.Instantiate(prefab, ground, Quaternion.identity);
            GameObject floating = UnityEngine.Object.Instantiate(prefab, air, Quaternion.identity);
            int idGround = onGround.GetInstanceID(), idFloat = floating.GetInstanceID();
            try
            {
                yield return WaitDecision(floating, idFloat, 20f);
                yield return WaitDecision(onGround, idGround, 5f);
                string dFloat = SmallPickables.FloatDecision(idFloat), dGround = SmallPickables.FloatDecision(idGround);
                log("floatingpickables: floating '" + dFloat + "', on the ground '" + dGround + "'");
                check("floatingpickables: a mushroom 1.5 m above the ground is removed, with no drop", Gone(floating) && Drops(air, 3f) == dropsBefore, dFloat ?? "no decision");
                check("floatingpickables: one on the ground is kept (control)", !Gone(onGround), dGround ?? "no decision");
            }
            finally
            {
                Kill(onGround);
                Kill(floating);
            }
        }

        /// <summary>Polls until a decision exists or the object is gone, then lets the tick settle.</summary>
        private static IEnumerator WaitDecision(GameObject g, int id, float seconds)
        {
            // Waits at most the given seconds in 0.25 s steps, stopping early on a decision or
            // when the object is gone.
            for (float w = 0f; w < seconds && SmallPickables.FloatDecision(id) == null && !Gone(g);
                    w += 0.25f)
                yield return new WaitForSecondsRealtime(0.25f);
            yield return new WaitForSecondsRealtime(0.3f);
        }
    }
}
