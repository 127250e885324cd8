/*
 * Reads a line-based settings text into a new Balance in one pass. A '#' starts a comment, a line
 * wrapped in brackets sets the current section, and any other line is a key with an optional '='
 * value, handled by the branch for its section. Each branch checks the value's form and range,
 * then writes it into a field or collection of the Balance, or as raw text into the shared Extra
 * store. Any exception a line raises is caught and becomes a Problems entry naming that line, so
 * one bad line never stops the rest. For most single settings a later line overwrites an earlier
 * one, while some list settings add to what earlier lines built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PrireTo
{
    internal partial class Balance
    {
        /// <summary>
        /// Returns the filled Balance even when lines fail, and it does not throw for bad content;
        /// callers learn about bad lines only from Problems. A null text is treated as empty, which
        /// gives a Balance with no settings and no problems. Source is only stored here and plays
        /// no part in parsing.
        /// </summary>
        public static Balance Parse(string text, string source)
        {
            Balance balance = new Balance();
            balance.Text = text ?? "";
            balance.Source = source;

            // Holds the current section name in lowercase. It keeps its value from line to line
            // until the next header, and it starts empty, so lines before any header match none of
            // the named section branches below.
            string section = "";
            // Splitting on '\n' alone leaves a trailing '\r' on text with Windows line endings.
            // The Trim below removes it, so both kinds of line ending parse the same way.
            string[] lines = balance.Text.Split('\n');
            for (int index = 0; index < lines.Length; index++)
            {
                string line = lines[index];
                // A '#' cuts the line wherever it appears, even inside a value, so no value can
                // contain that character. For example 'radius = 8 # wide' is read as 'radius = 8'.
                int commentAt = line.IndexOf('#');
                if (commentAt >= 0)
                {
                    line = line.Substring(0, commentAt);
                }

                line = line.Trim();
                // Blank and comment-only lines are skipped silently and never reported. The index
                // still advances past them, so reported line numbers match the line numbers of the
                // text.
                if (line.Length == 0)
                {
                    continue;
                }

                // Only a whole line wrapped in brackets counts as a header. '[ Torch ]' sets the
                // section to 'torch', a line such as '[a]b' falls through and is read as a key,
                // and '[]' gives the empty section name.
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim().ToLowerInvariant();
                    continue;
                }

                // Only the first '=' splits the line, so 'a = b = c' gives key 'a' and value 'b =
                // c'. A line with no '=' uses the whole line as the key and leaves value null;
                // key-only sections such as hidden_pieces require that, and most other branches
                // reject a null value or read it as empty.
                string key = line;
                string value = null;
                int equalsAt = line.IndexOf('=');
                if (equalsAt >= 0)
                {
                    key = line.Substring(0, equalsAt).Trim();
                    value = line.Substring(equalsAt + 1).Trim();
                }

                // The try wraps a single line. Every throw below ends only that line, whether it
                // is an explicit FormatException or an exception from a helper, long parsing or
                // Enum.Parse.
                try
                {
                    // ExtraSections is checked before any named section, so a section listed there
                    // stores every key as raw text and never reaches a branch below. Each bucket
                    // compares keys without regard to case, a repeated key keeps its last value,
                    // and a key with no '=' stores an empty string.
                    if (Array.IndexOf(ExtraSections, section) >= 0)
                    {
                        Dictionary<string, string> bucket;
                        if (!balance.Extra.TryGetValue(section, out bucket))
                        {
                            bucket = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            balance.Extra[section] = bucket;
                        }

                        bucket[key] = (value ?? "").Trim();
                    }
                    else if (section == "anchor")
                    {
                        // Anchor keys are matched without regard to case. blunt, pierce and
                        // pickaxe each fill a base value and a per-level value through Pair.
                        // HasAnchorStats is set only after Pair returns, so a value Pair throws on
                        // does not set the flag.
                        string anchorKey = key.ToLowerInvariant();
                        if (anchorKey == "blunt")
                        {
                            Pair(value, out balance.Blunt, out balance.BluntPerLevel);
                            balance.HasAnchorStats = true;
                        }
                        else if (anchorKey == "pierce")
                        {
                            Pair(value, out balance.Pierce, out balance.PiercePerLevel);
                            balance.HasAnchorStats = true;
                        }
                        else if (anchorKey == "pickaxe")
                        {
                            Pair(value, out balance.Pickaxe, out balance.PickaxePerLevel);
                            balance.HasAnchorStats = true;
                        }
                        else if (anchorKey == "recipe")
                        {
                            // The recipe value goes through Reqs, the same helper the cost section
                            // uses. The result replaces any recipe set by an earlier anchor line.
                            balance.AnchorRecipe = Reqs(value);
                        }
                        else
                        {
                            // Any other anchor key is refused, so a misspelt key is reported
                            // instead of being ignored.
                            throw new FormatException();
                        }
                    }
                    else if (section == "torch" && key.ToLowerInvariant() == "radius")
                    {
                        // Each torch key is tested together with the section in its own else-if.
                        // An unrecognised torch key therefore passes all of them and reaches the
                        // final else, where it is reported like an unknown section.
                        balance.TorchRadius = Num(value);
                    }
                    else if (section == "torch" && key.ToLowerInvariant() == "small_radius")
                    {
                        balance.SmallRadius = Num(value);
                    }
                    else if (section == "torch" && key.ToLowerInvariant() == "held_summer_heat")
                    {
                        balance.HeldSummerHeat = Num(value);
                    }
                    else if (section == "light")
                    {
                        // A light value reads 'range R' or 'range R intensity I', and the words
                        // may be in any case. For example 'Lamp = range 12 intensity 1.5' stores
                        // 12 and 1.5 under 'Lamp'. A null value becomes an empty token list, which
                        // the count test rejects.
                        string[] tokens = Split(value ?? "");
                        if ((tokens.Length != 2 && tokens.Length != 4) ||
                            tokens[0].ToLowerInvariant() != "range")
                        {
                            throw new FormatException();
                        }

                        float range = Num(tokens[1]);
                        // The range must be above 0 and at most 100, so 0 is rejected and 100 is
                        // accepted.
                        if (range <= 0f || range > 100f)
                        {
                            throw new FormatException();
                        }

                        // The value -1 means no intensity was given. Valid intensities are above
                        // 0, so the test before storing can tell the two cases apart.
                        float intensity = -1f;
                        if (tokens.Length == 4)
                        {
                            if (tokens[2].ToLowerInvariant() != "intensity")
                            {
                                throw new FormatException();
                            }

                            intensity = Num(tokens[3]);
                            // The intensity must be above 0 and at most 10. The word before it
                            // must be 'intensity', so 'range 12 power 2' is rejected.
                            if (intensity <= 0f || intensity > 10f)
                            {
                                throw new FormatException();
                            }
                        }

                        // Light keys keep the case they were written in. A line without an
                        // intensity leaves in place any intensity an earlier line stored for the
                        // same key, because nothing here removes it.
                        balance.LightRange[key] = range;
                        if (intensity > 0f)
                        {
                            balance.LightIntensity[key] = intensity;
                        }
                    }
                    else if (section == "smoke")
                    {
                        if (key.ToLowerInvariant() == "torch_sound")
                        {
                            float volume = Num(value);
                            // torch_sound accepts 0 to 2 inclusive, so a value of 0 is allowed.
                            if (volume < 0f || volume > 2f)
                            {
                                throw new FormatException();
                            }

                            balance.TorchSoundVolume = volume;
                        }
                        else if (key.ToLowerInvariant() == "fire_smoke")
                        {
                            float fireSmoke = Num(value);
                            // fire_smoke has a lower bound of 0.1, unlike torch_sound, so 0 is
                            // rejected here.
                            if (fireSmoke < 0.1f || fireSmoke > 2f)
                            {
                                throw new FormatException();
                            }

                            balance.FireSmoke = fireSmoke;
                        }
                        else if (key.ToLowerInvariant() == "torch_puff_seconds")
                        {
                            float puff = Num(value);
                            // The torch puff interval must lie between 0.5 and 60.
                            if (puff < 0.5f || puff > 60f)
                            {
                                throw new FormatException();
                            }

                            balance.TorchSmokeInterval = puff;
                        }
                        else
                        {
                            // Any other smoke key names an entry. 'none' maps it to an empty name
                            // with point 'none'. 'twin Name' or 'twin Name point' maps it to Name
                            // and a point of fire, top or light, with fire used when the point is
                            // left out. For example 'Brazier = twin Pot top' stores ('Pot',
                            // 'top').
                            string[] tokens = Split(value ?? "");
                            if (tokens.Length == 1 && tokens[0].ToLowerInvariant() == "none")
                            {
                                balance.Smoke[key] = new KeyValuePair<string, string>("", "none");
                            }
                            else
                            {
                                if (tokens.Length < 2 || tokens.Length > 3 ||
                                    tokens[0].ToLowerInvariant() != "twin")
                                {
                                    throw new FormatException();
                                }

                                // The point word is lowercased and checked against three choices.
                                // The name token keeps its written case.
                                string point = tokens.Length == 3 ? tokens[2].ToLowerInvariant() : "fire";
                                if (point != "fire" && point != "top" && point != "light")
                                {
                                    throw new FormatException();
                                }

                                balance.Smoke[key] = new KeyValuePair<string, string>(
                                    tokens[1],
                                    point);
                            }
                        }
                    }
                    else if (section == "craters")
                    {
                        string craterKey = key.ToLowerInvariant();
                        // These three crater switches are stored in CraterSettings as the
                        // lowercase text 'true' or 'false', not as booleans, so code reading them
                        // compares strings.
                        if (craterKey == "enabled" || craterKey == "respect_wards" || craterKey == "claim_ownership")
                        {
                            string craterValue = (value ?? "").Trim().ToLowerInvariant();
                            if (craterValue != "true" && craterValue != "false")
                            {
                                throw new FormatException();
                            }

                            balance.CraterSettings[craterKey] = craterValue;
                        }
                        else if (craterKey == "protect_bed_owners")
                        {
                            // Owners are rewritten as plain ids. ' 0012, +34 ,' becomes '12,34',
                            // because each part is parsed as a long and printed back invariantly;
                            // empty parts are dropped and 'none' gives an empty string. One id
                            // that fails to parse rejects the line and leaves the previous value
                            // in place, since the store happens only after the loop.
                            string owners = (value ?? "").Trim();
                            if (owners.ToLowerInvariant() == "none")
                            {
                                owners = "";
                            }

                            List<string> safe = new List<string>();
                            foreach (string part in owners.Split(','))
                            {
                                string owner = part.Trim();
                                if (owner.Length == 0)
                                {
                                    continue;
                                }

                                long playerId;
                                if (!long.TryParse(owner,
                                    NumberStyles.Integer,
                                    CultureInfo.InvariantCulture,
                                    out playerId))
                                {
                                    throw new FormatException();
                                }

                                safe.Add(playerId.ToString(CultureInfo.InvariantCulture));
                            }

                            balance.CraterSettings[craterKey] = string.Join(",", safe.ToArray());
                        }
                        else if (craterKey == "protect_bed_radius")
                        {
                            float radius = Num(value);
                            // The radius must be 0 to 200. It is stored as invariant text, so
                            // '5.50' is kept as '5.5'.
                            if (radius < 0f || radius > 200f)
                            {
                                throw new FormatException();
                            }

                            balance.CraterSettings[craterKey] = radius.ToString(CultureInfo.InvariantCulture);
                        }
                        else if (craterKey == "max_depth" || craterKey == "star_bonus" ||
                                 craterKey == "cooldown" || craterKey == "contact_radius")
                        {
                            // These four numbers share the range 0 to 100 and are stored as
                            // invariant text, like the bed radius.
                            float craterNumber = Num(value);
                            if (craterNumber < 0f || craterNumber > 100f)
                            {
                                throw new FormatException();
                            }

                            balance.CraterSettings[craterKey] = craterNumber.ToString(
                                CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            // Any other crater key is a 'depth radius' pair. For example 'Bomb = 2
                            // 4' stores {2, 4}; depth must be 0 to 10 and radius 0 to 50. These
                            // keys keep their written case, while the named settings above are
                            // stored under lowercase keys.
                            string[] tokens = Split(value ?? "");
                            if (tokens.Length != 2)
                            {
                                throw new FormatException();
                            }

                            float depth = Num(tokens[0]);
                            float radius = Num(tokens[1]);
                            if (depth < 0f || depth > 10f || radius < 0f || radius > 50f)
                            {
                                throw new FormatException();
                            }

                            balance.Craters[key] = new float[] { depth, radius };
                        }
                    }
                    else if (section == "creatures")
                    {
                        string creatureKey = key.ToLowerInvariant();
                        // The value is parsed before the key is checked, so an unknown key and an
                        // unreadable number both end as a problem line.
                        float creatureNumber = Num(value);
                        if (creatureKey == "taming_time")
                        {
                            if (creatureNumber < 0f || creatureNumber > 100000f) throw new FormatException();
                            balance.TamingTime = creatureNumber;
                        }
                        else if (creatureKey == "breeding_limit")
                        {
                            // breeding_limit must be a whole number from 0 to 100. A value such as
                            // 2.5 fails the Math.Floor test before the cast, which would otherwise
                            // cut it to 2.
                            if (creatureNumber < 0f || creatureNumber > 100f ||
                                creatureNumber != Math.Floor(creatureNumber)) throw new FormatException();
                            balance.BreedingLimit = (int)creatureNumber;
                        }
                        else
                        {
                            // Only taming_time and breeding_limit are accepted in this section.
                            throw new FormatException();
                        }
                    }
                    else if (section == "qol")
                    {
                        if (key.ToLowerInvariant() == "ward_radius_players")
                        {
                            // Entries read 'playerId:radius'. For example '123:30, 456:5' maps 123
                            // to 30 and 456 to 5, and each radius must be 1 to 100. A colon at the
                            // start is rejected. Each entry is stored as soon as it is read, so a
                            // bad third entry still leaves the first two in WardRadiusPlayers, and
                            // a later line adds to or overwrites entries instead of replacing the
                            // map.
                            foreach (string part in (value ?? "").Split(','))
                            {
                                string item = part.Trim();
                                if (item.Length == 0 || item.ToLowerInvariant() == "none") continue;
                                int colon = item.IndexOf(':');
                                if (colon <= 0) throw new FormatException();
                                float radius = Num(item.Substring(colon + 1));
                                long playerId;
                                if (!long.TryParse(item.Substring(0, colon).Trim(), NumberStyles.Integer,
                                    CultureInfo.InvariantCulture, out playerId) || radius < 1f || radius > 100f)
                                    throw new FormatException();
                                balance.WardRadiusPlayers[playerId] = radius;
                            }
                        }
                        else if (key.ToLowerInvariant() == "always_known_pieces")
                        {
                            // Names are collected across lines. Empty parts, 'none' and names the
                            // collection already contains are skipped.
                            foreach (string part in (value ?? "").Split(','))
                            {
                                string item = part.Trim();
                                if (item.Length > 0 && item.ToLowerInvariant() != "none" &&
                                    !balance.AlwaysKnownPieces.Contains(item))
                                {
                                    balance.AlwaysKnownPieces.Add(item);
                                }
                            }
                        }
                        else if (key.ToLowerInvariant() == "ward_free_use")
                        {
                            // Names are added without the presence check used for
                            // always_known_pieces. Empty parts and 'none' are skipped.
                            foreach (string part in (value ?? "").Split(','))
                            {
                                string item = part.Trim();
                                if (item.Length > 0 && item.ToLowerInvariant() != "none")
                                    balance.WardFreeUse.Add(item);
                            }
                        }
                        else if (key.ToLowerInvariant() == "pin_dedupe" ||
                                 key.ToLowerInvariant() == "pin_toggles" ||
                                 key.ToLowerInvariant() == "pin_dedupe_range_m")
                        {
                            // pin_dedupe and pin_toggles accept only true or false.
                            // pin_dedupe_range_m must parse as an invariant float from 0 to 20000.
                            // Each one is then stored as its trimmed, lowercased text, so a range
                            // such as '1.50' is kept as written and is not reformatted.
                            string on = (value ?? "").Trim().ToLowerInvariant();
                            if (key.ToLowerInvariant() == "pin_dedupe_range_m")
                            {
                                float range;
                                if (!float.TryParse(on, NumberStyles.Float,
                                        CultureInfo.InvariantCulture, out range) ||
                                    range < 0f || range > 20000f)
                                    throw new FormatException();
                            }
                            else if (on != "true" && on != "false")
                            {
                                throw new FormatException();
                            }

                            // The qol bucket in Extra is created on first use with keys compared
                            // without regard to case. The same get-or-create step is repeated for
                            // quiet_unlock_players and keybinds_page, so all three branches write
                            // into one shared bucket.
                            Dictionary<string, string> qol;
                            if (!balance.Extra.TryGetValue("qol", out qol))
                            {
                                qol = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                                balance.Extra["qol"] = qol;
                            }
                            qol[key.ToLowerInvariant()] = on;
                        }
                        else if (key.ToLowerInvariant() == "quiet_unlock_players")
                        {
                            Dictionary<string, string> qol;
                            if (!balance.Extra.TryGetValue("qol", out qol))
                            {
                                qol = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                                balance.Extra["qol"] = qol;
                            }
                            // quiet_unlock_players is stored as trimmed text with no check on its
                            // content, and its case is kept.
                            qol[key.ToLowerInvariant()] = (value ?? "").Trim();
                        }
                        else if (key.ToLowerInvariant() == "no_skill_drain_minutes")
                        {
                            float minutes = Num(value);
                            // The drain pause is given in minutes, from 0 up to a full day of
                            // 1440.
                            if (minutes < 0f || minutes > 1440f) throw new FormatException();
                            balance.NoSkillDrainMinutes = minutes;
                        }
                        else if (key.ToLowerInvariant() == "ward_radius")
                        {
                            float radius = Num(value);
                            // Zero is allowed, but any other radius must be 1 to 200. For example
                            // 0 and 1 pass, while 0.5 is rejected.
                            if (radius < 0f || radius > 200f || (radius > 0f && radius < 1f))
                                throw new FormatException();
                            balance.WardRadius = radius;
                        }
                        else if (key.ToLowerInvariant() == "harvest_radius_m")
                        {
                            float radius = Num(value);
                            // The harvest radius must lie between 0.5 and 5 metres, as the key
                            // name states.
                            if (radius < 0.5f || radius > 5f) throw new FormatException();
                            balance.HarvestRadiusMeters = radius;
                        }
                        else
                        {
                            // Every remaining qol key is a switch, and its value is checked before
                            // its key. So 'unknown_key = true' passes this test and is rejected at
                            // the end, while 'auto_repair = yes' is rejected here. Both end as a
                            // problem line.
                            string enabled = (value ?? "").Trim().ToLowerInvariant();
                            if (enabled != "true" && enabled != "false")
                            {
                                throw new FormatException();
                            }

                            bool isEnabled = enabled == "true";
                            // Each recognised switch sets its own field. The key is lowercased for
                            // each comparison, so matching ignores case.
                            if (key.ToLowerInvariant() == "auto_repair")
                            {
                                balance.AutoRepair = isEnabled;
                            }
                            else if (key.ToLowerInvariant() == "chest_names")
                            {
                                balance.ChestNames = isEnabled;
                            }
                            else if (key.ToLowerInvariant() == "torch_rain_out")
                            {
                                balance.TorchRainOut = isEnabled;
                            }
                            else if (key.ToLowerInvariant() == "share_map_pins")
                            {
                                balance.ShareMapPins = isEnabled;
                            }
                            else if (key.ToLowerInvariant() == "chest_name_needs_tool")
                            {
                                balance.ChestNameNeedsTool = isEnabled;
                            }
                            else if (key.ToLowerInvariant() == "building_health")
                            {
                                balance.BuildingHealth = isEnabled;
                            }
                            else if (key.ToLowerInvariant() == "right_click_split")
                            {
                                // accepted, but has no effect
                            }
                            else if (key.ToLowerInvariant() == "snow_sweep")
                            {
                                balance.SnowSweep = isEnabled;
                            }
                            else if (key.ToLowerInvariant() == "snow_fresh_clean")
                            {
                                balance.SnowFreshClean = isEnabled;
                            }
                            else if (key.ToLowerInvariant() == "build_search_by_mod")
                            {
                                balance.BuildSearchByMod = isEnabled;
                            }
                            else if (key.ToLowerInvariant() == "octagon_roofs")
                            {
                                balance.OctagonRoofs = isEnabled;
                            }
                            else if (key.ToLowerInvariant() == "longhouse_pieces")
                            {
                                balance.LonghousePieces = isEnabled;
                            }
                            else if (key.ToLowerInvariant() == "arch_pieces")
                            {
                                balance.ArchPieces = isEnabled;
                            }
                            else if (key.ToLowerInvariant() == "harvest_radius")
                            {
                                balance.HarvestRadius = isEnabled;
                            }
                            else if (key.ToLowerInvariant() == "ward_locks_doors")
                            {
                                balance.WardLocksDoors = isEnabled;
                            }
                            else if (key.ToLowerInvariant() == "ward_protects_terrain")
                            {
                                balance.WardProtectsTerrain = isEnabled;
                            }
                            else if (key.ToLowerInvariant() == "no_fly")
                            {
                                balance.NoFly = isEnabled;
                            }
                            else if (key.ToLowerInvariant() == "vanilla_recipes")
                            {
                                balance.VanillaRecipes = isEnabled;
                            }
                            else if (key.ToLowerInvariant() == "kingdom_ale_drunk")
                            {
                                balance.KingdomAleDrunk = isEnabled;
                            }
                            else if (key.ToLowerInvariant() == "fun_drinks")
                            {
                                balance.FunDrinks = isEnabled;
                            }
                            else if (key.ToLowerInvariant() == "keybinds_page")
                            {
                                // keybinds_page goes into the same qol text bucket as the pin
                                // switches, stored as 'true' or 'false' text.
                                Dictionary<string, string> keepers;
                                if (!balance.Extra.TryGetValue("qol", out keepers))
                                {
                                    keepers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                                    balance.Extra["qol"] = keepers;
                                }
                                keepers[key.ToLowerInvariant()] = enabled;
                            }
                            else
                            {
                                // An unknown qol key whose value is a valid true or false is
                                // rejected here.
                                throw new FormatException();
                            }
                        }
                    }
                    else if (section == "winter")
                    {
                        // Only 'enabled' is read as a switch. Every other winter key is first
                        // parsed as a number and then matched, so an unknown key is rejected only
                        // after its number parses.
                        string winterKey = key.ToLowerInvariant();
                        if (winterKey == "enabled")
                        {
                            string winterValue = (value ?? "").Trim().ToLowerInvariant();
                            if (winterValue != "true" && winterValue != "false")
                            {
                                throw new FormatException();
                            }

                            balance.WinterFreeze = winterValue == "true";
                        }
                        else
                        {
                            float winterNumber = Num(value);
                            if (winterKey == "start_day")
                            {
                                // Start and end days must be whole numbers from 1 to 365. No check
                                // links the two, so a start of 300 and an end of 60 are both
                                // accepted as written.
                                if (winterNumber < 1f || winterNumber > 365f ||
                                    winterNumber != Math.Floor(winterNumber))
                                {
                                    throw new FormatException();
                                }
                                balance.WinterStartDay = (int)winterNumber;
                            }
                            else if (winterKey == "end_day")
                            {
                                if (winterNumber < 1f || winterNumber > 365f ||
                                    winterNumber != Math.Floor(winterNumber))
                                {
                                    throw new FormatException();
                                }
                                balance.WinterEndDay = (int)winterNumber;
                            }
                            else if (winterKey == "cold_seconds")
                            {
                                // The cold time and the two grace times below share the range of 0
                                // to 3600 seconds.
                                if (winterNumber < 0f || winterNumber > 3600f) throw new FormatException();
                                balance.WinterColdSeconds = winterNumber;
                            }
                            else if (winterKey == "cold_grace_seconds")
                            {
                                if (winterNumber < 0f || winterNumber > 3600f) throw new FormatException();
                                balance.WinterColdGrace = winterNumber;
                            }
                            else if (winterKey == "freeze_grace_seconds")
                            {
                                if (winterNumber < 0f || winterNumber > 3600f) throw new FormatException();
                                balance.WinterFreezeGrace = winterNumber;
                            }
                            else if (winterKey == "rested_grace_multiplier")
                            {
                                // The rested multiplier must be at least 1 and at most 10.
                                if (winterNumber < 1f || winterNumber > 10f) throw new FormatException();
                                balance.WinterRestedGraceMultiplier = winterNumber;
                            }
                            else if (winterKey == "night_minutes")
                            {
                                // The night length must be 0 to 120 minutes.
                                if (winterNumber < 0f || winterNumber > 120f) throw new FormatException();
                                balance.WinterNightMinutes = winterNumber;
                            }
                            else
                            {
                                // Any other winter key is refused after its value has already
                                // parsed as a number.
                                throw new FormatException();
                            }
                        }
                    }
                    else if (section == "mod_settings")
                    {
                        // mod|section|setting = value; the value is kept verbatim.
                        string[] parts = key.Split('|');
                        // The key must have exactly three parts separated by '|', and the line
                        // must have an '='. An empty value after '=' is still kept as an empty
                        // string.
                        if (parts.Length != 3 || value == null) throw new FormatException();
                        string modName = parts[0].Trim();
                        string configSection = parts[1].Trim();
                        string settingName = parts[2].Trim();
                        if (modName.Length == 0 || configSection.Length == 0 || settingName.Length == 0)
                            throw new FormatException();
                        // Each line adds a new four-part entry. Writing the same mod, section and
                        // setting twice therefore gives two entries rather than replacing the
                        // first.
                        balance.ModSettings.Add(new string[] { modName, configSection, settingName, value });
                    }
                    else if (section == "stations")
                    {
                        string stationKey = key.ToLowerInvariant();
                        // The range is checked before the key, so both station settings share the
                        // bounds of 0.1 to 10.
                        float stationRange = Num(value);
                        if (stationRange < 0.1f || stationRange > 10f)
                        {
                            throw new FormatException();
                        }

                        if (stationKey == "build_range")
                        {
                            balance.StationBuildRange = stationRange;
                        }
                        else if (stationKey == "upgrade_distance")
                        {
                            balance.StationUpgradeDistance = stationRange;
                        }
                        else
                        {
                            throw new FormatException();
                        }
                    }
                    else if (section == "crops")
                    {
                        string cropKey = key.ToLowerInvariant();
                        if (cropKey == "winter_berry_speed")
                        {
                            float speed = Num(value);
                            // The winter berry speed may be 0, which the other-season scale below
                            // does not allow.
                            if (speed < 0f || speed > 10f)
                            {
                                throw new FormatException();
                            }

                            balance.WinterBerrySpeed = speed;
                        }
                        else if (cropKey == "berry_other_seasons_scale")
                        {
                            float scale = Num(value);
                            // The scale for other seasons has a lower bound of 0.1, so 0 is
                            // refused here.
                            if (scale < 0.1f || scale > 10f)
                            {
                                throw new FormatException();
                            }

                            balance.BerryOtherSeasonScale = scale;
                        }
                        else if (cropKey == "off_crop_speed")
                        {
                            float speed = Num(value);
                            if (speed < 0f || speed > 10f)
                            {
                                throw new FormatException();
                            }

                            balance.CropOffSpeed = speed;
                        }
                        else if (cropKey == "winter_warm_season")
                        {
                            // The season is matched in lowercase but stored as written, so
                            // 'Summer' is stored as 'Summer'. 'none' in any case is stored as an
                            // empty string.
                            string season = (value ?? "").Trim();
                            string[] seasons = new string[] { "spring", "summer", "fall", "winter",
                                                              "none" };
                            if (Array.IndexOf(seasons, season.ToLowerInvariant()) < 0)
                            {
                                throw new FormatException();
                            }

                            balance.CropWinterWarmSeason = season.ToLowerInvariant() == "none"
                                ? "" : season;
                        }
                        else if (cropKey == "greenhouse_pieces")
                        {
                            // The list is cleared first, so the last greenhouse_pieces line wins.
                            // winter_berry_bushes below has no such clear and adds to the list
                            // across lines.
                            balance.CropGreenhousePieces.Clear();
                            foreach (string part in (value ?? "").Split(','))
                            {
                                string item = part.Trim();
                                if (item.Length > 0 && item.ToLowerInvariant() != "none")
                                {
                                    balance.CropGreenhousePieces.Add(item);
                                }
                            }
                        }
                        else if (cropKey == "winter_berry_bushes")
                        {
                            foreach (string part in (value ?? "").Split(','))
                            {
                                string item = part.Trim();
                                if (item.Length > 0 && item.ToLowerInvariant() != "none")
                                {
                                    balance.WinterBerryBushes.Add(item);
                                }
                            }
                        }
                        else if (cropKey.StartsWith("biome_"))
                        {
                            // The biome is cut from the lowercased key and must be one of the nine
                            // listed names. For example 'Biome_Plains = 1.5' sets
                            // CropBiomeSpeed['plains'] to 1.5, and the multiplier must be 0 to 5.
                            string biome = cropKey.Substring("biome_".Length).Trim().ToLowerInvariant();
                            string[] known = new string[] { "meadows", "swamp", "mountain",
                                                            "blackforest", "plains", "ashlands",
                                                            "deepnorth", "ocean", "mistlands" };
                            if (Array.IndexOf(known, biome) < 0)
                            {
                                throw new FormatException();
                            }

                            float multiplier = Num(value);
                            if (multiplier < 0f || multiplier > 5f)
                            {
                                throw new FormatException();
                            }

                            balance.CropBiomeSpeed[biome] = multiplier;
                        }
                        else if (cropKey == "no_ashlands_crops")
                        {
                            // no_ashlands_crops accepts only true or false, in any case.
                            string on = (value ?? "").Trim().ToLowerInvariant();
                            if (on != "true" && on != "false")
                            {
                                throw new FormatException();
                            }

                            balance.CropNoAshlands = on == "true";
                        }
                        else if (cropKey == "timer_in_days")
                        {
                            // timer_in_days accepts only true or false, in any case.
                            string on = (value ?? "").Trim().ToLowerInvariant();
                            if (on != "true" && on != "false")
                            {
                                throw new FormatException();
                            }

                            balance.TimerInDays = on == "true";
                        }
                        else if (cropKey == "rain_growth_multiplier")
                        {
                            float rainMultiplier = Num(value);
                            // Rain can only raise growth: the multiplier must be 1 to 5.
                            if (rainMultiplier < 1f || rainMultiplier > 5f)
                            {
                                throw new FormatException();
                            }

                            balance.RainGrowthMultiplier = rainMultiplier;
                        }
                        else if (cropKey == "vanilla_growth_speed")
                        {
                            float speed = Num(value);
                            // The vanilla growth speed must be 0.1 to 10.
                            if (speed < 0.1f || speed > 10f)
                            {
                                throw new FormatException();
                            }

                            balance.CropVanillaGrowthSpeed = speed;
                        }
                        else if (cropKey == "vanilla_growth_players")
                        {
                            // Ids must be nonzero longs. A bad id sets the flag and the loop goes
                            // on, so every good id on the line is added before the line is
                            // reported; for example '5, x, 7' adds 5 and 7 and then records a
                            // problem. Repeated ids and ids already present are skipped, and an
                            // empty value or 'none' adds nothing.
                            string players = (value ?? "").Trim();
                            bool bad = false;
                            if (players.Length > 0 && players.ToLowerInvariant() != "none")
                            {
                                foreach (string part in players.Split(','))
                                {
                                    string item = part.Trim();
                                    if (item.Length == 0) continue;
                                    long playerId;
                                    if (!long.TryParse(item, NumberStyles.Integer,
                                                      CultureInfo.InvariantCulture, out playerId) ||
                                        playerId == 0L)
                                    {
                                        bad = true;
                                        continue;
                                    }
                                    if (!balance.CropVanillaGrowth.Contains(playerId))
                                    {
                                        balance.CropVanillaGrowth.Add(playerId);
                                    }
                                }
                            }
                            if (bad)
                            {
                                throw new FormatException();
                            }
                        }
                        else
                        {
                            // Any crops key not listed above, including 'biome_' keys handled
                            // earlier only when the biome name is known, ends here or in the biome
                            // check.
                            throw new FormatException();
                        }
                    }
                    else if (section == "snow")
                    {
                        // 'curve' is the only snow switch. Every other snow key is read as a
                        // number first and then matched.
                        string snowKey = key.ToLowerInvariant();
                        if (snowKey == "curve")
                        {
                            string onSwitch = (value ?? "").Trim().ToLowerInvariant();
                            if (onSwitch != "true" && onSwitch != "false")
                            {
                                throw new FormatException();
                            }
                            balance.SnowCurve = onSwitch == "true";
                        }
                        else
                        {
                            float snowDay = Num(value);
                            if (snowKey == "start_ceiling")
                            {
                                // start_ceiling is a fraction from 0 to 1, unlike the day keys
                                // below.
                                if (snowDay < 0f || snowDay > 1f)
                                {
                                    throw new FormatException();
                                }
                                balance.SnowStartCeiling = snowDay;
                            }
                            else
                            {
                                // peak_from, peak_to and bare_on must be whole days from 1 to 365.
                                // The range test runs before the key is matched, so an unknown key
                                // with value 400 fails here and an unknown key with value 10 fails
                                // at the end.
                                if (snowDay < 1f || snowDay > 365f ||
                                    snowDay != Math.Floor(snowDay))
                                {
                                    throw new FormatException();
                                }
                                if (snowKey == "peak_from")
                                {
                                    balance.SnowPeakFrom = (int)snowDay;
                                }
                                else if (snowKey == "peak_to")
                                {
                                    balance.SnowPeakTo = (int)snowDay;
                                }
                                else if (snowKey == "bare_on")
                                {
                                    balance.SnowBareOn = (int)snowDay;
                                }
                                else
                                {
                                    throw new FormatException();
                                }
                            }
                        }
                    }
                    else if (section == "dualmastery")
                    {
                        string dmKey = key.ToLowerInvariant();
                        // The value is parsed before the key is matched. max_tail_speed must be 1
                        // to 4 and chain_after_hit 0 to 2.
                        float dmValue = Num(value);
                        if (dmKey == "max_tail_speed")
                        {
                            if (dmValue < 1f || dmValue > 4f) throw new FormatException();
                            balance.DmMaxTailSpeed = dmValue;
                        }
                        else if (dmKey == "chain_after_hit")
                        {
                            if (dmValue < 0f || dmValue > 2f) throw new FormatException();
                            balance.DmChainAfterHit = dmValue;
                        }
                        else
                        {
                            // The three combo values and special share the range 0.3 to 5. The
                            // range is checked before the key, so an unknown key with an in-range
                            // value is refused only at the end.
                            if (dmValue < 0.3f || dmValue > 5f) throw new FormatException();
                            if (dmKey == "combo_1") { balance.DmComboA = dmValue; }
                            else if (dmKey == "combo_2") { balance.DmComboB = dmValue; }
                            else if (dmKey == "combo_3") { balance.DmComboC = dmValue; }
                            else if (dmKey == "special") { balance.DmSpecial = dmValue; }
                            else { throw new FormatException(); }
                        }
                    }
                    else if (section == "terrain" && key.ToLowerInvariant() == "seam_fix")
                    {
                        // seam_fix accepts a wider set of words than the other switches: true, 1,
                        // yes and on, or false, 0, no and off, in any case.
                        string onSwitch = (value ?? "").Trim().ToLowerInvariant();
                        if (onSwitch == "true" || onSwitch == "1" ||
                            onSwitch == "yes" || onSwitch == "on")
                        {
                            balance.SeamFix = true;
                        }
                        else if (onSwitch == "false" || onSwitch == "0" ||
                                 onSwitch == "no" || onSwitch == "off")
                        {
                            balance.SeamFix = false;
                        }
                        else
                        {
                            throw new FormatException();
                        }
                    }
                    else if (section == "terrain" &&
                             (key.ToLowerInvariant() == "atm16_double_offset_fix" ||
                              key.ToLowerInvariant() == "sharpness_session_only"))
                    {
                        // These two terrain switches are kept as 'true' or 'false' text in
                        // Extra['terrain']. Both this branch and seam_fix come before the general
                        // terrain branch, so the numeric parse there never sees them.
                        string onSwitch = (value ?? "").Trim().ToLowerInvariant();
                        if (onSwitch != "true" && onSwitch != "false") throw new FormatException();
                        Dictionary<string, string> bucket;
                        if (!balance.Extra.TryGetValue("terrain", out bucket))
                        {
                            bucket = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            balance.Extra["terrain"] = bucket;
                        }

                        bucket[key.ToLowerInvariant()] = onSwitch;
                    }
                    else if (section == "terrain")
                    {
                        string terrainKey = key.ToLowerInvariant();
                        // Every other terrain key is parsed as a number first. ground_health must
                        // be 0 to 1000, dig_depth 1 to 50, max_dig 0.1 to 10 and crater_wall_band
                        // 0 to 20.
                        float terrainValue = Num(value);
                        if (terrainKey == "ground_health")
                        {
                            if (terrainValue < 0f || terrainValue > 1000f)
                            {
                                throw new FormatException();
                            }

                            balance.GroundHealth = terrainValue;
                        }
                        else if (terrainKey == "dig_depth")
                        {
                            if (terrainValue < 1f || terrainValue > 50f)
                            {
                                throw new FormatException();
                            }

                            balance.DigDepth = terrainValue;
                        }
                        else if (terrainKey == "max_dig")
                        {
                            if (terrainValue < 0.1f || terrainValue > 10f)
                            {
                                throw new FormatException();
                            }

                            balance.MaxDig = terrainValue;
                        }
                        else if (terrainKey == "crater_wall_band")
                        {
                            if (terrainValue < 0f || terrainValue > 20f)
                            {
                                throw new FormatException();
                            }

                            balance.CraterWallBand = terrainValue;
                        }
                        else if (terrainKey.StartsWith("hardness."))
                        {
                            // The prefix is matched on the lowercased key, but the name is cut
                            // from the written key. So 'Hardness.Stone = 2' stores
                            // Hardness['Stone'] = 2. A hardness of 0 is rejected and the cap is
                            // 10.
                            if (terrainValue <= 0f || terrainValue > 10f)
                            {
                                throw new FormatException();
                            }

                            balance.Hardness[key.Substring("hardness.".Length)] = terrainValue;
                        }
                        else
                        {
                            throw new FormatException();
                        }
                    }
                    else if (section == "mining" && key.ToLowerInvariant() == "dig_stone_per_swing")
                    {
                        // The named mining keys must stay ahead of the catch-all mining branch
                        // below, which would otherwise read them as drop tables.
                        // dig_stone_per_swing must be 0 to 10.
                        float stoneWeight = Num(value);
                        if (stoneWeight < 0f || stoneWeight > 10f)
                        {
                            throw new FormatException();
                        }

                        balance.DigStonePerSwing = stoneWeight;
                    }
                    else if (section == "mining" &&
                             key.ToLowerInvariant() == "stone_per_metre_bonus")
                    {
                        float stonePerMetre = Num(value);
                        // The bonus per metre must be 0 to 2.
                        if (stonePerMetre < 0f || stonePerMetre > 2f)
                        {
                            throw new FormatException();
                        }

                        balance.StonePerMetreBonus = stonePerMetre;
                    }
                    else if (section == "mining" && key.ToLowerInvariant() == "vein_radius")
                    {
                        float veinRadius = Num(value);
                        // The vein radius must be 0 to 100.
                        if (veinRadius < 0f || veinRadius > 100f)
                        {
                            throw new FormatException();
                        }

                        balance.VeinRadius = veinRadius;
                    }
                    else if (section == "mining" &&
                             key.ToLowerInvariant() == "vein_multiplier")
                    {
                        float veinMultiplier = Num(value);
                        // The vein multiplier must be at least 1, so it never lowers the yield
                        // below the base amount; the cap is 10.
                        if (veinMultiplier < 1f || veinMultiplier > 10f)
                        {
                            throw new FormatException();
                        }

                        balance.VeinMultiplier = veinMultiplier;
                    }
                    else if (section == "mining" &&
                             key.ToLowerInvariant() == "distance_min_multiplier")
                    {
                        float distanceMin = Num(value);
                        // Each distance multiplier must be 0 to 10. No check links min and max, so
                        // a min above the max is accepted as written.
                        if (distanceMin < 0f || distanceMin > 10f)
                        {
                            throw new FormatException();
                        }

                        balance.DistanceMinMultiplier = distanceMin;
                    }
                    else if (section == "mining" &&
                             key.ToLowerInvariant() == "distance_max_multiplier")
                    {
                        float distanceMax = Num(value);
                        if (distanceMax < 0f || distanceMax > 10f)
                        {
                            throw new FormatException();
                        }

                        balance.DistanceMaxMultiplier = distanceMax;
                    }
                    else if (section == "mining")
                    {
                        // Any other mining key is a drop table, built by Drops from the value. It
                        // is stored under the key as written and replaces any earlier line for
                        // that key.
                        balance.Mining[key] = Drops(value);
                    }
                    else if (section == "cost")
                    {
                        // Each cost key holds the list Reqs builds from the value. A later line
                        // for the same key replaces it.
                        balance.Costs[key] = Reqs(value);
                    }
                    else if (section == "health")
                    {
                        float health = Num(value);
                        // Health must be above 0 and at most 100000, so a piece cannot be set to
                        // zero health.
                        if (health <= 0f || health > 100000f)
                        {
                            throw new FormatException();
                        }

                        balance.Health[key] = health;
                    }
                    else if (section == "stone_support")
                    {
                        // Only the key is used and any value is ignored, so both 'Beam' and 'Beam
                        // = x' add 'Beam'.
                        balance.StoneSupport.Add(key);
                    }
                    else if (section == "hidden_pieces")
                    {
                        // Only bare names are accepted. 'Piece' is added, while 'Piece = 1' or '=
                        // x' is rejected.
                        if (value != null || key.Length == 0) throw new FormatException();
                        balance.HiddenPieces.Add(key);
                    }
                    else if (section == "unlock_after")
                    {
                        string prereq = (value ?? "").Trim();
                        // Both sides must be single words. The key may not contain a space or tab,
                        // and the prerequisite may not contain a space, tab or comma, so each key
                        // has one prerequisite. The prerequisite is lowercased and the key kept as
                        // written: 'Forge = Workbench' maps 'Forge' to 'workbench'.
                        if (key.Length == 0 || prereq.Length == 0 ||
                            key.IndexOfAny(new char[] { ' ', '\t' }) >= 0 ||
                            prereq.IndexOfAny(new char[] { ' ', '\t', ',' }) >= 0)
                        {
                            throw new FormatException();
                        }
                        balance.UnlockAfter[key] = prereq.ToLowerInvariant();
                    }
                    else if (section == "support")
                    {
                        string materialName = (value ?? "").Trim();
                        // A leading digit is refused because Enum.Parse also accepts numeric text.
                        // IsDefined then rejects what parses but names no single member, such as
                        // '-1' or a comma-joined list whose combined value is not itself a member.
                        // Matching ignores case, and the enum member is stored, not the text.
                        if (materialName.Length == 0 || char.IsDigit(materialName[0]))
                        {
                            throw new FormatException();
                        }

                        WearNTear.MaterialType material = (WearNTear.MaterialType)Enum.Parse(
                            typeof(WearNTear.MaterialType), materialName, true);
                        if (!Enum.IsDefined(typeof(WearNTear.MaterialType), material))
                        {
                            throw new FormatException();
                        }

                        balance.Support[key] = material;
                    }
                    else if (section == "support_loss")
                    {
                        string losslessName;
                        float lossVertical;
                        float lossHorizontal;
                        // Vanilla must accept the key and supply the default vertical and
                        // horizontal losses. Those defaults act as upper limits, and the entry is
                        // stored under the name Vanilla returns, not the written key.
                        if (!CalvaTec.SupportLoss.Vanilla(key, out losslessName,
                                out lossVertical, out lossHorizontal))
                        {
                            throw new FormatException();
                        }

                        // The value is two name-number pairs in either order, for example
                        // 'vertical_loss 0.05 horizontal_loss 0.04'. A pair whose loss is already
                        // filled is refused, so naming the same loss twice rejects the line.
                        string[] tokens = Split(value ?? "");
                        if (tokens.Length != 4)
                        {
                            throw new FormatException();
                        }

                        float vertical = -1f;
                        float horizontal = -1f;
                        for (int pair = 0; pair < 4; pair += 2)
                        {
                            string lossKey = tokens[pair].ToLowerInvariant();
                            if (lossKey == "vertical_loss" && vertical < 0f)
                            {
                                vertical = Num(tokens[pair + 1]);
                            }
                            else if (lossKey == "horizontal_loss" && horizontal < 0f)
                            {
                                horizontal = Num(tokens[pair + 1]);
                            }
                            else
                            {
                                throw new FormatException();
                            }
                        }

                        // Must be a real loss and no more than the default.
                        if (vertical <= 0f || horizontal <= 0f ||
                            vertical > lossVertical + 0.000001f ||
                            horizontal > lossHorizontal + 0.000001f)
                        {
                            throw new FormatException();
                        }

                        // The entry is stored as {vertical, horizontal}. The 0.000001 tolerance in
                        // the test above lets a value equal to the default pass despite float
                        // rounding: with a default of 0.1, writing 0.1 is accepted and 0.11 is
                        // not.
                        balance.SupportLoss[losslessName] = new float[] { vertical, horizontal };
                    }
                    else if (section == "cleanup")
                    {
                        // Retired section; its lines are only counted.
                        balance.RetiredCleanupLines++;
                    }
                    else if (section == "support_fine_wood")
                    {
                        // Follows the same rule as hidden_pieces: a bare, non-empty name with no
                        // '='.
                        if (value != null || key.Length == 0) throw new FormatException();
                        balance.SupportFineWood.Add(key);
                    }
                    else if (section == "ships")
                    {
                        string shipKey = key.ToLowerInvariant();
                        // The ship light cap must be 0 to 8.
                        if (shipKey == "light_intensity_max")
                        {
                            float lightMax = Num(value);
                            if (lightMax < 0f || lightMax > 8f)
                            {
                                throw new FormatException();
                            }

                            balance.ShipLightMax = lightMax;
                        }
                        else if (shipKey == "lamp_heat")
                        {
                            // lamp_heat must be warm, heat or none, and it is stored as that
                            // lowercase word.
                            string heatValue = (value ?? "").Trim().ToLowerInvariant();
                            if (heatValue != "warm" && heatValue != "heat" && heatValue != "none")
                            {
                                throw new FormatException();
                            }

                            balance.ShipLampHeat = heatValue;
                        }
                        else if (shipKey == "passenger_hud" ||
                                 shipKey == "passenger_zoom" ||
                                 shipKey == "wind_speed_hud")
                        {
                            // The three HUD switches share one check and then set their own
                            // fields.
                            string onOff = (value ?? "").Trim().ToLowerInvariant();
                            if (onOff != "true" && onOff != "false")
                            {
                                throw new FormatException();
                            }

                            if (shipKey == "passenger_hud")
                            {
                                balance.ShipPassengerHud = onOff == "true";
                            }
                            else if (shipKey == "passenger_zoom")
                            {
                                balance.ShipPassengerZoom = onOff == "true";
                            }
                            else
                            {
                                balance.ShipWindSpeedHud = onOff == "true";
                            }
                        }
                        else
                        {
                            // Any ship key not listed above is refused.
                            throw new FormatException();
                        }
                    }
                    else if (section == "comfort")
                    {
                        // The value is a comfort group and a level, such as 'Group 3'. The group
                        // text is stored as written, and the level must be a whole number from 0
                        // to 10.
                        string[] tokens = Split(value ?? "");
                        if (tokens.Length != 2)
                        {
                            throw new FormatException();
                        }

                        // The result is discarded. The call only throws for a name that is not a
                        // ComfortGroup member, ignoring case, which turns the line into a problem.
                        Enum.Parse(typeof(Piece.ComfortGroup), tokens[0], true);
                        float comfortLevel = Num(tokens[1]);
                        if (comfortLevel < 0f || comfortLevel > 10f ||
                            comfortLevel != Math.Floor(comfortLevel))
                        {
                            throw new FormatException();
                        }

                        balance.Comfort[key] =
                            new KeyValuePair<string, int>(tokens[0], (int)comfortLevel);
                    }
                    else if (section == "seasons")
                    {
                        string seasonKey = key.ToLowerInvariant();
                        // exempt_trees_only_online is kept as text in Extra['seasons'] under a
                        // fixed lowercase key, whatever case the line used.
                        if (seasonKey == "exempt_trees_only_online")
                        {
                            string onOff = (value ?? "").Trim().ToLowerInvariant();
                            if (onOff != "true" && onOff != "false")
                            {
                                throw new FormatException();
                            }

                            Dictionary<string, string> bucket;
                            if (!balance.Extra.TryGetValue("seasons", out bucket))
                            {
                                bucket = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                                balance.Extra["seasons"] = bucket;
                            }
                            bucket["exempt_trees_only_online"] = onOff;
                        }
                        else if (seasonKey == "exempt_own_pickables")
                        {
                            string onOff = (value ?? "").Trim().ToLowerInvariant();
                            if (onOff != "true" && onOff != "false")
                            {
                                throw new FormatException();
                            }

                            balance.SeasonExemptOwnPickables = onOff == "true";
                        }
                        else if (seasonKey == "exempt_growth_speed")
                        {
                            // The growth multiplier for exempt players must be 0 to 10.
                            float multiplier = Num(value);
                            if (multiplier < 0f || multiplier > 10f)
                            {
                                throw new FormatException();
                            }

                            balance.SeasonExemptGrowth = multiplier;
                        }
                        else
                        {
                            // exempt_players is the last key this section accepts, so every other
                            // key is refused here.
                            if (seasonKey != "exempt_players")
                            {
                                throw new FormatException();
                            }

                            // This follows the same rules as vanilla_growth_players: nonzero long
                            // ids, repeated ids skipped, and every good id added before a bad one
                            // rejects the line.
                            string players = (value ?? "").Trim();
                            bool bad = false;
                            if (players.Length > 0 && players.ToLowerInvariant() != "none")
                            {
                                foreach (string part in players.Split(','))
                                {
                                    string item = part.Trim();
                                    if (item.Length == 0) continue;
                                    long playerId;
                                    if (!long.TryParse(item, NumberStyles.Integer,
                                                      CultureInfo.InvariantCulture, out playerId) ||
                                        playerId == 0L)
                                    {
                                        bad = true;
                                    }
                                    else if (!balance.SeasonExempt.Contains(playerId))
                                    {
                                        balance.SeasonExempt.Add(playerId);
                                    }
                                }
                            }
                            if (bad)
                            {
                                throw new FormatException();
                            }
                        }
                    }
                    else if (section == "fire")
                    {
                        // A fire value reads 'max M burn B', with the words fixed in position and
                        // matched in any case. For example 'max 10 burn 5000' stores {10, 5000}.
                        // The max must be 1 to 1000 and the burn 100 to 1000000.
                        string[] tokens = Split(value ?? "");
                        if (tokens.Length != 4 || tokens[0].ToLowerInvariant() != "max" ||
                            tokens[2].ToLowerInvariant() != "burn")
                        {
                            throw new FormatException();
                        }

                        float maximum = Num(tokens[1]);
                        float duration = Num(tokens[3]);
                        if (maximum < 1f || maximum > 1000f || duration < 100f ||
                            duration > 1000000f)
                        {
                            throw new FormatException();
                        }

                        balance.Fire[key] = new float[] { maximum, duration };
                    }
                    else if (section == "warmth")
                    {
                        if (key.ToLowerInvariant() == "heat_zone_scale")
                        {
                            // The heat zone scale must lie between 0.25 and 4.
                            float zoneScale = Num(value);
                            if (zoneScale < 0.25f || zoneScale > 4f)
                            {
                                throw new FormatException();
                            }

                            balance.HeatZoneScale = zoneScale;
                        }
                        else
                        {
                            // Any other warmth key takes 'none', stored as ('none', 0), or 'heat
                            // S' or 'warm S' with a strength above 0 and at most 50, stored with
                            // the kind in lowercase. An empty value fits neither form and is
                            // rejected.
                            string[] tokens = Split(value ?? "");
                            string firstToken = tokens.Length > 0 ? tokens[0].ToLowerInvariant() : "";
                            if (firstToken == "none" && tokens.Length == 1)
                            {
                                balance.Warmth[key] = new KeyValuePair<string, float>("none", 0f);
                            }
                            else if ((firstToken == "heat" || firstToken == "warm") &&
                                     tokens.Length == 2)
                            {
                                float zoneStrength = Num(tokens[1]);
                                if (zoneStrength <= 0f || zoneStrength > 50f)
                                {
                                    throw new FormatException();
                                }

                                balance.Warmth[key] = new KeyValuePair<string, float>(
                                    firstToken, zoneStrength);
                            }
                            else
                            {
                                throw new FormatException();
                            }
                        }
                    }
                    else if (section == "fuel_system")
                    {
                        // A fuel value reads 'twin Name max M'. For example 'twin Wood max 20'
                        // stores ('Wood', 20) with the name's case kept, and M must be 1 to 1000.
                        string[] tokens = Split(value ?? "");
                        if (tokens.Length != 4 || tokens[0].ToLowerInvariant() != "twin" ||
                            tokens[2].ToLowerInvariant() != "max")
                        {
                            throw new FormatException();
                        }

                        float maximum = Num(tokens[3]);
                        if (maximum < 1f || maximum > 1000f)
                        {
                            throw new FormatException();
                        }

                        balance.FuelSystem[key] = new KeyValuePair<string, float>(tokens[1], maximum);
                    }
                    else if (section == "durability")
                    {
                        // '200 +50' stores {200, 50} and '200' stores {200, 0}. A leading plus on
                        // the second number is stripped before parsing. The base must be 1 to
                        // 100000 and the per-level value 0 to 100000.
                        string[] tokens = Split(value ?? "");
                        if (tokens.Length < 1 || tokens.Length > 2)
                        {
                            throw new FormatException();
                        }

                        float level0 = Num(tokens[0]);
                        float perLevel = tokens.Length == 2
                            ? Num(tokens[1].TrimStart('+')) : 0f;
                        if (level0 < 1f || level0 > 100000f || perLevel < 0f ||
                            perLevel > 100000f)
                        {
                            throw new FormatException();
                        }

                        balance.Durability[key] = new float[] { level0, perLevel };
                    }
                    else if (section == "name")
                    {
                        // A name line needs a non-empty value. A key without '=' or with nothing
                        // after it is rejected, and the stored name is the trimmed value.
                        if (string.IsNullOrEmpty(value))
                        {
                            throw new FormatException();
                        }

                        balance.Names[key] = value;
                    }
                    else if (section == "lightkeeper")
                    {
                        string lkey = key.ToLowerInvariant();
                        // cover_all_fires, no_area_stack and keep_open_ownership are plain true or
                        // false switches, each checked on its own.
                        if (lkey == "cover_all_fires")
                        {
                            string onText = (value ?? "").Trim().ToLowerInvariant();
                            if (onText != "true" && onText != "false")
                            {
                                throw new FormatException();
                            }

                            balance.LightkeeperCoverAllFires = onText == "true";
                        }
                        else if (lkey == "no_area_stack")
                        {
                            string onText = (value ?? "").Trim().ToLowerInvariant();
                            if (onText != "true" && onText != "false")
                            {
                                throw new FormatException();
                            }

                            balance.LightkeeperNoAreaStack = onText == "true";
                        }
                        else if (lkey == "keep_open_ownership")
                        {
                            string onText = (value ?? "").Trim().ToLowerInvariant();
                            if (onText != "true" && onText != "false")
                            {
                                throw new FormatException();
                            }

                            balance.LightkeeperKeepOwnership = onText == "true";
                        }
                        else if (lkey == "wood_substitutes")
                        {
                            // Substitute names are collected across lines. Empty parts, 'none' and
                            // names already in the list are skipped.
                            foreach (string item in (value ?? "").Split(','))
                            {
                                string itemName = item.Trim();
                                if (itemName.Length > 0 && itemName.ToLowerInvariant() != "none" &&
                                    !balance.LightkeeperWoods.Contains(itemName))
                                {
                                    balance.LightkeeperWoods.Add(itemName);
                                }
                            }
                        }
                        else if (lkey == "wood_fuel_values")
                        {
                            // The map is built fresh and assigned only after every entry passes. A
                            // bad entry leaves the previous map untouched, while a good line
                            // replaces it whole instead of merging. 'A 1, B 0.5' maps A to 1 and B
                            // to 0.5; each value must be 0.05 to 20, and a repeated item keeps its
                            // last value.
                            Dictionary<string, float> values = new Dictionary<string, float>(
                                StringComparer.OrdinalIgnoreCase);
                            foreach (string item in (value ?? "").Split(','))
                            {
                                string entry = item.Trim();
                                if (entry.Length == 0 || entry.ToLowerInvariant() == "none")
                                {
                                    continue;
                                }

                                string[] wordsOfEntry = Split(entry);
                                if (wordsOfEntry.Length != 2)
                                {
                                    throw new FormatException();
                                }

                                float itemValue = Num(wordsOfEntry[1]);
                                if (itemValue < 0.05f || itemValue > 20f)
                                {
                                    throw new FormatException();
                                }
                                values[wordsOfEntry[0]] = itemValue;
                            }
                            balance.LightkeeperFuelValues = values;
                        }
                        else if (lkey == "tar_torch_fuel")
                        {
                            string onText = (value ?? "").Trim().ToLowerInvariant();
                            if (onText != "true" && onText != "false")
                            {
                                throw new FormatException();
                            }

                            balance.TarTorchFuel = onText == "true";
                        }
                        else if (lkey == "tar_fuel_value")
                        {
                            // The tar fuel value must be 0.1 to 20.
                            float tarValue = Num(value);
                            if (tarValue < 0.1f || tarValue > 20f)
                            {
                                throw new FormatException();
                            }

                            balance.TarFuelValue = tarValue;
                        }
                        else
                        {
                            throw new FormatException();
                        }
                    }
                    else if (section == "seasons_look_only")
                    {
                        string okey = key.ToLowerInvariant();
                        if (okey == "players")
                        {
                            // The existing set is passed to PlayerIds. immersion's exclude_players
                            // below instead passes a new set and then replaces the field with it.
                            PlayerIds(value, balance.SeasonsLookOnlyPlayers);
                        }
                        else if (okey == "keep_breeding_seasons")
                        {
                            string onText = (value ?? "").Trim().ToLowerInvariant();
                            if (onText != "true" && onText != "false")
                            {
                                throw new FormatException();
                            }

                            balance.SeasonsKeepBreeding = onText == "true";
                        }
                        else
                        {
                            throw new FormatException();
                        }
                    }
                    else if (section == "immersion")
                    {
                        string okey = key.ToLowerInvariant();
                        if (okey == "enabled")
                        {
                            string onText = (value ?? "").Trim().ToLowerInvariant();
                            if (onText != "true" && onText != "false")
                            {
                                throw new FormatException();
                            }

                            balance.ImmersionEnabled = onText == "true";
                        }
                        else if (okey == "exclude_players")
                        {
                            HashSet<long> players = new HashSet<long>();
                            PlayerIds(value, players);
                            // The field is replaced only after PlayerIds returns, so an exception
                            // there leaves the previous set in place.
                            balance.ImmersionExcludePlayers = players;
                        }
                        else
                        {
                            throw new FormatException();
                        }
                    }
                    else if (section == "fishnet")
                    {
                        string okey = key.ToLowerInvariant();
                        if (okey == "sec_per_fish")
                        {
                            float spf = Num(value);
                            // The time per fish must be 0 to 86400 seconds, a full day at most.
                            if (spf < 0f || spf > 86400f)
                            {
                                throw new FormatException();
                            }

                            balance.FishnetSecondsPerFish = spf;
                        }
                        else if (okey == "max_fish")
                        {
                            float mx = Num(value);
                            // The cast test requires a whole number: 2.5 becomes 2 after the cast,
                            // which differs from 2.5, so it is rejected. The range is 0 to 1000.
                            if (mx < 0f || mx > 1000f || mx != (float)(int)mx)
                            {
                                throw new FormatException();
                            }

                            balance.FishnetMaxFish = (int)mx;
                        }
                        else if (okey == "catch_up")
                        {
                            string onText = (value ?? "").Trim().ToLowerInvariant();
                            if (onText != "true" && onText != "false")
                            {
                                throw new FormatException();
                            }

                            balance.FishnetCatchUp = onText == "true";
                        }
                        else if (okey == "banned_fish")
                        {
                            // Banned fish are added across lines without a presence check. Empty
                            // parts and 'none' are skipped.
                            foreach (string item in (value ?? "").Split(','))
                            {
                                string fish = item.Trim();
                                if (fish.Length > 0 && fish.ToLowerInvariant() != "none")
                                {
                                    balance.FishnetBannedFish.Add(fish);
                                }
                            }
                        }
                        else
                        {
                            throw new FormatException();
                        }
                    }
                    else if (section == "raid_drops")
                    {
                        // "Item" or "Item:chance", separated by commas or spaces; the
                        // item "all" is kept under the key "all"; chances must lie in 0..1.
                        string loot = (value ?? "").Replace('\t', ' ');
                        // Tabs become spaces, and any space next to a colon is removed repeatedly,
                        // so 'Coins  :  0.5' becomes 'Coins:0.5'. Without this step the split on
                        // spaces below would separate a name from its chance.
                        while (loot.Contains(" :"))
                        {
                            loot = loot.Replace(" :", ":");
                        }
                        while (loot.Contains(": "))
                        {
                            loot = loot.Replace(": ", ":");
                        }

                        string[] entries = loot.Split(new char[] { ',', ' ' },
                            StringSplitOptions.RemoveEmptyEntries);
                        // An empty value is rejected. A value of only 'none' passes this test,
                        // skips its single entry, and stores an empty map.
                        if (entries.Length == 0)
                        {
                            throw new FormatException();
                        }

                        Dictionary<string, float> drops =
                            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
                        foreach (string entry in entries)
                        {
                            string item = entry.Trim();
                            if (item.ToLowerInvariant() == "none")
                            {
                                continue;
                            }

                            string itemName = item;
                            // An item without ':' gets chance 0. For example 'Amber, Coins:0.25'
                            // maps Amber to 0 and Coins to 0.25, and any chance outside 0 to 1 is
                            // rejected.
                            float chance = 0f;
                            int cut = item.IndexOf(':');
                            if (cut >= 0)
                            {
                                itemName = item.Substring(0, cut).Trim();
                                chance = Num(item.Substring(cut + 1));
                                if (chance < 0f || chance > 1f)
                                {
                                    throw new FormatException();
                                }
                            }

                            // A name must contain at least one ASCII letter, so '5:0.5' and ':0.5'
                            // are rejected.
                            if (itemName.Length == 0 ||
                                itemName.IndexOfAny("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz".ToCharArray()) < 0)
                            {
                                throw new FormatException();
                            }
                            // 'all' in any case is stored under the key 'all', and other names are
                            // kept as written. The map ignores case, so 'amber' and 'Amber' on one
                            // line share one entry and the last chance wins.
                            drops[itemName.ToLowerInvariant() == "all" ? "all" : itemName] = chance;
                        }

                        // The whole drop map for the key is replaced each time, so a later line
                        // for the same key discards the earlier entries.
                        balance.RaidDrops[key] = drops;
                    }
                    else
                    {
                        // This is reached for a section with no branch, or for a torch line whose
                        // key is not one of the three torch settings.
                        throw new FormatException();
                    }
                }
                catch (Exception)
                {
                    balance.Problems.Add("line " + (index + 1) + " [" + section + "]: " + lines[index].Trim());
                }
            }

            // The Balance is returned whether or not Problems is empty, so callers should check
            // Problems before relying on the values.
            return balance;
        }
    }
}
