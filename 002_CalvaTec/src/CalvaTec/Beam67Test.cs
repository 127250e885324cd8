/*
 * Runs a coroutine of checks against the loaded scene's prefabs for each spec in Beam67.Specs.
 * Results go out through the caller's delegates: pass or fail through check, skipped specs through
 * skip, and plain notes through log. The run first toggles Beam67.Bypass and resyncs the hammer to
 * see that the menu entries follow that flag. For each enabled spec it then compares registration,
 * menu position, slope, snap ends, mesh and collider extents, cost and health against the spec and
 * its reference prefabs. Cube and Slope measure prefabs in root-local space, so child transforms
 * are included in those comparisons.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CalvaTec
{
    // Runtime checks for the added sloped beams: registration and menu placement, slope, snap
    // points, the mesh cube and collider along the slope, cost and health, and that the vanilla
    // beams are left as they were.
    internal static class Beam67Test
    {
        /// <summary>
        /// Formats with three decimals and the invariant culture, so reports use a dot on any
        /// locale: 1.5f becomes "1.500".
        /// </summary>
        private static string M(float f) => f.ToString("0.000", CultureInfo.InvariantCulture);

        /// <summary>
        /// Measures the first MeshFilter named "new" that has a mesh, inactive children included,
        /// and returns its size with the Z extent's direction in dir. When no such filter exists it
        /// returns zero size and zero direction, so the later length checks fail instead of
        /// throwing.
        /// </summary>
        private static Vector3 Cube(GameObject go, out Vector3 dir)
        {
            dir = Vector3.zero;
            Transform root = go.transform;
            foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.name != "new" || mf.sharedMesh == null) continue;
                Bounds b = mf.sharedMesh.bounds;
                // Each bounds axis is carried through the child's transform and back into root
                // space, then measured by magnitude. A 1 m Z extent under a child scaled 2 in Z
                // therefore measures 2, and a rotated child still reports its own axes.
                Vector3 dx = root.InverseTransformVector(mf.transform.TransformVector(new Vector3(b.size.x, 0f, 0f)));
                Vector3 dy = root.InverseTransformVector(mf.transform.TransformVector(new Vector3(0f, b.size.y, 0f)));
                Vector3 dz = root.InverseTransformVector(mf.transform.TransformVector(new Vector3(0f, 0f, b.size.z)));
                dir = dz.normalized;
                return new Vector3(dx.magnitude, dy.magnitude, dz.magnitude);
            }
            return Vector3.zero;
        }

        // the slope between the two snap ends in degrees, NaN when there is no prefab or no ends
        private static float Slope(GameObject go)
        {
            Vector3 a, b;
            // Only X and Y of the ends are used, so a Z offset between them is ignored. Ends at
            // (-1, 0) and (1, 1) give atan2(1, 2), about 26.565 degrees.
            return go != null && Beam67.Ends(go, out a, out b) ? Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg : float.NaN;
        }

        /// <summary>
        /// check returns whether its condition passed, which lets a failed registration check end
        /// that spec early. Its arguments are label, passed and detail; skip takes a label and a
        /// reason.
        /// </summary>
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            ZNetScene scene = ZNetScene.instance;
            // Without a scene or object database the run reports one failure and stops before
            // touching Bypass or the build tables.
            if (scene == null || ObjectDB.instance == null) { check("beam67", false, "needs a loaded world"); yield break; }

            Beam67.Again();

            // 1 - the fail-first: with Bypass set none of the clones may be on its template's build table
            Beam67.Bypass = true;
            // SyncHammer follows each change of Bypass so the tables reflect the flag before they
            // are read. Bypass is set back to false and resynced before any later check, which
            // leaves the menu in its normal state for the rest of the run.
            Beam67.SyncHammer();
            bool offBefore = true;
            foreach (BeamSpec s in Beam67.Specs)
            {
                // A spec with no clone counts as off. The table comes from the template prefab,
                // which is the same table the menu check below expects the clone on.
                PieceTable t = s.Clone != null ? LadderSix.TableOf(scene.GetPrefab(s.Template)) : null;
                if (t != null && t.m_pieces.Contains(s.Clone)) offBefore = false;
            }
            Beam67.Bypass = false;
            Beam67.SyncHammer();
            check("beam67: fail-first - with Bypass none of the beams is on the menu", offBefore, "off " + offBefore);

            // Balance may be null; the cost and health checks then use the ratio rule alone.
            PrireTo.Balance b = PrireTo.Balance.Current;
            foreach (BeamSpec s in Beam67.Specs)
            {
                string label = "beam67 " + s.Name;
                // A disabled spec is reported as skipped with its switch name, and none of its
                // checks run.
                if (!s.Enabled) { skip(label, "[pieces] " + s.Switch + " is false in this balance file"); continue; }

                GameObject template = scene.GetPrefab(s.Template);
                GameObject reg = scene.GetPrefab(s.Name);
                GameObject cost = scene.GetPrefab(s.CostRef);
                // The registered prefab must be the very clone the spec holds, not just one with
                // the same name. When this fails, the rest of the spec is skipped because every
                // later check reads reg.
                if (!check(label + ": registered (" + s.Info + ")", reg != null && reg == s.Clone && template != null,
                    reg != null ? "found" : "missing")) continue;

                PieceTable table = LadderSix.TableOf(template);
                GameObject neighbour = Beam67.Neighbour(s, table);
                Piece ourPiece = reg.GetComponent<Piece>();
                Piece tmplPiece = template.GetComponent<Piece>();
                // The clone must sit directly after its neighbour: a neighbour at index 12 needs
                // ours at 13. When the neighbour is missing, the label falls back to s.After and
                // the detail shows -1.
                check(label + ": right after " + (neighbour != null ? neighbour.name : s.After) + " on the menu, same category as "
                        + s.Template + ", name \"" + s.DisplayName + "\"",
                    table != null && neighbour != null && table.m_pieces.IndexOf(reg) == table.m_pieces.IndexOf(neighbour) + 1
                        && PrireTo.ArchTab.CategoryOk(ourPiece, tmplPiece) && ourPiece.m_name == s.DisplayName,
                    (table == null ? "no table"
                        : (neighbour != null ? neighbour.name : "?") + " at " + (neighbour != null ? table.m_pieces.IndexOf(neighbour) : -1)
                          + ", ours at " + table.m_pieces.IndexOf(reg))
                    + ", category " + ourPiece.m_category + " / " + tmplPiece.m_category + ", name " + ourPiece.m_name);

                // 2 - the slope, against the vanilla sibling's
                Vector3 bottom, top;
                bool hasEnds = Beam67.Ends(reg, out bottom, out top);
                // This is computed even when hasEnds is false, but the check requires hasEnds, so
                // such a value cannot pass.
                float slope = Mathf.Atan2(top.y - bottom.y, top.x - bottom.x) * Mathf.Rad2Deg;
                // the vanilla sibling; without one the spec's own slope is used
                string sibling = s.Name == "wood_beam_67_dh" ? "wood_beam_67" : s.Template;
                float expectSlope = Beam67Test.Slope(scene.GetPrefab(sibling));
                // Slope gives NaN when the sibling or its ends are missing, and the spec's own
                // SlopeDeg then stands in.
                if (float.IsNaN(expectSlope)) expectSlope = s.SlopeDeg;
                check(label + ": slope within 0.5 deg of " + sibling + "'s (" + expectSlope.ToString("0.000", CultureInfo.InvariantCulture) + ")",
                    hasEnds && Mathf.Abs(slope - expectSlope) <= 0.5f, "ours " + slope.ToString("0.000", CultureInfo.InvariantCulture) + " deg");

                // 3 - run, rise and the snap points, to the centimetre
                check(label + ": run " + M(s.Run) + " m, rise " + M(s.Rise) + " m within 2 cm (vanilla's convention: sized by the run), snaps at ("
                        + M(s.Bottom.x) + ", " + M(s.Bottom.y) + ") and (" + M(s.Top.x) + ", " + M(s.Top.y) + ")",
                    hasEnds && Mathf.Abs(top.x - bottom.x - s.Run) <= 0.02f && Mathf.Abs(top.y - bottom.y - s.Rise) <= 0.02f
                        && Vector3.Distance(bottom, s.Bottom) < 0.01f && Vector3.Distance(top, s.Top) < 0.01f,
                    "bottom (" + M(bottom.x) + ", " + M(bottom.y) + "), top (" + M(top.x) + ", " + M(top.y) + ")");

                // 4 - the cube keeps the template's cross-section, stretched to the beam along the slope
                Vector3 tmplDir, dir;
                // Comparing with the template's cube means only the length may change: width and
                // height must match within 5 mm, and Z must match s.Length within 2 cm.
                Vector3 tmplSize = Beam67Test.Cube(template, out tmplDir);
                Vector3 size = Beam67Test.Cube(reg, out dir);
                // The dot test takes Abs, so either direction along the slope passes. A value
                // above 0.999 means less than about 2.6 degrees off the line between the ends.
                Vector3 along = (top - bottom).normalized;
                check(label + ": the beam = " + M(s.Length) + " m long within 2 cm along the slope, " + s.Template + "'s cross-section kept",
                    Mathf.Abs(size.z - s.Length) <= 0.02f && Mathf.Abs(Vector3.Dot(dir, along)) > 0.999f
                        && Mathf.Abs(size.x - tmplSize.x) < 0.005f && Mathf.Abs(size.y - tmplSize.y) < 0.005f,
                    "cube " + M(size.x) + " x " + M(size.y) + " x " + M(size.z) + " (template " + M(tmplSize.x) + " x " + M(tmplSize.y) + " x " + M(tmplSize.z)
                        + "), along the slope " + Vector3.Dot(dir, along).ToString("0.0000", CultureInfo.InvariantCulture));

                // Only the first BoxCollider in the hierarchy is measured, inactive ones included,
                // with its Z size carried into root space like the cube's. Without one, length and
                // direction stay zero and the check fails; the tolerance here is 3 cm against the
                // mesh's 2 cm.
                BoxCollider col = reg.GetComponentInChildren<BoxCollider>(true);
                Vector3 colDir = Vector3.zero;
                float colLen = 0f;
                if (col != null)
                {
                    Vector3 v = reg.transform.InverseTransformVector(col.transform.TransformVector(new Vector3(0f, 0f, col.size.z)));
                    colLen = v.magnitude;
                    colDir = v.normalized;
                }
                check(label + ": collider as long as the beam and along the slope",
                    col != null && Mathf.Abs(colLen - s.Length) <= 0.03f && Mathf.Abs(Vector3.Dot(colDir, along)) > 0.999f, "collider " + M(colLen) + " m");

                // 5 - cost and health scale with the beam's length over the cost reference's span
                //     between its two snap ends
                float ratio = cost != null && Beam67.Ends(cost, out Vector3 cBottom, out Vector3 cTop)
                    ? s.Length / Vector3.Distance(cBottom, cTop) : 1f;
                // ratio is the beam's length over the distance between the cost prefab's snap
                // ends. A 3 m beam against a 2 m reference gives 1.5; with no cost prefab or no
                // ends it stays 1.
                Piece costPiece = cost != null ? cost.GetComponent<Piece>() : null;
                WearNTear costWnt = cost != null ? cost.GetComponent<WearNTear>() : null;
                WearNTear wnt = reg.GetComponent<WearNTear>();
                // A missing reference piece yields "?", which cannot match our cost text, so the
                // check can then pass only through an authored cost.
                string costText = costPiece != null ? FenceSizes.CostText(FenceSizes.ScaledCost(costPiece.m_resources, ratio)) : "?";
                // the configured health when the balance file carries one, else the ratio rule
                float wantHealth = b != null && b.Health != null && b.Health.ContainsKey(s.Name) ? b.Health[s.Name]
                    : (costWnt != null ? Mathf.Ceil(costWnt.m_health * ratio - 0.001f) : 400f);
                // a configured cost wins over the ratio rule
                bool authoredCost = b != null && b.Costs != null && b.Costs.ContainsKey(s.Name);
                // The fallback health is ceil(reference health x ratio - 0.001), so 500 x 1.5 =
                // 750.0001 stays 750 instead of becoming 751; without a reference WearNTear it is
                // 400. Health must match within 0.5 and the material must be Wood, while an
                // authored cost skips only the cost comparison.
                check(label + ": cost " + costText + " and health " + wantHealth.ToString("0", CultureInfo.InvariantCulture)
                        + " (" + s.CostRef + "'s per metre x " + M(s.Length) + " m; ratio " + ratio.ToString("0.000", CultureInfo.InvariantCulture) + "), regular wood",
                    (authoredCost || FenceSizes.CostText(ourPiece.m_resources) == costText)
                        && wnt != null && Mathf.Abs(wnt.m_health - wantHealth) < 0.5f && wnt.m_materialType == WearNTear.MaterialType.Wood,
                    "cost " + FenceSizes.CostText(ourPiece.m_resources) + ", health " + (wnt != null ? wnt.m_health.ToString("0", CultureInfo.InvariantCulture) : "?")
                        + ", material " + (wnt != null ? wnt.m_materialType.ToString() : "?"));
            }

            // 6 - the vanilla beams are untouched: same snap points, own name, still on the menu
            foreach (string vanilla in new[] { "wood_beam_26", "wood_beam_45" })
            {
                GameObject go = scene.GetPrefab(vanilla);
                Vector3 bottom;
                Vector3 top;
                // The two vanilla beams differ only in the bottom end's Y, 0 for wood_beam_26 and
                // -1 for wood_beam_45, with both tops at (1, 1, 0) and a 1 cm tolerance.
                bool intact = go != null && Beam67.Ends(go, out bottom, out top)
                    && Vector3.Distance(bottom, new Vector3(-1f, vanilla == "wood_beam_26" ? 0f : -1f, 0f)) < 0.01f
                    && Vector3.Distance(top, new Vector3(1f, 1f, 0f)) < 0.01f;
                Piece piece = go != null ? go.GetComponent<Piece>() : null;
                PieceTable tbl = LadderSix.TableOf(go);
                // The check fails if the vanilla piece carries any spec's display name.
                bool clobbered = false;
                foreach (BeamSpec s in Beam67.Specs)
                {
                    if (piece != null && piece.m_name == s.DisplayName) clobbered = true;
                }
                check("beam67: the vanilla " + vanilla + " untouched (snaps, its name, on the menu)",
                    intact && piece != null && !clobbered && tbl != null && tbl.m_pieces.Contains(go),
                    piece != null ? "name " + piece.m_name : "missing");
            }

            // 7 - report whether the vanilla wood_beam_67 is on the build table
            PieceTable loft = LadderSix.TableOf(scene.GetPrefab("wood_beam_45"));
            // The table is looked up through wood_beam_45, so this reports membership on that
            // beam's table; the result is only logged and never fails the run.
            GameObject vanilla67 = scene.GetPrefab("wood_beam_67");
            log("beam67: vanilla wood_beam_67 is " + (vanilla67 != null && loft != null && loft.m_pieces.Contains(vanilla67) ? "on" : "NOT on")
                + " this build table (category " + (vanilla67 != null ? vanilla67.GetComponent<Piece>().m_category.ToString() : "?") + ")");

            // the OdinArchitect beams: only reported, not checked
            foreach (string a in new[] { "rae_WoodBeamBig27", "rae_WoodBeamBig46" })
            {
                GameObject go = scene.GetPrefab(a);
                Vector3 bottom;
                Vector3 top;
                // A missing prefab or missing ends is logged, and the loop moves on to the next
                // name.
                if (go == null || !Beam67.Ends(go, out bottom, out top)) { log("beam67: " + a + " (OdinArchitect, the 4 m-run beam) is not in this scene"); continue; }
                // The root's X scale is read only for the report next to the measured run and
                // rise.
                float root = go.transform.localScale.x;
                log("beam67: " + a + " (OdinArchitect) snaps run " + M(top.x - bottom.x) + " / rise " + M(top.y - bottom.y)
                    + " (root scale " + M(root) + " - the 4 m-run beam this pack already has)");
            }
        }
    }
}
