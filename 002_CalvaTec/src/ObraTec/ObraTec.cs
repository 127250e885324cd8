/*
 * Traces where water from a source cell goes on a height grid. It follows a steepest-descent walk
 * recorded as stream points, floods a pool wherever the walk gets stuck, and can store and restore
 * the result as a compact blob. FlowSolver.Run drives the walk and calls Fill whenever no
 * neighbour is lower. Fill writes a settled water surface into m_water, so later EffH reads see
 * the flooded area as flat at its level and the walk can leave at the spill cell. Heights and
 * blocked flags come from caller delegates and are memoised, and each new height read counts as
 * work, which both paces Run's yields and caps the total. FlowData copies the solver's lists plus
 * per-pool Boxes, writes them as gzip-compressed binary and reads them back with size checks.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ObraTec
{
    /// <summary>
    /// Flow solver. A downhill walk descends steepest from the source. When it
    /// finds no downhill move, the depression is flooded up to its lowest spill
    /// key. If the flood spills, the walk continues from the spill cell.
    /// Otherwise the pool closes the walk. Walks that reach sea level drain.
    /// Walks that reach the length limit end in a small closing pool.
    /// </summary>
    /// <summary>Why a walk stopped; saved as an int in FlowData.</summary>
    internal enum FlowEnd { Blocked, WorkCap, Sea, LengthCap, Flat }

    /// <summary>
    /// Y is the ground height from H at the time the point was added, not the water surface. Dist
    /// is path length so far: 1 per straight step, 1.41421356 per diagonal and 1 per spill jump.
    /// </summary>
    internal sealed class FlowStreamPoint
    {
        public int X, Z; public float Y, Dist;
        public FlowStreamPoint(int x, int z, float y, float dist) { X = x; Z = z; Y = y; Dist = dist; }
    }

    /// <summary>
    /// Level is the flood surface, Bottom the lowest ground among the pool's cells, and AtDist the
    /// walk distance where the flood began. Cells holds packed keys only for cells whose ground
    /// lies below Level.
    /// </summary>
    internal sealed class FlowPool
    {
        public float Level, Bottom, AtDist;
        public readonly List<long> Cells = new List<long>();
        public bool Closed; // no spill: the walk ended in this pool
    }

    internal sealed class FlowSolver
    {
        /// <summary>
        /// A neighbour must be more than 0.01 lower to count as downhill. The same margin decides
        /// spill detection and pool membership in Fill.
        /// </summary>
        const float Eps = 0.01f;
        public float SeaLevel = 30f;
        public float MaxStream = 256f;
        public int MaxPoolCells = 4096;
        public int EndPoolCells = 25;
        /// <summary>
        /// Counted in distinct height reads, because m_work rises only on an H cache miss.
        /// </summary>
        public int MaxWork = 60000;
        public int Budget = 2000; // heights touched per resumable slice
        public delegate bool BlockedFn(int x, int z);
        public delegate float HeightFn(int x, int z);
        public readonly List<FlowStreamPoint> Stream = new List<FlowStreamPoint>();
        public readonly List<FlowPool> Pools = new List<FlowPool>();
        /// <summary>
        /// A consumer can rebuild the interleaving by walking Order with one index into Stream and
        /// one into Pools.
        /// </summary>
        public readonly List<bool> Order = new List<bool>(); // true=stream point, false=pool; fill order
        public FlowEnd End;
        /// <summary>Cells the walk or a flood would have entered but a boulder blocks.</summary>
        public int BlockedCells;
        /// <summary>Diagnostic: last flood's explored cells / blocked neighbours it rejected.</summary>
        public int LastPoolCells, LastPoolRejectedBlocked;
        /// <summary>
        /// None of these caches is ever cleared. Repeated Run calls on one solver share heights and
        /// water, and Stream, Pools and Order keep accumulating.
        /// </summary>
        readonly Dictionary<long, float> m_hCache = new Dictionary<long, float>();
        readonly Dictionary<long, bool> m_bCache = new Dictionary<long, bool>();
        readonly Dictionary<long, float> m_water = new Dictionary<long, float>(); // settled water surface of flooded cells
        readonly HeightFn m_h;
        readonly BlockedFn m_blocked;
        /// <summary>
        /// The first four entries are orthogonal and the last four diagonal; Run relies on d &gt;=
        /// 4 meaning a diagonal.
        /// </summary>
        static readonly int[] DX8 = { 1, -1, 0, 0, 1, 1, -1, -1 };
        static readonly int[] DZ8 = { 0, 0, 1, -1, 1, -1, 1, -1 };
        static readonly int[] DX4 = { 1, -1, 0, 0 };
        static readonly int[] DZ4 = { 0, 0, 1, -1 };
        int m_work;
        public FlowSolver(HeightFn h, BlockedFn blocked) { m_h = h; m_blocked = blocked; }

        /// <summary>
        /// A binary heap kept in two parallel lists. Equal heights are ordered by key, so the pop
        /// order is deterministic.
        /// </summary>
        sealed class MinHeap
        {
            readonly List<float> m_v = new List<float>();
            readonly List<long> m_k = new List<long>();
            public int Count { get { return m_v.Count; } }
            public void Push(float v, long k)
            {
                m_v.Add(v); m_k.Add(k);
                for (int i = m_v.Count - 1; i > 0;)
                {
                    int p = (i - 1) / 2;
                    if (!Less(i, p)) break;
                    Swap(i, p); i = p;
                }
            }
            /// <summary>
            /// Requires Count &gt; 0. It moves the last entry to the root and sifts it down; with a
            /// single entry the self-copy is removed and the loop ends at once.
            /// </summary>
            public long Pop(out float v)
            {
                v = m_v[0]; long k = m_k[0];
                int last = m_v.Count - 1;
                m_v[0] = m_v[last]; m_k[0] = m_k[last];
                m_v.RemoveAt(last); m_k.RemoveAt(last);
                for (int i = 0; ;)
                {
                    int l = 2 * i + 1, r = l + 1, m = i;
                    if (l < m_v.Count && Less(l, m)) m = l;
                    if (r < m_v.Count && Less(r, m)) m = r;
                    if (m == i) break;
                    Swap(i, m); i = m;
                }
                return k;
            }
            bool Less(int a, int b) { return m_v[a] < m_v[b] || m_v[a] == m_v[b] && m_k[a] < m_k[b]; }
            void Swap(int a, int b)
            {
                float tv = m_v[a]; m_v[a] = m_v[b]; m_v[b] = tv;
                long tk = m_k[a]; m_k[a] = m_k[b]; m_k[b] = tk;
            }
        }

        /// <summary>
        /// x goes in the high 32 bits and z, cast to uint, in the low 32 bits, so a negative z does
        /// not sign-extend over x. For example, Key(2, -1) has low bits 0xFFFFFFFF, and KeyZ casts
        /// them back to -1.
        /// </summary>
        public static long Key(int x, int z) { return ((long)x << 32) | (uint)z; }
        public static int KeyX(long k) { return (int)(k >> 32); }
        public static int KeyZ(long k) { return (int)(k & 0xffffffffL); }

        float H(int x, int z)
        {
            long k = Key(x, z); float v;
            // Only a cache miss raises m_work, so rereading a cell costs nothing against Budget or
            // MaxWork.
            if (!m_hCache.TryGetValue(k, out v)) { v = m_h(x, z); m_hCache[k] = v; m_work++; }
            return v;
        }
        bool Blocked(int x, int z)
        {
            long k = Key(x, z); bool v;
            if (!m_bCache.TryGetValue(k, out v)) { v = m_blocked(x, z); m_bCache[k] = v; }
            return v;
        }
        /// <summary>Entry to a cell the walk could otherwise step onto: boulders
        /// stop it and are counted</summary>
        bool Enterable(int x, int z)
        {
            // The count rises on every rejected call, so the same boulder can be counted several
            // times.
            if (Blocked(x, z)) { BlockedCells++; return false; }
            return true;
        }
        /// <summary>
        /// Returns the settled water surface where it lies above the ground. For example, ground 40
        /// with water 42.5 gives 42.5.
        /// </summary>
        float EffH(int x, int z)
        {
            float h = H(x, z), w;
            return m_water.TryGetValue(Key(x, z), out w) && w > h ? w : h;
        }

        /// <summary>Runs the whole walk at once and returns how it ended</summary>
        public FlowEnd RunAll(int sx, int sz)
        {
            foreach (bool _ in Run(sx, sz)) { }
            return End;
        }

        /// <summary>Resumable walk: yields every Budget spent so a big flood
        /// amortises its ground reads across frames instead of stalling one.</summary>
        public IEnumerable<bool> Run(int sx, int sz)
        {
            // Successive yields are paced by m_work reaching nextYield. The yielded false values
            // carry no meaning; the caller simply resumes the enumeration.
            int x = sx, z = sz;
            float dist = 0f;
            int nextYield = Budget;
            // A blocked source produces no stream point at all.
            if (Blocked(x, z)) { End = FlowEnd.Blocked; yield break; }
            AddPoint(x, z, dist);
            while (true)
            {
                if (m_work >= nextYield) { nextYield = m_work + Budget; yield return false; }
                if (m_work >= MaxWork) { End = FlowEnd.WorkCap; yield break; }
                // Uses ground height rather than EffH, so a flooded cell whose ground is at or
                // below SeaLevel still drains.
                if (H(x, z) <= SeaLevel) { End = FlowEnd.Sea; yield break; }
                float h = EffH(x, z);
                // At the length limit a small fill bounded by EndPoolCells ends the walk. It
                // passes no spill callback, so the walk cannot continue and the pool is always
                // marked closed.
                if (dist >= MaxStream)
                {
                    FlowPool end = null;
                    foreach (bool _ in Fill(x, z, dist, EndPoolCells, p => end = p))
                        if (m_work >= nextYield) { nextYield = m_work + Budget; yield return false; }
                    if (end != null) { end.Closed = true; AddPool(end); }
                    End = FlowEnd.LengthCap;
                    yield break;
                }
                int bx = 0, bz = 0; float best = h - Eps, bl = 0f;
                bool found = false;
                for (int d = 0; d < 8; d++)
                {
                    int nx = x + DX8[d], nz = z + DZ8[d];
                    if (!Enterable(nx, nz)) continue;
                    // A diagonal is refused if either orthogonal corner is blocked. A move of
                    // (+1,+1), for example, checks (x+1,z) and (x,z+1).
                    if (d >= 4 && (Blocked(x + DX8[d], z) || Blocked(x, z + DZ8[d]))) continue; // no squeezing past boulders
                    float nh = EffH(nx, nz), l = d >= 4 ? 1.41421356f : 1f;
                    // Ranks candidates by drop per unit length. With h=10, a straight neighbour at
                    // 9 gives a slope of 1 and a diagonal at 8.5 gives 1.5/1.414≈1.06, so the
                    // diagonal wins. A near-tie within 1e-6 keeps the earlier direction.
                    if (nh < h - Eps && (!found || (h - nh) / l > (h - best) / bl + 1e-6f))
                    {
                        found = true; best = nh; bl = l; bx = nx; bz = nz;
                    }
                }
                if (found)
                {
                    dist += bl; x = bx; z = bz; AddPoint(x, z, dist);
                    continue;
                }
                // No downhill: the depression fills to its spill. A spill moves
                // the walk on to the spill cell; without one the pool ends it.
                FlowPool pool = null;
                long spill = 0L;
                bool spilled = false;
                // Fill raises the water at the current cell to the pool level. The next loop pass
                // then reads a flat surface there, and the spill cell reads lower.
                foreach (bool _ in Fill(x, z, dist, MaxPoolCells, p => pool = p, s => { spill = s; spilled = true; }))
                    if (m_work >= nextYield) { nextYield = m_work + Budget; yield return false; }
                if (pool == null) { End = FlowEnd.WorkCap; yield break; }
                if (spilled)
                {
                    AddPool(pool);
                    int nx = FlowSolver.KeyX(spill), nz = FlowSolver.KeyZ(spill);
                    // The jump to the spill adds one unit of distance, whatever the actual
                    // distance across the pool to the spill cell.
                    dist += 1f; x = nx; z = nz; AddPoint(x, z, dist);
                    continue;
                }
                pool.Closed = true;
                AddPool(pool);
                // Fill stops early once m_work reaches MaxWork, so a pool without a spill is then
                // reported as WorkCap rather than Flat.
                End = m_work >= MaxWork ? FlowEnd.WorkCap : FlowEnd.Flat;
                yield break;
            }
        }

        void AddPoint(int x, int z, float dist) { Stream.Add(new FlowStreamPoint(x, z, H(x, z), dist)); Order.Add(true); }
        void AddPool(FlowPool p) { Pools.Add(p); Order.Add(false); }

        /// <summary>Flood fill from a cell, expanding by lowest surface until the
        /// first cell below the current level (the spill), the cell cap or the
        /// work cap. Neighbours with a settled surface take part with that
        /// surface; boulder cells are never entered. Yields after each expanded
        /// cell; reports the pool through result and the spill cell, if any,
        /// through spill.</summary>
        IEnumerable<bool> Fill(int x0, int z0, float atDist, int cap, System.Action<FlowPool> result, System.Action<long> spill = null)
        {
            var pool = new FlowPool();
            pool.AtDist = atDist;
            // Starts from EffH, so refilling an already flooded cell begins at its water surface.
            // Bottom starts at the raw ground height.
            float startLevel = EffH(x0, z0);
            pool.Bottom = H(x0, z0);
            int rejectedBlocked = 0;

            // Phase A: expand by lowest surface; the level rises to the highest
            // cell taken, and the first cell found below it is the spill.
            float level = startLevel;
            var belly = new List<long>();
            var seen = new HashSet<long>();
            var heap = new MinHeap();
            long key = Key(x0, z0);
            seen.Add(key);
            heap.Push(level, key);
            bool capped = false;
            long spillKey = 0L;
            while (heap.Count > 0 && m_work < MaxWork)
            {
                float h;
                long k = heap.Pop(out h);
                // The heap always yields the lowest frontier cell. A popped surface more than Eps
                // under the level therefore means the frontier has crossed a rim onto falling
                // ground. For example, once the level reaches 12 at a rim cell, a pop of 11.5 ends
                // the flood as a spill.
                if (h < level - Eps) { capped = true; spillKey = k; break; }
                // The level only ever rises, to the highest surface taken so far.
                if (h > level) level = h;
                belly.Add(k);
                // The cap counts every taken cell, including rim cells that later fall out of
                // pool.Cells.
                if (belly.Count >= cap) break;
                int x = KeyX(k), z = KeyZ(k);
                for (int i = 0; i < 4; i++)
                {
                    int nx = x + DX4[i], nz = z + DZ4[i];
                    long nk = Key(nx, nz);
                    if (seen.Contains(nk)) continue;
                    // Blocked neighbours are marked seen, so each one is rejected only once per
                    // flood.
                    if (!Enterable(nx, nz)) { rejectedBlocked++; seen.Add(nk); continue; }
                    seen.Add(nk);
                    heap.Push(EffH(nx, nz), nk);
                }
                // Yields once per expanded cell; Run checks m_work against its yield point at each
                // of these yields.
                yield return true;
            }

            // Phase B: the pool holds every flooded cell whose ground is below
            // the level.
            pool.Level = level;
            foreach (long k in belly)
            {
                int x = KeyX(k), z = KeyZ(k);
                float bh = H(x, z);
                // Cells at or near the level, such as the rim, are left out of the pool. They
                // still receive the settled surface below.
                if (bh >= level - Eps) continue;
                pool.Cells.Add(k);
                if (bh < pool.Bottom) pool.Bottom = bh;
            }

            // Every flooded cell keeps the level as its settled surface, so
            // later walks see the water.
            foreach (long k in belly)
            {
                float w;
                // A settled surface is only ever raised, never lowered.
                if (!m_water.TryGetValue(k, out w) || level > w) m_water[k] = level;
            }
            LastPoolCells = belly.Count;
            LastPoolRejectedBlocked = rejectedBlocked;
            result(pool);
            // The spill is reported after the pool, so Run already holds the pool when it learns
            // of the spill.
            if (capped && spill != null) spill(spillKey);
        }

    }

    /// <summary>Solved flow, serialisable to a compact gzip blob.</summary>
    internal sealed class FlowData
    {
        /// <summary>
        /// Load rejects any blob whose first int differs from this value.
        /// </summary>
        const int Version = 2;
        /// <summary>
        /// Upper bound on the decompressed size that Load will accept.
        /// </summary>
        internal const int MaxBytes = 48 * 1024;
        public readonly List<bool> Order = new List<bool>();
        public readonly List<FlowStreamPoint> Stream = new List<FlowStreamPoint>();
        public readonly List<FlowPool> Pools = new List<FlowPool>();
        public readonly List<List<FlowSpring.RectI>> Boxes = new List<List<FlowSpring.RectI>>();
        public FlowEnd End;

        /// <summary>
        /// AddRange copies element references, so the FlowPool and FlowStreamPoint objects are
        /// shared with the solver.
        /// </summary>
        public static FlowData From(FlowSolver s, List<List<FlowSpring.RectI>> boxes)
        {
            var d = new FlowData();
            d.End = s.End;
            d.Order.AddRange(s.Order);
            d.Stream.AddRange(s.Stream);
            d.Pools.AddRange(s.Pools);
            d.Boxes.AddRange(boxes);
            return d;
        }

        /// Binary pools: short cell coordinates relative to the pool's bounds,
        /// rows as short RLE runs, the row-major order preserved. v2 also
        /// carries an optional rect decomposition per group (Boxes).
        public byte[] Save()
        {
            var ms = new System.IO.MemoryStream();
            var w = new System.IO.BinaryWriter(ms);
            w.Write(Version);
            w.Write((int)End);
            w.Write(Order.Count);
            foreach (bool o in Order) w.Write(o);
            w.Write(Stream.Count);
            foreach (var p in Stream) { w.Write(p.X); w.Write(p.Z); w.Write(p.Y); w.Write(p.Dist); }
            w.Write(Pools.Count);
            for (int n = 0; n < Pools.Count; n++)
            {
                var p = Pools[n];
                w.Write(p.Level); w.Write(p.Bottom); w.Write(p.AtDist); w.Write(p.Closed);
                // Runs need cells sorted by z and then x so that consecutive x in one row merge.
                // For example, (3,5),(4,5),(5,5),(2,6) become runs {5,3,3} and {6,2,1}.
                var cells = new List<long>(p.Cells);
                cells.Sort(RowOrder);
                // The minimum x and z give the origin, so offsets fit in 16 bits. An empty pool
                // writes an origin of 0,0.
                int ox = int.MaxValue, oz = int.MaxValue;
                foreach (long k in cells) { ox = Math.Min(ox, FlowSolver.KeyX(k)); oz = Math.Min(oz, FlowSolver.KeyZ(k)); }
                if (cells.Count == 0) { ox = 0; oz = 0; }
                w.Write(ox); w.Write(oz);
                var runs = new List<int[]>();
                foreach (long k in cells)
                {
                    int x = FlowSolver.KeyX(k), z = FlowSolver.KeyZ(k);
                    var last = runs.Count > 0 ? runs[runs.Count - 1] : null;
                    if (last != null && last[0] == z && last[1] + last[2] == x) last[2]++;
                    else runs.Add(new[] { z, x, 1 });
                }
                w.Write(runs.Count);
                // Each run is written as a z offset, an x offset and a length, each as a 16-bit
                // value.
                foreach (var r in runs) { w.Write((short)(r[0] - oz)); w.Write((short)(r[1] - ox)); w.Write((short)r[2]); }
                // optional rect decomposition: short coords like the runs, so a
                // large pool's rects cost bytes, not kilobytes
                var rs = n < Boxes.Count ? Boxes[n] : new List<FlowSpring.RectI>();
                w.Write(rs.Count);
                foreach (var r in rs) { w.Write((short)(r.X0 - ox)); w.Write((short)(r.Z0 - oz)); w.Write((short)r.W); w.Write((short)r.H); }
            }
            w.Flush();
            var packed = new System.IO.MemoryStream();
            // leaveOpen keeps packed usable after the gzip stream is disposed. Disposing writes
            // the gzip footer before ToArray runs.
            using (var gz = new System.IO.Compression.GZipStream(packed, System.IO.Compression.CompressionMode.Compress, true))
            {
                byte[] b = ms.ToArray();
                gz.Write(b, 0, b.Length);
            }
            return packed.ToArray();
        }

        internal static int RowOrder(long a, long b)
        {
            int z = FlowSolver.KeyZ(a), z2 = FlowSolver.KeyZ(b);
            if (z != z2) return z.CompareTo(z2);
            return FlowSolver.KeyX(a).CompareTo(FlowSolver.KeyX(b));
        }

        public static FlowData Load(byte[] data)
        {
            try
            {
                var raw = new System.IO.MemoryStream();
                using (var gz = new System.IO.Compression.GZipStream(new System.IO.MemoryStream(data), System.IO.Compression.CompressionMode.Decompress))
                {
                    byte[] buf = new byte[8192];
                    int read;
                    while ((read = gz.Read(buf, 0, buf.Length)) > 0)
                    {
                        // Decompression stops and returns null as soon as the total would exceed
                        // MaxBytes.
                        if (raw.Length + read > MaxBytes) return null;
                        raw.Write(buf, 0, read);
                    }
                }
                raw.Position = 0;
                var r = new System.IO.BinaryReader(raw);
                if (r.ReadInt32() != Version) return null;
                var d = new FlowData();
                d.End = (FlowEnd)r.ReadInt32();
                int n = r.ReadInt32();
                // Sizes per element: 1 byte per Order bool, 16 bytes per stream point (four 4-byte
                // fields), 6 per run and 8 per rect.
                if (!Fits(raw, n, 1)) return null;
                for (int i = 0; i < n; i++) d.Order.Add(r.ReadBoolean());
                n = r.ReadInt32();
                if (!Fits(raw, n, 16)) return null;
                for (int i = 0; i < n; i++)
                {
                    int x = r.ReadInt32(), z = r.ReadInt32(); float y = r.ReadSingle(), dist = r.ReadSingle();
                    d.Stream.Add(new FlowStreamPoint(x, z, y, dist));
                }
                n = r.ReadInt32();
                if (!Fits(raw, n, 1)) return null;
                for (int i = 0; i < n; i++)
                {
                    var p = new FlowPool();
                    p.Level = r.ReadSingle(); p.Bottom = r.ReadSingle(); p.AtDist = r.ReadSingle();
                    p.Closed = r.ReadBoolean();
                    int ox = r.ReadInt32(), oz = r.ReadInt32();
                    int rows = r.ReadInt32();
                    if (!Fits(raw, rows, 6)) return null;
                    for (int row = 0; row < rows; row++)
                    {
                        int zz = r.ReadInt16() + oz;
                        int x0 = r.ReadInt16() + ox;
                        int len = r.ReadInt16();
                        // Expands each run back into individual keys, restoring row-major order.
                        for (int j = 0; j < len; j++) p.Cells.Add(FlowSolver.Key(x0 + j, zz));
                    }
                    var rs = new List<FlowSpring.RectI>();
                    int rn = r.ReadInt32();
                    if (!Fits(raw, rn, 8)) return null;
                    for (int j = 0; j < rn; j++)
                    {
                        var rc = new FlowSpring.RectI();
                        rc.X0 = r.ReadInt16() + ox; rc.Z0 = r.ReadInt16() + oz; rc.W = r.ReadInt16(); rc.H = r.ReadInt16();
                        rs.Add(rc);
                    }
                    d.Pools.Add(p);
                    d.Boxes.Add(rs);
                }
                return d;
            }
            catch (Exception) { return null; }
        }

        static bool Fits(System.IO.Stream s, int count, int size)
        {
            // The long multiply keeps count * size from overflowing int. A negative count fails
            // the check.
            return count >= 0 && (long)count * size <= s.Length - s.Position;
        }
    }
}
