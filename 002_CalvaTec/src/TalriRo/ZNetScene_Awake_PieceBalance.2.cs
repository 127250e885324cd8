/*
 * Rewrites the build-piece prefabs held by the networked scene so they match a balance profile. It
 * runs once right after the scene wakes, and again whenever ApplyTo is called on the live scene.
 * Each pass first restores everything recorded under the "piece" undo group. It then walks the
 * profile's tables in a fixed order, registering a closure that puts the old value back before
 * each new value is written. Prefab lookups go through Get and each edit runs inside Try, so an
 * absent prefab or a thrown exception only adds an entry to the missing list and the pass
 * continues. The static side tables filled here hold installed cost arrays, created fires, flame
 * names and smoke specs; they outlive the call, and ReassertCosts uses the cost table to reinstall
 * costs later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using CalvaTec;
using HarmonyLib;
using UnityEngine;

namespace TalriRo
{
    // Applies the active piece balance to the scene's prefabs after ZNetScene.Awake: health,
    // costs, support material, names, comfort, fuel, warmth, durability, lights, smoke, heat
    // zones, torch sounds and crafting station ranges. Previous edits are undone before each
    // application, so every call is one clean pass.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_PieceBalance
    {
        /// <summary>
        /// Undo group name that every edit in this class is recorded under; Restore(G) at the start
        /// of ApplyTo rolls back exactly these entries.
        /// </summary>
        private const string G = "piece";
        /// <summary>
        /// Runs after ZNetScene.Awake has filled its prefab list. It is ordered after the listed
        /// patch owners and at last priority, so pieces they register are already present when the
        /// balance is applied.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyAfter("balrond.astafaraios.BalrondConstructions", "balrond.astafaraios.BalrondFurnitureReborn",
                      "balrond.astafaraios.BalrondShipyard", "org.bepinex.helpers.PieceManager",
                      "Raelaziel.OdinArchitect", "odinplus.plugins.odinskingdom",
                      "Harmony.Gravebear.OdinsFoodBarrels", "com.jotunn.jotunn")]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ZNetScene __instance)
        {
            // Startup uses the current profile; ApplyTo can be called again later with another
            // profile on the already initialized scene.
            ApplyTo(__instance, PrireTo.Balance.Current);
        }

        // Apply a balance profile's piece values to an already-initialized ZNetScene: undoes
        // previous piece edits first (so each call is one clean application), then sets the
        // values from the profile.
        internal static void ApplyTo(ZNetScene scene, PrireTo.Balance b)
        {
            // A null scene or profile returns before the undo, so earlier edits stay in place.
            if (scene == null || b == null) return;
            // Must come before every write: each Remember below captures the value found at that
            // moment. Restoring first makes those captured values the unbalanced ones and keeps a
            // second call from stacking edits, such as a light range scaled x1.5 twice.
            PrireTo.Undo.Restore(G);
            s_costSet.Clear();          // recorded costs die with the undo; re-recorded below
            // Collects prefab names that were absent, lacked the needed component, were skipped or
            // threw; all are reported in one warning at the end.
            var missing = new List<string>();

            // Per-category success counters, logged against each table's size, e.g. "40/42
            // health".
            int health = 0, costs = 0, support = 0, names = 0, comfort = 0, fire = 0, fuelSystems = 0, warmth = 0, durability = 0, lights = 0, smoke = 0;
            // Health: sets the WearNTear hit points of each named prefab to the profile value.
            foreach (KeyValuePair<string, float> kv in b.Health)
                Try(missing, kv.Key, delegate
                {
                    WearNTear wnt = Get<WearNTear>(scene, kv.Key);
                    if (wnt == null) { missing.Add(kv.Key); return; }
                    float old = wnt.m_health;
                    // The closure captures old, so restoring the group sets m_health back to the
                    // value seen before this write.
                    PrireTo.Undo.Remember(G, wnt, "health", delegate { wnt.m_health = old; });
                    wnt.m_health = kv.Value;
                    health++;
                });

            // Costs: replaces each piece's requirement array wholesale with one built from the
            // profile rows.
            foreach (KeyValuePair<string, List<PrireTo.Req>> kv in b.Costs)
                Try(missing, kv.Key, delegate
                {
                    Piece piece = Get<Piece>(scene, kv.Key);
                    if (piece == null) { missing.Add(kv.Key); return; }
                    // Pieces the recipe helper flags keep their current cost and are logged there
                    // instead of being counted.
                    if (GarnoTia.VanillaRecipes.SkipZalneNexCost(kv.Key))
                    {
                        GarnoTia.VanillaRecipes.LogSkippedCost(kv.Key);
                        return;
                    }

                    var list = new List<Piece.Requirement>();
                    for (int i = 0; i < kv.Value.Count; i++)
                    {
                        ItemDrop drop = Get<ItemDrop>(scene, kv.Value[i].Item);
                        // One unknown item abandons the whole piece before anything is assigned,
                        // so a piece never gets a partial list; the entry names both the piece and
                        // the item.
                        if (drop == null) { missing.Add(kv.Key + " (item " + kv.Value[i].Item + ")"); return; }
                        // One requirement per item: same-name rows merge their amounts.
                        Piece.Requirement req = list.Find(delegate(Piece.Requirement x) { return x.m_resItem == drop; });
                        // Matching is by ItemDrop reference. For example, rows Wood 2, Stone 4,
                        // Wood 3 give two requirements: Wood 5 and Stone 4.
                        if (req != null) req.m_amount += kv.Value[i].Amount;
                        else
                        {
                            req = new Piece.Requirement();
                            req.m_resItem = drop;
                            req.m_amount = kv.Value[i].Amount;
                            // New requirements have no per-level amount and are flagged
                            // recoverable.
                            req.m_amountPerLevel = 0;
                            req.m_recover = true;
                            list.Add(req);
                        }
                    }
                    Piece.Requirement[] resources = list.ToArray();
                    Piece.Requirement[] old = piece.m_resources;
                    // Registered only after the list is fully built, so a piece abandoned above
                    // leaves no undo entry.
                    PrireTo.Undo.Remember(G, piece, "cost", delegate { piece.m_resources = old; });
                    piece.m_resources = resources;
                    // Recorded so the costs can be reasserted if something overwrites them later.
                    s_costSet[kv.Key] = resources;
                    costs++;
                });

            // Stone support: every listed piece gets the Ashstone material type, whatever it had.
            foreach (string name in b.StoneSupport)
                Try(missing, name, delegate
                {
                    WearNTear wnt = Get<WearNTear>(scene, name);
                    if (wnt == null) { missing.Add(name); return; }
                    WearNTear.MaterialType old = wnt.m_materialType;
                    PrireTo.Undo.Remember(G, wnt, "material", delegate { wnt.m_materialType = old; });
                    wnt.m_materialType = WearNTear.MaterialType.Ashstone;
                    support++;
                });

            int materials = 0;
            // Support: like the stone list but with a material per piece. It runs after
            // StoneSupport, so a piece named in both ends with this table's material.
            foreach (KeyValuePair<string, WearNTear.MaterialType> kv in b.Support)
                Try(missing, kv.Key, delegate
                {
                    WearNTear wnt = Get<WearNTear>(scene, kv.Key);
                    if (wnt == null) { missing.Add(kv.Key); return; }
                    WearNTear.MaterialType old = wnt.m_materialType;
                    PrireTo.Undo.Remember(G, wnt, "material", delegate { wnt.m_materialType = old; });
                    wnt.m_materialType = kv.Value;
                    materials++;
                });

            // Names: replaces the piece's name field with the profile string.
            foreach (KeyValuePair<string, string> kv in b.Names)
                Try(missing, kv.Key, delegate
                {
                    Piece piece = Get<Piece>(scene, kv.Key);
                    if (piece == null) { missing.Add(kv.Key); return; }
                    string old = piece.m_name;
                    PrireTo.Undo.Remember(G, piece, "name", delegate { piece.m_name = old; });
                    piece.m_name = kv.Value;
                    names++;
                });
            // Comfort value pairs a comfort group name with a comfort level.
            foreach (KeyValuePair<string, KeyValuePair<string, int>> kv in b.Comfort)
                Try(missing, kv.Key, delegate
                {
                    Piece piece = Get<Piece>(scene, kv.Key);
                    if (piece == null) { missing.Add(kv.Key); return; }
                    Piece.ComfortGroup oldG = piece.m_comfortGroup;
                    int oldC = piece.m_comfort;
                    PrireTo.Undo.Remember(G, piece, "comfort", delegate
                    {
                        piece.m_comfortGroup = oldG;
                        piece.m_comfort = oldC;
                    });
                    // Parsed case-insensitively. An unknown group name throws, Try records the
                    // message, and neither field is changed.
                    piece.m_comfortGroup = (Piece.ComfortGroup)Enum.Parse(typeof(Piece.ComfortGroup), kv.Value.Key, true);
                    piece.m_comfort = kv.Value.Value;
                    comfort++;
                });

            // Fire: value [0] is max fuel and [1] seconds per fuel unit; an array shorter than two
            // throws inside Try.
            foreach (KeyValuePair<string, float[]> kv in b.Fire)
                Try(missing, kv.Key, delegate
                {
                    Fireplace fp = Get<Fireplace>(scene, kv.Key);
                    if (fp == null) { missing.Add(kv.Key); return; }
                    // Snapshots every Fireplace field this class may write, so a fire also handled
                    // by AddFuelSystem has all of its fields covered.
                    RememberFuel(fp);
                    fp.m_maxFuel = kv.Value[0];
                    fp.m_secPerFuel = kv.Value[1];
                    // Keeps the initial fuel within the new capacity: start 10 with max 6 becomes
                    // 6.
                    if (fp.m_startFuel > fp.m_maxFuel) fp.m_startFuel = fp.m_maxFuel;
                    fire++;
                });

            // New fuel-burning pieces: a fire on the twin's scheme (item, rate, effects) with
            // the configured capacity.
            foreach (KeyValuePair<string, KeyValuePair<string, float>> kv in b.FuelSystem)
                Try(missing, kv.Key, delegate
                {
                    // Key is the piece to fuel; the value pairs a twin prefab name with a
                    // capacity. Both prefabs must resolve, and the twin needs a Fireplace on its
                    // root.
                    GameObject prefab = scene.GetPrefab(kv.Key);
                    GameObject source = scene.GetPrefab(kv.Value.Key);
                    Fireplace twin = source != null ? source.GetComponent<Fireplace>() : null;
                    if (prefab == null || twin == null)
                    {
                        missing.Add(kv.Key + " (or twin " + kv.Value.Key + ")");
                        return;
                    }

                    // False means the piece had no Fireplace and could not get one, because it has
                    // no ZNetView or no flame parts.
                    if (AddFuelSystem(prefab, twin, kv.Value.Value)) fuelSystems++;
                    else missing.Add(kv.Key + " (no flame parts found)");
                });

            // Warmth: heat, cozy warmth or none for the piece's heat areas, with a radius.
            // Torch-like pieces give no cozy warmth under a season-exempt profile.
            foreach (KeyValuePair<string, KeyValuePair<string, float>> kv in b.Warmth)
                Try(missing, kv.Key, delegate
                {
                    // Warmth value pairs a kind ("heat", "warm" or "none") with a radius in world
                    // units.
                    GameObject prefab = scene.GetPrefab(kv.Key);
                    if (prefab == null) { missing.Add(kv.Key); return; }
                    string kind = kv.Value.Key;
                    // Case-insensitive substring match on the prefab name, so any name containing
                    // "candle" or "sconce" counts.
                    if (kind == "warm" && s_torchLike.IsMatch(kv.Key) && SeasonExempt.ProfileExempt)
                        kind = "none";
                    // False when no effect area on the prefab carries a heat or cozy-warm bit.
                    if (SetWarmth(prefab, kind, kv.Value.Value)) warmth++;
                    else missing.Add(kv.Key + " (no heat area)");
                });

            foreach (KeyValuePair<string, float[]> kv in b.Durability)
                Try(missing, kv.Key, delegate
                {
                    // Durability targets item prefabs, not pieces: [0] is max durability and [1]
                    // the gain per level.
                    ItemDrop item = Get<ItemDrop>(scene, kv.Key);
                    if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null) { missing.Add(kv.Key); return; }
                    ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
                    float oldMax = shared.m_maxDurability;
                    float oldPer = shared.m_durabilityPerLevel;
                    // The undo entry is keyed on the SharedData object, which the closure also
                    // captures.
                    PrireTo.Undo.Remember(G, shared, "durability", delegate
                    {
                        shared.m_maxDurability = oldMax;
                        shared.m_durabilityPerLevel = oldPer;
                    });
                    shared.m_maxDurability = kv.Value[0];
                    shared.m_durabilityPerLevel = kv.Value[1];
                    durability++;
                });

            // Light range (and optional intensity), scaled so the strongest light matches.
            foreach (KeyValuePair<string, float> kv in b.LightRange)
                Try(missing, kv.Key, delegate
                {
                    // LightRange value is the target range for the strongest light on the prefab.
                    GameObject prefab = scene.GetPrefab(kv.Key);
                    if (prefab == null) { missing.Add(kv.Key); return; }
                    float intensity;
                    // -1 means no intensity is configured, which SetLightRange turns into an
                    // intensity scale of 1.
                    if (!b.LightIntensity.TryGetValue(kv.Key, out intensity)) intensity = -1f;
                    if (SetLightRange(prefab, kv.Value, intensity)) lights++;
                    else missing.Add(kv.Key + " (no light)");
                });

            // Smoke: "none" removes it; otherwise the twin's smoke is copied, placed at the twin's
            // offset, 0.3 m above the highest mesh point ("top"), or with the torch smoke
            // interval ("light").
            foreach (KeyValuePair<string, KeyValuePair<string, string>> kv in b.Smoke)
                Try(missing, kv.Key, delegate
                {
                    // Smoke value pairs a twin prefab name with a mode: "none", "top", "light", or
                    // any other string for placement at the twin's offset.
                    GameObject prefab = scene.GetPrefab(kv.Key);
                    if (prefab == null) { missing.Add(kv.Key); return; }
                    // "none" needs no twin and always counts as done.
                    if (kv.Value.Value == "none") { RemoveSmoke(prefab); smoke++; return; }
                    GameObject twin = scene.GetPrefab(kv.Value.Key);
                    if (twin == null) { missing.Add(kv.Key + " (twin " + kv.Value.Key + ")"); return; }
                    if (AddSmoke(prefab, twin, kv.Value.Value)) smoke++;
                    else missing.Add(kv.Key + " (no smoke on twin, or no fire)");
                });

            // Fire smoke: the spawn interval of every buildable fire's smoke spawners.
            int fireSmoke = 0;
            // Built only when one of the two passes below will read it; the condition is the union
            // of their conditions.
            List<GameObject> buildableFires = null;
            // Multipliers within 0.001 of 1 are treated as unchanged, so the default profile skips
            // the full prefab scan.
            if (Math.Abs(b.FireSmoke - 1f) > 0.001f || (Math.Abs(b.HeatZoneScale - 1f) > 0.001f && !SeasonExempt.ProfileExempt))
                buildableFires = BuildableFires(scene);
            if (Math.Abs(b.FireSmoke - 1f) > 0.001f)
            {
                foreach (GameObject go in buildableFires)
                    Try(missing, go.name + " (fire smoke)", delegate
                    {
                        // Pieces whose smoke is removed or set to torch smoke keep their interval.
                        KeyValuePair<string, string> sm;
                        // Applies to pieces not listed in Smoke, or listed with "top" or a
                        // twin-offset mode.
                        if (!b.Smoke.TryGetValue(go.name, out sm) || (sm.Value != "none" && sm.Value != "light"))
                            foreach (SmokeSpawner sp in go.GetComponentsInChildren<SmokeSpawner>(true))
                            {
                                // Per-iteration copy, so each closure restores its own spawner.
                                SmokeSpawner s = sp;
                                float interval = s.m_interval;
                                PrireTo.Undo.Remember(G, s, "fireSmoke", delegate { s.m_interval = interval; });
                                // Dividing the interval raises the spawn rate: a multiplier of 2
                                // turns a 0.5 s interval into 0.25 s.
                                s.m_interval = interval / b.FireSmoke;
                                fireSmoke++;
                            }
                    });
            }
            // Read from another helper and only reported here. For example, r = 0.75 gives
            // 1/(1-0.75) = 4, so "every 4th real puff dropped"; at r ≥ 0.999 it prints "-".
            float r = FireSmokeMult.Mult;
            PieceBalancePlugin.Log.LogInfo("Fire smoke: " + string.Join(", ", FireSmokeMult.Prefabs().ToArray()) + " spawn x" + r
                + " of their puffs ([fires] smoke_mult; every "
                + (r < 0.999f ? (1f / Mathf.Max(0.001f, 1f - r)).ToString("0.#") : "-")
                + "th real puff dropped), on top of fire_smoke x" + b.FireSmoke + ".");

            // Heat zones: the heat areas of buildable fires, scaled as configured.
            int heatZones = 0, heatOdd = 0;
            // Skipped under a season-exempt profile. This is the same test as the second clause
            // above, so buildableFires is set whenever this loop runs.
            if (Math.Abs(b.HeatZoneScale - 1f) > 0.001f && !SeasonExempt.ProfileExempt)
                foreach (GameObject go in buildableFires)
                    Try(missing, go.name + " (heat zone)", delegate
                    {
                        int odd;
                        // odd counts heat areas whose collider shape ScaleHeat cannot resize.
                        heatZones += ScaleHeat(go, b.HeatZoneScale, out odd);
                        heatOdd += odd;
                    });
            if (heatOdd > 0)
                PieceBalancePlugin.Log.LogWarning("Heat zones: " + heatOdd + " fire heat area(s) have a collider shape that can't be scaled - left as they are.");

            // Torch sounds: volume of the pieces with torch smoke.
            int torchSounds = 0;
            // Only pieces whose Smoke mode is "light" get their sounds scaled; prefabs not found
            // here are skipped without a missing entry.
            if (Math.Abs(b.TorchSoundVolume - 1f) > 0.001f)
                foreach (KeyValuePair<string, KeyValuePair<string, string>> kv in b.Smoke)
                {
                    if (kv.Value.Value != "light") continue;
                    GameObject prefab = scene.GetPrefab(kv.Key);
                    if (prefab != null) torchSounds += ScaleSound(prefab, b.TorchSoundVolume);
                }

            PieceBalancePlugin.Log.LogInfo("New fuel systems " + fuelSystems + "/" + b.FuelSystem.Count + ", light "
                + lights + "/" + b.LightRange.Count + ", smoke " + smoke + "/" + b.Smoke.Count
                + ", torch sounds x" + b.TorchSoundVolume + ": " + torchSounds
                + ", heat zones x" + b.HeatZoneScale + ": " + heatZones
                + ", fire smoke x" + b.FireSmoke + ": " + fireSmoke + ".");

            PieceBalancePlugin.Log.LogInfo("Comfort " + comfort + "/" + b.Comfort.Count + ", fuel " + fire + "/" + b.Fire.Count + ", warmth " + warmth + "/" + b.Warmth.Count + ", durability " + durability + "/" + b.Durability.Count + ".");

            // Crafting stations: the build radius (and the per-upgrade bonus) scales, and so does
            // each station extension's maximum distance from its station.
            int stationRanges = 0, stationExtensions = 0;
            string bench = "";
            // When either multiplier differs from 1, both loops run; the unchanged one multiplies
            // by 1 but still records undo entries.
            if (Math.Abs(b.StationBuildRange - 1f) > 0.001f || Math.Abs(b.StationUpgradeDistance - 1f) > 0.001f)
            {
                foreach (GameObject prefab in scene.m_prefabs)
                {
                    if (prefab == null) continue;
                    foreach (CraftingStation st in prefab.GetComponentsInChildren<CraftingStation>(true))
                    {
                        // Example: range 20 and 4 per level with multiplier 1.5 become 30 and 6.
                        float range = st.m_rangeBuild, extra = st.m_extraRangePerLevel;
                        PrireTo.Undo.Remember(G, st, "rangeBuild", delegate { st.m_rangeBuild = range; st.m_extraRangePerLevel = extra; });
                        st.m_rangeBuild = range * b.StationBuildRange;
                        st.m_extraRangePerLevel = extra * b.StationBuildRange;
                        stationRanges++;
                        // Used only for the summary log line.
                        if (prefab.name == "piece_workbench") bench = " (workbench " + st.m_rangeBuild.ToString("0.#") + " m +" + st.m_extraRangePerLevel.ToString("0.#") + " per upgrade)";
                    }
                    foreach (StationExtension e in prefab.GetComponentsInChildren<StationExtension>(true))
                    {
                        float dist = e.m_maxStationDistance;
                        PrireTo.Undo.Remember(G, e, "maxStationDistance", delegate { e.m_maxStationDistance = dist; });
                        // Extensions scale by their own multiplier, independent of the build
                        // radius.
                        e.m_maxStationDistance = dist * b.StationUpgradeDistance;
                        stationExtensions++;
                    }
                }
            }
            // Stations and extensions already standing in the world take their prefab's values.
            int stationStandingFixed = 0;
            // Copies the current prefab values onto each station instance in the loaded world, so
            // the multipliers reach stations already built. It runs even when both multipliers are
            // 1, bringing instances back to the restored prefab values. These instance writes are
            // not recorded for undo; the next call rewrites them.
            foreach (CraftingStation st in UnityEngine.Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None))
            {
                GameObject src = scene.GetPrefab(Utils.GetPrefabName(st.gameObject));
                CraftingStation protoSt = src != null ? src.GetComponentInChildren<CraftingStation>(true) : null;
                // Skips instances without a matching prefab component, and the prefab's own
                // component if the search returns it.
                if (protoSt == null || protoSt == st) continue;
                st.m_rangeBuild = protoSt.m_rangeBuild;
                st.m_extraRangePerLevel = protoSt.m_extraRangePerLevel;
                stationStandingFixed++;
            }
            foreach (StationExtension ext in UnityEngine.Object.FindObjectsByType<StationExtension>(FindObjectsSortMode.None))
            {
                GameObject src = scene.GetPrefab(Utils.GetPrefabName(ext.gameObject));
                StationExtension protoSt = src != null ? src.GetComponentInChildren<StationExtension>(true) : null;
                if (protoSt == null || protoSt == ext) continue;
                ext.m_maxStationDistance = protoSt.m_maxStationDistance;
                stationStandingFixed++;
            }
            PieceBalancePlugin.Log.LogInfo("Crafting stations x" + b.StationBuildRange.ToString("0.##") + " build radius: "
                + stationRanges + " stations" + bench + "; upgrades x" + b.StationUpgradeDistance.ToString("0.##") + " distance: "
                + stationExtensions + " (" + stationStandingFixed + " already standing updated).");
            PieceBalancePlugin.Log.LogInfo("Piece balance applied (" + b.Source + "): " + health + "/" + b.Health.Count
                + " health, " + costs + "/" + b.Costs.Count + " costs, " + support + "/" + b.StoneSupport.Count
                + " stone-support, " + materials + "/" + b.Support.Count + " support, " + names + "/" + b.Names.Count + " names.");
            // Reports every absent, skipped or failed entry together.
            if (missing.Count > 0)
                PieceBalancePlugin.Log.LogWarning("Not found or skipped (left unchanged): " + string.Join(", ", missing.ToArray()));
        }

        // Puts the recorded cost arrays back on pieces whose requirements were replaced.
        internal static int ReassertCosts(IEnumerable<Piece> pieces)
        {
            int count = 0;
            // Nothing recorded means nothing to reinstall.
            if (pieces == null || s_costSet.Count == 0) return 0;
            foreach (Piece piece in pieces)
            {
                Piece.Requirement[] cost;
                // Matches by exact ordinal GameObject name against the recorded prefab names.
                if (piece == null || !s_costSet.TryGetValue(piece.gameObject.name, out cost)
                    || object.ReferenceEquals(piece.m_resources, cost)) continue;
                piece.m_resources = cost;
                count++;
            }
            return count;
        }

        internal static int ReassertCosts(ZNetScene scene)
        {
            if (scene == null || s_costSet.Count == 0) return 0;
            var pieces = new List<Piece>();
            // Resolves each recorded name to its prefab's root Piece; names no longer in the scene
            // are dropped.
            foreach (string name in s_costSet.Keys)
            {
                Piece piece = Get<Piece>(scene, name);
                if (piece != null) pieces.Add(piece);
            }
            return ReassertCosts(pieces);
        }

        // Everything buildable with a Fireplace that isn't a ship.
        private static List<GameObject> BuildableFires(ZNetScene scene)
        {
            var list = new List<GameObject>();
            foreach (GameObject go in scene.m_prefabs)
            {
                // Needs a Piece on the root and a Fireplace anywhere below it, inactive children
                // included.
                if (go == null || go.GetComponent<Piece>() == null || go.GetComponentInChildren<Fireplace>(true) == null) continue;
                // Ships are excluded even when they carry both components.
                if (go.GetComponent<Ship>() != null) continue;
                list.Add(go);
            }
            return list;
        }

        /// <summary>
        /// Runs one edit and turns any exception into a missing entry with its message. One bad row
        /// cannot stop the pass, but writes made before the throw stay in place.
        /// </summary>
        private static void Try(List<string> missing, string what, Action work)
        {
            try
            {
                work();
            }
            catch (Exception e)
            {
                missing.Add(what + " (error: " + e.Message + ")");
            }
        }

        /// <summary>
        /// Captures the fourteen Fireplace fields that the Fire table and AddFuelSystem write, in a
        /// single undo entry that puts all of them back together.
        /// </summary>
        private static void RememberFuel(Fireplace fp)
        {
            float max = fp.m_maxFuel;
            float sec = fp.m_secPerFuel;
            float start = fp.m_startFuel;
            bool inf = fp.m_infiniteFuel;
            ItemDrop item = fp.m_fuelItem;
            bool noCover = fp.m_disableCoverCheck;
            bool canOff = fp.m_canTurnOff;
            bool refill = fp.m_canRefill;
            float terrain = fp.m_checkTerrainOffset;
            float coverOff = fp.m_coverCheckOffset;
            float hold = fp.m_holdRepeatInterval;
            float half = fp.m_halfThreshold;
            EffectList added = fp.m_fuelAddedEffects;
            EffectList toggle = fp.m_toggleOnEffects;
            PrireTo.Undo.Remember(G, fp, "fuel", delegate
            {
                fp.m_maxFuel = max;
                fp.m_secPerFuel = sec;
                fp.m_startFuel = start;
                fp.m_infiniteFuel = inf;
                fp.m_fuelItem = item;
                fp.m_disableCoverCheck = noCover;
                fp.m_canTurnOff = canOff;
                fp.m_canRefill = refill;
                fp.m_checkTerrainOffset = terrain;
                fp.m_coverCheckOffset = coverOff;
                fp.m_holdRepeatInterval = hold;
                fp.m_halfThreshold = half;
                fp.m_fuelAddedEffects = added;
                fp.m_toggleOnEffects = toggle;
            });
        }

        // The outermost children carrying a light, particles, an effect area or a sound, that
        // are not meshes and not plain colliders.
        internal static List<Transform> FlameParts(Transform root)
        {
            var parts = new List<Transform>();
            // Includes inactive children; the root itself is never a part.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t == root) continue;
                // A candidate must carry at least one flame-related component.
                bool flame = t.GetComponent<Light>() != null || t.GetComponent<ParticleSystem>() != null
                    || t.GetComponent<EffectArea>() != null || t.GetComponent<AudioSource>() != null;
                // Anything with a mesh renderer is treated as structure, not flame.
                if (!flame || t.GetComponent<MeshRenderer>() != null) continue;
                // A collider disqualifies the transform unless it also carries an effect area.
                if (t.GetComponent<Collider>() != null && t.GetComponent<EffectArea>() == null) continue;
                bool nested = false;
                // Keeps only the outermost parts. Because a parent is listed before its children,
                // a flame object with a light child yields just the flame object.
                foreach (Transform p in parts)
                {
                    if (t.IsChildOf(p))
                    {
                        nested = true;
                        break;
                    }
                }
                if (!nested) parts.Add(t);
            }
            return parts;
        }

        private static bool AddFuelSystem(GameObject prefab, Fireplace twin, float capacity)
        {
            Fireplace fp = prefab.GetComponent<Fireplace>();
            if (fp == null)
            {
                // Creating a fire needs a network view and at least one flame part; otherwise it
                // returns false with nothing changed.
                if (prefab.GetComponent<ZNetView>() == null || FlameParts(prefab.transform).Count == 0) return false;
                fp = prefab.AddComponent<Fireplace>();
                fp.m_enabledObject = null;
                // Starts as infinite fuel; set to finite below once the twin's values are copied.
                fp.m_infiniteFuel = true;
                Piece torchPiece = prefab.GetComponent<Piece>();
                if (torchPiece != null) fp.m_name = torchPiece.m_name;
                // s_ours marks fires created here; they start full and get a flame record.
                s_ours.Add(fp);
                // The optional type is looked up by name; when it resolves, one instance is added
                // unless the prefab already has it.
                if (s_lightEnabler != null && prefab.GetComponent(s_lightEnabler) == null)
                    prefab.AddComponent(s_lightEnabler);   // flame on/off follows the fire
            }

            // A fire created on an earlier call is still on the prefab and still in s_ours, so it
            // again gets the flame record and full start fuel.
            if (s_ours.Contains(fp))
            {
                string key = prefab.name;
                s_flameFor.Add(key);
                // The undo removes the name, so the flame record lasts only as long as this
                // application.
                PrireTo.Undo.Remember(G, fp, "flameSpec", delegate { s_flameFor.Remove(key); });
            }

            RememberFuel(fp);
            fp.m_fuelItem = twin.m_fuelItem;
            fp.m_secPerFuel = twin.m_secPerFuel;
            fp.m_maxFuel = capacity;
            // Example with capacity 10: a created fire starts with 10; an existing fire gets
            // min(15, 10) = 10 if the twin starts with 15, or 3 if it starts with 3.
            fp.m_startFuel = s_ours.Contains(fp) ? capacity : Mathf.Min(twin.m_startFuel, capacity);
            fp.m_infiniteFuel = false;
            fp.m_disableCoverCheck = twin.m_disableCoverCheck;
            fp.m_checkTerrainOffset = twin.m_checkTerrainOffset;
            fp.m_coverCheckOffset = twin.m_coverCheckOffset;
            fp.m_holdRepeatInterval = twin.m_holdRepeatInterval;
            fp.m_halfThreshold = twin.m_halfThreshold;
            fp.m_canTurnOff = twin.m_canTurnOff;
            // Refilling is always allowed, whatever the twin says.
            fp.m_canRefill = true;
            fp.m_fuelAddedEffects = twin.m_fuelAddedEffects;
            fp.m_toggleOnEffects = twin.m_toggleOnEffects;
            return true;
        }

        private static bool SetLightRange(GameObject prefab, float range, float intensity)
        {
            Light[] lights = prefab.GetComponentsInChildren<Light>(true);
            if (lights.Length == 0) return false;
            float maxRange = 0f;
            float maxIntensity = 0f;
            // The first pass records undo entries and finds the largest range and intensity.
            foreach (Light light in lights)
            {
                Light l = light;
                float r0 = l.range;
                float i0 = l.intensity;
                PrireTo.Undo.Remember(G, l, "light", delegate
                {
                    l.range = r0;
                    l.intensity = i0;
                });
                if (l.range > maxRange) maxRange = l.range;
                if (l.intensity > maxIntensity) maxIntensity = l.intensity;
            }
            // If every range is zero, it returns false; the undo entries just registered restore
            // unchanged values.
            if (maxRange <= 0f) return false;
            // Example: lights of 4 m and 8 m with target 12 give a scale of 1.5, so 6 m and 12 m;
            // the ratio between lights is kept.
            float rangeScale = range / maxRange;
            // Intensity is likewise scaled relative to the brightest light; without a positive
            // configured intensity, the scale is 1.
            float intensityScale = intensity > 0f && maxIntensity > 0f ? intensity / maxIntensity : 1f;
            foreach (Light light in lights)
            {
                light.range *= rangeScale;
                light.intensity *= intensityScale;
            }
            return true;
        }

        // Unwires the fire's smoke spawner and disables every smoke spawner on the piece.
        private static void RemoveSmoke(GameObject prefab)
        {
            Fireplace fp = prefab.GetComponent<Fireplace>();
            if (fp != null)
            {
                SmokeSpawner wired = fp.m_smokeSpawner;
                PrireTo.Undo.Remember(G, fp, "smokeWire", delegate { fp.m_smokeSpawner = wired; });
                // The fire no longer references any spawner, and the loop below disables them all,
                // inactive ones included.
                fp.m_smokeSpawner = null;
            }
            foreach (SmokeSpawner sp in prefab.GetComponentsInChildren<SmokeSpawner>(true))
            {
                SmokeSpawner s = sp;
                bool on = s.enabled;
                PrireTo.Undo.Remember(G, s, "enabled", delegate { s.enabled = on; });
                s.enabled = false;
            }
        }

        internal static float TorchSmokeInterval
        {
            // Reads the current profile, not the profile passed to ApplyTo.
            get { return PrireTo.Balance.Current.TorchSmokeInterval; }
        }

        // Scales heat areas (not base, teleport, no-monster or private areas) by their collider
        // shape; areas without a sphere, capsule or box collider are counted as odd.
        private static int ScaleHeat(GameObject prefab, float factor, out int odd)
        {
            int scaled = 0;
            odd = 0;
            // Area types that exclude an area from scaling even if it also has the Heat bit.
            EffectArea.Type skip = EffectArea.Type.PlayerBase | EffectArea.Type.Teleport
                | EffectArea.Type.NoMonsters | EffectArea.Type.PrivateProperty;
            foreach (EffectArea area in prefab.GetComponentsInChildren<EffectArea>(true))
            {
                // Needs the Heat bit and none of the skip bits, so an area that is both heat and
                // player base is left alone.
                if ((area.m_type & EffectArea.Type.Heat) == 0 || (area.m_type & skip) != 0) continue;
                SphereCollider sc = area.GetComponent<SphereCollider>();
                CapsuleCollider cc = area.GetComponent<CapsuleCollider>();
                BoxCollider bc = area.GetComponent<BoxCollider>();
                // Sphere, capsule and box are tried in that order; only the first collider found
                // is scaled.
                if (sc != null)
                {
                    float r = sc.radius;
                    PrireTo.Undo.Remember(G, sc, "heatZone", delegate { sc.radius = r; });
                    // Example: radius 4 with factor 1.5 becomes 6.
                    sc.radius = r * factor;
                    scaled++;
                }
                else if (cc != null)
                {
                    float r = cc.radius;
                    float h = cc.height;
                    PrireTo.Undo.Remember(G, cc, "heatZone", delegate
                    {
                        cc.radius = r;
                        cc.height = h;
                    });
                    cc.radius = r * factor;
                    // Capsules scale both radius and height by the same factor.
                    cc.height = h * factor;
                    scaled++;
                }
                else if (bc != null)
                {
                    Vector3 size = bc.size;
                    PrireTo.Undo.Remember(G, bc, "heatZone", delegate { bc.size = size; });
                    // Boxes scale all three axes.
                    bc.size = size * factor;
                    scaled++;
                }
                else
                {
                    odd++;
                }
            }
            return scaled;
        }

        private static int ScaleSound(GameObject prefab, float factor)
        {
            int count = 0;
            foreach (ZSFX sfx in prefab.GetComponentsInChildren<ZSFX>(true))
            {
                ZSFX z = sfx;
                float lo = z.m_minVol;
                float hi = z.m_maxVol;
                PrireTo.Undo.Remember(G, z, "torchSound", delegate
                {
                    z.m_minVol = lo;
                    z.m_maxVol = hi;
                });
                // Example: a 0.6–0.8 range with factor 0.5 becomes 0.3–0.4.
                z.m_minVol = lo * factor;
                z.m_maxVol = hi * factor;
                count++;
            }
            foreach (AudioSource source in prefab.GetComponentsInChildren<AudioSource>(true))
            {
                // Sources with a ZSFX were already scaled through min/max volume above, so they
                // are skipped.
                if (source.GetComponent<ZSFX>() != null) continue;
                AudioSource a = source;
                float v = a.volume;
                PrireTo.Undo.Remember(G, a, "torchSound", delegate { a.volume = v; });
                a.volume = v * factor;
                count++;
            }
            return count;
        }

        // Turns on the piece's own smoke spawner if it has one; otherwise records a smoke spec
        // (the twin's spawner and where to place it) for the piece.
        private static bool AddSmoke(GameObject prefab, GameObject twin, string mode)
        {
            bool top = mode == "top";
            bool light = mode == "light";
            Fireplace fp = prefab.GetComponent<Fireplace>();
            SmokeSpawner source = twin.GetComponentInChildren<SmokeSpawner>(true);
            // False when the piece has no fire on its root or the twin has no spawner anywhere.
            if (fp == null || source == null) return false;

            SmokeSpawner wired = fp.m_smokeSpawner;
            PrireTo.Undo.Remember(G, fp, "smokeWire", delegate { fp.m_smokeSpawner = wired; });
            // Prefers the spawner wired to the fire, otherwise any spawner on the piece.
            SmokeSpawner own = fp.m_smokeSpawner != null ? fp.m_smokeSpawner : prefab.GetComponentInChildren<SmokeSpawner>(true);
            if (own != null)
            {
                bool on = own.enabled;
                float interval = own.m_interval;
                PrireTo.Undo.Remember(G, own, "smoke", delegate
                {
                    own.enabled = on;
                    own.m_interval = interval;
                });
                own.enabled = true;
                if (light)
                {
                    // Light mode uses the profile's torch interval, and the fire stops referencing
                    // the spawner.
                    own.m_interval = TorchSmokeInterval;
                    fp.m_smokeSpawner = null;
                }
                // An existing spawner needs no spec, so no position is computed.
                return true;
            }

            // The flame reference is the fire's enabled object, otherwise the prefab root.
            Transform flame = fp.m_enabledObject != null ? fp.m_enabledObject.transform : prefab.transform;
            Vector3 position;
            if (top)
            {
                float highest = float.MinValue;
                foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf.sharedMesh == null) continue;
                    // Meshes inside the flame object are ignored unless the flame reference is the
                    // root itself.
                    if (mf.transform.IsChildOf(flame) && flame != prefab.transform) continue;
                    Bounds bounds = mf.sharedMesh.bounds;
                    // Bits 0, 1 and 2 of k pick the sign on x, y and z: k = 0 gives (-,-,-) and k
                    // = 5 gives (+,-,+).
                    for (int k = 0; k < 8; k++)
                    {
                        Vector3 corner = bounds.center + Vector3.Scale(bounds.extents,
                            new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1));
                        Vector3 world = mf.transform.TransformPoint(corner);
                        if (world.y > highest) highest = world.y;
                    }
                }
                // No mesh with a shared mesh was found, so there is no top to place smoke above.
                if (highest == float.MinValue) return false;
                Vector3 flamePos = flame.position;
                // Keeps the flame's x and z and sits 0.3 above the highest transformed mesh
                // corner.
                position = new Vector3(flamePos.x, highest + 0.3f, flamePos.z);
            }
            else
            {
                Fireplace twinFire = twin.GetComponent<Fireplace>();
                Vector3 twinFlame = twinFire != null && twinFire.m_enabledObject != null
                    ? twinFire.m_enabledObject.transform.position
                    : twin.transform.position;
                // Keeps the twin's smoke-to-flame offset: twin smoke 1.2 above its flame gives
                // smoke 1.2 above this flame.
                position = flame.position + (source.transform.position - twinFlame);
            }

            SmokeSpec spec = new SmokeSpec();
            spec.Source = source;
            // Stored relative to the prefab root.
            spec.LocalPos = prefab.transform.InverseTransformPoint(position);
            spec.Light = light;
            string key = prefab.name;
            // Overwrites any spec already recorded for this prefab name.
            s_smokeFor[key] = spec;
            PrireTo.Undo.Remember(G, fp, "smokeSpec", delegate { s_smokeFor.Remove(key); });
            return true;
        }

        // Sets the piece's heat/warm areas to "heat", "warm" or "none" and, unless none, their
        // radius in world units.
        private static bool SetWarmth(GameObject prefab, string kind, float radius)
        {
            bool found = false;
            EffectArea.Type warmthBits = EffectArea.Type.Heat | EffectArea.Type.WarmCozyArea;
            foreach (EffectArea area in prefab.GetComponentsInChildren<EffectArea>(true))
            {
                EffectArea a = area;
                // Areas with neither warmth bit are left alone.
                if ((a.m_type & warmthBits) == 0) continue;
                SphereCollider sc = a.GetComponent<SphereCollider>();
                CapsuleCollider cc = a.GetComponent<CapsuleCollider>();
                EffectArea.Type oldType = a.m_type;
                // Only sphere and capsule radii are touched; box-collider areas keep their size
                // but still have their type changed.
                float oldR = sc != null ? sc.radius : cc != null ? cc.radius : 0f;
                PrireTo.Undo.Remember(G, a, "warmth", delegate
                {
                    a.m_type = oldType;
                    if (sc != null) sc.radius = oldR;
                    else if (cc != null) cc.radius = oldR;
                });
                // Bits other than heat and cozy-warm are kept.
                EffectArea.Type rest = a.m_type & ~warmthBits;
                // Any kind other than "heat" or "warm" clears both bits; only "none" also skips
                // the radius below.
                if (kind == "heat") a.m_type = rest | EffectArea.Type.Heat;
                else if (kind == "warm") a.m_type = rest | EffectArea.Type.WarmCozyArea;
                else a.m_type = rest;
                if (kind != "none")
                {
                    Vector3 scale = a.transform.lossyScale;
                    // The largest absolute lossy scale converts the world radius to a local one:
                    // radius 6 on an object scaled (2,1,1) gives 3.
                    float s = Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
                    // A zero scale falls back to 1 so the division stays finite.
                    if (s <= 0f) s = 1f;
                    if (sc != null) sc.radius = radius / s;
                    else if (cc != null) cc.radius = radius / s;
                }
                found = true;
            }
            return found;
        }

        private static T Get<T>(ZNetScene scene, string prefab) where T : Component
        {
            GameObject go = scene.GetPrefab(prefab);
            if (go == null) return null;
            // Looks only at the prefab root, not its children.
            return go.GetComponent<T>();
        }

        // Torch-like pieces, which give no cozy warmth under a season-exempt profile.
        private static readonly System.Text.RegularExpressions.Regex s_torchLike =
            new System.Text.RegularExpressions.Regex("torch|sconce|candle|chandelier",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        // Cost arrays installed by the last application, by prefab name.
        internal static readonly Dictionary<string, Piece.Requirement[]> s_costSet
            = new Dictionary<string, Piece.Requirement[]>(StringComparer.Ordinal);

        /// <summary>
        /// Fires created by AddFuelSystem; this class only adds to it.
        /// </summary>
        private static readonly HashSet<Fireplace> s_ours = new HashSet<Fireplace>();
        /// <summary>
        /// Null when no type by that name is loaded, in which case no enabler is added.
        /// </summary>
        private static readonly Type s_lightEnabler = AccessTools.TypeByName("LightController.LightEnabler");
        /// <summary>
        /// Prefab names of created fires for this application; each name is removed by its undo
        /// entry.
        /// </summary>
        internal static readonly HashSet<string> s_flameFor = new HashSet<string>();
        /// <summary>
        /// Smoke specs by prefab name, filled by AddSmoke and removed by undo.
        /// </summary>
        internal static readonly Dictionary<string, SmokeSpec> s_smokeFor = new Dictionary<string, SmokeSpec>();

        /// <summary>
        /// Where and from which spawner to add smoke to a piece that has none of its own.
        /// </summary>
        internal sealed class SmokeSpec
        {
            /// <summary>
            /// The twin's spawner.
            /// </summary>
            public SmokeSpawner Source;
            /// <summary>
            /// Smoke position relative to the piece's root.
            /// </summary>
            public Vector3 LocalPos;
            /// <summary>
            /// Set for "light" mode.
            /// </summary>
            public bool Light;
        }
    }
}
