using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace IxteVel
{
  // Climb test helpers: terrain snapshots and a raised strip, a search for flat dry ground, and one scripted
  // attempt per prefab in which a tamed creature follows the player and is watched until it reaches the top.
  internal static class ClimbTest
  {
    /// <summary>
    /// The terrain and AI fields are private and are reached through reflection. Each lookup is
    /// done once, when the class is first used.
    /// </summary>
    private static readonly FieldInfo F_hmap = AccessTools.Field(typeof(TerrainComp), "m_hmap");
    private static readonly FieldInfo F_width = AccessTools.Field(typeof(TerrainComp), "m_width");
    private static readonly FieldInfo F_level = AccessTools.Field(typeof(TerrainComp), "m_levelDelta");
    private static readonly FieldInfo F_smooth = AccessTools.Field(typeof(TerrainComp), "m_smoothDelta");
    private static readonly FieldInfo F_mod = AccessTools.Field(typeof(TerrainComp), "m_modifiedHeight");
    private static readonly FieldInfo F_ops = AccessTools.Field(typeof(TerrainComp), "m_operations");
    private static readonly MethodInfo M_save = AccessTools.Method(typeof(TerrainComp), "Save", new Type[] { typeof(bool) });
    /// <summary>
    /// This can be null. It is checked before use in Attempt.
    /// </summary>
    private static readonly FieldInfo F_aiPath = AccessTools.Field(typeof(BaseAI), "m_path");

    /// <summary>
    /// Copies of one terrain comp's level deltas, smooth deltas and modified flags. Restore writes
    /// them back, and Plateau raises heights from them.
    /// </summary>
    private sealed class Snap
    {
      internal TerrainComp Tc;
      internal float[] Lv;
      internal float[] Sm;
      internal bool[] Mod;
    }

    /// <summary>
    /// -1 means the layer mask has not been built yet. Judge builds it on first use.
    /// </summary>
    private static int s_block = -1;
    private const float FlatMax = 0.8f; // the range the ground may vary over the whole strip
    /// <summary>
    /// The invariant culture always prints a '.' decimal point, whatever the machine's locale.
    /// </summary>
    private static string N(float v) { return v.ToString("0.0#", System.Globalization.CultureInfo.InvariantCulture); }

    // The terrain under an area, claimed where another peer owns it so a write is not thrown away, and its height
    // data copied out, so the ground can be put back exactly.
    private static List<TerrainComp> Comps(Vector3 c, float reach)
    {
      List<Heightmap> hs = new List<Heightmap>();
      Heightmap.FindHeightmap(c, reach, hs);
      List<TerrainComp> comps = new List<TerrainComp>();
      foreach (Heightmap h in hs)
      {
        TerrainComp tc = h != null ? h.GetAndCreateTerrainCompiler() : null;
        if (tc == null) continue;
        ZNetView zn = tc.GetComponent<ZNetView>();
        if (zn != null && zn.IsValid() && !zn.IsOwner()) zn.ClaimOwnership();
        comps.Add(tc);
      }
      return comps;
    }

    private static List<Snap> Take(Vector3 c, float reach)
    {
      List<Snap> snaps = new List<Snap>();
      foreach (TerrainComp tc in Comps(c, reach))
      {
        float[] lv = F_level.GetValue(tc) as float[];
        float[] sm = F_smooth.GetValue(tc) as float[];
        bool[] mod = F_mod.GetValue(tc) as bool[];
        // A comp missing any of the three arrays is left out, so Restore never touches it.
        if (lv == null || sm == null || mod == null) continue;
        Snap s = new Snap();
        s.Tc = tc;
        s.Lv = (float[])lv.Clone();
        s.Sm = (float[])sm.Clone();
        s.Mod = (bool[])mod.Clone();
        snaps.Add(s);
      }
      return snaps;
    }

    // Levels copied back and committed.
    private static void Restore(List<Snap> snaps)
    {
      foreach (Snap s in snaps)
      {
        if (s.Tc == null) continue;
        // The copy goes into the live arrays in place, which assumes they still have the
        // snapshot's length.
        Array.Copy(s.Lv, (float[])F_level.GetValue(s.Tc), s.Lv.Length);
        Array.Copy(s.Sm, (float[])F_smooth.GetValue(s.Tc), s.Sm.Length);
        Array.Copy(s.Mod, (bool[])F_mod.GetValue(s.Tc), s.Mod.Length);
        Commit(s.Tc);
      }
    }

    private static void Commit(TerrainComp tc)
    {
      // The operation count is raised before Save, so the save carries a changed count.
      F_ops.SetValue(tc, (int)F_ops.GetValue(tc) + 1);
      M_save.Invoke(tc, new object[] { false });
      Heightmap h = F_hmap.GetValue(tc) as Heightmap;
      if (h != null) h.Poke(true, false);
    }

    // A flat strip of `h` above the old ground of the same extent, aligned with the heading `fwd`.
    private static void Plateau(List<Snap> snaps, Vector3 c, Vector3 fwd, float halfAlong, float halfAcross, float h)
    {
      // This is fwd turned a quarter turn in the horizontal plane. For fwd (0,0,1), side is
      // (1,0,0).
      Vector3 side = new Vector3(fwd.z, 0, -fwd.x);
      foreach (Snap snap in snaps)
      {
        TerrainComp tc = snap.Tc;
        Heightmap hm = F_hmap.GetValue(tc) as Heightmap;
        float[] lvV = F_level.GetValue(tc) as float[];
        bool[] modV = F_mod.GetValue(tc) as bool[];
        if (hm == null || lvV == null || modV == null) continue;
        int width = (int)F_width.GetValue(tc);
        // Each row has width+1 vertices, and half puts the grid centre at the heightmap's
        // position. With width 64, stride is 65 and vertex (x 3, z 2) is index 133.
        int stride = width + 1, half = width / 2;
        Vector3 o = hm.transform.position;
        bool any = false;
        for (int z = 0; z <= width; z++)
        for (int x = 0; x <= width; x++)
        {
          Vector3 wp = new Vector3(o.x + (x - half) * hm.m_scale, 0, o.z + (z - half) * hm.m_scale);
          Vector3 d = wp - new Vector3(c.x, 0, c.z);
          if (Mathf.Abs(Vector3.Dot(d, fwd)) > halfAlong || Mathf.Abs(Vector3.Dot(d, side)) > halfAcross) continue;
          int i = z * stride + x;
          // The height is added to the snapshot, not the current level, so calling this again does
          // not stack.
          lvV[i] = snap.Lv[i] + h;
          modV[i] = true;
          any = true;
        }
        if (any) Commit(tc);
      }
    }

    private static void Kill(GameObject go)
    {
      if (go == null) return;
      ZNetView nv = go.GetComponent<ZNetView>();
      if (nv != null && nv.IsValid())
      {
        if (!nv.IsOwner()) nv.ClaimOwnership();
        ZNetScene.instance.Destroy(go);
        return;
      }
      UnityEngine.Object.Destroy(go);
    }

    private static void PlacePlayer(Player p, Vector3 pos)
    {
      p.transform.position = pos;
      Rigidbody rb = p.GetComponent<Rigidbody>();
      // The body is moved as well and its velocity cleared, so the next physics step neither pulls
      // the player back nor keeps the old speed.
      if (rb != null) { rb.position = pos; rb.linearVelocity = Vector3.zero; }
    }

    private static string V(Vector3 v) { return "(" + v.x.ToString("0", CultureInfo.InvariantCulture) + ", " + v.y.ToString("0.0", CultureInfo.InvariantCulture) + ", " + v.z.ToString("0", CultureInfo.InvariantCulture) + ")"; }

    // A strip is only usable when its ground is loaded, above the water, flat within FlatMax and clear of anything
    // solid that is not a creature.
    private static bool Judge(Vector3 o, Vector3 f, out float range, out string why)
    {
      range = 99f; why = "";
      if (s_block < 0) s_block = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vehicle");
      Vector3 side = new Vector3(f.z, 0, -f.x);
      float lo = 99999f, hi = -99999f;
      // 13 rows from 1 to 19 m ahead by 9 columns from -6 to 6 m aside gives 117 samples. The
      // extra .01 keeps the last step despite float drift.
      for (float a = 1f; a <= 19.01f; a += 1.5f)
      for (float s = -6f; s <= 6.01f; s += 1.5f)
      {
        Vector3 p = o + f * a + side * s;
        float gh;
        if (!ZoneSystem.instance.GetGroundHeight(p, out gh)) { why = "terrain not loaded at " + V(p); return false; }
        if (gh < lo) lo = gh;
        if (gh > hi) hi = gh;
      }
      range = hi - lo;
      float water = ZoneSystem.instance.m_waterLevel;
      if (lo < water + 0.6f) { why = "water (lowest ground " + N(lo - water) + " m above sea level)"; return false; }
      if (range > FlatMax) { why = "not flat (ground varies " + N(range) + " m)"; return false; }
      Vector3 mid = o + f * 10f;
      mid.y = (lo + hi) * 0.5f + 1.5f;
      // The box is 14 m wide and 20 m long, centred 10 m ahead. Vertically it runs from 1 m below
      // the lowest ground to 4 m above the highest.
      Collider[] cs = Physics.OverlapBox(mid, new Vector3(7f, range * 0.5f + 2.5f, 10f), Quaternion.LookRotation(f), s_block, QueryTriggerInteraction.Ignore);
      foreach (Collider cc in cs)
      {
        // Creatures, such as the player or a test animal, never block a strip.
        if (cc == null || cc.GetComponentInParent<Character>() != null) continue;
        why = "blocked by " + cc.transform.root.name + " at " + V(cc.transform.position);
        return false;
      }
      return true;
    }

    // One attempt with one prefab: one tamed creature, started at `low` facing `fwd`, is given the player as its
    // follow target and watched until it stands on the top or the wait runs out. The creature is removed after.
    private static IEnumerator Attempt(Player p, string prefab, Vector3 low, Vector3 fwd, float h, float wait, bool[] result, string[] note)
    {
      // An iterator cannot have out parameters, so the caller reads the outcome from these
      // one-slot arrays.
      result[0] = false; note[0] = "";
      GameObject prefabG = ZNetScene.instance.GetPrefab(prefab);
      if (prefabG == null) { note[0] = "no prefab"; yield break; }
      // The creature is placed 0.3 m up so it does not start inside the ground.
      GameObject go = UnityEngine.Object.Instantiate(prefabG, low + Vector3.up * 0.3f, Quaternion.LookRotation(fwd));
      Vector3 side = new Vector3(fwd.z, 0, -fwd.x);
      int push0 = Climbing.Pushes;
      float pathTop = -99f;
      try
      {
        Character cr = go.GetComponent<Character>();
        MonsterAI ai = go.GetComponent<MonsterAI>();
        if (cr == null || ai == null) { note[0] = "not a MonsterAI creature"; yield break; }
        // One frame passes so the new creature's own start-up has run before it is tamed and given
        // a target.
        yield return null;
        cr.SetTamed(true);
        ai.SetFollowTarget(p.gameObject);
        float t0 = Time.time, top = -999f, far = -99f;
        Vector3 pos = go.transform.position;
        while (Time.time - t0 < wait)
        {
          yield return new WaitForSeconds(0.25f);
          if (go == null) { note[0] = "creature gone"; yield break; }
          pos = go.transform.position;
          top = Mathf.Max(top, pos.y);
          float along = Vector3.Dot(pos - low, fwd), across = Mathf.Abs(Vector3.Dot(pos - low, side));
          far = Mathf.Max(far, along);
          List<Vector3> path = F_aiPath != null ? F_aiPath.GetValue(ai) as List<Vector3> : null;
          // This is the greatest rise of any path point above the feet. -99 means no path was
          // seen, which is the > -98 test below.
          if (path != null) foreach (Vector3 q in path) pathTop = Mathf.Max(pathTop, q.y - pos.y);
          float gh;
          // Success means the creature is 6.5 to 13.8 m ahead and under 4.6 m aside, with feet no
          // more than 0.35 m below the ground there.
          if (along > 6.5f && along < 13.8f && across < 4.6f && ZoneSystem.instance.GetGroundHeight(pos, out gh) && pos.y > gh - 0.35f)
          {
            result[0] = true;
            note[0] = "top in " + N(Time.time - t0) + " s (pushes " + (Climbing.Pushes - push0) + ")";
            yield break;
          }
        }
        note[0] = "not up after " + N(wait) + " s (highest feet " + N(top - low.y) + " m above the low side, furthest " + N(far) + " m of the 6 m to the edge, ended " +
          N(Vector3.Dot(pos - low, fwd)) + " m along / " + N(Vector3.Dot(pos - low, side)) + " m aside; pushes " + (Climbing.Pushes - push0) + ", path rose up to " + (pathTop > -98f ? N(pathTop) + " m" : "(no path)") + " above its feet)";
      }
      finally
      {
        // This runs on every exit, including the early yield breaks.
        Kill(go);
      }
    }

    // Meadows points on rings outward from `home`, each judged by the world generator's heights over a strip
    // ahead of it; dry ones that vary little are taken flattest first, at most four and 100 m apart, into `into`.
    private static IEnumerator FarCandidates(Vector3 home, Vector3 fwd0, float maxR, List<Vector3> into, Action<string> why)
    {
      WorldGenerator wg = WorldGenerator.instance;
      if (wg == null) { why("no world generator"); yield break; }
      float water = ZoneSystem.instance.m_waterLevel, best = 99f;
      int meadow = 0;
      List<KeyValuePair<float, Vector3>> found = new List<KeyValuePair<float, Vector3>>();
      float r = 80f;
      while (r <= maxR + 0.01f)
      {
        // About one point per 40 m of circumference, kept between 16 and 360. At r 80 that is 13,
        // raised to 16. At r 400 it is 63.
        int n = Mathf.Clamp(Mathf.RoundToInt(6.2831855f * r / 40f), 16, 360);
        for (int i = 0; i < n; i++)
        {
          Vector3 cand = home + Quaternion.Euler(0, i * 360f / n, 0) * fwd0 * r;
          if (wg.GetBiome(cand) != Heightmap.Biome.Meadows) continue;
          meadow++;
          float lo = 99999f, hi = -99999f;
          // A row is not started once the range passes 1.5 m, because such a point is rejected
          // anyway.
          for (float a = -2f; a <= 22.01f && hi - lo <= 1.5f; a += 2f)
            for (float s = -8f; s <= 8.01f; s += 2f)
            {
              // This uses the same side vector as Judge, (fwd.z, -fwd.x).
              float gh = wg.GetHeight(cand.x + fwd0.x * a + fwd0.z * s, cand.z + fwd0.z * a - fwd0.x * s);
              if (gh < lo) lo = gh; if (gh > hi) hi = gh;
            }
          // Wet points are dropped before `best`, so `best` reports dry ground only.
          if (lo < water + 1f) continue; // too near the water
          float rg = hi - lo;
          if (rg < best) best = rg;
          // 0.0005 per metre breaks ties toward nearer rings. One 40 m ring adds 0.02 m.
          if (rg <= 1.5f) found.Add(new KeyValuePair<float, Vector3>(rg + r * 0.0005f, new Vector3(cand.x, wg.GetHeight(cand.x, cand.z), cand.z)));
        }
        yield return null;
        r += 40f;
      }
      found.Sort((x, y) => x.Key.CompareTo(y.Key));
      foreach (KeyValuePair<float, Vector3> kv in found)
      {
        bool near = false;
        // Points already in `into` also count for the 100 m spacing and the limit of four.
        foreach (Vector3 q in into) if (Utils.DistanceXZ(q, kv.Value) < 100f) near = true;
        if (!near) into.Add(kv.Value);
        if (into.Count >= 4) break;
      }
      why(meadow + " Meadows point(s) checked by the world generator, " + found.Count + " flat enough, the flattest varies " + N(best) + " m");
    }

    // One creature each, a small, a wolf-sized and a huge one.
    internal static readonly string[] Prefabs = { "Boar", "Wolf", "Lox" };
    // 1 m: over the doubled step of most creatures (0.6 m), within the push's reach of twice that.
    private const float Wall = 1f;

    internal static float Wait { get { return Mathf.Max(1f, PrireTo.BalanceExtra.Num(Climbing.Sec, "test_wait", 20f)); } }

    // climbtest: a strip is judged here first, then at the far candidates, with the player standing on each so its
    // ground loads; the first usable one gets a wall from 6 to 14 m ahead, the player stands on top and each prefab
    // gets test_wait seconds to follow him up. The ground, the player's place and god mode are put back after.
    internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
    {
      Player p = Player.m_localPlayer;
      if (p == null || ZNetScene.instance == null || ZoneSystem.instance == null)
      {
        skip("climbtest", "needs a world with a player");
        yield break;
      }
      float wait = Wait;
      log("climbtest: navmesh step heights " + Climbing.AgentLine + "; " + N(wait) + " s a wall");
      Vector3 home = p.transform.position, fwd = p.transform.forward;
      fwd.y = 0f;
      fwd = fwd.sqrMagnitude < 0.01f ? Vector3.forward : fwd.normalized;
      List<Vector3> sites = new List<Vector3> { home };
      yield return FarCandidates(home, fwd, 400f, sites, w => log("climbtest: " + w));
      bool godWas = p.InGodMode();
      List<Snap> snaps = new List<Snap>();
      try
      {
        p.SetGodMode(true);
        Vector3 low = home;
        float range;
        string why = "";
        bool found = false;
        foreach (Vector3 site in sites)
        {
          PlacePlayer(p, site + Vector3.up * 0.5f);
          // A few seconds for the zones around the player to load.
          yield return new WaitForSeconds(3f);
          low = site;
          low.y = ZoneSystem.instance.GetGroundHeight(site);
          found = Judge(low, fwd, out range, out why);
          if (found) break;
          log("climbtest: not at " + V(site) + " - " + why);
        }
        if (!found) { skip("climbtest", "no flat dry strip clear of buildings (" + why + ")"); yield break; }

        Vector3 mid = low + fwd * 10f;
        snaps = Take(mid, 12f);
        Plateau(snaps, mid, fwd, 5f, 4f, Wall);
        yield return new WaitForSeconds(1f);
        mid.y = ZoneSystem.instance.GetGroundHeight(mid) + 0.3f;
        PlacePlayer(p, mid);
        log("climbtest: a " + N(Wall) + " m wall 6 to 14 m ahead of " + V(low) + " facing " + V(fwd) + ", the player on top at " + V(mid));
        bool[] result = new bool[1];
        string[] note = new string[1];
        foreach (string prefab in Prefabs)
        {
          yield return Attempt(p, prefab, low, fwd, Wall, wait, result, note);
          check("climbtest: a tamed " + prefab + " following the player climbs a " + N(Wall) + " m dirt wall", result[0], note[0]);
        }
      }
      finally
      {
        Restore(snaps);
        PlacePlayer(p, home);
        p.SetGodMode(godWas);
      }
    }
  }
}
