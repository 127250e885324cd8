/*
 * Computes where a spring's water runs and pools, stores that result on the spring's network
 * object, and replays it over time on every machine with graphics. On the owner, Update starts the
 * Solve coroutine once m_nextSolve has passed. Solve steps a FlowSolver over terrain heights and a
 * physics block test, splits each pool into boxes, writes the serialized result under KeyData,
 * records the first solve's network time under KeyStart, and sends the covered cells to FlowPaint.
 * On every machine with graphics, Update reloads the data whenever its bytes change and calls
 * Rebuild, which lays out a reveal timeline and creates the mesh objects, pool roots and
 * materials. Animate then turns the time elapsed since KeyStart into reached stream points and
 * pool levels. MarkDirty uses the static s_all list to bring forward the solve of nearby springs,
 * or asks a remote owner through an RPC.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ObraTec
{
    /// <summary>
    /// A spring whose water runs downhill from its own position and fills the
    /// hollows it reaches.
    ///
    /// The result is computed by the owner of the spring, saved on the spring's
    /// own network object, and replayed for everyone, so all players see the
    /// same river. The stream appears head first; the lakes fill behind it.
    /// </summary>
    public class FlowSpring : MonoBehaviour
    {
        /// <summary>
        /// The serialized FlowData bytes live on the ZDO under this key. Only the owner writes
        /// them, in Solve, and every machine with graphics reads them in Update.
        /// </summary>
        internal const string KeyData = "zalnenex_flow";
        /// <summary>
        /// Holds the network-time ticks of the first solve, with zero meaning not started. Animate
        /// and DebugInfo measure elapsed seconds from this value, so every client reveals the water
        /// on the same clock.
        /// </summary>
        internal const string KeyStart = "zalnenex_flow_t0";

        // --- pacing ----------------------------------------------------

        /// <summary>Metres of stream per second.</summary>
        internal const float Speed = 3f;

        /// <summary>How fast a lake fills.</summary>
        internal const float PoolCellsPerSecond = 15f;

        /// <summary>Metres of stream width.</summary>
        internal const float StreamWidth = 1f;

        /// <summary>Height of a stream block above its ground.</summary>
        internal const float StreamDepth = 0.5f;

        /// <summary>Vertical lift of the stream surface.</summary>
        internal const float StreamLift = 0.08f;

        /// <summary>
        /// Seconds between routine solves on the owner. Solve adds a random 0 to 4 s on top.
        /// </summary>
        private const float ResolveEvery = 20f;
        /// <summary>
        /// Box limit for a single pool in BoxesFor. Past it the pool's remaining cells get no box,
        /// and a warning is logged.
        /// </summary>
        private const int MaxBoxesPerPool = 96;
        /// <summary>
        /// Box budget shared by all pools of one solve. Pools are served largest first, so when the
        /// budget runs out the smaller pools get fewer boxes, or none.
        /// </summary>
        private const int MaxBoxesTotal = 300;

        /// <summary>
        /// Holds every live spring. Awake adds to it, OnDestroy removes from it, and MarkDirty
        /// scans it by distance.
        /// </summary>
        internal static readonly List<FlowSpring> s_all = new List<FlowSpring>();
        /// <summary>
        /// Reflected static wave clock of WaterVolume, read in Animate so these materials animate
        /// in step with other water. When the field is not found, Animate falls back to Time.time.
        /// </summary>
        private static readonly FieldInfo s_waterTime = AccessTools.Field(typeof(WaterVolume), "s_waterTime");
        private static readonly int s_propTime = Shader.PropertyToID("_WaterTime");
        private static readonly int s_propDepth = Shader.PropertyToID("_depth");
        private static readonly int s_propWind = Shader.PropertyToID("_UseGlobalWind");
        /// <summary>
        /// Vertex colour of the side quads, a blue with alpha 0.55.
        /// </summary>
        private static readonly Color SideColor = new Color(0.16f, 0.42f, 0.62f, 0.55f);

        /// <summary>
        /// Layer mask for Blocked. It is built on first use, and zero means it has not been built
        /// yet.
        /// </summary>
        private static int s_blockMask;

        private ZNetView m_nview;
        /// <summary>
        /// Stays true while a Solve coroutine runs, so Update never starts a second one for the
        /// same spring.
        /// </summary>
        private bool m_solving;
        /// <summary>
        /// Time.time of the owner's next solve. MarkDirty and RPC_Dirty pull it in to at most 2 s
        /// away, and each finished Solve pushes it out again.
        /// </summary>
        private float m_nextSolve;
        /// <summary>
        /// Hash of the bytes last loaded. Hash returns 0 only for null, so resetting this to 0
        /// makes the next Update reload any stored data.
        /// </summary>
        private int m_dataHash;
        /// <summary>
        /// Last ZDO data revision seen. Update compares against it before hashing, and Rebuild
        /// resets it to this value to force a fresh read.
        /// </summary>
        private uint m_rev = 0xFFFFFFFFu;
        private FlowData m_data;

        // timing, server and clients alike
        private readonly List<float> m_pointTime = new List<float>();
        /// <summary>
        /// Each pool's fill window, in seconds after KeyStart. Rebuild fills these lists in the
        /// same index order as m_data.Pools.
        /// </summary>
        private readonly List<float> m_poolStart = new List<float>();
        private readonly List<float> m_poolEnd = new List<float>();

        // drawing
        private GameObject m_root;
        /// <summary>
        /// One parent object per pool, in data order, holding that pool's water boxes. Empty pools
        /// still get one so the indices stay aligned with the pool list.
        /// </summary>
        private readonly List<GameObject> m_poolRoots = new List<GameObject>();
        private MeshFilter m_topMesh;
        private MeshFilter m_sideMesh;
        /// <summary>
        /// Material instances created by Rebuild and owned by this spring. ClearVisuals destroys
        /// them, and Animate feeds them the wave time every frame.
        /// </summary>
        private readonly List<Material> m_materials = new List<Material>();
        private float m_lastBuild;
        /// <summary>
        /// Number of stream points drawn in the current meshes. The value -1 guarantees that the
        /// next Animate builds.
        /// </summary>
        private int m_drawnPoints = -1;
        /// <summary>
        /// Weighted sum of the visible pool levels at the last build, compared in Animate to notice
        /// that a pool is still filling.
        /// </summary>
        private float m_drawnPoolKey = -1f;

        /// <summary>Last notify time for a non-owner that wants the spring rebuilt.</summary>
        private float m_lastNotify = -100f;

        // Cap on how many cells a pool can take. Halved if a result does not fit.
        private int m_poolCap = 4096;

        // Cells already sent to be painted
        private readonly HashSet<long> m_painted = new HashSet<long>();

        /// <summary>A rectangle of cells.</summary>
        internal struct RectI
        {
            /// <summary>
            /// Origin cell and size in cells, with W running along X and H along Z.
            /// </summary>
            public int X0, Z0, W, H;
            /// <summary>
            /// Centre in cell coordinates. For example, X0 = 4 and W = 3 cover cells 4, 5 and 6,
            /// giving 4 + 2 × 0.5 = 5.
            /// </summary>
            public float CenterX { get { return X0 + (W - 1) * 0.5f; } }
            public float CenterZ { get { return Z0 + (H - 1) * 0.5f; } }
        }

        /// <summary>
        /// False on a machine without a graphics device. Update then still solves as owner, but
        /// skips loading and drawing.
        /// </summary>
        private static bool HasGraphics
        {
            get { return SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null; }
        }

        /// <summary>
        /// Registers the spring in s_all and schedules its first solve 0.5 s after spawn. The dirty
        /// RPC is registered only when the view already has a ZDO.
        /// </summary>
        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            s_all.Add(this);
            m_nextSolve = Time.time + 0.5f;
            if (m_nview != null && m_nview.GetZDO() != null)
                m_nview.Register("zalnenex_flow_dirty", new Action<long>(RPC_Dirty));
        }

        /// <summary>
        /// Owner-side handler for the dirty RPC. It only moves the next solve earlier, to at most 2
        /// s from now, and does nothing on a non-owner.
        /// </summary>
        private void RPC_Dirty(long sender)
        {
            if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
                m_nextSolve = Mathf.Min(m_nextSolve, Time.time + 2f);
        }

        /// <summary>
        /// Leaves the shared list first, so MarkDirty no longer reaches this spring, then destroys
        /// all drawn objects, meshes and materials.
        /// </summary>
        private void OnDestroy()
        {
            s_all.Remove(this);
            ClearVisuals();
        }

        /// <summary>
        /// Something near this point has changed (a piece placed or removed).
        /// Every spring within range is scheduled to solve again soon.
        /// </summary>
        internal static void MarkDirty(Vector3 pos)
        {
            // Only springs within 320 m of the change are affected. Springs with an invalid view
            // are skipped.
            foreach (FlowSpring spring in s_all)
            {
                if (spring == null || spring.m_nview == null || !spring.m_nview.IsValid())
                    continue;
                if (Vector3.Distance(spring.transform.position, pos) >= 320f)
                    continue;
                if (spring.m_nview.IsOwner())
                    spring.m_nextSolve = Mathf.Min(spring.m_nextSolve, Time.time + 2f);
                else
                {
                    // The owner can be far away: tell it there is work to do.
                    if (Time.time - spring.m_lastNotify > 1f)
                    {
                        // Notifications are throttled to one per second per spring, so a burst of
                        // changes sends at most one RPC each second.
                        spring.m_lastNotify = Time.time;
                        spring.m_nview.InvokeRPC("zalnenex_flow_dirty");
                    }
                }
            }
        }

        // ---------------- compute ----------------

        private void Update()
        {
            // Any exception is logged as a warning and ends this frame's work; the next frame
            // tries again.
            try
            {
                if (m_nview == null || !m_nview.IsValid())
                    return;
                ZDO zdo = m_nview.GetZDO();

                // Only the owner computes, and only one Solve runs at a time per spring.
                if (m_nview.IsOwner() && !m_solving && Time.time >= m_nextSolve)
                    StartCoroutine(Solve());

                if (!HasGraphics)
                    return;

                // The revision check is cheap. The byte hash then avoids a full Rebuild when the
                // revision moved but the stored flow bytes are identical.
                if (zdo.DataRevision != m_rev)
                {
                    m_rev = zdo.DataRevision;
                    byte[] bytes = zdo.GetByteArray(KeyData, null);
                    int hash = Hash(bytes);
                    if (hash != m_dataHash)
                    {
                        m_dataHash = hash;
                        // A missing key gives null data, and Rebuild then only clears the visuals.
                        m_data = bytes != null ? FlowData.Load(bytes) : null;
                        Rebuild();
                    }
                }

                // Runs every frame, not only on new data, because the reveal and the pool filling
                // depend on the passing time.
                Animate(zdo);
            }
            catch (Exception ex)
            {
                FlowLog.Warn("Flowing water: " + ex.Message);
            }
        }

        internal FlowData Data { get { return m_data; } }

        /// <summary>
        /// Builds a one-line status for a spring. Mesh counts divide the vertex count by 4 because
        /// every quad has four vertices, and -1 means no mesh exists.
        /// </summary>
        internal string DebugInfo()
        {
            ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
            long start = zdo != null ? zdo.GetLong(KeyStart, 0L) : 0L;
            float elapsed = start != 0L && ZNet.instance != null
                ? (float)((ZNet.instance.GetTime().Ticks - start) / (double)TimeSpan.TicksPerSecond)
                : 0f;
            // Each top quad is one drawn cell, so this is the number of water blocks currently
            // shown.
            int tops = m_topMesh != null && m_topMesh.sharedMesh != null ? m_topMesh.sharedMesh.vertexCount / 4 : -1;
            int sides = m_sideMesh != null && m_sideMesh.sharedMesh != null ? m_sideMesh.sharedMesh.vertexCount / 4 : -1;
            int shown = 0;
            foreach (GameObject go in m_poolRoots)
                if (go != null && go.activeSelf) shown++;
            return "spring " + transform.position + " owner " + (m_nview != null && m_nview.IsOwner())
                + " data " + (m_data == null ? "none" : (m_data.Stream.Count + " pts / " + m_data.Pools.Count + " pools / end " + m_data.End))
                + " elapsed " + elapsed.ToString("0.0", CultureInfo.InvariantCulture) + "s reached " + m_drawnPoints
                + " block tops " + tops + " sides " + sides + " pools shown " + shown + "/" + m_poolRoots.Count
                + " surface material " + (FlowLocalWater.SurfaceMaterial() != null ? FlowLocalWater.SurfaceMaterial().shader.name : "none");
        }

        /// <summary>
        /// Polynomial hash over the bytes with int wrap-around. For example, {1, 2} gives 17 + 2×31
        /// = 79, then 79×31 + 1 = 2450, then 2450×31 + 2 = 75952. A result of 0 is changed to 1 so
        /// that 0 stays reserved for null.
        /// </summary>
        private static int Hash(byte[] b)
        {
            if (b == null) return 0;
            int h = 17 + b.Length * 31;
            for (int i = 0; i < b.Length; i++)
                h = h * 31 + b[i];
            return h != 0 ? h : 1;
        }

        /// <summary>
        /// Advances the solver one step per frame, so a long search spreads over many frames. An
        /// exception in a step ends the run with End set to WorkCap, and whatever the solver holds
        /// by then is still saved.
        /// </summary>
        private IEnumerator Solve()
        {
            m_solving = true;
            Vector3 pos = transform.position;
            // The solver reads the ground through Height and solidity through Blocked, both
            // sampled at whole-metre cells.
            FlowSolver solver = new FlowSolver(Height, Blocked);
            solver.MaxPoolCells = m_poolCap;
            if (ZoneSystem.instance != null)
                solver.SeaLevel = ZoneSystem.instance.m_waterLevel;
            // The search starts from the spring's position rounded to the nearest cell.
            IEnumerator<bool> it = solver.Run(Mathf.RoundToInt(pos.x), Mathf.RoundToInt(pos.z)).GetEnumerator();
            bool go;
            while (true)
            {
                try
                {
                    go = it.MoveNext();
                }
                catch (Exception ex)
                {
                    FlowLog.Warn("Flowing water solver: " + ex.Message);
                    go = false;
                    solver.End = FlowEnd.WorkCap;
                }
                if (!go) break;
                yield return null;
            }

            try
            {
                // The object can be destroyed, or ownership can move, during the frames the solver
                // ran. Here `this != null` uses Unity's destroyed-object check, and nothing is
                // written unless the spring is still valid and owned.
                if (this != null && m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
                {
                    ZDO zdo = m_nview.GetZDO();

                    // Split the lakes into water boxes, largest lakes first
                    List<List<RectI>> boxesPerPool = new List<List<RectI>>();
                    foreach (FlowPool p in solver.Pools)
                        boxesPerPool.Add(new List<RectI>());
                    List<int> order = new List<int>();
                    for (int i = 0; i < solver.Pools.Count; i++)
                        order.Add(i);
                    // Orders pool indices by cell count, largest first, so the largest pools claim
                    // the shared box budget before smaller ones.
                    order.Sort(delegate(int a, int b) { return solver.Pools[b].Cells.Count.CompareTo(solver.Pools[a].Cells.Count); });
                    int total = 0;
                    foreach (int p in order)
                    {
                        if (total >= MaxBoxesTotal)
                            break;
                        List<RectI> boxes = BoxesFor(solver.Pools[p]);
                        // Trims the last pool to fit the budget. For example, with 290 boxes used
                        // and 25 needed, only the first 10 are kept.
                        if (total + boxes.Count > MaxBoxesTotal)
                            boxes = boxes.GetRange(0, MaxBoxesTotal - total);
                        boxesPerPool[p] = boxes;
                        total += boxes.Count;
                    }

                    byte[] data = FlowData.From(solver, boxesPerPool).Save();
                    // Results over 49152 bytes are not stored. The pool cap halves (4096, 2048,
                    // and so on, never below 256), and a new solve runs in about 1 s.
                    if (data.Length > 49152)
                    {
                        FlowLog.Warn("Flowing water: result too big (" + data.Length + " bytes) - lakes capped smaller from now on.");
                        m_poolCap = Mathf.Max(256, m_poolCap / 2);
                        m_nextSolve = Time.time + 1f;
                        data = null;
                    }

                    if (data != null)
                    {
                        byte[] old = zdo.GetByteArray(KeyData, null);
                        // Bytes are written only when they differ from the stored ones, so an
                        // unchanged result leaves the stored data as it was.
                        if (!Same(old, data))
                        {
                            zdo.Set(KeyData, data);
                            int boxes = 0;
                            foreach (List<RectI> rs in boxesPerPool) boxes += rs.Count;
                            FlowLog.Info("Flowing water: spring at " + Mathf.RoundToInt(pos.x) + "," + Mathf.RoundToInt(pos.z)
                                + " -> " + solver.Stream.Count + " stream points, " + solver.Pools.Count + " pools ("
                                + boxes + " water boxes), end " + solver.End + " (" + data.Length + " bytes); blocked cells "
                                + solver.BlockedCells + ", last pool " + solver.LastPoolCells + " cells with "
                                + solver.LastPoolRejectedBlocked + " blocked edges");
                        }
                    }
                    // start the timer on the first solve only
                    if (zdo.GetLong(KeyStart, 0L) == 0L && ZNet.instance != null)
                        zdo.Set(KeyStart, ZNet.instance.GetTime().Ticks);

                    // Send the cells this spring's water covers to be painted.
                    List<long> cells = new List<long>();
                    // Each stream cell is sent, plus the corner cell of every diagonal step,
                    // matching the corner blocks that BuildBlocks draws.
                    for (int i = 0; i < solver.Stream.Count; i++)
                    {
                        cells.Add(FlowSolver.Key(solver.Stream[i].X, solver.Stream[i].Z));
                        long corner;
                        if (i > 0 && Corner(solver.Stream[i - 1], solver.Stream[i], out corner))
                            cells.Add(corner);
                    }
                    foreach (FlowPool p in solver.Pools)
                        cells.AddRange(p.Cells);
                    // m_painted persists across solves and is handed to FlowPaint.Send along with
                    // each new cell list.
                    FlowPaint.Send(cells, m_painted);
                }
            }
            catch (Exception ex)
            {
                FlowLog.Warn("Flowing water save: " + ex.Message);
            }

            // Runs even after a failed or skipped save. It overrides the 1 s retry set for an
            // oversized result only if that was not already shorter, and the random spread
            // staggers solves.
            m_nextSolve = Time.time + ResolveEvery + UnityEngine.Random.Range(0f, 4f);
            m_solving = false;
        }

        /// <summary>
        /// Covers a pool with boxes greedily. Each cell not yet covered starts a box, which grows
        /// along +X and then along +Z, each by at most 64 cells. Inside the pool's bounding
        /// rectangle, a box may also take dry cells whose ground is at least 0.1 m above the water
        /// level, so fewer and larger boxes are needed.
        /// </summary>
        private List<RectI> BoxesFor(FlowPool pool)
        {
            List<RectI> list = new List<RectI>();
            if (pool.Cells.Count == 0) return list;
            HashSet<long> wet = new HashSet<long>(pool.Cells);
            HashSet<long> covered = new HashSet<long>();
            int minX = int.MaxValue, maxX = int.MinValue, minZ = int.MaxValue, maxZ = int.MinValue;
            foreach (long k in pool.Cells)
            {
                int x = FlowSolver.KeyX(k), z = FlowSolver.KeyZ(k);
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                minZ = Math.Min(minZ, z); maxZ = Math.Max(maxZ, z);
            }
            // Cells outside the pool may be covered by a box where the ground is above the water
            Dictionary<long, bool> okCache = new Dictionary<long, bool>();
            // True for pool cells and for cells with high ground inside the bounds. The height
            // test on each outside cell is cached, because boxes probe the same cells again and
            // again.
            Func<int, int, bool> ok = delegate(int x, int z)
            {
                if (x < minX || x > maxX || z < minZ || z > maxZ) return false;
                long k = FlowSolver.Key(x, z);
                if (wet.Contains(k)) return true;
                bool v;
                if (!okCache.TryGetValue(k, out v))
                {
                    v = Height(x, z) >= pool.Level + 0.1f;
                    okCache[k] = v;
                }
                return v;
            };
            List<long> cells = new List<long>(pool.Cells);
            // Cells are visited in FlowData.RowOrder, and any cell already inside an earlier box
            // is skipped.
            cells.Sort(FlowData.RowOrder);
            foreach (long k in cells)
            {
                if (covered.Contains(k)) continue;
                if (list.Count >= MaxBoxesPerPool)
                {
                    FlowLog.Warn("Flowing water: a lake needs more than " + MaxBoxesPerPool + " water boxes - parts of it are not swimmable.");
                    break;
                }
                int x0 = FlowSolver.KeyX(k), z0 = FlowSolver.KeyZ(k);
                // Worked example: starting at (10,5) with ok true for x = 11 and 12 but not 13
                // gives w = 3. If row z = 6 is ok for x = 10 to 12 and row z = 7 fails at x = 11,
                // then h = 2, giving a 3×2 box.
                int w = 1;
                while (w < 64 && ok(x0 + w, z0)) w++;
                int h = 1;
                while (h < 64)
                {
                    bool ok2 = true;
                    for (int dx = 0; dx < w; dx++)
                        if (!ok(x0 + dx, z0 + h)) { ok2 = false; break; }
                    if (!ok2) break;
                    h++;
                }
                for (int dz = 0; dz < h; dz++)
                    for (int dx = 0; dx < w; dx++)
                        covered.Add(FlowSolver.Key(x0 + dx, z0 + dz));
                RectI rect = new RectI();
                rect.X0 = x0; rect.Z0 = z0; rect.W = w; rect.H = h;
                list.Add(rect);
            }
            return list;
        }

        /// <summary>
        /// Byte-wise equality. A null on either side counts as different, so the first result is
        /// always written.
        /// </summary>
        private static bool Same(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Prefers the loaded heightmap at the cell. Without one it falls back to the world
        /// generator's height, and to 0 when no generator exists.
        /// </summary>
        private static float Height(int x, int z)
        {
            float y;
            if (Heightmap.GetHeight(new Vector3(x, 0f, z), out y))
                return y;
            if (WorldGenerator.instance == null) return 0f;
            return WorldGenerator.instance.GetHeight(x, z);
        }

        /// <summary>
        /// True if something solid stands at the spot - a wall, a tree, a roof.
        /// </summary>
        private static bool Blocked(int x, int z)
        {
            // Tests a box 0.8 × 0.9 × 0.8 m centred 0.6 m above the ground, spanning about 0.15 m
            // to 1.05 m above it. Only piece and static_solid layers count, and triggers are
            // ignored.
            if (s_blockMask == 0)
                s_blockMask = LayerMask.GetMask("piece", "static_solid");
            float y = Height(x, z);
            return Physics.CheckBox(new Vector3(x, y + 0.6f, z), new Vector3(0.4f, 0.45f, 0.4f), Quaternion.identity,
                s_blockMask, QueryTriggerInteraction.Ignore);
        }

        // ---------------- drawing ----------------

        private void ClearVisuals()
        {
            // Destroying the root also removes the pool roots and their boxes. Materials and
            // meshes are destroyed separately, and the drawn markers reset to -1 so the next
            // Animate builds from scratch.
            if (m_root != null) Destroy(m_root);
            m_root = null;
            foreach (Material m in m_materials)
                if (m != null) Destroy(m);
            m_materials.Clear();
            if (m_topMesh != null && m_topMesh.sharedMesh != null) Destroy(m_topMesh.sharedMesh);
            if (m_sideMesh != null && m_sideMesh.sharedMesh != null) Destroy(m_sideMesh.sharedMesh);
            m_poolRoots.Clear();
            m_pointTime.Clear();
            m_poolStart.Clear();
            m_poolEnd.Clear();
            m_topMesh = null;
            m_sideMesh = null;
            m_drawnPoints = -1;
            m_drawnPoolKey = -1f;
        }

        /// <summary>
        /// Build the shapes: block tops, their sides, pool boxes and material
        /// instances.
        /// </summary>
        private void Rebuild()
        {
            // Every rebuild starts from nothing, so the timing lists always match the data just
            // loaded.
            ClearVisuals();
            if (m_data == null || (m_data.Stream.Count < 1 && m_data.Pools.Count == 0))
                return;
            Material template = FlowLocalWater.SurfaceMaterial();
            // Without a surface material nothing can be drawn. Resetting both markers makes the
            // next Update re-read the same bytes and try again.
            if (template == null)
            {
                // Forget what was read so the next Update reads the data again and retries.
                m_dataHash = 0;
                m_rev = 0xFFFFFFFFu;
                return;
            }

            m_root = new GameObject("ZalneNex_Flow");

            // --- when each point appears -------------------------------------
            float t = 0f;
            float prevDist = 0f;
            int streamIndex = 0;
            int poolIndex = 0;
            // Order interleaves stream points and pools. A point appears after its added distance
            // divided by Speed; a pool fills in cells / 15 s, clamped to 0.5–40 s, and later
            // points wait for it. For example, points at Dist 0, 3 and 6 appear at 0, 1 and 2 s. A
            // following 60-cell pool then fills from 2 to 6 s, and a point at Dist 9 appears at 7
            // s.
            foreach (bool stream in m_data.Order)
            {
                if (stream)
                {
                    // Stops when Order names more items than were stored, so the timing lists
                    // never index past the data.
                    if (streamIndex >= m_data.Stream.Count) break;
                    FlowStreamPoint p = m_data.Stream[streamIndex];
                    t += Mathf.Max(0f, p.Dist - prevDist) / Speed;
                    prevDist = p.Dist;
                    m_pointTime.Add(t);
                    streamIndex++;
                }
                else
                {
                    if (poolIndex >= m_data.Pools.Count) break;
                    FlowPool pool = m_data.Pools[poolIndex];
                    float duration = Mathf.Clamp(pool.Cells.Count / PoolCellsPerSecond, 0.5f, 40f);
                    m_poolStart.Add(t);
                    m_poolEnd.Add(t + duration);
                    t += duration;
                    poolIndex++;
                }
            }

            // --- block tops and their edges ----------------------------------
            GameObject topsGo = new GameObject("tops");
            topsGo.transform.SetParent(m_root.transform, false);
            m_topMesh = topsGo.AddComponent<MeshFilter>();
            MeshRenderer topsRenderer = topsGo.AddComponent<MeshRenderer>();
            Material topsMaterial = new Material(template);
            // The top surface copies the water material with depth forced to 1 and global wind
            // turned off.
            topsMaterial.SetFloatArray(s_propDepth, new float[] { 1f, 1f, 1f, 1f });
            topsMaterial.SetFloat(s_propWind, 0f);
            topsRenderer.sharedMaterial = topsMaterial;
            topsRenderer.shadowCastingMode = ShadowCastingMode.Off;
            m_materials.Add(topsMaterial);

            GameObject sidesGo = new GameObject("sides");
            sidesGo.transform.SetParent(m_root.transform, false);
            m_sideMesh = sidesGo.AddComponent<MeshFilter>();
            MeshRenderer sideRenderer = sidesGo.AddComponent<MeshRenderer>();
            // Sides use a vertex-coloured UI shader in the transparent queue (3000) so SideColor's
            // alpha shows. When that shader is missing, a copy of the top material is used.
            Shader sideShader = Shader.Find("UI/Default");
            Material sideMaterial = sideShader != null ? new Material(sideShader) : new Material(topsMaterial);
            if (sideShader != null)
                sideMaterial.renderQueue = 3000;
            sideRenderer.sharedMaterial = sideMaterial;
            sideRenderer.shadowCastingMode = ShadowCastingMode.Off;
            m_materials.Add(sideMaterial);

            // --- pool roots with their water boxes ---------------------------
            for (int pi = 0; pi < m_data.Pools.Count; pi++)
            {
                FlowPool pool = m_data.Pools[pi];
                GameObject root = new GameObject("pool" + pi);
                root.transform.SetParent(m_root.transform, false);
                m_poolRoots.Add(root);
                // Empty pools still keep their root and timing entry, so index ri means the same
                // pool in every list.
                if (pool.Cells.Count == 0)
                    continue;
                // Box height is the pool depth plus 0.5 m, at least 0.5 m. For example, Level 12
                // and Bottom 10 give 2.5.
                float height = Mathf.Max(0.5f, pool.Level - pool.Bottom + 0.5f);
                List<RectI> boxes = pi < m_data.Boxes.Count ? m_data.Boxes[pi] : new List<RectI>();
                foreach (RectI b in boxes)
                {
                    GameObject box = FlowLocalWater.MakeBox(root.transform, b.CenterX, b.CenterZ, b.W, b.H, height);
                    // A null box from MakeBox stops box creation for this pool only.
                    if (box == null) break;
                }
                // Hidden until Animate reaches the pool's start time.
                root.SetActive(false);
            }
        }

        /// <summary>
        /// Runs every frame: updates wave time, shows and lifts the pool roots, and rebuilds the
        /// meshes only when the drawn state would change.
        /// </summary>
        private void Animate(ZDO zdo)
        {
            if (m_root == null || m_data == null) return;

            long start = zdo.GetLong(KeyStart, 0L);
            float elapsed = start != 0L && ZNet.instance != null
                ? (float)((ZNet.instance.GetTime().Ticks - start) / (double)TimeSpan.TicksPerSecond)
                : 0f;
            // A start time in the future, as seen by this clock, is treated as time zero.
            if (elapsed < 0f) elapsed = 0f;
            float waveTime = s_waterTime != null ? (float)s_waterTime.GetValue(null) : Time.time;
            for (int i = 0; i < m_materials.Count; i++)
            {
                if (m_materials[i] == null) continue;
                m_materials[i].SetFloat(s_propTime, waveTime);
            }
            float poolKey = 0f;

            for (int ri = 0; ri < m_poolRoots.Count && ri < m_data.Pools.Count && ri < m_poolStart.Count; ri++)
            {
                GameObject root = m_poolRoots[ri];
                if (root == null) continue;
                FlowPool pool = m_data.Pools[ri];
                bool visible = elapsed >= m_poolStart[ri] && pool.Cells.Count > 0;
                if (root.activeSelf != visible) root.SetActive(visible);
                if (!visible) continue;
                float level = PoolLevel(ri, elapsed);
                // Weighting each level by index + 1 makes a level change in any visible pool
                // change the sum.
                poolKey += level * (ri + 1);
                // The root moves only when its height is off by more than 5 mm, which avoids
                // setting the transform every frame.
                if (Mathf.Abs(root.transform.position.y - level) > 0.005f)
                    root.transform.position = new Vector3(0f, level, 0f);
            }

            // m_pointTime only grows, so counting from the front gives the number of points
            // already due.
            int reached = 0;
            while (reached < m_pointTime.Count && m_pointTime[reached] <= elapsed)
                reached++;
            // Rebuild when new points are reached, or while a lake fills (at most every 0.3 s)
            if (reached != m_drawnPoints || (Mathf.Abs(poolKey - m_drawnPoolKey) > 0.1f && Time.time - m_lastBuild > 0.3f))
            {
                m_lastBuild = Time.time;
                m_drawnPoints = reached;
                m_drawnPoolKey = poolKey;
                BuildBlocks(reached, elapsed);
            }
        }

        /// <summary>
        /// Raises the pool surface linearly from 0.2 m above its bottom to its full level across
        /// its window. For example, with Bottom 10, Level 12 and a 2–6 s window, 4 s gives f = 0.5
        /// and a level of 11.1. A zero-length window is treated as full.
        /// </summary>
        private float PoolLevel(int i, float elapsed)
        {
            FlowPool pool = m_data.Pools[i];
            float dur = m_poolEnd[i] - m_poolStart[i];
            float f = dur > 0f ? Mathf.Clamp01((elapsed - m_poolStart[i]) / dur) : 1f;
            return Mathf.Lerp(pool.Bottom + 0.2f, pool.Level, f);
        }

        /// <summary>
        /// Build the block tops of the reached stream and the filling lakes as
        /// one mesh, and their exposed sides as another.
        /// </summary>
        private void BuildBlocks(int reached, float elapsed)
        {
            // block centre -> surface height (top) and floor height (bottom)
            Dictionary<long, float> surf = new Dictionary<long, float>();
            // Per cell, the highest surface and the lowest floor win, so stream blocks and pool
            // cells that share a cell merge into one block.
            Dictionary<long, float> floor = new Dictionary<long, float>();
            for (int i = 0; i < reached && i < m_data.Stream.Count; i++)
            {
                FlowStreamPoint p = m_data.Stream[i];
                long k = FlowSolver.Key(p.X, p.Z);
                // A stream block stands StreamDepth (0.5 m) above the ground at its point.
                Put(surf, floor, k, p.Y + StreamDepth, p.Y);
                // A stepped path turns a corner - fill that block too, at the
                // level between the two it joins.
                if (i > 0)
                {
                    FlowStreamPoint prev = m_data.Stream[i - 1];
                    long corner;
                    if (Corner(prev, p, out corner))
                    {
                        // Example: stepping from Y 4 to Y 3 gives a corner top of 3.5 + 0.5 = 4.0,
                        // with its floor at 3.
                        float ch = (prev.Y + p.Y) * 0.5f;
                        Put(surf, floor, corner, ch + StreamDepth, Mathf.Min(prev.Y, p.Y));
                    }
                }
            }
            for (int pi = 0; pi < m_data.Pools.Count && pi < m_poolStart.Count; pi++)
            {
                // Only started pools are drawn, with every cell at the pool's current level down
                // to its bottom.
                if (elapsed < m_poolStart[pi]) continue;
                FlowPool pool = m_data.Pools[pi];
                float lv = PoolLevel(pi, elapsed);
                foreach (long k in pool.Cells)
                    Put(surf, floor, k, lv, pool.Bottom);
            }

            // tops plus one quad per exposed side
            List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            List<Vector3> v2 = new List<Vector3>(), n2 = new List<Vector3>();
            List<Color> c2 = new List<Color>();
            List<int> t2 = new List<int>();

            // One upward quad per cell, with the cell's centre at integer x, z and edges at ±0.5.
            foreach (KeyValuePair<long, float> kv in surf)
            {
                int x = FlowSolver.KeyX(kv.Key), z = FlowSolver.KeyZ(kv.Key);
                float top = kv.Value;
                int b0 = v.Count;
                v.Add(new Vector3(x - 0.5f, top, z - 0.5f));
                v.Add(new Vector3(x + 0.5f, top, z - 0.5f));
                v.Add(new Vector3(x - 0.5f, top, z + 0.5f));
                v.Add(new Vector3(x + 0.5f, top, z + 0.5f));
                for (int k = 0; k < 4; k++) n.Add(Vector3.up);
                uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(1f, 0f));
                uv.Add(new Vector2(0f, 1f)); uv.Add(new Vector2(1f, 1f));
                // Clockwise seen from above, so Unity draws the quad facing up.
                t.Add(b0); t.Add(b0 + 2); t.Add(b0 + 1);
                t.Add(b0 + 1); t.Add(b0 + 2); t.Add(b0 + 3);

                float bottom = floor[kv.Key];
                for (int side = 0; side < 4; side++)
                {
                    int cx = x + (side == 0 ? 1 : side == 1 ? -1 : 0);
                    int cz = z + (side == 2 ? 1 : side == 3 ? -1 : 0);
                    float neighbour;
                    // A side is needed only where the neighbour is lower. A missing neighbour
                    // counts as this block's floor, and drops under 2 cm are skipped. For example,
                    // top 5.5 next to 5.0 gives a 0.5 m face.
                    float nTop = surf.TryGetValue(FlowSolver.Key(cx, cz), out neighbour) ? Mathf.Max(neighbour, bottom) : bottom;
                    if (nTop >= top - 0.02f) continue;
                    Vector3 p0, p1;
                    if (side == 0) { p0 = new Vector3(x + 0.5f, 0f, z + 0.5f); p1 = new Vector3(x + 0.5f, 0f, z - 0.5f); }
                    else if (side == 1) { p0 = new Vector3(x - 0.5f, 0f, z - 0.5f); p1 = new Vector3(x - 0.5f, 0f, z + 0.5f); }
                    else if (side == 2) { p0 = new Vector3(x - 0.5f, 0f, z + 0.5f); p1 = new Vector3(x + 0.5f, 0f, z + 0.5f); }
                    else { p0 = new Vector3(x + 0.5f, 0f, z - 0.5f); p1 = new Vector3(x - 0.5f, 0f, z - 0.5f); }
                    // The normal points from this cell toward the lower neighbour.
                    Vector3 nrm = new Vector3(cx - x, 0f, cz - z);
                    int sb = v2.Count;
                    v2.Add(new Vector3(p0.x, nTop, p0.z));
                    v2.Add(new Vector3(p1.x, nTop, p1.z));
                    v2.Add(new Vector3(p0.x, top, p0.z));
                    v2.Add(new Vector3(p1.x, top, p1.z));
                    for (int k = 0; k < 4; k++) { n2.Add(nrm); c2.Add(SideColor); }
                    t2.Add(sb); t2.Add(sb + 1); t2.Add(sb + 2);
                    t2.Add(sb + 1); t2.Add(sb + 3); t2.Add(sb + 2);
                }
            }

            // Tops get UVs and no colours, while sides get colours and no UVs, matching the two
            // materials set up in Rebuild.
            SetMesh(m_topMesh, v, n, uv, null, t, "ZalneNex_FlowTops");
            SetMesh(m_sideMesh, v2, n2, null, c2, t2, "ZalneNex_FlowSides");
        }

        /// <summary>Block a step between two diagonal neighbours turns through.</summary>
        internal static bool Corner(FlowStreamPoint a, FlowStreamPoint b, out long corner)
        {
            // Only an exact diagonal step has a corner. For example, a = (3,4) and b = (4,5) give
            // the corner cell (4,4).
            corner = 0L;
            if (Math.Abs(a.X - b.X) != 1 || Math.Abs(a.Z - b.Z) != 1) return false;
            corner = FlowSolver.Key(b.X, a.Z);
            return true;
        }

        /// <summary>
        /// Keeps the highest top and the lowest ground seen for cell k.
        /// </summary>
        private static void Put(Dictionary<long, float> surf, Dictionary<long, float> floor, long k, float top, float ground)
        {
            float t;
            if (!surf.TryGetValue(k, out t) || top > t) surf[k] = top;
            if (!floor.TryGetValue(k, out t) || ground < t) floor[k] = ground;
        }

        /// <summary>
        /// Builds a fresh mesh, assigns it, and only then destroys the previous one. Above 65000
        /// vertices it switches to 32-bit indices, since 16-bit indices cannot address more than
        /// 65536 vertices.
        /// </summary>
        private static void SetMesh(MeshFilter mf, List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<Color> c, List<int> t, string name)
        {
            if (mf == null)
                return;
            Mesh old = mf.sharedMesh;
            Mesh m = new Mesh();
            m.name = name;
            if (v.Count > 65000)
                m.indexFormat = IndexFormat.UInt32;
            m.SetVertices(v);
            m.SetNormals(n);
            if (uv != null)
                m.SetUVs(0, uv);
            if (c != null)
                m.SetColors(c);
            m.SetTriangles(t, 0);
            m.RecalculateBounds();
            mf.sharedMesh = m;
            if (old != null) Destroy(old);
        }

        /// <summary>
        /// Split a set of cells into boxes: first along X as far as they run,
        /// then along Z as long as every cell of the next row is there too.
        /// </summary>
        internal static List<RectI> Rects(List<long> cells)
        {
            // Unlike BoxesFor, boxes here take only cells from the given set that no box has
            // covered yet, with no size limit, scanned by Z and then X. For example, cells (0,0),
            // (1,0) and (0,1) give a 2×1 box at (0,0), because (1,1) is missing, and then a 1×1
            // box at (0,1).
            HashSet<long> set = new HashSet<long>(cells);
            HashSet<long> covered = new HashSet<long>();
            List<long> sorted = new List<long>(cells);
            sorted.Sort(delegate(long a, long b)
            {
                int az = FlowSolver.KeyZ(a), bz = FlowSolver.KeyZ(b);
                if (az != bz) return az.CompareTo(bz);
                return FlowSolver.KeyX(a).CompareTo(FlowSolver.KeyX(b));
            });

            List<RectI> list = new List<RectI>();
            foreach (long k in sorted)
            {
                if (covered.Contains(k)) continue;
                int x0 = FlowSolver.KeyX(k), z0 = FlowSolver.KeyZ(k);
                int w = 1;
                while (set.Contains(FlowSolver.Key(x0 + w, z0)) && !covered.Contains(FlowSolver.Key(x0 + w, z0))) w++;
                int h = 1;
                while (true)
                {
                    bool ok = true;
                    for (int dx = 0; dx < w; dx++)
                    {
                        long key = FlowSolver.Key(x0 + dx, z0 + h);
                        if (!set.Contains(key) || covered.Contains(key)) { ok = false; break; }
                    }
                    if (!ok) break;
                    h++;
                }
                for (int dz = 0; dz < h; dz++)
                    for (int dx = 0; dx < w; dx++)
                        covered.Add(FlowSolver.Key(x0 + dx, z0 + dz));
                RectI rect = new RectI();
                rect.X0 = x0; rect.Z0 = z0; rect.W = w; rect.H = h;
                list.Add(rect);
            }
            return list;
        }
    }
}
