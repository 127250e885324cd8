/*
 * Runs an in-game coroutine test, driven through reflection, for the look-only switch over the
 * Seasons mod. It reads Seasons' gameplay getters with the switch OFF, then checks that with the
 * switch ON (toggled by SeasonsLookOnly.ForceForTest) each one returns the game's own value while
 * the snow look stays the same. It plants two crops and times their TimeSincePlanted across
 * alternating OFF and ON periods, comparing the measured rates and totals with rates derived from
 * BiomeGrowth. It then feeds Seasons' pickable respawn calculation several picked times and
 * compares Seasons' answer with the patch's recorded recomputation. An outer finally block
 * restores the forced season override and the debug weather and destroys everything spawned,
 * however the test ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SelvaVo
{
    internal static partial class AutoTest
    {
        /// <summary>
        /// Coroutine body of the seasonslook test; prefab names the plant to spawn (null falls back
        /// to sapling_carrot) and forceSeason, when neither empty nor "current" in any letter case,
        /// names a Seasons season to switch to before measuring.
        /// </summary>
        private static IEnumerator SeasonsLookTest(string prefab, string forceSeason)
        {
            Player player = Player.m_localPlayer;
            // The test spawns objects, writes ZDO values and calls server-side Seasons state, so
            // it needs a local player in a world where this instance is the server.
            if (player == null || ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null || ZNetScene.instance == null)
            {
                Fail("seasonslook", "needs a local/server world with player, ZNet, ZoneSystem and ZNetScene");
                yield break;
            }

            // The '+' in "Seasons.Seasons+Season" is the reflection name of the Season enum nested
            // in the Seasons class; if any of these types is missing, Seasons is treated as not
            // installed and the test is skipped rather than failed.
            Type stateType = AccessTools.TypeByName("Seasons.SeasonState");
            Type seasonsType = AccessTools.TypeByName("Seasons.Seasons");
            Type seasonType = AccessTools.TypeByName("Seasons.Seasons+Season");
            Type iceFloesType = AccessTools.TypeByName("Seasons.SeasonalIceFloes");
            Type snowType = AccessTools.TypeByName("Seasons.SeasonalSnowController");
            if (stateType == null || seasonsType == null || seasonType == null || iceFloesType == null || snowType == null)
            {
                Skip("seasonslook", "Seasons is not loaded");
                yield break;
            }

            // seasonState is static, so it is read with a null target; its value is the instance
            // that every later state getter is invoked on.
            FieldInfo stateField = AccessTools.Field(seasonsType, "seasonState");
            object state = stateField != null ? stateField.GetValue(null) : null;
            MethodInfo isActive = AccessTools.PropertyGetter(stateType, "IsActive");
            MethodInfo getCurrentSeason = AccessTools.Method(stateType, "GetCurrentSeason", Type.EmptyTypes, null);
            // Only the overload that takes a Season argument is picked here, so the growth
            // multiplier can be asked for the exact season captured later.
            MethodInfo getPlantsGrowth = AccessTools.Method(stateType, "GetPlantsGrowthMultiplier", new Type[] { seasonType }, null);
            MethodInfo getStartOfSeason = AccessTools.Method(stateType, "GetStartOfCurrentSeason", Type.EmptyTypes, null);
            MethodInfo getTotalSeconds = AccessTools.Method(stateType, "GetTotalSeconds", Type.EmptyTypes, null);
            MethodInfo getDayLength = AccessTools.Method(stateType, "GetDayLengthInSeconds", Type.EmptyTypes, null);
            MethodInfo getSeason = AccessTools.Method(stateType, "GetSeason", new Type[] { typeof(int) }, null);
            MethodInfo getSecondsToRespawn = AccessTools.Method(stateType, "GetSecondsToRespawnPickable", new Type[] { typeof(Pickable) }, null);
            MethodInfo isProtected = AccessTools.Method(seasonsType, "IsProtectedPosition", new Type[] { typeof(Vector3) }, null);
            MethodInfo placementSeason = AccessTools.Method(iceFloesType, "PlacementSeason", Type.EmptyTypes, null);
            MethodInfo snowInstance = AccessTools.PropertyGetter(snowType, "Instance");
            MethodInfo getSnowBiome = AccessTools.Method(snowType, "GetSnowBiome", new Type[] { typeof(Vector3) }, null);
            MethodInfo timeSincePlanted = AccessTools.Method(typeof(Plant), "TimeSincePlanted", Type.EmptyTypes, null);
            // Seasons is present at this point, so a missing member means its shape differs from
            // what the test relies on, and that counts as a failure rather than a skip.
            if (state == null || isActive == null || getCurrentSeason == null || getPlantsGrowth == null || getStartOfSeason == null || getTotalSeconds == null || getDayLength == null || getSeason == null || getSecondsToRespawn == null || isProtected == null || placementSeason == null || snowInstance == null || getSnowBiome == null || timeSincePlanted == null)
            {
                Fail("seasonslook", "a required Seasons 1.10.4 test member is missing");
                yield break;
            }
            // IsActive is a static property, hence the null target.
            if (!(bool)isActive.Invoke(null, null))
            {
                Fail("seasonslook", "Seasons is loaded but not active (SeasonState.IsActive false): nothing it does can be tested");
                yield break;
            }

            // Float getters whose OFF and ON values are compared against the game's neutral value;
            // each name must match at least one declared method returning float.
            string[] floatNames = new string[]
            {
                "GetPlantsGrowthMultiplier",
                "GetBeehiveProductionMultiplier",
                "GetSapCollectingSpeedMultiplier",
                "GetWoodFromTreesMultiplier",
                "GetMeatFromAnimalsMultiplier",
                "GetFoodDrainMultiplier",
                "GetStaminaDrainMultiplier",
                "GetRestedBuffDurationMultiplier",
                "GetFireplaceDrainMultiplier",
                "GetTorchDurabilityDrain",
                "GetLivestockProcreationMultiplier",
                "GetWindIntensityMultiplier",
                "GetTreesReqrowthChance",
                "GetWaterSurfaceFreezeStatus"
            };
            string[] boolNames = new string[] { "GetRainProtection", "GetOverheatIn2WarmClothes", "GetTorchAsFiresource" };
            List<MethodInfo> floatGetters = new List<MethodInfo>();
            List<MethodInfo> boolGetters = new List<MethodInfo>();
            foreach (string getterName in floatNames)
            {
                int found = 0;
                // Every declared overload with a matching name and float return is collected, so
                // one name can add several getters; the later loops pass the current season to any
                // overload that takes a parameter.
                foreach (MethodInfo method in AccessTools.GetDeclaredMethods(stateType))
                {
                    if (method.Name != getterName || method.ReturnType != typeof(float))
                        continue;
                    // For plant growth only the parameterless overload joins the list; the Season
                    // overload is already held as getPlantsGrowth and is used to compute the
                    // season's growth rate.
                    if (getterName == "GetPlantsGrowthMultiplier" && method.GetParameters().Length != 0)
                        continue;
                    floatGetters.Add(method);
                    found++;
                }
                if (found == 0)
                {
                    Fail("seasonslook", "missing float getter " + getterName);
                    yield break;
                }
            }
            // The bool getters must be parameterless; a missing one ends the test before anything
            // is spawned or changed.
            foreach (string getterName in boolNames)
            {
                MethodInfo method = AccessTools.Method(stateType, getterName, Type.EmptyTypes, null);
                if (method == null)
                {
                    Fail("seasonslook", "missing bool getter " + getterName);
                    yield break;
                }
                boolGetters.Add(method);
            }

            // Everything the finally block must undo is declared before the try, so a yield break
            // at any point still restores config, weather and spawned objects.
            List<GameObject> spawned = new List<GameObject>();
            string oldEnv = EnvMan.instance != null ? EnvMan.instance.m_debugEnv : null;
            ConfigEntryBase overrideOn = null;
            ConfigEntryBase overrideValue = null;
            object oldOverrideOn = null;
            object oldOverrideValue = null;
            bool forced = false;
            long startMs = (long)Math.Round(LookNow() * 1000d);
            try
            {
                // "current" is compared in lower case, so "Current" or "CURRENT" also keep the
                // running season.
                if (!string.IsNullOrEmpty(forceSeason) && forceSeason.ToLowerInvariant() != "current")
                {
                    object wanted = null;
                    try
                    {
                        // Parse ignores case, so "winter" and "Winter" both work; a bad name
                        // throws, the exception is swallowed, wanted stays null and the test fails
                        // with the list of valid names.
                        wanted = Enum.Parse(seasonType, forceSeason, true);
                    }
                    catch (Exception)
                    {
                    }
                    if (wanted == null)
                    {
                        Fail("seasonslook", "unknown season '" + forceSeason + "' (spring, summer, fall, winter)");
                        yield break;
                    }
                    // The season is forced through Seasons' own override config entries;
                    // BoxedValue lets the test set them without knowing their generic value types.
                    FieldInfo overrideOnField = AccessTools.Field(seasonsType, "overrideSeason");
                    FieldInfo overrideValueField = AccessTools.Field(seasonsType, "seasonOverrided");
                    overrideOn = overrideOnField != null ? overrideOnField.GetValue(null) as ConfigEntryBase : null;
                    overrideValue = overrideValueField != null ? overrideValueField.GetValue(null) as ConfigEntryBase : null;
                    if (overrideOn == null || overrideValue == null)
                    {
                        Skip("seasonslook", "cannot force a season: Seasons' [Season - Override] config entries are missing");
                        yield break;
                    }
                    // The override is only touched when the season differs from the wanted one, so
                    // forced stays false otherwise and the finally block leaves the config alone.
                    if (!wanted.Equals(getCurrentSeason.Invoke(state, null)))
                    {
                        // The old values are saved before any write, and the season value is
                        // written before the enable flag, so once the override is on it already
                        // holds the wanted season.
                        oldOverrideOn = overrideOn.BoxedValue;
                        oldOverrideValue = overrideValue.BoxedValue;
                        forced = true;
                        overrideValue.BoxedValue = wanted;
                        overrideOn.BoxedValue = true;
                        // Polls the current season once per Rt(1f) for up to 90 seconds of real
                        // time, because Seasons applies the override on its own schedule.
                        float deadline = Time.realtimeSinceStartup + 90f;
                        while (!wanted.Equals(getCurrentSeason.Invoke(state, null)) && Time.realtimeSinceStartup < deadline)
                            yield return Rt(1f);
                        if (!wanted.Equals(getCurrentSeason.Invoke(state, null)))
                        {
                            Skip("seasonslook", "Seasons did not switch to " + wanted + " within 90 s of setting its override - cannot test that season");
                            yield break;
                        }
                        // Extra settle time after the switch so the rest of Seasons' state catches
                        // up before values are read.
                        yield return Rt(5f);
                    }
                }

                object season = getCurrentSeason.Invoke(state, null);
                // Growth multiplier of the captured season; the invariant culture keeps the
                // conversion independent of the local number format.
                float seasonGrowth = Convert.ToSingle(getPlantsGrowth.Invoke(state, new object[] { season }), CultureInfo.InvariantCulture);
                Log(string.Concat(new object[] { "INFO seasonslook: season ", season, forced ? " (forced for this test)" : "", ", Seasons plant growth x", N(seasonGrowth, "0.###") }));
                // A multiplier near 1 makes ON and OFF indistinguishable, e.g. 0.95 gives |1 -
                // 0.95| = 0.05 < 0.1 and the test skips, while a winter value of 0.5 gives 0.5 and
                // it goes on.
                if (Math.Abs(1f - seasonGrowth) < 0.1f)
                {
                    Skip("seasonslook", string.Concat(new object[] { "season ", season, " grows plants at x", N(seasonGrowth, "0.###"), " (~1), so ON and OFF are (nearly) the same and nothing can be proven - run it in another season or force one (seasonslook <plant> winter)" }));
                    yield break;
                }
                // 0 forces the switch OFF, as the failure text says; every baseline below is read
                // in this state so it holds Seasons' own seasonal values.
                if (!CalvaTec.SeasonsLookOnly.ForceForTest(0))
                {
                    Fail("seasonslook", "could not force switch OFF");
                    yield break;
                }
                // Monsters within 80 m are removed so they cannot disturb the player or the test
                // plants while the test waits.
                CsClearMonsters(player.transform.position, 80f);
                yield return null;

                // Snow biome at the player's position with the switch OFF; it stays null when
                // there is no snow controller, which makes the later snow check fail.
                object snow = snowInstance.Invoke(null, null);
                object snowOff = snow != null ? getSnowBiome.Invoke(snow, new object[] { player.transform.position }) : null;
                Dictionary<MethodInfo, float> floatOff = new Dictionary<MethodInfo, float>();
                foreach (MethodInfo getter in floatGetters)
                {
                    // Overloads taking a parameter receive the captured season; parameterless ones
                    // get null arguments.
                    object[] args = getter.GetParameters().Length == 0 ? null : new object[] { season };
                    floatOff[getter] = Convert.ToSingle(getter.Invoke(state, args), CultureInfo.InvariantCulture);
                }
                Dictionary<MethodInfo, bool> boolOff = new Dictionary<MethodInfo, bool>();
                foreach (MethodInfo getter in boolGetters)
                {
                    boolOff[getter] = (bool)getter.Invoke(state, null);
                }
                // PlacementSeason is static; true means Seasons would place ice floes this season.
                bool placementOff = (bool)placementSeason.Invoke(null, null);
                string plantPrefab = prefab ?? "sapling_carrot";
                // spot1 is 4 m in front of the player and spot2 is 2 m to the side of it, because
                // Cross(up, forward) is a horizontal vector perpendicular to forward; both are
                // dropped to ground height.
                Vector3 spot1 = player.transform.position + Fwd(player) * 4f;
                spot1.y = ZoneSystem.instance.GetGroundHeight(spot1);
                Vector3 spot2 = spot1 + Vector3.Cross(Vector3.up, Fwd(player)) * 2f;
                spot2.y = ZoneSystem.instance.GetGroundHeight(spot2);
                foreach (Vector3 spot in new Vector3[] { spot1, spot2 })
                {
                    // Seasons leaves plants on protected positions alone, so a protected spot
                    // would give unscaled growth and prove nothing.
                    if ((bool)isProtected.Invoke(null, new object[] { spot }))
                    {
                        Fail("seasonslook", "test spot " + spot + " is protected/ignored for Seasons (shield dome, interior, ocean, mountain or an exempt player's spot): Seasons would leave the plant alone and nothing would be tested - move the player");
                        yield break;
                    }
                }
                // Weather is forced to Clear because rain adds its own growth bonus, which would
                // distort the measured rates.
                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugEnv = "Clear";
                }
                // Waits up to 60 Rt(1f) steps for the wetness to clear after forcing Clear
                // weather.
                for (int waited = 0; waited < 60 && EnvMan.IsWet(); waited++)
                    yield return Rt(1f);
                if (EnvMan.IsWet())
                {
                    Skip("seasonslook", "still raining 60 s after forcing Clear weather - rain would add its growth bonus");
                    yield break;
                }
                // Short settle time before planting so the weather change is in effect for the
                // whole plant lifetime.
                yield return Rt(2f);

                GameObject plantObj1 = LookSpawn(plantPrefab, spot1, spawned);
                GameObject plantObj2 = LookSpawn(plantPrefab, spot2, spawned);
                // Only the first object is checked for a Plant here; the second plant is covered
                // by the LookPlant null check below.
                if (plantObj1 == null || plantObj1.GetComponent<Plant>() == null)
                {
                    Fail("seasonslook", "no Plant prefab " + plantPrefab);
                    yield break;
                }
                yield return null;

                // Both plants are set up with the same network time value taken once, so their
                // measured lifetimes start together.
                long ticks = ZNet.instance.GetTime().Ticks;
                Plant plant1 = LookPlant(plantObj1, ticks);
                Plant plant2 = LookPlant(plantObj2, ticks);
                if (plant1 == null || plant2 == null)
                {
                    Fail("seasonslook", "spawned plants have no valid Plant/ZNetView");
                    yield break;
                }
                ZNetView nview1 = plant1.GetComponent<ZNetView>();
                ZNetView nview2 = plant2.GetComponent<ZNetView>();
                // An exempt player's position makes Seasons skip the plant, so its growth would
                // not carry a seasonal factor to compare.
                if (CalvaTec.SeasonExempt.IsExemptPosition(plant1.transform.position))
                {
                    Fail("seasonslook", "the test plant's spot counts as an exempt player's: Seasons skips it, nothing would be tested");
                    yield break;
                }
                // factor is the biome growth factor and onSpeed the growth speed expected with the
                // switch ON; the expected OFF speed is factor * offMul, where offMul comes from
                // OffSeasonMul (season name and warmth) for crops and from Seasons' growth
                // multiplier otherwise.
                float factor1 = CalvaTec.BiomeGrowth.Factor(plant1);
                float factor2 = CalvaTec.BiomeGrowth.Factor(plant2);
                float onSpeed1 = CalvaTec.BiomeGrowth.OnSpeed(plant1);
                float onSpeed2 = CalvaTec.BiomeGrowth.OnSpeed(plant2);
                float offMul = CalvaTec.BiomeGrowth.IsCrop(plant1) ? CalvaTec.BiomeGrowth.OffSeasonMul(season.ToString(), CalvaTec.BiomeGrowth.IsWarmed(plant1, out var warmth)) : seasonGrowth;
                // A factor of zero freezes growth, so every measured delta would be zero and no
                // rate could be told apart.
                if (factor1 <= 0f || factor2 <= 0f)
                {
                    Fail("seasonslook", "biome growth factor is 0 at the test spot (growth frozen): nothing can be measured - move to a growing biome");
                    yield break;
                }
                // If the ON and OFF speeds lie within 0.1 of each other, e.g. onSpeed 1.0 against
                // factor 1 * offMul 0.95, the rate checks could not tell the switch states apart.
                if (Math.Abs(onSpeed1 - factor1 * offMul) < 0.1f)
                {
                    Skip("seasonslook", "ON speed x" + N(onSpeed1, "0.###") + " and OFF speed x" + N(factor1 * offMul, "0.###") + " are (nearly) the same here - try another season or biome");
                    yield break;
                }
                // Clear weather is forced again right before timing starts, in case it changed
                // during the setup steps.
                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugEnv = "Clear";
                }
                double now = LookNow();
                // Moves Seasons' season start into LookNow's time base: start 1000, total seconds
                // 1300 and now 1320 give 1000 - (1300 - 1320) = 1020, so the season began 300 s
                // ago.
                double seasonStart = Dbl(getStartOfSeason.Invoke(state, null)) - (Dbl(getTotalSeconds.Invoke(state, null)) - now);
                // A season that started under 30 s ago could end during the measurements, mixing
                // two seasons' multipliers into the growth totals.
                if (now - seasonStart < 30d)
                {
                    Skip("seasonslook", string.Concat(new object[] { "season ", season, " began only ", N((float)(now - seasonStart), "0"), " s ago - the plants' lives would cross a season boundary" }));
                    yield break;
                }
                yield return Rt(4f);

                // Guard: TimeSincePlanted must not equal the raw age scaled only by the biome
                // factor, and must equal factor * raw * offMul within 0.5 s; with raw 4, factor 1
                // and offMul 0.5 the plant reads 2, which differs from 4 and matches 2.
                double raw1 = LookRaw(nview1);
                double planted1 = LookTsp(timeSincePlanted, plant1);
                Check("seasonslook: guard - Seasons scales the test plant (OFF)", Math.Abs(planted1 / factor1 - raw1) > 0.5 && Math.Abs(planted1 - factor1 * raw1 * offMul) < 0.5, "TimeSincePlanted " + N((float)planted1, "0.000") + " s, raw " + N((float)raw1, "0.000") + " s, want raw x " + N(offMul, "0.###") + " x OFF factor " + N(factor1, "0.###"));
                // Reading just before and just after a flip checks that switching states does not
                // make the plant's age jump by a second or more.
                double before = LookTsp(timeSincePlanted, plant1);
                if (!CalvaTec.SeasonsLookOnly.ForceForTest(1))
                {
                    Fail("seasonslook", "could not force switch ON");
                    yield break;
                }
                // Start of ON period 1; it must later match a stored interval to within 0.01 s.
                double on1Start = LookNow();
                double after = LookTsp(timeSincePlanted, plant1);
                Check("seasonslook: flip 1 OFF->ON, P1 continuous", Math.Abs(after - before) < 1d, N((float)before, "0.000") + " -> " + N((float)after, "0.000") + " s (delta " + N((float)(after - before), "0.000") + ")");

                int differing = 0;
                foreach (MethodInfo getter in floatGetters)
                {
                    object[] args = getter.GetParameters().Length != 0 ? new object[] { season } : null;
                    float onValue = Convert.ToSingle(getter.Invoke(state, args), CultureInfo.InvariantCulture);
                    // The game's own value is 0 for the freeze status and regrowth chance, 0.0333
                    // for torch drain and 1 for every other float getter; neutralOff means the
                    // season already uses that value, so ON and OFF look the same.
                    float game = getter.Name == "GetWaterSurfaceFreezeStatus" || getter.Name == "GetTreesReqrowthChance" ? 0f : getter.Name == "GetTorchDurabilityDrain" ? 0.0333f : 1f;
                    bool neutralOff = Math.Abs(floatOff[getter] - game) < 0.0002f;
                    // Livestock breeding follows the keep_breeding_seasons balance setting, so the
                    // getter is called with the setting true and then false; the finally block
                    // puts the original setting back even if a call throws.
                    if (getter.Name == "GetLivestockProcreationMultiplier")
                    {
                        bool keep = PrireTo.Balance.Current.SeasonsKeepBreeding;
                        float onKeep;
                        float onNoKeep;
                        try
                        {
                            PrireTo.Balance.Current.SeasonsKeepBreeding = true;
                            onKeep = Convert.ToSingle(getter.Invoke(state, args), CultureInfo.InvariantCulture);
                            PrireTo.Balance.Current.SeasonsKeepBreeding = false;
                            onNoKeep = Convert.ToSingle(getter.Invoke(state, args), CultureInfo.InvariantCulture);
                        }
                        finally
                        {
                            PrireTo.Balance.Current.SeasonsKeepBreeding = keep;
                        }
                        string detail = "OFF " + N(floatOff[getter], "0.####") + ", ON with keep_breeding_seasons true " + N(onKeep, "0.####") + ", ON with it false " + N(onNoKeep, "0.####") + ", game value " + N(game, "0.####");
                        if (neutralOff)
                        {
                            Skip("seasonslook: " + getter.Name + " keep_breeding_seasons", "this season's breeding multiplier is the game's own (1) - ON and OFF look alike: " + detail);
                        }
                        else
                        {
                            // With keep true, ON must return the season's OFF value; with keep
                            // false, it must return the game's value, each within 0.0002.
                            Check("seasonslook: " + getter.Name + " keep_breeding_seasons: true -> ON = the season's value (= OFF), false -> ON = the game's value", Math.Abs(onKeep - floatOff[getter]) < 0.0002f && Math.Abs(onNoKeep - game) < 0.0002f, detail);
                        }
                    }
                    else
                    {
                        // differing counts the getters whose season value differs from the game's,
                        // because only those show the switch doing something; LookNeutral gets the
                        // OFF-neutral flag and whether ON equals the game's value.
                        if (!neutralOff)
                        {
                            differing++;
                        }
                        LookNeutral("seasonslook: " + getter.Name + "(" + getter.GetParameters().Length + ") neutral", neutralOff, Math.Abs(onValue - game) < 0.0002f, "OFF " + N(floatOff[getter], "0.####") + ", ON " + N(onValue, "0.####") + ", game value " + N(game, "0.####"));
                    }
                }
                // For the bool getters the game's value is false, so a true OFF value counts as a
                // differing getter and ON must return false.
                foreach (MethodInfo getter in boolGetters)
                {
                    bool onValue = (bool)getter.Invoke(state, null);
                    if (boolOff[getter])
                    {
                        differing++;
                    }
                    LookNeutral("seasonslook: " + getter.Name + " neutral", !boolOff[getter], !onValue, "OFF " + boolOff[getter] + ", ON " + onValue + ", game value False");
                }
                Log("INFO seasonslook: " + differing + " gameplay getters differ from the game's value this season and were proven neutral while ON");

                // The snow biome must stay the same across the switch, and both readings must
                // exist, since a null on either side proves nothing.
                object snowOn = snow != null ? getSnowBiome.Invoke(snow, new object[] { player.transform.position }) : null;
                Check("seasonslook: snow getter unchanged", snowOff != null && snowOn != null && snowOff.Equals(snowOn), "GetSnowBiome OFF " + (snowOff ?? "null") + ", ON " + (snowOn ?? "null"));
                bool freezeZero = false;
                // The parameterless freeze-status overload is looked up again by name; a value
                // within 0.0001 of zero means the switch leaves water surfaces unfrozen.
                MethodInfo freezeStatus = AccessTools.Method(stateType, "GetWaterSurfaceFreezeStatus", Type.EmptyTypes, null);
                if (freezeStatus != null)
                {
                    freezeZero = Math.Abs(Convert.ToSingle(freezeStatus.Invoke(state, null), CultureInfo.InvariantCulture)) < 0.0001f;
                }
                // PlacementSeason returning false while ON means no ice floes are placed; the
                // winter ice check needs this together with zero freezing.
                bool noPlacementOn = !(bool)placementSeason.Invoke(null, null);
                LookNeutral("seasonslook: ice floe placement off", !placementOff, noPlacementOn, "PlacementSeason OFF " + placementOff + ", ON " + !noPlacementOn);
                Check("seasonslook: winter ice disabled", freezeZero && noPlacementOn, "GetWaterSurfaceFreezeStatus zero " + freezeZero + ", PlacementSeason false " + noPlacementOn);

                // The three patch flags are cleared first so that only the direct calls below can
                // set them, proving each patch ran and suppressed its winter cold rule while ON.
                ValvaVo.Player_UpdateEnvStatusEffects_Winter.s_lookOnlySkipped = false;
                CalvaTec.Player_UpdateEnvStatusEffects_SeasonExempt.LastLookOnlyCleared = false;
                CalvaTec.Seasons_SwimmingFreeze_LookOnly.LastSuppressed = false;
                MethodInfo updateEnv = AccessTools.Method(typeof(Player), "UpdateEnvStatusEffects", new Type[] { typeof(float) }, null);
                MethodInfo calcFreezing = AccessTools.Method(typeof(EnvMan), "CalculateFreezing", Type.EmptyTypes, null);
                if (updateEnv != null)
                {
                    // UpdateEnvStatusEffects is called directly with a 0.1 s step so the cold
                    // patches run now instead of on the next game update.
                    updateEnv.Invoke(player, new object[] { 0.1f });
                }
                if (calcFreezing != null && EnvMan.instance != null)
                {
                    calcFreezing.Invoke(EnvMan.instance, null);
                }
                Check("seasonslook: winter cold rules suppressed", ValvaVo.Player_UpdateEnvStatusEffects_Winter.s_lookOnlySkipped && CalvaTec.Player_UpdateEnvStatusEffects_SeasonExempt.LastLookOnlyCleared && CalvaTec.Seasons_SwimmingFreeze_LookOnly.LastSuppressed, "WinterFreeze skipped " + ValvaVo.Player_UpdateEnvStatusEffects_Winter.s_lookOnlySkipped + ", Seasons wet-cold cleared " + CalvaTec.Player_UpdateEnvStatusEffects_SeasonExempt.LastLookOnlyCleared + ", swimming-freeze patch skipped " + CalvaTec.Seasons_SwimmingFreeze_LookOnly.LastSuppressed);

                // ON period 1 lasts about 20 s; LookRate compares growth over elapsed time with
                // the ON speed, with the OFF speed given as the rate it must not match.
                double on1t0 = LookNow();
                double on1p0 = LookTsp(timeSincePlanted, plant1);
                yield return Rt(20f);

                double on1t1 = LookNow();
                double on1p1 = LookTsp(timeSincePlanted, plant1);
                LookRate("seasonslook: ON period 1 grows P1 at the ON speed (season ignored)", on1p1 - on1p0, on1t1 - on1t0, onSpeed1, factor1 * offMul);
                before = LookTsp(timeSincePlanted, plant1);
                // Switching OFF closes ON period 1; on1End is taken straight after so it can be
                // compared with the stored interval end.
                if (!CalvaTec.SeasonsLookOnly.ForceForTest(0))
                {
                    Fail("seasonslook", "could not force switch OFF (1)");
                    yield break;
                }
                double on1End = LookNow();
                after = LookTsp(timeSincePlanted, plant1);
                Check("seasonslook: flip 1 ON->OFF, P1 continuous", Math.Abs(after - before) < 1d, N((float)before, "0.000") + " -> " + N((float)after, "0.000") + " s (delta " + N((float)(after - before), "0.000") + ")");
                bool stored = false;
                // The closed ON period must be recorded with both ends matching the measured flip
                // times to within 0.01 s.
                foreach (CalvaTec.SeasonsLookOnly.Interval interval in CalvaTec.SeasonsLookOnly.TestIntervals())
                {
                    if (Math.Abs(interval.Start - on1Start) < 0.01 && Math.Abs(interval.End - on1End) < 0.01)
                    {
                        stored = true;
                    }
                }
                Check("seasonslook: ON period 1 stored as a closed interval", stored, "want [" + N((float)on1Start, "0.00") + ", " + N((float)on1End, "0.00") + "]");
                yield return Rt(0.25f);

                // P2 is replanted now by writing the current network ticks as its plant time and
                // stamping it for BiomeGrowth, so its whole life starts after ON period 1 has
                // ended.
                nview2.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
                CalvaTec.BiomeGrowth.StampForTest(nview2, true);
                double off1t0 = LookNow();
                double off1p0 = LookTsp(timeSincePlanted, plant1);
                yield return Rt(12f);

                double off1t1 = LookNow();
                double off1p1 = LookTsp(timeSincePlanted, plant1);
                double planted2 = LookTsp(timeSincePlanted, plant2);
                double raw2 = LookRaw(nview2);
                // Only ON periods overlapping a plant's life should change its growth, so P2's
                // correction must be zero and its age must follow the plain OFF formula.
                double correction = CalvaTec.SeasonsLookOnly.PlantCorrection(plant2);
                LookRate("seasonslook: OFF grows P1 at the season's x" + N(offMul, "0.##") + " x OFF factor", off1p1 - off1p0, off1t1 - off1t0, factor1 * offMul, onSpeed1);
                Check("seasonslook: an ON period that ended before planting adds nothing (P2)", Math.Abs(correction) < 1e-06 && Math.Abs(planted2 - factor2 * raw2 * offMul) < 0.5, "correction " + correction.ToString("R", CultureInfo.InvariantCulture) + " s; TimeSincePlanted " + N((float)planted2, "0.000") + " vs want " + N((float)(factor2 * raw2 * offMul), "0.000"));
                raw1 = LookRaw(nview1);
                double on1Length = on1End - on1Start;
                // Expected P1 age: OFF speed over the raw age minus the ON time, plus ON speed
                // over the ON time; raw 40, ON 20, factor 1, offMul 0.5 and onSpeed 1 give 0.5 *
                // 20 + 1 * 20 = 30, against 20 from Seasons alone.
                double want1 = factor1 * offMul * (raw1 - on1Length) + onSpeed1 * on1Length;
                Check("seasonslook: closed ON period keeps its 1x growth (P1 total)", Math.Abs(off1p1 - want1) < 1d, "TimeSincePlanted " + N((float)off1p1, "0.000") + " vs want " + N((float)want1, "0.000") + " (Seasons alone would give " + N((float)(factor1 * raw1 * offMul), "0.000") + "; ON period " + N((float)on1Length, "0.00") + " s)");
                before = LookTsp(timeSincePlanted, plant1);
                double before2 = LookTsp(timeSincePlanted, plant2);
                // ON period 2 covers both plants, so both must stay continuous at this flip.
                if (!CalvaTec.SeasonsLookOnly.ForceForTest(1))
                {
                    Fail("seasonslook", "could not force switch ON (2)");
                    yield break;
                }
                double on2Start = LookNow();
                after = LookTsp(timeSincePlanted, plant1);
                double after2 = LookTsp(timeSincePlanted, plant2);
                Check("seasonslook: flip 2 OFF->ON, P1 and P2 continuous", Math.Abs(after - before) < 1d && Math.Abs(after2 - before2) < 1d, "P1 delta " + N((float)(after - before), "0.000") + ", P2 delta " + N((float)(after2 - before2), "0.000") + " s");
                double on2t0 = LookNow();
                double on2p1Start = LookTsp(timeSincePlanted, plant1);
                double on2p2Start = LookTsp(timeSincePlanted, plant2);
                yield return Rt(12f);

                double on2t1 = LookNow();
                double on2p1End = LookTsp(timeSincePlanted, plant1);
                double on2p2End = LookTsp(timeSincePlanted, plant2);
                // The measured rate for each plant is compared with its own ON speed, since the
                // two spots can have different biome factors.
                LookRate("seasonslook: ON period 2 grows P1 at the ON speed", on2p1End - on2p1Start, on2t1 - on2t0, onSpeed1, factor1 * offMul);
                LookRate("seasonslook: ON period 2 grows P2 at the ON speed", on2p2End - on2p2Start, on2t1 - on2t0, onSpeed2, factor2 * offMul);
                before = LookTsp(timeSincePlanted, plant1);
                before2 = LookTsp(timeSincePlanted, plant2);
                if (!CalvaTec.SeasonsLookOnly.ForceForTest(0))
                {
                    Fail("seasonslook", "could not force switch OFF (2)");
                    yield break;
                }
                double on2End = LookNow();
                after = LookTsp(timeSincePlanted, plant1);
                after2 = LookTsp(timeSincePlanted, plant2);
                Check("seasonslook: flip 2 ON->OFF, P1 and P2 continuous", Math.Abs(after - before) < 1d && Math.Abs(after2 - before2) < 1d, "P1 delta " + N((float)(after - before), "0.000") + ", P2 delta " + N((float)(after2 - before2), "0.000") + " s");
                double on2Length = on2End - on2Start;
                raw1 = LookRaw(nview1);
                raw2 = LookRaw(nview2);
                // P1 has lived through both ON periods and P2 only through the second, so each
                // total counts only the ON time within its own life.
                want1 = factor1 * offMul * (raw1 - on1Length - on2Length) + onSpeed1 * (on1Length + on2Length);
                double want2 = factor2 * offMul * (raw2 - on2Length) + onSpeed2 * on2Length;
                Check("seasonslook: two closed ON periods, P1 total", Math.Abs(after - want1) < 1d, N((float)after, "0.000") + " vs want " + N((float)want1, "0.000") + " (OFF alone " + N((float)(factor1 * raw1 * offMul), "0.000") + ")");
                Check("seasonslook: only the period after planting counts, P2 total", Math.Abs(after2 - want2) < 1d, N((float)after2, "0.000") + " vs want " + N((float)want2, "0.000") + " (OFF alone " + N((float)(factor2 * raw2 * offMul), "0.000") + ")");
                // All expected values assume a single season multiplier, so a season change during
                // the run is logged as a warning.
                if (!season.Equals(getCurrentSeason.Invoke(state, null)))
                {
                    Log(string.Concat(new object[] { "WARN seasonslook: the season changed during the test (", season, " -> ", getCurrentSeason.Invoke(state, null), "); growth numbers above assume one season" }));
                }

                // Today's index is total seconds divided by the day length, truncated: 50000 s
                // with 1800 s days gives day 27.
                long dayLength = Convert.ToInt64(getDayLength.Invoke(state, null), CultureInfo.InvariantCulture);
                int today = (int)(Dbl(getTotalSeconds.Invoke(state, null)) / dayLength);
                int winterDay = -1;
                int changeDay = -1;
                // Walks back at most 400 days and never below day 2, so day - 1 stays at least 1,
                // until it has found the most recent calendar winter day and the most recent day
                // whose season differs from the day before.
                for (int day = today; day > 1 && day > today - 400; day--)
                {
                    object daySeason = getSeason.Invoke(state, new object[] { day });
                    if (winterDay < 0 && daySeason.ToString() == "Winter")
                    {
                        winterDay = day;
                    }
                    if (changeDay < 0 && !daySeason.Equals(getSeason.Invoke(state, new object[] { day - 1 })))
                    {
                        changeDay = day;
                    }
                    if (winterDay >= 0 && changeDay >= 0)
                    {
                        break;
                    }
                }
                List<string> labels = new List<string>();
                List<double> times = new List<double>();
                // Picked times are in seconds: "now" uses LookNow, the winter case picks at the
                // middle of that day, and the change case picks at 70% of the day before the
                // change, e.g. changeDay 10 and 1800 s days give 9.7 * 1800 = 17460 s.
                labels.Add("picked now");
                times.Add(LookNow());
                if (winterDay >= 0)
                {
                    labels.Add("picked mid-day " + winterDay + " (calendar winter)");
                    times.Add((winterDay + 0.5) * dayLength);
                }
                else
                {
                    Skip("seasonslook: pickable in winter", "no calendar winter day in the last 400 days");
                }
                if (changeDay >= 0)
                {
                    labels.Add("picked late on day " + (changeDay - 1) + " (season changes next day)");
                    times.Add((changeDay - 0.3) * dayLength);
                }

                string unlisted = null;
                // Takes the first of these prefabs that has a respawn time; it is expected to be
                // absent from the BerryWinter list and serves as the unlisted case.
                foreach (string name in new string[] { "Pickable_Dandelion", "Pickable_Mushroom", "Pickable_Thistle", "Pickable_Flax_Wild" })
                {
                    GameObject pickablePrefab = ZNetScene.instance.GetPrefab(name);
                    Pickable pick = pickablePrefab != null ? pickablePrefab.GetComponent<Pickable>() : null;
                    if (pick != null && pick.m_respawnTimeMinutes > 0f)
                    {
                        unlisted = name;
                        break;
                    }
                }

                try
                {
                    // RaspberryBush is always tried, and the unlisted name may be null, in which
                    // case that case is skipped.
                    foreach (string pickName in new string[] { "RaspberryBush", unlisted })
                    {
                        if (pickName == null)
                        {
                            Skip("seasonslook: unlisted pickable", "no unlisted pickable prefab with a respawn time found");
                            continue;
                        }
                        // Each pickable goes 2 m behind spot1 and 2 m or 4 m to the other side,
                        // away from the test plants and from each other.
                        Vector3 pickSpot = spot1 - Fwd(player) * 2f + Vector3.Cross(Vector3.up, Fwd(player)) * (pickName == "RaspberryBush" ? -2f : -4f);
                        pickSpot.y = ZoneSystem.instance.GetGroundHeight(pickSpot);
                        if ((bool)isProtected.Invoke(null, new object[] { pickSpot }))
                        {
                            Fail("seasonslook: " + pickName, "pickable spot " + pickSpot + " is protected for Seasons - nothing would be tested");
                            continue;
                        }
                        GameObject pickObj = LookSpawn(pickName, pickSpot, spawned);
                        yield return null;

                        Pickable pickable = pickObj != null ? pickObj.GetComponent<Pickable>() : null;
                        ZNetView pickView = pickObj != null ? pickObj.GetComponent<ZNetView>() : null;
                        if (pickable == null || pickView == null || !pickView.IsValid() || pickable.m_respawnTimeMinutes <= 0f)
                        {
                            Fail("seasonslook: " + pickName, "could not spawn a timed Pickable");
                            continue;
                        }
                        bool listed = CalvaTec.BerryWinter.Listed(pickable);
                        if (pickName == "RaspberryBush" && !listed)
                        {
                            Skip("seasonslook: RaspberryBush BerryWinter", "RaspberryBush is not in [crops] winter_berry_bushes - its winter speed is Seasons' own");
                        }
                        if (pickName != "RaspberryBush" && listed)
                        {
                            Log("WARN seasonslook: " + pickName + " is BerryWinter-listed, not an unlisted pickable");
                        }
                        for (int i = 0; i < times.Count; i++)
                        {
                            // Picked time is stored in ticks of 100 ns, so seconds are multiplied
                            // by 1e7: 17460 s becomes 174600000000 ticks.
                            pickView.GetZDO().Set(ZDOVars.s_pickedTime, (long)(times[i] * 1e+07));
                            // The recording flag is set only around this one call so the patch
                            // stores Seasons' own result, its recomputation without ON intervals
                            // and its result with the ON log for this pickable alone.
                            CalvaTec.SeasonsLookOnly.TestRecordPickable = true;
                            double returned = Dbl(getSecondsToRespawn.Invoke(state, new object[] { pickable }));
                            CalvaTec.SeasonsLookOnly.TestRecordPickable = false;
                            double original = CalvaTec.SeasonsLookOnly.TestPickOriginal;
                            double noIntervals = CalvaTec.SeasonsLookOnly.TestPickNoIntervals;
                            Check("seasonslook: " + pickName + (listed ? " (BerryWinter)" : "") + " " + labels[i] + " - our respawn walk equals Seasons'", original > 0d && !double.IsInfinity(original) && !double.IsNaN(noIntervals) && Math.Abs(noIntervals - original) < 1d, "Seasons " + N((float)original, "0.00") + " s, ours " + N((float)noIntervals, "0.00") + " s (with the ON log " + N((float)CalvaTec.SeasonsLookOnly.TestPickOurs, "0.00") + ", returned " + N((float)returned, "0.00") + "; " + pickable.m_respawnTimeMinutes + " min base)");
                            // Index 0 is "picked now", after both ON periods have closed, so no ON
                            // time lies in the respawn window and the game must get Seasons' own
                            // answer.
                            if (i == 0)
                            {
                                Check("seasonslook: " + pickName + " picked after both ON periods - the game gets Seasons' own answer", Math.Abs(returned - original) < 1d, "returned " + N((float)returned, "0.00") + " vs Seasons " + N((float)original, "0.00"));
                            }
                        }
                        // Picking now and then switching ON must give the plain respawn time,
                        // minutes * 60 (300 min gives 18000 s), and Seasons' own answer must
                        // differ from it by over 1 s or the check would prove nothing.
                        pickView.GetZDO().Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
                        if (!CalvaTec.SeasonsLookOnly.ForceForTest(1))
                        {
                            Fail("seasonslook", "could not force switch ON (pickable)");
                            yield break;
                        }
                        CalvaTec.SeasonsLookOnly.TestRecordPickable = true;
                        double returnedOn = Dbl(getSecondsToRespawn.Invoke(state, new object[] { pickable }));
                        CalvaTec.SeasonsLookOnly.TestRecordPickable = false;
                        double plain = pickable.m_respawnTimeMinutes * 60d;
                        Check("seasonslook: " + pickName + " picked while ON respawns in its plain time", Math.Abs(returnedOn - plain) < 1d && Math.Abs(CalvaTec.SeasonsLookOnly.TestPickOriginal - plain) > 1d, "returned " + N((float)returnedOn, "0.00") + " s, plain " + N((float)plain, "0.00") + " s, Seasons alone " + N((float)CalvaTec.SeasonsLookOnly.TestPickOriginal, "0.00") + " s");
                        // The switch is turned OFF again so the next pickable starts from the same
                        // state.
                        if (!CalvaTec.SeasonsLookOnly.ForceForTest(0))
                        {
                            Fail("seasonslook", "could not force switch OFF (pickable)");
                            yield break;
                        }
                    }
                }
                finally
                {
                    // Clears the recording flag even when the loop ends early, so later respawn
                    // calls are not recorded.
                    CalvaTec.SeasonsLookOnly.TestRecordPickable = false;
                }
            }
            finally
            {
                // Runs whenever the iterator finishes, including every yield break above; the
                // override is only restored when this test set it, and the season value is written
                // back before the enable flag.
                if (forced)
                {
                    overrideValue.BoxedValue = oldOverrideValue;
                    overrideOn.BoxedValue = oldOverrideOn;
                }
                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugEnv = oldEnv;
                }
                // Every object spawned by LookSpawn is destroyed through ZNetScene; entries
                // already destroyed read as null and are passed over.
                foreach (GameObject spawnedObject in spawned)
                {
                    if (spawnedObject != null && ZNetScene.instance != null)
                    {
                        ZNetScene.instance.Destroy(spawnedObject);
                    }
                }
            }
        }
    }
}
