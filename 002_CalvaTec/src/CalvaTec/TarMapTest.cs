/*
 * Runs an in-game check of the tar-pit map layer as a Unity coroutine. It reads the server's pit
 * list and round-trips it through the packet codec. It then forces the client feature off and then
 * on, and inspects what the big map and the corner minimap draw around a chosen pit A. Private
 * Minimap fields and the Explore method are reached through Harmony's AccessTools, and Open
 * rewrites the offset and zoom on every step so the view stays fixed while frames pass. The forced
 * mode, the map-item test flag, both zooms and the map mode are saved before the try block and
 * restored in its finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using BepInEx;
using PrireTo;
using SelvaVo;

namespace CalvaTec
{
    // Test of the tar-map layer on a local world with a live local character:
    // * server view: every TarPit location must be answered as a pit;
    // * packet codec: encode -> decode reproduces every shape;
    // * the client path end to end: [tar_map] force 0 -> 1 with the cache
    //   dropped, the answer arrives once and names every pit, pit A is drawn on
    //   the big map at two zooms and hidden when zoomed far out, an unexplored
    //   pit is not shown, the layer sits under the pins with the standard map
    //   below it, and the corner minimap shows pit A. Screenshots are written to
    //   the test output folder.
    static class TarMapTest
    {
        /// <summary>
        /// A property, so the folder path under the BepInEx config directory is rebuilt on every
        /// read.
        /// </summary>
        static string Out => Path.Combine(Paths.ConfigPath, "ZalneNex-autotest");
        /// <summary>
        /// AccessTools yields null when a member is not found; Run checks this field and three of
        /// the others before use, while f_smallZoom is optional and guarded wherever it is read.
        /// </summary>
        static readonly FieldInfo f_offset = AccessTools.Field(typeof(Minimap), "m_mapOffset");
        static readonly FieldInfo f_largeZoom = AccessTools.Field(typeof(Minimap), "m_largeZoom");
        static readonly FieldInfo f_smallZoom = AccessTools.Field(typeof(Minimap), "m_smallZoom");
        static readonly FieldInfo f_fog = AccessTools.Field(typeof(Minimap), "m_fogTexture");
        static readonly MethodInfo m_explore = AccessTools.Method(typeof(Minimap), "Explore",
            new Type[] { typeof(Vector3), typeof(float) });

        // Opens the large map centred on `at`, zoomed so that one screen pixel
        // covers about mPerPx metres.
        static void Open(Minimap mm, Player p, Vector3 at, float mPerPx)
        {
            // The mode is switched only when needed, so calling Open on every polling step does
            // not reset the large map each time.
            if (mm.m_mode != Minimap.MapMode.Large) mm.SetMapMode(Minimap.MapMode.Large);
            // The offset is stored relative to the player's position, so writing `at` minus that
            // position gives the centring on `at` that the method aims for.
            f_offset.SetValue(mm, at - p.transform.position);
            var large = mm.m_mapImageLarge.rectTransform;
            Canvas c = mm.m_mapImageLarge.canvas;
            // Falls back to 1 when the image has no canvas or a non-positive scale factor, so the
            // rect height below is never multiplied by zero.
            float scale = c != null && c.scaleFactor > 0f ? c.scaleFactor : 1f;
            // The numerator is the metres shown across the rect's height in screen pixels, and the
            // denominator is the metres the whole map texture spans. For example, 0.5 m/px, a
            // 1000-unit rect, scale 1, texture 2048 and pixel size 12 give 500 / 24576 ≈ 0.0203.
            float z = mPerPx * large.rect.height * scale / (mm.m_textureSize * mm.m_pixelSize);
            // Clamping can make the real m/px differ from the request, so the checks read the
            // layer's own MPerPx rather than assuming the asked-for value.
            f_largeZoom.SetValue(mm, Mathf.Clamp(z, mm.m_minZoom, mm.m_maxZoom));
        }

        /// <summary>
        /// Counts texels whose alpha is strictly above 128; a null texture counts as 0, which fails
        /// the drawn_close check.
        /// </summary>
        static int Opaque(Texture2D t)
        {
            if (t == null) return 0;
            int n = 0;
            foreach (var px in t.GetPixels32()) if (px.a > 128) n++;
            return n;
        }

        // Is the point where world point (x, z) is drawn on `map` inside `ri`'s rect?
        static bool Covers(RawImage ri, Vector3 world, Minimap mm, RawImage map)
        {
            // A missing or inactive image never counts as covering, so a hidden pit image makes
            // the check false even if its rect would fit.
            if (ri == null || !ri.gameObject.activeInHierarchy) return false;
            Rect u = map.uvRect, r = map.rectTransform.rect;
            float tex = mm.m_textureSize, px = mm.m_pixelSize;
            // Converts world metres to a fraction of the map texture with world origin at the
            // texture centre: with texture 2048 and pixel size 12, x = 0 gives 0.5 and x = 1200
            // gives (100 + 1024) / 2048 ≈ 0.549.
            float fx = (world.x / px + tex / 2f) / tex, fy = (world.z / px + tex / 2f) / tex;
            // The uvRect is the visible window of the texture, so the fraction is re-based to that
            // window and scaled into the map rect's local units; fx equal to u.xMin lands on
            // r.xMin.
            Vector2 lp = new Vector2(r.xMin + (fx - u.xMin) / u.width * r.width,
                                     r.yMin + (fy - u.yMin) / u.height * r.height);
            // Going through world space lets the test image sit under any parent; the z of the
            // local point is ignored by the Contains test.
            Vector3 w = map.rectTransform.TransformPoint(lp);
            Vector3 o = ri.rectTransform.InverseTransformPoint(w);
            return ri.rectTransform.rect.Contains(new Vector2(o.x, o.y));
        }

        /// <summary>
        /// Builds "index:name" for each direct child so the order check's message shows the actual
        /// sibling layout.
        /// </summary>
        static string Tree(Transform t)
        {
            var kids = new List<string>();
            for (int i = 0; i < t.childCount; i++) kids.Add(i + ":" + t.GetChild(i).name);
            return string.Join(", ", kids.ToArray());
        }


        // Runs as a coroutine (frames, screen captures); results are reported
        // through log / check / skip.
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check,
            Action<string, string> skip)
        {
            // Every check below needs these objects, so the whole test is skipped rather than
            // failed when any is missing or this instance is not the server.
            Player p = Player.m_localPlayer;
            Minimap mm = Minimap.instance;
            if (p == null || mm == null || ZoneSystem.instance == null || ZDOMan.instance == null
                || !TarMap.HasGraphics || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                skip("tarmap", "needs a local world (this PC is the server), a local player, the minimap and graphics");
                yield break;
            }
            // Only these four members are required; f_smallZoom is restored in the finally block
            // only when it was found.
            if (f_offset == null || f_largeZoom == null || m_explore == null || f_fog == null)
            {
                check("tarmap.reflection", false,
                    "Minimap m_mapOffset / m_largeZoom / m_fogTexture / Explore(Vector3, float) not found");
                yield break;
            }

            // Values saved here are written back in the finally block, including when the
            // coroutine leaves early through yield break.
            int orig = TarMap.Force;
            int origOpt = MapItem.TestOptIn;
            object origLarge = f_largeZoom.GetValue(mm);
            object origSmall = f_smallZoom != null ? f_smallZoom.GetValue(mm) : null;
            Vector3 startPos = p.transform.position;
            // Keep the test character's map while the test explores it.
            AutoTest.KeepMap = true;
            // The map-item test flag is zeroed and its cache dropped for the run; the finally
            // block restores the flag and drops the cache again.
            MapItem.TestOptIn = 0;
            MapItem.InvalidateCache();
            try
            {
                bool bEnabled = BalanceExtra.Flag("tar_map", "enabled", false);
                float bHide = BalanceExtra.Num("tar_map", "hide_m_per_px", -1f);
                float bRadius = BalanceExtra.Num("tar_map", "unloaded_radius_m", -1f);
                check("tarmap.settings", bEnabled && bHide > 0f && bRadius > 0f,
                    "[tar_map] from the balance file: enabled " + bEnabled + ", hide_m_per_px "
                    + bHide + ", unloaded_radius_m " + bRadius + " (fallbacks false / -1 = the section is not parsed)");

                // The cache is dropped first so the Srv counters logged below belong to this
                // ServerPits call.
                TarMap.DropServerCache();
                List<TarPit> srv = TarMap.ServerPits();
                log("tarmap: server view: " + srv.Count + " pits, " + TarMap.SrvFlowed
                    + " with a saved shape, " + TarMap.SrvPools + " starting pools; " + TarMap.SrvZdos
                    + " TarLiquid objects, " + TarMap.SrvLocations + " TarPit locations in ZoneSystem");
                // More pits than locations is accepted, since only every location having a pit is
                // required.
                check("tarmap.server_scan", TarMap.SrvLocations > 0 && srv.Count >= TarMap.SrvLocations,
                    TarMap.SrvLocations + " TarPit locations, " + srv.Count + " pits answered (every location must be one)");
                // Without pits there is no A to pick, and the loops below would dereference a null
                // A.
                if (srv.Count == 0) yield break;

                byte[] blob = TarMap.Encode(srv);
                List<TarPit> back = TarMap.DecodeAnswer(blob, TarMap.StartRadius());
                bool same = back.Count == srv.Count;
                // The comparison is by index, so the decoded list must keep the encoder's order as
                // well as each pit's Hash and Flowed.
                for (int i = 0; same && i < srv.Count; i++)
                    same = back[i].Hash == srv[i].Hash && back[i].Flowed == srv[i].Flowed;
                check("tarmap.codec", same,
                    "encode -> decode of all " + srv.Count + " pits gives the same shapes: " + same + "; "
                    + blob.Length + " bytes compressed, " + TarMap.SrvRaw + " raw ("
                    + (srv.Count > 0 ? ((float)blob.Length / srv.Count).ToString("0.0") : "0")
                    + " bytes per pit)");

                // Pit A: the nearest pit with a saved shape, else the nearest pit.
                TarPit A = null, B = null;
                // The selection keeps any pit with a saved shape over one without, however far: an
                // unflowed pit at 50 m loses to a flowed one at 900 m, and distance only decides
                // between pits of the same kind.
                float da = float.MaxValue;
                foreach (TarPit t in srv)
                {
                    float d = Utils.DistanceXZ(startPos, new Vector3(t.Cx, 0f, t.Cz));
                    if (A == null || (t.Flowed && !A.Flowed) || (t.Flowed == A.Flowed && d < da))
                    { A = t; da = d; }
                }
                Vector3 at = new Vector3(A.Cx, 0f, A.Cz);
                // Terrain height at pit A.
                at.y = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(at.x, at.z) : 50f;
                // ExploredSig depends on the data View loads, so a failed View ends the test
                // before A and B are judged.
                if (!TarMap.View(mm))
                {
                    check("tarmap.explored_data", false, "Minimap m_explored / m_exploredOthers not readable");
                    yield break;
                }
                // B is the first pit in server order that is at least 600 m from A and has an
                // explored signature of 0, not the nearest such pit.
                foreach (TarPit t in srv)
                    if (Utils.DistanceXZ(at, new Vector3(t.Cx, 0f, t.Cz)) >= 600f && TarMap.ExploredSig(t) == 0L)
                    { B = t; break; }
                log("tarmap: pit A at " + A.Cx.ToString("0.0") + ", " + A.Cz.ToString("0.0") + " ("
                    + (A.Flowed ? "saved shape" : "starting pool") + ", " + A.W + " x " + A.H
                    + " vertices, " + TarMap.WetCount(A) + " wet, " + da.ToString("0") + " m from the player); pit B (unexplored) "
                    + (B != null ? B.Cx.ToString("0") + ", " + B.Cz.ToString("0") : "none found"));

                // Pit A explored around on this character's map, after the view data
                // was read.
                bool wasExplored = TarMap.ExploredSig(A) != 0L;
                // Explores a 60 m radius round A; Texture2D.Apply then uploads the changed fog
                // pixels so the map shows them.
                m_explore.Invoke(mm, new object[] { at, 60f });
                ((Texture2D)f_fog.GetValue(mm)).Apply();
                log("tarmap: explored 60 m round A on the test character's map (was explored before: " + wasExplored + ")");

                // Force OFF first: no answer and nothing drawn.
                TarMap.Force = 0;
                TarMap.ResetClient();
                TarMap.AskNow();
                for (int i = 0; i < 8; i++)
                {
                    Open(mm, p, at, 0.5f);
                    yield return new WaitForSecondsRealtime(0.25f);
                }
                // s_layers[1] is read as the big-map layer and [0] as the minimap layer; the
                // variable named off holds the same layer object for every later big-map check.
                TarMap.Layer off = TarMap.s_layers[1];
                check("tarmap.failfirst_off", TarMap.Replies == 0 && off.Drawn == 0 && TarMap.s_pits.Count == 0,
                    "[tar_map] forced OFF: answers " + TarMap.Replies + " (want 0), pits known "
                    + TarMap.s_pits.Count + " (want 0), drawn on the big map " + off.Drawn + " (want 0), map at "
                    + off.MPerPx.ToString("0.00") + " m/px");

                // Both client and server caches are reset so the answer comes from a fresh round
                // trip, and Replies must then be exactly 1.
                TarMap.Force = 1;
                TarMap.ResetClient();
                TarMap.DropServerCache();
                TarMap.AskNow();
                float wait = 0f;
                // Polls up to 20 times at 0.25 s, about 5 s, stopping at the first reply.
                while (TarMap.Replies == 0 && wait < 5f) { Open(mm, p, at, 0.5f); yield return new WaitForSecondsRealtime(0.25f); wait += 0.25f; }
                check("tarmap.answer", TarMap.Replies == 1 && TarMap.ReplyPits == srv.Count,
                    "answers " + TarMap.Replies + " (want 1) after " + wait.ToString("0.00") + " s, " + TarMap.ReplyPits
                    + " pits (server has " + srv.Count + "), payload " + TarMap.ReplyBytes + " bytes");

                // Matches by centre within 3 m, so a decoded pit is found despite small position
                // rounding.
                TarPit kn = TarMap.Near(TarMap.s_pits, A.Cx, A.Cz, 3f);
                bool loadedHere = kn != null && kn.Live != null;
                // When the pit is loaded on this PC its live shape replaces the server's, so a
                // differing hash is accepted in that case.
                check("tarmap.pit_known", kn != null && (loadedHere || kn.Hash == A.Hash),
                    "pit A on the client: " + (kn != null) + (kn == null ? "" : (loadedHere
                    ? ", loaded on this PC: its live LiquidVolume shape is kept ("
                      + TarMap.WetCount(kn) + " wet vertices vs " + TarMap.WetCount(A) + " in the server's save)"
                    : ", same shape as the server's: " + (kn.Hash == A.Hash))));

                for (int i = 0; i < 8; i++)
                {
                    Open(mm, p, at, 0.5f);
                    yield return new WaitForSecondsRealtime(0.25f);
                }
                // The big map: the drawn image is what the test looks at.
                RawImage image = kn != null ? kn.Img[1] : null;
                int opaque = kn != null ? Opaque(kn.Tex) : 0;
                bool covers = image != null && Covers(image, at, mm, mm.m_mapImageLarge);
                check("tarmap.drawn_close", off.Drawn > 0 && covers && opaque > 0,
                    "big map at " + off.MPerPx.ToString("0.00") + " m/px: " + off.Drawn + " pits drawn, an image over pit A's centre: "
                    + covers + ", its texture " + (kn != null && kn.Tex != null ? kn.Tex.width + " x " + kn.Tex.height : "none") + " with " + opaque + " opaque texels");

                // Under the pins, over the standard map.
                Transform holder = off.Root != null ? off.Root.parent : null;
                // A higher sibling index draws later in Unity UI and so appears on top, which is
                // what underPins and overMap compare.
                int bigIdx = off.Root != null ? off.Root.GetSiblingIndex() : -1;
                RectTransform pins = mm.m_pinRootLarge;
                Transform stock = holder != null ? holder.Find("SatelliteMap") : null;
                // The pins also count as on top when they sit under a different parent than the
                // layer's holder.
                bool underPins = pins != null && (pins.parent != holder || pins.GetSiblingIndex() > bigIdx);
                // A missing SatelliteMap child counts as satisfied, so only a present one can fail
                // this part.
                bool overMap = stock == null || stock.GetSiblingIndex() < bigIdx;
                check("tarmap.order", holder == mm.m_mapImageLarge.transform && underPins && overMap,
                    "layer under the big map image: " + (holder == mm.m_mapImageLarge.transform) + ", children ["
                    + (holder != null ? Tree(holder) : "") + "], pin root parent '"
                    + (pins != null && pins.parent != null ? pins.parent.name : "?") + "', SatelliteMap layer "
                    + (stock != null ? "present" : "absent"));

                // A pit must not be drawn on an unexplored map.
                if (B != null)
                {
                    TarPit tb = TarMap.Near(TarMap.s_pits, B.Cx, B.Cz, 3f);
                    TarMap.View(mm);                           // reload the fog data after the exploring above
                    // -1 marks an unknown pit B, kept apart from the 0 that an unexplored known
                    // pit must give.
                    long cam = tb != null ? TarMap.ExploredSig(tb) : -1L;
                    for (int i = 0; i < 4; i++)
                    {
                        Open(mm, p, new Vector3(B.Cx, at.y, B.Cz), 0.5f);
                        yield return new WaitForSecondsRealtime(0.25f);
                    }
                    bool bLit = tb != null && tb.Img[1] != null && tb.Img[1].gameObject.activeInHierarchy;
                    check("tarmap.unexplored_hidden", tb != null && cam == 0L && !bLit,
                        "pit B at " + B.Cx.ToString("0") + ", " + B.Cz.ToString("0") + " known " + (tb != null)
                        + ", explored signature " + cam + " (want 0), its image shown " + bLit + " (want False); pits drawn in that view " + off.Drawn);
                }
                else skip("tarmap.unexplored_hidden", "no unexplored tar pit 600+ m from A on this character's map");

                // Close-up zoom for 6 s, then the screenshot.
                for (float t = 0f; t < 6f; t += 0.25f)
                {
                    Open(mm, p, at, 0.5f);
                    yield return new WaitForSecondsRealtime(0.25f);
                }
                Directory.CreateDirectory(Out);
                string bigShot = Path.Combine(Out, "tarmap_close.png");
                // An old file is deleted so a failed capture cannot leave a stale image under the
                // same name.
                if (File.Exists(bigShot)) File.Delete(bigShot);
                Open(mm, p, at, 0.5f);
                // CaptureScreenshot writes at the end of the frame, so the following steps keep
                // the view fixed while it is taken.
                ScreenCapture.CaptureScreenshot(bigShot);
                for (int i = 0; i < 4; i++)
                {
                    Open(mm, p, at, 0.5f);
                    yield return new WaitForSecondsRealtime(0.25f);
                }
                log("tarmap: screenshot " + bigShot + " (big map at " + off.MPerPx.ToString("0.00")
                    + " m/px, " + off.Drawn + " pits drawn)");

                // A second zoom step.
                for (float t = 0f; t < 4f; t += 0.25f)
                {
                    Open(mm, p, at, 2f);
                    yield return new WaitForSecondsRealtime(0.25f);
                }
                // The same RawImage found at the close zoom is reused, so this checks that the
                // image followed the zoom change.
                bool covers2 = off.Drawn > 0 && image != null && Covers(image, at, mm, mm.m_mapImageLarge);
                string mid = Path.Combine(Out, "tarmap_mid.png");
                if (File.Exists(mid)) File.Delete(mid);
                Open(mm, p, at, 2f);
                ScreenCapture.CaptureScreenshot(mid);
                for (int i = 0; i < 4; i++)
                {
                    Open(mm, p, at, 2f);
                    yield return new WaitForSecondsRealtime(0.25f);
                }
                check("tarmap.drawn_mid", covers2, "big map at " + off.MPerPx.ToString("0.00") + " m/px: " + off.Drawn
                    + " drawn, pit A covered " + covers2 + "; screenshot " + mid);

                // Zoomed far out: the layer must be hidden.
                for (int i = 0; i < 8; i++)
                {
                    // 12 m/px is meant to exceed the hide threshold; bFar also requires the
                    // measured MPerPx to reach that threshold, which fails if zoom clamping
                    // stopped short.
                    Open(mm, p, at, 12f);
                    yield return new WaitForSecondsRealtime(0.25f);
                }
                bool bFar = off.Drawn == 0 && (off.Root == null || !off.Root.gameObject.activeSelf) && off.MPerPx >= TarMap.HideMPerPx();
                check("tarmap.far_hidden", bFar,
                    "big map at " + off.MPerPx.ToString("0.00") + " m/px (hide at " + TarMap.HideMPerPx()
                    + "): drawn " + off.Drawn + " (want 0), layer active " + (off.Root != null && off.Root.gameObject.activeSelf));

                // Corner minimap: switch to the small map, move next to pit A, wait
                // for the tar volumes to load, then check the small map and take
                // the screenshot.
                mm.SetMapMode(Minimap.MapMode.Small);
                // The map-keeping flag is cleared before the teleport.
                AutoTest.KeepMap = false;
                // 14 m on each axis puts the player about 19.8 m from A's centre and 3 m above the
                // terrain height found earlier.
                Vector3 place = new Vector3(at.x + 14f, at.y + 3f, at.z + 14f);
                p.TeleportTo(place, p.transform.rotation, true);
                float tp;
                // Waits up to 40 s in 0.5 s steps until the teleport ends and at least one volume
                // is listed; tp keeps the elapsed time for the message.
                for (tp = 0f; tp < 40f && (p.IsTeleporting() || TarMap.s_volumes.Count == 0); tp += 0.5f)
                    yield return new WaitForSecondsRealtime(0.5f);
                LiquidVolume near = null;
                // Of the volumes within 4 m of A, the last one listed is kept.
                foreach (LiquidVolume v in TarMap.s_volumes)
                    if (v != null && Utils.DistanceXZ(v.transform.position, at) < 4f) near = v;
                yield return new WaitForSecondsRealtime(3f);

                TarPit here = TarMap.Near(TarMap.s_pits, A.Cx, A.Cz, 3f);
                check("tarmap.local_volume", near != null && here != null && here.Live == near,
                    "after " + tp.ToString("0.0") + " s at pit A: its LiquidVolume loaded " + (near != null)
                    + ", read live into the map " + (here != null && here.Live == near)
                    + (here != null ? ", " + TarMap.WetCount(here) + " wet vertices" : ""));

                TarMap.Layer minio = TarMap.s_layers[0];
                for (int i = 0; i < 6; i++)
                {
                    // The small mode is re-applied on each step in case something switched the map
                    // during the wait.
                    if (mm.m_mode != Minimap.MapMode.Small) mm.SetMapMode(Minimap.MapMode.Small);
                    yield return new WaitForSecondsRealtime(0.25f);
                }
                bool miniCovers = here != null && Covers(here.Img[0], at, mm, mm.m_mapImageSmall);
                check("tarmap.minimap", minio.Drawn > 0 && miniCovers,
                    "corner minimap at " + minio.MPerPx.ToString("0.00") + " m/px: " + minio.Drawn + " drawn, pit A covered " + miniCovers);

                string mini = Path.Combine(Out, "tarmap_minimap.png");
                if (File.Exists(mini)) File.Delete(mini);
                ScreenCapture.CaptureScreenshot(mini);
                yield return new WaitForSecondsRealtime(1f);
                log("tarmap: screenshot " + mini);

                // Back to where the test started, if that is far away.
                if (Utils.DistanceXZ(startPos, at) > 100f)
                {
                    p.TeleportTo(startPos + Vector3.up, p.transform.rotation, true);
                    for (float t = 0f; p.IsTeleporting() && t < 30f; t += 0.5f)
                        yield return new WaitForSecondsRealtime(0.5f);
                }
            }
            finally
            {
                // The settings are restored before the inner try, so they are back even if
                // restoring the zooms throws; the map always ends in small mode, whatever mode it
                // had before.
                AutoTest.KeepMap = false;
                TarMap.Force = orig;
                MapItem.TestOptIn = origOpt;
                MapItem.InvalidateCache();
                try
                {
                    f_largeZoom.SetValue(mm, origLarge);
                    if (origSmall != null) f_smallZoom.SetValue(mm, origSmall);
                    mm.SetMapMode(Minimap.MapMode.Small);
                }
                catch (Exception) { }
            }
        }
    }
}
