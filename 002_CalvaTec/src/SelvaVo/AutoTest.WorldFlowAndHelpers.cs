/*
 * Helpers for an in-game test runner. They report what a build ghost shows, snapshot terrain
 * patches and later diff, verify and restore them, search for open sea, fill an inventory to a
 * target weight and prepare crop tests. World drives the run: it reads the script and starts each
 * step through Guard on the host. Guard runs nested coroutines inline and shares a StepRun object
 * with World, so World can see completion, errors and timeouts. The terrain helpers need TerrTake
 * first; TerrDiff, TerrCovers, TerrVerify and TerrRestore all compare against or copy from the
 * clones it stores.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace SelvaVo
{
    internal static partial class AutoTest
    {
        /// <summary>
        /// Builds a one-line report on a ghost object and sets flags from it. Box is set when a
        /// drawn overlay layer or particle renderer uses the texture returned by AtmBox. Ring is
        /// set by a drawn renderer whose texture is named "flatten_terrain". Hover is set by
        /// enabled hover info with text, or by any shown TextMesh. A null ghost returns a result
        /// with only Text set and every other field at its default.
        /// </summary>
        static AtmGhost AtmDump(GameObject g, Type ovType)
        {
            var a = new AtmGhost();
            if (g == null) return new AtmGhost { Text = "no ghost" };
            var sb = new StringBuilder();
            var comps = new List<string>();
            // Null component entries are skipped, so they add no name to the list.
            foreach (var c in g.GetComponents<Component>()) { if (c != null) comps.Add(c.GetType().Name); }
            sb.Append("root " + g.name + " [" + string.Join(", ", comps.ToArray()) + "]");
            a.Active = g.activeInHierarchy;
            sb.Append("; ghost active " + a.Active);
            var boxTexture = AtmBox();
            sb.Append("; ATM IconCache.Box " + (boxTexture != null ? "'" + boxTexture.name + "' " + boxTexture.width + "x" + boxTexture.height : "NOT found"));

            // Inactive children are searched too, so an overlay under a disabled child is still
            // found; OvEnabled then records whether it is actually enabled and active.
            var ov = ovType != null ? g.GetComponentInChildren(ovType, true) : null;
            a.Ov = ov != null;
            var ovBehaviour = ov as Behaviour;
            a.OvEnabled = ovBehaviour != null && ovBehaviour.enabled && ovBehaviour.gameObject.activeInHierarchy;
            // Primary is true only when the reflected "primary" field exists and holds a non-null
            // value.
            var fPrimary = ovType != null ? AccessTools.Field(ovType, "primary") : null;
            a.Primary = ov != null && fPrimary != null && fPrimary.GetValue(ov) != null;
            sb.Append("; OverlayVisualizer " + (a.Ov
                ? ov.GetType().Name + " enabled/active " + a.OvEnabled + ", primary " + a.Primary
                : "NONE"));
            if (ov != null)
            {
                // Each of the three layer fields is read by name; a missing field or a null value
                // is reported as "none" and the loop moves on.
                var layers = new[] { "primary", "secondary", "tertiary" };
                for (int li = 0; li < layers.Length; li++)
                {
                    var name = layers[li];
                    var f = AccessTools.Field(ovType, name);
                    var layer = f != null ? f.GetValue(ov) : null;
                    if (layer == null) { sb.Append("; overlay " + name + " none"); continue; }
                    var pPsr = AccessTools.Property(layer.GetType(), "psr");
                    var pEnabled = AccessTools.Property(layer.GetType(), "Enabled");
                    var psr = pPsr != null ? pPsr.GetValue(layer, null) as ParticleSystemRenderer : null;
                    // "wanted" is only the layer's own Enabled flag; "drawn" also needs a renderer
                    // that is present, enabled and active in the hierarchy.
                    var wanted = pEnabled != null && (bool)pEnabled.GetValue(layer, null);
                    var mat = psr != null ? psr.sharedMaterial : null;
                    var tex = mat != null ? mat.mainTexture : null;
                    // Texture identity is compared against the ATM box texture, not names, so a
                    // different texture with the same name does not count.
                    bool isBox = tex != null && boxTexture != null && tex == boxTexture;
                    bool drawn = wanted && psr != null && psr.enabled && psr.gameObject.activeInHierarchy;
                    sb.Append("; overlay " + name + " enabled " + wanted + ", drawn " + drawn
                        + ", texture " + (tex != null ? "'" + tex.name + "'" : "(none)") + (isBox ? " = ATM's box" : ""));
                    if (drawn && isBox) a.Box = true;
                }
                var fHover = AccessTools.Field(ovType, "hoverInfo");
                var hover = fHover != null ? fHover.GetValue(ov) : null;
                if (hover != null)
                {
                    var pEn = AccessTools.Property(hover.GetType(), "Enabled");
                    var pTx = AccessTools.Property(hover.GetType(), "Text");
                    bool henabled = pEn != null && (bool)pEn.GetValue(hover, null);
                    string htext = pTx != null ? pTx.GetValue(hover, null) as string : null;
                    // Newlines are replaced so the hover text cannot split the single-line report.
                    sb.Append("; hoverInfo enabled " + henabled + " '" + (htext ?? "").Replace("\n", " / ") + "'");
                    if (henabled && !string.IsNullOrEmpty(htext)) a.Hover = true;
                }
                else sb.Append("; hoverInfo none");
            }

            // This second pass covers every particle renderer under the ghost, including inactive
            // ones and ones outside the overlay layers, so Box can also be set here.
            foreach (var psr in g.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                var mat = psr.sharedMaterial;
                var tex = mat != null && mat.mainTexture != null ? mat.mainTexture.name : "(none)";
                var ps = psr.GetComponent<ParticleSystem>();
                // startSize reads only the constant of the size curve; -1 marks a renderer without
                // a ParticleSystem beside it.
                float startSize = ps != null ? ps.main.startSize.constant : -1f;
                bool drawn = psr.gameObject.activeInHierarchy && psr.enabled;
                sb.Append("; psr " + psr.gameObject.name + " active " + drawn
                    + " material " + (mat != null ? mat.name : "none")
                    + " texture " + tex
                    + " startSize " + startSize.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
                if (drawn && mat != null && mat.mainTexture != null && boxTexture != null
                    && mat.mainTexture == boxTexture) a.Box = true;
                // Ring is matched by texture name only, unlike Box, which is matched by identity.
                if (drawn && tex == "flatten_terrain") a.Ring = true;
            }
            foreach (var tm in g.GetComponentsInChildren<TextMesh>(true))
            {
                bool shown = tm.gameObject.activeInHierarchy && !string.IsNullOrEmpty(tm.text);
                sb.Append("; TextMesh " + tm.gameObject.name + " shown " + shown + " '" + (tm.text ?? "").Replace("\n", " / ") + "'");
                if (shown) a.Hover = true;
            }
            a.Text = sb.ToString();
            return a;
        }

        /// <summary>
        /// Snapshots every component found within reach plus a 1 m margin, reading six fields
        /// through reflection. A component is dropped if any of those reads comes back null. The
        /// five arrays are cloned, so later edits to the live arrays leave the snapshot untouched
        /// and can be diffed or restored against it.
        /// </summary>
        static List<TerrSnap> TerrTake(Vector3 c, float reach)
        {
            var list = new List<TerrSnap>();
            foreach (var tc in Comps(c, reach + 1f, true))
            {
                var s = new TerrSnap();
                s.Tc = tc;
                s.Hm = F_tcHmap.GetValue(tc) as Heightmap;
                s.Width = (int)F_tcWidth.GetValue(tc);
                var lv = F_tcLevel.GetValue(tc) as float[];
                var sm = F_tcSmooth.GetValue(tc) as float[];
                var md = F_tcMod.GetValue(tc) as bool[];
                var pt = F_tcPaint.GetValue(tc) as bool[];
                var mk = F_tcMask.GetValue(tc) as Color[];
                if (s.Hm == null || lv == null || sm == null || md == null || pt == null || mk == null) continue;
                s.Lv = (float[])lv.Clone(); s.Sm = (float[])sm.Clone();
                s.Mod = (bool[])md.Clone(); s.Paint = (bool[])pt.Clone(); s.Mask = (Color[])mk.Clone();
                list.Add(s);
            }
            return list;
        }

        // Vertex-exact change since a snapshot, clipped to the cell's square. Returns what
        // changed and how big its footprint is, so round (op) can be told apart from square
        // (flatten rows) without guessing from the selected tool.
        static string TerrDiff(List<TerrSnap> snaps, Vector3 c, float reach, out string shape)
        {
            // The sentinels 1e9 and -1e9 make the first changed vertex set both min and max; the
            // extents are only used when a count is above zero.
            int hv = 0, pv = 0;
            float hx0 = 1e9f, hx1 = -1e9f, hz0 = 1e9f, hz1 = -1e9f;
            float px0 = 1e9f, px1 = -1e9f, pz0 = 1e9f, pz1 = -1e9f;
            float maxH = 0f;
            foreach (var s in snaps)
            {
                var lv = F_tcLevel.GetValue(s.Tc) as float[];
                var sm = F_tcSmooth.GetValue(s.Tc) as float[];
                var pt = F_tcPaint.GetValue(s.Tc) as bool[];
                var mk = F_tcMask.GetValue(s.Tc) as Color[];
                if (lv == null || sm == null || pt == null || mk == null) continue;
                // Arrays are (Width+1)^2 vertices laid out row by row, so vertex (ix, iy) sits at
                // iy*w+ix. With Width 64 and half 32, ix 0 maps to o.x - 32*m_scale and ix 64 to
                // o.x + 32*m_scale.
                int w = s.Width + 1, half = s.Width / 2;
                var o = s.Hm.transform.position;
                for (int iy = 0; iy <= s.Width; iy++)
                for (int ix = 0; ix <= s.Width; ix++)
                {
                    int i = iy * w + ix;
                    float wx = o.x + (ix - half) * s.Hm.m_scale;
                    float wz = o.z + (iy - half) * s.Hm.m_scale;
                    // The clip is a square of half-side reach around c, tested per axis, not a
                    // circle.
                    if (Mathf.Abs(wx - c.x) <= reach && Mathf.Abs(wz - c.z) <= reach)
                    {
                        // Final height = m_levelDelta + m_smoothDelta.
                        float dh = (lv[i] + sm[i]) - (s.Lv[i] + s.Sm[i]);
                        // Height changes of 2 mm or less are ignored as noise.
                        if (Mathf.Abs(dh) > 0.002f)
                        {
                            hv++; maxH = Mathf.Max(maxH, Mathf.Abs(dh));
                            hx0 = Mathf.Min(hx0, wx); hx1 = Mathf.Max(hx1, wx);
                            hz0 = Mathf.Min(hz0, wz); hz1 = Mathf.Max(hz1, wz);
                        }
                    }
                    // Paint positions come from VertexMaskToWorld rather than the height formula
                    // above. The index check keeps i inside the mask array.
                    Vector3 vp = s.Hm.VertexMaskToWorld(ix, iy);
                    if (Mathf.Abs(vp.x - c.x) <= reach && Mathf.Abs(vp.z - c.z) <= reach && i < mk.Length)
                    {
                        var a = mk[i]; var b = s.Mask[i];
                        // A paint cell counts as changed when its paint flag flipped or its summed
                        // RGB difference exceeds 0.02; alpha is not compared here.
                        if (pt[i] != s.Paint[i] || Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) > 0.02f)
                        {
                            pv++;
                            px0 = Mathf.Min(px0, vp.x); px1 = Mathf.Max(px1, vp.x);
                            pz0 = Mathf.Min(pz0, vp.z); pz1 = Mathf.Max(pz1, vp.z);
                        }
                    }
                }
            }
            // Footprints fall back to zero when nothing changed, so the sentinel extents never
            // reach the report.
            float hw = hv > 0 ? hx1 - hx0 : 0f, hd = hv > 0 ? hz1 - hz0 : 0f;
            float pw = pv > 0 ? px1 - px0 : 0f, pd = pv > 0 ? pz1 - pz0 : 0f;
            // Height changes decide the shape when there are any. They give "square" when at most
            // 16 vertices changed within 2.6 m each way; for example, 9 vertices spanning 2 x 2 m
            // is square, while 25 spanning 4 x 4 m is round. With only paint changed, the 2.6 m
            // extent test alone decides.
            shape = hv == 0 && pv == 0 ? "none"
                : (hv > 0 ? (hw <= 2.6f && hd <= 2.6f && hv <= 16) : (pw <= 2.6f && pd <= 2.6f))
                    ? "square" : "round";
            return "painted " + pv + " cells" + (pv > 0 ? " spanning " + N(pw, "0.0") + " x " + N(pd, "0.0") + " m (x " + N(px0, "0.0") + ".." + N(px1, "0.0") + ", z " + N(pz0, "0.0") + ".." + N(pz1, "0.0") + ")" : "")
                 + "; height changed at " + hv + " vertices" + (hv > 0 ? " spanning " + N(hw, "0.0") + " x " + N(hd, "0.0") + " m, max " + N(maxH, "0.000") + " m" : "");
        }

        // Whether every point of the 3x3 grid around the centre lies on a snapshotted patch.
        static bool TerrCovers(List<TerrSnap> snaps, Vector3 c, float reach)
        {
            // Samples nine points at offsets -reach, 0 and +reach on each axis. For example, reach
            // 5 around (100, 100) checks x and z at 95, 100 and 105. It returns false at the first
            // point no patch covers, so an empty list gives false.
            for (int ix = -1; ix <= 1; ix++)
            for (int iz = -1; iz <= 1; iz++)
            {
                float wx = c.x + ix * reach, wz = c.z + iz * reach;
                bool hit = false;
                foreach (var s in snaps)
                {
                    var o = s.Hm.transform.position;
                    float half = s.Width * s.Hm.m_scale * 0.5f;
                    // A patch covers a point within half its width times m_scale of its position
                    // on both axes.
                    if (Mathf.Abs(wx - o.x) <= half && Mathf.Abs(wz - o.z) <= half) { hit = true; break; }
                }
                if (!hit) return false;
            }
            return true;
        }

        // Max difference of the stored truth vs snapshot, paint too.
        static string TerrVerify(List<TerrSnap> snaps, out bool same)
        {
            // Compares each patch's live arrays with its snapshot and returns a summary. A patch
            // whose arrays cannot be read adds one difference for the whole patch. An empty list
            // gives same = true.
            float maxH = 0f, maxP = 0f; int diff = 0;
            foreach (var s in snaps)
            {
                var lv = F_tcLevel.GetValue(s.Tc) as float[];
                var sm = F_tcSmooth.GetValue(s.Tc) as float[];
                var md = F_tcMod.GetValue(s.Tc) as bool[];
                var pt = F_tcPaint.GetValue(s.Tc) as bool[];
                var mk = F_tcMask.GetValue(s.Tc) as Color[];
                if (lv == null || sm == null || md == null || pt == null || mk == null) { diff++; continue; }
                // The loop runs over the shorter of the two arrays. A height drift above 0.1 mm or
                // a changed modified flag counts as a difference.
                for (int i = 0; i < s.Lv.Length && i < lv.Length; i++)
                {
                    float d = Mathf.Abs((lv[i] + sm[i]) - (s.Lv[i] + s.Sm[i]));
                    if (d > maxH) maxH = d;
                    if (d > 0.0001f || md[i] != s.Mod[i]) diff++;
                }
                for (int i = 0; i < s.Mask.Length && i < mk.Length; i++)
                {
                    var a = mk[i]; var b = s.Mask[i];
                    // Unlike TerrDiff, this comparison includes alpha and uses a stricter 0.001
                    // threshold.
                    float d = Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) + Mathf.Abs(a.a - b.a);
                    if (d > maxP) maxP = d;
                    if (d > 0.001f || pt[i] != s.Paint[i]) diff++;
                }
            }
            same = diff == 0;
            return diff + " differing cells, max height difference " + N(maxH, "0.0000") + " m, max paint difference " + N(maxP, "0.000");
        }

        // Put the saved arrays back, claiming ownership of the patch first.
        static int TerrRestore(List<TerrSnap> snaps)
        {
            // Each patch is in its own try, so one failing patch is logged and counted but does
            // not stop the rest; the return value is the number of failures.
            int fail = 0;
            foreach (var s in snaps)
            {
                try
                {
                    var nv = AlbeVik.RemoteOp.ViewOf(s.Tc);
                    // Ownership is claimed only when the view is valid and not already owned here.
                    if (nv != null && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership();
                    // Array.Copy writes into the arrays the component already holds, so the live
                    // arrays keep their identity. Each copy uses the snapshot's length.
                    Array.Copy(s.Lv, (float[])F_tcLevel.GetValue(s.Tc), s.Lv.Length);
                    Array.Copy(s.Sm, (float[])F_tcSmooth.GetValue(s.Tc), s.Sm.Length);
                    Array.Copy(s.Mod, (bool[])F_tcMod.GetValue(s.Tc), s.Mod.Length);
                    Array.Copy(s.Paint, (bool[])F_tcPaint.GetValue(s.Tc), s.Paint.Length);
                    Array.Copy(s.Mask, (Color[])F_tcMask.GetValue(s.Tc), s.Mask.Length);
                    // Bumps the reflected counter, then invokes the reflected save method with
                    // false, then pokes the heightmap, in that order.
                    F_tcOps.SetValue(s.Tc, (int)F_tcOps.GetValue(s.Tc) + 1);
                    M_tcSave.Invoke(s.Tc, new object[] { false });
                    s.Hm.Poke(true);
                }
                catch (Exception e) { fail++; Log("atmsquare: ground restore failed on one patch: " + e.Message); }
            }
            return fail;
        }

        /// <summary>
        /// Finds the named type's Run method and calls it statically with the runner's Log, Check
        /// and Skip delegates. If the method is missing, it records a skip. If the method is
        /// missing or does not return an IEnumerator, an empty enumerator is returned, so the
        /// caller can always yield the result.
        /// </summary>
        static IEnumerator ClientStep(string typeName, string name)
        {
            var t = AccessTools.TypeByName(typeName);
            var run = t != null ? AccessTools.Method(t, "Run") : null;
            if (run == null) { Skip(name, typeName + ".Run not found (ZalneNex Client Tweaks not installed?)"); return Empty(); }
            var enum0 = run.Invoke(null, new object[] { new Action<string>(Log), new Func<string, bool, string, bool>(Check), new Action<string, string>(Skip) }) as IEnumerator;
            return enum0 ?? Empty();
        }

        /// <summary>
        /// Yields nothing, so a caller that yields it finishes at once.
        /// </summary>
        static IEnumerator Empty() { yield break; }

        /// <summary>
        /// Records the gridcam check as skipped and ends at once.
        /// </summary>
        static IEnumerator GridCamTest()
        {
            Skip("gridcam", "the Build Grid moved to ZalneNex Client Tweaks - its self-test (BepInEx/config/ZalneNexClientTweaks.autotest.txt) runs this check");
            yield break;
        }

        /// <summary>
        /// Vector3 is a struct, so zeroing y here changes only the local copies, never the caller's
        /// vectors.
        /// </summary>
        static float HDist(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        static float Depth(float x, float z)
        {
            // Positive when the ground lies below water level: with water level 30 and ground
            // height 10 the depth is 20.
            return ZoneSystem.instance.m_waterLevel - WorldGenerator.instance.GetHeight(x, z);
        }

        static bool OpenSea(float x, float z)
        {
            // Rejects points beyond 9500 m from the origin, points where the Ashlands ocean
            // gradient exceeds -2, and deep-north points at this spot or 600 m further along +z.
            // Only then does it require at least 20 m of depth.
            if (new Vector2(x, z).magnitude > 9500f) return false;
            if (WorldGenerator.GetAshlandsOceanGradient(x, z) > -2f) return false;
            if (WorldGenerator.IsDeepnorth(x, z) || WorldGenerator.IsDeepnorth(x, z + 600f)) return false;
            return Depth(x, z) >= 20f;
        }

        /// <summary>
        /// Looks for a straight open-sea lane near a given point. Candidates lie on 16 rings from
        /// 1000 to 8500 m, with 24 points each at 15° steps, giving 384 in all, and are tried
        /// nearest first by horizontal distance. It returns the first candidate and heading that
        /// pass.
        /// </summary>
        static bool FindDeepRun(Vector3 near, out Vector3 start, out Vector3 heading, out string why)
        {
            start = Vector3.zero;
            heading = Vector3.forward;
            why = "";
            var candidates = new List<Vector3>();
            for (float r = 1000f; r <= 8500f; r += 500f)
                for (float a = 0f; a < 360f; a += 15f)
                    candidates.Add(new Vector3(Mathf.Sin(a * Mathf.Deg2Rad) * r, 0f, Mathf.Cos(a * Mathf.Deg2Rad) * r));
            Vector3 n0 = near;
            n0.y = 0f;
            candidates.Sort((a, b) => (a - n0).sqrMagnitude.CompareTo((b - n0).sqrMagnitude));
            int tested = 0;
            foreach (var c in candidates)
            {
                if (!OpenSea(c.x, c.z)) continue;
                // Each open-sea candidate tries 12 headings at 30° steps; tested counts these
                // pairs.
                for (float h = 0f; h < 360f; h += 30f)
                {
                    tested++;
                    var dir = new Vector3(Mathf.Sin(h * Mathf.Deg2Rad), 0f, Mathf.Cos(h * Mathf.Deg2Rad));
                    bool ok = true;
                    // The lane is sampled every 50 m, from 150 m behind to 2200 m ahead, giving 48
                    // samples. The loop stops at the first sample that fails.
                    for (float d = -150f; d <= 2200f && ok; d += 50f)
                    {
                        var p = c + dir * d;
                        ok = OpenSea(p.x, p.z);
                        if (ok)
                        {
                            // side turns dir by 90° in the horizontal plane; dir (0,0,1) gives
                            // side (100,0,0). The lane must be open sea 100 m to each side as
                            // well.
                            var side = new Vector3(dir.z, 0f, -dir.x) * 100f;
                            ok = OpenSea(p.x + side.x, p.z + side.z) && OpenSea(p.x - side.x, p.z - side.z);
                        }
                    }
                    if (ok)
                    {
                        start = c;
                        heading = dir;
                        return true;
                    }
                }
            }
            // why is filled only when the search fails; on success it stays empty.
            why = "no straight 2.2 km run of >= 20 m deep open sea found (" + tested + " start/heading pairs tested within 8.5 km of the centre)";
            return false;
        }

        static void LeaveHelm(Player p)
        {
            // Two separate try blocks let the detach still run if stopping ship control throws;
            // exceptions in both are swallowed.
            try
            {
                if (M_stopDoodad != null && p.GetControlledShip() != null) M_stopDoodad.Invoke(p, null);
            }
            catch (Exception) { }
            try
            {
                if (p.IsAttached()) p.AttachStop();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Keeps only the listed prefabs that exist and have positive weight. The comparer puts b
        /// before a, so the list is sorted heaviest full stack (weight times max stack) first.
        /// </summary>
        static List<ItemDrop> HeavyItems()
        {
            var list = new List<ItemDrop>();
            foreach (var name in new[] { "SilverOre", "IronOre", "IronScrap", "BlackMetalScrap", "CopperOre", "TinOre", "Stone" })
            {
                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null && drop.m_itemData.m_shared.m_weight > 0f)
                    list.Add(drop);
            }
            // Heaviest full stack first.
            list.Sort((a, b) =>
            {
                float wa = a.m_itemData.m_shared.m_weight * a.m_itemData.m_shared.m_maxStackSize;
                return (b.m_itemData.m_shared.m_weight * b.m_itemData.m_shared.m_maxStackSize).CompareTo(wa);
            });
            return list;
        }

        /// <summary>
        /// Adds heavy items until roughly kg has been added. It returns the weight the inventory
        /// actually gained, which can fall short when items run out or no longer fit. If track is
        /// given, it accumulates the units added per prefab name.
        /// </summary>
        static float FillWeight(Inventory inv, float kg, Dictionary<string, int> track = null)
        {
            float before = inv.GetTotalWeight();
            float left = kg;
            foreach (var drop in HeavyItems())
            {
                float unit = drop.m_itemData.m_shared.m_weight;
                int stack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
                string name = drop.gameObject.name;
                // At most 400 additions per item type. The loop moves on once less than one unit's
                // weight remains, so lighter items fill the rest.
                for (int i = 0; i < 400 && left >= unit - 0.001f; i++)
                {
                    // The 0.0001 nudge stops a float quotient such as 36/12 landing just under 3
                    // and flooring to 2. With 100 kg left, unit 12 and stack 30, count is 8,
                    // adding 96 kg and leaving 4.
                    int count = Mathf.Min(stack, Mathf.FloorToInt(left / unit + 0.0001f));
                    if (count <= 0 || !inv.CanAddItem(drop.m_itemData, count)) break;
                    float w0 = inv.GetTotalWeight();
                    var added = inv.AddItem(name, count, 1, 0, 0L, "", new Vector2i(-1, -1), false, false, false);
                    // The gain is measured from the inventory's total weight rather than unit
                    // times count, so left tracks what was really added.
                    float gained = inv.GetTotalWeight() - w0;
                    if (added == null || gained <= 0f) break;
                    left -= gained;
                    if (track != null)
                    {
                        int had;
                        track.TryGetValue(name, out had);
                        track[name] = had + Mathf.RoundToInt(gained / unit);
                    }
                }
            }
            return inv.GetTotalWeight() - before;
        }

        // The runner's own flow: once per game (a respawn spawns the player again), each
        // script step on the host with its real-time limit, then the count line and quit.
        internal static IEnumerator World(Player p)
        {
            // Later calls return at once; the run happens only once per game.
            if (s_worldStarted) yield break;
            s_worldStarted = true;
            // The world gets time to load before any step runs.
            yield return Rt(2f);
            List<string[]> steps;
            // An unreadable script is recorded as a failure and leaves zero steps, so the run
            // still reaches the count line and quits.
            try { steps = Script(); }
            catch (Exception e) { Fail("script", "cannot read " + ScriptPath + ": " + e.Message); steps = new List<string[]>(); }
            Log("phase world: " + steps.Count + " step(s)");
            foreach (var c in steps)
            {
                // Each step runs on the host's coroutine. World polls every frame until the step
                // is done or its real-time limit passes; real time is used, so time scale does not
                // change the limit.
                float limit = StepLimit(c);
                float start = Time.realtimeSinceStartup;
                var run = new StepRun();
                Host().StartCoroutine(Guard(c, run));
                while (!run.Done && Time.realtimeSinceStartup - start <= limit) yield return null;
                // An error from the step takes precedence over the timeout check.
                if (run.Err != null) Fail(string.Join(" ", c), run.Err.GetType().Name + ": " + run.Err.Message + " @ " + Frames(run.Err, 3));
                else if (!run.Done)
                {
                    // Disposing runs the step's finally blocks, so its cleanup still happens.
                    run.Stop = true;
                    while (run.Stack.Count > 0) DisposeIt(run.Stack.Pop());
                    Fail(string.Join(" ", c), "step " + c[0] + " timed out after " + N(limit, "0") + " s");
                }
            }
            // s_worldDone is set before quitting, once every step has finished, failed or timed
            // out.
            Log("script done, " + s_fail + " FAIL, " + s_pass + " PASS, " + s_skip + " SKIP");
            s_worldDone = true;
            Application.Quit();
        }

        /// <summary>
        /// Shared by World and Guard. Stack holds the step's enumerators with the innermost on top.
        /// Guard sets Done and Err; World sets Stop to end a timed-out step.
        /// </summary>
        sealed class StepRun
        {
            internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
            internal bool Done, Stop;
            internal Exception Err;
        }

        // Steps one command, running the coroutines it yields inline, so that a throw anywhere
        // in the step is caught here and not lost inside the engine.
        static IEnumerator Guard(string[] c, StepRun run)
        {
            // Run may throw before yielding; that error is stored and the step ends. A null result
            // pushes nothing, so the step completes at once.
            try { var e = Run(c); if (e != null) run.Stack.Push(e); }
            catch (Exception e) { run.Err = e; run.Done = true; yield break; }
            while (run.Stack.Count > 0 && !run.Stop)
            {
                object cur;
                try
                {
                    // A finished enumerator is popped, and the enumerator that yielded it resumes
                    // on the next pass without waiting a frame.
                    if (!run.Stack.Peek().MoveNext()) { run.Stack.Pop(); continue; }
                    cur = run.Stack.Peek().Current;
                }
                catch (Exception e) { run.Err = e; while (run.Stack.Count > 0) DisposeIt(run.Stack.Pop()); run.Done = true; yield break; }
                // For example, if the step yields enumerator A, A is pushed and stepped here. Only
                // A's plain yields, such as null or a wait object, go back to the engine.
                if (cur is IEnumerator inner) run.Stack.Push(inner);
                else yield return cur;
            }
            run.Done = true;
        }

        static string Frames(Exception e, int n)
        {
            try
            {
                // Takes the first n non-empty trimmed stack frames joined by " <- "; a null stack
                // trace gives an empty string.
                var lines = (e.StackTrace ?? "").Split('\n');
                var frames = new List<string>();
                foreach (var line in lines)
                {
                    var t = line.Trim();
                    if (t.Length > 0) frames.Add(t);
                    if (frames.Count >= n) break;
                }
                return string.Join(" <- ", frames.ToArray());
            }
            catch (Exception)
            {
                return FirstFrame(e);
            }
        }

        static string FirstFrame(Exception e)
        {
            try
            {
                string s = e.StackTrace ?? "";
                int nl = s.IndexOf('\n');
                // Gives the first line; if there is no newline, or the trace starts with one, it
                // gives the whole trace trimmed.
                return nl > 0 ? s.Substring(0, nl).Trim() : s.Trim();
            }
            catch (Exception)
            {
                return "";
            }
        }

        static double CsTsp(Plant p)
        {
            // A plant the guard reports as invalid reads as NaN. The casts to object use plain
            // reference comparison, so a destroyed plant still yields a hash key, and a null one
            // uses key 0.
            if (CalvaTec.Plant_TimeSincePlanted_Guard.Invalid(p))
            {
                int key = (object)p != null ? ((object)p).GetHashCode() : 0;
                // The warning is logged only the first time a key is added to the set.
                if (s_csGoneLogged.Add(key))
                    Log("WARN cropswitch: a test plant was destroyed or unloaded during the test - its reads are NaN");
                return double.NaN;
            }
            // Otherwise TimeSincePlanted is invoked through reflection and the result is converted
            // by Dbl.
            return Dbl(AccessTools.Method(typeof(Plant), "TimeSincePlanted").Invoke(p, null));
        }

        static void CsArmour(GameObject go)
        {
            if (go == null) return;
            // Each WearNTear and Destructible on the object or its children, inactive ones
            // included, is disabled before Destroy. Unity destroys objects only at the end of the
            // frame, so this stops the component running until then.
            foreach (var wnt in go.GetComponentsInChildren<WearNTear>(true))
            {
                wnt.enabled = false;
                UnityEngine.Object.Destroy(wnt);
            }
            foreach (var d in go.GetComponentsInChildren<Destructible>(true))
            {
                d.enabled = false;
                UnityEngine.Object.Destroy(d);
            }
        }

        static int CsClearMonsters(Vector3 at, float radius)
        {
            int killed = 0;
            try
            {
                // The random event is reset before the sweep.
                if (RandEventSystem.instance != null) RandEventSystem.instance.ResetRandomEvent();
                // The list is copied first, so Kill runs without the loop walking the engine's
                // live character list.
                var all = new List<Character>(Character.GetAllCharacters());
                foreach (var c in all)
                {
                    // Players, tamed characters and anything farther than radius in 3D distance
                    // are skipped.
                    if (c == null || c.IsPlayer() || c.IsTamed() || Vector3.Distance(c.transform.position, at) > radius) continue;
                    Kill(c.gameObject);
                    killed++;
                }
            }
            catch (Exception e)
            {
                // An exception stops the sweep; it is logged and the count killed so far is
                // returned.
                Log("WARN cropswitch: clearing monsters: " + e.Message);
            }
            return killed;
        }
    }
}
