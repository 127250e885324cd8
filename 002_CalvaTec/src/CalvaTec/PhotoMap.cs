/*
 * Builds a shared top-down photo map of the world, one 64 m zone at a time. On a client, Tick runs
 * the client side: it pages the server's photo index, lets Pick choose the most deserving settled
 * zone near the player, and lets Capture render it with a temporary orthographic camera under
 * fixed lighting. Finish then downsamples, hillshades and JPG-encodes the readback and uploads it.
 * The server checks, rate-limits and stores uploads as files plus an append-only index, and
 * answers index pages by revision and tile requests by zone. Held tiles are grouped into 4×4-zone
 * chunks whose textures are rebuilt lazily, with alpha from the explored map and a feather, and
 * are placed on the small and large minimap.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace CalvaTec {
    // =====================================================================
    // PhotoMap
    //
    // Clients photograph the map zones around the player with an
    // orthographic camera looking straight down, under a fixed sun and
    // ambient, and upload each photo as a JPG. The server keeps the photos
    // as files plus an append-only index, and answers index and tile
    // requests. Clients overlay the downloaded tiles on both minimaps, only
    // where the map is explored, with a feathered edge towards zones that
    // have no photo.
    // =====================================================================
    internal static class PhotoMap {
        // ---- settings (every number is an [Extra] key in the photo_map
        //      section, off by default) ---------------------------------
        internal const string Sec = "photo_map";

        // Test seams: only the acceptance test should set these.
        internal static int Force = -1;
        /// <summary>
        /// Each of these replaces its setting only when set: TestInterval and TestMaxAge must be
        /// above 0, while TestMinGap and TestSettle count from 0, so a test can force a zero gap or
        /// zero settle time. TestSeason at 0 or more replaces CurrentSeason, and TestGrade at 0
        /// turns the colour grade off.
        /// </summary>
        internal static float TestInterval = -1f;
        internal static float TestMinGap = -1f;
        internal static float TestSettle = -1f;
        internal static int TestSeason = -1;
        internal static int TestGrade = -1;
        internal static float TestMaxAge = -1f;
        /// <summary>
        /// With HasTestPrio set, Pick gives zone (TestPrioX, TestPrioY) priority 9, above every
        /// other reason; Tick clears the flag as soon as that zone is picked.
        /// </summary>
        internal static bool HasTestPrio;
        internal static int TestPrioX, TestPrioY;

        /// <summary>
        /// Force below 0 defers to the config flag; 0 forces the feature off and 1 or more forces
        /// it on. Tick also reads Force 2 as "on, but never capture".
        /// </summary>
        internal static bool On() {
            return Force >= 0 ? Force >= 1 : PrireTo.BalanceExtra.Flag(Sec, "enabled", false);
        }
        /// <summary>
        /// Reads a number from the section and clamps it, so an out-of-range entry cannot break the
        /// callers. For example, capture_interval_s = 0.1 becomes 0.5.
        /// </summary>
        static float NumC(string k, float def, float lo, float hi) {
            return Mathf.Clamp(PrireTo.BalanceExtra.Num(Sec, k, def), lo, hi);
        }

        internal static float Interval() {
            return TestInterval > 0f ? TestInterval : NumC("capture_interval_s", 5f, 0.5f, 600f);
        }
        /// <summary>
        /// Pick scans a square of this many zones around the player's zone. The 0..2 value is
        /// rounded, so 1 means 3×3 = 9 zones and 2 means 5×5 = 25.
        /// </summary>
        internal static int Radius() {
            return Mathf.RoundToInt(NumC("capture_radius_zones", 1f, 0f, 2f));
        }
        /// <summary>
        /// Returned in seconds. The config is in minutes and is multiplied by 60, so the default 30
        /// gives 1800 s. The test override is already in seconds.
        /// </summary>
        internal static float MaxAgeS() {
            return TestMaxAge > 0f ? TestMaxAge : NumC("max_age_min", 30f, 1f, 100000f) * 60f;
        }
        internal static float MinGapS() {
            return TestMinGap >= 0f ? TestMinGap : NumC("min_gap_s", 60f, 0f, 3600f);
        }
        internal static float SettleS() {
            return TestSettle >= 0f ? TestSettle : NumC("settle_s", 3f, 0f, 60f);
        }
        /// <summary>
        /// Capture renders 256·ss pixels a side, and Finish averages each ss×ss block down to one
        /// tile pixel. For example, 2 gives a 512² render and four samples per pixel.
        /// </summary>
        internal static int Supersample() {
            return Mathf.RoundToInt(NumC("supersample", 1f, 1f, 4f));
        }
        internal static int JpgQuality() {
            return Mathf.RoundToInt(NumC("jpg_quality", 80f, 30f, 100f));
        }
        internal static bool Shadows() {
            return PrireTo.BalanceExtra.Flag(Sec, "shadows", true);
        }
        internal static bool Grass() {
            return PrireTo.BalanceExtra.Flag(Sec, "grass", false);
        }
        internal static float SunIntensity() {
            return NumC("sun_intensity", 1.1f, 0.1f, 4f);
        }
        internal static float Ambient() {
            return NumC("ambient", 0.55f, 0f, 2f);
        }
        internal static float ShadowStrength() {
            return NumC("shadow_strength", 0.1f, 0f, 1f);
        }
        /// <summary>
        /// Draw hides a map's photo layer while one screen pixel covers this many metres or more,
        /// so a zoomed-out map shows no photos.
        /// </summary>
        internal static float HideMPerPx() {
            return NumC("hide_m_per_px", 16f, 1f, 1000f);
        }
        // Fade a tile to transparent over this many metres of an edge that
        // has no photo beside it.
        internal static float FeatherM() {
            return NumC("feather_m", 8f, 0f, 32f);
        }
        /// <summary>
        /// These three values feed Shade: how strongly the shading is applied (0 turns it off), how
        /// much slopes are steepened before lighting, and how far the light factor is stretched
        /// away from 1.
        /// </summary>
        internal static float Hillshade() {
            return NumC("hillshade", 1f, 0f, 2f);
        }
        internal static float ReliefExaggeration() {
            return NumC("relief_exaggeration", 1.5f, 0f, 10f);
        }
        internal static float HillContrast() {
            return NumC("hillshade_contrast", 1.25f, 0f, 5f);
        }

        // ---- seasons (read from the Seasons mod, if it is loaded) --------
        static FieldInfo s_seasonField;
        /// <summary>
        /// The reflection handles are found once per process. s_seasonLooked stays true even when
        /// nothing was found, so the assembly scan never repeats. s_seasonAt starts at -100 so the
        /// first call reads straight away.
        /// </summary>
        static MethodInfo s_seasonGet;
        static bool s_seasonLooked;
        static int s_season;
        static float s_seasonAt = -100f;

        // 0 unknown, 1 spring, 2 summer, 3 fall, 4 winter. Re-read every 5 s.
        internal static int CurrentSeason() {
            // A test override wins. Otherwise the cached value is returned until 5 s of real time
            // have passed since the last read.
            if (TestSeason >= 0) return TestSeason;
            float now = Time.realtimeSinceStartup;
            if (now - s_seasonAt < 5f) return s_season;
            s_seasonAt = now;
            // The cache is reset to unknown before the read, so every failing path below leaves 0
            // cached for the next 5 s.
            s_season = 0;
            try {
                if (!s_seasonLooked) {
                    s_seasonLooked = true;
                    // Stops at the first loaded assembly that contains the type, whether or not
                    // the field or method is found there.
                    foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies()) {
                        Type t = asm.GetType("Seasons.Seasons", false);
                        if (t == null) continue;
                        s_seasonField = t.GetField("seasonState", BindingFlags.Public | BindingFlags.Static);
                        if (s_seasonField != null)
                            s_seasonGet = s_seasonField.FieldType.GetMethod("GetCurrentSeason", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                        break;
                    }
                }
                if (s_seasonField == null || s_seasonGet == null) return 0;
                object state = s_seasonField.GetValue(null);
                if (state == null) return 0;
                object cur = s_seasonGet.Invoke(state, null);
                string name = cur != null ? cur.ToString() : "";
                // Only the four exact enum names map to a season; any other value, or a null
                // result, gives 0 (unknown).
                s_season = name == "Spring" ? 1 : name == "Summer" ? 2 : name == "Fall" ? 3 : name == "Winter" ? 4 : 0;
            } catch (Exception ex) { PrireTo.Quiet.Once("PhotoMap: season", ex); }
            return s_season;
        }
        internal static string SeasonName(int s) {
            switch (s) {
                case 4: return "winter";
                case 3: return "fall";
                case 2: return "summer";
                case 1: return "spring";
            }
            return "unknown";
        }

        // "r,g,b" from the config, or the default when absent or malformed.
        static Vector3 Vec3(string key, Vector3 def) {
            // A missing key, a count other than three, or any part that fails an invariant-culture
            // float parse returns the default. For example, "1.1,1,0.9" becomes (1.1, 1, 0.9), and
            // "1.1,1" falls back.
            string s = PrireTo.BalanceExtra.Str(Sec, key, null);
            if (string.IsNullOrEmpty(s)) return def;
            string[] p = s.Split(',');
            float x, y, z;
            if (p.Length != 3
                || !float.TryParse(p[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                || !float.TryParse(p[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                || !float.TryParse(p[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out z)) return def;
            return new Vector3(x, y, z);
        }
        /// <summary>
        /// TestGrade 0 forces the identity grade (gain 1, offset 0). Any other value, including the
        /// default -1, reads color_gain and color_offset from the config.
        /// </summary>
        internal static Vector3 ColorGain() { return TestGrade != 0 ? Vec3("color_gain", Vector3.one) : Vector3.one; }
        internal static Vector3 ColorOffset() { return TestGrade != 0 ? Vec3("color_offset", Vector3.zero) : Vector3.zero; }
        internal static float MaxStoreMb() {
            return NumC("max_store_mb", 512f, 1f, 100000f);
        }
        /// <summary>
        /// Returned in bytes; the default 128 KB gives 131072. RPC_Up refuses any upload above this
        /// with code 3.
        /// </summary>
        internal static int MaxTileBytes() {
            return Mathf.RoundToInt(NumC("max_tile_kb", 128f, 4f, 1024f) * 1024f);
        }
        internal static float UploadsPerMin() {
            return NumC("uploads_per_min", 60f, 1f, 6000f);
        }

        /// <summary>
        /// A Null graphics device means nothing can render, as on a headless server. Capture and
        /// Tick then do nothing, while the server handlers still work.
        /// </summary>
        internal static bool HasGraphics {
            get { return SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null; }
        }

        // ---- wire format -------------------------------------------------
        internal const string RpcUp = "DHT_Photo_Up";
        /// <summary>
        /// Each payload begins with Format, and every handler drops a package whose first int
        /// differs. Both ends therefore have to agree on Format 3.
        /// </summary>
        internal const string RpcAck = "DHT_Photo_Ack";
        internal const string RpcIdx = "DHT_Photo_Idx";
        internal const string RpcIdxRep = "DHT_Photo_IdxRep";
        internal const string RpcGet = "DHT_Photo_Get";
        internal const string RpcTiles = "DHT_Photo_Tiles";
        internal const int Format = 3;

        // ---- geometry ----------------------------------------------------
        internal const int PxPerM = 4;
        /// <summary>
        /// The sizes fit together: 4 px per metre × 64 m zone = a 256 px tile, and 4 × 4 zones = a
        /// 256 m chunk = 1024 px at full detail. MaxLod 16 gives the smallest chunk texture, 1024 /
        /// 16 = 64 px. MaxPerGet limits zones per tile request on both sides.
        /// </summary>
        internal const int ZoneM = 64;
        internal const int TilePx = 256;
        internal const int ChunkZones = 4;
        internal const int ChunkM = 256;
        internal const int ChunkPx = 1024;
        internal const int MaxPerGet = 4;
        internal const int MaxIdxEntries = 8192;
        internal const int MaxLod = 16;

        // ---- server: the store -------------------------------------------
        // zone (x,y) -> its index line. The index is read at boot and appended
        // to when something is uploaded.
        internal static readonly Dictionary<long, PhotoSrv> s_srv = new Dictionary<long, PhotoSrv>();
        /// <summary>
        /// The world UID whose store is open; long.MinValue means none, which makes EnsureStore
        /// open it. s_srv maps each zone key to its latest index entry.
        /// </summary>
        static long s_storeUid = long.MinValue;
        internal static string SrvLastReject = "";

        // token buckets per (peer, request kind): a client cannot ask a
        // dedicated server to do unbounded work.
        static readonly Dictionary<long, float[]> s_buckets = new Dictionary<long, float[]>();
        /// <summary>
        /// Each s_buckets value is {tokens, last refill time}, under the key sender·4 + kind. Take
        /// prunes idle buckets at most once a minute, scheduled by s_nextBucketPrune.
        /// </summary>
        static float s_nextBucketPrune;

        /// <summary>
        /// The routed-RPC instance the handlers are registered on, compared by reference in
        /// RegisterRpc.
        /// </summary>
        static ZRoutedRpc s_regFor;

        // ---- client: what is on screen -----------------------------------
        internal static readonly Dictionary<long, PhotoTile> s_tiles = new Dictionary<long, PhotoTile>();
        /// <summary>
        /// s_tiles holds the photos this client has, with their JPG bytes, whether captured here or
        /// downloaded. s_index mirrors the server's entries (stamp, hash, sig, season) without
        /// bytes. s_chunks holds the display chunks by chunk key, s_zones the capture bookkeeping
        /// per zone, and s_inFlight the zones of the one outstanding tile request.
        /// </summary>
        internal static readonly Dictionary<long, PhotoIdx> s_index = new Dictionary<long, PhotoIdx>();
        internal static readonly Dictionary<long, PhotoChunk> s_chunks = new Dictionary<long, PhotoChunk>();
        internal static readonly Dictionary<long, PhotoZone> s_zones = new Dictionary<long, PhotoZone>();
        static readonly HashSet<long> s_inFlight = new HashSet<long>();

        static long s_since;   // last revision seen
        static long s_offset;  // server clock minus local clock, right now
        /// <summary>
        /// s_more: the last index page said more follow. s_idxAskedAt and s_getAt hold the time of
        /// the last index request and of the outstanding tile request; -1 means never and none. The
        /// s_next* fields are the times of the next tile scan, config reload and texture sweep.
        /// </summary>
        static bool s_more;
        static float s_idxAskedAt = -1f;
        internal static float IdxRepliedAt = -1f;
        static float s_getAt = -1f;
        static float s_nextGetScan;
        static float s_nextCfg;
        static float s_nextSweep;

        /// <summary>
        /// The last ack's code and zone; -1 and MinValue mean no ack yet.
        /// </summary>
        internal static int LastAckCode = -1;
        internal static long LastAckX = long.MinValue, LastAckY = long.MinValue;

        // Counters the acceptance test reads.
        internal static int IdxReplies, IdxEntries, TileReplies, TilesReceived,
            UploadsSent, Acks, AckRejects, GetsSent, RepliesRefused;
        /// <summary>
        /// Timing and size statistics for captures. Finish also keeps LastPx, the last finished
        /// tile's pixels.
        /// </summary>
        internal static int Captures;
        internal static double CaptureMsSum, CaptureMsMax;
        internal static double ProcMsSum;
        internal static double LastCaptureMs;
        internal static double LastProcMs;
        internal static long BytesSum;
        internal static int BytesMin = int.MaxValue, BytesMax;
        internal static int LastBytes;
        internal static string LastReason = "";
        internal static float LastAt = -1f;
        internal static int LastX, LastY, LastSig;
        internal static Color32[] LastPx;

        // Frame times of frames with a capture in them, and of the others.
        internal static int FramesCap, FramesOther;
        internal static double FrameCapSum, FrameOtherSum, FrameCapMax;

        // ---- client: capture state machine -------------------------------
        static bool s_pending;
        /// <summary>
        /// s_pending runs from Capture until Finish ends, a readback fails, or Tick's 5 s timeout.
        /// While it is set no new capture starts. s_gen goes up on every capture and on
        /// ResetClient; a readback whose generation no longer matches is ignored.
        /// </summary>
        static int s_gen;
        static float s_nextCapture;
        static float s_pendingAt;
        static bool s_capturedThisFrame;         // once per rendered frame
        /// <summary>
        /// These keep one capture's zone, signature, supersample, "changed" flag, reason and season
        /// until its readback reaches Finish.
        /// </summary>
        static int s_pX, s_pY, s_pSig, s_pSS;
        static bool s_pChanged;
        static string s_pReason;
        static int s_pSeason;
        // Ground heights for the shading pass, captured on the MAIN thread:
        // the readback callback cannot sample the terrain itself.
        static float[] s_pHeights;

        /// <summary>
        /// Accumulated and last timings of the height sampling and of the shading pass.
        /// </summary>
        internal static double HeightMsSum, LastHeightMs;
        internal static double ShadeMsSum, LastShadeMs;

        internal static int SeasonCaptures, LastSeasonX, LastSeasonY;

        /// <summary>
        /// Created on first use and reused for every capture. s_rt is remade only when the
        /// supersample size changes. s_mask caches CullMask; -1 means not yet computed.
        /// </summary>
        static Camera s_cam;
        static RenderTexture s_rt;
        static Texture2D s_encTex;
        static Texture2D s_decTex;
        static int s_mask = -1;

        /// <summary>
        /// Private EnvMan fields reached by reflection. Capture checks both for null before reading
        /// them.
        /// </summary>
        static readonly FieldInfo f_psys = AccessTools.Field(typeof(EnvMan), "m_currentPSystems");
        static readonly FieldInfo f_envObj = AccessTools.Field(typeof(EnvMan), "m_currentEnvObject");
        /// <summary>
        /// Shader globals that Capture saves, overrides for the photo, and restores afterwards.
        /// </summary>
        static readonly int id_sunDir = Shader.PropertyToID("_SunDir");
        static readonly int id_sunColor = Shader.PropertyToID("_SunColor");
        static readonly int id_amb = Shader.PropertyToID("_AmbientColor");
        static readonly int id_sunFog = Shader.PropertyToID("_SunFogColor");
        static readonly int id_wet = Shader.PropertyToID("_Wet");
        static readonly int id_wind = Shader.PropertyToID("_GlobalWindForce");
        static readonly int id_wind1 = Shader.PropertyToID("_GlobalWind1");
        static readonly int id_wind2 = Shader.PropertyToID("_GlobalWind2");
        static readonly int id_windA = Shader.PropertyToID("_GlobalWindAlpha");

        // ---- client: explored map ----------------------------------------
        static readonly FieldInfo f_explored = AccessTools.Field(typeof(Minimap), "m_explored");
        /// <summary>
        /// View fills these from the minimap each tick: the local explored bits, the bits explored
        /// by others, whether shared map data is shown, the map texture side in pixels, and the
        /// metres per map pixel.
        /// </summary>
        static readonly FieldInfo f_others = AccessTools.Field(typeof(Minimap), "m_exploredOthers");
        static readonly FieldInfo f_shared = AccessTools.Field(typeof(Minimap), "m_showSharedMapData");
        static bool[] s_e, s_o;
        static bool s_sh;
        static int s_ts;
        static float s_ps;

        // ---- client: drawing ---------------------------------------------
        static bool s_on = true;
        /// <summary>
        /// s_on, s_hide, s_gain, s_off and s_feather are config values cached by Tick once a
        /// second. s_layers[0] belongs to the small map and s_layers[1] to the large one. s_bufs
        /// keeps one scratch pixel buffer per chunk output size. s_alpha is one chunk's
        /// explored-alpha grid: 256 m / 4 m = 64 cells, so 65 samples a side.
        /// </summary>
        static float s_hide = 16f;
        internal static readonly Layer[] s_layers = { new Layer(), new Layer() };
        static readonly Dictionary<int, Color32[]> s_bufs = new Dictionary<int, Color32[]>();
        static readonly float[] s_alpha = new float[65 * 65];
        static Vector3 s_gain = Vector3.one;
        static Vector3 s_off = Vector3.zero;
        static float s_feather = 8f;
        static readonly List<PhotoChunk> s_order = new List<PhotoChunk>();
        internal static int ChunkBuilds;
        internal static double ChunkBuildMsSum;

        /// <summary>
        /// Both are silent when the plugin logger is not set.
        /// </summary>
        static void Info(string s) { if (QualityOfLifePlugin.Log != null) QualityOfLifePlugin.Log.LogInfo(s); }
        static void Warn(string s) { if (QualityOfLifePlugin.Log != null) QualityOfLifePlugin.Log.LogWarning(s); }

        /// <summary>
        /// Packs x into the high 32 bits and y into the low 32 as unsigned, so a negative y cannot
        /// spill into x. For example, Key(-1, 2) is 0xFFFFFFFF00000002; KX shifts arithmetically
        /// and returns -1, and KY casts the low half back to 2.
        /// </summary>
        internal static long Key(int x, int y) { return ((long)x << 32) | (uint)y; }
        internal static int KX(long k) { return (int)(k >> 32); }
        internal static int KY(long k) { return (int)(k & 0xFFFFFFFFL); }
        /// <summary>
        /// A 32-bit FNV-1a over the bytes; null hashes to the offset basis. The server and the
        /// clients both hash JPG bytes with it, which is how Downloads tells a current tile from a
        /// stale one.
        /// </summary>
        internal static int Fnv(byte[] b) {
            uint h = 2166136261; if (b != null) for (int i = 0; i < b.Length; i++) { h ^= b[i]; h *= 16777619; }
            return unchecked((int)h);
        }
        /// <summary>
        /// Rounds towards negative infinity. For example, FloorDiv(-1, 4) is -1, so zone -1 lies in
        /// chunk -1, where integer division would give 0.
        /// </summary>
        internal static int FloorDiv(int a, int b) {
            return Mathf.FloorToInt((float)a / b);
        }
        /// <summary>
        /// A chunk covers 4×4 zones; zones 0..3 map to chunk 0 and zones -4..-1 to chunk -1.
        /// </summary>
        internal static long ChunkKeyOf(int zx, int zy) { return Key(FloorDiv(zx, ChunkZones), FloorDiv(zy, ChunkZones)); }

        // ---- shared server state -----------------------------------------
        internal static string StoreDir { get { return s_dir; } }
        /// <summary>
        /// Read-only views of the open store's folder and its total photo bytes.
        /// </summary>
        internal static long StoreBytes { get { return s_bytes; }	}

        /// <summary>
        /// s_rev is the highest revision handed out; each accepted upload takes the next one.
        /// s_capWarned makes the full-store warning appear once per opened store.
        /// </summary>
        static string s_dir;
        static long s_rev;
        static long s_bytes;
        static bool s_capWarned;

        /// <summary>
        /// Replaces every character other than a letter, a digit, '-' or '_' with '_'; an empty or
        /// null name becomes "world".
        /// </summary>
        static string Clean(string s) {
            if (string.IsNullOrEmpty(s)) return "world";
            StringBuilder sb = new StringBuilder();
            foreach (char c in s) sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            return sb.ToString();
        }

        /// <summary>
        /// The file is named z{x}_{y}.jpg, and EnsureStore parses that name back into the zone.
        /// </summary>
        static string TileFile(int x, int y) {
            return Path.Combine(s_dir, "z" + x + "_" + y + ".jpg");
        }

        // Opens (or creates) the store for the CURRENT world and loads its
        // index. The index gets one appended line per upload, so a crash loses
        // at most the line being written, and a truncated trailing line fails
        // to parse and is dropped.
        internal static bool EnsureStore() {
            // No network instance means no world to open, so callers stop.
            if (ZNet.instance == null) return false;
            long uid = ZNet.instance.GetWorldUID();
            // Reopens only when the world UID changes, or after RegisterRpc clears s_dir for a new
            // session.
            if (s_dir != null && uid == s_storeUid) return true;
            s_srv.Clear();
            s_rev = 0; s_bytes = 0; s_capWarned = false;
            // The folder name joins the cleaned world name and the UID in hex, so two worlds with
            // the same name keep separate stores.
            string root = Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy), "zalnenex_photomap");
            s_dir = Path.Combine(root, Clean(ZNet.instance.GetWorldName()) + "_" + uid.ToString("X"));
            s_storeUid = uid;
            Directory.CreateDirectory(s_dir);
            string log = Path.Combine(s_dir, "index.log");
            int dropped = 0;
            if (File.Exists(log)) {
                // Each line holds x y stamp hash len rev sig and an optional season; 7-field lines
                // load with season 0 and shorter ones are skipped. A later line for the same zone
                // overwrites the earlier one, so the last upload wins. The counter counts parsed
                // lines, not zones.
                foreach (string line in File.ReadAllLines(log)) {
                    string[] f = line.Split(' ');
                    if (f.Length < 7) continue;
                    try {
						PhotoSrv e = new PhotoSrv();
						e.X = int.Parse(f[0]); e.Y = int.Parse(f[1]); e.Stamp = long.Parse(f[2]);
						e.Hash = int.Parse(f[3]); e.Len = int.Parse(f[4]); e.Rev = long.Parse(f[5]); e.Sig = int.Parse(f[6]);
						e.Season = f.Length > 7 ? int.Parse(f[7]) : 0;
                        s_srv[Key(e.X, e.Y)] = e; dropped++;
                        // Tracks the highest revision seen, so new uploads continue above it.
                        if (e.Rev > s_rev) s_rev = e.Rev;
                    } catch (Exception ex) { PrireTo.Quiet.Once("PhotoMap: 229", ex); }
                }
            }
            // reconcile against the files: an index line whose photo is missing
            // or has another length is dropped
            List<long> orphan = new List<long>();
            // A zone whose file is gone, or whose file size differs from the recorded length, is
            // removed from the index.
            foreach (KeyValuePair<long, PhotoSrv> kv in s_srv) {
                FileInfo fi = new FileInfo(TileFile(kv.Value.X, kv.Value.Y));
                if (!fi.Exists || fi.Length != kv.Value.Len) orphan.Add(kv.Key);
            }
            foreach (long k in orphan) s_srv.Remove(k);
            int unknown = 0;
            // Files whose names do not parse as z{x}_{y} are left alone.
            foreach (string f in Directory.GetFiles(s_dir, "z*.jpg")) {
                string stem = Path.GetFileNameWithoutExtension(f).Substring(1);
                string[] p = stem.Split('_');
                int px, py;
                if (p.Length != 2 || !int.TryParse(p[0], out px) || !int.TryParse(p[1], out py)) continue;
                if (s_srv.ContainsKey(Key(px, py))) continue;
                // A photo on disk without an index line: register it from the
                // file itself.
                byte[] b = File.ReadAllBytes(f);
                PhotoSrv e = new PhotoSrv();
                e.X = px; e.Y = py; e.Len = b.Length; e.Hash = Fnv(b); e.Stamp = File.GetLastWriteTimeUtc(f).Ticks;
                // A file found this way gets a fresh revision above all others, so clients that
                // already synced past older revisions still receive it in their next index page.
                // Its sig is 0 and its season stays 0.
                e.Rev = ++s_rev; e.Sig = 0;
                s_srv[Key(px, py)] = e; unknown++;
            }
            // s_bytes is rebuilt as the sum of recorded lengths; RPC_Up checks it against
            // max_store_mb.
            foreach (PhotoSrv e in s_srv.Values) s_bytes += e.Len;
            // Rewrites the log when entries were added or dropped, or when parsed lines exceed
            // twice the zones plus 64 (ZoneM). For example, 100 photos with 300 lines compact,
            // because 300 > 264.
            if (unknown > 0 || orphan.Count > 0 || dropped > s_srv.Count * 2 + ZoneM) Compact(log);
            Info("PhotoMap: server store " + s_dir + ": " + s_srv.Count + " photos, " + (s_bytes / 1024) + " KB, revision " + s_rev
                + (unknown > 0 ? ", " + unknown + " re-read without an index line" : "")
                + (orphan.Count > 0 ? ", " + orphan.Count + " index lines without their file dropped" : ""));
            return true;
        }

        static string Line(PhotoSrv e) {
            // Same field order as the parser in EnsureStore, with the season always written, so
            // every rewritten line has 8 fields.
            return e.X + " " + e.Y + " " + e.Stamp + " " + e.Hash + " " + e.Len + " " + e.Rev + " " + e.Sig + " " + e.Season;
        }

        static void Compact(string log) {
            // Writes one line per zone to a temporary file first. File.Move throws when the
            // destination exists, hence the delete just before it.
            List<string> lines = new List<string>();
            foreach (PhotoSrv e in s_srv.Values) lines.Add(Line(e));
            string tmp = log + ".tmp";
            File.WriteAllLines(tmp, lines.ToArray());
            if (File.Exists(log)) File.Delete(log);
            File.Move(tmp, log);
        }

        // Token bucket per (peer, kind). kind 0 = upload, 1 = index, 2 = get.
        static bool Take(long sender, int kind, float cap, float perS) {
            // A token bucket per sender and kind: refilled at perS tokens per second up to cap,
            // one token per request, and a new bucket starts full. For uploads with the default 60
            // per minute, cap 20 and 1 token/s allow a burst of 20 and then one a second. Buckets
            // idle for over 600 s are pruned at most once a minute.
            long key = sender * 4 + kind;
            float now = Time.realtimeSinceStartup;
            if (now >= s_nextBucketPrune && s_buckets.Count > 0) {
                s_nextBucketPrune = now + 60f;
                List<long> dead = new List<long>();
                foreach (KeyValuePair<long, float[]> kv in s_buckets)
                    if (now - kv.Value[1] > 600f) dead.Add(kv.Key);
                foreach (long k in dead) s_buckets.Remove(k);
            }
            float[] b;
            if (!s_buckets.TryGetValue(key, out b)) { b = new float[] { cap, now }; s_buckets[key] = b; }
            b[0] = Mathf.Min(cap, b[0] + (now - b[1]) * perS);
            b[1] = now;
            if (b[0] < 1f) return false;
            b[0] -= 1f;
            return true;
        }

        static bool IsServer() { return ZNet.instance != null && ZNet.instance.IsServer(); }

        // Reply with a refusal so the client's "waiting for an ack" clock stops
        // and it moves on.
        static void Reject(long sender, int x, int y, int code, string why) {
            // The refusal uses the ack layout with revision, stamp and hash set to zero and the
            // code in place of 0, so RPC_Ack reads both the same way and records the code.
            SrvRejected++;
            SrvLastReject = why;
            ZPackage a = new ZPackage();
            a.Write(Format); a.Write(x); a.Write(y); a.Write(code); a.Write(0L); a.Write(0L); a.Write(0); a.Write(DateTime.UtcNow.Ticks);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAck, new object[] { a });
        }

        // ---- upload ------------------------------------------------------
        internal static int SrvAccepted, SrvRejected, SrvServed, SrvIdxAnswers;

        /// <summary>
        /// Reads Format, x, y, flags (bit 0 means "changed"), sig, season and the JPG. The refusal
        /// codes are: 1 feature off, 2 zone outside the world, 3 not a JPG or too large, 4 rate
        /// limit, 5 stored too recently, 6 store full. A Format mismatch or a store that cannot
        /// open gets no reply at all.
        /// </summary>
        static void RPC_Up(long sender, ZPackage pkg) {
            if (!IsServer()) return;
            try {
                if (pkg.ReadInt() != Format) return;
                int x = pkg.ReadInt(), y = pkg.ReadInt(), flags = pkg.ReadInt(), sig = pkg.ReadInt(), season = pkg.ReadInt();
                byte[] jpg = pkg.ReadByteArray();
                if (!On()) { Reject(sender, x, y, 1, "photo map off on the server"); return; }
                if (!EnsureStore()) return;
                // 200 zones × 64 m = 12800 m from the centre on either axis.
                if (Mathf.Abs(x) > 200 || Mathf.Abs(y) > 200) { Reject(sender, x, y, 2, "zone outside the world"); return; }
                // A JPG begins with the FF D8 start-of-image marker. Anything under 64 bytes or
                // above max_tile_kb is refused as well.
                if (jpg == null || jpg.Length < 64 || jpg.Length > MaxTileBytes() || jpg[0] != 0xFF || jpg[1] != 0xD8) {
                    Reject(sender, x, y, 3, "not a JPG or too big (" + (jpg != null ? jpg.Length : 0) + " bytes)");
                    return;
                }
                // Upload kind 0: burst 20, refilled at uploads_per_min / 60 tokens a second.
                if (!Take(sender, 0, 20f, UploadsPerMin() / 60f)) { Reject(sender, x, y, 4, "rate limit"); return; }
                // a zone stored less than 20 s ago is only replaced by an
                // upload flagged as changed
                long k = Key(x, y);
                PhotoSrv cur;
                long now = DateTime.UtcNow.Ticks;
                bool had = s_srv.TryGetValue(k, out cur);
                // DateTime ticks are 100 ns, so 20 s is 200,000,000 ticks. An upload without the
                // changed bit that comes inside that window is refused with code 5.
                if (had && (flags & 1) == 0 && now - cur.Stamp < TimeSpan.FromSeconds(20).Ticks) { Reject(sender, x, y, 5, "this zone was stored less than 20 s ago"); return; }
                // grow is the net change in store size. For example, replacing a 40 KB photo with
                // a 30 KB one gives -10 KB, so it is still accepted when the store is at its
                // limit.
                long grow = jpg.Length - (had ? cur.Len : 0);
                if (s_bytes + grow > (long)(MaxStoreMb() * 1024f * 1024f)) {
                    // an edit to a full store still lands if it does not grow it
                    if (!had || grow > 0) {
                        if (!s_capWarned) { s_capWarned = true; Warn("PhotoMap: the store reached max_store_mb (" + MaxStoreMb() + " MB): new photos are refused"); }
                        Reject(sender, x, y, 6, "store full"); return;
                    }
                }
                // The photo file is written before its index line is appended, so if the append
                // never happens, the next EnsureStore finds the file and registers it from disk.
                File.WriteAllBytes(TileFile(x, y), jpg);
                if (!had) { cur = new PhotoSrv(); cur.X = x; cur.Y = y; s_srv[k] = cur; }
                s_bytes += grow;
                // Takes the next revision, which puts this zone at the end of every later index
                // page.
                cur.Len = jpg.Length; cur.Hash = Fnv(jpg); cur.Stamp = now; cur.Rev = ++s_rev; cur.Sig = sig; cur.Season = season;
                File.AppendAllText(Path.Combine(s_dir, "index.log"), Line(cur) + "\n");
                SrvAccepted++;
                ZPackage ok = new ZPackage();
                // The ack carries code 0, the revision, the server stamp, the server hash and the
                // server clock. The client copies the stamp and hash into its index, and uses the
                // clock to set its offset.
                ok.Write(Format); ok.Write(x); ok.Write(y); ok.Write(0); ok.Write(cur.Rev); ok.Write(cur.Stamp); ok.Write(cur.Hash); ok.Write(now);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAck, new object[] { ok });
            } catch (Exception ex) { PrireTo.Quiet.Once("PhotoMap: server store", ex); }
        }

        // ---- index -------------------------------------------------------
        // Answers what changed since the client's last revision, oldest first,
        // at most MaxIdxEntries lines a page.
        static void RPC_Idx(long sender, ZPackage pkg) {
            // The request holds Format and the client's last revision. When the feature is off or
            // the bucket (kind 1: burst 4, one every 2 s) is empty, no reply is sent, and the
            // client asks again on its own timer.
            if (!IsServer()) return;
            try {
                if (pkg.ReadInt() != Format) return;
                long since = pkg.ReadLong();
                if (!On()) return;
                if (!EnsureStore()) return;
                if (!Take(sender, 1, 4f, 0.5f)) return;
                List<PhotoSrv> newer = new List<PhotoSrv>();
                foreach (PhotoSrv e in s_srv.Values) if (e.Rev > since) newer.Add(e);
                newer.Sort(delegate (PhotoSrv a, PhotoSrv b) { return a.Rev.CompareTo(b.Rev); });
                // A page holds at most 8192 entries (MaxIdxEntries); when there are more, the rest
                // wait for the next page.
                bool more = newer.Count > 8192;
                if (more) newer.RemoveRange(8192, newer.Count - 8192);
                // the last revision on a short page, not the end of the index
                long through = newer.Count > 0 ? newer[newer.Count - 1].Rev
                    : more ? since : Math.Max(since, s_rev);
                if (!more) through = Math.Max(through, s_rev);
                ZPackage rows = new ZPackage();
                rows.Write(newer.Count);
                foreach (PhotoSrv e in newer) {
                    // Rows carry only what the client compares: position, stamp, hash, sig and
                    // season.
                    rows.Write(e.X); rows.Write(e.Y); rows.Write(e.Stamp); rows.Write(e.Hash); rows.Write(e.Sig); rows.Write(e.Season);
                }
                ZPackage rep = new ZPackage();
                // The rows are compressed into one byte array behind a small uncompressed header
                // of format, server clock, through revision and more flag.
                rep.Write(Format); rep.Write(DateTime.UtcNow.Ticks); rep.Write(through); rep.Write(more); rep.Write(Utils.Compress(rows.GetArray()));
                SrvIdxAnswers++;
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcIdxRep, new object[] { rep });
            } catch (Exception ex) { PrireTo.Quiet.Once("PhotoMap: server index", ex); }
        }

        // ---- tiles -------------------------------------------------------
        // Sends the asked photos back; a zone without one goes back empty.
        static void RPC_Get(long sender, ZPackage pkg) {
            // The count is capped at MaxPerGet before any coordinates are read, so at most four
            // are answered and any extra ones stay unread. Tile kind 2 bucket: burst 8, 4 per
            // second.
            if (!IsServer()) return;
            try {
                if (pkg.ReadInt() != Format) return;
                int n = Mathf.Min(pkg.ReadInt(), MaxPerGet);
                if (!On() || !EnsureStore()) return;
                if (!Take(sender, 2, 8f, 4f)) return;
                ZPackage rep = new ZPackage();
                rep.Write(Format); rep.Write(n);
                for (int i = 0; i < n; i++) {
                    int x = pkg.ReadInt(), y = pkg.ReadInt();
                    PhotoSrv e;
                    byte[] jpg = null;
                    // A zone with an entry whose file cannot be read goes back like a zone without
                    // a photo: stamp and hash 0 and empty bytes. The client then drops it from its
                    // index.
                    if (s_srv.TryGetValue(Key(x, y), out e)) {
                        try { jpg = File.ReadAllBytes(TileFile(x, y)); }
                        catch (Exception ex) { PrireTo.Quiet.Once("PhotoMap: read a stored tile", ex); jpg = null; }
                    }
                    rep.Write(x); rep.Write(y);
                    rep.Write(e != null && jpg != null ? e.Stamp : 0L);
                    rep.Write(e != null && jpg != null ? e.Hash : 0);
                    rep.Write(e != null ? e.Sig : 0);
                    rep.Write(e != null ? e.Season : 0);
                    rep.Write(jpg ?? new byte[0]);
                    if (jpg != null) SrvServed++;
                }
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcTiles, new object[] { rep });
            } catch (Exception ex) { PrireTo.Quiet.Once("PhotoMap: server tiles", ex); }
        }

        // Once per ZRoutedRpc instance; a new one also reopens the store.
        internal static void RegisterRpc() {
            // Safe to call every frame: it returns while the same instance is registered. A new
            // instance means a new session, so the store path and UID are cleared and the next
            // server request reopens the store.
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || ReferenceEquals(rpc, s_regFor)) return;
            s_regFor = rpc;
            s_dir = null;
            s_storeUid = long.MinValue;
            rpc.Register<ZPackage>(RpcUp, RPC_Up);
            rpc.Register<ZPackage>(RpcAck, RPC_Ack);
            rpc.Register<ZPackage>(RpcIdx, RPC_Idx);
            rpc.Register<ZPackage>(RpcIdxRep, RPC_IdxRep);
            rpc.Register<ZPackage>(RpcGet, RPC_Get);
            rpc.Register<ZPackage>(RpcTiles, RPC_Tiles);
        }

        // The server's clock as of its last reply.
        internal static long ServerNow() { return DateTime.UtcNow.Ticks + s_offset; }

        // ---- ack (every upload's reply) ----------------------------------
        static void RPC_Ack(long sender, ZPackage pkg) {
            // Every upload's reply, accepted or not. A reply from an untrusted sender is counted
            // and dropped. The server clock updates the offset that ServerNow adds to the local
            // clock, and the ack code is kept on the zone's record even for refusals.
            try {
                if (!AlbeVik.SenderCheck.Trusted(sender)) { RepliesRefused++; return; }
                if (pkg.ReadInt() != Format) return;
                int x = pkg.ReadInt(), y = pkg.ReadInt(), code = pkg.ReadInt();
                long rev = pkg.ReadLong(), stamp = pkg.ReadLong();
                int hash = pkg.ReadInt();
                long sTime = pkg.ReadLong();
                s_offset = sTime - DateTime.UtcNow.Ticks;
                Acks++; LastAckCode = code; LastAckX = x; LastAckY = y;
                ZoneRec(Key(x, y)).AckCode = code;
                if (code != 0) { AckRejects++; return; }
                long k = Key(x, y);
                PhotoTile t;
                int sig = 0, season = 0;
                // A tile dropped meanwhile, for example by ResetClient, leaves sig and season at 0
                // in the index entry.
                if (s_tiles.TryGetValue(k, out t)) { t.Stamp = stamp; sig = t.Sig; season = t.Season; }
                PhotoIdx ix;
                if (!s_index.TryGetValue(k, out ix)) { ix = new PhotoIdx(); s_index[k] = ix; }
                // The index gets the server's hash, which is FNV of the very bytes uploaded, the
                // same value Finish put on the local tile. Downloads therefore treats our own
                // upload as current and does not fetch it back.
                ix.Stamp = stamp; ix.Hash = hash; ix.Sig = sig;
                ix.Season = season;
            } catch (Exception ex) { PrireTo.Quiet.Once("PhotoMap: read ack", ex); }
        }

        // ---- index reply --------------------------------------------------
        static void RPC_IdxRep(long sender, ZPackage pkg) {
            // Each row replaces that zone's index entry. s_since moves to the server's through
            // revision so the next request continues from there, and s_more makes AskIndex ask
            // again after only 0.5 s.
            try {
                if (!AlbeVik.SenderCheck.Trusted(sender)) { RepliesRefused++; return; }
                if (pkg.ReadInt() != Format) return;
                long sTime = pkg.ReadLong(), through = pkg.ReadLong();
                bool more = pkg.ReadBool();
                ZPackage rows = new ZPackage(Utils.Decompress(pkg.ReadByteArray()));
                int n = rows.ReadInt();
                for (int i = 0; i < n; i++) {
                    int x = rows.ReadInt(), y = rows.ReadInt();
                    PhotoIdx e = new PhotoIdx();
                    e.Stamp = rows.ReadLong(); e.Hash = rows.ReadInt(); e.Sig = rows.ReadInt(); e.Season = rows.ReadInt();
                    s_index[Key(x, y)] = e;
                }
                s_offset = sTime - DateTime.UtcNow.Ticks;
                s_since = through;
                s_more = more;
                IdxReplies++; IdxEntries = n;
                IdxRepliedAt = Time.unscaledTime;
            } catch (Exception ex) { PrireTo.Quiet.Once("PhotoMap: read index", ex); }
        }

        // ---- tiles reply (client receives) -------------------------------
        static void RPC_Tiles(long sender, ZPackage pkg) {
            // Clearing s_getAt lets Downloads send its next request on its next scan, without
            // waiting out the 10 s window.
            try {
                if (!AlbeVik.SenderCheck.Trusted(sender)) { RepliesRefused++; return; }
                if (pkg.ReadInt() != Format) return;
                int n = pkg.ReadInt();
                TileReplies++;
                s_getAt = -1f;
                for (int i = 0; i < n; i++) {
                    int x = pkg.ReadInt(), y = pkg.ReadInt();
                    long stamp = pkg.ReadLong();
                    int hash = pkg.ReadInt(), sig = pkg.ReadInt(), season = pkg.ReadInt();
                    byte[] jpg = pkg.ReadByteArray();
                    long k = Key(x, y);
                    s_inFlight.Remove(k);
                    // Empty bytes mean the server holds no photo, so the zone leaves the index and
                    // Downloads stops asking for it.
                    if (jpg == null || jpg.Length == 0) { s_index.Remove(k); continue; }
                    PhotoTile t = new PhotoTile();
                    // The hash is computed from the received bytes, so s_tiles and s_index agree
                    // whenever the server's hash matches them.
                    t.X = x; t.Y = y; t.Stamp = stamp; t.Hash = Fnv(jpg); t.Sig = sig;
                    t.Season = season; t.Jpg = jpg; t.Mine = false;
                    s_tiles[k] = t;
                    TilesReceived++;
                    MarkChunk(x, y);
                }
                // Every in-flight mark is cleared once the reply is read, including zones the
                // server did not answer.
                s_inFlight.Clear();
            } catch (Exception ex) { PrireTo.Quiet.Once("PhotoMap: read tiles", ex); }
        }

        // ---- client: request builders ------------------------------------
        // A new world means new ids, new keys and no pending work.
        internal static void ResetClient() {
            // Destroys every chunk's images and textures and forgets all client state. Raising
            // s_gen makes a readback still on its way be ignored, and the counters read by the
            // test start again from zero.
            foreach (PhotoChunk c in s_chunks.Values) DropChunk(c, true);
            s_chunks.Clear(); s_tiles.Clear(); s_index.Clear(); s_zones.Clear(); s_inFlight.Clear();
            s_since = 0; s_more = false; s_idxAskedAt = -1f; IdxRepliedAt = -1f; s_getAt = -1f;
            s_pending = false; s_gen++;
            GetsSent = AckRejects = Acks = UploadsSent = TilesReceived = TileReplies = IdxEntries = IdxReplies = 0;
            LastAckCode = -1;
            Captures = 0; CaptureMsSum = CaptureMsMax = ProcMsSum = 0;
            BytesSum = 0; BytesMin = int.MaxValue; BytesMax = 0;
            FramesCap = FramesOther = 0; FrameCapSum = FrameOtherSum = FrameCapMax = 0;
        }

        // Asks for the whole index again on the next tick.
        internal static void AskIndexNow() { s_idxAskedAt = -1f; IdxRepliedAt = -1f; s_since = 0; }
        /// <summary>
        /// Sends a request when none was sent yet, 0.5 s after the last one while the server
        /// reports more pages, or otherwise every 15 s. For example, a client 20000 revisions
        /// behind fetches three pages about half a second apart.
        /// </summary>
        static void AskIndex(float now) {
            if (ZRoutedRpc.instance == null || ZNet.instance == null) return;
            // at once while the server has more pages, else every 15 s
            bool need = s_idxAskedAt < 0f || (s_more && now - s_idxAskedAt > 0.5f) || (now - s_idxAskedAt > 15f);
            if (!need) return;
            s_idxAskedAt = now;
            ZPackage p = new ZPackage();
            p.Write(Format); p.Write(s_since);
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcIdx, new object[] { p });
        }

        // Is any of this zone explored: its centre or four points around it?
        static bool ExpZone(int x, int y) {
            // x·ZoneM is the zone centre, and 28.8 m is 0.9 of the half-width, so the four extra
            // points sit near the corners. Any explored value above 0 counts. Before View has
            // filled the map bits, ExpAt returns 0 and no zone counts.
            float wx0 = x * ZoneM, wz0 = y * ZoneM;
            float e = 28.8f;
            return ExpAt(wx0, wz0) > 0f || ExpAt(wx0 - e, wz0 - e) > 0f || ExpAt(wx0 + e, wz0 - e) > 0f
                || ExpAt(wx0 - e, wz0 + e) > 0f || ExpAt(wx0 + e, wz0 + e) > 0f;
        }

        // ---- downloads ---------------------------------------------------
        // The explored zones in view whose photo we do not hold, nearest to
        // the map's centre first, at most four a request.
        static void Downloads(float now, bool view) {
            // Only one tile request is in flight at a time, for up to 10 s; after that a new one
            // may go out. The index is scanned at most every 0.5 s.
            if (!view || ZRoutedRpc.instance == null || s_index.Count == 0) return;
            if (s_getAt >= 0f && now - s_getAt < 10f) return;   // one request in flight at a time
            if (now < s_nextGetScan) return;
            s_nextGetScan = now + 0.5f;
            List<KeyValuePair<float, long>> cand = new List<KeyValuePair<float, long>>();
            for (int i = 0; i < 2; i++) {
                Layer L = s_layers[i];
                if (!L.Shown) continue;
                // Zones are considered within 64 m beyond the layer's world bounds. A zone is
                // skipped when it is held with the server's hash, already requested, or
                // unexplored. Distance is the squared distance from the zone centre to the layer's
                // centre.
                float mg = 64f;
                float cx = (L.X0 + L.X1) * .5f, cy = (L.Z0 + L.Z1) * .5f;
                foreach (KeyValuePair<long, PhotoIdx> kv in s_index) {
                    int x = KX(kv.Key), y = KY(kv.Key);
                    float wx = x * ZoneM, wz = y * ZoneM;
                    if (wx < L.X0 - mg || wx > L.X1 + mg || wz < L.Z0 - mg || wz > L.Z1 + mg) continue;
                    PhotoTile mine;
                    if (s_tiles.TryGetValue(kv.Key, out mine) && mine.Hash == kv.Value.Hash) continue;   // current
                    if (s_inFlight.Contains(kv.Key) || !ExpZone(x, y)) continue;
                    cand.Add(new KeyValuePair<float, long>((wx - cx) * (wx - cx) + (wz - cy) * (wz - cy), kv.Key));
                }
            }
            if (cand.Count == 0) return;
            cand.Sort(delegate (KeyValuePair<float, long> a, KeyValuePair<float, long> b) { return a.Key.CompareTo(b.Key); });
            ZPackage rows = new ZPackage();
            int n = Mathf.Min(MaxPerGet, cand.Count);
            rows.Write(Format); rows.Write(n);
            // This request replaces any in-flight marks left from a request that timed out.
            s_inFlight.Clear();
            for (int i = 0; i < n; i++) {
                rows.Write(KX(cand[i].Value)); rows.Write(KY(cand[i].Value));
                s_inFlight.Add(cand[i].Value);
            }
            s_getAt = now;
            GetsSent++;
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcGet, new object[] { rows });
        }

        // ---- the renderer ------------------------------------------------
        // Ground heights on a 1 m grid over the zone, 65 x 65 samples.
        static float[] ZoneHeights(Vector3 centre) {
            // Heights are laid out as h[z·65 + x], with row 0 at centre.z - 32. When the zone's
            // heightmap has no value at a point, the code tries the heightmap found there and then
            // the generated ground height. It returns null when no heightmap covers the centre,
            // and Shade then does nothing.
            Heightmap hm = Heightmap.FindHeightmap(centre);
            if (hm == null) return null;
            float[] h = new float[65 * 65];
            for (int z = 0; z <= ZoneM; z++)
                for (int x = 0; x <= ZoneM; x++) {
                    Vector3 p = new Vector3(centre.x - 32f + x, 0f, centre.z - 32f + z);
                    float y;
                    if (!hm.GetWorldHeight(p, out y)) {
                        Heightmap other = Heightmap.FindHeightmap(p);
                        if (other == null || !other.GetWorldHeight(p, out y)) y = ZoneSystem.instance.GetGroundHeight(p);
                    }
                    h[z * 65 + x] = y;
                }
            return h;
        }

        // Hillshading from the ground heights; water (below 30 m) is left alone.
        internal static void Shade(Color32[] px, float[] h) {
            // Scales each pixel's colour by a light factor from the local slope. Shade expects the
            // picture's row 0 at the zone's lowest z, the same order as ZoneHeights.
            float amount = Hillshade();
            if (h == null || amount <= 0f) return;
            float relief = ReliefExaggeration();
            float contrast = HillContrast();
            // The same direction that Capture gives the sun, so the shading falls the same way as
            // the rendered light.
            Vector3 sun = new Vector3(-0.375f, 0.848f, 0.375f).normalized;
            for (int row = 0; row < TilePx; row++)
                for (int col = 0; col < TilePx; col++) {
                    // Four pixels share each 1 m height cell, and col 255 gives gx 63, so gx + 1
                    // never leaves the 65-wide grid.
                    int gx = col / PxPerM, gz = row / PxPerM;
                    float h00 = h[gz * 65 + gx], h10 = h[gz * 65 + gx + 1];
                    float h01 = h[(gz + 1) * 65 + gx], h11 = h[(gz + 1) * 65 + gx + 1];
                    if ((h00 + h10 + h01 + h11) * 0.25f < 30f) continue;
                    // dx and dz are the height differences across the cell, each averaged over its
                    // two sides.
                    float dx = (h10 + h11 - (h00 + h01)) * 0.5f;
                    float dz = (h01 + h11 - (h00 + h10)) * 0.5f;
                    Vector3 n = new Vector3(-dx * relief, 1f, -dz * relief).normalized;
                    // Dividing by sun.y makes flat ground give exactly 1, so flat land keeps its
                    // colour; slopes facing the sun go above 1 and slopes facing away go below.
                    float k = Vector3.Dot(n, sun) / sun.y;
                    // For example, with contrast 1.25 a raw 1.2 becomes 1.25, while a raw 0.6
                    // would become 0.5 and is clamped to 0.66. With amount 1, a red of 200 then
                    // becomes 250.
                    k = Mathf.Clamp(1f + (k - 1f) * contrast, 0.66f, 1.3f);
                    k = 1f + (k - 1f) * amount;
                    Color32 c = px[row * TilePx + col];
                    c.r = (byte)Mathf.Min(255, Mathf.RoundToInt(c.r * k));
                    c.g = (byte)Mathf.Min(255, Mathf.RoundToInt(c.g * k));
                    c.b = (byte)Mathf.Min(255, Mathf.RoundToInt(c.b * k));
                    px[row * TilePx + col] = c;
                }
        }

        // The layers the photo camera draws; grass only when enabled.
        internal static int CullMask() {
            // Names that do not exist as layers are skipped, because NameToLayer returns -1 for
            // them.
            string[] names = { "Default", "Water", "piece", "terrain", "static_solid", "piece_nonsolid", "Default_small", "InstanceRenderer" };
            int mask = 0;
            foreach (string n in names) {
                if (n == "InstanceRenderer" && !Grass()) continue;
                int l = LayerMask.NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }

        // 0: transient (creatures, drops, ships, effects), not part of the
        // picture; 2: something whose data revision changes its look; 1: the rest.
        static readonly Dictionary<int, int> s_kind = new Dictionary<int, int>();
        /// <summary>
        /// s_tmpZdos is a shared scratch list for ZoneSig.
        /// </summary>
        static readonly List<ZDO> s_tmpZdos = new List<ZDO>();

        /// <summary>
        /// Cached per prefab hash for the whole session. A prefab that is not found is treated as
        /// transient (0), and that result is cached too.
        /// </summary>
        static int Kind(int prefab) {
            int k;
            if (s_kind.TryGetValue(prefab, out k)) return k;
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (go == null) k = 0;
            else if (go.GetComponent<Character>() != null || go.GetComponent<ItemDrop>() != null || go.GetComponent<Ship>() != null
                || go.GetComponent<Vagon>() != null || go.GetComponent<Projectile>() != null || go.GetComponent<Fish>() != null
                || go.GetComponent<RandomFlyingBird>() != null || go.GetComponent<Ragdoll>() != null
                || go.GetComponent<TimedDestruction>() != null || go.GetComponent<ZSFX>() != null
                || go.name.StartsWith("sfx_", StringComparison.OrdinalIgnoreCase)
                || go.name.StartsWith("vfx_", StringComparison.OrdinalIgnoreCase)
                || go.name.StartsWith("fx_", StringComparison.OrdinalIgnoreCase)) k = 0;
            else if (go.GetComponent<MineRock5>() != null || go.GetComponent<TerrainComp>() != null
                || go.GetComponent<Pickable>() != null || go.GetComponent<MineRock>() != null) k = 2;
            else k = 1;
            s_kind[prefab] = k;
            return k;
        }

        // A signature of the lasting objects in a zone: changes when one is
        // added, removed, moved or (kind 2) changes its data.
        internal static int ZoneSig(int x, int y) {
            // The per-object hashes are summed, so the order in which objects are found does not
            // matter; the sum is then multiplied by 31 and the count added. Positions go in at
            // 0.25 m steps (×4). Objects outside the zone's square or above 3000 m are skipped.
            if (ZDOMan.instance == null) return 0;
            s_tmpZdos.Clear();
            ZDOMan.instance.FindSectorObjects(new Vector2s(x, y), new SimulationDistance(0, 0, true), s_tmpZdos, null);
            uint sum = 0;
            int count = 0;
            float x0 = x * ZoneM - 32f, z0 = y * ZoneM - 32f;
            foreach (ZDO z in s_tmpZdos) {
                if (z == null) continue;
                Vector3 p = z.GetPosition();
                if (p.x < x0 || p.x >= x0 + 64f || p.z < z0 || p.z >= z0 + 64f || p.y > 3000f) continue;
                int kind = Kind(z.GetPrefab());
                if (kind == 0) continue;
                uint h = 2166136261;
                h = (h ^ (uint)z.m_uid.GetHashCode()) * 16777619;
                h = (h ^ (uint)Mathf.RoundToInt(p.x * 4f)) * 16777619;
                h = (h ^ (uint)Mathf.RoundToInt(p.y * 4f)) * 16777619;
                h = (h ^ (uint)Mathf.RoundToInt(p.z * 4f)) * 16777619;
                h = (h ^ (uint)z.GetPrefab()) * 16777619;
                if (kind == 2) h = (h ^ z.DataRevision) * 16777619;
                sum += h;
                count++;
            }
            return unchecked((int)sum * 31 + count);
        }

        // The same objects as ZoneSig, each with a readable description.
        internal static Dictionary<uint, string> ZoneObjects(int x, int y) {
            // Uses the same per-object hash as ZoneSig as its key, so two snapshots can be
            // compared; an object that moves shows up as one removal and one addition.
            Dictionary<uint, string> res = new Dictionary<uint, string>();
            if (ZDOMan.instance == null) return res;
            List<ZDO> zdos = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(new Vector2s(x, y), new SimulationDistance(0, 0, true), zdos, null);
            float x0 = x * ZoneM - 32f, z0 = y * ZoneM - 32f;
            foreach (ZDO z in zdos) {
                if (z == null) continue;
                Vector3 p = z.GetPosition();
                if (p.x < x0 || p.x >= x0 + 64f || p.z < z0 || p.z >= z0 + 64f || p.y > 3000f) continue;
                int kind = Kind(z.GetPrefab());
                if (kind == 0) continue;
                uint h = 2166136261;
                h = (h ^ (uint)z.m_uid.GetHashCode()) * 16777619;
                h = (h ^ (uint)Mathf.RoundToInt(p.x * 4f)) * 16777619;
                h = (h ^ (uint)Mathf.RoundToInt(p.y * 4f)) * 16777619;
                h = (h ^ (uint)Mathf.RoundToInt(p.z * 4f)) * 16777619;
                h = (h ^ (uint)z.GetPrefab()) * 16777619;
                if (kind == 2) h = (h ^ z.DataRevision) * 16777619;
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
                res[h] = (go != null ? go.name : z.GetPrefab().ToString()) + " @ " + p.ToString("F2")
                    + " uid " + z.m_uid + " rev " + z.DataRevision + " kind " + kind;
            }
            return res;
        }

        /// <summary>
        /// Entries only in the first map get "-", entries only in the second get "+", and "none"
        /// means no difference.
        /// </summary>
        internal static string DiffObjects(Dictionary<uint, string> before, Dictionary<uint, string> after) {
            List<string> d = new List<string>();
            foreach (KeyValuePair<uint, string> kv in before) if (!after.ContainsKey(kv.Key)) d.Add("-" + kv.Value);
            foreach (KeyValuePair<uint, string> kv in after) if (!before.ContainsKey(kv.Key)) d.Add("+" + kv.Value);
            return d.Count != 0 ? string.Join("; ", d.ToArray()) : "none";
        }

        /// <summary>
        /// Gets or creates a zone's record. Records live until ResetClient.
        /// </summary>
        internal static PhotoZone ZoneRec(long k) {
            PhotoZone z;
            if (!s_zones.TryGetValue(k, out z)) { z = new PhotoZone(); s_zones[k] = z; }
            return z;
        }

        // The loaded, settled zone around the player most worth a photo: a
        // test request, then one never photographed, then one of another
        // season, then one whose objects changed, then one older than
        // max_age_min. Ties go to the nearest.
        static bool Pick(float now, out int bx, out int by, out string reason, out int bsig) {
            // Gives up while the player is missing, teleporting, or above 3000 m.
            bx = by = 0; reason = null; bsig = 0;
            Player pl = Player.m_localPlayer;
            if (pl == null || pl.IsTeleporting() || ZoneSystem.instance == null || ZNetScene.instance == null) return false;
            Vector3 pos = pl.transform.position;
            if (pos.y > 3000f) return false;
            Vector2s zone = ZoneSystem.GetZone(pos);
            int rad = Radius();
            float settle = SettleS(), gap = MinGapS(), maxAge = MaxAgeS();
            long srvNow = ServerNow();
            int season = CurrentSeason();
            int best = -1;
            float bestD = float.MaxValue;
            int sigBudget = 3;
            for (int dy = -rad; dy <= rad; dy++)
                for (int dx = -rad; dx <= rad; dx++) {
                    int x = zone.x + dx, y = zone.y + dy;
                    long k = Key(x, y);
                    PhotoZone rec = ZoneRec(k);
                    Vector2s zid = new Vector2s(x, y);
                    // A zone that is not loaded or not ready restarts its settle clock, so it must
                    // stay ready for settle_s seconds without a break before it can be
                    // photographed.
                    if (!ZoneSystem.instance.IsZoneLoaded(zid) || !ZNetScene.instance.IsAreaReady(ZoneSystem.GetZonePos(zid))) {
                        rec.ReadySince = -1f;
                        continue;
                    }
                    if (rec.ReadySince < 0f) rec.ReadySince = now;
                    if (now - rec.ReadySince < settle) continue;
                    // A first signature is always computed. Refreshing a signature older than 4 s
                    // is limited to three per call; the budget may go below zero for first-time
                    // ones.
                    if ((!rec.HaveSig || now - rec.SigAt > 4f) && (sigBudget > 0 || !rec.HaveSig)) {
                        sigBudget--;
                        rec.Sig = ZoneSig(x, y); rec.HaveSig = true; rec.SigAt = now;
                    }
                    PhotoIdx ix;
                    bool held = s_index.TryGetValue(k, out ix);
                    int prio;
                    string why;
                    // The reasons go from highest to lowest priority: test 9, new 4, season 3,
                    // changed 2, old 1. "new" also requires that this session never captured the
                    // zone.
                    if (HasTestPrio && x == TestPrioX && y == TestPrioY) { prio = 9; why = "test"; }
                    else if (!held && rec.CapturedAt < 0f) { prio = 4; why = "new"; }
                    else if (held && season != 0 && ix.Season != 0 && ix.Season != season) { prio = 3; why = "season"; }
                    else if (held && rec.HaveSig && ix.Sig != rec.Sig
                        && (rec.CapturedAt < 0f || now - rec.CapturedAt >= gap)
                        && srvNow - ix.Stamp >= (long)(gap * 1e7f)) { prio = 2; why = "changed"; }
                    else if (held && srvNow - ix.Stamp >= (long)(maxAge * 1e7f)
                        && (rec.CapturedAt < 0f || now - rec.CapturedAt >= maxAge)) { prio = 1; why = "old"; }
                    else continue;
                    // The distance is squared and in zones. A higher priority always wins; among
                    // equals the nearer zone wins, and an exact tie keeps the first zone scanned.
                    float d = dx * dx + dy * dy;
                    if (prio > best || (prio == best && d < bestD)) {
                        best = prio; bestD = d; bx = x; by = y; reason = why; bsig = rec.Sig;
                    }
                }
            return best >= 0;
        }

        // Ground height at a point, never below the water line; tracks the lowest.
        static float GroundAt(float x, float z, ref float lo) {
            // Lowers lo to the lowest raw ground height seen, and raises the returned height to
            // the 30 m water line.
            float g = ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z));
            if (g < lo) lo = g;
            return Mathf.Max(g, 30f);
        }

        // Renders the zone from straight above under a fixed sun and ambient,
        // restores the scene's lighting, then reads the picture back.
        internal static bool Capture(int x, int y, int sig, string reason) {
            // Returns false while an earlier capture is still pending or when there is no GPU.
            if (s_pending || !HasGraphics) return false;
            Stopwatch sw = Stopwatch.StartNew();
            int ss = Supersample();
            int size = TilePx * ss;
            if (s_cam == null) {
                GameObject go = new GameObject("ZalneNexPhotoCam");
                UnityEngine.Object.DontDestroyOnLoad(go);
                s_cam = go.AddComponent<Camera>();
                // Disabled, so the camera draws only when Render is called below.
                s_cam.enabled = false;
            }
            if (s_rt == null || s_rt.width != size) {
                if (s_rt != null) { s_rt.Release(); UnityEngine.Object.Destroy(s_rt); }
                s_rt = new RenderTexture(size, size, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                s_rt.name = "ZalneNexPhotoMap";
                s_rt.antiAliasing = 1;
                s_rt.Create();
            }
            Vector3 centre = ZoneSystem.GetZonePos(new Vector2s(x, y));
            // Camera height: 80 m above the highest of 25 ground samples 16 m apart. For example,
            // a top of 120 m puts the camera at 200 m. With the lowest ground at 25 m, the far
            // plane is 200 - 25 + 40 = 215, reaching 40 m below it.
            float top = -1000f, low = 10000f;
            for (int j = 0; j <= 4; j++)
                for (int i = 0; i <= 4; i++)
                    top = Mathf.Max(top, GroundAt(centre.x - 32f + i * 16f, centre.z - 32f + j * 16f, ref low));
            float camY = top + 80f;
            Camera cam = s_cam;
            cam.orthographic = true;
            // An orthographic size is half the view height, so 32 gives 64 m, exactly one zone, on
            // a square image. Euler(90, 0, 0) looks straight down.
            cam.orthographicSize = 32f;
            cam.aspect = 1f;
            cam.transform.position = new Vector3(centre.x, camY, centre.z);
            cam.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            cam.nearClipPlane = 1f;
            cam.farClipPlane = camY - Mathf.Min(low, 30f) + 40f;
            // The mask is recomputed every 600 frames, so changes to the grass setting take
            // effect.
            if (s_mask < 0 || Time.frameCount % 600 == 0) s_mask = CullMask();
            cam.cullingMask = s_mask;
            // All zeros make every layer cull at the far plane only.
            cam.layerCullDistances = new float[32];
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            cam.allowHDR = false;
            cam.allowMSAA = false;
            cam.useOcclusionCulling = false;
            cam.depthTextureMode = DepthTextureMode.Depth;
            cam.targetTexture = s_rt;

            EnvMan env = EnvMan.instance;
            // The scene's sun, fog, ambient, shader globals and LOD bias are saved here; the
            // finally block below puts each one back.
            Light sun = env != null ? env.m_dirLight : null;
            Quaternion sunRot = Quaternion.identity;
            Color sunCol = Color.white;
            float sunInt = 1f, sunShStr = 1f;
            LightShadows sunSh = LightShadows.None;
            if (sun != null) {
                sunRot = sun.transform.rotation;
                sunCol = sun.color;
                sunInt = sun.intensity;
                sunSh = sun.shadows;
                sunShStr = sun.shadowStrength;
            }
            bool fog = RenderSettings.fog;
            float fogDensity = RenderSettings.fogDensity;
            AmbientMode ambMode = RenderSettings.ambientMode;
            Color ambLight = RenderSettings.ambientLight;
            Vector4 gSunDir = Shader.GetGlobalVector(id_sunDir);
            Color gSunCol = Shader.GetGlobalColor(id_sunColor);
            Color gAmb = Shader.GetGlobalColor(id_amb);
            Color gSunFog = Shader.GetGlobalColor(id_sunFog);
            float gWet = Shader.GetGlobalFloat(id_wet);
            float gWind = Shader.GetGlobalFloat(id_wind);
            float gWindA = Shader.GetGlobalFloat(id_windA);
            float lodBias = QualitySettings.lodBias;
            Vector4 gWind1 = Shader.GetGlobalVector(id_wind1);
            Vector4 gWind2 = Shader.GetGlobalVector(id_wind2);
            // Collects only the renderers this call turned off, so restoring cannot enable a
            // renderer that was already off.
            List<Renderer> hidden = new List<Renderer>();
            try {
                // weather particles and environment objects stay out of the picture
                if (env != null) {
                    GameObject[] psys = f_psys != null ? f_psys.GetValue(env) as GameObject[] : null;
                    if (psys != null) {
                        foreach (GameObject ps in psys) {
                            if (ps == null) continue;
                            foreach (Renderer r in ps.GetComponentsInChildren<Renderer>())
                                if (r.enabled) { r.enabled = false; hidden.Add(r); }
                        }
                    }
                    GameObject envObj = f_envObj != null ? f_envObj.GetValue(env) as GameObject : null;
                    if (envObj != null) {
                        foreach (Renderer r in envObj.GetComponentsInChildren<Renderer>())
                            if (r.enabled) { r.enabled = false; hidden.Add(r); }
                    }
                }
                Vector3 dir = new Vector3(-0.375f, 0.848f, 0.375f).normalized;
                Color col = new Color(1f, 0.97f, 0.92f);
                float inten = SunIntensity();
                if (sun != null) {
                    sun.transform.rotation = Quaternion.LookRotation(-dir);
                    sun.color = col;
                    sun.intensity = inten;
                    sun.shadows = Shadows() ? LightShadows.Soft : LightShadows.None;
                    sun.shadowStrength = ShadowStrength();
                }
                Color amb = new Color(0.62f, 0.66f, 0.72f) * Ambient();
                RenderSettings.fog = false;
                RenderSettings.fogDensity = 0f;
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = amb;
                Shader.SetGlobalVector(id_sunDir, dir);
                Shader.SetGlobalColor(id_sunColor, col * inten);
                Shader.SetGlobalColor(id_amb, amb);
                Shader.SetGlobalColor(id_sunFog, new Color(0f, 0f, 0f, 0f));
                Shader.SetGlobalFloat(id_wet, 0f);
                Shader.SetGlobalFloat(id_wind, 0f);
                Shader.SetGlobalFloat(id_windA, 0f);
                Shader.SetGlobalVector(id_wind1, Vector4.zero);
                Shader.SetGlobalVector(id_wind2, Vector4.zero);
                // Raises the LOD bias to at least 6 for the render, favouring higher-detail LOD
                // levels when seen from high above.
                QualitySettings.lodBias = Mathf.Max(lodBias, 6f);
                cam.Render();
            } finally {
                // Runs even when Render throws, so the scene's lighting is never left in photo
                // mode.
                if (sun != null) {
                    sun.transform.rotation = sunRot;
                    sun.color = sunCol;
                    sun.intensity = sunInt;
                    sun.shadows = sunSh;
                    sun.shadowStrength = sunShStr;
                }
                RenderSettings.fog = fog;
                RenderSettings.fogDensity = fogDensity;
                RenderSettings.ambientMode = ambMode;
                RenderSettings.ambientLight = ambLight;
                Shader.SetGlobalVector(id_sunDir, gSunDir);
                Shader.SetGlobalColor(id_sunColor, gSunCol);
                Shader.SetGlobalColor(id_amb, gAmb);
                Shader.SetGlobalColor(id_sunFog, gSunFog);
                Shader.SetGlobalFloat(id_wet, gWet);
                Shader.SetGlobalFloat(id_wind, gWind);
                Shader.SetGlobalFloat(id_windA, gWindA);
                Shader.SetGlobalVector(id_wind1, gWind1);
                Shader.SetGlobalVector(id_wind2, gWind2);
                QualitySettings.lodBias = lodBias;
                foreach (Renderer r in hidden) if (r != null) r.enabled = true;
                cam.targetTexture = null;
            }
            // From here the capture is pending until Finish, a failed readback, or Tick's 5 s
            // timeout clears it.
            s_pending = true;
            s_pendingAt = Time.unscaledTime;
            s_pSeason = CurrentSeason();
            Stopwatch hsw = Stopwatch.StartNew();
            // The heights are sampled now, on the main thread, and timed.
            s_pHeights = ZoneHeights(centre);
            hsw.Stop();
            LastHeightMs = hsw.Elapsed.TotalMilliseconds;
            HeightMsSum += LastHeightMs;
            s_pX = x; s_pY = y; s_pSig = sig; s_pSS = ss;
            // These reasons set the "changed" upload flag, which lets the server replace a zone
            // stored less than 20 s ago.
            s_pChanged = reason == "changed" || reason == "test" || reason == "season";
            s_pReason = reason;
            LastReason = reason;
            int gen = ++s_gen;
            // With async readback, Finish runs later in the callback. Without it, the pixels are
            // read synchronously and Finish runs before this method returns.
            if (SystemInfo.supportsAsyncGPUReadback) {
                AsyncGPUReadback.Request(s_rt, 0, TextureFormat.RGBA32, req => OnReadback(req, gen));
            } else {
                Texture2D tmp = new Texture2D(size, size, TextureFormat.RGBA32, false);
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = s_rt;
                tmp.ReadPixels(new Rect(0f, 0f, size, size), 0, 0, false);
                RenderTexture.active = prev;
                byte[] raw = tmp.GetRawTextureData();
                UnityEngine.Object.Destroy(tmp);
                Finish(raw);
            }
            sw.Stop();
            LastCaptureMs = sw.Elapsed.TotalMilliseconds;
            CaptureMsSum += LastCaptureMs;
            if (LastCaptureMs > CaptureMsMax) CaptureMsMax = LastCaptureMs;
            s_capturedThisFrame = true;
            // Recorded at the time of the render, not the upload, and read by Pick's gap and age
            // checks.
            ZoneRec(Key(x, y)).CapturedAt = Time.unscaledTime;
            return true;
        }

        // A readback that belongs to an older capture is ignored.
        static void OnReadback(AsyncGPUReadbackRequest req, int gen) {
            // A stale generation returns without clearing s_pending, because the newer capture now
            // owns that flag. A failed request clears it so captures can resume.
            if (gen != s_gen) return;
            try {
                if (req.hasError) {
                    s_pending = false;
                    PrireTo.Quiet.Once("PhotoMap: readback", new Exception("AsyncGPUReadback failed"));
                    return;
                }
                Finish(req.GetData<byte>(0).ToArray());
            } catch (Exception ex) {
                s_pending = false;
                PrireTo.Quiet.Once("PhotoMap: readback", ex);
            }
        }

        // Downsamples, shades and encodes the picture, keeps it as our own
        // tile and uploads it.
        static void Finish(byte[] raw) {
            // Expects tightly packed RGBA32, size × size × 4 bytes; a shorter buffer is dropped.
            // The finally block clears the pending flag in every case.
            Stopwatch sw = Stopwatch.StartNew();
            try {
                int ss = s_pSS, size = TilePx * ss, n = ss * ss;
                if (raw == null || raw.Length < size * size * 4) return;
                Color32[] px = new Color32[TilePx * TilePx];
                for (int y = 0; y < TilePx; y++)
                    for (int x = 0; x < TilePx; x++) {
                        int r = 0, g = 0, b = 0;
                        for (int sy = 0; sy < ss; sy++)
                            for (int sx = 0; sx < ss; sx++) {
                                // Sums the ss×ss block under output pixel (x, y). For example,
                                // with ss = 2 and size 512, pixel (1, 0) averages source pixels
                                // (2..3, 0..1). Alpha is set to 255.
                                int i = ((y * ss + sy) * size + x * ss + sx) * 4;
                                r += raw[i]; g += raw[i + 1]; b += raw[i + 2];
                            }
                        px[y * TilePx + x] = new Color32((byte)(r / n), (byte)(g / n), (byte)(b / n), 255);
                    }
                Stopwatch shw = Stopwatch.StartNew();
                Shade(px, s_pHeights);
                shw.Stop();
                LastShadeMs = shw.Elapsed.TotalMilliseconds;
                ShadeMsSum += LastShadeMs;
                if (s_encTex == null) {
                    s_encTex = new Texture2D(TilePx, TilePx, TextureFormat.RGB24, false);
                    s_encTex.name = "ZalneNexPhotoEnc";
                }
                // The reusable RGB24 texture holds the pixels only so they can be encoded as a
                // JPG.
                s_encTex.SetPixels32(px);
                s_encTex.Apply(false);
                byte[] jpg = ImageConversion.EncodeToJPG(s_encTex, JpgQuality());
                LastPx = px;
                PhotoTile t = new PhotoTile();
                // The stamp is the client's estimate of the server clock; RPC_Ack replaces it with
                // the server's own stamp.
                t.X = s_pX; t.Y = s_pY; t.Stamp = ServerNow(); t.Hash = Fnv(jpg); t.Sig = s_pSig;
                t.Season = s_pSeason; t.Jpg = jpg; t.Mine = true;
                // Our own tile goes into s_tiles and its chunk is marked at once, so it shows
                // before the server has replied.
                s_tiles[Key(t.X, t.Y)] = t;
                MarkChunk(t.X, t.Y);
                Captures++;
                LastX = t.X; LastY = t.Y; LastSig = t.Sig;
                LastAt = Time.unscaledTime;
                LastBytes = jpg.Length;
                PhotoZone rec = ZoneRec(Key(t.X, t.Y));
                rec.Count++;
                rec.Reason = s_pReason;
                if (s_pReason == "season") { SeasonCaptures++; LastSeasonX = t.X; LastSeasonY = t.Y; }
                BytesSum += jpg.Length;
                if (jpg.Length < BytesMin) BytesMin = jpg.Length;
                if (jpg.Length > BytesMax) BytesMax = jpg.Length;
                if (ZRoutedRpc.instance != null && ZNet.instance != null) {
                    ZPackage up = new ZPackage();
                    // The payload order must match what RPC_Up reads: Format, x, y, flags, sig,
                    // season, jpg.
                    up.Write(Format); up.Write(t.X); up.Write(t.Y); up.Write(s_pChanged ? 1 : 0);
                    up.Write(t.Sig); up.Write(t.Season); up.Write(jpg);
                    ZRoutedRpc.instance.InvokeRoutedRPC(RpcUp, new object[] { up });
                    UploadsSent++;
                }
            } finally {
                s_pending = false;
                sw.Stop();
                LastProcMs = sw.Elapsed.TotalMilliseconds;
                ProcMsSum += LastProcMs;
            }
        }

        // ---- explored map ------------------------------------------------
        // Reads the minimap's explored bits; false when they are unusable.
        internal static bool View(Minimap mm) {
            // Returns false, and leaves the map unusable for drawing and downloads, when a
            // reflected field is missing or an array is shorter than side × side.
            if (mm == null || f_explored == null || f_others == null) return false;
            s_e = f_explored.GetValue(mm) as bool[];
            s_o = f_others.GetValue(mm) as bool[];
            s_sh = f_shared != null && (bool)f_shared.GetValue(mm);
            s_ts = mm.m_textureSize;
            s_ps = mm.m_pixelSize;
            return s_e != null && s_o != null && s_ts > 0 && s_ps > 0f
                && s_e.Length >= s_ts * s_ts && s_o.Length >= s_ts * s_ts;
        }

        /// <summary>
        /// Pixels outside the map count as unexplored. Bits explored by others count only while
        /// shared map data is shown.
        /// </summary>
        static bool Exp(int x, int y) {
            if (x < 0 || y < 0 || x >= s_ts || y >= s_ts) return false;
            int i = y * s_ts + x;
            return s_e[i] || (s_sh && s_o[i]);
        }

        // Explored-ness at a world point, bilinear over the map's pixels.
        internal static float ExpAt(float wx, float wz) {
            // Maps the world point to a map pixel with the world centre at half the texture side,
            // then blends the four neighbours bilinearly. For example, with side 2048 and 12 m per
            // pixel, wx = 120 gives fx = 1034.
            if (s_e == null) return 0f;
            float fx = wx / s_ps + s_ts * 0.5f, fz = wz / s_ps + s_ts * 0.5f;
            int ix = Mathf.FloorToInt(fx), iz = Mathf.FloorToInt(fz);
            float tx = fx - ix, tz = fz - iz;
            float e00 = Exp(ix, iz) ? 1f : 0f, e10 = Exp(ix + 1, iz) ? 1f : 0f;
            float e01 = Exp(ix, iz + 1) ? 1f : 0f, e11 = Exp(ix + 1, iz + 1) ? 1f : 0f;
            return Mathf.Lerp(Mathf.Lerp(e00, e10, tx), Mathf.Lerp(e01, e11, tx), tz);
        }

        // A hash of the explored pixels under a chunk; 0 when none is explored.
        internal static long ExploredSig(PhotoChunk ch) {
            // Hashes the explored bits over the pixel rectangle under the chunk. 0 is kept to mean
            // "nothing explored", so a real hash of 0 becomes 1. Draw rebuilds a chunk when its
            // value changes and hides it while the value is 0.
            float x0 = ch.XMin, z0 = ch.ZMin;
            int px0 = Mathf.FloorToInt(x0 / s_ps + s_ts * 0.5f), px1 = Mathf.CeilToInt((x0 + ChunkM) / s_ps + s_ts * 0.5f);
            int pz0 = Mathf.FloorToInt(z0 / s_ps + s_ts * 0.5f), pz1 = Mathf.CeilToInt((z0 + ChunkM) / s_ps + s_ts * 0.5f);
            long h = 1469598103L;
            bool any = false;
            for (int z = pz0; z <= pz1; z++)
                for (int x = px0; x <= px1; x++) {
                    bool e = Exp(x, z);
                    any |= e;
                    h = h * 31L + (e ? 7L : 3L);
                }
            if (!any) return 0L;
            return h != 0L ? h : 1L;
        }

        // The coarsest power-of-two step that still has a texel per two
        // screen pixels.
        internal static int LodFor(float mPerScreenPx) {
            // The step doubles while a texel, lod / 4 m wide, stays at most half the metres per
            // screen pixel. For example, 1.0 m per pixel gives 4, 0.3 gives 1, and 5 gives 16, the
            // cap.
            int lod = 1;
            while (lod < MaxLod && lod * 2f / PxPerM <= mPerScreenPx) lod *= 2;
            return lod;
        }

        // Re-reads the look settings on the next tick.
        internal static void RefreshLook() {
            // Tick reloads the config once the current time reaches s_nextCfg, so setting it to 0
            // forces a reload on the next call.
            s_nextCfg = 0f;
        }

        /// <summary>
        /// A smoothstep from a to b: 0 at or below a, 1 at or above b, an S curve between. For
        /// example, SS(0.35, 0.65, 0.5) = 0.5.
        /// </summary>
        private static float SS(float a, float b, float x) {
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        // A zone's photo changed: its chunk and all eight neighbours rebuild
        // on their next draw, because the feather reads the neighbours too.
        static void MarkChunk(int zx, int zy) {
            // Chunks that do not exist are not created for neighbours; only the zone's own chunk
            // is created if absent.
            for (int dy = -1; dy <= 1; dy++)
                for (int dx = -1; dx <= 1; dx++) {
                    if (dx == 0 && dy == 0) continue;
                    PhotoChunk c;
                    if (s_chunks.TryGetValue(ChunkKeyOf(zx + dx, zy + dy), out c)) c.Dirty = true;
                }
            long k = ChunkKeyOf(zx, zy);
            PhotoChunk me;
            if (!s_chunks.TryGetValue(k, out me)) { me = new PhotoChunk(); me.CX = FloorDiv(zx, ChunkZones); me.CY = FloorDiv(zy, ChunkZones); s_chunks[k] = me; }
            me.Dirty = true;
        }

        /// <summary>
        /// Removes a held photo and marks its chunk and neighbours; the server index entry stays.
        /// </summary>
        internal static void ForgetTile(int zx, int zy) {
            s_tiles.Remove(Key(zx, zy));
            MarkChunk(zx, zy);
        }

        // Test seam: puts a tile in place locally, without the server.
        internal static void PutTestTile(PhotoTile t) {
            // The tile goes straight into s_tiles and its chunks are marked, as with a downloaded
            // one.
            s_tiles[Key(t.X, t.Y)] = t;
            MarkChunk(t.X, t.Y);
        }

        // At most 48 decoded tiles are kept; the least recently used goes.
        const int DecodedCap = 48;
        /// <summary>
        /// Cached pixels per zone, with s_decodedOrder listing keys from least to most recently
        /// used.
        /// </summary>
        static readonly Dictionary<long, KeyValuePair<byte[], Color32[]>> s_decoded = new Dictionary<long, KeyValuePair<byte[], Color32[]>>();
        static readonly List<long> s_decodedOrder = new List<long>();

        /// <summary>
        /// A hit needs the same JPG array by reference, so a replaced tile decodes again. On a
        /// miss, the zone's old buffer is reused. Failing that, when 48 entries are held, the least
        /// recently used entry is evicted and its buffer reused. A failed decode returns false and
        /// caches nothing.
        /// </summary>
        internal static bool DecodeCached(long key, PhotoTile t, out Color32[] px) {
            px = null;
            if (t == null || t.Jpg == null || t.Jpg.Length == 0) return false;
            KeyValuePair<byte[], Color32[]> hit;
            if (s_decoded.TryGetValue(key, out hit) && ReferenceEquals(hit.Key, t.Jpg)) {
                px = hit.Value; s_decodedOrder.Remove(key); s_decodedOrder.Add(key);
                return true;
            }
            Color32[] buf = hit.Value != null && hit.Value.Length == 256 * 256 ? hit.Value : null;
            if (buf == null && s_decoded.Count >= DecodedCap && s_decodedOrder.Count > 0) {
                long evict = s_decodedOrder[0];
                s_decodedOrder.RemoveAt(0);
                KeyValuePair<byte[], Color32[]> old;
                if (s_decoded.TryGetValue(evict, out old)) { buf = old.Value; s_decoded.Remove(evict); }
            }
            if (buf == null) buf = new Color32[256 * 256];
            if (!Decode(t.Jpg, buf)) return false;
            s_decoded[key] = new KeyValuePair<byte[], Color32[]>(t.Jpg, buf);
            s_decodedOrder.Remove(key);
            s_decodedOrder.Add(key);
            px = buf;
            return true;
        }

        /// <summary>
        /// LoadImage resizes the shared texture to the JPG's size, and anything other than 256 ×
        /// 256 is refused, so the copy below always fills exactly one tile.
        /// </summary>
        internal static bool Decode(byte[] jpg, Color32[] into) {
            if (jpg == null || jpg.Length == 0) return false;
            if (s_decTex == null) {
                s_decTex = new Texture2D(2, 2, TextureFormat.RGB24, false);
                s_decTex.name = "ZalneNexPhotoDec";
            }
            if (!ImageConversion.LoadImage(s_decTex, jpg, false)
                 || s_decTex.width != TilePx || s_decTex.height != TilePx) return false;
            Color32[] g = s_decTex.GetPixels32();
            Array.Copy(g, into, TilePx * TilePx);
            return true;
        }

        // Builds a chunk's texture at the given level of detail: the photos,
        // regraded, with alpha from the explored map and a feather towards
        // zones without a photo.
        internal static void BuildChunk(PhotoChunk ch, int lod) {
            // The output side and the texels per zone shrink with the step. For example, lod 4
            // gives a 256 px chunk texture with 64 texels per zone.
            int outN = ChunkPx / lod, reps = TilePx / lod;
            // scratch buffers: one per output size
            Color32[] px;
            if (!s_bufs.TryGetValue(outN, out px)) { px = new Color32[outN * outN]; s_bufs[outN] = px; }
            Stopwatch sw = Stopwatch.StartNew();
            float ox = ch.XMin, oz = ch.ZMin;
            // One explored sample every 4 m across the chunk, softened by a smoothstep between
            // 0.35 and 0.65, so partly explored edges fade in.
            for (int sy = 0; sy < 65; sy++)
                for (int sx = 0; sx < 65; sx++)
                    s_alpha[sy * 65 + sx] = SS(0.35f, 0.65f, ExpAt(ox + sx * 4f, oz + sy * 4f));
            // Cleared to transparent black, so zones without a photo show nothing.
            Array.Clear(px, 0, px.Length);
            int used = 0;
            for (int cz = 0; cz < ChunkZones; cz++)
                for (int cx = 0; cx < ChunkZones; cx++) {
                    PhotoTile t;
                    int zx = ch.CX * ChunkZones + cx, zy = ch.CY * ChunkZones + cz;
                    Color32[] src;
                    if (!s_tiles.TryGetValue(Key(zx, zy), out t) || !DecodeCached(Key(zx, zy), t, out src)) continue;
                    used++;
                    // inner feather: does this zone face an edge with NO photo?
                    float fA = s_feather;
                    bool eL = !s_tiles.ContainsKey(Key(zx - 1, zy)), eR = !s_tiles.ContainsKey(Key(zx + 1, zy));
                    bool eD = !s_tiles.ContainsKey(Key(zx, zy - 1)), eU = !s_tiles.ContainsKey(Key(zx, zy + 1));
                    bool eDL = !s_tiles.ContainsKey(Key(zx - 1, zy - 1)), eDR = !s_tiles.ContainsKey(Key(zx + 1, zy - 1));
                    bool eUL = !s_tiles.ContainsKey(Key(zx - 1, zy + 1)), eUR = !s_tiles.ContainsKey(Key(zx + 1, zy + 1));
                    // Feathering happens only when one of the eight neighbouring zones has no
                    // photo; a zone surrounded by photos keeps full alpha.
                    bool feather = fA > 0f && (eL || eR || eD || eU || eDL || eDR || eUL || eUR);
                    for (int ty = 0; ty < reps; ty++) {
                        // Each output texel takes the source pixel at the centre of its lod × lod
                        // block, rather than averaging the block.
                        int jj = ty * lod + lod / 2;
                        int fz = cz * TilePx + jj;
                        // Chunk pixel to metres (÷4) to alpha-grid cell (÷4). For example, lod 4,
                        // zone row 1, ty = 10 gives jj = 42 and fz = 298, so uz ≈ 18.66: cell 18,
                        // weight 0.66. The cap at 63 keeps the +1 row inside the grid.
                        float uz = (fz + .5f) / PxPerM / 4f;
                        int izz0 = Mathf.Min((int)uz, 63);
                        float tzy = uz - izz0;
                        for (int tx = 0; tx < reps; tx++) {
                            int ii = tx * lod + lod / 2;
                            int fx = cx * TilePx + ii;
                            float e = (fx + .5f) / PxPerM / 4f;
                            int ix0 = Mathf.Min((int)e, 63);
                            float tx0 = e - ix0;
                            float ta = Mathf.Lerp(Mathf.Lerp(s_alpha[izz0 * 65 + ix0], s_alpha[izz0 * 65 + ix0 + 1], tx0),
                                                  Mathf.Lerp(s_alpha[(izz0 + 1) * 65 + ix0], s_alpha[(izz0 + 1) * 65 + ix0 + 1], tx0), tzy);
                            if (feather) {   // distances in metres to each photo-less edge and corner
                                // gx and gz are the texel's distances in metres to the zone's left
                                // and right edges; dx and dz to its bottom and top.
                                float gx = (ii + .5f) / PxPerM, gz = (TilePx - ii - .5f) / PxPerM;
                                float dx = (jj + .5f) / PxPerM, dz = (TilePx - jj - .5f) / PxPerM, f = 1f;
                                // The smallest fade wins. For example, with an 8 m feather, a
                                // texel 2 m from a photo-less left edge gets SS(0, 8, 2) ≈ 0.16.
                                if (eL) f = Mathf.Min(f, SS(0f, fA, gx));
                                if (eR) f = Mathf.Min(f, SS(0f, fA, gz));
                                if (eD) f = Mathf.Min(f, SS(0f, fA, dx));
                                if (eU) f = Mathf.Min(f, SS(0f, fA, dz));
                                // Diagonal neighbours fade by Euclidean distance to the shared
                                // corner.
                                if (eDL) f = Mathf.Min(f, SS(0f, fA, Mathf.Sqrt(gx * gx + dx * dx)));
                                if (eDR) f = Mathf.Min(f, SS(0f, fA, Mathf.Sqrt(gz * gz + dx * dx)));
                                if (eUL) f = Mathf.Min(f, SS(0f, fA, Mathf.Sqrt(gx * gx + dz * dz)));
                                if (eUR) f = Mathf.Min(f, SS(0f, fA, Mathf.Sqrt(gz * gz + dz * dz)));
                                ta *= f;
                            }
                            Color32 c = src[jj * TilePx + ii];
                            // Applies colour gain, then offset, per channel, clamped to 0..255.
                            c.r = (byte)Mathf.Clamp(Mathf.RoundToInt(c.r * s_gain.x + s_off.x), 0, 255);
                            c.g = (byte)Mathf.Clamp(Mathf.RoundToInt(c.g * s_gain.y + s_off.y), 0, 255);
                            c.b = (byte)Mathf.Clamp(Mathf.RoundToInt(c.b * s_gain.z + s_off.z), 0, 255);
                            c.a = (byte)Mathf.RoundToInt(ta * 255f);
                            px[(cz * reps + ty) * outN + cx * reps + tx] = c;
                        }
                    }
                }
            // A texture of the wrong size is replaced. The new one has mipmaps, which Apply(true,
            // false) regenerates, and keeps its pixels readable.
            if (ch.Tex != null && ch.Tex.width != outN) { UnityEngine.Object.Destroy(ch.Tex); ch.Tex = null; }
            if (ch.Tex == null) {
                ch.Tex = new Texture2D(outN, outN, TextureFormat.RGBA32, true, false);
                ch.Tex.name = "ZalneNexPhotoMap";
                ch.Tex.wrapMode = TextureWrapMode.Clamp;
                ch.Tex.filterMode = FilterMode.Trilinear;
                ch.Tex.anisoLevel = 0;
            }
            ch.Tex.SetPixels32(px);
            ch.Tex.Apply(true, false);
            ch.Dirty = false;
            ch.Lod = lod;
            sw.Stop();
            ChunkBuilds++;
            ChunkBuildMsSum += sw.Elapsed.TotalMilliseconds;
            // A chunk with no decodable photo is destroyed and removed; a later tile recreates it
            // through MarkChunk.
            if (used == 0) {   // no photos at all
                DropChunk(ch, true); s_chunks.Remove(Key(ch.CX, ch.CY));
            }
        }

        // Frees the texture; `images` destroys the chunk's images too, else
        // they are only hidden.
        static void DropChunk(PhotoChunk c, bool images) {
            // Either way the texture is freed and the chunk is marked dirty, so its next draw
            // rebuilds it.
            if (images) {
                for (int l = 0; l < 2; l++) { if (c.Img[l] != null) UnityEngine.Object.Destroy(c.Img[l].gameObject); c.Img[l] = null; }
            } else {
                for (int l = 0; l < 2; l++)
                    if (c.Img[l] != null && c.Img[l].gameObject.activeSelf)
                        c.Img[l].gameObject.SetActive(false);
            }
            if (c.Tex != null) UnityEngine.Object.Destroy(c.Tex);
            c.Tex = null; c.Dirty = true;
        }

        /// <summary>
        /// Creates a holder stretched over the map image with a RectMask2D, so photos clip to the
        /// map's rectangle. It is rebuilt when the map image changes.
        /// </summary>
        static void EnsureLayer(Layer L, RawImage img, RectTransform pinRoot) {
            if (L.Root == null || !ReferenceEquals(L.For, (object)img)) {
                GameObject go = new GameObject("ZalneNexPhotoMap");
                go.AddComponent<RectTransform>();
                go.AddComponent<RectMask2D>();
                RectTransform rt = (RectTransform)go.transform;
                rt.SetParent(img.rectTransform, false);
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.pivot = img.rectTransform.pivot;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
                rt.localScale = Vector3.one;
                rt.localRotation = Quaternion.identity;
                L.Root = rt; L.For = img;
            }
            // Below the pin root, and above the other map overlays.
            Transform par = L.Root.parent;
            // When the pins share the parent, the holder is kept at or below the pin root's
            // sibling index, so pins draw on top.
            int su = int.MaxValue;
            if (pinRoot != null && pinRoot.parent == par) {
                su = pinRoot.GetSiblingIndex();
                if (L.Root.GetSiblingIndex() > su) { L.Root.SetSiblingIndex(su); su = pinRoot.GetSiblingIndex(); }
            } else if (pinRoot != null && L.Root.GetSiblingIndex() != par.childCount - 1) L.Root.SetAsLastSibling();
            Transform tar = par.Find("ZalneNexTarMap"), sat = par.Find("SatelliteMap");
            // Moving the root to a higher sibling's index puts it just above that sibling. The
            // photos draw over ZalneNexTarMap and SatelliteMap and stay under the pins.
            if (tar != null && tar.GetSiblingIndex() < su && tar.GetSiblingIndex() > L.Root.GetSiblingIndex()) L.Root.SetSiblingIndex(tar.GetSiblingIndex());
            if (sat != null && sat.GetSiblingIndex() > L.Root.GetSiblingIndex()) L.Root.SetSiblingIndex(sat.GetSiblingIndex());
        }

        /// <summary>
        /// Only deactivates when active, avoiding needless activity changes.
        /// </summary>
        static void Hide(PhotoChunk c, int which) {
            RawImage im = c.Img[which];
            if (im != null && im.gameObject.activeSelf) im.gameObject.SetActive(false);
        }
        /// <summary>
        /// Shown = false also stops Downloads from scanning this layer.
        /// </summary>
        static void HideLayer(int which) {
            Layer L = s_layers[which];
            L.Drawn = 0; L.Shown = false;
            if (L.Root != null && L.Root.gameObject.activeSelf) L.Root.gameObject.SetActive(false);
        }

        // Places the chunks in view on one map image (0 small, 1 large),
        // nearest to the centre first, at most 400, within a build budget.
        static void Draw(Minimap mm, int which, RawImage img, RectTransform pinRoot,
            bool active, bool view, float now, Stopwatch budget) {
            // An inactive mode or a hidden map image hides the whole layer.
            Layer L = s_layers[which];
            if (!active || img == null || !img.gameObject.activeInHierarchy) { HideLayer(which); return; }
            EnsureLayer(L, img, pinRoot);

            Rect uv = img.uvRect;
            Rect r = img.rectTransform.rect;
            float T = mm.m_textureSize, u = mm.m_pixelSize;
            // The map image's uv rectangle converted to world metres. For example, with a 2048 map
            // side, 12 m per pixel and uv.xMin 0.45, X0 ≈ -1228.8 m.
            float X0 = (uv.xMin * T - T * 0.5f) * u, X1 = (uv.xMax * T - T * 0.5f) * u;
            float Z0 = (uv.yMin * T - T * 0.5f) * u, Z1 = (uv.yMax * T - T * 0.5f) * u;
            if (X1 - X0 <= 0f || Z1 - Z0 <= 0f || r.width <= 0f) { HideLayer(which); return; }
            // sx and sy are UI units per metre; dividing by the canvas scale factor turns that
            // into metres per screen pixel.
            float sx = r.width / (X1 - X0), sy = r.height / (Z1 - Z0);
            Canvas cv = img.canvas;
            float scale = cv != null && cv.scaleFactor > 0f ? cv.scaleFactor : 1f;
            L.MPerPx = 1f / (sx * scale);
            L.X0 = X0; L.X1 = X1; L.Z0 = Z0; L.Z1 = Z1;

            if (L.MPerPx >= s_hide || !view) { HideLayer(which); return; }
            if (!L.Root.gameObject.activeSelf) L.Root.gameObject.SetActive(true);
            L.Shown = true;

            int drawn = 0;
            float mx = (X0 + X1) * 0.5f, mz = (Z0 + Z1) * 0.5f;
            s_order.Clear();
            foreach (PhotoChunk ch in s_chunks.Values) {
                float cx0 = ch.XMin, cz0 = ch.ZMin;
                bool off = cx0 + ChunkM < X0 || cx0 > X1 || cz0 + ChunkM < Z0 || cz0 > Z1;
                // A chunk off view, or smaller than 2 screen pixels, is hidden on this map.
                if (off || ChunkM / L.MPerPx < 2f) { Hide(ch, which); continue; }
                s_order.Add(ch);
            }
            s_order.Sort(delegate (PhotoChunk a, PhotoChunk b) {
                float ac = ChunkM / 2f, bc = ChunkM / 2f;
                float da = (a.XMin + ac - mx) * (a.XMin + ac - mx) + (a.ZMin + ac - mz) * (a.ZMin + ac - mz);
                float db = (b.XMin + bc - mx) * (b.XMin + bc - mx) + (b.ZMin + bc - mz) * (b.ZMin + bc - mz);
                return da.CompareTo(db);
            });

            for (int n = 0; n < s_order.Count; n++) {
                PhotoChunk ch = s_order[n];
                // Only the 400 chunks nearest the view centre are drawn.
                if (n >= 400) { Hide(ch, which); continue; }
                // the explored area under the chunk, once a second
                if (now >= ch.NextSig || ch.Sig < 0) {
                    ch.NextSig = now + 1f;
                    long sg = ExploredSig(ch);
                    if (sg != ch.Sig) { ch.Sig = sg; ch.Dirty = true; }
                }
                if (ch.Sig == 0) { Hide(ch, which); continue; }

                // Switches at once to a finer step. A coarser step waits until the finer texture
                // has gone unused for 3 s, which stops zooming back and forth from rebuilding
                // every frame.
                int lod = LodFor(L.MPerPx);
                if (ch.Tex != null && lod >= ch.Lod && lod <= ch.Lod * 2) ch.FineUse = now;
                bool finer = ch.Tex != null && lod < ch.Lod;
                // coarser only after the finer texture went unused for 3 s
                bool coarser = ch.Tex != null && lod > ch.Lod && now - ch.FineUse > 3f;
                if (ch.Dirty || ch.Tex == null || finer || coarser) {
                    // over budget, a chunk with a texture keeps it this frame
                    if (budget.Elapsed.TotalMilliseconds <= 4.0 || ch.Tex == null) {
                        if (budget.Elapsed.TotalMilliseconds > 4.0) { Hide(ch, which); continue; }
                        // A dirty rebuild keeps the finer of the current and wanted steps while
                        // the fine texture was used in the last 3 s.
                        int want = (ch.Tex != null && !finer && now - ch.FineUse <= 3f) ? Mathf.Min(ch.Lod, lod) : lod;
                        BuildChunk(ch, want); ch.FineUse = now;
                    }
                }
                if (ch.Tex == null) { Hide(ch, which); continue; }

                RawImage im = ch.Img[which];
                // The image is remade when missing or when its holder changed, for example after
                // EnsureLayer built a new one.
                if (im == null || im.transform.parent != L.Root) {
                    if (im != null) UnityEngine.Object.Destroy(im.gameObject);
                    GameObject go = new GameObject("photo", typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
                    im = go.GetComponent<RawImage>();
                    im.raycastTarget = false;
                    RectTransform c = im.rectTransform;
                    c.SetParent(L.Root, false);
                    // Centre anchors and a bottom-left pivot, so the local position below is the
                    // chunk's lower-left corner in the map rectangle's space.
                    c.anchorMin = c.anchorMax = new Vector2(0.5f, 0.5f); c.pivot = Vector2.zero;
                    ch.Img[which] = im;
                }
                if (!ReferenceEquals(im.texture, ch.Tex)) im.texture = ch.Tex;
                RectTransform rt = im.rectTransform;
                rt.localPosition = new Vector3(r.xMin + (ch.XMin - X0) * sx, r.yMin + (ch.ZMin - Z0) * sy, 0f);
                rt.sizeDelta = new Vector2(ChunkM * sx, ChunkM * sy);
                if (!im.gameObject.activeSelf) im.gameObject.SetActive(true);
                // Read by the sweep in Tick, which frees textures not shown for two minutes.
                ch.LastShown = now;
                drawn++;
            }
            L.Drawn = drawn;
        }

        // ---- client tick -------------------------------------------------
        internal static void Tick(Minimap mm) {
            // Called with the minimap; does nothing without a GPU.
            if (mm == null || !HasGraphics) return;
            float now = Time.unscaledTime;
            // Config is reloaded once a second. A change to the grade or feather marks every chunk
            // dirty, so the new look reaches all textures.
            if (now >= s_nextCfg) {
                s_nextCfg = now + 1f;
                s_on = On(); s_hide = HideMPerPx();
                Vector3 g = ColorGain(), o = ColorOffset(); float f = FeatherM();
                if (g != s_gain || o != s_off || f != s_feather) {
                    s_gain = g; s_off = o; s_feather = f;
                    foreach (PhotoChunk c in s_chunks.Values) c.Dirty = true;
                }
            }
            if (Force >= 0) s_on = Force >= 1;
            float dtx = Time.unscaledDeltaTime * 1000f;
            // Frame times are sorted into frames that had a capture and frames that did not, for
            // the test.
            if (s_capturedThisFrame) { FramesCap++; FrameCapSum += dtx; if (dtx > FrameCapMax) FrameCapMax = dtx; s_capturedThisFrame = false; }   // per RENDERED frame
            else if (s_on) { FramesOther++; FrameOtherSum += dtx; }
            if (!s_on) { HideLayer(0); HideLayer(1); return; }
            if (Player.m_localPlayer == null) return;

            AskIndex(now);
            // an upload whose ack died must not block captures forever
            if (s_pending && now - s_pendingAt > 5f) s_pending = false;

            // no captures before the index has answered (or 20 s went by)
            bool indexed = IdxRepliedAt >= 0f || now - s_idxAskedAt > 20f;
            if (!s_pending && indexed && now >= s_nextCapture && Force != 2) {
                int nx, ny, nsig;
                string why;
                if (Pick(now, out nx, out ny, out why, out nsig)) {
                    // After a pick the next capture waits Interval(); when nothing qualifies, Pick
                    // is tried again after 1 s.
                    s_nextCapture = now + Interval();
                    if (HasTestPrio && nx == TestPrioX && ny == TestPrioY) HasTestPrio = false;
                    // The signature is recomputed right before the render, because the one from
                    // Pick can be up to 4 s old.
                    nsig = ZoneSig(nx, ny);
                    PhotoZone recz = ZoneRec(Key(nx, ny));
                    recz.Sig = nsig; recz.HaveSig = true; recz.SigAt = now;
                    Capture(nx, ny, nsig, why);
                } else s_nextCapture = now + 1f;
            }

            bool view = View(mm);
            // One stopwatch covers both Draw calls, so the 4 ms build budget is shared by the two
            // maps.
            Stopwatch budget = Stopwatch.StartNew();
            Draw(mm, 0, mm.m_mapImageSmall, mm.m_pinRootSmall, mm.m_mode == Minimap.MapMode.Small, view, now, budget);
            Draw(mm, 1, mm.m_mapImageLarge, mm.m_pinRootLarge, mm.m_mode == Minimap.MapMode.Large, view, now, budget);
            Downloads(now, view);

            // chunks not drawn for two minutes give their texture back
            if (now >= s_nextSweep) {
                // Every 10 s, chunks not shown for 120 s free their texture and hide their images.
                // The chunks themselves stay.
                s_nextSweep = now + 10f;
                foreach (PhotoChunk c in s_chunks.Values)
                    if (c.Tex != null && now - c.LastShown > 120f) DropChunk(c, false);
            }
        }

        /// <summary>
        /// One map's photo holder and its last view: world bounds in metres, metres per screen
        /// pixel, the number of chunks drawn, and whether photos were shown.
        /// </summary>
        internal sealed class Layer {
            public RectTransform Root;
            public RawImage For;
            public float MPerPx;
            public float X0, X1, Z0, Z1;
            public int Drawn;
            public bool Shown;
        }
    }
}
