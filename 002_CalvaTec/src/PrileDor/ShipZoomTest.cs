/*
 * Drives an in-game coroutine test of a ship-dependent camera zoom limit. It saves the camera,
 * player and config state, then switches the "ship_zoom" entry of Balance.Current.Extra off and on
 * and compares the clamped camera distance with expected values. The stages run in order: the
 * transpiler check, hull steps, on foot, then for each test ship spawned in open water found by
 * FindSea at the helm, seated and on deck, and finally back on land. Every measurement pushes
 * m_distance out with Out, waits for the camera update to clamp it, and reads it back with Dist.
 * Results go to the check, log and skip callbacks, and the finally block puts back the config
 * entry, carry weight, position, god mode, tool and camera fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using PrireTo;
using SelvaVo;
using HarmonyLib;
using UnityEngine;

namespace PrileDor {

internal static class ShipZoomTest {
  /// <summary>
  /// Reflection handles to private members, looked up once. Any of them may be null if the name is
  /// not found, so Run refuses to start without F_distance and guards each use of the others.
  /// </summary>
  static readonly FieldInfo F_distance = AccessTools.Field(typeof(GameCamera), "m_distance");
  static readonly FieldInfo F_freeFly  = AccessTools.Field(typeof(GameCamera), "m_freeFly");
  static readonly FieldInfo F_rightItem = AccessTools.Field(typeof(Humanoid), "m_rightItem");
  static readonly MethodInfo M_stopDoodad = AccessTools.Method(typeof(Player), "StopDoodadControl");

  // Balrond Shipyard's ship prefabs; the first one found is tested along with the anchor ships.
  static readonly string[] Balrond = { "Holk", "Knarr", "Snekke", "KnarrBal", "SnekkeShip_bal", "Trailership" };

  internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check,
                                  Action<string, string> skip) {
    yield return null;
    Player p = Player.m_localPlayer;
    GameCamera cam = GameCamera.instance;
    if (p == null || cam == null || F_distance == null || ZNetScene.instance == null
        || Balance.Current == null) {
      check("shipzoom", false, "needs a loaded world, the local player, GameCamera (+ m_distance) and the balance");
      yield break;
    }
    // The previous entry, or its absence, is remembered so the finally block can restore it or
    // remove the key again.
    bool hadExtra = Balance.Current.Extra.TryGetValue("ship_zoom", out Dictionary<string, string> saved);
    // These baselines serve as the expected limits in every stage and are compared again in check
    // (4).
    float meOn = cam.m_maxDistance, meOnBoat = cam.m_maxDistanceBoat, distSaved = (float)F_distance.GetValue(cam);
    Vector3 startPosReal = p.transform.position; Quaternion startRotReal = p.transform.rotation;
    bool godSaved = p.InGodMode(), freeFlySaved = F_freeFly != null && (bool)F_freeFly.GetValue(cam);
    // A tool is only captured in place mode. It is unequipped for the test and re-equipped in
    // finally if it is still in the inventory.
    ItemDrop.ItemData tool = p.InPlaceMode() && F_rightItem != null ? F_rightItem.GetValue(p) as ItemDrop.ItemData : null;
    bool cooPresent = Chainloader.PluginInfos.ContainsKey("zalnenex.clienttweaks");
    GameObject spawned = null; bool travelled = false;
    float carrySaved = p.m_maxCarryWeight;
    try {
      p.SetGodMode(true);
      if (freeFlySaved) { cam.ToggleFreeFly(); }
      if (tool != null) { p.UnequipItem(tool, false); }
      if (InventoryGui.IsVisible()) { InventoryGui.instance.Hide(); }
      log("shipzoom: GameCamera m_minDistance " + N(cam.m_minDistance) + ", m_maxDistance (on foot) " + N(meOn)
          + ", m_maxDistanceBoat " + N(meOnBoat) + " (prefab _GameMain: 1 / 8 / 16); ZalneNex Client Tweaks loaded " + cooPresent);

      // 0. the transpiler is attached and exactly one Clamp site was found
      check("shipzoom (0): transpiler on GameCamera.UpdateCamera, exactly one Clamp site",
            HasTranspiler() && ShipZoom.Inserted == 1, "transpiler attached " + HasTranspiler() + ", sites " + ShipZoom.Inserted);
      // Enables the config (step 10 %, boost 50 %, base Karve) before any step is computed or
      // logged.
      Set(true);

      // 1. the anchor lengths, and the steps the anchor ships get
      float[] hull = ShipZoom.Anchors();
      log("shipzoom: anchors (m) Raft " + N(hull[0]) + ", Karve " + N(hull[1]) + ", VikingShip " + N(hull[2]) + ", VikingShip_Ashlands " + N(hull[3]));
      foreach (GameObject prefab in ZNetScene.instance.m_prefabs) {
        Ship ship = prefab != null ? prefab.GetComponent<Ship>() : null;
        if (ship == null) { continue; }
        float length = ShipZoom.LengthOf(ship); int step = ShipZoom.StepOf(prefab.name, length);
        log("shipzoom: ship prefab " + prefab.name + " hull " + N(length) + " m -> step " + step + " (x" + N(ShipZoom.Factor(step)) + ")");
      }
      // Expected steps for the four AnchorNames in order, so the base ship Karve is step 0 and the
      // others sit one step apart.
      int[] wantStep = { -1, 0, 1, 2 };
      for (int i = 0; i < 4; i++) {
        float length = ShipZoom.LengthOfPrefab(ShipZoom.AnchorNames[i]); int step = ShipZoom.StepOf(ShipZoom.AnchorNames[i], length);
        check("shipzoom (1): " + ShipZoom.AnchorNames[i] + " step " + wantStep[i], step == wantStep[i], "hull " + N(length) + " m, step " + step);
      }
      p.transform.position = startPosReal;

      yield return Rt(0.5f);

      // 2. on foot the limit is the vanilla one, with the config off and on
      Set(false); Out(cam); yield return Rt(0.35f);
      float limOff = Dist(cam);
      Set(true); Out(cam); yield return Rt(0.35f);
      float limOn = Dist(cam);
      Ship current = ShipZoom.CurrentShip(p, out int curStep);
      // Passes only if no current ship is detected and both the off and the on limit equal
      // m_maxDistance.
      check("shipzoom (2): on foot the zoom limit is unchanged", current == null && Eq(limOff, meOn) && Eq(limOn, meOn),
            "on a ship " + (current != null) + "; limit off " + N(limOff) + ", on " + N(limOn) + " (want m_maxDistance " + N(meOn) + ")");

      // 3. each anchor ship and the first Balrond Shipyard ship found: at the helm, seated as a passenger, on deck
      List<string> list = new List<string>(ShipZoom.AnchorNames);
      // Only the first prefab in Balrond that exists and carries a Ship is added, so the list
      // holds four or five names.
      foreach (string prefab2 in Balrond) {
        if (ZNetScene.instance.GetPrefab(prefab2) != null && ZNetScene.instance.GetPrefab(prefab2).GetComponent<Ship>() != null) { list.Add(prefab2); break; }
      }
      if (list.Count == 4) { log("shipzoom: no Balrond Shipyard ship prefab found (" + string.Join(",", Balrond) + ")"); }
      // Flattens the facing direction and falls back to world forward when the player looks almost
      // straight up or down (squared length under 0.01).
      Vector3 forward = p.transform.forward; forward.y = 0f; forward = forward.sqrMagnitude < 0.01f ? Vector3.forward : forward.normalized;
      // A horizontal perpendicular to forward: forward (0,0,1) gives side (1,0,0), so the stand
      // point is 30 m beside the spawn spot.
      Vector3 side = new Vector3(forward.z, 0f, -forward.x);
      log("shipzoom: carry " + N(p.GetInventory().GetTotalWeight()) + " / " + N(p.GetMaxCarryWeight()) + " kg, encumbered " + p.IsEncumbered() + " (limit raised for the step)");
      // The carry limit is raised so that encumbrance cannot stop the helm or seat from being
      // taken, and finally restores carrySaved.
      p.m_maxCarryWeight = 100000f;
      // When no sea is found the list is emptied, so no ship is spawned and the zero seaAt is
      // never used.
      if (!FindSea(startPosReal, out Vector3 seaAt, out string whySea)) {
        check("shipzoom (3): open water for the ships", false, whySea); list.Clear();
      }
      float water = ZoneSystem.instance.m_waterLevel;
      Vector3 spawnAt = new Vector3(seaAt.x, water + 0.5f, seaAt.z), stand = new Vector3(seaAt.x, water + 1f, seaAt.z) + side * 30f;
      if (list.Count > 0) {
        log("shipzoom: open water at (" + N(seaAt.x) + ", " + N(seaAt.z) + "), depth " + N(water - WorldGenerator.instance.GetHeight(seaAt.x, seaAt.z))
            + " m, " + N(Vector3.Distance(new Vector3(startPosReal.x, 0f, startPosReal.z), new Vector3(seaAt.x, 0f, seaAt.z))) + " m from the start");
        travelled = true;
        SelvaVo.AutoTest.TeleportNow(p, stand, Quaternion.LookRotation(forward), true);
        yield return Rt(1f);
        // Waits in 0.5 s steps for up to 30 s while the teleport is still in progress.
        for (float w = 0f; p.IsTeleporting() && w < 30f; w += 0.5f) { yield return Rt(0.5f); }
        yield return Rt(2f);
      }
      foreach (string name in list) {
        GameObject prefab = ZNetScene.instance.GetPrefab(name);
        if (prefab == null) { skip("shipzoom " + name, "no prefab"); continue; }
        Place(p, stand);
        yield return Rt(0.5f);
        // spawned is set at once so that the finally block can remove the ship if the test stops
        // part way through.
        spawned = UnityEngine.Object.Instantiate(prefab, spawnAt, Quaternion.LookRotation(forward));
        Ship ship = spawned.GetComponent<Ship>();
        ZNetView view = spawned.GetComponent<ZNetView>();
        Rigidbody body = spawned.GetComponent<Rigidbody>();
        // wait until the ship floats at the water line, is owned here and has come to rest
        float waited = 0f; bool owned = false;
        // The ship counts as settled only after at least 2 s, with a valid owned view, within 3 m
        // of the water level and moving slower than 1 m/s (or having no Rigidbody). After 10 s the
        // test goes on regardless, and the log shows the state.
        while (!owned && waited < 10f) {
          yield return Rt(0.5f); waited += 0.5f;
          owned = waited >= 2f && view != null && view.IsValid() && view.IsOwner() && Mathf.Abs(spawned.transform.position.y - water) < 3f
                  && (body == null || body.velocity.magnitude < 1f);
        }
        int hullStep = ShipZoom.StepOf(ship), anchorIdx = Array.IndexOf(ShipZoom.AnchorNames, name);
        // Mirrors step_percent 10 and boost_percent 50 from Set. Anchors use their expected step,
        // not the computed one. For example Raft gives (1 - 0.10) x 1.5 = 1.35, VikingShip gives
        // 1.1 x 1.5 = 1.65, and a hull at step -4 would give 0.9, the only kind of case where
        // factor is below 1.
        float factor = (1f + 0.10f * (anchorIdx >= 0 ? wantStep[anchorIdx] : hullStep)) * 1.5f;   // boost_percent 50
        log("shipzoom: " + name + " hull " + N(ShipZoom.LengthOf(ship)) + " m, computed step " + hullStep
            + "; afloat + owned " + owned + " after " + N(waited) + " s (y " + N(spawned.transform.position.y)
            + ", water " + N(water) + ", owner " + (view != null && view.IsValid() && view.IsOwner()) + ")");
        Chair helm = null;
        // The first child Chair flagged m_inShip is used as the seat for the passenger stage.
        foreach (Chair chair in spawned.GetComponentsInChildren<Chair>(true)) { if (chair.m_inShip) { helm = chair; break; } }
        if (helm != null) {
          // sit down once and get up again before going to the helm
          Place(p, (helm.m_attachPoint != null ? helm.m_attachPoint : helm.transform).position + Vector3.up * 0.3f);
          yield return Rt(0.5f);
          helm.Interact(p, false, false);
          yield return Rt(0.5f);
          if (p.IsAttached()) { p.AttachStop(); }
          yield return Rt(0.75f);
        }

        // the driver at the helm
        ShipControlls helmD = spawned.GetComponentInChildren<ShipControlls>();
        // helmPoint is null only when there is no ShipControlls, and that case is skipped below.
        Transform helmPoint = helmD != null && helmD.m_attachPoint != null ? helmD.m_attachPoint
                              : helmD != null ? helmD.transform : null;
        if (helmD == null) {
          skip("shipzoom " + name + " driver", "no ShipControlls");
        } else {
          // Retries for up to 10 s of counted waits. The player is re-placed above the helm
          // whenever they are outside the ship's volume, not standing on it, or more than 1.5 m
          // from the attach point. Interact is only tried while standing on the ship.
          for (float w = 0f; w < 10f && p.GetControlledShip() != ship; ) {
            if (Ship.GetLocalShip() != ship || p.GetStandingOnShip() != ship || Vector3.Distance(p.transform.position, helmPoint.position) > 1.5f) {
              Place(p, helmPoint.position + Vector3.up * 0.6f); yield return Rt(0.75f); w += 0.75f;
            }
            if (p.GetStandingOnShip() == ship) { helmD.Interact(p, false, false); }
            yield return Rt(0.5f); w += 0.5f;
          }
          if (p.GetControlledShip() != ship) {
            check("shipzoom (3) " + name + " driver: the helm is taken", false, "not taken in 10 s: in the ship's volume " + (Ship.GetLocalShip() == ship)
                  + ", standing on it " + (p.GetStandingOnShip() == ship) + ", encumbered " + p.IsEncumbered() + ", helm user " + helmD.GetUser()
                  + ", player " + N(Vector3.Distance(p.transform.position, helmPoint.position)) + " m from the helm");
          } else {
            Set(false); Out(cam); yield return Rt(0.35f);
            float offD = Dist(cam);
            Set(true); Out(cam); yield return Rt(0.35f);
            // The driver's expected limit is the boat base times factor. If m_maxDistanceBoat were
            // 16, Karve (factor 1.5) would expect 24.
            float onD = Dist(cam), wantD = meOnBoat * factor;
            check("shipzoom (3) " + name + " driver: off = base, on = base x " + N(factor), Eq(offD, meOnBoat) && Eq(onD, wantD),
                  "limit off " + N(offD) + " (want m_maxDistanceBoat " + N(meOnBoat) + "), on " + N(onD) + " (want " + N(meOnBoat) + " x " + N(factor) + " = " + N(wantD) + ")"
                  + "; role " + ShipZoom.LastRole + ", factor used " + N(ShipZoom.LastFactor));
            // Releases the helm through the private StopDoodadControl before detaching, so that
            // the seat stage starts free.
            if (M_stopDoodad != null) { M_stopDoodad.Invoke(p, null); }
            if (p.IsAttached()) { p.AttachStop(); }
            yield return Rt(0.5f);
          }
        }

        // seated as a passenger
        if (helm != null) {
          Transform seat = helm.m_attachPoint != null ? helm.m_attachPoint : helm.transform;
          // Each try re-places the player and interacts, adding 1.5 s to the counter, until the
          // player is attached to the ship or 10 s pass.
          for (float w = 0f; w < 10f && !p.IsAttachedToShip(); w += 1.5f) {
            Place(p, seat.position + Vector3.up * 0.3f);
            yield return Rt(0.5f);
            helm.Interact(p, false, false);
            yield return Rt(1f);
          }
          if (!p.IsAttachedToShip()) {
            check("shipzoom (3) " + name + " seated passenger: seated", false,
                  "Chair.Interact did not seat the player in 10 s (" + N(Vector3.Distance(p.transform.position, seat.position))
                  + " m from the seat, use distance " + N(helm.m_useDistance) + ", encumbered " + p.IsEncumbered() + ")");
          } else {
            Set(false); Out(cam); yield return Rt(0.35f);
            float offP = Dist(cam);
            Set(true); Out(cam); yield return Rt(0.35f);
            float onP = Dist(cam), wantP = offP * factor;
            // A shrinking factor may not push the limit below the smaller of today's limit and the
            // on-foot one. With offP 8, meOn 8 and factor 0.9, 7.2 is raised to 8. With offP 16
            // the result stays at 14.4.
            if (factor < 1f) { wantP = Mathf.Max(wantP, Mathf.Min(offP, meOn)); }
            // Today's passenger limit may be either the boat limit or the on-foot limit, so both
            // are accepted for offP.
            check("shipzoom (3) " + name + " seated passenger: on = today's limit x " + N(factor), (Eq(offP, meOnBoat) || Eq(offP, meOn)) && Eq(onP, wantP),
                  "limit off " + N(offP) + " (today's: " + (Eq(offP, meOnBoat) ? "the driver's, Client Tweaks" : "the on-foot limit") + "), on " + N(onP) + " (want " + N(wantP) + "); role " + ShipZoom.LastRole);
            p.AttachStop();
            yield return Rt(0.5f);
          }
        }

        // standing on deck
        Transform deckAt = helmPoint != null ? helmPoint : spawned.transform;
        // Drops the player 0.8 m above the helm point, or the ship origin, once a second for up to
        // 5 s until the ship reports them inside its volume.
        for (float w = 0f; w < 5f && Ship.GetLocalShip() != ship; w += 1f) {
          Place(p, deckAt.position + Vector3.up * 0.8f);
          yield return Rt(1f);
        }
        yield return Rt(0.5f);
        if (Ship.GetLocalShip() != ship) {
          check("shipzoom (3) " + name + " on deck: in the ship's volume", false, "Ship.GetLocalShip() is not this ship after 5 s");
        } else {
          Set(false); Out(cam); yield return Rt(0.35f);
          float thDeck = Dist(cam);
          Set(true); Out(cam); yield return Rt(0.35f);
          // On deck the limit starts from the on-foot value and is only ever scaled up. A factor
          // below 1 leaves meOn unchanged.
          float onDeck = Dist(cam), wantDeck = meOn * (factor < 1f ? 1f : factor);
          check("shipzoom (3) " + name + " on deck: off = on-foot limit, on = " + (factor < 1f ? "unchanged (never shrinks)" : "x " + N(factor)),
                Eq(thDeck, meOn) && Eq(onDeck, wantDeck),
                "limit off " + N(thDeck) + " (want " + N(meOn) + "), on " + N(onDeck) + " (want " + N(wantDeck) + "); role " + ShipZoom.LastRole);
        }
        Place(p, stand);
        yield return Rt(0.5f);
        // Clearing spawned after Kill keeps the finally block from destroying the same ship twice.
        Kill(spawned); spawned = null;
        yield return Rt(0.5f);
      }
      // Only runs when the sea trip happened. travelled is cleared once the player is back, so
      // finally does not teleport a second time.
      if (travelled) {
        SelvaVo.AutoTest.TeleportNow(p, startPosReal, startRotReal, true);
        yield return Rt(1f);
        for (float w = 0f; p.IsTeleporting() && w < 30f; w += 0.5f) { yield return Rt(0.5f); }
        yield return Rt(1f);
        travelled = false;
        // back on land the zoom is off, at the on-foot limit
        Set(true); Out(cam); yield return Rt(0.35f);
        float out2 = Dist(cam);
        check("shipzoom (3): back on land the limit is the on-foot one", Eq(out2, meOn), "limit " + N(out2) + " (want " + N(meOn) + ")");
      }
      // The zoom must work without writing the camera's own limit fields, so both must still match
      // the values read at the start.
      check("shipzoom (4): GameCamera fields never written",
            Mathf.Approximately(cam.m_maxDistance, meOn) && Mathf.Approximately(cam.m_maxDistanceBoat, meOnBoat),
            "m_maxDistance " + N(cam.m_maxDistance) + " (was " + N(meOn) + "), m_maxDistanceBoat " + N(cam.m_maxDistanceBoat) + " (was " + N(meOnBoat) + ")");
    } finally {
      // Detaching is wrapped so that an exception here cannot skip the restores that follow.
      try {
        if (p.IsAttached()) { p.AttachStop(); }
      } catch (Exception) {
      }
      if (spawned != null) { Kill(spawned); }
      if (hadExtra) { Balance.Current.Extra["ship_zoom"] = saved; }
      else { Balance.Current.Extra.Remove("ship_zoom"); }
      if (p != null) { p.m_maxCarryWeight = carrySaved; }
      // Position, god mode and tool are only restored while the same player is still the local one
      // and alive.
      if (p != null && Player.m_localPlayer == p && !p.IsDead()) {
        // travelled is still true here only if the test stopped between the two teleports.
        if (travelled) { SelvaVo.AutoTest.TeleportNow(p, startPosReal, startRotReal, true); }
        else { Place(p, startPosReal); p.transform.rotation = startRotReal; }
        p.SetGodMode(godSaved);
        if (tool != null && p.GetInventory().ContainsItem(tool)) { p.EquipItem(tool, false); }
      }
      F_distance.SetValue(cam, distSaved);
      // Free fly is switched back on only if it was on at the start and is now off, since
      // ToggleFreeFly flips the state.
      if (freeFlySaved && F_freeFly != null && !(bool)F_freeFly.GetValue(cam)) { cam.ToggleFreeFly(); }
    }
  }

  static void Out(GameCamera gc) { F_distance.SetValue(gc, 1000f); }   // zoom far out, so the camera update clamps it to the live limit
  static float Dist(GameCamera gc) { return (float)F_distance.GetValue(gc); }
  /// <summary>
  /// Replaces the whole ship_zoom entry with a fresh dictionary that has case-insensitive keys, so
  /// no earlier key survives between calls.
  /// </summary>
  static void Set(bool on) {
    Dictionary<string, string> pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    pairs["enabled"] = on ? "true" : "false";
    pairs["step_percent"] = "10";
    pairs["boost_percent"] = "50";
    pairs["base_ship"] = "Karve";
    pairs["overrides"] = "";
    Balance.Current.Extra["ship_zoom"] = pairs;
  }
  /// <summary>
  /// Real-time waits, so the delays are not stretched or shortened by the game's time scale.
  /// </summary>
  static WaitForSecondsRealtime Rt(float s) { return new WaitForSecondsRealtime(s); }
  /// <summary>
  /// Networked objects are removed through ZNetScene after claiming ownership. Anything without a
  /// valid ZNetView is destroyed locally.
  /// </summary>
  static void Kill(GameObject go) {
    if (go == null) { return; }
    ZNetView view = go.GetComponent<ZNetView>();
    if (view != null && view.IsValid()) {
      if (!view.IsOwner()) { view.ClaimOwnership(); }
      ZNetScene.instance.Destroy(go);
    } else { UnityEngine.Object.Destroy(go); }
  }
  /// <summary>
  /// Invariant culture keeps a '.' decimal separator in the log on every locale, for example 1.5
  /// becomes "1.50".
  /// </summary>
  static string N(float f) { return f.ToString("0.00", CultureInfo.InvariantCulture); }
  /// <summary>
  /// Limits count as equal within 0.02, which allows for float error after the clamp.
  /// </summary>
  static bool Eq(float a, float b) { return Mathf.Abs(a - b) < 0.02f; }

  /// <summary>
  /// Moves both the transform and the Rigidbody and clears its velocity, so physics neither snaps
  /// the player back nor carries over old motion.
  /// </summary>
  internal static void Place(Player p, Vector3 pos) {
    p.transform.position = pos;
    Rigidbody rb = p.GetComponent<Rigidbody>();
    if (rb != null) { rb.position = pos; rb.velocity = Vector3.zero; }
  }

  // Searches rings 50 m apart, out to 6 km around 'near', for water at least 10 m deep at the spot and 40 m to each side.
  // The map edge, the Ashlands ocean and the Deep North are left out.
  internal static bool FindSea(Vector3 near, out Vector3 spot, out string why) {
    spot = Vector3.zero; why = "";
    if (WorldGenerator.instance == null || ZoneSystem.instance == null) { why = "no WorldGenerator / ZoneSystem"; return false; }
    float water = ZoneSystem.instance.m_waterLevel; int pts = 0;
    for (float r = 0f; r <= 6000f; r += 50f) {
      // The centre ring is a single point. r = 50 gives ceil(3.14) = 4, which is raised to 8, and
      // r = 1000 gives ceil(62.8) = 63 points. 121 rings are tested in all.
      int n = r < 1f ? 1 : Mathf.Max(8, Mathf.CeilToInt(2f * Mathf.PI * r / 100f));     // about one per 100 m of circumference
      for (int i = 0; i < n; i++) {
        // Angle 0 points along +z, since sin drives x and cos drives z.
        float ang = i * 2f * Mathf.PI / n; float x = near.x + Mathf.Sin(ang) * r, z = near.z + Mathf.Cos(ang) * r;
        pts++;
        // Points more than 9500 m from the world origin, those with an Ashlands ocean gradient
        // above -2, and the Deep North are skipped.
        if (new Vector2(x, z).magnitude > 9500f || WorldGenerator.GetAshlandsOceanGradient(x, z) > -2f || WorldGenerator.IsDeepnorth(x, z)) { continue; }
        bool deep = true;
        // Samples the centre and 40 m along ±x and ±z, stopping at the first sample shallower than
        // 10 m.
        for (int k = 0; k < 5 && deep; k++) {
          float ox = k == 1 ? 40f : k == 2 ? -40f : 0f, oz = k == 3 ? 40f : k == 4 ? -40f : 0f;
          deep = water - WorldGenerator.instance.GetHeight(x + ox, z + oz) >= 10f;
        }
        // Returns the first match, so the nearest ring wins, and within a ring the smallest angle
        // wins. The spot is set at water level.
        if (deep) { spot = new Vector3(x, water, z); return true; }
      }
    }
    why = "no open water >= 10 m deep within 6 km (" + pts + " points tested)"; return false;
  }

  /// <summary>
  /// True only if UpdateCamera exists and one of its Harmony transpilers is declared by
  /// GameCamera_UpdateCamera_ShipZoom340. It is false when the method is missing or not patched.
  /// </summary>
  static bool HasTranspiler() {
    MethodInfo cam = AccessTools.Method(typeof(GameCamera), "UpdateCamera");
    Patches patches = cam == null ? null : Harmony.GetPatchInfo(cam);
    if (patches == null) { return false; }
    foreach (Patch patch in patches.Transpilers) {
      if (patch.PatchMethod != null && patch.PatchMethod.DeclaringType == typeof(GameCamera_UpdateCamera_ShipZoom340)) { return true; }
    }
    return false;
  }
}
}
