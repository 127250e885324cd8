using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // When the local player picks a pickable by hand and harvest_radius is on, the same-kind pickables
    // within reach are swept after the original pick. Skipped while a sweep is already chaining.
    [HarmonyPatch(typeof(Pickable), "Interact")] internal static class Pickable_Interact_HarvestRadius
    {
        private static void Prefix(Pickable __instance, Humanoid character, out bool __state)
        {
            // Cleared before anything can throw, so an exception here leaves the postfix doing
            // nothing.
            __state = false;
            try
            {
                // Interact calls made by a sweep in progress come back through this prefix;
                // Chaining stops them from starting sweeps of their own.
                if (Harvest.Chaining || !Harvest.HandPick) return;
                var bal = PrireTo.Balance.Current;
                Harvest.LogSetting(bal);
                if (!bal.HarvestRadius || ReferenceEquals(__instance, null)) return;
                if (ReferenceEquals(character, null) || !ReferenceEquals(character, Player.m_localPlayer)) return;
                // A pickable that was just handled is passed over, so one interaction never starts
                // a second sweep over the same spot.
                if (!Harvest.CanSweep(__instance) || Harvest.Recent(__instance)) return;
                __state = true;
            }
            catch (Exception e) { PrireTo.Quiet.Once("Harvest: Pickable_Interact_HarvestRadius.Prefix", e); }
        }

        /// <summary>
        /// Runs only when the prefix set __state, so the sweep follows the original pick and sees
        /// its result; the cast to Player holds because the prefix required the local player.
        /// </summary>
        private static void Postfix(Pickable __instance, Humanoid character, bool alt, bool __state)
        {
            if (!__state) return;
            try { Harvest.Sweep(__instance, (Player)character, alt); }
            catch (Exception e) { PrireTo.Quiet.Once("Harvest: Pickable_Interact_HarvestRadius.Postfix", e); }
        }
    }

    // Live check of the harvest radius: the configured value, and that the sweep reaches a mushroom
    // just inside it but not one just outside it. Skips where there is nothing to test against.
    internal static class HarvestRadiusTest
    {
        // distances in metres of the near and far mushrooms, the old radius and the approved radius
        internal const float Near = 1.08f, Far = 1.2f, Old = 1f, Approved = 1.125f;

        private static void Kill(GameObject go)
        {
            if (go == null) return;
            var nv = go.GetComponent<ZNetView>();                          // networked objects go through the scene's Destroy,
            if (nv != null && nv.IsValid() && ZNetScene.instance != null)  // anything else is an ordinary Destroy
            {
                // The scene destroys only objects this client owns, hence the claim first.
                if (!nv.IsOwner()) nv.ClaimOwnership();
                ZNetScene.instance.Destroy(go);
                return;
            }
            UnityEngine.Object.Destroy(go);
        }

        internal static System.Collections.IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            var bal = PrireTo.Balance.Current;
            var player = Player.m_localPlayer;
            var scene = ZNetScene.instance;
            if (player == null || scene == null || bal == null) { check("harvestradius", false, "needs a loaded world and a player"); yield break; }

            // the configured radius must be the approved value
            float radius = bal.HarvestRadiusMeters;
            check("harvestradius: [qol] harvest_radius_m = " + Approved.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                + " (the circle 0.25 m wider than 1 m)", Mathf.Abs(radius - Approved) < 0.0001f, "radius " + radius.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " m, harvest_radius " + bal.HarvestRadius);

            var go = scene.GetPrefab("Pickable_Mushroom");
            if (go == null) { skip("harvestradius: the sweep's reach", "no Pickable_Mushroom prefab"); yield break; }

            Vector3 fwd = player.transform.forward;
            fwd.y = 0f;
            // Looking straight up or down leaves almost no flat forward vector; fall back to world
            // forward so side is still a unit vector.
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();
            var side = Vector3.Cross(Vector3.up, fwd);
            // The group is placed 4 m ahead, keeping the mushrooms clear of the player's feet.
            var o = player.transform.position + fwd * 4f;
            if (ZoneSystem.instance != null) o.y = ZoneSystem.instance.GetGroundHeight(o);

            var a = UnityEngine.Object.Instantiate(go, o, Quaternion.identity);
            var b = UnityEngine.Object.Instantiate(go, o + side * Near, Quaternion.identity);
            var c = UnityEngine.Object.Instantiate(go, o + side * Far, Quaternion.identity);
            // Realtime wait, so the test still moves on when the game's time scale is zero.
            yield return new WaitForSecondsRealtime(0.5f);                 // give the spawned objects time to initialise
            // Kill runs in finally, so the mushrooms are removed even on a failed check or early
            // exit.
            try
            {
                var pa = a != null ? a.GetComponent<Pickable>() : null;
                var pb = b != null ? b.GetComponent<Pickable>() : null;
                var pc = c != null ? c.GetComponent<Pickable>() : null;
                if (pa == null || pb == null || pc == null) { check("harvestradius: the sweep's reach", false, "spawn failed"); yield break; }

                // at the configured radius the sweep takes the near mushroom and not the far one,
                // while the old 1 m radius does not take the near one
                var scanned = new List<KeyValuePair<Pickable, float>>();
                var reached = new List<Pickable>();
                var oldRadius = new List<Pickable>();
                Harvest.Collect(pa, radius, scanned);
                // A limit of 999 keeps any cap on the count from deciding the result; only
                // distance matters.
                Harvest.Choose(pa, scanned, radius, 999, reached);
                // Collect adds to the list it is given, so it is emptied before the next run.
                scanned.Clear();
                Harvest.Collect(pa, Old, scanned);
                Harvest.Choose(pa, scanned, Old, 999, oldRadius);
                scanned.Clear();
                // With Approved 1.125, 1.08 falls inside and 1.2 outside; at the old 1 m radius
                // 1.08 is already outside, so a change back to 1 m fails this check.
                bool nearNow = reached.Contains(pb), farNow = reached.Contains(pc), nearThen = oldRadius.Contains(pb);
                check("harvestradius: at " + radius.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " m the sweep takes the mushroom " + Near.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " m away and not the one " + Far.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " m away (fail-first: the old 1 m radius does not take the near one)", nearNow && !farNow && !nearThen,
                    "near " + nearNow + ", far " + farNow + ", near at 1 m " + nearThen + " (" + reached.Count + " in the sweep)");
            }
            finally { Kill(a); Kill(b); Kill(c); }
        }
    }
}
