/*
 * Provides the helpers behind in-game automated tests for fire spread, building placement, water
 * pools and terrain edits. The spark test lays out walls around the local player, spawns an enemy,
 * and samples nearby cinders and fires every half second until its time runs out. It then cleans
 * everything up in a finally block. Prefab lookups are cached in s_projPrefab and s_cinderPrefab,
 * and only successful lookups are stored. Ensure and Unstock must share one dictionary so that
 * only items the test added are removed. RememberPools must run before CountPools and KillPools.
 * Disturb writes a striped pattern into terrain arrays read through reflection, and GroundAt reads
 * those arrays back as counts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SelvaVo
{
    internal static partial class AutoTest
    {
        /// <summary>
        /// Returns the center of the combined bounds of all non-trigger colliders. If there are no
        /// solid colliders, it returns the transform position, because the starting bounds have
        /// zero size.
        /// </summary>
        private static Vector3 CenterOf(GameObject go)
        {
            Bounds bounds = new Bounds(go.transform.position, Vector3.zero);
            bool any = false;
            foreach (Collider c in go.GetComponentsInChildren<Collider>())
            {
                if (c.isTrigger) continue;
                if (!any)
                {
                    // The first solid collider replaces the starting bounds instead of being added
                    // to them, so the transform point does not pull the center. For example, a
                    // wall at (0,0,0) whose collider is centered at (0,1.5,0) yields (0,1.5,0),
                    // not a point between the two.
                    bounds = c.bounds;
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(c.bounds);
                }
            }
            return bounds.center;
        }

        /// <summary>
        /// Yields an empty string when the object has no valid ZNetView; otherwise passes the ZDO
        /// uid to AlroVel.EF.IdStr.
        /// </summary>
        private static string IdOf(GameObject go)
        {
            ZNetView view = go.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return "";
            return AlroVel.EF.IdStr(view.GetZDO().m_uid);
        }

        /// <summary>
        /// Returns null when SpawnAt fails. The spawned object is handed to FreezeAi before its
        /// Character component, which may itself be null, is returned.
        /// </summary>
        private static Character SpawnAttacker(Vector3 pos)
        {
            GameObject go = SpawnAt("Greyling", pos);
            if (go == null) return null;
            FreezeAi(go);
            return go.GetComponent<Character>();
        }

        /// <summary>
        /// A prefab qualifies only if it has a Projectile and a ZNetView, has no CinderSpawner
        /// anywhere in its children (inactive ones included, through the true argument), and has no
        /// area-of-effect radius. A null prefab never qualifies.
        /// </summary>
        private static bool UsableProjectile(GameObject g)
        {
            Projectile proj = g != null ? g.GetComponent<Projectile>() : null;
            return proj != null
                && g.GetComponent<ZNetView>() != null
                && g.GetComponentInChildren<CinderSpawner>(true) == null
                && proj.m_aoe <= 0f;
        }

        /// <summary>
        /// Tries the two named arrow prefabs first, then scans every registered prefab for any
        /// usable one whose lowercase name contains "projectile". A null result is not cached, so a
        /// failed lookup repeats the full scan on the next call.
        /// </summary>
        private static GameObject ProjectilePrefab()
        {
            if (s_projPrefab != null) return s_projPrefab;
            foreach (string name in new string[] { "bow_projectile", "arrow_projectile" })
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (UsableProjectile(prefab))
                {
                    s_projPrefab = prefab;
                    return prefab;
                }
            }
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (UsableProjectile(prefab) && prefab.name.ToLowerInvariant().Contains("projectile"))
                {
                    s_projPrefab = prefab;
                    return prefab;
                }
            }
            return null;
        }

        /// <summary>
        /// Looks inside each source prefab for a CinderSpawner whose cinder prefab carries a Cinder
        /// component. The cached value is that cinder prefab, not the fire source that spawns it.
        /// Failures are not cached.
        /// </summary>
        private static GameObject CinderPrefab()
        {
            if (s_cinderPrefab != null) return s_cinderPrefab;
            string[] sources = new string[] { "staff_fireball_projectile", "Fire", "HouseFire", "bow_projectile_fire" };
            foreach (string name in sources)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                CinderSpawner spawner = prefab != null ? prefab.GetComponentInChildren<CinderSpawner>(true) : null;
                if (spawner != null && spawner.m_cinderPrefab != null && spawner.m_cinderPrefab.GetComponent<Cinder>() != null)
                {
                    s_cinderPrefab = spawner.m_cinderPrefab;
                    return s_cinderPrefab;
                }
            }
            return null;
        }

        /// <summary>
        /// Fires the cached projectile from "from" toward "to" at 60 units per second. Its HitData
        /// carries 20 fire damage and names the owner as attacker, so hits are credited to that
        /// character. Returns null when no projectile prefab was found.
        /// </summary>
        private static Projectile Shoot(Character owner, Vector3 from, Vector3 to)
        {
            GameObject prefab = ProjectilePrefab();
            if (prefab == null) return null;
            Vector3 dir = (to - from).normalized;
            GameObject go = UnityEngine.Object.Instantiate(prefab, from, Quaternion.LookRotation(dir));
            Projectile proj = go.GetComponent<Projectile>();
            HitData hit = new HitData();
            hit.m_damage.m_fire = 20f;
            hit.SetAttacker(owner);
            proj.Setup(owner, dir * 60f, -1f, hit, null, null);
            return proj;
        }

        /// <summary>
        /// The cinder starts 1.2 units out from the wall's center along "outward" and 0.2 units up.
        /// It travels back toward the center at 6 units per second, so it lands on the wall. The
        /// created object goes into junk so the caller can remove it later.
        /// </summary>
        private static bool ThrowSpark(GameObject wall, Vector3 outward, AlroVel.ChainInfo info, string src, List<GameObject> junk)
        {
            GameObject prefab = CinderPrefab();
            if (prefab == null) return false;
            Vector3 center = CenterOf(wall);
            Vector3 start = center + outward * 1.2f + Vector3.up * 0.2f;
            GameObject go = UnityEngine.Object.Instantiate(prefab, start, Quaternion.identity);
            Cinder cinder = go.GetComponent<Cinder>();
            if (cinder == null)
            {
                Kill(go);
                return false;
            }
            // The hop count is NatureHops minus one, clamped at zero. For example, NatureHops 3
            // gives 2 and NatureHops 0 gives 0.
            cinder.Setup((center - start).normalized * 6f, Mathf.Max(0, AlroVel.EFCfg.NatureHops - 1));
            AlroVel.EF.TagCinder(cinder, info, src);
            junk.Add(go);
            return true;
        }

        /// <summary>
        /// Walks a copy of Fire.s_fires, not the live collection. Returns true at the first valid
        /// fire whose ZDO string under K_PIECE equals pieceId.
        /// </summary>
        private static bool PieceBurning(string pieceId)
        {
            foreach (Fire fire in new List<Fire>(Fire.s_fires))
            {
                if (fire == null) continue;
                ZNetView view = fire.GetComponent<ZNetView>();
                if (view != null && view.IsValid() && view.GetZDO().GetString(AlroVel.EF.K_PIECE, "") == pieceId)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Counts valid fires within r of "at" (the distance r itself is included) whose ZDO holds
        /// a non-empty K_CHAIN string. Null fires are skipped.
        /// </summary>
        private static int ChainFiresNear(Vector3 at, float r)
        {
            int count = 0;
            foreach (Fire fire in new List<Fire>(Fire.s_fires))
            {
                if (fire == null || Vector3.Distance(fire.transform.position, at) > r) continue;
                ZNetView view = fire.GetComponent<ZNetView>();
                if (view != null && view.IsValid() && view.GetZDO().GetString(AlroVel.EF.K_CHAIN, "").Length > 0)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// The budget must equal the expected value: min(FirstTier, MaxBudget) for tier 1 and
        /// above, and 0 otherwise. For example, FirstTier 5 and MaxBudget 3 give an expected budget
        /// of 3 at tier 1. The Ashlands is rejected outright. Each failure reports the full state
        /// string through Fail; success logs it instead.
        /// </summary>
        private static bool FirePrecondition(string tag, int tier, AutoTest.FireEnv env)
        {
            Player p = Player.m_localPlayer;
            int budget = AlroVel.EF.BudgetNow();
            int expected = tier >= 1 ? Mathf.Min(AlroVel.EFCfg.FirstTier, AlroVel.EFCfg.MaxBudget) : 0;
            Heightmap.Biome biome = WorldGenerator.instance.GetBiome(p.transform.position);
            string state = string.Concat(new object[] {
                "boss keys now ", BossKeyList(),
                ", budget ", budget,
                " (expected ", expected, "), biome ", biome,
                ", Fire key ", ZoneSystem.instance.GetGlobalKey(GlobalKeys.Fire) ? "ON" : "off",
                ", spark chance ", N(AlroVel.EFCfg.SparkChance, "0.00"),
                ", cooldown ", N(AlroVel.EFCfg.SparkCooldown, "0"), " s" });
            if (biome == Heightmap.Biome.AshLands)
            {
                Fail(tag + " precondition", "this is the Ashlands (vanilla fire rules) - move to another biome; " + state);
                return false;
            }
            if (budget != expected)
            {
                Fail(tag + " precondition", string.Concat(new object[] { "the spread budget is ", budget, ", not ", expected, "; ", state }));
                return false;
            }
            Log(tag + " setup: " + state);
            return true;
        }

        private static IEnumerator SparkTest(string prefab, float seconds, string weapon)
        {
            Player p = Player.m_localPlayer;
            Vector3 fwd = p.transform.forward;
            // Flattens the facing direction so the walls sit level even when the player is looking
            // up or down.
            fwd.y = 0f;
            fwd.Normalize();
            // Cross(up, forward) points to the player's right in Unity's coordinates, and the row
            // of walls is spread along this axis.
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            Vector3 basePos = p.transform.position;
            // A Goblin with no weapon given defaults to GoblinTorch, which also switches the test
            // into melee-ring mode.
            if (string.IsNullOrEmpty(weapon) && string.Equals(prefab, "Goblin", StringComparison.OrdinalIgnoreCase))
                weapon = "GoblinTorch";
            bool ring = !string.IsNullOrEmpty(weapon);
            Log(string.Concat(new object[] {
                "SPARKTEST at ", basePos,
                " biome ", WorldGenerator.instance.GetBiome(basePos),
                " ashlands-or-firekey ", ZoneSystem.instance.GetGlobalKey(GlobalKeys.Fire) ? "firekey" : "no-firekey",
                " | enemy-fire budget ", AlroVel.EF.BudgetNow(),
                ring ? " | melee ring, weapon " + weapon : " | wall row" }));

            List<WearNTear> walls = new List<WearNTear>();
            // Ring mode places 8 walls at 45-degree steps, 2.35 units from the player. Row mode
            // places 3 walls 3 units ahead, at side offsets of -2, 0 and +2 for i = 0, 1 and 2.
            int nWalls = ring ? 8 : 3;
            for (int i = 0; i < nWalls; i++)
            {
                Vector3 pos, facing;
                if (ring)
                {
                    float angle = i * 45f;
                    facing = Quaternion.Euler(0f, angle, 0f) * fwd;
                    pos = basePos + facing * 2.35f;
                }
                else
                {
                    facing = fwd;
                    pos = basePos + fwd * 3f + side * (2f * (i - 1));
                }
                WearNTear wall = SpawnWall(pos, facing);
                if (wall != null) walls.Add(wall);
            }

            // Ghost mode is turned off for the run and restored to its saved value in the finally
            // block.
            bool ghost = p.InGhostMode();
            p.SetGhostMode(false);
            // Baselines taken before the enemy appears. The pass check uses the difference in
            // thrown sparks, and the skip decision uses the starting budget.
            int thrown0 = AlroVel.Sparks.Thrown;
            int budget0 = AlroVel.EF.BudgetNow();
            // The enemy is placed 12 units ahead, half a unit above the ground height at that
            // spot.
            Vector3 ePos = basePos + fwd * 12f;
            ePos.y = ZoneSystem.instance.GetGroundHeight(ePos) + 0.5f;
            GameObject enemy = SpawnAt(prefab, ePos);
            try
            {
                if (ring && enemy != null)
                {
                    // Waits one second through Rt before swapping the weapon and alerting the
                    // enemy.
                    yield return Rt(1f);
                    ForceWeapon(enemy, weapon);
                    try
                    {
                        MonsterAI ai = enemy.GetComponent<MonsterAI>();
                        if (ai != null)
                        {
                            ai.Alert();
                            // SetTarget is found by reflection and called only if it exists. Any
                            // exception here is logged rather than ending the test.
                            MethodInfo setTarget = AccessTools.Method(typeof(MonsterAI), "SetTarget", new Type[] { typeof(Character) }, null);
                            if (setTarget != null) setTarget.Invoke(ai, new object[] { p });
                        }
                    }
                    catch (Exception e)
                    {
                        Log("SPARKTEST could not alert the enemy: " + e.Message);
                    }
                }

                int peakCinders = 0;
                int peakFires = 0;
                int totalCinderSightings = 0;
                // Samples every 0.5 s, including t = 0 and t = seconds; seconds = 20 gives 41
                // samples. Because 0.5 is exact in binary floating point, t stays an exact
                // multiple of 0.5, which keeps the modulo check below reliable.
                for (float t = 0f; t <= seconds; t += 0.5f)
                {
                    int cinders = 0;
                    int fires = 0;
                    foreach (Cinder c in UnityEngine.Object.FindObjectsOfType<Cinder>())
                    {
                        if (Vector3.Distance(c.transform.position, basePos) < 30f) cinders++;
                    }
                    foreach (CinderSpawner s in UnityEngine.Object.FindObjectsOfType<CinderSpawner>())
                    {
                        // Counts spark-spawning objects within 30 units, leaving out those on a
                        // Fireplace.
                        if (Vector3.Distance(s.transform.position, basePos) < 30f && s.GetComponent<Fireplace>() == null) fires++;
                    }
                    peakCinders = Mathf.Max(peakCinders, cinders);
                    peakFires = Mathf.Max(peakFires, fires);
                    totalCinderSightings += cinders;
                    // Logs whenever t is a multiple of 10 and on the final sample. For seconds =
                    // 25, that is t = 0, 10, 20 and 25. The peaks reset after each log, so they
                    // cover one window each, while the sighting total keeps accumulating.
                    if (Mathf.Approximately(t % 10f, 0f) || t + 0.5f > seconds)
                    {
                        List<string> health = new List<string>();
                        foreach (WearNTear wall in walls)
                        {
                            health.Add(wall == null ? "gone" : wall.GetHealthPercentage().ToString("0.00", CultureInfo.InvariantCulture));
                        }
                        Log(string.Concat(new object[] {
                            "SPARKTEST ", prefab, " t=", t, "s walls ", string.Join(",", health.ToArray()),
                            " | peak cinders ", peakCinders,
                            " | peak fires ", peakFires,
                            " | cinder sightings so far ", totalCinderSightings,
                            " | enemy ", enemy != null ? "alive" : "gone",
                            " | sparks thrown ", AlroVel.Sparks.Thrown }));
                        peakCinders = 0;
                        peakFires = 0;
                    }
                    yield return Rt(0.5f);
                }

                // Only ring mode is judged. With a starting budget of 0 the test is skipped;
                // otherwise it passes when at least one spark was thrown during the run.
                if (ring)
                {
                    int thrown = AlroVel.Sparks.Thrown - thrown0;
                    if (budget0 <= 0)
                    {
                        Skip("sparktest " + prefab + " " + weapon, "no boss key set (budget 0) - set 'key defeated_gdking' first");
                    }
                    else
                    {
                        string name = "sparktest " + prefab + " " + weapon + ": melee hits on walls throw sparks";
                        Check(name, thrown >= 1, string.Concat(new object[] {
                            thrown, " spark(s) thrown in ", N(seconds, "0"),
                            " s (chance ", N(AlroVel.EFCfg.SparkChance, "0.00"),
                            " per ", N(AlroVel.EFCfg.SparkCooldown, "0"),
                            " s of hits); the enemy was ", enemy != null ? "alive" : "gone" }));
                    }
                }
            }
            finally
            {
                // Runs when the coroutine finishes or is stopped early. It removes the enemy and
                // every surviving wall and restores the player's ghost mode.
                Kill(enemy);
                foreach (WearNTear wall in walls)
                {
                    if (wall != null) Kill(wall.gameObject);
                }
                p.SetGhostMode(ghost);
            }
        }

        /// <summary>
        /// Clears the humanoid's equipment and inventory and adds one of the item. It then picks
        /// the inventory entry whose drop prefab matches (the last match wins), equips it, and logs
        /// its fire damage. Errors are logged, not thrown.
        /// </summary>
        private static void ForceWeapon(GameObject enemy, string weapon)
        {
            try
            {
                Humanoid humanoid = enemy != null ? enemy.GetComponent<Humanoid>() : null;
                GameObject itemPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(weapon) : null;
                if (humanoid == null || itemPrefab == null)
                {
                    Log("SPARKTEST cannot give " + weapon + (humanoid == null ? " (not a humanoid)" : " (no such item)"));
                    return;
                }
                humanoid.UnequipAllItems();
                Inventory inv = humanoid.GetInventory();
                inv.RemoveAll();
                inv.AddItem(itemPrefab, 1);
                ItemDrop.ItemData item = null;
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                {
                    if (it.m_dropPrefab == itemPrefab) item = it;
                }
                bool equipped = item != null && humanoid.EquipItem(item, true);
                float fire = item != null ? item.GetDamage().m_fire : 0f;
                Log("SPARKTEST " + enemy.name + " weapon " + weapon + (equipped ? " equipped" : " NOT equipped") + ", its fire damage " + fire.ToString("0.#", CultureInfo.InvariantCulture));
            }
            catch (Exception e)
            {
                Log("SPARKTEST weapon swap failed: " + e.Message);
            }
        }

        /// <summary>
        /// Writes the offset into the static field lastTotalDelta of a type found by name. Returns
        /// false if the type or field is missing, or if the write throws, for example on a type
        /// mismatch.
        /// </summary>
        private static bool AtmSet(float offset)
        {
            try
            {
                Type type = AccessTools.TypeByName("TerrainTools.Core.RadiusModifier");
                FieldInfo field = type != null ? AccessTools.Field(type, "lastTotalDelta") : null;
                if (field == null) return false;
                field.SetValue(null, offset);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null unless the item prefab exists with an ItemDrop. One copy is added to the
        /// player's inventory, and durability is set to its maximum when the item uses durability.
        /// </summary>
        private static ItemDrop.ItemData GetTool(Player p, string prefabName)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;
            ItemDrop.ItemData item = p.GetInventory().AddItem(prefabName, 1, 1, 0, 0L, "", false, false);
            if (item != null && item.m_shared.m_useDurability)
                item.m_durability = item.GetMaxDurability();
            return item;
        }

        /// <summary>
        /// The shared display name is the key that CountItems and RemoveItem use in Ensure and
        /// Unstock.
        /// </summary>
        private static string SharedName(string prefabName)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;
            return drop.m_itemData.m_shared.m_name;
        }

        /// <summary>
        /// Matches the piece by exact GameObject name among the tool's build-piece table. Returns
        /// null if the tool or table is missing.
        /// </summary>
        private static Piece FindPiece(ItemDrop.ItemData tool, string pieceName)
        {
            PieceTable table = tool != null && tool.m_shared != null ? tool.m_shared.m_buildPieces : null;
            if (table == null || table.m_pieces == null) return null;
            foreach (GameObject go in table.m_pieces)
            {
                if (go != null && go.name == pieceName) return go.GetComponent<Piece>();
            }
            return null;
        }

        /// <summary>
        /// Returns the placement status enum as text, or "?" if reading it throws. GhostValid
        /// compares this text against "Valid".
        /// </summary>
        private static string Status(Player p)
        {
            try
            {
                return p.GetPlacementStatus().ToString();
            }
            catch (Exception)
            {
                return "?";
            }
        }

        private static bool GhostValid(Player p)
        {
            // False when the reflected ghost field is missing, no ghost exists, or the status is
            // anything other than Valid.
            GameObject ghost = F_ghost != null ? F_ghost.GetValue(p) as GameObject : null;
            return ghost != null && Status(p) == "Valid";
        }

        private static Vector3 GhostPos(Player p)
        {
            GameObject ghost = F_ghost != null ? F_ghost.GetValue(p) as GameObject : null;
            // Falls back to the player's own position when there is no placement ghost.
            if (ghost == null) return p.transform.position;
            return ghost.transform.position;
        }

        private static IEnumerator PressPlace(Player p, float waitSeconds, Action<bool> done)
        {
            // Setting the last-use time to -1000 first lets the loop recognise a placement by that
            // field turning positive. The pressed time is set to now to simulate the button press.
            F_lastUse.SetValue(p, -1000f);
            F_pressed.SetValue(p, Time.time);
            float t = 0f;
            // Counts frames in unscaled time, so pausing or slowing the game does not stretch the
            // wait. On success it waits one more frame before reporting true.
            while (t < waitSeconds)
            {
                yield return null;
                t += Time.unscaledDeltaTime;
                if ((float)F_lastUse.GetValue(p) > 0f)
                {
                    yield return null;
                    done(true);
                    yield break;
                }
            }
            // On timeout the pressed field is pushed far into the past before reporting false.
            F_pressed.SetValue(p, -9999f);
            done(false);
        }

        /// <summary>
        /// Tops the item up to "amount" and records in "added" how many were actually gained,
        /// measured by counting again, so a partial add is recorded at its true size. For example,
        /// with 3 held and a target of 10, 7 are requested; if only 5 fit, added[item] grows by 5.
        /// Entries accumulate across calls.
        /// </summary>
        private static void Ensure(Player p, string item, int amount, Dictionary<string, int> added)
        {
            try
            {
                string shared = SharedName(item);
                int have = shared != null ? p.GetInventory().CountItems(shared, -1, true) : 0;
                if (have >= amount) return;
                p.GetInventory().AddItem(item, amount - have, 1, 0, 0L, "", false, false);
                int now = shared != null ? p.GetInventory().CountItems(shared, -1, true) : 0;
                int gained = now - have;
                int before;
                added.TryGetValue(item, out before);
                added[item] = before + gained;
            }
            catch (Exception e)
            {
                Log("could not stock " + item + ": " + e.Message);
            }
        }

        /// <summary>
        /// Removes exactly the recorded counts by shared name, then clears the ledger. If anything
        /// throws, the error is swallowed and the ledger is left uncleared.
        /// </summary>
        private static void Unstock(Player p, Dictionary<string, int> added)
        {
            try
            {
                foreach (KeyValuePair<string, int> kv in added)
                {
                    string shared = SharedName(kv.Key);
                    if (shared != null && kv.Value > 0)
                        p.GetInventory().RemoveItem(shared, kv.Value, -1, true);
                }
                added.Clear();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Unequips the first equipped item that has a build-piece table, then stops.
        /// </summary>
        private static void DropBuildTool(Player p)
        {
            try
            {
                foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
                {
                    if (item != null && item.m_equipped && item.m_shared != null && item.m_shared.m_buildPieces != null)
                    {
                        p.UnequipItem(item, false);
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Records the instance IDs of the zalnenex_water_ volumes that already exist and marks the
        /// set as known. CountPools and KillPools then affect only volumes created afterward.
        /// </summary>
        private static void RememberPools()
        {
            s_poolsKnown = true;
            s_oldPools.Clear();
            foreach (WaterVolume w in UnityEngine.Object.FindObjectsOfType<WaterVolume>())
            {
                if (w != null && w.gameObject.name.StartsWith("zalnenex_water_"))
                    s_oldPools.Add(w.gameObject.GetInstanceID());
            }
        }

        private static int CountPools()
        {
            int count = 0;
            foreach (WaterVolume w in UnityEngine.Object.FindObjectsOfType<WaterVolume>())
            {
                if (w != null && w.gameObject.name.StartsWith("zalnenex_water_") && !s_oldPools.Contains(w.gameObject.GetInstanceID()))
                    count++;
            }
            return count;
        }

        private static void KillPools()
        {
            // Without this guard the old-pool set could be empty, and every matching water volume
            // would be destroyed, including ones that existed before the test.
            if (!s_poolsKnown) return;
            foreach (WaterVolume w in UnityEngine.Object.FindObjectsOfType<WaterVolume>())
            {
                if (w != null && w.gameObject.name.StartsWith("zalnenex_water_") && !s_oldPools.Contains(w.gameObject.GetInstanceID()))
                    Kill(w.gameObject);
            }
        }

        /// <summary>
        /// Gathers the terrain comp of each heightmap within reach, creating it if needed. With
        /// claim set, it takes ownership of any valid network view this client does not already
        /// own, so the edits made afterward belong to it.
        /// </summary>
        private static List<TerrainComp> Comps(Vector3 c, float reach, bool claim)
        {
            List<Heightmap> maps = new List<Heightmap>();
            Heightmap.FindHeightmap(c, reach, maps);
            List<TerrainComp> comps = new List<TerrainComp>();
            foreach (Heightmap hmap in maps)
            {
                TerrainComp comp = hmap != null ? hmap.GetAndCreateTerrainCompiler() : null;
                if (comp == null) continue;
                if (claim)
                {
                    ZNetView view = AlbeVik.RemoteOp.ViewOf(comp);
                    if (view != null && view.IsValid() && !view.IsOwner())
                        view.ClaimOwnership();
                }
                comps.Add(comp);
            }
            return comps;
        }

        /// <summary>
        /// Writes a striped pattern into every terrain comp near c and returns the number of
        /// writes. A vertex inside both the height square and the paint square counts twice.
        /// </summary>
        private static int Disturb(Vector3 c, float reach)
        {
            int total = 0;
            // The search reach is padded by one unit so heightmaps whose vertices just reach the
            // square are included.
            foreach (TerrainComp comp in Comps(c, reach + 1f, true))
            {
                Heightmap hmap = F_tcHmap.GetValue(comp) as Heightmap;
                float[] level = F_tcLevel.GetValue(comp) as float[];
                float[] smooth = F_tcSmooth.GetValue(comp) as float[];
                bool[] mod = F_tcMod.GetValue(comp) as bool[];
                bool[] paint = F_tcPaint.GetValue(comp) as bool[];
                Color[] mask = F_tcMask.GetValue(comp) as Color[];
                if (hmap == null || level == null || smooth == null || mod == null || paint == null || mask == null) continue;

                // The grid has width + 1 vertices per side, stored row by row. With width 64,
                // scale 1 and origin x 100, column 0 lies at world x 68 and column 64 at world x
                // 132.
                int width = (int)F_tcWidth.GetValue(comp);
                int stride = width + 1;
                int half = width / 2;
                Vector3 origin = hmap.transform.position;
                int changed = 0;
                for (int y = 0; y <= width; y++)
                {
                    for (int x = 0; x <= width; x++)
                    {
                        int idx = y * stride + x;
                        float wx = origin.x + (x - half) * hmap.m_scale;
                        float wz = origin.z + (y - half) * hmap.m_scale;
                        if (Mathf.Abs(wx - c.x) <= reach && Mathf.Abs(wz - c.z) <= reach)
                        {
                            // Vertices whose rounded world x is even are lowered (-0.8 level, -0.1
                            // smooth, -0.9 in total). Odd ones are raised (0.5 + 0.1 = 0.6). This
                            // forms alternating dug and raised stripes.
                            bool even = Mathf.Abs(Mathf.RoundToInt(wx)) % 2 == 0;
                            level[idx] = even ? -0.8f : 0.5f;
                            smooth[idx] = even ? -0.1f : 0.1f;
                            mod[idx] = true;
                            changed++;
                        }
                        Vector3 mp = hmap.VertexMaskToWorld(x, y);
                        // Paint uses the mask-vertex world position and a strict bound. It sets
                        // the red channel to 1 and clears green and blue while keeping the
                        // existing alpha.
                        if (Mathf.Abs(mp.x - c.x) < reach && Mathf.Abs(mp.z - c.z) < reach)
                        {
                            paint[idx] = true;
                            mask[idx] = new Color(1f, 0f, 0f, mask[idx].a);
                            changed++;
                        }
                    }
                }
                if (changed != 0)
                {
                    total += changed;
                    // Only changed comps get their operation counter bumped, are saved through the
                    // reflected method, and have their heightmap poked to rebuild.
                    F_tcOps.SetValue(comp, (int)F_tcOps.GetValue(comp) + 1);
                    M_tcSave.Invoke(comp, new object[] { false });
                    hmap.Poke(1, false);
                }
            }
            return total;
        }

        /// <summary>
        /// Reads terrain offsets (level plus smooth) without claiming ownership. Vertices inside
        /// the half-size square (with 0.01 tolerance) go into the In counters; nonzero ones outside
        /// it but within reach go into OutOff. After Disturb with reach 2, GroundAt with half 2
        /// counts even stripes as dug and odd ones as raised, giving an InMaxAbs of 0.9.
        /// </summary>
        private static AutoTest.GroundState GroundAt(Vector3 c, float half, float reach)
        {
            AutoTest.GroundState state = new AutoTest.GroundState();
            foreach (TerrainComp comp in Comps(c, reach + 1f, false))
            {
                Heightmap hmap = F_tcHmap.GetValue(comp) as Heightmap;
                float[] level = F_tcLevel.GetValue(comp) as float[];
                float[] smooth = F_tcSmooth.GetValue(comp) as float[];
                bool[] mod = F_tcMod.GetValue(comp) as bool[];
                bool[] paint = F_tcPaint.GetValue(comp) as bool[];
                if (hmap == null || level == null || smooth == null || mod == null || paint == null) continue;

                int width = (int)F_tcWidth.GetValue(comp);
                int stride = width + 1;
                int mid = width / 2;
                Vector3 origin = hmap.transform.position;
                for (int y = 0; y <= width; y++)
                {
                    for (int x = 0; x <= width; x++)
                    {
                        int idx = y * stride + x;
                        float wx = origin.x + (x - mid) * hmap.m_scale;
                        float wz = origin.z + (y - mid) * hmap.m_scale;
                        // Offsets with a magnitude of 0.0005 or less are treated as untouched
                        // ground.
                        float off = level[idx] + smooth[idx];
                        if (Mathf.Abs(wx - c.x) <= half + 0.01f && Mathf.Abs(wz - c.z) <= half + 0.01f)
                        {
                            state.InPts++;
                            if (Mathf.Abs(off) > 0.0005f) state.InOff++;
                            if (off < -0.0005f) state.InDug++;
                            if (off > 0.0005f) state.InRaised++;
                            if (mod[idx]) state.InMod++;
                            state.InMaxAbs = Mathf.Max(state.InMaxAbs, Mathf.Abs(off));
                        }
                        else if (Mathf.Abs(wx - c.x) <= reach && Mathf.Abs(wz - c.z) <= reach && Mathf.Abs(off) > 0.0005f)
                        {
                            state.OutOff++;
                        }
                        Vector3 mp = hmap.VertexMaskToWorld(x, y);
                        // Painted vertices are counted only strictly inside the half-size square,
                        // measured at their mask positions.
                        if (paint[idx] && Mathf.Abs(mp.x - c.x) < half && Mathf.Abs(mp.z - c.z) < half)
                            state.InPaint++;
                    }
                }
            }
            return state;
        }
    }
}
