using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // Repair all on crafting / repair-table open: repairs every damaged repairable in the local
    // player's inventory at that station.
    //
    // * An item qualifies when its recipe lists the station as its crafting or repair station, or when
    //   the item's world level is below the world's; the station must also be at the recipe's min level.
    // * With the no-cost cheat on, every damaged repairable item is repaired.
    // * Must actually be at the station object (Player.GetCurrentCraftingStation), so opening the Repair
    //   page from the main crafting panel doesn't count - same as vanilla.
    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.Interact))]
    internal static class CraftingStation_Interact_Repair
    {
        /// <summary>
        /// Holds only found recipes, so an item with no recipe is scanned for again on every call.
        /// </summary>
        private static readonly Dictionary<string, Recipe> s_recipes = new Dictionary<string, Recipe>();
        private static ObjectDB s_recipesFor;

        private static void Postfix(CraftingStation __instance, Humanoid user, bool repeat)
        {
            // Only the first, non-repeat interaction runs a repair pass. Repeated calls for the
            // same interaction are skipped.
            if (repeat || !PrireTo.Balance.Current.AutoRepair)
                return;
            Player player = Player.m_localPlayer;
            // The postfix runs even when Interact did not make this station the player's current
            // one. Comparing against GetCurrentCraftingStation limits repairs to the station
            // actually in use.
            if (player == null || user != player || __instance != player.GetCurrentCraftingStation())
                return;
            RepairAll(player, __instance);
        }

        private static void RepairAll(Player player, CraftingStation station)
        {
            bool cheat = player.NoCostCheat();
            string stationName = station.m_name;
            // A station above level 4 is treated as level 4 for the recipe's min-level check.
            int stationLevel = Mathf.Min(station.GetLevel(), 4);
            int repaired = 0;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (!item.m_shared.m_useDurability || !item.m_shared.m_canBeReparied)
                    continue;
                float max = item.GetMaxDurability(item.m_quality);
                // Items already at full durability are skipped, so they give no skill gain and
                // don't count toward the effect.
                if (item.m_durability >= max)
                    continue;
                // With the cheat on, the station and recipe checks are bypassed entirely.
                if (!cheat && !CanRepair(item, stationName, stationLevel))
                    continue;
                // Must run before durability is reset: the gain is the missing fraction. For
                // example, 25 of 100 raises Crafting by 0.75, and a broken item (0 of 100) raises
                // it by 1.
                player.RaiseSkill(Skills.SkillType.Crafting, 1f - item.m_durability / max);
                item.m_durability = max;
                ++repaired;
            }
            // The done effect plays once per pass, not once per item, and only if something was
            // repaired.
            if (repaired > 0 && station.m_repairItemDoneEffects != null)
                station.m_repairItemDoneEffects.Create(station.transform.position, Quaternion.identity);
        }

        private static bool CanRepair(ItemDrop.ItemData item, string stationName, int level)
        {
            Recipe recipe = RecipeFor(item);
            // A recipe naming neither station never qualifies without the cheat, even for a lower
            // world level.
            if (recipe == null || recipe.m_craftingStation == null && recipe.m_repairStation == null)
                return false;
            // The && pairs bind before the ||. An item from a lower world level matches any
            // station name, but it must still meet the min station level.
            bool stationMatches = recipe.m_repairStation != null && recipe.m_repairStation.m_name == stationName
                || recipe.m_craftingStation != null && recipe.m_craftingStation.m_name == stationName
                || item.m_worldLevel < Game.m_worldLevel;
            return stationMatches && level >= recipe.m_minStationLevel;
        }

        // Linear scan of the recipe list for the item's name, cached per item name; the cache is
        // reset whenever ObjectDB is replaced.
        private static Recipe RecipeFor(ItemDrop.ItemData item)
        {
            if (ObjectDB.instance == null)
                return null;
            // A different ObjectDB instance invalidates every cached recipe, so lookups never
            // reach into a replaced database.
            if (s_recipesFor != ObjectDB.instance)
            {
                s_recipes.Clear();
                s_recipesFor = ObjectDB.instance;
            }

            string key = item.m_shared.m_name;
            if (s_recipes.TryGetValue(key, out Recipe recipe))
                return recipe;
            recipe = null;
            foreach (Recipe candidate in ObjectDB.instance.m_recipes)
            {
                // Matches on the shared name. The first recipe in list order wins.
                if (candidate != null && candidate.m_item != null && candidate.m_item.m_itemData.m_shared.m_name == key)
                {
                    recipe = candidate;
                    break;
                }
            }
            if (recipe != null)
                s_recipes[key] = recipe;
            return recipe;
        }
    }

    // Comfort details + structure health lines when hovering a build piece.
    //
    // * "Comfort +N" also tells HOW comfort behaves: grouped pieces only count the single best one
    //   of the group, while ungrouped pieces count once per piece TYPE. Retune: edit ComfortLine.
    // * Stats line: the piece's max HP after world-level multiplication, the wear-and-tear material
    //   with a plainer label, "structure" if it can support other pieces, its support value, and
    //   its weakness traits ("weak to Fire, Frost"). Retune: the MaterialName switch + Weaknesses names.
    // * The joined lines are cached per piece and rebuilt only when the piece's
    //   {health, comfort, group, material} signature, the world level or the balance changes.
    [HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
    internal static class Hud_SetupPieceInfo_Comfort
    {
        /// <summary>
        /// If this field is missing, the postfix does nothing.
        /// </summary>
        private static readonly FieldInfo s_desc = AccessTools.Field(typeof(Hud), "m_pieceDescription");
        // Private WearNTear.GetMaterialProperties; its first out value is the support.
        private static readonly MethodInfo s_matProps = AccessTools.Method(typeof(WearNTear), "GetMaterialProperties");
        // Damage modifier fields on HitData.DamageModifiers, resolved once.
        private static readonly FieldInfo[] s_dmgFields = typeof(HitData.DamageModifiers)
            .GetFields(BindingFlags.Public | BindingFlags.Instance);

        // Per-piece cache of the stats+comfort text, guarded by everything the text reads.
        private sealed class Lines { internal string Add; internal PrireTo.Balance For; internal int WorldLevel; internal float Health; internal int Comfort; internal Piece.ComfortGroup Group; internal WearNTear.MaterialType Material; }
        private static readonly Dictionary<Piece, Lines> s_lines = new Dictionary<Piece, Lines>();
        // "text" property of the description component, resolved once.
        private static System.Reflection.PropertyInfo s_text;

        private static void Postfix(Hud __instance, Piece piece)
        {
            if (piece == null || s_desc == null)
                return;
            // Errors are handed to Quiet.Once, so the tooltip shows the vanilla text instead of
            // failing the HUD update.
            try { AddLines(__instance, piece); }
            catch (Exception e) { PrireTo.Quiet.Once("QualityOfLife: Hud_SetupPieceInfo_Comfort.Postfix", e); }
        }

        // Returns the joined comfort + stats lines (null = none), served from a per-piece cache keyed
        // on everything the text reads. Balance compared by reference (never assigned here).
        private static string CachedAdd(Piece piece)
        {
            WearNTear wnt = piece.GetComponent<WearNTear>();
            PrireTo.Balance bl = PrireTo.Balance.Current;
            int worldLevel = Game.m_worldLevel;
            // -1 stands in for "no WearNTear", so that key never equals a real health value.
            float health = wnt != null ? wnt.m_health : -1f;
            // Wood only fills the key when there is no WearNTear. StatsLine returns null then
            // anyway.
            WearNTear.MaterialType material = wnt != null ? wnt.m_materialType : WearNTear.MaterialType.Wood;
            Lines c;
            // Balance is compared by reference, so a newly assigned Balance object forces a
            // rebuild even if its values are equal.
            if (s_lines.TryGetValue(piece, out c) && ReferenceEquals(c.For, bl) && c.WorldLevel == worldLevel && c.Health == health
                && c.Comfort == piece.m_comfort && c.Group == piece.m_comfortGroup && c.Material == material)
                return c.Add;
            string stats = StatsLine(piece);
            string comfortLine = piece.m_comfort > 0 ? ComfortLine(piece) : null;
            // Pieces come and go with the build - cap the cache so it can't grow forever.
            if (s_lines.Count > 4000)
                s_lines.Clear();
            // Both lines are joined by a newline. If only one exists it is used alone, and if
            // neither exists the result is null.
            s_lines[piece] = c = new Lines { Add = stats != null && comfortLine != null ? stats + "\n" + comfortLine : stats ?? comfortLine,
                For = bl, WorldLevel = worldLevel, Health = health, Comfort = piece.m_comfort, Group = piece.m_comfortGroup, Material = material };
            return c.Add;
        }

        private static void AddLines(Hud __instance, Piece piece)
        {
            string add = CachedAdd(piece);
            if (add == null)
                return; // nothing to add (not comfort, and no health/stats)
            // Appended after the description with a blank line between; an empty description is
            // replaced by our lines.
            object desc = s_desc.GetValue(__instance);
            if (desc == null)
                return;
            // Resolved from the first description object's runtime type and reused after that.
            if (s_text == null)
                s_text = desc.GetType().GetProperty("text");
            if (s_text == null)
                return;
            string text = s_text.GetValue(desc, null) as string;
            // Runs on each postfix call, against the text vanilla set for this hover.
            s_text.SetValue(desc, string.IsNullOrEmpty(text) ? add : text + "\n\n" + add, null);
        }

        // "Health N" for the hovered build piece: m_health after world-level multiplication, the
        // wear-and-tear material (with a plainer label) plus "structure" when it supports other
        // pieces, its support value, and its weakness traits in words ("weak to Fire, Frost").
        // Pieces with no WearNTear get nothing.
        private static string StatsLine(Piece piece)
        {
            WearNTear wnt = piece.GetComponent<WearNTear>();
            if (wnt == null)
                return null;
            try
            {
                float health = wnt.m_health;
                if (Game.m_worldLevel > 0 && Game.instance != null)
                    health += Game.m_worldLevel * Game.instance.m_worldLevelPieceHPMultiplier * health; // = health * (1 + mult*level)
                string line = health >= 1000000f
                    ? "<color=#8fd16a>Unbreakable</color>"
                    : "<color=#8fd16a>Health " + Mathf.RoundToInt(health) + "</color>";
                line = line + " - " + MaterialName(wnt.m_materialType);
                if (wnt.m_supports)
                    line = line + " structure"; // able to hold up other pieces
                if (wnt.m_supports && s_matProps != null)
                {
                    // Invoke writes the four out values back into this array. Only the first one
                    // is read.
                    object[] args = new object[] { null, null, null, null };
                    s_matProps.Invoke(wnt, args);
                    // A non-float or zero support leaves the "(support N)" part out.
                    float support = args[0] is float ? (float)args[0] : 0f;
                    if (support > 0f)
                        line = line + " (support " + Mathf.RoundToInt(support) + ")";
                }
                string weak = Weaknesses(wnt.m_damages);
                if (weak.Length > 0)
                    line = line + " - <color=#e8826a>weak to " + weak + "</color>";
                return line;
            }
            catch (Exception e) { PrireTo.Quiet.Once("QualityOfLife: Hud_SetupPieceInfo_Comfort.StatsLine", e); return null; }
        }

        private static string MaterialName(WearNTear.MaterialType m)
        {
            // Matching on the name string means these labels need not exist as enum members.
            switch (m.ToString())
            {
                case "HardWood": return "Core wood";
                case "Marble": return "Black marble";
                case "Ashstone": return "Grausten";
                case "Timberwood": return "Timber";
                default: return m.ToString();
            }
        }

        // Damage types this material is weak to - any DamageModifier whose name contains "Weak".
        private static string Weaknesses(HitData.DamageModifiers d)
        {
            var parts = new List<string>();
            foreach (FieldInfo f in s_dmgFields)
            {
                // Skips any public field that isn't a DamageModifier.
                if (f.FieldType != typeof(HitData.DamageModifier))
                    continue;
                string mod = f.GetValue(d).ToString();
                // The ordinal "Weak" substring catches Weak, VeryWeak and SlightlyWeak alike.
                if (mod.IndexOf("Weak", StringComparison.Ordinal) < 0)
                    continue;
                // A field m_fire would be listed as "fire". The case is kept as written.
                string type = f.Name.StartsWith("m_") ? f.Name.Substring(2) : f.Name;
                parts.Add(mod == "VeryWeak" ? type + " (very)" : mod == "SlightlyWeak" ? type + " (slightly)" : type);
            }
            return string.Join(", ", parts.ToArray());
        }

        // Plain names for known comfort groups; anything else falls back to the enum name or "Group N".
        private static string GroupName(Piece.ComfortGroup g)
        {
            if (g == Piece.ComfortGroup.None)
                return null; // ungrouped
            // Only these listed values get custom names.
            switch ((int)g)
            {
                case 1000: return "Herbs and plants";
                case 1001: return "Clutter";
                case 1002: return "Statues";
                case 1006: return "Books";
                default: return Enum.IsDefined(typeof(Piece.ComfortGroup), g) ? g.ToString() : "Group " + (int)g;
            }
        }

        // How comfort combines: only the best piece of a group counts, ungrouped pieces count once
        // per piece type.
        private static string ComfortLine(Piece piece)
        {
            string line = "<color=orange>Comfort +" + piece.m_comfort + "</color>";
            string group = GroupName(piece.m_comfortGroup);
            if (group == null)
                line += " (counts once per piece type)";
            else
                line += " - " + group + " group (only your best " + group + " piece counts)";
            return line;
        }
    }
}
