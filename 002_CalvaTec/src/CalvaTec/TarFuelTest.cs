/*
 * Runs an in-world coroutine check of the tar fuel rule. It spawns a fire pit three metres ahead
 * of the local player, makes it burn resin with zero fuel, and gives the player two tar. It first
 * confirms the rule reports nothing while TarFuel.Bypass is set. It then adds tar once and checks
 * the fuel and the tar count, then fills the fire and checks that a second add is refused. The
 * finally block always clears the bypass, takes away any tar beyond what the player held at the
 * start, and destroys the fire.
 */
using System;
using System.Collections;
using UnityEngine;

namespace CalvaTec
{
    // Self-test "tarfuel": a resin-burning fire takes a tar for Value fuel, a full one takes
    // nothing, and with the rule bypassed tar is not offered at all.
    internal static class TarFuelTest
    {
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            Player p = Player.m_localPlayer;
            GameObject firePrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fire_pit") : null;
            GameObject resin = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(TarFuel.ResinPrefab) : null;
            if (p == null || firePrefab == null || resin == null || TarFuel.TarName == null) { skip("tarfuel", "needs a player, a fire_pit, Resin and Tar"); yield break; }
            if (!TarFuel.On) { skip("tarfuel", "[qol] tar torch fuel is off"); yield break; }
            Vector3 fwd = p.transform.forward;
            fwd.y = 0f;
            // The facing direction is flattened to the ground plane. When the player looks almost
            // straight up or down (squared length under 0.01), world forward is used instead, so
            // the fire still lands three metres away.
            GameObject go = UnityEngine.Object.Instantiate(firePrefab, p.transform.position + (fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward) * 3f, Quaternion.identity);
            Fireplace f = go.GetComponent<Fireplace>();
            // The tar already owned is recorded so cleanup removes only the difference: 4 owned, 2
            // added and 1 burnt leaves 5, and 5 - 4 = 1 is removed.
            int own = p.GetInventory().CountItems(TarFuel.TarName, -1, true);
            p.GetInventory().AddItem(TarFuel.TarPrefab, 2, 1, 0, 0L, "", false, false);
            try
            {
                // The test fire burns resin, as the torches the rule is for do.
                f.m_fuelItem = resin.GetComponent<ItemDrop>();
                ZDO z = go.GetComponent<ZNetView>().GetZDO();
                z.Set(ZDOVars.s_fuel, 0f);
                yield return null;
                TarFuel.Bypass = true;
                bool bypassed = TarFuel.Applies(f);
                TarFuel.Bypass = false;
                check("tarfuel: fail-first - with the rule bypassed a resin fire offers no tar", !bypassed, "applies " + bypassed);
                int before = p.GetInventory().CountItems(TarFuel.TarName, -1, true);
                // Applies short-circuits AddTar, so no tar is taken when the rule does not apply.
                // Success needs fuel within 0.01 of Value and exactly one tar gone from the
                // inventory.
                bool added = TarFuel.Applies(f) && TarFuel.AddTar(f, p, p.GetInventory(), null);
                float fuel = TarFuel.Fuel(f);
                int after = p.GetInventory().CountItems(TarFuel.TarName, -1, true);
                check("tarfuel: a resin fire takes one tar for " + TarFuel.Value + " fuel",
                    added && Mathf.Abs(fuel - TarFuel.Value) < 0.01f && after == before - 1, "added " + added + ", fuel " + fuel + ", tar " + before + " -> " + after);
                z.Set(ZDOVars.s_fuel, f.m_maxFuel);
                bool full = TarFuel.AddTar(f, p, p.GetInventory(), null);
                check("tarfuel: a full fire takes no tar", !full && p.GetInventory().CountItems(TarFuel.TarName, -1, true) == after, "added " + full);
            }
            finally
            {
                TarFuel.Bypass = false;
                int extra = p.GetInventory().CountItems(TarFuel.TarName, -1, true) - own;
                if (extra > 0) p.GetInventory().RemoveItem(TarFuel.TarName, extra, -1, true);
                ZNetView nv = go.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid()) ZNetScene.instance.Destroy(go); else UnityEngine.Object.Destroy(go);
            }
        }
    }
}
