/*
 * A coroutine test for the SmallPickables removal. It first checks that the configured name list
 * and the game's prefab table agree. Then, for each listed prefab plus a RaspberryBush control, it
 * spawns plants in front of the player and runs paired phases: a hit and lowered ground, each
 * first with SmallPickables.Bypass on (the plant must stay) and then with it off (the plant must
 * go, with no new drop). Listed plants also get a cultivate-paint pass that must leave them
 * standing. Results are reported through the check and skip callbacks, and the shared static
 * Bypass flag is set and reset around every phase.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace CalvaTec
{
    /// <summary>
    /// Checks that listed small pickables are removed by a hit or by ground lowered under them,
    /// with no drop, and that a raspberry bush as control is left alone.
    /// </summary>
    internal static class SmallPickablesTest
    {
        /// <summary>
        /// Resolved once when the class loads; it is null if no method with this signature exists,
        /// and Run then fails the test instead of invoking it.
        /// </summary>
        private static readonly System.Reflection.MethodInfo s_doOp =
            HarmonyLib.AccessTools.Method(typeof(TerrainComp), "DoOperation",
                new Type[] { typeof(Vector3), typeof(Vector3), typeof(TerrainOp.Settings) });

        /// <summary>
        /// Counts colliders rather than items, so a drop with several colliders counts more than
        /// once; the callers only compare counts taken at the same spot before and after.
        /// </summary>
        private static int Drops(Vector3 at, float r)
        {
            int n = 0;
            foreach (Collider col in Physics.OverlapSphere(at, r))
                if (col != null && col.GetComponentInParent<ItemDrop>() != null) n++;
            return n;
        }

        /// <summary>
        /// Returns null for an unknown prefab name. The Y coordinate is snapped to the terrain so
        /// the plant rests on the ground that the lowering phases move.
        /// </summary>
        private static GameObject Spawn(string prefab, Vector3 at)
        {
            GameObject g = ZNetScene.instance.GetPrefab(prefab);
            if (g == null) return null;
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            return UnityEngine.Object.Instantiate(g, at, Quaternion.identity);
        }

        /// <summary>True once the object or its network view is gone.</summary>
        private static bool Gone(GameObject g)
        {
            if (g == null) return true;
            ZNetView z = g.GetComponent<ZNetView>();
            return z == null || !z.IsValid();
        }

        /// <summary>Removes an object through the network scene when it has a valid view, else directly.</summary>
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

        /// <summary>Hits the object the way a projectile does: through its own collider, on the layers a projectile hits.</summary>
        private static bool Hit(GameObject g, out string why)
        {
            why = "";
            // Only colliders on these layers can be struck, mirroring the layers a projectile
            // tests.
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                "piece_nonsolid", "character", "character_net", "character_ghost", "hitbox",
                "character_noenv", "vehicle");
            foreach (Collider col in g.GetComponentsInChildren<Collider>())
            {
                if (col.isTrigger) continue;
                // Layer bit test; a collider on layer 9 needs bit 512 set in the mask, and
                // triggers are skipped first.
                if (((1 << col.gameObject.layer) & mask) == 0) continue;
                // Maps the collider to the object that receives damage, which may be a parent;
                // colliders that lead to no IDestructible are passed over.
                GameObject owner = Projectile.FindHitObject(col);
                IDestructible d = owner != null ? owner.GetComponent<IDestructible>() : null;
                if ((object)d == null) continue;
                HitData h = new HitData();
                // Only the first collider that qualifies is damaged, once, with 5 slash.
                h.m_damage.m_slash = 5f;
                h.m_point = col.bounds.center;
                h.m_dir = UnityEngine.Vector3.down;
                d.Damage(h);
                why = "hit " + col.name + " (layer " + LayerMask.LayerToName(col.gameObject.layer) + ")";
                return true;
            }
            why = "no collider on an attack layer leads to an IDestructible";
            return false;
        }

        /// <summary>
        /// Changes the ground under a point with the game's terrain operation.
        /// The method is not public, so it is reached through a cached reflection lookup.
        /// </summary>
        private static void Ground(Vector3 at, bool raise, float delta, bool paint)
        {
            // Raise with a negative delta lowers the ground; callers pass -0.5 for a half-metre
            // drop. The operation covers a 1.2 m square with zero falloff power, and when paint is
            // true it also applies Cultivate paint over the same radius.
            TerrainOp.Settings s = new TerrainOp.Settings();
            s.m_level = false;
            s.m_smooth = false;
            s.m_raise = raise;
            s.m_raiseRadius = 1.2f;
            s.m_raiseDelta = delta;
            s.m_raisePower = 0f;
            s.m_square = true;
            s.m_paintCleared = paint;
            s.m_paintType = TerrainModifier.PaintType.Cultivate;
            s.m_paintRadius = 1.2f;
            s.m_paintStrength = 1f;
            // The operation is centred on the terrain surface at the point's x and z, not at the
            // caller's y.
            float gh = ZoneSystem.instance.GetGroundHeight(at);
            Vector3 point = new Vector3(at.x, gh, at.z);
            List<Heightmap> maps = new List<Heightmap>();
            // A 1.2 m square can straddle heightmap borders, so every heightmap within 1.5 m
            // receives the same operation.
            Heightmap.FindHeightmap(point, 1.5f, maps);
            foreach (Heightmap hm in maps)
            {
                TerrainComp tc = hm.GetAndCreateTerrainCompiler();
                if (tc == null) continue;
                ZNetView zz = tc.GetComponent<ZNetView>();
                // Ownership is claimed before the terrain component is modified.
                if (zz != null && zz.IsValid() && !zz.IsOwner()) zz.ClaimOwnership();
                s_doOp.Invoke(tc, new object[] { point, Vector3.zero, s });
            }
        }

        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check,
                                         Action<string, string> skip)
        {
            ZNetScene scene = ZNetScene.instance;
            Player p = Player.m_localPlayer;
            // A missing world or player is reported as a failed check, whereas the feature being
            // switched off is only a skip.
            if (scene == null || p == null || ZoneSystem.instance == null)
            {
                check("smallpickables", false, "needs a loaded world and a player");
                yield break;
            }
            if (!SmallPickables.Active)
            {
                skip("smallpickables", "[pickables] destroy_small_pickables is false in this balance file");
                yield break;
            }
            if (s_doOp == null)
            {
                check("smallpickables", false, "TerrainComp.DoOperation(Vector3, Vector3, Settings) not found");
                yield break;
            }

            // The coverage claim: every Pickable in the game that looks like these plants is listed.
            List<string> seen = new List<string>();
            List<string> missing = new List<string>();
            List<string> dangling = new List<string>();
            // Coverage in the game direction: every prefab with a Pickable whose lowercase name
            // contains one of the four words must be listed.
            foreach (GameObject g in scene.m_prefabs)
            {
                if (g == null || g.GetComponent<Pickable>() == null) continue;
                string n = g.name.ToLowerInvariant();
                if (!n.Contains("mushroom") && !n.Contains("puff") && !n.Contains("thistle")
                    && !n.Contains("dandelion")) continue;
                seen.Add(g.name);
                if (!SmallPickables.Listed(g.name)) missing.Add(g.name);
            }
            List<string> listed = new List<string>();
            // Reverse direction: each comma-separated entry must name an existing prefab. Blank
            // entries and "none" are ignored, and a null list is treated as empty, which fails the
            // check because at least one listed name is required.
            foreach (string raw in (SmallPickables.ListText ?? "").Split(','))
            {
                string n = raw.Trim();
                if (n.Length == 0 || n.ToLowerInvariant() == "none") continue;
                listed.Add(n);
                if (scene.GetPrefab(n) == null) dangling.Add(n);
            }
            check("smallpickables: every mushroom / puff / thistle / dandelion pickable in the game is listed, every listed name exists",
                missing.Count == 0 && dangling.Count == 0 && listed.Count > 0,
                "in the game: " + string.Join(", ", seen.ToArray()) + "; not listed: "
                    + (missing.Count > 0 ? string.Join(", ", missing.ToArray()) : "none")
                    + "; listed but missing: " + (dangling.Count > 0 ? string.Join(", ", dangling.ToArray()) : "none"));

            // God mode is switched on for the whole run; the earlier state is kept for restoring
            // afterwards.
            bool godWas = p.InGodMode();
            p.SetGodMode(true);
            Vector3 fwd = p.transform.forward; fwd.y = 0f;
            // The facing is flattened to horizontal; a straight up or down view falls back to
            // world forward.
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward; fwd.Normalize();
            // Horizontal perpendicular to the facing; the plants are laid out along it, starting 6
            // m ahead of the player.
            Vector3 line = Vector3.Cross(Vector3.up, fwd);
            Vector3 far = p.transform.position + fwd * 6f;
            List<string> prefabs = new List<string>(listed);
            prefabs.Add("RaspberryBush");
            int col = 0;
            string prefab;

            foreach (string name in prefabs)
            {
                prefab = name;
                bool bush = prefab == "RaspberryBush";
                // Each plant gets its own 6 m column, with the first at -27 m and the second at
                // -21 m. Along the facing, the hit test sits at 0 m and the three ground tests at
                // 5, 10 and 15 m.
                Vector3 at = far + line * (col * 6f - 27f); col++;
                Vector3 drier = at + fwd * 5f;    // the ground lowered with Bypass on
                Vector3 lowered = at + fwd * 10f; // the ground lowered with the removal live
                Vector3 paint = at + fwd * 15f;   // the plain cultivate paint
                // With Bypass on a hit must leave the plant; with it off the hit must remove it.
                SmallPickables.Bypass = true;
                GameObject G = Spawn(prefab, at);
                yield return new UnityEngine.WaitForSecondsRealtime(0.5f);
                string why;
                bool hit = (G != null) && Hit(G, out why);
                yield return new UnityEngine.WaitForSecondsRealtime(0.5f);
                // With Bypass on, the expected outcome is that Hit finds nothing to damage and the
                // plant remains.
                bool standsFail = !Gone(G);
                SmallPickables.Bypass = false;
                Kill(G);
                yield return new UnityEngine.WaitForSecondsRealtime(0.3f);
                // The drop baseline is taken after the fail-first plant is removed and before the
                // live one spawns at the same spot.
                int drops = Drops(at, 3f);
                GameObject P = Spawn(prefab, at);
                yield return new UnityEngine.WaitForSecondsRealtime(0.5f);
                Destructible d0 = P != null ? P.GetComponent<Destructible>() : null;
                // A plant counts as handled only if it carries a SmallPickableMark component.
                bool marked = P != null && P.GetComponent<SmallPickableMark>() != null;
                string whyHit = "";
                bool hitOne = (P != null) && Hit(P, out whyHit);
                if (P == null) whyHit = "spawn failed";
                yield return new UnityEngine.WaitForSecondsRealtime(1.0f);
                bool gone = Gone(P);
                int drops2 = Drops(at, 3f);
                if (!bush)
                {
                    check("smallpickables " + prefab + ": fail-first - with Bypass a hit finds nothing to damage and it stays",
                        !hit && standsFail, "hit something " + hit + ", stays " + standsFail);
                    check("smallpickables " + prefab + ": a hit (5 slash, through its collider) destroys it, no drop",
                        marked && hitOne && gone && !(drops2 > drops), whyHit
                            + ", marked " + marked + ", gone " + gone + ", item drops near it " + drops + " -> " + drops2);
                }
                else
                {
                    // The control passes only if the bush has no mark and its own Destructible
                    // still reports health 30, within 0.01.
                    check("smallpickables RaspberryBush control: not marked, its own Destructible unchanged (health "
                            + (d0 != null ? d0.m_health.ToString("0", CultureInfo.InvariantCulture) : "?") + ")",
                        !marked && d0 != null && Mathf.Abs(d0.m_health - 30f) < 0.01f, "marked " + marked + ", Destructible " + (d0 != null));
                    Kill(P);
                }

                // With Bypass on, lowered ground must leave the plant standing; with it off, it must remove it.
                SmallPickables.Bypass = true;
                GameObject G2 = Spawn(prefab, drier);
                yield return new UnityEngine.WaitForSecondsRealtime(0.5f);
                // The ground must actually fall by more than 0.3 m; otherwise "stays" would pass
                // even though nothing was lowered.
                float before = ZoneSystem.instance.GetGroundHeight(drier);
                Ground(drier, true, -0.5f, false);
                yield return new UnityEngine.WaitForSecondsRealtime(1.5f);
                bool standsDown = !Gone(G2);
                float afterDown = ZoneSystem.instance.GetGroundHeight(drier);
                SmallPickables.Bypass = false;
                Kill(G2);
                int dropsBefore = Drops(lowered, 3f);

                // The session-wide removal counter must rise during the live lowering; for the
                // bush it must not change.
                int destroyedBefore = SmallPickables.Destroyed;
                GameObject G3 = Spawn(prefab, lowered);
                // 0 stands for a failed spawn, and Decision is still queried with it.
                int id3 = G3 != null ? G3.GetInstanceID() : 0;
                yield return new UnityEngine.WaitForSecondsRealtime(0.5f);
                Ground(lowered, true, -0.5f, false);
                // Waits until it is gone or a decision on it is recorded, for at most 5.5 s.
                float waitUntil = 0f;
                // At most 22 polls of 0.25 s, that is 5.5 s, ending early once the plant is gone
                // or a decision for it is recorded.
                while (!Gone(G3) && SmallPickables.Decision(id3) == null && waitUntil < 5.5f)
                {
                    yield return new UnityEngine.WaitForSecondsRealtime(0.25f);
                    waitUntil += 0.25f;
                }
                yield return new UnityEngine.WaitForSecondsRealtime(0.3f);
                bool gone3 = Gone(G3);
                // The recorded decision text is used only in the report and is not part of any
                // check condition.
                string decision = SmallPickables.Decision(id3) ?? "no decision for this plant";
                int drops3 = Drops(lowered, 3f);
                if (!bush)
                {
                    check("smallpickables " + prefab + ": fail-first - with Bypass the ground lowered under it leaves it standing",
                        standsDown && (before - afterDown) > 0.3f,
                        "stays " + standsDown + ", ground " + before.ToString("0.00", CultureInfo.InvariantCulture)
                            + " -> " + afterDown.ToString("0.00", CultureInfo.InvariantCulture));
                    check("smallpickables " + prefab + ": the ground lowered 0.5 m under it destroys it, no drop",
                        gone3 && SmallPickables.Destroyed > destroyedBefore && !(drops3 > dropsBefore),
                        "gone " + gone3 + ", " + decision + ", item drops " + dropsBefore + " -> " + drops3);
                }
                else
                {
                    check("smallpickables RaspberryBush control: lowered ground does not destroy it through us",
                        !gone3 && SmallPickables.Destroyed == destroyedBefore,
                        "gone " + gone3 + ", " + decision);
                    Kill(G3);
                    // The bush control skips the paint phase and goes straight to the next prefab.
                    continue;
                }

                // Cultivate only rewrites the terrain paint, so the height is unchanged and the plant must stay.
                GameObject G4 = Spawn(prefab, paint);
                yield return new UnityEngine.WaitForSecondsRealtime(0.5f);
                // Raise false with a zero delta plus paint true applies only the Cultivate paint
                // to the terrain.
                Ground(paint, false, 0f, true);
                yield return new UnityEngine.WaitForSecondsRealtime(1.5f);
                bool gone4 = Gone(G4);
                check("smallpickables " + prefab + ": cultivate paint (no height change) leaves it",
                    !gone4, "stays " + !gone4);
                Kill(G4);
            }

            // Left off so that the removal is live once the test ends.
            SmallPickables.Bypass = false;
            // God mode is restored only while the same player is still the local one.
            if (Player.m_localPlayer == p) p.SetGodMode(godWas);
            // The counter is cumulative, so it includes plants removed in this test and any
            // removed earlier.
            log("smallpickables: " + SmallPickables.Destroyed + " pickable(s) removed for moved ground this session");
        }
    }
}
