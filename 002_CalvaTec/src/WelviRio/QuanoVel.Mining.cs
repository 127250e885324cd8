/*
 * Adds configurable extra drops to mining and replaces the support check for ore deposits. When
 * the scene wakes, BuildRockList sorts every prefab into plain stone rocks or ore veins. A broken
 * rock area, a destroyed rock or a pickaxe dig then calls Roll, which rolls the configured lists
 * for the kind and biome. Ore chances are scaled by distance from the world origin and can be
 * raised near a matching vein. Digging hands its stone amount from the TerrainOp Awake prefix to
 * the OnPlaced postfix through a thread-static field, so Awake must run first on the same thread.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WelviRio
{
    /// <summary>
    /// BuildRockList fills s_rocks and s_veins, and IsRock and NearVein read them; until it has run
    /// both sets are empty, so IsRock is false and no rock roll happens.
    /// </summary>
    internal static class Mining
    {
        // What counts as an ore, for vein detection and for the distance scaling of drops.
        static readonly HashSet<string> Ores = new HashSet<string>
        {
            "CopperOre", "TinOre", "IronOre", "SilverOre", "FlametalOre", "FlametalOreNew",
            "Obsidian", "IronScrap", "CopperScrap", "BlackMetalScrap", "GoldOre"
        };

        // Drops that still leave a rock counted as a plain stone rock.
        static readonly HashSet<string> PlainRockItems = new HashSet<string> { "Stone", "Grausten" };

        // Prefab names of plain stone rocks.
        static HashSet<string> s_rocks = new HashSet<string>();

        // Vein prefab name -> the ores it (or the rock it spawns when destroyed) may carry.
        static Dictionary<string, HashSet<string>> s_veins = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// Item names already reported as missing, so each bad configured item logs one warning
        /// rather than one per roll.
        /// </summary>
        static readonly HashSet<string> s_warned = new HashSet<string>();

        /// <summary>
        /// Builds into locals and swaps them into the static fields at the end. The first pass
        /// classifies every prefab; the second gives a destructible that spawns a vein on
        /// destruction that vein's ore set under its own name.
        /// </summary>
        internal static void BuildRockList(ZNetScene scene)
        {
            var rocks = new HashSet<string>();
            var odd = new List<string>();
            var veins = new Dictionary<string, HashSet<string>>();
            var destructibles = new List<KeyValuePair<GameObject, Destructible>>();

            foreach (GameObject go in scene.m_prefabs)
            {
                if (go == null) continue;
                Destructible des = go.GetComponent<Destructible>();
                if (des != null) destructibles.Add(new KeyValuePair<GameObject, Destructible>(go, des));
                // Destructibles were collected before this skip, so Piece prefabs still reach the
                // second pass.
                if (go.GetComponent<Piece>() != null) continue; // a built wall, not a rock
                DropTable table = Table(go);
                string other;
                // A table with any ore is never a plain rock, so a prefab lands in at most one of
                // rocks and veins; a non-null other means a stone rock with a foreign drop, which
                // is only logged.
                if (IsPlainRock(table, out other)) rocks.Add(go.name);
                else if (other != null) odd.Add(go.name + " (" + other + ")");
                HashSet<string> ores = OresIn(table);
                if (ores != null) veins[go.name] = ores;
            }
            s_rocks = rocks;
            // Reset so MaxMarsh reads the world generator's field again for the new scene.
            s_maxMarsh = -1f;

            foreach (KeyValuePair<GameObject, Destructible> kv in destructibles)
            {
                GameObject go = kv.Key;
                Destructible des = kv.Value;
                if (des == null || des.m_spawnWhenDestroyed == null) continue;
                // A prefab with its own ore table keeps that set rather than the one of the object
                // it spawns.
                if (veins.ContainsKey(go.name)) continue; // a rock prefab that also destructs
                HashSet<string> ores;
                // Example: a destructible X whose m_spawnWhenDestroyed is vein Y carrying
                // CopperOre gets veins["X"] set to Y's very set object.
                if (veins.TryGetValue(des.m_spawnWhenDestroyed.name, out ores)) veins[go.name] = ores;
            }
            s_veins = veins;

            MiningDropsPlugin.Log.LogInfo("Plain stone rock types: " + rocks.Count
                + ", natural metal vein types: " + veins.Count + ".");
            if (odd.Count > 0)
                MiningDropsPlugin.Log.LogInfo("Stone rocks with other drops keep vanilla drops (no [mining] extras): "
                    + string.Join(", ", odd.ToArray()));
        }

        /// <summary>
        /// Checks MineRock5, then MineRock, then DropOnDestroyed only when a Destructible is also
        /// present. A null result makes both IsPlainRock and OresIn reject the prefab.
        /// </summary>
        static DropTable Table(GameObject go)
        {
            MineRock5 r5 = go.GetComponent<MineRock5>();
            if (r5 != null) return r5.m_dropItems;
            MineRock r = go.GetComponent<MineRock>();
            if (r != null) return r.m_dropItems;
            // Destructible scenery that drops items through DropOnDestroyed.
            DropOnDestroyed d = go.GetComponent<DropOnDestroyed>();
            if (d != null && go.GetComponent<Destructible>() != null) return d.m_dropWhenDestroyed;
            return null;
        }

        /// <summary>
        /// Returns null rather than an empty set when no drop is an ore, so only prefabs with at
        /// least one ore become veins.
        /// </summary>
        static HashSet<string> OresIn(DropTable t)
        {
            if (t == null || t.m_drops == null) return null;
            HashSet<string> ores = null;
            foreach (DropTable.DropData d in t.m_drops)
            {
                if (d.m_item != null && Ores.Contains(d.m_item.name))
                {
                    if (ores == null) ores = new HashSet<string>();
                    ores.Add(d.m_item.name);
                }
            }
            return ores;
        }

        // Whether a vein carrying this ore lies within the radius.
        static bool NearVein(Vector3 pos, string ore, float radius)
        {
            // OverlapSphere finds colliders on every layer except triggers; several colliders
            // under one ZNetView are checked once, by the network object's prefab name.
            HashSet<ZNetView> seen = new HashSet<ZNetView>();
            foreach (Collider c in Physics.OverlapSphere(pos, radius, ~0, QueryTriggerInteraction.Ignore))
            {
                ZNetView zn = c != null ? c.GetComponentInParent<ZNetView>() : null;
                if (zn == null || !seen.Add(zn)) continue;
                HashSet<string> ores;
                if (s_veins.TryGetValue(zn.gameObject.GetPrefabName(), out ores) && ores.Contains(ore))
                    return true;
            }
            return false;
        }

        // A rock kind that drops Stone and nothing but plain rock items; odd = the first other
        // drop found on a rock without ores, whose prefab then keeps vanilla drops.
        static bool IsPlainRock(DropTable t, out string odd)
        {
            // Traces: {Stone, Grausten} gives true. {Stone, Resin} gives false with odd "Resin".
            // {Stone, CopperOre, Resin} gives false and odd null, because an ore clears odd.
            // {Grausten} alone gives false with odd null.
            odd = null;
            if (t == null || t.m_drops == null) return false;
            bool stone = false, sparse = false;
            foreach (DropTable.DropData d in t.m_drops)
            {
                if (d.m_item == null) continue;
                string name = d.m_item.name;
                if (name == "Stone") { stone = true; continue; }
                if (Ores.Contains(name)) { sparse = true; continue; }
                if (!PlainRockItems.Contains(name) && odd == null) odd = name;
            }
            if (!stone || sparse) { odd = null; return false; }
            return odd == null;
        }

        internal static bool IsRock(GameObject go)
        {
            // Uses the prefab name so spawned instances match the prefab names stored by
            // BuildRockList.
            return go != null && s_rocks.Contains(go.GetPrefabName());
        }

        /// <summary>
        /// Null hits, structural hits and tool tiers outside 0 to 10 count as tier 0, which passes
        /// only drops whose Tier is 0 or below.
        /// </summary>
        internal static int Tier(HitData hit)
        {
            if (hit == null || hit.m_hitType == HitData.HitType.Structural || hit.m_toolTier < 0 || hit.m_toolTier > 10) return 0;
            return hit.m_toolTier;
        }

        /// <summary>
        /// Returns false at once when no one is exempt; only hits made by a Player are checked
        /// against the exempt list.
        /// </summary>
        internal static bool ByExempt(HitData hit)
        {
            if (hit == null || !CalvaTec.SeasonExempt.Any) return false;
            Player p = hit.GetAttacker() as Player;
            return p != null && CalvaTec.SeasonExempt.IsExempt(p.GetPlayerID());
        }

        /// <summary>
        /// Looks up two keys, for example "rock.All" and "rock.Mountain", and rolls both lists, so
        /// an item listed in both gets two independent chances. Without a world generator the biome
        /// is None, which scales by 1.
        /// </summary>
        internal static void Roll(string kind, Vector3 pos, int toolTier)
        {
            PrireTo.Balance b = PrireTo.Balance.Current;
            if (b.Mining.Count == 0 || ZNetScene.instance == null) return;
            Heightmap.Biome biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(pos) : Heightmap.Biome.None;
            float distance = DistanceFactor(pos, biome, b);

            List<PrireTo.MiningDrop> list;
            if (b.Mining.TryGetValue(kind + ".All", out list)) Drop(b, list, pos, toolTier, distance);
            if (b.Mining.TryGetValue(kind + "." + biome.ToString(), out list)) Drop(b, list, pos, toolTier, distance);
        }

        /// <summary>
        /// Uses horizontal distance from the world origin. Example: Meadows at 2500 gives t = 0.5,
        /// halfway between the two multipliers. BlackForest inside 600 clamps to
        /// DistanceMinMultiplier, and Plains beyond 8000 clamps to DistanceMaxMultiplier.
        /// </summary>
        internal static float DistanceFactor(Vector3 pos, Heightmap.Biome biome, PrireTo.Balance b)
        {
            float min, max;
            switch (biome)
            {
                case Heightmap.Biome.Meadows: min = 0f; max = 5000f; break;
                case Heightmap.Biome.BlackForest: min = 600f; max = 10000f; break;
                case Heightmap.Biome.Swamp: min = 2000f; max = MaxMarsh(); break;
                case Heightmap.Biome.Mountain: min = 0f; max = 10000f; break;
                case Heightmap.Biome.Plains: min = 3000f; max = 8000f; break;
                case Heightmap.Biome.Mistlands: min = 6000f; max = 10000f; break;
                default: return 1f; // Ocean, DeepNorth, AshLands: no position scaling
            }
            float dist = new Vector2(pos.x, pos.z).magnitude;
            float t = Mathf.Clamp01((dist - min) / (max - min));
            return Mathf.Lerp(b.DistanceMinMultiplier, b.DistanceMaxMultiplier, t);
        }

        // The world generator's marsh distance, read once; 6000 when missing or implausibly small.
        static float s_maxMarsh = -1f;
        /// <summary>
        /// The private field is read once per scene through Traverse. Any value of 2000 or less
        /// yields 6000, which keeps the Swamp range max minus min above zero. With no generator
        /// nothing is cached and 6000 is returned.
        /// </summary>
        static float MaxMarsh()
        {
            if (s_maxMarsh < 0f && WorldGenerator.instance != null)
            {
                object o = Traverse.Create(WorldGenerator.instance).Field("maxMarshDistance").GetValue();
                s_maxMarsh = o is float ? (float)o : 6000f;
            }
            return s_maxMarsh > 2000f ? s_maxMarsh : 6000f;
        }

        // Whether the terrain at or around the position lies below the water level.
        static bool NearWater(Vector3 pos, float radius)
        {
            // Samples the generator height at the centre, then on four rings at a quarter to the
            // full radius with 8, 16, 24 and 32 points. That is up to 81 samples, and the first
            // one below water level returns true.
            WorldGenerator wg = WorldGenerator.instance;
            if (wg == null || ZoneSystem.instance == null) return false;
            float sea = ZoneSystem.instance.m_waterLevel;
            if (wg.GetHeight(pos.x, pos.z) < sea) return true;
            for (int ring = 1; ring <= 4; ring++)
            {
                float r = radius * ring / 4f;
                int n = 8 * ring;
                for (int i = 0; i < n; i++)
                {
                    float a = i * Mathf.PI * 2f / n;
                    if (wg.GetHeight(pos.x + Mathf.Cos(a) * r, pos.z + Mathf.Sin(a) * r) < sea) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Entries above the tool tier are skipped. A roll below chance always drops. For ores, a
        /// roll between chance and min(100, chance × VeinMultiplier) drops only with a matching
        /// vein within VeinRadius. Example: Percent 5, distance 1.2 and VeinMultiplier 3 give
        /// chance 6 and threshold 18: roll 4 drops, roll 10 needs a vein, roll 20 fails. For
        /// non-ores the threshold equals chance, so the vein test is never reached.
        /// </summary>
        static void Drop(PrireTo.Balance b, List<PrireTo.MiningDrop> list, Vector3 pos, int toolTier, float distance)
        {
            foreach (PrireTo.MiningDrop d in list)
            {
                if (toolTier < d.Tier) continue;
                bool ore = Ores.Contains(d.Item);
                float chance = ore ? d.Percent * distance : d.Percent;
                float roll = UnityEngine.Random.value * 100f;
                float threshold = ore ? Mathf.Min(100f, chance * b.VeinMultiplier) : chance;
                if (roll >= threshold) continue;
                if (roll >= chance && !NearVein(pos, d.Item, b.VeinRadius)) continue;
                if (d.NearWater > 0f && !NearWater(pos, d.NearWater)) continue;

                GameObject prefab = ZNetScene.instance.GetPrefab(d.Item);
                // Names that resolve to no prefab, or to one without ItemDrop, are skipped after a
                // single warning.
                if (prefab == null || prefab.GetComponent<ItemDrop>() == null)
                {
                    if (s_warned.Add(d.Item)) MiningDropsPlugin.Log.LogWarning("[mining] item '" + d.Item + "' not found - skipped.");
                    continue;
                }
                // Spawns 0.3 above the point with up to 0.3 of random offset.
                Vector3 spawnPos = pos + Vector3.up * 0.3f + UnityEngine.Random.insideUnitSphere * 0.3f;
                ItemDrop.OnCreateNew(UnityEngine.Object.Instantiate<GameObject>(prefab, spawnPos, Quaternion.identity), false);
            }
        }
    }

    /// <summary>
    /// Priority.Last makes this postfix run after the other postfixes on the same method.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    static class ZNetScene_Awake_Rocks
    {
        [HarmonyPriority(Priority.Last)]
        [HarmonyPostfix]
        static void Postfix(ZNetScene __instance)
        {
            if (__instance != null) Mining.BuildRockList(__instance);
        }
    }

    // MineRock5 rocks: roll when a hit breaks an area.
    [HarmonyPatch(typeof(MineRock5), "DamageArea")]
    static class MineRock5_DamageArea
    {
        /// <summary>
        /// Rolls only when the stock call returned true and the hit area's m_health, read through
        /// reflection, is zero or below afterwards.
        /// </summary>
        static void Postfix(MineRock5 __instance, int hitAreaIndex, HitData hit, bool __result)
        {
            if (!__result || hit == null || !Mining.IsRock(__instance.gameObject) || Mining.ByExempt(hit)) return;
            object area = Traverse.Create(__instance).Method("GetHitArea", new object[] { hitAreaIndex }).GetValue();
            if (area == null || Traverse.Create(area).Field("m_health").GetValue<float>() > 0f) return;
            Mining.Roll("rock", hit.m_point, Mining.Tier(hit));
        }
    }

    // MineRock rocks: roll when a hit takes an area from alive to broken.
    [HarmonyPatch(typeof(MineRock), "RPC_Hit")]
    static class MineRock_RPC_Hit
    {
        /// <summary>
        /// Returns -1 on a client that does not own the view or has an invalid one, so the Postfix
        /// returns early there. The health comes from the ZDO key "Health" plus the index, falling
        /// back to m_health.
        /// </summary>
        static float Health(MineRock rock, int index)
        {
            ZNetView nview = Traverse.Create(rock).Field("m_nview").GetValue<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return -1f;
            return nview.GetZDO().GetFloat("Health" + index, rock.m_health);
        }

        /// <summary>
        /// Records the area's health before the hit; Harmony passes __state to the Postfix.
        /// </summary>
        static void Prefix(MineRock __instance, int hitAreaIndex, out float __state)
        {
            __state = Health(__instance, hitAreaIndex);
        }

        static void Postfix(MineRock __instance, HitData hit, int hitAreaIndex, float __state)
        {
            // Rolls only on the change from alive to broken. Example: 30 before the hit and 0
            // after gives a roll, while an area already at 0 gives none on further hits.
            if (__state <= 0f || hit == null || !Mining.IsRock(__instance.gameObject) || Mining.ByExempt(hit)) return;
            if (Health(__instance, hitAreaIndex) > 0f) return;
            Mining.Roll("rock", hit.m_point, Mining.Tier(hit));
        }
    }

    // Destructible rocks: roll when the rock is destroyed.
    [HarmonyPatch(typeof(Destructible), "Destroy")]
    static class Destructible_Destroy
    {
        /// <summary>
        /// Uses the rock's position, not the hit point; a Destroy call without hit data rolls
        /// nothing.
        /// </summary>
        static void Postfix(Destructible __instance, HitData hit)
        {
            if (hit == null || !Mining.IsRock(__instance.gameObject) || Mining.ByExempt(hit)) return;
            Mining.Roll("rock", __instance.transform.position, Mining.Tier(hit));
        }
    }

    // Digging the ground with a pickaxe: spawns the stone worked out when the dig started,
    // then rolls the terrain drops.
    [HarmonyPatch(typeof(TerrainOp), "OnPlaced")]
    static class TerrainOp_OnPlaced
    {
        /// <summary>
        /// Counts as a player dig only when the op spawns Stone and its prefab name starts with
        /// "digg" without "bomb", "siege" or "lava". The local player must also be non-exempt,
        /// attacking with a Pickaxes-skill weapon and within 6 m of the op.
        /// </summary>
        static bool PlayerDig(TerrainOp op, out Player p, out ItemDrop.ItemData tool)
        {
            p = null; tool = null;
            if (op == null || op.m_spawnOnPlaced == null || op.m_spawnOnPlaced.name != "Stone") return false;
            string pn = op.gameObject.GetPrefabName().ToLowerInvariant();
            if (!pn.StartsWith("digg") || pn.Contains("bomb") || pn.Contains("siege") || pn.Contains("lava")) return false;
            p = Player.m_localPlayer;
            if (CalvaTec.SeasonExempt.LocalExempt) return false;
            tool = p != null ? p.GetCurrentWeapon() : null;
            return p != null && tool != null && tool.m_shared != null && p.InAttack()
                && tool.m_shared.m_skillType == Skills.SkillType.Pickaxes
                && Vector3.Distance(p.transform.position, op.transform.position) <= 6f;
        }

        internal static bool IsPlayerDig(TerrainOp op)
        {
            Player p; ItemDrop.ItemData t;
            return PlayerDig(op, out p, out t);
        }

        /// <summary>
        /// Pending is taken and cleared before any early return, so an amount never carries over to
        /// another TerrainOp.
        /// </summary>
        static void Postfix(TerrainOp __instance)
        {
            float pending = TerrainOp_Awake_DigStone.Pending;
            TerrainOp_Awake_DigStone.Pending = -1f;

            Player p;
            ItemDrop.ItemData tool;
            if (!PlayerDig(__instance, out p, out tool)) return;
            Vector3 pos = __instance.transform.position;
            // Skips both the stone and the roll when the levelled spot is at max depth, unless the
            // op is set to spawn there anyway.
            if (!__instance.m_spawnAtMaxLevelDepth && Heightmap.AtMaxLevelDepth(pos + Vector3.up * __instance.m_settings.m_levelOffset)) return;
            if (pending > 0f)
            {
                // Rounds randomly so the mean equals pending. Example: 2.3 gives 2, plus 1 with a
                // 30% chance.
                int stone = Mathf.FloorToInt(pending) + (UnityEngine.Random.value < pending - Mathf.Floor(pending) ? 1 : 0);
                if (stone > 0)
                {
                    // Spawns a single object and sets its stack to the whole amount.
                    GameObject go = UnityEngine.Object.Instantiate<GameObject>(__instance.m_spawnOnPlaced,
                        pos + Vector3.up * 0.5f + (Vector3)(UnityEngine.Random.insideUnitCircle * 0.2f), Quaternion.identity);
                    ItemDrop id = go.GetComponent<ItemDrop>();
                    if (id != null) id.m_itemData.m_stack = stone;
                    Rigidbody rb = go.GetComponent<Rigidbody>();
                    // Gives the stack an upward push of 4.
                    if (rb != null) rb.linearVelocity = Vector3.up * 4f;
                }
            }
            // Uses the tool's raw tier, not the range-checked Tier used for rock hits.
            Mining.Roll("terrain", pos, tool.m_shared.m_toolTier);
        }
    }

    [HarmonyPatch(typeof(TerrainOp), "Awake")]
    static class TerrainOp_Awake_DigStone
    {
        /// <summary>
        /// Value -1 means nothing is pending. Being thread-static, the handoff works only when
        /// Awake and OnPlaced run on the same thread.
        /// </summary>
        [ThreadStatic] internal static float Pending;
        static void Prefix(TerrainOp __instance)
        {
            Pending = -1f;
            // Without settings nothing is pending and the stock spawn chance is left untouched.
            if (!TerrainOp_OnPlaced.IsPlayerDig(__instance) || __instance.m_settings == null) return;
            Pending = AlbeVik.Ground.DigStone(__instance.transform.position, __instance.m_settings);
            __instance.m_chanceToSpawn = 0f; // the stone is spawned by TerrainOp_OnPlaced instead
        }
    }

    // Support check for ore deposits: an area touching the ground is supported; the others
    // are supported when a short downward cast from one of their points finds a supporting
    // collider, repeated while support keeps spreading.
    [HarmonyPatch(typeof(MineRock5), "UpdateSupport")]
    static class MineRock5_UpdateSupport
    {
        /// <summary>
        /// Grid gives 5 × 5 = 25 upward casts per area; Gap is the height above the ground that
        /// still counts as touching it.
        /// </summary>
        const int Grid = 5;
        const float Gap = 0.3f;
        /// <summary>
        /// When true, the stock support check runs instead.
        /// </summary>
        internal static bool TestOff;

        /// <summary>
        /// Resolved once; if any of the needed handles is null, Prefix falls back to the stock
        /// method.
        /// </summary>
        static readonly System.Reflection.FieldInfo s_areas = AccessTools.Field(typeof(MineRock5), "m_hitAreas");
        static readonly System.Reflection.FieldInfo s_setup = AccessTools.Field(typeof(MineRock5), "m_haveSetupBounds");
        static readonly System.Reflection.MethodInfo s_setupColliders = AccessTools.Method(typeof(MineRock5), "SetupColliders");
        static readonly System.Reflection.MethodInfo s_getSupport = AccessTools.Method(typeof(MineRock5), "GetSupport");
        static readonly System.Reflection.FieldInfo s_mask = AccessTools.Field(typeof(MineRock5), "m_rayMask");
        /// <summary>
        /// Shared hit buffer: a downward cast reports at most 32 hits.
        /// </summary>
        static readonly RaycastHit[] s_hits = new RaycastHit[32];

        // A deposit is a rock with a drop whose name ends in "Ore".
        internal static bool IsOreDeposit(MineRock5 r)
        {
            // Goes by the name suffix, not the Ores set, so for example a rock whose only ore drop
            // is Obsidian or FlametalOreNew is not a deposit.
            if (r == null || r.m_dropItems == null || r.m_dropItems.m_drops == null) return false;
            foreach (DropTable.DropData d in r.m_dropItems.m_drops)
                if (d.m_item != null && d.m_item.name.EndsWith("Ore", StringComparison.Ordinal)) return true;
            return false;
        }

        // true = let the stock method run.
        static bool Prefix(MineRock5 __instance)
        {
            // Returning false skips the stock method once every m_supported is set here. Any
            // exception is logged once and lets the stock method run.
            try
            {
                PrireTo.Balance b = PrireTo.Balance.Current;
                if (TestOff || b == null || !b.DepositSupportBelow || !IsOreDeposit(__instance)) return true;
                if (s_areas == null || s_getSupport == null || s_mask == null) return true;
                // Set up the colliders first when the rock has not done so yet.
                if (s_setup != null && !(bool)s_setup.GetValue(__instance) && s_setupColliders != null)
                {
                    s_setupColliders.Invoke(__instance, null);
                    s_setup.SetValue(__instance, true);
                }
                var areas = s_areas.GetValue(__instance) as System.Collections.IList;
                if (areas == null || areas.Count == 0) return true;
                // The area field handles are cached per element type and refreshed when that type
                // changes.
                Type at = areas[0].GetType();
                if (s_fCol == null || s_areaType != at)
                {
                    s_areaType = at;
                    s_fCol = AccessTools.Field(at, "m_collider");
                    s_fSup = AccessTools.Field(at, "m_supported");
                    s_fHp = AccessTools.Field(at, "m_health");
                }
                System.Reflection.FieldInfo fCol = s_fCol, fSup = s_fSup, fHp = s_fHp;
                // Every area starts unsupported, so no result from an earlier check survives.
                foreach (object a in areas) fSup.SetValue(a, false);

                // m_rayMask is read as a static field.
                int mask = (int)s_mask.GetValue(null);
                // Per area:
                //   null = supported already, or skipped (no collider, no health)
                //   [p]  = the points found on the area's collider above the ground
                var pending = new List<Vector3>[areas.Count];
                // Each area with a collider and positive health casts 25 rays upward from 1 below
                // its bounds, which hit the collider's underside. An underside point within Gap of
                // the ground height marks it supported; an area no ray hits is also supported.
                // Otherwise the underside points are kept for the next phase.
                for (int i = 0; i < areas.Count; i++)
                {
                    object area = areas[i];
                    Collider col = fCol.GetValue(area) as Collider;
                    if (col == null || (float)fHp.GetValue(area) <= 0f) continue;
                    Bounds bd = col.bounds;
                    var tops = new List<Vector3>();
                    for (int gx = 0; gx < Grid; gx++)
                     for (int gz = 0; gz < Grid; gz++)
                    {
                        float fx = (gx + 0.5f) / Grid, fz = (gz + 0.5f) / Grid;
                        // cast upward from below the collider's bounds
                        Vector3 start = new Vector3(bd.min.x + fx * bd.size.x, bd.min.y - 1f, bd.min.z + fz * bd.size.z);
                        RaycastHit hit;
                        if (!col.Raycast(new Ray(start, Vector3.up), out hit, bd.size.y + 2f)) continue;
                        if (ZoneSystem.instance != null && hit.point.y <= ZoneSystem.instance.GetGroundHeight(hit.point) + Gap)
                        {
                            fSup.SetValue(area, true); // in the terrain: supported
                            tops = null;
                            // Setting gx to Grid before break also ends the outer loop, so no
                            // further casts are made for this area.
                            gx = Grid;
                            break;
                        }
                        tops.Add(hit.point);
                    }
                    if (tops != null && tops.Count == 0) { fSup.SetValue(area, true); tops = null; }
                    pending[i] = tops;
                }

                // Passes repeat until one marks no area or 40 have run. Each pending point casts
                // 0.8 down from 0.5 above, reaching 0.3 below it, and accepts another non-trigger
                // collider without a rigidbody for which the stock GetSupport returns true.
                // castArgs is reused across the Invoke calls.
                object[] castArgs = { null };
                bool keepGoing = true;
                for (int pass = 0; keepGoing && pass < 40; pass++)
                {
                    keepGoing = false;
                    for (int i = 0; i < areas.Count; i++)
                    {
                        object area = areas[i];
                        if (pending[i] == null || (bool)fSup.GetValue(area)) continue;
                        Collider own = fCol.GetValue(area) as Collider;
                        foreach (Vector3 sp in pending[i])
                        {
                            int rn = Physics.RaycastNonAlloc(new Ray(sp + Vector3.up * 0.5f, Vector3.down), s_hits, 0.8f, mask);
                            bool hit = false;
                            for (int j = 0; j < rn && !hit; j++)
                            {
                                Collider c = s_hits[j].collider;
                                if (c == null || c == own || c.attachedRigidbody != null || c.isTrigger) continue;
                                castArgs[0] = c;
                                if ((bool)s_getSupport.Invoke(__instance, castArgs)) hit = true;
                            }
                            if (!hit) continue;
                            fSup.SetValue(area, true);
                            keepGoing = true;
                            break;
                        }
                    }
                }
                // All areas are now set, so the stock method is skipped.
                return false;
            }
            catch (Exception e)
            {
                PrireTo.Quiet.Once("MiningDrops: MineRock5_UpdateSupport", e);
                return true; // the stock method
            }
        }

        /// <summary>
        /// Per-type handles for the area fields, valid while s_areaType matches the area elements'
        /// type.
        /// </summary>
        static System.Reflection.FieldInfo s_fCol, s_fSup, s_fHp;
        static Type s_areaType;
    }
}
