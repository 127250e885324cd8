/*
 * Harmony patches that connect the drinks feature to the game. After the item database copies
 * another database, the fun drinks are registered; after the camera and camera effects finish
 * their late update and after a character updates its heat effects, the drunk look is advanced;
 * before the game camera or the local player is destroyed, all drunk effects are stopped. Each
 * Prepare skips its patch when the target method cannot be found, and each body catches exceptions
 * so that a failure is logged instead of reaching the game method.
 */
using HarmonyLib;

namespace TelveTra
{
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    internal static class ObjectDB_CopyOtherDB_FunDrinks
    {
        private static bool Prepare() => AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB)) != null;

        /// <summary>
        /// HarmonyAfter puts this postfix after any postfix registered under the zalnenex.drinks
        /// Harmony id on the same method, and priority 200 is Harmony's Low, so it runs later than
        /// Normal-priority postfixes.
        /// </summary>
        [HarmonyAfter("zalnenex.drinks")]
        [HarmonyPriority(200)]
        private static void Postfix(ObjectDB __instance)
        {
            try
            {
                // Anything that SafetyNet.Run lets escape is caught below and logged as a warning
                // with the full exception text.
                PrireTo.SafetyNet.Run("zalnenex.drinks", __instance, () => FunDrinks.Apply(__instance));
            }
            catch (System.Exception e)
            {
                DrinkLog.Warn("Fun drinks could not be registered: " + e);
            }
        }
    }

    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    internal static class GameCamera_LateUpdate_Drunk
    {
        private static bool Prepare() => AccessTools.Method(typeof(GameCamera), "LateUpdate") != null;

        private static void Postfix(GameCamera __instance)
        {
            try
            {
                DrunkLook.CameraTick(__instance);
            }
            catch (System.Exception e)
            {
                PrireTo.Quiet.Once("Drinks: GameCamera.LateUpdate", e);
            }
        }
    }

    [HarmonyPatch(typeof(CameraEffects), "LateUpdate")]
    internal static class CameraEffects_LateUpdate_Drunk
    {
        private static bool Prepare() => AccessTools.Method(typeof(CameraEffects), "LateUpdate") != null;

        private static void Postfix(CameraEffects __instance)
        {
            try
            {
                DrunkLook.DofTick(__instance);
            }
            catch (System.Exception e)
            {
                PrireTo.Quiet.Once("Drinks: CameraEffects.LateUpdate", e);
            }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.UpdateHeatEffects))]
    internal static class Character_UpdateHeatEffects_Drunk
    {
        private static bool Prepare() => AccessTools.Method(typeof(Character), nameof(Character.UpdateHeatEffects)) != null;

        private static void Postfix(Character __instance)
        {
            try
            {
                // A postfix runs after the game's own heat-effect update, so the drunk look is
                // applied on top of what that update set.
                DrunkLook.AfterVanillaHeat(__instance);
            }
            catch (System.Exception e)
            {
                PrireTo.Quiet.Once("Drinks: Character.UpdateHeatEffects", e);
            }
        }
    }

    [HarmonyPatch(typeof(GameCamera), "OnDestroy")]
    internal static class GameCamera_OnDestroy_Drunk
    {
        private static bool Prepare() => AccessTools.Method(typeof(GameCamera), "OnDestroy") != null;

        /// <summary>
        /// Runs before the camera's OnDestroy, while the camera still exists.
        /// </summary>
        private static void Prefix()
        {
            try { DrunkLook.StopAll(); } catch (System.Exception e) { PrireTo.Quiet.Once("Drinks: GameCamera.OnDestroy", e); }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnDestroy))]
    internal static class Player_OnDestroy_Drunk
    {
        private static bool Prepare() => AccessTools.Method(typeof(Player), nameof(Player.OnDestroy)) != null;

        private static void Prefix(Player __instance)
        {
            // Only the local player's destruction stops the effects; other players being destroyed
            // leaves them running.
            try { if (__instance != null && __instance == Player.m_localPlayer) DrunkLook.StopAll(); }
            catch (System.Exception e) { PrireTo.Quiet.Once("Drinks: Player.OnDestroy", e); }
        }
    }
}
