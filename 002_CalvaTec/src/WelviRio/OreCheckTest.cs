/*
 * Runs in-game checks of the ore-deposit support rule in MineRock5_UpdateSupport and reports
 * through the caller's log, check and skip delegates. Run sorts every scene prefab that carries a
 * MineRock5 into ore and non-ore using IsOreDeposit, asserts the split, then hands the player's
 * position to Core. RunFresh finds a copper deposit at least minDist away, teleports next to it,
 * waits for it to load, hits the intact version once, then runs Core with fresh set. Core reads
 * the deposit's private hit areas by reflection, logs each standing part's overlaps and underside,
 * compares the game's rule with the ZalneNex rule through the TestOff flag, hits one part and
 * checks how many parts remain.
 */
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace WelviRio
{
    internal static class OreCheckTest
    {
        /// <summary>
        /// Reads a field by name from the object's runtime type through reflection. It returns null
        /// for a null object or a missing field, so callers that unbox the result, as (float)F(...)
        /// does, need the field to exist.
        /// </summary>
        private static object F(object o, string n)
        {
            FieldInfo f = o == null ? null : AccessTools.Field(o.GetType(), n);
            return f == null ? null : f.GetValue(o);
        }

        // Which deposits the rule covers, then the check on the deposit nearest the player.
        internal static IEnumerator Run(System.Action<string> log, System.Func<string, bool, string, bool> check, System.Action<string, string> skip)
        {
            // A missing player leaves Core searching around Vector3.zero.
            Player player = Player.m_localPlayer;
            List<string> ore = new List<string>();
            List<string> other = new List<string>();
            // Without a ZNetScene both lists stay empty and the check below fails.
            if (ZNetScene.instance != null)
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    // Passing true also finds a MineRock5 on an inactive child of the prefab.
                    MineRock5 rock = prefab == null ? null : prefab.GetComponentInChildren<MineRock5>(true);
                    if (rock != null)
                        (MineRock5_UpdateSupport.IsOreDeposit(rock) ? ore : other).Add(prefab.name);
                }

            // Passes only when both groups are non-empty and at least one ore prefab name contains
            // "copper"; the detail string lists both groups with their counts.
            check("orecheck: the rule covers ore deposits only", ore.Count > 0 && other.Count > 0 && ore.Exists(n => n.Contains("copper")),
                ore.Count + " ore: " + string.Join(", ", ore.ToArray()) + " || " + other.Count + " keep the game's rule: " + string.Join(", ", other.ToArray()));

            // Run contains no yield, so the prefab scan and the first check happen as soon as it
            // is called, while Core's body runs only when the returned enumerator is advanced.
            return Core(log, check, skip, false, player != null ? player.transform.position : Vector3.zero);
        }

        /// <summary>
        /// Cached reflection handles, any of which is null if the member is absent: Core skips
        /// without s_areas or s_update, the hit step skips without s_damageArea, and CheckSupport
        /// is optional. m_rayMask is read with a null target, so it is a static field.
        /// </summary>
        private static readonly FieldInfo s_areas = AccessTools.Field(typeof(MineRock5), "m_hitAreas");
        private static readonly MethodInfo s_update = AccessTools.Method(typeof(MineRock5), "UpdateSupport");
        private static readonly MethodInfo s_damageArea = AccessTools.Method(typeof(MineRock5), "DamageArea");
        private static readonly MethodInfo s_checkSupport = AccessTools.Method(typeof(MineRock5), "CheckSupport");
        private static readonly FieldInfo s_mask = AccessTools.Field(typeof(MineRock5), "m_rayMask");

        // ---- The same check on an untouched copper deposit at least minDist away: travel there,
        // wait for it to load, hit the intact rock once so it becomes breakable, then run the check.
        internal static IEnumerator RunFresh(float minDist, System.Action<string> log, System.Func<string, bool, string, bool> check, System.Action<string, string> skip)
        {
            Player player = Player.m_localPlayer;
            // Read as a non-generic IDictionary so the ZDO values can be walked without naming the
            // dictionary's generic type.
            FieldInfo f_objs = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
            System.Collections.IDictionary objs = ZDOMan.instance != null && f_objs != null ? f_objs.GetValue(ZDOMan.instance) as System.Collections.IDictionary : null;
            if (player == null || objs == null) { skip("orefresh", "no player / ZDO list"); yield break; }

            // Only the rock the report is about.
            int hash = StringExtensionMethods.GetStableHashCode("rock4_copper");
            // Distances are measured from where the player stands before the teleport.
            Vector3 now = player.transform.position;
            Vector3 fresh = Vector3.zero;
            // best only drops when a copper ZDO lies at least minDist away, so still being
            // float.MaxValue means none qualified; all counts every copper ZDO whatever its
            // distance. With minDist 100 and deposits at 40, 150 and 300 m, all is 3 and the 150 m
            // one is chosen.
            float best = float.MaxValue;
            int all = 0;
            foreach (object o in objs.Values)
            {
                ZDO z = o as ZDO;
                if (z == null || z.GetPrefab() != hash) continue;
                all++;
                float d = Vector3.Distance(z.GetPosition(), now);
                if (d >= minDist && d < best) { best = d; fresh = z.GetPosition(); }
            }
            if (best == float.MaxValue)
            {
                skip("orefresh", all + " copper deposits known, none " + minDist.ToString("0") + " m or more away");
                yield break;
            }
            log("orefresh: " + all + " copper deposits known; going to the one at " + fresh.ToString("F0") + ", " + best.ToString("0") + " m away");
            // The landing spot is 8 m along x from the deposit, 2 m above the generated terrain
            // there; without a WorldGenerator it falls back to 10 m above the deposit's stored
            // height.
            float y = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(fresh.x + 8f, fresh.z) + 2f : fresh.y + 10f;
            player.TeleportTo(new Vector3(fresh.x + 8f, y, fresh.z), player.transform.rotation, true);
            // This pause comes before the IsTeleporting poll, which exits at once if the teleport
            // is not yet reported as in progress.
            yield return new WaitForSeconds(1f);
            // Wait for the teleport to END rather than for a fixed time, and only then look nearby.
            for (float w = 0f; w < 30f && player != null && player.IsTeleporting(); w += 0.5f) yield return new WaitForSeconds(0.5f);

            ZNetView near2 = null;
            // Polls every 2 s, up to 15 times, for a valid network object with the copper prefab
            // hash within 3 m of the stored position.
            for (float w = 0f; w < 30f && near2 == null; w += 2f)
            {
                yield return new WaitForSeconds(2f);
                foreach (ZNetView v in UnityEngine.Object.FindObjectsOfType<ZNetView>())
                    if (v != null && v.IsValid() && v.GetZDO().GetPrefab() == hash && Vector3.Distance(v.transform.position, fresh) < 3f) { near2 = v; break; }
            }
            if (near2 != null)
            {
                List<string> names = new List<string>();
                // The component type names show which version of the rock has loaded.
                foreach (Component c in near2.GetComponents<Component>()) if (c != null) names.Add(c.GetType().Name);
                log("orefresh: the intact rock is " + near2.gameObject.name + " [" + string.Join(", ", names.ToArray()) + "]");
                IDestructible d = near2.GetComponent<IDestructible>();
                // Hits only when the object is destructible but has no MineRock5 yet; if the
                // breakable version is already there, it is left untouched.
                if (d != null && near2.GetComponent<MineRock5>() == null)
                {
                    // Hit the intact version once, so it swaps for the breakable version the ZalneNex
                    // support rule lives on.
                    HitData h = new HitData();
                    // Large pickaxe damage and a high tool tier, matching the hit Core makes
                    // later.
                    h.m_damage.m_pickaxe = 1000f;
                    h.m_toolTier = 10;
                    h.m_point = near2.transform.position;
                    h.m_attacker = player.GetZDOID();
                    try { d.Damage(h); log("orefresh: hit the intact rock (it swaps for the breakable version; the damage is not carried over)"); }
                    catch (System.Exception e2) { log("orefresh: first hit threw " + e2.Message); }
                }
            }
            else log("orefresh: no loaded object for that deposit after 30 s");

            // Polls every 2 s for up to 40 s until some MineRock5 lies within 25 m of the spot,
            // the same radius Core searches. waited ends at 40 if nothing showed up.
            float spread2 = float.MaxValue;
            float waited = 0f;
            for (; waited < 40f; waited += 2f)
            {
                yield return new WaitForSeconds(2f);
                spread2 = float.MaxValue;
                foreach (MineRock5 r in UnityEngine.Object.FindObjectsOfType<MineRock5>())
                    spread2 = Mathf.Min(spread2, Vector3.Distance(r.transform.position, fresh));
                if (spread2 < 25f) break;
            }
            log("orefresh: nearest loaded deposit " + (spread2 == float.MaxValue ? "none" : spread2.ToString("0.0") + " m") + " from that spot after " + waited.ToString("0") + " s");
            // Yielding the enumerator nests Core in the coroutine, so RunFresh ends only when Core
            // does.
            yield return Core(log, check, skip, true, fresh);
        }
        // The check itself on the deposit nearest the given spot. With "fresh" set it expects the
        // deposit to stay up after one hit; otherwise it expects the unsupported rest to collapse.
        private static IEnumerator Core(System.Action<string> log, System.Func<string, bool, string, bool> check, System.Action<string, string> skip, bool fresh, Vector3 near)
        {
            Player player = Player.m_localPlayer;
            // Nothing below works without the hit-area field and UpdateSupport, so the check is
            // skipped rather than failed.
            if (player == null || s_areas == null || s_update == null) { skip("orecheck", "no player / MineRock5 fields"); yield break; }

            // The nearest deposit within 25 m of the given spot.
            MineRock5 rock = null;
            // Starting at 25 means only deposits closer than 25 m are taken; afterwards spread
            // holds the distance to the nearest one.
            float spread = 25f;
            foreach (MineRock5 r in UnityEngine.Object.FindObjectsOfType<MineRock5>())
            {
                float d = Vector3.Distance(r.transform.position, near);
                if (d < spread) { spread = d; rock = r; }
            }
            if (rock == null) { skip("orecheck", "no ore deposit within 25 m of " + player.transform.position.ToString("F0")); yield break; }
            log("orecheck: " + Utils.GetPrefabName(rock.gameObject) + " at " + rock.transform.position.ToString("F1") + ", " + spread.ToString("0.0") + " m away");
            // Checks that IsOreDeposit accepts this deposit, with its drop item names as the
            // detail.
            check("orecheck: counted as an ore deposit (the ZalneNex rule applies to it)", MineRock5_UpdateSupport.IsOreDeposit(rock), "drops: " + (rock.m_dropItems == null || rock.m_dropItems.m_drops == null ? "none" : string.Join(", ", rock.m_dropItems.m_drops.ConvertAll(d => d.m_item != null ? d.m_item.name : "?").ToArray())));

            // The fresh deposit has only just streamed in, so its parts can briefly carry no bounds yet.
            yield return new WaitForSeconds(3f);

            // Each element is a hit-area object whose fields (m_health, m_supported, m_collider,
            // m_bound) are read through F.
            IList parts = s_areas.GetValue(rock) as IList;

            // Let the component compute its support state, so that is what gets reported.
            try { s_update.Invoke(rock, null); } catch (System.Exception e) { log("orecheck: UpdateSupport threw " + e.Message); }

            // What each standing part's box touches outside the deposit, independent of the support flag.
            int mask = s_mask != null ? (int)s_mask.GetValue(null) : 0;
            // The deposit's own part colliders, so overlaps between its parts are ignored below.
            HashSet<Collider> mine = new HashSet<Collider>();
            foreach (object area in parts)
            {
                Collider c = F(area, "m_collider") as Collider;
                if (c != null) mine.Add(c);
            }
            // first is the index of the first standing part, the one hit later; it stays -1 if no
            // part stands.
            int standing = 0, supported = 0, first = -1;
            // OverlapBoxNonAlloc fills at most these 64 slots; further overlaps are not reported.
            Collider[] hits = new Collider[64];
            for (int i = 0; i < parts.Count; i++)
            {
                object area = parts[i];
                // A part at zero health or below has already been mined away and is not counted.
                float health = (float)F(area, "m_health");
                if (health <= 0f) continue;
                standing++;
                if (first < 0) first = i;
                bool held = (bool)F(area, "m_supported");
                if (held) supported++;
                object bound = F(area, "m_bound");
                Vector3 pos = (Vector3)F(bound, "m_pos");
                Vector3 size = (Vector3)F(bound, "m_size");
                Quaternion rot = (Quaternion)F(bound, "m_rot");
                // The stored offset is added to the deposit's position without applying its
                // rotation, and size is passed as the box's half-extents.
                Vector3 center = rock.transform.position + pos;
                int n = Physics.OverlapBoxNonAlloc(center, size, hits, rot, mask);
                List<string> what = new List<string>();
                for (int h = 0; h < n; h++)
                {
                    Collider other = hits[h];
                    if (other == null || mine.Contains(other)) continue;
                    // Triggers and moving bodies do not hold a part up.
                    if (other.isTrigger || (other.attachedRigidbody != null)) continue;
                    what.Add(other.gameObject.name + " (root " + other.transform.root.name + ", layer " + LayerMask.LayerToName(other.gameObject.layer) + ")");
                }
                log("orecheck: part " + i + " hp " + health.ToString("0") + " supported " + held + " box centre " + center.ToString("F1") + " half-size " + size.ToString("F2") + " touching: " + (what.Count == 0 ? "nothing outside the deposit" : string.Join("; ", what.ToArray())));
            }
            // standing counts every part with health left; supported is the subset whose support
            // flag was set by the UpdateSupport call above.
            log("orecheck: " + standing + " of " + parts.Count + " parts standing, " + supported + " of them counted as supported");

            // What the collider itself looks like from below - to test whether the support probe is
            // still hitting the part's own mesh under the part.
            for (int i = 0, shown = 0; i < parts.Count && shown < 6; i++)
            {
                // Only the first six standing parts are diagnosed, to keep the log short.
                object area = parts[i];
                if ((float)F(area, "m_health") <= 0f) continue;
                shown++;
                Collider c = F(area, "m_collider") as Collider;
                if (c == null) { log("orecheck: diag part " + i + " no collider"); continue; }
                Bounds db = c.bounds;
                int hits2 = 0;
                float lowest = float.MaxValue;
                for (int a = 0; a < 5; a++) for (int bb = 0; bb < 5; bb++)
                {
                    // A 5 by 5 grid of upward rays starting 1 m below the bounds, one at each cell
                    // centre: for bounds running from x 10 to 15, a = 0 gives x 10.5. Each ray is
                    // cast against this collider only and is long enough to pass its top.
                    Vector3 o = new Vector3(db.min.x + (a + 0.5f) / 5f * db.size.x, db.min.y - 1f, db.min.z + (bb + 0.5f) / 5f * db.size.z);
                    if (c.Raycast(new Ray(o, Vector3.up), out RaycastHit hh, db.size.y + 2f)) { hits2++; lowest = Mathf.Min(lowest, hh.point.y); }
                }
                // -1 marks a missing ZoneSystem rather than a measured height.
                float gnd = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(db.center) : -1f;
                log("orecheck: diag part " + i + " " + c.GetType().Name + " enabled " + c.enabled + " active " + c.gameObject.activeInHierarchy + (c is MeshCollider mc ? " convex " + mc.convex : "") + " bounds " + db.min.ToString("F1") + ".." + db.max.ToString("F1") + " underside hits " + hits2 + "/25" + (hits2 > 0 ? " lowest " + lowest.ToString("F2") : "") + " ground " + gnd.ToString("F2"));
            }

            // The game's own support rule against the ZalneNex underside rule, over the same parts,
            // and how long the ZalneNex check takes.
            try
            {
                // With TestOff set, UpdateSupport gives the game's own result, counted as gameHeld
                // before the flag is cleared.
                MineRock5_UpdateSupport.TestOff = true;
                s_update.Invoke(rock, null);
                int gameHeld = 0;
                foreach (object area in parts) if ((float)F(area, "m_health") > 0f && (bool)F(area, "m_supported")) gameHeld++;
                MineRock5_UpdateSupport.TestOff = false;
                // Only the second run, with the ZalneNex rule active, is timed.
                System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                s_update.Invoke(rock, null);
                sw.Stop();
                log("orecheck: the ZalneNex support check took " + sw.Elapsed.TotalMilliseconds.ToString("0.0") + " ms for " + standing + " parts (it runs once per hit)");
                int dogHeld = 0;
                List<string> lost = new List<string>();
                for (int i = 0; i < parts.Count; i++)
                {
                    object area = parts[i];
                    if ((float)F(area, "m_health") <= 0f) continue;
                    if ((bool)F(area, "m_supported")) dogHeld++;
                    else lost.Add(i.ToString());
                }
                log("orecheck: supported by the game's own rule " + gameHeld + ", by the ZalneNex underside rule " + dogHeld + (lost.Count > 0 ? " (not held: parts " + string.Join(", ", lost.ToArray()) + ")" : ""));
            }
            finally
            {
                // Clears the flag even if an Invoke throws, so later hits do not keep using the
                // game's rule.
                MineRock5_UpdateSupport.TestOff = false;
            }

            // Hit one standing part and see what the deposit does about it.
            if (first < 0 || s_damageArea == null) { skip("orecheck", "no standing part to hit"); yield break; }
            // The same strong pickaxe hit as the one on the intact rock, aimed at the deposit's
            // position.
            HitData hit = new HitData();
            hit.m_damage.m_pickaxe = 1000f;
            hit.m_toolTier = 10;
            hit.m_point = rock.transform.position;
            hit.m_attacker = player.GetZDOID();
            // Damages part first by index; CheckSupport runs only when DamageArea returns true.
            try { if ((bool)s_damageArea.Invoke(rock, new object[] { first, hit }) && s_checkSupport != null) s_checkSupport.Invoke(rock, null); }
            catch (System.Exception e) { log("orecheck: hit threw " + e.Message); }
            // Gives the deposit time to break off unsupported parts before counting.
            yield return new WaitForSeconds(6f);

            int after = 0;
            // rock != null uses Unity's destroyed-object test; parts is still the list read before
            // the hit.
            if (rock != null && parts != null) foreach (object area in parts) if ((float)F(area, "m_health") > 0f) after++;
            string note2 = "standing before " + standing + ", after hitting part " + first + ": " + (rock == null ? "deposit gone" : after + " standing");
            // Fresh passes if the deposit survives with at most one part lost: 8 standing needs at
            // least 7 after. The other case passes if the deposit is gone, nothing stands, or more
            // than one part fell: 8 standing needs 6 or fewer.
            if (fresh)
                check("orefresh: an untouched deposit stays up after one hit (only the hit part breaks)", rock != null && after >= standing - 1, note2);
            else
                check("orecheck: after mining one part, the unsupported rest collapses", rock == null || after == 0 || after < standing - 1, note2);
        }
    }
}
