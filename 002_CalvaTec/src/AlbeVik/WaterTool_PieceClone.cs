using System;
using PrireTo;
using HarmonyLib;
using UnityEngine;

namespace AlbeVik
{
    // ---------------------------------------------------------------------------
    // Register the water pieces with every ZNetScene built, after the tools plugin's own
    // Awake postfix.
    // ---------------------------------------------------------------------------
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_Water
    {
        /// <summary>
        /// Priority.First does not override HarmonyAfter. Ordering after the tools plugin's postfix
        /// comes first.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        [HarmonyAfter("zalnenex.tools")]
        private static void Postfix(ZNetScene __instance)
        {
            try
            {
                // SafetyNet.Run wraps the registration. The outer catch only covers failures that
                // escape it.
                PrireTo.SafetyNet.Run("zalnenex.tools", null, () => WaterPieces.Register(__instance));
            }
            catch (Exception e)
            {
                TerrainSmoothPlugin.Log.LogWarning("Water pieces could not be registered: " + e.Message);
            }
        }
    }

    // ---------------------------------------------------------------------------
    // Remove the one you see: a hammer swing at a water piece takes it. The vanilla removal ray
    // never hits a trigger, so the swing's own ray is checked against the water pieces first;
    // a closer solid hit, or a piece out of build range, leaves the swing to vanilla.
    // ---------------------------------------------------------------------------
    [HarmonyPatch(typeof(Player), "RemovePiece")]
    internal static class Player_RemovePiece_Water
    {
        /// <summary>
        /// The buffer is shared across calls. Water hits past 16 in one ray are dropped.
        /// </summary>
        private static readonly RaycastHit[] s_hits = new RaycastHit[16];
        private static int s_waterMask, s_removeMask;

        private static bool Prefix(Player __instance, ref bool __result)
        {
            try
            {
                // Any early true hands the swing to the game's own RemovePiece.
                if (__instance == null || __instance != Player.m_localPlayer || GameCamera.instance == null)
                    return true;
                // Without a hammer equipped the vanilla method does the work.
                bool hammer = false;
                // The hammer is matched by its localisation token, and only while it is equipped.
                foreach (var item in __instance.GetInventory().GetAllItems())
                    if (item != null && item.m_equipped && item.m_shared != null && item.m_shared.m_name == "$item_hammer")
                        hammer = true;
                if (!hammer) return true;

                // The masks are built once. If "WaterVolume" is not a known layer, the mask stays
                // 0 and is rebuilt on every swing.
                if (s_waterMask == 0)
                {
                    s_waterMask = LayerMask.GetMask("WaterVolume");
                    // solids, pieces, terrain and vehicles - anything nearer than the water wins
                    s_removeMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                                                     "piece_nonsolid", "terrain", "vehicle");
                }
                var cam = GameCamera.instance.transform;
                // The ray reach is fixed here. The actual limit is the build-distance check
                // further down.
                float range = 50f;
                // The vanilla piece ray wins when it is closer.
                float pieceDist = Physics.Raycast(cam.position, cam.forward, out RaycastHit ph, range, s_removeMask)
                    ? ph.distance : float.MaxValue;
                int h = Physics.RaycastNonAlloc(cam.position, cam.forward, s_hits, range, s_waterMask,
                                                QueryTriggerInteraction.Collide);
                ZNetView best = null;
                float bestDist = float.MaxValue;
                Vector3 bestPoint = Vector3.zero;       // the surface spot - the distance check below is
                                                        // measured from there
                for (int k = 0; k < h; k++)
                {
                    var nv = s_hits[k].collider.GetComponentInParent<ZNetView>();
                    if (nv == null || WaterPieces.IndexOf(Utils.GetPrefabName(nv.gameObject)) < 0) continue;
                    float d = s_hits[k].distance;
                    // From above the surface the hit counts where the ray crosses the water level.
                    var wvol = nv.GetComponent<WaterVolume>();
                    float surface = nv.transform.position.y
                        + (wvol != null ? wvol.m_surfaceOffset * Mathf.Abs(nv.transform.lossyScale.y) : 0f);
                    if (cam.position.y > surface)
                    {
                        // Looking level or upward from above the surface, the ray never meets the
                        // water plane, so the hit is skipped.
                        if (cam.forward.y > -0.0001f) continue;
                        // Example: camera 3 m above the surface, looking 45 degrees down
                        // (forward.y about -0.707) gives planeD about 4.24.
                        float planeD = (surface - cam.position.y) / cam.forward.y;
                        // The later of the trigger hit and the plane crossing is kept, so a hit on
                        // the box's top face above the level does not count.
                        if (planeD > d) d = planeD;
                    }
                    // The 0.01 slack lets water at the same distance as a solid hit still win.
                    if (d < bestDist && d <= pieceDist + 0.01f)
                    {
                        bestDist = d;
                        bestPoint = cam.position + cam.forward * d;
                        best = nv;
                    }
                }
                if (best == null
                    || Vector3.Distance(bestPoint, __instance.transform.position + Vector3.up * 1.6f)
                       > __instance.m_maxPlaceDistance + 1f)
                    return true;        // vanilla strike
                // A ward refusal consumes the swing and reports failure, so the game does not also
                // remove something behind the water.
                if (!PrivateArea.CheckAccess(best.transform.position, 0f, flash: true, wardCheck: false))
                {
                    __result = false;   // denied - the ward flash already says why
                    return false;
                }
                // Ownership is claimed so the destroy goes through from this client.
                if (!best.IsOwner()) best.ClaimOwnership();
                ZNetScene.instance.Destroy(best.gameObject);
                __result = true;
                return false;
            }
            catch (System.Exception e)
            {
                TerrainSmoothPlugin.Log.LogWarning("Water removal: " + e.Message);
                // On any error the swing falls back to the game's behaviour.
                return true;
            }
        }
    }

    // ---------------------------------------------------------------------------
    // Clear water before restoring ground: water pieces in the region are removed first, or a
    // surviving pool keeps standing over the restored terrain. One overlap query over the
    // region; each found piece is checked against the height band and the ward, then destroyed.
    // ---------------------------------------------------------------------------
    internal static class PoolClear
    {
        private static int s_mask;
        /// <summary>
        /// This is declared here but not read in the shown methods.
        /// </summary>
        internal const float ReachMargin = 1f;

        // Same as Remove, for the ground reset; failures are logged.
        internal static void ForReset(Vector3 pos, float half, float lo, float hi)
        {
            try { Remove(pos, half, lo, hi); }
            catch (Exception e) { TerrainSmoothPlugin.Log.LogWarning("Reset ground water clear: " + e.Message); }
        }

        // Height band around a spot: its own height, the ground height and, where a terrain
        // edit offsets the ground, the level before that offset.
        internal static void Heights(Vector3 pos, out float lo, out float hi)
        {
            lo = pos.y; hi = pos.y;
            try
            {
                // If there is no heightmap under the spot, the band is only the spot's own height.
                if (!Heightmap.GetHeight(pos, out float b)) return;
                lo = Mathf.Min(lo, b); hi = Mathf.Max(hi, b);
                var op = TerrainComp.FindTerrainCompiler(pos);
                // The pre-edit level is b - off, so water placed before a raise or dig is still
                // inside the band.
                if (op != null && RestoreOp.OffsetAt(op, pos, out float off))
                { lo = Mathf.Min(lo, b - off); hi = Mathf.Max(hi, b - off); }
            }
            catch (Exception e) { PrireTo.Quiet.Once("WaterTool: PoolClear.Heights", e); }
        }

        private static readonly System.Collections.Generic.List<ZNetView> s_found
            = new System.Collections.Generic.List<ZNetView>();

        // The box is the horizontal square by the vertical band; each found piece is kept only
        // if its centre lies in the square and its trigger's reach overlaps the band.
        internal static int Remove(Vector3 centre, float half, float lo, float hi)
        {
            int removed = 0;
            try
            {
                if (ZNetScene.instance == null) return 0;
                if (s_mask == 0) s_mask = LayerMask.GetMask("WaterVolume");
                // 7 m of slack above and below the band. The tight band check follows per piece.
                const float above = 1f + 6f;
                Vector3 c = new Vector3(centre.x, (lo + hi) * 0.5f, centre.z);
                // The extra 0.1 on each side catches colliders right at the edge. The centre test
                // below is the real limit.
                Vector3 ext = new Vector3(half + 0.1f, (hi - lo) * 0.5f + above, half + 0.1f);
                var cols = Physics.OverlapBox(c, ext, Quaternion.identity, s_mask, QueryTriggerInteraction.Collide);
                s_found.Clear();
                for (int i = 0; i < cols.Length; i++)
                {
                    var nv = cols[i] != null ? cols[i].GetComponentInParent<ZNetView>() : null;
                    // One piece can return several colliders. The Contains check keeps each piece
                    // once.
                    if (nv == null || !nv.IsValid() || s_found.Contains(nv)) continue;
                    if (WaterPieces.IndexOf(Utils.GetPrefabName(nv.gameObject)) < 0) continue;
                    var p = nv.transform.position;
                    // Only pieces whose centre lies in the square are taken, with 0.01 of slack
                    // for rounding.
                    if (Mathf.Abs(p.x - centre.x) > half + 0.01f || Mathf.Abs(p.z - centre.z) > half + 0.01f) continue;
                    // the piece's trigger reach
                    var prwv = nv.GetComponent<WaterVolume>();
                    float surface = p.y + (prwv != null ? prwv.m_surfaceOffset * Mathf.Abs(nv.transform.lossyScale.y) : 0f);
                    // The reach runs from Depth+1 below the surface to 2 above it. Example:
                    // surface 10 covers 5..12, so a band of 12.5..14 misses it.
                    if (surface - WaterPieces.Depth - 1f > hi || surface + 1f + 1f < lo) continue;
                    s_found.Add(nv);
                }
                // Destroying happens in a second pass, so the overlap results are not changed
                // while they are being read.
                for (int i = 0; i < s_found.Count; i++)
                {
                    var nv = s_found[i];
                    if (nv == null || !nv.IsValid()) continue;
                    // Warded pieces are skipped quietly after the ward flash, and the rest are
                    // still cleared.
                    if (!PrivateArea.CheckAccess(nv.transform.position, 0f, flash: true, wardCheck: false)) continue;
                    if (!nv.IsOwner()) nv.ClaimOwnership();
                    ZNetScene.instance.Destroy(nv.gameObject);
                    removed++;
                }
                if (removed > 0) TerrainSmoothPlugin.Log.LogInfo("Restore ground: removed " + removed + " water pool(s)");
            }
            catch (Exception e) { TerrainSmoothPlugin.Log.LogWarning("Restore ground water clear: " + e.Message); }
            // Returns the count destroyed before any error. A later failure is logged, not thrown.
            return removed;
        }

    }
}
