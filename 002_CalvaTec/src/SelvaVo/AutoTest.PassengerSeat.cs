/*
 * Runs an in-game coroutine test of the passenger ship panel. It spawns the first candidate ship
 * prefab that has an in-ship seat, on sea near the player when some is found. It seats the player,
 * then compares the helm HUD text with the live wind and hull health and checks the camera zoom
 * limit. It then unseats the player, stands them on deck, takes the helm and checks the driver's
 * view. Results go through Check, Skip and Fail, and the finally block puts back the changed
 * player, camera and flag state and destroys the spawned ship, including after each early yield
 * break inside the try.
 */
using BepInEx.Bootstrap;
using FentaRix;
using PrileDor;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SelvaVo
{
    internal static partial class AutoTest
    {
        // passengertest [ship]: spawns a ship with a passenger seat (on open water when one is found near the
        // player), seats the player there and checks the ShipLoad_HelmHud passenger panel against the live
        // sources (EnvMan wind intensity+name, WearNTear health via ZDOVars), the hidden rudder/sail icons and
        // ShipZoom's camera limit; then the resets on leaving the seat, no panel while standing on deck, and the
        // driver's label and icons after taking the helm.
        internal static IEnumerator<object> PassengerTest(string shipName)
        {
            Player p = Player.m_localPlayer;
            // These exits come before any state is changed, so they sit outside the try and
            // nothing needs restoring.
            if (p == null) { Fail("passengertest", "no local player (Player.m_localPlayer is null)"); yield break; }
            if (ZNetScene.instance == null || Hud.instance == null || EnvMan.instance == null)
            {
                // The message names each missing singleton, e.g. only Hud missing gives "null: Hud
                // ".
                Fail("passengertest", "null: " + (ZNetScene.instance == null ? "ZNetScene " : "") +
                    (Hud.instance == null ? "Hud " : "") + (EnvMan.instance == null ? "EnvMan" : ""));
                yield break;
            }

            // These snapshots are what the finally block restores; with no camera both limits are
            // recorded as 0, but the run then stops at the camera check and never raises the boat
            // limit.
            bool godWas = p.InGodMode();
            GameObject shipGo = null;
            GameCamera cam = GameCamera.instance;
            float maxDist = cam != null ? cam.m_maxDistance : 0f;
            float maxDistBoat = cam != null ? cam.m_maxDistanceBoat : 0f;
            bool raisedBoat = false;
            Vector3 startPos = p.transform.position;
            Quaternion startRot = p.transform.rotation;
            float carryWas = p.m_maxCarryWeight;
            bool teleported = false;
            try
            {
                // God mode is switched on inside the try, so the finally block puts back godWas
                // however the run ends.
                p.SetGodMode(true);
                // Cleared again in the finally block, so the flag is only set for the span of this
                // test.
                ShipZoom.TestOff = true;
                // Although this exit comes after the setup above, it is inside the try, so god
                // mode and the flag are still restored.
                if (cam == null || F_camDistance == null)
                {
                    Fail("passengertest", "no GameCamera / m_distance field");
                    yield break;
                }
                CamOff();

                // A given ship name replaces the default list. Otherwise prefabs are tried in this
                // order, and the first one that exists and has at least one in-ship Chair is used.
                string[] candidates = shipName != null
                    ? new string[] { shipName }
                    : new string[] { "VikingShip", "Karve", "VikingShip_Ashlands", "Trailership" };
                Chair seat = null;
                Ship ship = null;
                foreach (string prefabName in candidates)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                    if (prefab == null)
                    {
                        Log("passengertest: no prefab " + prefabName);
                        continue;
                    }
                    int seats = 0;
                    // Passing true also counts Chairs on inactive child objects.
                    foreach (Chair c in prefab.GetComponentsInChildren<Chair>(true))
                    {
                        if (c.m_inShip) seats++;
                    }
                    Log("passengertest: " + prefabName + " has " + seats + " ship seat(s) (Chair.m_inShip)");
                    if (seats == 0) continue;

                    Vector3 fwd = p.transform.forward;
                    fwd.y = 0f;
                    // If the player looks almost straight up or down, the flattened vector has
                    // squared length under 0.01 (length under 0.1), and world forward is used
                    // instead.
                    fwd = fwd.sqrMagnitude < 0.01f ? Vector3.forward : fwd.normalized;
                    // The fallback spawn point, 10 m ahead and 1.5 m up, is kept when no sea is
                    // found.
                    Vector3 spawnPos = p.transform.position + fwd * 10f + Vector3.up * 1.5f;
                    if (ShipZoomTest.FindSea(startPos, out Vector3 seaPos, out string seaMsg))
                    {
                        float water = ZoneSystem.instance.m_waterLevel;
                        // On sea the ship is placed 0.5 m above the water level at the found spot.
                        spawnPos = new Vector3(seaPos.x, water + 0.5f, seaPos.z);
                        teleported = true;
                        // Carry weight is raised before the teleport and restored from carryWas in
                        // the finally block.
                        p.m_maxCarryWeight = 100000f;
                        // (fwd.z, 0, -fwd.x) is fwd turned 90 degrees about the vertical, e.g. fwd
                        // (0,0,1) gives (1,0,0). The player therefore lands 30 m to the right of
                        // the spawn point and 0.5 m up.
                        p.TeleportTo(spawnPos + new Vector3(fwd.z, 0f, -fwd.x) * 30f + Vector3.up * 0.5f, Quaternion.LookRotation(fwd), true);
                        yield return Rt(1f);
                        float waited = 0f;
                        // This polls every half second while the teleport is still running,
                        // counting at most 30 s. The run goes on even if the cap is reached.
                        while (p.IsTeleporting() && waited < 30f)
                        {
                            waited += 0.5f;
                            yield return Rt(0.5f);
                        }
                        yield return Rt(2f);
                        Log("passengertest: ship on open water at (" + N(seaPos.x, "0") + ", " + N(seaPos.z, "0") + ")");
                    }
                    else
                    {
                        Log("passengertest: " + seaMsg + " - the ship is spawned on land (the driver check will likely skip)");
                    }
                    // Only the first usable candidate is spawned; the break after the seat search
                    // ends the candidate loop.
                    shipGo = UnityEngine.Object.Instantiate(prefab, spawnPos, Quaternion.LookRotation(fwd));
                    ship = shipGo.GetComponent<Ship>();
                    foreach (Chair c in shipGo.GetComponentsInChildren<Chair>(true))
                    {
                        if (c.m_inShip) { seat = c; break; }
                    }
                    break;
                }
                // This is reached when no candidate prefab exists, when none has an in-ship seat,
                // or when the spawned copy yields no seat.
                if (ship == null || seat == null)
                {
                    Fail("passengertest", "no ship with a passenger seat could be spawned");
                    yield break;
                }
                yield return Rt(2f);

                // Seat the player as a passenger on a ship at 84% health.
                ZNetView nview = ship.GetComponent<ZNetView>();
                WearNTear wnt = ship.GetComponent<WearNTear>();
                // The synced health is set to 84% of max, rounded, e.g. max 1000 gives 840. The
                // hull check below expects 84% within one point.
                if (nview != null && nview.IsValid() && wnt != null)
                    nview.GetZDO().Set(ZDOVars.s_health, Mathf.Round(wnt.m_health * 0.84f));
                // The player is attached with the seat's own attach point, animation and detach
                // offset, and seat.m_inShip is true for the chosen seat.
                p.AttachStart(seat.m_attachPoint, null, false, false, seat.m_inShip, seat.m_attachAnimation, seat.m_detachOffset, null);
                yield return Rt(1.5f);

                Hud hud = Hud.instance;
                // The label is split into lines, and the wind and hull lines are picked out by
                // prefix; if a prefix repeats, the last match wins.
                string text = ShipLoad_HelmHud.LastText;
                float wind = EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : -1f;
                string windLine = null;
                string hullLine = null;
                if (text != null)
                {
                    foreach (string line in text.Split('\n'))
                    {
                        if (line.StartsWith("Wind: ")) windLine = line;
                        if (line.StartsWith("Hull ")) hullLine = line;
                    }
                }
                bool windOk = false;
                int windPct = -1;
                if (windLine != null)
                {
                    // After the 6-character "Wind: " prefix, the line must be exactly a name and a
                    // percent, e.g. "Breeze 34%". It passes when the name equals WindName for that
                    // percent and the percent is within 2.5 of intensity times 100. For example,
                    // intensity 0.336 gives 33.6, so 31 to 36 pass.
                    string[] parts = windLine.Substring(6).Split(' ');
                    if (parts.Length == 2 && parts[1].EndsWith("%") && int.TryParse(parts[1].TrimEnd('%'), out windPct))
                        windOk = parts[0] == ShipLoad_HelmHud.WindName(windPct) && Mathf.Abs(windPct - wind * 100f) <= 2.5f;
                }
                // hp falls back to max health when the ZDO has no health value, and to -1 without
                // a valid net view and WearNTear.
                float hp = nview != null && nview.IsValid() && wnt != null
                    ? nview.GetZDO().GetFloat(ZDOVars.s_health, wnt.m_health)
                    : -1f;
                // liveHull is only used in the check message.
                string liveHull = wnt != null
                    ? "Hull " + Mathf.RoundToInt(hp) + " / " + Mathf.RoundToInt(wnt.m_health) + " (" + Mathf.RoundToInt(hp / wnt.m_health * 100f) + "%)"
                    : "?";
                // Passenger state means attached to a ship while not steering one.
                Check("passengertest seated: panel shown",
                    p.IsAttachedToShip() && p.GetControlledShip() == null && hud != null && hud.m_shipHudRoot.activeSelf && ShipLoad_HelmHud.Passenger,
                    "attached to ship " + p.IsAttachedToShip() + ", steering " + (p.GetControlledShip() != null) +
                    ", panel root active " + (hud != null && hud.m_shipHudRoot.activeSelf) +
                    ", label \"" + (text ?? "none").Replace("\n", " | ") + "\"");
                Check("passengertest seated: wind line", windOk,
                    "\"" + (windLine ?? "none") + "\" vs wind intensity now " + N(wind, "0.000") +
                    " (name rule: Calm <10, Light 10-29, Breeze 30-49, Strong 50-69, Gale 70-89, Storm >=90)");

                int labelHp = -1;
                int labelMax = -1;
                int labelPct = -1;
                if (hullLine != null)
                {
                    try
                    {
                        // This strips "Hull ", then turns "/", "(" and "%)" into spaces, so "Hull
                        // 840 / 1000 (84%)" gives 840, 1000 and 84. A parse error or a short line
                        // leaves every value not yet parsed at -1, which fails hullOk.
                        string[] nums = hullLine.Substring(5).Replace("/", " ").Replace("(", " ").Replace("%)", " ")
                            .Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        labelHp = int.Parse(nums[0]);
                        labelMax = int.Parse(nums[1]);
                        labelPct = int.Parse(nums[2]);
                    }
                    catch (Exception) { }
                }
                // hullOk needs several things: max equal to the rounded WearNTear max, the current
                // value within about 1 of live hp, and the percent matching the shown numbers.
                // That percent must also be within 1 of the 84 set above. For example, 840 of 1000
                // gives 84 and passes.
                bool hullOk = wnt != null && labelMax == Mathf.RoundToInt(wnt.m_health) && Mathf.Abs(labelHp - hp) <= 1.01f &&
                    labelMax > 0 && labelPct == Mathf.RoundToInt(labelHp * 100f / labelMax) && Mathf.Abs(labelPct - 84) <= 1;
                Check("passengertest seated: hull line", hullOk,
                    "\"" + (hullLine ?? "none") + "\" vs live WearNTear \"" + liveHull + "\" (label current " + labelHp +
                    ", live " + N(hp, "0.0") + ": within 1 HP " + (Mathf.Abs(labelHp - hp) <= 1.01f) +
                    " - the label refreshes every 0.25 s and the hull can lose a point in between)");
                Check("passengertest seated: rudder / sail icons hidden",
                    hud != null && hud.m_shipControlsRoot != null && !hud.m_shipControlsRoot.activeSelf,
                    "m_shipControlsRoot active " + (hud != null && hud.m_shipControlsRoot != null && hud.m_shipControlsRoot.activeSelf));

                // Make the boat limit differ from the normal one so the zoom check can tell them apart.
                if (Mathf.Abs(cam.m_maxDistanceBoat - cam.m_maxDistance) < 0.5f)
                {
                    // If the limits are within 0.5, the boat limit becomes the normal one plus 4,
                    // e.g. 6 and 6 turns into 6 and 10. raisedBoat tells the finally block to
                    // restore maxDistBoat.
                    cam.m_maxDistanceBoat = cam.m_maxDistance + 4f;
                    raisedBoat = true;
                }
                float boatLimit = cam.m_maxDistanceBoat;
                // The distance field is set to 1000 as a far zoom-out request, and the value read
                // back after the pause is what the camera clamped it to.
                F_camDistance.SetValue(cam, 1000f);
                yield return Rt(0.4f);

                float dist = (float)F_camDistance.GetValue(cam);
                // The expected limit depends on whether this plugin key is loaded: with it, the
                // seated player should get the boat limit, and without it the normal limit. Both
                // branches also require m_maxDistance to still equal its saved value.
                bool tweaks = Chainloader.PluginInfos.ContainsKey("zalnenex.clienttweaks");
                float expected = tweaks ? boatLimit : maxDist;
                Check(tweaks
                        ? "passengertest seated: zoom limit = the driver's (ZalneNex Client Tweaks)"
                        : "passengertest seated: vanilla zoom limit (ZalneNex Client Tweaks not installed)",
                    Mathf.Abs(dist - expected) < 0.01f && Mathf.Abs(cam.m_maxDistance - maxDist) < 0.001f,
                    "camera distance after a zoom-out to 1000: " + N(dist, "0.00") + " (m_maxDistanceBoat " + N(boatLimit, "0.00") +
                    (raisedBoat ? ", raised by the test from " + N(maxDistBoat, "0.00") + " so the two limits differ" : "") +
                    ", m_maxDistance " + N(maxDist, "0.00") + "); m_maxDistance outside the camera update " + N(cam.m_maxDistance, "0.00") +
                    " (restored)" + (tweaks ? "" : "; zalnenex.clienttweaks is not loaded"));

                // Leaving the seat and zooming out again checks that the limit drops back to
                // m_maxDistance and that the panel and icons reset.
                p.AttachStop();
                yield return Rt(1f);
                F_camDistance.SetValue(cam, 1000f);
                yield return Rt(0.4f);

                float dist2 = (float)F_camDistance.GetValue(cam);
                Check("passengertest unseated: zoom limit back to m_maxDistance",
                    !p.IsAttachedToShip() && Mathf.Abs(dist2 - cam.m_maxDistance) < 0.01f,
                    "camera distance " + N(dist2, "0.00") + " (m_maxDistance " + N(cam.m_maxDistance, "0.00") + ")");
                Check("passengertest unseated: panel gone, icons back",
                    hud != null && !hud.m_shipHudRoot.activeSelf && ShipLoad_HelmHud.LastText == null && !ShipLoad_HelmHud.Passenger &&
                    hud.m_shipControlsRoot != null && hud.m_shipControlsRoot.activeSelf,
                    "panel root active " + (hud != null && hud.m_shipHudRoot.activeSelf) +
                    ", label " + (ShipLoad_HelmHud.LastText == null ? "hidden" : "\"" + ShipLoad_HelmHud.LastText + "\"") +
                    ", controls root active " + (hud != null && hud.m_shipControlsRoot != null && hud.m_shipControlsRoot.activeSelf));

                // The player is moved to 0.8 m above the seat without attaching, so they stand on
                // deck and are not a passenger.
                p.transform.position = seat.transform.position + Vector3.up * 0.8f;
                yield return Rt(1.5f);

                // fromCentre is only used in the check message.
                float fromCentre = Vector3.Distance(p.transform.position, ship.transform.position);
                Check("passengertest standing on deck: no panel",
                    !p.IsAttachedToShip() && p.GetControlledShip() == null && !hud.m_shipHudRoot.activeSelf && ShipLoad_HelmHud.LastText == null,
                    "player " + N(fromCentre, "0.0") + " m from the ship's centre, attached " + p.IsAttachedToShip() +
                    ", panel root active " + hud.m_shipHudRoot.activeSelf);

                ShipControlls helm = shipGo.GetComponentInChildren<ShipControlls>();
                if (helm == null)
                {
                    Skip("passengertest driver", "no ShipControlls on the ship");
                    yield break;
                }
                // The helm's own transform is used when it has no attach point.
                Transform helmPoint = helm.m_attachPoint != null ? helm.m_attachPoint : helm.transform;
                float t = 0f;
                // This runs for up to 10 s of counted time. When the ship is not the local ship or
                // the player is not standing on it, Place moves them 0.6 m above the helm point.
                // The helm is only used while standing on the ship. Each pass adds 0.5 s, plus
                // 0.75 s when the player is re-placed.
                while (t < 10f && p.GetControlledShip() == null)
                {
                    if (Ship.GetLocalShip() != ship || p.GetStandingOnShip() != ship)
                    {
                        ShipZoomTest.Place(p, helmPoint.position + Vector3.up * 0.6f);
                        yield return Rt(0.75f);
                        t += 0.75f;
                    }
                    if (p.GetStandingOnShip() == ship) helm.Interact(p, false, false);
                    yield return Rt(0.5f);
                    t += 0.5f;
                }
                // This skip is the outcome the earlier log predicts when the ship had to be
                // spawned on land.
                if (p.GetControlledShip() == null)
                {
                    Skip("passengertest driver",
                        "the helm was not taken in 10 s (in the ship's volume " + (Ship.GetLocalShip() == ship) +
                        ", standing on it " + (p.GetStandingOnShip() == ship) + ", encumbered " + p.IsEncumbered() + ")");
                    yield break;
                }
                yield return Rt(1f);

                // An empty string stands in for no text, so StartsWith and Contains can run.
                string label = ShipLoad_HelmHud.LastText ?? "";
                Check("passengertest driver: wind line, hull line present, icons shown",
                    label.StartsWith("Wind: ") && label.Contains("\nHull ") && !ShipLoad_HelmHud.Passenger &&
                    hud.m_shipHudRoot.activeSelf && hud.m_shipControlsRoot.activeSelf,
                    "label \"" + label.Replace("\n", " | ") + "\", controls root active " + hud.m_shipControlsRoot.activeSelf);
                // StopDoodadControl is looked up by name through reflection and invoked only if it
                // is found, before AttachStop releases the attachment.
                MethodInfo stopDoodad = AccessTools.Method(typeof(Player), "StopDoodadControl");
                if (stopDoodad != null) stopDoodad.Invoke(p, null);
                p.AttachStop();
                yield return Rt(0.5f);
            }
            finally
            {
                try
                {
                    // This has its own try, so a throw here does not stop the rest of the cleanup.
                    if (p.IsAttached()) p.AttachStop();
                }
                catch (Exception) { }
                // The boat limit is put back only if the test raised it.
                if (raisedBoat && cam != null) cam.m_maxDistanceBoat = maxDistBoat;
                ShipZoom.TestOff = false;
                if (shipGo != null) Kill(shipGo);
                p.m_maxCarryWeight = carryWas;
                // The player is returned to the start only if they were moved for the sea spawn,
                // and only while Alive. God mode is restored last.
                if (teleported && Alive(p)) p.TeleportTo(startPos, startRot, true);
                if (Alive(p)) p.SetGodMode(godWas);
            }
        }
    }
}
