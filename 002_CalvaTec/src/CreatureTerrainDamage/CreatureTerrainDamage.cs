/*
 * Lets creatures cut terrain craters, with the size set per creature type. At start-up the plugin
 * binds general switches, then binds one depth setting and one radius setting for each row of a
 * built-in creature table, and then applies Harmony hooks from four hook classes. MatchKey reduces
 * a creature's prefab name to a table key. CraterNumbers turns that key into a depth and a radius,
 * using values from the remote balance first and the local config second. While a lowering dig is
 * flagged active on the current thread, CraterWallBand takes over the game's terrain-raise routine
 * and writes the per-vertex level deltas itself. CraterNumbers falls back to reading the config
 * dictionaries by key, so those lookups only work after AwakeBody has filled them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using PrireTo;
using HarmonyLib;
using UnityEngine;

namespace CreatureTerrainDamage
{
    /// <summary>
    /// Creatures dig craters into the terrain when they land a melee swing on the ground.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("Searica.Valheim.TerrainTools", BepInDependency.DependencyFlags.SoftDependency)]
    public class CreatureTerrainDamagePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// GUID also names the Harmony instance and is passed to the kill-switch check, so changing
        /// it affects both.
        /// </summary>
        public const string GUID    = "zalnenex.creatureterraindamage";
        public const string NAME    = "Creature Terrain Damage";
        public const string VERSION = "1.12.0";

        /// <summary>
        /// Assigned at the start of AwakeBody and null until then; VerboseOnce checks for null
        /// before logging.
        /// </summary>
        internal static ManualLogSource Log;

        // ---------------------------------------------------------------- config

        internal static ConfigEntry<bool>  ModEnabled;
        /// <summary>
        /// These entries stay null until AwakeBody binds them. They also stay null for the whole
        /// session if the kill-switch check disables the plugin first.
        /// </summary>
        internal static ConfigEntry<bool>  Verbose;
        internal static ConfigEntry<bool>  LogUnknown;
        internal static ConfigEntry<float> MaxDepth;
        internal static ConfigEntry<float> StarBonus;
        internal static ConfigEntry<float> Cooldown;
        internal static ConfigEntry<float> ContactRadius;
        internal static ConfigEntry<bool>  RespectWards;
        internal static ConfigEntry<bool>  ClaimOwnership;

        // Keyed by prefab-name prefix, most specific first at lookup time (see MatchKey).
        internal static Dictionary<string, ConfigEntry<float>> Depth  = new Dictionary<string, ConfigEntry<float>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled in the same loop as Depth, from the same table names, so any key MatchKey takes
        /// from Depth.Keys is also present here. The case-insensitive comparer lets lookups ignore
        /// letter case.
        /// </summary>
        internal static Dictionary<string, ConfigEntry<float>> Radius = new Dictionary<string, ConfigEntry<float>>(StringComparer.OrdinalIgnoreCase);

        // Name, default depth (m), default radius (m), note.
        private static readonly object[][] Table =
        {
            new object[] { "Greyling",        0.0f,   0.34f, "Too small and light to break ground. Meadows. Claws, barely reaches." },
            new object[] { "Boar",            0.058f, 0.46f, "Meadows. Charge, hooves." },
            new object[] { "Eikthyr",         0.50f,  4.0f, "Meadows boss. Charge and stomp." },
            new object[] { "Greydwarf",       0.042f, 0.34f, "Black Forest. Claws." },
            new object[] { "Greydwarf_Elite", 0.333f, 2.66f, "Greydwarf Brute. Overhead club into earth." },
            new object[] { "Troll",           0.625f, 5.0f, "Black Forest. Ground slam and log swing." },
            new object[] { "Bjorn",           0.40f,  3.2f, "Black Forest bear. Heavy paws, a good deal lighter than a troll." },
            new object[] { "gd_king",         1.042f, 8.34f, "The Elder. Stomp and root spikes." },
            new object[] { "Draugr_Elite",    0.042f, 0.34f, "Swamp. Heavy weapon, marginal contact." },
            new object[] { "BlobElite",       0.0f,   0.66f, "A slime has nothing to strike the ground with. Oozer. Body splat, little force." },
            new object[] { "Abomination",     0.917f, 7.34f, "Swamp. Tentacle slams." },
            new object[] { "Bonemass",        1.167f, 9.34f, "Swamp boss. Body slam, enormous mass." },
            new object[] { "Wolf",            0.10f,  0.8f, "Mountains. Claws and paws." },
            new object[] { "Ulv",             0.10f,  0.8f, "Mountains. Claws." },
            new object[] { "Fenring",         0.125f, 1.0f, "Mountains. Heavier lunge." },
            new object[] { "Fenring_Cultist", 0.083f, 0.66f,"Cultist. Mostly fire breath." },
            new object[] { "StoneGolem",      0.75f, 6.0f, "Mountains. Stone fists into earth." },
            new object[] { "Dragon",          0.0f,  5.0f, "Flies. No ground contact to dig with. Moder. Only contacts ground on landing." },
            new object[] { "Goblin",          0.042f, 0.34f, "Fuling. Weapons." },
            new object[] { "GoblinBrute",     0.417f, 3.34f, "Fuling Berserker. Rage slam." },
            new object[] { "BlobTar",         0.0f,  0.34f, "A slime has nothing to strike the ground with. Plains growth / tar blob. Splat. (Prefab is BlobTar, not Growth.)" },
            new object[] { "Lox",             0.542f, 4.34f, "Plains. Stomp, huge mass." },
            new object[] { "GoblinKing",      1.25f, 10.0f, "Yagluth. Fist slam and meteors." },
            new object[] { "Seeker",          0.0f,  0.34f, "Flies. Mistlands. Mostly airborne." },
            new object[] { "SeekerBrute",     0.50f, 4.0f, "Seeker Soldier. Ground slam." },
            new object[] { "SeekerQueen",     0.833f, 6.66f, "The Queen. Melee and AoE." },
            new object[] { "Asksvin",         0.125f, 1.0f, "Ashlands. Charge, large bird." },
            new object[] { "Morgen",          0.75f, 6.0f, "Ashlands. Heavy slams." },
            new object[] { "Fader",           1.25f, 10.0f, "Ashlands boss. Slams." },
            new object[] { "Neck",            0.0f,  0.24f, "Too small and light. Meadows. Small lizard, barely marks the ground." },
            new object[] { "Greydwarf_Shaman", 0.04f, 0.32f, "Black Forest. Caster, little ground contact." },
            new object[] { "Skeleton",        0.04f,  0.32f, "Black Forest burial chambers. Light bones." },
            new object[] { "Skeleton_Meadows",0.04f,  0.32f, "Meadows skeleton variant." },
            new object[] { "Skeleton_Poison", 0.05f,  0.4f, "Poison skeleton, slightly heavier." },
            new object[] { "Ghost",           0.0f,   0.2f, "Incorporeal - no mass. Incorporeal - deliberately disabled, it has no mass to dig with." },
            new object[] { "Draugr",          0.05f,  0.4f, "Swamp. Weapon strikes, marginal contact." },
            new object[] { "Blob",            0.0f,   0.48f, "A slime has nothing to strike the ground with. Swamp. Body splat, little force." },
            new object[] { "Surtling",        0.0f,  0.24f, "Too small and light. Swamp/fire. Small, ranged fire." },
            new object[] { "Wraith",          0.0f,   0.2f, "Incorporeal - no mass. Incorporeal - deliberately disabled." },
            new object[] { "Hatchling",       0.0f,   0.4f, "Flies. Drake. Airborne, ranged frost." },
            new object[] { "Bat",             0.0f,   0.2f, "Flies. Airborne, negligible." },
            new object[] { "Bat_Swamp",       0.0f,   0.2f, "Flies." },
            new object[] { "Deathsquito",     0.0f,   0.2f, "Flies. Airborne, negligible ground contact." },
            new object[] { "GoblinShaman",    0.05f,  0.4f, "Fuling Shaman. Caster." },
            new object[] { "Gjall",           0.0f,   6.4f, "Flies. Huge floating grub, drops explosive ticks." },
            new object[] { "Tick",            0.0f,  0.24f, "Too small and light. Small, latches on." },
            new object[] { "SeekerBrood",     0.0f,   0.24f, "Flies. Small seeker spawn." },
            new object[] { "Charred_Melee",   0.08f,  0.64f, "Ashlands. Armed skeleton, weapon strikes." },
            new object[] { "Charred_Twitcher",0.04f,  0.32f, "Ashlands. Small and fast." },
            new object[] { "Charred_Archer",  0.04f,  0.32f, "Ashlands. Ranged." },
            new object[] { "Goblin_Gem",      0.06f,  0.48f, "Gem fuling." },
            new object[] { "Frysling",        0.05f,  0.4f,  "Deep North. Small. CONFIRMED name." },
            new object[] { "ElakingMole",     0.30f,  2.4f,  "Deep North. A burrower - digs by nature. CONFIRMED name." },
            new object[] { "ElakingLantern",  0.06f,  0.48f, "Deep North. CONFIRMED name." },
            new object[] { "JotunWarrior",    1.04f,  8.32f, "Deep North frost giant. CONFIRMED name." },
            new object[] { "JotunWarriorDualWield", 1.04f, 8.32f, "Deep North frost giant, dual wield. CONFIRMED name." },
            new object[] { "JotunWitch",      0.60f,  4.8f,  "Deep North giant caster. CONFIRMED name." },
            new object[] { "FrozenKing",      1.25f, 10.0f,  "Deep North BOSS. CONFIRMED name - this is what 'Kall' guessed at." },
            new object[] { "Writhan",         0.8f,  6.4f,  "Deep North. CONFIRMED name, size unverified." },
            new object[] { "Seal",            0.042f, 0.34f, "Deep North. Blubber, slaps. (Name confirmed in the game files 2026-10-01.)" },
            new object[] { "Elaking",         0.083f, 0.66f, "Deep North. Claws and lunges. (Name confirmed 2026-10-01.)" },
            new object[] { "Moose",           0.25f,  2.0f,  "Deep North. Kicks deal heavy damage. (Name confirmed 2026-10-01.)" },
            new object[] { "Barka",           0.667f, 5.34f,  "Deep North. Giant treant. (Name confirmed 2026-10-01.)" }
        };

        // ---------------------------------------------------------------- diagnostics

        private static readonly HashSet<string> s_onceKinds = new HashSet<string>();

        /// <summary>
        /// Logs a message only the first time its kind is seen this session.
        /// </summary>
        internal static void VerboseOnce(string kind, string message)
        {
            // HashSet.Add returns false when the kind is already present, so only the first
            // message of each kind is logged. While Log is null the kind is not recorded, so a
            // later call can still log it. Kinds are compared case-sensitively.
            if (Log == null || !s_onceKinds.Add(kind))
                return;
            Log.LogInfo(message + " [first '" + kind + "' line this session - further ones are not logged]");
        }

        private void Awake()
        {
            // The timing line is written in a finally block, so it appears even when AwakeBody
            // throws or returns early through the kill switch.
            var sw = Stopwatch.StartNew();
            try { AwakeBody(); }
            finally { Logger.LogInfo("start-up took " + sw.ElapsedMilliseconds + " ms"); }
        }

        private void AwakeBody()
        {
            Log = Logger;

            // When the kill-switch check returns true, the component disables itself and returns
            // before any config is bound or any hook is applied, leaving every config field null.
            if (Kill.Off(GUID, Logger)) { enabled = false; return; }

            ModEnabled     = Config.Bind("1 - General", "Enabled", true, "Master switch. When false no creature digs.");
            Verbose        = Config.Bind("1 - General", "Verbose Logging", false, "Log each dig with the creature, star level and resulting depth. Useful while tuning.");
            LogUnknown     = Config.Bind("1 - General", "Log Unknown Creatures", false, "Log the prefab name of any attacking creature that has no entry below. Use this to discover the exact names for creatures you want to add.");
            // AcceptableValueRange makes BepInEx clamp stored values into the given range, here
            // 0.1 to 8 m. The other ranged entries below work the same way.
            MaxDepth       = Config.Bind("1 - General", "Maximum Depth (m)", 2.5f, new ConfigDescription("Hard ceiling. No creature can dig deeper than this no matter its star level.", new AcceptableValueRange<float>(0.1f, 8f)));
            StarBonus      = Config.Bind("1 - General", "Depth Bonus Per Star", 0.5f, new ConfigDescription("Each star multiplies depth by (1 + this). 0.5 means a 1-star digs 1.5x and a 2-star digs 2x. Radius is not affected by stars.", new AcceptableValueRange<float>(0f, 2f)));
            Cooldown       = Config.Bind("1 - General", "Global Cooldown (s)", 3f, new ConfigDescription("Seconds after any creature digs before another may. Shared by all creatures, which keeps a large fight from shredding the map.", new AcceptableValueRange<float>(0f, 120f)));
            ContactRadius  = Config.Bind("1 - General", "Ground-Only Check Radius (m)", 2.5f, new ConfigDescription("Only a blow that lands on the GROUND leaves a crater. A melee swing counts as having hit something else if a character or a building piece is within this distance of where the crater would go. Raise it to make creatures more reluctant to dig near people and bases; 0 disables the check and every swing craters again.", new AcceptableValueRange<float>(0f, 10f)));
            RespectWards     = Config.Bind("1 - General", "Respect Wards", true, "Creatures will not dig inside an active ward's area. Checks whether a ward COVERS the spot, not whether anyone has access to it, so a raid cannot crater a base just because its owner happens to be standing there. Strongly recommended on a shared server.");
            ClaimOwnership   = Config.Bind("1 - General", "Claim Terrain Ownership", true, "Take network ownership of a terrain chunk before digging it. Valheim's TerrainComp.Save() silently discards changes made by a non-owner, so with this off a crater is visible only to the attacker and vanishes on reload. Leave on except when debugging.");

            // Each row is unpacked by position and cast. The casts depend on every depth and
            // radius being written as a float literal, because a boxed double or int would throw
            // InvalidCastException here. Assignment through the indexer means a repeated name
            // would replace the earlier entry instead of throwing.
            for (int i = 0; i < Table.Length; i++)
            {
                var row   = Table[i];
                string name = (string)row[0];
                float depth = (float)row[1];
                float rad   = (float)row[2];
                string note = (string)row[3];

                // Depth is clamped to 0–8 m and radius to 0.2–12 m. A depth of 0 still leaves the
                // creature in both dictionaries, so MatchKey keeps finding it.
                Depth[name]  = Config.Bind("2 - Depth (m)",       name, depth, new ConfigDescription(note + " Base dig depth before star scaling. 0 disables this creature.",      new AcceptableValueRange<float>(0f, 8f)));
                Radius[name] = Config.Bind("3 - Crater Radius (m)", name, rad,  new ConfigDescription(note + " Crater radius. Not affected by star level.",                               new AcceptableValueRange<float>(0.2f, 12f)));
            }

            try
            {
                // Hook creation and patching sit inside this try, so a failure there is logged as
                // an error instead of escaping Awake. The config binding above is outside it.
                var harmony   = new Harmony(GUID);
                // Types are patched in array order. A type whose Patch call reports zero hooks
                // produces no per-type log line.
                var hookTypes = new[] { typeof(AttackHooks), typeof(CraterWallBand), typeof(AlbeVik.TerrainComp_Awake_RemoteOp), typeof(AlbeVik.AtmModifierGuard) };

                HookReport report = new HookReport(Logger, NAME);
                for (int i = 0; i < hookTypes.Length; i++)
                {
                    int count = report.Patch(harmony, hookTypes[i]);
                    if (count > 0)
                        Logger.LogInfo(hookTypes[i].Name + ": " + count + " hook(s)");
                }
                report.Summary();

                Logger.LogInfo(NAME + " " + VERSION + " loaded with " + Table.Length + " creature entries.");
            }
            catch (Exception e)
            {
                Logger.LogError("Harmony patching failed, mod inactive: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the dictionary key this prefab name matches, or null.
        /// Longest match wins so "Greydwarf_Elite" is not matched by "Greydwarf" first.
        /// </summary>
        internal static string MatchKey(string rawName)
        {
            // Null or empty input yields null, the same result as a name that matches no key.
            if (string.IsNullOrEmpty(rawName))
                return null;

            // Strip Unity's "(Clone)" suffix and whitespace.
            string n = rawName;
            // The name is cut only when '(' comes after the first character. So 'Troll(Clone)'
            // becomes 'Troll', while a name starting with '(' is kept whole and then trimmed.
            int paren = n.IndexOf('(');
            if (paren > 0)
                n = n.Substring(0, paren);
            n = n.Trim();

            string best = null;
            // Every key that is a case-insensitive prefix of the name is a candidate, and the
            // longest one wins. For 'Skeleton_Poison(Clone)', both 'Skeleton' and
            // 'Skeleton_Poison' match, and the 15-character key is returned. Two different keys of
            // equal length cannot both be prefixes of one name, so the result does not depend on
            // dictionary order. An unlisted name that begins with a key, such as 'WolfX', maps to
            // that key.
            foreach (string key in Depth.Keys)
            {
                if (n.StartsWith(key, StringComparison.OrdinalIgnoreCase))
                    if (best == null || key.Length > best.Length)
                        best = key;
            }
            return best;
        }
    }

    /// <summary>
    /// Replaces TerrainComp.RaiseTerrain for lowering operations while a creature crater is being dug.
    /// </summary>
    [HarmonyPatch(typeof(TerrainComp), "RaiseTerrain")]
    [HarmonyBefore("com.jubaroo.smarterhoe")]
    internal static class CraterWallBand
    {
        /// <summary>
        /// Both fields are per-thread, so setting them on one thread does not affect RaiseTerrain
        /// calls made on another. While Active is false, this prefix lets the original method run.
        /// </summary>
        [ThreadStatic]
        internal static bool Active;

        /// <summary>
        /// Metres added above the hit point's local height. Vertices above that line are lowered
        /// from their own height, and the rest are measured from the hit height.
        /// </summary>
        [ThreadStatic]
        internal static float Band;

        /// <summary>
        /// Private TerrainComp fields, looked up by name on first use and then cached. If m_hmap is
        /// not found, the lookup is repeated on every later call.
        /// </summary>
        private static FieldInfo s_hmap, s_width, s_smooth, s_level, s_modified;

        private static bool Prefix(TerrainComp __instance, Vector3 worldPos, float radius, float delta,
                                   bool square, float power)
        {
            // Raising (delta 0 or positive) and every call outside an active dig go to the
            // original method unchanged.
            if (!Active || delta >= 0f)
                return true;

            if (s_hmap == null)
            {
                s_hmap    = AccessTools.Field(typeof(TerrainComp), "m_hmap");
                s_width   = AccessTools.Field(typeof(TerrainComp), "m_width");
                s_smooth  = AccessTools.Field(typeof(TerrainComp), "m_smoothDelta");
                s_level   = AccessTools.Field(typeof(TerrainComp), "m_levelDelta");
                s_modified = AccessTools.Field(typeof(TerrainComp), "m_modifiedHeight");
            }

            var hmap    = s_hmap    != null ? s_hmap.GetValue(__instance) as Heightmap : null;
            var smooth  = s_smooth  != null ? s_smooth.GetValue(__instance) as float[] : null;
            var level   = s_level   != null ? s_level.GetValue(__instance) as float[] : null;
            var modified = s_modified != null ? s_modified.GetValue(__instance) as bool[] : null;
            // If any field is missing or holds an unexpected type, the prefix gives up and the
            // original method runs instead, so the result is ordinary terrain editing.
            if (hmap == null || smooth == null || level == null || modified == null || s_width == null)
                return true;

            int width = (int)s_width.GetValue(__instance);
            int cx, cy;
            hmap.WorldToVertex(worldPos, out cx, out cy);
            Vector3 local = worldPos - __instance.transform.position;
            float localY = local.y + Band;
            // Radius is converted from metres to vertex steps. With radius 4 m and m_scale 0.5, r
            // is 8 vertices and the loop scans a 17 by 17 square around the centre vertex.
            float r = radius / hmap.m_scale;
            int size = Mathf.CeilToInt(r);
            // The arrays hold one entry per vertex, with width + 1 entries per row. That is why
            // the bounds check and the row-major index use resolution rather than width.
            int resolution = width + 1;
            Vector2 c = new Vector2(cx, cy);

            for (int y = cy - size; y <= cy + size; y++)
            {
                for (int x = cx - size; x <= cx + size; x++)
                {
                    // Vertices outside this component's grid are skipped, so a crater near a chunk
                    // edge only changes the part inside this chunk.
                    if (x < 0 || y < 0 || x >= resolution || y >= resolution)
                        continue;
                    float brush = 1f;
                    // Round brushes drop vertices beyond r. With power above 0, strength falls off
                    // linearly to the edge and is then raised to power: r 8, dist 4 and power 2
                    // give (1 - 0.5)^2 = 0.25. Square brushes, and power 0 or below, use full
                    // strength everywhere.
                    if (!square)
                    {
                        float dist = Vector2.Distance(c, new Vector2(x, y));
                        if (dist > r)
                            continue;
                        if (power > 0f)
                        {
                            brush = 1f - dist / r;
                            if (power != 1f)
                                brush = Mathf.Pow(brush, power);
                        }
                    }

                    float h = hmap.GetHeight(x, y);

                    float target;
                    // Take a hit at local height 10, Band 0.5 and delta -1 at full strength. A
                    // vertex at 11 lies above 10.5 and targets 10. A vertex at 9 targets 9, its
                    // current height. A vertex at 8.5 would target 9, which is higher, so the
                    // check below skips it and low ground is never filled.
                    if (h > localY)
                        target = h + delta * brush;
                    else
                        target = local.y + delta * brush;
                    if (target > h)
                        continue;

                    int index = y * resolution + x;
                    // The pending smooth delta for this vertex is folded into the level delta and
                    // then cleared, so after this step the level array alone carries the change
                    // from h to target.
                    float targetPr = target - h + smooth[index];
                    smooth[index] = 0f;
                    // The level delta is held between DigDepth.Floor() and 8, and the vertex is
                    // flagged in the modified array.
                    level[index] = Mathf.Clamp(level[index] + targetPr, AlbeVik.DigDepth.Floor(), 8f);
                    modified[index] = true;
                }
            }
            // Returning false skips the original RaiseTerrain for this call, so the loop above is
            // the whole edit.
            return false;
        }
    }

    /// <summary>
    /// Crater numbers, taken from the remote balance when it has them and from the config otherwise.
    /// </summary>
    internal static class CraterNumbers
    {
        /// <summary>
        /// Center depth (m) for a creature entry. Prefers the remote balance over the config entry.
        /// </summary>
        internal static float Depth(string key)
        {
            float[] v;
            // A remote entry for the key takes precedence; its array holds depth at index 0 and
            // radius at index 1. Otherwise the config dictionary is read through its indexer,
            // which throws for a key not in the table, so callers should pass a key returned by
            // MatchKey.
            if (Balance.Current.Craters.TryGetValue(key, out v))
                return v[0];
            return CreatureTerrainDamagePlugin.Depth[key].Value;
        }

        /// <summary>Crater radius (m) for a creature entry.</summary>
        internal static float Radius(string key)
        {
            float[] v;
            // Uses the same remote array as Depth and reads index 1. The Radius dictionary has the
            // same keys as Depth, so the fallback holds for the same keys.
            if (Balance.Current.Craters.TryGetValue(key, out v))
                return v[1];
            return CreatureTerrainDamagePlugin.Radius[key].Value;
        }

        /// <summary>
        /// A remote global, parsed with the invariant culture.
        /// </summary>
        internal static float Num(string setting, float fallback)
        {
            string v;
            float f;
            // The invariant culture makes '0.5' parse the same under every locale. A missing or
            // unparsable value returns the fallback instead of throwing.
            if (Balance.Current.CraterSettings.TryGetValue(setting, out v)
                && float.TryParse(v, System.Globalization.NumberStyles.Float,
                                  System.Globalization.CultureInfo.InvariantCulture, out f))
                return f;
            return fallback;
        }

        /// <summary>A remote boolean; anything but "true" reads as off, since these are all switches.</summary>
        internal static bool Flag(string setting, bool fallback)
        {
            string v;
            // The comparison is exact and case-sensitive, so 'True' or '1' reads as false. Only a
            // setting that is absent uses the fallback.
            if (Balance.Current.CraterSettings.TryGetValue(setting, out v))
                return v == "true";
            return fallback;
        }
    }
}
