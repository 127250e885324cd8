/*
 * Runs two coroutine autotests of the photo-map feature on a local world where this PC is the
 * server, and reports each result through the caller's log, check and skip delegates. Both runs
 * use the same steps: save the statics and the minimap zoom they change, and set test hooks on
 * PhotoMap and MapItem. Then they move the player, open the big map at a chosen scale with Open,
 * and poll PhotoMap's counters and dictionaries in real-time steps of a quarter or half second. A
 * finally block puts the saved state back. Diff and SideBySide compare decoded 256 px tiles, while
 * Covers and ScreenOf map a world point onto a map image. Diff passes its pixel count back through
 * the static Changed, so a caller must read Changed before its next Diff call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using PrireTo;

namespace CalvaTec
{
    /// <summary>
    /// Autotests of the photographed map on the running game, with this computer as the server.
    /// RunBase photographs the area round a built base and takes screenshots of the big map with
    /// the photo layer off, on and ungraded. Run puts an object in (or finds a rock), has its zone
    /// photographed, checks the server store, the download, the change rule after the object is
    /// destroyed, the season rule, unexplored zones, the zoom range, the corner minimap and the
    /// capture cost. The object map (MapItem) stays switched off while they run.
    /// </summary>
    // ReSharper disable InconsistentNaming

    // ReSharper disable once StyleCop.SA1632
    internal static class PhotoMapTest
    {
        /// <summary>ZalneNex-autotest folder in the BepInEx config folder.</summary>
        private static string Out { get { return Path.Combine(BepInEx.Paths.ConfigPath, "ZalneNex-autotest"); } }

        /// <summary>
        /// Private Minimap fields are found by name through Harmony's AccessTools, which returns
        /// null when a member is missing. Both runs stop with a failed "reflection" check before
        /// using them. f_smallZoom is left out of that check and is null-tested where it is read.
        /// </summary>
        private static readonly FieldInfo f_offset = AccessTools.Field(typeof(Minimap), "m_mapOffset");
        private static readonly FieldInfo f_largeZoom = AccessTools.Field(typeof(Minimap), "m_largeZoom");
        private static readonly FieldInfo f_smallZoom = AccessTools.Field(typeof(Minimap), "m_smallZoom");
        private static readonly FieldInfo f_fog = AccessTools.Field(typeof(Minimap), "m_fogTexture");
        /// <summary>
        /// The overload is found by its exact parameter types (Vector3, float). It is called with a
        /// world point and 260 or 120, and the fog texture is then Applied, so the explored area
        /// shows up in the texture the map draws from.
        /// </summary>
        private static readonly MethodInfo m_explore = AccessTools.Method(
            typeof(Minimap), "Explore", new Type[] { typeof(Vector3), typeof(float) });

        /// <summary>Set by the script: a base centre in world coordinates that RunBase uses
        /// instead of the base it finds, and a tag put in the screenshot names.</summary>
        internal static bool HasCenter;
        /// <summary>
        /// Read only when HasCenter is true. Otherwise RunBase uses the average position of the
        /// building pieces it finds.
        /// </summary>
        internal static Vector3 Center;
        /// <summary>
        /// An empty tag adds nothing to the file names, because RunBase tests Length &gt; 0 before
        /// inserting the tag and its underscore.
        /// </summary>
        internal static string ShotTag = "";

        /// <summary>Pixels that the last Diff call found changed by more than 25 / 255.</summary>
        internal static int Changed;

        /// <summary>
        /// Snapshot of the test object taken before it is destroyed. Prefab, Pos, Rot and Scale let
        /// the finally block of Run put a world rock back. Placed marks objects spawned by the
        /// test, which are removed rather than restored. Extra holds the eight additional floor
        /// pieces.
        /// </summary>
        private sealed class Target
        {
            public GameObject Go;
            public ZNetView Nv;
            public Bounds B;
            public string Prefab;
            public Vector3 Pos;
            public Vector3 Scale;
            public Quaternion Rot;
            public bool Placed;
            public List<GameObject> Extra = new List<GameObject>();
        }

        /// <summary>Opens the big map centred on <paramref name="at"/> at the given metres per
        /// screen pixel.</summary>
        private static void Open(Minimap mm, Player p, Vector3 at, float mPerPx)
        {
            // Switches mode only when needed, so repeated calls on every frame do not keep
            // resetting the map.
            if (mm.m_mode != Minimap.MapMode.Large)
            {
                mm.SetMapMode(Minimap.MapMode.Large);
            }

            // The offset is stored relative to the player. The big map is taken to centre on the
            // player's position plus this offset, so it lands on at.
            f_offset.SetValue(mm, at - p.transform.position);
            RectTransform rt = mm.m_mapImageLarge.rectTransform;
            Canvas canvas = mm.m_mapImageLarge.canvas;
            float scale = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
            // Zoom is the fraction of the map texture's height that the image shows. Visible
            // metres are zoom × textureSize × pixelSize, and screen pixels are the rect height ×
            // the canvas scale. For example, a 1000 px tall rect at scale 1 with a 2048 texel
            // texture of 12 m texels and 0.5 m/px asks for 0.5 × 1000 / 24576 ≈ 0.020.
            float zoom = mPerPx * rt.rect.height * scale / (mm.m_textureSize * mm.m_pixelSize);
            // The clamp to the minimap's zoom limits can give a scale other than the one asked
            // for. The checks therefore log the layer's own MPerPx, not the value requested.
            f_largeZoom.SetValue(mm, Mathf.Clamp(zoom, mm.m_minZoom, mm.m_maxZoom));
        }

        /// <summary>True when the active image <paramref name="ri"/> covers the map point of
        /// <paramref name="world"/>.</summary>
        private static bool Covers(RawImage ri, Vector3 world, Minimap mm, RawImage map)
        {
            // A missing or inactive image counts as not covering, so a chunk that exists but is
            // hidden fails the coverage checks.
            if (ri == null || !ri.gameObject.activeInHierarchy)
            {
                return false;
            }

            Rect uv = map.uvRect;
            Rect r = map.rectTransform.rect;
            float size = mm.m_textureSize;
            float px = mm.m_pixelSize;
            // World x maps to texture u with the world origin at the texture's centre: u = (x /
            // pixelSize + size / 2) / size. So x = 0 gives 0.5, and x = size × pixelSize / 2 gives
            // 1.
            float u = ((world.x / px) + (size * 0.5f)) / size;
            float v = ((world.z / px) + (size * 0.5f)) / size;
            // The map's uvRect shows only a window of the texture. u and v are placed inside that
            // window, then scaled into the rect's local coordinates.
            Vector2 local = new Vector2(
                r.xMin + ((u - uv.xMin) / uv.width * r.width),
                r.yMin + ((v - uv.yMin) / uv.height * r.height));
            // Going through world space lets the point be tested against ri even when ri has a
            // different parent or transform from the map image.
            Vector3 pos = map.rectTransform.TransformPoint(local);
            Vector3 inRi = ri.rectTransform.InverseTransformPoint(pos);
            return ri.rectTransform.rect.Contains(new Vector2(inRi.x, inRi.y));
        }

        /// <summary>
        /// Lists the children as "index:name" in sibling order. It appears only in the message of
        /// the layer-order check.
        /// </summary>
        private static string Tree(Transform t)
        {
            var names = new List<string>();
            for (int i = 0; i < t.childCount; i++)
            {
                names.Add(i + ":" + t.GetChild(i).name);
            }

            return string.Join(", ", names.ToArray());
        }

        /// <summary>The bounds of the enabled, active renderers of <paramref name="go"/>
        /// (particles left out), or null when it has none.</summary>
        private static Bounds? RockBounds(GameObject go)
        {
            // The first renderer's bounds seed the box. Encapsulating into default(Bounds) would
            // stretch the box to include the world origin.
            Bounds b = default(Bounds);
            bool any = false;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                // Disabled or inactive renderers are skipped, and so are particle renderers, whose
                // bounds can reach well past the rock.
                if (!r.enabled || !r.gameObject.activeInHierarchy || r is ParticleSystemRenderer)
                {
                    continue;
                }

                if (!any)
                {
                    b = r.bounds;
                    any = true;
                }
                else
                {
                    b.Encapsulate(r.bounds);
                }
            }

            if (!any)
            {
                return null;
            }

            return b;
        }

        /// <summary>The largest rock of the world within 150 m of <paramref name="home"/>
        /// (MineRock5, MineRock and Destructible objects named "rock") that is 3-24 m across,
        /// lies inside one zone, has no tree within 10 m of its outline and rises at least
        /// 1.2 m above the ground; null when there is none.</summary>
        private static Target FindRock(Vector3 home)
        {
            // Tree positions are gathered once and reused for every candidate.
            Target best = null;
            float bestArea = 0f;
            var trees = new List<Vector3>();
            foreach (TreeBase tr in UnityEngine.Object.FindObjectsOfType<TreeBase>())
            {
                if (tr != null)
                {
                    trees.Add(tr.transform.position);
                }
            }

            // All three component types go into one list. An object with more than one of them is
            // visited again, but the strict area > bestArea test keeps the first hit.
            var found = new List<Component>();
            foreach (MineRock5 m5 in UnityEngine.Object.FindObjectsOfType<MineRock5>())
            {
                found.Add(m5);
            }

            foreach (MineRock mr in UnityEngine.Object.FindObjectsOfType<MineRock>())
            {
                found.Add(mr);
            }

            foreach (Destructible de in UnityEngine.Object.FindObjectsOfType<Destructible>())
            {
                found.Add(de);
            }

            foreach (Component c in found)
            {
                // Unity's overloaded == also treats objects destroyed since the search as null.
                if (c == null)
                {
                    continue;
                }

                GameObject go = c.gameObject;
                // Case-insensitive substring match, so names such as "Rock_3(Clone)" and
                // "rock4_coast" both pass.
                if (go.name.IndexOf("rock", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                ZNetView nv = go.GetComponent<ZNetView>();
                // A valid ZNetView is needed later to read the ZDO prefab and to claim ownership
                // before the destroy. Distance counts only x and z.
                if (nv == null || !nv.IsValid() || Utils.DistanceXZ(go.transform.position, home) > 150f)
                {
                    continue;
                }

                Bounds? b = RockBounds(go);
                if (b == null)
                {
                    continue;
                }

                // The larger horizontal extent is used. A rock of 20 × 2 m counts as 20 m and
                // passes, while one of 25 × 5 m fails.
                float size = Mathf.Max(b.Value.size.x, b.Value.size.z);
                if (size < 3f || size > 24f)
                {
                    continue;
                }

                // The zone is taken from the centre of the bounds. Half a zone is 32 m, so keeping
                // the outline strictly within 30 m of the zone centre leaves at least 2 m before
                // the zone's edge.
                Vector2s z = ZoneSystem.GetZone(b.Value.center);
                Vector3 zc = ZoneSystem.GetZonePos(z);
                if (b.Value.min.x <= zc.x - 30f || b.Value.max.x >= zc.x + 30f
                    || b.Value.min.z <= zc.z - 30f || b.Value.max.z >= zc.z + 30f)
                {
                    continue; // not inside one zone
                }

                bool crowded = false;
                // The tree test uses the outline grown by 10 m on each side as an axis-aligned
                // box, not a circle. A tree near a corner of that box therefore also counts.
                foreach (Vector3 t in trees)
                {
                    if (t.x > b.Value.min.x - 10f && t.x < b.Value.max.x + 10f
                        && t.z > b.Value.min.z - 10f && t.z < b.Value.max.z + 10f)
                    {
                        crowded = true;
                        break;
                    }
                }

                if (crowded)
                {
                    continue; // a tree too close
                }

                // Only the top of the bounds is compared with the ground height under its centre.
                // A rock on a slope can pass by its uphill side as well.
                float ground = ZoneSystem.instance.GetGroundHeight(b.Value.center);
                if (b.Value.max.y - ground < 1.2f)
                {
                    continue; // too low above the ground
                }

                // The largest horizontal footprint wins among the rocks that pass. For example, 8
                // × 6 = 48 m² beats 10 × 4 = 40 m².
                float area = b.Value.size.x * b.Value.size.z;
                if (area > bestArea)
                {
                    bestArea = area;
                    best = new Target();
                    best.Go = go;
                    best.Nv = nv;
                    best.B = b.Value;
                    best.Pos = go.transform.position;
                    best.Rot = go.transform.rotation;
                    best.Scale = go.transform.localScale;
                    // The prefab is looked up from the ZDO's prefab hash, so the name has no
                    // "(Clone)" suffix. A null name later stops the finally block of Run from
                    // putting the rock back.
                    GameObject proto = ZNetScene.instance.GetPrefab(nv.GetZDO().GetPrefab());
                    best.Prefab = proto != null ? proto.name : null;
                }
            }

            return best;
        }

        /// <summary>Mean colour difference of two 256 px tiles inside the box when inside is
        /// true, otherwise outside it with a 32 px band round the box left out; Changed counts
        /// the pixels that differ by more than 25 / 255.</summary>
        private static float Diff(Color32[] a, Color32[] b, int x0, int y0, int x1, int y1,
            bool inside, out int n)
        {
            // Both arrays must hold 256 × 256 pixels, row-major at y × 256 + x. The box bounds are
            // inclusive. Changed is cleared on every call.
            double sum = 0;
            n = 0;
            Changed = 0;
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    bool ins = x >= x0 && x <= x1 && y >= y0 && y <= y1;
                    if (ins != inside)
                    {
                        continue;
                    }

                    // With the box at -100 and inside false, no pixel is in the box, and x > x1 +
                    // 32 = -68 holds for every x ≥ 0. The whole tile is then compared, as Run does
                    // for the repeat check.
                    const int Margin = 32;
                    // outside the box the comparison stays off a 32 px band round it
                    if (inside || x < x0 - Margin || x > x1 + Margin || y < y0 - Margin || y > y1 + Margin)
                    {
                        Color32 ca = a[(y * 256) + x];
                        Color32 cb = b[(y * 256) + x];
                        // d is the mean absolute channel difference on 0..255. For example,
                        // (10,20,30) against (40,20,0) gives (30 + 0 + 30) / 3 = 20, which is not
                        // counted as changed.
                        double d = (Mathf.Abs(ca.r - cb.r) + Mathf.Abs(ca.g - cb.g) + Mathf.Abs(ca.b - cb.b)) / 3.0;
                        sum += d;
                        if (d > 25.0)
                        {
                            Changed++;
                        }

                        n++;
                    }
                }
            }

            // Returns 0 when no pixel was compared, for example when the box and its band cover
            // the whole tile with inside false.
            return n > 0 ? (float)(sum / n) : 0f;
        }

        private static void SideBySide(string path, Color32[] a, Color32[] b,
            int x0, int y0, int x1, int y1)
        {
            // the two 256 px tiles next to each other with a white gap, each with a red outline one pixel round the box
            const int Gap = 12;
            // Off puts the red outline one pixel outside the box, so the compared pixels
            // themselves stay visible. The image is 2 × 256 + 12 = 524 px wide.
            const int Off = 1;
            int w = (2 * 256) + Gap;
            int h = 256;
            var tex = new Texture2D(w, h, TextureFormat.RGB24, false);
            var pix = new Color32[w * h];
            // Everything starts white, so the 12 px gap between the two tiles stays white.
            for (int i = 0; i < pix.Length; i++)
            {
                pix[i] = new Color32(255, 255, 255, 255);
            }

            for (int part = 0; part < 2; part++)
            {
                Color32[] src = part == 0 ? a : b;
                int xo = part * (256 + Gap);
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < 256; x++)
                    {
                        Color32 c = src[(y * 256) + x];
                        // Outline pixels that fall outside 0..255 are never reached by the loop,
                        // so a box at the tile's border simply loses that side of its outline.
                        bool edge = ((x == x0 - Off || x == x1 + Off) && y >= y0 - Off && y <= y1 + Off)
                            || ((y == y0 - Off || y == y1 + Off) && x >= x0 - Off && x <= x1 + Off);
                        if (edge)
                        {
                            c = new Color32(255, 30, 30, 255);
                        }

                        pix[(y * w) + xo + x] = c;
                    }
                }
            }

            tex.SetPixels32(pix);
            tex.Apply(false);
            // The texture exists only to encode the PNG, and it is destroyed once the bytes are
            // written.
            File.WriteAllBytes(path, ImageConversion.EncodeToPNG(tex));
            UnityEngine.Object.Destroy(tex);
        }

        private static Vector2 ScreenOf(Minimap mm, RawImage map, Vector3 world)
        {
            // This is the same texture-UV-to-rect mapping as in Covers, carried on to screen
            // pixels.
            Rect uv = map.uvRect;
            Rect r = map.rectTransform.rect;
            float size = mm.m_textureSize;
            float px = mm.m_pixelSize;
            float u = ((world.x / px) + (size * 0.5f)) / size;
            float v = ((world.z / px) + (size * 0.5f)) / size;
            Vector2 local = new Vector2(
                r.xMin + ((u - uv.xMin) / uv.width * r.width),
                r.yMin + ((v - uv.yMin) / uv.height * r.height));
            Vector3 pos = map.rectTransform.TransformPoint(local);
            Canvas canvas = map.canvas;
            // RectTransformUtility expects a null camera for screen-space overlay canvases and the
            // canvas camera otherwise. The result has its origin at the bottom left, as the log
            // states.
            Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            return RectTransformUtility.WorldToScreenPoint(cam, pos);
        }

        /// <summary>
        /// Finds the zone east of the spawn with the most building pieces (at least 40, or the
        /// centre given by the script), has the 5 x 5 zones round it photographed and takes
        /// screenshots of the big map close up, wide and over the hilliest zone with the photo
        /// layer off, on and ungraded; then checks the feathered east edge of the photographed area.
        /// </summary>
        internal static IEnumerator RunBase(Action<string> log, Func<string, bool, string, bool> check,
            Action<string, string> skip)
        {
            // Both runs need the same things: a local player, the minimap, photo graphics and a
            // server on this PC. Without any of them the run is skipped rather than failed.
            Player p = Player.m_localPlayer;
            Minimap mm = Minimap.instance;
            if (p == null || mm == null || ZoneSystem.instance == null || ZDOMan.instance == null
                || !PhotoMap.HasGraphics || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                skip("photobase", "needs a local world (this PC is the server), a local player, the minimap and graphics");
                yield break;
            }

            if (f_offset == null || f_largeZoom == null || m_explore == null || f_fog == null)
            {
                check("photobase.reflection", false,
                    "Minimap m_mapOffset / m_largeZoom / m_fogTexture / Explore(Vector3, float) not found");
                yield break;
            }

            // These values are put back in the finally block. KeepMap and MapItem are set just
            // before the try, so the finally block also covers them.
            int prevForce = PhotoMap.Force;
            int prevTestOptIn = MapItem.TestOptIn;
            object prevZoomL = f_largeZoom.GetValue(mm);
            Vector3 player0 = p.transform.position;
            SelvaVo.AutoTest.KeepMap = true;
            MapItem.TestOptIn = 0;
            MapItem.InvalidateCache();
            try
            {
                // Caches per prefab hash whether the prefab has a WearNTear component, which is
                // what counts as a building piece here. Each prefab is then looked up only once
                // over all the scanned zones.
                var isPiece = new Dictionary<int, bool>();
                var zdos = new List<ZDO>();
                int bestX = 0;
                int bestY = 0;
                int bestN = 0;
                var rich = new List<string>();
                // Scans zones x 1..14 and y -8..8, that is 14 × 17 = 238 zones on the positive-x
                // side of the world origin.
                for (int x = 1; x <= 14; x++)
                {
                    for (int y = -8; y <= 8; y++)
                    {
                        zdos.Clear();
                        ZDOMan.instance.FindSectorObjects(new Vector2s(x, y), new SimulationDistance(0, 0, true), zdos, null);
                        int n = 0;
                        foreach (ZDO zdo in zdos)
                        {
                            bool piece;
                            if (!isPiece.TryGetValue(zdo.GetPrefab(), out piece))
                            {
                                GameObject proto = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                                piece = proto != null && proto.GetComponent<WearNTear>() != null;
                                isPiece[zdo.GetPrefab()] = piece;
                            }

                            if (piece)
                            {
                                n++;
                            }
                        }

                        // rich is only logged. The best zone uses a strict > test, so on a tie the
                        // first zone scanned, with the smaller x and then the smaller y, is kept.
                        if (n >= 40)
                        {
                            rich.Add(x + "," + y + ":" + n);
                        }

                        if (n > bestN)
                        {
                            bestN = n;
                            bestX = x;
                            bestY = y;
                        }
                    }
                }

                log("photobase: zones east of the spawn with 40+ building pieces: " + string.Join("  ", rich.ToArray()));
                // A centre set by the script lets the run go on even when no zone reaches 40
                // pieces.
                if (bestN < 40 && !HasCenter)
                {
                    check("photobase.base_found", false, "no zone east of the spawn with 40+ building pieces (best "
                        + bestX + "," + bestY + ": " + bestN + ")");
                    yield break;
                }

                Vector3 sum = Vector3.zero;
                int count = 0;
                // The centre is the average position of the pieces in the 3 × 3 zones round the
                // best zone. Only prefab hashes the scan has already cached are counted, and
                // pieces at a height of 3000 m or more are left out.
                for (int dy = -1; dy <= 1; dy++)
                {
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        zdos.Clear();
                        ZDOMan.instance.FindSectorObjects(new Vector2s(bestX + dx, bestY + dy), new SimulationDistance(0, 0, true), zdos, null);
                        foreach (ZDO zdo in zdos)
                        {
                            bool piece;
                            if (isPiece.TryGetValue(zdo.GetPrefab(), out piece) && piece && zdo.GetPosition().y < 3000f)
                            {
                                sum += zdo.GetPosition();
                                count++;
                            }
                        }
                    }
                }

                // Falls back to the best zone's centre when no piece was averaged.
                Vector3 center = count > 0 ? sum / count : ZoneSystem.GetZonePos(new Vector2s(bestX, bestY));
                if (HasCenter)
                {
                    center = Center;
                    log("photobase: centre given by the script: " + center.ToString("F0") + " (" + ShotTag + ")");
                }

                Vector2s cz = ZoneSystem.GetZone(center);
                check("photobase.base_found", true, "the base: zone " + bestX + "," + bestY + " has " + bestN
                    + " building pieces; " + count + " pieces in the 3 x 3 zones round it, centre "
                    + center.ToString("F0") + " (zone " + cz.x + "," + cz.y + ")");
                // Marks the area round the centre as explored on the fog texture. Applying the
                // texture pushes the change to the GPU copy the map draws.
                m_explore.Invoke(mm, new object[] { center, 260f });
                ((Texture2D)f_fog.GetValue(mm)).Apply();
                // Force 1 is used while photographing. The screenshot loop later uses 0 for "off"
                // and 2 for "on" and "raw". The Test* timing values override the normal capture
                // timing until the finally block sets them back to -1.
                PhotoMap.Force = 1;
                PhotoMap.TestInterval = 0.5f;
                PhotoMap.TestSettle = 1f;
                PhotoMap.TestMaxAge = 120f;
                PhotoMap.ResetClient();
                float start = Time.unscaledTime;
                // The four stops are one zone (64 m) away along both axes. Their 3 × 3 zones,
                // together with the centre's, cover the 5 × 5 zones round cz: a stop at +64,+64
                // reaches cz+0..cz+2 on both axes.
                Vector3[] stops = new Vector3[]
                {
                    center,
                    center + new Vector3(64f, 0f, 64f),
                    center + new Vector3(-64f, 0f, 64f),
                    center + new Vector3(64f, 0f, -64f),
                    center + new Vector3(-64f, 0f, -64f),
                };
                foreach (Vector3 stop in stops)
                {
                    Vector3 to = stop;
                    // The player is placed 3 m above the ground so the teleport does not end
                    // inside the terrain. The wait for the teleport to finish gives up after 30 s.
                    to.y = ZoneSystem.instance.GetGroundHeight(stop) + 3f;
                    p.TeleportTo(to, p.transform.rotation, true);
                    for (float t = 0f; t < 30f && p.IsTeleporting(); t += 0.5f)
                    {
                        yield return new WaitForSecondsRealtime(0.5f);
                    }

                    // wait until the 3 x 3 zones round the stop have a photo
                    Vector2s sz = ZoneSystem.GetZone(stop);
                    // There is no failure at each stop. A stop that times out after 30 s only
                    // shows up in the count of 25 checked below.
                    for (float t = 0f; t < 30f; t += 0.5f)
                    {
                        bool all = true;
                        for (int dy = -1; dy <= 1 && all; dy++)
                        {
                            for (int dx = -1; dx <= 1 && all; dx++)
                            {
                                all = PhotoMap.s_tiles.ContainsKey(PhotoMap.Key(sz.x + dx, sz.y + dy));
                            }
                        }

                        if (all)
                        {
                            break;
                        }

                        yield return new WaitForSecondsRealtime(0.5f);
                    }
                }

                int have = 0;
                for (int dy = -2; dy <= 2; dy++)
                {
                    for (int dx = -2; dx <= 2; dx++)
                    {
                        if (PhotoMap.s_tiles.ContainsKey(PhotoMap.Key(cz.x + dx, cz.y + dy)))
                        {
                            have++;
                        }
                    }
                }

                check("photobase.photographed", have == 25, have + " of the 25 zones round the base have a photo after "
                    + (Time.unscaledTime - start).ToString("0") + " s (" + PhotoMap.Captures + " photos taken)");
                // Goes back to the base centre so the big-map screenshots are taken with the
                // player near the base.
                Vector3 back = center;
                back.y = ZoneSystem.instance.GetGroundHeight(center) + 3f;
                p.TeleportTo(back, p.transform.rotation, true);
                for (int i = 0; i < 20 && p.IsTeleporting(); i++)
                {
                    yield return new WaitForSecondsRealtime(0.5f);
                }

                Directory.CreateDirectory(Out);
                // Corners of the photographed square: the centres of the outer zones moved by half
                // a zone, giving 5 × 64 = 320 m on each side.
                Vector3 areaMin = ZoneSystem.GetZonePos(new Vector2s(cz.x - 2, cz.y - 2)) - new Vector3(32f, 0f, 32f);
                Vector3 areaMax = ZoneSystem.GetZonePos(new Vector2s(cz.x + 2, cz.y + 2)) + new Vector3(32f, 0f, 32f);
                Vector3 hilly = center;
                float relief = -1f;
                // Measures relief for each of the 25 zones on a 5 × 5 grid at 16 m spacing, from
                // -32 to +32 m round the zone centre. relief starts at -1, so the first zone is
                // always taken and flat ground still yields a spot.
                for (int dy = -2; dy <= 2; dy++)
                {
                    for (int dx = -2; dx <= 2; dx++)
                    {
                        Vector3 zp = ZoneSystem.GetZonePos(new Vector2s(cz.x + dx, cz.y + dy));
                        float lo = 1e9f;
                        float hi = -1e9f;
                        for (int sy = 0; sy <= 4; sy++)
                        {
                            for (int sx = 0; sx <= 4; sx++)
                            {
                                float gh = ZoneSystem.instance.GetGroundHeight(zp + new Vector3(-32f + (sx * 16f), 0f, -32f + (sy * 16f)));
                                lo = Mathf.Min(lo, gh);
                                hi = Mathf.Max(hi, gh);
                            }
                        }

                        if (hi - lo > relief)
                        {
                            relief = hi - lo;
                            hilly = zp;
                        }
                    }
                }

                log("photobase: the hilliest photographed zone is at " + hilly.ToString("F0") + " (" + relief.ToString("0")
                    + " m from its lowest to its highest point)");
                // The three views are matched by index: close up at 0.2 m/px and wide at 1.2 m/px
                // over the base, and 0.35 m/px over the hilliest zone.
                string[] views = new string[] { "close", "wide", "terrain" };
                float[] zooms = new float[] { 0.2f, 1.2f, 0.35f };
                Vector3[] spots = new Vector3[] { center, center, hilly };
                // Layer 1 belongs to the big map and layer 0 to the corner minimap, as the Img[1]
                // and Img[0] uses with the large and small map images show.
                PhotoMap.Layer big = PhotoMap.s_layers[1];
                Vector3 gain = PhotoMap.ColorGain();
                Vector3 offset = PhotoMap.ColorOffset();
                log("photobase: colour match in use: color_gain " + gain.x.ToString("0.000") + "," + gain.y.ToString("0.000")
                    + "," + gain.z.ToString("0.000") + ", color_offset " + offset.x.ToString("0.0") + ","
                    + offset.y.ToString("0.0") + "," + offset.z.ToString("0.0") + ", feather_m " + PhotoMap.FeatherM());
                string[] modes = new string[] { "off", "on", "raw" };
                for (int v = 0; v < 3; v++)
                {
                    foreach (string mode in modes)
                    {
                        // "raw" keeps the layer on and sets TestGrade to 0, which the summary
                        // calls ungraded. The other modes leave TestGrade at -1. RefreshLook
                        // applies the change before the frames are drawn.
                        PhotoMap.Force = mode == "off" ? 0 : 2;
                        PhotoMap.TestGrade = mode == "raw" ? 0 : -1;
                        PhotoMap.RefreshLook();
                        // The map is reopened on each of the 14 frames, 3.5 s in all, so the view
                        // stays pinned while the chunks load.
                        for (int i = 0; i < 14; i++)
                        {
                            PhotoMapTest.Open(mm, p, spots[v], zooms[v]);
                            yield return new WaitForSecondsRealtime(0.25f);
                        }

                        string shot = Path.Combine(Out, "photobase_" + (ShotTag.Length > 0 ? ShotTag + "_" : "")
                            + views[v] + "_" + mode + ".png");
                        // ScreenCapture.CaptureScreenshot writes its file at the end of the frame.
                        // Deleting the old file first means any file found there afterwards
                        // belongs to this capture.
                        if (File.Exists(shot))
                        {
                            File.Delete(shot);
                        }

                        PhotoMapTest.Open(mm, p, spots[v], zooms[v]);
                        ScreenCapture.CaptureScreenshot(shot);
                        // Drawn is read in the same frame as the capture, so the count matches
                        // what the screenshot shows.
                        int drawn = big.Drawn;
                        // The extra frames let the screenshot be written before the next mode
                        // changes the picture.
                        for (int i = 0; i < 4; i++)
                        {
                            PhotoMapTest.Open(mm, p, spots[v], zooms[v]);
                            yield return new WaitForSecondsRealtime(0.25f);
                        }

                        Vector2 s0 = ScreenOf(mm, mm.m_mapImageLarge, areaMin);
                        Vector2 s1 = ScreenOf(mm, mm.m_mapImageLarge, areaMax);
                        log("photobase: " + shot + " - big map at " + big.MPerPx.ToString("0.00") + " m/px, photo layer "
                            + mode + ", " + drawn + " chunks drawn; photographed 5 x 5 zones = screen rect "
                            + s0.x.ToString("0") + "," + s0.y.ToString("0") + " - " + s1.x.ToString("0") + ","
                            + s1.y.ToString("0") + " (px, origin bottom-left), screen " + Screen.width + " x " + Screen.height);
                        // The "raw" mode gets no check and is only kept as a screenshot.
                        if (mode == "off")
                        {
                            check("photobase." + views[v] + "_off", drawn == 0, "photo layer off: " + drawn + " chunks drawn (want 0)");
                        }
                        else if (mode == "on")
                        {
                            check("photobase." + views[v] + "_on", drawn > 0, "photo layer on: " + drawn + " chunks drawn (want > 0)");
                        }
                    }
                }

                PhotoMap.TestGrade = -1;
                PhotoMap.RefreshLook();
                PhotoMap.Force = 2;
                // Two seconds at 0.5 m/px with grading restored let the chunks at the east edge be
                // built before their alpha is read.
                for (int i = 0; i < 8; i++)
                {
                    PhotoMapTest.Open(mm, p, center, 0.5f);
                    yield return new WaitForSecondsRealtime(0.25f);
                }

                // the east edge of the photographed area: 1 m inside it the photo is feathered out, 20 m inside it is opaque
                Vector3 edge = ZoneSystem.GetZonePos(new Vector2s(cz.x + 2, cz.y)) + new Vector3(31f, 0f, 0f);
                Vector3 inside = edge - new Vector3(20f, 0f, 0f);
                PhotoChunk edgeChunk;
                PhotoChunk insideChunk;
                PhotoMap.s_chunks.TryGetValue(PhotoMap.ChunkKeyOf(cz.x + 2, cz.y), out edgeChunk);
                PhotoMap.s_chunks.TryGetValue(PhotoMap.ChunkKeyOf(ZoneSystem.GetZone(inside).x, cz.y), out insideChunk);
                // Pixel index = metres from the chunk's corner × width / 256, treating a chunk as
                // 256 m across. -1 means the chunk or its texture was missing. The cast to Color32
                // gives alpha on 0..255.
                int edgeAlpha = edgeChunk == null || edgeChunk.Tex == null
                    ? -1
                    : ((Color32)edgeChunk.Tex.GetPixel(
                        Mathf.FloorToInt((edge.x - edgeChunk.XMin) * edgeChunk.Tex.width / 256f),
                        Mathf.FloorToInt((edge.z - edgeChunk.ZMin) * edgeChunk.Tex.width / 256f))).a;
                int insideAlpha = insideChunk == null || insideChunk.Tex == null
                    ? -1
                    : ((Color32)insideChunk.Tex.GetPixel(
                        Mathf.FloorToInt((inside.x - insideChunk.XMin) * insideChunk.Tex.width / 256f),
                        Mathf.FloorToInt((inside.z - insideChunk.ZMin) * insideChunk.Tex.width / 256f))).a;
                // The zone just east of the area must have no photo, otherwise the point would not
                // lie at an edge of the photographed area.
                bool noEast = !PhotoMap.s_tiles.ContainsKey(PhotoMap.Key(cz.x + 3, cz.y));
                check("photobase.feathered", noEast && edgeAlpha >= 0 && edgeAlpha < 100 && insideAlpha > 240,
                    "east edge of the photographed area (zone " + (cz.x + 3) + "," + cz.y + " has no photo: " + noEast
                    + "): alpha 1 m inside the edge " + edgeAlpha + " (want < 100), 20 m inside " + insideAlpha
                    + " (want > 240), feather_m " + PhotoMap.FeatherM());
            }
            finally
            {
                // The test overrides go back to -1, which the code uses as "no override", and
                // RefreshLook applies the restored look.
                SelvaVo.AutoTest.KeepMap = false;
                PhotoMap.Force = prevForce;
                PhotoMap.TestGrade = -1;
                PhotoMap.TestMaxAge = -1f;
                PhotoMap.TestInterval = -1f;
                PhotoMap.TestSettle = -1f;
                PhotoMap.RefreshLook();
                MapItem.TestOptIn = prevTestOptIn;
                MapItem.InvalidateCache();
                // The zoom and mode are put back inside a try with an empty catch, so a failure
                // there cannot stop the restore steps that follow.
                try
                {
                    f_largeZoom.SetValue(mm, prevZoomL);
                    mm.SetMapMode(Minimap.MapMode.Small);
                }
                catch (Exception)
                {
                }

                // The player is moved back only after travelling more than 60 m, so a short move
                // is left as it is.
                if (p != null && Utils.DistanceXZ(player0, p.transform.position) > 60f)
                {
                    p.TeleportTo(player0 + Vector3.up, p.transform.rotation, true);
                }
            }
        }

        /// <summary>
        /// The photo cycle of one zone: a rock of the world or an object put in by the test is
        /// photographed, stored by the server, downloaded again, destroyed and re-photographed
        /// by the change rule; then the season rule, unexplored zones, the zoom range, the
        /// corner minimap and the capture cost.
        /// </summary>
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check,
            Action<string, string> skip)
        {
            Player p = Player.m_localPlayer;
            Minimap mm = Minimap.instance;
            if (p == null || mm == null || ZoneSystem.instance == null || ZDOMan.instance == null
                || !PhotoMap.HasGraphics || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                skip("photomap", "needs a local world (this PC is the server), a local player, the minimap and graphics");
                yield break;
            }

            if (f_offset == null || f_largeZoom == null || m_explore == null || f_fog == null)
            {
                check("photomap.reflection", false,
                    "Minimap m_mapOffset / m_largeZoom / m_fogTexture / Explore(Vector3, float) not found");
                yield break;
            }

            // TarMap.Force is saved here and put back in the finally block along with the other
            // statics.
            int prevForce = PhotoMap.Force;
            int prevTestOptIn = MapItem.TestOptIn;
            int prevTarForce = TarMap.Force;
            object prevZoomL = f_largeZoom.GetValue(mm);
            // prevZoomS stays null when the small-zoom field was not found, and the finally block
            // then skips restoring it.
            object prevZoomS = f_smallZoom != null ? f_smallZoom.GetValue(mm) : null;
            Vector3 player0 = p.transform.position;
            // Declared outside the try so the finally block can undo whatever the run got as far
            // as doing.
            Target target = null;
            bool createdAtSite = false;
            PhotoTile createdTile = null;
            try
            {
                // keep the extra zones on this PC and switch the object map off
                SelvaVo.AutoTest.KeepMap = true;
                MapItem.TestOptIn = 0;
                MapItem.InvalidateCache();
                {
                    // The fallbacks false and -1 come back when the [photo_map] section is missing
                    // or unparsed, and the check turns that into a visible failure.
                    bool want = BalanceExtra.Flag("photo_map", "enabled", false);
                    float wantPeriod = BalanceExtra.Num("photo_map", "capture_interval_s", -1f);
                    float wantHide = BalanceExtra.Num("photo_map", "hide_m_per_px", -1f);
                    check("photomap.settings", want && wantPeriod > 0f && wantHide > 0f,
                        "[photo_map] from the balance file: enabled " + want + ", capture_interval_s " + wantPeriod
                        + ", hide_m_per_px " + wantHide + " (fallbacks false / -1 = the section is not parsed)");
                }

                // Force 0 starts the "forced off" stage. Photographing is only enabled after the
                // check that nothing happened while it was off.
                PhotoMap.Force = 0;

                // The test needs a rock closer than 150 m: a found one, otherwise one is put in the ground near the player, away from the trees.
                target = FindRock(player0);
                if (target == null)
                {
                    // Takes the first prefab in the list that exists. If none exists, a floor slab
                    // stands in for the rock.
                    GameObject rockPrefab = null;
                    foreach (string nm in new[] { "rock4_coast", "rock1_mountain", "Rock_4", "rock4_forest", "Rock_3" })
                    {
                        rockPrefab = ZNetScene.instance.GetPrefab(nm);
                        if (rockPrefab != null)
                        {
                            break;
                        }
                    }

                    GameObject floor = ZNetScene.instance.GetPrefab("wood_floor");
                    if (floor == null)
                    {
                        floor = ZNetScene.instance.GetPrefab("stone_floor_2x2");
                    }

                    // A floor prefab is required even when a rock prefab was found, so a missing
                    // floor ends the run at this check.
                    if (floor == null)
                    {
                        check("photomap.site", false, "no rock within 150 m and no wood_floor / stone_floor_2x2 prefab");
                        yield break;
                    }

                    // Default spot 10 m along +z, used if the spiral finds nothing.
                    Vector3 at = player0 + new Vector3(0f, 0f, 10f);
                    var trees2 = new List<Vector3>();
                    foreach (TreeBase t in UnityEngine.Object.FindObjectsOfType<TreeBase>())
                    {
                        if (t != null)
                        {
                            trees2.Add(t.transform.position);
                        }
                    }

                    // Spiral search: the angle is a × 0.7 rad and the radius 10 + 2a m, reaching
                    // 128 m at a = 59. For example, a = 5 tries 20 m out at 3.5 rad.
                    for (int a = 0; a < 60; a++)
                    {
                        Vector3 cand = player0 + new Vector3(
                            Mathf.Cos(a * 0.7f) * (10f + (a * 2f)), 0f,
                            Mathf.Sin(a * 0.7f) * (10f + (a * 2f)));
                        bool near = false;
                        foreach (Vector3 t in trees2)
                        {
                            if (Utils.DistanceXZ(t, cand) < 12f)
                            {
                                near = true;
                                break;
                            }
                        }

                        Vector3 cz = ZoneSystem.GetZonePos(ZoneSystem.GetZone(cand));
                        // A candidate must be at least 12 m from every tree and within 24 m of its
                        // zone centre on both axes, leaving at least 8 m to the zone's edge.
                        if (!near && Mathf.Abs(cand.x - cz.x) < 24f && Mathf.Abs(cand.z - cz.z) < 24f)
                        {
                            at = cand;
                            break;
                        }
                    }

                    // The object is placed 0.05 m above the sampled ground height.
                    at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.05f;
                    if (rockPrefab != null)
                    {
                        GameObject placed = UnityEngine.Object.Instantiate(rockPrefab, at, Quaternion.identity);
                        target = new Target();
                        target.Go = placed;
                        target.Nv = placed.GetComponent<ZNetView>();
                        target.Prefab = rockPrefab.name;
                        target.Pos = at;
                        target.Rot = Quaternion.identity;
                        target.Scale = Vector3.one;
                        target.Placed = true;
                    }
                    else
                    {
                        // a flat slab of nine floor pieces, 6 m a side
                        GameObject placed = UnityEngine.Object.Instantiate(floor, at, Quaternion.identity);
                        target = new Target();
                        target.Go = placed;
                        target.Nv = placed.GetComponent<ZNetView>();
                        target.Prefab = floor.name;
                        target.Pos = at;
                        target.Rot = Quaternion.identity;
                        target.Scale = Vector3.one;
                        target.Placed = true;
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            for (int dz = -1; dz <= 1; dz++)
                            {
                                if (dx == 0 && dz == 0)
                                {
                                    continue;
                                }

                                Vector3 e = at + new Vector3(dx * 2f, 0f, dz * 2f);
                                e.y = ZoneSystem.instance.GetGroundHeight(e) + 0.05f;
                                // The eight surrounding pieces are kept in Extra so that both the
                                // destroy step and the finally block can remove them.
                                target.Extra.Add(UnityEngine.Object.Instantiate(floor, e, Quaternion.identity));
                            }
                        }
                    }

                    // let the world and the colliders settle
                    for (int a = 0; a < 6; a++)
                    {
                        yield return new WaitForSecondsRealtime(0.25f);
                    }

                    // A spawned rock uses its measured renderer bounds, or a 4 × 2 × 4 m box when
                    // it has none. The floor slab uses a fixed 6 × 6 m outline, 0.3 m high.
                    target.B = rockPrefab != null
                        ? ((target.Go != null ? RockBounds(target.Go) : null) ?? new Bounds(at, new Vector3(4f, 2f, 4f)))
                        : new Bounds(at, new Vector3(6f, 0.3f, 6f));
                }

                // Zone T is taken from the centre of the bounds, the same point FindRock used for
                // its one-zone test.
                Vector2s z0 = ZoneSystem.GetZone(target.B.center);
                Vector3 zonePos = ZoneSystem.GetZonePos(z0);
                log("photomap: test object " + target.Go.name + " (" + (target.Placed ? "put there by the test" : "a rock of the world")
                    + ") at " + target.Pos.ToString("F1") + ", outline " + target.B.size.x.ToString("0.0")
                    + " x " + target.B.size.z.ToString("0.0") + " m, in zone " + z0.x + "," + z0.y
                    + " (" + Utils.DistanceXZ(player0, target.Pos).ToString("0") + " m from the player)");

                // go next to it
                Vector3 go = new Vector3(target.Pos.x + 12f, target.Pos.y + 2f, target.Pos.z - 12f);
                if (Utils.DistanceXZ(p.transform.position, go) > 4f)
                {
                    p.TeleportTo(go, p.transform.rotation, true);
                    for (float t = 0f; t < 30f && p.IsTeleporting(); t += 0.5f)
                    {
                        yield return new WaitForSecondsRealtime(0.5f);
                    }
                }

                m_explore.Invoke(mm, new object[] { target.Pos, 120f });
                ((Texture2D)f_fog.GetValue(mm)).Apply();

                // EnsureStore is called before s_srv.Count is read, so the baseline is taken from
                // the loaded store.
                PhotoMap.ResetClient();
                PhotoMap.TestInterval = 1f;
                PhotoMap.TestSettle = 1f;
                PhotoMap.TestMinGap = 3f;
                PhotoMap.EnsureStore();
                int srv0 = PhotoMap.s_srv.Count;
                int acc0 = PhotoMap.SrvAccepted;

                // forced off: nothing may be photographed, sent, stored or drawn
                for (int i = 0; i < 24; i++)
                {
                    yield return new WaitForSecondsRealtime(0.25f);
                }

                for (int i = 0; i < 8; i++)
                {
                    PhotoMapTest.Open(mm, p, zonePos, 1f);
                    yield return new WaitForSecondsRealtime(0.25f);
                }

                // Every counter must still be zero or unchanged. That proves the off switch holds
                // both while the player stands still and while the big map is open.
                check("photomap.failfirst_off", PhotoMap.Captures == 0 && PhotoMap.UploadsSent == 0
                    && PhotoMap.s_srv.Count == srv0 && PhotoMap.SrvAccepted == acc0
                    && PhotoMap.s_layers[1].Drawn == 0 && PhotoMap.s_tiles.Count == 0,
                    "[photo_map] forced OFF for 8 s: photos " + PhotoMap.Captures + ", uploads " + PhotoMap.UploadsSent
                    + ", server store " + srv0 + " -> " + PhotoMap.s_srv.Count + " photos, accepted "
                    + (PhotoMap.SrvAccepted - acc0) + ", tiles on this PC " + PhotoMap.s_tiles.Count
                    + ", drawn on the big map " + PhotoMap.s_layers[1].Drawn + " (all want 0 / unchanged)");
                mm.SetMapMode(Minimap.MapMode.Small);
                PhotoMap.Force = 1;
                PhotoMap.ResetClient();

                // the index packet arrives a little after the reset - wait up to 6 s
                float waited = 0f;
                // The index reply is polled for up to 6 s. The check then needs the client's index
                // to list as many zones as the server store holds.
                while (PhotoMap.IdxReplies == 0 && waited < 6f)
                {
                    yield return new WaitForSecondsRealtime(0.25f);
                    waited += 0.25f;
                }

                check("photomap.index", PhotoMap.IdxReplies > 0 && PhotoMap.s_index.Count == PhotoMap.s_srv.Count,
                    "index answers " + PhotoMap.IdxReplies + " after " + waited.ToString("0.00")
                    + " s, " + PhotoMap.s_index.Count + " zones known (server store has "
                    + PhotoMap.s_srv.Count + ")");
                waited = 0f;
                // The first capture is left to happen by itself, waiting up to 25 s. The check
                // then needs the zone photographed to lie within Radius() zones of the player's
                // zone on both axes.
                while (PhotoMap.Captures == 0 && waited < 25f)
                {
                    yield return new WaitForSecondsRealtime(0.25f);
                    waited += 0.25f;
                }

                Vector2s pz = ZoneSystem.GetZone(p.transform.position);
                check("photomap.captured_near", PhotoMap.Captures > 0
                    && Mathf.Abs(PhotoMap.LastX - pz.x) <= PhotoMap.Radius()
                    && Mathf.Abs(PhotoMap.LastY - pz.y) <= PhotoMap.Radius(),
                    "first photo by itself after " + waited.ToString("0.0") + " s: zone " + PhotoMap.LastX + "," + PhotoMap.LastY
                    + " (player in " + pz.x + "," + pz.y + ", radius " + PhotoMap.Radius() + "), reason '"
                    + PhotoMap.LastReason + "', " + PhotoMap.LastCaptureMs.ToString("0.00") + " ms on the main thread to render, "
                    + PhotoMap.LastProcMs.ToString("0.00") + " ms to filter + encode, " + PhotoMap.LastBytes + " bytes");

                // ask for zone T, the zone of the test object, directly
                long key = PhotoMap.Key(z0.x, z0.y);
                PhotoZone rec = PhotoMap.ZoneRec(key);
                int ack0 = rec.Count;
                rec.AckCode = -1;
                PhotoMap.TestPrioX = z0.x;
                PhotoMap.TestPrioY = z0.y;
                PhotoMap.HasTestPrio = true;
                waited = 0f;
                while ((rec.Count == ack0 || rec.AckCode < 0) && waited < 30f)
                {
                    yield return new WaitForSecondsRealtime(0.25f);
                    waited += 0.25f;
                }

                yield return new WaitForSecondsRealtime(0.5f);
                PhotoTile tile;
                PhotoSrv srv;
                PhotoMap.s_tiles.TryGetValue(key, out tile);
                PhotoMap.s_srv.TryGetValue(key, out srv);
                // The server store keeps zone T as z{x}_{y}.jpg. The file's size must equal the
                // JPG bytes of the local tile.
                string jpath = Path.Combine(PhotoMap.StoreDir,
                    "z" + z0.x + "_" + z0.y + ".jpg");
                bool file = File.Exists(jpath)
                    && tile != null && new FileInfo(jpath).Length == tile.Jpg.Length;
                // Reason "test" proves the capture came from the priority request, not from the
                // normal cycle. Ack code 0 means stored.
                check("photomap.uploaded_stored", tile != null && tile.Mine && srv != null
                    && srv.Hash == tile.Hash && file && rec.AckCode == 0 && rec.Reason == "test",
                    "zone T " + z0.x + "," + z0.y + " photographed on request after " + waited.ToString("0.0") + " s ("
                    + (tile != null ? tile.Jpg.Length + " bytes" : "none") + "), ack code " + rec.AckCode
                    + " (0 = stored), server entry " + (srv != null ? "rev " + srv.Rev + " hash " + srv.Hash : "none")
                    + ", same hash " + (srv != null && tile != null && srv.Hash == tile.Hash)
                    + ", file " + jpath + " " + (file ? "present, same size" : "MISSING or different"));
                // A yield break here still runs the finally block, so the world and the statics
                // are restored even on an early stop.
                if (tile == null || srv == null)
                {
                    yield break;
                }

                var before = new Color32[256 * 256];
                var test = new Color32[256 * 256];
                // before keeps the first photo's pixels for the repeat comparison.
                PhotoMap.Decode(tile.Jpg, before);

                // the same zone asked for again with nothing changed: the two photos may differ by JPG noise only
                int rt0 = rec.Count;
                rec.AckCode = -1;
                PhotoMap.TestPrioX = z0.x;
                PhotoMap.TestPrioY = z0.y;
                PhotoMap.HasTestPrio = true;
                float rtWaited = 0f;
                while ((rec.Count == rt0 || rec.AckCode < 0) && rtWaited < 20f)
                {
                    yield return new WaitForSecondsRealtime(0.25f);
                    rtWaited += 0.25f;
                }

                yield return new WaitForSecondsRealtime(0.5f);
                PhotoMap.s_tiles.TryGetValue(key, out tile);
                PhotoMap.s_srv.TryGetValue(key, out srv);
                // A failed decode or a missing tile gives 255, the largest mean difference
                // possible, so the check fails.
                float idiff = tile != null && PhotoMap.Decode(tile.Jpg, test)
                    ? Diff(before, test, -100, -100, -100, -100, false, out _)
                    : 255f;
                check("photomap.repeatable", tile != null && srv != null && idiff < 4f,
                    "zone T photographed twice with nothing changed: mean colour difference "
                    + idiff.ToString("0.0") + " of 255 over the whole tile (want < 4; JPG noise included)");
                if (tile == null || srv == null)
                {
                    yield break;
                }

                // the zone's objects at the time of the photo, for the diagnostic lists below
                var zo0 = PhotoMap.ZoneObjects(z0.x, z0.y);
                int stored0 = tile.Hash;
                int sig0 = tile.Sig;
                long rev0 = srv.Rev;
                byte[] origJpg = tile.Jpg;
                var origPx = new Color32[256 * 256];
                PhotoMap.Decode(origJpg, origPx);

                // drop the local photo so the server round trip can be watched from zero (does the server send the missing one to a PC that asks?)
                PhotoMap.ForgetTile(z0.x, z0.y);
                int recv0 = PhotoMap.TilesReceived;
                int serv0 = PhotoMap.SrvServed;
                waited = 0f;
                tile = null;
                while (waited < 12f)
                {
                    PhotoMapTest.Open(mm, p, zonePos, 0.5f);
                    yield return new WaitForSecondsRealtime(0.25f);
                    waited += 0.25f;
                    // Only a tile that is not Mine counts, which proves it came from the server
                    // and was not taken again on this PC.
                    if (PhotoMap.s_tiles.TryGetValue(key, out tile) && !tile.Mine)
                    {
                        break;
                    }

                    tile = null;
                }

                // The downloaded tile must have the uploaded hash, and the server's served counter
                // must have grown.
                check("photomap.served_back", tile != null && tile.Hash == stored0
                    && PhotoMap.SrvServed > serv0,
                    "zone T forgotten on this PC, then downloaded for the open big map after " + waited.ToString("0.00")
                    + " s: " + (tile != null ? tile.Jpg.Length + " bytes, hash " + tile.Hash + " (uploaded " + stored0 + ")" : "not received")
                    + ", tiles received " + (PhotoMap.TilesReceived - recv0)
                    + ", served by the server " + (PhotoMap.SrvServed - serv0));

                // the big map close up over the object: the chunk of zone T, its image and the alpha of its texture there
                for (int i = 0; i < 12; i++)
                {
                    PhotoMapTest.Open(mm, p, target.Pos, 0.5f);
                    yield return new WaitForSecondsRealtime(0.25f);
                }

                PhotoChunk ch;
                PhotoMap.s_chunks.TryGetValue(PhotoMap.ChunkKeyOf(z0.x, z0.y), out ch);
                RawImage mapimg = ch != null ? ch.Img[1] : null;
                bool drawnNow = mapimg != null && PhotoMapTest.Covers(mapimg, target.Pos, mm, mm.m_mapImageLarge);
                // k is texture pixels per metre, with a chunk taken as 256 m across. For example,
                // a 512 px chunk texture gives k = 2, so a point 100 m from XMin lands at pixel
                // 200.
                float k = ch != null && ch.Tex != null ? ch.Tex.width / 256f : 1f;
                int mx = Mathf.FloorToInt((target.Pos.x - (ch != null ? ch.XMin : 0f)) * k);
                int my = Mathf.FloorToInt((target.Pos.z - (ch != null ? ch.ZMin : 0f)) * k);
                Color32 alpha = ch != null && ch.Tex != null
                    ? (Color32)ch.Tex.GetPixel(mx, my)
                    : new Color32(0, 0, 0, 0);
                // Alpha above 200 at the object means the explored fog left the photo there nearly
                // opaque.
                check("photomap.drawn_close", PhotoMap.s_layers[1].Drawn > 0 && drawnNow && alpha.a > 200,
                    "big map at " + PhotoMap.s_layers[1].MPerPx.ToString("0.00") + " m/px: " + PhotoMap.s_layers[1].Drawn
                    + " photo chunks drawn, an image over the rock: " + drawnNow + ", alpha there " + alpha.a
                    + " (explored fog), chunk " + (ch != null ? ch.CX + "," + ch.CY : "none"));
                // The layer's parent must be the big map image itself. In Unity UI a later sibling
                // draws on top, so the pins must come after the photo layer (or sit under another
                // parent) and the other two layers before it.
                Transform comp = PhotoMap.s_layers[1].Root != null ? PhotoMap.s_layers[1].Root.parent : null;
                int iImg = PhotoMap.s_layers[1].Root != null ? PhotoMap.s_layers[1].Root.GetSiblingIndex() : -1;
                Transform tImg = mm.m_pinRootLarge;
                Transform tSk = comp != null ? comp.Find("SatelliteMap") : null;
                Transform tDh = comp != null ? comp.Find("ZalneNexTarMap") : null;
                bool upImg = tImg != null && (tImg.parent != comp || tImg.GetSiblingIndex() > iImg);
                bool dnSk = tSk == null || tSk.GetSiblingIndex() < iImg;
                bool dnDh = tDh == null || tDh.GetSiblingIndex() < iImg;
                // Both SatelliteMap and ZalneNexTarMap must exist. Their absence alone would make
                // dnSk and dnDh true.
                check("photomap.order", comp == mm.m_mapImageLarge.transform && upImg && dnSk && dnDh
                    && tSk != null && tDh != null,
                    "children of the big map image [" + (comp != null ? Tree(comp) : "") + "]: photo layer above SatelliteMap " + dnSk
                    + ", above ZalneNexTarMap " + dnDh + ", below the pins " + upImg + " (SatelliteMap "
                    + (tSk != null ? "present" : "ABSENT") + ", tar layer " + (tDh != null ? "present" : "ABSENT") + ")");
                Directory.CreateDirectory(Out);
                string png1 = Path.Combine(Out, "photomap_before.png");
                string png2 = Path.Combine(Out, "photomap_after.png");
                string png3 = Path.Combine(Out, "photomap_side_by_side.png");
                foreach (string f in new[] { png1, png2, png3 })
                {
                    if (File.Exists(f))
                    {
                        File.Delete(f);
                    }
                }

                // The original tile is saved next to the screenshots so the before and after JPGs
                // can be compared by hand.
                File.WriteAllBytes(Path.Combine(Out, "photomap_tile_before.jpg"), origJpg);
                PhotoMapTest.Open(mm, p, target.Pos, 0.5f);
                ScreenCapture.CaptureScreenshot(png1);
                for (int i = 0; i < 4; i++)
                {
                    PhotoMapTest.Open(mm, p, target.Pos, 0.5f);
                    yield return new WaitForSecondsRealtime(0.25f);
                }

                log("photomap: screenshot " + png1 + " (big map at " + PhotoMap.s_layers[1].MPerPx.ToString("0.00")
                    + " m/px, centred on the rock)");
                // map1 snapshots the chunk texture before the destroy, to be compared with map2
                // once the change rule has run.
                Color32[] map1 = ch != null && ch.Tex != null ? ch.Tex.GetPixels32() : null;
                mm.SetMapMode(Minimap.MapMode.Small);

                // the object is destroyed: the change rule has to re-photograph zone T by itself
                int sig4 = PhotoMap.ZoneSig(z0.x, z0.y);
                string goName4 = target.Go.name;
                var zone4Before = PhotoMap.ZoneObjects(z0.x, z0.y);
                log("photomap: zone T objects counted " + zone4Before.Count + "; changed since the photo (before the destroy): "
                    + PhotoMap.DiffObjects(zo0, zone4Before));
                // Ownership is claimed on each object before ZNetScene.Destroy, including the
                // extra floor pieces.
                target.Nv.ClaimOwnership();
                ZNetScene.instance.Destroy(target.Go);
                foreach (GameObject g in target.Extra)
                {
                    if (g != null)
                    {
                        ZNetView nvx = g.GetComponent<ZNetView>();
                        if (nvx != null)
                        {
                            nvx.ClaimOwnership();
                        }

                        ZNetScene.instance.Destroy(g);
                    }
                }

                // From here on the site has been changed. The finally block uses this flag to put
                // a world rock back, or to skip destroying the test's own objects a second time.
                createdAtSite = true;
                yield return new WaitForSecondsRealtime(0.5f);
                int sigAfter = PhotoMap.ZoneSig(z0.x, z0.y);
                log("photomap: zone T objects changed by the destroy: "
                    + PhotoMap.DiffObjects(zone4Before, PhotoMap.ZoneObjects(z0.x, z0.y)));
                log("photomap: " + goName4 + " destroyed; zone signature " + sig4 + " -> " + sigAfter
                    + " (stored with the photo: " + sig0 + ")");
                int ack4 = rec.Count;
                rec.AckCode = -1;
                waited = 0f;
                // The loop waits up to 40 s for a new acknowledgement from a capture the test did
                // not ask for, since HasTestPrio is not set again here.
                while (waited < 40f && (rec.Count <= ack4 || rec.AckCode < 0))
                {
                    yield return new WaitForSecondsRealtime(0.25f);
                    waited += 0.25f;
                }

                yield return new WaitForSecondsRealtime(0.5f);
                PhotoTile tile4;
                // The tile must be Mine and have a new hash, proving this PC took a fresh photo of
                // zone T.
                bool own4 = PhotoMap.s_tiles.TryGetValue(key, out tile4) && tile4.Mine && tile4.Hash != stored0;
                check("photomap.change_detected", sig4 == sig0
                    && sigAfter != sig0 && own4
                    && rec.Reason == "changed" && rec.AckCode == 0,
                    "zone signature before " + sig4 + " (= the photo's " + sig0 + ": " + (sig4 == sig0)
                    + "), after the destroy " + sigAfter + "; zone T re-photographed by itself after "
                    + waited.ToString("0.0") + " s: " + own4 + ", reason '" + rec.Reason
                    + "' (want 'changed'), ack code " + rec.AckCode + ", new hash "
                    + (tile4 != null ? tile4.Hash.ToString() : "-") + " (was " + stored0 + ")");
                PhotoSrv srv4;
                // The server entry must carry a higher revision than rev0 and the new hash, with
                // its signature equal to the zone's signature after the destroy.
                check("photomap.stored_after", PhotoMap.s_srv.TryGetValue(key, out srv4) && tile4 != null
                    && srv4.Hash == tile4.Hash && srv4.Rev > rev0 && srv4.Sig == sigAfter,
                    "server entry for T: " + (srv4 != null
                        ? "rev " + rev0 + " -> " + srv4.Rev + ", hash " + srv4.Hash + ", signature " + srv4.Sig
                        : "none")
                    + " (newest wins)");
                if (tile4 == null)
                {
                    yield break;
                }

                var after = new Color32[256 * 256];
                PhotoMap.Decode(tile4.Jpg, after);
                File.WriteAllBytes(Path.Combine(Out, "photomap_tile_after.jpg"), tile4.Jpg);
                float wx0 = zonePos.x - 32f; // the tile's south-west corner
                float wz0 = zonePos.z - 32f;
                // Pp is 4 tile pixels per metre, so a 64 m zone fills 256 px and a pixel covers
                // 0.25 m². For example, an outline edge 10.3 m east of the south-west corner lands
                // at pixel 41.
                const int Pp = 4;
                int ax0 = Mathf.Clamp(Mathf.FloorToInt((target.B.min.x - wx0) * Pp), 0, 255);
                int ax1 = Mathf.Clamp(Mathf.FloorToInt((target.B.max.x - wx0) * Pp), 0, 255);
                int az0 = Mathf.Clamp(Mathf.FloorToInt((target.B.min.z - wz0) * Pp), 0, 255);
                int az1 = Mathf.Clamp(Mathf.FloorToInt((target.B.max.z - wz0) * Pp), 0, 255);
                float inDiff = Diff(origPx, after, ax0, az0, ax1, az1, true, out int inN);
                // Changed must be read before the second Diff call clears it.
                int inChanged = PhotoMapTest.Changed;
                float outDiff = Diff(origPx, after, ax0, az0, ax1, az1, false, out int outN);
                int outChanged = PhotoMapTest.Changed;
                // 128 px × 0.25 m² = 8 m² changed inside. Outside, outN / 200 allows 0.5 %, for
                // example 300 of 60000 pixels.
                int wantIn = 128; // px
                check("photomap.tile_changed", inChanged >= wantIn && outChanged <= outN / 200,
                    "pixels (0.25 m2 each) changed by more than 25 / 255: " + inChanged + " of " + inN
                    + " inside the rock's outline vs " + outChanged + " of " + outN
                    + " in the rest of the tile (8 px margin left out) (want inside >= " + wantIn
                    + " = 8 m2 and outside <= 0.5 %); mean difference inside " + inDiff.ToString("0.0")
                    + ", outside " + outDiff.ToString("0.0"));
                PhotoMapTest.SideBySide(png3, origPx, after, ax0, az0, ax1, az1);
                // Twelve frames at 0.5 m/px give the chunk time to rebuild its texture from the
                // new tile before map2 is read.
                for (int i = 0; i < 12; i++)
                {
                    PhotoMapTest.Open(mm, p, target.Pos, 0.5f);
                    yield return new WaitForSecondsRealtime(0.25f);
                }

                Color32[] map2 = ch != null && ch.Tex != null ? ch.Tex.GetPixels32() : null;
                float mdiff = 0f;
                int mn = 0;
                int mged = 0;
                int mw = ch != null && ch.Tex != null ? ch.Tex.width : 0;
                float kk = mw / 256f;
                // The comparison runs only when both snapshots are square textures of the same
                // size. Otherwise mged stays 0 and the check fails.
                if (map1 != null && map2 != null && map1.Length == map2.Length && map2.Length == mw * mw)
                {
                    int mx0 = Mathf.FloorToInt((target.B.min.x - ch.XMin) * kk);
                    int mz0 = Mathf.FloorToInt((target.B.min.z - ch.ZMin) * kk);
                    int mx1 = Mathf.FloorToInt((target.B.max.x - ch.XMin) * kk);
                    int mz1 = Mathf.FloorToInt((target.B.max.z - ch.ZMin) * kk);
                    double sum = 0;
                    for (int y = Mathf.Max(0, mz0); y <= Mathf.Min(mw - 1, mz1); y++)
                    {
                        for (int x = Mathf.Max(0, mx0); x <= Mathf.Min(mw - 1, mx1); x++)
                        {
                            Color32 ca = map1[(y * mw) + x];
                            Color32 cb = map2[(y * mw) + x];
                            double d = (Mathf.Abs(ca.r - cb.r) + Mathf.Abs(ca.g - cb.g) + Mathf.Abs(ca.b - cb.b)) / 3.0;
                            sum += d;
                            if (d > 25.0)
                            {
                                mged++;
                            }

                            mn++;
                        }
                    }

                    mdiff = mn > 0 ? (float)(sum / mn) : 0f;
                }

                // The threshold is 8 m² in chunk-texture pixels (kk² per m²), but at least 4. kk =
                // 1 gives 8 px, and kk = 0.5 gives 2, which is raised to 4.
                check("photomap.map_changed", mged >= Mathf.Max(4, Mathf.RoundToInt(8f * kk * kk)) && PhotoMap.s_layers[1].Drawn > 0,
                    "the big map's own picture at the rock (chunk texture, " + mn + " px in the outline): "
                    + mged + " px changed by more than 25 / 255 (want >= 8), mean difference "
                    + mdiff.ToString("0.0") + ", chunks drawn " + PhotoMap.s_layers[1].Drawn);
                PhotoMapTest.Open(mm, p, target.Pos, 0.5f);
                ScreenCapture.CaptureScreenshot(png2);
                for (int i = 0; i < 4; i++)
                {
                    PhotoMapTest.Open(mm, p, target.Pos, 0.5f);
                    yield return new WaitForSecondsRealtime(0.25f);
                }

                log("photomap: screenshots " + png1 + " / " + png2 + ", side by side (tile x6, red = the rock's outline) " + png3);

                // Season rule: zone T's photo carries the season it was taken in, and with the season forced to the next one zones are re-photographed by themselves with reason 'season'.
                int curSeason = PhotoMap.CurrentSeason();
                PhotoMap.s_srv.TryGetValue(key, out PhotoSrv srvT);
                log("photomap: current season " + PhotoMap.SeasonName(curSeason) + " (" + curSeason
                    + "); zone T's stored photo season " + (srvT != null ? PhotoMap.SeasonName(srvT.Season) : "-"));
                // Season 0 means none was found. Otherwise seasons are numbered 1..4.
                if (curSeason == 0)
                {
                    skip("photomap.season", "Seasons not found or not active: the season rule is off");
                }
                else
                {
                    // Moves to the next season in the cycle 1→2→3→4→1. For example, 4 gives (4 %
                    // 4) + 1 = 1.
                    int nextSeason = ((curSeason) % 4) + 1;
                    int sc0 = PhotoMap.SeasonCaptures;
                    PhotoMap.TestSeason = nextSeason;
                    waited = 0f;
                    while (PhotoMap.SeasonCaptures == sc0 && waited < 20f)
                    {
                        yield return new WaitForSecondsRealtime(0.25f);
                        waited += 0.25f;
                    }

                    yield return new WaitForSecondsRealtime(0.5f);
                    // Season captures must have grown, and the server entry of the last zone
                    // re-photographed for the season must carry the forced season.
                    bool reSeason = PhotoMap.SeasonCaptures > sc0
                        && PhotoMap.s_srv.TryGetValue(PhotoMap.Key(PhotoMap.LastSeasonX, PhotoMap.LastSeasonY), out PhotoSrv srvS)
                        && srvS.Season == nextSeason;
                    // TestSeason goes back to -1 before the check, so a failed check does not
                    // leave the season forced.
                    PhotoMap.TestSeason = -1;
                    check("photomap.season", srvT != null && srvT.Season == curSeason && reSeason,
                        "zone T's photo carries the season it was taken in (" + (srvT != null ? PhotoMap.SeasonName(srvT.Season) : "-")
                        + " = " + PhotoMap.SeasonName(curSeason) + "); with the season forced to " + PhotoMap.SeasonName(nextSeason) + ", "
                        + (PhotoMap.SeasonCaptures - sc0) + " zone(s) re-photographed by themselves with reason 'season' after " + waited.ToString("0.0")
                        + " s, stored with that season: " + reSeason);
                }

                PhotoMap.View(mm);

                // Unexplored side: a photo at a zone nobody has explored is not drawn on this PC
                int fx = 0;
                int fy = 0;
                bool splaced = false;
                // Rings run from 30 to 114 zones out, in steps of 7. a = 0..7 picks offsets of -d,
                // 0 or +d on each axis, with a = 4 (the centre) skipped, so seven directions are
                // tried. For example, z0 = (2,-1), d = 30, a = 0 tries (-28,-31).
                for (int d = 30; d < 120 && !splaced; d += 7)
                {
                    for (int a = 0; a < 8 && !splaced; a++)
                    {
                        int cx = z0.x + (((a % 3) - 1) * d);
                        int cy = z0.y + (((a / 3) - 1) * d);
                        if (a == 4)
                        {
                            continue;
                        }

                        bool empty = true;
                        for (int qy = 0; qy < 4 && empty; qy++)
                        {
                            for (int qx = 0; qx < 4 && empty; qx++)
                            {
                                // A zone counts as unexplored only when ExpAt is 0 or below at 4 ×
                                // 4 points from both starts: cx and cy rounded toward zero to a
                                // multiple of 4 (C# % keeps the sign), and cx and cy themselves.
                                // Coordinates are zone × 64 m.
                                empty = PhotoMap.ExpAt(((cx - (cx % 4)) + qx) * 64f, ((cy - (cy % 4)) + qy) * 64f) <= 0f
                                    && PhotoMap.ExpAt((cx + qx) * 64f, (cy + qy) * 64f) <= 0f;
                            }
                        }

                        if (empty)
                        {
                            fx = cx;
                            fy = cy;
                            splaced = true;
                        }
                    }
                }

                if (splaced)
                {
                    // The fake tile reuses the original JPG and hash and is marked as not Mine, as
                    // if it came from the server. It is held in createdTile so the finally block
                    // can forget it if the run stops early.
                    createdTile = new PhotoTile();
                    createdTile.X = fx;
                    createdTile.Y = fy;
                    createdTile.Jpg = origJpg;
                    createdTile.Hash = stored0;
                    createdTile.Mine = false;
                    PhotoMap.PutTestTile(createdTile);
                    Vector3 far = ZoneSystem.GetZonePos(new Vector2s(fx, fy));
                    for (int i = 0; i < 8; i++)
                    {
                        PhotoMapTest.Open(mm, p, far, 1f);
                        yield return new WaitForSecondsRealtime(0.25f);
                    }

                    PhotoMap.s_chunks.TryGetValue(PhotoMap.ChunkKeyOf(fx, fy), out PhotoChunk fc);
                    bool drawnF = fc != null && fc.Img[1] != null && fc.Img[1].gameObject.activeInHierarchy;
                    // The chunk's explored signature must be 0 and its big-map image inactive, so
                    // the photo stays hidden over fog.
                    check("photomap.unexplored_hidden", fc != null && fc.Sig == 0 && !drawnF,
                        "a photo put on this PC at unexplored zone " + fx + "," + fy + ": its chunk's explored signature "
                        + (fc != null ? fc.Sig.ToString() : "-") + " (want 0), drawn " + drawnF + " (want False)");
                    PhotoMap.ForgetTile(fx, fy);
                    // createdTile is cleared after ForgetTile, so the finally block does not
                    // forget the tile a second time.
                    createdTile = null;
                }
                else
                {
                    skip("photomap.unexplored_hidden", "no unexplored zone found 30-120 zones away");
                }

                // Zoom range: chunks are drawn at 12 m/px, none at 24 m/px (above hide_m_per_px)
                {
                    // 12 m/px must still draw chunks, while 24 m/px must draw none. Each scale
                    // gets 2 s to settle.
                    for (int i = 0; i < 8; i++)
                    {
                        PhotoMapTest.Open(mm, p, target.Pos, 12f);
                        yield return new WaitForSecondsRealtime(0.25f);
                    }

                    int inDrawn = PhotoMap.s_layers[1].Drawn;
                    float inMpp = PhotoMap.s_layers[1].MPerPx;
                    for (int i = 0; i < 8; i++)
                    {
                        PhotoMapTest.Open(mm, p, target.Pos, 24f);
                        yield return new WaitForSecondsRealtime(0.25f);
                    }

                    check("photomap.zoom_range", inDrawn > 0 && PhotoMap.s_layers[1].Drawn == 0,
                        "at " + inMpp.ToString("0.0") + " m/px " + inDrawn + " chunks drawn (want > 0, mipmapped); at "
                        + PhotoMap.s_layers[1].MPerPx.ToString("0.0") + " m/px " + PhotoMap.s_layers[1].Drawn
                        + " (want 0, hide_m_per_px " + PhotoMap.HideMPerPx() + ")");
                    mm.SetMapMode(Minimap.MapMode.Small);
                    // KeepMap is released before switching to the corner minimap. Small mode is
                    // set again on each of the 12 frames in case something switches it back.
                    SelvaVo.AutoTest.KeepMap = false;
                    for (int i = 0; i < 12; i++)
                    {
                        if (mm.m_mode != Minimap.MapMode.Small)
                        {
                            mm.SetMapMode(Minimap.MapMode.Small);
                        }

                        yield return new WaitForSecondsRealtime(0.25f);
                    }

                    // the corner minimap: its own photo layer covers the rock's spot
                    PhotoMap.Layer small = PhotoMap.s_layers[0];
                    // Coverage uses layer 0's image of zone T's chunk against the small map image,
                    // the same test as on the big map.
                    bool covered = ch != null && PhotoMapTest.Covers(ch.Img[0], target.Pos, mm, mm.m_mapImageSmall);
                    check("photomap.minimap", small.Drawn > 0 && covered,
                        "corner minimap at " + small.MPerPx.ToString("0.00") + " m/px: " + small.Drawn
                        + " chunks drawn, the rock's spot covered " + covered);
                    string miniShot = Path.Combine(Out, "photomap_minimap.png");
                    if (File.Exists(miniShot))
                    {
                        File.Delete(miniShot);
                    }

                    ScreenCapture.CaptureScreenshot(miniShot);
                    // The one-second wait lets the end-of-frame screenshot be written before the
                    // file name is logged.
                    yield return new WaitForSecondsRealtime(1f);
                    log("photomap: screenshot " + miniShot);

                    // the cost of the photos taken during the test
                    int shots = PhotoMap.Captures;
                    // Each average falls back to 0 when its count is zero, to avoid dividing by
                    // zero.
                    double capAvg = shots > 0 ? PhotoMap.CaptureMsSum / shots : 0d;
                    double procAvg = shots > 0 ? PhotoMap.ProcMsSum / shots : 0d;
                    double bytesAvg = shots > 0 ? (double)PhotoMap.BytesSum / (double)shots : 0d;
                    double frameCapAvg = PhotoMap.FramesCap > 0 ? PhotoMap.FrameCapSum / PhotoMap.FramesCap : 0d;
                    double frameOtherAvg = PhotoMap.FramesOther > 0 ? PhotoMap.FrameOtherSum / PhotoMap.FramesOther : 0d;
                    // 1 km² is 1,000,000 m², and 1,000,000 / (64 × 64) ≈ 244.14 zones, which turns
                    // the average tile size into KB per km².
                    log("photomap: " + shots + " photos; render on the main thread avg " + capAvg.ToString("0.00")
                        + " ms, max " + PhotoMap.CaptureMsMax.ToString("0.00") + " ms; filter + JPG avg " + procAvg.ToString("0.00")
                        + " ms; frame with a photo avg " + frameCapAvg.ToString("0.0") + " ms (max " + PhotoMap.FrameCapMax.ToString("0.0")
                        + ") vs other frames " + frameOtherAvg.ToString("0.0") + " ms over " + PhotoMap.FramesOther
                        + " frames; tiles " + PhotoMap.BytesMin + " / " + bytesAvg.ToString("0") + " / " + PhotoMap.BytesMax
                        + " bytes (min / avg / max); hillshade: heights "
                        + (shots > 0 ? PhotoMap.HeightMsSum / shots : 0d).ToString("0.00") + " ms + shading "
                        + (shots > 0 ? PhotoMap.ShadeMsSum / shots : 0d).ToString("0.00")
                        + " ms per photo; 1 km2 = 244 zones = " + (bytesAvg * 244.14 / 1024d).ToString("0")
                        + " KB on the server; chunk builds " + PhotoMap.ChunkBuilds + " avg "
                        + (PhotoMap.ChunkBuilds > 0 ? PhotoMap.ChunkBuildMsSum / PhotoMap.ChunkBuilds : 0d).ToString("0.00")
                        + " ms; store " + PhotoMap.s_srv.Count + " photos, " + (PhotoMap.StoreBytes / 1024L) + " KB at "
                        + PhotoMap.StoreDir);
                    // At least two photos are needed, because the first capture and the
                    // change-rule capture are expected.
                    check("photomap.cost", shots >= 2 && capAvg < 25d && PhotoMap.BytesMax <= PhotoMap.MaxTileBytes(),
                        shots + " photos, main-thread render avg " + capAvg.ToString("0.00") + " ms (want < 25), tile max "
                        + PhotoMap.BytesMax + " bytes (limit " + PhotoMap.MaxTileBytes() + ")");
                }
            }
            finally
            {
                SelvaVo.AutoTest.KeepMap = false;
                // The priority request and the timing overrides go back to their off values first,
                // whatever point the run reached.
                PhotoMap.HasTestPrio = false;
                PhotoMap.TestInterval = -1f;
                PhotoMap.TestSettle = -1f;
                PhotoMap.TestMinGap = -1f;
                if (createdTile != null)
                {
                    PhotoMap.ForgetTile(createdTile.X, createdTile.Y);
                }

                // A world rock is spawned again only if it was destroyed (createdAtSite), came
                // from the world (not Placed) and had a known prefab name. Its scale is set
                // through the ZNetView only when it differs from one.
                if (target != null && createdAtSite && !target.Placed && target.Prefab != null
                    && ZNetScene.instance != null)
                {
                    try
                    {
                        GameObject prefab = ZNetScene.instance.GetPrefab(target.Prefab);
                        GameObject back = UnityEngine.Object.Instantiate(prefab, target.Pos, target.Rot);
                        ZNetView bnv = back.GetComponent<ZNetView>();
                        if (bnv != null && target.Scale != Vector3.one)
                        {
                            bnv.SetLocalScale(target.Scale);
                        }

                        log("photomap: the rock is put back (" + target.Prefab + " at " + target.Pos.ToString("F1") + ")");
                    }
                    catch (Exception e)
                    {
                        log("photomap: could not put the rock back: " + e.Message);
                    }
                }
                else if (target != null && target.Placed && !createdAtSite)
                {
                    // the test's own objects when the test ended before destroying them
                    try
                    {
                        // The test's own objects are removed only when the run ended before the
                        // destroy step. Test objects already destroyed fall through both branches.
                        var own = new List<GameObject>(target.Extra);
                        own.Add(target.Go);
                        foreach (GameObject g in own)
                        {
                            if (g != null)
                            {
                                ZNetView nv = g.GetComponent<ZNetView>();
                                if (nv != null)
                                {
                                    nv.ClaimOwnership();
                                }

                                ZNetScene.instance.Destroy(g);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // The statics are restored after the world cleanup. The zoom values and mode sit
                // in a try with an empty catch, so a failure there does not prevent the teleport
                // back.
                PhotoMap.Force = prevForce;
                TarMap.Force = prevTarForce;
                MapItem.TestOptIn = prevTestOptIn;
                MapItem.InvalidateCache();
                try
                {
                    f_largeZoom.SetValue(mm, prevZoomL);
                    if (prevZoomS != null)
                    {
                        f_smallZoom.SetValue(mm, prevZoomS);
                    }

                    mm.SetMapMode(Minimap.MapMode.Small);
                }
                catch (Exception)
                {
                }

                // As in RunBase, the player is moved back only after travelling more than 60 m,
                // and is placed 1 m above the starting point.
                if (p != null && Utils.DistanceXZ(player0, p.transform.position) > 60f)
                {
                    p.TeleportTo(player0 + Vector3.up, p.transform.rotation, true);
                }
            }
        }

        // ReSharper enable InconsistentNaming
    }
}
