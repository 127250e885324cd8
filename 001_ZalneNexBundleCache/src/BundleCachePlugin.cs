/*
 * Swaps large LZMA UnityFS asset bundles that plugins load from embedded manifest resources for
 * LZ4 or uncompressed copies kept on disk, and logs how long the game's loading phases take. Awake
 * binds the config, loads the tab-separated index, finds Mono's resource-stream type and installs
 * a Harmony prefix and postfix on AssetBundle.LoadFromStream(Stream). The prefix works out which
 * assembly and resource a stream came from and checks the index entry against the DLL size, write
 * time, module version id and stream length, falling back to SHA-1. It then either returns the
 * cached bundle or queues a Job in Pending. BuildPending, started from Start, drains Pending once
 * the start or main scene is active, recompresses each bundle, records it in Index, saves the
 * index and prunes stale copies. CacheDir, Index and moduleField are set in Awake before the
 * caching hook is installed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ZalneNex.BundleCache
{
    /// <summary>
    /// The GUID string is repeated as the Harmony instance id, as the owner HookLoadFromStream
    /// looks for and as the key Awake excludes from the already-started list, so all four must stay
    /// identical.
    /// </summary>
    [BepInPlugin("_zalnenex.bundlecache", "ZalneNex BundleCache", "2.0.1")]
    public class BundleCachePlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        internal static string CacheDir;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> MinSizeMB;
        internal static ConfigEntry<bool> Uncompressed;
        internal static ConfigEntry<bool> AlwaysVerifySha;

        /// <summary>
        /// Index stores one of these under DllPath + "|" + ResName. DllSize, DllTicks, Length (the
        /// compressed stream length in bytes) and Mvid form the cheap validity check, Sha1 names
        /// the cache directory, and File is the full path of the recompressed bundle.
        /// </summary>
        internal class Entry
        {
            public string DllPath, ResName, Sha1, File, Mvid;
            public long DllSize, DllTicks, Length;
        }

        /// <summary>
        /// The prefix queues one Job on each miss. Its Stat is filled in except Sha1 and File,
        /// which BuildPending sets only after a successful build.
        /// </summary>
        internal class Job
        {
            public Assembly Asm;
            public string ResName;
            public Entry Stat;
        }

        /// <summary>
        /// Keys are compared case-insensitively, so DLL paths that differ only in letter case
        /// resolve to the same entry.
        /// </summary>
        internal static readonly Dictionary<string, Entry> Index =
            new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        // The "module" field of Mono's nested resource-stream type
        // (RuntimeAssembly+UnmanagedMemoryStreamForModule); resolved by exact name in Awake.
        private static FieldInfo moduleField;
        /// <summary>
        /// The prefix appends to this list and BuildPending drains it first-in first-out, so a
        /// resource that misses more than once before the build runs is queued once per miss.
        /// </summary>
        internal static readonly List<Job> Pending = new List<Job>();

        private void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true,
                "Load cached LZ4 copies of big LZMA bundles instead of unpacking them every launch.");
            MinSizeMB = Config.Bind("General", "MinSizeMB", 2,
                "Only bundles at least this big (compressed) are cached.");
            Uncompressed = Config.Bind("General", "Uncompressed", false,
                "Cache uncompressed instead of LZ4 (about 2x the disk, slightly faster reads).");
            AlwaysVerifySha = Config.Bind("General", "AlwaysVerifySha", false,
                "Hash the full original bundle on every launch instead of trusting DLL size+time.");

            // Plugins whose Instance is already set may have loaded bundles before the hook
            // existed, and those loads were not cached.
            var started = new List<string>();
            foreach (var kv in BepInEx.Bootstrap.Chainloader.PluginInfos)
                if (kv.Value.Instance != null && kv.Key != "_zalnenex.bundlecache") started.Add(kv.Key);
            Log.LogInfo("BundleCache Awake. Plugins already started before it: " +
                (started.Count == 0 ? "none (good)" : string.Join(", ", started.ToArray())));

            if (!Enabled.Value)
            {
                // When caching is disabled, the timing-only prefix still pairs with the shared
                // postfix so LOADCLOCK bundle lines keep appearing. CacheDir and Index stay unset,
                // which is why Start skips BuildPending.
                HookLoadFromStream(AccessTools.Method(typeof(AssetBundle), "LoadFromStream",
                    new[] { typeof(Stream) }), "TimeOnlyPrefix");
                Log.LogInfo("Disabled by config - timing only, bundles load normally.");
                return;
            }

            CacheDir = Path.Combine(Paths.CachePath, "IxlaRen");
            // The directory is created before LoadIndex so that SaveIndex can later write
            // index.tsv into it.
            System.IO.Directory.CreateDirectory(CacheDir);
            LoadIndex();

            // Mono returns manifest resource streams as this nested type, and its module field
            // leads back to the owning assembly. If the type or field is not found, OwnerAssembly
            // returns null for every stream and each load passes through.
            var nested = typeof(Assembly).Assembly.GetType(
                "System.Reflection.RuntimeAssembly+UnmanagedMemoryStreamForModule");
            moduleField = nested == null ? null :
                nested.GetField("module", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (moduleField == null)
                Log.LogWarning("BundleCache: Mono resource-stream type not found; cache inactive.");

            if (HookLoadFromStream(AccessTools.Method(typeof(AssetBundle), "LoadFromStream",
                new[] { typeof(Stream) }), "LoadFromStreamPrefix"))
                Log.LogInfo("Hooked AssetBundle.LoadFromStream(Stream). Cache: " + CacheDir + ", " + Index.Count + " entries.");
        }

        // Returns whether Harmony now reports our hook attached to the target.
        private static bool HookLoadFromStream(MethodInfo target, string prefixName)
        {
            int hooked = 0;
            try
            {
                if (target == null)
                    Log.LogWarning("BundleCache patched NOTHING: AssetBundle.LoadFromStream(Stream) not found in this Unity - bundles load normally.");
                else
                {
                    // prefixName chooses between caching and timing only. Both prefixes output a
                    // Stopwatch as __state, which Harmony passes on to the shared postfix.
                    new Harmony("_zalnenex.bundlecache").Patch(target,
                        prefix: new HarmonyMethod(typeof(BundleCachePlugin), prefixName),
                        postfix: new HarmonyMethod(typeof(BundleCachePlugin), "LoadFromStreamPostfix"));
                    // The hook counts as attached only when Harmony lists this id among the
                    // target's patch owners; a call that merely throws no exception is not enough.
                    var info = Harmony.GetPatchInfo(target);
                    if (info != null && info.Owners.Contains("_zalnenex.bundlecache")) hooked = 1;
                    if (hooked == 0)
                        Log.LogWarning("BundleCache patched NOTHING: Harmony shows no BundleCache hook on AssetBundle.LoadFromStream - bundles load normally.");
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("BundleCache patched NOTHING: " + e.Message + " - bundles load normally.");
            }
            var line = "BundleCache: 1 patch classes, " + hooked + " hooks attached, " + (hooked == 0 ? 1 : 0) + " patched nothing";
            if (hooked == 0) Log.LogWarning(line); else Log.LogInfo(line);
            return hooked > 0;
        }

        private void Start()
        {
            StartCoroutine(LoadClock());
            if (Enabled.Value)
                StartCoroutine(BuildPending());
        }

        // Seconds since the game process started.
        private static double SinceLaunch()
        {
            // Both DateTime.Now and Process.StartTime are local times, so their difference is the
            // elapsed wall-clock time.
            return (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds;
        }

        // The menu/world controllers ship in assembly_valheim, so timing must not reference
        // them at compile time.
        private static Type GameType(string name)
        {
            // The assembly is matched by simple name. Until it loads, this returns null, so MenuUp
            // stays false and Count returns -1.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                if (asm.GetName().Name == "assembly_valheim") return asm.GetType(name, false);
            return null;
        }

        private static bool MenuUp()
        {
            Type t = GameType("FejdStartup");
            return t != null && UnityEngine.Object.FindObjectOfType(t) != null;
        }

        // Element count of a (possibly Unity-null) object's generic field; -1 until resolvable.
        private static int Count(Type t, string field)
        {
            // The static "instance" field is tried first and the property only if no such field
            // exists. The named instance field counts only if it holds an ICollection, so an empty
            // list gives 0 and an unset singleton gives -1; LoadClock's "<= 0" test keeps waiting
            // in both cases.
            if (t == null) return -1;
            const BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
            FieldInfo fi = t.GetField("instance", any);
            PropertyInfo pi = fi == null ? t.GetProperty("instance", any) : null;
            object inst = fi != null ? fi.GetValue(null) : pi != null ? pi.GetValue(null, null) : null;
            if (inst == null) return -1;
            FieldInfo f = t.GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            var coll = f == null ? null : f.GetValue(inst) as System.Collections.ICollection;
            return coll != null ? coll.Count : -1;
        }

        private static void TimeOnlyPrefix(out Stopwatch __state) { __state = Stopwatch.StartNew(); }
        private static void LoadFromStreamPostfix(Stream stream, Stopwatch __state)
        {
            try
            {
                // MinSizeMB is widened to long before multiplying; the default 2 gives 2,097,152
                // bytes. Harmony runs the postfix even after a prefix returns false, so cache hits
                // are timed too. Exceptions are swallowed so that logging never disturbs a load.
                if (__state != null && stream != null && stream.CanSeek && stream.Length >= MinSizeMB.Value * 1048576L)
                    Log.LogInfo("LOADCLOCK bundle " + stream.Length / 1048576L + " MB loaded in " + __state.ElapsedMilliseconds + " ms");
            }
            catch (Exception) { }
        }

        // __state carries the load timer for the postfix; on a cache miss a copy job is
        // queued in Pending.
        private static bool LoadFromStreamPrefix(Stream stream, ref AssetBundle __result, out Stopwatch __state)
        {
            // The timer starts before every check, so a HIT's reported time includes validation
            // and any hashing.
            var sw = Stopwatch.StartNew();
            __state = sw;
            try
            {
                if (stream == null || !stream.CanSeek || stream.Length < MinSizeMB.Value * 1048576L)
                    return true;

                Assembly asm = OwnerAssembly(stream);
                string res = asm == null ? null : FindResourceName(asm, stream.Length);
                // Location is empty for assemblies loaded from memory, and those have no DLL to
                // key on or validate against.
                if (asm == null || res == null || string.IsNullOrEmpty(asm.Location))
                {
                    Log.LogInfo("BundleCache: unknown stream owner (" + stream.Length + " bytes), passing through.");
                    return true;
                }
                if (!IsUnityFs(stream)) return true;

                var dll = new FileInfo(asm.Location);
                // Example key: "D:\game\plugins\Mod.dll|Mod.Assets.big.bundle". BuildPending
                // rebuilds the same form from Stat.
                string key = dll.FullName + "|" + res;
                Entry e;
                string mvid = asm.ManifestModule.ModuleVersionId.ToString("N");
                // A missing entry leaves e null and valid false. Otherwise all four fields must
                // match.
                bool valid = Index.TryGetValue(key, out e)
                    && e.DllSize == dll.Length && e.DllTicks == dll.LastWriteTimeUtc.Ticks
                    && e.Length == stream.Length
                    && e.Mvid == mvid;

                // With a known entry that doesn't match cheaply (or when asked to), fall back
                // to hashing the original bundle.
                if (e != null && (!valid || AlwaysVerifySha.Value))
                {
                    // This reads the whole original stream from position 0 and restores the
                    // position, so the original LoadFromStream can still run if the hash differs.
                    string sha = Sha1(stream);
                    valid = sha == e.Sha1;
                    // A rebuilt DLL with an unchanged embedded bundle gets a new Mvid and a new
                    // size or time, but its hash still matches. The cheap fields are refreshed so
                    // the next launch skips hashing.
                    if (valid) { e.DllSize = dll.Length; e.DllTicks = dll.LastWriteTimeUtc.Ticks; e.Mvid = mvid; SaveIndex(); }
                }

                if (valid && File.Exists(e.File))
                {
                    // valid implies e is non-null here. Returning false below skips the original
                    // LoadFromStream, so the LZ4 copy becomes the caller's bundle.
                    AssetBundle cached = AssetBundle.LoadFromFile(e.File);
                    if (cached != null)
                    {
                        __result = cached;
                        Log.LogInfo("BundleCache HIT " + res + " in " + sw.ElapsedMilliseconds + " ms (" + e.File + ")");
                        return false;
                    }
                    Log.LogWarning("BundleCache: cached file failed to load, falling back to original: " + e.File);
                }

                var job = new Job { Asm = asm, ResName = res, Stat = new Entry {
                    DllPath = dll.FullName, ResName = res, DllSize = dll.Length,
                    DllTicks = dll.LastWriteTimeUtc.Ticks, Length = stream.Length, Mvid = mvid } };
                Pending.Add(job);
                Log.LogInfo("BundleCache MISS " + res + " - original LZMA load this launch, LZ4 copy queued.");
            }
            catch (Exception ex) { Log.LogWarning("BundleCache prefix error, passing through: " + ex); }
            return true;
        }

        // Owning assembly of a manifest-resource stream, or null when it can't be told.
        private static Assembly OwnerAssembly(Stream s)
        {
            // The type check excludes FileStreams and other non-resource streams, because only
            // Mono resource streams carry the module field.
            if (moduleField == null || !moduleField.DeclaringType.IsInstanceOfType(s)) return null;
            Module m = moduleField.GetValue(s) as Module;
            return m == null ? null : m.Assembly;
        }

        /// <summary>
        /// The stream carries no resource name, so every resource is opened and compared by length.
        /// If two resources share the stream's length, for example two 3 MB bundles of identical
        /// size, the result is null and the load passes through rather than being cached under the
        /// wrong name.
        /// </summary>
        private static string FindResourceName(Assembly asm, long length)
        {
            string single = null;
            foreach (string n in asm.GetManifestResourceNames())
                using (Stream rs = asm.GetManifestResourceStream(n))
                {
                    if (rs == null || rs.Length != length) continue;
                    if (single != null) return null;   // ambiguous
                    single = n;
                }
            return single;
        }

        private static bool IsUnityFs(Stream s)
        {
            // The position is restored even if Read throws. A short read (n below 8) counts as not
            // UnityFS.
            long keep = s.Position;
            try
            {
                var hdr = new byte[8];
                int n = s.Read(hdr, 0, 8);
                // The 8 bytes are "UnityFS" followed by a NUL byte.
                return n == 8 && Encoding.ASCII.GetString(hdr) == "UnityFS\0";
            }
            finally { s.Position = keep; }
        }

        private static string Sha1(Stream s)
        {
            long keep = s.Position;
            // Hashing always starts at position 0. The result is 40 lowercase hex characters,
            // which is the directory-name pattern Prune relies on.
            s.Position = 0;
            using (SHA1 sha = SHA1.Create())
            {
                byte[] h = sha.ComputeHash(s);
                s.Position = keep;
                return BitConverter.ToString(h).Replace("-", "").ToLowerInvariant();
            }
        }

        // Builds the queued LZ4 copies once the game has reached the start or main scene.
        private IEnumerator BuildPending()
        {
            // The active scene name is polled once a second, followed by a fixed 5 s pause before
            // any recompression starts.
            while (SceneManager.GetActiveScene().name != "start"
                && SceneManager.GetActiveScene().name != "main")
                yield return new WaitForSeconds(1f);
            yield return new WaitForSeconds(5.0f);

            while (Pending.Count > 0)
            {
                Job job = Pending[0];
                // The job is removed before it is processed, so a job that fails is not retried in
                // this session.
                Pending.RemoveAt(0);

                string cacheFile, tmp, final_, building, sha;
                try
                {
                    // The resource is reopened here because the prefix's stream belonged to the
                    // load call. It is staged to a file because RecompressAssetBundleAsync takes
                    // file paths.
                    using (Stream src = job.Asm.GetManifestResourceStream(job.ResName))
                    {
                        sha = Sha1(src);
                        // Each directory is named by content hash, so identical bundles from
                        // different DLLs land in the same directory, with file names distinguished
                        // by resource name.
                        cacheFile = Path.Combine(CacheDir, sha);
                        System.IO.Directory.CreateDirectory(cacheFile);
                        tmp = Path.Combine(cacheFile, "source.lzma.tmp");
                        using (FileStream f = File.Create(tmp)) { src.Position = 0; src.CopyTo(f); }
                    }
                }
                catch (Exception e)
                {
                    Log.LogWarning("BundleCache: could not stage " + job.ResName + ": " + e.Message);
                    continue;
                }
                final_ = Path.Combine(cacheFile, SafeName(job.ResName));
                building = final_ + ".building";

                var sw = Stopwatch.StartNew();
                // The build writes to the .building name, so the path the index points to only
                // ever holds a completed copy.
                AssetBundleRecompressOperation op = AssetBundle.RecompressAssetBundleAsync(
                    tmp, building,
                    Uncompressed.Value ? BuildCompression.UncompressedRuntime : BuildCompression.LZ4Runtime);
                // Yielding the async operation resumes this coroutine after it completes, and
                // frames keep running in the meantime.
                yield return op;

                bool ok = op.success && File.Exists(building);
                Log.LogInfo("BundleCache build " + job.ResName + ": " + (ok ? "OK" : "FAILED " + op.humanReadableResult)
                    + " in " + sw.ElapsedMilliseconds + " ms");
                try
                {
                    // The staged copy is deleted whether or not the build succeeded.
                    File.Delete(tmp);                       // big sibling of the LZ4 copy
                    if (ok)
                    {
                        // File.Move throws if the target exists, so an older copy at the final
                        // name is removed first.
                        if (File.Exists(final_)) File.Delete(final_);
                        File.Move(building, final_);
                        job.Stat.Sha1 = sha;
                        job.Stat.File = final_;
                        Index[job.Stat.DllPath + "|" + job.Stat.ResName] = job.Stat;
                        SaveIndex();                        // incremental: crash/quit keeps progress
                    }
                }
                catch (Exception e) { Log.LogWarning("BundleCache: could not finish " + job.ResName + ": " + e.Message); }
            }
            // Prune runs only after the queue has been fully drained.
            Prune();
        }

        // Index entries whose source DLL is gone go, and so does every hash-named cache
        // directory the index no longer references.
        private static void Prune()
        {
            try
            {
                var dead = new List<string>();
                foreach (var kv in Index)
                    if (!File.Exists(kv.Value.DllPath)) dead.Add(kv.Key);
                foreach (string k in dead) Index.Remove(k);
                if (dead.Count > 0) SaveIndex();

                var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Entry e in Index.Values)
                    if (e.File != null) referenced.Add(Path.GetFileName(Path.GetDirectoryName(e.File)));
                int removed = 0;
                foreach (string dir in System.IO.Directory.GetDirectories(CacheDir))
                {
                    string name = Path.GetFileName(dir);
                    // Only 40-character all-hex names, matching Sha1's output, are eligible. Any
                    // other directory in CacheDir is left alone, and an unreferenced hash
                    // directory is deleted recursively.
                    if (name.Length != 40 || referenced.Contains(name)) continue;
                    bool hex = true;
                    foreach (char c in name) if (!Uri.IsHexDigit(c)) { hex = false; break; }
                    if (hex) { System.IO.Directory.Delete(dir, true); removed++; }
                }
                if (removed > 0 || dead.Count > 0)
                    Log.LogInfo("BundleCache: removed " + removed + " old cached copies, " + dead.Count + " entries for mods no longer installed.");
            }
            catch (Exception e) { Log.LogWarning("BundleCache: cleanup skipped: " + e.Message); }
        }

        private static string SafeName(string res)
        {
            // Each invalid file-name character becomes '_'. For example "a:b" becomes "a_b" where
            // ':' is invalid.
            foreach (char c in Path.GetInvalidFileNameChars()) res = res.Replace(c, '_');
            return res;
        }

        // --- index: dllpath|resname|dllsize|dllticks|streamlen|sha1|cachefile[|mvid], tab separated ---
        private static string IndexPath { get { return Path.Combine(CacheDir, "index.tsv"); } }

        private static void LoadIndex()
        {
            if (!File.Exists(IndexPath)) return;
            foreach (string line in File.ReadAllLines(IndexPath))
            {
                string[] p = line.Split('\t');
                // Seven fields mean an entry without Mvid, and other field counts are skipped. A
                // null or empty Mvid never equals the computed id, so such an entry is SHA-checked
                // on first use, which then fills Mvid in.
                if (p.Length != 7 && p.Length != 8) continue;
                var e = new Entry
                {
                    DllPath = p[0],
                    ResName = p[1],
                    DllSize = long.Parse(p[2]),
                    DllTicks = long.Parse(p[3]),
                    Length = long.Parse(p[4]),
                    Sha1 = p[5],
                    File = p[6],
                    Mvid = p.Length > 7 ? p[7] : null
                };
                // A later line with the same key overwrites an earlier one.
                Index[e.DllPath + "|" + e.ResName] = e;
            }
        }

        /// <summary>
        /// Eight fields are always written, and a null Mvid becomes an empty field.
        /// </summary>
        private static void SaveIndex()
        {
            var sb = new StringBuilder();
            foreach (Entry e in Index.Values)
                sb.Append(e.DllPath).Append('\t').Append(e.ResName).Append('\t').Append(e.DllSize).Append('\t')
                  .Append(e.DllTicks).Append('\t').Append(e.Length).Append('\t').Append(e.Sha1).Append('\t')
                  .Append(e.File).Append('\t').Append(e.Mvid).Append('\n');
            // The index is written to a temp file and then swapped in, so a crash mid-write leaves
            // the previous index intact.
            string tmp = IndexPath + ".tmp";
            File.WriteAllText(tmp, sb.ToString());
            if (File.Exists(IndexPath)) File.Replace(tmp, IndexPath, null);
            else File.Move(tmp, IndexPath);
        }
        /// <summary>
        /// Logs three timestamps: when Start runs, when the menu controller object first exists
        /// (polled every 0.1 s), and in-world once the rest of this method's wait completes.
        /// </summary>
        private IEnumerator LoadClock()
        {
            Log.LogInfo("LOADCLOCK plugins-start " + SinceLaunch().ToString("0.0") + " s");
            while (!MenuUp()) yield return new WaitForSeconds(0.1f);
            Log.LogInfo("LOADCLOCK main-menu " + SinceLaunch().ToString("0.0") + " s, cache " + (Enabled.Value ? "ON" : "OFF"));

            // World is up once the game sits in "main" and both registries are filled
            // (or two minutes have passed).
            while (SceneManager.GetActiveScene().name != "main") yield return new WaitForSeconds(0.5f);
            Type znsType = GameType("ZNetScene"), odType = GameType("ObjectDB");
            // realtimeSinceStartup ignores time scale, so the 120 s limit is real time. The loop
            // ends when both counts are positive or the limit passes, and a 10 s settle follows.
            float giveUp = Time.realtimeSinceStartup + 120f;
            while (Time.realtimeSinceStartup < giveUp
                   && (Count(znsType, "m_prefabs") <= 0 || Count(odType, "m_items") <= 0))
                yield return new WaitForSeconds(1f);
            yield return new WaitForSeconds(10f);
            Log.LogInfo("LOADCLOCK in-world " + SinceLaunch().ToString("0.0") + " s, prefabs "
                + Count(znsType, "m_prefabs") + ", items " + Count(odType, "m_items")
                + ", recipes " + Count(odType, "m_recipes"));
        }
    }
}
