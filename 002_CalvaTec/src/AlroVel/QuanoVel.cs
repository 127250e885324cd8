using System;
using System.Globalization;
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;


// Enemy fire chains: a fireball spawning fire is one chain; the children carry
// the chain id on their ZDO (or in memory when they have no view).
namespace AlroVel
{
// Sparks at enemies' fire impacts: projectiles, melee hits on pieces and fire AOEs
// throw cinders that carry the attacker's chain.
internal static class Sparks
{
	private const float WallSparkOut  = 0.3f;

	private static readonly Dictionary<string, float> s_next = new Dictionary<string, float>();
	private static readonly Dictionary<int, ChainInfo> s_memChains = new Dictionary<int, ChainInfo>();
	private static GameObject s_cinder;
	private static float s_vel  = 5f;
	private static float s_offset = 1f;
	private static float s_retry;

	internal static int     Thrown;
	internal static int     SpawnFrame = -1;
	internal static Projectile SpawnParent;
	internal static int     Joined;

	// A fire projectile's impact: a direct ignite first (when allowed), else a burst
	// of sparks thrown back off the piece it hit.
	internal static void OnProjectileHit(Projectile p, Collider col, Vector3 point, bool water)
	{
		try
		{
			if (water || p == null) return;
			EFCfg.Refresh();
			if (!EFCfg.Enabled) return;
			if (p.m_damage.m_fire < EFCfg.SparkMinFire) return;
			ZNetView pview = p.GetComponent<ZNetView>();
			// Only the projectile's owner acts, so each hit is processed once across the network.
			if (pview == null || !pview.IsValid() || !pview.IsOwner()) return;
			Character owner = EF.OwnerOf(p);
			if (!EF.IsEnemy(owner)) return;
			// A handled direct ignite, including a piece already burning, suppresses the spark
			// burst.
			if (EFCfg.DirectFor(owner) && DirectFire.TryIgnite(p, owner, pview, col, point)) return;
			if (!EFCfg.EnemySparks) return;
			Vector3 outward = Vector3.zero;
			GameObject hitObj = col != null ? Projectile.FindHitObject(col) : null;
			if (hitObj != null && hitObj.GetComponentInParent<WearNTear>() != null)
				outward = -p.GetVelocity().normalized;
			Burst(p.transform, owner, pview.GetZDO(), 0, point, false, outward);
		}
		catch (Exception e) { EF.Warn("sparks projectile", e); }
	}

	// A fireball's explosion spawned in the same frame as its projectile's hit joins
	// the projectile's chain.
	internal static void JoinParentChain(Aoe a)
	{
		try
		{
			Projectile p = SpawnParent;
			// The explosion joins only when it spawns in the same frame the projectile hit was
			// recorded. A stale SpawnParent from an earlier frame is ignored.
			if (p == null || a == null || SpawnFrame != Time.frameCount) return;
			EFCfg.Refresh();
			if (!EFCfg.Enabled) return;
			if (a.m_damage.m_fire < EFCfg.SparkMinFire &&
			    a.GetComponentInChildren<CinderSpawner>() == null) return;
			ZNetView pview = p.GetComponent<ZNetView>();
			if (pview == null || !pview.IsValid() || !pview.IsOwner()) return;
			Character owner = EF.OwnerOf(p);
			if (!EF.IsEnemy(owner)) return;
			ChainInfo root = EF.RootChain(pview.GetZDO());
			if (root == null) return;
			ZNetView az = a.GetComponentInParent<ZNetView>();
			if (az != null)
			{
				if (!az.IsValid() || !az.IsOwner() ||
				    az.GetComponent<Character>() != null) return;
				ZDO zdo = az.GetZDO();
				root.Write(zdo);
				// The joined explosion gets the full hop count, not the reduced count that cinders
				// get.
				zdo.Set(ZDOVars.s_spread, EFCfg.NatureHops);
			}
			else
			{
				// Past 256 entries the whole in-memory table is dropped. Children of dropped
				// entries start new chains.
				if (s_memChains.Count > 256) s_memChains.Clear();
				s_memChains[a.GetInstanceID()] = root;
			}
			if (Joined++ == 0)
				Debug.Log("ZalneNex enemy fire: a fireball's explosion (" + Utils.GetPrefabName(a.gameObject) + ") joined the fireball's chain " + root.Chain + " (logged once per session).");
		}
		catch (Exception e) { EF.Warn("explosion chain", e); }
	}

	private static int  s_meleeFrame = -1;

	// The enemy whose melee attack is running this frame.
	private static Character  s_meleeBy;
	private static readonly FieldInfo   s_attackCharacter = AccessTools.Field(typeof(Attack), "m_character");

	internal static void EnterMelee(Attack a)
	{
		// Cleared first so any early return or exception leaves no attacker set.
		s_meleeBy = null;
		try
		{
			if (a == null || s_attackCharacter == null) return;
			EFCfg.Refresh();
			if (!EFCfg.Enabled || !EFCfg.EnemySparks) return;
			Character attacker = s_attackCharacter.GetValue(a) as Character;
			if (!EF.IsEnemy(attacker)) return;
			s_meleeBy = attacker;
			s_meleeFrame = Time.frameCount;
		}
		catch (Exception e) { EF.Warn("sparks melee ctx", e); }
	}

	internal static void ExitMelee()
	{
		s_meleeBy = null;
	}

	// A burning enemy's melee fire hit on a piece: sparks at the hit point (or the
	// piece's position when the point is missing or far off).
	internal static void OnMeleeHit(WearNTear piece, HitData hit)
	{
		try
		{
			Character attacker = s_meleeBy;
			// Only hits in the same frame as EnterMelee count, so a leftover attacker from an
			// earlier frame cannot spark.
			if (attacker == null || s_meleeFrame != Time.frameCount || piece == null || hit == null) return;
			if (hit.m_damage.m_fire < EFCfg.SparkMinFire) return;
			if (hit.m_hitType != HitData.HitType.EnemyHit || hit.m_attacker != attacker.GetZDOID()) return;
			if (!attacker.IsOwner()) return;
			Vector3 at = hit.m_point;
			// A zero point or one more than 20 m from the piece is treated as unusable.
			if (at == Vector3.zero || (at - piece.transform.position).sqrMagnitude > 400f)
				at = piece.transform.position;
			Burst(piece.transform, attacker, null, piece.GetInstanceID(), at, true, -hit.m_dir.normalized);
		}
		catch (Exception e) { EF.Warn("sparks melee", e); }
	}

	// An enemy's fire AOE hit: sparks unless the AOE already spawns its own cinders.
	internal static void OnAoeHit(Aoe a, Collider col, Vector3 hitPoint)
	{
		try
		{
			EFCfg.Refresh();
			if (!EFCfg.Enabled || !EFCfg.EnemySparks) return;
			if (a.m_damage.m_fire < EFCfg.SparkMinFire) return;
			Character owner = EF.OwnerOf(a);
			if (!EF.IsEnemy(owner)) return;
			ZNetView az = a.GetComponentInParent<ZNetView>();
			ZDO root = null;
			if (az != null)
			{
				if (!az.IsValid() || !az.IsOwner()) return;
				// The AOE's ZDO is a chain root only when it is not a creature's. Otherwise the
				// chain falls back to the in-memory table keyed by the AOE.
				if (az.GetComponent<Character>() == null) root = az.GetZDO();
			}
			else if (!owner.IsOwner()) return;
			GameObject host = root != null ? az.gameObject : a.gameObject;
			// AOEs that already spawn cinders throw their own, so adding sparks here would double
			// them.
			if (host.GetComponentInChildren<CinderSpawner>() != null) return;
			Vector3 center = a.transform.position;
			Vector3 at = hitPoint;
			GameObject hitObj = col != null ? Projectile.FindHitObject(col) : null;
			// Terrain hits, missing colliders and hit points more than 20 m from the AOE (400 =
			// 20²) use the AOE centre.
			if (hitObj == null || hitObj.GetComponent<Heightmap>() != null || (at - center).sqrMagnitude > 400f)
				at = center;
			Burst(a.transform, owner, root, a.GetInstanceID(), at, false, Vector3.zero);
		}
		catch (Exception e) { EF.Warn("sparks aoe", e); }
	}

	// One burst per attacker per cooldown; the roll for a burst happens after the
	// cooldown opens. Sparks fly away from the hit surface when an outward direction is known.
	private static void Burst(Transform at, Character owner, ZDO root, int memKey, Vector3 point, bool fresh, Vector3 outward)
	{
		if (FireAll.HandledNow(owner)) return;
		// Moving the spawn point 0.3 m out along the outward direction keeps cinders from starting
		// inside the piece that was hit. Tiny outward vectors are zeroed so the reflection below
		// is skipped.
		if (outward.sqrMagnitude > 0.01f) point += outward * WallSparkOut;
		else outward = Vector3.zero;
		string key = AttackerKey(owner);
		float now = Time.time;
		float next;
		if (s_next.TryGetValue(key, out next) && now < next) return;
		// Melee bursts (fresh) never reuse a chain. Each one that passes the roll starts a new
		// chain, which is not stored in memory.
		ChainInfo chain = fresh ? null : root != null ? ChainInfo.Read(root) : MemGet(memKey);
		if (chain != null && EF.IsStale(chain)) chain = null;
		// A new chain needs global budget. An existing chain needs its own budget.
		if (chain == null && EF.BudgetNow() <= 0) return;
		if (chain != null && chain.Budget <= 0) return;
		Heightmap.Biome biome = Heightmap.Biome.None;
		if (CinderSpawner.CanSpawnCinder(at, ref biome)) return;
		if (ShieldGenerator.IsInsideShield(point)) return;
		if (EFCfg.SparkCount <= 0 || !FindCinder()) return;
		// Expired cooldowns are only pruned once the table holds more than 512 attackers. Live
		// entries are kept.
		if (s_next.Count > 512) PruneCooldowns(now);
		// The cooldown is set before the chance roll, so a failed roll still uses up the
		// attacker's cooldown. Each cooldown opens at most one roll.
		s_next[key] = now + EFCfg.SparkCooldown;
		if (EFCfg.SparkChance <= 0f || UnityEngine.Random.value > EFCfg.SparkChance) return;
		ChainInfo use;
		string parent;
		if (root != null)
		{
			use = EF.RootChain(root, true);
			if (use == null) return;
			parent = EF.IdStr(root.m_uid);
		}
		else
		{
			use = chain;
			if (use == null)
			{
				use = EF.NewChain("m" + key + "/" + memKey.ToString(CultureInfo.InvariantCulture) + "/" + Time.frameCount.ToString(CultureInfo.InvariantCulture));
				if (use == null) return;
				// A melee memKey is a piece's id, not an AOE's, so it is kept out of the AOE
				// memory table.
				if (!fresh)
				{
					if (s_memChains.Count > 256) s_memChains.Clear();
					s_memChains[memKey] = use;
				}
			}
			parent = use.Chain;
		}
		// Cinders get one hop fewer than a joined explosion. For example, NatureHops 3 gives the
		// explosion 3 and each cinder 2. NatureHops 0 or 1 gives 0.
		int hops = Mathf.Max(0, EFCfg.NatureHops - 1);
		for (int i = 0; i < EFCfg.SparkCount; i++)
		{
			Vector3 dir = UnityEngine.Random.insideUnitSphere;
			// Doubling and taking the absolute value of y biases sparks upward. No spark starts
			// out heading down.
			dir.y = Mathf.Abs(dir.y * 2f);
			dir.Normalize();
			float along = Vector3.Dot(dir, outward);
			if (along < 0f)
			{
				// This mirrors a spark that points into the surface across the surface plane. For
				// example, with outward (1,0,0) and dir (-0.6,0.8,0), along is -0.6, and dir
				// becomes (0.6,0.8,0).
				dir -= 2f * along * outward;
				dir.y = Mathf.Abs(dir.y);
				dir.Normalize();
			}
			GameObject go = UnityEngine.Object.Instantiate(s_cinder, point + dir * s_offset, Quaternion.identity);
			Cinder c = go.GetComponent<Cinder>();
			if (c == null) continue;
			c.Setup(dir * s_vel, hops);
			EF.TagCinder(c, use, parent);
			Thrown++;
		}
	}

	private static ChainInfo MemGet(int memKey)
	{
		ChainInfo ci;
		if (!s_memChains.TryGetValue(memKey, out ci)) return null;
		return ci;
	}

	private static string AttackerKey(Character c)
	{
		ZDOID id = c.GetZDOID();
		// Attackers without a ZDO are keyed by instance id, which is only meaningful on this
		// machine.
		if (!id.IsNone()) return EF.IdStr(id);
		return "i" + c.GetInstanceID().ToString(CultureInfo.InvariantCulture);
	}

	private static void PruneCooldowns(float now)
	{
		// Keys are collected first because a dictionary cannot be changed while it is enumerated.
		List<string> expired = new List<string>();
		foreach (KeyValuePair<string, float> kv in s_next)
		{
			if (kv.Value <= now) expired.Add(kv.Key);
		}
		foreach (string k in expired)
			s_next.Remove(k);
	}

	internal static GameObject HouseFirePrefab()
	{
		if (!FindCinder()) return null;
		Cinder c = s_cinder.GetComponent<Cinder>();
		if (c == null) return null;
		return c.m_houseFirePrefab;
	}

	// The cinder prefab comes from a vanilla prefab's CinderSpawner; retried every 30 s.
	private static bool FindCinder()
	{
		if (s_cinder != null) return true;
		ZNetScene scene = ZNetScene.instance;
		if (scene == null || Time.time < s_retry) return false;
		// The next lookup is set before searching, so a failed search waits 30 s before trying
		// again.
		s_retry = Time.time + 30f;
		// The first listed prefab whose CinderSpawner has a Cinder prefab wins.
		string[] names = { "staff_fireball_projectile", "Fire", "HouseFire", "bow_projectile_fire" };
		foreach (string name in names)
		{
			GameObject prefab = scene.GetPrefab(name);
			if (prefab == null) continue;
			CinderSpawner cs = prefab.GetComponentInChildren<CinderSpawner>(true);
			if (cs == null || cs.m_cinderPrefab == null || cs.m_cinderPrefab.GetComponent<Cinder>() == null) continue;
			s_cinder = cs.m_cinderPrefab;
			// Speed and offset are copied from the same spawner as the prefab, so sparks match
			// vanilla cinders.
			s_vel = cs.m_cinderVel;
			s_offset = cs.m_spawnOffset;
			return true;
		}
		return false;
	}
}
internal static class DirectFire
{
	// Direct ignition of a burnable piece hit by an enemy's fire projectile.

	internal static int Requested, WetRefused;
	internal static int TestWet = -1; // -1 off; 0/1 forced
	internal static string LastWhy = "";

	internal static void Reset() { s_chains.Clear(); }

	// EnvMan.IsWet is one weather-wide flag: in rain, a piece under a shield dome or
	// under a roof counts as dry.
	internal static bool IsWet(WearNTear w)
	{
		// 1 forces wet and 0 forces dry, before any real check runs.
		if (TestWet >= 0) return TestWet == 1;
		if (w.IsWet()) return true;
		if (!EnvMan.IsWet()) return false;
		// Under a shield in rain the piece counts as dry here. TryIgnite still refuses shielded
		// points before this check.
		if (ShieldGenerator.IsInsideShield(((Component)w).transform.position))
			return false;
		GameObject wo;
		// In rain a piece is wet only when RoofCheck finds no roof over it.
		return !WearNTear.RoofCheck(((Component)w).transform,
			((Component)w).transform.position, out wo, 0f);
	}

	// A piece is burning when one of the live fires records its id.
	private static bool PieceBurning(string pieceId)
	{
		foreach (Fire f in Fire.s_fires)
		{
			if (f == null) continue;
			ZNetView nv = f.GetComponent<ZNetView>();
			if (nv != null && nv.IsValid() &&
			    nv.GetZDO().GetString(EF.K_PIECE, "") == pieceId) return true;
		}
		return false;
	}
	// One shared chain per shooter, reused until it goes stale.
	private static readonly Dictionary<string, ChainInfo> s_chains = new Dictionary<string, ChainInfo>();

	private static ChainInfo ChainFor(Character owner)
	{
		// Ownerless fire (a lava blob's explosion) shares one chain.
		if (owner == null) return ChainForId("ownerless");
		ZDOID oid = owner.GetZDOID();
		string ownerId = oid.IsNone()
			? "i" + owner.GetInstanceID().ToString(CultureInfo.InvariantCulture)
			: EF.IdStr(oid);
		return ChainForId(ownerId);
	}

	private static ChainInfo ChainForId(string ownerId)
	{
		ChainInfo ci;
		// A shooter keeps one chain until it goes stale. A stale chain is replaced by a new one
		// keyed with the current millisecond time.
		if (s_chains.TryGetValue(ownerId, out ci) && !EF.IsStale(ci)) return ci;
		ci = EF.NewChain("d" + ownerId + "/" + EF.NowMs().ToString(CultureInfo.InvariantCulture)); // ms
		if (ci == null) return null;
		// Past 256 shooters the whole table is dropped. Those shooters then start new chains.
		if (s_chains.Count > 256) s_chains.Clear(); // bounded housekeeping
		s_chains[ownerId] = ci;
		return ci;
	}


	// Returns true when the hit is handled (a fire request sent or the piece already
	// burning); LastWhy records the reason either way.
	internal static bool TryIgnite(Projectile p, Character owner, ZNetView projectileView,
	    Collider col, Vector3 point)
	{
		try
		{
			if (col == null) { LastWhy = "no collider"; return false; }
			GameObject hitObj = Projectile.FindHitObject(col);
			WearNTear w = hitObj != null ? hitObj.GetComponentInParent<WearNTear>() : null;
			// Falls back to the collider's own parents when FindHitObject lands outside the piece.
			if (w == null) w = col.GetComponentInParent<WearNTear>(); // collider sits on a child part
			if (w == null || !w.m_burnable)
			{
				LastWhy = "hit " + (hitObj != null ? hitObj.name : "?") + ": not a burnable piece";
				return false;
			}
			// Placement ghosts never catch fire.
			Piece gp = w.GetComponentInParent<Piece>();
			if (gp != null && Player.IsPlacementGhost(gp.gameObject))
			{
				LastWhy = "placement ghost";
				return false;
			}
			// y below 30 (ocean level) OR the point submerged.
			if (point.y < 30f || Floating.GetLiquidLevel(point, 1f, LiquidType.All) > point.y)
			{
				LastWhy = "below sea level / under water";
				return false;
			}
			if (EF.IsFireproof(w))
			{
				LastWhy = "fireproof";
				return false;
			}
			// A piece under a shield dome is safe.
			if (ShieldGenerator.IsInsideShield(point))
			{
				LastWhy = "inside a shield dome";
				return false;
			}
			// Rain/wet: nothing burns.
			if (IsWet(w))
			{
				WetRefused++;
				LastWhy = "wet (rain stops it)";
				return false;
			}
			ZNetView pv = w.GetComponent<ZNetView>();
			if (pv == null || !pv.IsValid()) { LastWhy = "piece has no valid view"; return false; } // vanilla fire path's own guard
			// A piece that's already on fire stays untouched.
			if (PieceBurning(EF.IdStr(pv.GetZDO().m_uid)))
			{
				LastWhy = "already burning";
				// This returns true so the caller throws no sparks at a piece that is already
				// alight.
				return true;
			}
			GameObject fire = Sparks.HouseFirePrefab();
			if (fire == null) { LastWhy = "no house-fire prefab"; return false; }
			ChainInfo fc = ChainFor(owner);
			if (fc == null) { LastWhy = "no chain (budget " + EF.BudgetNow() + " - before the Elder?)"; return false; }
			Vector3 vel = p != null ? p.GetVelocity() : Vector3.zero;
			// The fire is pushed back against the projectile's flight.
			Vector3 push = vel.sqrMagnitude > 0.01f ? -vel.normalized : Vector3.up;
			EF.SendFireRequest(fire, fc, fc.Chain, w, col, point, push);
			Requested++;
			LastWhy = "request sent";
			return true;
		}
		catch (Exception e) { LastWhy = "exception " + e.Message; EF.Warn("direct ignite", e); return false; }
	}
}
}
