/*
 * Runs a staged in-game check of an enemy-fire rule by placing wood walls in front of the local
 * player, hitting them with enemy fire and polling for a fire tagged with the wall's id. Run
 * drives everything. It first saves and changes world state through Enter and SetCfg, then runs
 * each case through Do, Shot and ShotOnce, and finally undoes its changes with RestoreCfg and
 * Exit. The nested coroutines are driven by calling MoveNext on the inner iterator and yielding
 * its Current, so every wait happens inside the single coroutine that runs Run. Two static fields
 * are shared across calls: s_shot picks each wall's lane, and s_saved records config values to put
 * back. Sweep and Kill remove spawned objects after each shot and at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using PrireTo;
using HarmonyLib;
using UnityEngine;

namespace AlroVel
{
    // Live test for the "any enemy fire" rule: spawns a wood wall in front of the player,
    // fires enemy projectiles (or a melee hit / an ownerless explosion) at it and watches
    // whether a chain-tagged fire appears on the wall within the watch time.
    //
    // - Fail-first: with the rule switched off, fireballs must light nothing.
    // - With the rule on, several fire enemies must light the wall; an arrow without fire
    //   damage must not.
    // - In rain (a forced environment, or simulated wetness when none makes it wet) wet
    //   pieces must not burn, and after the rain a fresh wall burns again.
    // - A shot that hits something other than the wall is fired again (up to 3 tries).
    //
    // In the Ashlands the test reports itself as skipped: vanilla fire rules apply there.
    //
    // The tier keys, the fire key, the weather and every config value written are saved
    // and restored in finally blocks, so an aborted run leaves the world as it was.
    internal static class FireAllTest
    {
        /// <summary>
        /// Selects how ShotOnce delivers the hit. Projectile mode spawns and launches a projectile
        /// prefab. Melee mode calls WearNTear.Damage directly inside a test melee context.
        /// Ownerless-AoE mode instantiates an explosion prefab beside the wall. Only projectile
        /// mode gets the search over up to 8 spots and the up-to-3 retries in Shot.
        /// </summary>
        private const int ModeProjectile = 0;
        private const int ModeMelee = 1;
        private const int ModeOwnerlessAoe = 2;
        /// <summary>
        /// Running shot counter, reset to 0 by Run and incremented once per spot ShotOnce tries. It
        /// picks a sideways lane so successive walls do not land on the same ground: counter 0
        /// gives lane -4, counter 4 gives lane 0, and counter 9 wraps back to lane -4.
        /// </summary>
        private static int s_shot;

        // The old value of every config entry the test writes (null = absent), keyed
        // "section|key", so it can be put back.
        private static readonly Dictionary<string, string> s_saved = new Dictionary<string, string>();

        /// <summary>
        /// Writes one config value and records what was there before. If the section table does not
        /// exist, it is created with case-insensitive keys.
        /// </summary>
        private static void SetCfg(string section, string key, string value)
        {
            Dictionary<string, string> table;
            if (!Balance.Current.Extra.TryGetValue(section, out table))
            {
                table = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                Balance.Current.Extra[section] = table;
            }
            var saved = section + "|" + key;
            // Only the first write of a key in a run is recorded. For example, "enabled" is set to
            // false and later to true, and the value restored is the one from before the test, not
            // the test's own false.
            if (!s_saved.ContainsKey(saved))
            {
                // Null marks a key that was absent, so RestoreCfg removes it instead of writing a
                // value.
                s_saved[saved] = table.TryGetValue(key, out var old) ? old : null;
            }
            table[key] = value;
            EFCfg.ForceRefresh();     // the cached config must see the new value
            FireAllCfg.ForceRefresh();
        }

        /// <summary>
        /// Puts every recorded value back. The section is the text before the first bar and the key
        /// is everything after it. An entry whose section table has disappeared in the meantime is
        /// skipped.
        /// </summary>
        private static void RestoreCfg()
        {
            foreach (var kv in s_saved)
            {
                int bar = kv.Key.IndexOf('|');
                if (!Balance.Current.Extra.TryGetValue(kv.Key.Substring(0, bar), out var table)) continue;
                var key = kv.Key.Substring(bar + 1);
                if (kv.Value == null) table.Remove(key);
                else table[key] = kv.Value;
            }
            // Cleared so the next run starts with an empty record; the refreshes after it make the
            // cached configs read the restored values.
            s_saved.Clear();
            EFCfg.ForceRefresh();
            FireAllCfg.ForceRefresh();
        }

        // What Enter changed, so Exit can put it back.
        private sealed class Env
        {
            internal List<string> All = new List<string>();   // every boss tier key plus the first key
            internal List<string> Had = new List<string>();   // the ones already set before the test
            internal bool FireKey;                            // GlobalKeys.Fire
            /// <summary>
            /// Holds the forced environment that was active before the test; a null there is stored
            /// as "" by Enter.
            /// </summary>
            internal string Weather = "";
        }

        /// <summary>
        /// Saves the global keys and weather that the test changes, then sets up a fixed state. The
        /// config is refreshed first so that BossKeys and FirstKey reflect the current values. The
        /// keys that were set are read before any are removed, because clearing first would lose
        /// the record in Had.
        /// </summary>
        private static Env Enter()
        {
            var env = new Env();
            var zs = ZoneSystem.instance;
            EFCfg.ForceRefresh();

            env.All.AddRange(EFCfg.BossKeys);
            // The Elder key is added only when it is not already one of the boss keys. This way it
            // is saved, cleared and restored like the others without appearing twice.
            if (!env.All.Contains(EFCfg.FirstKey)) env.All.Add(EFCfg.FirstKey);
            foreach (var key in env.All)
            {
                if (zs.GetGlobalKey(key)) env.Had.Add(key);
            }

            // Clear the tier keys that were set, then set only the Elder key.
            foreach (var key in env.All)
            {
                if (zs.GetGlobalKey(key)) zs.RemoveGlobalKey(key);
            }
            // After this only the Elder key is set among the tier keys, so EF.BudgetNow reports
            // the Elder tier's budget for every shot.
            zs.SetGlobalKey(EFCfg.FirstKey);

            env.FireKey = zs.GetGlobalKey(GlobalKeys.Fire);
            // The Fire key is removed so vanilla burning does not light the walls and mask the
            // rule under test.
            if (env.FireKey) zs.RemoveGlobalKey(GlobalKeys.Fire);   // off for the duration of the test

            env.Weather = EnvMan.instance.m_debugEnv ?? "";
            EnvMan.instance.m_debugEnv = "Clear";

            return env;
        }

        /// <summary>
        /// Undoes Enter. Every tier key is removed, including the Elder key that Enter set, and
        /// then only the keys recorded in Had are set again. The Elder key therefore survives only
        /// if it was set before the test. A null env means Enter never returned, and nothing is
        /// done.
        /// </summary>
        private static void Exit(Env e)
        {
            if (e == null) return;
            try
            {
                var zs = ZoneSystem.instance;
                foreach (var key in e.All)
                {
                    if (zs.GetGlobalKey(key)) zs.RemoveGlobalKey(key);
                }
                foreach (var key in e.Had)
                {
                    zs.SetGlobalKey(key);
                }
                if (e.FireKey) zs.SetGlobalKey(GlobalKeys.Fire);
                // EnvMan is checked again because Exit also runs from Run's finally, where the
                // world may already be unloading.
                if (EnvMan.instance != null) EnvMan.instance.m_debugEnv = e.Weather;
            }
            catch (Exception ex)
            {
                // The exception is logged rather than rethrown, so the DirectFire and FireAll
                // resets that follow Exit in Run's finally still run.
                Debug.LogWarning("fireall: could not restore keys / weather: " + ex.Message);
            }
        }

        // Networked objects are claimed first so they can be destroyed through the scene.
        private static void Kill(GameObject go)
        {
            if (go == null) return;
            var znv = go.GetComponent<ZNetView>();
            if (znv != null && znv.IsValid())
            {
                if (!znv.IsOwner()) znv.ClaimOwnership();
                ZNetScene.instance.Destroy(go);
            }
            else
            {
                // Objects without a valid network view are destroyed through Unity directly.
                UnityEngine.Object.Destroy(go);
            }
        }

        // A fire tagged with the wall's piece id.
        private static bool Burning(string pieceId)
        {
            // Iterates over a copy of the static fire list. It returns true at the first fire
            // whose K_PIECE tag equals the wall id that ShotOnce got from EF.IdStr.
            foreach (var f in new List<Fire>(Fire.s_fires))
            {
                if (f == null) continue;
                var nv = f.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && nv.GetZDO().GetString(EF.K_PIECE, "") == pieceId) return true;
            }
            return false;
        }

        // Removes everything the test can have left behind: chain-tagged fires, Cinders
        // and the Aoes of the tested explosions.  Returns how many objects went.
        private static int Sweep()
        {
            // Each destroyed object adds one to the count. If an exception interrupts the sweep,
            // the count of objects removed so far is still returned.
            int removed = 0;
            try
            {
                // A copy is iterated so that any change Kill makes to the static list does not
                // disturb the loop.
                foreach (var f in new List<Fire>(Fire.s_fires))
                {
                    if (f == null) continue;
                    var nv = f.GetComponent<ZNetView>();
                    if (nv == null || !nv.IsValid()) continue;
                    // Only fires carrying a non-empty K_CHAIN tag are removed; other fires in the
                    // world stay.
                    if (nv.GetZDO().GetString(EF.K_CHAIN, "").Length > 0) { Kill(f.gameObject); removed++; }
                }
                // Every Cinder in the scene is removed, whatever spawned it.
                foreach (var c in UnityEngine.Object.FindObjectsOfType<Cinder>())
                {
                    if (c == null) continue;
                    Kill(c.gameObject);
                    removed++;
                }
                // Only Aoes of these four prefab names are removed. The nearest network view up
                // the hierarchy is destroyed, so the whole networked object goes and not just the
                // Aoe component.
                var names = new List<string> { "BlobLava_explosion", "FallenValkyrie_projectile_explosion", "charred_fireball_aoe", "DvergerStaffFire_fire_aoe" };
                foreach (var a in UnityEngine.Object.FindObjectsOfType<Aoe>())
                {
                    if (a == null) continue;
                    var name = Utils.GetPrefabName(a.gameObject);
                    if (!names.Contains(name)) continue;
                    var owner = a.GetComponentInParent<ZNetView>();
                    Kill(owner != null ? owner.gameObject : a.gameObject);
                    removed++;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("fireall sweep: " + ex.Message);
            }
            return removed;
        }

        // The damage of the weapon that fires the given projectile (or, without a
        // projectile, of the first weapon with fire damage), taken from the attacker's
        // m_defaultItems / m_randomWeapon / m_randomSets; fallbackFire when none matches.
        private static HitData.DamageTypes WeaponDamage(GameObject owner, string projectile, float fallbackFire, out string src)
        {
            // Only fire is set in the fallback, so fallback 100 reports as fire 100 with blunt,
            // pierce and chop 0. A null owner or one without Humanoid gets this fallback with src
            // "fallback".
            src = "fallback";
            var zero = new HitData.DamageTypes { m_fire = fallbackFire };
            var h = owner != null ? owner.GetComponent<Humanoid>() : null;
            if (h == null) return zero;

            // The pool is searched in order: default items, then random weapons, then the items of
            // every random set. The first match wins.
            var pool = new List<GameObject>();
            if (h.m_defaultItems != null) pool.AddRange(h.m_defaultItems);
            if (h.m_randomWeapon != null) pool.AddRange(h.m_randomWeapon);
            if (h.m_randomSets != null)
            {
                foreach (var set in h.m_randomSets)
                {
                    if (set != null && set.m_items != null) pool.AddRange(set.m_items);
                }
            }
            foreach (var o in pool)
            {
                if (o == null) continue;
                var item = o.GetComponent<ItemDrop>();
                if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null) continue;
                var s = item.m_itemData.m_shared;
                // With no projectile name, the first item with fire damage above 0 matches. Melee
                // mode uses this to find the torch. Otherwise the weapon's attack projectile
                // prefab name must equal the given name exactly.
                var projMatch = projectile == null
                    ? s.m_damages.m_fire > 0f
                    : s.m_attack != null && s.m_attack.m_attackProjectile != null
                      && s.m_attack.m_attackProjectile.name == projectile;
                if (!projMatch) continue;
                src = o.name;
                return s.m_damages;
            }
            return zero;
        }

        private static string DmgText(HitData.DamageTypes d)
        {
            // Values are rounded to whole numbers in invariant culture; for example, fire 45.6 is
            // shown as "fire 46".
            return "fire " + d.m_fire.ToString("0", CultureInfo.InvariantCulture)
                + ", blunt " + d.m_blunt.ToString("0", CultureInfo.InvariantCulture)
                + ", pierce " + d.m_pierce.ToString("0", CultureInfo.InvariantCulture)
                + ", chop " + d.m_chop.ToString("0", CultureInfo.InvariantCulture);
        }

        // One shot, fired again (up to 3 tries) when a projectile neither failed nor
        // burned anything and the hit was reported as not on a burnable piece.  The last
        // attempt's report stands either way.
        private static IEnumerator Shot(Player pl, int mode, string ownerPrefab, string thing, float fallbackFire, float watch, Result r)
        {
            // Each try gets a fresh Result so flags from a missed shot do not carry over. Each try
            // also calls ShotOnce again, which advances s_shot and so uses a new lane. A failed
            // try, such as a spawn failure, is never repeated.
            for (int tries = 1; tries <= 3; tries++)
            {
                var inner = new Result();
                var it = ShotOnce(pl, mode, ownerPrefab, thing, fallbackFire, watch, inner);
                while (it.MoveNext()) yield return it.Current;
                // Off-target is recognised only from the text FireAll.LastWhy left. For example,
                // try 1 reports "not a burnable piece" with nothing burned, so try 2 runs. If try
                // 3 reports the same, its result is copied as it is.
                bool offTarget = mode == ModeProjectile && !inner.Failed && !inner.Burned
                    && inner.Why.IndexOf("not a burnable piece", StringComparison.Ordinal) >= 0;
                if (offTarget && tries < 3)
                {
                    Debug.Log("fireall: the shot hit something else (" + inner.Why + "), firing again (try " + (tries + 1) + ")");
                    continue;
                }
                // Fields are copied into the caller's Result because the caller keeps its own
                // reference and reads it after the iterator ends.
                r.Burned = inner.Burned;
                r.WallWet = inner.WallWet;
                r.Failed = inner.Failed;
                r.At = inner.At;
                r.Budget = inner.Budget;
                r.Note = inner.Note;
                r.Why = inner.Why;
                r.Requested = inner.Requested;
                r.Damage = inner.Damage;
                yield break;
            }
        }

        /// <summary>
        /// Spawns a wall and optionally a shooter, finds a clear line of fire, delivers one hit and
        /// watches for watch seconds of real time.
        /// </summary>
        private static IEnumerator ShotOnce(Player pl, int mode, string ownerPrefab, string thing, float fallbackFire, float watch, Result r)
        {
            var spawn = ZNetScene.instance;
            var made = new List<GameObject>();
            var rawFwd = pl.transform.position;
            var fwd = pl.transform.forward;
            fwd.y = 0f;
            // The forward vector is flattened to the horizontal. If the player looks nearly
            // straight up or down, its horizontal part is under 0.1 m long and world forward is
            // used instead.
            fwd = fwd.sqrMagnitude < 0.01f ? Vector3.forward : fwd.normalized;
            // Cross(up, fwd) lies horizontal and perpendicular to fwd; with fwd along world
            // forward it is world right, so positive lanes sit to the player's right.
            var side = Vector3.Cross(Vector3.up, fwd);

            // The finally destroys everything in made on every exit, including the yield breaks
            // for failed spawns, a blocked line or a missing Projectile.
            try
            {
                // The Elder key must still be there at shot time.
                var zs = ZoneSystem.instance;
                if (!zs.GetGlobalKey(EFCfg.FirstKey))
                {
                    zs.SetGlobalKey(EFCfg.FirstKey);
                    Debug.LogWarning("fireall: the Elder key had vanished before a shot - set again");
                }

                // The budget is recorded before the hit so the report shows what was available at
                // shot time.
                r.Budget = EF.BudgetNow();

                // Up to 8 spots in front of the player (one for the other modes) are tried
                // until the sphere cast from the muzzle reaches the wall first.
                GameObject wall = null, shooter = null;
                Character owner = null;
                WearNTear wntOff = null;
                ZNetView znvOff = null;
                string off = "";
                Vector3 center = Vector3.zero, muzzle = Vector3.zero, dir = Vector3.forward;
                bool clear = false;
                int attempts = mode == ModeProjectile ? 8 : 1;
                for (int attempt = 0; attempt < attempts && !clear; attempt++)
                {
                    // Remove the previous spot's wall and shooter
                    if (wall != null) { Kill(wall); made.Remove(wall); }
                    if (shooter != null) { Kill(shooter); made.Remove(shooter); }

                    int counter = s_shot++;
                    int lane = (counter % 9) - 4;
                    // The distance cycles 6, 8 and 10 m with the attempt, and the lane shifts the
                    // spot 4 m sideways per step, from -16 to 16 m. For example, counter 5 with
                    // attempt 1 gives lane 1, 8 m ahead and 4 m to the right.
                    var spot = rawFwd + fwd * (6f + 2f * (attempt % 3)) + side * (4f * lane);
                    spot.y = ZoneSystem.instance.GetGroundHeight(spot);

                    // facing the player
                    wall = UnityEngine.Object.Instantiate(spawn.GetPrefab("woodwall"), spot, Quaternion.LookRotation(-fwd));
                    made.Add(wall);
                    // The wall is moved so that its first collider sits on the ground.
                    var bottom = wall.GetComponentInChildren<Collider>();
                    // Only the first child collider is used. For example, ground at 10 with that
                    // collider's bottom at 9.7 lifts the wall by 0.25, leaving the bottom 5 cm
                    // below ground.
                    if (bottom != null)
                        wall.transform.position += Vector3.up * (spot.y - bottom.bounds.min.y - 0.05f);

                    if (ownerPrefab != null)
                    {
                        // The shooter stands 10 m beyond the wall on the far side from the player
                        // and 1 m up. It only supplies the attacker and the weapon damage; the
                        // projectile itself starts at the muzzle.
                        shooter = UnityEngine.Object.Instantiate(spawn.GetPrefab(ownerPrefab), spot + fwd * 10f + Vector3.up, Quaternion.identity);
                        made.Add(shooter);
                        // The AI is switched off so the shooter neither moves nor attacks on its own.
                        foreach (var ai in shooter.GetComponentsInChildren<BaseAI>()) ai.enabled = false;
                        owner = shooter.GetComponent<Character>();
                    }

                    wntOff = wall.GetComponent<WearNTear>();
                    znvOff = wall.GetComponent<ZNetView>();
                    // A Character is required only when an owner prefab was given; the ownerless
                    // explosion passes null.
                    if (ownerPrefab != null && owner == null || wntOff == null || znvOff == null || !znvOff.IsValid())
                    {
                        r.Failed = true;
                        r.Note = "spawn failed (character " + (owner != null) + ", wall " + (wntOff != null) + ")";
                        yield break;
                    }

                    // The wall's id string, which Burning compares with each fire's K_PIECE tag.
                    off = EF.IdStr(znvOff.GetZDO().m_uid);
                    yield return new WaitForSecondsRealtime(0.5f);   // Awake / ZDO data

                    // Makes physics queries see the wall at its moved position before the bounds
                    // are read and the sphere cast runs.
                    Physics.SyncTransforms();
                    // The shot aims at the centre of the wall's solid colliders.
                    Bounds box = new Bounds(wall.transform.position, Vector3.zero);
                    bool boxOk = false;
                    foreach (var col in wall.GetComponentsInChildren<Collider>())
                    {
                        if (col.isTrigger) continue;
                        if (!boxOk) { box = col.bounds; boxOk = true; }
                        else box.Encapsulate(col.bounds);
                    }
                    center = box.center;
                    // The muzzle sits 4 m past the wall centre on the shooter's side, so dir
                    // points back toward the player through the wall.
                    muzzle = center + fwd * (mode == ModeProjectile ? 4.0f : 4.0f);
                    dir = (center - muzzle).normalized;

                    if (mode != ModeProjectile) { clear = true; break; }

                    // The nearest hit that is not part of the shooter must be the wall.
                    var hits = Physics.SphereCastAll(muzzle, 0.2f, dir, 4.5f, ~0, QueryTriggerInteraction.Ignore);
                    float best = float.MaxValue;
                    string bestName = "";
                    bool frontOk = false;
                    foreach (var h in hits)
                    {
                        if (h.collider == null) continue;
                        if (shooter != null && h.collider.transform.IsChildOf(shooter.transform)) continue;
                        // Hits at distance 0 are skipped; Unity reports colliders that already
                        // overlap the sphere at its start that way.
                        if (h.distance <= 0f || h.distance >= best) continue;
                        best = h.distance;
                        // Only the nearest remaining hit decides the result. For example, a rock
                        // at 2 m in front of the wall at 3.9 m marks the spot as blocked.
                        frontOk = h.collider.transform.IsChildOf(wall.transform);
                        bestName = h.collider.gameObject.name;
                    }
                    clear = frontOk;
                    if (!clear)
                    {
                        Debug.Log("fireall: spot " + lane + " blocked by '" + bestName + "', trying another");
                    }
                }

                // Melee and AoE modes leave the loop with clear already set, so only projectile
                // mode can reach this failure, after all 8 spots.
                if (!clear)
                {
                    r.Failed = true;
                    r.Note = "no free line of fire to a wall in " + attempts + " spots";
                    yield break;
                }

                // Wetness is read before the shot.
                r.WallWet = DirectFire.IsWet(wntOff);

                // LastWhy is reset and the request counter is recorded, so Why and Requested
                // describe this shot only.
                FireAll.LastWhy = "(no hit seen)";
                int requestedBefore = FireAll.Requested;

                if (mode == ModeProjectile)
                {
                    string dmgSrc;
                    var dmgTypes = WeaponDamage(shooter, thing, fallbackFire, out dmgSrc);
                    r.Damage = DmgText(dmgTypes) + " from " + dmgSrc;
                    // The projectile starts at the muzzle and is set up with 40 m/s along dir, so
                    // it covers the 4 m to the centre in about 0.1 s.
                    var go = UnityEngine.Object.Instantiate(spawn.GetPrefab(thing), muzzle, Quaternion.LookRotation(dir));
                    made.Add(go);
                    var proj = go.GetComponent<Projectile>();
                    // The spawned object is already in made, so the finally removes it even though
                    // it has no Projectile.
                    if (proj == null)
                    {
                        r.Failed = true;
                        r.Note = thing + " has no Projectile";
                        yield break;
                    }
                    var damage = new HitData();
                    damage.m_damage = dmgTypes;
                    damage.SetAttacker(owner);
                    proj.Setup(owner, dir * 40f, -1f, damage, null, null);
                }
                else if (mode == ModeMelee)
                {
                    string dmgSrc;
                    var meleeDmg = WeaponDamage(shooter, null, fallbackFire, out dmgSrc);
                    r.Damage = DmgText(meleeDmg) + " from " + dmgSrc + " (simulated swing context)";
                    var hit = new HitData();
                    hit.m_damage = meleeDmg;
                    // The hit point lies 0.2 m past the centre on the shooter's side, with the
                    // direction pointing toward the player.
                    hit.m_point = center + fwd * 0.2f;
                    hit.m_dir = -fwd;
                    hit.m_hitCollider = wall.GetComponentInChildren<Collider>();
                    hit.m_hitType = HitData.HitType.EnemyHit;
                    hit.SetAttacker(owner);
                    // The attacker is the simulated melee context around the hit.
                    FireAll.TestMeleeContext(owner);
                    // The finally ends the melee context even if Damage throws, so the context
                    // never lasts beyond this one hit.
                    try { wntOff.Damage(hit); } finally { FireAll.ExitMelee(); }
                }
                else
                {
                    // high health so the explosion does not break the wall
                    wntOff.m_health = 5000f;
                    // The networked health is set as well, so the component and its ZDO both read
                    // 5000.
                    znvOff.GetZDO().Set(ZDOVars.s_health, 5000f);
                    r.Damage = thing + " (no owner; test wall health 5000)";

                    // The explosion appears 1 m from the wall centre on the shooter's side, with
                    // no owner attached.
                    var go = UnityEngine.Object.Instantiate(spawn.GetPrefab(thing), center + fwd * 1.0f, Quaternion.identity);
                    made.Add(go);
                }

                // Polls once per frame in real time for the whole watch period, even after a burn
                // is seen. The first detection time is kept in At, and Requested and Why then
                // cover the full window.
                float t0 = Time.realtimeSinceStartup;
                while (Time.realtimeSinceStartup - t0 < watch)
                {
                    if (!r.Burned && Burning(off)) { r.Burned = true; r.At = Time.realtimeSinceStartup - t0; }
                    yield return null;
                }

                r.Requested = FireAll.Requested > requestedBefore;
                r.Why = FireAll.LastWhy;
            }
            finally
            {
                try
                {
                    foreach (var go in made) Kill(go);
                    Sweep();
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("fireall cleanup: " + ex.Message);
                }
            }

            // Reached only when the shot ran to the end; the yield breaks inside the try skip this
            // second sweep.
            yield return new WaitForSecondsRealtime(0.3f);
            Sweep();   // anything a still-burning fire left
        }

        private sealed class Result
        {
            internal bool Burned;
            internal bool WallWet;
            internal bool Failed;
            /// <summary>
            /// -1 means no burn was seen.
            /// </summary>
            internal float At = -1f;
            internal string Note = "";
            internal string Why = "";
            internal string Damage = "";
            internal bool Requested;
            internal int Budget;

            internal string Text()
            {
                // A failed result shows only its Note. "rain now" is read when Text is called, not
                // when the shot was fired.
                return Failed
                    ? Note
                    : "burned " + Burned + (Burned ? " after " + At.ToString("0.00", CultureInfo.InvariantCulture) + " s" : "")
                      + " | request " + Requested + " | why: " + Why
                      + " | hit " + Damage + " | budget " + Budget + ", rain now " + EnvMan.IsWet()
                      + ", wall wet " + WallWet;
            }
        }

        // Forces rainy environments one after another (the second pass with snow_is_dry
        // off) until EnvMan reports wet, waiting up to 8 s for each.  When none does,
        // wetness is simulated.  tier[0] is the pass that worked (3 = simulated), how[0]
        // says how the rain was made.
        private static IEnumerator MakeRain(int[] tier, string[] how)
        {
            // Iterators cannot take out parameters, so tier and how are one-element arrays the
            // caller reads afterwards. The worst case waits 1.5 s plus 2 passes times 3
            // environments times 8 s, about 49.5 s, before falling back to simulation.
            for (int pass = 1; pass <= 2; pass++)
            {
                if (pass == 2)
                {
                    // Written through SetCfg so the old value is recorded; Run puts it back right
                    // after the rain cases.
                    SetCfg("weather", "snow_is_dry", "false");
                    yield return new WaitForSecondsRealtime(1.5f);
                }
                var order = new[] { "Rain", "LightRain", "ThunderStorm" };
                foreach (var name in order)
                {
                    string how1 = "forced environment '" + name + "'" + (pass == 2 ? " with snow_is_dry off" : "");
                    EnvMan.instance.m_debugEnv = name;
                    float t0 = Time.realtimeSinceStartup;
                    while (!EnvMan.IsWet() && Time.realtimeSinceStartup - t0 < 8f)
                    {
                        yield return null;
                    }
                    if (!EnvMan.IsWet()) continue;
                    tier[0] = pass;
                    how[0] = how1;
                    // A successful environment gets a further second to settle before the shots.
                    yield return new WaitForSecondsRealtime(1f);
                    yield break;
                }
            }
            // No forced environment made it wet: the rain is simulated, and the log says so
            var cur = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
            tier[0] = 3;
            how[0] = "SIMULATED (DirectFire.TestWet): no forced environment made EnvMan.IsWet() true; current environment '" + (cur != null ? cur.m_name : "?") + "'";
            DirectFire.TestWet = 1;   // simulated rain for the piece-level tests
        }

        /// <summary>
        /// Every case uses a 2-second watch; the checks then require a burn within 1 s.
        /// </summary>
        private static IEnumerator Do(Player pl, int mode, string ownerPrefab, string thing, float fallbackFire, Result r)
        {
            var it = Shot(pl, mode, ownerPrefab, thing, fallbackFire, 2f, r);
            while (it.MoveNext()) yield return it.Current;
        }

        // The whole test: check reports a result, skip a check that cannot run here.
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            var scene = ZNetScene.instance;
            var pl = Player.m_localPlayer;
            // Every precondition is checked before Enter, so a run that stops here has changed
            // nothing.
            if (scene == null || pl == null || ZNet.instance == null || ZoneSystem.instance == null || EnvMan.instance == null || Balance.Current == null)
            {
                check("fireall", false, "needs a loaded world, a player and the balance file");
                yield break;
            }

            var prefabs = new[] { "woodwall", "GoblinShaman", "GoblinShaman_projectile_fireball", "DvergerMageFire", "DvergerStaffFire_fireball_projectile", "Charred_Mage", "charred_fireball_projectile", "FallenValkyrie", "fallenvalkyrie_spit_projectile", "Charred_Archer", "charred_bow_projectile", "Goblin", "BlobLava_explosion" };
            // All prefabs are checked before any world state changes, so one missing name aborts
            // the run at once.
            foreach (var name in prefabs)
            {
                if (scene.GetPrefab(name) == null)
                {
                    check("fireall", false, "no prefab " + name);
                    yield break;
                }
            }

            // The Ashlands case is also skipped before Enter, leaving keys, weather and config
            // untouched.
            if (Heightmap.FindBiome(pl.transform.position) == Heightmap.Biome.AshLands)
            {
                skip("fireall", "this is the Ashlands (vanilla fire rules) - move to another biome first");
                yield break;
            }

            Env env = null;
            // Request count at the start, used only by the final log line.
            int requestedAtStart = FireAll.Requested;
            // Resets the lane counter so every run starts at lane -4.
            s_shot = 0;
            IEnumerator it;
            try
            {
                env = Enter();
                // Sparks and direct ignition are switched off so only the rule under test can
                // light a wall. The rule itself starts off for the fail-first cases.
                SetCfg("enemy_fire", "enemy_sparks", "false");
                SetCfg("enemy_fire", "direct_ignite_prefabs", "none");
                SetCfg("enemy_fire_all", "enabled", "false");
                // TestWet -1 turns simulated wetness off, and the resets clear DirectFire and
                // FireAll state before the first shot.
                DirectFire.Reset();
                DirectFire.TestWet = -1;
                FireAll.Reset();
                // Removes leftovers from earlier runs so they cannot count as this run's fires.
                Sweep();

                // With a budget of 0 the burn checks would say nothing about the rule, so the run
                // stops; the finally still restores everything.
                if (EF.BudgetNow() <= 0)
                {
                    check("fireall: precondition - Elder tier budget", false, "budget is 0 with the Elder key set; first_boss_key is " + EFCfg.FirstKey);
                    yield break;
                }

                var curEnv = EnvMan.instance.GetCurrentEnvironment();
                log("INFO fireall: budget " + EF.BudgetNow()
                    + ", spark_min_fire " + EFCfg.SparkMinFire.ToString("0.##", CultureInfo.InvariantCulture)
                    + ", environment '" + (curEnv != null ? curEnv.m_name : "?") + "'");
                yield return new WaitForSecondsRealtime(1.5f);

                // Fail-first: with the rule switched off nothing burns
                var offShaman = new Result();
                it = Do(pl, ModeProjectile, "GoblinShaman", "GoblinShaman_projectile_fireball", 100f, offShaman);
                while (it.MoveNext()) yield return it.Current;
                check("fireall: fail-first - switch off: a Goblin shaman fireball lights nothing", !offShaman.Failed && !offShaman.Burned, offShaman.Text());

                var offMage = new Result();
                it = Do(pl, ModeProjectile, "Charred_Mage", "charred_fireball_projectile", 0f, offMage);
                while (it.MoveNext()) yield return it.Current;
                check("fireall: fail-first - switch off: a Charred mage fireball lights nothing", !offMage.Failed && !offMage.Burned, offMage.Text());

                SetCfg("enemy_fire_all", "enabled", "true");

                // owner prefab, projectile, fallback fire damage, label
                var shooters = new[]
                {
                    new[] { "GoblinShaman", "GoblinShaman_projectile_fireball", "100", "Goblin shaman fireball (fire in the hit)" },
                    new[] { "DvergerMageFire", "DvergerStaffFire_fireball_projectile", "130", "Dvergr fire mage fireball (fire in the hit)" },
                    new[] { "Charred_Mage", "charred_fireball_projectile", "0", "Charred mage fireball (fire only in its explosion)" },
                    new[] { "FallenValkyrie", "fallenvalkyrie_spit_projectile", "0", "Fallen Valkyrie spit (fire only in its explosion Aoe)" },
                };
                int lit = 0;
                foreach (var row in shooters)
                {
                    var res = new Result();
                    // Parsed in invariant culture so the fallback column reads the same in any
                    // locale.
                    it = Do(pl, ModeProjectile, row[0], row[1], float.Parse(row[2], CultureInfo.InvariantCulture), res);
                    while (it.MoveNext()) yield return it.Current;
                    // Counts rows with the same condition as the check; for example, three passing
                    // rows out of four satisfy the check after the loop.
                    if (!res.Failed && res.Burned && res.At <= 1f) lit++;
                    check("fireall: Clear - " + row[3] + " lights the wood wall within 1 s", !res.Failed && res.Burned && res.At <= 1f, res.Text());
                }
                check("fireall: at least 3 different fire enemies lit a wall", lit >= 3, lit + " of " + shooters.Length);

                var archer = new Result();
                it = Do(pl, ModeProjectile, "Charred_Archer", "charred_bow_projectile", 0f, archer);
                while (it.MoveNext()) yield return it.Current;
                // Also requires that no request was sent, so the rule must not even have tried to
                // light the wall.
                check("fireall: a Charred archer's arrow (no fire damage) lights nothing", !archer.Failed && !archer.Burned && !archer.Requested, archer.Text());

                var torch = new Result();
                // No projectile name is passed, so WeaponDamage takes the Goblin's first fire
                // weapon, or fire 45 when none matches.
                it = Do(pl, ModeMelee, "Goblin", null, 45f, torch);
                while (it.MoveNext()) yield return it.Current;
                check("fireall: a Goblin's torch hit (fire 45, simulated swing context) lights the wall", !torch.Failed && torch.Burned && torch.At <= 1f, torch.Text());

                var lava = new Result();
                it = Do(pl, ModeOwnerlessAoe, null, "BlobLava_explosion", 30f, lava);
                while (it.MoveNext()) yield return it.Current;
                // Passes on either a burn or a request within the watch time.
                check("fireall: a lava blob's ownerless death explosion beside the wall lights it (or sends the request)", !lava.Failed && (lava.Burned || lava.Requested), lava.Text());

                // Rain: wet pieces do not burn
                var tier = new int[1];
                var how = new string[1];
                it = MakeRain(tier, how);
                while (it.MoveNext()) yield return it.Current;
                log("INFO fireall: rain made by " + how[0]);

                // The wet refusal count before the rain shots, used by the third rain check.
                int wetBefore = FireAll.WetRefused;
                var wetShaman = new Result();
                it = Do(pl, ModeProjectile, "GoblinShaman", "GoblinShaman_projectile_fireball", 100f, wetShaman);
                while (it.MoveNext()) yield return it.Current;

                var wetMage = new Result();
                it = Do(pl, ModeProjectile, "Charred_Mage", "charred_fireball_projectile", 0f, wetMage);
                while (it.MoveNext()) yield return it.Current;

                // A wall read as dry in rain makes the rain checks meaningless and turns them into
                // a skip. A failed shaman shot goes to the checks, which then fail.
                if (!wetShaman.Failed && !wetShaman.WallWet)
                {
                    skip("fireall: Rain - no fire", "the test wall counts as roofed or sheltered (not wet) even in rain (" + how[0] + ") - move to open ground and rerun");
                }
                else
                {
                    check("fireall: Rain (tier " + tier[0] + ") - a Goblin shaman fireball lights nothing (wet piece)",
                        !wetShaman.Failed && !wetShaman.Burned && wetShaman.Why.IndexOf("wet", StringComparison.Ordinal) >= 0,
                        how[0] + " | " + wetShaman.Text());
                    check("fireall: Rain (tier " + tier[0] + ") - a Charred mage fireball lights nothing (wet piece)",
                        !wetMage.Failed && !wetMage.Burned && wetMage.Why.IndexOf("wet", StringComparison.Ordinal) >= 0,
                        how[0] + " | " + wetMage.Text());
                    check("fireall: Rain - the wet refusals were counted", FireAll.WetRefused - wetBefore >= 2, (FireAll.WetRefused - wetBefore) + " wet refusals");
                }

                // Back to clear weather; snow_is_dry is put back right away
                DirectFire.TestWet = -1;
                var snowKey = "weather|snow_is_dry";
                string oldSnow;
                Dictionary<string, string> weather;
                if (s_saved.TryGetValue(snowKey, out oldSnow) && Balance.Current.Extra.TryGetValue("weather", out weather))
                {
                    if (oldSnow == null) weather.Remove("snow_is_dry");
                    else weather["snow_is_dry"] = oldSnow;
                    s_saved.Remove(snowKey);
                }
                EnvMan.instance.m_debugEnv = "Clear";
                float t0 = Time.realtimeSinceStartup;
                // Waits up to 25 s for EnvMan to stop reporting wet and then 1.5 s more; if it is
                // still wet, the run goes on anyway.
                while (EnvMan.IsWet() && Time.realtimeSinceStartup - t0 < 25f)
                {
                    yield return null;
                }
                yield return new WaitForSecondsRealtime(1.5f);

                var again = new Result();
                it = Do(pl, ModeProjectile, "GoblinShaman", "GoblinShaman_projectile_fireball", 100f, again);
                while (it.MoveNext()) yield return it.Current;
                // Uses a new wall, because ShotOnce removes its wall and s_shot has moved to
                // another lane.
                check("fireall: Clear again - a Goblin shaman fireball lights a fresh wall (the rain result was the rain)", !again.Failed && again.Burned && again.At <= 1f, again.Text());

                log("INFO fireall: FireAll requests " + (FireAll.Requested - requestedAtStart)
                    + ", projectile hooks " + FireAll.Hooked
                    + ", wet refusals " + FireAll.WetRefused);
            }
            finally
            {
                // Runs whether the test ends normally, stops at the budget precondition or throws.
                // Config is restored first, then keys and weather, then the state resets.
                DirectFire.TestWet = -1;
                RestoreCfg();
                Exit(env);
                DirectFire.Reset();
                FireAll.Reset();
            }

            // Reached only when the run completes; it sweeps now and again 2 s later for any fires
            // that appear late.
            int removed = Sweep();
            yield return new WaitForSecondsRealtime(2f);
            removed += Sweep();
            log("INFO fireall: clean-up removed " + removed + " leftover chain fires / cinders / Aoes; fires left in the world " + Fire.s_fires.Count);
        }
    }
}
