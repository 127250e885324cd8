/*
 * Helpers for an in-game automated test run that set the local player's bag to exact counts of
 * test items, free slots by dropping spare duplicate test tools, count items in nearby containers,
 * heal the player and move them out onto land away from the world centre. Others read optional
 * mods' state by reflection and fall back to neutral values (1 or null) when the mod or member is
 * absent. Terrain helpers gather and claim terrain comps near a point, snapshot saved heights,
 * feed in a lower operation as if from another peer and measure how far a change spread. View
 * helpers build screenshot rows of fences, gates and beams through FenceShots and score gaps at a
 * post/wall junction from a captured texture. The coroutines wait with Rt between steps and must
 * be driven by a coroutine runner.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SelvaVo
{
    internal static partial class AutoTest
    {
        // Sets a test tool to exactly n - whatever the bag already holds is
        // cleared first, then added back in stacks of at most 50.
        static void SetCount(Player p, string prefab, int n)
        {
            // SharedName gives null for a prefab that is not an item, and then the bag is left
            // untouched without any report.
            string sn = SharedName(prefab);
            if (sn == null) return;
            Inventory inv = p.GetInventory();
            int have = inv.CountItems(sn);
            // Removing everything first keeps the result exact even when the bag held more than n:
            // have 70, n 30 → 70 removed, then one stack of 30 added.
            if (have > 0) inv.RemoveItem(sn, have);
            while (n > 0)
            {
                // n 120 adds 50, 50, then 20; AddItem's outcome is not checked here, which is what
                // SetCountChecked adds.
                int k = Mathf.Min(n, 50);
                inv.AddItem(prefab, k, 1, 0, 0L, "");
                n -= k;
            }
        }

        static int Count(Player p, string prefab)
        {
            string sn = SharedName(prefab);
            // An unknown prefab counts as 0 rather than failing.
            return sn == null ? 0 : p.GetInventory().CountItems(sn);
        }

        static Vector3 SquareAt(Player p, int size)
        {
            // Only x and z are snapped to the grid for the given square size; y stays as GhostPos
            // gave it.
            Vector3 at = GhostPos(p);
            at.x = AlbeVik.SquareSizes.Snap(at.x, size);
            at.z = AlbeVik.SquareSizes.Snap(at.z, size);
            return at;
        }

        // Frees bag slots by removing duplicate test tools: the first of each
        // kind stays, later copies that are not equipped go, until 'need' slots
        // are empty. Returns the empty slots afterwards; 'what' says what was
        // removed.
        static int MakeRoom(Player p, int need, out string what)
        {
            what = "";
            Inventory inv = p.GetInventory();
            int empty = inv.GetEmptySlots();
            // With enough room already, nothing is removed and 'what' stays empty.
            if (empty >= need) return empty;
            // The first of a kind is the working tool; every further one of
            // that kind is a spare.
            Dictionary<string, int> held = new Dictionary<string, int>();
            List<ItemDrop.ItemData> spare = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                // Items without a drop prefab, or whose prefab is not in TestToolPrefabs, are
                // never touched.
                string pre = it.m_dropPrefab != null ? it.m_dropPrefab.name : null;
                if (pre == null || Array.IndexOf(TestToolPrefabs, pre) < 0) continue;
                // TryGetValue leaves have at 0 on a first sighting, so the first copy is kept even
                // unequipped; three copies with the second equipped leave only the third as spare.
                int have; held.TryGetValue(pre, out have);
                held[pre] = have + 1;
                if (have >= 1 && !it.m_equipped) spare.Add(it);
            }
            int n = 0;
            foreach (ItemDrop.ItemData it in spare)
            {
                // Checked before each removal so no more spares go than needed; the result can
                // still be below need when spares run out, and the caller must compare.
                if (inv.GetEmptySlots() >= need) break;
                inv.RemoveItem(it);
                n++;
            }
            what = n + " spare test tool(s) removed (" + spare.Count + " spare found)";
            return inv.GetEmptySlots();
        }

        // Exactly n, in stacks of at most 50, stopping on a bag that cannot take more.
        static bool SetCountChecked(Player p, string prefab, int n, out string why)
        {
            why = "";
            string sn = SharedName(prefab);
            if (sn == null) { why = prefab + " is not an item"; return false; }
            Inventory inv = p.GetInventory();
            int have = inv.CountItems(sn);
            // The same exact reset as SetCount: old items go before any are added.
            if (have > 0) inv.RemoveItem(sn, have);
            GameObject pr = ObjectDB.instance.GetItemPrefab(prefab);
            int left = n;
            while (left > 0)
            {
                int k = Mathf.Min(left, 50);
                // Checked stack by stack; on failure the stacks already added stay and the old
                // items stay removed, so the bag can hold fewer than n.
                if (!inv.CanAddItem(pr, k))
                {
                    why = "the bag has no room for " + k + " " + prefab + " ("
                        + inv.GetEmptySlots() + " empty slots)";
                    return false;
                }
                inv.AddItem(prefab, k, 1, 0, 0L, "");
                left -= k;
            }
            // The final recount reports a shortfall even when every CanAddItem check passed.
            int now = inv.CountItems(sn);
            if (now != n) { why = prefab + ": wanted " + n + ", the bag holds " + now; return false; }
            return true;
        }

        // Every container within r of pos; 'items' is how many of the given
        // item they hold together.
        static int NearbyContainers(Vector3 pos, float r, string prefab, out int items)
        {
            items = 0;
            int n = 0;
            string sn = SharedName(prefab);
            // Only loaded Container objects are seen, and the distance is full 3D, so height
            // difference counts toward r.
            foreach (Container c in Object.FindObjectsOfType<Container>())
            {
                if (c == null || Vector3.Distance(c.transform.position, pos) > r) continue;
                n++;
                Inventory inv = c.GetInventory();
                // A container counts toward n even when its inventory is null or the prefab is no
                // item; only the item total skips it.
                if (inv != null && sn != null) items += inv.CountItems(sn);
            }
            return n;
        }

        static void Mend(Player p)
        {
            try
            {
                // Poison is cleared, then health is raised by the full maximum; any exception is
                // swallowed, so this is best-effort.
                p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectPoison, true);
                p.Heal(p.GetMaxHealth(), false);
            }
            catch (Exception) { }
        }

        static bool Alive(Player p)
        {
            // A Player reference that is no longer m_localPlayer counts as not alive.
            return p != null && Player.m_localPlayer == p && !p.IsDead();
        }

        // Seasons' stamina drain multiplier right now, read by reflection:
        // 1 without Seasons, indoors or under shelter.
        static float SeasonStaminaMul(Player p, out string what)
        {
            what = "no Seasons";
            try
            {
                // Each lookup yields null when absent, so a missing type, field or method falls
                // through to 1 with 'what' left as "no Seasons".
                Type sa = AccessTools.TypeByName("Seasons.Seasons");
                FieldInfo fi = sa != null ? AccessTools.Field(sa, "seasonState") : null;
                object st = fi != null ? fi.GetValue(null) : null;
                MethodInfo mi = st != null
                    ? AccessTools.Method(st.GetType(), "GetStaminaDrainMultiplier") : null;
                if (mi == null) return 1f;
                // Shelter is tested only once Seasons is found, so 'what' tells the two neutral
                // cases apart.
                if (p.InInterior() || p.InShelter())
                {
                    what = "Seasons, but indoors / sheltered: x1";
                    return 1f;
                }
                // Negative values clamp to 0; a non-float return makes the cast throw, which lands
                // in the catch and yields 1.
                float m = Mathf.Max(0f, (float)mi.Invoke(st, null));
                what = "Seasons x" + N(m, "0.##");
                return m;
            }
            catch (Exception e)
            {
                what = "Seasons multiplier unreadable (" + e.Message + ")";
                return 1f;
            }
        }

        // Moves to land at least minR from the world centre, searching outward
        // along the current bearing and turning 45 degrees at a time. The line
        // direction afterwards runs across that bearing.
        static IEnumerator AwayFromCentre(float minR)
        {
            Player p = Player.m_localPlayer;
            if (p == null || WorldGenerator.instance == null || ZoneSystem.instance == null) yield break;
            // Only horizontal distance counts, since y is zeroed.
            Vector3 probe = p.transform.position; probe.y = 0f;
            if (probe.magnitude >= minR) { Log("restoretest: " + N(probe.magnitude, "0") + " m from the world centre - staying"); yield break; }
            // At the centre there is no bearing, so +x is used.
            Vector3 dir = probe.sqrMagnitude > 1f ? probe.normalized : Vector3.right;
            // Eight 45-degree turns cover the full circle; each bearing probes 17 radii, e.g. minR
            // 1000 tries 1000, 1025, … 1400.
            for (int turn = 0; turn < 8; turn++)
            {
                for (float r = minR; r <= minR + 400f; r += 25f)
                {
                    Vector3 to = dir * r;
                    float h = WorldGenerator.instance.GetHeight(to.x, to.z);
                    // Points less than 2 m above water level are taken as not land.
                    if (h < ZoneSystem.instance.m_waterLevel + 2f) continue;
                    p.TeleportTo(new Vector3(to.x, h + 2f, to.z), p.transform.rotation, true);
                    // After a 1 s wait, IsTeleporting is polled every 0.5 s for up to 30 s, then 3
                    // s more pass before the line direction is set.
                    yield return Rt(1f);
                    float tp = 0f;
                    while (p.IsTeleporting() && tp < 30f) { tp += 0.5f; yield return Rt(0.5f); }
                    yield return Rt(3f);
                    // Rotating the bearing 90 degrees about y makes the line run across it.
                    s_lineDir = Quaternion.Euler(0f, 90f, 0f) * dir;
                    Log("restoretest: moved out to " + p.transform.position.ToString("F0") + " (" + N(r, "0") + " m from the world centre)");
                    yield break;
                }
                dir = Quaternion.Euler(0f, 45f, 0f) * dir;
            }
            Log("restoretest: found no land " + N(minR, "0") + "-" + N(minR + 400f, "0") + " m out - staying");
        }

        // The terrain tools' last smooth and raise totals, or null when the
        // mod is not there.
        static float[] AtmSharp()
        {
            try
            {
                // Null when the type or either field is absent; a field of another type makes the
                // float cast throw, which also returns null.
                Type t = AccessTools.TypeByName("TerrainTools.Core.SharpnessModifier");
                FieldInfo smooth = t != null ? AccessTools.Field(t, "lastTotalSmoothDelta") : null;
                FieldInfo raise = t != null ? AccessTools.Field(t, "lastTotalRaiseDelta") : null;
                if (smooth == null || raise == null) return null;
                return new float[] { (float)smooth.GetValue(null), (float)raise.GetValue(null) };
            }
            catch (Exception)
            {
                return null;
            }
        }

        // The configured minutes, the SoftDeath effect and the local player's
        // death cooldown must all say 12 minutes.
        static void NoSkillDrainCheck()
        {
            // Every missing source reads as -1, which fails the check and shows as -1 in the
            // message.
            float minutes = PrireTo.Balance.Current != null ? PrireTo.Balance.Current.NoSkillDrainMinutes : -1f;
            // 720 seconds is the 12 minutes the setting should give.
            StatusEffect se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect("SoftDeath".GetStableHashCode()) : null;
            Player p = Player.m_localPlayer;
            float ttl = se != null ? se.m_ttl : -1f;
            float cooldown = p != null ? p.m_hardDeathCooldown : -1f;
            Check("noskilldrain",
                Mathf.Approximately(minutes, 12f) && Mathf.Approximately(ttl, 720f) && Mathf.Approximately(cooldown, 720f),
                "[qol] no_skill_drain_minutes " + N(minutes, "0.##") + "; SoftDeath ttl " + N(ttl, "0.#")
                + " s (want 720); local player's death cooldown " + N(cooldown, "0.#") + " s (want 720)");
        }

        // Ward access the vanilla way: the ward's creator or a permitted player.
        static void VanillaWardAccess(PrivateArea __instance, ref bool __result)
        {
            try
            {
                // The __instance/__result parameters follow Harmony's patch naming; an exception
                // leaves __result unchanged, and null reflection handles make both flags false.
                Piece piece = F_areaPiece != null ? F_areaPiece.GetValue(__instance) as Piece : null;
                bool creator = piece != null && piece.IsCreator();
                bool permitted = M_areaPermitted != null && Player.m_localPlayer != null
                    && (bool)M_areaPermitted.Invoke(__instance, new object[] { Player.m_localPlayer.GetPlayerID() });
                __result = creator || permitted;
            }
            catch (Exception) { }
        }

        static IEnumerator FenceView()
        {
            // One number per prefab: both arrays hold five entries.
            return FenceShots("fenceview",
                new string[] { "wood_plot_1m_bal", "wood_plot_2m_dh", "wood_plot_3m_bal", "wood_plot_gate_bal", "wood_plot_gate_3m_dh" },
                new float[] { 1f, 2f, 3f, 2f, 3f }, 0.8f, "fences", 11f, 2.5f, 8f, 7f, 9f, 10f);
        }

        static void SeamLog(string name, AlbeVik.SeamResult r)
        {
            Log(name + ": " + r.Text());
            // Each worst line is logged indented under the summary.
            foreach (string line in r.Worst)
                Log(name + ":   " + line);
        }

        // The terrain comps of every near heightmap, claimed for this peer.
        static List<TerrainComp> CompsNear(Vector3 pos, float r)
        {
            List<Heightmap> maps = new List<Heightmap>();
            Heightmap.FindHeightmap(pos, r, maps);
            List<TerrainComp> comps = new List<TerrainComp>();
            foreach (Heightmap hm in maps)
            {
                // Distant LOD heightmaps are skipped, and the Contains check keeps each comp once.
                if (hm == null || hm.IsDistantLod) continue;
                TerrainComp tc = hm.GetAndCreateTerrainCompiler();
                if (tc == null) continue;
                ZNetView nv = tc.GetComponent<ZNetView>();
                // Ownership is claimed only when the view is valid and held by another peer.
                if (nv != null && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership();
                if (!comps.Contains(tc)) comps.Add(tc);
            }
            return comps;
        }

        static IEnumerator LowerClicks(GameObject lower, float x, float z, int n)
        {
            for (int i = 0; i < n; i++)
            {
                Vector3 at = new Vector3(x, 0f, z);
                // Ground is re-read each click, so a click lands on the surface as the previous
                // one left it.
                at.y = ZoneSystem.instance.GetGroundHeight(at);
                GameObject go = (GameObject)UnityEngine.Object.Instantiate(lower, at, Quaternion.identity);
                yield return Rt(0.5f);
                // Each instance is removed after half a second, and errors from Kill are ignored;
                // a last 2 s wait follows the loop.
                if (go != null) { try { Kill(go); } catch (Exception) { } }
            }
            yield return Rt(2f);
        }

        // Distance from the op point to the farthest vertex that changed, for a TerrainComp.
        static float Footprint(TerrainComp tc, float[] before, Vector3 at)
        {
            Heightmap hm = Heightmap.FindHeightmap(tc.transform.position);
            // -1 means no heightmap or no snapshot; 0 means no vertex changed.
            if (hm == null || before == null) return -1f;
            // Vertices form a (w+1)×(w+1) grid stored row by row along z, index z*(w+1)+x; w 64
            // gives 4225 vertices.
            int w = hm.m_width, vp = w + 1;
            float worst = 0f;
            for (int z = 0; z <= w; z++)
            for (int x = 0; x <= w; x++)
            {
                int i = z * vp + x;
                // Changes under 0.001 count as unchanged; 'before' must be a SavedCopy of the same
                // comp for the indices to line up.
                if (Math.Abs(AlbeVik.SeamScan.Saved(tc, i) - before[i]) < 0.001f) continue;
                // Vertices are offset from the heightmap's centre: w 64, scale 1, x 0 lies 32 m to
                // the -x side.
                Vector3 v = hm.transform.position + new Vector3((x - w * 0.5f) * hm.m_scale, 0f, (z - w * 0.5f) * hm.m_scale);
                float d = new Vector2(v.x - at.x, v.z - at.z).magnitude;
                if (d > worst) worst = d;
            }
            return worst;
        }

        static float[] SavedCopy(TerrainComp tc)
        {
            Heightmap hm = tc != null ? Heightmap.FindHeightmap(tc.transform.position) : null;
            if (hm == null) return null;
            int w = hm.m_width, vp = w + 1;
            float[] a = new float[vp * vp];
            // Same layout Footprint reads, so a copy taken before an operation serves as its
            // 'before'.
            for (int i = 0; i < a.Length; i++) a[i] = AlbeVik.SeamScan.Saved(tc, i);
            return a;
        }

        // Calls RPC_ApplyOperation directly, as if a lower operation had come
        // in from another peer (sender 12345).
        static bool ForeignLower(TerrainComp tc, Vector3 at)
        {
            MethodInfo rpc = AccessTools.Method(typeof(TerrainComp), "RPC_ApplyOperation");
            if (rpc == null) return false;
            ZPackage pk = new ZPackage();
            // The package carries position, a bool and the hashed operation name in that order;
            // SetPos(0) rewinds it so the RPC reads from the start.
            pk.Write(at); pk.Write(false);
            pk.Write("lower_v2".GetStableHashCode());
            pk.SetPos(0);
            // The RPC is invoked through reflection rather than the network; false comes back only
            // when the method cannot be found.
            rpc.Invoke(tc, new object[] { 12345L, pk });
            return true;
        }

        static IEnumerator GrandGateView()
        {
            IEnumerator row = FenceShots("grandgateview",
                new string[] { "BFP_HeavyGate", "BFP_HeavyGate_grand_dh", "BFP_HeavyGate_wood_dh", "BFP_HeavyGate_wood_grand_dh" },
                new float[] { 2f, 3f, 2f, 3f }, 1f, "grandgates", 14f, 3f, 0f, 9f, 11f, 5f);
            while (row.MoveNext()) yield return row.Current;
            IEnumerator walls = GrandGateViewWalls();
            while (walls.MoveNext()) yield return walls.Current;
        }

        static float GateWallFace()
        {
            return 0.15f;
        }

        // Share of pixels across the post/wall junction, from 0.3 to 3.7 m up,
        // that match neither the post side nor the wall side - light leaking
        // through a gap. -1 when nothing could be sampled.
        static float LeakFraction(Texture2D tex, Vector3 line, Vector3 r, float gy)
        {
            Camera cam = Utils.GetMainCamera();
            if (tex == null || cam == null) return -1f;
            int odd = 0, total = 0;
            // Samples about 35 heights at 0.1 m steps along the junction line.
            for (float up = 0.3f; up <= 3.7f; up += 0.1f)
            {
                Vector3 w = new Vector3(line.x, gy + up, line.z);
                Vector3 s0 = cam.WorldToScreenPoint(w);
                // A point 0.1 m along r gives the on-screen direction across the junction.
                Vector3 s1 = cam.WorldToScreenPoint(w + r * 0.1f);
                // Points behind the camera and directions too short to normalise are skipped.
                if (s0.z <= 0f) continue;
                Vector2 across = new Vector2(s1.x - s0.x, s1.y - s0.y);
                if (across.sqrMagnitude < 0.0001f) continue;
                across.Normalize();
                // Reference colours average pixels 8 to 20 px either side, outside the ±6 px band
                // being scored.
                Color post = Mean(tex, s0, across, -20, -8);
                Color wall = Mean(tex, s0, across, 8, 20);
                // Logged once, near 1.6 m, to show where the detector looked.
                if (Mathf.Abs(up - 1.6f) < 0.05f)
                    Log("grandgateview walls: detector at eye height: junction on screen (" + N(s0.x, "0") + ", " + N(s0.y, "0")
                        + ") of " + tex.width + "x" + tex.height + ", across " + N(across.x, "0.00") + "/" + N(across.y, "0.00")
                        + ", post side " + post + ", wall side " + wall + ", band centre "
                        + tex.GetPixel(Mathf.RoundToInt(s0.x), Mathf.RoundToInt(s0.y)));
                for (int k = -6; k <= 6; k++)
                {
                    int px = Mathf.RoundToInt(s0.x + across.x * k);
                    int py = Mathf.RoundToInt(s0.y + across.y * k);
                    if (px < 0 || py < 0 || px >= tex.width || py >= tex.height) continue;
                    Color c = tex.GetPixel(px, py);
                    total++;
                    // A pixel is odd when it is more than 0.18 away from both references, e.g. a
                    // bright sky pixel between a grey post and a brown wall.
                    if (Dist(c, post) > 0.18f && Dist(c, wall) > 0.18f) odd++;
                }
            }
            if (total <= 0) return -1f;
            // E.g. 35 heights × 13 pixels = 455 samples with 91 odd gives 0.2.
            return (float)odd / total;
        }

        static Color Mean(Texture2D tex, Vector3 s0, Vector2 dir, int from, int to)
        {
            Color sum = Color.black;
            int n = 0;
            for (int k = from; k <= to; k++)
            {
                int px = Mathf.RoundToInt(s0.x + dir.x * k);
                int py = Mathf.RoundToInt(s0.y + dir.y * k);
                if (px < 0 || py < 0 || px >= tex.width || py >= tex.height) continue;
                sum += tex.GetPixel(px, py);
                n++;
            }
            // With every pixel off-screen the reference is black.
            if (n <= 0) return Color.black;
            return sum / n;
        }

        static float Dist(Color a, Color b)
        {
            // Euclidean RGB distance with alpha ignored, from 0 to about 1.73.
            return Mathf.Sqrt((a.r - b.r) * (a.r - b.r) + (a.g - b.g) * (a.g - b.g) + (a.b - b.b) * (a.b - b.b));
        }

        static IEnumerator BeamView()
        {
            // Six prefabs, six numbers.
            return FenceShots("beamview",
                new string[] { "wood_beam_26", "wood_beam_26_1m_dh", "wood_beam_45", "wood_beam_45_1m_dh", "wood_beam_67_dh", "wood_beam_67" },
                new float[] { 2f, 1f, 2f, 1f, 1f, 2f }, 1f, "beams", 13f, 2.5f, 3f, 9f, 10f, 5f);
        }

        // The terrain tools' box icon, or null when the mod is not there.
        static Texture AtmBox()
        {
            try
            {
                Type t = AccessTools.TypeByName("TerrainTools.Visualization.IconCache");
                PropertyInfo box = t != null ? AccessTools.Property(t, "Box") : null;
                // Null as well when the property holds something that is not a Texture.
                return box != null ? box.GetValue(null, null) as Texture : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
