/*
 * A test coroutine that places one terrain-operation prefab beside a seam and checks how far its
 * effect really reaches, once with each setting of a flag. Run checks the needed reflection fields
 * and fixtures, then saves the flag, the two ATM static fields and nearby terrain state. For each
 * offset and each flag setting it snapshots the terrain, injects the offset and spawns the prefab.
 * It then measures the applied radius, the paint footprint and seams, writes the snapshot back and
 * confirms nothing differs. A finally block puts the saved flag and static fields back even if the
 * coroutine ends early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AlbeVik
{
    internal static class Atm16Test
    {
        /// <summary>
        /// Prefab name used both for the prefab lookup and, through its stable hash, for the
        /// ObjectDB terrain-op lookup.
        /// </summary>
        private const string Tool = "paved_road_v2";

        /// <summary>
        /// Reflection handles to non-public TerrainComp members; any of them may be null if the
        /// member is absent, which Run reports before anything else uses them.
        /// </summary>
        internal static readonly FieldInfo f_lv = AccessTools.Field(typeof(TerrainComp), "m_levelDelta");
        internal static readonly FieldInfo f_sm = AccessTools.Field(typeof(TerrainComp), "m_smoothDelta");
        internal static readonly FieldInfo f_mod = AccessTools.Field(typeof(TerrainComp), "m_modifiedHeight");
        internal static readonly FieldInfo f_paint = AccessTools.Field(typeof(TerrainComp), "m_modifiedPaint");
        internal static readonly FieldInfo f_mask = AccessTools.Field(typeof(TerrainComp), "m_paintMask");
        internal static readonly FieldInfo f_ops = AccessTools.Field(typeof(TerrainComp), "m_operations");
        internal static readonly FieldInfo f_hmap = AccessTools.Field(typeof(TerrainComp), "m_hmap");
        internal static readonly FieldInfo f_lastR = AccessTools.Field(typeof(TerrainComp), "m_lastOpRadius");
        internal static readonly MethodInfo m_save = AccessTools.Method(typeof(TerrainComp), "Save", new Type[] { typeof(bool) });

        /// <summary>
        /// A copy of one TerrainComp's height and paint arrays taken before the operation, so the
        /// ground can be written back and compared afterwards.
        /// </summary>
        internal sealed class Snap
        {
            internal TerrainComp Tc;
            internal Heightmap Hm;
            /// <summary>
            /// Operation count at snapshot time; AppliedRadius treats a higher live count as proof
            /// that this comp ran the operation.
            /// </summary>
            internal int Ops;
            internal float[] Lv;
            internal float[] Sm;
            internal bool[] Mod;
            internal bool[] Paint;
            internal Color[] Mask;
        }

        /// <summary>
        /// Returns one Snap for each usable heightmap within reach of c, skipping distant LOD maps
        /// and any comp with a null array; skipped comps are neither restored nor compared later.
        /// </summary>
        internal static List<Snap> Take(Vector3 c, float reach)
        {
            List<Snap> list = new List<Snap>();
            List<Heightmap> hms = new List<Heightmap>();
            Heightmap.FindHeightmap(c, reach, hms);
            foreach (Heightmap hm in hms)
            {
                if (hm == null || hm.IsDistantLod)
                    continue;
                TerrainComp tc = hm.GetAndCreateTerrainCompiler();
                // claim the ground, so the operation and the restore run on this client
                ZNetView zv = RemoteOp.ViewOf(tc);
                if (zv != null && zv.IsValid() && !zv.IsOwner())
                    zv.ClaimOwnership();
                Snap s = new Snap();
                s.Tc = tc;
                // m_hmap is read from the comp rather than taken from hm, so Footprint maps mask
                // indices to world space through the comp's own heightmap.
                s.Hm = f_hmap.GetValue(tc) as Heightmap;
                s.Ops = (int)f_ops.GetValue(tc);
                float[] lv = f_lv.GetValue(tc) as float[];
                float[] sm = f_sm.GetValue(tc) as float[];
                bool[] md = f_mod.GetValue(tc) as bool[];
                bool[] pt = f_paint.GetValue(tc) as bool[];
                Color[] mk = f_mask.GetValue(tc) as Color[];
                if (s.Hm == null || lv == null || sm == null || md == null || pt == null || mk == null)
                    continue;
                // Clones are needed because the live arrays are changed in place by the operation;
                // keeping references would make the snapshot change with them.
                s.Lv = (float[])lv.Clone();
                s.Sm = (float[])sm.Clone();
                s.Mod = (bool[])md.Clone();
                s.Paint = (bool[])pt.Clone();
                s.Mask = (Color[])mk.Clone();
                list.Add(s);
            }
            return list;
        }

        // how far the painted/dirty footprint reaches beyond the centre spot
        private static float Footprint(List<Snap> snaps, Vector3 c, out int cells, out int verts)
        {
            // Starts at -1 so a return of -1 means no mask cell changed; the footprint check fails
            // that case through cells > 0.
            float worst = -1f;
            cells = 0;
            verts = 0;
            foreach (Snap s in snaps)
            {
                float[] lv = f_lv.GetValue(s.Tc) as float[];
                float[] sm = f_sm.GetValue(s.Tc) as float[];
                bool[] pt = f_paint.GetValue(s.Tc) as bool[];
                Color[] mk = f_mask.GetValue(s.Tc) as Color[];
                if (lv == null || sm == null || pt == null || mk == null)
                    continue;
                int w = s.Hm.m_width;
                int wp = w + 1;
                // A height vertex counts as changed when level plus smooth moved by more than
                // 0.002 from the snapshot sum.
                for (int i = 0; i < s.Lv.Length && i < lv.Length; i++)
                    if (Mathf.Abs(lv[i] + sm[i] - (s.Lv[i] + s.Sm[i])) > 0.002f)
                        verts++;
                // Walks the (w+1) by (w+1) mask grid with row stride wp, e.g. w = 64 gives index
                // z*65 + x.
                for (int z = 0; z <= w; z++)
                    for (int x = 0; x <= w; x++)
                    {
                        int i = z * wp + x;
                        if (i >= mk.Length || i >= s.Mask.Length)
                            continue;
                        Color a = mk[i];
                        Color b = s.Mask[i];
                        // A cell counts as painted when the summed absolute RGBA change exceeds
                        // 0.02; its horizontal distance to c feeds the farthest value.
                        if (Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) + Mathf.Abs(a.a - b.a) <= 0.02f)
                            continue;
                        cells++;
                        Vector3 w3 = s.Hm.VertexMaskToWorld(x, z);
                        float d = new Vector2(w3.x - c.x, w3.z - c.z).magnitude;
                        if (d > worst)
                            worst = d;
                    }
            }
            return worst;
        }

        // put the ground back, exactly: levels, smooth, paint, mask, op count,
        // and one more Save so every change is synced / saved / re-flattened once more
        internal static int Restore(List<Snap> snaps)
        {
            int bad = 0;
            foreach (Snap s in snaps)
            {
                try
                {
                    // Ownership is claimed again because it may have moved since Take claimed it.
                    ZNetView zv = RemoteOp.ViewOf(s.Tc);
                    if (zv != null && zv.IsValid() && !zv.IsOwner())
                        zv.ClaimOwnership();
                    // Copies into the live arrays instead of replacing them, so other holders of
                    // those arrays see the restored values; a null target throws and is counted
                    // below.
                    Array.Copy(s.Lv, f_lv.GetValue(s.Tc) as float[], s.Lv.Length);
                    Array.Copy(s.Sm, f_sm.GetValue(s.Tc) as float[], s.Sm.Length);
                    Array.Copy(s.Mod, f_mod.GetValue(s.Tc) as bool[], s.Mod.Length);
                    Array.Copy(s.Paint, f_paint.GetValue(s.Tc) as bool[], s.Paint.Length);
                    Array.Copy(s.Mask, f_mask.GetValue(s.Tc) as Color[], s.Mask.Length);
                    // Raising the operation count after the copy marks the comp as changed once
                    // more before Save(false) and the heightmap poke.
                    f_ops.SetValue(s.Tc, (int)f_ops.GetValue(s.Tc) + 1);
                    m_save.Invoke(s.Tc, new object[] { false });
                    s.Hm.Poke(1, false);
                }
                catch (Exception)
                {
                    // Each failing comp adds one, and the loop carries on with the rest, so the
                    // result is the number of comps not written back.
                    bad++;
                }
            }
            return bad;
        }

        /// <summary>
        /// Counts exact mismatches against the snapshot: a comp with any null live array counts as
        /// one, otherwise each differing height entry and each differing mask entry counts once.
        /// </summary>
        internal static int Differ(List<Snap> snaps)
        {
            int cells = 0;
            foreach (Snap s in snaps)
            {
                float[] lv = f_lv.GetValue(s.Tc) as float[];
                float[] sm = f_sm.GetValue(s.Tc) as float[];
                bool[] md = f_mod.GetValue(s.Tc) as bool[];
                bool[] pt = f_paint.GetValue(s.Tc) as bool[];
                Color[] mk = f_mask.GetValue(s.Tc) as Color[];
                if (lv == null || sm == null || md == null || pt == null || mk == null)
                {
                    cells++;
                    continue;
                }
                for (int i = 0; i < s.Lv.Length && i < lv.Length; i++)
                    if (lv[i] != s.Lv[i] || sm[i] != s.Sm[i] || md[i] != s.Mod[i])
                        cells++;
                // Paint flags are compared over the mask's length, since both arrays are indexed
                // by the same mask cell.
                for (int i = 0; i < s.Mask.Length && i < mk.Length; i++)
                    if (mk[i] != s.Mask[i] || pt[i] != s.Paint[i])
                        cells++;
            }
            return cells;
        }

        // the radius ATM actually painted with = its recorded top search radius, read
        // only off the comps that really ran the operation
        private static float AppliedRadius(List<Snap> snaps)
        {
            // Returns -1 when no comp's operation count rose, which then fails the applied-radius
            // check.
            float r = -1f;
            foreach (Snap s in snaps)
                if ((int)f_ops.GetValue(s.Tc) > s.Ops)
                    r = Mathf.Max(r, (float)f_lastR.GetValue(s.Tc));
            return r;
        }

        // the prefab from ZNetScene, else from the Hoe / Cultivator piece tables
        internal static GameObject ToolPrefab(string name)
        {
            GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            // A null ObjectDB returns the ZNetScene result as is, even when that is null.
            if (p != null || ObjectDB.instance == null)
                return p;
            // The first piece whose name matches wins, searching the Hoe before the Cultivator.
            foreach (string tool in new string[] { "Hoe", "Cultivator" })
            {
                GameObject item = ObjectDB.instance.GetItemPrefab(tool);
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                PieceTable pieces = drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
                if (pieces == null || pieces.m_pieces == null)
                    continue;
                foreach (GameObject piece in pieces.m_pieces)
                    if (piece != null && piece.name == name)
                        return piece;
            }
            return null;
        }

        /// <summary>
        /// Writes the atm16_double_offset_fix flag into the live balance settings, creating a
        /// case-insensitive terrain section if none exists.
        /// </summary>
        private static void SetFix(bool on)
        {
            Dictionary<string, Dictionary<string, string>> extra = PrireTo.Balance.Current.Extra;
            Dictionary<string, string> terrain;
            if (!extra.TryGetValue("terrain", out terrain))
            {
                terrain = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                extra["terrain"] = terrain;
            }
            terrain["atm16_double_offset_fix"] = on ? "true" : "false";
        }

        /// <summary>
        /// Two decimals with the invariant culture so log values always use a dot, e.g. 8.5 becomes
        /// 8.50.
        /// </summary>
        private static string N(float f)
        {
            return f.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// check takes a name, a pass result and detail text; skip takes a name and a reason; each
        /// failure path reports once and ends the coroutine.
        /// </summary>
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            Type atmType = AccessTools.TypeByName("TerrainTools.Core.RadiusModifier");
            FieldInfo lastTotal = atmType != null ? AccessTools.Field(atmType, "lastTotalDelta") : null;
            FieldInfo isInUse = atmType != null ? AccessTools.Field(atmType, "RadiusToolIsInUse") : null;
            // Both static fields are read and written later, so a missing one skips the whole test
            // rather than failing it.
            if (lastTotal == null || isInUse == null)
            {
                skip("atm16offset", "AdvancedTerrainModifiers is not loaded (or its radius fields moved)");
                yield break;
            }
            // The presence of this method selects between the two ATM behaviours and decides
            // whether the final OFF-versus-ON search check runs.
            bool atm16_16style = AccessTools.Method(atmType, "TerrainOpAwakeModifyRadius") != null;

            // -------- fixtures --------
            Player p = Player.m_localPlayer;
            GameObject prefab = ToolPrefab(Tool);
            TerrainOp registered = null;
            string bad = null;
            if (p == null)
                bad = "no local player";
            else if (ObjectDB.instance == null)
                bad = "no ObjectDB";
            else if (prefab == null)
                bad = "prefab " + Tool + " found neither in ZNetScene nor on the Hoe / Cultivator piece tables";
            else if (prefab.GetComponent<TerrainOp>() == null)
                bad = "prefab " + Tool + " has no TerrainOp";
            else if (!ObjectDB.instance.TryGetTerrainOp(Tool.GetStableHashCode(), out registered) || registered == null || registered.m_settings == null)
                bad = Tool + " is not registered in ObjectDB's terrain operations (TryGetTerrainOp) - the owner could not run it either";
            else
            {
                // Reached only when every fixture exists; lists each reflection lookup that came
                // back null so one failure names them all.
                List<string> missing = new List<string>();
                if (f_lv == null)
                    missing.Add("m_levelDelta");
                if (f_sm == null)
                    missing.Add("m_smoothDelta");
                if (f_mod == null)
                    missing.Add("m_modifiedHeight");
                if (f_paint == null)
                    missing.Add("m_modifiedPaint");
                if (f_mask == null)
                    missing.Add("m_paintMask");
                if (f_ops == null)
                    missing.Add("m_operations");
                if (f_hmap == null)
                    missing.Add("m_hmap");
                if (f_lastR == null)
                    missing.Add("m_lastOpRadius");
                if (m_save == null)
                    missing.Add("Save(bool)");
                if (missing.Count > 0)
                    bad = "TerrainComp members missing: " + string.Join(", ", missing.ToArray());
            }
            if (bad != null)
            {
                check("atm16offset", false, bad);
                yield break;
            }
            // Logs where the prefab came from and whether ObjectDB's registered TerrainOp is the
            // same component as the prefab's.
            log("atm16offset: " + Tool + " prefab from " + (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(Tool) == prefab ? "ZNetScene" : "the tool's piece table") + "; registered TerrainOp is the same object " + (registered == prefab.GetComponent<TerrainOp>()));

            if (!SeamFix.On)
            {
                skip("atm16offset", "[terrain] seam_fix is off - the search radius is vanilla's");
                yield break;
            }

            // Radii are clamped to at least 0.5 m and at most maxR, whose floor is 0.5 m.
            float baseR = registered.m_settings.GetRadius();
            float maxR = Mathf.Max(0.5f, TerrainCost.AtmMaxRadius());
            Vector3 ppos = p.transform.position;
            // a spot whose radius crosses a heightmap-cell seam at x, well away from the
            // player: ground + search radius reach past x, the radius-3 sample box only to x-1
            float seamX = Mathf.Floor((ppos.x + 32) / 64f) * 64f + 32f;
            Vector3 spot = new Vector3(seamX - 2f, 0f, ppos.z);
            spot.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(spot) : ppos.y;

            Dictionary<string, string> terrain;
            // Null means the key was absent, which the finally block uses to remove it again
            // rather than write a value.
            string prevFix = PrireTo.Balance.Current.Extra.TryGetValue("terrain", out terrain) && terrain.ContainsKey("atm16_double_offset_fix") ? terrain["atm16_double_offset_fix"] : null;
            float prevOff = (float)lastTotal.GetValue(null);
            bool prevUse = (bool)isInUse.GetValue(null);
            // Holds the snapshot whose ground is not yet restored, so the finally block can put it
            // back if the iterator leaves mid-pass.
            List<Snap> snaps = null;
            log("atm16offset: ATM " + (atm16_16style ? "1.6-style (resizes in TerrainOp.Awake)" : "1.5-style (resizes only on the owner)") + ", paved_road_v2 base radius " + N(baseR) + ", Max Radius " + N(maxR) + ", spot (" + N(spot.x) + ", " + N(spot.z) + "), seam at x " + N(seamX));

            try
            {
                // put away the held item while in place mode
                ItemDrop.ItemData prev = p.GetCurrentWeapon();
                if (prev != null && p.InPlaceMode())
                    p.UnequipItem(prev, false);
                // Three frames pass after the unequip before the first placement.
                for (int i = 0; i < 3; i++)
                    yield return null;

                // With baseR 2 and maxR 10, offset 3 gives single 5 and doubled 8, while offset
                // 8.5 gives 10.5 and 19, both clamped to 10.
                float[] offs = new float[] { 3f, 8.5f };
                foreach (float off in offs)
                {
                    float single = Mathf.Clamp(baseR + off, 0.5f, maxR);
                    float doubled = Mathf.Clamp(baseR + 2f * off, 0.5f, maxR);
                    // the search radius each pass ends with, OFF first, then ON
                    float[] lastSearch = new float[2];
                    // Pass 0 runs with the flag off and pass 1 with it on, so lastSearch[0] is OFF
                    // and lastSearch[1] is ON.
                    for (int pass = 0; pass < 2; pass++)
                    {
                        bool on = pass == 1;
                        string cfg = "offset +" + N(off) + ", switch " + (on ? "ON" : "OFF");
                        SetFix(on);
                        // The snapshot reaches 3 m past the largest possible radius so every comp
                        // the operation could touch is captured.
                        snaps = Take(spot, maxR + 3f);
                        SeamResult before = SeamScan.Scan(spot, single + 3f);

                        // The in-use flag is cleared and the offset injected just before spawning,
                        // so the prefab reads them when it is created.
                        isInUse.SetValue(null, false);
                        lastTotal.SetValue(null, off);
                        // The offset goes back to 0 in a finally so a throwing Instantiate cannot
                        // leave it set for later operations.
                        try
                        {
                            UnityEngine.Object.Instantiate(prefab, spot, Quaternion.identity);
                        }
                        finally
                        {
                            lastTotal.SetValue(null, 0f);
                        }
                        // Read straight after the spawn, before anything else can run a terrain
                        // operation.
                        lastSearch[pass] = Atm16.LastSearch;
                        float applied = AppliedRadius(snaps);
                        int cells;
                        int verts;
                        float far = Footprint(snaps, spot, out cells, out verts);
                        SeamResult after = SeamScan.Scan(spot, single + 3f);
                        int restoreBad = Restore(snaps);
                        int differ = Differ(snaps);
                        // Cleared only after Restore, so the outer finally restores only a
                        // snapshot this pass has not already put back.
                        snaps = null;
                        string where = "applied radius " + N(applied) + " (single " + N(single) + ", double " + N(doubled) + (Mathf.Abs(single - doubled) < 0.01f ? ", both capped at Max Radius" : "") + "); painted " + cells + " cells, farthest " + N(far) + " m; heights changed " + verts + "; search radius " + N(Atm16.LastSearch) + " (Awake passed " + N(Atm16.LastPassed) + ", real " + N(Atm16.LastReal) + "); seams over 1 cm saved before " + before.OverSaved + ", after " + after.OverSaved;
                        // Passes when the applied radius matches base + offset; when the clamp
                        // makes single and doubled differ, it must also be more than 0.02 m from
                        // the doubled value.
                        check("atm16offset " + cfg + ": ATM's offset applied once (base + offset)", Mathf.Abs(applied - single) < 0.02f && (Mathf.Abs(single - doubled) < 0.01f || Mathf.Abs(applied - doubled) > 0.02f), where);
                        // The farthest painted cell must lie within 1.5 m of the single radius,
                        // e.g. 3.5 to 6.5 m for single 5.
                        check("atm16offset " + cfg + ": paint footprint matches the applied radius", cells > 0 && far <= single + 1.5f && far >= single - 1.5f, where);
                        check("atm16offset " + cfg + ": no new seam rip (seamtest)", after.OverSaved <= before.OverSaved, where);
                        // Only checked with the flag on: search should equal the larger of the
                        // Awake radius and single, plus 1 m.
                        if (on)
                            check("atm16offset " + cfg + ": patch search = real final radius + 1 m", Mathf.Abs(Atm16.LastSearch - (Mathf.Max(Atm16.LastPassed, single) + 1f)) < 0.02f, where);
                        // Fails if any comp threw while being written back or any cell differs
                        // from its snapshot.
                        check("atm16offset " + cfg + ": ground put back", restoreBad == 0 && differ == 0, restoreBad + " patch(es) failed to write, " + differ + " cell(s) differ from the snapshot");
                        yield return null;
                    }
                    // With offset 3 the OFF search must exceed the ON search by more than 2.4 m.
                    if (atm16_16style)
                        check("atm16offset offset +" + N(off) + ": switch OFF searched about one offset wider than ON (the doubled seam margin)", lastSearch[0] - lastSearch[1] > off - 0.6f, "OFF " + N(lastSearch[0]) + " m, ON " + N(lastSearch[1]) + " m");
                    else
                        log("atm16offset offset +" + N(off) + ": ATM without the Awake resize - search OFF " + N(lastSearch[0]) + " m, ON " + N(lastSearch[1]) + " m (nothing to fix)");
                }
            }
            finally
            {
                // Snaps is non-null here only when a pass stopped between Take and its own
                // Restore.
                if (snaps != null)
                    Restore(snaps);
                // Puts back the values read before the loop, not defaults, so state that was set
                // beforehand survives the test.
                lastTotal.SetValue(null, prevOff);
                isInUse.SetValue(null, prevUse);
                Dictionary<string, string> t;
                if (PrireTo.Balance.Current.Extra.TryGetValue("terrain", out t))
                {
                    // A terrain section created by SetFix stays in place; only the flag key is
                    // removed or reset.
                    if (prevFix == null)
                        t.Remove("atm16_double_offset_fix");
                    else
                        t["atm16_double_offset_fix"] = prevFix;
                }
            }
        }
    }
}
