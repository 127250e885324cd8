using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WelviRio
{
  internal static class Mining
  {
    private static readonly HashSet<string> Ores = new HashSet<string>
    {
      "CopperOre", "TinOre", "IronOre", "SilverOre", "FlametalOre",
      "FlametalOreNew", "Obsidian", "IronScrap", "CopperScrap", "BlackMetalScrap", "GoldOre"
    };

    // The only items a plain stone rock may drop.
    private static readonly HashSet<string> PlainRockItems = new HashSet<string> { "Stone", "Grausten" };

    private static HashSet<string> s_rocks = new HashSet<string>();                            // prefab names of the plain stone rocks
    private static Dictionary<string, HashSet<string>> s_veins = new Dictionary<string, HashSet<string>>(); // rock → ores in its drop table
    private static readonly HashSet<string> s_warned = new HashSet<string>();
    private static float s_maxMarsh = -1f;                                                    // WorldGenerator.maxMarshDistance, via reflection

    internal static void BuildRockList(ZNetScene scene)
    {
      HashSet<string> rocks = new HashSet<string>();
      List<string> odd = new List<string>();
      Dictionary<string, HashSet<string>> veins = new Dictionary<string, HashSet<string>>();
      List<KeyValuePair<GameObject, Destructible>> badged = new List<KeyValuePair<GameObject, Destructible>>();
      foreach (GameObject prefab in scene.m_prefabs)
      {
        if (prefab == null) { continue; }
        Destructible d = prefab.GetComponent<Destructible>();
        if (d != null) { badged.Add(new KeyValuePair<GameObject, Destructible>(prefab, d)); }
        // Prefabs with a Piece component are player builds and are kept out of both the rock and
        // vein sets.
        if (prefab.GetComponent<Piece>() != null) { continue; }   // we are not touching player builds
        DropTable table = Table(prefab);
        string extra;
        if (IsPlainRock(table, out extra))
        {
          rocks.Add(prefab.name);
        }
        else if (extra != null)
        {
          odd.Add(prefab.name + " (" + extra + ")");
        }
        HashSet<string> vein = OresIn(table);
        if (vein != null) { veins[prefab.name] = vein; }
      }
      // The new sets replace the old in one assignment each, so lookups never see a half-built
      // list.
      s_rocks = rocks;
      s_maxMarsh = -1f;   // rebuild: re-read WorldGenerator's marsh boundary later
      // A damageable vein without ores of its own inherits the ores of what it spawns when destroyed.
      foreach (KeyValuePair<GameObject, Destructible> kv in badged)
      {
        GameObject vein = kv.Key;
        Destructible d = kv.Value;
        // Rocks whose own table already lists ores keep them; only ore-less destructibles take the
        // ores of the prefab they spawn.
        if (d == null || d.m_spawnWhenDestroyed == null || veins.ContainsKey(vein.name)) { continue; }
        HashSet<string> child;
        if (veins.TryGetValue(d.m_spawnWhenDestroyed.name, out child)) { veins[vein.name] = child; }
      }
      s_veins = veins;
      MiningDropsPlugin.Log.LogInfo("Plain stone rock types: " + rocks.Count + ", natural metal vein types: " + veins.Count + ".");
      if (odd.Count > 0)
      {
        MiningDropsPlugin.Log.LogInfo("Stone rocks with other drops keep vanilla drops (no [mining] extras): " + string.Join(", ", odd.ToArray()));
      }
    }

    private static DropTable Table(GameObject go)
    {
      MineRock5 r5 = go.GetComponent<MineRock5>();
      if (r5 != null) { return r5.m_dropItems; }
      MineRock r0 = go.GetComponent<MineRock>();
      if (r0 != null) { return r0.m_dropItems; }
      DropOnDestroyed dod = go.GetComponent<DropOnDestroyed>();
      if (dod != null && go.GetComponent<Destructible>() != null) { return dod.m_dropWhenDestroyed; }
      return null;
    }

    // The ores among a table's drops, or null when it has none.
    private static HashSet<string> OresIn(DropTable t)
    {
      if (t == null || t.m_drops == null) { return null; }
      HashSet<string> found = null;
      foreach (DropTable.DropData d in t.m_drops)
      {
        if (d.m_item != null && Ores.Contains(d.m_item.name))
        {
          if (found == null) { found = new HashSet<string>(); }
          found.Add(d.m_item.name);
        }
      }
      return found;
    }

    // Whether a natural vein holding this ore lies within the radius.
    private static bool NearVein(Vector3 pos, string ore, float radius)
    {
      HashSet<ZNetView> looked = new HashSet<ZNetView>();
      Collider[] near = Physics.OverlapSphere(pos, radius, -1, QueryTriggerInteraction.Ignore);
      for (int i = 0; i < near.Length; i++)
      {
        ZNetView nv = (near[i] != null) ? near[i].GetComponentInParent<ZNetView>() : null;
        if (nv == null || !looked.Add(nv)) { continue; }
        HashSet<string> veins;
        if (s_veins.TryGetValue(Utils.GetPrefabName(nv.gameObject), out veins) && veins.Contains(ore))
        {
          return true;
        }
      }
      return false;
    }

    // A plain rock drops stone and otherwise only plain rock items, never an ore. For a stone rock without ore,
    // odd names the first other item it drops.
    private static bool IsPlainRock(DropTable t, out string odd)
    {
      odd = null;
      if (t == null || t.m_drops == null) { return false; }
      bool stone = false, ore = false;
      foreach (DropTable.DropData d in t.m_drops)
      {
        if (d.m_item == null) { continue; }
        string name = d.m_item.name;
        if (name == "Stone") { stone = true; }
        if (Ores.Contains(name)) { ore = true; }
        else if (!PlainRockItems.Contains(name) && odd == null) { odd = name; }
      }
      // A table with an ore, or without stone, is not a plain rock and reports no odd item.
      if (!stone || ore) { odd = null; return false; }
      return odd == null;
    }

    internal static bool IsRock(GameObject go)
    {
      return go != null && s_rocks.Contains(Utils.GetPrefabName(go));
    }

    // The tool tier of a hit; structural hits and tiers outside 0..10 count as 0.
    internal static int Tier(HitData hit)
    {
      // Tiers above 10 or below 0 are treated as no tier, so only rows with tier 0 or lower can
      // drop.
      if (hit == null || hit.m_hitType == HitData.HitType.Structural || hit.m_toolTier < 0 || hit.m_toolTier > 10)
      {
        return 0;
      }
      return hit.m_toolTier;
    }

    // The season mod's player switch: exempt players are left exactly as vanilla (no drops added for them).
    internal static bool ByExempt(HitData hit)
    {
      // The exemption list is checked only when any player is exempt at all.
      if (hit == null || !CalvaTec.SeasonExempt.Any) { return false; }
      Player p = hit.GetAttacker() as Player;
      return p != null && CalvaTec.SeasonExempt.IsExempt(p.GetPlayerID());
    }

    // Rolls the rows listed for all biomes, then those for the biome at the point.
    internal static void Roll(string kind, Vector3 pos, int toolTier)
    {
      PrireTo.Balance b = PrireTo.Balance.Current;
      if (b.Mining.Count == 0 || ZNetScene.instance == null) { return; }

      Heightmap.Biome biome = (WorldGenerator.instance != null) ? WorldGenerator.instance.GetBiome(pos) : Heightmap.Biome.None;
      float distance = DistanceFactor(pos, biome, b);
      List<PrireTo.MiningDrop> list;
      if (b.Mining.TryGetValue(kind + ".All", out list)) { Drop(b, list, pos, toolTier, distance); }
      if (b.Mining.TryGetValue(kind + "." + biome.ToString(), out list)) { Drop(b, list, pos, toolTier, distance); }
    }

    // Ore chances scale from the minimum to the maximum multiplier between a biome's start and end distance from the
    // world centre; in any other biome they stay unchanged.
    internal static float DistanceFactor(Vector3 pos, Heightmap.Biome biome, PrireTo.Balance b)
    {
      float start, end;
      switch (biome)
      {
        case Heightmap.Biome.Meadows:     start = 0f;    end = 5000f;  break;
        case Heightmap.Biome.BlackForest: start = 600f;  end = 10000f; break;
        case Heightmap.Biome.Swamp:       start = 2000f; end = MaxMarsh(); break;
        case Heightmap.Biome.Mountain:    start = 0f;    end = 10000f; break;
        case Heightmap.Biome.Plains:      start = 3000f; end = 8000f; break;
        case Heightmap.Biome.Mistlands:   start = 6000f; end = 10000f; break;
        default:                       return 1f;
      }
      // Distance is measured on the horizontal plane from the world origin.
      float d = new Vector2(pos.x, pos.z).magnitude;
      // Example: in the Plains at 5500 from the centre, f is (5500-3000)/(8000-3000) = 0.5,
      // halfway between the two multipliers; the result is clamped below the start and beyond the
      // end.
      float f = Mathf.Clamp01((d - start) / (end - start));
      return Mathf.Lerp(b.DistanceMinMultiplier, b.DistanceMaxMultiplier, f);
    }

    // The marsh boundary lives privately on WorldGenerator; read it once.
    private static float MaxMarsh()
    {
      if (s_maxMarsh < 0f && WorldGenerator.instance != null)
      {
        object v = Traverse.Create(WorldGenerator.instance).Field("maxMarshDistance").GetValue();
        // A missing or non-float field caches 6000 so reflection is tried only once per rock list
        // build.
        s_maxMarsh = (v is float) ? (float)v : 6000f;
      }
      // Any boundary not above the swamp start of 2000 falls back to 6000, so end minus start
      // stays positive and the division above never hits zero.
      return (s_maxMarsh > 2000f) ? s_maxMarsh : 6000f;
    }

    // Whether the ground at the point, or at any probe on four rings out to the radius, lies below the water level.
    private static bool NearWater(Vector3 pos, float radius)
    {
      WorldGenerator world = WorldGenerator.instance;
      if (world == null || ZoneSystem.instance == null) { return false; }
      float level = ZoneSystem.instance.m_waterLevel;
      if (world.GetHeight(pos.x, pos.z) < level) { return true; }
      for (int ring = 1; ring <= 4; ring++)
      {
        // Rings sit at a quarter, half, three quarters and the full radius, with 8, 16, 24 and 32
        // probes, so 81 height samples at most.
        float r = radius * ring / 4f;
        int spokes = 8 * ring;
        for (int i = 0; i < spokes; i++)
        {
          float a = i * Mathf.PI * 2f / spokes;
          if (world.GetHeight(pos.x + Mathf.Cos(a) * r, pos.z + Mathf.Sin(a) * r) < level)
          {
            return true;
          }
        }
      }
      return false;
    }

    // Independent rolls per row. An ore's chance is raised by the vein multiplier (capped at 100%) when a vein of that
    // ore is nearby; other items roll their plain chance.
    private static void Drop(PrireTo.Balance b, List<PrireTo.MiningDrop> list, Vector3 pos, int toolTier, float distance)
    {
      foreach (PrireTo.MiningDrop md in list)
      {
        // Rows demanding a higher tool tier than the hit's are skipped before any roll is drawn.
        if (toolTier < md.Tier) { continue; }
        bool isOre = Ores.Contains(md.Item);
        float boosted = isOre ? (md.Percent * distance) : md.Percent;
        float rolled = Random.value * 100f;
        // For ores the threshold is the boosted chance times the vein multiplier, capped at 100;
        // for other items both thresholds equal the plain chance, so the vein branch never
        // applies.
        float min = isOre ? Mathf.Min(100f, boosted * b.VeinMultiplier) : boosted;
        if (rolled >= min) { continue; }
        // A roll between the plain and vein-boosted chance only counts when a vein of that ore is
        // nearby; with percent 5, distance 1 and VeinMultiplier 3, a roll of 4 always wins while a
        // roll of 12 needs a vein.
        if (rolled >= boosted && !NearVein(pos, md.Item, b.VeinRadius)) { continue; }   // only the vein bonus won
        // A positive NearWater on a row is a probe radius; zero or less means the row does not
        // need water.
        if (md.NearWater > 0f && !NearWater(pos, md.NearWater)) { continue; }
        GameObject prefab = ZNetScene.instance.GetPrefab(md.Item);
        if (prefab == null || prefab.GetComponent<ItemDrop>() == null)
        {
          if (s_warned.Add(md.Item)) { MiningDropsPlugin.Log.LogWarning("[mining] item '" + md.Item + "' not found - skipped."); }
          continue;
        }
        Vector3 at = pos + Vector3.up * 0.3f + Random.insideUnitSphere * 0.3f;
        ItemDrop.OnCreateNew(UnityEngine.Object.Instantiate<GameObject>(prefab, at, Quaternion.identity), false);
      }
    }

  }

  // The rock list is built once the scene knows its prefabs.
  [HarmonyPatch(typeof(ZNetScene), "Awake")]
  internal static class ZNetScene_Awake_Rocks
  {
    [HarmonyPriority(Priority.Last)]
    [HarmonyPostfix]
    private static void Postfix(ZNetScene __instance)
    {
      if (__instance != null)
      {
        Mining.BuildRockList(__instance);
      }
    }
  }

  // A pickaxe breaking a plain rock.
  [HarmonyPatch(typeof(MineRock5), "DamageArea")]
  internal static class MineRock5_DamageArea
  {
    private static void Postfix(MineRock5 __instance, int hitAreaIndex, HitData hit, bool __result)
    {
      if (!__result || hit == null || !Mining.IsRock(__instance.gameObject) || Mining.ByExempt(hit))
      {
        return;
      }
      object area = Traverse.Create(__instance).Method("GetHitArea", new object[] { hitAreaIndex }).GetValue();
      // Drops roll only when this hit left the area's health at zero or below, so damaging hits
      // that leave health do not roll.
      if (area == null || Traverse.Create(area).Field("m_health").GetValue<float>() > 0f)
      {
        return;
      }
      Mining.Roll("rock", hit.m_point, Mining.Tier(hit));
    }
  }

  // A hit that breaks an area of a plain rock.
  [HarmonyPatch(typeof(MineRock), "RPC_Hit")]
  internal static class MineRock_RPC_Hit
  {
    // The health of the area hit, or -1 where this client does not own the rock.
    private static float Health(MineRock rock, int index)
    {
      ZNetView nview = Traverse.Create(rock).Field("m_nview").GetValue<ZNetView>();
      if (nview == null || !nview.IsValid() || !nview.IsOwner()) { return -1f; }
      return nview.GetZDO().GetFloat("Health" + index, rock.m_health);
    }

    /// <summary>
    /// Health is captured before the hit runs, so the postfix can tell an area that this hit broke
    /// from one that was already at zero.
    /// </summary>
    private static void Prefix(MineRock __instance, int hitAreaIndex, out float __state)
    {
      __state = Health(__instance, hitAreaIndex);
    }

    private static void Postfix(MineRock __instance, HitData hit, int hitAreaIndex, float __state)
    {
      // A negative state means this client does not own the rock and a zero state means the area
      // was already broken; neither rolls drops.
      if (__state <= 0f || hit == null || !Mining.IsRock(__instance.gameObject) || Mining.ByExempt(hit))
      {
        return;
      }
      if (Health(__instance, hitAreaIndex) > 0f)
      {
        return;
      }
      Mining.Roll("rock", hit.m_point, Mining.Tier(hit));
    }
  }

  // A whole plain rock broken in one swing.
  [HarmonyPatch(typeof(Destructible), "Destroy")]
  internal static class Destructible_Destroy
  {
    private static void Postfix(Destructible __instance, HitData hit)
    {
      if (hit == null || !Mining.IsRock(__instance.gameObject) || Mining.ByExempt(hit))
      {
        return;
      }
      Mining.Roll("rock", __instance.transform.position, Mining.Tier(hit));
    }
  }

  // The local player digging ground with a pickaxe: stone for the dug volume, then the terrain drop rolls.
  [HarmonyPatch(typeof(TerrainOp), "OnPlaced")]
  internal static class TerrainOp_OnPlaced
  {
    private static bool PlayerDig(TerrainOp op, out Player p, out ItemDrop.ItemData tool)
    {
      p = null;
      tool = null;
      if (op == null || op.m_spawnOnPlaced == null || op.m_spawnOnPlaced.name != "Stone") { return false; }
      string name = Utils.GetPrefabName(op.gameObject).ToLowerInvariant();
      // Only dig ops whose prefab name starts with "digg" count; bomb, siege and lava variants are
      // excluded.
      if (!name.StartsWith("digg") || name.Contains("bomb") || name.Contains("siege") || name.Contains("lava")) { return false; }
      p = Player.m_localPlayer;
      if (CalvaTec.SeasonExempt.LocalExempt) { return false; }
      tool = (p != null) ? p.GetCurrentWeapon() : null;
      // The dig must come from an attack in progress with a pickaxe no more than 6 units from the
      // op, so other players' digs are ignored.
      return p != null && tool != null && tool.m_shared != null && p.InAttack()
          && tool.m_shared.m_skillType == Skills.SkillType.Pickaxes
          && Vector3.Distance(p.transform.position, op.transform.position) <= 6f;
    }

    internal static bool IsPlayerDig(TerrainOp op)
    {
      Player p;
      ItemDrop.ItemData tool;
      return PlayerDig(op, out p, out tool);
    }

    private static void Postfix(TerrainOp __instance)
    {
      // Pending is read and cleared before any early return, so a value measured for one op never
      // leaks into the next op's OnPlaced.
      float stone = TerrainOp_Awake_DigStone.Pending;
      TerrainOp_Awake_DigStone.Pending = -1f;
      Player p;
      ItemDrop.ItemData tool;
      if (!PlayerDig(__instance, out p, out tool)) { return; }
      Vector3 pos = __instance.transform.position;
      // Ops that do not spawn at the depth limit give nothing when the ground there is already at
      // maximum depth.
      if (!__instance.m_spawnAtMaxLevelDepth && Heightmap.AtMaxLevelDepth(pos + Vector3.up * __instance.m_settings.m_levelOffset))
      {
        return;
      }
      if (stone > 0f)
      {
        // Rounds the fractional stone stochastically so the expected count equals the measured
        // amount: 2.3 stone gives 2, plus a third with 30% chance.
        int count = Mathf.FloorToInt(stone) + (Random.value < stone - Mathf.Floor(stone) ? 1 : 0);
        if (count > 0)
        {
          Vector3 jitter = Random.insideUnitCircle * 0.2f;
          GameObject go = UnityEngine.Object.Instantiate<GameObject>(__instance.m_spawnOnPlaced, pos + Vector3.up * 0.5f + jitter, Quaternion.identity);
          ItemDrop drop = go.GetComponent<ItemDrop>();
          if (drop != null) { drop.m_itemData.m_stack = count; }
          Rigidbody body = go.GetComponent<Rigidbody>();
          if (body != null) { body.linearVelocity = Vector3.up * 4f; }
        }
      }
      Mining.Roll("terrain", pos, tool.m_shared.m_toolTier);
    }
  }

  // Measures the stone a player dig yields before it changes the ground, and turns off the op's own stone spawn.
  [HarmonyPatch(typeof(TerrainOp), "Awake")]
  internal static class TerrainOp_Awake_DigStone
  {
    /// <summary>
    /// Thread-static, so a value left by Awake on one thread is not read by OnPlaced on another.
    /// </summary>
    [System.ThreadStaticAttribute]
    internal static float Pending;

    private static void Prefix(TerrainOp __instance)
    {
      Pending = -1f;
      if (!TerrainOp_OnPlaced.IsPlayerDig(__instance) || __instance.m_settings == null) { return; }
      Pending = AlbeVik.Ground.DigStone(__instance.transform.position, __instance.m_settings);
      // The op's own stone spawn is turned off here, so the measured amount spawned in OnPlaced is
      // the only stone.
      __instance.m_chanceToSpawn = 0f;
    }
  }
}
