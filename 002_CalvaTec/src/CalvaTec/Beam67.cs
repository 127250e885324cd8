/*
 * Clones a vanilla beam prefab into sloped wood beam prefabs, registers each clone with the prefab
 * scene, and keeps it in place in the build menu. Register runs from the ZNetScene.Awake postfix.
 * For each spec it builds the clone once under a hidden holder, adds it to the scene's prefab list
 * and name table, and refreshes menu data, cost and health, then SyncHammer places or removes the
 * clones in build tables. Again runs after ObjectDB loads and when the local player spawns. It
 * re-registers if any spec is not fully set up in the current scene, and otherwise only refreshes
 * and resyncs. Each BeamSpec keeps its own clone, scene, failure flags and last logged cost, and
 * this code does not build a spec again once its build failed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // Wood beams made by reshaping ANOTHER beam.
    //
    // A spec names four objects, and only one of them (Template) is copied.
    // Cost and health come from CostRef, scaled by length, and the clone goes
    // into the build menu after After (or AfterFallback).
    //
    // Every look object is re-parented under two new transforms: "unrotate"
    // takes away the template's own slope, and "stretch" scales it along the
    // beam and turns it to the Run/Rise slope. Box colliders are mapped the
    // same way. Each snap point is moved to the spec's Bottom or Top end,
    // whichever is nearer to it in height.
    //
    // Everything is logged, and each beam turns off with its [pieces] switch.
    internal static class Beam67
    {
        internal const string Template = "wood_beam_45";   // mesh, colliders, snap points
        internal const string CostRef  = "wood_beam_26";   // material and health
        internal const string Vanilla67 = "wood_beam_67";  // vanilla, for reference only

        internal const string Name        = "wood_beam_67_dh";  // prefab name; saves store this
        internal const string DisplayName = "Wood Beam 67° 1m";
        internal const string Name26      = "wood_beam_26_1m_dh";
        internal const string Name45      = "wood_beam_45_1m_dh";

        // run and rise are the beam's size as placed.
        internal const float Run = 1f, Rise = 2f;

        /// <summary>
        /// Inactive parent of every clone; it is created on first build and kept across scene
        /// loads.
        /// </summary>
        static GameObject s_holder;
        /// <summary>
        /// These two fields let SyncHammer log the menu summary the first time and then only when
        /// it changes or something moved.
        /// </summary>
        static bool       s_loggedHammer;
        static string     s_lastMenu;

        // When set, every clone is kept off the build menus.
        internal static bool Bypass;

        /// <summary>
        /// Linear search by prefab name; returns null when no spec has that name.
        /// </summary>
        internal static BeamSpec Spec(string name)
        {
            foreach (BeamSpec s in Specs) if (s.Name == name) return s;
            return null;
        }

        /// <summary>
        /// These properties all read from the spec named Name, the third entry in Specs.
        /// </summary>
        internal static BeamSpec The67      { get { return Spec(Name); } }
        internal static GameObject Clone    { get { return The67.Clone; } }
        internal static string Info         { get { return The67.Info; } }
        internal static float Length        { get { return The67.Length; } }
        internal static bool  Enabled       { get { return The67.Enabled; } }

        /// <summary>
        /// Finds the lowest and highest snap points in go's local space, ignoring go itself. Ties
        /// keep the first point found, because the comparisons are strict.
        /// </summary>
        internal static bool Ends(GameObject go, out Vector3 bottom, out Vector3 top)
        {
            bottom = top = Vector3.zero;
            Transform root = go.transform;
            bool first = false;
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                if (t == root || !t.gameObject.CompareTag("snappoint")) continue;
                Vector3 p = root.InverseTransformPoint(t.position);
                if (!first) { bottom = top = p; first = true; continue; }
                if (p.y < bottom.y) bottom = p;
                if (p.y > top.y) top = p;
            }
            // False when there is no snap point, or when every snap point has the same height (a
            // single snap point gives top equal to bottom).
            return first && top.y > bottom.y;
        }

        /// <summary>
        /// Private name-hash lookup inside ZNetScene, read by reflection; if the field is not found
        /// this is null, and only the prefab list is updated.
        /// </summary>
        static readonly FieldInfo s_named = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");

        /// <summary>
        /// The first two specs use one vanilla beam for every named object and only change size.
        /// The third builds the Name prefab from Template.
        /// </summary>
        internal static readonly BeamSpec[] Specs = new BeamSpec[] {
            new BeamSpec(Name26, "Wood Beam 26° 1m", "wood_beam_26",
                "wood_beam_26", "wood_beam_26", "wood_beam_26", "beams_1m", 1f, 0.5f, -0.5f, 0f),
            new BeamSpec(Name45, "Wood Beam 45° 1m", "wood_beam_45",
                "wood_beam_45", "wood_beam_45", "wood_beam_45", "beams_1m", 1f, 1f,   -0.5f, -0.5f),
            new BeamSpec(Name,  DisplayName,  Template, CostRef, Name45, Template, "beam_67", Run, Rise,
                -0.5f, 0f)
        };

        /// <summary>
        /// Each spec is registered inside its own try, so one failure does not stop the others; the
        /// menus are synced once at the end.
        /// </summary>
        internal static void Register(ZNetScene scene)
        {
            if (scene == null) return;
            foreach (BeamSpec s in Specs)
            {
                try { RegisterOne(scene, s); }
                catch (Exception e) { QualityOfLifePlugin.Log.LogWarning("Wood beams: " + s.Name + " could not be registered: " + e); }
            }
            SyncHammer();
        }

        static void RegisterOne(ZNetScene scene, BeamSpec s)
        {
            // With no template, the warning is logged once per scene. It repeats only if the spec
            // was not already marked missing or the scene has changed.
            GameObject orig = scene.GetPrefab(s.Template);
            if (orig == null) { if (!s.TemplateMissing || s.Scene != scene) QualityOfLifePlugin.Log.LogWarning("Wood beams: vanilla " + s.Template + " is not in this scene - no " + s.DisplayName + ".");
                                 s.TemplateMissing = true; s.Scene = scene; return; }
            // The clone is built at most once; after BuildFailed is set it is never attempted
            // again, and Clone stays null.
            s.TemplateMissing = false;
            if (s.Clone == null && !s.BuildFailed) Build(s, orig);
            if (s.Clone == null) return;

            // Re-adds the clone when the scene is new or its prefab list no longer holds it, for
            // example after a fresh ZNetScene.Awake.
            if (s.Scene != scene || !scene.m_prefabs.Contains(s.Clone))
            {
                Dictionary<int, GameObject> named = s_named != null
                    ? s_named.GetValue(scene) as Dictionary<int, GameObject> : null;
                // The name table is keyed by the stable hash of the prefab name, which saves
                // store; a different object already under that hash is left in place.
                int h = s.Name.GetStableHashCode();
                GameObject holds;
                if (named != null && named.TryGetValue(h, out holds) && holds != null && holds != s.Clone)
                    { QualityOfLifePlugin.Log.LogWarning("Wood beams: another mod already has a prefab called " + s.Name + " - left alone."); return; }
                if (named != null) named[h] = s.Clone;
                if (!scene.m_prefabs.Contains(s.Clone)) scene.m_prefabs.Add(s.Clone);
                s.Scene = scene;
            }
            // Refresh runs on every pass, even when the clone was already registered.
            Refresh(s, orig);
        }

        static void Build(BeamSpec s, GameObject orig)
        {
            try
            {
                if (s_holder == null)
                {
                    s_holder = new GameObject("ZalneNex_Beam67");
                    // Instantiating under an inactive holder keeps the clone inactive in the
                    // hierarchy, so it never acts as an object in the world; DontDestroyOnLoad
                    // keeps it across scene changes.
                    s_holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(s_holder);
                }
                Vector3 a, b;
                // a is the template's bottom snap end and b its top end, both in the template's
                // local space.
                if (orig.GetComponent<Piece>() == null || orig.GetComponent<WearNTear>() == null || !Ends(orig, out a, out b))
                {
                    s.BuildFailed = true;
                    QualityOfLifePlugin.Log.LogWarning("Wood beams: " + s.Template + " has no Piece / WearNTear / two snap points - " + s.Name + " not built.");
                    return;
                }

                GameObject clone = UnityEngine.Object.Instantiate(orig, s_holder.transform);
                clone.name = s.Name;
                clone.transform.localPosition = Vector3.zero;
                clone.transform.localRotation = Quaternion.identity;

                Transform root = clone.transform;
                // a collider on the root itself could not be moved with the others
                if (root.GetComponent<Collider>() != null)
                    throw new Exception(s.Template + " has a collider on its root");

                // Two rotations. "Unrotate" takes away the template's own slope
                // (roll); "stretch" then scales along the beam and turns it to
                // the Run/Rise slope (tilt).
                double roll   = System.Math.Atan2(b.y - a.y, b.x - a.x);
                // Example: Run 1, Rise 2 gives tilt = atan2(2, 1), about 63.43 degrees; Run 1,
                // Rise 1 gives 45 degrees.
                double tilt   = System.Math.Atan2(s.Rise, s.Run);
                // Span measures only the x/y distance between the ends, since the beam is reshaped
                // in the x/y plane and z is left alone.
                double span   = System.Math.Sqrt((double)((b.x - a.x) * (b.x - a.x) + (b.y - a.y) * (b.y - a.y)));
                // For the 45 spec built from wood_beam_45, roll and tilt are both 45 degrees, so
                // the two rotations cancel and only this stretch changes the shape.
                double stretch= s.Length / span;

                double ct = System.Math.Cos(tilt), st = System.Math.Sin(tilt);
                double cr = System.Math.Cos(roll), sr = System.Math.Sin(roll);
                VelreVan.ArchGeo geo = new VelreVan.ArchGeo();
                // The 2x2 matrix is R(tilt) * Scale(stretch, 1) * R(-roll), the same product the
                // stretch and unrotate transforms build below, so MapBox maps colliders exactly as
                // the meshes move.
                geo.Lxx = (float)(stretch * ct * cr + st * sr);
                geo.Lxy = (float)(stretch * ct * sr - st * cr);
                geo.Lyx = (float)(stretch * st * cr - ct * sr);
                geo.Lyy = (float)(stretch * st * sr + ct * cr);
                Vector3 bot = s.Bottom, top = s.Top;
                // The translation sends the template's bottom end a onto the spec's Bottom. By the
                // matrix, b then lands Length along the tilt direction from it.
                geo.Tx  = bot.x - (geo.Lxx * a.x + geo.Lxy * a.y);
                geo.Ty  = bot.y - (geo.Lyx * a.x + geo.Lyy * a.y);

                var look   = new List<Transform>();
                var boxes  = new List<BoxCollider>();
                var snaps  = new List<Transform>();
                // Only direct children of the root are sorted; deeper children move with their
                // parent.
                foreach (Transform t in root)
                {
                    if (t.CompareTag("snappoint")) { snaps.Add(t); continue; }
                    // only box colliders can be mapped; anything else fails the build
                    Collider[] cs = t.GetComponents<Collider>();
                    // A child with any collider is treated as a collider holder and is not
                    // reparented; its own transform is rewritten below.
                    if (cs.Length > 0) { foreach (Collider c in cs) { var box = c as BoxCollider; if (box == null) throw new Exception(s.Template + ": collider " + t.name + " is not a box"); boxes.Add(box); } }
                    else               look.Add(t);
                }
                if (boxes.Count == 0) throw new Exception(s.Template + " has no box collider");

                {
                GameObject stretch2 = new GameObject("beam67_stretch");
                stretch2.layer = clone.layer;
                Transform stretchT = stretch2.transform;
                stretchT.SetParent(root, false);
                // Scaling x before the -roll rotation of the child gives a sheared mapping. Unity
                // composes it as a matrix, so a look object's old local pose, kept by SetParent(…,
                // false), ends up mapped as geo maps it.
                stretchT.localPosition = new Vector3(geo.Tx, geo.Ty, 0f);
                stretchT.localRotation = Quaternion.Euler(0f, 0f, (float)(tilt * 180d / System.Math.PI));
                stretchT.localScale    = new Vector3((float)stretch, 1f, 1f);
                {

                GameObject unrotate = new GameObject("beam67_unrotate");
                unrotate.layer = clone.layer;
                Transform unrotT = unrotate.transform;
                unrotT.SetParent(stretchT, false);
                unrotT.localRotation = Quaternion.Euler(0f, 0f, (float)(-roll * 180d / System.Math.PI));

                // worldPositionStays false keeps each look object's local values, so its old pose
                // relative to root is now read inside unrotT.
                foreach (Transform t in look) t.SetParent(unrotT, false);
                foreach (BoxCollider box in boxes)
                {
                    Transform bt = box.transform;
                    // The box centre and its three edge vectors are brought into root space, the
                    // space geo works in, because the box transform is a direct child of root.
                    Vector3 c0 = root.InverseTransformPoint(bt.TransformPoint(box.center));
                    Vector3 x0 = root.InverseTransformVector(bt.TransformVector(new Vector3(box.size.x, 0f, 0f)));
                    Vector3 y0 = root.InverseTransformVector(bt.TransformVector(new Vector3(0f, box.size.y, 0f)));
                    Vector3 z0 = root.InverseTransformVector(bt.TransformVector(new Vector3(0f, 0f, box.size.z)));
                    // MapBox maps the centre and the three edges through geo; after a shear the
                    // edges may no longer be at right angles.
                    Vector3 cw = VelreVan.ArchGeoBuild.MapBox(geo, c0, ref x0, ref y0, ref z0);
                    bt.localPosition = cw;
                    // Orientation comes from the mapped z and y edges only; the x edge gives just
                    // its length, so a sheared box becomes the nearest upright box.
                    bt.localRotation = Quaternion.LookRotation(z0.normalized, y0.normalized);
                    // Scale is reset and the centre zeroed so that size alone carries the whole
                    // mapped extent.
                    bt.localScale    = Vector3.one;
                    box.center = Vector3.zero;
                    box.size   = new Vector3(x0.magnitude, y0.magnitude, z0.magnitude);
                }
                foreach (Transform snap in snaps)
                {
                    // w is measured before the move. A point equally far from both ends goes to
                    // top, because the test is strict.
                    Vector3 w = root.InverseTransformPoint(snap.position);
                    // each snap point goes to the end nearest to it in height
                    snap.localPosition = Mathf.Abs(w.y - a.y) < Mathf.Abs(w.y - b.y) ? bot : top;
                }
                // bounds are recalculated now that the models have moved
                foreach (LODGroup lg in clone.GetComponentsInChildren<LODGroup>(true))
                    lg.RecalculateBounds();

                // Clone is set only once everything above has succeeded, so a build that throws
                // leaves the spec without a clone.
                Piece pc = clone.GetComponent<Piece>();
                pc.m_name        = s.DisplayName;
                pc.m_description = "";
                s.Clone = clone;
                s.Info = "slope " + s.SlopeDeg.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + " deg (template " + s.Template + " " + (roll * 180d / System.Math.PI).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "), length " + s.Length.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + " m (x" + stretch.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture) + " along the beam), " + look.Count + " look object(s), " + boxes.Count + " collider(s), " + snaps.Count + " snap point(s)";
                QualityOfLifePlugin.Log.LogInfo("Wood beams: built " + s.Name + " (" + s.DisplayName + ") from " + s.Template + ": " + s.Info + ".");
                }}
            }
            catch (Exception e) { s.BuildFailed = true; QualityOfLifePlugin.Log.LogWarning("Wood beams: " + s.Name + " could not be built: " + e); }
        }

        // category, icon and crafting station come from the ORIGINAL
        internal static void Refresh(BeamSpec s, GameObject orig)
        {
            // Refresh needs the live scene because it looks up CostRef there.
            if (s.Clone == null || orig == null || ZNetScene.instance == null) return;
            Piece p = orig.GetComponent<Piece>(), cp = s.Clone.GetComponent<Piece>();
            if (p == null || cp == null) return;

            // the category too, so it lands with the others
            cp.m_category = p.m_category;
            // A null icon on the original keeps whatever icon the clone already has.
            if (p.m_icon != null) cp.m_icon = p.m_icon;
            cp.m_craftingStation = p.m_craftingStation;

            // CostRef needs two snap ends at different heights; otherwise health and cost stay as
            // copied from the template.
            GameObject refObj = ZNetScene.instance.GetPrefab(s.CostRef);
            Vector3 ra, rb;
            if (refObj == null || !Ends(refObj, out ra, out rb)) return;
            // cost and health scale with the length against CostRef's span
            s.LengthRatio = s.Length / Vector3.Distance(ra, rb);

            var bal = PrireTo.Balance.Current;
            WearNTear refWnt = refObj.GetComponent<WearNTear>(), cWnt = s.Clone.GetComponent<WearNTear>();
            // Health is skipped when the balance file names this piece. The small subtraction
            // stops float noise from rounding up: with reference health 100 and ratio 0.5,
            // 50.00001 would become 51 with Ceil alone, but becomes 50 here.
            if (refWnt != null && cWnt != null && (bal == null || bal.Health == null || !bal.Health.ContainsKey(s.Name)))
                cWnt.m_health = UnityEngine.Mathf.Ceil(refWnt.m_health * s.LengthRatio - 0.001f);

            // a cost from the balance file wins
            if (bal != null && bal.Costs != null && bal.Costs.ContainsKey(s.Name)) return;

            // Cost is taken from CostRef's resources scaled by LengthRatio; a reference with no
            // resources leaves the clone's cost unchanged.
            Piece tp = refObj.GetComponent<Piece>();
            if (tp == null || tp.m_resources == null || tp.m_resources.Length == 0) return;
            cp.m_resources = FenceSizes.ScaledCost(tp.m_resources, s.LengthRatio);
            string cost = FenceSizes.CostText(cp.m_resources) + ", health " + (cWnt != null ? cWnt.m_health.ToString("0", System.Globalization.CultureInfo.InvariantCulture) : "?");
            // The cost line is logged only when the text changes, so repeated refreshes stay
            // quiet.
            if (cost != s.LastCost) { s.LastCost = cost;
                QualityOfLifePlugin.Log.LogInfo("Wood beams: " + s.DisplayName + " cost / health = " + s.CostRef + "'s per metre x " + s.Length.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + " m: " + cost + "."); }
        }

        // where the clone goes in a build menu: right after After, else after AfterFallback
        internal static GameObject Neighbour(BeamSpec s, PieceTable t)
        {
            // After wins only when it is on table t. The fallback is returned without checking the
            // table, and it may be null.
            if (ZNetScene.instance == null) return null;
            GameObject hit = ZNetScene.instance.GetPrefab(s.After);
            if (hit != null && t != null && t.m_pieces.Contains(hit)) return hit;
            return ZNetScene.instance.GetPrefab(s.AfterFallback);
        }

        // put each clone after its neighbour on its template's table; if it is off or there is no table, drop it from every table
        internal static void SyncHammer()
        {
            // Both databases are needed: the scene to find templates, and ObjectDB to reach every
            // tool's piece table.
            if (ObjectDB.instance == null || ZNetScene.instance == null) return;
            bool moved = false;
            var where = new List<string>();
            foreach (BeamSpec s in Specs)
            {
            if (s.Clone == null) continue;
            GameObject orig = ZNetScene.instance.GetPrefab(s.Template);
            PieceTable shown = LadderSix.TableOf(orig);
            // Bypass forces every clone off, which takes the removal path below.
            bool on = s.Enabled && !Bypass;

            if (shown != null)
            {
                if (on)
                {
                    GameObject nb = Neighbour(s, shown);
                    // at is -1 when the clone is not on the table yet; near is -1 when the
                    // neighbour is missing, and then the clone is neither added nor moved.
                    int at = shown.m_pieces.IndexOf(s.Clone), near = nb != null ? shown.m_pieces.IndexOf(nb) : -1;
                    if (near >= 0 && at != near + 1)
                    {
                        if (at >= 0) shown.m_pieces.RemoveAt(at);
                        // The neighbour index is looked up again because removing the clone may
                        // shift it. Example: clone at 3, neighbour at 7; after removal the
                        // neighbour is at 6 and the clone goes in at 7.
                        shown.m_pieces.Insert(shown.m_pieces.IndexOf(nb) + 1, s.Clone);
                        moved = true;
                    }
                    where.Add(s.DisplayName + " after " + (nb != null ? nb.name : "?"));
                }
            }
            // When off, or when the template is on no table, the clone is removed from the build
            // table of every item in ObjectDB, not just one tool's.
            if (!on || shown == null)
            {
                foreach (GameObject g in ObjectDB.instance.m_items)
                {
                    ItemDrop it = g != null ? g.GetComponent<ItemDrop>() : null;
                    PieceTable ht = it != null && it.m_itemData != null && it.m_itemData.m_shared != null ? it.m_itemData.m_shared.m_buildPieces : null;
                    if (ht != null && ht.m_pieces != null && ht.m_pieces.Remove(s.Clone)) moved = true;
                }
                where.Add(s.DisplayName + (on ? " NOT on a build menu (" + s.Template + " is on none)" : " off the menu ([pieces] " + s.Switch + " is false)"));
            }
            }

            // The joined summary covers every built spec and decides whether anything is logged.
            string menu = string.Join("; ", where.ToArray());
            if (moved || !s_loggedHammer || menu != s_lastMenu)
            {
                s_loggedHammer = true; s_lastMenu = menu;
                QualityOfLifePlugin.Log.LogInfo("Wood beams: " + menu + ".");
            }
            // When a table changed, the local player's available piece list is rebuilt by
            // reflection so the menu shows the change.
            if (moved && Player.m_localPlayer != null && s_updateList != null)
                try { s_updateList.Invoke(Player.m_localPlayer, null); } catch (Exception e) { PrireTo.Quiet.Once("Beam67: UpdateAvailablePiecesList", e); }
        }

        /// <summary>
        /// Again is a cheaper path for later events: it does a full Register only when some spec is
        /// not ready in the current scene.
        /// </summary>
        internal static void Again()
        {
            if (ZNetScene.instance == null) return;
            bool fine = true;
            foreach (BeamSpec s in Specs)
                if (s.Clone == null || s.Scene != ZNetScene.instance || s.TemplateMissing) fine = false;
            if (!fine) { Register(ZNetScene.instance); return; }
            // Refresh reruns for every spec and picks up balance or table changes made since
            // registration.
            foreach (BeamSpec s in Specs) Refresh(s, ZNetScene.instance.GetPrefab(s.Template));
            SyncHammer();
        }

        /// <summary>
        /// Private Player method, looked up once; SyncHammer skips the call when it is not found.
        /// </summary>
        static readonly MethodInfo s_updateList = AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");
    }

    /// <summary>
    /// Registers the clones as soon as the prefab scene wakes, so the prefabs exist before pieces
    /// load.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_Beam67
    {
        /// <summary>
        /// Runs after zalnenex.architecture and before zalnenex.piecebalance in the ZNetScene.Awake
        /// postfixes.
        /// </summary>
        [HarmonyPriority(Priority.Last), HarmonyAfter("zalnenex.architecture"), HarmonyBefore("zalnenex.piecebalance")]
        static void Postfix(ZNetScene __instance)
        {
            // The outer catch logs anything that still escapes SafetyNet.Run.
            ZNetScene scene = __instance;
            try { PrireTo.SafetyNet.Run("zalnenex.architecture", null, delegate { Beam67.Register(scene); }); }
            catch (Exception e) { QualityOfLifePlugin.Log.LogWarning("Wood Beam 67 could not be registered: " + e); }
        }
    }
    /// <summary>
    /// When ObjectDB wakes, its item piece tables become available, so Again can place the clones
    /// in the menu.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_Beam67
    {
        [HarmonyPriority(Priority.Last), HarmonyAfter("zalnenex.architecture")]
        static void Postfix() { try { PrireTo.SafetyNet.Run("zalnenex.architecture", null, delegate { Beam67.Again(); }); } catch (Exception e) { PrireTo.Quiet.Once("Beam67: ObjectDB.Awake", e); } }
    }
    /// <summary>
    /// CopyOtherDB refills ObjectDB's items, so Again runs again to restore clone placement and
    /// cost.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDB_CopyOtherDB_Beam67
    {
        [HarmonyPriority(Priority.Last), HarmonyAfter("zalnenex.architecture")]
        static void Postfix() { try { PrireTo.SafetyNet.Run("zalnenex.architecture", null, delegate { Beam67.Again(); }); } catch (Exception e) { PrireTo.Quiet.Once("Beam67: CopyOtherDB", e); } }
    }
    /// <summary>
    /// Only the local player's spawn triggers Again; other players' spawns are ignored.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_Beam67
    {
        [HarmonyAfter("zalnenex.architecture")]
        static void Postfix(Player __instance) { if (__instance != Player.m_localPlayer) return;
            try { PrireTo.SafetyNet.Run("zalnenex.architecture", null, delegate { Beam67.Again(); }); } catch (Exception e) { PrireTo.Quiet.Once("Beam67: OnSpawned", e); } }
    }
}
