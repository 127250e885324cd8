using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CreatureTerrainDamage
{
    [HarmonyPatch]
    internal static class AttackHooks
    {
        /// <summary>
        /// Starts far in the past so the first dig is never held back by the cooldown.
        /// </summary>
        private static float _lastDig = -999f;
        private static FieldInfo _charField;
        private static bool _charResolved;
        private static MethodInfo _doOperation;
        private static bool _doOpResolved;
        private static bool _loggedOps;
        private static FieldInfo _fAllAreas;
        private static MethodInfo _mIsEnabled;
        private static bool _wardResolved;
        private static string _ownersText;
        private static FieldInfo _fCompNview;
        private static bool _compNviewResolved;
        private static List<Bed> _beds = new List<Bed>();
        private static List<Vector3> _bedPos = new List<Vector3>();
        private static List<long> _bedOwner = new List<long>();
        private static float _bedsAt = -100f;
        private static HashSet<long> _owners = new HashSet<long>();

        private static Character Attacker(Attack atk)
        {
            if (!_charResolved)
            {
                // Set before the lookup so a missing field is looked up and logged only once, not
                // on every attack.
                _charResolved = true;
                _charField = AccessTools.Field(typeof(Attack), "m_character");
                if (_charField == null) CreatureTerrainDamagePlugin.Log.LogError("Attack.m_character not found - mod cannot identify creatures.");
            }
            return _charField == null ? null : _charField.GetValue(atk) as Character;
        }

        private static MethodInfo DoOp()
        {
            if (_doOpResolved) return _doOperation;
            _doOpResolved = true;
            // The exact parameter list picks this overload; if the signature differs the lookup
            // fails and every dig is skipped.
            _doOperation = AccessTools.Method(typeof(TerrainComp), "DoOperation", new Type[] { typeof(Vector3), typeof(Vector3), typeof(TerrainOp.Settings) });
            if (_doOperation == null) CreatureTerrainDamagePlugin.Log.LogError("TerrainComp.DoOperation(Vector3, Vector3, TerrainOp.Settings) not found. Creature digging disabled.");
            return _doOperation;
        }

        // True when the dig would reach into the area of an enabled ward.
        private static bool InsideWard(Vector3 pos, float radius)
        {
            if (!CraterNumbers.Flag("respect_wards", CreatureTerrainDamagePlugin.RespectWards.Value)) return false;
            try
            {
                if (!_wardResolved)
                {
                    _wardResolved = true;
                    _fAllAreas = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
                    _mIsEnabled = AccessTools.Method(typeof(PrivateArea), "IsEnabled");
                    if (_fAllAreas == null) CreatureTerrainDamagePlugin.Log.LogWarning("PrivateArea.m_allAreas not found - ward protection unavailable.");
                }
                if (_fAllAreas == null) return false;
                List<PrivateArea> all = _fAllAreas.GetValue(null) as List<PrivateArea>;
                if (all == null) return false;
                for (int i = 0; i < all.Count; i++)
                {
                    PrivateArea a = all[i];
                    if (a == null) continue;
                    // A disabled ward does not protect its area.
                    if (_mIsEnabled != null)
                    {
                        object enabled = _mIsEnabled.Invoke(a, null);
                        // Only a boolean false skips the ward; any other result, or no IsEnabled
                        // method, counts the ward as enabled.
                        if (enabled is bool && !((bool)enabled)) continue;
                    }
                    Vector3 wp = a.transform.position;
                    float dx = wp.x - pos.x;
                    float dz = wp.z - pos.z;
                    float reach = a.m_radius + radius;
                    // Flat distance on x and z only: a ward protects the full column above and
                    // below it. Example: ward radius 10 and dig radius 2 block any centre closer
                    // than 12 m.
                    if (dx * dx + dz * dz < reach * reach) return true;
                }
            }
            catch (Exception e)
            {
                CreatureTerrainDamagePlugin.Log.LogError("Ward check failed: " + e.Message);
            }
            return false;
        }

        // Owner ids whose beds are protected, read as a comma-separated list from the
        // "protect_bed_owners" crater setting and parsed again only when that text changes.
        private static HashSet<long> ProtectedOwners()
        {
            string text;
            if (!PrireTo.Balance.Current.CraterSettings.TryGetValue("protect_bed_owners", out text)) text = "";
            // Compared by reference or value as strings; an unchanged setting returns the cached
            // set without splitting again.
            if (text == _ownersText) return _owners;
            _ownersText = text;
            _owners = new HashSet<long>();
            foreach (string raw in text.Split(','))
            {
                long id;
                // Entries that fail to parse and id 0 are dropped, so an empty setting yields no
                // owners and turns bed protection off.
                if (long.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id != 0)
                    _owners.Add(id);
            }
            return _owners;
        }

        private static bool NearProtectedBed(Vector3 pos, float radius)
        {
            try
            {
                HashSet<long> owners = ProtectedOwners();
                if (owners.Count == 0) return false;
                float protect = CraterNumbers.Num("protect_bed_radius", 0f);
                if (protect <= 0f) return false;

                // Beds are rescanned every 10 s, or every 1 s while none have been found yet,
                // because FindObjectsOfType is costly.
                if (Time.time - _bedsAt > 10f || (_beds.Count == 0 && Time.time - _bedsAt > 1f))
                {
                    _bedsAt = Time.time;
                    _beds = new List<Bed>(UnityEngine.Object.FindObjectsOfType<Bed>());
                    // Rebuilt from the beds standing now, so a bed that is destroyed or moved stops
                    // protecting its old spot.
                    _bedPos.Clear();
                    _bedOwner.Clear();
                    for (int i = 0; i < _beds.Count; i++)
                    {
                        Bed b = _beds[i];
                        if (b == null) continue;
                        ZNetView views = b.GetComponent<ZNetView>();
                        if (views == null || !views.IsValid()) continue;
                        long owner = views.GetZDO().GetLong(ZDOVars.s_owner, 0);
                        if (!owners.Contains(owner)) continue;
                        Vector3 bp = b.transform.position;
                        bool dup = false;
                        for (int k = 0; k < _bedPos.Count; k++)
                            if (_bedOwner[k] == owner && (_bedPos[k] - bp).sqrMagnitude < 0.25f) { dup = true; break; }
                        if (!dup) { _bedPos.Add(bp); _bedOwner.Add(owner); }
                    }
                }

                float protectReach = protect + radius;
                for (int i = 0; i < _bedPos.Count; i++)
                {
                    // Checked again here because the owner list may have changed since the bed was
                    // recorded.
                    if (!owners.Contains(_bedOwner[i])) continue;
                    float dx = _bedPos[i].x - pos.x;
                    float dz = _bedPos[i].z - pos.z;
                    if (dx * dx + dz * dz < protectReach * protectReach) return true;
                }
            }
            catch (Exception e)
            {
                CreatureTerrainDamagePlugin.Log.LogError("Bed check failed: " + e.Message);
            }
            return false;
        }

        private static void TakeOwnership(TerrainComp comp)
        {
            if (!CraterNumbers.Flag("claim_ownership", CreatureTerrainDamagePlugin.ClaimOwnership.Value)) return;
            try
            {
                if (!_compNviewResolved)
                {
                    _compNviewResolved = true;
                    _fCompNview = AccessTools.Field(typeof(TerrainComp), "m_nview");
                    if (_fCompNview == null) CreatureTerrainDamagePlugin.Log.LogWarning("TerrainComp.m_nview not found - digs may not persist for other players.");
                }
                if (_fCompNview == null) return;
                ZNetView nv = _fCompNview.GetValue(comp) as ZNetView;
                if (nv == null || !nv.IsValid()) return;
                // Only the owner's terrain changes are kept and shared, so the dig claims the
                // terrain first when asked to.
                if (!nv.IsOwner()) nv.ClaimOwnership();
            }
            catch (Exception e)
            {
                CreatureTerrainDamagePlugin.Log.LogError("Could not claim terrain ownership: " + e.Message);
            }
        }

        private static void LogRegisteredOps()
        {
            if (_loggedOps) return;
            try
            {
                if (ObjectDB.instance == null) return;
                // Set only after ObjectDB exists, so an early call retries later; after that the
                // list is logged once.
                _loggedOps = true;
                FieldInfo f = AccessTools.Field(typeof(ObjectDB), "m_terrainOps");
                if (f == null) return;
                List<TerrainOp> ops = f.GetValue(ObjectDB.instance) as List<TerrainOp>;
                if (ops == null) return;
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                for (int i = 0; i < ops.Count; i++)
                {
                    if (ops[i] == null) continue;
                    if (sb.Length > 0) sb.Append(", ");
                    sb.Append(ops[i].name);
                }
                CreatureTerrainDamagePlugin.Log.LogInfo("Terrain ops registered in ObjectDB: " + sb);
            }
            catch (Exception e)
            {
                CreatureTerrainDamagePlugin.Log.LogWarning("Could not list registered terrain ops: " + e.Message);
            }
        }

        [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
        [HarmonyPostfix]
        private static void OnMelee(Attack __instance)
        {
            Dig(__instance);
        }

        [HarmonyPatch(typeof(Attack), "DoAreaAttack")]
        [HarmonyPostfix]
        private static void OnArea(Attack __instance)
        {
            Dig(__instance);
        }

        private static FieldInfo _projOwner;
        private static bool _projOwnerResolved;

        private static Character ProjectileOwner(Projectile p)
        {
            if (!_projOwnerResolved)
            {
                _projOwnerResolved = true;
                _projOwner = AccessTools.Field(typeof(Projectile), "m_owner");
                if (_projOwner == null) CreatureTerrainDamagePlugin.Log.LogError("Projectile.m_owner not found - ranged attacks will not dig.");
            }
            return _projOwner == null ? null : _projOwner.GetValue(p) as Character;
        }

        // A projectile digs where it hits the ground rather than where its creature stands.
        // Shots by players, hits on water and hits on anything but the ground make no crater.
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        [HarmonyPostfix]
        private static void OnProjectile(Projectile __instance, Collider collider, Vector3 hitPoint, bool water)
        {
            try
            {
                if (__instance == null || water) return;
                if (!CraterNumbers.Flag("enabled", CreatureTerrainDamagePlugin.ModEnabled.Value)) return;
                Character c = ProjectileOwner(__instance);
                // Player shots never dig; only creature projectiles do.
                if (c == null || c is Player) return;
                // Only a hit on a collider under a Heightmap counts as ground; rocks, buildings
                // and characters do not.
                if (collider == null || collider.GetComponentInParent<Heightmap>() == null)
                {
                    if (CreatureTerrainDamagePlugin.Verbose.Value)
                        CreatureTerrainDamagePlugin.VerboseOnce("projectile not on the ground", "Projectile hit " + (collider != null ? collider.name : "nothing") + ", not the ground - no crater.");
                    return;
                }
                DigFor(c, true, hitPoint, "thrown");
            }
            catch (Exception e)
            {
                CreatureTerrainDamagePlugin.Log.LogError("Projectile dig failed: " + e.Message);
            }
        }

        private static readonly List<Character> _nearby = new List<Character>();
        private static readonly Collider[] _pieceBuf = new Collider[8];
        private static int _pieceMask = -1;

        // True when another character or a building piece lies within the radius of the point.
        private static bool StruckSomethingSolid(Vector3 pos, float radius, Character self)
        {
            try
            {
                _nearby.Clear();
                Character.GetCharactersInRange(pos, radius, _nearby);
                for (int i = 0; i < _nearby.Count; i++)
                {
                    Character c = _nearby[i];
                    // The attacker itself is skipped; any other character in range counts as
                    // struck.
                    if (c == null || c == self) continue;
                    return true;
                }
                if (_pieceMask == -1) _pieceMask = LayerMask.GetMask("piece");
                // The buffer holds 8 results, which is enough because only whether anything was
                // hit matters.
                int n = Physics.OverlapSphereNonAlloc(pos, radius, _pieceBuf, _pieceMask);
                return n > 0;
            }
            catch (Exception e)
            {
                // Fail open: a melee blow must not lose its crater because one query threw.
                CreatureTerrainDamagePlugin.Log.LogWarning("Ground-contact check failed, allowing the dig: " + e.Message);
                return false;
            }
        }

        // Reach of the last melee or area attack, used to tell whether the swing can touch the ground.
        private static float _reach = 2f;

        private static void Dig(Attack atk)
        {
            if (atk == null) return;
            if (!CraterNumbers.Flag("enabled", CreatureTerrainDamagePlugin.ModEnabled.Value)) return;
            Character character = Attacker(atk);
            if (character == null || character is Player) return;
            // Height of the blow: a swing only reaches what is within its range on either side of the
            // attacker, so the test can compare that against how far above the ground it stands.
            float reach = 0f;
            // The larger of range and height is used; a failed read leaves 0, which falls back to
            // 2 m.
            try { reach = Mathf.Max(atk.m_attackRange, atk.m_attackHeight); } catch { }
            // Kept in a static because DigFor runs later and has no Attack to read it from.
            _reach = reach > 0f ? reach : 2f;
            DigFor(character, false, Vector3.zero, "melee");
        }

        private static void DigFor(Character character, bool hasPos, Vector3 at, string via)
        {
            try
            {
                if (character == null) return;
                // No digging while SeasonsLookOnly is active.
                if (CalvaTec.SeasonsLookOnly.Active) return;
                string name = character.gameObject != null ? character.gameObject.name : null;
                string key = CreatureTerrainDamagePlugin.MatchKey(name);
                if (key == null)
                {
                    if (CreatureTerrainDamagePlugin.LogUnknown.Value) CreatureTerrainDamagePlugin.VerboseOnce("unconfigured " + name, "Unconfigured creature attacked: '" + name + "'");
                    return;
                }
                float baseDepth = CraterNumbers.Depth(key);
                if (baseDepth <= 0f) return;

                // One cooldown is shared by all creatures, so only one crater is dug per cooldown
                // period across the whole server.
                if (Time.time - _lastDig < CraterNumbers.Num("cooldown", CreatureTerrainDamagePlugin.Cooldown.Value)) return;

                MethodInfo op = DoOp();
                if (op == null) return;

                // Starred creatures dig deeper: each star adds the star bonus to the depth.
                int stars = 0;
                // Level 1 has no stars; a level below 1 is clamped to zero stars.
                try { stars = Mathf.Max(0, character.GetLevel() - 1); } catch (Exception e2) { PrireTo.Quiet.Once("CreatureTerrainDamage: AttackHooks.DigFor", e2); }
                // Example: base depth 0.5, bonus 0.25, two stars gives 0.5 × 1.5 = 0.75 m.
                float depth = baseDepth * (1f + CraterNumbers.Num("star_bonus", CreatureTerrainDamagePlugin.StarBonus.Value) * stars);
                // Capped before the ground scale and again after it, so neither step can go past
                // max_depth.
                depth = Mathf.Min(depth, CraterNumbers.Num("max_depth", CreatureTerrainDamagePlugin.MaxDepth.Value));
                float radius = CraterNumbers.Radius(key);

                Vector3 center = hasPos
                    ? at
                    : character.transform.position + character.transform.forward * (radius * 0.5f);

                float groundNow;
                if (!Heightmap.GetHeight(center, out groundNow))
                {
                    if (CreatureTerrainDamagePlugin.Verbose.Value) CreatureTerrainDamagePlugin.VerboseOnce("no ground", "No ground under " + center + " - no dig for " + key + ".");
                    return;
                }
                float contact = CraterNumbers.Num("contact_radius", CreatureTerrainDamagePlugin.ContactRadius.Value);
                if (contact > 0f)
                {
                    if (hasPos)
                    {
                        // A projectile hit too far above the ground makes no crater.
                        if (at.y - groundNow > contact) { if (CreatureTerrainDamagePlugin.Verbose.Value) CreatureTerrainDamagePlugin.VerboseOnce("hit above ground", "Hit by " + key + " landed " + (at.y - groundNow).ToString("0.00") + " m above ground - no crater."); return; }
                    }
                    else
                    {
                        // A swing from higher above the ground than its reach cannot touch it.
                        if (character.transform.position.y - groundNow > _reach + contact) { if (CreatureTerrainDamagePlugin.Verbose.Value) CreatureTerrainDamagePlugin.VerboseOnce("swing out of reach", "Swing by " + key + " did not reach the ground (" + (character.transform.position.y - groundNow).ToString("0.00") + " m above it, reach " + _reach.ToString("0.0") + " m) - no crater."); return; }
                        // A swing with a character or a building piece that near the crater struck that, not the ground.
                        if (StruckSomethingSolid(center, contact, character)) { if (CreatureTerrainDamagePlugin.Verbose.Value) CreatureTerrainDamagePlugin.VerboseOnce("swing struck something", "Swing by " + key + " struck a character or a piece within " + contact.ToString("0.0") + " m - no crater."); return; }
                    }
                }
                // The crater is centred on the surface, not at the hit height, so the lowering
                // starts from the ground.
                center.y = groundNow;  // hits land on or just over the surface

                // Scale depth and radius by the ground's crater scale here; the depth stays capped.
                float mix = AlbeVik.Ground.CraterScale(center);
                depth = Mathf.Min(depth * mix, CraterNumbers.Num("max_depth", CreatureTerrainDamagePlugin.MaxDepth.Value));
                // The radius is scaled without a cap; the ward and bed checks below use this
                // scaled radius.
                radius *= mix;

                // No digging inside a ward or near a protected bed.
                if (InsideWard(center, radius))
                {
                    if (CreatureTerrainDamagePlugin.Verbose.Value) CreatureTerrainDamagePlugin.VerboseOnce("blocked by a ward", "Dig by " + key + " blocked by a ward at " + center);
                    return;
                }
                if (NearProtectedBed(center, radius))
                {
                    if (CreatureTerrainDamagePlugin.Verbose.Value) CreatureTerrainDamagePlugin.VerboseOnce("blocked by a bed", "Dig by " + key + " blocked by a protected bed at " + center);
                    return;
                }

                TerrainOp.Settings s = new TerrainOp.Settings();
                s.m_level = false;
                s.m_levelOffset = 0f;
                s.m_raise = true;
                s.m_raiseRadius = radius;
                // A negative raise lowers the ground by the depth at the centre, falling off
                // toward the edge.
                s.m_raiseDelta = -depth;
                s.m_raisePower = 2.0f;
                s.m_smooth = false;
                s.m_square = false;
                s.m_paintCleared = false;
                s.m_rotation = false;

                LogRegisteredOps();

                // Every heightmap within reach, one metre wider when the seam fix is on.
                List<Heightmap> maps = new List<Heightmap>();
                // A crater near a tile border touches several heightmaps; each one needs the same
                // operation so the edges stay aligned.
                Heightmap.FindHeightmap(center, radius + (AlbeVik.SeamFix.On ? 1f : 0f), maps);
                if (maps.Count == 0)
                {
                    if (CreatureTerrainDamagePlugin.Verbose.Value) CreatureTerrainDamagePlugin.VerboseOnce("no heightmap", "No heightmap found at " + center + " - no dig for " + key + ".");
                    return;
                }

                int applied = 0;
                // The same arguments are reused for every heightmap; the centre is in world space,
                // so each tile places it itself.
                object[] invokeArgs = new object[] { center, Vector3.zero, s };
                float wallBand = PrireTo.Balance.Current.CraterWallBand;
                for (int m = 0; m < maps.Count; m++)
                {
                    if (maps[m] == null) continue;
                    TerrainComp comp = maps[m].GetAndCreateTerrainCompiler();
                    if (comp == null) continue;
                    // An operation handed on to be applied elsewhere counts as applied; otherwise it is applied here.
                    if (AlbeVik.RemoteOp.Send(comp, center, Vector3.zero, s, 0, wallBand))
                    {
                        applied++;
                        continue;
                    }
                    // The crater wall band is active only while this operation runs.
                    CraterWallBand.Band = wallBand;
                    CraterWallBand.Active = wallBand > 0f;
                    try
                    {
                        TakeOwnership(comp);
                        AlbeVik.RemoteOp.Applying = true;
                        op.Invoke(comp, invokeArgs);
                        applied++;
                    }
                    finally { CraterWallBand.Active = false; AlbeVik.RemoteOp.Applying = false; }
                }

                // The cooldown restarts even when no map applied the dig, because any attempt that
                // gets this far counts.
                _lastDig = Time.time;
                if (CreatureTerrainDamagePlugin.Verbose.Value) CreatureTerrainDamagePlugin.VerboseOnce("dig", "Dig by " + key + " (" + stars + " star, " + via + "): " + depth.ToString("0.00") + " m deep, " + radius.ToString("0.0") + " m radius, " + applied + " heightmap(s) at " + center);
            }
            catch (Exception e)
            {
                CreatureTerrainDamagePlugin.Log.LogError("Dig failed: " + e.Message);
            }
        }
    }
}
