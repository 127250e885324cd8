/*
 * Clones another mod's plot fence and plot fence gate prefabs into new widths, registers the
 * copies in the scene, prices them by the metre and puts them on the hammer menu. Register runs
 * RegisterOne for each spec, and RegisterOne builds each clone only once through Build, Reshape
 * and Lengthen. It then adds the clone to the scene's prefab list and named-prefab map and calls
 * Refresh, which sets category, icon, station, health and cost. SyncHammer then places each clone
 * right after its anchor on the original's piece table, or takes it off every build table. Each
 * FenceSpec keeps state between calls: the clone, the scene it was added to, Missing, BuildFailed
 * and the last logged cost. Again repeats only the Refresh and SyncHammer pass while every spec is
 * built, present and in the current scene, and otherwise falls back to Register.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec {
  // Plot fences and plot fence gates by the metre. Balrond ships the plot fence
  // (wood_plot_1m_bal, wood_plot_3m_bal) and the plot fence gate
  // (wood_plot_gate_bal). This clones the 3m into a 2m fence and the gate into a 3m gate.
  //
  // Only the middle of the rail moves. The posts and the snap points at the ends
  // are kept where the new width puts them. A gate's door leaf is rebuilt on its
  // own side and its hinge moved by half the change.
  internal static class FenceSizes {
    internal const string BcGuid  = "balrond.astafaraios.BalrondConstructions";
    internal const string Fence1  = "wood_plot_1m_bal";   // the 2m goes after it on the menu
    internal const string Fence3  = "wood_plot_3m_bal";   // the 2m is made from it
    internal const string Gate2   = "wood_plot_gate_bal";  // to make a 3m gate
    internal const float  WoodPerMetre     = 0.5f;       // the fences' spend, by the metre
    internal const float  HealthPerMetre   = 100f;
    internal const float  NailsPerMetre    = 1f;         // the gate's second spend, by the metre
    internal const float  GateWoodPerMetre = 2f;         // the gate's: 6 Wood on the 3m
    internal const float  GateHealthPerMetre = 200f;     // the gate's: 600 on the 3m
    // The gate at its own rates by the metre, unless turned off.
    internal static bool GatesVanilla {
      get {
        // GateBypass forces gates onto the plain fence rates; otherwise the
        // "pieces"/"fence_gates_vanilla" flag decides, read with true as its last argument.
        return !GateBypass && PrireTo.BalanceExtra.Flag("pieces", "fence_gates_vanilla", true);
      }
    }
    /// <summary>
    /// Example: a 3m gate on gate rates costs 3 * 2 = 6 Wood, and the 2m fence costs 2 * 0.5 = 1.
    /// </summary>
    internal static float WoodRate(bool gate) { return gate && GatesVanilla ? GateWoodPerMetre : WoodPerMetre; }
    /// <summary>
    /// Example: the 2m fence gets 200 health and the 3m gate 600, or 300 when gate rates are off.
    /// </summary>
    internal static float HealthRate(bool gate) { return gate && GatesVanilla ? GateHealthPerMetre : HealthPerMetre; }
    /// <summary>
    /// Inactive parent of every clone, so instantiated copies stay inactive in the hierarchy; it is
    /// created once in Build and kept across scene loads.
    /// </summary>
    private static GameObject s_holder;
    /// <summary>
    /// Together with s_lastMenu, lets SyncHammer log on its first run, after a move, or when the
    /// menu summary changes.
    /// </summary>
    private static bool s_loggedHammer;
    private static string s_lastMenu;
    internal const string SnapTag = "snappoint";
    internal const string LeafName = "door";
    internal const string MeshSuffix = "_dh";
    /// <summary>
    /// When set, SyncHammer takes the copies off the menus just as a false fence_sizes flag does.
    /// </summary>
    internal static bool Bypass;
    internal static bool GateBypass;
    internal static bool Enabled { get { return PrireTo.BalanceExtra.Flag("pieces", "fence_sizes", true); } }
    /// <summary>
    /// The scene's private hash-to-prefab map, reached by reflection; when it is null, RegisterOne
    /// only adds the clone to m_prefabs.
    /// </summary>
    private static readonly FieldInfo s_named = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
    /// <summary>
    /// Player's private piece-list refresh, invoked by SyncHammer after it changes a table.
    /// </summary>
    private static readonly MethodInfo s_updateList = AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList", null, null);
    /// <summary>
    /// One spec per copy: the 2m fence is built from the 3m fence and goes after the 1m fence, and
    /// the 3m gate is built from the gate and goes after it.
    /// </summary>
    internal static readonly FenceSpec[] Specs = {
      new FenceSpec("wood_plot_2m_dh", "Plot Fence 2m", Fence3, Fence1, 2f, false),
      new FenceSpec("wood_plot_gate_3m_dh", "Plot Fence Gate 3m", Gate2, Gate2, 3f, true),
    };
    /// <summary>
    /// Exact, case-sensitive match on the clone's prefab name; null when no spec has that name.
    /// </summary>
    internal static FenceSpec Spec(string name) {
      foreach (FenceSpec s in Specs)
        if (s.Name == name) return s;
      return null;
    }
    // ----------------------------------------------------------- registration
    internal static void Register(ZNetScene scene) {
      if (scene == null) return;
      // Each spec has its own try, so a failure on one still lets the other register and still
      // reaches SyncHammer.
      foreach (FenceSpec s in Specs) {
        try { RegisterOne(scene, s); }
        catch (Exception e) { QualityOfLifePlugin.Log.LogWarning("Fence sizes: " + s.Name + " could not be registered: " + e); }
      }
      SyncHammer();
    }
    private static void RegisterOne(ZNetScene scene, FenceSpec s) {
      // The template is looked up by name on every call, so a copy can appear once the template
      // registers later.
      GameObject orig = scene.GetPrefab(s.Template);
      if (orig == null) {
        // Warns only the first time, or when the scene has changed since the last miss, so
        // repeated calls do not flood the log.
        if (!s.Missing || s.Scene != scene)
          QualityOfLifePlugin.Log.LogWarning("Fence sizes: Balrond Constructions' " + s.Template + " is NOT in this scene (" +
            "Balrond Constructions missing, renamed, or registered after us) - no " + s.DisplayName +
            " until it is.");
        s.Missing = true; s.Scene = scene;
        return;
      }
      s.Missing = false;
      // The clone is built only once; BuildFailed blocks retries, so after a failed build the next
      // check returns with nothing registered.
      if (s.Clone == null && !s.BuildFailed) Build(s, orig);
      if (s.Clone == null) return;
      // Re-adds the clone when the scene is new or its prefab list no longer holds it; otherwise
      // it goes straight to Refresh.
      if (s.Scene != scene || !scene.m_prefabs.Contains(s.Clone)) {
        Dictionary<int, GameObject> named = s_named != null ? s_named.GetValue(scene) as Dictionary<int, GameObject> : null;
        int hash = s.Name.GetStableHashCode();
        GameObject hit;
        // If the name's stable hash already maps to a different prefab, that prefab keeps the
        // slot. s.Scene is then not updated, so the next Register checks again.
        if (named != null && named.TryGetValue(hash, out hit) && hit != null && hit != s.Clone) {
          QualityOfLifePlugin.Log.LogWarning("Fence sizes: another mod already has a prefab called " + s.Name + " - left alone.");
          return;
        }
        // Puts the clone under its name's stable hash, so lookups by name resolve to it.
        if (named != null) named[hash] = s.Clone;
        if (!scene.m_prefabs.Contains(s.Clone)) scene.m_prefabs.Add(s.Clone);
        s.Scene = scene;
      }
      // Runs on every call, even when the clone was already registered, so cost and health follow
      // the current settings.
      Refresh(s, orig);
    }
    // ----------------------------------------------------------------- build
    // The snap points of the piece, measured along X in the piece's own frame.
    internal static bool IsSnap(Transform root, Transform t) {
      // The root itself never counts, even when it carries the tag.
      return t != root && t.gameObject.CompareTag(SnapTag);
    }
    internal static float RootX(Transform root, Vector3 world) {
      return root.InverseTransformPoint(world).x;
    }
    /// <summary>
    /// Returns the X distance between the outermost snap points, in the root's frame, and their
    /// midpoint. Example: snaps at -1.5, 0 and 1.5 give span 3, midX 0 and count 3. With no snaps,
    /// all three outputs are 0.
    /// </summary>
    internal static float SnapSpan(GameObject go, out float midX, out int count) {
      Transform root = go.transform;
      float lo = float.MaxValue, hi = float.MinValue; count = 0;
      foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) {
        if (!IsSnap(root, t)) continue;
        float x = RootX(root, t.position);
        lo = Mathf.Min(lo, x); hi = Mathf.Max(hi, x); count++;
      }
      midX = count > 0 ? (lo + hi) * 0.5f : 0f;
      return count > 0 ? hi - lo : 0f;
    }
    // the door leaf, the child Balrond puts the part of the gate that swings in
    internal static Transform Leaf(GameObject go) {
      // Looks at direct children only and returns the first one named exactly "door", or null.
      foreach (Transform t in go.transform) if (string.Equals(t.name, LeafName, StringComparison.Ordinal)) return t;
      return null;
    }
    private static void Build(FenceSpec s, GameObject orig) {
      try {
        if (s_holder == null) {
          s_holder = new GameObject("ZalneNex_FenceSizes");
          s_holder.SetActive(false);
          UnityEngine.Object.DontDestroyOnLoad(s_holder);
        }
        WearNTear wnt = orig.GetComponent<WearNTear>();
        // A gate also needs a Door somewhere under it, inactive children included.
        if (orig.GetComponent<Piece>() == null || wnt == null || (s.Gate && orig.GetComponentInChildren<Door>(true) == null)) {
          s.BuildFailed = true;
          QualityOfLifePlugin.Log.LogWarning("Fence sizes: " + s.Template + " has no Piece / WearNTear" + (s.Gate ? " / Door" : "") + " - " + s.Name + " not built.");
          return;
        }
        float midX;
        int snaps;
        float span = SnapSpan(orig, out midX, out snaps);
        // At least two snap points at least 0.5 m apart are needed to find the rail's ends and
        // middle.
        if (snaps < 2 || span < 0.5f) {
          s.BuildFailed = true;
          QualityOfLifePlugin.Log.LogWarning("Fence sizes: " + s.Template + " has " + snaps + " snap point(s) spanning " +
            span.ToString("0.00", CultureInfo.InvariantCulture) + " m - " + s.Name + " not built.");
          return;
        }
        // Example: a 3m template spanning 3 gives Scale 2 / 3 ≈ 0.67 for the 2m fence.
        s.TemplateWidth = span;
        s.Scale = s.Width / span;
        s.SourceHealth = wnt.m_health;
        s.Meshes.Clear();
        GameObject clone = UnityEngine.Object.Instantiate<GameObject>(orig, s_holder.transform);
        clone.name = s.Name;
        // Only the middle of the rail is stretched, so the posts and the ends stay
        // as they were. If the model cannot be split that way, the whole copy is
        // scaled along X instead.
        string fail;
        // delta is the change in width: 2 - 3 = -1 for the 2m fence, and positive for a gate wider
        // than its template.
        string didO = Reshape(clone, s, midX, s.Width - span, out fail);
        Vector3 ls = clone.transform.localScale;
        // Reshape refuses before it changes anything, so the copy is thrown away and a fresh one
        // is scaled along X by Scale. The fallback flag and a warning give the reason.
        if (didO == null) {
          UnityEngine.Object.DestroyImmediate(clone);
          s.Meshes.Clear();
          clone = UnityEngine.Object.Instantiate<GameObject>(orig, s_holder.transform);
          clone.name = s.Name;
          ls = clone.transform.localScale; ls.x *= s.Scale; clone.transform.localScale = ls;
          s.Fallback = true;
          QualityOfLifePlugin.Log.LogWarning("Fence sizes: Balrond's " + s.Template + " model is not the one this was made for (" + fail +
            ") - " + s.Name + " is the original stretched x" + s.Scale.ToString("0.00", CultureInfo.InvariantCulture) + " instead.");
          didO = "stretched x" + s.Scale.ToString("0.00", CultureInfo.InvariantCulture);
        } else s.Fallback = false;
        Piece p = clone.GetComponent<Piece>();
        WearNTear w = clone.GetComponent<WearNTear>();
        p.m_name = s.DisplayName;
        p.m_description = "";
        // health by the metre
        s.Health = Mathf.Ceil(s.Width * HealthRate(s.Gate) - 0.001f);
        w.m_health = s.Health;
        if (s.Gate) {
          // ORs the CannotUse usage flag in, keeping any flags the original already had.
          p.m_usage |= Piece.UsageTagFlags.CannotUse;
          // the door's own name too
          foreach (Door d in clone.GetComponentsInChildren<Door>(true)) d.m_name = s.DisplayName;
        }
        // the LOD bounds follow the rebuilt renderers
        foreach (LODGroup lg in clone.GetComponentsInChildren<LODGroup>(true)) lg.RecalculateBounds();
        // Clone is set only here, so an exception anywhere above leaves it null and BuildFailed
        // true.
        s.Clone = clone;
        s.Info = didO;
        QualityOfLifePlugin.Log.LogInfo("Fence sizes: built " + s.Name + " (" + s.DisplayName + ") from " + s.Template + ": " +
          span.ToString("0.00", CultureInfo.InvariantCulture) + " m -> " + s.Width.ToString("0.00", CultureInfo.InvariantCulture) +
          " m, " + s.Info + ", health " + s.Health.ToString("0", CultureInfo.InvariantCulture) + ".");
      } catch (Exception e) {
        s.BuildFailed = true;
        QualityOfLifePlugin.Log.LogWarning("Fence sizes: " + s.Name + " could not be built: " + e);
      }
    }
    // The middle of the rail between the snap points moves; the ends do not.
    // Anything that does not split cleanly is refused, so a mesh is never
    // squashed instead of lengthened.
    private static string Reshape(GameObject go, FenceSpec s, float cx, float delta, out string why) {
      why = null;
      Transform root = go.transform;
      Transform leaf = s.Gate ? Leaf(go) : null;
      float sense = 0f;
      if (s.Gate) {
        if (leaf == null) { why = "no 'door' child (the door leaf)"; return null; }
        float hingeD = RootX(root, leaf.position) - cx;
        // The hinge must be at least 0.1 m off the middle, because its sign tells which side the
        // leaf opens from and which way it moves.
        if (Mathf.Abs(hingeD) < 0.1f) { why = "the door leaf's hinge is in the middle"; return null; }
        sense = Mathf.Sign(hingeD);
      }
      List<Rebuilt> made = new List<Rebuilt>();
      // each mesh filter with its rebuilt mesh
      List<KeyValuePair<MeshFilter, Rebuilt>> swaps = new List<KeyValuePair<MeshFilter, Rebuilt>>();
      int nLeaf = 0, nRail = 0, nOut = 0;
      foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(true)) {
        Mesh src = mf.sharedMesh; if (src == null) continue;
        bool onLeaf = leaf != null && mf.transform.IsChildOf(leaf);
        // Maps the mesh's own space into the piece's root frame, so X below is measured along the
        // fence.
        Matrix4x4 m = root.worldToLocalMatrix * mf.transform.localToWorldMatrix;
        Rebuilt rb = null;
        // A mesh already rebuilt for the same placement and the same leaf or non-leaf role is
        // reused rather than rebuilt.
        foreach (Rebuilt o in made) if (o.Src == src && o.LeafPart == onLeaf && Same(o.M, m)) { rb = o; break; }
        if (rb == null) {
          float split, off0, off1;
          if (onLeaf) {
            // The leaf's mesh is split at its own middle. The half away from the hinge moves by
            // -sense * delta and the hinge half stays, so the leaf grows by the full change.
            float lo, hi; RangeX(src, m, out lo, out hi);
            float mid = (lo + hi) * 0.5f;
            float width = -sense * delta;
            bool hingeOut = RootX(root, leaf.position) > mid;
            off0 = hingeOut ? width : 0f; off1 = hingeOut ? 0f : width; split = mid;
          } else { split = cx; off0 = -delta * 0.5f; off1 = delta * 0.5f; }
          int stretched;
          Mesh dst = Lengthen(src, m, split, off0, off1, s.Name, out stretched, out why);
          if (dst == null) {
            why = "mesh '" + src.name + "' on " + mf.name + ": " + why;
            return null;
          }
          rb = new Rebuilt(); rb.Src = src; rb.Dst = dst; rb.M = m; rb.LeafPart = onLeaf;
          made.Add(rb);
          s.Meshes.Add(dst);
          nRail += stretched;
        }
        // Counts every filter, including those sharing an already rebuilt mesh.
        if (onLeaf) nLeaf++; else nOut++;
        swaps.Add(new KeyValuePair<MeshFilter, Rebuilt>(mf, rb));
      }
      if (nOut == 0) { why = "no mesh outside the door leaf"; return null; }
      if (s.Gate && nLeaf == 0) { why = "no mesh on the door leaf"; return null; }
      // every collider, dealt with before anything is moved, so none refuses half way through
      foreach (Collider col in go.GetComponentsInChildren<Collider>(true)) {
        if (col is MeshCollider) {
          MeshCollider mc = (MeshCollider)col;
          bool part = mc.sharedMesh == null;
          foreach (KeyValuePair<MeshFilter, Rebuilt> sw in swaps)
            if (sw.Key.transform == mc.transform && sw.Value.Src == mc.sharedMesh) part = true;
          if (!part) { why = "mesh collider on " + mc.name + " uses a mesh no renderer there shows"; return null; }
          continue;
        }
        if (col is BoxCollider) {
          if (leaf != null && col.transform.IsChildOf(leaf)) { why = "a box collider on the door leaf"; return null; }
          Matrix4x4 cm = root.worldToLocalMatrix * col.transform.localToWorldMatrix;
          int ax; float val;
          if (!AxisX(cm, out ax, out val)) { why = "box collider on " + col.name + " is turned"; return null; }
          continue;
        }
        why = "a " + col.GetType().Name + " on " + col.name; return null;
      }
      // the renderers, the colliders, the snap points and the hinge - one commit
      foreach (KeyValuePair<MeshFilter, Rebuilt> sw in swaps) {
        // Mesh colliders that shared a source mesh switch to its rebuilt copy along with the
        // renderer.
        foreach (MeshCollider mc in sw.Key.GetComponents<MeshCollider>())
          if (mc.sharedMesh == sw.Value.Src) mc.sharedMesh = sw.Value.Dst;
        sw.Key.sharedMesh = sw.Value.Dst;
      }
      int nCol = 0;
      foreach (BoxCollider col in go.GetComponentsInChildren<BoxCollider>(true)) {
        Matrix4x4 cm = root.worldToLocalMatrix * col.transform.localToWorldMatrix;
        int ax; float val;
        // Already checked above, so the axis is found and the result can be ignored.
        AxisX(cm, out ax, out val);
        float cx2 = cm.MultiplyPoint3x4(col.center).x;
        float sd = Mathf.Abs(val); float hw = sd * col.size[ax] * 0.5f;
        // A box that straddles cx grows by delta, converted to its own units; one wholly on one
        // side shifts outward by half of delta. Example: a unit-scale box of size 3 centred on cx
        // becomes size 2 for delta -1.
        if (Mathf.Abs(cx2 - cx) < hw) {
          Vector3 sz = col.size; sz[ax] = Mathf.Max(0.01f, sz[ax] + delta / Mathf.Abs(val)); col.size = sz;
        } else {
          Vector3 cc = col.center; cc[ax] += Mathf.Sign(cx2 - cx) * delta * 0.5f / val; col.center = cc;
        }
        nCol++;
      }
      // The snap points at the ends move out to the new width.
      int nSnap = 0;
      foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) {
        if (!IsSnap(root, t)) continue;
        Vector3 lp = root.InverseTransformPoint(t.position);
        // Snap points within 5 cm of the middle stay; every other one is placed at cx ± Width / 2,
        // e.g. cx ± 1 for the 2m fence.
        if (Mathf.Abs(lp.x - cx) < 0.05f) continue;   // one in the middle stays
        lp.x = cx + Mathf.Sign(lp.x - cx) * s.Width * 0.5f;
        t.position = root.TransformPoint(lp); nSnap++;
      }
      if (leaf != null) {
        Vector3 lp = root.InverseTransformPoint(leaf.position);
        // The hinge moves by half the change toward its own side. Example: sense +1 and delta +1
        // move it +0.5 m, matching the moved end post.
        lp.x += sense * delta * 0.5f; leaf.position = root.TransformPoint(lp);
      }
      return made.Count + " mesh(es) rebuilt (" + nRail + " rail(s) re-lengthened, posts kept), " + nCol + " box collider(s), " +
        nSnap + " snap point(s) moved" + (leaf != null ? ", hinge moved " + (sense * delta * 0.5f).ToString("+0.00;-0.00", CultureInfo.InvariantCulture) + " m" : "");
    }
    // ---------------------------------------------------------- mesh surgery
    private sealed class Rebuilt { internal Mesh Src, Dst; internal Matrix4x4 M; internal bool LeafPart; }
    /// <summary>
    /// Element-wise comparison of all 16 entries with a 1e-4 tolerance.
    /// </summary>
    private static bool Same(Matrix4x4 a, Matrix4x4 b) {
      for (int i = 0; i < 16; i++) if (Mathf.Abs(a[i] - b[i]) > 1e-4f) return false;
      return true;
    }
    // which column of the mesh-part matrix runs along X, and how much
    internal static bool AxisX(Matrix4x4 m, out int k, out float u) {
      k = -1; u = 0f;
      for (int c = 0; c < 3; c++) {
        Vector3 col = m.GetColumn(c);
        float len = col.magnitude;
        if (len > 1e-6f && Mathf.Abs(col.x) / len > 0.99f) { k = c; u = col.x; return true; }
      }
      return false;
    }
    /// <summary>
    /// On a mesh with no vertices, lo stays float.MaxValue and hi float.MinValue.
    /// </summary>
    internal static void RangeX(Mesh mesh, Matrix4x4 m, out float lo, out float hi) {
      lo = float.MaxValue; hi = float.MinValue;
      foreach (Vector3 v in mesh.vertices) { float x = m.MultiplyPoint3x4(v).x; lo = Mathf.Min(lo, x); hi = Mathf.Max(hi, x); }
    }
    // The connected parts of a mesh: vertices joined by a triangle or sharing a position.
    private static int Find(int[] par, int a) {
      // Find with path halving, so repeated lookups stay short.
      while (par[a] != a) { par[a] = par[par[a]]; a = par[a]; }
      return a;
    }
    private static void Union(int[] par, int a, int b) {
      int ra = Find(par, a), rb = Find(par, b);
      if (ra != rb) par[ra] = rb;
    }
    /// <summary>
    /// Union-find over vertices: the corners of each triangle join, and vertices whose positions
    /// match after rounding to 0.1 mm also join, so seams split by UV or normal still count as one
    /// part. Returns each vertex's root index.
    /// </summary>
    internal static int[] Parts(Mesh src, Vector3[] v) {
      int n = v.Length;
      int[] par = new int[n];
      int i;
      for (i = 0; i < n; i++) par[i] = i;
      for (int s = 0; s < src.subMeshCount; s++) {
        int[] tri = src.GetTriangles(s);
        for (int j = 0; j + 2 < tri.Length; j += 3) { Union(par, tri[j], tri[j + 1]); Union(par, tri[j], tri[j + 2]); }
      }
      Dictionary<Vector3, int> seen = new Dictionary<Vector3, int>();
      for (i = 0; i < n; i++) {
        Vector3 k = new Vector3(Mathf.Round(v[i].x * 1e4f), Mathf.Round(v[i].y * 1e4f), Mathf.Round(v[i].z * 1e4f));
        int j;
        if (seen.TryGetValue(k, out j)) Union(par, i, j); else seen[k] = i;
      }
      int[] root = new int[n];
      for (i = 0; i < n; i++) root[i] = Find(par, i);
      return root;
    }
    // Vertices right of split move by off1, those left of it by off0.
    private static Mesh Lengthen(Mesh src, Matrix4x4 m, float split, float off0, float off1, string tag, out int stretched, out string why) {
      why = null; stretched = 0;
      if (!src.isReadable) { why = "not readable"; return null; }
      int axis; float u;
      if (!AxisX(m, out axis, out u)) { why = "no mesh axis along the fence"; return null; }
      Vector3[] v = src.vertices;
      int n = v.Length;
      if (n == 0) { why = "no vertices"; return null; }
      Vector3[] normOld = src.normals;
      bool hasN = normOld != null && normOld.Length == n;
      Vector2[] uvOld = src.uv;
      bool hasUV = uvOld != null && uvOld.Length == n;
      float[] shift = new float[n];
      bool[] right = new bool[n];
      for (int i = 0; i < n; i++) {
        float x = m.MultiplyPoint3x4(v[i]).x;
        // A vertex within 5 mm of the split cannot be put on either side with confidence, so the
        // whole mesh is refused.
        if (Mathf.Abs(x - split) < 0.005f) { why = "a vertex on the split (x " + x.ToString("0.000", CultureInfo.InvariantCulture) + ")"; return null; }
        right[i] = x > split;
        shift[i] = (right[i] ? off1 : off0) / u;
      }
      int[] comp = Parts(src, v);
      Dictionary<int, int> sides = new Dictionary<int, int>();
      // Bit flags per part: 1 for a vertex left of the split, 2 for one right of it, so 3 marks a
      // part that crosses it.
      for (int i = 0; i < n; i++) { int s; sides.TryGetValue(comp[i], out s); sides[comp[i]] = s | (right[i] ? 2 : 1); }
      Vector3[] vNew = new Vector3[n];
      for (int i = 0; i < n; i++) { vNew[i] = v[i]; vNew[i][axis] += shift[i]; }
      // a part that spans the split is stretched, so its UVs are stretched in the
      // same proportion from the nearest vertex on the side that stays
      Vector2[] uvNew = hasUV ? (Vector2[])uvOld.Clone() : null;
      // True only when the left side alone moves, as on a leaf hinged on its right; the right side
      // is then the reference.
      bool noEnds = Mathf.Abs(off1) < 1e-6f && Mathf.Abs(off0) > 1e-6f;
      Dictionary<int, bool> doneC = new Dictionary<int, bool>();
      for (int i = 0; i < n; i++) {
        // Only parts that cross the split are stretched; each of their vertices on the
        // reference-facing side looks for a partner.
        if (sides[comp[i]] != 3 || right[i] == noEnds) continue;
        int best = -1; float bd = float.MaxValue;
        for (int j = 0; j < n; j++) {
          if (comp[j] != comp[i] || right[j] != noEnds) continue;
          // A partner must face the same way, with a normal dot of at least 0.99, so the UVs come
          // from the same face.
          if (hasN && Vector3.Dot(normOld[i], normOld[j]) < 0.99f) continue;
          Vector3 dd = v[i] - v[j]; dd[axis] = 0f;
          float dsq = dd.sqrMagnitude;
          if (dsq < bd) { bd = dsq; best = j; }
        }
        if (best < 0) continue;
        float dt = v[i][axis] - v[best][axis];
        float dn = vNew[i][axis] - vNew[best][axis];
        // Vertices within 1 cm along the fence of their partner are left as they are.
        if (Mathf.Abs(dt * u) < 0.01f) continue;
        // Refuses when a stretched part would flip or end shorter than 5 cm. Example: a 0.8 m
        // piece shortened by 1 m would be -0.2 m.
        if (Mathf.Sign(dt) != Mathf.Sign(dn) || Mathf.Abs(dn * u) < 0.05f) { why = "a part would be " + (dn * u).ToString("0.00", CultureInfo.InvariantCulture) + " m long"; return null; }
        // Scales the UV offset from the partner by the new length over the old one. Example: 1.5 m
        // shortened to 1.0 m scales it by 0.67.
        if (uvNew != null) uvNew[i] = uvOld[best] + (uvOld[i] - uvOld[best]) * (dn / dt);
        doneC[comp[i]] = true;
      }
      // The number of parts that had at least one vertex re-mapped.
      stretched = doneC.Count;
      Mesh dst = new Mesh();
      dst.name = src.name + "_" + tag;
      // The index format is copied only above 65000 vertices, near the 16-bit index limit.
      if (n > 65000) dst.indexFormat = src.indexFormat;
      dst.vertices = vNew;
      if (hasN) dst.normals = normOld;
      Vector4[] tg = src.tangents;
      if (tg != null && tg.Length == n) dst.tangents = tg;
      if (uvNew != null) dst.uv = uvNew;
      Vector2[] u2 = src.uv2;
      if (u2 != null && u2.Length == n) dst.uv2 = u2;
      Color[] cl = src.colors;
      if (cl != null && cl.Length == n) dst.colors = cl;
      dst.subMeshCount = src.subMeshCount;
      // Triangles are copied per submesh unchanged, since only positions and UVs moved.
      for (int s = 0; s < src.subMeshCount; s++) dst.SetTriangles(src.GetTriangles(s), s);
      dst.RecalculateBounds();
      // Keeps the runtime mesh out of scene saves and unloads.
      dst.hideFlags = HideFlags.HideAndDontSave;
      return dst;
    }
    // -------------------------------------------------------- refresh: cost
    // menu category, icon and station from the original; health and cost by the
    // metre unless the balance settings name the piece
    internal static void Refresh(FenceSpec s, GameObject orig) {
      if (s.Clone == null || orig == null) return;
      Piece op = orig.GetComponent<Piece>();
      Piece cp = s.Clone.GetComponent<Piece>();
      if (op == null || cp == null) return;
      cp.m_category = op.m_category;
      if (op.m_icon != null) cp.m_icon = op.m_icon;
      cp.m_craftingStation = op.m_craftingStation;
      PrireTo.Balance b = PrireTo.Balance.Current;
      WearNTear cw = s.Clone.GetComponent<WearNTear>();
      // A null balance, or one without a Health map, counts as not naming the piece.
      if (cw != null && (b == null || b.Health == null || !b.Health.ContainsKey(s.Name))) {
        s.Health = Mathf.Ceil(s.Width * HealthRate(s.Gate) - 0.001f);
        cw.m_health = s.Health;
      }
      if (b != null && b.Costs != null && b.Costs.ContainsKey(s.Name)) return;     // the balance settings have the last word
      // Without the original's requirements there is nothing to price from, and the clone keeps
      // its copied cost.
      if (op.m_resources == null || op.m_resources.Length == 0) return;
      Piece.Requirement[] rs = MetreCost(s, op.m_resources);
      if (rs == null) return;
      cp.m_resources = rs;
      string txt = CostText(cp.m_resources);
      if (txt != s.LastCost) {
        s.LastCost = txt;
        QualityOfLifePlugin.Log.LogInfo("Fence sizes: " + s.DisplayName + " cost = " + s.Width.ToString("0", CultureInfo.InvariantCulture) + " m by the metre: " + txt + ".");
      }
    }
    // Wood by the metre, and for a gate the original's first other item by the metre too
    internal static Piece.Requirement[] MetreCost(FenceSpec s, Piece.Requirement[] orig) {
      if (orig == null || orig.Length == 0 || ObjectDB.instance == null) return null;
      GameObject wg = ObjectDB.instance.GetItemPrefab("Wood");
      ItemDrop wood = wg != null ? wg.GetComponent<ItemDrop>() : null;
      if (wood == null) return null;
      List<Piece.Requirement> rs = new List<Piece.Requirement>();
      Piece.Requirement rw = new Piece.Requirement();
      rw.m_resItem = wood; rw.m_amount = Mathf.Max(1, Mathf.CeilToInt(s.Width * WoodRate(s.Gate) - 0.001f)); rw.m_recover = true;
      rs.Add(rw);
      if (s.Gate) {
        ItemDrop second = null;
        foreach (Piece.Requirement r in orig)
          if (r != null && r.m_resItem != null && r.m_resItem.gameObject.name != "Wood") { second = r.m_resItem; break; }
        if (second != null) {
          Piece.Requirement rn = new Piece.Requirement();
          rn.m_resItem = second; rn.m_amount = Mathf.Max(1, Mathf.CeilToInt(s.Width * NailsPerMetre - 0.001f)); rn.m_recover = true;
          rs.Add(rn);
        }
      }
      return rs.ToArray();
    }
    /// <summary>
    /// Scales each amount, rounds up and keeps at least 1, copying the per-level amount and the
    /// recover flag. Example: 5 * 0.67 = 3.35 becomes 4. Null entries are skipped.
    /// </summary>
    internal static Piece.Requirement[] ScaledCost(Piece.Requirement[] src, float scale) {
      List<Piece.Requirement> rs = new List<Piece.Requirement>();
      foreach (Piece.Requirement r in src) {
        if (r == null || r.m_resItem == null) continue;
        Piece.Requirement n = new Piece.Requirement();
        n.m_resItem = r.m_resItem; n.m_amount = Mathf.Max(1, Mathf.CeilToInt(r.m_amount * scale - 0.001f));
        n.m_amountPerLevel = r.m_amountPerLevel; n.m_recover = r.m_recover;
        rs.Add(n);
      }
      return rs.ToArray();
    }
    /// <summary>
    /// Gives "(none)" for null and an empty string for an array with no usable entries.
    /// </summary>
    internal static string CostText(Piece.Requirement[] rs) {
      if (rs == null) return "(none)";
      List<string> parts = new List<string>();
      foreach (Piece.Requirement r in rs) if (r != null && r.m_resItem != null) parts.Add(r.m_resItem.gameObject.name + " " + r.m_amount);
      return string.Join(", ", parts.ToArray());
    }
    // --------------------------------------------------- refresh: hammer menu
    // Each copy goes on the original's piece table, right after its anchor piece
    // (or the original). When turned off, or the original is on no table, the copy
    // is taken off every item's build table.
    internal static void SyncHammer() {
      if (ObjectDB.instance == null || ZNetScene.instance == null) return;
      bool keep = Enabled && !Bypass;
      bool moved = false;
      List<string> where = new List<string>();
      foreach (FenceSpec s in Specs) {
        if (s.Clone == null) continue;
        GameObject orig = ZNetScene.instance.GetPrefab(s.Template);
        PieceTable t = LadderSix.TableOf(orig);
        if (t != null) {
          if (keep) {
            GameObject anchor = ZNetScene.instance.GetPrefab(s.After);
            // Falls back to the original when the anchor is missing, is the copy itself, or is not
            // on that table.
            if (anchor == null || anchor == s.Clone || !t.m_pieces.Contains(anchor)) anchor = orig;
            int cur = t.m_pieces.IndexOf(s.Clone);
            if (cur != t.m_pieces.IndexOf(anchor) + 1) {
              if (cur >= 0) t.m_pieces.RemoveAt(cur);
              // The anchor's index is looked up again after the removal, because removing the copy
              // from before it shifts it down by one.
              t.m_pieces.Insert(t.m_pieces.IndexOf(anchor) + 1, s.Clone);
              moved = true;
            }
            where.Add(s.DisplayName + " after " + anchor.name);
          }
        }
        // Clears the copy from every item's build table, not just the original's.
        if (!keep || t == null) {
          foreach (GameObject item in ObjectDB.instance.m_items) {
            ItemDrop d = item != null ? item.GetComponent<ItemDrop>() : null;
            PieceTable tab = d != null && d.m_itemData != null && d.m_itemData.m_shared != null ? d.m_itemData.m_shared.m_buildPieces : null;
            if (tab != null && tab.m_pieces != null && tab.m_pieces.Remove(s.Clone)) moved = true;
          }
          where.Add(s.DisplayName + (keep ? " on no menu (the original is on none)" : " off the menu"));
        }
      }
      string log = string.Join("; ", where.ToArray());
      if (moved || !s_loggedHammer || log != s_lastMenu) {
        s_loggedHammer = true; s_lastMenu = log;
        QualityOfLifePlugin.Log.LogInfo("Fence sizes: " + (keep ? "" : "[pieces] fence_sizes is false - ") + log + ".");
      }
      if (moved && Player.m_localPlayer != null && s_updateList != null) {
        // Errors from the reflected call are passed to PrireTo.Quiet.Once.
        try { s_updateList.Invoke(Player.m_localPlayer, null); } catch (Exception e) { PrireTo.Quiet.Once("FenceSizes: UpdateAvailablePiecesList", e); }
      }
    }
    // the cost/menu pass again - but never a rebuild of a good copy
    internal static void Again() {
      ZNetScene zn = ZNetScene.instance;
      if (zn == null) return;
      bool healthy = true;
      foreach (FenceSpec s in Specs)
        if (s.Clone == null || s.Scene != zn || s.Missing) { healthy = false; break; }
      if (!healthy) { Register(zn); return; }
      foreach (FenceSpec s in Specs) Refresh(s, zn.GetPrefab(s.Template));
      SyncHammer();
    }
  }
}
