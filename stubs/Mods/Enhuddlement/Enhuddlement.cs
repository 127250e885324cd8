// Stand-in for the Enhuddlement mod: its plugin with the star symbol setting, and its enemy HUD manager, which writes an
// enemy's level as one star symbol per star under each new enemy HUD and shows the game's 1-star / 2-star icons.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Enhuddlement
{
    [BepInPlugin("redseiko.valheim.enhuddlement", "Enhuddlement", "1.5.0")]
    public class EnhuddlementPlugin : BaseUnityPlugin
    {
        internal static ConfigEntry<string> s_starSymbol;

        private void Awake()
        {
            s_starSymbol = Config.Bind("EnemyLevel", "enemyLevelStarSymbol", "\u2605", "The symbol for one star.");
            new Harmony("redseiko.valheim.enhuddlement").PatchAll(typeof(EnhuddlementPlugin).Assembly);
        }
    }

    [HarmonyPatch(typeof(EnemyHud), "ShowHud")]
    internal static class EnemyHud_ShowHud_Level
    {
        private static void Postfix(EnemyHud __instance, Character c)
        {
            EnemyHud.HudData hud;
            if (!__instance.m_huds.TryGetValue(c, out hud) || hud.m_gui.transform.Find("LevelText") != null) { return; }
            Text text = EnemyHudManager.CreateEnemyLevelText(hud);
            text.transform.SetParent(hud.m_gui.transform, false);
            EnemyHudManager.SetupEnemyLevelStars(hud);
        }
    }

    public static class EnemyHudManager
    {
        public static Text CreateEnemyLevelText(EnemyHud.HudData hud)
        {
            var text = new GameObject("LevelText").AddComponent<Text>();
            string symbol = EnhuddlementPlugin.s_starSymbol != null ? EnhuddlementPlugin.s_starSymbol.Value : "\u2605";
            for (int i = 1; i < hud.m_character.GetLevel(); i++) { text.text += symbol; }
            return text;
        }

        public static void SetupEnemyLevelStars(EnemyHud.HudData hud)
        {
            int level = hud.m_character.GetLevel();
            if (hud.m_level2 != null) { hud.m_level2.gameObject.SetActive(level == 2); }
            if (hud.m_level3 != null) { hud.m_level3.gameObject.SetActive(level == 3); }
        }
    }
}
