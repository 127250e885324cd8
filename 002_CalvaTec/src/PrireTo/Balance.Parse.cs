/*
 * Turns balance text into a populated Balance object in a single pass. Each line loses everything
 * from its first '#' and is trimmed. A "[name]" line switches the current section, and every other
 * line is split at its first '=' into a key and a value. The section picks one branch of a long
 * if/else chain, which checks the value and writes it into a Balance field, a collection, or a
 * string table in Extra. Any exception in that chain is caught for that line and recorded in
 * Problems. Parsing always runs to the last line and returns the object, whatever failed on the
 * way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PrireTo
{
    internal partial class Balance
    {
    #region Parsing

        // Parses balance.txt-style source text ("[section]" headers, "key =
        // value" lines, "#" comments). A malformed line is skipped and
        // recorded in Problems.
        public static Balance Parse(string text, string source)
        {
            // A new object is built on every call, so nothing carries over from an earlier parse.
            // Extra, Problems, Costs and the other collections written below are used without null
            // checks, so they must already exist once the object is constructed.
            Balance balance = new Balance();
            // Null text is treated as empty, and Text stores the normalised string. With "" the
            // split below yields one empty line, which is skipped, so the result has no settings
            // and no Problems.
            balance.Text = text ?? "";
            // Source is stored exactly as passed, null included. Nothing in this method reads it
            // back.
            balance.Source = source;
            // section always holds a trimmed, lower-cased name. Every section test below can
            // therefore compare it against lower-case literals, and header case never matters.
            string section = "";
            // "\r\n" files leave a trailing "\r" on each line. The Trim below removes it.
            string[] lines = balance.Text.Split('\n');
            // An index loop is used instead of foreach because the problem report needs two
            // things: the 1-based line number (index + 1) and the untouched original line from
            // lines[index].
            for (int index = 0; index < lines.Length; index++)
            {
                // Only this local copy is rewritten by the comment cut and the Trim. lines[index]
                // stays as read, so a reported problem shows the line as the author wrote it.
                string line = lines[index];
                // Everything after the first '#' is dropped, so no key or value can contain '#'.
                int hash = line.IndexOf('#');
                // For example, "radius = 4 # default" becomes "radius = 4 " here and then "radius
                // = 4" after the Trim. A line that starts with '#' becomes empty.
                if (hash >= 0)
                    line = line.Substring(0, hash);
                // Trim runs after the cut, so it also removes the spaces that stood before the
                // '#'.
                line = line.Trim();
                // Blank lines and whole-line comments end up empty and are skipped. They leave the
                // current section unchanged and add nothing to Problems.
                if (line.Length == 0)
                    continue;
                // A header must be the whole trimmed line. The section stays in effect until the
                // next header. Lines before any header run with section "" and are reported unless
                // ExtraSections lists "".
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // The brackets are removed, the inner text is trimmed and the name is
                    // lower-cased, so "[ Torch ]" selects "torch". An empty "[]" gives section "",
                    // the same as before any header. An unknown section name is accepted here, and
                    // each line under it is then reported by the final else.
                    section = line.Substring(1, line.Length - 2).Trim()
                        .ToLowerInvariant();
                    continue;
                }
                // A line without '=' keeps value null. Branches that take "bare" entries rely on
                // this, and most others read null as "".
                string key = line;
                string value = null;
                // Only the first '=' splits the line. For example, "a = b = c" gives key "a" and
                // value "b = c", so a value may itself contain '='.
                int equals = line.IndexOf('=');
                if (equals >= 0)
                {
                    // The key keeps its case. Most branches lower-case it only for matching and
                    // store it as written, for example in LightRange, Costs, Health and Craters.
                    key = line.Substring(0, equals).Trim();
                    // "key =" gives value "", not null. List branches treat this as an empty list,
                    // and the bare-name sections use the difference to reject it.
                    value = line.Substring(equals + 1).Trim();
                }
                // One try covers the whole handling of a line. A throw anywhere stops that line's
                // remaining work. Writes the line had already made before the throw stay in place.
                try
                {
                    // Sections listed in ExtraSections skip all typed checks and keep raw trimmed
                    // strings, with keys compared ignoring case. A repeated key keeps its last
                    // value, and a key with no '=' stores "".
                    if (Array.IndexOf(Balance.ExtraSections, section) >= 0)
                    {
                        // A bucket is created on first use for each extra section. Later lines in
                        // that section reuse it, so a section that appears under several headers
                        // collects all its keys in one table.
                        Dictionary<string, string> bucket;
                        if (!balance.Extra.TryGetValue(section, out bucket))
                        {
                            bucket = new Dictionary<string, string>(
                                StringComparer.OrdinalIgnoreCase);
                            // The bucket is stored under the lower-cased section name. The qol,
                            // crops, terrain, mining and seasons branches below also create
                            // buckets in Extra under fixed names with the same case-insensitive
                            // comparer, so readers look all of them up the same way.
                            balance.Extra[section] = bucket;
                        }
                        // The value was already trimmed at the split, so this Trim changes nothing
                        // for a non-null value. It only turns a bare key's null into "".
                        bucket[key] = (value ?? "").Trim();
                        // continue leaves the try before any typed branch runs, so a section
                        // listed in ExtraSections overrides a typed section with the same name.
                        continue;
                    }
                    // The sections are tested in this order, and only the first match runs. A
                    // section that none of them names reaches the final else, and every line in it
                    // is reported.
                    if (section == "anchor")
                    {
                        // HasAnchorStats is set only after Pair returns. A value that fails Pair
                        // is reported and leaves the flag as it was.
                        string derived = key.ToLowerInvariant();
                        // blunt, pierce and pickaxe each pass the raw value to Pair, which fills a
                        // base field and a per-level field through its two out arguments.
                        if (derived == "blunt")
                        {
                            // The value may be null for a bare "blunt" line. Whatever Pair does
                            // with it, a throw lands in the catch, and the line is reported.
                            Balance.Pair(value, out balance.Blunt,
                                out balance.BluntPerLevel);
                            // The flag turns true once any one of the three stats parses. On its
                            // own it does not show which of them were given.
                            balance.HasAnchorStats = true;
                        }
                        else if (derived == "pierce")
                        {
                            Balance.Pair(value, out balance.Pierce,
                                out balance.PiercePerLevel);
                            balance.HasAnchorStats = true;
                        }
                        else if (derived == "pickaxe")
                        {
                            Balance.Pair(value, out balance.Pickaxe,
                                out balance.PickaxePerLevel);
                            balance.HasAnchorStats = true;
                        }
                        else if (derived == "recipe")
                        {
                            // Reqs parses the recipe value, and a later recipe line replaces the
                            // earlier one. A recipe alone does not set HasAnchorStats.
                            balance.AnchorRecipe = Balance.Reqs(value);
                        }
                        else
                            throw new FormatException();
                    }
                    else if (section == "torch"
                        && key.ToLowerInvariant() == "radius")
                    {
                        // Each torch key is a separate else-if on the section. A torch key that
                        // matches none of the three falls through every later section test to the
                        // final else and is reported. Num's result is stored without a range
                        // check.
                        balance.TorchRadius = Balance.Num(value);
                    }
                    else if (section == "torch"
                        && key.ToLowerInvariant() == "small_radius")
                    {
                        // small_radius, like radius, takes Num's result with no bounds.
                        balance.SmallRadius = Balance.Num(value);
                    }
                    else if (section == "torch"
                        && key.ToLowerInvariant() == "held_summer_heat")
                    {
                        // HeldSummerHeat is also stored straight from Num, with no range check.
                        balance.HeldSummerHeat = Balance.Num(value);
                    }
                    else if (section == "light")
                    {
                        // The checks below expect either "range R" or "range R intensity I". The
                        // words "range" and "intensity" are matched ignoring case.
                        string[] parts = Balance.Split(value ?? "");
                        // The && binds tighter than ||. The check rejects any count other than 2
                        // or 4, and any first word other than "range". For a count of 0 the first
                        // test already fails, so parts[0] is never read.
                        if (parts.Length != 2 && parts.Length != 4
                            || parts[0].ToLowerInvariant() != "range")
                            throw new FormatException();
                        // range must be above 0 and at most 100, so "range 0" is reported and
                        // "range 100" is kept.
                        float range = Balance.Num(parts[1]);
                        if (range <= 0f || range > 100f)
                            throw new FormatException();
                        // A -1 intensity marks "not given". Validation rejects anything at or
                        // below zero, so intensity > 0 below means the line named one, and only
                        // then is LightIntensity written.
                        float intensity = -1f;
                        if (parts.Length == 4)
                        {
                            if (parts[2].ToLowerInvariant() != "intensity")
                                throw new FormatException();
                            // intensity must be above 0 and at most 10. For example, "range 8
                            // intensity 1.5" stores range 8 and intensity 1.5.
                            intensity = Balance.Num(parts[3]);
                            if (intensity <= 0f || intensity > 10f)
                                throw new FormatException();
                        }
                        // Both tables use the key as written. A later two-word line for the same
                        // key updates the range but leaves the earlier intensity in place, because
                        // LightIntensity is written only when an intensity was given.
                        balance.LightRange[key] = range;
                        if (intensity > 0f)
                            balance.LightIntensity[key] = intensity;
                    }
                    else if (section == "smoke")
                    {
                        // The three fixed smoke keys are tried first and end with continue. A
                        // stack can therefore never be named torch_sound, fire_smoke or
                        // torch_puff_seconds.
                        if (key.ToLowerInvariant() == "torch_sound")
                        {
                            float volume = Balance.Num(value);
                            // torch_sound accepts 0 up to 2 inclusive. Unlike fire_smoke, 0 is
                            // allowed.
                            if (volume < 0f || volume > 2f)
                                throw new FormatException();
                            balance.TorchSoundVolume = volume;
                            continue;
                        }
                        if (key.ToLowerInvariant() == "fire_smoke")
                        {
                            float scale = Balance.Num(value);
                            // fire_smoke must be at least 0.1 and at most 2. A value of 0 is
                            // reported.
                            if (scale < 0.1f || scale > 2f)
                                throw new FormatException();
                            balance.FireSmoke = scale;
                            continue;
                        }
                        if (key.ToLowerInvariant() == "torch_puff_seconds")
                        {
                            float seconds = Balance.Num(value);
                            // The puff interval runs from 0.5 to 60 seconds inclusive.
                            if (seconds < 0.5f || seconds > 60f)
                                throw new FormatException();
                            balance.TorchSmokeInterval = seconds;
                            continue;
                        }
                        // Any smoke key other than the three above names a stack. The value is
                        // "none", stored as ("", "none"), or "twin <name> [fire|top|light]" with
                        // "fire" as the default.
                        string[] parts = Balance.Split(value ?? "");
                        // For example, "Stove = none" stores ("", "none"), and "Stove = twin
                        // Hearth top" stores ("Hearth", "top"). "NONE" also matches, but the
                        // stored text is always lower-case "none".
                        if (parts.Length == 1
                            && parts[0].ToLowerInvariant() == "none")
                            balance.Smoke[key] =
                                new KeyValuePair<string, string>("", "none");
                        else
                        {
                            // Two words take the default second stack, and three name it. A count
                            // of one with any word other than none, or a count above three, is
                            // reported.
                            if (parts.Length < 2 || parts.Length > 3
                                || parts[0].ToLowerInvariant() != "twin")
                                throw new FormatException();
                            // The second-stack word is lower-cased before the check, so "TOP" is
                            // accepted and stored as "top". The twin name in parts[1] keeps its
                            // case.
                            string secondStack = parts.Length == 3
                                ? parts[2].ToLowerInvariant() : "fire";
                            if (secondStack != "fire" && secondStack != "top"
                                && secondStack != "light")
                                throw new FormatException();
                            // Smoke is keyed by the key as written, and a later line for the same
                            // key replaces the pair.
                            balance.Smoke[key] =
                                new KeyValuePair<string, string>(
                                    parts[1], secondStack);
                        }
                    }
                    else if (section == "craters")
                    {
                        // Crater setting names are matched in lower case and stored in
                        // CraterSettings under that lower-case name. Pair keys in the last branch
                        // keep their written case.
                        string setting = key.ToLowerInvariant();
                        // These three flags are stored as the strings "true" or "false" in
                        // CraterSettings, not as bools. A value such as "yes" is reported.
                        if (setting == "enabled"
                            || setting == "respect_wards"
                            || setting == "claim_ownership")
                        {
                            string flag = (value ?? "").Trim().ToLowerInvariant();
                            if (flag != "true" && flag != "false")
                                throw new FormatException();
                            balance.CraterSettings[setting] = flag;
                        }
                        else if (setting == "protect_bed_owners")
                        {
                            // Ids are reformatted through long. For example, " 007, 12 " is stored
                            // as "7,12" and "none" as "". Empty items between commas are skipped.
                            string ids = (value ?? "").Trim();
                            // The none test runs after Trim and ignores case, so " NONE " also
                            // clears the list.
                            if (ids.ToLowerInvariant() == "none")
                                ids = "";
                            List<string> kept = new List<string>();
                            // Splitting "" gives one empty item, which is skipped. "none" or an
                            // empty value therefore stores "" and does not fail.
                            foreach (string id in ids.Split(','))
                            {
                                string trimmed = id.Trim();
                                if (trimmed.Length == 0)
                                    continue;
                                long parsed;
                                // NumberStyles.Integer allows surrounding whitespace and a leading
                                // sign. A non-integer or an id too large for long fails the whole
                                // line. CraterSettings is written only after the loop, so the
                                // earlier value stays.
                                if (!long.TryParse(trimmed, (System.Globalization.NumberStyles.Integer),
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    out parsed))
                                    throw new FormatException();
                                // Reformatting through long drops leading zeros and a '+' sign.
                                // For example, "+007" becomes "7", and "-5" stays "-5".
                                kept.Add(parsed.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            }
                            balance.CraterSettings[setting] =
                                string.Join(",", kept.ToArray());
                        }
                        else if (setting == "protect_bed_radius")
                        {
                            // protect_bed_radius must be from 0 to 200. It is stored as text, so
                            // "12.50" becomes "12.5".
                            float radius = Balance.Num(value);
                            if (radius < 0f || radius > 200f)
                                throw new FormatException();
                            // Numeric crater settings are stored as invariant-culture strings in
                            // CraterSettings, not as floats.
                            balance.CraterSettings[setting] = radius
                                .ToString(System.Globalization.CultureInfo.InvariantCulture);
                        }
                        else if (setting == "max_depth" || setting == "star_bonus"
                            || setting == "cooldown" || setting == "contact_radius")
                        {
                            // These four keys share one range, 0 to 100. For example, "cooldown =
                            // 2.50" is stored as "2.5".
                            float number = Balance.Num(value);
                            if (number < 0f || number > 100f)
                                throw new FormatException();
                            balance.CraterSettings[setting] = number
                                .ToString(System.Globalization.CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            // Any other crater key is a "min max" pair, with min from 0 to 10 and
                            // max from 0 to 50. For example, "stone = 0.5 3" stores {0.5, 3}.
                            string[] parts = Balance.Split(value ?? "");
                            // Anything other than exactly two numbers is reported, including a
                            // bare key.
                            if (parts.Length != 2)
                                throw new FormatException();
                            float min = Balance.Num(parts[0]);
                            float max = Balance.Num(parts[1]);
                            // min and max are each checked against their own range. Their order is
                            // not compared, so "3 1" is stored as given.
                            if (min < 0f || min > 10f || max < 0f || max > 50f)
                                throw new FormatException();
                            // The pair is stored under the key as written. Keys matched by the
                            // branches above are lower-cased first, so those names can never be
                            // pair keys.
                            balance.Craters[key] = new float[] { min, max };
                        }
                    }
                    else if (section == "creatures")
                    {
                        // Only two creature settings exist, and any other key is reported.
                        string setting = key.ToLowerInvariant();
                        // The value is parsed before the key is checked, so an unknown key with a
                        // non-numeric value is also reported.
                        float number = Balance.Num(value);
                        if (setting == "taming_time")
                        {
                            if (number < 0f || number > 100000f)
                                throw new FormatException();
                            // taming_time accepts 0 to 100000.
                            balance.TamingTime = number;
                        }
                        else if (setting == "breeding_limit")
                        {
                            // breeding_limit must be a whole number from 0 to 100 before the int
                            // cast.
                            if (number < 0f || number > 100f || number != Math.Floor(number))
                                throw new FormatException();
                            // The value is whole and at most 100, so the cast is exact. For
                            // example, "12" stores 12, and "12.5" is reported.
                            balance.BreedingLimit = (int)number;
                        }
                        else
                            throw new FormatException();
                    }
                    else if (section == "qol")
                    {
                        // ward_radius_players entries accumulate across lines in
                        // WardRadiusPlayers. A later entry for the same id replaces that id's
                        // radius.
                        if (key.ToLowerInvariant() == "ward_radius_players")
                        {
                            // comma-separated "playerid:meters" per player
                            foreach (string entry in (value ?? "").Split(','))
                            {
                                // Blank and "none" entries are skipped, so "none" or an empty
                                // value changes nothing.
                                string trimmed = entry.Trim();
                                if (trimmed.Length == 0 || trimmed.ToLowerInvariant() == "none")
                                    continue;
                                int sep = trimmed.IndexOf(':');
                                // A value of 0 rejects an entry with no id before the colon, and
                                // -1 rejects an entry with no colon at all.
                                if (sep <= 0)
                                    throw new FormatException();
                                // The radius is parsed before the id, so a bad number is reported
                                // even when the id is also bad. The radius must be from 1 to 100
                                // meters.
                                float radius = Balance.Num(trimmed.Substring(sep + 1));
                                // For example, "123:20" stores WardRadiusPlayers[123] = 20, while
                                // "123:0.5" and "abc:20" are reported.
                                long who;
                                if (!long.TryParse(trimmed.Substring(0, sep).Trim(),
                                    (System.Globalization.NumberStyles.Integer),
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    out who) || radius < 1f || radius > 100f)
                                    throw new FormatException();
                                // Each entry is written as soon as it passes. A bad entry later on
                                // the same line is reported, but the entries before it stay
                                // stored.
                                balance.WardRadiusPlayers[who] = radius;
                            }
                            // continue skips the remaining qol tests, which also keeps this list
                            // key from reaching the true/false check at the end.
                            continue;
                        }
                        // Piece names are kept in their written case. Names already in the list
                        // are skipped, so repeated lines add only new names.
                        if (key.ToLowerInvariant() == "always_known_pieces")
                        {
                            foreach (string item in (value ?? "").Split(','))
                            {
                                string name = item.Trim();
                                if (name.Length > 0 && name.ToLowerInvariant() != "none"
                                    && !balance.AlwaysKnownPieces.Contains(name))
                                    balance.AlwaysKnownPieces.Add(name);
                            }
                            continue;
                        }
                        if (key.ToLowerInvariant() == "ward_free_use")
                        {
                            // No Contains check is made before Add here. How repeats are kept is
                            // left to WardFreeUse itself.
                            foreach (string item in (value ?? "").Split(','))
                            {
                                string name = item.Trim();
                                if (name.Length > 0 && name.ToLowerInvariant() != "none")
                                    balance.WardFreeUse.Add(name);
                            }
                            continue;
                        }
                        // From here on the key is lower-cased once and reused. Each earlier test
                        // lower-cased it again.
                        string qolKey = key.ToLowerInvariant();
                        if (qolKey == "pin_dedupe" || qolKey == "pin_toggles"
                            || qolKey == "pin_dedupe_range_m")
                        {
                            // The range key is only checked as a number from 0 to 20000. The
                            // lower-cased text is what gets stored, not a reformatted float.
                            string pinValue = (value ?? "").Trim().ToLowerInvariant();
                            // pin_dedupe_range_m is checked as a number. The two other pin keys
                            // must be true or false.
                            if (qolKey == "pin_dedupe_range_m")
                            {
                                float pinRange;
                                // NumberStyles.Float under the invariant culture accepts a sign, a
                                // decimal point and an exponent. "1e3" passes as 1000, and the
                                // stored text stays "1e3".
                                if (!float.TryParse(pinValue,
                                    System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    out pinRange) || pinRange < 0f || pinRange > 20000f)
                                    throw new FormatException();
                            }
                            else if (pinValue != "true" && pinValue != "false")
                                throw new FormatException();
                            // All three pin keys go into Extra["qol"] as text, the same bucket
                            // used by quiet_unlock_players and keybinds_page.
                            Dictionary<string, string> pinQol;
                            if (!balance.Extra.TryGetValue("qol", out pinQol))
                            {
                                pinQol = new Dictionary<string, string>(
                                    StringComparer.OrdinalIgnoreCase);
                                balance.Extra["qol"] = pinQol;
                            }
                            // The key is stored in lower case, and a later line for the same key
                            // replaces the earlier text.
                            pinQol[qolKey] = pinValue;
                            continue;
                        }
                        if (qolKey == "quiet_unlock_players")
                        {
                            // This uses the same create-on-first-use pattern for Extra["qol"] as
                            // the pin keys above.
                            Dictionary<string, string> upQol;
                            if (!balance.Extra.TryGetValue("qol", out upQol))
                            {
                                upQol = new Dictionary<string, string>(
                                    StringComparer.OrdinalIgnoreCase);
                                balance.Extra["qol"] = upQol;
                            }
                            // quiet_unlock_players is stored as raw trimmed text with no
                            // validation here.
                            upQol[qolKey] = (value ?? "").Trim();
                            continue;
                        }
                        if (qolKey == "no_skill_drain_minutes")
                        {
                            // no_skill_drain_minutes accepts 0 to 1440 minutes, which is up to one
                            // day.
                            float num = Balance.Num(value);
                            if (num < 0f || num > 1440f)
                                throw new FormatException();
                            balance.NoSkillDrainMinutes = num;
                            continue;
                        }
                        if (qolKey == "death_skill_loss")
                        {
                            float num = Balance.Num(value);
                            // For death skill loss, 0 turns the loss off. Any other value must be
                            // from 0.001 to 0.5. The noncombat and stamina variants below follow
                            // the same rule.
                            if (num != 0f && (num < 0.001f || num > 0.5f))
                                throw new FormatException();
                            balance.DeathSkillLoss = num;
                            continue;
                        }
                        if (qolKey == "death_skill_loss_vanilla_players")
                        {
                            // PlayerIds fills the existing DeathSkillLossVanillaPlayers set, so
                            // ids from repeated lines add up.
                            Balance.PlayerIds(value, balance.DeathSkillLossVanillaPlayers);
                            continue;
                        }
                        if (qolKey == "death_skill_loss_noncombat")
                        {
                            float num = Balance.Num(value);
                            if (num != 0f && (num < 0.001f || num > 0.5f))
                                throw new FormatException();
                            // For example, 0 and 0.25 are stored here, while 0.0005 and 0.6 are
                            // reported.
                            balance.DeathSkillLossNonCombat = num;
                            continue;
                        }
                        if (qolKey == "death_skill_loss_stamina")
                        {
                            float num = Balance.Num(value);
                            if (num != 0f && (num < 0.001f || num > 0.5f))
                                throw new FormatException();
                            balance.DeathSkillLossStamina = num;
                            continue;
                        }
                        if (qolKey == "death_skill_loss_stamina_skills")
                        {
                            // Skill names are lower-cased before they are added and accumulate
                            // across lines. Piece names elsewhere in this section keep their case.
                            foreach (string item in (value ?? "").Split(','))
                            {
                                string skill = item.Trim().ToLowerInvariant();
                                if (skill.Length > 0 && skill != "none")
                                    balance.DeathSkillLossStaminaSkills.Add(skill);
                            }
                            continue;
                        }
                        if (qolKey == "death_skill_loss_noncombat_skills")
                        {
                            // The noncombat skill list follows the same rules as the stamina list:
                            // names are lower-cased, "none" is skipped and names accumulate.
                            foreach (string item in (value ?? "").Split(','))
                            {
                                string skill = item.Trim().ToLowerInvariant();
                                if (skill.Length > 0 && skill != "none")
                                    balance.DeathSkillLossNonCombatSkills.Add(skill);
                            }
                            continue;
                        }
                        if (qolKey == "ward_radius")
                        {
                            float num = Balance.Num(value);
                            // A ward radius of 0 is allowed, and so is any value from 1 to 200.
                            // Values between 0 and 1 are rejected.
                            if (num < 0f || num > 200f || (num > 0f && num < 1f))
                                throw new FormatException();
                            // For example, 0 and 1 are stored, and 0.5 and 201 are reported.
                            balance.WardRadius = num;
                            continue;
                        }
                        if (qolKey == "harvest_radius_m")
                        {
                            // harvest_radius_m is a number from 0.5 to 5. The harvest_radius flag
                            // further down is a separate key.
                            float num = Balance.Num(value);
                            if (num < 0.5f || num > 5f)
                                throw new FormatException();
                            balance.HarvestRadiusMeters = num;
                            continue;
                        }
                        // Every remaining qol key must be "true" or "false" before its name is
                        // looked up. An unknown key is reported whatever its value.
                        string flag = (value ?? "").Trim().ToLowerInvariant();
                        // A value such as "yes" is reported here even under a known flag name, and
                        // an unknown key is also reported by the else at the end.
                        if (flag != "true" && flag != "false")
                            throw new FormatException();
                        // A flag that passes the check is either true or false, so on is exactly
                        // the written value.
                        bool on = flag == "true";
                        // Each known flag key sets one bool field. keybinds_page is the one
                        // exception and keeps its text in Extra["qol"].
                        if (qolKey == "auto_repair")
                            balance.AutoRepair = on;
                        else if (qolKey == "chest_names")
                            balance.ChestNames = on;
                        else if (qolKey == "torch_rain_out")
                            balance.TorchRainOut = on;
                        else if (qolKey == "share_map_pins")
                            balance.ShareMapPins = on;
                        else if (qolKey == "chest_name_needs_tool")
                            balance.ChestNameNeedsTool = on;
                        else if (qolKey == "building_health")
                            balance.BuildingHealth = on;
                        else if (qolKey == "right_click_split")
                            balance.RightClickSplit = on;
                        else if (qolKey == "snow_sweep")
                            balance.SnowSweep = on;
                        else if (qolKey == "snow_fresh_clean")
                            balance.SnowFreshClean = on;
                        else if (qolKey == "build_search_by_mod")
                            balance.BuildSearchByMod = on;
                        else if (qolKey == "octagon_roofs")
                            balance.OctagonRoofs = on;
                        else if (qolKey == "longhouse_pieces")
                            balance.LonghousePieces = on;
                        else if (qolKey == "arch_pieces")
                            balance.ArchPieces = on;
                        else if (qolKey == "harvest_radius")
                            balance.HarvestRadius = on;
                        else if (qolKey == "ward_locks_doors")
                            balance.WardLocksDoors = on;
                        else if (qolKey == "ward_protects_terrain")
                            balance.WardProtectsTerrain = on;
                        else if (qolKey == "no_fly")
                            balance.NoFly = on;
                        else if (qolKey == "vanilla_recipes")
                            balance.VanillaRecipes = on;
                        else if (qolKey == "kingdom_ale_drunk")
                            balance.KingdomAleDrunk = on;
                        else if (qolKey == "fun_drinks")
                            balance.FunDrinks = on;
                        else if (qolKey == "keybinds_page")
                        {
                            // keybinds_page keeps the lower-cased text "true" or "false" in
                            // Extra["qol"] rather than a bool field.
                            Dictionary<string, string> extraQol;
                            if (!balance.Extra.TryGetValue("qol", out extraQol))
                            {
                                extraQol = new Dictionary<string, string>(
                                    StringComparer.OrdinalIgnoreCase);
                                balance.Extra["qol"] = extraQol;
                            }
                            extraQol[qolKey] = flag;
                        }
                        else
                            throw new FormatException();
                    }
                    else if (section == "winter")
                    {
                        // winter has one flag, enabled, and every other key is numeric.
                        string setting = key.ToLowerInvariant();
                        if (setting == "enabled")
                        {
                            // enabled accepts only true or false and sets WinterFreeze.
                            string flag = (value ?? "").Trim().ToLowerInvariant();
                            if (flag != "true" && flag != "false")
                                throw new FormatException();
                            balance.WinterFreeze = flag == "true";
                        }
                        else
                        {
                            // Num runs before the key is matched, so a value it cannot handle is
                            // reported the same way for known and unknown keys.
                            float number = Balance.Num(value);
                            if (setting == "start_day")
                            {
                                // Day numbers must be whole numbers from 1 to 365.
                                if (number < 1f || number > 365f
                                    || number != Math.Floor(number))
                                    throw new FormatException();
                                // start_day and end_day are each checked alone. Nothing here
                                // compares them, so an end day before the start day is stored as
                                // given.
                                balance.WinterStartDay = (int)number;
                            }
                            else if (setting == "end_day")
                            {
                                if (number < 1f || number > 365f
                                    || number != Math.Floor(number))
                                    throw new FormatException();
                                balance.WinterEndDay = (int)number;
                            }
                            else if (setting == "cold_seconds")
                            {
                                if (number < 0f || number > 3600f)
                                    throw new FormatException();
                                // The three winter times (cold_seconds, cold_grace_seconds and
                                // freeze_grace_seconds) each accept 0 to 3600 seconds.
                                balance.WinterColdSeconds = number;
                            }
                            else if (setting == "cold_grace_seconds")
                            {
                                if (number < 0f || number > 3600f)
                                    throw new FormatException();
                                balance.WinterColdGrace = number;
                            }
                            else if (setting == "freeze_grace_seconds")
                            {
                                if (number < 0f || number > 3600f)
                                    throw new FormatException();
                                balance.WinterFreezeGrace = number;
                            }
                            else if (setting == "rested_grace_multiplier")
                            {
                                // rested_grace_multiplier must be from 1 to 10, so values below 1
                                // are reported.
                                if (number < 1f || number > 10f)
                                    throw new FormatException();
                                balance.WinterRestedGraceMultiplier = number;
                            }
                            else if (setting == "night_minutes")
                            {
                                // night_minutes accepts 0 to 120.
                                if (number < 0f || number > 120f)
                                    throw new FormatException();
                                balance.WinterNightMinutes = number;
                            }
                            else
                                throw new FormatException();
                        }
                    }
                    else if (section == "mod_settings")
                    {
                        // The key was never lower-cased, so the mod, namespace and key parts keep
                        // their case. A key with extra '|' characters splits into more than three
                        // parts and is reported.
                        string[] parts = key.Split('|');
                        // The key must be "mod|namespace|key" with three non-empty parts, and the
                        // line must have '='. The value is kept as written after trimming.
                        // Repeated lines are appended, not replaced.
                        if (parts.Length != 3 || value == null)
                            throw new FormatException();
                        string mod = parts[0].Trim();
                        string ns = parts[1].Trim();
                        string k = parts[2].Trim();
                        if (mod.Length == 0 || ns.Length == 0 || k.Length == 0)
                            throw new FormatException();
                        // Each entry is a four-element array {mod, namespace, key, value}. For
                        // example, "Foo|general|speed = 2" adds {"Foo", "general", "speed", "2"}.
                        balance.ModSettings.Add(
                            new string[] { mod, ns, k, value });
                    }
                    else if (section == "stations")
                    {
                        string setting = key.ToLowerInvariant();
                        float number = Balance.Num(value);
                        // The range is checked before the key, so both station settings share 0.1
                        // to 10.
                        if (number < 0.1f || number > 10f)
                            throw new FormatException();
                        // Both station settings can only be set by a value from 0.1 to 10. Any
                        // other key is reported even when its number passes.
                        if (setting == "build_range")
                            balance.StationBuildRange = number;
                        else if (setting == "upgrade_distance")
                            balance.StationUpgradeDistance = number;
                        else
                            throw new FormatException();
                    }
                    else if (section == "crops")
                    {
                        string setting = key.ToLowerInvariant();
                        // Crop keys are matched in lower case. The first few end with continue,
                        // and the rest form one else-if chain.
                        if (setting == "winter_berry_speed")
                        {
                            float number = Balance.Num(value);
                            // winter_berry_speed accepts 0 to 10, while berry_other_seasons_scale
                            // below must be at least 0.1.
                            if (number < 0f || number > 10f)
                                throw new FormatException();
                            balance.WinterBerrySpeed = number;
                            continue;
                        }
                        if (setting == "berry_other_seasons_scale")
                        {
                            float number = Balance.Num(value);
                            if (number < 0.1f || number > 10f)
                                throw new FormatException();
                            balance.BerryOtherSeasonScale = number;
                            continue;
                        }
                        if (setting == "off_crop_speed")
                        {
                            float number = Balance.Num(value);
                            // off_crop_speed accepts 0 to 10, so 0 is allowed.
                            if (number < 0f || number > 10f)
                                throw new FormatException();
                            balance.CropOffSpeed = number;
                            continue;
                        }
                        if (setting == "plant_update_safety_net"
                            || setting == "plant_diagnostics"
                            || setting == "plant_unstall")
                        {
                            // The three plant flags are stored as the text "true" or "false" in
                            // Extra["crops"] under the lower-cased key.
                            string flag = (value ?? "").Trim().ToLowerInvariant();
                            if (flag != "true" && flag != "false")
                                throw new FormatException();
                            Dictionary<string, string> cropsQol;
                            if (!balance.Extra.TryGetValue("crops", out cropsQol))
                            {
                                cropsQol = new Dictionary<string, string>(
                                    StringComparer.OrdinalIgnoreCase);
                                balance.Extra["crops"] = cropsQol;
                            }
                            cropsQol[setting] = flag;
                            continue;
                        }
                        if (setting == "winter_warm_season")
                        {
                            string season = (value ?? "").Trim();
                            // The season is matched in lower case against this fixed list. For
                            // example, "Summer" passes and is stored as "Summer".
                            string[] seasons = new string[] { "spring", "summer", "fall", "winter", "none" };
                            if (Array.IndexOf(seasons, season.ToLowerInvariant()) < 0)
                                throw new FormatException();
                            // "none" becomes "". Any other season keeps the case it was written
                            // in.
                            balance.CropWinterWarmSeason = season.ToLowerInvariant() == "none" ? "" : season;
                            continue;
                        }
                        if (setting == "greenhouse_pieces")
                        {
                            // The list is cleared first, so only the last greenhouse_pieces line
                            // counts. winter_berry_bushes below accumulates across lines instead.
                            balance.CropGreenhousePieces.Clear();
                            // Because of the Clear, "greenhouse_pieces = none" or an empty value
                            // leaves the list empty.
                            foreach (string item in (value ?? "").Split(','))
                            {
                                string name = item.Trim();
                                if (name.Length > 0 && name.ToLowerInvariant() != "none")
                                    balance.CropGreenhousePieces.Add(name);
                            }
                            continue;
                        }
                        if (setting == "winter_berry_bushes")
                        {
                            // Bush names keep their case and are added with no duplicate check.
                            foreach (string item in (value ?? "").Split(','))
                            {
                                string name = item.Trim();
                                if (name.Length > 0 && name.ToLowerInvariant() != "none")
                                    balance.WinterBerryBushes.Add(name);
                            }
                            continue;
                        }
                        // The prefix test uses the lower-cased key, so "Biome_Plains" also
                        // matches, and the biome name is then cut from the original key.
                        if (setting.StartsWith("biome_"))
                        {
                            // Six characters are cut off for "biome_", and the rest is
                            // lower-cased. For example, "biome_Plains = 1.5" stores
                            // CropBiomeSpeed["plains"] = 1.5.
                            string biome = key.Substring(6).Trim().ToLowerInvariant();
                            // Only these space-free lower-case names are accepted, so
                            // "biome_black_forest" is reported.
                            string[] biomes = new string[] { "meadows", "swamp", "mountain", "blackforest", "plains", "ashlands", "deepnorth", "ocean", "mistlands" };
                            if (Array.IndexOf(biomes, biome) < 0)
                                throw new FormatException();
                            // The biome is checked before the number. A bad biome name is reported
                            // whatever its value.
                            float number = Balance.Num(value);
                            if (number < 0f || number > 5f)
                                throw new FormatException();
                            // A later line for the same biome replaces its speed.
                            balance.CropBiomeSpeed[biome] = number;
                        }
                        else if (setting == "no_ashlands_crops")
                        {
                            string flag = (value ?? "").Trim().ToLowerInvariant();
                            if (flag != "true" && flag != "false")
                                throw new FormatException();
                            // no_ashlands_crops accepts only true or false.
                            balance.CropNoAshlands = flag == "true";
                        }
                        else if (setting == "timer_in_days")
                        {
                            string flag = (value ?? "").Trim().ToLowerInvariant();
                            if (flag != "true" && flag != "false")
                                throw new FormatException();
                            balance.TimerInDays = flag == "true";
                        }
                        else if (setting == "rain_growth_multiplier")
                        {
                            // rain_growth_multiplier must be from 1 to 5.
                            float number = Balance.Num(value);
                            if (number < 1f || number > 5f)
                                throw new FormatException();
                            balance.RainGrowthMultiplier = number;
                        }
                        else if (setting == "vanilla_growth_speed")
                        {
                            // vanilla_growth_speed must be from 0.1 to 10.
                            float number = Balance.Num(value);
                            if (number < 0.1f || number > 10f)
                                throw new FormatException();
                            balance.CropVanillaGrowthSpeed = number;
                        }
                        else if (setting == "vanilla_growth_players")
                        {
                            string list = (value ?? "").Trim();
                            // Bad ids only set a flag, so every valid id on the line is still
                            // added before the whole line is reported. Id 0 counts as bad. Ids
                            // already listed are not added twice, and lists from repeated lines
                            // accumulate.
                            bool bad = false;
                            // An empty value or "none" adds nothing and passes.
                            if (list.Length > 0 && list.ToLowerInvariant() != "none")
                            {
                                foreach (string item in list.Split(','))
                                {
                                    string it = item.Trim();
                                    if (it.Length == 0)
                                        continue;
                                    long pid;
                                    // For example, "12, x, 34" adds 12 and 34, then reports the
                                    // line because of "x".
                                    if (!long.TryParse(it,
                                        (System.Globalization.NumberStyles.Integer),
                                        System.Globalization.CultureInfo.InvariantCulture,
                                        out pid) || pid == 0L)
                                        bad = true;
                                    else if (!balance.CropVanillaGrowth.Contains(pid))
                                        balance.CropVanillaGrowth.Add(pid);
                                }
                            }
                            // The throw happens only after the loop, so good ids on a bad line are
                            // already in CropVanillaGrowth.
                            if (bad)
                                throw new FormatException();
                        }
                        else
                            throw new FormatException();
                    }
                    else if (section == "snow")
                    {
                        string setting = key.ToLowerInvariant();
                        // curve is the only snow flag, and every other snow key is numeric.
                        if (setting == "curve")
                        {
                            string flag = (value ?? "").Trim().ToLowerInvariant();
                            if (flag != "true" && flag != "false")
                                throw new FormatException();
                            balance.SnowCurve = flag == "true";
                        }
                        else
                        {
                            // Num runs before the key is matched, as in the winter section.
                            float number = Balance.Num(value);
                            if (setting == "start_ceiling")
                            {
                                // start_ceiling accepts 0 to 1 inclusive.
                                if (number < 0f || number > 1f)
                                    throw new FormatException();
                                balance.SnowStartCeiling = number;
                            }
                            else
                            {
                                // The day check runs before the key is matched, so an unknown key
                                // with a day-like value is still reported by the final else.
                                if (number < 1f || number > 365f
                                    || number != Math.Floor(number))
                                    throw new FormatException();
                                // For example, "peak_from = 340" stores 340, while "peak_from =
                                // 340.5" and "peak_from = 0" are reported.
                                if (setting == "peak_from")
                                    balance.SnowPeakFrom = (int)number;
                                else if (setting == "peak_to")
                                    balance.SnowPeakTo = (int)number;
                                else if (setting == "bare_on")
                                    balance.SnowBareOn = (int)number;
                                else
                                    throw new FormatException();
                            }
                        }
                    }
                    else if (section == "dualmastery")
                    {
                        // Num runs before the key is matched, so every dualmastery key needs a
                        // value that Num accepts.
                        string setting = key.ToLowerInvariant();
                        float number = Balance.Num(value);
                        // max_tail_speed accepts 1 to 4.
                        if (setting == "max_tail_speed")
                        {
                            if (number < 1f || number > 4f)
                                throw new FormatException();
                            balance.DmMaxTailSpeed = number;
                        }
                        else if (setting == "chain_after_hit")
                        {
                            // chain_after_hit accepts 0 to 2.
                            if (number < 0f || number > 2f)
                                throw new FormatException();
                            balance.DmChainAfterHit = number;
                        }
                        else
                        {
                            // The four combo keys share one range, 0.3 to 5. The range is checked
                            // before the key is matched.
                            if (number < 0.3f || number > 5f)
                                throw new FormatException();
                            if (setting == "combo_1")
                                balance.DmComboA = number;
                            else if (setting == "combo_2")
                                balance.DmComboB = number;
                            else if (setting == "combo_3")
                                balance.DmComboC = number;
                            else if (setting == "special")
                                balance.DmSpecial = number;
                            else
                                throw new FormatException();
                        }
                    }
                    else if (section == "terrain")
                    {
                        // flag is computed for every terrain key, numeric keys included, but only
                        // the flag branches read it.
                        string flag = (value ?? "").Trim().ToLowerInvariant();
                        if (key.ToLowerInvariant() == "seam_fix")
                        {
                            // seam_fix alone also accepts 1/0, yes/no and on/off. Other flags here
                            // accept only true/false.
                            if (flag == "true" || flag == "1" || flag == "yes"
                                || flag == "on")
                                balance.SeamFix = true;
                            else if (flag == "false" || flag == "0"
                                || flag == "no" || flag == "off")
                                balance.SeamFix = false;
                            else
                                throw new FormatException();
                        }
                        else if (key.ToLowerInvariant() == "atm16_double_offset_fix"
                            || key.ToLowerInvariant() == "sharpness_session_only")
                        {
                            // These two keys accept only true or false and are stored as that text
                            // in Extra["terrain"].
                            if (flag != "true" && flag != "false")
                                throw new FormatException();
                            Dictionary<string, string> terrainQol;
                            if (!balance.Extra.TryGetValue("terrain", out terrainQol))
                            {
                                terrainQol = new Dictionary<string, string>(
                                    StringComparer.OrdinalIgnoreCase);
                                balance.Extra["terrain"] = terrainQol;
                            }
                            // The key is lower-cased for storage, so "ATM16_Double_Offset_Fix" and
                            // "atm16_double_offset_fix" share one entry.
                            terrainQol[key.ToLowerInvariant()] = flag;
                        }
                        else
                        {
                            string setting = key.ToLowerInvariant();
                            // Num runs before the key is matched, so an unknown numeric key still
                            // needs a value Num accepts before it is reported.
                            float number = Balance.Num(value);
                            if (setting == "ground_health")
                            {
                                // ground_health accepts 0 to 1000.
                                if (number < 0f || number > 1000f)
                                    throw new FormatException();
                                balance.GroundHealth = number;
                            }
                            else if (setting == "dig_depth")
                            {
                                // dig_depth must be from 1 to 50.
                                if (number < 1f || number > 50f)
                                    throw new FormatException();
                                balance.DigDepth = number;
                            }
                            else if (setting == "max_dig")
                            {
                                // max_dig must be from 0.1 to 10.
                                if (number < 0.1f || number > 10f)
                                    throw new FormatException();
                                balance.MaxDig = number;
                            }
                            else if (setting == "crater_wall_band")
                            {
                                // crater_wall_band accepts 0 to 20.
                                if (number < 0f || number > 20f)
                                    throw new FormatException();
                                balance.CraterWallBand = number;
                            }
                            else if (setting.StartsWith("hardness."))
                            {
                                if (number <= 0f || number > 10f)
                                    throw new FormatException();
                                // Nine characters are cut off for "hardness.", and the rest keeps
                                // its original case. For example, "hardness.Rock = 2" stores
                                // Hardness["Rock"] = 2. The value must be above 0 and at most 10.
                                balance.Hardness[key.Substring(9)] = number;
                            }
                            else
                                throw new FormatException();
                        }
                    }
                    else if (section == "mining")
                    {
                        float number;
                        // Each numeric mining key has its own range. Any mining key that matches
                        // none of the named settings is handed to Drops and stored in Mining under
                        // the key as written, unless Drops throws.
                        if (key.ToLowerInvariant() == "dig_stone_per_swing")
                        {
                            number = Balance.Num(value);
                            if (number < 0f || number > 10f)
                                throw new FormatException();
                            balance.DigStonePerSwing = number;
                        }
                        else if (key.ToLowerInvariant() == "stone_per_metre_bonus")
                        {
                            number = Balance.Num(value);
                            if (number < 0f || number > 2f)
                                throw new FormatException();
                            balance.StonePerMetreBonus = number;
                        }
                        else if (key.ToLowerInvariant() == "vein_radius")
                        {
                            number = Balance.Num(value);
                            if (number < 0f || number > 100f)
                                throw new FormatException();
                            balance.VeinRadius = number;
                        }
                        else if (key.ToLowerInvariant() == "vein_multiplier")
                        {
                            // vein_multiplier must be at least 1 and at most 10. vein_radius above
                            // accepts 0 to 100.
                            number = Balance.Num(value);
                            if (number < 1f || number > 10f)
                                throw new FormatException();
                            balance.VeinMultiplier = number;
                        }
                        else if (key.ToLowerInvariant() == "distance_min_multiplier")
                        {
                            number = Balance.Num(value);
                            if (number < 0f || number > 10f)
                                throw new FormatException();
                            balance.DistanceMinMultiplier = number;
                        }
                        else if (key.ToLowerInvariant() == "distance_max_multiplier")
                        {
                            number = Balance.Num(value);
                            if (number < 0f || number > 10f)
                                throw new FormatException();
                            balance.DistanceMaxMultiplier = number;
                        }
                        else if (key.ToLowerInvariant() == "deposit_support_below")
                        {
                            // deposit_support_below accepts only true or false.
                            string flag = (value ?? "").Trim().ToLowerInvariant();
                            if (flag != "true" && flag != "false")
                                throw new FormatException();
                            balance.DepositSupportBelow = flag == "true";
                        }
                        else if (key.ToLowerInvariant() == "remove_buried_remains"
                            || key.ToLowerInvariant() == "buried_margin"
                            || key.ToLowerInvariant() == "buried_ore_drops")
                        {
                            string setting = key.ToLowerInvariant();
                            // The text is lower-cased before it is checked and stored, so "TRUE"
                            // is kept as "true".
                            string flag = (value ?? "").Trim().ToLowerInvariant();
                            if (setting == "remove_buried_remains"
                                || setting == "buried_ore_drops")
                            {
                                if (flag != "true" && flag != "false")
                                    throw new FormatException();
                            }
                            // buried_margin is checked as a number from 0 to 5 but stored as its
                            // lower-cased text.
                            if (setting == "buried_margin")
                            {
                                float margin;
                                if (!float.TryParse(flag,
                                    System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    out margin) || margin < 0f || margin > 5f)
                                    throw new FormatException();
                            }
                            // All three buried keys go into Extra["mining"] as lower-cased text
                            // under the lower-cased key.
                            Dictionary<string, string> miningQol;
                            if (!balance.Extra.TryGetValue("mining", out miningQol))
                            {
                                miningQol = new Dictionary<string, string>(
                                    StringComparer.OrdinalIgnoreCase);
                                balance.Extra["mining"] = miningQol;
                            }
                            miningQol[setting] = flag;
                        }
                        else
                        balance.Mining[key] = Balance.Drops(value);
                    }
                    else if (section == "cost")
                    {
                        // Reqs parses the value. Costs is keyed by the key as written, and a later
                        // line for the same key replaces the earlier entry.
                        balance.Costs[key] = Balance.Reqs(value);
                    }
                    else if (section == "health")
                    {
                        // Health must be above 0 and at most 100000. For example, "Wall = 400"
                        // stores 400.
                        float health = Balance.Num(value);
                        if (health <= 0f || health > 100000f)
                            throw new FormatException();
                        balance.Health[key] = health;
                    }
                    else if (section == "stone_support")
                    {
                        // The key is recorded whatever the value is.
                        balance.StoneSupport.Add(key);
                    }
                    else if (section == "hidden_pieces")
                    {
                        // The line must be a bare name. Even "name =" gives value "" rather than
                        // null and is reported.
                        if (value != null || key.Length == 0)
                            throw new FormatException();
                        // Only the key is kept. A bare name with any trailing spaces has already
                        // been trimmed.
                        balance.HiddenPieces.Add(key);
                    }
                    else if (section == "unlock_after")
                    {
                        // For example, "Forge = Bronze" stores UnlockAfter["Forge"] = "bronze".
                        string unlockSource = (value ?? "").Trim();
                        // Neither side may contain spaces or tabs, and the source may not contain
                        // commas. It therefore names exactly one thing. The source is stored
                        // lower-cased.
                        if (key.Length == 0 || unlockSource.Length == 0
                            || key.IndexOfAny(new char[] { ' ', '\t' }) >= 0
                            || unlockSource.IndexOfAny(new char[] { ' ', '\t', ',' }) >= 0)
                            throw new FormatException();
                        // A later line for the same key replaces its source.
                        balance.UnlockAfter[key] = unlockSource.ToLowerInvariant();
                    }
                    else if (section == "support")
                    {
                        // Only a value that starts with a letter or sign is passed to Enum.Parse,
                        // so a bare number is not taken as a material. An unknown name makes
                        // Enum.Parse throw, and IsDefined rejects a value that names no declared
                        // member.
                        string derived = (value ?? "").Trim();
                        // enum NAMES only
                        if (derived.Length == 0 || Char.IsDigit(derived[0]))
                            throw new FormatException();
                        // The final true makes the name match ignore case, so "wood" and "Wood"
                        // parse the same way.
                        WearNTear.MaterialType type = (WearNTear.MaterialType)Enum.Parse(
                            typeof(WearNTear.MaterialType), derived, true);
                        // A comma list such as "Wood, Stone" can parse into a combined value.
                        // IsDefined fails it unless that value equals a declared member.
                        if (!Enum.IsDefined(typeof(WearNTear.MaterialType), type))
                            throw new FormatException();
                        // Support is keyed by the piece key as written, and a later line replaces
                        // the material.
                        balance.Support[key] = type;
                    }
                    else if (section == "support_loss")
                    {
                        float vertical;
                        float horizontal;
                        string family;
                        float mult;
                        // mult caps vertical_loss and limit caps horizontal_loss. For example,
                        // with mult 0.5, a vertical_loss of 0.5 passes and 0.5001 fails.
                        float limit;
                        // The key must be one that SupportLoss.Vanilla knows. That call supplies
                        // the family the values are stored under and the caps (mult, limit) the
                        // values are checked against.
                        if (!CalvaTec.SupportLoss.Vanilla(key, out family, out mult, out limit))
                            throw new FormatException();
                        string[] parts = Balance.Split(value ?? "");
                        // Exactly four words are required, two names and two numbers, so a pair
                        // missing from the value is reported.
                        if (parts.Length != 4)
                            throw new FormatException();
                        vertical = -1f;
                        horizontal = -1f;
                        // The value must be exactly two "name number" pairs, in either order. For
                        // example, "vertical_loss 0.1 horizontal_loss 0.2" or the same with the
                        // pairs swapped both work. The -1 start values make a second vertical_loss
                        // or horizontal_loss pair fail.
                        for (int part = 0; part < 4; part += 2)
                        {
                            // Pair names are matched in lower case, so "Vertical_Loss" works too.
                            string derived = parts[part].ToLowerInvariant();
                            if (derived == "vertical_loss" && vertical < 0f)
                                vertical = Balance.Num(parts[part + 1]);
                            else if (derived == "horizontal_loss" && horizontal < 0f)
                                horizontal = Balance.Num(parts[part + 1]);
                            else
                                throw new FormatException();
                        }
                        // Both losses must be above zero and no higher than the caps from Vanilla.
                        // The 0.000001 slack lets a value typed equal to the cap survive float
                        // rounding.
                        if (vertical <= 0f || horizontal <= 0f
                            || vertical > mult + 0.000001f
                            || horizontal > limit + 0.000001f)
                            throw new FormatException();
                        // Stored under the family, not the key. Two keys in the same family
                        // overwrite each other, and the last line wins.
                        balance.SupportLoss[family] = new float[]
                        {
                            vertical, horizontal
                        };
                    }
                    else if (section == "cleanup")
                    {
                        // The counter goes up before the key is checked, so unknown and bad
                        // cleanup lines are counted as well.
                        balance.RetiredCleanupLines++;
                        string setting = key.ToLowerInvariant();
                        if (setting == "allow_local_host")
                        {
                            string flag = (value ?? "").Trim().ToLowerInvariant();
                            if (flag != "true" && flag != "false")
                                throw new FormatException();
                            // allow_local_host accepts only true or false.
                            balance.CleanupLocalHost = flag == "true";
                        }
                        else if (setting == "hashes" || setting == "count_hashes")
                        {
                            // Comma-separated prefab hashes, "none" skipped; one bad entry fails
                            // the whole line, which then adds nothing.
                            List<int> hashes = new List<int>();
                            // int.Parse throws on a non-integer or out-of-range hash, and that
                            // throw goes straight to the catch. Good lines add to the lists across
                            // repeats, and duplicates are not removed.
                            foreach (string item in (value ?? "").Split(','))
                            {
                                string trimmed = item.Trim();
                                if (trimmed.Length != 0 && trimmed.ToLowerInvariant() != "none")
                                    hashes.Add(int.Parse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture));
                            }
                            (setting == "hashes" ? balance.CleanupHashes : balance.CountHashes).AddRange(hashes);
                        }
                        else if (setting == "count_mods")
                        {
                            // Mod names keep their case and accumulate across lines with no
                            // duplicate check.
                            foreach (string item in (value ?? "").Split(','))
                            {
                                string name = item.Trim();
                                if (name.Length != 0 && name.ToLowerInvariant() != "none")
                                    balance.CountMods.Add(name);
                            }
                        }
                        else
                            throw new FormatException();
                    }
                    else if (section == "support_fine_wood")
                    {
                        // This is the same bare-name rule as hidden_pieces: "Name" is accepted,
                        // and "Name =" is reported.
                        if (value != null || key.Length == 0)
                            throw new FormatException();
                        balance.SupportFineWood.Add(key);
                    }
                    else if (section == "ships")
                    {
                        string setting = key.ToLowerInvariant();
                        if (setting == "light_intensity_max")
                        {
                            // light_intensity_max accepts 0 to 8.
                            float number = Balance.Num(value);
                            if (number < 0f || number > 8f)
                                throw new FormatException();
                            balance.ShipLightMax = number;
                        }
                        else if (setting == "lamp_heat")
                        {
                            // lamp_heat is stored lower-cased, so "Warm" is kept as "warm".
                            string derived = (value ?? "").Trim().ToLowerInvariant();
                            if (derived != "warm" && derived != "heat"
                                && derived != "none")
                                throw new FormatException();
                            balance.ShipLampHeat = derived;
                        }
                        else if (setting == "passenger_hud"
                            || setting == "passenger_zoom"
                            || setting == "wind_speed_hud")
                        {
                            // These three HUD and zoom flags accept only true or false, each
                            // setting its own bool.
                            string flag = (value ?? "").Trim().ToLowerInvariant();
                            if (flag != "true" && flag != "false")
                                throw new FormatException();
                            if (setting == "passenger_hud")
                                balance.ShipPassengerHud = flag == "true";
                            else if (setting == "passenger_zoom")
                                balance.ShipPassengerZoom = flag == "true";
                            else
                                balance.ShipWindSpeedHud = flag == "true";
                        }
                        else if (setting == "player_damage")
                        {
                            string flag = (value ?? "").Trim().ToLowerInvariant();
                            if (flag != "true" && flag != "false")
                                throw new FormatException();
                            // player_damage accepts only true or false.
                            balance.ShipPlayerDamage = flag == "true";
                        }
                        else if (setting == "storm_camera_players")
                        {
                            // Each line builds a new set, so the last storm_camera_players line
                            // replaces earlier ones. death_skill_loss_vanilla_players and
                            // seasons_look_only players add into an existing set instead.
                            HashSet<long> pids = new HashSet<long>();
                            // PlayerIds fills the new set from the value, and the assignment below
                            // replaces the old set.
                            Balance.PlayerIds(value, pids);
                            balance.ShipStormCameraPlayers = pids;
                        }
                        else
                            throw new FormatException();
                    }
                    else if (section == "comfort")
                    {
                        // The value must be two words: a comfort group name and a whole number.
                        string[] parts = Balance.Split(value ?? "");
                        if (parts.Length != 2)
                            throw new FormatException();
                        // The parse result is discarded. The call only makes an unknown comfort
                        // group throw and be reported. The group text is stored as written.
                        Enum.Parse(typeof(Piece.ComfortGroup), parts[0], true);
                        // The group has already passed Enum.Parse at this point, so a bad number
                        // is the only failure left.
                        float number = Balance.Num(parts[1]);
                        // Comfort must be a whole number from 0 to 10. For example, "Fire 2"
                        // stores ("Fire", 2).
                        if (number < 0f || number > 10f || number != Math.Floor(number))
                            throw new FormatException();
                        // Comfort is keyed by the key as written, and a later line replaces the
                        // pair.
                        balance.Comfort[key] = new KeyValuePair<string, int>(
                            parts[0], (int)number);
                    }
                    else if (section == "seasons")
                    {
                        // This flag is stored as text in Extra["seasons"] under a fixed lower-case
                        // name, whatever case the key was written in.
                        if (key.ToLowerInvariant() == "exempt_trees_only_online")
                        {
                            string flag = (value ?? "").Trim().ToLowerInvariant();
                            if (flag != "true" && flag != "false")
                                throw new FormatException();
                            Dictionary<string, string> seasonsQol;
                            if (!balance.Extra.TryGetValue("seasons", out seasonsQol))
                            {
                                seasonsQol = new Dictionary<string, string>(
                                    StringComparer.OrdinalIgnoreCase);
                                balance.Extra["seasons"] = seasonsQol;
                            }
                            seasonsQol["exempt_trees_only_online"] = flag;
                            continue;
                        }
                        if (key.ToLowerInvariant() == "exempt_own_pickables")
                        {
                            string flag = (value ?? "").Trim().ToLowerInvariant();
                            if (flag != "true" && flag != "false")
                                throw new FormatException();
                            // exempt_own_pickables accepts only true or false and sets a bool
                            // field.
                            balance.SeasonExemptOwnPickables = flag == "true";
                            continue;
                        }
                        if (key.ToLowerInvariant() == "exempt_growth_speed")
                        {
                            // exempt_growth_speed accepts 0 to 10.
                            float number = Balance.Num(value);
                            if (number < 0f || number > 10f)
                                throw new FormatException();
                            balance.SeasonExemptGrowth = number;
                            continue;
                        }
                        // Any seasons key other than the four handled here is reported.
                        if (key.ToLowerInvariant() != "exempt_players")
                            throw new FormatException();
                        string list = (value ?? "").Trim();
                        // The same collect-then-report rule applies here. Valid nonzero ids are
                        // kept and accumulate across lines, and the line is reported once if any
                        // id failed.
                        bool bad = false;
                        if (list.Length > 0 && list.ToLowerInvariant() != "none")
                        {
                            foreach (string item in list.Split(','))
                            {
                                string trimmed = item.Trim();
                                if (trimmed.Length == 0)
                                    continue;
                                long parsed;
                                // For example, "5, 0, 7" keeps 5 and 7, then reports the line
                                // because of the 0.
                                if (!long.TryParse(trimmed,
                                    (System.Globalization.NumberStyles.Integer),
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    out parsed) || parsed == 0L)
                                    bad = true;
                                else if (!balance.SeasonExempt.Contains(parsed))
                                    balance.SeasonExempt.Add(parsed);
                            }
                        }
                        if (bad)
                            throw new FormatException();
                    }
                    else if (section == "fire")
                    {
                        // Words are matched in lower case, so "MAX 20 BURN 5000" is accepted.
                        string[] parts = Balance.Split(value ?? "");
                        // The format is "max M burn B", with M from 1 to 1000 and B from 100 to
                        // 1000000.
                        if (parts.Length != 4 || parts[0].ToLowerInvariant() != "max"
                            || parts[2].ToLowerInvariant() != "burn")
                            throw new FormatException();
                        float max = Balance.Num(parts[1]);
                        float burn = Balance.Num(parts[3]);
                        if (max < 1f || max > 1000f || burn < 100f || burn > 1000000f)
                            throw new FormatException();
                        // For example, "Hearth = max 20 burn 5000" stores {20, 5000} under
                        // "Hearth".
                        balance.Fire[key] = new float[] { max, burn };
                    }
                    else if (section == "warmth")
                    {
                        // heat_zone_scale is checked first and ends with continue, so it can never
                        // be a warmth key name. It accepts 0.25 to 4.
                        if (key.ToLowerInvariant() == "heat_zone_scale")
                        {
                            float number = Balance.Num(value);
                            if (number < 0.25f || number > 4f)
                                throw new FormatException();
                            balance.HeatZoneScale = number;
                            continue;
                        }
                        string[] parts = Balance.Split(value ?? "");
                        // preset is "" when the value has no words, which sends the line to the
                        // throw at the end.
                        string preset = parts.Length > 0
                            ? parts[0].ToLowerInvariant() : "";
                        // Warmth is "none", or "heat R" / "warm R" with R above 0 and at most 50.
                        if (preset == "none" && parts.Length == 1)
                            balance.Warmth[key] =
                                new KeyValuePair<string, float>("none", 0f);
                        else if ((preset == "heat" || preset == "warm")
                            && parts.Length == 2)
                        {
                            // For example, "warm 5" stores ("warm", 5). The preset word is
                            // lower-cased, so "Warm 5" stores "warm" too.
                            float range = Balance.Num(parts[1]);
                            if (range <= 0f || range > 50f)
                                throw new FormatException();
                            balance.Warmth[key] =
                                new KeyValuePair<string, float>(preset, range);
                        }
                        else
                            throw new FormatException();
                    }
                    else if (section == "fuel_system")
                    {
                        string[] parts = Balance.Split(value ?? "");
                        // The format is "twin <name> max M", with M from 1 to 1000.
                        if (parts.Length != 4 || parts[0].ToLowerInvariant() != "twin"
                            || parts[2].ToLowerInvariant() != "max")
                            throw new FormatException();
                        // twinMax must be from 1 to 1000.
                        float twinMax = Balance.Num(parts[3]);
                        if (twinMax < 1f || twinMax > 1000f)
                            throw new FormatException();
                        // For example, "Smelter = twin Kiln max 50" stores ("Kiln", 50). The twin
                        // name keeps its case.
                        balance.FuelSystem[key] =
                            new KeyValuePair<string, float>(parts[1], twinMax);
                    }
                    else if (section == "durability")
                    {
                        string[] parts = Balance.Split(value ?? "");
                        // A value of one or two words is accepted. A bare key or three words are
                        // reported.
                        if (parts.Length < 1 || parts.Length > 2)
                            throw new FormatException();
                        float sharp = Balance.Num(parts[0]);
                        // The optional second number may carry a leading '+'. For example, "200
                        // +50" stores {200, 50}, and "200" alone stores {200, 0}.
                        float dull = parts.Length == 2
                            ? Balance.Num(parts[1].TrimStart('+')) : 0f;
                        // sharp must be from 1 to 100000, and dull from 0 to 100000.
                        if (sharp < 1f || sharp > 100000f || dull < 0f || dull > 100000f)
                            throw new FormatException();
                        balance.Durability[key] = new float[] { sharp, dull };
                    }
                    else if (section == "name")
                    {
                        // Both a bare key (null) and "key =" ("") are reported.
                        if (string.IsNullOrEmpty(value))
                            throw new FormatException();
                        // The name is stored trimmed and may contain '=' but never '#'. A later
                        // line for the same key replaces it.
                        balance.Names[key] = value;
                    }
                    else if (section == "lightkeeper")
                    {
                        string setting = key.ToLowerInvariant();
                        if (setting == "cover_all_fires")
                        {
                            // The three lightkeeper flags (cover_all_fires, no_area_stack and
                            // keep_open_ownership) each accept only true or false.
                            string flag = (value ?? "").Trim().ToLowerInvariant();
                            if (flag != "true" && flag != "false")
                                throw new FormatException();
                            balance.LightkeeperCoverAllFires = flag == "true";
                        }
                        else if (setting == "no_area_stack")
                        {
                            string flag = (value ?? "").Trim().ToLowerInvariant();
                            if (flag != "true" && flag != "false")
                                throw new FormatException();
                            balance.LightkeeperNoAreaStack = flag == "true";
                        }
                        else if (setting == "keep_open_ownership")
                        {
                            string flag = (value ?? "").Trim().ToLowerInvariant();
                            if (flag != "true" && flag != "false")
                                throw new FormatException();
                            balance.LightkeeperKeepOwnership = flag == "true";
                        }
                        else if (setting == "wood_substitutes")
                        {
                            // Wood names keep their case, accumulate across lines, and skip names
                            // already listed.
                            foreach (string item in (value ?? "").Split(','))
                            {
                                string name = item.Trim();
                                if (name.Length != 0 && name.ToLowerInvariant() != "none"
                                    && !balance.LightkeeperWoods.Contains(name))
                                    balance.LightkeeperWoods.Add(name);
                            }
                        }
                        else if (setting == "wood_fuel_values")
                        {
                            // Fuel values are gathered into a fresh table and assigned only at the
                            // end. A bad entry leaves the previous wood_fuel_values line in
                            // effect, and a good line replaces it whole. Each entry is a name and
                            // a number from 0.05 to 20.
                            Dictionary<string, float> values =
                                new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
                            foreach (string item in (value ?? "").Split(','))
                            {
                                string entry = item.Trim();
                                if (entry.Length == 0 || entry.ToLowerInvariant() == "none")
                                    continue;
                                // Each comma-separated entry must split into exactly two words, a
                                // wood name and a number. For example, "Wood 1, FineWood 2.5"
                                // stores 1 and 2.5.
                                string[] parts = Balance.Split(entry);
                                if (parts.Length != 2)
                                    throw new FormatException();
                                float fuelValue = Balance.Num(parts[1]);
                                if (fuelValue < 0.05f || fuelValue > 20f)
                                    throw new FormatException();
                                // A name repeated within one line keeps its last value, and names
                                // are compared ignoring case.
                                values[parts[0]] = fuelValue;
                            }
                            balance.LightkeeperFuelValues = values;
                        }
                        else if (setting == "tar_torch_fuel")
                        {
                            // tar_torch_fuel accepts only true or false.
                            string flag = (value ?? "").Trim().ToLowerInvariant();
                            if (flag != "true" && flag != "false")
                                throw new FormatException();
                            balance.TarTorchFuel = flag == "true";
                        }
                        else if (setting == "tar_fuel_value")
                        {
                            // tar_fuel_value must be from 0.1 to 20.
                            float number = Balance.Num(value);
                            if (number < 0.1f || number > 20f)
                                throw new FormatException();
                            balance.TarFuelValue = number;
                        }
                        else
                            throw new FormatException();
                    }
                    else if (section == "seasons_look_only")
                    {
                        string setting = key.ToLowerInvariant();
                        if (setting == "players")
                        {
                            // Ids from repeated players lines add into the same set.
                            Balance.PlayerIds(value, balance.SeasonsLookOnlyPlayers);
                        }
                        else if (setting == "keep_breeding_seasons")
                        {
                            string flag = (value ?? "").Trim().ToLowerInvariant();
                            if (flag != "true" && flag != "false")
                                throw new FormatException();
                            // keep_breeding_seasons accepts only true or false.
                            balance.SeasonsKeepBreeding = flag == "true";
                        }
                        else
                            throw new FormatException();
                    }
                    else if (section == "immersion")
                    {
                        string setting = key.ToLowerInvariant();
                        if (setting == "enabled")
                        {
                            string flag = (value ?? "").Trim().ToLowerInvariant();
                            if (flag != "true" && flag != "false")
                                throw new FormatException();
                            // enabled accepts only true or false.
                            balance.ImmersionEnabled = flag == "true";
                        }
                        else if (setting == "exclude_players")
                        {
                            // Each line builds a new set, so the last exclude_players line
                            // replaces earlier ones, as with storm_camera_players.
                            HashSet<long> excluded = new HashSet<long>();
                            Balance.PlayerIds(value, excluded);
                            balance.ImmersionExcludePlayers = excluded;
                        }
                        else
                            throw new FormatException();
                    }
                    else if (section == "fishnet")
                    {
                        string setting = key.ToLowerInvariant();
                        if (setting == "sec_per_fish")
                        {
                            // sec_per_fish accepts 0 to 86400 seconds, which is up to one day.
                            float number = Balance.Num(value);
                            if (number < 0f || number > 86400f)
                                throw new FormatException();
                            balance.FishnetSecondsPerFish = number;
                        }
                        else if (setting == "max_fish")
                        {
                            float number = Balance.Num(value);
                            // The int cast check requires a whole number of fish.
                            if (number < 0f || number > 1000f || number != (int)number)
                                throw new FormatException();
                            // The number is whole and at most 1000, so the cast keeps its value.
                            balance.FishnetMaxFish = (int)number;
                        }
                        else if (setting == "catch_up")
                        {
                            string flag = (value ?? "").Trim().ToLowerInvariant();
                            if (flag != "true" && flag != "false")
                                throw new FormatException();
                            // catch_up accepts only true or false.
                            balance.FishnetCatchUp = flag == "true";
                        }
                        else if (setting == "banned_fish")
                        {
                            // Banned fish names keep their case and accumulate across lines.
                            foreach (string item in (value ?? "").Split(','))
                            {
                                string name = item.Trim();
                                if (name.Length != 0 && name.ToLowerInvariant() != "none")
                                    balance.FishnetBannedFish.Add(name);
                            }
                        }
                        else
                            throw new FormatException();
                    }
                    else if (section == "raid_drops")
                    {
                        // "item:chance" entries separated by commas or
                        // spaces; "all" covers every item, "none" is skipped
                        string drops = (value ?? "").Replace('\t', ' ');
                        // Both Replace loops repeat because one pass removes only one space per
                        // gap: "Coins  :" becomes "Coins :" after the first pass. Folding the
                        // spaces around each colon keeps "Coins : 0.5" as one token before the
                        // split on spaces below.
                        while (drops.Contains(" :"))
                            drops = drops.Replace(" :", ":");
                        while (drops.Contains(": "))
                            drops = drops.Replace(": ", ":");
                        // Tabs were turned into spaces above, so commas, spaces and tabs all
                        // separate entries. For example, "Coins : 0.5, Amber" yields the tokens
                        // "Coins:0.5" and "Amber".
                        string[] entries = drops.Split(new char[] { ',', ' ' },
                            StringSplitOptions.RemoveEmptyEntries);
                        // An empty value, or one made only of separators, is reported. A value of
                        // just "none" passes this check and stores an empty table for the key.
                        if (entries.Length == 0)
                            throw new FormatException();
                        // The table ignores case, so "coins" and "Coins" on one line fill one
                        // entry, and the later one wins.
                        Dictionary<string, float> chances =
                            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
                        foreach (string entry in entries)
                        {
                            // The entries were split on spaces, so the Trim here changes nothing.
                            string trimmed = entry.Trim();
                            // A "none" entry is skipped, even when other entries on the line are
                            // valid.
                            if (trimmed.ToLowerInvariant() == "none")
                                continue;
                            string item = trimmed;
                            // An entry without a colon keeps chance 0, so "Amber" alone means a 0
                            // chance, not "use a default".
                            float chance = 0f;
                            // Only the first colon splits the entry, so "Coins:0.5" gives item
                            // "Coins" and chance 0.5.
                            int colon = trimmed.IndexOf(':');
                            if (colon >= 0)
                            {
                                item = trimmed.Substring(0, colon).Trim();
                                // chance must be from 0 to 1 inclusive.
                                chance = Balance.Num(trimmed.Substring(colon + 1));
                                if (chance < 0f || chance > 1f)
                                    throw new FormatException();
                            }
                            // The item must contain at least one ASCII letter. This rejects a lone
                            // number, such as a stray "0.5" left after a missing colon.
                            if (item.Length == 0 || item.IndexOfAny(
                                "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz"
                                    .ToCharArray()) < 0)
                                throw new FormatException();
                            // Only "all" is lower-cased, in any spelling. Other item names keep
                            // their case, and the table ignores case on lookup.
                            chances[item.ToLowerInvariant() == "all" ? "all" : item] = chance;
                        }
                        // The table is built locally and stored only after every entry passes. A
                        // bad entry therefore leaves the key's earlier table in place. A later
                        // line for the same key replaces it whole.
                        balance.RaidDrops[key] = chances;
                    }
                    else
                        throw new FormatException();
                }
                catch (Exception)
                {
                    // Record the bad line instead of skipping it silently.
                    balance.Problems.Add(
                        "line " + (index + 1) + " [" + section + "]: "
                        + lines[index].Trim());
                }
            }
            return balance;
        }
    #endregion

    }
}
