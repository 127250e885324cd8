using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AlbeVik
{
  // Terrain health: the biome hardness from the balance file's [terrain] section, and the stone a pickaxe swing
  // yields from the volume it digs.
  internal static class Ground
  {
    internal const float VanillaStonePerSwing = 0.33f;   // stone per vanilla swing, the flat-ground reference
    // When set, stone rates use the vanilla reference instead of the balance file.
    [System.ThreadStaticAttribute]
    internal static bool Vanilla;

    // The biome hardness factor at a world point (1 when unlisted), from the balance file's [terrain] Hardness values.
    internal static float Hardness(Vector3 pos)
    {
      PrireTo.Balance b = PrireTo.Balance.Current;
      if (WorldGenerator.instance == null) { return 1f; }
      string biome = WorldGenerator.instance.GetBiome(pos).ToString();
      float h;
      // Listed values of zero or less fall back to 1.
      if (b.Hardness.TryGetValue(biome, out h) && h > 0f) { return h; }
      return 1f;
    }

    // The cube root of the inverse hardness.
    internal static float CraterScale(Vector3 pos)
    {
      float h = Hardness(pos);
      // Hardness 8 gives a scale of 0.5 and hardness 1 a scale of 1; Hardness never returns zero
      // or less, so the division is defined.
      return Mathf.Pow(1f / h, 1f / 3f);
    }

    // Stone per unit of dug volume at the given depth: the balance file's per-swing rate over the vanilla swing volume,
    // raised by StonePerMetreBonus per metre of depth. The `Vanilla` switch pins the flat vanilla reference.
    internal static float StoneRate(float depth)
    {
      if (Vanilla) { return VanillaStonePerSwing / VanillaSwingVolume; }
      PrireTo.Balance b = PrireTo.Balance.Current;
      // Example: with bonus 0.1 per metre, a vertex 3 metres down yields 1.3 times the flat rate;
      // negative depths count as 0.
      return (b.DigStonePerSwing / VanillaSwingVolume) * (1f + b.StonePerMetreBonus * Mathf.Max(0f, depth));
    }

    // Stone from an area dug between depths a and b (the integral of StoneRate).
    internal static float StoneBetween(float area, float a, float b)
    {
      if (Vanilla) { return area * (VanillaStonePerSwing / VanillaSwingVolume) * (b - a); }
      PrireTo.Balance bal = PrireTo.Balance.Current;
      float k = bal.DigStonePerSwing / VanillaSwingVolume;
      // The closed-form integral of k(1 + bonus·z) from a to b; for a=0, b=2 and bonus 0.1 that is
      // k·area·(2 + 0.2).
      return area * k * ((b - a) + bal.StonePerMetreBonus * (b * b - a * a) * 0.5f);
    }

    private static readonly FieldInfo s_lvl = AccessTools.Field(typeof(TerrainComp), "m_levelDelta");
    private static readonly FieldInfo s_smo = AccessTools.Field(typeof(TerrainComp), "m_smoothDelta");
    private static readonly FieldInfo s_hm = AccessTools.Field(typeof(TerrainComp), "m_hmap");
    private static readonly FieldInfo s_w = AccessTools.Field(typeof(TerrainComp), "m_width");

    // How much stone a single swing of these settings yields: ground raised above its original height digs at the
    // flat rate, ground below it by depth, down to the dig-depth limit.
    internal static float DigStone(Vector3 pos, TerrainOp.Settings s)
    {
      // Only lowering ops (raise with a negative delta) yield stone; raising, level or smoothing
      // ops and missing reflection fields give 0.
      if (s == null || !s.m_raise || s.m_raiseDelta >= 0f
          || s_lvl == null || s_smo == null || s_hm == null || s_w == null) { return 0f; }
      float stone = 0f;
      float maxDepth = DigDepth.Depth();
      List<Heightmap> hmaps = new List<Heightmap>();
      Heightmap.FindHeightmap(pos, s.m_raiseRadius + 1f, hmaps);
      for (int i = 0; i < hmaps.Count; i++)
      {
        Heightmap hmap = hmaps[i];
        TerrainComp comp = TerrainComp.FindTerrainCompiler(hmap.transform.position);
        float[] lvl = comp != null ? s_lvl.GetValue(comp) as float[] : null;
        float[] smo = comp != null ? s_smo.GetValue(comp) as float[] : null;
        int width = hmap.m_width;
        int w1 = width + 1;
        float range = s.m_raiseRadius / hmap.m_scale;
        int cx, cy;
        hmap.WorldToVertex(pos, out cx, out cy);
        int minx = Mathf.Max(0, cx - Mathf.CeilToInt(range));
        int maxx = Mathf.Min(width - 1, cx + Mathf.CeilToInt(range));
        int miny = Mathf.Max(0, cy - Mathf.CeilToInt(range));
        int maxy = Mathf.Min(width - 1, cy + Mathf.CeilToInt(range));
        float area = hmap.m_scale * hmap.m_scale;
        float y = pos.y - hmap.transform.position.y;
        for (int vy = miny; vy <= maxy; vy++)
        {
          for (int vx = minx; vx <= maxx; vx++)
          {
            float factor = 1f;
            if (!s.m_square)
            {
              float d = Vector2.Distance(new Vector2(cx, cy), new Vector2(vx, vy));
              if (d > range) { continue; }
              if (s.m_raisePower > 0f)
              {
                // Radial ops with positive power thin out linearly towards the edge, then take the
                // given power, matching how the op lowers the ground.
                factor = 1f - (d / range);
                if (s.m_raisePower != 1f) { factor = Mathf.Pow(factor, s.m_raisePower); }
              }
            }
            float h = hmap.GetHeight(vx, vy);
            float delta = y + s.m_raiseDelta * factor;
            // Vertices whose ground already lies at or below the target height give nothing.
            if (delta >= h) { continue; }
            int i2 = vy * w1 + vx;
            // Level and smooth deltas together give the change from the original height; without
            // compiler data the ground counts as untouched.
            float lvlHere = lvl != null && smo != null && i2 < lvl.Length && i2 < smo.Length ? lvl[i2] + smo[i2] : 0f;
            // Start is the depth already dug below the original height, so repeated swings keep
            // climbing the depth bonus.
            float start = Mathf.Max(0f, -lvlHere);
            float got = h - delta;
            // The part of the cut that only removes ground raised above the original height counts
            // at the flat rate, up to the total cut.
            float then = Mathf.Min(Mathf.Max(0f, lvlHere), got);
            stone += then * area * StoneRate(0f);                // raised ground digs at the flat rate
            float uncovered = got - then;
            // Only the part of the cut above the dig-depth limit is counted; the stretch below it
            // yields nothing.
            if (uncovered > 0f && start < maxDepth)
            {
              stone += StoneBetween(area, start, Mathf.Min(maxDepth, start + uncovered));
            }
          }
        }
      }
      return stone;
    }

    // How far the ground at a world point is lowered below its original height.
    internal static float DepthAt(Vector3 pos)
    {
      try
      {
        TerrainComp comp = TerrainComp.FindTerrainCompiler(pos);
        if (comp == null || s_lvl == null || s_smo == null || s_hm == null || s_w == null) { return 0f; }
        float[] lvl = s_lvl.GetValue(comp) as float[];
        float[] smo = s_smo.GetValue(comp) as float[];
        Heightmap hmap = s_hm.GetValue(comp) as Heightmap;
        if (lvl == null || smo == null || hmap == null) { return 0f; }
        int width = (int)s_w.GetValue(comp);
        int px, py;
        hmap.WorldToVertex(pos, out px, out py);
        // Vertex indices run 0..width inclusive, matching the width+1 stride of the delta arrays.
        if (px < 0 || py < 0 || px > width || py > width) { return 0f; }
        int i = py * (width + 1) + px;
        return (i < lvl.Length && i < smo.Length) ? Mathf.Max(0f, -(lvl[i] + smo[i])) : 0f;
      }
      catch (System.Exception e) { PrireTo.Quiet.Once("TerrainHealth: Ground.DepthAt", e); return 0f; }
    }

    // The volume of a radial dig of this radius and depth whose depth falls off towards the edge with the given power.
    internal static float DigVolume(float radius, float depth, float power)
    {
      float p = power > 0f ? power : 0f;
      // The volume under a depth profile of depth·(1-r/R)^p over a disc; for p = 0 it is a flat
      // cylinder, πR²·depth.
      return 2f * Mathf.PI * radius * radius * depth / ((p + 1f) * (p + 2f));
    }

    // The reference volume of a vanilla swing.
    internal static readonly float VanillaSwingVolume = DigVolume(1.5f, 0.5f, 0.5f);
  }

  [BepInEx.BepInPlugin(GUID, NAME, VERSION)]
  [BepInEx.BepInDependency("Searica.Valheim.TerrainTools", BepInEx.BepInDependency.DependencyFlags.SoftDependency)]
  public class TerrainHealthPlugin : BepInEx.BaseUnityPlugin
  {
    public const string GUID = "zalnenex.terrainhealth";
    public const string NAME = "Terrain Health";
    public const string VERSION = "1.0.8";
    internal static BepInEx.Logging.ManualLogSource Log;

    private void Awake()
    {
      System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
      int gc0 = System.GC.CollectionCount(0);
      // The timing line is logged in finally, so it is written even when start-up throws.
      try { AwakeBody(); }
      finally { Logger.LogInfo("start-up took " + sw.ElapsedMilliseconds + " ms (garbage collections during it: "
        + (System.GC.CollectionCount(0) - gc0) + ", managed heap " + (System.GC.GetTotalMemory(false) / 1048576L) + " MB)"); }
    }

    private void AwakeBody()
    {
      System.Diagnostics.Stopwatch inner = System.Diagnostics.Stopwatch.StartNew();
      System.Text.StringBuilder innerSw = new System.Text.StringBuilder();
      Log = Logger;
      // A kill switch for this plugin disables the component before any settings are bound or
      // hooks applied.
      if (PrireTo.Kill.Off(GUID, Logger)) { enabled = false; return; }
      innerSw.Append("switch check ").Append(inner.ElapsedMilliseconds).Append(" ms; "); inner.Reset(); inner.Start();
      DigFloor.SoundOn = Config.Bind("DigFloor", "thud_sound", true,
        "Play a dull thud (local only, no message) when a pickaxe swing hits ground already at the dig-depth floor.");
      innerSw.Append("setting 1 ").Append(inner.ElapsedMilliseconds).Append(" ms; "); inner.Reset(); inner.Start();
      DigFloor.TintOn = Config.Bind("DigFloor", "stone_tint", true,
        "Paint a small faint patch of stone ground where a pickaxe swing hits ground already at the dig-depth floor.");
      innerSw.Append("setting 2 ").Append(inner.ElapsedMilliseconds).Append(" ms; "); inner.Reset(); inner.Start();
      Harmony h = new Harmony(GUID);
      innerSw.Append("patcher ").Append(inner.ElapsedMilliseconds).Append(" ms");
      Log.LogInfo("start-up before hooks: " + innerSw.ToString());
      System.Type[] mine = new[] { typeof(Attack_SpawnOnHitTerrain_Dig), typeof(TerrainComp_DigDepth), typeof(TerrainComp_ApplyOperation_Remote), typeof(TerrainComp_Awake_RemoteOp), typeof(AtmClaimGuard), typeof(AtmModifierGuard), typeof(TerrainOp_Awake_SeamFix), typeof(Heightmap_FindHeightmap_SeamFix), typeof(TerrainComp_RPC_ApplyOperation_SeamFix) };
      System.Text.StringBuilder mineSw = new System.Text.StringBuilder();
      PrireTo.HookReport hooks = new PrireTo.HookReport(Logger, NAME);
      foreach (System.Type t in mine)
      {
        System.Diagnostics.Stopwatch hsw = System.Diagnostics.Stopwatch.StartNew();
        hooks.Patch(h, t);
        mineSw.Append(t.Name).Append(' ').Append(hsw.ElapsedMilliseconds).Append(" ms; ");
      }
      Log.LogInfo("start-up steps: " + mineSw.ToString());
      hooks.Summary();
      Log.LogInfo("Terrain Health " + VERSION + " loaded (ground health from the [terrain] section of the balance file; dig floor cue; bedrock depth).");
    }
  }
}
