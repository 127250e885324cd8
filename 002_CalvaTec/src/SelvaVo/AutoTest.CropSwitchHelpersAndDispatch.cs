/*
 * Provides helpers for a crop-growth test and the command dispatcher for this test runner. CsSpawn
 * places a plant whose grow time is held at 200000 s, whose plant time is backdated and whose
 * creator is set. CsCover, CsFlat and CsOpenSpot pick a Meadows spot with nothing overhead that
 * stays clear of a given point and of other plants. CropSwitchTest spawns claimed crops, then a
 * control plant with a wood floor above it, and checks whether any claimed crop is still valid.
 * Each spawn helper shares the caller's junk list, and Run maps a command's first word to the
 * coroutine that runs it.
 */
using System.Linq;

namespace SelvaVo;

internal static partial class AutoTest
{
  /// <summary>
  /// Returns null unless the spawned object has both a Plant and a valid ZNetView. Any object that
  /// LookSpawn created is still left to the caller's junk list. The position's height is replaced
  /// by the ground height first, so callers only need to supply x and z.
  /// </summary>
  private static CsPlant CsSpawn(string prefab, UnityEngine.Vector3 at, long creator, double ageSeconds, bool fresh, string label, System.Collections.Generic.List<UnityEngine.GameObject> junk)
  {
    at.y = ZoneSystem.instance.GetGroundHeight(at);
    var go = LookSpawn(prefab, at, junk);
    var plant = go != null ? go.GetComponent<Plant>() : null;
    var nv = go != null ? go.GetComponent<ZNetView>() : null;
    if (plant == null || nv == null || !nv.IsValid()) return null;
    // Both bounds are set to 200000 s, so the grow time is fixed rather than picked from a range.
    plant.m_growTime = 200000f;
    plant.m_growTimeMax = 200000f;
    CsArmour(go);
    // Lifts the cultivated-ground requirement so the plant can stand on untilled ground where it
    // is dropped.
    plant.m_needCultivatedGround = false;
    // The creator id is written into the ZDO, so the plant is claimed by that player id; 0 is
    // written as is when no player was found.
    nv.GetZDO().Set(ZDOVars.s_creator, creator);
    // Backdates the plant time by ageSeconds. DateTime ticks are 100 ns, so an age of 60 s moves
    // the plant time 600,000,000 ticks into the past.
    nv.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks - System.TimeSpan.FromSeconds(ageSeconds).Ticks);
    CalvaTec.BiomeGrowth.StampForTest(nv, fresh);
    CalvaTec.SeasonExempt.Register(plant);
    return new CsPlant { Label = label, P = plant, Nv = nv };
  }

  /// <summary>
  /// Rescales the growth-time query to a chosen remaining time. It temporarily sets both grow-time
  /// fields so that the remaining time equals `left`, invokes toGrow on state, and returns its
  /// result scaled by left / t. The finally block puts the saved fields back even if the reflected
  /// call throws.
  /// </summary>
  private static double CsReadyIn(CsPlant c, System.Reflection.MethodInfo toGrow, object state, double left)
  {
    float savedGrowTime = c.P.m_growTime, savedGrowTimeMax = c.P.m_growTimeMax;
    try
    {
      // CsTsp is read once here and again below. t therefore equals `left` unless that value or
      // float rounding shifts between the two reads.
      float whole = (float)(CsTsp(c.P) + left);
      c.P.m_growTime = whole;
      c.P.m_growTimeMax = whole;
      double t = whole - CsTsp(c.P);
      double gt = Dbl(toGrow.Invoke(state, [c.P]));
      // With left = 100 and t = 100, the result is gt unchanged. The 1e-6 floor keeps a zero or
      // negative t from dividing by zero.
      return gt * left / System.Math.Max(1e-6, t);
    }
    finally
    {
      c.P.m_growTime = savedGrowTime;
      c.P.m_growTimeMax = savedGrowTimeMax;
    }
  }

  /// <summary>
  /// Multiplies the season's day count by the day length, both read by reflection from state. For
  /// example, 10 days × 1800 s gives 18000 s. The invariant culture keeps the number conversion
  /// independent of the machine's locale.
  /// </summary>
  private static double SeasonDays(object state, System.Type stateType, object season)
  {
    var bySeason = HarmonyLib.AccessTools.Method(stateType, "GetDaysInSeason", [season.GetType()]);
    var dayLen = HarmonyLib.AccessTools.Method(stateType, "GetDayLengthInSeconds", System.Type.EmptyTypes);
    return System.Convert.ToDouble(bySeason.Invoke(state, [season]), System.Globalization.CultureInfo.InvariantCulture)
         * System.Convert.ToDouble(dayLen.Invoke(state, null), System.Globalization.CultureInfo.InvariantCulture);
  }

  /// <summary>
  /// Shifts the object sideways so that the centre of its combined collider bounds sits over
  /// `over`; the height is left alone. An object with no colliders is not moved.
  /// </summary>
  private static void CsCentre(UnityEngine.GameObject go, UnityEngine.Vector3 over)
  {
    // Syncs transforms before reading bounds, so the bounds reflect the object's current transform
    // rather than the last physics step.
    UnityEngine.Physics.SyncTransforms();
    var cs = go.GetComponentsInChildren<UnityEngine.Collider>();
    if (cs.Length == 0) return;
    var b = cs[0].bounds;
    foreach (var c in cs) b.Encapsulate(c.bounds);
    go.transform.position += new UnityEngine.Vector3(over.x - b.center.x, 0f, over.z - b.center.z);
    // Syncs again so that later raycasts in the same frame see the moved colliders.
    UnityEngine.Physics.SyncTransforms();
  }

  /// <summary>
  /// Casts a ray 100 m straight up from ground level on three layers. It returns null when nothing
  /// is overhead, otherwise entries such as "name 2.5 m up". The entries follow RaycastAll's order,
  /// which is not sorted by distance.
  /// </summary>
  private static string CsCover(UnityEngine.Vector3 at)
  {
    at.y = ZoneSystem.instance.GetGroundHeight(at);
    var h = UnityEngine.Physics.RaycastAll(at, UnityEngine.Vector3.up, 100f,
      UnityEngine.LayerMask.GetMask("Default", "static_solid", "piece"));
    if (h == null || h.Length == 0) return null;
    var parts = new System.Collections.Generic.List<string>();
    foreach (var c in h)
      parts.Add((((c.collider != null && c.collider.GetComponentInParent<ZNetView>() is ZNetView nv)
                ? Utils.GetPrefabName(nv.gameObject) : c.collider != null ? c.collider.name : "?"))
                + " " + N(c.distance, "0.0") + " m up");
    return string.Join(", ", parts.ToArray());
  }

  /// <summary>
  /// Gives the distance on the ground plane only. For example, (0,5,0) to (3,0,4) gives 5, because
  /// the heights are dropped.
  /// </summary>
  private static float CsFlat(UnityEngine.Vector3 a, UnityEngine.Vector3 b)
  {
    a.y = 0f; b.y = 0f;
    return UnityEngine.Vector3.Distance(a, b);
  }

  /// <summary>
  /// Tries 49 candidates: the wanted point, then rings at 1.5, 3, 4.5 and 6 m with 12 points each
  /// at 30° steps. The first candidate that passes every test is returned. The note always
  /// describes cover at the wanted point, not at the chosen one; when nothing passes, `at` is the
  /// wanted point and the result is false.
  /// </summary>
  private static bool CsOpenSpot(UnityEngine.Vector3 want, System.Collections.Generic.List<UnityEngine.Vector3> keep, UnityEngine.Vector3 fire, out UnityEngine.Vector3 at, out string note)
  {
    note = CsCover(want);
    // The 6.01 bound keeps float drift from dropping the 6 m ring.
    for (float r = 0f; r <= 6.01f; r += 1.5f)
      for (int k = 0; k < (r == 0f ? 1 : 12); k++)
      {
        var cand = want + new UnityEngine.Vector3(UnityEngine.Mathf.Cos(k * 30f * UnityEngine.Mathf.Deg2Rad), 0f, UnityEngine.Mathf.Sin(k * 30f * UnityEngine.Mathf.Deg2Rad)) * r;
        // A candidate is rejected within 6.5 m of `fire` or within 3 m of any kept point, measured
        // flat.
        if (CsFlat(cand, fire) < 6.5f) continue;
        if (Heightmap.FindBiome(cand) != Heightmap.Biome.Meadows) continue;
        bool clash = false;
        foreach (var a in keep) if (CsFlat(cand, a) < 3f) { clash = true; break; }
        if (clash) continue;
        // A candidate is rejected if anything at all is overhead within 100 m.
        if (CsCover(cand) != null) continue;
        at = cand;
        return true;
      }
    at = want;
    return false;
  }

  /// <summary>
  /// Returns null if ZNetScene has no prefab of that name.
  /// </summary>
  private static UnityEngine.GameObject CsPiece(string prefab, UnityEngine.Vector3 at, UnityEngine.Quaternion rot, System.Collections.Generic.List<UnityEngine.GameObject> junk)
  {
    var source = ZNetScene.instance.GetPrefab(prefab);
    if (source == null) return null;
    var go = UnityEngine.Object.Instantiate(source, at, rot);
    // The copy joins the junk list before it is changed, so cleanup covers it either way.
    junk.Add(go);
    // Disabling the component stops it from running for the rest of this frame, because Destroy
    // only takes effect at the end of the frame. Removing WearNTear keeps the piece's wear and
    // support handling from acting on it.
    if (go.GetComponent<WearNTear>() is WearNTear wnt) { wnt.enabled = false; UnityEngine.Object.Destroy(wnt); }
    return go;
  }

  private static string CsShown(string line)
  {
    // Takes the number just before "x</color>"; for example, "<color=yellow>1.25x</color>" gives
    // "1.25". A null line is matched as empty and yields null.
    var m = System.Text.RegularExpressions.Regex.Match(line ?? "", @">([0-9.]+)x</color>");
    return m.Success ? m.Groups[1].Value : null;
  }

  private static void CsRate(string label, double advanced, double dt, double want, double other)
  {
    // The tolerance is 1% of the expected advance, with a floor of 0.05 s.
    double tol = System.Math.Max(0.05, 0.01 * System.Math.Abs(want * dt));
    // Three conditions must all hold: the window lasted at least 5 s; the measured advance is
    // within tolerance of want × dt; and the other rule's expected advance differs by more than
    // twice the tolerance. For example, want 0.5 and dt 20 give an expected 10 s and tol 0.1. An
    // advance of 9.95 then passes only if the other rate differs from 0.5 by more than 0.01.
    Check(label,
      dt >= 5 && System.Math.Abs(advanced - want * dt) <= tol
      && System.Math.Abs((other - want) * dt) > 2 * tol,
      "advanced " + N((float)advanced, "0.000") + " s in " + N((float)dt, "0.00")
      + " world s = x" + N((float)(advanced / System.Math.Max(dt, 1e-3)), "0.0000")
      + "; want x" + N((float)want, "0.0000") + " (the other rule: x" + N((float)other, "0.0000") + ")");
  }

  /// <summary>
  /// Searches outward from `from` in rings every 40 m up to 4000 m, with 24 directions at 15° steps
  /// and the centre tried once. Up to 2401 own points are tested, stopping early once `max` pairs
  /// are found. Each kept entry is [Meadows point, Black Forest point], taken from the first Black
  /// Forest match for that Meadows point.
  /// </summary>
  private static System.Collections.Generic.List<UnityEngine.Vector3[]> CsSpotList(UnityEngine.Vector3 from, int max)
  {
    var result = new System.Collections.Generic.List<UnityEngine.Vector3[]>();
    var wg = WorldGenerator.instance;
    float waterY = ZoneSystem.instance.m_waterLevel;
    for (float dist = 0f; dist <= 4000f && result.Count < max; dist += 40f)
      for (int k = 0; k < (dist == 0f ? 1 : 24) && result.Count < max; k++)
      {
        float ang = k * 15f * UnityEngine.Mathf.Deg2Rad;
        var dir = new UnityEngine.Vector3(UnityEngine.Mathf.Cos(ang), 0f, UnityEngine.Mathf.Sin(ang));
        var own = from + dir * dist;
        if (wg.GetBiome(own) != Heightmap.Biome.Meadows) continue;
        // Heights within 2 m of the water level count as too low, here and in each check below.
        if (wg.GetHeight(own.x, own.z) < waterY + 2f) continue;
        bool done = false;
        // Looks for the Black Forest point 30, 40 or 50 m away, in 12 directions at 30° steps.
        for (float d = 30f; d <= 50f && !done; d += 10f)
          for (int j = 0; j < 12 && !done; j++)
          {
            float a2 = j * 30f * UnityEngine.Mathf.Deg2Rad;
            var d2 = new UnityEngine.Vector3(UnityEngine.Mathf.Cos(a2), 0f, UnityEngine.Mathf.Sin(a2));
            var asp = own + d2 * d;
            if (wg.GetBiome(asp) != Heightmap.Biome.BlackForest) continue;
            if (wg.GetHeight(asp.x, asp.z) < waterY + 2f) continue;
            bool square = true;
            // All 8 points on a 10 m circle around the candidate must also be Black Forest and
            // above water.
            for (int c = 0; c < 8 && square; c++)
            {
              var corner = asp + new UnityEngine.Vector3(UnityEngine.Mathf.Cos(c * 45f * UnityEngine.Mathf.Deg2Rad), 0f, UnityEngine.Mathf.Sin(c * 45f * UnityEngine.Mathf.Deg2Rad)) * 10f;
              square = wg.GetBiome(corner) == Heightmap.Biome.BlackForest && wg.GetHeight(corner.x, corner.z) > waterY + 2f;
            }
            if (!square) continue;
            bool tail = true;
            // Every 5 m from 0 to 30 m, the line running from the Meadows point directly away from
            // the Black Forest point must stay Meadows and above water.
            for (float e = 0f; e <= 30f && tail; e += 5f)
            {
              var back = own - d2 * e;
              tail = wg.GetBiome(back) == Heightmap.Biome.Meadows && wg.GetHeight(back.x, back.z) > waterY + 2f;
            }
            if (!tail) continue;
            result.Add([own, asp]);
            done = true;
          }
      }
    return result;
  }

  private static System.Collections.IEnumerator CropSwitchTest()
  {
    var junk = new System.Collections.Generic.List<UnityEngine.GameObject>();
    // 365 days is 31,536,000 s.
    double ageSeconds = System.TimeSpan.FromDays(365).TotalSeconds;
    var fresh = new System.Collections.Generic.List<CsPlant>();
    string claimer = "Testviking";
    // Finds the claimer by a case-insensitive name match. If no such player exists the id stays 0
    // and no claimed crops are spawned.
    var claimant = Player.GetAllPlayers().Find(p => p.GetPlayerName().Equals(claimer, System.StringComparison.OrdinalIgnoreCase));
    long claimerId = claimant != null ? claimant.GetPlayerID() : 0L;
    // Each of the three prefabs is tried 5 times at the same spot 3 m behind the local player on
    // -z. Labels run from the bare name, then "#2" to "#5", and the first failed spawn ends that
    // prefab's rounds.
    foreach (var prefab in new[] { "Pickable_BarleyWild", "Pickable_Mushroom_JotunPuffs", "Pickable_Mushroom" })
      if (claimerId != 0L)
      {
        var at = Player.m_localPlayer.transform.position + new UnityEngine.Vector3(0f, 0f, -3f);
        for (int round = 0; round < 5; round++)
        {
          string label = prefab + (round > 0 ? " #" + (round + 1).ToString() : "");
          var nv = CsSpawn(prefab, at, claimerId, ageSeconds, false, label, junk);
          if (nv == null) { Log("crop " + prefab + " did not spawn"); break; }
          fresh.Add(nv);
        }
      }
    var vanilla = new System.Collections.Generic.List<CsPlant>();
    // Logs the total number of plants, both lists counted, and whether each control entry's
    // ZNetView is still valid.
    System.Action<string> readVanilla = phase =>
    {
      string prefabs = string.Join(", ", vanilla.Select(c => c.Label + " " + (c.Nv != null && c.Nv.IsValid() ? "alive" : "?(dead)")).ToArray());
      Log("cropswitch " + phase + ": " + (vanilla.Count + fresh.Count) + " plants; " + prefabs);
    };
    UnityEngine.Vector3 cropSpot;
    string coverNote;
    // The claimed crops' positions are the points to keep clear of, and the world origin is passed
    // as the point to avoid.
    bool clear = CsOpenSpot(Player.m_localPlayer.transform.position + new UnityEngine.Vector3(0f, 0f, -3f), fresh.Select(c => (c.P != null ? c.P : c.Nv.GetComponent<Plant>()).transform.position).ToList(), UnityEngine.Vector3.zero, out cropSpot, out coverNote);
    // Records a waiver whose text reports either the spot found or the cover that stayed.
    Skip("croptest control probes stand in the open", clear ? "spoke (" + coverNote + ")" : "spot stayed covered (" + coverNote + ")");
    var real = CsSpawn("Pickable_BarleyWild", cropSpot, claimerId, ageSeconds, false, "reality", junk);
    if (real != null) vanilla.Add(real);
    // The wood floor goes 2 m above the control plant, with its wear handling removed by CsPiece.
    // Its entry has P set from GetComponent, which yields null if the floor has no Plant.
    var control = CsPiece("wood_floor", cropSpot + new UnityEngine.Vector3(0f, 2f, 0f), UnityEngine.Quaternion.identity, junk);
    if (control != null) vanilla.Add(new CsPlant { Label = "wood_floor", P = control.GetComponent<Plant>(), Nv = control.GetComponent<ZNetView>() });
    yield return Hop(18f);
    readVanilla("baseline");
    if (clear)
    {
      // Waits in frame steps, up to 100 s of game time, while any claimed crop's ZNetView is
      // invalid. It stops as soon as all are valid again.
      float deadline = UnityEngine.Time.time + 100f;
      while (UnityEngine.Time.time < deadline && fresh.Any(c => !c.Nv.IsValid()))
        yield return null;
    }
    // The check passes if at least one claimed crop is still valid. Its message lists dead and
    // living labels when a clear spot was found, otherwise the cover note.
    var fire = fresh.FirstOrDefault(c => c.Nv.IsValid());
    Check("control probes met the server with claims", fire != null, clear
      ? "dead in 100 s: " + string.Join(", ", fresh.Where(c => !c.Nv.IsValid()).Select(c => c.Label).ToArray())
        + "; alive: " + string.Join(", ", fresh.Where(c => c.Nv.IsValid()).Select(c => c.Label).ToArray())
      : coverNote + " - the open ring was skipped, see waiver");
    yield return null;
  }

  private static bool IsWinterName(string s)
  {
    return CalvaTec.BiomeGrowth.IsWinter(s);
  }

  /// <summary>
  /// Looks for the prefab in the game's own list first. After that it tries the mod query by
  /// reflection (info.SourceMod.Name), then falls back to guesses from the prefab's prefix or
  /// suffix, which are labelled "? (name)".
  /// </summary>
  private static string TargetMod(string prefab, System.Reflection.MethodInfo modQuery)
  {
    bool? isVanilla = GarnoTia.VanillaRecipes.IsVanillaPrefabName(prefab);
    if (isVanilla == true) return "vanilla";
    if (modQuery != null)
    {
      try
      {
        // Any exception from the query or the property reads is swallowed, and the name-based
        // rules below are used instead.
        var info = modQuery.Invoke(null, [prefab]);
        var sourceProp = info != null ? info.GetType().GetProperty("SourceMod") : null;
        var source = sourceProp != null ? sourceProp.GetValue(info, null) : null;
        var nameProp = source != null ? source.GetType().GetProperty("Name") : null;
        var name = nameProp != null ? nameProp.GetValue(source, null) : null;
        if (name != null) return name.ToString();
      }
      catch (System.Exception)
      {
      }
    }
    string lower = prefab.ToLowerInvariant();
    // The suffix and the last two prefixes are matched case-insensitively; the two upper-case
    // prefixes are matched exactly.
    if (lower.EndsWith("_bal")) return "Balrond? (name)";
    if (prefab.StartsWith("GB_", System.StringComparison.Ordinal)) return "OdinsKingdom? (name)";
    if (prefab.StartsWith("OA_", System.StringComparison.Ordinal)) return "OdinArchitect? (name)";
    if (lower.StartsWith("bfp_")) return "FineWoodBuildPieces? (name)";
    if (lower.StartsWith("bcw_")) return "CoreWoodPieces? (name)";
    // The nullable result separates a prefab known not to be vanilla from one whose status is
    // unknown.
    return isVanilla == false ? "a mod (not in the game's own list)" : "?";
  }

  /// <summary>
  /// Sets the fuel to 0 in the ZDO when the view is valid. The object is not added to any junk
  /// list, so the caller must remove it.
  /// </summary>
  private static UnityEngine.GameObject SpawnEmptyFire(UnityEngine.GameObject prefab, UnityEngine.Vector3 at)
  {
    at.y = ZoneSystem.instance.GetGroundHeight(at);
    var go = UnityEngine.Object.Instantiate(prefab, at, UnityEngine.Quaternion.identity);
    var nv = go.GetComponent<ZNetView>();
    if (nv != null && nv.IsValid()) nv.GetZDO().Set(ZDOVars.s_fuel, 0f);
    return go;
  }

  /// <summary>
  /// Returns -1 for a missing fire or an invalid view, so that case can be told apart from an empty
  /// fire that reads 0.
  /// </summary>
  private static float Fuel(UnityEngine.GameObject fire)
  {
    var nv = fire != null ? fire.GetComponent<ZNetView>() : null;
    if (nv == null || !nv.IsValid()) return -1f;
    return nv.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
  }

  /// <summary>
  /// The senses test claims its commands before the switch is reached. An empty argument array
  /// throws on c[0], and words that match nothing fall through to RunBasic.
  /// </summary>
  private static System.Collections.IEnumerator Run(string[] c)
  {
    if (JalmeNo.SensesTest.Handles(c[0])) return JalmeNo.SensesTest.Run(c, Log, Check, Skip);
    // The match is case-sensitive, which is why both spellings of the drinks command are listed.
    switch (c[0])
    {
      case "forgeodds": return ElmeTix.ForgeOdds.Test(Log, Check, Skip);
      case "idolrecipes": return ElmeTix.IdolRecipes.Test(Log, Check, Skip);
      case "xsammo": return IxveZo.ExtraSlotsTest.RunAmmo(Log, Check, Skip);
      case "xsquick": return IxveZo.ExtraSlotsTest.RunQuick(Log, Check, Skip);
      // Commands that index arguments directly throw when an argument is missing, and int.Parse
      // throws on text that is not a number. Commands guarded with c.Length fall back to null or a
      // default value instead.
      case "bosstest": return BossTest(c[1]);
      case "sparktest": return SparkTest(c[1], F(c[2]), c.Length > 3 ? c[3] : null);
      case "sparkproj": return SparkProj();
      case "sparkwall": return SparkWall();
      case "sparkrate": return SparkRate();
      case "sparknokey": return SparkNoKey();
      case "placetest": return PlaceTest(c.Length > 1 ? c[1] : null);
      case "watercost": return WaterCost(c.Length > 1 ? int.Parse(c[1]) : 2);
      case "restoretest": return RestoreTest(c.Length > 1 ? c[1] : null);
      case "passengertest": return PassengerTest(c.Length > 1 ? c[1] : null);
      case "doorwards": return TestDoorWards();
      case "gridcam": return GridCamTest();
      case "wardradius": return TestWardRadius();
      case "dropcheck": return DropCheck(c[1], c[2], int.Parse(c[3]), TailOf(c, 4));
      case "drops": return DropsStep(TailOf(c, 1));
      case "vanillagrowth": return VanillaGrowthTest(c.Length > 1 ? c[1] : null);
      case "wardcrater": return WardCraterTest();
      case "hearthdump": return HearthDump();
      case "hiddencheck": return HiddenCheck();
      case "piecedump": return PieceDump(c.Length > 1 ? c[1] : "VikingShip");
      case "sailtest": return SailTest(c.Length > 1 ? c[1] : null);
      case "seasonslook": return SeasonsLookTest(c.Length > 1 ? c[1] : null, c.Length > 2 ? c[2] : null);
      case "seasonslookkeys": return CalvaTec.SeasonsLookOnly.KeysAutoTest(Log, Check);
      case "cropswitch": return CropSwitch();
      case "targetdump": return TargetDump();
      case "lightkeeperfires": return LightkeeperFires();
      case "craftybox": return CalvaTec.CraftyBoxTest.Run(Log, Check, Skip, Hop);
      case "berryswitch": return berryswitch();
      case "quickstacklk": return CalvaTec.LightkeeperQuickStackTest.Run(Log, Check, Skip, Hop);
      case "ladderview": return LadderViewTest();
      case "ladder6test": return Ladder6Test();
      case "breedingseasons": return BreedingLimitTest();
      case "armorstandswap": return ArmorStandSwapTest();
      case "doorcategory": return CalvaTec.DoorCategoryTest.Run(Log, Check, Skip);
      case "heavygatewood": return CalvaTec.HeavyGateWoodTest.Run(Log, Check, Skip);
      case "heavygateview": return HeavyGateView();
      case "fencesizes": return CalvaTec.FenceSizesTest.Run(Log, Check, Skip);
      case "fenceview": return FenceView();
      case "grandgates": return CalvaTec.GrandGatesTest.Run(Log, Check, Skip);
      case "grandgateview": return GrandGateView();
      case "gategap": return CalvaTec.GateGapTest.Run(Log, Check, Skip);
      case "gatescan": return CalvaTec.GateGapTest.Scan(Log, Check, Skip, c.Length > 1 ? F(c[1]) : 30f);
      case "firesmoke": return TalriRo.FireSmokeTest.Run(Log, Check, Skip);
      case "seamtest": return SeamTest();
      case "smallpickables": return CalvaTec.SmallPickablesTest.Run(Log, Check, Skip);
      case "beam67": return CalvaTec.Beam67Test.Run(Log, Check, Skip);
      case "beamview": return BeamView();
      case "modlabels": return PrireTo.ModLabelsTest.Run(Log, Check, Skip, c.Length > 1 ? c[1] : null);
      case "lkhover": return LkHover();
      case "harvestradius": return CalvaTec.HarvestRadiusTest.Run(Log, Check, Skip);
      case "woodresin": return CalvaTec.WoodResinTest.Run(Log, Check, Skip);
      case "lkfuel": return CalvaTec.LightkeeperFuelTest.Run(Log, Check, Skip);
      case "tarfuel": return CalvaTec.TarFuelTest.Run(Log, Check, Skip);
      case "archtab": return PrireTo.ArchTabTest.Run(Log, Check, Skip);
      case "archtabshot": return ArchTabShot();
      case "floatingpickables": return CalvaTec.FloatingPickablesTest.Run(Log, Check, Skip);
      case "lkopen": return CalvaTec.LightkeeperOwnershipTest.Run(Log, Check, Skip, Hop);
      case "atmsquare": return AtmSquareCo();
      case "squareview": return SquareView();
      case "surtlingfire": return AlroVel.DirectFireTest.Run(Log, Check, Skip);
      case "fireall": return AlroVel.FireAllTest.Run(Log, Check, Skip);
      case "noashcrops": return CalvaTec.AshlandsCropsTest.Run(Log, Check, Skip);
      case "raidcircle": return CalvaTec.RaidCircle.Run(Log, Check, Skip);
      case "raidcustom": return CalvaTec.RaidCircle.RunCustom(Log, Check, Skip);
      case "raidbreach": return CalvaTec.RaidAI.RunBreach(Log, Check, Skip);
      case "raidbearing": return CalvaTec.RaidAI.RunBearing(Log, Check, Skip);
      case "raidpath": return CalvaTec.RaidAI.RunPath(Log, Check, Skip);
      case "atm16offset": return AlbeVik.Atm16Test.Run(Log, Check, Skip);
      case "squaremarker": return ClientStep("ZalneNexClientTweaks.SquareMarker", "squaremarker");
      case "brushmemory": return ClientStep("ZalneNexClientTweaks.BrushMemory", "brushmemory");
      case "modlabel": return ClientStep("ZalneNexClientTweaks.ModLabel", "modlabel");
      case "loadingart": return ClientStep("ZalneNexClientTweaks.LoadingArt", "loadingart");
      case "mapreveal": return CalvaTec.MapRevealTest.Run(Log, Check, Skip);
      case "mappins": return CalvaTec.MapPinTest.Run(Log, Check, Skip);
      case "wispmap": return CalvaTec.MapReveal.WispTest(Log, Check, Skip);
      case "keybinds": return CalvaTec.KeyBindsTest.Run(Log, Check, Skip);
      case "raidpersist": return CalvaTec.RaidPersist.Run(Log, Check, Skip);
      case "exempttrees": return CalvaTec.ExemptTreesTest.Run(Log, Check, Skip);
      case "armorstandmulti": return CalvaTec.ArmorStandMultiTest.Run(Log, Check, Skip);
      case "pathspeed": return CalvaTec.PathSpeedTest.Run(Log, Check, Skip);
      case "planbuild": return CalvaTec.PlanBuildTest.Run(Log, Check, Skip);
      case "planbuildtiers": return EvbeZa.PlanBuildTiersTest.Run(Log, Check, Skip);
      case "mapitem": return CalvaTec.MapItemTest.Run(Log, Check, Skip);
      case "cultivator4x4": return RenbeNo.CultivatorBlockTest.Run(Log, Check, Skip);
      case "weaponsets": return CalvaTec.WeaponSetsTest.Run(Log, Check, Skip);
      case "autoshield": return CalvaTec.AutoShieldTest.Run(Log, Check, Skip);
      case "hearthwear": return CalvaTec.HearthWearTest.Run(Log, Check, Skip);
      case "raidgroup": return CalvaTec.RaidCircle.RunGroup(Log, Check, Skip);
      case "hammermerge": return GarviFen.HammerMergeTest.Run(Log, Check, Skip);
      case "autofeed": return ObdeNix.AutoFeedTest.Run(Log, Check, Skip);
      case "portalblock": return ZalneNexPortals.PortalBlockTest.Run(Log, Check, Skip);
      case "shipzoom": return PrileDor.ShipZoomTest.Run(Log, Check, Skip);
      case "seamflat": return AlbeVik.SeamFlatTest.Run(Log, Check, Skip);
      case "norespawn": return CalvaTec.NoRespawnTest.Run(Log, Check, Skip);
      case "vanillarecipes": return GarnoTia.VanillaRecipes.AutoTest(Log, Check);
      case "vanillaships": return GarnoTia.VanillaShips.AutoTest(Log, Check);
      case "vanillacargo": return GarnoTia.VanillaShips.CargoTest(Log, Check);
      case "loganraids": return GarnoTia.RaidGuard.AutoTest(Log, Check);
      case "multiraid": return CalvaTec.RaidSpread.AutoTest(Log, Check, Skip);
      case "drunk": return TelveTra.DrinksTest.DrunkTest(Log, Check);
      case "funDrinks":
      case "fundrinks": return TelveTra.DrinksTest.FunDrinksTest(Log, Check);
      case "killhide": return PrireTo.KillHideTest.Run(Log, Check, Skip);
      case "piecefallback": return PrireTo.PieceFallbackTest.Run(Log, Check, Skip);
      case "buriedrock": return WelviRio.BuriedRockTest.Run(Log, Check, Skip);
      case "buriedhere": return WelviRio.BuriedRockTest.Here(Log, c.Length > 1 ? F(c[1]) : 30f);
      case "orecheck": return WelviRio.OreCheckTest.Run(Log, Check, Skip);
      case "orefresh": return WelviRio.OreCheckTest.RunFresh(c.Length > 1 ? F(c[1]) : 200f, Log, Check, Skip);
      case "starhud": return TalsaVan.StarHudTest.Run(Log, Check, Skip);
      case "stardrops": return TalsaVan.StarDropsTest.Run(Log, Check, Skip);
      case "piecepush": return TalriRo.PiecePushTest.Run(Log, Check, Skip);
      case "darkwoodwalls": return BralaRen.DarkwoodWallsTest.Run(Log, Check);
      case "minizoom": return CalvaTec.MiniZoomTest.Run(Log, Check, Skip);
      case "photomap": return CalvaTec.PhotoMapTest.Run(Log, Check, Skip);
      case "photobase": return CalvaTec.PhotoMapTest.RunBase(Log, Check, Skip);
      case "tarmap": return CalvaTec.TarMapTest.Run(Log, Check, Skip);
      case "wardterrain": return CalvaTec.WardTerrainTest.Run(Log, Check, Skip);
      case "bossladder": return CalvaTec.BossLadderTest.Run(Log, Check, Skip);
      case "deathskill": return CalvaTec.DeathSkillLossTest.Run(Log, Check, Skip);
      case "floatingobjects": return CalvaTec.FloatingObjectsTest.Run(Log, Check, Skip);
      case "raidsize": return CalvaTec.RaidSizeTest.Run(Log, Check, Skip);
      case "raidwar": return CalvaTec.RaidSizeTest.RunWar(Log, Check, Skip);
      case "raidfront": return CalvaTec.RaidFront.RunFront(Log, Check, Skip);
      case "norepeat": return GarnoTia.RaidNoRepeat.RunTest(Log, Check);
      case "raidmix": return GarnoTia.RaidNoRepeat.RaidMixTest(Log, Check, Skip);
      case "shipyardlookonly": return GarnoTia.VanillaShips.BoostTest(Log, Check);
      case "petportal": return IxteVel.PetPortalTest.Run(Log, Check, Skip);
      case "petship": return IxteVel.PetShipTest.Run(Log, Check, Skip);
      case "climbtest": return IxteVel.ClimbTest.Run(Log, Check, Skip);
      case "shiplookonly": return ObriRen.ShipRulesTest.RunLookOnly(Log, Check, Skip);
      case "shiphideload": return ObriRen.ShipRulesTest.RunHideHud(Log, Check, Skip);
      case "shipwind": return ObriRen.ShipRulesTest.RunWind(Log, Check, Skip);
      case "shipnoff": return ObriRen.ShipRulesTest.RunPlayerDamage(Log, Check, Skip);
      case "stormcam": return ObriRen.StormCameraTest.Run(Log, Check, Skip);
      case "sizemead": return DorveDex.SizeMeadTest.Run(Log, Check, Skip);
      case "deathmead": return DorveDex.SizeMeadTest.RunDeath(Log, Check, Skip);
      // With no argument, Hop is called with 50.
      case "hop": return Hop(c.Length > 1 ? F(c[1]) : 50f);
      default: return RunBasic(c);
    }
  }
}
