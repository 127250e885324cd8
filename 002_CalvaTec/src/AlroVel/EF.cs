/*
 * Spreads fire started by enemies across building pieces, within a budget the server keeps for
 * each chain. An enemy cinder spawner's ZDO is tagged with chain state. When a tagged cinder hits
 * something, either a chain-tagged fire spawns at once or, for a building piece, a pending fire is
 * stored under a request number and the chain fields go out by routed RPC. The server books the
 * piece in a per-chain ledger against budget, jump cap and cooldowns. The reply spawns the fire if
 * the pending entry is still fresh. RegisterRpc must run for each routed-RPC instance before any
 * of this works, and player hammering finds chain fires through the keys written on their ZDOs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AlroVel
{
    // Enemy-caused fire spreading through buildings.
    //
    //  - Cinders whose projectile owner is an enemy are tagged with a chain (budget,
    //    jump cap, depth, time origin) stored on their ZDO.
    //  - When such a cinder lands on a building piece, a fire request is routed to the
    //    server, which books the piece against the chain's budget and spread cooldown
    //    and replies; approved requests spawn a chain-tagged fire on the piece.
    //  - The budget grows with the boss keys the world has unlocked.
    //  - Storage and crafting stations can be configured as fireproof, and players can
    //    douse chain fires near a piece.
    internal static class EF
    {
        /// <summary>
        /// ZDO keys built with GetStableHashCode, so every peer computes the same integer. A
        /// non-empty K_CHAIN string marks a fire as a chain fire in ExtinguishNear, K_SRC holds the
        /// hitter string of a cinder, and K_PIECE holds the id of the piece booked for a fire.
        /// </summary>
        internal static readonly int K_CHAIN = "dht_ef_c".GetStableHashCode();
        internal static readonly int K_BUDGET = "dht_ef_b".GetStableHashCode();
        internal static readonly int K_JUMPS = "dht_ef_j".GetStableHashCode();
        internal static readonly int K_DEPTH = "dht_ef_d".GetStableHashCode();
        internal static readonly int K_T0 = "dht_ef_t".GetStableHashCode();
        internal static readonly int K_SRC = "dht_ef_s".GetStableHashCode();
        internal static readonly int K_PIECE = "dht_ef_p".GetStableHashCode();

        internal static int CtxFrame = -1;
        internal static CinderSpawner CtxSpawner;

        internal static void Warn(string what, Exception e)
        {
            // RegisterRpc never resets the counter, so only the first three warnings of the
            // process are logged.
            if (s_warned++ < 3)
                Debug.LogWarning("ZalneNex enemy fire: " + what + ": " + e.Message);
        }

        // -------------------------------------------------------------- ownership

        // Is this cinder born of an ENEMY? Decided through the owner field of the
        // projectile the spawner belongs to. Negative verdicts are cached by instance ID.
        private static readonly HashSet<int> s_notEnemy = new HashSet<int>();
        /// <summary>
        /// Caches the field per type, including null for types without a usable m_owner, so the
        /// reflection lookup runs once per type.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo> s_ownerFields = new Dictionary<Type, FieldInfo>();

        /// <summary>
        /// Returns 1 for an enemy owner and 2 for "not enemy", which is cached by instance ID. It
        /// returns 0 when the projectile has an owner field but the value is not a Character. For
        /// example, a projectile owned by a tamed creature or a player yields 2 and is never looked
        /// up again.
        /// </summary>
        internal static int Classify(CinderSpawner cs)
        {
            int id = cs.GetInstanceID();
            if (s_notEnemy.Contains(id)) return 2;
            IProjectile p = cs.GetComponentInParent<IProjectile>();
            if (p == null) { Remember(id); return 2; }
            var f = OwnerField(p.GetType());
            if (f == null) { Remember(id); return 2; }
            var owner = f.GetValue(p) as Character;
            // Not cached, because the owner may be filled in later and a later call can still
            // return 1.
            if (owner == null) return 0;
            if (!IsEnemy(owner)) { Remember(id); return 2; }
            return 1;
        }

        internal static FieldInfo OwnerField(Type t)
        {
            FieldInfo f;
            if (!s_ownerFields.TryGetValue(t, out f))
            {
                f = AccessTools.Field(t, "m_owner");
                // A field whose type is not Character is treated as absent, so GetValue is only
                // used where the cast can succeed.
                if (f != null && !typeof(Character).IsAssignableFrom(f.FieldType)) f = null;
                s_ownerFields[t] = f;
            }
            return f;
        }

        /// <summary>
        /// Uses the same cached m_owner lookup on any object, such as an attack, and returns null
        /// when the type has no such field.
        /// </summary>
        internal static Character OwnerOf(object attack)
        {
            if (attack == null) return null;
            var f = OwnerField(attack.GetType());
            return f == null ? null : f.GetValue(attack) as Character;
        }

        internal static bool IsEnemy(Character c)
        {
            // Any character that is neither a player nor tamed counts as an enemy.
            return c != null && !c.IsPlayer() && !c.IsTamed();
        }

        private static void Remember(int id)
        {
            // Clearing the whole set past 4096 entries bounds memory; the dropped spawners are
            // simply classified again on their next call.
            if (s_notEnemy.Count > 4096) s_notEnemy.Clear();
            s_notEnemy.Add(id);
        }

        /// <summary>
        /// Tags the ZDO of an owned enemy cinder spawner as the root of a new chain.
        /// </summary>
        internal static bool TryTagRoot(CinderSpawner cs, ZNetView nv)
        {
            // Only the ZDO owner writes the root tag, so a single peer decides the chain state.
            if (!nv.IsOwner()) return false;
            if (Classify(cs) != 1) return false;           // unknown (0) or not an enemy (2)
            // RootChain returns null while the budget is zero, so nothing is tagged before the
            // first boss key.
            return RootChain(nv.GetZDO()) != null;
        }

        // ------------------------------------------------------------------ chain ids

        internal static ChainInfo NewChain(string chainId)
        {
            // A new chain starts at depth 0, with the jump cap equal to the budget and T0 on the
            // network clock in milliseconds. For example, a budget of 3 gives Jumps 3.
            if (ZNet.instance == null) return null;
            int budget = BudgetNow();
            if (budget <= 0) return null;
            return new ChainInfo { Chain = chainId, Budget = budget, Jumps = budget, Depth = 0,
                                   T0 = (long)(ZNet.instance.GetTimeSeconds() * 1000.0) };
        }

        internal static ChainInfo RootChain(ZDO z)
        {
            return RootChain(z, false);
        }

        /// <summary>
        /// Reuses the chain already on the ZDO unless renewal is requested and the chain is stale.
        /// A renewed chain gets the id "user:id#nowMs", so the server ledger treats it as a new
        /// chain with no booked pieces.
        /// </summary>
        internal static ChainInfo RootChain(ZDO z, bool renewIfOld)
        {
            var info = ChainInfo.Read(z);
            if (info != null)
                if (!renewIfOld || !IsStale(info)) return info;
            string id = IdStr(z.m_uid);
            if (info != null) id += "#" + NowMs().ToString(CultureInfo.InvariantCulture);
            info = NewChain(id);
            if (info == null) return null;
            info.Write(z);
            // Writes the spread count that HandleCinderHit reads back from the ZDO.
            z.Set(ZDOVars.s_spread, EFCfg.NatureHops);
            return info;
        }

        internal static long NowMs()
        {
            return ZNet.instance == null ? 0L : (long)(ZNet.instance.GetTimeSeconds() * 1000.0);
        }

        internal static bool IsStale(ChainInfo i)
        {
            // A timeout of zero or below disables staleness, and an unset clock or T0 never counts
            // as stale.
            if (i == null || EFCfg.ChainTimeout <= 0f) return false;
            long now = NowMs();
            if (now <= 0L || i.T0 <= 0L) return false;
            // For example, with ChainTimeout 120, T0 10,000 ms and now 131,000 ms, 121,000 >
            // 120,000, so the chain is stale.
            return now - i.T0 > EFCfg.ChainTimeout * 1000.0;
        }

        /// <summary>
        /// Marks a cinder as enemy-fire with the given chain state and source.
        /// </summary>
        internal static void TagCinder(Cinder c, ChainInfo info, string src)
        {
            var nv = c.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            ZDO z = nv.GetZDO();
            info.Write(z);
            z.Set(K_SRC, src);
        }

        // --------------------------------------------------------------- fireproofing

        /// <summary>
        /// Whether a piece holds storage or a crafting station that the configuration
        /// makes fireproof. Ships are never fireproof.
        /// </summary>
        internal static bool IsFireproof(WearNTear w)
        {
            if (w == null) return false;
            EFCfg.Refresh();
            if (!EFCfg.FireproofStorage && !EFCfg.FireproofStations) return false;
            var go = w.gameObject;
            // Ships are checked first, so a ship carrying a container is still not fireproof.
            if (go.GetComponent<Ship>() != null) return false;
            // Children are searched, so a component on a child object of the piece counts.
            if (EFCfg.FireproofStorage && go.GetComponentInChildren<Container>() != null) return true;
            if (EFCfg.FireproofStations)
                if (go.GetComponentInChildren<CraftingStation>() != null
                    || go.GetComponentInChildren<StationExtension>() != null
                    || go.GetComponentInChildren<Smelter>() != null
                    || go.GetComponentInChildren<Fermenter>() != null) return true;
            return false;
        }

        // ------------------------------------------------------ building spread domain

        internal static readonly FieldInfo CinderHaveHit = AccessTools.Field(typeof(Cinder), "m_haveHit");

        /// <summary>
        /// Handles an enemy cinder hitting something. A burnable building piece gets a
        /// fire request routed to the server; any other burnable surface gets a
        /// chain-tagged fire directly.
        /// </summary>
        internal static bool HandleCinderHit(Cinder cinder, ZDO z, ChainInfo info,
                                             Collider collider, Vector3 point, Vector3 normal)
        {
            // The hit effect plays whether or not anything catches fire.
            cinder.m_hitEffects.Create(point, Quaternion.identity, null, 1f);
            bool solid;
            // When CanBurn reports a solid surface, no piece lookup happens and the regular fire
            // prefab is used. A non-solid surface without a WearNTear parent gets the house fire
            // prefab directly.
            if (Cinder.CanBurn(collider, point, out solid, cinder.m_chanceToIgniteGrass))
            {
                // Uses the spread stored on the cinder's ZDO, falling back to the prefab's
                // m_spread.
                int spread = z.GetInt(ZDOVars.s_spread, cinder.m_spread);
                var w = solid ? null : collider.gameObject.GetComponentInParent<WearNTear>();
                // Nothing spawns here for a piece; its fire only appears once an approving reply
                // arrives.
                if (w != null)
                    RequestBuildingFire(cinder, z, info, w, collider, point, normal);
                else
                    SpawnFire(solid ? cinder.m_firePrefab : cinder.m_houseFirePrefab,
                              point + normal * 0.1f, spread, collider.gameObject, info, null);
            }
            // Skipped when the reflected m_haveHit field does not exist.
            if (CinderHaveHit != null) CinderHaveHit.SetValue(cinder, true);
            cinder.transform.position = point;
            // Schedules DestroyNow after 0.25 s, repeating every second after that.
            cinder.InvokeRepeating("DestroyNow", 0.25f, 1f);
            return true;
        }

        private static void RequestBuildingFire(Cinder cinder, ZDO cz, ChainInfo info,
                                                WearNTear w, Collider hit, Vector3 point,
                                                Vector3 normal)
        {
            // An untagged cinder sends an empty source, which skips the cooldown gate in Decide.
            string src = cz.GetString(K_SRC, "");
            SendFireRequest(cinder.m_houseFirePrefab, info, src, w, hit, point,
                            normal);
        }

        /// <summary>
        /// Asks the server to book a building piece for the chain's next hop. The fire is
        /// remembered locally and spawned when an approving reply arrives.
        /// </summary>
        internal static void SendFireRequest(GameObject housePrefab, ChainInfo info, string src,
                                             WearNTear w, Collider hit, Vector3 point,
                                             Vector3 normal)
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null) return;
            // The request is for the next hop. For example, with Depth 2 and Jumps 3, depth 3 is
            // sent; with Depth 3, depth 4 > 3, so the request is refused locally and no RPC is
            // sent.
            int depth = info.Depth + 1;
            if (info.Budget <= 0 || depth > info.Jumps) return;
            var nv = w.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            string piece = IdStr(nv.GetZDO().m_uid);
            PurgePending();   // entries whose reply never arrived
            // The server echoes this number back so RPC_Rep can find the pending fire. RegisterRpc
            // does not reset the counter.
            long req = ++s_reqCounter;
            // The stored copy carries the incremented depth, so the fire spawned on approval is
            // written with depth + 1.
            s_pending[req] = new PendingFire {
                Prefab = housePrefab, Point = point, Normal = normal,
                Hit = hit, PieceId = piece, Created = Time.time,
                Info = new ChainInfo { Chain = info.Chain, Budget = info.Budget,
                                       Jumps = info.Jumps, Depth = depth, T0 = info.T0 },
            };
            // The write order must match the reads in RPC_Req: long, string, three ints, long,
            // string, string.
            var pkg = new ZPackage();
            pkg.Write(req);
            pkg.Write(info.Chain);
            pkg.Write(info.Budget);
            pkg.Write(info.Jumps);
            pkg.Write(depth);
            pkg.Write(info.T0);
            pkg.Write(src);
            pkg.Write(piece);
            // RPC_Req returns at once on any peer that is not the server.
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcReq, pkg);
        }

        private static void PurgePending()
        {
            // Entries older than 15 s of Time.time are dropped. Keys are collected first because a
            // Dictionary cannot be changed while it is enumerated.
            if (s_pending.Count == 0) return;
            List<long> expired = null;
            float now = Time.time;
            foreach (var kv in s_pending)
            {
                if (now - kv.Value.Created > 15f)
                {
                    if (expired == null) expired = new List<long>();
                    expired.Add(kv.Key);
                }
            }
            if (expired != null)
                foreach (var k in expired) s_pending.Remove(k);
        }

        internal static void SpawnFire(GameObject prefab, Vector3 pos, int spread,
                                       GameObject attach, ChainInfo info, string pieceId)
        {
            if (prefab == null) return;
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            var spawner = go.GetComponent<CinderSpawner>();
            // The fire's spawner is set up with the spread count and attached to the hit object.
            if (spawner != null) spawner.Setup(spread, attach);
            var nv = go.GetComponent<ZNetView>();
            // The ZNetView may sit on a child object of the prefab.
            if (nv == null) nv = go.GetComponentInChildren<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                ZDO z = nv.GetZDO();
                // Writing chain info marks the fire as a chain fire, and K_PIECE ties it to the
                // booked piece for ExtinguishNear.
                info.Write(z);
                if (!string.IsNullOrEmpty(pieceId)) z.Set(K_PIECE, pieceId);
            }
        }

        // --------------------------------------------------------------- request RPC

        internal const string RpcReq = "DHT_EF_Req";
        internal const string RpcRep = "DHT_EF_Rep";

        private static long s_reqCounter;
        private static readonly Dictionary<long, PendingFire> s_pending = new Dictionary<long, PendingFire>();
        private static readonly Dictionary<string, Entry> s_ledger = new Dictionary<string, Entry>();
        /// <summary>
        /// Comparing against the current instance lets RegisterRpc be called repeatedly while
        /// registering only once for each new ZRoutedRpc.
        /// </summary>
        private static ZRoutedRpc s_regFor;      // the instance handlers are registered on
        private static int s_warned;
        private static double s_boot;            // server-clock time of registration

        /// <summary>
        /// Chain budget from world progress: nothing before the first key, then
        /// FirstTier plus PerBoss for each further boss key, capped at MaxBudget.
        /// </summary>
        internal static int BudgetNow()
        {
            // Example with FirstTier 3, PerBoss 2 and MaxBudget 10: if the first key and one other
            // listed key are set, kills is 2, so the budget is 3 + 2·1 = 5. If FirstKey is not in
            // BossKeys, one kill is added for it.
            EFCfg.Refresh();
            var zs = ZoneSystem.instance;
            if (zs == null) return 0;
            if (!zs.GetGlobalKey(EFCfg.FirstKey)) return 0;
            int kills = 0; bool first = false;
            foreach (var k in EFCfg.BossKeys)
            {
                if (string.Equals(k, EFCfg.FirstKey, StringComparison.OrdinalIgnoreCase)) first = true;
                if (zs.GetGlobalKey(k)) kills++;
            }
            if (!first) kills += 1;
            // Mathf.Max keeps the budget at FirstTier or above even when no listed key is set.
            int budget = EFCfg.FirstTier + EFCfg.PerBoss * (Mathf.Max(kills, 1) - 1);
            return Mathf.Min(budget, EFCfg.MaxBudget);
        }

        internal static void RegisterRpc()
        {
            var r = ZRoutedRpc.instance;
            if (r == null || ReferenceEquals(r, s_regFor) || ZNet.instance == null) return;
            s_regFor = r;
            // Starting with a fresh routed-RPC instance drops the ledger and pending fires left
            // from the previous session.
            s_ledger.Clear();
            s_pending.Clear();
            // Decide refuses any chain whose T0 falls before this time.
            s_boot = ZNet.instance.GetTimeSeconds();
            r.Register<ZPackage>(RpcReq, RPC_Req);
            r.Register<ZPackage>(RpcRep, RPC_Rep);
        }

        // server side: book the shot
        private static void RPC_Req(long sender, ZPackage pkg)
        {
            // Only the server books pieces; other peers ignore the request.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try
            {
                long req = pkg.ReadLong();
                string chain = pkg.ReadString();
                int budget = pkg.ReadInt();
                int jumps = pkg.ReadInt();
                int depth = pkg.ReadInt();
                long t0 = pkg.ReadLong();          // chain time origin rides with the chain
                string src = pkg.ReadString();     // hitter, for this hop's cooldown
                string piece = pkg.ReadString();   // the target piece

                bool ok = Decide(chain, budget, jumps, depth, t0, src, piece);

                var rep = new ZPackage();
                rep.Write(req);
                rep.Write(ok ? 1 : 0);
                // The reply goes only to the peer that sent the request.
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcRep, rep);
            }
            catch (Exception e) { Warn("request", e); }
        }

        // time is ZNet.GetTimeSeconds()
        private static bool Decide(string chain, int budget, int jumps, int depth, long t0ms, string src,
                                   string piece)
        {
            EFCfg.Refresh();
            if (!EFCfg.Enabled || string.IsNullOrEmpty(chain) || string.IsNullOrEmpty(piece)) return false;
            // Chains without a time origin, or started before registration, are refused.
            double now = ZNet.instance.GetTimeSeconds();
            // T0 is in milliseconds and s_boot is in seconds. For example, with s_boot 500 and T0
            // 400,000 ms (400 s), the chain is refused.
            if (t0ms <= 0L || t0ms / 1000.0 < s_boot) return false;
            // Values sent by the client are clamped to MaxBudget before use.
            budget = Mathf.Min(budget, EFCfg.MaxBudget);
            jumps = Mathf.Min(jumps, EFCfg.MaxBudget);
            if (budget <= 0) return false;
            Entry e;
            // The first request for a chain fixes its Budget and Jumps. Later caps take the
            // minimum of the stored and sent values, so a later request cannot raise them.
            if (!s_ledger.TryGetValue(chain, out e))
            {
                // Pruning only runs when a new chain arrives past 512 entries and only removes
                // chains idle for more than an hour, so the ledger can still grow beyond 512.
                if (s_ledger.Count > 512) Prune(now);
                e = new Entry { Budget = budget, Jumps = jumps };
                s_ledger[chain] = e;
            }
            e.LastUse = now;
            int listCap = Mathf.Min(e.Budget, budget);
            int jumpCap = Mathf.Min(e.Jumps, jumps);

            // Checks run in order: depth cap, duplicate piece, then full list. For example, with
            // listCap 3 and pieces {A, B, C}, D is refused as over the limit and A is refused as a
            // duplicate.
            if (depth > jumpCap) return false;
            if (e.Pieces.Contains(piece)) return false;
            if (e.Pieces.Count >= listCap) return false;

            // Spread gate: per-source cooldown and one new burner per spread interval on the chain.
            if (src.Length > 0)
            {
                double until;
                // For example, with SpreadSeconds 5 and a booking at now 100, NextSpread becomes
                // 105. A request at 103 from any source is then refused by the chain-wide gate.
                if (e.NextFrom.TryGetValue(src, out until) && now < until) return false;
                if (now < e.NextSpread) return false;
            }

            e.Pieces.Add(piece);
            // Both cooldowns are set only on success; requests with an empty source set neither.
            if (src.Length > 0) { e.NextFrom[src] = now + EFCfg.SpreadSeconds; e.NextSpread = now + EFCfg.SpreadSeconds; }
            return true;
        }

        // Bounds the server's memory: drops chains unused for an hour.
        private static void Prune(double now)
        {
            // Keys are collected first because the ledger cannot be changed while it is
            // enumerated.
            var dead = new List<string>();
            foreach (var kv in s_ledger)
                if (now - kv.Value.LastUse > 3600.0) dead.Add(kv.Key);
            foreach (var k in dead) s_ledger.Remove(k);
        }

        /// <summary>
        /// Ledger entry for one chain: Pieces holds every booked piece id and is bounded by the
        /// budget, and NextFrom maps each source to its earliest next booking time.
        /// </summary>
        private sealed class Entry
        {
            internal int Budget, Jumps;
            internal HashSet<string> Pieces = new HashSet<string>();
            internal Dictionary<string, double> NextFrom = new Dictionary<string, double>();
            internal double NextSpread;   // chain-wide: one burner enters the list per spread interval
            internal double LastUse;     // pruning only
        }

        // client side: spawn the fire for approved pieces
        private static void RPC_Rep(long sender, ZPackage pkg)
        {
            try
            {
                long req = pkg.ReadLong();
                int ok = pkg.ReadInt();
                PendingFire pf;
                // An unknown request number means the entry was purged or cleared by RegisterRpc,
                // so the reply is dropped.
                if (!s_pending.TryGetValue(req, out pf)) return;
                s_pending.Remove(req);
                if (ok != 1) return;
                // Age is checked again because PurgePending only runs when a new request is sent.
                if (Time.time - pf.Created > 15f) return;
                if (pf.Hit == null || pf.Prefab == null) return;
                ZDOID pid;
                // The piece's ZDO must still be known locally; a piece removed while waiting gets
                // no fire.
                if (!TryParseId(pf.PieceId, out pid) || ZDOMan.instance.GetZDO(pid) == null) return;
                // Approved fires get NatureHops as their spread, the same value root chains store.
                SpawnFire(pf.Prefab, pf.Point + pf.Normal * 0.1f, EFCfg.NatureHops,
                          pf.Hit.gameObject, pf.Info, pf.PieceId);
            }
            catch (Exception e) { Warn("reply", e); }
        }

        /// <summary>
        /// Formats the id as "user:id" with invariant digits, which TryParseId reverses. For
        /// example, UserID 12345 and ID 67 give "12345:67".
        /// </summary>
        internal static string IdStr(ZDOID id)
        {
            var I = NumberFormatInfo.InvariantInfo;
            return id.UserID.ToString(I) + ":" + id.ID.ToString(I);
        }

        internal static bool TryParseId(string s, out ZDOID id)
        {
            id = ZDOID.None;
            if (string.IsNullOrEmpty(s)) return false;
            int c = s.IndexOf(':');
            // A missing colon or an empty user part is rejected.
            if (c <= 0) return false;
            long user; uint idv;
            if (!long.TryParse(s.Substring(0, c), NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out user)) return false;
            if (!uint.TryParse(s.Substring(c + 1), NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out idv)) return false;
            id = new ZDOID(user, idv);
            return true;
        }

        internal static ZNetView NViewOf(Component c)
        {
            var nv = c.GetComponentInParent<ZNetView>();
            // Returns null unless the found view is valid.
            return nv != null && nv.IsValid() ? nv : null;
        }

        // ------------------------------------------------------------ player hammers

        /// <summary>Douses chain fires booked on a piece or lying within the hammer
        /// radius of its bounds. Returns the number of fires destroyed.</summary>
        internal static int ExtinguishNear(Piece piece)
        {
            var pnv = piece.GetComponent<ZNetView>();
            // Without a valid view the piece id is empty, and only the distance test can claim
            // fires.
            string pid = pnv != null && pnv.IsValid() ? IdStr(pnv.GetZDO().m_uid) : "";
            // Merged bounds of the piece's solid colliders.
            Bounds b = new Bounds(piece.transform.position, Vector3.zero);
            bool any = false;
            foreach (var col in piece.GetComponentsInChildren<Collider>())
            {
                if (col.isTrigger) continue;
                if (!any) { b = col.bounds; any = true; } else b.Encapsulate(col.bounds);
            }
            int doused = 0;
            var snapshot = new List<Fire>(Fire.s_fires);   // destroy mutates it
            foreach (var f in snapshot)
            {
                if (f == null) continue;
                var nv = f.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                ZDO z = nv.GetZDO();
                if (z.GetString(K_CHAIN, "").Length == 0) continue;        // not ours
                // A fire booked on this piece is claimed whatever its distance.
                bool claimed = pid.Length > 0 && z.GetString(K_PIECE, "") == pid;
                // SqrDistance is zero inside the bounds, so the square root gives the distance to
                // the nearest point of the piece.
                if (!claimed) claimed = Mathf.Sqrt(b.SqrDistance(f.transform.position)) <= EFCfg.HammerRadius;
                if (!claimed) continue;
                // Taking ownership first lets this peer's destroy remove the fire's ZDO, not just
                // the local object.
                nv.ClaimOwnership();
                ZNetScene.instance.Destroy(f.gameObject);
                doused++;
            }
            return doused;
        }
    }
}
