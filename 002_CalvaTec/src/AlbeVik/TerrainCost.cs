/*
 * Prices the terrain tools from the [terrain_cost] balance section. Sync rebuilds a table from
 * prefab names to Rule whenever Balance.Current is a new object. AmountFor combines a piece's Rule
 * with the brush radius, the ghost's depth and the dig factor to get an item count, and Price
 * writes that count into Piece.m_resources, keeping the original array so it can be put back. The
 * Harmony patches below reprice every placement frame and again just before TryPlacePiece. They
 * scale build stamina only while Placing is set, turn place durability into wear by radius, and
 * rewrite the missing-requirement message for restore tools.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using PrireTo;
using UnityEngine;

namespace AlbeVik
{
    // The [terrain_cost] rules: hoe and cultivator ground tools cost material by the brush radius
    // really applied, Lower ground scales its stamina, the tools wear by radius, Reset / Restore
    // ground cost restore_item by square size, and Level ground trades stone.
    internal static class TerrainCost
    {
        /// <summary>
        /// Section name for every BalanceExtra lookup in this class, so all keys read here sit in
        /// that one section.
        /// </summary>
        private const string S = "terrain_cost";

        // One material rule: the item, its rate by radius or by area, and its limits.
        internal sealed class Rule
        {
            /// <summary>
            /// Set only by the free rule; both Amount and AmountFor return 0 for it, and Price then
            /// clears the requirements so nothing is charged.
            /// </summary>
            internal bool Free;
            internal string ItemName;
            /// <summary>
            /// When PerM2 is above zero it wins and the cost grows with the square of the radius;
            /// otherwise PerMetre times the radius is used.
            /// </summary>
            internal float PerMetre, PerM2;
            /// <summary>
            /// Bounds applied after rounding; Sync fills them from float settings, so the int cast
            /// truncates (a 2.9 setting becomes 2).
            /// </summary>
            internal int Min, Max;
            internal bool RoundHalf;      // the stone rule rounds, the others round up
            internal float Deep;          // extra per metre the ground is already below its own height
            internal bool DigFactor;      // Lower ground: scaled by this dig's depth against the default

            /// <summary>
            /// Example with the default dig rule: r = 3 gives 0.25 * 9 = 2.25, dig factor 1, depth
            /// 2 adds 0.1 * 2 for 2.25 * 1.2 = 2.7, which rounds up to 3 and stays within 1..60.
            /// With the stone rule and r = 2, 0.45 * 4 = 1.8 rounds to 2. Negative depth is treated
            /// as 0.
            /// </summary>
            internal int Amount(float r, float depth, float dig)
            {
                if (Free) return 0;
                float raw = (PerM2 > 0f ? PerM2 * r * r : PerMetre * r) * dig * (1f + Deep * Mathf.Max(0f, depth));
                // The 0.0001 taken off before rounding up keeps a raw value that is whole but for
                // float error, such as 2.00001, at 2 instead of 3.
                int n = RoundHalf ? Mathf.RoundToInt(raw) : Mathf.CeilToInt(raw - 0.0001f);
                // Clamping comes last, so even a tiny brush pays Min (1 by default) and no brush
                // pays more than Max.
                return Mathf.Clamp(n, Min, Max);
            }
        }

        /// <summary>
        /// The Balance the rules were last built for. It is compared by reference, so only a
        /// different Balance object triggers a rebuild.
        /// </summary>
        private static Balance s_for;
        /// <summary>
        /// Several names share one Rule instance. Ordinal comparison means a name must match its
        /// case exactly.
        /// </summary>
        private static readonly Dictionary<string, Rule> s_rules = new Dictionary<string, Rule>(StringComparer.Ordinal);
        /// <summary>
        /// Names whose durability follows the radius; the whole set is replaced on each rebuild.
        /// </summary>
        private static HashSet<string> s_wear = new HashSet<string>();
        /// <summary>
        /// Reflection handle to a static field of another mod's type. s_atmLooked makes the lookup
        /// run once, so a type that is not found stays null and is never looked up again.
        /// </summary>
        private static FieldInfo f_atmTotal;
        private static bool s_atmLooked;

        private static float Num(string key, float def) { return BalanceExtra.Num(S, key, def); }
        private static bool Flag(string key, bool def) { return BalanceExtra.Flag(S, key, def); }

        /// <summary>
        /// Read through BalanceExtra on every access, not cached by Sync, so a changed flag applies
        /// at once.
        /// </summary>
        internal static bool Enabled { get { return Flag("enabled", true); } }
        internal static bool LevelStoneOn { get { return Enabled && Flag("level_stone", true); } }
        internal static float LevelFreeMetres { get { return Mathf.Max(0f, Num("level_free_metres", 1.5f)); } }
        /// <summary>
        /// Clamp01 keeps the rate within 0..1; LevelStoneText shows it as a percentage.
        /// </summary>
        internal static float LevelCutRate { get { return Mathf.Clamp01(Num("level_cut_rate", 0.25f)); } }
        internal static float RaisedRate() { return Mathf.Max(0f, Num("raised_stone_per_m3", 0f)); }

        /// <summary>
        /// Splits a comma list into trimmed, non-empty names, so "a, ,b" gives {a, b}.
        /// </summary>
        private static HashSet<string> Names(string key, string def)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (string n in BalanceExtra.StrList(S, key, def).Split(','))
                if (n.Trim().Length > 0) set.Add(n.Trim());
            return set;
        }

        // The rules are built again whenever a new balance (local file or the server's) is in force.
        internal static void Sync()
        {
            // The cheap reference check lets RuleOf, IsStaminaPiece and IsWearPiece call Sync
            // every time, so they never read rules from an older balance.
            if (ReferenceEquals(s_for, Balance.Current)) return;
            s_for = Balance.Current;
            // Cleared before refilling, so a name dropped from a list no longer keeps its old
            // rule.
            s_rules.Clear();
            // Raise pieces pay stone. Since PerM2 defaults above zero, the area rate applies, and
            // RoundHalf rounds to the nearest count instead of up.
            Add(Names("pieces_stone", "raise_v2,raise_v2_precise"), new Rule
            {
                ItemName = BalanceExtra.Str(S, "stone_item", "Stone"), PerMetre = Num("stone_per_metre", 1f), PerM2 = Num("stone_per_m2", 0.45f),
                Min = (int)Num("stone_min", 1f), Max = (int)Num("stone_max", 50f), RoundHalf = true,
            });
            // PerM2 is left at zero, so road pieces pay flint by radius alone.
            Add(Names("pieces_flint", "paved_road_v2,paved_road_v2_square,paved_road_v2_path,paved_road_v2_path_square"), new Rule
            {
                ItemName = BalanceExtra.Str(S, "flint_item", "Flint"), PerMetre = Num("flint_per_metre", 0.5f),
                Min = (int)Num("flint_min", 1f), Max = (int)Num("flint_max", 5f),
            });
            Add(Names("pieces_seed", "replant_v2,replant_v2_square"), new Rule
            {
                ItemName = BalanceExtra.Str(S, "seed_item", "Dandelion"), PerMetre = Num("seed_per_metre", 0.5f),
                Min = (int)Num("seed_min", 1f), Max = (int)Num("seed_max", 5f),
            });
            // Lower ground pays by area and also grows with the depth already dug under the ghost
            // (Deep) and with this dig's depth (DigFactor).
            Add(Names("pieces_dig", "lower_v2"), new Rule
            {
                ItemName = BalanceExtra.Str(S, "dig_item", "Flint"), PerMetre = Num("dig_flint_per_metre", 0.5f), PerM2 = Num("dig_flint_per_m2", 0.25f),
                Deep = Num("dig_flint_per_metre_deep", 0.1f), DigFactor = true,
                Min = (int)Num("dig_flint_min", 1f), Max = (int)Num("dig_flint_max", 60f),
            });
            // Path pieces get a rule so AmountFor returns 0 rather than -1, which makes Price
            // clear their requirements instead of restoring the originals.
            Add(Names("pieces_free", "path_v2,path_v2_square"), new Rule { Free = true });
            s_wear = Names("pieces_wear", "raise_v2,lower_v2,paved_road_v2,paved_road_v2_path,path_v2,replant_v2,mud_road_v2,cultivate_v2,cultivate_v2_path,zalnenex_smooth_round,path_v2_square,paved_road_v2_square,paved_road_v2_path_square,remove_terrain_mods,zalnenex_smooth_square,zalnenex_restore_square");
        }

        /// <summary>
        /// Later calls overwrite earlier ones, so a name in two lists takes the rule added last in
        /// Sync: free beats dig, dig beats seed, and so on.
        /// </summary>
        private static void Add(HashSet<string> names, Rule r)
        {
            foreach (string n in names) s_rules[n] = r;
        }

        /// <summary>
        /// Returns null for a null name or for a name with no rule; AmountFor turns that into -1.
        /// </summary>
        internal static Rule RuleOf(string name)
        {
            Sync();
            Rule r;
            return name != null && s_rules.TryGetValue(Utils.GetPrefabName(name), out r) ? r : null;
        }

        // ---- brush radius ----

        // ATM's square and precision tools and this mod's square tools have one brush: the 2x2 m
        // patch (radius 1), scaled by the square's area where it has sizes.
        internal static bool IsFixed(GameObject go)
        {
            // Fixed brushes ignore the scroll offset: Radius returns 1 for them and wear keeps its
            // vanilla value.
            if (go == null) return false;
            string n = Utils.GetPrefabName(go.name);
            return SquareSizes.Is(n) || n.EndsWith("_precise", StringComparison.Ordinal) || n.EndsWith("_square", StringComparison.Ordinal)
                || n.EndsWith("_sq", StringComparison.Ordinal) || n == "remove_terrain_mods";
        }

        /// <summary>
        /// Returns 1 for anything SquareSizes does not know, so AmountFor skips its scaling for
        /// ordinary brushes.
        /// </summary>
        private static float SquareFactor(GameObject go)
        {
            string n = go != null ? Utils.GetPrefabName(go.name) : "";
            return SquareSizes.Is(n) ? SquareSizes.AreaFactor(n) : 1f;
        }

        /// <summary>
        /// Prefers the TerrainOp registered in ObjectDB under the stable hash of the prefab name,
        /// so these are the prefab's default settings. Otherwise it falls back to a TerrainOp on
        /// the object itself, inactive children included.
        /// </summary>
        private static TerrainOp.Settings Registered(GameObject go)
        {
            if (go == null) return null;
            TerrainOp op;
            if (ObjectDB.instance != null && ObjectDB.instance.TryGetTerrainOp(Utils.GetPrefabName(go.name).GetStableHashCode(), out op) && op != null)
                return op.m_settings;
            op = go.GetComponentInChildren<TerrainOp>(true);
            return op != null ? op.m_settings : null;
        }

        // The tool's own radius, before ATM's Shift+scroll size.
        internal static float BaseRadius(GameObject go)
        {
            TerrainOp.Settings s = Registered(go);
            return s != null ? s.GetRadius() : 0f;
        }

        /// <summary>
        /// Baseline for the stamina and wear ratios: 1 for fixed brushes, the tool's own radius for
        /// the rest.
        /// </summary>
        internal static float DefaultRadius(GameObject go) { return IsFixed(go) ? 1f : BaseRadius(go); }

        // The radius the brush really gets: its own plus ATM's offset, within ATM's limits.
        internal static float Radius(GameObject go)
        {
            if (IsFixed(go)) return 1f;
            // Example: a base of 2 plus an offset of 1.5 under a maximum of 10 gives 3.5, and an
            // offset of -3 gives -1, which is raised to 0.5. Taking the larger of 0.5 and the
            // maximum keeps the range from inverting when the maximum is below 0.5.
            return Mathf.Clamp(BaseRadius(go) + AtmOffset(), 0.5f, Mathf.Max(0.5f, AtmMaxRadius()));
        }

        /// <summary>
        /// Reads the static lastTotalDelta field of TerrainTools.Core.RadiusModifier, found by
        /// name; 0 when that type or field is absent.
        /// </summary>
        internal static float AtmOffset()
        {
            if (!s_atmLooked)
            {
                s_atmLooked = true;
                Type rm = AccessTools.TypeByName("TerrainTools.Core.RadiusModifier");
                f_atmTotal = rm != null ? AccessTools.Field(rm, "lastTotalDelta") : null;
            }
            // GetValue(null) reads a static field. Any failure, such as a value that does not
            // unbox to float, is logged once and counts as no offset.
            try { return f_atmTotal != null ? (float)f_atmTotal.GetValue(null) : 0f; }
            catch (Exception e) { Quiet.Once("TerrainCost: AtmOffset", e); return 0f; }
        }

        internal static float AtmMaxRadius() { return AtmLink.MaxRadius(); }

        // Metres the ground under the placement ghost already lies below its own height.
        internal static float GhostDepth()
        {
            // Uses only the local player's ghost; with no player or no ghost the depth is 0, so
            // Deep adds nothing.
            Player p = Player.m_localPlayer;
            GameObject ghost = p != null ? p.m_placementGhost : null;
            return ghost != null ? Ground.DepthAt(ghost.transform.position) : 0f;
        }

        // Lower ground: this dig's depth against the tool's default depth, never under the minimum.
        internal static float DigFactorOf(GameObject go)
        {
            // Compares the prefab's registered depth (def) with the live TerrainOp on the placed
            // object, which may have been changed.
            TerrainOp.Settings def = Registered(go);
            TerrainOp live = go != null ? go.GetComponentInChildren<TerrainOp>(true) : null;
            float d0 = def != null ? Mathf.Abs(def.m_raiseDelta) : 0f;
            float d = live != null ? Mathf.Abs(live.m_settings.m_raiseDelta) : d0;
            float min = Num("dig_depth_factor_min", 0.25f);
            // Example: a default |raiseDelta| of 0.5 and a live one of 1.0 give 2; a live one of
            // 0.05 gives 0.1, raised to the minimum of 0.25. A default of 0 gives 1.
            return d0 > 0f ? Mathf.Max(min, d / d0) : 1f;
        }

        // What placing this piece costs now, or -1 when no rule covers it.
        internal static int AmountFor(GameObject go, out string item)
        {
            // Returns -1 for no rule and 0 for free. item stays null in both cases, which makes
            // Price treat them differently.
            item = null;
            string n = go != null ? Utils.GetPrefabName(go.name) : null;
            if (n == null) return -1;
            // Restore tools are checked before the rule table and priced by square size alone,
            // whatever the radius.
            if (IsRestoreTool(n)) { item = RestoreItem; return RestoreCost(SquareSizes.Size(n)); }
            Rule r = RuleOf(n);
            if (r == null) return -1;
            if (r.Free) return 0;
            item = r.ItemName;
            float sq = SquareFactor(go);
            // GhostDepth and DigFactorOf run only when the rule uses them.
            int a = r.Amount(Radius(go), r.Deep > 0f ? GhostDepth() : 0f, r.DigFactor ? DigFactorOf(go) : 1f);
            // The square's area factor multiplies the already rounded amount: 3 items with a
            // factor of 4 give 12. Factors of 1 or less leave the amount unchanged.
            return sq > 1f ? Mathf.CeilToInt(a * sq - 0.0001f) : a;
        }

        // ---- stamina and wear ----

        internal static bool IsStaminaPiece(string name)
        {
            Sync();
            // Builds the dig list again from the balance on each call instead of reading s_rules,
            // so it stays the same list as the dig rule's.
            return Flag("stamina_scale", true) && Names("pieces_dig", "lower_v2").Contains(Utils.GetPrefabName(name));
        }

        /// <summary>
        /// Example: r = 3 against a default of 1.5 gives 2. A smaller brush gives 1, so digging
        /// never costs less stamina than vanilla.
        /// </summary>
        internal static float StaminaFactor(float r, float def) { return def > 0f ? Mathf.Max(1f, r / def) : 1f; }

        internal static bool IsWearPiece(string name)
        {
            Sync();
            return Flag("wear_enabled", true) && s_wear.Contains(Utils.GetPrefabName(name));
        }

        internal static float WearAt(float r, float def)
        {
            // Example: r = 4.5 against a default of 2 gives 2.25, which rounds to 2 wear; the
            // result never goes below wear_min.
            float w = Num("wear_scale", 1f) * (def > 0f ? r / def : 1f);
            return Mathf.Max(Num("wear_min", 1f), Mathf.Round(w));
        }

        // ---- Reset / Restore ground ----

        internal static string RestoreItem { get { return BalanceExtra.Str(S, "restore_item", "GreydwarfEye"); } }

        internal static bool IsRestoreTool(string name)
        {
            // A null name is treated as empty and never matches.
            string n = Utils.GetPrefabName(name ?? "");
            return n == "zalnenex_restore_square" || n == "remove_terrain_mods";
        }

        internal static int RestoreCost(int size)
        {
            // Defaults: 1 item for sizes up to 2, 4 up to 4, and 16 above. Each size can be
            // overridden by a key such as restore_cost_8, and a negative setting becomes 0.
            int def = size <= 2 ? 1 : size <= 4 ? 4 : 16;
            return Mathf.Max(0, (int)Num("restore_cost_" + size.ToString(CultureInfo.InvariantCulture), def));
        }

        /// <summary>
        /// Gives text such as "4 " and the item's localized name in lower case, falling back to the
        /// raw item name when the prefab or localization is missing.
        /// </summary>
        internal static string RestoreCostText(int n)
        {
            GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(RestoreItem) : null;
            ItemDrop d = item != null ? item.GetComponent<ItemDrop>() : null;
            string name = d != null && Localization.instance != null ? Localization.instance.Localize(d.m_itemData.m_shared.m_name) : RestoreItem;
            return n.ToString(CultureInfo.InvariantCulture) + " " + name.ToLowerInvariant();
        }

        internal static string RestoreDescription(bool square)
        {
            string what = square ? "Restores the ground in a square on the world grid to the world's own height and ground"
                                 : "Resets the ground in a square on the world grid to the world's own height and ground";
            string sizes = " (1x1 / 2x2 / 4x4 / 8x8 m, Shift + scroll).";
            // With the cost off, the description leaves out the prices.
            if (!Enabled) return what + sizes;
            return what + sizes + " Costs " + RestoreCostText(RestoreCost(1)) + " / " + RestoreCostText(RestoreCost(2)) + " / "
                + RestoreCostText(RestoreCost(4)) + " / " + RestoreCostText(RestoreCost(8)) + " by size.";
        }

        internal static string LevelStoneText()
        {
            if (!LevelStoneOn) return "Levels the ground for free";
            // "0.##" prints 1.5 as "1.5" and 2 as "2". A cut rate of 0.25 is shown as 25%.
            string free = LevelFreeMetres.ToString("0.##", CultureInfo.InvariantCulture);
            return "Raising ground more than " + free + " m uses stone; cutting more than " + free
                + " m into the world's own ground gives back " + Mathf.RoundToInt(LevelCutRate * 100f) + "% of what digging it would";
        }

        /// <summary>
        /// Writes one summary line, then one line per named rule, so a rule shared by several names
        /// is listed once per name.
        /// </summary>
        internal static void Report(Action<string> log)
        {
            Sync();
            log("TERRAINCOST enabled " + Enabled + ", level stone " + LevelStoneOn + " (free " + LevelFreeMetres + " m, cut rate " + LevelCutRate
                + ", raised " + RaisedRate() + "/m3), ATM offset " + AtmOffset() + ", max radius " + AtmMaxRadius());
            foreach (KeyValuePair<string, Rule> kv in s_rules)
            {
                Rule r = kv.Value;
                log("TERRAINCOST " + kv.Key + ": " + (r.Free ? "free" : r.ItemName + " " + (r.PerM2 > 0f ? r.PerM2 + "/m2" : r.PerMetre + "/m")
                    + " [" + r.Min + ".." + r.Max + "]" + (r.Deep > 0f ? ", +" + r.Deep + "/m deep" : "") + (r.DigFactor ? ", by dig depth" : ""))
                    + (IsWearPiece(kv.Key) ? ", wear by radius" : "") + (IsStaminaPiece(kv.Key) ? ", stamina by radius" : ""));
            }
            log("TERRAINCOST restore " + RestoreItem + ": " + RestoreCost(1) + " / " + RestoreCost(2) + " / " + RestoreCost(4) + " / " + RestoreCost(8));
        }

        // ---- the piece's requirements follow the cost, so the HUD shows what is charged ----

        private static readonly Dictionary<Piece, Piece.Requirement[]> s_original = new Dictionary<Piece, Piece.Requirement[]>();

        /// <summary>
        /// Swaps the piece's requirements for the computed cost. s_original holds the untouched
        /// array so it can be restored when the piece falls back to no rule.
        /// </summary>
        internal static void Price(Piece piece)
        {
            if (piece == null) return;
            Piece.Requirement[] orig;
            // The first time a piece is seen, its current array is the original. After that the
            // stored one is reused, so a priced array is never saved as the original.
            if (!s_original.TryGetValue(piece, out orig)) { orig = piece.m_resources; }
            string item = null;
            // With the cost off, n is -1, so the original requirements come back.
            int n = Enabled ? AmountFor(piece.gameObject, out item) : -1;
            if (n < 0)
            {
                // No rule (or the cost is off): the piece's own requirements come back.
                if (s_original.Remove(piece)) piece.m_resources = orig;
                return;
            }
            // Stored before any change, so every later path can restore it.
            s_original[piece] = orig;
            GameObject prefab = item != null && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            // A zero cost, or an item missing from ObjectDB, leaves an empty requirement list and
            // the placement charges nothing.
            if (n == 0 || prefab == null) { piece.m_resources = new Piece.Requirement[0]; return; }
            Piece.Requirement[] cur = piece.m_resources;
            // Price runs every frame, so an unchanged single requirement is left alone rather than
            // reallocated.
            if (cur != null && cur.Length == 1 && cur[0].m_resItem == prefab.GetComponent<ItemDrop>() && cur[0].m_amount == n) return;
            // m_recover false: the material is not refunded when the ground change is removed.
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = prefab.GetComponent<ItemDrop>(), m_amount = n, m_recover = false } };
        }

        /// <summary>
        /// Returns the selected piece's object and its prefab name, or null for both with no player
        /// or no selection.
        /// </summary>
        internal static GameObject Selected(Player p, out string name)
        {
            Piece sel = p != null ? p.GetSelectedPiece() : null;
            name = sel != null ? Utils.GetPrefabName(sel.gameObject.name) : null;
            return sel != null ? sel.gameObject : null;
        }
    }

    // The HUD's cost line follows the brush: the selected piece's requirements are set each frame.
    [HarmonyPatch(typeof(Player), "UpdatePlacement")]
    internal static class Player_UpdatePlacement_TerrainCost
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player in place mode is repriced, so the shared Piece is changed only
            // for what this player sees and pays.
            if (__instance != Player.m_localPlayer || !__instance.InPlaceMode()) return;
            try { TerrainCost.Price(__instance.GetSelectedPiece()); }
            catch (Exception e) { Quiet.Once("TerrainCost: UpdatePlacement", e); }
        }
    }

    // Priced again right before the charge, so a size changed this frame is what is paid. A dig
    // the player lacks the scaled stamina for is refused, and while it is placed its stamina is
    // the scaled one.
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class Player_TryPlacePiece_TerrainCost
    {
        /// <summary>
        /// Returning false skips the placement. Placing is set before the stamina check so that
        /// GetBuildStamina returns the scaled value here.
        /// </summary>
        private static bool Prefix(Player __instance, Piece piece)
        {
            if (__instance != Player.m_localPlayer) return true;
            try
            {
                TerrainCost.Price(piece);
                Player_GetBuildStamina_TerrainCost.Placing = true;
                // Null pieces and non-dig pieces fall through to the game's own placement. On an
                // exception the placement goes ahead as normal.
                return piece == null || !TerrainCost.IsStaminaPiece(piece.gameObject.name) || __instance.HaveStamina(__instance.GetBuildStamina());
            }
            catch (Exception e) { Quiet.Once("TerrainCost: TryPlacePiece", e); return true; }
        }

        /// <summary>
        /// The finalizer runs even when the prefix or the original throws, so Placing never stays
        /// set past this call.
        /// </summary>
        private static void Finalizer() { Player_GetBuildStamina_TerrainCost.Placing = false; }
    }

    // Lower ground's stamina grows with the brush radius, for the placement itself; the game's own
    // check before it asks for the tool's plain stamina.
    [HarmonyPatch(typeof(Player), "GetBuildStamina")]
    internal static class Player_GetBuildStamina_TerrainCost
    {
        /// <summary>
        /// True only between this class's TryPlacePiece prefix and its finalizer; other calls get
        /// the unscaled stamina.
        /// </summary>
        internal static bool Placing;

        private static void Postfix(Player __instance, ref float __result)
        {
            if (!Placing) return;
            try
            {
                string name;
                GameObject go = TerrainCost.Selected(__instance, out name);
                if (go == null || !TerrainCost.Enabled || !TerrainCost.IsStaminaPiece(name)) return;
                // Multiplies the game's stamina by StaminaFactor, so a brush at twice the default
                // radius costs twice the stamina.
                __result *= TerrainCost.StaminaFactor(TerrainCost.Radius(go), TerrainCost.DefaultRadius(go));
            }
            catch (Exception e) { Quiet.Once("TerrainCost: GetBuildStamina", e); }
        }
    }

    // Tool wear by radius replaces the per-use drain; square tools wear by their area; precision
    // tools keep vanilla wear.
    [HarmonyPatch(typeof(Player), "GetPlaceDurability")]
    internal static class Player_GetPlaceDurability_TerrainCost
    {
        /// <summary>
        /// Runs for any player with a selected piece, with no local-player check.
        /// </summary>
        private static void Postfix(Player __instance, ref float __result)
        {
            try
            {
                string name;
                GameObject go = TerrainCost.Selected(__instance, out name);
                if (go == null || !TerrainCost.Enabled || !TerrainCost.IsWearPiece(name)) return;
                // Square-size tools multiply the vanilla wear by their area. Other fixed tools
                // keep vanilla wear, and the rest have it replaced by WearAt.
                if (SquareSizes.Is(name)) __result *= SquareSizes.AreaFactor(name);
                else if (!TerrainCost.IsFixed(go)) __result = TerrainCost.WearAt(TerrainCost.Radius(go), TerrainCost.DefaultRadius(go));
            }
            catch (Exception e) { Quiet.Once("TerrainCost: GetPlaceDurability", e); }
        }
    }

    // A Reset / Restore ground placement refused for want of its item says what it needs. The
    // player's own Message: it overrides Character's, so a patch there never sees the player's.
    [HarmonyPatch(typeof(Player), "Message", new[] { typeof(MessageHud.MessageType), typeof(string), typeof(int), typeof(Sprite) })]
    internal static class Player_Message_RestoreCost
    {
        // The last message seen and the last rewritten "need" message are kept in these fields;
        // nothing in this class reads them.
        internal static string LastAny;
        internal static string LastNeed;

        // Prefix with ref msg, so the text is replaced before the game shows it.
        private static void Prefix(Character __instance, ref string msg)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            try
            {
                string name;
                TerrainCost.Selected(Player.m_localPlayer, out name);
                // Only the game's missing-requirement token is rewritten, and only while a restore
                // tool is selected with the cost on.
                if (msg == "$msg_missingrequirement" && name != null && TerrainCost.IsRestoreTool(name) && TerrainCost.Enabled)
                {
                    msg = "Need " + TerrainCost.RestoreCostText(TerrainCost.RestoreCost(SquareSizes.Size(name))) + " to restore the ground here";
                    LastNeed = msg;
                }
                LastAny = msg;
            }
            catch (Exception e) { Quiet.Once("TerrainCost: Message", e); }
        }
    }
}
