/*
 * Holds the built-in balance file as one verbatim string constant: bracketed section headers,
 * "name = value" lines, sections that are bare lists of prefab names one per line, and lines or
 * line ends starting with # as notes. The class has no methods, fields with state, or order of
 * calls; the whole file is data. Its contents change only when this constant is edited and the
 * assembly rebuilt.
 */
using System;
using System.Collections.Generic;

namespace PrireTo
{
    /// <summary>
    /// Static and internal, so it is never instantiated and is reachable only inside this assembly.
    /// It holds nothing but a const, so there is no initialization order or shared mutable state to
    /// manage. Any value change here is a source edit that takes effect only after the assembly is
    /// rebuilt.
    /// </summary>
    internal static class DefaultBalance
    {
        /// <summary>
        /// Being a verbatim literal, every "" inside stands for one quote character and each source
        /// line break becomes a line break in the text, so the file's line endings end up in the
        /// value. Formula notes can be checked by hand: for a Karve (normal 300, max 2560) carrying
        /// 1430 kg, strain h = (1430 - 300) / (2560 - 300) = 0.5, so damage is x(1 + 0.25 x 0.5) =
        /// 1.125. Some keys, such as arch_pieces and the [support_loss] lines, say in their notes
        /// that they are opt-in and not filled in from these defaults, so changing them here does
        /// not switch them on for an existing file.
        /// </summary>
        internal const string Text =
@"# QuanoVel balance file.
# In multiplayer only the SERVER copy counts: players receive it when they join.
# Edit on the server, restart the server, done - no pack update needed.
# Lines: ""name = value"". Anything after # is a note. Unknown pieces or items are skipped and logged.

[anchor]
# Balrond Shipyard Anchor (SledgeAnchor): base damage, then +per upgrade level.
# Vanilla: iron sledge 55 blunt +6; iron pickaxe 33 pickaxe +5.
blunt = 42 +4
pierce = 10 +1
pickaxe = 30 +4
# Recipe: item amount +per upgrade level.
recipe = Iron 44 +22, LeatherScraps 20 +10, Chain 4 +1, TrophySerpent 1

[torch]
# Warm radius around a LIT torch or sconce, in metres (removes Cold/Freezing; never gives Rested). ZalneNex: 1.5 m.
radius = 1.5
# Candles and other small flames (ZalneNex: 0.5 m).
small_radius = 0.5
# Summer daytime: a torch in your hand heats you (Seasons' summer heat meter) at this many times the rate of standing in
# direct sun - in shade or indoors too. ZalneNex: 1. 0 = off.
held_summer_heat = 1

[craters]
# Creature terrain damage (craters). Server-owned like everything else here. Creature = <depth m> <radius m>;
# All values are the crater mod's tuned table x0.925; depths (and max_depth) x0.75 more (ZalneNex 2026-10-13); bosses x0.8 on top.
# the depth grows by star_bonus per star, then biome hardness ([terrain]) and the wall band apply. 0 depth = never digs.
enabled = true
max_depth = 1.734
star_bonus = 0.5
cooldown = 3
contact_radius = 2.5
# respect_wards: true = no creature craters inside an enabled ward; false = creatures dig inside wards too (ZalneNex 2026-10-10)
respect_wards = false
claim_ownership = true
# protect_bed_owners (ZalneNex 2026-10-06: Tarn only): no creature craters within protect_bed_radius metres of any bed
# these players claimed (player IDs, comma-separated; none = off). Follows the bed if it moves. 1723951585 = Tarn.
protect_bed_owners = 1723951585
protect_bed_radius = 60
Greyling = 0 0.315
Boar = 0.04 0.426
Eikthyr = 0.278 3.7
Greydwarf = 0.029 0.315
Greydwarf_Elite = 0.231 2.461
Troll = 0.434 4.625
Bjorn = 0.278 2.96
gd_king = 0.578 7.715
Draugr_Elite = 0.029 0.315
BlobElite = 0 0.611
Abomination = 0.636 6.79
Bonemass = 0.648 8.639
Wolf = 0.069 0.74
Ulv = 0.069 0.74
Fenring = 0.087 0.925
Fenring_Cultist = 0.058 0.611
StoneGolem = 0.52 5.55
Dragon = 0 4.625
Goblin = 0.029 0.315
GoblinBrute = 0.289 3.09
BlobTar = 0 0.315
Lox = 0.376 4.014
GoblinKing = 0.694 9.25
Seeker = 0 0.315
SeekerBrute = 0.347 3.7
SeekerQueen = 0.462 6.161
Asksvin = 0.087 0.925
Morgen = 0.52 5.55
Fader = 0.694 9.25
Neck = 0 0.222
Greydwarf_Shaman = 0.028 0.296
Skeleton = 0.028 0.296
Skeleton_Meadows = 0.028 0.296
Skeleton_Poison = 0.035 0.37
Ghost = 0 0.185
Draugr = 0.035 0.37
Blob = 0 0.444
Surtling = 0 0.222
Wraith = 0 0.185
Hatchling = 0 0.37
Bat = 0 0.185
Bat_Swamp = 0 0.185
Deathsquito = 0 0.185
GoblinShaman = 0.035 0.37
Gjall = 0 5.92
Tick = 0 0.222
SeekerBrood = 0 0.222
Charred_Melee = 0.056 0.592
Charred_Twitcher = 0.028 0.296
Charred_Archer = 0.028 0.296
Goblin_Gem = 0.042 0.444
Frysling = 0.035 0.37
ElakingMole = 0.208 2.22
ElakingLantern = 0.042 0.444
JotunWarrior = 0.722 7.696
JotunWarriorDualWield = 0.722 7.696
JotunWitch = 0.416 4.44
FrozenKing = 0.867 9.25
Writhan = 0.555 5.92
Seal = 0.029 0.315
Elaking = 0.058 0.611
Moose = 0.173 1.85
Barka = 0.463 4.939

[creatures]
# Replaces the Adjustable Taming Speed and Adjustable Breeding Limit mods. 0 = leave the game value.
# taming_time: seconds to tame (vanilla 1800). breeding_limit: tamed animals nearby before breeding stops; 0 = each animal's own
# game value (vanilla about 4 within 10 m; Halvard 2026-10-16: back to vanilla, was 10).
taming_time = 0
breeding_limit = 0

[auto_feed]
# ZalneNex 3.3.9 (Halvard 2026-10-22, replaces Vapok-AutoFeedRedux with the same settings). A hungry tame finds food it eats in a player
# chest within range metres, walks to it and eats one item (its taming / fed timer as if fed by hand). Decided on the creature's owner.
# walk_to_chest false = eats from the chest without moving. walk_distance = how close it walks before eating (the mod's default was 2.5).
# must_reach true = it must really reach the chest: a fence / wall in the way means no food from that chest (Halvard 2026-10-22);
# false = as the old mod: it walks as far as it can and eats through the fence.
# banned_foods = item prefab names never taken from a chest (dropped on the ground they are still eaten as vanilla); empty = none.
# protect_chests: hits from creatures that can be tamed (tame or wild) do nothing to player chests.
# tamed_only false = like the mod, wild animals being tamed also eat from chests; true = only tamed ones. No line = these values.
enabled = true
range = 30
walk_to_chest = true
walk_distance = 1
banned_foods = SerpentMeat, BjornMeat, BoneMawSerpentMeat, GiantBloodSack
protect_chests = true
tamed_only = false
must_reach = true

[qol]
# harvest_radius (2026-10-09, E24): picking by hand also picks every other pickable within harvest_radius_m metres.
# harvest_radius_m (2.0.4, Halvard 2026-10-16): 1 -> 1.125, the circle 0.25 m wider. 0.5 to 5; no line = 1.125.
harvest_radius = true
harvest_radius_m = 1.125
# auto_repair (replaces ComfyAutoRepair): using a crafting station repairs everything it can in your inventory.
# chest_names (replaces CustomChestName): hammer on your belt, Alt + Use on a chest to name it.
auto_repair = true
chest_names = true
chest_name_needs_tool = true
# quiet_unlock_players (ZalneNex 2026-10-08): player IDs (comma separated) who get no new item / recipe / piece popups -
# the pieces are still learned and in the hammer. 1723951585 = Tarn.
# 2026-10-21 (3.3.7, Halvard): Tarn's no-popups removed - nobody is listed.
quiet_unlock_players = none
# torch_rain_out (ZalneNex 2026-10-05): placed torches, sconces and braziers with no roof go dark while it rains (no light, heat or
# fuel use) and relight when it stops. Campfires, hearths, bonfires keep vanilla burn-low; ship lights are left alone.
torch_rain_out = true
# building_health (replaces Building Health Display): the piece you look at gets a red-yellow-green health bar plus health and integrity text.
building_health = true
# snow_sweep: with the Seasons mod, the hammer repair swing on a snowy piece sweeps its snow off (costs a swing of stamina); snow builds up again.
snow_sweep = true
# snow_fresh_clean: with the Seasons mod, a piece you build in winter starts with no snow and builds up from there.
snow_fresh_clean = true
# build_search_by_mod: the build menu search also finds pieces by the mod that added them (kingdom, architect, balrond, vanilla...).
build_search_by_mod = true
# share_map_pins (ZalneNex 2026-10-06; back ON 2026-10-21, 3.3.7): true = cartography tables share explored areas AND markers
# (vanilla: reading a table adds other players' markers; a shared marker you delete comes back the next time you read a table).
# false = explored areas only (markers already on maps stay).
share_map_pins = true
# pin_dedupe (Halvard 2026-10-21): reading a table does not add another player's pin when a pin with the same icon and the same
# name (spaces at the ends and upper/lower case ignored) is already on your map - yours or anyone's. Unnamed pins are never
# deduped. Nothing already on your map is removed or changed. false = vanilla (every pin is added).
pin_dedupe = true
# pin_dedupe_range_m (Halvard 2026-10-21: ""within 25 m""): only a match within this many metres counts, so auto-named pins like
# ""Copper"" or ""Burial Chambers"" from different places still come through. 0 = a match anywhere on the map counts.
pin_dedupe_range_m = 25
# pin_toggles (Halvard 2026-10-21): two switches on the big map, above vanilla's ""Shared map"" (bottom right): ""Shared pins""
# (off = other players' pins hidden on the big map and the minimap, not deleted) and ""Labels"" (off = icons only, no names).
# Each player's own choice, saved on their own PC in BepInEx\config\ZalneNex.mappins.txt; first time: Shared pins on, Labels off.
# false = no switches, every pin and name shown (vanilla).
pin_toggles = true
# keybinds_page (Halvard 2026-10-21, 3.3.7): Settings > Controls gets a ""ZalneNex"" heading under the vanilla keys with one row per
# pack key (ours and the other mods' - a mod that is not installed has no row); each player picks their own keys, saved on their
# own PC. false = the vanilla Controls page only. No line = true.
keybinds_page = true
# arch_pieces (Halvard 2026-10-09, E28): the Arch tab on the hammer - Wood beam 52/41/30 deg (custom lengths, every joint on a
# whole-metre column), Wood wall arch 52/41/30 deg (gable fill under them) and Wood pole 4 m, for the rounded 24 m hall. OPT-IN: a
# balance file without this line means OFF (never merged in from these defaults); the pieces stay registered either way.
arch_pieces = true
# no_skill_drain_minutes (ZalneNex 2026-10-10): after a respawn, dying again within this many minutes costs no skills (the
# ""No skill drain"" icon counts it down). The game's own is 10. 0 or no line = the game's own.
no_skill_drain_minutes = 12
# ward_locks_doors (ZalneNex 2026-10-10): false = wards no longer lock doors or gates - anyone can open and close them (doors that
# need a key still need it). Chests, building and taking things down stay protected by wards. true = the game's own.
ward_locks_doors = false
# ward_protects_terrain (ZalneNex 2026-10-13): false = wards no longer stop digging (pickaxe), the hoe or the cultivator - anyone
# can change the ground inside any ward. Building, removing and repairing stay protected. true = the game's own.
ward_protects_terrain = false
# no_fly (ZalneNex 2026-10-13): true = nobody can fly (devcommands ""fly"" / debug mode fly is refused and switched off). false = allowed.
no_fly = true
# vanilla_recipes (ZalneNex 2026-10-14): every vanilla item, build piece and ship uses its captured base-game recipe. Absent = off.
vanilla_recipes = true
# kingdom_ale_drunk (ZalneNex 2026-10-14): drinking Odin's Kingdom Ale makes you drunk for its 120 s - swaying view, blur,
# heat shimmer, hiccups and burps, and a puke when it wears off (no food lost). Looks and sounds only, no stat change. Absent = off.
kingdom_ale_drunk = true
# fun_drinks (ZalneNex 2026-10-14): four new drinks, the base made at the Mead ketill and fermented in Odin's Kingdom Ale Keg -
# Surtling Spritz, Wraith Gin, Greydwarf Grog and Moonshine. Each is 120 s of looks and sounds only (no stat, warmth or light) and
# shares Kingdom Ale's one-drink-at-a-time timer. Absent = off (the items stay registered; their recipes are hidden).
fun_drinks = true
# always_known_pieces (ZalneNex 2026-10-13): build pieces every player sees in the hammer without first picking up all their
# materials (piece prefab names). The cost is unchanged. VikingShip = the Longship (Shipyard's ""Drakkar"" recipe).
always_known_pieces = VikingShip
# ward_free_use (ZalneNex 2026-10-13): anyone can use these inside any ward - beehives, fermenters, sap collectors, the obliterator,
# signs and map tables (component names). Chests stay protected; doors have ward_locks_doors. none / no line = the game's own.
ward_free_use = Beehive, Fermenter, SapCollector, Incinerator, Sign, MapTable
# ward_radius (ZalneNex 2026-10-10): the radius in metres a ward protects (the game's own guard stone: 32). Every ward uses it,
# the ones already built too, so they shrink or grow with it. 0 or no line = the game's own.
ward_radius = 25
# ward_radius_players (ZalneNex 2026-10-13): wards placed by these players protect this radius instead (playerID:metres, ...).
# 2844542720 = Pell (Saxe): 10 m. Their wards already built change too. none / no line = everyone uses ward_radius.
ward_radius_players = 2844542720:10

[winter]
# Winter Freezing (ZalneNex 2026-10-02), only while the Seasons mod says it is Winter. Freezing replaces Cold:
# 1) days start_day to end_day: Cold for more than cold_seconds real seconds in a row, not near a fire, becomes Freezing.
# 2) all winter: Wet means Freezing.   3) all winter: the middle night_minutes real minutes of each night (centred on midnight) are Freezing.
# No Freezing with frost resistance (gear or mead), near a fire AND under shelter, or inside a warm zone (lit torch). 0 night_minutes = no night rule.
# Timers (ZalneNex 2026-10-04, silent): out in the winter cold (cold or freezing weather, or wet) with no protection, nothing
# happens for cold_grace_seconds; then Cold. Once Cold, freezing weather or being wet becomes Freezing after
# freeze_grace_seconds more, and rule 1 counts cold_seconds of Cold. Rule 3 (midnight) is immediate. 0 = no timer.
# rested_grace_multiplier: while Rested, both grace timers are this many times longer (ZalneNex 2026-10-04: 2).
enabled = true
start_day = 7
end_day = 13
cold_seconds = 60
cold_grace_seconds = 60
freeze_grace_seconds = 60
rested_grace_multiplier = 2
night_minutes = 6

[seasons]
# Season Exempt (ZalneNex 2026-10-06): players listed here (player IDs, comma-separated) are left alone by the seasons.
# Their OWN grown trees are left out of the seasons only while they are ONLINE (ZalneNex 2026-10-21, 3.3.7: offline, the trees follow the seasons like everyone's). Their berry bushes, mushrooms and every other planted pickable follow the
# [seasons_look_only] switch like everyone's (ZalneNex 2026-10-16; exempt_own_pickables = true = the old rule, them left out too). On their own machine
# the Season icon shows the season and day but changes nothing, normal food/stamina drain and Rested length, no Winter Freeze, only the normal
# weather's cold (Mountains and cold nights stay cold). The season look is unchanged. Empty = nobody.
# ZalneNex 2026-10-14 (3.3.1): their GROWING crops and saplings are no longer special - every plant follows the [crops] crop switch
# (vanilla_growth_speed while Tarn or Wren is online, off_crop_speed otherwise). exempt_growth_speed is retired (an old line is ignored).
# Also for them (2026-10-06): their pickaxe digs and
# drops like vanilla ([terrain] ground health/hardness and [mining] bonus stone/ore do not apply to their swings).
# Torches don't warm them (2026-10-06): no [torch] warm radius on placed torches, and no Seasons heat from a held torch.
# Fires keep the game's heat size for them ([warmth] heat_zone_scale is not applied on their machine).
# 2026-10-06: Tarn (Orrin) 1723951585 and his brother Wren (Wrenling) -357758456 - IDs read from their beds and built pieces.
# 2026-10-21 (3.3.7): Moss (Boltvane) 2441016178 added - his personal seasons rules only; he is NOT in [seasons_look_only], so
# him being online changes nothing for anyone else.
exempt_players = 1723951585, -357758456, 2441016178
exempt_own_pickables = false
# exempt_trees_only_online (ZalneNex 2026-10-21, 3.3.7): true = an exempt player's own trees are left out of the seasons only while that
# player is online on the server; when they log out the trees turn seasonal like everyone's, and are left out again when they log in
# (shows within about 5 s). false = the old rule: their trees are always left out. Read live.
exempt_trees_only_online = true

[snow]
# Winter snow curve on buildings (Snow Care, needs Seasons). The most snow a piece can hold, by day of winter: start_ceiling
# (0..1) on day 1 rising to full on peak_from, full until peak_to, then one step lower each day to none on bare_on, so spring
# arrives on bare roofs. Snow still only builds when it snows. curve = false leaves Seasons' own rules.
curve = true
start_ceiling = 0.4
peak_from = 11
peak_to = 17
bare_on = 20

[terrain]
# Ground health (ZalneNex). Each pickaxe swing removes pickaxe damage / (ground_health x hardness) m3 of ground.
# 17.5 = the iron pickaxe digs exactly like vanilla on normal ground; antler about half, black metal about 1.5x.
# max_dig caps one swing at that many vanilla swings. 0 ground_health = vanilla digging.
# hardness.<Biome>: >1 harder ground, <1 softer. Creature craters use the same hardness.
# dig_depth: how many metres below the original ground digging can reach (bedrock). Vanilla 8. Building UP stays +8 m.
dig_depth = 12
ground_health = 17.5
max_dig = 2
# Creature craters: ground more than this many metres above where the blow landed (terrain walls, cliffs) is worn
# down from the top by the blow own crater depth instead of being cut to the floor. 0 = off (vanilla: a blow at
# the foot of a terrain wall takes the whole column).
crater_wall_band = 1
# seam_fix (ZalneNex 3.3.6, Halvard 2026-10-16: the tear in the deep trench): ground edits reach every ground patch their real brush
# touches (AdvancedTerrainModifiers' Shift+scroll size + 1 m), ATM never resizes another player's edit, creature craters +1 m - no
# more rips at the 64 m patch seams. false = the old behaviour. No line = true.
seam_fix = true
# atm16_double_offset_fix (ZalneNex 3.3.7, Halvard 2026-10-21: AdvancedTerrainModifiers 1.6.0 with our terrain): with seam_fix on,
# a terrain tool's ground patches are found with the radius the edit really gets (ATM's Shift+scroll size counted once) + 1 m.
# ATM 1.6 already widens the tool before that search; false = the 3.3.6 margin, which then adds the size a second time
# (more patches touched, no ground changed). No line = true.
atm16_double_offset_fix = true
# sharpness_session_only (ZalneNex 3.3.7, Halvard 2026-10-21: ""Both reset on close""): each hoe / cultivator tool remembers its
# Ctrl+scroll sharpness for the game session only (BepInEx\config\QuanoVel.hoe-sharpness.txt is no longer read or written;
# an old file is left alone). Every tool starts at 50% after Valheim starts. false = remembered across restarts in that file.
sharpness_session_only = true
hardness.Swamp = 0.67
hardness.Mistlands = 1.2
hardness.AshLands = 1.5
hardness.Mountain = 1.67
hardness.DeepNorth = 1.67

[mining]
# Extra drops. rock.X = rolled once per rock chunk that breaks (plain rocks and cliffs; ore deposits keep vanilla).
# terrain.X = rolled once per pickaxe dig, only where vanilla could still give stone (not at the dig-depth limit).
# X = All (everywhere) or a biome: Meadows BlackForest Swamp Mountain Plains Mistlands AshLands DeepNorth.
# Item percent [tier N]; tier = lowest pickaxe tier that gets it (0 antler, 1 bronze, 2 iron, 3 black metal),
# set to where vanilla gates that ore. water M = only within M metres of sea, lake or river.
# Flametal stays meteorite-only (ZalneNex). Vanilla ore deposits: each roll is 1 in 3 ore (about 1 ore per chunk).
# Metal (not flint) is vein_multiplier times as likely within vein_radius metres of a natural vein of that
# same metal (copper/tin deposit, silver vein, muddy scrap pile; untouched or part-mined).
# Dig stone (ZalneNex 2026-10-05): replaces vanilla 33% stone per pickaxe swing. A swing that removes a vanilla swing of
# ground (~1.9 m3) gives dig_stone_per_swing stone on average (0.43 = vanilla 33% + the earlier +10%), in proportion to the
# ground it really removes (antler pickaxe about half, black metal more), x (1 + stone_per_metre_bonus per metre below the
# original ground): 5 m down 1.5x, 12 m 2.2x. Restore ground pays / charges exactly the same per m3, layer by layer.
dig_stone_per_swing = 0.43
stone_per_metre_bonus = 0.10
vein_radius = 30
vein_multiplier = 2
# Metal (not flint) also scales with distance from the world centre inside the biome own vanilla range:
# nearest edge x distance_min_multiplier, farthest x distance_max_multiplier. Ranges: Meadows 0-5000 m,
# Black Forest 600-10000, Swamp 2000-6000 (8000 in newer worlds), Mountain 0-10000, Plains 3000-8000,
# Mistlands 6000-10000. The veins themselves always keep their vanilla drops.
distance_min_multiplier = 0.5
distance_max_multiplier = 1.5
rock.All = Flint 15
rock.BlackForest = CopperOre 4 tier 0, TinOre 4 tier 0 water 40
rock.Swamp = IronScrap 4 tier 0
rock.Mountain = SilverOre 4 tier 2
rock.Mistlands = IronScrap 4 tier 3, CopperScrap 4 tier 3
# Plains: flint only on purpose - black metal scrap stays a goblin drop (ZalneNex).
terrain.All = Flint 10
terrain.BlackForest = CopperOre 2 tier 0, TinOre 2 tier 0 water 40
terrain.Swamp = IronScrap 2 tier 0
terrain.Mountain = SilverOre 2 tier 2
terrain.Mistlands = IronScrap 2 tier 3, CopperScrap 2 tier 3

[cost]
# Build cost: piece = Item amount, Item amount ...  (Balrond pieces, CoreWood / FineWood / Missing Pieces; the Odin mods use their own configs)
# Fishnet Trap (ZalneNex 2026-10-13): Balrond's cost doubled + 2 Iron (was FineWood 4, LeatherScraps 8, IronNails 14, CoalPaste 4, FishingBait 10).
FishnetTrap = FineWood 8, LeatherScraps 16, IronNails 28, CoalPaste 8, FishingBait 20, Iron 2
BCW_CoreWoodWall = RoundLog 4, Wood 1
BCW_CoreWoodWall1 = RoundLog 4, Wood 1
BCW_CoreWood_Floor = RoundLog 4, Wood 1
BCW_CoreWood_HalfWall = RoundLog 2, Wood 1
BCW_CoreWood_Roof26 = RoundLog 4, Wood 1
BCW_CoreWood_Roof45 = RoundLog 4, Wood 1
BCW_CoreWood_RoofICorner26 = RoundLog 4, Wood 2
BCW_CoreWood_RoofICorner45 = RoundLog 4, Wood 2
BCW_CoreWood_RoofOCorner26 = RoundLog 4, Wood 2
BCW_CoreWood_RoofOCorner45 = RoundLog 4, Wood 2
BCW_CoreWood_RoofTop26 = RoundLog 4
BCW_CoreWood_RoofTop45 = RoundLog 4
BCW_CoreWood_Stair = RoundLog 4
BCW_CoreWood_TrapDoor = RoundLog 6, Wood 1
BCW_CoreWood_WallRoof26 = RoundLog 4
BCW_CoreWood_WallRoof45 = RoundLog 4
BCW_CoreWood_WallRoofTop26 = RoundLog 4
BCW_CoreWood_WallRoofTop45 = RoundLog 4
BCW_CoreWood_WallRoof_UpsideDown26 = RoundLog 4
BCW_CoreWood_WallRoof_UpsideDown45 = RoundLog 4
BFP_FenceGate = FineWood 4, BronzeNails 8
# Balrond's Plot Fence family by the metre (ZalneNex 2026-10-16, Halvard: ""balance them based on cost, scaled to vanilla""): the game's
# Wood Fence (wood_fence, 2 m) costs Wood 1 = Wood 0.5 per metre; gates (2.0.4, Halvard) at the game's own fence gate's rate
# (wood_fence_gate, 2 m: Wood 4) = Wood 2 per metre + 1 BronzeNails per metre; rounded up.
wood_plot_1m_bal = Wood 1   # was Wood 2
wood_plot_3m_bal = Wood 2   # was Wood 4
wood_plot_gate_bal = Wood 4, BronzeNails 2   # was Wood 2, BronzeNails 2 (WoodNails_bal 4 when Balrond's nails exist)
BFP_FencePillar1 = FineWood 2
BFP_FencePillar2 = FineWood 2
BFP_FencePillar3 = FineWood 2
BFP_FencePillar4 = FineWood 2
BFP_FenceTile1 = FineWood 2
BFP_FenceTile2 = FineWood 2
BFP_FenceTile3 = FineWood 2
BFP_FenceTile4 = FineWood 2
BFP_FineWoodArch = FineWood 2
BFP_FineWoodBeam26 = FineWood 2
BFP_FineWoodBeam45 = FineWood 2
BFP_FineWoodDecoWall = FineWood 2
BFP_FineWoodDoor = FineWood 4
BFP_FineWoodDragon = FineWood 10
BFP_FineWoodHalfWall = FineWood 1
BFP_FineWoodLedge = FineWood 1
BFP_FineWoodRaven = FineWood 10
BFP_FineWoodRoof26 = FineWood 1, Wood 2
BFP_FineWoodRoof45 = FineWood 1, Wood 2
BFP_FineWoodRoofICorner26 = FineWood 1, Wood 2
BFP_FineWoodRoofICorner45 = FineWood 1, Wood 2
BFP_FineWoodRoofOCorner26 = FineWood 1, Wood 2
BFP_FineWoodRoofOCorner45 = FineWood 1, Wood 2
BFP_FineWoodRoofTop26 = FineWood 1, Wood 2
BFP_FineWoodRoofTop45 = FineWood 1, Wood 2
BFP_FineWoodStair = FineWood 2, BronzeNails 4
BFP_FineWoodWall = FineWood 2
BFP_FineWoodWindowShutter = FineWood 4, BronzeNails 2
BFP_FineWoodWolf = FineWood 10
BFP_GlassWindow1 = FineWood 2, Crystal 2
BFP_GlassWindow3 = FineWood 1, Crystal 1
BFP_HorizontalDecoWall = FineWood 2
BFP_StepLadder1 = FineWood 4
BFP_StepLadder2 = FineWood 6
BFP_StoneRoof26 = FineWood 2, Stone 5
BFP_StoneRoof45 = FineWood 2, Stone 5
BFP_StoneRoofICorner26 = FineWood 2, Stone 5
BFP_StoneRoofICorner45 = FineWood 2, Stone 5
BFP_StoneRoofOCorner26 = FineWood 2, Stone 5
BFP_StoneRoofOCorner45 = FineWood 2, Stone 5
BFP_StoneRoofTop26 = FineWood 2, Stone 5
BFP_StoneRoofTop45 = FineWood 2, Stone 5
BFP_ThatchHalfWall = Wood 1
BFP_ThatchQuarterWall = Wood 1
BFP_ThatchWall = Wood 2
BFP_ThatchWindow = Wood 2
BFP_ThatchWindow_Half = Wood 1
BFP_ThatchWindow_Quarter = Wood 1
BFP_TrapDoor = FineWood 4
BFP_Window = FineWood 2
BFP_Window_Half = FineWood 1
BFP_Window_Quarter = FineWood 1
# Odin's Kingdom plaster-and-timber walls (ZalneNex 2026-10-09): Bone fragments stand in for the plaster, plus 1 more Wood.
# The mod's own cost was Wood only (windows: + Crystal 2); the crafting station stays the mod's (Workbench).
GB_WoodWall = Wood 4, BoneFragments 3
GB_WoodWall_Solid = Wood 4, BoneFragments 3
GB_WoodWindow = Wood 4, BoneFragments 3, Crystal 2
GB_WoodWindow_OdinPlus = Wood 4, BoneFragments 3, Crystal 2
GB_Wood_Arch = Wood 5, BoneFragments 3
GB_Wood_Circle_Window = Wood 4, BoneFragments 3, Crystal 2
GB_Wood_Halfwall = Wood 3, BoneFragments 2
GB_Wood_Halfwall_Arch = Wood 3, BoneFragments 2
GB_Wood_Halfwall_Solid = Wood 3, BoneFragments 2
GB_Wood_RoundWall = Wood 7, BoneFragments 4
GB_Wood_RoundWall_Aperture = Wood 7, BoneFragments 4
GB_Wood_RoundWall_Door = Wood 9, BoneFragments 5
GB_Wood_RoundWall_DoorFrame = Wood 7, BoneFragments 4
GB_Wood_RoundWall_Third = Wood 7, BoneFragments 4
GB_Wood_RoundWall_Window = Wood 6, BoneFragments 4, Crystal 2
GB_Wood_RoundWall_Window_OP = Wood 6, BoneFragments 4, Crystal 2
GB_Wood_Wall_1x1 = Wood 3, BoneFragments 2
GB_Wood_Wall_26 = Wood 4, BoneFragments 3
GB_Wood_Wall_45 = Wood 4, BoneFragments 3
GB_Wood_Wall_67 = Wood 4, BoneFragments 3
GB_Wood_Wall_Invert_26 = Wood 4, BoneFragments 3
GB_Wood_Wall_Invert_45 = Wood 4, BoneFragments 3
GB_Wood_Wall_Invert_67 = Wood 4, BoneFragments 3
Hearth_1x3_bal = Stone 15
Hearth_2x3_bal = Stone 15
blackmarble_2x2x1_bal = BlackMarble 8
blackmarble_beam_bal = BlackMarble 4
blackmarble_floor4m_bal = BlackMarble 14
blackmarble_pole_bal = BlackMarble 4
blackmarble_stair_inner_bal = BlackMarble 8
blackmarble_stair_outer_bal = BlackMarble 8
bush_roof_bal = Wood 10, Dandelion 1
bush_roof_icorner_bal = Wood 10, Dandelion 1
bush_roof_ocorner_bal = Wood 10, Dandelion 1
bush_roof_top_bal = Wood 10, Dandelion 1
clutter_bookset1_bal = LinenThread 1, LeatherScraps 1, Coal 1
clutter_bookset2_bal = LinenThread 1, LeatherScraps 1, Coal 1
clutter_bookset3_bal = LinenThread 1, LeatherScraps 1, Coal 1
core_wood_wall_4_bal = RoundLog 7, Wood 1
core_wood_wall_deco4_bal = RoundLog 7, Wood 1
darkwood_roof64_bal = Wood 2, Tar 1
gabro_arch4m_bal = Stone 8, Flint 2
gabro_bark_pillar_empty2m_bal = Stone 5, Flint 1, ElderBark 2
gabro_bark_pillar_empty2m_reverse_bal = Stone 5, Flint 1, ElderBark 2
gabro_bark_pillar_empty2m_side_bal = Stone 5, Flint 1, ElderBark 2
gabro_barkwood_beam2_bal = ElderBark 2, Stone 1, Flint 1
gabro_barkwood_beam_bal = ElderBark 1, Stone 1, Flint 1
gabro_barkwood_pole2_bal = ElderBark 2, Stone 1, Flint 1
gabro_barkwood_pole_26_bal = ElderBark 2, Stone 1, Flint 1
gabro_barkwood_pole_45_bal = ElderBark 2, Stone 1, Flint 1
gabro_barkwood_pole_bal = ElderBark 1, Stone 1, Flint 1
gabro_beam4_bal = Stone 8, Flint 2
gabro_clolumnbase_bal = Stone 5, Flint 1
gabro_column_bal = Stone 10, Flint 3
gabro_columntop_bal = Stone 5, Flint 1
gabro_counter1x1_bal = Stone 3, Flint 1, ElderBark 2
gabro_counter_corner_bal = Stone 3, Flint 1, ElderBark 2
gabro_fireplace_bal = Wood 5, FineWood 4, Stone 6, Flint 1
gabro_floor1x1_bal = Stone 2, Flint 1
gabro_floor2x2_bal = Stone 6, Flint 2
gabro_floor4x4_bal = Stone 20, Flint 5
gabro_floor_slope26_bal = Stone 5, Flint 1
gabro_floor_slope45_bal = Stone 5, Flint 1
gabro_oriel4m_bal = Stone 12, Flint 3, Crystal 3, Wood 8
gabro_pass_1x3_bal = Stone 6, Flint 2
gabro_pole4_bal = Stone 8, Flint 2
gabro_stair_bal = Stone 8, Flint 2
gabro_wall2x1_bal = Stone 4, Flint 1
gabro_wall2x2_bal = Stone 6, Flint 2
gabro_wall2x4_bal = Stone 7, Flint 2
gabro_wall4x4_bal = Stone 12, Flint 3
gabro_wall_1x1_thin_bal = Stone 3, Flint 1
gabro_window1m_bal = Stone 4, Flint 1, Crystal 1, Iron 1
gabro_window2m_bal = Stone 5, Flint 1, Crystal 1, Iron 1
gabro_window_deco2m_bal = Stone 5, Flint 1, Crystal 1, Wood 2
gabro_window_glass_3m_bal = Stone 6, Flint 2, Crystal 2, Wood 3
gabro_window_large2m_bal = Stone 5, Flint 1, Crystal 1, Iron 1
gabro_window_round2m_bal = Stone 5, Flint 1, Crystal 1, Wood 2
gabro_window_triangle2m_bal = Stone 5, Flint 1, Crystal 1, Wood 2
hexwood_floor_4m_bal = YggdrasilWood 7, Copper 2
hexwood_floor_half_4m_bal = YggdrasilWood 4, Copper 1
ladder_wood_2m_bal = Wood 3
piece_bell_brass_bal = Bronze 2
piece_grausten_reinforced_wall_4x6_bal = Grausten 32
rug_habrok_bal = LeatherScraps 20, LinenThread 1
rug_leatherscrap_bal = LeatherScraps 8
rune_floor_bal = Stone 20, Crystal 4
stone_arch4m_bal = Stone 8
stone_floor4m_bal = Stone 20
stone_floor_slope45_bal = Stone 6
stone_pillar6m1_bal = Stone 13
stone_pillar6m3_bal = Stone 13
stone_platform_bal = Stone 20
stonemoss_tile_floor_2x2_bal = Stone 6, Dandelion 2
vigvisir_floor_bal = Stone 20, Coal 5
wood_finerstepladder = Wood 2
wood_wall_roof_26to45_bal = Wood 2
wood_wall_roof_26to45gap2_bal = Wood 3
wood_wall_roof_26to45gap3_bal = Wood 4
wood_window2m_bal = Wood 4, BronzeNails 2, FineWood 1
woodwall_curved_bal = Wood 10
# 4 m wood beams/poles all cost the same (ZalneNex 2026-10-10)
wood_beam4_bal = Wood 4
wood_pole4_bal = Wood 4
wood_pillar4_bal = Wood 4
finewood_beam4_bal = FineWood 4
finewood_pole4_bal = FineWood 4

[health]
# Max health: piece = number   (the note shows the original value)
BCW_CoreWoodWall = 500   # was 600
BCW_CoreWoodWall1 = 500   # was 600
BCW_CoreWood_DrawBridgeNarrow = 500   # was 600
BCW_CoreWood_DrawBridgeNarrowTall = 500   # was 600
BCW_CoreWood_DrawBridgeWide = 625   # was 600
BCW_CoreWood_DrawBridgeWideTall = 625   # was 600
BCW_CoreWood_Fence1 = 250   # was 600
BCW_CoreWood_Fence2 = 250   # was 600
BCW_CoreWood_FenceGate = 500   # was 600
BCW_CoreWood_FencePillar = 500   # was 600
BCW_CoreWood_Floor = 500   # was 600
BCW_CoreWood_Gate = 500   # was 600
BCW_CoreWood_HalfWall = 500   # was 600
BCW_CoreWood_PalisadeFence = 1250   # was 1600
BCW_CoreWood_PalisadeFenceTall = 1250   # was 1600
BCW_CoreWood_Roof26 = 500   # was 600
BCW_CoreWood_Roof45 = 500   # was 600
BCW_CoreWood_RoofICorner26 = 500   # was 600
BCW_CoreWood_RoofICorner45 = 500   # was 600
BCW_CoreWood_RoofOCorner26 = 500   # was 600
BCW_CoreWood_RoofOCorner45 = 500   # was 600
BCW_CoreWood_RoofTop26 = 500   # was 600
BCW_CoreWood_RoofTop45 = 500   # was 600
BCW_CoreWood_Stair = 500   # was 600
BCW_CoreWood_TrapDoor = 500   # was 600
BCW_CoreWood_WallRoof26 = 500   # was 600
BCW_CoreWood_WallRoof45 = 500   # was 600
BCW_CoreWood_WallRoofTop26 = 500   # was 600
BCW_CoreWood_WallRoofTop45 = 500   # was 600
BCW_CoreWood_WallRoof_UpsideDown26 = 500   # was 600
BCW_CoreWood_WallRoof_UpsideDown45 = 500   # was 600
BCW_CoreWood_Window1 = 500   # was 600
BCW_CoreWood_WindowHalf = 500   # was 600
BFP_FenceGate = 460   # was 400
BFP_FencePillar1 = 460   # was 400
BFP_FencePillar2 = 460   # was 400
BFP_FencePillar3 = 460   # was 400
BFP_FencePillar4 = 460   # was 400
BFP_FenceTile1 = 230   # was 400
BFP_FenceTile2 = 230   # was 400
BFP_FenceTile3 = 230   # was 400
BFP_FenceTile4 = 230   # was 400
# Balrond's Plot Fence family by the metre (ZalneNex 2026-10-16): the game's Wood Fence (2 m, health 200) = 100 per metre; gates
# (2.0.4) the game's fence gate (wood_fence_gate, 2 m, health 400) = 200 per metre.
wood_plot_1m_bal = 100   # was 500
wood_plot_3m_bal = 300   # was 500
wood_plot_gate_bal = 400   # was 500
BFP_FineWoodArch = 460   # was 400
BFP_FineWoodBeam1x1 = 460   # was 400
BFP_FineWoodBeam26 = 460   # was 400
BFP_FineWoodBeam2x2 = 460   # was 400
BFP_FineWoodBeam45 = 460   # was 400
BFP_FineWoodDecoWall = 460   # was 400
BFP_FineWoodDoor = 460   # was 400
BFP_FineWoodDragon = 460   # was 400
BFP_FineWoodFloor1x1 = 460   # was 400
BFP_FineWoodFloor2x2 = 460   # was 400
BFP_FineWoodGate = 460   # was 400
BFP_FineWoodHalfWall = 460   # was 400
BFP_FineWoodLedge = 575   # was 500
BFP_FineWoodPole1x1 = 460   # was 400
BFP_FineWoodPole2x2 = 460   # was 400
BFP_FineWoodQuarterWall = 460   # was 400
BFP_FineWoodRaven = 460   # was 400
BFP_FineWoodRoof26 = 460   # was 400
BFP_FineWoodRoof45 = 460   # was 400
BFP_FineWoodRoofCross26 = 460   # was 400
BFP_FineWoodRoofCross45 = 460   # was 400
BFP_FineWoodRoofICorner26 = 460   # was 400
BFP_FineWoodRoofICorner45 = 460   # was 400
BFP_FineWoodRoofOCorner26 = 460   # was 400
BFP_FineWoodRoofOCorner45 = 460   # was 400
BFP_FineWoodRoofTop26 = 460   # was 400
BFP_FineWoodRoofTop45 = 460   # was 400
BFP_FineWoodStair = 460   # was 400
BFP_FineWoodStepLadder = 460   # was 400
BFP_FineWoodWall = 460   # was 400
BFP_FineWoodWallRoof26 = 460   # was 400
BFP_FineWoodWallRoof26_UpsideDown = 460   # was 400
BFP_FineWoodWallRoof45 = 460   # was 400
BFP_FineWoodWallRoof45_UpsideDown = 460   # was 400
BFP_FineWoodWindowShutter = 460   # was 400
BFP_FineWoodWolf = 460   # was 400
BFP_GlassWindow1 = 460   # was 400
BFP_GlassWindow3 = 460   # was 400
BFP_HeavyGate = 1150   # was 1000
BFP_HorizontalDecoWall = 460   # was 400
BFP_StepLadder1 = 460   # was 400
BFP_StepLadder2 = 460   # was 100
BFP_StoneRoof26 = 460   # was 400
BFP_StoneRoof45 = 460   # was 400
BFP_StoneRoofICorner26 = 460   # was 400
BFP_StoneRoofICorner45 = 460   # was 400
BFP_StoneRoofOCorner26 = 460   # was 400
BFP_StoneRoofOCorner45 = 460   # was 400
BFP_StoneRoofTop26 = 460   # was 400
BFP_StoneRoofTop45 = 460   # was 400
BFP_TrapDoor = 460   # was 400
BFP_Window = 460   # was 400
BFP_Window_Half = 460   # was 400
BFP_Window_Quarter = 460   # was 400
ClayBeam_bal = 700   # was 300
ClayPole_bal = 700   # was 300
Clay_arch45_bal = 700   # was 300
GB_Archway_Wall = 3500   # was 1000
GB_Black_Cloth_Bed = 300   # was 1000
GB_Blue_Jute_Bed = 300   # was 1000
GB_Canopy_Bed = 300   # was 1000
GB_Castle_Hearth = 1500   # was 1000
GB_Castle_Rope_Door = 400   # was 1000
GB_Castle_Rope_Fence = 400   # was 1000
GB_Castle_Stone_Stairs_Left = 1800   # was 800
GB_Castle_Stone_Stairs_Right = 1800   # was 800
GB_Castle_Wood_Beam = 400   # was 1000
GB_Castle_Wood_Beam_26 = 400   # was 1000
GB_Castle_Wood_Beam_45 = 400   # was 1000
GB_Castle_Wood_Beam_67 = 400   # was 1000
GB_Castle_Wood_Beam_Small = 400   # was 1000
GB_Castle_Wood_Pole = 400   # was 1000
GB_Castle_Wood_Pole_Small = 400   # was 1000
GB_Ivy_Bush = 100   # was 500
GB_Large_Gate = 3500   # was 1000
GB_Large_Portcullis = 4000   # was 1000
GB_Large_Solid_Wood_Floor = 2000   # was 6000
GB_Large_StoneWall = 3500   # was 1000
GB_Large_StoneWall_Door = 4000   # was 1000
GB_Large_Stone_Aperture = 3500   # was 1000
GB_Large_Tile_Floor = 4000   # was 6000
GB_Odins_Book = 200   # was 500
GB_Red_Jute_Bed = 300   # was 1000
GB_Rock_Beam = 1800   # was 1000
GB_Rock_Beam_Small = 1800   # was 1000
GB_Rock_Pole = 1800   # was 1000
GB_Rock_Pole_Small = 1800   # was 1000
GB_Sign_Pole_1 = 300   # was 1000
GB_Sign_Pole_2 = 300   # was 1000
GB_Sign_Pole_3 = 300   # was 1000
GB_Sign_Pole_4 = 300   # was 1000
GB_Small_Wooden_Ladder = 500   # was 1000
GB_StoneWall = 1800   # was 1000
GB_StoneWall_Door = 2200   # was 400
GB_StoneWindow = 1800   # was 1000
GB_StoneWindow_OdinPlus = 1800   # was 1000
GB_Stone_Aperture = 1800   # was 1000
GB_Stone_Arch = 2600   # was 1000
GB_Stone_Beam = 1800   # was 1000
GB_Stone_Beam_26 = 1800   # was 1000
GB_Stone_Beam_45 = 2100   # was 1000
GB_Stone_Beam_67 = 2100   # was 1000
GB_Stone_Beam_Deco_1 = 1800   # was 1000
GB_Stone_Beam_Deco_2 = 1800   # was 1000
GB_Stone_Beam_Small = 1800   # was 1000
GB_Stone_Block_Stairs = 1800   # was 1000
GB_Stone_Chimney = 2200   # was 1000
GB_Stone_Circle_Window = 1800   # was 1000
GB_Stone_Doorframe = 2500   # was 1000
GB_Stone_Floor_Deco_4 = 1800   # was 1000
GB_Stone_Floor_Deco_5 = 1800   # was 1000
GB_Stone_Halfwall = 1800   # was 1000
GB_Stone_Halfwall_Aperture = 1800   # was 1000
GB_Stone_Halfwall_Arch = 1800   # was 1000
GB_Stone_Halfwall_Arch_2 = 1800   # was 1000
GB_Stone_Halfwall_Battlement = 1800   # was 1000
GB_Stone_Inverted_Round_Tile = 1800   # was 1000
GB_Stone_Pillar_1x1 = 1800   # was 1000
GB_Stone_Pillar_Base = 1800   # was 1000
GB_Stone_Pillar_Base_Round = 1800   # was 1000
GB_Stone_Pillar_Bottom = 1800   # was 1000
GB_Stone_Pillar_Broken_1 = 1800   # was 1000
GB_Stone_Pillar_Broken_2 = 1800   # was 600
GB_Stone_Pillar_Middle = 1800   # was 1000
GB_Stone_Pillar_Small = 1800   # was 1000
GB_Stone_Pillar_Top = 1800   # was 1000
GB_Stone_Pole = 1800   # was 1000
GB_Stone_Pole_Small = 1800   # was 1000
GB_Stone_Railing = 1800   # was 1000
GB_Stone_Railing_26 = 1800   # was 1000
GB_Stone_RoundWall = 2300   # was 6000
GB_Stone_RoundWall_Aperture = 2300   # was 6000
GB_Stone_RoundWall_Corbel = 2100   # was 6000
GB_Stone_RoundWall_Door = 2400   # was 6000
GB_Stone_RoundWall_DoorFrame = 2400   # was 6000
GB_Stone_RoundWall_Third = 2100   # was 6000
GB_Stone_RoundWall_Window = 2300   # was 6000
GB_Stone_RoundWall_Window_OP = 2400   # was 6000
GB_Stone_Round_Tile = 1800   # was 1000
GB_Stone_Roundwall_Battlement = 2100   # was 6000
GB_Stone_Square_Pillar_Middle = 1800   # was 200
GB_Stone_Stairs = 1800   # was 1000
GB_Stone_Stairs_2 = 1800   # was 1000
GB_Stone_Tile = 1800   # was 1000
GB_Stone_Tile_1x1 = 1800   # was 1000
GB_Stone_Tile_4x4 = 3500   # was 1000
GB_Stone_Wall_1x1 = 1800   # was 1000
GB_Stone_Wall_26 = 1800   # was 1000
GB_Stone_Wall_45 = 2100   # was 1000
GB_Stone_Wall_67 = 2100   # was 1000
GB_Stone_Wall_Battlement_26 = 1800   # was 1000
GB_Stone_Wall_Invert_26 = 1800   # was 1000
GB_Stone_Wall_Invert_45 = 2100   # was 1000
GB_Stone_Wall_Invert_67 = 2100   # was 1000
GB_Wall_Corbel_1 = 1800   # was 6000
GB_Wall_Corbel_2 = 1800   # was 6000
GB_Wall_Shield_1 = 200   # was 1200
GB_Wall_Shield_2 = 200   # was 1200
GB_Wall_Shield_3 = 200   # was 1200
GB_Wall_Shield_4 = 200   # was 1200
GB_Wood_Beam_Deco = 400   # was 1000
GB_Wood_Pole_Deco_Down = 400   # was 1000
GB_Wood_Pole_Deco_Up = 400   # was 1000
GB_Wood_Railing = 400   # was 1000
GB_Wood_Stairs_2 = 400   # was 1000
GB_Wood_Stairs_3 = 400   # was 1000
GB_Wooden_Ladder = 500   # was 1000
GB_Wooden_Railing_26 = 400   # was 1000
OH_Barley = 200   # was 50
OH_BarleyFlour = 200   # was 50
OH_Blue_Mushrooms = 200   # was 50
OH_Blueberries = 200   # was 50
OH_Bukeberries = 200   # was 50
OH_Bzerker_Mushrooms = 200   # was 50
OH_Carrots = 200   # was 50
OH_CloudBerries = 200   # was 50
OH_Dandelion = 200   # was 50
OH_Egg_Basket = 200   # was 50
OH_Fiddlehead_Basket = 200   # was 50
OH_Fish = 200   # was 50
OH_Flax = 200   # was 50
OH_Guck_Barrel = 200   # was 50
OH_Honey = 200   # was 50
OH_JotunPuffs_Basket = 200   # was 50
OH_Kale = 200   # was 50
OH_LingonBerries = 200   # was 50
OH_Magecap = 200   # was 50
OH_Meat_Freezer = 200   # was 50
OH_Oats = 200   # was 50
OH_Onions = 200   # was 50
OH_Ooze_Barrel = 200   # was 50
OH_Poteitr = 200   # was 50
OH_Raspberries = 200   # was 50
OH_Red_Mushrooms = 200   # was 50
OH_RoyalJelly = 200   # was 50
OH_Sap_Barrel = 200   # was 50
OH_Seedbag = 200   # was 50
OH_SmokePuffs_Basket = 200   # was 50
OH_Thistle = 200   # was 50
OH_Turnips = 200   # was 50
OH_Vineberries = 200   # was 50
OH_Volture_Eggs = 200   # was 50
OH_Yellow_Mushrooms = 200   # was 50
big_pillar = 3900   # was 2000
blackmarble_sarcophagus_bal = 1000   # was 20000
charred_chest_bal = 1000   # was 50000
clay_celling_bal = 700   # was 400
clayr_arch_bal = 700   # was 300
core_wood_wall_4_bal = 625   # was 500
core_wood_wall_deco4_bal = 625   # was 500
decor_dragon = 200   # was 60
gabro_wall2x4_bal = 1875   # was 1500
gabro_wall_1x1_thin_bal = 1500   # was 400
piece_chest_stone_bal = 1000   # was 300
piece_dvergr_wood_custom = 2000   # was 500
piece_flagBalrond_bal = 100   # was 400
piece_flagDark_bal = 100   # was 400
piece_flagRed_bal = 100   # was 400
piece_flagStyle1_bal = 100   # was 400
piece_flagTorn_bal = 100   # was 400
piece_sharpstakes_big_bal = 450   # was 200
plate_gate_bal = 2000   # was 800
rae_BigLog27 = 500   # was 800
rae_BigLog46 = 500   # was 800
rae_BigLogHorizontal_4m = 500   # was 800
rae_BigLogVertical_4m = 500   # was 800
rae_StoneArchBig = 2600   # was 2500
rae_StoneArchBig_short = 1900   # was 2500
rae_StonePillar_4m = 2600   # was 2500
rae_StonePillar_8m = 3700   # was 2500
rae_StoneWallBig = 4000   # was 2500
rae_StoneWallBig8x4 = 4000   # was 2500
rae_brickstone_wall_1x1 = 1800   # was 1500
rae_brickstone_wall_2x1 = 1800   # was 1500
rae_brickstone_wall_4x2 = 2600   # was 1500
rae_brickstone_wall_single = 1800   # was 300
rae_brickstone_wall_singleslab = 1800   # was 300
rae_darkwood_iron_raven = 300   # was 2200
rae_darkwood_iron_wolf = 300   # was 2200
rae_iron_sharpstakes = 450   # was 200
rae_iron_storage_big = 1000   # was 400
rae_iron_storage_small = 1000   # was 400
rae_stone_wall_roof = 1800   # was 400
rae_stone_wall_roof45 = 2300   # was 400
rae_stone_wall_roof46_alt = 2300   # was 400
rae_stone_wall_roof_alt = 1800   # was 400
rae_stone_wall_roof_x = 2300   # was 400
rae_stone_wall_roof_xs = 1800   # was 400
rostrum_itemstand_bal = 500   # was 1500
stone_arch_1 = 4000   # was 1800
stone_arch_2_small = 2500   # was 1800
stone_beam2_bal = 1500   # was 400
stone_beam_bal = 1500   # was 400
stone_beam_long = 1800   # was 400
stone_beam_short = 1800   # was 400
stone_celling_bal = 1500   # was 400
stone_circle_arch_bal = 1500   # was 400
stone_floor_1_new = 1800   # was 1500
stone_pole2_bal = 1500   # was 400
stone_pole_bal = 1500   # was 400
stone_pole_long = 1800   # was 400
stone_pole_short = 1800   # was 400
stone_railing_bal = 1500   # was 200
stone_roof27_bal = 1500   # was 400
stone_stepladder_bal = 1500   # was 400
stone_table_1 = 500   # was 1500
stone_wall_4x2 = 1875   # was 1500
stone_window_big = 2500   # was 1500
stone_window_small = 1800   # was 1500
stonewall_hardrock_1x1 = 1800   # was 1500
stonewall_hardrock_2x1 = 1800   # was 1500
stonewall_hardrock_4x2 = 2700   # was 1500
stonewall_hardrock_arch = 1800   # was 1500
stonewall_hardrock_pillar = 1800   # was 1500
surtling_lantern_2 = 300   # was 1000
surtling_lantern_3 = 300   # was 1000
surtling_lantern_4 = 300   # was 1000
thin_iron_beam_1 = 500   # was 200
thin_iron_beam_2 = 500   # was 200
weathervane_bal = 200   # was 1000
wood_floor_triangular1 = 400   # was 300
wood_floor_triangular2 = 400   # was 300
wood_wall_half_upper = 400   # was 300
wood_wall_quarter_upper = 400   # was 300
wooden_drawbridge_1 = 1000   # was 400
wooden_drawbridge_2 = 1000   # was 400
woodwall4m_bal = 500   # was 400

[stone_support]
# Stone pieces the mods gave IRON support; listed ones get grausten (Ashstone) support instead.
GB_Archway_Wall
GB_Castle_Stone_Stairs_Left
GB_Castle_Stone_Stairs_Right
GB_Large_Gate
GB_Large_Portcullis
GB_Large_StoneWall
GB_Large_StoneWall_Door
GB_Large_Stone_Aperture
GB_Large_Stone_Orn
GB_Large_Tile_Floor
GB_Marble_Fireplace
GB_Old_Jug
GB_Rock_Beam
GB_Rock_Beam_Small
GB_Rock_Pole
GB_Rock_Pole_Small
GB_StoneWall
GB_StoneWall_Door
GB_StoneWindow
GB_StoneWindow_OdinPlus
GB_Stone_Aperture
GB_Stone_Arch
GB_Stone_Beam
GB_Stone_Beam_26
GB_Stone_Beam_45
GB_Stone_Beam_67
GB_Stone_Beam_Deco_1
GB_Stone_Beam_Deco_2
GB_Stone_Beam_Small
GB_Stone_Block_Stairs
GB_Stone_Chimney
GB_Stone_Circle_Window
GB_Stone_Doorframe
GB_Stone_Floor_Deco_4
GB_Stone_Floor_Deco_5
GB_Stone_Halfwall
GB_Stone_Halfwall_Aperture
GB_Stone_Halfwall_Arch
GB_Stone_Halfwall_Arch_2
GB_Stone_Halfwall_Battlement
GB_Stone_Inverted_Round_Tile
GB_Stone_Pillar_1x1
GB_Stone_Pillar_Base
GB_Stone_Pillar_Base_Round
GB_Stone_Pillar_Bottom
GB_Stone_Pillar_Broken_1
GB_Stone_Pillar_Broken_2
GB_Stone_Pillar_Middle
GB_Stone_Pillar_Small
GB_Stone_Pillar_Top
GB_Stone_Pole
GB_Stone_Pole_Small
GB_Stone_Railing
GB_Stone_Railing_26
GB_Stone_RoundWall
GB_Stone_RoundWall_Aperture
GB_Stone_RoundWall_Corbel
GB_Stone_RoundWall_Door
GB_Stone_RoundWall_DoorFrame
GB_Stone_RoundWall_Third
GB_Stone_RoundWall_Window
GB_Stone_RoundWall_Window_OP
GB_Stone_Round_Tile
GB_Stone_Roundwall_Battlement
GB_Stone_Skeleton_Orn
GB_Stone_Skull_Orn
GB_Stone_Square_Pillar_Middle
GB_Stone_Stairs
GB_Stone_Stairs_2
GB_Stone_Table
GB_Stone_Tile
GB_Stone_Tile_1x1
GB_Stone_Tile_4x4
GB_Stone_Wall_1x1
GB_Stone_Wall_26
GB_Stone_Wall_45
GB_Stone_Wall_67
GB_Stone_Wall_Battlement_26
GB_Stone_Wall_Invert_26
GB_Stone_Wall_Invert_45
GB_Stone_Wall_Invert_67
GB_Wall_Corbel_1
GB_Wall_Corbel_2
big_pillar
coppermarble_head1_bal
coppermarble_head2_bal
piece_chest_stone_bal
rae_StoneArchBig
rae_StoneArchBig_short
rae_StonePillar_4m
rae_StonePillar_8m
rae_StoneWallBig
rae_StoneWallBig8x4
rae_brickstone_wall_1x1
rae_brickstone_wall_2x1
rae_brickstone_wall_4x2
rae_brickstone_wall_single
rae_brickstone_wall_singleslab
rae_stone_wall_roof
rae_stone_wall_roof45
rae_stone_wall_roof46_alt
rae_stone_wall_roof_alt
rae_stone_wall_roof_x
rae_stone_wall_roof_xs
stone_arch_1
stone_arch_2_small
stone_beam_long
stone_beam_short
stone_floor_1_new
stone_pole_long
stone_pole_short
stone_throne_1
stone_window_big
stone_window_small
stonewall_hardrock_1x1
stonewall_hardrock_2x1
stonewall_hardrock_4x2
stonewall_hardrock_arch
stonewall_hardrock_pillar
# Odin Architect 1.8.9 (Halvard 2026-10-21): its 57 new Grausten / Black Marble / Stone pieces ship with Iron support (about 48 m
# reach) - grausten support like the other stone pieces. Iron balustrades and the wood-and-iron beams stay Iron.
rae_BlackMarble_ArchBig
rae_BlackMarble_ArchBig_short
rae_BlackMarble_balustrade_2m
rae_BlackMarble_balustrade_half_1m
rae_BlackMarble_balustrade_stair_2m
rae_BlackMarble_battlement_2m
rae_BlackMarble_battlement_half_1m
rae_BlackMarble_battlement_stair_2m
rae_BlackMarble_Beam_1m
rae_BlackMarble_Beam_2m
rae_BlackMarble_Beam_4m
rae_BlackMarble_Floor_4x4
rae_BlackMarble_Floor_4x4_thick
rae_BlackMarble_Pillar_4m
rae_BlackMarble_Pillar_8m
rae_BlackMarble_planter_2m
rae_BlackMarble_Pole_1m
rae_BlackMarble_Pole_2m
rae_BlackMarble_Pole_4m
rae_BlackMarble_TileFloor_4x4
rae_BlackMarble_TileWall_4x4
rae_BlackMarble_TileWall_8x4
rae_BlackMarble_Wall_4x2
rae_BlackMarble_Wall_4x4
rae_BlackMarble_Wall_8x4
rae_Grausten_ArchBig
rae_Grausten_balustrade_2m
rae_Grausten_balustrade_half_1m
rae_Grausten_balustrade_stair_2m
rae_Grausten_battlement_2m
rae_Grausten_battlement_half_1m
rae_Grausten_battlement_stair_2m
rae_Grausten_beam_long
rae_Grausten_beam_short
rae_Grausten_Floor_4x4
rae_Grausten_floor_triangle
rae_Grausten_Pillar_4m
rae_Grausten_Pillar_8m
rae_Grausten_planter_2m
rae_Grausten_pole_long
rae_Grausten_pole_short
rae_Grausten_wall_roof
rae_Grausten_wall_roof45
rae_Grausten_wall_roof46_alt
rae_Grausten_wall_roof_alt
rae_Grausten_wall_roof_x
rae_Grausten_wall_roof_xs
rae_Grausten_WallBig8x4
rae_Grausten_window_big
rae_Grausten_window_small
rae_Stone_balustrade_2m
rae_Stone_balustrade_half_1m
rae_Stone_balustrade_stair_2m
rae_Stone_battlement_2m
rae_Stone_battlement_half_1m
rae_Stone_battlement_stair_2m
rae_Stone_planter_2m

[support]
# piece = Wood | HardWood (core wood) | Stone | Ashstone | Iron | Marble   (overrides the support the mod gave it)
GB_Black_Cloth_Bed = Wood
GB_Blue_Jute_Bed = Wood
GB_Book_Shelf = Wood
GB_Canopy_Bed = Wood
GB_Castle_Rope_Door = Wood
GB_Castle_Rope_Fence = Wood
GB_Castle_Wood_Beam = Wood
GB_Castle_Wood_Beam_26 = Wood
GB_Castle_Wood_Beam_45 = Wood
GB_Castle_Wood_Beam_67 = Wood
GB_Castle_Wood_Beam_Small = Wood
GB_Castle_Wood_Pole = Wood
GB_Castle_Wood_Pole_Small = Wood
GB_Old_Book = Wood
GB_Red_Jute_Bed = Wood
GB_Single_Shelf = Wood
GB_Small_Wooden_Ladder = HardWood
GB_Wall_Shelf = Wood
GB_Wood_Beam_Deco = Wood
GB_Wood_Pole_Deco_Down = Wood
GB_Wood_Pole_Deco_Up = Wood
GB_Wood_Railing = Wood
GB_Wood_Stairs_2 = Wood
GB_Wood_Stairs_3 = Wood
GB_Wooden_Awning = Wood
GB_Wooden_Bucket = Wood
GB_Wooden_Cup = Wood
GB_Wooden_Ladder = HardWood
GB_Wooden_Plate = Wood
GB_Wooden_Railing_26 = Wood
rae_BigLog27 = HardWood
rae_BigLog46 = HardWood
rae_BigLogHorizontal_4m = HardWood
rae_BigLogHorizontal_8m = HardWood
rae_BigLogVertical_4m = HardWood
rae_BigLogVertical_8m = HardWood
rae_darkwood_gate_crystal = HardWood

[hidden_pieces]
# Pieces taken out of every build menu for everyone (one prefab name per line). Pieces already built stay in the
# world and keep working; only building new ones is gone. Delete a line (on the server) to bring that piece back.
piece_chest_wooden_drawer
# Odin's Kingdom: 44 pieces - the purple-brick castle walls (38), Castle Roof Point, Tower Roof Point, Large Gate Bridge, Black Marble Fireplace (ZalneNex 2026-10-09), both stone fireplaces (ZalneNex 2026-10-11)
GB_StoneWall
GB_Large_StoneWall
GB_Stone_Wall_1x1
GB_Stone_Wall_Broken
GB_Stone_Wall_26
GB_Stone_Wall_45
GB_Stone_Wall_Invert_26
GB_Stone_Wall_Invert_45
GB_Stone_Wall_67
GB_Stone_Wall_Invert_67
GB_Stone_Halfwall
GB_Stone_Halfwall_Aperture
GB_Stone_Halfwall_Arch
GB_Stone_Halfwall_Arch_2
GB_Stone_Halfwall_Battlement
GB_Stone_Wall_Battlement_26
GB_Stone_RoundWall
GB_Stone_RoundWall_Third
GB_Stone_RoundWall_Aperture
GB_Stone_Roundwall_Battlement
GB_Stone_RoundWall_Door
GB_Stone_RoundWall_Window
GB_Stone_RoundWall_DoorFrame
GB_Stone_RoundWall_Window_OP
GB_StoneWall_Door
GB_Large_StoneWall_Door
GB_Large_Gate
GB_Large_Portcullis
GB_Stone_Doorframe
GB_Archway_Wall
GB_Stone_Aperture
GB_Large_Stone_Aperture
GB_StoneWindow
GB_StoneWindow_OdinPlus
GB_Large_Window
GB_Large_Window_OdinPlus
GB_Stone_Circle_Window
GB_Stone_Chimney
GB_Wood_Roof_Point
GB_Tower_Roof
GB_Large_Gate_Bridge
GB_Marble_Fireplace
GB_Stone_Fireplace
GB_Stone_Fireplace_2
# Odin's Kingdom: Odin's Book (ZalneNex 2026-10-14) - its recipes moved to the Mead ketill / Forge
GB_Odins_Book

[stations]
# Crafting stations (ZalneNex 2026-10-03: +25%). build_range multiplies every station's build radius and the radius each
# upgrade adds (workbench 20 m +4 per upgrade; artisan table 40 m). upgrade_distance multiplies how far an upgrade may
# stand from its station. 1 = the game's values.
build_range = 1.25
upgrade_distance = 1.25

[ships]
# light_intensity_max: brightest a light on a ship may be. Vanilla torches 1.5; Shipyard ship lamps were 3. 0 = leave them.
light_intensity_max = 1.5
# lamp_heat: the Longship lamp upgrade's 5 m heat. warm = keeps out cold, no Rested | heat = campfire (Rested) | none
lamp_heat = warm
# Passengers (ZalneNex 2026-10-10): passenger_hud = a player seated on a ship (bench or chair; standing on deck does not count) sees the
# ship panel: wind compass, wind speed, hull health and load. passenger_zoom = a seated passenger can zoom the camera out as far as
# the driver. wind_speed_hud = a ""Wind: Breeze 42%"" line on the ship panel, the driver's too. Display and camera only.
passenger_hud = true
passenger_zoom = true
wind_speed_hud = true

[drop_rates]
# Creature drops (ZalneNex 2026-10-06). Common = chance >= rare_below; rare = below it, or any prefab named Trophy*.
enabled = true
rare_below = 0.5
# Common drops: amount x this, random rounding (2 -> 1 or 2). Stars no longer multiply common drops.
common_mult = 0.75
# Rare drops (trophies etc.): the CHANCE is multiplied by the star factor. Amount unchanged.
rare_star0 = 0.2
rare_star1 = 0.55
rare_star2 = 1.0
rare_star3plus = 1.0
# Boss-summon items are the rarest drops: the rare chance above, then x summon_mult (Eikthyr deer trophies, Elder seeds, Yagluth totems).
summon_items = TrophyDeer, AncientSeed, GoblinTotem
summon_mult = 1.0
# Exempt: keep vanilla odds + amounts (ZalneNex 2026-10-07): quest / one-off items, Deep North gate items, guaranteed unique
# trophies. Creatures that 'drop' creatures on death (blob / Oozer splits, Hildir's second brother) are always vanilla.
# Meat drops as vanilla (ZalneNex 2026-10-11): every raw meat is in exempt_items; Seasons' meatFromAnimalsMultiplier still applies.
# Resin: vanilla (Halvard 2026-10-16) - Greylings and every other creature drop it at the game's own rate and amount.
exempt_items = chest_hildir1, chest_hildir2, chest_hildir3, DyrnwynHiltFragment, KnifeVoid, MemorialCoal, BloodGoldKey, MoldKeys, MoldArmorGoldChest, MoldArmorGoldHelmet, MoldArmorGoldLegs, MoldArmorMageChest, MoldArmorMageHelmet, MoldArmorMageLegs, MoldArmorMediumHelmet, MoldArmorMediumLegs, MoldArmormediumChest, TrophyDeerWhite, TrophyCultist_Hildir, TrophySkeletonHildir, TrophyGoblinBruteBrosBrute, TrophyGoblinBruteBrosShaman, TrophyKvastur, RawMeat, DeerMeat, NeckTail, WolfMeat, LoxMeat, ChickenMeat, HareMeat, SerpentMeat, BugMeat, AsksvinMeat, VoltureMeat, BoneMawSerpentMeat, BjornMeat, MooseMeat, SealBlubber, Resin
# Exempt creatures: drop exactly as vanilla (ZalneNex 2026-10-10: the Greydwarf family)
exempt_creatures = Greydwarf, Greydwarf_Elite, Greydwarf_Shaman
# Limited-spawn creatures (ZalneNex 2026-10-16, Halvard: ""turn those creatures' drops to vanilla""): they only spawn in dungeons /
# locations / events, so there is a limited number of them - they drop exactly as vanilla, UNLESS a raid spawned them (raid
# copies keep the ZalneNex rates above). Creatures of a location / quest event (Hildir's) are not raids. Prefab names.
vanilla_unless_raid = Fenring_Cultist, Ulv, DvergerMage, DvergerDeepNorth, GoblinDeepNorth, GoblinArcher, Morgen, Skeleton_Mountains, Skeleton_Meadows_noarcher, Skeleton_Meadows, Goblin_Gem, Ghost_old, Bjorn_sleeping
# item_mult (ZalneNex 2.0.4, Halvard 2026-10-16: ""make surtling core drops slightly more rare""): one item's creature drop x a factor
# on top of the rules above (rare: its chance, common: its amount). ""Item factor"" or ""Creature:Item factor"" (creature prefab name),
# comma list. SurtlingCore 0.8 = a Surtling's core 80% as often as before; dungeon / fire-geyser cores are not creature drops and are
# unchanged. Exempt creatures / items stay vanilla. none = no factors; no line = SurtlingCore 0.8.
item_mult = SurtlingCore 0.8
# wood_resin_mult (ZalneNex 2.0.4, Halvard 2026-10-16: ""Resin from woodcutting x2""): the Resin a felled tree, a log or a tree stump
# drops (the game's and every pack mod's) x this, whatever its drop table looks like; creatures keep the game's Resin (exempt_items
# above). 1 = vanilla; no line = 2. Not switched off by enabled = false (that is the creature rules only).
wood_resin_mult = 2
# Bosses' drops and tamed creatures are never touched (vanilla).

[bosses]
# Harder bosses, same drops (ZalneNex 2026-10-06). Applies to every boss, Eikthyr through Kall.
enabled = true
# Boss lasts this much longer (hits on it are divided by this, like vanilla group scaling). 1.25 = +25% health.
health_mult = 1.25
# Each extra player within 100 m adds the next step (list; the last step repeats; cap 5 players). Replaces vanilla's own
# +30% per player. 0.30 = vanilla's rate on top of the +25% base (ZalneNex 2026-10-06):
# boss health vs vanilla solo: 1 player 1.25, 2 = 1.55, 3 = 1.85, 4 = 2.15, 5 = 2.45 (vanilla 1.0/1.3/1.6/1.9/2.2).
group_extras = 0.30
# Boss hits on players x this.
damage_mult = 1.25
# Tarn and Wren (season-exempt) take vanilla boss hits when true. false (ZalneNex 2026-10-06): bosses are the same for everyone.
exempt_vanilla_hits = false

[water]
# Water pools (Bronze hoe). enabled = false takes the Water tools off the hoe (C17 2026-10-07: shipped).
enabled = true
# Hoe water pools are lined with tar (Plains tar pits), by pool size. 0 = free.
tar_2 = 2
tar_4 = 8
tar_8 = 32

[scythe]
# The Scythe also picks these (by item; vanilla already takes crops and every mushroom). Berry bushes + Ashlands vineberries.
enabled = true
extra_items = Raspberry, Blueberries, Cloudberry, Lingonberry, Vineberry

[weather]
# Judged by what actually falls (ZalneNex 2026-10-07): while snowflakes fall (Snow, SnowStorm, Seasons' winter 'Rain Winter'...)
# it is NOT wet - no Wet on players, torches and fires keep burning. Real rain / swamp rain / thunderstorms stay wet.
snow_is_dry = true

[clock]
# Sundial icon in the top-right status row: a real Paris-latitude sundial - the shadow shows the time, the day section grows in summer.
enabled = true

[hoe_tiers]
# Hoe tiers (HoeTiers.cs; ZalneNex 2026-10-06). Wooden hoe: Lower ground only while the equipped hoe is at least
# lower_min_quality; never the Water pool tools. Bronze hoe (HoeBronze): everything the wooden hoe has + Lower ground +
# Water tools ship since 3.0.10 ([water] enabled). enabled = false here: no tier rule, no Bronze recipe.
enabled = true
# ZalneNex 2026-10-07: Lower ground and Water are cheat-only - only on the spawn-only Bronze hoe (F5: spawn HoeBronze).
# 99 = never on the wooden hoe (vanilla hoe quality never gets there).
lower_min_quality = 99
# bronze_hoe = false: no Bronze hoe recipe (hoes already made stay usable)
# ZalneNex 2026-10-07: false - the Bronze hoe is spawn-only (F5: spawn HoeBronze); not craftable, not in the crafting menu.
bronze_hoe = false
bronze_station = $piece_forge
# quality q needs station level bronze_station_level + q - 1
bronze_station_level = 1
# Item:amount, comma separated. bronze_upgrade is per level: quality q costs (q - 1) x it (vanilla maths)
bronze_cost = Wood:5,Bronze:5
bronze_upgrade = Wood:1,Bronze:2
bronze_durability = 300
bronze_durability_per_level = 150
bronze_max_quality = 3

[black_cultivator]
# Black metal cultivator (BlackCultivator_338.cs; Halvard 2026-10-21, 3.3.8): the vanilla Cultivator, black, craftable. Same seeds / saplings /
# ground tools as the Cultivator. Hold Left Shift (or have the build grid on, J, ZalneNex Client Tweaks) and one click plants a 4x4 block -
# see [cultivator_block]. enabled = false: no recipe (cultivators already made stay usable, one plant per click).
enabled = true
station = $piece_forge
station_level = 4
# Item:amount, comma separated (prefab names)
cost = BlackMetal:5,FineWood:4
# Forge upgrades (3.3.9, Halvard 2026-10-22): 4 qualities like the vanilla black metal tools; quality q needs the Forge at station_level + q - 1
# (level 4 -> 7). upgrade = Item:amount per level (vanilla maths: quality 2 costs 1 step, 3 costs 2, 4 costs 4). Empty = no upgrades.
upgrade = BlackMetal:3,FineWood:2
# 0 = whatever the vanilla Cultivator has
durability = 0
# +durability per upgrade level: 300 (vanilla Cultivator +200, black metal pickaxe +50); the 16x wear of a 4x4 block stays (durability_each)
durability_per_level = 300
# 0 = the vanilla Cultivator's single quality
max_quality = 4

[cultivator_block]
# 4x4 planting of the Black metal cultivator (CultivatorBlock_338.cs). Needs the build grid ON (Client Tweaks) OR the block key held
# (Left Shift; rebindable in Settings > Controls > ZalneNex). With neither, or with any other tool, planting is vanilla (one at a time).
# Block key without the grid: no grid snap, the block stands round the aim at 2 x the crop's grow radius (spacing below still overrides).
# Every plant pays like a click: seed, stamina, tool wear; a blocked spot is skipped and not charged.
# enabled = false: never a block.
enabled = true
# block size in plants (1-6 each); the clicked plant is the 3rd of 4 (MassFarming's centre rule)
width = 4
length = 4
# metres between plants; 0 = the crop's own: 2 x its grow radius rounded up to the grid step
spacing = 0
# ghost plants showing where the block goes (client only)
preview = true
# true: every extra plant also wears the tool (16 x per block); false: durability only for the clicked plant
durability_each = true
# the centre message when spots were skipped or could not be paid (the log line is always written)
message = true

[terrain_cost]
# Hoe/cultivator ground tools cost material by the brush radius Shift+scroll sets (TerrainCost.cs; ZalneNex 2026-10-06).
# radius = the radius AdvancedTerrainModifiers really applies; its precision tools are a fixed 2x2 m patch = radius 1.
# Square hoe tools (Pathen / Paved road / Paved road (path) square, Reset, Smooth (square), Restore ground) step 1/2/4/8 m with
# Shift+scroll (ZalneNex 2026-10-07): cost and wear = the 2x2 patch's x (size / 2)^2, so a 4x4 costs about 4x a 2x2 (Reset and Restore ground: restore_ below).
enabled = true
# Raise ground (+ precision): Stone = clamp(round(stone_per_metre x radius), stone_min, stone_max)
pieces_stone = raise_v2,raise_v2_precise
stone_item = Stone
stone_per_metre = 1.0
stone_min = 1
stone_max = 50
# D1 (ZalneNex 2026-10-07): charge by AREA - stone = round(stone_per_m2 x radius^2) (default brush ~2, 4 m 7, 10 m 45); 0 = by radius.
stone_per_m2 = 0.45
# Stone paths (paved road + ATM square/path variants): Flint = clamp(ceil(flint_per_metre x radius), flint_min, flint_max); no stone
pieces_flint = paved_road_v2,paved_road_v2_square,paved_road_v2_path,paved_road_v2_path_square
flint_item = Flint
flint_per_metre = 0.5
flint_min = 1
flint_max = 5
# Cultivator grass (Grass + ATM Replant (square)): Dandelion = clamp(ceil(seed_per_metre x radius), seed_min, seed_max)
pieces_seed = replant_v2,replant_v2_square
seed_item = Dandelion
seed_per_metre = 0.5
seed_min = 1
seed_max = 5
# Lower ground: Flint = clamp(ceil(dig_flint_per_metre x radius x max(dig_depth_factor_min, this dig's depth / default depth)
#   x (1 + dig_flint_per_metre_deep x metres the aimed-at ground is already below the original ground)), dig_flint_min, dig_flint_max)
pieces_dig = lower_v2
dig_item = Flint
dig_flint_per_metre = 0.5
dig_flint_per_metre_deep = 0.10
dig_depth_factor_min = 0.25
dig_flint_min = 1
dig_flint_max = 60
# D1: Lower-ground flint by AREA - ceil(dig_flint_per_m2 x radius^2 x dig factor x depth factor); 0 = by radius.
dig_flint_per_m2 = 0.25
# Lower ground stamina = vanilla build stamina x max(1, radius / its default radius)
stamina_scale = true
# Dirt paths cost nothing
pieces_free = path_v2,path_v2_square
# Tool wear per placement (hoe or cultivator) = max(wear_min, round(wear_scale x radius / default radius)), replacing vanilla's
# per-use drain (default size = vanilla); square tools: x (size / 2)^2. Fixed-size precision tools always keep vanilla wear.
wear_enabled = true
wear_scale = 1.0
wear_min = 1
pieces_wear = raise_v2,lower_v2,paved_road_v2,paved_road_v2_path,path_v2,replant_v2,mud_road_v2,cultivate_v2,cultivate_v2_path,zalnenex_smooth_round,path_v2_square,paved_road_v2_square,paved_road_v2_path_square,remove_terrain_mods,zalnenex_smooth_square,zalnenex_restore_square
# Level ground stone (ZalneNex 2026-10-07; vanilla Level ground and every size of the hoe's Level tool): raising ground uses
# stone per m3 at the pickaxe / Restore ground rate (more the deeper); cutting into the world's own ground gives level_cut_rate of it.
# Netted per level; not enough stone for a net charge = the level is refused. false = levelling is free again.
level_stone = true
# Per ground point, a change smaller than this many metres (up or down) is free; a bigger one counts in full (ZalneNex 2026-10-11: 1.5 m).
level_free_metres = 1.5
# Level CUTS pay this share of the pickaxe / Restore rate (ZalneNex 2026-10-07: a quarter); fills always cost the full rate.
level_cut_rate = 0.25
# Stone per m3 that Level ground gives for cutting ground that sits ABOVE its original height. 0: none -
# above 0, Raise ground (charged by area), the cultivator or a paved road plus a cut make stone from nothing.
raised_stone_per_m3 = 0
# Reset ground (square) and Restore ground (square) (ZalneNex 2026-10-10): every ground point in the square goes fully back to the
# world's own height and ground at every size, with no stone either way. Each use costs restore_item by square size (1x1 / 2x2 /
# 4x4 / 8x8 m); too few = nothing changes and nothing is taken. Stamina and hoe wear stay as before.
restore_item = GreydwarfEye
restore_cost_1 = 1
restore_cost_2 = 1
restore_cost_4 = 4
restore_cost_8 = 16

[ocean]
# OCEAN DIFFICULTY (OceanStorm.cs, ZalneNex 2026-10-06). enabled = false switches the whole code side off (the weather part lives in the Seasons json).
enabled = true
# 1. STORM SLAMS. A wave slam on a manned ship (vanilla 10 blunt) x (1 + storm * sailShare). storm = 0 up to storm_wind_start of wind, 1 at storm_wind_full.
#    sailShare: Full sail 1, Half 0.5, rowing/stopped/backing 0. storm_slam_extra is the ""1"" in the formula.
#    combined_cap: storm factor x ShipLoad's load damage factor never goes over this (x vanilla).
storm_slams = true
storm_wind_start = 0.6
storm_wind_full = 1.0
storm_slam_extra = 1.0
combined_cap = 2.5
# WAVE DIRECTION (waves travel with the wind, so they come from upwind). a = angle between the bow and where the waves come from.
# Every slam also x wave_front (bow into the waves, a=0) / wave_side (beam-on, a=90) / wave_back (following sea, a=180), blended smoothly.
# Beam-on waves roll the ship: angular damping -wave_side_roll x |sin a| x storm; a following sea +wave_back_calm x storm.
# wave_dir_wind: the direction effect fades in over the first 0.3 of wind (no wind = no direction).
wave_direction = true
wave_front = 0.75
wave_side = 1.25
wave_back = 0.5
wave_side_roll = 0.20
wave_back_calm = 0.10
wave_dir_wind = 0.3
# 2. UNMANNED SHIPS. unmanned_slams: in deep water (ocean depth >= deep_depth m) an empty ship takes wave slams in a storm (vanilla: never); shallow water = none.
#    unmanned_sail_share: the ""sail share"" an empty ship counts as (0 = a plain 10 blunt slam, x ShipLoad's factor).
unmanned_slams = true
deep_depth = 10
unmanned_sail_share = 0
# storm_drift: an unmanned, unanchored (anchor not DROPPED) ship drifts downwind in a storm. Vanilla keeps 10% of its horizontal speed per step;
# that rises toward drift_max (0.4 = a 60% cut) as the storm builds, plus a push so it settles near drift_speed (m/s) at full storm.
storm_drift = true
drift_max = 0.4
drift_speed = 1.5
# IMPACT (crash energy): damage = impact_base * (v / impact_ref_speed)^2 * (ship base mass + ShipLoad load kg) / impact_ref_mass, blunt.
# v = closing speed into terrain / rocks / shore / buildings / Seasons ice floes. Below impact_min_speed (m/s) nothing; at most every impact_interval s; never above impact_cap.
# Direction: bow-first x impact_bow, broadside x impact_side, stern x impact_stern (smooth blend by where on the hull it hit).
# ShipLoad's load damage factor is NOT applied on top of this hit (load is already in the formula).
impact = true
impact_base = 15
impact_ref_speed = 3.0
impact_ref_mass = 1000
impact_min_speed = 1.0
impact_cap = 400
impact_interval = 2
impact_bow = 1.25
impact_side = 0.75
impact_stern = 1.0
# Base rigidbody mass (kg) per ship prefab (NOT Shipyard's upgrade-added mass). Karve/Longship/Drakkar from ZalneNex, Snekke/Knarr/Holk from the Shipyard bundle, Raft is a guess.
Raft_mass = 1000
Karve_mass = 1000
Snekke_mass = 1100
Knarr_mass = 1100
VikingShip_mass = 2000
Holk_mass = 3000
VikingShip_Ashlands_mass = 3000
Trailership_mass = 1000
# 3. SERPENTS IN BAD SEAS: extra Serpent spawns, only at night OR in the ocean storm weathers listed below; Ocean biome, ocean depth >= serpent_min_depth,
# hunts the player; every serpent_interval s, serpent_chance %, at most serpent_max around; level-ups (max level serpent_max_level) only beyond serpent_star_distance m from the centre.
serpents = true
serpent_min_depth = 20
serpent_interval = 600
serpent_chance = 12
serpent_max = 1
serpent_max_level = 2
serpent_star_distance = 3000
serpent_storm_envs = Rain,ThunderStorm,ThunderStorm Fall,Rain Winter,ThunderStorm Winter,Rain Sea,ThunderStorm Sea,ThunderStorm Fall Sea,Rain Winter Sea,ThunderStorm Winter Sea,Ashlands_SeaStorm
# 5. COLD, WET NIGHTS AT SEA: on a ship, Ocean biome, night, wind > night_cold_wind, not under a roof -> vanilla Wet + Cold effects (frost mead, cape, a fire, a roof protect as vanilla).
night_cold = true
night_cold_wind = 0.4

icebergs_enabled = true       # more and bigger icebergs in deep water (needs Seasons; ZalneNex 2026-10-06)
iceberg_deep_depth = 30       # metres of water: deeper than this counts as open ocean (30 m water level minus sea floor)
iceberg_count_mult = 1.0      # floes per deep zone x this (Seasons' own 10-15 per zone is the base; ZalneNex 2026-10-13: 2.0 -> 1.0, half as many)
iceberg_size_mult = 1.5       # floe footprint x this in deep water, on top of Seasons' own depth factor
iceberg_max_scale = 5         # no floe ever bigger than this scale (Seasons' own range is 1.25-2.5)

[ship_load]
# HEAVY SHIPS (ShipLoad.cs, ZalneNex 2026-10-06). Load (kg) = cargo hold + every player aboard's carried weight + installed Shipyard upgrades.
# <prefab>_normal / <prefab>_max: speed is 100% at normal, 40% at max (max_factor), the same slope on beyond max down to floor. Prefabs: Raft Karve Snekke Knarr VikingShip (Longship) Holk VikingShip_Ashlands. Other ships: no effect.
enabled = true
Raft_normal = 150
Raft_max = 910
Karve_normal = 300
Karve_max = 2560
Snekke_normal = 450
Snekke_max = 7010
Knarr_normal = 450
Knarr_max = 4870
VikingShip_normal = 600
VikingShip_max = 9320
Holk_normal = 750
Holk_max = 12380
VikingShip_Ashlands_normal = 900
VikingShip_Ashlands_max = 15350
# Balrond Shipyard 'Longship' (Trailership, 6x3 hold): Snekke-size (ZalneNex 2026-10-06).
Trailership_normal = 450
Trailership_max = 7010
# empty_bonus: speed bonus at 0 kg, fading to none at normal. max_factor: speed at max load. floor: never slower than this.
empty_bonus = 0.05
max_factor = 0.40
floor = 0.3333
# Installed Balrond Shipyard upgrades weigh a share of the ship's MAX load (each cargo upgrade = bag/barrels, crates).
armor_share = 0.15
shields_share = 0.08
tent_share = 0.08
cargo_share = 0.05
anchor_share = 0.03
# Oars upgrade: ROWING only (Slow/Back): +oars_row_speed speed and +oars_row_steer steering. oars_crew_steer (steering per
# extra player while rowing with oars) is 0 since 3.2.4: crew_steer below replaced it (set it above 0 to add it back on top).
oars_row_speed = 0.10
oars_row_steer = 0.10
oars_crew_steer = 0
oars_crew_cap = 8
# Crew (ZalneNex 2026-10-06 / 2026-10-10): every player aboard after the first, counted up to oars_crew_cap players, adds
# crew_row_speed to ROWING speed (oars or not; 2 players +8%, 8 +56%), crew_sail_speed to SAILING speed (Half/Full; on top of
# ropes) and crew_steer to steering in every mode (on top of oars / ropes). 8 players: sailing +28%, steering +28%.
crew_row_speed = 0.08
crew_sail_speed = 0.04
crew_steer = 0.04
# C20 (ZalneNex 2026-10-07): loose items on deck and carts parked on the ship count toward its load.
deck_items = true
# Ropes (Holk, Ashlands Drakkar): SAILING only (Half/Full): +speed, +steering.
ropes_sail_speed = 0.05
ropes_sail_steer = 0.05
# Strain h = (load - normal) / (max - normal): 0 up to normal, 1 at max, over 1 = overloaded.
# Damage taken (waves, upside-down, enemy hits) x (1 + damage_at_max*min(h,1) + damage_overload*(h-1 beyond 1)), never above damage_cap.
damage_at_max = 0.25
damage_overload = 0.75
damage_cap = 2.0
# Stability: angular damping cut by stability_at_max at h=1 (+stability_overload per h beyond, never more than stability_max_cut); the sail's heel lever raised by heel_at_max (+heel_overload per h beyond, never more than heel_max_rise).
stability_at_max = 0.25
stability_overload = 0.25
stability_max_cut = 0.60
heel_at_max = 0.10
heel_overload = 0.15
heel_max_rise = 0.40
# Physics tuning (leave): vanilla drag is quadratic, so the sail/rowing force is scaled by factor^speed_force_power (2) to get the speed factor; steering by factor^steer_power (1).
speed_force_power = 2
steer_power = 1

[enemy_fire]
# Enemy-only fire (ZalneNex 2026-10-06). The world keeps the Fire key OFF; only fire thrown by an ENEMY (not a player, not a
# tamed creature) spreads outside the Ashlands. enabled = false turns the whole system (and its patches' behaviour) off.
enabled = true
# Boss progress sets how far enemy fire may go. Before first_boss_key (the Elder) enemy fire cannot spread at all (direct damage
# only). first_tier = most building pieces one attack may ignite AND most building-to-building jumps once the Elder is down;
# per_boss = added for every further boss key in boss_keys that is set (Bonemass 6, Moder 8, Yagluth 10, Queen 12, Fader 14, Kall 16);
# max_budget = hard cap. Fixed when an attack's chain starts, so a boss kill mid-fire changes nothing for that fire.
first_boss_key = defeated_gdking
boss_keys = defeated_gdking,defeated_bonemass,defeated_dragon,defeated_goblinking,defeated_queen,defeated_fader,defeated_frozenking_p3
first_tier = 4
per_boss = 2
max_budget = 16
# A burning building piece spreads to a new building at most once per this many seconds (server-enforced). 0 = vanilla (no wait;
# ZalneNex 3.3.7, Halvard 2026-10-21: ""burning spread to vanilla speed"" - spread AND burn are vanilla; the boss-tier budget still caps it).
spread_seconds = 0
# Spread hops for trees / logs / grass (vanilla is 4); these do not count toward the building budget.
nature_hops = 4
# A hammer repair swing puts out enemy fires burning on the piece or within this many metres of it.
hammer_radius = 1
# Enemy-chain fire burns a building piece through in about this many seconds (vanilla's 10+10 per second kills a plank wall in
# ~10 s, which would make spread_seconds meaningless). 0 = vanilla fire damage (ZalneNex 3.3.7: vanilla, was 150).
burn_seconds = 0
# Fireproof (all fire, any source): chests / anything with a Container, and crafting stations / station extensions / smelters /
# kilns / fermenters never catch from cinders and take no fire or fire-object chop damage. They still fall if their support goes.
fireproof_storage = true
fireproof_stations = true
# Sparks (2026-10-06): enemy attacks that deal fire damage throw vanilla sparks where they land, into the chain above.
enemy_sparks = true
# Minimum fire damage in the attack for it to throw sparks.
spark_min_fire = 1
# Chance per attacker per spark_cooldown seconds (the cooldown starts on every roll, hit or miss).
# spark_chance is a fraction 0-1 (0.5 = 50%) - unlike [ocean] serpent_chance, which is a percent.
spark_chance = 0.5
spark_count = 1
spark_cooldown = 10
# A fire attack that stays on a creature (an aura) starts a fresh chain (new budget) once its chain is this old. 0 = never.
chain_timeout_seconds = 600
# Direct ignition (ZalneNex 2026-10-21, 3.3.7): a fireball from one of these attackers (prefab names, comma list; none = off) that hits a
# burnable building piece LIGHTS it - no spark roll, no cooldown, no flying cinder. The fire then follows every rule above (boss-tier
# budget, one new piece per spread_seconds, burn_seconds, hammer, fireproof). RAIN STOPS IT: a wet piece, or an unroofed one while it
# rains, is not lit (vanilla). One chain per attacker. Before the Elder nothing spreads. Add Charred_Mage / BlobLava etc. to widen it.
direct_ignite_prefabs = Surtling

[enemy_fire_all]
# Fire rules for ALL fire enemies (ZalneNex 2026-10-21, 3.3.8): the Surtling rule above (direct ignition) for every enemy whose attack
# deals fire - fireballs, fire breath, fire novas, meteors, torches and fire claws, and the fire a lava blob or Fader leaves behind.
# A fire hit on a dry burnable building piece LIGHTS it; then every [enemy_fire] rule applies (boss-tier budget, nothing before the
# Elder, vanilla spread and burn, hammer, fireproof). RAIN STOPS IT: a wet piece, or an unroofed one while it rains, is not lit.
# [enemy_fire] enabled = false switches this off too.
enabled = true
# true = every enemy (not a player, not tamed) whose hit carries at least spark_min_fire fire damage, modded creatures included.
# false = only the prefabs below (+ extra_prefabs).
all_fire_enemies = true
# The game's fire enemies, read from its attack data (used when all_fire_enemies = false).
prefabs = Surtling,Charred_Mage,DvergerMage,DvergerMageFire,FallenValkyrie,FallenWarrior,Fenring_Cultist,Goblin,GoblinDeepNorth,GoblinShaman,GoblinShaman_Hildir,GoblinShaman_Hildir_nochest,GoblinBruteBros,GoblinBruteBros_nochest,GoblinKing,Fader,Gjall,TheHive,BonemawSerpent,Skeleton_Hildir,Skeleton_Hildir_nochest,ElakingLantern,FrozenKing_p3,Aspect_Fader,Aspect_Yagluth
# More creature prefabs to add to that list (e.g. a modded fire creature). Comma list.
extra_prefabs =
# Creature prefabs that never light anything, whatever the switches above say. Comma list.
exclude_prefabs =
# Fire Aoes the game spawns with NO owner (a lava blob's death explosion, Fader's fissure and wall of fire). Comma list; none = off.
ownerless_aoe_prefabs = BlobLava_explosion,Fader_Fissure_AOE,Fader_WallOfFire_AOE,Fader_DroppedFire_AOE,aspect_Fader_Fissure_AOE,aspect_Fader_WallOfFire_AOE
# Which kinds of hit light a piece.
projectiles = true
aoes = true
melee = true
# A projectile that bursts into a fire explosion counts as a fire hit (the Charred mage's fireball carries no fire itself).
explosion_counts = true
# false = in the Ashlands (and whenever the Fire key is on) leave enemy fire to vanilla's own rules.
in_ashlands = true

[join_guard]
# Refuse players whose mod versions differ from the server's (ZalneNex 2026-10-06, ""warn + block"").
# Only mods BOTH sides have are compared; mods on one side only are ignored.
enabled = true
# Comma-separated plugin GUIDs never compared (e.g. a mod that legitimately differs). Empty = check everything.
ignore =

[comfort]
# piece = Group value. Groups: Fire Bed Banner Chair Table Carpet Display Decor Garland Lantern Leisure None,
# plus Balrond own groups by number: 1000 herbs/plants, 1001 clutter, 1002 statues, 1006 books.
BustStand_bal = Display 1
GB_Castle_Hearth = Fire 2
GB_Fire_Pit = Fire 1
GB_Stone_Fireplace = Fire 2
GB_Stone_Fireplace_2 = Fire 2
HangingJute_bal = 1001 1
HangingMedalions_bal = 1006 1
Holk = Chair 3
Snekke = Chair 2
StatueEagle_bal = 1002 1
StatueFace_bal = 1002 1
StatueOdin_bal = 1002 1
StatueRaven_bal = 1002 1
StatueThor_bal = 1002 1
StatueWolf_bal = 1002 1
StatueWood_bal = 1002 1
WeaponDecor01_bal = Display 1
bed_noble_bal = Bed 2
bookcabinet_bal = 1006 1
clutter_bookset1_bal = 1006 1
clutter_bookset2_bal = 1006 1
clutter_bookset3_bal = 1006 1
clutter_bottleset_bal = 1001 1
clutter_clothset1_bal = 1001 1
clutter_clothset2_bal = 1001 1
clutter_cupset2_bal = 1001 1
clutter_cupset_bal = 1001 1
clutter_deskknife_bal = 1001 1
clutter_ropepile_bal = 1001 1
clutter_tableset_bal = 1001 1
decor_dragon = Decor 1
dvergr_cabinet_bal = Decor 1
dvergr_cabinet_high_bal = Decor 1
dvergr_cabinet_small_bal = Decor 1
dvergr_cabinet_small_drawer_bal = Decor 1
dvergr_cabinet_small_wall_bal = Decor 1
dvergr_cabinet_wall_bal = Decor 1
dvergr_shelf_bal = Decor 1
dvergr_shelf_high_bal = Decor 1
dvergr_shelf_wall_bal = Decor 1
dvergr_shelf_wall_small_bal = Decor 1
flowergirland4m_bal = Garland 1
herb_ladder_bal = 1000 1
hook_itemstand_bal = Display 1
itemstand26_inner_bal = Display 1
itemstand26_outer_bal = Display 1
itemstand45_inner_bal = Display 1
itemstand45_outer_bal = Display 1
piece_bed03_bal = Bed 2
piece_bell_brass_bal = 1001 1
piece_bell_iron_bal = 1001 1
piece_cartographytable_small_bal = 1001 1
piece_chest_jewelbox_bal = 1006 1
piece_chicken_nest_bal = Decor 1
piece_clamChestSmall_bal = 1001 1
piece_clamChest_bal = 1001 1
piece_crystal_walltorch_bal = Lantern 2
piece_crystalchandelier_bal = Lantern 2
piece_deco_planter1x1_bal = 1000 1
piece_emberwoodchair_bal = Chair 2
piece_lantern_ceiling_bal = Lantern 1
piece_mosscrown_bal = 1000 1
piece_sofa_bal = Chair 2
piece_sofa_reverse_bal = Chair 2
piece_table_drakkar_bal = Table 2
piece_table_round_noble_bal = Table 2
piece_wisplampceiling = Lantern 1
rostrum_itemstand_bal = Display 1
scarecrow_bal = 1002 1
side_wall_decor_bal = 1001 1
stone_throne_1 = Chair 3
stone_wolf_head_floor_bal = 1002 1
stone_wolf_head_wall_bal = 1002 1
tabelcloth1_bal = 1001 1
wagon_static_bal = Decor 1
wood_shelf_wall_bal = Decor 1

[fire]
# piece = max <fuel it holds> burn <seconds each fuel lasts>
GB_Castle_Hearth = max 20 burn 5000
GB_Fire_Pit = max 10 burn 5000
GB_Stone_Fireplace = max 20 burn 5000
GB_Stone_Fireplace_2 = max 15 burn 5000
IG_BigBrazierCeilingVanilla = max 10 burn 20000
IG_Candle_Tray = max 4 burn 5000
gabro_fireplace_bal = max 10 burn 5000
piece_ashwood_echandelier_bal = max 16 burn 5000
piece_brazierstone_bal = max 5 burn 20000
piece_candlechandelier_bal = max 12 burn 5000
piece_iron_wall_torch = max 6 burn 20000
runefire_bal = max 15 burn 5000

[fuel_system]
# Always-lit lights given a real fuel system: piece = twin <vanilla fire it copies> max <capacity>
GB_Candle_Stick = twin Candle_resin max 3
GB_Hanging_Candles = twin Candle_resin max 3
GB_Hanging_Candles_2 = twin Candle_resin max 6
GB_Hanging_Lamp_1 = twin piece_walltorch max 6
GB_Hanging_Lamp_2 = twin piece_walltorch max 6
GB_Single_Candle_1 = twin Candle_resin max 3
GB_Single_Candle_2 = twin Candle_resin max 3
GB_Standing_Brazier = twin piece_brazierfloor01 max 5
GB_Standing_Candles = twin Candle_resin max 6
GB_Standing_Torch = twin piece_groundtorch max 6
GB_Wall_Torch = twin piece_walltorch max 6
IG_BigBrazierCeiling = twin piece_brazierceiling01 max 10
IG_BrazierCeiling_1 = twin piece_brazierceiling01 max 8

[light]
# piece = range <metres> [intensity <brightness>]  (brightest light; the others scale with it). Vanilla: torches 1.5, fires 2
GB_Candle_Stick = range 2
GB_Hanging_Candles = range 3
GB_Hanging_Candles_2 = range 4
GB_Hanging_Wisp_Lamp = range 10
GB_Hanging_Wisp_Lamp_2 = range 10
GB_Single_Candle_1 = range 2
GB_Single_Candle_2 = range 2
GB_Standing_Brazier = range 10
GB_Standing_Candles = range 3
GB_Standing_Torch = range 12 intensity 1.5
GB_Stone_Fireplace = range 13
GB_Stone_Fireplace_2 = range 13
GB_Surtling_Lantern = range 12 intensity 1.5
GB_Surtling_Lantern_2 = range 12 intensity 1.5
IG_BigBrazierCeiling = range 10
IG_BrazierCeiling_1 = range 10
IG_Candle_Tray = range 2
piece_ashwood_echandelier_bal = range 6 intensity 1.5
piece_brazier_green_bal = range 10
piece_brazierceiling_blue_bal = range 10
piece_brazierceiling_green_bal = range 10
piece_brazierstone_bal = range 10
piece_candlechandelier_bal = range 3 intensity 2
piece_wisplampceiling = range 10
surtling_lantern_1 = range 12 intensity 1.5
surtling_lantern_2 = range 12 intensity 1.5
surtling_lantern_3 = range 12 intensity 1.5
surtling_lantern_4 = range 12 intensity 1.5

[smoke]
# piece = none | twin <vanilla fire> [top|light]  (top = leaves above the model like a chimney; light = torch: thin, never smothers it)
# torch_puff_seconds: seconds between smoke puffs on a placed torch (vanilla fires puff every 0.5 s).
# ZalneNex 2026-10-04: torch smoke -50% -> 6 (was 3), halved again -> 12, and again -> 24.
torch_puff_seconds = 24
# fire_smoke: share of vanilla smoke every fire releases (campfire, hearth, braziers, modded fires; not torches). 1 = vanilla.
# ZalneNex 2026-10-05: ""cut fire smoke a bit"" -> 0.75 (a puff every ~0.67 s instead of 0.5 s).
fire_smoke = 0.75
# torch_sound: how loud a placed torch's fire sound is, x the game's (1 = vanilla, unchanged).
torch_sound = 1
GB_Castle_Hearth = twin hearth
GB_Fire_Pit = twin fire_pit
GB_Standing_Brazier = twin piece_brazierfloor01
GB_Standing_Torch = none
GB_Stone_Fireplace = twin hearth top
GB_Stone_Fireplace_2 = twin hearth top
GB_Wall_Torch = none
IG_BigBrazierCeiling = twin piece_brazierceiling01
IG_BigBrazierCeilingVanilla = twin piece_brazierceiling01
IG_BrazierCeiling_1 = twin piece_brazierceiling01
gabro_fireplace_bal = twin hearth top
piece_ashwood_echandelier_bal = none
piece_brazierceiling_blue_bal = twin piece_brazierceiling01
piece_candlechandelier_bal = none
piece_groundtorch = none
piece_groundtorch_blue = none
piece_groundtorch_green = none
piece_groundtorch_wood = none
piece_iron_wall_torch = none
piece_walltorch = none

[fire_wear]
# ZalneNex 3.3.8 (Halvard 2026-10-22: ""standing on the hearth in heavy armor damages the hearth""). Vanilla fire pieces (hearth, campfire)
# lose 10 health every second a character stands in their fire, whether or not it hurts the character (the game's Aoe ""damage self"";
# heavy armor cuts the 10 fire to almost nothing, so only the hearth seemed to suffer). spare = who does NOT wear a fire down:
# players = players (the fire still burns them as vanilla; creatures still wear it down) | characters = players and creatures / tames |
# vanilla = nobody (the game's rule). Runs on each player's own client. No line = players.
spare = players

[fires]
# ZalneNex 3.3.6 (2.0.4, Halvard 2026-10-16): smoke_mult = the fires in smoke_prefabs (campfire and hearth) release this share of
# the smoke puffs they release today ([smoke] fire_smoke stays as it is): 0.75 = every 4th puff that would really rise is dropped
# (and the next one waits as long as a puff takes to clear), so rooms fill and 'Smoked' builds up 25% more slowly. Other fires (iron
# fire pit, bonfire, braziers, modded hearths) keep fire_smoke only. 1 = off. No line = 0.75 / fire_pit, hearth.
smoke_mult = 0.75
smoke_prefabs = fire_pit, hearth

[warmth]
# piece = heat <m> (real fire: Rested in shelter) | warm <m> (cancels cold only) | none
# heat_zone_scale: every buildable FIRE's heat zone x this (fire pits, hearths, bonfires, braziers - not forges,
# smelters, kilns or ships) - a bed must stand inside one, and warmth / Rested reach that far. It also multiplies the
# heat sizes set below (heat 8 -> 9.2 m). 1 = the game/mod size. ZalneNex 2026-10-04: +15%.
heat_zone_scale = 1.15
GB_Hanging_Candles = none
GB_Hanging_Candles_2 = none
GB_Standing_Brazier = heat 5
GB_Standing_Torch = none
IG_BigBrazierCeiling = heat 8
IG_BigBrazierCeilingVanilla = heat 8
IG_BrazierCeiling_1 = heat 8
Knarr = warm 2
Snekke = warm 4.9
piece_ashwood_echandelier_bal = warm 0.5
piece_brazier_green_bal = heat 5
piece_brazierceiling_blue_bal = heat 8
piece_brazierceiling_green_bal = heat 8
piece_brazierstone_bal = heat 5
piece_candlechandelier_bal = warm 0.5
piece_iron_wall_torch = none
piece_wisplampceiling = none

[durability]
# item = <max> +<per upgrade level>

[name]
# Build-menu names: piece = name
ClayBeam_bal = Flint Beam
ClayCube_bal = Flint Block
ClayPole_bal = Flint Pole
ClayWall_bal = Flint Wall
ClayWall_half_bal = Flint Half Wall
ClayWall_quarter_bal = Flint Quarter Wall
Clay_arch45_bal = Flint Arch 45
clay_celling_bal = Flint Ceiling
clay_floor_2x2_bal = Flint Floor 2x2
clay_slab_wall4x4_bal = Flint Slab Wall 4x4
clay_stair_bal = Flint Stairs
clayr_arch_bal = Flint Arch
remove_terrain_mods = Reset ground (square)

[crops]
# Berry bushes in winter (ZalneNex 2026-10-13): these bushes refill in winter at winter_berry_speed (Seasons' winter is 0 for
# everything else) and at Seasons' own speed x berry_other_seasons_scale in spring / summer / fall - the year's average stays
# Seasons' 1.5. Prefab names; none / no line = Seasons' own (no refill in winter).
winter_berry_bushes = RaspberryBush, BlueberryBush, CloudberryBush, LingonberryBush
winter_berry_speed = 0.4
berry_other_seasons_scale = 0.964
# rain_growth_multiplier: while it rains (rain, light rain, storms - not snow) a healthy crop grows this many times
# faster. Counted while a player is near (the farm area loaded); rain while nobody is there does not count. 1 = off.
# ZalneNex 2026-10-05: 1.5.
rain_growth_multiplier = 1.5
# timer_in_days: PlantEverything's crop / berry-bush timers show in-game days (rounded to half a day) instead of clock
# time, so sleeping does not make them wrong. ZalneNex 2026-10-05.
timer_in_days = true
# biome_<biome>: crops (not tree saplings) grow at this speed in that biome, on top of season and rain, while the crop switch
# below is OFF; 1 = normal, 0 = never grows. Biomes: meadows blackforest swamp mountain plains mistlands ashlands deepnorth ocean. ZalneNex 2026-10-05.
biome_meadows = 1.25
biome_plains = 1.25
biome_blackforest = 1
biome_mistlands = 0.75
biome_swamp = 0.5
biome_mountain = 0
biome_ashlands = 0
biome_deepnorth = 0
# no_ashlands_crops (ZalneNex 2026-10-21, 3.3.7): field crops (carrot, onion, oat, poteitr, kale, turnip, barley, flax, their seeds, Mistlands
# crops) cannot be PLANTED in the Ashlands in either crop mode - PlantEverything 1.21.4 allows them there, and while [seasons_look_only] is ON
# the biome_ashlands = 0 speed above does not apply. Tree saplings (Mountain saplings stay) and Ashvines are not affected. false = off.
no_ashlands_crops = true
# Crop switch (ZalneNex 2026-10-14, 3.3.1): ONE rule for every planter, Tarn's and Wren's crops included. While [seasons_look_only]
# is ON (Tarn or Wren online) every crop grows at vanilla_growth_speed x base and every tree sapling at 1x - no season, biome or
# rain. While it is OFF every crop grows at season x biome x rain x off_crop_speed (saplings: season x rain). A crop's progress
# is the sum of both stretches, so nothing jumps when the switch flips. The hover shows 1x while ON; while OFF the speed relative
# to the seasons' average (Spring 1.73, Summer 1.27, Fall 0.73, Winter 0.27: average 1.0) x off_crop_speed, i.e. season x biome.
# vanilla_growth_players is retired: none (an old line with player IDs is ignored).
vanilla_growth_players = none
# vanilla_growth_speed: every crop's speed while the switch is ON (base 3333-4167 s x 0.833 = vanilla's 4000-5000 s).
vanilla_growth_speed = 0.833
# off_crop_speed (ZalneNex 2026-10-14: ""about 4 harvests in spring if no rain and no biome additions apply""): crops only, switch
# OFF only, on top of season x biome x rain. A turnip needs (3333 + 4167) / 2 = 3750 s of growth (PlantEverything
# CropGrowTimeMin / CropGrowTimeMax); one Spring = 20 days (Spring.json) x 1800 s (Seasons' day length) = 36000 s at Spring's
# 1.73 = 62280 growing seconds at x1; 4 x 3750 / 62280 = 0.2408 -> 0.241.
off_crop_speed = 0.241
# Winter (ZalneNex 2026-10-14): while the switch is OFF, crops do not grow in winter and never wither or freeze (tree saplings, berry
# bushes and other pickables keep Seasons' rules). A crop warmed by fire (Seasons' own ""Crops will survive if protected by fire""
# heat area) or under a greenhouse roof grows at winter_warm_season's Seasons multiplier instead (fall = 0.73) x biome x
# off_crop_speed. Warm time counts while a player is near (like rain); a greenhouse also counts time nobody was there.
# spring / summer / fall / winter / none (none = warmed crops do not grow either).
winter_warm_season = fall
# greenhouse_pieces: a crop whose roof (straight up from it) is made ONLY of these pieces is not roof-blocked (""No sun"") in any
# season or switch state, and counts as warmed in winter. Any other roof piece, rock or tree above it blocks it as usual.
# Prefab names, comma-separated; none = no greenhouses. ZalneNex 2026-10-14: the vanilla crystal wall and window and the glass, crystal and
# window pieces of Balrond Constructions, Odin's Kingdom, Odin Architect, Core Wood Pieces and Fine Wood Build Pieces.
greenhouse_pieces = crystal_wall_1x1, wood_window, gabro_oriel4m_bal, crystal_wall_2x2_bal, crystal_tile_floor_2x2_bal, gabro_window_glass_3m_bal, gabro_window1m_bal, gabro_window2m_bal, gabro_window_large2m_bal, gabro_window_round2m_bal, gabro_window_triangle2m_bal, blackmarble_Wall_Window_2x2_bal, stone_window_bal, wood_frame_window_bal, wood_frame_window_half_bal, wood_window2m_bal, wood_windowiron_bal, GB_Castle_Glass_Roof_26, GB_Castle_Glass_Roof_45, GB_Castle_Glass_Roof_67, GB_Glass_Door, GB_Glass_Door_OdinPlus, GB_Large_Window, GB_Large_Window_OdinPlus, GB_StoneWindow, GB_StoneWindow_OdinPlus, GB_Stone_Circle_Window, GB_Stone_RoundWall_Window, GB_Stone_RoundWall_Window_OP, GB_WoodWindow, GB_WoodWindow_OdinPlus, GB_Wood_Circle_Window, GB_Wood_RoundWall_Window, GB_Wood_RoundWall_Window_OP, rae_bigcrystal_w, rae_crystal_floorslab, piece_crystalbeam_25_thin, piece_crystalbeam_45_thin, rae_crystal_beam_long, rae_crystal_beam_short, rae_crystal_pole_long, rae_crystal_pole_short, thin_rae_crystal_beam_1, thin_rae_crystal_beam_2, thin_rae_crystal_pole_1, thin_rae_crystal_pole_2, stone_window_big, stone_window_small, wooden_window_big, wooden_window_small, bcw_corewood_window1, bcw_corewood_windowhalf, bfp_glasswindow1, BFP_GlassWindow3, bfp_window, bfp_window_half, bfp_window_quarter, rae_Ashwood_window_small, rae_Ashwood_window_big, rae_Grausten_window_small, rae_Grausten_window_big

[raid_drops]
# Creature = Item:chance, ...  - the chance (0-1) a RAID-spawned one of that creature still drops the item (""Item"" alone
# = never, ""all:chance"" = every item not listed). Wild and tamed ones drop as normal; raid creatures keep the mark
# after the raid; a fully tamed one drops as normal. The chance applies on top of the vanilla drop chance. Use a dot
# for decimals (0.1). ZalneNex 2026-10-04: everything a raid boar or neck drops (meat, leather, trophy...) drops
# 1 time in 10 - each item rolled on its own.
# ZalneNex 2026-10-11: raid boars/necks drop their meat as normal and raid boars leather scraps 1 in 2; the rest stays 1 in 10.
Boar = RawMeat:1, LeatherScraps:0.5, all:0.1
Neck = NeckTail:1, all:0.1

[raids]
# Several raids at once (ZalneNex 2026-10-15, Halvard: allow multiple raids at once, but not in the same location, so several bases
# can be raided at the same time). The raid roll is unchanged (same timer, same chance); a running raid no longer stops it. Each
# player hears of the raid at their own base (its message, weather, music, bar and monsters). Also while [seasons_look_only] is ON
# (then only the game's own raids). The raid monster cap ([raid_persist] cap_max) is shared by all raids.
# multiple_raids: false = one raid at a time (the old rule). raid_min_distance: metres between two running raids' centres - no spot
# that far from every running raid = no extra raid. max_concurrent_raids: raids running at the same time (1 = never a second one).
# A server restart keeps only one of them running (the world file holds one raid).
multiple_raids = true
raid_min_distance = 300
max_concurrent_raids = 2
# event_range_mult (ZalneNex 2026-10-21, 3.3.7): every raid's circle = its own range x this (96 m -> 120 m) - vanilla raids, Custom
# Raids' raids and the extra raids above. Inside the circle = at the raid: monsters spawn around you, message, weather, music and
# bar, and the raid's timer runs while anyone is inside. Fixed when the raid starts. 1 = the raids' own ranges.
event_range_mult = 1.25
# vanilla_when_only (ZalneNex 2026-10-22, 3.3.9): look_only_players = when the ONLY players online are [seasons_look_only] players
# (Tarn and/or Wren), a raid that starts is fully vanilla: the game's own raid pool, its own 96 m circle, vanilla raider AI, no raid
# persistence. Anyone else online (Moss too) = the full raid system at every base. A raid keeps the rules it started with. none = off.
vanilla_when_only = look_only_players

[raid_ai]
# Smarter raiders (ZalneNex 2026-10-21, 3.3.7). Only monsters a raid spawned; wild creatures are never changed.
# breach: a raider blocked by walls picks what to break within breach_radius metres (game: 10): doors and gates first (door_weight
# times as likely), then damaged pieces and wood before stone, on the side facing the player it hunts. For raiders doors and gates
# are priority targets and the not_priority pieces (name contains one of these words) are not. A raider that has stood still for
# stuck_seconds with no way to its player starts breaking in at once (game: after 15 s without an attack).
breach = true
breach_radius = 25
stuck_seconds = 4
door_weight = 4
not_priority = torch, sconce
# one_direction: all of a raid's monsters come from one side, within direction_spread degrees of it (the side is never shown). If
# that side has no room three times running, that group comes from a random side.
one_direction = true
direction_spread = 30
# faster_paths: while you stand in a raid, the paths are re-planned every path_refresh seconds (game: 10; ZalneNex 3.3.7, Halvard 2026-10-21: 4 = 2.5x as planned), so raiders react sooner to
# an opened gate or a broken wall. The cost is written to the log. path_refresh 0 = off.
faster_paths = true
path_refresh = 4

[raid_persist]
# Raid persistence (ZalneNex 2026-10-21, 3.3.7, Halvard: replace Persistent Raids in 3.3.7). Same behaviour as the Persistent Raids
# mod with the pack's settings, now inside QuanoVel. Raid monsters stay when their raid ends and are saved with the world, they
# keep hunting, a cap limits them, and a raid with nobody at it ends. Read live. Stands down by itself (logged once) while the old
# Persistent Raids mod is still installed - remove it from r2modman. A raid that started while only [seasons_look_only] players were
# online is vanilla and is not kept ([raids] vanilla_when_only). enabled: false = all of it off (raid monsters leave when their
# raid ends, as in vanilla).
enabled = true
# only_while_players_online: the rules (not the cap) only apply while a player is online.
only_while_players_online = true
# never_despawn_monsters: raid monsters do not walk away and vanish when their raid ends, and are saved with the world.
# never_despawn_bosses: the same for every boss (raid or not). never_despawn_night_monsters: raid monsters never get
# 'despawn in day'. survive_raid_end: also makes raid monsters keep hunting when chase is off.
never_despawn_monsters = true
never_despawn_bosses = true
never_despawn_night_monsters = true
survive_raid_end = false
# chase: raid monsters never stop hunting, never flee, and hunt the nearest player (game limit 200 m) even outside the raid
# circle. chase_range_mult: their sight, alert and chase ranges x this (once per monster). max_chase_distance: the chase range is
# capped at this many metres afterwards (0 = no cap; a monster whose own chase range is unlimited stays unlimited).
chase = true
chase_range_mult = 3
max_chase_distance = 200
# cap: at most cap_max raid monsters in the whole world (server). Every cap_interval minutes the ones farthest from any player
# are removed. cap_behavior: 0 = only log, 1 or 2 = remove. log_cap: log each time the cap removes monsters.
cap = true
cap_max = 100
cap_behavior = 2
cap_interval = 2
log_cap = true
# timeout_no_players: a raid with nobody in its circle for this many minutes ends. timeout_max: a raid ends after this many
# minutes in any case. 0 = that limit off. Each running raid (also a second raid at another base) is timed and ended on its own.
timeout_no_players = 25
timeout_max = 90

[path_speed]
# Path speed (Halvard 2026-10-21, 3.3.7): the old SpeedyPaths mod's effect (removed in 3.2.8), as our own tweak, with NO status icon, NO
# status text and NO HUD element - you just move a little faster. Walking, jogging and running only (not swimming, sailing, riding, or a
# dungeon interior). Client-side: each player's own movement; the dedicated server is not affected.
# Tarn and Wren (the [seasons_look_only] players, read live) keep vanilla movement. Moss gets it. enabled = false = vanilla for everyone.
enabled = true
# dirt_*: the hoe's dirt-path paint. paved_*: the paved / stone road paint. floor_*: standing on a built floor of any of the six
# materials (wood, hardwood, stone, iron, marble, grausten). Cultivated soil and untouched ground are always x1.
# *_speed multiplies jog and run speed. *_stamina multiplies the running stamina drain (below 1 = cheaper).
dirt_speed = 1.04
dirt_stamina = 0.96
paved_speed = 1.08
paved_stamina = 0.92
floor_speed = 1.08
floor_stamina = 0.92

[weapon_sets]
# Weapon sets + auto shield (Halvard 2026-10-21, 3.3.8). Two sets: the one in your hands and one on your back (drawn where vanilla
# draws hidden weapons). Hold the weapon(s) you want on your back and press Left Shift + R: that is your back set. Then TAP R to swap
# the hand set and the back set (bow on the back, sword + shield in the hands, and back); HOLD R for vanilla hide / show. Without a back
# set R is exactly vanilla. Both keys: Settings > Controls > ZalneNex. Items never move: only what is equipped changes.
# Auto shield: a one-handed weapon coming out also brings the last shield you used (not from your back set, not a broken one).
# Client-side: each player's own hands; the dedicated server is not affected.
# Tarn and Wren (the [seasons_look_only] players, read live) and the players in vanilla_players below keep vanilla R and no auto shield.
# enabled = false = no weapon sets for anyone (R vanilla); auto_shield = false = no auto shield for anyone.
enabled = true
auto_shield = true
# hold_seconds: a press of the swap key at least this long is vanilla hide / show; shorter = swap (0.15 - 2).
hold_seconds = 0.4
# pick_stows (Halvard 2026-10-21): Left Shift + R also puts the picked set on your back at once. false = it is only marked.
pick_stows = true
# shield_follows (Halvard 2026-10-21): putting the one-handed weapon away puts the shield away too; drawing the weapon brings it
# back (auto shield). Hold R hides both and brings both back (vanilla). Needs auto_shield = true. false = the shield stays (vanilla).
shield_follows = true
# vanilla_players: player IDs, comma-separated, who keep vanilla on top of the [seasons_look_only] players (a player in EITHER list
# keeps vanilla). 2441016178 = Moss (Boltvane). none or empty = nobody. Read live.
vanilla_players = 2441016178

[map_reveal]
# Map reveal (Halvard 2026-10-21, 3.3.7): the circle your map uncovers around you (vanilla: always 50 m) now follows where you stand.
# radius = height radius x ship x (1 - the cuts, capped). Client-side, each player's own map; the dedicated server is not affected.
# Inside dungeons and caves the map reveals only the sea-level base_radius (no height, ship, night or weather change).
# Tarn and Wren (the [seasons_look_only] players, read live) and the players in vanilla_players below always keep the vanilla 50 m. enabled = false = vanilla for everyone.
# vanilla_players (ZalneNex 2026-10-21, 3.3.7): player IDs, comma-separated, who keep the vanilla 50 m circle on top of the [seasons_look_only]
# players (a player in EITHER list is exempt). 2441016178 = Moss (Boltvane). none or empty = nobody. Read live.
vanilla_players = 2441016178
enabled = true
# base_radius: metres at sea level (ZoneSystem water level, Y 30) or below - the game's own circle is 50 m (ZalneNex 3.3.7, Halvard 2026-10-21: start at vanilla 50). max_radius: metres at the highest terrain in the game,
# reached in a straight line between them and flat above. Height is your own position, so standing on a tall build counts.
base_radius = 50
max_radius = 250
# vanilla_radius: the circle for Tarn, Wren, Moss (and everyone when enabled = false). 0 = the game's own (50 m).
vanilla_radius = 0
# max_height: the Y of the highest terrain in the game, where max_radius is reached. Measured 417.5 m (the minimap height cache of
# the ZalneNex world; another world 407.0 m). The game itself has no cap. ZalneNex 3.3.7 (Halvard 2026-10-21): ""250 at 400 m"".
max_height = 400
# ship_radius: while you are on a ship (standing on the deck, steering, or attached to it) the map uncovers at least this many
# metres - max(height radius, ship_radius); night and weather cuts still apply. (Halvard 2026-10-23: a ship has open horizons - like a high mountain peak)
ship_radius = 175
# The cuts add up and stop at max_cut: night_cut (EnvMan's night), weather_cut (rain, snow, fog and mist incl. the Mistlands' mist, ash
# rain), storm_cut INSTEAD of weather_cut in a storm (thunderstorm, blizzard, ash storm). A stormy night: 0.30 + 0.40 = 0.70 -> 0.60.
# Raids do not count: a sky a raid forces is ignored.
night_cut = 0.30
weather_cut = 0.30
storm_cut = 0.40
max_cut = 0.60
# ship_*: the cuts while you are on a ship, instead of the four above, so the wide sea circle closes in at night and in storms
# (Halvard 2026-10-23: ship cuts doubled). 175 m clear -> 70 at night or in rain, 35 in a storm or a stormy night (capped).
ship_night_cut = 0.60
ship_weather_cut = 0.60
ship_storm_cut = 0.80
ship_max_cut = 0.80
# weather_envs / storm_envs: environment names (comma-separated), matched with Seasons' "" Winter / Summer / Fall / Sea"" clone
# endings removed. A non-empty list REPLACES the built-in names of that class; empty or absent = the built-in names (listed in
# NOTES-337-M.md). A weather the game has that is in neither list and is not a known calm/boss scene is judged by itself: wet = bad
# weather, wet with wind >= 0.75 = storm.
weather_envs =
storm_envs =

[map_item]
# Map item (ZalneNex 3.3.8; reworked 3.3.9, Halvard 2026-10-22): each player chooses in Settings > Gameplay > Map needs the map item
# (saved on their own PC, OFF by default; chat /mapitem on|off does the same).
#   OFF: the normal map and minimap; the Map recipe is NOT offered to that player.
#   ON:  no minimap ever; the Map recipe appears. The Map is a utility item (right-click to equip; it shares the slot with Megingjord,
#        ExtraSlots' extra utility slots take it too). Only while it is EQUIPPED: M opens the big map, travelling fills the map in, the
#        cartography table reads / writes, and boss stones / Vegvisirs add their pins. Not equipped: none of these.
# The item exists on the server and every client. enabled = false: the normal map for everyone and no recipe; Maps already made stay.
enabled = true
# craftable: the recipe on/off for everyone (a player whose switch is OFF never sees it anyway).
craftable = true
# The recipe: station (the station's name token), its level, and the cost as Item:amount, comma-separated (prefab names).
station = $piece_workbench
station_level = 1
cost = DeerHide:2,Resin:2
# weight: of one Map (it does not stack).
weight = 0.5
# base_item: the vanilla item whose ground model the Map copies (ZalneNex 2026-10-22: JuteRed = the folded cloth; its texture is
# recoloured to linen on each player's PC). Read once at game start.
base_item = JuteRed
# keep_on_death: true = a Map stays in your inventory when you die instead of going into the tombstone. false = like any other item.
keep_on_death = false

[portals]
# Portals (ZalneNex 3.3.9, Halvard 2026-10-22): these rare late-game items cannot go through a portal, for EVERYONE (Tarn and Wren too):
# the core that unlocks each late biome's stations and the boss-summon chain - they travel by ship or cart. Vanilla's own blocks (ore,
# bars, scrap, ...) are unchanged. Everything else, including every bulk material, creature drop, gem, boss drop and boss trophy, stays
# portable. THE STONE PORTAL (Ashlands) STILL TAKES EVERYTHING, ours included, exactly as in vanilla. The text shown to the player is the
# game's own ""you can't teleport with these items"" (it does not name the item); the item's tooltip says it can't be teleported.
# block_items: prefab names, comma-separated. Applied on the server and every client; the server's list wins when you join.
# An empty value (block_items = ) means no extra blocks; a missing line means the default below.
block_items = BlackCore,DvergrKeyFragment,DvergrKey,MoltenCore,BellFragment,Bell,FrostCore,HatefulBlood
# unblock_items: names taken OUT of block_items again (a quick way to allow one item without retyping the list). Default empty.
# Listing a vanilla-blocked item here does NOT free it - vanilla's blocks stay.
unblock_items =

[ship_zoom]
# Ship camera zoom by ship size (ZalneNex 3.4.1, Halvard 2026-10-23): on a bigger ship the camera can zoom out further, for EVERYONE
# (Tarn and Wren too - camera feel only). Each size step adds step_percent % of the zoom limit you have there today (the driver's ship
# limit; a seated passenger's or someone on deck's own limit); the base_ship is step 0. The size comes from each ship's hull length, so
# every ship is covered, Balrond Shipyard's too: Raft -1 step (-10%), Karve 0, Longship +1 (+10%), Drakkar +2 (+20%), bigger ships +1
# per further step. Never shrinks anyone's on-foot zoom. Each machine uses this for its own camera; the server's values win when you join.
enabled = true
step_percent = 10
# base_ship: the ship prefab that is step 0 (its zoom stays as today).
base_ship = Karve
# overrides: Prefab:step, comma-separated, to set a ship's step by hand (relative to base_ship), e.g. Holk:3. Default empty.
overrides =

[planbuild]
# PlanBuild blueprints (Halvard 2026-10-21): materials are required for everyone, admins too. true = placing a blueprint in
# Direct (free) mode is refused for every player, admins included (PlanBuild alone always lets admins build free); Planned
# placement - plan pieces you fill with materials - is unchanged. false = PlanBuild's own rule (admins free).
no_free_build = true
# Costs (ZalneNex 3.3.8, Halvard 2026-10-22: ""not easy to craft"" - Black Forest tier). PlanBuild hard-codes its own (Plan Hammer
# Wood 1, Blueprint Rune Stone 1, Plan Crystal Greydwarf eye 1, Plan Totem Wood 1 + Greydwarf eye 1, world Blueprint Runes Stone 5);
# these replace them on the server and every client. costs = false puts PlanBuild's own back.
# <thing>_station = the station's name token ($piece_workbench, $piece_forge, or none); <thing>_level = the station level an ITEM
# needs (pieces only need the station nearby); <thing>_cost = Item:amount, comma-separated (prefab names). An unknown item or
# station keeps PlanBuild's own cost for that one thing and logs a warning.
costs = true
hammer_station = $piece_forge
hammer_level = 1
hammer_cost = Bronze:2,FineWood:5,GreydwarfEye:5
rune_station = $piece_forge
rune_level = 1
rune_cost = Bronze:2,SurtlingCore:2,GreydwarfEye:5
crystal_station = $piece_workbench
crystal_level = 3
crystal_cost = GreydwarfEye:6,SurtlingCore:1
# Pieces built with the real hammer (refunded when removed). world_rune = both world Blueprint Runes (standing stone + rune stack).
totem_station = $piece_workbench
totem_cost = FineWood:10,Bronze:2,SurtlingCore:1,GreydwarfEye:5
world_rune_station = $piece_workbench
world_rune_cost = Stone:10,GreydwarfEye:5,SurtlingCore:1
# mirror_hammer (3.3.8): the plan hammer's menu = the real hammer's - the same pieces (only what you have unlocked, plus every
# ZalneNex menu rule: hidden_pieces, unlock_after), in the same Categories, in the same order. false = PlanBuild's own menu (plans of
# every tool's pieces, shown once you know their materials, categories frozen at game start).
mirror_hammer = true
# blueprint_locked (3.3.8, Halvard 2026-10-22): skip = a blueprint places plans only for pieces you have unlocked - exactly what
# the real hammer shows you (incl. hidden_pieces / unlock_after); the rest are not placed and a message says how many and why.
# No admin bypass. place = PlanBuild's own behaviour (every piece in the blueprint, unlocked or not).
blueprint_locked = skip

[hammer_merge]
# Odin's sets on the vanilla hammer (ZalneNex 3.3.9, Halvard 2026-10-22, NEXT-PATCH item 36) - replaces the HammerTime mod with
# the same result. Odin Architect's pieces (the Odin hammer) and Odin's Kingdom's pieces (the Castle Kit) move onto the vanilla
# hammer, and Odin's Food Barrels' own Food Barrels tab is folded into Furniture - the tabs HammerTime gave them. Client menu data;
# the server's file decides. enabled = false puts every piece back on its own tool and in its own tab.
enabled = true
# hide_recipes: the Odin hammer and the Castle Kit can no longer be crafted (ones already made stay, with an empty menu).
hide_recipes = true
# One row per mod: <its piece table> | <its tab> > <hammer tab>, ... Hammer tabs: Misc, Crafting, BuildingWorkbench,
# BuildingStonecutter, Furniture (any other name makes a new tab). A piece whose tab has no row keeps that tab on the hammer. On
# the vanilla hammer itself (food_barrels) only the listed tabs change. An empty value = leave that mod alone.
odin_architect = _HammerPieceTable2 | Misc > Crafting, Pieces > BuildingWorkbench, Doors > BuildingWorkbench, Decors > Furniture, Big > BuildingWorkbench, Dvergr > BuildingStonecutter
odins_kingdom = _GBCastleKit | Furniture > Furniture, Deco > Furniture, Stone Building > BuildingStonecutter, Wood Building > BuildingWorkbench, Lights and Storage > Furniture, Crafting > Crafting
food_barrels = _HammerPieceTable | Food Barrels > Furniture
# order: whose pieces are added to the end of the hammer first (players see this order inside every tab).
order = odins_kingdom, odin_architect, food_barrels

[mod_settings]
# Other mods' settings that the server owns (Mod Settings, ModSettings.cs). One per line:
#   <plugin GUID> | <section> | <key> = <value>
# These mods/keys do not sync themselves (audit 2026-10-02). Change them HERE on the server and restart. Saved into each
# player's own config; keys a mod reads only at game start (Kingdom ale/keg, food barrel lists, quiver, arrow list,
# raid cleanup interval) take effect from the player's next launch, and on the server after a SECOND restart. Only the
# mods on Mod Settings' allow-list can be set. A value cannot contain '#'.
ishid4.mods.betterarchery | Arrow Improvements | Enable Arrow Improvements = true
ishid4.mods.betterarchery | Arrow Improvements | Set Arrow Velocity = 70
ishid4.mods.betterarchery | Arrow Improvements | Set Arrow Gravity = 15
ishid4.mods.betterarchery | Arrow Improvements | Set Arrow Accuracy = 0
ishid4.mods.betterarchery | Other | Enable Bow Draw Movement Speed Reduction = false
ishid4.mods.betterarchery | Other | Enable Crouch Bow Draw = false
ishid4.mods.betterarchery | Other | Enable Crafting Wooden Arrow Everywhere = true
ishid4.mods.betterarchery | Other | Enable Welcome Message = false
ishid4.mods.betterarchery | Quiver | Enable Quiver = false
ishid4.mods.betterarchery | Retrievable Arrows | Enable Retrievable Arrows = true
ishid4.mods.betterarchery | Retrievable Arrows | Arrow Disappear Time = 60
ishid4.mods.betterarchery | Retrievable Arrows | Arrow Disappear On Hit = false
ishid4.mods.betterarchery | Retrievable Arrows | Arrow Auto Pickup = false
ishid4.mods.betterarchery | Retrievable Arrows | Arrow Retrieve List = ArrowWood=0.2;ArrowFlint=0.3;ArrowBronze=0.5;ArrowIron=0.7;ArrowObsidian=0.7;ArrowNeedle=0.1;ArrowFire=0;ArrowPoison=0.7>ArrowObsidian;ArrowSilver=0.5;ArrowFrost=0.7>ArrowObsidian;ArrowCarapace=0.7;ArrowCharred=0.7;BoltBone=0.3;BoltIron=0.5;BoltBlackmetal=0.7;BoltCarapace=0.7;BoltCharred=0.7
odinplus.plugins.odinskingdom | Kingdom Ale | Time to Live = 120
odinplus.plugins.odinskingdom | Kingdom Ale | HealthIncrease = 0
odinplus.plugins.odinskingdom | Kingdom Ale | StaminaIncrease = 0
odinplus.plugins.odinskingdom | Kingdom Ale | HealthOverTime = 0
odinplus.plugins.odinskingdom | Kingdom Ale | HealthOverTimeDuration = 0
odinplus.plugins.odinskingdom | Kingdom Ale | Category = zalnenex_drunk
odinplus.plugins.odinskingdom | Kingdom Ale | StackSize = 20
odinplus.plugins.odinskingdom | Kingdom Ale Keg | FermentationDuration = 1200
odinplus.plugins.odinskingdom | Kingdom Ale Keg | ProducedItems = 4
gravebear.odinsfoodbarrels | OdinsMeatFreezer | Allowed Items = RawMeat,DeerMeat,NeckTail,BjornMeat,SerpentMeat,WolfMeat,LoxMeat,ChickenMeat,HareMeat,BugMeat,AsksvinMeat,VoltureMeat,BoneMawSerpentMeat,MooseMeat,SealBlubber
gravebear.odinsfoodbarrels | OdinsSeedBag | Allowed Items = CarrotSeeds,TurnipSeeds,OnionSeeds,Barley,Flax,KaleSeeds,OatSeeds,PoteitrSeeds,MushroomMagecap,MushroomJotunPuffs,BeechSeeds,BirchSeeds,Acorn,AncientSeed,FirCone,PineCone,FirConeFrost,VineberrySeeds,VineGreenSeeds
balrond.astafaraios.BalrondShipyard | 1 - General | Allow Ships To Be Destroyed Using Hammer = true
shudnal.ExtraSlots | Panels - Ammo slots | Allow throwables = true
ZenDragon.Zen.ModLib | BugFix | Fix Fuel Leak = false
ZenDragon.Zen.ModLib | BugFix | Apply Player Key = false
ZenDragon.ZenUI | Camera | LOD Bias = 0
ZenDragon.ZenUI | General | Show Ship Sail Indicator = true
ZenDragon.ZenUI | Notifications | Show Biome Notification = Discovery
ZenDragon.ZenUI | Inventory | Enable Take Stacks = false
ZenDragon.ZenUI | Inventory | Stacking - Combine Existing = false
ZenDragon.ZenUI | Inventory | Stacking - Exclude Hotbar = false
ZenDragon.ZenUI | Inventory | Stacking - Exclude Equipable = false
ZenDragon.ZenUI | Inventory Equip | Assigned Gear Slots = false
goldenrevolver.quick_stack_store | 2.1 - Quick Stacking | QuickStackIncludesHotkeyBar = false
goldenrevolver.quick_stack_store | 2.2 - Quick Restocking | RestockIncludesHotkeyBar = true
goldenrevolver.quick_stack_store | 3 - Store and Take All | StoreAllIncludesHotkeyBar = false
goldenrevolver.quick_stack_store | 4 - Sorting | SortIncludesHotkeyBar = false
goldenrevolver.quick_stack_store | 5 - Trashing | TrashingCanAffectHotkeyBar = false
goldenrevolver.quick_stack_store | 0 - General | OverrideHotkeyBarBehavior = UseIndividualConfigOptions
ZenDragon.ZenUI | General | Enable Ammo Count = false
ZenDragon.ZenUI | Camera | First Person Camera = Disabled
ZenDragon.Zen.ModLib | Input | Alternate Interact Key = None
ZenDragon.Zen.ModLib | Input | Alternate Interact Use Shift+E = true
ZenDragon.ZenUI | Tooltips | Display Style = Detailed
ZenDragon.ZenUI | Crafting Panel | Show Any Known Station = false
ZenDragon.Zen.ModLib | Console | Allow Console = true
ZenDragon.Zen.ModLib | BugFix | Fix Wolf Eat Meats = 
Searica.Valheim.TerrainTools | 4 - Shovel | Shovel = false

[support_loss]
# Structural support (ZalneNex 2026-10-09, FIX-PLAN E25): how much support a building piece loses per metre to the piece
# holding it up.  Material = vertical_loss V horizontal_loss H   vertical = stacking up, horizontal = sticking out sideways,
# angled pieces blend the two. Lower = reaches further. Max and min support stay the game's own (build-mode colours unchanged).
# Only values at or below the game's own are accepted - nothing can be made weaker; a higher or bad value is skipped and that
# material keeps the game's value. OPT-IN: a file without these lines (or an empty header) = the game's own support for everyone.
# Tuned on 4 m pieces (counts = 4 m pieces in a straight line beyond the one on the ground; support_math.py simulates the
# game's loop): wood, fine wood and core wood (HardWood) hold two more 4 m pieces up and reach two more out; every other
# material holds one more 4 m piece up, and iron and timberwood reach one more out. Stone, black marble (Marble), grausten
# (Ashstone), ancient and ice keep the game's own horizontal_loss (written out exactly - no change sideways). Each changed
# value is the gentlest one that gives the extra 4 m pieces, so 2 m and 1 m pieces gain as little as possible.
# WARNING: going back to the game's values later can drop builds that rely on the extra reach.
Wood = vertical_loss 0.0891 horizontal_loss 0.1293   # game 0.125 / 0.2. 4 m pieces: up 3 -> 5, out 1 -> 3; 2 m: up 7 -> 11, out 4 -> 7
FineWood = vertical_loss 0.0891 horizontal_loss 0.1293   # game 0.125 / 0.2. 4 m pieces: up 3 -> 5, out 1 -> 3; 2 m: up 7 -> 11, out 4 -> 7 (the pieces in [support_fine_wood]; game values = Wood)
HardWood = vertical_loss 0.0758 horizontal_loss 0.1166   # game 0.1 / 0.1667. 4 m pieces: up 5 -> 7, out 2 -> 4; 2 m: up 11 -> 15, out 6 -> 9
Stone = vertical_loss 0.1056 horizontal_loss 1   # game 0.125 / 1. 4 m pieces: up 3 -> 4, out 0 (game value); 2 m: up 7 -> 9, out 0 -> 0
Iron = vertical_loss 0.0729 horizontal_loss 0.0729   # game 0.0769 / 0.0769. 4 m pieces: up 11 -> 12, out 11 -> 12; 2 m: up 24 -> 25, out 24 -> 25
Marble = vertical_loss 0.1187 horizontal_loss 0.5   # game 0.125 / 0.5. 4 m pieces: up 3 -> 4, out 0 (game value); 2 m: up 8 -> 9, out 0 -> 0
Ashstone = vertical_loss 0.0949 horizontal_loss 0.33333333   # game 0.1 / 0.3333. 4 m pieces: up 5 -> 6, out 0 (game value); 2 m: up 12 -> 13, out 2 -> 2
Ancient = vertical_loss 0.0627 horizontal_loss 0.25   # game 0.0667 / 0.25. 4 m pieces: up 12 -> 13, out 0 (game value); 2 m: up 25 -> 27, out 5 -> 5
Ice = vertical_loss 0.1056 horizontal_loss 0.33333333   # game 0.125 / 0.3333. 4 m pieces: up 3 -> 4, out 0 (game value); 2 m: up 7 -> 9, out 1 -> 1
Timberwood = vertical_loss 0.0754 horizontal_loss 0.1874   # game 0.0769 / 0.2. 4 m pieces: up 7 -> 8, out 1 -> 2; 2 m: up 17 -> 17, out 5 -> 5

[support_fine_wood]
# FineWood Build Pieces: its wood pieces use the FineWood line in [support_loss] instead of Wood. One prefab per line.
# Its stone roofs are core wood (HardWood) and its stone light post is Stone, so they are not listed.
BFP_FenceGate
BFP_FencePillar1
BFP_FencePillar2
BFP_FencePillar3
BFP_FencePillar4
BFP_FenceTile1
BFP_FenceTile2
BFP_FenceTile3
BFP_FenceTile4
BFP_FineWoodArch
BFP_FineWoodBeam1x1
BFP_FineWoodBeam26
BFP_FineWoodBeam2x2
BFP_FineWoodBeam45
BFP_FineWoodDecoWall
BFP_FineWoodDoor
BFP_FineWoodDragon
BFP_FineWoodFloor1x1
BFP_FineWoodFloor2x2
BFP_FineWoodGate
BFP_FineWoodHalfWall
BFP_FineWoodLedge
BFP_FineWoodPole1x1
BFP_FineWoodPole2x2
BFP_FineWoodQuarterWall
BFP_FineWoodRaven
BFP_FineWoodRoof26
BFP_FineWoodRoof45
BFP_FineWoodRoofCross26
BFP_FineWoodRoofCross45
BFP_FineWoodRoofICorner26
BFP_FineWoodRoofICorner45
BFP_FineWoodRoofOCorner26
BFP_FineWoodRoofOCorner45
BFP_FineWoodRoofTop26
BFP_FineWoodRoofTop45
BFP_FineWoodStair
BFP_FineWoodStepLadder
BFP_FineWoodWall
BFP_FineWoodWallRoof26
BFP_FineWoodWallRoof26_UpsideDown
BFP_FineWoodWallRoof45
BFP_FineWoodWallRoof45_UpsideDown
BFP_FineWoodWindowShutter
BFP_FineWoodWolf
BFP_GlassWindow1
BFP_GlassWindow3
BFP_HeavyGate
BFP_HorizontalDecoWall
BFP_StepLadder1
BFP_StepLadder2
BFP_ThatchHalfWall
BFP_ThatchQuarterWall
BFP_ThatchWall
BFP_ThatchWindow
BFP_ThatchWindow_Half
BFP_ThatchWindow_Quarter
BFP_TrapDoor
BFP_Window
BFP_Window_Half
BFP_Window_Quarter

[fishnet]
# Balrond Shipyard's Fishnet Trap (ZalneNex 2026-10-13). Balrond's own: 1 fish per bait every 120 s, holds 50, and when someone
# comes back it catches up on up to 1 hour of the time nobody was near. 0 / no line = Balrond's value.
# sec_per_fish: real seconds per fish while bait is in it. max_fish: fish it holds before it stops.
# catch_up: false = it only fishes while someone is near (no catch-up for the time away).
# banned_fish: fish prefabs that never come out (a basic fish from the bait's list instead). Fish3 = Tuna, Fish8 = Coral cod (ocean).
sec_per_fish = 600
max_fish = 10
catch_up = false
banned_fish = Fish3, Fish8

[lightkeeper]
# Balrond's Lightkeeper (ZalneNex 2026-10-13): a fire that burns Wood also takes these woods from the keeper's chests, after plain
# Wood runs out, 1 piece = 1 Wood. Item prefab names, in the order they are used. none / no line = plain Wood only (Balrond's own).
wood_substitutes = FineWood, RoundLog, ElderBark, YggdrasilWood, Blackwood
# wood_fuel_values (ZalneNex 2.0.4, Halvard 2026-10-16): fuel units ONE piece is worth when the Lightkeeper feeds a Wood fire (only the
# Lightkeeper; your own refuels stay 1 piece = 1). Better woods are taken less often: 2 Blackwood (Ashwood) refuel 4.5 units. The
# keeper keeps the leftover fraction (under 1 unit) for its next refuel, saved with the keeper, and a fire never gets more than the
# game's refuel. none = every wood 1 (the 1:1 rule above). No line = this table.
wood_fuel_values = FineWood 0.75, Wood 1, RoundLog 1.5, ElderBark 1.75, YggdrasilWood 2, Blackwood 2.25
# tar_torch_fuel (ZalneNex 2.0.4, Halvard 2026-10-16: ""2x resin, in all the torches and sconces in the game, as an option""): every
# light that burns Resin (standing torches, sconces, braziers - the game's and the mods') also takes Tar: by hand (Use key when you
# have no Resin - Resin is used first - or use the Tar on it) and from the Lightkeeper's chest (Resin first, then Tar). One Tar =
# tar_fuel_value Resin (never past the light's maximum). false = Resin only. No line = true / 2.
tar_torch_fuel = true
tar_fuel_value = 2
# cover_all_fires (ZalneNex 2026-10-14): the Lightkeeper also fuels fires that other mods add after Balrond looks for fires (those
# stayed at Fuel 0). false = only the fires Balrond finds itself. No line = true.
cover_all_fires = true
# no_area_stack (ZalneNex 2026-10-16): Quick Stack's area quick stack (P) and restock (K) never put items into or take them out of a
# Lightkeeper; opening it and stacking / taking by hand still works. false = Quick Stack's own rules. No line = true.
no_area_stack = true
# keep_open_ownership (ZalneNex 2.0.2, Halvard 2026-10-16: the Lightkeeper's panel vanished when clicked): Balrond's fuel service never
# takes the Lightkeeper from the player (or machine) that owns it - it used to grab it every 2 s on the server / another player's PC, and
# the open panel closed. Fuelling then runs on the owner's machine; a Lightkeeper nobody owns is still claimed. false = Balrond's
# own rule. No line = true.
keep_open_ownership = true

[seasons_look_only]
# ZalneNex 2026-10-13: while any of these player IDs is online, Seasons is looks only for everyone: its gameplay returns to the
# game's values, crops do not perish, and the sea does not freeze or place floes. It is also the [crops] crop switch (3.3.1). Snow, colours, environments and night length stay.
# 1723951585 = Tarn; -357758456 = Wren. none / no line = off.
players = 1723951585, -357758456
# keep_breeding_seasons (Halvard 2026-10-16: ""keep the seasonal rhythm""): Seasons' livestock breeding multiplier (spring x1.5,
# summer x1.25, fall x0.75, winter x0.5 - pregnancy chance and length, partner range, the cap's count radius) stays live while the
# switch is ON. false = the game's own breeding while it is ON. No line = true.
keep_breeding_seasons = true

[pickables]
# ZalneNex 2026-10-16 (Halvard: ""sticks just don't respawn, even in the wilds""; flint the same): these pickables never respawn once
# picked, in the wilds too (picked = gone; new, never-visited areas still have theirs once). Prefab names, comma-separated.
# none / empty = PlantEverything's and the game's own respawn timers. No line = Pickable_Branch, Pickable_Flint.
no_respawn = Pickable_Branch, Pickable_Flint
# ZalneNex 2026-10-16 (2.0.3, Halvard: ""Make mushrooms, like the bushes, get destroyed by damage, or when the ground gets moved from
# beneath them""): destroy_small_pickables = the pickables in small_pickables die like berry bushes - any damage (weapons, tools, fire,
# creatures, AoE) destroys them, and so does the ground under them moving more than 5 cm (dig, raise, level, smooth, craters; paint
# such as cultivating does not). They drop NOTHING that way; picking by hand is unchanged. Berry bushes keep the game's own rules.
# No line = true. small_pickables = prefab names, comma-separated (no line = every mushroom, smoke puff, thistle and dandelion).
destroy_small_pickables = true
small_pickables = Pickable_Mushroom, Pickable_Mushroom_yellow, Pickable_Mushroom_blue, Pickable_Mushroom_JotunPuffs, Pickable_Mushroom_Magecap, Pickable_SmokePuff, Pickable_Thistle, Pickable_Dandelion
# ZalneNex 3.3.6 (2.0.4, Halvard 2026-10-16: the floaters pre-date 3.3.5): remove_floating = when the area loads, a small_pickables one
# whose base is more than floating_limit metres above or below the surface under it (the terrain, or a solid piece - floors and
# planters count) is removed by its owner, no drop. Natural ones placed with a world-generation ground offset are left alone.
# No line = true / 0.1.
remove_floating = true
floating_limit = 0.1

[pieces]
# ZalneNex 2026-10-16: ladder_6m = the ""Wood Ladder 6m"" (ladder_wood_6m_dh) on the build menu right after Balrond's Wood Ladder 4m:
# 2.0.2: the 4 m's rungs at the same spacing (8 rungs), climbs 5 m and sticks up 0.87 m above the upper floor; E at its top climbs
# down. Health 600, cost = the 4 m's x1.75 rounded up (Wood 7). It is always registered (placed ones stay); false = not on the
# build menu. No line = true.
ladder_6m = true
# ZalneNex 2026-10-16 (2.0.2): doors_category = every piece with a door in it (doors, gates, fence gates, iron gates, trapdoors,
# hatches, from every mod) is also listed under Doors and Windows in the build menu's Categories tab; it stays in its other
# categories too. false = each mod's own categories only. No line = true.
doors_category = true
# ZalneNex 2026-10-16 (2.0.2): heavy_gate_wood = the Heavy Wood Gate (BFP_HeavyGate_wood_dh) right after FineWood's Heavy Gate on the
# build menu: the same 2 x 4 m gate with the game's regular-wood planks (the vanilla Darkwood Gate's), its frame in the regular-wood
# colour and FineWood's bronze fittings. Regular-wood tier: health 1000 (= vanilla Darkwood Gate; the FineWood one is 1150), Wood
# support, cost = the FineWood gate's with FineWood / RoundLog as Wood (Wood 16, Bronze 6, BronzeNails 10). It is always registered
# (placed ones stay); false = not on the build menu. No line = true.
heavy_gate_wood = true
# ZalneNex 2026-10-16 (2.0.3): fence_sizes = more sizes of Balrond's Plot Fence (the low fence round crop fields; its 2 m gate is the
# one whose hover says Wood Door). Balrond has the 1 m and 3 m fence and the 2 m gate; this adds Plot Fence 2m (wood_plot_2m_dh,
# right after the 1 m) and Plot Fence Gate 3m (wood_plot_gate_3m_dh, right after the gate). The same model rebuilt to length (posts
# and rail thickness kept). The whole family is balanced by the metre against the game's Wood Fence (2 m, Wood 1, health 200): Wood
# 0.5 and health 100 per metre, rounded up - 2m Wood 1, health 200 (Balrond's own three through [cost] / [health]). They are always
# registered (placed ones stay); false = not on the build menu. No line = true.
fence_sizes = true
# ZalneNex 2026-10-16 (2.0.4): fence_gates_vanilla = the plot fence gates at the game's own fence gate's rate (wood_fence_gate, 2 m:
# Wood 4, health 400) = Wood 2 and health 200 per metre + 1 BronzeNails per metre, rounded up: Gate 3m (wood_plot_gate_3m_dh) Wood 6
# + BronzeNails 3, health 600 (Balrond's 2 m gate: Wood 4 + BronzeNails 2, health 400 through its [cost] / [health] lines). false =
# our 3 m gate on the fence rate (Wood 2 + BronzeNails 3, health 300). No line = true.
fence_gates_vanilla = true
# ZalneNex 2026-10-16 (2.0.3): grand_gates = the Grand FineWood Gate (BFP_HeavyGate_grand_dh) right after FineWood's Heavy Gate and the
# Grand Wood Gate (BFP_HeavyGate_wood_grand_dh) right after the Heavy Wood Gate: each the same gate x1.5 (3 m wide, 6 m tall; 2.0.4:
# x1.25 deep, header boards at wall-board size and wall thickness, snap points every 2 m on the wall grid - gates placed on the old
# 3 m snap must be re-placed; the wood one keeps the regular-wood look), in Doors and Windows. Cost and health = the original's x2.25, rounded up:
# Grand FineWood Gate FineWood 27, RoundLog 9, Bronze 14, BronzeNails 23, health 2588; Grand Wood Gate Wood 36, Bronze 14,
# BronzeNails 23, health 2250. They are always registered (placed ones stay); false = not on the build menu. No line = true.
grand_gates = true
# ZalneNex 2026-10-16 (2.0.3): beam_67 = the Wood Beam 67° 1m (wood_beam_67_dh; 2.0.4: renamed from ""Wood Beam 67° (2 m)"" - beams are
# named by their run, like the game's) right after the 45 1m beam: vanilla's 67 beam (2:1 slope, 63.4 deg, 2 m across and 4 m up) at
# half size - 1 m across, 2 m up, 2.24 m long, with the 26 / 45 beams' cross-section. Cost / health like the game's 26 beam of the same
# length: Wood 2, health 400. It is always registered (placed ones stay); false = not on the build menu. No line = true.
beam_67 = true
# ZalneNex 2026-10-16 (2.0.4): beams_1m = the Wood Beam 26° 1m (wood_beam_26_1m_dh, right after the game's 26 beam; 1 m across, 0.5 m up)
# and the Wood Beam 45° 1m (wood_beam_45_1m_dh, right after the game's 45 beam; 1 m across, 1 m up): the game's 26 / 45 beams at half
# size, same cross-section, Wood 1, health 200 each (half a game beam). The 4 m-across 26 / 45 beams already exist in OdinArchitect
# (""Extra sized Wooden Beam - 26 / - 45""). Always registered (placed ones stay); false = not on the build menu. No line = true.
beams_1m = true
# ZalneNex 3.3.6 (2.0.4, Halvard 2026-10-16): architecture_tab = every piece ZalneNex Architecture adds (octagon roofs, longhouse and
# arch pieces, Wood Ladder 6m, Heavy Wood Gate, Grand FineWood / Wood Gates, Plot Fence 2m, Plot Fence Gate 3m, Wood Beams 26 / 45 /
# 67 deg 1m) sits in ONE hammer tab, ""ZalneNex Architecture"", and in no other build-menu category (the gates also stay in Doors and
# Windows). It replaces the Arch / Octagon / Longhouse tabs and the spots next to the originals. false = the old places. No line = true.
architecture_tab = true

[armorstand]
# Armor stand swaps (Y / the panel's Use/equip; Runic Display Stands), ZalneNex 2026-10-16.
# cape_always_swaps: your worn cape goes onto the stand with the rest of the set even when the stand has no cape (Runic's own rule
# leaves it on you). Stands without a cape slot are left alone. false = Runic's rule. No line = true.
cape_always_swaps = true
# finish_queue_on_swap: a new swap while the last swap's pieces are still being put on (or were left in the bag by running) puts
# those on at once and swaps the whole set, instead of ""Finish equipping first"". false = the old refusal. No line = true.
finish_queue_on_swap = true
# multi_item_fix (ZalneNex 2026-10-21, 3.3.7): with a stand's window open, a 2nd / 3rd piece no longer fails with Runic's 'The stand changed
# or access was lost. Reopen it and try again.' (the save rounds a worn piece's durability; Runic then thought the stand had changed).
# false = Runic's own behaviour. No line = true.
multi_item_fix = true
";
    }
}
