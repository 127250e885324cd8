/*
 * Keeps a list of tar pits on each client and draws them as a layer over the corner minimap and
 * the big map. The server builds the list once from TarPit location instances. Each pit takes the
 * depth grid saved with a nearby tar liquid object, or else becomes a round pool, and the list
 * goes deflated to whichever peer asks. Clients ask every 30 seconds from the minimap's per-frame
 * tick. Tar liquid volumes loaded near the player are tracked through their Awake and OnDestroy
 * hooks, and their live shape overrides any pit within 3 m. Each pit's wet grid becomes a small
 * texture, shown only where the map is explored and zoomed in far enough.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using HarmonyLib;
using BepInEx;
using PrireTo;
using UnityEngine;
using UnityEngine.UI;

namespace CalvaTec
{
    // -------------------------------------------------------------------------
    // Game_Start_TarMap - resets the client store on world entry and registers RPCs.
    // -------------------------------------------------------------------------
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class Game_Start_TarMap
    {
        private static void Postfix()
        {
            try
            {
                // Reset comes before registering, so pits and images from a previous world are
                // dropped and the timers are zero, which makes the first Tick ask at once.
                TarMap.ResetClient();
                TarMap.RegisterRpc();
            }
            catch (Exception e) { PrireTo.Quiet.Once("TarMap: register", e); }
        }
    }

    // -------------------------------------------------------------------------
    // LiquidVolume_Awake_TarMap - picks up liquid volumes as they're built.
    // -------------------------------------------------------------------------
    [HarmonyPatch(typeof(LiquidVolume), "Awake")]
    internal static class LiquidVolume_Awake_TarMap
    {
        private static void Postfix(LiquidVolume __instance)
        {
            try { TarMap.OnVolumeAwake(__instance); }
            catch (Exception e) { PrireTo.Quiet.Once("TarMap: volume awake", e); }
        }
    }

    // -------------------------------------------------------------------------
    // LiquidVolume_OnDestroy_TarMap - prunes destroyed volumes out of the tracked lists.
    // -------------------------------------------------------------------------
    [HarmonyPatch(typeof(LiquidVolume), "OnDestroy")]
    internal static class LiquidVolume_OnDestroy_TarMap
    {
        /// <summary>
        /// Runs as a prefix, so the volume is unlinked while its object still exists; the pit it
        /// shaped stays listed with its last live shape until a server reply replaces it.
        /// </summary>
        private static void Prefix(LiquidVolume __instance)
        {
            try { TarMap.OnVolumeDestroy(__instance); }
            catch (Exception e) { PrireTo.Quiet.Once("TarMap: volume destroy", e); }
        }
    }

    // -------------------------------------------------------------------------
    // Minimap_Update_TarMap - the once-per-frame driver.
    // -------------------------------------------------------------------------
    [HarmonyPatch(typeof(Minimap), "Update")]
    internal static class Minimap_Update_TarMap
    {
        private static void Postfix(Minimap __instance)
        {
            try { TarMap.Tick(__instance); }
            catch (Exception e) { PrireTo.Quiet.Once("TarMap: draw", e); }
        }
    }

    // [tar_map]: the server's census of tar pits (TarPit locations, with the shape their tar flowed into once saved),
    // sent to each client by RPC, and drawn as a layer on the corner minimap and the big map.
    internal static class TarMap
    {
        private const string Sec = "tar_map";
        private const string AskRpc = "ZalneNex_TarMapAsk";
        private const string PitsRpc = "ZalneNex_TarMapPits";
        internal const string LayerName = "ZalneNexTarMap";
        private const float AskEvery = 30f;
        /// <summary>
        /// These hashes are matched against a ZDO's prefab and used as the key of its saved byte
        /// array.
        /// </summary>
        private static readonly int s_liquidHash = "TarLiquid".GetStableHashCode();
        private static readonly int s_dataHash = "LiquidData".GetStableHashCode();

        internal static int Force = -1;   // -1 = [tar_map] enabled, 0 = off, 1 = on (self-tests)
        /// <summary>
        /// Force wins while it is 0 or 1; at -1 the tar_map section's "enabled" flag decides,
        /// defaulting to true.
        /// </summary>
        internal static bool Enabled { get { return Force >= 0 ? Force == 1 : BalanceExtra.Flag(Sec, "enabled", true); } }
        internal static bool HasGraphics { get { return SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null; } }
        /// <summary>
        /// A layer hides once one screen pixel covers this many metres or more; the value is
        /// floored at 0.1 and defaults to 8.
        /// </summary>
        internal static float HideMPerPx() { return Mathf.Max(0.1f, BalanceExtra.Num(Sec, "hide_m_per_px", 8f)); }
        /// <summary>
        /// Radius of the round pool built for a pit with no saved shape, clamped to 1..50 m; server
        /// and client each read their own, since pools travel as just a centre.
        /// </summary>
        internal static float StartRadius() { return Mathf.Clamp(BalanceExtra.Num(Sec, "unloaded_radius_m", 6f), 1f, 50f); }

        /// <summary>
        /// Per-view state: the container under the map image, how many pits the last Draw showed,
        /// and the current metres per screen pixel.
        /// </summary>
        internal sealed class Layer
        {
            public RectTransform Root;
            public int Drawn;
            public float MPerPx;
        }

        internal static readonly Layer[] s_layers = { new Layer(), new Layer() };   // 0 = corner minimap, 1 = big map
        internal static readonly List<LiquidVolume> s_volumes = new List<LiquidVolume>();
        internal static readonly List<TarPit> s_pits = new List<TarPit>();
        /// <summary>
        /// Client counters: replies received, plus the pit count and compressed size of the latest
        /// reply.
        /// </summary>
        internal static int Replies, ReplyPits, ReplyBytes;
        /// <summary>
        /// Server counts from the last ServerPits build; SrvRaw is the uncompressed size of the
        /// last Encode.
        /// </summary>
        internal static int SrvFlowed, SrvPools, SrvZdos, SrvLocations, SrvRaw;
        /// <summary>
        /// Server census cache, reused for every ask until DropServerCache clears it.
        /// </summary>
        private static List<TarPit> s_srv;
        /// <summary>
        /// Next realtimeSinceStartup at which Tick asks the server, rereads live volumes and
        /// rereads explored data.
        /// </summary>
        private static float s_askAt, s_liveAt, s_viewAt;
        /// <summary>
        /// Copied by View for ExploredSig: the explored arrays, the map texture size and metres per
        /// texel.
        /// </summary>
        private static bool[] s_explored, s_exploredOthers;
        private static int s_tex;
        private static float s_px;

        internal static void ResetClient()
        {
            foreach (TarPit t in s_pits) DropImages(t);
            s_pits.Clear();
            Replies = 0; ReplyPits = 0; ReplyBytes = 0;
            s_askAt = 0f; s_liveAt = 0f; s_viewAt = 0f;
        }

        internal static void RegisterRpc()
        {
            // Without routed RPC nothing is registered, so this session neither answers asks nor
            // takes replies.
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register(AskRpc, RPC_Ask);
            ZRoutedRpc.instance.Register<byte[]>(PitsRpc, RPC_Pits);
        }

        internal static void OnVolumeAwake(LiquidVolume v)
        {
            // Only tar volumes are kept, each once.
            if (v != null && v.m_liquidType == LiquidType.Tar && !s_volumes.Contains(v)) s_volumes.Add(v);
        }

        internal static void OnVolumeDestroy(LiquidVolume v)
        {
            s_volumes.Remove(v);
            foreach (TarPit t in s_pits) if (t.Live == v) t.Live = null;
        }

        internal static void AskNow()
        {
            if (!Enabled || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), AskRpc);
        }

        private static void RPC_Ask(long sender)
        {
            // Only a server with the layer enabled answers, and the reply goes back to the asker
            // alone.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !Enabled) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, PitsRpc, Encode(ServerPits()));
        }

        private static void RPC_Pits(long sender, byte[] data)
        {
            if (!Enabled || data == null) return;
            Replies++;
            ReplyBytes = data.Length;
            // Pools in the reply are rebuilt with this client's own StartRadius.
            List<TarPit> got = DecodeAnswer(data, StartRadius());
            ReplyPits = got.Count;
            foreach (TarPit t in got)
            {
                TarPit have = Near(s_pits, t.Cx, t.Cz, 3f);
                // A pit loaded here keeps its live shape.
                if (have != null && have.Live != null) continue;
                // A server copy already near this centre is replaced wholesale; its images are
                // destroyed so Draw builds fresh ones.
                if (have != null) { DropImages(have); s_pits.Remove(have); }
                s_pits.Add(t);
            }
        }

        internal static void DropServerCache() { s_srv = null; }

        // Every TarPit location is one pit: the saved shape of the tar liquid at it, else its starting pool.
        internal static List<TarPit> ServerPits()
        {
            // The census is built once; later calls return the same list.
            if (s_srv != null) return s_srv;
            var res = new List<TarPit>();
            SrvFlowed = 0; SrvPools = 0; SrvZdos = 0; SrvLocations = 0;
            var liquids = new List<ZDO>();
            if (ZDOMan.instance != null)
                foreach (ZDO z in ZDOMan.instance.m_objectsByID.Values)
                    if (z != null && z.GetPrefab() == s_liquidHash) liquids.Add(z);
            SrvZdos = liquids.Count;
            float radius = StartRadius();
            if (ZoneSystem.instance != null)
                foreach (ZoneSystem.LocationInstance li in ZoneSystem.instance.m_locationInstances.Values)
                {
                    // Any location whose prefab name starts with TarPit counts, compared
                    // ordinally.
                    if (li.m_location == null || li.m_location.m_prefabName == null || !li.m_location.m_prefabName.StartsWith("TarPit", StringComparison.Ordinal)) continue;
                    SrvLocations++;
                    TarPit pit = null;
                    foreach (ZDO z in liquids)
                    {
                        // The first liquid within 20 m horizontally whose saved data decodes gives
                        // the shape; liquids that fail to decode are passed over.
                        if (Utils.DistanceXZ(z.GetPosition(), li.m_position) > 20f) continue;
                        pit = FromSaved(z);
                        if (pit != null) break;
                    }
                    if (pit != null) SrvFlowed++;
                    else { pit = Pool(li.m_position.x, li.m_position.z, radius); SrvPools++; }
                    res.Add(pit);
                }
            s_srv = res;
            return res;
        }

        private static TarPit Shape(float cx, float cz, int width, float step, Func<int, int, bool> wet)
        {
            // W and H count grid points, one more than the width in cells: width 12 at step 1
            // gives a 13 x 13 mask with its origin at cx - 6, cz - 6.
            var t = new TarPit { Cx = cx, Cz = cz, Step = step, W = width + 1, H = width + 1 };
            t.Ox = cx - width * step * 0.5f;
            t.Oz = cz - width * step * 0.5f;
            t.Mask = new bool[t.W * t.H];
            // The mask is row-major at y * W + x, x stepping from Ox and y from Oz.
            for (int y = 0; y < t.H; y++)
                for (int x = 0; x < t.W; x++) t.Mask[y * t.W + x] = wet(x, y);
            // The hash covers size and mask, so ReadLive can tell whether a live shape changed.
            t.Hash = Hash(t);
            return t;
        }

        // The starting pool of a pit nobody loaded: a round pool of the given radius on a 1 m grid.
        private static TarPit Pool(float cx, float cz, float radius)
        {
            // Radius 6 gives width 12 and centre c = 6; point (6, 0) lies exactly 6 away and is
            // wet, while corner (0, 0) at about 8.5 is dry.
            int width = 2 * Mathf.CeilToInt(radius);
            float c = width * 0.5f;
            TarPit t = Shape(cx, cz, width, 1f, (x, y) => (x - c) * (x - c) + (y - c) * (y - c) <= radius * radius);
            t.Flowed = false;
            return t;
        }

        // The liquid's saved depths: version, width, scale, then (width + 1)^2 depths.
        private static TarPit FromSaved(ZDO z)
        {
            byte[] data = z.GetByteArray(s_dataHash);
            // The 12-byte header is version, width and scale.
            if (data == null || data.Length < 12) return null;
            using (var r = new BinaryReader(new MemoryStream(data)))
            {
                if (r.ReadInt32() != 1) return null;
                int width = r.ReadInt32();
                float scale = r.ReadSingle();
                // Width 16 needs 12 + 4 * 17 * 17 = 1168 bytes; shorter data, a version other than
                // 1, or a width outside 1..256 yields null, so ServerPits tries the next liquid or
                // falls back to a pool.
                if (width <= 0 || width > 256 || data.Length < 12 + 4 * (width + 1) * (width + 1)) return null;
                var depth = new float[(width + 1) * (width + 1)];
                for (int i = 0; i < depth.Length; i++) depth[i] = r.ReadSingle();
                Vector3 p = z.GetPosition();
                // A grid point is tar when its depth exceeds 0.05, the same cut FromLive uses, so
                // saved and live shapes are built by one rule.
                TarPit t = Shape(p.x, p.z, width, scale, (x, y) => depth[y * (width + 1) + x] > 0.05f);
                t.Flowed = true;
                return t;
            }
        }

        private static TarPit FromLive(LiquidVolume v)
        {
            Vector3 p = v.transform.position;
            int w = v.m_width;
            // Samples the volume's current depth at each grid point, centred on its transform.
            TarPit t = Shape(p.x, p.z, w, v.m_scale, (x, y) => v.GetDepth(x, y) > 0.05f);
            t.Flowed = true;
            // The Live link makes RPC_Pits skip this pit and lets ReadLive compare against it.
            t.Live = v;
            return t;
        }

        private static int Hash(TarPit t)
        {
            unchecked
            {
                // FNV-1a over width, height and one value per mask cell; unchecked lets the 32-bit
                // multiply wrap.
                uint h = 2166136261;
                h = (h ^ (uint)t.W) * 16777619;
                h = (h ^ (uint)t.H) * 16777619;
                foreach (bool b in t.Mask) h = (h ^ (b ? 1u : 0u)) * 16777619;
                return (int)h;
            }
        }

        // count; per pit: centre, flowed flag, and for a saved shape its grid and the mask as bits. Deflated.
        internal static byte[] Encode(List<TarPit> pits)
        {
            var raw = new MemoryStream();
            using (var w = new BinaryWriter(raw))
            {
                // The pit count comes first; DecodeAnswer reads the same fields in the same order.
                w.Write(pits.Count);
                foreach (TarPit t in pits)
                {
                    // A pool costs 9 bytes, two floats and false; its shape is rebuilt by the
                    // reader.
                    w.Write(t.Cx); w.Write(t.Cz); w.Write(t.Flowed);
                    if (!t.Flowed) continue;
                    // W - 1 turns grid points back into the width in cells that DecodeAnswer and
                    // Shape expect.
                    w.Write(t.Step); w.Write(t.W - 1);
                    var bits = new byte[(t.Mask.Length + 7) / 8];
                    // Cell i goes to byte i / 8 at bit i % 8, low bit first: 289 cells of a 17 x
                    // 17 mask pack into 37 bytes.
                    for (int i = 0; i < t.Mask.Length; i++) if (t.Mask[i]) bits[i >> 3] |= (byte)(1 << (i & 7));
                    // Written with no length prefix; the reader recomputes the byte count from the
                    // width.
                    w.Write(bits);
                }
            }
            byte[] plain = raw.ToArray();
            SrvRaw = plain.Length;
            var packed = new MemoryStream();
            // The deflate stream is disposed before ToArray so its last block is written;
            // MemoryStream.ToArray still works after close.
            using (var d = new DeflateStream(packed, CompressionMode.Compress)) d.Write(plain, 0, plain.Length);
            return packed.ToArray();
        }

        internal static List<TarPit> DecodeAnswer(byte[] data, float radius)
        {
            var res = new List<TarPit>();
            using (var r = new BinaryReader(new DeflateStream(new MemoryStream(data), CompressionMode.Decompress)))
            {
                int n = r.ReadInt32();
                for (int k = 0; k < n; k++)
                {
                    float cx = r.ReadSingle(), cz = r.ReadSingle();
                    // A false flag means a pool, rebuilt here from the centre and the given
                    // radius.
                    if (!r.ReadBoolean()) { res.Add(Pool(cx, cz, radius)); continue; }
                    float step = r.ReadSingle();
                    int width = r.ReadInt32();
                    byte[] bits = r.ReadBytes(((width + 1) * (width + 1) + 7) / 8);
                    // Unpacks with the same index and bit order Encode used.
                    TarPit t = Shape(cx, cz, width, step, (x, y) => { int i = y * (width + 1) + x; return (bits[i >> 3] & (1 << (i & 7))) != 0; });
                    t.Flowed = true;
                    res.Add(t);
                }
            }
            return res;
        }

        internal static TarPit Near(List<TarPit> pits, float x, float z, float r)
        {
            TarPit best = null;
            // Starts at r and needs a strictly smaller distance, so only pits nearer than r
            // qualify and the closest wins; null when none do.
            float bestD = r;
            foreach (TarPit t in pits)
            {
                float d = Utils.DistanceXZ(new Vector3(t.Cx, 0f, t.Cz), new Vector3(x, 0f, z));
                if (d < bestD) { bestD = d; best = t; }
            }
            return best;
        }

        internal static int WetCount(TarPit t)
        {
            int n = 0;
            // A null pit or mask counts as 0.
            if (t != null && t.Mask != null) foreach (bool b in t.Mask) if (b) n++;
            return n;
        }

        // The map's explored data (this character's and what others shared).
        internal static bool View(Minimap mm)
        {
            if (mm == null) return false;
            // Private minimap fields are read by reflection; m_exploredOthers may be missing.
            s_explored = AccessTools.Field(typeof(Minimap), "m_explored")?.GetValue(mm) as bool[];
            s_exploredOthers = AccessTools.Field(typeof(Minimap), "m_exploredOthers")?.GetValue(mm) as bool[];
            s_tex = mm.m_textureSize;
            s_px = mm.m_pixelSize;
            // False when m_explored is not found; ExploredSig then returns 0 and every pit stays
            // hidden.
            return s_explored != null;
        }

        // A signature of the explored map texels under the pit; 0 = none of it is explored.
        internal static long ExploredSig(TarPit t)
        {
            if (t == null || s_explored == null || s_tex <= 0 || s_px <= 0f) return 0L;
            // World metres to texels: divide by metres per texel and shift by half the texture, so
            // with a 2048 texture and 12 m texels, x = 120 maps to 10 + 1024 = 1034.
            int x0 = Mathf.FloorToInt(t.XMin / s_px + s_tex / 2f), x1 = Mathf.FloorToInt((t.XMin + t.SizeX) / s_px + s_tex / 2f);
            int y0 = Mathf.FloorToInt(t.ZMin / s_px + s_tex / 2f), y1 = Mathf.FloorToInt((t.ZMin + t.SizeZ) / s_px + s_tex / 2f);
            long sig = 0L;
            // The box is clamped to the texture, so pits off the map edge scan fewer texels.
            for (int y = Math.Max(0, y0); y <= Math.Min(s_tex - 1, y1); y++)
                for (int x = Math.Max(0, x0); x <= Math.Min(s_tex - 1, x1); x++)
                {
                    int i = y * s_tex + x;
                    // Each explored texel folds its index plus one into the signature; the + 1
                    // lets texel 0 count too.
                    if (s_explored[i] || (s_exploredOthers != null && i < s_exploredOthers.Length && s_exploredOthers[i])) sig = sig * 31L + i + 1;
                }
            return sig;
        }

        internal static void Tick(Minimap mm)
        {
            if (mm == null) return;
            if (!Enabled)
            {
                // While disabled, both layers are hidden and report 0, and nothing is asked.
                foreach (Layer l in s_layers) { l.Drawn = 0; if (l.Root != null) l.Root.gameObject.SetActive(false); }
                return;
            }
            // Real time keeps the intervals running when game time is scaled or paused.
            float now = Time.realtimeSinceStartup;
            // Asks every 30 s, rereads live volumes every second, and rereads explored data every
            // 2 s.
            if (now >= s_askAt) { s_askAt = now + AskEvery; AskNow(); }
            if (now >= s_liveAt) { s_liveAt = now + 1f; ReadLive(); }
            if (now >= s_viewAt) { s_viewAt = now + 2f; View(mm); }
            // Both views are drawn each frame; the one not in the current mode hides itself in
            // Draw.
            Draw(mm, 0, mm.m_mapImageSmall, mm.m_mode == Minimap.MapMode.Small);
            Draw(mm, 1, mm.m_mapImageLarge, mm.m_mode == Minimap.MapMode.Large);
        }

        // Loaded tar volumes replace the server's copy of their pit with their live shape.
        private static void ReadLive()
        {
            // Unity's null check also drops volumes whose objects were destroyed.
            s_volumes.RemoveAll(v => v == null);
            foreach (LiquidVolume v in s_volumes)
            {
                TarPit live = FromLive(v);
                TarPit have = Near(s_pits, live.Cx, live.Cz, 3f);
                // An unchanged live shape is left alone so its texture and images survive; a new
                // or changed one replaces whatever pit is within 3 m.
                if (have != null && have.Live == v && have.Hash == live.Hash) continue;
                if (have != null) { DropImages(have); s_pits.Remove(have); }
                s_pits.Add(live);
            }
        }

        private static void DropImages(TarPit t)
        {
            // Clears both view slots, corner and big map.
            for (int i = 0; i < t.Img.Length; i++) if (t.Img[i] != null) { UnityEngine.Object.Destroy(t.Img[i].gameObject); t.Img[i] = null; }
        }

        private static void Paint(TarPit t)
        {
            // A one-texel transparent border lets bilinear filtering fade edge cells out instead
            // of clamping them to the image edge.
            int w = t.W + 2, h = t.H + 2;
            // The texture is reused while its size still fits the mask.
            if (t.Tex == null || t.Tex.width != w || t.Tex.height != h)
                t.Tex = new Texture2D(w, h, TextureFormat.RGBA32, false, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            // A new array is all transparent black, so only wet cells get the tar colour.
            var px = new Color32[w * h];
            var tar = new Color32(24, 20, 16, 235);
            for (int y = 0; y < t.H; y++)
                for (int x = 0; x < t.W; x++)
                    if (t.Mask[y * t.W + x]) px[(y + 1) * w + x + 1] = tar;
            t.Tex.SetPixels32(px);
            t.Tex.Apply();
            t.Dirty = false;
        }

        // Between the standard map and the pins of the map image.
        private static RectTransform Root(Layer l, RawImage map)
        {
            // The root is reused while it still sits under this map image; otherwise a new one is
            // built.
            if (l.Root != null && l.Root.parent == map.transform) return l.Root;
            var go = new GameObject(LayerName, typeof(RectTransform));
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(map.transform, false);
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            Transform sat = map.transform.Find("SatelliteMap");
            // Later siblings draw on top, so placing the root right after SatelliteMap puts the
            // tar above the map but under the children after it; without SatelliteMap it goes
            // first, beneath all.
            if (sat != null) rt.SetSiblingIndex(sat.GetSiblingIndex() + 1);
            else rt.SetSiblingIndex(0);
            l.Root = rt;
            return rt;
        }

        private static void Draw(Minimap mm, int which, RawImage map, bool shown)
        {
            Layer l = s_layers[which];
            l.Drawn = 0;
            if (map == null) return;
            RectTransform mr = map.rectTransform;
            Rect r = mr.rect, u = map.uvRect;
            Canvas c = map.canvas;
            float scale = c != null && c.scaleFactor > 0f ? c.scaleFactor : 1f;
            float tex = mm.m_textureSize, px = mm.m_pixelSize;
            // The visible world span over the on-screen width: a uvRect width of 0.1 on a 2048
            // texture of 12 m texels spans 2457.6 m, and over 300 pixels that is about 8.2 m per
            // pixel, at or above the default 8, so the layer hides.
            l.MPerPx = r.width > 0f ? u.width * tex * px / (r.width * scale) : float.MaxValue;
            if (!shown || l.MPerPx >= HideMPerPx())
            {
                if (l.Root != null) l.Root.gameObject.SetActive(false);
                return;
            }
            RectTransform root = Root(l, map);
            root.gameObject.SetActive(true);
            // The root covers the map image's rect, so pit positions can be given relative to its
            // centre.
            root.sizeDelta = new Vector2(r.width, r.height);
            root.anchoredPosition = r.center;
            foreach (TarPit t in s_pits)
            {
                RawImage img = t.Img[which];
                // Unexplored pits only hide their image; it is reused once the area gets explored.
                if (ExploredSig(t) == 0L)
                {
                    if (img != null) img.gameObject.SetActive(false);
                    continue;
                }
                // Textures are painted lazily, the first time a pit is shown or after it is marked
                // dirty.
                if (t.Dirty || t.Tex == null) Paint(t);
                if (img == null)
                {
                    var go = new GameObject("TarPit", typeof(RectTransform));
                    go.transform.SetParent(root, false);
                    img = go.AddComponent<RawImage>();
                    t.Img[which] = img;
                }
                img.texture = t.Tex;
                img.gameObject.SetActive(true);
                RectTransform ir = img.rectTransform;
                ir.anchorMin = new Vector2(0.5f, 0.5f);
                ir.anchorMax = new Vector2(0.5f, 0.5f);
                ir.pivot = new Vector2(0.5f, 0.5f);
                // World metres to the map image's local units through the visible part of the texture.
                float kx = r.width / (u.width * tex * px), ky = r.height / (u.height * tex * px);
                // The pit box's centre as a 0..1 fraction of the whole map texture.
                float fx = ((t.XMin + t.SizeX * 0.5f) / px + tex / 2f) / tex, fy = ((t.ZMin + t.SizeZ * 0.5f) / px + tex / 2f) / tex;
                // Through the uvRect to local units of the map rect; subtracting r.center below
                // makes it relative to the root's centre.
                Vector2 lp = new Vector2(r.xMin + (fx - u.xMin) / u.width * r.width, r.yMin + (fy - u.yMin) / u.height * r.height);
                // The box size in metres times local units per metre.
                ir.sizeDelta = new Vector2(t.SizeX * kx, t.SizeZ * ky);
                ir.anchoredPosition = lp - r.center;
                t.LastShown = Time.time;
                l.Drawn++;
            }
        }
    }
}
