using PrireTo;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace CalvaTec
{
    // [raid_ai] front_chance: a raid on a player base is, with that chance, started from the side of one of the base's
    // openings (a door, a gate or a drawbridge) instead of a random bearing. Wider openings (gate_width and up) get
    // gate_weight times the chance of being picked. An opening whose side is not land falls back to the nearest
    // land side within 22.5 degrees, else to the random bearing.
    internal static class RaidFront
    {
        private const string Sec = "raid_ai";

        /// <summary>
        /// Outcome counters, never reset here. The live probe reads FrontPicks and NoOpenings
        /// before and after its picks and compares the two readings.
        /// </summary>
        internal static int FrontPicks, RandomRolls, NoOpenings, WaterFallbacks;
        internal static string LastLine;
        internal static bool TestQuiet;  // the live probe's log lines
        /// <summary>
        /// Any value of 0 or more replaces front_chance, clamped to 0..1. Negative values leave the
        /// config in charge.
        /// </summary>
        internal static float TestChance = -1f;  // the live probe overrides the config chance (-1 = off)

        // Door components count as openings, plus prefabs whose name holds one of the [raid_ai] opening_names
        // fragments ('none' = no name fragments) or that carry a component with drawbridge in its type name.
        internal static float Chance { get { return TestChance >= 0f ? Mathf.Clamp01(TestChance) : Mathf.Clamp01(PrireTo.BalanceExtra.Num(Sec, "front_chance", 0.75f)); } }
        // An opening wider than this is an entrance and gets gate_weight x the chance of being the one to face.
        internal static float GateWeight { get { return Mathf.Clamp(PrireTo.BalanceExtra.Num(Sec, "gate_weight", 3f), 1f, 50f); } }
        /// <summary>
        /// The width comparison is strict, so an opening exactly gate_width wide keeps weight 1.
        /// </summary>
        internal static float GateWidth { get { return Mathf.Clamp(PrireTo.BalanceExtra.Num(Sec, "gate_width", 2.5f), 0.5f, 20f); } }
        private static string[] s_names = { "drawbridge" };
        private static string s_namesRaw;
        /// <summary>
        /// Reparses only when the raw config string changes. A null string counts as empty, and a
        /// 'none' entry adds no fragment.
        /// </summary>
        private static void Names()
        {
            string raw = PrireTo.BalanceExtra.StrList(Sec, "opening_names", "drawbridge");
            if (raw == s_namesRaw) return;
            s_namesRaw = raw;
            var list = new List<string>();
            foreach (string n in (raw ?? "").Split(','))
            {
                string t = n.Trim().ToLowerInvariant();
                if (t.Length > 0 && t != "none") list.Add(t);
            }
            s_names = list.ToArray();
            // Cached Opening flags were decided with the old fragments, so every prefab has to be
            // judged again.
            s_info.Clear();
        }

        private sealed class Info
        {
            internal bool Piece, Opening;
            internal float Width;
            internal Vector3 LocalCenter;  // the opening's own mid point (local)
            internal string Name;
        }
        private static readonly Dictionary<int, Info> s_info = new Dictionary<int, Info>();

        /// <summary>
        /// One Info per prefab hash, kept for prefabs that are not pieces too, so a hash is never
        /// looked up twice.
        /// </summary>
        private static Info InfoOf(int hash)
        {
            Info info;
            if (s_info.TryGetValue(hash, out info)) return info;
            info = new Info();
            GameObject pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            if (pf != null && pf.GetComponent<Piece>() != null)
            {
                info.Piece = true;
                info.Name = pf.name;
                bool opening = pf.GetComponent<Door>() != null;
                if (!opening)
                {
                    string low = pf.name.ToLowerInvariant();
                    // The fragments were lowered in Names, so this Contains matches without regard
                    // to case.
                    foreach (string a in s_names) if (low.Contains(a)) { opening = true; break; }
                }
                if (!opening)
                {  // a pack's drawbridge script, whatever the prefab is called
                    foreach (Component c in pf.GetComponents<Component>())
                    {
                        if (c != null && c.GetType().Name.IndexOf("drawbridge", StringComparison.OrdinalIgnoreCase) >= 0) { opening = true; break; }
                    }
                }
                if (opening)
                {
                    info.Opening = true;
                    Measure(pf, out info.Width, out info.LocalCenter);
                }
            }
            s_info[hash] = info;
            return info;
        }

        // the opening's footprint from its own solid colliders (their boxes' extent in the piece's space) and the
        // middle of them; no collider = the meshes' bounds; neither = width 0 at the prefab's own position
        internal static void Measure(GameObject pf, out float width, out Vector3 center)
        {
            width = 0f; center = Vector3.zero;
            Transform root = pf.transform;
            bool any = false;
            // Min starts at +max and max at -max, so the first corner sets both.
            Vector3 mn = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), mx = -mn;
            foreach (Collider col in pf.GetComponentsInChildren<Collider>(true))
            {
                // Trigger colliders are skipped because they block nothing and would widen the
                // opening.
                if (col == null || col.isTrigger) continue;
                Bounds b;
                BoxCollider bc = col as BoxCollider;
                MeshCollider mc = col as MeshCollider;
                SphereCollider sc = col as SphereCollider;
                CapsuleCollider cc = col as CapsuleCollider;
                if (bc != null) b = new Bounds(bc.center, bc.size);
                else if (mc != null && mc.sharedMesh != null) b = mc.sharedMesh.bounds;
                else if (sc != null) b = new Bounds(sc.center, Vector3.one * sc.radius * 2f);
                else if (cc != null) b = new Bounds(cc.center, new Vector3(cc.radius * 2f, Mathf.Max(cc.height, cc.radius * 2f), cc.radius * 2f));
                else continue;
                // the eight corners of the local box, in the piece's space
                Grow(root, col.transform, b, ref mn, ref mx);
                any = true;
            }
            if (!any)
            {  // no colliders: the meshes' own bounds
                foreach (MeshFilter mf in pf.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf != null && mf.sharedMesh != null)
                    {
                        Grow(root, mf.transform, mf.sharedMesh.bounds, ref mn, ref mx);
                        any = true;
                    }
                }
            }
            if (!any) return;
            // Width is the larger of the x and z extents in the piece's own space, so the placed
            // rotation never changes it and height is ignored. Example: a 4 x 3 x 0.5 box gives 4.
            width = Mathf.Max(mx.x - mn.x, mx.z - mn.z);
            // This centre is local. Scan rotates it by each ZDO's rotation.
            center = (mn + mx) * 0.5f;
        }

        private static void Grow(Transform root, Transform t, Bounds b, ref Vector3 mn, ref Vector3 mx)
        {
            for (int i = 0; i < 8; i++)
            {
                // The low three bits of i pick the sign per axis. Example: i = 5 (binary 101)
                // gives (+x, -y, +z).
                Vector3 local = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                // Child space to world and back into the root's space, so the root's own position
                // and rotation cancel out.
                Vector3 p = root.InverseTransformPoint(t.TransformPoint(local));
                mn = Vector3.Min(mn, p); mx = Vector3.Max(mx, p);
            }
        }

        internal sealed class Opening { internal Vector3 Pos; internal float Width, Weight; internal string Name; }

        // Every Piece ZDO within range with a creator set (player-placed pieces only), measured from its own prefab.
        // The openings come back with their width and weight; centre is the average position of all counted pieces
        internal static List<Opening> Scan(Vector3 pos, float range, out Vector3 centre, out int pieces)
        {
            var res = new List<Opening>();
            centre = pos;
            pieces = 0;
            if (ZDOMan.instance == null || ZNetScene.instance == null) return res;
            Names();
            // The sector radius grows with range in 64 m steps, kept within 1..3. Examples: 30 m
            // gives 1, 96 m gives 2, 160 m gives 3.
            int half = Mathf.Clamp(Mathf.CeilToInt(range / 64f), 1, 3);
            var sectors = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), new SimulationDistance(half, 0, true), sectors, null);
            Vector3 sum = Vector3.zero;
            float r2 = range * range;
            float gw = GateWidth, gwt = GateWeight;
            foreach (ZDO z in sectors)
            {
                if (z == null) continue;
                Vector3 p = z.GetPosition();
                float dx = p.x - pos.x, dz = p.z - pos.z;
                // Flat distance only: a piece high above or below still counts.
                if (dx * dx + dz * dz > r2) continue;
                Info info = InfoOf(z.GetPrefab());
                // A piece without a creator is neither counted nor part of the centre.
                if (!info.Piece || z.GetLong(ZDOVars.s_creator, 0L) == 0L) continue;
                pieces++;
                sum += p;
                // World position of the opening's middle: the ZDO position plus its rotated local
                // centre.
                if (info.Opening) res.Add(new Opening { Pos = p + z.GetRotation() * info.LocalCenter, Width = info.Width, Name = info.Name, Weight = info.Width > gw ? gwt : 1f });
            }
            // Average over every counted piece, openings included. With no pieces it stays at pos.
            if (pieces > 0) centre = sum / pieces;
            return res;
        }

        // bearing 0..360 from 'from' to 'to' (dir = (sin, cos))
        internal static float BearingTo(Vector3 from, Vector3 to) { return Mathf.Repeat(Mathf.Atan2(to.x - from.x, to.z - from.z) * Mathf.Rad2Deg, 360f); }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark in the log lines.
        /// </summary>
        private static string N(float v, string f) { return v.ToString(f, CultureInfo.InvariantCulture); }

        // The blend. Returns true with the nudged bearing when the base has openings and the front_chance roll hits:
        // one opening is drawn by weight, and its bearing from the base centre (+-5 degrees) is used when 'landOk'
        // accepts it; otherwise the nearest of 'good' within 22.5 degrees. 'line' names the outcome either way
        internal static bool Pick(Vector3 pos, float range, Func<float, bool> landOk, List<float> good, out float bearing, out string line)
        {
            bearing = 0f;
            line = null;
            float chance = Chance;
            // No range means 96 m. Any range is then held to 20..160 m.
            if (range <= 0f) range = 96f;
            range = Mathf.Clamp(range, 20f, 160f);
            Vector3 centre;
            int pieces;
            List<Opening> ops = Scan(pos, range, out centre, out pieces);
            ops.RemoveAll(o => Utils.DistanceXZ(o.Pos, centre) < 1f);  // dead centre: no bearing to face
            // The opening check comes before the roll, so a base without openings counts as
            // NoOpenings even at chance 1. The probe relies on this.
            if (ops.Count == 0)
            {
                NoOpenings++;
                line = "random bearing (no doors / gates / drawbridges among " + pieces + " player-built pieces within " + N(range, "0") + " m)";
                return false;
            }
            // At chance 0 this is always true, so the bearing is always random.
            if (UnityEngine.Random.value >= chance)
            {
                RandomRolls++;
                line = "random bearing (the " + N((1f - chance) * 100f, "0") + "% roll; " + ops.Count + " opening(s) in the base)";
                return false;
            }
            // weighted draw: every opening at least 1, every entrance (gate_weight) more
            float total = 0f;
            foreach (Opening o in ops) total += o.Weight;
            // Cumulative draw. Example: weights 1 and 3 (total 4): r up to 1 takes the first
            // opening, r above 1 the second.
            float r = UnityEngine.Random.value * total;
            // Default to the last opening in case rounding leaves r a hair above 0 after the loop.
            Opening op = ops[ops.Count - 1];
            foreach (Opening o in ops) { r -= o.Weight; if (r <= 0f) { op = o; break; } }
            float ob = BearingTo(centre, op.Pos);
            string what = op.Name + " (" + N(op.Width, "0.0") + " m wide, weight " + N(op.Weight, "0.#") + " of " + N(total, "0.#") + ", " + ops.Count + " opening(s), " + pieces + " pieces)";
            // A null landOk accepts every side.
            if (landOk == null || landOk(ob))
            {
                // The jitter applies only on a direct hit. A land fallback uses the side's exact
                // bearing.
                bearing = Mathf.Repeat(ob + UnityEngine.Random.Range(-5f, 5f), 360f);
                FrontPicks++;
                line = "front: " + what + " at bearing " + N(ob, "0") + " deg from the base centre";
                return true;
            }
            // the opening's side is not land: closest land side (within 22.5 deg), else the random bearing
            float bestSide = -1f, bestDiff = 999f;
            if (good != null)
                foreach (float g in good)
                {
                    // DeltaAngle wraps around. Example: g 350 and ob 10 are 20 degrees apart.
                    float gd = Mathf.Abs(Mathf.DeltaAngle(g, ob));
                    // Strict < keeps the first of equally close sides.
                    if (gd <= 22.5f && gd < bestDiff) { bestDiff = gd; bestSide = g; }
                }
            // -1 marks no match, so entries of 'good' must be 0..360. A negative entry would look
            // like no match.
            if (bestSide >= 0f)
            {
                bearing = bestSide;
                FrontPicks++;
                line = "front (nearest land side, " + N(bestDiff, "0") + " deg off): " + what + " at bearing " + N(ob, "0") + " deg";
                return true;
            }
            WaterFallbacks++;
            line = "random bearing (the front opening " + what + " faces water at bearing " + N(ob, "0") + " deg)";
            return false;
        }

        internal static void Log(string line)
        {
            // LastLine is kept even when quiet, so the probe can quote the last outcome.
            LastLine = line;
            if (TestQuiet) return;
            CalvaTec.QualityOfLifePlugin.Log.LogInfo("Raid bearing: " + line + " ([raid_ai] front_chance " + N(Chance, "0.00") + ")");
        }

        // ---- live probe with a real base: eight half walls, a wooden door and a gate as owned pieces around a point
        // 20 m ahead of the player. Checks the scan, front_chance 0 (random bearings), front_chance 0.75 (about 75%
        // near an opening, the wider gate more often) and a base with no openings (random bearing even at chance 1)
        internal static IEnumerator RunFront(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            var p = Player.m_localPlayer;
            if (p == null || ZNetScene.instance == null || ZoneSystem.instance == null || !RaidCircle.IsServer())
            {
                skip("raidfront", "needs a local world (host = server) with a player");
                yield break;
            }
            Vector3 from0 = p.transform.position;
            Vector3 dir = p.transform.forward; dir.y = 0f;
            // Looking straight up or down leaves almost no flat direction, so +z is used instead.
            dir = dir.sqrMagnitude < 0.01f ? Vector3.forward : dir.normalized;
            float yaw = Quaternion.LookRotation(dir).eulerAngles.y;
            // The door sits at +90 and the gate at +225, 135 degrees apart, so their 15-degree
            // windows never overlap. Each falls between two walls at 22.5 + 45b.
            float doorYaw = Mathf.Repeat(yaw + 90f, 360f);
            float gateYaw = Mathf.Repeat(yaw + 225f, 360f);
            var made = new List<GameObject>();
            GameObject door = null, gate = null;
            try
            {
                long pid = p.GetPlayerID();
                Vector3 center = from0 + dir * 20f;
                // the base: eight half walls (wall b is centred at bearing yaw + 45b + 22.5) around the two openings
                for (int b = 0; b < 8; b++)
                {
                    float by = yaw + b * 45f + 22.5f;
                    Vector3 off = Quaternion.Euler(0f, by, 0f) * Vector3.forward;
                    GameObject w = Place("wood_wall_half", center + off * 7f, by, pid);
                    if (w != null) made.Add(w);
                }
                door = Place("wood_door", center + Quaternion.Euler(0f, doorYaw, 0f) * Vector3.forward * 7f, doorYaw + 90f, pid);
                gate = Place("wood_gate", center + Quaternion.Euler(0f, gateYaw, 0f) * Vector3.forward * 7f, gateYaw + 90f, pid);
                if (door == null || gate == null || made.Count < 8)
                {
                    skip("raidfront", "wood_door / wood_gate / wood_wall_half prefab missing");
                    yield break;
                }
                made.Add(door); made.Add(gate);
                // Wait two frames before scanning the newly placed pieces.
                yield return null;
                yield return null;
                List<Opening> scan = Scan(center, 30f, out Vector3 realCenter, out int realPieces);
                var got = new StringBuilder();
                foreach (Opening o in scan)
                    got.Append((got.Length > 0 ? ", " : "") + o.Name + " " + N(o.Width, "0.0") + " m (weight " + N(o.Weight, "0.#") + ", bearing " + N(BearingTo(realCenter, o.Pos), "0") + ")");
                log("raidfront: test base " + realPieces + " player-built pieces, centre " + N(Utils.DistanceXZ(realCenter, center), "0.0") + " m from the ring's middle; openings: " + got);
                // 10 = the eight walls, the door and the gate.
                check("raidfront: the scan finds the door and the gate (Door components) and the 10 player-built pieces", scan.Count >= 2 && realPieces >= 10, scan.Count + " opening(s), " + realPieces + " pieces");
                float doorW = 0f, gateW = 0f;
                foreach (Opening o in scan) { if (o.Name == "wood_door") doorW = o.Width; if (o.Name == "wood_gate") gateW = o.Width; }
                float doorB = BearingTo(realCenter, door.transform.position), gateB = BearingTo(realCenter, gate.transform.position);
                bool doorLand = RaidFront.Land(center, doorB);
                bool gateLand = RaidFront.Land(center, gateB);
                if (!doorLand || !gateLand)
                    log("INFO raidfront: the land test at this spot - door side land " + doorLand + ", gate side land " + gateLand + " (the bearing counts below use the real land test)");
                // Quiet, so the 800 picks below do not flood the log.
                TestQuiet = true;
                int apis = 400;
                TestChance = 0f;
                int zOld = 0, zNew = 0;
                for (int i = 0; i < apis; i++)
                {
                    float ang = RaidAI.PickBearing(center, 30f);
                    // Two windows of 30 degrees each cover 60/360, about 17% of random bearings.
                    // That is why the threshold is 35%.
                    if (Mathf.Abs(Mathf.DeltaAngle(ang, doorB)) <= 15f) zOld++;
                    if (Mathf.Abs(Mathf.DeltaAngle(ang, gateB)) <= 15f) zNew++;
                }
                float zPct = (float)(zOld + zNew) / apis;
                check("raidfront: fail-first - front_chance 0 = random bearings (few within 15 deg of an opening)", zPct < 0.35f, N(zPct * 100f, "0") + "% near an opening (door " + zOld + ", gate " + zNew + " of " + apis + "); last line: " + LastLine);
                TestChance = 0.75f;
                int oldHits = 0, newHits = 0, frontNow = FrontPicks;
                for (int i = 0; i < apis; i++)
                {
                    float ang = RaidAI.PickBearing(center, 30f);
                    if (Mathf.Abs(Mathf.DeltaAngle(ang, doorB)) <= 15f) oldHits++;
                    if (Mathf.Abs(Mathf.DeltaAngle(ang, gateB)) <= 15f) newHits++;
                }
                float pct = (float)(oldHits + newHits) / apis;
                if (!doorLand || !gateLand)
                    skip("raidfront: 75% from the front", "one opening's side is water here - the land fallback decides (see INFO above)");
                else
                {
                    // Expected hits are about 75% front picks plus about 17% of the remaining 25%,
                    // roughly 79%. The 60..92% band allows for the 400-pick noise.
                    check("raidfront: front_chance 0.75 - about 75% of raids come from the side of an opening", pct > 0.6f && pct < 0.92f, N(pct * 100f, "0") + "% near an opening (door " + oldHits + ", gate " + newHits + " of " + apis + "), front picks " + (FrontPicks - frontNow));
                    if (gateW > GateWidth && doorW <= GateWidth)
                        check("raidfront: bigger openings more likely - the gate (" + N(gateW, "0.0") + " m) side about " + N(GateWeight, "0") + "x the door (" + N(doorW, "0.0") + " m) side", newHits > oldHits * 1.8f, "gate " + newHits + ", door " + oldHits);
                    else
                        log("INFO raidfront: wood_gate measures " + N(gateW, "0.0") + " m, wood_door " + N(doorW, "0.0") + " m (gate_width " + N(GateWidth, "0.0") + ") - the size weight is not compared here");
                }
                // no opening -> Pick falls through to the random bearing (removes the door and gate, the walls stay)
                Kill(door); Kill(gate);
                // Out of 'made' and nulled, so the finally block does not remove them a second
                // time.
                made.Remove(door); made.Remove(gate);
                door = null; gate = null;
                yield return null;
                yield return null;
                TestChance = 1f;
                int noopen = NoOpenings;
                RaidAI.PickBearing(center, 30f);
                // NoOpenings rises by exactly one only if this pick took the no-opening branch.
                check("raidfront: a base with no doors / gates = today's random bearing (even at front_chance 1)", NoOpenings == noopen + 1, "line: " + LastLine);
            }
            finally
            {
                // Restores the config chance and the log lines even when a step throws.
                TestChance = -1f;
                TestQuiet = false;
                Kill(door); Kill(gate);
                foreach (GameObject w in made) Kill(w);
            }
        }

        private static void Kill(GameObject go) { RaidCircle.Kill(go); }

        private static GameObject Place(string prefab, Vector3 at, float yaw, long creator)
        {
            GameObject pf = ZNetScene.instance.GetPrefab(prefab);
            if (pf == null) return null;
            // Set on the ground height so the pieces stand on the terrain.
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            GameObject go = UnityEngine.Object.Instantiate(pf, at, Quaternion.Euler(0f, yaw, 0f));
            ZNetView nv = go.GetComponent<ZNetView>();
            // The creator must be set for Scan to count the piece.
            if (nv != null && nv.IsValid()) nv.GetZDO().Set(ZDOVars.s_creator, creator);  // owned piece
            return go;
        }

        // Probes at 40, 60 and 80 m along the bearing: water or ocean biome = not land. No generator = land
        internal static bool Land(Vector3 pos, float a)
        {
            var wg = WorldGenerator.instance;
            var zs = ZoneSystem.instance;
            if (wg == null || zs == null) return true;
            Vector3 d = Quaternion.Euler(0f, a, 0f) * Vector3.forward;
            for (float dist = 40f; dist <= 80f; dist += 20f)
            {
                Vector3 p = pos + d * dist;
                // The 0.5 m margin counts ground just above the water level as water.
                if (wg.GetHeight(p.x, p.z) < zs.m_waterLevel + 0.5f || wg.GetBiome(p) == Heightmap.Biome.Ocean) return false;
            }
            return true;
        }
    }
}
