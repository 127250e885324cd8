using UnityEngine;

namespace TelveTra
{
    // One drink: its base item, the finished drink and its status effect.
    internal sealed class DrinkDef
    {
        internal readonly string Key;
        internal readonly string BaseName;
        internal readonly string DrinkName;
        internal readonly string BaseLabel;
        internal readonly string DrinkLabel;

        internal readonly string BaseDesc;
        internal readonly string DrinkDesc;
        internal readonly string Cost;
        internal readonly string SeName;
        internal readonly string StartMessage;
        internal readonly string Shot;
        internal readonly DrinkLook Look;
        internal readonly Color Tint;

        /// <summary>
        /// Prefab, effect and recipe are filled after construction; they stay null until then.
        /// </summary>
        internal GameObject BasePrefab;
        internal GameObject DrinkPrefab;
        internal StatusEffect Se;
        internal Recipe Recipe;

        internal DrinkDef(string key, DrinkLook look, string label, string cost,
            Color tint, string baseDesc, string drinkDesc, string startMessage,
            string shot)
        {
            Key = key;
            Look = look;
            DrinkLabel = label;
            // With label "Mead", BaseLabel becomes "Mead base".
            BaseLabel = label + " base";
            Cost = cost;
            Tint = tint;
            // With key "Mead", the names are "ZalneNex_MeadBase", "ZalneNex_Mead" and
            // "SE_ZalneNex_Mead"; keys must be unique to keep these names distinct.
            BaseName = "ZalneNex_" + key + "Base";
            DrinkName = "ZalneNex_" + key;
            SeName = "SE_ZalneNex_" + key;
            BaseDesc = baseDesc;
            DrinkDesc = drinkDesc;
            StartMessage = startMessage;
            Shot = shot;
        }
    }
}
