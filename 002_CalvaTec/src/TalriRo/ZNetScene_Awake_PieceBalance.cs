/*
 * Runs after ZNetScene.Awake and applies the current Balance profile to the scene's prefabs. It
 * covers piece health, costs, support material, names, comfort, fuel, grafted fuel gauges, warmth,
 * item durability, lights, smoke, heat-zone size, torch sound and crafting-station ranges. Each
 * change first hands Undo.Remember a delegate under group "piece" that writes the captured old
 * value back, and ApplyTo begins with Undo.Restore for that group, so applying a new profile
 * replaces the last one instead of stacking on it. Every profile entry runs inside Try, so a
 * missing prefab or a thrown error only adds a line to one warning. Static sets carry cost arrays,
 * grafted flame and smoke descriptions and the previous standing targets between applies. The
 * prefab values are then copied onto instances already standing in the world.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using PrireTo;
using CalvaTec;
using HarmonyLib;
using UnityEngine;

namespace TalriRo
{
    /// <summary>
    /// The postfix runs once ZNetScene.Awake has finished, so every prefab the scene registered can
    /// be looked up by name.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_PieceBalance
    {
        /// <summary>
        /// The Undo group key: every Remember in this class and the Restore at the start of ApplyTo
        /// use it, so a restore covers exactly what the last apply here changed.
        /// </summary>
        private const string G = "piece";

        /// <summary>
        /// Running total of standing instances that PushToStanding changed, summed over every call;
        /// nothing in this class resets it.
        /// </summary>
        internal static int StandingUpdated;

        // torch-like prefabs that get no "warm" area while the profile heat is season-exempt
        private static readonly Regex s_torchLike = new Regex("torch|sconce|candle|chandelier", RegexOptions.IgnoreCase);

        // the Piece.Requirement[] set per prefab by the profile costs. Kept so a later fix-up that
        // rewrites m_resources can have the balance costs put back.
        internal static readonly Dictionary<string, Piece.Requirement[]> s_costSet
            = new Dictionary<string, Piece.Requirement[]>(StringComparer.Ordinal);

        // prefabs whose standing pieces got profile health or costs on the last apply
        private static readonly HashSet<string> s_standingBefore = new HashSet<string>();

        // fuel systems grafted on by us
        private static readonly HashSet<Fireplace> s_ours = new HashSet<Fireplace>();

        // LightController's LightEnabler type - null if LightController is not installed.
        private static readonly Type s_lightEnabler = AccessTools.TypeByName("LightController.LightEnabler");

        // prefabs that got a grafted flame description. Remembered so an undo strips it again.
        internal static readonly HashSet<string> s_flameFor = new HashSet<string>();

        // prefabs that got the smoke puff of a twin
        internal static readonly Dictionary<string, SmokeSpec> s_smokeFor
            = new Dictionary<string, SmokeSpec>();

        /// <summary>
        /// Describes smoke borrowed from a twin prefab: the twin's spawner, where the column sits
        /// in the receiving prefab's local space, and whether the "light" mode asked for it.
        /// AddSmoke only records it in s_smokeFor; nothing here spawns it.
        /// </summary>
        internal sealed class SmokeSpec
        {
            public SmokeSpawner Source;
            /// <summary>
            /// Computed with InverseTransformPoint on the receiving prefab's root, so it moves with
            /// the prefab.
            /// </summary>
            public Vector3 LocalPos;
            public bool Light;
        }

        /// <summary>
        /// Priority.Last plus the HarmonyAfter list make this postfix run after the other listed
        /// patches of the same Awake. Prefabs those patches add or edit are then already in place
        /// when costs and health are written.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("balrond.astafaraios.BalrondConstructions", "balrond.astafaraios.BalrondFurnitureReborn",
                      "balrond.astafaraios.BalrondShipyard", "org.bepinex.helpers.PieceManager", "Raelaziel.OdinArchitect",
                      "odinplus.plugins.odinskingdom", "Harmony.Gravebear.OdinsFoodBarrels", "com.jotunn.jotunn")]
        private static void Postfix(ZNetScene __instance)
        {
            // Always uses the profile current at Awake; ApplyTo can be called again later with
            // another profile.
            ApplyTo(__instance, Balance.Current);
        }

        /// <summary>
        /// Applies one profile to one scene. With a null scene or profile it returns at once,
        /// without even undoing the previous profile.
        /// </summary>
        internal static void ApplyTo(ZNetScene scene, Balance b)
        {
            if (scene == null || b == null)
            {
                return;
            }

            // undo the previous profile's changes first, then apply this one
            PrireTo.Undo.Restore(G);
            // The restore put earlier costs back, so the stored arrays are dropped. Only costs
            // this profile sets are collected again, and ReassertCosts never pushes a stale array.
            s_costSet.Clear();

            // pieces that may also be placed on land ([pieces] ships_on_land, on by default): every
            // water piece carrying a Ship component.
            ShipsOnLand.Names.Clear();
            if (BalanceExtra.Flag("pieces", "ships_on_land", true))
            {
                foreach (GameObject go in scene.m_prefabs)
                {
                    Piece piece = go != null ? go.GetComponent<Piece>() : null;
                    // A prefab counts only if it is a water piece and has a Ship on itself or any
                    // child, inactive ones included.
                    if (piece == null || !piece.m_waterPiece || go.GetComponentInChildren<Ship>(true) == null)
                    {
                        continue;
                    }
                    ShipsOnLand.Names.Add(go.name);
                }

                if (ShipsOnLand.Names.Count > 0)
                {
                    // ShipsOnLand.Inserted is the count of needs-water check sites found
                    // elsewhere. Only a count of exactly 1 gives the plain message; 0 or 2 sites
                    // both log that ships still need water.
                    PieceBalancePlugin.Log.LogInfo("Ships on land: " + ShipsOnLand.Names.Count
                        + " ship pieces can also be placed on land ("
                        + string.Join(", ", new System.Collections.Generic.List<string>(ShipsOnLand.Names).ToArray())
                        + "); the water aim is kept"
                        + (ShipsOnLand.Inserted == 1
                            ? "."
                            : " - BUT the needs-water check was not found (" + ShipsOnLand.Inserted + " sites), so they still need water."));
                }
            }

            // Collects every profile key that was not found, was skipped or threw. All of it is
            // logged as one warning at the end.
            List<string> missing = new List<string>();
            int health = 0, costs = 0, support = 0, names = 0, comfort = 0, fire = 0, fuelSystems = 0, warmth = 0, durability = 0, lights = 0, smoke = 0, materials = 0, fireSmoke = 0;

            foreach (KeyValuePair<string, float> kv in b.Health)
            {
                Try(missing, kv.Key, delegate
                {
                    WearNTear wnt = Get<WearNTear>(scene, kv.Key);
                    if (wnt == null) { missing.Add(kv.Key); return; }
                    float old = wnt.m_health;
                    // The old health is copied into a local before the write, so the restore
                    // delegate puts back this value and not the new one.
                    Undo.Remember(G, wnt, "health", delegate { wnt.m_health = old; });
                    wnt.m_health = kv.Value;
                    health++;
                });
            }

            foreach (KeyValuePair<string, List<Req>> kv in b.Costs)
            {
                Try(missing, kv.Key, delegate
                {
                    Piece piece = Get<Piece>(scene, kv.Key);
                    if (piece == null) { missing.Add(kv.Key); return; }

                    // pieces that keep their vanilla costs are left alone
                    if (GarnoTia.VanillaRecipes.SkipZalneNexCost(kv.Key))
                    {
                        GarnoTia.VanillaRecipes.LogSkippedCost(kv.Key);
                        return;
                    }

                    List<Piece.Requirement> all = new List<Piece.Requirement>();
                    for (int r = 0; r < kv.Value.Count; r++)
                    {
                        ItemDrop drop = Get<ItemDrop>(scene, kv.Value[r].Item);
                        // One unknown item abandons the whole piece: the return leaves the
                        // delegate before m_resources is touched, so no partial recipe is ever
                        // set.
                        if (drop == null) { missing.Add(kv.Key + " (item " + kv.Value[r].Item + ")"); return; }

                        // two entries with the same item are joined into one entry (amounts added)
                        Piece.Requirement same = all.Find(delegate (Piece.Requirement x) { return x.m_resItem == drop; });
                        if (same != null)
                        {
                            same.m_amount += kv.Value[r].Amount;
                        }
                        else
                        {
                            Piece.Requirement req = new Piece.Requirement();
                            req.m_resItem = drop;
                            req.m_amount = kv.Value[r].Amount;
                            // Every requirement built here gets these same per-level and recover
                            // values, whatever the piece's previous entries had.
                            req.m_amountPerLevel = 0;
                            req.m_recover = true;
                            all.Add(req);
                        }
                    }
                    Piece.Requirement[] reqs = all.ToArray();

                    Piece.Requirement[] old = piece.m_resources;
                    Undo.Remember(G, piece, "cost", delegate { piece.m_resources = old; });
                    piece.m_resources = reqs;
                    // The same array object goes on the prefab and into s_costSet. ReassertCosts
                    // and PushToStanding compare by reference, so they can tell when m_resources
                    // was swapped for another array.
                    s_costSet[kv.Key] = reqs;
                    costs++;
                });
            }

            // Every StoneSupport entry becomes Ashstone. If a prefab is also in Support, that
            // later loop overwrites it, and both steps keep their own undo entry.
            foreach (string name in b.StoneSupport)
            {
                Try(missing, name, delegate
                {
                    WearNTear wnt = Get<WearNTear>(scene, name);
                    if (wnt == null) { missing.Add(name); return; }
                    WearNTear.MaterialType old = wnt.m_materialType;
                    Undo.Remember(G, wnt, "material", delegate { wnt.m_materialType = old; });
                    wnt.m_materialType = WearNTear.MaterialType.Ashstone;
                    support++;
                });
            }

            // Counted as materials, not support, so the log tells the two lists apart.
            foreach (KeyValuePair<string, WearNTear.MaterialType> kv in b.Support)
            {
                Try(missing, kv.Key, delegate
                {
                    WearNTear wnt = Get<WearNTear>(scene, kv.Key);
                    if (wnt == null) { missing.Add(kv.Key); return; }
                    WearNTear.MaterialType old = wnt.m_materialType;
                    Undo.Remember(G, wnt, "material", delegate { wnt.m_materialType = old; });
                    wnt.m_materialType = kv.Value;
                    materials++;
                });
            }

            foreach (KeyValuePair<string, string> kv in b.Names)
            {
                Try(missing, kv.Key, delegate
                {
                    Piece piece = Get<Piece>(scene, kv.Key);
                    if (piece == null) { missing.Add(kv.Key); return; }

                    string old = piece.m_name;
                    Undo.Remember(G, piece, "name", delegate { piece.m_name = old; });
                    piece.m_name = kv.Value;
                    names++;
                });
            }

            foreach (KeyValuePair<string, KeyValuePair<string, int>> kv in b.Comfort)
            {
                Try(missing, kv.Key, delegate
                {
                    Piece piece = Get<Piece>(scene, kv.Key);
                    if (piece == null) { missing.Add(kv.Key); return; }

                    Piece.ComfortGroup oldGroup = piece.m_comfortGroup;
                    int oldComfort = piece.m_comfort;
                    Undo.Remember(G, piece, "comfort", delegate
                    {
                        piece.m_comfortGroup = oldGroup;
                        piece.m_comfort = oldComfort;
                    });
                    // The group name is parsed ignoring case. A name that is not a ComfortGroup
                    // throws, and Try records it. The undo entry is already registered then, but
                    // it only writes back the values the piece still has.
                    piece.m_comfortGroup = (Piece.ComfortGroup)Enum.Parse(typeof(Piece.ComfortGroup), kv.Value.Key, true);
                    piece.m_comfort = kv.Value.Value;
                    comfort++;
                });
            }

            foreach (KeyValuePair<string, float[]> kv in b.Fire)
            {
                Try(missing, kv.Key, delegate
                {
                    Fireplace fp = Get<Fireplace>(scene, kv.Key);
                    if (fp == null) { missing.Add(kv.Key); return; }
                    RememberFuel(fp);
                    // Index 0 is the maximum fuel and index 1 the seconds per unit of fuel.
                    // RememberFuel runs first, so both are restorable.
                    fp.m_maxFuel = kv.Value[0];
                    fp.m_secPerFuel = kv.Value[1];
                    if (fp.m_startFuel > fp.m_maxFuel) { fp.m_startFuel = fp.m_maxFuel; }   // start fuel never above the new maximum
                    fire++;
                });
            }

            foreach (KeyValuePair<string, KeyValuePair<string, float>> kv in b.FuelSystem)
            {
                Try(missing, kv.Key, delegate
                {
                    GameObject prefab = scene.GetPrefab(kv.Key);
                    GameObject twin = scene.GetPrefab(kv.Value.Key);
                    Fireplace twinFire = twin != null ? twin.GetComponent<Fireplace>() : null;
                    // Both the target prefab and a Fireplace on the twin's root are required, and
                    // one message names both.
                    if (prefab == null || twinFire == null) { missing.Add(kv.Key + " (or twin " + kv.Value.Key + ")"); return; }
                    // False when the prefab has no Fireplace and cannot take a grafted one (no
                    // ZNetView or no flame parts).
                    if (AddFuelSystem(prefab, twinFire, kv.Value.Value))
                    {
                        fuelSystems++;
                    }
                    else
                    {
                        missing.Add(kv.Key + " (no flame parts found)");
                    }
                });
            }

            foreach (KeyValuePair<string, KeyValuePair<string, float>> kv in b.Warmth)
            {
                Try(missing, kv.Key, delegate
                {
                    GameObject prefab = scene.GetPrefab(kv.Key);
                    if (prefab == null) { missing.Add(kv.Key); return; }
                    string kind = kv.Value.Key;
                    // The match is on the prefab name. For example, a name containing "torch"
                    // asking for "warm" gets "none" while the profile heat is season-exempt, which
                    // strips the warm flags and keeps the radius.
                    if (kind == "warm" && s_torchLike.IsMatch(kv.Key) && SeasonExempt.ProfileExempt)
                    {
                        kind = "none";
                    }
                    if (SetWarmth(prefab, kind, kv.Value.Value)) { warmth++; }
                    else { missing.Add(kv.Key + " (no heat area)"); }
                });
            }

            foreach (KeyValuePair<string, float[]> kv in b.Durability)
            {
                Try(missing, kv.Key, delegate
                {
                    ItemDrop drop = Get<ItemDrop>(scene, kv.Key);
                    if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) { missing.Add(kv.Key); return; }
                    ItemDrop.ItemData.SharedData sh = drop.m_itemData.m_shared;
                    float oldMax = sh.m_maxDurability, oldPer = sh.m_durabilityPerLevel;
                    Undo.Remember(G, sh, "durability", delegate { sh.m_maxDurability = oldMax; sh.m_durabilityPerLevel = oldPer; });
                    sh.m_maxDurability = kv.Value[0];
                    sh.m_durabilityPerLevel = kv.Value[1];
                    durability++;
                });
            }

            foreach (KeyValuePair<string, float> kv in b.LightRange)
            {
                Try(missing, kv.Key, delegate
                {
                    GameObject prefab = scene.GetPrefab(kv.Key);
                    if (prefab == null) { missing.Add(kv.Key); return; }
                    float intensity;
                    // -1 tells SetLightRange to leave intensity alone, since it only scales
                    // intensity for values above 0.
                    if (!b.LightIntensity.TryGetValue(kv.Key, out intensity)) { intensity = -1f; }
                    if (SetLightRange(prefab, kv.Value, intensity)) { lights++; }
                    else { missing.Add(kv.Key + " (no light)"); }
                });
            }

            foreach (KeyValuePair<string, KeyValuePair<string, string>> kv in b.Smoke)
            {
                Try(missing, kv.Key, delegate
                {
                    GameObject prefab = scene.GetPrefab(kv.Key);
                    if (prefab == null) { missing.Add(kv.Key); return; }
                    // "none" removes smoke and counts as done without needing the twin prefab at
                    // all.
                    if (kv.Value.Value == "none") { RemoveSmoke(prefab); smoke++; return; }
                    GameObject twin = scene.GetPrefab(kv.Value.Key);
                    if (twin == null) { missing.Add(kv.Key + " (twin " + kv.Value.Key + ")"); return; }
                    if (AddSmoke(prefab, twin, kv.Value.Value)) { smoke++; }
                    else { missing.Add(kv.Key + " (no smoke on twin, or no fire)"); }
                });
            }

            // the buildable fires, needed for the fire smoke and the heat zones
            List<GameObject> fires = null;
            // The buildable fires are collected only if a later step needs them. This test joins
            // both later conditions, so fires is set whenever either loop below runs. Factors
            // within 0.001 of 1 count as unchanged.
            if (Mathf.Abs(b.FireSmoke - 1f) > 0.001f || (Mathf.Abs(b.HeatZoneScale - 1f) > 0.001f && !SeasonExempt.ProfileExempt))
            {
                fires = BuildableFires(scene);
            }

            // fire smoke: the smoke interval of the buildable fires is divided by FireSmoke
            if (Mathf.Abs(b.FireSmoke - 1f) > 0.001f)
            {
                foreach (GameObject go in fires)
                {
                    KeyValuePair<string, string> smoke0;
                    // Fires the profile set to "none" or "light" are left out, so their own smoke
                    // setup is not divided again. A fire with no Smoke entry or any other mode is
                    // scaled.
                    if (!b.Smoke.TryGetValue(go.name, out smoke0) || (smoke0.Value != "none" && smoke0.Value != "light"))
                    {
                        Try(missing, go.name + " (fire smoke)", delegate
                        {
                            foreach (SmokeSpawner s in go.GetComponentsInChildren<SmokeSpawner>(true))
                            {
                                float interval = s.m_interval;
                                Undo.Remember(G, s, "fireSmoke", delegate { s.m_interval = interval; });
                                // A bigger factor gives more frequent puffs. For example, an
                                // interval of 4 with FireSmoke 2 becomes 2.
                                s.m_interval = interval / b.FireSmoke;
                                // Counts spawners, not prefabs, so one fire with two spawners adds
                                // 2.
                                fireSmoke++;
                            }
                        });
                    }
                }
            }

            // Only the log text uses this. For example, a multiplier of 0.75 gives 1 / (1 − 0.75)
            // = 4, shown as "every 4th", and 0.999 or more shows "-". The Max keeps the divisor
            // from reaching 0.
            float fireSmokeMult = FireSmokeMult.Mult;
            PieceBalancePlugin.Log.LogInfo("Fire smoke: " + string.Join(", ", new System.Collections.Generic.List<string>(FireSmokeMult.Prefabs()).ToArray())
                + " spawn x" + fireSmokeMult
                + " of their puffs ([fires] smoke_mult; every "
                + (fireSmokeMult >= 0.999f ? "-" : (1f / Mathf.Max(0.001f, 1f - fireSmokeMult)).ToString("0.#"))
                + "th real puff dropped), on top of fire_smoke x" + b.FireSmoke + ".");

            // heat zones: the buildable fires' heat areas are scaled by HeatZoneScale
            int heatZones = 0, heatOdd = 0;
            // The same test as above, so fires is known to be filled here. A season-exempt profile
            // leaves all heat areas at their size.
            if (Mathf.Abs(b.HeatZoneScale - 1f) > 0.001f && !SeasonExempt.ProfileExempt)
            {
                foreach (GameObject go in fires)
                {
                    GameObject g = go;
                    Try(missing, g.name + " (heat zone)", delegate
                    {
                        int odd;
                        // ScaleHeat returns how many colliders it scaled, and odd counts heat
                        // areas whose collider is not a sphere, capsule or box.
                        heatZones += ScaleHeat(g, b.HeatZoneScale, out odd);
                        heatOdd += odd;
                    });
                }
            }
            if (heatOdd > 0)
            {
                PieceBalancePlugin.Log.LogWarning("Heat zones: " + heatOdd + " fire heat area(s) have a collider shape that can't be scaled - left as they are.");
            }

            int soundsup = 0;
            // Torch sound is scaled only on prefabs whose Smoke entry uses the "light" mode; other
            // prefabs keep their volume.
            if (Mathf.Abs(b.TorchSoundVolume - 1f) > 0.001f)
            {
                foreach (KeyValuePair<string, KeyValuePair<string, string>> kv in b.Smoke)
                {
                    if (kv.Value.Value != "light")
                    {
                        continue;
                    }
                    GameObject prefab = scene.GetPrefab(kv.Key);
                    if (prefab != null)
                    {
                        soundsup += ScaleSound(prefab, b.TorchSoundVolume);
                    }
                }
            }

            // Each pair is changed/entries in the profile list, so a lower first number points to
            // a matching line in the missing warning.
            PieceBalancePlugin.Log.LogInfo("New fuel systems " + fuelSystems + "/" + b.FuelSystem.Count
                + ", light " + lights + "/" + b.LightRange.Count
                + ", smoke " + smoke + "/" + b.Smoke.Count
                + ", torch sounds x" + b.TorchSoundVolume + ": " + soundsup
                + ", heat zones x" + b.HeatZoneScale + ": " + heatZones
                + ", fire smoke x" + b.FireSmoke + ": " + fireSmoke + ".");

            PieceBalancePlugin.Log.LogInfo("Comfort " + comfort + "/" + b.Comfort.Count
                + ", fuel " + fire + "/" + b.Fire.Count
                + ", warmth " + warmth + "/" + b.Warmth.Count
                + ", durability " + durability + "/" + b.Durability.Count + ".");

            // stations: rangeBuild of all crafting stations and maxStationDistance of all upgrade pieces
            int station = 0, upgrade = 0;
            string workbenchInfo = "";
            // Both station fields and the extension distance are scaled whenever either factor
            // differs from 1. For example, a station with 20 m and +4 per level at factor 1.5
            // becomes 30 m and +6.
            if (Mathf.Abs(b.StationBuildRange - 1f) > 0.001f || Mathf.Abs(b.StationUpgradeDistance - 1f) > 0.001f)
            {
                foreach (GameObject prefab in scene.m_prefabs)
                {
                    if (prefab == null) { continue; }
                    foreach (CraftingStation st in prefab.GetComponentsInChildren<CraftingStation>(true))
                    {
                        float range = st.m_rangeBuild, extra = st.m_extraRangePerLevel;
                        Undo.Remember(G, st, "rangeBuild", delegate { st.m_rangeBuild = range; st.m_extraRangePerLevel = extra; });
                        st.m_rangeBuild = range * b.StationBuildRange;
                        st.m_extraRangePerLevel = extra * b.StationBuildRange;
                        station++;
                        // Only the workbench's numbers are logged. If it had several stations, the
                        // last one scanned is shown.
                        if (prefab.name == "piece_workbench")
                        {
                            workbenchInfo = " (workbench " + st.m_rangeBuild.ToString("0.#") + " m +" + st.m_extraRangePerLevel.ToString("0.#") + " per upgrade)";
                        }
                    }
                    foreach (StationExtension e in prefab.GetComponentsInChildren<StationExtension>(true))
                    {
                        float dist = e.m_maxStationDistance;
                        Undo.Remember(G, e, "maxStationDistance", delegate { e.m_maxStationDistance = dist; });
                        e.m_maxStationDistance = dist * b.StationUpgradeDistance;
                        upgrade++;
                    }
                }
            }
            // stations already standing keep the values they were built with - put them on the prefab
            // values too; anything placed after this Awake takes the prefab ones by itself
            int stations = 0;
            // Runs even when both factors are 1. After a restore, standing stations then get the
            // prefab values back as well.
            foreach (CraftingStation standing in UnityEngine.Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None))
            {
                // The instance is matched to its prefab by the name Utils.GetPrefabName gives for
                // it. The check below skips the case where the found object is the prefab's own
                // component.
                GameObject prefab = scene.GetPrefab(Utils.GetPrefabName(standing.gameObject));
                CraftingStation model = prefab != null ? prefab.GetComponentInChildren<CraftingStation>(true) : null;
                if (model == null || model == standing) { continue; }
                standing.m_rangeBuild = model.m_rangeBuild;
                standing.m_extraRangePerLevel = model.m_extraRangePerLevel;
                stations++;
            }
            foreach (StationExtension standing in UnityEngine.Object.FindObjectsByType<StationExtension>(FindObjectsSortMode.None))
            {
                GameObject prefab = scene.GetPrefab(Utils.GetPrefabName(standing.gameObject));
                StationExtension model = prefab != null ? prefab.GetComponentInChildren<StationExtension>(true) : null;
                if (model == null || model == standing) { continue; }
                standing.m_maxStationDistance = model.m_maxStationDistance;
                stations++;
            }

            PieceBalancePlugin.Log.LogInfo("Crafting stations x" + b.StationBuildRange.ToString("0.##")
                + " build radius: " + station + " stations" + workbenchInfo
                + "; upgrades x" + b.StationUpgradeDistance.ToString("0.##") + " distance: " + upgrade
                + " (" + stations + " already standing updated).");

            // pieces already standing need the new health and costs put on them separately:
            // all pieces with profile health or costs
            HashSet<string> standingTargets = new HashSet<string>(b.Health.Keys);
            // Every prefab whose cost array was actually set (not skipped) joins the ones with
            // profile health.
            foreach (string p in s_costSet.Keys)
            {
                standingTargets.Add(p);
            }
            // pieces the previous profile changed are pushed too, so they get the restored values
            HashSet<string> pushTargets = new HashSet<string>(standingTargets);
            // Adding the previous targets means a piece dropped from the profile still gets pushed
            // its restored prefab values. For example, previous {A, B} and now {B, C} pushes A, B
            // and C, then keeps {B, C} for the next apply.
            pushTargets.UnionWith(s_standingBefore);
            s_standingBefore.Clear();
            s_standingBefore.UnionWith(standingTargets);
            // Uses pushTargets, not standingTargets, so restored values reach pieces the previous
            // profile had changed.
            int standingHealth = PushToStanding(scene, pushTargets);

            PieceBalancePlugin.Log.LogInfo("Piece balance applied (" + b.Source + "): " + health + "/" + b.Health.Count
                + " health, " + costs + "/" + b.Costs.Count + " costs, " + support + "/" + b.StoneSupport.Count + " stone-support, " + materials + "/" + b.Support.Count + " support, " + names + "/" + b.Names.Count + " names; "
                + standingHealth + " standing piece(s) updated.");
            // Any failure from Try, missing prefab or skipped cost ends up in this one line; the
            // counts above still show what did apply.
            if (missing.Count > 0)
            {
                PieceBalancePlugin.Log.LogWarning("Not found or skipped (left unchanged): " + string.Join(", ", missing.ToArray()));
            }
        }

        /// <summary>
        /// Puts the profile costs (per prefab name) back on pieces whose m_resources were replaced
        /// since they were set. No-op if this profile sets no costs.
        /// </summary>
        internal static int ReassertCosts(IEnumerable<Piece> pieces)
        {
            int n = 0;
            // With no stored costs there is nothing to put back, and the pieces are not enumerated
            // at all.
            if (pieces == null || s_costSet.Count == 0)
            {
                return 0;
            }
            foreach (Piece piece in pieces)
            {
                if (piece == null) { continue; }
                Piece.Requirement[] wanted;
                // The lookup uses the GameObject's name as it stands. Any array other than the
                // stored object is replaced, even one with equal contents, and only replacements
                // are counted.
                if (s_costSet.TryGetValue(piece.gameObject.name, out wanted) && !object.ReferenceEquals(piece.m_resources, wanted))
                {
                    piece.m_resources = wanted;
                    n++;
                }
            }
            return n;
        }

        /// <summary>Puts the profile costs back on one scene's prefabs.</summary>
        internal static int ReassertCosts(ZNetScene scene)
        {
            if (scene == null || s_costSet.Count == 0)
            {
                return 0;
            }
            // Only the scene prefabs whose names have stored costs are gathered; names with no
            // prefab or no Piece are skipped.
            List<Piece> pieces = new List<Piece>();
            foreach (string name in s_costSet.Keys)
            {
                Piece piece = Get<Piece>(scene, name);
                if (piece != null)
                {
                    pieces.Add(piece);
                }
            }
            return ReassertCosts(pieces);
        }

        /// <summary>
        /// The pieces that can be built as fires: a Piece prefab with a Fireplace component on or
        /// under it. Ships never count.
        /// </summary>
        private static List<GameObject> BuildableFires(ZNetScene scene)
        {
            List<GameObject> list = new List<GameObject>();
            foreach (GameObject go in scene.m_prefabs)
            {
                // Piece is checked only on the root, a Fireplace may sit on any child (inactive
                // included), and only a Ship on the root excludes a prefab.
                if (go == null || go.GetComponent<Piece>() == null
                    || go.GetComponentInChildren<Fireplace>(true) == null
                    || go.GetComponent<Ship>() != null)
                {
                    continue;
                }
                list.Add(go);
            }
            return list;
        }

        /// <summary>
        /// Runs one profile entry. An exception is turned into a missing-list line with its
        /// message, and whatever the entry changed before the throw stays in place.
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

        private static void RememberFuel(Fireplace fp)
        {
            // Captures every field that the Fire loop or AddFuelSystem may write, so one restore
            // delegate covers them all. Callers must run it before their first write.
            float max = fp.m_maxFuel, sec = fp.m_secPerFuel, start = fp.m_startFuel;
            bool inf = fp.m_infiniteFuel;
            ItemDrop item = fp.m_fuelItem;
            bool noCover = fp.m_disableCoverCheck;
            bool canOff = fp.m_canTurnOff, refill = fp.m_canRefill;
            float terrain = fp.m_checkTerrainOffset, coverOff = fp.m_coverCheckOffset;
            float hold = fp.m_holdRepeatInterval, half = fp.m_halfThreshold;
            EffectList added = fp.m_fuelAddedEffects, toggle = fp.m_toggleOnEffects;
            // The restore only writes these fields back. A Fireplace grafted by AddFuelSystem
            // stays on the prefab and in s_ours.
            Undo.Remember(G, fp, "fuel", delegate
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

        /// <summary>The visible flame of a fire prefab: lights, flame particles, flame area effects and flame audio.</summary>
        internal static List<Transform> FlameParts(Transform root)
        {
            List<Transform> parts = new List<Transform>();
            // Inactive children are included, and the root itself is never a flame part.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t == root)
                {
                    continue;
                }
                bool flameComponents = t.GetComponent<Light>() != null || t.GetComponent<ParticleSystem>() != null
                    || t.GetComponent<EffectArea>() != null || t.GetComponent<AudioSource>() != null;
                // An object with a MeshRenderer is treated as body, not flame, even if it also has
                // a light or particles.
                if (!flameComponents || t.GetComponent<MeshRenderer>() != null)
                {
                    continue;
                }
                if (t.GetComponent<Collider>() != null && t.GetComponent<EffectArea>() == null)
                {
                    continue;       // a plain collider, not an effect area's
                }

                // keep only the outermost flame part of a subtree
                bool nested = false;
                foreach (Transform p in parts)
                {
                    if (t.IsChildOf(p))
                    {
                        nested = true;
                        break;
                    }
                }
                if (!nested)
                {
                    parts.Add(t);
                }
            }
            return parts;
        }

        /// <summary>
        /// Gives a fire prefab a fuel gauge: its own Fireplace, or a grafted one (only on a networked
        /// prefab with flame parts). Fuel item, burn rate and handling are taken from the twin.
        /// </summary>
        private static bool AddFuelSystem(GameObject prefab, Fireplace twin, float capacity)
        {
            // The prefab's own root Fireplace is used when present. Otherwise a new one is grafted
            // only if the prefab is networked and has flame parts.
            Fireplace fp = prefab.GetComponent<Fireplace>();
            if (fp == null)
            {
                if (prefab.GetComponent<ZNetView>() == null || FlameParts(prefab.transform).Count == 0)
                {
                    return false;
                }
                // A grafted Fireplace starts with no enabled object and infinite fuel. The fuel
                // setup below then turns infinite fuel off.
                fp = prefab.AddComponent<Fireplace>();
                fp.m_enabledObject = null;
                fp.m_infiniteFuel = true;
                Piece ownPiece = prefab.GetComponent<Piece>();
                if (ownPiece != null)
                {
                    fp.m_name = ownPiece.m_name;
                }
                // s_ours persists across applies, so a Fireplace grafted earlier still counts as
                // ours when a later profile lists it again.
                s_ours.Add(fp);
                // The LightEnabler type is added only when it was resolved and the prefab lacks
                // it; without it this step does nothing.
                if (s_lightEnabler != null && prefab.GetComponent(s_lightEnabler) == null)
                {
                    prefab.AddComponent(s_lightEnabler);
                }
            }

            if (s_ours.Contains(fp))
            {
                // a grafted fire gets a flame description of its own
                string key = prefab.name;
                s_flameFor.Add(key);
                // Undo only takes the prefab name out of s_flameFor again.
                Undo.Remember(G, fp, "flameSpec", delegate { s_flameFor.Remove(key); });
            }

            RememberFuel(fp);
            fp.m_fuelItem = twin.m_fuelItem;
            fp.m_secPerFuel = twin.m_secPerFuel;
            fp.m_maxFuel = capacity;
            // A grafted fire starts full. An own fire starts at the smaller of the twin's start
            // fuel and the capacity: for example, twin 20 with capacity 10 gives 10, and twin 1
            // gives 1.
            fp.m_startFuel = s_ours.Contains(fp) ? capacity : Mathf.Min(twin.m_startFuel, capacity);
            fp.m_infiniteFuel = false;
            fp.m_disableCoverCheck = twin.m_disableCoverCheck;
            fp.m_checkTerrainOffset = twin.m_checkTerrainOffset;
            fp.m_coverCheckOffset = twin.m_coverCheckOffset;
            fp.m_holdRepeatInterval = twin.m_holdRepeatInterval;
            fp.m_halfThreshold = twin.m_halfThreshold;
            fp.m_canTurnOff = twin.m_canTurnOff;
            // Refilling is always allowed, whatever the twin allows.
            fp.m_canRefill = true;
            fp.m_fuelAddedEffects = twin.m_fuelAddedEffects;
            fp.m_toggleOnEffects = twin.m_toggleOnEffects;
            return true;
        }

        /// <summary>
        /// Scales all Lights of the prefab so the largest range becomes range and, when intensity
        /// is above 0, the brightest intensity becomes intensity.
        /// </summary>
        private static bool SetLightRange(GameObject prefab, float range, float intensity)
        {
            // Every light, inactive ones included, is scaled by one shared factor, so their
            // relative ranges and brightness are kept.
            Light[] lights = prefab.GetComponentsInChildren<Light>(true);
            if (lights.Length == 0)
            {
                return false;
            }
            float oldMax = 0f, oldIntensity = 0f;
            foreach (Light l in lights)
            {
                Light light = l;
                float r0 = light.range, i0 = light.intensity;
                // Undo is registered for each light before the max is checked, so a false return
                // still leaves entries. They only hold the unchanged values.
                Undo.Remember(G, light, "light", delegate
                {
                    light.range = r0;
                    light.intensity = i0;
                });
                if (l.range > oldMax)
                {
                    oldMax = l.range;
                }
                if (l.intensity > oldIntensity)
                {
                    oldIntensity = l.intensity;
                }
            }
            if (oldMax <= 0f)
            {
                return false;
            }
            // For example, ranges 8 and 4 with a wanted range of 12 give factor 1.5, so 12 and 6.
            // Intensities 2 and 1 with a wanted 3 give 1.5 and 3 and 1.5.
            float factor = range / oldMax;
            float intensityFactor = intensity > 0f && oldIntensity > 0f ? intensity / oldIntensity : 1f;
            foreach (Light l in lights)
            {
                l.range *= factor;
                l.intensity *= intensityFactor;
            }
            return true;
        }

        /// <summary>Kills the smoke of a fire: its own SmokeSpawner(s) and the wiring into Fireplace.m_smokeSpawner.</summary>
        private static void RemoveSmoke(GameObject prefab)
        {
            // Only a Fireplace on the root is unwired; spawners anywhere below are disabled, and
            // both changes are restorable.
            Fireplace fp = prefab.GetComponent<Fireplace>();
            if (fp != null)
            {
                SmokeSpawner wired = fp.m_smokeSpawner;
                Undo.Remember(G, fp, "smokeWire", delegate { fp.m_smokeSpawner = wired; });
                fp.m_smokeSpawner = null;
            }
            foreach (SmokeSpawner s in prefab.GetComponentsInChildren<SmokeSpawner>(true))
            {
                SmokeSpawner sp = s;
                bool on = sp.enabled;
                Undo.Remember(G, sp, "enabled", delegate { sp.enabled = on; });
                sp.enabled = false;
            }
        }

        // the smoke interval of "light" smoke
        internal static float TorchSmokeInterval { get { return Balance.Current.TorchSmokeInterval; } }

        /// <summary>
        /// Scales a fire's heat areas (Heat, but not a base, teleport, no-monster or ward area) by
        /// factor; odd counts those whose collider shape can't be scaled.
        /// </summary>
        private static int ScaleHeat(GameObject prefab, float factor, out int odd)
        {
            // A heat area is scaled only with Heat set and none of the skip flags, so a base or
            // ward area that also carries Heat keeps its size.
            int n = 0;
            odd = 0;
            const EffectArea.Type skip = EffectArea.Type.PlayerBase | EffectArea.Type.Teleport
                | EffectArea.Type.NoMonsters | EffectArea.Type.PrivateProperty;
            foreach (EffectArea a in prefab.GetComponentsInChildren<EffectArea>(true))
            {
                if ((a.m_type & EffectArea.Type.Heat) == 0 || (a.m_type & skip) != 0)
                {
                    continue;
                }
                SphereCollider sc = a.GetComponent<SphereCollider>();
                CapsuleCollider cc = a.GetComponent<CapsuleCollider>();
                BoxCollider bc = a.GetComponent<BoxCollider>();
                // Only the first collider found is scaled, checked in the order sphere, capsule,
                // box. For example, a sphere of radius 3 at factor 1.5 becomes 4.5.
                if (sc != null)
                {
                    float r = sc.radius;
                    Undo.Remember(G, sc, "heatZone", delegate { sc.radius = r; });
                    sc.radius = r * factor;
                    n++;
                }
                else if (cc != null)
                {
                    float r = cc.radius, h = cc.height;
                    Undo.Remember(G, cc, "heatZone", delegate { cc.radius = r; cc.height = h; });
                    cc.radius = r * factor;
                    cc.height = h * factor;
                    n++;
                }
                else if (bc != null)
                {
                    Vector3 sz = bc.size;
                    Undo.Remember(G, bc, "heatZone", delegate { bc.size = sz; });
                    bc.size = sz * factor;
                    n++;
                }
                else
                {
                    // A heat area with any other collider, or none, is counted here and left as it
                    // is.
                    odd++;
                }
            }
            return n;
        }

        /// <summary>Scales the sound volume of a prefab: the ZSFX volume ranges and the AudioSources without a ZSFX.</summary>
        private static int ScaleSound(GameObject prefab, float factor)
        {
            int n = 0;
            // Each ZSFX has both volume bounds multiplied, so its range keeps its proportions.
            foreach (ZSFX sfx in prefab.GetComponentsInChildren<ZSFX>(true))
            {
                ZSFX z = sfx;
                float lo = z.m_minVol, hi = z.m_maxVol;
                Undo.Remember(G, z, "torchSound", delegate { z.m_minVol = lo; z.m_maxVol = hi; });
                z.m_minVol = lo * factor;
                z.m_maxVol = hi * factor;
                n++;
            }
            foreach (AudioSource source in prefab.GetComponentsInChildren<AudioSource>(true))
            {
                // AudioSources on an object that has a ZSFX are left out; only those without one
                // get their volume scaled directly.
                if (source.GetComponent<ZSFX>() != null)
                {
                    continue;
                }
                AudioSource a = source;
                float v = a.volume;
                Undo.Remember(G, a, "torchSound", delegate { a.volume = v; });
                a.volume = v * factor;
                n++;
            }
            return n;
        }

        /// <summary>
        /// Gives a fire prefab smoke: its own SmokeSpawner is switched on ("light" gives it the torch
        /// smoke interval and unwires it from the Fireplace), or else the twin's SmokeSpawner is noted
        /// with a position - "top" 0.3 above the highest body mesh over the flame, otherwise at the
        /// twin's offset from its own flame.
        /// </summary>
        private static bool AddSmoke(GameObject prefab, GameObject twin, string mode)
        {
            bool onTop = mode == "top";
            bool lightOnly = mode == "light";
            Fireplace fp = prefab.GetComponent<Fireplace>();
            SmokeSpawner flame = twin.GetComponentInChildren<SmokeSpawner>(true);
            // Both a root Fireplace on the prefab and a spawner somewhere under the twin are
            // required, even when the prefab's own spawner is used.
            if (fp == null || flame == null)
            {
                return false;
            }
            // The wiring is remembered before any change, so both the own-spawner path and the
            // twin path can be undone.
            SmokeSpawner wiredSave = fp.m_smokeSpawner;
            Undo.Remember(G, fp, "smokeWire", delegate { fp.m_smokeSpawner = wiredSave; });

            // A spawner already wired to the Fireplace wins; otherwise the first one found
            // anywhere below the prefab is used.
            SmokeSpawner own = fp.m_smokeSpawner != null ? fp.m_smokeSpawner : prefab.GetComponentInChildren<SmokeSpawner>(true);
            if (own != null)
            {
                SmokeSpawner sp = own;
                bool on = sp.enabled;
                float interval = sp.m_interval;
                Undo.Remember(G, sp, "smoke", delegate { sp.enabled = on; sp.m_interval = interval; });
                sp.enabled = true;
                // "light" gives the spawner the torch interval from the current profile and
                // unwires it from the Fireplace. Other modes only switch it on.
                if (lightOnly)
                {
                    sp.m_interval = TorchSmokeInterval;
                    fp.m_smokeSpawner = null;
                }
                return true;
            }

            // the column rises from the prefab's own flame
            Transform ownFlame = fp.m_enabledObject != null ? fp.m_enabledObject.transform : prefab.transform;
            Vector3 pos;
            if (onTop)
            {
                float topY = float.MinValue;
                foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    // Meshes inside the flame object are ignored, unless the flame object is the
                    // root itself, where every mesh would otherwise be skipped.
                    if (mf.sharedMesh == null || (mf.transform.IsChildOf(ownFlame) && ownFlame != prefab.transform))
                    {
                        continue;   // part of the flame itself
                    }
                    Bounds b = mf.sharedMesh.bounds;
                    for (int i = 0; i < 8; i++)
                    {
                        // Bits 0, 1 and 2 of i pick the sign on x, y and z. For example, i = 5
                        // gives (+1, −1, +1), so all 8 box corners are tested.
                        Vector3 corner = b.center + Vector3.Scale(b.extents,
                            new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                        Vector3 world = mf.transform.TransformPoint(corner);
                        if (world.y > topY)
                        {
                            topY = world.y;
                        }
                    }
                }
                // No usable mesh means no height to place the column at, so the prefab reports
                // failure.
                if (topY == float.MinValue)
                {
                    return false;
                }
                Vector3 fp0 = ownFlame.position;
                // Placed over the flame's x and z, 0.3 above the highest mesh point in world
                // space.
                pos = new Vector3(fp0.x, topY + 0.30f, fp0.z);
            }
            else
            {
                Fireplace twinFp = twin.GetComponent<Fireplace>();
                Vector3 twinFp0 = twinFp != null && twinFp.m_enabledObject != null ? twinFp.m_enabledObject.transform.position : twin.transform.position;
                // The twin's spawner offset from its own flame is reused. For example, spawner at
                // (0,2,0) and twin flame at (0,1,0) add (0,1,0) to this prefab's flame position.
                pos = ownFlame.position + (flame.transform.position - twinFp0);
            }

            SmokeSpec spec = new SmokeSpec();
            spec.Source = flame;
            spec.LocalPos = prefab.transform.InverseTransformPoint(pos);
            spec.Light = lightOnly;
            string key = prefab.name;
            // A later entry for the same prefab overwrites the earlier spec, and undo removes the
            // entry by name.
            s_smokeFor[key] = spec;
            Undo.Remember(G, fp, "smokeSpec", delegate { s_smokeFor.Remove(key); });
            return true;
        }

        /// <summary>
        /// Sets the kind of warmth ("heat", "warm" or none) of a prefab's heat and warm areas and,
        /// unless "none", their radius in world units.
        /// </summary>
        private static bool SetWarmth(GameObject prefab, string kind, float radius)
        {
            bool any = false;
            foreach (EffectArea a in prefab.GetComponentsInChildren<EffectArea>(true))
            {
                const EffectArea.Type warmMask = EffectArea.Type.Heat | EffectArea.Type.WarmCozyArea;
                // Areas with neither Heat nor WarmCozyArea are not touched and do not count toward
                // the result.
                if ((a.m_type & warmMask) == 0)
                {
                    continue;
                }
                SphereCollider sc = a.GetComponent<SphereCollider>();
                CapsuleCollider cc = a.GetComponent<CapsuleCollider>();
                EffectArea.Type oldType = a.m_type;
                // Only sphere or capsule radii are saved and set. A box area can still change its
                // flags, but its size stays.
                float oldR = sc != null ? sc.radius : (cc != null ? cc.radius : 0f);
                Undo.Remember(G, a, "warmth", delegate
                {
                    a.m_type = oldType;
                    if (sc != null) { sc.radius = oldR; }
                    else if (cc != null) { cc.radius = oldR; }
                });

                // Both warmth flags are cleared and every other flag is kept, so a base or ward
                // flag on the same area survives.
                EffectArea.Type wanted = (EffectArea.Type)((byte)a.m_type & ~(byte)warmMask);
                if (kind == "heat") { a.m_type = wanted | EffectArea.Type.Heat; }
                else if (kind == "warm") { a.m_type = wanted | EffectArea.Type.WarmCozyArea; }
                else { a.m_type = wanted; }

                if (kind != "none")
                {
                    Vector3 s = a.transform.lossyScale;
                    // The radius is given in world units, so it is divided by the largest absolute
                    // scale. For example, 6 m under a scale of 2 sets a collider radius of 3.
                    float lossy = Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
                    // A zero scale would divide by zero, so the radius is then used as given.
                    if (lossy <= 0f) { lossy = 1f; }
                    if (sc != null) { sc.radius = radius / lossy; }
                    else if (cc != null) { cc.radius = radius / lossy; }
                }

                any = true;
            }
            return any;
        }

        /// <summary>
        /// Pushes the current prefab health and costs onto the standing piece instances of the
        /// given prefabs.
        /// </summary>
        internal static int PushToStanding(ZNetScene scene, ICollection<string> prefabs)
        {
            // Nothing to push without a scene or any target prefab names.
            if (scene == null || prefabs == null || prefabs.Count == 0)
            {
                return 0;
            }
            int n = 0;
            Dictionary<string, GameObject> prefabCache = new Dictionary<string, GameObject>();
            // Walks every live WearNTear and keeps only instances whose prefab name is a target.
            foreach (WearNTear wnt in WearNTear.GetAllInstances())
            {
                if (wnt == null)
                {
                    continue;
                }
                string name = Utils.GetPrefabName(wnt.gameObject);
                if (!prefabs.Contains(name))
                {
                    continue;
                }
                GameObject model;
                // Lookups are cached per name, including a null result, so each name hits the
                // scene once.
                if (!prefabCache.TryGetValue(name, out model))
                {
                    model = scene.GetPrefab(name);
                    prefabCache[name] = model;
                }
                // Skips names with no prefab and the prefab object itself.
                if (model == null || model == wnt.gameObject)
                {
                    continue;
                }
                WearNTear wModel = model.GetComponent<WearNTear>();
                Piece pModel = model.GetComponent<Piece>();
                Piece piece = wnt.GetComponent<Piece>();
                bool any = false;
                if (wModel != null && wnt.m_health != wModel.m_health)
                {
                    wnt.m_health = wModel.m_health;
                    any = true;
                }
                // Compared by reference; the instance then shares the prefab's array instead of
                // getting a copy.
                if (pModel != null && piece != null && piece.m_resources != pModel.m_resources)
                {
                    piece.m_resources = pModel.m_resources;
                    any = true;
                }
                // An instance counts once even if both its health and its costs changed.
                if (any)
                {
                    n++;
                }
            }
            StandingUpdated += n;
            return n;
        }

        private static T Get<T>(ZNetScene scene, string prefab) where T : Component
        {
            // Gives null when no prefab has that name or the root lacks the component; components
            // on children are not searched.
            GameObject go = scene.GetPrefab(prefab);
            return go != null ? go.GetComponent<T>() : default(T);
        }
    }
}
