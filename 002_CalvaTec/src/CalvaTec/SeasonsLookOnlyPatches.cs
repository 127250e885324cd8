/*
 * Strips the gameplay effects from a seasons system found by type name and keeps its look,
 * whenever SeasonsLookOnly.Active is set, and also keeps configured build pieces known to the
 * local player. A ZNet.Update postfix calls SeasonsLookOnly.Tick each frame. The SeasonState
 * getter patches then swap their results for neutral values while the flag is on. Plant and
 * pickable timing patches hand their numbers to SeasonsLookOnly and BiomeGrowth. Each patch's
 * Prepare looks up its targets by reflection and returns false when they are missing, so Harmony
 * skips only that patch. KnownPieces runs on player spawn and is throttled on player update.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    /// <summary>
    /// Prepare returns false when Seasons.SeasonState cannot be found, so Tick only runs when the
    /// seasons type is present.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "Update")]
    internal static class ZNet_Update_SeasonsLookOnly
    {
        private static bool Prepare() => AccessTools.TypeByName("Seasons.SeasonState") != null;
        private static void Postfix() => SeasonsLookOnly.Tick();
    }

    [HarmonyPatch]
    internal static class SeasonState_GameplayFloats_LookOnly
    {
        private static readonly string[] Names = {
            "GetPlantsGrowthMultiplier", "GetBeehiveProductionMultiplier", "GetSapCollectingSpeedMultiplier",
            "GetWoodFromTreesMultiplier", "GetMeatFromAnimalsMultiplier", "GetFoodDrainMultiplier",
            "GetStaminaDrainMultiplier", "GetRestedBuffDurationMultiplier", "GetFireplaceDrainMultiplier",
            "GetTorchDurabilityDrain", "GetLivestockProcreationMultiplier", "GetWindIntensityMultiplier",
            "GetTreesReqrowthChance", "GetWaterSurfaceFreezeStatus"
        };
        private static readonly List<MethodBase> Targets = new List<MethodBase>();

        /// <summary>
        /// Collects every float-returning overload of each listed name. If any one name has no
        /// match, the list is cleared and the whole patch is skipped, so either all getters are
        /// patched or none. Only the parameterless overload of GetPlantsGrowthMultiplier is taken.
        /// </summary>
        private static bool Prepare()
        {
            Targets.Clear();
            Type state = AccessTools.TypeByName("Seasons.SeasonState");
            if (state == null) return false;
            foreach (string name in Names)
            {
                int matched = 0;
                foreach (MethodInfo m in AccessTools.GetDeclaredMethods(state))
                {
                    if (m.Name != name || m.ReturnType != typeof(float)) continue;
                    if (name == "GetPlantsGrowthMultiplier" && m.GetParameters().Length != 0) continue;
                    Targets.Add(m);
                    matched++;
                }
                if (matched == 0)
                {
                    Targets.Clear();
                    return false;
                }
            }
            return true;
        }

        private static IEnumerable<MethodBase> TargetMethods() => Targets;

        /// <summary>
        /// Set by other code to force procreation to neutral even when the balance config asks to
        /// keep breeding.
        /// </summary>
        internal static bool BreedingBypass;
        /// <summary>
        /// True when no bypass is set and the balance config is absent or has SeasonsKeepBreeding
        /// on. A null config therefore keeps the seasonal procreation value.
        /// </summary>
        internal static bool KeepBreeding => !BreedingBypass &&
            (PrireTo.Balance.Current == null || PrireTo.Balance.Current.SeasonsKeepBreeding);

        /// <summary>
        /// While active, the procreation check runs first so that a kept breeding value returns
        /// before the fallthrough. Freeze status and regrowth chance become 0, and torch drain
        /// becomes the fixed 0.0333. Every other getter becomes 1, a neutral multiplier. For
        /// example, a seasonal food drain of 1.5 reads as 1. When inactive, the original result is
        /// left untouched.
        /// </summary>
        private static void Postfix(MethodBase __originalMethod, ref float __result)
        {
            if (!SeasonsLookOnly.Active) return;
            if (__originalMethod.Name == "GetLivestockProcreationMultiplier" && KeepBreeding)
                return;
            if (__originalMethod.Name == "GetWaterSurfaceFreezeStatus" || __originalMethod.Name == "GetTreesReqrowthChance")
            {
                __result = 0f;
                return;
            }
            if (__originalMethod.Name == "GetTorchDurabilityDrain")
            {
                __result = 0.0333f;
                return;
            }
            __result = 1f;
        }
    }

    [HarmonyPatch]
    internal static class SeasonState_GameplayBools_LookOnly
    {
        private static readonly string[] Names = { "GetRainProtection", "GetOverheatIn2WarmClothes", "GetTorchAsFiresource" };
        private static readonly List<MethodBase> Targets = new List<MethodBase>();

        /// <summary>
        /// Each of the three names must resolve to a parameterless method returning bool. Otherwise
        /// the list is cleared and no getter in this group is patched.
        /// </summary>
        private static bool Prepare()
        {
            Targets.Clear();
            Type state = AccessTools.TypeByName("Seasons.SeasonState");
            if (state == null) return false;
            foreach (string name in Names)
            {
                MethodInfo m = AccessTools.Method(state, name, Type.EmptyTypes);
                if (m == null || m.ReturnType != typeof(bool)) { Targets.Clear(); return false; }
                Targets.Add(m);
            }
            return true;
        }

        private static IEnumerable<MethodBase> TargetMethods() => Targets;
        /// <summary>
        /// Forcing false while active switches these seasonal rules off. Outside look-only mode the
        /// original value passes through.
        /// </summary>
        private static void Postfix(ref bool __result) { if (SeasonsLookOnly.Active) __result = false; }
    }

    [HarmonyPatch]
    internal static class Seasons_PlacementSeason_LookOnly
    {
        private static MethodBase s_target;
        /// <summary>
        /// Targets SeasonalIceFloes.PlacementSeason. Its result is forced false while active, and
        /// left alone otherwise.
        /// </summary>
        private static bool Prepare()
        {
            Type t = AccessTools.TypeByName("Seasons.SeasonalIceFloes");
            s_target = t != null ? AccessTools.Method(t, "PlacementSeason", Type.EmptyTypes, null) : null;
            return s_target != null;
        }
        private static MethodBase TargetMethod() => s_target;
        private static void Postfix(ref bool __result) { if (SeasonsLookOnly.Active) __result = false; }
    }

    [HarmonyPatch]
    internal static class Seasons_PerishInWinter_LookOnly
    {
        private static MethodBase s_target;
        private static MethodInfo s_setFreezing;

        /// <summary>
        /// Both CheckForPerishInWinter and SetFreezing must exist. The prefix relies on SetFreezing
        /// and would have nothing to call without it.
        /// </summary>
        private static bool Prepare()
        {
            Type t = AccessTools.TypeByName("Seasons.ControlledComponentsExtentions");
            s_target = t != null ? AccessTools.Method(t, "CheckForPerishInWinter", new[] { typeof(Pickable) }) : null;
            s_setFreezing = t != null ? AccessTools.Method(t, "SetFreezing", new[] { typeof(Pickable), typeof(bool) }) : null;
            return s_target != null && s_setFreezing != null;
        }
        private static MethodBase TargetMethod() => s_target;
        /// <summary>
        /// The original check runs only when look-only mode is off and the pickable is not a field
        /// crop. Field crops take this path even outside look-only mode. The path clears the
        /// freezing state, reports "does not perish" and skips the original.
        /// </summary>
        private static bool Prefix(Pickable __0, ref bool __result)
        {
            if (!SeasonsLookOnly.Active && !BiomeGrowth.IsFieldCrop(__0)) return true;
            // If clearing the freeze state throws, the error is logged once and the perish check
            // is still suppressed.
            try { s_setFreezing.Invoke(null, new object[] { __0, false }); }
            catch (Exception e) { PrireTo.Quiet.Once("SeasonsLookOnly: clear crop freezing", e); }
            __result = false;
            return false;
        }
    }

    [HarmonyPatch]
    internal static class Seasons_SwimmingFreeze_LookOnly
    {
        private static MethodBase s_target;
        internal static bool LastSuppressed;
        private static bool Prepare()
        {
            Type t = AccessTools.TypeByName("Seasons.EnvManPatches+EnvMan_CalculateFreezing_SwimmingInWinterIsFreezing");
            s_target = t != null ? AccessTools.Method(t, "Postfix") : null;
            return s_target != null;
        }
        private static MethodBase TargetMethod() => s_target;
        /// <summary>
        /// Patches the Seasons mod's own swimming-freeze postfix and skips it while active.
        /// LastSuppressed keeps whether the latest call was skipped, for other code to read.
        /// </summary>
        private static bool Prefix() { LastSuppressed = SeasonsLookOnly.Active; return !LastSuppressed; }
    }

    [HarmonyPatch]
    internal static class Plant_TimeSincePlanted_SeasonsLookOnly
    {
        private static MethodBase s_target;
        private static bool Prepare()
        {
            s_target = AccessTools.Method(typeof(Plant), "TimeSincePlanted", Type.EmptyTypes);
            return s_target != null && SeasonsLookOnly.ReflectionReady();
        }
        private static MethodBase TargetMethod() => s_target;
        /// <summary>
        /// Runs after the shudnal.Seasons patches on TimeSincePlanted and at a higher-than-normal
        /// priority, so the correction is added on top of their adjusted value.
        /// </summary>
        [HarmonyAfter("shudnal.Seasons"), HarmonyPriority(600)]
        private static void Postfix(Plant __instance, ref double __result)
        {
            // If the correction throws, the already computed result is kept unchanged.
            try { __result += SeasonsLookOnly.PlantCorrection(__instance); }
            catch (Exception e) { PrireTo.Quiet.Once("SeasonsLookOnly: plant history", e); }
        }
    }

    [HarmonyPatch]
    internal static class Seasons_GetSecondsToRespawnPickable_LookOnly
    {
        private static MethodBase s_target;
        private static bool Prepare()
        {
            Type t = AccessTools.TypeByName("Seasons.SeasonState");
            s_target = t != null ? AccessTools.Method(t, "GetSecondsToRespawnPickable", new[] { typeof(Pickable) }) : null;
            return s_target != null && SeasonsLookOnly.ReflectionReady();
        }
        private static MethodBase TargetMethod() => s_target;
        /// <summary>
        /// The low priority puts this postfix late among those on the method.
        /// SeasonsLookOnly.PickableRespawnSeconds receives the value computed so far and returns
        /// the replacement.
        /// </summary>
        [HarmonyPriority(200)]
        private static void Postfix(Pickable __0, ref double __result)
        {
            try { __result = SeasonsLookOnly.PickableRespawnSeconds(__0, __result); }
            catch (Exception e) { PrireTo.Quiet.Once("SeasonsLookOnly: pickable history", e); }
        }
    }

    [HarmonyPatch]
    internal static class Seasons_GetSecondsToGrowPlant_LookOnly
    {
        private static MethodBase s_target;
        private static MethodInfo s_growTime;
        private static MethodInfo s_timeSince;

        private static bool Prepare()
        {
            Type t = AccessTools.TypeByName("Seasons.SeasonState");
            s_target = t != null ? AccessTools.Method(t, "GetSecondsToGrowPlant", new[] { typeof(Plant) }) : null;
            s_growTime = AccessTools.Method(typeof(Plant), "GetGrowTime", Type.EmptyTypes);
            s_timeSince = AccessTools.Method(typeof(Plant), "TimeSincePlanted", Type.EmptyTypes);
            return s_target != null && s_growTime != null && s_timeSince != null && SeasonsLookOnly.ReflectionReady();
        }
        private static MethodBase TargetMethod() => s_target;
        [HarmonyPriority(200)]
        private static void Postfix(Plant __0, ref double __result)
        {
            if (__0 == null) return;
            try
            {
                if (SeasonsLookOnly.Active)
                {
                    float s = BiomeGrowth.OnSpeed(__0); __result = s > 0f ? Left(__0) / s : 1000000000.0;
                }
                else if (BiomeGrowth.IsCrop(__0))
                    __result = BiomeGrowth.OffSecondsToGrow(__0, Left(__0));
            }
            catch (Exception e) { PrireTo.Quiet.Once("SeasonsLookOnly: crop time left", e); }
        }
        /// <summary>
        /// Both values are fetched by reflection, so float or double returns are normalized to
        /// double. The result is clamped at 0, so an overdue plant reports 0 remaining rather than
        /// a negative time.
        /// </summary>
        private static double Left(Plant p)
        {
            return Math.Max(0.0, Convert.ToDouble(s_growTime.Invoke(p, null), CultureInfo.InvariantCulture)
                - Convert.ToDouble(s_timeSince.Invoke(p, null), CultureInfo.InvariantCulture));
        }
    }

    // Adds the configured pieces' names to the local player's known recipes,
    // at most every 10 seconds unless forced (on spawn).
    internal static class KnownPieces
    {
        private static readonly FieldInfo s_known = AccessTools.Field(typeof(Player), "m_knownRecipes");
        private static readonly MethodInfo s_update = AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");
        private static readonly HashSet<string> s_warned = new HashSet<string>();
        /// <summary>
        /// Time.time before which unforced calls return early. It is one value for the whole
        /// process, but only the local player ever reaches it.
        /// </summary>
        private static float s_next;

        internal static void Apply(Player p, bool force)
        {
            if (p == null || p != Player.m_localPlayer || ZNetScene.instance == null || s_known == null) return;
            // A forced call ignores the throttle but still pushes the next allowed time 10 seconds
            // out.
            if (!force && Time.time < s_next) return;
            s_next = Time.time + 10f;
            var b = PrireTo.Balance.Current;
            if (b == null || b.AlwaysKnownPieces.Count == 0) return;
            // Reads the private known-recipe set by reflection. If the field is not a
            // HashSet<string>, nothing is changed.
            var known = s_known.GetValue(p) as HashSet<string>;
            if (known == null) return;

            bool changed = false;
            foreach (string prefab in b.AlwaysKnownPieces)
            {
                GameObject obj = ZNetScene.instance.GetPrefab(prefab);
                Piece piece = obj != null ? obj.GetComponent<Piece>() : null;
                if (piece == null)
                {
                    // Warns only once per unknown prefab name for the life of the process, because
                    // Update retries the list every 10 seconds.
                    if (s_warned.Add(prefab))
                        Debug.LogWarning($"[ZalneNex] [qol] always_known_pieces: no piece prefab '{prefab}' - skipped");
                    continue;
                }
                // The piece's m_name is stored, not the prefab name, and HashSet.Add reports only
                // names that are new.
                if (known.Add(piece.m_name)) changed = true;
            }
            // Refreshes the available pieces list only when a name was actually added, which
            // avoids rebuilding it every 10 seconds.
            if (changed && s_update != null) s_update.Invoke(p, null);
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_KnownPieces
    {
        /// <summary>
        /// Spawn forces an immediate apply. Exceptions are logged once so they do not break
        /// OnSpawned.
        /// </summary>
        private static void Postfix(Player __instance) { try { KnownPieces.Apply(__instance, true); }
            catch (Exception e) { PrireTo.Quiet.Once("QoL: KnownPieces.OnSpawned", e); } }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class Player_Update_KnownPieces
    {
        /// <summary>
        /// Runs every player frame and relies on KnownPieces' 10-second throttle and local-player
        /// check to stay cheap.
        /// </summary>
        private static void Postfix(Player __instance) { try { KnownPieces.Apply(__instance, false); }
            catch (Exception e) { PrireTo.Quiet.Once("QoL: KnownPieces.Update", e); } }
    }
}
