/*
 * Runs a coroutine test of the crop switch on a local server with the Seasons mod active. It
 * checks crop growth with the switch OFF (the mod's own speeds) and ON (vanilla speed), then
 * covers rain banking, greenhouse roofs, pruning of the look-only interval history and winter.
 * Seasons is reached only through reflection handles taken at the start, and the expected rates
 * are worked out once and reused in every phase. Each phase records CsTsp readings, lets time
 * pass, and compares the growth against those rates. Spawned objects, global interval keys, the
 * debug weather and the Seasons override config are all collected so the finally block can undo
 * them, even after an early yield break.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using PrireTo;
using BiomeGrowth = CalvaTec.BiomeGrowth;
using Greenhouse = CalvaTec.Greenhouse;
using SeasonsLookOnly = CalvaTec.SeasonsLookOnly;
using Plant_GetHoverText_Speed = CalvaTec.Plant_GetHoverText_Speed;
using Plant_TimeSincePlanted_Rain = CalvaTec.Plant_TimeSincePlanted_Rain;
using Plant_HaveRoof_Greenhouse = CalvaTec.Plant_HaveRoof_Greenhouse;
using Seasons_PlantPerish_Crops = CalvaTec.Seasons_PlantPerish_Crops;

namespace SelvaVo
{
    internal static partial class AutoTest
    {
        // Crop switch test: compares crop growth with the switch OFF (our speeds) and ON
        // (vanilla speed) on a local server with Seasons active, then rain, greenhouse roofs,
        // pruning of the look-only history and winter.
        private static IEnumerator CropSwitch()
        {
            // The test spawns networked objects, reads prefabs from ZNetScene, sets ZoneSystem
            // global keys and samples WorldGenerator heights. Without a local player, or on a
            // client, it stops with a failure before changing anything.
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null || ZNetScene.instance == null || WorldGenerator.instance == null)
            {
                Fail("cropswitch", "needs a local/server world with player, ZNet, ZoneSystem, ZNetScene and WorldGenerator");
                yield break;
            }

            // Seasons types are looked up by name, so each lookup returns null when the mod is not
            // loaded. The nested Season enum uses the '+' separator. SeasonsLookOnly must also
            // report that its own reflection handles resolved.
            Type stateType = AccessTools.TypeByName("Seasons.SeasonState");
            Type seasonsType = AccessTools.TypeByName("Seasons.Seasons");
            Type seasonEnum = AccessTools.TypeByName("Seasons.Seasons+Season");
            if (stateType == null || seasonsType == null || seasonEnum == null || !SeasonsLookOnly.ReflectionReady())
            {
                Fail("cropswitch", "Seasons 1.10.4 is not loaded / its members changed");
                yield break;
            }

            // seasonState is a static field, read with a null target, and every later SeasonState
            // call passes it as the instance. Each AccessTools lookup can come back null, and one
            // combined check covers them all, so every Invoke below can rely on non-null handles.
            object seasonState = AccessTools.Field(seasonsType, "seasonState").GetValue(null);
            MethodInfo isActive = AccessTools.PropertyGetter(stateType, "IsActive");
            MethodInfo getCurrent = AccessTools.Method(stateType, "GetCurrentSeason", Type.EmptyTypes);
            MethodInfo growthMul = AccessTools.Method(stateType, "GetPlantsGrowthMultiplier", new Type[] { seasonEnum });
            MethodInfo secondsToGrow = AccessTools.Method(stateType, "GetSecondsToGrowPlant", new Type[] { typeof(Plant) });
            MethodInfo getSeasonStart = AccessTools.Method(stateType, "GetStartOfCurrentSeason", Type.EmptyTypes);
            MethodInfo getTotal = AccessTools.Method(stateType, "GetTotalSeconds", Type.EmptyTypes);
            MethodInfo haveRoof = AccessTools.Method(typeof(Plant), "HaveRoof", Type.EmptyTypes);
            FieldInfo statusField = AccessTools.Field(typeof(Plant), "m_status");
            if (seasonState == null || isActive == null || getCurrent == null || growthMul == null || secondsToGrow == null || getSeasonStart == null || getTotal == null || haveRoof == null || statusField == null)
            {
                Fail("cropswitch", "a required Seasons / Plant member is missing");
                yield break;
            }
            // IsActive is a static property getter, so it is invoked with a null target. A loaded
            // but inactive Seasons would make every season multiplier below meaningless.
            if (!(bool)isActive.Invoke(null, null))
            {
                Fail("cropswitch", "Seasons is loaded but not active");
                yield break;
            }

            // Both flags start false and are only set when Harmony reports the right patch. One
            // flag is for a postfix on Plant.HaveRoof declared by Plant_HaveRoof_Greenhouse. The
            // other is for a prefix declared by Seasons_PlantPerish_Crops on Seasons' own perish
            // postfix, which is a patch on a patch. If the patch info cannot be read, the error is
            // only logged and both Checks then fail, rather than the whole test stopping.
            bool greenhouseRegistered = false;
            bool perishRegistered = false;
            try
            {
                Patches roofPatches = Harmony.GetPatchInfo(haveRoof);
                if (roofPatches != null)
                {
                    foreach (Patch patch in roofPatches.Postfixes)
                    {
                        if (patch.PatchMethod.DeclaringType == typeof(Plant_HaveRoof_Greenhouse))
                        {
                            greenhouseRegistered = true;
                        }
                    }
                }
                Type perishPatchType = AccessTools.TypeByName("Seasons.SeasonStatePatches+Pickable_UpdateHealth_PlantsPerishInWinter");
                MethodInfo perishPostfix = perishPatchType != null ? AccessTools.Method(perishPatchType, "Postfix") : null;
                Patches perishPatches = perishPostfix != null ? Harmony.GetPatchInfo(perishPostfix) : null;
                if (perishPatches != null)
                {
                    foreach (Patch patch in perishPatches.Prefixes)
                    {
                        if (patch.PatchMethod.DeclaringType == typeof(Seasons_PlantPerish_Crops))
                        {
                            perishRegistered = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("INFO cropswitch: patch info unreadable: " + ex.Message);
            }
            Check("cropswitch: Plant_HaveRoof_Greenhouse registered", greenhouseRegistered, "Harmony postfix on Plant.HaveRoof from our class: " + greenhouseRegistered);
            Check("cropswitch: Seasons_PlantPerish_Crops registered", perishRegistered, "Harmony prefix on Seasons' plant winter-perish postfix: " + perishRegistered);

            // Every piece prefab is scanned. A piece counts as glass if its lowercased name
            // contains glass, crystal or window, or if any renderer, including inactive children
            // (the true argument), has a shared material whose name contains "glass". The inner
            // break stops at the first such material, and the outer break stops at the first such
            // renderer. The result is only logged: glass pieces absent from CropGreenhousePieces,
            // and listed names that no prefab in this game carries.
            List<string> missing = new List<string>();
            List<string> unlisted = new List<string>();
            HashSet<string> pieceNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab != null && prefab.GetComponent<Piece>() != null)
                {
                    pieceNames.Add(prefab.name);
                    string lower = prefab.name.ToLowerInvariant();
                    bool glass = lower.Contains("glass") || lower.Contains("crystal") || lower.Contains("window");
                    if (!glass)
                    {
                        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                        {
                            foreach (Material material in renderer.sharedMaterials)
                            {
                                if (material != null && material.name.ToLowerInvariant().Contains("glass"))
                                {
                                    glass = true;
                                    break;
                                }
                            }
                            if (glass)
                            {
                                break;
                            }
                        }
                    }
                    if (glass && !Balance.Current.CropGreenhousePieces.Contains(prefab.name))
                    {
                        unlisted.Add(prefab.name);
                    }
                }
            }
            foreach (string name in Balance.Current.CropGreenhousePieces)
            {
                if (!pieceNames.Contains(name))
                {
                    missing.Add(name);
                }
            }
            Log("INFO cropswitch: greenhouse_pieces " + Balance.Current.CropGreenhousePieces.Count + " listed; not a piece in this game: [" + string.Join(", ", missing.ToArray()) + "]; glass/crystal/window pieces NOT listed: [" + string.Join(", ", unlisted.ToArray()) + "]");

            // These locals are declared outside the try so the finally block can see them. The
            // four key strings stay null until a key is actually set, which lets the cleanup
            // remove only the keys this run created. overrideChanged guards the config restore,
            // because both entries stay null when the winter override is never applied.
            List<GameObject> spawned = new List<GameObject>();
            string oldEnv = EnvMan.instance != null ? EnvMan.instance.m_debugEnv : null;
            ConfigEntryBase overrideEntry = null;
            ConfigEntryBase seasonEntry = null;
            object oldOverride = null;
            object oldSeason = null;
            bool overrideChanged = false;
            long startMs = (long)Math.Round(LookNow() * 1000d);
            string keyI = null;
            string keyJ = null;
            string keyK = null;
            string keyL = null;
            try
            {
                // Each candidate pairs a Meadows point (spot[0]) with a Black Forest point
                // (spot[1]). The player is teleported 2 m above the generated terrain height. The
                // code then waits up to 30 s for the teleport to end and up to 30 more tries for
                // the forest zone to load. The first pair whose loaded heightmap agrees on both
                // biomes is kept, and after the loop meadows and forest hold that pair.
                var spots = CsSpotList(player.transform.position, 8);
                if (spots.Count == 0)
                {
                    Fail("cropswitch", "no Meadows spot next to Black Forest within 4 km");
                    yield break;
                }
                bool found = false;
                Vector3 meadows = Vector3.zero;
                Vector3 forest = Vector3.zero;
                foreach (Vector3[] spot in spots)
                {
                    meadows = spot[0];
                    forest = spot[1];
                    player.TeleportTo(new Vector3(meadows.x, WorldGenerator.instance.GetHeight(meadows.x, meadows.z) + 2f, meadows.z), player.transform.rotation, true);
                    yield return Rt(1f);
                    float waited = 0f;
                    while (player.IsTeleporting() && waited < 30f)
                    {
                        waited += 0.5f;
                        yield return Rt(0.5f);
                    }
                    yield return Rt(3f);
                    for (int tries = 0; tries < 30 && !ZoneSystem.instance.IsZoneLoaded(forest); tries++)
                    {
                        yield return Rt(1f);
                    }
                    Heightmap.Biome forestBiome = Heightmap.FindBiome(forest);
                    Heightmap.Biome meadowsBiome = Heightmap.FindBiome(meadows);
                    Log("INFO cropswitch: candidate Meadows " + meadows.ToString("F0") + " (heightmap " + meadowsBiome + "), Black Forest " + forest.ToString("F0") + " (heightmap " + forestBiome + ")");
                    if (ZoneSystem.instance.IsZoneLoaded(forest) && forestBiome == Heightmap.Biome.BlackForest && meadowsBiome == Heightmap.Biome.Meadows)
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    Fail("cropswitch", "none of " + spots.Count + " Meadows / Black Forest candidates checked out on the loaded heightmap");
                    yield break;
                }

                // Creatures within 80 m are removed now and again before the later timed phases,
                // so nothing interferes with the plants or the player while growth is measured.
                int removed = CsClearMonsters(meadows, 80f);
                if (removed > 0)
                {
                    Log("INFO cropswitch: removed " + removed + " creature(s) near the test spot");
                }
                // away is the horizontal unit vector from the forest point to the Meadows point,
                // so meadows - away * k steps k metres back toward the forest. side is the
                // horizontal perpendicular. For example, with forest (0,0,0) and meadows (10,0,0),
                // away is (1,0,0), meadows - away * 2 is (8,0,0), and Cross(up, away) gives side
                // (0,0,-1).
                Vector3 away = meadows - forest;
                away.y = 0f;
                away.Normalize();
                Vector3 side = Vector3.Cross(Vector3.up, away);

                // The switch is forced OFF and the weather forced Clear before any plant exists.
                // Rain would add banked growth to the OFF readings, so the test waits up to 60 s
                // for EnvMan.IsWet to clear and skips if it does not.
                if (!SeasonsLookOnly.ForceForTest(0))
                {
                    Fail("cropswitch", "could not force the switch OFF");
                    yield break;
                }
                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugEnv = "Clear";
                }
                for (int i = 0; i < 60 && EnvMan.IsWet(); i++)
                {
                    yield return Rt(1f);
                }
                if (EnvMan.IsWet())
                {
                    Skip("cropswitch", "still raining 60 s after forcing Clear weather");
                    yield break;
                }

                // seasonMul is the current season's multiplier. meanMul averages the multiplier
                // over every Season value, with Max(1, count) guarding the division. For example,
                // 1.2, 1.0, 0.8 and 0 give 0.75. The Fall and Winter values feed the winter
                // checks. seasonAge is measured in Seasons' own seconds from the start of the
                // current season.
                string season = getCurrent.Invoke(seasonState, null).ToString();
                float seasonMul = Convert.ToSingle(growthMul.Invoke(seasonState, new object[] { getCurrent.Invoke(seasonState, null) }), CultureInfo.InvariantCulture);
                double meanMul = 0d;
                int seasonCount = 0;
                foreach (object value in Enum.GetValues(seasonEnum))
                {
                    meanMul += Convert.ToSingle(growthMul.Invoke(seasonState, new object[] { value }), CultureInfo.InvariantCulture);
                    seasonCount++;
                }
                meanMul /= Math.Max(1, seasonCount);
                float fallMul = Convert.ToSingle(growthMul.Invoke(seasonState, new object[] { Enum.Parse(seasonEnum, "Fall") }), CultureInfo.InvariantCulture);
                float winterMul = Convert.ToSingle(growthMul.Invoke(seasonState, new object[] { Enum.Parse(seasonEnum, "Winter") }), CultureInfo.InvariantCulture);
                float vanillaSpeed = Balance.Current.CropVanillaGrowthSpeed;
                float offSpeed = Balance.Current.CropOffSpeed;
                double seasonAge = Dbl(getTotal.Invoke(seasonState, null)) - Dbl(getSeasonStart.Invoke(seasonState, null));
                Log("INFO cropswitch: season " + season + " (x" + N(seasonMul, "0.###") + ", " + N((float)seasonAge, "0") + " s in), Seasons mean x" + N((float)meanMul, "0.###") + ", vanilla_growth_speed " + N(vanillaSpeed, "0.###") + ", off_crop_speed " + N(offSpeed, "0.###") + ", Fall x" + N(fallMul, "0.###") + ", Winter x" + N(winterMul, "0.###") + ", Meadows " + meadows.ToString("F0") + ", Black Forest " + forest.ToString("F0"));
                // The old plants below live 900 s. If the season began less than 1000 s ago, part
                // of their lives would fall in the previous season, and the single seasonMul in
                // the expected rule would no longer describe them.
                if (seasonAge < 1000d)
                {
                    Skip("cropswitch", "the season began only " + N((float)seasonAge, "0") + " s ago - the old plants' lives would cross a season boundary");
                    yield break;
                }

                // keyI encodes, in milliseconds, an interval from 700 s ago to 400 s ago, written
                // as prefix, start, "_", end. It is 300 s long, and that length is the 300 in the
                // oldRule and newRule formulas below.
                long nowMs = (long)Math.Round(LookNow() * 1000d);
                keyI = "zalnenex_seasons_look_i_" + (nowMs - 700000L).ToString(CultureInfo.InvariantCulture) + "_" + (nowMs - 400000L).ToString(CultureInfo.InvariantCulture);
                ZoneSystem.instance.SetGlobalKey(keyI);
                // A is in the forest and B in Meadows, with the same third argument, so the two
                // differ only by biome. C through G sit every 2 m back toward the forest. D is a
                // Beech sapling, serving as the non-crop control. E, F and G get 900 where the
                // others get 120, and each carries a different third argument so the per-plant
                // rules below can tell them apart.
                CsPlant plantA = CsSpawn("sapling_turnip", forest, 7777777L, 120d, true, "A turnip Black Forest", spawned);
                CsPlant plantB = CsSpawn("sapling_turnip", meadows, 7777777L, 120d, true, "B turnip Meadows", spawned);
                CsPlant plantC = CsSpawn("sapling_turnip", meadows - away * 2f, 1723951585L, 120d, true, "C turnip Meadows by Tam", spawned);
                CsPlant plantD = CsSpawn("Beech_Sapling", meadows - away * 4f, 7777777L, 120d, true, "D Beech sapling", spawned);
                CsPlant plantE = CsSpawn("sapling_turnip", meadows - away * 6f, 1723951585L, 900d, false, "E old turnip by Tam", spawned);
                CsPlant plantF = CsSpawn("sapling_turnip", meadows - away * 8f, -357758456L, 900d, false, "F old turnip by Wren", spawned);
                CsPlant plantG = CsSpawn("sapling_turnip", meadows - away * 10f, 7777777L, 900d, false, "G old turnip, unlisted", spawned);
                // The list and dictionaries below index all seven plants without null checks, so a
                // single spawn failure ends the test here.
                if (plantA == null || plantB == null || plantC == null || plantD == null || plantE == null || plantF == null || plantG == null)
                {
                    Fail("cropswitch", "could not spawn the test plants (sapling_turnip / Beech_Sapling)");
                    yield break;
                }
                // One frame passes before the checks. This layout check makes sure the biome
                // comparisons mean something: A really reads as Black Forest, B as Meadows, B
                // counts as a crop and D does not.
                yield return null;

                Check("cropswitch: A is in Black Forest, B in Meadows, D is a sapling (crop False)",
                    Heightmap.FindBiome(plantA.P.transform.position) == Heightmap.Biome.BlackForest && Heightmap.FindBiome(plantB.P.transform.position) == Heightmap.Biome.Meadows && BiomeGrowth.IsCrop(plantB.P) && !BiomeGrowth.IsCrop(plantD.P),
                    "A " + Heightmap.FindBiome(plantA.P.transform.position) + ", B " + Heightmap.FindBiome(plantB.P.transform.position) + ", D crop " + BiomeGrowth.IsCrop(plantD.P));

                // X is spawned only to be destroyed. doomedPlant keeps the managed reference after
                // Kill, and one frame passes before TimeSincePlanted is called on it through
                // reflection. The check wants the call to return exactly 0 without throwing.
                CsPlant doomed = CsSpawn("sapling_turnip", meadows - away * 30f, 7777777L, 120d, true, "X turnip to destroy", spawned);
                if (doomed == null)
                {
                    Fail("cropswitch", "could not spawn the plant to destroy");
                    yield break;
                }
                Plant doomedPlant = doomed.P;
                Kill(doomed.P.gameObject);
                yield return null;

                string threw = null;
                double doomedTsp = double.NaN;
                try
                {
                    doomedTsp = Dbl(AccessTools.Method(typeof(Plant), "TimeSincePlanted").Invoke(doomedPlant, null));
                }
                catch (Exception ex)
                {
                    // MethodInfo.Invoke wraps any exception from the target in
                    // TargetInvocationException, so the inner exception is unwrapped to report the
                    // real type, message and first frames.
                    Exception inner = ex.InnerException ?? ex;
                    threw = inner.GetType().Name + ": " + inner.Message + " @ " + Frames(inner, 4);
                }
                Check("cropswitch: TimeSincePlanted on a destroyed plant does not throw (answers 0)", threw == null && doomedTsp == 0d, threw != null ? "threw " + threw : "answered " + N((float)doomedTsp, "0.000"));

                // For each old plant, oldRule is the value the first reading must reproduce. For E
                // it is raw, for F raw * 1.4, and for G the biome times raw at seasonMul, with
                // keyI's 300 s counted at full speed. newRule applies factor * offMulG outside the
                // interval and vanillaSpeed inside it. For example, raw 900, seasonMul 0.8, biome
                // 1 and factor 1 give oldRule 900*0.8 + 300*0.2 = 780. With offMul 0.8 and
                // vanillaSpeed 1.5, newRule is 0.8*600 + 450 = 930. The check also requires the
                // two rules to differ by more than 2, so that passing proves the old rule was
                // used.
                bool warmedG;
                float offMulG = BiomeGrowth.OffSeasonMul(season, BiomeGrowth.IsWarmed(plantG.P, out warmedG));
                foreach (CsPlant old in new CsPlant[] { plantE, plantF, plantG })
                {
                    double raw = BiomeGrowth.Raw(old.Nv);
                    double firstRead = CsTsp(old.P);
                    double nextRead = CsTsp(old.P);
                    float biome = BiomeGrowth.Biome(old.P);
                    float factor = BiomeGrowth.Factor(old.P);
                    double oldRule;
                    if (old == plantE)
                    {
                        oldRule = raw;
                    }
                    else if (old == plantF)
                    {
                        oldRule = raw * 1.4f;
                    }
                    else
                    {
                        oldRule = biome * (raw * seasonMul + 300d * (1d - seasonMul));
                    }
                    double newRule = factor * offMulG * (raw - 300d) + vanillaSpeed * 300d;
                    double cpAt, cpValue, cpThird, cpFourth;
                    // ReadCheckpoint's first out value is a time in seconds. It is turned into
                    // milliseconds here, and 0 stands for no checkpoint. The second check wants a
                    // checkpoint holding the old-rule value, within 0.5, and a second reading
                    // within 0.2 of the first. Together these mean the progress was stored once
                    // and did not jump afterwards.
                    long checkpoint = BiomeGrowth.ReadCheckpoint(old.Nv.GetZDO(), out cpAt, out cpValue, out cpThird, out cpFourth) ? (long)Math.Round(cpAt * 1000d) : 0L;
                    Check("cropswitch: update day, " + old.Label + " keeps its old progress",
                        Math.Abs(firstRead - oldRule) < 0.5 && Math.Abs(oldRule - newRule) > 2d,
                        "first sight " + N((float)firstRead, "0.00") + " s vs old rule " + N((float)oldRule, "0.00") + " (the new rule from planting would say " + N((float)newRule, "0.00") + ")");
                    Check("cropswitch: update day, " + old.Label + " checkpointed once, no jump",
                        checkpoint != 0L && Math.Abs(nextRead - firstRead) < 0.2 && Math.Abs(cpValue - oldRule) < 0.5,
                        "checkpoint " + checkpoint + " holding " + N((float)cpValue, "0.00") + " s (want the old rule's " + N((float)oldRule, "0.00") + "), next read " + N((float)nextRead, "0.00"));
                }

                // The rates are computed once and reused by every later phase. OFF for crops is
                // OffSeasonMul(season, warmed) times Factor, and for the sapling it is seasonMul
                // times Factor. ON for crops is vanillaSpeed, and for the sapling 1. This only
                // holds while the season stays the same, which the seasonAge guards protect.
                CsClearMonsters(meadows, 80f);
                List<CsPlant> plants = new List<CsPlant> { plantA, plantB, plantC, plantD, plantE, plantF, plantG };
                Dictionary<CsPlant, double> offRate = new Dictionary<CsPlant, double>();
                Dictionary<CsPlant, double> onRate = new Dictionary<CsPlant, double>();
                foreach (CsPlant p in plants)
                {
                    bool crop = BiomeGrowth.IsCrop(p.P);
                    bool warmedP;
                    float mul = crop ? BiomeGrowth.OffSeasonMul(season, BiomeGrowth.IsWarmed(p.P, out warmedP)) : seasonMul;
                    offRate[p] = mul * BiomeGrowth.Factor(p.P);
                    onRate[p] = crop ? vanillaSpeed : 1d;
                }
                // X0 keeps each plant's reading at the start of the first OFF window for the
                // whole-run total check. Xa is moved forward after each phase, so each phase
                // measures only its own growth.
                double offStart = LookNow();
                foreach (CsPlant p in plants)
                {
                    p.X0 = CsTsp(p.P);
                    p.Xa = p.X0;
                }
                yield return Rt(15f);

                // CsRate receives the growth over the window, the elapsed LookNow time, the
                // expected rate and the rate of the other switch state, which lets it tell the two
                // modes apart.
                double offNow = LookNow();
                foreach (CsPlant p in plants)
                {
                    double grown = CsTsp(p.P);
                    CsRate("cropswitch: OFF 1, " + p.Label + " grows at our speed", grown - p.Xa, offNow - offStart, offRate[p], onRate[p]);
                    p.Xa = grown;
                }
                // The hover speed is the OFF rate divided by the Seasons mean and, for crops, by
                // off_crop_speed, formatted as "0.##". For example, offRate 0.9, meanMul 0.75 and
                // offSpeed 1.2 give 0.9 / 0.9 = 1, shown as "1". The weather is Clear, so the line
                // must not mention raining. In a winter season, crops must instead say they are
                // not growing.
                foreach (CsPlant p in new CsPlant[] { plantA, plantB, plantC, plantD })
                {
                    bool crop = BiomeGrowth.IsCrop(p.P);
                    string line = Plant_GetHoverText_Speed.Line(p.P, p.Nv);
                    double shown = offRate[p] / (meanMul * (crop ? offSpeed : 1f));
                    if (IsWinterName(season) && crop)
                    {
                        Check("cropswitch: OFF hover, " + p.Label, line.Contains("Not growing (winter)"), "line '" + line + "'");
                    }
                    else
                    {
                        Check("cropswitch: OFF hover, " + p.Label,
                            CsShown(line) == ((float)shown).ToString("0.##", CultureInfo.InvariantCulture) && line.IndexOf("raining", StringComparison.Ordinal) < 0,
                            "line '" + line + "', want " + ((float)shown).ToString("0.##", CultureInfo.InvariantCulture) + "x (season x" + N(seasonMul, "0.##") + " x biome / mean " + N((float)meanMul, "0.###") + ")");
                    }
                }

                // The test asks how long 60 growth seconds take. With a positive rate that
                // finishes inside the season, the answer must be 60 / rateB, within 0.6 / rateB +
                // 0.5. For example, rate 0.8 gives 75 s with a tolerance of 1.25 s. A zero rate
                // must return a huge sentinel or run past the season end. A timer that would cross
                // the season end is skipped.
                double rateB = offRate[plantB];
                double readyIn = CsReadyIn(plantB, secondsToGrow, seasonState, 60d);
                double seasonLeft = Dbl(getSeasonStart.Invoke(seasonState, null)) + SeasonDays(seasonState, stateType, getCurrent.Invoke(seasonState, null)) - Dbl(getTotal.Invoke(seasonState, null));
                if (rateB <= 0d)
                {
                    Check("cropswitch: OFF Ready-in, not growing", readyIn >= 9.9e+08 || readyIn > seasonLeft, "GetSecondsToGrowPlant " + N((float)readyIn, "0") + " s");
                }
                else if (60d / rateB < seasonLeft)
                {
                    Check("cropswitch: OFF Ready-in follows our speed",
                        Math.Abs(readyIn - 60d / rateB) <= 0.6 / rateB + 0.5,
                        "GetSecondsToGrowPlant " + N((float)readyIn, "0.0") + " s vs 60 growing s / x" + N((float)rateB, "0.####") + " = " + N((float)(60d / rateB), "0.0") + " s (Tam's speed would give " + N((float)(60d / vanillaSpeed), "0.0") + ")");
                }
                else
                {
                    Skip("cropswitch: OFF Ready-in", "the season ends in " + N((float)seasonLeft, "0") + " s - the timer would cross it");
                }

                // Continuity across the flip: every plant's reading just before and just after
                // ForceForTest(1) must differ by less than 0.3. Changing the switch must switch
                // the speed, not move the accumulated progress.
                double[] before = new double[plants.Count];
                for (int i = 0; i < plants.Count; i++)
                {
                    before[i] = CsTsp(plants[i].P);
                }
                if (!SeasonsLookOnly.ForceForTest(1))
                {
                    Fail("cropswitch", "could not force the switch ON");
                    yield break;
                }
                double onStart = LookNow();
                for (int i = 0; i < plants.Count; i++)
                {
                    double after = CsTsp(plants[i].P);
                    Check("cropswitch: flip OFF->ON, " + plants[i].Label + " continuous", Math.Abs(after - before[i]) < 0.3, N((float)before[i], "0.000") + " -> " + N((float)after, "0.000"));
                    plants[i].Xa = after;
                }
                foreach (CsPlant p in new CsPlant[] { plantA, plantB, plantC, plantD })
                {
                    string line = Plant_GetHoverText_Speed.Line(p.P, p.Nv);
                    Check("cropswitch: ON hover, " + p.Label + " shows 1x", CsShown(line) == "1", "line '" + line + "'");
                }
                // With the switch ON, the Ready-in figure must follow vanillaSpeed. For example,
                // 60 / 1.5 = 40 s within 0.5, and the message also quotes the OFF-rate answer for
                // comparison.
                double readyOn = CsReadyIn(plantB, secondsToGrow, seasonState, 60d);
                Check("cropswitch: ON Ready-in = growth left / vanilla_growth_speed",
                    Math.Abs(readyOn - 60d / vanillaSpeed) <= 0.5,
                    "GetSecondsToGrowPlant " + N((float)readyOn, "0.0") + " s vs 60 / " + N(vanillaSpeed, "0.###") + " = " + N((float)(60d / vanillaSpeed), "0.0") + " s (our speed would give " + N((float)(60d / Math.Max(0.0001, offRate[plantB])), "0.0") + ")");

                // Rain is forced while ON. The loop runs at least 15 s, and up to 35 s if rain was
                // never seen, because && binds tighter than ||. Each second B, C and D are set
                // Healthy and read, so any banking logic runs during the shower. Afterwards B and
                // C's stored rain bonus must be unchanged and B's stored rain clock must still be
                // 0.
                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugEnv = "Rain";
                }
                bool sawRain = false;
                float bankBefore = plantB.Nv.GetZDO().GetFloat("zalnenex_rainbonus", 0f) + plantC.Nv.GetZDO().GetFloat("zalnenex_rainbonus", 0f);
                double rainStart = LookNow();
                while (LookNow() - rainStart < 15d || !sawRain && LookNow() - rainStart < 35d)
                {
                    sawRain |= EnvMan.IsWet();
                    foreach (CsPlant p in new CsPlant[] { plantB, plantC, plantD })
                    {
                        statusField.SetValue(p.P, Plant.Status.Healthy);
                        CsTsp(p.P);
                    }
                    yield return Rt(1f);
                }
                double onNow = LookNow();
                // The ON window spans from onStart to the end of the rain loop, so with ON speed
                // rain must not change the measured rate either. The expected and alternate rates
                // swap places compared with the OFF phases.
                foreach (CsPlant p in plants)
                {
                    double grown = CsTsp(p.P);
                    CsRate("cropswitch: ON, " + p.Label + " grows at Tam's speed", grown - p.Xa, onNow - onStart, onRate[p], offRate[p]);
                    p.Xa = grown;
                }
                float bankAfter = plantB.Nv.GetZDO().GetFloat("zalnenex_rainbonus", 0f) + plantC.Nv.GetZDO().GetFloat("zalnenex_rainbonus", 0f);
                if (!sawRain)
                {
                    Skip("cropswitch: ON, rain does not bank", "EnvMan.IsWet never became true with Rain forced");
                }
                else
                {
                    Check("cropswitch: ON, rain does not bank",
                        bankAfter == bankBefore && plantB.Nv.GetZDO().GetLong("zalnenex_rainlast", 0L) == 0L,
                        "banked rain " + N(bankBefore, "0.000") + " -> " + N(bankAfter, "0.000") + " s, rain clock " + plantB.Nv.GetZDO().GetLong("zalnenex_rainlast", 0L));
                }
                // The weather returns to Clear, with up to 60 s allowed for it to dry, before the
                // second OFF window, so banked rain cannot leak into that measurement.
                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugEnv = "Clear";
                }
                for (int i = 0; i < 60 && EnvMan.IsWet(); i++)
                {
                    yield return Rt(1f);
                }

                // The second flip, ON to OFF, repeats the continuity check, then measures 15 s of
                // OFF growth against the same OFF rates as the first window.
                CsClearMonsters(meadows, 80f);
                for (int i = 0; i < plants.Count; i++)
                {
                    before[i] = CsTsp(plants[i].P);
                }
                if (!SeasonsLookOnly.ForceForTest(0))
                {
                    Fail("cropswitch", "could not force the switch OFF (2)");
                    yield break;
                }
                double offAgain = LookNow();
                for (int i = 0; i < plants.Count; i++)
                {
                    double after = CsTsp(plants[i].P);
                    Check("cropswitch: flip ON->OFF, " + plants[i].Label + " continuous", Math.Abs(after - before[i]) < 0.3, N((float)before[i], "0.000") + " -> " + N((float)after, "0.000"));
                    plants[i].Xa = after;
                }
                double offStart2 = LookNow();
                yield return Rt(15f);

                double offNow2 = LookNow();
                foreach (CsPlant p in plants)
                {
                    double grown = CsTsp(p.P);
                    CsRate("cropswitch: OFF 2, " + p.Label + " back at our speed", grown - p.Xa, offNow2 - offStart2, offRate[p], onRate[p]);
                    // Total since X0 must equal the OFF time times the OFF rate plus the ON time
                    // times the ON rate. For example, 15 + 15 s OFF at 0.5 and 35 s ON at 1 give
                    // 50. Treating all 65 s as OFF would give 32.5, and the check also requires
                    // that gap to exceed Max(0.2, 2%), so a run where ON made no difference fails.
                    double piecewise = offRate[p] * (onStart - offStart + (offNow2 - offAgain)) + onRate[p] * (offAgain - onStart);
                    double allOff = offRate[p] * (offNow2 - offStart);
                    Check("cropswitch: total, " + p.Label + " = piecewise integral",
                        Math.Abs(grown - p.X0 - piecewise) <= Math.Max(0.1, 0.01 * piecewise) && Math.Abs(allOff - piecewise) > Math.Max(0.2, 0.02 * piecewise),
                        "grew " + N((float)(grown - p.X0), "0.000") + " s; want " + N((float)piecewise, "0.000") + " = OFF " + N((float)(onStart - offStart + (offNow2 - offAgain)), "0.0") + " s x" + N((float)offRate[p], "0.###") + " + ON " + N((float)(offAgain - onStart), "0.0") + " s x" + N((float)onRate[p], "0.###") + " (all-OFF would be " + N((float)allOff, "0.000") + ")");
                    p.Xa = grown;
                }

                // The rain control while OFF runs only outside winter and only with
                // rain_growth_multiplier above 1, since otherwise nothing banks. B is set Healthy
                // and read every second for 15 s. For example, offRate 0.8, multiplier 1.5 and 15
                // s give 18 s of growth, with a tolerance of 6% + 0.1 = 1.18.
                if (IsWinterName(season) || Balance.Current.RainGrowthMultiplier <= 1f)
                {
                    Skip("cropswitch: OFF rain control", "winter or rain_growth_multiplier 1 - rain does not bank");
                }
                else
                {
                    if (EnvMan.instance != null)
                    {
                        EnvMan.instance.m_debugEnv = "Rain";
                    }
                    for (int i = 0; i < 30 && !EnvMan.IsWet(); i++)
                    {
                        yield return Rt(1f);
                    }
                    if (!EnvMan.IsWet())
                    {
                        Skip("cropswitch: OFF rain control", "EnvMan.IsWet never became true with Rain forced");
                    }
                    else
                    {
                        statusField.SetValue(plantB.P, Plant.Status.Healthy);
                        double rainBefore = CsTsp(plantB.P);
                        double rainFrom = LookNow();
                        for (int i = 0; i < 15; i++)
                        {
                            yield return Rt(1f);
                            statusField.SetValue(plantB.P, Plant.Status.Healthy);
                            CsTsp(plantB.P);
                        }
                        statusField.SetValue(plantB.P, Plant.Status.Healthy);
                        double rainAfter = CsTsp(plantB.P);
                        double rainTime = LookNow() - rainFrom;
                        double rainRate = offRate[plantB] * Balance.Current.RainGrowthMultiplier;
                        Check("cropswitch: OFF rain control, B banks rain (x rain_growth_multiplier)",
                            Math.Abs(rainAfter - rainBefore - rainRate * rainTime) <= 0.06 * rainRate * rainTime + 0.1,
                            "advanced " + N((float)(rainAfter - rainBefore), "0.000") + " s in " + N((float)rainTime, "0.0") + " s; want x" + N((float)rainRate, "0.###") + " (dry would be x" + N((float)offRate[plantB], "0.###") + ")");
                        Check("cropswitch: OFF rain hover says raining", Plant_GetHoverText_Speed.Line(plantB.P, plantB.Nv).Contains("(raining)"), "line '" + Plant_GetHoverText_Speed.Line(plantB.P, plantB.Nv) + "'");
                        // Owner hand-off mid-shower: ownerRead is the normal read, and pending is
                        // the unsaved bank. The reads taken while TestReadOnly is set stand for a
                        // non-owner, once as-is and once after Forget drops the bank. Both must
                        // equal ownerRead within 0.01. The next normal read may only move forward,
                        // and by no more than the rain rate times the time between the reads.
                        statusField.SetValue(plantB.P, Plant.Status.Healthy);
                        yield return Rt(2.5f);

                        statusField.SetValue(plantB.P, Plant.Status.Healthy);
                        double ownerRead = CsTsp(plantB.P);
                        double ownerAt = LookNow();
                        float pending = Plant_TimeSincePlanted_Rain.PendingForTest(plantB.Nv);
                        BiomeGrowth.TestReadOnly = true;
                        double otherRead = CsTsp(plantB.P);
                        Plant_TimeSincePlanted_Rain.Forget(plantB.Nv);
                        double otherAfterDrop = CsTsp(plantB.P);
                        BiomeGrowth.TestReadOnly = false;
                        statusField.SetValue(plantB.P, Plant.Status.Healthy);
                        double handedRead = CsTsp(plantB.P);
                        double handedAt = LookNow();
                        double handAllowance = offRate[plantB] * Balance.Current.RainGrowthMultiplier * (handedAt - ownerAt) + 0.01;
                        Check("cropswitch: mid-shower, a non-owner reads the owner's value",
                            Math.Abs(otherRead - ownerRead) < 0.01 && Math.Abs(otherAfterDrop - ownerRead) < 0.01,
                            "owner " + N((float)ownerRead, "0.0000") + ", non-owner " + N((float)otherRead, "0.0000") + ", non-owner after the bank drop " + N((float)otherAfterDrop, "0.0000") + " (unsaved bank " + N(pending, "0.000") + " s)");
                        Check("cropswitch: owner hand-off mid-shower moves nothing back",
                            handedRead >= ownerRead - 0.01 && handedRead - ownerRead <= handAllowance,
                            N((float)ownerRead, "0.0000") + " -> " + N((float)handedRead, "0.0000") + " after the hand-off (" + N((float)(handedAt - ownerAt), "0.000") + " s later)");
                        yield return Rt(2.5f);

                        // Rain across a flip: the bank is sampled, 5 s of OFF rain pass, the
                        // switch goes ON, and 3 more seconds pass. Only the OFF slice may bank.
                        // For example, 5 s * (1.5 - 1) * 1 = 2.5, while the whole 8 s gap would
                        // give 4. The 0.1 gap test makes sure the two can be told apart, and the
                        // rain clock must be back to 0.
                        statusField.SetValue(plantB.P, Plant.Status.Healthy);
                        CsTsp(plantB.P);
                        double flipRainFrom = LookNow();
                        double bankedBefore = Plant_TimeSincePlanted_Rain.RainBanked(plantB.P, plantB.Nv);
                        yield return Rt(5f);

                        if (!SeasonsLookOnly.ForceForTest(1))
                        {
                            Fail("cropswitch", "could not force the switch ON (rain flip)");
                            yield break;
                        }
                        double flipAt = LookNow();
                        yield return Rt(3f);

                        statusField.SetValue(plantB.P, Plant.Status.Healthy);
                        CsTsp(plantB.P);
                        double flipRainTo = LookNow();
                        double bankedAfter = Plant_TimeSincePlanted_Rain.RainBanked(plantB.P, plantB.Nv);
                        double offSlice = (flipAt - flipRainFrom) * (Balance.Current.RainGrowthMultiplier - 1f) * seasonMul;
                        double wholeGap = (flipRainTo - flipRainFrom) * (Balance.Current.RainGrowthMultiplier - 1f) * seasonMul;
                        Check("cropswitch: rain across an OFF->ON flip banks only the OFF slice",
                            Math.Abs(bankedAfter - bankedBefore - offSlice) <= 0.02 * offSlice + 0.02 && Math.Abs(wholeGap - offSlice) > 0.1 && plantB.Nv.GetZDO().GetLong("zalnenex_rainlast", 0L) == 0L,
                            "banked " + N((float)(bankedAfter - bankedBefore), "0.000") + " s; want " + N((float)offSlice, "0.000") + " (" + N((float)(flipAt - flipRainFrom), "0.00") + " s OFF of rain before the flip; the whole gap would be " + N((float)wholeGap, "0.000") + ", dropping it 0); rain clock " + plantB.Nv.GetZDO().GetLong("zalnenex_rainlast", 0L));
                        // The switch goes back OFF so that the later rain-clock, roof and prune
                        // phases all run at the OFF rates computed earlier.
                        if (!SeasonsLookOnly.ForceForTest(0))
                        {
                            Fail("cropswitch", "could not force the switch OFF (rain flip)");
                            yield break;
                        }
                    }
                    if (EnvMan.instance != null)
                    {
                        EnvMan.instance.m_debugEnv = "Clear";
                    }
                    for (int i = 0; i < 60 && EnvMan.IsWet(); i++)
                    {
                        yield return Rt(1f);
                    }
                }

                // Rain cutoff: a fresh plant S is read through TestReadOnly, its bonus is zeroed
                // and its rain clock is set 100 s in the past. Forget drops any held bank so the
                // value is built from these stored fields alone. Fifteen 1 s reads cross the 110 s
                // cutoff. smallestStep starts at 0 and keeps the most negative step, so any
                // decrease fails. For example, multiplier 1.5, seasonMul 1 and no ON seconds give
                // a capped value of 0.5 * 110 = 55.
                if (IsWinterName(season) || Balance.Current.RainGrowthMultiplier <= 1f)
                {
                    Skip("cropswitch: rain cutoff / season stretch", "winter or rain_growth_multiplier 1 - nothing banks");
                }
                else
                {
                    CsPlant clockPlant = CsSpawn("sapling_turnip", meadows - away * 12f - side * 8f, 7777777L, 120d, true, "S turnip (rain clock)", spawned);
                    if (clockPlant == null)
                    {
                        Fail("cropswitch", "could not spawn the rain-clock plant");
                        yield break;
                    }
                    ZDO clockZdo = clockPlant.Nv.GetZDO();
                    BiomeGrowth.TestReadOnly = true;
                    float rainMul = Balance.Current.RainGrowthMultiplier;
                    clockZdo.Set("zalnenex_rainbonus", 0f);
                    clockZdo.Set("zalnenex_rainlast", (long)Math.Round((LookNow() - 100d) * 1000d));
                    Plant_TimeSincePlanted_Rain.Forget(clockPlant.Nv);
                    double rainClock = clockZdo.GetLong("zalnenex_rainlast", 0L) / 1000d;
                    double lastBank = Plant_TimeSincePlanted_Rain.RainBanked(clockPlant.P, clockPlant.Nv);
                    double firstBank = lastBank;
                    double smallestStep = 0d;
                    for (int i = 0; i < 15; i++)
                    {
                        yield return Rt(1f);
                        double bank = Plant_TimeSincePlanted_Rain.RainBanked(clockPlant.P, clockPlant.Nv);
                        smallestStep = Math.Min(smallestStep, bank - lastBank);
                        lastBank = bank;
                    }
                    double capped = (rainMul - 1f) * (110d - SeasonsLookOnly.OnSeconds(rainClock, rainClock + 110d)) * seasonMul;
                    Check("cropswitch: rain - a non-owner reading across the 110 s cutoff never sees it go down",
                        smallestStep >= -0.0001 && LookNow() - rainClock > 112d && Math.Abs(lastBank - capped) <= 0.01 * capped + 0.01 && lastBank > 0.1,
                        "read " + N((float)firstBank, "0.000") + " -> " + N((float)lastBank, "0.000") + " s from " + N((float)(LookNow() - rainClock - 15d), "0") + " to " + N((float)(LookNow() - rainClock), "0") + " s after the clock; smallest step " + N((float)smallestStep, "0.00000") + "; capped value " + N((float)capped, "0.000") + " (the old code dropped to 0 here)");

                    // The season start is moved into the LookNow time base by subtracting Seasons'
                    // current total and adding LookNow. For example, start 46000, total 50000 and
                    // LookNow 1200 give -2800. The seasons are sampled 25 s before and 30 s after
                    // that point. Winter counts as 0 and negative multipliers are clamped.
                    double seasonStart = Dbl(getSeasonStart.Invoke(seasonState, null)) - (Dbl(getTotal.Invoke(seasonState, null)) - LookNow());
                    string seasonBefore = SeasonsLookOnly.SeasonAtForTest(seasonStart - 25d);
                    string seasonAfter = SeasonsLookOnly.SeasonAtForTest(seasonStart + 30d);
                    float mulBefore = IsWinterName(seasonBefore) ? 0f : Math.Max(0f, SeasonsLookOnly.SeasonGrowth(seasonBefore));
                    float mulAfter = IsWinterName(seasonAfter) ? 0f : Math.Max(0f, SeasonsLookOnly.SeasonGrowth(seasonAfter));
                    // The clock is set 50 s before the season change, so the 110 s rain window
                    // splits into 50 s at mulBefore and 60 s at mulAfter, each less its ON
                    // seconds. For example, multiplier 1.5, 0.8 before and 1.2 after give 0.5 *
                    // (40 + 72) = 56, while a single multiplier would give 66. When the two would
                    // differ by less than 0.05, the case is skipped.
                    clockZdo.Set("zalnenex_rainlast", (long)Math.Round((seasonStart - 50d) * 1000d));
                    double stretchClock = clockZdo.GetLong("zalnenex_rainlast", 0L) / 1000d;
                    double stretchBank = Plant_TimeSincePlanted_Rain.RainBanked(clockPlant.P, clockPlant.Nv);
                    double perSeason = (rainMul - 1f) * ((seasonStart - stretchClock - SeasonsLookOnly.OnSeconds(stretchClock, seasonStart)) * mulBefore + (stretchClock + 110d - seasonStart - SeasonsLookOnly.OnSeconds(seasonStart, stretchClock + 110d)) * mulAfter);
                    double oneMul = (rainMul - 1f) * (110d - SeasonsLookOnly.OnSeconds(stretchClock, stretchClock + 110d)) * mulAfter;
                    if (seasonBefore == null || seasonAfter == null || Math.Abs(perSeason - oneMul) < 0.05)
                    {
                        Skip("cropswitch: rain stretch across a season change", "seasons " + seasonBefore + " x" + N(mulBefore, "0.##") + " / " + seasonAfter + " x" + N(mulAfter, "0.##") + " - the two would not differ");
                    }
                    else
                    {
                        Check("cropswitch: rain stretch across a season change = the per-season integral",
                            Math.Abs(stretchBank - perSeason) <= 0.01 * Math.Abs(perSeason) + 0.01,
                            "got " + N((float)stretchBank, "0.000") + "; want " + N((float)perSeason, "0.000") + " (" + seasonBefore + " x" + N(mulBefore, "0.##") + " for 50 s, " + seasonAfter + " x" + N(mulAfter, "0.##") + " for 60 s); one multiplier would give " + N((float)oneMul, "0.000"));
                    }
                    // Read-only mode is cleared and S's rain fields are zeroed, so the plant holds
                    // no bank or clock during the roof and winter phases that follow.
                    BiomeGrowth.TestReadOnly = false;
                    clockZdo.Set("zalnenex_rainlast", 0L);
                    clockZdo.Set("zalnenex_rainbonus", 0f);
                }

                // SyncTransforms makes freshly moved colliders visible to raycasts. taken lists
                // every spot already used or about to be used: A to G every 2 m, S, Q, R, W1 and
                // W4. Together with the fire spot, it keeps CsOpenSpot from placing a roof plant
                // under or beside another test object.
                Physics.SyncTransforms();
                List<Vector3> taken = new List<Vector3>();
                for (int i = 0; i <= 12; i += 2)
                {
                    taken.Add(meadows - away * i);
                }
                taken.Add(meadows - away * 12f - side * 8f);
                taken.Add(meadows - away * 16f + side * 8f);
                taken.Add(meadows - away * 18f + side * 8f);
                taken.Add(meadows - away * 20f - side * 8f);
                taken.Add(meadows - away * 24f - side * 8f);
                Vector3 fireSpot = meadows - away * 20f + side * 8f;
                Vector3 crystalSpot;
                Vector3 woodSpot;
                string crystalCover;
                string woodCover;
                bool crystalOpen = CsOpenSpot(meadows - away * 14f + side * 4f, taken, fireSpot, out crystalSpot, out crystalCover);
                taken.Add(crystalSpot);
                bool woodOpen = CsOpenSpot(meadows - away * 14f - side * 4f, taken, fireSpot, out woodSpot, out woodCover);
                Log("INFO cropswitch: roof plants - crystal spot " + (crystalCover == null ? "open sky" : "covered by " + crystalCover) + (crystalOpen ? ", using " + crystalSpot.ToString("F1") : ", NO open spot within 6 m") + "; wood spot " + (woodCover == null ? "open sky" : "covered by " + woodCover) + (woodOpen ? ", using " + woodSpot.ToString("F1") : ", NO open spot within 6 m"));
                CsPlant crystalPlant = CsSpawn("sapling_turnip", crystalSpot, 7777777L, 120d, true, "H1 turnip under crystal", spawned);
                CsPlant woodPlant = CsSpawn("sapling_turnip", woodSpot, 7777777L, 120d, true, "H2 turnip under wood", spawned);
                if (crystalPlant == null || woodPlant == null)
                {
                    Fail("cropswitch", "could not spawn the roof plants");
                    yield break;
                }
                yield return Rt(0.5f);

                // HaveRoof is sampled before any test roof exists. A plant that is already covered
                // gets its cover named through CsCover, falling back to the name CsOpenSpot
                // reported, and its roof check becomes a skip, since the test roof would not be
                // the only thing overhead.
                bool crystalHadRoof = (bool)haveRoof.Invoke(crystalPlant.P, null);
                bool woodHadRoof = (bool)haveRoof.Invoke(woodPlant.P, null);
                if (crystalHadRoof)
                {
                    crystalCover = CsCover(crystalPlant.P.transform.position) ?? crystalCover;
                }
                if (woodHadRoof)
                {
                    woodCover = CsCover(woodPlant.P.transform.position) ?? woodCover;
                }
                // The crystal wall is rotated 90 degrees about X to lie flat, and both roofs are
                // placed 2.5 m above their plants and then centred over them. After 1 s and a
                // transform sync, Greenhouse.Roof is read: per the messages, 1 means glass only
                // and 2 means a non-glass roof.
                GameObject pane = CsPiece("crystal_wall_1x1", crystalPlant.P.transform.position + Vector3.up * 2.5f, Quaternion.Euler(90f, 0f, 0f), spawned);
                GameObject floor = CsPiece("wood_floor", woodPlant.P.transform.position + Vector3.up * 2.5f, Quaternion.identity, spawned);
                if (pane == null || floor == null)
                {
                    Fail("cropswitch", "no crystal_wall_1x1 / wood_floor prefab");
                    yield break;
                }
                CsCentre(pane, crystalPlant.P.transform.position);
                CsCentre(floor, woodPlant.P.transform.position);
                yield return Rt(1f);

                Physics.SyncTransforms();
                int crystalRay = Greenhouse.Roof(crystalPlant.P);
                int woodRay = Greenhouse.Roof(woodPlant.P);
                bool crystalHaveRoof = (bool)haveRoof.Invoke(crystalPlant.P, null);
                bool woodHaveRoof = (bool)haveRoof.Invoke(woodPlant.P, null);
                if (crystalHadRoof || woodHadRoof)
                {
                    Log("WARN cropswitch: a roof plant already had something overhead before the test roofs - crystal plant: " + (!crystalHadRoof ? "open" : crystalCover ?? "?") + "; wood plant: " + (!woodHadRoof ? "open" : woodCover ?? "?"));
                }
                if (crystalHadRoof)
                {
                    Skip("cropswitch: crystal roof is a greenhouse and does not block", "the crystal plant had cover before the pane (" + (crystalCover ?? "?") + ") - no open-sky spot within 6 m");
                }
                else
                {
                    // A crystal roof must count as a greenhouse. The ray must see glass only,
                    // Plant.HaveRoof must stay false and Greenhouse.Covers must be true. The wood
                    // floor must still block, with ray code 2 and HaveRoof true.
                    Check("cropswitch: crystal roof is a greenhouse and does not block",
                        crystalRay == 1 && !crystalHaveRoof && Greenhouse.Covers(crystalPlant.P),
                        "open sky before: roof " + crystalHadRoof + "; with the crystal pane: ray sees " + (crystalRay == 1 ? "glass only" : crystalRay == 2 ? "a non-glass roof" : "nothing") + ", HaveRoof " + crystalHaveRoof);
                }
                if (woodHadRoof)
                {
                    Skip("cropswitch: wood roof still blocks", "the wood plant had cover before the floor (" + (woodCover ?? "?") + ") - no open-sky spot within 6 m");
                }
                else
                {
                    Check("cropswitch: wood roof still blocks",
                        woodRay == 2 && woodHaveRoof,
                        "open sky before: roof " + woodHadRoof + "; with the wood floor: ray sees " + woodRay + " (2 = non-glass), HaveRoof " + woodHaveRoof);
                }
                // Over 8 s, the greenhouse crop must grow at its OFF rate. The alternate rate
                // given to CsRate is 0 in a winter season and vanillaSpeed otherwise.
                double crystalStart = CsTsp(crystalPlant.P);
                double crystalAt = LookNow();
                yield return Rt(8f);

                bool warmedCrystal;
                float greenhouseRate = BiomeGrowth.OffSeasonMul(season, BiomeGrowth.IsWarmed(crystalPlant.P, out warmedCrystal)) * BiomeGrowth.Factor(crystalPlant.P);
                CsRate("cropswitch: greenhouse crop grows (" + season + ")", CsTsp(crystalPlant.P) - crystalStart, LookNow() - crystalAt, greenhouseRate, IsWinterName(season) ? 0d : vanillaSpeed);

                // Prune test guard: Q and R are spawned with 3000, and key J starts 600 s before
                // their planting, that is 3600 s ago. A younger season would put part of that
                // history in the previous season.
                if (seasonAge < 3600d)
                {
                    Skip("cropswitch: prune", "the season began only " + N((float)seasonAge, "0") + " s ago - the prune plants' lives would cross it");
                }
                else
                {
                    double pruneNow = LookNow();
                    CsPlant plantQ = CsSpawn("sapling_turnip", meadows - away * 16f + side * 8f, 7777777L, 3000d, true, "Q turnip, mid-interval", spawned);
                    CsPlant plantR = CsSpawn("sapling_turnip", meadows - away * 18f + side * 8f, 7777777L, 3000d, true, "R turnip, bound", spawned);
                    if (plantQ == null || plantR == null)
                    {
                        Fail("cropswitch", "could not spawn the prune test plants");
                        yield break;
                    }
                    // J spans from 600 s before Q and R's planting to 400 s after it. K ends
                    // 4,330,000 s ago, older than the 4,320,000 s cutoff. Checkpoints are turned
                    // off so the readings depend on the key history. After PruneForTest, K must be
                    // gone, J kept and at least one key removed.
                    BiomeGrowth.TestNoCheckpoint = true;
                    long plantedMs = (long)Math.Round((pruneNow - 3000d) * 1000d);
                    long pruneNowMs = (long)Math.Round(pruneNow * 1000d);
                    keyJ = "zalnenex_seasons_look_i_" + (plantedMs - 600000L).ToString(CultureInfo.InvariantCulture) + "_" + (plantedMs + 400000L).ToString(CultureInfo.InvariantCulture);
                    keyK = "zalnenex_seasons_look_i_" + (pruneNowMs - 4340000000L).ToString(CultureInfo.InvariantCulture) + "_" + (pruneNowMs - 4330000000L).ToString(CultureInfo.InvariantCulture);
                    ZoneSystem.instance.SetGlobalKey(keyJ);
                    ZoneSystem.instance.SetGlobalKey(keyK);
                    yield return null;

                    double qBefore = CsTsp(plantQ.P);
                    double qBeforeAt = LookNow();
                    int pruned = SeasonsLookOnly.PruneForTest((long)Math.Round(LookNow() * 1000d));
                    yield return null;

                    double qAfter = CsTsp(plantQ.P);
                    double qAfterAt = LookNow();
                    // Q's allowed movement across the prune is its own ordinary growth, estimated
                    // with B's OFF rate (B is also a Meadows turnip) times the time between reads,
                    // plus 0.01.
                    double qAllowance = offRate[plantB] * (qAfterAt - qBeforeAt) + 0.01;
                    Check("cropswitch: prune - only the interval older than 50 days goes",
                        pruned >= 1 && !ZoneSystem.instance.GetGlobalKey(keyK) && ZoneSystem.instance.GetGlobalKey(keyJ),
                        "pruned " + pruned + ", K (older than 4320000 s) still there " + ZoneSystem.instance.GetGlobalKey(keyK) + ", J still there " + ZoneSystem.instance.GetGlobalKey(keyJ));
                    Check("cropswitch: prune - an unloaded crop planted mid-interval does not move",
                        Math.Abs(qAfter - qBefore) <= qAllowance,
                        N((float)qBefore, "0.0000") + " -> " + N((float)qAfter, "0.0000") + " s across the prune (" + N((float)(qAfterAt - qBeforeAt), "0.000") + " s apart)");
                    // Q's reading must change by more than 1 s when J is removed. Otherwise the
                    // unchanged-reading check above would pass even if J were ignored. J is then
                    // restored.
                    ZoneSystem.instance.RemoveGlobalKey(keyJ);
                    yield return null;

                    double qWithoutJ = CsTsp(plantQ.P);
                    ZoneSystem.instance.SetGlobalKey(keyJ);
                    yield return null;

                    Check("cropswitch: prune - fail-first, Q's ON stretch matters",
                        Math.Abs(qWithoutJ - qAfter) > 1d,
                        "without J " + N((float)qWithoutJ, "0.000") + " s vs " + N((float)qAfter, "0.000") + " with it");
                    // L spans planting + 500 s to + 1500 s. Pruning with a "now" 4,319,000 s ahead
                    // puts the cutoff about 1000 s before the real now. L ends about 1500 s ago
                    // and goes, so R's 1000 s of ON history now count at the OFF rate. J and any
                    // other interval keys are recorded first and put back afterwards, because this
                    // prune removes them too.
                    keyL = "zalnenex_seasons_look_i_" + (plantedMs + 500000L).ToString(CultureInfo.InvariantCulture) + "_" + (plantedMs + 1500000L).ToString(CultureInfo.InvariantCulture);
                    ZoneSystem.instance.SetGlobalKey(keyL);
                    List<string> otherKeys = new List<string>();
                    foreach (string key in ZoneSystem.instance.GetGlobalKeys())
                    {
                        if (key.StartsWith("zalnenex_seasons_look_i_", StringComparison.Ordinal) && key != keyL)
                        {
                            otherKeys.Add(key);
                        }
                    }
                    yield return null;

                    double rBefore = CsTsp(plantR.P);
                    double rBeforeAt = LookNow();
                    SeasonsLookOnly.PruneForTest((long)Math.Round(LookNow() * 1000d) + 4319000000L);
                    foreach (string key in otherKeys)
                    {
                        if (!ZoneSystem.instance.GetGlobalKey(key))
                        {
                            ZoneSystem.instance.SetGlobalKey(key);
                        }
                    }
                    yield return null;

                    double rAfter = CsTsp(plantR.P);
                    double rAfterAt = LookNow();
                    bool warmedR;
                    // The expected drop is 1000 s times the difference between R's ON speed and
                    // its OFF speed. For example, 1.5 against 0.8 gives 700 s, allowed 1% plus R's
                    // growth during the reads plus 0.05.
                    double drop = 1000d * (BiomeGrowth.OnSpeed(plantR.P) - BiomeGrowth.Factor(plantR.P) * BiomeGrowth.OffSeasonMul(plantR.P, season, BiomeGrowth.IsWarmed(plantR.P, out warmedR)));
                    Check("cropswitch: prune bound - a crop relying on ON time older than the cutoff counts it as OFF",
                        !ZoneSystem.instance.GetGlobalKey(keyL) && Math.Abs(rBefore - rAfter - drop) <= 0.01 * Math.Abs(drop) + offRate[plantB] * (rAfterAt - rBeforeAt) + 0.05,
                        "R " + N((float)rBefore, "0.000") + " -> " + N((float)rAfter, "0.000") + " s; want a drop of " + N((float)drop, "0.000") + " (1000 s of ON counted at the OFF speed). In play the bound is 4320000 s unloaded; a loaded crop's checkpoint is at most 600 s old");
                    // With checkpoints back on and TestUnlimited set, one read of Q must move its
                    // checkpoint more than 2000 s forward, to within 2 s of now, holding the value
                    // just read. After that, removing J must change Q by no more than its ordinary
                    // growth, because the checkpoint now covers that history.
                    BiomeGrowth.TestNoCheckpoint = false;
                    BiomeGrowth.TestUnlimited = true;
                    double cpOldAt, cpOldValue, cpOldThird, cpOldFourth;
                    BiomeGrowth.ReadCheckpoint(plantQ.Nv.GetZDO(), out cpOldAt, out cpOldValue, out cpOldThird, out cpOldFourth);
                    double qRead = CsTsp(plantQ.P);
                    double cpNewAt, cpNewValue, cpNewThird, cpNewFourth;
                    bool moved = BiomeGrowth.ReadCheckpoint(plantQ.Nv.GetZDO(), out cpNewAt, out cpNewValue, out cpNewThird, out cpNewFourth);
                    ZoneSystem.instance.RemoveGlobalKey(keyJ);
                    yield return null;

                    double qNoJ = CsTsp(plantQ.P);
                    double qNoJAt = LookNow();
                    ZoneSystem.instance.SetGlobalKey(keyJ);
                    Check("cropswitch: checkpoint moved to now (one field); then the old history is no longer needed",
                        moved && cpNewAt > cpOldAt + 2000d && Math.Abs(cpNewAt - qNoJAt) < 2d && Math.Abs(cpNewValue - qRead) < 0.01 && Math.Abs(qNoJ - qRead) <= offRate[plantB] * (qNoJAt - qAfterAt) + 0.05,
                        "checkpoint " + N((float)cpOldAt, "0.0") + " -> " + N((float)cpNewAt, "0.0") + " holding " + N((float)cpNewValue, "0.000") + " (read " + N((float)qRead, "0.000") + "); without J now " + N((float)qNoJ, "0.000") + "; field '" + plantQ.Nv.GetZDO().GetString("zalnenex_cropswitch_cp", "") + "'; phase " + N((float)BiomeGrowth.Phase(plantQ.Nv.GetZDO()), "0") + " s");
                    BiomeGrowth.TestUnlimited = false;
                }

                // If the current season is not Winter, Seasons' override config entries are set
                // through BoxedValue. The old values are saved first, and overrideChanged marks
                // them for the finally block to restore. The wait uses realtimeSinceStartup for up
                // to 90 s, then allows 5 s for the change to settle.
                CsClearMonsters(meadows, 80f);
                object winter = Enum.Parse(seasonEnum, "Winter");
                if (!winter.Equals(getCurrent.Invoke(seasonState, null)))
                {
                    FieldInfo overrideField = AccessTools.Field(seasonsType, "overrideSeason");
                    FieldInfo seasonField = AccessTools.Field(seasonsType, "seasonOverrided");
                    overrideEntry = overrideField != null ? overrideField.GetValue(null) as ConfigEntryBase : null;
                    seasonEntry = seasonField != null ? seasonField.GetValue(null) as ConfigEntryBase : null;
                    if (overrideEntry == null || seasonEntry == null)
                    {
                        Skip("cropswitch: winter", "Seasons' [Season - Override] config entries are missing");
                        yield break;
                    }
                    oldOverride = overrideEntry.BoxedValue;
                    oldSeason = seasonEntry.BoxedValue;
                    overrideChanged = true;
                    seasonEntry.BoxedValue = winter;
                    overrideEntry.BoxedValue = true;
                    float deadline = Time.realtimeSinceStartup + 90f;
                    while (!winter.Equals(getCurrent.Invoke(seasonState, null)) && Time.realtimeSinceStartup < deadline)
                    {
                        yield return Rt(1f);
                    }
                    if (!winter.Equals(getCurrent.Invoke(seasonState, null)))
                    {
                        Skip("cropswitch: winter", "Seasons did not switch to Winter within 90 s");
                        yield break;
                    }
                    yield return Rt(5f);
                }

                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugEnv = "Clear";
                }
                // The fire pit sits on the ground at the fire spot reserved earlier, with fuel
                // stored at maximum in its ZDO. W2 is 1.5 m from it. W5 is far away, at 32 m back
                // and 20 m to the side, and is marked protected through its instance id, so it
                // tests protection without warmth.
                Vector3 firePos = meadows - away * 20f + side * 8f;
                firePos.y = ZoneSystem.instance.GetGroundHeight(firePos);
                GameObject fire = LookSpawn("fire_pit", firePos, spawned);
                Fireplace fireplace = fire != null ? fire.GetComponent<Fireplace>() : null;
                if (fireplace != null)
                {
                    fire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, fireplace.m_maxFuel);
                }
                CsPlant winterOpen = CsSpawn("sapling_turnip", meadows - away * 20f - side * 8f, 7777777L, 30d, true, "W1 winter turnip, open", spawned);
                CsPlant winterFire = CsSpawn("sapling_turnip", firePos + side * 1.5f, 7777777L, 30d, true, "W2 winter turnip by a campfire", spawned);
                CsPlant winterSapling = CsSpawn("Beech_Sapling", meadows - away * 24f - side * 8f, 7777777L, 30d, true, "W4 winter Beech sapling", spawned);
                CsPlant winterShield = CsSpawn("sapling_turnip", meadows - away * 32f - side * 20f, 7777777L, 30d, true, "W5 winter turnip, Seasons-protected (shield), no fire", spawned);
                if (fireplace == null || winterOpen == null || winterFire == null || winterSapling == null || winterShield == null)
                {
                    Fail("cropswitch", "could not spawn fire_pit / the winter plants");
                    yield break;
                }
                SeasonsLookOnly.TestProtectedId = winterShield.P.GetInstanceID();
                yield return Rt(4f);

                bool openWarmed;
                Check("cropswitch: winter, campfire found by Seasons' fire test, open crop not warmed",
                    BiomeGrowth.FireWarmed(winterFire.P.transform.position) && !BiomeGrowth.IsWarmed(winterOpen.P, out openWarmed),
                    "W2 fire-warmed " + BiomeGrowth.FireWarmed(winterFire.P.transform.position) + ", W1 warmed " + BiomeGrowth.IsWarmed(winterOpen.P, out openWarmed));
                // Expected winter rates over 15 s: the open crop gets 0, the fire-warmed crop Fall
                // times Factor, the greenhouse crop Fall times Factor, the sapling Seasons' winter
                // multiplier, and the protected but unwarmed crop 0. The greenhouse plant is the
                // H1 crop from the roof phase, still under its crystal pane.
                List<CsPlant> winterPlants = new List<CsPlant> { winterOpen, winterFire, crystalPlant, winterSapling, winterShield };
                double winterStart = LookNow();
                foreach (CsPlant p in winterPlants)
                {
                    p.Xa = CsTsp(p.P);
                }
                yield return Rt(15f);

                double winterTime = LookNow() - winterStart;
                float fireRate = fallMul * BiomeGrowth.Factor(winterFire.P);
                CsRate("cropswitch: winter, open crop does not grow", CsTsp(winterOpen.P) - winterOpen.Xa, winterTime, 0d, fireRate);
                CsRate("cropswitch: winter, crop by the campfire grows at Fall's speed", CsTsp(winterFire.P) - winterFire.Xa, winterTime, fireRate, 0d);
                CsRate("cropswitch: winter, greenhouse crop grows at Fall's speed", CsTsp(crystalPlant.P) - crystalPlant.Xa, winterTime, fallMul * BiomeGrowth.Factor(crystalPlant.P), 0d);
                CsRate("cropswitch: winter, sapling keeps Seasons' winter", CsTsp(winterSapling.P) - winterSapling.Xa, winterTime, winterMul, 0d);
                CsRate("cropswitch: winter, a shield-protected but unwarmed crop does not grow", CsTsp(winterShield.P) - winterShield.Xa, winterTime, 0d, BiomeGrowth.Factor(winterShield.P));
                bool shieldWarmed;
                string shieldLine = Plant_GetHoverText_Speed.Line(winterShield.P, winterShield.Nv);
                double shieldReady = CsReadyIn(winterShield, secondsToGrow, seasonState, 60d);
                // A protected crop must still be treated as unwarmed. Ready-in for 60 growth
                // seconds must exceed 60 / Factor + 1, which is what a protected spot growing at
                // full speed would report, so it must not finish this winter.
                Check("cropswitch: winter, shield-protected crop: protected, not warmed, hover 'Not growing (winter)', no Ready-in this winter",
                    SeasonsLookOnly.IsProtected(winterShield.P) && !BiomeGrowth.FireWarmed(winterShield.P.transform.position) && !BiomeGrowth.IsWarmed(winterShield.P, out shieldWarmed) && shieldLine.Contains("Not growing (winter)") && shieldReady > 60d / Math.Max(0.0001, (double)BiomeGrowth.Factor(winterShield.P)) + 1d,
                    "protected " + SeasonsLookOnly.IsProtected(winterShield.P) + ", fire-warmed " + BiomeGrowth.FireWarmed(winterShield.P.transform.position) + " (" + N(Vector3.Distance(winterShield.P.transform.position, fire.transform.position), "0.0") + " m from the campfire), line '" + shieldLine + "', Ready-in for 60 growing s " + N((float)shieldReady, "0") + " s (a protected 1x spot would say " + N((float)(60d / Math.Max(0.0001, (double)BiomeGrowth.Factor(winterShield.P))), "0") + ")");

                // The hover speed of the warmed and greenhouse crops is Fall times Biome over the
                // Seasons mean. For example, 0.8 * 1 / 0.75 ≈ 1.07 is shown as "1.07". Each line
                // must also name the reason it grows.
                string openLine = Plant_GetHoverText_Speed.Line(winterOpen.P, winterOpen.Nv);
                string fireLine = Plant_GetHoverText_Speed.Line(winterFire.P, winterFire.Nv);
                string greenLine = Plant_GetHoverText_Speed.Line(crystalPlant.P, crystalPlant.Nv);
                string fireWant = ((float)(fallMul * BiomeGrowth.Biome(winterFire.P) / meanMul)).ToString("0.##", CultureInfo.InvariantCulture);
                string greenWant = ((float)(fallMul * BiomeGrowth.Biome(crystalPlant.P) / meanMul)).ToString("0.##", CultureInfo.InvariantCulture);
                Check("cropswitch: winter hover lines",
                    openLine.Contains("Not growing (winter)") && CsShown(fireLine) == fireWant && fireLine.Contains("(warmed by fire)") && CsShown(greenLine) == greenWant && greenLine.Contains("(greenhouse)"),
                    "open '" + openLine + "'; fire '" + fireLine + "' (want " + fireWant + "x); greenhouse '" + greenLine + "' (want " + greenWant + "x)");

                // Seasons' perish postfix is called directly, each time with Status Healthy.
                // Reflection copies by-ref parameters back into the argument array, so cropArgs[1]
                // shows the status the postfix left behind. LastSkipped is read right after each
                // call, because the second call overwrites it.
                Type perishType = AccessTools.TypeByName("Seasons.SeasonStatePatches+Pickable_UpdateHealth_PlantsPerishInWinter");
                MethodInfo perish = perishType != null ? AccessTools.Method(perishType, "Postfix") : null;
                if (perish == null)
                {
                    Fail("cropswitch: winter perish", "Seasons' plant winter-perish postfix not found");
                }
                else
                {
                    try
                    {
                        object[] cropArgs = new object[] { winterOpen.P, Plant.Status.Healthy, false };
                        perish.Invoke(null, cropArgs);
                        bool cropSkipped = Seasons_PlantPerish_Crops.LastSkipped;
                        object[] saplingArgs = new object[] { winterSapling.P, Plant.Status.Healthy, false };
                        perish.Invoke(null, saplingArgs);
                        bool saplingSkipped = Seasons_PlantPerish_Crops.LastSkipped;
                        Check("cropswitch: winter, a crop never withers (Seasons' rule skipped; sapling keeps it)",
                            cropSkipped && (Plant.Status)cropArgs[1] == Plant.Status.Healthy && !saplingSkipped,
                            "crop skipped " + cropSkipped + " status " + cropArgs[1] + "; sapling skipped " + saplingSkipped + " status " + saplingArgs[1] + " (Seasons withers only at winter x0; ours is x" + N(winterMul, "0.##") + ")");
                    }
                    catch (Exception ex)
                    {
                        Fail("cropswitch: winter perish", "calling Seasons' perish postfix threw " + ex.GetType().Name + ": " + ex.Message);
                    }
                }

                // The Seasons helper is asked whether a ripe turnip and a raspberry bush would
                // perish. Only the turnip's answer is checked, and it must be false. The bush's
                // answer is just reported alongside whether each counts as a field crop.
                MethodInfo checkPerish = AccessTools.Method(AccessTools.TypeByName("Seasons.ControlledComponentsExtentions"), "CheckForPerishInWinter", new Type[] { typeof(Pickable) });
                GameObject turnip = LookSpawn("Pickable_Turnip", meadows - away * 26f, spawned);
                GameObject bush = LookSpawn("RaspberryBush", meadows - away * 28f, spawned);
                yield return null;

                Pickable turnipPickable = turnip != null ? turnip.GetComponent<Pickable>() : null;
                Pickable bushPickable = bush != null ? bush.GetComponent<Pickable>() : null;
                if (checkPerish == null || turnipPickable == null || bushPickable == null)
                {
                    Fail("cropswitch: ripe crop perish", "CheckForPerishInWinter / Pickable_Turnip / RaspberryBush missing");
                }
                else
                {
                    try
                    {
                        bool turnipPerish = (bool)checkPerish.Invoke(null, new object[] { turnipPickable });
                        bool bushPerish = (bool)checkPerish.Invoke(null, new object[] { bushPickable });
                        Check("cropswitch: winter, a ripe field crop never perishes; a berry bush keeps Seasons' rule",
                            !turnipPerish && BiomeGrowth.IsFieldCrop(turnipPickable) && !BiomeGrowth.IsFieldCrop(bushPickable),
                            "Pickable_Turnip perish " + turnipPerish + " (field crop " + BiomeGrowth.IsFieldCrop(turnipPickable) + "); RaspberryBush perish " + bushPerish + " (Seasons' own answer, field crop " + BiomeGrowth.IsFieldCrop(bushPickable) + ")");
                    }
                    catch (Exception ex)
                    {
                        Fail("cropswitch: ripe crop perish", "CheckForPerishInWinter threw " + ex.GetType().Name + ": " + ex.Message);
                    }
                }

                // While the season is still winter, switching ON must make even the open crop grow
                // at vanillaSpeed over 8 s. The switch is then returned to OFF. If forcing ON
                // fails, this step is skipped without a check.
                if (SeasonsLookOnly.ForceForTest(1))
                {
                    double openBefore = CsTsp(winterOpen.P);
                    double openAt = LookNow();
                    yield return Rt(8f);
                    CsRate("cropswitch: winter + ON, open crop grows at Tam's speed", CsTsp(winterOpen.P) - openBefore, LookNow() - openAt, vanillaSpeed, 0d);
                    SeasonsLookOnly.ForceForTest(0);
                }
            }
            finally
            {
                // Cleanup runs whether the iterator finishes, hits a yield break, or is disposed.
                // It restores the Seasons override entries and the debug weather, removes only the
                // interval keys this run set, and kills every spawned object that still exists.
                if (overrideChanged)
                {
                    overrideEntry.BoxedValue = oldOverride;
                    seasonEntry.BoxedValue = oldSeason;
                }
                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugEnv = oldEnv;
                }
                if (ZoneSystem.instance != null)
                {
                    foreach (string key in new string[] { keyI, keyJ, keyK, keyL })
                    {
                        if (key != null)
                        {
                            ZoneSystem.instance.RemoveGlobalKey(key);
                        }
                    }
                }
                foreach (GameObject leftover in spawned)
                {
                    if (leftover != null)
                    {
                        Kill(leftover);
                    }
                }
            }
        }
    }
}
