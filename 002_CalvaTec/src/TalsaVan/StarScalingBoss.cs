using System;
using System.Reflection;
using PrireTo;
using HarmonyLib;
using UnityEngine;

namespace TalsaVan
{
    // Boss strength scales by stars, applied just after the vanilla spawn.
    // We wrap DelayedSpawnBoss: record the boss being summoned, let vanilla
    // spawn it, then scale exactly that instance.
    [HarmonyPatch(typeof(OfferingBowl), "DelayedSpawnBoss")]
    internal static class StarScaling_BossSummon
    {
        /// <summary>
        /// Runs before vanilla spawns the boss. __state stays null unless this summon gets stars,
        /// and Postfix and Finalizer then do nothing.
        /// </summary>
        private static void Prefix(OfferingBowl __instance, out object __state)
        {
            __state = null;
            try
            {
                if (__instance == null || __instance.m_bossPrefab == null) { return; }

                int level = StarBoss.Level(__instance.m_bossPrefab);
                // Level 1 is zero stars. Returning here leaves the capture state untouched.
                if (level <= 1) { return; } // no stars: vanilla behaviour

                var s = new State();
                s.Level = level;
                // The previous capture values are saved so the Finalizer can put them back, even
                // when another capture was already in progress.
                s.PrevCapturing = StarBoss.Capturing;
                s.PrevCaptured = StarBoss.Captured;
                s.Prefab = Utils.GetPrefabName(__instance.m_bossPrefab);
                __state = s;

                // Capture is armed before the original runs, so the Awake postfix can match the
                // boss's prefab name. Captured is cleared so the first matching instance is taken.
                StarBoss.Capturing = s.Prefab;
                StarBoss.Captured = null;
            }
            catch (Exception ex) { Quiet.Once("StarScaling: boss summon prefix", ex); }
        }

        private static void Postfix(object __state)
        {
            var s = __state as State;
            if (s == null) { return; }
            try
            {
                // Null when no Character with that prefab name woke during the call. The boss then
                // keeps its vanilla level.
                var boss = StarBoss.Captured;
                if (boss != null)
                {
                    // Stars are Level - 1, so level 3 means 2 stars.
                    boss.SetLevel(s.Level);
                    if (CalvaTec.QualityOfLifePlugin.Log != null)
                    {
                        CalvaTec.QualityOfLifePlugin.Log.LogInfo(
                            "Star scaling: " + s.Prefab + " summoned at level " + s.Level +
                            " (" + (s.Level - 1) + " star(s), this world's kills).");
                    }
                }
            }
            catch (Exception ex) { Quiet.Once("StarScaling: boss summon postfix", ex); }
        }

        /// <summary>
        /// Finalizers run even if the original or Postfix throws. Without this, Capturing could
        /// stay armed and a later unrelated Awake of the same prefab would be captured.
        /// </summary>
        private static void Finalizer(object __state)
        {
            var s = __state as State;
            if (s == null) { return; }
            StarBoss.Capturing = s.PrevCapturing;
            StarBoss.Captured = s.PrevCaptured;
        }

        private sealed class State
        {
            internal int Level;
            internal string PrevCapturing;
            internal Character PrevCaptured;
            internal string Prefab;
        }
    }

    // Captures the Character of the boss being summoned as it wakes, so the
    // summon can apply the real level to exactly that instance.
    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class StarScaling_BossCapture
    {
        private static void Postfix(Character __instance)
        {
            // Returns early for every Awake unless a summon is armed, and only the first matching
            // instance is ever captured.
            if (StarBoss.Capturing == null || StarBoss.Captured != null || __instance == null) { return; }
            try
            {
                if (Utils.GetPrefabName(__instance.gameObject) == StarBoss.Capturing)
                {
                    StarBoss.Captured = __instance;
                }
            }
            catch (Exception ex) { Quiet.Once("StarScaling: boss capture", ex); }
        }
    }

    // Counts boss deaths for the star scaling.
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class StarScaling_BossDeath
    {
        /// <summary>
        /// Counts before the original OnDeath body runs, and only for characters reporting IsBoss.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            try
            {
                if (__instance != null && __instance.IsBoss())
                {
                    StarBoss.CountDeath(__instance);
                }
            }
            catch (Exception ex) { Quiet.Once("StarScaling: boss death", ex); }
        }
    }

    // For players listed in a world's [seasons_look_only], Enhuddlement's
    // enemy HUD shows a capped star count (see Shown). This is a presentation
    // override only: the enemy keeps its real level, and players NOT on the
    // list see the true stars.
    //
    // Two patches:
    //  - StarScaling_TwoStarDisplay: the symbol count in the level text.
    //  - StarScaling_TwoStarIcons: the vanilla 1-star / 2-star icon pair.
    //    Bosses keep their icons.

    [HarmonyPatch]
    internal static class StarScaling_TwoStarDisplay
    {
        // Test hook: forces the cap on with no seasons_look_only list, so both
        // branches ("star shown" fail-first and "star hidden") can be verified
        // in-game. Set only inside the star-HUD self-test.
        internal static bool TestForce = false;

        // Lazily resolved reflection.
        private static PropertyInfo s_text;
        private static FieldInfo s_char;

        // Skips the patch when Enhuddlement is not loaded.
        private static bool Prepare() { return TargetMethod() != null; }

        private static MethodBase TargetMethod()
        {
            var t = AccessTools.TypeByName("Enhuddlement.EnemyHudManager");
            return t != null ? AccessTools.Method(t, "CreateEnemyLevelText") : null;
        }

        internal static Character HudCharacter(object hud)
        {
            if (hud == null) { return null; }
            // The field is resolved from the first HUD's type and reused for every later HUD
            // object.
            if (s_char == null) { s_char = AccessTools.Field(hud.GetType(), "m_character"); }
            return s_char != null ? s_char.GetValue(hud) as Character : null;
        }

        private static void Postfix(object __0, object __result)
        {
            try
            {
                var character = HudCharacter(__0);
                // A level of 1 or less has no stars, and the text is left alone.
                if (__result == null || character == null || character.GetLevel() <= 1) { return; }
                if (!Capped()) { return; }                      // unlisted players: unchanged

                // The property is cached from the first result's type. If it has no text property,
                // nothing is changed.
                if (s_text == null) { s_text = __result.GetType().GetProperty("text"); }
                if (s_text == null) { return; }                 // text path swapped/renamed upstream

                string symbol = Symbol();
                string stars = "";
                // Level 5 is 4 stars, Shown gives 2, and the text is two symbols. Level 2 is 1
                // star and gives an empty string.
                for (int i = 0; i < Shown(character.GetLevel() - 1); i++) { stars += symbol; }
                s_text.SetValue(__result, stars, null);
            }
            catch (Exception ex) { Quiet.Once("StarScaling: StarScaling_TwoStarDisplay", ex); }
        }

        // 0-1 stars show none, 2-3 show one, 4 and more show two.
        internal static int Shown(int stars)
        {
            // The result is always 0, 1 or 2. Negative input gives 0.
            return stars <= 1 ? 0 : (stars <= 3 ? 1 : 2);
        }

        internal static bool Capped()
        {
            // The test hook wins even with no local player or balance loaded.
            if (TestForce) { return true; }
            var local = Player.m_localPlayer;
            var balance = Balance.Current;
            // An empty list caps nobody.
            return local != null && balance != null
                && balance.SeasonsLookOnlyPlayers.Count > 0
                && balance.SeasonsLookOnlyPlayers.Contains(local.GetPlayerID());
        }

        // Enhuddlement's configured star symbol, falling back to the vanilla star.
        internal static string Symbol()
        {
            BepInEx.PluginInfo info;
            BepInEx.Configuration.ConfigEntry<string> entry;
            // The symbol is re-read from Enhuddlement's config on every call, so the capped text
            // uses the same symbol Enhuddlement draws.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("redseiko.valheim.enhuddlement", out info)
                && info != null
                && info.Instance != null
                && info.Instance.Config.TryGetEntry("EnemyLevel", "enemyLevelStarSymbol", out entry)
                && entry != null && !string.IsNullOrEmpty(entry.Value))
            {
                return entry.Value;
            }
            // Used when the plugin, its config entry or its value is missing or empty.
            return "\u2605";
        }
    }

    // The vanilla star icons: m_level2 = 1 star, m_level3 = 2 stars. For capped
    // players only the icon matching the shown count stays active.
    [HarmonyPatch]
    internal static class StarScaling_TwoStarIcons
    {
        private static FieldInfo s_l2;
        private static FieldInfo s_l3;

        // Skips the patch when Enhuddlement is not loaded.
        private static bool Prepare() { return TargetMethod() != null; }

        private static MethodBase TargetMethod()
        {
            var t = AccessTools.TypeByName("Enhuddlement.EnemyHudManager");
            return t != null ? AccessTools.Method(t, "SetupEnemyLevelStars") : null;
        }

        internal static bool Apply(object hud)
        {
            var character = StarScaling_TwoStarDisplay.HudCharacter(hud);
            // Bosses, unlisted players and HUDs without a character return false with the icons
            // untouched.
            if (hud == null || character == null || character.IsBoss() || !StarScaling_TwoStarDisplay.Capped())
            {
                return false;                                   // bosses keep all stars; unlisted unchanged
            }

            // Both fields are resolved together on the first call, keyed off s_l2 only.
            if (s_l2 == null) { s_l2 = AccessTools.Field(hud.GetType(), "m_level2"); s_l3 = AccessTools.Field(hud.GetType(), "m_level3"); }
            var twoStar = s_l2 != null ? s_l2.GetValue(hud) as RectTransform : null;   // vanilla 1-star
            var threeStar = s_l3 != null ? s_l3.GetValue(hud) as RectTransform : null; // vanilla 2-star
            int shown = StarScaling_TwoStarDisplay.Shown(character.GetLevel() - 1);

            bool changed = false;
            // Each icon is toggled only when its state differs, so the return value reports a real
            // change. The self-test relies on this. Shown 0 turns both icons off.
            if (twoStar != null && twoStar.gameObject.activeSelf != (shown == 1)) { twoStar.gameObject.SetActive(shown == 1); changed = true; }
            if (threeStar != null && threeStar.gameObject.activeSelf != (shown == 2)) { threeStar.gameObject.SetActive(shown == 2); changed = true; }
            return changed;
        }

        private static void Postfix(object __0)
        {
            // Apply's result is only needed by the self-test, so it is ignored here.
            try { Apply(__0); }
            catch (Exception ex) { Quiet.Once("StarScaling: vanilla star icons", ex); }
        }
    }
}
