using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // -------------------------------- Shared state --------------------------------

    internal static class BiomeGrowth
    {
        internal const double NeverSeconds = 1e9;

            internal const string CheckpointKey = "zalnenex_cropswitch_cp";
            internal const double CheckpointSeconds = 600.0;
            internal const double FreshSeconds = 60.0;
            internal const int MaxWritesPerSecond = 40;

            // Plants from this planter keep the vanilla clock.
            internal const long LegacyVanillaPlanter = 1723951585L;
            // Speed of plants from the legacy exempt planters.
            internal const float LegacyExemptSpeed = 1.4f;

            internal const string WinterName = "Winter";
            internal const string WarmBonusKey = "zalnenex_warmbonus";
            internal const string WarmLastKey = "zalnenex_warmlast";
            internal const double WarmMaxGap = 60.0;
            internal const double WarmFlush = 30.0;

            internal static bool TestNoCheckpoint;
            internal static bool TestReadOnly;
            internal static bool TestUnlimited;

        private static float s_budgetStart = -10f;
        private static int s_budgetUsed;

        // Per-plant multiplier: the configured biome factor times the crop speed setting.
            internal static float Factor(Plant p)
            {
                if (p == null || !IsCrop(p)) return 1f;
                return Biome(p) * PrireTo.Balance.Current.CropOffSpeed;
            }

            // The configured biome factor alone.
                internal static float Biome(Plant p)
            {
                var speeds = PrireTo.Balance.Current.CropBiomeSpeed;
                if (speeds == null || speeds.Count == 0 || p == null || !IsCrop(p)) return 1f;
                if (!speeds.TryGetValue(BiomeName(p), out var mult)) return 1f;
                return mult;
            }

                internal static float OnSpeed(Plant p)
            {
                if (p == null || !IsCrop(p)) return 1.0f;
                return PrireTo.Balance.Current.CropVanillaGrowthSpeed;
            }

            internal static bool ReadCheckpoint(ZDO zdo,
                out double t, out double prog, out double rain, out double warm)
            {
                // All outputs are zeroed first so callers get defined values even when this
                // returns false.
                t = prog = rain = warm = 0.0;
                string s = zdo.GetString(CheckpointKey, "");
                if (string.IsNullOrEmpty(s)) return false;
                string[] parts = s.Split('|');
                // Exactly four numeric fields; anything else is junk, not a checkpoint.
                if (parts.Length != 4) return false;
                // A zero timestamp is rejected, which is why writers clamp the stored ms to at
                // least 1.
                if (!long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long ms) || ms == 0) return false;
                var style = NumberStyles.Float;
                // Round-trip ("R") invariant text is written, so parsing with the invariant
                // culture reads back the exact doubles.
                if (!double.TryParse(parts[1], style, CultureInfo.InvariantCulture, out prog)) return false;
                if (!double.TryParse(parts[2], style, CultureInfo.InvariantCulture, out rain)) return false;
                if (!double.TryParse(parts[3], style, CultureInfo.InvariantCulture, out warm)) return false;
                t = ms / 1000.0;
                return true;
            }

            private static void WriteCheckpoint(ZDO zdo, long ms, double prog, double rain, double warm)
            {
                var inv = CultureInfo.InvariantCulture;
                zdo.Set(CheckpointKey,
                    ms.ToString(inv) + "|" +
                    prog.ToString("R", inv) + "|" +
                    rain.ToString("R", inv) + "|" +
                    warm.ToString("R", inv));
            }

            // Stagger checkpoints across one cadence by a deterministic per-plant phase,
            // so plants planted together do not write in the same second.
            internal static double Phase(ZDO zdo)
            {
                var uid = zdo.m_uid;
                // Mixes both halves of the ZDO id into one hash; the result only needs to be
                // stable per plant, not unique, since it just picks a second within the cadence.
                ulong h = ((ulong)uid.UserID * 2654435761UL) ^ (ulong)uid.ID * 40503UL;
                // Phase lies in 0..599 seconds, so each plant's checkpoint boundary is shifted by
                // a fixed amount inside the 600 s cadence.
                return h % (ulong)CheckpointSeconds;
            }

            internal static bool PeriodicDue(ZDO zdo, double tc, double now)
            {
                double ph = Phase(zdo);
                // Due when now and the last checkpoint fall in different phase-shifted 600 s
                // buckets. Example: phase 100, tc = 450, now = 510 gives floor(550/600) = 0 and
                // floor(610/600) = 1, so a write is due.
                return Math.Floor((now + ph) / CheckpointSeconds) > Math.Floor((tc + ph) / CheckpointSeconds);
            }

            private static bool Budget()
            {
                if (TestUnlimited) return true;
                float t = Time.unscaledTime;
                // The window restarts when a full unscaled second has passed since it opened; the
                // -10 start makes the first call always open a fresh window.
                if (t - s_budgetStart >= 1f) { s_budgetStart = t; s_budgetUsed = 0; }
                // At most MaxWritesPerSecond checkpoint writes per window across all plants;
                // further callers skip writing and try again on a later read.
                if (s_budgetUsed >= MaxWritesPerSecond) return false;
                s_budgetUsed++;
                return true;
            }

            // Vanilla Plant.TimeSincePlanted.
            internal static double Raw(ZNetView nv)
            {
                // With no plant time stored, the default is "now", so the raw age reads as zero.
                long t = nv.GetZDO().GetLong(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
                return (ZNet.instance.GetTime() - new DateTime(t)).TotalSeconds;
            }

            // A plant with no checkpoint: the vanilla clock for the legacy planters,
            // else the seasonal value scaled by its biome.
                internal static double Legacy(Plant p, ZNetView nv, double seasonal, double raw)
            {
                long ld = SeasonExempt.PlanterOf(nv);
                if (ld == LegacyVanillaPlanter) return raw;
                // A plant from LegacyVanillaPlanter has already returned above, so its presence in
                // this list never applies the exempt speed to it.
                foreach (long lp in LegacyExemptPlanters)
                    if (ld == lp) return raw * (double)LegacyExemptSpeed;

                float b = Biome(p);
                // A biome factor of 0 or less caps legacy progress at the vanilla clock's first 11
                // seconds, matching the floor applied in Progress.
                return b <= 0f ? Math.Min(seasonal, 11.0) : seasonal * b;
            }

            // Seconds grown between two instants: the season walk plus the rain and
            // winter warmth banked since, at the plant's factor.
                internal static double Growth(Plant p, ZNetView nv, double from, double to, double rainFrom, double warmFrom)
            {
                bool crop = IsCrop(p);
                bool prot = SeasonsLookOnly.IsProtected(p);
                double walk = SeasonsLookOnly.Walk(from, to,
                    season => season == null ? 1.0
                        : crop && IsWinter(season) ? 0.0
                        : prot ? 1.0
                        : (double)(SeasonsLookOnly.SeasonGrowth(season) is float g && g >= 0f ? g : 1f),
                    out double before);
                // Only rain and warmth banked after the checkpointed instant count here.
                double rainDelta = Plant_TimeSincePlanted_Rain.RainBanked(p, nv) - rainFrom;
                // Winter warmth is counted as extra seconds only for crops; their winter walk was
                // zeroed above, so this is their only winter growth.
                if (crop) rainDelta += WarmTotal(p, nv.GetZDO(), to) - warmFrom;
                float factor = Factor(p);
                // A zero or negative factor drops the whole seasonal part; only the pre-season
                // part below still counts.
                double g2 = factor > 0f ? (walk + rainDelta) * factor : 0.0;

                // `before` is the span the walk did not cover with seasons, grown at the vanilla
                // speed setting instead of the biome factor.
                return g2 + before * OnSpeed(p);
            }

            // Growth progress: the last checkpoint walked to now, else the vanilla clock.
            // The owner writes a new checkpoint on its periodic cadence, within the write budget.
                internal static double Progress(Plant p, ZNetView nv, double seasonal)
            {
                ZDO zdo = nv.GetZDO();
                // Only the owner writes warmth or checkpoints; other peers compute the same value
                // read-only from the stored data.
                bool can = nv.IsOwner() && !TestReadOnly;
                // Warmth is banked before the checkpoint is read so WarmTotal below sees the
                // updated bank and mark.
                if (can && IsCrop(p)) UpdateWarm(p, zdo);
                double now = ZNet.instance.GetTimeSeconds();
                double value;
                bool checkpoint;
                if (!ReadCheckpoint(zdo, out double tc, out double prog,
                        out double rainFrom, out double warmFrom))
                {
                    double raw = Raw(nv);
                    // Plants younger than a minute are treated as new and walked from their
                    // planting instant instead of taking the legacy value.
                    bool fresh = raw < FreshSeconds;
                    value = fresh ? Growth(p, nv, now - raw, now, 0.0, 0.0) : Legacy(p, nv, seasonal, raw);
                    // Fresh plants checkpoint without spending budget so their first checkpoint
                    // starts close to planting.
                    checkpoint = can && (fresh || Budget());
                }
                else
                {
                    // Growth since the checkpoint subtracts the rain and warmth already folded
                    // into `prog`, so none is counted twice.
                    value = prog + Growth(p, nv, tc, now, rainFrom, warmFrom);
                    checkpoint = can && !TestNoCheckpoint && PeriodicDue(zdo, tc, now) && Budget();
                }

                // The stored progress is the value before the 0x floor below, so that floor is
                // never persisted.
                if (checkpoint) Checkpoint(p, nv, now, value);

                // A crop at 0x speed still counts up to the vanilla clock's first 11 seconds.
                if (Factor(p) <= 0f) value = Math.Max(value, Math.Min(Raw(nv), 11.0));

                return value;
            }

            private static void Checkpoint(Plant p, ZNetView nv, double now, double value)
            {
                ZDO zdo = nv.GetZDO();
                // Integer ms, at least 1 so the checkpoint always reads back.
                long ms = Math.Max(1L, (long)Math.Round(now * 1000.0));
                // The warmth total is taken at the rounded instant so it lines up with the stored
                // timestamp.
                double tc = ms / 1000.0;
                WriteCheckpoint(zdo, ms, value, Plant_TimeSincePlanted_Rain.RainBanked(p, nv), IsCrop(p) ? WarmTotal(p, zdo, tc) : 0.0);
            }

            // Test helper: start a checkpoint from zero at the planting instant, or
            // clear it so the plant reads as legacy data.
            internal static void StampForTest(ZNetView nv, bool fresh)
            {
                ZDO zdo = nv.GetZDO();
                // Despite its name, `raw` here is the planting instant in seconds, not the plant's
                // age.
                double raw = ZNet.instance.GetTimeSeconds() - Raw(nv);
                if (fresh) WriteCheckpoint(zdo, Math.Max(1L, (long)Math.Round(raw * 1000.0)), 0.0, 0.0, 0.0);
                else zdo.Set(CheckpointKey, "");
            }

            // Planters whose plants grow at LegacyExemptSpeed.
            internal static readonly long[] LegacyExemptPlanters = { LegacyVanillaPlanter, -357758456L };

            // Growth rate of warmed crops in winter: the configured season's multiplier,
            // never negative.
            internal static float WarmMul()
            {
                float mul = SeasonsLookOnly.SeasonGrowth(PrireTo.Balance.Current.CropWinterWarmSeason);
                // A missing or zero entry yields 0, so warmed crops would also stay paused.
                return mul > 0f ? mul : 0f;
            }

            // Season multiplier: winter grows only when warmed; a negative entry is vanilla speed.
            internal static float OffSeasonMul(string season, bool warmed)
            {
                float mul = SeasonsLookOnly.SeasonGrowth(season);
                // A negative season entry means vanilla speed, checked before winter, so a
                // negative winter entry grows at 1x in this overload.
                if (mul < 0f) return 1f;
                if (!IsWinter(season)) return mul;
                return warmed ? WarmMul() : 0f;
            }

            // Crops in Seasons' protected spots grow at 1x outside winter.
            internal static float OffSeasonMul(Plant p, string season, bool warmed)
            {
                // Winter is decided before the protected check, so protected crops still pause in
                // winter unless warmed.
                if (IsWinter(season)) return warmed ? WarmMul() : 0f;
                return SeasonsLookOnly.IsProtected(p) ? 1f : OffSeasonMul(season, warmed);
            }

            // Seasons' own heat check at a position. Any read failure degrades to
            // "not warmed", so crops stay paused in winter.
            private static MethodInfo s_heat;
            private static bool s_heatTried;

            internal static bool FireWarmed(Vector3 pos)
            {
                // The lookup runs once; a failed lookup is kept as null and never retried.
                if (!s_heatTried)
                {
                    s_heatTried = true;
                    Type t = AccessTools.TypeByName("Seasons.Seasons");
                    s_heat = t != null
                        ? AccessTools.Method(t, "ProtectedWithHeat", new[] { typeof(Vector3) })
                        : null;
                    // Seasons is there but its fire check moved: crops would pause in
                    // winter even next to a fire, which reads as a bug in either mod.
                    if (t != null && s_heat == null)
                        QualityOfLifePlugin.Log.LogWarning("Seasons found, but Seasons.ProtectedWithHeat changed - crops are never fire-warmed in winter.");
                }
                if (s_heat == null) return false;
                // Any exception from the call is logged once and read as not warmed.
                try { return (bool)s_heat.Invoke(null, new object[] { pos }); }
                catch (Exception ex) { PrireTo.Quiet.Once("BiomeGrowth: ProtectedWithHeat", ex); return false; }
            }

            // Warmed by a greenhouse roof or by a nearby fire.
                internal static bool IsWarmed(Plant p, out bool greenhouse)
            {
                greenhouse = Greenhouse.Covers(p);
                return greenhouse || FireWarmed(p.transform.position);
            }

            // Winter-warm growth: the banked seconds plus the live run since the last mark.
            internal static double WarmTotal(Plant p, ZDO zdo, double nowS)
            {
                double bank = zdo.GetFloat(WarmBonusKey, 0f);
                long mark = zdo.GetLong(WarmLastKey, 0L);
                // A nonzero mark means a warm run is still open; its live part is added without
                // being written.
                if (mark != 0L) bank += Running(mark, nowS, Greenhouse.Covers(p));
                return bank;
            }

            // Warmed growth since `lastMs` - zero once the run has gone stale (> WarmMaxGap)
            // outside a greenhouse.
            private static double Running(long lastMs, double nowS, bool greenhouse)
            {
                double lastS = lastMs / 1000.0;
                // Outside a greenhouse a gap above 60 s counts nothing, as the run was not
                // refreshed and the fire may be gone; greenhouse runs have no gap limit.
                if (nowS <= lastS || (!greenhouse && nowS - lastS > WarmMaxGap)) return 0.0;
                // Only the winter seconds in the span count, at the warm rate.
                return SeasonsLookOnly.SeasonOffSeconds(lastS, nowS, WinterName) * WarmMul();
            }

            // Owner upkeep: warmed winter seconds are banked into WarmBonusKey at least
            // every WarmFlush, and the run is closed once the warmth ends.
            private static void UpdateWarm(Plant p, ZDO zdo)
            {
                double now = ZNet.instance.GetTimeSeconds();
                // Truncated, not rounded as in Checkpoint; clamped to 1 because a mark of 0 means
                // no open run.
                long ms = Math.Max(1L, (long)(now * 1000.0));
                long lastMs = zdo.GetLong(WarmLastKey, 0L);
                // Warmth is banked only while the Seasons look-only mode is off and it is winter.
                bool warmed = !SeasonsLookOnly.Active && IsWinter(SeasonsLookOnly.CurrentSeason())
                    && IsWarmed(p, out bool _);
                if (warmed)
                {
                    // The first warmed read only opens the run; growth starts from this mark.
                    if (lastMs == 0L) { zdo.Set(WarmLastKey, ms); return; }
                    // Flushing every 30 s keeps each open run well inside WarmMaxGap for the stale
                    // check in Running.
                    if (now - lastMs / 1000.0 >= WarmFlush)
                    {
                        // The bank is stored as a float, so very long banks lose precision.
                        zdo.Set(WarmBonusKey, (float)(zdo.GetFloat(WarmBonusKey, 0f) + Running(lastMs, now, Greenhouse.Covers(p))));
                        zdo.Set(WarmLastKey, ms);
                    }
                }
                else if (lastMs != 0L)
                {
                    // Warmth ended: the open run is banked once and the mark cleared, so it is not
                    // counted again.
                    zdo.Set(WarmBonusKey, (float)(zdo.GetFloat(WarmBonusKey, 0f) + Running(lastMs, now, Greenhouse.Covers(p))));
                    zdo.Set(WarmLastKey, 0L);
                }
            }

            internal static bool IsWinter(string season) =>
                string.Equals(season, WinterName, StringComparison.OrdinalIgnoreCase);

            // Real seconds to grow `left` seconds of progress through the coming seasons;
            // NeverSeconds when the factor is 0 or growth never finishes.
            internal static double OffSecondsToGrow(Plant p, double left)
            {
                float f = Factor(p);
                // Nothing left returns 0 before the factor check, even at 0x.
                if (left <= 0d) return 0d;
                if (f <= 0f) return NeverSeconds;
                // Without Seasons, the plain time is the seconds left over the factor, e.g. 300 s
                // left at 1.5x is 200 s.
                if (!SeasonsLookOnly.ReflectionReady()) return left / f;
                bool warmed = IsWarmed(p, out bool _);
                double sec = SeasonsLookOnly.SecondsToGrow(left, s => OffSeasonMul(p, s, warmed) * f);
                // A negative result from SecondsToGrow means growth never finishes.
                return sec < 0d ? NeverSeconds : sec;
            }

            // The growth speed shown on a crop's hover: winter pause, warmed rate or
            // the season speed, times the plant's factor and rain, over the mean.
            internal static float DisplaySpeed(Plant p, bool raining,
                out bool winterStop, out bool warmed, out bool greenhouse)
            {
                winterStop = warmed = greenhouse = false;
                // In look-only mode the line always shows 1x.
                if (SeasonsLookOnly.Active) return 1f;
                bool crop = IsCrop(p);
                float mul;
                string season = SeasonsLookOnly.ReflectionReady() ? SeasonsLookOnly.CurrentSeason() : null;
                if (crop && IsWinter(season))
                {
                    // Warmed crops show the winter-warm rate (WarmMul).
                    warmed = IsWarmed(p, out greenhouse);
                    mul = OffSeasonMul(p, season, warmed);
                    winterStop = !warmed;
                }
                else if (season == null || SeasonsLookOnly.IsProtected(p))
                    mul = 1f;
                else
                    mul = Plant_TimeSincePlanted_Rain.SeasonSpeed(p.transform.position);
                float f = mul * Factor(p) * (raining ? (float)PrireTo.Balance.Current.RainGrowthMultiplier : 1f);
                // Shown relative to the mean growth speed.
                float mean = SeasonsLookOnly.MeanGrowth() * (crop ? PrireTo.Balance.Current.CropOffSpeed : 1f);
                // Example: season 1.5, factor 2, no rain gives 3; over a mean of 1.2 × 2 = 2.4 it
                // shows 1.25x.
                return mean > 0f ? f / mean : f;
            }

        // A one-time pickable that a crop grows into (its harvest).
        internal static bool IsFieldCrop(Pickable pk)
        {
            // Pickables that respawn are bushes, not harvests, and are excluded.
            if (pk == null || pk.m_respawnTimeMinutes > 0f || ZNetScene.instance == null) return false;
            // The name set is rebuilt whenever the scene instance changes, so a new world never
            // uses stale prefabs.
            if (s_fieldCrops == null || !ReferenceEquals(s_fieldCropsFor, ZNetScene.instance))
            {
                s_fieldCropsFor = ZNetScene.instance;
                s_fieldCrops = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (GameObject go in ZNetScene.instance.m_prefabs)
                {
                    Plant pl = go != null ? go.GetComponent<Plant>() : null;
                    if (pl != null && IsCrop(pl))
                        foreach (GameObject g in pl.m_grownPrefabs)
                            if (g != null && g.GetComponent<Pickable>() != null)
                                s_fieldCrops.Add(g.name);
                }
            }
            return s_fieldCrops.Contains(Utils.GetPrefabName(pk.gameObject));
        }
        private static HashSet<string> s_fieldCrops;
        private static ZNetScene s_fieldCropsFor;

        // Biome name per plant instance, cached once known.
        private static readonly Dictionary<int, string> s_biome = new Dictionary<int, string>();
        private static string BiomeName(Plant p)
        {
            int id = p.GetInstanceID();
            if (!s_biome.TryGetValue(id, out string name))
            {
                // The cache is cleared wholesale past 20000 entries to bound its size; instance
                // ids are not removed one by one.
                if (s_biome.Count > 20000) s_biome.Clear();
                Heightmap.Biome b = Heightmap.FindBiome(p.transform.position);
                name = b.ToString().ToLowerInvariant();
                // A None result is returned but not cached, so it is looked up again once the
                // terrain is known.
                if (b != Heightmap.Biome.None) s_biome[id] = name; // transient; sticks once known
            }
            return name;
        }

        // Farm crop: a plant that grows into a Pickable.
        internal static bool IsCrop(Plant p)
        {
            if (p.m_grownPrefabs == null) return false;
            foreach (GameObject g in p.m_grownPrefabs)
                if (g != null && g.GetComponent<Vine>() != null) return false; // vines climb, not farmed
            foreach (GameObject g in p.m_grownPrefabs)
                if (g != null && g.GetComponent<Pickable>() != null) return true;
            return false;
        }
    }

    // Seasons' seconds-to-grow for a plant, scaled by that plant's own factor:
    // the factor is taken in the prefix and applied either to the seconds left
    // (see Seasons_GetSecondsLeft_Biome) or to the result.
    [HarmonyPatch]
    internal static class Seasons_GetSecondsToGrowPlant_Biome
    {
        private static MethodBase s_target;
        internal static bool s_used;

        private static bool Prepare()
        {
            Type t = AccessTools.TypeByName("Seasons.SeasonState");
            s_target = t != null ? AccessTools.Method(t, "GetSecondsToGrowPlant", new[] { typeof(Plant) }) : null;
            return s_target != null;
        }

        private static MethodBase TargetMethod()
        {
            return s_target;
        }

        internal static float s_pending = -1f;

        [HarmonyPrefix]
        private static void Prefix(Plant plant)
        {
            // Reset every call; the SecondsLeft prefix sets it if it scaled the input during this
            // call.
            s_used = false;
            try { s_pending = BiomeGrowth.Factor(plant); }
            catch (Exception ex) { s_pending = -1f; PrireTo.Quiet.Once("BiomeGrowth: GetSecondsToGrowPlant prefix", ex); }
        }

        [HarmonyPostfix]
        private static void Postfix(ref double __result)
        {
            float f = s_pending;
            bool used = s_used;
            s_pending = -1f;
            // Nonpositive or infinite results and a failed prefix (-1) are left as Seasons
            // computed them.
            if (__result <= 0.0 || double.IsInfinity(__result) || f < 0f) return;
            // A 0x crop never finishes, so it reports NeverSeconds.
            if (f == 0f) { __result = BiomeGrowth.NeverSeconds; return; }
            // The factor is applied only once: to the result here when it was not already applied
            // to the seconds left.
            if (!used && Math.Abs(f - 1f) > 0.001f) __result /= f;
        }

        [HarmonyFinalizer]
        private static void Finalizer()
        {
            // Cleared even when the target throws, so a stale factor never leaks into a later
            // SecondsLeft call.
            s_pending = -1f;
        }
    }

    [HarmonyPatch]
    internal static class Seasons_GetSecondsLeft_Biome
    {
        private static MethodBase s_target;

        private static bool Prepare()
        {
            Type t = AccessTools.TypeByName("Seasons.SeasonState");
            s_target = t != null ? AccessTools.Method(t, "GetSecondsLeftWithSeasonalMultiplier") : null;
            return s_target != null;
        }

        private static MethodBase TargetMethod()
        {
            return s_target;
        }

        [HarmonyPrefix]
        private static void Prefix(ref double secondsLeft)
        {
            float f = Seasons_GetSecondsToGrowPlant_Biome.s_pending;
            // Negative means no GetSecondsToGrowPlant call is in progress, so other callers are
            // left unscaled.
            if (f < 0f) return;
            Seasons_GetSecondsToGrowPlant_Biome.s_used = true;
            // At 0x the input is left as is; the postfix then returns NeverSeconds.
            if (f > 0f && Math.Abs(f - 1f) > 0.001f) secondsLeft /= f;
        }
    }

    // Greenhouse roof: a ray straight up from the plant whose every hit is one of
    // the configured greenhouse pieces. 0 = no roof, 1 = greenhouse, 2 = other roof.
    internal static class Greenhouse
    {
        // One cached result per frame for the last plant asked.
        private static readonly RaycastHit[] s_hits = new RaycastHit[32];
        private static int s_mask;
        private static int s_frame = -1;
        private static int s_lastId;
        private static int s_lastRoof;

        internal static int Roof(Plant p)
        {
            if (p == null) return 0;
            int id = p.GetInstanceID();
            // The hover may read growth several times in one frame.
            if (Time.frameCount == s_frame && id == s_lastId) return s_lastRoof;
            if (s_mask == 0)
                s_mask = LayerMask.GetMask("Default", "static_solid", "piece");
            // The ray runs 100 units straight up from the plant's position.
            int n = Physics.RaycastNonAlloc(p.transform.position, Vector3.up, s_hits, 100f, s_mask);
            int roof = 0;
            if (n > 0)
            {
                roof = 1;
                var skins = PrireTo.Balance.Current.CropGreenhousePieces;
                // If every slot filled, some hits went unchecked: treat as not a greenhouse.
                if (n >= s_hits.Length || skins == null || skins.Count == 0)
                    roof = 2;
                else
                    for (int i = 0; i < n; i++)
                    {
                        Collider c = s_hits[i].collider;
                        Piece pc = c != null ? c.GetComponentInParent<Piece>() : null;
                        if (pc == null || !skins.Contains(Utils.GetPrefabName(pc.gameObject)))
                        { roof = 2; break; } // unverified means unroofed (conservative)
                    }
            }
            s_frame = Time.frameCount;
            s_lastId = id;
            s_lastRoof = roof;
            return roof;
        }

        // A crop under a roof made only of greenhouse pieces.
        internal static bool Covers(Plant p)
        {
            return p != null
                && BiomeGrowth.IsCrop(p) && Roof(p) == 1;
        }
    }

    // A greenhouse roof does not count as a roof that stops a crop growing.
    [HarmonyPatch(typeof(Plant), "HaveRoof")]
    internal static class Plant_HaveRoof_Greenhouse
    {

        [HarmonyPostfix]
        private static void Postfix(Plant __instance, ref bool __result) {
            if (!__result) return;
            try {
                // A failure leaves the vanilla result, so the roof still stops growth.
                if (Greenhouse.Covers(__instance)) __result = false;
            } catch (Exception ex) { PrireTo.Quiet.Once("BiomeGrowth: Plant_HaveRoof_Greenhouse", ex); }
        }
    }

    // Crops do not perish in winter: Seasons' perish postfix is skipped for them.
    [HarmonyPatch]
    internal static class Seasons_PlantPerish_Crops
    {
        private static MethodBase s_target;
        private static bool Prepare()
        {
            Type t = AccessTools.TypeByName("Seasons.SeasonStatePatches+Pickable_UpdateHealth_PlantsPerishInWinter");
            s_target = t != null ? AccessTools.Method(t, "Postfix") : null;
            return s_target != null;
        }
        private static MethodBase TargetMethod() { return s_target; }

        // True when the last call was skipped for a crop.
        internal static bool LastSkipped;

        [HarmonyPrefix]
        private static bool Prefix(Plant __0)
        {
            // The `__0` parameter is the Seasons postfix's first argument; a null or non-crop lets
            // it run.
            LastSkipped = __0 != null && BiomeGrowth.IsCrop(__0);
            return !LastSkipped;
        }
    }

    // Appends a healthy crop's growth speed to its hover text: winter pause,
    // 0x, or the speed with rain, greenhouse and fire warmth noted.
    [HarmonyPatch(typeof(Plant), nameof(Plant.GetHoverText))]
    internal static class Plant_GetHoverText_Speed
    {
        [HarmonyPostfix]
        [HarmonyAfter("advize.PlantEverything")]
        private static void Postfix(Plant __instance, ref string __result) {
            try {
                if (__instance == null || string.IsNullOrEmpty(__result)
                    || __instance.GetStatus() != Plant.Status.Healthy) return;
                ZNetView nv = __instance.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) return;
                __result = __result + "\n" + Line(__instance, nv);
            } catch (Exception ex) { PrireTo.Quiet.Once("CropSpeed: Plant_GetHoverText_Speed.Postfix", ex); }
        }

        // The speed line alone.
        internal static string Line(Plant plant, ZNetView nv)
        {
            var pos = plant.transform.position;
            bool raining = false;
            if (!SeasonsLookOnly.Active)
            {
                float rm = PrireTo.Balance.Current.RainGrowthMultiplier;
                long rclock = Plant_TimeSincePlanted_Rain.RainClock(nv, out bool v2);
                // The rain indicator window is 15 s for the v2 rain clock, 65 s otherwise.
                long window = v2 ? 15000L : 65000L;
                long rnow = ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0) : 0L;
                // Rain is shown only when it would matter: a multiplier above 1, recent rain,
                // season growth, and a nonzero factor.
                if (rm > 1f && rclock != 0L && rnow - rclock <= window
                    && Plant_TimeSincePlanted_Rain.SeasonGrowth(pos) > 0f && BiomeGrowth.Factor(plant) > 0f) raining = true;
            }
            float shown = BiomeGrowth.DisplaySpeed(plant, raining, out bool winterStop, out bool warmed, out bool greenhouse);
            // Winter pause is checked before the speed, so a warmed-off crop never shows 0x.
            if (winterStop) return "<color=#e8826a>Not growing (winter)</color>";
            if (shown <= 0f) return "<color=#e8826a>Not growing (0x speed)</color>";
            return "Growing at <color=#8fd16a>" + shown.ToString("0.##", CultureInfo.InvariantCulture) + "x</color> speed"
                + (raining && shown > 0f ? " (raining)" : "") + (greenhouse ? " (greenhouse)" : warmed ? " (warmed by fire)" : "");
        }
    }

    // Picked, regrowing pickables show Seasons' regrowth speed where Seasons
    // controls their growth (ControlPlantGrowth and not IsIgnoredPosition).
    [HarmonyPatch(typeof(Pickable), nameof(Pickable.GetHoverText))]
    internal static class Pickable_GetHoverText_Speed
    {
        private static bool s_tried;
        private static MethodInfo s_control, s_ignored;

        private static bool SeasonsControls(Pickable p)
        {
            if (!s_tried)
            {
                s_tried = true;
                Type t = AccessTools.TypeByName("Seasons.Seasons");
                s_control = t != null ? AccessTools.Method(t, "ControlPlantGrowth", new[] { typeof(GameObject) }) : null;
                s_ignored = t != null ? AccessTools.Method(t, "IsIgnoredPosition", new[] { typeof(Vector3) }) : null;
                // Seasons is there but its checks moved: the regrowth line stays off.
                if (t != null && (s_control == null || s_ignored == null))
                    QualityOfLifePlugin.Log.LogWarning("Seasons found, but Seasons.ControlPlantGrowth / IsIgnoredPosition changed - bush hover text shows no season speed.");
            }
            if (s_control == null || s_ignored == null) return false;
            // Seasons decides per object first, then by position; either can turn the line off.
            if (!(bool)s_control.Invoke(null, new object[] { p.gameObject })) return false;
            return !(bool)s_ignored.Invoke(null, new object[] { p.transform.position });
        }

        [HarmonyPostfix]

        [HarmonyAfter("advize.PlantEverything", "shudnal.Seasons")]
        private static void Postfix(Pickable __instance, ref string __result) {
            try {
                if (__instance == null || string.IsNullOrEmpty(__result) || __instance.m_respawnTimeMinutes <= 0f) return;
                ZNetView nv = __instance.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || !nv.GetZDO().GetBool(ZDOVars.s_picked, false)) return;
                if (!SeasonsControls(__instance)) return;
                float m = Plant_TimeSincePlanted_Rain.SeasonGrowth(__instance.transform.position);
                string line = m <= 0f ? "<color=#e8826a>Not regrowing (0x speed)</color>" // same red as "Not growing"
                    : "Regrowing at <color=#8fd16a>" + m.ToString("0.##", CultureInfo.InvariantCulture) + "x</color> speed";
                __result = __result + "\n" + line;
            } catch (Exception ex) { PrireTo.Quiet.Once("CropSpeed: Pickable_GetHoverText_Speed.Postfix", ex); }
        }
    }
}
