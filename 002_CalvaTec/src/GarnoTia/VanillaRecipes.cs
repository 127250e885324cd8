/*
 * Records the game's own prefabs, pieces, items and recipes the first time the scene and item
 * database are filled. Whenever enforcement is on, it writes those recorded costs and stations
 * back, and when enforcement is turned off it puts back the values they replaced. CaptureScene and
 * CaptureObjectDB take one-shot snapshots, while SceneProof and ObjectProof log the later counts
 * and then call ApplyAll or ApplyRecipes. The first time a live piece or recipe is overwritten,
 * its current values go into the runtime maps, and RestoreRuntime replays and empties those maps.
 * Cost code asks SkipZalneNexCost whether to leave a piece alone, and AutoTest drives an in-game
 * check of the whole cycle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using HarmonyLib;
using UnityEngine;
using PrireTo;
using TalriRo;
using CalvaTec;

namespace GarnoTia
{
    internal static class VanillaRecipes
    {
        /// <summary>
        /// Names of all prefabs seen in the first non-empty scene pass.
        /// </summary>
        private static readonly HashSet<string> s_prefabs = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> s_items = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Vanilla piece costs and stations keyed by prefab name; the first Piece found for a name
        /// wins.
        /// </summary>
        private static readonly Dictionary<string, PieceSnapshot> s_pieces = new Dictionary<string, PieceSnapshot>(StringComparer.Ordinal);
        private static readonly List<RecipeSnapshot> s_recipes = new List<RecipeSnapshot>();
        /// <summary>
        /// Identity set of the captured recipe objects, so ApplyRecipes can tell a captured recipe
        /// from a later one producing the same item.
        /// </summary>
        private static readonly HashSet<Recipe> s_recipeObjects = new HashSet<Recipe>();
        /// <summary>
        /// Values each live recipe or piece had just before its first overwrite; RestoreRuntime
        /// writes them back and empties both maps.
        /// </summary>
        private static readonly Dictionary<Recipe, RecipeSnapshot> s_runtimeRecipes = new Dictionary<Recipe, RecipeSnapshot>();
        private static readonly Dictionary<Piece, PieceSnapshot> s_runtimePieces = new Dictionary<Piece, PieceSnapshot>();
        private static readonly HashSet<string> s_skipLogged = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Recipe order of ObjectDB when enforcement first ran; null while nothing is enforced.
        /// </summary>
        private static List<Recipe> s_runtimeRecipeList;
        /// <summary>
        /// -1 defers to the balance setting, 0 forces off and 1 forces on.
        /// </summary>
        private static int s_testOverride = -1;
        private static bool s_sceneCaptured, s_objectCaptured;
        internal static int VanillaPrefabCount { get { return s_prefabs.Count; } }
        internal static int VanillaItemCount { get { return s_items.Count; } }
        internal static int VanillaPieceCount { get { return s_pieces.Count; } }
        internal static int VanillaRecipeCount { get { return s_recipes.Count; } }
        /// <summary>
        /// With no test override, a null Balance.Current counts as disabled.
        /// </summary>
        internal static bool Enabled { get { if (s_testOverride >= 0) return s_testOverride == 1; var b = Balance.Current; return b != null && b.VanillaRecipes; } }
        /// <summary>
        /// Strips one trailing "(Clone)" and surrounding spaces, so "Hammer(Clone)" becomes
        /// "Hammer" and matches the captured names; a null object or name gives an empty string.
        /// </summary>
        internal static string PrefabName(GameObject go) { if (go == null) return ""; var n = go.name ?? ""; if (n.EndsWith("(Clone)", StringComparison.Ordinal)) n = n.Substring(0, n.Length - "(Clone)".Length); return n.Trim(); }
        /// <summary>
        /// Copies each listed field into new Requirement objects so snapshots and live pieces never
        /// share entries; a null source gives an empty array and a null entry becomes a default
        /// Requirement.
        /// </summary>
        internal static Piece.Requirement[] CopyRequirements(Piece.Requirement[] source)
        {
            if (source == null) return new Piece.Requirement[0];
            var output = new Piece.Requirement[source.Length];
            for (int i = 0; i < source.Length; i++) { var r = source[i]; var c = new Piece.Requirement(); if (r != null) { c.m_resItem = r.m_resItem; c.m_amount = r.m_amount; c.m_amountPerLevel = r.m_amountPerLevel; c.m_recover = r.m_recover; c.m_extraAmountOnlyOneIngredient = r.m_extraAmountOnlyOneIngredient; c.m_upgraderResource = r.m_upgraderResource; } output[i] = c; }
            return output;
        }
        /// <summary>
        /// Builds a comparable text form: each non-null entry becomes
        /// item:amount+perLevel:recover:extra:u plus the upgrader flag, joined by commas, so 2 Wood
        /// with 0 per level starts "Wood:2+0:". Null entries are skipped and a missing item prints
        /// as "null".
        /// </summary>
        internal static string RequirementSignature(Piece.Requirement[] reqs)
        {
            var output = new List<string>();
            if (reqs != null) foreach (var r in reqs) if (r != null) output.Add((r.m_resItem != null ? PrefabName(r.m_resItem.gameObject) : "null") + ":" + r.m_amount + "+" + r.m_amountPerLevel + ":" + r.m_recover + ":" + r.m_extraAmountOnlyOneIngredient + ":u" + r.m_upgraderResource);
            return string.Join(",", output.ToArray());
        }
        internal static void CaptureScene(ZNetScene scene)
        {
            // Runs once; a missing or empty prefab list returns without setting the flag, so a
            // later, filled call can still capture.
            if (s_sceneCaptured || scene == null || scene.m_prefabs == null || scene.m_prefabs.Count == 0) return;
            foreach (var go in scene.m_prefabs)
            {
                if (go == null) continue;
                var name = PrefabName(go);
                if (name.Length == 0) continue;
                s_prefabs.Add(name);
                var piece = go.GetComponent<Piece>();
                // Only the first snapshot per name is kept, so a duplicate prefab cannot replace
                // the recorded costs.
                if (piece != null && !s_pieces.ContainsKey(name)) s_pieces[name] = new PieceSnapshot(piece);
                var ship = go.GetComponent<Ship>();
                // Ships are also handed to VanillaShips so it keeps its own snapshot alongside the
                // piece entry.
                if (ship != null && VanillaShips.IsVanillaShipName(name)) VanillaShips.Capture(name, ship);
            }
            s_sceneCaptured = true;
            Debug.Log("[ZalneNex] vanilla capture ZNetScene Priority.First: prefabs " + s_prefabs.Count + ", pieces " + s_pieces.Count + ", vanilla ships " + VanillaShips.CapturedCount + ".");
        }
        /// <summary>
        /// Logs how many prefabs arrived after capture (final minus captured, floored at zero),
        /// then enforces or restores per the current setting.
        /// </summary>
        internal static void SceneProof(ZNetScene scene) { var final = scene != null && scene.m_prefabs != null ? scene.m_prefabs.Count : 0; Debug.Log("[ZalneNex] vanilla capture ZNetScene proof: captured " + s_prefabs.Count + " before Jotunn/Shipyard; final " + final + " (added " + Math.Max(0, final - s_prefabs.Count) + ")."); ApplyAll(); }
        internal static void CaptureObjectDB(ObjectDB db)
        {
            // Both lists must be non-empty before the one-time capture happens; otherwise a later
            // call retries.
            if (s_objectCaptured || db == null || db.m_items == null || db.m_recipes == null || db.m_items.Count == 0 || db.m_recipes.Count == 0) return;
            foreach (var go in db.m_items) if (go != null) s_items.Add(PrefabName(go));
            // Recipes with no output item are not snapshotted.
            foreach (var r in db.m_recipes) if (r != null && r.m_item != null) { s_recipes.Add(new RecipeSnapshot(r)); s_recipeObjects.Add(r); }
            s_objectCaptured = true;
            Debug.Log("[ZalneNex] vanilla capture ObjectDB Priority.First: items " + s_items.Count + ", recipes " + s_recipes.Count + ".");
        }
        /// <summary>
        /// Logs final counts, then enforces recipes only; pieces are handled through SceneProof.
        /// </summary>
        internal static void ObjectProof(ObjectDB db) { var itemCount = db != null && db.m_items != null ? db.m_items.Count : 0; var recipeCount = db != null && db.m_recipes != null ? db.m_recipes.Count : 0; Debug.Log("[ZalneNex] vanilla capture ObjectDB proof: captured items/recipes " + s_items.Count + "/" + s_recipes.Count + " before Jotunn/item mods; final " + itemCount + "/" + recipeCount + "."); ApplyRecipes(db); }
        internal static bool IsVanillaPieceName(string name) { return name != null && s_pieces.ContainsKey(name); }
        /// <summary>
        /// Returns null before the scene capture, so callers can tell "unknown" from "not vanilla".
        /// </summary>
        internal static bool? IsVanillaPrefabName(string name) { return s_sceneCaptured ? (bool?)(name != null && s_prefabs.Contains(name)) : null; }
        internal static bool IsVanillaItemName(string name) { return name != null && s_items.Contains(name); }
        /// <summary>
        /// Ships are excluded, so their [cost] still applies while vanilla recipes are enforced.
        /// </summary>
        internal static bool SkipZalneNexCost(string name) { return Enabled && IsVanillaPieceName(name) && !VanillaShips.IsVanillaShipName(name); }
        internal static void LogSkippedCost(string name)
        {
            // Logs once per name, since HashSet.Add returns false on repeats.
            if (!s_skipLogged.Add(name)) return;
            var message = "[cost] " + name + " skipped because [qol] vanilla_recipes owns this captured vanilla prefab.";
            if (QualityOfLifePlugin.Log != null) QualityOfLifePlugin.Log.LogInfo(message); else Debug.Log("[ZalneNex] " + message);
        }
        /// <summary>
        /// Clamps any positive value to 1 and any negative value to -1, then immediately enforces
        /// or restores.
        /// </summary>
        internal static void SetTestOverride(int value) { s_testOverride = value < 0 ? -1 : value > 0 ? 1 : 0; ApplyAll(); }
        /// <summary>
        /// Turning off undoes what earlier applies changed; turning on reasserts both pieces and
        /// recipes.
        /// </summary>
        internal static void ApplyAll() { if (!Enabled) { RestoreRuntime(); return; } ApplyPieces(ZNetScene.instance); ApplyRecipes(ObjectDB.instance); }
        internal static void ApplyPieces(ZNetScene scene)
        {
            if (!Enabled || !s_sceneCaptured || scene == null) return;
            // Live values are saved only on a piece's first overwrite, so repeated applies don't
            // record vanilla values as the ones to restore.
            foreach (var kv in s_pieces) { var go = scene.GetPrefab(kv.Key); var piece = go != null ? go.GetComponent<Piece>() : null; if (piece == null) continue; if (!s_runtimePieces.ContainsKey(piece)) s_runtimePieces[piece] = new PieceSnapshot(piece); kv.Value.Apply(piece); }
        }
        internal static void ApplyPieces(IEnumerable<GameObject> pieces)
        {
            if (!Enabled || pieces == null) return;
            // Only pieces whose prefab name was captured are changed; the others pass through
            // untouched.
            foreach (var go in pieces) { var piece = go != null ? go.GetComponent<Piece>() : null; PieceSnapshot exact; if (piece == null || !s_pieces.TryGetValue(PrefabName(go), out exact)) continue; if (!s_runtimePieces.ContainsKey(piece)) s_runtimePieces[piece] = new PieceSnapshot(piece); exact.Apply(piece); }
        }
        internal static void ApplyRecipes(ObjectDB db)
        {
            if (!Enabled || !s_objectCaptured || db == null || db.m_recipes == null) return;
            // Saved once per enforcement period; RestoreRuntime rebuilds the list from it and
            // resets it to null.
            if (s_runtimeRecipeList == null) s_runtimeRecipeList = new List<Recipe>(db.m_recipes);
            // Each captured recipe object has its current values saved for restore before the
            // vanilla values are written back.
            foreach (var s in s_recipes) { if (!s_runtimeRecipes.ContainsKey(s.Target)) s_runtimeRecipes[s.Target] = new RecipeSnapshot(s.Target); s.Apply(s.Target); }
            var output = new List<Recipe>();
            foreach (var recipe in db.m_recipes)
            {
                // Null entries stay in place, so the list is only filtered, not cleaned.
                if (recipe == null) { output.Add(recipe); continue; }
                var item = recipe.m_item != null ? PrefabName(recipe.m_item.gameObject) : "";
                // Keeps recipes for non-vanilla items and the captured recipe objects. A later
                // recipe whose output is a captured vanilla item is dropped, so an extra recipe
                // producing a vanilla sword disappears while the captured one stays.
                if (!s_items.Contains(item) || s_recipeObjects.Contains(recipe)) output.Add(recipe);
            }
            // Captured recipes that were removed from the list are appended at its end.
            foreach (var s in s_recipes) if (!output.Contains(s.Target)) output.Add(s.Target);
            // Swapping happens whenever the members or their order changed; an identical list is
            // left as it is.
            if (!System.Linq.Enumerable.SequenceEqual(output, db.m_recipes)) { db.m_recipes.Clear(); db.m_recipes.AddRange(output); }
        }
        /// <summary>
        /// Writes back the pre-enforcement values, then rebuilds the list of ObjectDB as saved. A
        /// recipe present now but not then is appended only when its item is missing or
        /// non-vanilla, so later recipes for vanilla items stay out. Clearing the maps lets the
        /// next enable save fresh values.
        /// </summary>
        private static void RestoreRuntime()
        {
            foreach (var kv in s_runtimePieces) if (kv.Key != null) kv.Value.Apply(kv.Key);
            s_runtimePieces.Clear();
            foreach (var kv in s_runtimeRecipes) if (kv.Key != null) kv.Value.Apply(kv.Key);
            s_runtimeRecipes.Clear();
            if (s_runtimeRecipeList != null && ObjectDB.instance != null && ObjectDB.instance.m_recipes != null)
            {
                var addedByThisMod = new List<Recipe>(ObjectDB.instance.m_recipes);
                ObjectDB.instance.m_recipes.Clear();
                ObjectDB.instance.m_recipes.AddRange(s_runtimeRecipeList);
                foreach (var recipe in addedByThisMod)
                {
                    if (recipe == null || ObjectDB.instance.m_recipes.Contains(recipe)) continue;
                    if (recipe.m_item == null || !s_items.Contains(PrefabName(recipe.m_item.gameObject))) ObjectDB.instance.m_recipes.Add(recipe);
                }
            }
            s_runtimeRecipeList = null;
        }
        /// <summary>
        /// Lists each captured recipe whose live object no longer matches its snapshot, with the
        /// live signature for the log.
        /// </summary>
        internal static List<string> RecipeMismatches() { var output = new List<string>(); foreach (var s in s_recipes) if (!s.Matches(s.Target)) output.Add(s.Name + " -> " + s.ItemName + ": " + s.Signature(s.Target)); return output; }
        internal static List<string> PieceMismatches(bool ships)
        {
            var output = new List<string>();
            if (ZNetScene.instance == null) return output;
            foreach (var kv in s_pieces)
            {
                // Ships and non-ship pieces are reported in separate passes chosen by the flag.
                if (VanillaShips.IsVanillaShipName(kv.Key) != ships) continue;
                var go = ZNetScene.instance.GetPrefab(kv.Key); var piece = go != null ? go.GetComponent<Piece>() : null;
                // A prefab that vanished or lost its Piece is reported as missing.
                if (piece == null || !kv.Value.Matches(piece)) output.Add(kv.Key + ": " + (piece != null ? kv.Value.Signature(piece) : "missing"));
            }
            return output;
        }
        /// <summary>
        /// Compares the values saved just before enforcement with the vanilla snapshots and
        /// describes the first difference as saved -&gt; vanilla. Returns null when nothing
        /// captured had changed. It only sees something while enforcement is on, because
        /// RestoreRuntime clears these maps.
        /// </summary>
        internal static string FindRuntimeDifference()
        {
            PieceSnapshot expected;
            foreach (var kv in s_runtimePieces)
            {
                var name = kv.Key != null ? PrefabName(kv.Key.gameObject) : "";
                if (s_pieces.TryGetValue(name, out expected) && !kv.Value.Same(expected)) return name + " piece " + kv.Value.Signature() + " -> " + expected.Signature();
            }
            foreach (var kv in s_runtimeRecipes)
            {
                RecipeSnapshot expectedRecipe = null;
                // Linear search for the snapshot whose Target is this same recipe object.
                foreach (var snapshot in s_recipes) if (snapshot.Target == kv.Key) { expectedRecipe = snapshot; break; }
                if (expectedRecipe != null && !kv.Value.Same(expectedRecipe)) return kv.Value.Name + " recipe " + kv.Value.Signature() + " -> " + expectedRecipe.Signature();
            }
            return null;
        }
        /// <summary>
        /// Checks only the first [cost] entry, in enumeration order, whose prefab is not a captured
        /// vanilla piece and exists live. Returns true when its live resources equal the configured
        /// cost.
        /// </summary>
        internal static bool ModdedCostKept(out string detail)
        {
            detail = "no modded [cost] line found";
            if (ZNetScene.instance == null) return false;
            foreach (var kv in ZNetScene_Awake_PieceBalance.s_costSet)
            {
                if (s_pieces.ContainsKey(kv.Key)) continue;
                var go = ZNetScene.instance.GetPrefab(kv.Key); var piece = go != null ? go.GetComponent<Piece>() : null;
                if (piece == null) continue;
                detail = kv.Key + " live " + RequirementSignature(piece.m_resources) + ", [cost] " + RequirementSignature(kv.Value);
                return RequirementSignature(piece.m_resources) == RequirementSignature(kv.Value);
            }
            return false;
        }
        internal static IEnumerator AutoTest(Action<string> log, Func<string,bool,string,bool> check)
        {
            check("vanillarecipes capture counts", VanillaPrefabCount > 0 && VanillaPieceCount > 0 && VanillaItemCount > 0 && VanillaRecipeCount > 0, "prefabs/pieces/items/recipes " + VanillaPrefabCount + "/" + VanillaPieceCount + "/" + VanillaItemCount + "/" + VanillaRecipeCount);
            // Forces enforcement so the mismatch checks see the applied state.
            SetTestOverride(1);
            var pieceMismatches = PieceMismatches(false); var recipeMismatches = RecipeMismatches(); var shipMismatches = PieceMismatches(true);
            foreach (var m in pieceMismatches) log("vanillarecipes piece mismatch: " + m);
            foreach (var m in recipeMismatches) log("vanillarecipes recipe mismatch: " + m);
            foreach (var m in shipMismatches) log("vanillarecipes ship mismatch: " + m);
            check("vanillarecipes every non-ship vanilla piece", pieceMismatches.Count == 0, pieceMismatches.Count + " mismatches");
            check("vanillarecipes every vanilla item recipe", recipeMismatches.Count == 0, recipeMismatches.Count + " mismatches");
            // Expects exactly four captured vanilla ships.
            check("vanillarecipes four vanilla ship recipes", shipMismatches.Count == 0 && VanillaShips.CapturedCount == 4, shipMismatches.Count + " mismatches, " + VanillaShips.CapturedCount + " captured");
            string costDetail;
            check("vanillarecipes modded [cost] stays", ModdedCostKept(out costDetail), costDetail);
            // Read while still enforced, because switching off next clears the saved
            // pre-enforcement values.
            var drift = FindRuntimeDifference();
            // Forcing off restores the saved values, so the drift found above is now what the game
            // holds.
            SetTestOverride(0);
            check("vanillarecipes fail-first OFF exposes a mod change", drift != null, drift ?? "no captured vanilla recipe differed before enforcement");
            // Hands control back to the balance setting, which applies or restores again.
            SetTestOverride(-1);
            yield break;
        }
        internal sealed class PieceSnapshot
        {
            internal readonly Piece.Requirement[] Resources;
            internal readonly CraftingStation Station;
            /// <summary>
            /// A null piece gives an empty resource list and no station.
            /// </summary>
            internal PieceSnapshot(Piece p) { Resources = CopyRequirements(p != null ? p.m_resources : null); Station = p != null ? p.m_craftingStation : null; }
            /// <summary>
            /// Writes a fresh copy each time, so the snapshot's own array never becomes a live
            /// piece's array.
            /// </summary>
            internal void Apply(Piece p) { if (p != null) { p.m_resources = CopyRequirements(Resources); p.m_craftingStation = Station; } }
            internal bool Matches(Piece p) { return p != null && Signature(p) == Signature(); }
            internal bool Same(PieceSnapshot p) { return p != null && Signature() == p.Signature(); }
            /// <summary>
            /// Stations compare by object name only, with "none" for no station.
            /// </summary>
            internal string Signature() { return RequirementSignature(Resources) + "@" + (Station != null ? Station.name : "none"); }
            internal string Signature(Piece p) { return RequirementSignature(p.m_resources) + "@" + (p.m_craftingStation != null ? p.m_craftingStation.name : "none"); }
        }
        internal sealed class RecipeSnapshot
        {
            internal readonly Recipe Target;
            internal readonly string Name, ItemName;
            internal readonly ItemDrop Item;
            internal readonly int Amount, MinStationLevel;
            internal readonly bool Enabled, NoCraftOnlyUpgrade, RequireOnlyOne;
            internal readonly float QualityMultiplier;
            internal readonly int SortWeight;
            internal readonly CraftingStation Station, RepairStation;
            internal readonly Piece.Requirement[] Resources;
            /// <summary>
            /// Each field is read null-safely, so a null recipe gives "null" names, zeros and
            /// falses.
            /// </summary>
            internal RecipeSnapshot(Recipe r) { Target = r; Name = r != null ? r.name : "null"; Item = r != null ? r.m_item : null; ItemName = Item != null ? PrefabName(Item.gameObject) : "null"; Amount = r != null ? r.m_amount : 0; Enabled = r != null && r.m_enabled; QualityMultiplier = r != null ? r.m_qualityResultAmountMultiplier : 0f; SortWeight = r != null ? r.m_listSortWeight : 0; NoCraftOnlyUpgrade = r != null && r.m_noCraftOnlyUpgrade; Station = r != null ? r.m_craftingStation : null; RepairStation = r != null ? r.m_repairStation : null; MinStationLevel = r != null ? r.m_minStationLevel : 0; RequireOnlyOne = r != null && r.m_requireOnlyOneIngredient; Resources = CopyRequirements(r != null ? r.m_resources : null); }
            /// <summary>
            /// Also resets the output item, which the signatures track through the item's prefab
            /// name.
            /// </summary>
            internal void Apply(Recipe r) { if (r == null) return; r.m_item = Item; r.m_amount = Amount; r.m_enabled = Enabled; r.m_qualityResultAmountMultiplier = QualityMultiplier; r.m_listSortWeight = SortWeight; r.m_noCraftOnlyUpgrade = NoCraftOnlyUpgrade; r.m_craftingStation = Station; r.m_repairStation = RepairStation; r.m_minStationLevel = MinStationLevel; r.m_requireOnlyOneIngredient = RequireOnlyOne; r.m_resources = CopyRequirements(Resources); }
            internal bool Matches(Recipe r) { return Signature(r) == Signature(); }
            internal bool Same(RecipeSnapshot r) { return r != null && Signature() == r.Signature(); }
            /// <summary>
            /// Name and SortWeight are not part of the signature, so Matches and Same ignore them
            /// even though Apply restores SortWeight.
            /// </summary>
            internal string Signature() { return ItemName + "x" + Amount + "@" + (Station != null ? Station.name : "none") + "/" + MinStationLevel + "/repair=" + (RepairStation != null ? RepairStation.name : "none") + "/q=" + QualityMultiplier + "/enabled=" + Enabled + "/only=" + RequireOnlyOne + "/upgrade=" + NoCraftOnlyUpgrade + "/" + RequirementSignature(Resources); }
            /// <summary>
            /// Mirrors Signature() on a live recipe and gives "missing" for null, so Matches
            /// compares field for field.
            /// </summary>
            internal string Signature(Recipe r) { return r == null ? "missing" : (r.m_item != null ? PrefabName(r.m_item.gameObject) : "null") + "x" + r.m_amount + "@" + (r.m_craftingStation != null ? r.m_craftingStation.name : "none") + "/" + r.m_minStationLevel + "/repair=" + (r.m_repairStation != null ? r.m_repairStation.name : "none") + "/q=" + r.m_qualityResultAmountMultiplier + "/enabled=" + r.m_enabled + "/only=" + r.m_requireOnlyOneIngredient + "/upgrade=" + r.m_noCraftOnlyUpgrade + "/" + RequirementSignature(r.m_resources); }
        }
    }
}
