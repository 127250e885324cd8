/*
 * Holds the built-in text of the balance file and merges its missing sections into the text of an
 * existing file. The defaults are one string of '\n'-separated lines grouped under [section]
 * headers. They hold "name = value" lines, bare prefab-name lines and # notes. WithMissingSections
 * first collects, case-insensitively, the section headers the given text already has. It then
 * walks the defaults section by section and copies every section the text lacks, except sections
 * in OptInSections and single lines that IsOptInLine picks out. The copied lines go after the
 * original text under a marker note, the copied section names come back through the out list, and
 * sections that already exist are never changed, even when they lack keys the defaults have.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PrireTo
{
    internal partial class Balance
    {
        /// <summary>
        /// Every header here sits alone on its line with no trailing note, because
        /// WithMissingSections finds headers in this text by the trimmed line only and does not cut
        /// at '#'. The notes before the first header belong to no section, so they are never
        /// copied. Some sections, such as [stone_support], [hidden_pieces] and [support_fine_wood],
        /// hold one bare name per line. [durability] holds only a note, so copying it adds just a
        /// header and that note. The closing '\n' leaves an empty last element after Split, which
        /// becomes one extra blank line when the last section is copied.
        /// </summary>
        private const string DefaultFileText =
            "# QuanoVel balance file.\n" +
            "# In multiplayer only the SERVER copy counts: players receive it when they join.\n" +
            "# Edit on the server, restart the server, done - no pack update needed.\n" +
            "# Lines: \"name = value\". Anything after # is a note. Unknown pieces or items are skipped and logged.\n" +
            "\n" +
            "[anchor]\n" +
            "# Balrond Shipyard Anchor (SledgeAnchor): base damage, then +per upgrade level.\n" +
            "# Vanilla: iron sledge 55 blunt +6; iron pickaxe 33 pickaxe +5.\n" +
            "blunt = 42 +4\n" +
            "pierce = 10 +1\n" +
            "pickaxe = 30 +4\n" +
            "# Recipe: item amount +per upgrade level.\n" +
            "recipe = Iron 44 +22, LeatherScraps 20 +10, Chain 4 +1, TrophySerpent 1\n" +
            "\n" +
            "[torch]\n" +
            "# Warm radius around a LIT torch or sconce, in metres (removes Cold/Freezing; never gives Rested). ZalneNex: 1.5 m.\n" +
            "radius = 1.5\n" +
            "# Candles and other small flames (ZalneNex: 0.5 m).\n" +
            "small_radius = 0.5\n" +
            "# Summer daytime: a torch in your hand heats you (Seasons' summer heat meter) at this many times the rate of standing in\n" +
            "# direct sun - in shade or indoors too. ZalneNex: 1. 0 = off.\n" +
            "held_summer_heat = 1\n" +
            "\n" +
            "[craters]\n" +
            "# Creature terrain damage (craters). Server-owned like everything else here. Creature = <depth m> <radius m>;\n" +
            "# All values are the crater mod's tuned table x0.925; depths (and max_depth) x0.75 more (ZalneNex 2026-10-13); bosses x0.8 on top.\n" +
            "# the depth grows by star_bonus per star, then biome hardness ([terrain]) and the wall band apply. 0 depth = never digs.\n" +
            "enabled = true\n" +
            "max_depth = 1.734\n" +
            "star_bonus = 0.5\n" +
            "cooldown = 3\n" +
            "contact_radius = 2.5\n" +
            "# respect_wards: true = no creature craters inside an enabled ward; false = creatures dig inside wards too (ZalneNex 2026-10-10)\n" +
            "respect_wards = false\n" +
            "claim_ownership = true\n" +
            "# protect_bed_owners (ZalneNex 2026-10-06: Halvar only): no creature craters within protect_bed_radius metres of any bed\n" +
            "# these players claimed (player IDs, comma-separated; none = off). Follows the bed if it moves. 1723951585 = Halvar.\n" +
            "protect_bed_owners = 1723951585\n" +
            "protect_bed_radius = 60\n" +
            "Greyling = 0 0.315\n" +
            "Boar = 0.04 0.426\n" +
            "Eikthyr = 0.278 3.7\n" +
            "Greydwarf = 0.029 0.315\n" +
            "Greydwarf_Elite = 0.231 2.461\n" +
            "Troll = 0.434 4.625\n" +
            "Bjorn = 0.278 2.96\n" +
            "gd_king = 0.578 7.715\n" +
            "Draugr_Elite = 0.029 0.315\n" +
            "BlobElite = 0 0.611\n" +
            "Abomination = 0.636 6.79\n" +
            "Bonemass = 0.648 8.639\n" +
            "Wolf = 0.069 0.74\n" +
            "Ulv = 0.069 0.74\n" +
            "Fenring = 0.087 0.925\n" +
            "Fenring_Cultist = 0.058 0.611\n" +
            "StoneGolem = 0.52 5.55\n" +
            "Dragon = 0 4.625\n" +
            "Goblin = 0.029 0.315\n" +
            "GoblinBrute = 0.289 3.09\n" +
            "BlobTar = 0 0.315\n" +
            "Lox = 0.376 4.014\n" +
            "GoblinKing = 0.694 9.25\n" +
            "Seeker = 0 0.315\n" +
            "SeekerBrute = 0.347 3.7\n" +
            "SeekerQueen = 0.462 6.161\n" +
            "Asksvin = 0.087 0.925\n" +
            "Morgen = 0.52 5.55\n" +
            "Fader = 0.694 9.25\n" +
            "Neck = 0 0.222\n" +
            "Greydwarf_Shaman = 0.028 0.296\n" +
            "Skeleton = 0.028 0.296\n" +
            "Skeleton_Meadows = 0.028 0.296\n" +
            "Skeleton_Poison = 0.035 0.37\n" +
            "Ghost = 0 0.185\n" +
            "Draugr = 0.035 0.37\n" +
            "Blob = 0 0.444\n" +
            "Surtling = 0 0.222\n" +
            "Wraith = 0 0.185\n" +
            "Hatchling = 0 0.37\n" +
            "Bat = 0 0.185\n" +
            "Bat_Swamp = 0 0.185\n" +
            "Deathsquito = 0 0.185\n" +
            "GoblinShaman = 0.035 0.37\n" +
            "Gjall = 0 5.92\n" +
            "Tick = 0 0.222\n" +
            "SeekerBrood = 0 0.222\n" +
            "Charred_Melee = 0.056 0.592\n" +
            "Charred_Twitcher = 0.028 0.296\n" +
            "Charred_Archer = 0.028 0.296\n" +
            "Goblin_Gem = 0.042 0.444\n" +
            "Frysling = 0.035 0.37\n" +
            "ElakingMole = 0.208 2.22\n" +
            "ElakingLantern = 0.042 0.444\n" +
            "JotunWarrior = 0.722 7.696\n" +
            "JotunWarriorDualWield = 0.722 7.696\n" +
            "JotunWitch = 0.416 4.44\n" +
            "FrozenKing = 0.867 9.25\n" +
            "Writhan = 0.555 5.92\n" +
            "Seal = 0.029 0.315\n" +
            "Elaking = 0.058 0.611\n" +
            "Moose = 0.173 1.85\n" +
            "Barka = 0.463 4.939\n" +
            "\n" +
            "[creatures]\n" +
            "# Replaces the Adjustable Taming Speed and Adjustable Breeding Limit mods. 0 = leave the game value.\n" +
            "# taming_time: seconds to tame (vanilla 1800). breeding_limit: tamed animals nearby before breeding stops; 0 = each animal's own\n" +
            "# game value (vanilla about 4 within 10 m; Ivar 2026-10-16: back to vanilla, was 10).\n" +
            "taming_time = 0\n" +
            "breeding_limit = 0\n" +
            "\n" +
            "[auto_feed]\n" +
            "# ZalneNex 3.3.9 (Ivar 2026-10-22, replaces Vapok-AutoFeedRedux with the same settings). A hungry tame finds food it eats in a player\n" +
            "# chest within range metres, walks to it and eats one item (its taming / fed timer as if fed by hand). Decided on the creature's owner.\n" +
            "# walk_to_chest false = eats from the chest without moving. walk_distance = how close it walks before eating (the mod's default was 2.5).\n" +
            "# must_reach true = it must really reach the chest: a fence / wall in the way means no food from that chest (Ivar 2026-10-22);\n" +
            "# false = as the old mod: it walks as far as it can and eats through the fence.\n" +
            "# banned_foods = item prefab names never taken from a chest (dropped on the ground they are still eaten as vanilla); empty = none.\n" +
            "# protect_chests: hits from creatures that can be tamed (tame or wild) do nothing to player chests.\n" +
            "# tamed_only false = like the mod, wild animals being tamed also eat from chests; true = only tamed ones. No line = these values.\n" +
            "enabled = true\n" +
            "range = 30\n" +
            "walk_to_chest = true\n" +
            "walk_distance = 1\n" +
            "banned_foods = SerpentMeat, BjornMeat, BoneMawSerpentMeat, GiantBloodSack\n" +
            "protect_chests = true\n" +
            "tamed_only = false\n" +
            "must_reach = true\n" +
            "\n" +
            "[qol]\n" +
            "# harvest_radius (2026-10-09, E24): picking by hand also picks every other pickable within harvest_radius_m metres.\n" +
            "# harvest_radius_m (2.0.4, Ivar 2026-10-16): 1 -> 1.125, the circle 0.25 m wider. 0.5 to 5; no line = 1.125.\n" +
            "harvest_radius = true\n" +
            "harvest_radius_m = 1.125\n" +
            "# auto_repair (replaces ComfyAutoRepair): using a crafting station repairs everything it can in your inventory.\n" +
            "# chest_names (replaces CustomChestName): hammer on your belt, Alt + Use on a chest to name it.\n" +
            "auto_repair = true\n" +
            "chest_names = true\n" +
            "chest_name_needs_tool = true\n" +
            "# quiet_unlock_players (ZalneNex 2026-10-08): player IDs (comma separated) who get no new item / recipe / piece popups -\n" +
            "# the pieces are still learned and in the hammer. 1723951585 = Halvar.\n" +
            "# 2026-10-21 (3.3.7, Ivar): Halvar's no-popups removed - nobody is listed.\n" +
            "quiet_unlock_players = none\n" +
            "# torch_rain_out (ZalneNex 2026-10-05): placed torches, sconces and braziers with no roof go dark while it rains (no light, heat or\n" +
            "# fuel use) and relight when it stops. Campfires, hearths, bonfires keep vanilla burn-low; ship lights are left alone.\n" +
            "torch_rain_out = true\n" +
            "# building_health (replaces Building Health Display): the piece you look at gets a red-yellow-green health bar plus health and integrity text.\n" +
            "building_health = true\n" +
            "# snow_sweep: with the Seasons mod, the hammer repair swing on a snowy piece sweeps its snow off (costs a swing of stamina); snow builds up again.\n" +
            "snow_sweep = true\n" +
            "# snow_fresh_clean: with the Seasons mod, a piece you build in winter starts with no snow and builds up from there.\n" +
            "snow_fresh_clean = true\n" +
            "# build_search_by_mod: the build menu search also finds pieces by the mod that added them (kingdom, architect, balrond, vanilla...).\n" +
            "build_search_by_mod = true\n" +
            "# share_map_pins (ZalneNex 2026-10-06; back ON 2026-10-21, 3.3.7): true = cartography tables share explored areas AND markers\n" +
            "# (vanilla: reading a table adds other players' markers; a shared marker you delete comes back the next time you read a table).\n" +
            "# false = explored areas only (markers already on maps stay).\n" +
            "share_map_pins = true\n" +
            "# pin_dedupe (Ivar 2026-10-21): reading a table does not add another player's pin when a pin with the same icon and the same\n" +
            "# name (spaces at the ends and upper/lower case ignored) is already on your map - yours or anyone's. Unnamed pins are never\n" +
            "# deduped. Nothing already on your map is removed or changed. false = vanilla (every pin is added).\n" +
            "pin_dedupe = true\n" +
            "# pin_dedupe_range_m (Ivar 2026-10-21: \"within 25 m\"): only a match within this many metres counts, so auto-named pins like\n" +
            "# \"Copper\" or \"Burial Chambers\" from different places still come through. 0 = a match anywhere on the map counts.\n" +
            "pin_dedupe_range_m = 25\n" +
            "# pin_toggles (Ivar 2026-10-21): two switches on the big map, above vanilla's \"Shared map\" (bottom right): \"Shared pins\"\n" +
            "# (off = other players' pins hidden on the big map and the minimap, not deleted) and \"Labels\" (off = icons only, no names).\n" +
            "# Each player's own choice, saved on their own PC in BepInEx\\config\\ZalneNex.mappins.txt; first time: Shared pins on, Labels off.\n" +
            "# false = no switches, every pin and name shown (vanilla).\n" +
            "pin_toggles = true\n" +
            "# keybinds_page (Ivar 2026-10-21, 3.3.7): Settings > Controls gets a \"ZalneNex\" heading under the vanilla keys with one row per\n" +
            "# pack key (ours and the other mods' - a mod that is not installed has no row); each player picks their own keys, saved on their\n" +
            "# own PC. false = the vanilla Controls page only. No line = true.\n" +
            "keybinds_page = true\n" +
            "# arch_pieces (Ivar 2026-10-09, E28): the Arch tab on the hammer - Wood beam 52/41/30 deg (custom lengths, every joint on a\n" +
            "# whole-metre column), Wood wall arch 52/41/30 deg (gable fill under them) and Wood pole 4 m, for the rounded 24 m hall. OPT-IN: a\n" +
            "# balance file without this line means OFF (never merged in from these defaults); the pieces stay registered either way.\n" +
            "arch_pieces = true\n" +
            "# no_skill_drain_minutes (ZalneNex 2026-10-10): after a respawn, dying again within this many minutes costs no skills (the\n" +
            "# \"No skill drain\" icon counts it down). The game's own is 10. 0 or no line = the game's own.\n" +
            "no_skill_drain_minutes = 12\n" +
            "# ward_locks_doors (ZalneNex 2026-10-10): false = wards no longer lock doors or gates - anyone can open and close them (doors that\n" +
            "# need a key still need it). Chests, building and taking things down stay protected by wards. true = the game's own.\n" +
            "ward_locks_doors = false\n" +
            "# ward_protects_terrain (ZalneNex 2026-10-13): false = wards no longer stop digging (pickaxe), the hoe or the cultivator - anyone\n" +
            "# can change the ground inside any ward. Building, removing and repairing stay protected. true = the game's own.\n" +
            "ward_protects_terrain = false\n" +
            "# no_fly (ZalneNex 2026-10-13): true = nobody can fly (devcommands \"fly\" / debug mode fly is refused and switched off). false = allowed.\n" +
            "no_fly = true\n" +
            "# vanilla_recipes (ZalneNex 2026-10-14): every vanilla item, build piece and ship uses its captured base-game recipe. Absent = off.\n" +
            "vanilla_recipes = true\n" +
            "# kingdom_ale_drunk (ZalneNex 2026-10-14): drinking Odin's Kingdom Ale makes you drunk for its 120 s - swaying view, blur,\n" +
            "# heat shimmer, hiccups and burps, and a puke when it wears off (no food lost). Looks and sounds only, no stat change. Absent = off.\n" +
            "kingdom_ale_drunk = true\n" +
            "# fun_drinks (ZalneNex 2026-10-14): four new drinks, the base made at the Mead ketill and fermented in Odin's Kingdom Ale Keg -\n" +
            "# Surtling Spritz, Wraith Gin, Greydwarf Grog and Moonshine. Each is 120 s of looks and sounds only (no stat, warmth or light) and\n" +
            "# shares Kingdom Ale's one-drink-at-a-time timer. Absent = off (the items stay registered; their recipes are hidden).\n" +
            "fun_drinks = true\n" +
            "# always_known_pieces (ZalneNex 2026-10-13): build pieces every player sees in the hammer without first picking up all their\n" +
            "# materials (piece prefab names). The cost is unchanged. VikingShip = the Longship (Shipyard's \"Drakkar\" recipe).\n" +
            "always_known_pieces = VikingShip\n" +
            "# ward_free_use (ZalneNex 2026-10-13): anyone can use these inside any ward - beehives, fermenters, sap collectors, the obliterator,\n" +
            "# signs and map tables (component names). Chests stay protected; doors have ward_locks_doors. none / no line = the game's own.\n" +
            "ward_free_use = Beehive, Fermenter, SapCollector, Incinerator, Sign, MapTable\n" +
            "# ward_radius (ZalneNex 2026-10-10): the radius in metres a ward protects (the game's own guard stone: 32). Every ward uses it,\n" +
            "# the ones already built too, so they shrink or grow with it. 0 or no line = the game's own.\n" +
            "ward_radius = 25\n" +
            "# ward_radius_players (ZalneNex 2026-10-13): wards placed by these players protect this radius instead (playerID:metres, ...).\n" +
            "# 2844542720 = Eirik: 10 m. Their wards already built change too. none / no line = everyone uses ward_radius.\n" +
            "ward_radius_players = 2844542720:10\n" +
            "\n" +
            "[winter]\n" +
            "# Winter Freezing (ZalneNex 2026-10-02), only while the Seasons mod says it is Winter. Freezing replaces Cold:\n" +
            "# 1) days start_day to end_day: Cold for more than cold_seconds real seconds in a row, not near a fire, becomes Freezing.\n" +
            "# 2) all winter: Wet means Freezing.   3) all winter: the middle night_minutes real minutes of each night (centred on midnight) are Freezing.\n" +
            "# No Freezing with frost resistance (gear or mead), near a fire AND under shelter, or inside a warm zone (lit torch). 0 night_minutes = no night rule.\n" +
            "# Timers (ZalneNex 2026-10-04, silent): out in the winter cold (cold or freezing weather, or wet) with no protection, nothing\n" +
            "# happens for cold_grace_seconds; then Cold. Once Cold, freezing weather or being wet becomes Freezing after\n" +
            "# freeze_grace_seconds more, and rule 1 counts cold_seconds of Cold. Rule 3 (midnight) is immediate. 0 = no timer.\n" +
            "# rested_grace_multiplier: while Rested, both grace timers are this many times longer (ZalneNex 2026-10-04: 2).\n" +
            "enabled = true\n" +
            "start_day = 7\n" +
            "end_day = 13\n" +
            "cold_seconds = 60\n" +
            "cold_grace_seconds = 60\n" +
            "freeze_grace_seconds = 60\n" +
            "rested_grace_multiplier = 2\n" +
            "night_minutes = 6\n" +
            "\n" +
            "[seasons]\n" +
            "# Season Exempt (ZalneNex 2026-10-06): players listed here (player IDs, comma-separated) are left alone by the seasons.\n" +
            "# Their OWN grown trees are left out of the seasons only while they are ONLINE (ZalneNex 2026-10-21, 3.3.7: offline, the trees follow the seasons like everyone's). Their berry bushes, mushrooms and every other planted pickable follow the\n" +
            "# [seasons_look_only] switch like everyone's (ZalneNex 2026-10-16; exempt_own_pickables = true = the old rule, them left out too). On their own machine\n" +
            "# the Season icon shows the season and day but changes nothing, normal food/stamina drain and Rested length, no Winter Freeze, only the normal\n" +
            "# weather's cold (Mountains and cold nights stay cold). The season look is unchanged. Empty = nobody.\n" +
            "# ZalneNex 2026-10-14 (3.3.1): their GROWING crops and saplings are no longer special - every plant follows the [crops] crop switch\n" +
            "# (vanilla_growth_speed while Halvar or Bjarke is online, off_crop_speed otherwise). exempt_growth_speed is retired (an old line is ignored).\n" +
            "# Also for them (2026-10-06): their pickaxe digs and\n" +
            "# drops like vanilla ([terrain] ground health/hardness and [mining] bonus stone/ore do not apply to their swings).\n" +
            "# Torches don't warm them (2026-10-06): no [torch] warm radius on placed torches, and no Seasons heat from a held torch.\n" +
            "# Fires keep the game's heat size for them ([warmth] heat_zone_scale is not applied on their machine).\n" +
            "# 2026-10-06: Halvar 1723951585 and his brother Bjarke -357758456 - IDs read from their beds and built pieces.\n" +
            "# 2026-10-21 (3.3.7): Torbjorn 2441016178 added - his personal seasons rules only; he is NOT in [seasons_look_only], so\n" +
            "# him being online changes nothing for anyone else.\n" +
            "exempt_players = 1723951585, -357758456, 2441016178\n" +
            "exempt_own_pickables = false\n" +
            "# exempt_trees_only_online (ZalneNex 2026-10-21, 3.3.7): true = an exempt player's own trees are left out of the seasons only while that\n" +
            "# player is online on the server; when they log out the trees turn seasonal like everyone's, and are left out again when they log in\n" +
            "# (shows within about 5 s). false = the old rule: their trees are always left out. Read live.\n" +
            "exempt_trees_only_online = true\n" +
            "\n" +
            "[snow]\n" +
            "# Winter snow curve on buildings (Snow Care, needs Seasons). The most snow a piece can hold, by day of winter: start_ceiling\n" +
            "# (0..1) on day 1 rising to full on peak_from, full until peak_to, then one step lower each day to none on bare_on, so spring\n" +
            "# arrives on bare roofs. Snow still only builds when it snows. curve = false leaves Seasons' own rules.\n" +
            "curve = true\n" +
            "start_ceiling = 0.4\n" +
            "peak_from = 11\n" +
            "peak_to = 17\n" +
            "bare_on = 20\n" +
            "\n" +
            "[terrain]\n" +
            "# Ground health (ZalneNex). Each pickaxe swing removes pickaxe damage / (ground_health x hardness) m3 of ground.\n" +
            "# 17.5 = the iron pickaxe digs exactly like vanilla on normal ground; antler about half, black metal about 1.5x.\n" +
            "# max_dig caps one swing at that many vanilla swings. 0 ground_health = vanilla digging.\n" +
            "# hardness.<Biome>: >1 harder ground, <1 softer. Creature craters use the same hardness.\n" +
            "# dig_depth: how many metres below the original ground digging can reach (bedrock). Vanilla 8. Building UP stays +8 m.\n" +
            "dig_depth = 12\n" +
            "ground_health = 17.5\n" +
            "max_dig = 2\n" +
            "# Creature craters: ground more than this many metres above where the blow landed (terrain walls, cliffs) is worn\n" +
            "# down from the top by the blow own crater depth instead of being cut to the floor. 0 = off (vanilla: a blow at\n" +
            "# the foot of a terrain wall takes the whole column).\n" +
            "crater_wall_band = 1\n" +
            "# seam_fix (ZalneNex 3.3.6, Ivar 2026-10-16: the tear in the deep trench): ground edits reach every ground patch their real brush\n" +
            "# touches (AdvancedTerrainModifiers' Shift+scroll size + 1 m), ATM never resizes another player's edit, creature craters +1 m - no\n" +
            "# more rips at the 64 m patch seams. false = the old behaviour. No line = true.\n" +
            "seam_fix = true\n" +
            "# atm16_double_offset_fix (ZalneNex 3.3.7, Ivar 2026-10-21: AdvancedTerrainModifiers 1.6.0 with our terrain): with seam_fix on,\n" +
            "# a terrain tool's ground patches are found with the radius the edit really gets (ATM's Shift+scroll size counted once) + 1 m.\n" +
            "# ATM 1.6 already widens the tool before that search; false = the 3.3.6 margin, which then adds the size a second time\n" +
            "# (more patches touched, no ground changed). No line = true.\n" +
            "atm16_double_offset_fix = true\n" +
            "# sharpness_session_only (ZalneNex 3.3.7, Ivar 2026-10-21: \"Both reset on close\"): each hoe / cultivator tool remembers its\n" +
            "# Ctrl+scroll sharpness for the game session only (BepInEx\\config\\QuanoVel.hoe-sharpness.txt is no longer read or written;\n" +
            "# an old file is left alone). Every tool starts at 50% after Valheim starts. false = remembered across restarts in that file.\n" +
            "sharpness_session_only = true\n" +
            "hardness.Swamp = 0.67\n" +
            "hardness.Mistlands = 1.2\n" +
            "hardness.AshLands = 1.5\n" +
            "hardness.Mountain = 1.67\n" +
            "hardness.DeepNorth = 1.67\n" +
            "\n" +
            "[mining]\n" +
            "# Extra drops. rock.X = rolled once per rock chunk that breaks (plain rocks and cliffs; ore deposits keep vanilla).\n" +
            "# terrain.X = rolled once per pickaxe dig, only where vanilla could still give stone (not at the dig-depth limit).\n" +
            "# X = All (everywhere) or a biome: Meadows BlackForest Swamp Mountain Plains Mistlands AshLands DeepNorth.\n" +
            "# Item percent [tier N]; tier = lowest pickaxe tier that gets it (0 antler, 1 bronze, 2 iron, 3 black metal),\n" +
            "# set to where vanilla gates that ore. water M = only within M metres of sea, lake or river.\n" +
            "# Flametal stays meteorite-only (ZalneNex). Vanilla ore deposits: each roll is 1 in 3 ore (about 1 ore per chunk).\n" +
            "# Metal (not flint) is vein_multiplier times as likely within vein_radius metres of a natural vein of that\n" +
            "# same metal (copper/tin deposit, silver vein, muddy scrap pile; untouched or part-mined).\n" +
            "# Dig stone (ZalneNex 2026-10-05): replaces vanilla 33% stone per pickaxe swing. A swing that removes a vanilla swing of\n" +
            "# ground (~1.9 m3) gives dig_stone_per_swing stone on average (0.43 = vanilla 33% + the earlier +10%), in proportion to the\n" +
            "# ground it really removes (antler pickaxe about half, black metal more), x (1 + stone_per_metre_bonus per metre below the\n" +
            "# original ground): 5 m down 1.5x, 12 m 2.2x. Restore ground pays / charges exactly the same per m3, layer by layer.\n" +
            "dig_stone_per_swing = 0.43\n" +
            "stone_per_metre_bonus = 0.10\n" +
            "vein_radius = 30\n" +
            "vein_multiplier = 2\n" +
            "# Metal (not flint) also scales with distance from the world centre inside the biome own vanilla range:\n" +
            "# nearest edge x distance_min_multiplier, farthest x distance_max_multiplier. Ranges: Meadows 0-5000 m,\n" +
            "# Black Forest 600-10000, Swamp 2000-6000 (8000 in newer worlds), Mountain 0-10000, Plains 3000-8000,\n" +
            "# Mistlands 6000-10000. The veins themselves always keep their vanilla drops.\n" +
            "distance_min_multiplier = 0.5\n" +
            "distance_max_multiplier = 1.5\n" +
            "rock.All = Flint 15\n" +
            "rock.BlackForest = CopperOre 4 tier 0, TinOre 4 tier 0 water 40\n" +
            "rock.Swamp = IronScrap 4 tier 0\n" +
            "rock.Mountain = SilverOre 4 tier 2\n" +
            "rock.Mistlands = IronScrap 4 tier 3, CopperScrap 4 tier 3\n" +
            "# Plains: flint only on purpose - black metal scrap stays a goblin drop (ZalneNex).\n" +
            "terrain.All = Flint 10\n" +
            "terrain.BlackForest = CopperOre 2 tier 0, TinOre 2 tier 0 water 40\n" +
            "terrain.Swamp = IronScrap 2 tier 0\n" +
            "terrain.Mountain = SilverOre 2 tier 2\n" +
            "terrain.Mistlands = IronScrap 2 tier 3, CopperScrap 2 tier 3\n" +
            "\n" +
            "[cost]\n" +
            "# Build cost: piece = Item amount, Item amount ...  (Balrond pieces, CoreWood / FineWood / Missing Pieces; the Odin mods use their own configs)\n" +
            "# Fishnet Trap (ZalneNex 2026-10-13): Balrond's cost doubled + 2 Iron (was FineWood 4, LeatherScraps 8, IronNails 14, CoalPaste 4, FishingBait 10).\n" +
            "FishnetTrap = FineWood 8, LeatherScraps 16, IronNails 28, CoalPaste 8, FishingBait 20, Iron 2\n" +
            "BCW_CoreWoodWall = RoundLog 4, Wood 1\n" +
            "BCW_CoreWoodWall1 = RoundLog 4, Wood 1\n" +
            "BCW_CoreWood_Floor = RoundLog 4, Wood 1\n" +
            "BCW_CoreWood_HalfWall = RoundLog 2, Wood 1\n" +
            "BCW_CoreWood_Roof26 = RoundLog 4, Wood 1\n" +
            "BCW_CoreWood_Roof45 = RoundLog 4, Wood 1\n" +
            "BCW_CoreWood_RoofICorner26 = RoundLog 4, Wood 2\n" +
            "BCW_CoreWood_RoofICorner45 = RoundLog 4, Wood 2\n" +
            "BCW_CoreWood_RoofOCorner26 = RoundLog 4, Wood 2\n" +
            "BCW_CoreWood_RoofOCorner45 = RoundLog 4, Wood 2\n" +
            "BCW_CoreWood_RoofTop26 = RoundLog 4\n" +
            "BCW_CoreWood_RoofTop45 = RoundLog 4\n" +
            "BCW_CoreWood_Stair = RoundLog 4\n" +
            "BCW_CoreWood_TrapDoor = RoundLog 6, Wood 1\n" +
            "BCW_CoreWood_WallRoof26 = RoundLog 4\n" +
            "BCW_CoreWood_WallRoof45 = RoundLog 4\n" +
            "BCW_CoreWood_WallRoofTop26 = RoundLog 4\n" +
            "BCW_CoreWood_WallRoofTop45 = RoundLog 4\n" +
            "BCW_CoreWood_WallRoof_UpsideDown26 = RoundLog 4\n" +
            "BCW_CoreWood_WallRoof_UpsideDown45 = RoundLog 4\n" +
            "BFP_FenceGate = FineWood 4, BronzeNails 8\n" +
            "# Balrond's Plot Fence family by the metre (ZalneNex 2026-10-16, Ivar: \"balance them based on cost, scaled to vanilla\"): the game's\n" +
            "# Wood Fence (wood_fence, 2 m) costs Wood 1 = Wood 0.5 per metre; gates (2.0.4, Ivar) at the game's own fence gate's rate\n" +
            "# (wood_fence_gate, 2 m: Wood 4) = Wood 2 per metre + 1 BronzeNails per metre; rounded up.\n" +
            "wood_plot_1m_bal = Wood 1   # was Wood 2\n" +
            "wood_plot_3m_bal = Wood 2   # was Wood 4\n" +
            "wood_plot_gate_bal = Wood 4, BronzeNails 2   # was Wood 2, BronzeNails 2 (WoodNails_bal 4 when Balrond's nails exist)\n" +
            "BFP_FencePillar1 = FineWood 2\n" +
            "BFP_FencePillar2 = FineWood 2\n" +
            "BFP_FencePillar3 = FineWood 2\n" +
            "BFP_FencePillar4 = FineWood 2\n" +
            "BFP_FenceTile1 = FineWood 2\n" +
            "BFP_FenceTile2 = FineWood 2\n" +
            "BFP_FenceTile3 = FineWood 2\n" +
            "BFP_FenceTile4 = FineWood 2\n" +
            "BFP_FineWoodArch = FineWood 2\n" +
            "BFP_FineWoodBeam26 = FineWood 2\n" +
            "BFP_FineWoodBeam45 = FineWood 2\n" +
            "BFP_FineWoodDecoWall = FineWood 2\n" +
            "BFP_FineWoodDoor = FineWood 4\n" +
            "BFP_FineWoodDragon = FineWood 10\n" +
            "BFP_FineWoodHalfWall = FineWood 1\n" +
            "BFP_FineWoodLedge = FineWood 1\n" +
            "BFP_FineWoodRaven = FineWood 10\n" +
            "BFP_FineWoodRoof26 = FineWood 1, Wood 2\n" +
            "BFP_FineWoodRoof45 = FineWood 1, Wood 2\n" +
            "BFP_FineWoodRoofICorner26 = FineWood 1, Wood 2\n" +
            "BFP_FineWoodRoofICorner45 = FineWood 1, Wood 2\n" +
            "BFP_FineWoodRoofOCorner26 = FineWood 1, Wood 2\n" +
            "BFP_FineWoodRoofOCorner45 = FineWood 1, Wood 2\n" +
            "BFP_FineWoodRoofTop26 = FineWood 1, Wood 2\n" +
            "BFP_FineWoodRoofTop45 = FineWood 1, Wood 2\n" +
            "BFP_FineWoodStair = FineWood 2, BronzeNails 4\n" +
            "BFP_FineWoodWall = FineWood 2\n" +
            "BFP_FineWoodWindowShutter = FineWood 4, BronzeNails 2\n" +
            "BFP_FineWoodWolf = FineWood 10\n" +
            "BFP_GlassWindow1 = FineWood 2, Crystal 2\n" +
            "BFP_GlassWindow3 = FineWood 1, Crystal 1\n" +
            "BFP_HorizontalDecoWall = FineWood 2\n" +
            "BFP_StepLadder1 = FineWood 4\n" +
            "BFP_StepLadder2 = FineWood 6\n" +
            "BFP_StoneRoof26 = FineWood 2, Stone 5\n" +
            "BFP_StoneRoof45 = FineWood 2, Stone 5\n" +
            "BFP_StoneRoofICorner26 = FineWood 2, Stone 5\n" +
            "BFP_StoneRoofICorner45 = FineWood 2, Stone 5\n" +
            "BFP_StoneRoofOCorner26 = FineWood 2, Stone 5\n" +
            "BFP_StoneRoofOCorner45 = FineWood 2, Stone 5\n" +
            "BFP_StoneRoofTop26 = FineWood 2, Stone 5\n" +
            "BFP_StoneRoofTop45 = FineWood 2, Stone 5\n" +
            "BFP_ThatchHalfWall = Wood 1\n" +
            "BFP_ThatchQuarterWall = Wood 1\n" +
            "BFP_ThatchWall = Wood 2\n" +
            "BFP_ThatchWindow = Wood 2\n" +
            "BFP_ThatchWindow_Half = Wood 1\n" +
            "BFP_ThatchWindow_Quarter = Wood 1\n" +
            "BFP_TrapDoor = FineWood 4\n" +
            "BFP_Window = FineWood 2\n" +
            "BFP_Window_Half = FineWood 1\n" +
            "BFP_Window_Quarter = FineWood 1\n" +
            "# Odin's Kingdom plaster-and-timber walls (ZalneNex 2026-10-09): Bone fragments stand in for the plaster, plus 1 more Wood.\n" +
            "# The mod's own cost was Wood only (windows: + Crystal 2); the crafting station stays the mod's (Workbench).\n" +
            "GB_WoodWall = Wood 4, BoneFragments 3\n" +
            "GB_WoodWall_Solid = Wood 4, BoneFragments 3\n" +
            "GB_WoodWindow = Wood 4, BoneFragments 3, Crystal 2\n" +
            "GB_WoodWindow_OdinPlus = Wood 4, BoneFragments 3, Crystal 2\n" +
            "GB_Wood_Arch = Wood 5, BoneFragments 3\n" +
            "GB_Wood_Circle_Window = Wood 4, BoneFragments 3, Crystal 2\n" +
            "GB_Wood_Halfwall = Wood 3, BoneFragments 2\n" +
            "GB_Wood_Halfwall_Arch = Wood 3, BoneFragments 2\n" +
            "GB_Wood_Halfwall_Solid = Wood 3, BoneFragments 2\n" +
            "GB_Wood_RoundWall = Wood 7, BoneFragments 4\n" +
            "GB_Wood_RoundWall_Aperture = Wood 7, BoneFragments 4\n" +
            "GB_Wood_RoundWall_Door = Wood 9, BoneFragments 5\n" +
            "GB_Wood_RoundWall_DoorFrame = Wood 7, BoneFragments 4\n" +
            "GB_Wood_RoundWall_Third = Wood 7, BoneFragments 4\n" +
            "GB_Wood_RoundWall_Window = Wood 6, BoneFragments 4, Crystal 2\n" +
            "GB_Wood_RoundWall_Window_OP = Wood 6, BoneFragments 4, Crystal 2\n" +
            "GB_Wood_Wall_1x1 = Wood 3, BoneFragments 2\n" +
            "GB_Wood_Wall_26 = Wood 4, BoneFragments 3\n" +
            "GB_Wood_Wall_45 = Wood 4, BoneFragments 3\n" +
            "GB_Wood_Wall_67 = Wood 4, BoneFragments 3\n" +
            "GB_Wood_Wall_Invert_26 = Wood 4, BoneFragments 3\n" +
            "GB_Wood_Wall_Invert_45 = Wood 4, BoneFragments 3\n" +
            "GB_Wood_Wall_Invert_67 = Wood 4, BoneFragments 3\n" +
            "Hearth_1x3_bal = Stone 15\n" +
            "Hearth_2x3_bal = Stone 15\n" +
            "blackmarble_2x2x1_bal = BlackMarble 8\n" +
            "blackmarble_beam_bal = BlackMarble 4\n" +
            "blackmarble_floor4m_bal = BlackMarble 14\n" +
            "blackmarble_pole_bal = BlackMarble 4\n" +
            "blackmarble_stair_inner_bal = BlackMarble 8\n" +
            "blackmarble_stair_outer_bal = BlackMarble 8\n" +
            "bush_roof_bal = Wood 10, Dandelion 1\n" +
            "bush_roof_icorner_bal = Wood 10, Dandelion 1\n" +
            "bush_roof_ocorner_bal = Wood 10, Dandelion 1\n" +
            "bush_roof_top_bal = Wood 10, Dandelion 1\n" +
            "clutter_bookset1_bal = LinenThread 1, LeatherScraps 1, Coal 1\n" +
            "clutter_bookset2_bal = LinenThread 1, LeatherScraps 1, Coal 1\n" +
            "clutter_bookset3_bal = LinenThread 1, LeatherScraps 1, Coal 1\n" +
            "core_wood_wall_4_bal = RoundLog 7, Wood 1\n" +
            "core_wood_wall_deco4_bal = RoundLog 7, Wood 1\n" +
            "darkwood_roof64_bal = Wood 2, Tar 1\n" +
            "gabro_arch4m_bal = Stone 8, Flint 2\n" +
            "gabro_bark_pillar_empty2m_bal = Stone 5, Flint 1, ElderBark 2\n" +
            "gabro_bark_pillar_empty2m_reverse_bal = Stone 5, Flint 1, ElderBark 2\n" +
            "gabro_bark_pillar_empty2m_side_bal = Stone 5, Flint 1, ElderBark 2\n" +
            "gabro_barkwood_beam2_bal = ElderBark 2, Stone 1, Flint 1\n" +
            "gabro_barkwood_beam_bal = ElderBark 1, Stone 1, Flint 1\n" +
            "gabro_barkwood_pole2_bal = ElderBark 2, Stone 1, Flint 1\n" +
            "gabro_barkwood_pole_26_bal = ElderBark 2, Stone 1, Flint 1\n" +
            "gabro_barkwood_pole_45_bal = ElderBark 2, Stone 1, Flint 1\n" +
            "gabro_barkwood_pole_bal = ElderBark 1, Stone 1, Flint 1\n" +
            "gabro_beam4_bal = Stone 8, Flint 2\n" +
            "gabro_clolumnbase_bal = Stone 5, Flint 1\n" +
            "gabro_column_bal = Stone 10, Flint 3\n" +
            "gabro_columntop_bal = Stone 5, Flint 1\n" +
            "gabro_counter1x1_bal = Stone 3, Flint 1, ElderBark 2\n" +
            "gabro_counter_corner_bal = Stone 3, Flint 1, ElderBark 2\n" +
            "gabro_fireplace_bal = Wood 5, FineWood 4, Stone 6, Flint 1\n" +
            "gabro_floor1x1_bal = Stone 2, Flint 1\n" +
            "gabro_floor2x2_bal = Stone 6, Flint 2\n" +
            "gabro_floor4x4_bal = Stone 20, Flint 5\n" +
            "gabro_floor_slope26_bal = Stone 5, Flint 1\n" +
            "gabro_floor_slope45_bal = Stone 5, Flint 1\n" +
            "gabro_oriel4m_bal = Stone 12, Flint 3, Crystal 3, Wood 8\n" +
            "gabro_pass_1x3_bal = Stone 6, Flint 2\n" +
            "gabro_pole4_bal = Stone 8, Flint 2\n" +
            "gabro_stair_bal = Stone 8, Flint 2\n" +
            "gabro_wall2x1_bal = Stone 4, Flint 1\n" +
            "gabro_wall2x2_bal = Stone 6, Flint 2\n" +
            "gabro_wall2x4_bal = Stone 7, Flint 2\n" +
            "gabro_wall4x4_bal = Stone 12, Flint 3\n" +
            "gabro_wall_1x1_thin_bal = Stone 3, Flint 1\n" +
            "gabro_window1m_bal = Stone 4, Flint 1, Crystal 1, Iron 1\n" +
            "gabro_window2m_bal = Stone 5, Flint 1, Crystal 1, Iron 1\n" +
            "gabro_window_deco2m_bal = Stone 5, Flint 1, Crystal 1, Wood 2\n" +
            "gabro_window_glass_3m_bal = Stone 6, Flint 2, Crystal 2, Wood 3\n" +
            "gabro_window_large2m_bal = Stone 5, Flint 1, Crystal 1, Iron 1\n" +
            "gabro_window_round2m_bal = Stone 5, Flint 1, Crystal 1, Wood 2\n" +
            "gabro_window_triangle2m_bal = Stone 5, Flint 1, Crystal 1, Wood 2\n" +
            "hexwood_floor_4m_bal = YggdrasilWood 7, Copper 2\n" +
            "hexwood_floor_half_4m_bal = YggdrasilWood 4, Copper 1\n" +
            "ladder_wood_2m_bal = Wood 3\n" +
            "piece_bell_brass_bal = Bronze 2\n" +
            "piece_grausten_reinforced_wall_4x6_bal = Grausten 32\n" +
            "rug_habrok_bal = LeatherScraps 20, LinenThread 1\n" +
            "rug_leatherscrap_bal = LeatherScraps 8\n" +
            "rune_floor_bal = Stone 20, Crystal 4\n" +
            "stone_arch4m_bal = Stone 8\n" +
            "stone_floor4m_bal = Stone 20\n" +
            "stone_floor_slope45_bal = Stone 6\n" +
            "stone_pillar6m1_bal = Stone 13\n" +
            "stone_pillar6m3_bal = Stone 13\n" +
            "stone_platform_bal = Stone 20\n" +
            "stonemoss_tile_floor_2x2_bal = Stone 6, Dandelion 2\n" +
            "vigvisir_floor_bal = Stone 20, Coal 5\n" +
            "wood_finerstepladder = Wood 2\n" +
            "wood_wall_roof_26to45_bal = Wood 2\n" +
            "wood_wall_roof_26to45gap2_bal = Wood 3\n" +
            "wood_wall_roof_26to45gap3_bal = Wood 4\n" +
            "wood_window2m_bal = Wood 4, BronzeNails 2, FineWood 1\n" +
            "woodwall_curved_bal = Wood 10\n" +
            "# 4 m wood beams/poles all cost the same (ZalneNex 2026-10-10)\n" +
            "wood_beam4_bal = Wood 4\n" +
            "wood_pole4_bal = Wood 4\n" +
            "wood_pillar4_bal = Wood 4\n" +
            "finewood_beam4_bal = FineWood 4\n" +
            "finewood_pole4_bal = FineWood 4\n" +
            "\n" +
            "[health]\n" +
            "# Max health: piece = number   (the note shows the original value)\n" +
            "BCW_CoreWoodWall = 500   # was 600\n" +
            "BCW_CoreWoodWall1 = 500   # was 600\n" +
            "BCW_CoreWood_DrawBridgeNarrow = 500   # was 600\n" +
            "BCW_CoreWood_DrawBridgeNarrowTall = 500   # was 600\n" +
            "BCW_CoreWood_DrawBridgeWide = 625   # was 600\n" +
            "BCW_CoreWood_DrawBridgeWideTall = 625   # was 600\n" +
            "BCW_CoreWood_Fence1 = 250   # was 600\n" +
            "BCW_CoreWood_Fence2 = 250   # was 600\n" +
            "BCW_CoreWood_FenceGate = 500   # was 600\n" +
            "BCW_CoreWood_FencePillar = 500   # was 600\n" +
            "BCW_CoreWood_Floor = 500   # was 600\n" +
            "BCW_CoreWood_Gate = 500   # was 600\n" +
            "BCW_CoreWood_HalfWall = 500   # was 600\n" +
            "BCW_CoreWood_PalisadeFence = 1250   # was 1600\n" +
            "BCW_CoreWood_PalisadeFenceTall = 1250   # was 1600\n" +
            "BCW_CoreWood_Roof26 = 500   # was 600\n" +
            "BCW_CoreWood_Roof45 = 500   # was 600\n" +
            "BCW_CoreWood_RoofICorner26 = 500   # was 600\n" +
            "BCW_CoreWood_RoofICorner45 = 500   # was 600\n" +
            "BCW_CoreWood_RoofOCorner26 = 500   # was 600\n" +
            "BCW_CoreWood_RoofOCorner45 = 500   # was 600\n" +
            "BCW_CoreWood_RoofTop26 = 500   # was 600\n" +
            "BCW_CoreWood_RoofTop45 = 500   # was 600\n" +
            "BCW_CoreWood_Stair = 500   # was 600\n" +
            "BCW_CoreWood_TrapDoor = 500   # was 600\n" +
            "BCW_CoreWood_WallRoof26 = 500   # was 600\n" +
            "BCW_CoreWood_WallRoof45 = 500   # was 600\n" +
            "BCW_CoreWood_WallRoofTop26 = 500   # was 600\n" +
            "BCW_CoreWood_WallRoofTop45 = 500   # was 600\n" +
            "BCW_CoreWood_WallRoof_UpsideDown26 = 500   # was 600\n" +
            "BCW_CoreWood_WallRoof_UpsideDown45 = 500   # was 600\n" +
            "BCW_CoreWood_Window1 = 500   # was 600\n" +
            "BCW_CoreWood_WindowHalf = 500   # was 600\n" +
            "BFP_FenceGate = 460   # was 400\n" +
            "BFP_FencePillar1 = 460   # was 400\n" +
            "BFP_FencePillar2 = 460   # was 400\n" +
            "BFP_FencePillar3 = 460   # was 400\n" +
            "BFP_FencePillar4 = 460   # was 400\n" +
            "BFP_FenceTile1 = 230   # was 400\n" +
            "BFP_FenceTile2 = 230   # was 400\n" +
            "BFP_FenceTile3 = 230   # was 400\n" +
            "BFP_FenceTile4 = 230   # was 400\n" +
            "# Balrond's Plot Fence family by the metre (ZalneNex 2026-10-16): the game's Wood Fence (2 m, health 200) = 100 per metre; gates\n" +
            "# (2.0.4) the game's fence gate (wood_fence_gate, 2 m, health 400) = 200 per metre.\n" +
            "wood_plot_1m_bal = 100   # was 500\n" +
            "wood_plot_3m_bal = 300   # was 500\n" +
            "wood_plot_gate_bal = 400   # was 500\n" +
            "BFP_FineWoodArch = 460   # was 400\n" +
            "BFP_FineWoodBeam1x1 = 460   # was 400\n" +
            "BFP_FineWoodBeam26 = 460   # was 400\n" +
            "BFP_FineWoodBeam2x2 = 460   # was 400\n" +
            "BFP_FineWoodBeam45 = 460   # was 400\n" +
            "BFP_FineWoodDecoWall = 460   # was 400\n" +
            "BFP_FineWoodDoor = 460   # was 400\n" +
            "BFP_FineWoodDragon = 460   # was 400\n" +
            "BFP_FineWoodFloor1x1 = 460   # was 400\n" +
            "BFP_FineWoodFloor2x2 = 460   # was 400\n" +
            "BFP_FineWoodGate = 460   # was 400\n" +
            "BFP_FineWoodHalfWall = 460   # was 400\n" +
            "BFP_FineWoodLedge = 575   # was 500\n" +
            "BFP_FineWoodPole1x1 = 460   # was 400\n" +
            "BFP_FineWoodPole2x2 = 460   # was 400\n" +
            "BFP_FineWoodQuarterWall = 460   # was 400\n" +
            "BFP_FineWoodRaven = 460   # was 400\n" +
            "BFP_FineWoodRoof26 = 460   # was 400\n" +
            "BFP_FineWoodRoof45 = 460   # was 400\n" +
            "BFP_FineWoodRoofCross26 = 460   # was 400\n" +
            "BFP_FineWoodRoofCross45 = 460   # was 400\n" +
            "BFP_FineWoodRoofICorner26 = 460   # was 400\n" +
            "BFP_FineWoodRoofICorner45 = 460   # was 400\n" +
            "BFP_FineWoodRoofOCorner26 = 460   # was 400\n" +
            "BFP_FineWoodRoofOCorner45 = 460   # was 400\n" +
            "BFP_FineWoodRoofTop26 = 460   # was 400\n" +
            "BFP_FineWoodRoofTop45 = 460   # was 400\n" +
            "BFP_FineWoodStair = 460   # was 400\n" +
            "BFP_FineWoodStepLadder = 460   # was 400\n" +
            "BFP_FineWoodWall = 460   # was 400\n" +
            "BFP_FineWoodWallRoof26 = 460   # was 400\n" +
            "BFP_FineWoodWallRoof26_UpsideDown = 460   # was 400\n" +
            "BFP_FineWoodWallRoof45 = 460   # was 400\n" +
            "BFP_FineWoodWallRoof45_UpsideDown = 460   # was 400\n" +
            "BFP_FineWoodWindowShutter = 460   # was 400\n" +
            "BFP_FineWoodWolf = 460   # was 400\n" +
            "BFP_GlassWindow1 = 460   # was 400\n" +
            "BFP_GlassWindow3 = 460   # was 400\n" +
            "BFP_HeavyGate = 1150   # was 1000\n" +
            "BFP_HorizontalDecoWall = 460   # was 400\n" +
            "BFP_StepLadder1 = 460   # was 400\n" +
            "BFP_StepLadder2 = 460   # was 100\n" +
            "BFP_StoneRoof26 = 460   # was 400\n" +
            "BFP_StoneRoof45 = 460   # was 400\n" +
            "BFP_StoneRoofICorner26 = 460   # was 400\n" +
            "BFP_StoneRoofICorner45 = 460   # was 400\n" +
            "BFP_StoneRoofOCorner26 = 460   # was 400\n" +
            "BFP_StoneRoofOCorner45 = 460   # was 400\n" +
            "BFP_StoneRoofTop26 = 460   # was 400\n" +
            "BFP_StoneRoofTop45 = 460   # was 400\n" +
            "BFP_TrapDoor = 460   # was 400\n" +
            "BFP_Window = 460   # was 400\n" +
            "BFP_Window_Half = 460   # was 400\n" +
            "BFP_Window_Quarter = 460   # was 400\n" +
            "ClayBeam_bal = 700   # was 300\n" +
            "ClayPole_bal = 700   # was 300\n" +
            "Clay_arch45_bal = 700   # was 300\n" +
            "GB_Archway_Wall = 3500   # was 1000\n" +
            "GB_Black_Cloth_Bed = 300   # was 1000\n" +
            "GB_Blue_Jute_Bed = 300   # was 1000\n" +
            "GB_Canopy_Bed = 300   # was 1000\n" +
            "GB_Castle_Hearth = 1500   # was 1000\n" +
            "GB_Castle_Rope_Door = 400   # was 1000\n" +
            "GB_Castle_Rope_Fence = 400   # was 1000\n" +
            "GB_Castle_Stone_Stairs_Left = 1800   # was 800\n" +
            "GB_Castle_Stone_Stairs_Right = 1800   # was 800\n" +
            "GB_Castle_Wood_Beam = 400   # was 1000\n" +
            "GB_Castle_Wood_Beam_26 = 400   # was 1000\n" +
            "GB_Castle_Wood_Beam_45 = 400   # was 1000\n" +
            "GB_Castle_Wood_Beam_67 = 400   # was 1000\n" +
            "GB_Castle_Wood_Beam_Small = 400   # was 1000\n" +
            "GB_Castle_Wood_Pole = 400   # was 1000\n" +
            "GB_Castle_Wood_Pole_Small = 400   # was 1000\n" +
            "GB_Ivy_Bush = 100   # was 500\n" +
            "GB_Large_Gate = 3500   # was 1000\n" +
            "GB_Large_Portcullis = 4000   # was 1000\n" +
            "GB_Large_Solid_Wood_Floor = 2000   # was 6000\n" +
            "GB_Large_StoneWall = 3500   # was 1000\n" +
            "GB_Large_StoneWall_Door = 4000   # was 1000\n" +
            "GB_Large_Stone_Aperture = 3500   # was 1000\n" +
            "GB_Large_Tile_Floor = 4000   # was 6000\n" +
            "GB_Odins_Book = 200   # was 500\n" +
            "GB_Red_Jute_Bed = 300   # was 1000\n" +
            "GB_Rock_Beam = 1800   # was 1000\n" +
            "GB_Rock_Beam_Small = 1800   # was 1000\n" +
            "GB_Rock_Pole = 1800   # was 1000\n" +
            "GB_Rock_Pole_Small = 1800   # was 1000\n" +
            "GB_Sign_Pole_1 = 300   # was 1000\n" +
            "GB_Sign_Pole_2 = 300   # was 1000\n" +
            "GB_Sign_Pole_3 = 300   # was 1000\n" +
            "GB_Sign_Pole_4 = 300   # was 1000\n" +
            "GB_Small_Wooden_Ladder = 500   # was 1000\n" +
            "GB_StoneWall = 1800   # was 1000\n" +
            "GB_StoneWall_Door = 2200   # was 400\n" +
            "GB_StoneWindow = 1800   # was 1000\n" +
            "GB_StoneWindow_OdinPlus = 1800   # was 1000\n" +
            "GB_Stone_Aperture = 1800   # was 1000\n" +
            "GB_Stone_Arch = 2600   # was 1000\n" +
            "GB_Stone_Beam = 1800   # was 1000\n" +
            "GB_Stone_Beam_26 = 1800   # was 1000\n" +
            "GB_Stone_Beam_45 = 2100   # was 1000\n" +
            "GB_Stone_Beam_67 = 2100   # was 1000\n" +
            "GB_Stone_Beam_Deco_1 = 1800   # was 1000\n" +
            "GB_Stone_Beam_Deco_2 = 1800   # was 1000\n" +
            "GB_Stone_Beam_Small = 1800   # was 1000\n" +
            "GB_Stone_Block_Stairs = 1800   # was 1000\n" +
            "GB_Stone_Chimney = 2200   # was 1000\n" +
            "GB_Stone_Circle_Window = 1800   # was 1000\n" +
            "GB_Stone_Doorframe = 2500   # was 1000\n" +
            "GB_Stone_Floor_Deco_4 = 1800   # was 1000\n" +
            "GB_Stone_Floor_Deco_5 = 1800   # was 1000\n" +
            "GB_Stone_Halfwall = 1800   # was 1000\n" +
            "GB_Stone_Halfwall_Aperture = 1800   # was 1000\n" +
            "GB_Stone_Halfwall_Arch = 1800   # was 1000\n" +
            "GB_Stone_Halfwall_Arch_2 = 1800   # was 1000\n" +
            "GB_Stone_Halfwall_Battlement = 1800   # was 1000\n" +
            "GB_Stone_Inverted_Round_Tile = 1800   # was 1000\n" +
            "GB_Stone_Pillar_1x1 = 1800   # was 1000\n" +
            "GB_Stone_Pillar_Base = 1800   # was 1000\n" +
            "GB_Stone_Pillar_Base_Round = 1800   # was 1000\n" +
            "GB_Stone_Pillar_Bottom = 1800   # was 1000\n" +
            "GB_Stone_Pillar_Broken_1 = 1800   # was 1000\n" +
            "GB_Stone_Pillar_Broken_2 = 1800   # was 600\n" +
            "GB_Stone_Pillar_Middle = 1800   # was 1000\n" +
            "GB_Stone_Pillar_Small = 1800   # was 1000\n" +
            "GB_Stone_Pillar_Top = 1800   # was 1000\n" +
            "GB_Stone_Pole = 1800   # was 1000\n" +
            "GB_Stone_Pole_Small = 1800   # was 1000\n" +
            "GB_Stone_Railing = 1800   # was 1000\n" +
            "GB_Stone_Railing_26 = 1800   # was 1000\n" +
            "GB_Stone_RoundWall = 2300   # was 6000\n" +
            "GB_Stone_RoundWall_Aperture = 2300   # was 6000\n" +
            "GB_Stone_RoundWall_Corbel = 2100   # was 6000\n" +
            "GB_Stone_RoundWall_Door = 2400   # was 6000\n" +
            "GB_Stone_RoundWall_DoorFrame = 2400   # was 6000\n" +
            "GB_Stone_RoundWall_Third = 2100   # was 6000\n" +
            "GB_Stone_RoundWall_Window = 2300   # was 6000\n" +
            "GB_Stone_RoundWall_Window_OP = 2400   # was 6000\n" +
            "GB_Stone_Round_Tile = 1800   # was 1000\n" +
            "GB_Stone_Roundwall_Battlement = 2100   # was 6000\n" +
            "GB_Stone_Square_Pillar_Middle = 1800   # was 200\n" +
            "GB_Stone_Stairs = 1800   # was 1000\n" +
            "GB_Stone_Stairs_2 = 1800   # was 1000\n" +
            "GB_Stone_Tile = 1800   # was 1000\n" +
            "GB_Stone_Tile_1x1 = 1800   # was 1000\n" +
            "GB_Stone_Tile_4x4 = 3500   # was 1000\n" +
            "GB_Stone_Wall_1x1 = 1800   # was 1000\n" +
            "GB_Stone_Wall_26 = 1800   # was 1000\n" +
            "GB_Stone_Wall_45 = 2100   # was 1000\n" +
            "GB_Stone_Wall_67 = 2100   # was 1000\n" +
            "GB_Stone_Wall_Battlement_26 = 1800   # was 1000\n" +
            "GB_Stone_Wall_Invert_26 = 1800   # was 1000\n" +
            "GB_Stone_Wall_Invert_45 = 2100   # was 1000\n" +
            "GB_Stone_Wall_Invert_67 = 2100   # was 1000\n" +
            "GB_Wall_Corbel_1 = 1800   # was 6000\n" +
            "GB_Wall_Corbel_2 = 1800   # was 6000\n" +
            "GB_Wall_Shield_1 = 200   # was 1200\n" +
            "GB_Wall_Shield_2 = 200   # was 1200\n" +
            "GB_Wall_Shield_3 = 200   # was 1200\n" +
            "GB_Wall_Shield_4 = 200   # was 1200\n" +
            "GB_Wood_Beam_Deco = 400   # was 1000\n" +
            "GB_Wood_Pole_Deco_Down = 400   # was 1000\n" +
            "GB_Wood_Pole_Deco_Up = 400   # was 1000\n" +
            "GB_Wood_Railing = 400   # was 1000\n" +
            "GB_Wood_Stairs_2 = 400   # was 1000\n" +
            "GB_Wood_Stairs_3 = 400   # was 1000\n" +
            "GB_Wooden_Ladder = 500   # was 1000\n" +
            "GB_Wooden_Railing_26 = 400   # was 1000\n" +
            "OH_Barley = 200   # was 50\n" +
            "OH_BarleyFlour = 200   # was 50\n" +
            "OH_Blue_Mushrooms = 200   # was 50\n" +
            "OH_Blueberries = 200   # was 50\n" +
            "OH_Bukeberries = 200   # was 50\n" +
            "OH_Bzerker_Mushrooms = 200   # was 50\n" +
            "OH_Carrots = 200   # was 50\n" +
            "OH_CloudBerries = 200   # was 50\n" +
            "OH_Dandelion = 200   # was 50\n" +
            "OH_Egg_Basket = 200   # was 50\n" +
            "OH_Fiddlehead_Basket = 200   # was 50\n" +
            "OH_Fish = 200   # was 50\n" +
            "OH_Flax = 200   # was 50\n" +
            "OH_Guck_Barrel = 200   # was 50\n" +
            "OH_Honey = 200   # was 50\n" +
            "OH_JotunPuffs_Basket = 200   # was 50\n" +
            "OH_Kale = 200   # was 50\n" +
            "OH_LingonBerries = 200   # was 50\n" +
            "OH_Magecap = 200   # was 50\n" +
            "OH_Meat_Freezer = 200   # was 50\n" +
            "OH_Oats = 200   # was 50\n" +
            "OH_Onions = 200   # was 50\n" +
            "OH_Ooze_Barrel = 200   # was 50\n" +
            "OH_Poteitr = 200   # was 50\n" +
            "OH_Raspberries = 200   # was 50\n" +
            "OH_Red_Mushrooms = 200   # was 50\n" +
            "OH_RoyalJelly = 200   # was 50\n" +
            "OH_Sap_Barrel = 200   # was 50\n" +
            "OH_Seedbag = 200   # was 50\n" +
            "OH_SmokePuffs_Basket = 200   # was 50\n" +
            "OH_Thistle = 200   # was 50\n" +
            "OH_Turnips = 200   # was 50\n" +
            "OH_Vineberries = 200   # was 50\n" +
            "OH_Volture_Eggs = 200   # was 50\n" +
            "OH_Yellow_Mushrooms = 200   # was 50\n" +
            "big_pillar = 3900   # was 2000\n" +
            "blackmarble_sarcophagus_bal = 1000   # was 20000\n" +
            "charred_chest_bal = 1000   # was 50000\n" +
            "clay_celling_bal = 700   # was 400\n" +
            "clayr_arch_bal = 700   # was 300\n" +
            "core_wood_wall_4_bal = 625   # was 500\n" +
            "core_wood_wall_deco4_bal = 625   # was 500\n" +
            "decor_dragon = 200   # was 60\n" +
            "gabro_wall2x4_bal = 1875   # was 1500\n" +
            "gabro_wall_1x1_thin_bal = 1500   # was 400\n" +
            "piece_chest_stone_bal = 1000   # was 300\n" +
            "piece_dvergr_wood_custom = 2000   # was 500\n" +
            "piece_flagBalrond_bal = 100   # was 400\n" +
            "piece_flagDark_bal = 100   # was 400\n" +
            "piece_flagRed_bal = 100   # was 400\n" +
            "piece_flagStyle1_bal = 100   # was 400\n" +
            "piece_flagTorn_bal = 100   # was 400\n" +
            "piece_sharpstakes_big_bal = 450   # was 200\n" +
            "plate_gate_bal = 2000   # was 800\n" +
            "rae_BigLog27 = 500   # was 800\n" +
            "rae_BigLog46 = 500   # was 800\n" +
            "rae_BigLogHorizontal_4m = 500   # was 800\n" +
            "rae_BigLogVertical_4m = 500   # was 800\n" +
            "rae_StoneArchBig = 2600   # was 2500\n" +
            "rae_StoneArchBig_short = 1900   # was 2500\n" +
            "rae_StonePillar_4m = 2600   # was 2500\n" +
            "rae_StonePillar_8m = 3700   # was 2500\n" +
            "rae_StoneWallBig = 4000   # was 2500\n" +
            "rae_StoneWallBig8x4 = 4000   # was 2500\n" +
            "rae_brickstone_wall_1x1 = 1800   # was 1500\n" +
            "rae_brickstone_wall_2x1 = 1800   # was 1500\n" +
            "rae_brickstone_wall_4x2 = 2600   # was 1500\n" +
            "rae_brickstone_wall_single = 1800   # was 300\n" +
            "rae_brickstone_wall_singleslab = 1800   # was 300\n" +
            "rae_darkwood_iron_raven = 300   # was 2200\n" +
            "rae_darkwood_iron_wolf = 300   # was 2200\n" +
            "rae_iron_sharpstakes = 450   # was 200\n" +
            "rae_iron_storage_big = 1000   # was 400\n" +
            "rae_iron_storage_small = 1000   # was 400\n" +
            "rae_stone_wall_roof = 1800   # was 400\n" +
            "rae_stone_wall_roof45 = 2300   # was 400\n" +
            "rae_stone_wall_roof46_alt = 2300   # was 400\n" +
            "rae_stone_wall_roof_alt = 1800   # was 400\n" +
            "rae_stone_wall_roof_x = 2300   # was 400\n" +
            "rae_stone_wall_roof_xs = 1800   # was 400\n" +
            "rostrum_itemstand_bal = 500   # was 1500\n" +
            "stone_arch_1 = 4000   # was 1800\n" +
            "stone_arch_2_small = 2500   # was 1800\n" +
            "stone_beam2_bal = 1500   # was 400\n" +
            "stone_beam_bal = 1500   # was 400\n" +
            "stone_beam_long = 1800   # was 400\n" +
            "stone_beam_short = 1800   # was 400\n" +
            "stone_celling_bal = 1500   # was 400\n" +
            "stone_circle_arch_bal = 1500   # was 400\n" +
            "stone_floor_1_new = 1800   # was 1500\n" +
            "stone_pole2_bal = 1500   # was 400\n" +
            "stone_pole_bal = 1500   # was 400\n" +
            "stone_pole_long = 1800   # was 400\n" +
            "stone_pole_short = 1800   # was 400\n" +
            "stone_railing_bal = 1500   # was 200\n" +
            "stone_roof27_bal = 1500   # was 400\n" +
            "stone_stepladder_bal = 1500   # was 400\n" +
            "stone_table_1 = 500   # was 1500\n" +
            "stone_wall_4x2 = 1875   # was 1500\n" +
            "stone_window_big = 2500   # was 1500\n" +
            "stone_window_small = 1800   # was 1500\n" +
            "stonewall_hardrock_1x1 = 1800   # was 1500\n" +
            "stonewall_hardrock_2x1 = 1800   # was 1500\n" +
            "stonewall_hardrock_4x2 = 2700   # was 1500\n" +
            "stonewall_hardrock_arch = 1800   # was 1500\n" +
            "stonewall_hardrock_pillar = 1800   # was 1500\n" +
            "surtling_lantern_2 = 300   # was 1000\n" +
            "surtling_lantern_3 = 300   # was 1000\n" +
            "surtling_lantern_4 = 300   # was 1000\n" +
            "thin_iron_beam_1 = 500   # was 200\n" +
            "thin_iron_beam_2 = 500   # was 200\n" +
            "weathervane_bal = 200   # was 1000\n" +
            "wood_floor_triangular1 = 400   # was 300\n" +
            "wood_floor_triangular2 = 400   # was 300\n" +
            "wood_wall_half_upper = 400   # was 300\n" +
            "wood_wall_quarter_upper = 400   # was 300\n" +
            "wooden_drawbridge_1 = 1000   # was 400\n" +
            "wooden_drawbridge_2 = 1000   # was 400\n" +
            "woodwall4m_bal = 500   # was 400\n" +
            "\n" +
            "[stone_support]\n" +
            "# Stone pieces the mods gave IRON support; listed ones get grausten (Ashstone) support instead.\n" +
            "GB_Archway_Wall\n" +
            "GB_Castle_Stone_Stairs_Left\n" +
            "GB_Castle_Stone_Stairs_Right\n" +
            "GB_Large_Gate\n" +
            "GB_Large_Portcullis\n" +
            "GB_Large_StoneWall\n" +
            "GB_Large_StoneWall_Door\n" +
            "GB_Large_Stone_Aperture\n" +
            "GB_Large_Stone_Orn\n" +
            "GB_Large_Tile_Floor\n" +
            "GB_Marble_Fireplace\n" +
            "GB_Old_Jug\n" +
            "GB_Rock_Beam\n" +
            "GB_Rock_Beam_Small\n" +
            "GB_Rock_Pole\n" +
            "GB_Rock_Pole_Small\n" +
            "GB_StoneWall\n" +
            "GB_StoneWall_Door\n" +
            "GB_StoneWindow\n" +
            "GB_StoneWindow_OdinPlus\n" +
            "GB_Stone_Aperture\n" +
            "GB_Stone_Arch\n" +
            "GB_Stone_Beam\n" +
            "GB_Stone_Beam_26\n" +
            "GB_Stone_Beam_45\n" +
            "GB_Stone_Beam_67\n" +
            "GB_Stone_Beam_Deco_1\n" +
            "GB_Stone_Beam_Deco_2\n" +
            "GB_Stone_Beam_Small\n" +
            "GB_Stone_Block_Stairs\n" +
            "GB_Stone_Chimney\n" +
            "GB_Stone_Circle_Window\n" +
            "GB_Stone_Doorframe\n" +
            "GB_Stone_Floor_Deco_4\n" +
            "GB_Stone_Floor_Deco_5\n" +
            "GB_Stone_Halfwall\n" +
            "GB_Stone_Halfwall_Aperture\n" +
            "GB_Stone_Halfwall_Arch\n" +
            "GB_Stone_Halfwall_Arch_2\n" +
            "GB_Stone_Halfwall_Battlement\n" +
            "GB_Stone_Inverted_Round_Tile\n" +
            "GB_Stone_Pillar_1x1\n" +
            "GB_Stone_Pillar_Base\n" +
            "GB_Stone_Pillar_Base_Round\n" +
            "GB_Stone_Pillar_Bottom\n" +
            "GB_Stone_Pillar_Broken_1\n" +
            "GB_Stone_Pillar_Broken_2\n" +
            "GB_Stone_Pillar_Middle\n" +
            "GB_Stone_Pillar_Small\n" +
            "GB_Stone_Pillar_Top\n" +
            "GB_Stone_Pole\n" +
            "GB_Stone_Pole_Small\n" +
            "GB_Stone_Railing\n" +
            "GB_Stone_Railing_26\n" +
            "GB_Stone_RoundWall\n" +
            "GB_Stone_RoundWall_Aperture\n" +
            "GB_Stone_RoundWall_Corbel\n" +
            "GB_Stone_RoundWall_Door\n" +
            "GB_Stone_RoundWall_DoorFrame\n" +
            "GB_Stone_RoundWall_Third\n" +
            "GB_Stone_RoundWall_Window\n" +
            "GB_Stone_RoundWall_Window_OP\n" +
            "GB_Stone_Round_Tile\n" +
            "GB_Stone_Roundwall_Battlement\n" +
            "GB_Stone_Skeleton_Orn\n" +
            "GB_Stone_Skull_Orn\n" +
            "GB_Stone_Square_Pillar_Middle\n" +
            "GB_Stone_Stairs\n" +
            "GB_Stone_Stairs_2\n" +
            "GB_Stone_Table\n" +
            "GB_Stone_Tile\n" +
            "GB_Stone_Tile_1x1\n" +
            "GB_Stone_Tile_4x4\n" +
            "GB_Stone_Wall_1x1\n" +
            "GB_Stone_Wall_26\n" +
            "GB_Stone_Wall_45\n" +
            "GB_Stone_Wall_67\n" +
            "GB_Stone_Wall_Battlement_26\n" +
            "GB_Stone_Wall_Invert_26\n" +
            "GB_Stone_Wall_Invert_45\n" +
            "GB_Stone_Wall_Invert_67\n" +
            "GB_Wall_Corbel_1\n" +
            "GB_Wall_Corbel_2\n" +
            "big_pillar\n" +
            "coppermarble_head1_bal\n" +
            "coppermarble_head2_bal\n" +
            "piece_chest_stone_bal\n" +
            "rae_StoneArchBig\n" +
            "rae_StoneArchBig_short\n" +
            "rae_StonePillar_4m\n" +
            "rae_StonePillar_8m\n" +
            "rae_StoneWallBig\n" +
            "rae_StoneWallBig8x4\n" +
            "rae_brickstone_wall_1x1\n" +
            "rae_brickstone_wall_2x1\n" +
            "rae_brickstone_wall_4x2\n" +
            "rae_brickstone_wall_single\n" +
            "rae_brickstone_wall_singleslab\n" +
            "rae_stone_wall_roof\n" +
            "rae_stone_wall_roof45\n" +
            "rae_stone_wall_roof46_alt\n" +
            "rae_stone_wall_roof_alt\n" +
            "rae_stone_wall_roof_x\n" +
            "rae_stone_wall_roof_xs\n" +
            "stone_arch_1\n" +
            "stone_arch_2_small\n" +
            "stone_beam_long\n" +
            "stone_beam_short\n" +
            "stone_floor_1_new\n" +
            "stone_pole_long\n" +
            "stone_pole_short\n" +
            "stone_throne_1\n" +
            "stone_window_big\n" +
            "stone_window_small\n" +
            "stonewall_hardrock_1x1\n" +
            "stonewall_hardrock_2x1\n" +
            "stonewall_hardrock_4x2\n" +
            "stonewall_hardrock_arch\n" +
            "stonewall_hardrock_pillar\n" +
            "# Odin Architect 1.8.9 (Ivar 2026-10-21): its 57 new Grausten / Black Marble / Stone pieces ship with Iron support (about 48 m\n" +
            "# reach) - grausten support like the other stone pieces. Iron balustrades and the wood-and-iron beams stay Iron.\n" +
            "rae_BlackMarble_ArchBig\n" +
            "rae_BlackMarble_ArchBig_short\n" +
            "rae_BlackMarble_balustrade_2m\n" +
            "rae_BlackMarble_balustrade_half_1m\n" +
            "rae_BlackMarble_balustrade_stair_2m\n" +
            "rae_BlackMarble_battlement_2m\n" +
            "rae_BlackMarble_battlement_half_1m\n" +
            "rae_BlackMarble_battlement_stair_2m\n" +
            "rae_BlackMarble_Beam_1m\n" +
            "rae_BlackMarble_Beam_2m\n" +
            "rae_BlackMarble_Beam_4m\n" +
            "rae_BlackMarble_Floor_4x4\n" +
            "rae_BlackMarble_Floor_4x4_thick\n" +
            "rae_BlackMarble_Pillar_4m\n" +
            "rae_BlackMarble_Pillar_8m\n" +
            "rae_BlackMarble_planter_2m\n" +
            "rae_BlackMarble_Pole_1m\n" +
            "rae_BlackMarble_Pole_2m\n" +
            "rae_BlackMarble_Pole_4m\n" +
            "rae_BlackMarble_TileFloor_4x4\n" +
            "rae_BlackMarble_TileWall_4x4\n" +
            "rae_BlackMarble_TileWall_8x4\n" +
            "rae_BlackMarble_Wall_4x2\n" +
            "rae_BlackMarble_Wall_4x4\n" +
            "rae_BlackMarble_Wall_8x4\n" +
            "rae_Grausten_ArchBig\n" +
            "rae_Grausten_balustrade_2m\n" +
            "rae_Grausten_balustrade_half_1m\n" +
            "rae_Grausten_balustrade_stair_2m\n" +
            "rae_Grausten_battlement_2m\n" +
            "rae_Grausten_battlement_half_1m\n" +
            "rae_Grausten_battlement_stair_2m\n" +
            "rae_Grausten_beam_long\n" +
            "rae_Grausten_beam_short\n" +
            "rae_Grausten_Floor_4x4\n" +
            "rae_Grausten_floor_triangle\n" +
            "rae_Grausten_Pillar_4m\n" +
            "rae_Grausten_Pillar_8m\n" +
            "rae_Grausten_planter_2m\n" +
            "rae_Grausten_pole_long\n" +
            "rae_Grausten_pole_short\n" +
            "rae_Grausten_wall_roof\n" +
            "rae_Grausten_wall_roof45\n" +
            "rae_Grausten_wall_roof46_alt\n" +
            "rae_Grausten_wall_roof_alt\n" +
            "rae_Grausten_wall_roof_x\n" +
            "rae_Grausten_wall_roof_xs\n" +
            "rae_Grausten_WallBig8x4\n" +
            "rae_Grausten_window_big\n" +
            "rae_Grausten_window_small\n" +
            "rae_Stone_balustrade_2m\n" +
            "rae_Stone_balustrade_half_1m\n" +
            "rae_Stone_balustrade_stair_2m\n" +
            "rae_Stone_battlement_2m\n" +
            "rae_Stone_battlement_half_1m\n" +
            "rae_Stone_battlement_stair_2m\n" +
            "rae_Stone_planter_2m\n" +
            "\n" +
            "[support]\n" +
            "# piece = Wood | HardWood (core wood) | Stone | Ashstone | Iron | Marble   (overrides the support the mod gave it)\n" +
            "GB_Black_Cloth_Bed = Wood\n" +
            "GB_Blue_Jute_Bed = Wood\n" +
            "GB_Book_Shelf = Wood\n" +
            "GB_Canopy_Bed = Wood\n" +
            "GB_Castle_Rope_Door = Wood\n" +
            "GB_Castle_Rope_Fence = Wood\n" +
            "GB_Castle_Wood_Beam = Wood\n" +
            "GB_Castle_Wood_Beam_26 = Wood\n" +
            "GB_Castle_Wood_Beam_45 = Wood\n" +
            "GB_Castle_Wood_Beam_67 = Wood\n" +
            "GB_Castle_Wood_Beam_Small = Wood\n" +
            "GB_Castle_Wood_Pole = Wood\n" +
            "GB_Castle_Wood_Pole_Small = Wood\n" +
            "GB_Old_Book = Wood\n" +
            "GB_Red_Jute_Bed = Wood\n" +
            "GB_Single_Shelf = Wood\n" +
            "GB_Small_Wooden_Ladder = HardWood\n" +
            "GB_Wall_Shelf = Wood\n" +
            "GB_Wood_Beam_Deco = Wood\n" +
            "GB_Wood_Pole_Deco_Down = Wood\n" +
            "GB_Wood_Pole_Deco_Up = Wood\n" +
            "GB_Wood_Railing = Wood\n" +
            "GB_Wood_Stairs_2 = Wood\n" +
            "GB_Wood_Stairs_3 = Wood\n" +
            "GB_Wooden_Awning = Wood\n" +
            "GB_Wooden_Bucket = Wood\n" +
            "GB_Wooden_Cup = Wood\n" +
            "GB_Wooden_Ladder = HardWood\n" +
            "GB_Wooden_Plate = Wood\n" +
            "GB_Wooden_Railing_26 = Wood\n" +
            "rae_BigLog27 = HardWood\n" +
            "rae_BigLog46 = HardWood\n" +
            "rae_BigLogHorizontal_4m = HardWood\n" +
            "rae_BigLogHorizontal_8m = HardWood\n" +
            "rae_BigLogVertical_4m = HardWood\n" +
            "rae_BigLogVertical_8m = HardWood\n" +
            "rae_darkwood_gate_crystal = HardWood\n" +
            "\n" +
            "[hidden_pieces]\n" +
            "# Pieces taken out of every build menu for everyone (one prefab name per line). Pieces already built stay in the\n" +
            "# world and keep working; only building new ones is gone. Delete a line (on the server) to bring that piece back.\n" +
            "piece_chest_wooden_drawer\n" +
            "# Odin's Kingdom: 44 pieces - the purple-brick castle walls (38), Castle Roof Point, Tower Roof Point, Large Gate Bridge, Black Marble Fireplace (ZalneNex 2026-10-09), both stone fireplaces (ZalneNex 2026-10-11)\n" +
            "GB_StoneWall\n" +
            "GB_Large_StoneWall\n" +
            "GB_Stone_Wall_1x1\n" +
            "GB_Stone_Wall_Broken\n" +
            "GB_Stone_Wall_26\n" +
            "GB_Stone_Wall_45\n" +
            "GB_Stone_Wall_Invert_26\n" +
            "GB_Stone_Wall_Invert_45\n" +
            "GB_Stone_Wall_67\n" +
            "GB_Stone_Wall_Invert_67\n" +
            "GB_Stone_Halfwall\n" +
            "GB_Stone_Halfwall_Aperture\n" +
            "GB_Stone_Halfwall_Arch\n" +
            "GB_Stone_Halfwall_Arch_2\n" +
            "GB_Stone_Halfwall_Battlement\n" +
            "GB_Stone_Wall_Battlement_26\n" +
            "GB_Stone_RoundWall\n" +
            "GB_Stone_RoundWall_Third\n" +
            "GB_Stone_RoundWall_Aperture\n" +
            "GB_Stone_Roundwall_Battlement\n" +
            "GB_Stone_RoundWall_Door\n" +
            "GB_Stone_RoundWall_Window\n" +
            "GB_Stone_RoundWall_DoorFrame\n" +
            "GB_Stone_RoundWall_Window_OP\n" +
            "GB_StoneWall_Door\n" +
            "GB_Large_StoneWall_Door\n" +
            "GB_Large_Gate\n" +
            "GB_Large_Portcullis\n" +
            "GB_Stone_Doorframe\n" +
            "GB_Archway_Wall\n" +
            "GB_Stone_Aperture\n" +
            "GB_Large_Stone_Aperture\n" +
            "GB_StoneWindow\n" +
            "GB_StoneWindow_OdinPlus\n" +
            "GB_Large_Window\n" +
            "GB_Large_Window_OdinPlus\n" +
            "GB_Stone_Circle_Window\n" +
            "GB_Stone_Chimney\n" +
            "GB_Wood_Roof_Point\n" +
            "GB_Tower_Roof\n" +
            "GB_Large_Gate_Bridge\n" +
            "GB_Marble_Fireplace\n" +
            "GB_Stone_Fireplace\n" +
            "GB_Stone_Fireplace_2\n" +
            "# Odin's Kingdom: Odin's Book (ZalneNex 2026-10-14) - its recipes moved to the Mead ketill / Forge\n" +
            "GB_Odins_Book\n" +
            "\n" +
            "[stations]\n" +
            "# Crafting stations (ZalneNex 2026-10-03: +25%). build_range multiplies every station's build radius and the radius each\n" +
            "# upgrade adds (workbench 20 m +4 per upgrade; artisan table 40 m). upgrade_distance multiplies how far an upgrade may\n" +
            "# stand from its station. 1 = the game's values.\n" +
            "build_range = 1.25\n" +
            "upgrade_distance = 1.25\n" +
            "\n" +
            "[ships]\n" +
            "# light_intensity_max: brightest a light on a ship may be. Vanilla torches 1.5; Shipyard ship lamps were 3. 0 = leave them.\n" +
            "light_intensity_max = 1.5\n" +
            "# lamp_heat: the Longship lamp upgrade's 5 m heat. warm = keeps out cold, no Rested | heat = campfire (Rested) | none\n" +
            "lamp_heat = warm\n" +
            "# Passengers (ZalneNex 2026-10-10): passenger_hud = a player seated on a ship (bench or chair; standing on deck does not count) sees the\n" +
            "# ship panel: wind compass, wind speed, hull health and load. passenger_zoom = a seated passenger can zoom the camera out as far as\n" +
            "# the driver. wind_speed_hud = a \"Wind: Breeze 42%\" line on the ship panel, the driver's too. Display and camera only.\n" +
            "passenger_hud = true\n" +
            "passenger_zoom = true\n" +
            "wind_speed_hud = true\n" +
            "\n" +
            "[drop_rates]\n" +
            "# Creature drops (ZalneNex 2026-10-06). Common = chance >= rare_below; rare = below it, or any prefab named Trophy*.\n" +
            "enabled = true\n" +
            "rare_below = 0.5\n" +
            "# Common drops: amount x this, random rounding (2 -> 1 or 2). Stars no longer multiply common drops.\n" +
            "common_mult = 0.75\n" +
            "# Rare drops (trophies etc.): the CHANCE is multiplied by the star factor. Amount unchanged.\n" +
            "rare_star0 = 0.2\n" +
            "rare_star1 = 0.55\n" +
            "rare_star2 = 1.0\n" +
            "rare_star3plus = 1.0\n" +
            "# Boss-summon items are the rarest drops: the rare chance above, then x summon_mult (Eikthyr deer trophies, Elder seeds, Yagluth totems).\n" +
            "summon_items = TrophyDeer, AncientSeed, GoblinTotem\n" +
            "summon_mult = 1.0\n" +
            "# Exempt: keep vanilla odds + amounts (ZalneNex 2026-10-07): quest / one-off items, Deep North gate items, guaranteed unique\n" +
            "# trophies. Creatures that 'drop' creatures on death (blob / Oozer splits, Hildir's second brother) are always vanilla.\n" +
            "# Meat drops as vanilla (ZalneNex 2026-10-11): every raw meat is in exempt_items; Seasons' meatFromAnimalsMultiplier still applies.\n" +
            "# Resin: vanilla (Ivar 2026-10-16) - Greylings and every other creature drop it at the game's own rate and amount.\n" +
            "exempt_items = chest_hildir1, chest_hildir2, chest_hildir3, DyrnwynHiltFragment, KnifeVoid, MemorialCoal, BloodGoldKey, MoldKeys, MoldArmorGoldChest, MoldArmorGoldHelmet, MoldArmorGoldLegs, MoldArmorMageChest, MoldArmorMageHelmet, MoldArmorMageLegs, MoldArmorMediumHelmet, MoldArmorMediumLegs, MoldArmormediumChest, TrophyDeerWhite, TrophyCultist_Hildir, TrophySkeletonHildir, TrophyGoblinBruteBrosBrute, TrophyGoblinBruteBrosShaman, TrophyKvastur, RawMeat, DeerMeat, NeckTail, WolfMeat, LoxMeat, ChickenMeat, HareMeat, SerpentMeat, BugMeat, AsksvinMeat, VoltureMeat, BoneMawSerpentMeat, BjornMeat, MooseMeat, SealBlubber, Resin\n" +
            "# Exempt creatures: drop exactly as vanilla (ZalneNex 2026-10-10: the Greydwarf family)\n" +
            "exempt_creatures = Greydwarf, Greydwarf_Elite, Greydwarf_Shaman\n" +
            "# Limited-spawn creatures (ZalneNex 2026-10-16, Ivar: \"turn those creatures' drops to vanilla\"): they only spawn in dungeons /\n" +
            "# locations / events, so there is a limited number of them - they drop exactly as vanilla, UNLESS a raid spawned them (raid\n" +
            "# copies keep the ZalneNex rates above). Creatures of a location / quest event (Hildir's) are not raids. Prefab names.\n" +
            "vanilla_unless_raid = Fenring_Cultist, Ulv, DvergerMage, DvergerDeepNorth, GoblinDeepNorth, GoblinArcher, Morgen, Skeleton_Mountains, Skeleton_Meadows_noarcher, Skeleton_Meadows, Goblin_Gem, Ghost_old, Bjorn_sleeping\n" +
            "# item_mult (ZalneNex 2.0.4, Ivar 2026-10-16: \"make surtling core drops slightly more rare\"): one item's creature drop x a factor\n" +
            "# on top of the rules above (rare: its chance, common: its amount). \"Item factor\" or \"Creature:Item factor\" (creature prefab name),\n" +
            "# comma list. SurtlingCore 0.8 = a Surtling's core 80% as often as before; dungeon / fire-geyser cores are not creature drops and are\n" +
            "# unchanged. Exempt creatures / items stay vanilla. none = no factors; no line = SurtlingCore 0.8.\n" +
            "item_mult = SurtlingCore 0.8\n" +
            "# wood_resin_mult (ZalneNex 2.0.4, Ivar 2026-10-16: \"Resin from woodcutting x2\"): the Resin a felled tree, a log or a tree stump\n" +
            "# drops (the game's and every pack mod's) x this, whatever its drop table looks like; creatures keep the game's Resin (exempt_items\n" +
            "# above). 1 = vanilla; no line = 2. Not switched off by enabled = false (that is the creature rules only).\n" +
            "wood_resin_mult = 2\n" +
            "# Bosses' drops and tamed creatures are never touched (vanilla).\n" +
            "\n" +
            "[bosses]\n" +
            "# Harder bosses, same drops (ZalneNex 2026-10-06). Applies to every boss, Eikthyr through Kall.\n" +
            "enabled = true\n" +
            "# Boss lasts this much longer (hits on it are divided by this, like vanilla group scaling). 1.25 = +25% health.\n" +
            "health_mult = 1.25\n" +
            "# Each extra player within 100 m adds the next step (list; the last step repeats; cap 5 players). Replaces vanilla's own\n" +
            "# +30% per player. 0.30 = vanilla's rate on top of the +25% base (ZalneNex 2026-10-06):\n" +
            "# boss health vs vanilla solo: 1 player 1.25, 2 = 1.55, 3 = 1.85, 4 = 2.15, 5 = 2.45 (vanilla 1.0/1.3/1.6/1.9/2.2).\n" +
            "group_extras = 0.30\n" +
            "# Boss hits on players x this.\n" +
            "damage_mult = 1.25\n" +
            "# Halvar and Bjarke (season-exempt) take vanilla boss hits when true. false (ZalneNex 2026-10-06): bosses are the same for everyone.\n" +
            "exempt_vanilla_hits = false\n" +
            "\n" +
            "[water]\n" +
            "# Water pools (Bronze hoe). enabled = false takes the Water tools off the hoe (C17 2026-10-07: shipped).\n" +
            "enabled = true\n" +
            "# Hoe water pools are lined with tar (Plains tar pits), by pool size. 0 = free.\n" +
            "tar_2 = 2\n" +
            "tar_4 = 8\n" +
            "tar_8 = 32\n" +
            "\n" +
            "[scythe]\n" +
            "# The Scythe also picks these (by item; vanilla already takes crops and every mushroom). Berry bushes + Ashlands vineberries.\n" +
            "enabled = true\n" +
            "extra_items = Raspberry, Blueberries, Cloudberry, Lingonberry, Vineberry\n" +
            "\n" +
            "[weather]\n" +
            "# Judged by what actually falls (ZalneNex 2026-10-07): while snowflakes fall (Snow, SnowStorm, Seasons' winter 'Rain Winter'...)\n" +
            "# it is NOT wet - no Wet on players, torches and fires keep burning. Real rain / swamp rain / thunderstorms stay wet.\n" +
            "snow_is_dry = true\n" +
            "\n" +
            "[clock]\n" +
            "# Sundial icon in the top-right status row: a real Paris-latitude sundial - the shadow shows the time, the day section grows in summer.\n" +
            "enabled = true\n" +
            "\n" +
            "[hoe_tiers]\n" +
            "# Hoe tiers (HoeTiers.cs; ZalneNex 2026-10-06). Wooden hoe: Lower ground only while the equipped hoe is at least\n" +
            "# lower_min_quality; never the Water pool tools. Bronze hoe (HoeBronze): everything the wooden hoe has + Lower ground +\n" +
            "# Water tools ship since 3.0.10 ([water] enabled). enabled = false here: no tier rule, no Bronze recipe.\n" +
            "enabled = true\n" +
            "# ZalneNex 2026-10-07: Lower ground and Water are cheat-only - only on the spawn-only Bronze hoe (F5: spawn HoeBronze).\n" +
            "# 99 = never on the wooden hoe (vanilla hoe quality never gets there).\n" +
            "lower_min_quality = 99\n" +
            "# bronze_hoe = false: no Bronze hoe recipe (hoes already made stay usable)\n" +
            "# ZalneNex 2026-10-07: false - the Bronze hoe is spawn-only (F5: spawn HoeBronze); not craftable, not in the crafting menu.\n" +
            "bronze_hoe = false\n" +
            "bronze_station = $piece_forge\n" +
            "# quality q needs station level bronze_station_level + q - 1\n" +
            "bronze_station_level = 1\n" +
            "# Item:amount, comma separated. bronze_upgrade is per level: quality q costs (q - 1) x it (vanilla maths)\n" +
            "bronze_cost = Wood:5,Bronze:5\n" +
            "bronze_upgrade = Wood:1,Bronze:2\n" +
            "bronze_durability = 300\n" +
            "bronze_durability_per_level = 150\n" +
            "bronze_max_quality = 3\n" +
            "\n" +
            "[black_cultivator]\n" +
            "# Black metal cultivator (BlackCultivator_338.cs; Ivar 2026-10-21, 3.3.8): the vanilla Cultivator, black, craftable. Same seeds / saplings /\n" +
            "# ground tools as the Cultivator. Hold Left Shift (or have the build grid on, J, ZalneNex Client Tweaks) and one click plants a 4x4 block -\n" +
            "# see [cultivator_block]. enabled = false: no recipe (cultivators already made stay usable, one plant per click).\n" +
            "enabled = true\n" +
            "station = $piece_forge\n" +
            "station_level = 4\n" +
            "# Item:amount, comma separated (prefab names)\n" +
            "cost = BlackMetal:5,FineWood:4\n" +
            "# Forge upgrades (3.3.9, Ivar 2026-10-22): 4 qualities like the vanilla black metal tools; quality q needs the Forge at station_level + q - 1\n" +
            "# (level 4 -> 7). upgrade = Item:amount per level (vanilla maths: quality 2 costs 1 step, 3 costs 2, 4 costs 4). Empty = no upgrades.\n" +
            "upgrade = BlackMetal:3,FineWood:2\n" +
            "# 0 = whatever the vanilla Cultivator has\n" +
            "durability = 0\n" +
            "# +durability per upgrade level: 300 (vanilla Cultivator +200, black metal pickaxe +50); the 16x wear of a 4x4 block stays (durability_each)\n" +
            "durability_per_level = 300\n" +
            "# 0 = the vanilla Cultivator's single quality\n" +
            "max_quality = 4\n" +
            "\n" +
            "[cultivator_block]\n" +
            "# 4x4 planting of the Black metal cultivator (CultivatorBlock_338.cs). Needs the build grid ON (Client Tweaks) OR the block key held\n" +
            "# (Left Shift; rebindable in Settings > Controls > ZalneNex). With neither, or with any other tool, planting is vanilla (one at a time).\n" +
            "# Block key without the grid: no grid snap, the block stands round the aim at 2 x the crop's grow radius (spacing below still overrides).\n" +
            "# Every plant pays like a click: seed, stamina, tool wear; a blocked spot is skipped and not charged.\n" +
            "# enabled = false: never a block.\n" +
            "enabled = true\n" +
            "# block size in plants (1-6 each); the clicked plant is the 3rd of 4 (MassFarming's centre rule)\n" +
            "width = 4\n" +
            "length = 4\n" +
            "# metres between plants; 0 = the crop's own: 2 x its grow radius rounded up to the grid step\n" +
            "spacing = 0\n" +
            "# ghost plants showing where the block goes (client only)\n" +
            "preview = true\n" +
            "# true: every extra plant also wears the tool (16 x per block); false: durability only for the clicked plant\n" +
            "durability_each = true\n" +
            "# the centre message when spots were skipped or could not be paid (the log line is always written)\n" +
            "message = true\n" +
            "\n" +
            "[terrain_cost]\n" +
            "# Hoe/cultivator ground tools cost material by the brush radius Shift+scroll sets (TerrainCost.cs; ZalneNex 2026-10-06).\n" +
            "# radius = the radius AdvancedTerrainModifiers really applies; its precision tools are a fixed 2x2 m patch = radius 1.\n" +
            "# Square hoe tools (Pathen / Paved road / Paved road (path) square, Reset, Smooth (square), Restore ground) step 1/2/4/8 m with\n" +
            "# Shift+scroll (ZalneNex 2026-10-07): cost and wear = the 2x2 patch's x (size / 2)^2, so a 4x4 costs about 4x a 2x2 (Reset and Restore ground: restore_ below).\n" +
            "enabled = true\n" +
            "# Raise ground (+ precision): Stone = clamp(round(stone_per_metre x radius), stone_min, stone_max)\n" +
            "pieces_stone = raise_v2,raise_v2_precise\n" +
            "stone_item = Stone\n" +
            "stone_per_metre = 1.0\n" +
            "stone_min = 1\n" +
            "stone_max = 50\n" +
            "# D1 (ZalneNex 2026-10-07): charge by AREA - stone = round(stone_per_m2 x radius^2) (default brush ~2, 4 m 7, 10 m 45); 0 = by radius.\n" +
            "stone_per_m2 = 0.45\n" +
            "# Stone paths (paved road + ATM square/path variants): Flint = clamp(ceil(flint_per_metre x radius), flint_min, flint_max); no stone\n" +
            "pieces_flint = paved_road_v2,paved_road_v2_square,paved_road_v2_path,paved_road_v2_path_square\n" +
            "flint_item = Flint\n" +
            "flint_per_metre = 0.5\n" +
            "flint_min = 1\n" +
            "flint_max = 5\n" +
            "# Cultivator grass (Grass + ATM Replant (square)): Dandelion = clamp(ceil(seed_per_metre x radius), seed_min, seed_max)\n" +
            "pieces_seed = replant_v2,replant_v2_square\n" +
            "seed_item = Dandelion\n" +
            "seed_per_metre = 0.5\n" +
            "seed_min = 1\n" +
            "seed_max = 5\n" +
            "# Lower ground: Flint = clamp(ceil(dig_flint_per_metre x radius x max(dig_depth_factor_min, this dig's depth / default depth)\n" +
            "#   x (1 + dig_flint_per_metre_deep x metres the aimed-at ground is already below the original ground)), dig_flint_min, dig_flint_max)\n" +
            "pieces_dig = lower_v2\n" +
            "dig_item = Flint\n" +
            "dig_flint_per_metre = 0.5\n" +
            "dig_flint_per_metre_deep = 0.10\n" +
            "dig_depth_factor_min = 0.25\n" +
            "dig_flint_min = 1\n" +
            "dig_flint_max = 60\n" +
            "# D1: Lower-ground flint by AREA - ceil(dig_flint_per_m2 x radius^2 x dig factor x depth factor); 0 = by radius.\n" +
            "dig_flint_per_m2 = 0.25\n" +
            "# Lower ground stamina = vanilla build stamina x max(1, radius / its default radius)\n" +
            "stamina_scale = true\n" +
            "# Dirt paths cost nothing\n" +
            "pieces_free = path_v2,path_v2_square\n" +
            "# Tool wear per placement (hoe or cultivator) = max(wear_min, round(wear_scale x radius / default radius)), replacing vanilla's\n" +
            "# per-use drain (default size = vanilla); square tools: x (size / 2)^2. Fixed-size precision tools always keep vanilla wear.\n" +
            "wear_enabled = true\n" +
            "wear_scale = 1.0\n" +
            "wear_min = 1\n" +
            "pieces_wear = raise_v2,lower_v2,paved_road_v2,paved_road_v2_path,path_v2,replant_v2,mud_road_v2,cultivate_v2,cultivate_v2_path,zalnenex_smooth_round,path_v2_square,paved_road_v2_square,paved_road_v2_path_square,remove_terrain_mods,zalnenex_smooth_square,zalnenex_restore_square\n" +
            "# Level ground stone (ZalneNex 2026-10-07; vanilla Level ground and every size of the hoe's Level tool): raising ground uses\n" +
            "# stone per m3 at the pickaxe / Restore ground rate (more the deeper); cutting into the world's own ground gives level_cut_rate of it.\n" +
            "# Netted per level; not enough stone for a net charge = the level is refused. false = levelling is free again.\n" +
            "level_stone = true\n" +
            "# Per ground point, a change smaller than this many metres (up or down) is free; a bigger one counts in full (ZalneNex 2026-10-11: 1.5 m).\n" +
            "level_free_metres = 1.5\n" +
            "# Level CUTS pay this share of the pickaxe / Restore rate (ZalneNex 2026-10-07: a quarter); fills always cost the full rate.\n" +
            "level_cut_rate = 0.25\n" +
            "# Stone per m3 that Level ground gives for cutting ground that sits ABOVE its original height. 0: none -\n" +
            "# above 0, Raise ground (charged by area), the cultivator or a paved road plus a cut make stone from nothing.\n" +
            "raised_stone_per_m3 = 0\n" +
            "# Reset ground (square) and Restore ground (square) (ZalneNex 2026-10-10): every ground point in the square goes fully back to the\n" +
            "# world's own height and ground at every size, with no stone either way. Each use costs restore_item by square size (1x1 / 2x2 /\n" +
            "# 4x4 / 8x8 m); too few = nothing changes and nothing is taken. Stamina and hoe wear stay as before.\n" +
            "restore_item = GreydwarfEye\n" +
            "restore_cost_1 = 1\n" +
            "restore_cost_2 = 1\n" +
            "restore_cost_4 = 4\n" +
            "restore_cost_8 = 16\n" +
            "\n" +
            "[ocean]\n" +
            "# OCEAN DIFFICULTY (OceanStorm.cs, ZalneNex 2026-10-06). enabled = false switches the whole code side off (the weather part lives in the Seasons json).\n" +
            "enabled = true\n" +
            "# 1. STORM SLAMS. A wave slam on a manned ship (vanilla 10 blunt) x (1 + storm * sailShare). storm = 0 up to storm_wind_start of wind, 1 at storm_wind_full.\n" +
            "#    sailShare: Full sail 1, Half 0.5, rowing/stopped/backing 0. storm_slam_extra is the \"1\" in the formula.\n" +
            "#    combined_cap: storm factor x ShipLoad's load damage factor never goes over this (x vanilla).\n" +
            "storm_slams = true\n" +
            "storm_wind_start = 0.6\n" +
            "storm_wind_full = 1.0\n" +
            "storm_slam_extra = 1.0\n" +
            "combined_cap = 2.5\n" +
            "# WAVE DIRECTION (waves travel with the wind, so they come from upwind). a = angle between the bow and where the waves come from.\n" +
            "# Every slam also x wave_front (bow into the waves, a=0) / wave_side (beam-on, a=90) / wave_back (following sea, a=180), blended smoothly.\n" +
            "# Beam-on waves roll the ship: angular damping -wave_side_roll x |sin a| x storm; a following sea +wave_back_calm x storm.\n" +
            "# wave_dir_wind: the direction effect fades in over the first 0.3 of wind (no wind = no direction).\n" +
            "wave_direction = true\n" +
            "wave_front = 0.75\n" +
            "wave_side = 1.25\n" +
            "wave_back = 0.5\n" +
            "wave_side_roll = 0.20\n" +
            "wave_back_calm = 0.10\n" +
            "wave_dir_wind = 0.3\n" +
            "# 2. UNMANNED SHIPS. unmanned_slams: in deep water (ocean depth >= deep_depth m) an empty ship takes wave slams in a storm (vanilla: never); shallow water = none.\n" +
            "#    unmanned_sail_share: the \"sail share\" an empty ship counts as (0 = a plain 10 blunt slam, x ShipLoad's factor).\n" +
            "unmanned_slams = true\n" +
            "deep_depth = 10\n" +
            "unmanned_sail_share = 0\n" +
            "# storm_drift: an unmanned, unanchored (anchor not DROPPED) ship drifts downwind in a storm. Vanilla keeps 10% of its horizontal speed per step;\n" +
            "# that rises toward drift_max (0.4 = a 60% cut) as the storm builds, plus a push so it settles near drift_speed (m/s) at full storm.\n" +
            "storm_drift = true\n" +
            "drift_max = 0.4\n" +
            "drift_speed = 1.5\n" +
            "# IMPACT (crash energy): damage = impact_base * (v / impact_ref_speed)^2 * (ship base mass + ShipLoad load kg) / impact_ref_mass, blunt.\n" +
            "# v = closing speed into terrain / rocks / shore / buildings / Seasons ice floes. Below impact_min_speed (m/s) nothing; at most every impact_interval s; never above impact_cap.\n" +
            "# Direction: bow-first x impact_bow, broadside x impact_side, stern x impact_stern (smooth blend by where on the hull it hit).\n" +
            "# ShipLoad's load damage factor is NOT applied on top of this hit (load is already in the formula).\n" +
            "impact = true\n" +
            "impact_base = 15\n" +
            "impact_ref_speed = 3.0\n" +
            "impact_ref_mass = 1000\n" +
            "impact_min_speed = 1.0\n" +
            "impact_cap = 400\n" +
            "impact_interval = 2\n" +
            "impact_bow = 1.25\n" +
            "impact_side = 0.75\n" +
            "impact_stern = 1.0\n" +
            "# Base rigidbody mass (kg) per ship prefab (NOT Shipyard's upgrade-added mass). Karve/Longship/Drakkar from ZalneNex, Snekke/Knarr/Holk from the Shipyard bundle, Raft is a guess.\n" +
            "Raft_mass = 1000\n" +
            "Karve_mass = 1000\n" +
            "Snekke_mass = 1100\n" +
            "Knarr_mass = 1100\n" +
            "VikingShip_mass = 2000\n" +
            "Holk_mass = 3000\n" +
            "VikingShip_Ashlands_mass = 3000\n" +
            "Trailership_mass = 1000\n" +
            "# 3. SERPENTS IN BAD SEAS: extra Serpent spawns, only at night OR in the ocean storm weathers listed below; Ocean biome, ocean depth >= serpent_min_depth,\n" +
            "# hunts the player; every serpent_interval s, serpent_chance %, at most serpent_max around; level-ups (max level serpent_max_level) only beyond serpent_star_distance m from the centre.\n" +
            "serpents = true\n" +
            "serpent_min_depth = 20\n" +
            "serpent_interval = 600\n" +
            "serpent_chance = 12\n" +
            "serpent_max = 1\n" +
            "serpent_max_level = 2\n" +
            "serpent_star_distance = 3000\n" +
            "serpent_storm_envs = Rain,ThunderStorm,ThunderStorm Fall,Rain Winter,ThunderStorm Winter,Rain Sea,ThunderStorm Sea,ThunderStorm Fall Sea,Rain Winter Sea,ThunderStorm Winter Sea,Ashlands_SeaStorm\n" +
            "# 5. COLD, WET NIGHTS AT SEA: on a ship, Ocean biome, night, wind > night_cold_wind, not under a roof -> vanilla Wet + Cold effects (frost mead, cape, a fire, a roof protect as vanilla).\n" +
            "night_cold = true\n" +
            "night_cold_wind = 0.4\n" +
            "\n" +
            "icebergs_enabled = true       # more and bigger icebergs in deep water (needs Seasons; ZalneNex 2026-10-06)\n" +
            "iceberg_deep_depth = 30       # metres of water: deeper than this counts as open ocean (30 m water level minus sea floor)\n" +
            "iceberg_count_mult = 1.0      # floes per deep zone x this (Seasons' own 10-15 per zone is the base; ZalneNex 2026-10-13: 2.0 -> 1.0, half as many)\n" +
            "iceberg_size_mult = 1.5       # floe footprint x this in deep water, on top of Seasons' own depth factor\n" +
            "iceberg_max_scale = 5         # no floe ever bigger than this scale (Seasons' own range is 1.25-2.5)\n" +
            "\n" +
            "[ship_load]\n" +
            "# HEAVY SHIPS (ShipLoad.cs, ZalneNex 2026-10-06). Load (kg) = cargo hold + every player aboard's carried weight + installed Shipyard upgrades.\n" +
            "# <prefab>_normal / <prefab>_max: speed is 100% at normal, 40% at max (max_factor), the same slope on beyond max down to floor. Prefabs: Raft Karve Snekke Knarr VikingShip (Longship) Holk VikingShip_Ashlands. Other ships: no effect.\n" +
            "enabled = true\n" +
            "Raft_normal = 150\n" +
            "Raft_max = 910\n" +
            "Karve_normal = 300\n" +
            "Karve_max = 2560\n" +
            "Snekke_normal = 450\n" +
            "Snekke_max = 7010\n" +
            "Knarr_normal = 450\n" +
            "Knarr_max = 4870\n" +
            "VikingShip_normal = 600\n" +
            "VikingShip_max = 9320\n" +
            "Holk_normal = 750\n" +
            "Holk_max = 12380\n" +
            "VikingShip_Ashlands_normal = 900\n" +
            "VikingShip_Ashlands_max = 15350\n" +
            "# Balrond Shipyard 'Longship' (Trailership, 6x3 hold): Snekke-size (ZalneNex 2026-10-06).\n" +
            "Trailership_normal = 450\n" +
            "Trailership_max = 7010\n" +
            "# empty_bonus: speed bonus at 0 kg, fading to none at normal. max_factor: speed at max load. floor: never slower than this.\n" +
            "empty_bonus = 0.05\n" +
            "max_factor = 0.40\n" +
            "floor = 0.3333\n" +
            "# Installed Balrond Shipyard upgrades weigh a share of the ship's MAX load (each cargo upgrade = bag/barrels, crates).\n" +
            "armor_share = 0.15\n" +
            "shields_share = 0.08\n" +
            "tent_share = 0.08\n" +
            "cargo_share = 0.05\n" +
            "anchor_share = 0.03\n" +
            "# Oars upgrade: ROWING only (Slow/Back): +oars_row_speed speed and +oars_row_steer steering. oars_crew_steer (steering per\n" +
            "# extra player while rowing with oars) is 0 since 3.2.4: crew_steer below replaced it (set it above 0 to add it back on top).\n" +
            "oars_row_speed = 0.10\n" +
            "oars_row_steer = 0.10\n" +
            "oars_crew_steer = 0\n" +
            "oars_crew_cap = 8\n" +
            "# Crew (ZalneNex 2026-10-06 / 2026-10-10): every player aboard after the first, counted up to oars_crew_cap players, adds\n" +
            "# crew_row_speed to ROWING speed (oars or not; 2 players +8%, 8 +56%), crew_sail_speed to SAILING speed (Half/Full; on top of\n" +
            "# ropes) and crew_steer to steering in every mode (on top of oars / ropes). 8 players: sailing +28%, steering +28%.\n" +
            "crew_row_speed = 0.08\n" +
            "crew_sail_speed = 0.04\n" +
            "crew_steer = 0.04\n" +
            "# C20 (ZalneNex 2026-10-07): loose items on deck and carts parked on the ship count toward its load.\n" +
            "deck_items = true\n" +
            "# Ropes (Holk, Ashlands Drakkar): SAILING only (Half/Full): +speed, +steering.\n" +
            "ropes_sail_speed = 0.05\n" +
            "ropes_sail_steer = 0.05\n" +
            "# Strain h = (load - normal) / (max - normal): 0 up to normal, 1 at max, over 1 = overloaded.\n" +
            "# Damage taken (waves, upside-down, enemy hits) x (1 + damage_at_max*min(h,1) + damage_overload*(h-1 beyond 1)), never above damage_cap.\n" +
            "damage_at_max = 0.25\n" +
            "damage_overload = 0.75\n" +
            "damage_cap = 2.0\n" +
            "# Stability: angular damping cut by stability_at_max at h=1 (+stability_overload per h beyond, never more than stability_max_cut); the sail's heel lever raised by heel_at_max (+heel_overload per h beyond, never more than heel_max_rise).\n" +
            "stability_at_max = 0.25\n" +
            "stability_overload = 0.25\n" +
            "stability_max_cut = 0.60\n" +
            "heel_at_max = 0.10\n" +
            "heel_overload = 0.15\n" +
            "heel_max_rise = 0.40\n" +
            "# Physics tuning (leave): vanilla drag is quadratic, so the sail/rowing force is scaled by factor^speed_force_power (2) to get the speed factor; steering by factor^steer_power (1).\n" +
            "speed_force_power = 2\n" +
            "steer_power = 1\n" +
            "\n" +
            "[enemy_fire]\n" +
            "# Enemy-only fire (ZalneNex 2026-10-06). The world keeps the Fire key OFF; only fire thrown by an ENEMY (not a player, not a\n" +
            "# tamed creature) spreads outside the Ashlands. enabled = false turns the whole system (and its patches' behaviour) off.\n" +
            "enabled = true\n" +
            "# Boss progress sets how far enemy fire may go. Before first_boss_key (the Elder) enemy fire cannot spread at all (direct damage\n" +
            "# only). first_tier = most building pieces one attack may ignite AND most building-to-building jumps once the Elder is down;\n" +
            "# per_boss = added for every further boss key in boss_keys that is set (Bonemass 6, Moder 8, Yagluth 10, Queen 12, Fader 14, Kall 16);\n" +
            "# max_budget = hard cap. Fixed when an attack's chain starts, so a boss kill mid-fire changes nothing for that fire.\n" +
            "first_boss_key = defeated_gdking\n" +
            "boss_keys = defeated_gdking,defeated_bonemass,defeated_dragon,defeated_goblinking,defeated_queen,defeated_fader,defeated_frozenking_p3\n" +
            "first_tier = 4\n" +
            "per_boss = 2\n" +
            "max_budget = 16\n" +
            "# A burning building piece spreads to a new building at most once per this many seconds (server-enforced). 0 = vanilla (no wait;\n" +
            "# ZalneNex 3.3.7, Ivar 2026-10-21: \"burning spread to vanilla speed\" - spread AND burn are vanilla; the boss-tier budget still caps it).\n" +
            "spread_seconds = 0\n" +
            "# Spread hops for trees / logs / grass (vanilla is 4); these do not count toward the building budget.\n" +
            "nature_hops = 4\n" +
            "# A hammer repair swing puts out enemy fires burning on the piece or within this many metres of it.\n" +
            "hammer_radius = 1\n" +
            "# Enemy-chain fire burns a building piece through in about this many seconds (vanilla's 10+10 per second kills a plank wall in\n" +
            "# ~10 s, which would make spread_seconds meaningless). 0 = vanilla fire damage (ZalneNex 3.3.7: vanilla, was 150).\n" +
            "burn_seconds = 0\n" +
            "# Fireproof (all fire, any source): chests / anything with a Container, and crafting stations / station extensions / smelters /\n" +
            "# kilns / fermenters never catch from cinders and take no fire or fire-object chop damage. They still fall if their support goes.\n" +
            "fireproof_storage = true\n" +
            "fireproof_stations = true\n" +
            "# Sparks (2026-10-06): enemy attacks that deal fire damage throw vanilla sparks where they land, into the chain above.\n" +
            "enemy_sparks = true\n" +
            "# Minimum fire damage in the attack for it to throw sparks.\n" +
            "spark_min_fire = 1\n" +
            "# Chance per attacker per spark_cooldown seconds (the cooldown starts on every roll, hit or miss).\n" +
            "# spark_chance is a fraction 0-1 (0.5 = 50%) - unlike [ocean] serpent_chance, which is a percent.\n" +
            "spark_chance = 0.5\n" +
            "spark_count = 1\n" +
            "spark_cooldown = 10\n" +
            "# A fire attack that stays on a creature (an aura) starts a fresh chain (new budget) once its chain is this old. 0 = never.\n" +
            "chain_timeout_seconds = 600\n" +
            "# Direct ignition (ZalneNex 2026-10-21, 3.3.7): a fireball from one of these attackers (prefab names, comma list; none = off) that hits a\n" +
            "# burnable building piece LIGHTS it - no spark roll, no cooldown, no flying cinder. The fire then follows every rule above (boss-tier\n" +
            "# budget, one new piece per spread_seconds, burn_seconds, hammer, fireproof). RAIN STOPS IT: a wet piece, or an unroofed one while it\n" +
            "# rains, is not lit (vanilla). One chain per attacker. Before the Elder nothing spreads. Add Charred_Mage / BlobLava etc. to widen it.\n" +
            "direct_ignite_prefabs = Surtling\n" +
            "\n" +
            "[enemy_fire_all]\n" +
            "# Fire rules for ALL fire enemies (ZalneNex 2026-10-21, 3.3.8): the Surtling rule above (direct ignition) for every enemy whose attack\n" +
            "# deals fire - fireballs, fire breath, fire novas, meteors, torches and fire claws, and the fire a lava blob or Fader leaves behind.\n" +
            "# A fire hit on a dry burnable building piece LIGHTS it; then every [enemy_fire] rule applies (boss-tier budget, nothing before the\n" +
            "# Elder, vanilla spread and burn, hammer, fireproof). RAIN STOPS IT: a wet piece, or an unroofed one while it rains, is not lit.\n" +
            "# [enemy_fire] enabled = false switches this off too.\n" +
            "enabled = true\n" +
            "# true = every enemy (not a player, not tamed) whose hit carries at least spark_min_fire fire damage, modded creatures included.\n" +
            "# false = only the prefabs below (+ extra_prefabs).\n" +
            "all_fire_enemies = true\n" +
            "# The game's fire enemies, read from its attack data (used when all_fire_enemies = false).\n" +
            "prefabs = Surtling,Charred_Mage,DvergerMage,DvergerMageFire,FallenValkyrie,FallenWarrior,Fenring_Cultist,Goblin,GoblinDeepNorth,GoblinShaman,GoblinShaman_Hildir,GoblinShaman_Hildir_nochest,GoblinBruteBros,GoblinBruteBros_nochest,GoblinKing,Fader,Gjall,TheHive,BonemawSerpent,Skeleton_Hildir,Skeleton_Hildir_nochest,ElakingLantern,FrozenKing_p3,Aspect_Fader,Aspect_Yagluth\n" +
            "# More creature prefabs to add to that list (e.g. a modded fire creature). Comma list.\n" +
            "extra_prefabs =\n" +
            "# Creature prefabs that never light anything, whatever the switches above say. Comma list.\n" +
            "exclude_prefabs =\n" +
            "# Fire Aoes the game spawns with NO owner (a lava blob's death explosion, Fader's fissure and wall of fire). Comma list; none = off.\n" +
            "ownerless_aoe_prefabs = BlobLava_explosion,Fader_Fissure_AOE,Fader_WallOfFire_AOE,Fader_DroppedFire_AOE,aspect_Fader_Fissure_AOE,aspect_Fader_WallOfFire_AOE\n" +
            "# Which kinds of hit light a piece.\n" +
            "projectiles = true\n" +
            "aoes = true\n" +
            "melee = true\n" +
            "# A projectile that bursts into a fire explosion counts as a fire hit (the Charred mage's fireball carries no fire itself).\n" +
            "explosion_counts = true\n" +
            "# false = in the Ashlands (and whenever the Fire key is on) leave enemy fire to vanilla's own rules.\n" +
            "in_ashlands = true\n" +
            "\n" +
            "[join_guard]\n" +
            "# Refuse players whose mod versions differ from the server's (ZalneNex 2026-10-06, \"warn + block\").\n" +
            "# Only mods BOTH sides have are compared; mods on one side only are ignored.\n" +
            "enabled = true\n" +
            "# Comma-separated plugin GUIDs never compared (e.g. a mod that legitimately differs). Empty = check everything.\n" +
            "ignore =\n" +
            "\n" +
            "[comfort]\n" +
            "# piece = Group value. Groups: Fire Bed Banner Chair Table Carpet Display Decor Garland Lantern Leisure None,\n" +
            "# plus Balrond own groups by number: 1000 herbs/plants, 1001 clutter, 1002 statues, 1006 books.\n" +
            "BustStand_bal = Display 1\n" +
            "GB_Castle_Hearth = Fire 2\n" +
            "GB_Fire_Pit = Fire 1\n" +
            "GB_Stone_Fireplace = Fire 2\n" +
            "GB_Stone_Fireplace_2 = Fire 2\n" +
            "HangingJute_bal = 1001 1\n" +
            "HangingMedalions_bal = 1006 1\n" +
            "Holk = Chair 3\n" +
            "Snekke = Chair 2\n" +
            "StatueEagle_bal = 1002 1\n" +
            "StatueFace_bal = 1002 1\n" +
            "StatueOdin_bal = 1002 1\n" +
            "StatueRaven_bal = 1002 1\n" +
            "StatueThor_bal = 1002 1\n" +
            "StatueWolf_bal = 1002 1\n" +
            "StatueWood_bal = 1002 1\n" +
            "WeaponDecor01_bal = Display 1\n" +
            "bed_noble_bal = Bed 2\n" +
            "bookcabinet_bal = 1006 1\n" +
            "clutter_bookset1_bal = 1006 1\n" +
            "clutter_bookset2_bal = 1006 1\n" +
            "clutter_bookset3_bal = 1006 1\n" +
            "clutter_bottleset_bal = 1001 1\n" +
            "clutter_clothset1_bal = 1001 1\n" +
            "clutter_clothset2_bal = 1001 1\n" +
            "clutter_cupset2_bal = 1001 1\n" +
            "clutter_cupset_bal = 1001 1\n" +
            "clutter_deskknife_bal = 1001 1\n" +
            "clutter_ropepile_bal = 1001 1\n" +
            "clutter_tableset_bal = 1001 1\n" +
            "decor_dragon = Decor 1\n" +
            "dvergr_cabinet_bal = Decor 1\n" +
            "dvergr_cabinet_high_bal = Decor 1\n" +
            "dvergr_cabinet_small_bal = Decor 1\n" +
            "dvergr_cabinet_small_drawer_bal = Decor 1\n" +
            "dvergr_cabinet_small_wall_bal = Decor 1\n" +
            "dvergr_cabinet_wall_bal = Decor 1\n" +
            "dvergr_shelf_bal = Decor 1\n" +
            "dvergr_shelf_high_bal = Decor 1\n" +
            "dvergr_shelf_wall_bal = Decor 1\n" +
            "dvergr_shelf_wall_small_bal = Decor 1\n" +
            "flowergirland4m_bal = Garland 1\n" +
            "herb_ladder_bal = 1000 1\n" +
            "hook_itemstand_bal = Display 1\n" +
            "itemstand26_inner_bal = Display 1\n" +
            "itemstand26_outer_bal = Display 1\n" +
            "itemstand45_inner_bal = Display 1\n" +
            "itemstand45_outer_bal = Display 1\n" +
            "piece_bed03_bal = Bed 2\n" +
            "piece_bell_brass_bal = 1001 1\n" +
            "piece_bell_iron_bal = 1001 1\n" +
            "piece_cartographytable_small_bal = 1001 1\n" +
            "piece_chest_jewelbox_bal = 1006 1\n" +
            "piece_chicken_nest_bal = Decor 1\n" +
            "piece_clamChestSmall_bal = 1001 1\n" +
            "piece_clamChest_bal = 1001 1\n" +
            "piece_crystal_walltorch_bal = Lantern 2\n" +
            "piece_crystalchandelier_bal = Lantern 2\n" +
            "piece_deco_planter1x1_bal = 1000 1\n" +
            "piece_emberwoodchair_bal = Chair 2\n" +
            "piece_lantern_ceiling_bal = Lantern 1\n" +
            "piece_mosscrown_bal = 1000 1\n" +
            "piece_sofa_bal = Chair 2\n" +
            "piece_sofa_reverse_bal = Chair 2\n" +
            "piece_table_drakkar_bal = Table 2\n" +
            "piece_table_round_noble_bal = Table 2\n" +
            "piece_wisplampceiling = Lantern 1\n" +
            "rostrum_itemstand_bal = Display 1\n" +
            "scarecrow_bal = 1002 1\n" +
            "side_wall_decor_bal = 1001 1\n" +
            "stone_throne_1 = Chair 3\n" +
            "stone_wolf_head_floor_bal = 1002 1\n" +
            "stone_wolf_head_wall_bal = 1002 1\n" +
            "tabelcloth1_bal = 1001 1\n" +
            "wagon_static_bal = Decor 1\n" +
            "wood_shelf_wall_bal = Decor 1\n" +
            "\n" +
            "[fire]\n" +
            "# piece = max <fuel it holds> burn <seconds each fuel lasts>\n" +
            "GB_Castle_Hearth = max 20 burn 5000\n" +
            "GB_Fire_Pit = max 10 burn 5000\n" +
            "GB_Stone_Fireplace = max 20 burn 5000\n" +
            "GB_Stone_Fireplace_2 = max 15 burn 5000\n" +
            "IG_BigBrazierCeilingVanilla = max 10 burn 20000\n" +
            "IG_Candle_Tray = max 4 burn 5000\n" +
            "gabro_fireplace_bal = max 10 burn 5000\n" +
            "piece_ashwood_echandelier_bal = max 16 burn 5000\n" +
            "piece_brazierstone_bal = max 5 burn 20000\n" +
            "piece_candlechandelier_bal = max 12 burn 5000\n" +
            "piece_iron_wall_torch = max 6 burn 20000\n" +
            "runefire_bal = max 15 burn 5000\n" +
            "\n" +
            "[fuel_system]\n" +
            "# Always-lit lights given a real fuel system: piece = twin <vanilla fire it copies> max <capacity>\n" +
            "GB_Candle_Stick = twin Candle_resin max 3\n" +
            "GB_Hanging_Candles = twin Candle_resin max 3\n" +
            "GB_Hanging_Candles_2 = twin Candle_resin max 6\n" +
            "GB_Hanging_Lamp_1 = twin piece_walltorch max 6\n" +
            "GB_Hanging_Lamp_2 = twin piece_walltorch max 6\n" +
            "GB_Single_Candle_1 = twin Candle_resin max 3\n" +
            "GB_Single_Candle_2 = twin Candle_resin max 3\n" +
            "GB_Standing_Brazier = twin piece_brazierfloor01 max 5\n" +
            "GB_Standing_Candles = twin Candle_resin max 6\n" +
            "GB_Standing_Torch = twin piece_groundtorch max 6\n" +
            "GB_Wall_Torch = twin piece_walltorch max 6\n" +
            "IG_BigBrazierCeiling = twin piece_brazierceiling01 max 10\n" +
            "IG_BrazierCeiling_1 = twin piece_brazierceiling01 max 8\n" +
            "\n" +
            "[light]\n" +
            "# piece = range <metres> [intensity <brightness>]  (brightest light; the others scale with it). Vanilla: torches 1.5, fires 2\n" +
            "GB_Candle_Stick = range 2\n" +
            "GB_Hanging_Candles = range 3\n" +
            "GB_Hanging_Candles_2 = range 4\n" +
            "GB_Hanging_Wisp_Lamp = range 10\n" +
            "GB_Hanging_Wisp_Lamp_2 = range 10\n" +
            "GB_Single_Candle_1 = range 2\n" +
            "GB_Single_Candle_2 = range 2\n" +
            "GB_Standing_Brazier = range 10\n" +
            "GB_Standing_Candles = range 3\n" +
            "GB_Standing_Torch = range 12 intensity 1.5\n" +
            "GB_Stone_Fireplace = range 13\n" +
            "GB_Stone_Fireplace_2 = range 13\n" +
            "GB_Surtling_Lantern = range 12 intensity 1.5\n" +
            "GB_Surtling_Lantern_2 = range 12 intensity 1.5\n" +
            "IG_BigBrazierCeiling = range 10\n" +
            "IG_BrazierCeiling_1 = range 10\n" +
            "IG_Candle_Tray = range 2\n" +
            "piece_ashwood_echandelier_bal = range 6 intensity 1.5\n" +
            "piece_brazier_green_bal = range 10\n" +
            "piece_brazierceiling_blue_bal = range 10\n" +
            "piece_brazierceiling_green_bal = range 10\n" +
            "piece_brazierstone_bal = range 10\n" +
            "piece_candlechandelier_bal = range 3 intensity 2\n" +
            "piece_wisplampceiling = range 10\n" +
            "surtling_lantern_1 = range 12 intensity 1.5\n" +
            "surtling_lantern_2 = range 12 intensity 1.5\n" +
            "surtling_lantern_3 = range 12 intensity 1.5\n" +
            "surtling_lantern_4 = range 12 intensity 1.5\n" +
            "\n" +
            "[smoke]\n" +
            "# piece = none | twin <vanilla fire> [top|light]  (top = leaves above the model like a chimney; light = torch: thin, never smothers it)\n" +
            "# torch_puff_seconds: seconds between smoke puffs on a placed torch (vanilla fires puff every 0.5 s).\n" +
            "# ZalneNex 2026-10-04: torch smoke -50% -> 6 (was 3), halved again -> 12, and again -> 24.\n" +
            "torch_puff_seconds = 24\n" +
            "# fire_smoke: share of vanilla smoke every fire releases (campfire, hearth, braziers, modded fires; not torches). 1 = vanilla.\n" +
            "# ZalneNex 2026-10-05: \"cut fire smoke a bit\" -> 0.75 (a puff every ~0.67 s instead of 0.5 s).\n" +
            "fire_smoke = 0.75\n" +
            "# torch_sound: how loud a placed torch's fire sound is, x the game's (1 = vanilla, unchanged).\n" +
            "torch_sound = 1\n" +
            "GB_Castle_Hearth = twin hearth\n" +
            "GB_Fire_Pit = twin fire_pit\n" +
            "GB_Standing_Brazier = twin piece_brazierfloor01\n" +
            "GB_Standing_Torch = none\n" +
            "GB_Stone_Fireplace = twin hearth top\n" +
            "GB_Stone_Fireplace_2 = twin hearth top\n" +
            "GB_Wall_Torch = none\n" +
            "IG_BigBrazierCeiling = twin piece_brazierceiling01\n" +
            "IG_BigBrazierCeilingVanilla = twin piece_brazierceiling01\n" +
            "IG_BrazierCeiling_1 = twin piece_brazierceiling01\n" +
            "gabro_fireplace_bal = twin hearth top\n" +
            "piece_ashwood_echandelier_bal = none\n" +
            "piece_brazierceiling_blue_bal = twin piece_brazierceiling01\n" +
            "piece_candlechandelier_bal = none\n" +
            "piece_groundtorch = none\n" +
            "piece_groundtorch_blue = none\n" +
            "piece_groundtorch_green = none\n" +
            "piece_groundtorch_wood = none\n" +
            "piece_iron_wall_torch = none\n" +
            "piece_walltorch = none\n" +
            "\n" +
            "[fire_wear]\n" +
            "# ZalneNex 3.3.8 (Ivar 2026-10-22: \"standing on the hearth in heavy armor damages the hearth\"). Vanilla fire pieces (hearth, campfire)\n" +
            "# lose 10 health every second a character stands in their fire, whether or not it hurts the character (the game's Aoe \"damage self\";\n" +
            "# heavy armor cuts the 10 fire to almost nothing, so only the hearth seemed to suffer). spare = who does NOT wear a fire down:\n" +
            "# players = players (the fire still burns them as vanilla; creatures still wear it down) | characters = players and creatures / tames |\n" +
            "# vanilla = nobody (the game's rule). Runs on each player's own client. No line = players.\n" +
            "spare = players\n" +
            "\n" +
            "[fires]\n" +
            "# ZalneNex 3.3.6 (2.0.4, Ivar 2026-10-16): smoke_mult = the fires in smoke_prefabs (campfire and hearth) release this share of\n" +
            "# the smoke puffs they release today ([smoke] fire_smoke stays as it is): 0.75 = every 4th puff that would really rise is dropped\n" +
            "# (and the next one waits as long as a puff takes to clear), so rooms fill and 'Smoked' builds up 25% more slowly. Other fires (iron\n" +
            "# fire pit, bonfire, braziers, modded hearths) keep fire_smoke only. 1 = off. No line = 0.75 / fire_pit, hearth.\n" +
            "smoke_mult = 0.75\n" +
            "smoke_prefabs = fire_pit, hearth\n" +
            "\n" +
            "[warmth]\n" +
            "# piece = heat <m> (real fire: Rested in shelter) | warm <m> (cancels cold only) | none\n" +
            "# heat_zone_scale: every buildable FIRE's heat zone x this (fire pits, hearths, bonfires, braziers - not forges,\n" +
            "# smelters, kilns or ships) - a bed must stand inside one, and warmth / Rested reach that far. It also multiplies the\n" +
            "# heat sizes set below (heat 8 -> 9.2 m). 1 = the game/mod size. ZalneNex 2026-10-04: +15%.\n" +
            "heat_zone_scale = 1.15\n" +
            "GB_Hanging_Candles = none\n" +
            "GB_Hanging_Candles_2 = none\n" +
            "GB_Standing_Brazier = heat 5\n" +
            "GB_Standing_Torch = none\n" +
            "IG_BigBrazierCeiling = heat 8\n" +
            "IG_BigBrazierCeilingVanilla = heat 8\n" +
            "IG_BrazierCeiling_1 = heat 8\n" +
            "Knarr = warm 2\n" +
            "Snekke = warm 4.9\n" +
            "piece_ashwood_echandelier_bal = warm 0.5\n" +
            "piece_brazier_green_bal = heat 5\n" +
            "piece_brazierceiling_blue_bal = heat 8\n" +
            "piece_brazierceiling_green_bal = heat 8\n" +
            "piece_brazierstone_bal = heat 5\n" +
            "piece_candlechandelier_bal = warm 0.5\n" +
            "piece_iron_wall_torch = none\n" +
            "piece_wisplampceiling = none\n" +
            "\n" +
            "[durability]\n" +
            "# item = <max> +<per upgrade level>\n" +
            "\n" +
            "[name]\n" +
            "# Build-menu names: piece = name\n" +
            "ClayBeam_bal = Flint Beam\n" +
            "ClayCube_bal = Flint Block\n" +
            "ClayPole_bal = Flint Pole\n" +
            "ClayWall_bal = Flint Wall\n" +
            "ClayWall_half_bal = Flint Half Wall\n" +
            "ClayWall_quarter_bal = Flint Quarter Wall\n" +
            "Clay_arch45_bal = Flint Arch 45\n" +
            "clay_celling_bal = Flint Ceiling\n" +
            "clay_floor_2x2_bal = Flint Floor 2x2\n" +
            "clay_slab_wall4x4_bal = Flint Slab Wall 4x4\n" +
            "clay_stair_bal = Flint Stairs\n" +
            "clayr_arch_bal = Flint Arch\n" +
            "remove_terrain_mods = Reset ground (square)\n" +
            "\n" +
            "[crops]\n" +
            "# Berry bushes in winter (ZalneNex 2026-10-13): these bushes refill in winter at winter_berry_speed (Seasons' winter is 0 for\n" +
            "# everything else) and at Seasons' own speed x berry_other_seasons_scale in spring / summer / fall - the year's average stays\n" +
            "# Seasons' 1.5. Prefab names; none / no line = Seasons' own (no refill in winter).\n" +
            "winter_berry_bushes = RaspberryBush, BlueberryBush, CloudberryBush, LingonberryBush\n" +
            "winter_berry_speed = 0.4\n" +
            "berry_other_seasons_scale = 0.964\n" +
            "# rain_growth_multiplier: while it rains (rain, light rain, storms - not snow) a healthy crop grows this many times\n" +
            "# faster. Counted while a player is near (the farm area loaded); rain while nobody is there does not count. 1 = off.\n" +
            "# ZalneNex 2026-10-05: 1.5.\n" +
            "rain_growth_multiplier = 1.5\n" +
            "# timer_in_days: PlantEverything's crop / berry-bush timers show in-game days (rounded to half a day) instead of clock\n" +
            "# time, so sleeping does not make them wrong. ZalneNex 2026-10-05.\n" +
            "timer_in_days = true\n" +
            "# biome_<biome>: crops (not tree saplings) grow at this speed in that biome, on top of season and rain, while the crop switch\n" +
            "# below is OFF; 1 = normal, 0 = never grows. Biomes: meadows blackforest swamp mountain plains mistlands ashlands deepnorth ocean. ZalneNex 2026-10-05.\n" +
            "biome_meadows = 1.25\n" +
            "biome_plains = 1.25\n" +
            "biome_blackforest = 1\n" +
            "biome_mistlands = 0.75\n" +
            "biome_swamp = 0.5\n" +
            "biome_mountain = 0\n" +
            "biome_ashlands = 0\n" +
            "biome_deepnorth = 0\n" +
            "# no_ashlands_crops (ZalneNex 2026-10-21, 3.3.7): field crops (carrot, onion, oat, poteitr, kale, turnip, barley, flax, their seeds, Mistlands\n" +
            "# crops) cannot be PLANTED in the Ashlands in either crop mode - PlantEverything 1.21.4 allows them there, and while [seasons_look_only] is ON\n" +
            "# the biome_ashlands = 0 speed above does not apply. Tree saplings (Mountain saplings stay) and Ashvines are not affected. false = off.\n" +
            "no_ashlands_crops = true\n" +
            "# Crop switch (ZalneNex 2026-10-14, 3.3.1): ONE rule for every planter, Halvar's and Bjarke's crops included. While [seasons_look_only]\n" +
            "# is ON (Halvar or Bjarke online) every crop grows at vanilla_growth_speed x base and every tree sapling at 1x - no season, biome or\n" +
            "# rain. While it is OFF every crop grows at season x biome x rain x off_crop_speed (saplings: season x rain). A crop's progress\n" +
            "# is the sum of both stretches, so nothing jumps when the switch flips. The hover shows 1x while ON; while OFF the speed relative\n" +
            "# to the seasons' average (Spring 1.73, Summer 1.27, Fall 0.73, Winter 0.27: average 1.0) x off_crop_speed, i.e. season x biome.\n" +
            "# vanilla_growth_players is retired: none (an old line with player IDs is ignored).\n" +
            "vanilla_growth_players = none\n" +
            "# vanilla_growth_speed: every crop's speed while the switch is ON (base 3333-4167 s x 0.833 = vanilla's 4000-5000 s).\n" +
            "vanilla_growth_speed = 0.833\n" +
            "# off_crop_speed (ZalneNex 2026-10-14: \"about 4 harvests in spring if no rain and no biome additions apply\"): crops only, switch\n" +
            "# OFF only, on top of season x biome x rain. A turnip needs (3333 + 4167) / 2 = 3750 s of growth (PlantEverything\n" +
            "# CropGrowTimeMin / CropGrowTimeMax); one Spring = 20 days (Spring.json) x 1800 s (Seasons' day length) = 36000 s at Spring's\n" +
            "# 1.73 = 62280 growing seconds at x1; 4 x 3750 / 62280 = 0.2408 -> 0.241.\n" +
            "off_crop_speed = 0.241\n" +
            "# Winter (ZalneNex 2026-10-14): while the switch is OFF, crops do not grow in winter and never wither or freeze (tree saplings, berry\n" +
            "# bushes and other pickables keep Seasons' rules). A crop warmed by fire (Seasons' own \"Crops will survive if protected by fire\"\n" +
            "# heat area) or under a greenhouse roof grows at winter_warm_season's Seasons multiplier instead (fall = 0.73) x biome x\n" +
            "# off_crop_speed. Warm time counts while a player is near (like rain); a greenhouse also counts time nobody was there.\n" +
            "# spring / summer / fall / winter / none (none = warmed crops do not grow either).\n" +
            "winter_warm_season = fall\n" +
            "# greenhouse_pieces: a crop whose roof (straight up from it) is made ONLY of these pieces is not roof-blocked (\"No sun\") in any\n" +
            "# season or switch state, and counts as warmed in winter. Any other roof piece, rock or tree above it blocks it as usual.\n" +
            "# Prefab names, comma-separated; none = no greenhouses. ZalneNex 2026-10-14: the vanilla crystal wall and window and the glass, crystal and\n" +
            "# window pieces of Balrond Constructions, Odin's Kingdom, Odin Architect, Core Wood Pieces and Fine Wood Build Pieces.\n" +
            "greenhouse_pieces = crystal_wall_1x1, wood_window, gabro_oriel4m_bal, crystal_wall_2x2_bal, crystal_tile_floor_2x2_bal, gabro_window_glass_3m_bal, gabro_window1m_bal, gabro_window2m_bal, gabro_window_large2m_bal, gabro_window_round2m_bal, gabro_window_triangle2m_bal, blackmarble_Wall_Window_2x2_bal, stone_window_bal, wood_frame_window_bal, wood_frame_window_half_bal, wood_window2m_bal, wood_windowiron_bal, GB_Castle_Glass_Roof_26, GB_Castle_Glass_Roof_45, GB_Castle_Glass_Roof_67, GB_Glass_Door, GB_Glass_Door_OdinPlus, GB_Large_Window, GB_Large_Window_OdinPlus, GB_StoneWindow, GB_StoneWindow_OdinPlus, GB_Stone_Circle_Window, GB_Stone_RoundWall_Window, GB_Stone_RoundWall_Window_OP, GB_WoodWindow, GB_WoodWindow_OdinPlus, GB_Wood_Circle_Window, GB_Wood_RoundWall_Window, GB_Wood_RoundWall_Window_OP, rae_bigcrystal_w, rae_crystal_floorslab, piece_crystalbeam_25_thin, piece_crystalbeam_45_thin, rae_crystal_beam_long, rae_crystal_beam_short, rae_crystal_pole_long, rae_crystal_pole_short, thin_rae_crystal_beam_1, thin_rae_crystal_beam_2, thin_rae_crystal_pole_1, thin_rae_crystal_pole_2, stone_window_big, stone_window_small, wooden_window_big, wooden_window_small, bcw_corewood_window1, bcw_corewood_windowhalf, bfp_glasswindow1, BFP_GlassWindow3, bfp_window, bfp_window_half, bfp_window_quarter, rae_Ashwood_window_small, rae_Ashwood_window_big, rae_Grausten_window_small, rae_Grausten_window_big\n" +
            "\n" +
            "[raid_drops]\n" +
            "# Creature = Item:chance, ...  - the chance (0-1) a RAID-spawned one of that creature still drops the item (\"Item\" alone\n" +
            "# = never, \"all:chance\" = every item not listed). Wild and tamed ones drop as normal; raid creatures keep the mark\n" +
            "# after the raid; a fully tamed one drops as normal. The chance applies on top of the vanilla drop chance. Use a dot\n" +
            "# for decimals (0.1). ZalneNex 2026-10-04: everything a raid boar or neck drops (meat, leather, trophy...) drops\n" +
            "# 1 time in 10 - each item rolled on its own.\n" +
            "# ZalneNex 2026-10-11: raid boars/necks drop their meat as normal and raid boars leather scraps 1 in 2; the rest stays 1 in 10.\n" +
            "Boar = RawMeat:1, LeatherScraps:0.5, all:0.1\n" +
            "Neck = NeckTail:1, all:0.1\n" +
            "\n" +
            "[raids]\n" +
            "# Several raids at once (ZalneNex 2026-10-15, Ivar: allow multiple raids at once, but not in the same location, so several bases\n" +
            "# can be raided at the same time). The raid roll is unchanged (same timer, same chance); a running raid no longer stops it. Each\n" +
            "# player hears of the raid at their own base (its message, weather, music, bar and monsters). Also while [seasons_look_only] is ON\n" +
            "# (then only the game's own raids). The raid monster cap ([raid_persist] cap_max) is shared by all raids.\n" +
            "# multiple_raids: false = one raid at a time (the old rule). raid_min_distance: metres between two running raids' centres - no spot\n" +
            "# that far from every running raid = no extra raid. max_concurrent_raids: raids running at the same time (1 = never a second one).\n" +
            "# A server restart keeps only one of them running (the world file holds one raid).\n" +
            "multiple_raids = true\n" +
            "raid_min_distance = 300\n" +
            "max_concurrent_raids = 2\n" +
            "# event_range_mult (ZalneNex 2026-10-21, 3.3.7): every raid's circle = its own range x this (96 m -> 120 m) - vanilla raids, Custom\n" +
            "# Raids' raids and the extra raids above. Inside the circle = at the raid: monsters spawn around you, message, weather, music and\n" +
            "# bar, and the raid's timer runs while anyone is inside. Fixed when the raid starts. 1 = the raids' own ranges.\n" +
            "event_range_mult = 1.25\n" +
            "# vanilla_when_only (ZalneNex 2026-10-22, 3.3.9): look_only_players = when the ONLY players online are [seasons_look_only] players\n" +
            "# (Halvar and/or Bjarke), a raid that starts is fully vanilla: the game's own raid pool, its own 96 m circle, vanilla raider AI, no raid\n" +
            "# persistence. Anyone else online (Torbjorn too) = the full raid system at every base. A raid keeps the rules it started with. none = off.\n" +
            "vanilla_when_only = look_only_players\n" +
            "\n" +
            "[raid_ai]\n" +
            "# Smarter raiders (ZalneNex 2026-10-21, 3.3.7). Only monsters a raid spawned; wild creatures are never changed.\n" +
            "# breach: a raider blocked by walls picks what to break within breach_radius metres (game: 10): doors and gates first (door_weight\n" +
            "# times as likely), then damaged pieces and wood before stone, on the side facing the player it hunts. For raiders doors and gates\n" +
            "# are priority targets and the not_priority pieces (name contains one of these words) are not. A raider that has stood still for\n" +
            "# stuck_seconds with no way to its player starts breaking in at once (game: after 15 s without an attack).\n" +
            "breach = true\n" +
            "breach_radius = 25\n" +
            "stuck_seconds = 4\n" +
            "door_weight = 4\n" +
            "not_priority = torch, sconce\n" +
            "# one_direction: all of a raid's monsters come from one side, within direction_spread degrees of it (the side is never shown). If\n" +
            "# that side has no room three times running, that group comes from a random side.\n" +
            "one_direction = true\n" +
            "direction_spread = 30\n" +
            "# faster_paths: while you stand in a raid, the paths are re-planned every path_refresh seconds (game: 10; ZalneNex 3.3.7, Ivar 2026-10-21: 4 = 2.5x as planned), so raiders react sooner to\n" +
            "# an opened gate or a broken wall. The cost is written to the log. path_refresh 0 = off.\n" +
            "faster_paths = true\n" +
            "path_refresh = 4\n" +
            "\n" +
            "[raid_persist]\n" +
            "# Raid persistence (ZalneNex 2026-10-21, 3.3.7, Ivar: replace Persistent Raids in 3.3.7). Same behaviour as the Persistent Raids\n" +
            "# mod with the pack's settings, now inside QuanoVel. Raid monsters stay when their raid ends and are saved with the world, they\n" +
            "# keep hunting, a cap limits them, and a raid with nobody at it ends. Read live. Stands down by itself (logged once) while the old\n" +
            "# Persistent Raids mod is still installed - remove it from r2modman. A raid that started while only [seasons_look_only] players were\n" +
            "# online is vanilla and is not kept ([raids] vanilla_when_only). enabled: false = all of it off (raid monsters leave when their\n" +
            "# raid ends, as in vanilla).\n" +
            "enabled = true\n" +
            "# only_while_players_online: the rules (not the cap) only apply while a player is online.\n" +
            "only_while_players_online = true\n" +
            "# never_despawn_monsters: raid monsters do not walk away and vanish when their raid ends, and are saved with the world.\n" +
            "# never_despawn_bosses: the same for every boss (raid or not). never_despawn_night_monsters: raid monsters never get\n" +
            "# 'despawn in day'. survive_raid_end: also makes raid monsters keep hunting when chase is off.\n" +
            "never_despawn_monsters = true\n" +
            "never_despawn_bosses = true\n" +
            "never_despawn_night_monsters = true\n" +
            "survive_raid_end = false\n" +
            "# chase: raid monsters never stop hunting, never flee, and hunt the nearest player (game limit 200 m) even outside the raid\n" +
            "# circle. chase_range_mult: their sight, alert and chase ranges x this (once per monster). max_chase_distance: the chase range is\n" +
            "# capped at this many metres afterwards (0 = no cap; a monster whose own chase range is unlimited stays unlimited).\n" +
            "chase = true\n" +
            "chase_range_mult = 3\n" +
            "max_chase_distance = 200\n" +
            "# cap: at most cap_max raid monsters in the whole world (server). Every cap_interval minutes the ones farthest from any player\n" +
            "# are removed. cap_behavior: 0 = only log, 1 or 2 = remove. log_cap: log each time the cap removes monsters.\n" +
            "cap = true\n" +
            "cap_max = 100\n" +
            "cap_behavior = 2\n" +
            "cap_interval = 2\n" +
            "log_cap = true\n" +
            "# timeout_no_players: a raid with nobody in its circle for this many minutes ends. timeout_max: a raid ends after this many\n" +
            "# minutes in any case. 0 = that limit off. Each running raid (also a second raid at another base) is timed and ended on its own.\n" +
            "timeout_no_players = 25\n" +
            "timeout_max = 90\n" +
            "\n" +
            "[path_speed]\n" +
            "# Path speed (Ivar 2026-10-21, 3.3.7): the old SpeedyPaths mod's effect (removed in 3.2.8), as our own tweak, with NO status icon, NO\n" +
            "# status text and NO HUD element - you just move a little faster. Walking, jogging and running only (not swimming, sailing, riding, or a\n" +
            "# dungeon interior). Client-side: each player's own movement; the dedicated server is not affected.\n" +
            "# Halvar and Bjarke (the [seasons_look_only] players, read live) keep vanilla movement. Torbjorn gets it. enabled = false = vanilla for everyone.\n" +
            "enabled = true\n" +
            "# dirt_*: the hoe's dirt-path paint. paved_*: the paved / stone road paint. floor_*: standing on a built floor of any of the six\n" +
            "# materials (wood, hardwood, stone, iron, marble, grausten). Cultivated soil and untouched ground are always x1.\n" +
            "# *_speed multiplies jog and run speed. *_stamina multiplies the running stamina drain (below 1 = cheaper).\n" +
            "dirt_speed = 1.04\n" +
            "dirt_stamina = 0.96\n" +
            "paved_speed = 1.08\n" +
            "paved_stamina = 0.92\n" +
            "floor_speed = 1.08\n" +
            "floor_stamina = 0.92\n" +
            "\n" +
            "[weapon_sets]\n" +
            "# Weapon sets + auto shield (Ivar 2026-10-21, 3.3.8). Two sets: the one in your hands and one on your back (drawn where vanilla\n" +
            "# draws hidden weapons). Hold the weapon(s) you want on your back and press Left Shift + R: that is your back set. Then TAP R to swap\n" +
            "# the hand set and the back set (bow on the back, sword + shield in the hands, and back); HOLD R for vanilla hide / show. Without a back\n" +
            "# set R is exactly vanilla. Both keys: Settings > Controls > ZalneNex. Items never move: only what is equipped changes.\n" +
            "# Auto shield: a one-handed weapon coming out also brings the last shield you used (not from your back set, not a broken one).\n" +
            "# Client-side: each player's own hands; the dedicated server is not affected.\n" +
            "# Halvar and Bjarke (the [seasons_look_only] players, read live) and the players in vanilla_players below keep vanilla R and no auto shield.\n" +
            "# enabled = false = no weapon sets for anyone (R vanilla); auto_shield = false = no auto shield for anyone.\n" +
            "enabled = true\n" +
            "auto_shield = true\n" +
            "# hold_seconds: a press of the swap key at least this long is vanilla hide / show; shorter = swap (0.15 - 2).\n" +
            "hold_seconds = 0.4\n" +
            "# pick_stows (Ivar 2026-10-21): Left Shift + R also puts the picked set on your back at once. false = it is only marked.\n" +
            "pick_stows = true\n" +
            "# shield_follows (Ivar 2026-10-21): putting the one-handed weapon away puts the shield away too; drawing the weapon brings it\n" +
            "# back (auto shield). Hold R hides both and brings both back (vanilla). Needs auto_shield = true. false = the shield stays (vanilla).\n" +
            "shield_follows = true\n" +
            "# vanilla_players: player IDs, comma-separated, who keep vanilla on top of the [seasons_look_only] players (a player in EITHER list\n" +
            "# keeps vanilla). 2441016178 = Torbjorn. none or empty = nobody. Read live.\n" +
            "vanilla_players = 2441016178\n" +
            "\n" +
            "[map_reveal]\n" +
            "# Map reveal (Ivar 2026-10-21, 3.3.7): the circle your map uncovers around you (vanilla: always 50 m) now follows where you stand.\n" +
            "# radius = height radius x ship x (1 - the cuts, capped). Client-side, each player's own map; the dedicated server is not affected.\n" +
            "# Inside dungeons and caves the map reveals only the sea-level base_radius (no height, ship, night or weather change).\n" +
            "# Halvar and Bjarke (the [seasons_look_only] players, read live) and the players in vanilla_players below always keep the vanilla 50 m. enabled = false = vanilla for everyone.\n" +
            "# vanilla_players (ZalneNex 2026-10-21, 3.3.7): player IDs, comma-separated, who keep the vanilla 50 m circle on top of the [seasons_look_only]\n" +
            "# players (a player in EITHER list is exempt). 2441016178 = Torbjorn. none or empty = nobody. Read live.\n" +
            "vanilla_players = 2441016178\n" +
            "enabled = true\n" +
            "# base_radius: metres at sea level (ZoneSystem water level, Y 30) or below - the game's own circle is 50 m (ZalneNex 3.3.7, Ivar 2026-10-21: start at vanilla 50). max_radius: metres at the highest terrain in the game,\n" +
            "# reached in a straight line between them and flat above. Height is your own position, so standing on a tall build counts.\n" +
            "base_radius = 50\n" +
            "max_radius = 250\n" +
            "# vanilla_radius: the circle for Halvar, Bjarke, Torbjorn (and everyone when enabled = false). 0 = the game's own (50 m).\n" +
            "vanilla_radius = 0\n" +
            "# max_height: the Y of the highest terrain in the game, where max_radius is reached. Measured 417.5 m (the minimap height cache of\n" +
            "# the ZalneNex world; another world 407.0 m). The game itself has no cap. ZalneNex 3.3.7 (Ivar 2026-10-21): \"250 at 400 m\".\n" +
            "max_height = 400\n" +
            "# ship_radius: while you are on a ship (standing on the deck, steering, or attached to it) the map uncovers at least this many\n" +
            "# metres - max(height radius, ship_radius); night and weather cuts still apply. (Ivar 2026-10-23: a ship has open horizons - like a high mountain peak)\n" +
            "ship_radius = 175\n" +
            "# The cuts add up and stop at max_cut: night_cut (EnvMan's night), weather_cut (rain, snow, fog and mist incl. the Mistlands' mist, ash\n" +
            "# rain), storm_cut INSTEAD of weather_cut in a storm (thunderstorm, blizzard, ash storm). A stormy night: 0.30 + 0.40 = 0.70 -> 0.60.\n" +
            "# Raids do not count: a sky a raid forces is ignored.\n" +
            "night_cut = 0.30\n" +
            "weather_cut = 0.30\n" +
            "storm_cut = 0.40\n" +
            "max_cut = 0.60\n" +
            "# ship_*: the cuts while you are on a ship, instead of the four above, so the wide sea circle closes in at night and in storms\n" +
            "# (Ivar 2026-10-23: ship cuts doubled). 175 m clear -> 70 at night or in rain, 35 in a storm or a stormy night (capped).\n" +
            "ship_night_cut = 0.60\n" +
            "ship_weather_cut = 0.60\n" +
            "ship_storm_cut = 0.80\n" +
            "ship_max_cut = 0.80\n" +
            "# weather_envs / storm_envs: environment names (comma-separated), matched with Seasons' \" Winter / Summer / Fall / Sea\" clone\n" +
            "# endings removed. A non-empty list REPLACES the built-in names of that class; empty or absent = the built-in names (listed in\n" +
            "# NOTES-337-M.md). A weather the game has that is in neither list and is not a known calm/boss scene is judged by itself: wet = bad\n" +
            "# weather, wet with wind >= 0.75 = storm.\n" +
            "weather_envs =\n" +
            "storm_envs =\n" +
            "\n" +
            "[map_item]\n" +
            "# Map item (ZalneNex 3.3.8; reworked 3.3.9, Ivar 2026-10-22): each player chooses in Settings > Gameplay > Map needs the map item\n" +
            "# (saved on their own PC, OFF by default; chat /mapitem on|off does the same).\n" +
            "#   OFF: the normal map and minimap; the Map recipe is NOT offered to that player.\n" +
            "#   ON:  no minimap ever; the Map recipe appears. The Map is a utility item (right-click to equip; it shares the slot with Megingjord,\n" +
            "#        ExtraSlots' extra utility slots take it too). Only while it is EQUIPPED: M opens the big map, travelling fills the map in, the\n" +
            "#        cartography table reads / writes, and boss stones / Vegvisirs add their pins. Not equipped: none of these.\n" +
            "# The item exists on the server and every client. enabled = false: the normal map for everyone and no recipe; Maps already made stay.\n" +
            "enabled = true\n" +
            "# craftable: the recipe on/off for everyone (a player whose switch is OFF never sees it anyway).\n" +
            "craftable = true\n" +
            "# The recipe: station (the station's name token), its level, and the cost as Item:amount, comma-separated (prefab names).\n" +
            "station = $piece_workbench\n" +
            "station_level = 1\n" +
            "cost = DeerHide:2,Resin:2\n" +
            "# weight: of one Map (it does not stack).\n" +
            "weight = 0.5\n" +
            "# base_item: the vanilla item whose ground model the Map copies (ZalneNex 2026-10-22: JuteRed = the folded cloth; its texture is\n" +
            "# recoloured to linen on each player's PC). Read once at game start.\n" +
            "base_item = JuteRed\n" +
            "# keep_on_death: true = a Map stays in your inventory when you die instead of going into the tombstone. false = like any other item.\n" +
            "keep_on_death = false\n" +
            "\n" +
            "[portals]\n" +
            "# Portals (ZalneNex 3.3.9, Ivar 2026-10-22): these rare late-game items cannot go through a portal, for EVERYONE (Halvar and Bjarke too):\n" +
            "# the core that unlocks each late biome's stations and the boss-summon chain - they travel by ship or cart. Vanilla's own blocks (ore,\n" +
            "# bars, scrap, ...) are unchanged. Everything else, including every bulk material, creature drop, gem, boss drop and boss trophy, stays\n" +
            "# portable. THE STONE PORTAL (Ashlands) STILL TAKES EVERYTHING, ours included, exactly as in vanilla. The text shown to the player is the\n" +
            "# game's own \"you can't teleport with these items\" (it does not name the item); the item's tooltip says it can't be teleported.\n" +
            "# block_items: prefab names, comma-separated. Applied on the server and every client; the server's list wins when you join.\n" +
            "# An empty value (block_items = ) means no extra blocks; a missing line means the default below.\n" +
            "block_items = BlackCore,DvergrKeyFragment,DvergrKey,MoltenCore,BellFragment,Bell,FrostCore,HatefulBlood\n" +
            "# unblock_items: names taken OUT of block_items again (a quick way to allow one item without retyping the list). Default empty.\n" +
            "# Listing a vanilla-blocked item here does NOT free it - vanilla's blocks stay.\n" +
            "unblock_items =\n" +
            "\n" +
            "[ship_zoom]\n" +
            "# Ship camera zoom by ship size (ZalneNex 3.4.1, Ivar 2026-10-23): on a bigger ship the camera can zoom out further, for EVERYONE\n" +
            "# (Halvar and Bjarke too - camera feel only). Each size step adds step_percent % of the zoom limit you have there today (the driver's ship\n" +
            "# limit; a seated passenger's or someone on deck's own limit); the base_ship is step 0. The size comes from each ship's hull length, so\n" +
            "# every ship is covered, Balrond Shipyard's too: Raft -1 step (-10%), Karve 0, Longship +1 (+10%), Drakkar +2 (+20%), bigger ships +1\n" +
            "# per further step. Never shrinks anyone's on-foot zoom. Each machine uses this for its own camera; the server's values win when you join.\n" +
            "enabled = true\n" +
            "step_percent = 10\n" +
            "# base_ship: the ship prefab that is step 0 (its zoom stays as today).\n" +
            "base_ship = Karve\n" +
            "# overrides: Prefab:step, comma-separated, to set a ship's step by hand (relative to base_ship), e.g. Holk:3. Default empty.\n" +
            "overrides =\n" +
            "\n" +
            "[planbuild]\n" +
            "# PlanBuild blueprints (Ivar 2026-10-21): materials are required for everyone, admins too. true = placing a blueprint in\n" +
            "# Direct (free) mode is refused for every player, admins included (PlanBuild alone always lets admins build free); Planned\n" +
            "# placement - plan pieces you fill with materials - is unchanged. false = PlanBuild's own rule (admins free).\n" +
            "no_free_build = true\n" +
            "# Costs (ZalneNex 3.3.8, Ivar 2026-10-22: \"not easy to craft\" - Black Forest tier). PlanBuild hard-codes its own (Plan Hammer\n" +
            "# Wood 1, Blueprint Rune Stone 1, Plan Crystal Greydwarf eye 1, Plan Totem Wood 1 + Greydwarf eye 1, world Blueprint Runes Stone 5);\n" +
            "# these replace them on the server and every client. costs = false puts PlanBuild's own back.\n" +
            "# <thing>_station = the station's name token ($piece_workbench, $piece_forge, or none); <thing>_level = the station level an ITEM\n" +
            "# needs (pieces only need the station nearby); <thing>_cost = Item:amount, comma-separated (prefab names). An unknown item or\n" +
            "# station keeps PlanBuild's own cost for that one thing and logs a warning.\n" +
            "costs = true\n" +
            "hammer_station = $piece_forge\n" +
            "hammer_level = 1\n" +
            "hammer_cost = Bronze:2,FineWood:5,GreydwarfEye:5\n" +
            "rune_station = $piece_forge\n" +
            "rune_level = 1\n" +
            "rune_cost = Bronze:2,SurtlingCore:2,GreydwarfEye:5\n" +
            "crystal_station = $piece_workbench\n" +
            "crystal_level = 3\n" +
            "crystal_cost = GreydwarfEye:6,SurtlingCore:1\n" +
            "# Pieces built with the real hammer (refunded when removed). world_rune = both world Blueprint Runes (standing stone + rune stack).\n" +
            "totem_station = $piece_workbench\n" +
            "totem_cost = FineWood:10,Bronze:2,SurtlingCore:1,GreydwarfEye:5\n" +
            "world_rune_station = $piece_workbench\n" +
            "world_rune_cost = Stone:10,GreydwarfEye:5,SurtlingCore:1\n" +
            "# mirror_hammer (3.3.8): the plan hammer's menu = the real hammer's - the same pieces (only what you have unlocked, plus every\n" +
            "# ZalneNex menu rule: hidden_pieces, unlock_after), in the same Categories, in the same order. false = PlanBuild's own menu (plans of\n" +
            "# every tool's pieces, shown once you know their materials, categories frozen at game start).\n" +
            "mirror_hammer = true\n" +
            "# blueprint_locked (3.3.8, Ivar 2026-10-22): skip = a blueprint places plans only for pieces you have unlocked - exactly what\n" +
            "# the real hammer shows you (incl. hidden_pieces / unlock_after); the rest are not placed and a message says how many and why.\n" +
            "# No admin bypass. place = PlanBuild's own behaviour (every piece in the blueprint, unlocked or not).\n" +
            "blueprint_locked = skip\n" +
            "\n" +
            "[hammer_merge]\n" +
            "# Odin's sets on the vanilla hammer (ZalneNex 3.3.9, Ivar 2026-10-22, NEXT-PATCH item 36) - replaces the HammerTime mod with\n" +
            "# the same result. Odin Architect's pieces (the Odin hammer) and Odin's Kingdom's pieces (the Castle Kit) move onto the vanilla\n" +
            "# hammer, and Odin's Food Barrels' own Food Barrels tab is folded into Furniture - the tabs HammerTime gave them. Client menu data;\n" +
            "# the server's file decides. enabled = false puts every piece back on its own tool and in its own tab.\n" +
            "enabled = true\n" +
            "# hide_recipes: the Odin hammer and the Castle Kit can no longer be crafted (ones already made stay, with an empty menu).\n" +
            "hide_recipes = true\n" +
            "# One row per mod: <its piece table> | <its tab> > <hammer tab>, ... Hammer tabs: Misc, Crafting, BuildingWorkbench,\n" +
            "# BuildingStonecutter, Furniture (any other name makes a new tab). A piece whose tab has no row keeps that tab on the hammer. On\n" +
            "# the vanilla hammer itself (food_barrels) only the listed tabs change. An empty value = leave that mod alone.\n" +
            "odin_architect = _HammerPieceTable2 | Misc > Crafting, Pieces > BuildingWorkbench, Doors > BuildingWorkbench, Decors > Furniture, Big > BuildingWorkbench, Dvergr > BuildingStonecutter\n" +
            "odins_kingdom = _GBCastleKit | Furniture > Furniture, Deco > Furniture, Stone Building > BuildingStonecutter, Wood Building > BuildingWorkbench, Lights and Storage > Furniture, Crafting > Crafting\n" +
            "food_barrels = _HammerPieceTable | Food Barrels > Furniture\n" +
            "# order: whose pieces are added to the end of the hammer first (players see this order inside every tab).\n" +
            "order = odins_kingdom, odin_architect, food_barrels\n" +
            "\n" +
            "[mod_settings]\n" +
            "# Other mods' settings that the server owns (Mod Settings, ModSettings.cs). One per line:\n" +
            "#   <plugin GUID> | <section> | <key> = <value>\n" +
            "# These mods/keys do not sync themselves (audit 2026-10-02). Change them HERE on the server and restart. Saved into each\n" +
            "# player's own config; keys a mod reads only at game start (Kingdom ale/keg, food barrel lists, quiver, arrow list,\n" +
            "# raid cleanup interval) take effect from the player's next launch, and on the server after a SECOND restart. Only the\n" +
            "# mods on Mod Settings' allow-list can be set. A value cannot contain '#'.\n" +
            "ishid4.mods.betterarchery | Arrow Improvements | Enable Arrow Improvements = true\n" +
            "ishid4.mods.betterarchery | Arrow Improvements | Set Arrow Velocity = 70\n" +
            "ishid4.mods.betterarchery | Arrow Improvements | Set Arrow Gravity = 15\n" +
            "ishid4.mods.betterarchery | Arrow Improvements | Set Arrow Accuracy = 0\n" +
            "ishid4.mods.betterarchery | Other | Enable Bow Draw Movement Speed Reduction = false\n" +
            "ishid4.mods.betterarchery | Other | Enable Crouch Bow Draw = false\n" +
            "ishid4.mods.betterarchery | Other | Enable Crafting Wooden Arrow Everywhere = true\n" +
            "ishid4.mods.betterarchery | Other | Enable Welcome Message = false\n" +
            "ishid4.mods.betterarchery | Quiver | Enable Quiver = false\n" +
            "ishid4.mods.betterarchery | Retrievable Arrows | Enable Retrievable Arrows = true\n" +
            "ishid4.mods.betterarchery | Retrievable Arrows | Arrow Disappear Time = 60\n" +
            "ishid4.mods.betterarchery | Retrievable Arrows | Arrow Disappear On Hit = false\n" +
            "ishid4.mods.betterarchery | Retrievable Arrows | Arrow Auto Pickup = false\n" +
            "ishid4.mods.betterarchery | Retrievable Arrows | Arrow Retrieve List = ArrowWood=0.2;ArrowFlint=0.3;ArrowBronze=0.5;ArrowIron=0.7;ArrowObsidian=0.7;ArrowNeedle=0.1;ArrowFire=0;ArrowPoison=0.7>ArrowObsidian;ArrowSilver=0.5;ArrowFrost=0.7>ArrowObsidian;ArrowCarapace=0.7;ArrowCharred=0.7;BoltBone=0.3;BoltIron=0.5;BoltBlackmetal=0.7;BoltCarapace=0.7;BoltCharred=0.7\n" +
            "odinplus.plugins.odinskingdom | Kingdom Ale | Time to Live = 120\n" +
            "odinplus.plugins.odinskingdom | Kingdom Ale | HealthIncrease = 0\n" +
            "odinplus.plugins.odinskingdom | Kingdom Ale | StaminaIncrease = 0\n" +
            "odinplus.plugins.odinskingdom | Kingdom Ale | HealthOverTime = 0\n" +
            "odinplus.plugins.odinskingdom | Kingdom Ale | HealthOverTimeDuration = 0\n" +
            "odinplus.plugins.odinskingdom | Kingdom Ale | Category = zalnenex_drunk\n" +
            "odinplus.plugins.odinskingdom | Kingdom Ale | StackSize = 20\n" +
            "odinplus.plugins.odinskingdom | Kingdom Ale Keg | FermentationDuration = 1200\n" +
            "odinplus.plugins.odinskingdom | Kingdom Ale Keg | ProducedItems = 4\n" +
            "gravebear.odinsfoodbarrels | OdinsMeatFreezer | Allowed Items = RawMeat,DeerMeat,NeckTail,BjornMeat,SerpentMeat,WolfMeat,LoxMeat,ChickenMeat,HareMeat,BugMeat,AsksvinMeat,VoltureMeat,BoneMawSerpentMeat,MooseMeat,SealBlubber\n" +
            "gravebear.odinsfoodbarrels | OdinsSeedBag | Allowed Items = CarrotSeeds,TurnipSeeds,OnionSeeds,Barley,Flax,KaleSeeds,OatSeeds,PoteitrSeeds,MushroomMagecap,MushroomJotunPuffs,BeechSeeds,BirchSeeds,Acorn,AncientSeed,FirCone,PineCone,FirConeFrost,VineberrySeeds,VineGreenSeeds\n" +
            "balrond.astafaraios.BalrondShipyard | 1 - General | Allow Ships To Be Destroyed Using Hammer = true\n" +
            "shudnal.ExtraSlots | Panels - Ammo slots | Allow throwables = true\n" +
            "ZenDragon.Zen.ModLib | BugFix | Fix Fuel Leak = false\n" +
            "ZenDragon.Zen.ModLib | BugFix | Apply Player Key = false\n" +
            "ZenDragon.ZenUI | Camera | LOD Bias = 0\n" +
            "ZenDragon.ZenUI | General | Show Ship Sail Indicator = true\n" +
            "ZenDragon.ZenUI | Notifications | Show Biome Notification = Discovery\n" +
            "ZenDragon.ZenUI | Inventory | Enable Take Stacks = false\n" +
            "ZenDragon.ZenUI | Inventory | Stacking - Combine Existing = false\n" +
            "ZenDragon.ZenUI | Inventory | Stacking - Exclude Hotbar = false\n" +
            "ZenDragon.ZenUI | Inventory | Stacking - Exclude Equipable = false\n" +
            "ZenDragon.ZenUI | Inventory Equip | Assigned Gear Slots = false\n" +
            "goldenrevolver.quick_stack_store | 2.1 - Quick Stacking | QuickStackIncludesHotkeyBar = false\n" +
            "goldenrevolver.quick_stack_store | 2.2 - Quick Restocking | RestockIncludesHotkeyBar = true\n" +
            "goldenrevolver.quick_stack_store | 3 - Store and Take All | StoreAllIncludesHotkeyBar = false\n" +
            "goldenrevolver.quick_stack_store | 4 - Sorting | SortIncludesHotkeyBar = false\n" +
            "goldenrevolver.quick_stack_store | 5 - Trashing | TrashingCanAffectHotkeyBar = false\n" +
            "goldenrevolver.quick_stack_store | 0 - General | OverrideHotkeyBarBehavior = UseIndividualConfigOptions\n" +
            "ZenDragon.ZenUI | General | Enable Ammo Count = false\n" +
            "ZenDragon.ZenUI | Camera | First Person Camera = Disabled\n" +
            "ZenDragon.Zen.ModLib | Input | Alternate Interact Key = None\n" +
            "ZenDragon.Zen.ModLib | Input | Alternate Interact Use Shift+E = true\n" +
            "ZenDragon.ZenUI | Tooltips | Display Style = Detailed\n" +
            "ZenDragon.ZenUI | Crafting Panel | Show Any Known Station = false\n" +
            "ZenDragon.Zen.ModLib | Console | Allow Console = true\n" +
            "ZenDragon.Zen.ModLib | BugFix | Fix Wolf Eat Meats = \n" +
            "Searica.Valheim.TerrainTools | 4 - Shovel | Shovel = false\n" +
            "\n" +
            "[support_loss]\n" +
            "# Structural support (ZalneNex 2026-10-09, FIX-PLAN E25): how much support a building piece loses per metre to the piece\n" +
            "# holding it up.  Material = vertical_loss V horizontal_loss H   vertical = stacking up, horizontal = sticking out sideways,\n" +
            "# angled pieces blend the two. Lower = reaches further. Max and min support stay the game's own (build-mode colours unchanged).\n" +
            "# Only values at or below the game's own are accepted - nothing can be made weaker; a higher or bad value is skipped and that\n" +
            "# material keeps the game's value. OPT-IN: a file without these lines (or an empty header) = the game's own support for everyone.\n" +
            "# Tuned on 4 m pieces (counts = 4 m pieces in a straight line beyond the one on the ground; support_math.py simulates the\n" +
            "# game's loop): wood, fine wood and core wood (HardWood) hold two more 4 m pieces up and reach two more out; every other\n" +
            "# material holds one more 4 m piece up, and iron and timberwood reach one more out. Stone, black marble (Marble), grausten\n" +
            "# (Ashstone), ancient and ice keep the game's own horizontal_loss (written out exactly - no change sideways). Each changed\n" +
            "# value is the gentlest one that gives the extra 4 m pieces, so 2 m and 1 m pieces gain as little as possible.\n" +
            "# WARNING: going back to the game's values later can drop builds that rely on the extra reach.\n" +
            "Wood = vertical_loss 0.0891 horizontal_loss 0.1293   # game 0.125 / 0.2. 4 m pieces: up 3 -> 5, out 1 -> 3; 2 m: up 7 -> 11, out 4 -> 7\n" +
            "FineWood = vertical_loss 0.0891 horizontal_loss 0.1293   # game 0.125 / 0.2. 4 m pieces: up 3 -> 5, out 1 -> 3; 2 m: up 7 -> 11, out 4 -> 7 (the pieces in [support_fine_wood]; game values = Wood)\n" +
            "HardWood = vertical_loss 0.0758 horizontal_loss 0.1166   # game 0.1 / 0.1667. 4 m pieces: up 5 -> 7, out 2 -> 4; 2 m: up 11 -> 15, out 6 -> 9\n" +
            "Stone = vertical_loss 0.1056 horizontal_loss 1   # game 0.125 / 1. 4 m pieces: up 3 -> 4, out 0 (game value); 2 m: up 7 -> 9, out 0 -> 0\n" +
            "Iron = vertical_loss 0.0729 horizontal_loss 0.0729   # game 0.0769 / 0.0769. 4 m pieces: up 11 -> 12, out 11 -> 12; 2 m: up 24 -> 25, out 24 -> 25\n" +
            "Marble = vertical_loss 0.1187 horizontal_loss 0.5   # game 0.125 / 0.5. 4 m pieces: up 3 -> 4, out 0 (game value); 2 m: up 8 -> 9, out 0 -> 0\n" +
            "Ashstone = vertical_loss 0.0949 horizontal_loss 0.33333333   # game 0.1 / 0.3333. 4 m pieces: up 5 -> 6, out 0 (game value); 2 m: up 12 -> 13, out 2 -> 2\n" +
            "Ancient = vertical_loss 0.0627 horizontal_loss 0.25   # game 0.0667 / 0.25. 4 m pieces: up 12 -> 13, out 0 (game value); 2 m: up 25 -> 27, out 5 -> 5\n" +
            "Ice = vertical_loss 0.1056 horizontal_loss 0.33333333   # game 0.125 / 0.3333. 4 m pieces: up 3 -> 4, out 0 (game value); 2 m: up 7 -> 9, out 1 -> 1\n" +
            "Timberwood = vertical_loss 0.0754 horizontal_loss 0.1874   # game 0.0769 / 0.2. 4 m pieces: up 7 -> 8, out 1 -> 2; 2 m: up 17 -> 17, out 5 -> 5\n" +
            "\n" +
            "[support_fine_wood]\n" +
            "# FineWood Build Pieces: its wood pieces use the FineWood line in [support_loss] instead of Wood. One prefab per line.\n" +
            "# Its stone roofs are core wood (HardWood) and its stone light post is Stone, so they are not listed.\n" +
            "BFP_FenceGate\n" +
            "BFP_FencePillar1\n" +
            "BFP_FencePillar2\n" +
            "BFP_FencePillar3\n" +
            "BFP_FencePillar4\n" +
            "BFP_FenceTile1\n" +
            "BFP_FenceTile2\n" +
            "BFP_FenceTile3\n" +
            "BFP_FenceTile4\n" +
            "BFP_FineWoodArch\n" +
            "BFP_FineWoodBeam1x1\n" +
            "BFP_FineWoodBeam26\n" +
            "BFP_FineWoodBeam2x2\n" +
            "BFP_FineWoodBeam45\n" +
            "BFP_FineWoodDecoWall\n" +
            "BFP_FineWoodDoor\n" +
            "BFP_FineWoodDragon\n" +
            "BFP_FineWoodFloor1x1\n" +
            "BFP_FineWoodFloor2x2\n" +
            "BFP_FineWoodGate\n" +
            "BFP_FineWoodHalfWall\n" +
            "BFP_FineWoodLedge\n" +
            "BFP_FineWoodPole1x1\n" +
            "BFP_FineWoodPole2x2\n" +
            "BFP_FineWoodQuarterWall\n" +
            "BFP_FineWoodRaven\n" +
            "BFP_FineWoodRoof26\n" +
            "BFP_FineWoodRoof45\n" +
            "BFP_FineWoodRoofCross26\n" +
            "BFP_FineWoodRoofCross45\n" +
            "BFP_FineWoodRoofICorner26\n" +
            "BFP_FineWoodRoofICorner45\n" +
            "BFP_FineWoodRoofOCorner26\n" +
            "BFP_FineWoodRoofOCorner45\n" +
            "BFP_FineWoodRoofTop26\n" +
            "BFP_FineWoodRoofTop45\n" +
            "BFP_FineWoodStair\n" +
            "BFP_FineWoodStepLadder\n" +
            "BFP_FineWoodWall\n" +
            "BFP_FineWoodWallRoof26\n" +
            "BFP_FineWoodWallRoof26_UpsideDown\n" +
            "BFP_FineWoodWallRoof45\n" +
            "BFP_FineWoodWallRoof45_UpsideDown\n" +
            "BFP_FineWoodWindowShutter\n" +
            "BFP_FineWoodWolf\n" +
            "BFP_GlassWindow1\n" +
            "BFP_GlassWindow3\n" +
            "BFP_HeavyGate\n" +
            "BFP_HorizontalDecoWall\n" +
            "BFP_StepLadder1\n" +
            "BFP_StepLadder2\n" +
            "BFP_ThatchHalfWall\n" +
            "BFP_ThatchQuarterWall\n" +
            "BFP_ThatchWall\n" +
            "BFP_ThatchWindow\n" +
            "BFP_ThatchWindow_Half\n" +
            "BFP_ThatchWindow_Quarter\n" +
            "BFP_TrapDoor\n" +
            "BFP_Window\n" +
            "BFP_Window_Half\n" +
            "BFP_Window_Quarter\n" +
            "\n" +
            "[fishnet]\n" +
            "# Balrond Shipyard's Fishnet Trap (ZalneNex 2026-10-13). Balrond's own: 1 fish per bait every 120 s, holds 50, and when someone\n" +
            "# comes back it catches up on up to 1 hour of the time nobody was near. 0 / no line = Balrond's value.\n" +
            "# sec_per_fish: real seconds per fish while bait is in it. max_fish: fish it holds before it stops.\n" +
            "# catch_up: false = it only fishes while someone is near (no catch-up for the time away).\n" +
            "# banned_fish: fish prefabs that never come out (a basic fish from the bait's list instead). Fish3 = Tuna, Fish8 = Coral cod (ocean).\n" +
            "sec_per_fish = 600\n" +
            "max_fish = 10\n" +
            "catch_up = false\n" +
            "banned_fish = Fish3, Fish8\n" +
            "\n" +
            "[lightkeeper]\n" +
            "# Balrond's Lightkeeper (ZalneNex 2026-10-13): a fire that burns Wood also takes these woods from the keeper's chests, after plain\n" +
            "# Wood runs out, 1 piece = 1 Wood. Item prefab names, in the order they are used. none / no line = plain Wood only (Balrond's own).\n" +
            "wood_substitutes = FineWood, RoundLog, ElderBark, YggdrasilWood, Blackwood\n" +
            "# wood_fuel_values (ZalneNex 2.0.4, Ivar 2026-10-16): fuel units ONE piece is worth when the Lightkeeper feeds a Wood fire (only the\n" +
            "# Lightkeeper; your own refuels stay 1 piece = 1). Better woods are taken less often: 2 Blackwood (Ashwood) refuel 4.5 units. The\n" +
            "# keeper keeps the leftover fraction (under 1 unit) for its next refuel, saved with the keeper, and a fire never gets more than the\n" +
            "# game's refuel. none = every wood 1 (the 1:1 rule above). No line = this table.\n" +
            "wood_fuel_values = FineWood 0.75, Wood 1, RoundLog 1.5, ElderBark 1.75, YggdrasilWood 2, Blackwood 2.25\n" +
            "# tar_torch_fuel (ZalneNex 2.0.4, Ivar 2026-10-16: \"2x resin, in all the torches and sconces in the game, as an option\"): every\n" +
            "# light that burns Resin (standing torches, sconces, braziers - the game's and the mods') also takes Tar: by hand (Use key when you\n" +
            "# have no Resin - Resin is used first - or use the Tar on it) and from the Lightkeeper's chest (Resin first, then Tar). One Tar =\n" +
            "# tar_fuel_value Resin (never past the light's maximum). false = Resin only. No line = true / 2.\n" +
            "tar_torch_fuel = true\n" +
            "tar_fuel_value = 2\n" +
            "# cover_all_fires (ZalneNex 2026-10-14): the Lightkeeper also fuels fires that other mods add after Balrond looks for fires (those\n" +
            "# stayed at Fuel 0). false = only the fires Balrond finds itself. No line = true.\n" +
            "cover_all_fires = true\n" +
            "# no_area_stack (ZalneNex 2026-10-16): Quick Stack's area quick stack (P) and restock (K) never put items into or take them out of a\n" +
            "# Lightkeeper; opening it and stacking / taking by hand still works. false = Quick Stack's own rules. No line = true.\n" +
            "no_area_stack = true\n" +
            "# keep_open_ownership (ZalneNex 2.0.2, Ivar 2026-10-16: the Lightkeeper's panel vanished when clicked): Balrond's fuel service never\n" +
            "# takes the Lightkeeper from the player (or machine) that owns it - it used to grab it every 2 s on the server / another player's PC, and\n" +
            "# the open panel closed. Fuelling then runs on the owner's machine; a Lightkeeper nobody owns is still claimed. false = Balrond's\n" +
            "# own rule. No line = true.\n" +
            "keep_open_ownership = true\n" +
            "\n" +
            "[seasons_look_only]\n" +
            "# ZalneNex 2026-10-13: while any of these player IDs is online, Seasons is looks only for everyone: its gameplay returns to the\n" +
            "# game's values, crops do not perish, and the sea does not freeze or place floes. It is also the [crops] crop switch (3.3.1). Snow, colours, environments and night length stay.\n" +
            "# 1723951585 = Halvar; -357758456 = Bjarke. none / no line = off.\n" +
            "players = 1723951585, -357758456\n" +
            "# keep_breeding_seasons (Ivar 2026-10-16: \"keep the seasonal rhythm\"): Seasons' livestock breeding multiplier (spring x1.5,\n" +
            "# summer x1.25, fall x0.75, winter x0.5 - pregnancy chance and length, partner range, the cap's count radius) stays live while the\n" +
            "# switch is ON. false = the game's own breeding while it is ON. No line = true.\n" +
            "keep_breeding_seasons = true\n" +
            "\n" +
            "[pickables]\n" +
            "# ZalneNex 2026-10-16 (Ivar: \"sticks just don't respawn, even in the wilds\"; flint the same): these pickables never respawn once\n" +
            "# picked, in the wilds too (picked = gone; new, never-visited areas still have theirs once). Prefab names, comma-separated.\n" +
            "# none / empty = PlantEverything's and the game's own respawn timers. No line = Pickable_Branch, Pickable_Flint.\n" +
            "no_respawn = Pickable_Branch, Pickable_Flint\n" +
            "# ZalneNex 2026-10-16 (2.0.3, Ivar: \"Make mushrooms, like the bushes, get destroyed by damage, or when the ground gets moved from\n" +
            "# beneath them\"): destroy_small_pickables = the pickables in small_pickables die like berry bushes - any damage (weapons, tools, fire,\n" +
            "# creatures, AoE) destroys them, and so does the ground under them moving more than 5 cm (dig, raise, level, smooth, craters; paint\n" +
            "# such as cultivating does not). They drop NOTHING that way; picking by hand is unchanged. Berry bushes keep the game's own rules.\n" +
            "# No line = true. small_pickables = prefab names, comma-separated (no line = every mushroom, smoke puff, thistle and dandelion).\n" +
            "destroy_small_pickables = true\n" +
            "small_pickables = Pickable_Mushroom, Pickable_Mushroom_yellow, Pickable_Mushroom_blue, Pickable_Mushroom_JotunPuffs, Pickable_Mushroom_Magecap, Pickable_SmokePuff, Pickable_Thistle, Pickable_Dandelion\n" +
            "# ZalneNex 3.3.6 (2.0.4, Ivar 2026-10-16: the floaters pre-date 3.3.5): remove_floating = when the area loads, a small_pickables one\n" +
            "# whose base is more than floating_limit metres above or below the surface under it (the terrain, or a solid piece - floors and\n" +
            "# planters count) is removed by its owner, no drop. Natural ones placed with a world-generation ground offset are left alone.\n" +
            "# No line = true / 0.1.\n" +
            "remove_floating = true\n" +
            "floating_limit = 0.1\n" +
            "\n" +
            "[pieces]\n" +
            "# ZalneNex 2026-10-16: ladder_6m = the \"Wood Ladder 6m\" (ladder_wood_6m_dh) on the build menu right after Balrond's Wood Ladder 4m:\n" +
            "# 2.0.2: the 4 m's rungs at the same spacing (8 rungs), climbs 5 m and sticks up 0.87 m above the upper floor; E at its top climbs\n" +
            "# down. Health 600, cost = the 4 m's x1.75 rounded up (Wood 7). It is always registered (placed ones stay); false = not on the\n" +
            "# build menu. No line = true.\n" +
            "ladder_6m = true\n" +
            "# ZalneNex 2026-10-16 (2.0.2): doors_category = every piece with a door in it (doors, gates, fence gates, iron gates, trapdoors,\n" +
            "# hatches, from every mod) is also listed under Doors and Windows in the build menu's Categories tab; it stays in its other\n" +
            "# categories too. false = each mod's own categories only. No line = true.\n" +
            "doors_category = true\n" +
            "# ZalneNex 2026-10-16 (2.0.2): heavy_gate_wood = the Heavy Wood Gate (BFP_HeavyGate_wood_dh) right after FineWood's Heavy Gate on the\n" +
            "# build menu: the same 2 x 4 m gate with the game's regular-wood planks (the vanilla Darkwood Gate's), its frame in the regular-wood\n" +
            "# colour and FineWood's bronze fittings. Regular-wood tier: health 1000 (= vanilla Darkwood Gate; the FineWood one is 1150), Wood\n" +
            "# support, cost = the FineWood gate's with FineWood / RoundLog as Wood (Wood 16, Bronze 6, BronzeNails 10). It is always registered\n" +
            "# (placed ones stay); false = not on the build menu. No line = true.\n" +
            "heavy_gate_wood = true\n" +
            "# ZalneNex 2026-10-16 (2.0.3): fence_sizes = more sizes of Balrond's Plot Fence (the low fence round crop fields; its 2 m gate is the\n" +
            "# one whose hover says Wood Door). Balrond has the 1 m and 3 m fence and the 2 m gate; this adds Plot Fence 2m (wood_plot_2m_dh,\n" +
            "# right after the 1 m) and Plot Fence Gate 3m (wood_plot_gate_3m_dh, right after the gate). The same model rebuilt to length (posts\n" +
            "# and rail thickness kept). The whole family is balanced by the metre against the game's Wood Fence (2 m, Wood 1, health 200): Wood\n" +
            "# 0.5 and health 100 per metre, rounded up - 2m Wood 1, health 200 (Balrond's own three through [cost] / [health]). They are always\n" +
            "# registered (placed ones stay); false = not on the build menu. No line = true.\n" +
            "fence_sizes = true\n" +
            "# ZalneNex 2026-10-16 (2.0.4): fence_gates_vanilla = the plot fence gates at the game's own fence gate's rate (wood_fence_gate, 2 m:\n" +
            "# Wood 4, health 400) = Wood 2 and health 200 per metre + 1 BronzeNails per metre, rounded up: Gate 3m (wood_plot_gate_3m_dh) Wood 6\n" +
            "# + BronzeNails 3, health 600 (Balrond's 2 m gate: Wood 4 + BronzeNails 2, health 400 through its [cost] / [health] lines). false =\n" +
            "# our 3 m gate on the fence rate (Wood 2 + BronzeNails 3, health 300). No line = true.\n" +
            "fence_gates_vanilla = true\n" +
            "# ZalneNex 2026-10-16 (2.0.3): grand_gates = the Grand FineWood Gate (BFP_HeavyGate_grand_dh) right after FineWood's Heavy Gate and the\n" +
            "# Grand Wood Gate (BFP_HeavyGate_wood_grand_dh) right after the Heavy Wood Gate: each the same gate x1.5 (3 m wide, 6 m tall; 2.0.4:\n" +
            "# x1.25 deep, header boards at wall-board size and wall thickness, snap points every 2 m on the wall grid - gates placed on the old\n" +
            "# 3 m snap must be re-placed; the wood one keeps the regular-wood look), in Doors and Windows. Cost and health = the original's x2.25, rounded up:\n" +
            "# Grand FineWood Gate FineWood 27, RoundLog 9, Bronze 14, BronzeNails 23, health 2588; Grand Wood Gate Wood 36, Bronze 14,\n" +
            "# BronzeNails 23, health 2250. They are always registered (placed ones stay); false = not on the build menu. No line = true.\n" +
            "grand_gates = true\n" +
            "# ZalneNex 2026-10-16 (2.0.3): beam_67 = the Wood Beam 67° 1m (wood_beam_67_dh; 2.0.4: renamed from \"Wood Beam 67° (2 m)\" - beams are\n" +
            "# named by their run, like the game's) right after the 45 1m beam: vanilla's 67 beam (2:1 slope, 63.4 deg, 2 m across and 4 m up) at\n" +
            "# half size - 1 m across, 2 m up, 2.24 m long, with the 26 / 45 beams' cross-section. Cost / health like the game's 26 beam of the same\n" +
            "# length: Wood 2, health 400. It is always registered (placed ones stay); false = not on the build menu. No line = true.\n" +
            "beam_67 = true\n" +
            "# ZalneNex 2026-10-16 (2.0.4): beams_1m = the Wood Beam 26° 1m (wood_beam_26_1m_dh, right after the game's 26 beam; 1 m across, 0.5 m up)\n" +
            "# and the Wood Beam 45° 1m (wood_beam_45_1m_dh, right after the game's 45 beam; 1 m across, 1 m up): the game's 26 / 45 beams at half\n" +
            "# size, same cross-section, Wood 1, health 200 each (half a game beam). The 4 m-across 26 / 45 beams already exist in OdinArchitect\n" +
            "# (\"Extra sized Wooden Beam - 26 / - 45\"). Always registered (placed ones stay); false = not on the build menu. No line = true.\n" +
            "beams_1m = true\n" +
            "# ZalneNex 3.3.6 (2.0.4, Ivar 2026-10-16): architecture_tab = every piece ZalneNex Architecture adds (octagon roofs, longhouse and\n" +
            "# arch pieces, Wood Ladder 6m, Heavy Wood Gate, Grand FineWood / Wood Gates, Plot Fence 2m, Plot Fence Gate 3m, Wood Beams 26 / 45 /\n" +
            "# 67 deg 1m) sits in ONE hammer tab, \"ZalneNex Architecture\", and in no other build-menu category (the gates also stay in Doors and\n" +
            "# Windows). It replaces the Arch / Octagon / Longhouse tabs and the spots next to the originals. false = the old places. No line = true.\n" +
            "architecture_tab = true\n" +
            "\n" +
            "[armorstand]\n" +
            "# Armor stand swaps (Y / the panel's Use/equip; Runic Display Stands), ZalneNex 2026-10-16.\n" +
            "# cape_always_swaps: your worn cape goes onto the stand with the rest of the set even when the stand has no cape (Runic's own rule\n" +
            "# leaves it on you). Stands without a cape slot are left alone. false = Runic's rule. No line = true.\n" +
            "cape_always_swaps = true\n" +
            "# finish_queue_on_swap: a new swap while the last swap's pieces are still being put on (or were left in the bag by running) puts\n" +
            "# those on at once and swaps the whole set, instead of \"Finish equipping first\". false = the old refusal. No line = true.\n" +
            "finish_queue_on_swap = true\n" +
            "# multi_item_fix (ZalneNex 2026-10-21, 3.3.7): with a stand's window open, a 2nd / 3rd piece no longer fails with Runic's 'The stand changed\n" +
            "# or access was lost. Reopen it and try again.' (the save rounds a worn piece's durability; Runic then thought the stand had changed).\n" +
            "# false = Runic's own behaviour. No line = true.\n" +
            "multi_item_fix = true\n";

        // Returns the text with every section of the built-in defaults that it lacks appended, and the names of the
        // sections that were added.
        internal static string WithMissingSections(string text, out List<string> added)
        {
            // Created before any work, so the out list is never null, even on the early return
            // that hands the text back unchanged.
            added = new List<string>();
            // Case-insensitive, so "[Torch]" or "[TORCH]" in the file counts as the default
            // [torch] section and that section is not copied a second time.
            var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A null text is read as empty, so no sections are found and every section that is not
            // opt-in gets copied. Lines that end in "\r\n" keep the '\r' after Split, and the Trim
            // below removes it.
            foreach (var raw in (text ?? "").Split('\n'))
            {
                var line = raw;
                // A note is cut off before the header test, so "[torch]   # my lights" still
                // counts as the torch section. A '#' inside the brackets cuts the line too:
                // "[to#rch]" becomes "[to", no longer ends with ']', and counts as no header.
                int hash = line.IndexOf('#');
                if (hash >= 0) line = line.Substring(0, hash);
                // Trim removes leading spaces and the '\r' of Windows line ends, so an indented
                // header or a file saved with CRLF still matches.
                line = line.Trim();
                // The name between the brackets is trimmed as well, so "[ torch ]" gives "torch".
                // Only the first and last characters are tested, so "[]" adds an empty name, which
                // matches no default section.
                if (line.StartsWith("[") && line.EndsWith("]")) have.Add(line.Substring(1, line.Length - 2).Trim());
            }
            // Collects the copied default lines in their original order, with notes and blank
            // lines included, so the copied sections read like the built-in file.
            var sb = new StringBuilder();
            // Holds the name of the default section the loop is in. It stays null until the first
            // header, which is what skips the notes at the top of the defaults.
            string section = null;
            // Walks the defaults line by line and judges each line by the section it falls under.
            // The header test runs before the copy test, so a header line is judged as part of its
            // own section and not the one before it.
            foreach (var raw in DefaultFileText.Split('\n'))
            {
                // t is used only for the tests. raw is what gets copied, so the spacing and
                // indentation of each default line are kept as written.
                string t = raw.Trim();
                // No '#' is cut here, unlike the scan of the given text. This works only because
                // no header in the defaults carries a trailing note.
                if (t.StartsWith("[") && t.EndsWith("]")) section = t.Substring(1, t.Length - 2).Trim();
                // Copies only sections that are absent from the text and not listed in
                // OptInSections. An opt-in section that the file lacks stays missing and never
                // shows up in added.
                if (section != null && !have.Contains(section) && !OptInSections.Contains(section))
                {
                    // In the defaults, only header lines start with '[', so each copied section is
                    // named once in added, in the order of the defaults. The name is recorded
                    // before IsOptInLine is asked, so a section counts as added even if its own
                    // header line is left out.
                    if (t.StartsWith("[")) added.Add(section);
                    // Lines that IsOptInLine picks out are dropped one at a time while the rest of
                    // their section is still copied. The '\n' that Split removed is put back after
                    // each kept line.
                    if (!IsOptInLine(section, t)) sb.Append(raw).Append('\n');   // opt-in lines
                }
            }
            // When nothing was copied, the text comes back exactly as given: not trimmed and with
            // no marker. Calling the method again on its own output ends here, as long as every
            // copied section's header line was copied too, because those headers are then found in
            // the first scan.
            if (added.Count == 0) return text;
            // Trailing blank lines and spaces of the text are trimmed, then one blank line and a
            // marker note go before the copied sections. The marker starts with '#', so the header
            // scan ignores it on a later call. Example: a file that holds every default section
            // except [clock], assuming [clock] is not opt-in and none of its lines are picked out,
            // gets "[clock]", its note, "enabled = true" and a blank line appended, and added is
            // ["clock"].
            return (text ?? "").TrimEnd() + "\n\n# ---- added from the built-in defaults (missing in this file) ----\n" + sb.ToString();
        }
    }
}
