/*
 * Exercises drop rolls, hearth damage, plant growth and ladder geometry for the tests, and formats
 * what they find into log text. DropsExact builds an inactive throwaway CharacterDrop with one
 * Boar drop. For each chance it runs 400 seeded rolls with TestBypass set (the vanilla result) and
 * 400 with the same seed without it. It passes only if every roll and the final pseudo counter
 * agree. DumpHearth and HearthDamageObserver report hearth colliders and the hits recorded into
 * s_hearthHits; the Look helpers set up plants and judge measured growth; the Ld helpers measure
 * rungs, spans and snap points and build a ladder stretched 1.5 times.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SelvaVo
{
    /// <summary>
    /// Automated regression tests: offline self-checks against the game's live prefabs, and helpers for the
    /// in-game integration tests.
    /// </summary>
    internal static partial class AutoTest
    {
        /// <summary>
        /// With noPseudo true, every chance is expected to be a plain roll that writes no counter
        /// key; otherwise chances up to 0.3 are expected to use the game's pseudo counter.
        /// </summary>
        static void DropsExact(string name, bool noPseudo)
        {
            // Run all the iterations and compare at the end: this test's pass/fail is whether every call agrees,
            // so it must not stop at the first disagreement.
            GameObject scratch = null;
            // The global random state is saved here and put back in the finally block, so the
            // seeded rolls below leave later game rolls as they would have been.
            UnityEngine.Random.State savedState = UnityEngine.Random.state;
            try
            {
                // The reflected field must be a Dictionary<int,int> and the very object reached
                // through CharacterDrop.s_pseudoCounter, or the counter checks below would look at
                // a different dictionary than the one the rolls use.
                var f = AccessTools.Field(typeof(CharacterDrop), "s_pseudoCounter");
                object fieldBefore = f != null ? f.GetValue(null) : null;
                Check(name + ": pseudo counter is the game's own",
                    f != null && f.FieldType == typeof(Dictionary<int, int>)
                    && ReferenceEquals(fieldBefore, CharacterDrop.s_pseudoCounter),
                    "CharacterDrop.s_pseudoCounter " + (f == null ? "not found" : "is Dictionary<int,int> " + (f.FieldType == typeof(Dictionary<int, int>)) + ", same object DropRates writes " + ReferenceEquals(fieldBefore, CharacterDrop.s_pseudoCounter)));
                // Only the prefab and its name are used: the name feeds PseudoKey, and the drop
                // list just needs a real item.
                var prefab = ZNetScene.instance.GetPrefab("Boar");
                if (prefab == null) { Fail(name + " exact", "no Boar prefab"); return; }

                scratch = new GameObject("ZalneNexDropsScratch");
                scratch.SetActive(false);   // Awake/Start must not run: this is a throwaway, not a creature
                var cd = scratch.AddComponent<CharacterDrop>();
                // A Character is added only when GetComponent finds none, so the scratch object
                // never carries two.
                var ch = scratch.GetComponent<Character>();
                if (ch == null) ch = scratch.AddComponent<Character>();
                var nview = scratch.AddComponent<ZNetView>();
                // Awake does not run on the inactive object, so the view is wired into Character
                // by reflection; without the field the test cannot run and fails at once.
                var fNview = AccessTools.Field(typeof(Character), "m_nview");
                if (fNview == null) { Fail(name + " exact", "Character.m_nview not found"); return; }
                fNview.SetValue(ch, nview);

                // With amount fixed at 1 and no scaling or level multiplier, each roll yields
                // either an empty list or one item, so a roll reduces to one bool.
                var drop = new CharacterDrop.Drop { m_prefab = prefab, m_amountMin = 1, m_amountMax = 1,
                                                    m_dontScale = true, m_levelMultiplier = false };
                cd.m_drops = new List<CharacterDrop.Drop> { drop };

                // Chances 0.02 to 0.3 fall under the pseudo-random expectation at pseudoRolling
                // below; 0.6 is always expected as a plain roll.
                foreach (var chance in new float[] { 0.02f, 0.05f, 0.1f, 0.2f, 0.3f, 0.6f })
                {
                    drop.m_chance = chance;
                    int key = CalvaTec.CharacterDrop_DropRates.PseudoKey(prefab.name, chance);
                    int hadBefore;
                    // Whatever entry the game already had for this key is remembered and written
                    // back after both loops.
                    bool present = CharacterDrop.s_pseudoCounter.TryGetValue(key, out hadBefore);
                    // Each chance gets its own seed, e.g. 0.05 gives 7919 + 50 = 7969 and 0.3
                    // gives 7919 + 300 = 8219.
                    int seed = 7919 + (int)(chance * 1000f);

                    // The two modes run in separate loops over the same seed, with the counter cleared before each and
                    // restored afterwards, so a mismatch is attributable to one mode.
                    var vanilla = new bool[400];
                    var ours = new bool[400];
                    string exception = null;
                    // Both loops must start with no entry for this key, or a leftover count would
                    // shift the first pseudo roll.
                    CharacterDrop.s_pseudoCounter.Remove(key);

                    // Snapshot of the counter's keys, so any key a side writes can be told apart from what was already there.
                    var before = new Dictionary<int, bool>();
                    foreach (int k in CharacterDrop.s_pseudoCounter.Keys) before[k] = true;

                    // The first loop runs with TestBypass set and is the reference; the bypass is
                    // cleared in a finally so a throw cannot leave it on.
                    UnityEngine.Random.InitState(seed);
                    CalvaTec.CharacterDrop_DropRates.TestBypass = true;
                    try
                    {
                        // DropsOnce reports a thrown exception through its out parameter; the loop
                        // stops at the first one and the chance is failed below.
                        for (int i = 0; i < 400 && exception == null; i++)
                        {
                            var l = DropsOnce(cd, out exception);
                            vanilla[i] = l != null && l.Count > 0;
                        }
                    }
                    finally { CalvaTec.CharacterDrop_DropRates.TestBypass = false; }

                    // Keys absent from the snapshot were created by the vanilla loop; this is how
                    // the test sees which key the game actually used.
                    var writtenByVanilla = new List<int>();
                    foreach (int k in CharacterDrop.s_pseudoCounter.Keys)
                        if (!before.ContainsKey(k)) writtenByVanilla.Add(k);

                    int vanillaCounter;
                    bool vanillaHas = CharacterDrop.s_pseudoCounter.TryGetValue(key, out vanillaCounter);
                    CharacterDrop.s_pseudoCounter.Remove(key);   // the second loop must start from the first one's state
                    UnityEngine.Random.InitState(seed);          // the same draw, nothing earlier
                    for (int i = 0; i < 400 && exception == null; i++)
                    {
                        var l = DropsOnce(cd, out exception);
                        ours[i] = l != null && l.Count > 0;
                    }
                    int oursCounter;
                    bool oursHas = CharacterDrop.s_pseudoCounter.TryGetValue(key, out oursCounter);

                    // Put the game's own entry back, or remove the key if there was none, before
                    // any result is judged.
                    if (present) CharacterDrop.s_pseudoCounter[key] = hadBefore;
                    else CharacterDrop.s_pseudoCounter.Remove(key);

                    // An exception from either loop fails this chance without comparing, and the
                    // loop goes on to the next chance.
                    if (exception != null)
                    {
                        Fail(name + " exact chance " + N(chance, "0.##"), "GenerateDropList threw: " + exception);
                        continue;
                    }

                    int same = 0, vanillaDrops = 0, ourDrops = 0;
                    for (int i = 0; i < 400; i++)
                    {
                        if (vanilla[i] == ours[i]) same++;
                        if (vanilla[i]) vanillaDrops++;
                        if (ours[i]) ourDrops++;
                    }

                    // For a pseudo roll, vanilla must have created exactly one new key equal to
                    // PseudoKey and still hold it; for a plain roll it must have created none.
                    // This proves PseudoKey matches the key the game writes.
                    bool pseudoRolling = chance <= 0.3f && !noPseudo;
                    bool vanillaDemonstrably = pseudoRolling
                        ? writtenByVanilla.Count == 1 && writtenByVanilla[0] == key && vanillaHas
                        : writtenByVanilla.Count == 0 && !vanillaHas;
                    // Passing needs all 400 rolls equal, the same presence and value of the final
                    // counter in both modes, and the vanilla key proof.
                    Check(name + " exact chance " + N(chance, "0.##"),
                        same == 400 && vanillaHas == oursHas && vanillaCounter == oursCounter && vanillaDemonstrably,
                        "same result on " + same + "/" + 400 + " calls (vanilla " + vanillaDrops + " drops, ours " + ourDrops + "), final counter vanilla " +
                        (vanillaHas ? vanillaCounter.ToString() : "none") + " / ours " + (oursHas ? oursCounter.ToString() : "none") +
                        ", new keys " + writtenByVanilla.Count +
                        (writtenByVanilla.Count == 1 ? " (" + writtenByVanilla[0] + " vs PseudoKey " + key + ")" : "") +
                        (pseudoRolling ? " [pseudo-random]" : " [plain roll]"));
                }
            }
            catch (Exception x) { Fail(name + " exact", x.GetType().Name + ": " + x.Message); }
            finally
            {
                // Never leave the bypass on or the random state changed, even when a roll or the assertions throw half way.
                CalvaTec.CharacterDrop_DropRates.TestBypass = false;
                UnityEngine.Random.state = savedState;
                // The scratch object is destroyed here on every path, including the early returns
                // above.
                if (scratch != null) UnityEngine.Object.Destroy(scratch);
            }
        }

        /// <summary>
        /// Builds the hierarchy path from the root down, e.g. a transform "Fire" under "Hearth"
        /// under "Root" gives "Root/Hearth/Fire".
        /// </summary>
        static string PathOf(Transform t)
        {
            string p = t.name;
            while (t.parent != null) { t = t.parent; p = t.name + "/" + p; }
            return p;
        }

        /// <summary>
        /// The sphere's world radius uses the largest lossy scale axis; the box is scaled per axis;
        /// the capsule gets no world size and any other collider type only its bounds.
        /// </summary>
        static string ColliderText(Collider c)
        {
            if (c == null) return "no collider";
            string size;
            var s = c as SphereCollider; var b = c as BoxCollider; var cap = c as CapsuleCollider;
            var lossy = c.transform.lossyScale;
            if (s != null) size = "radius " + N(s.radius, "0.###") +
                " (world ~" + N(s.radius * Mathf.Max(lossy.x, Mathf.Max(lossy.y, lossy.z)), "0.###") + " m)";
            else if (b != null) size = "size " + b.size.ToString("F3") + " (world " + Vector3.Scale(b.size, lossy).ToString("F3") + ")";
            else if (cap != null) size = "radius " + N(cap.radius, "0.###") + " height " + N(cap.height, "0.###");
            else size = "";
            return c.GetType().Name + " " + size + ", trigger " + c.isTrigger + ", enabled " + c.enabled +
                ", world bounds centre " + c.bounds.center.ToString("F2") + " size " + c.bounds.size.ToString("F2");
        }

        /// <summary>
        /// Lists only public instance fields of bool, float, int, string, enum, HitData.DamageTypes
        /// or Collider type; other fields are left out. Invariant culture keeps decimals with a
        /// point.
        /// </summary>
        static string FieldsText(object o)
        {
            var parts = new List<string>();
            foreach (var f in o.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                var t = f.FieldType;
                object v = f.GetValue(o);
                if (t == typeof(bool) || t == typeof(float) || t == typeof(int) || t == typeof(string) || t.IsEnum)
                    parts.Add(f.Name + "=" + Convert.ToString(v, CultureInfo.InvariantCulture));
                else if (t == typeof(HitData.DamageTypes))
                {
                    var d = (HitData.DamageTypes)v;
                    parts.Add(f.Name + "={blunt " + d.m_blunt + ", slash " + d.m_slash + ", pierce " + d.m_pierce +
                        ", chop " + d.m_chop + ", pickaxe " + d.m_pickaxe + ", fire " + d.m_fire + ", frost " + d.m_frost +
                        ", lightning " + d.m_lightning + ", poison " + d.m_poison + ", spirit " + d.m_spirit + "}");
                }
                else if (typeof(Collider).IsAssignableFrom(t))
                    parts.Add(f.Name + "=" + (v != null ? ColliderText((Collider)v) : "null"));
            }
            return string.Join(", ", parts.ToArray());
        }

        // Logs every Aoe and EffectArea under a hearth with its collider, and which Aoe colliders are shared with or
        // overlap an EffectArea.
        static void DumpHearth(UnityEngine.GameObject root, string what)
        {
            // Both searches include inactive children, so disabled parts still appear in the dump.
            var aoes = root.GetComponentsInChildren<Aoe>(true);
            var ares = root.GetComponentsInChildren<EffectArea>(true);
            Log("hearthdump " + what + ": " + aoes.Length + " Aoe, " + ares.Length + " EffectArea, WearNTear " + (root.GetComponent<WearNTear>() != null) + ", Fireplace " + (root.GetComponent<Fireplace>() != null));
            foreach (var ar in ares)
            {
                var c = ar.GetComponent<Collider>();
                Log("hearthdump " + what + " EffectArea at " + PathOf(ar.transform) + " active " + ar.gameObject.activeInHierarchy + ": type " + ar.m_type + ", " + FieldsText(ar) + "; collider " + ColliderText(c));
            }
            foreach (var aoe in aoes)
            {
                var c = aoe.GetComponent<Collider>();
                var sameAsEffectArea = aoe.GetComponent<EffectArea>();
                bool sharesWithEffectArea = false;
                var overlapping = new List<string>();
                foreach (var ar in ares)
                {
                    var ac = ar.GetComponent<Collider>();
                    // Sharing means the very same collider instance; overlap compares world
                    // axis-aligned bounds, which is coarser than the collider shapes.
                    if (ac != null && c != null && ac == c) sharesWithEffectArea = true;
                    if (ac != null && c != null && ac.bounds.Intersects(c.bounds)) overlapping.Add(ar.m_type.ToString());
                }
                Log("hearthdump " + what + " Aoe at " + PathOf(aoe.transform) + " active " + aoe.gameObject.activeInHierarchy + " enabled " + aoe.enabled +
                    ": " + FieldsText(aoe) + "; own collider " + ColliderText(c) +
                    "; EffectArea on the same object " + (sameAsEffectArea != null) +
                    ", shares a collider with an EffectArea " + sharesWithEffectArea +
                    ", its collider bounds overlap EffectArea(s): " + (overlapping.Count > 0 ? string.Join(", ", overlapping.ToArray()) : "none"));
            }
        }

        /// <summary>
        /// Records hits on s_hearthWatched or any object under it into s_hearthHits, up to 60
        /// lines; it catches and drops every exception, so a formatting failure never escapes into
        /// the damage call.
        /// </summary>
        static void HearthDamageObserver(WearNTear __instance, HitData hit)
        {
            try
            {
                if (s_hearthWatched == null || __instance == null || hit == null) return;
                // Hits on objects outside the watched hearth's hierarchy are ignored.
                if (!__instance.transform.IsChildOf(s_hearthWatched.transform) && __instance.gameObject != s_hearthWatched) return;
                var attacker = hit.GetAttacker();
                if (s_hearthHits.Count < 60)   // enough to see every distinct source; a long fire doesn't need 4000 lines of proof
                    s_hearthHits.Add("t " + N(Time.time, "0.00") + ": total " + N(hit.GetTotalDamage(), "0.##") +
                        " (fire " + N(hit.m_damage.m_fire, "0.##") + ", blunt " + N(hit.m_damage.m_blunt, "0.##") +
                        ", slash " + N(hit.m_damage.m_slash, "0.##") + ", chop " + N(hit.m_damage.m_chop, "0.##") +
                        "), type " + hit.m_hitType + ", attacker " + (attacker != null ? attacker.gameObject.name : "none") +
                        ", point " + hit.m_point.ToString("F2") + ", collider " + (hit.m_hitCollider != null ? PathOf(hit.m_hitCollider.transform) : "null") +
                        ", tool tier " + hit.m_toolTier);
            }
            catch (Exception) { }
        }

        static IEnumerator VanillaGrowthTest(string prefab)
        {
            // Retired in 3.3.1: the per-player plant speeds were removed, so there is no local preview left to measure
            // here. Kept as a labelled no-op so the command still answers with a recorded Skip.
            Skip("vanillagrowth", "retired in 3.3.1 (per-player plant speeds removed) - run cropswitch instead");
            yield break;
        }

        /// <summary>
        /// Invariant culture, so a string value is parsed with a decimal point whatever the machine
        /// locale.
        /// </summary>
        static double Dbl(object o) { return Convert.ToDouble(o, CultureInfo.InvariantCulture); }
        static double LookNow() { return ZNet.instance.GetTimeSeconds(); }
        /// <summary>
        /// Seconds since the plant time stored in the ZDO; when none is stored the default is the
        /// current time, so the result is 0.
        /// </summary>
        static double LookRaw(ZNetView nv) { return (ZNet.instance.GetTime() - new DateTime(nv.GetZDO().GetLong(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks))).TotalSeconds; }
        /// <summary>
        /// Calls the given method on the plant with no arguments and converts what it returns to
        /// double.
        /// </summary>
        static double LookTsp(MethodInfo plantTime, Plant pl) { return Dbl(plantTime.Invoke(pl, null)); }
        /// <summary>
        /// Fails when the ON value is not neutral; skips when OFF was already neutral, since then
        /// ON being neutral proves nothing; passes otherwise.
        /// </summary>
        static void LookNeutral(string label, bool offAlreadyNeutral, bool onNeutral, string detail)
        {
            if (!onNeutral) { Fail(label, detail); return; }
            if (offAlreadyNeutral) { Skip(label, "ON value is the game's, but OFF already is this season - not proven: " + detail); return; }
            Pass(label, detail);
        }
        static void LookRate(string label, double advanced, double worldSeconds, double wantPerSecond, double otherPerSecond)
        {
            // E.g. 20 world seconds at 1.0/s wants 20, allowing max(0.5, 0.6) = 0.6; the other
            // mode at 0.5/s would give 10, more than 1 away, so the two are distinguishable. Under
            // 10 world seconds always fails.
            double wantAdvanced = worldSeconds * wantPerSecond, otherAdvanced = worldSeconds * otherPerSecond;
            Check(label, worldSeconds >= 10.0 && Math.Abs(advanced - wantAdvanced) < Math.Max(0.5, 0.03 * Math.Abs(wantAdvanced)) && Math.Abs(otherAdvanced - wantAdvanced) > 1.0,
                "advanced " + N((float)advanced, "0.000") + " growing s in " + N((float)worldSeconds, "0.00") + " world s; want " +
                N((float)wantAdvanced, "0.000") + " (the other mode would give " + N((float)otherAdvanced, "0.000") + ")");
        }

        static GameObject LookSpawn(string prefab, Vector3 at, List<GameObject> junk)
        {
            // Returns null without a scene or prefab, and then nothing is added to junk.
            var p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (p == null) return null;
            var go = UnityEngine.Object.Instantiate(p, at, Quaternion.identity);
            junk.Add(go);
            return go;
        }

        /// <summary>
        /// Returns null unless the object has a Plant and a valid ZNetView; only then is the
        /// plant's ZDO set up, stamped and registered.
        /// </summary>
        static Plant LookPlant(GameObject go, long plantedTicks)
        {
            var pl = go != null ? go.GetComponent<Plant>() : null;
            var nv = go != null ? go.GetComponent<ZNetView>() : null;
            if (pl == null || nv == null || !nv.IsValid()) return null;
            CsArmour(go);
            pl.m_growTime = 1e9f; pl.m_growTimeMax = 1e9f;      // never ripen mid-test
            nv.GetZDO().Set(ZDOVars.s_creator, 7777777L);       // the season settings need someone to own the plant
            nv.GetZDO().Set(ZDOVars.s_plantTime, plantedTicks);  // a fresh clock per test
            CalvaTec.BiomeGrowth.StampForTest(nv, true);
            CalvaTec.SeasonExempt.Register(pl);
            return pl;
        }

        /// <summary>
        /// One entry per requirement with an item, e.g. "Wood 4" or "Stone 2 (no refund)"; null
        /// entries and entries without an item are skipped.
        /// </summary>
        static string CostText(Piece.Requirement[] reqs)
        {
            if (reqs == null || reqs.Length == 0) return "(none)";
            var parts = new List<string>();
            foreach (var r in reqs)
                if (r != null && r.m_resItem != null)
                    parts.Add(r.m_resItem.gameObject.name + " " + r.m_amount + (r.m_recover ? "" : " (no refund)"));
            return string.Join(", ", parts.ToArray());
        }

        /// <summary>
        /// Searches every Ladder in the scene and keeps those whose prefab name matches and that
        /// lie strictly closer than r.
        /// </summary>
        static List<Ladder> SixesNear(Vector3 at, float r)
        {
            var outList = new List<Ladder>();
            foreach (var l in UnityEngine.Object.FindObjectsOfType<Ladder>())
            {
                if (l != null && Utils.GetPrefabName(l.gameObject) == "ladder_wood_6m_dh" && UnityEngine.Vector3.Distance(l.transform.position, at) < r) outList.Add(l);
            }
            return outList;
        }
        static string LdV(UnityEngine.Vector3 v) { return "(" + N(v.x, "0.00") + ", " + N(v.y, "0.00") + ", " + N(v.z, "0.00") + ")"; }
        static string LdList(List<float> l) { var s = new List<string>(); foreach (float v in l) s.Add(N(v, "0.000")); return "[" + string.Join(" ", s.ToArray()) + "]"; }
        /// <summary>
        /// Follows parents to the root, pointing each visited node at its grandparent on the way so
        /// later lookups take fewer steps.
        /// </summary>
        static int LdFind(int[] par, int a) { while (par[a] != a) { par[a] = par[par[a]]; a = par[a]; } return a; }

        // Union-find over the mesh's triangles: every connected block gets a bounding box, and a block that is wide
        // and thin is a rung.
        static List<float> LdRungs(GameObject go)
        {
            var outList = new List<float>();
            MeshFilter f = null;
            foreach (var x in go.GetComponentsInChildren<MeshFilter>()) { var d = x.GetComponent<MeshRenderer>(); if (x.sharedMesh != null && d != null && d.enabled) { f = x; break; } }
            if (f == null || !f.sharedMesh.isReadable) return outList;   // an unreadable mesh yields no rungs
            var vertsLocal = f.sharedMesh.vertices; var idxs = f.sharedMesh.triangles;
            var par = new int[vertsLocal.Length];
            for (int i = 0; i < vertsLocal.Length; i++) par[i] = i;
            // Each triangle joins its second and third vertex to its first.
            for (int t = 0; t + 2 < idxs.Length; t += 3)
                for (int s = 1; s <= 2; s++) { int x = LdFind(par, idxs[t]), y = LdFind(par, idxs[t + s]); if (x != y) par[x] = y; }
            var box = new Dictionary<int, Vector4>();   // x0,x1,y0,y1 over the mesh's OWN horizontal axis
            for (int i = 0; i < vertsLocal.Length; i++)
            {
                var w = go.transform.InverseTransformPoint(f.transform.TransformPoint(vertsLocal[i]));
                int c = LdFind(par, i);
                // Packed as x = min x, y = max x, z = min y, w = max y; a component's first vertex
                // starts its box.
                Vector4 b; if (!box.TryGetValue(c, out b)) b = new Vector4(w.x, w.x, w.y, w.y);
                box[c] = new Vector4(Mathf.Min(b.x, w.x), Mathf.Max(b.y, w.x), Mathf.Min(b.z, w.y), Mathf.Max(b.w, w.y));
            }
            foreach (var b in box.Values)
                if (b.y - b.x > 0.600f && b.w - b.z < 0.300f) outList.Add((b.z + b.w) * 0.5f);   // a rung is wide and thin; the rail is neither
            outList.Sort();
            return outList;
        }
        // The first five rungs must match the reference ladder's, and every gap between the eight rungs must match
        // the reference's gap at the same place in its four-step pattern.
        static bool LdPitchOk(List<float> r, List<float> r4)
        {
            // Any other count of rungs fails, so a missed or extra rung shows up here.
            if (r.Count != 8 || r4.Count != 5) return false;
            for (int k = 0; k < 5; k++) if (Math.Abs(r[k] - r4[k]) > 0.01f) return false;   // the ladder bottom is shared and never stretched
            // The gap pattern repeats every four rungs, e.g. j = 4 compares r[5] - r[4] with r4[1]
            // - r4[0], and j = 6 with r4[3] - r4[2].
            for (int j = 0; j < 7; j++) if (Math.Abs((r[j + 1] - r[j]) - (r4[j % 4 + 1] - r4[j % 4])) > 0.01f) return false;
            return true;
        }

        /// <summary>
        /// Joins the world bounds of enabled solid colliders, or of enabled mesh renderers, and
        /// returns their bottom and top relative to the root's height; both are NaN when nothing
        /// qualifies.
        /// </summary>
        static void LdSpan(GameObject go, bool colliders, out float lo, out float hi)
        {
            bool any = false; Bounds b = new Bounds();
            if (colliders)
                foreach (var c in go.GetComponentsInChildren<Collider>()) { if (!c.enabled || c.isTrigger) continue; if (!any) { b = c.bounds; any = true; } else b.Encapsulate(c.bounds); }
            else
                foreach (var r in go.GetComponentsInChildren<MeshRenderer>()) { if (!r.enabled) continue; if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds); }
            float y = go.transform.position.y;
            lo = any ? b.min.y - y : float.NaN;
            hi = any ? b.max.y - y : float.NaN;
        }

        /// <summary>
        /// Includes inactive children; positions are in root-local space and the root itself is
        /// never counted.
        /// </summary>
        static List<Vector3> LdSnaps(GameObject go)
        {
            var l = new List<Vector3>();
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
                if (t != go.transform && t.gameObject.CompareTag("snappoint")) l.Add(go.transform.InverseTransformPoint(t.position));
            return l;
        }

        // The four snap points expected on a ladder whose top sits at 'top': two at the top and two at the bottom (y = -1).
        static bool LdSnapsAre(List<Vector3> got, float top)
        {
            // Every wanted point needs some found point within 0.05 on each axis, and the counts
            // must be equal.
            Vector3[] want = { new Vector3(0f, top, 0f), new Vector3(-1f, top, 0f), new Vector3(0f, -1f, 0f), new Vector3(-1f, -1f, 0f) };
            if (got.Count != want.Length) return false;
            foreach (var w in want)
            {
                bool hit = false;
                foreach (var g in got) if (Math.Abs(g.x - w.x) <= 0.05f && Math.Abs(g.y - w.y) <= 0.05f && Math.Abs(g.z - w.z) <= 0.05f) { hit = true; break; }
                if (!hit) return false;
            }
            return true;
        }
        static string LdSnapText(List<Vector3> l) { var s = new List<string>(); foreach (var v in l) s.Add(LdV(v)); return string.Join(" ", s.ToArray()); }

        // A copy of a ladder stretched 1.5 times about the bottom of its geometry (y = -1), so the geometry's top,
        // the climb target and every snap point follow.
        static GameObject LdMake201(GameObject four, Vector3 at, List<GameObject> junk)
        {
            // The copy is recorded in junk before any change, so it is cleaned up even if the
            // stretch goes wrong.
            var go = UnityEngine.Object.Instantiate(four, at, Quaternion.identity);
            junk.Add(go);
            CsArmour(go);
            var root = go.transform;
            var scaled = new List<Transform>();
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
            {
                if (t == root) continue;
                // Only transforms carrying a mesh or collider are moved and stretched.
                if (t.GetComponent<MeshFilter>() == null && t.GetComponent<Collider>() == null) continue;
                bool below = false;
                for (var p = t.parent; p != null && p != root; p = p.parent) if (scaled.Contains(p)) { below = true; break; }
                if (below) continue;   // a child of an already-moved ancestor rides along with it
                var lp = root.InverseTransformPoint(t.position);
                // Maps height about y = -1: a part at 1 moves to -1 + 1.5 * 2 = 2, while a part at
                // -1 stays put.
                lp.y = -1f + 1.5f * (lp.y + 1f);
                t.position = root.TransformPoint(lp);
                var ls = t.localScale;
                ls.y *= 1.5f;
                t.localScale = ls;
                scaled.Add(t);
            }
            var l = go.GetComponent<Ladder>();
            var pts = new List<Transform>();
            // The climb target and snap points are moved by the same mapping but not scaled, so
            // they follow the stretched geometry.
            if (l != null && l.m_targetPos != null) pts.Add(l.m_targetPos);
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
                if (t.name == "_snappoint") pts.Add(t);
            foreach (var t in pts)
            {
                var lp = root.InverseTransformPoint(t.position);
                lp.y = -1f + 1.5f * (lp.y + 1f);
                t.position = root.TransformPoint(lp);
            }
            return go;
        }
        // Spawns a piece at a point local to root, turned like root, armoured and recorded for cleanup.
        static GameObject LdPiece(string prefab, Transform root, Vector3 local, List<GameObject> junk)
        {
            // Returns null when SpawnAt yields nothing, and only a spawned piece is recorded in
            // junk.
            var go = SpawnAt(prefab, root.TransformPoint(local));
            if (go == null) return null;
            go.transform.rotation = root.rotation;
            CsArmour(go);
            junk.Add(go);
            return go;
        }
    }
}
