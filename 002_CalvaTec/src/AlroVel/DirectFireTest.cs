using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using PrireTo;
using UnityEngine;

namespace AlroVel
{
    // The in-game test of the direct ignition: set up an environment that holds
    // the first Elder's key, stand a monster in front of a real wood wall, fire
    // a fireball at the wall from 4 m and watch whether the wall starts to burn.
    //  - with the direct path and the sparks off, the fireball lights nothing;
    //  - with the Surtling on the list, its fireball lights the wall within 1 s;
    //  - a Greyling (not on the list) lights nothing;
    //  - in rain, with the wall wet, the same fireball lights nothing;
    //  - back in clear weather, a fresh wall is lit again.
    // The monster is idle (BaseAI turned off) and stands 10 m behind the wall.
    //
    // The keys, the weather and the balance switches are never left changed:
    // the original values are put back at the end of the run or if it fails.
    internal static class DirectFireTest
    {
        private const string Sec = "enemy_fire";
        private static readonly Dictionary<string, string> s_saved = new Dictionary<string, string>();
        private static int s_shot;

        // Set a switch (an Extra entry of the balance file) for the test,
        // remember the real value (s_saved) and push the new balance to the
        // game right away. RestoreCfg puts every changed value back.
        private static void SetCfg(string section, string key, string value)
        {
            Dictionary<string, string> sec;
            if (!Balance.Current.Extra.TryGetValue(section, out sec))
            {
                sec = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                Balance.Current.Extra[section] = sec;
            }
            string id = section + "|" + key;
            if (!s_saved.ContainsKey(id))
                s_saved[id] = sec.TryGetValue(key, out var cur) ? cur : null;   // first real value wins
            sec[key] = value;
            EFCfg.ForceRefresh();
        }

        private static void RestoreCfg()
        {
            foreach (KeyValuePair<string, string> kv in s_saved)
            {
                // The id was joined as section + "|" + key in SetCfg, and it is split at the first
                // bar. A section whose balance entry is gone by now is skipped.
                int bar = kv.Key.IndexOf('|');
                if (Balance.Current.Extra.TryGetValue(kv.Key.Substring(0, bar), out var sec))
                {
                    string key = kv.Key.Substring(bar + 1);
                    if (kv.Value == null)
                        sec.Remove(key);
                    else
                        sec[key] = kv.Value;
                }
            }
            s_saved.Clear();
            EFCfg.ForceRefresh();   // put the real values back in the game as well
            FireAllCfg.ForceRefresh();
        }

        // What Enter changed: the boss keys, the ones that were set before,
        // the fire world key and the weather - Exit puts them back.
        private sealed class Env
        {
            public readonly List<string> All = new List<string>();
            public readonly List<string> Had = new List<string>();
            public bool FireKey;
            public string Weather = "";
        }

        // ---- one test run ------------------------------------------------

        // Result of one fireball round - filled in by Shot (which runs a few
        // tries when a fireball lands beside the wall instead of on it).
        private sealed class Result
        {
            public bool Burned, WallWet, RainNow, Failed;
            public float At = -1f;
            public string Note = "";
            public string Why = "";
            public int Budget;
            public string Text()
            {
                if (Failed) return Note;
                return "burned " + Burned + (Burned ? " after " + At.ToString("0.00", CultureInfo.InvariantCulture) + " s" : "")
                     + " | why: " + Why + " | budget " + Budget + ", rain now " + RainNow + ", wall wet " + WallWet;
            }
        }

        // When the projectile hit something other than a burnable piece, the
        // round is run again (up to 3 tries in all). A real burn or a failed
        // setup is not retried.
        private static IEnumerator Shot(Player pl, string ownerPrefab, float watch, Result r)
        {
            for (int tries = 1; tries <= 3; tries++)
            {
                Result x = new Result();
                IEnumerator it = ShotOnce(pl, ownerPrefab, watch, x);
                while (it.MoveNext())
                    yield return it.Current;

                // This retry depends on the exact wording of DirectFire.LastWhy ("hit ..."
                // together with "not a burnable piece"). If that text changes, off-target shots
                // are no longer retried and their result counts as a real no-burn.
                bool offTarget = !x.Failed && !x.Burned && x.Why.StartsWith("hit ", StringComparison.Ordinal)
                              && x.Why.IndexOf("not a burnable piece", StringComparison.Ordinal) >= 0;
                if (offTarget && tries < 3)
                {
                    Debug.Log("surtlingfire: the fireball hit something else (" + x.Why + "), firing again (try " + (tries + 1) + ")");
                    continue;
                }
                // Only the last try is copied out, so a failed or off-target earlier try leaves no
                // trace in r.
                r.Burned = x.Burned; r.WallWet = x.WallWet; r.RainNow = x.RainNow;
                r.Failed = x.Failed; r.At = x.At; r.Budget = x.Budget; r.Note = x.Note; r.Why = x.Why;
                yield break;
            }
        }

        private static IEnumerator ShotOnce(Player pl, string ownerPrefab, float watch, Result r)
        {
            ZNetScene sc = ZNetScene.instance;
            List<GameObject> spawned = new List<GameObject>();
            try
            {
                Vector3 basePos = pl.transform.position;
                Vector3 fwd = pl.transform.forward; fwd.y = 0f;
                // A near-vertical facing has almost no horizontal part after y is zeroed, so world
                // forward is used instead of normalising a near-zero vector.
                fwd = fwd.sqrMagnitude < 0.01f ? Vector3.forward : fwd.normalized;
                // Cross(up, fwd) is the horizontal axis at right angles to fwd, used for the
                // sideways offset.
                Vector3 side = Vector3.Cross(Vector3.up, fwd);
                int spot = s_shot++ % 5 - 2;

                // the Elder key must still be set at every shot - a test switch
                // or a stray server message may have removed it since the run
                // began. Without it the direct path is off and the shot would
                // prove nothing.
                ZoneSystem zs0 = ZoneSystem.instance;
                if (!zs0.GetGlobalKey(EFCfg.FirstKey))
                {
                    zs0.SetGlobalKey(EFCfg.FirstKey);
                    Debug.LogWarning("surtlingfire: the Elder key had vanished before a shot - set again");
                }
                r.Budget = EF.BudgetNow();

                // A free spot: a wood wall straight ahead and nothing but the
                // wall in the fireball's path. Up to 8 spots are tried.
                GameObject wall = null, owner = null;
                Character oc = null;
                WearNTear wn = null;
                ZNetView wz = null;
                string pieceId = "";
                Vector3 center = Vector3.zero, dir = Vector3.forward, origin = Vector3.zero;
                bool free = false;
                for (int attempt = 0; attempt < 8 && !free; attempt++)
                {
                    if (wall != null) { Kill(wall); spawned.Remove(wall); }
                    if (owner != null) { Kill(owner); spawned.Remove(owner); }
                    // s_shot % 9 - 4 gives a spot from -4 to 4, which is up to 16 m to either
                    // side. For example, s_shot 11 gives 11 % 9 - 4 = -2, which is 8 m towards
                    // -side. The distance ahead cycles 6, 8, 10 m with the attempt number. s_shot
                    // keeps counting across rounds, so each new round starts on a different spot.
                    spot = s_shot++ % 9 - 4;   // spots 6..10 m ahead, 4 m apart sideways, in turn
                    Vector3 pos = basePos + fwd * (6f + 2f * (attempt % 3)) + side * (4f * spot);
                    pos.y = ZoneSystem.instance.GetGroundHeight(pos);
                    wall = UnityEngine.Object.Instantiate(sc.GetPrefab("woodwall"), pos, Quaternion.LookRotation(-fwd));
                    spawned.Add(wall);
                    Collider wc = wall.GetComponentInChildren<Collider>();    // the real bounds, not the prefab origin
                    if (wc != null)
                        wall.transform.position += Vector3.up * (pos.y - wc.bounds.min.y - 0.05f);
                    // The owner stands 10 m past the wall, away from the player, and 1 m up so it
                    // does not spawn inside the ground. It never fires itself; it is only the
                    // attacker the fireball is set up with.
                    owner = UnityEngine.Object.Instantiate(sc.GetPrefab(ownerPrefab), pos + fwd * 10f + Vector3.up, Quaternion.identity);
                    spawned.Add(owner);
                    // Every BaseAI in the hierarchy is turned off, not just the first one found.
                    foreach (BaseAI ai in owner.GetComponentsInChildren<BaseAI>())
                        ai.enabled = false; // it must not act towards the player in the meantime
                    oc = owner.GetComponent<Character>();
                    wn = wall.GetComponent<WearNTear>();
                    wz = wall.GetComponent<ZNetView>();
                    if (oc == null || wn == null || wz == null || !wz.IsValid())
                    {
                        // A failed spawn ends the round at once; the finally block still removes
                        // what was spawned.
                        r.Failed = true; r.Note = "spawn failed (character " + (oc != null) + ", wall " + (wn != null) + ")";
                        yield break;
                    }
                    pieceId = EF.IdStr(wz.GetZDO().m_uid);

                    // net settle, then the check: nothing solid in the path
                    // between the firing point and the wall
                    yield return new WaitForSecondsRealtime(0.5f);
                    // Transforms moved this frame are pushed to the physics scene first; otherwise
                    // the collider bounds and the sphere cast would see the old positions.
                    UnityEngine.Physics.SyncTransforms();
                    // If the wall has no solid collider, the bounds stay a point at the wall's
                    // position.
                    Bounds wb = new Bounds(wall.transform.position, Vector3.zero);
                    bool first = false;
                    foreach (Collider c in wall.GetComponentsInChildren<Collider>())
                        if (!c.isTrigger)
                        {
                            if (!first) { wb = c.bounds; first = true; }
                            else wb.Encapsulate(c.bounds);
                        }
                    center = wb.center;
                    // The firing point is 4 m beyond the wall, on the owner's side, so dir points
                    // back towards the player through the wall. The cast length of 4.5 m covers
                    // the 4 m gap plus the wall's thickness.
                    origin = center + fwd * 4f;
                    dir = (center - origin).normalized;
                    RaycastHit[] hits = Physics.SphereCastAll(origin, 0.2f, dir, 4.5f,
                        ~0 /*all layers, triggers left out*/, QueryTriggerInteraction.Ignore);
                    float best = float.MaxValue;
                    string what = "";
                    bool hitIsWall = false;
                    foreach (RaycastHit h in hits)
                    {
                        // A hit at distance 0 means the sphere already overlaps that collider at
                        // the start. It says nothing about the path, so it is ignored, just like
                        // the owner's own colliders.
                        if (h.collider == null || h.collider.transform.IsChildOf(owner.transform) || h.distance <= 0f)
                            continue;                                           // the owner, or it starts inside
                        if (h.distance < best)
                        {
                            best = h.distance;
                            hitIsWall = h.collider.transform.IsChildOf(wall.transform);
                            what = h.collider.gameObject.name;
                        }
                    }
                    // The spot counts as free only when the nearest solid hit belongs to the wall.
                    // If nothing is hit at all, the spot is also rejected.
                    free = hitIsWall;
                    if (!free)
                        Debug.Log("surtlingfire: spot " + spot + " blocked by '" + what + "', trying another");
                }
                if (!free)
                {
                    r.Failed = true; r.Note = "no free line of fire to a wall in 8 spots";
                    yield break;
                }

                r.RainNow = EnvMan.IsWet();
                r.WallWet = DirectFire.IsWet(wn);
                // The marker is set before firing, so a Why left over from an earlier shot cannot
                // pass for this one.
                DirectFire.LastWhy = "(no hit seen)";
                // The same fireball prefab is used for every owner. Only the attacker passed to
                // Setup tells a Surtling shot from a Greyling shot.
                GameObject fb = UnityEngine.Object.Instantiate(sc.GetPrefab("Imp_fireball_projectile"), origin, Quaternion.LookRotation(dir));
                spawned.Add(fb);
                Projectile pj = fb.GetComponent<Projectile>();
                HitData hd = new HitData();
                hd.m_damage.m_fire = 40f;
                hd.m_damage.m_blunt = 10f;
                hd.SetAttacker(oc);
                // The projectile flies at 40 m/s, so it covers the 4 m to the wall in about 0.1 s.
                pj.Setup(oc, dir * 40f, -1f, hd, null, null);

                float t0 = Time.realtimeSinceStartup;
                // The wall is checked once per frame. At is therefore the time of the first frame
                // the fire was seen, so it can be late by up to one frame.
                while (Time.realtimeSinceStartup - t0 < watch)
                {
                    yield return null;
                    if (!r.Burned && Burning(pieceId))
                    {
                        r.Burned = true;
                        r.At = Time.realtimeSinceStartup - t0;
                    }
                }
                // Why is read after the whole watch period, so it holds the last reason the direct
                // path reported during the shot.
                r.Why = DirectFire.LastWhy;
            }
            finally
            {
                // the props and the chain fires are removed however the round ended
                Cleanup(spawned);
            }
            // This runs only when the round finished normally. The pause lets fires started by the
            // destroyed pieces appear, so this second sweep can catch them.
            yield return new WaitForSecondsRealtime(0.3f);
            Sweep();
        }

        private static void Cleanup(List<GameObject> spawned)
        {
            try
            {
                foreach (GameObject o in spawned)
                    Kill(o);
                Sweep();
            }
            catch (Exception e) { Debug.LogWarning("surtlingfire cleanup: " + e.Message); }
        }

        // Remove every fire that belongs to a chain and every cinder from the
        // world; returns how many were removed.
        private static int Sweep()
        {
            int n = 0;
            try
            {
                // The loop runs over a copy because destroying a fire can change Fire.s_fires
                // while it is being walked.
                foreach (Fire f in new List<Fire>(Fire.s_fires))
                    if (f != null && f.GetComponent<ZNetView>() is ZNetView z && z.IsValid() && z.GetZDO().GetString(EF.K_CHAIN, "").Length > 0)
                    { Kill(f.gameObject); n++; }
                foreach (Cinder c in UnityEngine.Object.FindObjectsOfType<Cinder>())
                    if (c != null)
                    { Kill(c.gameObject); n++; }
            }
            catch (Exception e) { Debug.LogWarning("surtlingfire sweep: " + e.Message); }
            return n;
        }

        // Destroy an object through the network (taking ownership first), or
        // locally when it has no valid network view.
        private static void Kill(GameObject go)
        {
            if (go == null) return;
            ZNetView z = go.GetComponent<ZNetView>();
            if (z != null && z.IsValid())
            {
                // Ownership is claimed first so the networked destroy comes from the owner of the
                // object.
                if (!z.IsOwner()) z.ClaimOwnership();
                ZNetScene.instance.Destroy(go);
            }
            else UnityEngine.Object.Destroy(go);
        }

        /// <summary>
        /// A wall counts as burning when any fire's ZDO names its piece id. Other fires nearby do
        /// not count.
        /// </summary>
        private static bool Burning(string pieceId)
        {
            foreach (Fire f in new List<Fire>(Fire.s_fires))
                if (f != null && f.GetComponent<ZNetView>() is ZNetView z
                    && z.IsValid() && z.GetZDO().GetString(EF.K_PIECE, "") == pieceId)
                    return true;
            return false;
        }

        // ---- rain ----------------------------------------------------------

        // Force a rainy environment until EnvMan.IsWet() is true (each one is
        // given up to 8 s). Tier 1 tries the rainy environments as they are;
        // tier 2 tries them again with snow_is_dry off. If neither makes it
        // wet, tier 3 simulates the wet check (DirectFire.TestWet = 1). The
        // tier and how it was reached are written to tier[0] and how[0].
        private static IEnumerator MakeRain(int[] tier, string[] how)
        {
            // Each environment gets up to 8 s to make EnvMan.IsWet() true. In the worst case,
            // tiers 1 and 2 together take about 3 × 8 × 2 + 1.5 s before falling back to tier 3.
            string[] forcedEnvs = { "Rain", "LightRain", "ThunderStorm" };
            for (int t = 1; t <= 2; t++)
            {
                if (t == 2)
                {
                    // SetCfg records the real snow_is_dry value, so both RestoreWeatherCfg and the
                    // final RestoreCfg can put it back.
                    SetCfg("weather", "snow_is_dry", "false");   // snow counts as rain from now on
                    yield return new WaitForSecondsRealtime(1.5f);
                }

                foreach (string env in forcedEnvs)
                {
                    EnvMan.instance.m_debugEnv = env;
                    float until = Time.realtimeSinceStartup + 8f;
                    while (!EnvMan.IsWet() && Time.realtimeSinceStartup < until)
                        yield return null;                   // the forced environment ramps up
                    if (EnvMan.IsWet())
                    {
                        // The results go into one-element arrays because an iterator method cannot
                        // have out or ref parameters.
                        tier[0] = t;
                        how[0] = "forced environment '" + env + "'" + (t == 2 ? " with snow_is_dry off" : "");
                        yield return new WaitForSecondsRealtime(1f);
                        yield break;
                    }
                }
            }

            EnvMan man = EnvMan.instance;
            EnvSetup real = man != null ? man.GetCurrentEnvironment() : null;
            tier[0] = 3;
            how[0] = "SIMULATED (DirectFire.TestWet): no forced environment made EnvMan.IsWet() true; current environment '"
                   + (real != null ? real.m_name : "?") + "'";
            // From here on the wet check is forced. It is set back to -1 right after the rain
            // shot, and again in Run's finally block.
            DirectFire.TestWet = 1;
        }

        // Put the snow_is_dry switch back once the rain phase is over.
        private static void RestoreWeatherCfg()
        {
            // The key is removed from s_saved once restored, so RestoreCfg at the end does not
            // write it a second time.
            string id = "weather|snow_is_dry";
            if (s_saved.TryGetValue(id, out var old) && Balance.Current.Extra.TryGetValue("weather", out var sec))
            {
                if (old == null) sec.Remove("snow_is_dry"); else sec["snow_is_dry"] = old;
                s_saved.Remove(id);
            }
        }

        // Set up the test environment: only the first boss key set, the fire
        // world key off and the weather forced to Clear.
        private static Env Enter()
        {
            Env e = new Env();
            ZoneSystem zs = ZoneSystem.instance;
            EFCfg.Refresh();
            e.All.AddRange(EFCfg.BossKeys);
            // The first key is added to All even when it is not a boss key. That way Exit removes
            // the one Enter sets, unless it was set before.
            if (!e.All.Contains(EFCfg.FirstKey))
                e.All.Add(EFCfg.FirstKey);
            // The keys already set are recorded before anything is removed; Exit sets exactly
            // these again.
            foreach (string k in e.All)
                if (zs.GetGlobalKey(k)) e.Had.Add(k);
            foreach (string k in e.All)
                if (zs.GetGlobalKey(k)) zs.RemoveGlobalKey(k);
            zs.SetGlobalKey(EFCfg.FirstKey);
            e.FireKey = zs.GetGlobalKey(GlobalKeys.Fire);
            if (e.FireKey) zs.RemoveGlobalKey(GlobalKeys.Fire);
            // A null forced environment is stored as "". Exit writes back "" in that case, not
            // null.
            e.Weather = EnvMan.instance.m_debugEnv ?? "";
            EnvMan.instance.m_debugEnv = "Clear";
            return e;
        }

        private static void Exit(Env e)
        {
            if (e == null) return;
            try
            {
                ZoneSystem zs = ZoneSystem.instance;
                foreach (string k in e.All)
                    if (zs.GetGlobalKey(k)) zs.RemoveGlobalKey(k);
                foreach (string k in e.Had)
                    zs.SetGlobalKey(k);
                if (e.FireKey) zs.SetGlobalKey(GlobalKeys.Fire);
                if (EnvMan.instance != null) EnvMan.instance.m_debugEnv = e.Weather;
            }
            catch (Exception e2) { Debug.LogWarning("surtlingfire: could not restore keys / weather: " + e2.Message); }
        }

        // ---- the test run -------------------------------------------------

        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check,
            Action<string, string> skip)
        {
            ZNetScene sc = ZNetScene.instance;
            Player pl = Player.m_localPlayer;
            // Every singleton used later is checked here, so the run never starts half set up.
            if (sc == null || pl == null || ZNet.instance == null || ZoneSystem.instance == null
                || EnvMan.instance == null || Balance.Current == null)
            {
                check("surtlingfire", false, "needs a loaded world, a player and the balance file");
                yield break;
            }
            string[] need = { "Surtling", "Greyling", "Imp_fireball_projectile", "woodwall" };
            foreach (string n in need)
                if (sc.GetPrefab(n) == null) { check("surtlingfire", false, "no prefab " + n); yield break; }
            // The test does not run in the Ashlands, because fire there follows the game's own
            // rules and the outcomes below would not hold.
            if (Heightmap.FindBiome(pl.transform.position) is Heightmap.Biome ashlandsBiome
                && ashlandsBiome == Heightmap.Biome.AshLands)
            {
                skip("surtlingfire", "this is the Ashlands (vanilla fire rules) - move to another biome first");
                yield break;
            }

            Env env = null;
            // This is a baseline, so the request check at the end counts only requests made by
            // this run.
            int requestedWas = DirectFire.Requested;
            // The spot sequence restarts at the same place on every run.
            s_shot = 0;
            IEnumerator step;
            try
            {
                // ---- environment and the fire switches ----------------------
                env = Enter();
                EFCfg.ForceRefresh();
                DirectFire.Reset();
                DirectFire.TestWet = -1;      // the real check - no forcing
                // Chain fires from an earlier run could be taken for a burn of this run's walls,
                // so they are removed first.
                Sweep();                      // leftovers from an earlier run

                // With no budget at the first tier, a missing burn could not be blamed on the
                // switches, so the run stops here. The finally block still restores everything.
                if (EF.BudgetNow() <= 0)
                {
                    check("surtlingfire: precondition - Elder tier budget", false,
                        "budget is 0 with the Elder key set; first_boss_key is " + EFCfg.FirstKey);
                    yield break;
                }
                log("INFO surtlingfire: spread_seconds " + EFCfg.SpreadSeconds.ToString("0", CultureInfo.InvariantCulture)
                    + ", burn_seconds " + EFCfg.BurnSeconds.ToString("0", CultureInfo.InvariantCulture)
                    + ", budget " + EF.BudgetNow()
                    + ", environment '" + (EnvMan.instance.GetCurrentEnvironment() != null ? EnvMan.instance.GetCurrentEnvironment().m_name : "?") + "'");
                yield return new WaitForSecondsRealtime(1.5f);   // the server got the key changes

                // ---- Clear: spark roll, fail-first, the main shot ----------------
                // The enemy_fire_all switch is off for the shot phase, so the
                // burn outcome is the fireball's alone.
                SetCfg("enemy_fire_all", "enabled", "false");
                FireAllCfg.ForceRefresh();
                SetCfg(Sec, "direct_ignite_prefabs", "none");

                // with direct_ignite_prefabs "none" every wall lit now is lit by
                // the spark roll alone - the count is only logged
                int ownSparks = 0, sparkShots = 0;
                // Four shots are fired with the direct path off. A burn here can only come from
                // the spark roll, so this count is logged and not checked.
                while (sparkShots < 4)
                {
                    var r3 = new Result();
                    step = Shot(pl, "Surtling", 2.5f, r3);
                    while (step.MoveNext())
                        yield return step.Current;
                    if (r3.Burned) ownSparks++;
                    sparkShots++;
                }
                log("INFO surtlingfire: today's rules (direct_ignite_prefabs none, spark roll "
                    + EFCfg.SparkChance.ToString("0.00", CultureInfo.InvariantCulture) + ", 4 fresh Surtlings): "
                    + ownSparks + " of 4 fireballs lit the wall");

                // fail first: direct path off AND spark roll off -> the fireball burns nothing
                SetCfg(Sec, "enemy_sparks", "false");
                Result r0 = new Result();
                step = Shot(pl, "Surtling", 2f, r0);
                while (step.MoveNext())
                    yield return step.Current;
                check("surtlingfire: fail-first - switch off (sparks off): the fireball lights nothing",
                    !r0.Failed && !r0.Burned, r0.Text());
                // Only Surtling is listed, so the Greyling shot below tests the prefab filter with
                // the same projectile.
                SetCfg(Sec, "direct_ignite_prefabs", "Surtling");

                Result r1 = new Result();
                step = Shot(pl, "Surtling", 2f, r1);
                while (step.MoveNext())
                    yield return step.Current;
                check("surtlingfire: Clear - the Surtling fireball lights the wood wall within 1 s",
                    !r1.Failed && r1.Burned && r1.At <= 1.0f, r1.Text());

                // a monster that is not on the list lights nothing at all
                Result r2 = new Result();
                step = Shot(pl, "Greyling", 2f, r2);
                while (step.MoveNext())
                    yield return step.Current;
                check("surtlingfire: a Greyling's fireball (prefab not in the list) lights nothing",
                    !r2.Failed && !r2.Burned, r2.Text());

                // ---- Rain: the same fireball on a wet wall ------------------
                int[] tier = new int[1];
                string[] how = new string[1];
                step = MakeRain(tier, how);
                while (step.MoveNext())
                    yield return step.Current;
                log("INFO surtlingfire: rain made by " + how[0]);
                Result r3b = new Result();
                step = Shot(pl, "Surtling", 2f, r3b);
                while (step.MoveNext())
                    yield return step.Current;
                // If the wall is not wet even in rain, the rain result cannot be judged, so it is
                // reported as skipped rather than passed or failed. A failed round still goes to
                // check and fails.
                if (!r3b.Failed && !r3b.WallWet)
                    skip("surtlingfire: Rain - no fire", "the test wall counts as roofed or sheltered (not wet) even in rain ("
                         + how[0] + ") - move to open ground and rerun");
                else
                    check("surtlingfire: Rain (tier " + tier[0] + ") - the same fireball lights nothing (wet piece)",
                        !r3b.Failed && !r3b.Burned && r3b.Why.IndexOf("wet", StringComparison.Ordinal) >= 0,
                        how[0] + " | " + r3b.Text());
                // The forcing is dropped before the clear shot; otherwise the closing shot would
                // still see a wet wall.
                DirectFire.TestWet = -1;
                RestoreWeatherCfg();

                EnvMan.instance.m_debugEnv = "Clear";
                // wait (at most 25 s) for the rain to be gone before the closing shot
                float t3 = Time.realtimeSinceStartup;
                // The wait is capped at 25 s. If it is still wet after that, the closing shot runs
                // anyway and its check shows the outcome.
                while (EnvMan.IsWet() && Time.realtimeSinceStartup - t3 < 25f)
                    yield return null;
                yield return new WaitForSecondsRealtime(1.5f);

                Result r4 = new Result();
                step = Shot(pl, "Surtling", 2f, r4);
                while (step.MoveNext())
                    yield return step.Current;
                check("surtlingfire: Clear again - the fireball lights a fresh wall (the rain result was the rain)",
                    !r4.Failed && r4.Burned && r4.At <= 1.0f, r4.Text());
                // Two requests are expected, one from each clear shot that burned. The spark and
                // Greyling shots are not counted on.
                check("surtlingfire: the direct path sent its requests (Clear, Clear again)",
                    DirectFire.Requested - requestedWas >= 2,
                    (DirectFire.Requested - requestedWas) + " requests, wet refusals so far " + DirectFire.WetRefused);
            }
            finally
            {
                // weather and the keys are always put back, whatever happened;
                // TestWet beyond that is never left forced
                DirectFire.TestWet = -1;
                // The config is restored before Exit, and Reset runs last, so the direct path's
                // state is cleared after the real keys and weather are back.
                RestoreCfg();
                Exit(env);
                DirectFire.Reset();
            }

            // remove the chain fires now, give the rest their last seconds,
            // then remove what is left and say so.
            int left = Sweep();
            yield return new WaitForSecondsRealtime(2f);
            left += Sweep();
            log("INFO surtlingfire: clean-up removed " + left + " leftover chain fires / cinders; fires left in the world " + Fire.s_fires.Count);
        }
    }
}
